using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Almanac.Data;

namespace Almanac.UI
{
    // The sortable column layout. A column is a header and a set of cells; the header button sorts
    // by its SortKey. Narrow windows hide columns in their shrink order, name column never.
    internal sealed class WideTable
    {
        // One column: a header and, per row, cells (the name column is column 0 and draws the icon too).
        internal sealed class Column
        {
            internal string Id = "";
            internal Func<string> Head;             // translated header text, reread on each layout
            internal Func<string> Tip;              // optional hover text for the header
            internal float Width;
            internal float Min;
            internal int ShrinkOrder;               // 0 = never hide (the name column)
            internal bool Right;                    // right-align the cells (a number column)
            internal Func<TableRow, IComparable> SortKey;  // null: this column is not sortable
            internal bool FitContent;               // widen to the widest unshortened cell
            internal bool HideIfBlank;              // hide when every row is empty, "0" or "-"
        }

        // One row of cells and the target it opens.
        internal sealed class TableRow
        {
            internal string ItemId;                 // non-null: the name column draws the game's item icon
            internal Sprite Icon;                   // used instead when non-null (sections without items)
            internal string[] Cells;
            internal string[] CellStyles;           // per cell; null: the whole row uses the plain column style
            internal object Data;
            internal Func<string> Tip;              // the row's own tooltip, shown first
            internal string Target = "";            // what Selected matches
        }

        private const float HeadHeight = 22f;
        private const float RowHeight = 30f;
        private const float RowGap = 2f;
        private const float Inset = 4f;
        private const float ColumnGap = 8f;
        private const float NameMin = 100f;
        private const int Margin = 6;

        private sealed class Head
        {
            internal Image Back;                    // the clickable head box
            internal TMP_Text Plain;                // header text, unsorted
            internal TMP_Text Sorted;               // header text of the sorted column
            internal GamepadNavigationItem Nav;
        }

        private sealed class RowView
        {
            internal RectTransform Root;
            internal Image Back;
            internal LinkedEntityWidget Icon;        // item columns draw the game's item widget
            internal Image PlainIcon;                // everything else: an outlined 30x30 square
            internal GamepadNavigationItem RowNav;   // enabled when no item widget is drawn
            internal TMP_Text[] Cells;               // per column; only the name column wraps
            internal string[] CellStyles;            // the style each cell text is drawn in now
            internal readonly List<int> Shortened = new List<int>();   // cells ending in "+n" (tooltip names them)
            internal TableRow Row;
            internal int Bound = -1;                 // the data index drawn here
            internal float Y;
        }

        private readonly PageContext ctx;
        private readonly RectTransform area;
        private readonly string id;
        private readonly List<Column> columns;
        private readonly Action<TableRow> onPick;
        private readonly List<Head> heads = new List<Head>();
        private readonly List<RowView> pool = new List<RowView>();   // the rows in view, plus a margin
        private readonly List<TableRow> rows = new List<TableRow>();
        private readonly RectTransform headRow;
        private readonly RectTransform content;
        private readonly ScrollRect scroll;
        private readonly RectTransform arrow;
        private TMP_Text measure;                   // default-font text for Preferred() when no style is instantiated yet
        // Sorted column + direction, per table id. Static so a rebuild keeps the order the player chose.
        private static readonly Dictionary<string, (string column, bool desc)> sortBy =
            new Dictionary<string, (string, bool)>(StringComparer.Ordinal);
        private const string ListSep = " · ";
        private static readonly Regex SpriteTag = new Regex(@"<sprite[^>]*>");
        private float[] fullW = Array.Empty<float>();       // widest unshortened cell per column
        private float[] needW = Array.Empty<float>();       // widest shortened cell per column
        private bool[] blank = Array.Empty<bool>();         // column empty on every row of one fill
        private float nameLeast = NameMin;                  // where the name column currently floors
        private float nameHeadLeast = NameMin;              // its single-line capital floor
        private float nameWrapLeast = NameMin;              // its longest-word-wrapped floor
        private string arrowState = "none";                 // drawn arrow mode
        private readonly float[] widths;
        private readonly float[] xs;
        private readonly bool[] hidden;
        private bool rowsChanged;
        internal string Selected;
        private const float SmallArrow = 10f;

