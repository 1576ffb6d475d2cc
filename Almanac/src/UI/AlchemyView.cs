/*
 * Runs the alchemy section of the almanac page. The left column holds a search field, a filter
 * switch, a toggle for undiscovered mixes, counters and a grouped, scrolling list of potion
 * formulas; the right column is a card for the picked potion. Build lays the widgets out once.
 * Show takes a fresh stock snapshot, drops the cached mix tables, and rebuilds the station filter,
 * the list and the card. Typing only marks the list dirty, and Tick rebuilds it; picking a row
 * goes through Navigate, which keeps a capped history that the card and Back use. Search, filter,
 * the known-only choice, the selection and the history are static, so they outlive Teardown and a
 * newly built view.
 */
using System;
using System.Collections.Generic;
using Almanac.Data;
using BepInEx.Configuration;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.UI
{
    /// <summary>Alchemy: mixable potions and their mix routes.</summary>
    internal sealed class AlchemyView : ISection, ICardHost
    {
        /// <summary>
        /// Pixel sizes for the left column's layout.
        /// </summary>
        private const float FieldHeight = 20f;
        private const float SwitchHeight = 22f;
        private const float ButtonHeight = 24f;
        private const float Gap = 4f;
        private const float ColumnGap = 12f;
        private const float HeaderHeight = 18f;
        /// <summary>
        /// With RowGap, each list row advances the layout by 40 + 6 = 46.
        /// </summary>
        private const float RowHeight = 40f;
        private const float IconSize = 32f;
        private const float RowGap = 6f;

        private PageContext ctx;
        private TextField searchField;
        /// <summary>
        /// The search text the list was last built for. Tick and OpenFirst compare it with search
        /// so they do not rebuild for text that is already shown.
        /// </summary>
        private string shownSearch = "";

        // The filter also keeps the picked station's id, not only a switch position: the stations on
        // offer depend on what is known, so the index may be stale by the time it comes back.
        private static int filterIndex;
        /// <summary>
        /// The station id behind a switch position of FixedFilters or more. It is null for the
        /// fixed filters.
        /// </summary>
        private static string filterStation;
        /// <summary>
        /// Set by the "known" counter. It hides unknown formulas even while ShowUndiscovered is on.
        /// </summary>
        private static bool knownOnly;
        /// <summary>
        /// The card target on screen. Targets starting with "entry:" are checked by SelectedKnown.
        /// </summary>
        private static string selected;
        /// <summary>
        /// The number of fixed labels in FilterValues. Switch position i at or past it means
        /// stations[i - 5].
        /// </summary>
        private const int FixedFilters = 5;
        /// <summary>
        /// Filled by RebuildFilter. It is left empty when fewer than two stations qualify.
        /// </summary>
        private readonly List<string> stations = new List<string>();
        /// <summary>
        /// Set by the search listener and cleared when the list is rebuilt.
        /// </summary>
        private bool listDirty;
        private UISwitchButton filterSwitch;
        private GameButton undiscoveredButton;
        private Counters counters;

        private RectTransform listRect;
        private float listTop;
        private float areaHeight;

        private RectTransform listContent;
        private ScrollRect listScroll;
        private float listWidth;
        private Card card;
        /// <summary>
        /// The target and name of each visible row, in display order, for OpenFirst.
        /// </summary>
        private readonly List<(string target, string key)> shownRows = new List<(string, string)>();
        /// <summary>
        /// Pooled rows, reused across rebuilds. Surplus rows are hidden rather than destroyed.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        private readonly List<TMPro.TMP_Text> headers = new List<TMPro.TMP_Text>();

        /// <summary>
        /// Both tables are filled lazily by MixesFor and are null again after each Show.
        /// </summary>
        private Dictionary<string, List<MixRow>> found;
        private Dictionary<string, List<MixRow>> all;
        private StockSnapshot stock = new StockSnapshot();

        public string Title() => Strings.Get("f_alchemy");

        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            var w = area.sizeDelta.x;
            var h = area.sizeDelta.y;
            // Splits the width into two columns: w = 812 gives a 400-wide list, and the card
            // starts at 412.
            listWidth = Mathf.Floor((w - ColumnGap) / 2f);
            var cardLeft = listWidth + ColumnGap;

            searchField = ctx.W.Field(area, "AlchemySearch", false, GapText.Get("a_search"), 60);
            HubWindowBuilder.Place(searchField.Rect, 0, 0, listWidth, FieldHeight);
            // Restores the static search, so a rebuilt view keeps the last query.
            searchField.Input.text = search;
            searchField.Input.onValueChanged.AddListener(text =>
            {
                // Null becomes empty. Only a flag is set here; Tick does the rebuild.
                search = text ?? "";
                listDirty = true;
            });
            // Enter opens the best match straight away.
            searchField.Input.onSubmit.AddListener(_ => Safety.Guard("Almanac", OpenFirst));
            searchField.ControllerStop(() => GapText.Get("a_search"), false);

            // At Build the station list is still empty, so only the fixed positions 0 to 4 are
            // valid. Show's RebuildFilter restores a station position later.
            filterSwitch = ctx.W.Switch(area, "AlchemyFilter", FilterValues(), Mathf.Clamp(filterIndex, 0, FixedFilters - 1), OnFilter);
            areaHeight = h;
            // The search field sits at 0 and the switch at 24. After the next step, the list
            // starts at 50 until SetCounters moves it down.
            var top = ButtonHeight;
            if (filterSwitch != null)
            {
                HubWindowBuilder.Place((RectTransform)filterSwitch.transform, 0, top, listWidth, SwitchHeight);
                Widgets.StretchSwitch(filterSwitch, listWidth);
            }
            top += 26;
            // The button is positioned later, in SetCounters, on the row at listTop.
            undiscoveredButton = ctx.W.Button(area, "AlchemyUndiscovered", ButtonText(), () => ToggleUndiscovered());
            counters = new Counters(ctx, area, "Alchemy");

            listTop = top;
            listContent = HubWindowBuilder.ScrollList(area, "AlchemyList", top, RowHeight);
            // The content's grandparent is the rect that is placed and carries the ScrollRect.
            var listRect = (RectTransform)listContent.parent.parent;
            this.listRect = listRect;
            HubWindowBuilder.Place(listRect, 0, top, listWidth, h - top);
            listScroll = listRect.GetComponent<ScrollRect>();
            // Keeps the focused row scrolled into view during gamepad navigation.
            HubWindowBuilder.FollowFocus(listScroll, ctx.Nav);

            var cardArea = Widgets.Rect(area, "AlchemyCard");
            // The card takes the rest of the width and the full height.
            HubWindowBuilder.Place(cardArea, cardLeft, 0, w - cardLeft, h);
            card = new Card(ctx, cardArea, this);
        }

        /// <summary>The filter's labels: the fixed five, then one per station a known formula is made at.</summary>
        private string[] FilterValues()
        {
            // The order must match the case numbers in Passes: 0 is all, 1 is mixable, and 2 to 4
            // are the rune colours.
            var values = new List<string>
            {
                BrowseText.Get("b_show_all"),
                BrowseText.Get("b_can_mix"),
                BrowseText.Get("b_red"),
                BrowseText.Get("b_green"),
                BrowseText.Get("b_blue"),
            };
            foreach (var station in stations) values.Add(BrowseText.Format("b_at", Names.StationName(station) ?? station));
            return values.ToArray();
        }

        /// <summary>Switches the list to the filter at that position of the switch, remembering the station if it is one.</summary>
        private void OnFilter(int i)
        {
            filterIndex = i;
            // A position past the station count stores no station, and Passes then lets every
            // entry through.
            filterStation = i >= FixedFilters && i - FixedFilters < stations.Count ? stations[i - FixedFilters] : null;
            RebuildList();
            // Reinit lets the page refresh navigation after the widgets change.
            ctx?.Reinit();
        }

        /// <summary>
        ///     The stations on offer, read from the formulas this player has discovered. The switch exists to
        ///     pick a station that is actually worth picking, and a single one gives the player no choice, so
        ///     it is left as All.
        /// </summary>
        private void RebuildFilter()
        {
            stations.Clear();
            foreach (var entry in Recipes.All)
            {
                // Only formulas this player knows supply stations. Each station is added once, and
                // only if it is available and has a name.
                if (entry.Kind != EntryKind.Formula || !Recipes.Known(entry)) continue;
                foreach (var station in entry.Places)
                    if (!stations.Contains(station) && Recipes.StationAvailable(station) && Names.StationName(station) != null)
                        stations.Add(station);
            }
            // With a single station the switch would offer no choice, so no station labels are
            // shown.
            if (stations.Count < 2) stations.Clear();

            // The station the player picked, and that list may have changed since:
            // follow it by id rather than keeping a position in the switch that could now be stale.
            if (filterStation != null)
            {
                // For example, a picked station that was at index 1 (position 6) and is now at
                // index 0 becomes position 5. If it is gone, the filter falls back to All and the
                // id is dropped.
                var index = stations.IndexOf(filterStation);
                filterIndex = index >= 0 ? FixedFilters + index : 0;
                filterStation = index >= 0 ? filterStation : null;
            }
            else if (filterIndex >= FixedFilters) filterIndex = 0;

            // Rebuilds the switch labels, since the station part can differ between Shows.
            if (filterSwitch != null) Widgets.SetSwitch(filterSwitch, FilterValues(), filterIndex, OnFilter);
        }

        private static string ButtonText() => AlchemyText.Get(Alchemy.ShowUndiscovered ? "hide_new" : "show_new");

        /// <summary>
        ///     Shows or hides alchemy that is not in this player's save yet, and redraws the list. Leaving the
        ///     open potion on screen after hiding its mix is the one wrong answer: the list then says this
        ///     potion is mixable while the card beside it names no route at all.
        /// </summary>
        private void ToggleUndiscovered()
        {
            // The flag lives on Alchemy, so the setting is shared beyond this view.
            Alchemy.ShowUndiscovered = !Alchemy.ShowUndiscovered;
            undiscoveredButton?.SetText(ButtonText());
            // Only hiding can strand the card. The way back is dropped along with the selection.
            if (!Alchemy.ShowUndiscovered && selected != null && !SelectedKnown())
            {
                selected = null;
                history.Clear();
            }
            RebuildList();
            // The card is rendered again so that it agrees with the new setting.
            card?.Render(selected, true);
            ctx?.Reinit();
        }

        /// <summary>Whether what is on screen is something this player has crafted before.</summary>
        private static bool SelectedKnown()
        {
            // No selection, or a target that is not an entry, counts as known.
            if (selected == null || !selected.StartsWith("entry:", StringComparison.Ordinal)) return true;
            var entry = Recipes.Get(selected.Substring("entry:".Length));
            // A missing entry or a non-formula also counts as known; only an unknown formula
            // fails.
            return entry == null || entry.Kind != EntryKind.Formula || Recipes.Known(entry);
        }

        /// <summary>
        /// Static like the filter fields, so the query and history outlive a rebuilt view.
        /// </summary>
        private static string search = "";
        private static readonly List<string> history = new List<string>();

        /// <summary>
        /// Called from outside the view to forget what the card shows.
        /// </summary>
        internal static void ResetModel()
        {
            // Clears the picked card and its way back. The filters and search are kept.
            selected = null;
            history.Clear();
        }

        public void Show()
        {
            // A new snapshot per Show. The caches are cleared so MixesFor recounts against this
            // stock.
            stock = Stock.Take();
            found = null;
            all = null;
            undiscoveredButton?.SetText(ButtonText());
            // A failure here is logged once, and the list is still built with whatever stations
            // exist.
            try { RebuildFilter(); } catch (Exception e) { Kit.WarnOnce("Almanac.alchemy.stations", "The alchemy section's station filter failed: " + e.Message); }
            RebuildList();
            card?.Render(selected, false);
            ctx?.Reinit();
        }

        public void Hide()
        {
            searchField?.Leave();
            card?.Hide();
        }

        /// <summary>
        /// The static state is kept. The pools are emptied, so a later Build starts new ones.
        /// </summary>
        public void Teardown()
        {
            searchField?.Leave();
            searchField = null;
            card?.Teardown();
            counters = null;
            rows.Clear();
            headers.Clear();
            ctx = null;
            card = null;
        }

        public bool Key(GameKey key)
        {
            // Only the zone-switch key is handled. It is consumed even when there is nothing to
            // focus.
            if (ctx == null || key != GameKey.CraftWindowZoneSwitch) return false;
            var focused = ctx.Nav.FocusedItem;
            // From a list row focus jumps to the card; from anywhere else it jumps to the first
            // visible row.
            var target = focused != null && listContent != null && focused.transform.IsChildOf(listContent)
                ? card?.FirstItem()
                : FirstRowItem();
            if (target != null) ctx.Nav.SetFocusedItem(target);
            return true;
        }

        public bool Back()
        {
            // Each press undoes one thing: first leave the field, then clear the query, then on a
            // gamepad step back through history. Returning false leaves the press to the caller.
            if (searchField != null && searchField.Focused)
            {
                searchField.Leave();
                return true;
            }
            if (search.Length > 0 && searchField != null)
            {
                // Setting the text fires the value listener, which empties search and marks the
                // list dirty.
                searchField.Input.text = "";
                return true;
            }
            if (LazyInput.IsGamepadActive) return StepBack();
            return false;
        }

        public List<LazyGameKeyTip> Tips() => new() { new LazyGameKeyTip(GameKey.CraftWindowZoneSwitch, LLBase.L("tip_switch")) };

        public void Tick()
        {
            // While Watch reports true, the rest of this tick is skipped.
            if (searchField != null && searchField.Watch()) return;
            // Text that was changed and then changed back to what is shown causes no rebuild.
            if (listDirty && search != shownSearch)
            {
                listDirty = false;
                RebuildList();
                ctx?.Reinit();
            }
            card?.Tick();
        }

        private void OpenFirst()
        {
            // An empty or blank query opens nothing.
            if (ctx == null || search.Trim().Length == 0) return;
            // Rebuilds at once, because Tick may not have caught up with the latest keystroke.
            if (search != shownSearch)
            {
                listDirty = false;
                RebuildList();
            }
            if (shownRows.Count == 0) return;
            var query = search.Trim();
            // A row whose name equals the query by SearchText.Equal wins; otherwise the top row
            // opens.
            var at = shownRows.FindIndex(r => SearchText.Equal(r.key, query));
            var opened = shownRows[at >= 0 ? at : 0].target;
            searchField?.Leave();
            // Opening from search starts a new trail, so the history is cleared.
            Navigate(opened, false);
            Diag.Log("Almanac alchemy search: Enter opened a potion card.");
        }

        Almanac.Data.StockSnapshot ICardHost.Stock => stock;

        /// <summary>The charted mixes per potion, cached until the next Show: all of them, or only those this player knows.</summary>
        public Dictionary<string, List<MixRow>> MixesFor(bool undiscovered) =>
            undiscovered ? all ?? (all = Alchemy.AllMixes(stock)) : found ?? (found = Alchemy.KnownMixes(stock));
        bool ICardHost.HasHistory => history.Count > 0;
        string ICardHost.PreviousTarget => history.Count > 0 ? history[history.Count - 1] : null;
        string ICardHost.Query => search.Trim();

        public void Navigate(string target, bool keepHistory = true, bool asItem = false)
        {
            // Re-picking the current target changes nothing, not even the history.
            if (selected == target) return;
            if (keepHistory && selected != null)
            {
                history.Add(selected);
                // The history holds at most 30 targets, and the oldest is dropped first.
                if (history.Count > 30) history.RemoveAt(0);
            }
            else if (!keepHistory) history.Clear();
            selected = target;
            card?.Render(selected, false);
            MarkSelectedRow();
            ctx?.Reinit();
        }

        public bool StepBack()
        {
            if (history.Count == 0) return false;
            // Pops the last target and shows it without pushing the current one.
            selected = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
            card?.Render(selected, false);
            MarkSelectedRow();
            ctx?.Reinit();
            return true;
        }

        public void PinsChanged() => AlmanacPage.Recipes.PinsChanged();

        private void RebuildList()
        {
            // Does nothing before Build or after Teardown.
            if (ctx == null || listContent == null) return;
            shownSearch = search;
            var q = search.Trim();
            var craftable = new List<(Entry, string)>();
            var rest = new List<(Entry, string)>();
            var undiscovered = new List<(Entry, string)>();
            // The undiscovered table when ShowUndiscovered is on, so that unknown formulas have
            // routes too.
            var mixes = MixesFor(Alchemy.ShowUndiscovered);
            foreach (var entry in Recipes.All)
            {
                if (entry.Kind != EntryKind.Formula || entry.Formula == null) continue;
                // Formulas without a displayable item name are never listed.
                if (Names.ItemName(entry.Id) == null) continue;
                var known = Recipes.Known(entry);
                // What has not been made yet is listed only when the player asked to see it: the mixes this
                // save already knows are the default view, and what is missing sits behind its own button.
                if (!known && (!Alchemy.ShowUndiscovered || knownOnly)) continue;
                // A formula with no charted mix is kept, with an empty route list.
                mixes.TryGetValue(entry.Id, out var mix);
                if (mix == null) mix = new List<MixRow>();
                // Counts the routes that AtHand marks.
                var mixable = mix.FindAll(r => r.AtHand).Count;
                if (!Passes(entry, mixable)) continue;
                if (!Matches(entry, mix, q)) continue;
                var right = "";
                // A mixable count wins over the plain route count. With no routes at all, the
                // right side stays empty.
                if (mixable > 0) right = AlchemyText.Format("r_can", mixable);
                else if (mix.Count > 0) right = AlchemyText.Format("r_mixes", mix.Count);
                (known ? (mixable > 0 ? craftable : rest) : undiscovered).Add((entry, right));
            }
            // Each group is sorted alone by name, culture-aware and ignoring case, so the group
            // order holds.
            foreach (var list in new[] { craftable, rest, undiscovered })
                list.Sort((a, b) => string.Compare(a.Item1.Name, b.Item1.Name, StringComparison.CurrentCultureIgnoreCase));

            // Counters go first, because they decide where the list begins.
            SetCounters(mixes);
            Layout(new[] { (AlchemyText.Get("g_can"), craftable), (AlchemyText.Get("g_known"), rest), (AlchemyText.Get("g_new"), undiscovered) });
        }

        /// <summary>How many potions this player knows, and of how many they can mix right now.</summary>
        private void SetCounters(Dictionary<string, List<MixRow>> mixes)
        {
            if (counters == null) return;
            var can = 0;
            var known = 0;
            // The counts ignore the filter, the search and the undiscovered toggle; they cover
            // every named, known formula.
            foreach (var entry in Recipes.All)
            {
                if (entry.Kind != EntryKind.Formula || entry.Formula == null || Names.ItemName(entry.Id) == null) continue;
                if (!Recipes.Known(entry)) continue;
                known++;
                if (mixes.TryGetValue(entry.Id, out var m) && m.Exists(r => r.AtHand)) can++;
            }
            counters.Set(CardText.Get("c_all"),
                new List<(string, string, Func<string>)> { ("mix", CardText.Format("c_mix", can), null), ("known", CardText.Format("c_known", known), null) },
                filterIndex == 1 ? "mix" : knownOnly ? "known" : null,
                key =>
                {
                    // "mix" selects filter 1; "known" selects All with knownOnly on; any other key
                    // returns to All with knownOnly off. A station choice is always dropped.
                    filterIndex = key == "mix" ? 1 : 0;
                    knownOnly = key == "known";
                    filterStation = null;
                    filterSwitch?.UpdateField(filterIndex, false);
                    RebuildList();
                    ctx?.Reinit();
                });

            // The toggle sits at the head of the list, left of the counters.
            var undiscoveredHeight = 0f;
            var undiscoveredWidth = 0f;
            if (undiscoveredButton != null)
            {
                // The toggle is placed first, at listTop, sized to its text.
                undiscoveredHeight = undiscoveredButton.NeededHeight(ButtonHeight);
                undiscoveredWidth = undiscoveredButton.NeededWidth(120, listWidth, FieldHeight);
                HubWindowBuilder.Place(undiscoveredButton.Rect, 0, listTop, undiscoveredWidth, undiscoveredHeight);
            }
            // The counters share the row with the toggle while they fit beside it, and only take a line
            // of their own once the side left to them is too narrow to hold them.
            var sideWidth = undiscoveredWidth > 0 ? undiscoveredWidth + Gap : 0f;
            // First tries the counters beside the toggle, with their y taken from Lay.Mid over the
            // taller of the toggle and a switch row.
            var countersHeight = counters.Layout(sideWidth, Lay.Mid(listTop, Mathf.Max(undiscoveredHeight, SwitchHeight), SwitchHeight), listWidth - sideWidth);
            var countersWidth = counters.NeededWidth();
            // For example, with listWidth 400 and a 120-wide toggle the side is 124. Counters
            // needing 300 exceed the 276 left, so they move below: toggle height + 4 + their own
            // height.
            if (sideWidth > 0 && countersWidth > listWidth - sideWidth)
                countersHeight = undiscoveredHeight + Gap + counters.Layout(0, listTop + undiscoveredHeight + Gap, listWidth);
            else
                countersHeight = Mathf.Max(undiscoveredHeight, countersHeight);
            // The list starts below the toggle-and-counters block plus a gap, and stays at listTop
            // when that block has no height.
            var listTop2 = listTop + (countersHeight > 0 ? countersHeight + Gap : 0);
            if (listRect != null) HubWindowBuilder.Place(listRect, 0, listTop2, listWidth, areaHeight - listTop2);
        }

        private bool Passes(Entry e, int mixableNow)
        {
            var f = e.Formula;
            // The cases follow the label order in FilterValues. Cases 2 to 4 keep formulas that
            // use that rune colour.
            switch (filterIndex)
            {
                case 0: return true;
                case 1: return mixableNow > 0;
                case 2: return f.runesRed > 0;
                case 3: return f.runesGreen > 0;
                case 4: return f.runesBlue > 0;
                default:
                    var i = filterIndex - FixedFilters;
                    // A stale position past the station list lets everything through instead of
                    // hiding everything.
                    return i < 0 || i >= stations.Count || e.Places.Contains(stations[i]);
            }
        }

        /// <summary>The query names the potion or anything in its charted mixes: a route that needs a reagent is a fine search result.</summary>
        private static bool Matches(Entry e, List<MixRow> mixes, string query) =>
            query.Length == 0 || SearchText.Matches(e.Name, query) || mixes.Exists(m => RecipesView.MixMatches(m, query));

        /// <summary>
        /// Lays the groups out top to bottom, reusing pooled headers and rows.
        /// </summary>
        private void Layout((string header, List<(Entry e, string right)> rows)[] groups)
        {
            shownRows.Clear();
            var n = 0;
            var headerIndex = 0;
            var y = 0f;
            foreach (var (header, rows) in groups)
            {
                // An empty group gets no header at all.
                if (rows.Count == 0) continue;
                var head = Header(headerIndex++);
                head.text = header;
                HubWindowBuilder.Place(head.rectTransform, 2, y, listWidth - 4, HeaderHeight);
                y += HeaderHeight;
                foreach (var (e, right) in rows)
                {
                    var r = RowAt(n++);
                    Fill(r, e, right);
                    shownRows.Add((r.Target, e.Name ?? e.Id));
                    HubWindowBuilder.Place(r.Root, 0, y, listWidth, RowHeight);
                    // For example, a header and two rows give 18 + 46 × 2 = 110, and the group gap
                    // adds 4 for 114.
                    y += RowHeight + RowGap;
                }
                y += Gap;
            }
            // When no row is left, a single header says there is nothing to show.
            if (n == 0)
            {
                var head = Header(headerIndex++);
                head.text = Strings.Get("nothing");
                HubWindowBuilder.Place(head.rectTransform, 2, 0, listWidth - 4, HeaderHeight);
                y = HeaderHeight;
            }
            // Pooled rows and headers beyond this layout are hidden, not removed.
            for (var i = n; i < rows.Count; i++) rows[i].Root.gameObject.SetActive(false);
            for (var i = headerIndex; i < headers.Count; i++) headers[i].gameObject.SetActive(false);
            // The content height sets the scroll range.
            listContent.sizeDelta = new Vector2(0, y);
            MarkSelectedRow();
        }

        private TMPro.TMP_Text Header(int n)
        {
            while (headers.Count <= n) headers.Add(Widgets.Label(listContent, "AlchemyGroup" + headers.Count, "small_font_bold-sub_header_1", TMPro.TextAlignmentOptions.MidlineLeft));
            headers[n].gameObject.SetActive(true);
            return headers[n];
        }

        /// <summary>The row at that position, built on first use and shown.</summary>
        private Row RowAt(int n)
        {
            while (rows.Count <= n) rows.Add(NewRow(rows.Count));
            rows[n].Root.gameObject.SetActive(true);
            return rows[n];
        }

        private Row NewRow(int n)
        {
            var row = new Row();
            row.Root = Widgets.Rect(listContent, "AlchemyRow" + n);
            // A transparent panel serves as the row's click and focus target; MarkSelectedRow
            // tints it.
            row.Back = Widgets.Panel(row.Root, "Back", new Color(1, 1, 1, 0f));
            // Sizes to its container: a behind-text target only covers the strip its own layout gave it, and
            // the label is drawn over the panel, so the rest of the row's extent would not be clickable.
            row.Back.rectTransform.anchorMin = Vector2.zero;
            row.Back.rectTransform.anchorMax = Vector2.one;
            row.Back.rectTransform.offsetMin = Vector2.zero;
            row.Back.rectTransform.offsetMax = Vector2.zero;
            // The button has no transition and no navigation; gamepad focus goes through Focusable
            // instead.
            var button = row.Back.gameObject.AddComponent<Button>();
            Widgets.RowTarget(row.Back);
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // A click opens the row's current target and starts a new history trail.
            button.onClick.AddListener(() => Safety.Guard("Almanac", () => Navigate(row.Target, false)));
            row.Icon = ctx.W.Linked(row.Root, "AlchemyRow" + n);
            Widgets.NoStop(row.Icon);
            row.Nav = Widgets.Focusable(row.Back.rectTransform, row.Back, () => Navigate(row.Target, false), null,
                () => row.Icon != null && row.Icon.gameObject.activeSelf ? row.Icon : null);
            // The row is a gamepad stop when PadStops is set or when it has no linked icon to stop
            // on.
            row.Nav.enabled = Widgets.PadStops || row.Icon == null;
            if (row.Icon != null)
            {
                var iconRect = (RectTransform)row.Icon.transform;
                iconRect.anchorMin = new Vector2(0, 0.5f);
                iconRect.anchorMax = new Vector2(0, 0.5f);
                iconRect.pivot = new Vector2(0, 0.5f);
                iconRect.anchoredPosition = new Vector2(2, 0);
                iconRect.sizeDelta = new Vector2(IconSize, IconSize);
            }
            else
            {
                // Without a linked widget the row falls back to a plain outlined item icon.
                row.Plain = Widgets.ItemIcon(row.Root, "Icon", null, IconSize);
                Widgets.Outline(row.Plain, Widgets.GameOutline);
                row.Plain.rectTransform.anchorMin = new Vector2(0, 0.5f);
                row.Plain.rectTransform.anchorMax = new Vector2(0, 0.5f);
                row.Plain.rectTransform.pivot = new Vector2(0, 0.5f);
                row.Plain.rectTransform.anchoredPosition = new Vector2(2, 0);
            }

            row.Name = Widgets.Label(row.Root, "Name", "small_font-regular_text_1", TMPro.TextAlignmentOptions.MidlineLeft);
            row.Right = Widgets.Label(row.Root, "Sub", "small_font-regular_text_3", TMPro.TextAlignmentOptions.MidlineLeft);
            return row;
        }

        private void Fill(Row row, Entry e, string right)
        {
            row.Target = Lookup.ForEntry(e.Key);
            row.Name.text = e.Name ?? e.Id;
            var runeText = Alchemy.RuneText((e.Formula.runesRed, e.Formula.runesGreen, e.Formula.runesBlue));
            // Any rune text is appended to the name after two spaces.
            if (runeText.Length > 0) row.Name.text += "  " + runeText;
            row.Right.text = right;
            foreach (var t in new[] { row.Name, row.Right })
            {
                t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                // Clicks pass through the labels to the back panel underneath.
                Widgets.ClickThrough(t);
            }
            // The text starts after the icon: 2 + 32 + 4 + 4 = 42.
            var textX = 2 + IconSize + Gap + 4;
            var textWidth = listWidth - textX - Gap;
            var lineHeight = FieldHeight;
            row.Right.gameObject.SetActive(right.Length > 0);
            // With right text, the name sits on the top line and the count on a second line
            // starting at 19; otherwise the name is centred over the whole row.
            if (right.Length > 0)
            {
                HubWindowBuilder.Place(row.Name.rectTransform, textX, 1, textWidth, lineHeight);
                HubWindowBuilder.Place(row.Right.rectTransform, textX, lineHeight - 1, textWidth, lineHeight);
            }
            else HubWindowBuilder.Place(row.Name.rectTransform, textX, 0, textWidth, RowHeight);

            // Copied into a local so the icon's callback keeps this fill's target even after the
            // pooled row is refilled.
            var target = row.Target;
            if (row.Icon != null)
            {
                var data = RecipesView.LinkedData(e, null, () => Navigate(target, false));
                // The icon is hidden when LinkedData returns nothing for the entry.
                row.Icon.gameObject.SetActive(data != null);
                if (data != null) row.Icon.Draw(data);
            }
            else if (row.Plain != null)
            {
                var sprite = e.Icon();
                row.Plain.sprite = sprite;
                // The image is turned off when the entry has no sprite.
                row.Plain.enabled = sprite != null;
            }
        }

        private void MarkSelectedRow()
        {
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var active = row.Root.gameObject.activeSelf;
                var picked = active && row.Target == selected;
                // The picked row gets an amber tint and odd visible rows get a faint stripe;
                // everything else is transparent.
                row.Back.color = picked ? new Color(0.88f, 0.67f, 0.42f, 0.18f) : active && i % 2 == 1 ? new Color(1, 1, 1, 0.05f) : new Color(1, 1, 1, 0f);
            }
        }

        private GamepadNavigationItem FirstRowItem()
        {
            foreach (var row in rows)
            {
                if (!row.Root.gameObject.activeSelf) continue;
                // Prefers the row's own focus item, then the icon's, skipping hidden rows.
                if (row.Nav != null && row.Nav.enabled) return row.Nav;
                if (row.Icon != null) return row.Icon.GetComponentInChildren<GamepadNavigationItem>();
            }
            return null;
        }

        /// <summary>
        /// The widgets of one pooled list row. Icon is used when the linked widget could be made;
        /// otherwise Plain is used.
        /// </summary>
        private sealed class Row
        {
            internal RectTransform Root;
            internal LinkedEntityWidget Icon;
            internal Image Plain;
            internal TMPro.TMP_Text Name;
            internal TMPro.TMP_Text Right;
            internal Image Back;
            internal GamepadNavigationItem Nav;
            internal string Target = "";
        }
    }
}
