/*
 * Builds the rows of the Almanac's Achievements section by merging three sources: the balance's
 * achievement definitions give ids, texts and goals, the achievements system's save entries give
 * counts and completion, and Steam, reached only through reflection, gives ticks not yet in this
 * save. Rows() reuses the last list while the Almanac page stays open on the same section and
 * rebuilds otherwise, timing each build. A build first calls EnsureIndex once to learn which
 * non-count achievements some craft, town building or code constant awards, then reads the save,
 * checks Steam and turns each distinct definition into a row through RowOf. A Steam call that
 * throws turns Steam off for the rest of the session, and Reset drops only the cached list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.Data
{
    /// <summary>
    /// One achievement as the section shows it; Earned is true for either this save's tick or
    /// Steam's, and Progress is held within 0..Need for a count one and is 0 or 1 for any other.
    /// </summary>
    internal sealed class AchRow
    {
        internal string Id = "";
        internal string Name = "";
        internal string Desc = "";
        internal bool Countable;
        /// <summary>
        /// The goal: the definition's counter, at least 1, for a count achievement, and 1 for any
        /// other.
        /// </summary>
        internal int Need = 1;
        internal int Progress;
        internal bool InSave;
        internal bool Entry; // a save entry with this id exists (counter possibly still 0)
        /// <summary>Null when Steam was not asked or gave no answer.</summary>
        internal bool? OnSteam;
        /// <summary>
        /// Set by RowOf when a non-count achievement has no known open source or Steam marks it
        /// hidden; SecretWhy then holds "quest", "unknown" or "steam".
        /// </summary>
        internal bool Secret;
        internal string SecretWhy = "";

        internal bool Earned => InSave || OnSteam == true;
        /// <summary>
        /// Needs a count achievement not yet earned with at least one step done, for example 3 of
        /// 10.
        /// </summary>
        internal bool InProgress => !Earned && Countable && Progress > 0;
        /// <summary>A locked secret one stays out of sight unless all are shown.</summary>
        internal bool Hidden(bool showAll) => Secret && !Earned && !showAll;
    }

    /// <summary>
    /// The Achievements section's source:
    /// GameBalance.Me.achievementDefs for names, texts and goals; the game's
    /// achievements system save's entries for counts and this save's ticks;
    /// Steam for the ticks that are not there yet.
    /// </summary>
    internal static class Achievements
    {
        /// <summary>
        /// The list from the last build, handed out again by Rows() while the page has not moved.
        /// </summary>
        private static List<AchRow> cached;
        /// <summary>
        /// The AlmanacPage.Showing value the cached list was built under; -1 marks that no list is
        /// cached.
        /// </summary>
        private static int cachedShowing = -1;

        internal static bool SteamAvailable { get; private set; }

        internal static void Reset() { cached = null; cachedShowing = -1; }

        internal static List<AchRow> Rows()
        {
            // The cache is reused only while the page is open on the same section, so closing or
            // switching the page makes the next call rebuild and pick up new save or Steam state.
            if (cached != null && Almanac.UI.AlmanacPage.IsShown && cachedShowing == Almanac.UI.AlmanacPage.Showing)
                return cached;
            var clock = Stopwatch.StartNew();
            List<AchRow> rows = Build();
            // ElapsedTicks are Stopwatch ticks, which LastBuildMs converts with
            // Stopwatch.Frequency.
            lastBuildTicks = clock.ElapsedTicks;
            cached = rows;
            cachedShowing = Almanac.UI.AlmanacPage.Showing;
            return rows;
        }

        // The time the last whole build took.
        private static long lastBuildTicks;
        /// <summary>
        /// For example 2,500,000 ticks at a frequency of 10,000,000 per second gives 250 ms.
        /// </summary>
        internal static double LastBuildMs => lastBuildTicks * 1000d / Stopwatch.Frequency;

        /// <summary>
        /// Left is the row count minus Earned, so 40 rows with 12 earned give Left 28; InProgress
        /// counts only rows not earned that are in progress and not hidden under showAll.
        /// </summary>
        internal static (int Shown, int Earned, int Left, int InProgress) Counts(List<AchRow> rows, bool showAll = true)
        {
            int earned = 0, inProgress = 0;
            foreach (AchRow r in rows)
            {
                if (r.Earned) earned++;
                else if (r.InProgress && !r.Hidden(showAll)) inProgress++;
            }
            return (rows.Count, earned, rows.Count - earned, inProgress);
        }

        private static List<AchRow> Build()
        {
            var rows = new List<AchRow>();
            // Outside a game or before the balance has definitions the empty list is returned, and
            // Rows() caches it like any other.
            if (!Gates.InGame || GameBalance.Me == null || GameBalance.Me.achievementDefs == null) return rows;
            EnsureIndex();
            Dictionary<string, (int Count, bool Done)> save = ReadSave();
            bool steam = SteamReady();
            SteamAvailable = steam;
            // The map of Steam's hidden flags is fetched once, and only when Steam is ready.
            if (steam) EnsureSteamHidden();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (AchievementDefinition def in GameBalance.Me.achievementDefs)
            {
                // Null or id-less definitions are skipped, and for a repeated id only the first
                // definition makes a row.
                if (def == null || string.IsNullOrEmpty(def.id) || !seen.Add(def.id)) continue;
                try
                {
                    AchRow row = RowOf(def, save, steam);
                    if (row != null) rows.Add(row);
                }
                catch (Exception ex)
                {
                    // A failing definition is left out with a warning logged once per id, so one
                    // bad entry does not empty the section.
                    Kit.WarnOnce("Almanac.ach.row." + def.id,
                        "Reading the achievement " + def.id + " failed; it is left out. " + ex.Message);
                }
            }
            return rows;
        }

        private static AchRow RowOf(AchievementDefinition def, Dictionary<string, (int, bool)> save, bool steam)
        {
            // The name sits under the id and the description under the id plus "_d"; a null from
            // either drops the row.
            string name = Names.L(def.id);
            string desc = Names.L(def.id + "_d");
            if (name == null || desc == null)
            {
                Kit.WarnOnce("Almanac.ach.text." + def.id,
                    "The achievement " + def.id + " has no name or description in the game's texts; it is left out.");
                return null;
            }
            var row = new AchRow
            {
                Id = def.id,
                Name = name,
                Desc = desc,
                Countable = def.AchievementType == AchievementType.Count,
            };
            // A count definition with counter 0 still needs 1.
            row.Need = row.Countable ? Math.Max(1, def.counter) : 1;
            if (save.TryGetValue(def.id, out (int Count, bool Done) s))
            {
                row.Entry = true;
                // A saved count of 15 against a Need of 10 shows 10, and a negative count shows 0.
                row.Progress = row.Countable ? Mathf.Clamp(s.Count, 0, row.Need) : (s.Done ? 1 : 0);
                // A count achievement is earned in this save by its done flag or by its count
                // reaching Need, even while the flag is still false.
                row.InSave = s.Done || (row.Countable && s.Count >= row.Need);
                if (row.InSave && !row.Countable) row.Progress = 1;
            }
            // OnSteam stays null when Steam is not ready, and SteamEarned can also give null when
            // the call throws.
            if (steam) row.OnSteam = SteamEarned(def.id);
            // A count one is always shown; a non-count one stays secret
            // unless the game's balance or code awards it somewhere.
            if (!row.Countable && !openSource.ContainsKey(def.id))
            {
                row.Secret = true;
                // A quest-awarded id stays secret like an unknown one; only the note differs.
                row.SecretWhy = questUnlocked.Contains(def.id) ? "quest" : "unknown";
            }
            // Steam's own "hidden" display attribute makes it secret too.
            if (steamHidden != null && steamHidden.TryGetValue(def.id, out bool steamHide) && steamHide && !row.Secret)
            {
                row.Secret = true;
                row.SecretWhy = "steam";
            }
            return row;
        }

        // Which of the game's achievements its balance or code awards, and how:
        // "craft"/"townBuilding" (an AchUnlock expression run when an item is
        // made) or "const" (a constant of the achievements system holds the id).
        // Ids an AchUnlock expression in a quest awards are kept apart; those
        // stay secret with the note "quest".
        private static Dictionary<string, string> openSource;
        private static HashSet<string> questUnlocked;
        /// <summary>
        /// Takes the first quoted argument of AchUnlock in single or double quotes, allowing
        /// spaces, so AchUnlock( "x" ) yields x.
        /// </summary>
        private static readonly Regex UnlockPattern = new Regex(@"AchUnlock\(\s*[""']([^""']+)[""']\s*\)", RegexOptions.Compiled);

        private static void EnsureIndex()
        {
            // Both sets are built once and then kept; Reset does not clear them.
            if (openSource != null && questUnlocked != null) return;
            var open = new Dictionary<string, string>(StringComparer.Ordinal);
            var quest = new HashSet<string>(StringComparer.Ordinal);
            GameBalance b = GameBalance.Me;
            try
            {
                foreach (CraftDef c in b.craftDefs ?? new List<CraftDef>())
                    AddUnlocks(c?.onCraftEndExpressions, id => open[id] = open.TryGetValue(id, out string w) ? w : "craft");
                foreach (TownBuildingDef t in b.townBuildingDefs ?? new List<TownBuildingDef>())
                    AddUnlocks(t?.onCraftEndExpressions, id => open[id] = open.TryGetValue(id, out string w) ? w : "townBuilding");
                // Quest unlocks go to their own set, so an id only a quest awards stays out of
                // openSource and stays secret.
                foreach (QuestDef q in b.questDefs ?? new List<QuestDef>())
                    if (q != null)
                    {
                        AddUnlocks(q.execExpressionsStart, id => quest.Add(id));
                        AddUnlocks(q.execExpressionsStartFail, id => quest.Add(id));
                        AddUnlocks(q.execExpressionsFinish, id => quest.Add(id));
                    }
            }
            catch (Exception ex)
            {
                // If indexing throws part way, the ids found so far in both collections are still
                // kept below.
                Kit.WarnOnce("Almanac.ach.index", "Indexing the achievements' unlocks failed; the story ones stay secret. " + ex.Message);
            }
            // const-awarded: a definition's id written as a string constant
            // of the game's achievements system.
            try
            {
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (AchievementDefinition d in b.achievementDefs ?? new List<AchievementDefinition>())
                    if (d != null && !string.IsNullOrEmpty(d.id)) ids.Add(d.id);
                // Only public static fields of AchievementsSystem are looked at.
                foreach (FieldInfo f in typeof(AchievementsSystem).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // Only compile-time string constants are read; GetRawConstantValue gives their
                    // literal without an instance.
                    if (!f.IsLiteral || f.FieldType != typeof(string)) continue;
                    // A constant counts only if it equals a defined id that no expression has
                    // already given a source.
                    if (f.GetRawConstantValue() is string value && ids.Contains(value) && !open.ContainsKey(value))
                        open[value] = "const";
                }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.ach.consts", "Reading the achievements' code unlocks failed; those stay secret. " + ex.Message);
            }
            openSource = open;
            questUnlocked = quest;
        }

        private static void AddUnlocks(List<LazyExpression> list, Action<string> add)
        {
            if (list == null) return;
            foreach (LazyExpression expr in list)
            {
                string text = Expr.Raw(expr);
                // A cheap substring test skips the regex for expressions that cannot award
                // anything.
                if (text.IndexOf("AchUnlock", StringComparison.Ordinal) < 0) continue;
                foreach (Match m in UnlockPattern.Matches(text))
                    add(m.Groups[1].Value);
            }
        }


        // The game's own save: its achievements system's entries, one
        // (id, countProgress, isCompleted) per tracked achievement.
        private static Dictionary<string, (int, bool)> ReadSave()
        {
            // Keys compare ordinally, as the definitions' ids do in Build.
            var save = new Dictionary<string, (int, bool)>(StringComparer.Ordinal);
            IList list = Datas();
            if (list == null) return save;
            foreach (object element in list)
            {
                if (element == null) continue;
                if (!Resolve(element.GetType())) continue;
                var id = idField.GetValue(element) as string;
                // For a repeated id only the first entry is kept.
                if (string.IsNullOrEmpty(id) || save.ContainsKey(id)) continue;
                // GetValue boxes the int and the bool.
                int count = 0;
                // A value of another type leaves the count at 0, and likewise done stays false.
                if (progressField.GetValue(element) is int i) count = i;
                bool done = false;
                if (completedField.GetValue(element) is bool d && d) done = true;
                save[id] = (count, done);
            }
            return save;
        }

        /// <summary>
        /// The non-public list field is looked up once when the class initializes; null means it
        /// was not found.
        /// </summary>
        private static readonly FieldInfo DatasField = AccessTools.Field(typeof(AchievementsSystem), "achievementDatas");

        private static IList Datas()
        {
            AchievementsSystem sys = Gates.InGame ? MainGame.Instance.GameSave.achievementsSystem : null;
            if (sys == null) return null;
            if (DatasField == null)
            {
                Kit.WarnOnce("Almanac.ach.field", "The game's achievement list was not found (game update?): this save's progress shows as 0.");
                return null;
            }
            // A value that is not an IList gives null, which ReadSave treats as no entries.
            return DatasField.GetValue(sys) as IList;
        }

        private static Type elementType;
        private static FieldInfo idField, progressField, completedField;

        /// <summary>
        /// The three fields are cached for the last element type seen and looked up again only when
        /// the type changes; if one is missing, every element of that type is skipped.
        /// </summary>
        private static bool Resolve(Type t)
        {
            if (t == elementType) return idField != null && progressField != null && completedField != null;
            elementType = t;
            idField = AccessTools.Field(t, "id");
            progressField = AccessTools.Field(t, "countProgress");
            completedField = AccessTools.Field(t, "isCompleted");
            bool ok = idField != null && progressField != null && completedField != null;
            if (!ok)
                Kit.WarnOnce("Almanac.ach.entry", "The game's achievement entries (" + t.Name + ") changed (game update?): this save's progress shows as 0.");
            return ok;
        }

        // Steam, the second source (the steamworks.net methods are looked up,
        // not referenced, so a game without them loads and a missing one only
        // leaves Steam out).
        private static bool steamResolved, steamBroken;
        private static FieldInfo steamInstanceField, steamInitField;
        private static MethodInfo getAchievement, getDisplayAttribute;
        private static Dictionary<string, bool> steamHidden;
        private static string steamLastError = "";

        private static bool SteamReady()
        {
            if (steamBroken) return false;
            // Lookup happens on the first call only; if the needed members are missing,
            // steamBroken makes every later call return false at once.
            if (!steamResolved)
            {
                steamResolved = true;
                try
                {
                    // SteamManager is looked for in the assembly that holds LLBase.
                    Type steamManager = typeof(LLBase).Assembly.GetType("SteamManager");
                    steamInstanceField = steamManager != null ? AccessTools.Field(steamManager, "s_instance") : null;
                    steamInitField = steamManager != null ? AccessTools.Field(steamManager, "m_bInitialized") : null;
                    // An assembly-qualified name; GetType gives null when that assembly is not
                    // loaded.
                    Type userStats = Type.GetType("Steamworks.SteamUserStats, com.rlabrecque.steamworks.net");
                    getAchievement = userStats?.GetMethod("GetAchievement", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(string), typeof(bool).MakeByRefType() }, null);
                    getDisplayAttribute = userStats?.GetMethod("GetAchievementDisplayAttribute", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(string), typeof(string) }, null);
                }
                catch (Exception e) { steamLastError = e.Message; }
                // A missing display-attribute method is not fatal: it only leaves the hidden flags
                // out.
                if (steamInstanceField == null || steamInitField == null || getAchievement == null)
                {
                    steamBroken = true;
                    steamLastError = steamLastError.Length > 0 ? steamLastError : "SteamManager or SteamUserStats.GetAchievement not found";
                    Kit.WarnOnce("Almanac.ach.steam", "Steam's achievement reads were not found (" + steamLastError + "): the Achievements section shows this save only.");
                    return false;
                }
            }
            try
            {
                var m = steamInstanceField.GetValue(null) as UnityEngine.Object;
                // Ready only when the SteamManager instance exists and its initialized flag is
                // true; UnityEngine.Object's null check also treats a destroyed instance as
                // absent.
                return m != null && steamInitField.GetValue(m) is bool ok && ok;
            }
            catch (Exception e)
            {
                // A failure here only makes this build skip Steam; it does not turn Steam off.
                steamLastError = e.Message;
                return false;
            }
        }

        private static bool? SteamEarned(string id)
        {
            if (steamBroken || getAchievement == null) return null;
            try
            {
                // The array carries the out bool: Invoke writes the achieved value back into
                // args[1].
                object[] args = { id, false };
                // When the call itself returns false the row gets false, not null.
                if (!(getAchievement.Invoke(null, args) is bool ok && ok)) return false;
                return args[1] is bool achieved && achieved;
            }
            catch (Exception e) { BreakSteam(e); return null; }
        }

        private static void EnsureSteamHidden()
        {
            if (steamHidden != null || steamBroken || getDisplayAttribute == null) return;
            var map = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                foreach (AchievementDefinition def in GameBalance.Me.achievementDefs)
                {
                    if (def == null || string.IsNullOrEmpty(def.id) || map.ContainsKey(def.id)) continue;
                    // Steam's "hidden" attribute counts as set only when it is the string "1";
                    // anything else, null included, is not hidden.
                    map[def.id] = getDisplayAttribute.Invoke(null, new object[] { def.id, "hidden" }) as string == "1";
                }
                // The map is stored only after every lookup succeeds, so a throw leaves
                // steamHidden null.
                steamHidden = map;
            }
            catch (Exception e) { BreakSteam(e); }
        }

        /// <summary>
        /// Turns Steam off for the rest of the session and clears SteamAvailable; the inner
        /// exception is preferred because Invoke wraps a thrown exception in
        /// TargetInvocationException.
        /// </summary>
        private static void BreakSteam(Exception ex)
        {
            steamBroken = true;
            SteamAvailable = false;
            steamLastError = (ex.InnerException ?? ex).Message;
            Kit.WarnOnce("Almanac.ach.steamcall", "Reading achievements from Steam failed (" + steamLastError + "): this session shows this save only.");
        }
    }
}
