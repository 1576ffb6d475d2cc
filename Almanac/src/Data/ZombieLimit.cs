using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using MelviRix;
using LazyBearTechnology;

namespace Almanac.Data;

/// <summary>
/// <para>The zombie limit: how many zombie workers the village keeps, what comes from the
/// placed objects and the zone's additional quality, and what a running panic craft gives and
/// for how long.</para>
///
/// <para>The gate is the player resource zombies_limit_mechanic (off at 0); the count is the
/// player resource cur_zombies_count.</para>
/// </summary>
internal static class ZombieLimit
{
    // ---------------------------------------------------------------- read

    private static readonly Regex BonusPattern = new(
        @"WZAddAdditionalQuality\(\s*""resurrection""\s*,\s*(-?\d+)\s*\)", RegexOptions.Compiled);

    /// <summary>The zone whose placed objects make up the limit.</summary>
    internal const string Zone = "resurrection";

    /// <summary>
    /// An active perk with this id sets info.Debuff.
    /// </summary>
    internal const string DebuffId = "debuff_excessive_zombie";

    /// <summary>The custom tag of the panic-reduction machine.</summary>
    internal const string MachineTag = "panic_reduction_machine";

    internal static LimitInfo Read(ZombieIndex idx)
    {
        // Census is filled before the in-game gate, so it is set even when nothing else is read
        // and the other fields keep their defaults.
        var info = new LimitInfo { Census = idx.All.Count };
        if (!Gates.InGame) return info;
        try
        {
            // An unreadable gate counts as 0, which is off.
            info.Gate = (ZombieRead.PlayerRes("zombies_limit_mechanic") ?? 0f) != 0f;
            // Count stays null when the resource can't be read. The cast truncates, so 4.9 gives
            // 4.
            info.Count = (int?)ZombieRead.PlayerRes("cur_zombies_count");
            ReadLimit(info);
            ReadCampaign(info);
            foreach (var p in MainGame.Instance.GameSave.perkSystemData?.activePerks
                              ?? new List<PerkData>())
                if (p != null && p.id == DebuffId) { info.Debuff = true; break; }
        }
        catch (System.Exception exception)
        {
            // Fields read before the failure keep their values, so a partly filled info is
            // returned.
            Kit.WarnOnce("Almanac.zombies.limit", "Reading the zombie limit failed: " + exception.Message);
        }
        return info;
    }

    /// <summary>The zone's capacity: what the placed objects are worth plus the additional
    /// quality (the custom quality list when the zone's definition has custom quality zones).
    /// Writes info.Objects and info.Limit; an object whose quality can't be read leaves both
    /// unknown.</summary>
    private static void ReadLimit(LimitInfo info)
    {
        var zone = MainGame.WorldData?.GetWorldZoneDataById(Zone);
        // Without the zone, Additional, Objects and Limit all stay unset.
        if (zone == null) return;
        info.Additional = zone.additionalQuality;
        // A zone that is not a container has no objects, so the limit is the additional quality
        // alone.
        if (!zone.IsContainer)
        {
            info.Objects = 0f;
            info.Limit = info.Additional;
            return;
        }
        bool custom = zone.Definition != null && zone.Definition.hasCustomQualityZones;
        float sum = 0f;
        foreach (var guid in custom ? zone.customQualityWgoDataList : zone.wgoDataList)
        {
            var wgo = ZombieRead.Wgo(guid);
            // Objects that can't be found are skipped and not counted.
            if (wgo == null) continue;
            var quality = Quality(wgo);
            // One unreadable quality leaves Objects and Limit unwritten, so a partial sum is never
            // shown. ObjectCount keeps the objects counted so far.
            if (quality == null) return;
            sum += quality.Value;
            info.ObjectCount++;
        }
        info.Objects = sum;
        // Objects worth 12 with additional quality 3 give a limit of 15.
        info.Limit = sum + info.Additional;
    }

    /// <summary>One zone object's share of the capacity: its quality expression (PPar and WGOPar
    /// lookups) plus, when its definition asks for it, the quality of the items it holds. null
    /// for objects the read refuses (no definition, grave ground, mercenary barracks, docked
    /// objects) and when a lookup can't be answered.</summary>
    private static float? Quality(WgoData wgo)
    {
        var def = wgo.Definition;
        if (def == null || wgo.id == "grave_ground" || wgo.id.StartsWith("npc_town_barracks_mercenary", System.StringComparison.Ordinal)
            || !ZombieRead.IsEmpty(wgo.takenDockPointsParentSGuid)) return null;
        float quality = 0f;
        if (def.quality != null && def.quality.HasExpression)
        {
            bool refused = false;
            // Only PPar and WGOPar lookups are answered. Any other prefix, or a missing value,
            // marks the whole quality as refused.
            Expr.Lookup lookup = (prefix, name) =>
            {
                float? v = prefix == "PPar" ? ZombieRead.PlayerRes(name)
                    : prefix == "WGOPar" ? ZombieRead.WgoRes(wgo, name) : null;
                if (v == null) refused = true;
                return v;
            };
            // refused is checked even when evaluation succeeds, because the expression can still
            // evaluate after a lookup returned null.
            if (!Expr.TryEval(def.quality, lookup, out quality) || refused) return null;
        }
        // Each non-empty item adds its definition's quality once per slot, not multiplied by its
        // count.
        if (def.considerInventoryQuality && wgo.Inventory?.Data?.Inventory != null)
            foreach (var item in wgo.Inventory.Data.Inventory)
                if (item is { IsEmpty: false } && item.Definition != null)
                    quality += item.Definition.quality;
        return quality;
    }

    /// <summary>A running reduce_panic_ craft on the panic-reduction machine: its id, the weeks
    /// left (panic_reduction_duration, at least 1) and its on-start bonus.</summary>
    private static void ReadCampaign(LimitInfo info)
    {
        var wgo = MainGame.WorldData?.GetWgoDataByCustomTag(MachineTag);
        var comp = wgo?.CraftComponent;
        var element = comp?.CurrentCraftElement;
        // Only a started craft counts; a current element that has not started is ignored.
        if (comp == null || element == null || !comp.IsStarted) return;
        if (element.CraftId == null || !element.CraftId.StartsWith("reduce_panic_", System.StringComparison.Ordinal)) return;
        info.Campaign = true;
        info.CampaignCraft = element.CraftId;
        float weeks = ZombieRead.PlayerRes("panic_reduction_duration") ?? 0f;
        // An unreadable or sub-1 duration shows as 1 week. Fractions truncate, so 2.7 gives 2.
        info.WeeksLeft = System.Math.Max(1, (int)weeks);
        info.Bonus = BonusOf(((GameBalanceBase)GameBalance.Me).GetDataOrNull<CraftDef>(element.CraftId));
    }

    /// <summary>A panic craft's on-start additional quality: the signed amount of its
    /// WZAddAdditionalQuality(…) expression among the on-start expressions (0 when the craft
    /// charges none).</summary>
    internal static int BonusOf(CraftDef craft)
    {
        if (craft?.onCraftStartExpressions == null) return 0;
        foreach (var expression in craft.onCraftStartExpressions)
        {
            // The first matching expression wins. A number that doesn't fit an int is skipped, and
            // the search goes on.
            var found = BonusPattern.Match(Expr.Raw(expression));
            if (found.Success && int.TryParse(found.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var amount)) return amount;
        }
        return 0;
    }
}