        internal WideTable(PageContext ctx, RectTransform area, string id, List<Column> columns,
                           Action<TableRow> onPick)
        {
            this.ctx = ctx;
            this.area = area;
            this.id = id;
            this.columns = columns;
            this.onPick = onPick;
            widths = new float[columns.Count];
            xs = new float[columns.Count];
            hidden = new bool[columns.Count];

            headRow = Widgets.Rect(area, "AlmanacTableHead_" + id);
            for (int i = 0; i < columns.Count; i++)
            {
                Column c = columns[i];
                Head h = new Head();
                h.Back = Widgets.Panel(headRow, "Head_" + c.Id, new Color(1f, 1f, 1f, 0f), true);
                h.Plain = Widgets.Label(h.Back.transform, "Label", "small_font-regular_text_3",
                    c.Right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft);
                h.Sorted = Widgets.Label(h.Back.transform, "Sorted", "small_font_bold-sub_header_2",
                    c.Right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft);
                foreach (TMP_Text t in new[] { h.Plain, h.Sorted })
                {
                    Widgets.ClickThrough(t);
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    t.overflowMode = TextOverflowModes.Ellipsis;
                    RectTransform rt = t.rectTransform;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = new Vector2(2f, 0f);
                    rt.offsetMax = new Vector2(-2f, 0f);
                }
                // The copy gives each header's closures their own index.
                int index = i;
                if (c.SortKey != null)
                {
                    Button b = h.Back.gameObject.AddComponent<Button>();
                    b.transition = Selectable.Transition.None;
                    b.navigation = new Navigation { mode = Navigation.Mode.None };
                    b.onClick.AddListener(new UnityAction(delegate { Safety.Guard("Almanac", delegate { SortOn(index); }); }));
                    h.Nav = Widgets.Focusable(h.Back.rectTransform, h.Back, delegate { SortOn(index); }, delegate { return HeadTip(index); });
                }
                // Every head shows its tip on hover; a sortable one also says how to sort.
                HoverTip.Attach(h.Back, delegate { return HeadTip(index); });
                heads.Add(h);
            }
            // The arrow ignores raycasts, so clicks reach the header button underneath it.
            arrow = ctx.W.Arrow(headRow, "TableSort_" + id, true, delegate { });
            if (arrow != null)
                foreach (Graphic g in arrow.GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget = false;

            content = HubWindowBuilder.ScrollList(area, "AlmanacTable_" + id, HeadHeight, RowHeight);
            // The ScrollRect is looked up two levels above the content that ScrollList returns.
            scroll = content.parent.parent.GetComponent<ScrollRect>();
            HubWindowBuilder.FollowFocus(scroll, ctx.Nav);
            scroll.onValueChanged.AddListener(delegate { Safety.Guard("Almanac", ShowVisible); });
        }

        private string HeadTip(int index)
        {
            Column c = columns[index];
            string tip = c.Tip?.Invoke();
            string sort = c.SortKey == null ? "" : CardText.Get(SortedColumn() == c.Id ? "tip_sort" : "tip_sort_by");
            // The header tip and the sort hint are joined on two lines when both exist; otherwise
            // whichever one is present is shown.
            return string.IsNullOrEmpty(tip) ? sort : string.IsNullOrEmpty(sort) ? tip : tip + "\n" + sort;
        }

        // A section that wants a particular starting order registers it once, for tables the player
        // has not sorted yet; one they sorted keeps their order across rebuilds.
        internal void DefaultSort(string column, bool desc)
        {
            // Only sortable columns are accepted, and an order already stored for this id is never
            // replaced.
            if (!sortBy.ContainsKey(id) && columns.Exists(c => c.Id == column && c.SortKey != null))
                sortBy[id] = (column, desc);
        }

        private string SortedColumn() =>
            sortBy.TryGetValue(id, out (string column, bool desc) s) ? s.column
            : columns.Count > 0 && columns[0].SortKey != null ? columns[0].Id : null;
        private bool SortedDesc() => sortBy.TryGetValue(id, out (string column, bool desc) s) && s.desc;

        private void SortOn(int index)
        {
            Column c = columns[index];
            if (c.SortKey == null)
                return;
            // Clicking the sorted column flips its direction. A new column starts descending if it
            // is right-aligned (numbers, largest first) and ascending otherwise.
            bool desc = SortedColumn() == c.Id ? !SortedDesc() : c.Right;
            sortBy[id] = (c.Id, desc);
            Diag.Log("Almanac table " + id + ": sorted by " + c.Id + (desc ? " (reversed)" : "") + ".");
            Sort();
            Layout();
            ctx.Reinit();
        }

        internal void SetRows(List<TableRow> list)
        {
            rows.Clear();
            rows.AddRange(list);
            Sort();
            // An empty array no longer matches the column count, so the next Widths call measures
            // again against the new rows.
            fullW = Array.Empty<float>();
            Layout();
        }

        // Sorts on the column's key, not its translated, formatted text; ties fall back to the
        // name cell, then to the original order.
        private void Sort()
        {
            string colId = SortedColumn();
            int index = columns.FindIndex(c => c.Id == colId);
            if (index < 0 || columns[index].SortKey == null)
                return;
            Func<TableRow, IComparable> key = columns[index].SortKey;
            bool desc = SortedDesc();
            var keyed = new List<(TableRow row, IComparable key, int order)>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                IComparable k = null;
                // A key that throws leaves a null key for that row and warns only once per table.
                // Compare places null after present keys, and desc negates that result as well.
                try { k = key(rows[i]); }
                catch (Exception e) { Kit.WarnOnce("Almanac.table.sortkey." + id,
                    "A table column could not be sorted: " + e.Message); }
                keyed.Add((rows[i], k, i));
            }
            // List.Sort is not stable, so ties fall back to the name cell and then to the original
            // index. desc negates only the key result, which means names stay A to Z within equal
            // keys.
            keyed.Sort((a, b) =>
            {
                int c = Compare(a.key, b.key);
                if (c != 0)
                    return desc ? -c : c;
                // Ties read Cells[0], so every row needs at least its name cell.
                c = string.Compare(a.row.Cells[0], b.row.Cells[0], StringComparison.CurrentCultureIgnoreCase);
                return c != 0 ? c : a.order.CompareTo(b.order);
            });
            rows.Clear();
            foreach ((TableRow row, _, _) in keyed)
                rows.Add(row);
        }
        // Missing keys sort after present ones.
        private static int Compare(IComparable a, IComparable b)
        {
            if (a == null || b == null)
                return a == null ? b == null ? 0 : 1 : -1;
            if (a is string sa && b is string sb)
                return string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
            try { return a.CompareTo(b); }
            catch (ArgumentException) { return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase); }
        }

