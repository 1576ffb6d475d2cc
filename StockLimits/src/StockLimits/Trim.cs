/*
 * Enforces the destroy-excess option by trimming newly made output against a per-item allowance,
 * which is the limit minus live stock, floored at zero. Trim.AllowanceFor builds that allowance.
 * Bench output is trimmed inside MakeOutput while HandleOutputContext holds the current craft
 * component. Station machines get their allowance in StationFinishContext's prefix, and the
 * TryAddItem and AddItemToInventory prefixes draw it down. The gardener and factory patches remove
 * surplus straight from an inventory. The static context fields are cleared in Harmony finalizers,
 * which run even when the patched handler throws.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MelviRix;
using HarmonyLib;
using UnityEngine;

namespace StockLimits
{
    // The "Destroy excess" option, for every workplace kind that turns
    // materials into something new. Each one computes the newly made amount
    // per item and throws away whatever passes its limit - amounts already in
    // storage are never touched, and an item with no limit or the option off
    // is never touched.
    internal static class Trim
    {
        /// <summary>What may still be added to this stock, by item. Null when
        /// destroy is off there or the recipe has nothing to trim.</summary>
        internal static Dictionary<string, int> AllowanceFor(WgoData workplace, RecipeOutputs recipe,
            ZombieWgoData excludeZombie)
        {
            // Null means "leave output alone" to every caller. It covers an unknown recipe, the
            // Trim feature gated off, a missing zone or worker, and a workplace with no stored
            // limits.
            if (recipe == null || !Safety.IsOn("Trim")) return null;
            if (workplace.WorldZoneData == null || Workplaces.WorkerOf(workplace) == null) return null;
            string key = Workplaces.KeyOf(workplace);
            if (!LimitStore.HasAny(key)) return null;
            Dictionary<string, int> allowance = null;
            foreach (OutputInfo output in recipe.Items)
            {
                LimitSetting setting = LimitStore.Get(key, output.ItemId);
                // Only outputs marked Trimmable that have both Destroy and On set get an entry.
                // Items absent from the dictionary pass through every trim routine unchanged.
                if (!setting.Destroy || !setting.On || !output.Trimmable) continue;
                // Station callers pass the working zombie as excludeZombie, while bench and
                // factory callers pass null.
                int has = StockCounter.CountLive(workplace.WorldZoneData, output.ItemId, excludeZombie).Total;
                if (allowance == null) allowance = new Dictionary<string, int>();
                // Example: limit 50 with 47 in stock gives an allowance of 3. Stock of 60 gives 0,
                // not -10.
                allowance[output.ItemId] = Math.Max(0, setting.Limit - has);
            }
            return allowance;
        }

        /// <summary>Subtracts the remaining allowance from an output list,
        /// removing whole entries that are used up. Returns how many items it
        /// destroyed.</summary>
        internal static int ApplyToList(List<Item> items, Dictionary<string, int> allowance)
        {
            int destroyed = 0;
            var remove = new List<int>();
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                // The allowance is shared by every entry with the same id. Example: two stacks of
                // 2 with 3 allowed keep 2 and then 1, so 1 is destroyed.
                if (item == null || !allowance.TryGetValue(item.id, out int left)) continue;
                int keep = Math.Min(item.Count, left);
                allowance[item.id] = left - keep;
                destroyed += item.Count - keep;
                // Fully used-up entries are removed instead of being left with a count of zero.
                if (keep <= 0) remove.Add(i);
                else item.Count = keep;
            }
            // Indexes are removed from the highest down, so each removal leaves the lower indexes
            // still valid.
            remove.Sort();
            for (int i = remove.Count - 1; i >= 0; i--) items.RemoveAt(remove[i]);
            return destroyed;
        }
    }

    // Crafting bench routine. While the station handles a finished cycle's
    // output, the craft component is remembered here so the output it makes
    // can be trimmed down to what the limit still allows.
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.HandleOutput))]
    internal static class HandleOutputContext
    {
        /// <summary>
        /// Set only while HandleOutput runs, so WorkbenchTrimPatch trims only MakeOutput calls made
        /// from a finished cycle.
        /// </summary>
        internal static CraftComponent Current;

        /// <summary>Set when the whole cycle's output gets destroyed. The drop
        /// is then reported as made by a zombie crafter.</summary>
        internal static bool Emptied;

        private static void Prefix(CraftComponent __instance)
        {
            Current = __instance;
            Emptied = false;
        }

        private static void Postfix(CraftComponent __instance, ref bool isZombieCrafterMadeDrop)
        {
            // Emptied is set only by WorkbenchTrimPatch, after a crafter zombie's output was
            // trimmed to nothing.
            if (Emptied && __instance.CraftableObject?.CraftableAttachedWorker is ZombieWgoData zombie
                && zombie.ZombieType == ZombieType.Crafter)
            {
                isZombieCrafterMadeDrop = true;
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            // Clearing here stops a later MakeOutput outside HandleOutput from seeing a stale
            // component. Returning __exception passes any exception through unchanged.
            Current = null;
            Emptied = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CraftElementBase), nameof(CraftElementBase.MakeOutput))]
    internal static class WorkbenchTrimPatch
    {
        private static void Postfix(CraftElementBase __instance, List<Item> __result)
        {
            CraftComponent cc = HandleOutputContext.Current;
            if (cc == null || __result == null || __result.Count == 0) return;
            // Conveyor elements are skipped here; conveyor workbenches are trimmed by
            // FactoryTrimPatch on DoJobOut.
            if (__instance is ConveyorCraftElement) return;
            try
            {
                if (!(cc.CraftableObject is WgoData workplace)) return;
                // Only benches worked by a crafter zombie are trimmed; output made any other way
                // keeps its full amount.
                if (!(workplace.Worker is ZombieWgoData zombie) || zombie.ZombieType != ZombieType.Crafter) return;
                Dictionary<string, int> allowance = Trim.AllowanceFor(
                    workplace, Outputs.For(__instance.Def), null);
                if (allowance == null) return;
                int destroyed = Trim.ApplyToList(__result, allowance);
                if (destroyed > 0) Diag.Log($"Destroyed {destroyed} excess item(s) at {workplace.id}.");
                // An emptied list tells HandleOutputContext's postfix to report the drop as
                // zombie-made.
                if (__result.Count == 0) HandleOutputContext.Emptied = true;
            }
            catch (Exception e)
            {
                Safety.Fail("Trim", e);
            }
        }
    }

    // Station machines (mine, clay extractor, sand, sawmill). Each of them
    // finishes its cycle in one handler. A trim context is opened around that
    // handler, and the add routines below only take what is left of the
    // allowance. The context is cleared again in the finalizer.
    [HarmonyPatch]
    internal static class StationFinishContext
    {
        /// <summary>
        /// A running budget: each add prefix subtracts what it lets through. Several adds of the
        /// same item during one finish therefore share one allowance.
        /// </summary>
        internal static Dictionary<string, int> Allowance;
        internal static string Station;

        /// <summary>Items of the finishing recipe that go to the wood pile.</summary>
        internal static readonly HashSet<string> IntoWoodPile = new HashSet<string>();

        /// <summary>
        /// Targets are resolved by type name at patch time. A missing type or method only logs a
        /// warning, and that station is left unpatched.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string kind in new[] { "Mine", "Clay", "Sand", "Sawmill" })
            {
                Type type = AccessTools.TypeByName("FENVERA.FlowCanvasNodes.Flow_FinishZombie" + kind + "Craft");
                var method = type == null ? null : AccessTools.Method(type, "FinishCraft",
                    new[] { typeof(WgoData), typeof(bool) });
                if (method != null) yield return method;
                else Plugin.Log.LogWarning($"Flow_FinishZombie{kind}Craft.FinishCraft not found - destroy excess is inactive there.");
            }
        }

        private static void Prefix(WgoData wgoData)
        {
            // Cleared first so nothing from an earlier finish carries over if this one sets no
            // allowance.
            Allowance = null;
            Station = null;
            IntoWoodPile.Clear();
            try
            {
                var recipeDef = wgoData?.CraftComponent?.CurrentCraftElement?.Def;
                if (wgoData != null && recipeDef != null && wgoData.Worker is ZombieWgoData)
                {
                    RecipeOutputs recipe = Outputs.For(recipeDef);
                    // The station's own zombie is passed as the one to exclude from the live
                    // count.
                    Allowance = Trim.AllowanceFor(wgoData, recipe, wgoData.Worker as ZombieWgoData);
                    Station = wgoData.id;
                    // This set decides which add prefix handles an item: wood-pile items go to
                    // SawmillLogTrimPatch, the rest to StationTrimPatch.
                    if (recipe != null) foreach (OutputInfo o in recipe.Items) if (o.IntoWoodPile) IntoWoodPile.Add(o.ItemId);
                }
            }
            catch (Exception e)
            {
                // On failure nothing is trimmed for this finish.
                Allowance = null;
                Safety.Fail("Trim", e);
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            // Runs after the handler even if it threw, so the add prefixes never trim outside a
            // station finish.
            Allowance = null;
            Station = null;
            IntoWoodPile.Clear();
            return __exception;
        }
    }

    /// <summary>Station output that goes to the workplace storage, capped by
    /// the remaining allowance.</summary>
    [HarmonyPatch(typeof(MultiInventory), nameof(MultiInventory.TryAddItem))]
    internal static class StationTrimPatch
    {
        private static bool Prefix(Item item, ref int __result, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, it stays skipped and __result is
            // left as that prefix set it.
            if (!__runOriginal) return false;
            var allowance = StationFinishContext.Allowance;
            if (allowance == null || item == null) return true;
            if (StationFinishContext.IntoWoodPile.Contains(item.id)) return true;
            try
            {
                if (!allowance.TryGetValue(item.id, out int left)) return true;
                int keep = Math.Min(item.Count, left);
                allowance[item.id] = left - keep;
                if (keep < item.Count)
                    Diag.Log($"Destroyed {item.Count - keep} excess {item.id} at {StationFinishContext.Station}.");
                // Example: with 0 left, 0 is reported as added and the original is skipped, so the
                // item is dropped. With 3 left and 5 offered, the item is cut to 3 and the
                // original adds those.
                if (keep <= 0) { __result = 0; return false; }
                item.Count = keep;
            }
            catch (Exception e)
            {
                Safety.Fail("Trim", e);
            }
            // After an exception the original still runs with whatever count the item has at that
            // point.
            return true;
        }
    }

    // Gardener. Right before it deposits into the workplace storage, whatever
    // it carries beyond what the limit still allows is destroyed.
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.GardenerTryPutGardenItemsToMultiInventory))]
    internal static class GardenerDepositTrimPatch
    {
        /// <summary>
        /// Counts live stock while excluding this gardener, then removes anything beyond the
        /// allowance from the gardener's own inventory before it deposits.
        /// </summary>
        private static void Prefix(ZombieWgoData __instance)
        {
            try
            {
                if (!Safety.IsOn("Trim")) return;
                WgoData workplace = Workplaces.RawOfZombie(__instance);
                if (workplace?.WorldZoneData == null || !LimitStore.HasAny(Workplaces.KeyOf(workplace))) return;
                Inventory inv = __instance.WorkerInventory;
                if (inv?.Data == null) return;
                // Distinct ids, so an item held in several stacks is checked only once against its
                // total.
                var held = new HashSet<string>();
                foreach (Item item in inv.Data.Inventory)
                    if (item != null && !item.IsEmpty) held.Add(item.id);
                string key = Workplaces.KeyOf(workplace);
                foreach (string itemId in held)
                {
                    LimitSetting setting = LimitStore.Get(key, itemId);
                    if (!setting.Destroy || !setting.On) continue;
                    int has = StockCounter.CountLive(workplace.WorldZoneData, itemId, __instance).Total;
                    int allowed = Math.Max(0, setting.Limit - has);
                    // Example: limit 20, stock 18, gardener holding 5 gives 2 allowed, so 3 are
                    // removed and 2 get deposited.
                    int surplus = inv.Data.GetTotalCountInInventory(itemId) - allowed;
                    if (surplus <= 0) continue;
                    inv.RemoveItemById(itemId, surplus);
                    Diag.Log($"Gardener destroyed {surplus} excess {itemId}.");
                }
            }
            catch (Exception e)
            {
                Safety.Fail("Trim", e);
            }
        }
    }

    [HarmonyPatch(typeof(ConveyorWorkbenchComponent), nameof(ConveyorWorkbenchComponent.DoJobOut))]
    internal static class FactoryTrimPatch
    {
        private static void Prefix(ConveyorWorkbenchComponent __instance)
        {
            try
            {
                ConveyorWgoData data = __instance.WgoData;
                CraftComponent cc = data?.CraftComponent;
                Item output = data?.CraftableObjectCraftInventory?.Data;
                if (data == null || cc == null || output == null || output.Inventory.Count == 0) return;
                // Only trims when the craft component is in StorageOutput status and the worker is
                // a factory zombie.
                if (cc.Status != CraftComponentStatus.StorageOutput) return;
                if (!(data.Worker is ZombieWgoData zombie) || zombie.ZombieType != ZombieType.Factory) return;
                Dictionary<string, int> allowance = Trim.AllowanceFor(
                    data, Outputs.For(cc.CurrentCraftElement?.Def), null);
                if (allowance == null) return;
                int destroyed = 0;
                // Iterates over a copy because RemoveItemById changes output.Inventory.
                foreach (Item item in new List<Item>(output.Inventory))
                {
                    if (item == null || item.IsEmpty || !allowance.TryGetValue(item.id, out int left)) continue;
                    int quantity = item.Count;
                    int keep = Math.Min(quantity, left);
                    // This equals left minus keep, so it reaches zero as soon as a stack is larger
                    // than what remains.
                    allowance[item.id] = Math.Max(0, left - quantity);
                    if (quantity > keep)
                    {
                        // Removal is by item id across the craft inventory, not from this
                        // particular stack.
                        data.CraftableObjectCraftInventory.RemoveItemById(item.id, quantity - keep);
                        destroyed += quantity - keep;
                    }
                }
                if (destroyed > 0) Diag.Log($"Destroyed {destroyed} excess item(s) at {data.id} (factory).");
            }
            catch (Exception e)
            {
                Safety.Fail("Trim", e);
            }
        }
    }

    // Station output that goes to the wood pile, capped by the remaining
    // allowance.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItemToInventory),
        new[] { typeof(Item), typeof(Item), typeof(bool) })]
    internal static class SawmillLogTrimPatch
    {
        private static bool Prefix(Item item, ref bool __result, bool __runOriginal)
        {
            // Same pattern as StationTrimPatch, but for items headed to the wood pile; here false
            // for __result means nothing was added.
            if (!__runOriginal) return false;
            var allowance = StationFinishContext.Allowance;
            if (allowance == null || item == null) return true;
            // Items not going to the wood pile are left to StationTrimPatch.
            if (!StationFinishContext.IntoWoodPile.Contains(item.id)) return true;
            try
            {
                if (!allowance.TryGetValue(item.id, out int left)) return true;
                int keep = Math.Min(item.Count, left);
                allowance[item.id] = left - keep;
                if (keep < item.Count)
                    Diag.Log($"Destroyed {item.Count - keep} excess {item.id} at {StationFinishContext.Station} (wood pile).");
                // Nothing is left in the allowance, so the add is skipped and reported as failed,
                // which drops the item.
                if (keep <= 0) { __result = false; return false; }
                item.Count = keep;
            }
            catch (Exception e)
            {
                Safety.Fail("Trim", e);
            }
            return true;
        }
    }
}
