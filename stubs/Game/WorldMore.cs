// Stand-in for more of the game's world: areas (world zones) with their quality, the calendar, the
// zombies and the military base with its squads, fights, sermons, the points the story places people
// at, the objects' views in the scene and their dialogue scripts with the game's answer nodes, and the
// co-op check. Plain bodies written from the plugins' calls; no game data.
using System.Collections.Generic;
using System.Linq;
using FlowCanvas;
using UnityEngine;

// ---------------------------------------------------------------- areas

public partial class WorldZoneDef : BalanceBaseObject
{
    public string builderId;
    public string buildDeskIcon;
    public string qualityIcon;
    public bool hasCustomQualityZones;
    public List<LazyExpression> expressionsOnMaxQualityIncreased = new List<LazyExpression>();
}

/// <summary>An area of a scene: its rectangle, its objects and its quality.</summary>
public partial class WorldZoneData
{
    public string id;
    public Rect wholeZoneRect;
    public int processingPriority;
    public bool IsContainer;
    public int additionalQuality;
    public List<SGuid> wgoDataList = new List<SGuid>();
    public List<SGuid> customQualityWgoDataList = new List<SGuid>();
    public List<Rect> CustomQualityZonesRectList = new List<Rect>();
    public List<WgoData> MultiInventoryWgoDatas = new List<WgoData>();

    public WorldZoneDef Definition => GameBalance.Me?.GetDataOrNull<WorldZoneDef>(id);

    /// <summary>The best quality the area has reached.</summary>
    private int maxReachedQuality;

    /// <summary>How many of the item the area's objects hold.</summary>
    public int CountItemsOnTownPalettes(string itemId) =>
        wgoDataList.Sum(g => MainGame.WorldData.GetWgoData(g)?.Inventory?.Data?.GetTotalCountInInventory(itemId) ?? 0);
}

public partial class SGuid
{
    public static bool IsNullOrEmpty(SGuid guid) => guid == null || string.IsNullOrEmpty(guid.Id);
}

public partial class GameSceneData
{
    public List<WorldZoneData> worldZones = new List<WorldZoneData>();
    public List<FightingLevelData> fightingLevels = new List<FightingLevelData>();
    public List<DropData> queuedDrops = new List<DropData>();
}

public partial class DropData
{
    public string Id => Item?.id;
}

public partial class GDPointData
{
    public string id;
    public Vector3 Position;
}

/// <summary>The points the story places people and things at.</summary>
public partial class GdPointsData
{
    public List<GDPointData> points = new List<GDPointData>();

    public List<GDPointData> GetGDPointsDataById(string id) => points.FindAll(p => p?.id == id);
}

public partial class WorldData
{
    public GdPointsData gdPointsData = new GdPointsData();

    /// <summary>Whether the world's lookups are ready; the stand-in's always are unless a run says otherwise.</summary>
    public bool HasCache = true;

    public WorldZoneData GetWorldZoneDataById(string id) =>
        gameSceneDataList.SelectMany(s => s.worldZones).FirstOrDefault(z => z?.id == id);

    /// <summary>The first object with that id.</summary>
    public WgoData GetWgoData(string id) => All.FirstOrDefault(w => w.id == id);

    public WgoData GetWgoDataByCustomTag(string tag) => All.FirstOrDefault(w => w.customTag == tag);
    public List<WgoData> GetWgoDataListByGroup(string group) => All.Where(w => w.Definition?.wgoGroup == group).ToList();
}

public partial class PlayerData
{
    /// <summary>The area the player stands in.</summary>
    public WorldZoneData CurrentWorldZoneData { get; set; }
}

// ---------------------------------------------------------------- the calendar

/// <summary>The save's calendar: the day count, and the weekday numbers along LazyConsts.ConstDefs.AllDays,
/// counted from 0.</summary>
public partial class EnvironmentData
{
    public int Day;
    public float TimeOfDay;