        private TMP_Text Measurer()
        {
            if (measure == null)
            {
                measure = Widgets.Label(headRow, "AlmanacTableMeasure", "small_font-regular_text_1", TextAlignmentOptions.MidlineLeft);
                measure.raycastTarget = false; measure.textWrappingMode = TextWrappingModes.NoWrap; measure.text = "";
            }
            return measure;
        }

        private static string Shortest(string text)
        {
            string[] parts = text.Split(new[] { ListSep }, StringSplitOptions.None);
            // For example, "A · B · C" gives "A · +2". This is the widest that Fit can fold a cell
            // down to.
            return parts.Length <= 1 ? text : parts[0] + " · +" + (parts.Length - 1).ToString(CultureInfo.CurrentCulture);
        }

        // The narrowest width a name fits in on two lines, breaking between words.
        private static float TwoLineWidth(TMP_Text m, string name)
        {
            float one = TextWidth(m, name);
            // A single word does not break, unless it holds CJK characters, which break anywhere:
            // then it takes about half its width.
            string[] w = name.Split(' ');
            if (w.Length < 2)
            {
                foreach (char c in name)
                    if (c >= '\u2E80')
                        return one / 2f + 16f;
                return one;
            }
            float best = one;
            // Each split is a first-line and second-line pair; the narrowest of the wider halves
            // wins. For example, "Iron Ore Chunk" tries "Iron | Ore Chunk" and "Iron Ore | Chunk".
            for (int split = 1; split < w.Length; split++)
                best = Mathf.Min(best, Mathf.Max(TextWidth(m, string.Join(" ", w, 0, split)),
                                                 TextWidth(m, string.Join(" ", w, split, w.Length - split))));
            return best;
        }

        private void MeasureColumns()
        {
            fullW = new float[columns.Count];
            needW = new float[columns.Count];
            blank = new bool[columns.Count];
            TMP_Text m = Measurer();
            if (columns.Count > 0)
            {
                // Name column: a floor for its header on one line, and one for its names on two.
                string head = columns[0].Head();
                float headW = Mathf.Max(TextWidth(heads[0].Plain, head), TextWidth(heads[0].Sorted, head));
                // Header text plus the 30-wide icon, two insets and 2 of padding. A 60-wide header
                // gives 60 + 30 + 8 + 2 = 100.
                nameHeadLeast = Mathf.Max(NameMin, Mathf.Ceil(headW) + RowHeight + Inset + Inset + 2f);
                float words = 0f;
                foreach (TableRow row in rows)
                    if (row.Cells.Length > 0 && !string.IsNullOrEmpty(row.Cells[0]))
                        words = Mathf.Max(words, TwoLineWidth(m, row.Cells[0]));
                // Two-line name width plus the icon, two insets and 2. Names needing 120 on two
                // lines give a floor of 160.
                nameWrapLeast = Mathf.Ceil(words) + RowHeight + Inset + 2f + Inset;
            }
            for (int i = 1; i < columns.Count; i++)
            {
                // The header counts: a column is never narrower than its title.
                string head = columns[i].Head();
                // Both header styles are measured because the bold sorted style can be wider than
                // the plain one.
                float wLen = Mathf.Max(TextWidth(heads[i].Plain, head), TextWidth(heads[i].Sorted, head)), need = wLen;
                foreach (TableRow row in rows)
                    if (i < row.Cells.Length && !string.IsNullOrEmpty(row.Cells[i]))
                    {
                        wLen = Mathf.Max(wLen, TextWidth(m, row.Cells[i]));
                        need = Mathf.Max(need, TextWidth(m, Shortest(row.Cells[i])));   // "Fatigue · +1"
                    }
                fullW[i] = wLen + Inset;
                needW[i] = need + Inset;
                blank[i] = rows.TrueForAll(r => i >= r.Cells.Length || string.IsNullOrEmpty(r.Cells[i])
                    || r.Cells[i] == "0" || r.Cells[i] == "-");
            }
        }

