using MelviRix;
using System;
using System.Collections.Generic;

namespace Almanac.Data
{
    // How many of each item you have, carried and stored, so an item's recipe can be turned into
    // a count of what is still missing.
    internal sealed class StockSnapshot
    {
        internal readonly Dictionary<string, int> Carried = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> Here = new Dictionary<string, int>(StringComparer.Ordinal);
        // Every other visited area, keyed by the area's own name, with every stack the saved
        // inventories of that area hold. Nothing reads this as your own supply.
        internal readonly Dictionary<string, Dictionary<string, int>> Areas = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        internal string HereName;
        /// <summary>
        /// Unscaled time keeps running while the game is paused or slowed.
        /// </summary>
        internal readonly float TakenAt = UnityEngine.Time.unscaledTime;

        internal int Have(string itemId)
        {
            // Other areas never count toward what you have.
            return Get(Carried, itemId) + Get(Here, itemId);
        }

        // A group-typed ingredient has no single id to look up, so every member of its group counts.
        internal int Have(NeedItemData need)
        {
            // NotUsed marks a plain single-id ingredient.
            if (need.groupType == ItemGroup.NotUsed) return Have(need.id);
            int sum = 0;
            foreach (string m in Recipes.Members(need))
                sum += Have(m);
            return sum;
        }

        internal static int Get(Dictionary<string, int> map, string id)
        {
            return map.TryGetValue(id, out int n) ? n : 0;
        }

        // Every other area that holds any, with how much, most first and ties by name.
        // Empty rows are left out.
        internal List<(string area, int count)> Elsewhere(IEnumerable<string> itemIds)
        {
            List<(string, int)> rows = new List<(string, int)>();
            foreach (KeyValuePair<string, Dictionary<string, int>> kv in Areas)
            {
                int sum = 0;
                // A duplicate id in itemIds is counted twice.
                foreach (string id in itemIds) sum += Get(kv.Value, id);
                if (sum > 0) rows.Add((kv.Key, sum));
            }
            // Most first; equal counts by ordinal name, so the order is stable across cultures.
            rows.Sort((a, b) => b.Item2 != a.Item2 ? b.Item2.CompareTo(a.Item2) : string.CompareOrdinal(a.Item1, b.Item1));
            return rows;
        }

        internal List<(string area, int count)> Elsewhere(string itemId)
        {
            return Elsewhere(new[] { itemId });
        }
    }

    internal static class Stock
    {
        // try-wrapped: a failure is logged once and whatever was counted so far is returned.
        internal static StockSnapshot Take()
        {
            StockSnapshot s = new StockSnapshot();
            if (!Gates.InGame) return s;
            try
            {
                PlayerData pd = MainGame.PlayerData;
                // the same container can surface twice (inventory as item's and as bag's); count once.
                HashSet<Item> seen = new HashSet<Item>();
                CountInto(pd.inventory?.Data, s.Carried, seen);
                WorldZoneData zone = pd.CurrentWorldZoneData;
                if (zone != null)
                {
                    s.HereName = Names.AreaName(zone.id);
                    // 'MultiInventory' lists every inventory the area has
                    foreach (Inventory inv in new MultiInventory(zone, null, false).inventoryList)
                        CountInto(inv?.Data, s.Here, seen);
                }
                // Every other visited container area with saved inventories: what is counted is the
                // area's own saved stocking, every inventory an entry of 'MultiInventoryWgoDatas' has.
                HashSet<string> visited = Gates.Visited();
                foreach (GameSceneData scene in MainGame.WorldData.gameSceneDataList)
                {
                    foreach (WorldZoneData z in scene.worldZones)
                    {
                        // The current zone is skipped here because it was already counted under
                        // Here.
                        if (z == zone || !z.IsContainer || !visited.Contains(z.id)
                            || z.MultiInventoryWgoDatas == null || z.MultiInventoryWgoDatas.Count == 0) continue;
                        WorldZoneDef def = GameBalance.Me.GetDataOrNull<WorldZoneDef>(z.id);
                        string name = Names.AreaName(z.id);
                        // only a built area, and only once its name resolves: 'Areas' is keyed by name
                        // and rendered verbatim, so an unnamed area would show its bare id as one.
                        if (def == null || string.IsNullOrEmpty(def.builderId) || name == null) continue;
                        // Two zones with the same name merge into one row.
                        if (!s.Areas.TryGetValue(name, out Dictionary<string, int> grp))
                        {
                            grp = new Dictionary<string, int>(StringComparer.Ordinal);
                            s.Areas[name] = grp;
                        }
                        foreach (WgoData w in z.MultiInventoryWgoDatas)
                        {
                            if (w?.Definition == null || w.Definition.hasRefToOtherWgoInventory) continue;
                            CountInto(w.Inventory?.Data, grp, seen);
                        }
                    }
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.stock", "Counting your items failed; counts may be incomplete: " + ex.Message); }
            return s;
        }

        private static void CountInto(Item container, Dictionary<string, int> into, HashSet<Item> seen)
        {
            // A container already seen or without an inventory adds nothing.
            if (container == null || !seen.Add(container) || container.Inventory == null) return;
            foreach (Item it in container.Inventory)
            {
                if (it == null || string.IsNullOrEmpty(it.id)) continue;
                // Stacks of the same id add up.
                into[it.id] = StockSnapshot.Get(into, it.id) + it.Count;
                // 'Inventory's enumerator yields bag items whole and never reads inside them, so a bag
                // carried or stacked in any inventory would count as one and hide its contents.
                if (it.IsBag && it.Inventory != null && seen.Add(it))
                    foreach (Item inner in it.Inventory)
                        if (inner != null && !string.IsNullOrEmpty(inner.id))
                            into[inner.id] = StockSnapshot.Get(into, inner.id) + inner.Count;
            }
        }
    }
}
