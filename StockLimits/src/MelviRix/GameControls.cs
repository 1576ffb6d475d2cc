/*
 * Registers the mod's own key actions, with ids of 10000 and up, and adds them to the game's live
 * key binding list so the game's Controls window can show and rebind them. Register creates an
 * action or reuses the one with that id and applies the Harmony patches once. If the game's input
 * is already initialized, it attaches the action at once; otherwise the action stays pending until
 * the postfix on LazyInput.TryInit attaches all of them. After it is attached, an action reads its
 * key from the shared KeyBinding, so a rebind in the game takes effect; before that it uses its
 * default key. The patches add rows for attached actions before the Controls window redraws and
 * give each of those rows the action's label.
 */
using System;
using System.Collections.Generic;
using TMPro;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace MelviRix;

internal sealed class GameAction
{
    internal GameAction(int id, KeyCode defaultKey, Func<string> label) { Id = id; DefaultKey = defaultKey; Label = label; }
    internal int Id { get; }
    internal KeyCode DefaultKey { get; }
    internal Func<string> Label { get; }
    internal KeyBinding? Live { get; set; }
    /// <summary>
    /// Live is set once Attach succeeds, so from then on the binding the game edits decides the
    /// key.
    /// </summary>
    internal KeyCode Key => Live != null ? Live.keyCode : DefaultKey;
}

internal static class GameControls
{
    /// <summary>
    /// Ids below this belong to the game; the clash check in Keys also skips bindings at or above
    /// it, so our own entries never count as clashes.
    /// </summary>
    internal const int FirstAction = 10000;

    private static readonly Dictionary<int, GameAction> actions = new();

    /// <summary>
    /// patched: the patch class was already applied; pending: some registered action still waits
    /// for AttachAll; attaching: AttachAll is running.
    /// </summary>
    private static bool patched, pending, attaching;

    internal static GameAction Register(int id, KeyCode defaultKey, Func<string> label)
    {
        if (id < FirstAction) throw new ArgumentOutOfRangeException(nameof(id), "Our game actions start at " + FirstAction + ".");
        // A repeated id returns the first action, and the defaultKey and label of the later call
        // are ignored.
        if (!actions.TryGetValue(id, out var action)) { action = new(id, defaultKey, label); actions[id] = action; pending = true; }
        try
        {
            EnsurePatched();
            // While AttachAll is running, attaching here is skipped and the action waits as
            // pending.
            if (LazyInput.IsInitialized && !attaching) { pending = false; Attach(action, late: true); }
        }
        catch (Exception ex)
        {
            // Even on failure the action is returned and still works with its default key.
            Kit.WarnOnce("MelviRix.controls.register", "Our key can't be added to the game's Controls (game update?): it works as " + defaultKey + " but can't be rebound. " + ex.Message);
        }
        return action;
    }

    internal static void AttachAll()
    {
        // Does nothing until something is pending and the game's input exists, so calls after
        // TryInit with nothing new return at once.
        if (!pending || attaching || !LazyInput.IsInitialized) return;
        attaching = true;
        // pending is cleared before the loop; finally clears attaching even if an Attach throws,
        // and the exception goes on to the patch's catch.
        try { pending = false; foreach (var action in actions.Values) Attach(action, late: false); }
        finally { attaching = false; }
    }

    private static List<KeyBinding>? LiveList()
    {
        // Reads the game's private static input instance and its private bindings field; the
        // result is null when either is absent.
        var input = AccessTools.StaticFieldRefAccess<LazyInput>(typeof(LazyInput), "instance");
        var bindings = input == null ? null : Traverse.Create(input).Field("gameBindings").GetValue<GameBindings>();
        return bindings?.keyBindings;
    }

