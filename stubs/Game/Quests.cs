// Stand-in for the game's quests: quest definitions with their finish checks, the save's quest journal,
// and the map of finish phrases by object. Plain bodies written from the plugins' calls; no game data:
// the journal and the phrase map start empty and a run fills them.
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;

/// <summary>A quest's state in the journal. The callers spell some states several ways; the
/// spellings that plainly mean the same state share one value.</summary>
public enum QuestStatus
{
    None,
    NotStarted = None,
    Active,
    Activated = Active,
    Pending = Active,
    Completed,
    Done = Completed,
    Achieved = Completed,
    Canceled,
    Failed,
}

/// <summary>How the journal shows a quest. Spellings that plainly mean the same share one value.</summary>
public enum QuestViewStatus
{
    Unknown,
    Hidden,
    Active,
    started = Active,
    IsFinished,
    Finished,
    doneAndFinished = Finished,
    Reached,
    Failed,
}

public partial class QuestPhraseRequirement
{
    /// <summary>What the requirement asks about. Spellings that read the same field share one value.</summary>
    public enum Entity
    {
        ItemCount,
        Item = ItemCount,
        Res,
        GameResource = Res,
        GlobalGameRes = Res,
        Day,
        Time = Day,
        Order,
    }

    public enum Requirement { Have, Owner_does, Owner_keeps }

    public class ItemCount { public string itemId; public int count; }

    public Entity entity;
    public Requirement requirement;
    public ItemCount itemCount;
    public GameResAtom gameResAtom;
    public string dayNumber;
    public string order;
}

public partial class QuestFinishCheck
{
    public enum TriggerType { None, Sleep }

    public TriggerType triggerType;
    public string triggerId;
    public string phrase;
    public List<QuestPhraseRequirement> phraseReqs = new List<QuestPhraseRequirement>();
}

public partial class QuestDef : BalanceBaseObject
{
    public string iconId;
    public string wgoNpcId;
    public bool hasPosInBalance;
    public Vector2 TreePos;
    public List<string> parents = new List<string>();
    public List<QuestDef> parentDefinitionList = new List<QuestDef>();
    public List<string> brotherIds = new List<string>();
    public List<LazyExpression> execExpressionsStart = new List<LazyExpression>();
    public List<LazyExpression> execExpressionsFinish = new List<LazyExpression>();
    public List<LazyExpression> execExpressionsStartFail = new List<LazyExpression>();
    public QuestFinishCheck finishCheck;
    public GameRes repVisualisationRes;
}

/// <summary>A quest in the save's journal.</summary>
public partial class QuestData
{
    public string id;
    public QuestStatus status;
    public bool isHidden;
    public QuestViewStatus ViewStatus { get; set; }
    public string Description { get; set; }
}

public partial class QuestCollectionData
{
    public List<QuestData> quests = new List<QuestData>();

    /// <summary>The journal by quest id, read from quests (the first entry of an id wins).</summary>
    public Dictionary<string, QuestData> questsCache
    {
        get
        {
            var cache = new Dictionary<string, QuestData>();
            foreach (QuestData q in quests)
                if (q?.id != null && !cache.ContainsKey(q.id)) cache[q.id] = q;
            return cache;
        }
    }
}

public partial class QuestSystemData
{
    public QuestCollectionData questCollection = new QuestCollectionData();
    public List<string> delayedQuests = new List<string>();

    /// <summary>Whether the journal holds the quest in that status; a quest not in the journal is None.</summary>
    public bool IsQuestInStatus(string questId, QuestStatus status) =>
        (questCollection.questsCache.TryGetValue(questId, out QuestData q) ? q.status : QuestStatus.None) == status;
}

public partial class PhrasesByWgo
{
    public string wgoId;
    public List<string> phrases = new List<string>();
}

public partial class FinishPhrasesByWgoData
{
    public List<PhrasesByWgo> finishPhrasesByWgo = new List<PhrasesByWgo>();
}

/// <summary>Holds the finish phrases by object that the game reads at start.</summary>
public static partial class FinishPhrasesByWgoParser
{
    private static FinishPhrasesByWgoData phrasesByWgoData = new FinishPhrasesByWgoData();
}

public partial class GameSave
{
    public QuestSystemData questSystemData = new QuestSystemData();
}