        private void Widths()
        {
            float Others()
            {
                float sum = 0f;
                for (int i = 1; i < columns.Count; i++)
                    if (!hidden[i])
                        sum += widths[i] + ColumnGap;
                return sum;
            }
            // Two lines where one would run long, words only (wrapping inside a word is what a
            // column squeezed past its own width already looks like).
            float usable = area.sizeDelta.x - ColumnGap;
            if (fullW.Length != columns.Count)
                MeasureColumns();
            // The wrap floor is capped at half the usable width, so long names cannot claim more
            // than half the row. The header floor and NameMin are not capped. For example, usable
            // 600 with nameWrapLeast 400 floors at 300.
            nameLeast = Mathf.Max(new[] { NameMin, nameHeadLeast, Mathf.Min(nameWrapLeast, usable * 0.5f) });
            var sized = new float[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                hidden[i] = false;
                if (i == 0)
                {
                    widths[i] = 0f;
                    continue;
                }
                // Blank columns hide only when there are rows, so an empty table still shows every
                // header.
                if (columns[i].HideIfBlank && blank[i] && rows.Count > 0)
                    hidden[i] = true;
                // sized is the narrowest a column may get: its Min or its folded-list width. The
                // base width goes up toward Width, but never past the full content. For example,
                // Min 40, needW 60, Width 120 and fullW 90 give sized 60 and width 90.
                sized[i] = Mathf.Max(columns[i].Min, needW[i]);
                widths[i] = Mathf.Max(sized[i], Mathf.Min(columns[i].Width, fullW[i]));
                if (columns[i].FitContent)
                {
                    widths[i] = Mathf.Max(widths[i], fullW[i]);
                    sized[i] = widths[i];
                }
            }
            // Squeeze the base widths into the window: shedding first, one column per step, never below
            // its shortened width.
            var shed = new List<int>();
            for (int i = 1; i < columns.Count; i++)
                if (columns[i].ShrinkOrder > 0) shed.Add(i);
            shed.Sort((a, b) => columns[a].ShrinkOrder.CompareTo(columns[b].ShrinkOrder));
            foreach (int i in shed)
            {
                // The overflow is measured again each step, so each column gives up only what is
                // still needed, down to its sized width.
                float over = nameLeast + Others() - usable;
                if (over <= 0f)
                    break;
                widths[i] = Mathf.Max(sized[i], widths[i] - over);
            }
            // Whatever still does not fit hides, in shrink order after all.
            foreach (int i in shed)
            {
                // Columns with ShrinkOrder 0 never enter shed, so they can still overflow together
                // with the name column.
                if (nameLeast + Others() <= usable)
                    break;
                hidden[i] = true;
            }
            // Hidden columns come back, last shed first, where they fit at their shortened width.
            for (int p = shed.Count - 1; p >= 0; p--)
            {
                int i = shed[p];
                if (!hidden[i])
                    continue;
                if (columns[i].HideIfBlank && blank[i])
                    continue;
                // A column returns only if its sized width plus one gap fits. A later, smaller
                // column can still return after a larger one is skipped.
                if (nameLeast + Others() + sized[i] + ColumnGap > usable)
                    continue;
                hidden[i] = false;
                widths[i] = sized[i];
            }
            // Left-over room widens shrunk columns back toward their full width, last shed first.
            for (int p = shed.Count - 1; p >= 0; p--)
            {
                int i = shed[p];
                float over = usable - nameLeast - Others();
                if (over <= 0f)
                    break;
                // A FitContent width is already its full width.
                float full = columns[i].FitContent ? widths[i]
                           : Mathf.Max(sized[i], Mathf.Min(columns[i].Width, fullW[i]));
                if (!hidden[i] && widths[i] < full)
                    widths[i] = Mathf.Min(full, widths[i] + over);
            }
            // The name column takes the rest of the row.
            widths[0] = Mathf.Max(nameLeast, usable - Others());
            float x = Inset;
            for (int i = 0; i < columns.Count; i++)
            {
                // Hidden columns get an x but take up no space.
                xs[i] = x;
                if (!hidden[i])
                    x += widths[i] + ColumnGap;
            }
        }

