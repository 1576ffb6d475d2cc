using System;
using System.Collections.Generic;
using UnityEngine;

namespace StockLimits;

/// <summary>
/// Keeps the player's limits: when a workplace falls short of a limit, the missing amount is read off the
/// workplace's own recipes and queued. Only on stations run by a zombie worker, at the factory only when its own
/// setting is on, and never onto work that is already queued. One pass every two seconds, on the real clock.
/// </summary>
internal sealed class StockKeeper : MonoBehaviour
{
    private const float IntervalSeconds = 2f;

    private const int MaxCraftsPerTopUp = 99;

    private const int SurplusBatch = 10;
    private float next;

    private void Update()
    {
        // This runs every frame, not only on passes.
        LoopRestart.Run();
        // Unscaled time keeps passes every two seconds whatever the game's time scale.
        if (Time.unscaledTime < next) return;
        // next advances before any other check, so a skipped or failed pass still waits a full
        // interval.
        next = Time.unscaledTime + IntervalSeconds;
        if (MainGame.Instance?.GameSave == null || !MelviRix.Safety.IsOn("KeepInStock")) return;

        // A limit changed a moment ago (a drag, a half-typed number): the catalogue has not settled, so a pass now
        // would act on where it is going rather than where it will be.
        if (Time.realtimeSinceStartup - LimitStore.LastChangeTime < 1.5f) return;
        try
        {
            foreach (var key in LimitStore.WorkplaceKeys())
            {
                var workplace = MainGame.WorldData.GetWgoData(new SGuid(key));
                if (workplace == null) continue;
                var factory = Workplaces.IsFactoryBench(workplace);
                try
                {
                    TopUp(workplace);
                    StuckOrderFix.Check(workplace);
                }
                catch (Exception ex) when (factory)
                {
                    // One piece of conveyor work that cannot be asked for or ordered must not cost the others.
                    MelviRix.Safety.Fail("KeepInStockFactory", ex);
                }
            }
        }
        catch (Exception ex)
        {
            MelviRix.Safety.Fail("KeepInStock", ex);
        }
    }

