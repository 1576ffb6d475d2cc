using System.Collections.Generic;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MelviRix;
using static MelviRix.HubWindowBuilder;

namespace Almanac.UI
{
    /// <summary>
    /// An action offered on a container row: its label, where its tooltip text comes from, and what
    /// a press does.
    /// </summary>
    internal sealed class ChestRowAction
    {
        internal readonly string Label;
        internal readonly System.Func<string> Tip;
        internal readonly System.Func<bool> Press;
        internal ChestRowAction(string label, System.Func<string> tip, System.Func<bool> press)
        {
            Label = label; Tip = tip; Press = press;
        }
    }

    /// <summary>
    /// Lays a card out top to bottom inside one scroll area: titles, boxed name → value rows and
    /// text. Everything it builds is kept so a page change can tear it down together.
    /// </summary>
    internal sealed class CardWriter
    {
        internal const float Pad = 2f, Inset = 6f, SectionGap = 8f;

        private readonly ScrollRect scroll;

        /// <summary>Right-aligned counts, sized together by Finish.</summary>
        private readonly List<(TMP_Text name, TMP_Text count)> countRows = new List<(TMP_Text, TMP_Text)>();
        /// <summary>Right-aligned register values, sized together by Finish.</summary>
        private readonly List<(TMP_Text name, TMP_Text value)> valueRows = new List<(TMP_Text, TMP_Text)>();

        /// <summary>Everything the card builds, kept so a page change can tear it down cleanly.</summary>
        private readonly List<GameObject> parts = new List<GameObject>();

        /// <summary>
        /// Gamepad stops from top to bottom; each inner list is one stop, holding the targets that
        /// share a row.
        /// </summary>
        private readonly List<List<GamepadNavigationItem>> stops = new List<List<GamepadNavigationItem>>();

        internal IReadOnlyList<GameObject> Parts => parts;

        internal CardWriter(PageContext ctx, RectTransform area, string name)
        {
            Area = area;
            Width = area.sizeDelta.x;
            Content = HubWindowBuilder.ScrollList(area, "AlmanacCardScroll_" + name, 0, 32f);
            scroll = Content.parent.parent.GetComponent<ScrollRect>();
            HubWindowBuilder.FollowFocus(scroll, ctx.Nav);
        }

        internal RectTransform Area { get; }
        internal RectTransform Content { get; }
        internal float Width { get; }
        internal float Y;

        /// <summary>Where the content is scrolled to, rounded and kept inside its range.</summary>
        internal float ScrollPos
        {
            get => Content.anchoredPosition.y;
            set
            {
                float view = scroll.viewport != null ? scroll.viewport.rect.height : 0;
                // The position is kept between 0 and the content height less the viewport. For
                // example, content 500 in a 300 viewport allows 0 to 200, so 250.6 becomes 200.
                // Content shorter than the viewport always pins to 0.
                Content.anchoredPosition =
                    new Vector2(0, Mathf.Round(Mathf.Clamp(value, 0, Mathf.Max(0, Content.sizeDelta.y - view))));
            }
        }

        internal void Clear()
        {
            // Destroy only takes effect at the end of the frame. Deactivating first hides the old
            // card at once and fires OnDisable, so a PerkHover tooltip closes with it.
            foreach (GameObject go in parts)
                if (go != null) { go.SetActive(false); Object.Destroy(go); }

            parts.Clear();
            countRows.Clear();
            valueRows.Clear();
            stops.Clear();
            // The next build starts again from the top of the content.
            Y = 0;
        }

        /// <summary>Adopt a child for the card's lifetime and hand it back.</summary>
        internal T Keep<T>(T c) where T : Component { parts.Add(c.gameObject); return c; }

        /// <summary>
        /// Record one stop. A null item counts as nothing, so callers don't have to filter their
        /// lists.
        /// </summary>
        internal void Stop(GamepadNavigationItem item)
        {
            if (item != null) stops.Add(new List<GamepadNavigationItem> { item });
        }
        internal void StopRow(List<GamepadNavigationItem> row)
        {
            row.RemoveAll(i => i == null);
            if (row.Count > 0) stops.Add(row);
        }