        internal void Layout()
        {
            Widths();
            float w = area.sizeDelta.x;
            HubWindowBuilder.Place(headRow, 0f, 0f, w, HeadHeight);
            HubWindowBuilder.Place((RectTransform)scroll.transform, 0f, HeadHeight + RowGap, w, Mathf.Max(0f, area.sizeDelta.y - HeadHeight - RowGap));
            string sorted = SortedColumn();
            bool desc = SortedDesc();
            for (int i = 0; i < heads.Count; i++)
            {
                Head h = heads[i];
                bool show = !hidden[i];
                h.Back.gameObject.SetActive(show);
                if (!show)
                    continue;
                bool isSorted = columns[i].Id == sorted;
                string head = columns[i].Head();
                h.Plain.text = head;
                // Both texts are reset on every layout. This also removes any tint added by
                // PlaceArrow on an earlier pass.
                h.Sorted.text = head;
                h.Plain.gameObject.SetActive(!isSorted);
                h.Sorted.gameObject.SetActive(isSorted);
                // The name column's head starts past the icon.
                float hx = i == 0 ? xs[i] + RowHeight + Inset : xs[i], hw = i == 0 ? widths[i] - RowHeight - Inset : widths[i];
                HubWindowBuilder.Place(h.Back.rectTransform, hx, 0f, hw, HeadHeight);
                h.Sorted.rectTransform.offsetMin = new Vector2(2f, 0f);
                h.Sorted.rectTransform.offsetMax = new Vector2(-2f, 0f);
            }
            // The arrow sits beside the sorted head's word.
            int sortIndex = sorted == null ? -1 : columns.FindIndex(c => c.Id == sorted);
            if (arrow != null && (sortIndex < 0 || hidden[sortIndex]))
            {
                // A hidden sorted column has no arrow to draw.
                arrow.gameObject.SetActive(false);
                arrowState = "none (column hidden)";
            }
            else if (arrow != null)
                PlaceArrow(sortIndex, desc);

            content.sizeDelta = new Vector2(0f, rows.Count * (RowHeight + RowGap));
            // Sort order and widths may have changed, so every view is unbound. This forces
            // ShowVisible to fill each row again rather than keep the cells it drew before.
            foreach (RowView v in pool)
                v.Bound = -1;
            ShowVisible();
        }

        // Only the rows inside the window (with margin) exist as objects; the rest are freed and
        // filled again as they come in.
        private void ShowVisible()
        {
            // The 300 fallback keeps the pool size defined when the scroll view has no viewport.
            float viewH = scroll.viewport != null ? scroll.viewport.rect.height : 300f;
            float step = RowHeight + RowGap, slack = Margin * step;
            // Clamped at 0 so pulling elastically past the top does not ask for rows before the
            // first.
            float top = Mathf.Max(0f, content.anchoredPosition.y);
            // The two extra views cover rows cut off at the top and bottom edges. For example,
            // viewH 300 with step 32 and slack 192 gives ceil(684 / 32) + 2 = 24 views.
            int need = Mathf.CeilToInt((viewH + 2f * slack) / step) + 2;
            while (pool.Count < need)
                pool.Add(NewRow(pool.Count));
            bool[] used = new bool[pool.Count];
            int first = Mathf.Max(0, Mathf.FloorToInt((top - slack) / step));
            int last = Mathf.Min(rows.Count - 1, Mathf.CeilToInt((top + viewH + slack) / step));
            for (int i = first; i <= last; i++)
            {
                // Row i always lands in slot i mod pool size. The pool holds at least as many
                // views as rows in the window range, so no two rows in range share a slot. A row
                // that scrolls back in keeps its slot, and if its Bound still matches it is not
                // filled again.
                int slot = i % pool.Count;
                used[slot] = true;
                RowView v = pool[slot];
                if (v.Bound != i)
                {
                    v.Bound = i;
                    Fill(v, rows[i]);
                    v.Y = i * step;
                    HubWindowBuilder.Place(v.Root, 0f, v.Y, area.sizeDelta.x, RowHeight);
                    // Tick picks this flag up and rebuilds navigation once per frame, not once per
                    // row.
                    rowsChanged = true;
                }
                if (!v.Root.gameObject.activeSelf) { v.Root.gameObject.SetActive(true); rowsChanged = true; }
            }
            for (int i = 0; i < pool.Count; i++)
                if (!used[i] && pool[i].Root.gameObject.activeSelf)
                {
                    pool[i].Root.gameObject.SetActive(false);
                    rowsChanged = true;
                }
            MarkRows();
        }

