using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LazyBearTechnology;
using MelviRix;

namespace Almanac.UI;

/// <summary>A vertical block of bordered tables on the Graveyard page — the same panel,
/// rule, zebra stripe and scroll mirror, in the same monsters_tooltip palette which the
/// game uses for every box of a tooltip.
///
/// <para>The amounts are measured before anything is placed, and the widest of each size is
/// cut off a single shared line — so every number lines up on the right, however many places
/// it has and whatever the font renders. It works on the text itself and never assumes how
/// many glyphs an amount has. Nothing here knows what any glyph looks like.</para></summary>
internal sealed class GraveyardBoxes
{
    internal GraveyardBoxes(RectTransform content, List<GameObject> parts, float width, float y = 0)
    { this.content = content; this.parts = parts; this.width = width; Y = y; }

    /// <summary>Where the next piece of text starts downwards from the top of the page.</summary>
    internal float Y;

    /// <summary>Blank space between the border and what it holds, on every side.</summary>
    internal const float Inset = 6;
    /// <summary>The narrowest a row may be however little it holds.</summary>
    private const float RowMin = 20;
    /// <summary>Kept between the columns, which is also more than a letter can need.</summary>
    private const float ColumnGap = 12;
    /// <summary>The drawn rule between the amounts and their total.</summary>
    private static readonly Color RuleColor = new Color(0.59f, 0.55f, 0.53f, 0.6f);
    /// <summary>The gap between one box and the next.</summary>
    private const float SectionGap = 8;

    /// <summary>Every object the page built, so the page can take them all down again.</summary>
    private readonly List<GameObject> parts;
    private readonly RectTransform content;
    private readonly float width;

    /// <summary>
    /// Records the object so it is removed with the page, and hands the same component back so
    /// calls can be chained.
    /// </summary>
    internal T Keep<T>(T c) where T : Component
    { parts.Add(c.gameObject); return c; }

    internal void Log(string line) { }

    // ------------------------------------------------------------------ parts

    /// <summary>A line of the page as the game printed it. Measured lines are sized to what
    /// they say; wrapped ones keep the width they are given and the height they ask for.</summary>
    internal TMP_Text Line(string text, string style, float x = 0, float w = -1,
        bool wrap = false, TextAlignmentOptions align = TextAlignmentOptions.Left)
    {
        // A negative width runs the line to the page's right edge.
        if (w < 0) w = width - x;
        // Wrapped text always anchors top left, whatever alignment was asked for.
        TMP_Text t = Keep(Widgets.Label(content, "GraveLine", style, wrap ? TextAlignmentOptions.TopLeft : align));
        t.text = text; Log(text);
        float lh = Lay.Pitch(t);
        if (!wrap)
        { t.overflowMode = TextOverflowModes.Ellipsis; Lay.LineBox(t, x, Y, w, lh); Y += lh; return t; }
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Overflow;
        // Starts at one line's height, so a failed measurement still leaves room for a line.
        float box = Lay.LineOf(t);
        // Asked over the wrap width, so a text that wraps onto more lines keeps every one
        // of them inside its own box.
        try { box = Mathf.Max(box, Mathf.Ceil(t.GetPreferredValues(text, w, 0).y)); } catch { }
        float at = Lay.WrapTop(t, Y, lh);
        HubWindowBuilder.Place(t.rectTransform, x, at, w, box);
        Y = at + box + (lh - Lay.LineOf(t) - (at - Y));
        return t;
    }

    /// <summary>A heading, raised a notch on either side so it reads as one of the page's
    /// section titles rather than a line of rows.</summary>
    internal void Title(string text)
    {
        // Two pixels above and below set the heading apart from the rows.
        Y += 2;
        Line(text, "small_font_bold-sub_header_1");
        Y += 2;
    }

    /// <summary>One table — one panel, the game's tooltip colouring, a rule above the total,
    /// a heading and a zebra stripe. The total is the last of the rows.</summary>
    internal List<GamepadNavigationItem> Box(string title, List<BoxRow> rows, BoxRow total, string empty = null)
    {
        List<GamepadNavigationItem> stops = new List<GamepadNavigationItem>();
        if (title != null) Title(title);
        // Made before any row, so it comes first among its siblings and is drawn behind them. It
        // is placed only at the end, once the height is known.
        Image panel = Keep(Widgets.Panel(content, "GraveBox", Card.BoxColor, false));
        float top = Y;
        Y += 2;

        // An empty box keeps its panel; without a message the panel is only its 4 pixels of top
        // and bottom padding.
        if (rows.Count == 0 && total == null)
        {
            // The message is as wide as the column it replaces.
            if (empty != null)
                Line(empty, "small_font-regular_text_3", Inset, width - ColumnGap, wrap: true);
            Y += 2;
            HubWindowBuilder.Place(panel.rectTransform, 0, top, width, Y - top);
            Y += SectionGap;
            return stops;
        }

        // The amounts are measured before anything is placed; the widest of each column
        // decides where that column ends, so each column ends on the same line.
        // One probe per style, for this box only.
        Dictionary<string, TMP_Text> probes = new Dictionary<string, TMP_Text>(StringComparer.Ordinal);

        // A row's figure as the style renders it; zero when there is nothing to show.
        float Measured(string text, string style)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Probes are kept with the page's parts, so they are taken down with it.
            if (!probes.TryGetValue(style, out TMP_Text t))
            { t = Keep(Widgets.Label(content, "GraveProbe", style, TextAlignmentOptions.Left)); t.text = ""; probes[style] = t; }
            return Measure(t, text);
        }

