/*
 * Exercises the mod hub AltaNix hosts in the shared game: the registry entry and hub election at
 * start, and every way of opening the hub. It covers the Settings page and per-mod settings
 * windows, the pause colour picker and the shortcut switches. It drives the All mods page through
 * Workshop subscribe and unsubscribe, then the controller wheel, the rebindable key, language
 * switching and per-class patching. Tests act as a player through keys, clicks and frames. They
 * restore any switch, subscription or language they change, often in finally, so later tests see
 * the boot state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AltaNix;
using BepInEx.Bootstrap;
using HarmonyLib;
using LazyBearTechnology;
using MelviRix;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AltaNix.Tests
{
    public class HubJobs
    {
        [Fact]
        public void KitStartRegistersTheModAndTheElectionPicksOneHost()
        {
            Host.Reset();
            // ModEntries is the registry keyed by GUID, holding this entry beside the other mod's.
            Dictionary<string, object> own = MelviRix.Hub.ModEntries()[Host.Guid];
            Assert.Equal("AltaNix", own["name"]);
            Assert.Equal("1.0.0", own["version"]);
            Assert.Equal(27, own["kit"]);
            // The other mod's older kit (20) loses to AltaNix's 27: only the winner is activated.
            Assert.Equal(Host.Guid, ServiceRegistry.HubHost);
            Assert.True(HubHost.Active);
            Assert.False(Host.OtherActivated);
            // Only the winner gets a HubDriver component on its plugin object.
            Assert.NotNull(Chainloader.PluginInfos[Host.Guid].Instance.GetComponent<HubDriver>());
            Assert.Contains(Host.Log, l => l.StartsWith("AltaNix 1.0.0 loaded (kit 27) from "));
            // Two candidates: the other mod's pre-registered one and AltaNix's own.
            Assert.Contains(Host.Log, l => l.StartsWith("Hub election: fenvera.AltaNix (kit 27) hosts the hub; 2 candidate(s)"));
            // Single: the hosting message is logged once in the whole run, not once per Reset.
            Assert.Single(Host.Log, "AltaNix hosts the mod hub (key J, pause menu).");
        }

        [Fact]
        public void TheHubOpensByJThePauseMenuAndADeepLink()
        {
            Host.Reset();
            Host.Press(KeyCode.J);
            GK2HubWindow hub = Host.Hub;
            // IsTop shows nothing is stacked above the hub.
            Assert.True(hub.IsShown && hub.IsTop);
            // Built from the game's own windows: the settings window's frame and shadow, the journal's tabs.
            Assert.Same(UnityEngine.Object.FindObjectsOfType<UIFitter>(true).Single().transform, hub.transform.parent);
            Assert.NotNull(Host.Find(hub.transform, "BgShadow"));
            Assert.NotNull(Host.Find(hub.transform, "GenericWIndowLayout").GetComponent<GenericWindowLayout>());
            Transform tabs = Host.Find(hub.transform, HubWindowBuilder.TabRowName);
            // The journal's own tabs are gone from the copied row: the hidden template, ours, the pad glyphs.
            Assert.Equal(new[] { "Tab_Character", "GK2Hub_Tab_0", "GK2Hub_Tab_1", "GK2Hub_Tab_2", "NextTabGamepadHelper", "PrevTabGamepadHelper" },
                tabs.Cast<Transform>().Select(t => t.name));
            // Three tabs: the other mod's Notes page, then Settings and All mods, each holding
            // exactly one text.
            Assert.Equal(new[] { "Notes", "Settings", "All mods" }, Host.All(tabs).Where(t => t.name.StartsWith("GK2Hub_Tab_")).Select(t => Host.Texts(t).Single()));
            // J toggles, so a second press closes the hub.
            Host.Press(KeyCode.J);
            Assert.False(hub.IsShown);

            // The pause menu's own Settings button, cloned right below it.
            Host.Press(KeyCode.Escape);
            UIGamePauseWindow pause = Host.Window<UIGamePauseWindow>();
            Assert.True(pause.IsShown);
            Transform settings = Host.Find(pause.transform, "SettingsButton"), entry = Host.Find(pause.transform, HubHost.PauseButtonName);
            // The entry sits directly after the game's Settings button and carries the collection
            // title.
            Assert.Equal(settings.GetSiblingIndex() + 1, entry.GetSiblingIndex());
            Assert.Equal("Keeper's Lantern", Host.Texts(entry).Single());
            Host.Click(entry);
            Assert.True(Host.HubShown);
            Assert.False(pause.IsShown);
            // Closing the hub goes back to the pause menu.
            Host.Click(Host.Find(Host.Hub.transform, "CloseButton"));
            Assert.False(Host.HubShown);
            Assert.True(pause.IsShown);
            Host.Press(KeyCode.Escape);
            Assert.False(pause.IsShown);

            // Another mod's kit copy opens its own page through the host's published callback (HubTabs.Open).
            var open = (Func<string, object, bool>)((Dictionary<string, object>)AppDomain.CurrentDomain.GetData("melvirix.hub.v1"))["open"];
            // The path is GUID slash tab id; the second argument reaches that tab's focus
            // delegate, so NotesFocus becomes 7.
            Assert.True(open(Host.Other + "/notes", 7));
            Assert.True(Host.Hub.IsActivePage(Host.Other + "/notes"));
            Assert.Equal(7, Host.NotesFocus);
            // NotesText exists only once the other mod's build delegate has run for the opened
            // page.
            Assert.NotNull(Host.Find(Host.Hub.transform, "NotesText"));
        }

        [Fact]
        public void TheSettingsTabListsEveryModAndItsMasterSwitch()
        {
            Host.Reset();
            Host.Press(KeyCode.J);
            Host.SelectTab("Settings");
            Transform page = Host.Find(Host.Hub.transform, "GK2Hub_Settings");
            List<string> texts = Host.Texts(page);
            foreach (string text in new[] { "Keeper's Lantern", "AltaNix", "Other", "Another mod of the collection.", Strings.Get("hub_desc") })
                Assert.Contains(text, texts);

            // Rows are named after the mod's name, not its GUID.
            Transform master = Host.Find(page, "GK2Hub_Mod_AltaNix");
            TMP_Text value = Host.Find(master, "Value").GetComponent<TMP_Text>();
            Assert.Equal("ui_on", value.text);
            // ToRight flips the master switch; the config file and Safety.EffectsActive follow at
            // once.
            Host.Click(Host.Find(master, "ToRight"));
            Assert.Equal("ui_off", value.text);
            Assert.False(Plugin.Enabled.Value);
            Assert.Contains("Enabled = false", Host.Cfg(Host.Guid));
            Assert.False(Safety.EffectsActive);
            // A second flip restores the state, so later tests run enabled.
            Host.Click(Host.Find(master, "ToRight"));
            Assert.True(Plugin.Enabled.Value);
            Assert.Contains("Enabled = true", Host.Cfg(Host.Guid));
            Assert.True(Safety.EffectsActive);

            // The other mod's master switch writes through its own registry entry.
            Host.Click(Host.Find(Host.Find(page, "GK2Hub_Mod_Other"), "ToLeft"));
            Assert.False(Host.OtherSwitches["General/Enabled"]);
            // Restored directly, since the flip went through the other mod's set delegate into
            // this dictionary.
            Host.OtherSwitches["General/Enabled"] = true;
        }

        [Fact]
        public void AModsSettingsWindowShowsItsSwitchesUnderTheirSections()
        {
            Host.Reset();
            Host.Press(KeyCode.J);
            Host.SelectTab("Settings");
            // The button for a mod's settings window is named with its GUID.
            Host.Click(Host.Find(Host.Hub.transform, "GK2Hub_ModSettings_" + Host.Other));
            Transform modal = Host.Find(Host.Hub.transform, "GK2Hub_ModSettings");
            Assert.Equal("Other", Host.Find(modal, "Header").GetComponent<TMP_Text>().text);
            // Heading, its switch, the next heading, its switch: top to bottom.
            string[] order = { "GK2Hub_Section_1", "GK2Hub_Switch_Other_1", "GK2Hub_Section_2", "GK2Hub_Switch_Other_2" };
            // y falls going down the window, so strictly decreasing values mean top-to-bottom
            // order.
            float[] y = order.Select(n => ((RectTransform)Host.Find(modal, n)).anchoredPosition.y).ToArray();
            Assert.True(y[0] > y[1] && y[1] > y[2] && y[2] > y[3]);
            // Per item, the first text that is neither empty nor a ui_ key: the heading or switch
            // label.
            Assert.Equal(new[] { "Fish", "Salmon", "Birds", "Crows" }, order.Select(n => Host.Texts(Host.Find(modal, n)).First(t => t.Length > 0 && !t.StartsWith("ui_"))));

            Transform salmon = Host.Find(modal, "GK2Hub_Switch_Other_1");
            // Salmon starts false, so its check image starts hidden.
            Image check = Host.Find(salmon, "GK2Hub_Check").GetComponent<Image>();
            Assert.False(check.enabled);
            // Invoked straight on the row's Back button; this runs the registered set delegate and
            // shows the check.
            Host.Find(salmon, "Back").GetComponent<Button>().onClick.Invoke();
            Assert.True(Host.OtherSwitches["Fish/Salmon"]);
            Assert.True(check.enabled);
            Host.Click(Host.Find(modal, "CloseButton"));
            // Closing removes the modal object, not only hides it.
            Assert.Null(Host.Find(Host.Hub.transform, "GK2Hub_ModSettings"));
            Host.OtherSwitches["Fish/Salmon"] = false;
        }

        [Fact]
        public void TheColourPickerSetsThePauseSymbolsColour()
        {
            Host.Reset();
            // Counts Changed events so one drag can be shown to raise exactly one.
            int changed = 0;
            Action count = () => changed++;
            PauseColor.Changed += count;
            // Changed is a static event, so the handler is removed in finally.
            try
            {
                Host.Press(KeyCode.J);
                Host.SelectTab("Settings");
                Host.Click(Host.Find(Host.Hub.transform, "GK2Hub_ModSettings_" + Host.Guid));
                Transform modal = Host.Find(Host.Hub.transform, "GK2Hub_ModSettings");
                // AltaNix's own settings window opens with the colour section first.
                Assert.Equal(Strings.Get("sw_color"), Host.Find(modal, "GK2Hub_Section_1").GetComponent<TMP_Text>().text);
                Transform picker = Host.Find(modal, "GK2Hub_Color_AltaNix_1");
                TMP_Text hex = Host.Find(picker, "GK2Hub_ColorHex").GetComponent<TMP_Text>();
                Assert.Equal(PauseColor.Default, hex.text);

                // A drag on the hue bar, a third of the way along.
                var bar = (RectTransform)Host.Find(Host.Find(picker, "GK2Hub_ColorHue"), "Field");
                var corners = new Vector3[4];
                bar.GetWorldCorners(corners);
                // From the centre, minus a sixth of the width: 0.5 - 1/6 = 1/3 of the bar.
                Input.SetMousePosition(Vector3.Lerp(corners[0], corners[2], 0.5f) + new Vector3(-bar.rect.width / 6f, 0));
                Input.SetMouseButton(0, true);
                Engine.Step();
                Input.SetMouseButton(0, false);
                Engine.Step();
                Assert.NotEqual(PauseColor.Default, hex.text);
                // The new hex reaches the config entry, the file and the log, and the sprite is
                // redrawn in it.
                Assert.Equal(hex.text, PauseColor.Entry.Value);
                Assert.Contains("PauseColor = " + hex.text, Host.Cfg(Host.Guid));
                Assert.Equal(1, changed);
                // PausePixel reads the texture back, so the drawing changed, not only the stored
                // value.
                Assert.Equal(Parse(hex.text), PausePixel());
                Assert.Contains("Pause symbol drawn in " + hex.text + ".", Host.Log);

                // The reset button is found by its localized label.
                Host.Click(Host.Buttons(picker, HubStrings.Get("color_reset")).Single());
                Assert.Equal(PauseColor.Default, PauseColor.Entry.Value);
                Assert.Equal(new Color32(202, 138, 80, 255), PausePixel());
            }
            finally { PauseColor.Changed -= count; }
        }

        /// <summary>
        /// The TryParseHtmlString result is not checked; c is converted to Color32 for comparison.
        /// </summary>
        private static Color32 Parse(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color c);
            return c;
        }

        /// <summary>The middle tone of the time wheel's pause bars, as drawn now.</summary>
        internal static Color32 PausePixel()
        {
            var symbol = UnityEngine.Object.FindObjectsOfType<ContinueDayButton>(true).Single();
            Sprite pause = Traverse.Create(symbol).Field("pause").GetValue<Sprite>();
            // GetPixels32 is row by row from the bottom, so this index picks one fixed texel of
            // the current texture.
            return pause.texture.GetPixels32()[21 * 29 + 5];
        }

        [Fact]
        public void TheShortcutSwitchesTurnTheJKeyAndTheWheelOff()
        {
            Host.Reset();
            // Index 0 is the J key and index 1 the controller wheel, as the config lines below
            // show.
            List<HubSwitchView> shortcuts = HubShortcuts.View().Switches;
            try
            {
                shortcuts[0].Set(false);
                shortcuts[1].Set(false);
                // Both shortcuts are written to a separate hub config file, not the plugin's.
                Assert.Contains("HubKey = false", Host.Cfg("fenvera.Hub"));
                Assert.Contains("ControllerWheel = false", Host.Cfg("fenvera.Hub"));
                Host.Press(KeyCode.J);
                Assert.False(Host.HubShown);
                Host.HoldL3();
                // The wheel window may not exist yet, hence the null check.
                Assert.True(Host.Wheel == null || !Host.Wheel.IsShown);
                // L3 is released inside the try, so the next HoldL3 starts from an up button.
                Host.Pad.SetButton(20, false);
                Engine.Step();
            }
            finally
            {
                // Turned back on in finally so other tests keep J and the wheel.
                shortcuts[0].Set(true);
                shortcuts[1].Set(true);
            }
            // With both restored, J opens and closes the hub and holding L3 shows the wheel again.
            Host.Press(KeyCode.J);
            Assert.True(Host.HubShown);
            Host.Press(KeyCode.J);
            Host.HoldL3();
            Assert.True(Host.Wheel.IsShown);
        }

        [Fact]
        public void TheAllModsTabListsTheCollectionAndInstallsAndUninstalls()
        {
            Host.Reset();
            Host.Press(KeyCode.J);
            Host.SelectTab("All mods");
            // Extra frames let the page fill from the Workshop data.
            Engine.Frames(3);
            Transform page = Host.Find(Host.Hub.transform, "GK2Hub_Collection");
            List<string> texts = Host.Texts(page);
            Assert.Contains(HubStrings.Get("st_restart"), texts);
            // The loaded mod shows its own hub description; the others their Workshop subtitle and state.
            foreach (string text in new[] { "AltaNix", Strings.Get("hub_desc"), HubStrings.Format("st_manual", "1.0.0"),
                         "Crow Watch", "birds", HubStrings.Get("st_next"), "Lantern Fish", "fishing tweaks", HubStrings.Get("st_notinstalled") })
                Assert.Contains(text, texts);

            // Only the unsubscribed fish item offers Install, so Single holds.
            Host.Click(Host.Buttons(page, HubStrings.Get("btn_install")).Single());
            Assert.True(SteamUGC.Items[Host.FishId].Subscribed);
            Assert.Contains("Mod hub: subscribing to Workshop item 102.", Host.Log);
            Engine.Frames(2);
            // Both the new fish subscription and the crow item now read st_next.
            Assert.Equal(2, Host.Texts(page).Count(t => t == HubStrings.Get("st_next")));

            // Uninstall asks first.
            Host.Click(Host.Buttons(page, HubStrings.Get("btn_uninstall")).First());
            UIDialogWindow dialog = Host.Window<UIDialogWindow>();
            Assert.True(dialog.IsShown);
            Assert.Contains(HubStrings.Format("dlg_title", "Crow Watch"), Host.Texts(dialog.transform));
            // Nothing changes until the dialog's own Uninstall is clicked.
            Assert.True(SteamUGC.Items[Host.CrowId].Subscribed);
            Host.Click(Host.Buttons(dialog.transform, HubStrings.Get("btn_uninstall")).Single());
            Assert.False(SteamUGC.Items[Host.CrowId].Subscribed);
            Assert.Contains("Mod hub: unsubscribing from Workshop item 103.", Host.Log);

            // The last page button belongs to the fish item and opens its Workshop page in the
            // Steam overlay.
            Host.Click(Host.Buttons(page, HubStrings.Get("btn_page")).Last());
            Assert.Equal("https://steamcommunity.com/sharedfiles/filedetails/?id=102", SteamFriends.OverlayPages.Last());
            // Both subscriptions return to their boot values for later tests.
            SteamUGC.Items[Host.FishId].Subscribed = false;
            SteamUGC.Items[Host.CrowId].Subscribed = true;
        }

        [Fact]
        public void TheControllerWheelRunsTheRowPointedAtWhenL3IsReleased()
        {
            Host.Reset();
            Host.RunInto2330();
            Host.HoldL3();
            GK2WheelWindow wheel = Host.Wheel;
            Assert.True(wheel.IsShown);
            // Reads the wheel's private row list through Traverse.
            var rows = Traverse.Create(wheel).Field("entries").GetValue<List<WheelEntryView>>();
            // Rows in order: AltaNix's continue row, the other mod's map row, then the hub row.
            Assert.Equal(new[] { Host.Guid + "/continue", Host.Other + "/map", "~hub" }, rows.Select(r => r.Key));
            Assert.Equal(Strings.Get("wheel"), rows[0].Label());
            // The stick up points at the first row, AltaNix's: releasing L3 ends the held day.
            Host.Pad.SetAxis(1, 1f);
            Engine.Step();
            Assert.Equal(0, wheel.Highlighted);
            // The row runs on the release of L3, not on the highlight.
            Host.Pad.SetButton(20, false);
            Engine.Frames(2);
            Assert.False(wheel.IsShown);
            Assert.Contains("Day ended from the time wheel - the clock runs on to midnight.", Host.Log);
            Assert.True(Host.Clock.timeOfDay > ClockHoldPatch.HoldTime);

            // With the clock running, the row is not available: pointed at and released, it does nothing.
            float time = Host.Clock.timeOfDay;
            // Released without touching the stick; the log shows the continue row was still the
            // one chosen.
            Host.HoldL3();
            Host.Pad.SetButton(20, false);
            Engine.Frames(2);
            Assert.Contains("Wheel: fenvera.AltaNix/continue is not available now, nothing opened.", Host.Log);
            Assert.True(Host.Clock.timeOfDay > time);
            // The clock keeps running and is not held again.
            Assert.False(ClockHoldPatch.IsHeldNow());
        }

        [Fact]
        public void TheHubKeyIsARowOfTheGamesControlsAndCanBeRebound()
        {
            Host.Reset();
            UIGameBindingSettingsWindow controls = Host.Window<UIGameBindingSettingsWindow>();
            // Opens the game's Controls, clicks the hub row to listen, presses the new key and
            // closes.
            void Rebind(KeyCode key)
            {
                controls.Open(null);
                Host.Click(Host.Find(controls.transform, "Binding_" + HubHost.HubAction));
                Host.Press(key);
                controls.Close();
            }
            controls.Open(null);
            Transform row = Host.Find(controls.transform, "Binding_" + HubHost.HubAction);
            // The row shows the collection title and the bound key.
            Assert.Equal(new[] { "Keeper's Lantern", "J" }, Host.Texts(row));
            controls.Close();
            try
            {
                // After rebinding to K, J no longer opens the hub.
                Rebind(KeyCode.K);
                Host.Press(KeyCode.J);
                Assert.False(Host.HubShown);
                Host.Press(KeyCode.K);
                Assert.True(Host.HubShown);
                Host.Press(KeyCode.K);

                // E is the game's Interaction key: warned once, however often the key is polled.
                Rebind(KeyCode.E);
                // Five frames poll the key repeatedly; Assert.Single proves the warning is logged
                // once.
                Engine.Frames(5);
                Assert.Single(Host.Log, "Key E (hub key (game action 10001)) is also the game's Interaction key: both react to it. Change one in the game's Controls (Settings > Controls); nothing is rebound.");
            }
            finally { Rebind(KeyCode.J); }
            Assert.Equal("J", HubHost.Key.Label);
        }

        [Fact]
        public void TheHubsTextsFollowTheGameLanguage()
        {
            Host.Reset();
            try
            {
                // German stays set until the finally restores English.
                GameSettings.SetLanguage("de");
                Host.Press(KeyCode.J);
                List<string> texts = Host.Texts(Host.Hub.transform);
                Assert.Contains("Einstellungen", texts);
                Assert.Contains("Alle Mods", texts);
                Assert.Contains("J oder Esc schließt dieses Fenster", texts);
                Host.Press(KeyCode.J);
            }
            finally { GameSettings.SetLanguage("en"); }
            // Reopened under English to show the texts switch back.
            Host.Press(KeyCode.J);
            Assert.Contains("All mods", Host.Texts(Host.Hub.transform));
        }

        [Fact]
        public void EachPatchClassIsAppliedOnItsOwn()
        {
            Host.Reset();
            // Harmony reports each patched method's patches; each class must own exactly one patch
            // under the plugin's GUID.
            var owners = new Dictionary<string, Patches>
            {
                ["ClockHoldPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(EnvironmentEngine), "CustomUpdate")),
                ["HudWheelPatch"] = Harmony.GetPatchInfo(AccessTools.Method(typeof(UIHUDWheel), "Init")),
            };
            Assert.Equal(Host.Guid, owners["ClockHoldPatch"].Prefixes.Single().owner);
            Assert.Equal(Host.Guid, owners["HudWheelPatch"].Postfixes.Single().owner);
            // Neither class logs a failure to apply.
            Assert.DoesNotContain(Host.Log, l => l.StartsWith("Could not apply ClockHoldPatch") || l.StartsWith("Could not apply HudWheelPatch"));
        }
    }
}
