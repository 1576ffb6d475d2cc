/*
 * Builds and drives the Chests section of the Almanac page: a sortable table of storages that can
 * be narrowed to one area, and a card for a single storage listing what it holds. Build makes both
 * views once inside the given area, then Show takes a fresh ChestIndex and Render shows the card
 * when the selected uid is still in the index, or the table otherwise. The selected uid and the
 * area filter are static, so they outlive Teardown and a rebuild until ResetModel clears them. A
 * static waypoint, once set, marks a flag through its Changed event that Tick turns into a redraw,
 * and it gives storage rows elsewhere a Find button through Card.ChestRowButtons. Search, gamepad
 * keys and key tips all read the same shownChest and button state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Almanac.Data;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.UI
{
    /// <summary>The Chests tab: every storage, its area and what is in it.
    /// A table with an Area column across every area, or a storage's card: what it is,
    /// where it stands, and everything stored in it (see ChestIndex).</summary>
    internal sealed class ChestsView : ISection, ISearchable
    {
        /// <summary>
        /// Section id, also used as the table's id and as SectionId on every search hit this
        /// section returns.
        /// </summary>
        internal const string Id = "chests";

        /// <summary>Prefix for chest row targets, so navigation does not have to
        /// count the rows of this section.</summary>
        private const string ChestTarget = "chest:";

        /// <summary>
        /// Layout sizes in panel units: Gap spaces stacked blocks, Pad insets the card's edges,
        /// IconSize is the card icon's side, and ButtonHeight is the smallest button height and the
        /// table area's first top.
        /// </summary>
        private const float Gap = 4f;
        private const float Pad = 2f;
        private const float IconSize = 42f;
        private const float ButtonHeight = 26f;

        /// <summary>
        /// Set by Build and cleared by Teardown; Render does nothing while it is null, so Build
        /// must come first.
        /// </summary>
        private PageContext ctx;
        private float width, height;

        // ---- data ----

        private ChestIndex index = new ChestIndex();
        /// <summary>
        /// Static, so the filter survives a rebuild; ShowTable drops it when the index no longer
        /// lists that area.
        /// </summary>
        private static string areaKey;     // null = every area
        /// <summary>
        /// Static like areaKey; Render drops it when the index no longer has that uid, which falls
        /// back to the table.
        /// </summary>
        private static string selected;    // uid shown as a card, null = the table

        // ---- widgets, built once: the table and the card are two views of one section ----

        private RectTransform tableView;
        private Counters counters;
        private GameButton clearButton;
        private RectTransform tableArea;
        /// <summary>
        /// Each row's Target is ChestTarget plus the uid, and a click strips the prefix to open
        /// that storage's card.
        /// </summary>
        private WideTable table;
        private TMP_Text noneLabel;
        private RectTransform cardView;
        /// <summary>
        /// The card's item table is built once in Build; each card only refills its rows and moves
        /// contentsArea under the header.
        /// </summary>
        private WideTable contents;

        // The card's own parts: everything is made fresh each time one is opened,
        // and destroyed again when it is left.
        private readonly List<GameObject> cardParts = new List<GameObject>();
        private RectTransform contentsArea;
        /// <summary>
        /// Made per card and nulled by ClearCard; FirstButton, Key and Tips compare focus against
        /// them, so they must not outlive the card.
        /// </summary>
        private GameButton findButton, backButton;

        /// <summary>The card shown now, null while the table is.</summary>
        private ChestInfo shownChest;

        /// <summary>True while the card's row of buttons fits the panel's width.</summary>
        private bool cardRowFits = true;

        // ---- the waypoint ----

        internal static IWaypoint Waypoint
        {
            get { return waypoint; }
            set
            {
                // Unhooks the old waypoint so its events stop forcing redraws once it is replaced.
                if (waypoint != null) waypoint.Changed -= OnWaypointChanged;
                waypoint = value;
                if (value != null) value.Changed += OnWaypointChanged;
                // Without a waypoint, storage rows elsewhere get no per-row button at all.
                Card.ChestRowButtons = value == null ? (Func<ChestInfo, ChestRowAction>)null : RowAction;
                // Makes the next Tick redraw, so labels reflect the new waypoint straight away.
                waypointChanged = true;
            }
        }

        private static IWaypoint waypoint;
        /// <summary>
        /// Set from the Changed event and consumed by Tick (with a redraw) or by Show (which
        /// redraws anyway).
        /// </summary>
        private static bool waypointChanged;

        /// <summary>
        /// Find is offered only when a waypoint exists and reports itself available.
        /// </summary>
        private static bool CanFind { get { return waypoint != null && waypoint.Available; } }

        private static void OnWaypointChanged() { waypointChanged = true; }

        private static ChestRowAction RowAction(ChestInfo chest)
        {
            // Null here means the row shows no button.
            if (!CanFind) return null;
            // Captured when the action is built, so label and tip show the state at that moment; a
            // later change arrives through Changed and a redraw.
            bool target = waypoint.IsTarget(chest.Uid);
            // The tip reads its note from the waypoint present when the action was made, even if
            // Waypoint is replaced before the tip shows.
            var wp = waypoint;
            return new ChestRowAction(ChestText.Get(target ? "row_clear" : "find"),
                () =>
                {
                    string text = ChestText.Get(target ? "tip_row_clear" : "tip_find");
                    string note = wp.Note(chest.Uid);
                    // The waypoint's note, when it has one, goes on its own line under the tip.
                    return note == null ? text : text + "\n" + note;
                },
                () => FindChest(chest));
        }

        /// <summary>Put the waypoint on a storage and close the Almanac. Shared by the card's
        /// button and the per-row one. Returns true when the page should stay open.</summary>
        internal static bool FindChest(ChestInfo chest)
        {
            // Nothing can be marked, so the page stays open and only a log line records the press.
            if (!CanFind)
            {
                Diag.Log("Almanac Find: no waypoint can be shown.");
                return true;
            }
            // Pressing Find on the storage the waypoint already marks takes the waypoint
            // off it instead: Find is how you put it there, so the button has to read as
            // the switch back.
            if (waypoint.IsTarget(chest.Uid)) { waypoint.Clear("find again"); return true; }
            // If the waypoint refuses the storage, the page stays open so the player can see
            // nothing happened.
            if (!waypoint.SetWgo(chest.Uid, chest.Name)) return true;
            // Success closes the hub and returns false so callers skip redrawing a page that is
            // going away.
            AlmanacPage.CloseHub("Find");
            return false;
        }

        // ---- ISection ----

        public string Title() { return ChestText.Get("sec_chests"); }

        /// <summary>
        /// Takes the panel size from the area's sizeDelta; ShowTable and ShowCard lay everything
        /// out from width and height.
        /// </summary>
        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            width = area.sizeDelta.x;
            height = area.sizeDelta.y;

            tableView = Widgets.Rect(area, "AlmanacChestsTable");
            HubWindowBuilder.Place(tableView, 0, 0, width, height);

            counters = new Counters(ctx, tableView, "Chests");

            clearButton = ctx.W.Button(tableView, "ClearWaypoint", ChestText.Get("clear_wp"),
                () => ClearWaypoint());
            // The clear button starts hidden; ShowTable shows it only while the waypoint is
            // active, and its tip appears on hover or gamepad focus.
            if (clearButton != null) { HoverTip.AttachTo(clearButton.Go, () => ChestText.Get("tip_clear_wp")); HoverTip.OnFocus(NavOf(clearButton), clearButton.Rect, () => ChestText.Get("tip_clear_wp")); clearButton.SetShown(false); }

            noneLabel = Widgets.Label(tableView, "ChestsNone", "small_font-regular_text_3",
                TextAlignmentOptions.TopLeft);
            noneLabel.textWrappingMode = TextWrappingModes.Normal;
            noneLabel.overflowMode = TextOverflowModes.Overflow;
            noneLabel.gameObject.SetActive(false);

            tableArea = Widgets.Rect(tableView, "AlmanacChestsTableArea");
            // A first placement only; ShowTable moves the table area below whatever head row it
            // lays out.
            HubWindowBuilder.Place(tableArea, 0, ButtonHeight, width, height - 22f - Gap);
            table = new WideTable(ctx, tableArea, Id, Columns(), row =>
                OpenCard(row.Target.Substring(ChestTarget.Length)));

            // The card covers the same rectangle as the table and starts hidden, so exactly one of
            // them is shown at a time.
            cardView = Widgets.Rect(area, "AlmanacChestCard");
            HubWindowBuilder.Place(cardView, 0, 0, width, height);
            cardView.gameObject.SetActive(false);
            contentsArea = Widgets.Rect(cardView, "AlmanacChestContents");
            HubWindowBuilder.Place(contentsArea, 0, 0, width, height);
            contents = new WideTable(ctx, contentsArea, "chestitems", ContentColumns(),
                row => { if (row.ItemId != null) AlmanacPage.OpenItem(row.ItemId); });

            // The contents table starts sorted on its count column.
            contents.DefaultSort("count", true);
        }

        /// <summary>The table's columns and how each of them sorts.</summary>
        private List<WideTable.Column> Columns()
        {
            // The order of these columns matches the order of Row's Cells, and the top column
            // reads Cells[4] directly.
            return new List<WideTable.Column>
            {
                new WideTable.Column
                {
                    Id = "name", Head = () => ChestText.Get("col_storage"),
                    SortKey = row => { var c = row.Data as ChestInfo;
                        // NameKey compares base names ignoring case and then numbers as integers,
                        // so for one base name the numbers 2 and 10 sort as 2 before 10, not as
                        // text.
                        return c == null ? null : (IComparable)new NameKey(c.BaseName, c.Number); },
                },
                new WideTable.Column
                {
                    Id = "area", Head = () => ChestText.Get("col_area"),
                    Width = 110f, Min = 70f, ShrinkOrder = 2,
                    SortKey = row => { var c = row.Data as ChestInfo; return c == null ? null : (IComparable)AreaRank(c); },
                },
                new WideTable.Column
                {
                    Id = "kinds", Head = () => ChestText.Get("col_kinds"), Tip = () => ChestText.Get("tip_kinds"),
                    Width = 44f, Min = 34f, Right = true, ShrinkOrder = 4,
                    SortKey = row => { var c = row.Data as ChestInfo; return c == null ? null : (IComparable)c.Kinds; },
                },
                new WideTable.Column
                {
                    Id = "fill", Head = () => ChestText.Get("col_fill"), Tip = () => ChestText.Get("tip_fill"),
                    Width = 60f, Min = 44f, Right = true, ShrinkOrder = 3,
                    SortKey = row => { var c = row.Data as ChestInfo;
                        // Fill sorts on Used over Slots, e.g. 6 of 8 gives 0.75; storages with no
                        // slot count get no key.
                        return c == null || c.Slots <= 0 ? null : (IComparable)((double)c.Used / c.Slots); },
                },
                new WideTable.Column
                {
                    Id = "top", Head = () => ChestText.Get("col_top"), Tip = () => ChestText.Get("tip_top"),
                    Width = 160f, Min = 80f, ShrinkOrder = 1,
                    SortKey = row => row.Cells[4].Length == 0 ? null : (IComparable)SearchText.Plain(row.Cells[4]),
                },
            };
        }

        /// <summary>
        /// The count column sorts on the int kept in each row's Data; the item column on the plain
        /// text of its label.
        /// </summary>
        private static List<WideTable.Column> ContentColumns()
        {
            return new List<WideTable.Column>
            {
                new WideTable.Column
                {
                    Id = "item", Head = () => CardText.Get("col_item"),
                    SortKey = row => (IComparable)SearchText.Plain(row.Cells[0]),
                },
                new WideTable.Column
                {
                    Id = "count", Head = () => BrowseText.Get("t_count"),
                    Width = 60f, Min = 44f, Right = true,
                    SortKey = row => row.Data is int i ? (IComparable)i : null,
                },
            };
        }

        /// <summary>The areas in the index's order, and within one area the storages
        /// here ahead of the rest.</summary>
        private int AreaRank(ChestInfo c)
        {
            // Two ranks per area: the area at position 2 gives 4 for storages here and 5 for the
            // rest; an area missing from the list gets IndexOf -1, clamped to 0, and ranks with
            // the first area.
            return Math.Max(0, index.AreaOrder.IndexOf(c.Area)) * 2 + (c.Here ? 0 : 1);
        }

        /// <summary>
        /// Counts are formatted in the player's current culture for display.
        /// </summary>
        private static string N(int n) { return n.ToString(CultureInfo.CurrentCulture); }

        private static GamepadNavigationItem NavOf(GameButton b)
        {
            // Null when there is no button or it has no Lazy object, so callers can skip
            // navigation wiring.
            return b?.Lazy == null ? null : b.Lazy.GetComponent<GamepadNavigationItem>();
        }

        // ---- the model ----

        public void Show()
        {
            // Fresh on open, so switching to the tab after playing a while looks up this
            // instant's world and not one captured at the last rebuild.
            index = Chests.Current;
            // Render below draws the current waypoint state, so a pending redraw from Tick would
            // only repeat it.
            waypointChanged = false;
            Render();
        }

        private void Render()
        {
            if (ctx == null) return;
            // A selected uid no longer in the index is forgotten, and the table is shown in place
            // of a blank card.
            ChestInfo c = selected == null ? null : index.Get(selected);
            if (selected != null && c == null) selected = null;

            try
            {
                // Any failure while drawing is logged rather than thrown, so one bad storage
                // cannot break the whole page.
                if (c != null) ShowCard(c); else ShowTable();
            }
            catch (Exception e)
            {
                MelviRix.Kit.Log.LogError("Drawing the Chests section failed: " + e);
            }
            // Navigation is reinitialised after either view, even after a failed draw, since the
            // set of widgets has changed.
            ctx.Reinit();
        }

        private void ShowTable()
        {
            // Nothing to draw before Build or after Teardown.
            if (tableView == null || cardView == null || table == null || tableArea == null) return;
            // Leaving the card destroys its per-card parts before the table is shown.
            ClearCard();
            shownChest = null;
            cardView.gameObject.SetActive(false);
            tableView.gameObject.SetActive(true);
            // A filter naming an area that is no longer in the index is dropped, so the table
            // never shows empty for a vanished area.
            if (areaKey != null && !index.AreaOrder.Contains(areaKey)) areaKey = null;

            // r is the right edge available to the counters; it shrinks when the clear button
            // takes the top right, e.g. width 600 with a 120-wide button leaves 476.
            float r = width; float chestTopInset = 0f;
            bool wpShown = clearButton != null && waypoint != null && waypoint.Active;
            clearButton?.SetShown(wpShown);
            if (wpShown)
            {
                clearButton.SetText(ChestText.Get("clear_wp"));
                float cw = clearButton.NeededWidth(60, Mathf.Floor(width / 2), 20);
                float ch = clearButton.NeededHeight(22f);
                HubWindowBuilder.Place(clearButton.Rect, width - cw, 0, cw, ch);
                r = width - cw - Gap;
                chestTopInset = ch;
            }

            if (counters != null)
            {
                // One filter option per area, labelled with that area's storage count; choosing
                // one stores the key and redraws.
                var options = new List<(string, string, Func<string>)>();
                foreach (string area in (IEnumerable<string>)index.AreaOrder)
                    options.Add((area, ChestText.Format("area_count", area,
                        index.All.Count(c => c.Area == area)), null));
                counters.Set(ChestText.Format("all_areas", index.All.Count), options, areaKey,
                    key => { areaKey = key; Render(); }, null);
                counters.SetShown(index.All.Count > 0);
                // The head row is as tall as the taller of the clear button and the counters.
                chestTopInset = Mathf.Max(chestTopInset, counters.Layout(0, 0, r));
            }

            if (wpShown)
            {
                var nav = NavOf(clearButton);
                if (nav != null)
                {
                    // On a gamepad, pressing right from the clear button goes to the table's first
                    // header.
                    var sortItem = table.FirstHeadItem();
                    if (sortItem != null)
                        nav.SetCustomDirectionItem(GUIDirection.Right, sortItem, false);
                }
            }
            // The gap below the head row is only added when there is a head row at all.
            float top = chestTopInset > 0 ? chestTopInset + Gap : 0f;

            if (index.All.Count == 0)
            {
                // The table is hidden first so an old, still visible table would not sit under the
                // text.
                table.SetShown(false);            // a stale visible table would sit under the text
                if (noneLabel != null)
                {
                    noneLabel.gameObject.SetActive(true);
                    string none = ChestText.Get("none");
                    noneLabel.text = none;
                    float need = Lay.LineOf(noneLabel) * 3f;
                    // Starts from three lines of room and, when measuring works, uses the measured
                    // wrapped height with one line as the floor; if measuring throws, three lines
                    // stay.
                    try { need = Mathf.Max(Lay.LineOf(noneLabel), Mathf.Ceil(noneLabel.GetPreferredValues(none, width, 0).y)); } catch { }
                    HubWindowBuilder.Place(noneLabel.rectTransform, 0, Lay.WrapTop(noneLabel, top, Lay.Pitch(noneLabel)), width, need + Gap);
                }
                return;
            }
            noneLabel?.gameObject.SetActive(false);
            table.SetShown(true);
            // The table takes everything below the head row, never a negative height.
            HubWindowBuilder.Place(tableArea, 0, top, width, Mathf.Max(0, height - top));

            var rows = new List<WideTable.TableRow>();
            foreach (ChestInfo c in index.All)
                if (areaKey == null || c.Area == areaKey) rows.Add(Row(c));
            table.SetRows(rows);
        }

        private static WideTable.TableRow Row(ChestInfo c)
        {
            // Target uses the uid's Id after the prefix, the same form OpenCard and Reveal strip
            // back off.
            return new WideTable.TableRow
            {
                Target = ChestTarget + c.Uid?.Id,
                Icon = Chests.IconOf(c),
                Data = c,
                Cells = new[] { c.Name, AreaText(c), N(c.Kinds), FillText(c), TopText(c) },
            };
        }

        private static string AreaText(ChestInfo c) { return c.Here ? BrowseText.Format("t_here", c.Area) : c.Area; }

        private static string FillText(ChestInfo c)
        {
            // "6/8" for a storage with slots, just "6" when it has no slot count.
            return c.Slots > 0 ? N(c.Used) + "/" + N(c.Slots) : N(c.Used);
        }

        private static string TopText(ChestInfo c)
        {
            var parts = new List<string>();
            // Highest counts first, ties by item id in ordinal order; items without a label are
            // skipped and at most three are kept, e.g. "Wood 40 · Stone 40 · Iron 3".
            foreach (var kv in c.Items.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal))
            {
                string name = Names.ItemLabel(kv.Key);
                if (name == null) continue;
                parts.Add(name + " " + N(kv.Value));
                if (parts.Count == 3) break;
            }
            return string.Join(" · ", parts);
        }

        // ---- the card ----

        private void OpenCard(string uid)
        {
            // The card reads a fresh index so the contents are those of this moment.
            index = Chests.Current;
            // An unknown uid leaves nothing selected, and Render shows the table.
            selected = index.Get(uid) == null ? null : uid;
            // Marks the row in the table, so it shows as selected on the way back.
            if (table != null && selected != null) table.Selected = ChestTarget + uid;
            Render();
            if (selected == null) return;
            Diag.Log("Almanac chests: a storage's card.");
            // With a pad on, focus lands on the card's first button: Find when there is
            // one, otherwise the way back.
            if (!LazyInput.IsGamepadActive) return;
            var first = FirstButton();
            if (first != null) ctx?.Nav.SetFocusedItem(first);
        }

        private void BackToTable()
        {
            // Clearing the selection makes Render show the table; on a gamepad, focus then goes to
            // the first row.
            selected = null;
            Render();
            if (!LazyInput.IsGamepadActive) return;
            var row = table?.FirstRowItem();
            if (row != null) ctx?.Nav.SetFocusedItem(row);
        }

        private void ClearWaypoint()
        {
            // Redrawn afterwards so the clear button hides and row labels turn back to Find.
            waypoint?.Clear("Clear waypoint button");
            Render();
        }

        private void PressFind()
        {
            // Redraw only when the page stays open; on success FindChest has closed it.
            if (shownChest != null && FindChest(shownChest)) Render();
        }

        private GamepadNavigationItem FirstButton()
        {
            return NavOf(findButton) ?? NavOf(backButton);
        }

        /// <summary>
        /// Registers a widget made for the card so ClearCard destroys it when the card is left or
        /// rebuilt.
        /// </summary>
        private T KeepCard<T>(T c) where T : Component
        {
            cardParts.Add(c.gameObject);
            return c;
        }

        private void ClearCard()
        {
            foreach (GameObject part in cardParts)
                if (part != null) { part.SetActive(false); UnityEngine.Object.Destroy(part); }
            cardParts.Clear();
            // The buttons were among the destroyed parts, so the references go as well.
            findButton = null;
            backButton = null;
        }

        private void ShowCard(ChestInfo c)
        {
            if (ctx == null || tableView == null || cardView == null||
                contents == null || contentsArea == null) return;
            // The previous card's parts are removed before this one is built, since ShowCard runs
            // on every redraw.
            ClearCard();
            shownChest = c;
            tableView.gameObject.SetActive(false);
            cardView.gameObject.SetActive(true);
            float y = 0;

            Image icon = KeepCard(Widgets.ItemIcon(cardView, "ChestIcon", Chests.IconOf(c), IconSize));
            Widgets.Outline(icon, Widgets.GameOutline);
            HubWindowBuilder.Place(icon.rectTransform, Pad, 0, IconSize, IconSize);

            // Name and subline sit in a column right of the icon, reaching to Pad from the right
            // edge.
            float x = IconSize + 2 * Gap, w = width - x - Pad;
            TMP_Text name = KeepCard(Widgets.Label(cardView, "ChestName", "small_font_bold-sub_header_2",
                TextAlignmentOptions.Left));
            name.text = c.Name;
            // The name gets at least 18 units of height, more when its line pitch is larger.
            name.overflowMode = TextOverflowModes.Ellipsis; float nh = Mathf.Max(18, Lay.Pitch(name));
            TMP_Text sub = KeepCard(Widgets.Label(cardView, "ChestSub", "small_font-regular_text_3",
                TextAlignmentOptions.Left));
            sub.text = AreaText(c) + " · " + (c.Slots > 0
                ? ChestText.Format("slots", c.Used, c.Slots)
                : ChestText.Format("slots_open", c.Used));
            sub.overflowMode = TextOverflowModes.Ellipsis; float sh = Lay.Pitch(sub);
            // The two text lines are placed from Lay.Mid over the icon's height and their joint
            // height, never above the card's top.
            float top = Mathf.Max(0, Lay.Mid(0, IconSize, nh + sh));
            Lay.LineBox(name, x, top, w, nh); Lay.LineBox(sub, x, top + nh, w, sh);
            // The next block starts under whichever is lower, the icon or the two lines.
            y = Mathf.Max(top + nh + sh, IconSize) + Gap;

            y = CardButtons(c, y);

            var rows = new List<WideTable.TableRow>();
            // Only items with a label become rows, so the title's count is the number of named
            // items shown.
            foreach (var kv in c.Items)
            {
                string item = Names.ItemLabel(kv.Key);
                if (item == null) continue;
                rows.Add(new WideTable.TableRow { Target = Lookup.ForItem(kv.Key), ItemId = kv.Key,
                    Data = kv.Value, Cells = new[] { item, N(kv.Value) } });
            }
            TMP_Text title = KeepCard(Widgets.Label(cardView, "ChestContentsTitle", "small_font_bold-sub_header_1",
                TextAlignmentOptions.Left));
            title.text = CardText.Format("count_title", ChestText.Get("contents"), rows.Count);
            title.overflowMode = TextOverflowModes.Ellipsis; float th = Lay.Pitch(title);
            Lay.LineBox(title, Pad, y, width - 2 * Pad, th);
            y += th + Gap;
            // An empty storage hides the contents table and shows one line of text; the card ends
            // there.
            if (rows.Count == 0)
            {
                contents.SetShown(false);
                TMP_Text empty = KeepCard(Widgets.Label(cardView, "ChestEmpty", "small_font-regular_text_3",
                    TextAlignmentOptions.Left));
                empty.text = ChestText.Get("empty"); float eh = Lay.Pitch(empty);
                Lay.LineBox(empty, Pad, y, width - 2 * Pad, eh);
                return;
            }
            contents.SetShown(true);
            HubWindowBuilder.Place(contentsArea, 0, y, width, Mathf.Max(0, height - y));
            contents.SetRows(rows);
        }

        /// <summary>The card's Find and Back buttons on one row, and the waypoint's note
        /// under them when it has one. Returns the height reached below them.</summary>
        private float CardButtons(ChestInfo c, float y)
        {
            if (ctx == null || cardView == null) return y;
            // Whether this storage is already the waypoint's target decides between the Find and
            // clear labels.
            bool target = CanFind && waypoint.IsTarget(c.Uid);
            findButton = CanFind ? ctx.W.Button(cardView, "ChestFind",
                ChestText.Get(target ? "clear_wp" : "find"), PressFind) : null;
            backButton = ctx.W.Button(cardView, "Back", Strings.Get("back"), BackToTable);
            // With no buttons the row takes no height.
            if (findButton == null && backButton == null) return y;
            // Both buttons share the taller of their needed heights, never below ButtonHeight.
            float bh = Mathf.Max(findButton?.NeededHeight(ButtonHeight) ?? ButtonHeight, backButton?.NeededHeight(ButtonHeight) ?? ButtonHeight);
            float bwd = width - 2 * Pad;
            float findW = findButton?.NeededWidth(60, bwd, 20) ?? 0f, backW = backButton?.NeededWidth(60, bwd, 20) ?? 0f;
            // Both widths plus a 12-unit gap only when both buttons exist.
            float Total() => findW + (findButton != null && backButton != null ? 12f : 0f) + backW;
            // A row too wide for the panel is measured again with the smaller limits.
            if (Total() > bwd) { findW = findButton?.NeededWidth(40, bwd, 10) ?? 0f; backW = backButton?.NeededWidth(40, bwd, 10) ?? 0f; }
            // Records whether the row fits even after the smaller measure.
            cardRowFits = Total() <= bwd;
            if (findButton != null)
            {
                // The button's rect joins the card parts, so the button is destroyed with the
                // card.
                KeepCard(findButton.Rect);
                HubWindowBuilder.Place(findButton.Rect, Pad, y, findW, bh);
                System.Func<string> findTip = () => ChestText.Get(target ? "tip_clear_wp" : "tip_find");
                HoverTip.AttachTo(findButton.Go, findTip); HoverTip.OnFocus(NavOf(findButton), findButton.Rect, findTip);
            }
            if (backButton != null)
            {
                KeepCard(backButton.Rect);
                // Back is right aligned while Find stays on the left.
                HubWindowBuilder.Place(backButton.Rect, width - Pad - backW, y, backW, bh);
                HoverTip.AttachTo(backButton.Go, () => CardText.Format("back_to", Title())); HoverTip.OnFocus(NavOf(backButton), backButton.Rect, () => CardText.Format("back_to", Title()));
            }
            // Six units of space under the button row.
            y += bh + 6f;
            string note = CanFind ? waypoint.Note(c.Uid) : null;
            if (note != null)
            {
                TMP_Text nl = KeepCard(Widgets.Label(cardView, "ChestNote", "small_font-regular_text_3", TextAlignmentOptions.TopLeft));
                nl.text = note; Widgets.ClickThrough(nl);
                nl.textWrappingMode = TextWrappingModes.Normal; nl.overflowMode = TextOverflowModes.Overflow;
                float nw = width - 2 * Pad;
                float nh = CardWriter.Measure(nl, nw), pitch = Lay.Pitch(nl), nt = Lay.WrapTop(nl, y, pitch);
                HubWindowBuilder.Place(nl.rectTransform, Pad, nt, nw, nh);
                // y ends at the note's bottom, plus the part of a line pitch beyond one line that
                // WrapTop's shift did not already use, plus Gap.
                y = nt + nh + (pitch - Lay.LineOf(nl) - (nt - y)) + Gap;
            }
            return y;
        }

        // ---- ISearchable / gamepad / lifecycle ----

        public List<SearchHit> Find(string query, int max)
        {
            var hits = new List<SearchHit>();
            // Search reads its own fresh index, so it works whether or not the section has been
            // shown.
            ChestIndex ix = Chests.Current;
            foreach (ChestInfo c in ix.All)
            {
                // Name and area matches come first and can fill max on their own.
                if (hits.Count >= max) return hits;
                if (SearchText.Matches(c.Name, query) || SearchText.Matches(c.BaseName, query) ||
                    SearchText.Matches(c.Area, query))
                    hits.Add(new SearchHit { SectionId = Id, Target = ChestTarget + c.Uid?.Id,
                        Label = SearchText.Plain(c.Name), Right = c.Area, Icon = Chests.IconOf(c) });
            }

            // One entry per storage holding an item whose name matches, then sorted by count from
            // most to least.
            var byItem = new List<(ChestInfo chest, string item, int count)>();
            foreach (var kv in ix.ByItem)
                if (SearchText.Matches(Names.ItemName(kv.Key), query))
                    foreach (var e in kv.Value) byItem.Add((e.Item1, kv.Key, e.Item2));
            byItem.Sort((a, b) => b.count.CompareTo(a.count));
            foreach (var e in byItem)
            {
                if (hits.Count >= max) break;
                hits.Add(new SearchHit { SectionId = Id, Target = ChestTarget + e.chest.Uid?.Id,
                    Label = ChestText.Format("hit_item", SearchText.Plain(e.chest.Name),
                        SearchText.Plain(Names.ItemLabel(e.item) ?? ""), N(e.count)),
                    Right = e.chest.Area, Icon = Names.ItemIcon(e.item) ?? Chests.IconOf(e.chest) });
            }
            return hits;
        }

        public void Reveal(SearchHit hit)
        {
            // Storage targets open the card; any other target returns to the table.
            if (hit.Target.StartsWith(ChestTarget, StringComparison.Ordinal))
                OpenCard(hit.Target.Substring(ChestTarget.Length));
            else { selected = null; Render(); }
        }

        public bool Key(GameKey key)
        {
            if (ctx == null) return false;
            // On the card, a press from Find or Back goes to the contents (first row, else its
            // header), and from anywhere else to the first button; in the table it swaps header
            // and rows.
            if (key == GameKey.CraftWindowZoneSwitch)
            {
                // Two panes to travel between: the head row (columns, toggles) and the
                // data (table rows, or the card's buttons and contents).
                var focused = ctx.Nav.FocusedItem;
                GamepadNavigationItem to = null;
                if (shownChest != null)
                    to = (focused != null && (focused == NavOf(findButton) || focused == NavOf(backButton))) && contents != null && contents.Shown
                        ? contents.FirstRowItem() ?? contents.FirstHeadItem()
                        : FirstButton();
                else if (table != null && table.Shown)
                    to = table.InHead(focused) ? table.FirstRowItem() : table.FirstHeadItem();
                if (to != null) ctx.Nav.SetFocusedItem(to);
                // The key counts as handled even when there is nowhere to move.
                return true;
            }
            if (key == GameKey.Fold)
            {
                // Fold presses Find on the card, or clears an active waypoint from the table.
                if (shownChest != null && findButton != null) { PressFind(); return true; }
                if (shownChest == null && waypoint != null && waypoint.Active) { ClearWaypoint(); return true; }
            }
            return false;
        }

        /// <summary>
        /// Only a gamepad's Back leaves the card here; the mouse does it through Tick.
        /// </summary>
        public bool Back() { if (shownChest != null && LazyInput.IsGamepadActive) { BackToTable(); return true; } return false; }

        public List<LazyGameKeyTip> Tips()
        {
            var tips = new List<LazyGameKeyTip>
            {
                new LazyGameKeyTip(GameKey.CraftWindowZoneSwitch, LLBase.L("tip_switch"), true, true),
            };
            if (shownChest != null && findButton != null)
            {
                // The Fold tip uses the same label rule as the card's Find button.
                bool target = waypoint != null && waypoint.IsTarget(shownChest.Uid);
                tips.Add(new LazyGameKeyTip(GameKey.Fold, ChestText.Get(target ? "clear_wp" : "find"), true, true));
            }
            else if (shownChest == null && waypoint != null && waypoint.Active)
                tips.Add(new LazyGameKeyTip(GameKey.Fold, ChestText.Get("clear_wp"), true, true));
            return tips;
        }

        public void Tick()
        {
            // Waypoint state changed from elsewhere (a row, a pin): keep every button label true.
            if (waypointChanged) { waypointChanged = false; Render(); return; }
            // The panel has no Back of its own, so the mouse buttons do it.
            if (shownChest != null && RecipesView.MouseBack()) { BackToTable(); return; }
            // Only the visible table ticks.
            if (shownChest != null) contents?.Tick(); else table?.Tick();
        }

        /// <summary>The section leaves: nothing to do here.</summary>
        public void Hide() { }

        /// <summary>The panel is being rebuilt or closed: every reference into it is gone.</summary>
        public void Teardown()
        {
            // Per-card parts are destroyed and both tables torn down; the static selection and
            // area filter are kept for the next Build.
            ClearCard();
            table?.Teardown();
            contents?.Teardown();
            table = null;
            contents = null;
            counters = null;
            clearButton = null;
            noneLabel = null;
            tableView = null;
            tableArea = null;
            cardView = null;
            contentsArea = null;
            shownChest = null;
            ctx = null;
        }

        /// <summary>
        /// Returns the section to the unfiltered table on its next draw.
        /// </summary>
        internal static void ResetModel() { selected = null; areaKey = null; }

        // ---- sorting by name, then number ----

        private sealed class NameKey : IComparable
        {
            private readonly string baseName;
            private readonly int number;
            internal NameKey(string baseName, int number) { this.baseName = baseName; this.number = number; }

            public int CompareTo(object obj)
            {
                var other = obj as NameKey;
                // Anything not a NameKey compares as lower than this key.
                if (other == null) return 1;
                // Base names compare in current culture, ignoring case; the number only decides
                // between equal names.
                int c = string.Compare(baseName, other.baseName, StringComparison.CurrentCultureIgnoreCase);
                return c != 0 ? c : number.CompareTo(other.number);
            }
        }
    }
}
