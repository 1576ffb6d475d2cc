using System;
using System.Collections.Generic;
using MelviRix;
namespace Almanac.Data;

/// <summary>One body the player could raise, with what it needs from his carry.</summary>
internal sealed class BodyInfo
{
    internal Item Body;
    internal BodyWhere Where;
    internal string HolderId;     //object whose inventory it sits in
    internal string AreaId;       //WorldZone the body is in
    internal int Red, White;
    internal bool AllOrgans;
    internal ItemDef Collar;      //the strongest collar this body would take
    internal bool OwnCollar;      //the player has that one
    internal string Reason;       //loc key; null = raisable now
}

internal sealed class RaisingInfo
{
    internal bool Gate;           //resurrection_table_1 installed
    internal readonly List<BodyInfo> Bodies = new();           //everywhere, raisable or not
    internal readonly List<(NeedItemData, int Need, int Have)> Needs = new();
    internal readonly List<(ItemDef Collar, int Have)> Collars = new();
    internal int Ready => Bodies.FindAll(b => b.Reason == null).Count;
}

/// <summary>
/// Raising a dead body back up: corpse_zombie_transition. What it costs is
/// the transition's needs plus a collar, and a body without all its organs
/// raises into nothing.
/// </summary>
internal static class Raising
{
    /// <summary>
    /// The make that turns a dead body into a zombie worker; its needs are what raising costs
    /// besides a collar.
    /// </summary>
    internal const string Craft = "corpse_zombie_transition";
    internal const string Table = "resurrection_table_1";

    private static List<ItemDef> collars;

    /// <summary>Every collar, weakest to strongest. Read from balance: a
    /// mod's own collar sorts in where its skulls put it.</summary>
    internal static List<ItemDef> CollarDefs()
    {
        // Built on first call and kept for the whole session; a collar def without an item name is
        // left out.
        if (collars == null)
        {
            collars = new List<ItemDef>();
            foreach (ItemDef d in GameBalance.Me.itemDefs)
                if (d != null && d.type == ItemType.Collar && Names.ItemName(d.id) != null)
                    collars.Add(d);
            // Ordered by redSkullsMaxCollar with ties broken by ordinal id, so a Find over this
            // list yields the weakest collar that fits.
            collars.Sort((a, b) => a.redSkullsMaxCollar != b.redSkullsMaxCollar
                ? a.redSkullsMaxCollar.CompareTo(b.redSkullsMaxCollar)
                : string.CompareOrdinal(a.id, b.id));
        }
        return collars;
    }

    internal static bool Gate()
    {
        if (!Gates.InGame) return false;
        return Recipes.StationState(Table) != Recipes.Station.Unknown;
    }