        private RowView NewRow(int n)
        {
            RowView v = new RowView();
            v.Root = Widgets.Rect(content, "AlmanacTableRow" + n);
            v.Root.gameObject.SetActive(false);
            v.Back = Widgets.Panel(v.Root, "Back", new Color(1f, 1f, 1f, 0f), true);
            RectTransform br = v.Back.rectTransform;
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            br.offsetMin = Vector2.zero; br.offsetMax = Vector2.zero;
            Button b = v.Back.gameObject.AddComponent<Button>();
            Widgets.RowTarget(v.Back);
            b.transition = Selectable.Transition.None;
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(new UnityAction(delegate { Safety.Guard("Almanac", delegate { Pick(v); }); }));
            v.Icon = ctx.W.Linked(v.Root, "TableRow" + n);
            Widgets.NoStop(v.Icon);
            v.PlainIcon = Widgets.ItemIcon(v.Root, "Icon", null, RowHeight);
            Widgets.Outline(v.PlainIcon, Widgets.GameOutline);
            v.RowNav = Widgets.Focusable(v.Back.rectTransform, v.Back, delegate { Pick(v); }, null);
            HoverTip.Attach(v.Back, delegate { return RowTip(v); });
            HoverTip.OnFocus(v.RowNav, v.Back.rectTransform, delegate { return RowTip(v); });
            v.Cells = new TMP_Text[columns.Count];
            v.CellStyles = new string[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                // Every cell starts in the plain column style; Fill switches it per row.
                TMP_Text cell = Widgets.Label(v.Root, "Cell_" + columns[i].Id, "small_font-regular_text_1",
                    columns[i].Right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft);
                Widgets.ClickThrough(cell);
                v.Cells[i] = cell;
                v.CellStyles[i] = "small_font-regular_text_1";
            }
            return v;
        }

        // A list cell cut to its width: trailing items fold into a " · +n" count, keeping at least
        // the first item.
        private string Fit(string text, float w)
        {
            // Text with no list separator is never folded; the ellipsis overflow cuts it instead.
            if (text.IndexOf(ListSep, StringComparison.Ordinal) < 0 || TextWidth(Measurer(), text) <= w)
                return text;
            string[] parts = text.Split(new[] { ListSep }, StringSplitOptions.None);
            for (int k = parts.Length - 1; k >= 1; k--)
            {
                // With four items this tries "A · B · C · +1", then "A · B · +2", then "A · +3".
                // The last is returned even when it is still too wide.
                string t = string.Join(ListSep, parts, 0, k) + " · +" + (parts.Length - k).ToString(CultureInfo.CurrentCulture);
                if (TextWidth(Measurer(), t) <= w || k == 1)
                    return t;
            }
            return text;
        }

        private string RowTip(RowView v)
        {
            TableRow r = v.Row;
            if (r == null) return "";
            var parts = new List<string>();
            string rowTip = r.Tip?.Invoke();
            if (!string.IsNullOrEmpty(rowTip)) parts.Add(rowTip);
            for (int c = 1; c < columns.Count; c++)
            {
                string text = c < r.Cells.Length ? r.Cells[c] ?? "" : "";
                // The tooltip lists only cells the player cannot read in full: those in hidden
                // columns or folded ones. Empty and "-" cells are left out.
                if (text.Length > 0 && text != "-" && (hidden[c] || v.Shortened.Contains(c)))
                    parts.Add(columns[c].Head() + ": " + text);
            }
            return string.Join("\n", parts);
        }

