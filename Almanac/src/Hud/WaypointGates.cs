/*
 * Works out which features block movement between floor areas for an on-screen waypoint, and
 * judges whether the player can clear each one now. The Blockers property builds a map from the
 * game's balance data on first read. It scans craft and object definitions for features that turn
 * into doors or open doors by script, or that match the hand-written rubble, bridge, repair and
 * other lists. That same pass fills the door set and the door-to-blocker map, so DoorIds and
 * GatedBy read Blockers first. Hand-written tables add quest-gated doors, basement sub-areas,
 * tunnel links and a bridge, while Needs, AddLines and their helpers check tools, mastery and
 * items against a cached stock snapshot that Join turns into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Almanac.Data;
using MelviRix;
using UnityEngine;
namespace Almanac.Hud
{
    /// <summary>
    /// What stops you crossing a floor edge, as the game's balance data states it: features whose removal
    /// puts a door in their place or opens one by script, rubble, the bridge, repairs and a few named
    /// others. Doors that quest scripts shut are listed by hand in <see cref="ScriptGates"/>.
    /// </summary>
    internal static class WaypointGates
    {
        /// <summary>
        /// Prefixes that mark an id as rubble in IsRubble; Discover classes such features as
        /// Geometry only when no earlier check in its chain matched.
        /// </summary>
        internal static readonly string[] RubblePrefixes = { "basement_blockage_", "base_blockage_", "church_blockage_" };
        /// <summary>
        /// Ids that Discover classes as Repair when they are crafted on and no earlier check
        /// matched.
        /// </summary>
        private static readonly string[] RepairIds = { "morgue_entrance_door_broken" };
        /// <summary>
        /// Ids that Discover classes as Other, again only after every earlier check failed.
        /// </summary>
        private static readonly string[] OtherIds = { "basement_resurrection_door", "mine_forest_blockage" };

        /// <summary>
        /// True when id starts with one of RubblePrefixes and does not end in "_darkness";
        /// "basement_blockage_home_01" is rubble, while the same prefix with a "_darkness" ending
        /// is not. The id must not be null.
        /// </summary>
        internal static bool IsRubble(string id)
        {
            if (id.EndsWith("_darkness", StringComparison.Ordinal)) return false;       // the feature is gone, its fog is not
            foreach (string prefix in RubblePrefixes) if (id.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// One quest test for a scripted door: the door stays open only while
        /// IsQuestInStatus(Quest, Status) returns Equal, so Equal true requires the status and
        /// Equal false forbids it.
        /// </summary>
        internal readonly struct Clause
        {
            internal Clause(string quest, QuestStatus status, bool equal) { Quest = quest; Status = status; Equal = equal; }
            internal string Quest { get; }
            internal QuestStatus Status { get; }
            internal bool Equal { get; }
        }

        /// <summary>
        /// Doors that quest scripts open and close, keyed by door id, each with clauses that must
        /// all hold for ScriptOpen to call the door open. An empty array, as for the workshop
        /// entrance, makes the door known yet always open; a door absent from the table is open but
        /// reported as unknown.
        /// </summary>
        internal static readonly Dictionary<string, Clause[]> ScriptGates =
            new Dictionary<string, Clause[]>(StringComparer.Ordinal)
        {
            ["tp_RT_workshop_exit"]     = new[] { new Clause("3_intro_defence_no_armour", QuestStatus.Completed, false) },
            ["tp_RT_prison_exit"]       = new[] { new Clause("1_intro_prison_leave", QuestStatus.Active, true) },
            ["tp_RT_scout_building_exit"] = new[]
            {
                new Clause("2_intro_scout_wake_up", QuestStatus.Active, true),
                new Clause("2_intro_scout_go_outside", QuestStatus.Active, true),
            },
            ["tp_RT_basement_exit"]     = new[] { new Clause("22_doctor_tower_leave", QuestStatus.Completed, false) },
            ["tp_RT_basement_to_lab"]   = new[]
            {
                new Clause("24_doctor_zombies_powder", QuestStatus.Active, true),
                new Clause("87_doctor_linda_intervene", QuestStatus.Completed, false),
            },
            ["tp_RT_astrologer_tower_exit"] = new[]
            {
                new Clause("27_port_astrologer_zombie_leave", QuestStatus.Failed, false),
                new Clause("130_town_wishes_exit", QuestStatus.Completed, false),
            },
            ["tp_RT_tavern_enter"]      = new[] { new Clause("79_village_goddess_tavern", QuestStatus.Completed, false) },
            ["tp_RT_tavern_exit"]       = new[] { new Clause("90_village_elections_leave_no", QuestStatus.Completed, false) },
            ["tp_RT_workshop_enter"]    = Array.Empty<Clause>(),
        };

        /// <summary>
        /// Outdoor regions given as named boxes on the ground plane; the vineyard region is one
        /// box.
        /// </summary>
        internal static readonly List<OutdoorRegionDef> OutdoorRegions = new List<OutdoorRegionDef>
        {
            new OutdoorRegionDef("vineyard", new[] { Box(-50f, 10.5f, -24.5f, 34f) }),
        };

        /// <summary>
        /// Builds a Rect from two corners given as x and z, storing z in the Rect's y: Box(-50,
        /// 10.5, -24.5, 34) gives a Rect at (-50, 10.5) of width 25.5 and height 23.5. Corners must
        /// be passed smaller first, or width and height come out negative.
        /// </summary>
        private static Rect Box(float x0, float z0, float x1, float z1) { return new Rect(x0, z0, x1 - x0, z1 - z0); }

        /// <summary>
        /// Divides the Basement area into named parts, each made of one or more boxes; neighbouring
        /// parts share an edge coordinate, such as writing and morgue_corridor meeting at x -98.46,
        /// and most tunnel points in LinkOverrides lie on such an edge.
        /// </summary>
        internal static readonly List<SplitDef> Splits = new List<SplitDef>
        {
            new SplitDef { Area = "Basement", Id = "writing", Boxes = new[] { Box(-119f, -387.6f, -103f, -374f), Box(-103f, -387.6f, -98.46f, -377.4f) } },
            new SplitDef { Area = "Basement", Id = "doctor", Boxes = new[] { Box(-106f, -374f, -95f, -367f), Box(-102f, -377.4f, -97.5f, -374f) } },
            new SplitDef { Area = "Basement", Id = "lab", Boxes = new[] { Box(-110f, -367f, -90f, -349f) } },
            new SplitDef { Area = "Basement", Id = "morgue_corridor", Boxes = new[] { Box(-98.46f, -386f, -85.26f, -377f) } },
            new SplitDef { Area = "Basement", Id = "morgue", Boxes = new[] { Box(-85.26f, -387f, -66f, -372f), Box(-76f, -393f, -66f, -387f) } },
            new SplitDef { Area = "Basement", Id = "resurrection", Boxes = new[] { Box(-90f, -394f, -76f, -387f) } },
            new SplitDef { Area = "Basement", Id = "well_corridor", Boxes = new[] { Box(-91.5f, -402f, -59.5f, -394f) } },
            new SplitDef { Area = "Basement", Id = "crossroads", Boxes = new[] { Box(-59.5f, -404f, -47.04f, -388f) } },
            new SplitDef { Area = "Basement", Id = "warehouse_corridor", Boxes = new[] { Box(-47.04f, -402f, -29.12f, -394f) } },
            new SplitDef { Area = "Basement", Id = "warehouse_cellar", Boxes = new[] { Box(-29.12f, -405f, -20f, -392f) } },
            new SplitDef { Area = "Basement", Id = "vineyard_corridor", Boxes = new[] { Box(-134.4f, -400f, -125.12f, -391f) } },
            new SplitDef { Area = "Basement", Id = "vineyard_cellar", Boxes = new[] { Box(-147f, -396f, -134.4f, -380f) } },
            new SplitDef { Area = "Basement", Id = "mine", Boxes = new[] { Box(-117f, -465f, -84f, -430.2f) } },
        };

        /// <summary>
        /// Builds an added link between two basement areas at a point, passable once the one named
        /// blocker is cleared; an empty suffix names the Basement area itself, so Tunnel("",
        /// "/mine", ...) links "area:Basement" with "area:Basement/mine".
        /// </summary>
        private static LinkOverride Tunnel(string a, string b, float x, float z, string blocker)
        { return new LinkOverride { A = "area:Basement" + a, B = "area:Basement" + b, Point = new Vector2(x, z), Blockers = new[] { blocker }, Add = true }; }

        /// <summary>
        /// Every tunnel blocker id here matches RubblePrefixes except basement_resurrection_door,
        /// which appears in OtherIds instead.
        /// </summary>
        internal static readonly List<LinkOverride> LinkOverrides = new List<LinkOverride>
        {
            Tunnel("/writing", "", -113.28f, -387.6f, "basement_blockage_home_01"),
            Tunnel("/writing", "", -99.84f, -387.6f, "basement_blockage_home_02"),
            Tunnel("/writing", "/doctor", -99.84f, -377.4f, "base_blockage_1"),
            Tunnel("/writing", "/morgue_corridor", -98.46f, -382.85f, "basement_blockage_morgue_02"),
            Tunnel("/morgue_corridor", "/morgue", -85.26f, -382.65f, "basement_blockage_morgue_01"),
            Tunnel("/morgue", "/resurrection", -80.64f, -387.6f, "basement_resurrection_door"),
            Tunnel("", "/well_corridor", -91.5f, -398.3f, "basement_blockage_well_02"),
            Tunnel("/well_corridor", "/crossroads", -59.5f, -398.25f, "basement_blockage_well_01"),
            Tunnel("/crossroads", "/warehouse_corridor", -47.04f, -398.3f, "base_blockage_warehouse_02"),
            Tunnel("/warehouse_corridor", "/warehouse_cellar", -29.12f, -398.25f, "base_blockage_warehouse_01"),
            Tunnel("", "/vineyard_corridor", -125.12f, -397.27f, "basement_blockage_vineyard_02"),
            Tunnel("/vineyard_corridor", "/vineyard_cellar", -134.4f, -394.2f, "basement_blockage_vineyard_01"),
            Tunnel("", "/mine", -99.84f, -430.2f, "basement_blockage_mine"),
        };

        /// <summary>
        /// Blockers that Remaining counts as cleared once the paired feature has no instances left
        /// in the world, whatever the blocker's own count.
        /// </summary>
        internal static readonly Dictionary<string, string> ClearedWhenGone =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["basement_resurrection_door"] = "basement_resurrection_darkness",
        };

        /// <summary>
        /// Discover classes the Wgo id as Bridge when it is crafted on; A and B name the areas it
        /// joins, and Repaired holds a variation name.
        /// </summary>
        internal static readonly List<BridgeDef> Bridges = new List<BridgeDef>
        {
            new BridgeDef { A = "out", B = "out:vineyard", Wgo = "bridge_vineyard", Repaired = "repaired" },
        };

        /// <summary>
        /// Finds an object a script reveals, as SetWgoHiddenState("id", false), or makes
        /// interactable, as SetWgoInteractionState("id", true), ignoring case and spaces around
        /// arguments; the id lands in group 1 for the first form and group 2 for the second.
        /// </summary>
        private static readonly Regex OpensDoor = new Regex(
            @"SetWgoHiddenState\(\s*""([^""]+)""\s*,\s*false\s*\)" +
            @"|SetWgoInteractionState\(\s*""([^""]+)""\s*,\s*true\s*\)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Null until Blockers first builds it; after that it is never rebuilt, even when discovery
        /// failed and left it empty.
        /// </summary>
        private static Dictionary<string, BlockerInfo> blockers;
        /// <summary>
        /// Door id to the GatesDoor blocker that opens it, filled by the last pass of Discover; the
        /// first blocker met keeps the door.
        /// </summary>
        private static readonly Dictionary<string, string> gatedBy =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of objects with at least one teleport destination, taken as doors; DoorsIn and every
        /// ReplacedByDoor check test against this set.
        /// </summary>
        private static readonly HashSet<string> doorIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Messages about doors opened by more than one blocker, rebuilt by each run of Discover.
        /// </summary>
        private static readonly List<string> discoveryNotes = new List<string>();

        /// <summary>
        /// Any exception during discovery leaves blockers and gatedBy empty with a single warning,
        /// and later reads return that empty map without trying again.
        /// </summary>
        internal static Dictionary<string, BlockerInfo> Blockers
        {
            get { if (blockers == null) { blockers = new Dictionary<string, BlockerInfo>(StringComparer.Ordinal); try { Discover(blockers); } catch (Exception e) { Kit.WarnOnce("Almanac.waypoint.blockers", "Reading the blocked passages failed; the waypoint routes through open doors only. " + e.Message); blockers.Clear(); gatedBy.Clear(); } } return blockers; }
        }

        /// <summary>
        /// Reads Blockers first so discovery has filled the set before it is returned.
        /// </summary>
        internal static HashSet<string> DoorIds { get { var _ = Blockers; return doorIds; } }
        internal static IReadOnlyList<string> DiscoveryNotes { get { return discoveryNotes; } }

        /// <summary>
        /// True with the blocker id when a GatesDoor blocker's script opens doorId; ReplacedByDoor
        /// blockers are not recorded in this map.
        /// </summary>
        internal static bool GatedBy(string doorId, out string blockerId)
        {
            var _ = Blockers;                                   // building the map builds what it gates with
            return gatedBy.TryGetValue(doorId, out blockerId);
        }

        /// <summary>
        /// Four passes in an order that matters: the first collects definitions by id and the door
        /// set, which DoorsIn and the door checks of later passes need; the second classes objects
        /// that crafts are done on; the third adds destructible objects not yet classed; the fourth
        /// builds gatedBy. An id classed earlier is never reclassed.
        /// </summary>
        private static void Discover(Dictionary<string, BlockerInfo> into)
        {
            GameBalance balance = GameBalance.Me;
            var defs = new Dictionary<string, WGODef>(StringComparer.Ordinal);
            doorIds.Clear();
            gatedBy.Clear();
            discoveryNotes.Clear();
            // A later definition with the same id replaces an earlier one in defs.
            foreach (WGODef def in balance.wgoDefs)
            {
                if (def == null || string.IsNullOrEmpty(def.id)) continue;
                defs[def.id] = def;
                if (def.teleportDestinationWgoIds != null && def.teleportDestinationWgoIds.Count > 0) doorIds.Add(def.id);
            }

            var bridgeWgos = new HashSet<string>(StringComparer.Ordinal);
            foreach (BridgeDef bridge in Bridges) bridgeWgos.Add(bridge.Wgo);

            foreach (CraftDef craft in balance.craftDefs)
            {
                if (craft == null || craft.craftsIn == null || craft.craftsIn.Count == 0) continue;
                var doors = DoorsIn(JoinRaw(craft.onCraftEndExpressions));
                bool replaces = !string.IsNullOrEmpty(craft.replaceWgoId) && doorIds.Contains(craft.replaceWgoId);
                foreach (string id in craft.craftsIn)
                {
                    // Ids that are empty, already classed or lacking a definition are skipped, so
                    // the first craft found for an object decides its kind.
                    if (string.IsNullOrEmpty(id) || into.ContainsKey(id)) continue;
                    WGODef target;
                    if (!defs.TryGetValue(id, out target)) continue;
                    BlockerKind kind;
                    // The first matching check decides: a craft that replaces the object with a
                    // door, then doors its end scripts open, then the rubble, bridge, repair and
                    // other lists; anything else is skipped. A rubble id whose craft also opens a
                    // door thus becomes GatesDoor, not Geometry.
                    if (replaces)                                      kind = BlockerKind.ReplacedByDoor;
                    else if (doors.Count > 0)                          kind = BlockerKind.GatesDoor;
                    else if (IsRubble(id))                             kind = BlockerKind.Geometry;
                    else if (bridgeWgos.Contains(id))                  kind = BlockerKind.Bridge;
                    else if (Array.IndexOf(RepairIds, id) >= 0)        kind = BlockerKind.Repair;
                    else if (Array.IndexOf(OtherIds, id) >= 0)         kind = BlockerKind.Other;
                    else continue;
                    var info = new BlockerInfo { Id = id, Kind = kind, Craft = craft, Def = target, Talent = target.talent, Mastery = craft.talentLock };
                    info.Items.AddRange(craft.needItems);
                    // The craft's own tool wins when it names one and the craft is not automatic;
                    // otherwise the target's tool action supplies it, or None when the target has
                    // none.
                    info.Tool = craft.customItemTypeAction != ItemType.None && !craft.isAuto
                        ? craft.customItemTypeAction
                        : (target.toolAction == null ? ItemType.None : target.toolAction.actionableTool);
                    // Only the two door kinds record doors: the replacing door, or every door the
                    // end scripts open.
                    if (kind == BlockerKind.ReplacedByDoor) info.Doors.Add(craft.replaceWgoId);
                    else if (kind == BlockerKind.GatesDoor) info.Doors.AddRange(doors);
                    into[id] = info;
                }
            }

            // Objects with positive hp not yet classed become blockers when dying replaces them
            // with a door or their death scripts open one; anything else is skipped.
            foreach (WGODef def in balance.wgoDefs)
            {
                if (def == null || def.hp <= 0 || string.IsNullOrEmpty(def.id) || into.ContainsKey(def.id)) continue;
                var doors = DoorsIn(JoinRaw(def.executeOnDeath));
                // Strips spaces and then surrounding quotes from the raw value, so a quoted id
                // becomes the bare id that doorIds is tested with.
                string replaced = Expr.Raw(def.replaceToWgoOnDie).Trim().Trim('"');
                BlockerKind kind;
                // A replacement door overrides any doors found in the death script, leaving just
                // that one.
                if (replaced.Length > 0 && doorIds.Contains(replaced)) { kind = BlockerKind.ReplacedByDoor; doors.Clear(); doors.Add(replaced); }
                else if (doors.Count > 0)                              kind = BlockerKind.GatesDoor;
                else continue;
                var info = new BlockerInfo { Id = def.id, Kind = kind, Def = def, Work = true, Tool = def.toolAction == null ? ItemType.None : def.toolAction.actionableTool, Talent = def.talent };
                // Mastery is set only when the lock parses as a plain number and is truncated
                // toward zero, so 2.9 gives 2; otherwise it is left unset.
                float mastery; if (!def.noMasteryLock && Expr.TryPure(def.masteryLock, out mastery)) info.Mastery = (int)mastery;
                info.Doors.AddRange(doors);
                into[def.id] = info;
            }

            // Only GatesDoor blockers fill gatedBy; when two open the same door, the one met first
            // in the map's enumeration keeps it and the other is noted.
            foreach (BlockerInfo info in into.Values)
                if (info.Kind == BlockerKind.GatesDoor)
                    foreach (string door in info.Doors)
                        if (!gatedBy.ContainsKey(door)) gatedBy[door] = info.Id;
                        else discoveryNotes.Add("door " + door + " is opened by " + gatedBy[door] + " and " + info.Id + ": the first counts");
        }

        /// <summary>
        /// Joins the raw text of all expressions with spaces so one regex pass in DoorsIn sees
        /// every script; null or empty lists give "".
        /// </summary>
        private static string JoinRaw(List<LazyExpression> list)
        {
            if (list == null || list.Count == 0) return "";
            var parts = new List<string>(list.Count);
            foreach (LazyExpression e in list) parts.Add(Expr.Raw(e));
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Returns door ids from the script text in first-seen order without duplicates; ids not in
        /// doorIds are dropped, so it needs the first pass of Discover done.
        /// </summary>
        private static List<string> DoorsIn(string text)
        {
            var found = new List<string>();
            if (text.Length == 0) return found;
            foreach (Match m in OpensDoor.Matches(text))
            {
                // Only one alternative matches per hit, so whichever group succeeded holds the id.
                string id = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (doorIds.Contains(id) && !found.Contains(id)) found.Add(id);
            }
            return found;
        }

        /// <summary>How many of this blocker's parts still stand. 0 is open.</summary>
        internal static int Remaining(WorldData world, string blockerId)
        {
            string gone;
            // A blocker with a paired feature counts as cleared once no instance of that feature
            // remains: basement_resurrection_door returns 0 when basement_resurrection_darkness is
            // gone. A missing list counts as zero instances.
            if (ClearedWhenGone.TryGetValue(blockerId, out gone) && (world.GetWgoDataList(gone)?.Count ?? 0) == 0) return 0;
            return world.GetWgoDataList(blockerId)?.Count ?? 0;
        }

        /// <summary>
        /// known reports whether ScriptGates lists the door; unlisted doors and a missing save both
        /// count as open, and otherwise every clause must hold, as for tp_RT_prison_exit, open only
        /// while its quest is Active.
        /// </summary>
        internal static bool ScriptOpen(string doorId, out bool known)
        {
            Clause[] clauses;
            known = ScriptGates.TryGetValue(doorId, out clauses);
            if (!known) return true;
            QuestSystemData quests = MainGame.Instance != null && MainGame.Instance.GameSave != null ? MainGame.Instance.GameSave.questSystemData : null;
            if (quests == null) return true;
            // One failing clause closes the door; for tp_RT_basement_to_lab the first quest must
            // be Active and the second must not be Completed.
            foreach (Clause c in clauses) if (quests.IsQuestInStatus(c.Quest, c.Status) != c.Equal) return false;
            return true;
        }

        /// <summary>The section renders once a step, so it may only change value when a quest does.</summary>
        internal static int ScriptSignature()
        {
            QuestSystemData quests = MainGame.Instance != null && MainGame.Instance.GameSave != null ? MainGame.Instance.GameSave.questSystemData : null;
            // Returns 0 when there is no save; otherwise each clause is folded as sig*31 plus 1
            // when its quest is in the clause's status or 2 when not, with overflow wrapping, so
            // one clause in status gives 17*31+1 = 528. Equal is not used, so the value follows
            // quest statuses rather than open doors.
            if (quests == null) return 0;
            unchecked
            {
                int sig = 17;
                foreach (Clause[] clauses in ScriptGates.Values)
                    foreach (Clause c in clauses)
                        sig = sig * 31 + (quests.IsQuestInStatus(c.Quest, c.Status) ? 1 : 2);
                return sig;
            }
        }

        /// <summary>
        /// Counts how many stock snapshots were taken and how many need checks ran.
        /// </summary>
        internal static class Stats
        {
            internal static int StockTakes;
            internal static int NeedChecks;
        }

        /// <summary>
        /// The variation the bridge's main part shows; null where it cannot be read, and the waypoint
        /// then treats the crossing as open.
        /// </summary>
        internal static string BridgeState(WorldData world, string wgoId)
        {
            try
            {
                // A missing object returns null without a warning; a missing or empty variation
                // warns once per object id.
                WgoData data = world.GetWgoData(wgoId);
                if (data == null) return null;
                string variation = data.MainWgoPartData == null ? null : data.MainWgoPartData.variationId;
                if (string.IsNullOrEmpty(variation))
                {
                    Kit.WarnOnce("Almanac.waypoint.bridge." + wgoId, "The state of " + wgoId + " can't be read; the waypoint treats it as open.");
                    return null;
                }
                return variation;
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.waypoint.bridge." + wgoId, "The state of " + wgoId + " can't be read; the waypoint treats it as open. " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The snapshot is reused for up to StockMaxAge seconds of unscaled time, so it still
        /// expires while the game's time scale is zero.
        /// </summary>
        private static StockSnapshot stock;
        private const float StockMaxAge = 2f;
        /// <summary>
        /// Known item ids, refreshed at most every KnownMaxAge seconds from a current snapshot;
        /// knownAt holds when they were built.
        /// </summary>
        private static HashSet<string> knownItems;
        private static float knownAt;
        private const float KnownMaxAge = 30f;

        private static StockSnapshot Stock()
        {
            // Retakes when none exists or the last is over two seconds old: one taken at 10.0 and
            // asked for at 12.5 is replaced.
            if (stock == null || Time.unscaledTime - stock.TakenAt > StockMaxAge) { stock = Almanac.Data.Stock.Take(); Stats.StockTakes++; }
            return stock;
        }

        private static HashSet<string> KnownItems()
        {
            if (knownItems == null || Time.unscaledTime - knownAt > KnownMaxAge) { knownItems = Items.Take(Stock()).Known; knownAt = Time.unscaledTime; }
            return knownItems;
        }

        /// <summary>
        /// Forces both caches to refresh on next use; the tool-maker index is kept.
        /// </summary>
        internal static void Reset() { stock = null; knownItems = null; }

        /// <summary>What opening this door is judged on: tool, mastery and need, with what you hold counted.</summary>
        internal static NeedsResult Needs(string blockerId)
        {
            Stats.NeedChecks++;
            var result = new NeedsResult();
            WorldData world = MainGame.Instance != null && MainGame.Instance.GameSave != null ? MainGame.Instance.GameSave.worldData : null;
            BlockerInfo info;
            // Lines are only gathered for known blockers, and the class is chosen in order:
            // unknown, an existing object that can't be interacted with, or any quest-only item
            // gives Quest; every line gettable, including when there are none, gives ClearNow;
            // otherwise ClearLater.
            bool known = Blockers.TryGetValue(blockerId, out info);
            // The object is looked up only when the world has its cache; without it the
            // interactable check is skipped.
            WgoData data = world != null && world.HasCache ? world.GetWgoData(blockerId) : null;
            if (known) AddLines(info, result.Lines);
            if (!known) { result.Class = Pass.Quest; result.Why = "not a known blocker"; }
            else if (data != null && !data.IsInteractable) { result.Class = Pass.Quest; result.Why = "not interactable"; }
            else if (result.Lines.Exists((NeedLine l) => l.QuestOnly)) { result.Class = Pass.Quest; result.Why = "a quest item"; }
            else if (result.Lines.TrueForAll((NeedLine l) => l.Gettable)) { result.Class = Pass.ClearNow; result.Why = result.Lines.Count == 0 ? "nothing needed" : "everything at hand or makeable"; }
            else { result.Class = Pass.ClearLater; result.Why = "something can't be got now"; }
            return result;
        }

        /// <summary>
        /// Adds one line for the tool, one for mastery and one per item need, in that order, all
        /// judged against the same snapshot.
        /// </summary>
        private static void AddLines(BlockerInfo info, List<NeedLine> lines)
        {
            StockSnapshot s = Stock();
            // Key tools get no line.
            if (info.Tool != ItemType.None && info.Tool != ItemType.Key)
            {
                // Any item of the tool's type on the belt or anywhere in the snapshot counts as
                // having it; without one, the tool is still gettable if a known recipe makes that
                // type.
                int have = HasToolOnBelt(info.Tool) || OwnsToolType(s, info.Tool) ? 1 : 0;
                lines.Add(new NeedLine { Kind = NeedKind.Tool, Name = ToolName(info.Tool, s), Have = have, Need = 1, Gettable = have > 0 || CanMakeTool(info.Tool) });
            }
            // Mastery requirements of 0 or 1 add no line.
            if (!string.IsNullOrEmpty(info.Talent) && info.Mastery > 1)
            {
                int have = Mastery(info.Talent, info.Craft);
                lines.Add(new NeedLine { Kind = NeedKind.Mastery, Name = "<sprite name=\"" + info.Talent + "\">", Have = have, Need = info.Mastery, Gettable = have >= info.Mastery });
            }
            foreach (NeedItemData need in info.Items)
            {
                if (need == null || string.IsNullOrEmpty(need.id)) continue;
                int needed = 1; float c;
                // A count that parses as a plain number is truncated and raised to at least 1, so
                // 0.5 gives 1 and 3 gives 3; anything else counts 1 and warns once per blocker.
                if (Expr.TryPure(need.count, out c)) needed = Mathf.Max(1, (int)c);
                else Kit.WarnOnce("Almanac.waypoint.count." + info.Id, "A need of " + info.Id + " has no plain count; the waypoint counts 1.");
                List<string> members = Recipes.Members(need);
                int owned = 0; bool cooked = false;
                foreach (string member in members)
                {
                    // Ownership sums every member of the need, counting what the snapshot holds
                    // plus what Alchemy.Elsewhere adds; cooked turns true once any member has a
                    // known producing recipe, after which later members skip the recipe search.
                    owned += s.Have(member) + Alchemy.Elsewhere(s, member);
                    if (!cooked) foreach (Entry e in Recipes.Producing(member)) if (Recipes.Known(e)) { cooked = true; break; }
                }
                ItemDef def = Names.Item(need.id);
                // Only a single item, not a group, can be quest-only: a quest item that no recipe
                // produces, which blocks only while fewer than needed are owned.
                bool questOnly = need.groupType == ItemGroup.None && def != null && def.isQuestItem && Recipes.Producing(need.id).Count == 0;
                string name = need.groupType == ItemGroup.None ? (Names.ItemName(need.id) ?? need.id) : Names.GroupLabel(members);
                bool gettable = owned >= needed || cooked;
                // Known holds when the line is gettable, some is owned, or any member appears in
                // the known-items cache.
                lines.Add(new NeedLine { Kind = NeedKind.Item, Name = name, Have = owned, Need = needed, Gettable = gettable, QuestOnly = questOnly && owned < needed, Known = gettable || owned > 0 || members.Exists((string m) => KnownItems().Contains(m)) });
            }
        }

        private static bool HasToolOnBelt(ItemType tool)
        {
            // No tool belt, or any exception while reading it, counts as not having the tool.
            try { Item data = MainGame.PlayerData == null || MainGame.PlayerData.toolBeltInventory == null ? null : MainGame.PlayerData.toolBeltInventory.Data; return data != null && !data.GetItemByType(tool).IsEmpty; }
            catch { return false; }
        }

        private static bool OwnsToolType(StockSnapshot s, ItemType tool)
        {
            // Looks only at entries with a positive count whose definition has the tool's type,
            // searching carried, here and every area map.
            bool Any(Dictionary<string, int> map) { foreach (KeyValuePair<string, int> kv in map) if (kv.Value > 0) { ItemDef def = Names.Item(kv.Key); if (def != null && def.type == tool) return true; } return false; }
            if (Any(s.Carried) || Any(s.Here)) return true;
            foreach (Dictionary<string, int> map in s.Areas.Values) if (Any(map)) return true;
            return false;
        }

        private static Dictionary<ItemType, List<Entry>> toolMakers;

        private static bool CanMakeTool(ItemType tool)
        {
            // The index from item type to the craft entries that make it is built once from
            // Recipes.All and kept, even across Reset; whether a maker is known is checked fresh
            // on each call.
            if (toolMakers == null)
            {
                toolMakers = new Dictionary<ItemType, List<Entry>>();
                foreach (Entry e in Recipes.All)
                {
                    if (e.Kind != EntryKind.Craft) continue;
                    foreach (string made in e.Makes)
                    {
                        ItemDef def = Names.Item(made);
                        if (def == null || def.type == ItemType.None) continue;
                        List<Entry> list;
                        if (!toolMakers.TryGetValue(def.type, out list)) toolMakers[def.type] = list = new List<Entry>();
                        if (!list.Contains(e)) list.Add(e);
                    }
                }
            }
            List<Entry> makers;
            // True as soon as one maker of the type is known.
            if (toolMakers.TryGetValue(tool, out makers)) foreach (Entry e in makers) if (Recipes.Known(e)) return true;
            return false;
        }

        private static int Mastery(string talent, CraftDef craft)
        {
            try
            {
                var game = MainGame.Instance;
                PlayerController player = game != null ? MainGame.PlayerController : null;
                // A missing player, save, talent data or talent branch gives 0, as does any
                // exception, which warns only once for all talents.
                if (player == null || game.GameSave == null || game.GameSave.talentSystemData == null || game.GameSave.talentSystemData.GetTalentBranch(talent) == null) return 0;
                return player.GetMasteryLevelForTalentBranch(talent, craft);
            }
            catch (Exception e) { Kit.WarnOnce("Almanac.waypoint.mastery", "Reading the Keeper's mastery failed: " + e.Message); return 0; }
        }

        /// <summary>What a tool is called when nothing written names it: the one carried, else one you found.</summary>
        internal static string ToolName(ItemType tool, StockSnapshot s)
        {
            // A text entry keyed by "tool_" plus the type's number takes precedence; then carried
            // items, items here, each area map and known items are searched, ending with the
            // generic "tool_any" text.
            string key = "tool_" + (int)tool;
            if (RouteText.Has(key)) return RouteText.Get(key);
            string name = ToolNameIn(s.Carried, tool) ?? ToolNameIn(s.Here, tool);
            // Once a name is found the remaining maps are passed over without lookup.
            foreach (Dictionary<string, int> map in s.Areas.Values) if (name == null) name = ToolNameIn(map, tool);
            if (name != null) return name;
            foreach (string id in KnownItems())
            {
                ItemDef def = Names.Item(id);
                if (def != null && def.type == tool) { string n = Names.ItemName(id); if (n != null) return n; }
            }
            return RouteText.Get("tool_any");
        }

        private static string ToolNameIn(Dictionary<string, int> map, ItemType tool)
        {
            // Returns the name of the first positively counted item of the type that has one, in
            // the map's enumeration order.
            foreach (KeyValuePair<string, int> kv in map)
                if (kv.Value > 0) { ItemDef def = Names.Item(kv.Key); if (def != null && def.type == tool) { string n = Names.ItemName(kv.Key); if (n != null) return n; } }
            return null;
        }

        /// <summary>One step's needs on one line, what is missing first; <paramref name="max"/> 0 is all.</summary>
        internal static string Join(List<NeedLine> lines, int max = 0)
        {
            // Sorts a copy so the caller's list keeps its order; an unmet line (Have below Need)
            // compares as false and so sorts before met ones.
            var sorted = new List<NeedLine>(lines);
            sorted.Sort((NeedLine a, NeedLine b) => (a.Have >= a.Need).CompareTo(b.Have >= b.Need));
            var parts = new List<string>();
            foreach (NeedLine l in sorted)
            {
                // With max 2 and three lines, two parts are written and then "…"; with exactly two
                // lines no ellipsis appears, since the check only runs before a third part.
                if (max > 0 && parts.Count == max) { parts.Add("…"); break; }
                // Mastery, tool and item lines each use their own text template, filled with name,
                // have and need.
                string key = l.Kind == NeedKind.Mastery ? "need_mastery" : l.Kind == NeedKind.Tool ? "need_tool" : "need_item";
                parts.Add(RouteText.Format(key, l.Name, l.Have, l.Need));
            }
            return string.Join(RouteText.Get("sep"), parts.ToArray());
        }
    }
}
