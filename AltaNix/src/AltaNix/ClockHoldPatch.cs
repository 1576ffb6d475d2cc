using System;
using HarmonyLib;

namespace AltaNix;

// The clock runs to 23:30 normally and is held there until the player sleeps.
//
// When a frame's step would carry the time of day past 23:30, the time of day
// is set to 23:30 and the clock's own update is skipped; instead
// HandleTimeOfDayChanged is called with that same step, so what the game keys
// to time passing carries on while the time of day stays where it is.
[HarmonyPatch(typeof(EnvironmentEngine), "CustomUpdate")]
internal static class ClockHoldPatch
{
    // The time of day the hold stops the clock at: 23:30.
    internal const float HoldTime = 23.5f / 24f;

    // How far past the hold the time wheel sets the time of day when it ends
    // the day: one second.
    private const float ContinueNudge = 1f / 86400f;

    /// <summary>
    /// Changed only through SetHolding, so the log marks each change exactly once.
    /// </summary>
    private static bool holding;
    /// <summary>
    /// Set by the first exception in Prefix and never cleared here, so the hold stays off for the
    /// rest of the process.
    /// </summary>
    private static bool failed;

    // The engine seen last frame, so the time wheel's symbol can end the day.
    private static EnvironmentEngine engine;

    // The hold is on and the game is in the state the day was stopped in. An
    // open settings screen keeps the clock still without being the hold.
    internal static bool IsHeldNow()
    {
        EnergySystem energy = MainGame.PlayerData?.energySystem;
        // Exact equality: any other time, including one nudged past the hold, reads as not held.
        // While paused, the symbol is hidden.
        return holding
            && engine != null
            && !engine.IsPaused
            && engine.timeOfDay == HoldTime
            && energy is not null
            && !energy.IsSleeping
            && !energy.IsInTransitionBetweenSleep;
    }

    // What the time wheel's symbol does: releases the hold and runs on to
    // midnight. True when the press ended the day.
    internal static bool ContinueDay()
    {
        // Refuses while the hold is not in force, so a click during sleep, a pause or before 23:30
        // changes nothing.
        if (!IsHeldNow()) return false;

        // Just past the hold, so the next update lets the clock run on.
        engine.SetTimeOfDay(HoldTime + ContinueNudge);
        // The time is moved first, so the next Prefix sees current > HoldTime and lets the
        // original update run on.
        SetHolding(false);
        Plugin.Log.LogInfo("Day ended from the time wheel - the clock runs on to midnight.");
        return true;
    }

    /// <summary>
    /// Harmony prefix: returning false skips EnvironmentEngine.CustomUpdate.
    /// </summary>
    private static bool Prefix(EnvironmentEngine __instance, float deltaTime, bool __runOriginal)
    {
        // Don't touch anything when another prefix already skipped the update.
        if (!__runOriginal) return false;
        // Recorded before any early return, so ContinueDay acts on the engine updated last.
        engine = __instance;

        // Effects switched off: release the hold and let the game manage the
        // clock.
        if (!MelviRix.Safety.EffectsActive) { SetHolding(false); return true; }

        // While paused, the original runs and holding keeps its value.
        if (failed || __instance.IsPaused) return true;

        try
        {
            EnergySystem energy = MainGame.PlayerData?.energySystem;
            float current = __instance.timeOfDay;
            // HoldTime is about 0.979167. At current 0.9790 with step 0.0003, the sum 0.9793
            // reaches it and the hold starts. After ContinueDay, current is about 0.979178, above
            // HoldTime, so the day runs on. A zero step at exactly 23:30 still holds.
            float step = __instance.ConvertDeltaTimeToGameplayTime01(deltaTime);

            // Only once the clock gets there, on a day the hold applies to,
            // and while nobody is asleep.
            if (energy is null || energy.IsSleeping || current > HoldTime
                || current + step < HoldTime || !HoldDays.HoldToday())
            {
                SetHolding(false);
                return true;
            }

            // Short of 23:30, the clock is set to 23:30 first.
            if (current < HoldTime) __instance.SetTimeOfDay(HoldTime);

            // The whole step, handled even though the time of day itself will
            // not move.
            __instance.Data.HandleTimeOfDayChanged(step);
            SetHolding(true);
            // Skipping the original keeps the time of day at HoldTime.
            return false;
        }
        catch (Exception e)
        {
            failed = true;
            Plugin.Log.LogError("Clock hold failed - disabling it for this session, the "
                + "game runs vanilla. " + e);
            return true;
        }
    }

    private static void SetHolding(bool value)
    {
        // Called every frame; logs only on a change.
        if (holding == value) return;
        holding = value;
        Plugin.Log.LogInfo(value
            ? "Clock reached 23:30 - holding until the player sleeps."
            : "Clock released.");
    }
}

// The pause symbol on the time wheel.
//
// It shows while the hold has the clock stopped at 23:30. Clicking it ends the
// hold so the day runs on to midnight, and the symbol disappears.
[HarmonyPatch(typeof(UIHUDWheel), "Init")]
internal static class HudWheelPatch
{
    private static void Postfix(UIHUDWheel __instance)
    {
        // Caught so the wheel still initialises. The hold never depends on the symbol.
        try { ContinueDayButton.Attach(__instance); }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not add the pause symbol to the time wheel - the clock "
                + "stop still works. " + e);
        }
    }
}

// The pause bars, overlaid on the centre of the time wheel.
internal sealed class ContinueDayButton : UnityEngine.MonoBehaviour
{
    private const string ObjectName = "AltaNix_ContinueDay";

