/*
 * Reads the player's graveyard and the church beside it into a GraveyardSnapshot. It first picks
 * the sermon config that pairs the two zones, then lists the yard's quality areas and its graves,
 * then measures each zone's quality as rows of parts, built bonus buildings and goals. Build must
 * run ReadAreas, then ReadGraves, then Measure, because each grave is placed into an area and
 * Measure reuses the graves' computed quality by guid. Current keeps one snapshot while the same
 * almanac page stays shown, and Reset drops it along with the chosen config. An object's quality
 * is computed only when its formula is a plain number, reads only player resources, or is the
 * church formula; anything else stays unknown and marks the total approximate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Almanac.UI;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;
using Wish;
using MelviRix;

namespace Almanac.Data {
    /// Quality of the player's graveyard and of the church beside it: graves by
    /// area and state, the objects each zone counts, bonuses and goals.
    internal static class Graveyard {
        // Identifiers.
        internal const string GroundGrave = "grave_ground";
        /// <summary>
        /// Group ids compared against WGODef.wgoGroup and ItemDef.itemGroupIds; the top and fence
        /// groups decide which grave item is noted as the grave's top or fence.
        /// </summary>
        internal const string GravesGroup = "graves";
        internal const string TopGroup = "gravetop";
        internal const string FenceGroup = "gravebot";
        private const string BodyGroup = "body";
        private const string ZombieGroup = "zombie";
        private const string ChoirPlace = "zmb_choir_place";
        private const string OrganPlace = "zmb_organ_place";
        /// <summary>
        /// Ids of the ConstDefs whose IntValue ChurchBase returns as the starting quality of the
        /// choir and the organ places.
        /// </summary>
        private const string ChoirConst = "church_choir_default_quality";
        private const string OrganConst = "church_organ_default_quality";
        /// <summary>
        /// The achievement goal is added only to the zone with this id, and it is judged against
        /// the best quality reached rather than the current total.
        /// </summary>
        internal const string AchievementId = "ach_graveyard_quality_200";
        internal const int AchievementGoal = 200;
        private const string AchievementZone = "graveyard";

        // The game links churches and graveyards through sermon configs.
        // Of several, one is chosen: the pulpit's, then a visited one, then list order.
        private static SermonConfigDef config;

        /// The sermon config that names the church and the graveyard together.
        internal static SermonConfigDef Config() {
            if (config != null) return config;
            // Cached only when found by its pulpit; otherwise looked up again next time.
            if (!Gates.InGame) return null;
            // FindConfig tells whether the result came from a pulpit; any other result is returned
            // but not stored, so a later call can still find the pulpit's config.
            SermonConfigDef c = FindConfig(out bool byPulpit);
            if (byPulpit) config = c;
            return c;
        }

        /// <summary>
        /// Walks every sermon config in balance order. A config is skipped when either zone id is
        /// empty or missing from the world data. The first config whose church zone holds an object
        /// with the config's own id wins at once. Otherwise the fallback is the first config whose
        /// church zone is visited, or failing that the first usable config in list order.
        /// </summary>
        private static SermonConfigDef FindConfig(out bool byPulpit) {
            byPulpit = false;
            SermonConfigDef other = null;
            HashSet<string> visited = null;
            foreach (SermonConfigDef d in GameBalance.Me.sermonConfigDefs) {
                if (d == null || string.IsNullOrEmpty(d.curWorldZoneId) || string.IsNullOrEmpty(d.attachedWorldZoneId)) continue;
                WorldZoneData a = MainGame.WorldData?.GetWorldZoneDataById(d.curWorldZoneId);
                WorldZoneData b = MainGame.WorldData?.GetWorldZoneDataById(d.attachedWorldZoneId);
                if (a == null || b == null) continue;
                // Each object of the church zone is resolved from its guid, and its definition id
                // is compared with the config id.
                foreach (SGuid wg in a.wgoDataList)
                    if (MainGame.WorldData.GetWgoData(wg)?.id == d.id) {        // the pulpit stands in this church
                        byPulpit = true;
                        return d;
                    }
                // The visited set is fetched only once a config without a pulpit has been reached,
                // and then reused for the rest of the loop.
                visited ??= Gates.Visited();
                // A later config replaces the fallback only when its church is visited and the
                // current fallback's church is not, so among visited ones the earliest in list
                // order is kept.
                if (other == null || (visited.Contains(d.curWorldZoneId) && !visited.Contains(other.curWorldZoneId)))
                    other = d;
            }
            // Null here means no config had two usable zones; Build then returns an empty
            // snapshot.
            if (other == null) Kit.WarnOnce("Almanac.graveyard.config", "No sermon config names the church and the graveyard; the Graveyard section stays empty.");
            return other;
        }

        /// The villager who built a zone's object.
        internal static string DeskOf(string zoneId) =>
            string.IsNullOrEmpty(zoneId) ? null : GameBalance.Me.GetDataOrNull<WorldZoneDef>(zoneId)?.builderId;

        // What the page last built, kept while the same page stays shown.
        internal static GraveyardSnapshot Current {
            get {
                // The cache is reused only while the page is shown and is showing the same value
                // as when it was built; while the page is hidden, cachedShowing is -1, so every
                // read rebuilds.
                if (cached != null && AlmanacPage.IsShown && cachedShowing == AlmanacPage.Showing) return cached;
                cached = Build();
                cachedShowing = AlmanacPage.IsShown ? AlmanacPage.Showing : -1;
                return cached;
            }
        }
        /// <summary>
        /// The last snapshot built and the page value it was built for; -1 means it was built while
        /// the page was hidden.
        /// </summary>
        private static GraveyardSnapshot cached;
        private static int cachedShowing = -1;

        /// <summary>
        /// Clears only the snapshot and the config; the bonus index, the area modules and the name
        /// cache are kept.
        /// </summary>
        internal static void Reset() { cached = null; cachedShowing = -1; config = null; }

        // ---- Graves --------------------------------------------------------------

        internal static GraveyardSnapshot Build() {
            var s = new GraveyardSnapshot();
            // Outside a game, the snapshot is returned with empty lists, null zone qualities and
            // zero milliseconds.
            if (!Gates.InGame) return s;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try {
                SermonConfigDef cfg = Config();
                // Returning from inside the try skips the timing and the log below, so Ms stays
                // zero for a game with no usable config.
                if (cfg == null) return s;
                s.ConfigId = cfg.id;
                s.YardZone = cfg.attachedWorldZoneId;
                s.ChurchZone = cfg.curWorldZoneId;

                HashSet<string> visited = Gates.Visited();
                // The yard is marked visited without checking; only the church zone is looked up
                // in the visited set.
                s.YardVisited = true;
                s.ChurchVisited = visited.Contains(s.ChurchZone);

                WorldZoneData yard = MainGame.WorldData?.GetWorldZoneDataById(s.YardZone);
                WorldZoneData church = MainGame.WorldData?.GetWorldZoneDataById(s.ChurchZone);
                if (yard != null) {
                    // The order matters: ReadGraves looks each grave's area up in s.Areas, and
                    // Measure takes the graves' quality from s.Graves.
                    ReadAreas(yard, s);
                    ReadGraves(yard, s);
                    s.Yard = Measure(yard, s, false);
                } else Kit.WarnOnce("Almanac.graveyard.zone", $"The graveyard zone '{s.YardZone}' is not in the world data.");
                // An unvisited church leaves s.Church null even when its zone exists.
                if (church != null && s.ChurchVisited) s.Church = Measure(church, s, true);
            } catch (Exception ex) { Kit.WarnOnce("Almanac.graveyard.build", "Reading the graveyard failed: " + ex.Message); }
            s.Ms = sw.ElapsedMilliseconds;
            Diag.Log($"Almanac graveyard read in {s.Ms} ms: {s.Graves.Count} graves, {s.Areas.Count} areas, yard {(s.Yard != null ? Fmt(s.Yard.Total) : "-")}, church {(s.Church != null ? Fmt(s.Church.Total) : "-")}.");
            return s;
        }

        /// A quality number as it reads on the page: one decimal, locale culture.
        internal static string Fmt(float v) => v.ToString("0.#", CultureInfo.CurrentCulture);
        /// <summary>
        /// Rounds to the nearest quarter so small position differences do not split rows, e.g. 3.1
        /// becomes 3.0 and 3.2 becomes 3.25.
        /// </summary>
        private static float Round4(float v) => Mathf.Round(v * 4f) / 4f;

        // An area is named by the object standing at its rectangle's corner: an
        // area module first, else any named object there.
        private static void ReadAreas(WorldZoneData zone, GraveyardSnapshot s) {
            // A zone without QUALITY rectangles gets no areas, and every grave's Area then stays
            // null.
            List<Rect> rects = zone.CustomQualityZonesRectList;
            if (rects == null || rects.Count == 0) return;
            var objs = new List<WgoData>();
            foreach (SGuid g in zone.wgoDataList) {
                WgoData w = MainGame.WorldData.GetWgoData(g);
                if (w != null) objs.Add(w);
            }
            foreach (Rect rect in rects) {
                var a = new GraveArea { Rect = rect };
                // Pass 0 accepts only area modules and pass 1 any object that has a localized
                // name; an object matches when its x and z lie within 0.01 of the rectangle's x
                // and y.
                for (int pass = 0; pass < 2; pass++) {
                    foreach (WgoData w in objs)
                        if (Mathf.Abs(w.Position.x - rect.x) < 0.01f && Mathf.Abs(w.Position.z - rect.y) < 0.01f
                            && (pass == 1 || IsAreaModule(w.id)) && Names.L(w.id) is string nm) {
                            // ModuleId and BaseName are set together, so a non-null ModuleId means
                            // a name was found and both passes can stop.
                            a.ModuleId = w.id; a.BaseName = nm;
                            break;
                        }
                    if (a.ModuleId != null) break;
                }
                // A rectangle with no named object at its corner falls back to the generic area
                // word.
                if (a.BaseName.Length == 0) a.BaseName = GraveText.Get("area");
                s.Areas.Add(a);
            }
            // Areas in order: top to bottom, then left to right.
            s.Areas.Sort((a, b) => {
                // Higher y comes first, then lower x; positions are compared after quarter
                // rounding.
                int c = Round4(b.Rect.y).CompareTo(Round4(a.Rect.y));
                return c != 0 ? c : Round4(a.Rect.x).CompareTo(Round4(b.Rect.x));
            });
            // Areas sharing a name are numbered in that order.
            var kinds = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts how many areas share each base name, so only names used more than once get a
            // number.
            foreach (GraveArea a in s.Areas) kinds[a.BaseName] = kinds.TryGetValue(a.BaseName, out int n) ? n + 1 : 1;
            var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
            // Rank is the area's place in sorted order, which the grave sort uses; Number counts
            // 1, 2, … per base name in that order. For example, two areas named Crypt and one
            // named Garden become Crypt 1, Crypt 2 and Garden through the grave_n format.
            for (int i = 0; i < s.Areas.Count; i++) {
                GraveArea a = s.Areas[i];
                a.Rank = i;
                a.Number = numbers.TryGetValue(a.BaseName, out int n) ? n + 1 : 1;
                numbers[a.BaseName] = a.Number;
                a.Name = kinds[a.BaseName] > 1 ? GraveText.Format("grave_n", a.BaseName, a.Number) : a.BaseName;
            }
        }

        private static void ReadGraves(WorldZoneData zone, GraveyardSnapshot s) {
            // Guids listed in the zone's customQualityWgoDataList; a grave not among them gets
            // Counted false and matches the "outside" attention key.
            var counted = new HashSet<Guid>();
            foreach (SGuid g in zone.customQualityWgoDataList) if (!SGuid.IsNullOrEmpty(g)) counted.Add(g.Guid);
            foreach (SGuid g in zone.wgoDataList) {
                WgoData w = MainGame.WorldData.GetWgoData(g);
                WGODef d = w != null ? GameBalance.Me.GetDataOrNull<WGODef>(w.id) : null;
                if (w == null || d == null) continue;
                // Only graves: the graves group, or a filled grave.
                if (d.wgoGroup != GravesGroup && w.id != GroundGrave) continue;
                // UidText falls back to an empty string so the sort's last tie-breaker and Get
                // always have a string to compare.
                var item = new GraveInfo {
                    Uid = w.UniqueId,
                    UidText = w.UniqueId?.Id ?? "",
                    WgoId = w.id,
                    State = StateOf(w.id),
                    Position = w.Position,
                    Counted = w.UniqueId != null && counted.Contains(w.UniqueId.Guid)
                };
                // A definition whose quality is not empty or a plain number marks the grave
                // unknown, and its DefQuality stays 0.
                if (!PureQuality(d, out item.DefQuality)) item.Unknown = true;
                // Only a filled grave reads its inventory; every other state keeps its
                // definition's quality unchanged.
                if (item.State == GraveState.Grave) {
                    ReadGraveItems(w, item);
                    // The decoration minus the red skulls is capped above by the white skulls. For
                    // example, DefQuality 0, Decor 10, Red 3 and White 5 give clamp(7, -999, 5) =
                    // 5, and Over reports the 2 taken back.
                    item.Quality = item.DefQuality + Mathf.Clamp(item.Decor - item.Red, -999, item.White);
                } else item.Quality = item.DefQuality;

                // Which area the grave stands in: the first whose rectangle holds it.
                var at = new Vector2(w.Position.x, w.Position.z);
                // Rectangles are checked in sorted area order, so where they overlap the grave
                // goes to the topmost, leftmost area.
                item.Area = s.Areas.Find(x => x.Rect.Contains(at));
                s.Graves.Add(item);
            }
            // Graves in order: area, then top to bottom, left to right, then id.
            s.Graves.Sort((a, b) => {
                // Graves without an area sort after every area, as if ranked int.MaxValue, and
                // form one numbered group at the end.
                int c = (a.Area?.Rank ?? int.MaxValue).CompareTo(b.Area?.Rank ?? int.MaxValue);
                if (c != 0) return c;
                c = Round4(b.Position.z).CompareTo(Round4(a.Position.z));
                if (c != 0) return c;
                c = Round4(a.Position.x).CompareTo(Round4(b.Position.x));
                return c != 0 ? c : string.CompareOrdinal(a.UidText, b.UidText);
            });
            // The game's own word for a grave is preferred; the page's text is the fallback when
            // the key has no translation.
            string word = Names.L("ui_grave") ?? GraveText.Get("grave");
            GraveArea group = null;
            bool first = true;
            int inside = 0;
            foreach (GraveInfo g in s.Graves) {
                // Because the list is sorted by area, each area's graves are contiguous, so the
                // counter restarts whenever the area changes, including at the move to the
                // area-less group.
                if (first || g.Area != group) { inside = 0; group = g.Area; first = false; }
                g.Number = ++inside;
                g.Name = GraveText.Format("grave_n", word, g.Number);
            }
        }

        /// The grave's state by its definition id.
        private static GraveState StateOf(string id) => id switch {
            GroundGrave => GraveState.Grave,
            "grave_body" => GraveState.Unburied,
            "grave_empty_place" => GraveState.Site,
            "grave_empty" => GraveState.Empty,
            "grave_exhume" => GraveState.Exhumed,
            _ => GraveState.Other
        };

        // Decorations and what lies in the grave: every item adds its quality, the
        // first gravetop and gravebot items are noted, and a body's contents add
        // their red and white skulls.
        private static void ReadGraveItems(WgoData w, GraveInfo g) {
            // A grave without an inventory container keeps Decor, Red and White at zero.
            Item container = w.Inventory?.Data;
            if (container?.Inventory == null) return;
            int red = 0, white = 0;
            foreach (Item it in container.Inventory) {
                if (it == null || it.IsEmpty) continue;
                ItemDef d = Names.Item(it.id);
                // An item whose definition is not found marks the grave unknown and adds nothing.
                if (d == null) { g.Unknown = true; continue; }
                // Every item adds its quality to Decor, bodies included, not only tops and fences.
                g.Decor += d.quality;
                // The else branch means an item in both groups is noted only as a top; only the
                // first top and the first fence are kept.
                if (d.itemGroupIds.Contains(TopGroup) && g.TopId == null) { g.TopId = d.id; g.TopQ = d.quality; }
                else if (d.itemGroupIds.Contains(FenceGroup) && g.FenceId == null) { g.FenceId = d.id; g.FenceQ = d.quality; }
                if (!d.itemGroupIds.Contains(BodyGroup)) continue;
                g.HasBody = true;
                if (it.Inventory == null) continue;
                // Only the contents of a body item are searched for skulls; each one adds its
                // skull counts times its stack Count.
                foreach (Item r in it.Inventory) {
                    ItemDef rd = r == null || r.IsEmpty ? null : Names.Item(r.id);
                    if (rd == null || rd.redSkulls == 0 && rd.whiteSkulls == 0) continue;
                    red += rd.redSkulls * r.Count; white += rd.whiteSkulls * r.Count;
                }
            }
            // Each total is clamped to 0..999 before it is stored.
            g.Red = Mathf.Clamp(red, 0, 999);
            g.White = Mathf.Clamp(white, 0, 999);
        }

        // True when the definition's quality is empty or a plain number.
        internal static bool PureQuality(WGODef def, out float value) {
            // Null or whitespace-only quality counts as pure with value 0; otherwise the result of
            // Expr.TryPure decides.
            value = 0;
            if (def.quality == null || Expr.Raw(def.quality).Trim().Length == 0) return true;
            return Expr.TryPure(def.quality, out value);
        }

        // ---- Quality of a placed object ------------------------------------------

        /// A placed object's quality: its definition's quality formula, plus the
        /// quality its own inventory adds when considerInventoryQuality is set.
        /// Null when the formula reads something the page does not know; the
        /// detail names it.
        internal static float? ObjectQuality(WgoData w, WGODef def, out string detail) {
            // The detail stays empty for a plain or empty formula; other paths fill it with the
            // formula or with the reason it could not be computed.
            detail = "";
            // A filled grave uses the same rule as ReadGraves, with a fresh GraveInfo; its
            // considerInventoryQuality flag is not applied here, since its items already count in
            // Decor.
            if (w.id == GroundGrave) {       // a filled grave: its base plus what lies in it
                var g = new GraveInfo();
                PureQuality(def, out g.DefQuality);
                ReadGraveItems(w, g);
                return g.DefQuality + Mathf.Clamp(g.Decor - g.Red, -999, g.White);
            }
            // A fighter counts its gear, not a formula; left unknown.
            if (w.id.StartsWith("npc_town_barracks_mercenary", StringComparison.Ordinal) || IsFighter(w)) {
                // Mercenaries are matched by id prefix, and any other fighter by the military base
                // data.
                detail = "a fighter (mercenary or military base): the game counts its gear";
                return null;
            }
            string raw = Expr.Raw(def.quality).Trim();
            float q;
            // The checks run in order: empty means 0, a plain number, a formula that reads only
            // PPar values, then the church formula; any other formula returns null.
            if (raw.Length == 0) q = 0;
            else if (Expr.TryPure(def.quality, out q)) { }
            else if (OnlyPlayerReads(def.quality) && Expr.TryEval(def.quality, PlayerLookup, out q))
                detail = "formula " + raw;
            else if (raw.Replace(" ", "") == "GetChurchObjectQuality()") {   // the choir and the organ
                // A null church result also returns null; otherwise the church value goes on to
                // the inventory step like any other quality.
                int? cq = ChurchObjectQuality(w, out detail);
                if (cq == null) return null;
                q = cq.Value;
            } else {
                detail = "formula not computable: " + raw;
                return null;
            }
            // Items whose definition is not found add nothing here and do not mark the object
            // unknown.
            if (def.considerInventoryQuality) {
                Item c = w.Inventory?.Data;
                if (c?.Inventory != null)
                    foreach (Item it in c.Inventory) {
                        if (it == null || it.IsEmpty) continue;
                        ItemDef d = Names.Item(it.id);
                        if (d != null) q += d.quality;
                    }
            }
            return q;
        }

        private static bool IsFighter(WgoData w) {
            try {
                // Any exception while asking the military base counts as not a fighter.
                return MainGame.Instance.GameSave.militaryBaseData?.ContainsFighter(w, false) ?? false;
            } catch { return false; }
        }

        private static bool OnlyPlayerReads(LazyExpressionBase e) {
            // True also when the expression reads nothing at all.
            foreach ((string fn, string _) in Expr.ReadsOf(e)) if (fn != "PPar") return false;
            return true;
        }

        /// <summary>
        /// Resolves only PPar reads, through PlayerRes; any other function yields null.
        /// </summary>
        internal static readonly Expr.Lookup PlayerLookup = (function, name) =>
            function == "PPar" ? PlayerRes(name) : null;

        // The choir's and the organ's quality: the place's base constant plus, per
        // zombie inside, 7, 4 or 2 by its musician perk, else 1.
        internal static int? ChurchObjectQuality(WgoData w, out string detail) {
            // Starts from ChurchBase and adds one step per zombie item whose zombie is found in
            // Zombies.Current. For example, with a base of 5, a master musician and a zombie
            // without musician perks give 5 + 7 + 1 = 13 and a detail ending in "(+7, +1)".
            int baseQ = ChurchBase(w.id), q = baseQ;
            var listed = new List<string>();
            Item c = w.Inventory?.Data;
            if (c?.Inventory != null)
                foreach (Item it in c.Inventory) {
                    ItemDef d = it == null || it.IsEmpty ? null : Names.Item(it.id);
                    if (d == null || !d.itemGroupIds.Contains(ZombieGroup)) continue;
                    ZombieWgoData z = FindZombie(it.UniqueId);
                    // A zombie item with no matching zombie record adds nothing and is not listed.
                    if (z == null) continue;
                    int inc = ZombiePerk(z, "zperk_musician_master") > 0 ? 7
                            : ZombiePerk(z, "zperk_musician_advanced") > 0 ? 4
                            : ZombiePerk(z, "zperk_musician_basic") > 0 ? 2 : 1;
                    q += inc; listed.Add("+" + inc);
                }
            // The tip shows the base and how many zombies were counted, followed by each increment
            // in inventory order.
            detail = GraveText.Format("choir_tip", baseQ, listed.Count) + (listed.Count > 0 ? " (" + string.Join(", ", listed) + ")" : "");
            return q;
        }

        /// <summary>
        /// Any other id, or a missing constant, gives 0; ObjectOf in GraveDecor treats that 0 as no
        /// value.
        /// </summary>
        internal static int ChurchBase(string wgoId) =>
            wgoId == ChoirPlace ? GameBalance.Me.GetDataOrNull<ConstDef>(ChoirConst)?.IntValue ?? 0 :
            wgoId == OrganPlace ? GameBalance.Me.GetDataOrNull<ConstDef>(OrganConst)?.IntValue ?? 0 : 0;

        private static int ZombiePerk(ZombieWgoData z, string perk) {
            // A missing resource, a missing WorkerGameRes or an exception all read as 0, meaning
            // the perk is absent.
            try { return (int)(z.WorkerGameRes?.GetWithoutSystemsCheck(perk, 0) ?? 0); } catch { return 0; }
        }

        internal static ZombieWgoData FindZombie(SGuid uid) {
            if (ZombieRead.IsEmpty(uid)) return null;
            // The zombie is looked up by ZombieRead's key in the current zombie index; an empty
            // uid returns null without a lookup.
            return Zombies.Current.ByUid.TryGetValue(ZombieRead.Key(uid), out ZombieInfo z) ? z.Data : null;
        }

        /// <summary>
        /// Both fields are read by reflection; when AccessTools finds no field, the FieldInfo is
        /// null and the readers fall back to -1 or null.
        /// </summary>
        private static readonly FieldInfo MaxReached = AccessTools.Field(typeof(WorldZoneData), "maxReachedQuality");
        private static readonly FieldInfo PlayerResField = AccessTools.Field(typeof(PlayerData), "res");

        /// One player resource as the game sees it: a system's live value, or the
        /// stored amount. Empty when nothing reads.
        internal static float? PlayerRes(string name) {
            // Null means the value cannot be read, which OnlyPlayerReads formulas turn into an
            // unknown object quality.
            PlayerData d = MainGame.PlayerData;
            if (d == null || string.IsNullOrEmpty(name)) return null;
            try {
                if (!(PlayerResField?.GetValue(d) is GameRes res)) { Kit.WarnOnce("Almanac.graveyard.res", "The player's resources can't be read; the church numbers stay empty."); return null; }
                // When a system stands behind the name, a type that declares its own parameterless
                // Get is answered with null, and only one using GameResSystemBase's Get is asked
                // for its value; without a system, the stored amount is read with a default of 0.
                if (res.GameResSystems.TryGetValue(name, out GameResSystemBase sys) && sys != null)
                    return OverridesGet(sys.GetType()) ? null : sys.Get();
                return res.GetWithoutSystemsCheck(name, 0);
            } catch (Exception ex) { Kit.WarnOnce("Almanac.graveyard.res", "Reading a player resource failed: " + ex.Message); return null; }
        }

        /// <summary>
        /// Whether each system type has its own Get, checked by reflection once per type.
        /// </summary>
        private static readonly Dictionary<Type, bool> overridesGet = new Dictionary<Type, bool>();
        private static bool OverridesGet(Type type) {
            if (!overridesGet.TryGetValue(type, out bool over)) {
                MethodInfo m = type.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // A type whose public parameterless Get is missing or declared anywhere but
                // GameResSystemBase counts as overriding.
                over = m == null || m.DeclaringType != typeof(GameResSystemBase);
                overridesGet[type] = over;
            }
            return over;
        }

        /// The player's stored figure for a zone's quality.
        internal static float? LastWritten(string zoneId) {
            // Reads the stored resource named "wz_" plus the zone id; any failure, including a
            // missing player, returns null.
            try {
                return PlayerResField?.GetValue(MainGame.PlayerData) is GameRes res
                    ? res.GetWithoutSystemsCheck("wz_" + zoneId, 0) : null;
            } catch { return null; }
        }

        // ---- QUALITY zone measurement --------------------------------------------

        /// An object's game name: its own, its stem's without _place, or the name of
        /// a building that places it. Cached per language.
        internal static string ObjectName(string wgoId) {
            string lang = Recipes.Language;
            // A change of language clears every cached name, so names are looked up again in the
            // new language.
            if (nameLang != lang) { nameCache.Clear(); nameLang = lang; }
            // Null results are cached too, so an object without a name is not searched for again
            // until the language changes.
            return nameCache.TryGetValue(wgoId, out string n) ? n : (nameCache[wgoId] = FindObjectName(wgoId));
        }
        private static string nameLang;
        private static readonly Dictionary<string, string> nameCache = new Dictionary<string, string>(StringComparer.Ordinal);

        // An area module is an object whose building adds a QUALITY rectangle
        // (AddCustomRectToWZ) once built. Looked up once per session.
        private static bool IsAreaModule(string wgoId) {
            // Built on first use from every building whose after-building expressions contain an
            // AddCustomRectToWZ call; the set holds the building's wgoId.
            if (areaModules == null) {
                areaModules = new HashSet<string>(StringComparer.Ordinal);
                foreach (BuildingDef bd in GameBalance.Me.buildingDefs)
                    if (bd?.expressionAfterBuilding != null && !string.IsNullOrEmpty(bd.wgoId))
                        foreach (LazyExpression e in bd.expressionAfterBuilding)
                            if (Expr.Raw(e).Contains("AddCustomRectToWZ(")) { areaModules.Add(bd.wgoId); break; }
            }
            return areaModules.Contains(wgoId);
        }
        private static HashSet<string> areaModules;

        /// <summary>
        /// Tries the object's own name, then the stem's name when the id ends in _place, then the
        /// first building (other than ForPurch or System ones) that places this object, places an
        /// id starting with the stem and an underscore, or places an object that turns into this
        /// one on death. For example, x_place can take its name from a building placing x_small.
        /// </summary>
        private static string FindObjectName(string wgoId) {
            if (Names.L(wgoId) is string own) return own;
            string stem = wgoId.EndsWith("_place", StringComparison.Ordinal) ? wgoId.Substring(0, wgoId.Length - "_place".Length) : wgoId;
            if (stem != wgoId && Names.L(stem) is string stemName) return stemName;
            foreach (BuildingDef bd in GameBalance.Me.buildingDefs) {
                if (bd == null || string.IsNullOrEmpty(bd.wgoId) || bd.buildingMode == BuildingDef.BuildingMode.ForPurch || bd.buildingMode == BuildingDef.BuildingMode.System) continue;
                bool match = bd.wgoId == wgoId || (stem != wgoId && bd.wgoId.StartsWith(stem + "_", StringComparison.Ordinal));
                if (!match) { WGODef wd = GameBalance.Me.GetDataOrNull<WGODef>(bd.wgoId); match = wd != null && Expr.Raw(wd.replaceToWgoOnDie).Trim() == wgoId; }
                if (match && Names.L(bd.id) is string bn) return bn;
            }
            return null;
        }

        /// <summary>
        /// Unlisted groups fall to the generic word, except that negative objects in the church are
        /// called rubble.
        /// </summary>
        private static string GroupWord(string group, bool church, bool negative) =>
            group switch {
                "trees" => GraveText.Get("p_trees"),
                "stumps" => GraveText.Get("p_stumps"),
                "stones" => GraveText.Get("p_stones"),
                "bushes" or "collectable_bushes" => GraveText.Get("p_bushes"),
                _ when church && negative => GraveText.Get("p_rubble"),
                _ => GraveText.Get("p_other")
            };

        private static ZoneQuality Measure(WorldZoneData zone, GraveyardSnapshot s, bool isChurch) {
            // Without a zone definition, the icon falls back to the cross for the church and the
            // white skull for the yard, and the name falls back to the area name, then the raw id.
            WorldZoneDef def = GameBalance.Me.GetDataOrNull<WorldZoneDef>(zone.id);
            var q = new ZoneQuality { ZoneId = zone.id, Icon = def?.qualityIcon ?? (isChurch ? "cross" : "wskull"),
                QualityName = Names.L((def?.builderId) + "_d") ?? Names.AreaName(zone.id) ?? zone.id,
                Additional = zone.additionalQuality };
            // Best is -1 when the reflected field is absent or not an int; ReadGoals then judges
            // inspirations by the current total.
            try { q.Best = MaxReached?.GetValue(zone) is int m ? m : -1; } catch { q.Best = -1; }
            // A zone that is not a container returns with no parts, no bonus rows and no goals.
            if (!zone.IsContainer) return q;       // the game does not count this zone

            var parts = new Dictionary<string, QualityPart>(StringComparer.Ordinal);
            // Rows keep their first label and attention key; a later call with the same key
            // returns the existing row unchanged.
            QualityPart bucket(string key, string label, string attention = null) {
                if (!parts.TryGetValue(key, out QualityPart p)) { p = new QualityPart { Key = key, Label = label, AttentionKey = attention }; parts[key] = p; q.Parts.Add(p); }
                return p;
            }
            // The four grave rows are created ahead so they carry their attention keys; the calls
            // in the switch below reuse them, and any left at zero count are removed later.
            if (!isChurch) {
                bucket(GravesGroup, GraveText.Get("p_graves"));
                bucket("empty", Names.L("grave_empty") ?? GraveText.Get("p_empty"), "empty");
                bucket("unburied", GraveText.Get("p_unburied"), "unburied");
                bucket("sites", GraveText.Get("p_sites"), "sites");
            }
            // Graves by their id.
            var byGuid = new Dictionary<Guid, GraveInfo>();
            foreach (GraveInfo g in s.Graves) if (!SGuid.IsNullOrEmpty(g.Uid)) byGuid[g.Uid.Guid] = g;

            // A zone with QUALITY rectangles counts the objects registered in them;
            // otherwise every object in the zone.
            IEnumerable<SGuid> registered = def != null && def.hasCustomQualityZones
                ? zone.customQualityWgoDataList : zone.wgoDataList;
            // Each registered guid is resolved to its object and definition; unresolved ones are
            // skipped and not counted in Objects.
            foreach (SGuid g in registered) {
                    WgoData w = MainGame.WorldData.GetWgoData(g);
                    WGODef d = w != null ? GameBalance.Me.GetDataOrNull<WGODef>(w.id) : null;
                    if (w == null || d == null) continue;
                    q.Objects++;
                    if (!isChurch && (d.wgoGroup == GravesGroup || w.id == GroundGrave)) {
                        byGuid.TryGetValue(w.UniqueId?.Guid ?? Guid.Empty, out GraveInfo gi);
                        // A grave missing from the snapshot is valued through ObjectQuality, and 0
                        // when that is null too.
                        float gq = gi?.Quality ?? ObjectQuality(w, d, out _) ?? 0;
                        QualityPart p = (gi?.State ?? StateOf(w.id)) switch {
                            GraveState.Grave => bucket(GravesGroup, GraveText.Get("p_graves")),
                            GraveState.Empty => bucket("empty", Names.L("grave_empty") ?? GraveText.Get("p_empty")),
                            GraveState.Unburied => bucket("unburied", GraveText.Get("p_unburied")),
                            GraveState.Site => bucket("sites", GraveText.Get("p_sites")),
                            GraveState.Exhumed => bucket("exhumed", GraveText.Get("p_exhumed"), null),
                            _ => bucket("othergraves", GraveText.Get("p_other"))
                        };
                        p.Count++; p.Value += gq;
                        if (gi?.Unknown == true) { p.Unknown = true; q.Approx = true; q.Unknowns.Add(w.id + " (unknown item or formula in a grave)"); }
                        // The detail holds the id of the last grave counted into the row.
                        p.Detail = w.id;
                        q.Sum += gq;
                        continue;
                    }
                    // Every other object by its quality; the choir and the organ by the
                    // zombies playing in them.
                    float? qq = ObjectQuality(w, d, out string why);
                    // An object whose quality cannot be computed is counted in its row without a
                    // value, and the whole zone becomes approximate.
                    if (qq == null) {
                        // Counted with an unknowable value.
                        string k = "obj:" + (ObjectName(w.id) ?? GroupWord(d.wgoGroup, isChurch, false));
                        QualityPart p = bucket(k, ObjectName(w.id) ?? GroupWord(d.wgoGroup, isChurch, false));
                        p.Count++; p.Unknown = true;
                        p.Detail = w.id + ": " + why;
                        q.Approx = true; q.Unknowns.Add(w.id + " (" + why + ")");
                        continue;
                    }
                    // Objects worth exactly nothing are left out of the rows, though they are
                    // already counted in Objects.
                    if (Mathf.Approximately(qq.Value, 0)) continue;

                    q.Sum += qq.Value;
                    string nm = ObjectName(w.id);
                    bool neg = qq.Value < 0;
                    // A named object gets its own row unless it is negative and has a group; such
                    // objects, and unnamed ones, share a row per sign and group word. For example,
                    // a named stump of negative quality lands in the negative stumps row.
                    QualityPart part = nm != null && !(neg && !string.IsNullOrEmpty(d.wgoGroup))
                        ? bucket("obj:" + nm, nm)
                        : bucket((neg ? "neg:" : "pos:") + GroupWord(d.wgoGroup, isChurch, neg), GroupWord(d.wgoGroup, isChurch, neg));
                    part.Count++; part.Value += qq.Value;
                    // The detail collects the distinct object ids of the row, comma separated.
                    if (!part.Detail.Contains(w.id)) part.Detail += (part.Detail.Length > 0 ? "," : "") + w.id;
                    if (why.Length > 0) {
                        if (w.id == ChoirPlace || w.id == OrganPlace) {
                            // Each choir or organ appends its own detail line below the earlier
                            // ones; the text is captured into the closure.
                            string tip = (part.Tip != null ? part.Tip() + "\n" : "") + why;
                            part.Tip = () => tip;
                        }
                    }
                    // Only the yard counts negative objects and their sum into the snapshot.
                    if (!isChurch && neg) { s.Lowering++; s.LoweringSum += qq.Value; }
                }

            // Drops the grave rows created ahead that no grave filled.
            q.Parts.RemoveAll(p => p.Count == 0);
            // A part the objects add up to exactly nothing, but that is not unknown:
            // shown faded.
            foreach (QualityPart part in q.Parts) part.Dim = Mathf.Approximately(part.Value, 0) && !part.Unknown;
            // Grave rows first, then the rest by value, highest first.
            List<QualityPart> graves = q.Parts.FindAll(p => !p.Key.StartsWith("obj:", StringComparison.Ordinal)
                && !p.Key.StartsWith("pos:", StringComparison.Ordinal) && !p.Key.StartsWith("neg:", StringComparison.Ordinal));
            // Grave rows keep their creation order; every object row is sorted by value, highest
            // first.
            List<QualityPart> rest = q.Parts.FindAll(p => !graves.Contains(p));
            rest.Sort((a, b) => b.Value.CompareTo(a.Value));
            q.Parts.Clear(); q.Parts.AddRange(graves); q.Parts.AddRange(rest);
            // Bonus and goals come after the parts because goals read q.Total, which needs Sum.
            ReadBonus(zone, q);
            ReadGoals(zone, def, q);
            return q;
        }

        // Bonus quality that buildings add once built (WZAddAdditionalQuality) and
        // the inspirations a zone's quality levels add (AddInspiration), both read
        // from the definitions' expressions.
        private static readonly Regex InspirationCall = new Regex("AddInspiration\\(\\s*\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// Captures the target zone id and a signed integer, so WZAddAdditionalQuality("z", -3)
        /// yields ("z", -3).
        /// </summary>
        private static readonly Regex BonusCall = new Regex("WZAddAdditionalQuality\\(\\s*\"([^\"]+)\"\\s*,\\s*(-?\\d+)\\s*\\)", RegexOptions.Compiled);

        /// <summary>
        /// A bonus counts as built when its building is both unlocked and locked, the same test
        /// GraveDecor uses for upgrades.
        /// </summary>
        private static void ReadBonus(WorldZoneData zone, ZoneQuality q) {
            KnowledgeSystem k = Gates.Knowledge;
            int sum = 0;
            foreach ((string building, string target, int value) in BonusIndex()) {
                if (target != zone.id || k == null || !k.unlockedBuildings.Contains(building) || !k.lockedBuildings.Contains(building)) continue;
                q.BonusBuilt.Add((building, Names.L(building) ?? building, value));
                sum += value;
            }
            // The part of the zone's additional quality not explained by built bonuses; for
            // example, additional 12 with built bonuses of 5 and 3 leaves 4.
            q.OtherBonus = zone.additionalQuality - sum;
        }

        /// <summary>
        /// Built once from every building's after-building expressions, one entry per matching
        /// call; values that do not parse as integers are skipped, and Reset does not clear the
        /// list.
        /// </summary>
        internal static List<(string Building, string Target, int Value)> BonusIndex() {
            if (bonusIndex != null) return bonusIndex;
            bonusIndex = new List<(string, string, int)>();
            foreach (BuildingDef bd in GameBalance.Me.buildingDefs) {
                if (bd?.expressionAfterBuilding == null) continue;
                foreach (LazyExpression e in bd.expressionAfterBuilding)
                    foreach (Match mm in BonusCall.Matches(Expr.Raw(e)))
                        if (int.TryParse(mm.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                            bonusIndex.Add((bd.id, mm.Groups[1].Value, v));
            }
            return bonusIndex;
        }
        private static List<(string, string, int)> bonusIndex;

        private static void ReadGoals(WorldZoneData zone, WorldZoneDef def, ZoneQuality q) {
            KnowledgeSystem k = Gates.Knowledge;
            // The best reached, or the current total if higher.
            int best = Math.Max(q.Best, (int)q.Total);
            // Each level of the inspirations the zone adds: reached by the best
            // quality, the first one not reached marked as next.
            if (def != null && k != null)
                foreach (LazyExpression e in def.expressionsOnMaxQualityIncreased) {
                    // Only the first AddInspiration call in each expression is read.
                    Match mi = InspirationCall.Match(Expr.Raw(e));
                    if (!mi.Success) continue;
                    string idi = mi.Groups[1].Value;
                    // Hidden inspirations and ids missing from the level cache add no goals.
                    if (k.IsInspirationHidden(idi) || !GameBalance.Me.inspirationLevelsCache.TryGetValue(idi, out InspirationLevelData lvd)) continue;
                    bool higherUnknown = false;
                    foreach (InspirationDef qd in lvd.levels) {
                        // Levels without a localized name or a positive target are skipped.
                        if (Names.L(qd.id) is not string txt || qd.completionGoalValue <= 0) continue;        // the definition's own name
                        // Reached is judged by the best quality when it is known, else by the
                        // current total.
                        bool reached = q.Best >= 0 ? q.Best >= qd.completionGoalValue : q.Total >= qd.completionGoalValue;
                        q.Goals.Add(new GoalLine { Kind = "insp", Target = qd.completionGoalValue, Reached = reached,
                            Next = !reached && !higherUnknown, Text = GraveText.Format("goal_level", txt, q.Icon.FontIcon() + qd.completionGoalValue.ToString(CultureInfo.CurrentCulture)), Detail = qd.id });
                        // After the first unreached level, the flag stays set, so only that level
                        // is marked Next. For example, with levels 10, 25 and 50 and a best of 30,
                        // only 50 is Next.
                        higherUnknown |= !higherUnknown && !reached;
                    }
                }
            // Active quests whose finish check asks for this zone's quality, while
            // their phrase is unlocked and not black-listed.
            if (k != null) {
                // Quest goals match a finish requirement on the global resource "wz_" plus the
                // zone id, and are shown only while the quest is activated and its phrase is
                // unlocked and not black-listed.
                List<QuestData> qs = MainGame.Instance.GameSave.questSystemData?.questCollection?.quests;
                string zid = "wz_" + zone.id;
                foreach (QuestDef qd in GameBalance.Me.questDefs) {
                    List<QuestPhraseRequirement> reqs = qd?.finishCheck?.phraseReqs;
                    if (reqs == null) continue;
                    foreach (QuestPhraseRequirement r in reqs) {
                        if (r?.gameResAtom == null || r.entity != QuestPhraseRequirement.Entity.GlobalGameRes || r.gameResAtom.type != zid) continue;
                        QuestData live = qs?.Find(x => x != null && x.id == qd.id);
                        string phrase = qd.finishCheck.phrase ?? "";
                        bool open = live != null && live.status == QuestStatus.Activated && phrase.Length > 0 && k.unlockedPhrases.Contains(phrase) && !k.blackListPhrases.Contains(phrase);
                        if (!open || Names.L(qd.wgoNpcId) is not string who) continue;
                        // The target is rounded up, so a requirement of 49.5 becomes 50; reached
                        // is judged by the current total, not the best.
                        int goal = Mathf.CeilToInt(r.gameResAtom.value);
                        q.Goals.Add(new GoalLine { Kind = "quest", Target = goal, Reached = q.Total >= goal,
                            Text = GraveText.Format("goal_quest", who, q.QualityName, q.Icon.FontIcon() + goal.ToString(CultureInfo.CurrentCulture)), Detail = qd.id + " (" + phrase + ")" });
                    }
                }
            }
            // Added only for the zone with the achievement's id, and only when the achievement has
            // a localized name.
            if (zone.id == AchievementZone && Names.L(AchievementId) is string an)
                q.Goals.Add(new GoalLine { Kind = "ach", Target = AchievementGoal, Reached = best >= AchievementGoal, Text = GraveText.Format("goal_ach", an, q.Icon.FontIcon() + AchievementGoal.ToString(CultureInfo.CurrentCulture)), Detail = AchievementId });
        }
    }
}
