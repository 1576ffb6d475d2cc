using System;
using System.Collections.Generic;
using HarmonyLib;

namespace StockLimits
{
    // Vanilla planting lists every stored seed of the right kind. While a
    // seed is being planted, that seed is moved to the front of the list so
    // it is the one taken.
    [HarmonyPatch(typeof(Inventory), "GetItemsByGroupId")]
    internal static class SeedListOrder
    {
        private static void Postfix(string groupId, List<Item> __result)
        {
            string seed = SeedPlantingScope.Seed;
            // Seed is only set while a seed is being planted, so every other call to this method
            // leaves the list in its vanilla order.
            if (seed == null || groupId != "seed" || __result == null) return;
            try
            {
                int at = __result.FindIndex(i => i != null && i.id == seed && !i.IsEmpty);
                // At 0 the seed is already first; at -1 no usable stack exists and the list is
                // left as it is.
                if (at > 0)
                {
                    Item item = __result[at];
                    __result.RemoveAt(at);
                    __result.Insert(0, item);
                }
            }
            catch (Exception e)
            {
                MelviRix.Safety.Fail("Seed choice", e);
            }
        }
    }
}
