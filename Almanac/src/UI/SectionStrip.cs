using System;
using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;
using Styles = Almanac.UI.Styles;

namespace Almanac.UI
{
    // ui: the row of page tabs, scrolled between two arrows when the tabs do not fit:
    // built once, shown as the visible pages dictate, the current one marked, and the
    // row scrolled to keep the current or focused tab in view.
    internal sealed class SectionStrip
    {
        private const float ArrowGap = 2f;

        private readonly PageContext ctx;
        private readonly float width;
        private readonly float height;
        /// <summary>
        /// This list is in the order of the list given at build time, and Layout pairs tabs[i] with
        /// all[i]. A null tab is kept so the indices stay aligned.
        /// </summary>
        private readonly List<KeyValuePair<string, SectionTab>> tabs = new List<KeyValuePair<string, SectionTab>>();
        private readonly RectTransform clip, row, left, right;
        /// <summary>
        /// Maps a page id to its tab's x and width inside the row; Layout fills it and ScrollTo
        /// reads it.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<float, float>> placed =
            new Dictionary<string, KeyValuePair<float, float>>(StringComparer.Ordinal);
        private readonly Action<GamepadNavigationItem> onFocus;
        private float total;
        /// <summary>
        /// How far the row is scrolled left. It is kept between layouts, so the view does not jump
        /// back to the start.
        /// </summary>
        private float offset;
        private bool scrolling;

        internal SectionStrip(PageContext ctx, RectTransform parent, float width, float height,
            IReadOnlyList<SectionInfo> all, Action<string> onPick, Action<int> onStep)
        {
            this.ctx = ctx;
            this.width = width;
            this.height = height;
            clip = Widgets.Rect(parent, "AlmanacSectionClip");
            HubWindowBuilder.Place(clip, 0f, 0f, width, height);
            // the mask cuts the row sideways but lets eight pixels above and below through
            clip.gameObject.AddComponent<RectMask2D>().padding = new Vector4(0f, -8f, 0f, -8f);
            row = Widgets.Rect(clip, "AlmanacSections");
            HubWindowBuilder.Place(row, 0f, 0f, width, height);
            foreach (SectionInfo info in all)
            {
                string id = info.Id;
                SectionTab tab = ctx.W.Tab(row, info.View.GetType().Name, info.View.Title(),
                    () => onPick(id));
                if (tab != null) NoNestedCanvas(tab.Rect.gameObject);
                tabs.Add(new KeyValuePair<string, SectionTab>(id, tab));
            }
            left = ctx.W.Arrow(parent, "SectionsLeft", false, () => onStep(-1));
            right = ctx.W.Arrow(parent, "SectionsRight", true, () => onStep(1));
            // off by default; the layout pass decides
            left?.gameObject.SetActive(false);
            right?.gameObject.SetActive(false);
            // The handler is kept in a field so Teardown can unsubscribe the very same delegate.
            onFocus = (item) => Safety.Guard("Almanac", () => FocusChanged(item));
            ctx.Nav.OnFocusedItemChanged += onFocus;
        }

        // removes the raycasters, scalers and canvases nested in a copied widget
        internal static void NoNestedCanvas(GameObject go)
        {
            // Raycasters and scalers go first because Unity will not destroy a Canvas while
            // components that require it remain.
            foreach (GraphicRaycaster raycaster in go.GetComponentsInChildren<GraphicRaycaster>(true))
                UnityEngine.Object.DestroyImmediate(raycaster);
            foreach (CanvasScaler scaler in go.GetComponentsInChildren<CanvasScaler>(true))
                UnityEngine.Object.DestroyImmediate(scaler);
            foreach (Canvas canvas in go.GetComponentsInChildren<Canvas>(true))
                UnityEngine.Object.DestroyImmediate(canvas);
        }

        internal void Teardown()
        {
            // This is guarded so the lists are cleared even if unsubscribing fails.
            try { ctx.Nav.OnFocusedItemChanged -= onFocus; }
            catch (Exception ex) { Kit.WarnOnce("Almanac.strip.teardown", "The section row could not stop following the focus: " + ex.Message); }
            tabs.Clear();
            placed.Clear();
        }

