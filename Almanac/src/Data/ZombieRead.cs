using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelviRix;
using LazyBearTechnology;

namespace Almanac.Data;

/// <summary>
/// <para>The reflected fields the zombie reads go through, one place — a missing one warns once
/// and the read shows '?' instead of guessing.</para>
/// </summary>
internal static class ZombieRead
{
    /// <summary>
    /// AccessTools.Field gives null when the field doesn't exist, so every use checks for null.
    /// </summary>
    internal static readonly FieldInfo AttachedId = AccessTools.Field(typeof(ZombieWgoData), "attachedWgoDataUniqueId");
    internal static readonly FieldInfo GardenerStation = AccessTools.Field(typeof(ZombieWgoData), "gardenerStation");
    internal static readonly FieldInfo PorterInventory = AccessTools.Field(typeof(ZombieWgoData), "porterInventory");
    internal static readonly FieldInfo WorkerId = AccessTools.Field(typeof(WgoData), "workerId");
    internal static readonly FieldInfo WgoGameRes = AccessTools.Field(typeof(WgoData), "gameRes");
    internal static readonly FieldInfo PlayerResField = AccessTools.Field(typeof(PlayerData), "res");

    /// <summary>
    /// Names of the fields that failed to resolve; empty when all were found.
    /// </summary>
    internal static List<string> MissingFields()
    {
        var missing = new List<string>();
        if (AttachedId == null) missing.Add("ZombieWgoData.attachedWgoDataUniqueId");
        if (GardenerStation == null) missing.Add("ZombieWgoData.gardenerStation");
        if (PorterInventory == null) missing.Add("ZombieWgoData.porterInventory");
        if (WorkerId == null) missing.Add("WgoData.workerId");
        if (WgoGameRes == null) missing.Add("WgoData.gameRes");
        if (PlayerResField == null) missing.Add("PlayerData.res");
        return missing;
    }

    /// <summary>
    /// null for a null owner, a missing field, a value that isn't an SGuid, or an empty id. Each
    /// field warns once under its own key.
    /// </summary>
    internal static SGuid Guid(object owner, FieldInfo field, string what)
    {
        if (owner == null) return null;
        if (field == null)
        {
            Kit.WarnOnce("Almanac.zombies.field." + what,
                $"A zombie field ({what}) is missing in this game version; that column shows '?'.");
            return null;
        }
        try
        {
            var guid = field.GetValue(owner) as SGuid;
            // Empty guids become null, so callers need only test for null.
            return guid != null && !IsEmpty(guid) ? guid : null;
        }
        catch (System.Exception exception)
        {
            Kit.WarnOnce("Almanac.zombies.field." + what,
                $"Reading a zombie field ({what}) failed: " + exception.Message);
            return null;
        }
    }

    internal static bool IsEmpty(SGuid g)
    {
        if (g == null || string.IsNullOrEmpty(g.Id)) return true;
        // A Guid getter that throws counts as empty.
        try { return g.Guid == System.Guid.Empty; } catch { return true; }
    }

    internal static System.Guid Key(SGuid g)
    {
        // Every empty id maps to Guid.Empty, so two empty ids compare equal. Callers rule out
        // empty ids before comparing.
        if (IsEmpty(g)) return System.Guid.Empty;
        try { return g.Guid; } catch { return System.Guid.Empty; }
    }

    internal static WgoData Wgo(SGuid g)
    {
        if (IsEmpty(g)) return null;
        try { return MainGame.WorldData?.GetWgoData(g); }
        catch (System.Exception exception)
        {
            Kit.WarnOnce("Almanac.zombies.wgo", "Looking up an object by its id failed: " + exception.Message);
            return null;
        }
    }

    // ----------------------------------------------------------------- station / worker

    /// <summary>The zombie's station: a gardener's own station when it has one, else the object
    /// it is attached to.</summary>
    internal static WgoData Station(ZombieWgoData z)
        => z.ZombieType == ZombieType.Gardener && Guid(z, GardenerStation, "gardenerStation") is { } home
            ? Wgo(home)
            : Wgo(Guid(z, AttachedId, "attachedWgoDataUniqueId"));

    /// <summary>The worker set on an object (WgoData.workerId); readable tells whether the field
    /// exists in this game version.</summary>
    internal static SGuid WorkerOf(WgoData wgo, out bool readable)
    {
        // When readable is false, a null result says nothing about whether a worker is set.
        readable = WorkerId != null;
        return Guid(wgo, WorkerId, "workerId");
    }

    // ----------------------------------------------------------------- items

    /// <summary>A container's item by its unique id, looking through the bags once.</summary>
    internal static Item ItemByGuid(Item container, SGuid guid)
    {
        if (container?.Inventory == null || IsEmpty(guid)) return null;
        var want = Key(guid);
        // Direct items are searched first, then one level into bags. Bags inside bags are not
        // searched.
        foreach (var i in container.Inventory)
            if (i != null && Key(i.UniqueId) == want) return i;
        foreach (var i in container.Inventory)
            if (i != null && i.IsBag && i.Inventory != null)
                foreach (var j in i.Inventory)
                    if (j != null && Key(j.UniqueId) == want) return j;
        return null;
    }