    /// <summary>
    /// Plans the crafts for one workplace.
    /// </summary>
    internal static void TopUp(WgoData workplace)
    {
        // TopUp checks the setting itself rather than relying on its caller.
        if (!MelviRix.Safety.IsOn("KeepInStock") || workplace.WorldZoneData == null
            || workplace.Definition == null || Workplaces.IsGardenStation(workplace)
            || Workplaces.IsEndlessStation(workplace)) return;

        // The factory's bench needs its own setting and its conveyor worker; every other workplace needs a
        // zombie crafter.
        var factory = Workplaces.IsFactoryBench(workplace);

        if (factory && !MelviRix.Safety.IsOn("KeepInStockFactory")) return;
        if (workplace.Worker is not ZombieWgoData { ZombieType: var zombieType }
            || zombieType != (factory ? ZombieType.Factory : ZombieType.Crafter)) return;
        var crafts = workplace.CraftComponent;
        var key = Workplaces.KeyOf(workplace);

        if (crafts == null || !LimitStore.HasAny(key)) return;
        // The queue is reordered before its groups are read, so what counts as queued is
        // unaffected.
        if (factory) PreferUsefulEntry(workplace, crafts);

        // The product groups the workplace's own queue already makes.
        var queued = new HashSet<string>();
        foreach (var element in crafts.CraftElementsQueue)
        {
            var outputs = Outputs.For(element?.Def);
            // The first output's group stands for the whole recipe here, in the candidates and in
            // the log. A group already in the queue is not queued again.
            if (outputs != null) queued.Add(outputs.Items[0].Group);
        }

        // The recipes by id, and the ones worth ranking, by product group.
        var available = new Dictionary<string, CraftDef>();
        foreach (var definition in crafts.AvailableCrafts)
            if (definition is CraftDef craft) available[craft.id] = craft;
        var candidates = new Dictionary<string, List<(CraftDef Craft, int Missing)>>();

        foreach (var outputs in Workplaces.Recipes(workplace))
        {
            if (!available.TryGetValue(outputs.RecipeId, out var definition)
                || definition.skipQueue || definition.isAddToQueueDisabled
                || definition.isAutopsyCraft || definition.isFuelCraft
                || queued.Contains(outputs.Items[0].Group)) continue;
            var missing = 0;
            var defers = false;
            var allTrimmed = true;

            foreach (var product in outputs.Items)
                if (product.IsProduct)
                {
                    var setting = LimitStore.Get(key, product.ItemId);
                    // The player picked another recipe for this product that is also available
                    // here, so this one is not used for it.
                    if (setting.Recipe != null && setting.Recipe != definition.id && available.ContainsKey(setting.Recipe))
                        defers = true;
                    if (setting.On)
                    {
                        var stock = StockCounter.Count(workplace.WorldZoneData, product.ItemId);
                        // The batch covers the largest shortfall among the products. With a limit
                        // of 20 and 12 in stock, 8 are missing. A stock above the limit never
                        // lowers it below zero.
                        missing = Math.Max(missing, setting.Limit - stock.Total);
                    }
                    allTrimmed &= setting.On && setting.Destroy && product.Trimmable;
                }
            // A recipe that defers to the player's chosen one, or that its gate holds back, waits; one with nothing
            // short runs a surplus batch only when every product it makes is kept trimmed.
            if (defers || Gate.IsPaused(workplace, outputs, out _)) continue;
            // Nothing is short, so the recipe waits unless every product it makes is on, set to
            // destroy and trimmable. Then it makes SurplusBatch anyway.
            if (missing <= 0) { if (!allTrimmed) continue; missing = SurplusBatch; }
            var group = outputs.Items[0].Group;
            if (!candidates.TryGetValue(group, out var ranked)) candidates[group] = ranked = [];
            ranked.Add((definition, missing));
        }

        // One entry per product group: the best-ranked recipe that can be queued.
        foreach (var group in candidates)

            foreach (var winner in RankRecipes(workplace, crafts, group.Value, factory))
            {
                var element = Build(workplace, winner.Craft, winner.Missing, factory);

                // Off the factory, the craft has to be able to start, and the batch is cut to what the reachable
                // ingredients allow.
                if (!factory)
                {
                    if (crafts.GetStartCraftStatus(element, null) != CraftStatus.OK) continue;

                    var possible = CraftableNow(workplace, element);

                    // possible is at least one, so the rebuilt element never has a count of zero.
                    if (possible < element.Count) element = Build(workplace, winner.Craft, winner.Missing, factory, possible);
                }
                crafts.AddToQueue(element);

                // The new entry moves up ahead of the first waiting entry that needs what it makes.
                var moved = MoveBeforeConsumers(crafts, element);
                MelviRix.Diag.Log("Keep in stock: queued " + element.Count + " x " + winner.Craft.id + " at " + workplace.id + " (" + winner.Missing + " missing)"
                    + (moved > 0 ? ", moved " + moved + " place(s) up, ahead of the entries that need it." : "."));
                // Only the first ranked recipe that is actually queued counts for each group.
                // Rejected ones fall through to the next.
                break;
            }
    }

    /// <summary>
    /// When the first entry of the factory's queue is held back by its gate and nothing is being made, the first
    /// later entry the gate lets run goes to the front.
    /// </summary>
    private static void PreferUsefulEntry(WgoData workplace, CraftComponent crafts)
    {
        var queue = crafts.CraftElementsQueue;
        // A started craft is not jumped over.
        if (queue.Count < 2 || crafts.CurrentCraftElement is { IsStarted: true }) return;

        var first = Verdict(workplace, queue[0]);
        if (first == StockLimits.Verdict.Run) return;

        for (var index = 1; index < queue.Count; index++)
        {
            var entry = queue[index];
            if (entry == null || entry.IsStarted || entry.Count <= 0
                || Verdict(workplace, entry) != StockLimits.Verdict.Run) continue;
            var sentinel = queue.Count;

            // One place at a time, at most as many moves as the queue is long.
            while (queue.IndexOf(entry) > 0 && sentinel-- > 0 && crafts.TryElementUpToQueue(entry)) { }
            MelviRix.Diag.Log("Factory queue: " + entry.Def?.id + " moved to the front at " + workplace.id + " (the first entry waits for its limit).");
            return;
        }
    }