        private void Fill(RowView v, TableRow row)
        {
            v.Row = row;
            v.Shortened.Clear();
            bool linked = false;
            if (v.Icon != null)
            {
                LinkedEntityWidgetData data = row.ItemId != null ? RecipesView.LinkedData(null, row.ItemId,
                    delegate { Pick(v); }) : null;
                linked = data != null;
                v.Icon.gameObject.SetActive(linked);
                if (data != null)
                {
                    v.Icon.Draw(data);
                    HubWindowBuilder.Place((RectTransform)v.Icon.transform, xs[0], 0f, RowHeight, RowHeight);
                }
            }
            if (v.PlainIcon != null)
            {
                // The plain icon stands in when no item widget is drawn: the row's own sprite, else
                // the item's icon or a stand-in.
                Sprite s = linked ? null : row.Icon ?? Names.ItemIconOrStandIn(row.ItemId);
                v.PlainIcon.sprite = s;
                v.PlainIcon.enabled = s != null;
                HubWindowBuilder.Place(v.PlainIcon.rectTransform, xs[0], 0f, RowHeight, RowHeight);
            }
            // PadStops leaves RowNav alone. Otherwise RowNav is on exactly when no item widget is
            // drawn, and it is only written when that needs to change.
            if (!Widgets.PadStops && v.RowNav != null && v.RowNav.enabled == linked)
                v.RowNav.enabled = !linked;
            for (int i = 0; i < columns.Count; i++)
            {
                TMP_Text t = v.Cells[i];
                bool show = !hidden[i];
                t.gameObject.SetActive(show);
                if (!show)
                    continue;
                string style = row.CellStyles != null && i < row.CellStyles.Length
                    ? row.CellStyles[i] ?? "small_font-regular_text_1" : "small_font-regular_text_1";
                // The style is recorded only when SetStyle succeeds, so a failed switch is tried
                // again on the next fill.
                if (v.CellStyles[i] != style && HubWindowBuilder.SetStyle(t, style))
                    v.CellStyles[i] = style;
                string value = i < row.Cells.Length ? row.Cells[i] ?? "" : "";
                float cx = i == 0 ? xs[0] + RowHeight + Inset : xs[i];
                float cw = i == 0 ? widths[0] - RowHeight - Inset : widths[i];
                // The name column is never folded; it wraps instead.
                string shown = i == 0 ? value : Fit(value, cw - 2f);
                if (shown != value)
                    v.Shortened.Add(i);
                t.text = shown;
                // The name column wraps when it does not fit on one line.
                t.textWrappingMode = i == 0 && TextWidth(t, value) > cw - 2f ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                t.overflowMode = TextOverflowModes.Ellipsis;
                // The floor of SmallArrow keeps a usable rect when the name column is squeezed
                // below the icon width.
                HubWindowBuilder.Place(t.rectTransform, cx, 0f, Mathf.Max(SmallArrow, cw), RowHeight);
            }
        }

        private void Pick(RowView v)
        {
            if (v.Row == null)
                return;
            Selected = v.Row.Target;
            MarkRows();
            onPick(v.Row);
        }

        private void MarkRows()
        {
            foreach (RowView v in pool)
            {
                // Inactive views can still hold an old Row, so they are excluded here.
                bool hot = v.Root.gameObject.activeSelf && v.Row != null && v.Row.Target == Selected;
                bool lit = v.RowNav != null && v.RowNav.enabled && v.RowNav.IsFocused;
                // Focus wins over selection, and selection wins over striping. Bound is -1 for
                // unbound views, and -1 % 2 is -1, so unbound views stay clear.
                v.Back.color = lit ? Widgets.FocusShade
                    : hot ? new Color(0.88f, 0.67f, 0.42f, 0.18f)
                    : v.Bound % 2 == 1 ? new Color(1f, 1f, 1f, 0.05f) : new Color(1f, 1f, 1f, 0f);
            }
        }

        // A changed pool rebuilds the page's navigation.
        internal void Tick()
        {
            if (rowsChanged)
            {
                rowsChanged = false;
                ctx.Reinit();
            }
        }

        internal void SetShown(bool on)
        {
            headRow.gameObject.SetActive(on);
            scroll.gameObject.SetActive(on);
        }

        internal bool Shown => scroll.gameObject.activeSelf;

        internal GamepadNavigationItem FirstHeadItem()
        {
            foreach (Head h in heads)
                if (h.Nav != null && h.Back.gameObject.activeSelf)
                    return h.Nav;
            return null;
        }

        internal GamepadNavigationItem FirstRowItem()
        {
            // The top visible row, not the first pool object.
            float top = Mathf.Max(0f, content.anchoredPosition.y);
            RowView first = null;
            foreach (RowView v in pool)
            {
                bool selectable = v.RowNav != null && v.RowNav.enabled
                    || v.Icon != null && v.Icon.gameObject.activeSelf && !Widgets.PadStops;
                if (v.Root.gameObject.activeSelf && selectable && v.Y + RowHeight > top && (first == null || v.Y < first.Y))
                    first = v;
            }
            if (first == null)
                return null;
            return Widgets.PadStops || first.Icon == null || !first.Icon.gameObject.activeSelf ? first.RowNav
                : first.Icon.GetComponentInChildren<GamepadNavigationItem>();
        }

