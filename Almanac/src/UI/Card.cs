/*
 * Builds the scrollable detail card the Almanac shows for one target string: a recipe entry, an
 * item, an item not known yet, a zombie or the raising station. Render destroys the widgets of the
 * previous rendering, resets the per-render state (entry, itemId, the sources cache, the layout
 * cursor y) and picks a branch from the target's prefix. It then calls one drawing method per
 * section in a fixed order, and each method places its widgets at y and moves y down past them.
 * Most sections run through Guard, so one that throws is logged and left out while the rest is
 * still drawn. Finish lines up the count and value columns collected while drawing and sizes the
 * scroll content to the final y. Buttons, switches and fold toggles change page-wide or static
 * state, then call Render again on the same target with the scroll position kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Almanac.Data;

namespace Almanac.UI
{
    /// <summary>
    ///     One card of the page: a recipe, an item, a zombie or the raising station - what it is, what it
    ///     needs, where it comes from and what it is used for. Every row is placed by hand, with
    ///     <see cref="y" /> carried from one part to the next, and every label is measured before it is
    ///     placed, so a long name is wrapped or cut instead of being drawn over the line below it.
    /// </summary>
    internal sealed class Card
    {
        /// <summary>
        /// The margin kept at both sides of the card and inside every box; most inner widths are
        /// width - 2 * Pad.
        /// </summary>
        private const float Pad = 2f;
        /// <summary>
        /// Used in the zombie body view as the left offset of the lead lines and as the indent of
        /// better-organ rows.
        /// </summary>
        private const float LineHeight = 16f;
        /// <summary>
        /// Vertical space added after every section, below its box.
        /// </summary>
        private const float SectionGap = 8f;
        /// <summary>
        /// Side of the header icon and of each need cell; header and need rows are at least this
        /// tall.
        /// </summary>
        private const float CellSize = 42f;
        /// <summary>
        /// Side of the small icons inside rows; also the smallest width of the value column that
        /// Finish lines up.
        /// </summary>
        private const float LineIcon = 24f;
        /// <summary>
        /// Smallest row height in tables and lists, and the floor for several label and button
        /// widths.
        /// </summary>
        private const float IconRow = 20f;

        /// <summary>The largest amount the amount switch offers.</summary>
        internal const int MaxAmount = 50;

        /// <summary>
        /// Starting height of the action buttons; NeededHeight can make a button taller than this
        /// when its label needs it.
        /// </summary>
        private const float ButtonHeight = 26f;
        /// <summary>
        /// Height of the amount and alternative switches; also the distance from a row icon's left
        /// edge to the text beside it.
        /// </summary>
        private const float SwitchHeight = 22f;
        private const float Inset = 3 * Pad;

        // A part with more rows than this can be folded.
        private const int FoldRows = 8;

        // An icon grid with more rows than this can be folded.
        private const int FoldGridRows = 2;

        // The gap under the rule above a table's total row.
        internal const float TotalRuleGap = 3 * Pad;

        /// <summary>
        /// The page's shared services: the widget factory (W), gamepad navigation and Reinit, which
        /// the card calls after a re-render caused by one of its own controls.
        /// </summary>
        private readonly PageContext ctx;
        /// <summary>
        /// The view hosting the card: stock snapshot, search query, history for the back button,
        /// navigation to other cards and pin notifications.
        /// </summary>
        private readonly ICardHost view;
        /// <summary>
        /// The target drawn last; every button and switch callback re-renders this string, so it
        /// must be set before the widgets of a rendering are made.
        /// </summary>
        private string shown;
        /// <summary>
        /// The rect the card lives in; SetShown toggles its GameObject and its width fixes the
        /// card's width.
        /// </summary>
        private readonly RectTransform area;
        /// <summary>
        /// The scroll list's content rect; every widget is parented here, and Finish sets its
        /// height from y.
        /// </summary>
        private readonly RectTransform content;
        private readonly ScrollRect scroll;
        /// <summary>
        /// Read once from the area in the constructor; every horizontal position and width below is
        /// derived from this value.
        /// </summary>
        private readonly float width;
        /// <summary>
        /// The first gamepad stop of the current rendering; each drawing step sets it only while it
        /// is still null, so the topmost focusable widget is the one handed out.
        /// </summary>
        private GamepadNavigationItem firstItem;

        // The card's recipe, looked up once per render.
        private Entry entry;

        // The item the card is about, by id.
        private string itemId;
        /// <summary>
        /// Layout cursor: the top of the next row, in pixels down from the content's top edge.
        /// Every drawing method places its widgets at y and leaves it at the bottom of what it
        /// drew.
        /// </summary>
        private float y;

        // Where the item comes from, read once per render.
        private List<SourceLine> sources;

        // How many search hits the card has marked.
        private int highlighted;

        // The talent whose perk tree a zombie card shows, remembered while the game runs.
        private static string perkTalent;

        /// <summary>
        ///     Adds a button to one chest row of the "where it is" table. The answer is the label of the
        ///     button and what it does when pressed; null leaves the row without one.
        /// </summary>
        internal static Func<ChestInfo, ChestRowAction> ChestRowButtons { get; set; }

        /// <summary>
        /// Every GameObject created for the current rendering; Clear destroys all of them before
        /// the next rendering starts.
        /// </summary>
        private readonly List<GameObject> parts = new List<GameObject>();

        private bool rowFits = true;

        // Label and count pairs whose count column is lined up once the card is drawn.
        private readonly List<(TMP_Text, TMP_Text)> countRows = new List<(TMP_Text, TMP_Text)>();

        // The same for values, whose column takes at most 55 % of the line.
        private readonly List<(TMP_Text, TMP_Text)> valueRows = new List<(TMP_Text, TMP_Text)>();

        /// <summary>
        /// Creates the scroll list inside the area once; renders only replace what is inside its
        /// content rect.
        /// </summary>
        internal Card(PageContext ctx, RectTransform area, ICardHost view)
        {
            this.ctx = ctx;
            this.view = view;
            this.area = area;
            width = area.sizeDelta.x;
            // The content rect returned here is the parent of every widget the card makes.
            content = HubWindowBuilder.ScrollList(area, "AlmanacCardScroll", 0f, 32f);

            // The card sizes its own content; the scroll only has to follow the focused row.
            scroll = content.parent.parent.GetComponent<ScrollRect>();
            // The scroll rect is two levels above the content (content, viewport, scroll), which
            // is how ScrollList builds it.
            HubWindowBuilder.FollowFocus(scroll, ctx.Nav);
        }

        /// <summary>
        /// Formula entries and plain item cards (no entry) cannot be pinned; this also decides
        /// whether the pin button and the amount switch appear.
        /// </summary>
        internal bool CanPin => entry != null && entry.Kind != EntryKind.Formula;
        /// <summary>
        /// Asks the store every time, so it reflects pins changed elsewhere since the last render.
        /// </summary>
        internal bool IsPinned => entry != null && Store.IsPinned(entry.Key);
        internal GamepadNavigationItem FirstItem() => firstItem;

        internal void Hide()
        {
        }

        internal void Teardown() => Clear();
        internal void Tick()
        {
        }
        internal void SetShown(bool on)
        {
            // Only calls SetActive when the state actually changes.
            if (area.gameObject.activeSelf != on) area.gameObject.SetActive(on);
        }
        /// <summary>
        /// Pins with the amount currently chosen on the switch; a second call unpins. The re-render
        /// keeps the scroll so the button label flips in place, then the view is told so its pin
        /// list can update.
        /// </summary>
        internal void TogglePin()
        {
            // Does nothing for cards that cannot be pinned, so a stale callback cannot pin a
            // formula or an item.
            if (!CanPin) return;
            if (IsPinned) Store.Unpin(entry.Key, null);
            else Store.PinEntry(entry.Key, RecipesView.Amount, null);
            Render(shown, true);
            view.PinsChanged();
        }
        /// <summary>
        /// Removes everything the last rendering made and resets the per-render bookkeeping; Render
        /// calls it before drawing anything.
        /// </summary>
        private void Clear()
        {
            // Deactivated first because Object.Destroy only takes effect at the end of the frame;
            // without it the old widgets would still be drawn and hit for the rest of this frame.
            // Null entries are skipped.
            foreach (var p in parts)
                if (p != null) { p.SetActive(false); UnityEngine.Object.Destroy(p); }
            parts.Clear();
            // The column lists hold labels of the old rendering; Finish would otherwise line up
            // destroyed widgets.
            countRows.Clear();
            valueRows.Clear();

            // Every render starts without a navigation point, so the new rendering supplies its own.
            firstItem = null;
            // The count of search hits marked in mix boxes starts again at zero for each
            // rendering.
            highlighted = 0;
        }

        /// <summary>
        ///     Remembers a widget as part of the card, so the next render takes it away.
        /// </summary>
        private T Keep<T>(T c) where T : Component
        {
            // Registers the GameObject so Clear destroys it; returning the component lets creation
            // and registration share one expression.
            parts.Add(c.gameObject);
            return c;
        }

        /// <summary>
        /// Draws the card for target, replacing whatever was shown. Targets are "raise",
        /// "zombie:&lt;uid&gt;", "unknown:&lt;id&gt;", "entry:&lt;key&gt;" or "item:&lt;id&gt;";
        /// anything else (or null) shows the pick hint. With keepScroll the old scroll position is
        /// restored after drawing, clamped to the new height.
        /// </summary>
        internal void Render(string target, bool keepScroll = false)
        {
            // How long drawing the card took, logged over 100 ms.
            var watch = Stopwatch.StartNew();

            // The scroll position survives a re-render of the same card; anything else starts at the top.
            Vector2? keep = keepScroll ? (Vector2?)content.anchoredPosition : null;
            // Set before Clear and before any widget exists, because the callbacks of the new
            // widgets re-render shown.
            shown = target;
            // Clearing happens after the scroll position was read, so a re-render can still put
            // the view back where it was.
            Clear();
            y = 0f;
            // Entry, item id and the sources cache belong to the previous target and must not leak
            // into this one; SourcesOf only reads again when sources is null.
            entry = null;
            itemId = null;
            sources = null;
            // Zombie and raising cards are handled entirely by RenderZombie; true means it drew
            // the card and nothing else applies.
            if (RenderZombie(target))
            {
                Finish(keep);
                return;
            }
            // An item the player has not discovered: only its icon, name and a not-known note are
            // drawn.
            if (target != null && target.StartsWith("unknown:", StringComparison.Ordinal))
            {
                // The id after the prefix, e.g. "unknown:abc" gives "abc".
                var stale = target.Substring("unknown:".Length);
                Guard("unknown", () => NotKnown(stale));
                Finish(keep);
                return;
            }

            // "entry:<key>" looks the recipe up and shows its output item too; an unknown key
            // leaves both null and falls through to the pick hint.
            if (target != null && target.StartsWith("entry:", StringComparison.Ordinal))
            {
                // A missing recipe gives null, and the ?. below keeps itemId null as well.
                entry = Recipes.Get(target.Substring("entry:".Length));
                itemId = entry?.OutputId;
            }
            else if (target != null && target.StartsWith("item:", StringComparison.Ordinal))
                itemId = target.Substring("item:".Length);

            // Nothing to show: a hint to pick something.
            if (entry == null && (itemId == null || Names.ItemName(itemId) == null))
            {
                // Shown when there is neither a recipe nor an item with a name, e.g. for a null
                // target or an item id the game does not know.
                Text(Strings.Get("pick_hint"), "small_font-regular_text_3", true, Pad);
                Finish(keep);
                return;
            }

            // A part that breaks says so and leaves the rest drawn.
            try
            {
                // Header and Buttons are not wrapped in Guard; if either throws, the catch below
                // logs it and adds the failure line under what was drawn so far.
                Header();
                Buttons();
                // Each guarded part that throws is left out and the following parts still draw.
                Guard("facts", Facts);
                Guard("whofits", WhoFits);
                Guard("workers", WorkersHere);
                // The "where it is" table and the study table belong to item cards only; recipe
                // cards show needs instead.
                if (entry == null && itemId != null) Guard("item", ItemFacts);

                // A recipe without needs gets neither the needs list nor the gather tree.
                if (entry != null && entry.Needs.Count > 0)
                {
                    Needs();
                    GatherList();
                }

                // Only formula cards list the mixes found for them.
                if (entry?.Kind == EntryKind.Formula) Guard("mixes", MixesFound);

                // Draws nothing unless the entry is a blueprint whose stations make known recipes.
                MakesHere();          // blueprint - what its stations make
                Guard("grows", GrowsHere);

                // Yields, used-in, comes-from and other uses all describe an item, so they need an
                // item id; a recipe card passes its output id here.
                if (itemId != null)
                {
                    Guard("yields", Yields);
                    UsedIn();
                    ComesFrom();
                    OtherUses();
                }

                // Draws nothing unless the entry is a craft recipe.
                ChangedBy();            // recipe - perks that change it
            }
            catch (Exception e)
            {
                Kit.Log.LogError($"Drawing an Almanac card failed: {e}");
                // Drawn at the current y, under the parts that did render.
                Text(Strings.Get("card_failed"), "small_font-regular_text_not_enough", true, Pad);
            }

            // Finish also runs after a failure, so the content height still matches what was drawn
            // and the scroll range stays correct.
            Finish(keep);
            // Only slow renders are logged, with the target and the time it took.
            if (watch.ElapsedMilliseconds > 100)
                Diag.Log($"Almanac card drawn: {target} in {watch.ElapsedMilliseconds} ms.");
        }

        /// <summary>
        /// Ends a rendering; it must run after every row is placed, because each column's width is
        /// the widest of all its values.
        /// </summary>
        private void Finish(Vector2? keep = null)
        {
            // Count column: at least 40 px, with no share cap (1 means the whole width).
            CountColumn(countRows, 40f, 1f);
            // Value column of source rows: at least LineIcon wide and at most 55 % of the card.
            CountColumn(valueRows, LineIcon, 0.55f);
            // Height is y plus a 2 px margin; the width is 0 because the content stretches with
            // its parent.
            content.sizeDelta = new Vector2(0f, y + 2f);
            // Without a kept position the card always opens at the top.
            content.anchoredPosition = Vector2.zero;
            if (!keep.HasValue) return;
            RectTransform viewport = content.parent as RectTransform;
            if ((object)viewport == null) return;
            // The largest scroll offset is content height minus viewport height. For example, 500
            // px of content in a 300 px viewport allows 200, so an old offset of 260 comes back as
            // 200 and a card that now fits shows from the top.
            float max = Mathf.Max(0f, content.sizeDelta.y - viewport.rect.height);
            content.anchoredPosition = new Vector2(0f, Mathf.Clamp(keep.Value.y, 0f, max));
        }

        /// <summary>
        /// Top row of a recipe or item card: an icon, the name and a subtitle, with the text
        /// centred against the 42 px icon.
        /// </summary>
        private void Header()
        {
            // Kept so the text and the row height are measured from the row's top even after y
            // moves.
            float top = y;
            Component icon = null;
            string id = entry != null ? entry.OutputId : itemId;
            bool drawn = false;
            // The item cell with its count is used only when the id is a known item and the card
            // is about the item itself, a craft or a formula; buildings and town projects fall
            // through to the linked icon.
            if (id != null && Names.Item(id) != null && (entry == null || entry.Kind == EntryKind.Craft || entry.Kind == EntryKind.Formula))
            {
                UIItemCell cell = ctx.W.Cell(content, "CardCell");
                if (cell != null)
                {
                    Keep(cell);
                    (int, int)? made = entry != null ? Tree.YieldOf(entry) : null;
                    // The count drawn in the cell is the recipe's output count (Item2); 0 or no
                    // yield shows 1.
                    cell.Draw(new Item(id, made.HasValue && made.Value.Item2 > 0 ? made.Value.Item2 : 1), false, -1, true, 1, false, 0, true, false, false, ItemRelatedWidgetState.Gamepad, false);
                    HubWindowBuilder.Place((RectTransform)cell.transform, Pad, y, CellSize, CellSize);
                    // NoStop keeps the cell from being a gamepad stop of its own; the header row
                    // stop below covers it.
                    Widgets.NoStop(cell);
                    icon = cell;
                    drawn = true;
                }
            }
            if (!drawn)
            {
                // Fallback icon for buildings, town projects and items whose cell could not be
                // made.
                LinkedEntityWidget linked = ctx.W.Linked(content, "CardIcon");
                if (linked != null)
                {
                    Keep(linked);
                    // The item id is passed only when there is no entry; the empty action means
                    // pressing the header icon does nothing.
                    LinkedEntityWidgetData data = RecipesView.LinkedData(entry, entry == null ? itemId : null, () => { });
                    if (data != null) linked.Draw(data);
                    HubWindowBuilder.Place((RectTransform)linked.transform, Pad, y, CellSize, CellSize);
                    Widgets.NoStop(linked);
                    icon = linked;
                }
            }
            // Text starts 50 px in: the icon runs from Pad (2) to 44, plus a 6 px gap.
            float left = 50f;
            TMP_Text name = Keep(Widgets.Label(content, "CardName", "small_font_bold-sub_header_2", TextAlignmentOptions.MidlineLeft));
            name.text = entry?.Name ?? Names.ItemName(itemId) ?? "?";
            name.overflowMode = TextOverflowModes.Ellipsis;
            // The name line is at least 18 px tall, even when the font reports a smaller pitch.
            float namePitch = Mathf.Max(18f, Lay.Pitch(name));
            string subtitle = null;
            // Reading the subtitle can throw; the header is then drawn with the name alone and a
            // one-time warning is logged.
            try
            {
                // Recipe cards use their group title; item cards use their first source.
                subtitle = entry != null ? RecipesView.GroupTitle(entry, null) : ItemSubtitle();
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.card.subtitle", "The card's subtitle could not be read: " + e.Message);
            }
            TMP_Text sub = null;
            float subPitch = 0f;
            if (!string.IsNullOrEmpty(subtitle))
            {
                sub = Keep(Widgets.Label(content, "CardSub", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                sub.text = subtitle;
                sub.overflowMode = TextOverflowModes.Ellipsis;
                subPitch = Lay.Pitch(sub);
            }
            // Name and subtitle together are centred against the icon's height; the clamp keeps
            // the text from starting above the row when the two lines are taller than the icon.
            float textTop = Lay.Mid(top, CellSize, namePitch + subPitch);
            if (textTop < top) textTop = top;
            Lay.LineBox(name, left, textTop, width - left - Pad, namePitch);
            if (sub != null) Lay.LineBox(sub, left, textTop + namePitch, width - left - Pad, subPitch);
            // The row ends at the lower of the text bottom and the icon bottom, plus 4 px. For
            // example, with the icon at top 0, 42 px tall, and 34 px of text starting at 4, y
            // becomes 42 + 4 = 46.
            y = Mathf.Max(textTop + namePitch + subPitch, top + CellSize) + 4f;
            // With gamepad stops on, the whole header row is one stop carrying the icon; otherwise
            // the icon's own navigation item becomes the first stop if none is set yet.
            if (Widgets.PadStops)
                RowStop("Header", 0f, top, width, y - 4f - top, null, null, icon, icon != null ? icon.transform : name.transform);
            else if (icon != null && firstItem == null)
                firstItem = icon.GetComponentInChildren<GamepadNavigationItem>(true);
        }

        /// <summary>
        /// Header calls this only when there is no entry, so the predicate always matches and the
        /// result comes from the item's first source line: its Name, else its Text, led by its lead
        /// word when it has one.
        /// </summary>
        private string ItemSubtitle()
        {
            SourceLine line = SourcesOf().Find(l => entry == null || l.EntryKey != entry.Key);
            // No sources means no subtitle; the header then shows the name alone.
            if (line == null) return null;
            string text = line.Name.Length > 0 ? line.Name : line.Text;
            if (line.Lead == null) return text;
            return LeadText(line.Lead) + " " + text;
        }

        /// <summary>
        /// Trailing colons (ASCII or full-width) and spaces are trimmed before formatting with the
        /// "lead" pattern, so a label that already ends in ':' does not get a second one.
        /// </summary>
        private static string LeadText(string lead)
        {
            return CardText.Format("lead", lead.TrimEnd(':', '\uff1a', ' '));
        }

        /// <summary>
        /// Reads the item's sources at most once per rendering; Render resets the cache by setting
        /// sources to null.
        /// </summary>
        private List<SourceLine> SourcesOf()
        {
            if (sources != null) return sources;
            try
            {
                // A card without an item gets an empty list instead of a lookup.
                sources = itemId != null ? Sources.For(itemId) : new List<SourceLine>();
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.card.sources", "Reading where an item comes from failed: " + e.Message);
                // A failed read is cached as empty too, so the failing lookup is not retried, and
                // warned about again, within the same rendering.
                sources = new List<SourceLine>();
            }
            return sources;
        }

        private void NotKnown(string id)
        {
            float top = y;
            Image image = Keep(Widgets.ItemIcon(content, "CardIcon", Names.ItemIconOrStandIn(id), CellSize));
            Widgets.Outline(image, Widgets.GameOutline);
            HubWindowBuilder.Place(image.rectTransform, Pad, y, CellSize, CellSize);
            float left = 50f;
            TMP_Text name = Keep(Widgets.Label(content, "CardName", "small_font_bold-sub_header_2", TextAlignmentOptions.MidlineLeft));
            name.text = Names.ItemName(id) ?? "?";
            float pitch = Mathf.Max(18f, Lay.Pitch(name));
            Lay.LineBox(name, left, Lay.Mid(top, CellSize, pitch), width - left, pitch);
            // Here y still equals top, so this is max(pitch, 42) + 4: the row is as tall as the
            // icon unless the name is taller.
            y = Mathf.Max(y + pitch, top + CellSize) + 4f;
            Text(PageText.Get("not_known"), "small_font_bold-sub_header_1", false, Pad);
            Text(PageText.Get("not_known_hint"), "small_font-regular_text_3", true, Pad);
        }

        /// <summary>
        /// The facts box: (label, value, widget) rows; the dim set holds indexes of rows whose
        /// value is drawn in the weaker style.
        /// </summary>
        private void Facts()
        {
            var rows = new List<(string, string, RectTransform)>();
            var dim = new HashSet<int>();
            if (entry == null && itemId != null)
            {
                string id = itemId;
                ItemDef def = Names.Item(id);
                // An id without an item definition has no facts to show and draws nothing.
                if (def == null) return;
                // Looks for a description under id + "_d", then under the base id from
                // Alchemy.BaseOf, so a variant can use its base item's text.
                string description = Names.L(id + "_d") ?? Names.L(Alchemy.BaseOf(id) + "_d");
                if (description != null)
                {
                    Text(description, "small_font-regular_text_3", true, Pad);
                    // The description is drawn above the box, with 4 px before it.
                    y += 4f;
                }
                // Only items with a positive base price get a price row.
                if (def.basePrice > 0)
                    rows.Add((CardText.Get("f_price"), Trading.FormatMoney(def.basePrice, false, " ", null), null));
                var runes = Alchemy.RunesOf(id);
                // Runes are listed only when at least one of the three counts is above zero and
                // the player knows them.
                if (runes.Item1 + runes.Item2 + runes.Item3 > 0 && Alchemy.RunesKnown(id))
                    rows.Add((Strings.Get("runes"), Alchemy.RuneText(runes), null));
            }
            else if (entry != null)
            {
                switch (entry.Kind)
                {
                    case EntryKind.Craft:
                    case EntryKind.Formula:
                    {
                        // Null when no station has a name; the row is then left out.
                        string madeAt = MadeAt();
                        if (madeAt != null) rows.Add((CardText.Get("f_made_at"), madeAt, null));
                        TalentFact(rows);
                        // A tech the player cannot see is not named.
                        TechDef tech = Recipes.VisibleTech(entry);
                        if (tech != null)
                        {
                            string techName = Names.L(tech.id);
                            if (techName != null) rows.Add((CardText.Get("f_learned"), techName, null));
                        }
                        (int, int)? made = Tree.YieldOf(entry);
                        // Two counts that differ are joined with an arrow, e.g. (1, 2) reads "1 ->
                        // 2"; equal counts show just the second, e.g. "2".
                        if (made.HasValue && made.Value.Item2 > 0)
                        {
                            string makes = made.Value.Item1 != made.Value.Item2
                                ? made.Value.Item1.ToString(CultureInfo.CurrentCulture) + " -> " + made.Value.Item2.ToString(CultureInfo.CurrentCulture)
                                : made.Value.Item2.ToString(CultureInfo.CurrentCulture);
                            rows.Add((CardText.Get("f_makes"), makes, null));
                        }
                        // A formula also lists its runes, read from the formula itself.
                        if (entry.Kind == EntryKind.Formula && entry.Formula != null)
                            rows.Add((Strings.Get("runes"), entry.Formula.GetRunesAsString(), null));
                        break;
                    }
                    case EntryKind.Building:
                    {
                        var desks = new List<string>();
                        // Stations whose desks are not reachable are skipped, and a desk name is
                        // listed once even if several stations share it.
                        foreach (string station in entry.Places)
                        {
                            if (!Recipes.ReachableDesksCached().ContainsKey(station)) continue;
                            string desk = Names.DeskName(station);
                            if (desk != null && !desks.Contains(desk)) desks.Add(desk);
                        }
                        if (desks.Count > 0) rows.Add((CardText.Get("f_desk"), string.Join(", ", desks), null));
                        if (entry.Building.HasLimits)
                            rows.Add((CardText.Get("f_limit"), entry.Building.limitMax.ToString(CultureInfo.CurrentCulture), null));
                        // The index added is rows.Count before the row is appended, i.e. the index
                        // of the "in the world" row, which is dimmed when nothing is built.
                        int built = Recipes.BuiltCount(entry);
                        if (built == 0) dim.Add(rows.Count);
                        rows.Add((GapText.Get("f_in_world"), built.ToString(CultureInfo.CurrentCulture), null));
                        break;
                    }
                    case EntryKind.TownProject:
                        // A label with no value and no widget: FactTable draws it across the whole
                        // line in the stronger style.
                        rows.Add((Strings.Get("town_project"), null, null));
                        break;
                }
            }
            FactTable(rows, dim);
        }

        /// <summary>
        /// Adds a talent row when the recipe has a talent lock above zero: the talent of the first
        /// place that names one, shown as the game's talent widget, or as text when the widget
        /// cannot be made.
        /// </summary>
        private void TalentFact(List<(string, string, RectTransform)> rows)
        {
            if (entry?.Craft == null || entry.Craft.talentLock <= 0) return;
            string talent = null;
            // The first place with a non-empty talent wins; later places are not checked.
            foreach (string place in entry.Places)
            {
                string t = GameBalance.Me.GetDataOrNull<WGODef>(place)?.talent;
                if (t != null && t.Length > 0)
                {
                    talent = t;
                    break;
                }
            }
            // No place names a talent, so no row is added.
            if (talent == null) return;
            // The game's own word is preferred, with the page's text as fallback.
            string label = Names.L("ui_talent") ?? Strings.Get("talent");
            RectTransform widget = ctx.W.Talent(content, "CardTalent", talent, entry.Craft.talentLock);
            if (widget == null)
            {
                rows.Add((label, Strings.Format("worker_needs", entry.Craft.talentLock), null));
                return;
            }
            // The widget is registered by hand so the next Clear destroys it with the rest of the
            // card.
            parts.Add(widget.gameObject);
            rows.Add((label, null, widget));
        }

        /// <summary>
        /// The stations that make the recipe, grouped by state: names in the same state share one
        /// note in brackets, e.g. two built stations in one area and one blueprint give the built
        /// names joined, then "(area)", then the blueprint's name with "(blueprint)".
        /// </summary>
        private string MadeAt()
        {
            var notes = new List<string>();
            var namesByNote = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string place in entry.Places)
            {
                string name = Names.StationName(place);
                // Places without a station name are not listed.
                if (name == null) continue;
                Recipes.Station state = Recipes.StationState(place);
                // An area is looked up only for built stations; blueprints and unbuilt stations
                // have none.
                WorldZoneData zone = state == Recipes.Station.Built ? Gates.FirstVisitedZoneOf(place) : null;
                string areaName = zone != null ? Names.AreaName(zone.id) : null;
                string note;
                // Blueprint and not built take priority; a built station shows its area, or no
                // note when the area has no name.
                if (state == Recipes.Station.Blueprint) note = " (" + Strings.Get("st_blueprint") + ")";
                else if (state != Recipes.Station.Built) note = " (" + Strings.Get("not_built") + ")";
                else note = areaName != null ? " (" + areaName + ")" : "";
                // notes keeps the order in which each note first appears, which is the order of
                // the groups in the result.
                if (!namesByNote.TryGetValue(note, out var names))
                {
                    namesByNote[note] = names = new List<string>();
                    notes.Add(note);
                }
                // A name is listed once per note even when several places share it.
                if (!names.Contains(name)) names.Add(name);
            }
            List<string> groups = notes.ConvertAll(note => RecipesView.JoinTiers(namesByNote[note], ", ") + note);
            // Null when no place had a name, so the caller leaves the row out.
            return groups.Count > 0 ? string.Join(", ", groups) : null;
        }

        /// <summary>
        /// Draws the rows as a box with two columns. A first pass creates every label and measures
        /// the widest; a second pass places each row, with the value on the right, the widget on
        /// the right, or the label across the whole line.
        /// </summary>
        private void FactTable(List<(string, string, RectTransform)> rows, HashSet<int> dim = null)
        {
            if (rows.Count == 0) return;
            float inner = width - 2 * Pad;
            var box = BeginBox();

            // The label column takes the width of the widest label once, so every value starts at the
            // same edge; at most 45 % of the line, so a long value wraps instead.
            var labels = new List<TMP_Text>();
            // The label column starts at IconRow (20 px) and grows to the widest measured label
            // plus 2.
            float labelW = IconRow;
            foreach (var (label, value, widget) in rows)
            {
                TMP_Text text = Keep(Widgets.Label(content, "FactLabel", value == null && widget == null ? "small_font-regular_text_1" : "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                text.text = label;
                labels.Add(text);
                try
                {
                    // Text can only be measured while it is active in the hierarchy; a failed or
                    // skipped measure leaves the width unchanged.
                    if (text.gameObject.activeInHierarchy)
                        labelW = Mathf.Max(labelW, Mathf.Ceil(text.GetPreferredValues(label).x) + 2f);
                }
                catch
                {
                }
            }
            // The cap: with a 300 px card, inner is 296 and the label column is at most
            // floor(133.2) = 133 px.
            labelW = Mathf.Min(labelW, Mathf.Floor(inner * 0.45f));
            for (int i = 0; i < rows.Count; i++)
            {
                var (_, value, widget) = rows[i];
                float top = y;
                TMP_Text label = labels[i];
                float pitch = Lay.Pitch(label);
                float line = Mathf.Max(IconRow, pitch + 4f);
                // Values start 8 px after the label column, which itself starts 8 px in.
                float valueX = 8f + labelW + 8f;
                // The value runs to 6 px before the box's right edge and is at least 20 px wide.
                // For example, inner 296 and labelW 100 give valueX 116 and valueW 2 + 296 - 6 -
                // 116 = 176.
                float valueW = Mathf.Max(IconRow, Pad + inner - 6f - valueX);
                if (value != null)
                {
                    // Dimmed rows draw their value in the weaker style.
                    string style = dim != null && dim.Contains(i) ? "small_font-regular_text_3" : "small_font-regular_text_1";
                    TMP_Text text = Keep(Widgets.Label(content, "FactValue", style, TextAlignmentOptions.MidlineRight));
                    text.text = value;
                    float need = valueW;
                    try
                    {
                        if (text.gameObject.activeInHierarchy)
                            need = Mathf.Ceil(text.GetPreferredValues(value).x);
                    }
                    catch
                    {
                    }
                    // Fits on one line: right-aligned and centred in the row.
                    if (need <= valueW)
                    {
                        Lay.LineBox(text, valueX, Lay.Mid(top, line, pitch), valueW, pitch);
                    }
                    else
                    {
                        // Too long for one line: drawn again from the top and wrapped; the row grows to fit.
                        parts.Remove(text.gameObject);
                        // Removed from parts as well, so the list holds only the widgets of this
                        // rendering.
                        UnityEngine.Object.Destroy(text.gameObject);
                        text = Keep(Widgets.Label(content, "FactValue", style, TextAlignmentOptions.TopRight));
                        text.text = value;
                        text.textWrappingMode = TextWrappingModes.Normal;
                        text.overflowMode = TextOverflowModes.Overflow;
                        float height = Measure(text, valueW);
                        float textTop = Lay.WrapTop(text, top + 2f, pitch);
                        HubWindowBuilder.Place(text.rectTransform, valueX, textTop, valueW, height);
                        // The row grows to the wrapped block's bottom plus 4 px, measured from the
                        // row's top.
                        line = Mathf.Max(line, textTop + height - top + 4f);
                    }
                }
                else if (widget != null)
                {
                    // The widget keeps its own size; the row only grows to hold it.
                    Vector2 size = widget.rect.size;
                    line = Mathf.Max(line, size.y + 2f);
                    // Right-aligned 6 px inside the box and centred in the row; moved to the end
                    // of the sibling list so it draws over the shading.
                    HubWindowBuilder.Place(widget, Pad + inner - 6f - size.x, Lay.Mid(top, line, size.y), size.x, size.y);
                    widget.SetAsLastSibling();
                }
                // The label never wraps; one that is too long is cut with an ellipsis.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                // Rows with neither value nor widget let the label take the whole inner width
                // minus 12; the others stop at the label column.
                Lay.LineBox(label, 8f, Lay.Mid(top, line, pitch), value == null && widget == null ? inner - 12f : labelW, pitch);
                // Every second row (1, 3, ...) is shaded.
                if (i % 2 == 1)
                {
                    Image shade = Keep(Widgets.Panel(content, "FactShade", ZebraColor, false));
                    HubWindowBuilder.Place(shade.rectTransform, Pad, top, inner, line);
                    // Moved to the label's sibling index, so it sits just before the label and
                    // draws behind it.
                    shade.transform.SetSiblingIndex(label.transform.GetSiblingIndex());
                }
                // The next row starts right below this one; rows have no gap between them.
                y = top + line;
            }
            // The box starts at Pad so its edges line up with the rows.
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>
        /// The button row: pin (when the card can be pinned), the amount switch (when it can be
        /// pinned and has needs) and back (when there is history). When the row is too wide, the
        /// switch gives room first, then both buttons are measured again with smaller minimums.
        /// </summary>
        private void Buttons()
        {
            GameButton pin = CanPin ? ctx.W.Button(content, "Pin", CardText.Get(IsPinned ? "unpin_short" : "pin_short"), TogglePin) : null;
            GameButton back = view.HasHistory ? ctx.W.Button(content, "Back", Strings.Get("back"), () => view.StepBack()) : null;
            // Without pin and back, no row and no switch are drawn.
            if (pin == null && back == null) return;
            // Both buttons share the taller of their needed heights.
            float height = Mathf.Max(pin?.NeededHeight(ButtonHeight) ?? ButtonHeight, back?.NeededHeight(ButtonHeight) ?? ButtonHeight);

            // How many of the recipe to make; a pinned recipe follows the switch.
            UISwitchButton amount = null;
            string[] choices = null;
            if (CanPin && entry != null && entry.Needs.Count > 0)
            {
                // Choices are "x1" to "x50"; the switch index is the amount minus 1.
                choices = new string[MaxAmount];
                for (int n = 0; n < MaxAmount; n++) choices[n] = "x" + (n + 1).ToString(CultureInfo.CurrentCulture);
                amount = ctx.W.Switch(content, "Amount", choices, RecipesView.Amount - 1, choice =>
                {
                    // The amount is shared by the whole page; a pinned recipe is pinned again with
                    // the new amount so the pin follows the switch.
                    RecipesView.Amount = choice + 1;
                    if (entry != null && Store.IsPinned(entry.Key)) Store.PinEntry(entry.Key, RecipesView.Amount, null);
                    // Re-rendered with the scroll kept, so the needs and gather counts update in
                    // place.
                    Render(shown, true);
                    ctx.Reinit();
                }, false);
            }

            float room = width - 2 * Pad;
            // Each button is at least 60 px and no wider than the row.
            float pinW = pin?.NeededWidth(60f, room, IconRow) ?? 0f;
            float backW = back?.NeededWidth(60f, room, IconRow) ?? 0f;
            float amountW = amount != null ? 96f : 0f;
            // Pin, a 6 px gap when the pin is there, the switch, then 12 px and back. For example,
            // pin 70, switch 96 and back 60 give 70 + 6 + 96 + 12 + 60 = 244.
            float RowWidth() => pinW + (amount != null ? (pin != null ? 6f : 0f) + amountW : 0f) + (back != null ? 12f + backW : 0f);
            if (amount != null)
            {
                // The switch is placed at the left edge first; its final x is set below once the
                // pin button's width is known.
                Keep(amount);
                HubWindowBuilder.Place((RectTransform)amount.transform, Pad, Lay.Mid(y, height, SwitchHeight), amountW, SwitchHeight);
                Center(amount, amountW);
            }

            // When the row does not fit, the switch gives up room first, then the buttons shrink.
            if (RowWidth() > room && amount != null && choices != null)
            {
                // The switch's width cannot fall below what its choices need; a need of 0 leaves
                // it unchanged.
                float need = Widgets.SwitchNeededWidth(amount, choices);
                // Shrinks by the overflow but not below the need. For example, amountW 96, need 70
                // and 20 px too many give 76; 40 px too many give 70.
                if (need > 0f) amountW = Mathf.Max(need, Mathf.Min(amountW, amountW - (RowWidth() - room)));
            }
            if (RowWidth() > room)
            {
                // Second try: both buttons measured again with a minimum of 40 and a padding
                // argument of 10 instead of 20.
                pinW = pin?.NeededWidth(40f, room, 10f) ?? 0f;
                backW = back?.NeededWidth(40f, room, 10f) ?? 0f;
            }
            rowFits = RowWidth() <= room;
            float x = Pad;
            if (pin != null)
            {
                Keep(pin.Rect);
                // The pin sits at the left; the switch follows 6 px after it.
                HubWindowBuilder.Place(pin.Rect, x, y, pinW, height);
                x += pinW + 6f;
                // The pin becomes the first gamepad stop unless the header already supplied one.
                if (firstItem == null) firstItem = pin.Lazy?.GetComponent<GamepadNavigationItem>();
            }
            if (amount != null)
            {
                HubWindowBuilder.Place((RectTransform)amount.transform, x, Lay.Mid(y, height, SwitchHeight), amountW, SwitchHeight);
                Center(amount, amountW);
            }
            if (back != null)
            {
                Keep(back.Rect);
                // Back is aligned to the right edge, whatever is left of it.
                HubWindowBuilder.Place(back.Rect, width - Pad - backW, y, backW, height);
                // The back button's tip names where it goes; null (no readable name) leaves it
                // without a tip.
                string name = TitleOf(view.PreviousTarget);
                if (name != null)
                {
                    HoverTip.AttachTo(back.Go, () => CardText.Format("back_to", name), null);
                    HoverTip.OnFocus(back.Lazy != null ? back.Lazy.GetComponent<GamepadNavigationItem>() : null, back.Rect, () => CardText.Format("back_to", name), null);
                }
            }
            y += height + 6f;
        }

        /// <summary>
        /// A readable name for a target, used by the back button's tip: the zombie or raising title
        /// first, then the recipe name or the item label by prefix; null for anything else.
        /// </summary>
        private static string TitleOf(string target)
        {
            if (target == null) return null;
            string zombie = ZombieTitleOf(target);
            if (zombie != null) return zombie;
            if (target.StartsWith("entry:", StringComparison.Ordinal))
                return Recipes.Get(target.Substring("entry:".Length))?.Name;
            if (target.StartsWith("item:", StringComparison.Ordinal))
                return Names.ItemLabel(target.Substring("item:".Length));
            if (target.StartsWith("unknown:", StringComparison.Ordinal))
                return Names.ItemLabel(target.Substring("unknown:".Length));
            return null;
        }

        /// <summary>
        /// Re-anchors the switch's back plate and its two arrows to the middle of a switch w wide:
        /// the plate is w - 44 wide and each arrow sits at ±(w/2 - its width/2). For example, w =
        /// 96 with 20 px arrows puts them at ±38 and makes the plate 52 wide.
        /// </summary>
        private static void Center(UISwitchButton sw, float w)
        {
            var middle = new Vector2(0.5f, 0.5f);
            if (sw.transform.Find("Back") is RectTransform backPlate)
            {
                backPlate.pivot = middle;
                backPlate.anchorMax = middle;
                backPlate.anchorMin = middle;
                backPlate.anchoredPosition = Vector2.zero;
                backPlate.sizeDelta = new Vector2(w - 44f, backPlate.sizeDelta.y);
            }
            // Any of the three children missing is skipped.
            foreach (var (name, side) in new[] { ("ToLeft", -1f), ("ToRight", 1f) })
            {
                if (sw.transform.Find(name) is RectTransform arrow)
                {
                    arrow.pivot = middle;
                    arrow.anchorMax = middle;
                    arrow.anchorMin = middle;
                    arrow.anchoredPosition = new Vector2(side * (w / 2f - arrow.sizeDelta.x / 2f), 0f);
                }
            }
        }

        private float Title(string text, float rowMin = 0f)
        {
            // Returns the title row's top; the field is not needed here.
            return TitleRow(text, rowMin, 0f).Item1;
        }

        /// <summary>
        /// A section title line: 2 px above and 2 px below, with the row at least rowMin tall so a
        /// button beside the title sets the row height. reserve narrows the title to leave room for
        /// a right-side button.
        /// </summary>
        private (float top, TMP_Text field) TitleRow(string text, float rowMin, float reserve)
        {
            y += 2f;
            TMP_Text title = Keep(Widgets.Label(content, "CardTitle", "small_font_bold-sub_header_1", TextAlignmentOptions.MidlineLeft));
            title.text = text;
            title.overflowMode = TextOverflowModes.Ellipsis;
            float pitch = Lay.Pitch(title);
            float line = Mathf.Max(pitch, rowMin);
            float top = y;
            // The title is centred in the row and cut with an ellipsis when it meets the reserved
            // space.
            Lay.LineBox(title, Pad, Lay.Mid(top, line, pitch), width - 2 * Pad - reserve, pitch);
            y += line + 2f;
            // The top is returned so callers can centre buttons and column heads in the same row.
            return (top, title);
        }

        private static string Counted(string title, int count)
        {
            // A title with its count, in the "count_title" pattern.
            return CardText.Format("count_title", title, count);
        }

        private static bool IsCollapsed(string part, bool canFold)
        {
            // A part that cannot fold is always open, even if the player folded it when it was
            // longer; the stored state is kept for when it can fold again.
            return canFold && collapsed.TryGetValue(part, out var value) && value;
        }

        private bool SectionTitle(string text, string part, bool canFold, GameButton extra)
        {
            // For callers that need neither the title's top nor the fold width.
            return SectionTitle(text, part, canFold, extra, out _, out _);
        }

        /// <summary>
        ///     A part's title with its fold button and an optional extra button. True when the extra
        ///     button did not fit beside the title and is left for the caller to place.
        /// </summary>
        private bool SectionTitle(string text, string part, bool canFold, GameButton extra, out float top, out float foldW)
        {
            // The fold button's label says what pressing does: "show" when folded, "hide" when
            // open.
            bool folded = IsCollapsed(part, canFold);
            GameButton fold = null;
            if (canFold)
            {
                fold = ctx.W.Button(content, "Fold_" + part, CardText.Get(folded ? "show" : "hide"), () =>
                {
                    // Reads the raw stored state (canFold true) and flips it; the state is static
                    // and keyed by part name, so it holds for every card and every later render.
                    collapsed[part] = !IsCollapsed(part, true);
                    Diag.Log("Almanac card: " + part + " " + (collapsed[part] ? "folded" : "opened") + ".");
                    Render(shown, true);
                    ctx.Reinit();
                });
            }
            // Row height is the taller of the two buttons; with neither it is 0, and the title row
            // takes the text's own pitch.
            float buttonH = Mathf.Max(fold?.NeededHeight(SwitchHeight) ?? 0f, extra?.NeededHeight(SwitchHeight) ?? 0f);
            // The fold button is at most half the card wide.
            float foldWidth = fold != null ? fold.NeededWidth(60f, Mathf.Floor(width / 2f), IconRow) : 0f;
            float extraW = extra != null ? extra.NeededWidth(110f, width - 2 * Pad, IconRow) : 0f;
            // The title leaves the fold button's width plus 6 px free at the right.
            var (titleTop, title) = TitleRow(text, buttonH, foldWidth > 0f ? foldWidth + 6f : 0f);
            top = titleTop;
            foldW = foldWidth;
            // TitleRow left y at top + line + 2, so this is the row's height.
            float height = y - 2f - titleTop;
            float textW = 0f;
            try
            {
                // The title's real text width decides whether the extra button fits beside it.
                if (title.gameObject.activeInHierarchy)
                    textW = Mathf.Ceil(title.GetPreferredValues(text).x);
            }
            catch
            {
            }
            float right = width - Pad;
            if (fold != null)
            {
                Keep(fold.Rect);
                // The fold button is right-aligned and centred in the title row; the space left
                // for the extra button shrinks by its width plus 6.
                HubWindowBuilder.Place(fold.Rect, right - foldWidth, Lay.Mid(titleTop, height, buttonH), foldWidth, buttonH);
                right -= foldWidth + 6f;
            }
            if (extra == null) return false;
            // Kept even when it does not fit here, because the caller then places it.
            Keep(extra.Rect);
            // Fits when the title text, an 8 px gap and the button fit before the fold button; the
            // title is then narrowed to end 6 px before the button.
            if (textW + 8f + extraW <= right - Pad)
            {
                HubWindowBuilder.Place(extra.Rect, right - extraW, Lay.Mid(titleTop, height, buttonH), extraW, buttonH);
                title.rectTransform.sizeDelta = new Vector2(Mathf.Max(IconRow, right - extraW - 6f - Pad), title.rectTransform.sizeDelta.y);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The box panel is created before the rows so it is an earlier sibling and draws behind
        /// them; its size is set in EndBox once the rows are placed.
        /// </summary>
        private (Image back, float topMark) BeginBox()
        {
            Image back = Keep(Widgets.Panel(content, "CardBox", BoxColor, false));
            // The box's top is y before the top padding.
            float topMark = y;
            y += Pad;
            return (back, topMark);
        }

        /// <summary>
        /// Adds the bottom padding and stretches the box from its top mark to y, from left to Pad
        /// before the right edge.
        /// </summary>
        private void EndBox((Image back, float topMark) b, float left = 2f)
        {
            y += Pad;
            HubWindowBuilder.Place(b.back.rectTransform, left, b.topMark, width - left - Pad, y - b.topMark);
        }

        /// <summary>
        /// A transparent, clickable panel over a whole row, inserted at first's sibling index so it
        /// sits just before the row's widgets; the widgets on top are click-through, so clicks
        /// reach it.
        /// </summary>
        private Image HitRow(string name, Transform first, float left, float top, float w, float h, Action open, Func<string> tip)
        {
            Image image = Keep(Widgets.Panel(content, name, new Color(1f, 1f, 1f, 0f), true));
            image.transform.SetSiblingIndex(first.GetSiblingIndex());
            HubWindowBuilder.Place(image.rectTransform, left, top, w, h);
            Button button = image.gameObject.AddComponent<Button>();
            // No transition and no uGUI navigation: the panel looks the same when pressed, and
            // gamepad moves go through Widgets.Focusable instead.
            button.transition = Selectable.Transition.None;
            button.navigation = new UnityEngine.UI.Navigation
            {
                mode = UnityEngine.UI.Navigation.Mode.None
            };
            // The click runs under Safety.Guard, so an exception from opening a card does not
            // escape the click handler.
            button.onClick.AddListener(() => Safety.Guard("Almanac", open));
            Widgets.RowTarget(image);
            Widgets.Focusable(image.rectTransform, image, open, tip, null);
            if (tip != null) HoverTip.Attach(image, tip, null);
            return image;
        }

        private Image Zebra(int index)
        {
            // Even rows get no shade. The shade is made before the row's widgets so it draws
            // behind them, and PlaceZebra sizes it once the row's height is known.
            if (index % 2 != 1) return null;
            return Keep(Widgets.Panel(content, "Zebra", ZebraColor, false));
        }

        /// <summary>
        /// An invisible, non-clickable panel used as a gamepad stop over a row. It is moved behind
        /// 'behind' when they share a parent, opens 'open' (nothing when null) and can report an
        /// icon for the focus frame.
        /// </summary>
        private GamepadNavigationItem RowStop(string name, float left, float top, float w, float h, Func<string> tip, Action open = null, Component icon = null, Transform behind = null)
        {
            Image image = Keep(Widgets.Panel(content, "Row_" + name, new Color(1f, 1f, 1f, 0f), false));
            HubWindowBuilder.Place(image.rectTransform, left, top, w, h);
            // The sibling index is taken only from a widget under the same parent; others would
            // give a meaningless index.
            if (behind != null && behind.parent == image.transform.parent)
                image.transform.SetSiblingIndex(behind.GetSiblingIndex());
            Action onOpen = open ?? (() => { });
            Func<Component> iconOf = icon != null ? (Func<Component>)(() => icon) : null;
            GamepadNavigationItem item = Widgets.Focusable(image.rectTransform, image, onOpen, tip, iconOf);
            // The first stop made in a rendering becomes the card's first item.
            if (firstItem == null) firstItem = item;
            return item;
        }

        private static void PlaceZebra(Image shade, float left, float top, float w, float h)
        {
            // Does nothing for rows that got no shade.
            if (shade != null) HubWindowBuilder.Place(shade.rectTransform, left, top, w, h);
        }

        /// <summary>
        /// A line or block of text at y. Without wrap it is one line of the text's pitch; with wrap
        /// it is measured at the available width and y moves past the whole block. right keeps
        /// space free at the right.
        /// </summary>
        private TMP_Text Text(string text, string style, bool wrap = false, float x = 2f, float indent = 0f, float right = 0f)
        {
            TMP_Text label = Keep(Widgets.Label(content, "CardText", style, wrap ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft));
            label.text = text;
            // The width runs from x plus indent to Pad before the right edge, minus 'right'.
            float w = width - x - indent - Pad - right;
            float pitch = Lay.Pitch(label);
            if (!wrap)
            {
                Lay.LineBox(label, x + indent, y, w, pitch);
                y += pitch;
                return label;
            }
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            float height = Measure(label, w);
            float top = Lay.WrapTop(label, y, pitch);
            HubWindowBuilder.Place(label.rectTransform, x + indent, top, w, height);
            // Net advance is height + (pitch - LineOf), since the WrapTop offset cancels out. For
            // example, a 42 px block with a 16 px pitch and a 14 px line moves y by 44.
            y = top + height + (pitch - Lay.LineOf(label) - (top - y));
            return label;
        }

        /// <summary>
        /// Height of t wrapped at w; w &lt;= 0 uses the rect's current width. The result is at
        /// least one line, and one line when the text is inactive or measuring fails.
        /// </summary>
        private static float Measure(TMP_Text t, float w)
        {
            if (w <= 0f) w = t.rectTransform.sizeDelta.x;
            try
            {
                if (t.gameObject.activeInHierarchy)
                    return Mathf.Max(Lay.LineOf(t), Mathf.Ceil(t.GetPreferredValues(t.text, w, 0f).y));
            }
            catch
            {
            }
            return Lay.LineOf(t);
        }

        /// <summary>
        /// Lines up one column for a whole rendering: its width is the widest value plus 2, at
        /// least min and at most maxShare of the card, right-aligned 6 px inside the box. Each
        /// label is then trimmed to end 8 px before the column.
        /// </summary>
        private void CountColumn(List<(TMP_Text, TMP_Text)> list, float min, float maxShare)
        {
            if (list.Count == 0) return;
            float columnW = min;
            foreach (var (_, value) in list)
            {
                if (value != null && value.gameObject.activeInHierarchy)
                    columnW = Mathf.Max(columnW, Mathf.Ceil(value.GetPreferredValues(value.text).x) + 2f);
            }
            // For example, on a 300 px card with counts 31.4 px wide: ceil + 2 = 34, raised to the
            // 40 px minimum, placed at x = 300 - 2 - 6 - 40 = 252.
            columnW = Mathf.Min(columnW, Mathf.Floor(width * maxShare));
            float columnX = width - Pad - 6f - columnW;
            foreach (var (label, value) in list)
            {
                // Pairs with a missing label or value are left as placed.
                if (label == null || value == null) continue;
                RectTransform valueRect = value.rectTransform;
                valueRect.anchoredPosition = new Vector2(columnX, valueRect.anchoredPosition.y);
                valueRect.sizeDelta = new Vector2(columnW, valueRect.sizeDelta.y);
                RectTransform labelRect = label.rectTransform;
                // The label keeps its own x and ends 8 px before the column, at least 20 px wide.
                labelRect.sizeDelta = new Vector2(Mathf.Max(IconRow, columnX - 8f - labelRect.anchoredPosition.x), labelRect.sizeDelta.y);
            }
        }

        /// <summary>
        /// The needs list: one row per ingredient with its cell, its name and "have/wanted" for the
        /// chosen amount. When stock is short, the places that hold more are listed under the name.
        /// </summary>
        private void Needs()
        {
            // Needs without an id are not drawn, and the title count leaves them out too.
            List<NeedItemData> needs = entry.Needs.FindAll(n => !string.IsNullOrEmpty(n.id));
            Title(Counted(Strings.Get("needs"), needs.Count), 0f);
            var box = BeginBox();
            StockSnapshot stock = view.Stock;
            // The amount is at least 1, even if the shared value is lower.
            int times = Math.Max(1, RecipesView.Amount);
            foreach (NeedItemData need in needs)
            {
                // For example, a need of 3 with amount x4 wants 12.
                int wanted = Tree.NeedCount(need, Tree.Player) * times;
                int have = stock.Have(need);
                bool isGroup = need.groupType != ItemGroup.Item;
                List<string> members = Recipes.Members(need);
                // A group need shows its first member's icon; an empty group falls back to the
                // need's own id.
                string id = isGroup && members.Count > 0 ? members[0] : need.id;
                float top = y;
                float cellX = 6f;
                Component icon = null;
                UIItemCell cell = ctx.W.Cell(content, "Need");
                // The cell is drawn only for an id the game knows as an item; otherwise the row
                // has text alone.
                if (cell != null && Names.Item(id) != null)
                {
                    Keep(cell);
                    // Drawn with the wanted count and the amount the player has.
                    cell.Draw(new Item(id, wanted), true, have, false, 1, false, 0, true, false, false, ItemRelatedWidgetState.Gamepad, false);
                    HubWindowBuilder.Place((RectTransform)cell.transform, cellX, y, CellSize, CellSize);
                    // With gamepad stops on, the row stop below covers the cell; otherwise the
                    // cell's own navigation item can become the first stop.
                    if (Widgets.PadStops)
                    {
                        Widgets.NoStop(cell);
                        icon = cell;
                    }
                    else if (firstItem == null)
                        firstItem = cell.GetComponentInChildren<GamepadNavigationItem>();
                }
                float textX = cellX + CellSize + 6f;
                string style = Styles.ForCount(have, wanted);
                TMP_Text name = Keep(Widgets.Label(content, "NeedName", style, TextAlignmentOptions.MidlineLeft));
                name.text = isGroup ? Names.GroupLabel(members) : (Names.ItemLabel(id) ?? id);
                TMP_Text count = Keep(Widgets.Label(content, "NeedCount", style, TextAlignmentOptions.MidlineRight));
                count.text = have.ToString(CultureInfo.CurrentCulture) + "/" + wanted.ToString(CultureInfo.CurrentCulture);
                HoverTip.Attach(count, () => CardText.Get("tip_have_need"), null);
                float pitch = Lay.Pitch(name);

                // What is missing here may be stored elsewhere: listed under the name.
                var elsewhere = new List<(string, string, string)>();
                // Other places are listed only when the player has fewer than wanted here.
                if (have < wanted)
                {
                    foreach (var (place, n) in stock.Elsewhere(members))
                        elsewhere.Add((place, n.ToString(CultureInfo.CurrentCulture), "small_font-regular_text_1"));
                }
                // With an elsewhere list, the name sits at the row's top so the list fits below
                // it; otherwise it is centred against the cell.
                float textTop = elsewhere.Count > 0 ? top + 2f : Lay.Mid(top, CellSize, pitch);
                Lay.LineBox(name, textX, textTop, width - textX - Pad, pitch);
                // The 40 px count box is temporary; Finish moves and sizes it with the count
                // column.
                Lay.LineBox(count, textX, textTop, 40f, pitch);
                countRows.Add((name, count));
                if (elsewhere.Count > 0)
                {
                    y = textTop + pitch + 1f;
                    // An untitled, unboxed table indented to the text, placed under the name.
                    Table(null, null, elsewhere, false, textX, false, null);
                    // The row ends at the list's end or the cell's bottom, whichever is lower,
                    // plus 2.
                    y = Mathf.Max(y, top + CellSize) + 2f;
                }
                else
                {
                    y = top + CellSize + 2f;
                }
                if (Widgets.PadStops)
                    RowStop("Need", Pad, top, width - 2 * Pad, y - top, null, null, icon, cell != null ? cell.transform : name.transform);
                // A 4 px gap between needs.
                y += 4f;
            }
            // Takes back the last row's gap so the box ends just under it.
            y -= 4f;
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>
        /// The gather tree: what to make and collect for the chosen amount, nested by depth,
        /// followed by the totals. It is shown only when at least one node has a recipe or is not
        /// learned yet, so a recipe made purely from raw items has no tree.
        /// </summary>
        private void GatherList()
        {
            List<TreeNode> nodes = Tree.Build(entry, Math.Max(1, RecipesView.Amount), view.Stock, RecipesView.Choices);
            if (!nodes.Exists(n => n.Recipe != null || n.NotLearned)) return;
            int rowCount = 0;
            int index = 0;

            // Counts the rows DrawRows will draw, with the same filter and the same descent, so
            // the fold decision matches what is drawn.
            void CountRows(List<TreeNode> list)
            {
                foreach (TreeNode node in list)
                {
                    // With only-missing on, a node with nothing missing is skipped together with
                    // its children.
                    if (RecipesView.OnlyMissing && node.Missing <= 0) continue;
                    rowCount++;
                    // Only nodes with a recipe have children to walk.
                    if (node.Recipe != null) CountRows(node.Children);
                }
            }

            void DrawRows(List<TreeNode> list)
            {
                foreach (TreeNode node in list)
                {
                    if (RecipesView.OnlyMissing && node.Missing <= 0) continue;
                    // index runs across all depths, so the zebra shading alternates through the
                    // whole tree.
                    TreeRow(node, index++);
                    if (node.Recipe != null) DrawRows(node.Children);
                }
            }

            CountRows(nodes);
            List<TreeNode> totals = Tree.Totals(nodes);
            // The part can fold when tree rows plus total rows are more than 8.
            bool canFold = rowCount + totals.Count > FoldRows;
            bool folded = IsCollapsed("gather", canFold);
            // Folded, the only-missing button is not made at all.
            GameButton onlyMissing = folded ? null : ctx.W.Button(content, "OnlyMissing", RecipesView.OnlyMissing ? Strings.Get("show_all") : Strings.Get("only_missing"), () =>
            {
                RecipesView.OnlyMissing = !RecipesView.OnlyMissing;
                Render(shown, true);
                ctx.Reinit();
            });
            // The title includes the chosen amount.
            bool buttonLeft = SectionTitle(Strings.Format("gather", RecipesView.Amount), "gather", canFold, onlyMissing);
            if (folded)
            {
                y += SectionGap;
                return;
            }
            var box = BeginBox();
            // When the button did not fit beside the title, it gets its own line inside the box.
            if (onlyMissing != null && buttonLeft)
            {
                float h = onlyMissing.NeededHeight(SwitchHeight);
                float w = onlyMissing.NeededWidth(110f, width - 2 * Pad - 12f, IconRow);
                HubWindowBuilder.Place(onlyMissing.Rect, 8f, y, w, h);
                y += h + 2f;
            }
            // index restarts for the tree, and again for the totals below, so each list has its
            // own shading.
            index = 0;
            DrawRows(nodes);
            if (totals.Count > 0)
            {
                y += 2f;
                // A heading line in front of the totals.
                Text(Strings.Get("to_gather"), "small_font_bold-sub_header_1", false, 8f, 0f, 0f);
                index = 0;
                foreach (TreeNode total in totals)
                    TreeRow(total, index++, true);
            }
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>
        /// One tree or total row: icon, name with suffixes and "have/needed". Tree rows are
        /// indented 6 + 12 per depth (depth 2 gives 30); total rows are flat at 6. A node with
        /// several recipes gets a switch below, and a pinned card can get a step-pin button.
        /// </summary>
        private void TreeRow(TreeNode n, int index, bool total = false)
        {
            float top = y;
            Image shade = Zebra(index);
            float indent = total ? 6f : 6f + n.Depth * 12f;
            List<string> members = n.IsGroup ? Recipes.Members(n.Need) : null;
            Image icon = Keep(Widgets.ItemIcon(content, "TreeIcon", Names.ItemIconOrStandIn(members != null ? Names.FirstMember(members) : n.ItemId), LineIcon));
            Widgets.Outline(icon, Widgets.GameOutline);
            string text = members == null ? (Names.ItemLabel(n.ItemId) ?? n.ItemId) : Names.GroupLabel(members);
            // "(fuel)" is appended only if the name does not already contain that word, compared
            // without case.
            if (n.IsFuel && text.IndexOf(Strings.Get("fuel"), StringComparison.CurrentCultureIgnoreCase) < 0)
                text = text + " (" + Strings.Get("fuel") + ")";
            // Tree rows with a recipe say how many crafts; a node that is not learned says so
            // instead.
            if (!total && n.Recipe != null)
                text = text + "  " + Strings.Format("make_n", n.Crafts);
            else if (n.NotLearned)
                text = text + "  " + Strings.Get("not_learned");
            // A missing item with no recipe, which has to be gathered, is in the strong style;
            // totals with nothing missing use the faint tiny style.
            string nameStyle = total && n.Missing <= 0 ? "tiny_font-regular_text_6" : (n.Missing > 0 && n.Recipe == null ? "small_font-regular_text_1" : "small_font-regular_text_3");
            // A missing count is in the "not enough" style.
            string countStyle = total && n.Missing <= 0 ? "tiny_font-regular_text_6" : (n.Missing > 0 ? "small_font-regular_text_not_enough" : "small_font-regular_text_3");
            TMP_Text name = Keep(Widgets.Label(content, "TreeName", nameStyle, TextAlignmentOptions.MidlineLeft));
            name.text = text;
            TMP_Text count = Keep(Widgets.Label(content, "TreeCount", countStyle, TextAlignmentOptions.MidlineRight));
            count.text = n.Have.ToString(CultureInfo.CurrentCulture) + "/" + n.Needed.ToString(CultureInfo.CurrentCulture);
            HoverTip.Attach(count, () => CardText.Get("tip_have_need"), null);
            if (total) HoverTip.Attach(name, () => CardText.Get("tip_total"), null);
            float pitch = Lay.Pitch(name);
            float line = Mathf.Max(IconRow, pitch + 4f);
            // The icon is pulled 4 px left of the indent and centred in the row.
            HubWindowBuilder.Place(icon.rectTransform, Pad + indent - 4f, Lay.Mid(y, line, LineIcon), LineIcon, LineIcon);
            Lay.LineBox(name, Pad + indent + IconRow, Lay.Mid(y, line, pitch), width - indent - IconRow - 2 * Pad, pitch);
            // The count box is placed at x = 0 and 40 px wide for now; Finish moves it into the
            // count column.
            Lay.LineBox(count, 0f, Lay.Mid(y, line, pitch), 40f, pitch);
            countRows.Add((name, count));
            PlaceZebra(shade, Pad, top, width - 2 * Pad, line);
            if (Widgets.PadStops)
            {
                RowStop("Tree", Pad, top, width - 2 * Pad, line, total
                    ? (Func<string>)(() => CardText.Get("tip_total") + "\n" + CardText.Get("tip_have_need"))
                    : () => CardText.Get("tip_have_need"), null, null, icon.transform);
            }
            y += line;

            // A part with more than one recipe gets a switch between them, named by their stations.
            if (!total && n.Recipe != null && n.Alternatives.Count > 1)
            {
                // Each choice is labelled by its stations' names, or the recipe's name when it has
                // none.
                List<Entry> alternatives = n.Alternatives;
                string[] labels = new string[alternatives.Count];
                for (int a = 0; a < alternatives.Count; a++)
                {
                    var stations = new List<string>();
                    foreach (string place in alternatives[a].Places)
                    {
                        string station = Names.StationName(place);
                        if (station != null && !stations.Contains(station)) stations.Add(station);
                    }
                    labels[a] = stations.Count > 0 ? RecipesView.JoinTiers(stations, " / ") : (alternatives[a].Name ?? "?");
                }
                for (int j = 0; j < labels.Length; j++)
                {
                    // A label that occurs once is left as is; every copy of a repeated label gets
                    // a " · variant" suffix when one exists, so equal station lists can be told
                    // apart.
                    if (Array.IndexOf(labels, labels[j]) == j && Array.LastIndexOf(labels, labels[j]) == j) continue;
                    string same = labels[j];
                    for (int k = 0; k < labels.Length; k++)
                    {
                        if (labels[k] != same) continue;
                        string variant = RecipesView.VariantLabel(alternatives[k], alternatives);
                        if (variant != null) labels[k] = same + " · " + variant;
                    }
                }
                // The switch starts on the node's current recipe, or the first when it is not in
                // the list. A choice is stored per item id in RecipesView.Choices, which
                // Tree.Build reads on the next render.
                UISwitchButton alt = ctx.W.Switch(content, "Alt", labels, Math.Max(0, alternatives.IndexOf(n.Recipe)), choice =>
                {
                    RecipesView.Choices[n.ItemId] = alternatives[choice].Key;
                    Render(shown, true);
                    ctx.Reinit();
                }, true);
                if (alt != null)
                {
                    Keep(alt);
                    // The switch runs from the text's start to 6 px before the right edge.
                    float altW = width - indent - IconRow - 2 * Pad - 6f;
                    HubWindowBuilder.Place((RectTransform)alt.transform, Pad + indent + IconRow, y, altW, IconRow);
                    Center(alt, altW);
                    // The station part of each label, cut before " · ", for the short forms.
                    string[] stationsOnly = new string[alternatives.Count];
                    for (int s = 0; s < alternatives.Count; s++)
                    {
                        int cut = labels[s].IndexOf(" · ", StringComparison.Ordinal);
                        stationsOnly[s] = cut > 0 ? labels[s].Substring(0, cut) : labels[s];
                    }
                    int recipes = alternatives.Count;
                    // Shorter forms offered for each choice: for example, the second of three
                    // becomes "stations · 2/3", then "2/3".
                    Widgets.FitSwitchValues(alt, labels, choice =>
                    {
                        string at = (choice + 1).ToString(CultureInfo.CurrentCulture) + "/" + recipes.ToString(CultureInfo.CurrentCulture);
                        return new[] { stationsOnly[choice] + " · " + at, at };
                    });
                    y += SwitchHeight;
                }
            }
            // Runs for total rows too, where StepPin returns at once.
            StepPin(n, total, indent);
        }

        /// <summary>
        /// A button to pin or unpin one step of a pinned recipe. It appears only when the card's
        /// own recipe is pinned, the store is not blocked and the node is another recipe; it pins a
        /// step only when something is missing, and unpins an existing step pin.
        /// </summary>
        private void StepPin(TreeNode n, bool total, float indent)
        {
            if (total || n.Recipe == null || entry == null || !Store.IsPinned(entry.Key) || Store.Blocked || n.Recipe.Key == entry.Key) return;
            string parent = entry.Key;
            string key = n.Recipe.Key;
            bool pinned = Store.FindPin(key, parent) != null;
            // Nothing missing and no existing step pin: no button.
            if (!pinned && n.Missing <= 0) return;
            // The step is pinned with its craft count, at least 1, under the card's recipe as
            // parent.
            int crafts = Math.Max(1, n.Crafts);
            GameButton button = ctx.W.Button(content, "StepPin", pinned ? BrowseText.Get("p_unpin_step") : BrowseText.Get("p_pin_step"), () =>
            {
                // Looks the pin up again when pressed, since it may have changed since the card
                // was drawn.
                if (Store.FindPin(key, parent) != null) Store.Unpin(key, parent);
                else Store.PinEntry(key, crafts, parent);
                Render(shown, true);
                view.PinsChanged();
            });
            if (button == null) return;
            Keep(button.Rect);
            float h = button.NeededHeight(IconRow);
            float w = button.NeededWidth(80f, width - indent - IconRow - 2 * Pad - 6f, IconRow);
            HubWindowBuilder.Place(button.Rect, Pad + indent + IconRow, y, w, h);
            // The button takes its own line under the row.
            y += h + 2f;
        }

        /// <summary>
        /// Runs one part of a card; an exception leaves that part out and logs a warning keyed by
        /// the part's name.
        /// </summary>
        private static void Guard(string part, Action draw)
        {
            try
            {
                draw();
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.card." + part, "A part of an Almanac card failed and is left out (" + part + "): " + e.Message);
            }
        }

        /// <summary>
        /// The item card's tables: where the item is (carried, here, other areas, with the chests
        /// of each place) and, when the item has a study, its status, cost, science and reward.
        /// </summary>
        private void ItemFacts()
        {
            string id = itemId;
            if (Names.Item(id) == null) return;
            StockSnapshot stock = view.Stock;
            ChestIndex chests = Chests.Current;
            // StockSnapshot.Get reads the count for id, e.g. 3 carried and 0 here.
            int carried = StockSnapshot.Get(stock.Carried, id), here = StockSnapshot.Get(stock.Here, id);

            // One row per place, each chest under its area on its own row.
            var rows = new List<WhereRow> { new WhereRow(BrowseText.Get("t_with_you"), N(carried), carried > 0 ? "small_font-regular_text_1" : "small_font-regular_text_3") };
            // Adds one row per chest in the area that holds the item, each carrying its chest,
            // under the area's own row.
            void AddChests(string areaName, bool isHere)
            {
                foreach (var (info, count) in chests.In(id, areaName, isHere))
                    rows.Add(new WhereRow(info.Name, N(count), "small_font-regular_text_3", info));
            }
            // The current place gets a row only when the snapshot names one.
            if (stock.HereName != null)
            {
                rows.Add(new WhereRow(BrowseText.Format("t_here", stock.HereName), N(here), here > 0 ? "small_font-regular_text_1" : "small_font-regular_text_3"));
                AddChests(stock.HereName, true);
            }
            int total = carried + here;
            // Carried and here count as places only when they hold some; every area Elsewhere
            // returns counts. For example, 3 carried, 0 here and one area with 5 give seen 2 and a
            // total row of 8.
            int seen = (carried > 0 ? 1 : 0) + (here > 0 ? 1 : 0);
            foreach (var (areaName, count) in stock.Elsewhere(id))
            {
                rows.Add(new WhereRow(areaName, N(count), "small_font-regular_text_1"));
                AddChests(areaName, false);
                total += count;
                seen++;
            }
            // A total row only when at least two places hold the item.
            if (seen >= 2) rows.Add(new WhereRow(BrowseText.Get("t_total"), N(total), "small_font_bold-sub_header_1"));
            WhereTable(rows, seen >= 2);

            // A study of the item, done or not.
            StudyRow study = Items.StudyFor(id);
            // Items without a study get no study table.
            if (study == null) return;
            // The table is titled with the study's first station, or a generic word when it has
            // none or the name is missing.
            string place = Names.StationName(study.Survey.craftsIn.Count > 0 ? study.Survey.craftsIn[0] : "") ?? BrowseText.Get("c_study");
            var facts = new List<(string, string, string)>
            {
                (BrowseText.Get("t_status"), study.Done ? BrowseText.Get("c_study_done") : BrowseText.Get("c_study_not"),
                    study.Done ? "small_font-regular_text_3" : "small_font-regular_text_1"),
            };
            // Cost and reward rows appear only when their text is not empty; the cost only while
            // the study is not done.
            if (!study.Done && Items.CostText(study).Length > 0)
                facts.Add((BrowseText.Get("t_cost"), Items.CostText(study), "small_font-regular_text_1"));

            // The science at the study table, in the colour of whether it is enough.
            if (!study.Done && study.Science > 0)
            {
                (int have, string area)? at = Items.ScienceAtTable(study);
                // No science reading means no science row.
                if (at.HasValue)
                {
                    // The sprite tag is rich text drawn as the science icon, followed by the
                    // amount.
                    string words = "<sprite name=\"science\">" + N(at.Value.have);
                    if (at.Value.area != null) words = GapText.Format("in_area", words, at.Value.area);
                    // Coloured by whether the science at the table covers what the study needs.
                    facts.Add((GapText.Get("t_science"), words, Styles.ForCount(at.Value.have, study.Science)));
                }
            }
            if (Items.RewardText(study).Length > 0)
                facts.Add((BrowseText.Get("t_gives"), Items.RewardText(study), "small_font-regular_text_1"));
            Table(place, null, facts, false, Pad, true, null);
        }

        /// <param name="columnTip">An explanation of the value column.</param>
        private void Table(string title, string column, List<(string, string, string)> rows, bool lastIsTotal, float left = 2f, bool boxed = true, Func<string> columnTip = null)
        {
            // Nothing is drawn for an empty row list, not even the title.
            if (rows.Count == 0) return;
            // top is the title row's top, used below to centre the column head in the same row.
            float top = title != null ? Title(title, 0f) : y;
            if (title != null && column != null)
            {
                TMP_Text head = Keep(Widgets.Label(content, "TableHead", "small_font-regular_text_3", TextAlignmentOptions.MidlineRight));
                head.text = column;
                float headPitch = Lay.Pitch(head);
                // The column head is right-aligned over the value column, centred in the title
                // row.
                Lay.LineBox(head, Pad, Lay.Mid(top, y - 2f - top, headPitch), width - 2 * Pad - 6f, headPitch);
                if (columnTip != null)
                {
                    HoverTip.Attach(head, columnTip, null);
                    // With gamepad stops on, the head gets a stop so its tip can be read by focus.
                    if (Widgets.PadStops)
                        RowStop("Head", Pad, top, width - 2 * Pad, y - 2f - top, columnTip, null, null, head.transform);
                }
            }
            float inner = width - left - Pad;
            // The box is made before the rows so it draws behind them.
            Image box = boxed ? Keep(Widgets.Panel(content, "CardBox", BoxColor, false)) : null;
            float boxTop = y;
            y += Pad;
            for (int i = 0; i < rows.Count; i++)
            {
                var (text, value, style) = rows[i];
                // Only the last row can be the total, and only when lastIsTotal is set.
                bool isTotal = lastIsTotal && i == rows.Count - 1;
                if (isTotal)
                {
                    Image rule = Keep(Widgets.Panel(content, "TableRule", new Color(0.59f, 0.55f, 0.53f, 0.6f), false));
                    // The rule runs 6 px inside both box edges, with TotalRuleGap under it.
                    HubWindowBuilder.Place(rule.rectTransform, left + 6f, y, inner - 12f, 1f);
                    y += TotalRuleGap;
                }
                TMP_Text label = Keep(Widgets.Label(content, "TableLabel", style, TextAlignmentOptions.MidlineLeft));
                label.text = text;
                TMP_Text val = Keep(Widgets.Label(content, "TableValue", style, TextAlignmentOptions.MidlineRight));
                val.text = value;
                if (isTotal) HoverTip.Attach(label, () => CardText.Get("tip_total"), null);
                // The row's pitch is the taller of label and value, and the row is at least 20 px.
                float pitch = Mathf.Max(Lay.Pitch(label), Lay.Pitch(val));
                float line = Mathf.Max(IconRow, pitch + 4f);
                if (isTotal && Widgets.PadStops)
                    RowStop("Total", left, y, inner, line, () => CardText.Get("tip_total"), null, null, label.transform);
                // Odd rows are shaded, except the total.
                if (!isTotal && i % 2 == 1)
                {
                    Image shade = Keep(Widgets.Panel(content, "TableShade", ZebraColor, false));
                    HubWindowBuilder.Place(shade.rectTransform, left, y, inner, line);
                    shade.transform.SetSiblingIndex(label.transform.GetSiblingIndex());
                }
                // 40 px when the value cannot be measured.
                float valueW = 40f;
                try
                {
                    if (val.gameObject.activeInHierarchy)
                        valueW = Mathf.Ceil(val.GetPreferredValues(value).x) + 2f;
                }
                catch
                {
                }

                // The label stops before the value instead of running under it.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                // For example, inner 296 and a value 30 px wide leave the label 296 - 12 - 30 - 8
                // = 246 px.
                Lay.LineBox(label, left + 6f, Lay.Mid(y, line, pitch), Mathf.Max(IconRow, inner - 12f - valueW - 8f), pitch);
                // The value spans the whole line, right-aligned, so it ends at the right edge
                // whatever its length.
                Lay.LineBox(val, left + 6f, Lay.Mid(y, line, pitch), inner - 12f, pitch);
                y += line;
            }
            y += Pad;
            // The box covers from its top to y, including the padding.
            if (box != null) HubWindowBuilder.Place(box.rectTransform, left, boxTop, inner, y - boxTop);
            // A gap follows only titled tables; untitled ones are nested inside other sections.
            y += title != null ? SectionGap : 0f;
        }

        /// <summary>
        /// The "where it is" table. It folds only when there are chest rows and more than 8 rows,
        /// and folding hides the chest rows alone, so place rows and the total stay. Chest rows can
        /// get a button from the ChestRowButtons hook.
        /// </summary>
        private void WhereTable(List<WhereRow> rows, bool lastIsTotal)
        {
            bool canFold = rows.FindAll(r => r.Chest != null).Count > 0 && rows.Count > FoldRows;
            bool folded = IsCollapsed("where", canFold);
            SectionTitle(BrowseText.Get("t_where"), "where", canFold, null, out float top, out float foldW);
            var actions = new Dictionary<int, (GameButton button, ChestRowAction action)>();
            float btnW = 0f, btnH = 0f;
            // Buttons are made only when the table is open and the hook is set; the hook can
            // return null for a chest.
            if (!folded && ChestRowButtons != null)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    ChestInfo chest = rows[i].Chest;
                    if (chest == null) continue;
                    ChestRowAction action = ChestRowButtons(chest);
                    if (action == null) continue;
                    GameButton button = ctx.W.Button(content, "Find", action.Label, () =>
                    {
                        // The card re-renders only when the action reports that something changed.
                        if (action.Press()) { Render(shown, true); ctx.Reinit(); }
                    });
                    if (button == null) continue;
                    actions[i] = (button, action);
                    // All buttons share the widest width (at most a third of the card) and the
                    // tallest height, so they line up in one column.
                    btnW = Mathf.Max(btnW, button.NeededWidth(40f, Mathf.Floor(width / 3f), 12f));
                    btnH = Mathf.Max(btnH, button.NeededHeight(IconRow));
                }
            }
            // The count column's right edge, moved left to leave room for the button column.
            float column = width - Pad - 6f - (btnW > 0f ? btnW + 6f : 0f);

            // The count column stops before the title's fold button.
            if (foldW > 0f) column = Mathf.Min(column, width - Pad - foldW - 6f);
            // The "count" head sits on the title row, right-aligned over the count column.
            TMP_Text head = Keep(Widgets.Label(content, "TableHead", "small_font-regular_text_3", TextAlignmentOptions.MidlineRight));
            head.text = BrowseText.Get("t_count");
            float headPitch = Lay.Pitch(head);
            Lay.LineBox(head, Pad, Lay.Mid(top, y - 2f - top, headPitch), column - Pad, headPitch);
            HoverTip.Attach(head, () => CardText.Get("tip_count"), null);
            if (Widgets.PadStops) RowStop("Head", Pad, top, column - Pad, y - 2f - top, () => CardText.Get("tip_count"), null, null, head.transform);
            float left = Pad;
            float right = width - left - Pad;
            Image box = Keep(Widgets.Panel(content, "CardBox", BoxColor, false));
            float boxTop = y;
            y += Pad;
            // Counts the rows actually drawn, so folded-away chest rows do not break the
            // alternating shading.
            int shaded = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                WhereRow row = rows[i];
                // Folded: chest rows are skipped and place rows keep their order.
                if (folded && row.Chest != null) continue;
                bool total = lastIsTotal && i == rows.Count - 1;
                if (total)
                {
                    Image rule = Keep(Widgets.Panel(content, "TableRule", new Color(0.59f, 0.55f, 0.53f, 0.6f), false));
                    HubWindowBuilder.Place(rule.rectTransform, left + 6f, y, right - 12f, 1f);
                    y += TotalRuleGap;
                }
                // The total is never shaded; shaded is incremented only for other rows, and every
                // second of those gets a shade.
                Image shade = total || shaded++ % 2 != 1 ? null : Keep(Widgets.Panel(content, "TableShade", ZebraColor, false));
                TMP_Text label = Keep(Widgets.Label(content, "TableLabel", row.Style, TextAlignmentOptions.MidlineLeft));
                label.text = row.Label;
                // Chest counts use the strong style whatever the row's style.
                TMP_Text value = Keep(Widgets.Label(content, "TableValue", row.Chest != null ? "small_font-regular_text_1" : row.Style, TextAlignmentOptions.MidlineRight));
                value.text = row.Value;
                if (total) HoverTip.Attach(label, () => CardText.Get("tip_total"), null);
                float pitch = Mathf.Max(Lay.Pitch(label), Lay.Pitch(value));
                float h = Mathf.Max(IconRow, pitch + 4f);
                actions.TryGetValue(i, out var found);

                // A row with a button is as tall as the button.
                GamepadNavigationItem stop = null;
                // A row with a button is at least the button's height plus 2.
                if (found.button != null) h = Mathf.Max(h, btnH + 2f);
                // Row heights are rounded up to an even number, e.g. 23 becomes 24.
                h = Mathf.Ceil(h / 2f) * 2f;
                PlaceZebra(shade, left, y, right, h);
                // With gamepad stops on, total rows and button rows get a stop; a button row's
                // stop runs the chest action when pressed.
                if (Widgets.PadStops && (total || found.button != null))
                {
                    ChestRowAction act = found.button != null ? found.action : null;
                    stop = RowStop(total ? "Total" : "Where", left, y, right, h,
                        total ? (Func<string>)(() => CardText.Get("tip_total")) : act?.Tip,
                        act == null ? null : (Action)(() =>
                        {
                            if (act.Press()) { Render(shown, true); ctx.Reinit(); }
                        }), null, label.transform);
                }
                float valueW = 40f;
                try
                {
                    if (value.gameObject.activeInHierarchy)
                        valueW = Mathf.Ceil(value.GetPreferredValues(row.Value).x) + 2f;
                }
                catch
                {
                }
                // Chest rows are indented 12 px under their area.
                float labelX = left + 6f + (row.Chest != null ? 12f : 0f);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                // The label ends 8 px before the value, at least 20 px wide.
                Lay.LineBox(label, labelX, Lay.Mid(y, h, pitch), Mathf.Max(IconRow, column - labelX - valueW - 8f), pitch);
                Lay.LineBox(value, left + 6f, Lay.Mid(y, h, pitch), column - left - 6f, pitch);
                if (found.button != null)
                {
                    Keep(found.button.Rect);
                    // Moved last so the button draws above the row's shade and stop.
                    found.button.Rect.SetAsLastSibling();
                    HubWindowBuilder.Place(found.button.Rect, width - Pad - 6f - btnW, Lay.Mid(y, h, btnH), btnW, btnH);
                    Func<string> tip = found.action.Tip;
                    if (tip != null)
                    {
                        HoverTip.AttachTo(found.button.Go, tip, null);
                        HoverTip.OnFocus(found.button.Lazy != null ? found.button.Lazy.GetComponent<GamepadNavigationItem>() : null, found.button.Rect, tip, null);
                    }
                    GamepadNavigationItem other = found.button.Lazy != null ? found.button.Lazy.GetComponent<GamepadNavigationItem>() : null;
                    // Links the row stop and its button vertically, so down from the row reaches
                    // the button and up comes back.
                    if (stop != null && other != null)
                    {
                        stop.SetCustomDirectionItem(GUIDirection.Down, other, false);
                        other.SetCustomDirectionItem(GUIDirection.Up, stop, false);
                    }
                }
                y += h;
            }
            y += Pad;
            HubWindowBuilder.Place(box.rectTransform, left, boxTop, right, y - boxTop);
            y += SectionGap;
        }

        /// <summary>
        /// The mixes found for a formula. Search hits move to the top, the only-owned toggle can
        /// filter the rest, and at most 60 boxes are drawn with a line counting the others.
        /// </summary>
        private void MixesFound()
        {
            // No mixes list, or an empty one, draws nothing.
            if (!view.MixesFor(Alchemy.ShowUndiscovered).TryGetValue(entry.Id, out var mixes) || mixes.Count == 0) return;

            // A search moves the mixes that match it to the top.
            string query = view.Query;
            // A copy, so reordering and filtering leave the view's list untouched.
            var visible = new List<MixRow>(mixes);
            if (query.Length > 0)
            {
                // The hits keep their order among themselves and go in front of the rest.
                List<MixRow> hits = visible.FindAll(m => RecipesView.MixMatches(m, query));
                if (hits.Count > 0)
                {
                    visible.RemoveAll(m => hits.Contains(m));
                    visible.InsertRange(0, hits);
                }
            }
            // The filter runs after the reorder, so owned hits stay first.
            if (RecipesView.OnlyOwnedMixes) visible.RemoveAll(m => !m.Owned);

            GameButton toggle = ctx.W.Button(content, "OnlyOwned", RecipesView.OnlyOwnedMixes ? BrowseText.Get("c_all_mixes") : BrowseText.Get("c_only_owned"), () =>
            {
                RecipesView.OnlyOwnedMixes = !RecipesView.OnlyOwnedMixes;
                Render(shown, true);
                ctx.Reinit();
            });
            // The count in the title is of all mixes, not just the visible ones; with undiscovered
            // mixes shown it reads discovered of total.
            bool buttonLeft = SectionTitle(Alchemy.ShowUndiscovered ? AlchemyText.Format("mixes_of", mixes.FindAll(r => r.Discovered).Count, mixes.Count) : BrowseText.Format("c_mixes", mixes.Count), "mixes", false, toggle);
            // When the toggle did not fit beside the title, it gets its own line.
            if (toggle != null && buttonLeft)
            {
                float buttonHeight = toggle.NeededHeight(SwitchHeight);
                float buttonWidth = toggle.NeededWidth(110f, width - 2 * Pad, IconRow);
                HubWindowBuilder.Place(toggle.Rect, Pad, y, buttonWidth, buttonHeight);
                y += buttonHeight + 4f;
            }

            // Shown when the filter hid every mix.
            if (visible.Count == 0) Text(BrowseText.Get("c_no_owned_mix"), "small_font-regular_text_3", true, Pad);
            for (int i = 0; i < visible.Count && i < 60; i++)
                MixBox(visible[i]);
            // For example, 75 visible mixes show 60 boxes and a line for 15 more.
            if (visible.Count > 60) Text(SourcesText.Format("src_more", visible.Count - 60), "small_font-regular_text_3", false, Pad);
            y += SectionGap;
        }

        /// <summary>
        /// One mix as a box: a status line (ready, to fetch or missing, marked new when not
        /// discovered yet), then one row per distinct ingredient with its count, where the missing
        /// ones are stored, and a hit area opening the ingredient's card.
        /// </summary>
        private void MixBox(MixRow m)
        {
            StockSnapshot stock = view.Stock;
            float w = width - 2 * Pad;
            Image box = Keep(Widgets.Panel(content, "MixBox", BoxColor, false));
            float boxTop = y;

            // The status line: ready, to fetch, or missing.
            string statusKey = m.AtHand ? "st_ready" : (m.Owned ? "st_fetch" : "st_missing");
            // Ready is in the tiny highlight style, to fetch in the weak style, missing in the
            // "not enough" style.
            string statusStyle = m.AtHand ? "tiny_font-regular_text_6" : (m.Owned ? "small_font-regular_text_3" : "small_font-regular_text_not_enough");
            TMP_Text status = Keep(Widgets.Label(content, "MixStatus", statusStyle, TextAlignmentOptions.MidlineLeft));
            status.text = m.Discovered ? AlchemyText.Get(statusKey) : AlchemyText.Format("st_new", AlchemyText.Get(statusKey));
            status.textWrappingMode = TextWrappingModes.NoWrap;
            status.overflowMode = TextOverflowModes.Ellipsis;
            float pitch = Lay.Pitch(status);
            float statusLine = pitch + 6f;
            Image headShade = Keep(Widgets.Panel(content, "MixHead", new Color(1f, 1f, 1f, 0.07f), false));
            HubWindowBuilder.Place(headShade.rectTransform, Pad, y, w, statusLine);
            // The head shade draws behind the status text.
            headShade.transform.SetSiblingIndex(status.transform.GetSiblingIndex());
            Lay.LineBox(status, 8f, Lay.Mid(y, statusLine, pitch), w - 12f, pitch);
            y += statusLine + 2f;
            var drawn = new HashSet<string>(StringComparer.Ordinal);
            int index = 0;
            for (int i = 0; i < m.Ingredients.Count; i++)
            {
                string id = m.Ingredients[i];
                // A repeated ingredient was already drawn with its count, so later copies are
                // skipped.
                if (!drawn.Add(id)) continue;

                // The same ingredient twice is one row with a count.
                int total = m.Ingredients.FindAll(x => x == id).Count;
                // For example, ingredients [a, b, a] give a row for a with 2 and a row for b with
                // 1.
                List<string> variants;
                // Variants are indexed like Ingredients; an empty list means the ingredient itself
                // is its only variant.
                if (m.Variants[i].Count <= 0) { variants = new List<string>(); variants.Add(id); }
                else variants = m.Variants[i];
                int had = 0;
                // What the player has is summed over all variants.
                foreach (string v in variants) had += stock.Have(v);
                string first = variants[0];
                float top = y;
                Image shade = Zebra(index++);
                Image icon = Keep(Widgets.ItemIcon(content, "MixIcon", Names.ItemIconOrStandIn(first), LineIcon));
                Widgets.Outline(icon, Widgets.GameOutline);
                HubWindowBuilder.Place(icon.rectTransform, 8f, Lay.Mid(top, LineIcon, LineIcon), LineIcon, LineIcon);
                string target = Lookup.ForItem(first);
                string nameStyle = Styles.ForCount(had, total);

                // An ingredient that matches the search is marked.
                string query = view.Query;
                // A hit is any variant whose name matches the search; it is drawn in the bold
                // style and counted in highlighted.
                bool hit = query.Length > 0 && variants.Exists(x => SearchText.Matches(Names.ItemName(x), query));
                if (hit) highlighted++;
                TMP_Text name = Keep(Widgets.Label(content, "MixNeedName", hit ? "small_font_bold-sub_header_2" : nameStyle, TextAlignmentOptions.MidlineLeft));
                name.text = Names.ItemLabel(first) ?? Names.ItemName(first) ?? id;
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Ellipsis;
                Widgets.ClickThrough(name);
                TMP_Text count = Keep(Widgets.Label(content, "MixNeedCount", nameStyle, TextAlignmentOptions.MidlineRight));
                count.text = had.ToString(CultureInfo.CurrentCulture) + "/" + total.ToString(CultureInfo.CurrentCulture);
                float namePitch = Lay.Pitch(name);
                float line = Mathf.Max(LineIcon, namePitch + 4f);
                float nameX = 38f;
                // The name ends 48 px before the right edge, leaving room for the count.
                Lay.LineBox(name, nameX, Lay.Mid(top, line, namePitch), w - (nameX - 2f) - 6f - 48f, namePitch);
                // The count box spans the whole line, right-aligned, so the count sits at the
                // right edge.
                Lay.LineBox(count, 8f, Lay.Mid(top, line, namePitch), w - 12f, namePitch);
                y += line;

                // Where the missing ones are stored, indented under the ingredient.
                if (had < total)
                {
                    // Listed only while the player has fewer than the mix needs.
                    foreach (var (place, n) in stock.Elsewhere(variants))
                    {
                        TMP_Text where = Keep(Widgets.Label(content, "MixWhere", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                        where.text = place;
                        where.textWrappingMode = TextWrappingModes.NoWrap;
                        where.overflowMode = TextOverflowModes.Ellipsis;
                        TMP_Text whereCount = Keep(Widgets.Label(content, "MixWhereCount", "small_font-regular_text_3", TextAlignmentOptions.MidlineRight));
                        whereCount.text = n.ToString(CultureInfo.CurrentCulture);
                        Widgets.ClickThrough(where);
                        Widgets.ClickThrough(whereCount);
                        float wherePitch = Lay.Pitch(where);
                        // Each place is indented 12 px more than the name and takes its own line.
                        Lay.LineBox(where, nameX + 12f, y, w - (nameX + 12f - 2f) - 6f - 48f, wherePitch);
                        Lay.LineBox(whereCount, 8f, y, w - 12f, wherePitch);
                        y += wherePitch + 2f;
                    }
                }

                // The whole ingredient is one hit area that opens its card.
                Widgets.ClickThrough(name);
                Widgets.ClickThrough(count);
                // The hit area covers icon to last line and is inserted behind the icon.
                HitRow("MixRow", icon.transform, Pad, top, w, y - top, () => view.Navigate(target, true, true), null);
                PlaceZebra(shade, Pad, top, w, y - top);
            }
            y += 4f;
            // The box covers from the status line to the last row plus 4 px.
            HubWindowBuilder.Place(box.rectTransform, Pad, boxTop, w, y - boxTop);
            y += SectionGap;
        }

        /// <summary>
        /// The recipes made at the stations a blueprint builds.
        /// </summary>
        private void MakesHere()
        {
            // The recipes made at the stations this blueprint builds.
            var placed = new List<string>();
            // Only blueprints have stations to look up; other cards end here.
            if (entry?.Kind == EntryKind.Building && entry.Building != null)
                foreach (var pair in StationsOfBlueprint(entry.Building)) placed.Add(pair.Key);
            if (placed.Count == 0) return;
            var list = new List<Entry>();
            // Only known craft recipes made at one of those stations, each listed once.
            foreach (Entry e in Recipes.All)
                if (e.Kind == EntryKind.Craft && Recipes.Known(e) && e.Places.Exists(placed.Contains) && !list.Contains(e))
                    list.Add(e);
            IconGrid(Strings.Get("makes_here"), "makes", list, null);
        }

        private void Yields()
        {
            // The items this item yields.
            List<string> products = Sources.Yields(itemId);

            // The item itself is this card already.
            products.Remove(itemId);
            // No recipes, only items.
            IconGrid(GapText.Get("yields"), "yields", new List<Entry>(), products);
        }

        private void GrowsHere()
        {
            // Only blueprint cards list what grows at their stations.
            if (entry?.Kind != EntryKind.Building || entry.Building == null) return;
            IconGrid(GapText.Get("grows_here"), "grows", new List<Entry>(), Sources.GrowsAt(Recipes.StationsOf(entry.Building)));
        }

        private static IEnumerable<KeyValuePair<string, IReadOnlyList<BuildingDef>>> StationsOfBlueprint(BuildingDef def)
        {
            // Every station of a recipe that this blueprint builds, found through the recipes.
            foreach (Entry recipe in Recipes.All)
            {
                // Only craft recipes are searched.
                if (recipe.Kind != EntryKind.Craft) continue;
                foreach (string station in recipe.Places)
                {
                    // A station is yielded once for every time this blueprint appears among its
                    // blueprints, so callers can see a station more than once.
                    IReadOnlyList<BuildingDef> blueprints = Recipes.BlueprintsOf(station);
                    foreach (BuildingDef linked in blueprints)
                        if (ReferenceEquals(linked, def)) yield return new KeyValuePair<string, IReadOnlyList<BuildingDef>>(station, blueprints);
                }
            }
        }

        private void UsedIn()
        {
            var list = new List<Entry>();
            // Known recipes that use the item, each once and without the card's own recipe.
            foreach (Entry e in Recipes.UsingItem(itemId))
                if (Recipes.Known(e) && !list.Contains(e) && !ReferenceEquals(e, entry)) list.Add(e);
            IconGrid(Strings.Get("used_in"), "usedin", list, null);
        }

        /// <summary>
        ///     A grid of icons: recipes first, then plain items, each cell opening its own card.
        /// </summary>
        private void IconGrid(string title, string part, List<Entry> entries, List<string> items)
        {
            // Nothing is drawn without cells or when the factory cannot make linked widgets.
            int total = entries.Count + (items?.Count ?? 0);
            if (total == 0 || !ctx.W.HasLinked) return;
            // Cells are 30 px on a 36 px pitch. For example, a 300 px card fits (300 - 4 - 8 + 6)
            // / 36 = 8.16, so 8 per row.
            int perRow = Math.Max(1, (int)((width - 2 * Pad - 8f + 6f) / 36f));
            // Folds when the cells take more than two rows, e.g. 17 cells at 8 per row need 3.
            bool canFold = (total + perRow - 1) / perRow > FoldGridRows;
            SectionTitle(Counted(title, total), part, canFold, null);
            if (IsCollapsed(part, canFold))
            {
                y += SectionGap;
                return;
            }
            var box = BeginBox();
            y += 2f;
            int index = 0;

            void AddCell(LinkedEntityWidgetData data)
            {
                // Missing data or a missing cell is skipped without moving index, so the grid has
                // no holes.
                if (data == null) return;
                LinkedEntityWidget cell = ctx.W.Linked(content, "Grid" + index);
                if (cell == null) return;
                Keep(cell);
                cell.Draw(data);
                // Cell n sits in column n % perRow and row n / perRow.
                HubWindowBuilder.Place((RectTransform)cell.transform, 6f + index % perRow * 36f, y + index / perRow * 36f, 30f, 30f);
                index++;
            }

            foreach (Entry e in entries)
                AddCell(RecipesView.LinkedData(e, null, () => view.Navigate(Lookup.ForEntry(e.Key), true, false)));
            if (items != null)
            {
                foreach (string id in items)
                    AddCell(RecipesView.LinkedData(null, id, () => view.Navigate(Lookup.ForItem(id), true, false)));
            }
            // The rows are counted from the cells actually drawn.
            int rows = (index + perRow - 1) / perRow;
            // The last row has no 6 px gap under it; 2 px are added below the grid.
            y += Math.Max(0f, rows * 36f - 6f) + 2f;
            EndBox(box, Pad);
            y += SectionGap;
        }

        private void ComesFrom()
        {
            // Everything that makes the item, without the card's own recipe.
            var lines = new List<SourceLine>(SourcesOf());
            // The card's own recipe is not listed as a source.
            lines.RemoveAll(l => entry != null && l.EntryKey == entry.Key);
            if (lines.Count == 0)
            {
                // Item cards say there is no known source; recipe cards just leave the part out.
                if (entry == null)
                {
                    Title(Sources.ComesFromHeader, 0f);
                    var box = BeginBox();
                    Text(Sources.NoSourceText, "small_font-regular_text_3", false, 8f, 0f, 6f);
                    EndBox(box, Pad);
                    y += SectionGap;
                }
                return;
            }
            SourceSection(Sources.ComesFromHeader, "from", lines);
        }

        /// <summary>
        ///     One section of source lines under a counted title, folded when it is long.
        /// </summary>
        private void SourceSection(string title, string part, List<SourceLine> lines)
        {
            // The part folds when it has more than 8 lines.
            bool canFold = lines.Count > FoldRows;
            SectionTitle(Counted(title, lines.Count), part, canFold, null);
            if (!IsCollapsed(part, canFold))
            {
                var box = BeginBox();
                SourceLines(lines);
                EndBox(box, Pad);
            }
            y += SectionGap;
        }

        /// <summary>
        ///     Draws every line; lines that share a lead are grouped under it.
        /// </summary>
        private void SourceLines(List<SourceLine> lines)
        {
            // A lead line is drawn whenever the lead changes from the line before. The index
            // restarts for each group, so shading starts again under every lead, and lines under a
            // lead are indented 8 px.
            string lead = null;
            bool first = true;
            int index = 0;
            foreach (SourceLine line in lines)
            {
                if (first || line.Lead != lead)
                {
                    if (line.Lead != null)
                    {
                        TMP_Text head = Keep(Widgets.Label(content, "SrcLead", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                        head.text = LeadText(line.Lead);
                        head.overflowMode = TextOverflowModes.Ellipsis;
                        float pitch = Lay.Pitch(head);
                        Lay.LineBox(head, 8f, y + 1f, width - 2 * Pad - 12f, pitch);
                        y += pitch + 2f;
                    }
                    lead = line.Lead;
                    first = false;
                    index = 0;
                }
                // Lines without a lead are not indented.
                SourceRow(line, index++, line.Lead != null ? 8f : 0f);
            }
        }

        /// <summary>One line: its icon, its words and an optional value; a line that points to another
        /// card is a hit area that opens it.</summary>
        private void SourceRow(SourceLine l, int index, float indent)
        {
            float top = y;
            Image shade = Zebra(index);
            // A line opens a recipe when it has one, else an item other than the card's own; with
            // neither it is drawn faint and cannot be clicked.
            string target = l.EntryKey != null ? Lookup.ForEntry(l.EntryKey) : (l.ItemId != null && l.ItemId != itemId ? Lookup.ForItem(l.ItemId) : null);
            string style = target != null ? "small_font-regular_text_1" : "small_font-regular_text_3";
            // Name is preferred; Text is used when Name is empty.
            string label = l.Name.Length > 0 ? l.Name : l.Text;
            bool hasValue = l.Value != null;
            TMP_Text name = Keep(Widgets.Label(content, "SrcName", style, hasValue ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.TopLeft));
            name.text = label;
            float pitch = Lay.Pitch(name);
            float line = Mathf.Max(IconRow, pitch);
            float iconX = 8f + indent;
            Image icon = Keep(Widgets.ItemIcon(content, "SrcIcon", l.Icon ?? Names.StandIn(), LineIcon));
            Widgets.Outline(icon, Widgets.GameOutline);
            HubWindowBuilder.Place(icon.rectTransform, iconX - 4f, Lay.Mid(top, line, LineIcon), LineIcon, LineIcon);
            // Text starts 22 px after the icon's indent.
            float textX = iconX + SwitchHeight;
            float textW = width - textX - Pad - 6f;
            float bottom;
            // A line with a value stays on one line and its value joins the value column that
            // Finish lines up; a line without one wraps.
            if (hasValue)
            {
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Ellipsis;
                Lay.LineBox(name, textX, Lay.Mid(top, line, pitch), textW, pitch);
                TMP_Text value = Keep(Widgets.Label(content, "SrcValue", style, TextAlignmentOptions.MidlineRight));
                value.text = l.Value;
                Widgets.ClickThrough(value);
                Lay.LineBox(value, textX, Lay.Mid(top, line, pitch), 40f, pitch);
                // Registered for Finish, which moves the value into a column at most 55 % wide.
                valueRows.Add((name, value));
                bottom = top + line;
            }
            else
            {
                name.textWrappingMode = TextWrappingModes.Normal;
                name.overflowMode = TextOverflowModes.Overflow;
                float height = Measure(name, textW);
                float textTop = Lay.WrapTop(name, Lay.Mid(top, line, pitch), pitch);
                HubWindowBuilder.Place(name.rectTransform, textX, textTop, textW, height);
                // The line ends at the taller of one row and the wrapped text plus 2.
                bottom = Mathf.Max(top + line, textTop + height + 2f);
            }
            Widgets.ClickThrough(name);

            // The hit area covers the whole height of the line.
            if (target != null) HitRow("SrcRow", name.transform, Pad, top, width - 2 * Pad, bottom - top, () => view.Navigate(target, true, false), null);
            // A 1 px gap between lines; the shade covers it too.
            y = bottom + 1f;
            PlaceZebra(shade, Pad, top, width - 2 * Pad, y - top);
        }

        private void OtherUses()
        {
            // Who buys the item and what else uses it.
            List<SourceLine> buys;
            List<SourceLine> uses;
            // Both lists are read in one try, so a failure in either leaves out both parts.
            try
            {
                buys = Sources.BoughtBy(itemId);
                uses = Sources.OtherUses(itemId);
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.card.uses", "Reading an item's other uses failed: " + e.Message);
                return;
            }
            // Each list gets its own section only when it has lines.
            if (buys.Count > 0) SourceSection(Sources.BoughtByHeader, "bought", buys);

            // A study without an item of its own is shown on item cards only.
            if (entry == null) uses.RemoveAll(l => l.Kind == SourceKind.Study && l.ItemId == null);

            if (uses.Count > 0) SourceSection(Sources.OtherUsesHeader, "uses", uses);
        }

        private void ChangedBy()
        {
            // Recipe cards only: the perks that change the recipe.
            if (entry == null || entry.Kind != EntryKind.Craft) return;
            var has = new List<string>();
            var missing = new List<string>();
            try
            {
                // Each perk with a name goes to the owned list or the missing list; perks without
                // a name are left out.
                foreach (PerkDef perk in Perks.PerksChanging(entry.Key))
                {
                    string name = Names.L(perk.id);
                    if (name != null) (Perks.Owns(perk.id) ? has : missing).Add(name);
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.card.perks", "Reading the perks of a recipe failed: " + e.Message);
            }
            // Reading can fail halfway, and the perks found before the failure are still shown.
            if (has.Count + missing.Count <= 0) return;
            Title(Strings.Get("changed_by"), 0f);
            var box = BeginBox();

            // The perks the player has come first.
            if (has.Count > 0) Text(string.Join(", ", has), "small_font-regular_text_1", true, 8f, 0f, 6f);
            if (missing.Count > 0) Text(string.Join(", ", missing), "small_font-regular_text_3", true, 8f, 0f, 6f);
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>
        /// Numbers in the player's culture.
        /// </summary>
        private static string N(int q) => q.ToString(CultureInfo.CurrentCulture);

        /// <summary>The card of a zombie or the raising station. False = the target is neither.</summary>
        private bool RenderZombie(string target)
        {
            // "raise" draws the raising card; "zombie:<uid>" draws that zombie or a note that it
            // is gone; anything else returns false so Render goes on.
            if (target == null) return false;
            if (target == "raise")
            {
                Guard("raise", RaisingCard);
                return true;
            }
            if (!target.StartsWith("zombie:", StringComparison.Ordinal)) return false;

            // Null when no zombie in the current index matches, e.g. one that has gone since the
            // card was opened.
            ZombieInfo z = ZombieOf(target);
            if (z == null)
            {
                // The zombie is gone since the card was opened.
                Text(ZombieText.Get("h_somewhere"), "small_font-regular_text_3", true, Pad);
                return true;
            }
            try
            {
                ZombieCard(z);
            }
            catch (Exception e)
            {
                // The error is logged and a failure line replaces the rest of the card.
                Kit.Log.LogError($"Drawing a zombie card failed: {e}");
                Text(Strings.Get("card_failed"), "small_font-regular_text_not_enough", true, Pad);
            }
            return true;
        }

        /// <summary>The zombie behind a target: matched on its uid first, then on the uid text.</summary>
        private static ZombieInfo ZombieOf(string target)
        {
            // The uid is matched as a Guid in the index first; text that does not parse, or a Guid
            // not in the index, is compared with each zombie's uid text.
            string uid = target.Substring("zombie:".Length);
            ZombieIndex index = Zombies.Current;
            if (Guid.TryParse(uid, out Guid guid) && index.ByUid.TryGetValue(guid, out ZombieInfo found)) return found;
            return index.All.Find(x => x.UidText == uid);
        }

        private static string ZombieTitleOf(string target)
        {
            // The raising card is titled with the raise button's word.
            if (target == "raise") return ZombieText.Get("r_button");
            if (!target.StartsWith("zombie:", StringComparison.Ordinal)) return null;
            return ZombieOf(target)?.Name;
        }

        // -- Zombies -------------------------------------------------------------------------------

        /// <summary>
        ///     The card of a zombie: who it is, where, its facts, equipment, talents, perks and body.
        /// </summary>
        private void ZombieCard(ZombieInfo z)
        {
            // The subtitle adds the area to the job only while the zombie is on the scene and its
            // area has a name.
            string sub = z.OnScene && z.AreaName != null ? z.Job + " · " + z.AreaName : z.Job;
            // Zombie cards have no item, so they use the plain header.
            PlainHeader(ZombiesView.ZombieIcon(z), z.Name, sub);
            ZombieButtons(z);

            // Where the zombie works, the game's own window shows its perks.
            if (z.OnScene && z.StationId != "sawmill_wood_crafter" && z.StationId != "mine_ore_coal_crafter")
            {
                // The controller's icon for the action key followed by the game's word for
                // inspecting, put into the note.
                string icon = ControllerIconLibrary.GetIconId(GameKey.Action, null, true) + Names.L("action_inspect");
                Text(ZombieCardText.Format("perks_in_window", icon), "small_font-regular_text_3", true, Pad);
                y += 4f;
            }
            // Each zombie part is guarded, so one failing part leaves the rest.
            Guard("zfacts", () => ZombieFacts(z));
            Guard("zequip", () => Equipment(z));
            Guard("ztalents", () => Talents(z));
            Guard("zperks", () => PerkTree(z));
            Guard("zbody", () => BodyView(z));
        }

        /// <summary>
        ///     The top row of a card that names no item: an icon, a name and an optional second line.
        /// </summary>
        private void PlainHeader(Sprite sprite, string name, string sub)
        {
            // Same geometry as Header: a 42 px icon at the left, text 50 px in and centred against
            // it, and y moved past the taller of the two plus 4.
            float top = y;
            Image icon = Keep(Widgets.Icon(content, "CardIcon", sprite, CellSize));
            Widgets.Outline(icon, Widgets.GameOutline);
            // The icon is click-through, so it is not a target.
            Widgets.ClickThrough(icon);
            HubWindowBuilder.Place(icon.rectTransform, Pad, y, CellSize, CellSize);
            float left = 50f;
            TMP_Text title = Keep(Widgets.Label(content, "CardName", "small_font_bold-sub_header_2", TextAlignmentOptions.MidlineLeft));
            title.text = name;
            title.overflowMode = TextOverflowModes.Ellipsis;
            float titlePitch = Mathf.Max(18f, Lay.Pitch(title));

            TMP_Text subtitle = null;
            float subPitch = 0f;
            if (!string.IsNullOrEmpty(sub))
            {
                subtitle = Keep(Widgets.Label(content, "CardSub", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft));
                subtitle.text = sub;
                subtitle.overflowMode = TextOverflowModes.Ellipsis;
                subPitch = Lay.Pitch(subtitle);
            }
            float textTop = Mathf.Max(top, Lay.Mid(top, CellSize, titlePitch + subPitch));
            Lay.LineBox(title, left, textTop, width - left - Pad, titlePitch);
            if (subtitle != null) Lay.LineBox(subtitle, left, textTop + titlePitch, width - left - Pad, subPitch);
            y = Mathf.Max(textTop + titlePitch + subPitch, top + CellSize) + 4f;
        }

        /// <summary>
        ///     A zombie card's buttons: Find, when a find hook is set, and the page's back button.
        /// </summary>
        private void ZombieButtons(ZombieInfo z)
        {
            // Find comes from ZombiesView.FindHook; a hook that throws is logged once and the card
            // goes on without Find. The raising card passes null and so never gets one.
            ZombieFindAction found = null;
            if (z != null && ZombiesView.FindHook != null)
            {
                try { found = ZombiesView.FindHook(z); }
                catch (Exception e) { Kit.WarnOnce("Almanac.zombies.find", "The zombie's Find failed: " + e.Message); }
            }
            ZombieFindAction action = found;
            // The card re-renders only when the action reports that something changed.
            GameButton find = action != null ? ctx.W.Button(content, "ZFind", action.Label, () =>
            {
                if (action.Press()) { Render(shown, true); ctx.Reinit(); }
            }) : null;
            GameButton back = view.HasHistory ? ctx.W.Button(content, "Back", Strings.Get("back"), () => view.StepBack()) : null;
            if (find == null && back == null) return;
            float height = Mathf.Max(find?.NeededHeight(ButtonHeight) ?? ButtonHeight, back?.NeededHeight(ButtonHeight) ?? ButtonHeight);
            float room = width - 2 * Pad;
            float findW = find?.NeededWidth(60f, room, IconRow) ?? 0f;
            float backW = back?.NeededWidth(60f, room, IconRow) ?? 0f;
            // Too wide with a 12 px gap: both buttons are measured again with a 40 px minimum and
            // smaller padding.
            if (findW + backW + 12f > room)
            {
                findW = find?.NeededWidth(40f, room, 10f) ?? 0f;
                backW = back?.NeededWidth(40f, room, 10f) ?? 0f;
            }
            rowFits = findW + backW + (find != null && back != null ? 12f : 0f) <= room;
            if (find != null)
            {
                Keep(find.Rect);
                // Find on the left, back aligned to the right edge.
                HubWindowBuilder.Place(find.Rect, Pad, y, findW, height);
                GamepadNavigationItem item = find.Lazy != null ? find.Lazy.GetComponent<GamepadNavigationItem>() : null;
                if (firstItem == null) firstItem = item;
                if (action.Tip != null)
                {
                    Func<string> tip = action.Tip;
                    HoverTip.AttachTo(find.Go, tip, null);
                    HoverTip.OnFocus(item, find.Rect, tip, null);
                }
            }
            if (back != null)
            {
                Keep(back.Rect);
                HubWindowBuilder.Place(back.Rect, width - Pad - backW, y, backW, height);
                GamepadNavigationItem item = back.Lazy != null ? back.Lazy.GetComponent<GamepadNavigationItem>() : null;
                // The back button becomes the first stop only when Find did not.
                if (firstItem == null) firstItem = item;
                string name = TitleOf(view.PreviousTarget);
                if (name != null)
                {
                    HoverTip.AttachTo(back.Go, () => CardText.Format("back_to", name), null);
                    HoverTip.OnFocus(item, back.Rect, () => CardText.Format("back_to", name), null);
                }
            }
            y += height + 6f;

            // Why the find cannot happen yet, under the buttons.
            string note = action?.Note?.Invoke();
            // A note from the action under the buttons, e.g. why the find cannot happen yet.
            if (note != null)
            {
                Text(note, "small_font-regular_text_3", true, Pad);
                y += 4f;
            }
        }

        private static string Lead(string label)
        {
            // Trims trailing colons (ASCII or full-width) and spaces so the "lead" pattern adds
            // the only one.
            return CardText.Format("lead", label.TrimEnd(':', '\uff1a', ' '));
        }

        /// <summary>
        /// The red and white skull icons, each followed by its number.
        /// </summary>
        private static string SkullText(int red, int white)
        {
            // Red skulls first, then white, two spaces apart.
            return ZombieRead.Icon("rskull") + N(red) + "  " + ZombieRead.Icon("skull") + N(white);
        }

        /// <summary>
        /// The red, green and blue tech points of a zombie, each with its icon.
        /// </summary>
        private static string PointsOf(ZombieInfo z)
        {
            var points = new List<string>();
            // Red, green and blue, each as icon then number, two spaces apart.
            foreach (var (sprite, n) in new[] { ("tech_red", z.TechRed), ("tech_green", z.TechGreen), ("tech_blue", z.TechBlue) })
                points.Add(ZombieRead.Icon(sprite) + N(n));
            return string.Join("  ", points);
        }

        /// <summary>
        ///     The game's own word for the perks of a zombie, without its colon.
        /// </summary>
        private static string PerksWord()
        {
            string caption = Names.L("ui_zombie_wndw_perks");
            string word = caption != null ? caption.TrimEnd(':', '\uff1a', ' ') : "";
            // The game's caption without its colon; the page's own word when the caption is
            // missing or nothing is left after trimming.
            return word.Length > 0 ? word : ZombieText.Get("c_perks");
        }

        /// <summary>
        /// The zombie's facts box: status, job, where (when it differs from the job), the squad for
        /// soldiers, skulls, perk slots and tech points. A line under the box explains why a zombie
        /// will not fight.
        /// </summary>
        private void ZombieFacts(ZombieInfo z)
        {
            var rows = new List<(string, string, RectTransform)>
            {
                (ZombieCardText.Get("f_status"), z.Status.Text, null),
                (ZombieCardText.Get("f_job"), z.Job, null)
            };
            string where = z.OnScene ? z.AreaName : Zombies.HolderText(z);
            // The where row is left out when it just repeats the job.
            if (where != null && where != z.Job) rows.Add((ZombieCardText.Get("f_where"), where, null));
            if (z.Type == ZombieType.Soldier && z.Squad >= 0)
            {
                // The squad, and the power the zombie is worth in it.
                string squad = ZombieText.Format("j_squad", N(z.Squad + 1));
                // Squads are shown from 1, so Squad 0 reads as squad 1. The zombie's power comes
                // from the first squad that has it as a member, found by reference.
                foreach (SquadInfo squadInfo in Squads.Read(Zombies.Current))
                {
                    SquadMember member = squadInfo.Members.Find(m => ReferenceEquals(m.Zombie, z));
                    if (member != null) { squad += " · " + ZombieRead.Icon("barracks") + N(member.Power); break; }
                }
                rows.Add((ZombieCardText.Get("f_squad"), squad, null));
            }
            rows.Add((ZombieCardText.Get("f_skulls"), SkullText(z.Red, z.White), null));
            string slots = N(z.PerksUsed) + " / " + N(z.PerkSlots);
            // Inactive perks wrap the "used / slots" text.
            if (z.Inactive > 0) slots = ZombieCardText.Format("v_inactive", slots, N(z.Inactive));
            rows.Add((PerksWord(), slots, null));
            rows.Add((ZombieCardText.Get("f_points"), PointsOf(z), null));
            FactTable(rows, null);

            // A zombie that will not fight: why, under the facts.
            if (z.Status.State == ZState.WontFight)
            {
                // A null tip adds nothing.
                string tip = ZombieStatus.SquadTip();
                if (tip != null) { Text(tip, "small_font-regular_text_3", true, Pad); y += 4f; }
            }
        }

        // -- Zombies: equipment ----------------------------------------------------------------------

        /// <summary>
        ///     The station a zombie works at, its tool, weapon, armour and collar. An empty slot shows "-".
        /// </summary>
        private void Equipment(ZombieInfo z)
        {
            // Rows keep one index across the station and all slots, so the shading alternates
            // through the whole box.
            Title(ZombieCardText.Get("e_title"), 0f);
            var box = BeginBox();
            int rows = 0;
            if (z.StationId != null)
            {
                // The station and the zone it stands in; it opens the station's blueprint when there is one.
                string id = z.StationId;
                // The station row opens its blueprint card when there is one; otherwise it is not
                // clickable and has no tip.
                string name = Names.StationName(id) ?? id;
                string where = z.Station != null ? Names.AreaName(Gates.ZoneOf(z.Station)?.id) : null;
                string blueprint = ZombiesView.BlueprintEntry(id);
                Action open = blueprint != null ? (Action)(() => view.Navigate(blueprint, true, false)) : null;
                ZRow(rows++, Names.StationIcon(id), Lead(ZombieCardText.Get("f_station")) + " " + name, "small_font-regular_text_1", where, "small_font-regular_text_3", null, null, open, open != null ? (Func<string>)(() => ZombieText.Get("tip_open_station")) : null);
            }

            // The tool slot is always shown, "-" when empty.
            EquipRow(ref rows, ZombieCardText.Get("f_tool"), z.Hand, null);

            bool soldier = z.Type == ZombieType.Soldier;
            // Soldiers always show weapon and armour slots; other zombies only when they have one.
            if (soldier || (z.Weapon != null && !z.Weapon.IsEmpty))
            {
                string extra = null;
                if (z.Weapon != null && !z.Weapon.IsEmpty)
                {
                    var figures = new List<string>();
                    // The attack is shown only when the damage expression evaluates without side
                    // effects, with at most one decimal, e.g. 12 or 12.4.
                    if (z.Weapon.Definition.damage != null && Expr.TryPure(z.Weapon.Definition.damage, out float hit)) figures.Add(ZombieCardText.Format("v_attack", hit.ToString("0.#", CultureInfo.CurrentCulture)));
                    // A quality of 0 gets no power figure.
                    if (z.Weapon.Definition.quality != 0) figures.Add(ZombieCardText.Format("v_power", N(z.Weapon.Definition.quality)));
                    extra = figures.Count > 0 ? string.Join(", ", figures) : null;
                }
                EquipRow(ref rows, ZombieCardText.Get("f_weapon"), z.Weapon, extra);
            }
            if (soldier || (z.Armor != null && !z.Armor.IsEmpty))
            {
                string extra = z.Armor != null && !z.Armor.IsEmpty && z.Armor.Definition.quality != 0 ? ZombieCardText.Format("v_power", N(z.Armor.Definition.quality)) : null;
                EquipRow(ref rows, ZombieCardText.Get("f_armor"), z.Armor, extra);
            }

            // The collar says which red skulls it holds.
            string collar = null;
            // The collar row is always shown; a filled collar adds the red-skull range it holds,
            // e.g. 1-3.
            if (z.Collar != null && !z.Collar.IsEmpty)
            {
                ItemDef def = z.Collar.Definition;
                collar = ZombieCardText.Format("v_holds", ZombieRead.Icon("rskull") + N(def.redSkullsMinCollar) + "-" + N(def.redSkullsMaxCollar));
            }
            EquipRow(ref rows, ZombieCardText.Get("f_collar"), z.Collar, collar);
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>One slot: its item's icon and name, and an optional line of figures beside it.</summary>
        private void EquipRow(ref int index, string slot, Item item, string extra)
        {
            // index is passed by ref so the next row's shading continues from this one.
            bool filled = item != null && !item.IsEmpty;
            string name = !filled ? "-" : (Names.ItemName(item.id) ?? item.id);
            string target = filled ? Lookup.ForItem(item.id) : null;
            Action open = target != null ? (Action)(() => view.Navigate(target, true, true)) : null;
            // An empty slot has no icon, uses the weak style and cannot be clicked.
            ZRow(index++, filled ? Names.ItemIconOrStandIn(item.id) : null, Lead(slot) + " " + name, filled ? "small_font-regular_text_1" : "small_font-regular_text_3", extra, "small_font-regular_text_3", null, null, open, open != null ? (Func<string>)(() => ZombieCardText.Get("tip_item")) : null);
        }

        // -- Zombies: perks --------------------------------------------------------------------------

        private void Talents(ZombieInfo z)
        {
            // One row a talent: its icon and name, and the mastery the zombie has in it.
            var rows = new List<(string, string, string)>();
            // One row per talent in the game, including those where the zombie has no mastery.
            foreach (string id in Zombies.Talents())
            {
                // Missing entries leave mastery and adds at 0.
                z.Mastery.TryGetValue(id, out int mastery);
                z.ToolAdds.TryGetValue(id, out int adds);
                string name = Names.L(id);
                string label = ZombieRead.Icon(id) + (name != null ? " " + name : "");
                // A tool's bonus is added in brackets, e.g. 3 mastery with a +1 tool.
                string mast = N(mastery) + (adds != 0 ? "  (" + ZombieCardText.Format("t_tool_adds", N(adds)) + ")" : "");
                rows.Add((label, mast, mastery > 0 ? "small_font-regular_text_1" : "small_font-regular_text_3"));
            }
            string mastWord = Names.L("ui_mastery");
            // The column head uses the game's mastery word without its colon, or the page's word
            // when that is missing or empty.
            string column = mastWord != null && mastWord.TrimEnd(':', '\uff1a', ' ').Length > 0 ? mastWord.TrimEnd(':', '\uff1a', ' ') : ZombieCardText.Get("t_mastery");
            // The head's tip is the game's mastery-levels text, or empty when it is missing.
            Table(ZombieCardText.Get("t_talents"), column, rows, false, Pad, true, () => Names.L("tt_zombie_mastery_levels") ?? "");
        }

        /// <summary>Which talent's tree the card shows: the remembered one, else the first with a perk
        /// to buy, else the one with the most mastery.</summary>
        private static string PerkTalentFor(ZombieInfo z, List<string> talents)
        {
            // The remembered talent is used only if it is still a talent in the list.
            if (perkTalent != null && talents.Contains(perkTalent)) return perkTalent;
            foreach (string talent in talents)
                if (ZombiePerks.For(z, talent).Exists(r => r.State == PerkState.CanBuy)) return talent;
            // points starts at -1, so a talent with 0 mastery beats none; ties keep the earlier
            // talent, since only a strictly larger value replaces it. An empty list returns null.
            string best = null;
            int points = -1;
            foreach (string talent in talents)
            {
                z.Mastery.TryGetValue(talent, out int now);
                if (now > points) { points = now; best = talent; }
            }
            return best;
        }

        /// <summary>
        /// The zombie's perks for one talent, with a switch between the talents.
        /// </summary>
        private void PerkTree(ZombieInfo z)
        {
            // The perk rows for the chosen talent are read once and reused for its count below.
            List<string> talents = Zombies.Talents();
            string talent = PerkTalentFor(z, talents);
            // No talent at all means no perk section.
            if (talent == null) return;
            List<PerkRow> rows = ZombiePerks.For(z, talent);
            int total = 0;
            string[] choices = new string[talents.Count];
            string[] shortChoices = new string[talents.Count];
            for (int t = 0; t < talents.Count; t++)
            {
                // The learned and inactive perks of each talent.
                int got = (talents[t] == talent ? rows : ZombiePerks.For(z, talents[t])).FindAll(r => r.State == PerkState.Learned || r.State == PerkState.Inactive).Count;
                // The title's count is the learned and inactive perks over all talents.
                total += got;
                // Each switch label has the talent's icon and its learned count; the short form is
                // icon and count only.
                choices[t] = ZombieRead.Icon(talents[t]) + " " + ZombieCardText.Format("p_learned_n", N(got));
                shortChoices[t] = ZombieRead.Icon(talents[t]) + " " + N(got);
            }

            // Folding depends on the chosen talent's rows only.
            bool canFold = rows.Count > FoldRows;
            SectionTitle(Counted(PerksWord(), total), "zperks", canFold, null);
            if (IsCollapsed("zperks", canFold))
            {
                y += SectionGap;
                return;
            }
            // The switch starts on the chosen talent, or the first when it is not found.
            int at = Math.Max(0, talents.IndexOf(talent));

            UISwitchButton menu = ctx.W.Switch(content, "ZPerkTalent", choices, at, choice =>
            {
                // The choice is remembered in a static field, so other zombie cards open on the
                // same talent for the rest of the game.
                perkTalent = choice >= 0 && choice < talents.Count ? talents[choice] : null;
                Diag.Log("Almanac zombie card: perks of " + (perkTalent ?? "-"));
                Render(shown, true);
                ctx.Reinit();
            }, true);
            if (menu != null)
            {
                Keep(menu);

                // At most 260 px wide, wider only when the talents' labels need it.
                float menuW = Mathf.Min(width - 2 * Pad, 260f);
                // First at most 260 px; widened to what the labels need, up to the whole card.
                HubWindowBuilder.Place((RectTransform)menu.transform, Pad, y, menuW, SwitchHeight);
                Widgets.StretchSwitch(menu, menuW);
                float need = Widgets.SwitchNeededWidth(menu, choices);
                if (need > menuW)
                {
                    menuW = Mathf.Min(width - 2 * Pad, need);
                    HubWindowBuilder.Place((RectTransform)menu.transform, Pad, y, menuW, SwitchHeight);
                    Widgets.StretchSwitch(menu, menuW);
                }
                // When the full labels do not fit, the short ones (icon and count) are offered.
                Widgets.FitSwitchValues(menu, choices, choice => new[] { shortChoices[choice] });
                // The navigation item may sit on the switch or on a child.
                GamepadNavigationItem item = menu.GetComponent<GamepadNavigationItem>() ?? menu.GetComponentInChildren<GamepadNavigationItem>();
                if (firstItem == null) firstItem = item;
                HoverTip.AttachTo(menu.gameObject, () => Names.L(talent) ?? "", null);
                if (Widgets.PadStops) HoverTip.OnFocus(item, (RectTransform)menu.transform, () => Names.L(talent) ?? "", null);
                // The switch takes a button-height line.
                y += ButtonHeight;
            }
            var box = BeginBox();
            if (rows.Count == 0) Text(ZombieCardText.Get("p_none"), "small_font-regular_text_3", false, 8f, 0f, 6f);
            for (int i = 0; i < rows.Count; i++) PerkLine(i, rows[i]);
            EndBox(box, Pad);
            y += SectionGap;
        }

        private void PerkLine(int index, PerkRow r)
        {
            // A locked perk reveals neither name nor icon.
            bool locked = r.State == PerkState.Unknown;
            string mast = Lead(Names.L("ui_add_mastery") ?? ZombieCardText.Get("t_mastery")) + " " + ZombieRead.Icon(r.Def.talentId) + " +" + N(r.MasteryAdd);
            // A known perk without a name is named by the mastery it adds.
            string name = !locked ? (r.Name ?? mast) : "?";
            (string text, string style) status = r.State switch
            {
                PerkState.Learned => (ZombieCardText.Get("p_learned"), "small_font-regular_text_1"),
                PerkState.Inactive => (ZombieCardText.Get("p_inactive"), "small_font-regular_text_not_enough"),
                PerkState.CanBuy => (ZombieCardText.Get("p_canbuy"), "tiny_font-regular_text_6"),
                PerkState.NeedPoints => (ZombieCardText.Format("p_need_pts", N(r.Missing), ZombieRead.Icon(r.Sphere)), "small_font-regular_text_3"),
                PerkState.NeedSlot => (ZombieCardText.Format("p_need_slot", ZombieRead.Icon("rskull")), "small_font-regular_text_3"),
                PerkState.NeedParent => (ZombieCardText.Format("p_need_parent", r.Parent != null ? ZombiePerks.ParentName(r.Parent) : "?"), "small_font-regular_text_3"),
                _ => (ZombieCardText.Get("p_unknown"), "small_font-regular_text_3")
            };
            // Learned and inactive perks show no cost.
            bool learned = r.State == PerkState.Learned || r.State == PerkState.Inactive;
            // A cost is shown only for perks still to buy whose sphere is set and whose cost is
            // above zero, e.g. the sphere's icon then 3.
            string cost = !learned && !locked && r.Sphere.Length > 0 && r.Cost > 0 ? ZombieRead.Icon(r.Sphere) + N(r.Cost) : null;
            Sprite icon = !locked ? (Names.Sprite(r.Def.icon) ?? Names.StandIn()) : Names.StandIn();

            // A known perk shows the game's own perk tooltip; the others explain the mastery they add.
            PerkDef perk = !locked && r.PerkId != null ? GameBalance.Me.GetDataOrNull<PerkDef>(r.PerkId) : null;
            // Locked perks get no tip; perks with a definition use the game's tooltip instead of
            // the mastery text.
            Func<string> tip = locked || perk != null ? null : (Func<string>)(() => mast);
            // stop is passed when there is a perk definition, so the row can take gamepad focus
            // for its tooltip even without a tip or action.
            var (row, item) = ZRow(index, icon, name, learned || r.State == PerkState.CanBuy ? "small_font-regular_text_1" : "small_font-regular_text_3", cost, "small_font-regular_text_3", status.text, status.style, null, tip, 0f, perk != null);
            if (perk == null) return;
            // The row panel must receive raycasts for the hover tooltip to fire.
            row.raycastTarget = true;
            PerkHover.Attach(row.gameObject, perk);
            // Without a navigation item only the hover tooltip is attached.
            if (item == null) return;
            RectTransform rect = row.rectTransform;
            // Focus shows the game's perk tooltip at the row and unfocus hides it; both run under
            // Safety.Guard.
            item.OnFocus.AddListener(() => Safety.Guard("Almanac", () => UITooltip.ShowPerk(perk, rect, default(Vector2))));
            item.OnUnfocus.AddListener(() => Safety.Guard("Almanac", () => PerkHover.HideAt(rect)));
        }

        // -- Zombies: body ---------------------------------------------------------------------------

        /// <summary>
        ///     The zombie's body: each organ slot with its skulls, better organs that could go in it, what
        ///     it carries, and the room left.
        /// </summary>
        private void BodyView(ZombieInfo z)
        {
            // The body is read against the current stock, so better organs and where they are
            // match the player's stock.
            StockSnapshot stock = view.Stock;
            ZombieBody body = z.Body(stock);
            int better = 0;
            foreach (BodySlot slot in body.Organs) better += slot.Better.Count;
            // Folding counts every row the body view draws: organs, better organs, pocket and
            // carried items.
            bool canFold = body.Organs.Count + better + body.Pocket.Count + body.Carried.Count > FoldRows;
            SectionTitle(ZombieCardText.Get("b_body"), "zbody", canFold, null);
            if (IsCollapsed("zbody", canFold))
            {
                y += SectionGap;
                return;
            }
            var box = BeginBox();
            Text(ZombieCardText.Get("b_organs"), "small_font_bold-sub_header_1", false, 8f, 0f, 0f);
            int index = 0;
            foreach (BodySlot slot in body.Organs)
            {
                // A filled slot shows its organ with its skulls and opens the organ's card; a
                // mistaken organ is in the "not enough" style with a note.
                if (slot.Item != null)
                {
                    string id = slot.Item.id;
                    string target = Lookup.ForItem(id);
                    ZRow(index++, Names.ItemIconOrStandIn(id), Names.ItemName(id) ?? id, slot.Mistake ? "small_font-regular_text_not_enough" : "small_font-regular_text_1", SkullText(slot.Red, slot.White), "small_font-regular_text_1", slot.Mistake ? ZombieCardText.Get("b_mistake") : null, "small_font-regular_text_not_enough", () => view.Navigate(target, true, true), () => ZombieCardText.Get("tip_item"));
                }
                else
                {
                    // An empty slot is named by its type's organ, or the type itself, and marked
                    // missing; it cannot be clicked.
                    ZRow(index++, null, OrganName(slot.Type) ?? slot.Type.ToString(), "small_font-regular_text_3", ZombieCardText.Get("b_missing"), "small_font-regular_text_not_enough", null, null, null, null);
                }

                // Better organs for this slot, and where they are.
                if (slot.Better.Count > 0)
                {
                    // A lead line, indented by LineIcon, above the better organs of this slot.
                    Text(Lead(ZombieCardText.Get("b_better")), "small_font-regular_text_3", false, LineIcon);
                    foreach (BetterOrgan organ in slot.Better)
                    {
                        // The place is the player's inventory when carried, otherwise the place's
                        // name or "?".
                        string place = organ.Place == StockPlace.Carried ? BrowseText.Get("t_with_you") : (organ.PlaceName ?? "?");
                        string target = Lookup.ForItem(organ.Id);
                        // More than one organ of that kind adds the count in brackets.
                        string right = SkullText(organ.Red, organ.White) + " · " + place + (organ.Count > 1 ? " (" + N(organ.Count) + ")" : "");
                        // An organ that needs a collar is in the weak style with a note; the
                        // others use the tiny highlight style.
                        ZRow(index++, Names.ItemIconOrStandIn(organ.Id), Names.ItemName(organ.Id) ?? organ.Id, organ.NeedsCollar ? "small_font-regular_text_3" : "tiny_font-regular_text_6", right, "small_font-regular_text_3", organ.NeedsCollar ? ZombieCardText.Get("b_needs_collar") : null, "small_font-regular_text_3", () => view.Navigate(target, true, true), () => ZombieCardText.Get("tip_item"), LineHeight);
                    }
                }
            }

            // The note on swapping comes once, after all slots, when any slot had a better organ.
            if (better > 0) { y += 2f; Text(ZombieCardText.Get("b_swap_note"), "small_font-regular_text_3", true, 8f, 0f, 6f); }
            if (body.Pocket.Count + body.Carried.Count > 0)
            {
                y += 4f;
                Text(ZombieCardText.Get("b_also"), "small_font_bold-sub_header_1", false, 8f, 0f, 0f);
                // Pocket and carried items each get their lead and rows when they have any, with
                // the shading restarting for each list.
                foreach (var (label, items) in new[] { (ZombieCardText.Get("b_pocket"), body.Pocket), (ZombieCardText.Get("b_carried"), body.Carried) })
                {
                    if (items.Count == 0) continue;
                    Text(Lead(label), "small_font-regular_text_3", false, LineHeight);
                    int row = 0;
                    foreach (Item item in items)
                    {
                        string id = item.id;
                        string target = Lookup.ForItem(id);
                        ZRow(row++, Names.ItemIconOrStandIn(id), Names.ItemName(id) ?? id, "small_font-regular_text_1", N(item.Count), "small_font-regular_text_1", null, null, () => view.Navigate(target, true, true), () => ZombieCardText.Get("tip_item"), 8f);
                    }
                }
            }

            // The free room line only appears when the body has a size.
            if (body.Size > 0) { y += 2f; Text(ZombieCardText.Format("b_free", N(body.Free), N(body.Size)), "small_font-regular_text_3", false, 8f, 0f, 0f); }
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>The name of an organ type: the organ of that type with the fewest skulls. Null when the
        /// type has no named organ.</summary>
        private static string OrganName(ItemType type)
        {
            // Each type is looked up once and cached in a static map, including a null result, so
            // the item list is not searched again for the same type.
            if (!organNames.TryGetValue(type, out string name))
            {
                ItemDef best = null;
                // Only main organs that are not mistakes and have a name count; the fewest red
                // skulls wins, and ties go to the fewer white skulls.
                foreach (ItemDef def in GameBalance.Me.itemDefs)
                    if (def != null && def.isMainOrgan && !def.isOrganMistake && def.type == type && Names.ItemName(def.id) != null)
                        if (best == null || def.redSkulls < best.redSkulls || (def.redSkulls == best.redSkulls && def.whiteSkulls < best.whiteSkulls))
                            best = def;
                name = best != null ? Names.ItemName(best.id) : null;
                organNames[type] = name;
            }
            return name;
        }

        // -- Zombies: raising --------------------------------------------------------------------------

        /// <summary>
        ///     The card of the raising station: how many bodies are ready, what raising needs, the collars
        ///     at hand and every body with where it lies.
        /// </summary>
        private void RaisingCard()
        {
            // Titled with the game's word for the station when there is one, with the raise word
            // as subtitle; otherwise the raise word alone.
            string title = Names.L("wz_resurrection");
            PlainHeader(Names.StationIcon("resurrection_table_1") ?? Names.StandIn(), title ?? ZombieText.Get("r_button"), title != null ? ZombieText.Get("r_button") : null);
            // Passing null gives the raising card only a back button.
            ZombieButtons(null);
            RaisingInfo info = Raising.Read(view.Stock);
            var facts = new List<(string, string, RectTransform)>
            {
                (ZombieCardText.Get("r_ready"), ZombieCardText.Format("r_of", N(info.Ready), N(info.Bodies.Count)), null)
            };
            var dim = new HashSet<int>();
            // The ready row is dimmed when no body is ready.
            if (info.Ready == 0) dim.Add(0);
            LimitInfo limit = ZombieLimit.Read(Zombies.Current);
            // The limit row appears only when the limit applies and the current count is known; it
            // shows count + 1 against the limit, or "?" when the limit is unknown.
            if (limit.Gate && limit.Count.HasValue)
            {
                string max = limit.Limit.HasValue ? limit.Limit.Value.ToString("0.#", CultureInfo.CurrentCulture) : "?";
                facts.Add((ZombieText.Get("l_title"), ZombieCardText.Format("r_one_more", N(limit.Count.Value + 1), max), null));
            }
            FactTable(facts, dim);
            string day = RaisingDay();
            if (day != null)
            {
                Text(day, "small_font-regular_text_3", true, Pad);
                y += 4f;
            }

            if (info.Needs.Count > 0)
            {
                Title(Counted(Strings.Get("needs"), info.Needs.Count), 0f);
                var needsBox = BeginBox();
                int index = 0;
                foreach (var (need, wanted, have) in info.Needs)
                {
                    List<string> members = Recipes.Members(need);
                    // A group need shows its first member; the row opens that item's card.
                    string id = need.groupType != ItemGroup.Item && members.Count > 0 ? members[0] : need.id;
                    string label = need.groupType == ItemGroup.Item ? (Names.ItemLabel(id) ?? id) : Names.GroupLabel(members);
                    string target = Lookup.ForItem(id);
                    string style = Styles.ForCount(have, wanted);
                    ZRow(index++, Names.ItemIconOrStandIn(id), label, style, N(have) + "/" + N(wanted), style, null, null, () => view.Navigate(target, true, true), () => CardText.Get("tip_have_need"));
                }
                EndBox(needsBox, Pad);
                y += SectionGap;
            }

            // Only collars the player has at least one of are listed.
            List<(ItemDef, int)> collars = info.Collars.FindAll(c => c.Item2 > 0);
            if (collars.Count > 0)
            {
                string word = Names.L("zombie_collar");
                // Titled with the game's collar word without its colon, or the page's word.
                Title(word != null && word.TrimEnd(':', '\uff1a', ' ').Length > 0 ? word.TrimEnd(':', '\uff1a', ' ') : ZombieCardText.Get("r_collars"), 0f);
                var collarBox = BeginBox();
                int index = 0;
                foreach (var (def, count) in collars)
                {
                    string target = Lookup.ForItem(def.id);
                    string holds = ZombieCardText.Format("v_holds", ZombieRead.Icon("rskull") + N(def.redSkullsMinCollar) + "-" + N(def.redSkullsMaxCollar));
                    ZRow(index++, Names.ItemIconOrStandIn(def.id), Names.ItemName(def.id) ?? def.id, count > 0 ? "small_font-regular_text_1" : "small_font-regular_text_3", N(count), count > 0 ? "tiny_font-regular_text_6" : "small_font-regular_text_3", holds, "small_font-regular_text_3", () => view.Navigate(target, true, true), () => CardText.Get("tip_have"));
                }
                EndBox(collarBox, Pad);
                y += SectionGap;
            }

            // The bodies part folds when there are more than 8 bodies.
            bool canFold = info.Bodies.Count > FoldRows;
            SectionTitle(Counted(ZombieCardText.Get("r_bodies"), info.Bodies.Count), "zraise", canFold, null);
            if (IsCollapsed("zraise", canFold))
            {
                y += SectionGap;
                return;
            }
            var box = BeginBox();
            // An empty list shows a line saying there are no bodies.
            if (info.Bodies.Count == 0) Text(ZombieCardText.Get("r_none"), "small_font-regular_text_3", true, 8f, 0f, 6f);
            int row = 0;
            foreach (BodyInfo body in info.Bodies)
            {
                string where = BodyWhereText(body);
                string sub, subStyle;
                // A body with a reason shows it, localized when possible, in the "not enough"
                // style; otherwise it shows its collar or that it has none.
                if (body.Reason != null)
                {
                    sub = Names.L(body.Reason) ?? body.Reason;
                    subStyle = "small_font-regular_text_not_enough";
                }
                else
                {
                    sub = body.Collar != null ? Lead(ZombieCardText.Get("f_collar")) + " " + (Names.ItemName(body.Collar.id) ?? body.Collar.id) : ZombieCardText.Get("r_no_collar");
                    subStyle = "tiny_font-regular_text_6";
                }
                // A body with a reason, all its organs and no collar also says it has no collar.
                if (body.Reason != null && body.Collar == null && body.AllOrgans)
                    sub = sub + " · " + ZombieCardText.Get("r_no_collar");
                string bodyName = Names.ItemName(body.Body.id) ?? body.Body.id;
                // The row is named by where the body lies, and the tip names the body.
                ZRow(row++, Names.ItemIconOrStandIn(body.Body.id), where, "small_font-regular_text_1", SkullText(body.Red, body.White), "small_font-regular_text_1", sub, subStyle, null, () => bodyName);
            }
            EndBox(box, Pad);
            y += SectionGap;
        }

        private static string BodyWhereText(BodyInfo b)
        {
            // Null when the area has no name; each case then falls back to a plain word.
            string areaName = Names.AreaName(b.AreaId);
            switch (b.Where)
            {
                case BodyWhere.Morgue:
                    return areaName ?? ZombieCardText.Get("r_morgue");
                case BodyWhere.Table:
                {
                    // A body on a table names the table's station, "?" when that is unknown, and
                    // adds the area when there is one.
                    string table = (b.HolderId != null ? Names.StationName(b.HolderId) : null) ?? "?";
                    return areaName == null ? table : ZombieText.Format("h_table", table, areaName);
                }
                case BodyWhere.Carried:
                    return ZombieText.Get("h_carried");
                default:
                    return areaName == null ? ZombieText.Get("h_ground") : ZombieText.Format("h_lying", areaName);
            }
        }

        /// <summary>The day of the week raising happens on, from the week's lines; null when none says so.</summary>
        private static string RaisingDay()
        {
            // Walks every day's lines and returns the first whose source contains "resurrection",
            // prefixed with the day's name when it has one; a failure is logged once and gives
            // null.
            try
            {
                foreach (WeekDay day in Week.Days())
                {
                    foreach (WeekLine line in day.Lines)
                    {
                        if (line.Source.IndexOf("resurrection", StringComparison.Ordinal) >= 0)
                            return (day.Name.Length > 0 ? day.Name + ": " : "") + line.Text;
                    }
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.zombies.raiseday", "Reading the raising day from the week failed: " + e.Message);
            }
            return null;
        }

        // -- Zombies: workers ------------------------------------------------------------------------

        /// <summary>The zombies that could work a recipe's stations, with their speed or what they lack.</summary>
        private void WhoFits()
        {
            // Only craft recipes with craft data can be worked by zombies.
            if (entry == null || entry.Kind != EntryKind.Craft || entry.Craft == null) return;
            CraftDef craft = entry.Craft;
            // Recipes with no zombie station, or a game with no zombies, get no section.
            if (ZombieFit.ZombieStations(craft).Count == 0) return;
            ZombieIndex index = Zombies.Current;
            if (index.All.Count == 0) return;
            List<FitRow> rows = ZombieFit.WhoFits(craft, index, 5);
            // The title counts the zombies that may work, not every row.
            int may = rows.FindAll(r => r.MayWork).Count;
            bool canFold = rows.Count > FoldRows;
            SectionTitle(Counted(ZombieCardText.Get("w_fits"), may), "whofits", canFold, null);
            if (IsCollapsed("whofits", canFold))
            {
                y += SectionGap;
                return;
            }
            var box = BeginBox();
            // A line says none fit when the list is empty.
            if (rows.Count == 0) Text(ZombieCardText.Get("w_none"), "small_font-regular_text_3", true, 8f, 0f, 6f);
            // The recipe's highest quality: gold 3, silver 2, bronze 1, none 0.
            int topQuality = craft.goldLevel > 0 ? 3 : craft.silverLevel > 0 ? 2 : craft.bronzeLevel > 0 ? 1 : 0;
            int i = 0;
            foreach (FitRow row in rows)
            {
                string value, valueStyle;
                // A zombie that may work shows its speed, and the quality tag when it reaches the
                // top quality; otherwise it shows the mastery it needs and has, or else the tool
                // it lacks.
                if (row.MayWork)
                {
                    value = ZombieCardText.Format("w_speed", N(row.Speed));
                    if (row.TopQuality && topQuality > 0)
                        value = value + " · " + ZombieCardText.Format("w_top", Names.QualityTag(topQuality) ?? "");
                    valueStyle = "tiny_font-regular_text_6";
                }
                else if (!row.EnoughMastery)
                {
                    value = ZombieCardText.Format("w_needs_m", ZombieRead.Icon(row.Talent), N(row.Need), N(row.Mastery));
                    valueStyle = "small_font-regular_text_3";
                }
                else
                {
                    // The tool is named by the cheapest item of its type, or by the type itself.
                    value = ZombieCardText.Format("w_needs_tool", ToolName(row.ToolNeed) ?? row.ToolNeed.ToString());
                    valueStyle = "small_font-regular_text_3";
                }
                ZombieInfo z = row.Zombie;
                string station = Names.StationName(row.StationId) ?? row.StationId;
                // The tip adds the station, mastery against need, the job, the area when on scene,
                // and a top-quality line.
                string tip = ZombieCardText.Format("w_tip_row", station, N(row.Mastery), N(row.Need)) + "\n" + z.Job
                    + (z.AreaName != null && z.OnScene ? " · " + z.AreaName : "")
                    + (row.TopQuality && row.MayWork && topQuality > 0 ? "\n" + ZombieCardText.Get("w_tip_top") : "");
                // Pressing the row opens the zombie's card when the zombies section is on.
                ZRow(i++, ZombiesView.ZombieIcon(z), z.Name, row.MayWork ? "small_font-regular_text_1" : "small_font-regular_text_3", value, valueStyle, null, null, OpenZombie(z), () => tip);
            }
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>Who works at each station built from a blueprint, sorted by area.</summary>
        private void WorkersHere()
        {
            // Only blueprint cards list who works at their stations.
            if (entry?.Kind != EntryKind.Building || entry.Building == null) return;
            ZombieIndex idx = Zombies.Current;
            List<StationWorker> workers = ZombieFit.WorkersHere(entry.Building, idx);
            if (workers.Count == 0) return;
            // Sorted by the index's area rank, then by area name in the current culture; an
            // unnamed area sorts as an empty string.
            workers.Sort((a, b) =>
            {
                int rankA = idx.AreaRank(a.AreaId);
                int rankB = idx.AreaRank(b.AreaId);
                if (rankA != rankB) return rankA.CompareTo(rankB);
                return string.Compare(Names.AreaName(a.AreaId) ?? "", Names.AreaName(b.AreaId) ?? "", StringComparison.CurrentCulture);
            });
            bool canFold = workers.Count > FoldRows;
            // The title counts stations that are not empty.
            int filled = workers.FindAll(w => !w.Empty).Count;
            SectionTitle(Counted(ZombieCardText.Get("w_here"), filled), "workers", canFold, null);
            if (IsCollapsed("workers", canFold))
            {
                y += SectionGap;
                return;
            }
            var box = BeginBox();
            int index = 0;
            foreach (StationWorker worker in workers)
            {
                string station = Names.StationName(worker.StationId) ?? worker.StationId;
                string areaName = Names.AreaName(worker.AreaId);
                string label = areaName != null ? station + " (" + areaName + ")" : station;
                string who, whoStyle;
                string sub = null;
                string subStyle = "small_font-regular_text_3";
                Action open = null;
                // A named worker shows its name and status and opens its card; a keeper or an
                // unknown worker shows a word; otherwise the station reads as having nobody.
                if (worker.Worker != null)
                {
                    who = worker.Worker.Name;
                    whoStyle = "small_font-regular_text_1";
                    sub = worker.Worker.Status.Text;
                    // A status that needs attention is in the "not enough" style.
                    subStyle = worker.Worker.Status.Attention ? "small_font-regular_text_not_enough" : "small_font-regular_text_3";
                    open = OpenZombie(worker.Worker);
                }
                else if (worker.Keeper)
                {
                    who = ZombieCardText.Get("w_keeper");
                    whoStyle = "small_font-regular_text_1";
                }
                else if (worker.UnknownWorker != null)
                {
                    who = ZombieCardText.Get("w_unknown");
                    whoStyle = "small_font-regular_text_3";
                }
                else
                {
                    who = ZombieCardText.Get("w_nobody");
                    whoStyle = "small_font-regular_text_3";
                }
                ZRow(index++, Names.StationIcon(worker.StationId), label, "small_font-regular_text_1", who, whoStyle, sub, subStyle, open,
                    open != null ? (Func<string>)(() => ZombieText.Get("tip_open_zombie")) : () => ZombieCardText.Get("w_tip_here"));
            }
            EndBox(box, Pad);
            y += SectionGap;
        }

        /// <summary>Opens a zombie's card in the zombies section; null when that section is off.</summary>
        private static Action OpenZombie(ZombieInfo z)
        {
            // Null when the zombies section is missing or off, so rows then get no action.
            SectionInfo section = AlmanacPage.Find("zombies");
            if (section == null || !section.On) return null;
            string target = "zombie:" + z.UidText;
            string name = z.Name;
            // Opening reveals the zombie as if it were a search hit in the zombies section.
            return () => AlmanacPage.Reveal(new SearchHit { SectionId = "zombies", Target = target, Label = SearchText.Plain(name) });
        }

        /// <summary>The name of a tool type: the cheapest named item of that type.</summary>
        private static string ToolName(ItemType type)
        {
            // Looked up once per type and cached in a static map, including a null result; the
            // cheapest item of the type with a name wins.
            if (!toolNames.TryGetValue(type, out string name))
            {
                ItemDef best = null;
                foreach (ItemDef def in GameBalance.Me.itemDefs)
                    if (def != null && def.type == type && Names.ItemName(def.id) != null)
                        if (best == null || def.basePrice < best.basePrice)
                            best = def;
                name = best != null ? Names.ItemName(best.id) : null;
                toolNames[type] = name;
            }
            return name;
        }

        [Conditional("DEBUG")]
        private static void ZombiePart(string part)
        {
        }

        /// <summary>One row of a zombie card: an optional icon, a label, an optional value on the right and
        /// an optional wrapped line under it, each in its own style. A row with an action, a tip or
        /// <paramref name="stop" /> can be focused with the gamepad.</summary>
        private (Image, GamepadNavigationItem) ZRow(int index, Sprite icon, string label, string style, string right, string rightStyle, string sub, string subStyle, Action onPick, Func<string> tip, float indent = 0f, bool stop = false)
        {
            // Builds one row and advances y past it. The row's panel is both the zebra shade and,
            // for focusable rows, the click target and the gamepad stop.
            float top = y;
            // A row can be focused when it has an action, a tip, or stop is set.
            bool focusable = stop || onPick != null || tip != null;
            // Even rows get a transparent panel, so every row has one to click and focus.
            Image zebra = Keep(Widgets.Panel(content, "ZRow", index % 2 == 1 ? ZebraColor : new Color(1f, 1f, 1f, 0f), focusable));
            TMP_Text name = Keep(Widgets.Label(content, "ZRowName", style, TextAlignmentOptions.MidlineLeft));
            name.text = label;
            Widgets.ClickThrough(name);
            name.overflowMode = TextOverflowModes.Ellipsis;
            float pitch = Lay.Pitch(name);
            // The row's left edge moves right by the indent; the text moves 22 px further when
            // there is an icon.
            float left = 8f + indent;
            float textX = left;
            float line = Mathf.Max(IconRow, pitch + 4f);
            if (icon != null)
            {
                Image image = Keep(Widgets.ItemIcon(content, "ZRowIcon", icon, LineIcon));
                Widgets.Outline(image, Widgets.GameOutline);
                Widgets.ClickThrough(image);
                HubWindowBuilder.Place(image.rectTransform, left - 4f, Lay.Mid(top, line, LineIcon), LineIcon, LineIcon);
                textX = left + SwitchHeight;
            }
            float textW = width - textX - Pad - 6f;
            float valueW = 0f;

            // The value takes what it needs, at most 60 % of the line; the label stops before it.
            if (!string.IsNullOrEmpty(right))
            {
                TMP_Text value = Keep(Widgets.Label(content, "ZRowValue", rightStyle ?? style, TextAlignmentOptions.MidlineRight));
                value.text = right;
                Widgets.ClickThrough(value);
                value.overflowMode = TextOverflowModes.Ellipsis;
                // The value takes what it needs, capped at 60 % of the text width; e.g. a 250 px
                // text area caps it at 150.
                valueW = Mathf.Floor(textW * 0.6f);
                try
                {
                    if (value.gameObject.activeInHierarchy) valueW = Mathf.Min(valueW, Mathf.Ceil(value.GetPreferredValues(right).x) + 2f);
                }
                catch
                {
                }
                // The value is right-aligned 6 px inside the box.
                Lay.LineBox(value, width - Pad - 6f - valueW, Lay.Mid(top, line, pitch), valueW, pitch);
            }
            // The label stops 8 px before the value and is at least 20 px wide.
            Lay.LineBox(name, textX, Lay.Mid(top, line, pitch), Mathf.Max(IconRow, textW - (valueW > 0f ? valueW + 8f : 0f)), pitch);
            float bottom = top + line;
            if (!string.IsNullOrEmpty(sub))
            {
                TMP_Text subText = Keep(Widgets.Label(content, "ZRowSub", subStyle ?? "small_font-regular_text_3", TextAlignmentOptions.TopLeft));
                subText.text = sub;
                Widgets.ClickThrough(subText);
                subText.textWrappingMode = TextWrappingModes.Normal;
                subText.overflowMode = TextOverflowModes.Overflow;
                float height = Measure(subText, textW);
                float subPitch = Lay.Pitch(subText);
                // The wrapped line starts 4 px above the row's bottom, so it tucks under the
                // label.
                float subTop = Lay.WrapTop(subText, top + line - 4f, subPitch);
                HubWindowBuilder.Place(subText.rectTransform, textX, subTop, textW, height);
                // The row grows to hold the wrapped line plus 3 px.
                bottom = Mathf.Max(bottom, subTop + height + 3f);
            }
            y = bottom + 1f;
            // The panel covers the whole row, including any wrapped line and the 1 px gap.
            HubWindowBuilder.Place(zebra.rectTransform, Pad, top, width - 2 * Pad, y - top);
            GamepadNavigationItem item = null;
            if (focusable)
            {
                if (onPick != null)
                {
                    Action pick = onPick;
                    // Only rows with an action get a button; a tip-only row can be focused but not
                    // clicked.
                    Button button = zebra.gameObject.AddComponent<Button>();
                    Widgets.RowTarget(zebra);
                    button.transition = Selectable.Transition.None;
                    button.navigation = new UnityEngine.UI.Navigation
                    {
                        mode = UnityEngine.UI.Navigation.Mode.None
                    };
                    // The click runs under Safety.Guard.
                    button.onClick.AddListener(() => Safety.Guard("Almanac", pick));
                }
                if (tip != null) HoverTip.Attach(zebra, tip, null);
                // Focusing gets an empty action when there is nothing to open.
                item = Widgets.Focusable(zebra.rectTransform, zebra, onPick ?? (() => { }), tip, null);
                if (firstItem == null) firstItem = item;
            }
            return (zebra, item);
        }

        /// <summary>
        /// The shade behind every box and table.
        /// </summary>
        internal static readonly Color BoxColor = new Color(0f, 0f, 0f, 0.22f);
        /// <summary>
        /// The shade of every second row.
        /// </summary>
        internal static readonly Color ZebraColor = new Color(1f, 1f, 1f, 0.05f);

        // Which parts the player has folded, by part name.
        private static readonly Dictionary<string, bool> collapsed = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Tool names by type, kept in a static map for the rest of the game.
        /// </summary>
        private static readonly Dictionary<ItemType, string> toolNames = new Dictionary<ItemType, string>();
        /// <summary>
        /// Organ names by type, kept the same way as tool names.
        /// </summary>
        private static readonly Dictionary<ItemType, string> organNames = new Dictionary<ItemType, string>();

        /// <summary>One row of the "where it is" table; a chest row carries its chest.</summary>
        private readonly struct WhereRow
        {
            internal readonly string Label;
            internal readonly string Value;
            internal readonly string Style;
            /// <summary>
            /// Null for place and total rows; a chest row is indented, can fold away and may get a
            /// button from ChestRowButtons.
            /// </summary>
            internal readonly ChestInfo Chest;

            internal WhereRow(string label, string value, string style, ChestInfo chest = null)
            {
                Label = label;
                Value = value;
                Style = style;
                Chest = chest;
            }
        }
    }
}
