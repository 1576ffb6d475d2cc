/*
 * Shows a panel of pinned recipes under the game HUD's top-left group, with a foldable header, a
 * scrollable and resizable list of rows, and an unpin cross on each recipe. Tick decides whether
 * the list is wanted, builds the objects once through Create, and redraws through Draw every two
 * seconds or as soon as Store.Version changes. Draw walks the pins through Block, which fills
 * pooled labels, icons and counts at a running RowCursor and records each recipe's top and bottom;
 * Layout then sizes the width, places crosses, row targets, header and scroll bar, and hands the
 * size to Frame. The scroll state (scroll, contentHeight, viewHeight) is shared by Layout,
 * SetScroll, PlaceThumb and ScrollToShow. Stops exposes the header, rows and crosses as overlay
 * focus stops, Raise and Lower lift the panel above a window, and Reset drops every object so the
 * next Tick rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using MelviRix;
using HarmonyLib;
using Almanac.Data;
using Almanac.Patches;
using Almanac.UI;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.Hud
{
    /// <summary>
    /// All state is static, so there is one pin list per process; Reset is the only way to rebuild
    /// its objects.
    /// </summary>
    static class PinList
    {
        /// <summary>
        /// MinWidth only seeds width before the first FitWidth; MaxWidth caps FitWidth's result and
        /// the first width that Label gives a new line.
        /// </summary>
        private const float MinWidth = 120f, MaxWidth = 300f;
        /// <summary>
        /// Gap is the space kept between a recipe title and its cross, and also in the header width
        /// sum.
        /// </summary>
        private const float LabelSlack = 10f, Gap = 4f;
        /// <summary>
        /// Seconds of unscaled time between timed redraws in Tick.
        /// </summary>
        private const float Refresh = 2f;
        private const float ButtonSize = 12f, MarkSize = 11f, BarWidth = 3f;
        private static float width = MinWidth;
        /// <summary>
        /// Rows are 15 units high when the language is ja, ko or any code starting with "zh", and
        /// 13 units otherwise. Header height, scroll steps, minimum panel size and label boxes all
        /// derive from this value.
        /// </summary>
        private static float RowHeight
        {
            get
            {
                string lang = StringTable.CurrentLanguage;
                return lang == "ja" || lang == "ko" || StringTable.CurrentLanguage.StartsWith("zh", StringComparison.Ordinal) ? 15f : 13f;
            }
        }
        /// <summary>Where the rows are drawn; null while the list is destroyed or hidden.</summary>
        internal static RectTransform ShownRect => root != null && root.gameObject.activeInHierarchy ? root : null;
        /// <summary>
        /// Counts finished Draw calls; it goes up once at the end of each one.
        /// </summary>
        internal static int DrawVersion { get; private set; }
        private static readonly Color Track = new Color32(32, 30, 42, 200);
        private static readonly Color Thumb = new Color32(150, 120, 90, 255);
        private static readonly Color Line = new Color32(23, 13, 15, 255);
        /// <summary>
        /// Pools that are reused by index across draws. RowCursor hands out the indices, and
        /// entries past the last one used are hidden rather than destroyed.
        /// </summary>
        private static readonly List<TMP_Text> labels = new List<TMP_Text>(), counts = new List<TMP_Text>();
        /// <summary>
        /// Label indices whose row also has a count at its right end; FitWidth reserves the count
        /// column for these labels only.
        /// </summary>
        private static readonly List<int> countOwner = new List<int>();
        private static readonly List<Image> icons = new List<Image>(), crosses = new List<Image>();
        private static readonly List<UnityEngine.RectTransform> rowRects = new List<UnityEngine.RectTransform>();
        /// <summary>
        /// One entry per drawn recipe: its pin key, parent key and the Y of its title row. Index i
        /// lines up with crosses, rowRects, blockShades and blockBottoms.
        /// </summary>
        private static readonly List<(string Key, string Parent, float Y)> crossPins = new List<(string, string, float)>();
        /// <summary>
        /// Y of the bottom edge of each recipe's last row, measured like crossPins' Y, so a shade
        /// can span the whole recipe.
        /// </summary>
        private static readonly List<float> blockBottoms = new List<float>();
        private static readonly List<Image> blockShades = new List<Image>();
        /// <summary>
        /// Index of the recipe whose focus shade is shown, or -1 for none.
        /// </summary>
        private static int shadedBlock = -1;
        /// <summary>
        /// Label indices of recipe title rows; these reserve ButtonSize + Gap at the right for the
        /// cross.
        /// </summary>
        private static readonly HashSet<int> headerLabels = new HashSet<int>();
        private static readonly Color PlateEdge = new Color32(108, 61, 34, 255);
        private static readonly Color PlateEdgeHover = new Color32(190, 120, 64, 255);
        private static readonly Color PlateFill = new Color32(32, 24, 23, 235);
        /// <summary>
        /// The Store.Version that was last drawn; -1 makes the first Tick after Reset redraw.
        /// </summary>
        private static int shownVersion = -1;
        static HUD hud;
        static GameObject leftUp;
        static Transform anchorBelow;
        /// <summary>
        /// Unscaled time of the next timed redraw. Setting it to 0 forces a redraw on the next
        /// Tick, which is how Redraw, ToggleFold and UnpinFromList work.
        /// </summary>
        private static float nextRefresh;
        static RectTransform root, viewport, rows, grip, header;
        static Image background, foldVertical, separator, moveMark, track, thumb;
        static TMP_Text titleLabel, countLabel;
        static OverlayButton foldButton;
        const float CountGap = 10f, CrossSize = 12f, CrossGap = 4f;
        private static Sprite crossSprite;
        /// <summary>
        /// Makes the sprite search run once, even when it finds nothing; Reset leaves it and
        /// crossSprite as they are.
        /// </summary>
        private static bool crossSearched;
        /// <summary>
        /// Set when Tick throws or the HUD group is missing, and then the list stays off; Reset
        /// does not clear it.
        /// </summary>
        private static bool failed;
        private static int labelsShown, countsShown;
        /// <summary>
        /// contentHeight is the full height of all rows, viewHeight the visible part, and scroll
        /// the distance the rows are moved up, kept between 0 and contentHeight - viewHeight.
        /// </summary>
        private static float contentHeight, viewHeight, scroll;
        private static Canvas lifted;

        /// <summary>
        /// 4 while the scroll bar shows, else 0; taken from InnerRight so crosses and counts stay
        /// clear of the bar.
        /// </summary>
        private static float barRoom;

        /// <summary>
        /// The frame reads its saved place from Plugin.PinsPlace and calls Layout back, inside
        /// Safety.Guard, when it needs the panel laid out again.
        /// </summary>
        internal static readonly PanelFrame Frame = new PanelFrame("pin list", () => Plugin.PinsPlace,
            () => Safety.Guard("Almanac pin list", Layout));

        /// <summary>
        /// Order matters: hide and return when not wanted, build on first need, force a draw when
        /// the panel is shown again, then redraw on the timer or on a data change.
        /// </summary>
        internal static void Tick()
        {
            if (failed) return;
            try
            {
                // Hiding keeps the built objects, so showing the panel again needs no rebuild.
                if (!Wanted())
                {
                    if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
                    return;
                }
                // When Create fails, root stays null and the build is tried again on the next
                // Tick, unless Create also set failed.
                if (root == null && !Create()) return;
                // Contents may be stale after being hidden, so showing the panel again draws at
                // once.
                if (!root.gameObject.activeSelf) { root.gameObject.SetActive(true); nextRefresh = 0f; }
                // Either the two-second timer ran out or the pin store changed since the last
                // draw.
                if (Time.unscaledTime >= nextRefresh || shownVersion != Store.Version)
                {
                    nextRefresh = Time.unscaledTime + Refresh;
                    shownVersion = Store.Version;
                    Draw();
                }
            }
            catch (Exception e)
            {
                // Any exception turns the list off for the rest of the session and hides what was
                // built.
                failed = true;
                Kit.Log.LogError($"The Almanac's pin list failed and is off for this session; the rest of the Almanac works. {e}");
                if (root != null) root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The list shows only when enabled, effects are active, the player is in game and at least
        /// one top-level pin exists.
        /// </summary>
        private static bool Wanted()
        {
            if (!Plugin.PinList.Value || !Safety.EffectsActive || !Gates.InGame || !Store.Pins.Exists(p => p.Parent == null)) return false;
            // Another open window hides the list, unless overlay mode treats that window as its
            // own.
            if (LazyWindowsStackController.ActiveWindow != null && !OverlayMode.IsModeWindow(LazyWindowsStackController.ActiveWindow)) return false;
            // A missing energy system counts as awake; otherwise sleeping or moving into or out of
            // sleep hides the list.
            var energy = MainGame.PlayerData?.energySystem;
            return energy is null || !energy.IsSleeping && !energy.IsInTransitionBetweenSleep;
        }

        /// <summary>
        /// Finds the HUD, including an inactive one, and reads its private leftUpGroup and
        /// tutorialListBtn fields through Harmony's Traverse. A missing HUD returns false so Create
        /// is tried again later; a missing group sets failed.
        /// </summary>
        private static bool Create()
        {
            hud ??= UnityEngine.Object.FindFirstObjectByType<HUD>(FindObjectsInactive.Include);
            if (hud == null) return false;
            var t = Traverse.Create(hud);
            leftUp = t.Field("leftUpGroup").GetValue<GameObject>();
            anchorBelow = t.Field("tutorialListBtn").GetValue<LazyButton>()?.transform;
            if (leftUp == null) { Kit.WarnOnce("Almanac.pins.hud", "The HUD's top-left group was not found (game update?): the pin list is off."); failed = true; return false; }

            // The root is anchored and pivoted at its top-left corner inside the HUD group.
            var rootObj = new GameObject("AlmanacPinList", typeof(RectTransform));
            rootObj.transform.SetParent(leftUp.transform, false);
            root = (RectTransform)rootObj.transform;
            root.anchorMin = new Vector2(0f, 1f); root.anchorMax = new Vector2(0f, 1f); root.pivot = new Vector2(0f, 1f);
            background = rootObj.AddComponent<Image>();
            background.raycastTarget = true;
            CopyPlate(background);
            rootObj.AddComponent<PinScroll>();

            // The header is fully transparent but is a raycast target, so presses on it reach the
            // move handle while the root's plate draws behind it.
            header = Almanac.UI.Widgets.Rect(root, "Header");
            var headerPlate = header.gameObject.AddComponent<Image>();
            headerPlate.color = new Color(0, 0, 0, 0); // catches presses, drawn by the parent
            headerPlate.raycastTarget = true;

            moveMark = PanelFrame.MakeMoveMark(header);
            moveMark.color = PanelFrame.MarkIdle;
            header.gameObject.AddComponent<PanelHandle>().Set(Frame, PanelFrame.Gesture.Move, moveMark);

            titleLabel = HubWindowBuilder.Label(header, "Title", "small_font_bold-sub_header_1", alignment: TextAlignmentOptions.MidlineLeft);
            titleLabel.raycastTarget = false;
            countLabel = HubWindowBuilder.Label(header, "Count", "small_font-world_zone-area", alignment: TextAlignmentOptions.MidlineLeft);
            countLabel.raycastTarget = false;
            (foldButton, foldVertical) = QuestOverlay.MakeFoldButton(header, "PinsFold");

            var line = new GameObject("Line", typeof(RectTransform));
            line.transform.SetParent(header, false);
            separator = line.AddComponent<Image>();
            separator.raycastTarget = false;
            separator.color = Line;

            // RectMask2D clips the rows that are scrolled outside the viewport.
            viewport = Almanac.UI.Widgets.Rect(root, "Viewport");
            viewport.gameObject.AddComponent<RectMask2D>();
            rows = MakeRows(viewport);

            // Track and thumb are children of root, not of the viewport, so the mask does not clip
            // them.
            var trackObj = new GameObject("Track", typeof(RectTransform));
            trackObj.transform.SetParent(root, false);
            track = trackObj.AddComponent<Image>();
            track.raycastTarget = false;
            track.color = Track;
            var thumbObj = new GameObject("Thumb", typeof(RectTransform));
            thumbObj.transform.SetParent(root, false);
            thumb = thumbObj.AddComponent<Image>();
            thumb.raycastTarget = false;
            thumb.color = Thumb;

            grip = PanelFrame.MakeGrip(root, Frame);

            // Frame.Canvas falls back to the transform root when no Canvas sits above the group;
            // DefaultTopLeft converts corners into this space.
            Frame.Root = root;

            Frame.Canvas = (RectTransform)(leftUp.GetComponentInParent<Canvas>()?.rootCanvas.transform
                ?? leftUp.transform.root);
            Diag.Log("Almanac pin list created under the HUD's top-left group.");
            return true;
        }

        /// <summary>
        /// Rows are anchored and pivoted top-left at (0, 0), so setting anchoredPosition.y to the
        /// scroll amount moves the content up by that much.
        /// </summary>
        private static RectTransform MakeRows(Transform parent)
        {
            var go = new GameObject("Rows", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = Vector2.zero;
            return r;
        }

        // The game's widget plate - same sprite, colour and pixel scale - found on the world-zone
        // widget; a miss here keeps the mod's own colour.
        private static void CopyPlate(Image target)
        {
            target.color = new Color(0.10f, 0.10f, 0.15f, 0.88f);
            try
            {
                var w = GUIElements.Instance?.WorldZoneWidget;
                // Prefers the widget's child named "Background", then the first Image in its
                // children, inactive ones included.
                var image = w != null
                    ? w.transform.Find("Background")?.GetComponent<Image>() ?? w.GetComponentInChildren<Image>(true)
                    : null;
                if (image != null && image.sprite != null)
                {
                    target.sprite = image.sprite;
                    target.type = image.type;
                    target.color = image.color;
                    target.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier;
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.pins.plate", $"The area plate's background was not found; the pin list uses a plain panel. {e.Message}");
            }
        }

        // The HUD's top-left group, expressed in the HUD canvas: just right of it, just below.
        private static Vector2 DefaultTopLeft()
        {
            if (leftUp == null || Frame.Canvas == null) return new Vector2(4f, 150f);
            var corners = new Vector3[4];
            ((RectTransform)leftUp.transform).GetWorldCorners(corners);
            // Corner 1 of GetWorldCorners is the group's top-left; the panel starts 4 units to its
            // right.
            float x = PanelFrame.HudPoint(Frame.Canvas, corners[1]).x + 4f;
            float y = PanelFrame.HudPoint(Frame.Canvas, corners[1]).y + 146f;
            // When the tutorial button exists, y is replaced by 4 units past the button's
            // bottom-left corner (corner 0); otherwise it is the group's top y plus 146.
            if (anchorBelow is RectTransform anchor)
            {
                anchor.GetWorldCorners(corners);
                y = PanelFrame.HudPoint(Frame.Canvas, corners[0]).y + 4f;
            }
            return new Vector2(x, y);
        }

        /// <summary>
        /// Rebuilds the row content from Store.Pins; a null root or rows does nothing.
        /// </summary>
        private static void Draw()
        {
            if (root == null || rows == null) return;
            var cursor = new RowCursor();
            // These per-draw lists are refilled by Block; the pools are kept.
            countOwner.Clear();
            headerLabels.Clear();
            crossPins.Clear();
            blockBottoms.Clear();
            cursor.Y = 0f;
            // The header count is the number of top-level pins, whatever their child pins are.
            int n = Store.Pins.FindAll(p => p.Parent == null).Count;
            titleLabel.text = Strings.Get("f_pinned");
            countLabel.text = "(" + n.ToString(CultureInfo.CurrentCulture) + ")";

            bool folded = Store.PinsFolded;
            // The vertical stroke of the fold button shows only while folded.
            foldVertical.gameObject.SetActive(folded);
            foldButton.Set("", ToggleFold);

            if (!folded)
            {
                // One stock snapshot is taken per draw and passed to every Block call of that
                // draw.
                var state = new BlockState { Stock = Stock.Take() };
                foreach (var pin in Store.Pins)
                {
                    if (pin.Parent != null) continue;
                    Block(pin, 0f, ref cursor, ref state);
                    // Each top-level pin is followed by its own child pins, indented 10 units; the
                    // inner loop scans the whole list for each parent. Child pins whose parent is
                    // not top-level are never drawn.
                    foreach (var part in Store.Pins)
                        if (part.Parent == pin.Key) Block(part, 10f, ref cursor, ref state);
                }
            }
            // Hides pooled objects past the last index this draw used.
            for (int i = cursor.LabelIndex; i < labels.Count; i++) labels[i].gameObject.SetActive(false);
            for (int i = cursor.IconIndex; i < icons.Count; i++) icons[i].gameObject.SetActive(false);
            for (int i = cursor.CountIndex; i < counts.Count; i++) counts[i].gameObject.SetActive(false);
            labelsShown = cursor.LabelIndex; countsShown = cursor.CountIndex;
            // Removes the 3-unit gap that Block adds after an unready recipe. Example at RowHeight
            // 13: a title plus two ingredient rows end at 40, the gap makes 43, and contentHeight
            // is 40.
            contentHeight = folded ? 0f : Mathf.Max(0f, cursor.Y - 3f);

            Layout();
            DrawVersion++;
        }

        /// <summary>
        /// Flips the stored fold state and forces a redraw on the next Tick.
        /// </summary>
        private static void ToggleFold()
        {
            Store.SetPinsFolded(!Store.PinsFolded);
            nextRefresh = 0f;
        }

        /// <summary>
        /// Works out the panel's height from the screen room below its top, then the visible row
        /// height and scrolling, then the width, and only then places the parts, because they all
        /// read width and InnerRight.
        /// </summary>
        private static void Layout()
        {
            if (root == null || rows == null || viewport == null || header == null) return;
            bool folded = Store.PinsFolded;
            Vector2 topLeft = DefaultTopLeft();
            float headerHeight = HeaderHeight;
            float top = Frame.TopEstimate(topLeft);
            // With a gamepad active, 130 units are kept free at the bottom of the screen;
            // otherwise 4.
            float bottomRoom = LazyInput.IsGamepadActive ? 130f : 4f;
            // Room is never less than the header plus three rows. Example at RowHeight 13: header
            // 21, so at least 60.
            float room = Mathf.Max(headerHeight + RowHeight * 3f, Frame.Screen.y - top - bottomRoom);
            // The panel is at least tall enough for the header, one row, 4 units of padding and
            // the grip; the same sum becomes Frame.MinHeight.
            float height = Mathf.Max(headerHeight + RowHeight + 4f + PanelFrame.GripHeight, Frame.MaxHeight(room));
            Frame.MinHeight = headerHeight + RowHeight + 4f + PanelFrame.GripHeight;
            float rowsRoom = height - headerHeight - 4f - PanelFrame.GripHeight;
            // While the frame is being stretched, the view takes all the room, so the drag is not
            // limited by the content height; otherwise it shrinks to fit the content.
            viewHeight = folded ? 0f : Frame.Stretching ? rowsRoom : Mathf.Min(contentHeight, rowsRoom);
            // The scroll bar appears only when the content is more than half a unit taller than
            // the view.
            bool bar = !folded && contentHeight > viewHeight + 0.5f;
            // Clamps the scroll again, since content or view may have shrunk since the last
            // layout.
            scroll = Mathf.Clamp(scroll, 0f, Mathf.Max(0f, contentHeight - viewHeight));
            // FitWidth sets width and barRoom, which PlaceCrosses and PlaceRows use through
            // InnerRight.
            FitWidth(labelsShown, countsShown, bar);
            PlaceCrosses();
            PlaceRows();

            float row = RowHeight;
            HubWindowBuilder.Place(header, 0f, 0f, width, headerHeight);
            HubWindowBuilder.Place(moveMark.rectTransform, 4f, 4f + (row - MarkSize) / 2f, MarkSize, MarkSize);
            float titleX = 19f;
            // The title is measured so the count label can start 4 units after its right end.
            float titleWidth = Mathf.Ceil(titleLabel.GetPreferredValues(titleLabel.text).x);
            HubWindowBuilder.Place(titleLabel.rectTransform, titleX, -1f, titleWidth + 2f, row + 10f);
            HubWindowBuilder.Place(countLabel.rectTransform, titleX + titleWidth + 4f, -1f,
                Mathf.Max(10f, width - titleX - titleWidth - 4f - ButtonSize - 8f), row + 10f);
            HubWindowBuilder.Place((RectTransform)foldButton.transform, width - 4f - ButtonSize, 4f + (row - ButtonSize) / 2f, ButtonSize, ButtonSize);
            separator.gameObject.SetActive(!folded);
            HubWindowBuilder.Place(separator.rectTransform, 4f, headerHeight - 2f, width - 8f, 1f);

            float innerWidth = width - 8f;
            HubWindowBuilder.Place(viewport, 4f, headerHeight, innerWidth, viewHeight);
            // Rounding the scroll keeps the rows on whole units.
            rows.anchoredPosition = new Vector2(0f, Mathf.Round(scroll));
            rows.sizeDelta = new Vector2(innerWidth, contentHeight);

            track.gameObject.SetActive(bar);
            thumb.gameObject.SetActive(bar);
            if (bar)
            {
                HubWindowBuilder.Place(track.rectTransform, width - 4f - BarWidth + 2f, headerHeight, BarWidth, viewHeight);
                PlaceThumb();
            }

            grip.gameObject.SetActive(!folded);
            // A folded panel is just the header; otherwise it is the header, view, 4 units of
            // padding and the grip.
            float panelHeight = folded ? headerHeight : headerHeight + viewHeight + 4f + PanelFrame.GripHeight;
            HubWindowBuilder.Place(grip, 0f, panelHeight - PanelFrame.GripHeight, width, PanelFrame.GripHeight);
            Frame.Apply(width, panelHeight, topLeft);
        }

        /// <summary>
        /// The thumb's length is proportional to view over content, with a minimum of 8. Example:
        /// view 100 and content 400 give 25; scroll 150 of a possible 300 puts it 37.5 below the
        /// header.
        /// </summary>
        private static void PlaceThumb()
        {
            if (thumb == null || !thumb.gameObject.activeSelf) return;
            float size = Mathf.Max(8f, viewHeight * viewHeight / Mathf.Max(1f, contentHeight));
            float y = HeaderHeight + (viewHeight - size) * (scroll / Mathf.Max(1f, contentHeight - viewHeight));
            HubWindowBuilder.Place(thumb.rectTransform, width - 4f - BarWidth + 2f, y, BarWidth, size);
        }

        /// <summary>
        /// One notch scrolls three rows; positive notches move toward the top.
        /// </summary>
        internal static void Scroll(float notches) => ScrollBy(-notches * RowHeight * 3f);

        internal static void ScrollBy(float units) => SetScroll(scroll + units);

        /// <summary>
        /// True only while the panel is shown and the content overflows, using the same half-unit
        /// margin as Layout.
        /// </summary>
        internal static bool Scrolls => ShownRect != null && contentHeight > viewHeight + 0.5f;

        /// <summary>
        /// Converts the target's top and bottom into downward distances from the top of the rows,
        /// then scrolls just enough to bring it into view with a 2-unit margin. The top edge wins
        /// when both are out of view.
        /// </summary>
        internal static void ScrollToShow(RectTransform target)
        {
            if (rows == null || target == null || !target.IsChildOf(rows) || contentHeight <= viewHeight) return;
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            float top = -rows.InverseTransformPoint(corners[1]).y;
            float bottom = -rows.InverseTransformPoint(corners[0]).y;
            if (top < scroll) { SetScroll(top - 2f); return; }
            if (bottom > scroll + viewHeight) SetScroll(bottom - viewHeight + 2f);
        }

        /// <summary>
        /// Does nothing when the content fits, so scroll stays 0 in that case.
        /// </summary>
        private static void SetScroll(float value)
        {
            if (contentHeight <= viewHeight || rows == null) return;
            scroll = Mathf.Clamp(value, 0f, contentHeight - viewHeight);
            rows.anchoredPosition = new Vector2(0f, Mathf.Round(scroll));
            PlaceThumb();
        }

        /// <summary>
        /// Same checks as Wanted plus failed, but without the window and sleep checks.
        /// </summary>
        internal static bool CanShow() =>
            !failed && Plugin.PinList.Value && Safety.EffectsActive && Gates.InGame && Store.Pins.Exists(p => p.Parent == null);

        internal static void Redraw() => nextRefresh = 0f;

        /// <summary>
        /// Right edge of usable row space: width minus 4 units of padding per side, minus the bar
        /// room.
        /// </summary>
        private static float InnerRight => width - 8f - barRoom;

        /// <summary>
        /// Gives each recipe a row target from its title row to just before its cross, used as a
        /// focus stop in Stops.
        /// </summary>
        static void PlaceRows()
        {
            rowRects.RemoveAll(b => b == null);
            for (int i = 0; i < crossPins.Count; i++)
            {
                while (rowRects.Count <= i) rowRects.Add(Almanac.UI.Widgets.Rect(rows, "PinRow" + rowRects.Count));
                rowRects[i].gameObject.SetActive(true);
                HubWindowBuilder.Place(rowRects[i], -2, crossPins[i].Y - 1f, InnerRight - ButtonSize - 4f + 2f, RowHeight + 2f);
            }
            for (int i = crossPins.Count; i < rowRects.Count; i++) rowRects[i].gameObject.SetActive(false);

            // Shades are put first among the rows' children, so they draw behind labels and icons.
            blockShades.RemoveAll(b => b == null);
            for (int i = 0; i < crossPins.Count && i < blockBottoms.Count; i++)
            {
                while (blockShades.Count <= i)
                {
                    var s = new GameObject("PinBlockShade" + blockShades.Count, typeof(RectTransform));
                    s.transform.SetParent(rows, false);
                    s.transform.SetAsFirstSibling();
                    var plate = s.AddComponent<Image>();
                    plate.raycastTarget = false;
                    plate.color = Almanac.UI.Widgets.FocusShade;
                    blockShades.Add(plate);
                }
                float y = crossPins[i].Y - 1f;
                HubWindowBuilder.Place(blockShades[i].rectTransform, -2, y, InnerRight + 2, blockBottoms[i] - y + 1f);
                blockShades[i].gameObject.SetActive(i == shadedBlock);
            }
            for (int i = crossPins.Count; i < blockShades.Count; i++) blockShades[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows only shade i, and never one past the current recipe count; -1 hides them all.
        /// </summary>
        private static void ShadeBlock(int i)
        {
            shadedBlock = i;
            for (int k = 0; k < blockShades.Count; k++)
                if (blockShades[k] != null) blockShades[k].gameObject.SetActive(k == i && k < crossPins.Count);
        }

        private static float HeaderHeight => RowHeight + 8f;

        internal static void Stops(List<OverlayStop> into)
        {
            if (root == null || !root.gameObject.activeInHierarchy || header == null) return;
            into.Add(new OverlayStop { Key = "h:pins", Target = header, Column = 0, Press = ToggleFold, Frame = Frame,
                Tip = () => HintText.Get(Store.PinsFolded ? "tip_unfold_list" : "tip_fold_list") });
            if (Store.PinsFolded) return;
            for (int i = 0; i < crossPins.Count && i < rowRects.Count && i < crosses.Count; i++)
            {
                var (key, par, _) = crossPins[i];
                // Copies are captured so each closure keeps its own row's key, parent and index.
                string k = key, p = par;
                int block = i;
                into.Add(new OverlayStop { Key = "p:" + key + (par != null ? "@" + par : ""), Target = rowRects[i], Column = 0,
                    Press = () => { OverlayMode.Close(); EntryPoints.Open(Lookup.ForEntry(k), "Pins / Quests"); },
                    Tip = () => HintText.Get("tip_open") });
                into.Add(new OverlayStop { Key = "x:" + key + (par != null ? "@" + par : ""), Target = crosses[i].rectTransform, Column = 0, Side = true,
                    Press = () => UnpinFromList(k, p), Tip = () => CardText.Get("unpin_short"),
                    OnFocus = () => ShadeBlock(block), OnUnfocus = () => ShadeBlock(-1) });
            }
        }

        /// <summary>
        /// A Canvas with overrideSorting on the window's sorting layer draws the list at the given
        /// order. The GraphicRaycaster lets that nested canvas still receive clicks.
        /// </summary>
        internal static void Raise(Canvas window, int order)
        {
            if (root == null) return;
            lifted = root.GetComponent<Canvas>() ?? root.gameObject.AddComponent<Canvas>();
            lifted.overrideSorting = true;
            lifted.sortingLayerID = window.sortingLayerID;
            lifted.sortingOrder = order;
            if (root.GetComponent<GraphicRaycaster>() == null) root.gameObject.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Undoes Raise at once with DestroyImmediate; the raycaster goes first because it requires
        /// the Canvas on the same object.
        /// </summary>
        internal static void Lower()
        {
            ShadeBlock(-1);
            if (root == null) return;
            var ray = root.GetComponent<GraphicRaycaster>();
            if (ray != null) UnityEngine.Object.DestroyImmediate(ray);
            var c = root.GetComponent<Canvas>();
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
            lifted = null;
        }

        /// <summary>
        /// Widens the panel to its widest row, at least 112 units of text room, capped at MaxWidth.
        /// Example: a label at x 24 with text 80 wide and a count column 20 wide needs 24 + 80 + 10
        /// + 20 = 134, so width is 144 without a bar.
        /// </summary>
        private static void FitWidth(int count, int countsShown, bool bar)
        {
            barRoom = bar ? 4 : 0;
            float countWidth = 0f;
            for (int i = 0; i < countsShown; i++) countWidth = Mathf.Max(countWidth, Mathf.Ceil(counts[i].GetPreferredValues(counts[i].text).x));
            var keeps = new HashSet<int>(countOwner);
            float textLimit = 112f;
            for (int i = 0; i < count && i < labels.Count; i++)
            {
                var text = labels[i];
                float far = text.rectTransform.anchoredPosition.x + Mathf.Ceil(text.GetPreferredValues(text.text).x);
                if (headerLabels.Contains(i)) far += ButtonSize + Gap;
                textLimit = Mathf.Max(textLimit, keeps.Contains(i) ? far + CountGap + countWidth : far);
            }
            // The header needs room for the title, the count and the fold button too.
            if (titleLabel != null && countLabel != null)
                textLimit = Mathf.Max(textLimit, 15f + Mathf.Ceil(titleLabel.GetPreferredValues(titleLabel.text).x) + 4f
                    + Mathf.Ceil(countLabel.GetPreferredValues(countLabel.text).x) + 6f + ButtonSize - Gap);
            width = Mathf.Min(MaxWidth, textLimit + 8f + 2f + barRoom);

            // All counts share one right-aligned column that ends at InnerRight; labels with a
            // count stop CountGap before it.
            float countCeiling = InnerRight - countWidth;
            for (int i = 0; i < count && i < labels.Count; i++)
            {
                var r = labels[i].rectTransform;
                float ceiling = keeps.Contains(i) ? countCeiling - CountGap : InnerRight - (headerLabels.Contains(i) ? ButtonSize + Gap : 0f);
                r.sizeDelta = new Vector2(ceiling - r.anchoredPosition.x, r.sizeDelta.y);
            }
            for (int i = 0; i < countsShown; i++)
            {
                var r = counts[i].rectTransform;
                r.anchoredPosition = new Vector2(countCeiling, r.anchoredPosition.y);
                r.sizeDelta = new Vector2(countWidth, r.sizeDelta.y);
            }
        }

        /// <summary>
        /// Count boxes start at x 0; FitWidth moves them into the count column. The box reaches 5
        /// units above and below the row, so middle-aligned text stays centred on it.
        /// </summary>
        private static void Count(int i, string text, string style, float y)
        {
            while (counts.Count <= i)
            {
                var count = HubWindowBuilder.Label(rows, "PinCount" + counts.Count, style, alignment: TextAlignmentOptions.MidlineRight);
                count.raycastTarget = false;
                counts.Add(count);
            }
            var c = counts[i];
            c.gameObject.SetActive(true);
            HubWindowBuilder.SetStyle(c, style);
            c.text = text;
            HubWindowBuilder.Place(c.rectTransform, 0f, y - 5f, 40f, RowHeight + 10f);
        }

        /// <summary>
        /// New lines get the widest width their x allows; FitWidth later trims it to the space left
        /// of the count or cross.
        /// </summary>
        private static void Label(int i, string text, string style, float x, float y)
        {
            while (labels.Count <= i)
            {
                var label = HubWindowBuilder.Label(rows, "PinLine" + labels.Count, style, alignment: TextAlignmentOptions.MidlineLeft);
                label.raycastTarget = false;
                labels.Add(label);
            }
            var lbl = labels[i];
            lbl.gameObject.SetActive(true);
            HubWindowBuilder.SetStyle(lbl, style);
            lbl.text = text;
            HubWindowBuilder.Place(lbl.rectTransform, x, y - 5f, MaxWidth - x - 8f, RowHeight + 10f);
        }

        /// <summary>
        /// Searches all loaded sprites once for the game's close cross by name; new crosses fall
        /// back to a text "x" when it is missing.
        /// </summary>
        private static void PlaceCrosses()
        {
            if (!crossSearched)
            {
                crossSearched = true;
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (s != null && s.name == "btn_i-close_cross-s")
                    {
                        crossSprite = s;
                        break;
                    }
                }
                Diag.Log("Pin list: unpin cross " + (crossSprite != null ? $"from the game's {crossSprite.name} ({crossSprite.rect.size})" : "drawn as text (the game's close cross wasn't found)"));
            }
            crosses.RemoveAll(c => c == null);
            for (int i = 0; i < crossPins.Count; i++)
            {
                while (crosses.Count <= i) crosses.Add(MakeCross(crosses.Count));
                var cross = crosses[i];
                cross.gameObject.SetActive(true);
                cross.GetComponent<PinCross>().Set(crossPins[i].Key, crossPins[i].Parent);
                // Each cross sits at the right edge of the row space, vertically centred in its
                // recipe's title row.
                HubWindowBuilder.Place(cross.rectTransform, InnerRight - ButtonSize, crossPins[i].Y + (RowHeight - ButtonSize) / 2f, ButtonSize, ButtonSize);
            }
            for (int i = crossPins.Count; i < crosses.Count; i++) crosses[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// A 1-unit border comes from the edge-coloured backing showing around a fill inset by 1
        /// unit. The backing is the raycast target and is what gets returned.
        /// </summary>
        private static Image MakeCross(int n)
        {
            var go = new GameObject("PinUnpin" + n, typeof(RectTransform));
            go.transform.SetParent(rows, false); // scrolls with the rows
            var backing = go.AddComponent<Image>();
            backing.raycastTarget = true;
            backing.color = PlateEdge;
            var fillObj = new GameObject("Fill", typeof(RectTransform));
            fillObj.transform.SetParent(go.transform, false);
            var fill = fillObj.AddComponent<Image>();
            fill.raycastTarget = false;
            fill.color = PlateFill;
            var fillRect = (RectTransform)fillObj.transform;
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(1f, 1f); fillRect.offsetMax = new Vector2(-1f, -1f);
            if (crossSprite != null)
            {
                var gx = new GameObject("Cross", typeof(RectTransform));
                gx.transform.SetParent(go.transform, false);
                var img = gx.AddComponent<Image>();
                img.raycastTarget = false;
                img.sprite = crossSprite;
                var xr = (RectTransform)gx.transform;
                xr.anchorMin = xr.anchorMax = xr.pivot = new Vector2(0.5f, 0.5f);
                xr.anchoredPosition = Vector2.zero;
                xr.sizeDelta = new Vector2(10f, 10f);
            }
            else
            {
                var x = HubWindowBuilder.Label(go.transform, "X", "small_font_bold-sub_header_1", alignment: TextAlignmentOptions.Center);
                x.raycastTarget = false;
                x.text = "x";
                x.rectTransform.anchorMin = Vector2.zero;
                x.rectTransform.anchorMax = Vector2.one;
                x.rectTransform.offsetMin = new Vector2(0, -4);
                x.rectTransform.offsetMax = new Vector2(0, 4);
            }
            go.AddComponent<PinCross>().Image = backing;
            return backing;
        }

        /// <summary>
        /// Forces a redraw on the next Tick, so the removed recipe disappears without waiting for
        /// the timer.
        /// </summary>
        internal static void UnpinFromList(string key, string parent)
        {
            Store.Unpin(key, parent);
            Diag.Log($"Pin list: unpinned from the list ({Store.Pins.Count} pins left).");
            nextRefresh = 0f;
        }

        /// <summary>
        /// Colour of the cross border, brighter while hovered.
        /// </summary>
        internal static Color CrossColor(bool hover) => hover ? PlateEdgeHover : PlateEdge;

        /// <summary>
        /// A null sprite hides the icon, but its index is still used up.
        /// </summary>
        private static void Icon(int i, Sprite sprite, float x, float y)
        {
            while (icons.Count <= i)
            {
                var go = new GameObject("PinIcon" + icons.Count, typeof(RectTransform));
                go.transform.SetParent(rows, false);
                var image = go.AddComponent<Image>();
                image.raycastTarget = false;
                image.preserveAspect = true;
                icons.Add(image);
            }
            var icon = icons[i];
            icon.sprite = sprite;
            Almanac.UI.Widgets.Outline(icon, Almanac.UI.Widgets.GameOutline);
            icon.gameObject.SetActive(sprite != null);
            HubWindowBuilder.Place(icon.rectTransform, x, y - 3.5f, 20f, 20f);
        }

        /// <summary>
        /// Destroying root also destroys every pooled child, so the pools are cleared with it; the
        /// next Tick calls Create again.
        /// </summary>
        internal static void Reset()
        {
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            root = null;
            rows = null;
            grip = null;
            viewport = null;
            header = null;
            foldVertical = null;
            separator = null;
            thumb = null;
            track = null;
            moveMark = null;
            countLabel = null;
            titleLabel = null;
            foldButton = null;
            hud = null;
            scroll = 0f;
            Frame.Root = null;
            labels.Clear();
            counts.Clear();
            countOwner.Clear();
            icons.Clear();
            crosses.Clear();
            rowRects.Clear();
            blockBottoms.Clear();
            blockShades.Clear();
            shadedBlock = -1;
            lifted = null;
            shownVersion = -1;
        }

        // One pinned recipe: its title row, then a row per ingredient and, for a missing one,
        // a row per place that holds some elsewhere.
        private static void Block(Pin pin, float x, ref RowCursor cursor, ref BlockState state)
        {
            // Unknown or unnamed recipes are skipped without using any row or index.
            Entry entry = Recipes.Get(pin.Key);
            if (entry == null || entry.Name == null) return;
            // Builds the ingredient tree for the pinned amount against this draw's stock snapshot
            // and the recipe choices.
            List<TreeNode> nodes = Tree.Build(entry, pin.Amount, state.Stock, RecipesView.Choices);
            bool ready = Tree.Complete(nodes);

            Icon(cursor.IconIndex++, entry.Icon(), x - 3f, cursor.Y);
            // Example: an amount of 3 gives "Name x3"; an amount of 1 adds no suffix.
            string title = entry.Name + (pin.Amount > 1 ? " x" + pin.Amount.ToString(CultureInfo.CurrentCulture) : "");
            if (ready) title += "  " + Strings.Get("ready");
            headerLabels.Add(cursor.LabelIndex);
            Label(cursor.LabelIndex++, title, ready ? "tiny_font-regular_text_6" : "small_font_bold-sub_header_1", x + 16f, cursor.Y);
            // This Y is where the recipe's cross, row target and shade begin.
            crossPins.Add((pin.Key, pin.Parent, cursor.Y));
            int block = crossPins.Count - 1;
            // A provisional bottom at the end of the title row, updated once the block's rows are
            // known.
            blockBottoms.Add(cursor.Y + RowHeight);
            cursor.Y += RowHeight + 1f;
            // A ready recipe shows only its title row and adds no trailing gap.
            if (ready)
            {
                blockBottoms[block] = cursor.Y;
                return;
            }

            foreach (var node in nodes)
            {
                // Covered ingredients use the dimmer tiny style and list no other places.
                bool covered = node.Missing <= 0;
                // Group needs show the icon of their first member.
                Icon(cursor.IconIndex++, Names.ItemIcon(node.IsGroup ? Names.FirstMember(Recipes.Members(node.Need)) : node.ItemId), x + 5f, cursor.Y);
                string name = node.IsGroup ? Names.GroupLabel(Recipes.Members(node.Need)) : Names.ItemLabel(node.ItemId) ?? node.ItemId;
                string style = covered ? "tiny_font-regular_text_6" : "small_font-regular_text_1";
                countOwner.Add(cursor.LabelIndex);
                Label(cursor.LabelIndex++, name, style, x + 24f, cursor.Y);
                Count(cursor.CountIndex++, node.Have.ToString(CultureInfo.CurrentCulture) + "/" + node.Needed.ToString(CultureInfo.CurrentCulture), style, cursor.Y);
                cursor.Y += RowHeight;
                if (covered) continue;
                // For a missing ingredient, each place holding some of it gets a further-indented
                // row with its amount.
                foreach (var (place, amount) in state.Stock.Elsewhere(Recipes.Members(node.Need)))
                {
                    countOwner.Add(cursor.LabelIndex);
                    Label(cursor.LabelIndex++, place, "small_font-world_zone-area", x + 32f, cursor.Y);
                    Count(cursor.CountIndex++, "x" + amount.ToString(CultureInfo.CurrentCulture), "small_font-world_zone-area", cursor.Y);
                    cursor.Y += RowHeight;
                }
            }
            // Records the true bottom, then leaves a 3-unit gap before the next recipe.
            blockBottoms[block] = cursor.Y;
            cursor.Y += 3f;
        }

        /// <summary>
        /// Passed by ref through Block so pool indices and Y keep growing across all recipes of one
        /// draw.
        /// </summary>
        private struct RowCursor
        {
            public int IconIndex;
            public float Y;
            public int LabelIndex;
            public int CountIndex;
        }

        /// <summary>
        /// Carries the one stock snapshot shared by all blocks of a draw.
        /// </summary>
        private struct BlockState
        {
            public StockSnapshot Stock;
        }
    }
}