        // lays the shown tabs left to right (centred where they fit), shows only those,
        // marks the current page, enables the arrows where another page waits, and
        // scrolls the row to the current tab
        internal void Layout(IReadOnlyList<SectionInfo> all, string currentId)
        {
            placed.Clear();
            total = 0f;
            List<float> widths = new List<float>();
            for (int i = 0; i < tabs.Count; i++)
            {
                SectionTab tab = tabs[i].Value;
                // A tab beyond the given list, or for a page that is off, is hidden and measured
                // as width 0. The loops below skip it.
                bool shown = i < all.Count && all[i].On;
                if (tab != null && tab.Rect.gameObject.activeSelf != shown)
                    tab.Rect.gameObject.SetActive(shown);
                float tw = shown && tab != null ? tab.PreferredWidth() : 0f;
                widths.Add(tw);
                total += tw;
            }
            // The arrow slot is the wider of the two arrows, and never less than 16.
            float arrow = Mathf.Max(new float[] { left?.sizeDelta.x ?? 0f, right?.sizeDelta.x ?? 0f, 16f });
            // The row scrolls only when it overflows and both arrows exist. For example, with
            // width 600 and arrow 24 the clip starts at 26 and is 548 wide.
            scrolling = total > width && left != null && right != null;
            float edge = scrolling ? arrow + ArrowGap : 0f;
            float span = scrolling ? width - 2f * (arrow + ArrowGap) : width;
            HubWindowBuilder.Place(clip, edge, 0f, span, height);
            left?.gameObject.SetActive(scrolling);
            right?.gameObject.SetActive(scrolling);
            if (scrolling)
            {
                PlaceArrow(left, 0f, arrow);
                PlaceArrow(right, width - arrow, arrow);
            }
            // When the tabs fit, they are centred: span 600 and total 480 give x = 60. If they
            // overflow without arrows, x goes negative.
            float x = scrolling ? 0f : Mathf.Round((span - total) / 2f);
            for (int i = 0; i < tabs.Count; i++)
            {
                SectionTab tab = tabs[i].Value;
                if (tab == null || widths[i] <= 0f) continue;
                HubWindowBuilder.Place(tab.Rect, x, 0f, widths[i], height);
                tab.SetActive(tabs[i].Key == currentId);
                placed[tabs[i].Key] = new KeyValuePair<float, float>(x, widths[i]);
                x += widths[i];
            }
            HubWindowBuilder.Place(row, 0f, 0f, Mathf.Max(span, total), height);
            string first = null, last = null;
            for (int i = 0; i < tabs.Count; i++)
                if (widths[i] > 0f) { if (first == null) first = tabs[i].Key; last = tabs[i].Key; }
            // With no shown tab, first and last are null and both arrows stay enabled.
            SetArrow(left, currentId != first);
            SetArrow(right, currentId != last);
            // The offset is reset when not scrolling, so the next overflow starts from the left.
            if (!scrolling) offset = 0f;
            ScrollTo(currentId);
        }

        // places an arrow vertically centred; one mirrored by a negative scale is placed
        // from its right edge
        private void PlaceArrow(RectTransform arrow, float x, float w)
        {
            // A negatively scaled arrow extends left from its position, so it is shifted by its
            // width. For example, x 576 and w 24 place it at 600.
            bool mirrored = arrow.localScale.x < 0f;
            float ax = mirrored ? x + w : x;
            HubWindowBuilder.Place(arrow, ax, Mathf.Floor((height - arrow.sizeDelta.y) / 2f), w, arrow.sizeDelta.y);
        }

        private static void SetArrow(RectTransform arrow, bool on)
        {
            if (arrow == null) return;
            LazyButton b = arrow.GetComponent<LazyButton>();
            if (b != null && b.interactable != on) b.interactable = on;
        }

        // keeps the named tab inside the clipped window; without scrolling the row rests at zero
        private void ScrollTo(string id)
        {
            KeyValuePair<float, float> box;
            // An unknown id, or no scrolling, puts the row back at zero and leaves offset as it
            // was.
            if (!scrolling || !placed.TryGetValue(id, out box)) { row.anchoredPosition = new Vector2(0f, 0f); return; }
            float win = clip.sizeDelta.x;
            if (box.Key < offset) offset = box.Key;
            // The row scrolls only as far as needed. With window 548, offset 0 and a tab at 600
            // that is 80 wide, offset becomes 132.
            if (box.Key + box.Value > offset + win) offset = box.Key + box.Value - win;
            // The clamp keeps the row from scrolling past either end.
            offset = Mathf.Clamp(offset, 0f, Mathf.Max(0f, total - win));
            row.anchoredPosition = new Vector2(-Mathf.Round(offset), 0f);
        }

        // scrolls to the tab holding the focused item, if any
        private void FocusChanged(GamepadNavigationItem item)
        {
            if (item == null || !scrolling) return;
            foreach (KeyValuePair<string, SectionTab> pair in tabs)
                if (pair.Value != null && item.transform.IsChildOf(pair.Value.Rect))
                { ScrollTo(pair.Key); return; }
        }
    }
}
