/*
 * Builds the Almanac's interface from copies of the game's own widgets and from plain Unity UI
 * objects. Create has to run first. It reads prototype prefabs out of the dialog, settings and
 * character windows and the UI pool through Harmony's Traverse. The instance factories then copy a
 * prototype, strip its adaptive components, regroup or disable its gamepad navigation items and
 * wrap the callbacks they attach in Safety.Guard; they return null when their prototype is
 * missing. The static helpers centre text, measure and resize the settings switch, turn rows into
 * gamepad stops with tints and tooltips, and fit icons to boxes by the part of the sprite that
 * holds pixels. Drawn shares, trimmed portrait figures and outline materials are kept in static
 * caches keyed by sprite, by sprite and box size, and by colour.
 */
using System;
using System.Collections.Generic;
using Almanac.Data;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.UI
{
    /// <summary>
    /// The game's own UI parts, lifted out of their windows to be reused.  The prototypes
    /// are kept on an inactive stage under the window's root.
    /// </summary>
    internal sealed class Widgets
    {
        /// <summary>
        /// Moves every gamepad navigation item inside a widget into the default group.
        /// </summary>
        internal static void OneGroup(GameObject go)
        {
            // The search includes inactive children, so items on parts that are switched off now
            // are also in group 0 if they are shown later.
            foreach (GamepadNavigationItem item in go.GetComponentsInChildren<GamepadNavigationItem>(true))
            {
                item.group = 0;
            }
        }
        /// <summary>
        /// Prototypes filled in by Create. Any of them may stay null, and the factory that uses it
        /// then returns null instead of building anything.
        /// </summary>
        private UIDialogWindowButton buttonProto;
        private UISwitchButton switchProto;
        private CharPageTabButton tabProto;
        private LinkedEntityWidget linkedProto;
        private UIItemCell cellProto;
        private TalentWidget talentProto;
        /// <summary>
        /// The inactive stage object. The item cell copy lives under it, so that template is never
        /// drawn.
        /// </summary>
        private Transform stage;

        /// <summary>
        /// Read by NoStop: while this is false, NoStop leaves a widget's gamepad items working.
        /// </summary>
        internal static bool PadStops = true;

        /// <summary>
        /// Create fills the prototypes with one try block per source. A failure in one block leaves
        /// only its prototypes null, is reported through Kit.WarnOnce under its own key, and lets
        /// the later blocks still load. The stage is made inactive before it is parented, so it is
        /// never active under the root. The closing log line records which of the six prototypes
        /// were found.
        /// </summary>
        internal static Widgets Create(RectTransform root)
        {
            Widgets w = new Widgets();
            GameObject stage = new GameObject("AlmanacProtos", typeof(RectTransform));
            stage.SetActive(false);
            stage.transform.SetParent(root, false);
            w.stage = stage.transform;
            try
            {
                UIDialogWindow dialog = LazyUI.GetWindow<UIDialogWindow>();
                // buttonPrefab is a private field of the dialog window, which Traverse reads by
                // name. A null window leaves the prototype null without throwing.
                w.buttonProto = dialog == null ? null : Traverse.Create(dialog).Field("buttonPrefab").GetValue<UIDialogWindowButton>();
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.ui.button", "The game's dialog button was not found: the Almanac shows no buttons. " + ex.Message); }
            try
            {
                UIGameSettingsWindow settings = LazyUI.GetWindow<UIGameSettingsWindow>();
                // The vSync switch is preferred, and the fullscreen switch is used when that field
                // holds null. The ?? binds inside the false branch, so a missing window yields
                // null.
                w.switchProto = settings == null ? null : Traverse.Create(settings).Field("vSyncButton").GetValue<UISwitchButton>()
                    ?? Traverse.Create(settings).Field("fullscreenButton").GetValue<UISwitchButton>();
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.ui.switch", "The game's settings switch was not found: the Almanac shows no filter. " + ex.Message); }
            try
            {
                CharacterWindow journal = LazyUI.GetWindow<CharacterWindow>();
                if (journal != null)
                {
                    w.tabProto = Traverse.Create(journal).Field("charPageTabButtonPrefab").GetValue<CharPageTabButton>();
                    // The true argument lets the search find the tech tree and main pages even
                    // while they are inactive.
                    TechTreePageWidget tree = journal.GetComponentInChildren<TechTreePageWidget>(true);
                    w.linkedProto = tree == null ? null : Traverse.Create(tree).Field("unlockWidgetPrefab").GetValue<LinkedEntityWidget>();
                    CharMainPageWidget main = journal.GetComponentInChildren<CharMainPageWidget>(true);
                    // The first of the main page's talent widgets serves as the prototype.
                    List<TalentWidget> protos = main == null ? null : Traverse.Create(main).Field("talentWidgets").GetValue<List<TalentWidget>>();
                    // Guards against both a missing list and an empty one: with zero talent
                    // widgets there is no talent prototype.
                    w.talentProto = protos != null && protos.Count > 0 ? protos[0] : null;
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.ui.journal", "The journal's tab or tech tree widgets were not found: the Almanac uses plain labels. " + ex.Message); }
            try
            {
                if (UIPrefabsPooler.Instance != null)
                {
                    // A pooled element is borrowed only so it can be copied. The copy under the
                    // stage becomes the prototype, the borrowed element's icon is handed to
                    // IconFit.ReadPrefab, and the element is then released back to the pool.
                    UIItemCell proto = UIPrefabsPooler.Instance.GetElementFromPool<UIItemCell>(w.stage);
                    w.cellProto = UnityEngine.Object.Instantiate(proto, w.stage);
                    w.cellProto.name = "AlmanacCellProto";
                    IconFit.ReadPrefab(proto, Traverse.Create(proto).Field("icon").GetValue<UnityEngine.UI.Image>());
                    UIPrefabsPooler.Instance.ReleaseElementToPool<UIItemCell>(proto);
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.ui.cell", "The game's item cell was not found: the Almanac shows counts as text. " + ex.Message); }
            Diag.Log("Almanac widgets: button " + (w.buttonProto != null) + ", switch " + (w.switchProto != null) + ", tab " + (w.tabProto != null) + ", linked " + (w.linkedProto != null) + ", cell " + (w.cellProto != null) + ", talent " + (w.talentProto != null) + ".");
            return w;
        }

        /// <summary>
        /// Let callers test for the linked widget and item cell prototypes before calling Linked or
        /// Cell, which return null without them.
        /// </summary>
        internal bool HasLinked { get { return linkedProto != null; } }
        internal bool HasCell { get { return cellProto != null; } }

        /// <summary>
        /// Forwards to HubWindowBuilder.Label with null as its fourth argument; the alignment
        /// defaults to middle-left.
        /// </summary>
        internal static TMP_Text Label(Transform parent, string name, string style, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            return HubWindowBuilder.Label(parent, name, style, null, align);
        }

        /// <summary>
        /// Casts the component's transform to RectTransform, so c must sit on a UI object.
        /// </summary>
        internal static void Place(Component c, float x, float y, float w, float h)
        {
            HubWindowBuilder.Place((RectTransform)c.transform, x, y, w, h);
        }

        /// <summary>
        /// Builds a clickable copy of the dialog button, or returns null without its prototype. The
        /// GameButton holds the root plus the LazyButton and label found on the copy. Either of
        /// those two may be null, and the steps that need them are then skipped.
        /// </summary>
        internal GameButton Button(Transform parent, string name, string text, Action onClick)
        {
            if (buttonProto == null) { return null; }
            LazyButton button = null;
            TMP_Text label = null;
            // The callback runs on the fresh copy. It reads the LazyButton and the label out of
            // the copy's UIDialogWindowButton, then removes that component and keeps the parts it
            // pointed to. The captured locals carry them into the rest of the method.
            GameObject go = HubHost.InstantiateQuiet(buttonProto.gameObject, parent, "almanac_btn_" + name, copy =>
            {
                UIDialogWindowButton proto = copy.GetComponent<UIDialogWindowButton>();
                Traverse pt = Traverse.Create(proto);
                button = pt.Field("lazyButton").GetValue<LazyButton>();
                label = pt.Field("label").GetValue<TextMeshProUGUI>();
                // The mouse styling is shown, the gamepad styling hidden.
                GameObject mouse = pt.Field("mouseObj").GetValue<GameObject>();
                if (mouse != null) { mouse.SetActive(true); }
                GameObject pad = pt.Field("gamepadObj").GetValue<GameObject>();
                if (pad != null) { pad.SetActive(false); }
                // DestroyImmediate, not Destroy, so the component is gone before the copy is used
                // below rather than at the end of the frame.
                UnityEngine.Object.DestroyImmediate(proto);
            });
            go.name = "Almanac_" + name;
            HubWindowBuilder.StripAdaptiveComponents(go);
            OneGroup(go);
            // Sizing is ours: the prototype's layout components go.
            foreach (LayoutElement layout in go.GetComponentsInChildren<LayoutElement>(true))
            {
                UnityEngine.Object.DestroyImmediate(layout);
            }
            foreach (ContentSizeFitter fitter in go.GetComponentsInChildren<ContentSizeFitter>(true))
            {
                UnityEngine.Object.DestroyImmediate(fitter);
            }
            foreach (LayoutGroup group in go.GetComponentsInChildren<LayoutGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(group);
            }
            // Activated only after the layout components are removed, so they never lay out the
            // copy.
            go.SetActive(true);
            // The label and the layers between it and the button are stretched to fill
            // the button.
            if (label != null)
            {
                // Walks upward from the label's parent and stops at the button root, which is left
                // for the caller to place; levels without a RectTransform are skipped.
                for (Transform t = label.transform.parent; t != null && t != go.transform; t = t.parent)
                {
                    RectTransform rt = t as RectTransform;
                    if (rt != null)
                    {
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.pivot = new Vector2(0.5f, 0.5f);
                        rt.offsetMin = Vector2.zero;
                        rt.offsetMax = Vector2.zero;
                    }
                }
                RectTransform lrt = label.rectTransform;
                lrt.anchorMin = Vector2.zero;
                lrt.anchorMax = Vector2.one;
                // An inset of four units on each side keeps the text off the button's edges, and
                // anchors spanning 0 to 1 make the label follow the button's size.
                lrt.offsetMin = new Vector2(4f, 0f);
                lrt.offsetMax = new Vector2(-4f, 0f);
                // One line, shortened with an ellipsis when too wide.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.horizontalAlignment = HorizontalAlignmentOptions.Center;
                label.verticalAlignment = VerticalAlignmentOptions.Middle;
                label.margin = Vector4.zero;
                label.text = text;
                // Registered with LabelCentre only after the text and the zero margin are set.
                LabelCentre.Add(label);
            }
            if (button != null)
            {
                // A fresh event replaces the copied one, so a click runs only the given action,
                // wrapped in Safety.Guard.
                button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                button.onClick.AddListener(() => Safety.Guard("Almanac", onClick));
                // Each copy binds its own navigation item's callbacks.
                if (button.GetComponent<GamepadNavigationItem>() == null)
                {
                    // Adds a navigation item when the copy has none, so the next call has an item
                    // to bind to.
                    button.gameObject.AddComponent<GamepadNavigationItem>();
                }
                button.SetCallbacksIntoGamepadNavigationItem();
                button.RefreshTextTransitions();
            }
            return new GameButton(go, button, label);
        }

        /// <summary>
        /// Copies the settings switch, or returns null without its prototype. The LeftName child is
        /// hidden when present, and then the values are set through SetSwitch, which clamps the
        /// start index.
        /// </summary>
        internal UISwitchButton Switch(Transform parent, string name, string[] values, int index, Action<int> onChanged, bool loop = true)
        {
            if (switchProto == null) { return null; }
            UISwitchButton sw = HubHost.InstantiateQuiet(switchProto, parent, "almanac_sw_" + name);
            sw.gameObject.name = "Almanac_" + name;
            HubWindowBuilder.StripAdaptiveComponents(sw.gameObject);
            OneGroup(sw.gameObject);
            sw.gameObject.SetActive(true);
            Transform left = sw.transform.Find("LeftName");
            if (left != null) { left.gameObject.SetActive(false); }
            SetSwitch(sw, values, index, onChanged, loop);
            return sw;
        }

        /// <summary>
        /// Where the first line's glyphs sit vertically, as an offset from the rect's
        /// centre: letters and digits are centred between their most common bottom and
        /// their most common cap (or top) height; CJK glyphs, counted apart, pull that
        /// middle toward their own centres.
        /// </summary>
        internal static float VisualOffset(TMP_Text t)
        {
            // Forces TextMeshPro to lay out the text now, so textInfo matches the current text and
            // size.
            t.ForceMeshUpdate(true);
            TMP_TextInfo info = t.textInfo;
            if (info == null || info.characterCount == 0) { return 0f; }
            List<float> lows = new List<float>();
            List<float> caps = new List<float>();
            List<float> tops = new List<float>();
            float cjkSum = 0f;
            int cjkCount = 0;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                // Only visible glyphs on the first line count, so spaces and wrapped lines do not
                // move the middle.
                if (!c.isVisible || c.lineNumber != 0) { continue; }
                char ch = c.character;
                // A counted character at U+2E80 or above adds only its own vertical centre to the
                // CJK sum and never enters the lists used for the mode.
                if (ch >= 0x2E80) { cjkSum += (c.topLeft.y + c.bottomLeft.y) / 2f; cjkCount++; continue; }
                if (!char.IsLetterOrDigit(ch)) { continue; }
                lows.Add(c.bottomLeft.y);
                tops.Add(c.topLeft.y);
                // caps collects uppercase letters and digits, which share the cap height. tops
                // collects every letter and digit and is used only when caps is empty, as in
                // all-lowercase text.
                if (char.IsUpper(ch) || char.IsDigit(ch)) { caps.Add(c.topLeft.y); }
            }
            if (lows.Count > 0)
            {
                // Example: bottoms mostly at -10 and cap tops mostly at 14 give a mid of 2. With
                // four such glyphs and two CJK glyphs centred at 3 each, the result is (2 * 4 + 6)
                // / 6 = 2.33, less the rect's centre y.
                float mid = (Mode(lows) + Mode(caps.Count > 0 ? caps : tops)) / 2f;
                // CJK glyphs draw the middle toward theirs, in proportion to their count.
                return (cjkCount > 0 ? (mid * lows.Count + cjkSum) / (lows.Count + cjkCount) : mid) - t.rectTransform.rect.center.y;
            }
            // With no letters or digits, the result is the plain mean of the CJK centres, or 0
            // when the first line has neither kind.
            return cjkCount > 0 ? cjkSum / cjkCount - t.rectTransform.rect.center.y : 0f;
        }

        /// <summary>
        /// Returns the value with the most entries within 0.01 of it, and the first such value wins
        /// ties. values must not be empty because values[0] is read first; both calls in
        /// VisualOffset pass checked lists, since tops grows together with lows. Example: -10,
        /// -10.005 and -9 give -10, with a count of 2.
        /// </summary>
        private static float Mode(List<float> values)
        {
            float best = values[0];
            int bestCount = 0;
            foreach (float v in values)
            {
                int count = values.FindAll(x => Mathf.Abs(x - v) < 0.01f).Count;
                if (count > bestCount) { best = v; bestCount = count; }
            }
            return best;
        }

        /// <summary>
        /// Centres a button label on its glyphs rather than its box.
        /// </summary>
        internal static void Recentre(TMP_Text label, Vector4 baseMargin)
        {
            try
            {
                // The margin is reset to baseMargin first, so repeated calls do not stack shifts.
                // The offset is rounded to whole units. A positive offset, meaning the glyphs sit
                // above the centre, is added to the top margin and taken from the bottom, which
                // moves the text down by that amount without changing its box height. Example: 2.4
                // rounds to 2, so the top grows by 2 and the bottom shrinks by 2.
                label.margin = baseMargin;
                float shift = Mathf.Round(VisualOffset(label));
                if (shift != 0f)
                {
                    label.margin = new Vector4(baseMargin.x, baseMargin.y + shift, baseMargin.z, baseMargin.w - shift);
                }
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.ui.centre", "A button's text could not be centred: " + ex.Message); }
        }

        /// <summary>
        /// The text field of the game's switch.
        /// </summary>
        internal static TMP_Text SwitchLabel(UISwitchButton sw)
        {
            // Reads the private amountLabel field; the result is null when the switch lacks it.
            return Traverse.Create(sw).Field("amountLabel").GetValue<TextMeshProUGUI>();
        }

        /// <summary>
        /// The text's preferred width in the switch's field, or 0 when the field is missing
        /// or inactive or the width cannot be measured.
        /// </summary>
        internal static float SwitchTextWidth(UISwitchButton sw, string text)
        {
            TMP_Text label = SwitchLabel(sw);
            if (label == null || !label.gameObject.activeInHierarchy) { return 0f; }
            // GetPreferredValues measures the text with the label's font and settings, and the
            // width is rounded up to whole units. Any exception gives 0, the same as a missing
            // field.
            try { return Mathf.Ceil(label.GetPreferredValues(text).x); }
            catch { return 0f; }
        }

        /// <summary>
        /// The narrowest the switch can be and still hold every value (0 when the field is
        /// missing or inactive).
        /// </summary>
        internal static float SwitchNeededWidth(UISwitchButton sw, IEnumerable<string> values)
        {
            TMP_Text label = SwitchLabel(sw);
            if (label == null || !label.gameObject.activeInHierarchy) { return 0f; }
            // Canvases are updated first, so both rect widths reflect the current layout.
            Canvas.ForceUpdateCanvases();
            // frame is everything the switch takes beyond its text field, and it is added
            // unchanged to the widest text. Example: a 200-wide switch with a 150-wide field has a
            // frame of 50, so a widest value of 120 needs 120 + 50 + 2 = 172.
            float frame = ((RectTransform)sw.transform).rect.width - label.rectTransform.rect.width;
            float widest = 0f;
            foreach (string value in values) { widest = Mathf.Max(widest, SwitchTextWidth(sw, value)); }
            return widest + frame + 2f;
        }

        /// <summary>
        /// Replaces any value wider than the text field by the first of its shorter forms
        /// that fits, or by the last of them when none does, and relabels the switch.
        /// Returns the values shown (unchanged when nothing was too wide, or when the field
        /// is missing or inactive).
        /// </summary>
        internal static string[] FitSwitchValues(UISwitchButton sw, string[] values, Func<int, string[]> shorter)
        {
            TMP_Text label = SwitchLabel(sw);
            if (label == null || !label.gameObject.activeInHierarchy) { return values; }
            Canvas.ForceUpdateCanvases();
            float field = label.rectTransform.rect.width;
            // Works on a clone, so the caller's array is not changed.
            string[] fitted = (string[])values.Clone();
            bool changed = false;
            for (int i = 0; i < fitted.Length; i++)
            {
                if (SwitchTextWidth(sw, fitted[i]) <= field) { continue; }
                // The shorter forms in order; the last one is the fallback should none fit.
                string[] options = shorter(i);
                // With an empty options array the original value is kept.
                string shortest = options.Length > 0 ? options[options.Length - 1] : fitted[i];
                foreach (string option in options)
                {
                    if (SwitchTextWidth(sw, option) <= field) { shortest = option; break; }
                }
                fitted[i] = shortest;
                changed = true;
            }
            // The switch is relabelled only when at least one value was replaced.
            if (changed) { sw.ReinitLabels(fitted); }
            return fitted;
        }

        internal static void SetSwitch(UISwitchButton sw, string[] values, int index, Action<int> onChanged, bool loop = true)
        {
            // Each change is passed to onChanged inside Safety.Guard. The index is clamped to the
            // values: with three values, 5 becomes 2 and -1 becomes 0, and with no values it is 0.
            sw.Initialize(i => Safety.Guard("Almanac", () => onChanged(i)),
                values, Mathf.Clamp(index, 0, Math.Max(0, values.Length - 1)), "", null, null, loop);
        }

        /// <summary>
        /// Resizes a game switch: the Back frame is sized by hand around the centre, the
        /// arrows sit at the ends.
        /// </summary>
        internal static void StretchSwitch(UISwitchButton sw, float width)
        {
            // arrow is the width kept free for the arrow buttons, so the Back frame gets width -
            // 48. Back and the arrows are re-anchored to the centre, so their old anchors no
            // longer matter. Example: width 200 with 22-wide arrows gives a Back 152 wide and
            // arrows centred at x = -89 and +89, with their outer edges at -100 and +100.
            const float arrow = 44f;
            RectTransform back = sw.transform.Find("Back") as RectTransform;
            if (back != null)
            {
                back.anchorMin = back.anchorMax = new Vector2(0.5f, 0.5f);
                back.pivot = new Vector2(0.5f, 0.5f);
                back.anchoredPosition = Vector2.zero;
                back.sizeDelta = new Vector2(width - arrow - 4f, back.sizeDelta.y);
            }
            foreach (var end in new[] { ("ToLeft", -1f), ("ToRight", 1f) })
            {
                RectTransform rt = sw.transform.Find(end.Item1) as RectTransform;
                if (rt != null)
                {
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = new Vector2(end.Item2 * (width / 2f - rt.sizeDelta.x / 2f), 0f);
                }
            }
        }

        /// <summary>
        /// One of a game switch's arrow buttons, taken out of a throwaway copy of the switch.
        /// Sized at its own size and placed at the origin; its gamepad navigation items are
        /// switched off.
        /// </summary>
        internal RectTransform Arrow(Transform parent, string name, bool right, Action onClick)
        {
            // Returns null without the switch prototype. The arrow is moved to parent before the
            // throwaway copy is destroyed, because destroying a GameObject also destroys its
            // children. The copy is hidden first because Destroy takes effect only later in the
            // frame.
            if (switchProto == null) { return null; }
            LazyButton arrow = null;
            GameObject scratch = HubHost.InstantiateQuiet(switchProto.gameObject, parent, "almanac_arrow_" + name, go =>
            {
                UISwitchButton proto = go.GetComponent<UISwitchButton>();
                // right picks increaseButton and otherwise decreaseButton; the switch component
                // itself is then removed from the copy.
                arrow = Traverse.Create(proto).Field(right ? "increaseButton" : "decreaseButton").GetValue<LazyButton>();
                UnityEngine.Object.DestroyImmediate(proto);
            });
            if (arrow == null)
            {
                // Without the arrow, the whole copy is discarded and null is returned.
                UnityEngine.Object.Destroy(scratch);
                Kit.WarnOnce("Almanac.ui.arrow", "The settings switch has no arrow buttons (game update?): the section row scrolls only with LT/RT and the tabs.");
                return null;
            }
            Vector2 size = ((RectTransform)arrow.transform).rect.size;
            // A rect under 8 units on either side falls back to 22 by 22.
            if (size.x < 8f || size.y < 8f) { size = new Vector2(22f, 22f); }
            arrow.transform.SetParent(parent, false);
            HubWindowBuilder.Place((RectTransform)arrow.transform, 0f, 0f, size.x, size.y);
            arrow.name = "Almanac_" + name;
            scratch.SetActive(false);
            UnityEngine.Object.Destroy(scratch);
            HubWindowBuilder.StripAdaptiveComponents(arrow.gameObject);
            // The arrow's items are disabled rather than regrouped, so gamepad movement skips them
            // while clicks still work.
            foreach (GamepadNavigationItem item in arrow.GetComponentsInChildren<GamepadNavigationItem>(true))
            {
                item.Active = false;
                item.enabled = false;
            }
            // A new event drops any listeners copied along with the switch, so a click runs only
            // onClick.
            arrow.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            arrow.onClick.AddListener(() => Safety.Guard("Almanac", onClick));
            arrow.gameObject.SetActive(true);
            return (RectTransform)arrow.transform;
        }

        /// <summary>
        /// Makes a target a gamepad stop: focus tints it with FocusShade and shows the text
        /// tip, or else the game's tooltip for the given widget; losing focus restores the
        /// tint and hides the tooltip shown.
        /// </summary>
        internal static GamepadNavigationItem Focusable(RectTransform target, UnityEngine.UI.Image tint, Action onSelect, Func<string> tip = null, Func<Component> gameTip = null)
        {
            // Reuses the target's navigation item or adds one, and puts it in group 0. The three
            // actions passed to SetCallbacks are the focus, lose-focus and select handlers, and
            // each one runs inside Safety.Guard.
            GamepadNavigationItem item = target.GetComponent<GamepadNavigationItem>() ?? target.gameObject.AddComponent<GamepadNavigationItem>();
            item.group = 0;
            // rest is shared by both closures and refreshed on every focus, so a tint changed
            // between focuses, such as a hover shade, is the colour that gets restored.
            Color rest = tint != null ? tint.color : Color.clear;
            item.SetCallbacks(
                () => Safety.Guard("Almanac", () =>
                {
                    if (tint != null)
                    {
                        rest = tint.color;
                        tint.color = FocusShade;
                    }
                    // A non-empty text tip wins and returns early. The game's own tooltip is tried
                    // only when there is no tip or it is empty, and only for an active source.
                    if (tip != null)
                    {
                        string text = tip();
                        if (!string.IsNullOrEmpty(text))
                        {
                            UITooltip.ShowSimpleInfo(target, text, Vector2.zero, null);
                            return;
                        }
                    }
                    Component source = gameTip?.Invoke();
                    if (source != null && source.gameObject.activeInHierarchy)
                    {
                        ShowGameTip(source);
                    }
                }),
                () => Safety.Guard("Almanac", () =>
                {
                    // The tint is restored only while it still shows FocusShade, so a colour set
                    // elsewhere during focus is left in place.
                    if (tint != null && tint.color == FocusShade)
                    {
                        tint.color = rest;
                    }
                    // A tooltip is hidden only when one is showing at this target or at the game
                    // tip's source, so a tooltip that belongs to another element stays up.
                    bool shown = tip != null && UITooltip.IsTooltipShowingAtTarget(target);
                    if (!shown)
                    {
                        Component source = gameTip?.Invoke();
                        shown = source != null && UITooltip.IsTooltipShowingAtTarget((RectTransform)source.transform);
                    }
                    if (shown)
                    {
                        UITooltip.Hide();
                    }
                }),
                () => Safety.Guard("Almanac", onSelect));
            return item;
        }

        /// <summary>
        /// A transparent row panel made a gamepad stop, placed behind the given sibling.
        /// </summary>
        internal static GamepadNavigationItem RowStop(RectTransform parent, string name, float x, float top, float w, float h, Func<string> tip, Action open, Component icon, Transform behind, out GameObject panel)
        {
            // The panel is white with zero alpha, so it draws nothing until focus tints it, and it
            // is created without raycasting. Taking behind's sibling index places the panel just
            // before that sibling, so it draws underneath; this happens only when both share a
            // parent. A null open becomes an empty action, and a null icon means no game tooltip.
            UnityEngine.UI.Image back = Panel(parent, "Row_" + name, new Color(1f, 1f, 1f, 0f));
            HubWindowBuilder.Place(back.rectTransform, x, top, w, h);
            if (behind != null && behind.parent == back.transform.parent)
            {
                back.transform.SetSiblingIndex(behind.GetSiblingIndex());
            }
            panel = back.gameObject;
            return Focusable(back.rectTransform, back, open ?? (() => { }), tip, icon != null ? () => icon : (Func<Component>)null);
        }

        /// <summary>
        /// Links a row and the button beside it for gamepad movement.
        /// </summary>
        internal static void SideButton(GamepadNavigationItem row, GamepadNavigationItem button)
        {
            // Both directions are set: moving right from the row reaches the button, and moving
            // left from the button returns to the row. If either is null, nothing is linked.
            if (row != null && button != null)
            {
                row.SetCustomDirectionItem(GUIDirection.Right, button, false);
                button.SetCustomDirectionItem(GUIDirection.Left, row, false);
            }
        }

        /// <summary>
        /// Only linked entity widgets and item cells that hold an item get a tooltip; any other
        /// component shows nothing.
        /// </summary>
        private static void ShowGameTip(Component icon)
        {
            if (icon is LinkedEntityWidget linked)
            {
                UITooltip.ShowLinkedEntity(linked);
                return;
            }
            if (icon is UIItemCell cell && cell.DisplayingItem != null)
            {
                UITooltip.ShowItemCell(cell);
            }
        }

        /// <summary>
        /// Switches off a widget's gamepad navigation items while PadStops is set.
        /// </summary>
        internal static void NoStop(Component widget)
        {
            // Inactive children are included, so hidden parts of the widget are still switched off
            // when they appear.
            if (widget == null || !PadStops) { return; }
            foreach (GamepadNavigationItem item in widget.GetComponentsInChildren<GamepadNavigationItem>(true))
            {
                item.Active = false;
                item.enabled = false;
            }
        }

        /// <summary>
        /// Lets the pointer pass through a graphic and its children.
        /// </summary>
        internal static void ClickThrough(Graphic g)
        {
            // The CanvasGroup carries the pass-through to all child graphics, and an existing
            // group is reused.
            g.raycastTarget = false;
            (g.GetComponent<CanvasGroup>() ?? g.gameObject.AddComponent<CanvasGroup>()).blocksRaycasts = false;
        }

        /// <summary>
        /// The focus tint. SelectedShade and HoverShade keep its colour at alpha 0.18 and 0.10,
        /// against its own 0.26.
        /// </summary>
        internal static readonly Color FocusShade = new Color(0.88f, 0.67f, 0.42f, 0.26f);
        /// <summary>
        /// The shade behind the list's open row, fainter than FocusShade.
        /// </summary>
        internal static readonly Color SelectedShade = new Color(FocusShade.r, FocusShade.g, FocusShade.b, 0.18f);

        /// <summary>
        /// The shade of a row under the pointer, fainter still.
        /// </summary>
        internal static readonly Color HoverShade = new Color(FocusShade.r, FocusShade.g, FocusShade.b, 0.10f);

        /// <summary>
        /// The dark outline color for icons drawn through Outline.
        /// </summary>
        internal static readonly Color GameOutline = new Color32(31, 31, 40, 255);
        /// <summary>
        /// One material per outline colour, created on first use by Outline and kept for later
        /// images.
        /// </summary>
        static readonly Dictionary<Color, Material> outlineMaterials = new Dictionary<Color, Material>();

        /// <summary>
        /// Redraws an icon's blue outline in the given color, with a copy of the game's
        /// "Blue Color Replace" material (one per color).
        /// </summary>
        internal static void Outline(UnityEngine.UI.Image image, Color outline)
        {
            // The search over all loaded materials runs at most once. The flag is set before the
            // search, so a missing material is not searched for again, and Outline then does
            // nothing.
            if (!blueReplaceSearched)
            {
                blueReplaceSearched = true;
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m != null && m.name == "Blue Color Replace" && m.HasProperty("_Color"))
                    {
                        blueReplace = m;
                        break;
                    }
                }
                Diag.Log("Icon outline material " + (blueReplace != null ? "found." : "missing: icons keep the sprites' blue outline."));
            }
            if (blueReplace == null) { return; }
            Material mat;
            // A cached material that Unity has destroyed compares equal to null and is rebuilt.
            if (!outlineMaterials.TryGetValue(outline, out mat) || mat == null)
            {
                mat = new Material(blueReplace) { name = "Almanac Outline" };
                mat.SetColor("_Color", outline);
                outlineMaterials[outline] = mat;
            }
            image.material = mat;
            // The image colour is set to the outline colour as well as the material's _Color.
            image.color = outline;
        }

        /// <summary>
        /// Builds a bare icon that ignores the pointer and keeps the sprite's aspect inside a size
        /// by size box. With a null sprite the image is disabled, so no blank rectangle shows.
        /// </summary>
        internal static UnityEngine.UI.Image Icon(Transform parent, string name, Sprite sprite, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            UnityEngine.UI.Image image = go.AddComponent<UnityEngine.UI.Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            image.sprite = sprite;
            image.enabled = sprite != null;
            ((RectTransform)go.transform).sizeDelta = new Vector2(size, size);
            return image;
        }

        /// <summary>
        /// A game item icon, fitted by IconFit.
        /// </summary>
        internal static UnityEngine.UI.Image ItemIcon(Transform parent, string name, Sprite sprite, float size)
        {
            // Built as a plain Icon, then handed to IconFit.OnImage.
            UnityEngine.UI.Image image = Icon(parent, name, sprite, size);
            IconFit.OnImage(image);
            return image;
        }

        /// <summary>
        /// A flat colored image.
        /// </summary>
        internal static UnityEngine.UI.Image Panel(Transform parent, string name, Color color, bool raycast = false)
        {
            // raycast defaults to false, so a panel lets the pointer through unless asked
            // otherwise.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            UnityEngine.UI.Image image = go.AddComponent<UnityEngine.UI.Image>();
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>
        /// A bare RectTransform child with Unity's default anchors, used for grouping and
        /// placement.
        /// </summary>
        internal static RectTransform Rect(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Found at most once by Outline, and stays null when no material of that name is loaded.
        /// </summary>
        static Material blueReplace;
        static bool blueReplaceSearched;
        // The drawn share of each sprite, measured once.
        static readonly Dictionary<Sprite, Rect> drawnShares = new Dictionary<Sprite, Rect>();

        /// <summary>
        /// The share of the sprite that actually carries picture, inside its full box.
        /// </summary>
        internal static Rect DrawnShare(Sprite s)
        {
            // Results are cached per sprite, fallbacks included, and logged only when first
            // measured. The share is a set of fractions of the sprite's full rect: the pixel
            // bounds from SpritePixels are shifted by textureRectOffset, the texture rect's offset
            // inside that full rect. Example: a 64 by 64 sprite with zero offset and bounds at (8,
            // 4), sized 48 by 56, gives x 0.125, y 0.0625, width 0.75 and height 0.875. A
            // zero-sized rect or null bounds fall back to IconFit.Content, which also sets the
            // logged mode.
            Rect cached;
            if (drawnShares.TryGetValue(s, out cached)) { return cached; }
            Rect share;
            string mode = "pixels";
            // Tightly packed sprites and unreadable textures fall back to IconFit.
            if (!s.packed || s.packingMode != SpritePackingMode.Tight)
            {
                RectInt px;
                if (s.rect.width > 0 && s.rect.height > 0 && SpritePixels.Bounds(s) is RectInt bounds)
                {
                    px = bounds;
                    Vector2 off = s.textureRectOffset;
                    share = new Rect((off.x + px.x) / s.rect.width, (off.y + px.y) / s.rect.height,
                        px.width / s.rect.width, px.height / s.rect.height);
                }
                else
                {
                    share = IconFit.Content(s, out mode);
                }
            }
            else
            {
                share = IconFit.Content(s, out mode);
            }
            drawnShares[s] = share;
            Diag.Log(string.Format("Almanac drawn part {0} {1:0}x{2:0}: {3:0.00}-{4:0.00}/{5:0.00}-{6:0.00} ({7})",
                s.name, s.rect.width, s.rect.height, share.xMin, share.xMax, share.yMin, share.yMax, mode));
            return share;
        }

        /// <summary>
        /// Lays an icon in a margined box by its drawn part rather than its whole sprite
        /// rectangle, centred on the box.
        /// </summary>
        internal static void FillBox(UnityEngine.UI.Image image, float x, float y, float box, float margin)
        {
            // The rect is anchored and pivoted at its top-left, so x and y are offsets right and
            // down from the parent's corner. Without a sprite, the image simply fills the box.
            // Otherwise the larger drawn side fills the box less twice the margin. The whole
            // sprite is then placed so the drawn part's centre lands on the box centre, and 1 -
            // share.center.y turns the sprite's bottom-up fraction into a top-down one.
            Sprite s = image.sprite;
            RectTransform rt = image.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            if (s == null)
            {
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(box, box);
                return;
            }
            Rect share = DrawnShare(s);
            float drawnW = share.width * s.rect.width, drawnH = share.height * s.rect.height;
            // Example: box 40, margin 2 and a 64 by 64 sprite with a centred drawn part of 48 by
            // 56 give a scale of 36 / 56 = 0.643. The image is then 41.1 square and sits 0.57 left
            // of x and 0.57 above y. The Max with 1 keeps a drawn size of zero from dividing by
            // zero.
            float scale = (box - 2f * margin) / Mathf.Max(1f, Mathf.Max(drawnW, drawnH));
            float w = s.rect.width * scale, h = s.rect.height * scale;
            image.preserveAspect = true;
            rt.anchoredPosition = new Vector2(x + box / 2f - share.center.x * w, -(y + box / 2f - (1f - share.center.y) * h));
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Trimmed figures and their scales, keyed by sprite and whole box size. A null entry
        /// records that the sprite is shown whole, so it is not tried again at that size.
        /// </summary>
        static readonly Dictionary<(Sprite sprite, int box), (Sprite figure, float scale)?> faces
            = new Dictionary<(Sprite, int), (Sprite, float)?>();

        /// <summary>
        /// Trims portrait and quest icons to their figure, which then fills the box around
        /// its centre; scales of one or more are rounded down to whole numbers.
        /// </summary>
        internal static void Face(UnityEngine.UI.Image image)
        {
            // Only sprites whose names start with one of the three prefixes are changed. A null
            // sprite, other names and boxes under 8 units are left alone. The box is the smaller
            // side of sizeDelta, floored.
            Sprite sprite = image.sprite;
            if (sprite == null || (!sprite.name.StartsWith("portrait_icon_", StringComparison.Ordinal)
                && !sprite.name.StartsWith("quest_icon_", StringComparison.Ordinal)
                && !sprite.name.StartsWith("ques_icon_", StringComparison.Ordinal))) { return; }
            RectTransform rt = image.rectTransform;
            int box = Mathf.FloorToInt(Mathf.Min(rt.sizeDelta.x, rt.sizeDelta.y));
            if (box < 8) { return; }
            if (!faces.TryGetValue((sprite, box), out (Sprite figure, float scale)? fitted))
            {
                try
                {
                    // The figure is a new sprite cut from the same texture at the pixel bounds,
                    // offset into the texture rect, with a centre pivot. Bounds under 4 pixels
                    // tall are not trimmed. The scale fits the longer side to the box less 2, and
                    // a scale of 1 or more is floored. Example: box 40 with bounds 12 by 10 gives
                    // 38 / 12 = 3.17, so 3 and a 36 by 30 figure; bounds 76 by 80 give 0.475,
                    // which is kept.
                    if ((!sprite.packed || sprite.packingMode != SpritePackingMode.Tight)
                        && SpritePixels.Bounds(sprite) is RectInt b && b.height >= 4)
                    {
                        Rect r = sprite.textureRect;
                        Sprite cut = Sprite.Create(sprite.texture,
                            new Rect(r.x + b.x, r.y + b.y, b.width, b.height), new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                        cut.name = sprite.name + "_figure";
                        float s = (box - 2f) / Mathf.Max(b.width, b.height);
                        if (s >= 1f) { s = Mathf.Floor(s); }
                        fitted = (cut, s);
                    }
                }
                catch (Exception ex) { Kit.WarnOnce("Almanac.face", "A portrait could not be trimmed; it shows whole: " + ex.Message); }
                Diag.Log("Almanac figure " + sprite.name + " box " + box + ": bounds " + SpritePixels.Bounds(sprite) + (fitted.HasValue && fitted.Value.figure != null ? ", drawn " + (fitted.Value.figure.rect.width * fitted.Value.scale).ToString("0.#") + "x" + (fitted.Value.figure.rect.height * fitted.Value.scale).ToString("0.#")
                    + " (scale " + fitted.Value.scale.ToString("0.###") + ")" : ", whole"));
                // The result is stored even when it is null, including after an exception.
                faces[(sprite, box)] = fitted;
            }
            if (fitted.HasValue && fitted.Value.figure != null)
            {
                (Sprite figure, float scale) = fitted.Value;
                // The rect's centre in parent space is found from the pivot before resizing and
                // restored afterwards, so the figure stays centred where the old box was. Example:
                // pivot (0, 1) with a 40 square at (0, 0) gives a centre of (20, -20), so a 36 by
                // 30 figure is placed at (2, -5).
                Vector2 center = rt.anchoredPosition + new Vector2((0.5f - rt.pivot.x) * rt.sizeDelta.x, (0.5f - rt.pivot.y) * rt.sizeDelta.y);
                image.sprite = figure;
                image.preserveAspect = true;
                Vector2 size = new Vector2(figure.rect.width * scale, figure.rect.height * scale);
                rt.sizeDelta = size;
                rt.anchoredPosition = center - new Vector2((0.5f - rt.pivot.x) * size.x, (0.5f - rt.pivot.y) * size.y);
            }
        }

        /// <summary>
        /// Makes a row's back image catch the pointer and respond to hovering.
        /// </summary>
        internal static void RowTarget(UnityEngine.UI.Image back)
        {
            // Raycasting is turned on and culling of transparent meshes is turned off before
            // RowHover is attached.
            back.raycastTarget = true;
            back.canvasRenderer.cullTransparentMesh = false;
            RowHover.Attach(back);
        }

        /// <summary>
        /// Copies the journal's tab button, or returns null without its prototype. The title goes
        /// into the label, the right separator is hidden, and the click listener is added to the
        /// tab's existing LazyButton event. SectionTab receives the copy, the label and the button,
        /// and the last two may be null.
        /// </summary>
        internal SectionTab Tab(Transform parent, string name, string title, Action onClick)
        {
            if (tabProto == null) { return null; }
            CharPageTabButton tab = HubHost.InstantiateQuiet(tabProto, parent, "almanac_tab_" + name, null);
            tab.name = "Almanac_Tab_" + name;
            HubWindowBuilder.StripAdaptiveComponents(tab.gameObject);
            OneGroup(tab.gameObject);
            tab.gameObject.SetActive(true);
            Traverse tt = Traverse.Create(tab);
            TMP_Text label = tt.Field("label").GetValue<TextMeshProUGUI>();
            if (label != null)
            {
                label.text = title;
                LabelCentre.Add(label);
            }
            GameObject separator = tt.Field("rightSeparator").GetValue<GameObject>();
            if (separator != null) { separator.SetActive(false); }
            LazyButton button = tt.Field("button").GetValue<LazyButton>();
            if (button != null)
            {
                button.onClick.AddListener(() => Safety.Guard("Almanac", onClick));
            }
            return new SectionTab(tab, label, button);
        }

        /// <summary>
        /// Copies the tech tree's unlock widget, or returns null without it. Its icon is handed to
        /// IconFit.OnCell before the copy is shown.
        /// </summary>
        internal LinkedEntityWidget Linked(Transform parent, string name)
        {
            if (linkedProto == null) { return null; }
            LinkedEntityWidget link = HubHost.InstantiateQuiet(linkedProto, parent, "almanac_link_" + name, null);
            link.name = "Almanac_Link_" + name;
            HubWindowBuilder.StripAdaptiveComponents(link.gameObject);
            OneGroup(link.gameObject);
            IconFit.OnCell(link, Traverse.Create(link).Field("icon").GetValue<UnityEngine.UI.Image>());
            link.gameObject.SetActive(true);
            return link;
        }

        /// <summary>
        /// A copy of the game's talent widget drawn for a talent and value; it takes no
        /// gamepad focus and no pointer.
        /// </summary>
        internal RectTransform Talent(Transform parent, string name, string talentId, int value)
        {
            // Returns null without the prototype or with a null or empty talent id. Unlike the
            // other copies, its items are disabled rather than regrouped, and every graphic stops
            // catching the pointer before Draw fills it with the talent and value.
            if (talentProto == null || string.IsNullOrEmpty(talentId)) { return null; }
            TalentWidget talent = HubHost.InstantiateQuiet(talentProto, parent, "almanac_talent_" + name, null);
            talent.name = "Almanac_Talent_" + name;
            HubWindowBuilder.StripAdaptiveComponents(talent.gameObject);
            foreach (GamepadNavigationItem item in talent.GetComponentsInChildren<GamepadNavigationItem>(true))
            {
                item.Active = false;
                item.enabled = false;
            }
            foreach (Graphic graphic in talent.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
            talent.gameObject.SetActive(true);
            talent.Draw(new TalentWidgetData(talentId, value));
            return (RectTransform)talent.transform;
        }

        /// <summary>
        /// Copies the staged item cell, or returns null without it. ClearCallbacks runs after the
        /// copy is activated.
        /// </summary>
        internal UIItemCell Cell(Transform parent, string name)
        {
            if (cellProto == null) { return null; }
            UIItemCell cell = HubHost.InstantiateQuiet(cellProto, parent, "almanac_cell_" + name, null);
            cell.name = "Almanac_Cell_" + name;
            HubWindowBuilder.StripAdaptiveComponents(cell.gameObject);
            OneGroup(cell.gameObject);
            IconFit.OnCell(cell, Traverse.Create(cell).Field("icon").GetValue<UnityEngine.UI.Image>());
            cell.gameObject.SetActive(true);
            cell.ClearCallbacks();
            return cell;
        }

        /// <summary>
        /// A plain text input on a dark panel, with a faded placeholder and no rich text.
        /// </summary>
        internal TextField Field(Transform parent, string name, bool multiline, string placeholder, int limit)
        {
            // Builds the input from plain parts: a dark panel that catches the pointer holds a
            // masked text area with the placeholder and text labels, and a TMP_InputField added to
            // the panel ties them together. The result is returned wrapped in a TextField.
            UnityEngine.UI.Image back = Panel(parent, "Almanac_Field_" + name, new Color(0.08f, 0.06f, 0.05f, 1f), true);
            RectTransform area = Rect(back.transform, "Text Area");
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.offsetMin = new Vector2(6f, 3f);
            area.offsetMax = new Vector2(-6f, -3f);
            // The area is inset 6 by 3 from the panel, and the negative mask padding widens
            // clipping by 4 and 3 past the area. Clipping therefore ends 2 units inside the
            // panel's sides and at its top and bottom edges.
            area.gameObject.AddComponent<RectMask2D>().padding = new Vector4(-4f, -3f, -4f, -3f);
            TMP_Text hint = Label(area, "Placeholder", "small_font-regular_text_3", multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft);
            TMP_Text text = Label(area, "Text", "small_font-regular_text_1", multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft);
            foreach (TMP_Text t in new[] { hint, text })
            {
                RectTransform rt = t.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                // Both labels share the same wrapping rule, and overflow is left to the mask. Rich
                // text is off here and on the input, so typed tags show as typed.
                t.textWrappingMode = multiline ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                t.overflowMode = TextOverflowModes.Overflow;
                t.richText = false;
            }
            hint.text = placeholder;
            Color faded = hint.color;
            // The placeholder keeps its style's colour at alpha 0.55.
            faded.a = 0.55f;
            hint.color = faded;
            text.raycastTarget = true;
            TMP_InputField input = back.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area;
            input.textComponent = text;
            input.placeholder = hint;
            input.fontAsset = text.font;
            input.customCaretColor = true;
            input.caretColor = Color.white;
            input.caretWidth = 2;
            input.richText = false;
            // A characterLimit of 0 means no limit in TMP_InputField.
            input.characterLimit = limit;
            input.lineType = multiline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
            input.onFocusSelectAll = false;
            input.restoreOriginalTextOnEscape = false;
            // With navigation set to None, arrow keys do not move focus out of the field, and
            // MultiLineNewline makes Enter insert a line break.
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            return new TextField(input);
        }
    }
}
