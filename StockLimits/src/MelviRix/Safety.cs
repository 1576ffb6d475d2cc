/*
 * Tracks which features are off for the session and whether all effects are suspended. Guard and
 * Guard<T> run a feature's code only while the feature is not disabled; the first exception
 * disables it and logs the error, and Guard<T> then returns the fallback. A UI failure, from
 * GuardUi or from a patch class marked UiCritical, suspends every effect, because the settings
 * can't be shown. EffectsActive combines suspension with the optional MasterGate, and IsOn also
 * checks the feature's own disabled entry.
 */
using System;
using System.Collections.Generic;

namespace MelviRix;

internal static class Safety
{
    private static readonly HashSet<string> disabled = new();

    /// <summary>
    /// When null, the gate counts as open.
    /// </summary>
    internal static Func<bool>? MasterGate { get; set; }

    internal static bool Suspended { get; private set; }
    internal static string SuspendedEffect { get; set; } = "its effects are suspended for this session and the game runs vanilla";

    internal static bool EffectsActive => !Suspended && (MasterGate == null || MasterGate());

    internal static bool IsOn(string feature) => EffectsActive && !disabled.Contains(feature);
    internal static bool IsDisabled(string feature) => disabled.Contains(feature);

    internal static void Disable(string feature, string reason)
    {
        // Only the first Disable or Fail for a feature is logged.
        if (disabled.Add(feature))
            Kit.Log.LogWarning(feature + " is off for this session, the game runs vanilla there: " + reason);
    }

    internal static void Fail(string feature, Exception ex)
    {
        if (disabled.Add(feature))
            Kit.Log.LogError($"{feature} failed - disabling it for this session, the game runs vanilla there. {ex}");
    }

    internal static void UiFailed(string what, Exception ex)
    {
        // Only the first UI failure is logged; suspension cannot be undone.
        if (Suspended) return;
        Suspended = true;
        Kit.Log.LogError($"{what} failed - {Kit.Name} can't show its settings, so {SuspendedEffect}. {ex}");
    }

    internal static void PatchFailed(Type patchClass, Exception ex)
    {
        // Unlike UiFailed, this logs every failing critical class, even when effects are already
        // suspended.
        if (patchClass.IsDefined(typeof(UiCriticalAttribute), false))
        {
            Suspended = true;
            Kit.Log.LogError($"Could not apply {patchClass.Name}: {Kit.Name} can't show its settings, so {SuspendedEffect}. {ex.Message}");
        }
        else
            Kit.Log.LogError($"Could not apply {patchClass.Name} - that part of the mod is inactive, the game runs vanilla there. {ex.Message}");
    }

    internal static void Guard(string feature, Action action)
    {
        // Guard checks only the feature's own entry, not Suspended, so guarded code still runs
        // while effects are suspended; callers use IsOn for that.
        if (disabled.Contains(feature)) return;
        try { action(); }
        catch (Exception ex) { Fail(feature, ex); }
    }

    internal static T Guard<T>(string feature, Func<T> func, T fallback)
    {
        if (disabled.Contains(feature)) return fallback;
        try { return func(); }
        catch (Exception ex) { Fail(feature, ex); return fallback; }
    }

    internal static void GuardUi(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { UiFailed(what, ex); }
    }
}
