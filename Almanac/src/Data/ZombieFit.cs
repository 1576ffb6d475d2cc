namespace Almanac.Data {
    using System;
    using System.Collections.Generic;

    /// <summary>What a zombie would do at one station, with the reasons spelled out.</summary>
    internal sealed class FitRow {
        internal ZombieInfo Zombie;
        internal string StationId = "";
        internal string Talent = "";
        internal int Mastery;
        internal int Lock;
        /// <summary>The mastery required: the lock, or 1 for every star-quality or autopsy recipe.</summary>
        internal int Need;
        internal bool HasTool;
        internal ItemType ToolNeed;
        internal bool EnoughMastery;
        /// <summary>Cells of work one hit completes; 0 when it would not be allowed to attempt it at all.</summary>
        internal int Speed;
        internal bool TopQuality;

        /// <summary>Both conditions: a tool and the mastery.</summary>
        internal bool MayWork => HasTool && EnoughMastery;
    }

    /// <summary>One zombie that works there, or one that is supposed to.</summary>
    internal sealed class StationWorker {
        internal WgoData Wgo;
        internal string StationId = "";
        internal string AreaId;
        internal ZombieInfo Worker;
        /// <summary>The player himself is the one attributed to the station.</summary>
        internal bool Keeper;
        /// <summary>The attributed UID when no known zombie has it, or "?" when the worker could not be read.</summary>
        internal string UnknownWorker;
        internal bool Empty => Worker == null && !Keeper && UnknownWorker == null;
    }

    /// <summary>The question the Roster asks: who can do this recipe, and which station does it.</summary>
    internal static class ZombieFit {
        /// <summary>
        /// How much the Roster attributes to someone: the raised mastery plus what the recipe's linked
        /// perks give, when he or the station has them. Unknown talents count as nothing.
        /// </summary>
        internal static int Mastery(ZombieInfo z, string talent, CraftDefBase craft, WgoData station) {
            // With no talent the result is 0 even when linked perks would add a bonus.
            if (string.IsNullOrEmpty(talent)) { return 0; }
            // A talent the zombie has never raised counts as 0.
            int m = z.Mastery.TryGetValue(talent, out int v) ? v : 0;
            if (craft?.linkedPerks != null) {
                foreach (string perk in craft.linkedPerks) {
                    // A perk missing from the balance data, or one with no mastery bonus, adds
                    // nothing.
                    int b = GameBalance.Me.GetDataOrNull<PerkDef>(perk)?.craftMasteryBonus ?? 0;
                    if (b == 0) { continue; }
                    // The bonus is added once for the zombie and once more for the station. With
                    // mastery 3 and a perk worth 2 held by both, the result is 7.
                    if (z.Data.HasPerk(perk)) { m += b; }
                    if (station != null && station.HasPerk(perk)) { m += b; }
                }
            }
            return m;
        }

        /// <summary>
        /// The tool the recipe names first - the recipe's own <c>customItemTypeAction</c>, then the station's
        /// <c>toolAction</c>. <c>actionable_tool_null</c> counts as none. True when there is none to name at all.
        /// </summary>
        internal static bool HasTool(ZombieInfo z, WGODef station, CraftDefBase craft, out ItemType need) {
            need = ItemType.nothing;
            // Only a non-auto CraftDef names its own tool; auto recipes and other craft types fall
            // back to the station's tool action.
            if ((craft as CraftDef)?.customItemTypeAction is ItemType ti && ti != ItemType.nothing && !craft.isAuto) {
                need = ti;
            }
            if (need == ItemType.nothing) { need = station?.toolAction?.actionableTool ?? ItemType.nothing; }
            // The null tool type is reset to nothing, so the row reports no tool needed rather
            // than a placeholder type.
            if (need == ItemType.nothing || need == ItemType.actionable_Tool_null) {
                need = ItemType.nothing;
                return true;
            }
            // A tool counts in either the hand or the armor slot.
            return IsType(z.Hand, need) || IsType(z.Armor, need);
        }

        private static bool IsType(Item item, ItemType type)
            => item != null && !item.IsEmpty && item.Definition != null && item.Definition.type == type;

        /// <summary>The canInsertZombie stations of a recipe, the test ones left out.</summary>
        internal static List<WGODef> ZombieStations(CraftDefBase craft) {
            List<WGODef> list = new List<WGODef>();
            foreach (string id in craft.craftsIn) {
                WGODef wgo = GameBalance.Me.GetDataOrNull<WGODef>(id);
                // This is the same filter as in WorkersHere; both must change together, or the
                // Roster and the station list disagree.
                if (wgo != null && wgo.canInsertZombie && !id.StartsWith("test_", StringComparison.Ordinal) && id != "fighter_container") { list.Add(wgo); }
            }
            return list;
        }

        /// <summary>One zombie against one station: can he set it in motion, with what, and how fast.</summary>
        internal static FitRow Evaluate(ZombieInfo z, CraftDefBase craft, WGODef station, WgoData instance = null) {
            // WhoFits passes no instance, so station perks never count there; only zombie perks
            // do.
            FitRow row = new FitRow { Zombie = z, StationId = station.id, Talent = station.talent ?? "", Lock = craft.talentLock, TopQuality = craft.isStarCraft };
            row.Mastery = Mastery(z, station.talent, craft, instance);
            row.HasTool = HasTool(z, station, craft, out row.ToolNeed);
            // A star or autopsy recipe is checked against a threshold of 1 instead of its own lock.
            row.Need = craft.isStarCraft || craft.isAutopsyCraft ? 1 : row.Lock;
            row.EnoughMastery = row.Mastery >= row.Need;
            // Speed stays 0 for anyone who may not work, which ranks such rows below every worker.
            row.Speed = row.MayWork ? Speed(row.Mastery, row.Lock) : 0;
            return row;
        }

        /// <summary>Cells one hit completes with this much mastery on a recipe with this lock.</summary>
        internal static int Speed(int mastery, int lockValue) {
            // A lock of 0 or less divides by 1 instead of by zero.
            int lck = lockValue <= 0 ? 1 : lockValue;
            // Mastery below the lock is raised to the lock, so a star recipe met at mastery 1 with
            // lock 3 still gives 3 / 3 = 1. Mastery 7 with lock 3 gives 2, before the cap. The
            // result is never below 1.
            int m = Math.Max(mastery, lockValue);
            if (m <= 0) { m = 1; }
            return Math.Max(1, Math.Min(ZombieRead.MaxCellsPerHit(), m / lck));
        }

        /// <summary>
        /// Every zombie's best performance across the recipe's stations: the ones who can work there first
        /// - faster, then more mastered, then by name - followed by up to <paramref name="moreLimit"/> who
        /// have only the tool or only the mastery.
        /// </summary>
        internal static List<FitRow> WhoFits(CraftDefBase craft, ZombieIndex idx, int moreLimit = 5) {
            List<FitRow> working = new List<FitRow>();
            List<FitRow> idle = new List<FitRow>();
            List<WGODef> stations = ZombieStations(craft);
            if (stations.Count == 0) { return working; }
            foreach (ZombieInfo z in idx.All) {
                FitRow best = null;
                foreach (WGODef st in stations) {
                    FitRow row = Evaluate(z, craft, st);
                    // Better is strict, so on a full tie the first station in craftsIn is kept.
                    if (best == null || Better(row, best)) { best = row; }
                }
                if (best == null) { continue; }
                if (best.MayWork) { working.Add(best); }
                else if (best.HasTool || best.EnoughMastery) { idle.Add(best); }
            }
            working.Sort((a, b) => b.Speed != a.Speed ? b.Speed.CompareTo(a.Speed) : b.Mastery != a.Mastery ? b.Mastery.CompareTo(a.Mastery) : string.Compare(a.Zombie.Name, b.Zombie.Name, StringComparison.CurrentCulture));
            idle.Sort((a, b) => b.Mastery != a.Mastery ? b.Mastery.CompareTo(a.Mastery) : string.Compare(a.Zombie.Name, b.Zombie.Name, StringComparison.CurrentCulture));
            // Partial fits always come after every full fit; a moreLimit of 0 or less adds none.
            for (int i = 0; i < idle.Count && i < moreLimit; i++) { working.Add(idle[i]); }
            return working;
        }

        private static bool Better(FitRow a, FitRow b) {
            // Order of precedence: allowed to work, then speed, then having the tool, then
            // mastery.
            if (a.MayWork != b.MayWork) { return a.MayWork; }
            if (a.Speed != b.Speed) { return a.Speed > b.Speed; }
            if (a.HasTool != b.HasTool) { return a.HasTool; }
            return a.Mastery > b.Mastery;
        }

        /// <summary>
        /// Who works at each of the blueprint's stations - right now, whoever put him there. One row per
        /// instance of a can-insert-zombie craft station.
        /// </summary>
        internal static List<StationWorker> WorkersHere(BuildingDef blueprint, ZombieIndex idx) {
            List<StationWorker> list = new List<StationWorker>();
            try {
                foreach (string stationId in Recipes.StationsOf(blueprint)) {
                    WGODef st = GameBalance.Me.GetDataOrNull<WGODef>(stationId);
                    if (st == null || !st.canInsertZombie || stationId.StartsWith("test_", StringComparison.Ordinal) || stationId == "fighter_container") { continue; }
                    // The skipped reasons are not needed here.
                    list.AddRange(Instances(stationId, idx, out _));
                }
            } catch (Exception e) { MelviRix.Kit.WarnOnce("Almanac.zombies.workers", "Listing the workers of a station failed: " + e.Message); }
            return list;
        }

        /// <summary>Every visible instance of a station in a visited area, and who its worker is; the others are named in <paramref name="skipped"/>.</summary>
        internal static List<StationWorker> Instances(string stationId, ZombieIndex idx, out List<string> skipped) {
            List<StationWorker> list = new List<StationWorker>();
            skipped = new List<string>();
            List<WgoData> all = MainGame.WorldData?.GetWgoDataList(stationId);
            if (all == null) { return list; }
            HashSet<string> visited = Gates.Visited();
            // The player himself (SPlayerData.Guid) is told apart from the zombies.
            SGuid keyHolder = MainGame.PlayerData?.Guid;
            foreach (WgoData wgo in all) {
                if (wgo == null) { continue; }
                if (wgo.IsHidden) { skipped.Add("hidden"); continue; }
                WorldZoneData area = Gates.ZoneOf(wgo);
                if (area == null || !visited.Contains(area.id)) { skipped.Add("area not visited (" + (area?.id ?? "none") + ")"); continue; }
                StationWorker row = new StationWorker { Wgo = wgo, StationId = stationId, AreaId = area.id };
                bool known;
                SGuid attributed = ZombieRead.WorkerOf(wgo, out known);
                if (!known) { row.UnknownWorker = "?"; }
                else if (attributed != null) {
                    // Workers are matched by key, not by reference, because two SGuid objects can
                    // name the same worker.
                    if (keyHolder != null && ZombieRead.Key(attributed) == ZombieRead.Key(keyHolder)) { row.Keeper = true; }
                    else if (idx.ByUid.TryGetValue(ZombieRead.Key(attributed), out ZombieInfo z)) { row.Worker = z; }
                    else { row.UnknownWorker = attributed.Id; }
                } else { row.Worker = HeldZombie(wgo, idx); }
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// The worker of a station that carries the zombie himself, as an item of its inventory.
        /// </summary>
        private static ZombieInfo HeldZombie(WgoData wgo, ZombieIndex idx) {
            List<Item> inv = wgo.Inventory?.Data?.Inventory;
            if (inv == null) { return null; }
            foreach (Item it in inv) {
                if (it == null || it.IsEmpty || ZombieRead.IsEmpty(it.UniqueId)) { continue; }
                // The first zombie-group item that is in the index wins.
                if (it.Definition?.itemGroupIds != null && it.Definition.itemGroupIds.Contains("zombie")
                    && idx.ByUid.TryGetValue(ZombieRead.Key(it.UniqueId), out ZombieInfo z)) { return z; }
            }
            return null;
        }
    }
}
