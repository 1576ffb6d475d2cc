/*
 * Draws the zombies section of the almanac: a sortable, filterable table or a block-by-block
 * overview of the player's zombies, plus a single card for one zombie or for raising one. Show,
 * Navigate, StepBack and the filter callbacks all end in Render. Render first checks that the open
 * card's target still exists. It then hands the target to the card, or lays out the list: FirstRow
 * first, then ShowTable or Overview. The chosen lay-out, the counter filter, the open card and its
 * back history are static, so they outlive Teardown and a fresh Build; ResetModel clears them.
 * Targets other than "zombie:" ones and "raise" are passed to the recipes section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Almanac.Data;
using BepInEx.Logging;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Almanac.UI
{
    /// <summary>
    /// The Zombies section: a table of the player's zombies, an overview of them,
    /// and a card for one zombie. Which of the two lay-outs is shown is remembered.
    /// </summary>
    internal sealed class ZombiesView : ISection, ISearchable, ICardHost
    {
        /// <summary>
        /// Used both as the table's own id and as the section id on every search hit this section
        /// returns.
        /// </summary>
        internal const string Id = "zombies";

        /// <summary>Targets this section recognises.</summary>
        internal const string ZombieTarget = "zombie:";

        /// <summary>
        /// The target that opens the raising panel instead of a zombie's card; it also names the
        /// last overview block in failure warnings.
        /// </summary>
        internal const string RaiseTarget = "raise";

        /// <summary>
        /// Layout spacing in UI units: Gap between rows of controls, Pad inside boxes and Inset at
        /// the right edge, followed by the row icon size, the overview row height and the height
        /// given to the first row holding the mode switch.
        /// </summary>
        private const float Gap = 4f;
        private const float Pad = 2f;
        private const float Inset = 6f;
        private const float LineIcon = 24f;
        private const float IconRow = 20f;
        private const float ButtonHeight = 26f;
        /// <summary>
        /// Most card targets kept for stepping back; Navigate drops the oldest once a thirty-first
        /// would be added.
        /// </summary>
        private const int MaxHistory = 30;

        /// <summary>0 is the table, 1 is the overview.</summary>
        private static int mode;

        /// <summary>The counter turned on; null is all of them.</summary>
        private static string filterKey;

        /// <summary>
        /// The open card's target, either RaiseTarget or ZombieTarget followed by a zombie uid;
        /// null means the list is shown. Being static, the open card survives the section being
        /// rebuilt.
        /// </summary>
        private static string cardTarget;

        /// <summary>
        /// Earlier card targets, newest last; StepBack pops from the end and PreviousTarget reads
        /// the end.
        /// </summary>
        private static readonly List<string> history = new List<string>();
        /// <summary>
        /// One shared empty map, returned for every MixesFor call.
        /// </summary>
        private static readonly Dictionary<string, List<MixRow>> noMixes = new Dictionary<string, List<MixRow>>();

        // The groups, in the order the counters show them.
        private static readonly string[] Groups =
            { "workers", "gardeners", "porters", "carriers", "factory", "squads", "store" };

        /// <summary>
        /// Set by Build and nulled by Teardown; Render does nothing while it is null.
        /// </summary>
        private PageContext ctx;
        /// <summary>
        /// The size of the section's area, read once in Build and used for every placement after
        /// that.
        /// </summary>
        private float width;
        private float height;

        /// <summary>Holds both lay-outs, kept full-size so turning one off does not resize the other.</summary>
        private RectTransform listView;
        /// <summary>Which lay-out is shown.</summary>
        private UISwitchButton modeSwitch;
        /// <summary>
        /// The filter counters on the first row, which FirstRow shows only in table mode when there
        /// is at least one zombie.
        /// </summary>
        private Counters counters;
        private RectTransform tableArea;
        private WideTable table;
        private TMP_Text noneLabel;

        /// <summary>
        /// The scroll view's outer object, shown and placed in overview mode; overview below is its
        /// content rect, which the blocks fill.
        /// </summary>
        private RectTransform overviewRect;
        private RectTransform overview;

        /// <summary>
        /// Set by RaiseBlock and reset by ClearOverview, since its object is destroyed with the
        /// other overview parts.
        /// </summary>
        private GameButton raiseButton;

        /// <summary>What the overview is made of, kept so the set is easy to throw away.</summary>
        private readonly List<GameObject> parts = new List<GameObject>();
        /// <summary>
        /// Gamepad stops in the overview in the order they were made; the zone-switch key and
        /// StepBack focus the first one.
        /// </summary>
        private readonly List<GamepadNavigationItem> overviewStops = new List<GamepadNavigationItem>();
        /// <summary>
        /// The vertical cursor while the overview is laid out: each helper places its part at y and
        /// then moves y down past what it placed.
        /// </summary>
        private float y;

        private RectTransform cardArea;
        private Card card;

        /// <summary>
        /// Gives the Find action for the zombie on the open card. Null when nothing offers one.
        /// </summary>
        internal static Func<ZombieInfo, ZombieFindAction> FindHook { get; set; }

        /// <summary>
        /// The zombie data everything here reads; Show and Navigate replace it with Zombies.Current
        /// so each draw works from fresh data.
        /// </summary>
        private ZombieIndex index = new ZombieIndex();
        /// <summary>
        /// stock starts null, so the first read of ICardHost.Stock always takes a snapshot;
        /// stockShowing records which AlmanacPage.Showing value it was taken under.
        /// </summary>
        private StockSnapshot stock;
        private int stockShowing = -1;

        public string Title() { return ZombieText.Get("sec_zombies"); }

        /// <summary>
        /// Creates both lay-outs and the card once, all filling the given area. The list view holds
        /// the mode switch, counters, empty-list label, table and overview scroll view. The card
        /// area covers the same space, and ShowList and ShowCard keep only one of the two active.
        /// Nothing is filled here; the first Show draws.
        /// </summary>
        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            width = area.sizeDelta.x;
            height = area.sizeDelta.y;

            listView = Widgets.Rect(area, "AlmanacZombiesList");
            HubWindowBuilder.Place(listView, 0f, 0f, width, height);

            // Starts on the remembered mode; picking a value stores it in the static field and
            // redraws, so the choice outlives this view.
            modeSwitch = ctx.W.Switch(listView, "ZMode",
                ModeValues(),
                mode, i => {
                    // Any index other than 1 falls back to the table.
                    mode = i == 1 ? 1 : 0;
                    Diag.Log("Almanac zombies: " + (mode == 1 ? "overview" : "table"));
                    Render();
                }, true);

            counters = new Counters(ctx, listView, "Zombies");

            // Shown only when there are no zombies, in table mode; it wraps and may overflow its
            // box rather than cut the text.
            noneLabel = Widgets.Label(listView, "ZombiesNone", "small_font-regular_text_3", TextAlignmentOptions.TopLeft);
            noneLabel.textWrappingMode = TextWrappingModes.Normal;
            noneLabel.overflowMode = TextOverflowModes.Overflow;
            noneLabel.gameObject.SetActive(false);

            tableArea = Widgets.Rect(listView, "AlmanacZombiesTableArea");
            // A first placement only; ShowTable places the area again below the first row each
            // time it draws.
            HubWindowBuilder.Place(tableArea, 0f, ButtonHeight, width, height - 22f - Gap);
            // Clicking a row opens that zombie's card as a fresh start, with keepHistory false, so
            // the back history is cleared.
            table = new WideTable(ctx, tableArea, Id, Columns(), row => Navigate(row.Target, false));
            // The table opens sorted by the status column, whose key is ZombieStatus.Rank of each
            // zombie's state.
            table.DefaultSort("status", false);

            // ScrollList returns the content rect; two parents up is the object carrying the
            // ScrollRect, which is what gets shown, hidden and placed.
            overview = HubWindowBuilder.ScrollList(listView, "AlmanacZombiesOverview", ButtonHeight, 32f);
            overviewRect = (RectTransform)overview.parent.parent;
            // Lets the scroll view follow gamepad focus as it moves through the overview's rows.
            HubWindowBuilder.FollowFocus(overviewRect.GetComponent<ScrollRect>(), ctx.Nav);
            overviewRect.gameObject.SetActive(false);

            // The card area is placed on the same rectangle as the list view; ShowList and
            // ShowCard switch between them.
            cardArea = Widgets.Rect(area, "AlmanacZombieCard");
            HubWindowBuilder.Place(cardArea, 0f, 0f, width, height);
            // The card calls back into this view through ICardHost for stock, history, pins and
            // navigation.
            card = new Card(ctx, cardArea, this);
            cardArea.gameObject.SetActive(false);
        }

        /// <summary>
        /// The two switch labels in mode order: index 0 is the table, 1 the overview. FirstRow also
        /// passes them in when measuring the switch.
        /// </summary>
        private static string[] ModeValues()
        {
            return new[] { CardText.Get("view_table"), ZombieText.Get("m_overview") };
        }

        /// <summary>The table's columns.</summary>
        private List<WideTable.Column> Columns()
        {
            // Most SortKeys read the ZombieInfo held in the row's Data, so sorting goes by numbers
            // and ranks rather than by the shown text. A row without one sorts with a null key.
            // The job column is the exception: it sorts by its shown cell, with a dash treated as
            // empty. Area and status sort by rank, not alphabetically.
            var cols = new List<WideTable.Column> {
                new WideTable.Column { Id = "name", Head = () => ZombieText.Get("c_name"),
                    SortKey = r => Z(r)?.Name },
                new WideTable.Column { Id = "job", Head = () => ZombieText.Get("c_job"),
                    Tip = () => ZombieText.Get("tip_job"), Width = 100f, Min = 60f, ShrinkOrder = 2,
                    SortKey = r => r.Cells.Length > 1 && r.Cells[1] != "-" ? r.Cells[1] : null },
                new WideTable.Column { Id = "area", Head = () => ZombieText.Get("c_area"),
                    Tip = () => ZombieText.Get("tip_area"), Width = 80f, Min = 50f, ShrinkOrder = 1,
                    SortKey = r => { var z = Z(r); return z == null ? null : (IComparable)index.AreaRank(z.AreaId); } },
                new WideTable.Column { Id = "status", Head = () => ZombieText.Get("c_status"),
                    Tip = () => ZombieText.Get("tip_status"), Width = 110f, Min = 90f, ShrinkOrder = 9,
                    SortKey = r => { var z = Z(r); return z == null ? null : (IComparable)ZombieStatus.Rank(z.Status.State); } },
                new WideTable.Column { Id = "tool", Head = () => ZombieText.Get("c_tool"),
                    Tip = () => ZombieText.Get("tip_tool"), Width = 70f, Min = 40f, ShrinkOrder = 3,
                    SortKey = r => { var z = Z(r); return z == null ? null : ToolName(z); } },
                new WideTable.Column { Id = "skulls",
                    Head = () => ZombieRead.Icon("rskull"), Tip = () => Names.L("tt_zombie_3") ?? "",
                    Width = 44f, Min = 36f, Right = true, ShrinkOrder = 7,
                    // The colours together, so a column that floats up reads as "most skulls", not red first.
                    SortKey = r => { var z = Z(r); return z == null ? null : (IComparable)(z.Red * 1000 + z.White); } },
            };

            // One narrow column per talent, in the order Zombies.Talents gives. Row adds cells in
            // the same order, so cells and heads line up.
            foreach (var t in Zombies.Talents())
            {
                var talent = t; // the closures below are read later, so the loop variable must not be shared
                cols.Add(new WideTable.Column { Id = talent,
                    Head = () => ZombieRead.Icon(talent),
                    Tip = () => Names.L("tt_zombie_mastery_levels") ?? "",
                    Width = ButtonHeight, Min = 22f, Right = true, ShrinkOrder = 8, HideIfBlank = true,
                    SortKey = r => { var z = Z(r); return z == null ? null : (IComparable)(z.Mastery.TryGetValue(talent, out int v) ? v : 0); } });
            }

            // The perk slots a zombie has taken against how many it has.
            cols.Add(new WideTable.Column { Id = "perks", Head = () => Names.L("ui_zombie_wndw_perks") ?? ZombieText.Get("c_perks"),
                Tip = () => ZombieText.Get("tip_perks"),
                Width = 44f, Min = 34f, Right = true, ShrinkOrder = 5,
                SortKey = r => { var z = Z(r); return z == null ? null : (IComparable)(z.PerksUsed * 1000 + z.PerkSlots); } });

            // The tech points a zombie carries, by colour.
            cols.Add(new WideTable.Column { Id = "points",
                Head = () => ZombieRead.Icon("tech_red") + ZombieRead.Icon("tech_green") + ZombieRead.Icon("tech_blue"),
                Tip = () => Names.L("tt_zombie_2") ?? "",
                Width = 60f, Min = 40f, Right = true, ShrinkOrder = 10, FitContent = true,
                SortKey = r => { var z = Z(r); return z == null ? null : (IComparable)(z.TechRed + z.TechGreen + z.TechBlue); } });

            return cols;
        }

        /// <summary>
        /// Returns null when a row carries no ZombieInfo, which every SortKey turns into a null
        /// key.
        /// </summary>
        private static ZombieInfo Z(WideTable.TableRow r)
        {
            return r.Data as ZombieInfo;
        }

        /// <summary>
        /// Counts are written with the current culture, as everywhere in this view.
        /// </summary>
        private static string N(int n)
        {
            return n.ToString(CultureInfo.CurrentCulture);
        }

        private static string ToolName(ZombieInfo z)
        {
            // The hand item wins; a thief's weapon is shown only when its hand is empty. An empty
            // item counts as none. The name falls back to the item id when there is no display
            // name.
            Item it = z.Hand is { IsEmpty: false }
                ? z.Hand
                : z.Type == ZombieType.SurvThief && z.Weapon is { IsEmpty: false }
                    ? z.Weapon
                    : null;
            return it == null ? null : Names.ItemName(it.id) ?? it.id;
        }

        /// <summary>
        /// Joins each non-zero tech colour as icon plus number, red, green then blue. For example 2
        /// red and 1 blue give the red icon with 2, a space, then the blue icon with 1. All three
        /// at zero give a dash.
        /// </summary>
        private static string PointsText(ZombieInfo z)
        {
            var v = new List<string>();
            foreach (var r in new[] { ("tech_red", z.TechRed), ("tech_green", z.TechGreen), ("tech_blue", z.TechBlue) })
            {
                if (r.Item2 != 0)
                {
                    v.Add(ZombieRead.Icon(r.Item1) + N(r.Item2));
                }
            }
            return v.Count > 0 ? string.Join(" ", v) : "-";
        }

        /// <summary>
        /// Builds one table row whose cells follow the Columns order: name, job, area, status,
        /// tool, skulls as red/white, one per talent, perks as used/slots, then points. A missing
        /// area or tool shows a dash. The Target is what a click opens and what the table's
        /// selection holds.
        /// </summary>
        private WideTable.TableRow Row(ZombieInfo z)
        {
            // Status is worked out first because the job cell is compared against it.
            string status = StatusCell(z);
            string job = JobCell(z, status);
            var cells = new List<string>
            {
                z.Name,
                job,
                z.AreaName ?? "-",
                status,
                ToolName(z) ?? "-",
                N(z.Red) + "/" + N(z.White),
            };
            foreach (var t in Zombies.Talents())
            {
                cells.Add(N(z.Mastery.TryGetValue(t, out int v) ? v : 0));
            }
            cells.Add(N(z.PerksUsed) + "/" + N(z.PerkSlots));
            cells.Add(PointsText(z));
            return new WideTable.TableRow
            {
                Target = ZombieTarget + z.UidText,
                Icon = ZombieIcon(z),
                Data = z,
                Cells = cells.ToArray(),
                Tip = () => ZombieText.Format("tip_row", ZombieText.Get("c_job"), z.Job,
                                  ZombieText.Get("c_status"), z.Status.Text),
            };
        }

        /// <summary>
        /// The short form of the state; JobCell compares the job against this same text.
        /// </summary>
        private static string StatusCell(ZombieInfo z)
        {
            return ZombieStatus.Short(z.Status.State);
        }

        /// <summary>
        /// The job cell. A zombie off the map shows the table it is held at, if any, and a job
        /// that only repeats the status is left as a dash.
        /// </summary>
        private static string JobCell(ZombieInfo z, string status)
        {
            // For a zombie off the map the model's job is replaced: it becomes the holding table's
            // name when the zombie is on one, and a dash otherwise.
            string job = z.Job;
            if (!z.OnScene)
            {
                job = z.Holder == Holder.OnTable ? TableName(z) : null;
                job ??= "-";
            }
            // A job equal to the status, either directly or after SearchText.Plain on both,
            // becomes a dash, so the same words are not shown twice in one row.
            return job == status || SearchText.Plain(job) == SearchText.Plain(status) ? "-" : job;
        }

        /// <summary>Names the table a zombie is held at.</summary>
        private static string TableName(ZombieInfo z)
        {
            // Two places have their own unlock names; any other holder is named as a station. No
            // holder id gives null, which JobCell turns into a dash.
            return z.HolderObjectId switch
            {
                null => null,
                "zmb_choir_place" => Names.L("zmb_choir_unlock_s"),
                "zmb_organ_place" => Names.L("zmb_organ_unlock_s"),
                _ => Names.StationName(z.HolderObjectId)
            };
        }

        /// <summary>The zombie head icon, or a stand-in when the sprite is missing.</summary>
        internal static Sprite ZombieIcon(ZombieInfo z = null)
        {
            return Names.Sprite("i_zombie_head_1") ?? Names.StandIn();
        }

        public void Show()
        {
            // Each time the section is shown, the zombie data is re-read before drawing.
            index = Zombies.Current;
            Render();
        }

        private void Render()
        {
            // After Teardown there is nothing to draw into.
            if (ctx == null)
            {
                return;
            }
            if (cardTarget != null && !Exists(cardTarget))
            {
                // The card's target is gone; back to the list.
                cardTarget = null;
                history.Clear();
            }
            // A failing draw is logged, and ctx.Reinit still runs afterwards.
            try
            {
                if (cardTarget != null)
                {
                    ShowCard(cardTarget);
                }
                else
                {
                    ShowList();
                }
            }
            catch (Exception ex)
            {
                Kit.Log.LogError("Drawing the Zombies section failed: " + ex);
            }
            // Runs after every draw, whether of the card or of the list.
            ctx.Reinit();
        }

        /// <summary>
        /// A zombie target exists while its uid is found in the current index. The raise target
        /// exists only while Raising.Gate allows raising. Any other target does not exist.
        /// </summary>
        private bool Exists(string target)
        {
            if (target == RaiseTarget)
            {
                return Raising.Gate();
            }
            return target.StartsWith(ZombieTarget, StringComparison.Ordinal) && ZombieOf(target) != null;
        }

        private ZombieInfo ZombieOf(string target)
        {
            if (target == null || !target.StartsWith(ZombieTarget, StringComparison.Ordinal))
            {
                return null;
            }
            // The uid is parsed as a Guid for the ByUid lookup. If parsing or the lookup fails,
            // the text is compared against each zombie's UidText instead.
            string uid = target.Substring(ZombieTarget.Length);
            return Guid.TryParse(uid, out var g) && index.ByUid.TryGetValue(g, out var z) ? z
                : index.All.Find(x => x.UidText == uid);
        }

        /// <summary>Shows the list in whichever lay-out was chosen, and hides the card.</summary>
        private void ShowList()
        {
            // Does nothing until Build has made every part.
            if (listView == null || cardArea == null || table == null || tableArea == null || overviewRect == null)
            {
                return;
            }
            cardArea.gameObject.SetActive(false);
            listView.gameObject.SetActive(true);

            // Brings the switch in line with the static mode, which SetFilter can change without
            // touching the switch.
            modeSwitch?.UpdateField(mode);

            // FirstRow lays out the switch and counters and returns their height, so whatever
            // follows starts below them.
            float top = FirstRow();
            if (mode == 1)
            {
                // In overview mode the table and empty label are hidden and the scroll view fills
                // the height left. The overview is rebuilt on every draw.
                table.SetShown(false);
                noneLabel?.gameObject.SetActive(false);
                overviewRect.gameObject.SetActive(true);
                HubWindowBuilder.Place(overviewRect, 0f, top, width, Mathf.Max(0f, height - top));
                Overview();
            }
            else
            {
                overviewRect.gameObject.SetActive(false);
                // Leaving the overview destroys its parts rather than keeping them hidden.
                ClearOverview();
                ShowTable(top);
            }
        }

        /// <summary>
        /// The mode switch at the left end of the first row and the counters beside it.
        /// Returns the height used.
        /// </summary>
        private float FirstRow()
        {
            // The switch first gets at most 150 wide. When it reports a needed width, it is
            // resized to that, kept between 120 and 45% of the page, rounded down. For example, on
            // an 800-wide page a switch needing 140 gets 140, and one needing 500 gets 360.
            float switchWidth = 0f;
            if (modeSwitch != null)
            {
                var r = (RectTransform)modeSwitch.transform;
                switchWidth = Mathf.Min(150f, width);
                HubWindowBuilder.Place(r, 0f, 0f, switchWidth, 22f);
                Widgets.StretchSwitch(modeSwitch, switchWidth);
                float needed = Widgets.SwitchNeededWidth(modeSwitch, ModeValues());
                if (needed > 0f)
                {
                    switchWidth = Mathf.Clamp(needed, 120f, Mathf.Floor(width * 0.45f));
                    HubWindowBuilder.Place(r, 0f, 0f, switchWidth, 22f);
                    Widgets.StretchSwitch(modeSwitch, switchWidth);
                }
            }
            // The first row takes a button's height when the switch exists, and none otherwise.
            float rowHeight = modeSwitch != null ? ButtonHeight : 0f;

            if (counters == null)
            {
                return rowHeight;
            }
            // Counters are hidden in the overview and when there are no zombies, and then add no
            // height.
            if (mode == 1 || index.All.Count == 0)
            {
                counters.SetShown(false);
                return rowHeight;
            }
            SetCounters();
            counters.SetShown(true);
            // Counters start Gap right of the switch and take the rest of the width.
            float left = switchWidth > 0f ? switchWidth + Gap : 0f;
            counters.Layout(left, 0f, width - left);
            // Counters that do not fit beside the switch go on a row of their own below it.
            if (left > 0f && counters.NeededWidth() > width - left)
            {
                // Layout here returns the height the counters took, which is added to the row's
                // height together with a Gap below.
                float under = counters.Layout(0f, rowHeight, width);
                rowHeight += under + Gap;
            }
            return rowHeight;
        }

        /// <summary>The group a zombie is in.</summary>
        private static string GroupOf(ZombieInfo z)
        {
            // Fighting is checked first, so a zombie in a fight counts with the squads even when
            // it is off the map; any other zombie off the map is in store. Types not listed belong
            // to no group and are left out of every group counter.
            if (z.Holder == Holder.InFight)
            {
                return "squads";
            }
            if (!z.OnScene)
            {
                return "store";
            }
            switch (z.Type)
            {
                case ZombieType.Worker:
                case ZombieType.Technician: return "workers";
                case ZombieType.Gardener: return "gardeners";
                case ZombieType.Porter: return "porters";
                case ZombieType.Logistics: return "carriers";
                case ZombieType.Chef:
                case ZombieType.Chemist: return "factory";
                case ZombieType.SurvThief: return "squads";
                default: return null;
            }
        }

        /// <summary>
        /// Text keys for the group counters; any other name, store included, uses the store key.
        /// </summary>
        private static string GroupKey(string group)
        {
            switch (group)
            {
                case "workers": return "g_workers";
                case "gardeners": return "g_gardeners";
                case "porters": return "g_porters";
                case "carriers": return "g_carriers";
                case "factory": return "g_factory";
                case "squads": return "g_squads";
                default: return "g_store";
            }
        }

        /// <summary>
        /// Whether a zombie passes a filter key. Filters go by the model, not by the row's text.
        /// </summary>
        private static bool Passes(ZombieInfo z, string key)
        {
            // Keys are the forms CounterValues builds: null passes all, then attention, canlearn,
            // "s:" with a state name, "area:" with an area id and "g:" with a group name. For
            // example, "g:squads" keeps the zombies for which GroupOf gives squads. An
            // unrecognised key lets everything through.
            if (key == null)
            {
                return true;
            }
            if (key == "attention")
            {
                return z.Status.Attention;
            }
            if (key == "canlearn")
            {
                return z.CanLearn > 0;
            }
            if (key.StartsWith("s:", StringComparison.Ordinal))
            {
                // The state is matched by its enum name, as CounterValues and AttentionStates
                // write it.
                return z.Status.State.ToString() == key.Substring(2);
            }
            if (key.StartsWith("area:", StringComparison.Ordinal))
            {
                return z.AreaId == key.Substring(5);
            }
            return key.StartsWith("g:", StringComparison.Ordinal)
                ? GroupOf(z) == key.Substring(2)
                : true;
        }

        /// <summary>
        /// Lists each attention state that at least one zombie is in, in enum order. Each entry
        /// carries the count and the icon of the first such zombie that has one, or null if none
        /// does. Both the counters and the overview use this list.
        /// </summary>
        private List<(ZState, int, string)> AttentionStates()
        {
            var states = new List<(ZState, int, string)>();
            foreach (ZState st in Enum.GetValues(typeof(ZState)))
            {
                if (!ZombieStatus.IsAttention(st))
                {
                    continue;
                }
                var of = index.All.FindAll(z => z.Status.State == st);
                if (of.Count > 0)
                {
                    states.Add((st, of.Count, of.Find(z => z.Status.Icon != null)?.Status.Icon));
                }
            }
            return states;
        }

        /// <summary>
        /// Counters in display order: overall attention, one per attention state, can-learn, one
        /// per area in the index's area order, then one per group in Groups order. Any entry whose
        /// count is zero is left out.
        /// </summary>
        private List<(string Key, string Text, Func<string> Tip)> CounterValues()
        {
            var values = new List<(string, string, Func<string>)>();
            int attention = index.All.Count(z => z.Status.Attention);
            // Per-state counters appear only when something needs attention.
            if (attention > 0)
            {
                values.Add(("attention", ZombieText.Format("attention_n", attention),
                    () => ZombieText.Get("tip_counts")));
                // One counter per state that needs attention.
                foreach (var (st, n, icon) in AttentionStates())
                {
                    var key = "s:" + st.ToString();
                    values.Add((key, CardText.Format("count_title", ZombieStatus.Text(st), n), null));
                }
            }
            // The pattern names the count so the test and the label share one value.
            if (index.All.Count(z => z.CanLearn > 0) is int learn && learn > 0)
            {
                values.Add(("canlearn", ZombieText.Format("canlearn_n", learn), null));
            }
            foreach (var area in index.AreaOrder)
            {
                int n = index.All.Count(z => z.AreaId == area);
                if (n > 0)
                {
                    values.Add(("area:" + area, CardText.Format("count_title", Names.AreaName(area) ?? area, n), null));
                }
            }
            foreach (var g in Groups)
            {
                int n = index.All.Count(z => GroupOf(z) == g);
                if (n > 0)
                {
                    values.Add(("g:" + g, ZombieText.Format(GroupKey(g), n), null));
                }
            }
            return values;
        }

        /// <summary>
        /// The counters. Picking one filters the table to it; a filter that no longer has a
        /// counter is dropped.
        /// </summary>
        private void SetCounters()
        {
            if (counters == null)
            {
                return;
            }
            var values = CounterValues();
            // If the chosen filter no longer has a counter, for example because its area has no
            // zombies left, the filter is cleared. This keeps the table from staying filtered by a
            // key that is no longer shown.
            if (filterKey != null && !values.Exists(v => v.Key == filterKey))
            {
                filterKey = null;
            }
            // Picking a counter stores its key in the static filter and redraws; ShowTable then
            // keeps only the rows that pass it.
            counters.Set(ZombieText.Format("all_n", index.All.Count), values, filterKey,
                k => { filterKey = k; Render(); });
        }

        /// <summary>Filters from the overview: turns the table on and lets it show what was asked.</summary>
        private void SetFilter(string key)
        {
            // Forces table mode so the filter's result is visible; ShowList then moves the switch
            // to match.
            filterKey = key;
            mode = 0;
            Diag.Log("Almanac zombies: filter " + key + " from the overview.");
            Render();
            // On a gamepad, focus moves to the table's first row.
            if (LazyInput.IsGamepadActive)
            {
                // Runs after Render, so the table's rows already exist to take focus.
                var first = table?.FirstRowItem();
                if (first != null)
                {
                    ctx?.Nav.SetFocusedItem(first);
                }
            }
        }

        /// <summary>The table, below whatever sits at the top of the page.</summary>
        private void ShowTable(float top)
        {
            if (table == null || tableArea == null)
            {
                return;
            }
            // With no zombies the table is hidden and the none label is shown under the first row
            // instead.
            if (index.All.Count == 0)
            {
                table.SetShown(false);
                if (noneLabel != null)
                {
                    noneLabel.gameObject.SetActive(true);
                    var none = ZombieText.Get("none");
                    noneLabel.text = none;
                    // The box starts two lines high. If measuring the wrapped text works, it
                    // becomes the measured height, but never less than one line. A measuring error
                    // keeps the two-line height.
                    float box = Lay.LineOf(noneLabel) * 2f;
                    try
                    {
                        box = Mathf.Max(Lay.LineOf(noneLabel), Mathf.Ceil(noneLabel.GetPreferredValues(none, width, 0f).y));
                    }
                    catch
                    {
                    }
                    HubWindowBuilder.Place(noneLabel.rectTransform, 0f, Lay.WrapTop(noneLabel, top, Lay.Pitch(noneLabel)), width, box + 4f);
                }
                return;
            }

            noneLabel?.gameObject.SetActive(false);
            table.SetShown(true);
            // The table takes the page below the first row, never with a negative height.
            HubWindowBuilder.Place(tableArea, 0f, top, width, Mathf.Max(0f, height - top));
            var rows = new List<WideTable.TableRow>();
            // Rows are rebuilt from the model on every draw, keeping only zombies that pass the
            // current filter, in index order.
            foreach (var z in index.All)
            {
                if (Passes(z, filterKey))
                {
                    rows.Add(Row(z));
                }
            }
            table.SetRows(rows);
        }

        /// <summary>Keeps a part of the overview, so it can be thrown away when the page changes.</summary>
        private T Keep<T>(T c) where T : Component
        {
            // Records the object so ClearOverview can destroy it, and returns the same component
            // so creation calls can be wrapped in place.
            parts.Add(c.gameObject);
            return c;
        }

        private void ClearOverview()
        {
            // Destroy takes effect later in the frame, so each part is also deactivated to drop
            // out of view at once.
            foreach (var g in parts)
            {
                if (g != null)
                {
                    g.SetActive(false);
                    UnityEngine.Object.Destroy(g);
                }
            }
            parts.Clear();
            // The gamepad stops belong to the destroyed rows, so they are cleared too.
            overviewStops.Clear();
            raiseButton = null;
        }

        /// <summary>The overview: a few answers, and a way to raise more zombies while it is there.</summary>
        private void Overview()
        {
            // Blocks are laid out top to bottom by moving y. Each block runs in its own try, so
            // one that throws is left out with a one-time warning and the rest still draw.
            if (overview == null)
            {
                return;
            }
            ClearOverview();
            y = 0f;

            // With no zombies a none line comes first; later blocks check the count themselves,
            // and some still draw.
            if (index.All.Count == 0)
            {
                Line(ZombieText.Get("none"), "small_font-regular_text_3");
                y += Inset;
            }

            // blocks and names are paired by position, so a new block needs its name added at the
            // same place.
            Action[] blocks =
            {
                LimitBlock, AttentionBlock, BestBlock, EmptyBlock, SquadBlock, RaiseBlock,
            };
            string[] names =
            {
                "limit", "attention", "best", "empty", "squads", RaiseTarget,
            };
            for (int i = 0; i < blocks.Length; i++)
            {
                try
                {
                    blocks[i]();
                }
                catch (Exception ex)
                {
                    Kit.WarnOnce("Almanac.zombies.overview." + names[i], "The Zombies overview's " + names[i] + " block failed; it is left out: " + ex.Message);
                }
            }
            // The content is sized to the final cursor plus a small margin and scrolled back to
            // the top on each rebuild.
            overview.sizeDelta = new Vector2(0f, y + 4f);
            overview.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// A block heading: Pad above, one line's pitch, Pad below. Long titles are cut with an
        /// ellipsis.
        /// </summary>
        private void Title(string text)
        {
            y += Pad;
            var t = Keep(Widgets.Label(overview, "ZTitle", "small_font_bold-sub_header_1", TextAlignmentOptions.MidlineLeft));
            t.text = text;
            t.overflowMode = TextOverflowModes.Ellipsis;
            Widgets.ClickThrough(t);
            float p = Lay.Pitch(t);
            Lay.LineBox(t, Pad, y, width - 2f * Pad, p);
            y += p + Pad;
        }

        /// <summary>The panel a group of rows sits in. EndBox sizes it once they exist.</summary>
        private (Image Box, float Top) BeginBox()
        {
            // The panel is created before the rows, so as an earlier sibling it draws behind them.
            // Its height is not known yet, so only its top is remembered.
            var box = Keep(Widgets.Panel(overview, "ZBox", Card.BoxColor, false));
            float top = y;
            y += Pad;
            return (box, top);
        }

        private void EndBox((Image Box, float Top) b)
        {
            y += Pad;
            // Sizes the panel from its remembered top to the cursor after a closing Pad, then
            // leaves 8 units before the next block.
            HubWindowBuilder.Place(b.Box.rectTransform, 2f, b.Top, width - 2f * Pad, y - b.Top);
            y += 8f;
        }

        private TMP_Text Line(string text, string style, float indent = 0f)
        {
            // Wrapped text indented 8 plus indent, with Pad and Inset left free at the right.
            var t = Keep(Widgets.Label(overview, "ZLine", style, TextAlignmentOptions.TopLeft));
            t.text = text;
            Widgets.ClickThrough(t);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            float indented = width - (8f + indent) - Pad - Inset;
            float pitch = Lay.Pitch(t);
            float box = Lay.LineOf(t);
            // The height is measured only while the label is active in the hierarchy and falls
            // back to one line. A measuring error also keeps that one line.
            try
            {
                if (t.gameObject.activeInHierarchy)
                {
                    box = Mathf.Max(box, Mathf.Ceil(t.GetPreferredValues(text, indented, 0f).y));
                }
            }
            catch
            {
            }
            float fit = Lay.WrapTop(t, y, pitch);
            HubWindowBuilder.Place(t.rectTransform, 8f + indent, fit, indented, box);
            // Moves the cursor past the box plus the gap between pitch and line height, less any
            // shift WrapTop made. For example, with fit equal to y, a pitch of 20, a line of 18
            // and a 36-high box, y advances by 38.
            y = fit + box + (pitch - Lay.LineOf(t) - (fit - y));
            return t;
        }

        /// <summary>One line in a box, with an optional value at its right end.</summary>
        private void OvRow(int rowIndex, Sprite icon, string label, string right, string style,
                           Action onPick, Func<string> tip, float indent = 0f)
        {
            // A row is focusable only when it can be picked or has a tip; other rows are just
            // panel and text.
            float top = y;
            bool focusable = onPick != null || tip != null;
            // Odd rows get the zebra colour, even rows a fully transparent panel.
            var row = Keep(Widgets.Panel(overview, "ZRow",
                rowIndex % 2 == 1 ? Card.ZebraColor : new Color(1f, 1f, 1f, 0f), focusable));
            var t = Keep(Widgets.Label(overview, "ZRowName", style, TextAlignmentOptions.MidlineLeft));
            t.text = label;
            Widgets.ClickThrough(t);
            t.overflowMode = TextOverflowModes.Ellipsis;
            float pitch = Lay.Pitch(t);
            // This local height is the row's own, at least IconRow tall; inside this method it
            // hides the page height field.
            float height = Mathf.Max(IconRow, pitch);
            float textIndent = 8f + indent;
            float pad = textIndent;

            if (icon != null)
            {
                var ic = Keep(Widgets.Icon(overview, "ZRowIcon", icon, LineIcon));
                Widgets.Outline(ic, Widgets.GameOutline);
                Widgets.ClickThrough(ic);
                HubWindowBuilder.Place(ic.rectTransform, textIndent - 4f, Lay.Mid(top, height, LineIcon), LineIcon, LineIcon);
                // With an icon the label starts 22 further right.
                pad = textIndent + 22f;
            }

            float rightWidth = 0f;
            if (!string.IsNullOrEmpty(right))
            {
                var rv = Keep(Widgets.Label(overview, "ZRowValue", style, TextAlignmentOptions.MidlineRight));
                rv.text = right;
                Widgets.ClickThrough(rv);
                rv.overflowMode = TextOverflowModes.Ellipsis;
                // The value takes at most a share of the width, and less when its text is shorter.
                rightWidth = Mathf.Floor(width * 0.45f);
                try
                {
                    if (rv.gameObject.activeInHierarchy)
                    {
                        // For example, on an 800-wide page a value measuring 50 wide gets 52,
                        // while a very long one is held to 360.
                        rightWidth = Mathf.Min(rightWidth, Mathf.Ceil(rv.GetPreferredValues(right).x) + Pad);
                    }
                }
                catch
                {
                }
                Lay.LineBox(rv, width - Pad - Inset - rightWidth, Lay.Mid(top, height, pitch), rightWidth, pitch);
            }
            // The label fills what is left between its start and the value, with 8 units between
            // them, but is never narrower than IconRow.
            Lay.LineBox(t, pad, Lay.Mid(top, height, pitch), Mathf.Max(IconRow, width - pad - Pad - Inset - (rightWidth > 0f ? rightWidth + 8f : 0f)), pitch);
            // Rows are packed with half a Pad between them.
            y = top + height + Pad / 2f;
            HubWindowBuilder.Place(row.rectTransform, 2f, top, width - 2f * Pad, y - top);

            if (focusable)
            {
                // A tip-only row still gets a do-nothing pick so it can serve as a gamepad stop.
                var pick = onPick ?? (() => { });
                if (onPick != null)
                {
                    var b = row.gameObject.AddComponent<Button>();
                    Widgets.RowTarget(row);
                    b.transition = Selectable.Transition.None;
                    // The Button's own navigation is turned off. Gamepad movement goes through the
                    // item Widgets.Focusable returns, which is recorded as an overview stop.
                    b.navigation = new Navigation { mode = Navigation.Mode.None };
                    b.onClick.AddListener(() => Safety.Guard("Almanac", pick));
                }
                if (tip != null)
                {
                    HoverTip.Attach(row, tip);
                }
                overviewStops.Add(Widgets.Focusable(row.rectTransform, row, pick, tip));
            }
        }

        private static string LimitText(float? v)
        {
            // Shows at most one decimal in the player's culture: 12.5 stays 12.5 and 12.0 shows as
            // 12; null shows ?.
            return v == null ? "?" : v.Value.ToString("0.#", CultureInfo.CurrentCulture);
        }

        /// <summary>How many may stay, and what the campaign allows about it.</summary>
        private void LimitBlock()
        {
            // Draws nothing when ZombieLimit reports that the limit does not apply.
            var lim = ZombieLimit.Read(index);
            if (!lim.Gate)
            {
                return;
            }
            Title(ZombieText.Get("l_title"));
            var b = BeginBox();
            int row = 0;
            // The count line switches to the not-enough style when over the limit; an unknown
            // count or limit shows ?.
            string count = ZombieRead.Icon("panic") + " "
                         + ZombieText.Format("l_count", lim.Count == null ? "?" : N((int)lim.Count), LimitText(lim.Limit));
            OvRow(row++, null, count, null, lim.Over ? "small_font-regular_text_not_enough" : "small_font-regular_text_1", null, null);
            if (lim.Campaign)
            {
                OvRow(row++, null, ZombieText.Format("l_campaign", N(lim.WeeksLeft), N(lim.Bonus), ZombieRead.Icon("day_wrath")),
                    null, "small_font-regular_text_1", null, null);
                // The line without the campaign appears only when the campaign changes the limit.
                if (lim.Bonus != 0)
                {
                    OvRow(row++, null, ZombieText.Format("l_without", LimitText(lim.WithoutCampaign)), null,
                        "small_font-regular_text_3", null, null);
                }
            }
            else
            {
                OvRow(row++, null, ZombieText.Get("l_nocampaign"), null, "small_font-regular_text_3", null, null);
            }
            if (lim.Debuff)
            {
                // Falls back to the raw key when the text is missing.
                OvRow(row++, null, Names.L("debuff_excessive_zombie") ?? "debuff_excessive_zombie", null,
                    "small_font-regular_text_not_enough", null, null);
                var d = Names.L("debuff_excessive_zombie_d");
                if (d != null)
                {
                    Line(d, "small_font-regular_text_3");
                }
            }
            // A census line, with a tip explaining it, appears only when the census disagrees with
            // the count.
            if (lim.CensusDiffers)
            {
                OvRow(row++, null, ZombieText.Format("l_census", N(lim.Census)), null, "small_font-regular_text_3",
                    null, () => ZombieText.Get("l_census_tip"));
            }
            Line(ZombieText.Get("l_checked"), "small_font-regular_text_3");
            EndBox(b);
        }

        /// <summary>
        /// Everything that needs looking at, as one line per state, each opening the table
        /// filtered to just those rows.
        /// </summary>
        private void AttentionBlock()
        {
            // Skipped entirely when there are no zombies.
            if (index.All.Count == 0)
            {
                return;
            }
            var states = AttentionStates();
            // The title's number is the sum of the per-state counts; the can-learn row is not
            // included in it.
            int n = states.Sum(s => s.Item2);
            int learn = index.All.Count(z => z.CanLearn > 0);
            Title(CardText.Format("count_title", ZombieText.Get("o_attention"), n));
            var b = BeginBox();
            int row = 0;
            foreach (var (st, count, icon) in states)
            {
                // Each row filters the table to its state, using the same key form as the
                // counters.
                var key = "s:" + st.ToString();
                OvRow(row++, Names.Sprite(icon), ZombieStatus.Text(st), N(count), "small_font-regular_text_1",
                    () => SetFilter(key), () => ZombieText.Get("tip_attention_row"));
            }
            if (learn > 0)
            {
                OvRow(row++, null, ZombieText.Get("o_canlearn"), N(learn), "small_font-regular_text_1",
                    () => SetFilter("canlearn"), () => ZombieText.Get("tip_attention_row"));
            }
            // With no attention state and nobody able to learn, the box holds a single none line.
            if (row == 0)
            {
                Line(ZombieText.Get("o_attention_none"), "small_font-regular_text_3");
            }
            EndBox(b);
        }

        /// <summary>Who is best at each talent.</summary>
        private void BestBlock()
        {
            if (index.All.Count == 0)
            {
                return;
            }
            Title(ZombieText.Get("o_best"));
            var b = BeginBox();
            int row = 0;
            foreach (var talent in Zombies.Talents())
            {
                // A talent nobody has above zero gets no row.
                int best = 0;
                foreach (var z in index.All)
                {
                    best = Math.Max(best, z.Mastery.TryGetValue(talent, out int v) ? v : 0);
                }
                if (best <= 0)
                {
                    continue;
                }
                // Ties are sorted by name. The row names the first zombie and how many others
                // share the level, opens the first one's card, and its tip lists every name.
                var of = index.All.FindAll(z => z.Mastery.TryGetValue(talent, out int v) && v == best);
                of.Sort((a, c) => string.Compare(a.Name, c.Name, StringComparison.CurrentCulture));
                // For example, with three zombies tied the label is the first name followed by a
                // count of 2 more.
                string who = of.Count == 1 ? of[0].Name : ZombieText.Format("o_more", of[0].Name, N(of.Count - 1));
                var target = ZombieTarget + of[0].UidText;
                var tipText = of.Count == 1 ? ZombieText.Get("tip_open_zombie")
                    : string.Join(", ", of.Select(z => z.Name)) + "\n" + ZombieText.Get("tip_open_zombie");
                OvRow(row++, null, ZombieRead.Icon(talent) + " " + who, N(best), "small_font-regular_text_1",
                    () => Navigate(target, false), () => tipText);
            }
            if (row == 0)
            {
                Line(ZombieText.Get("o_best_none"), "small_font-regular_text_3");
            }
            EndBox(b);
        }

        /// <summary>Stations with no zombie at work, sorted by area and then by name.</summary>
        private void EmptyBlock()
        {
            // Only stations that Squads.Stations resolved to an instance count. With none, the
            // whole block, title included, is left out.
            var got = Squads.Stations(index).FindAll(c => c.Skipped == null && c.Instance != null);
            if (got.Count == 0)
            {
                return;
            }
            var empty = got.FindAll(c => c.Instance.Empty);
            // Sorted by the area's rank in the index, then by area name, then by station name, in
            // the current culture.
            empty.Sort((a, c) =>
            {
                int rank = index.AreaRank(a.Instance.AreaId).CompareTo(index.AreaRank(c.Instance.AreaId));
                if (rank != 0)
                {
                    return rank;
                }
                int area = string.Compare(Names.AreaName(a.Instance.AreaId) ?? "", Names.AreaName(c.Instance.AreaId) ?? "",
                    StringComparison.CurrentCulture);
                return area != 0 ? area : string.Compare(a.Name, c.Name, StringComparison.CurrentCulture);
            });
            // The title shows the count even when it is zero, followed by the none line below.
            Title(CardText.Format("count_title", ZombieText.Get("o_empty"), empty.Count));
            var b = BeginBox();
            int row = 0;
            foreach (var c in empty)
            {
                // A row opens the station's blueprint only where a known one exists.
                var entry = BlueprintEntry(c.StationId);
                // With no known blueprint the row has neither pick nor tip, so it is not
                // focusable.
                Action open = entry != null ? () => OpenInRecipes(entry, false) : (Action)null;
                OvRow(row++, Names.StationIcon(c.StationId), c.Name ?? c.StationId, Names.AreaName(c.Instance.AreaId),
                    "small_font-regular_text_1", open, open != null ? (Func<string>)(() => ZombieText.Get("tip_open_station")) : null);
            }
            if (row == 0)
            {
                Line(ZombieText.Get("o_empty_none"), "small_font-regular_text_3");
            }
            EndBox(b);
        }

        /// <summary>The lookup target of the first known blueprint for a station, or null.</summary>
        internal static string BlueprintEntry(string stationId)
        {
            // Goes through the station's blueprints in the order Recipes gives and returns the
            // lookup key for the first known one.
            foreach (var bp in Recipes.BlueprintsOf(stationId))
            {
                var key = Entry.KeyOf(EntryKind.Building, bp.id);
                var e = Recipes.Get(key);
                if (e != null && Recipes.Known(e))
                {
                    return Lookup.ForEntry(key);
                }
            }
            return null;
        }

        private static string SquadsTitle()
        {
            var w = Names.L("ui_squads");
            if (w == null)
            {
                return ZombieText.Get("o_squads");
            }
            // The game's own squads label is reused without markup or zero-width spaces, and with
            // trailing colons (ASCII or full-width), spaces and non-breaking spaces removed. If
            // nothing is left, the section's own text is used.
            var bare = SearchText.Plain(w).Replace("\u200B", "").TrimEnd(':', '：', ' ', '\u00A0');
            return bare.Length > 0 ? bare : ZombieText.Get("o_squads");
        }

        /// <summary>The squads, and who of them would not take part in a fight.</summary>
        private void SquadBlock()
        {
            // The block appears only while squads are available.
            if (!Squads.Gate)
            {
                return;
            }
            var squads = Squads.Read(index);
            Title(SquadsTitle());
            var b = BeginBox();
            int row = 0;
            // The tip on a member who cannot fight.
            string equipTip = ZombieStatus.SquadTip();
            // Each squad row shows ready members out of all members and the squad's power. Picking
            // it filters the table to the whole squads group, not to that squad alone.
            foreach (var sq in squads)
            {
                string front = ZombieText.Format("o_ready", N(sq.Ready), N(sq.Members.Count))
                             + "  " + ZombieRead.Icon("barracks") + N(sq.Power);
                OvRow(row++, null, ZombieText.Format("j_squad", N(sq.Number)), front, "small_font-regular_text_1",
                    () => SetFilter("g:squads"),
                    () => Names.L("tt_prefight_3") is string s ? s + "\n" + ZombieText.Get("tip_squad_row") : ZombieText.Get("tip_squad_row"));
                foreach (var m in sq.Members)
                {
                    if (!m.Ready) // only the members who cannot fight get a line
                    {
                        // Indented 12 under their squad; a member without a zombie shows ?.
                        OvRow(row++, null, ZombieText.Format("o_wontfight", m.Zombie?.Name ?? "?"), null,
                              "small_font-regular_text_3", null, equipTip != null ? (Func<string>)(() => equipTip) : null, 12f);
                    }
                }
            }
            if (Squads.MercenariesHired)
            {
                OvRow(row++, null, ZombieText.Get("o_mercs"), null, "small_font-regular_text_3", null, null);
            }
            // With nothing else to list, one plain squads row with a dash fills the box.
            if (row == 0)
            {
                OvRow(row++, null, ZombieText.Get("o_squads"), "-", "small_font-regular_text_3", null, null);
            }
            EndBox(b);
        }

        /// <summary>A button to raise a zombie, reachable on a gamepad too.</summary>
        private void RaiseBlock()
        {
            // Drawn only while raising is possible.
            if (ctx == null || overview == null || !Raising.Gate())
            {
                return;
            }
            // The button opens the raising panel like any card target, with history cleared.
            raiseButton = ctx.W.Button(overview, "ZRaise", ZombieText.Get("r_button"), () => Navigate(RaiseTarget, false));
            if (raiseButton == null)
            {
                return;
            }
            // Kept with the other parts so ClearOverview destroys it too.
            Keep(raiseButton.Rect);
            float h = raiseButton.NeededHeight(ButtonHeight);
            float w = raiseButton.NeededWidth(120f, width - 2f * Pad, IconRow);
            y += Pad;
            HubWindowBuilder.Place(raiseButton.Rect, 2f, y, w, h);
            y += h + Gap;
            HoverTip.AttachTo(raiseButton.Go, () => ZombieText.Get("tip_raise"));
            HoverTip.OnFocus(NavOf(raiseButton), raiseButton.Rect, () => ZombieText.Get("tip_raise"));
            // Its gamepad item joins the overview stops, so zone switching and StepBack can reach
            // it.
            var nav = NavOf(raiseButton);
            if (nav != null)
            {
                overviewStops.Add(nav);
            }
        }

        private static GamepadNavigationItem NavOf(GameButton b)
        {
            // Null when the button or its Lazy component is missing.
            return b?.Lazy == null ? null : b.Lazy.GetComponent<GamepadNavigationItem>();
        }

        private void ShowCard(string target)
        {
            // Does nothing until Build has made the card.
            if (listView == null || cardArea == null || card == null)
            {
                return;
            }
            listView.gameObject.SetActive(false);
            // Opening a card throws the overview away; going back rebuilds it.
            ClearOverview();
            cardArea.gameObject.SetActive(true);
            card.Render(target, false);
        }

        private static bool IsOwn(string target)
        {
            // Targets this section handles itself; Navigate and Reveal treat everything else
            // differently.
            return target == RaiseTarget || target.StartsWith(ZombieTarget, StringComparison.Ordinal);
        }

        /// <summary>Hands a target that is not this section's to the recipes section.</summary>
        private void OpenInRecipes(string target, bool asItem)
        {
            if (ctx == null)
            {
                return;
            }
            // Switches the page to the recipes section and hands it the target, whether a
            // blueprint lookup from the empty-stations block or a target the card passed on.
            AlmanacPage.Select("recipes");
            AlmanacPage.Recipes.Navigate(target, false, asItem);
            ctx?.Reinit();
        }

        /// <summary>The stock the card shows, shared with every card through the host.</summary>
        StockSnapshot ICardHost.Stock
        {
            get
            {
                // The snapshot is retaken whenever AlmanacPage.Showing differs from the value it
                // was taken under, and reused otherwise.
                if (stock == null || stockShowing != AlmanacPage.Showing)
                {
                    stock = Stock.Take();
                    stockShowing = AlmanacPage.Showing;
                }
                return stock;
            }
        }

        /// <summary>No mixes in this section.</summary>
        Dictionary<string, List<MixRow>> ICardHost.MixesFor(bool undiscovered)
        {
            return noMixes;
        }

        /// <summary>No search text here.</summary>
        string ICardHost.Query { get { return ""; } }

        /// <summary>
        /// True whenever a card is open, even with an empty history, because stepping back from the
        /// first card returns to the list.
        /// </summary>
        bool ICardHost.HasHistory { get { return cardTarget != null; } }

        /// <summary>
        /// The last entry, which StepBack would return to; null when there is no history.
        /// </summary>
        string ICardHost.PreviousTarget { get { return history.Count > 0 ? history[history.Count - 1] : null; } }

        /// <summary>To one zombie's card, or to raising one, which opens that panel. Anything else
        /// belongs to the recipe card.</summary>
        public void Navigate(string target, bool keepHistory = true, bool asItem = false)
        {
            // Targets of other sections go to recipes as they are.
            if (!IsOwn(target))
            {
                OpenInRecipes(target, asItem);
                return;
            }
            // Data is re-read before the check, so a zombie that has gone is not opened; the
            // attempt is only logged.
            index = Zombies.Current;
            if (!Exists(target))
            {
                Diag.Log("Almanac zombies: the card asked for is not there (" + target + ").");
                return;
            }
            // With keepHistory set, the current card is pushed when a different one opens.
            // Reopening the same card, or opening the first one, leaves history as it is. A false
            // keepHistory starts over with an empty history.
            if (keepHistory && cardTarget != null && cardTarget != target)
            {
                history.Add(cardTarget);
                // For example, a thirty-first entry pushes out the oldest, so 30 remain.
                if (history.Count > MaxHistory)
                {
                    history.RemoveAt(0);
                }
            }
            else if (!keepHistory)
            {
                history.Clear();
            }
            cardTarget = target;
            if (table != null && target.StartsWith(ZombieTarget, StringComparison.Ordinal))
            {
                // The table's selection follows the open zombie; the raise target leaves it as it
                // was.
                table.Selected = target;
            }
            Render();
            Diag.Log("Almanac zombies: a card (" + (target == RaiseTarget ? "raising" : "zombie") + ").");
            // After the draw, a gamepad user's focus moves into the card.
            if (LazyInput.IsGamepadActive)
            {
                var first = card?.FirstItem();
                if (first != null)
                {
                    ctx?.Nav.SetFocusedItem(first);
                }
            }
        }

        /// <summary>Down one step of the history. Past its end, out to the overview or the table.</summary>
        public bool StepBack()
        {
            // Returns false when no card is open, so the caller handles back itself.
            if (cardTarget == null)
            {
                return false;
            }
            // The previous card is reopened and removed from the history.
            if (history.Count > 0)
            {
                cardTarget = history[history.Count - 1];
                history.RemoveAt(history.Count - 1);
                Render();
                return true;
            }
            // Past the start of history the card closes. On a gamepad, focus then lands on the
            // first table row or the first overview stop, depending on mode.
            cardTarget = null;
            Render();
            if (LazyInput.IsGamepadActive)
            {
                var first = mode == 0 ? table?.FirstRowItem() : overviewStops.FirstOrDefault();
                if (first != null)
                {
                    ctx?.Nav.SetFocusedItem(first);
                }
            }
            return true;
        }

        /// <summary>
        /// Pins belong to the recipes section, so the change is passed on there.
        /// </summary>
        void ICardHost.PinsChanged()
        {
            AlmanacPage.Recipes.PinsChanged();
        }

        /// <summary>The find action for the open card, or null when there is none to offer.</summary>
        private ZombieFindAction FindNow()
        {
            // Only a zombie card with a hook set can have a Find action; the raise target yields
            // no zombie.
            var z = FindHook != null ? ZombieOf(cardTarget) : null;
            if (z == null)
            {
                return null;
            }
            try
            {
                // A throwing hook is warned about once and treated as offering no action.
                return FindHook(z);
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.zombies.find", "The zombie's Find failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Zombies by name, job, area, station or status, and raising one.</summary>
        public List<SearchHit> Find(string query, int max)
        {
            // Searches the current data directly without storing it in index, and stops as soon as
            // max hits are found.
            var hits = new List<SearchHit>();
            foreach (var z in Zombies.Current.All)
            {
                if (hits.Count >= max)
                {
                    return hits;
                }
                // A zombie matches on its name, job, area name, station name or status text.
                string where = z.StationId != null ? Names.StationName(z.StationId) : null;
                if (SearchText.Matches(z.Name, query) || SearchText.Matches(z.Job, query)
                    || SearchText.Matches(z.AreaName, query) || SearchText.Matches(where, query)
                    || SearchText.Matches(z.Status.Text, query))
                {
                    // The right side shows the job, with the area in brackets only for zombies on
                    // the map.
                    hits.Add(new SearchHit
                    {
                        SectionId = Id,
                        Target = ZombieTarget + z.UidText,
                        Label = SearchText.Plain(z.Name),
                        Right = z.AreaName != null && z.OnScene ? SearchText.Plain(z.Job) + " (" + z.AreaName + ")"
                            : SearchText.Plain(z.Job),
                        Icon = ZombieIcon(z),
                    });
                }
            }
            // The raise entry is added only when there is room, raising is possible and the query
            // matches either the button text or the game's resurrection name.
            if (hits.Count < max && Raising.Gate() && (SearchText.Matches(ZombieText.Get("r_button"), query)
                || SearchText.Matches(Names.L("wz_resurrection"), query)))
            {
                hits.Add(new SearchHit
                {
                    SectionId = Id, Target = RaiseTarget, Label = SearchText.Plain(ZombieText.Get("r_button")),
                    Right = Names.L("wz_resurrection") is string r ? SearchText.Plain(r) : null,
                    Icon = Names.StationIcon("resurrection_table_1"),
                });
            }
            return hits;
        }

        public void Reveal(SearchHit hit)
        {
            // A hit outside this section closes any open card and its history and redraws the
            // list.
            if (IsOwn(hit.Target))
            {
                Navigate(hit.Target, false);
                return;
            }
            // A recipe or an item is not this card's to show.
            cardTarget = null;
            history.Clear();
            Render();
        }

        /// <summary>
        /// The zone-switch key moves focus between the parts of the page; the fold key runs the
        /// open card's Find action, when there is one.
        /// </summary>
        public bool Key(GameKey key)
        {
            if (ctx == null)
            {
                return false;
            }
            // The zone-switch key always reports handled. On a card it focuses the card's first
            // item. In the table it toggles between the header and the first row. In the overview
            // it toggles between the mode switch and the first overview stop.
            if (key == GameKey.CraftWindowZoneSwitch)
            {
                var fc = ctx.Nav.FocusedItem;
                GamepadNavigationItem next = null;
                if (cardTarget != null)
                {
                    next = card?.FirstItem();
                }
                else if (mode == 0 && table != null && table.Shown)
                {
                    next = table.InHead(fc) ? table.FirstRowItem() : table.FirstHeadItem();
                }
                else if (mode == 1)
                {
                    next = fc != null && overview != null && fc.transform.IsChildOf(overview)
                        ? ModeNav()
                        : overviewStops.FirstOrDefault();
                }
                if (next != null)
                {
                    ctx.Nav.SetFocusedItem(next);
                }
                return true;
            }
            // Fold runs the Find action only while a card is open. The card is redrawn when Press
            // reports true, and the key counts as handled whenever an action exists.
            if (key == GameKey.Fold && cardTarget != null)
            {
                var a = FindNow();
                if (a != null)
                {
                    if (a.Press())
                    {
                        Render();
                    }
                    return true;
                }
            }
            // Any other key is left to the caller.
            return false;
        }

        /// <summary>The mode switch's control, for the zone-switch key on the overview.</summary>
        private GamepadNavigationItem ModeNav()
        {
            // Looks on the switch itself first, then in its children.
            return modeSwitch == null ? null
                : modeSwitch.GetComponent<GamepadNavigationItem>() ?? modeSwitch.GetComponentInChildren<GamepadNavigationItem>();
        }

        /// <summary>B, from the card's page: down one step of the history, and out to the lists past its end.</summary>
        public bool Back()
        {
            // Acts only on a gamepad with a card open; otherwise back is left to the caller.
            if (cardTarget == null || !LazyInput.IsGamepadActive)
            {
                return false;
            }
            return StepBack();
        }

        public List<LazyGameKeyTip> Tips()
        {
            // The zone-switch tip is always listed. The Fold tip carries the Find action's label
            // and appears only while one is on offer.
            var tips = new List<LazyGameKeyTip>
            {
                new LazyGameKeyTip(GameKey.CraftWindowZoneSwitch, LLBase.L("tip_switch"), true, true, false),
            };
            if (cardTarget != null)
            {
                var find = FindNow();
                if (find != null)
                {
                    tips.Add(new LazyGameKeyTip(GameKey.Fold, find.Label, true, true, false));
                }
            }
            return tips;
        }

        public void Tick()
        {
            // While a card is open, a mouse back press steps back instead of ticking the card for
            // that frame.
            if (cardTarget != null)
            {
                if (RecipesView.MouseBack())
                {
                    StepBack();
                    return;
                }
                card?.Tick();
                return;
            }
            // The table ticks only in table mode; nothing ticks for the overview.
            if (mode == 0)
            {
                table?.Tick();
            }
        }

        public void Hide()
        {
            // Only the card is told; the list keeps its state.
            card?.Hide();
        }

        public void Teardown()
        {
            // The overview's parts are destroyed here.
            ClearOverview();
            // The card and table tear themselves down, then every reference is dropped so Render
            // stops at its ctx check. The static mode, filter, card target and history are kept
            // for the next Build.
            card?.Teardown();
            table?.Teardown();
            card = null;
            table = null;
            counters = null;
            modeSwitch = null;
            noneLabel = null;
            listView = null;
            tableArea = null;
            overview = null;
            overviewRect = null;
            cardArea = null;
            stock = null;
            ctx = null;
        }

        /// <summary>Forgets the open card, its history and the filter.</summary>
        internal static void ResetModel()
        {
            // Clearing these makes the next draw show the unfiltered list with no card open.
            cardTarget = null;
            history.Clear();
            filterKey = null;
        }
    }
}
