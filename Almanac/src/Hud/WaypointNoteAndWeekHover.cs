/*
 * WaypointNote keeps one caption label tied to a map marker icon: Attach creates it as the icon's
 * child, Set shows or hides it, and Place positions it under or above the marker inside a clamp
 * rect and clear of a rectangle to avoid. WeekHover is polled through Tick: while the player has
 * mouse control with no window open, it finds the time wheel's day icon under the pointer, looks
 * the day up in Week by the icon's sprite name, and shows the game's tooltip with the day's lines
 * until the pointer leaves. Both keep static state; WeekHover switches itself off for the session
 * after any exception.
 */
using System;
using Almanac.Data;
using BepInEx.Logging;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.Hud
{
    internal static class WaypointNote
    {
        /// <summary>
        /// Sizes are in the icon's own units; Place multiplies them by scale to get screen units.
        /// </summary>
        private const string Style = "small_font-regular_text_1";
        private const float Width = 220f;
        private const float Height = 34f;
        private const float Gap = 2f;

        private static TMPro.TMP_Text label;
        private static bool wanted;
        private static bool above;
        private static string text = "";

        /// <summary>
        /// Empty while the note is hidden, whatever caption was last set.
        /// </summary>
        internal static string Text { get { return wanted ? text : ""; } }

        /// <summary>
        /// Creates the label as a child of the marker icon, so it moves,
        /// fades and shows along with the icon.
        /// </summary>
        internal static void Attach(Image icon)
        {
            // As the icon's child the label's anchored position is relative to the icon, which
            // Place relies on.
            TMPro.TMP_Text made = HubWindowBuilder.Label(icon.transform, "AlmanacWaypointNote", Style, null,
                TMPro.TextAlignmentOptions.Top);
            made.raycastTarget = false;
            made.textWrappingMode = TMPro.TextWrappingModes.Normal;
            made.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            made.rectTransform.sizeDelta = new Vector2(Width, Height);
            // Setting above first lets Anchor(false) get past its unchanged check and actually
            // anchor the label below the icon.
            above = true;
            label = made;
            Anchor(false);
            Apply();
        }

        /// <summary>
        /// Sets the caption; null hides the note.
        /// </summary>
        internal static void Set(string caption)
        {
            wanted = caption != null;
            text = caption ?? "";
            Apply();
        }

        private static void Apply()
        {
            if (label == null) return;
            // The text is assigned only when it differs, so a repeated Set does not touch the
            // label.
            if (wanted && label.text != text) label.text = text;
            if (label.gameObject.activeSelf != wanted) label.gameObject.SetActive(wanted);
        }

        /// <summary>
        /// Centres under the marker (above it when there is no room below),
        /// keeps inside the clamp rect, and moves right of or flips around
        /// the area to avoid when note and area would meet.
        /// </summary>
        internal static void Place(Vector2 marker, Rect clampRect, float scale, float iconHalf, Rect avoid)
        {
            if (label == null || !wanted) return;
            // Goes up when the box below would cross the clamp rect's bottom: a marker at y 40
            // with iconHalf 16 and scale 1 needs 16+2+34 = 52 below, reaching -12, under a yMin of
            // 0.
            bool up = marker.y - (iconHalf + Gap + Height) * scale < clampRect.yMin;
            // Half of Width 220, scaled.
            float halfSide = 110f * scale;
            // Keeps the whole box within the clamp rect horizontally: a marker at x 50 with xMin 0
            // and scale 1 centres the note at 110.
            float x = Mathf.Clamp(marker.x, clampRect.xMin + halfSide, clampRect.xMax - halfSide);
            if (avoid.width > 0f && avoid.height > 0f)
            {
                if (Box(marker, x, up, scale, iconHalf).Overlaps(avoid))
                {
                    // Slide to the right of the area to avoid first.
                    if (avoid.xMax + halfSide <= clampRect.xMax)
                        x = Mathf.Max(x, avoid.xMax + halfSide);
                    // Flip to the other side of the marker if that still overlaps.
                    if (Box(marker, x, up, scale, iconHalf).Overlaps(avoid))
                    {
                        // Flips only when the other side of the marker has room within the clamp
                        // rect.
                        bool free = up
                            ? marker.y - (iconHalf + Gap + Height) * scale >= clampRect.yMin
                            : marker.y + (iconHalf + Gap + Height) * scale <= clampRect.yMax;
                        if (free) up = !up;
                    }
                }
            }
            Anchor(up);
            placed = Box(marker, x, up, scale, iconHalf);
            // The label is the icon's child, so the screen offset is divided by scale back into
            // the icon's units and rounded to whole units.
            float offsetX = (x - marker.x) / scale;
            // A gap of Gap from the icon's edge, upward when above and downward when below; the
            // pivot set by Anchor makes the label grow away from the icon.
            Vector2 away = new Vector2(Mathf.Round(offsetX), up ? Gap : -Gap);
            if (label.rectTransform.anchoredPosition != away) label.rectTransform.anchoredPosition = away;
        }

        private static Rect placed;

        private static Rect Box(Vector2 marker, float x, bool up, float scale, float iconHalf)
        {
            float w = Width * scale;
            float h = Height * scale;
            // Above, the box starts at the icon's top plus the gap; below, it ends at the icon's
            // bottom minus the gap.
            float y = up ? marker.y + (iconHalf + Gap) * scale : marker.y - (iconHalf + Gap) * scale - h;
            return new Rect(x - w / 2f, y, w, h);
        }

        private static void Anchor(bool up)
        {
            // Nothing changes when the side is the same, so calling it on every Place is cheap.
            if (label == null || up == above) return;
            above = up;
            RectTransform r = label.rectTransform;
            // Anchored to the icon's top edge when up and its bottom edge when down, with the
            // pivot on the opposite edge.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, up ? 1f : 0f);
            r.pivot = new Vector2(0.5f, up ? 0f : 1f);
            label.alignment = up
                ? TMPro.TextAlignmentOptions.Bottom
                : TMPro.TextAlignmentOptions.Top;
        }
    }

    internal static class WeekHover
    {
        private static UIHUDWheel wheel;
        private static UIHUDWheelElement[] elements;
        private static Canvas canvas;
        private static RectTransform shownOn;
        private static bool failed;

        internal static void Tick()
        {
            // Once an exception turns the hover off, it stays off; Reset does not clear this.
            if (failed) return;
            try
            {
                RectTransform hovered = Wanted() ? Hovered(out string dayId) : null;
                if (hovered == null)
                {
                    Leave();
                    return;
                }
                // Same icon as last time: the tooltip already showing stays.
                if (hovered == shownOn) return;
                Leave();
                // The day is found by the icon's sprite name; an unknown one shows nothing.
                WeekDay day = Week.Day(DayIdOf(hovered));
                if (day == null) return;

                // The icon is remembered after showing so Leave can hide this tooltip later.
                UITooltip.ShowSimpleInfo(hovered, Text(day), Vector2.zero, day.Name);
                shownOn = hovered;
            }
            catch (Exception ex)
            {
                failed = true;
                Kit.Log.LogError("The Almanac's weekday hover failed and is off for this session. " + ex);
                Leave();
            }
        }

        private static string DayIdOf(RectTransform target)
        {
            // Maps a hovered rect back to its element and returns its sprite name, or "" when none
            // matches.
            if (elements != null)
                foreach (UIHUDWheelElement element in elements)
                    if (element != null && element.rectTransform == target
                        && element.icon != null && element.icon.sprite != null)
                        return element.icon.sprite.name;
            return "";
        }

        private static string Text(WeekDay day)
        {
            // With no lines the day shows "day_nothing" when revealed and "day_unknown" otherwise.
            if (day.Lines.Count == 0)
                return Strings.Get(day.Revealed ? "day_nothing" : "day_unknown");
            var sb = new System.Text.StringBuilder();
            foreach (WeekLine line in day.Lines)
            {
                // Entries are separated by a blank line, and a status follows in parentheses, as
                // in "Market (open)".
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(line.Text);
                if (!string.IsNullOrEmpty(line.Status)) sb.Append(" (").Append(line.Status).Append(')');
            }
            return sb.ToString();
        }

        // Only in game, with the mouse, no window open and the player in control.
        private static bool Wanted()
        {
            if (!Plugin.WeekHover.Value || !Safety.EffectsActive || !Gates.InGame) return false;
            if (LazyInput.IsGamepadActive || LazyWindowsStackController.ActiveWindow != null) return false;
            PlayerController me = MainGame.PlayerController;
            return me != null && me.IsControlsEnabled;
        }

        /// <summary>
        /// Finds the wheel's day icon under the pointer, testing the
        /// wheel's own elements with the canvas camera.
        /// </summary>
        private static RectTransform Hovered(out string dayId)
        {
            dayId = null;
            if (wheel == null)
            {
                // The wheel is searched only while none is cached; inactive objects are not
                // searched.
                wheel = UnityEngine.Object.FindFirstObjectByType<UIHUDWheel>(FindObjectsInactive.Exclude);
                if (wheel == null) return null;
                // The wheel's non-public elements array is read once per cached wheel.
                elements = Traverse.Create(wheel).Field("elements").GetValue<UIHUDWheelElement[]>();
                canvas = wheel.GetComponentInParent<Canvas>();
                if (elements == null)
                {
                    Kit.WarnOnce("Almanac.hover.elements",
                        "The time wheel's day icons were not found (game update?): the weekday hover is off.");
                    failed = true;
                    return null;
                }
            }
            // Nothing counts as hovered while the wheel is hidden or its days are animating.
            if (!wheel.isActiveAndEnabled || Traverse.Create(wheel).Field("isDayWheelAnimating").GetValue<bool>())
                return null;
            // A screen-space overlay canvas needs a null camera for the hit test; other modes use
            // the canvas's world camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 pointer = Input.mousePosition;
            foreach (UIHUDWheelElement element in elements)
                if (element != null && element.rectTransform != null && element.icon != null
                    && element.icon.sprite != null
                    && RectTransformUtility.RectangleContainsScreenPoint(element.rectTransform, pointer, cam))
                {
                    dayId = element.icon.sprite.name;
                    return element.rectTransform;
                }
            return null;
        }

        private static void Leave()
        {
            if (shownOn != null)
            {
                // The tooltip is hidden only if it still belongs to this icon, so a tooltip shown
                // elsewhere stays open.
                if (UITooltip.IsTooltipShowingAtTarget(shownOn)) UITooltip.Hide();
                shownOn = null;
            }
        }

        /// <summary>
        /// Drops the cached wheel, elements and canvas so the next Tick searches for them again.
        /// </summary>
        internal static void Reset()
        {
            Leave();
            wheel = null;
            elements = null;
            canvas = null;
        }
    }
}
