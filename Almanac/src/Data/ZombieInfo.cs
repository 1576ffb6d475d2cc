/*
 * Holds one roster zombie as the panel shows it, with two values computed lazily and then cached.
 * CanLearn counts through ZombiePerks.CountAvailable on first read; Body builds through
 * Zombies.BuildBody on first call. Neither cache is cleared otherwise, so fields changed later
 * don't update them.
 */
using System.Collections.Generic;

namespace Almanac.Data;

/// <summary>One zombie of the roster, as the panel shows it.</summary>
internal sealed class ZombieInfo
{
    internal ZombieWgoData Data;
    internal System.Guid Uid;
    internal string UidText = "";
    internal string Name = "?";
    internal ZombieType Type;
    internal Holder Holder;
    internal string HolderObjectId;
    internal WgoData Station;
    internal string StationId;
    internal WgoData SquadSlot;
    internal int Squad = -1;
    internal string AreaId;
    internal string AreaName;
    internal string Job = "?";
    internal Item Hand;
    internal Item Weapon;
    internal Item Armor;
    internal Item Collar;
    internal int Red;
    internal int White;
    internal int PerksUsed;
    internal int Inactive;
    internal int TechRed;
    internal int TechGreen;
    internal int TechBlue;
    internal readonly Dictionary<string, int> Mastery = new(System.StringComparer.Ordinal);
    internal readonly Dictionary<string, int> ToolAdds = new(System.StringComparer.Ordinal);
    internal ZStatus Status = ZStatus.Unknown;

    private ZombieBody body;
    /// <summary>
    /// -1 marks "not counted yet"; CountAvailable returns 0 or more, so even a count of 0 is
    /// cached.
    /// </summary>
    private int canLearn = -1;

    internal int PerkSlots => Red;

    /// <summary>How many perks the zombie could learn now, counted once.</summary>
    internal int CanLearn => canLearn < 0 ? canLearn = ZombiePerks.CountAvailable(this) : canLearn;

    /// <summary>The zombie's body, built once; a given stock builds it again.</summary>
    internal ZombieBody Body(StockSnapshot stock = null)
    {
        // A given stock always rebuilds and replaces the cached body, so later calls without a
        // stock return that stock's build.
        if (body == null || stock != null) body = Zombies.BuildBody(this, stock);
        return body;
    }

    internal bool OnScene => Holder == Almanac.Data.Holder.OnScene;
}