    private static void Attach(GameAction action, bool late)
    {
        // Already attached actions are left alone, so attaching again is harmless.
        if (action.Live != null) return;
        var list = LiveList();
        if (list == null) { Kit.WarnOnce("MelviRix.controls.list", "The game's key list was not found (game update?): our keys work with their defaults but can't be rebound."); return; }
        // Reuses an entry with the same id if the list has one, so no duplicate row is added.
        var exists = list.Find(b => b != null && b.gameKey != null && b.gameKey.value == action.Id);
        if (exists == null)
        {
            // A new entry starts with the default key and no additional keys.
            exists = new KeyBinding { gameKey = new(action.Id), localeId = "melvirix_action_" + action.Id, keyCode = action.DefaultKey, additionalKeyCodes = Array.Empty<KeyCode>() };
            list.Add(exists);
            // A late attach happens after input init, when the saved bindings may already have
            // been applied to the list without this entry, so the saved key is copied over here.
            if (late) ApplySavedKey(exists);
            Diag.Log($"Game action {action.Id} added to the Controls ({action.DefaultKey}{(late ? ", late: now " + exists.keyCode : "")}).");
        }
        action.Live = exists;
    }

    private static void ApplySavedKey(KeyBinding binding)
    {
        // Leaves the default in place when the settings instance is missing or its saved bindings
        // have not been applied yet.
        if (AccessTools.StaticFieldRefAccess<GameSettings>(typeof(GameSettings), "instance") is not { } settings || !Traverse.Create(settings).Field("savedGameBindingsApplied").GetValue<bool>()) return;
        foreach (var saved in settings.keyboardKeybindings)
            if (saved.gameKeyValue == binding.gameKey.value) { binding.keyCode = saved.keyCode; return; }
    }

    private static void EnsurePatched()
    {
        if (patched) return;
        // Set before patching, so a failed patch is not tried again on the next Register.
        patched = true;
        // Uses the shared Harmony instance once ApplyAll has set it, else a new one with the
        // plugin's guid.
        Patching.TryApply(Patching.Harmony ?? new HarmonyLib.Harmony(Kit.Guid), typeof(GameControlsPatches));
    }

    internal static void AddRows(List<GameKey> keysToBind)
    {
        // Sorted so our rows appear in id order; only attached actions get a row, and ids already
        // in the list are not added twice.
        var ids = new List<int>(actions.Keys);
        ids.Sort();
        foreach (var id in ids)
        {
            var action = actions[id];
            if (action.Live != null && !keysToBind.Exists(k => k != null && k.value == id)) keysToBind.Add(new(id));
        }
    }

    internal static void Label(UIGameBindingElement element, KeyBinding? binding)
    {
        // Rows of the game's own bindings are left untouched.
        if (binding?.gameKey == null || !actions.TryGetValue(binding.gameKey.value, out var action)) return;
        var label = Traverse.Create(element).Field("actionLabel").GetValue<TMP_Text>();
        if (label != null)
            label.text = action.Label();
    }
}

/// <summary>
/// KitHook keeps this class out of Patching.ApplyAll; EnsurePatched is what applies it.
/// </summary>
[KitHook]
[HarmonyPatch]
internal static class GameControlsPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(LazyInput), "TryInit")]
    private static void AfterInputInit()
    {
        // Any failure is logged once, and the keys keep working with their defaults.
        try { GameControls.AttachAll(); }
        catch (Exception ex) { Kit.WarnOnce("MelviRix.controls.attach", "Our keys could not join the game's Controls: they work with their defaults but can't be rebound. " + ex.Message); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(UIGameBindingSettingsWindow), "Redraw")]
    private static void BeforeRedraw(UIGameBindingSettingsWindow __instance)
    {
        try
        {
            // keysToBind is the window's private list of rows; rows are added before Redraw so it
            // draws them.
            if (Traverse.Create(__instance).Field("keysToBind").GetValue<List<GameKey>>() is { } keys)
                GameControls.AddRows(keys);
        }
        catch (Exception ex) { Kit.WarnOnce("MelviRix.controls.rows", "Our keys could not be added to the Controls window: " + ex.Message); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(UIGameBindingElement), "Initialize")]
    private static void AfterInitialize(UIGameBindingElement __instance, KeyBinding binding)
    {
        // Runs after the game has filled in the row, so this label replaces the game's text.
        try { GameControls.Label(__instance, binding); }
        catch (Exception ex) { Kit.WarnOnce("MelviRix.controls.label", "The label of our key in the Controls window could not be set: " + ex.Message); }
    }
}