        float amountW = 0, sumW = 0;
        // A copy, so appending the total leaves the caller's list as it was.
        List<BoxRow> all = new List<BoxRow>(rows);
        if (total != null) all.Add(total);
        foreach (BoxRow r in all)
        { amountW = Mathf.Max(amountW, Measured(r.Count, r.Style)); sumW = Mathf.Max(sumW, Measured(r.Value, r.ValueStyle ?? r.Style)); }
        // Every probe is hidden again; the figures it returned live in the rows now.
        foreach (TMP_Text p in probes.Values) p.gameObject.SetActive(false);
        // Columns are cut from the right edge. With width 300, sumW 50 and amountW 40, values
        // start at 244, counts at 192 and labels get 174. With no counts the labels get 226.
        float sumRight = width - Inset - sumW;
        float sumLeft = sumRight - (amountW > 0 ? ColumnGap + amountW : 0);
        // The label column is never narrower than 30, however wide the amounts are.
        float wordW = Mathf.Max(30, (amountW > 0 ? sumLeft : sumRight) - ColumnGap - Inset);

        for (int i = 0; i < all.Count; i++)
        {
            BoxRow row = all[i];
            // Only the total row gets the rule above it, and it never gets a stripe.
            bool last = total != null && i == all.Count - 1;
            if (last)
            { HubWindowBuilder.Place(Keep(Widgets.Panel(content, "GraveRule", RuleColor, false)).rectTransform, Inset, Y, width - ColumnGap, 1); Y += Inset; }

            // The total and the even rows stay clear; odd rows take the zebra colour.
            Image back = Keep(Widgets.Panel(content, "GraveRow",
                last || i % 2 == 0 ? new Color(1, 1, 1, 0) : Card.ZebraColor,
                row.Focus || row.Tip != null || row.Select != null));
            // A line with no amounts is told apart by what it has, and gets the whole
            // width to wrap in.
            bool stacked = string.IsNullOrEmpty(row.Count) && string.IsNullOrEmpty(row.Value);
            TMP_Text label = Keep(Widgets.Label(content, "GraveLabel", row.Style,
                stacked ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left));
            label.text = row.Label;
            Widgets.ClickThrough(label);
            float h = Lay.Pitch(label);
            // The line's metrics are variable, so a cell is sized to match and the text
            // centred on that, in both the wrapped and the unwrapped pass.
            float rowH = Mathf.Max(RowMin, h + 4);
            float rowTop = Y;
            if (stacked)
            {
                float wrapW = width - ColumnGap;
                label.textWrappingMode = TextWrappingModes.Normal;
                label.overflowMode = TextOverflowModes.Overflow;
                float lineH = Lay.LineOf(label);
                try { lineH = Mathf.Max(lineH, Mathf.Ceil(label.GetPreferredValues(row.Label, wrapW, 0).y)); } catch { }
                float extra = Mathf.Max(0, lineH - Lay.LineOf(label));
                // The row grows by whatever the wrap adds past one line. A 16 high line wrapping
                // to 48 gives an extra 32 and a row of 52.
                rowH = Mathf.Max(RowMin, h + 4 + extra);
                // Centred on the height of one line, so the first line sits where an unwrapped
                // label would and the extra lines hang below it.
                float lt = Lay.WrapTop(label, Lay.Mid(rowTop, rowH - extra, h), h);
                HubWindowBuilder.Place(label.rectTransform, Inset, lt, wrapW, lineH);
            }
            else
            {
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                Lay.LineBox(label, Inset, Lay.Mid(rowTop, rowH, h), wordW, h);
            }

            if (!string.IsNullOrEmpty(row.Count))
            {
                TMP_Text n = Keep(Widgets.Label(content, "GraveCount", row.Style, TextAlignmentOptions.Right));
                n.text = row.Count; Widgets.ClickThrough(n);
                Lay.LineBox(n, sumLeft, Lay.Mid(rowTop, rowH, h), amountW, h);
            }
            if (!string.IsNullOrEmpty(row.Value))
            {
                TMP_Text s = Keep(Widgets.Label(content, "GraveValue", row.ValueStyle ?? row.Style, TextAlignmentOptions.Right));
                s.text = row.Value; Widgets.ClickThrough(s);
                Lay.LineBox(s, sumRight, Lay.Mid(rowTop, rowH, h), sumW, h);
            }
            // Placed only now, once the row's height is settled.
            HubWindowBuilder.Place(back.rectTransform, 0, rowTop, width, rowH);
            back.transform.SetSiblingIndex(label.transform.GetSiblingIndex() - 1);
            if (row.Tip != null) HoverTip.Attach(back, row.Tip);
            if (row.Select != null)
            {
                // Pad-reachable through the shared row target, and routed through Safety.Guard.
                var select = row.Select;
                Button b = back.gameObject.AddComponent<Button>(); Widgets.RowTarget(back);
                // With no transition the stripe colour stays as set. With no navigation, pad
                // movement is left to the links Chain sets.
                b.transition = Selectable.Transition.None;
                b.navigation = new Navigation { mode = Navigation.Mode.None };
                b.onClick.AddListener(() => Safety.Guard("Almanac", () => select()));
            }
            // A row becomes a pad stop when it is focused, pickable, or has a tip while pad stops
            // are on. With nothing to pick, its action does nothing.
            if (row.Focus || row.Select != null || (row.Tip != null && Widgets.PadStops))
                stops.Add(Widgets.Focusable(back.rectTransform, back,
                    row.Select ?? new Action(() => { }), row.Tip, null));
            Log(row.Label + (row.Count != null ? " | " + row.Count : "") + (row.Value != null ? " | " + row.Value : ""));
            // The next row starts right below this one, however tall the wrap made it.
            Y = rowTop + rowH;
        }