    public int CurrentDayNumber => GetDayNumberFromDay(Day);
    public int NextDayNumber => GetDayNumberFromDay(Day + GetDiffInDaysBetweenCurrentAndNext());

    public int GetDayNumberFromDay(int day)
    {
        int week = LazyConsts.ConstDefs.AllDays?.Length ?? 0;
        return week > 0 ? (day % week + week) % week : 0;
    }

    public int GetDiffInDaysBetweenCurrentAndNext() => 1;
}

// ---------------------------------------------------------------- objects in the world

public partial class InteractionEvent
{
    public enum Type { None, Spot }

    public string str;
    public Type type;
}

public partial class DockPointData
{
    public SGuid OccupiedBy;

    public bool IsOccupied => OccupiedBy != null && !string.IsNullOrEmpty(OccupiedBy.Id);
}

public partial class MainWgoPartData
{
    public string variationId;
    public List<DockPointData> DockPointDataList = new List<DockPointData>();
}

public partial class WgoData
{
    public Inventory Inventory;
    public MainWgoPartData MainWgoPartData = new MainWgoPartData();
    public WorldZoneData WorldZoneData;
    public string customTag;
    public bool IsHidden;
    public bool IsInteractable = true;
    public Vector3 BubblePos;
    public SGuid takenDockPointsParentSGuid;
    public List<InteractionEvent> Events = new List<InteractionEvent>();

    /// <summary>The worker set on the object.</summary>
    private SGuid workerId;

    /// <summary>The object's own resources.</summary>
    private GameRes gameRes;

    /// <summary>The scene the object stands in.</summary>
    public string WorldId => Scene?.id;

    public float GetGameRes(string name) => gameRes?.GetWithoutSystemsCheck(name, 0f) ?? 0f;
    public int GetGameResInt(string name) => (int)GetGameRes(name);
    public bool HasPerk(string perkId) => GetGameRes(perkId) > 0f;

    /// <summary>Where a door or passage takes and lands its users: the object's own position.</summary>
    public Vector3 GetTeleportPointPosition() => Position;

    /// <summary>The object went through a passage from one point to another.</summary>
    public void OnTeleportToTransitPoint(Vector3 from, Vector3 to) => Position = to;
}

/// <summary>An object's view in the scene.</summary>
public partial class Wgo : MonoBehaviour
{
    public WgoData Data;
    public Vector3 BubbleDrawablePosition;
}

public static partial class GameScene
{
    /// <summary>The live view of the object with that unique id, in any scene.</summary>
    public static Wgo GetWgoViewGlobal(SGuid uniqueId) =>
        Object.FindObjectsOfType<Wgo>().FirstOrDefault(w => w.Data != null && w.Data.UniqueId.Equals(uniqueId));
}

/// <summary>An object's dialogue script; its FlowScriptController sits on the same object.</summary>
public partial class WgoDataScript : MonoBehaviour
{
    public string ScriptName;
    public WgoData wgoData;
}

/// <summary>Holds every object's dialogue script as a child.</summary>
public partial class WgoDataScriptsManager : MonoBehaviour
{
    private static WgoDataScriptsManager cachedInstance;

    private void Awake() => cachedInstance = this;
}

/// <summary>A dialogue node offering several answers.</summary>
public partial class Flow_MultiAnswer : FlowNode
{
    public class AnswerOption
    {
        public string id;
        public ValueInput valueInput;
        public bool isLockedByDefault;
    }

    public List<AnswerOption> AnswerOptions = new List<AnswerOption>();
}

namespace FENVERA.FlowCanvasNodes
{
    /// <summary>A dialogue node with an answer's conditions (its DayNumber and CustomHideCondition inputs).</summary>
    public partial class Flow_AnswerData : FlowNode
    {
        public bool notAvailable;
    }
}

// ---------------------------------------------------------------- zombies, squads and fights