    /// <summary>The first item with a given type directly in the container.</summary>
    internal static Item FirstOfType(Item container, ItemType type)
    {
        if (container?.Inventory == null) return null;
        foreach (var i in container.Inventory)
            if (i is { IsEmpty: false } && i.Definition != null && i.Definition.type == type) return i;
        return null;
    }

    /// <summary>The red and white skulls of the items inside an item, each clamped to 0..999.</summary>
    internal static (int Red, int White) Skulls(Item body)
    {
        int red = 0, white = 0;
        if (body?.Inventory != null)
            foreach (var i in body.Inventory)
            {
                var def = i is { IsEmpty: false } ? i.Definition : null;
                if (def == null) continue;
                // Counts multiply, so two items of 3 red skulls each give 6. The clamp comes after
                // summing: 1200 gives 999, and a negative total gives 0.
                red += def.redSkulls * i.Count;
                white += def.whiteSkulls * i.Count;
            }
        return (System.Math.Max(0, System.Math.Min(999, red)), System.Math.Max(0, System.Math.Min(999, white)));
    }

    // ----------------------------------------------------------------- other reads

    /// <summary>The def matching a craft element: a CraftDef, SurveyDef or SermonDef by its
    /// CraftId; none for mix crafts.</summary>
    internal static CraftDefBase CraftOf(CraftElementBase element)
    {
        var id = element?.CraftId;
        // Ids starting with "mix" return null without a lookup.
        if (string.IsNullOrEmpty(id) || id.StartsWith("mix", System.StringComparison.Ordinal)) return null;
        // CraftDef is tried first, then SurveyDef, then SermonDef; the first match wins.
        return ((GameBalanceBase)GameBalance.Me).GetDataOrNull<CraftDef>(id)
               ?? (CraftDefBase)((GameBalanceBase)GameBalance.Me).GetDataOrNull<SurveyDef>(id)
               ?? ((GameBalanceBase)GameBalance.Me).GetDataOrNull<SermonDef>(id);
    }

    /// <summary>ConstDef max_cells_per_one_hit; 3 when it is missing or not positive.</summary>
    internal static int MaxCellsPerHit()
    {
        try
        {
            var n = ((GameBalanceBase)GameBalance.Me).GetDataOrNull<ConstDef>("max_cells_per_one_hit")?.IntValue ?? 0;
            // A missing, zero or negative value gives 3.
            return n > 0 ? n : 3;
        }
        catch { return 3; }
    }

    /// <summary>An object's own resource by name (WgoData.gameRes); null when it can't be read.</summary>
    internal static float? WgoRes(WgoData wgo, string name)
    {
        if (WgoGameRes == null)
        {
            Kit.WarnOnce("Almanac.zombies.field.gameRes",
                "A zombie field (WgoData.gameRes) is missing in this game version; porters show '?'.");
            return null;
        }
        // A non-GameRes value gives null. A name the object lacks reads as 0 through the default.
        try { return WgoGameRes.GetValue(wgo) is GameRes res ? res.GetWithoutSystemsCheck(name, 0f) : null; }
        catch (System.Exception exception)
        {
            Kit.WarnOnce("Almanac.zombies.wgores", "Reading an object's resource failed: " + exception.Message);
            return null;
        }
    }

    /// <summary>A player resource by name (PlayerData.res). A resource system answering for the
    /// name is asked only when it keeps the base Get(); one with its own Get() gives null, as
    /// does a failed read.</summary>
    internal static float? PlayerRes(string name)
    {
        var player = MainGame.PlayerData;
        if (player == null || string.IsNullOrEmpty(name)) return null;
        try
        {
            if (PlayerResField?.GetValue(player) is not GameRes res)
            {
                Kit.WarnOnce("Almanac.zombies.res", "The player's resources can't be read; the zombie limit shows '?'.");
                return null;
            }
            // A system registered for the name is consulted in place of the stored value.
            if (res.GameResSystems.TryGetValue(name, out var system) && system != null)
                return OverridesGet(system.GetType()) ? null : system.Get();
            // A name with no system reads the stored value, 0 when absent.
            return res.GetWithoutSystemsCheck(name, 0f);
        }
        catch (System.Exception exception)
        {
            Kit.WarnOnce("Almanac.zombies.res", "Reading a player resource failed: " + exception.Message);
            return null;
        }
    }

    private static readonly Dictionary<System.Type, bool> overridesGet = new();

    /// <summary>
    /// Cached per concrete type, so the reflection runs once per type. A type with no public
    /// parameterless Get() counts as overriding.
    /// </summary>
    private static bool OverridesGet(System.Type type)
    {
        if (!overridesGet.TryGetValue(type, out var overrides))
        {
            var method = type.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance,
                null, System.Type.EmptyTypes, null);
            // An override declares Get on the subtype, so the inherited base method is the only
            // one whose DeclaringType is GameResSystemBase.
            overrides = method == null || method.DeclaringType != typeof(GameResSystemBase);
            overridesGet[type] = overrides;
        }
        return overrides;
    }

    /// <summary>
    /// A TextMeshPro sprite tag with the name inserted as given.
    /// </summary>
    internal static string Icon(string spriteName) => $"<sprite name=\"{spriteName}\">";
}