        /// <summary>The first stop, for a card's opening cursor.</summary>
        internal GamepadNavigationItem FirstStop() => stops.Count > 0 ? stops[0][0] : null;

        /// <summary>The first target of the stop after the item's own, or null when there is none or
        /// the card doesn't know the item.</summary>
        internal GamepadNavigationItem StopAfter(GamepadNavigationItem item)
        {
            // A null item, or one in no stop, gives null.
            for (int i = 0; i < stops.Count; i++)
                if (item != null && stops[i].Contains(item))
                    return i + 1 < stops.Count ? stops[i + 1][0] : null;
            return null;
        }
        /// <summary>Whether item shares a stop with rowMember.</summary>
        internal bool InRow(GamepadNavigationItem item, GamepadNavigationItem rowMember)
        {
            // The first stop holding rowMember decides; later stops are never checked.
            foreach (List<GamepadNavigationItem> row in stops)
                if (rowMember != null && row.Contains(rowMember))
                    return item != null && row.Contains(item);
            return false;
        }

        /// <summary>Size the columns and the content, restore the scroll if asked, and knit each
        /// stop's targets to the previous and next stops, with right links between the targets that
        /// share a stop.</summary>
        internal void Finish(float? keepScroll)
        {
            Column(countRows, 40, 0.5f);
            Column(valueRows, 30, 0.45f);
            // The height must be set before ScrollPos, because its clamp reads
            // Content.sizeDelta.y. The reset means a null keepScroll opens at the top.
            Content.sizeDelta = new Vector2(0, Y + Pad);
            Content.anchoredPosition = Vector2.zero;
            if (keepScroll.HasValue) ScrollPos = keepScroll.Value;

            for (int i = 0; i < stops.Count; i++)
            {
                foreach (GamepadNavigationItem it in stops[i])
                {
                    // Links left by an earlier Finish on the same items are dropped first, so
                    // stale targets never survive a rebuild.
                    it.ResetCustomDirections();
                    // Stops never hold an empty list (Stop and StopRow drop nulls and empties), so
                    // [0] is always there. Up and down always land on the first target of the
                    // neighbouring stop.
                    if (i > 0) it.SetCustomDirectionItem(GUIDirection.UP, stops[i - 1][0], false);
                    if (i + 1 < stops.Count) it.SetCustomDirectionItem(GUIDirection.DOWN, stops[i + 1][0], false);
                }

                // Right links chain each target in a stop to the next one; the last target gets
                // none.
                for (int j = 0; j + 1 < stops[i].Count; j++)
                    stops[i][j].SetCustomDirectionItem(GUIDirection.RIGHT, stops[i][j + 1], true);
            }
        }

        // ---------------------------------------------------------------- content

        /// <summary>
        /// A section title. Returns its top so an interactive title can size its own target behind it.
        /// </summary>
        internal float Title(string text)
        {
            Y += Pad;
            TMP_Text t = Keep(Widgets.Label(Content, "CardTitle", "small_font_bold-sub_header_1",
                TextAlignmentOptions.MidlineLeft));
            t.text = text;
            t.overflowMode = TextOverflowModes.Ellipsis;

            float pitch = Lay.Pitch(t);
            float top = Y;
            Lay.LineBox(t, Pad, top, Width - 2 * Pad, pitch);
            // A title takes its pitch plus one pad above and one below.
            Y += pitch + Pad;
            return top;
        }

        /// <summary>
        /// Open a group of rows that one box will go behind. Returns the marker EndBox takes.
        /// </summary>
        internal (Image box, float top) BeginBox()
        {
            // The panel is created before the rows, so it sits earlier among its siblings and
            // draws behind them.
            Image box = Keep(Widgets.Panel(Content, "CardBox", Card.BoxColor));
            float top = Y;
            Y += Pad;
            return (box, top);
        }

