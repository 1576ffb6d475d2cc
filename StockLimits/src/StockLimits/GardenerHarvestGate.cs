using System;
using System.Collections.Generic;
using MelviRix;
using HarmonyLib;

namespace StockLimits
{
    /// <summary>
    /// Keeps a gardener from harvesting beds whose crop is over its workplace's limits: while the zone picks an
    /// order for the gardener, such gather orders are marked as taken, and released again after the pick.
    /// Surplus beds wait until no other order is found, then a second pick runs with them allowed.
    /// </summary>
    [HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.GetOrderForGardener))]
    internal static class GardenerHarvestGate
    {
        /// <summary>
        /// A per-session id used as a fake executor, so the zone's pick sees held orders as taken.
        /// </summary>
        private static readonly SGuid HoldMark = new SGuid(System.Guid.NewGuid());
        private static readonly List<OrderBase> held = new List<OrderBase>();
        private static bool heldSurplus;
        private static bool secondPass;

        /// <summary>Set while the zone's orders are filtered and a better-mastery free gardener has limits of
        /// its own: the game's mastery rule is then waived (see GardenerMasteryRule).</summary>
        internal static bool OverrideMasteryRule { get; private set; }

        /// <summary>How many gather orders this zone's pick held because of the asker's own limits.</summary>
        internal static int LastHeldByLimit { get; private set; }

        private static void Prefix(WorldZoneData __instance, ZombieWgoData orderTaker)
        {
            // State from the last pick is cleared, including in the nested call made by Postfix.
            held.Clear();
            heldSurplus = false;
            LastHeldByLimit = 0;
            OverrideMasteryRule = false;
            try
            {
                WgoData workplace = Workplaces.RawOfZombie(orderTaker);
                if (workplace == null || LimitStore.IsEmpty || !Safety.IsOn("Gate"))
                    return;
                // The zone's private order list, edited in place.
                List<OrderBase> orders = Traverse.Create(__instance).Field("orders").GetValue<List<OrderBase>>();
                if (orders == null)
                    return;
                List<WgoData> betterFree = BetterFreeGardenerStations(orderTaker);
                bool anyTaken = betterFree.Exists(s => s != null && LimitStore.HasAny(Workplaces.KeyOf(s)));
                // Nothing is held unless the asker or a better free gardener has limits.
                if (!LimitStore.HasAny(Workplaces.KeyOf(workplace)) && !anyTaken)
                    return;
                // The mastery rule is only waived when some better free gardener has limits.
                OverrideMasteryRule = betterFree.Count > 0 && anyTaken;
                foreach (OrderBase order in orders)
                    if (order is GatherOrder && order.ExecutorUniqueId.IsEmpty)
                    {
                        WgoData bed = MainGame.WorldData.GetWgoData(order.TargetWgoUniqueId);
                        RecipeOutputs recipe = bed == null ? null : Outputs.ForGardenBed(bed);
                        // Over the limit: held. With the mastery rule waived, also held when a better-mastery
                        // free gardener could run it.
                        Verdict verdict = recipe == null ? Verdict.Run : Gate.Check(workplace, recipe, out _);
                        if (verdict == Verdict.Pause)
                        {
                            Hold(order);
                            LastHeldByLimit++;
                        }
                        else if (OverrideMasteryRule && betterFree.Exists(s => recipe == null || s == null || Gate.Check(s, recipe, out _) == Verdict.Run))
                            Hold(order);
                        // A surplus bed waits for the second pass.
                        else if (verdict == Verdict.Surplus && !secondPass)
                        {
                            Hold(order);
                            heldSurplus = true;
                        }
                    }
            }
            catch (Exception e)
            {
                // Released on failure, so no order stays marked as taken.
                Release();
                Safety.Fail("Gate", e);
            }
        }

        private static void Hold(OrderBase order)
        {
            order.ExecutorUniqueId = HoldMark;
            held.Add(order);
        }

        /// <summary>
        /// Runs after Postfix, so orders are always released even when the pick throws.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception) { Release(); return __exception; }

        /// <summary>When only surplus beds were held and no order came back, picks again with them allowed.</summary>
        private static void Postfix(WorldZoneData __instance, ZombieWgoData orderTaker, System.Type orderType, SGuid target, ref OrderBase __result)
        {
            // At most one second pick, and only when the only holds were surplus beds.
            if (__result != null || !heldSurplus || secondPass)
                return;
            // Surplus beds are freed first. The nested Prefix still holds beds over the limit,
            // because secondPass skips only the surplus hold.
            Release();
            secondPass = true;
            try { __result = __instance.GetOrderForGardener(orderTaker, orderType, target); }
            catch (Exception e) { Safety.Fail("Gate", e); }
            finally { secondPass = false; }
        }

        private static void Release()
        {
            foreach (OrderBase order in held)
                if (order.ExecutorUniqueId == HoldMark)
                    order.ExecutorUniqueId = SGuid.Empty;
            held.Clear();
            heldSurplus = false;
            OverrideMasteryRule = false;
        }

        /// <summary>The workplaces of the free gardeners in the same zone with a higher gardening mastery.</summary>
        private static List<WgoData> BetterFreeGardenerStations(ZombieWgoData gardener)
        {
            List<WgoData> stations = new List<WgoData>();
            if (gardener.WorldZoneData == null)
                return stations;
            int mastery = gardener.GetMasteryLevelForTalentBranch("talent_green");
            foreach (SGuid id in MainGame.ZombieSystemData.zombieOnSceneWgoIds)
            {
                ZombieWgoData other = MainGame.ZombieSystemData.GetZombie(id);
                if (other == null || other == gardener || other.ZombieType != ZombieType.Gardener)
                    continue;
                if (other.WorldZoneData?.id != gardener.WorldZoneData.id || other.GardenerState != ZombieWgoData.ZombieGardenerState.ReadyForOrders)
                    continue;
                // Only strictly higher mastery counts.
                if (other.GetMasteryLevelForTalentBranch("talent_green") <= mastery)
                    continue;
                // Can add null when a gardener has no workplace. Callers check for null entries.
                stations.Add(Workplaces.RawOfZombie(other));
            }
            return stations;
        }
    }

    /// <summary>
    /// Answers "no other free gardener with higher mastery" while GardenerHarvestGate has waived the mastery rule.
    /// </summary>
    [HarmonyPatch(typeof(WorldZoneData), "HasOtherFreeGardenerWithHigherMastery")]
    internal static class GardenerMasteryRule
    {
        private static bool Prefix(ref bool __result, bool __runOriginal)
        {
            // Another prefix already skipped the original, and this one keeps it skipped.
            if (!__runOriginal)
                return false;
            if (!GardenerHarvestGate.OverrideMasteryRule)
                return true;
            // Reports no better free gardener, so the asker may take orders the game would leave
            // to them.
            __result = false;
            return false;
        }
    }
}