/// <summary>A zombie's job. The plugins name every member below; GARDENER is the Almanac's spelling of Gardener.</summary>
public enum ZombieType
{
    None,
    Gardener,
    GARDENER = Gardener,
    Harvester,
    Crafter,
    Factory,
    Dweller,
    Magician,
    Worker,
    Technician,
    Porter,
    workerPorter,
    workerCarrier,
    conveyorTransporter,
    Logistics,
    Chef,
    Chemist,
    Soldier,
    SurvThief,
    FIGHTER_FEMALE,
    STANDING_BODY,
    CAROUSEL,
    COUNTER,
    CARETAKER,
    TRANSPORTER,
}

public partial class ZombieWgoData
{
    public ZombieType ZombieType;
    public string Name;
    public Item ZombieItem;
    public SGuid equippedHand, equippedWeapon, equippedArmor, equippedCollar;
    public int techRed, techGreen, techBlue;
    public List<ZombieTalentData> talentData = new List<ZombieTalentData>();
    public List<string> disabledTalentLevelUps = new List<string>();
    public GameRes WorkerGameRes;

    /// <summary>The object the zombie works at; a gardener's own station; a porter's inventory.</summary>
    private SGuid attachedWgoDataUniqueId;
    private SGuid gardenerStation;
    private Inventory porterInventory;
}

public partial class ZombieSystemData
{
    public List<SGuid> zombieOnSceneWgoIds = new List<SGuid>();

    /// <summary>Zombie bodies that are not on the scene (carried, on tables, in store).</summary>
    public List<ZombieWgoData> zombieDrops = new List<ZombieWgoData>();

    public ZombieWgoData GetZombie(SGuid id) => MainGame.WorldData?.GetWgoData(id) as ZombieWgoData;
}

public partial class MilitaryBaseData
{
    public class MilitaryBaseFighter { public SGuid uniqueId; }

    public List<MilitaryBaseFighter> fighters = new List<MilitaryBaseFighter>();

    /// <summary>The squad slots: the objects the fighters stand at.</summary>
    public List<SGuid> fighterContainers = new List<SGuid>();

    public bool IsMercenaryPayed;

    public int GetSquadSlotIndex(SGuid containerId) => fighterContainers.IndexOf(containerId);

    /// <summary>Whether the object is one of the fighters, or with includeContainers one of the squad slots.</summary>
    public bool ContainsFighter(WgoData wgoData, bool includeContainers) =>
        fighters.Exists(f => f?.uniqueId != null && f.uniqueId.Equals(wgoData.UniqueId))
        || includeContainers && fighterContainers.Contains(wgoData.UniqueId);
}

public partial class FightDef : BalanceBaseObject
{
    public string onWinNextFightId;
    public List<NeedItemData> rewards = new List<NeedItemData>();
}

/// <summary>A fight in a scene and the stage it stands at.</summary>
public partial class FightingLevelData
{
    public string id;
    public int CurStageId;
}

// ---------------------------------------------------------------- sermons

public partial class SermonDef : CraftDefBase
{
    public int minParishioners;
    public int sermonDifficulty;
    public LazyExpression successRewardCemeteryMoney;
    public OutputItems successRewardItem;
}

/// <summary>Which church and graveyard a pulpit serves.</summary>
public partial class SermonConfigDef : BalanceBaseObject
{
    public string curWorldZoneId;
    public string attachedWorldZoneId;
}

// ---------------------------------------------------------------- the save

public partial class GameSave
{
    public EnvironmentData environmentData = new EnvironmentData();
    public ZombieSystemData zombieSystemData = new ZombieSystemData();
    public MilitaryBaseData militaryBaseData = new MilitaryBaseData();
}

// ---------------------------------------------------------------- co-op

public partial class NetworkManager
{
    public bool IsCoopGame;
}

public static partial class LazyNetwork
{
    public static bool IsInitialized;
    public static NetworkManager NetworkManager;
}
