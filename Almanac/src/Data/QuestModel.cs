using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.Data;

// Values a requirement is measured against: the player's resources and the town's quality.
internal static class QuestRes
{
    internal const string AreaPrefix = "wz_";
    internal const string TownQuality = "wz_town";

    // A reputation's value as a whole number. The "wz_" area keys give none.
    internal static int? Rep(string repRes)
    {
        if (string.IsNullOrEmpty(repRes) || repRes.StartsWith(AreaPrefix, System.StringComparison.Ordinal)) return null;
        var v = Orders.PlayerRes(repRes);
        // Casting truncates toward zero, so 12.7 reads as 12 and -3.5 as -3. A resource that can't
        // be read stays null.
        return v.HasValue ? (int?)v.Value : null;
    }

    // A resource as the player holds it. The "wz_" area keys give none.
    internal static float? Res(string name)
        => string.IsNullOrEmpty(name) || name.StartsWith(AreaPrefix, System.StringComparison.Ordinal) ? null : Orders.PlayerRes(name);

    internal static float? Town()
    {
        // Outside a game, or with no town system, this gives null without a warning. Only a read
        // that throws is reported.
        try { return !Gates.InGame ? null : MainGame.Instance.GameSave.townSystem?.Quality is int q ? q : null; }
        catch (System.Exception ex) { Kit.WarnOnce("Almanac.quests.town", "The town's quality can't be read: " + ex.Message); return null; }
    }

    // The player's resource storage, read through its private field.
    static readonly System.Reflection.FieldInfo PlayerResField = HarmonyLib.AccessTools.Field(typeof(PlayerData), "res");

    /// <summary>
    /// Unlike Rep and Res, this accepts the "wz_" area keys, and it is how area qualities reach the
    /// quests. With no player data or no name it returns null without a warning.
    /// </summary>
    internal static float? Stored(string name)
    {
        var data = MainGame.PlayerData; if (data == null || string.IsNullOrEmpty(name)) return null;
        // Both failure paths share one warning key, so whichever happens first is the only one
        // reported.
        try
        {
            // The read skips the systems check.
            if (PlayerResField?.GetValue(data) is not GameRes res) { Kit.WarnOnce("Almanac.quests.stored", "The player's resources can't be read; area qualities are left out of the quests."); return null; }
            return res.GetWithoutSystemsCheck(name);
        }
        catch (System.Exception ex) { Kit.WarnOnce("Almanac.quests.stored", "Reading a stored resource failed: " + ex.Message); return null; }
    }
}

// One need of a quest step.
internal sealed class Requirement
{
    internal string Id = "";
    internal ReqKind Kind;
    internal QuestPhraseRequirement.Requirement Rule;
    internal float Need;
    internal float? Have;      // null when it can't be read
    internal bool Covered;
    internal bool Certain = true;
    internal string Label = "";
    internal string IconText;
    internal Sprite Icon;      // the resource's icon
    internal string CountText = "";
    internal bool StoredValue;
    internal string Elsewhere;
    internal string BoardTarget;
}

internal sealed class QuestStep
{
    internal string Id = "";
    internal QuestData Data;
    internal QuestDef Def;
    internal QuestState State;
    internal string Title = "";
    internal string Task = "";
    internal readonly List<Requirement> Reqs = new();
    internal string TalkTo;
    internal bool Ready;
}

// A quest: its main step and the steps after it.
internal sealed class QuestNode
{
    internal string Id = "";
    internal int Order;
    internal readonly List<QuestStep> Steps = new();
    internal readonly List<string> Parents = new();
    internal readonly List<string> Children = new();
    internal readonly List<string> Reward = new();
    internal readonly Dictionary<string, string> RewardByRes = new(System.StringComparer.Ordinal);
    internal QuestState State;
    internal QuestStep Main;
    /// <summary>
    /// Main must be set before Title is read.
    /// </summary>
    internal string Title => Main.Title;
    /// <summary>
    /// Every state but Done counts as open.
    /// </summary>
    internal bool Open => State != QuestState.Done;
    internal PersonInfo Person;

    internal Sprite Icon;

    // The main step, then every other step in order.
    internal IEnumerable<QuestStep> Entries() { yield return Main; foreach (var s in Steps) yield return s; }
}

// One quest giver and their quests.
internal sealed class PersonInfo
{
    internal string NpcId = "";

    internal string Name = "";
    /// <summary>
    /// The default empty id leaves a giver unnamed.
    /// </summary>
    internal bool Named => NpcId.Length > 0;
    internal Sprite Portrait;
    internal readonly List<QuestNode> Nodes = new();
    internal string RepRes;
    internal int Open, Done;
    internal bool AnyActive;
}

// A reputation gate: the tech it sits under, the value it needs and the features it shows.
internal sealed class RepGate
{
    internal TechDef Tech;
    internal int Threshold;
    internal bool Unlocked, Reached;
    internal int Hidden;
    internal readonly List<string> Shown = new();
}

// A place a quest points to.
internal sealed class QuestTarget
{
    internal SGuid Uid;
    internal string Label = "";
    internal string Kind = "";
}

// What the quest definitions are indexed by.
internal sealed class QuestIndex
{
    /// <summary>
    /// Keys in these maps compare ordinally, so names that differ only in case make separate
    /// entries.
    /// </summary>
    internal readonly Dictionary<string, List<string>> Children = new(System.StringComparer.Ordinal);

    internal readonly Dictionary<string, List<string>> PeopleByRep = new(System.StringComparer.Ordinal);

    internal readonly Dictionary<string, List<(string Wgo, string Text)>> Events = new(System.StringComparer.Ordinal);

    internal readonly Dictionary<string, List<string>> PhraseWgos = new(System.StringComparer.Ordinal);

    internal GameBalance Balance;

    internal readonly Dictionary<string, List<(TechDef Tech, int Tier)>> Gates = new(System.StringComparer.Ordinal);

    internal readonly Dictionary<string, List<TechDef>> TechChildren = new(System.StringComparer.Ordinal);

    // Counts from building the index.
    internal int Defs, TreeQuests, EventLinks, GateCount;
    internal bool PhraseMap;
}

// One read of the quests and the people who give them.
internal sealed class QuestSnapshot
{
    internal bool Locked;

    internal readonly List<QuestNode> Nodes = new();

    internal readonly Dictionary<string, QuestNode> ById = new(System.StringComparer.Ordinal);
    internal int Active, Waiting, Done;
    /// <summary>
    /// Done quests are left out of this count.
    /// </summary>
    internal int Open => Active + Waiting;

    // How many entries were left out, by reason.
    internal readonly Dictionary<string, int> LeftOut = new(System.StringComparer.Ordinal);
    internal int Delayed;

    internal readonly Dictionary<string, QuestNode> ByEntry = new(System.StringComparer.Ordinal);

    internal readonly Dictionary<string, PersonInfo> ByNpc = new(System.StringComparer.Ordinal);

    internal readonly List<PersonInfo> People = new();
    internal StockSnapshot Stock = new();
    internal long BuildMs;

    /// <summary>
    /// A reason seen for the first time starts from zero, so its first skip records 1.
    /// </summary>
    internal void Skip(string reason) { LeftOut.TryGetValue(reason, out var n); LeftOut[reason] = n + 1; }
}