    internal static RaisingInfo Read(StockSnapshot stock)
    {
        var info = new RaisingInfo();
        if (!Gates.InGame) return info;
        try
        {
            info.Gate = Gate();
            var transition = GameBalance.Me.GetDataOrNull<CraftDef>(Craft);
            if (transition != null)
                foreach (NeedItemData n in transition.needItems)
                {
                    // A count that does not evaluate to an int is taken as a need of one.
                    int need = Expr.TryEvalInt(n.count, Expr.Zero, out int v) ? v : 1;
                    info.Needs.Add((n, need, stock.Have(n)));
                }

            //Ownership is what decides which collar is "the" one to offer,
            //so it cannot wait until the body list has filled in.
            var owned = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDef c in CollarDefs())
            {
                // Owned means carried plus stored in any area, so a collar left in storage still
                // counts.
                int n = stock.Have(c.id);
                foreach (var area in stock.Areas)
                    n += StockSnapshot.Get(area.Value, c.id);
                owned[c.id] = n;
                info.Collars.Add((c, n));
            }

            bool enoughNeeds = info.Needs.TrueForAll(x => x.Have >= x.Need);
            foreach (BodyInfo body in FindBodies())
            {
                // The weakest owned collar whose skull borders take this body.
                ItemDef own = CollarDefs().Find(c => owned[c.id] > 0
                    && c.SkullsInBorders(body.White, body.Red));
                body.OwnCollar = own != null;
                // Falls back to the weakest collar that fits at all, owned or not; stays null when
                // no collar fits the body's skulls.
                body.Collar = own ?? CollarDefs().Find(c => c.SkullsInBorders(body.White, body.Red));
                // Does not depend on the body: true once any collar is owned anywhere.
                bool anyCollar = CollarDefs().Exists(c => owned[c.id] > 0);
                // The first unmet rule gives the reason: organs, then the transition's needs, then
                // owning any collar, then owning one that fits.
                body.Reason = !body.AllOrgans ? "ui_resurrection_no_organs"
                    : !enoughNeeds ? "ui_resurrection_no_liquid"
                    : !anyCollar ? "ui_resurrection_no_collar"
                    : !body.OwnCollar ? "ui_resurrection_insufficient_collar" : null;
                info.Bodies.Add(body);
            }
        }
        catch (Exception e) { Kit.WarnOnce("Almanac.zombies.raising", "Reading the bodies for raising failed: " + e.Message); }
        // After a failure this holds whatever was read before it, so the lists may be partial.
        return info;
    }

    /// <summary>
    /// Every corpse the player could find: the morgue pallets, the tables,
    /// the player's carry, and the ground. The quest autopsy table and the
    /// zombie tables are left out.
    /// </summary>
    private static List<BodyInfo> FindBodies()
    {
        var result = new List<BodyInfo>();
        // An item reached through two sources is kept once, under the first: pallets, tables,
        // carry, then the ground.
        var seen = new HashSet<Item>();
        var visited = Gates.Visited();
        var wd = MainGame.WorldData;

        //Pallets by group, so a mod's grave counts too.
        foreach (WgoData w in wd.GetWgoDataListByGroup("morgue_pallets") ?? new List<WgoData>())
            AddWgo(w, BodyWhere.Morgue);
        foreach (string id in Zombies.TableDefs())
        {
            if (id == "autopsy_table_quest" || id.StartsWith("zmb_", StringComparison.Ordinal)) continue;
            foreach (WgoData w in wd.GetWgoDataList(id)) AddWgo(w, BodyWhere.Table);
        }

        //The player's own carry.
        string here = null;
        // If the zone cannot be read, carried bodies get a null area.
        try { here = MainGame.PlayerData.CurrentWorldZoneData?.id; } catch { }
        foreach (Item body in MainGame.PlayerData.OverheadItems)
            if (IsBody(body) && seen.Add(body)) result.Add(Make(body, BodyWhere.Carried, null, here));
        //Dropped bodies are matched to the zone they lie in.
        foreach (GameSceneData s in wd.gameSceneDataList)
            foreach (DropData d in s.droppedItems)
            {
                Item item = d?.Item;
                if (!IsBody(item) || !seen.Add(item)) continue;
                // A drop without its own world id is placed by the id of the scene that lists it.
                WorldZoneData zone = Gates.ZoneAt(
                    string.IsNullOrEmpty(d.WorldId) ? s.id : d.WorldId, d.Position);
                result.Add(Make(item, BodyWhere.Lying, null, zone?.id));
            }

        return result;

        void AddWgo(WgoData wgo, BodyWhere where)
        {
            if (wgo == null || wgo.IsHidden) return;
            WorldZoneData zone = Gates.ZoneOf(wgo);
            // Holders in no zone or in a zone the player has not visited are skipped; carried and
            // dropped bodies are not filtered this way.
            if (zone == null || !visited.Contains(zone.id)) return;
            Item holder = wgo.Inventory?.Data;
            if (holder?.Inventory == null) return;
            foreach (Item item in holder.Inventory)
                if (IsBody(item) && seen.Add(item))
                    result.Add(Make(item, where, wgo.id, zone.id));
        }
    }

    private static bool IsBody(Item item)
    {
        ItemDef d = item != null && !item.IsEmpty ? item.Definition : null;
        return d?.itemGroupIds != null && d.itemGroupIds.Contains("corpse");
    }

    private static BodyInfo Make(Item body, BodyWhere where, string holder, string areaId)
    {
        var info = new BodyInfo { Body = body, Where = where, HolderId = holder, AreaId = areaId };
        var (red, white) = ZombieRead.Skulls(body);
        info.Red = red;
        info.White = white;
        info.AllOrgans = true;
        foreach (ItemType t in LazyConsts.MAIN_ORGANS_TYPES)
        {
            Item o = ZombieRead.FirstOfType(body, t);
            // A missing main organ, or one marked as an organ mistake, fails the body, and the
            // rest need not be checked.
            if (o == null || o.Definition.isOrganMistake) { info.AllOrgans = false; break; }
        }
        return info;
    }
}
