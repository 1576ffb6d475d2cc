/*
 * Checks AltaNix's patch loading, hub key, clock hold, colour setting, collection page and wheel
 * rules against a simulated game driven by Host and Engine. The three classes above the tests are
 * patch classes that Patching.ApplyAll finds in this assembly: one that applies and two whose
 * target method the tests expect to be unresolvable, one of them marked UiCritical. Each test
 * starts with Host.Reset and writes back, in finally blocks, the static switches, hub state or
 * Steam flags it changed, so the next test starts from the same baseline.
 */
using System;
using System.Linq;
using AltaNix;
using HarmonyLib;
using MelviRix;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

namespace AltaNix.Tests
{
    /// <summary>Patch classes of this test assembly, for AltaNix's Patching: one sound, two with no target.</summary>
    public static class PatchTarget
    {
        /// <summary>
        /// NoInlining keeps callers going through the method body, so Harmony's postfix below is
        /// seen by them; an inlined body would bypass the patch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int Value() => 1;
    }

    [HarmonyPatch(typeof(PatchTarget), nameof(PatchTarget.Value))]
    internal static class SoundPatch
    {
        /// <summary>
        /// The ref __result parameter lets the postfix replace the return value: Value gives 1
        /// unpatched and 2 once this applies.
        /// </summary>
        private static void Postfix(ref int __result) => __result = 2;
    }

    /// <summary>
    /// The test expects this target not to resolve, so ApplyAll counts the class as failed and logs
    /// the class name.
    /// </summary>
    [HarmonyPatch(typeof(EnvironmentEngine), "NoSuchMethod")]
    internal static class BrokenPatch
    {
        private static void Prefix() { }
    }

    /// <summary>
    /// UiCritical is what turns this failure into the logged settings message and switches
    /// Safety.EffectsActive off.
    /// </summary>
    [UiCritical]
    [HarmonyPatch(typeof(UIHUDWheel), "NoSuchMethod")]
    internal static class BrokenUiPatch
    {
        private static void Prefix() { }
    }

    public class Rules
    {
        [Fact]
        public void AFailingPatchClassIsCountedAndAFailingUiClassSuspendsTheEffects()
        {
            Host.Reset();
            Harmony kept = Patching.Harmony;
            int failed = Patching.FailedCount;
            var harmony = new Harmony("altanix.tests");
            try
            {
                // ApplyAll returns the failure total, the count before this call plus the two
                // broken classes: 0 before gives 2.
                Assert.Equal(failed + 2, Patching.ApplyAll(harmony, typeof(Rules).Assembly));
                // The working patch still applied although two classes beside it failed.
                Assert.Equal(2, PatchTarget.Value());
                Assert.Contains(Host.Log, l => l.StartsWith("Could not apply BrokenPatch - that part of the mod is inactive, the game runs vanilla there."));
                Assert.Contains(Host.Log, l => l.StartsWith("Could not apply BrokenUiPatch: AltaNix can't show its settings, so the clock is not held and runs vanilla."));
                Assert.Contains($"AltaNix 1.0.0: {failed + 2} inactive patch class(es) - see errors above.", Host.Log);
                Assert.False(Safety.EffectsActive);
                // With effects off the clock is not held, so after RunInto2330 timeOfDay lies past
                // HoldTime.
                Host.RunInto2330();
                Assert.True(Host.Clock.timeOfDay > ClockHoldPatch.HoldTime);
            }
            finally
            {
                // Removes this test's patches, clears the suspension through reflection and
                // restores the Harmony instance saved before ApplyAll, so later tests see effects
                // active and the instance they had.
                harmony.UnpatchAll(harmony.Id);
                AccessTools.Property(typeof(Safety), nameof(Safety.Suspended)).SetValue(null, false);
                AccessTools.Property(typeof(Patching), nameof(Patching.Harmony)).SetValue(null, kept);
            }
        }

        [Fact]
        public void TheHubKeyOpensOnlyWhileTheKeeperIsFree()
        {
            Host.Reset();
            // A focused TMP input field comes first: a J press while typing must not open the hub.
            var field = new GameObject("Field", typeof(RectTransform)).AddComponent<TMP_InputField>();
            field.ActivateInputField();
            Host.Press(KeyCode.J);
            Assert.False(Host.HubShown);
            // Deselecting and destroying the field ends its focus before the next case.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            UnityEngine.Object.Destroy(field.gameObject);

            // Outside GameState.Game, here the main menu, J is ignored as well.
            MainGame.Instance.gameState = MainGame.GameState.MainMenu;
            Host.Press(KeyCode.J);
            Assert.False(Host.HubShown);
            MainGame.Instance.gameState = MainGame.GameState.Game;

            // A taken ActOn control also blocks the hub; clearing takenControls in finally frees
            // input even if the assert throws.
            MainGame.PlayerController.takenControls.Add(TakenControlType.ActOn);
            try
            {
                Host.Press(KeyCode.J);
                Assert.False(Host.HubShown);
            }
            finally { MainGame.PlayerController.takenControls.Clear(); }
            // With no field focused, the game state Game and no taken control, J now shows the
            // hub.
            Host.Press(KeyCode.J);
            Assert.True(Host.HubShown);
        }