    private UnityEngine.RectTransform rect;
    private UnityEngine.UI.Image image;
    private UnityEngine.Canvas rootCanvas;
    private UnityEngine.Sprite pause;
    private UnityEngine.Sprite play;
    private string clickSound;
    private string enterSound;
    private bool hover;

    // The play icon in bronze, used as this mod's wheel icon.
    private static UnityEngine.Sprite wheelIcon;

    internal static UnityEngine.Sprite WheelIcon()
    {
        // Built on first use and reused. Unity's != null also rebuilds it if it was destroyed.
        return wheelIcon != null ? wheelIcon : (wheelIcon = PixelIcon.Create(PixelIcon.Play, PixelIcon.Bronze));
    }

    internal static void Attach(UIHUDWheel wheel)
    {
        UnityEngine.RectTransform center = HarmonyLib.AccessTools.FieldRefAccess
            <UIHUDWheel, UnityEngine.RectTransform>("center").Invoke(wheel)
            ?? throw new InvalidOperationException("Time wheel centre not found.");
        // If Init runs again on the same wheel, no second symbol is added.
        if (center.Find(ObjectName) != null) return;

        var go = new UnityEngine.GameObject(ObjectName,
            typeof(UnityEngine.RectTransform));
        var rt = (UnityEngine.RectTransform)go.transform;
        rt.SetParent(center, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
        rt.sizeDelta = new UnityEngine.Vector2(29f, 27f);
        rt.anchoredPosition = new UnityEngine.Vector2(-0.5f, 0.5f);
        rt.SetAsLastSibling();

        var button = go.AddComponent<ContinueDayButton>();
        button.rect = rt;
        // The hit test uses the camera of the canvas the wheel belongs to.
        UnityEngine.Canvas nearest = center.GetComponentInParent<UnityEngine.Canvas>();
        // Stays null when no canvas is above the centre; Update then hit-tests with no camera.
        button.rootCanvas = nearest is not null ? nearest.rootCanvas : null;
        button.image = go.AddComponent<UnityEngine.UI.Image>();
        // The Image must exist before Draw, which assigns its sprite.
        button.Draw();
        // Redraws in the new colour on every change. OnDestroy removes the handler.
        PauseColor.Changed += button.Draw;
        button.image.sprite = button.pause;
        button.image.raycastTarget = true;
        // Hidden until Update finds the hold in force.
        button.image.enabled = false;

        // The game's own button sounds, taken from the HUD's tutorial list button.
        HUD hud = wheel.GetComponentInParent<HUD>(true);
        // Without the sample button, the sounds stay null and PlaySound stays silent.
        if (hud != null
            && HarmonyLib.AccessTools.Field(typeof(HUD), "tutorialListBtn")?.GetValue(hud) is LazyBearTechnology.LazyButton sample)
        {
            button.clickSound = sample.onClickSound;
            button.enterSound = sample.onEnterSound;
        }

        Plugin.Log.LogInfo("Pause symbol added to the time wheel (canvas: "
            + (button.rootCanvas != null ? button.rootCanvas.renderMode.ToString() : "none") + ").");
    }

    // Draws the pause pair and the play triangle in the configured colour.
    // A subscriber of PauseColor.Changed: the sprites are swapped for fresh
    // ones and the old ones destroyed once the new ones are in place.
    private void Draw()
    {
        // A destroyed component still subscribed compares equal to null under Unity's ==; it
        // unhooks itself and stops.
        if (this == null) { PauseColor.Changed -= Draw; return; }
        UnityEngine.Color32[] colour = PauseColor.Current();
        UnityEngine.Sprite oldPause = pause, oldPlay = play;
        pause = PixelIcon.Create(PixelIcon.Pause, colour);
        play = PixelIcon.Create(PixelIcon.Play, colour);
        image.sprite = hover ? play : pause;
        // The old sprites are destroyed only after the image points at the new ones.
        PixelIcon.Destroy(oldPause);
        PixelIcon.Destroy(oldPlay);
        MelviRix.Diag.Log("Pause symbol drawn in " + (PauseColor.Entry != null ? PauseColor.Entry.Value : PauseColor.Default) + ".");
    }

    private void OnDestroy()
    {
        PauseColor.Changed -= Draw;
        PixelIcon.Destroy(pause);
        PixelIcon.Destroy(play);
    }

    private void Update()
    {
        bool show = ClockHoldPatch.IsHeldNow();
        if (image.enabled != show)
        {
            image.enabled = show;
            // Reset on showing or hiding, so the symbol reappears as pause bars and the next hover
            // plays the enter sound again.
            hover = false;
            image.sprite = pause;
        }
        if (!show) return;

        // RectTransformUtility needs a null camera for a screen-space overlay canvas. Other
        // canvases hit-test through their world camera.
        UnityEngine.Camera camera = rootCanvas == null
            || rootCanvas.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay
                ? null : rootCanvas.worldCamera;
        bool over = UnityEngine.RectTransformUtility.RectangleContainsScreenPoint(
            rect, UnityEngine.Input.mousePosition, camera);
        if (over != hover)
        {
            hover = over;
            image.sprite = over ? play : pause;
            if (over) PlaySound(enterSound);
        }
        // ContinueDay checks the hold again. The click sound plays only when the press ended the
        // day.
        if (over && UnityEngine.Input.GetMouseButtonDown(0) && ClockHoldPatch.ContinueDay())
            PlaySound(clickSound);
    }

    private static void PlaySound(string sound)
    {
        // A null or empty sound name plays nothing.
        if (!string.IsNullOrEmpty(sound)) LazyBearTechnology.LazyAudio.PlayAndForget(sound);
    }
}
