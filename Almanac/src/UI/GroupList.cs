// GroupList.cs — the Bestiary's left page list: every row built once as fixed-height
// components and then only RE-DRESSED on scroll — zero Instantiate/Destroy after creation.
//
// ScrollPos totals are 2px strides + 4px group starts, so follow-to-selection maths
// works on the row tops alone.
using System;
using System.Collections.Generic;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelviRix;

namespace Almanac.UI;

/// <summary>One grouped scroll list with a fixed row pool.</summary>
internal sealed class GroupList
{
    internal const float HeaderHeight = 26;
    internal const float ItemHeight = 22;
    internal const float Indent = 28;      // item/header text inset (icon slot included)
    private const float HeaderIcon = 24;
    private const float ItemIcon = 20;
    private const float Gap = 2;
    private const float Inset = 2;

    private sealed class RowView
    {
        internal RectTransform Root; internal Image Back; internal Image Icon;
        internal TMP_Text Text; internal TMP_Text Right;
        internal GamepadNavigationItem Nav;
        internal Entry Entry;
        internal int ItemIndex;
        internal string TextStyle = "", RightStyle = "";
    }

    /// <summary>
    /// A list line. An empty Key makes it a heading or a plain line that cannot be picked.
    /// </summary>
    internal sealed class Entry
    {
        internal string Key = "";
        internal bool Header;
        internal string Text = "";
        internal string TextStyle = "small_font-regular_text_1";
        internal Sprite Icon;
        internal string Right;
        internal string RightStyle = "small_font-regular_text_3";
        internal Func<string> Tip;
    }

    private readonly string name;
    private readonly RectTransform area;
    private readonly RectTransform content;
    private readonly ScrollRect scroll;
    private readonly Action<Entry> onPick;
    private readonly List<RowView> pool = new List<RowView>();
    private readonly List<Entry> entries = new List<Entry>();
    private readonly List<float> tops = new List<float>();

    internal string Selected;
    /// <summary>The control a pad reaches this list from — the headline row above.</summary>
    internal GamepadNavigationItem Above;

    internal GroupList(PageContext ctx, RectTransform area, string name, Action<Entry> onPick)
    {
        this.name = name; this.area = area; this.onPick = onPick;
        content = HubWindowBuilder.ScrollList(area, "AlmanacGroupList_" + name, 0, 44);
        // The ScrollRect sits two levels above the content, so this lookup depends on that
        // nesting.
        scroll = content.parent.parent.GetComponent<ScrollRect>();
        HubWindowBuilder.FollowFocus(scroll, ctx.Nav);
    }

    internal bool Shown => scroll.gameObject.activeSelf;
    internal IReadOnlyList<Entry> Entries => entries;

    internal void SetShown(bool on)
    { if (scroll.gameObject.activeSelf != on) scroll.gameObject.SetActive(on); }

    /// <summary>Stretches the list's viewport to the given top offset (below the
    /// headline row), full width to the area's right edge.</summary>
    internal void Layout(float top)
    => HubWindowBuilder.Place((RectTransform)scroll.transform, 0, top,
        area.sizeDelta.x, Mathf.Max(0, area.sizeDelta.y - top));

    internal float ScrollPos
    {
        get => content.anchoredPosition.y;
        set
        {
            float view = scroll.viewport != null ? scroll.viewport.rect.height : 0;
            // Clamped between the top and the last full view, then rounded to a whole pixel. With
            // 500 of content and a 300 view, 250 becomes 200.
            content.anchoredPosition = new Vector2(0, Mathf.Round(Mathf.Clamp(value, 0, Mathf.Max(0, content.sizeDelta.y - view))));
        }
    }

    /// <summary>Re-dresses the pooled rows for a new entry set (page switch, search,
    /// or Follow going on/off): zero component creation after the first rows.</summary>
    internal void SetEntries(List<Entry> list)
    {
        entries.Clear(); entries.AddRange(list);
        tops.Clear();
        float areaW = area.sizeDelta.x;
        float top = 0; int item = 0;
        while (pool.Count < entries.Count) pool.Add(NewRow(pool.Count));
        for (int i = 0; i < pool.Count; i++)
        {
            RowView v = pool[i];
            // Spare rows are hidden and let go of their entries; the pool only ever grows.
            if (i >= entries.Count)
            {
                v.Entry = null;
                if (v.Root.gameObject.activeSelf) v.Root.gameObject.SetActive(false);
                continue;
            }
            Entry e = entries[i];
            // Every header after the first gets 4 more pixels above it: a header at 0, items at 28
            // and 52, the next header at 80.
            if (i > 0 && e.Header) top += 4;
            float h = e.Header ? HeaderHeight : ItemHeight;
            tops.Add(top);
            v.Entry = e;
            // ItemIndex counts within a group and each header restarts it, so stripes begin afresh
            // under each heading; headers themselves get -1.
            v.ItemIndex = e.Header ? -1 : item++;
            if (e.Header) item = 0;
            if (!v.Root.gameObject.activeSelf) v.Root.gameObject.SetActive(true);
            HubWindowBuilder.Place(v.Root, 0, top, areaW, h);
            Fill(v, e, areaW, h);
            top += h + Gap;
        }
        // The height includes the gap after the last row.
        content.sizeDelta = new Vector2(0, Mathf.Max(0, top));
        MarkRows();
        LinkNavigation();
    }

