/*
 * Boots one game in the static constructor, which all tests share. A fresh temp folder becomes the
 * game root and save path, and a listener captures every BepInEx message into Log. A second mod is
 * written into the AppDomain registry slots before AltaNix loads, and Workshop items are seeded
 * into SteamUGC.Items. The chainloader then loads the plugin assembly and a save is started.
 * Nothing is ever rebuilt, so Reset opens every test, and the assembly attribute turns off xUnit's
 * parallel runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AltaNix;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using LazyBearTechnology;
using MelviRix;
using Rewired;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AltaNix.Tests
{
    /// <summary>
    /// The game booted once, with another kit mod already registered in the shared registry (as its own
    /// kit copy writes it: a master switch, two switches under sections, a hub page, a wheel row and an
    /// older hub candidate), the project's Workshop collection in the Steam stand-in, then AltaNix loaded
    /// through the chainloader and a game started.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The plugin's GUID; it is also the config file name Cfg reads and the owner Harmony
        /// records for the plugin's patches.
        /// </summary>
        internal const string Guid = "fenvera.AltaNix";
        internal const string Other = "fenvera.Other";
        /// <summary>
        /// Workshop IDs used as keys in SteamUGC.Items: the collection lists the three children,
        /// and tests read and restore their Subscribed flags by these IDs.
        /// </summary>
        internal const ulong Collection = 3809885473UL, MineId = 101, FishId = 102, CrowId = 103;

        /// <summary>
        /// Every log line from any BepInEx source, in arrival order and never cleared, so tests use
        /// Contains, Single or Last and never fixed positions.
        /// </summary>
        internal static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Backing store for the other mod's switches; its registered get and set delegates read
        /// and write this dictionary, so tests check and restore values here.
        /// </summary>
        internal static readonly Dictionary<string, bool> OtherSwitches = new Dictionary<string, bool> { ["General/Enabled"] = true, ["Fish/Salmon"] = false, ["Birds/Crows"] = true };
        /// <summary>
        /// Set only by the callbacks the other mod registers, so tests can see whether the host
        /// called its activate, tab focus or wheel open.
        /// </summary>
        internal static bool OtherActivated;
        internal static object NotesFocus;
        internal static int MapOpened;

        private class Listener : ILogListener
        {
            /// <summary>
            /// A null e.Data adds a null entry to Log.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Data?.ToString());
        }

        static Host()
        {
            // A GUID-named temp root keeps each run's config and save files apart from any other
            // run.
            string root = Path.Combine(Path.GetTempPath(), "altanix-tests-" + System.Guid.NewGuid().ToString("N"));
            Paths.SetGameRoot(root);
            Application.persistentDataPath = Path.Combine(root, "Saves");
            Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "_GK2Collection"));
            // The listener is added before the chainloader runs, so the load and election messages
            // are captured.
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            // The other mod is registered first, so AltaNix finds a registry and a hub candidate
            // already present when it starts.
            RegisterOtherMod();
            SteamManager.Initialized = true;
            // Only the crow item starts subscribed; the fish item is the one the All mods test
            // installs.
            SteamUGC.Items[Collection] = new WorkshopItem { Title = "Keeper's Lantern", Children = { MineId, FishId, CrowId } };
            SteamUGC.Items[MineId] = new WorkshopItem { Title = "AltaNix - the clock waits", Metadata = "nexus=7;" };
            SteamUGC.Items[FishId] = new WorkshopItem { Title = "Lantern Fish - fishing tweaks" };
            SteamUGC.Items[CrowId] = new WorkshopItem { Title = "Crow Watch - birds", Subscribed = true };

            // The game boots before the plugin loads, so the plugin starts with the game's windows
            // and systems already in place.
            MainGame game = MainGame.Boot();
            Chainloader.LoadPlugins(new[] { typeof(Plugin).Assembly.Location });
            game.SaveSlotData = new SaveSlotData { slotName = "test" };
            // Starting a save creates the player data that Energy reads; three frames then run
            // before any test.
            game.CreateGameSaveAndStart();
            Engine.Frames(3);
        }

        /// <summary>
        /// Writes the shape another kit copy publishes, using only string keys, BCL delegates and
        /// collections. Every text is a Func&lt;string&gt;, so the reader calls it each time it
        /// needs the text.
        /// </summary>
        private static void RegisterOtherMod()
        {
            Func<string> Text(string s) => () => s;
            // Builds one switch entry. The label is the part after the slash, so "Fish/Salmon"
            // shows "Salmon" under section "Fish". A null section leaves the master switch outside
            // any section.
            Dictionary<string, object> Switch(string key, string section) => new Dictionary<string, object>
            {
                ["key"] = key, ["label"] = Text(key.Split('/')[1]), ["get"] = (Func<bool>)(() => OtherSwitches[key]),
                ["set"] = (Action<bool>)(v => OtherSwitches[key] = v), ["section"] = section == null ? null : Text(section),
            };
            var mods = new Dictionary<string, Dictionary<string, object>>
            {
                [Other] = new Dictionary<string, object>
                {
                    ["name"] = "Other", ["version"] = "2.0.0", ["kit"] = 20, ["description"] = Text("Another mod of the collection."),
                    ["switches"] = new List<Dictionary<string, object>> { Switch("General/Enabled", null), Switch("Fish/Salmon", "Fish"), Switch("Birds/Crows", "Birds") },
                    ["tabs"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            // build only parents a NotesText object to the given area, which
                            // HubTests looks for to prove the page was built; focus stores its
                            // argument in NotesFocus.
                            ["id"] = "notes", ["title"] = Text("Notes"), ["order"] = 0,
                            ["build"] = (Action<RectTransform, GamepadNavigationController, Action>)((area, nav, reinit) => new GameObject("NotesText", typeof(RectTransform)).transform.SetParent(area, false)),
                            ["focus"] = (Action<object>)(arg => NotesFocus = arg),
                        },
                    },
                    ["wheel"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object> { ["id"] = "map", ["label"] = Text("Map"), ["open"] = (Action)(() => MapOpened++), ["tap"] = false },
                    },
                },
            };
            // The mod registry lives in an AppDomain data slot keyed by name, so every assembly in
            // the process reads the same dictionary.
            AppDomain.CurrentDomain.SetData("melvirix.mods.v1", mods);
            // This candidate's kit 20 is below AltaNix's 27, so the election picks AltaNix;
            // HubTests checks this activate never fires.
            var candidate = new Dictionary<string, object> { ["guid"] = Other, ["kit"] = 20, ["failed"] = false, ["activate"] = (Action)(() => OtherActivated = true) };
            AppDomain.CurrentDomain.SetData("melvirix.hub.v1", new Dictionary<string, object> { ["candidates"] = new List<Dictionary<string, object>> { candidate } });
        }

        // ------------------------------------------------------------------ the game as a player drives it

        internal static Player Pad => ReInput.players.GetPlayer(0);
        internal static EnvironmentEngine Clock => EnvironmentEngine.Instance;
        internal static EnergySystem Energy => MainGame.PlayerData.energySystem;
        /// <summary>
        /// Searched on every access, including inactive objects, and matched by window name; it is
        /// null until the hub window exists.
        /// </summary>
        internal static GK2HubWindow Hub => UnityEngine.Object.FindObjectsOfType<GK2HubWindow>(true).FirstOrDefault(w => w.name == HubHost.WindowName);
        internal static bool HubShown => Hub != null && Hub.IsShown;
        internal static GK2WheelWindow Wheel => UnityEngine.Object.FindObjectsOfType<GK2WheelWindow>(true).FirstOrDefault(w => w.name == WheelHost.WindowName);
        internal static T Window<T>() where T : MonoBehaviour => LazyUI.GetWindow<T>();

        /// <summary>Every test starts here: no key held, every window closed, noon, nobody asleep.</summary>
        internal static void Reset()
        {
            _ = Log;
            // All held input is released first, so nothing from the previous test leaks into the
            // closing steps.
            Input.ReleaseAll();
            Pad.ReleaseAll();
            Input.SetMousePosition(Vector3.zero);
            LazyInput.IsGamepadActive = false;
            // One step lets the released input register before any window is closed.
            Engine.Step();
            // Each window is closed only when shown, the hub and wheel through their hosts.
            if (HubShown) HubHost.RequestClose(false);
            if (Wheel != null && Wheel.IsShown) WheelHost.Close();
            if (Window<UIDialogWindow>().IsShown) Window<UIDialogWindow>().Close();
            if (Window<UIGameBindingSettingsWindow>().IsShown) Window<UIGameBindingSettingsWindow>().Close();
            if (Window<UIGamePauseWindow>().IsShown) Window<UIGamePauseWindow>().Close();
            Energy.IsSleeping = false;
            // 0.5 of a day is noon, far from the 23:30 hold, so no test starts held.
            Clock.SetTimeOfDay(0.5f);
            Engine.Frames(2);
        }

        /// <summary>
        /// A press spans two frames, one with the key down and one with it up, so readers of the
        /// down edge and of the release both see it.
        /// </summary>
        internal static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Step();
            Input.SetKey(key, false);
            Engine.Step();
        }

        /// <summary>Holds L3 past the wheel's hold time.</summary>
        internal static void HoldL3()
        {
            // Twenty-five frames outlast the wheel's hold time; the button stays down, so callers
            // release it themselves.
            Pad.SetButton(20, true);
            Engine.Frames(25);
        }

        /// <summary>The clock a few game seconds short of 23:30, then run into the hold.</summary>
        internal static void RunInto2330()
        {
            Clock.SetTimeOfDay(ClockHoldPatch.HoldTime - 3f / 86400f);
            // Six frames carry the clock across the hold time, where it then stays parked.
            Engine.Frames(6);
        }

        /// <summary>
        /// Calls the first LazyButton's click handler directly with a null event; no pointer
        /// position is involved.
        /// </summary>
        internal static void Click(Component c) => c.GetComponentInChildren<LazyButton>().OnPointerClick(null);

        /// <summary>
        /// Depth-first walk that descends only into children that are active themselves; inactive
        /// subtrees and null children are skipped, but root is always included.
        /// </summary>
        internal static IEnumerable<Transform> All(Transform root) =>
            new[] { root }.Concat(root.Cast<Transform>().Where(c => c != null && c.gameObject.activeSelf).SelectMany(All));

        internal static Transform Find(Transform root, string name) => All(root).FirstOrDefault(t => t.name == name);

        /// <summary>
        /// TMP texts of every visited object in walk order; empty strings are kept.
        /// </summary>
        internal static List<string> Texts(Transform root) =>
            All(root).Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null).Select(t => t.text).ToList();

        /// <summary>The shown buttons whose label reads <paramref name="label"/>, top to bottom.</summary>
        internal static List<LazyButton> Buttons(Transform root, string label) =>
            All(root).Select(t => t.GetComponent<LazyButton>()).Where(b => b != null && Texts(b.transform).Contains(label)).ToList();

        /// <summary>
        /// Single throws unless exactly one tab with that title exists in the hub's tab row.
        /// </summary>
        internal static void SelectTab(string title) => Click(Buttons(Find(Hub.transform, HubWindowBuilder.TabRowName), title).Single());

        /// <summary>
        /// World corners come bottom-left, top-left, top-right, bottom-right, so the average of 0
        /// and 2 is the centre; the cast throws unless t is a RectTransform.
        /// </summary>
        internal static Vector2 Centre(Transform t)
        {
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            return (corners[0] + corners[2]) / 2f;
        }

        /// <summary>
        /// Reads the whole config file, so tests check saved values with Contains on lines such as
        /// "Enabled = false".
        /// </summary>
        internal static string Cfg(string name) => File.ReadAllText(Path.Combine(Paths.ConfigPath, name + ".cfg"));
    }
}