        /// <summary>Close a group: lay its box down behind the rows since BeginBox's marker.</summary>
        internal void EndBox((Image box, float top) b)
        {
            Y += Pad;
            // The height runs from the marker through both pads. For example, with top 100 and
            // rows ending at 142, the box spans 100 to 144 and the next section starts at 152.
            Place(b.box.rectTransform, Pad, b.top, Width - 2 * Pad, Y - b.top);
            Y += SectionGap;
        }

        /// <summary>
        /// The shade laid down under every second row of a box; null for the rows without one.
        /// </summary>
        internal Image Zebra(int index)
        {
            // Only odd indices get a shade, so the first row is never shaded. It is made before
            // the row's own parts so it draws behind them.
            return (index % 2 == 1) ? Keep(Widgets.Panel(Content, "Zebra", Card.ZebraColor)) : null;
        }
        internal void PlaceZebra(Image shade, float top)
        {
            // Call this after the row is laid out; the shade spans from top to the current Y.
            if (shade != null) Place(shade.rectTransform, Pad, top, Width - 2 * Pad, Y - top);
        }

        /// <summary>
        /// Text at the card's width, less x and right. Wrapped text grows the card downward; text
        /// without wrapping ellipsizes and takes one line. Returns the text.
        /// </summary>
        internal TMP_Text Text(string text, string style, bool wrap = false, float x = Pad, float right = 0)
        {
            TMP_Text t = Keep(Widgets.Label(Content, "CardText", style,
                wrap ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft));
            t.text = text;
            // Labels let the pointer through to whatever lies behind them.
            Widgets.ClickThrough(t);

            float w = Width - x - Pad - right;
            float line = Lay.Pitch(t);
            if (!wrap)
            {
                t.overflowMode = TextOverflowModes.Ellipsis;
                Lay.LineBox(t, x, Y, w, line);
                Y += line;
                return t;
            }

            t.textWrappingMode = TMPro.TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            float h = Measure(t, w);
            float top = Lay.WrapTop(t, Y, line);
            Place(t.rectTransform, x, top, w, h);
            Y = top + h + (line - Lay.LineOf(t) - (top - Y));
            return t;
        }

        /// <summary>
        /// The wrapped height a label needs: one line, or the text's preferred height when that is
        /// larger. The preferred height is only asked of an active label; otherwise one line is used.
        /// </summary>
        internal static float Measure(TMP_Text t, float w)
        {
            try
            {
                // An inactive label can't be measured, so wrapped text in a hidden card reserves
                // only one line.
                if (t.gameObject.activeInHierarchy)
                    return Mathf.Max(Lay.LineOf(t), Mathf.Ceil(t.GetPreferredValues(t.text, w, 0).y));
            }
            catch { /* not settled */ }
            return Lay.LineOf(t);
        }

        /// <summary>A right-aligned count on the name's line, registered for Finish to size.</summary>
        internal TMP_Text Count(TMP_Text name, string text, string style, float lineTop, float pitch)
        {
            TMP_Text t = Keep(Widgets.Label(Content, "CardCount", style,
                TextAlignmentOptions.MidlineRight));
            t.text = text;
            Widgets.ClickThrough(t);   // a display, not a target
            // The x and width of 40 only hold until Finish; Column then moves and resizes every
            // registered count.
            Lay.LineBox(t, name.rectTransform.anchoredPosition.x, lineTop, 40, pitch);
            countRows.Add((name, t));
            return t;
        }
        /// <summary>
        /// A right-aligned value in a register, on the name's line. Registered for Finish to size.
        /// </summary>
        internal TMP_Text Value(TMP_Text name, string text, string style,
            float lineTop, float pitch)
        {
            TMP_Text t = Keep(Widgets.Label(Content, "CardValue", style,
                TextAlignmentOptions.MidlineRight));
            t.text = text;
            Widgets.ClickThrough(t);   // a display, not a target
            // As with Count, Column replaces this placement when Finish runs.
            Lay.LineBox(t, name.rectTransform.anchoredPosition.x, lineTop, 40, pitch);
            valueRows.Add((name, t));
            return t;
        }

