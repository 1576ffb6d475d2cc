/*
 * Wraps each hotkey of the mod in a KitKey, either a game action rebindable in the game's Controls
 * or a BepInEx config shortcut, and answers each frame whether it was pressed or is held. A key
 * fires only when its main key and all its modifiers are down and none of its gates blocks it:
 * main menu, modal window, paused or typing. Keys holds the list of all KitKeys and a flag marking
 * a clash check as due. Registering a key, changing a config shortcut or rebinding in the game's
 * Controls sets the flag, and the next IsDown in game runs the check, which logs each clash with a
 * game binding or an extra ClashSources entry once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LazyBearTechnology;
using UnityEngine;

namespace MelviRix;

/// <summary>
/// An action key takes its key from the game action and has no modifiers; a config key caches its
/// main key and modifiers from the entry and refreshes them when the setting changes.
/// </summary>
internal sealed class KitKey
{
    private KeyCode main;
    private KeyCode[] modifiers = Array.Empty<KeyCode>();

    internal KitKey(GameAction action, KeyGate gates, string name) { Action = action; Gates = gates; Name = name; }

    internal KitKey(ConfigEntry<KeyboardShortcut> entry, KeyGate gates)
    {
        Name = entry.Definition.Section + "." + entry.Definition.Key; Entry = entry; Gates = gates;
        Refresh();
        // A changed shortcut refreshes the cache and marks the clash check as due.
        entry.SettingChanged += (_, _) => { Refresh(); Keys.RequestClashCheck(); };
    }

    internal ConfigEntry<KeyboardShortcut>? Entry { get; }
    internal GameAction? Action { get; }
    internal KeyGate Gates { get; }
    internal string Name { get; }

    internal KeyCode MainKey => Action != null ? Action.Key : main;
    /// <summary>
    /// For config keys the label is the full shortcut text, modifiers included.
    /// </summary>
    internal string Label => Action != null ? Action.Key.ToString() : Entry!.Value.ToString();

    internal bool IsDown()
    {
        // The clash check runs from here, so it only happens once some key is polled; IsHeld does
        // not trigger it.
        Keys.CheckClashesIfDue();
        KeyCode key = MainKey;
        // KeyCode.None means unbound, and such a key never fires.
        if (key == KeyCode.None || !Input.GetKeyDown(key)) return false;
        return ModifiersHeld() && !Keys.IsBlocked(Gates);
    }

    internal bool IsHeld()
    {
        KeyCode key = MainKey;
        if (key == KeyCode.None || !Input.GetKey(key)) return false;
        return ModifiersHeld() && !Keys.IsBlocked(Gates);
    }

    private bool ModifiersHeld()
    {
        // Only the listed modifiers are checked; other held keys do not matter, so a shortcut F
        // also fires on Ctrl+F. An empty list always passes.
        for (int i = 0; i < modifiers.Length; i++)
            if (!Input.GetKey(modifiers[i]))
                return false;
        return true;
    }

    private void Refresh()
    {
        KeyboardShortcut shortcut = Entry!.Value;
        main = shortcut.MainKey;
        // Copied to an array so the per-frame loop in ModifiersHeld needs no allocation.
        modifiers = new List<KeyCode>(shortcut.Modifiers).ToArray();
    }
}

internal static class Keys
{
    private static readonly List<KitKey> all = new();

    internal static IReadOnlyList<KitKey> All => all;

    /// <summary>
    /// The name gets the action id appended, e.g. "Open (game action 10001)", and is used in clash
    /// warnings.
    /// </summary>
    internal static KitKey Action(int action, string name, KeyCode defaultKey, Func<string> label, KeyGate gates = KeyGate.World)
        => Wrap(GameControls.Register(action, defaultKey, label), gates, name + " (game action " + action + ")");

    internal static KitKey Wrap(GameAction action, KeyGate gates, string name)
    {
        var key = new KitKey(action, gates, name);
        all.Add(key);
        clashCheckDue = true;
        return key;
    }

    /// <summary>
    /// Binds the shortcut in the mod's config file, in the "Keys" section unless another is given.
    /// </summary>
    internal static KitKey Bind(string key, KeyboardShortcut defaultShortcut, string description, KeyGate gates = KeyGate.World, string section = "Keys")
        => Wrap(Kit.Config.Bind(section, key, defaultShortcut, description), gates);

    internal static KitKey Wrap(ConfigEntry<KeyboardShortcut> entry, KeyGate gates = KeyGate.World)
    {
        var key = new KitKey(entry, gates);
        all.Add(key);
        clashCheckDue = true;
        return key;
    }

    private static bool clashCheckDue;
    private static bool rebindHooked;
    private static readonly HashSet<string> warned = new();
    private static FieldInfo? environmentInstance;
    private static bool environmentLookedUp;

    /// <summary>
    /// Each gate bit in gates adds one condition, and any one that holds blocks the key; a key
    /// without gate bits is never blocked.
    /// </summary>
    internal static bool IsBlocked(KeyGate gates)
    {
        if ((gates & KeyGate.MainMenu) != 0 && !InGame()) return true;
        if ((gates & KeyGate.ModalWindow) != 0 && LazyWindowsStackController.HasAnyModalWindowOpened) return true;
        if ((gates & KeyGate.Paused) != 0 && (EnvironmentPaused() || PausedByOther())) return true;
        if ((gates & KeyGate.Typing) != 0 && IsTyping()) return true;
        return false;
    }

    internal static bool IsTyping()
    {
        // Game input that is not active counts as typing, whether or not a text field has focus.
        if (!LazyInput.IsInputActive()) return true;
        EventSystem current = EventSystem.current;
        GameObject? selected = current != null ? current.currentSelectedGameObject : null;
        if (selected == null) return false;
        TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
        if (tmp != null && tmp.isFocused) return true;
        InputField legacy = selected.GetComponent<InputField>();
        return legacy != null && legacy.isFocused;
    }

    internal static bool InGame()
    {
        MainGame? game = MainGame.Instance;
        return game != null && game.gameState == MainGame.GameState.Game;
    }

    /// <summary>
    /// The reflection lookup runs once; if the field is missing, a warning is logged once and the
    /// engine always counts as not paused.
    /// </summary>
    internal static bool EnvironmentPaused()
    {
        if (!environmentLookedUp)
        {
            environmentLookedUp = true;
            environmentInstance = AccessTools.Field(typeof(EnvironmentEngine), "cachedInstance");
            if (environmentInstance == null)
                Kit.WarnOnce("MelviRix.keys.environment", "EnvironmentEngine.cachedInstance not found (game update?): hotkeys ignore the paused state.");
        }
        var engine = environmentInstance?.GetValue(null) as EnvironmentEngine;
        return engine != null && engine.IsPaused;
    }

    /// <summary>
    /// A game pause with no modal window open; a pause that comes with a modal window is left to
    /// the ModalWindow gate.
    /// </summary>
    internal static bool PausedByOther() => InGame() && MainGame.IsGamePaused && !LazyWindowsStackController.HasAnyModalWindowOpened;

    internal static void RequestClashCheck() => clashCheckDue = true;

    internal static void CheckClashesIfDue()
    {
        // Waits for initialized input and a running game, and the flag stays set until then.
        if (!clashCheckDue || !LazyInput.IsInitialized || !InGame()) return;
        // Cleared before checking, so a check that throws is not repeated until a new request.
        clashCheckDue = false;
        try
        {
            if (!rebindHooked)
            {
                rebindHooked = true;
                // Subscribed once, so every rebind in the Controls window requests a new check.
                UIGameBindingSettingsWindow.OnBtnUpdated += () => RequestClashCheck();
            }
            CheckClashes();
        }
        catch (Exception ex)
        {
            Kit.WarnOnce("MelviRix.keys.clash", "The key clash check failed and is skipped: " + ex.Message);
        }
    }

    private static void CheckClashes()
    {
        List<KeyBinding>? gameKeys = LazyInput.GameBindings?.keyBindings;
        foreach (KitKey key in all)
        {
            KeyCode kc = key.MainKey;
            if (kc == KeyCode.None) continue;
            if (gameKeys != null)
            {
                foreach (KeyBinding binding in gameKeys)
                {
                    if (binding == null || binding.gameKey == null || binding.keyCode != kc) continue;
                    int value = binding.gameKey.value;
                    // The mod's own actions and the game's SpeechSkip2 binding are never reported.
                    if (value >= GameControls.FirstAction || value == GameKey.SpeechSkip2.value) continue;
                    // Game bindings that have additional keys are not reported.
                    if ((binding.additionalKeyCodes != null && binding.additionalKeyCodes.Length > 0)) continue;
                    string name = Enumeration.GetNameOfStaticField<GameKey>(value);
                    // Uses the game key's field name when it has one, else its number, e.g. "#42".
                    Warn(key, "the game's " + (name.Length > 0 ? name : "#" + value) + " key");
                }
            }
            foreach (var source in ClashSources)
            {
                string? clash = source(key);
                if (clash != null) Warn(key, clash);
            }
        }
    }

    /// <summary>
    /// Other code can add checks here; each returns a description of the clash, or null when there
    /// is none.
    /// </summary>
    internal static readonly List<Func<KitKey, string?>> ClashSources = new();

    private static void Warn(KitKey key, string other)
    {
        // The key name, label and other side together form the dedup key, so a clash is logged
        // once but logged again after a rebind changes the label.
        if (!warned.Add(key.Name + "|" + key.Label + "|" + other)) return;
        // Config keys can be changed in their file or in the Controls window; action keys only in
        // the Controls window.
        string where = key.Entry != null ? "in BepInEx/config/" + Path.GetFileName(key.Entry.ConfigFile.ConfigFilePath) + " or in the game's Controls" : "in the game's Controls (Settings > Controls)";
        Kit.Log.LogWarning($"Key {key.Label} ({key.Name}) is also {other}: both react to it. Change one {where}; nothing is rebound.");
    }
}
