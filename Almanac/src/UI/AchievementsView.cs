/*
 * Builds and redraws a scrollable table of achievement rows read from Achievements.Rows(), with a
 * show-all toggle, clickable filter counters and a footer shown when Steam is unavailable. Build
 * creates the fixed widgets once. Show, the toggle, the counter callbacks and Reveal all go
 * through Refresh, which re-reads the rows, lets Render destroy and rebuild every row object,
 * reinitialises the page and puts gamepad focus back on the same row. The filter, show-all flag
 * and selected row id are static, so they outlive an instance, and ResetModel clears them
 * together. Search uses Find and Reveal.
 */
using System;
using System.Collections.Generic;
using Almanac.Data;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Almanac.UI
{
    // ACHIEVEMENTS.
    // THE TABLE OF ACHIEVEMENTS IN THE SAVE SLOT YOU HAVE LOADED. IF STEAM IS AVAILABLE,
    // EVERY ROW ALSO SAYS WHETHER IT IS ON YOUR STEAM ACCOUNT.
    //
    // EARNED IN THIS SAVE means the world fact behind it is true IN THIS SAVE SLOT. IT IS NOT A
    // RECORD THAT YOU GOT IT ONCE. Another save, or a fresh playthrough, can show the same
    // achievement as not earned.
    internal sealed class AchievementsView : ISection, ISearchable
    {
        /// <summary>
        /// Id fills SearchHit.SectionId and TargetPrefix is put before the row id in
        /// SearchHit.Target; Reveal strips the prefix again, so "ach:" plus a row id round-trips to
        /// that id.
        /// </summary>
        internal const string Id = "achievements";
        internal const string TargetPrefix = "ach:";

        private const float ButtonHeight = 24f;
        private const float Gap = 4f;
        /// <summary>
        /// Name and description both start at this x; the mark is centred in it, at (24 - 6) / 2 =
        /// 9.
        /// </summary>
        private const float MarkColumn = 24f;
        private const float MarkSize = 6f;
        private const float ColumnGap = 8f;
        private const float RowPad = 4f;
        private const float RowGap = 2f;
        private const float NameAlphaNotEarned = 0.6f; // CALM, SO THE EYE GOES TO WHAT YOU HAVE DONE

        /// <summary>
        /// Background tint for the row whose id equals selectedId, applied by BackColor.
        /// </summary>
        private static readonly Color Selected = new Color(0.88f, 0.67f, 0.42f, 0.18f);

        /// <summary>
        /// Holds one of the counter keys handed back by Counters; any other value, null included,
        /// lets every row through Passes.
        /// </summary>
        private static string filter;     // null / earned / not / progress
        /// <summary>
        /// Passed to AchRow.Hidden and Achievements.Counts, so it decides whether secret rows show
        /// their name, their description and their progress.
        /// </summary>
        private static bool showAll;
        private static string selectedId; // THE ROW KEPT OPEN

        /// <summary>
        /// Clears only the static state; instance fields such as rows and drawn are left as they
        /// are.
        /// </summary>
        internal static void ResetModel()
        {
            filter = null;
            showAll = false;
            selectedId = null;
        }

        /// <summary>
        /// Every GameObject made during a render, including the hidden measuring labels, so the
        /// next Render can destroy all of them before drawing again.
        /// </summary>
        private readonly List<GameObject> parts = new List<GameObject>();
        /// <summary>
        /// Links each drawn row to its widgets; used to find a row by its focus item or by its id,
        /// and to recolour backgrounds.
        /// </summary>
        private readonly List<RowParts> drawn = new List<RowParts>(); // IN TABLE ORDER
        private List<AchRow> rows = new List<AchRow>();

        private PageContext ctx;
        private float width;
        private float areaHeight;
        private GameButton showAllButton;
        private Counters counters;
        private RectTransform listRect;
        private RectTransform content;
        private TMP_Text footer;
        private bool footerShown;
        /// <summary>
        /// Recomputed by MeasureStatus on each in-game render before any row is drawn, because
        /// DrawRow takes the status and name column positions from it.
        /// </summary>
        private float statusWidth; // MEASURED: NO ROW MAY EVER CUT A STATUS OFF

        public string Title() { return AchText.Get("sec"); }

        /// <summary>
        /// The area size is read only here, so width and areaHeight keep these values for every
        /// later layout.
        /// </summary>
        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            width = area.sizeDelta.x;
            areaHeight = area.sizeDelta.y;

            showAllButton = ctx.W.Button(area, "AchShowAll", ButtonText(), ToggleShowAll);
            if (showAllButton != null)
            {
                // The same tip is attached for mouse hover and for gamepad focus.
                HoverTip.AttachTo(showAllButton.Go, () => AchText.Get("tip_show_all"));
                HoverTip.OnFocus(showAllButton.Lazy?.GetComponent<GamepadNavigationItem>(), showAllButton.Rect, () => AchText.Get("tip_show_all"));
            }

            counters = new Counters(ctx, area, "Achievements");

            content = HubWindowBuilder.ScrollList(area, "AlmanacAchievements", 28f, 48f);
            // listRect is what LayoutFooter later places and sizes, and its ScrollRect is what
            // FollowFocus receives.
            listRect = (RectTransform)content.parent.parent; // THE VIEWPORT
            HubWindowBuilder.FollowFocus(listRect.GetComponent<ScrollRect>(), ctx.Nav);

            // Starts hidden; LayoutFooter turns it on only in game, with rows, when Steam is
            // unavailable.
            footer = Widgets.Label(area, "AchFooter", "small_font-regular_text_3", TextAlignmentOptions.TopLeft);
            footer.textWrappingMode = TextWrappingModes.Normal;
            footer.overflowMode = TextOverflowModes.Overflow;
            footer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every visit re-reads the table, so the view always shows the current save.
        /// </summary>
        public void Show() { Refresh(); }

        private static string ButtonText() { return AchText.Get(showAll ? "hide_secret" : "show_all"); }

        private void ToggleShowAll()
        {
            // Flips the static flag, relabels the button and redraws at once.
            showAll = !showAll;
            showAllButton?.SetText(ButtonText());
            Diag.Log("Almanac achievements: show all " + (showAll ? "on" : "off"));
            Refresh();
        }

        // RE-READS THE TABLE AND REDRAWS, KEEPING THE GAMEPAD FOCUS ON THE SAME ROW.
        private void Refresh()
        {
            // Before Build or after Teardown there is nothing to draw into.
            if (ctx == null)
            {
                return;
            }

            // Must be read before Render, which clears drawn and destroys the old focus items.
            string keep = FocusedRowId();

            try
            {
                // If reading throws, an empty list takes its place, so in game Render shows the
                // "not_in_game" message rather than a filter message.
                rows = Achievements.Rows();
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.ach.read", "Reading the achievements failed: " + ex.Message);
                rows = new List<AchRow>();
            }

            Render();
            // Comes after Render, once the new row items exist.
            ctx.Reinit();

            // Only a gamepad user has focus to keep; if the row is now filtered out, Find returns
            // null and focus is left alone.
            if (keep != null && LazyInput.IsGamepadActive)
            {
                RowParts p = drawn.Find(d => d.Row.Id == keep);
                if (p != null && p.Item != null)
                {
                    ctx.Nav.SetFocusedItem(p.Item);
                }
            }
        }

        private string FocusedRowId()
        {
            // Matches the focused item against drawn by reference to recover its row id.
            GamepadNavigationItem focused = ctx?.Nav.FocusedItem;
            if (focused == null)
            {
                return null;
            }
            RowParts p = drawn.Find(d => d.Item == focused);
            return p?.Row.Id;
        }

        private void Render()
        {
            if (content == null || ctx == null)
            {
                return;
            }

            // Deactivating first hides the objects at once, since Unity's Destroy only removes
            // them at the end of the frame.
            foreach (GameObject g in parts)
            {
                if (g != null)
                {
                    g.SetActive(false);
                    UnityEngine.Object.Destroy(g);
                }
            }
            parts.Clear();
            drawn.Clear();

            // Out of game the button is hidden, the counters are hidden and only one message line
            // is drawn.
            bool inGame = Gates.InGame;
            showAllButton?.SetText(ButtonText());
            showAllButton?.SetShown(inGame);
            // Counters omits the progress counter when the count is zero, so a progress filter
            // left over then could not be seen or cleared; it falls back to showing all rows.
            if (filter == "progress" && Achievements.Counts(rows, showAll).Item4 == 0)
            {
                filter = null;
            }
            SetCounters(inGame);

            // Places the button and counters and returns the y where the list begins, which
            // LayoutFooter uses below.
            float top = LayoutTop(inGame);
            float y = 0f;

            if (!inGame)
            {
                y = Line(AchText.Get("not_in_game"));
            }
            else
            {
                statusWidth = MeasureStatus();
                // Counts only drawn rows and is used as the zebra index, so striping follows
                // visible rows; a row that throws while drawing does not advance it.
                int shown = 0;
                foreach (AchRow r in rows)
                {
                    if (!Passes(r))
                    {
                        continue;
                    }
                    try
                    {
                        y = DrawRow(r, shown, y);
                        shown++;
                    }
                    catch (Exception ex)
                    {
                        // Warned once per row id; y keeps its earlier value, so the next row takes
                        // the failed row's place.
                        Kit.WarnOnce("Almanac.ach.draw." + r.Id, "Drawing the achievement " + r.Id + " failed; it is left out. " + ex.Message);
                    }
                }
                // EMPTY BECAUSE THE TABLE WAS MISSING FROM THIS SAVE: SAY THAT, NOT THAT
                // THE CURRENT FILTER MATCHES NOTHING.
                if (shown == 0)
                {
                    y = Line(AchText.Get(rows.Count == 0 ? "not_in_game" : "none"));
                }
            }

            // Content height is the sum of the row heights; resetting the position scrolls back to
            // the top on every render, and Reveal scrolls again afterwards.
            content.sizeDelta = new Vector2(0f, y);
            content.anchoredPosition = Vector2.zero;
            LayoutFooter(top, inGame && rows.Count > 0 && !Achievements.SteamAvailable);
        }

        /// <summary>
        /// Draws one message label at the top of the list and returns its height; with a pitch of
        /// 18 that is 4 + 18 + 4 = 26.
        /// </summary>
        private float Line(string text)
        {
            TMP_Text t = Widgets.Label(content, "AchEmpty", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft);
            parts.Add(t.gameObject);
            t.text = text;
            float pitch = Lay.Pitch(t);
            Lay.LineBox(t, Gap, RowPad, width - 2f * Gap, pitch);
            return RowPad + pitch + Gap;
        }

        private static bool Passes(AchRow r)
        {
            switch (filter)
            {
                case "earned":
                    return r.Earned;
                case "not":
                    return !r.Earned;
                case "progress":
                    return ShownInProgress(r);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Hides the counters out of game or when the table is empty; otherwise fills them from
        /// Counts, and a click stores the clicked key as the filter and redraws.
        /// </summary>
        private void SetCounters(bool inGame)
        {
            if (counters == null)
            {
                return;
            }
            if (!inGame || rows.Count == 0)
            {
                counters.SetShown(false);
                return;
            }
            (int total, int earned, int not, int inProgress) = Achievements.Counts(rows, showAll);
            // IN PROGRESS IS LEFT OUT OF THE ROW WHEN IT IS ZERO.
            List<(string id, string text, Func<string> tip)> more = new List<(string, string, Func<string>)>
            {
                ("earned", AchText.Format("c_earned", earned), () => AchText.Get("tip_c_earned")),
                ("not", AchText.Format("c_not", not), () => AchText.Get("tip_c_not"))
            };
            if (inProgress > 0)
            {
                more.Add(("progress", AchText.Format("c_progress", inProgress), () => AchText.Get("tip_c_progress")));
            }
            counters.SetShown(true);
            counters.Set(AchText.Format("c_all", total, earned), more, filter,
                key =>
                {
                    filter = key;
                    Refresh();
                }, () => AchText.Get("tip_c_all"));
        }

        // THE BUTTON AND THE COUNTERS SHARE THE TOP LINE (ITS HEIGHT IS THE TALLER OF THE
        // TWO); RETURNS WHERE THE ROWS START.
        private float LayoutTop(bool inGame)
        {
            // Example: a 24-high, 120-wide button gives left = 124; if the counters fit in width -
            // 124 the line is max(24, counters) high and the list starts 4 lower, at 28; if they
            // do not fit they are laid out again from x 0 at y 28, under the button.
            float buttonH = 0f;
            float buttonW = 0f;
            if (showAllButton != null && inGame)
            {
                buttonH = showAllButton.NeededHeight(ButtonHeight);
                buttonW = showAllButton.NeededWidth(120f, width, 20f);
                HubWindowBuilder.Place(showAllButton.Rect, 0f, 0f, buttonW, buttonH);
            }

            float row = 0f;
            if (counters != null)
            {
                // THE ROW KEEPS CLEAR OF THE BUTTON WHEN THEY CAN SIT TOGETHER, AND
                // STARTS UNDER IT WHEN THEY CANNOT.
                float left = buttonW > 0f ? buttonW + Gap : 0f;
                // Lay.Mid centres the 22-high counter line against the taller of the button and
                // 22.
                row = counters.Layout(left, Lay.Mid(0f, Mathf.Max(buttonH, 22f), 22f), width - left);
                if (row > 0f && left > 0f && counters.NeededWidth() > width - left)
                {
                    row = buttonH + Gap + counters.Layout(0f, buttonH + Gap, width);
                }
                else
                {
                    row = Mathf.Max(buttonH, row);
                }
            }
            else
            {
                row = buttonH;
            }
            // With neither button nor counters shown the list starts at 0 with no gap.
            return row > 0f ? row + Gap : 0f;
        }

        /// <summary>
        /// Pins the footer to the bottom of the area and fits the list between top and the footer.
        /// Example: areaHeight 400 and a footer 18 high put the footer at 382 and end the list at
        /// 378, so with top 28 the list is 350 high, never below 0.
        /// </summary>
        private void LayoutFooter(float top, bool show)
        {
            float maxBottom = areaHeight;

            footerShown = show && footer != null;
            if (footer != null)
            {
                footer.gameObject.SetActive(footerShown);
                if (footerShown)
                {
                    footer.text = AchText.Get("steam_none");
                    float h = Lay.LineOf(footer);
                    try
                    {
                        // The footer wraps, so its height is the wrapped preferred height at this
                        // width, never less than one line; if measuring throws, one line is kept.
                        h = Mathf.Max(h, Mathf.Ceil(footer.GetPreferredValues(footer.text, width - Gap, 0f).y));
                    }
                    catch
                    {
                    }
                    maxBottom = areaHeight - h;
                    HubWindowBuilder.Place(footer.rectTransform, 2f, maxBottom, width - Gap, h);
                    maxBottom -= Gap;
                }
            }

            if (listRect != null)
            {
                HubWindowBuilder.Place(listRect, 0f, top, width, Mathf.Max(0f, maxBottom - top));
            }
        }

        /// <summary>
        /// The status column is as wide as the widest status text in its own style. Progress is
        /// measured as need/need with the largest Need among countable rows, taken as the widest
        /// number. Example: a measured 71.3 gives 74, capped at floor(40% of width), 200 for width
        /// 500.
        /// </summary>
        private float MeasureStatus()
        {
            float w = 0f;
            w = Mathf.Max(w, Measure("tiny_font-regular_text_6", AchText.Get("st_earned")));
            w = Mathf.Max(w, Measure("tiny_font-regular_text_6", AchText.Get("st_steam")));
            w = Mathf.Max(w, Measure("small_font-regular_text_3", AchText.Get("st_not")));
            int need = 1;
            foreach (AchRow r in rows)
            {
                if (r.Countable)
                {
                    need = Math.Max(need, r.Need);
                }
            }
            w = Mathf.Max(w, Measure("small_font-regular_text_1", AchText.Format("progress", need, need)));
            return Mathf.Min(Mathf.Ceil(w) + 2f, Mathf.Floor(width * 0.4f));
        }

        /// <summary>
        /// Each call makes a new label, adds it to parts so the next Render destroys it, and then
        /// hides it; if the label is not active in the hierarchy or measuring throws, 90 is
        /// returned.
        /// </summary>
        private float Measure(string style, string text)
        {
            TMP_Text t = Widgets.Label(content, "AchMeasure", style, TextAlignmentOptions.MidlineLeft);
            parts.Add(t.gameObject);
            float w = 90f;
            if (t.gameObject.activeInHierarchy)
            {
                try
                {
                    w = t.GetPreferredValues(text).x;
                }
                catch
                {
                }
            }
            t.gameObject.SetActive(false);
            return w;
        }

        /// <summary>
        /// Order of precedence: earned in this save, then earned on the Steam account, then
        /// progress for a countable visible row, else not earned.
        /// </summary>
        private static string StatusText(AchRow r, bool hidden)
        {
            if (r.InSave)
            {
                return AchText.Get("st_earned");
            }
            if (r.OnSteam == true)
            {
                return AchText.Get("st_steam"); // EARNED ON THE STEAM ACCOUNT, NOT IN THIS SAVE
            }
            // A NUMBER ON A SECRET ROW IS HALF ITS NAME
            return r.Countable && !hidden ? AchText.Format("progress", r.Progress, r.Need) : AchText.Get("st_not");
        }

        /// <summary>
        /// The style follows Earned, and the progress style is used only when some progress exists
        /// and the row is not hidden.
        /// </summary>
        private static string StatusStyle(AchRow r, bool hidden)
        {
            if (r.Earned)
            {
                return "tiny_font-regular_text_6";
            }
            return r.Countable && r.Progress > 0 && !hidden ? "small_font-regular_text_1" : "small_font-regular_text_3";
        }

        private static bool ShownInProgress(AchRow r)
        {
            return r.InProgress && !r.Hidden(showAll); // A HIDDEN ROW SHOWS NOTHING OF ITS WAY
        }

        /// <summary>
        /// Draws one row at y (background, name, status, mark, description) and returns where the
        /// next row starts. Example: width 500 and statusWidth 74 give statusX = 422 and a name
        /// width of 422 - 8 - 24 = 390, never under 40; the description gets 500 - 24 - 6 = 470.
        /// </summary>
        private float DrawRow(AchRow r, int index, float y)
        {
            // Hidden is worked out once and reused by every text choice and by the tooltip.
            RowParts p = new RowParts { Row = r, Hidden = r.Hidden(showAll), Top = y, Index = index };
            // Created before the texts and marks, so as an earlier sibling it is drawn beneath
            // them.
            p.Back = Widgets.Panel(content, "AchBack", BackColor(r.Id, index), true);
            parts.Add(p.Back.gameObject);

            p.Name = Widgets.Label(content, "AchName", "small_font_bold-sub_header_1", TextAlignmentOptions.TopLeft);
            parts.Add(p.Name.gameObject);
            p.Name.textWrappingMode = TextWrappingModes.Normal;
            p.Name.overflowMode = TextOverflowModes.Overflow;
            string nm = p.Hidden ? AchText.Get("secret_name") : r.Name;
            // The dimmed secret tag is a TextMeshPro alpha tag, added only when the secret row's
            // name is shown and not yet earned.
            if (!p.Hidden && r.Secret && !r.Earned)
            {
                nm += "  <alpha=#66>" + AchText.Get("tag_secret");
            }
            p.Name.text = nm;
            if (!r.Earned)
            {
                // Keeps the style's colour and lowers only its alpha.
                p.Name.color = new Color(p.Name.color.r, p.Name.color.g, p.Name.color.b, NameAlphaNotEarned);
            }

            p.Status = Widgets.Label(content, "AchStatus", StatusStyle(r, p.Hidden), TextAlignmentOptions.MidlineRight);
            parts.Add(p.Status.gameObject);
            p.Status.text = StatusText(r, p.Hidden);

            float markLeft = MarkColumn;
            float statusX = width - statusWidth - Gap;
            float nameW = Mathf.Max(40f, statusX - ColumnGap - markLeft);
            float topPitch = Lay.Pitch(p.Name);
            float topSlot = y + RowPad;
            float nameTop = Lay.WrapTop(p.Name, topSlot, topPitch);
            // A TWO-LINE NAME COMES DOWN WITH ITS SECOND LINE, NOT OVER IT.
            float nameH = Lay.LineOf(p.Name);
            try
            {
                // If measuring throws, the name keeps a one-line height.
                nameH = Mathf.Max(nameH, Mathf.Ceil(p.Name.GetPreferredValues(p.Name.text, nameW, 0f).y));
            }
            catch
            {
            }
            HubWindowBuilder.Place(p.Name.rectTransform, markLeft, nameTop, nameW, nameH);
            // The status sits in the slot of the name's first line, right-aligned in the measured
            // column.
            Lay.LineBox(p.Status, statusX, topSlot, statusWidth, topPitch);

            if (r.Earned)
            {
                // THE MARK IS THE STATUS COLOUR AND THE STATUS SAYS IT IN WORDS:
                // COLOUR ALONE IS NOT THE ONLY THING CARRYING THE MEANING.
                p.Mark = "E";
                // The dot takes the status text colour, so mark and status match.
                Image dot = Widgets.Panel(content, "AchMark", p.Status.color, false);
                parts.Add(dot.gameObject);
                HubWindowBuilder.Place(dot.rectTransform, Mathf.Floor((markLeft - MarkSize) / 2f), Lay.Mid(topSlot, topPitch, MarkSize), MarkSize, MarkSize);
            }
            else if (ShownInProgress(r))
            {
                // THE HOLLOW MARK IS ONLY SHOWN WITH THE NUMBER IN THE STATUS COLUMN.
                p.Mark = "P";
                Outline(Mathf.Floor((markLeft - MarkSize) / 2f), Lay.Mid(topSlot, topPitch, MarkSize), p.Status.color);
            }
            // OTHERWISE A DASH IN THE MARK COLUMN, SO COLOUR ALONE NEVER CARRIES THE MEANING.

            p.Desc = Widgets.Label(content, "AchDesc", "small_font-regular_text_3", TextAlignmentOptions.TopLeft);
            parts.Add(p.Desc.gameObject);
            p.Desc.textWrappingMode = TextWrappingModes.Normal;
            p.Desc.overflowMode = TextOverflowModes.Overflow;
            p.Desc.text = p.Hidden ? AchText.Get("secret_desc") : r.Desc;
            float descW = width - markLeft - 6f;
            float descH = Lay.LineOf(p.Desc);
            try
            {
                descH = Mathf.Max(descH, Mathf.Ceil(p.Desc.GetPreferredValues(p.Desc.text, descW, 0f).y));
            }
            catch
            {
            }
            // The description starts below the taller of the name block and the first line slot,
            // plus 1.
            float descTop = Mathf.Max(nameTop + nameH, topSlot + topPitch) + 1f;
            HubWindowBuilder.Place(p.Desc.rectTransform, markLeft, descTop, descW, descH);

            // The background spans the full row from y down to below the description.
            float rowBottom = descTop + descH + RowPad;
            HubWindowBuilder.Place(p.Back.rectTransform, 0f, y, width, rowBottom - y);

            // The lambdas below capture this local so each one keeps its own row.
            RowParts captured = p;
            p.Item = Widgets.Focusable(p.Back.rectTransform, p.Back, () => Select(captured),
                () => RowTip(captured), null);
            HoverTip.Attach(p.Back, () => RowTip(captured));
            // A Unity Button is added for mouse clicks only: no colour transition and no Unity
            // navigation, since gamepad moves go through the focusable item. The click runs inside
            // Safety.Guard.
            Button mouse = ((Component)p.Back).gameObject.AddComponent<Button>();
            p.Back.canvasRenderer.cullTransparentMesh = false; // AN ALPHA-0 PANEL IS CULLED: IT WOULD STOP RAYCASTING
            mouse.transition = Selectable.Transition.None;
            mouse.navigation = new Navigation { mode = Navigation.Mode.None };
            mouse.onClick.AddListener(() => Safety.Guard("Almanac", () => Select(captured)));

            drawn.Add(p);
            // RowGap leaves a 2-pixel space before the next row.
            return rowBottom + RowGap;
        }

        // A ONE-LINE BOX, PAINTED ON TOP OF THE LINE IT MARKS.
        private void Outline(float x, float y, Color color)
        {
            color.a *= 0.8f; // WELL UNDER THE STATUS WORDS - THIS MARKS, THAT SPEAKS
            // Top, bottom, left and right edges, each 1 pixel thick; the sides are shortened by 2
            // so they do not overlap the corners.
            var edges = new (float x, float y, float w, float h)[]
            {
                (x, y, MarkSize, 1f),
                (x, y + MarkSize - 1f, MarkSize, 1f),
                (x, y + 1f, 1f, MarkSize - 2f),
                (x + MarkSize - 1f, y + 1f, 1f, MarkSize - 2f)
            };
            foreach (var e in edges)
            {
                Image edge = Widgets.Panel(content, "AchMarkEdge", color, false);
                parts.Add(edge.gameObject);
                HubWindowBuilder.Place(edge.rectTransform, e.x, e.y, e.w, e.h);
            }
        }

        // THE FOCUSED HIGHLIGHT KEEPS PRIORITY, WHICH IS WHY MARKSELECTED() SKIPS IT.
        private static Color BackColor(string id, int index)
        {
            // The selected tint comes first, then a zebra colour on odd shown positions, else
            // fully transparent.
            return id == selectedId ? Selected : index % 2 == 1 ? Card.ZebraColor : new Color(0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// A background showing the focus shade is taken as focused. Focus is dropped first so the
        /// row can be recoloured, then given back so the focus shade ends on top.
        /// </summary>
        private void Select(RowParts p)
        {
            bool focusedOnSelf = p.Item != null && p.Back != null && p.Back.color == Widgets.FocusShade;
            if (focusedOnSelf)
            {
                p.Item.Unfocus();
            }
            selectedId = p.Row.Id;
            MarkSelected();
            if (focusedOnSelf)
            {
                p.Item.Focus();
            }
        }

        /// <summary>
        /// Recolours the drawn backgrounds without redrawing; any background showing the focus
        /// shade is left as it is.
        /// </summary>
        private void MarkSelected()
        {
            foreach (RowParts q in drawn)
            {
                if (q.Back != null && q.Back.color != Widgets.FocusShade)
                {
                    q.Back.color = BackColor(q.Row.Id, q.Index);
                }
            }
        }

        /// <summary>
        /// Always two lines, the state in this save and the state on Steam (null meaning no Steam),
        /// plus a per-save note for countable rows that are not hidden.
        /// </summary>
        private static string RowTip(RowParts p)
        {
            AchRow r = p.Row;
            List<string> lines = new List<string>
            {
                r.InSave
                    ? AchText.Get("tip_save_earned")
                    : r.Countable && !p.Hidden ? AchText.Format("tip_save_progress", r.Progress, r.Need) : AchText.Get("tip_save_not"),
                r.OnSteam == null ? AchText.Get("tip_steam_none") : r.OnSteam == true ? AchText.Get("tip_steam_earned") : AchText.Get("tip_steam_not")
            };
            if (r.Countable && !p.Hidden)
            {
                lines.Add(AchText.Get("tip_per_save"));
            }
            return string.Join("\n", lines);
        }

        // SEARCH

        public List<SearchHit> Find(string query, int max)
        {
            List<SearchHit> hits = new List<SearchHit>();
            foreach (AchRow r in Achievements.Rows())
            {
                if (r.Hidden(showAll))
                {
                    continue; // A SECRET ROW STAYS SECRET EVEN IN THE SEARCH
                }
                if (!SearchText.Matches(r.Name, query) && !SearchText.Matches(r.Desc, query))
                {
                    continue;
                }
                hits.Add(new SearchHit
                {
                    SectionId = Id,
                    Target = TargetPrefix + r.Id,
                    Label = SearchText.Short(SearchText.Plain(r.Name), 90),
                    Right = SearchText.Plain(StatusText(r, false))
                });
                if (hits.Count >= max)
                {
                    break;
                }
            }
            return hits;
        }

        /// <summary>
        /// Does nothing for another section's target, an unknown id or a row hidden under the
        /// current show-all setting.
        /// </summary>
        public void Reveal(SearchHit hit)
        {
            if (content == null || ctx == null || !hit.Target.StartsWith(TargetPrefix, StringComparison.Ordinal))
            {
                return;
            }
            string rowId = hit.Target.Substring(TargetPrefix.Length);
            AchRow row = Achievements.Rows().Find(r => r.Id == rowId);
            if (row == null || row.Hidden(showAll))
            {
                return;
            }
            if (!Passes(row))
            {
                filter = null; // CLEAR THE FILTER SO THE ROW CAN BE SHOWN
            }
            selectedId = rowId;
            Refresh();

            // The row may still be missing if drawing it failed.
            RowParts p = drawn.Find(d => d.Row.Id == rowId);
            if (p == null)
            {
                return;
            }
            RectTransform viewport = content.parent as RectTransform;
            float vh = viewport != null ? viewport.rect.height : 0f;
            // Scrolls the row to the top, clamped to the scroll range. Example: content 1000 high,
            // viewport 300 and Top 900 give 700.
            content.anchoredPosition = new Vector2(0f, Mathf.Round(Mathf.Clamp(p.Top, 0f, Mathf.Max(0f, content.sizeDelta.y - vh))));
            if (LazyInput.IsGamepadActive && p.Item != null)
            {
                ctx.Nav.SetFocusedItem(p.Item);
            }
        }

        public void Hide() { }

        /// <summary>
        /// Drops references only; the static filter, show-all flag and selection survive for the
        /// next Build.
        /// </summary>
        public void Teardown()
        {
            parts.Clear();
            drawn.Clear();
            content = null;
            listRect = null;
            footer = null;
            counters = null;
            showAllButton = null;
            ctx = null;
        }

        /// <summary>
        /// The Fold key toggles show-all only in game and after Build, and reports the key as used.
        /// </summary>
        public bool Key(GameKey key)
        {
            if (key == GameKey.Fold && ctx != null && Gates.InGame)
            {
                ToggleShowAll();
                return true;
            }
            return false;
        }

        public bool Back() { return false; }

        /// <summary>
        /// The tip's label follows the same text as the button.
        /// </summary>
        public List<LazyGameKeyTip> Tips()
        {
            return new List<LazyGameKeyTip>
            {
                new LazyGameKeyTip(GameKey.Fold, ButtonText(), true, true, false)
            };
        }

        public void Tick() { }

        /// <summary>
        /// The widgets of one drawn row plus what Reveal, the tooltip and recolouring need later.
        /// </summary>
        private sealed class RowParts
        {
            internal AchRow Row;
            internal bool Hidden;
            internal Image Back;
            internal TMP_Text Name;
            internal TMP_Text Status;
            internal TMP_Text Desc;
            internal GamepadNavigationItem Item;
            /// <summary>
            /// The row's y inside the content, which Reveal scrolls to.
            /// </summary>
            internal float Top;
            /// <summary>
            /// The shown position, which picks the zebra colour.
            /// </summary>
            internal int Index;
            /// <summary>
            /// DrawRow sets "E" for an earned row and "P" for one in progress.
            /// </summary>
            internal string Mark = "-";
        }
    }
}
