using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using LazyExpressions;
using NodeCanvas.Framework;
using UnityEngine;

namespace Almanac.Data;

/// <summary>
/// What is known and coming on each day of the week.
/// </summary>
internal static class Week
{
    private enum Kind
    {
        Tutorial,
        Quest,
        Reply,
        Available
    }

    private sealed class RawLine
    {
        internal RawLine(Kind kind, string text, Sprite icon, string source)
        {
            Kind = kind;
            Text = text;
            Icon = icon;
            Source = source;
        }

        internal Kind Kind { get; }
        internal string Text { get; }
        internal Sprite Icon { get; }

        /// <summary>Where the line came from, for the log. It never reaches a screen.</summary>
        internal string Source { get; }
    }

    /// <summary>Tutorial texts name their day with a sprite tag; this is such a tag.</summary>
    private static readonly Regex SpriteTag = new(
        "<sprite\\b[^>]*?\\bname\\s*=\\s*\"?([^\"\\s>]+)\"?[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>An NPC's own phrase for a day that is found out by talking ("Answer Data" nodes).</summary>
    private static readonly Dictionary<string, Func<string>> ReplyTexts = new(StringComparer.Ordinal)
    {
        // "first the armband, good; then pretend you do not know".
        ["34_port_looters_order_1"] = () => Fill(
            "week_looters",
            WeekText.Get("week_davy"), Names.AreaName("port_tavern"), Names.L("keys_looters"),
            OrList("34_port_looters_order_0", "34_port_looters_order_6", "34_port_looters_order_7",
                "34_port_looters_order_8", "34_port_looters_order_9")),

        // "come back tomorrow, by then I will have scrolls".
        ["get_new_people"] = () => Fill(
            "week_new_people",
            WeekText.Get("week_scrolls"), Names.L("npc_tavern_owner"), Names.AreaName("port_tavern")),

        // "go to the crossroads and take a good look at the corpses".
        ["nun_asking_about_corpses_ask"] = () => Fill(
            "week_nun",
            WeekText.Get("week_agatha"), Names.AreaName("crossroads"),
            OrList("nun_asking_about_corpses_no", "nun_asking_about_corpses_few", "nun_asking_about_corpses_many")),
    };

    /// <summary>
    /// A text whose day's thing is said again in our own, shorter wording, by the text's key.
    /// </summary>
    private static readonly Dictionary<string, string> Rewordings = new(StringComparer.Ordinal)
    {
        ["tut_pr_machine_charge"] = "week_say_pr_machine",
        ["quest_closed_63_swamp_goddess_speak_d"] = "week_say_goddess",
        ["tut_resurrection_device"] = "week_say_resurrection",
    };

    private static List<(string id, int number)> days;
    private static List<(string pageId, string token)> pageTokens;
    private static bool scanFailed;

    /// <summary>SetPPar("name", value) behind a day's boolean SetPPar logics.</summary>
    private static readonly Regex SetPPar = new(
        "^\\s*SetPPar\\(\\s*\"([^\"]+)\"\\s*,\\s*(-?\\d+(?:\\.\\d+)?)\\s*\\)\\s*;?\\s*$", RegexOptions.Compiled);

    private static Dictionary<string, List<Window>> windows;
    private static LL english;
    private static Dictionary<string, int> englishIndex;
    private static bool englishTried;
    private static readonly Dictionary<Type, bool> pureGet = new();

    /// <summary>When the NPC scripts were last scanned for day-locked replies.</summary>
    private static float replyScanAt = -1000f;

    /// <summary>Quest id that unlocks a phrase, by phrase id: the index is built once, from the game's data.</summary>
    private static Dictionary<string, QuestDef> unlockedBy;

    /// <summary>Quest whose scripts start a quest, by started quest id.</summary>
    private static Dictionary<string, QuestDef> startedBy;
    private static readonly Regex UnlockPhraseCall =
        new(@"\bUnlockPhrase\(\s*""([^""]+)""\s*\)", RegexOptions.Compiled);
    private static readonly Regex StartQuestCall =
        new(@"\bStartQuest\(\s*""([^""]+)""\s*\)", RegexOptions.Compiled);
    private static HashSet<string> scriptsSeen;
    private static HashSet<string> scriptsWithoutGraph;
    private static List<ReplyLock> replyLocks;
    private static double replyScanMs;
    private static readonly FieldInfo TutorialPages = AccessTools.Field(typeof(UITutorialWindow), "pages");
    private static readonly FieldInfo HudWheel = AccessTools.Field(typeof(HUD), "wheel");
    private static readonly FieldInfo WheelDayIcons = AccessTools.Field(typeof(UIHUDWheel), "dayIcons");
    private static readonly FieldInfo PlayerResField = AccessTools.Field(typeof(PlayerData), "res");
    private static readonly FieldInfo ScriptsManagerField = AccessTools.Field(typeof(WgoDataScriptsManager), "cachedInstance");

    /// <summary>One NPC phrase that names a day, with the condition that decides whether it shows.</summary>
    private sealed class ReplyLock
    {
        internal ReplyLock(string script, string wgoId, string zone, string reply, string day, bool lockedByDefault)
        {
            Script = script;
            WgoId = wgoId;
            Zone = zone;
            Reply = reply;
            Day = day;
            LockedByDefault = lockedByDefault;
        }

        internal string Script { get; }
        internal string WgoId { get; }
        internal string Zone { get; }
        internal string Reply { get; }
        internal string Day { get; }

        /// <summary>True: locked until its phrase is unlocked.</summary>
        internal bool LockedByDefault { get; }
    }

    /// <summary>A day's boolean SetPPar logic: open at time start, closed from time end.</summary>
    private sealed class Window
    {
        internal Window(string day, string name, float start, float end, string openLogic, string closeLogic)
        {
            Day = day;
            Name = name;
            Start = start;
            End = end;
            OpenLogic = openLogic;
            CloseLogic = closeLogic;
        }

        internal string Day { get; }
        internal string Name { get; }
        internal float Start { get; }
        internal float End { get; }
        internal string OpenLogic { get; }
        internal string CloseLogic { get; }
    }

    /// <summary>Parsed result for one text key: its day ids and its text.</summary>
    private sealed class Parsed
    {
        internal string Text;
        internal bool FromEnglish;
        internal readonly List<string> Days = new();
    }

    /// <summary>
    /// Parsed texts, by key, for the current language: parsing once keeps the repeated week
    /// calculations cheap.
    /// </summary>
    private static readonly Dictionary<string, Parsed> parsed = new(StringComparer.Ordinal);
    private static string parsedLanguage;

    // The merged table, built once per frame (the distance check and the screen both ask for it).
    private static Dictionary<string, List<RawLine>> table;
    private static int tableFrame = -1;
    private static string tableLanguage;

    internal static List<WeekDay> Days()
    {
        var result = new List<WeekDay>();
        if (!Gates.InGame)
            return result;
        try
        {
            EnvironmentData environment = MainGame.Instance.GameSave.environmentData;
            List<(string id, int number)> order = AllDays();
            Dictionary<string, List<RawLine>> lines = Build();
            int today = environment.Day;
            int diff = environment.GetDiffInDaysBetweenCurrentAndNext();
            for (int i = 0; i < order.Count; i++)
            {
                // Two days from now is the day after the next one, which the game can ask by number;
                // the other numbers are walked from the current day and wrap around the week by themselves.
                int number = i switch
                {
                    0 => environment.CurrentDayNumber,
                    1 => environment.NextDayNumber,
                    _ => environment.GetDayNumberFromDay(today + diff + i - 1)
                };
                string id = IdOf(number);
                // An unknown number drops its row, so the list can hold fewer days than the week.
                if (id == null)
                {
                    Kit.WarnOnce("Almanac.week.number." + number,
                        $"The game's day number {number} has no day id; that row is left out.");
                    continue;
                }

                result.Add(Make(id, number, i == 0, i == 1, lines));
            }
        }
        catch (Exception ex)
        {
            // Rows added before the failure are still returned.
            Kit.WarnOnce("Almanac.week.days", "Reading the week failed: " + ex.Message);
        }

        return result;
    }

    /// <summary>One day on its own, for the distance check and the day window.</summary>
    internal static WeekDay Day(string dayId)
    {
        if (!Gates.InGame || string.IsNullOrEmpty(dayId))
            return null;
        try
        {
            int? number = NumberOf(dayId);
            if (number == null)
                return null;
            EnvironmentData environment = MainGame.Instance.GameSave.environmentData;
            // Today and tomorrow follow from comparing numbers with the game's current and next
            // day.
            return Make(dayId, number.Value, number.Value == environment.CurrentDayNumber,
                number.Value == environment.NextDayNumber, Build());
        }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.week.day", "Reading a day failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The day's name from the week's own texts; empty when there is none.
    /// </summary>
    internal static string DayName(string dayId)
    {
        if (string.IsNullOrEmpty(dayId))
            return "";
        string token = "week_" + dayId;
        return WeekText.Has(token) ? WeekText.Get(token) : "";
    }

    internal static Sprite DayIcon(string dayId)
    {
        if (string.IsNullOrEmpty(dayId))
            return null;
        // The sprite collection is used when the wheel is absent or has no sprite by that name.
        return WheelIcon(dayId) ?? Names.Sprite(dayId);
    }

    /// <summary>Reads the tutorial pages ahead of time, while in a game.</summary>
    internal static void Prepare()
    {
        if (Gates.InGame)
            EnsureScan();
    }

    /// <summary>Forgets what belongs to the current save and screen.</summary>
    internal static void Reset()
    {
        // Days, windows, the quest index and the English table stay, since they come from the
        // game's data rather than the save.
        table = null;
        tableFrame = -1;
        tableLanguage = null;
        parsed.Clear();
        parsedLanguage = null;
        wheelIcons.Clear();
        wheelInstance = 0;
        scanFailed = false;
        scriptsSeen = null;
        scriptsWithoutGraph = null;
        replyLocks = null;
        replyScanAt = -1000f;
        replyScanMs = 0d;
    }

    private static WeekDay Make(string id, int number, bool today, bool tomorrow, Dictionary<string, List<RawLine>> lines)
    {
        var day = new WeekDay
        {
            DayId = id,
            Number = number,
            Name = DayName(id),
            Icon = DayIcon(id),
            Today = today,
            Tomorrow = tomorrow,

            // From the game's own save: whether the day's HUD sprite is unlocked.
            Revealed = IsRevealed(id)
        };
        // A day with no lines returns here, before its window is read, so it shows no window
        // status either.
        if (!lines.TryGetValue(id, out List<RawLine> rows))
            return day;

        // The day's one window, found by reading its boolean world logic: started at its start time,
        // ended at its end time. A day without one (or with several) shows no window line.
        Window window = WindowOf(id);
        foreach (RawLine raw in rows)
        {
            var line = new WeekLine { Text = raw.Text, Icon = raw.Icon, Source = raw.Source };
            // The status hangs on the day's first tutorial or 'available' line only. A day with
            // only quest or reply lines shows no window.
            if (window != null && (raw.Kind == Kind.Tutorial || raw.Kind == Kind.Available))
            {
                line.Status = StatusOf(window, today);
                window = null; // The line to hang it on: one day has one window, not one line per line.
            }

            day.Lines.Add(line);
        }

        return day;
    }

    /// <summary>
    /// Day names to their numbers, from the game's day constants.
    /// </summary>
    private static List<(string id, int number)> AllDays()
    {
        if (days != null)
            return days;
        var all = new List<(string, int)>();
        string[] ids = LazyConsts.ConstDefs.AllDays;
        if (ids != null)
            foreach (string id in ids)
            {
                ConstDef def = string.IsNullOrEmpty(id) ? null : GameBalance.Me.GetDataOrNull<ConstDef>(id);
                if (def == null)
                {
                    Kit.WarnOnce("Almanac.week.const." + id,
                        $"The day '{id}' has no number in the game data; it is left out of the week.");
                    continue;
                }

                all.Add((id, def.IntValue));
            }

        // An empty result is not kept, so a later call reads the constants again.
        if (all.Count > 0)
            days = all;
        return all;
    }

    private static string IdOf(int number)
    {
        foreach ((string id, int n) in AllDays())
            if (n == number)
                return id;
        return null;
    }

    private static int? NumberOf(string dayId)
    {
        foreach ((string id, int n) in AllDays())
            if (id == dayId)
                return n;
        return null;
    }

    private static bool IsDay(string id)
    {
        return !string.IsNullOrEmpty(id) && NumberOf(id) != null;
    }

    /// <summary>The game's own "day seen" state for the HUD sprite, saved in the player data.</summary>
    private static bool IsRevealed(string dayId)
    {
        return Gates.Knowledge?.unlockedCustomHudDaySprites?.Contains(dayId) == true;
    }

    /// <summary>
    /// The merged week: tutorial texts (seen ones only), quest texts, day-locked replies and
    /// 'available on' lines, each at most once per day. The distance check calls it too.
    /// </summary>
    private static Dictionary<string, List<RawLine>> Build(Action<string> trace = null)
    {
        string lang = StringTable.CurrentLanguage;
        // A traced build always runs fresh but still replaces the cached table. The cache holds
        // for one frame and one language only.
        if (trace == null && table != null && tableFrame == Time.frameCount && tableLanguage == lang)
            return table;
        // Parsed texts belong to one language; switching drops them all.
        if (parsedLanguage != lang)
        {
            parsed.Clear();
            parsedLanguage = lang;
        }

        var lines = new Dictionary<string, List<RawLine>>(StringComparer.Ordinal);
        KnowledgeSystem knowledge = Gates.Knowledge;

        // Tutorial lines go in first: Add keeps the first of equal texts, and AddAvailableLines
        // checks for them. Each source has its own try, so one failing leaves the others.
        try { AddTutorialLines(lines, knowledge, trace); }
        catch (Exception ex) { Kit.WarnOnce("Almanac.week.tutorials", "Reading the tutorial sentences failed: " + ex.Message); }

        try { AddQuestLines(lines, trace); }
        catch (Exception ex) { Kit.WarnOnce("Almanac.week.quests", "Reading the quest sentences failed: " + ex.Message); }

        try { AddReplyLines(lines, trace); }
        catch (Exception ex) { Kit.WarnOnce("Almanac.week.replies", "Reading the day-locked replies failed: " + ex.Message); }

        // The 'available on' short lines last: a seen tutorial text already says the same in full.
        try { AddAvailableLines(lines, trace); }
        catch (Exception ex) { Kit.WarnOnce("Almanac.week.available", "Reading the 'available on' sentences failed: " + ex.Message); }

        table = lines;
        tableFrame = Time.frameCount;
        tableLanguage = lang;
        return lines;
    }

    private static void Add(Dictionary<string, List<RawLine>> lines, string day, RawLine line)
    {
        if (!lines.TryGetValue(day, out List<RawLine> list))
        {
            list = new List<RawLine>();
            lines[day] = list;
        }

        // The same text for a day shows once.
        foreach (RawLine existing in list)
            if (existing.Text == line.Text)
                return;
        list.Add(line);
    }

    /// <summary>Every quest whose texts are shown now: started, or done and finished.</summary>
    private static void AddQuestLines(Dictionary<string, List<RawLine>> lines, Action<string> trace)
    {
        List<QuestData> quests = MainGame.Instance.GameSave.questSystemData?.questCollection?.quests;
        if (quests == null)
            return;
        // Holds the days this quest's own text has already added. The finish-check title below is
        // then skipped for those days.
        var daysAdded = new HashSet<string>(StringComparer.Ordinal);
        foreach (QuestData data in quests)
        {
            if (data == null || string.IsNullOrEmpty(data.id))
                continue;
            QuestViewStatus status = data.ViewStatus;
            // Every other view status shows nothing for the quest.
            if (status != QuestViewStatus.started && status != QuestViewStatus.doneAndFinished)
                continue;
            QuestDef def = GameBalance.Me.GetDataOrNull<QuestDef>(data.id);
            if (def == null)
                continue;
            Sprite icon = Names.Sprite(def.iconId) ?? Names.Sprite("default_quest_icon");
            daysAdded.Clear();

            // The open and closed texts carry the day; every day named more than once stays once.
            string key = (status == QuestViewStatus.doneAndFinished ? "quest_closed_" : "quest_open_") + data.id + "_d";
            Parsed game = Parse(key);
            if (game.Text != null && game.Days.Count > 0)
                foreach (string day in game.Days)
                {
                    // A day found only in the English text keeps the game's whole text.
                    string said = game.FromEnglish ? game.Text : SentenceWith(game.Text, day);
                    string line = Reworded(key, day, said);
                    trace?.Invoke($"quest {data.id} ({status}) {key} → {day}" +
                                  (game.FromEnglish ? " (day from the English text, whole text)" : "") +
                                  (line != said ? ", our wording" : "") + ".");
                    Add(lines, day, new RawLine(Kind.Quest, line, icon, "quest " + data.id + " " + key + (line != said ? " reworded" : "")));
                    daysAdded.Add(day);
                }

            // A quest in progress also shows the days its finish check still asks for.
            List<QuestPhraseRequirement> finish = status == QuestViewStatus.started ? def.finishCheck?.phraseReqs : null;
            if (finish != null)
                foreach (QuestPhraseRequirement req in finish)
                    if (req != null && req.entity == QuestPhraseRequirement.Entity.Day && IsDay(req.dayNumber)
                        && daysAdded.Add(req.dayNumber))
                    {
                        string title = Names.L(data.id);
                        trace?.Invoke($"quest {data.id} in progress needs {req.dayNumber}: title " +
                                      (title != null ? $"'{title}'" : "missing, left out") + ".");
                        if (title != null)
                            Add(lines, req.dayNumber, new RawLine(Kind.Quest, title, icon, "quest " + data.id + " needs " + req.dayNumber));
                    }
        }
    }

    /// <summary>Phrase ids that quests unlock and quest ids that quests start, found in the data.</summary>
    private static void QuestIndex()
    {
        if (unlockedBy != null)
            return;
        var unlocked = new Dictionary<string, QuestDef>(StringComparer.Ordinal);
        var started = new Dictionary<string, QuestDef>(StringComparer.Ordinal);
        foreach (QuestDef def in GameBalance.Me.questDefs)
        {
            if (def == null)
                continue;
            foreach (List<LazyExpression> group in new[] { def.execExpressionsStart, def.execExpressionsFinish })
            {
                if (group == null)
                    continue;
                foreach (LazyExpression expr in group)
                {
                    string raw = Expr.Raw(expr);
                    Note(unlocked, UnlockPhraseCall, raw, def);
                    Note(started, StartQuestCall, raw, def);
                }
            }
        }

        unlockedBy = unlocked;
        startedBy = started;
    }

    private static void Note(Dictionary<string, QuestDef> index, Regex call, string raw, QuestDef def)
    {
        foreach (Match m in call.Matches(raw))
        {
            string id = m.Groups[1].Value;
            // A second, different quest naming the same id turns the entry to null, and a null
            // entry stays null, so only an id named by exactly one quest keeps it. A quest naming
            // the id twice keeps itself.
            index[id] = index.TryGetValue(id, out QuestDef other) && other != def ? null : def;
        }
    }

    /// <summary>
    /// Day-locked replies: an Answer Data node whose DayNumber input is a plain day key and whose
    /// hide condition is not the plain value true, asked by a script that has been read.
    /// </summary>
    private static void AddReplyLines(Dictionary<string, List<RawLine>> lines, Action<string> trace)
    {
        EnsureReplyScan();
        if (replyLocks == null)
            return;
        foreach (ReplyLock reply in replyLocks)
        {
            bool open = ReplyOpen(reply);
            bool ours = false;
            string text = open ? (ReplyText(reply, out ours)) : null;
            trace?.Invoke($"reply {reply.Script}/{reply.Reply} on '{reply.WgoId}' → {reply.Day}: locked by default {reply.LockedByDefault}, unlocked {PhraseUnlocked(reply.Reply)}, " +
                          $"day revealed {IsRevealed(reply.Day)}{(ForcedLocked(reply.Reply) ? ", locked by the Debug command" : "")}: " +
                          (text == null ? (open ? "no text, left out." : "left out.") : (ours ? "our sentence." : "who and the reply's label.")));
            if (text != null)
                Add(lines, reply.Day, new RawLine(Kind.Reply, text, ReplyIcon(reply.Reply), "reply " + reply.Script + " " + reply.Reply));
        }
    }

    /// <summary>
    /// Open: not forced locked; a reply locked by default once its phrase is unlocked, any other
    /// once its day is revealed.
    /// </summary>
    private static bool ReplyOpen(ReplyLock l)
    {
        if (ForcedLocked(l.Reply))
            return false;
        // A reply locked by default needs its phrase unlocked. Any other shows once the day's HUD
        // sprite is revealed.
        return l.LockedByDefault ? PhraseUnlocked(l.Reply) : IsRevealed(l.Day);
    }

    private static bool PhraseUnlocked(string reply)
    {
        return Gates.Knowledge?.unlockedPhrases?.Contains(reply) == true;
    }

    /// <summary>A safety switch for a day-locked reply the player should not see; none today.</summary>
    private static bool ForcedLocked(string reply)
    {
        return false;
    }

    /// <summary>
    /// The reply's text: our own sentence when it names no day but the reply's own, else the
    /// game's label, with who says it when that is known.
    /// </summary>
    private static string ReplyText(ReplyLock l, out bool ours)
    {
        ours = false;
        if (ReplyTexts.TryGetValue(l.Reply, out Func<string> speaks))
        {
            string sentence = speaks();
            // A sentence naming no day at all also counts.
            if (sentence != null && NamesOnly(sentence, l.Day))
            {
                ours = true;
                return sentence;
            }
            // A sentence was written for the day; if the game's own text has since named another one
            // (the game was patched), the game's text is the truthful one and is what shows.
        }

        string said = Names.L(l.Reply);
        if (said == null)
            return null;
        string who = Who(l);
        return who == null ? said : WeekText.Format("week_answer", who, said);
    }

    /// <summary>Who says it: the NPC's name, else the name of its zone. Null when neither is found.</summary>
    private static string Who(ReplyLock l)
    {
        return Names.L(l.WgoId) ?? Names.AreaName(l.Zone);
    }

    /// <summary>True when the text names no day but the given one.</summary>
    private static bool NamesOnly(string text, string day)
    {
        var found = new List<string>();
        DaysIn(text, found);
        return found.Count == 0 || found.Count == 1 && found[0] == day;
    }

    private static string Fill(string key, params string[] parts)
    {
        var args = new object[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // Any missing part makes the whole sentence null, and ReplyText then falls back to the
            // game's label.
            if (parts[i] == null)
                return null;
            args[i] = parts[i];
        }

        return WeekText.Format(key, args);
    }

    /// <summary>The named texts joined as a list ("A or B"), each trimmed of its final dot.</summary>
    private static string OrList(params string[] keys)
    {
        var names = new List<string>(keys.Length);
        foreach (string key in keys)
        {
            string name = Names.L(key);
            if (name == null)
                return null;
            // Both the plain dot and the ideographic full stop are trimmed.
            names.Add(name.Trim().TrimEnd('.', '。'));
        }

        // One name comes back bare; no names give null.
        if (names.Count < 2)
            return names.Count == 1 ? names[0] : null;
        // Example: A, B, C join as "A", separator, "B", and "week_or" then adds "C".
        string head = string.Join(WeekText.Get("week_sep"), names.GetRange(0, names.Count - 1));
        return WeekText.Format("week_or", head, names[names.Count - 1]);
    }

    private static UnityEngine.Sprite ReplyIcon(string reply)
    {
        QuestDef unlock = UnlockingQuest(reply);
        if (unlock == null)
            return null;
        Sprite icon = Names.Sprite(unlock.iconId);
        // The quest that starts the unlocking quest lends its icon when the unlocking quest has
        // none.
        if (icon == null && startedBy != null && startedBy.TryGetValue(unlock.id, out QuestDef origin) && origin != null)
            icon = Names.Sprite(origin.iconId); // Same questline: its parent's icon stands for it.
        return icon;
    }

    /// <summary>The data's quest that unlocks this phrase; null when it is none, or ambiguous.</summary>
    private static QuestDef UnlockingQuest(string reply)
    {
        QuestIndex();
        return unlockedBy != null && unlockedBy.TryGetValue(reply, out QuestDef def) ? def : null;
    }

    /// <summary>Reads the NPC scripts not read yet, at most every two seconds.</summary>
    private static void EnsureReplyScan()
    {
        // At most one scan every two seconds of unscaled time, so pausing the game does not stop
        // it. The first call, with no list yet, always scans.
        if (replyLocks != null && Time.unscaledTime - replyScanAt < 2f)
            return;
        replyScanAt = Time.unscaledTime;
        // The list and sets persist across scans, so each scan reads only scripts not read before.
        // Reset empties them for a new save.
        replyLocks ??= new List<ReplyLock>();
        scriptsSeen ??= new HashSet<string>(StringComparer.Ordinal);
        scriptsWithoutGraph ??= new HashSet<string>(StringComparer.Ordinal);
        double start = Time.realtimeSinceStartupAsDouble;
        var manager = ScriptsManager();
        if (manager == null)
        {
            Kit.WarnOnce("Almanac.week.replies.manager",
                "The NPCs' dialogue scripts were not found; the week shows no day-locked replies.");
            // replyScanAt is already set, so a missing manager is looked for again only after two
            // seconds.
            return;
        }

        int added = 0;
        Transform root = manager.transform;
        for (int i = 0; i < root.childCount; i++)
        {
            var script = root.GetChild(i).GetComponent<WgoDataScript>();
            string name = script != null ? script.ScriptName : null;
            if (script == null || string.IsNullOrEmpty(name) || scriptsSeen.Contains(name))
                continue;
            if (ScanGraph(script, name, replyLocks))
            {
                scriptsSeen.Add(name);
                scriptsWithoutGraph.Remove(name);
                added++;
                continue;
            }
            // Its graph is not ready yet (still spawning, or a changed game): the next scan rereads it.
            if (!scriptsWithoutGraph.Add(name))
                Kit.WarnOnce("Almanac.week.replies.graph",
                    $"The NPC script '{name}' has no readable dialogue graph (game update?); its day-locked replies are left out of the week.");
        }

        if (added > 0)
        {
            // Time is added only for scans that read a script, so idle checks do not count.
            replyScanMs += (Time.realtimeSinceStartupAsDouble - start) * 1000.0;
            Diag.Log($"Week: {added} new NPC scripts read ({scriptsSeen.Count} in this save, {replyScanMs:0.0} ms in all), {replyLocks.Count} day-locked replies.");
        }
    }

    /// <summary>The game's cached scripts manager, else the first one found in the scene.</summary>
    private static WgoDataScriptsManager ScriptsManager()
    {
        var cached = ScriptsManagerField?.GetValue(null) as WgoDataScriptsManager;
        // Unity's != treats a destroyed manager as null, so a stale cached one falls back to the
        // scene search.
        return cached != null ? cached : UnityEngine.Object.FindFirstObjectByType<WgoDataScriptsManager>();
    }

    private static bool ScanGraph(WgoDataScript script, string name, List<ReplyLock> into)
    {
        var controller = script.GetComponent<FlowCanvas.FlowScriptController>();
        Graph graph = controller != null ? controller.graph : null;
        if (graph == null || graph.allNodes == null)
            return false;
        string zone = null;
        foreach (Node node in graph.allNodes)
        {
            if (node is not Flow_MultiAnswer answer || answer.AnswerOptions == null)
                continue;
            foreach (Flow_MultiAnswer.AnswerOption option in answer.AnswerOptions)
            {
                if (option == null || string.IsNullOrEmpty(option.id) || option.valueInput == null || !option.valueInput.isConnected)
                    continue;
                if (option.valueInput.GetFirstInputConnection()?.sourcePort?.parent is not FENVERA.FlowCanvasNodes.Flow_AnswerData answerData
                    || answerData.notAvailable)
                    continue;
                if (answerData.GetInputPort("DayNumber") is not FlowCanvas.ValueInput dayInput
                    || answerData.GetInputPort("CustomHideCondition") is not FlowCanvas.ValueInput condition)
                {
                    Kit.WarnOnce("Almanac.week.replies.ports",
                        "An Answer Data node of the game has no DayNumber or CustomHideCondition input (game update?); its reply is left out of the week.");
                    continue;
                }

                // The day must be a plain string naming a known day. A hide condition stored as
                // true hides the reply for good.
                if (dayInput.isConnected || dayInput.serializedValue is not string day || !IsDay(day)
                    || condition.isConnected || Equals(condition.serializedValue, true))
                    continue; // A connected day or condition can change, so it stays out of the week.

                string reply = option.id;
                // The same reply and day from another script is kept once: the first script read
                // wins.
                if (into.Exists(l => l.Reply == reply && l.Day == day))
                    continue;
                // Looked up once per script; an empty string marks "no zone" so the lookup is not
                // repeated.
                zone ??= script.wgoData == null ? string.Empty : Gates.ZoneOf(script.wgoData)?.id ?? string.Empty;
                into.Add(new ReplyLock(name, script.wgoData?.id ?? string.Empty, zone, reply, day, option.isLockedByDefault));
            }
        }

        // True even when no day-locked reply was found, so the script is marked read and not
        // scanned again.
        return true;
    }

    /// <summary>
    /// Our own wording for a text, when there is one and it still names exactly the given day;
    /// else the game's text.
    /// </summary>
    private static string Reworded(string key, string day, string game)
    {
        if (!Rewordings.TryGetValue(key, out string token) || !WeekText.HasOwnRow)
            return game;
        string said = WeekText.Get(token);
        if (said == "=")
            return game; // The game's own text is kept.
        var names = new List<string>();
        DaysIn(said, names);
        // Our wording is used only when it names exactly this day, so a changed game text is never
        // contradicted. "=" in the table means keep the game's.
        return names.Count == 1 && names[0] == day ? said : game;
    }

    /// <summary>
    /// A key's analysis for the current language: the text and the day ids it names, from the
    /// current text or, when that names none, from the English one.
    /// </summary>
    private static Parsed Parse(string key)
    {
        if (parsed.TryGetValue(key, out Parsed done))
            return done;
        var result = new Parsed { Text = Names.L(key) };
        if (result.Text != null)
        {
            DaysIn(result.Text, result.Days);
            // The English text is consulted only when the local one names no day.
            if (result.Days.Count == 0)
            {
                string english = EnglishText(key);
                if (english != null)
                {
                    DaysIn(english, result.Days);
                    // FromEnglish is set only when English found a day; the local text stays the
                    // one shown.
                    result.FromEnglish = result.Days.Count > 0;
                }
            }
        }

        parsed[key] = result;
        return result;
    }

    /// <summary>The day ids named by sprite tags anywhere in the text, each once.</summary>
    private static void DaysIn(string text, List<string> into)
    {
        foreach (Match m in SpriteTag.Matches(text))
        {
            string id = m.Groups[1].Value;
            if (IsDay(id) && !into.Contains(id))
                into.Add(id);
        }
    }

    /// <summary>The sentence around a day's sprite tag: the whole text when no such sentence is found.</summary>
    private static string SentenceWith(string text, string day)
    {
        foreach (Match m in SpriteTag.Matches(text))
        {
            if (m.Groups[1].Value != day)
                continue;
            int start = 0;
            // Walks back to the previous sentence end and forward to the next. Example: "Rest. On
            // <sprite name=x> it opens. Go." gives "On <sprite name=x> it opens."
            for (int i = m.Index - 1; i >= 0; i--)
                if (IsSentenceEnd(text, i))
                {
                    start = i + 1;
                    break;
                }

            int end = text.Length;
            for (int i = m.Index + m.Length; i < text.Length; i++)
                if (IsSentenceEnd(text, i))
                {
                    end = i + 1;
                    break;
                }

            string part = text.Substring(start, end - start).Trim();
            // A cut made only of spaces falls back to the whole trimmed text.
            return part.Length > 0 ? part : text.Trim();
        }

        // No tag for this day: the whole trimmed text.
        return text.Trim();
    }

    /// <summary>A sentence's end: a line break, a terminator, or a dot that closes one (not a file name's).</summary>
    private static bool IsSentenceEnd(string t, int i)
    {
        char c = t[i];
        return c == '\n' || c == '。' || c == '！' || c == '？'
               || ((c == '.' || c == '!' || c == '?' || c == '…') && (i + 1 >= t.Length || char.IsWhiteSpace(t[i + 1])));
    }

    /// <summary>The English text for a key; null on English or when unreadable.</summary>
    private static string EnglishText(string key)
    {
        // In English the current text already is the English one.
        if (StringTable.CurrentLanguage == "en")
            return null;
        // Tried once, whether or not it works; Reset leaves it, so a failed load stays failed.
        if (!englishTried)
        {
            englishTried = true;
            try
            {
                english = Resources.Load<LL>("Locales/lng_en");
                if (english != null)
                {
                    var index = new Dictionary<string, int>(english.TextEntryCount, StringComparer.Ordinal);
                    for (int i = 0; i < english.TextEntryCount; i++)
                    {
                        string textId = english.GetTextIdAt(i);
                        // On duplicate ids the first entry wins.
                        if (textId != null && !index.ContainsKey(textId))
                            index[textId] = i;
                    }

                    englishIndex = index;
                }
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.week.english", "The English texts could not be read: " + ex.Message);
                english = null;
                englishIndex = null;
            }
        }

        if (english == null || englishIndex == null)
            return null;
        string id = key;
        // Follows up to 16 aliases, so an alias loop cannot spin forever.
        for (int hop = 0; hop < 16; hop++) // Aliases can chain.
        {
            int alias = english.aliases1.IndexOf(id);
            if (alias < 0 || alias >= english.aliases2.Count || string.IsNullOrEmpty(english.aliases2[alias]))
                break;
            id = english.aliases2[alias];
        }

        try { return englishIndex.TryGetValue(id, out int entry) ? english.GetTextWithMarkup(entry) : null; }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.week.englishText", "An English text could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Day windows, read once from the game's boolean logics for a day whose condition is always
    /// true: the earliest logic that sets a value on opens the window, the nearest later one that
    /// sets it off closes it.
    /// </summary>
    private static Dictionary<string, List<Window>> Windows()
    {
        if (windows != null)
            return windows;
        var opens = new Dictionary<(string day, string name), List<(float time, bool on, string id)>>();
        foreach (GameLogicDef logic in GameBalance.Me.gameLogicsDefs)
        {
            // Only boolean logics for a known day whose condition folds to a constant of at least
            // 1, which is always true. A condition that cannot fold or is below 1 could stay off,
            // so its times would promise nothing.
            if (logic == null || logic.gameLogicStartType != GameLogicStartType.useBooleanLogic || !IsDay(logic.dayNumber)
                || !Expr.TryPure(logic.condition, out float test) || test < 1f || logic.execExpressions == null)
                continue;
            foreach (LazyExpression expression in logic.execExpressions)
            {
                Match m = SetPPar.Match(Expr.Raw(expression));
                if (!m.Success || !float.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    continue;
                var key = (logic.dayNumber, m.Groups[1].Value);
                if (!opens.TryGetValue(key, out List<(float, bool, string)> list))
                    opens[key] = list = new List<(float, bool, string)>();
                // The parse uses the invariant culture, so "0.5" reads alike in every locale.
                list.Add((logic.dayTime, value > 0f, logic.id)); // A value above zero switches it on.
            }
        }

        var all = new Dictionary<string, List<Window>>(StringComparer.Ordinal);
        foreach (KeyValuePair<(string day, string name), List<(float time, bool on, string id)>> entry in opens)
        {
            // The earliest On logic switches the day's value on; the nearest later Off logic switches it off.
            (float start, bool on, string openLogic)? earliest = null;
            // Logics are grouped by day and value name, so one day may collect several windows.
            // WindowOf then shows none for that day.
            foreach ((float time, bool on, string id) in entry.Value)
                if (on && (earliest == null || time < earliest.Value.start))
                    earliest = (time, on, id);
            if (earliest == null)
                continue;
            (float end, bool on, string closeLogic)? later = null;
            foreach ((float time, bool on, string id) in entry.Value)
                if (!on && time > earliest.Value.start && (later == null || time < later.Value.end))
                    later = (time, on, id);
            if (later == null)
                continue;
            if (!all.TryGetValue(entry.Key.day, out List<Window> found))
                all[entry.Key.day] = found = new List<Window>();
            found.Add(new Window(entry.Key.day, entry.Key.name, earliest.Value.start, later.Value.end,
                earliest.Value.openLogic, later.Value.closeLogic));
        }

        return windows = all;
    }

    private static Window WindowOf(string dayId)
    {
        try { return Windows().TryGetValue(dayId, out List<Window> found) && found.Count == 1 ? found[0] : null; }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.week.windows", "Reading the day windows failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>The line for today: open now shows the close time; otherwise the window itself ("08:00-21:00").</summary>
    private static string StatusOf(Window w, bool today)
    {
        if (today)
        {
            float? open = PlayerValue(w.Name);
            if (open != null && open.Value > 0f)
                return WeekText.Format("week_open_until", Clock(w.End));
        }

        return WeekText.Format("week_window", Clock(w.Start), Clock(w.End));
    }

    /// <summary>A time of day (0..1) as hours and minutes from a day's start.</summary>
    private static string Clock(float timeOfDay)
    {
        // Example: 0.875 × 1440 = 1260 minutes, 21:00. The clamp turns 1.0 or more into 23:59 and
        // anything negative into 00:00, so the hour never reads 24.
        int minutes = Mathf.Clamp(Mathf.FloorToInt(timeOfDay * 24f * 60f), 0, 24 * 60 - 1);
        return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
               + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>A player value as the game stores it; null when missing or when its system has a Get of its own.</summary>
    private static float? PlayerValue(string name)
    {
        try
        {
            PlayerData player = MainGame.PlayerData;
            if (player == null || PlayerResField == null || PlayerResField.GetValue(player) is not GameRes res)
                return null;
            // A system with its own Get computes the value, so the stored number could disagree
            // with what the game shows. Null makes StatusOf fall back to the plain window.
            if (res.GameResSystems.TryGetValue(name, out GameResSystemBase system) && system != null && !HasPureGet(system))
                return null;
            return res.GetWithoutSystemsCheck(name);
        }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.week.res", "Reading a player value failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>True when the system inherits the base class' plain Get (computed once per system type).</summary>
    private static bool HasPureGet(GameResSystemBase system)
    {
        Type type = system.GetType();
        if (!pureGet.TryGetValue(type, out bool pure))
        {
            MethodInfo get = type.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // An override reports the subclass as its declaring type. A type without a public
            // parameterless Get counts as not plain.
            pure = get != null && get.DeclaringType == typeof(GameResSystemBase);
            pureGet[type] = pure;
        }

        return pure;
    }


    /// <summary>The time wheel's own sprite for a day; null when the wheel is not there.</summary>
    private static Sprite WheelIcon(string dayId)
    {
        UIHUDWheel wheel = FindWheel();
        if (wheel == null)
            return null;
        // A new wheel instance, as after a scene load, rebuilds the cache. Sprites are keyed by
        // their name, the first of a name winning.
        if (wheel.GetInstanceID() != wheelInstance)
        {
            wheelIcons.Clear();
            wheelInstance = wheel.GetInstanceID();
            if (WheelDayIcons?.GetValue(wheel) is List<Sprite> list)
                foreach (Sprite sprite in list)
                    if (sprite != null && !wheelIcons.ContainsKey(sprite.name))
                        wheelIcons[sprite.name] = sprite;
        }

        return wheelIcons.TryGetValue(dayId, out Sprite found) && found != null ? found : null;
    }

    /// <summary>The time wheel, through the HUD; null when the HUD or its wheel is not there.</summary>
    private static UIHUDWheel FindWheel()
    {
        if (!LazyUI.IsInitialized || HudWheel == null)
            return null;
        try
        {
            HUD hud = LazyUI.Get<HUD>();
            return hud != null ? HudWheel.GetValue(hud) as UIHUDWheel : null;
        }
        catch (Exception ex)
        {
            Kit.WarnOnce("Almanac.week.wheel", "The time wheel could not be found; day icons come from the sprite collection. " + ex.Message);
            return null;
        }
    }

    private static int wheelInstance;
    private static readonly Dictionary<string, Sprite> wheelIcons = new(StringComparer.Ordinal);

    /// <summary>
    /// The game's own short texts that name the day something is available on.
    /// </summary>
    private static readonly string[] AvailableKeys =
    {
        "prayer_available_tomorrow",
        "battle_planer_other_day",
        "resurrection_available_tomorrow",
        "pr_machine_available_tomorrow"
    };

    /// <summary>
    /// On: a day that already has a tutorial line gets none of its short 'available on' lines.
    /// </summary>
    private static readonly bool AvailableOnlyWithoutTutorial = true;

    private static void AddTutorialLines(Dictionary<string, List<RawLine>> lines, KnowledgeSystem knowledge, Action<string> trace)
    {
        EnsureScan();
        // With no pages read, HasTutorialLine finds nothing, so no 'available' line is held back.
        if (pageTokens == null)
        {
            // The pages could not be read (a game update): every 'available on' line keeps its place.
            trace?.Invoke("tutorial pages not readable: tutorial lines left out, every 'available on' line kept.");
            return;
        }

        List<string> viewed = knowledge?.viewedTutorials;
        foreach ((string page, string token) in pageTokens)
        {
            Parsed one = Parse(token);
            if (one.Text == null || one.Days.Count == 0)
                continue;
            // Pages are matched by their object name against the viewed list.
            bool seen = viewed != null && viewed.Contains(page);
            trace?.Invoke($"tutorial {page}/{token} → {string.Join(",", one.Days)}{(one.FromEnglish ? " (day from the English text)" : "")}: page viewed {seen}.");
            if (seen)
                foreach (string day in one.Days)
                {
                    string text = Reworded(token, day, one.Text);
                    Add(lines, day, new RawLine(Kind.Tutorial, text, null, "tutorial " + page + " " + token + (text != one.Text ? " reworded" : "")));
                }
        }
    }

    private static void AddAvailableLines(Dictionary<string, List<RawLine>> lines, Action<string> trace)
    {
        foreach (string key in AvailableKeys)
        {
            Parsed one = Parse(key);
            if (one.Text == null || one.Days.Count == 0)
            {
                trace?.Invoke($"available {key}: " + (one.Text == null ? "no text" : "no day tag") + ", left out.");
                continue;
            }

            foreach (string day in one.Days)
            {
                // A short line shows only once its day's HUD sprite is revealed.
                bool open = IsRevealed(day);
                bool covered = AvailableOnlyWithoutTutorial && HasTutorialLine(lines, day);
                trace?.Invoke($"available {key} → {day}: revealed {open}{(covered ? ", a tutorial line says it in full: left out" : "")}.");
                if (open && !covered)
                    Add(lines, day, new RawLine(Kind.Available, one.Text, null, "available " + key));
            }
        }
    }

    private static bool HasTutorialLine(Dictionary<string, List<RawLine>> lines, string day)
    {
        if (!lines.TryGetValue(day, out List<RawLine> list))
            return false;
        foreach (RawLine line in list)
            if (line.Kind == Kind.Tutorial)
                return true;
        return false;
    }

    /// <summary>
    /// The tutorial pages' texts, read once: each page with the language tokens of its labels.
    /// Only the seen pages' texts are used.
    /// </summary>
    private static void EnsureScan()
    {
        // Runs until it succeeds or fails once. Before the UI is initialized nothing is flagged,
        // so a later call tries again.
        if (pageTokens != null || scanFailed || !LazyUI.IsInitialized)
            return;
        try
        {
            UITutorialWindow screen = LazyUI.GetWindow<UITutorialWindow>();
            if (screen == null || TutorialPages == null || TutorialPages.GetValue(screen) is not List<GameObject> pages
                || pages.Count == 0)
            {
                // The failure flag stops retries until Reset.
                scanFailed = true;
                Kit.WarnOnce("Almanac.week.scan", "The tutorial pages could not be read; the week shows the short 'available on' lines only.");
                return;
            }

            var collected = new List<(string, string)>();
            foreach (GameObject page in pages)
            {
                if (page == null)
                    continue;
                foreach (LocalizedLabel label in page.GetComponentsInChildren<LocalizedLabel>(true))
                    if (label != null && !string.IsNullOrEmpty(label.langToken))
                        collected.Add((page.name, label.langToken));
            }

            pageTokens = collected;
            Diag.Log($"Week: {pages.Count} tutorial pages, {collected.Count} texts on them.");
        }
        catch (Exception ex)
        {
            scanFailed = true;
            Kit.WarnOnce("Almanac.week.scan", "Reading the tutorial pages failed; the week shows the short 'available on' lines only. " + ex.Message);
        }
    }
}