    private RowView NewRow(int n)
    {
        RowView v = new RowView();
        v.Root = Widgets.Rect(content, "AlmanacGroupRow" + n);
        v.Back = Widgets.Panel(v.Root, "Back", new Color(1, 1, 1, 0), true);
        RectTransform b = v.Back.rectTransform;
        b.anchorMin = Vector2.zero; b.anchorMax = Vector2.one; b.offsetMin = b.offsetMax = Vector2.zero;
        Button btn = v.Back.gameObject.AddComponent<Button>(); Widgets.RowTarget(v.Back);
        btn.transition = Selectable.Transition.None;
        btn.navigation = new Navigation { mode = Navigation.Mode.None };
        // List picks are routed through Safety.Guard, wrapped once per row.
        btn.onClick.AddListener(() => Safety.Guard("Almanac", () => Pick(v)));

        // The callbacks look up v.Entry when they run rather than holding an entry, so they follow
        // the row as it is re-dressed.
        v.Nav = Widgets.Focusable(b, v.Back, () => Pick(v),
            () => v.Entry?.Tip?.Invoke() ?? "", null);
        HoverTip.Attach(v.Back, () => v.Entry?.Tip?.Invoke() ?? "");

        v.Icon = Widgets.Icon(v.Root, "Icon", null, ItemIcon);
        Widgets.Outline(v.Icon, Widgets.GameOutline);
        v.Text = Widgets.Label(v.Root, "Text", "small_font-regular_text_1");
        v.Right = Widgets.Label(v.Root, "Right", "small_font-regular_text_3",
            TextAlignmentOptions.Right);
        foreach (TMP_Text t in new[] { v.Text, v.Right })
        { Widgets.ClickThrough(t); t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis; }
        // The style is the label's own (applied above), remembered so Fill only
        // restyles when it changes.
        v.TextStyle = "small_font-regular_text_1";
        v.RightStyle = "small_font-regular_text_3";
        return v;
    }

    private static void Restyle(TMP_Text t, ref string current, string style)
    { if (current != style) { HubWindowBuilder.SetStyle(t, style); current = style; } }

    private void Fill(RowView v, Entry e, float w, float h)
    {
        // Headers start at 2 and items at 30. The text then follows the icon by 6, at 32 and 56.
        float inset = e.Header ? Inset : Indent + 2;
        float icon = e.Header ? HeaderIcon : ItemIcon;
        v.Icon.sprite = e.Icon;
        v.Icon.enabled = e.Icon != null;
        // The icon centres on the row's line rather than on its top.
        HubWindowBuilder.Place(v.Icon.rectTransform, inset, Lay.Mid(0, h, icon), icon, icon);
        Widgets.Face(v.Icon);
        float start = inset + icon + 6;
        // Each row keeps the style its own entry calls for.
        Restyle(v.Text, ref v.TextStyle, e.TextStyle);
        Restyle(v.Right, ref v.RightStyle, e.RightStyle);
        v.Text.text = e.Text;
        v.Right.text = e.Right ?? "";
        v.Right.gameObject.SetActive(!string.IsNullOrEmpty(e.Right));
        v.Text.textWrappingMode = TextWrappingModes.NoWrap;
        v.Text.overflowMode = TextOverflowModes.Ellipsis;
        v.Right.textWrappingMode = TextWrappingModes.NoWrap;
        // The amount is never cut short, because its box is measured to fit.
        v.Right.overflowMode = TextOverflowModes.Overflow;
        // The amount takes what it asks, capped so a long sum never takes more than
        // about half the row from the name.
        float dw = 0;
        // The amount's width is measured and capped at 45% of the row, or is 60 when it cannot be
        // measured. In a 300 row a measured 48.2 gives 51, and the cap is 135.
        if (!string.IsNullOrEmpty(e.Right)) { dw = 60; try { if (v.Right.gameObject.activeInHierarchy) dw = Mathf.Min(Mathf.Floor(w * 0.45f), Mathf.Ceil(v.Right.GetPreferredValues(e.Right).x) + 2); } catch { } }
        // Both texts are laid onto the same line, centred in the row.
        float lineH = Lay.Pitch(v.Text);
        float lineTop = Lay.Mid(0, h, lineH), rightW = w - Inset - 4;
        Lay.LineBox(v.Right, rightW - dw, lineTop, dw, lineH);
        // With an amount, the name keeps 8 pixels from it and never shrinks below 20. An item in a
        // 300 row with a 51 wide amount gets 179.
        float textW = Mathf.Max(ItemIcon, rightW - dw - (dw > 0 ? 8f : 0) - start);
        Lay.LineBox(v.Text, start, lineTop, textW, lineH);
        // Rows without a key are not pad stops.
        v.Nav.Active = e.Key.Length > 0;
        v.Nav.enabled = e.Key.Length > 0;
        // Raycasts stay on, so keyless rows still show their tips on hover.
        v.Back.raycastTarget = true;
    }

