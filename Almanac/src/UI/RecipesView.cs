/*
 * Runs the recipes section: a filterable, searchable list of recipes, items and search hits on the
 * left, and a card for the selected target on the right. Build creates the controls once. Show
 * takes a new stock snapshot and runs RebuildFilters, which calls RebuildShows and LayoutRows.
 * RebuildList gathers groups of rows, lets Layout turn them into positioned lines, and ShowVisible
 * binds a small pool of row widgets to the lines near the viewport. Navigate and StepBack change
 * the static Selected target and re-render the card, and Tick applies typed searches and the mouse
 * back button. Static fields hold the search, filter keys, table modes, selection and history, so
 * these are shared by every instance and outlive Teardown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MelviRix;
using Almanac.Data;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LazyBearTechnology.LLBase;
using Input = UnityEngine.Input;

namespace Almanac.UI
{
    // The recipes section: a filtered, searchable list of recipes, buildings,
    // mixes and items on the left, and the selected one's card on the right.
    // Two of the filters can also show their rows as a sortable table.
    internal sealed class RecipesView : ISection, ICardHost
    {
        /// <summary>
        /// The kinds of the first filter. Area and Perk entries carry a desk or perk id as their
        /// key, the others a null key. Only Study and Ingredients can switch to a table (see
        /// HasTable).
        /// </summary>
        private enum FilterKind
        {
            All,
            Pinned,
            Crafting,
            Buildings,
            Items,
            Alchemy,
            Ingredients,
            Study,
            Area,
            Perk
        }

        /// <summary>
        /// One laid-out line of the list: a group header (Header true, shown with Text) or a row. Y
        /// is its top offset inside the scrolled content. Index counts headers and rows separately,
        /// and ShowVisible uses it modulo the pool sizes to choose a widget.
        /// </summary>
        private struct Line
        {
            internal bool Header;
            internal string Text;
            internal string Target;
            internal Entry Entry;
            internal string ItemId;
            internal string Right;
            internal SearchHit Hit;
            internal float Y;
            internal int Index;
        }

        /// <summary>
        /// A pooled row widget. Bound is the Index of the Line it currently shows, or -1 when it
        /// must be refilled. Y is copied from that line for FirstRowItem, and Target is compared
        /// with Selected to highlight the picked row.
        /// </summary>
        private sealed class Row
        {
            internal RectTransform Root;
            internal LinkedEntityWidget Icon;
            internal Image Plain;
            internal TMP_Text Name;
            internal TMP_Text Right;
            internal Image Back;
            internal Image HitIcon;
            internal GamepadNavigationItem HitNav;
            internal SearchHit Hit;
            internal float Y;
            internal string Target = "";
            internal int Bound = -1;
        }

        /// <summary>
        /// Layout sizes in pixels. Margin is not a size: it is the number of rows of extra space
        /// that ShowVisible binds above and below the viewport.
        /// </summary>
        private const float FieldHeight = 20f;
        private const float SwitchHeight = 22f;
        private const float Gap = 4f;
        private const float ColumnGap = 12f;
        private const float HeaderHeight = 18f;
        private const int Margin = 6;
        private const float RowGap = 6f;

        /// <summary>
        /// Filled by RebuildFilters in switch order. Key is the desk id for Area and the perk id
        /// for Perk, otherwise null.
        /// </summary>
        private readonly List<(FilterKind Kind, string Key, string Label)> filters = new();
        /// <summary>
        /// The second filter's options for the current first filter. Key is what ends up in
        /// showKey.
        /// </summary>
        private readonly List<(string Key, string Label)> shows = new();
        /// <summary>
        /// filterKey keeps the chosen filter as "Kind:Key", because the index shifts when filters
        /// come and go. When the Pinned filter appears, for example, every later filter moves down
        /// by one.
        /// </summary>
        private static int filterIndex;
        private static string filterKey;
        /// <summary>
        /// Unscaled time until which a second press of the clear button clears the pins; -1 when
        /// the button is not armed.
        /// </summary>
        private float clearArmedUntil = -1f;
        /// <summary>
        /// One table per table-capable filter kind, created on first use by TableFor and torn down
        /// in Teardown.
        /// </summary>
        private readonly Dictionary<FilterKind, WideTable> tables = new();
        private readonly List<Row> rows = new();
        private readonly List<TMP_Text> headers = new();
        private readonly List<int> headerBound = new();
        private readonly List<Line> lines = new();
        /// <summary>
        /// Entry key to the short label that tells same-named recipes apart. Refilled by
        /// FindVariants on every RebuildList and read by Fill.
        /// </summary>
        private readonly Dictionary<string, string> variants = new(StringComparer.Ordinal);
        private float rowHeight = 30f;
        /// <summary>
        /// The search text the current list was built from; Tick and OpenFirst rebuild only when
        /// search differs from it.
        /// </summary>
        private string shownSearch = "";

        /// <summary>
        /// The card's target string, such as an "entry:", "item:" or "unknown:" target, or null
        /// when nothing is open.
        /// </summary>
        internal static string Selected;
        /// <summary>
        /// Targets to return to, newest last. Navigate caps the list at 30 entries, and StepBack
        /// pops from the end.
        /// </summary>
        internal static readonly List<string> History = new();
        internal static readonly Dictionary<string, string> Choices = new(StringComparer.Ordinal);
        internal static bool OnlyMissing;
        internal static bool OnlyOwnedMixes;
        /// <summary>
        /// The pin amount on the card, which Navigate keeps between 1 and 50.
        /// </summary>
        internal static int Amount = 1;

        /// <summary>
        /// Null means the first option: RebuildShows puts the first key into showKey, and
        /// PassesStudyKey lets a null studyKey pass every row.
        /// </summary>
        private static string showKey;
        private static string studyKey;
        /// <summary>
        /// Filter kinds currently in table view. The set is static, so a chosen view is kept when
        /// the section is rebuilt.
        /// </summary>
        private static readonly HashSet<FilterKind> tableModes = new();
        /// <summary>
        /// Replaced in Show. ItemsSnap and Mixes are derived from it lazily and dropped in Show, so
        /// they follow the new stock.
        /// </summary>
        internal StockSnapshot Stock = new();
        internal Items.Snapshot ItemsSnap =>
            itemsSnap ?? (itemsSnap = Items.Take(Stock));
        internal Dictionary<string, List<MixRow>> Mixes =>
            mixes ?? (mixes = Alchemy.KnownMixes(Stock));
        StockSnapshot ICardHost.Stock => Stock;
        /// <summary>
        /// Known mixes, or every mix when undiscovered is set. The two lists are cached separately
        /// in mixes and allMixes.
        /// </summary>
        Dictionary<string, List<MixRow>> ICardHost.MixesFor(bool undiscovered)
        {
            if (!undiscovered) return Mixes;
            return allMixes ?? (allMixes = Alchemy.AllMixes(Stock));
        }
        bool ICardHost.HasHistory => History.Count > 0;
        /// <summary>
        /// The target StepBack would open next.
        /// </summary>
        string ICardHost.PreviousTarget =>
            History.Count > 0 ? History[History.Count - 1] : null;
        string ICardHost.Query => SearchText;
        void ICardHost.Navigate(string target, bool keepHistory, bool asItem)
        { Navigate(target, keepHistory, asItem); }
        bool ICardHost.StepBack() => StepBack();
        void ICardHost.PinsChanged() { PinsChanged(); }

        /// <summary>
        /// Trimmed, so leading or trailing spaces never change what the card is told to match.
        /// </summary>
        internal static string SearchText => search.Trim();

        private Card card;
        private Counters studyCounters;
        private GameButton viewButton;
        private RectTransform tableArea;
        private float areaWidth;
        private int shownRows;
        /// <summary>
        /// Set by ShowVisible whenever a row is bound, shown or hidden. Tick then runs ctx.Reinit
        /// once, so a scroll that swaps rows can reach navigation on the next frame.
        /// </summary>
        private bool rowsChanged;
        private static readonly Dictionary<string, string> stationTitles = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> areaNames = new(StringComparer.Ordinal);

        private PageContext ctx;
        private RectTransform listContent;
        private ScrollRect listScroll;
        private RectTransform listRect;
        private static string search = "";
        private float areaHeight;
        private TextField searchField;
        private bool listDirty;
        private UISwitchButton filterSwitch;
        private Items.Snapshot itemsSnap;
        private Dictionary<string, List<MixRow>> mixes, allMixes;
        private UISwitchButton showSwitch;
        private GameButton clearButton;
        private string listNote;
        private readonly Dictionary<string, SearchHit> hits = new(StringComparer.Ordinal);
        private float listWidth;
        /// <summary>
        /// Static, so one failed read of the mouse turns the check off for every instance.
        /// </summary>
        private static bool mouseBackFailed;

        public string Title() => Strings.Get("sec_recipes");

        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            float w = area.sizeDelta.x;
            float h = area.sizeDelta.y;
            // The list takes the left half, the card the right half.
            listWidth = Mathf.Floor((w - ColumnGap) / 2f);
            float cx = listWidth + ColumnGap;

            // The field is created holding the static search, so text typed earlier is still
            // there. Typing only marks the list dirty; Tick does the rebuild. Enter runs OpenFirst
            // under Safety.Guard.
            searchField = ctx.W.Field(area, "Search", false, PageText.Get("search_hint"), 60);
            HubWindowBuilder.Place(searchField.Rect, 0, 0, listWidth, FieldHeight);
            searchField.Input.text = search;
            searchField.Input.onValueChanged.AddListener(text =>
            { search = text ?? ""; listDirty = true; });
            searchField.Input.onSubmit.AddListener(_ =>
                Safety.Guard("Almanac", OpenFirst));
            searchField.ControllerStop(() => PadText.Get("kb_search"), false, null);

            // Built with a single label. RebuildFilters later replaces the labels and the handler
            // through Widgets.SetSwitch.
            filterSwitch = ctx.W.Switch(area, "Filter",
                new[] { Strings.Get("f_all") }, 0, OnFilter, true);
            if (filterSwitch != null)
            {
                HubWindowBuilder.Place((RectTransform)filterSwitch.transform, 0, 24f, listWidth, SwitchHeight);
                Widgets.StretchSwitch(filterSwitch, listWidth);
            }

            // The filter switch ends at 24 + 22 = 46, and Gap 4 puts the next row at 50. The show
            // switch and the clear button share that row and start hidden; LayoutRows decides
            // which of them appear.
            float pinsY = 50f;
            showSwitch = ctx.W.Switch(area, "Show",
                new[] { BrowseText.Get("b_show_all") }, 0, OnShow, true);
            if (showSwitch != null)
            {
                HubWindowBuilder.Place((RectTransform)showSwitch.transform, 0, pinsY, listWidth, SwitchHeight);
                Widgets.StretchSwitch(showSwitch, listWidth);
                showSwitch.gameObject.SetActive(false);
            }
            clearButton = ctx.W.Button(area, "ClearPins",
                BrowseText.Get("p_clear"), ClearPins);
            if (clearButton != null)
            {
                float cw = clearButton.NeededWidth(120f, listWidth, FieldHeight);
                HubWindowBuilder.Place(clearButton.Rect, 0, pinsY, cw,
                    clearButton.NeededHeight(SwitchHeight));
                clearButton.Rect.gameObject.SetActive(false);
            }
            // The study counters and the view button also sit on the row at 50, and LayoutRows
            // places and shows them for the filters that use them.
            studyCounters = new Counters(ctx, area, "Study");
            viewButton = ctx.W.Button(area, "ViewMode",
                CardText.Get("view_table"), ToggleTable);
            viewButton?.SetShown(false);

            areaHeight = h;
            areaWidth = w;
            float listTop = pinsY;
            listContent = HubWindowBuilder.ScrollList(area, "AlmanacList", listTop, rowHeight);
            // ScrollList returns the content rect. Its grandparent is the scroll view itself,
            // which is why the ScrollRect is read from it.
            RectTransform lr = (RectTransform)listContent.parent.parent;
            listRect = lr;
            HubWindowBuilder.Place(lr, 0, listTop, listWidth, h - listTop);
            // Rows are recycled, so scrolling binds the ones coming into view.
            listScroll = lr.GetComponent<ScrollRect>();
            HubWindowBuilder.FollowFocus(listScroll, ctx.Nav);
            listScroll.onValueChanged.AddListener(_ =>
                Safety.Guard("Almanac", ShowVisible));

            RectTransform cardArea = Widgets.Rect(area, "AlmanacCard");
            HubWindowBuilder.Place(cardArea, cx, 0, w - cx, h);
            card = new Card(ctx, cardArea, this);

            // The table area spans the full width w, because table view hides both the list and
            // the card (see LayoutRows).
            tableArea = Widgets.Rect(area, "AlmanacTableArea");
            HubWindowBuilder.Place(tableArea, 0, listTop, w, h - listTop);
            tableArea.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stock is taken again and every cached derivation of it is dropped before the filters are
        /// rebuilt. The filters come before the list because RebuildList reads CurrentFilter and
        /// showKey. rowsChanged is cleared because ctx.Reinit has just run.
        /// </summary>
        public void Show()
        {
            Stopwatch sw = Stopwatch.StartNew();
            Stock = Data.Stock.Take();
            Recipes.ResetBuiltCounts();
            itemsSnap = null;
            mixes = null;
            allMixes = null;
            RebuildFilters();
            RebuildList();
            card?.Render(Selected, false);
            ctx?.Reinit.Invoke();
            rowsChanged = false;
            Diag.Log("Almanac recipes shown in " + sw.ElapsedMilliseconds + " ms.");
        }
        public void Hide()
        {
            searchField?.Leave();
            card?.Hide();
        }
        /// <summary>
        /// Frees widgets and instance lists. The static state, such as Selected, History, search
        /// and the filter keys, is kept for the next Build.
        /// </summary>
        public void Teardown()
        {
            searchField?.Leave();
            card?.Teardown();
            foreach (WideTable t in tables.Values)
                t.Teardown();
            tables.Clear();
            studyCounters = null;
            viewButton = null;
            tableArea = null;
            rows.Clear();
            headers.Clear();
            headerBound.Clear();
            lines.Clear();
            ctx = null;
            card = null;
        }

        // The zone switch key moves between a table's head and its rows, or
        // between the list and the card; the fold key pins the shown card.
        public bool Key(GameKey key)
        {
            if (ctx == null) return false;
            // In table view the switch key toggles focus between the table's first head item and
            // its first row item.
            if (key == GameKey.CraftWindowZoneSwitch && ShownTable() != null)
            {
                WideTable t = ShownTable();
                GamepadNavigationItem n = t.InHead(ctx.Nav.FocusedItem)
                    ? t.FirstRowItem() : t.FirstHeadItem();
                if (n != null) ctx.Nav.SetFocusedItem(n);
                return true;
            }
            if (key == GameKey.CraftWindowZoneSwitch)
            {
                GamepadNavigationItem current = ctx.Nav.FocusedItem;
                // From a list row the focus goes to the card's first item. From anywhere else,
                // including the card or no focus at all, it goes to the topmost visible row.
                GamepadNavigationItem to =
                    current != null && listContent != null &&
                    current.transform.IsChildOf(listContent)
                        ? card?.FirstItem() : FirstRowItem();
                if (to != null) ctx.Nav.SetFocusedItem(to);
                return true;
            }
            if (key == GameKey.Fold && Selected != null && card != null)
            {
                card.TogglePin();
                return true;
            }
            return false;
        }
        public bool Back()
        {
            // Escape leaves the search box first, then clears it, then steps back
            // on the pad.
            if (searchField != null && searchField.Focused)
            {
                searchField.Leave();
                return true;
            }
            // Emptying the field raises its onValueChanged, whose listener in Build resets search
            // and marks the list dirty.
            if (search.Length > 0 && searchField != null)
            {
                searchField.Input.text = "";
                return true;
            }
            // With mouse and keyboard this returns false, leaving Escape unhandled here.
            return LazyInput.IsGamepadActive && StepBack();
        }
        /// <summary>
        /// Pops the newest history entry without pushing the current target, so repeated presses
        /// walk the trail back until it is empty. Unlike Navigate, it leaves Amount unchanged.
        /// </summary>
        internal bool StepBack()
        {
            if (History.Count == 0) return false;
            string back = History[History.Count - 1];
            History.RemoveAt(History.Count - 1);
            Selected = back;
            card?.Render(Selected, false);
            MarkSelectedRow();
            ctx?.Reinit.Invoke();
            return true;
        }

        // Mouse button 4 steps back. If reading it ever throws, it is not
        // tried again, since this runs every frame.
        internal static bool MouseBack()
        {
            if (mouseBackFailed) return false;
            // Unity counts mouse buttons from 0, so index 3 is the fourth button.
            try { return Input.GetMouseButtonDown(3); }
            catch (Exception e)
            {
                mouseBackFailed = true;
                Kit.WarnOnce("Almanac.mouseback",
                    "Mouse button 4 can't be read; use the card's Back button. " + e.Message);
                return false;
            }
        }

        public List<LazyGameKeyTip> Tips()
        {
            // The zone switch tip is always offered. The pin tip appears only when the card can
            // pin, and its label follows the current pin state.
            List<LazyGameKeyTip> tips = new()
            {
                new LazyGameKeyTip(GameKey.CraftWindowZoneSwitch, L("tip_switch"), true, true, false)
            };
            if (Selected != null && card != null && card.CanPin)
                tips.Add(new LazyGameKeyTip(GameKey.Fold,
                    card.IsPinned ? Strings.Get("unpin") : Strings.Get("pin"), true, true, false));
            return tips;
        }

        // The list follows the search text once it differs from what was last
        // shown.
        public void Tick()
        {
            if (searchField != null && searchField.Watch()) return;
            // An armed clear button that was not pressed again in time returns to its normal
            // label.
            if (clearArmedUntil >= 0 && Time.unscaledTime > clearArmedUntil)
            {
                clearArmedUntil = -1f;
                clearButton?.SetText(BrowseText.Get("p_clear"));
            }

            if (MouseBack()) StepBack();
            // listDirty alone is not enough: typing and then deleting back to the shown text
            // leaves the list as it is.
            if (listDirty && search != shownSearch)
            {
                listDirty = false;
                RebuildList();
                ctx?.Reinit.Invoke();
                rowsChanged = false;
            }
            // Catches rows swapped by scrolling, which happens outside RebuildList.
            if (rowsChanged && ctx != null)
            {
                rowsChanged = false;
                ctx.Reinit.Invoke();
            }
            ShownTable()?.Tick();
            card?.Tick();
        }

        // The first press arms the button for four seconds; a second press
        // within that time clears the pins.
        private void ClearPins()
        {
            // A first press at time 10 arms the button until 14. A press at 12 clears the pins; a
            // press at 15 only arms it again.
            if (clearArmedUntil < 0 || Time.unscaledTime > clearArmedUntil)
            {
                clearArmedUntil = Time.unscaledTime + 4f;
                clearButton?.SetText(BrowseText.Get("p_clear_sure"));
                return;
            }
            clearArmedUntil = -1f;
            clearButton?.SetText(BrowseText.Get("p_clear"));
            Store.ClearPins();
            // The card is rendered again with the second argument true and the filters rebuilt,
            // since the Pinned filter disappears once no pins are left.
            card?.Render(Selected, true);
            PinsChanged();
        }

        // A link on another section opens the recipe's page here.
        internal void Open(string arg)
        {
            // An "item:" link first tries OpenUnknown. Known items, and items some recipe makes,
            // fall through to Navigate.
            if (arg.StartsWith("item:", StringComparison.Ordinal) &&
                OpenUnknown(arg.Substring("item:".Length))) return;
            // A "perk:" link selects that perk's filter instead of opening a card. The filters are
            // rebuilt first so the perk's entry exists; if none matches, nothing changes.
            if (arg.StartsWith("perk:", StringComparison.Ordinal))
            {
                string perk = arg.Substring("perk:".Length);
                RebuildFilters();
                int i = filters.FindIndex(f => f.Kind == FilterKind.Perk && f.Key == perk);
                if (i >= 0)
                {
                    filterIndex = i;
                    filterKey = Key(filters[i]);
                    filterSwitch?.UpdateField(i, false);
                    showKey = null;
                    studyKey = null;
                    RebuildShows();
                    RebuildList();
                }
                return;
            }
            // keepHistory false clears History, so a link from another section starts a new trail.
            Navigate(arg, keepHistory: false);
        }

        // An item the save doesn't know yet has no page of its own, so the
        // look-up shows it as unknown and searches the full list for its name.
        private bool OpenUnknown(string itemId)
        {
            // Returns false, so Open goes on normally, when the item is known or a recipe makes
            // it.
            if (ItemsSnap.Known.Contains(itemId) ||
                Lookup.RecipeFor(itemId) != null) return false;
            Navigate("unknown:" + itemId, keepHistory: false);
            string name = Names.ItemName(itemId);
            if (name != null)
            {
                // Switches to the All filter so the name search runs over everything, and resets
                // both second filters with it.
                if (CurrentFilter.Kind != FilterKind.All)
                {
                    filterIndex = 0;
                    filterKey = filters.Count > 0 ? Key(filters[0]) : null;
                    filterSwitch?.UpdateField(0, false);
                    showKey = null;
                    studyKey = null;
                    RebuildShows();
                }
                // The list is rebuilt here rather than in Tick, and RebuildList records
                // shownSearch, so Tick does not rebuild it a second time.
                search = name;
                if (searchField != null) searchField.Input.text = name;
                RebuildList();
            }
            Diag.Log("Almanac look-up: an item not known yet.");
            return true;
        }

        // An item link opens the recipe that makes it, unless asItem asks for
        // the item's own card. Unless keepHistory is off, the previous target
        // goes in the history for Back.
        internal void Navigate(string target,
            bool keepHistory = true, bool asItem = false)
        {
            // The link is redirected only when the recipe found for the item has that item as its
            // output. An "item:X" link becomes the recipe's entry target in that case; otherwise
            // it stays an item card.
            if (!asItem && target.StartsWith("item:", StringComparison.Ordinal))
            {
                string itemId = target.Substring("item:".Length);
                Entry e = Lookup.RecipeFor(itemId);
                if (e != null && e.OutputId == itemId)
                    target = Lookup.ForEntry(e.Key);
            }
            // This runs before the same-target check, so even a click on the already selected item
            // leaves table view and brings back the list and the card.
            if (TableOn)
            {
                // Opening a card leaves the table view.
                tableModes.Remove(CurrentFilter.Kind);
                LayoutRows();
            }
            // Opening the shown target again neither touches the history nor re-renders the card.
            if (Selected == target) return;
            if (keepHistory && Selected != null)
            {
                History.Add(Selected);
                // Cap it: a long session of link-hopping would otherwise grow this
                // without bound.
                if (History.Count > 30) History.RemoveAt(0);
            }
            else if (!keepHistory) History.Clear();
            Selected = target;
            // The amount box holds this pin's own count, or one for a new pin.
            Pin own = target.StartsWith("entry:", StringComparison.Ordinal)
                ? Store.FindPin(target.Substring("entry:".Length), null) : null;
            // A pin holding 80 shows 50, and one holding 0 shows 1.
            Amount = own != null ? Math.Min(50, Math.Max(1, own.Amount)) : 1;
            card?.Render(Selected, false);
            MarkSelectedRow();
            ctx?.Reinit.Invoke();
        }

        /// <summary>
        /// A null key concatenates as empty, so the All filter's key is "All:" and an area filter's
        /// key is "Area:" followed by the desk id.
        /// </summary>
        private static string Key((FilterKind Kind, string Key, string Label) f) =>
            f.Kind + ":" + f.Key;

        /// <summary>
        /// Rebuilt in this order: All, Pinned (only with pins), Crafting, Buildings, Items, Alchemy
        /// (when a formula is known), Ingredients and Study (when their lists are not empty), then
        /// one filter per reachable desk and one per perk. Desks and perks without a name get no
        /// filter.
        /// </summary>
        private void RebuildFilters()
        {
            filters.Clear();
            filters.Add((FilterKind.All, null, Strings.Get("f_all")));
            if (Store.Pins.Count > 0)
                filters.Add((FilterKind.Pinned, null, Strings.Get("f_pinned")));
            filters.Add((FilterKind.Crafting, null, Strings.Get("f_crafting")));
            filters.Add((FilterKind.Buildings, null, Strings.Get("f_buildings")));
            filters.Add((FilterKind.Items, null, BrowseText.Get("f_items")));
            if (Almanac.Data.Recipes.All.Count > 0 && HasKnown(EntryKind.Formula))
                filters.Add((FilterKind.Alchemy, null, Strings.Get("f_alchemy")));
            // A failure here only drops the Ingredients and Study filters; the rest of the list is
            // still built.
            try
            {
                if (this.ItemsSnap.Ingredients.Count > 0)
                    filters.Add((FilterKind.Ingredients, null, BrowseText.Get("f_ingredients")));
                if (this.ItemsSnap.CanStudy.Count > 0)
                    filters.Add((FilterKind.Study, null,
                        Names.StationName("survey_wgo") ?? BrowseText.Get("f_study_table")));
            }
            catch (Exception e)
            { Kit.WarnOnce("Almanac.recipes.study", "The ingredient and study lists failed: " + e.Message); }
            foreach (KeyValuePair<string, List<WorldZoneDef>> kv in Recipes.ReachableDesksCached())
            {
                string deskName = Names.DeskName(kv.Key);
                if (deskName != null)
                    filters.Add((FilterKind.Area, kv.Key,
                        Strings.Format("f_area", deskName)));
            }
            try
            {
                foreach (PerkDef p in Perks.FilterPerks())
                {
                    string pn = Names.L(p.id);
                    if (pn != null) filters.Add((FilterKind.Perk, p.id,
                        Strings.Format("f_perk", pn)));
                }
            }
            catch (Exception e)
            { Kit.WarnOnce("Almanac.recipes.perks", "The perk filters failed: " + e.Message); }
            // Finds the previously chosen filter by key. When it is gone, as Pinned is after the
            // last pin is removed, the choice falls back to All at index 0.
            int prev = filters.FindIndex(f => Key(f) == filterKey);
            filterIndex = prev >= 0 ? prev : 0;
            filterKey = Key(filters[filterIndex]);
            if (filterSwitch != null)
            {
                string[] names = new string[filters.Count];
                for (int i = 0; i < filters.Count; i++) names[i] = filters[i].Label;
                Widgets.SetSwitch(filterSwitch, names, filterIndex, OnFilter, true);
            }
            RebuildShows();
        }

        /// <summary>
        /// The index is clamped, and an empty filter list reads as All, so callers never index out
        /// of range.
        /// </summary>
        private (FilterKind Kind, string Key, string Label) CurrentFilter =>
            filters.Count > 0 ? filters[Mathf.Clamp(filterIndex, 0, filters.Count - 1)] :
                (FilterKind.All, null, "");

        // The second filter's options depend on the first filter, and only
        // options that would narrow the list are offered.
        private void RebuildShows()
        {
            shows.Clear();
            FilterKind kind = CurrentFilter.Kind;
            try
            {
                switch (kind)
                {
                    case FilterKind.Items:
                        foreach ((ItemShow s, string label) in Items.Shows(this.ItemsSnap, this.Stock))
                            shows.Add((s.ToString(), label));
                        break;
                    // "all" is always offered, "mix" only when some known mix is at hand, and a
                    // rune colour only when some known formula needs it.
                    case FilterKind.Alchemy:
                        shows.Add(("all", BrowseText.Get("b_show_all")));
                        if (this.Mixes.Values.Any(list => list.Exists(m => m.AtHand)))
                            shows.Add(("mix", BrowseText.Get("b_can_mix")));
                        AddRuneShows(Almanac.Data.Recipes.All
                            .Where(e => e.Kind == EntryKind.Formula && Recipes.Known(e))
                            .Select(e => (e.Formula.runesRed, e.Formula.runesGreen,
                                          e.Formula.runesBlue)));
                        // One option per station that makes known mixes, when
                        // there is more than one.
                        List<string> stationOrder = new List<string>();
                        foreach (Entry e in Almanac.Data.Recipes.All)
                            if (e.Kind == EntryKind.Formula && Recipes.Known(e))
                                foreach (string p in e.Places)
                                    if (!stationOrder.Contains(p) &&
                                        Recipes.StationAvailable(p) &&
                                        Names.StationName(p) != null)
                                        stationOrder.Add(p);
                        if (stationOrder.Count > 1)
                            foreach (string p in stationOrder)
                                shows.Add(("at:" + p,
                                    BrowseText.Format("b_at", Names.StationName(p))));
                        break;
                    // Built and not-built options appear only when both kinds exist; the loop
                    // stops as soon as one of each is found.
                    case FilterKind.Buildings:
                        bool anyBuilt = false, anyMissing = false;
                        foreach (Entry e in Almanac.Data.Recipes.All)
                            if ((e.Kind == EntryKind.Building ||
                                 e.Kind == EntryKind.TownProject) && Recipes.Known(e))
                            {
                                if (Recipes.BuiltCount(e) > 0) anyBuilt = true;
                                else anyMissing = true;
                                if (anyBuilt && anyMissing) break;
                            }
                        if (anyBuilt && anyMissing)
                        {
                            shows.Add(("all", BrowseText.Get("b_show_all")));
                            shows.Add(("built", GapText.Get("b_built")));
                            shows.Add(("notbuilt", GapText.Get("b_not_built")));
                        }
                        break;
                    // "have" counts carried stock plus Alchemy.Elsewhere, the same sum the item
                    // rows and the table use.
                    case FilterKind.Ingredients:
                        shows.Add(("all", BrowseText.Get("b_show_all")));
                        if (this.ItemsSnap.Ingredients.Any(id => Stock.Have(id) +
                                Alchemy.Elsewhere(Stock, id) > 0))
                            shows.Add(("have", BrowseText.Get("b_have")));
                        AddRuneShows(this.ItemsSnap.Ingredients.Select(Alchemy.RunesOf));
                        break;
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.recipes.shows", "The second filter failed: " + e.Message);
                shows.Clear();
            }
            // Keeps showKey when it is still offered. Otherwise it becomes the first option's key,
            // or null when there are no options.
            int prev = shows.FindIndex(s => s.Key == showKey);
            if (prev < 0) { prev = 0; showKey = shows.Count > 0 ? shows[0].Key : null; }
            // With one option or none the switch is left untouched, and LayoutRows hides it.
            if (showSwitch != null && shows.Count > 1)
                Widgets.SetSwitch(showSwitch, shows.Select(s => s.Label).ToArray(),
                    prev, OnShow, true);
            LayoutRows();
        }

        private static bool HasTable(FilterKind kind) =>
            kind == FilterKind.Study || kind == FilterKind.Ingredients;
        /// <summary>
        /// True only for a table-capable kind that the player switched to table view.
        /// </summary>
        private bool TableOn =>
            HasTable(CurrentFilter.Kind) && tableModes.Contains(CurrentFilter.Kind);

        // Places the controls under the filter for the current filter, then
        // the list or the table below them.
        private void LayoutRows()
        {
            FilterKind kind = CurrentFilter.Kind;
            // A single option would not narrow anything, so the show switch needs at least two.
            bool anyShows = shows.Count > 1 && showSwitch != null;
            bool clearVisible = kind == FilterKind.Pinned && clearButton != null &&
                !Store.Blocked;
            bool viewVisible = HasTable(kind) && viewButton != null;
            bool tableOn = viewVisible && TableOn;
            // The same row as pinsY in Build. used collects the tallest control on that row.
            float y = 50f;
            float used = 0f;
            // The view button sits at the right end of the show row.
            float showW = listWidth;
            if (viewButton != null)
            {
                viewButton.SetShown(viewVisible);
                if (viewVisible)
                {
                    viewButton.SetText(CardText.Get(tableOn ? "view_list" : "view_table"));
                    float vw = viewButton.NeededWidth(60f,
                        Mathf.Floor(listWidth / 2f), FieldHeight);
                    float vh = viewButton.NeededHeight(SwitchHeight);
                    HubWindowBuilder.Place(viewButton.Rect, listWidth - vw, y, vw, vh);
                    // The show switch and the study counters give up the view button's width plus
                    // Gap.
                    showW = listWidth - vw - Gap;
                    used = vh;
                }
            }
            if (showSwitch != null)
            {
                showSwitch.gameObject.SetActive(anyShows);
                if (anyShows)
                {
                    HubWindowBuilder.Place((RectTransform)showSwitch.transform, 0, y, showW, SwitchHeight);
                    Widgets.StretchSwitch(showSwitch, showW);
                    used = Mathf.Max(used, SwitchHeight);
                }
            }
            clearButton?.Rect.gameObject.SetActive(clearVisible);
            if (clearVisible) used = Mathf.Max(used, SwitchHeight);
            if (studyCounters != null)
            {
                bool studyVisible = kind == FilterKind.Study;
                studyCounters.SetShown(studyVisible);
                if (studyVisible)
                {
                    SetStudyCounters();
                    used = Mathf.Max(used,
                        studyCounters.Layout(0, y, showW));
                }
            }
            // With one 22-high switch the list starts at 50 + 22 + 4 = 76. With nothing on the row
            // it starts at 50.
            float listTop = y + (used > 0 ? used + Gap : 0f);
            if (listRect != null)
            {
                HubWindowBuilder.Place(listRect, 0, listTop, listWidth, areaHeight - listTop);
                // The list and the card hide together when the table shows, and both share
                // listTop.
                listRect.gameObject.SetActive(!tableOn);
            }
            card?.SetShown(!tableOn);
            if (tableArea != null)
            {
                HubWindowBuilder.Place(tableArea, 0, listTop, areaWidth, areaHeight - listTop);
                tableArea.gameObject.SetActive(tableOn);
            }
        }

        // The Study Table's counters, which double as its have / not / done
        // options.
        private void SetStudyCounters()
        {
            if (studyCounters == null) return;
            // Each row falls into exactly one bucket: done first, then have when stock plus
            // elsewhere is above zero, else not. PassesStudyKey and ItemGroups test the same way.
            int done = 0, have = 0, not = 0;
            List<StudyRow> rows;
            try { rows = Items.StudyRows(this.ItemsSnap); }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.recipes.studycounters", "The Study Table counters failed: " + e.Message);
                rows = new List<StudyRow>();
            }
            foreach (StudyRow r in rows)
            {
                if (r.Done) done++;
                else if (Stock.Have(r.ItemId) + Alchemy.Elsewhere(Stock, r.ItemId) > 0) have++;
                else not++;
            }
            // The current studyKey is passed in. Picking a counter stores its key, lays the
            // controls out again and rebuilds the list.
            studyCounters.Set(CardText.Format("c_all_studied", done, rows.Count), new List<(string, string, Func<string>)>
            {
                ("have", CardText.Format("c_can_study", have), (Func<string>) null),
                ("not", CardText.Format("c_not_studied", not), (Func<string>) null),
                ("done", CardText.Format("c_studied", done), (Func<string>) null)
            }, studyKey, key =>
            {
                studyKey = key;
                LayoutRows();
                RebuildList();
                ctx?.Reinit.Invoke();
            }, null);
        }

        private void ToggleTable()
        {
            FilterKind kind = CurrentFilter.Kind;
            if (!HasTable(kind)) return;
            // Remove returns false when the kind was not in the set, and the kind is then added,
            // so each press flips the view.
            if (!tableModes.Remove(kind)) tableModes.Add(kind);
            Diag.Log("Almanac " + kind + ":" + (TableOn ? "table" : "list") + " view.");
            LayoutRows();
            RebuildList();
            ctx?.Reinit.Invoke();
        }

        /// <summary>
        /// Null unless table view is on, the table has been created and it reports Shown.
        /// </summary>
        private WideTable ShownTable() =>
            TableOn && tables.TryGetValue(CurrentFilter.Kind, out WideTable t) && t.Shown
                ? t : null;
        /// <summary>
        /// Adds one option for each colour that appears in any rune triple, always in red, green,
        /// blue order.
        /// </summary>
        private void AddRuneShows(IEnumerable<(int Red, int Green, int Blue)> runes)
        {
            bool red = false, green = false, blue = false;
            foreach ((int r, int g, int b) in runes)
            { red |= r > 0; green |= g > 0; blue |= b > 0; }
            if (red) shows.Add(("r", BrowseText.Get("b_red")));
            if (green) shows.Add(("g", BrowseText.Get("b_green")));
            if (blue) shows.Add(("b", BrowseText.Get("b_blue")));
        }

        private void OnShow(int index)
        {
            // Indexes outside shows are ignored.
            if (index < 0 || index >= shows.Count) return;
            showKey = shows[index].Key;
            RebuildList();
            ctx?.Reinit.Invoke();
        }

        /// <summary>
        /// Any other key, including "all", "mix", "have" and null, passes every rune triple, so
        /// non-rune options can share this test.
        /// </summary>
        private static bool RunesPass((int Red, int Green, int Blue) r, string key) =>
            key switch { "r" => r.Red > 0, "g" => r.Green > 0, "b" => r.Blue > 0,
                _ => true };

        // The current option over a mix: every mix, the ones that can be mixed
        // right now, the ones needing one colour of rune, or one station's.
        private bool PassesAlchemyShow(Entry e)
        {
            switch (showKey)
            {
                case "mix":
                    return Mixes.TryGetValue(e.Id, out List<MixRow> m) && m.Exists(x => x.AtHand);
                case "r": case "g": case "b":
                    return RunesPass((e.Formula.runesRed, e.Formula.runesGreen,
                        e.Formula.runesBlue), showKey);
                default:
                    // An "at:" key carries the station id after its three-character prefix.
                    if (showKey != null && showKey.StartsWith("at:", StringComparison.Ordinal))
                        return e.Places.Contains(showKey.Substring(3));
                    return true;
            }
        }

        // Whether any recipe of this kind is known at all.
        private static bool HasKnown(EntryKind kind)
        {
            foreach (Entry e in Almanac.Data.Recipes.All)
                if (e.Kind == kind && Recipes.Known(e)) return true;
            return false;
        }

        /// <summary>
        /// Changing the first filter resets both second filters to their first option.
        /// </summary>
        private void OnFilter(int index)
        {
            if (index < 0 || index >= filters.Count) return;
            filterIndex = index;
            filterKey = Key(filters[index]);
            showKey = null; studyKey = null;
            RebuildShows();
            RebuildList();
            ctx?.Reinit.Invoke();
        }

        /// <summary>
        /// An empty query matches everything. Otherwise the query is looked for in the entry's
        /// name, its output item, its stations and desks, the items it needs, the reagents of its
        /// known mixes and finally the perks. The comparison uses the current culture and ignores
        /// case and non-spacing marks, so an accented letter also matches its plain form.
        /// </summary>
        private bool Matches(Entry e, string query, HashSet<string> perkEntries)
        {
            if (query.Length == 0) return true;
            CompareInfo cmp = CultureInfo.CurrentCulture.CompareInfo;
            bool Has(string s) => s != null && cmp.IndexOf(s, query,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
            if (Has(e.Name) || Has(Names.ItemName(e.OutputId))) return true;
            foreach (string p in e.Places)
                if (Has(Names.StationName(p)) || Has(Names.DeskName(p))) return true;
            foreach (NeedItemData n in e.Needs)
                if (Has(Names.ItemName(n.id))) return true;
            // A mix is findable by any of its reagents.
            if (e.Kind == EntryKind.Formula && Mixes.TryGetValue(e.Id, out List<MixRow> m) &&
                m.Exists(x => MixMatches(x, query))) return true;
            return perkEntries != null && perkEntries.Contains(e.Key);
        }

        // Any item name in any slot of the mix finds it.
        internal static bool MixMatches(MixRow m, string query)
        {
            CompareInfo cmp = CultureInfo.CurrentCulture.CompareInfo;
            foreach (List<string> slot in m.Variants)
                foreach (string id in slot)
                {
                    string n = Names.ItemName(id);
                    if (n != null && cmp.IndexOf(n, query, CompareOptions.IgnoreCase |
                        CompareOptions.IgnoreNonSpace) >= 0) return true;
                }
            return false;
        }

        // The entries changed by every perk whose name matches the search, or
        // null for searches shorter than three letters or without a match.
        private static HashSet<string> PerkMatches(string query)
        {
            // Queries under three letters return null.
            if (query.Length < 3) return null;
            HashSet<string> found = null;
            try
            {
                CompareInfo cmp = CultureInfo.CurrentCulture.CompareInfo;
                foreach (PerkDef p in Perks.FilterPerks())
                {
                    string name = Names.L(p.id);
                    if (name != null && cmp.IndexOf(name, query, CompareOptions.IgnoreCase |
                        CompareOptions.IgnoreNonSpace) >= 0)
                    {
                        // The set is only created on the first match, so null means no perk name
                        // matched.
                        found ??= new HashSet<string>(StringComparer.Ordinal);
                        found.UnionWith(Perks.EntriesChangedBy(p));
                    }
                }
            }
            catch (Exception e)
            { Kit.WarnOnce("Almanac.recipes.perksearch", "Searching by perk failed: " + e.Message); }
            return found;
        }

        /// <summary>
        /// Filter kinds without a case, such as All, pass every entry.
        /// </summary>
        private bool PassesFilter(Entry e, (FilterKind Kind, string Key, string Label) f, HashSet<string> perkSet)
        {
            switch (f.Kind)
            {
                case FilterKind.Pinned:
                    return Store.Pins.Exists(p => p.Key == e.Key);
                case FilterKind.Crafting:
                    return e.Kind == EntryKind.Craft;
                case FilterKind.Buildings:
                    return e.Kind == EntryKind.Building || e.Kind == EntryKind.TownProject;
                case FilterKind.Alchemy:
                    return e.Kind == EntryKind.Formula && PassesAlchemyShow(e);
                // Buildings belong to a desk when it is among their places. Crafts belong when the
                // first visited zone of any of their stations has that desk as its builderId.
                // Every other kind of entry is left out.
                case FilterKind.Area:
                    if (e.Kind == EntryKind.Building) return e.Places.Contains(f.Key);
                    if (e.Kind == EntryKind.Craft)
                    {
                        foreach (string place in e.Places)
                        {
                            WorldZoneData zone = Gates.FirstVisitedZoneOf(place);
                            if (zone != null &&
                                GameBalance.Me.GetDataOrNull<WorldZoneDef>(zone.id)?.builderId == f.Key)
                                return true;
                        }
                    }
                    return false;
                case FilterKind.Perk:
                    return perkSet != null && perkSet.Contains(e.Key);
                default:
                    return true;
            }
        }

        private static bool PassesBuiltShow(Entry e)
        {
            switch (showKey)
            {
                case "built": return Recipes.BuiltCount(e) > 0;
                case "notbuilt": return Recipes.BuiltCount(e) == 0;
                default: return true;
            }
        }

        /// <summary>
        /// Does nothing before Build or after Teardown, since both ctx and listContent are needed.
        /// </summary>
        private void RebuildList()
        {
            if (ctx == null || listContent == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            // Recorded at the start, so Tick treats this text as applied even if collecting fails.
            shownSearch = search;
            listNote = null;
            string query = search.Trim();
            (FilterKind Kind, string Key, string Label) filter = CurrentFilter;
            var groups = new List<(string Label, List<(string Target, Entry Entry, string ItemId, string Right)> Rows)>();
            // The item filters build their groups in ItemGroups; all other filters walk the
            // recipes.
            if (filter.Kind == FilterKind.Items || filter.Kind == FilterKind.Ingredients ||
                filter.Kind == FilterKind.Study)
            {
                try { ItemGroups(filter.Kind, query, groups); }
                catch (Exception e)
                { Kit.WarnOnce("Almanac.recipes.items", "The item list failed: " + e.Message); }
            }
            else
            {
                HashSet<string> perkSet = null;
                // The Perk filter's set of changed entries. An unknown perk gives an empty set,
                // which hides every row.
                if (filter.Kind == FilterKind.Perk)
                {
                    PerkDef perk = GameBalance.Me.GetDataOrNull<PerkDef>(filter.Key);
                    perkSet = perk != null ? Perks.EntriesChangedBy(perk) : new HashSet<string>();
                }
                HashSet<string> perkEntries = PerkMatches(query);
                var groupAt = new Dictionary<string, int>(StringComparer.Ordinal);
                // With no filter and no search, the pins lead the list, each
                // followed by its steps.
                if (filter.Kind == FilterKind.All && query.Length == 0)
                {
                    var pinned = new List<(string Target, Entry Entry, string ItemId, string Right)>();
                    foreach (Pin pin in Store.Pins)
                    {
                        // Only top-level pins (Parent null) lead a group. Each is followed by the
                        // pins whose Parent is its key, marked as steps. A top pin with amount 3
                        // shows "x3" on the right.
                        Entry top = pin.Parent == null ? Recipes.Get(pin.Key) : null;
                        if (top == null || top.Name == null) continue;
                        pinned.Add((Lookup.ForEntry(top.Key), top, null,
                            pin.Amount > 1 ? "x" + pin.Amount : ""));
                        foreach (Pin step in Store.Pins)
                        {
                            Entry s = step.Parent == pin.Key ? Recipes.Get(step.Key) : null;
                            if (s != null && s.Name != null)
                                pinned.Add((Lookup.ForEntry(s.Key), s, null,
                                    BrowseText.Get("p_step") + (step.Amount > 1 ? " x" + step.Amount : "")));
                        }
                    }
                    if (pinned.Count > 0) groups.Add((Strings.Get("f_pinned"), pinned));
                }
                bool builtShow = filter.Kind == FilterKind.Buildings &&
                    (showKey == "built" || showKey == "notbuilt");
                // matched counts entries that pass the filter, the search and Known; shown counts
                // those that also pass the built option. Ten matches with four built reads as four
                // shown of ten.
                int matched = 0, shown = 0;
                foreach (Entry e in Almanac.Data.Recipes.All)
                {
                    if (!PassesFilter(e, filter, perkSet) || !Matches(e, query, perkEntries) ||
                        !Recipes.Known(e)) continue;
                    matched++;
                    if (builtShow && !PassesBuiltShow(e)) continue;
                    shown++;
                    // Groups are created in the order of their first entry. The Area filter passes
                    // its desk so buildings are grouped under that desk.
                    string title = GroupTitle(e, filter.Kind == FilterKind.Area ? filter.Key : null);
                    if (!groupAt.TryGetValue(title, out int at))
                    {
                        at = groups.Count;
                        groupAt[title] = at;
                        groups.Add((title, new List<(string Target, Entry Entry, string ItemId, string Right)>()));
                    }
                    groups[at].Rows.Add((Lookup.ForEntry(e.Key), e, null, RightText(e, filter.Kind)));
                }
                if (builtShow) listNote = GapText.Format("shown_of", shown, matched);
                // Pins whose recipe no longer exists can still be removed.
                if (filter.Kind == FilterKind.Pinned || filter.Kind == FilterKind.All && query.Length == 0)
                {
                    // Pins whose recipe is gone get a "dormant:" target, and picking one removes
                    // the pin. They form a separate group under the same pinned heading.
                    var dormant = new List<(string Target, Entry Entry, string ItemId, string Right)>();
                    foreach (Pin pin in Store.Pins)
                        if (pin.Parent == null && Recipes.Get(pin.Key) == null)
                            dormant.Add(("dormant:" + pin.Key, null, null, Strings.Get("gone")));
                    if (dormant.Count > 0) groups.Add((Strings.Get("f_pinned"), dormant));
                }
            }
            long collected = sw.ElapsedMilliseconds;
            hits.Clear();
            // The search results from SearchGroups come after the filtered groups; hits is cleared
            // first so its "hit:" keys count from zero again.
            if (query.Length >= 2) SearchGroups(filter.Kind, query, groups);
            FindVariants(groups);
            long searched = sw.ElapsedMilliseconds;
            Layout(groups);
            // The table is filled after the list layout, from the same filter and query.
            if (TableOn) ShowTable(filter.Kind, query);
            Diag.Log(string.Format("Almanac list: filter {0}, search '{1}', {2} groups, {3} rows, {4} ms ",
                    filter.Label, query, groups.Count, shownRows, sw.ElapsedMilliseconds) +
                string.Format("(collect {0}, search and variants {1}, layout {2}).",
                    collected, searched - collected, sw.ElapsedMilliseconds - searched));
        }

        private void ShowTable(FilterKind kind, string query)
        {
            // Zero and negative counts show as empty cells.
            static string N(int t) => t <= 0 ? "" : t.ToString(CultureInfo.CurrentCulture);
            int Have(string id) => Stock.Have(id) + Alchemy.Elsewhere(Stock, id);
            WideTable table = TableFor(kind);
            if (table == null) return;
            // Only the table for this kind stays shown.
            foreach (KeyValuePair<FilterKind, WideTable> kv in tables)
                kv.Value.SetShown(kv.Value == table);
            var tableRows = new List<WideTable.TableRow>();
            try
            {
                CompareInfo cmp = CultureInfo.CurrentCulture.CompareInfo;
                // A null name never matches, even for an empty query.
                bool Has(string name) => name != null && (query.Length == 0 ||
                    cmp.IndexOf(name, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
                if (kind == FilterKind.Study)
                {
                    foreach (StudyRow r in Items.StudyRows(ItemsSnap))
                    {
                        if (!Has(Names.ItemName(r.ItemId)) || !PassesStudyKey(r)) continue;
                        tableRows.Add(new WideTable.TableRow
                        {
                            Target = Lookup.ForItem(r.ItemId),
                            ItemId = r.ItemId,
                            Data = r,
                            Cells = new[]
                            {
                                Names.ItemLabel(r.ItemId) ?? r.ItemId,
                                N(Have(r.ItemId)),
                                r.Done ? "" : Items.CostText(r),
                                Items.RewardText(r),
                                r.Done ? BrowseText.Get("c_study_done") : BrowseText.Get("c_study_not")
                            }
                        });
                    }
                }
                else
                {
                    ChestIndex chests = Chests.Current;
                    foreach (string id in ItemsSnap.Ingredients)
                    {
                        (int Red, int Green, int Blue) runes = Alchemy.RunesOf(id);
                        if (!Has(Names.ItemName(id)) || !RunesPass(runes, showKey)) continue;
                        if (showKey == "have" && Have(id) <= 0) continue;
                        bool known = Alchemy.RunesKnown(id);
                        tableRows.Add(new WideTable.TableRow
                        {
                            Target = Lookup.ForItem(id),
                            ItemId = id,
                            Data = known ? (object)runes : null,
                            Cells = new[]
                            {
                                Names.ItemLabel(id) ?? id,
                                N(Have(id)),
                                known ? N(runes.Red) : "",
                                known ? N(runes.Green) : "",
                                known ? N(runes.Blue) : "",
                                MostIn(id, chests)
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            { Kit.WarnOnce("Almanac.recipes.table", "The table could not be filled: " + e.Message); }
            // The table gets Selected before its rows.
            table.Selected = Selected;
            table.SetRows(tableRows);
        }

        private bool PassesStudyKey(StudyRow r)
        {
            // Null or any other key lets every row through.
            switch (studyKey)
            {
                case "done":
                    return r.Done;
                case "have":
                    return !r.Done && Stock.Have(r.ItemId) + Alchemy.Elsewhere(Stock, r.ItemId) > 0;
                case "not":
                    return !r.Done && Stock.Have(r.ItemId) + Alchemy.Elsewhere(Stock, r.ItemId) <= 0;
                default:
                    return true;
            }
        }

        // The chest holding the most of an item, or a note that the player
        // carries some.
        private string MostIn(string id, ChestIndex chests)
        {
            // The chest with the most of the item, with its area when the area is not empty.
            // Failing that, a note that the player carries some, and otherwise an empty cell.
            ChestInfo chest = chests.MostOf(id)?.Item1;
            if (chest != null)
                return chest.Area.Length > 0
                    ? GapText.Format("in_area", chest.Name, chest.Area) : chest.Name;
            return StockSnapshot.Get(Stock.Carried, id) > 0 ? BrowseText.Get("t_with_you") : "";
        }

        private WideTable TableFor(FilterKind kind)
        {
            // A table is created once per kind and reused; null before Build or after Teardown.
            if (tables.TryGetValue(kind, out WideTable table)) return table;
            if (ctx == null || tableArea == null) return null;
            // Turns a cell back into a number. A blank cell gives null, and the "have" column
            // reads null as 0.
            static int? Num(string s) =>
                int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out int n) ? n : (int?)null;
            var columns = new List<WideTable.Column>
            {
                new WideTable.Column
                {
                    Id = "item",
                    Head = () => CardText.Get("col_item"),
                    SortKey = r => Almanac.UI.SearchText.Plain(r.Cells[0])
                },
                new WideTable.Column
                {
                    Id = "have",
                    Head = () => CardText.Get("col_have"),
                    Tip = () => CardText.Get("tip_have"),
                    Width = 44f, Min = 30f, Right = true,
                    SortKey = r => Num(r.Cells[1]).GetValueOrDefault()
                }
            };
            if (kind == FilterKind.Study)
            {
                columns.Add(new WideTable.Column
                {
                    Id = "cost",
                    Head = () => BrowseText.Get("t_cost"),
                    Width = 70f, Min = 44f, ShrinkOrder = 2,
                    SortKey = r => r.Data is StudyRow s && !s.Done ? s.Science + s.Faith : (int?)null
                });
                columns.Add(new WideTable.Column
                {
                    Id = "gives",
                    Head = () => BrowseText.Get("t_gives"),
                    Width = 80f, Min = 60f,
                    SortKey = r => r.Data is StudyRow s && s.Done
                        ? s.Survey.techRed + s.Survey.techGreen + s.Survey.techBlue : (int?)null
                });
                columns.Add(new WideTable.Column
                {
                    Id = "status",
                    Head = () => BrowseText.Get("t_status"),
                    Width = 90f, Min = 60f, ShrinkOrder = 1,
                    SortKey = r => r.Cells[4]
                });
            }
            else
            {
                (string Id, string Sprite, int Cell)[] runeColumns =
                {
                    ("rune_r", "rune_r", 2), ("rune_g", "rune_g", 3), ("rune_b", "rune_b", 4)
                };
                // The three rune columns read cells 2, 3 and 4, and their head is a TextMesh Pro
                // sprite tag.
                foreach ((string id, string sprite, int cell) in runeColumns)
                    columns.Add(new WideTable.Column
                    {
                        Id = id,
                        Head = () => "<sprite name=\"" + sprite + "\">",
                        Tip = () => Strings.Get("runes"),
                        Width = 34f, Min = 26f, Right = true,
                        SortKey = r => Num(r.Cells[cell])
                    });
                columns.Add(new WideTable.Column
                {
                    Id = "most",
                    Head = () => CardText.Get("col_most"),
                    Tip = () => ChestText.Get("tip_most_chest"),
                    Width = 140f, Min = 80f, ShrinkOrder = 1,
                    SortKey = r => r.Cells[5].Length > 0 ? r.Cells[5] : null
                });
            }
            // A row opens its item card without history. Navigate also leaves table view, and
            // RebuildList then fills the list that shows again.
            table = new WideTable(ctx, tableArea, kind.ToString().ToLowerInvariant(), columns, row =>
            {
                Diag.Log("Almanac table: a row opened its card.");
                Navigate(row.Target, false, true);
                RebuildList();
                ctx?.Reinit.Invoke();
            });
            tables[kind] = table;
            return table;
        }

        // A search of two letters or more also lists matching items that no
        // listed recipe makes, and the hits on the other sections.
        private void SearchGroups(FilterKind kind, string query,
            List<(string Label, List<(string Target, Entry Entry, string ItemId, string Right)> Rows)> groups)
        {
            // With the All filter, known items that no listed recipe outputs and whose names match
            // become one sorted extra group. The right column shows their count when above zero.
            if (kind == FilterKind.All)
            {
                try
                {
                    var listed = new HashSet<string>(StringComparer.Ordinal);
                    foreach ((string _, List<(string Target, Entry Entry, string ItemId, string Right)> groupRows) in groups)
                        foreach ((string Target, Entry Entry, string ItemId, string Right) row in groupRows)
                            if (row.Entry != null && row.Entry.OutputId != null)
                                listed.Add(row.Entry.OutputId);
                    var found = new List<(string Name, (string, Entry, string, string) Row)>();
                    foreach (string id in ItemsSnap.Known)
                    {
                        string name = Names.ItemName(id);
                        if (name == null || listed.Contains(id) ||
                            !Almanac.UI.SearchText.Matches(name, query)) continue;
                        int have = Stock.Have(id) + Alchemy.Elsewhere(Stock, id);
                        found.Add((name, (Lookup.ForItem(id), (Entry) null, id,
                            have > 0 ? have.ToString(CultureInfo.CurrentCulture) : "")));
                    }
                    found.Sort((a, b) =>
                        string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
                    if (found.Count > 0)
                        groups.Add((BrowseText.Format("g_items", found.Count), found.ConvertAll(x => x.Row)));
                }
                catch (Exception e)
                { Kit.WarnOnce("Almanac.recipes.searchitems", "Searching the items failed: " + e.Message); }
            }
            // The other sections' hits go in one group per section. Each gets a "hit:N" target
            // that Layout looks up in hits to mark the row as a hit.
            foreach ((SectionInfo section, List<SearchHit> sectionHits) in AlmanacPage.SearchOthers(query))
            {
                var sectionRows = new List<(string Target, Entry Entry, string ItemId, string Right)>();
                foreach (SearchHit hit in sectionHits)
                {
                    string key = "hit:" + hits.Count;
                    hits[key] = hit;
                    sectionRows.Add((key, null, null, hit.Right ?? ""));
                }
                groups.Add((PageText.Format("g_in", section.View.Title(), sectionHits.Count), sectionRows));
            }
        }

        // Enter opens the row whose name equals the search, or else the first
        // row of the results.
        private void OpenFirst()
        {
            if (ctx == null || search.Trim().Length == 0) return;
            // A search still pending is applied first, so Enter opens what the
            // player typed.
            if (search != shownSearch)
            {
                listDirty = false;
                RebuildList();
            }
            string query = search.Trim();
            Line? best = null;
            // The first row that is neither a header nor a dormant pin is the fallback. The first
            // row whose label SearchText.Equal reports equal to the query takes its place and ends
            // the search.
            foreach (Line line in lines)
            {
                if (line.Header || line.Target.StartsWith("dormant:", StringComparison.Ordinal))
                    continue;
                best ??= line;
                // The label tried is the hit's label, then the entry's name, then the item's name.
                string label = line.Hit?.Label ?? line.Entry?.Name ?? Names.ItemName(line.ItemId);
                if (Almanac.UI.SearchText.Equal(label, query)) { best = line; break; }
            }
            if (best == null) return;
            Line l = best.Value;
            searchField?.Leave();
            string opened;
            if (l.Hit != null)
            {
                opened = "a hit in " + l.Hit.SectionId;
                AlmanacPage.Reveal(l.Hit);
            }
            else
            {
                // Item rows open their item card; other rows go through Navigate's item-to-recipe
                // step.
                bool asItem = l.Target.StartsWith("item:", StringComparison.Ordinal);
                opened = asItem ? "an item card" : "a recipe card";
                Navigate(l.Target, keepHistory: false, asItem: asItem);
            }
            Diag.Log("Almanac search: Enter opened " + opened + ".");
        }

        // The item lists: the Study Table in three groups, or the known items
        // or ingredients in one sorted group.
        private void ItemGroups(FilterKind kind, string query,
            List<(string Label, List<(string Target, Entry Entry, string ItemId, string Right)> Rows)> groups)
        {
            Items.Snapshot it = this.ItemsSnap;
            CompareInfo cmp = CultureInfo.CurrentCulture.CompareInfo;
            bool Has(string name) => name != null && (query.Length == 0 ||
                cmp.IndexOf(name, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
            int Have(string id) => Stock.Have(id) + Alchemy.Elsewhere(Stock, id);
            string Count(string id) => Have(id) <= 0 ? "" : Have(id).ToString(CultureInfo.CurrentCulture);
            // The three study groups are always added, even when empty; Layout skips empty groups.
            // The name filter tests the plain item name, while the row shows the item label.
            if (kind == FilterKind.Study)
            {
                List<(string Name, (string, Entry, string, string) Row)>
                    ready = new(), not = new(), done = new();
                foreach (StudyRow r in Items.StudyRows(it))
                {
                    string name = Names.ItemLabel(r.ItemId);
                    if (!Has(Names.ItemName(r.ItemId))) continue;
                    if (!PassesStudyKey(r)) continue;
                    // Studied rows show only the reward; others show cost and reward, trimmed when
                    // one of them is empty.
                    string right = r.Done ? Items.RewardText(r) :
                        (Items.CostText(r) + "  " + Items.RewardText(r)).Trim();
                    var row = (name, (Lookup.ForItem(r.ItemId), (Entry) null, r.ItemId, right));
                    (r.Done ? done : Have(r.ItemId) > 0 ? ready : not).Add(row);
                }
                groups.Add((CardText.Format("c_can_study", ready.Count), ready.ConvertAll(x => x.Row)));
                groups.Add((CardText.Format("c_not_studied", not.Count), not.ConvertAll(x => x.Row)));
                groups.Add((CardText.Format("c_studied", done.Count), done.ConvertAll(x => x.Row)));
                return;
            }
            HashSet<string> pool = kind == FilterKind.Ingredients
                ? it.Ingredients : it.Known;
            // The Items option parses showKey as an ItemShow. A null or unknown key falls back to
            // ItemShow.All.
            ItemShow show = kind == FilterKind.Items &&
                Enum.TryParse(showKey, out ItemShow s) ? s : ItemShow.All;
            var rows = new List<(string, (string, Entry, string, string))>();
            foreach (string id in pool)
            {
                string shown = Names.ItemLabel(id);
                if (!Has(Names.ItemName(id))) continue;
                string right;
                if (kind == FilterKind.Ingredients)
                {
                    (int Red, int Green, int Blue) runes = Alchemy.RunesOf(id);
                    if (!RunesPass(runes, showKey)) continue;
                    if (showKey == "have" && Have(id) <= 0) continue;
                    right = Alchemy.RuneText(runes);
                }
                else
                {
                    if (!Items.Passes(id, show, it, Stock)) continue;
                    right = Count(id);
                    // Items still to study at the Study Table get its icon.
                    if (it.CanStudy.Contains(id) && !it.Studied.Contains(id))
                        right = "<sprite name=\"science\">" + right;
                }
                rows.Add((shown, (Lookup.ForItem(id), (Entry) null, id, right)));
            }
            // Sorted by the shown label, ignoring case in the current culture.
            rows.Sort((a, b) =>
                string.Compare(a.Item1, b.Item1, StringComparison.CurrentCultureIgnoreCase));
            string title = kind == FilterKind.Ingredients
                ? BrowseText.Format("g_ingredients", rows.Count)
                : BrowseText.Format("g_items", rows.Count);
            // The Items title also shows how many study rows are done.
            if (kind == FilterKind.Items && it.CanStudy.Count > 0)
            {
                List<StudyRow> studied = Items.StudyRows(it);
                title += " · " + BrowseText.Format("g_study_done", studied.Count(x => x.Done), studied.Count);
            }
            groups.Add((title, rows.ConvertAll(x => x.Item2)));
        }

        // Recipes that share a name within a group get a short label that
        // tells them apart.
        private void FindVariants(List<(string Label, List<(string Target, Entry Entry, string ItemId, string Right)> Rows)> groups)
        {
            // Same-named entries are only compared within one group, and an entry listed twice in
            // a group counts once. A name used once gets no label.
            variants.Clear();
            foreach ((string _, List<(string Target, Entry Entry, string ItemId, string Right)> rows) in groups)
            {
                var byName = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
                foreach ((string _, Entry e, string _, string _) in rows)
                {
                    if (e?.Name == null) continue;
                    if (!byName.TryGetValue(e.Name, out List<Entry> same))
                        byName[e.Name] = same = new List<Entry>();
                    if (!same.Contains(e)) same.Add(e);
                }
                foreach (List<Entry> same in byName.Values)
                {
                    if (same.Count < 2) continue;
                    foreach (Entry e in same)
                    {
                        string label = VariantLabel(e, same);
                        if (label != null) variants[e.Key] = label;
                    }
                }
            }
        }

        // The same label for a single card, against every known recipe of
        // the same kind and name.
        internal static string VariantFor(Entry e)
        {
            // Compares against every recipe of the same kind and name that is known, plus the
            // entry itself even when unknown.
            if (e.Name == null) return null;
            List<Entry> same = Almanac.Data.Recipes.All.Where(o => o.Kind == e.Kind &&
                o.Name == e.Name && (o == e || Almanac.Data.Recipes.Known(o))).ToList();
            return same.Count <= 1 ? null : VariantLabel(e, same);
        }

        // The needs not shared by every recipe of the name, else all needs,
        // else the stations not shared by all; at most two of them.
        internal static string VariantLabel(Entry e, List<Entry> same)
        {
            // For P x3 + N and P x3 + R x2, P x3 is shared, so the labels are N's label and "R's
            // label x2". A count of "1" or an empty count shows no multiplier. Stations are used
            // only when the entry has no named needs, and at most two parts are joined.
            List<string> parts = new();
            static string NeedCount(NeedItemData n) => Expr.Raw(n.count);
            bool Shared(NeedItemData n) => same.TrueForAll(o => o.Needs.Exists(
                m => m.id == n.id && NeedCount(m) == NeedCount(n)));
            void Use(NeedItemData n)
            {
                string name = Names.ItemLabel(n.id);
                if (name == null) return;
                string c = NeedCount(n);
                parts.Add((c.Length > 0 && c != "1") ? name + " x" + c : name);
            }
            foreach (NeedItemData n in e.Needs)
                if (!Shared(n)) Use(n);
            if (parts.Count == 0)
                foreach (NeedItemData n in e.Needs) Use(n);
            if (parts.Count == 0)
                foreach (string p in e.Places)
                    if (!same.TrueForAll(o => o.Places.Contains(p)))
                    {
                        string name = Names.StationName(p);
                        if (name != null && !parts.Contains(name)) parts.Add(name);
                    }
            if (parts.Count == 0) return null;
            return string.Join(", ", parts.Count > 2 ? parts.GetRange(0, 2) : parts);
        }

        internal static void ClearTitleCache()
        {
            // Empties the two static caches GroupTitle fills. Until this runs, a station title or
            // area name once looked up is reused.
            stationTitles.Clear();
            areaNames.Clear();
        }

        // The group a recipe is listed under: its desk, the town, alchemy, or
        // its stations with the first visited area they stand in.
        internal static string GroupTitle(Entry e, string desk = null)
        {
            // Buildings go under the desk passed in when it is one of their places, else under
            // their first place. Town projects and formulas share one title each. Other recipes go
            // under their station names, joined by JoinTiers, plus the area of their first
            // station's first visited zone.
            switch (e.Kind)
            {
                case EntryKind.Building:
                    return Strings.Format("g_desk", Names.DeskName(
                        desk != null && e.Places.Contains(desk) ? desk : e.Places[0]) ?? "?");
                case EntryKind.TownProject:
                    return Strings.Get("g_town");
                case EntryKind.Formula:
                    return Strings.Get("f_alchemy");
                default:
                    if (!stationTitles.TryGetValue(e.Key, out string title))
                    {
                        List<string> names = new();
                        foreach (string p in e.Places)
                        {
                            string n = Names.StationName(p);
                            if (n != null && !names.Contains(n)) names.Add(n);
                        }
                        title = names.Count > 0 ? JoinTiers(names, " / ") : "?";
                        stationTitles[e.Key] = title;
                    }
                    // The area name is cached per zone id, including a null result.
                    WorldZoneData zone = e.Places.Count > 0 ? Gates.FirstVisitedZoneOf(e.Places[0]) : null;
                    string area = null;
                    if (zone != null && !areaNames.TryGetValue(zone.id, out area))
                    {
                        area = Names.AreaName(zone.id);
                        areaNames[zone.id] = area;
                    }
                    return area == null ? title : title + " · " + area;
            }
        }

        // Runs of consecutive tiers of one name collapse into a range, so
        // "Anvil I / Anvil II / Anvil III" reads "Anvil I-III".
        internal static string JoinTiers(List<string> names, string separator = " / ")
        {
            List<string> parts = new();
            for (int i = 0; i < names.Count;)
            {
                (string head, int tier, string tail) = SplitTier(names[i]);
                int j = i + 1;
                // A name without a tier (tier -1) never starts a run.
                while (tier >= 0 && j < names.Count)
                {
                    (string nextHead, int nextTier, string nextTail) = SplitTier(names[j]);
                    if (nextHead != head || nextTail != tail || nextTier != tier + (j - i)) break;
                    j++;
                }
                parts.Add(j - i >= 2
                    ? head + Tiers[tier] + "-" + Tiers[tier + (j - i - 1)] + tail
                    : names[i]);
                i = j;
            }
            return string.Join(separator, parts);
        }

        private static (string Head, int Tier, string Tail) SplitTier(string name)
        {
            // "Anvil II" splits into head "Anvil ", tier 1 and an empty tail. Without a match or
            // with an empty head, the tier is -1.
            Match m = TierEnd.Match(name);
            if (!m.Success || m.Groups[1].Length <= 0) return (name, -1, "");
            return (m.Groups[1].Value, Array.IndexOf(Tiers, m.Groups[2].Value), m.Groups[3].Value);
        }

        // The ending is anchored so a numeral earlier in the name isn't taken
        // for a tier; closing tags after the numeral are kept as the tail.
        private static readonly string[] Tiers = { "I", "II", "III", "IV", "V", "VI" };
        /// <summary>
        /// The head must end in a space, a no-break space, a zero-width space or any non-ASCII
        /// character, so a numeral glued to Latin letters is not read as a tier. Longer numerals
        /// are listed before their prefixes.
        /// </summary>
        private static readonly Regex TierEnd =
            new(@"^(.*?(?: |\u00A0|\u200B|(?<=[^\x00-\x7F])))(VI|IV|V|III|II|I)((?:</[a-z]+>)*)$",
                RegexOptions.Compiled);

        /// <summary>
        /// Only crafts can get a note here: "not built" when the first station's state is the
        /// default and no station of the recipe is available. Crafts that do not need an unlock,
        /// and every other kind, get an empty right column.
        /// </summary>
        private string RightText(Entry e, FilterKind f)
        {
            if (e.Kind == EntryKind.Craft && e.Craft != null && !e.Craft.isNeedsUnlock) return "";
            if (e.Kind == EntryKind.Craft && Recipes.StationState(e.Places[0]) == default &&
                !Recipes.AnyStationAvailable(e))
                return Strings.Get("not_built");
            return "";
        }

        // Lays the groups out as lines with their heights; the rows themselves
        // are bound by ShowVisible.
        private void Layout(List<(string Label, List<(string Target, Entry Entry, string ItemId, string Right)> Rows)> groups)
        {
            if (ctx == null || listContent == null) return;
            lines.Clear();
            // n counts row lines and hi header lines. One group of two rows gives the header at 0,
            // rows at 18 and 54, and a content height of 18 + 2 × 36 + 4 = 94.
            int n = 0, hi = 0;
            float y = 0f;
            // The built / not-built note leads the list as an extra header line.
            if (listNote != null)
            {
                lines.Add(new Line { Header = true, Text = listNote, Y = y, Index = hi++ });
                y += FieldHeight;
            }
            foreach ((string label, List<(string Target, Entry Entry, string ItemId, string Right)> rows) in groups)
            {
                if (rows.Count == 0) continue;
                lines.Add(new Line { Header = true, Text = label, Y = y, Index = hi++ });
                y += HeaderHeight;
                foreach ((string target, Entry entry, string itemId, string right) in rows)
                {
                    lines.Add(new Line { Target = target, Entry = entry, ItemId = itemId, Right = right,
                        Hit = hits.TryGetValue(target, out SearchHit h) ? h : null, Y = y, Index = n++ });
                    y += rowHeight + RowGap;
                }
                y += 4f;
            }
            // A list with no rows gets a single "nothing" header instead.
            if (n == 0)
            {
                lines.Add(new Line { Header = true, Text = Strings.Get("nothing"), Y = y, Index = hi++ });
                y += HeaderHeight;
            }
            shownRows = n;
            listContent.sizeDelta = new Vector2(0, y);
            // Every pooled widget is marked unbound, so a line whose Index matches an old one is
            // still refilled.
            foreach (Row r in rows) r.Bound = -1;
            for (int i = 0; i < headerBound.Count; i++) headerBound[i] = -1;
            ShowVisible();
        }

        // Binds the pooled rows and headers to the lines in and near the
        // viewport, and hides the rest.
        private void ShowVisible()
        {
            if (ctx == null || listContent == null || listScroll == null) return;
            // 300 is used when there is no viewport. pad is 6 × (30 + 6) = 216 pixels on each side
            // of the visible part.
            float view = listScroll.viewport != null ? listScroll.viewport.rect.height : 300f;
            float pad = Margin * (rowHeight + RowGap);
            float top = Mathf.Max(0f, listContent.anchoredPosition.y);
            float from = top - pad;
            float to = top + view + pad;
            // A 300-high viewport needs ceil(732 / 36) + 2 = 23 rows and ceil(732 / 53) + 2 = 16
            // headers. The pools only grow.
            int rowsNeeded = Mathf.CeilToInt((view + 2f * pad) / (rowHeight + RowGap)) + 2;
            int headersNeeded = Mathf.CeilToInt((view + 2f * pad) / (HeaderHeight + rowHeight + 5f)) + 2;
            while (rows.Count < rowsNeeded) rows.Add(NewRow(rows.Count));
            while (headers.Count < headersNeeded)
            {
                TMP_Text header = Widgets.Label(listContent, "AlmanacGroup" + headers.Count,
                    "small_font_bold-sub_header_1", TextAlignmentOptions.Left);
                header.gameObject.SetActive(false);
                headers.Add(header);
                headerBound.Add(-1);
            }
            bool[] rowUsed = new bool[rows.Count];
            bool[] headerUsed = new bool[headers.Count];
            foreach (Line line in lines)
            {
                // Lines are in Y order, so the first line below the window ends the loop.
                if (line.Y >= to) break;
                if (line.Y + (line.Header ? HeaderHeight : rowHeight) < from) continue;
                if (line.Header)
                {
                    // Neighbouring indices land in neighbouring slots, so lines within the window
                    // get different widgets as long as the window holds fewer lines than the pool.
                    int slot = line.Index % headers.Count;
                    headerUsed[slot] = true;
                    TMP_Text header = headers[slot];
                    // A header is only re-filled and re-placed when its slot held another line.
                    if (headerBound[slot] != line.Index)
                    {
                        headerBound[slot] = line.Index;
                        header.text = line.Text;
                        HubWindowBuilder.Place(header.rectTransform, 2f, line.Y, listWidth - 4f, HeaderHeight);
                    }
                    if (!header.gameObject.activeSelf) header.gameObject.SetActive(true);
                }
                else
                {
                    int slot = line.Index % rows.Count;
                    rowUsed[slot] = true;
                    Row r = rows[slot];
                    if (r.Bound != line.Index)
                    {
                        r.Bound = line.Index;
                        Fill(r, line.Target, line.Entry, line.ItemId, line.Right, line.Hit);
                        HubWindowBuilder.Place(r.Root, 0f, line.Y, listWidth, rowHeight);
                        r.Y = line.Y;
                        // The row changed, so Tick will re-run ctx.Reinit.
                        rowsChanged = true;
                    }
                    if (!r.Root.gameObject.activeSelf)
                    {
                        r.Root.gameObject.SetActive(true);
                        rowsChanged = true;
                    }
                    // The name's wrap, overflow and click-through settings are applied again on
                    // every pass for each visible row.
                    r.Name.textWrappingMode = TextWrappingModes.NoWrap;
                    r.Name.overflowMode = TextOverflowModes.Ellipsis;
                    Widgets.ClickThrough(r.Name);
                    Widgets.ClickThrough(r.Right);
                }
            }
            // Slots not used this pass are hidden, which also counts as a row change.
            for (int i = 0; i < rows.Count; i++)
            {
                if (!rowUsed[i] && rows[i].Root.gameObject.activeSelf)
                {
                    rows[i].Root.gameObject.SetActive(false);
                    rowsChanged = true;
                }
            }
            for (int i = 0; i < headers.Count; i++)
            {
                if (!headerUsed[i] && headers[i].gameObject.activeSelf)
                    headers[i].gameObject.SetActive(false);
            }
            MarkSelectedRow();
        }

        private Row NewRow(int n)
        {
            Row row = new Row();
            row.Root = Widgets.Rect(listContent, "AlmanacRow" + n);
            row.Root.gameObject.SetActive(false);
            // A transparent panel stretched over the row takes the clicks. Its button has no
            // transition and no Unity navigation, and a click runs Pick under Safety.Guard.
            row.Back = Widgets.Panel(row.Root, "Back", new Color(1f, 1f, 1f, 0f), true);
            row.Back.rectTransform.anchorMin = Vector2.zero;
            row.Back.rectTransform.anchorMax = Vector2.one;
            row.Back.rectTransform.offsetMin = Vector2.zero;
            row.Back.rectTransform.offsetMax = Vector2.zero;
            Button button = row.Back.gameObject.AddComponent<Button>();
            Widgets.RowTarget(row.Back);
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => Safety.Guard("Almanac", () => Pick(row)));
            // The game's linked icon is used when it can be made; otherwise a plain outlined item
            // icon takes its place.
            row.Icon = ctx.W.Linked(row.Root, "Row" + n);
            Widgets.NoStop(row.Icon);
            if (row.Icon != null)
            {
                RectTransform icon = (RectTransform)row.Icon.transform;
                icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
                icon.pivot = new Vector2(0f, 0.5f);
                icon.anchoredPosition = new Vector2(2f, 0f);
                icon.sizeDelta = new Vector2(rowHeight, rowHeight);
            }
            else
            {
                row.Plain = Widgets.ItemIcon(row.Root, "Icon", null, rowHeight);
                Widgets.Outline(row.Plain, Widgets.GameOutline);
                row.Plain.rectTransform.anchorMin = row.Plain.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                row.Plain.rectTransform.pivot = new Vector2(0f, 0.5f);
                row.Plain.rectTransform.anchoredPosition = new Vector2(2f, 0f);
            }
            row.HitIcon = Widgets.Icon(row.Root, "HitIcon", null, 24f);
            Widgets.Outline(row.HitIcon, Widgets.GameOutline);
            row.HitIcon.rectTransform.anchorMin = row.HitIcon.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            row.HitIcon.rectTransform.pivot = new Vector2(0f, 0.5f);
            // The 24-pixel hit icon is centred in the icon column: 2 + floor((30 - 24) / 2) = 5.
            row.HitIcon.rectTransform.anchoredPosition =
                new Vector2(2f + Mathf.Floor((rowHeight - 24f) / 2f), 0f);
            row.HitIcon.gameObject.SetActive(false);
            // The row's own focus stop. Its last argument returns the linked icon for non-hit rows
            // whose icon is active, and null otherwise.
            row.HitNav = Widgets.Focusable(row.Back.rectTransform, row.Back, () => Pick(row), null,
                () => row.Hit == null && row.Icon != null && row.Icon.gameObject.activeSelf ? row.Icon : null);
            SetHitNav(row, Widgets.PadStops);
            // The first placement of the name and right text; Fill sizes them again for each line.
            row.Name = Widgets.Label(row.Root, "Name", "small_font-regular_text_1", TextAlignmentOptions.Left);
            HubWindowBuilder.Place(row.Name.rectTransform, rowHeight + 8f, 0f,
                listWidth - rowHeight - 8f - 64f, rowHeight);
            row.Right = Widgets.Label(row.Root, "Right", "small_font-regular_text_3", TextAlignmentOptions.Right);
            HubWindowBuilder.Place(row.Right.rectTransform, listWidth - 62f, 0f, 58f, rowHeight);
            return row;
        }

        private static void SetHitNav(Row row, bool on)
        {
            if (row.HitNav != null)
            {
                row.HitNav.Active = on;
                row.HitNav.enabled = on;
            }
        }

        private void Fill(Row row, string target, Entry entry, string itemId, string right, SearchHit hit = null)
        {
            row.Target = target;
            row.Hit = hit;
            // Hit rows always keep their own focus stop; other rows do so only when
            // Widgets.PadStops is set.
            SetHitNav(row, Widgets.PadStops || hit != null);
            row.HitIcon.gameObject.SetActive(hit != null);
            if (hit != null)
            {
                row.HitIcon.sprite = hit.Icon ?? Names.StandIn();
                row.HitIcon.enabled = row.HitIcon.sprite != null;
            }
            // The name falls back from the hit's label to the entry's name, then the item label. A
            // dormant pin shows the pin key after "dormant:", and anything else shows "?".
            row.Name.text = hit?.Label ?? entry?.Name ?? Names.ItemLabel(itemId) ??
                (target.StartsWith("dormant:", StringComparison.Ordinal) ? target.Substring(8) : "?");
            // Same-named recipes get their variant label after the name, in a dimmer colour.
            if (entry != null && variants.TryGetValue(entry.Key, out string variant))
                row.Name.text += " <color=#968D88>· " + variant + "</color>";
            row.Right.text = right;
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            float left = rowHeight + 8f;
            float rightWidth = 0f;
            // The right text gets its measured width plus 2, between 24 and 45% of the list; with
            // a list 294 wide the limit is 132. When the row is not active in the hierarchy, or
            // measuring throws, it keeps 58.
            if (right.Length > 0)
            {
                rightWidth = 58f;
                try
                {
                    if (row.Right.gameObject.activeInHierarchy)
                        rightWidth = Mathf.Clamp(Mathf.Ceil(row.Right.GetPreferredValues(right).x) + 2f,
                            24f, Mathf.Floor(listWidth * 0.45f));
                }
                catch
                {
                }
            }
            HubWindowBuilder.Place(row.Right.rectTransform, listWidth - 4f - rightWidth, 0f, rightWidth, rowHeight);
            // The name fills what the right text leaves: with a right width of 40 and a list 294
            // wide, 294 - 38 - 50 = 206.
            row.Name.rectTransform.sizeDelta = new Vector2(
                listWidth - left - (right.Length > 0 ? rightWidth + 10f : 4f), rowHeight);
            // Hit rows show only the hit icon, so both the linked and the plain icon are hidden.
            if (hit != null)
            {
                row.Icon?.gameObject.SetActive(false);
                if (row.Plain != null) row.Plain.enabled = false;
                return;
            }
            if (row.Icon != null)
            {
                LinkedEntityWidgetData data = LinkedData(entry, itemId, () => Pick(row));
                if (data != null)
                {
                    row.Icon.gameObject.SetActive(true);
                    row.Icon.Draw(data);
                    return;
                }
                row.Icon.gameObject.SetActive(false);
                return;
            }
            if (row.Plain != null)
            {
                Sprite icon = entry?.Icon() ?? Names.ItemIconOrStandIn(itemId);
                row.Plain.sprite = icon;
                row.Plain.enabled = icon != null;
            }
        }

        // The game's own linked icon for a recipe or an item, with its tooltip.
        internal static LinkedEntityWidgetData LinkedData(Entry entry, string itemId, Action onClick)
        {
            // Builds the widget data by entry kind, or for an item when there is no entry. Unknown
            // kinds and unknown items give null. Any exception is warned about once and also gives
            // null, so the caller hides the icon.
            try
            {
                LinkedEntityWidgetData data = null;
                if (entry != null)
                {
                    switch (entry.Kind)
                    {
                        case EntryKind.Craft:
                            data = new LinkedEntityWidgetData(entry.Craft, onClick);
                            break;
                        case EntryKind.Building:
                            data = new LinkedEntityWidgetData(entry.Building, onClick, 1, false);
                            break;
                        case EntryKind.TownProject:
                            data = new LinkedEntityWidgetData(entry.Town, onClick);
                            break;
                        case EntryKind.Formula:
                            data = new LinkedEntityWidgetData(entry.Formula, onClick);
                            break;
                    }
                }
                else if (itemId != null)
                {
                    ItemDef item = Names.Item(itemId);
                    if (item != null) data = new LinkedEntityWidgetData(item, onClick);
                }
                if (data != null)
                {
                    data.NotShowStudyWidgetInItemTooltips = true;
                    data.ShowCraftedAtFromCraftDefInsteadOfItem = true;
                }
                return data;
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.linked", "A game icon could not be drawn: " + e.Message);
                return null;
            }
        }

        // A row opens a hit on its section, removes a dormant pin, or opens
        // its card.
        private void Pick(Row row)
        {
            // Hits open on their own section, and the search box is left first.
            if (row.Hit != null)
            {
                searchField?.Leave();
                AlmanacPage.Reveal(row.Hit);
                return;
            }
            // The pin key is everything after the eight-character "dormant:" prefix.
            if (row.Target.StartsWith("dormant:", StringComparison.Ordinal))
            {
                Store.Unpin(row.Target.Substring(8), null);
                RebuildList();
                ctx?.Reinit.Invoke();
                return;
            }
            Navigate(row.Target, false, row.Target.StartsWith("item:", StringComparison.Ordinal));
        }

        private void MarkSelectedRow()
        {
            foreach (Row r in rows)
            {
                bool shown = r.Root.gameObject.activeSelf;
                bool picked = shown && r.Target == Selected;
                // The selected row gets a warm tint. Other shown rows are striped by their Index,
                // which counts rows across all groups, so the stripes run on across headers.
                r.Back.color = picked ? new Color(0.88f, 0.67f, 0.42f, 0.18f)
                    : shown && r.Bound % 2 == 1 ? new Color(1f, 1f, 1f, 0.05f)
                    : new Color(1f, 1f, 1f, 0f);
            }
        }

        // The topmost visible row's focus stop.
        private GamepadNavigationItem FirstRowItem()
        {
            float top = listContent != null ? Mathf.Max(0f, listContent.anchoredPosition.y) : 0f;
            Row first = null;
            foreach (Row r in rows)
            {
                if (!r.Root.gameObject.activeSelf) continue;
                // The stop is the row's own focus item when Widgets.PadStops is set or the row is
                // a hit, and otherwise the linked icon.
                bool hasStop = (Widgets.PadStops || r.Hit != null) ? r.HitNav != null : r.Icon != null;
                // Picks the highest row whose bottom is below the scroll top, so a row cut off at
                // the top still counts.
                if (hasStop && r.Y + rowHeight > top && (first == null || r.Y < first.Y))
                    first = r;
            }
            if (first == null) return null;
            if (!Widgets.PadStops && first.Hit == null)
                return first.Icon?.GetComponentInChildren<GamepadNavigationItem>();
            return first.HitNav;
        }

        /// <summary>
        /// Clears the card state only. The search, the filter keys and the table modes stay as they
        /// are.
        /// </summary>
        internal static void ResetModel()
        {
            Selected = null;
            History.Clear();
            Choices.Clear();
            Amount = 1;
        }

        /// <summary>
        /// The filters are rebuilt too, because the Pinned filter appears or disappears with the
        /// pins.
        /// </summary>
        internal void PinsChanged()
        {
            if (ctx == null) return;
            RebuildFilters();
            RebuildList();
            ctx?.Reinit.Invoke();
        }
    }
}
