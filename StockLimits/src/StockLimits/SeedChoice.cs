using System;
using System.Collections.Generic;
using MelviRix;
using HarmonyLib;

namespace StockLimits
{
    /// <summary>
    /// Seed type choice for gardeners. The game keeps a star-group member with enough packets
    /// (WorldZoneData.CanPlantOrderBeTakenOnExecution, enoughItemId); this offers the highest-quality one instead.
    /// </summary>
    [HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.CanPlantOrderBeTakenOnExecution))]
    internal static class SeedChoicePatch
    {
        /// <summary>
        /// One log line per pair of game pick and chosen seed.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>The seed each gardener was just offered, read back by SeedPlantingScope when the gardener
        /// starts planting, kept per zombie.</summary>
        internal static readonly Dictionary<string, string> Chosen = new Dictionary<string, string>();

        private static void Postfix(WorldZoneData __instance, PlantOrder plantOrder, ref string enoughItemId, int currentCount, bool __result)
        {
            ZombieWgoData gardener = SeedChoiceContext.Gardener;
            // Only runs inside GardenerTryTakeSeedsFromMultiInventory, after the game accepted a
            // star-group order.
            if (!__result || gardener == null || plantOrder == null || !plantOrder.isStarGroupItem || string.IsNullOrEmpty(enoughItemId))
                return;
            try
            {
                if (!Safety.IsOn("Seed choice"))
                    return;
                // The old choice is dropped first, so an early return leaves no stale seed for
                // this gardener.
                Chosen.Remove(gardener.UniqueId.Id);
                string best = Highest(__instance, plantOrder, currentCount);
                if (best == null)
                    return;
                Chosen[gardener.UniqueId.Id] = best;
                if (best == enoughItemId)
                    return;
                if (logged.Add(enoughItemId + "|" + best))
                    Diag.Log($"Seed choice: a gardener plants {best} instead of {enoughItemId}.");
                enoughItemId = best;
            }
            catch (Exception e) { Safety.Fail("Seed choice", e); }
        }

        /// <summary>Highest-quality group member with enough packets, same check as the game (HasEnoughSeedsToPlant).</summary>
        private static string Highest(WorldZoneData zone, PlantOrder plantOrder, int currentCount)
        {
            if (!GameBalance.Me.starGroupItemsCache.TryGetValue(plantOrder.Item.id, out List<ItemDef> star))
                return null;
            // Walks the star group from its last member down and returns the first with enough
            // packets, or null if none has.
            for (int i = star.Count - 1; i >= 0; i--)
            {
                string unused = default(string);
                // Checked with the same count as the order's item, so the chosen seed meets the
                // game's own requirement.
                if (zone.HasEnoughSeedsToPlant(new Item(star[i].id, plantOrder.Item.Count), ref unused, currentCount))
                    return star[i].id;
            }
            return null;
        }
    }

    /// <summary>The gardener whose order CanPlantOrderBeTakenOnExecution is examining (see SeedChoicePatch).</summary>
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.GardenerTryTakeSeedsFromMultiInventory))]
    internal static class SeedChoiceContext
    {
        internal static ZombieWgoData Gardener { get; private set; }

        private static void Prefix(ZombieWgoData __instance, out ZombieWgoData __state)
        {
            // The previous gardener is saved and restored in the Finalizer, so nested calls and
            // exceptions leave Gardener as it was.
            __state = Gardener;
            Gardener = __instance;
        }

        private static System.Exception Finalizer(System.Exception __exception, ZombieWgoData __state)
        {
            Gardener = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Holds the seed chosen for a gardener while GardenerTryStartPlanting runs, so the planting can use the
    /// seed the order was opened for; the choice is dropped afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.GardenerTryStartPlanting))]
    internal static class SeedPlantingScope
    {
        internal static string Seed { get; private set; }

        private static void Prefix(ZombieWgoData __instance, out string __state)
        {
            __state = Seed;
            Seed = SeedChoicePatch.Chosen.TryGetValue(__instance.UniqueId.Id, out string chosen) ? chosen : null;
        }

        private static System.Exception Finalizer(System.Exception __exception, ZombieWgoData __instance, string __state)
        {
            // The choice is used once: it is removed after each planting attempt, even one that
            // throws.
            SeedChoicePatch.Chosen.Remove(__instance.UniqueId.Id);
            Seed = __state;
            return __exception;
        }
    }
}
