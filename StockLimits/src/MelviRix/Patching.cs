/*
 * Applies the assembly's Harmony patch classes and any queued hook modules, counting failures so
 * one broken part does not stop the rest. ApplyAll records the Harmony instance, then patches
 * every class marked HarmonyPatch except those marked as service patches or hooks. It then runs
 * the modules that WhenApplied queued before that point; a WhenApplied call after ApplyAll runs
 * its module at once. Each failure raises FailedCount and is logged, and ApplyAll reports the
 * total at its end.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;

namespace MelviRix;

/// <summary>
/// Marks a patch class that ApplyAll skips.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class KitServicePatchAttribute : Attribute
{
}

/// <summary>
/// Marks a patch class that ApplyAll skips, such as GameControlsPatches, which GameControls applies
/// itself when needed.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class KitHookAttribute : Attribute
{
}

/// <summary>
/// When a patch class with this mark fails, Safety suspends all effects instead of only that part.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class UiCriticalAttribute : Attribute
{
}

internal static class Patching
{
    internal static Harmony? Harmony { get; private set; }
    internal static int FailedCount { get; private set; }

    internal static int ApplyAll(Harmony harmony, Assembly assembly)
    {
        Harmony = harmony;
        foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
            if (type.IsDefined(typeof(KitServicePatchAttribute), false)) continue;
            if (type.IsDefined(typeof(KitHookAttribute), false)) continue;
            TryApply(harmony, type);
        }

        // The queue is copied and cleared before any module runs; since Harmony is already set, a
        // module calling WhenApplied runs at once instead of being queued.
        Action<Harmony>[] queued = waiting.ToArray();
        waiting.Clear();
        foreach (Action<Harmony> apply in queued)
            RunModule(apply, harmony);

        // FailedCount also includes failures from TryApply calls made before this point.
        if (FailedCount > 0)
            Kit.Log.LogWarning($"{Kit.Name} {Kit.Version}: {FailedCount} inactive patch class(es) - see errors above.");
        return FailedCount;
    }

    internal static bool TryApply(Harmony harmony, Type patchClass)
    {
        try { harmony.CreateClassProcessor(patchClass).Patch(); return true; }
        catch (Exception ex) { FailedCount++; Safety.PatchFailed(patchClass, ex); return false; }
    }

    internal static void WhenApplied(Action<Harmony> apply)
    {
        if (Harmony != null) { RunModule(apply, Harmony); return; }
        waiting.Add(apply);
    }

    private static readonly List<Action<Harmony>> waiting = new();

    private static void RunModule(Action<Harmony> apply, Harmony harmony)
    {
        try { apply(harmony); }
        catch (Exception ex)
        {
            FailedCount++;
            Kit.Log.LogError($"Could not apply the hooks of {apply.Method.DeclaringType?.Name}.{apply.Method.Name} - that part of the mod is inactive, the game runs vanilla there. {ex}");
        }
    }

    /// <summary>
    /// Removes only patches made under this Harmony id, and does nothing before ApplyAll.
    /// </summary>
    internal static void UnpatchSelf() => Harmony?.UnpatchAll(Harmony.Id);
}
