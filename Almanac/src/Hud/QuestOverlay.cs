/*
 * Shows the player's active quests in a panel under the HUD's top-right group. Tick checks Wanted,
 * builds the panel once with Create, and calls Draw when the panel is marked dirty, when the
 * three-second refresh runs out or when Store.Version changes. Draw takes a quest snapshot,
 * reorders the active quests and fills the content from pooled labels, icons, tiles, chevrons, row
 * backs, click targets and Find buttons; each pool is walked by a cursor from zero, and the
 * entries left over are hidden. Layout then sizes the viewport, scrollbar and grip from the
 * content height and the frame's place, while the scroll helpers move only the content and the
 * thumb. Each draw also rebuilds the gamepad stops that Stops hands out, and Reset drops
 * everything built so the next Tick builds it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Almanac.Data;
using Almanac.UI;
using BepInEx.Configuration;
using BepInEx.Logging;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.Hud
{
    // The active quests on the play screen, without a window to open first.
    //
    // It lives under the game's HUD top-right group, so it hides and reappears with the group.
    // Its size is its own (Width); it starts below the group's active indicators.
    //
    // It stays away while another window is on top of the screen, while the player sleeps,
    // and whenever the game is not in play.
    internal static class QuestOverlay
    {
        /// <summary>
        /// Every horizontal position below is measured from the panel's left edge. Draw and Layout
        /// derive the row width from this value: 215 - 2*4 - 3 - 2 = 202.
        /// </summary>
        private const float Width = 215;
        private const float Pad = 4;
        private const float Indent = 9;
        private const float IconX = 9;
        /// <summary>
        /// The text column of requirement and hint rows is IconX 9 + TileSize 15 + 4 = 28, so text
        /// starts past the icon tile. Constants are resolved at compile time, so TileSize being
        /// declared below does not matter.
        /// </summary>
        private const float TextX = IconX + TileSize + 4;
        private const float TileSize = 15;
        private const float TileMargin = 1;
        private const float BarWidth = 3;  // the scrollbar
        /// <summary>
        /// Seconds of unscaled time between timed redraws. Tick adds this to Time.unscaledTime
        /// after each draw.
        /// </summary>
        private const float Refresh = 3;
        /// <summary>
        /// The number of non-patch hints drawn per step. Those beyond it are only counted, for the
        /// link to the rest.
        /// </summary>
        private const int HintsShown = 3;
        private const float ButtonHeight = 12;
        /// <summary>
        /// Height of every Find button. A button too wide to sit beside its text adds this much
        /// height below the text.
        /// </summary>
        private const float FindHeight = 21;
        private const float WideButton = 0.3f; // a Find this wide goes under its line instead of beside it
        private const float LabelSlack = 10;   // these labels' fonts sit above their boxes
        private const float MarkSize = 11;     // the move gesture's mark

        private static HUD hud;
        private static GameObject rightUp;
        private static RectTransform root;
        private static RectTransform header;
        private static RectTransform viewport;
        private static RectTransform content;
        private static Image track;
        private static Image thumb;
        private static TMPro.TMP_Text titleLabel;
        private static Image moveMark;
        private static RectTransform grip;
        private static TMPro.TMP_Text countLabel;
        private static OverlayButton foldButton;
        private static Image foldVertical;
        private static Image separator;
        private static Widgets widgets;                 // the game's own buttons, when they were found
        private static RectTransform hitLayer;
        private static RectTransform backLayer;
        private static RectTransform tileLayer;
        private static Sprite chevronRight;
        private static Sprite chevronDown;
        /// <summary>
        /// The unscaled time after which Tick redraws. Setting it to zero makes the next Tick draw
        /// at once.
        /// </summary>
        private static float nextRefresh;
        /// <summary>
        /// Set by the fold toggles, Find presses and Redraw, so the next Tick draws without waiting
        /// for the refresh.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// Once set, Tick and CanShow do nothing more. Only an exception inside Tick or a missing
        /// top-right group sets it, and neither Reset nor NewSession clears it.
        /// </summary>
        private static bool failed;

        /// <summary>
        /// Distance in canvas units that the content is shifted up. Layout and SetScroll keep it
        /// between 0 and contentHeight - viewHeight.
        /// </summary>
        private static float scroll;
        /// <summary>
        /// Height of all rows of the last draw, or zero when the panel is folded. Layout and the
        /// scroll methods read it.
        /// </summary>
        private static float contentHeight;
        private static float viewHeight;                // the viewport's own height
        private static double lastSnapshotMs;
        private static readonly Color PlateEdge = new Color32(108, 61, 34, 255);
        private static readonly Color PlateEdgeHover = new Color32(190, 120, 64, 255);
        private static readonly Color PlateFill = new Color32(32, 24, 23, 235);
        private static readonly Color RowHover = new Color32(255, 255, 255, 18);
        private static readonly Color Clear = new Color32(0, 0, 0, 0);
        private static readonly Color Track = new Color32(32, 30, 42, 200);
        private static readonly Color Thumb = new Color32(150, 120, 90, 255);
        private static readonly Color RowBack = new Color(0f, 0f, 0f, 0.14f);
        private static readonly Color IconTile = new Color32(42, 43, 50, 255);
        private static readonly Color Line = new Color32(23, 13, 15, 255);
        private static readonly Color FoldMark = new Color32(240, 150, 60, 255);
        private static readonly Color LinkColor = new Color32(150, 190, 230, 255);
        /// <summary>
        /// Pools reused by index on every draw and grown only when a draw needs more. Tiles use the
        /// icons' index, so tile i always sits under icon i.
        /// </summary>
        private static readonly List<Image> backs = new List<Image>();
        private static readonly List<Image> tiles = new List<Image>();
        private static readonly List<TMPro.TMP_Text> labels = new List<TMPro.TMP_Text>();
        private static readonly List<Image> icons = new List<Image>();
        private static readonly List<Image> chevrons = new List<Image>();
        /// <summary>
        /// Either the game's stone button or a plain plate, as MakeFind chooses. The click handler
        /// is built once and calls whatever Run holds, and PlaceButton replaces Run on every draw.
        /// </summary>
        private sealed class FindButton
        {
            internal Almanac.UI.GameButton Game;   // the game's own stone button, when the window's widgets were found
            internal OverlayButton Plate;          // the plain plate, when they were not
            internal Action Run;

            /// <summary>
            /// When Game is null, MakeFind has always set Plate, so this falls through to the
            /// plate.
            /// </summary>
            internal GameObject Go => Game != null ? Game.Go : Plate.gameObject;
            internal RectTransform Rect => Game != null ? Game.Rect : (RectTransform)Plate.transform;

            internal void SetText(string text)
            {
                if (Game != null) Game.SetText(text);
                else if (Plate?.Label != null) Plate.Label.text = text;
            }

            /// <summary>
            /// A plate measures its label's preferred width plus 8, capped at max. A game button
            /// asks NeededWidth with 40 and 30 around the same cap.
            /// </summary>
            internal float Width(float max)
            {
                return Game == null
                    ? Math.Min(max, Mathf.Ceil(Plate.Label.GetPreferredValues(Plate.Label.text).x) + 8)
                    : Game.NeededWidth(40, max, 30);
            }
        }
        /// <summary>
        /// Find buttons and click targets, pooled by index like the lists above.
        /// </summary>
        private static readonly List<FindButton> buttons = new List<FindButton>();
        private static readonly List<OverlayHit> hits = new List<OverlayHit>();
        /// <summary>
        /// Store.Version at the last draw. Reset puts it back to -1, the value before anything has
        /// been drawn.
        /// </summary>
        private static int shownVersion = -1;

        // The gamepad stops of the last draw.
        private static readonly List<OverlayStop> drawnStops = new List<OverlayStop>();
        /// <summary>
        /// For each quest id, the ids of its active steps joined with '|'. Order compares these
        /// between draws to notice a change.
        /// </summary>
        private static readonly Dictionary<string, string> signatures = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// For each quest id, the counter value at its latest change. A higher value sorts nearer
        /// the top.
        /// </summary>
        private static readonly Dictionary<string, int> moved = new Dictionary<string, int>(StringComparer.Ordinal);
        private static int moveCounter;
        /// <summary>
        /// Stays false until the first Order of a game. This lets the quests present then record
        /// their signatures without counting as moved.
        /// </summary>
        private static bool seeded;

        /// <summary>
        /// The movable, resizable frame. It reads its saved place through Plugin.QuestsPlace and
        /// re-runs Layout, wrapped in Safety.Guard, when it needs the panel laid out again.
        /// </summary>
        internal static readonly PanelFrame Frame = new PanelFrame("quest overview", () => Plugin.QuestsPlace,
            () => Safety.Guard("Almanac quest overview", Layout));
        /// <summary>
        /// Shared buffer for GetWorldCorners. Unity fills it bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        private static readonly Vector3[] screenCorners = new Vector3[4];

        // Japanese, Korean and Chinese text needs a tile's height per row.
        private static float RowHeight
        {
            get
            {
                // The language is read on each call, so a language change applies from the next
                // draw or layout.
                string language = StringTable.CurrentLanguage;
                bool large = language == "ja" || language == "ko" || language.StartsWith("zh", StringComparison.Ordinal);
                return large ? TileSize : 13;
            }
        }

        /// <summary>
        /// Counts completed draws; it is raised only as the last step of Draw.
        /// </summary>
        internal static int DrawVersion { get; private set; }

        /// <summary>
        /// False when the panel was never built and also when the HUD group above it is hidden,
        /// since activeInHierarchy covers the parents.
        /// </summary>
        internal static bool Shown => root != null && root.gameObject.activeInHierarchy;

        /// <summary>
        /// Equal to the head value Draw computes, m + 2 * Pad: 13 + 8 = 21 for most languages.
        /// </summary>
        private static float HeaderHeight => RowHeight + 8;

        // The panel's own rectangle on the screen - nothing to show is nothing to find.
        internal static Rect? ScreenRect
        {
            get
            {
                // Corners 0 and 2 are the bottom-left and top-right, giving the rectangle's
                // minimum and maximum.
                if (!Shown) return null;
                root.GetWorldCorners(screenCorners);
                return Rect.MinMaxRect(screenCorners[0].x, screenCorners[0].y, screenCorners[2].x, screenCorners[2].y);
            }
        }

        /// <summary>
        /// One step of the panel's life: hide it when it is not wanted, build it once, and redraw
        /// when asked. Any exception switches the panel off for the session instead of reaching the
        /// caller.
        /// </summary>
        internal static void Tick()
        {
            if (failed) return;
            try
            {
                if (!Wanted())
                {
                    if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
                    return;
                }
                // Create returns false while no HUD exists yet. The next Tick tries again, unless
                // Create also set failed.
                if (root == null && !Create()) return;
                if (!root.gameObject.activeSelf)
                {
                    // Back from another window, sleep, a scene change: redraw at once, do not wait for the refresh.
                    root.gameObject.SetActive(true);
                    nextRefresh = 0;
                }
                // Any of three reasons redraws: an explicit request, the interval, or a new store
                // version. Example: after a draw at 10.0 s, the next timed draw comes at 13.0 s.
                if (dirty || Time.unscaledTime >= nextRefresh || shownVersion != Store.Version)
                {
                    dirty = false;
                    nextRefresh = Time.unscaledTime + Refresh;
                    shownVersion = Store.Version;
                    Draw();
                }
            }
            catch (Exception e)
            {
                // The quest overview is lost for the session, not the mod: everything else carries on.
                failed = true;
                Kit.Log.LogError("The Almanac's quest overview failed and is off for this session; the rest of the Almanac works. " + e);
                if (root != null) root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// True only while both config options are on, effects are active, the game is in play, no
        /// other window is on top, and the player is neither asleep nor going into or out of sleep.
        /// </summary>
        private static bool Wanted()
        {
            if (!Plugin.QuestOverlay.Value || !Plugin.SectionQuests.Value || !Safety.EffectsActive || !Gates.InGame) return false;
            // Another window on top of the screen: the panel is for the playthrough, not for open menus,
            // except the overlay mode's own window.
            if (LazyWindowsStackController.ActiveWindow != null && !OverlayMode.IsModeWindow(LazyWindowsStackController.ActiveWindow))
                return false;
            // Without player data or an energy system, sleep cannot be checked, so the panel stays
            // wanted.
            EnergySystem energy = MainGame.PlayerData?.energySystem;
            return energy == null || (!energy.IsSleeping && !energy.IsInTransitionBetweenSleep);
        }

        /// <summary>
        /// Builds the whole panel tree once. It returns false, building nothing, when the HUD or
        /// its top-right group is missing. Children are added in drawing order: header, viewport
        /// with content, then track, thumb and grip on top.
        /// </summary>
        private static bool Create()
        {
            // The search runs only while no HUD has been cached; Reset clears the cache.
            if (hud is null) hud = UnityEngine.Object.FindFirstObjectByType<HUD>(FindObjectsInactive.Include);
            if (hud == null) return false;
            // Reads the HUD's private rightUpGroup field by reflection through Harmony's Traverse.
            rightUp = Traverse.Create(hud).Field("rightUpGroup").GetValue<GameObject>();
            if (rightUp == null)
            {
                Kit.WarnOnce("Almanac.overview.hud", "The HUD's top-right group was not found (game update?): the quest overview is off.");
                failed = true;
                return false;
            }
            GameObject holder = new GameObject("AlmanacQuestOverview", typeof(RectTransform));
            holder.transform.SetParent(rightUp.transform, false);
            root = (RectTransform)holder.transform;
            // The game's vertical layout group would otherwise stack this panel with its indicators.
            holder.AddComponent<LayoutElement>().ignoreLayout = true;
            // The roof: the area plate's own background, when it is found.
            Image roof = holder.AddComponent<Image>();
            roof.raycastTarget = true;
            CopyPlate(roof);
            holder.AddComponent<OverlayScroll>();
            try
            {
                // When Widgets.Create throws, widgets stays null and MakeFind falls back to plain
                // plates.
                widgets = Widgets.Create(root);
            }
            catch (Exception e)
            {
                widgets = null;
                Kit.WarnOnce("Almanac.overview.buttons", "The quest overview uses plain buttons (the game's button was not found): " + e.Message);
            }
            header = Widgets.Rect(root, "Header");
            Image head = header.gameObject.AddComponent<Image>();  // the move handle's whole nameplate
            head.color = Clear;
            head.raycastTarget = true;
            moveMark = PanelFrame.MakeMoveMark(header);
            moveMark.color = PanelFrame.MarkIdle;
            // The whole header is the move handle; the mark is only its visual cue and changes
            // with the gesture.
            header.gameObject.AddComponent<PanelHandle>().Set(Frame, PanelFrame.Gesture.Move, moveMark);
            titleLabel = HubWindowBuilder.Label(header, "Title", "small_font_bold-sub_header_1", null, TextAlignmentOptions.MidlineLeft);
            titleLabel.raycastTarget = false;
            countLabel = HubWindowBuilder.Label(header, "Count", "small_font-regular_text_3", null, TextAlignmentOptions.MidlineLeft);
            countLabel.raycastTarget = false;

            var folded = MakeFoldButton(header, "Fold");
            foldButton = folded.Item1;
            foldVertical = folded.Item2;

            // One pixel between the nameplate and the list.
            GameObject seam = new GameObject("Line", typeof(RectTransform));
            seam.transform.SetParent(header, false);
            separator = seam.AddComponent<Image>();
            separator.raycastTarget = false;
            separator.color = Line;

            // The RectMask2D clips the content to the viewport, and Layout and SetScroll shift the
            // content up by scroll.
            viewport = Widgets.Rect(root, "Viewport");
            viewport.gameObject.AddComponent<RectMask2D>();
            content = Widgets.Rect(viewport, "Content");

            // A child of content with zero offset, anchored and pivoted at its top-left, so rows
            // placed inside share the coordinates of content's direct children.
            RectTransform Layer(string name)
            {
                RectTransform layer = Widgets.Rect(content, name);
                layer.pivot = new Vector2(0, 1);
                layer.anchorMin = layer.anchorMax = layer.pivot;
                layer.anchoredPosition = Vector2.zero;
                layer.sizeDelta = Vector2.one;
                return layer;
            }
            // The layers come first in the content, so they sit behind the text.
            hitLayer = Layer("Clicks");
            // A row's own fill, scrolling with the rows.
            backLayer = Layer("Rows");

            // Tiles get their own layer, above the row backs. The icons, made later as direct
            // children of content, draw over their tiles.
            tileLayer = Layer("Tiles");

            // Track and thumb hang from root, not from content, so they stay put while the content
            // scrolls.
            GameObject well = new GameObject("Track", typeof(RectTransform));
            well.transform.SetParent(root, false);
            track = well.AddComponent<Image>();
            track.raycastTarget = false;
            track.color = Track;
            GameObject knob = new GameObject("Thumb", typeof(RectTransform));
            knob.transform.SetParent(root, false);
            thumb = knob.AddComponent<Image>();
            thumb.raycastTarget = false;
            thumb.color = Thumb;

            grip = PanelFrame.MakeGrip(root, Frame);

            Frame.Root = root;
            // The root canvas above the group, or the group's scene root when no canvas is found.
            // PanelFrame converts positions against it.
            Frame.Canvas = (RectTransform)(rightUp.GetComponentInParent<Canvas>()?.rootCanvas.transform ?? rightUp.transform.root);

            MakeChevrons();
            Diag.Log("Almanac quest overview created under the HUD's top-right group.");
            return true;
        }

        // The panel's fill: the area plate's background sprite, type and colour, or a plain dark panel.
        private static void CopyPlate(Image target)
        {
            // This plain colour stays whenever the zone widget, its image or the image's sprite is
            // missing.
            target.color = new Color(0.10f, 0.10f, 0.15f, 0.88f);
            try
            {
                WorldZoneWidget zone = GUIElements.Instance?.WorldZoneWidget;
                // Prefers a child named Background, and otherwise takes any Image of the zone
                // widget, including inactive ones.
                Image source = zone != null ? (zone.transform.Find("Background")?.GetComponent<Image>()
                    ?? zone.GetComponentInChildren<Image>(true)) : null;
                if (source != null && source.sprite != null)
                {
                    target.sprite = source.sprite;
                    target.type = source.type;
                    target.color = source.color;
                    target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.overview.plate", "The area plate's background was not found; the quest overview uses a plain panel. " + e.Message);
            }
        }

        // The two 7x7 arrows of a quest row, drawn once: a filled triangle with a dark rim.
        private static void MakeChevrons()
        {
            // The early return keeps repeated calls from making new textures; Reset leaves both
            // sprites in place.
            if (chevronRight != null && chevronDown != null) return;
            Color32 fill = new Color32(224, 170, 108, 255);
            Color32 line = new Color32(32, 24, 23, 255);
            Sprite Make(bool down)
            {
                // In the down shape, row y=1 spans x 1 to 5, y=2 spans 2 to 4 and y=3 only x=3, a
                // triangle pointing down; y=4 is empty. The right shape is the same with x and y
                // swapped.
                bool In(int x, int y) => down ? y >= 1 && y <= 4 && x >= y && x <= 6 - y : x >= 1 && x <= 4 && y >= x && y <= 6 - x;
                Texture2D texture = new Texture2D(7, 7, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                Color32[] pixels = new Color32[49];
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 7; x++)
                    {
                        bool arrow = In(x, y);
                        // A rim pixel is any pixel outside the arrow with an arrow pixel to its
                        // left, right, above or below. In returns false for coordinates outside 0
                        // to 6, so the edges need no check.
                        bool rim = !arrow && (In(x - 1, y) || In(x + 1, y) || In(x, y - 1) || In(x, y + 1));
                        // SetPixels32 starts from the texture's bottom row, so row y goes to array
                        // row 6 - y, and y counts down from the top as in the shapes above.
                        pixels[(6 - y) * 7 + x] = arrow ? fill : (rim ? line : new Color32(0, 0, 0, 0));
                    }
                texture.SetPixels32(pixels);
                texture.Apply();
                // Pivot at the centre, 100 pixels per unit.
                return Sprite.Create(texture, new Rect(0, 0, 7, 7), new Vector2(0.5f, 0.5f), 100);
            }
            chevronRight = Make(false);
            chevronDown = Make(true);
        }

        // A fold button: a plate with a minus, and a plus bar the caller shows while folded.
        internal static (OverlayButton, Image) MakeFoldButton(Transform parent, string name)
        {
            // Returns the button and its vertical bar. The 6x2 minus always shows; when the caller
            // shows the 2x6 bar, the two cross into a plus.
            var button = MakeButton(parent, name);
            Image Bar(string barName, float w, float h)
            {
                GameObject bar = new GameObject(barName, typeof(RectTransform));
                bar.transform.SetParent(button.transform, false);
                Image image = bar.AddComponent<Image>();
                image.raycastTarget = false;
                image.color = FoldMark;
                RectTransform rect = (RectTransform)bar.transform;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(w, h);
                return image;
            }
            Bar("Minus", 6, 2);                 // minus always; the plus only while folded
            return (button, Bar("Plus", 2, 6));
        }

        // A clickable plate: the border Image is the click target, its stretched child the fill.
        private static OverlayButton MakeButton(Transform parent, string name)
        {
            // The edge Image fills the holder and the fill is inset one unit on every side,
            // leaving a one-unit PlateEdge border. The label stretches over the plate with five
            // extra units above and below.
            GameObject holder = new GameObject("AlmanacOverview" + name, typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            Image edge = holder.AddComponent<Image>();
            edge.raycastTarget = true;
            edge.color = PlateEdge;
            GameObject flat = new GameObject("Fill", typeof(RectTransform));
            flat.transform.SetParent(holder.transform, false);
            Image face = flat.AddComponent<Image>();
            face.raycastTarget = false;
            face.color = PlateFill;
            RectTransform fill = (RectTransform)flat.transform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = new Vector2(1, 1);
            fill.offsetMax = new Vector2(-1, -1);

            TMPro.TMP_Text text = HubWindowBuilder.Label(holder.transform, "Label", "small_font_bold-sub_header_1", null, TextAlignmentOptions.Center);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(0, -5);
            text.rectTransform.offsetMax = new Vector2(0, 5);

            OverlayButton button = holder.AddComponent<OverlayButton>();
            button.Edge = edge;
            button.Label = text;
            return button;
        }

        /// <summary>
        /// Rebuilds the panel's contents. Every placement advances its pool's cursor, so after the
        /// quests are drawn, any entry at or beyond a cursor belongs to nothing and is hidden.
        /// </summary>
        private static void Draw()
        {
            if (root == null || content == null || header == null || viewport == null) return;
            Stopwatch stopwatch = Stopwatch.StartNew();
            QuestSnapshot data = Data.Quests.Take(true);
            lastSnapshotMs = stopwatch.Elapsed.TotalMilliseconds;
            // A locked snapshot hides the panel. The next Tick finds the root inactive, shows it
            // and draws again at once.
            if (data.Locked)
            {
                root.gameObject.SetActive(false);
                return;
            }
            // Only quests in the Active state are listed, and Order moves recently changed ones to
            // the top.
            var active = data.Nodes.FindAll(node => node.State == QuestState.Active);
            Order(active);

            int li = 0;     // the pools' cursors: labels, icons, chevrons,
            int ii = 0, ci = 0, bi = 0, hi = 0, ki = 0;   // buttons, hits and row backs
            // 215 - 8 - 3 - 2 = 202 units of row width, leaving room for the scrollbar.
            float inner = Width - 2 * Pad - BarWidth - 2;
            float y = 0;
            float m = RowHeight;                       // one line
            titleLabel.text = Almanac.UI.QuestsView.SectionTitle();
            // The 11-unit mark is centred on the first row: with RowHeight 13 its top is 4 + (13 -
            // 11) / 2 = 5.
            HubWindowBuilder.Place(moveMark.rectTransform, Pad, Pad + (m - MarkSize) / 2, MarkSize, MarkSize);
            const float titleX = Pad + MarkSize + 4;
            float titleWidth = Mathf.Ceil(titleLabel.GetPreferredValues(titleLabel.text).x);
            // The title box is its measured width plus 2 wide, starts one unit above the row and
            // is LabelSlack taller than it.
            HubWindowBuilder.Place(titleLabel.rectTransform, titleX, -1, titleWidth + 2, m + LabelSlack);
            countLabel.text = HintText.Format("ov_open", active.Count.ToString(CultureInfo.CurrentCulture));
            // The count takes the space left before the fold button, and never less than
            // LabelSlack. Example: titleX is 19; with a 60-wide title the width is 211 - 19 - 60 -
            // 5 - 12 - 4 = 111.
            HubWindowBuilder.Place(countLabel.rectTransform, titleX + titleWidth + 5, -1, Math.Max(LabelSlack, (Width - Pad) - titleX - titleWidth - 5 - ButtonHeight - 4), m + LabelSlack);
            bool folded = Store.OverviewFolded;
            foldVertical.gameObject.SetActive(folded);
            drawnStops.Clear();
            // Flips the stored flag and marks the panel dirty, so the change shows on the next
            // Tick.
            Action fold = () => { Store.SetOverviewFolded(!Store.OverviewFolded); dirty = true; };
            foldButton.Set("", fold);
            // The header is the first gamepad stop, and pressing it folds the list as the button
            // does.
            drawnStops.Add(new OverlayStop
            {
                Key = "h:quests",
                Target = header,
                Column = 1,
                Press = fold,
                Frame = Frame,
                Tip = () => HintText.Get(Store.OverviewFolded ? "tip_unfold_list" : "tip_fold_list"),
            });
            // A 12-unit square, 4 units in from the right edge, centred on the first row.
            HubWindowBuilder.Place((RectTransform)foldButton.transform, Width - ButtonHeight - 4, Pad + (m - ButtonHeight) / 2, ButtonHeight, ButtonHeight);
            // Header height: with RowHeight 13 this is 13 + 8 = 21, the same as HeaderHeight.
            float head = m + 2 * Pad;
            HubWindowBuilder.Place(header, 0, 0, Width, head);
            separator.gameObject.SetActive(!folded);
            HubWindowBuilder.Place(separator.rectTransform, Pad, head - 2, Width - 2 * Pad, 1);

            if (!folded)
            {
                // With no active quests, a single 'none' line still takes one row.
                if (active.Count == 0)
                {
                    Label(li++, HintText.Get("ov_none"), "small_font-regular_text_3", 0, y, inner, wrap: false);
                    y += m;
                }
                foreach (QuestNode node in active)
                {
                    y = DrawQuest(data, node, inner, y, ref li, ref ii, ref ci, ref bi, ref hi, ref ki);
                    // Three units of space follow each quest.
                    y += 3;
                }
            }
            // Whatever the pools hold beyond this draw.
            Hide(labels, li); Hide(icons, ii); Hide(tiles, ii); Hide(chevrons, ci); Hide(backs, ki);
            for (int i = bi; i < buttons.Count; i++) buttons[i].Go.SetActive(false);
            for (int i = hi; i < hits.Count; i++) hits[i].gameObject.SetActive(false);

            // A folded panel has no content height, so Layout collapses the viewport to zero.
            contentHeight = folded ? 0 : y;
            Layout();
            DrawVersion++;
        }

        // The panel's frame, viewport, scrollbar and grip, from the content's height and the frame's place.
        private static void Layout()
        {
            // Works out how tall the viewport may be, clamps scroll, then places header, viewport,
            // content, scrollbar and grip, and hands the outer height to Frame. Frame also runs it
            // when the panel is moved or resized.
            if (root == null || content == null || header == null || viewport == null) return;
            bool folded = Store.OverviewFolded;
            float ch = RowHeight, head = HeaderHeight, pad = Pad, inner = Width - 2 * pad - BarWidth - 2;
            Vector2 topLeft = DefaultTopLeft();
            float top = Frame.TopEstimate(topLeft);
            // The room from the frame's estimated top down to the screen's bottom less Pad, but
            // never less than the header plus four rows.
            float fit = Mathf.Max(head + ch * 4, Frame.Screen.y - top - pad);
            float markSize = MarkSize;
            // The smallest frame is the header, one row and the bottom strip of the mark's height.
            Frame.MinHeight = head + ch + markSize;
            // The frame's maximum, given the half-screen default and raised to at least MinHeight,
            // then capped by the room on screen. Example: with a maximum of 540 and a fit of 876,
            // the ceiling is 540.
            float ceiling = Mathf.Min(fit, Mathf.Max(Frame.MinHeight, Frame.MaxHeight(DefaultMaxHeight())));
            // What is left for rows after the header and the bottom strip, but at least one row.
            // Continuing the example: 540 - 21 - 11 = 508.
            float wanted = Mathf.Max(ch, ceiling - head - markSize);          // one row is always worth the space
            // While the frame is being stretched, the viewport takes all the height it may have;
            // otherwise it shrinks to shorter content.
            viewHeight = folded ? 0 : Frame.Stretching ? wanted : Mathf.Min(contentHeight, wanted);
            // Content or view may have shrunk since the last scroll, so scroll is clamped again
            // here.
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, contentHeight - viewHeight));

            HubWindowBuilder.Place(header, 0, 0, Width, head);
            HubWindowBuilder.Place(viewport, Pad, head, inner, viewHeight);
            HubWindowBuilder.Place(content, 0, -scroll, inner, contentHeight);

            // Half a unit of slack keeps rounding from showing a scrollbar for content that just
            // fits.
            bool scrolls = !folded && contentHeight > viewHeight + 0.5f;
            track.gameObject.SetActive(scrolls);
            thumb.gameObject.SetActive(scrolls);
            if (scrolls)
            {
                const float railX = Width - Pad - BarWidth;
                HubWindowBuilder.Place(track.rectTransform, railX, head, BarWidth, viewHeight);
                // Proportional height, at least eight pixels.
                float barHeight = Mathf.Max(8, viewHeight * viewHeight / contentHeight);
                // The thumb's top runs from head to head + viewHeight - barHeight as scroll goes
                // from 0 to its maximum. Max(1, ...) keeps the divisor positive.
                float barY = head + (viewHeight - barHeight) * (scroll / Mathf.Max(1, contentHeight - viewHeight));
                HubWindowBuilder.Place(thumb.rectTransform, railX, barY, BarWidth, barHeight);
            }
            // Outer height: just the header when folded; otherwise header, viewport and the strip
            // that holds the grip.
            float bottom = folded ? head : head + viewHeight + markSize;
            grip.gameObject.SetActive(!folded);
            // The grip spans the whole bottom edge.
            HubWindowBuilder.Place(grip, 0, bottom - PanelFrame.GripHeight, Width, PanelFrame.GripHeight);
            // Frame gets the width, the outer height and the default top-left, and works out the
            // panel's final place from them.
            Frame.Apply(Width, bottom, topLeft);
        }

        /// <summary>
        /// Draws one quest from y and returns the y below it. The cursors come by ref, so each pool
        /// continues where the previous quest stopped. A folded quest shows its title and first
        /// objective; an open one shows each active step with its Find, requirements and hints, and
        /// maybe a link to the hints left out.
        /// </summary>
        private static float DrawQuest(QuestSnapshot snap, QuestNode node, float inner, float y,
            ref int li, ref int ii, ref int ci, ref int bi, ref int hi, ref int ki)
        {
            float ch = RowHeight;
            bool open = Store.OverviewOpen.Contains(node.Id);
            // Every active step, in the quest's own order.
            List<QuestStep> steps = new List<QuestStep>();
            foreach (QuestStep nodeStep in node.Entries())
                if (nodeStep.State == QuestState.Active) steps.Add(nodeStep);
            // Falling back to node.Main means steps[0] below always exists.
            if (steps.Count == 0) steps.Add(node.Main);    // a quest with nothing active still gets a row to show
            // When any active step is ready, a 'ready' label sits at the row's right end and the
            // title is shortened to make room.
            bool ready = steps.Exists(s => s.Ready);

            // The whole title row folds and opens the quest; the chevron shows which.
            string id = node.Id;
            Action toggle = () =>
            {
                Store.SetOverviewOpen(id, !Store.OverviewOpen.Contains(id));
                dirty = true;
            };
            // The click target spans the full row width, one unit beyond the row above and below.
            OverlayHit click = Hit(hi++, 0, y - 1, inner, ch + 2, toggle);
            drawnStops.Add(new OverlayStop
            {
                Key = "q:" + id,
                Target = (RectTransform)click.transform,
                Column = 1,
                Press = toggle,
                Tip = () => HintText.Get(Store.OverviewOpen.Contains(id) ? "tip_fold" : "tip_unfold"),
            });
            // The 7-unit arrow at x 1 is centred on the row: with RowHeight 13 it sits 3 units
            // below the row's top.
            Chevron(ci++, open, 1f, y + (ch - 7f) / 2);
            float endWidth = 0;
            if (ready)
            {
                TMPro.TMP_Text endLabel = Label(li++, Strings.Get("ready"), "tiny_font-regular_text_6", 0,
                    y, inner, wrap: false);
                endWidth = Mathf.Ceil(endLabel.GetPreferredValues(endLabel.text).x);
                // Right-aligned at inner - endWidth and lifted 5 units, as for the other labels
                // whose font sits above the box.
                HubWindowBuilder.Place(endLabel.rectTransform, inner - endWidth, y - 5, endWidth, ch + LabelSlack);
            }
            // An open quest's title uses a different header style. Beside a ready label, the title
            // ends 4 units before it.
            Label(li++, node.Title, open ? "small_font_bold-sub_header_2" : "small_font_bold-sub_header_1", Indent, y,
                inner - Indent - (ready ? endWidth + 4 : 0), wrap: false);
            y += ch + 1;

            if (!open)
            {
                string objective = steps[0].Task;
                if (objective.Length > 0)
                {
                    // A folded quest shows its first objective on one line.
                    Label(li++, SearchText.Plain(objective), "small_font-regular_text_3", Indent, y, inner - Indent, wrap: false);
                    y += ch;
                }
                return y;
            }
            Almanac.Data.QuestTarget primary = null;
            // A failed target lookup only warns, and the quest is drawn without its objective's
            // Find.
            try { primary = Data.Quests.FindTarget(node, null); }
            catch (Exception findError) { Kit.WarnOnce("Almanac.overview.find", "A quest's Find could not be worked out on the quest overview: " + findError.Message); }
            // The target that already has a Find on the objective, so a hint with the same target
            // gets none.
            SGuid marked = null;
            // Hints beyond the shown ones are counted; one press opens the rest.
            int more = 0;
            for (int s = 0; s < steps.Count; s++)
            {
                QuestStep stepRow = steps[s];
                // Step titles show only when the quest has several active steps and the title is
                // non-empty and differs from the quest's.
                if (steps.Count > 1 && stepRow.Title.Length > 0 && stepRow.Title != node.Title)
                {
                    Label(li++, stepRow.Title, "small_font_bold-sub_header_1", Indent, y, inner - Indent, wrap: false);
                    y += ch;
                }
                // Find, beside the first step's objective.
                QuestTargetAction action = s == 0 && primary != null && Almanac.UI.QuestsView.TargetButton != null
                    ? Safe(() => Almanac.UI.QuestsView.TargetButton(primary.Uid, primary.Label)) : null;
                float buttonWidth = 0;
                // action is non-null only for the first step, when a target was found and the view
                // offers a TargetButton factory. Safe turns a throwing factory into null.
                if (action != null) { marked = primary.Uid; buttonWidth = PlaceButton(bi++, action, inner, y); }
                // Example: with inner 202, any button wider than 60.6 units drops to its own line
                // below the objective.
                bool buttonWide = buttonWidth > inner * WideButton;     // too wide to sit beside the objective
                if (stepRow.Task.Length > 0)
                {
                    // The objective wraps in the width left of a button beside it, less a 4-unit
                    // gap.
                    float textHeight = Wrapped(li++, stepRow.Task, "small_font-regular_text_1", Indent, y,
                        inner - Indent - (buttonWidth > 0 && !buttonWide ? buttonWidth + 4 : 0));
                    // buttons[bi - 1] is the button PlaceButton just filled, because bi was
                    // advanced when it was placed.
                    if (buttonWidth > 0 && !buttonWide) Centre(buttons[bi - 1], inner - buttonWidth, y, textHeight);
                    y += textHeight;
                }
                else if (buttonWidth > 0 && !buttonWide) y += ch;       // a bare condition, the button beside it
                if (buttonWide) { Move(buttons[bi - 1], inner - buttonWidth, y); y += FindHeight + 1; }
                foreach (Requirement requirement in stepRow.Reqs)
                {
                    // Talk requirements get no row.
                    if (requirement.Kind == ReqKind.Talk) { continue; }
                    // The icon is the requirement's own sprite, or else a font sprite for its
                    // IconText. When neither exists but IconText is non-empty, an empty tile
                    // carries that text centred on it.
                    Sprite fontIcon = requirement.Icon == null ? Names.FontSprite(requirement.IconText)
                        : null;
                    bool rareTile = requirement.Icon == null && fontIcon == null && !string.IsNullOrEmpty(requirement.IconText);
                    // IconX - 3 = 6, and Icon adds 2 * TileMargin, so the tile's left edge is at
                    // 8.
                    Icon(ii++, requirement.Icon ?? fontIcon, IconX - 3, y, rareTile);
                    if (rareTile)
                    {
                        TMPro.TMP_Text rareLabel = Label(li++, requirement.IconText, "small_font-regular_text_1", 0, y, TileSize, wrap: false);
                        rareLabel.alignment = TextAlignmentOptions.Center;
                        HubWindowBuilder.Place(rareLabel.rectTransform, IconX - 1, y - 5, TileSize, ch + LabelSlack);
                    }
                    string style = requirement.Covered ? "tiny_font-regular_text_6" : "small_font-regular_text_1";
                    // A requirement that is not covered shows its count in the not-enough style.
                    TMPro.TMP_Text number = Label(li++, requirement.CountText,
                        requirement.Covered ? "tiny_font-regular_text_6" : "small_font-regular_text_not_enough", 0, y, inner, wrap: false);
                    float numberWidth = Mathf.Ceil(number.GetPreferredValues(number.text).x);
                    number.alignment = TextAlignmentOptions.MidlineRight;
                    HubWindowBuilder.Place(number.rectTransform, inner - numberWidth, y - 5, numberWidth, ch + LabelSlack);
                    float textLeft = TextX;                             // the icon's width, so its line is indented
                    // IconText is put before the label only when no sprite, font sprite or tile
                    // already showed it. The label ends 6 units before the count.
                    Label(li++, (requirement.Icon == null && fontIcon == null && !rareTile ? requirement.IconText ?? "" : "") + requirement.Label, style, textLeft, y,
                        inner - textLeft - numberWidth - 6, wrap: false);
                    // Each requirement takes one row plus three units.
                    y += ch + 3;
                }

                List<HintLine> hints = Data.QuestHints.For(stepRow, node, snap, Plugin.QuestHints.Value);
                // Counts the non-patch hints drawn for this step: with five plain hints, three are
                // drawn and more grows by two. more itself adds up over all steps of the quest.
                int shownHints = 0;
                foreach (HintLine hint in hints)
                {
                    // A patched line is always shown.
                    if (hint.Kind != HintKind.Patch && shownHints >= HintsShown) { more++; continue; }
                    if (hint.Kind != HintKind.Patch) shownHints++;
                    // A line with a subject gets a Find, unless the objective's Find already marks that subject.
                    QuestTargetAction hintAction = null;
                    SGuid target = hint.Target?.UniqueId;
                    // A hint gets a Find only when it has a target, the view offers a HintTarget
                    // factory, and the target is not the one the objective already marks.
                    if (target != null && Almanac.UI.QuestsView.HintTarget != null
                        && (marked == null || !target.Equals(marked)))
                    {
                        // Without a target label, the button text is the hint's plain text
                        // shortened by SearchText.Short to 40.
                        string label = hint.TargetLabel.Length > 0
                            ? hint.TargetLabel
                            : Almanac.UI.SearchText.Short(Almanac.UI.SearchText.Plain(hint.Text), 40);
                        hintAction = Safe(() => Almanac.UI.QuestsView.HintTarget(target, label));
                    }
                    float top = y;
                    // The button is placed before the text, so the text's width can leave room for
                    // it.
                    float hintButton = hintAction != null ? PlaceButton(bi++, hintAction, inner, y) : 0;
                    bool hintWide = hintButton > inner * WideButton;
                    Icon(ii++, hint.Icon, IconX - 3, y);
                    // Hint text starts at TextX (28), past the icon tile; patched hints use the
                    // not-enough style.
                    float height = Wrapped(li++, hint.Text,
                        hint.Kind == HintKind.Patch ? "small_font-regular_text_not_enough" : "small_font-regular_text_1",
                        TextX, y, inner - TextX - (hintButton > 0 && !hintWide ? hintButton + 4 : 0));
                    if (hintButton > 0 && !hintWide) Centre(buttons[bi - 1], inner - hintButton, y, height);
                    y += height;
                    // A wide button goes below the wrapped text and adds FindHeight to the row.
                    if (hintWide) { Move(buttons[bi - 1], inner - hintButton, y); y += FindHeight; }
                    // The back runs from x 5 to the right edge, from one unit above the row's top
                    // to one below its end, so it also covers a wide button.
                    Back(ki++, Indent - 4, top - 1, inner - (Indent - 4), y - top + 2);
                    y += 3;
                }
            }
            if (more > 0)
            {
                // The hints beyond the shown ones: a link that opens the quest in the Almanac.
                string target = Data.Lookup.ForSection("quests", "quest:" + node.Id);
                // The link target is looked up on each draw; the press closes overlay mode before
                // opening the quest's entry.
                TMPro.TMP_Text moreLabel = Label(li++,
                    HintText.Format("ov_more", more.ToString(CultureInfo.CurrentCulture)), "small_font-regular_text_3", Indent, y,
                    inner - Indent, wrap: false);
                moreLabel.color = LinkColor;
                // The click area is the label's measured width plus 2, never past the content's
                // right edge.
                float moreWidth = Math.Min(inner - Indent,
                    Mathf.Ceil(moreLabel.GetPreferredValues(moreLabel.text).x) + 2);
                Action openMore = () => { OverlayMode.Close(); Almanac.Patches.EntryPoints.Open(target, "quest overview"); };
                OverlayHit link = Hit(hi++, Indent, y - 1, moreWidth, ch + 2, openMore);
                // Reusing a pooled hit through Hit renames it back to Click plus its index.
                link.name = "AlmanacOverviewMore_" + id;
                drawnStops.Add(new OverlayStop
                {
                    Key = "m:" + id,
                    Target = (RectTransform)link.transform,
                    Column = 1,
                    Press = openMore,
                    Tip = () => HintText.Get("tip_open"),
                });
                y += ch;
            }
            return y;
        }

        /// <summary>
        /// Turns any exception from a factory into a one-time warning and null, so a failing Find
        /// leaves its line without a button.
        /// </summary>
        private static T Safe<T>(Func<T> f) where T : class
        {
            try { return f(); }
            catch (Exception e) { Kit.WarnOnce("Almanac.overview.action", "A Find button of the quest overview could not be made: " + e.Message); return null; }
        }

        // A Find button's place and content.
        private static float PlaceButton(int i, QuestTargetAction action, float inner, float y)
        {
            while (buttons.Count <= i) buttons.Add(MakeFind(buttons.Count));
            // The pool has just been grown to hold index i. The button's Run is pointed at this
            // action, the button is placed right-aligned on the row and a gamepad stop is
            // recorded. Callers narrow their text by the returned width.
            FindButton button = buttons[i];
            button.Go.SetActive(true);
            button.SetText(action.Label);
            button.Run = () =>
            {
                // A false result from Press is logged as the hub having closed; either way the
                // panel is redrawn.
                bool open = action.Press();
                Diag.Log($"Quest overview: {action.Label} pressed" + (open ? "" : " (the hub closed)") + ".");
                dirty = true;
            };
            // Three fifths of the width at most, so the text beside it still has room.
            float buttonWidth = button.Width(Mathf.Floor(inner * 0.6f));
            // Centred on the first row: with RowHeight 13 the button starts (13 - 21) / 2 = -4,
            // four units above the row.
            HubWindowBuilder.Place(button.Rect, inner - buttonWidth, y + (RowHeight - FindHeight) / 2, buttonWidth, FindHeight);
            // The stop calls through button.Run, so a later draw that reassigns Run changes what
            // this stop does too.
            Action run = () => button.Run?.Invoke();
            drawnStops.Add(new OverlayStop
            {
                Key = "f:" + i,
                Target = button.Rect,
                Column = 1,
                Press = run,
                Tip = () => action.Label,
            });
            return buttonWidth;
        }

        // The game's stone button when its widgets were found, a plain plate otherwise.
        private static FindButton MakeFind(int n)
        {
            // Both kinds are children of content, so they scroll with the rows, and their click
            // handlers call whatever Run holds when they are clicked.
            FindButton button = new FindButton();
            Almanac.UI.GameButton game = widgets?.Button(content, "OverviewFind" + n, "", () => button.Run?.Invoke());
            if (game != null)
            {
                // A button on a pane that scrolls is never one the gamepad can land on.
                foreach (GamepadNavigationItem navigation in game.Go.GetComponentsInChildren<GamepadNavigationItem>(true))
                    navigation.enabled = false;
                button.Game = game;
                return button;
            }
            OverlayButton plate = MakeButton(content, "Find" + n);
            plate.Set("", () => button.Run?.Invoke());
            button.Plate = plate;
            return button;
        }

        // A wide button, on its own line under the text.
        private static void Move(FindButton button, float x, float y)
        {
            // Keeps the width PlaceButton set and puts the button one unit below y.
            HubWindowBuilder.Place(button.Rect, x, y + 1, button.Rect.sizeDelta.x, FindHeight);
        }

        // A button centred on the height of the text beside it.
        private static void Centre(FindButton button, float x, float top, float height)
        {
            // Example: text 26 units high puts the button's top at top + (26 - 21) / 2 = top +
            // 2.5.
            HubWindowBuilder.Place(button.Rect, x, top + (height - FindHeight) / 2, button.Rect.sizeDelta.x, FindHeight);
        }

        // A hint row's own fill.
        private static void Back(int i, float x, float y, float w, float h)
        {
            // Row backs live in backLayer, so they draw behind the text and tiles of the same row.
            while (backs.Count <= i)
            {
                GameObject holder = new GameObject("Row" + backs.Count, typeof(RectTransform));
                holder.transform.SetParent(backLayer, false);
                Image image = holder.AddComponent<Image>();
                image.raycastTarget = false;
                image.color = RowBack;
                backs.Add(image);
            }
            Image rect = backs[i];
            rect.gameObject.SetActive(true);
            HubWindowBuilder.Place(rect.rectTransform, x, y, w, h);
        }

        // A wrapped line, drawn in whole rows.
        private static float Wrapped(int i, string text, string style, float x, float y, float width)
        {
            TMPro.TMP_Text label = Label(i, text, style, x, y, width, wrap: true);
            // Preferred height for the given width with no height limit, and at least one row.
            float needed = Mathf.Max(RowHeight, Mathf.Ceil(label.GetPreferredValues(text, width, 0).y));
            // Example: 30 units needed with RowHeight 13 gives 30 / 13 = 2.3, rounded to 2 rows,
            // so 26 units. At least one row is always taken.
            float height = Mathf.Max(1, Mathf.RoundToInt(needed / RowHeight)) * RowHeight;
            HubWindowBuilder.Place(label.rectTransform, x, y, width, height);
            return height;
        }

        /// <summary>
        /// Takes label i from the pool, growing it when needed, and sets style, alignment, wrapping
        /// and overflow on every call. A pooled label may wrap in one draw and be single-line in
        /// the next. Single-line labels end in an ellipsis when too long.
        /// </summary>
        private static TMPro.TMP_Text Label(int i, string text, string style, float x, float y, float width, bool wrap)
        {
            while (labels.Count <= i)
            {
                TMPro.TMP_Text label = HubWindowBuilder.Label(content, "Line" + labels.Count, style, null, TextAlignmentOptions.MidlineLeft);
                label.raycastTarget = false;
                labels.Add(label);
            }
            TMPro.TMP_Text row = labels[i];
            row.gameObject.SetActive(true);
            HubWindowBuilder.SetStyle(row, style);
            row.alignment = wrap
                ? TextAlignmentOptions.TopLeft
                : TextAlignmentOptions.MidlineLeft;
            row.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            row.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            row.text = text;
            HubWindowBuilder.Place(row.rectTransform, x, y - 5, Math.Max(LabelSlack, width), RowHeight + LabelSlack);  // the row's font sits above its box
            return row;
        }

        // An objective's or a hint's icon on its tile; a tile alone where only a text glyph stands for it.
        private static void Icon(int i, Sprite sprite, float x, float y, bool tileOnly = false)
        {
            // Grows icons and tiles together, so index i always has both.
            while (icons.Count <= i)
            {
                GameObject holder = new GameObject("Icon" + icons.Count, typeof(RectTransform));
                holder.transform.SetParent(content, false);
                Image image = holder.AddComponent<Image>();
                image.raycastTarget = false;
                image.preserveAspect = true;
                icons.Add(image);
            }
            while (tiles.Count <= i)
            {
                GameObject holder = new GameObject("Tile" + tiles.Count, typeof(RectTransform));
                holder.transform.SetParent(tileLayer, false);
                Image image = holder.AddComponent<Image>();
                image.raycastTarget = false;
                image.color = IconTile;
                tiles.Add(image);
            }
            Image icon = icons[i];
            icon.sprite = sprite;
            Widgets.Outline(icon, Widgets.GameOutline);
            icon.gameObject.SetActive(sprite != null);
            Image tile = tiles[i];
            // The tile shows for any sprite, and for a tile-only glyph; the icon shows only for a
            // sprite.
            tile.gameObject.SetActive(sprite != null || tileOnly);
            // The tile starts 2 units right of x and one unit above the row.
            HubWindowBuilder.Place(tile.rectTransform, x + 2 * TileMargin, y - 1, TileSize, TileSize);
            Widgets.FillBox(icon, x + 2 * TileMargin, y - 1, TileSize, 1);
        }

        // A quest row's arrow: down when open, right when folded.
        private static void Chevron(int i, bool open, float x, float y)
        {
            // The arrow sprites come from MakeChevrons, which Create runs before any draw.
            while (chevrons.Count <= i)
            {
                GameObject holder = new GameObject("Arrow" + chevrons.Count, typeof(RectTransform));
                holder.transform.SetParent(content, false);
                Image image = holder.AddComponent<Image>();
                image.raycastTarget = false;
                chevrons.Add(image);
            }
            Image mark = chevrons[i];
            mark.gameObject.SetActive(true);
            mark.sprite = open ? chevronDown : chevronRight;
            HubWindowBuilder.Place(mark.rectTransform, x, y, 7, 7);
        }

        // A click target over a row or a word.
        private static OverlayHit Hit(int i, float x, float y, float w, float h, Action click)
        {
            // Each target is a clear Image that still receives raycasts, so the row is clickable
            // without being visible.
            while (hits.Count <= i)
            {
                GameObject holder = new GameObject("Click" + hits.Count, typeof(RectTransform));
                holder.transform.SetParent(hitLayer, false);
                Image back = holder.AddComponent<Image>();
                back.raycastTarget = true;
                back.color = Clear;
                OverlayHit hit = holder.AddComponent<OverlayHit>();
                hit.Back = back;
                hits.Add(hit);
            }
            OverlayHit target = hits[i];
            target.name = "Click" + i;
            target.gameObject.SetActive(true);
            // The click action is replaced on every reuse, so a target always runs the action of
            // the row it now covers.
            target.Click = click;
            HubWindowBuilder.Place((RectTransform)target.transform, x, y, w, h);
            return target;
        }

        /// <summary>
        /// Hides entries from index from to the end; null entries are skipped.
        /// </summary>
        private static void Hide<T>(List<T> list, int from) where T : Component
        {
            for (int i = from; i < list.Count; i++)
                if (list[i] != null) list[i].gameObject.SetActive(false);
        }

        // A quest moves to the top when its set of active steps changes after this game's first draw.
        private static void Order(List<QuestNode> nodes)
        {
            // Sorts quests by their latest change, newest first; quests that have not changed keep
            // the game's order. On a game's first draw, every quest records its signature without
            // counting as moved.
            foreach (QuestNode node in nodes)
            {
                var parts = new List<string>();
                foreach (QuestStep step in node.Entries())
                    if (step.State == QuestState.Active) parts.Add(step.Id);
                string signature = string.Join("|", parts);
                if (!signatures.TryGetValue(node.Id, out string was) || was != signature)
                {
                    signatures[node.Id] = signature;
                    // Example: A and B are first seen together; later A's steps change, then B's.
                    // A gets 1 and B gets 2, so B is listed above A.
                    if (seeded) moved[node.Id] = ++moveCounter;
                }
            }
            seeded = true;
            nodes.Sort((a, b) =>
            {
                // Ties, including two quests never moved at 0, compare b.Order with a.Order, a
                // descending order.
                int left = moved.TryGetValue(a.Id, out int at) ? at : 0;
                int right = moved.TryGetValue(b.Id, out int bt) ? bt : 0;
                // If nothing has moved, keep the game's own order.
                return left == right ? b.Order.CompareTo(a.Order) : right.CompareTo(left);
            });
        }

        private static float DefaultMaxHeight()
        {
            return Mathf.Round(Frame.Screen.y * 0.5f);                             // half the screen
        }

        // Right-aligned with the HUD's top-right group, below its active indicators.
        private static Vector2 DefaultTopLeft()
        {
            // Without the group or the canvas, the panel goes to the screen's right edge less
            // Width and Pad, 40 units down.
            if (rightUp == null || Frame.Canvas == null)
                return new Vector2(Frame.Screen.x - Width - Pad, 40);

            RectTransform column = (RectTransform)rightUp.transform;
            Vector3[] corners = new Vector3[4];
            column.GetWorldCorners(corners);
            // Corner 2 is the group's top-right, giving the right edge; corner 1, its top-left,
            // gives the starting top.
            float right = PanelFrame.HudPoint(Frame.Canvas, corners[2]).x - Pad;
            float above = PanelFrame.HudPoint(Frame.Canvas, corners[1]).y + Pad;
            // Every other active child raises above to its bottom edge plus Pad, in HudPoint's
            // coordinates, so the panel starts below the lowest indicator.
            foreach (Transform child in column)
            {
                // root is set whenever this runs, because Layout returns early without it.
                if (child == root.transform || !child.gameObject.activeInHierarchy) continue;
                if (!(child is RectTransform indicator)) continue;
                indicator.GetWorldCorners(corners);
                above = Mathf.Max(above, PanelFrame.HudPoint(Frame.Canvas, corners[0]).y + Pad);
            }
            return new Vector2(right - Width, above);
        }

        /// <summary>
        /// One notch is three rows. Positive notches subtract, moving toward the top: with
        /// RowHeight 13, one notch is -39 units.
        /// </summary>
        internal static void Scroll(float notches) => ScrollBy(-notches * RowHeight * 3);

        internal static void ScrollBy(float units) => SetScroll(scroll + units);

        /// <summary>
        /// The same half-unit test as the scrollbar in Layout, and false whenever the panel is not
        /// shown.
        /// </summary>
        internal static bool Scrolls => Shown && contentHeight > viewHeight + 0.5f;

        // Scrolls just far enough to show a row of the content.
        internal static void ScrollToShow(RectTransform target)
        {
            // Targets outside the content, and content that fits its view, need no scrolling.
            if (content == null || target == null || !target.IsChildOf(content) || contentHeight <= viewHeight) return;
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // Negating the content-space y turns it into a downward distance comparable with
            // scroll.
            float top = -content.InverseTransformPoint(corners[1]).y;
            float bottom = -content.InverseTransformPoint(corners[0]).y;
            if (top < scroll) SetScroll(top - 2); else if (bottom > scroll + viewHeight) SetScroll(bottom - viewHeight + 2);
        }

        private static void SetScroll(float value)
        {
            // Nothing scrolls when the content fits its view.
            if (contentHeight <= viewHeight || content == null) return;
            scroll = Mathf.Clamp(value, 0, contentHeight - viewHeight);
            // Only the content and thumb move; Layout is not run again.
            HubWindowBuilder.Place(content, 0, -scroll, content.rect.width, contentHeight);
            if (thumb != null && thumb.gameObject.activeSelf)
            {
                // Recomputes the header height as Layout does, so the thumb lines up with the
                // track.
                float head = RowHeight + 2 * Pad;
                float h = ((RectTransform)thumb.transform).rect.height;
                float top = head + (viewHeight - h) * (scroll / Mathf.Max(1, contentHeight - viewHeight));
                HubWindowBuilder.Place(thumb.rectTransform, Width - Pad - BarWidth, top, BarWidth, h);
            }
        }

        /// <summary>
        /// Colours for plates and rows by hover state.
        /// </summary>
        internal static Color EdgeColor(bool hover) => hover ? PlateEdgeHover : PlateEdge;
        internal static Color RowColor(bool hover) => hover ? RowHover : Clear;

        // Destroys the panel and forgets everything it made; the next tick builds it anew.
        internal static void Reset()
        {
            // Destroying the root takes every child with it. The pools are emptied so their
            // indexes start again, while the sprites, the failed flag and the quests' order
            // remain.
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            root = null;
            header = null;
            viewport = null;
            content = null;
            track = null;
            thumb = null;
            moveMark = null;
            grip = null;
            Frame.Root = null;
            titleLabel = null;
            countLabel = null;
            foldButton = null;
            foldVertical = null;
            separator = null;
            widgets = null;
            tileLayer = null;
            backLayer = null;
            hitLayer = null;
            drawnStops.Clear();
            hud = null;
            labels.Clear();
            icons.Clear();
            tiles.Clear();
            backs.Clear();
            chevrons.Clear();
            buttons.Clear();
            hits.Clear();
            shownVersion = -1;
            scroll = 0;
        }

        // A new game: the panel and the quests' order start over.
        internal static void NewSession()
        {
            // Beyond Reset, this forgets every signature and move, so the next first draw reseeds
            // without moving anything.
            Reset();
            signatures.Clear();
            moved.Clear();
            moveCounter = 0;
            seeded = false;
        }

        /// <summary>
        /// Only marks the panel; the drawing happens on the next Tick.
        /// </summary>
        internal static void Redraw() => dirty = true;

        /// <summary>
        /// The same option and game checks as Wanted, plus failed, but without the window and sleep
        /// checks.
        /// </summary>
        internal static bool CanShow()
        {
            return !failed && Plugin.QuestOverlay.Value && Plugin.SectionQuests.Value
                && Safety.EffectsActive && Gates.InGame;
        }

        // Appends the stops of the last draw; nothing when the panel is not shown.
        internal static void Stops(List<OverlayStop> into)
        {
            // The stops are the list built by the last draw, so they match what is on screen.
            if (Shown) into.AddRange(drawnStops);
        }

        // The panel above the open window, until Lower.
        internal static void Raise(Canvas window, int order)
        {
            // Gives the root its own sorting canvas on the window's layer at the given order, so
            // the panel draws over that window. A GraphicRaycaster keeps clicks working on the new
            // canvas.
            if (root == null) return;
            Canvas canvas = root.GetComponent<Canvas>() ?? root.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingLayerID = window.sortingLayerID;
            canvas.sortingOrder = order;
            // Added only once; repeated calls reuse both components.
            if (root.GetComponent<GraphicRaycaster>() == null) root.gameObject.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Takes the panel back into the HUD canvas's own sorting.
        /// </summary>
        internal static void Lower()
        {
            if (root == null) return;
            // The raycaster goes first because Unity's GraphicRaycaster requires a Canvas on the
            // same object.
            GraphicRaycaster raycaster = root.GetComponent<GraphicRaycaster>();
            if (raycaster != null) UnityEngine.Object.DestroyImmediate(raycaster);
            Canvas canvas = root.GetComponent<Canvas>();
            if (canvas != null) UnityEngine.Object.DestroyImmediate(canvas);
        }
    }
}
