/*
 * Builds a scrolling week list in a hub page section: one backing panel, icon and name per day,
 * with that day's lines stacked below, plus search over those lines and scrolling to a found day.
 * Build stores the context and creates the scroll list. Show prepares the week data and calls
 * Render, which destroys everything made by the previous render, rebuilds it and records each
 * day's top offset in dayTop. Find reuses the last days read unless AlmanacPage.Showing has
 * changed, and Reveal scrolls to a day only once a Render has placed it.
 */
using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.UI
{
    /// <summary>The calendar's week: one entry per day with its lines below it. Today's backing is tinted, days without lines are dimmed, and each day is one focus stop.</summary>
    internal sealed class WeekView : ISection, ISearchable
    {
        /// <summary>
        /// Also sets each day's minimum height, since a day never ends less than IconSize plus 8
        /// below its top.
        /// </summary>
        private const float IconSize = 30f;
        /// <summary>
        /// Gap between consecutive lines of one day; after a day's last line only 1 is added.
        /// </summary>
        private const float EntryGap = 7f;

        private PageContext ctx;
        private RectTransform content;
        private float width;
        /// <summary>
        /// Days last read by Render or Find; Find reuses them while lastShowing still equals
        /// AlmanacPage.Showing.
        /// </summary>
        private List<Almanac.Data.WeekDay> lastDays;

        public string Title() => Strings.Get("sec_week");

        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            width = area.sizeDelta.x;
            content = HubWindowBuilder.ScrollList(area, "AlmanacWeek", 0f, 48f);
            // Reads the ScrollRect from two levels above the content, so the list content must sit
            // in that position.
            HubWindowBuilder.FollowFocus(content.parent.parent.GetComponent<ScrollRect>(), ctx.Nav);
        }
        /// <summary>
        /// Prepare runs first so the Days call inside Render reads freshly prepared data.
        /// </summary>
        public void Show() { Almanac.Data.Week.Prepare(); Render(); }

        private readonly List<GameObject> parts = new List<GameObject>();
        /// <summary>
        /// Top offset of each day by DayId, filled by Render and read by Reveal; a repeated DayId
        /// keeps the later day's offset.
        /// </summary>
        private readonly Dictionary<string, float> dayTop = new Dictionary<string, float>(System.StringComparer.Ordinal);
        /// <summary>
        /// Starts at -1 so the first Find reads the week itself.
        /// </summary>
        private int lastShowing = -1;

        private void Render()
        {
            // Does nothing before Build or after Teardown.
            if (content == null || ctx == null) return;
            // Destroy only takes effect at frame end, so parts are hidden first to keep them from
            // showing beside the new ones this frame.
            foreach (GameObject part in parts) if (part != null) { part.SetActive(false); Object.Destroy(part); }
            parts.Clear();
            dayTop.Clear();

            var y = 0f;
            // The backings go behind everything else in the list.
            var backs = Widgets.Rect(content, "DayBacks");
            (backs.anchorMin, backs.anchorMax) = (Vector2.zero, Vector2.one);
            backs.offsetMin = Vector2.zero;
            backs.offsetMax = Vector2.zero;
            backs.SetAsFirstSibling();
            parts.Add(backs.gameObject);

            List<Almanac.Data.WeekDay> days;
            try
            {
                days = Almanac.Data.Week.Days();
                lastDays = days;
                // On failure these keep their earlier values and an empty week is drawn.
                lastShowing = AlmanacPage.Showing;
            }
            catch (System.Exception exception)
            {
                Kit.Log.LogError("Reading the week failed: " + exception);
                days = new List<Almanac.Data.WeekDay>();
            }

            foreach (var day in days)
            {
                var top = y;
                dayTop[day.DayId] = top;

                // Backings are children of the DayBacks rect, which is in parts, so they go when
                // it is destroyed.
                var back = Widgets.Panel(backs, "DayBack",
                    day.Today ? new Color(0.88f, 0.67f, 0.42f, 0.12f) : new Color(0, 0, 0, 0.12f));

                var icon = Widgets.Icon(content, "DayIcon", day.Icon, IconSize);
                parts.Add(icon.gameObject);
                if (day.Lines.Count == 0) icon.color = new Color(1f, 1f, 1f, 0.4f);
                HubWindowBuilder.Place(icon.rectTransform, 6f, y + 4f, IconSize, IconSize);

                var name = Widgets.Label(content, "DayName",
                    day.Today ? "small_font_bold-sub_header_2" : "small_font_bold-sub_header_1",
                    TextAlignmentOptions.Left);
                parts.Add(name.gameObject);
                name.text = day.Name + (day.Today ? " (" + Strings.Get("today") + ")"
                    : (day.Tomorrow ? " (" + Strings.Get("tomorrow") + ")" : ""));
                if (day.Lines.Count == 0)
                    name.color = new Color(name.color.r, name.color.g, name.color.b, 0.5f);
                var nameLeft = 44f;
                var namePitch = Lay.Pitch(name);
                Lay.LineBox(name, nameLeft, y + 4f, width - nameLeft - 4f, namePitch);
                // Moves past a 4 top pad, the name's pitch and a 2 gap; with a pitch of 20, y
                // grows by 26.
                y += 4f + namePitch + 2f;

                for (var i = 0; i < day.Lines.Count; i++)
                {
                    var line = day.Lines[i];
                    var iconTop = y;
                    // Line text starts at 62, indented 18 past the name.
                    var left = nameLeft + 18f;

                    var text = Widgets.Label(content, "DayLine", "small_font-regular_text_1", TextAlignmentOptions.TopLeft);
                    parts.Add(text.gameObject);
                    text.textWrappingMode = TextWrappingModes.Normal;
                    text.overflowMode = TextOverflowModes.Overflow;
                    text.text = line.Text + (string.IsNullOrEmpty(line.Status) ? "" : "  (" + line.Status + ")");
                    var lineH = Lay.Pitch(text);

                    if (line.Icon != null)
                    {
                        var picture = Widgets.Icon(content, "LineIcon", line.Icon, 24f);
                        Widgets.Outline(picture, Widgets.GameOutline);
                        parts.Add(picture.gameObject);
                        // The picture sits at 40 and is centred on the text's first line; the
                        // fallback dot sits at 50.
                        HubWindowBuilder.Place(picture.rectTransform, nameLeft - 4f, Lay.Mid(iconTop, lineH, 24f), 24f, 24f);
                    }
                    else
                    {
                        var dot = Widgets.Panel(content, "LineDot", text.color);
                        parts.Add(dot.gameObject);
                        HubWindowBuilder.Place(dot.rectTransform, nameLeft + 6f, Lay.Mid(iconTop, lineH, 4f), 4f, 4f);
                    }

                    // With a width of 400 the text gets 332, leaving 6 at the right edge.
                    var innerWidth = width - left - 6f;
                    var lineBox = Lay.LineOf(text);
                    // Measure the wrap at its real width up front and reserve the whole
                    // height now, so the reserved room never depends on a later layout
                    // pass catching up with an empty clip.
                    try { lineBox = Mathf.Max(lineBox,
                              Mathf.Ceil(text.GetPreferredValues(text.text, innerWidth, 0f).y)); }
                    catch { }
                    // If measuring throws, the one-line box is kept.
                    var textTop = Lay.WrapTop(text, iconTop, lineH);
                    HubWindowBuilder.Place(text.rectTransform, left, textTop, innerWidth, lineBox);

                    // When the text starts at iconTop and its line box equals its pitch, the
                    // middle term is zero. A two-line box of 40 then moves y to iconTop plus 40
                    // plus the 7 gap.
                    y = textTop + lineBox + (lineH - Lay.LineOf(text) - (textTop - iconTop))
                        + (i < day.Lines.Count - 1 ? EntryGap : 1f);
                }

                // A day without lines and a name pitch of 20 reaches only top plus 26. It is
                // raised to top plus 38, then 4 more is added, and its backing is drawn 39 high.
                y = Mathf.Max(y, top + IconSize + 8f) + 4f;
                HubWindowBuilder.Place(back.rectTransform, 0f, top, width, y - top - 3f);
                back.name = "Day_" + day.DayId;
                // The day is the unit, not its lines, so walking the list rests on each day once.
                if (Widgets.PadStops) Widgets.Focusable(back.rectTransform, back, () => { });
            }

            // The list height is the total laid out, and the view returns to the top.
            content.sizeDelta = new Vector2(0f, y);
            content.anchoredPosition = Vector2.zero;
        }

        public List<SearchHit> Find(string query, int max)
        {
            var hits = new List<SearchHit>();
            // Reads the week again when it was never read or the page now shows something else.
            if (lastDays == null || lastShowing != AlmanacPage.Showing)
            {
                Almanac.Data.Week.Prepare();
                lastDays = Almanac.Data.Week.Days();
                lastShowing = AlmanacPage.Showing;
            }
            foreach (var day in lastDays)
                foreach (var line in day.Lines)
                {
                    var plain = SearchText.Plain(line.Text);
                    if (!SearchText.Matches(plain, query)) continue;
                    // Target is the DayId that Reveal looks up in dayTop, and a line without an
                    // icon takes its day's icon.
                    hits.Add(new SearchHit { SectionId = "week", Target = day.DayId,
                        Label = SearchText.Short(plain, 90), Right = day.Name, Icon = line.Icon ?? day.Icon });
                    // The count is checked after adding, so a max of zero or less still returns
                    // one hit when any line matches.
                    if (hits.Count >= max) return hits;
                }
            return hits;
        }

        public void Reveal(SearchHit hit)
        {
            // Hits for days not placed by the last Render are ignored.
            if (content == null || !dayTop.TryGetValue(hit.Target, out var top)) return;
            // Rounded so the list comes to rest on a whole pixel.
            var viewport = (content.parent as RectTransform)?.rect.height ?? 0f;
            // The offset is capped at the list height minus the viewport: with 1000 and 300, a top
            // of 850 rests at 700.
            content.anchoredPosition = new Vector2(0f,
                Mathf.Round(Mathf.Clamp(top, 0f, Mathf.Max(0f, content.sizeDelta.y - viewport))));
        }

        public void Hide() { }
        /// <summary>
        /// Only drops tracking and references without destroying objects; Render stays inert until
        /// Build runs again.
        /// </summary>
        public void Teardown() { parts.Clear(); dayTop.Clear(); content = null; ctx = null; }
        /// <summary>
        /// No keys are handled, so every key passes on to the caller.
        /// </summary>
        public bool Key(GameKey key) => false;
        public bool Back() => false;
        public List<LazyGameKeyTip> Tips() => new List<LazyGameKeyTip>();
        public void Tick() { }
    }
}