    private void Pick(RowView v)
    {
        // Headers, keyless rows and idle rows ignore clicks.
        if (v.Entry == null || v.Entry.Key.Length == 0) return;
        // The selection and tint change before the callback runs, so it sees the new state.
        Selected = v.Entry.Key;
        MarkRows();
        onPick(v.Entry);
    }

    /// <summary>Re-dresses only the selection tint (no rebuild).</summary>
    internal void MarkRows()
    {
        foreach (RowView v in pool)
        {
            if (v.Entry == null) continue;
            // A keyless row is never selected, even when Selected is empty.
            bool on = v.Entry.Key.Length > 0 && v.Entry.Key == Selected;
            v.Back.color = on ? Widgets.SelectedShade
                : (!v.Entry.Header && v.ItemIndex % 2 == 1 ? Card.ZebraColor : new Color(1, 1, 1, 0));
        }
    }

    /// <summary>Links the pickable rows into a pad chain: each row's Up leads to the one
    /// before it, the first row's Up to the control above, and that control's Down to the
    /// first row.</summary>
    private void LinkNavigation()
    {
        GamepadNavigationItem prev = null;
        GamepadNavigationItem first = null;
        for (int i = 0; i < entries.Count && i < pool.Count; i++)
        {
            RowView v = pool[i];
            // Links from an earlier entry set are cleared before new ones are made.
            v.Nav.ResetCustomDirections();
            if (v.Entry == null || v.Entry.Key.Length == 0) continue;
            if (prev != null)
                v.Nav.SetCustomDirectionItem(GUIDirection.Up, prev, true);
            else { first = v.Nav; if (Above != null) v.Nav.SetCustomDirectionItem(GUIDirection.Up, Above, false); }
            prev = v.Nav;
        }
        // first stays null when no row has a key.
        if (Above != null) Above.SetCustomDirectionItem(GUIDirection.Down, first, false);
    }

    /// <summary>The first pickable row's stopping point, for the page to thread other
    /// controls into the group's chain.</summary>
    internal GamepadNavigationItem FirstItem()
    { for (int i = 0; i < entries.Count && i < pool.Count; i++) if (entries[i].Key.Length > 0) return pool[i].Nav; return null; }

    internal GamepadNavigationItem ItemFor(string key)
    { for (int i = 0; i < entries.Count && i < pool.Count; i++) if (entries[i].Key == key) return pool[i].Nav; return null; }

    internal Entry EntryOf(GamepadNavigationItem item)
    {
        if (item == null) return null;
        for (int i = 0; i < entries.Count && i < pool.Count; i++) if (pool[i].Nav == item) return entries[i]; return null;
    }

    /// <summary>Scrolls the selected row into view (group headers count toward tops).</summary>
    internal void ScrollTo(string key)
    {
        int i = entries.FindIndex(e => e.Key == key);
        // An unknown key leaves the scroll where it is.
        if (i < 0 || i >= tops.Count) return;
        float view = scroll.viewport != null ? scroll.viewport.rect.height : 0;
        float rowTop = tops[i], rowBottom = rowTop + (entries[i].Header ? HeaderHeight : ItemHeight);
        float y = ScrollPos;
        // Keeps a 4 pixel margin. When a row is taller than the view, the top check runs last and
        // wins.
        if (rowBottom > y + view) y = rowBottom - view + 4;
        if (rowTop < y) y = rowTop - 4;
        ScrollPos = y;
    }

    /// <summary>
    /// Drops the references only; the row objects stay in the hierarchy.
    /// </summary>
    internal void Teardown() { pool.Clear(); entries.Clear(); }
}
