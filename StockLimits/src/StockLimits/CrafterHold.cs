using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace StockLimits
{
    /// <summary>
    /// Keeps a Crafter or Harvester zombie from working on an entry that is at a limit: no new order is placed
    /// while the entry is held, the craft activity is switched off, and the order placement runs again once
    /// the entry is below its limit.
    /// </summary>
    internal static class CrafterHold
    {
        /// <summary>
        /// Measured in unscaled time, so game speed and pause do not stretch the interval.
        /// </summary>
        private const float RecheckSeconds = 0.5f;

        private sealed class Check
        {
            internal float Next;
            internal bool Paused;
        }

        /// <summary>
        /// A weak table, so an entry disappears with its activity instead of keeping it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ZombieCraftActivity, Check> checks = new ConditionalWeakTable<ZombieCraftActivity, Check>();
        /// <summary>
        /// Zombie UniqueIds currently held. Only OrderGate adds to it, and only for Crafters, so
        /// the log line is written once per hold.
        /// </summary>
        private static readonly HashSet<string> held = new HashSet<string>();
        /// <summary>
        /// The reflected members can be null if not found, which is why every call goes through
        /// ?.Invoke.
        /// </summary>
        private static readonly MethodInfo PlaceOrderOrStart = AccessTools.Method(typeof(ZombieWgoData), "CrafterTryPlaceOrderForCurrentCraftOrStartIt");
        private static readonly MethodInfo SetActive = AccessTools.PropertySetter(typeof(ZombieCraftActivity), "IsActive");
        private static readonly MethodInfo GetActivity = AccessTools.PropertyGetter(typeof(ZombieWgoData), "ZombieCraftActivity");

        /// <summary>The order gate: a held Crafter places no order. One with neither an order nor a craft
        /// activity gets its activity started, so the Update gate below can park it and release it later.</summary>
        [HarmonyPatch(typeof(ZombieWgoData), "CrafterTryPlaceOrderForCurrentCraftOrStartIt")]
        internal static class OrderGate
        {
            private static bool Prefix(ZombieWgoData __instance, bool __runOriginal)
            {
                // Another prefix already skipped the original, and this one keeps it skipped.
                if (!__runOriginal)
                    return false;
                try
                {
                    // Only a Crafter with no pending orders is gated here. Harvesters and Crafters
                    // with orders run normally.
                    if (__instance.ZombieType != ZombieType.Crafter || __instance.CrafterOrders.Count > 0
                        || !CrafterHold.IsHeld(__instance, out CraftComponent _))
                        return true;
                    if (CrafterHold.held.Add(__instance.UniqueId.Id))
                        Diag.Log($"Holding orders of the zombie at {__instance.AttachedWgoData?.id}: its entry is at a limit.");
                    // Without a craft activity, ActivityGate never gets an Update and the zombie
                    // would never be released.
                    if (__instance.CrafterCurrentOrder == null && CrafterHold.GetActivity?.Invoke(__instance, null) == null)
                        __instance.CrafterStartCraftActivity(true);
                    // Nothing placed, nothing withdrawn: the decision is re-asked on the next cycle.
                    return false;
                }
                catch (Exception e)
                {
                    Safety.Fail("Crafter hold", e);
                    // On failure the game's own order placement runs.
                    return true;
                }
            }
        }

        /// <summary>Rechecks the hold every half second: while held the craft activity is switched off, and
        /// once the entry is below its limit the order placement runs again.</summary>
        [HarmonyPatch(typeof(ZombieCraftActivity), "Update")]
        internal static class ActivityGate
        {
            private static bool Prefix(ZombieCraftActivity __instance, bool __runOriginal)
            {
                if (!__runOriginal)
                    return false;
                try
                {
                    ZombieWgoData zombie = __instance.Zombie;
                    // A zombie with orders is never parked here.
                    if (zombie == null || (zombie.ZombieType != ZombieType.Crafter && zombie.ZombieType != ZombieType.Harvester) || zombie.CrafterOrders.Count > 0)
                        return true;
                    Check check = checks.GetOrCreateValue(__instance);
                    // Between checks the last verdict stands, and Update runs only when the zombie
                    // is not held.
                    if (Time.unscaledTime < check.Next)
                        return !check.Paused;       // between checks: only skip Update while held
                    check.Next = Time.unscaledTime + RecheckSeconds;

                    check.Paused = CrafterHold.IsHeld(zombie, out CraftComponent component);
                    if (check.Paused)
                    {
                        // The activity is switched off and this Update is skipped on every check
                        // while the entry stays held.
                        CrafterHold.SetActive?.Invoke(__instance, new object[] { false });
                        component?.UpdateManual(0);
                        return false;
                    }
                    // The entry is below its limit again.
                    if (CrafterHold.held.Remove(zombie.UniqueId.Id) && zombie.ZombieType == ZombieType.Crafter)
                    {
                        Diag.Log($"Released orders of the zombie at {zombie.AttachedWgoData?.id}.");
                        CrafterHold.PlaceOrderOrStart?.Invoke(zombie, null);
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Safety.Fail("Crafter hold", e);
                    return true;
                }
            }
        }

        /// <summary>True when a Crafter's or Harvester's current craft is a paused entry: not an auto craft and
        /// not one that waits for a zombie.</summary>
        internal static bool IsHeld(ZombieWgoData zombie, out CraftComponent component)
        {
            component = null;
            // With the feature switched off nothing is held.
            if (zombie == null || (zombie.ZombieType != ZombieType.Crafter && zombie.ZombieType != ZombieType.Harvester) || !Safety.IsOn("Crafter hold"))
                return false;
            WgoData workplace = zombie.AttachedWgoData;
            component = workplace?.CraftComponent;
            CraftElementBase element = component?.CurrentCraftElement;
            // Auto crafts and crafts waiting for a zombie are never held.
            if (element == null || element.Def == null || element.Def.isAuto || WaitsForZombie(element))
                return false;
            return Visuals.IsPausedEntry(workplace, element, out _);
        }

        /// <summary>A craft that waits for a zombie at a sawmill, mine, sand or clay pit: it must never be withheld.</summary>
        internal static bool WaitsForZombie(CraftElementBase element)
        {
            GameRes res = element.ParamsData?.customRes;
            // Any one of the four flags set to 1 is enough.
            return res != null && (res.GetInt("wait_for_zombie_at_sawmill") == 1 || res.GetInt("wait_for_zombie_at_mine") == 1
                || res.GetInt("wait_for_zombie_at_sand") == 1 || res.GetInt("wait_for_zombie_at_clay") == 1);
        }
    }
}