        // Bottom padding matching the two pixels at the top.
        Y += 2;
        // One placement whose size and position describe the same box.
        HubWindowBuilder.Place(panel.rectTransform, 0, top, width, Y - top);
        Y += SectionGap;
        return stops;
    }

    /// <summary>Threads one pad line: Up/Down walk the stops a line at a time either way,
    /// starting under the given control. A mouse can reach anything; this is the pad's
    /// only way to.</summary>
    internal static void Chain(List<GamepadNavigationItem> stops, GamepadNavigationItem above = null)
    {
        // Starting from the given control links it to the first stop.
        GamepadNavigationItem prev = above;
        foreach (GamepadNavigationItem item in stops)
        {
            // Null stops are skipped, and the chain bridges over them.
            if (item == null) continue;
            if (prev != null)
            { prev.SetCustomDirectionItem(GUIDirection.Down, item, false); item.SetCustomDirectionItem(GUIDirection.Up, prev, false); }
            prev = item;
        }
    }

    /// <summary>An amount with its sign, written in the player's language.</summary>
    internal static string Signed(float v) { string a = Data.Graveyard.Fmt(Mathf.Abs(v)); return v > 0.0001f ? "+" + a : v < -0.0001f ? "-" + a : a; }

    // ------------------------------------------------------------------ amounts

    /// <summary>What a probe reports is whole pixels past the letters as measured, plus two
    /// more, so a column never runs short by a pixel. An inactive label cannot be measured
    /// and gets a fixed width instead.</summary>
    internal static float Measure(TMP_Text label, string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        try
        {
            // Rounded up and padded, so a measured 37.3 reports 40.
            return label.gameObject.activeInHierarchy
                ? Mathf.Ceil(label.GetPreferredValues(text).x) + 2
                : 40; // an inactive label always measures 0.
        }
        catch { return 40; }
    }

    internal static string Colored(string text, string style)
    {
        try
        {
            // An unknown style name returns the text unchanged.
            return Styles().TryGetValue(style, out TextStyle s) && s != null
                ? s.ApplyStyleToString(text, false, false) : text;
        }
        catch (Exception e) { Kit.WarnOnce("Almanac.graveyard.colour",
            "A text colour could not be read; plain text instead. " + e.Message); return text; }
    }

    /// <summary>
    /// Filled once, on first use; styles loaded after that are not seen.
    /// </summary>
    private static Dictionary<string, TextStyle> styles;
    private static Dictionary<string, TextStyle> Styles()
    {
        if (styles != null) return styles;
        styles = new Dictionary<string, TextStyle>(StringComparer.Ordinal);
        // FindObjectsOfTypeAll also returns loaded assets that are not placed in any scene.
        foreach (TextStyle s in Resources.FindObjectsOfTypeAll<TextStyle>())
            if (s != null && !styles.ContainsKey(s.name)) styles[s.name] = s;
        return styles;
    }
}

/// <summary>
/// One table row: Label on the left, Count in the middle column and Value in the right one. Value
/// uses ValueStyle when set and Style otherwise.
/// </summary>
internal sealed class BoxRow
{
    internal string Label = ""; internal string Count;
    internal string Value; internal string Style = "small_font-regular_text_1"; internal string ValueStyle;
    internal Func<string> Tip; internal Action Select; internal bool Focus;
}
