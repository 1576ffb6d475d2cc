using System;
using System.Collections.Generic;
using System.Globalization;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.Data;

/// <summary>
/// One decoration from the balance data. Parts carry `ItemId`; structures carry `Building`.
/// </summary>
internal sealed class DecorDef
{
    internal string Key = "";
    internal DecorKind Kind;
    internal string ItemId;          // Top & Fence
    internal BuildingDef Building;   // Structure: the upgrade blueprint
    internal string ObjectId;        // Structure: the function it grants, when not already built
    internal int Value;              // +quality, or +zombies
    internal bool Upgrade;           // the blueprint that must first be built into the desk
    internal bool PlusZombies;
    internal string Desk = "";       // which desk builds it
}

// One buildable or placeable thing.
internal sealed class DecorRow
{
    internal DecorDef Def;
    internal string Name = "";
    internal string MadeAt = "";
    internal int Have;               // parts: from the stock, inventories included; structures: how many are built
    internal string HaveText = "";
    internal Entry Recipe;           // the recipe behind a part, when there is one
    internal Entry Blueprint;        // the blueprint behind it, or behind a structure
}

internal static class GraveDecor
{
    private static List<DecorDef> index;
    private static string indexYardDesk;

    // From the balance files alone, built once per yard desk.
    internal static List<DecorDef> Index(string yardDesk, string churchDesk)
    {
        // Only the yard desk decides reuse; the church desk is read only while the index is being
        // built.
        if (index != null && indexYardDesk == yardDesk) return index;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        List<DecorDef> result = new List<DecorDef>();
        foreach (ItemDef item in GameBalance.Me.itemDefs)
        {
            // Items with no groups, or with a quality of zero or less, never become decorations.
            if (item == null || item.itemGroupIds == null || item.quality <= 0) continue;
            // `gravetop` is checked first, so an item in both groups is a Top.
            DecorKind? slot = item.itemGroupIds.Contains("gravetop") ? DecorKind.Top
                : item.itemGroupIds.Contains("gravebot") ? DecorKind.Fence
                : (DecorKind?)null;
            if (slot == null) continue;
            if (Names.ItemName(item.id) == null) continue;
            result.Add(new DecorDef { Key = "item:" + item.id, Kind = slot.Value, ItemId = item.id, Value = item.quality });
        }
        Dictionary<string, int> bonusOf = new Dictionary<string, int>(StringComparer.Ordinal);
        // If an id appears more than once, the last bonus read wins.
        foreach ((string wgo, string _, int q) in Graveyard.BonusIndex()) bonusOf[wgo] = q;
        foreach (BuildingDef b in GameBalance.Me.buildingDefs)
        {
            if (b == null || b.buildsIn == null) continue;
            if (b.buildingMode == BuildingDef.BuildingMode.Undefined ||
                b.buildingMode == BuildingDef.BuildingMode.PayForGateway) continue;
            // A blueprint needs either a name or a promised object to be listed.
            if (Names.L(b.id) == null && ObjectOf(b, out _) == null) continue;
            // Yard first: a blueprint listed at both stations belongs to the yard.
            string desk = yardDesk != null && b.buildsIn.Contains(yardDesk) ? yardDesk
                : churchDesk != null && b.buildsIn.Contains(churchDesk) ? churchDesk : null;
            if (desk == null) continue;
            DecorKind slot = desk == yardDesk ? DecorKind.Yard : DecorKind.Church;
            // A positive bonus makes it an upgrade. Anything else must earn its place through the
            // object it leads to.
            if (bonusOf.TryGetValue(b.id, out int bonus) && bonus > 0)
                result.Add(new DecorDef { Key = "build:" + b.id, Kind = slot, Building = b, Value = bonus, Upgrade = true, Desk = desk });
            else
            {
                string objectId = ObjectOf(b, out float q);
                if (objectId != null && q > 0f) result.Add(new DecorDef
                {
                    Key = "build:" + b.id, Kind = slot, Building = b, ObjectId = objectId, Value = Mathf.RoundToInt(q),
                    PlusZombies = q > 0f && IsChurchFunction(objectId), Desk = desk
                });
            }
            // Nothing named - another quality form, or yield - stays out of the list entirely.
        }
        // `List.Sort` is not stable, so the ordinal key tie-break keeps equal rows in the same
        // order every time.
        result.Sort((a, b) =>
        {
            if (a.Kind != b.Kind) return a.Kind.CompareTo(b.Kind);
            if (a.Value != b.Value) return a.Value.CompareTo(b.Value);
            return string.CompareOrdinal(a.Key, b.Key);
        });
        index = result;
        indexYardDesk = yardDesk;
        Diag.Log($"Almanac decor index: {result.Count} decorations in {sw.ElapsedMilliseconds} ms.");
        return result;
    }

