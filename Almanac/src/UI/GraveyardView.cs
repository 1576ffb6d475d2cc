using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Almanac.Data;
using BepInEx;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Almanac.UI
{
    // The Graveyard section. One snapshot of the zone is read by four modes: an overview of the yard's quality,
    // the graves, the decorations that raise their worth, and the church with its prayers.
    internal sealed class GraveyardView : ISection, ISearchable
    {
        const float IconSize = 42f;
        const float ButtonHeight = 26f;

        // A grave's own card, drawn over the table when one is chosen. Its pieces live on cardView's own area,
        // separate from the table's, so both can be on and off without rebuilding.
        RectTransform cardView, cardContent;     // a grave's card over the table, and the scroll list inside it
        RectTransform betterArea;                // the better decorations' table under the card
        WideTable better;                        // one row per decoration that would raise the grave's quality
        GameButton backButton;                   // back to the table
        GameButton firstCardButton;              // the grave's Find, where that is shown; otherwise back
        GameButton cardFindButton;               // the card's Find, when it has one
        readonly List<GameObject> cardParts = new List<GameObject>();
        GraveInfo shownGrave;

        // Set from outside: the grave's Find action, by its id and name, or null where there is none.
        internal static Func<SGuid, string, QuestTargetAction> FindHook;

        internal const string Id = "graveyard";
        /// <summary>
        /// Prefixes of the row and search targets. Reveal tells a hit's kind by them.
        /// </summary>
        const string GraveTarget = "grave:", DecorTarget = "decor:", ModeTarget = "mode:", ChurchTarget = "church";
        const float Gap = 4f, Pad = 2f, SwitchHeight = 22f;

        // Which of the four the window is showing, and what is chosen in each until it is picked again.
        // The mode and the list filters outlive this view, keeping what was chosen when the window is reopened.
        static int mode;                         // 0 the overview, 1 graves, 2 decorations, 3 the church
        static string gravesFilter;              // an attention key, or null for all of them
        static string decorFilter;               // a kind, ditto
        static string cardUid;                   // the grave whose card is open, or null for the table

        PageContext ctx;
        float width, height, modeWidth = 200f;

        UISwitchButton modeSwitch;
        RectTransform scrollRoot, content;       // the hub's own scroll list, for the overview and the church
        RectTransform prayersArea;               // the church's prayer table, pushed below what the overview made
        WideTable prayers;                       // the church's prayers, with what each would cost of the parish's

        RectTransform gravesView;                // the graves' list
        Counters gravesCounters;
        RectTransform gravesArea;
        WideTable graves;
        TMP_Text gravesNone;

        RectTransform decorView;                 // the decorations' list
        Counters decorCounters;
        RectTransform decorArea;
        WideTable decor;
        TMP_Text decorNone;
        List<DecorRow> searchDecor;
        int searchShowing = -1;

        // What the overview or church column is made of, and its gamepad stops in the order they are laid.
        readonly List<GameObject> parts = new List<GameObject>();
        readonly List<GamepadNavigationItem> overviewStops = new List<GamepadNavigationItem>();
        GraveyardSnapshot snap = new GraveyardSnapshot();
        StockSnapshot stock = new StockSnapshot();
        List<DecorRow> decorRows = new List<DecorRow>();
        ChurchNumbers numbers = new ChurchNumbers();
        List<PrayerRow> prayerRows = new List<PrayerRow>();
        readonly Dictionary<string, Sprite> stateIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        sealed class BetterData
        {
            internal DecorRow Row;
            internal int Adds;
        }

        void BuildCard(RectTransform area)
        {
            cardView = Widgets.Rect(area, "AlmanacGraveCard");

            // Over the table's own area, until the card opens, with a scroll list of its own.
            HubWindowBuilder.Place(cardView, 0, 0, width, height);
            cardContent = HubWindowBuilder.ScrollList(cardView, "AlmanacGraveCardList", 0f, 32f);
            HubWindowBuilder.FollowFocus(cardContent.parent.parent.GetComponent<ScrollRect>(), ctx.Nav);

            // The decorations that would raise a grave, under the card: an empty box until one opens it.
            betterArea = Widgets.Rect(cardContent, "AlmanacGraveBetter");
            // A placeholder size. BetterParts places and sizes it for its rows.
            HubWindowBuilder.Place(betterArea, 0, 0, width, 100);
            better = new WideTable(ctx, betterArea, "gravebetter", BetterColumns(), row => {
                // The recipe opens as an item when the item has no recipe.
                if (row.ItemId != null) OpenRecipe(Lookup.ForItem(row.ItemId), Lookup.RecipeFor(row.ItemId) == null);
            });
            better.DefaultSort("adds", true);
            Inline(betterArea);                  // no cap and its own bar: the card's own list scrolls it
            betterArea.gameObject.SetActive(false);

            cardView.gameObject.SetActive(false);
        }

        /// <summary>
        /// Column order follows the cells BetterParts fills: name, slot, worth, adds, have, made
        /// at.
        /// </summary>
        static List<WideTable.Column> BetterColumns() => new List<WideTable.Column> {
            new WideTable.Column { Id = "item", Head = () => CardText.Get("col_item"), SortKey = r => SearchText.Plain(r.Cells[0]) },
            new WideTable.Column { Id = "slot", Head = () => GraveText.Get("col_slot"), Width = 90, Min = 60, ShrinkOrder = 3, SortKey = r => SearchText.Plain(r.Cells[1]) },
            new WideTable.Column { Id = "value", Head = () => UIExtensions.FontIcon("wr"), Tip = () => GraveText.Get("tip_decor_item"), Width = 34, Min = 28, Right = true,
                ShrinkOrder = 0, SortKey = r => (r.Data as BetterData)?.Row.Def.Value },
            new WideTable.Column { Id = "adds", Head = () => GraveText.Get("col_adds"), Tip = () => GraveText.Get("tip_adds"), Width = 70, Min = 44, Right = true, ShrinkOrder = 0,
                SortKey = r => (r.Data as BetterData)?.Adds },
            new WideTable.Column { Id = "have", Head = () => GraveText.Get("col_have"), Tip = () => GraveText.Get("tip_have"), Width = 64, Min = 44, Right = true, ShrinkOrder = 2,
                SortKey = r => (r.Data as BetterData)?.Row.Have },
            new WideTable.Column { Id = "made", Head = () => GraveText.Get("col_made"), Width = 120, Min = 70, ShrinkOrder = 1, SortKey = r => SearchText.Plain(r.Cells[5]) }
        };

        // A grave's own screen, drawn where the table is, until Back puts that back.
        void OpenCard(string uid)
        {
            // A grave the snapshot does not know may be in the current one.
            if (snap.Get(uid) == null) snap = Graveyard.Current;
            // A uid unknown even to the current snapshot leaves no card, and Render then draws the
            // table.
            cardUid = snap.Get(uid) != null ? uid : null;

            // Its table and its card are not on at once: the card belongs to the graves mode, where the grave's row
            // then shows as chosen.
            mode = 1;
            modeSwitch?.UpdateField(mode, false);
            // Marks the grave's row, so it shows as chosen when Back returns to the table.
            if (graves != null && cardUid != null) graves.Selected = GraveTarget + uid;
            Render();
            if (cardUid != null)
            {
                Diag.Log("Almanac graveyard: a grave's card.");
                if (LazyInput.IsGamepadActive)
                {
                    var first = NavOf(firstCardButton);
                    // Focus is set only after Render, because the card's buttons exist only once
                    // ShowCard has run.
                    if (first != null) ctx?.Nav.SetFocusedItem(first);
                }
            }
        }

        // Back to the table, and the gamepad onto its first row.
        void BackToTable()
        {
            cardUid = null;
            Render();
            if (LazyInput.IsGamepadActive)
            {
                var row = graves?.FirstRowItem();
                if (row != null) ctx?.Nav.SetFocusedItem(row);
            }
        }

        // Keep what the card is made of, so a draw that runs again does not drop what this one put there before it threw.
        T KeepCard<T>(T c) where T : Component { cardParts.Add(c.gameObject); return c; }

        void ClearCard()
        {
            // Hidden before Destroy because Unity destroys only at the end of the frame. Otherwise
            // the old parts would still draw, and still be walked, in this one.
            foreach (GameObject g in cardParts) if (g != null) { g.SetActive(false); UnityEngine.Object.Destroy(g); }
            cardParts.Clear();
            // Nulled so focus and direction links never reach buttons destroyed just above.
            backButton = firstCardButton = cardFindButton = null;
            // Hidden with the card. BetterParts turns the area on again only when it has rows.
            betterArea?.gameObject.SetActive(false);
        }

        // The grave's card: its icon, name, area and state, its buttons, what its quality counts and, for a filled
        // one, what would raise it.
        void ShowCard(GraveInfo g)
        {
            if (ctx == null || cardView == null || cardContent == null) return;
            ClearCard();
            shownGrave = g;
            var boxes = new GraveyardBoxes(cardContent, cardParts, width);

            var icon = KeepCard(Widgets.Icon(cardContent, "GraveIcon", GraveIcon(g), IconSize));
            Widgets.Outline(icon, Widgets.GameOutline);
            HubWindowBuilder.Place(icon.rectTransform, Pad, 0, IconSize, IconSize);
            float left = Pad + IconSize + 6;

            var name = KeepCard(Widgets.Label(cardContent, "GraveName", "small_font_bold-sub_header_2", TextAlignmentOptions.MidlineLeft));
            name.text = g.Name;
            name.overflowMode = TextOverflowModes.Ellipsis;
            // The name line is at least 18 px, even where the font measures less.
            float nameP = Mathf.Max(18, Lay.Pitch(name));
            var sub = KeepCard(Widgets.Label(cardContent, "GraveSub", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
            string state = StateText(g) ?? (g.Counted ? "" : GraveText.Get("st_outside"));
            sub.text = AreaText(g) + (state.Length > 0 ? " · " + state : "");
            sub.overflowMode = TextOverflowModes.Ellipsis;
            float subP = Lay.Pitch(sub);

            // The name and subtitle block is centred on the icon. Max keeps it from rising above
            // the top when the text is taller than the icon.
            float blockTop = Mathf.Max(0, Lay.Mid(0, IconSize, nameP + subP));
            Lay.LineBox(name, left, blockTop, width - left - Pad, nameP);
            Lay.LineBox(sub, left, blockTop + nameP, width - left - Pad, subP);
            // The next line starts under whichever is taller, the text block or the icon.
            float y = Mathf.Max(blockTop + nameP + subP, IconSize) + Gap;

            string note;
            y = CardButtons(g, y, out note);
            boxes.Y = y;
            if (note != null) { boxes.Line(note, "small_font-regular_text_3", 0, width, true); boxes.Y += Gap; }

            CountedBox(boxes, g);
            if (g.State == GraveState.Grave) BetterParts(boxes, g);

            // Cells measure themselves into these, so the size settles before the box is handed over.
            cardContent.sizeDelta = new Vector2(0, boxes.Y + Gap);
            // Every new card starts scrolled to its top.
            cardContent.anchoredPosition = Vector2.zero;

            // Down from the buttons into the better table's head, and up from it to the first button.
            if (better != null && betterArea != null && betterArea.gameObject.activeSelf)
            {
                var first = better.FirstHeadItem();
                if (first != null)
                {
                    // Down from both buttons leads into the better table's head. Up from it leads
                    // to the first button, which is Find or else Back.
                    foreach (var b in new[] { firstCardButton, backButton })
                    {
                        var item = NavOf(b);
                        if (item != null) item.SetCustomDirectionItem(GUIDirection.Down, first, false);
                    }
                    var findItem = NavOf(firstCardButton);
                    if (findItem != null) first.SetCustomDirectionItem(GUIDirection.Up, findItem, false);
                }
            }
        }

        // The card's buttons: the grave's Find where the hook offers one, on the left, and Back to the table on the right.
        // Returns the next free line, and the offer's note for the subtitle where it has one.
        float CardButtons(GraveInfo g, float y, out string note)
        {
            note = null;
            QuestTargetAction offer = null;
            if (FindHook != null)
            {
                // A throwing hook warns once and the card is drawn without Find.
                try { offer = FindHook(g.Uid, g.Name); }
                catch (Exception ex) { Kit.WarnOnce("Almanac.graveyard.find", "The grave's Find failed: " + ex.Message); }
            }
            // Render runs only when the offer's press reports true.
            var find = offer != null ? ctx.W.Button(cardContent, "GFind", offer.Label, () => { if (offer.Press()) Render(); }) : null;
            backButton = ctx.W.Button(cardContent, "Back", Strings.Get("back"), BackToTable);
            if (find == null && backButton == null) return y;

            // Each to its own width, narrower where both do not fit.
            float h = Mathf.Max(find?.NeededHeight(ButtonHeight) ?? ButtonHeight, backButton?.NeededHeight(ButtonHeight) ?? ButtonHeight);
            // Example: width 400 gives max 396. Widths of 120 and 80 plus 12 make 212, which fits.
            float gap = 4, max = width - gap;
            float f = find?.NeededWidth(60, max, 20) ?? 0, b = backButton?.NeededWidth(60, max, 20) ?? 0;
            // When both plus 12 exceed max, both are measured again with the smaller arguments (40
            // and 10 in place of 60 and 20).
            if (f + b + 12 > max) { f = find?.NeededWidth(40, max, 10) ?? 0; b = backButton?.NeededWidth(40, max, 10) ?? 0; }
            if (find != null) KeepCard(find.Rect);
            if (find != null) HubWindowBuilder.Place(find.Rect, Pad, y, f, h);
            if (find != null)
            {
                Func<string> ft = offer.Tip;
                HoverTip.AttachTo(find.Go, ft, null);
                HoverTip.OnFocus(NavOf(find), find.Rect, ft, null);
            }
            if (backButton != null) KeepCard(backButton.Rect);
            // Back sits against the right edge, Pad from it.
            if (backButton != null) HubWindowBuilder.Place(backButton.Rect, width - Pad - b, y, b, h);
            if (backButton != null)
            {
                HoverTip.AttachTo(backButton.Go, () => CardText.Format("back_to", Title()), null);
                HoverTip.OnFocus(NavOf(backButton), backButton.Rect, () => CardText.Format("back_to", Title()), null);
            }

            // Left and right between the two.
            var findNav = NavOf(find); var backNav = NavOf(backButton);
            if (findNav != null && backNav != null) { findNav.SetCustomDirectionItem(GUIDirection.Right, backNav, false); backNav.SetCustomDirectionItem(GUIDirection.Left, findNav, false); }
            // The first button the gamepad lands on: Find, or Back where there is no Find.
            firstCardButton = find ?? backButton;
            cardFindButton = find;

            note = offer?.Note?.Invoke();
            // The next line starts 6 px under the buttons.
            return y + h + 6;
        }

        static string N2(int n) { return n.ToString(CultureInfo.CurrentCulture); }

        // What the grave's quality counts: its top, fence, decoration and skulls, or its state, with the total under them.
        void CountedBox(GraveyardBoxes boxes, GraveInfo g)
        {
            var rows = new List<BoxRow>();
            // A negative quality gets the "not enough" style.
            string quality = g.Quality < 0 ? "small_font-regular_text_not_enough" : "small_font-regular_text_1";
            if (g.State == GraveState.Grave)
            {
                // Top and fence first.
                rows.Add(g.TopId == null ? new BoxRow { Label = Names.L("ui_tombstone_empty") ?? GraveText.Get("lim_no_top"), Style = "small_font-regular_text_3" }
                    : new BoxRow { Label = GraveText.Get("r_top") + ": " + (Names.ItemLabel(g.TopId) ?? g.TopId), Value = "+" + N2(g.TopQ) });
                rows.Add(g.FenceId == null ? new BoxRow { Label = Names.L("ui_fence_empty") ?? GraveText.Get("lim_no_fence"), Style = "small_font-regular_text_3" }
                    : new BoxRow { Label = GraveText.Get("r_fence") + ": " + (Names.ItemLabel(g.FenceId) ?? g.FenceId), Value = "+" + N2(g.FenceQ) });

                rows.Add(new BoxRow { Label = UIExtensions.FontIcon("wr") + " " + GraveText.Get("r_decor"), Value = N2(g.Decor), Tip = () => GraveText.Get("tip_decor") });
                // Red skulls read as a loss, shown with a minus and the "not enough" style.
                rows.Add(new BoxRow { Label = UIExtensions.FontIcon("rskull") + " " + (Names.L("ui_skulls_red") ?? GraveText.Get("r_red")),
                    Value = g.Red > 0 ? "-" + N2(g.Red) : "0", ValueStyle = g.Red > 0 ? "small_font-regular_text_not_enough" : null, Tip = () => GraveText.Get("tip_body") });
                rows.Add(new BoxRow { Label = UIExtensions.FontIcon("skull") + " " + GraveText.Get("r_limit") + " (" + (Names.L("ui_skulls_white") ?? GraveText.Get("lim_white")) + ")",
                    Value = N2(g.White), Tip = () => GraveText.Get("tip_limit") });
                // The grave's own quality gets a row only when it is not zero.
                if (g.DefQuality != 0) rows.Add(new BoxRow { Label = Names.L("ui_grave") ?? GraveText.Get("grave"), Value = GraveyardBoxes.Signed(g.DefQuality) });
            }
            else
            {
                rows.Add(new BoxRow { Label = StateText(g) ?? "-", Value = GraveyardBoxes.Signed(g.Quality), ValueStyle = g.Quality < 0 ? "small_font-regular_text_not_enough" : null });
            }

            if (!g.Counted) rows.Add(new BoxRow { Label = GraveText.Get("st_outside"), Style = "small_font-regular_text_not_enough", Tip = () => GraveText.Get("tip_outside") });

            var total = new BoxRow { Label = UIExtensions.FontIcon("wskull") + " " + GraveText.Get("r_grave_q"), Value = Graveyard.Fmt(g.Quality),
                Style = "small_font-regular_text_1", ValueStyle = quality, Tip = () => GraveText.Get("tip_total") };
            boxes.Box(GraveText.Get("c_counted"), rows, total);

            // The game's own hint for a filled grave, and how much the skulls' limit cuts off.
            if (g.State == GraveState.Grave)
            {
                // Pulled up by Gap so the hint sits close under the box.
                boxes.Y -= Gap;
                string put = Names.L("tutorial_graveyard_put");
                if (put != null) boxes.Line(put, "small_font-regular_text_3", 6, width - 2 * 6, true);
                if (g.Over > 0) boxes.Line(GraveText.Format("c_over", N2(g.Over)), "small_font-regular_text_not_enough", 6, width - 2 * 6, true);
                boxes.Y += 8;
            }
        }

        // The known tops and fences that would raise this grave's quality, with what each adds within the headroom
        // the skulls leave. WideTable sorts and opens them.
        void BetterParts(GraveyardBoxes boxes, GraveInfo g)
        {
            boxes.Title(GraveText.Get("c_better"));
            if (better == null || betterArea == null) return;
            if (g.Headroom <= 0)
            {
                boxes.Line(GraveText.Get("c_no_room"), "small_font-regular_text_3", 0, width, true);
                return;
            }
            var rows = new List<WideTable.TableRow>();
            foreach (var k in new[] { DecorKind.Top, DecorKind.Fence })
            {
                int now = k == DecorKind.Top ? g.TopQ : g.FenceQ;
                foreach (DecorRow r in GraveDecor.KnownParts(k, decorRows))
                {
                    // Only parts worth more than the one in place are listed. A part with no item
                    // id is skipped, since this table opens a row by its item.
                    if (r.Def.Value <= now || r.Def.ItemId == null) continue;
                    // What a part adds is capped by the skulls' headroom. Example: TopQ 2, a top
                    // worth 5, headroom 2 gives min(3, 2) = 2, not 3.
                    int adds = Mathf.Min(r.Def.Value - now, g.Headroom);
                    rows.Add(new WideTable.TableRow
                    {
                        Target = Lookup.ForItem(r.Def.ItemId), ItemId = r.Def.ItemId,
                        Data = new BetterData { Row = r, Adds = adds },
                        Cells = new[] { r.Name, GraveText.Get(k == DecorKind.Top ? "r_top" : "r_fence"), N2(r.Def.Value), "+" + N2(adds),
                            r.Have > 0 ? N2(r.Have) : "-", r.MadeAt }
                    });
                }
            }
            if (rows.Count == 0) { boxes.Line(GraveText.Get("c_no_better"), "small_font-regular_text_3", 0, width, true); return; }

            // The table is sized for its rows here, because its own scroll is off and the card's
            // list scrolls it. A 24 px head, 32 px per row and 4 px below: 3 rows give 24 + 96 + 4
            // = 124.
            float rowsH = 24 + rows.Count * 32 + 4;
            betterArea.gameObject.SetActive(true);
            betterArea.SetAsLastSibling();
            HubWindowBuilder.Place(betterArea, 0, boxes.Y, width, rowsH);
            better.SetShown(true);
            better.SetRows(rows);
            // Run again after the rows are set, because Inline reaches only the ScrollRects that
            // exist when it runs.
            Inline(betterArea);
            boxes.Y += rowsH + Gap;
        }

        // ---------------------------------------------------------------------------------------------------------------------

        public string Title()
        {
            var c = Graveyard.Config();
            return Names.AreaName(c?.attachedWorldZoneId) ?? GraveText.Get("sec");
        }
        string[] ModeNames() =>
            new[] {
                GraveText.Get("m_overview"), GraveText.Get("m_graves"),
                Names.L("ui_grave_decor_2") ?? GraveText.Get("m_decor"),
                Names.AreaName(Graveyard.Config()?.curWorldZoneId) ?? GraveText.Get("m_church")
            };
        static string N(int n) => n.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Null for a missing button, or one without its Lazy part.
        /// </summary>
        static GamepadNavigationItem NavOf(GameButton b) => b?.Lazy != null ? b.Lazy.GetComponent<GamepadNavigationItem>() : null;

        // The switch's walk item, on it or under it.
        static GamepadNavigationItem NavOf(UISwitchButton sw)
        {
            if (sw == null) return null;
            return sw.GetComponent<GamepadNavigationItem>() ?? sw.GetComponentInChildren<GamepadNavigationItem>();
        }

        // ---------------------------------------------------------------------------------------------------------------------

        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            width = area.sizeDelta.x;
            height = area.sizeDelta.y;

            // A switch for the four modes, seeded wherever it was last left.
            modeSwitch = ctx.W.Switch(area, "GraveMode", ModeNames(), mode, i => { mode = i; Diag.Log("Almanac graveyard: mode " + i); Render(); }, true);

            // The overview's and the church's own scroll list, under the switch.
            content = HubWindowBuilder.ScrollList(area, "AlmanacGraveyard", ButtonHeight, 32f);
            // Two levels above the list's content is the object holding its ScrollRect.
            scrollRoot = (RectTransform)content.parent.parent;
            HubWindowBuilder.FollowFocus(scrollRoot.GetComponent<ScrollRect>(), ctx.Nav);

            // The church's prayers, below what the church column made. Shown only for the church mode.
            prayersArea = Widgets.Rect(content, "AlmanacPrayersTable");
            HubWindowBuilder.Place(prayersArea, 0, 0, width, 100);
            prayers = new WideTable(ctx, prayersArea, "prayers", PrayerColumns(), row => { if (row.ItemId != null) AlmanacPage.OpenItem(row.ItemId); });
            Inline(prayersArea);
            prayersArea.gameObject.SetActive(false);

            // Each table below keeps the whole area: only one is shown at a time.
            gravesView = Widgets.Rect(area, "AlmanacGravesTable");
            HubWindowBuilder.Place(gravesView, 0, 0, width, height);
            gravesCounters = new Counters(ctx, gravesView, "Graves");
            gravesNone = NoneLabel(gravesView, "GravesNone");
            gravesArea = Widgets.Rect(gravesView, "AlmanacGravesArea");
            // A first placement only. RenderGraves moves the table under its counters.
            HubWindowBuilder.Place(gravesArea, 0, ButtonHeight, width, height - SwitchHeight - Gap);
            // The row's target minus the "grave:" prefix is the grave's uid.
            graves = new WideTable(ctx, gravesArea, "graves", GraveColumns(), row => { OpenCard(row.Target.Substring(GraveTarget.Length)); });
            gravesView.gameObject.SetActive(false);

            decorView = Widgets.Rect(area, "AlmanacDecorTable");
            HubWindowBuilder.Place(decorView, 0, 0, width, height);
            decorCounters = new Counters(ctx, decorView, "Decor");
            decorNone = NoneLabel(decorView, "DecorNone");
            decorArea = Widgets.Rect(decorView, "AlmanacDecorArea");
            HubWindowBuilder.Place(decorArea, 0, ButtonHeight, width, height - SwitchHeight - Gap);
            decor = new WideTable(ctx, decorArea, "decor", DecorColumns(), row => { PickDecor(row); });
            decorView.gameObject.SetActive(false);

            // A grave's own card, over the table when one is chosen.
            BuildCard(area);

            // After the lists and the card, which cover the whole area, so the switch stays in front of them.
            if (modeSwitch != null) modeSwitch.transform.SetAsLastSibling();
        }

        // Kit tables scroll inside a list of their own; ours sits in one list, so those of their own are turned off.
        static void Inline(RectTransform tableArea)
        {
            // Inactive children are included, so tables built hidden lose their scroll too.
            foreach (var scroll in tableArea.GetComponentsInChildren<ScrollRect>(true)) scroll.enabled = false;
        }

        // A line that says a list has nothing to show.
        static TMP_Text NoneLabel(RectTransform parent, string name)
        {
            var t = Widgets.Label(parent, name, "small_font-regular_text_3", TextAlignmentOptions.TopLeft);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.gameObject.SetActive(false);
            return t;
        }
        void ShowNone(TMP_Text label, string text, float top)
        {
            label.gameObject.SetActive(true);
            label.text = text;
            // Three lines are the fallback height should measuring throw. The measured wrap height
            // is used where it is known, never less than one line.
            float height = Lay.LineOf(label) * 3;
            try { height = Mathf.Max(Lay.LineOf(label), Mathf.Ceil(label.GetPreferredValues(text, width, 0).y)); } catch { }
            HubWindowBuilder.Place(label.rectTransform, 0, Lay.WrapTop(label, top, Lay.Pitch(label)), width, height + 4);
        }

        // ---------------------------------------------------------------------------------------------------------------------

        public void Show()
        {
            Refresh();
            Render();
        }

        // One model for every mode, since each one's cells and a click's target both come from the same GraveyardSnapshot.
        void Refresh()
        {
            var t = System.Diagnostics.Stopwatch.StartNew();
            snap = Graveyard.Current;
            stock = Stock.Take();
            Recipes.ResetBuiltCounts();
            // Emptied before each read, so a failed read shows no rows instead of the previous
            // showing's.
            decorRows = new List<DecorRow>();
            prayerRows = new List<PrayerRow>();
            try { decorRows = GraveDecor.Rows(stock, Graveyard.DeskOf(snap.YardZone), Graveyard.DeskOf(snap.ChurchZone)); }
            catch (Exception ex) { Kit.WarnOnce("Almanac.graveyard.decor", "Reading the decorations failed: " + ex.Message); }
            // Prayers are read only once the church has been visited. Otherwise the list stays
            // empty.
            try { numbers = Sermons.Numbers(snap); prayerRows = snap.ChurchVisited ? Sermons.Prayers(stock, numbers) : new List<PrayerRow>(); }
            catch (Exception ex) { Kit.WarnOnce("Almanac.graveyard.church", "Reading the church numbers failed: " + ex.Message); }

            Diag.Log($"Almanac graveyard section data in {t.ElapsedMilliseconds} ms: {decorRows.Count} decorations, {prayerRows.Count} prayers.");
        }

        void Render()
        {
            if (ctx == null) return;

            // The card and the modes are not on together: a grave's card belongs to the graves mode, and Back puts the
            // table back.
            var card = cardUid != null ? snap.Get(cardUid) : null;
            // A card whose grave is gone from the snapshot closes, for example after a refresh.
            if (cardUid != null && card == null) cardUid = null;
            // A card forces the graves mode, and the switch is moved to match.
            if (card != null && mode != 1) { mode = 1; modeSwitch?.UpdateField(mode, false); }

            PlaceModeSwitch(card == null);
            scrollRoot?.gameObject.SetActive(card == null && (mode == 0 || mode == 3));
            gravesView?.gameObject.SetActive(card == null && mode == 1);
            decorView?.gameObject.SetActive(card == null && mode == 2);
            cardView?.gameObject.SetActive(card != null);
            // With no card open, what the last card built is destroyed and the open grave is
            // forgotten.
            if (card == null) { ClearCard(); shownGrave = null; }
            try
            {
                if (card != null) ShowCard(card);
                else if (mode == 1) RenderGraves();
                else if (mode == 2) RenderDecor();
                else RenderColumn();
            }
            catch (Exception ex)
            {
                Kit.Log.LogError("Drawing the Graveyard section failed: " + ex);
                // The failure line goes only into the overview's and church's list. The tables and
                // the card have no place in it.
                if (content != null && scrollRoot != null && card == null && (mode == 0 || mode == 3))
                    new GraveyardBoxes(content, parts, width).Line(Strings.Get("card_failed"), "small_font-regular_text_not_enough");
            }
            // Reinit runs after every draw, even one that threw, since parts were destroyed and
            // made either way.
            ctx.Reinit();
        }

        // The mode switch, wide enough for its longest name, and hidden under a grave's card.
        void PlaceModeSwitch(bool shown)
        {
            if (modeSwitch == null) return;
            modeSwitch.gameObject.SetActive(shown);
            if (!shown) return;
            var names = ModeNames();
            // The same choice handler as in Build, handed over again with the current names and
            // mode.
            Action<int> chosen = i => { mode = i; Diag.Log("Almanac graveyard: mode " + i); Render(); };
            Widgets.SetSwitch(modeSwitch, names, mode, chosen, true);
            HubWindowBuilder.Place((RectTransform)modeSwitch.transform, 0, 0, Mathf.Floor(width / 2), SwitchHeight);
            Widgets.StretchSwitch(modeSwitch, Mathf.Floor(width / 2));
            float needed = Widgets.SwitchNeededWidth(modeSwitch, names);
            // Then as wide as its names need, never under 180 and never over the area. Width 600:
            // a need of 150 gives 180, and a need of 700 gives 600.
            modeWidth = Mathf.Min(width, Mathf.Max(180, needed));
            HubWindowBuilder.Place((RectTransform)modeSwitch.transform, 0, 0, modeWidth, SwitchHeight);
            Widgets.StretchSwitch(modeSwitch, modeWidth);
        }

        // The counters beside the mode switch where they fit, otherwise on a line of their own under it.
        // Returns the top the list is set under.
        float PlaceCounters(Counters counters)
        {
            // Laid on the line under the switch first, only to measure what the counters need.
            counters.Layout(0, ButtonHeight, width);
            float needed = counters.NeededWidth();
            float nameRight = modeWidth + 8;
            // Beside the switch, 8 px right of it, when they fit. Width 600 and modeWidth 200 put
            // them at 208, and a need of 300 ends at 508, which fits. The list then starts at
            // ButtonHeight.
            if (needed > 0 && nameRight + needed <= width)
            {
                counters.Layout(nameRight, 0, width - nameRight);
                return ButtonHeight;
            }
            // Otherwise they stay under the switch, and the list starts 4 px below their height.
            // Nothing is added when they take no height.
            float h = counters.Layout(0, ButtonHeight, width);
            return ButtonHeight + (h > 0 ? h + 4 : 0);
        }

        void ClearColumn()
        {
            // Hidden before Destroy for the same reason as the card's parts: Destroy waits for the
            // end of the frame.
            foreach (var o in parts) if (o != null) { o.SetActive(false); UnityEngine.Object.Destroy(o); }
            parts.Clear();
            // The stops belonged to the destroyed column. MadeOf and RenderOverview add the new
            // ones.
            overviewStops.Clear();
        }

        // The overview's or the church's column.
        void RenderColumn()
        {
            if (content == null || scrollRoot == null) return;
            ClearColumn();
            prayersArea?.gameObject.SetActive(false);

            var boxes = new GraveyardBoxes(content, parts, width);
            if (mode == 3) RenderChurch(boxes);
            else RenderOverview(boxes);
            content.sizeDelta = new Vector2(0, boxes.Y + Gap);
            content.anchoredPosition = Vector2.zero;

            // Down off the mode switch is cleared, then the column's stops are chained below it in the order their boxes
            // are laid, then the church's prayers.
            var sw = NavOf(modeSwitch);
            // Cleared first, so the switch never keeps pointing into the column this draw
            // destroyed.
            sw?.SetCustomDirectionItem(GUIDirection.Down, null, false);
            var stops = new List<GamepadNavigationItem>(overviewStops);
            if (mode == 3 && prayers != null && prayersArea != null && prayersArea.gameObject.activeSelf)
            {
                var first = prayers.FirstHeadItem();
                if (first != null) { stops.Add(first); var row = prayers.FirstRowItem(); if (row != null) first.SetCustomDirectionItem(GUIDirection.Down, row, false); }
            }
            GraveyardBoxes.Chain(stops, sw);
        }

        // A zone's quality line: its icon and name, its value, and its best so far.
        void Header(GraveyardBoxes boxes, ZoneQuality q)
        {
            float y = boxes.Y;

            var headLabel = boxes.Keep(Widgets.Label(content, "GraveHead", "small_font_bold-sub_header_1", TextAlignmentOptions.MidlineLeft));
            string head = q.QualityName;
            headLabel.text = head;
            float hp = Mathf.Max(Lay.Pitch(headLabel), 18);
            // The header line is at least as tall as a button.
            float hh = Mathf.Max(ButtonHeight, hp);
            float left = 0;
            var icon = Names.Sprite(q.Icon);
            if (icon != null)
            {
                HubWindowBuilder.Place(boxes.Keep(Widgets.Icon(content, "GraveHeadIcon", icon, 24)).rectTransform, 0, Lay.Mid(y, hh, 24), 24, 24);
                left = 24 + 4;
            }
            else headLabel.text = UIExtensions.FontIcon(q.Icon) + " " + head;

            // An approximate quality reads as "about" its figure.
            float total = q.Total;
            string value = q.Approx ? GraveText.Format("about", Graveyard.Fmt(total)) : Graveyard.Fmt(total);
            var valueLabel = boxes.Keep(Widgets.Label(content, "GraveHeadValue", total < 0 ? "small_font-regular_text_not_enough" : "small_font_bold-sub_header_2", TextAlignmentOptions.MidlineLeft));
            valueLabel.text = value;

            // One line, the name shrunk to leave the value its room, measured as each label draws (GraveyardBoxes.Measure).
            float nameW = Mathf.Min(GraveyardBoxes.Measure(headLabel, headLabel.text), width - left - Gap - 60);
            float valueW = GraveyardBoxes.Measure(valueLabel, value);
            headLabel.overflowMode = TextOverflowModes.Ellipsis;
            Lay.LineBox(headLabel, left, Lay.Mid(y, hh, hp), nameW, hp);
            // The value starts 6 px after the name and is never narrower than 30 px.
            Lay.LineBox(valueLabel, left + nameW + 6, Lay.Mid(y, hh, hp), Mathf.Max(30, valueW), hp);
            boxes.Log(headLabel.text + " | " + value);
            boxes.Y = y + hh;

            // The best so far is shown only when it is zero or more.
            if (q.Best >= 0) boxes.Line(GraveText.Format("best", N(q.Best)), "small_font-regular_text_3");
            boxes.Y += Gap;
        }

        // Still to reach (Graveyard.Goals): what is reached, what is next, and the rest. Nothing where there are none.
        void Goals(GraveyardBoxes boxes, ZoneQuality q)
        {
            if (q.Goals.Count == 0) return;
            var rows = new List<BoxRow>();
            foreach (var l in q.Goals)
                rows.Add(new BoxRow { Label = l.Text, Style = l.Reached ? "tiny_font-regular_text_6" : l.Next ? "small_font_bold-sub_header_2" : "small_font-regular_text_1" });
            boxes.Box(GraveText.Get("t_goals"), rows, null);
        }

        // What made the quality, a row per part, the bonuses, and the total. Parts with a tip become gamepad stops
        // when asked for.
        void MadeOf(GraveyardBoxes boxes, ZoneQuality q, bool stops)
        {
            var rows = new List<BoxRow>();
            foreach (var p in q.Parts)
            {
                string amount = p.Unknown ? "?" : GraveyardBoxes.Signed(p.Value);
                rows.Add(new BoxRow { Label = p.Label, Count = "x" + N(p.Count), Value = amount,
                    Style = p.Dim ? "small_font-regular_text_3" : "small_font-regular_text_1",
                    ValueStyle = !p.Unknown && p.Value < 0 ? "small_font-regular_text_not_enough" : null, Tip = p.Tip, Focus = stops && p.Tip != null });
            }
            foreach (var b in q.BonusBuilt) rows.Add(new BoxRow { Label = b.Item2, Value = GraveyardBoxes.Signed(b.Item3), ValueStyle = b.Item3 < 0 ? "small_font-regular_text_not_enough" : null });
            if (q.OtherBonus != 0)
                rows.Add(new BoxRow { Label = GraveText.Get("p_bonus"), Value = GraveyardBoxes.Signed(q.OtherBonus), ValueStyle = q.OtherBonus < 0 ? "small_font-regular_text_not_enough" : null });
            string total = q.Approx ? GraveText.Format("about", Graveyard.Fmt(q.Total)) : Graveyard.Fmt(q.Total);
            var sum = new BoxRow { Label = GraveText.Get("total"), Value = total,
                Style = "small_font-regular_text_1", ValueStyle = q.Total < 0 ? "small_font-regular_text_not_enough" : null, Tip = () => GraveText.Get("tip_zone_total") };
            var boxListed = boxes.Box(GraveText.Get("t_made"), rows, sum);
            overviewStops.AddRange(boxListed);
        }

        // The overview's own column: the quality and what made it, then a line per attention item it found on the yard, each
        // one opening the graves table filtered to it.
        void RenderOverview(GraveyardBoxes boxes)
        {
            var q = snap.Yard;
            if (q == null) { boxes.Line(Strings.Get("card_failed"), "small_font-regular_text_not_enough"); return; }
            Header(boxes, q);
            Goals(boxes, q);
            MadeOf(boxes, q, true);
            var rows = new List<BoxRow>();
            foreach (var k in GraveyardSnapshot.AttentionKeys)
            {
                var n = snap.Count(k);
                if (n <= 0) continue;
                // A copy per pass, so each row opens its own key.
                var key = k;
                // The capped row's tip reads the over-limit total when it is shown, not when the
                // row is built.
                Func<string> attentionTip = k == "capped" ? () => GraveText.Format("c_over", N(snap.OverTotal()))
                    : k == "outside" ? (Func<string>)(() => GraveText.Get("tip_outside")) : null;
                rows.Add(new BoxRow { Label = GraveText.Format("a_" + k, N(n)),
                    Style = k == "below" || k == "outside" ? "small_font-regular_text_not_enough" : "small_font-regular_text_1",
                    Select = () => OpenGraves(key), Tip = attentionTip });
            }
            if (snap.Lowering > 0)
                rows.Add(new BoxRow { Label = GraveText.Format("a_lowering", N(snap.Lowering), Graveyard.Fmt(snap.LoweringSum)), Style = "small_font-regular_text_1" });
            var listed = boxes.Box(GraveText.Get("t_attention"), rows, null, GraveText.Get("a_none"));
            overviewStops.AddRange(listed);
        }

        // An attention row's own open: the graves mode, filtered to what was counted.
        void OpenGraves(string key)
        {
            mode = 1; gravesFilter = key;
            modeSwitch?.UpdateField(mode, false);
            Diag.Log("Almanac graveyard: attention " + key);
            Render();
            if (LazyInput.IsGamepadActive)
            {
                var sw = NavOf(modeSwitch);
                // After the jump the gamepad starts on the switch, above the filtered table.
                if (sw != null) ctx?.Nav.SetFocusedItem(sw);
            }
        }

        // The church's column: its quality, the parish's approval and parishioners, its goals and what made it, then the
        // prayers that could be said from what is in stock.
        void RenderChurch(GraveyardBoxes boxes)
        {
            if (!snap.ChurchVisited || snap.Church == null)
            {
                boxes.Line(GraveText.Get("ch_not_visited"), "small_font-regular_text_3", 0, -1, true);
                return;
            }
            var q = snap.Church;
            string parish = ParishTitle();
            var holds = new List<BoxRow>();
            holds.Add(new BoxRow { Label = UIExtensions.FontIcon("happiness") + " " + GraveText.Get("approval"),
                Value = numbers.Approval.HasValue ? N(numbers.Approval.Value) : "?", Style = "small_font-regular_text_1", ValueStyle = "small_font_bold-sub_header_2" });
            // The parishioners' row is shown only when the game's tip yields a label.
            if (parish.Length > 0)
                holds.Add(new BoxRow { Label = UIExtensions.FontIcon("happiness_cross") + " " + parish,
                    Value = numbers.Parishioners.HasValue ? N(numbers.Parishioners.Value) : "?", Style = "small_font-regular_text_1", ValueStyle = "small_font_bold-sub_header_2" });

            Header(boxes, q);
            boxes.Box(null, holds, null);
            string note = Names.L("tut_sermons_parishioners");
            if (note != null) { boxes.Y -= Gap; boxes.Line(note, "small_font-regular_text_3", 6, width - 2 * 6, true); boxes.Y += 6; }
            Goals(boxes, q);
            MadeOf(boxes, q, true);

            boxes.Title(GraveText.Get("t_prayers"));
            if (prayerRows.Count == 0 || prayers == null || prayersArea == null)
            {
                boxes.Line(GraveText.Get("pr_none"), "small_font-regular_text_3", 0, -1, true);
                return;
            }
            // Same sizing as the better table: 24 px head, 32 per prayer, 4 below. Five prayers
            // give 24 + 160 + 4 = 188.
            float prayerH = 24 + prayerRows.Count * 32 + 4;
            prayersArea.gameObject.SetActive(true);
            prayersArea.SetAsLastSibling();
            HubWindowBuilder.Place(prayersArea, 0, boxes.Y, width, prayerH);
            prayers.SetShown(true);
            var list = new List<WideTable.TableRow>();
            foreach (var p in prayerRows) list.Add(PrayerTableRow(p));
            prayers.SetRows(list);
            Inline(prayersArea);
            boxes.Y += prayerH + Gap;
        }

        // The parishioners' label: the game's prayer tip up to its first line break or sprite, or nothing where it has none.
        static string ParishTitle()
        {
            // Example: a tip of "Parishioners\nmore…" gives "Parishioners". A missing tip gives
            // "", and the parish row is then left out.
            string head = Names.L("tt_pray_3") ?? "";
            int cut = head.Length;
            foreach (var m in new[] { "\n", "<sprite" })
            {
                int i = head.IndexOf(m, StringComparison.Ordinal);
                if (i >= 0 && i < cut) cut = i;
            }
            return head.Substring(0, cut).Trim();
        }

        // A prayer's name, its start and difficulty, its chance and what it gives the yard. A chance the parishioners do
        // not reach sorts below every reached one.
        static List<WideTable.Column> PrayerColumns() => new List<WideTable.Column> {
            new WideTable.Column { Id = "prayer", Head = () => CardText.Get("col_item"), SortKey = r => SearchText.Plain(r.Cells[0]) },
            new WideTable.Column { Id = "start", Head = () => GraveText.Get("col_start"), Tip = () => GraveText.Get("tip_start"), Width = 64, Min = 44, Right = true, ShrinkOrder = 3,
                SortKey = r => (r.Data as PrayerRow)?.Min },
            new WideTable.Column { Id = "sure", Head = () => GraveText.Get("col_sure"), Tip = () => GraveText.Get("tip_sure"), Width = 64, Min = 44, Right = true, ShrinkOrder = 2,
                SortKey = r => (r.Data as PrayerRow)?.Difficulty },
            new WideTable.Column { Id = "chance", Head = () => Names.L("ui_success_chance") ?? GraveText.Get("col_chance"), Tip = () => GraveText.Get("tip_chance"), Width = 130, Min = 90, Right = true, ShrinkOrder = 0,
                SortKey = r => (r.Data as PrayerRow) is PrayerRow p && p.Chance.HasValue ? (p.Enough ? p.Chance : -1) : null },
            new WideTable.Column { Id = "bonus", Head = () => GraveText.Get("col_bonus"), Tip = () => GraveText.Get("tip_bonus"), Width = 112, Min = 60, Right = true, ShrinkOrder = 1,
                SortKey = r => (r.Data as PrayerRow)?.YardBonus }
        };

        static WideTable.TableRow PrayerTableRow(PrayerRow p)
        {
            // A chance the parishioners do not reach shows the game's "not enough" word in place
            // of a figure.
            string chance = !p.Chance.HasValue ? "?"
                : p.Enough ? N(p.Chance.Value) + "%" : GraveyardBoxes.Colored(Names.L("ui_not_enough_parishioners") ?? "-", "small_font-regular_text_not_enough");
            // A negative bonus is formatted from its absolute value with a "-" in front and
            // coloured. A missing bonus shows "-".
            string bonus = p.YardBonus.HasValue ? p.YardBonus.Value < 0 ? GraveyardBoxes.Colored("-" + Trading.FormatMoney(-p.YardBonus.Value, false, " ", null), "small_font-regular_text_not_enough") : Trading.FormatMoney(p.YardBonus.Value, true, " ", null) : "-";
            return new WideTable.TableRow { Target = Lookup.ForItem(p.ItemId), ItemId = p.ItemId, Data = p,
                Cells = new[] { Names.ItemLabel(p.ItemId) ?? p.ItemId, N(p.Min), N(p.Difficulty), chance, bonus } };
        }

        // The graves mode's table: name, area, body, decoration, quality, what holds it back, and what it could gain.
        List<WideTable.Column> GraveColumns() =>
            new List<WideTable.Column> {
                new WideTable.Column { Id = "grave", Head = () => Names.L("ui_grave") ?? GraveText.Get("grave"), SortKey = r => (r.Data as GraveInfo) is GraveInfo g ? (g.Area != null ? g.Area.Rank : 9999) * 10000 + g.Number : null },
                // Graves without an area sort last.
                new WideTable.Column { Id = "area", Head = () => GraveText.Get("col_area"), Width = 110, Min = 70, ShrinkOrder = 2,
                    SortKey = r => (r.Data as GraveInfo) is GraveInfo g ? (g.Area != null ? g.Area.Rank : 9999) : null },
                new WideTable.Column { Id = "body", Head = () => Names.L("ui_grave_corpse_widget_header") ?? GraveText.Get("col_body"), Tip = () => GraveText.Get("tip_body"), Width = 70, Min = 52, ShrinkOrder = 4,
                    SortKey = r => (r.Data as GraveInfo) is GraveInfo g && g.HasBody ? g.White - g.Red : null },
                new WideTable.Column { Id = "decor", Head = () => UIExtensions.FontIcon("wr"), Tip = () => GraveText.Get("tip_decor"), Width = 34, Min = 28, Right = true, ShrinkOrder = 5,
                    SortKey = r => (r.Data as GraveInfo) is GraveInfo g && g.State == GraveState.Grave ? g.Decor : null },
                new WideTable.Column { Id = "total", Head = () => UIExtensions.FontIcon("wskull"), Tip = () => GraveText.Get("tip_total"), Width = 40, Min = 32, Right = true, ShrinkOrder = 0,
                    SortKey = r => (r.Data as GraveInfo)?.Quality },
                new WideTable.Column { Id = "limit", Head = () => GraveText.Get("col_limit"), Tip = () => GraveText.Get("tip_limit"), Width = 110, Min = 70, ShrinkOrder = 3,
                    SortKey = r => SearchText.Plain(r.Cells[5]) },
                new WideTable.Column { Id = "better", Head = () => GraveText.Get("col_better"), Tip = () => GraveText.Get("tip_better"), Width = 60, Min = 40, Right = true, ShrinkOrder = 1,
                    SortKey = r => (r.Data as GraveInfo) is GraveInfo g ? Better(g).Item1 : null }
            };

        // One shorthand for the table's Area column and a grave card's subtitle line.
        static string AreaText(GraveInfo g) => g.Area?.Name ?? "-";

        // The grave's state word, which wins the limit summary and the card's state row.
        static string StateText(GraveInfo g)
        {
            switch (g.State)
            {
                case GraveState.Unburied: return GraveText.Get("st_unburied");
                case GraveState.Site: return GraveText.Get("st_site");
                case GraveState.Exhumed: return GraveText.Get("st_exhumed");
                case GraveState.Empty: return Names.L("grave_empty") ?? GraveText.Get("p_empty");
                case GraveState.Other: return GraveText.Get("st_other");
            }
            return null;
        }

        // What holds a grave's quality back.
        static string HeldBack(GraveInfo g)
        {
            if (StateText(g) is string state) return state;
            // Outside the zone it does not count at all.
            if (!g.Counted) return GraveText.Get("st_outside");
            // The white skulls' limit is reached once decoration less red skulls meets the white
            // count. Example: decor 5, red 1, white 4 gives 4 >= 4.
            if (g.Decor - g.Red >= g.White) return GraveText.Get("lim_white");
            if (g.TopId == null) return GraveText.Get("lim_no_top");
            if (g.FenceId == null) return GraveText.Get("lim_no_fence");
            // The lower of top and fence is what holds the grave back. A fence at least as good as
            // the top names the top.
            if (g.FenceQ >= g.TopQ) return GraveText.Format("lim_top", N(g.TopQ));
            return GraveText.Format("lim_fence", N(g.FenceQ));
        }

        // The most one known part (top or fence, the best of each kind by GraveDecor.KnownParts) would add to a filled
        // grave within its headroom, with the part and its kind.
        (int, DecorRow, DecorKind) Better(GraveInfo g)
        {
            // Zero for anything but a filled grave with headroom left. Otherwise the result
            // starts at zero, so a part that adds nothing or less never replaces it.
            if (g.State != GraveState.Grave || g.Headroom <= 0) return (0, null, default);
            var best = (0, (DecorRow)null, default(DecorKind));
            foreach (var k in new[] { DecorKind.Top, DecorKind.Fence })
            {
                var parts = GraveDecor.KnownParts(k, decorRows);
                if (parts.Count == 0) continue;

                int now = k == DecorKind.Top ? g.TopQ : g.FenceQ;
                // Only the first known part of each kind is tried, taken as the best of its kind.
                // Example: TopQ 3, best top worth 6, headroom 2 gives min(3, 2) = 2. A best part
                // below the current value gives a negative add, which never beats zero.
                int add = Math.Min(parts[0].Def.Value - now, g.Headroom);
                if (add > best.Item1) best = (add, parts[0], k);
            }
            return best;
        }

        // A grave's icon: its top's or fence's, else its building's (or another grave building's), cached by kind.
        UnityEngine.Sprite GraveIcon(GraveInfo g)
        {
            var sprite = Names.ItemIcon(g.TopId) ?? Names.ItemIcon(g.FenceId);
            if (sprite != null) return sprite;
            // Fallback icons are cached per WgoId, so the building scan runs once per kind until
            // Teardown clears the cache.
            if (!stateIcons.TryGetValue(g.WgoId, out var fallback))
            {
                fallback = null;
                // The grave's own building wins; another of the graves group stands in until it is found.
                foreach (var def in GameBalance.Me.buildingDefs)
                {
                    if (def == null || def.buildingMode == BuildingDef.BuildingMode.DisassemblyAndDestroy) continue;
                    // Only the grave's own building, or a building whose WGO is in the "graves"
                    // group, is looked at. Disassembly builds are skipped.
                    if (def.wgoId != g.WgoId && GameBalance.Me.GetDataOrNull<WGODef>(def.wgoId)?.wgoGroup != "graves") continue;

                    fallback = Names.BuildingIcon(def);
                    // The grave's own building ends the scan. Otherwise the last graves-group
                    // building found stands.
                    if (def.wgoId == g.WgoId) break;
                }
                fallback ??= Names.StandIn();
                stateIcons[g.WgoId] = fallback;
            }
            return fallback;
        }

        // One grave as a table row.
        WideTable.TableRow GraveRow(GraveInfo g)
        {
            // The skulls of a filled grave with a body in it.
            string body = g.State == GraveState.Grave && g.HasBody
                ? UIExtensions.FontIcon("skull") + N(g.White) + " " + UIExtensions.FontIcon("rskull") + N(g.Red) : "-";
            string total = Graveyard.Fmt(g.Quality);

            // Red below zero, pale where the white skulls' limit is reached.
            if (g.Quality < 0) total = GraveyardBoxes.Colored(total, "small_font-regular_text_not_enough");
            else if (g.State == GraveState.Grave && g.White > 0 && g.Decor - g.Red >= g.White)
                total = GraveyardBoxes.Colored(total, "tiny_font-regular_text_6");

            int reach = Better(g).Item1;

            return new WideTable.TableRow { Target = GraveTarget + g.UidText, Icon = GraveIcon(g), Data = g,
                Cells = new[] { g.Name, AreaText(g), body, g.State == GraveState.Grave ? N(g.Decor) : "-", total, HeldBack(g),
                    reach > 0 ? "+" + N(reach) : "-" } };
        }

        void RenderGraves()
        {
            if (graves == null || gravesArea == null || gravesCounters == null || gravesNone == null) return;
            // A filter with no graves left under it falls back to all graves.
            if (gravesFilter != null && snap.Count(gravesFilter) == 0) gravesFilter = null;

            var chips = new List<(string, string, Func<string>)>();
            foreach (var key in GraveyardSnapshot.AttentionKeys)
            {
                int n = snap.Count(key);
                if (n > 0) chips.Add((key, GraveText.Format("a_" + key, N(n)), key == "outside" ? (Func<string>)(() => GraveText.Get("tip_outside")) : null));
            }
            gravesCounters.Set(GraveText.Format("all_graves", N(snap.Graves.Count)), chips, gravesFilter,
                key => { gravesFilter = key; Render(); });
            // The counters hide when there are no graves at all.
            gravesCounters.SetShown(snap.Graves.Count > 0);
            float top = PlaceCounters(gravesCounters);

            // No graves read: the table gives way to a line saying so.
            if (snap.Graves.Count == 0) { graves.SetShown(false); ShowNone(gravesNone, GraveText.Get("g_none"), top); return; }
            gravesNone.gameObject.SetActive(false);
            graves.SetShown(true);
            // The table takes what is left of the area under the counters.
            HubWindowBuilder.Place(gravesArea, 0, top, width, Mathf.Max(0, height - top));
            var rows = new List<WideTable.TableRow>();
            foreach (var g in snap.Graves)
                if (gravesFilter == null || GraveyardSnapshot.Matches(g, gravesFilter)) rows.Add(GraveRow(g));
            graves.SetRows(rows);
            LinkTable(graves, gravesCounters);
        }

        // The switch's way down to a mode's counters and table head, and the head down into its first row.
        void LinkTable(WideTable table, Counters counters)
        {
            var tabs = NavOf(modeSwitch);
            // Found by name: Counters names its row after the name it was given in Build ("Graves"
            // or "Decor").
            var chips = CountersNav(counters == gravesCounters ? gravesView : decorView, counters == gravesCounters ? "Graves" : "Decor");
            var head = table.FirstHeadItem();
            var rows = new List<GamepadNavigationItem>();
            foreach (var c in new[] { chips, head }) if (c != null) rows.Add(c);
            GraveyardBoxes.Chain(rows, tabs);
            if (head != null) { var row = table.FirstRowItem(); if (row != null) head.SetCustomDirectionItem(GUIDirection.Down, row, false); }
        }

        // The counter row's walk item, or nothing where the row is hidden.
        static GamepadNavigationItem CountersNav(RectTransform parent, string name)
        {
            var t = parent != null ? parent.Find("Almanac_" + name + "Counts") : null;
            // A hidden counter row gives nothing, so the chain goes straight from the switch to
            // the head.
            if (t == null || !t.gameObject.activeSelf) return null;
            return t.GetComponent<GamepadNavigationItem>() ?? t.GetComponentInChildren<GamepadNavigationItem>();
        }

        // The decorations mode's table: name, kind, worth, where it is made and how many are at hand.
        List<WideTable.Column> DecorColumns() =>
            new List<WideTable.Column> {
                new WideTable.Column { Id = "name", Head = () => Names.L("ui_grave_decor_2") ?? GraveText.Get("m_decor"), SortKey = r => SearchText.Plain(r.Cells[0]) },
                new WideTable.Column { Id = "kind", Head = () => GraveText.Get("col_kind"), Width = 100, Min = 60, ShrinkOrder = 3,
                    SortKey = r => (r.Data as DecorRow) is DecorRow d ? (int)d.Def.Kind : null },
                new WideTable.Column { Id = "quality", Head = () => GraveText.Get("col_q"), Tip = () => GraveText.Get("tip_q"), Width = 60, Min = 44, Right = true, ShrinkOrder = 0,
                    SortKey = r => (r.Data as DecorRow)?.Def.Value },
                new WideTable.Column { Id = "made", Head = () => GraveText.Get("col_made"), Width = 130, Min = 70, ShrinkOrder = 2, SortKey = r => SearchText.Plain(r.Cells[3]) },
                new WideTable.Column { Id = "have", Head = () => GraveText.Get("col_have"), Tip = () => GraveText.Get("tip_have"), Width = 70, Min = 44, Right = true, ShrinkOrder = 1,
                    SortKey = r => (r.Data as DecorRow)?.Have }
            };

        string KindText(DecorKind k)
        {
            switch (k)
            {
                case DecorKind.Top: return GraveText.Get("r_top");
                case DecorKind.Fence: return GraveText.Get("r_fence");
                case DecorKind.Yard: return Names.AreaName(snap.YardZone) ?? GraveText.Get("k_yard");
                default: return Names.AreaName(snap.ChurchZone) ?? GraveText.Get("k_church");
            }
        }

        // The worth with its category's icon.
        string ValueText(DecorDef d) =>
            UIExtensions.FontIcon(d.Kind == DecorKind.Top || d.Kind == DecorKind.Fence ? "wr" : d.Kind == DecorKind.Yard ? snap.Yard?.Icon ?? "wskull" : snap.Church?.Icon ?? "cross")
            + "+" + N(d.Value);

        // The counter keys the decorations' chips filter by.
        static string DecorKey(DecorKind k) =>
            k == DecorKind.Top ? "tops" : k == DecorKind.Fence ? "fences" : k == DecorKind.Yard ? "yard" : ChurchTarget;

        // One decoration as a table row, with its building's icon where it has one.
        WideTable.TableRow DecorTableRow(DecorRow r) =>
            new WideTable.TableRow { Target = DecorTarget + r.Def.Key, ItemId = r.Def.ItemId,
                Icon = r.Def.Building != null ? Names.BuildingIcon(r.Def.Building) : null, Data = r,
                Cells = new[] { r.Name, KindText(r.Def.Kind), ValueText(r.Def), r.MadeAt, r.HaveText } };

        // The decorations, one kind at a time from the counters above them.
        void RenderDecor()
        {
            if (decor == null || decorArea == null || decorCounters == null || decorNone == null) return;

            // One counter per part kind the zone holds. An emptied filter falls back to everything.
            var chips = new List<(string, string, Func<string>)>();
            foreach (var k in new[] { DecorKind.Top, DecorKind.Fence, DecorKind.Yard, DecorKind.Church })
            {
                var mine = decorRows.FindAll(r => r.Def.Kind == k);
                if (mine.Count == 0) continue;

                string name = GraveText.Get(k == DecorKind.Top ? "k_tops" : k == DecorKind.Fence ? "k_fences" : k == DecorKind.Yard ? "k_yard" : "k_church");
                // Each chip shows its kind's count and the lowest and highest worth among its
                // parts.
                chips.Add((DecorKey(k), GraveText.Format("range", name, N(mine.Count), N(mine.Min(r => r.Def.Value)), N(mine.Max(r => r.Def.Value))), null));
            }
            // A filter whose kind has no chip this time falls back to everything.
            if (decorFilter != null && !chips.Exists(c => c.Item1 == decorFilter)) decorFilter = null;
            decorCounters.Set(GraveText.Format("d_all", N(decorRows.Count)), chips, decorFilter, key => { decorFilter = key; Render(); });
            decorCounters.SetShown(decorRows.Count > 0);
            float top = PlaceCounters(decorCounters);
            if (decorRows.Count == 0) { decor.SetShown(false); ShowNone(decorNone, GraveText.Get("d_none"), top); return; }
            decorNone.gameObject.SetActive(false);
            decor.SetShown(true);
            HubWindowBuilder.Place(decorArea, 0, top, width, Mathf.Max(0, height - top));

            var rows = new List<WideTable.TableRow>();
            foreach (var r in decorRows) if (decorFilter == null || DecorKey(r.Def.Kind) == decorFilter) rows.Add(DecorTableRow(r));
            decor.SetRows(rows);
            LinkTable(decor, decorCounters);
        }

        // A part's own recipe, on the Recipes page: its item's where it has one, the blueprint's where there is none.
        void PickDecor(WideTable.TableRow row)
        {
            if (!(row.Data is DecorRow r)) return;
            // With an item, its recipe opens, and it opens as an item when there is no recipe.
            // Without an item, the blueprint's entry opens.
            if (r.Def.ItemId != null) { OpenRecipe(Lookup.ForItem(r.Def.ItemId), r.Recipe == null); return; }
            if (r.Blueprint != null) OpenRecipe(Lookup.ForEntry(r.Blueprint.Key), false);
        }
        static void OpenRecipe(string target, bool asItem)
        {
            AlmanacPage.OpenCard(target, asItem);
            Diag.Log("Almanac graveyard: opened " + target + " in Recipes.");
        }

        // The page's own search: the four modes, each grave by its name, its area and its decorations, the decorations
        // by name and the church's parts by label. Reveal below is where a hit opens.
        public List<SearchHit> Find(string query, int max)
        {
            var hits = new List<SearchHit>();
            var model = Graveyard.Current;
            // The decoration rows are read once per showing of the page, not per keystroke.
            if (searchShowing != AlmanacPage.Showing || searchDecor == null)
            {
                var q = Stock.Take();
                searchDecor = GraveDecor.Rows(q, Graveyard.DeskOf(model.YardZone), Graveyard.DeskOf(model.ChurchZone));
                searchShowing = AlmanacPage.Showing;
            }
            var modes = ModeNames();
            // Every loop stops at max hits. The grave and decoration loops return at once when it
            // is reached.
            for (int i = 0; i < modes.Length && hits.Count < max; i++)
                if (SearchText.Matches(modes[i], query))
                    hits.Add(new SearchHit { SectionId = Id, Target = ModeTarget + N(i), Label = modes[i], Right = Title() });

            foreach (var g in model.Graves)
            {
                if (hits.Count >= max) return hits;
                if (!SearchText.Matches(g.Name, query) && !SearchText.Matches(g.Area?.Name, query)
                    && !SearchText.Matches(Names.ItemName(g.TopId), query) && !SearchText.Matches(Names.ItemName(g.FenceId), query)) continue;
                hits.Add(new SearchHit { SectionId = Id, Target = GraveTarget + g.UidText, Label = g.Name,
                    Right = AreaText(g), Icon = Names.ItemIcon(g.TopId) ?? Names.ItemIcon(g.FenceId) });
            }
            foreach (var r in searchDecor)
            {
                if (hits.Count >= max) return hits;
                if (!SearchText.Matches(r.Name, query)) continue;
                hits.Add(new SearchHit { SectionId = Id, Target = DecorTarget + r.Def.Key, Label = SearchText.Plain(r.Name),
                    Right = Names.L("ui_grave_decor_2") ?? GraveText.Get("m_decor"), Icon = r.Def.ItemId != null ? Names.ItemIcon(r.Def.ItemId) : r.Def.Building != null ? Names.BuildingIcon(r.Def.Building) : null });
            }

            // The church's parts by the label its column prints for them.
            if (model.ChurchVisited && model.Church != null)
                foreach (var p in model.Church.Parts)
                {
                    if (hits.Count >= max) break;
                    if (!SearchText.Matches(p.Label, query)) continue;
                    hits.Add(new SearchHit { SectionId = Id, Target = ChurchTarget,
                        Label = p.Label + " x" + N(p.Count), Right = Names.AreaName(model.ChurchZone) ?? GraveText.Get("m_church") });
                }
            return hits;
        }
        public void Reveal(SearchHit hit)
        {
            string target = hit.Target;
            if (target.StartsWith(GraveTarget, StringComparison.Ordinal))
            {
                // A search can open a grave before the section was ever shown, so an empty
                // snapshot is read first.
                if (snap.Graves.Count == 0) Refresh();
                OpenCard(target.Substring(GraveTarget.Length));
                return;
            }

            // Any other hit closes an open card.
            cardUid = null;
            if (target.StartsWith(DecorTarget, StringComparison.Ordinal))
            {
                // The filter is dropped so the chosen decoration's row is in the table.
                mode = 2; decorFilter = null;
                if (decor != null) decor.Selected = target;
            }
            else if (target == ChurchTarget) mode = 3;
            else if (target.StartsWith(ModeTarget, StringComparison.Ordinal)
                && int.TryParse(target.Substring(ModeTarget.Length), out int chosen) && chosen >= 0 && chosen <= 3)
                mode = chosen;

            modeSwitch?.UpdateField(mode, false);
            Render();
        }

        // The zone switch key jumps between the switch, a table's head and its first row; on a grave's card, from Back
        // into the better table, otherwise to Back.
        public bool Key(GameKey key)
        {
            if (ctx == null || key != GameKey.CraftWindowZoneSwitch) return false;

            var focused = ctx.Nav.FocusedItem;
            GamepadNavigationItem target = null;
            if (shownGrave != null)
            {
                // From Back, the key goes to the better table's first row, or its head without
                // rows. From anywhere else on the card it goes to Back.
                target = focused != null && focused == NavOf(backButton) && better?.Shown == true && betterArea != null && betterArea.gameObject.activeSelf ? better.FirstRowItem() ?? better.FirstHeadItem() : NavOf(backButton);
            }
            else if (mode == 1 && graves != null && graves.Shown)
                target = graves.InHead(focused) ? graves.FirstRowItem() : graves.FirstHeadItem();
            else if (mode == 2 && decor != null && decor.Shown)
                target = decor.InHead(focused) ? decor.FirstRowItem() : decor.FirstHeadItem();
            else if (mode == 3 && prayers != null && prayersArea != null && prayersArea.gameObject.activeSelf)
                target = prayers.InHead(focused) ? prayers.FirstRowItem() : prayers.FirstHeadItem();
            else if (mode == 0)
                target = focused == NavOf(modeSwitch) && overviewStops.Count > 0 ? overviewStops[0] : NavOf(modeSwitch);
            if (target != null) ctx.Nav.SetFocusedItem(target);
            // True even when nothing was focused, so the hub does not act on the key as well.
            return true;
        }

        // On a gamepad, Back from a grave's card returns to the table. False otherwise, so the hub handles it.
        public bool Back()
        {
            // With a mouse, the card's own Back button and mouse button 4 close it.
            if (shownGrave != null && LazyInput.IsGamepadActive) { BackToTable(); return true; }
            return false;
        }

        // The in-game key list's word for the switch key.
        public List<LazyGameKeyTip> Tips() => new List<LazyGameKeyTip> { new LazyGameKeyTip(GameKey.CraftWindowZoneSwitch, LLBase.L("tip_switch"), true, true, false) };

        static bool mouseBackFailed;

        // Mouse button 4 closes the grave card; a first failure to read it logs once and gives the key up.
        static bool MouseBack()
        {
            if (mouseBackFailed) return false;
            // Unity counts mouse buttons from 0, so 3 is button 4.
            try { return Input.GetMouseButtonDown(3); }
            catch (Exception ex) { mouseBackFailed = true; Kit.WarnOnce("Almanac.graveyard.mouseback", "Mouse button 4 can't be read; use the card's Back button. " + ex.Message); return false; }
        }

        public void Tick()
        {
            // With a card open, only the better table ticks and the graves table is left alone.
            if (shownGrave != null) { if (MouseBack()) BackToTable(); else better?.Tick(); return; }
            if (mode == 1) graves?.Tick();
            else if (mode == 2) decor?.Tick();
            else if (mode == 3) prayers?.Tick();
        }
        /// <summary>
        /// Hiding keeps everything, so showing again needs only a refresh.
        /// </summary>
        public void Hide() { }
        public void Teardown()
        {
            ClearColumn();
            ClearCard();
            graves?.Teardown();
            decor?.Teardown();
            prayers?.Teardown();
            better?.Teardown();
            graves = null;
            decor = null;
            prayers = null;
            better = null;
            gravesCounters = null;
            decorCounters = null;
            modeSwitch = null;
            content = null;
            scrollRoot = null;
            prayersArea = null;
            gravesView = null;
            gravesArea = null;
            gravesNone = null;
            decorView = null;
            decorArea = null;
            decorNone = null;
            cardView = null;
            cardContent = null;
            betterArea = null;
            backButton = null;
            shownGrave = null;
            ctx = null;
            // The search cache goes with the view, so the next search reads the decorations again.
            searchDecor = null;
            stateIcons.Clear();
        }

        // Forgets the open card and the list filters.
        internal static void ResetModel()
        {
            cardUid = null;
            gravesFilter = null;
            decorFilter = null;
        }
    }
}