        /// <summary>
        /// Fit the right-hand columns to their register's widest value and give what's left to the
        /// names, one rule for count and value: only up to what the column needs, capped as a share
        /// so a word that won't fit ellipsizes instead.
        /// </summary>
        private void Column(List<(TMP_Text name, TMP_Text col)> list, float min, float maxShare)
        {
            if (list.Count == 0)
                return;

            float colW = min;
            foreach ((TMP_Text _, TMP_Text col) in list)
                try
                {
                    // Inactive or failing values are left out, so the column may fall back to min.
                    if (col != null && col.gameObject.activeInHierarchy)
                        colW = Mathf.Max(colW, Mathf.Ceil(col.GetPreferredValues(col.text).x) + 2);
                }
                catch { }

            // The cap is applied after the minimum, so on a narrow card it wins over min. For
            // example, a width of 300 at 0.45 caps at 135.
            colW = Mathf.Min(colW, Mathf.Floor(Width * maxShare));

            // For example, with width 300 and colW 62, names must end by 230 and columns start
            // there.
            float nameRight = Width - Pad - Inset - colW;
            foreach ((TMP_Text name, TMP_Text col) in list)
            {
                if (name == null || col == null)
                    continue;
                RectTransform cr = col.rectTransform;
                cr.anchoredPosition = new Vector2(nameRight, cr.anchoredPosition.y);
                cr.sizeDelta = new Vector2(colW, cr.sizeDelta.y);
                col.overflowMode = TextOverflowModes.Ellipsis;  // an outlier ellipsizes, never the layout

                RectTransform nr = name.rectTransform;
                // Names stop 8 short of the column and are never narrower than 20, even when
                // indented past nameRight.
                nr.sizeDelta = new Vector2(Mathf.Max(20, nameRight - 8 - nr.anchoredPosition.x),
                    nr.sizeDelta.y);
            }
        }

        // ---------------------------------------------------------------- interactive rows

        /// <summary>
        /// An invisible whole-row target that runs onClick and shows tip. Unity's own navigation is
        /// switched off for it; the card's stops handle the gamepad.
        /// </summary>
        internal Image ClickRow(string name, float top, float height, System.Action onClick,
            System.Func<string> tip)
        {
            Image row = Keep(Widgets.Panel(Content, name, new Color(1, 1, 1, 0), true));
            Place(row.rectTransform, Pad, top, Width - 2 * Pad, height);

            Button b = row.gameObject.AddComponent<Button>();
            Widgets.RowTarget(row);
            b.transition = Selectable.Transition.None;
            // Unity's automatic navigation is off so it can't pick targets that contradict the
            // stops Finish links.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(() => Safety.Guard("Almanac", onClick));

            Stop(Widgets.Focusable(row.rectTransform, row, onClick, tip));
            // With no tip there is no hover tooltip.
            if (tip != null) HoverTip.Attach(row, tip);
            return row;
        }
    }

    /// <summary>
    /// Shows a perk's tooltip while the pointer is over the object it's attached to.
    /// </summary>
    internal sealed class PerkHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private PerkDef perk;

        /// <summary>Attach to go, or reuse the one already there, and point it at perk.</summary>
        internal static void Attach(GameObject go, PerkDef perk)
        {
            (go.GetComponent<PerkHover>() ?? go.AddComponent<PerkHover>()).perk = perk;
        }

        /// <summary>Hide the tooltip only when it's showing at target.</summary>
        internal static void HideAt(RectTransform target)
        {
            // A row only closes a tooltip that is showing at itself, so leaving one row doesn't
            // hide one another row has since opened.
            if (target != null && UITooltip.IsTooltipShowingAtTarget(target))
                UITooltip.Hide();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Safety.Guard("Almanac", () =>
            {
                if (perk != null)
                    UITooltip.ShowPerk(perk, (RectTransform)transform);
            });
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Safety.Guard("Almanac", () => HideAt((RectTransform)transform));
        }

        /// <summary>
        /// Disabling the object, as Clear does, closes its tooltip without a pointer exit.
        /// </summary>
        private void OnDisable() => Safety.Guard("Almanac", () => HideAt((RectTransform)transform));
    }

}