    private static bool IsChurchFunction(string wgoId)
    {
        WGODef d = GameBalance.Me.GetDataOrNull<WGODef>(wgoId);
        // Spaces are dropped, so "GetChurchObjectQuality ( )" matches as well.
        return d != null && Expr.Raw(d.quality).Replace(" ", "") == "GetChurchObjectQuality()";
    }

    // A structure's promise, found through the object it places or crafts: directly, through the
    // station its recipe stands at, through the place that matches an unlocker, and through what an
    // object turns into on its death. Returned with its value; a structure that names no object with
    // a quality is left out of the section.
    internal static string ObjectOf(BuildingDef b, out float value)
    {
        // When null is returned, `value` stays 0.
        value = 0f;
        List<string> candidates = new List<string>();
        void Add(string id)
        {
            // Ids are added once only, so a replacement chain that loops back cannot grow the
            // list.
            if (!string.IsNullOrEmpty(id) && !candidates.Contains(id)) candidates.Add(id);
        }
        Add(b.wgoId);
        foreach (string s in Recipes.StationsOf(b)) Add(s);
        // For example, "x_unlock" also tries "x_place".
        if (!string.IsNullOrEmpty(b.wgoId) && b.wgoId.EndsWith("_unlock", StringComparison.Ordinal))
            Add(b.wgoId.Substring(0, b.wgoId.Length - "_unlock".Length) + "_place");

        // `Count` is read on every pass, so candidates added inside the loop are visited too. The
        // cap of 12 stops a long replacement chain.
        for (int i = 0; i < candidates.Count && i < 12; i++)
        {
            WGODef d = GameBalance.Me.GetDataOrNull<WGODef>(candidates[i]);
            if (d == null) continue;
            // A placeable whose `replaceToWgoOnDie` leads to the function is the same thing twice:
            // what stands for the whole time the object is there, and what stands after its harvest.
            string replaced = Expr.Raw(d.replaceToWgoOnDie).Trim();
            // Replacements go to the end, behind everything already queued.
            if (replaced.Length > 0 && GameBalance.Me.GetDataOrNull<WGODef>(replaced) != null) Add(replaced);
            // A negative pure quality is returned as well; `Index` keeps only values above zero.
            if (Graveyard.PureQuality(d, out float q) && q != 0f)
            {
                value = q;
                return d.id;
            }
            if (Expr.Raw(d.quality).Replace(" ", "") == "GetChurchObjectQuality()")
            {
                value = Graveyard.ChurchBase(d.id);
                // A church base of zero or less moves on to the next candidate.
                if (value > 0f) return d.id;
            }
        }
        return null;
    }

    // What is to hand: the stock and the containers sitting in each area.
    internal static int Owned(StockSnapshot stock, string itemId)
    {
        int n = stock.Have(itemId);
        foreach (KeyValuePair<string, Dictionary<string, int>> area in stock.Areas)
            n += StockSnapshot.Get(area.Value, itemId);
        return n;
    }

    // Built once the blueprint is both unlocked and locked again.
    internal static bool UpgradeBuilt(BuildingDef b)
    {
        KnowledgeSystem k = Gates.Knowledge;
        // An upgrade counts as built only when its id is in both lists.
        return k != null && k.unlockedBuildings.Contains(b.id) && k.lockedBuildings.Contains(b.id);
    }