        [Fact]
        public void ThePauseOrTheFallAsleepHidesTheSymbolAndOnlyTheMasterSwitchesRelease()
        {
            Host.Reset();
            Host.RunInto2330();
            // Pausing one step after the clock reached its hold hides the hold, so ContinueDay has
            // nothing to release.
            MainGame.IsGamePaused = true;
            Engine.Step();
            // Paused: not held now, so a press changes nothing.
            Assert.False(ClockHoldPatch.IsHeldNow());
            Assert.False(ClockHoldPatch.ContinueDay());
            MainGame.IsGamePaused = false;
            Host.Energy.IsInTransitionBetweenSleep = true;
            Engine.Frames(3);
            // Falling asleep hides the symbol while the clock stays held.
            Assert.False(ClockHoldPatch.IsHeldNow());
            Assert.Equal(ClockHoldPatch.HoldTime, Host.Clock.timeOfDay);
            Host.Energy.IsInTransitionBetweenSleep = false;
            // One step after the sleep transition ends the hold shows again without any press.
            Engine.Step();
            Assert.True(ClockHoldPatch.IsHeldNow());

            // ExternallyEnabled off is the master switch: within three frames the clock runs past
            // HoldTime and the last Clock line reads Clock released.
            Plugin.ExternallyEnabled = false;
            try
            {
                Engine.Frames(3);
                Assert.True(Host.Clock.timeOfDay > ClockHoldPatch.HoldTime);
                Assert.Equal("Clock released.", Host.Log.Last(l => l.StartsWith("Clock ")));
            }
            finally { Plugin.ExternallyEnabled = true; }
        }

        [Fact]
        public void AColourThatIsNoColourDrawsBronzeAndOpeningThePickerWritesNothing()
        {
            Host.Reset();
            // A stored value that is no colour must not fail: PausePixel draws RGB 202, 138, 80
            // instead.
            PauseColor.Entry.Value = "lantern";
            try
            {
                Assert.Equal(new Color32(202, 138, 80, 255), HubJobs.PausePixel());
                Host.Press(KeyCode.J);
                Host.SelectTab("Settings");
                // The button name ends in Host.Guid, which picks this mod's settings page in the
                // hub.
                Host.Click(Host.Find(Host.Hub.transform, "GK2Hub_ModSettings_" + Host.Guid));
                Assert.Contains(PauseColor.Default, Host.Texts(Host.Find(Host.Hub.transform, "GK2Hub_ModSettings")));
                Host.Press(KeyCode.Escape);
                Assert.Null(Host.Find(Host.Hub.transform, "GK2Hub_ModSettings"));
                // Escape closes the page and the stored text stays as it was, so showing the
                // default wrote nothing back.
                Assert.Equal("lantern", PauseColor.Entry.Value);
            }
            finally { PauseColor.Entry.Value = PauseColor.Default; }
        }

        [Fact]
        public void WithoutTheWorkshopTheAllModsTabOffersNexusAndRetries()
        {
            Host.Reset();
            // State is forced back to NotLoaded through reflection so opening the page queries
            // again, and the query is set to fail.
            AccessTools.Property(typeof(HubCollection), nameof(HubCollection.State)).SetValue(null, HubCollection.Status.NotLoaded);
            SteamUGC.QueryResult = EResult.k_EResultFail;
            try
            {
                Host.Press(KeyCode.J);
                Host.SelectTab("All mods");
                Engine.Frames(2);
                Assert.Contains("The mod hub could not load the Keeper's Lantern collection from the Steam Workshop: collection query: k_EResultFail. It tries again the next time the page opens.", Host.Log);
                // The first J closes the hub; with Steam marked uninitialised the second opens it
                // on the no-Steam page.
                Host.Press(KeyCode.J);
                SteamManager.Initialized = false;
                Host.Press(KeyCode.J);
                Transform page = Host.Find(Host.Hub.transform, "GK2Hub_Collection");
                Assert.Contains(HubStrings.Get("st_nosteam"), Host.Texts(page));
                // Without Steam no install button is offered; the single btn_nexus_all button
                // opens HubCollection.NexusAllUrl.
                Assert.Empty(Host.Buttons(page, HubStrings.Get("btn_install")));
                Host.Click(Host.Buttons(page, HubStrings.Get("btn_nexus_all")).Single());
                Assert.Equal(HubCollection.NexusAllUrl, Application.OpenedUrls.Last());
            }
            finally
            {
                SteamUGC.QueryResult = EResult.k_EResultOK;
                SteamManager.Initialized = true;
            }
            // The next opening with Steam up loads the collection.
            Host.Press(KeyCode.J);
            // Close, reopen with Steam up and a succeeding query, and three frames later the
            // collection reports Loaded.
            Host.Press(KeyCode.J);
            Engine.Frames(3);
            Assert.Equal(HubCollection.Status.Loaded, HubCollection.State);
        }

        [Fact]
        public void AnL3TapOpensNoWheelAndBuildModeHasNoRows()
        {
            Host.Reset();
            // Button 20 held for 5 frames, then 25 frames released: no wheel is shown and no map
            // has opened.
            Host.Pad.SetButton(20, true);
            Engine.Frames(5);
            Host.Pad.SetButton(20, false);
            Engine.Frames(25);
            Assert.True(Host.Wheel == null || !Host.Wheel.IsShown);
            Assert.Equal(0, Host.MapOpened);

            // Build mode with MouseLeftClick27 taken: a full L3 hold finds no wheel entry and logs
            // why.
            MainGame.PlayerController.takenControls.Add(TakenControlType.MouseLeftClick27);
            BuildController.Instance.IsBuildModeActive = true;
            try
            {
                Host.HoldL3();
                Assert.True(Host.Wheel == null || !Host.Wheel.IsShown);
                Assert.Contains("Wheel: no entry for build mode, the wheel stays closed.", Host.Log);
            }
            finally
            {
                BuildController.Instance.IsBuildModeActive = false;
                MainGame.PlayerController.takenControls.Clear();
            }
        }
    }
}