        internal bool InRows(GamepadNavigationItem item) => item != null && item.transform.IsChildOf(content);
        internal bool InHead(GamepadNavigationItem item) => item != null && item.transform.IsChildOf(headRow);

        internal void Teardown()
        {
            pool.Clear();
            heads.Clear();
            rows.Clear();
        }

        private (float x, float w) HeadBox(int i) => i == 0
            ? (xs[i] + RowHeight + Inset, widths[i] - RowHeight - Inset) : (xs[i], widths[i]);

        private static float TextWidth(TMP_Text t, string text)
        {
            // Any failure measures as 0, so that text adds nothing to a width.
            try { return Mathf.Ceil(t.GetPreferredValues(text).x); }
            catch { return 0f; }
        }

        private void PlaceArrow(int i, bool desc)
        {
            Head h = heads[i];
            (float hx, float hw) = HeadBox(i);
            // A right-aligned head has its word at the right edge, so its arrow goes to the left
            // of the word.
            bool attach = columns[i].Right;
            string prefix = h.Sorted.text;
            // The arrow is hidden first, so each way out below leaves exactly one marking.
            arrow.gameObject.SetActive(false);
            arrowState = "none";
            Vector2 size = arrow.sizeDelta;
            // The full arrow is capped at 14 units.
            float big = Mathf.Min(14f, Mathf.Max(size.x, size.y));
            float bw = Mathf.Min(hw - Inset, TextWidth(h.Sorted, prefix));
            bool lone = SpritesOnly(prefix);
            // The arrow must stay clear of the next visible head's text (the previous one for a
            // right-aligned head, whose arrow goes left of its word).
            float limit = attach ? 0f : area.sizeDelta.x;
            int n = attach ? i - 1 : i + 1;
            while (n >= 0 && n < heads.Count)
            {
                if (!hidden[n])
                {
                    (float nx, float nw) = HeadBox(n);
                    float tw = Mathf.Min(nw - Inset, TextWidth(heads[n].Plain, heads[n].Plain.text));
                    limit = attach ? columns[n].Right ? nx + nw - 2f : nx + 2f + tw
                                   : columns[n].Right ? nx + nw - 2f - tw : nx + 2f;
                    break;
                }
                n += attach ? -1 : 1;
            }
            foreach (float s in new[] { big, SmallArrow })
            {
                float ax = attach ? hx + hw - 2f - bw - 2f - s : hx + 2f + bw + 2f;
                // One unit is kept clear of the neighbour's text. The full-size arrow is tried
                // first, then the small one.
                if (attach ? ax >= limit + 1f : ax + s <= limit - 1f)
                {
                    Show(ax, s, desc, s == big ? "beside" : "small");
                    return;
                }
            }
            // No room beside the word: a head of sprites alone takes the small arrow inside its box,
            // or tinted sprites; a text head is marked by its sorted style alone.
            if (lone)
            {
                // 11 is the small arrow plus one unit of room.
                if (hw - Inset - bw >= 11f)
                {
                    Show(attach ? hx + 2f : hx + hw - 2f - SmallArrow, SmallArrow, desc, "small, inside");
                    return;
                }
                h.Sorted.text = Tinted(prefix);
                arrowState = "tinted";
                return;
            }
            arrowState = "highlight";
        }

        private void Show(float ax, float s, bool desc, string what)
        {
            // For example, s 14 gives a top offset of 4, and s 10 gives 6.
            HubWindowBuilder.Place(arrow, ax, Mathf.Floor((HeadHeight - s) / 2f), s, s);   // beside the word, vertically centred
            arrow.gameObject.SetActive(true);
            // A centre pivot so the rotation turns the arrow in place.
            arrow.pivot = new Vector2(0.5f, 0.5f);
            // The pivot now sits at the centre, so the position moves half a size right and down
            // to cover the same square.
            arrow.anchoredPosition += new Vector2(s / 2f, -s / 2f);
            // Ascending points the arrow at +90 degrees and descending at -90.
            arrow.localEulerAngles = new Vector3(0f, 0f, desc ? -90f : 90f);
            arrowState = what;
        }
        private static bool SpritesOnly(string text)
            => text.Contains("<sprite") && SpriteTag.Replace(text, "").Trim().Length == 0;
        // Adds tint=1 to sprite tags that carry no tint, so the sprites take the text's colour.
        private static string Tinted(string text)
            => SpriteTag.Replace(text, m => m.Value.Contains("tint") ? m.Value : m.Value.Substring(0, m.Value.Length - 1) + " tint=1>");
    }
}