    /// <summary>
    /// What the gate says about an entry of the queue; an entry whose recipe has no known outputs may run.
    /// </summary>
    private static Verdict Verdict(WgoData workplace, CraftElementBase element)
    {
        var outputs = Outputs.For(element.Def);
        if (outputs != null) return Gate.Check(workplace, outputs, out _);
        // Without known outputs the gate has nothing to check, so the entry is treated as able to
        // run.
        return StockLimits.Verdict.Run;
    }

    /// <summary>
    /// Orders the recipes with a batch to make: those the attached extensions do not allow are dropped, those that
    /// need no extension come later, and at the factory so do those whose ingredients are not all arriving;
    /// otherwise the given order holds.
    /// </summary>
    private static List<(CraftDef Craft, int Missing)> RankRecipes(WgoData workplace, CraftComponent crafts,
        List<(CraftDef Craft, int Missing)> candidates, bool factory)
    {
        var arrivingSet = factory ? ArrivingItems(workplace) : null;
        var ranked = new List<(CraftDef Craft, int Missing, int Order)>();

        for (var order = 0; order < candidates.Count; order++)
        {
            var candidate = candidates[order];

            if (!crafts.IsCraftAllowedByAttachedExtensions(candidate.Craft)) continue;
            var rank = string.IsNullOrEmpty(candidate.Craft.extensionNeedId) ? 1 : 0;
            if (arrivingSet != null && !IngredientsArriving(candidate.Craft, workplace, arrivingSet)) rank += 2;
            // The sort key puts the extension rank in the thousands and the given order below it.
            // Extension-needing recipes whose ingredients are arriving come first (0+), then those
            // needing no extension (1000+), then extension recipes short of ingredients (2000+),
            // then the rest (3000+). The third candidate with no extension and everything arriving
            // gets 1002. This holds while a group has fewer than 1000 candidates.
            ranked.Add((candidate.Craft, candidate.Missing, rank * 1000 + order));
        }
        ranked.Sort((a, b) => a.Order.CompareTo(b.Order));
        return ranked.ConvertAll(recipe => (recipe.Craft, recipe.Missing));
    }

    /// <summary>The items at or on the way to the bench: what sits in its craft pile and in every conveyor that
    /// feeds it.</summary>
    private static HashSet<string> ArrivingItems(WgoData workplace)
    {
        var items = new HashSet<string>();

        MergeInventory(workplace.CraftableObjectCraftInventory);
        if (workplace is ConveyorWgoData conveyor && conveyor.ConveyorComponent is ConveyorWorkbenchComponent bench)
            foreach (var input in bench.ConveyorInWgoDataList)
                MergeInventory(((WgoData)input)?.Inventory);
        return items;

        void MergeInventory(Inventory inventory)
        {
            if (inventory?.Data?.Inventory == null) return;
            foreach (var item in inventory.Data.Inventory)
                if (item is { IsEmpty: false }) items.Add(item.id);
        }
    }

    /// <summary>Every ingredient but fuel is at or on its way to this bench; for a group, any one of its members.</summary>
    private static bool IngredientsArriving(CraftDef def, WgoData workplace, HashSet<string> arriving)
    {
        List<ItemDef> members = null;
        foreach (var need in def.needItems)
        {
            var item = need == null ? null : GameBalance.Me.GetDataOrNull<ItemDef>(need.id);
            // Fuel needs and null entries never block a recipe.
            if (need == null || item?.isFuel == true) continue;
            if (arriving.Contains(need.id)) continue;
            // A group need is met by any one member in the arriving set.
            if (!need.IsGroup || !need.TryGetGroupItemDefs(ref members)
                || !members.Exists(m => arriving.Contains(m.id))) return false;
        }

        return true;
    }

