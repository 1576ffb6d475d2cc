using System;
using System.Collections.Generic;
using MelviRix;
using HarmonyLib;

namespace StockLimits
{
    /// <summary>
    /// The one place an entry's production stops for every worker that reads the start status: the worker stops
    /// at the bench and resumes as soon as the amount drops under the limits again.
    /// </summary>
    [HarmonyPatch(typeof(CraftComponent), nameof(CraftComponent.GetStartCraftStatus))]
    internal static class QueueGatePatch
    {
        /// <summary>
        /// Tracked per component, not per element, to log once and to notice the step from paused
        /// to resumed.
        /// </summary>
        private static readonly HashSet<CraftComponent> pausedComponents = new HashSet<CraftComponent>();
        private static readonly HashSet<CraftComponent> deferredComponents = new HashSet<CraftComponent>();
        /// <summary>
        /// Set while HasUsefulAlternative calls GetStartCraftStatus, which runs this Postfix again
        /// for the other elements.
        /// </summary>
        [ThreadStatic] private static bool askingAlternatives;

        /// <summary>Gates a queued, not yet started element that could start, or that a factory bench reports as
        /// short of space: paused at a limit, deferred as surplus while other queued work can run.</summary>
        private static void Postfix(CraftComponent __instance, CraftElementBase craftElement, ref CraftStatus __result)
        {
            // Only unstarted elements are gated, and only when the game reports Ok, or
            // By_space_res at a factory bench. Any other refusal is left as it is.
            if (craftElement == null || craftElement.IsStarted || (__result != CraftStatus.Ok && (__result != CraftStatus.By_space_res || !(__instance.CraftableObject is WgoData reject && Workplaces.IsFactoryBench(reject)))))
                return;
            try
            {
                // A missing params type counts as IndoorPublic. Workplaces without limits and
                // elements outside the queue are never gated.
                if ((craftElement.ParamsData?.craftParamsType ?? CraftParamsType.IndoorPublic) != CraftParamsType.IndoorPublic
                    || !(__instance.CraftableObject is WgoData workplace && LimitStore.HasAny(Workplaces.KeyOf(workplace)))
                    || !__instance.CraftElementsQueue.Contains(craftElement))
                    return;
                RecipeOutputs recipe = Outputs.For(craftElement.Def);
                PauseReason reason = default(PauseReason);
                // A recipe with no countable outputs always runs.
                Verdict verdict = recipe == null ? Verdict.Run : Gate.Check(workplace, recipe, out reason);
                if (verdict == Verdict.Pause)
                {
                    // Any status other than Ok stops the start.
                    __result = (CraftStatus)999;
                    if (pausedComponents.Add(__instance))
                        Diag.Log($"Paused {craftElement.Def.id} at {workplace.id}: {reason.Item?.ItemId} {reason.Stock}/{reason.Limit}.");
                }
                else if (pausedComponents.Remove(__instance))
                {
                    Diag.Log($"Resumed {craftElement.Def.id} at {workplace.id}.");
                    LoopRestart.Request(__instance, craftElement);
                }
                // A surplus run defers while the worker has something else to do in the queue.
                if (verdict != Verdict.Surplus)
                    return;
                // During the nested check every surplus run reports not-Ok, so surplus runs never
                // count as alternatives for each other and cannot all keep waiting.
                if (askingAlternatives || HasUsefulAlternative(__instance, craftElement))
                {
                    __result = (CraftStatus)999;
                    // Nested checks do not log.
                    if (!askingAlternatives && deferredComponents.Add(__instance))
                        Diag.Log($"Surplus {craftElement.Def.id} at {workplace.id} waits: other work in the queue comes first.");
                }
                else if (deferredComponents.Remove(__instance))
                    Diag.Log($"Surplus {craftElement.Def.id} at {workplace.id} runs: nothing else to do.");
            }
            catch (Exception e) { Safety.Fail("Gate", e); }
        }

        /// <summary>A queued element this worker could start now, other than the one being gated.</summary>
        private static bool HasUsefulAlternative(CraftComponent component, CraftElementBase element)
        {
            // Reset in finally, so an exception cannot leave every later surplus check stuck in
            // nested mode.
            askingAlternatives = true;
            try
            {
                foreach (CraftElementBase other in component.CraftElementsQueue)
                    if (other != element && other != null && !other.IsStarted && other.Count > 0 && component.GetStartCraftStatus(other, null) == CraftStatus.Ok)
                        return true;
                return false;
            }
            finally { askingAlternatives = false; }
        }

        /// <summary>True when this queued element is a surplus run that waits because other queued work can start.</summary>
        internal static bool IsDeferred(WgoData workplace, CraftElementBase element, out PauseReason reason)
        {
            reason = default(PauseReason);
            RecipeOutputs recipe = Outputs.For(element.Def);
            CraftComponent component = workplace.CraftComponent;
            // Runs Gate.Check and the alternative search again, so its answer matches the gate at
            // this moment.
            return recipe != null && component != null && component.CraftElementsQueue.Contains(element) && Gate.Check(workplace, recipe, out reason) == Verdict.Surplus && HasUsefulAlternative(component, element);
        }

    }

    /// <summary>A zombie workplace whose entry was just released gets its waiting craft continued from the queue
    /// on the next run.</summary>
    internal static class LoopRestart
    {
        internal const string Feature = "Loop restart";

        internal static void Request(CraftComponent component, CraftElementBase element)
        {
            // Only crafts that wait for a zombie are restarted, and a component is queued at most
            // once.
            if (CrafterHold.WaitsForZombie(element) && !pending.Contains(component))
                pending.Add(component);
        }

        internal static void Run()
        {
            if (pending.Count == 0)
                return;
            // Copied and cleared before running, so a request made during Start waits for the next
            // Run. With the feature off, requests are dropped.
            List<CraftComponent> fired = new List<CraftComponent>(pending);
            pending.Clear();
            if (!Safety.IsOn(Feature))
                return;
            foreach (CraftComponent component in fired)
                try { Start(component); }
                catch (Exception e) { Safety.Fail(Feature, e); }
        }

        private static void Start(CraftComponent component)
        {
            // The workplace's worker must be a zombie attached to this same workplace.
            if (!(component.CraftableObject is WgoData workplace) || !(workplace.Worker is ZombieWgoData zombie) || zombie.AttachedWgoData != workplace)
                return;
            CraftElementBase element = component.CurrentCraftElement;
            // Started crafts, crafts no longer waiting for a zombie, and components in NoCrafting
            // are left alone.
            if (element == null || element.IsStarted || !CrafterHold.WaitsForZombie(element) || component.Status == CraftComponentStatus.NoCrafting)
                return;
            component.TryContinueFromQueue();
            Diag.Log($"Loop restart: {element.Def?.id} at {workplace.id}: {(component.CurrentCraftElement?.IsStarted == true ? "started" : "still waiting")}.");
        }

        private static readonly List<CraftComponent> pending = new List<CraftComponent>();
    }
}
