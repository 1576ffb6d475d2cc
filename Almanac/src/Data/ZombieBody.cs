using System.Collections.Generic;

namespace Almanac.Data;

/// <summary>
/// One body slot: the organ type, the item filling it, its skulls, and better organs found for it.
/// </summary>
internal sealed class BodySlot
{
    internal ItemType Type;
    internal Item Item;                     // null when absent
    internal int Red;
    internal int White;
    internal readonly List<BetterOrgan> Better = new();
    internal bool Mistake;
}

/// <summary>A better organ for a slot, with where it lies.</summary>
internal sealed class BetterOrgan
{
    internal string Id = "";
    internal int Red;
    internal int White;
    internal int Count;
    internal StockPlace Place;
    internal string PlaceName;
    internal bool NeedsCollar;
}

/// <summary>
/// <para>What the panel tracks of a zombie's body: its size and use, the body slots, the pocket
/// and what it carries.</para>
/// </summary>
internal sealed class ZombieBody
{
    internal int Size;
    internal int Used;
    /// <summary>
    /// Clamped at 0, so 7 used of size 5 gives 0, not -2.
    /// </summary>
    internal int Free => System.Math.Max(0, Size - Used);        // body size minus the used size

    /// <summary>The body's slots.</summary>
    internal readonly List<BodySlot> Organs = new();

    /// <summary>The items in the zombie's pocket.</summary>
    internal readonly List<Item> Pocket = new();

    /// <summary>The items the zombie carries.</summary>
    internal readonly List<Item> Carried = new();
}