    /// <returns>How many queue places the element was moved up.</returns>
    private static int MoveBeforeConsumers(CraftComponent crafts, CraftElementBase added)
    {
        var outputs = Outputs.For(added.Def);
        if (outputs == null) return 0;
        var queue = crafts.CraftElementsQueue;
        var first = -1;

        for (var index = 0; index < queue.Count; index++)
        {
            var entry = queue[index];
            // Only entries ahead of the new one are looked at. A consumer behind it is already
            // served.
            if (entry == added) break;                  // nothing ahead of it to be before
            if (entry != null && !entry.IsStarted && Needs(entry, outputs)) { first = index; break; }
        }
        if (first < 0) return 0;

        // One place at a time, and only up to the consumer: pushing it to the front would also jump entries it
        // never needed.
        var moves = 0;
        while (queue.IndexOf(added) > first && crafts.TryElementUpToQueue(added)) moves++;
        return moves;
    }

    private static bool Needs(CraftElementBase entry, RecipeOutputs outputs)
    {
        List<ItemDef> members = null;
        foreach (var requirement in entry.Requirements)
        {
            if (requirement == null) continue;
            foreach (var product in outputs.Items)
                if (product.IsProduct && (requirement.id == product.ItemId || requirement.id == product.Group
                    || (requirement.IsGroup && requirement.TryGetGroupItemDefs(ref members)
                        && members.Exists(m => m.id == product.ItemId))))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the queue element the way the craft window does: enough crafts to cover what is missing, capped, and
    /// a conveyor element at the factory's bench.
    /// </summary>
    private static CraftElement Build(WgoData workplace, CraftDef def, int missing, bool factory, int maxCrafts = MaxCraftsPerTopUp)
    {
        var perCraft = Math.Max(1, def.GetOutputPreview(workplace)?.count ?? 1);
        // Ceiling division, capped at MaxCraftsPerTopUp and at maxCrafts: 25 missing at 10 per
        // craft gives 3 crafts. A recipe with multiple crafts disabled always gets one.
        var crafts = def.IsMultipleCraftsDisabled ? 1 : Math.Min(Math.Min(MaxCraftsPerTopUp, maxCrafts), (missing + perCraft - 1) / perCraft);
        var window = new UICraftSelectionWindowData(workplace, def, null, null);

        if (!factory)
            return new CraftElement(def.id, Math.Max(1, crafts), window.CurrentNeedItems, window.ParamsData);
        return new ConveyorCraftElement(def.id, Math.Max(1, crafts), window.CurrentNeedItems, window.ParamsData);
    }

    /// <summary>
    /// How many whole crafts the zone's stock and the worker's pouch allow right now, at least one. Fuel and
    /// groups of items are not counted.</summary>
    private static int CraftableNow(WgoData workplace, CraftElementBase element)
    {
        var reachable = new MultiInventory(workplace.WorldZoneData, null, false);
        // The worker's pouch counts alongside the zone's stock.
        if (workplace.Worker is ZombieWgoData { WorkerInventory: { } pouch }) reachable.Add(pouch);
        var crafts = MaxCraftsPerTopUp;

        foreach (var requirement in element.Requirements)
        {
            var item = GameBalance.Me.GetDataOrNull<ItemDef>(requirement.id);
            var needed = requirement.GetCount(workplace);
            if (!requirement.IsGroup && item is { isFuel: false } && needed > 0)
                crafts = Math.Min(crafts, reachable.GetTotalCount(requirement.id) / needed);
        }
        // The result is never below one, even with nothing in reach, so a craft that can start is
        // still queued with a single craft.
        return Math.Max(1, crafts);
    }

}