    // The almanac's own entry when there is one; otherwise the building must be known and its desk reachable.
    private static bool BlueprintKnown(DecorDef d, out Entry entry)
    {
        entry = Recipes.Get(Entry.KeyOf(EntryKind.Building, d.Building.id));
        // When the almanac has an entry, that entry alone decides, whatever `BuildingKnown` would
        // say.
        if (entry != null) return Recipes.Known(entry);
        // Without an entry, the desk must also stand in a visited zone.
        return Gates.BuildingKnown(d.Building) && Gates.ReachableDesks().ContainsKey(d.Desk);
    }

    internal static List<DecorRow> Rows(StockSnapshot stock, string yardDesk, string churchDesk)
    {
        List<DecorRow> rows = new List<DecorRow>();
        if (!Gates.InGame) return rows;
        foreach (DecorDef d in Index(yardDesk, churchDesk))
        {
            // A failing decoration is logged once and skipped, and the rest are still listed.
            try
            {
                DecorRow r = RowOf(d, stock);
                if (r != null) rows.Add(r);
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.decor.row", "A decoration could not be read: " + e.Message); }
        }
        return rows;
    }

    private static DecorRow RowOf(DecorDef d, StockSnapshot stock)
    {
        if (d.ItemId != null)
        {
            Entry recipe = Lookup.RecipeFor(d.ItemId);
            int have = Owned(stock, d.ItemId);
            // A part is shown if it has a recipe or at least one is to hand.
            if (recipe == null && have <= 0) return null;   // nothing listed, and none to hand
            // The recipe's first place names the station.
            string madeAt = recipe != null && recipe.Places.Count > 0 ? Names.StationName(recipe.Places[0]) ?? "" : "";
            return new DecorRow
            {
                Def = d, Name = Names.ItemLabel(d.ItemId) ?? d.ItemId, Recipe = recipe,
                Have = have, HaveText = have > 0 ? have.ToString(CultureInfo.CurrentCulture) : "-",
                MadeAt = madeAt.Length > 0 ? madeAt : "-"
            };
        }
        BuildingDef b = d.Building;
        // Fallback order: the building's name, then its object's name. With neither, the row is
        // dropped.
        string name = Names.L(b.id) ?? (d.ObjectId != null ? Graveyard.ObjectName(d.ObjectId) : null) ?? "";
        if (name.Length == 0) return null;
        string desk = Names.DeskName(d.Desk) ?? "-";
        if (d.Upgrade)
        {
            bool built = UpgradeBuilt(b);
            // A built upgrade is shown even when its blueprint is not known.
            if (!built && !BlueprintKnown(d, out _)) return null;
            return new DecorRow { Def = d, Name = name, MadeAt = desk, Have = built ? 1 : 0,
                HaveText = built ? GraveText.Get("built") : "-", Blueprint = Recipes.Get(Entry.KeyOf(EntryKind.Building, b.id)) };
        }
        bool known = BlueprintKnown(d, out Entry blueprint);
        // The built count comes only through an almanac entry; without one it is 0.
        int builtCount = blueprint != null ? Recipes.BuiltCount(blueprint) : 0;
        // A structure is listed if its blueprint is known or it has already been built.
        if (!known && builtCount <= 0) return null;
        return new DecorRow { Def = d, Name = name, MadeAt = desk, Have = builtCount,
            HaveText = builtCount > 0 ? builtCount.ToString(CultureInfo.CurrentCulture) : "-", Blueprint = blueprint };
    }

    // Only what is discovered, best first, and within that what is in hand.
    internal static List<DecorRow> KnownParts(DecorKind slot, List<DecorRow> rows)
    {
        // Parts only: structures of the same slot have no `ItemId` and are left out.
        List<DecorRow> r = rows.FindAll(x => x.Def.Kind == slot && x.Def.ItemId != null);
        r.Sort((a, b) =>
        {
            // Highest value first; on a tie, the most held comes first. Values 3 and 5 give 5 then
            // 3.
            if (a.Def.Value != b.Def.Value) return b.Def.Value.CompareTo(a.Def.Value);
            return b.Have.CompareTo(a.Have);
        });
        return r;
    }

    // The index is plain balance data and survives a scene change.
    internal static void Reset() { }
}
