/*
 * Draws the almanac's orders section into a scroll list that is rebuilt from scratch on every
 * render. The section has two modes: a two-column board, with orders on the left and the traders'
 * gratitude on the right, and a list of traders; in the traders mode a chosen trader opens a card
 * with a part switch, two wide tables and scrolled parts. Render destroys everything listed in
 * `parts`, resets the cursor `y` to zero and then either lets RenderCard draw the card or lays the
 * list out by advancing `y`; the content height comes from the final `y`. The mode, the counter
 * filter and the open card are static fields, shared by every instance. Build must run before
 * Show, because it sets the context and the scroll content. Reveal and BackToList scroll to the
 * block tops recorded while drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Almanac.Data;

namespace Almanac.UI
{
    /// <summary>
    /// Sell orders: the order board with the traders' gratitude beside it, the traders list, and a card per
    /// trader (tiers, goods sold and bought, gratitude, orders).
    /// </summary>
    internal sealed class OrdersView : ISection, ISearchable
    {
        /// <summary>
        /// The least height a tier-table row starts from before its cells are measured.
        /// </summary>
        private const float LineHeight = 16f;
        /// <summary>
        /// Edge of an order's item cell and of the trader portraits; it is also the least height of
        /// an order block, and shorter text is centred against it.
        /// </summary>
        private const float CellSize = 42f;
        /// <summary>
        /// Gap between the two columns, also used as an indent inside the card and the tier table.
        /// </summary>
        private const float ColumnGap = 12f;
        /// <summary>
        /// Prefix of the search targets that open a trader card; RevealCard strips it to get the
        /// vendor id, while board and trader-block targets use "board:" and "trader:".
        /// </summary>
        private const string CardTarget = "card:";
        /// <summary>
        /// Padding constant for the card.
        /// </summary>
        private const float CardPad = 2f;
        /// <summary>
        /// Least height of the card's button row; ButtonRow takes the back button's own needed
        /// height when that is taller.
        /// </summary>
        private const float CardButtonHeight = 26f;
        /// <summary>
        /// Height of both the mode switch and the part switch.
        /// </summary>
        private const float CardSwitchHeight = 22f;
        private const float TierIcon = 26f;

        /// <summary>
        /// 0 is the board and 1 is the traders list. It is changed by the mode switch, by picking a
        /// count, by Reveal and by OpenCard.
        /// </summary>
        private static int mode;
        // Filters the board only; the counts still cover every order.
        private static string ordersFilter;
        /// <summary>
        /// Vendor id of the open card, null when no card is open. It is cleared by ResetModel,
        /// BackToList and RevealCard, and also by RenderCard when the trader's sheet cannot be
        /// read.
        /// </summary>
        private static string cardVendor;
        /// <summary>
        /// The part the user last chose; when the shown trader lacks it, RenderCard falls back to
        /// the first part.
        /// </summary>
        private static string cardPart;

        /// <summary>
        /// Set in Build and cleared in Teardown; Render does nothing while it is null.
        /// </summary>
        private PageContext ctx;
        /// <summary>
        /// Every GameObject drawn into the scroll content during the current render, in creation
        /// order. ShiftParts, RowClick and TiersPart address entries by index, so the order in
        /// which parts are added matters.
        /// </summary>
        private readonly List<GameObject> parts = new List<GameObject>();
        /// <summary>
        /// Top of each board slot and trader block, keyed by the same strings Find writes as hit
        /// targets, so Reveal and BackToList can scroll to them.
        /// </summary>
        private readonly Dictionary<string, float> blockTop = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// The scroll content that parts are drawn into, and the scroll view around it that
        /// SetCounters and HideCard re-place.
        /// </summary>
        private RectTransform content, scrollRect;
        private UISwitchButton modeSwitch;
        private Counters counters;
        /// <summary>
        /// `y` is the drawing cursor in content space and grows downward; each drawing helper
        /// places its widget at `y` and moves `y` below it.
        /// </summary>
        private float areaHeight, contentTop, width, y;
        /// <summary>
        /// The board and traders lists used by Find, reloaded only when AlmanacPage.Showing
        /// changes.
        /// </summary>
        private List<OrderInfo> searchBoard;
        private List<TraderInfo> searchTraders;
        /// <summary>
        /// Starts at -1 so the first search always loads the lists.
        /// </summary>
        private int searchShowing = -1;
        /// <summary>
        /// Stock snapshot taken in Show, used for "you have" counts and for what a trader can pay.
        /// </summary>
        private StockSnapshot stock = new StockSnapshot();
        // The navigation chains, filled while the board draws and linked at the end: the board column and the
        // gratitude column are separate chains.
        private List<GamepadNavigationItem> chain;
        private readonly List<GamepadNavigationItem> leftChain = new List<GamepadNavigationItem>(), rightChain = new List<GamepadNavigationItem>();
        // Each order row with its pin button, linked tighter than the rows.
        private readonly List<(GamepadNavigationItem left, GamepadNavigationItem icon)> sideButtons = new List<(GamepadNavigationItem, GamepadNavigationItem)>();

        // The trader card.
        private RectTransform sectionArea, cardHead, cardTableArea;
        /// <summary>
        /// Part switch in the card head; its labels are replaced on every card render in ButtonRow.
        /// </summary>
        private UISwitchButton partSwitch;
        private GameButton cardBack;
        private WideTable sellTable, buyTable;
        /// <summary>
        /// The part actually drawn, resolved in RenderCard from cardPart and the parts the trader
        /// has.
        /// </summary>
        private string shownPart;
        /// <summary>
        /// Cached card data, read again when the vendor or AlmanacPage.Showing changes.
        /// </summary>
        private TraderSheet sheet;
        private int sheetShowing = -1;
        /// <summary>
        /// Card widgets that live in the card head or the section area rather than in the scroll
        /// content, so Clear does not reach them.
        /// </summary>
        private readonly List<GameObject> cardParts = new List<GameObject>();
        /// <summary>
        /// Maps the part switch's indexes to part keys; CardParts rebuilds it on each card render
        /// and OnPart indexes into it.
        /// </summary>
        private readonly List<string> partKeys = new List<string>();
        /// <summary>
        /// Whether the part switch's labels fit its width after the fallback to short labels.
        /// </summary>
        private bool cardRowFits = true;
        // Trader rows by vendor id, to put the focus back when the card closes.
        private readonly Dictionary<string, GamepadNavigationItem> rowNav = new Dictionary<string, GamepadNavigationItem>(StringComparer.Ordinal);
        /// <summary>
        /// Trader list cache for FindTraders, keyed by AlmanacPage.Showing like the other search
        /// caches.
        /// </summary>
        private List<ListedTrader> searchListed;
        private int searchListedShowing = -1;

        public string Title() => Strings.Get("sec_orders");

        /// <summary>
        /// Creates the mode switch, the scroll list, the counters and the hidden card widgets, and
        /// records the sizes that later layout depends on.
        /// </summary>
        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            width = area.sizeDelta.x;
            // Choosing a mode stores it statically, redraws and reinitialises navigation so the
            // new widgets can be reached.
            modeSwitch = ctx.W.Switch(area, "OrdersMode", new[] { Strings.Get("board"), Strings.Get("traders") }, mode,
                i => { mode = i; Render(); ctx.Reinit(); }, true);
            // Space above the scroll list: 0 without a mode switch, 26 with one.
            float headTop = 0f;
            if (modeSwitch != null)
            {
                // The switch takes the left half of the width minus the gap; with a width of 600
                // that is floor(588 / 2) = 294.
                HubWindowBuilder.Place((RectTransform)modeSwitch.transform, 0f, 0f,
                    Mathf.Floor((width - ColumnGap) / 2f), CardSwitchHeight);
                // The switch's "Back" child is centred and made 48 narrower than the switch, which
                // leaves room for the arrows at each end.
                var sliding = modeSwitch.transform.Find("Back") as RectTransform;
                if (sliding != null)
                {
                    sliding.anchorMin = sliding.anchorMax = sliding.pivot = new Vector2(0.5f, 0.5f);
                    sliding.anchoredPosition = Vector2.zero;
                    sliding.sizeDelta = new Vector2(Mathf.Floor((width - ColumnGap) / 2f) - 48f, sliding.sizeDelta.y);
                }
                // The arrows sit symmetrically about the centre. On a 294 switch with a 20-wide
                // arrow, each is at ±(147 − 10) = ±137.
                foreach (var (child, sign) in new[] { ("ToLeft", -1f), ("ToRight", 1f) })
                {
                    var t = modeSwitch.transform.Find(child) as RectTransform;
                    if (t == null) continue;
                    t.anchorMin = t.anchorMax = t.pivot = new Vector2(0.5f, 0.5f);
                    t.anchoredPosition = new Vector2(sign * (Mathf.Floor((width - ColumnGap) / 2f) / 2f - t.sizeDelta.x / 2f), 0f);
                }
                headTop = 26f;
            }
            // The scroll list starts under the head area.
            content = HubWindowBuilder.ScrollList(area, "AlmanacOrders", headTop, 32f);
            // Two parents up from the content is the scroll view; its RectTransform is moved later
            // when the counters' height is known or the card opens.
            scrollRect = ((RectTransform)content.parent.parent);
            HubWindowBuilder.FollowFocus(scrollRect.GetComponent<ScrollRect>(), ctx.Nav);
            counters = new Counters(ctx, area, "Orders");
            // areaHeight must be set before BuildCard, which sizes the card's table area from it.
            areaHeight = area.sizeDelta.y;
            contentTop = headTop;
            BuildCard(area);
        }

        // The three counts over every order, visible or not. Ready wins over Open.
        private void SetCounters(List<OrderInfo> slots, List<TraderInfo> likes)
        {
            if (counters == null || content == null) return;
            // With the orders hidden, the strip is hidden and the scroll list keeps its place.
            if (!Data.Orders.Visible) { counters.SetShown(false); return; }
            counters.SetShown(true);
            int ready = 0, open = 0, left = 0;
            // Empty slots are skipped. A ready order is counted as ready only, and IsOpen excludes
            // ready orders anyway.
            foreach (var o in slots) if (o != null) { if (o.Ready) ready++; else if (IsOpen(o)) open++; }
            // A trader whose LikesLeft is null adds nothing to the likes count.
            foreach (var t in likes) left += t.LikesLeft ?? 0;
            // The keys "ready", "open" and "likes" are the values PassesFilter and BoardParts
            // test; only the likes count carries a tooltip.
            counters.Set(CardText.Get("c_all"), new List<(string, string, Func<string>)>
            {
                ("ready", CardText.Format("c_ready", ready), null),
                ("open", CardText.Format("c_open", open), null),
                ("likes", CardText.Format("c_likes", left), () => LLBase.L("tt_trade_hap_likes")),
            }, ordersFilter, key =>
            {
                // Picking a count stores it as the filter. Any non-null key also moves to the
                // board, the only view the filter acts on.
                ordersFilter = key;
                if (key != null && mode != 0)
                {
                    mode = 0;
                    if (modeSwitch != null) modeSwitch.UpdateField(0);
                }
                Render();
                ctx?.Reinit();
            });
            // The strip sits right of the switch when there is one.
            float x = modeSwitch != null ? Mathf.Floor((width - ColumnGap) / 2f) + ColumnGap : 0f;
            var stripHeight = counters.Layout(x, 0, width - x);
            // The scroll list starts under the taller of the switch head and the strip plus 4;
            // with headTop 26 and a 40-high strip, it starts at 44.
            float top = Mathf.Max(contentTop, stripHeight > 0 ? stripHeight + 4f : 0f);
            if (scrollRect != null) HubWindowBuilder.Place(scrollRect, 0f, top, width, areaHeight - top);
        }

        // Not ready, not locked, not done this week and not done for good.
        private static bool IsOpen(OrderInfo o) =>
            !o.Ready && !o.TierLocked && !o.DoneThisWeek && (!o.DoneOnce || o.Renewable);

        // True when the slot fits the chosen count.
        private static bool PassesFilter(OrderInfo o) => ordersFilter switch
        {
            "ready" => o != null && o.Ready,
            "open" => o != null && IsOpen(o),
            _ => true,
        };

        public void Show()
        {
            // A fresh stock snapshot on each showing, so the have counts and trader worth match
            // the current stores.
            stock = Data.Stock.Take();
            Render();
        }

        private void Clear()
        {
            // Each part is deactivated before Destroy, because Unity destroys objects only at the
            // end of the frame; without this the old widgets would stay visible beside the new
            // ones.
            foreach (var go in parts)
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
            parts.Clear();
        }

        // One text line at the cursor; a wrapping line is measured with its preferred height.
        private TMP_Text Line(string text, string style, float x, float w, bool wrap = false,
            TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var label = Widgets.Label(content, "OrderLine", style, wrap ? TextAlignmentOptions.TopLeft : align);
            parts.Add(label.gameObject);
            label.text = text;
            float pitch = Lay.Pitch(label);
            if (!wrap) { Lay.LineBox(label, x, y, w, pitch); y += pitch; return label; }
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            float box = Lay.LineOf(label);
            try { box = Mathf.Max(box, Mathf.Ceil(label.GetPreferredValues(text, w, 0).y)); } catch { }
            float at = Lay.WrapTop(label, y, pitch);
            HubWindowBuilder.Place(label.rectTransform, x, at, w, box);
            // The cursor moves to y + box + (pitch − one line), so a wrapped text that fits on one
            // line advances exactly one pitch, like an unwrapped line.
            y = at + box + (pitch - Lay.LineOf(label) - (at - y));
            return label;
        }

        // Moves the parts from the given index down by dy.
        private void ShiftParts(int first, float dy)
        {
            // Cursor y grows downward while anchoredPosition.y grows upward, so subtracting dy
            // moves the parts down. Parts without a RectTransform are left in place.
            for (int i = first; i < parts.Count; i++)
                if (parts[i] != null && parts[i].transform is RectTransform r)
                    r.anchoredPosition = new Vector2(r.anchoredPosition.x, r.anchoredPosition.y - dy);
        }

        /// <summary>
        /// Rebuilds the section: the card if one is shown, otherwise the counters and then the
        /// board, the traders list or the hidden-orders note. keepScroll keeps the scroll offset
        /// within the new height.
        /// </summary>
        private void Render(bool keepScroll = false)
        {
            if (content == null || ctx == null) return;
            // The scroll offset is read before the parts are cleared, because keepScroll restores
            // it afterwards.
            var kept = content.anchoredPosition;
            Clear();
            blockTop.Clear();
            y = 0;
            // When RenderCard draws a card it also sizes the content, and the list is not drawn.
            if (RenderCard(kept, keepScroll)) return;
            // The counters have their own try block, so a failure there is warned once and the
            // list still draws.
            try
            {
                var slots = Data.Orders.Visible ? Data.Orders.Board() : new List<OrderInfo>();
                var liked = Data.Orders.Visible ? Data.Orders.Likes() : new List<TraderInfo>();
                SetCounters(slots, liked);
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.orders.counters", "The order counters failed: " + e.Message); }
            try
            {
                // Inside the try, any exception while drawing is logged in full and leaves a
                // single failure line in place of the list.
                if (!Data.Orders.Visible) Line(Strings.Get("orders_hidden"), "small_font-regular_text_3", 0, width, true);
                else if (mode == 0) Board();
                else Traders();
            }
            catch (Exception e)
            {
                Kit.Log.LogError("Drawing the orders failed: " + e);
                Line(Strings.Get("card_failed"), "small_font-regular_text_not_enough", 0, width);
            }
            // The content is 4 taller than the final cursor.
            content.sizeDelta = new Vector2(0f, y + 4f);
            content.anchoredPosition = Vector2.zero;
            // The kept offset is clamped to the new range: kept 500, content 600 and viewport 400
            // give 200.
            if (keepScroll && content.parent is RectTransform rt)
                content.anchoredPosition = new Vector2(0f, Mathf.Clamp(kept.y, 0f, Mathf.Max(0f, content.sizeDelta.y - rt.rect.height)));
        }

        /// <summary>
        /// While chain is null (card drawing, traders list), pad stops are made but not linked into
        /// a column chain.
        /// </summary>
        private void AddChain(GamepadNavigationItem row) => chain?.Add(row);

        /// <summary>
        /// Links the two column chains after the board is drawn, then ties each pin button sideways
        /// to its row's neighbours.
        /// </summary>
        private void LinkChains()
        {
            GraveyardBoxes.Chain(leftChain);
            GraveyardBoxes.Chain(rightChain);
            // Each chain's last item points right to itself.
            foreach (var c in new[] { leftChain, rightChain })
                if (c.Count > 0) c[c.Count - 1].SetCustomDirectionItem(GUIDirection.Right, c[c.Count - 1]);
            // Each pin button's left and right lead to the previous and next row in the left
            // chain; at either end they lead back to its own row. Rows not found in the left chain
            // are skipped.
            foreach (var (rowNav, icon) in sideButtons)
            {
                int i = leftChain.IndexOf(rowNav);
                if (i < 0) continue;
                icon.SetCustomDirectionItem(GUIDirection.Left, i > 0 ? leftChain[i - 1] : rowNav);
                icon.SetCustomDirectionItem(GUIDirection.Right, i < leftChain.Count - 1 ? leftChain[i + 1] : rowNav);
            }
        }

        /// <summary>
        /// The chains and side buttons are emptied before drawing because the board rebuilds all of
        /// them.
        /// </summary>
        private void Board()
        {
            leftChain.Clear(); rightChain.Clear(); sideButtons.Clear();
            chain = leftChain;
            // finally resets chain to null and still links whatever was collected, even when
            // drawing throws partway.
            try { BoardParts(); } finally { chain = null; LinkChains(); }
        }

        /// <summary>
        /// Left column: the filtered slots, then footer lines for board state, money, and gratitude
        /// overflow. The right column is drawn from the top again, so the cursor is reset between
        /// the two columns.
        /// </summary>
        private void BoardParts()
        {
            // With a width of 600 the columns are 294 wide and the right column starts at x = 306.
            float col = Mathf.Floor((width - ColumnGap) / 2f);
            float rightW = width - col - ColumnGap, rx = col + ColumnGap;
            var board = Data.Orders.Board();
            foreach (var o in board)
            {
                // The row top is taken before the filter test; a filtered slot just continues
                // without drawing.
                float rowTop = y;
                if (!PassesFilter(o)) continue;
                // A null entry is an empty slot. It shows the data's own text, or a fallback when
                // that is empty, and takes at least CellSize of height.
                if (o == null)
                {
                    string empty = Data.Orders.EmptySlotText();
                    Line(empty.Length > 0 ? empty : Strings.Get("slot_empty"), "small_font-regular_text_3", 0, col, wrap: true);
                    y = Mathf.Max(y, rowTop + CellSize) + 8f;
                    continue;
                }
                // The key uses the invariant culture so it matches the target Find builds for the
                // same slot.
                blockTop["board:" + o.Slot.ToString(CultureInfo.InvariantCulture)] = rowTop;
                OrderBlock(o, 0, col);
                y += 8f;
            }
            // Where the orders end, kept so the final height can cover whichever column is longer.
            float leftBottom = y;
            y += 2f;
            // The board-open text is styled as a warning while the board is not open.
            Line(Data.Orders.BoardOpenText(), Data.Orders.BoardOpen ? "small_font-regular_text_3" : "small_font-regular_text_not_enough", 0, col, wrap: true);
            int money = Data.Orders.MoneyAtBoard();
            if (money > 0) Line(Strings.Format("money_board", Data.Orders.MoneyText(money)), "small_font-regular_text_1", 0, col, wrap: true);
            // room is the free gratitude space; int.MaxValue is taken as no limit and skips the
            // warning below.
            int room = Data.Orders.FreeGratitudeRoom(), needed = 0;
            // needed adds up the gratitude of the ready orders only; with needed 30 and room 20,
            // the warning reports 10.
            foreach (var o in board) if (o != null && o.Ready && o.Gratitude > 0) needed += o.Gratitude;
            if (room != int.MaxValue && needed > room) Line(Strings.Format("overflow", needed - room), "small_font-regular_text_not_enough", 0, col, wrap: true);

            // Footer bottom; the right column restarts at the top, so y is saved here first.
            float footBottom = y;
            y = 0;
            var liked = Data.Orders.Likes();
            if (liked.Count > 0)
            {
                // Gratitude stops go into the right chain.
                chain = rightChain;
                Line(Strings.Get("likes"), "small_font_bold-sub_header_1", rx, rightW);
                Line(CardText.Get("g_explain"), "small_font-regular_text_3", rx, rightW, wrap: true);
                y += 4;
                foreach (var t in liked)
                {
                    // Under the likes filter, a trader is hidden unless he has likes left; a null
                    // LikesLeft fails the lifted comparison and is hidden too.
                    if (ordersFilter == "likes" && !(t.LikesLeft > 0)) continue;
                    TraderGratitude(t, rx, rightW);
                }
            }
            // The taller of both columns.
            y = Mathf.Max(footBottom, y, leftBottom);
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped, after the happiness glyph: 2.5 gives
        /// "2.5", 3 gives "3" and 1.234 gives "1.23".
        /// </summary>
        private static string Gratitude(float value) =>
            UIExtensions.FontIcon("happiness") + value.ToString("0.##", CultureInfo.CurrentCulture);

        // A trader's gratitude: a header line (name; what is left this week) and the things he likes, each with
        // what you have, the count an order wants and the gratitude that earns.
        private void TraderGratitude(TraderInfo t, float x, float w)
        {
            // head is the top of the header; the header is at least 24 high, the portrait's size.
            float head = y;
            if (t.Portrait != null)
            {
                // The portrait is 24 square and sits 4 left of x; the name starts at x + 22,
                // overlapping it slightly.
                var image = Widgets.Icon(content, "Portrait", t.Portrait, 24f);
                Widgets.Outline(image, Widgets.GameOutline);
                parts.Add(image.gameObject);
                HubWindowBuilder.Place(image.rectTransform, x - 4f, head, 24f, 24f);
                Widgets.Face(image);
            }
            var name = Widgets.Label(content, "OrderLine", "small_font-regular_text_1",
                TextAlignmentOptions.MidlineLeft);
            parts.Add(name.gameObject);
            name.text = t.Name;
            // The remainder text is empty when LikesLeft is null, so it takes no width.
            string leftText = t.LikesLeft.HasValue ? CardText.Format("g_left_week", Gratitude(t.LikesLeft.Value)) : "";
            float nameW = Measure(name, t.Name), leftW = Measure(name, leftText);
            float namePitch = Lay.Pitch(name);
            float headH = Mathf.Max(24f, namePitch);
            float textX = x + 22f;
            // The week's remainder beside the name where the width holds, below it otherwise.
            bool beside = textX - x + nameW + 8f + leftW <= w;
            // The remainder is bright while likes are left and dimmed at zero or null.
            var days = Widgets.Label(content, "OrderLine", t.LikesLeft > 0 ? "small_font-regular_text_1" : "small_font-regular_text_3",
                beside ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft);
            parts.Add(days.gameObject);
            days.text = leftText;
            HoverTip.Attach(days, () => LLBase.L("tt_trade_hap_likes"));
            if (beside)
            {
                // The name's box ends 8 before the remainder so the two never overlap.
                Lay.LineBox(name, textX, Lay.Mid(head, headH, namePitch), w - 22f - leftW - 8f, namePitch);
                Lay.LineBox(days, x + w - leftW, Lay.Mid(head, headH, namePitch), leftW, namePitch);
                y = head + headH;
            }
            else
            {
                // Stacked below, the name takes the full text width and is cut with an ellipsis.
                name.overflowMode = TextOverflowModes.Ellipsis;
                Lay.LineBox(name, textX, Lay.Mid(head, headH, namePitch), w - 22f, namePitch);
                y = head + headH;
                float dayPitch = Lay.Pitch(days);
                Lay.LineBox(days, textX, y, w - 22f, dayPitch);
                y += dayPitch;
            }
            if (Widgets.PadStops)
            {
                // The pad stop covers the whole header, including a stacked remainder line.
                AddChain(Widgets.RowStop(content, "Trader", x - 4f, head, w + 4f, y - head, () => LLBase.L("tt_trade_hap_likes"), null, null, name.transform, out var traderStop));
                parts.Add(traderStop);
            }
            // No likes left: nothing under his name.
            if (!(t.LikesLeft > 0) || t.Liked.Count == 0) { y += 6f; return; }
            // The table is indented 18 from the header.
            float bx = x + 18f, bw = w - 18f;
            var rows = new List<(string id, string have, string each, string got, float per, bool done)>();
            float owed = 0;
            // Each liked good gives one row tuple; a need of zero or less makes the row a done row
            // with no count or gratitude.
            foreach (var (id, need, _, per) in t.Liked)
            {
                // have adds the stock snapshot to what Data.Alchemy.Elsewhere reports for the same
                // snapshot.
                int have = stock.Have(id) + Data.Alchemy.Elsewhere(stock, id);
                // Each row's gratitude is capped at the week's remainder: need 5 at 2 each with 6
                // left gives min(10, 6) = 6.
                float gratitude = Mathf.Min(need * per, t.LikesLeft.Value);
                rows.Add((id, have > 0 ? have.ToString(CultureInfo.CurrentCulture) : "",
                    need > 0 ? need.ToString(CultureInfo.CurrentCulture) : "", need > 0 ? "+" + Gratitude(gratitude) : "", per,
                    need <= 0));
                // owed sums the capped row values, so it can exceed the remainder; the total line
                // handles that case.
                if (need > 0) owed += gratitude;
            }
            string state = OrdersText.Get("ord_done_week");

            string[] heads = { CardText.Get("col_item"), CardText.Get("col_you_have"), CardText.Get("col_counts"), CardText.Get("col_gratitude") };
            var widths = new float[4];
            // Columns 1 to 3 take their widest cell. A header up to 70 wide also counts; a wider
            // one wraps and the column takes the cells' width but at least 44, so header 90 over
            // cells 30 gives 44.
            for (int c = 1; c < 4; c++)
            {
                float weight = 0;
                foreach (var r in rows) weight = Mathf.Max(weight, Measure(name, c == 2 ? r.each : c == 1 ? r.have : r.got));
                float wHead = Measure(name, heads[c]);
                widths[c] = Mathf.Max(weight, wHead <= 70f ? wHead : Mathf.Max(44f, weight));
            }
            // The done state spans the count and gratitude columns.
            float stateW = Measure(name, state);
            // When the done text is wider than both columns and their gap, the gratitude column
            // grows by the difference: columns 30 and 40 with text 100 give 100 − 78 = 22 more.
            if (stateW > widths[2] + 8f + widths[3]) widths[3] += stateW - (widths[2] + 8f + widths[3]);
            // Edges are laid from the box's right side leftwards with 8 between columns; the item
            // column gets what is left, never less than 20.
            var edge = new float[4];
            edge[3] = bx + bw - 6f - widths[3];
            edge[2] = edge[3] - 8f - widths[2];
            edge[1] = edge[2] - 8f - widths[1];
            edge[0] = bx + 6f;
            widths[0] = Mathf.Max(20f, edge[1] - 8f - edge[0]);
            // The box panel is created before the table so it sits behind it; it is sized once the
            // table's height is known.
            var surface = Widgets.Panel(content, "CardBox", Card.BoxColor, false);
            parts.Add(surface.gameObject);
            float surfaceTop = y;
            y += 2f;
            string[] tips =
            {
                "",
                CardText.Get("tip_have"),
                CardText.Get("tip_counts"),
                CardText.Get("tip_gratitude"),
            };
            // headMax is the tallest header after wrapping at its column width, so every header
            // shares one height and one bottom line.
            float headMax = 0;
            var headCells = new List<TMP_Text>();
            for (int c = 0; c < 4; c++)
            {
                var h = Widgets.Label(content, "GratHead", "small_font-regular_text_3",
                    c == 0 ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.BottomRight);
                parts.Add(h.gameObject);
                h.text = heads[c];
                h.textWrappingMode = TextWrappingModes.Normal;
                h.overflowMode = TextOverflowModes.Overflow;
                headMax = Mathf.Max(headMax, Mathf.Max(Lay.LineOf(h), Mathf.Ceil(h.GetPreferredValues(heads[c], widths[c], 0).y)));
                headCells.Add(h);
                // The item column has an empty tip and gets no hover.
                if (tips[c].Length > 0)
                {
                    var tip = tips[c];
                    HoverTip.Attach(h, () => tip);
                }
            }
            if (Widgets.PadStops)
            {
                // The header's pad tip combines the three tipped columns into one text, separated
                // by blank lines.
                string headTip = string.Join("\n\n", new[] { 1, 2, 3 }.Select(i => SearchText.Plain(heads[i]) + ": " + tips[i]));
                AddChain(Widgets.RowStop(content, "GratHead", bx, y, bw, headMax + 2f, () => headTip, null, null, headCells[0].transform, out var headStop));
                parts.Add(headStop);
            }
            // Headers are placed only after headMax is known, so they all sit on the same bottom
            // line.
            for (int c = 0; c < 4; c++)
                HubWindowBuilder.Place(headCells[c].rectTransform, edge[c], y, widths[c], headMax);
            y += headMax + 4f;
            for (int r = 0; r < rows.Count; r++)
            {
                var (id, have, each, got, per, done) = rows[r];
                var text = done ? "small_font-regular_text_3" : "small_font-regular_text_1";
                float rowTop = y;
                var label = Widgets.Label(content, "OrderLine", text, TextAlignmentOptions.MidlineLeft);
                float pitch = Lay.Pitch(label);
                float row = Mathf.Max(22f, pitch);
                // Odd rows get a band. It takes the label's sibling index, which moves the label
                // after it, so the band draws behind the row's text and icon.
                if (r % 2 == 1)
                {
                    var band = Widgets.Panel(content, "Zebra", Card.ZebraColor, false);
                    parts.Add(band.gameObject);
                    HubWindowBuilder.Place(band.rectTransform, bx, rowTop, bw, row);
                    band.transform.SetSiblingIndex(label.transform.GetSiblingIndex());
                }
                parts.Add(label.gameObject);
                // The icon is 20 square and vertically centred in the row; the name starts 24 to
                // its right.
                var icon = Widgets.ItemIcon(content, "LikedIcon", Data.Names.ItemIconOrStandIn(id), 20f);
                Widgets.Outline(icon, Widgets.GameOutline);
                parts.Add(icon.gameObject);
                HubWindowBuilder.Place(icon.rectTransform, edge[0], Lay.Mid(rowTop, row, 20f), 20f, 20f);
                if (Widgets.PadStops)
                {
                    // A row's pad stop opens the good's entry; its tip is the done text or the
                    // gratitude per piece.
                    AddChain(Widgets.RowStop(content, "Liked", bx, rowTop, bw, row,
                        () => done ? OrdersText.Get("ord_done_week") : CardText.Format("tip_per_piece", Gratitude(per)),
                        () => AlmanacPage.OpenItem(id), null, label.transform, out var likedStop));
                    parts.Add(likedStop);
                }
                // Item ids without a label are shown as the raw id.
                label.text = Data.Names.ItemLabel(id) ?? id;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                Lay.LineBox(label, edge[0] + 20f + 4f, Lay.Mid(rowTop, row, pitch), Mathf.Max(20f, widths[0] - 20f - 4f), pitch);
                if (have.Length > 0) Cell(have, "small_font-regular_text_3", edge[1], widths[1], rowTop, row, null);
                // A done row shows its state across both the count and the gratitude column, from
                // edge[2] to the box's right column end.
                if (done) Cell(state, "small_font-regular_text_3", edge[2], edge[3] + widths[3] - edge[2], rowTop, row, null);
                else
                {
                    Cell(each, text, edge[2], widths[2], rowTop, row, null);
                    Cell(got, text, edge[3], widths[3], rowTop, row, () => CardText.Format("tip_per_piece", Gratitude(per)));
                }
                y = rowTop + row;
            }
            // The total appears only when some row owes gratitude; it sits under a thin rule.
            if (owed > 0)
            {
                var rule = Widgets.Panel(content, "TableRule", new Color(0.59f, 0.55f, 0.53f, 0.6f), false);
                parts.Add(rule.gameObject);
                HubWindowBuilder.Place(rule.rectTransform, bx + 6f, y + 1f, bw - ColumnGap, 1f);
                y += 7f;
                float cap = t.LikesLeft.Value;
                var sum = Widgets.Label(content, "OrderLine", "small_font-regular_text_1",
                    TextAlignmentOptions.TopRight);
                parts.Add(sum.gameObject);
                // When the sum is above the cap by more than 0.001, both figures are shown: owed 8
                // against a cap of 6 shows 8 and 6.
                sum.text = owed > cap + 0.001f ? OrdersText.Format("grat_total_cap", Gratitude(owed), Gratitude(cap))
                    : OrdersText.Format("grat_total", Gratitude(owed));
                sum.textWrappingMode = TextWrappingModes.Normal;
                sum.overflowMode = TextOverflowModes.Overflow;
                float sumW = bw - ColumnGap, pitch = Lay.Pitch(sum);
                // The total wraps within the table width, with a box of at least one pitch.
                float box = Mathf.Max(pitch, Mathf.Ceil(sum.GetPreferredValues(sum.text, sumW, 0).y));
                HubWindowBuilder.Place(sum.rectTransform, bx + 6f, Lay.WrapTop(sum, y, pitch), sumW, box);
                HoverTip.Attach(sum, () => LLBase.L("tt_trade_hap_likes"));
                if (Widgets.PadStops)
                {
                    AddChain(Widgets.RowStop(content, "GratTotal", bx, y, bw, box, () => LLBase.L("tt_trade_hap_likes"), null, null, sum.transform, out var sumStop));
                    parts.Add(sumStop);
                }
                y += box + 2f;
            }
            y += 2f;
            // The box is sized to cover the table, from its top to the current cursor.
            HubWindowBuilder.Place(surface.rectTransform, bx, surfaceTop, bw, y - surfaceTop);
            // Made before the table, the box is drawn behind all of it.
            y += 8f;
        }

        // One right-aligned cell, vertically centred in its row.
        private void Cell(string text, string style, float x, float w, float rowTop, float row, Func<string> tip)
        {
            var c = Widgets.Label(content, "OrderLine", style, TextAlignmentOptions.MidlineRight);
            parts.Add(c.gameObject);
            c.text = text;
            float pitch = Lay.Pitch(c);
            Lay.LineBox(c, x, Lay.Mid(rowTop, row, pitch), w, pitch);
            if (tip != null) HoverTip.Attach(c, tip);
        }

        // A text's rendered width where the label is live, else a fixed estimate.
        private static float Measure(TMP_Text label, string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            try { return label.gameObject.activeInHierarchy ? Mathf.Ceil(label.GetPreferredValues(text).x) + 2f : 40f; }
            catch { return 40f; }
        }

        /// <summary>
        /// One order: item cell at the left, optional pin button at the right, text lines between
        /// them, all at least CellSize high, with one pad stop over the whole block.
        /// </summary>
        private void OrderBlock(OrderInfo o, float x, float w, bool showVendor = true)
        {
            float top = y;
            // spent means done for good; faded covers every case where the order cannot be worked
            // on now.
            bool spent = o.DoneOnce && !o.Renewable;
            bool faded = o.TierLocked || o.DoneThisWeek || spent;
            // The item cell is drawn only for items that Data.Names knows; otherwise the text
            // starts at the same indent without a cell.
            UIItemCell cell = Data.Names.Item(o.ItemId) != null ? ctx.W.Cell(content, "Order") : null;
            if (cell != null)
            {
                parts.Add(cell.gameObject);
                cell.Draw(new Item(o.ItemId, o.Need), true, o.Have, false, 1, false, 0, !o.Ready && !faded, false, false, ItemRelatedWidgetState.Default, false);
                HubWindowBuilder.Place((RectTransform)cell.transform, x, y, CellSize, CellSize);
                if (Widgets.PadStops) Widgets.NoStop(cell);
                // Faded orders are drawn at 45% opacity.
                if (faded) cell.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            }
            // The text starts 6 right of the cell.
            float tx = x + CellSize + 6f, tw = w - CellSize - 6f;
            // An order with a recipe gets its pin button at the row's right; the text lines yield the space.
            var pin = !faded && !o.Ready ? PinButton(o) : null;
            if (pin != null)
            {
                // The pin is between 60 wide and half the text width; with text width 246 it can
                // be up to 123. It is centred on the cell's height, and the text loses its width
                // plus 6.
                float ph = pin.NeededHeight(CardSwitchHeight), pw = pin.NeededWidth(60f, Mathf.Floor(tw / 2f), 20f);
                HubWindowBuilder.Place(pin.Rect, x + w - pw, Lay.Mid(top, CellSize, ph), pw, ph);
                tw -= pw + 6f;
            }
            // Index of the first text line, so only the text gets recentred and the cell and pin
            // stay put.
            int lineStart = parts.Count;
            if (showVendor)
                Line(o.VendorName, faded ? "small_font-regular_text_3" : "small_font_bold-sub_header_2", tx, tw);
            string head = faded ? "small_font-regular_text_3" : o.Ready ? "tiny_font-regular_text_6" : "small_font-regular_text_1";
            Line((Data.Names.ItemLabel(o.ItemId) ?? o.ItemId) + " x" + o.Need.ToString(CultureInfo.CurrentCulture), head, tx, tw);
            // A tier-locked order shows its tier instead of pay and state.
            if (o.TierLocked) Line(OrdersText.Format("ord_locked", o.Tier), "small_font-regular_text_3", tx, tw);
            else
            {
                // A negative gratitude is shown as "?". Money is appended only when above zero.
                string pay = "<sprite name=\"happiness\">+" + (o.Gratitude < 0 ? "?" : o.Gratitude.ToString(CultureInfo.CurrentCulture))
                    + (o.Money > 0 ? "   " + Data.Orders.MoneyText(o.Money) : "");
                // Only the first matching state is shown: ready, then done for good, then done
                // this week, then urgent.
                string state = o.Ready ? OrdersText.Get("ord_ready")
                    : spent ? OrdersText.Get("ord_done")
                    : o.DoneThisWeek ? OrdersText.Get("ord_done_week")
                    : o.Urgent ? OrdersText.Get("ord_urgent") : null;
                Line(state != null ? pay + "  · " + state : pay, head, tx, tw, wrap: true);
            }
            if (o.SharesPallets) Line(OrdersText.Get("ord_shared"), "small_font-regular_text_3", tx, tw, wrap: true);
            if (!string.IsNullOrEmpty(o.Deadline)) Line(o.Deadline, "small_font-regular_text_3", tx, tw, wrap: true);
            float textHeight = y - top;
            // Text shorter than the cell is moved down by half the difference: 32 of text against
            // 42 moves it floor(5) = 5.
            if (textHeight < CellSize) ShiftParts(lineStart, Mathf.Floor((CellSize - textHeight) / 2));
            // The block is at least CellSize tall, whatever the text height.
            y = Mathf.Max(y, top + CellSize);
            // One pad target for the whole row; the pin button is its side button.
            if (Widgets.PadStops)
            {
                string itemId = o.ItemId;
                // The row's stop opens the item's entry; itemId is copied so the closure keeps
                // this order's item.
                var rowStop = Widgets.RowStop(content, "Order", x, top, w, y - top, null, () => AlmanacPage.OpenItem(itemId), cell, cell != null ? cell.transform : null, out var stopPart);
                parts.Add(stopPart);
                // The pin's navigation item becomes the row's side button. It is recorded for
                // LinkChains only while a board chain is being filled.
                var side = pin?.Lazy != null ? pin.Lazy.GetComponent<GamepadNavigationItem>() : null;
                Widgets.SideButton(rowStop, side);
                chain?.Add(rowStop);
                if (side != null && chain != null) sideButtons.Add((rowStop, side));
            }
        }

        // The pin button for an order's recipe. The row redraws through the render the click causes.
        private GameButton PinButton(OrderInfo o)
        {
            var recipe = Store.Blocked ? null : Data.Lookup.RecipeFor(o.ItemId);
            if (recipe == null || ctx == null) return null;
            string key = recipe.Key;
            // The label reflects the pinned state at draw time, but the click checks the state
            // again, so it acts correctly even if something else pinned or unpinned the recipe
            // meanwhile.
            bool pinned = Store.IsPinned(key);
            var button = ctx.W.Button(content, "OrderPin",
                CardText.Get(pinned ? "unpin_short" : "pin_short"),
                () =>
                {
                    if (Store.IsPinned(key))
                    {
                        Store.Unpin(key);
                        Diag.Log("Almanac orders: an order's recipe unpinned.");
                    }
                    else
                    {
                        // Pinning also stores how many crafts cover the order, worked out by
                        // CraftsFor.
                        Store.PinEntry(key, CraftsFor(o, recipe));
                        Diag.Log("Almanac orders: an order's recipe pinned.");
                    }
                    // The recipes view is told pins changed; the redraw keeps the scroll place and
                    // reinitialises navigation for the new button.
                    AlmanacPage.Recipes.PinsChanged();
                    Render(true);
                    ctx?.Reinit();
                });
            if (button != null) parts.Add(button.Go);
            return button;
        }

        // Crafts that close an order's need, as far as a recipe gets: the shortfall, in whole yields.
        internal static int CraftsFor(OrderInfo o, Entry recipe)
        {
            // Example: Need 7 and Have 2 leave 5; with a recipe yield of 3 that is (5 + 2) / 3 = 2
            // crafts. A negative Have counts as 0, a met need still gives 1, the result is capped
            // at 50, and a recipe with no known yield counts as 1 per craft.
            int need = Math.Max(1, o.Need - Math.Max(0, o.Have));
            var yield = Data.Tree.YieldOf(recipe);
            int step = Math.Max(1, yield.HasValue ? yield.Value.Item2 : 1);
            return Math.Min(50, Math.Max(1, (need + step - 1) / step));
        }

        /// <summary>
        /// Each trader on the board gets a header with portrait, name and optional worth line, then
        /// his orders two per row; traders off the board follow.
        /// </summary>
        private void Traders()
        {
            foreach (var trader in Data.Orders.Traders())
            {
                float top = y;
                int firstPart = parts.Count;
                // The key matches Find's trader targets and BackToList's lookup.
                blockTop["trader:" + trader.Vendor.id] = top;
                var name = Widgets.Label(content, "OrderLine", "small_font_bold-sub_header_1",
                    TextAlignmentOptions.MidlineLeft);
                parts.Add(name.gameObject);
                name.text = trader.Name;
                float namePitch = Lay.Pitch(name);
                // The header is at least 36 high, so the 42 portrait overhangs it a little,
                // centred on it.
                float headHeight = Mathf.Max(36f, namePitch);
                if (trader.Portrait != null)
                {
                    var image = Widgets.Icon(content, "Portrait", trader.Portrait, CellSize);
                    Widgets.Outline(image, Widgets.GameOutline);
                    parts.Add(image.gameObject);
                    HubWindowBuilder.Place(image.rectTransform, -4f, Lay.Mid(top, headHeight, CellSize), CellSize, CellSize);
                    Widgets.Face(image);
                }
                // What the trader can pay just now, under his name.
                var worth = trader.Name.Length > 0 ? TraderWorth.Of(trader.Vendor, stock) : null;
                if (worth.HasValue && worth.Value.Item1 > 0)
                {
                    // The text starts at x = 38, just right of the portrait.
                    float textX = 38f, textW = width - CellSize + 4f;
                    y = top;
                    Lay.LineBox(name, textX, y, textW, namePitch);
                    y += namePitch;
                    int textStart = parts.Count;
                    Line(GapText.Format("worth", worth.Value.Item1, trader.Name, Trading.FormatMoney(worth.Value.Item2), Trading.FormatMoney(worth.Value.Item3)),
                        "small_font-regular_text_3", textX, textW, wrap: true);
                    // Short text is centred on the portrait.
                    float textHeight = y - top;
                    // Text shorter than the header is moved down by half the difference: header 36
                    // and text 28 move the name and the worth lines by 4.
                    if (textHeight < headHeight)
                    {
                        float d = Mathf.Floor((headHeight - textHeight) / 2f);
                        name.rectTransform.anchoredPosition = new Vector2(name.rectTransform.anchoredPosition.x,
                            name.rectTransform.anchoredPosition.y - d);
                        ShiftParts(textStart, d);
                    }
                    // A worth text taller than 36 makes the header grow to fit it.
                    headHeight = Mathf.Max(headHeight, textHeight);
                }
                else Lay.LineBox(name, 38f, Lay.Mid(top, headHeight, namePitch), width - CellSize + 4f, namePitch);
                y = top + headHeight + 2f;
                // RowClick runs after the header parts exist, so it can put its panel behind them
                // and let their text pass clicks through.
                RowClick(trader.Vendor.id, trader.Name, firstPart, top, headHeight);
                float col = Mathf.Floor((width - ColumnGap) / 2f);
                int n = 0;
                float rowTop = y, blockBottom = y;
                foreach (var o in trader.Orders)
                {
                    // Even-numbered orders go in the left column, odd ones at col + gap.
                    float ox = n % 2 * (col + ColumnGap);
                    if (n % 2 == 0) rowTop = Mathf.Max(blockBottom, y); // the next pair starts under the tallest block of the row before
                    y = rowTop;
                    OrderBlock(o, ox, col, showVendor: false);
                    // blockBottom keeps the lowest block so far plus 10 of spacing.
                    blockBottom = Mathf.Max(blockBottom, y + 10f);
                    n++;
                }
                y = blockBottom + 6f;
            }
            OtherTraders();
        }

        // Search: trader cards first, then orders by item and trader. The model's lists are cached per showing.
        public List<SearchHit> Find(string query, int max)
        {
            var result = new List<SearchHit>();
            if (!Data.Orders.Visible) return result;
            // The lists are reloaded when the page's showing counter changes or a cache is
            // missing.
            if (searchShowing != AlmanacPage.Showing || searchBoard == null || searchTraders == null)
            {
                searchBoard = Data.Orders.Board();
                searchTraders = Data.Orders.Traders();
                searchShowing = AlmanacPage.Showing;
            }
            FindTraders(query, max, result);

            // An order matches by item name or by trader name; its label is the item and need, and
            // the trader name goes on the right.
            void Add(OrderInfo o, string trader, string target)
            {
                if (result.Count < max && (SearchText.Matches(Data.Names.ItemName(o.ItemId), query) || SearchText.Matches(trader, query)))
                    result.Add(new SearchHit
                    {
                        SectionId = "orders",
                        Target = target,
                        Label = SearchText.Plain(Data.Names.ItemLabel(o.ItemId) ?? o.ItemId) + " x" + o.Need.ToString(CultureInfo.CurrentCulture),
                        Right = trader,
                        Icon = Data.Names.ItemIcon(o.ItemId),
                    });
            }
            foreach (var o in searchBoard)
            {
                // Empty slots are skipped; the target equals the blockTop key written by
                // BoardParts.
                if (o != null) Add(o, o.VendorName, "board:" + o.Slot.ToString(CultureInfo.InvariantCulture));
            }
            foreach (var t in searchTraders)
                foreach (var o in t.Orders)
                    Add(o, t.Name, "trader:" + t.Vendor.id);
            return result;
        }

        public void Reveal(SearchHit hit)
        {
            // Card hits are handled entirely by RevealCard. Other hits also close an open card
            // there first.
            if (RevealCard(hit)) return;
            // The hit's prefix picks the mode; an unknown prefix keeps the current mode.
            int want = hit.Target.StartsWith("board:", StringComparison.Ordinal) ? 0
                : hit.Target.StartsWith("trader:", StringComparison.Ordinal) ? 1 : mode;
            // A board hit must not be hidden by the ready or open filter.
            bool resetFilter = want == 0 && (ordersFilter == "ready" || ordersFilter == "open");
            // The section is redrawn only when the mode or the filter changes; otherwise the block
            // tops from the last render are used as they stand.
            if (want != mode || resetFilter)
            {
                mode = want;
                if (modeSwitch != null) modeSwitch.UpdateField(want);
                if (resetFilter) ordersFilter = null;
                Render();
                ctx?.Reinit();
            }
            // Targets that were not drawn are ignored. Otherwise the view scrolls to the block's
            // top, clamped to the content: top 900, content 1000 and viewport 400 give 600.
            if (content == null || !blockTop.TryGetValue(hit.Target, out float at)) return;
            float viewport = content.parent is RectTransform rt ? rt.rect.height : 0f;
            content.anchoredPosition = new Vector2(0, Mathf.Round(Mathf.Clamp(at, 0f, Mathf.Max(0f, content.sizeDelta.y - viewport))));
        }

        public void Hide() { }

        /// <summary>
        /// Drops the references to the built widgets. The parts list is emptied without destroying
        /// its objects, and the static mode, filter and card stay as they are.
        /// </summary>
        public void Teardown()
        {
            parts.Clear();
            blockTop.Clear();
            content = null;
            scrollRect = null;
            counters = null;
            CardTeardown();
            ctx = null;
        }

        public bool Key(GameKey key) => CardKey(key);

        public bool Back() => CardBack();

        public List<LazyGameKeyTip> Tips() => CardTips();

        public void Tick() => CardTick();

        /// <summary>
        /// The card is shown only in the traders mode. Switching to the board hides it but keeps
        /// cardVendor, so going back to the traders reopens the same card.
        /// </summary>
        private bool CardShown => mode == 1 && cardVendor != null && Data.Orders.Visible && ctx != null;

        /// <summary>
        /// Forgets the open card and its part; the mode and the filter are not touched.
        /// </summary>
        internal static void ResetModel()
        {
            cardVendor = null;
            cardPart = null;
        }

        /// <summary>
        /// The navigation item of a game button, or null when the button or its widget is missing.
        /// </summary>
        private static GamepadNavigationItem NavOf(GameButton b) =>
            b?.Lazy != null ? b.Lazy.GetComponent<GamepadNavigationItem>() : null;

        /// <summary>
        /// The switch's navigation item, on the switch itself or on a child.
        /// </summary>
        private static GamepadNavigationItem NavOf(UISwitchButton sw)
        {
            if (sw == null) return null;
            return sw.GetComponent<GamepadNavigationItem>() ?? sw.GetComponentInChildren<GamepadNavigationItem>();
        }

        /// <summary>
        /// An integer formatted in the current culture.
        /// </summary>
        private static string N(int n) => n.ToString(CultureInfo.CurrentCulture);

        // The trader card's head and table area, built once and hidden until a card opens.
        private void BuildCard(RectTransform area)
        {
            if (ctx == null) return;
            sectionArea = area;
            // The head starts 80 high; RenderCard re-places it at the measured height of each
            // card.
            cardHead = Widgets.Rect(area, "AlmanacTraderHead");
            HubWindowBuilder.Place(cardHead, 0f, 0f, width, 80f);
            // The part switch starts with one empty label; ButtonRow sets the real labels on each
            // card render.
            partSwitch = ctx.W.Switch(cardHead, "TraderPart", new[] { "" }, 0, OnPart, true);
            cardBack = ctx.W.Button(cardHead, "Back", Strings.Get("back"), BackToList);
            if (cardBack != null)
            {
                Func<string> backTip = () => CardText.Format("back_to", Strings.Get("traders"));
                HoverTip.AttachTo(cardBack.Go, backTip, null);
                // The back button's tip appears both on pointer hover and on pad focus.
                HoverTip.OnFocus(NavOf(cardBack), cardBack.Rect, backTip, null);
            }
            cardHead.gameObject.SetActive(false);
            cardTableArea = Widgets.Rect(area, "AlmanacTraderTable");
            // The table area sits below the initial head height; SellsPart and BuysPart re-place
            // it under the real head.
            HubWindowBuilder.Place(cardTableArea, 0f, 80f, width, Mathf.Max(0f, areaHeight - 80f));
            // Both tables send a picked row to PickRow, which opens the row's item.
            sellTable = new WideTable(ctx, cardTableArea, "tradersells", SellColumns(), PickRow);
            buyTable = new WideTable(ctx, cardTableArea, "traderbuys", BuyColumns(), PickRow);
            sellTable.SetShown(false);
            buyTable.SetShown(false);
            cardTableArea.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sorting on stock uses the stock count. Sold-out rows give no price key, because their
        /// price cell is blank.
        /// </summary>
        private static List<WideTable.Column> SellColumns() => new List<WideTable.Column>
        {
            new WideTable.Column { Id = "item", Head = () => CardText.Get("col_item") },
            new WideTable.Column
            {
                Id = "stock", Head = () => TraderText.Get("col_stock"), Tip = () => TraderText.Get("tip_stock"),
                Width = 70f, Min = 44f, Right = true, ShrinkOrder = 1,
                SortKey = r => r.Data is SellRow row ? row.Stock : (int?)null,
            },
            new WideTable.Column
            {
                Id = "price", Head = () => TraderText.Get("col_price"), Tip = () => TraderText.Get("tip_price_sell"),
                Width = 80f, Min = 50f, Right = true, ShrinkOrder = 2,
                SortKey = r => r.Data is SellRow row && !row.SoldOut ? row.Price : (int?)null,
            },
        };

        /// <summary>
        /// The gratitude column sorts on gratitude per piece, and only for goods the trader still
        /// has likes left for.
        /// </summary>
        private static List<WideTable.Column> BuyColumns() => new List<WideTable.Column>
        {
            new WideTable.Column { Id = "item", Head = () => CardText.Get("col_item") },
            new WideTable.Column
            {
                Id = "have", Head = () => CardText.Get("col_you_have"), Tip = () => CardText.Get("tip_have"),
                Width = 64f, Min = 40f, Right = true, ShrinkOrder = 2,
                SortKey = r => r.Data is BuyRow row ? row.Owned : (int?)null,
            },
            new WideTable.Column
            {
                Id = "price", Head = () => TraderText.Get("col_price"), Tip = () => TraderText.Get("tip_price_buy"),
                Width = 80f, Min = 50f, Right = true, ShrinkOrder = 3,
                SortKey = r => r.Data is BuyRow row ? row.Price : (int?)null,
            },
            new WideTable.Column
            {
                Id = "grat", Head = () => CardText.Get("col_gratitude"), Tip = () => TraderText.Get("tip_grat_buy"),
                Width = 70f, Min = 50f, Right = true, ShrinkOrder = 1,
                SortKey = r => r.Data is BuyRow row && row.LikeLeft > 0 ? row.PerOne : (float?)null,
            },
        };

        /// <summary>
        /// Opens a trader's card, moving to the traders mode when needed. sheet is cleared so the
        /// card's data is read fresh.
        /// </summary>
        private void OpenCard(string vendorId)
        {
            cardVendor = vendorId;
            sheet = null;
            if (mode != 1)
            {
                mode = 1;
                if (modeSwitch != null) modeSwitch.UpdateField(1);
            }
            Render();
            ctx?.Reinit();
            // The card may still not show, for instance when its sheet cannot be read; the focus
            // is then left alone.
            if (!CardShown) return;
            Diag.Log("Almanac traders: a trader's card.");
            if (LazyInput.IsGamepadActive)
            {
                // With a gamepad, the focus starts on the part switch, or on the back button when
                // there is no switch.
                var head = HeadItem();
                if (!(head is null)) ctx?.Nav.SetFocusedItem(head);
            }
        }

        /// <summary>
        /// Closes the card and returns to the list. The vendor is kept first, so the list can
        /// scroll to that trader's block and, with a gamepad, focus his row.
        /// </summary>
        private void BackToList()
        {
            string vendor = cardVendor;
            cardVendor = null;
            Render();
            ctx?.Reinit();
            if (vendor == null || content == null) return;
            if (blockTop.TryGetValue("trader:" + vendor, out float at))
            {
                float viewport = content.parent is RectTransform rt ? rt.rect.height : 0f;
                content.anchoredPosition = new Vector2(0f, Mathf.Round(Mathf.Clamp(at, 0f, Mathf.Max(0f, content.sizeDelta.y - viewport))));
            }
            // rowNav was refilled by the render just above through RowClick.
            if (LazyInput.IsGamepadActive && rowNav.TryGetValue(vendor, out var row) && row != null)
                ctx?.Nav.SetFocusedItem(row);
            Diag.Log("Almanac traders: back to the list.");
        }

        private void PickRow(WideTable.TableRow row)
        {
            // Rows with no item id do nothing.
            if (row.ItemId != null) OpenItem(row.ItemId);
        }

        private static void OpenItem(string itemId) => AlmanacPage.OpenItem(itemId);

        private void OnPart(int i)
        {
            // Indexes outside the current part list are ignored; the choice is stored statically
            // so it outlives the card.
            if (i < 0 || i >= partKeys.Count) return;
            cardPart = partKeys[i];
            Diag.Log("Almanac traders: card part " + cardPart + ".");
            Render();
            ctx?.Reinit();
        }

        // A transparent clickable panel over a trader's header that opens his card.
        private void RowClick(string vendorId, string name, int firstPart, float top, float row)
        {
            if (content == null) return;
            // A fully transparent panel placed over the header rectangle.
            var panel = Widgets.Panel(content, "TraderRow", new Color(1f, 1f, 1f, 0f), true);
            parts.Add(panel.gameObject);
            HubWindowBuilder.Place(panel.rectTransform, 0f, top, width, row);
            // When header parts were made before the panel, the panel takes the first one's
            // sibling index, which puts it behind all of them.
            if (firstPart < parts.Count - 1 && parts[firstPart] != null)
                panel.transform.SetSiblingIndex(parts[firstPart].transform.GetSiblingIndex());
            // Every text label in the header is passed to Widgets.ClickThrough, since the panel
            // now lies behind them.
            for (int i = firstPart; i < parts.Count; i++)
            {
                if (parts[i] == null) continue;
                var text = parts[i].GetComponent<TMP_Text>();
                if (!(text is null)) Widgets.ClickThrough(text);
            }
            // Copies for the closures, so each row opens its own trader.
            string id = vendorId;
            Func<string> tip = () => TraderText.Format("open_tip", name);
            var button = panel.gameObject.AddComponent<Button>();
            Widgets.RowTarget(panel);
            button.transition = Selectable.Transition.None;
            // Unity's own navigation is turned off; pad focus goes through the item
            // Widgets.Focusable returns, which is stored for BackToList.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => Safety.Guard("Almanac", () => OpenCard(id)));
            HoverTip.Attach(panel, tip);
            // RowHover tints the panel while the pointer is over it.
            panel.gameObject.AddComponent<RowHover>().Tint = panel;
            rowNav[id] = Widgets.Focusable(panel.rectTransform, panel, () => OpenCard(id), tip, null);
        }

        // Traders with no orders on the board, each a header row that opens the card.
        private void OtherTraders()
        {
            // Only traders not marked OnBoard; nothing, not even the title, is drawn when there
            // are none.
            var others = TraderSheets.Listed().FindAll(t => !t.OnBoard);
            if (others.Count == 0 || content == null) return;
            y += 4f;
            Line(TraderText.Get("others_title"), "small_font_bold-sub_header_1", 0f, width);
            y += 4f;
            foreach (var trader in others)
            {
                float top = y;
                int firstPart = parts.Count;
                blockTop["trader:" + trader.Vendor.id] = top;
                float row = HeaderRow(trader.Vendor, trader.Name, trader.Portrait, top);
                y = top + row;
                RowClick(trader.Vendor.id, trader.Name, firstPart, top, row);
                y += 6f;
            }
        }

        /// <summary>
        /// The same header layout as the board traders: portrait, name, and an optional worth line
        /// centred against at least 36 of height. Returns the header height.
        /// </summary>
        private float HeaderRow(Vendor vendor, string name, Sprite portraitSprite, float top)
        {
            var label = Widgets.Label(content, "OrderLine", "small_font_bold-sub_header_1", TextAlignmentOptions.MidlineLeft);
            parts.Add(label.gameObject);
            label.text = name;
            label.overflowMode = TextOverflowModes.Ellipsis;
            float namePitch = Lay.Pitch(label);
            float headHeight = Mathf.Max(36f, namePitch);
            if (portraitSprite != null)
            {
                var image = Widgets.Icon(content, "Portrait", portraitSprite, CellSize);
                Widgets.Outline(image, Widgets.GameOutline);
                parts.Add(image.gameObject);
                HubWindowBuilder.Place(image.rectTransform, -4f, Lay.Mid(top, headHeight, CellSize), CellSize, CellSize);
                Widgets.Face(image);
            }
            // Unlike the board list, worth is looked up here even for a trader with an empty name.
            var worth = TraderWorth.Of(vendor, stock);
            float textX = 38f, textW = width - CellSize + 4f;
            if (worth.HasValue && worth.Value.Item1 > 0)
            {
                y = top;
                Lay.LineBox(label, textX, y, textW, namePitch);
                y += namePitch;
                int textStart = parts.Count;
                Line(GapText.Format("worth", worth.Value.Item1, name, Trading.FormatMoney(worth.Value.Item2), Trading.FormatMoney(worth.Value.Item3)),
                    "small_font-regular_text_3", textX, textW, wrap: true);
                float textHeight = y - top;
                if (textHeight < headHeight)
                {
                    float d = Mathf.Floor((headHeight - textHeight) / 2f);
                    label.rectTransform.anchoredPosition = new Vector2(label.rectTransform.anchoredPosition.x,
                        label.rectTransform.anchoredPosition.y - d);
                    ShiftParts(textStart, d);
                }
                headHeight = Mathf.Max(headHeight, textHeight);
            }
            else Lay.LineBox(label, textX, Lay.Mid(top, headHeight, namePitch), textW, namePitch);
            return headHeight;
        }

        /// <summary>
        /// Appends trader name matches as card hits, with the portrait as icon. The list is cached
        /// per page showing, and it stops once the result is full.
        /// </summary>
        private void FindTraders(string query, int max, List<SearchHit> result)
        {
            if (searchListed == null || searchListedShowing != AlmanacPage.Showing)
            {
                searchListed = TraderSheets.Listed();
                searchListedShowing = AlmanacPage.Showing;
            }
            foreach (var trader in searchListed)
            {
                if (result.Count >= max) return;
                if (SearchText.Matches(trader.Name, query))
                    result.Add(new SearchHit
                    {
                        SectionId = "orders",
                        Target = CardTarget + trader.Vendor.id,
                        Label = SearchText.Plain(trader.Name),
                        Right = Data.Sources.TradersLabel,
                        Icon = trader.Portrait,
                    });
            }
        }

        // A card hit opens the card; any other hit first leaves an open card.
        private bool RevealCard(SearchHit hit)
        {
            if (hit.Target.StartsWith(CardTarget, StringComparison.Ordinal))
            {
                OpenCard(hit.Target.Substring(CardTarget.Length));
                return true;
            }
            // A non-card hit clears the card. The section is redrawn only if the card was actually
            // showing; a card hidden by the board mode just loses its vendor.
            if (cardVendor != null)
            {
                bool shown = CardShown;
                cardVendor = null;
                if (shown)
                {
                    Render();
                    ctx?.Reinit();
                }
            }
            return false;
        }

        private void ClearCardParts()
        {
            // Card widgets are destroyed like parts: deactivated first so they vanish in this
            // frame.
            foreach (var go in cardParts)
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
            cardParts.Clear();
        }

        /// <summary>
        /// Registers a card widget for clearing and returns it, so it can wrap the creation call.
        /// </summary>
        private T KeepCard<T>(T c) where T : Component
        {
            cardParts.Add(c.gameObject);
            return c;
        }

        /// <summary>
        /// Takes the card down and restores the list layout: scroll view back under the head, mode
        /// switch visible. The counters come back when Render calls SetCounters.
        /// </summary>
        private void HideCard()
        {
            ClearCardParts();
            shownPart = null;
            if (cardHead != null && cardHead.gameObject.activeSelf) cardHead.gameObject.SetActive(false);
            sellTable?.SetShown(false);
            buyTable?.SetShown(false);
            if (cardTableArea != null && cardTableArea.gameObject.activeSelf) cardTableArea.gameObject.SetActive(false);
            if (scrollRect != null)
            {
                scrollRect.gameObject.SetActive(true);
                HubWindowBuilder.Place(scrollRect, 0f, contentTop, width, areaHeight - contentTop);
            }
            if (modeSwitch != null && !modeSwitch.gameObject.activeSelf) modeSwitch.gameObject.SetActive(true);
        }

        // Draws the open trader's card; false when there is none and the list draws instead.
        private bool RenderCard(Vector2 kept, bool keepScroll)
        {
            rowNav.Clear();
            // No card to show, or the card was not built: the card widgets are hidden and false
            // lets the list draw.
            if (!CardShown || content == null || cardHead == null)
            {
                HideCard();
                return false;
            }
            // The sheet is read again for another vendor, for a new page showing, or after it was
            // dropped. A failure is warned once and leaves sheet null.
            if (sheet == null || sheet.VendorId != cardVendor || sheetShowing != AlmanacPage.Showing)
            {
                sheet = null;
                try { sheet = TraderSheets.Of(cardVendor, stock); }
                catch (Exception e) { Kit.WarnOnce("Almanac.trader.sheet", "Reading a trader's card failed: " + e.Message); }
                sheetShowing = AlmanacPage.Showing;
            }
            // Without a sheet the card is closed for good, not just hidden, and the list draws.
            if (sheet == null)
            {
                cardVendor = null;
                HideCard();
                return false;
            }
            // The old head widgets go before the new ones are made; the mode switch and the
            // counters are hidden while the card is up.
            ClearCardParts();
            if (modeSwitch != null) modeSwitch.gameObject.SetActive(false);
            counters?.SetShown(false);
            cardHead.gameObject.SetActive(true);
            try
            {
                CardParts(sheet);
                // The chosen part wins if the trader has it, otherwise the first part: keys
                // [tiers, sells] with the choice "buys" show "tiers". No parts leaves shownPart
                // null.
                shownPart = partKeys.Count == 0 ? null : cardPart != null && partKeys.Contains(cardPart) ? cardPart : partKeys[0];
                // The head is laid out first, because its height sets where the body and the
                // tables start.
                float head = Head(sheet);
                HubWindowBuilder.Place(cardHead, 0f, 0f, width, head);
                Body(sheet, head);
            }
            catch (Exception e)
            {
                Kit.Log.LogError("Drawing a trader's card failed: " + e);
                Line(Strings.Get("card_failed"), "small_font-regular_text_not_enough", 0, width);
            }
            // Sized and scrolled the same way as the list in Render.
            content.sizeDelta = new Vector2(0f, y + 4f);
            content.anchoredPosition = Vector2.zero;
            if (keepScroll && content.parent is RectTransform rt)
                content.anchoredPosition = new Vector2(0f, Mathf.Clamp(kept.y, 0f, Mathf.Max(0f, content.sizeDelta.y - rt.rect.height)));
            return true;
        }

        /// <summary>
        /// Part keys in switch order. A trader not met yet offers only his orders, and only when he
        /// has some on the board, so the list can be empty.
        /// </summary>
        private void CardParts(TraderSheet s)
        {
            partKeys.Clear();
            if (s.Met)
            {
                partKeys.Add("tiers");
                if (s.SellsAtAll) partKeys.Add("sells");
                if (s.BuysAtAll) partKeys.Add("buys");
                if (s.Likes != null) partKeys.Add("gratitude");
            }
            if (s.Board != null && s.Board.Orders.Count > 0) partKeys.Add("orders");
        }

        private string PartLabel(string key, TraderSheet s)
        {
            // The goods and orders parts carry their counts in the label.
            switch (key)
            {
                case "tiers": return TraderText.Get("p_tiers");
                case "sells": return TraderText.Format("p_sells", s.Sells.Count);
                case "buys": return TraderText.Format("p_buys", s.Buys.Count);
                case "gratitude": return TraderText.Get("p_gratitude");
                case "orders": return TraderText.Format("p_orders", s.Board?.Orders.Count ?? 0);
                default: return key;
            }
        }

        // Shorter labels for the part switch when the full ones do not fit.
        private static string[] PartShort(string key)
        {
            // Only sells, buys and orders have short forms; the rest return an empty array.
            switch (key)
            {
                case "sells": return new[] { TraderText.Get("col_sells") };
                case "buys": return new[] { TraderText.Get("col_buys") };
                case "orders": return new[] { TraderText.Get("col_orders") };
                default: return new string[0];
            }
        }

        // The card's head: portrait, name, tier, coins and income, then the button row.
        private float Head(TraderSheet s)
        {
            // Builds the head's widgets and collects the lines under the name, then lays them all
            // out so the whole block is centred on the portrait.
            var head = cardHead;
            var portrait = KeepCard(Widgets.Icon(head, "TraderPortrait", s.Portrait, CellSize));
            Widgets.Outline(portrait, Widgets.GameOutline);
            HubWindowBuilder.Place(portrait.rectTransform, -4f, 0f, CellSize, CellSize);
            Widgets.Face(portrait);
            float textX = CellSize;
            float textW = width - textX - 2f;
            var name = KeepCard(Widgets.Label(head, "TraderName", "small_font_bold-sub_header_2", TextAlignmentOptions.MidlineLeft));
            name.text = s.Name;
            name.overflowMode = TextOverflowModes.Ellipsis;
            // The name line is at least 18 high.
            float namePitch = Mathf.Max(18f, Lay.Pitch(name));
            // Each entry is a label with its x, width, height and whether it wraps; heights add up
            // into block before anything is placed.
            var lines = new List<(TMP_Text label, float x, float w, float h, bool wrap)>();
            float block = namePitch;
            TMP_Text tierLine = null;
            Image tierIcon = null;
            string headTip = null;
            if (!s.Met)
            {
                // An unmet trader gets a single wrapped note under his name.
                var notMet = KeepCard(Widgets.Label(head, "TraderNotMet", "small_font-regular_text_3", TextAlignmentOptions.TopLeft));
                string notMetText = TraderText.Format("not_met", s.Name);
                notMet.text = notMetText;
                notMet.textWrappingMode = TextWrappingModes.Normal;
                notMet.overflowMode = TextOverflowModes.Overflow;
                float notMetH = Lay.LineOf(notMet);
                try { notMetH = Mathf.Max(notMetH, Mathf.Ceil(notMet.GetPreferredValues(notMetText, textW, 0f).y)); } catch { }
                lines.Add((notMet, textX, textW, notMetH, true));
                block += notMetH + 2f;
            }
            else
            {
                // The tier line appears only for traders with more than one tier.
                if (s.MaxTier > 1)
                {
                    var tier = KeepCard(Widgets.Label(head, "TraderTier", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                    tier.text = TraderText.Format("tier_of", N(s.Tier), N(s.MaxTier));
                    tier.overflowMode = TextOverflowModes.Ellipsis;
                    tierLine = tier;
                    float tierX = textX;
                    var sprite = TraderSheets.TierIcon(s.Tier);
                    if (!(sprite is null))
                    {
                        // With a tier icon, the tier text moves 18 right to make room for the
                        // 14-wide icon.
                        tierIcon = KeepCard(Widgets.Icon(head, "TraderTierIcon", sprite, 14f));
                        tierX += 18f;
                    }
                    float tierPitch = Lay.Pitch(tier);
                    lines.Add((tier, tierX, textW - (tierX - textX), tierPitch, false));
                    block += tierPitch;
                }
                var coins = KeepCard(Widgets.Label(head, "TraderCoins", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                string coinsText = TraderText.Format("coins", Data.Orders.MoneyText(s.Coins));
                string incomeText = s.Income > 0 ? TraderText.Format("income", Data.Orders.MoneyText(s.Income)) : null;
                float pitch = Lay.Pitch(coins);
                string both = incomeText != null ? coinsText + " · " + incomeText : coinsText;
                // Income beside the coins where it fits, on its own line otherwise.
                bool beside = incomeText == null || Measure(coins, both) <= textW;
                coins.text = beside ? both : coinsText;
                // The coins tip mentions income only when the income line is merged into it.
                HoverTip.Attach(coins, () => beside && incomeText != null
                    ? TraderText.Get("tip_coins") + "\n" + TraderText.Get("tip_income")
                    : TraderText.Get("tip_coins"));
                // The head's pad tip always mentions income when there is any, whether it sits
                // beside the coins or on its own line.
                headTip = incomeText != null ? TraderText.Get("tip_coins") + "\n" + TraderText.Get("tip_income") : TraderText.Get("tip_coins");
                lines.Add((coins, textX, textW, pitch, false));
                block += pitch;
                if (!beside)
                {
                    var income = KeepCard(Widgets.Label(head, "TraderIncome", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                    income.text = incomeText;
                    HoverTip.Attach(income, () => TraderText.Get("tip_income"));
                    lines.Add((income, textX, textW, pitch, false));
                    block += pitch;
                }
            }
            // The name and the lines under it are centred on the 42 portrait; a taller block
            // starts at the top instead of above it.
            float nameTop = Mathf.Max(0f, Lay.Mid(0f, CellSize, block));
            Lay.LineBox(name, textX, nameTop, textW, namePitch);
            float at = nameTop + namePitch;
            foreach (var (label, lx, lw, lh, wrap) in lines)
            {
                if (lh < 0f) Lay.LineBox(label, lx, at + lh, lw, -lh);
                else if (wrap)
                {
                    // Wrapped lines are placed at their wrap top and followed by 2 of space.
                    float wrapTop = Lay.WrapTop(label, at, Lay.Pitch(label));
                    HubWindowBuilder.Place(label.rectTransform, lx, wrapTop, lw, lh);
                    at = wrapTop + lh + 2f;
                }
                else
                {
                    Lay.LineBox(label, lx, at, lw, lh);
                    // The tier icon sits at the text's left edge, centred on the tier line.
                    if (label == tierLine && tierIcon != null)
                        HubWindowBuilder.Place(tierIcon.rectTransform, textX, Lay.Mid(at, lh, 14f), 14f, 14f);
                    at += lh;
                }
            }
            // The head's text area ends at the lower of the text and the portrait, plus 4.
            float bottom = Mathf.Max(at, CellSize) + 4f;
            if (Widgets.PadStops && headTip != null)
            {
                string tipNow = headTip;
                Widgets.RowStop(head, "TraderHead", 0f, 0f, width - 2f, bottom - 4f, () => tipNow, null, null, name.transform, out var headStop);
                // The head's pad stop is kept with the card widgets, so it is cleared on the next
                // card render.
                KeepCard(headStop.GetComponent<Image>());
            }
            return ButtonRow(s, bottom);
        }

        // The part switch and the back button; the switch falls back to short labels when it is too narrow.
        private float ButtonRow(TraderSheet s, float y0)
        {
            // The row is at least CardButtonHeight high, or the back button's needed height when
            // that is taller.
            float rowH = Mathf.Max(CardButtonHeight, cardBack?.NeededHeight(CardButtonHeight) ?? CardButtonHeight);
            float avail = width - 4f;
            float backW = 0f;
            if (cardBack != null)
            {
                cardBack.SetShown(true);
                cardBack.SetText(Strings.Get("back"));
                backW = cardBack.NeededWidth(60f, avail, 20f);
            }
            // Full labels first; shorter ones replace them only when the switch is too narrow.
            var labels = new string[partKeys.Count];
            for (int i = 0; i < partKeys.Count; i++) labels[i] = PartLabel(partKeys[i], s);
            float switchW = avail - (cardBack != null ? backW + ColumnGap : 0f);
            if (partSwitch != null)
            {
                bool any = labels.Length != 0;
                partSwitch.gameObject.SetActive(any);
                if (any)
                {
                    // The switch index follows shownPart; a missing part gives -1, which becomes
                    // 0.
                    int index = Math.Max(0, shownPart != null ? partKeys.IndexOf(shownPart) : 0);
                    Widgets.SetSwitch(partSwitch, labels, index, OnPart, true);
                    HubWindowBuilder.Place((RectTransform)partSwitch.transform, 2f, Lay.Mid(y0, rowH, CardSwitchHeight), switchW, CardSwitchHeight);
                    Widgets.StretchSwitch(partSwitch, switchW);
                    // When the full labels do not fit, the back button is measured again with a
                    // smaller minimum and padding, and the switch takes the freed width.
                    if (Widgets.SwitchNeededWidth(partSwitch, labels) > switchW && cardBack != null)
                    {
                        backW = cardBack.NeededWidth(40f, avail, 10f);
                        switchW = avail - backW - ColumnGap;
                        HubWindowBuilder.Place((RectTransform)partSwitch.transform, 2f, Lay.Mid(y0, rowH, CardSwitchHeight), switchW, CardSwitchHeight);
                        Widgets.StretchSwitch(partSwitch, switchW);
                    }
                    // The switch may swap in the short labels; whether the shown labels fit is
                    // then kept in cardRowFits.
                    var shown = Widgets.FitSwitchValues(partSwitch, labels, i => PartShort(partKeys[i]));
                    float needed = Widgets.SwitchNeededWidth(partSwitch, shown);
                    cardRowFits = needed <= 0f || needed <= switchW + 1f;
                }
            }
            // The back button is right-aligned in the row.
            if (cardBack != null) HubWindowBuilder.Place(cardBack.Rect, width - 2f - backW, y0, backW, rowH);
            // Returns the top of the card body: the row's bottom plus 6.
            return y0 + rowH + 6f;
        }

        // The card's body: a table for the goods, the scroll list for the rest.
        private void Body(TraderSheet s, float head)
        {
            // The goods parts draw in a table, which takes the place of the scroll list; the other
            // parts draw into the scroll list.
            bool table = shownPart == "sells" || shownPart == "buys";
            if (scrollRect != null)
            {
                scrollRect.gameObject.SetActive(!table);
                HubWindowBuilder.Place(scrollRect, 0f, head, width, Mathf.Max(0f, areaHeight - head));
            }
            if (cardTableArea != null) cardTableArea.gameObject.SetActive(table);
            sellTable?.SetShown(shownPart == "sells");
            buyTable?.SetShown(shownPart == "buys");
            switch (shownPart)
            {
                case "sells": SellsPart(s, head); break;
                case "buys": BuysPart(s, head); break;
                case "tiers": TiersPart(s); break;
                // Gratitude is drawn with the same method as the board column, across the full
                // width; since chain is null here, its stops join no column chain.
                case "gratitude": if (s.Likes != null) TraderGratitude(s.Likes, 0f, width); break;
                case "orders": OrdersPart(s); break;
            }
        }

        // A wrapped note above the table, in the section area; returns the top below it.
        private float AreaText(string text, float top)
        {
            // Drawn in the section area, not the scroll content, so it sits fixed above the table;
            // it is kept with the card widgets for clearing.
            var label = KeepCard(Widgets.Label(sectionArea, "TraderAreaText", "small_font-regular_text_3", TextAlignmentOptions.TopLeft));
            label.text = text;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            float box = Lay.LineOf(label);
            try { box = Mathf.Max(box, Mathf.Ceil(label.GetPreferredValues(text, width - 4f, 0f).y)); } catch { }
            float at = Lay.WrapTop(label, top, Lay.Pitch(label));
            HubWindowBuilder.Place(label.rectTransform, 2f, at, width - 4f, box);
            // Returns the top below the note plus 4, where the table or another note can start.
            return at + box + 4f;
        }

        private void SellsPart(TraderSheet s, float head)
        {
            if (sellTable == null || cardTableArea == null) return;
            // A trader selling nothing gets a note in place of the table.
            if (s.Sells.Count == 0)
            {
                sellTable.SetShown(false);
                AreaText(TraderText.Get("no_sells"), head);
                return;
            }
            HubWindowBuilder.Place(cardTableArea, 0f, head, width, Mathf.Max(0f, areaHeight - head));
            string soldOut = SourcesText.Get("src_sold_out");
            // A sold-out row dims only its stock cell, which reads as sold out, and leaves the
            // price cell blank.
            string[] soldOutStyles = { null, "small_font-regular_text_3", null };
            var rows = new List<WideTable.TableRow>();
            foreach (var sell in s.Sells)
            {
                rows.Add(new WideTable.TableRow
                {
                    Target = Data.Lookup.ForItem(sell.ItemId),
                    ItemId = sell.ItemId,
                    Data = sell,
                    Cells = new[]
                    {
                        Data.Names.ItemLabel(sell.ItemId) ?? sell.ItemId,
                        sell.SoldOut ? soldOut : N(sell.Stock),
                        sell.SoldOut ? "" : Data.Orders.MoneyText(sell.Price),
                    },
                    CellStyles = sell.SoldOut ? soldOutStyles : null,
                });
            }
            sellTable.SetRows(rows);
        }

        private void BuysPart(TraderSheet s, float head)
        {
            if (buyTable == null || cardTableArea == null) return;
            float top = head;
            // When the trader can pay for something now, a worth note goes above the table and
            // pushes it down.
            if (s.Worth.HasValue && s.Worth.Value.Item1 > 0)
                top = AreaText(GapText.Format("worth", s.Worth.Value.Item1, s.Name, Trading.FormatMoney(s.Worth.Value.Item2), Trading.FormatMoney(s.Worth.Value.Item3)), head);
            // A trader buying nothing gets a note below any worth note.
            if (s.Buys.Count == 0)
            {
                buyTable.SetShown(false);
                AreaText(TraderText.Get("no_buys"), top);
                return;
            }
            // The table fills the area from below the notes to the bottom.
            HubWindowBuilder.Place(cardTableArea, 0f, top, width, Mathf.Max(0f, areaHeight - top));
            var rows = new List<WideTable.TableRow>();
            foreach (var buy in s.Buys)
            {
                rows.Add(new WideTable.TableRow
                {
                    Target = Data.Lookup.ForItem(buy.ItemId),
                    ItemId = buy.ItemId,
                    Data = buy,
                    Cells = new[]
                    {
                        Data.Names.ItemLabel(buy.ItemId) ?? buy.ItemId,
                        buy.Owned > 0 ? N(buy.Owned) : "",
                        buy.Price > 0 ? Data.Orders.MoneyText(buy.Price) : "",
                        buy.LikeLeft > 0 ? "+" + Gratitude(buy.PerOne) : "",
                    },
                });
            }
            buyTable.SetRows(rows);
        }

        // The trader's orders on the board, two per row.
        private void OrdersPart(TraderSheet s)
        {
            // Orders are paired into rows as in the traders list, with 10 below each block; the
            // part ends at the lowest block without more space.
            if (s.Board == null) return;
            float col = Mathf.Floor((width - ColumnGap) / 2f);
            int n = 0;
            float rowTop = y, blockBottom = y;
            foreach (var o in s.Board.Orders)
            {
                float ox = n % 2 * (col + ColumnGap);
                if (n % 2 == 0) rowTop = Mathf.Max(blockBottom, y);
                y = rowTop;
                OrderBlock(o, ox, col, false);
                blockBottom = Mathf.Max(blockBottom, y + 10f);
                n++;
            }
            y = blockBottom;
        }

        // The tier table: what each tier adds. The orders and income columns fold into a line under the row
        // when the width does not hold them.
        private void TiersPart(TraderSheet s)
        {
            // Six columns in a fixed order: tier, sells, buys, gratitude, orders and income; heads
            // and tip keys share the same indexes.
            string[] heads = { TraderText.Get("col_tier"), TraderText.Get("col_sells"), TraderText.Get("col_buys"), CardText.Get("col_gratitude"), TraderText.Get("col_orders"), TraderText.Get("col_day") };
            string[] tipKeys = { "", "tip_col_sells", "tip_col_buys", "tip_col_grat", "tip_col_orders", "tip_col_day" };
            // Values not yet known show "-" with a tip that they come later.
            const string unknown = "-";
            Func<string> later = () => TraderText.Get("tip_later");
            var rows = new List<TierCells>();
            foreach (var r in s.Tiers)
            {
                var cells = new TierCells { Row = r };
                string style = r.Reached ? "small_font-regular_text_1" : "small_font-regular_text_3";
                string tierName = TraderSheets.TierName(r.Tier) ?? N(r.Tier);
                // The current tier is marked and bolded; tiers not reached yet are dimmed.
                cells.Text[0] = r.Current ? tierName + " · " + TraderText.Get("now") : tierName;
                cells.Style[0] = r.Current ? "small_font_bold-sub_header_2" : style;
                // New goods: "-" when unknown, "0" when none, otherwise the count of new ones.
                cells.Text[1] = r.NewSells == null ? unknown : r.NewSells.Count > 0 ? TraderText.Format("new_n", N(r.NewSells.Count)) : "0";
                cells.Tip[1] = r.NewSells == null ? later : null;
                // Goods bought: the total, followed by the new ones in brackets when there are
                // any.
                cells.Text[2] = !r.Buys.HasValue ? unknown
                    : r.BuysNew > 0 ? N(r.Buys.Value) + " (" + TraderText.Format("new_n", N(r.BuysNew)) + ")" : N(r.Buys.Value);
                cells.Tip[2] = !r.Buys.HasValue ? later : null;
                // Gratitude is shown only for reached tiers: the cap with the number of liked
                // goods, or blank when there is no cap.
                cells.Text[3] = !r.Reached ? unknown
                    : r.Cap.HasValue ? Gratitude(r.Cap.Value) + " (" + TraderText.Format("goods_n", N(r.LikedGoods)) + ")" : "";
                cells.Tip[3] = !r.Reached ? later : null;
                if (r.Orders == null)
                {
                    cells.Text[4] = unknown;
                    cells.Tip[4] = later;
                }
                else
                {
                    cells.Text[4] = r.Orders.Count > 0 ? N(r.Orders.Count) : "";
                    // When a tier has orders, the cell's tip lists each as item and count, one per
                    // line.
                    if (r.Orders.Count > 0)
                    {
                        var names = new List<string>();
                        foreach (var (itemId, count) in r.Orders)
                            names.Add((Data.Names.ItemLabel(itemId) ?? itemId) + " x" + N(count));
                        string list = string.Join("\n", names);
                        cells.Tip[4] = () => list;
                    }
                }
                cells.Text[5] = !r.Income.HasValue ? unknown : r.Income.Value > 0 ? Data.Orders.MoneyText(r.Income.Value) : "";
                cells.Tip[5] = !r.Income.HasValue ? later : null;
                for (int c = 1; c < 6; c++) cells.Style[c] = style;
                rows.Add(cells);
            }
            // The table's width is the full width, but folding is tested against the width minus
            // the gap.
            float full = width, room = full - ColumnGap;
            var measure = new Dictionary<string, TMP_Text>(StringComparer.Ordinal);
            var col = new float[6];
            var folded = new bool[6];

            // One hidden measuring label per style, made on first use; it is added to parts so the
            // next Clear removes it.
            float M(string style, string text)
            {
                if (!measure.TryGetValue(style, out var label))
                {
                    label = Widgets.Label(content, "TierMeasure", style, TextAlignmentOptions.MidlineLeft);
                    parts.Add(label.gameObject);
                    label.text = "";
                    measure[style] = label;
                }
                return Measure(label, text);
            }

            // Total width of the visible columns with 10 between them.
            float Need()
            {
                float total = col[0];
                for (int c = 1; c < 6; c++)
                    if (!folded[c]) total += 10f + col[c];
                return total;
            }

            // Each column is as wide as its widest header or cell.
            for (int c = 0; c < 6; c++)
            {
                col[c] = M("small_font-regular_text_3", heads[c]);
                foreach (var cells in rows) col[c] = Mathf.Max(col[c], M(cells.Style[c], cells.Text[c]));
            }
            // The income column folds first, then the orders column, each only while the total is
            // still above room: with room 388, a need of 420 folds income, and orders too if it
            // stays above.
            foreach (int c in new[] { 5, 4 })
                if (Need() > room) folded[c] = true;
            var left = new float[6];
            // Visible columns are placed right to left from 6 inside the right edge; the tier
            // column takes whatever width is left.
            float edge = full - 6f;
            for (int c = 5; c >= 1; c--)
            {
                if (folded[c]) continue;
                left[c] = edge - col[c];
                edge = left[c] - 10f;
            }
            left[0] = 6f;
            col[0] = Mathf.Max(col[0], edge - 6f);
            var box = Widgets.Panel(content, "CardBox", Card.BoxColor, false);
            parts.Add(box.gameObject);
            float boxTop = y;
            y += 2f;
            float headH = 0f;
            var headCells = new List<(TMP_Text label, int col)>();
            // Headers of folded columns are not drawn.
            for (int c = 0; c < 6; c++)
            {
                if (folded[c]) continue;
                var h = Widgets.Label(content, "TierHead", "small_font-regular_text_3", c == 0 ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight);
                parts.Add(h.gameObject);
                h.text = heads[c];
                h.overflowMode = TextOverflowModes.Ellipsis;
                headH = Mathf.Max(headH, Lay.Pitch(h));
                if (tipKeys[c].Length > 0)
                {
                    string key = tipKeys[c];
                    HoverTip.Attach(h, () => TraderText.Get(key));
                }
                headCells.Add((h, c));
            }
            // The header's pad tip joins the tips of the visible columns.
            if (Widgets.PadStops && headCells.Count > 0)
            {
                var tipLines = new List<string>();
                foreach (var (_, c) in headCells)
                    if (tipKeys[c].Length > 0) tipLines.Add(SearchText.Plain(heads[c]) + ": " + TraderText.Get(tipKeys[c]));
                string headTipAll = string.Join("\n\n", tipLines);
                Widgets.RowStop(content, "TierHead", 0f, y, full, headH + 2f, () => headTipAll, null, null, headCells[0].label.transform, out var headStop);
                parts.Add(headStop);
            }
            foreach (var (label, c) in headCells) Lay.LineBox(label, left[c], y, col[c], headH);
            y += headH + 2f;
            for (int i = 0; i < rows.Count; i++)
            {
                var cells = rows[i];
                float rowTop = y;
                // The row's cell labels are created first, so the tallest pitch is known, and then
                // placed by walking parts from first in the same column order.
                int first = parts.Count;
                GamepadNavigationItem firstIcon = null;
                float tallest = LineHeight;
                for (int c = 0; c < 6; c++)
                {
                    if (folded[c]) continue;
                    var t = Widgets.Label(content, "TierCell", cells.Style[c], c == 0 ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight);
                    parts.Add(t.gameObject);
                    t.text = cells.Text[c];
                    t.overflowMode = TextOverflowModes.Ellipsis;
                    tallest = Mathf.Max(tallest, Lay.Pitch(t));
                    if (cells.Tip[c] != null) HoverTip.Attach(t, cells.Tip[c]);
                }
                float row = Mathf.Max(20f, tallest);
                int at = first;
                for (int c = 0; c < 6; c++)
                {
                    if (folded[c]) continue;
                    var t = parts[at++].GetComponent<TMP_Text>();
                    Lay.LineBox(t, left[c], Lay.Mid(rowTop, row, Lay.Pitch(t)), col[c], Lay.Pitch(t));
                }
                y = rowTop + row;
                var foldedText = new List<string>();
                // Folded income and orders values for this row are shown as a line below it,
                // joined with a dot; empty values are left out.
                for (int c = 4; c < 6; c++)
                    if (folded[c] && cells.Text[c].Length > 0) foldedText.Add(heads[c] + ": " + cells.Text[c]);
                if (foldedText.Count > 0)
                    Line(string.Join("  · ", foldedText), "small_font-regular_text_3", left[0] + ColumnGap, full - ColumnGap - ColumnGap, true);
                // The tier's new goods follow as 26 icons at a pitch of 28, wrapping to a new line
                // when the next icon would pass the right edge.
                if (cells.Row.NewSells != null && cells.Row.NewSells.Count > 0)
                {
                    float ix = left[0] + ColumnGap, iy = y + 1f, right = full - 6f;
                    foreach (var itemId in cells.Row.NewSells)
                    {
                        if (ix + 26f > right)
                        {
                            ix = left[0] + ColumnGap;
                            iy += 28f;
                        }
                        var nav = ItemIcon(itemId, ix, iy);
                        if (firstIcon is null) firstIcon = nav;
                        ix += 28f;
                    }
                    y = iy + 26f + 3f;
                }
                // Odd rows get a band behind their first cell that covers the whole row, including
                // the folded line and the icons.
                if (i % 2 == 1)
                {
                    var band = Widgets.Panel(content, "Zebra", Card.ZebraColor, false);
                    parts.Add(band.gameObject);
                    HubWindowBuilder.Place(band.rectTransform, 0f, rowTop, full, y - rowTop);
                    band.transform.SetSiblingIndex(parts[first].transform.GetSiblingIndex());
                }
                if (Widgets.PadStops)
                {
                    var rowTips = new List<Func<string>>();
                    for (int c = 0; c < 6; c++)
                        if (!folded[c] && cells.Tip[c] != null) rowTips.Add(cells.Tip[c]);
                    // The row's pad tip joins the visible cells' tips; the first good's icon
                    // becomes the row's side button.
                    var stop = Widgets.RowStop(content, "Tier", 0f, rowTop, full, y - rowTop,
                        rowTips.Count > 0 ? () => string.Join("\n\n", rowTips.ConvertAll(f => f())) : (Func<string>)null,
                        null, null, parts[first].transform, out var stopPart);
                    parts.Add(stopPart);
                    Widgets.SideButton(stop, firstIcon);
                }
            }
            y += 2f;
            HubWindowBuilder.Place(box.rectTransform, 0f, boxTop, full, y - boxTop);
            y += 8f;
            // How the trader rises is added under the table.
            RisesBlock(s);
        }

        // A good's icon: the game's linked widget where it draws, a plain icon otherwise.
        private GamepadNavigationItem ItemIcon(string itemId, float x, float top)
        {
            string id = itemId;
            var linked = ctx?.W.Linked(content, "TierGood");
            // The linked widget is used only when the recipes view returns data for the good;
            // otherwise it is destroyed and a plain icon takes its place.
            var data = linked != null ? RecipesView.LinkedData(null, id, () => OpenItem(id)) : null;
            if (linked != null && !(data is null))
            {
                parts.Add(linked.gameObject);
                linked.Draw(data);
                HubWindowBuilder.Place((RectTransform)linked.transform, x, top, 26f, 26f);
                return linked.GetComponentInChildren<GamepadNavigationItem>();
            }
            if (linked != null) UnityEngine.Object.Destroy(linked.gameObject);
            return PlainItemIcon(id, x, top);
        }

        /// <summary>
        /// A 26 icon with the good's name as tip; both a click and pad activation open its entry.
        /// Returns the pad item from Widgets.Focusable.
        /// </summary>
        private GamepadNavigationItem PlainItemIcon(string itemId, float x, float top)
        {
            var icon = Widgets.ItemIcon(content, "TierGood", Data.Names.ItemIconOrStandIn(itemId), 26f);
            Widgets.Outline(icon, Widgets.GameOutline);
            parts.Add(icon.gameObject);
            HubWindowBuilder.Place(icon.rectTransform, x, top, 26f, 26f);
            string id = itemId;
            Func<string> tip = () => Data.Names.ItemLabel(id) ?? "";
            HoverTip.Attach(icon, tip);
            var button = icon.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => Safety.Guard("Almanac", () => OpenItem(id)));
            return Widgets.Focusable(icon.rectTransform, null, () => OpenItem(id), tip, null);
        }

        // How the trader rises: the shop upgrade with its cost, quests done or open, more story, or top tier.
        private void RisesBlock(TraderSheet s)
        {
            var rises = s.Rises;
            if (rises == null) return;
            var lines = new List<(string text, string style)>();
            // Done quests are listed, named or not; quests in progress are listed only when they
            // have a title and the trader is not at the top tier.
            foreach (var quest in rises.Quests)
            {
                if (quest.Done)
                    lines.Add((quest.Title != null ? TraderText.Format("rise_done", quest.Title) : TraderText.Get("rise_quest_unnamed"), "tiny_font-regular_text_6"));
                else if (quest.InProgress && quest.Title != null && !rises.Top)
                    lines.Add((TraderText.Format("rise_open", quest.Title), "small_font-regular_text_1"));
            }
            if (rises.MoreStory) lines.Add((TraderText.Get("rise_story"), "small_font-regular_text_3"));
            bool shop = rises.IsShop && !rises.Top;
            // Nothing to show (not top, no shop upgrade, no quest or story lines) draws no title
            // either.
            if (!rises.Top && !shop && lines.Count == 0) return;
            Line(TraderText.Get("rises_title"), "small_font_bold-sub_header_1", 0f, width);
            if (shop)
            {
                Line(TraderText.Format("rise_shop", s.Name), "small_font-regular_text_1", 0f, width, true);
                // The cost list appears only under the shop upgrade, one row per cost.
                if (rises.Cost.Count > 0)
                {
                    Line(TraderText.Get("rise_cost"), "small_font-regular_text_3", 0f, width, true);
                    foreach (var cost in rises.Cost) CostRow(cost);
                }
            }
            foreach (var (text, style) in lines) Line(text, style, 0f, width, true);
            if (rises.Top) Line(TraderText.Get("max_tier"), "small_font-regular_text_3", 0f, width, true);
        }

        /// <summary>
        /// One cost row: icon, label with ellipsis, and a have/need count such as "3/5" at the
        /// right, styled by Styles.ForCount.
        /// </summary>
        private void CostRow(CostLine c)
        {
            float top = y;
            var label = Widgets.Label(content, "OrderLine", "small_font-regular_text_1", TextAlignmentOptions.MidlineLeft);
            parts.Add(label.gameObject);
            float pitch = Lay.Pitch(label);
            float row = Mathf.Max(22f, pitch);
            var icon = Widgets.ItemIcon(content, "CostIcon", Data.Names.ItemIconOrStandIn(c.IconItem), 20f);
            Widgets.Outline(icon, Widgets.GameOutline);
            parts.Add(icon.gameObject);
            HubWindowBuilder.Place(icon.rectTransform, ColumnGap, Lay.Mid(top, row, 20f), 20f, 20f);
            string count = N(c.Have) + "/" + N(c.Need);
            // The count column is at least 40 wide; the label takes the width left between the
            // icon and the count.
            float countW = Mathf.Max(40f, Measure(label, count));
            label.text = c.Label;
            label.overflowMode = TextOverflowModes.Ellipsis;
            float textX = 36f;
            Lay.LineBox(label, textX, Lay.Mid(top, row, pitch), Mathf.Max(20f, width - textX - countW - 8f), pitch);
            Cell(count, Styles.ForCount(c.Have, c.Need), width - countW, countW, top, row, null);
            y = top + row;
        }

        /// <summary>
        /// The table that is currently showing, or null when the card is closed or the shown part
        /// is not a table.
        /// </summary>
        private WideTable ShownTable()
        {
            if (!CardShown) return null;
            if (shownPart == "sells" && sellTable != null && sellTable.Shown) return sellTable;
            if (shownPart == "buys" && buyTable != null && buyTable.Shown) return buyTable;
            return null;
        }

        private GamepadNavigationItem HeadItem()
        {
            // The part switch when it is active, otherwise the back button.
            if (partSwitch == null || !partSwitch.gameObject.activeInHierarchy) return NavOf(cardBack);
            return NavOf(partSwitch) ?? NavOf(cardBack);
        }

        /// <summary>
        /// The first active, enabled navigation item among the scroll content's parts, in drawing
        /// order.
        /// </summary>
        private GamepadNavigationItem FirstContentItem()
        {
            foreach (var go in parts)
            {
                if (go == null || !go.activeInHierarchy) continue;
                var nav = go.GetComponentInChildren<GamepadNavigationItem>();
                if (!(nav is null) && nav.enabled) return nav;
            }
            return null;
        }

        // The zone switch key moves the focus between the card's head and its body.
        private bool CardKey(GameKey key)
        {
            if (!CardShown || key != GameKey.CraftWindowZoneSwitch) return false;
            // The focus cycles: from the head to the table's first row (its head when it has no
            // rows) or to the first content item; from the table head to the first row; from
            // anywhere else back to the head.
            var focused = ctx.Nav.FocusedItem;
            bool inHead = focused != null && cardHead != null && focused.transform.IsChildOf(cardHead);
            var table = ShownTable();
            GamepadNavigationItem next;
            if (inHead) next = table == null ? FirstContentItem() : table.FirstRowItem() ?? table.FirstHeadItem();
            else if (table != null && table.InHead(focused)) next = table.FirstRowItem();
            else next = HeadItem();
            if (next != null) ctx.Nav.SetFocusedItem(next);
            // The key is taken while the card shows, even when there is nowhere to move.
            return true;
        }

        private bool CardBack()
        {
            // Back closes the card only under a gamepad; otherwise the page handles it.
            if (!CardShown || !LazyInput.IsGamepadActive) return false;
            BackToList();
            return true;
        }

        private List<LazyGameKeyTip> CardTips()
        {
            var tips = new List<LazyGameKeyTip>();
            if (CardShown)
                tips.Add(new LazyGameKeyTip(GameKey.CraftWindowZoneSwitch, LLBase.L("tip_switch"), true, true, false));
            return tips;
        }

        private void CardTick()
        {
            if (!CardShown) return;
            // The mouse back button also closes the card, and the table is not ticked in that
            // frame.
            if (RecipesView.MouseBack())
            {
                BackToList();
                return;
            }
            ShownTable()?.Tick();
        }

        /// <summary>
        /// Tears down the card widgets and tables and drops the references. cardVendor and cardPart
        /// are static and survive.
        /// </summary>
        private void CardTeardown()
        {
            ClearCardParts();
            sellTable?.Teardown();
            buyTable?.Teardown();
            sellTable = null;
            buyTable = null;
            partSwitch = null;
            cardBack = null;
            cardHead = null;
            cardTableArea = null;
            sectionArea = null;
            sheet = null;
            shownPart = null;
            rowNav.Clear();
            searchListed = null;
        }

        /// <summary>
        /// The text, style and tip of a tier row's six columns, with the row's data for its new
        /// goods.
        /// </summary>
        private sealed class TierCells
        {
            internal TierRow Row;
            internal readonly string[] Text = new string[6];
            internal readonly string[] Style = new string[6];
            internal readonly Func<string>[] Tip = new Func<string>[6];
        }

        // Tints a trader row while the pointer is over it.
        private sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal Image Tint;

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (Tint != null) Tint.color = Widgets.FocusShade;
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                // The tint is reset only while it still has the focus shade, so a colour set
                // elsewhere in the meantime is kept.
                if (Tint != null && Tint.color == Widgets.FocusShade) Tint.color = new Color(1f, 1f, 1f, 0f);
            }
        }
    }
}
