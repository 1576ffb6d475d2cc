// Stand-in for the game's balance: the definitions (items, crafts, blueprints, techs, perks, talents,
// formulas, consts ...) held in GameBalance.Me's lists and caches, looked up by id. The lists start empty
// and a run fills them; nothing here holds game data. Written from the plugins' calls only.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>A balance record: a definition with an id.</summary>
public partial class BalanceBaseObject
{
    public string id;
}

/// <summary>A saved object that points at its definition by id.</summary>
public partial class ObjectLinkedToDefinition<T>
{
    public string id;
}

public partial class GameBalanceBase
{
    /// <summary>The definition of type T with this id, searched in every def list of the balance; null
    /// when none was filled.</summary>
    public T GetDataOrNull<T>(string id) where T : BalanceBaseObject
    {
        foreach (FieldInfo field in GetType().GetFields())
            if (field.GetValue(this) is IEnumerable<T> defs)
                foreach (T def in defs)
                    if (def != null && def.id == id) return def;
        return null;
    }
}

public partial class GameBalance : GameBalanceBase
{
    public static GameBalance Me;

    public List<ItemDef> itemDefs = new List<ItemDef>();
    public List<CraftDef> craftDefs = new List<CraftDef>();
    public List<BuildingDef> buildingDefs = new List<BuildingDef>();
    public List<TechDef> techDefs = new List<TechDef>();
    public List<PerkDef> perkDefs = new List<PerkDef>();
    public List<TalentDef> talentDefs = new List<TalentDef>();
    public List<TalentLevelUpDef> talentLevelUpDefs = new List<TalentLevelUpDef>();
    public List<SurveyDef> surveyDefs = new List<SurveyDef>();
    public List<AlchemyFormulaDef> alchemyFormulaDefs = new List<AlchemyFormulaDef>();
    public List<AlchemyMixSourceDef> alchemyMixSourceDefs = new List<AlchemyMixSourceDef>();
    public List<BodyDef> bodyDefs = new List<BodyDef>();
    public List<FishingDef> fishingDefs = new List<FishingDef>();
    public List<ConstDef> constDefs = new List<ConstDef>();
    public List<GameLogicDef> gameLogicsDefs = new List<GameLogicDef>();
    public List<GameResSystemDef> gameResSystemDefs = new List<GameResSystemDef>();
    public List<AchievementDefinition> achievementDefs = new List<AchievementDefinition>();
    public List<WGODef> wgoDefs = new List<WGODef>();
    public List<WorldZoneDef> worldZoneDefs = new List<WorldZoneDef>();
    public List<QuestDef> questDefs = new List<QuestDef>();
    public List<VendorDef> vendorDefs = new List<VendorDef>();
    public List<TownBuildingDef> townBuildingDefs = new List<TownBuildingDef>();
    public List<SermonDef> sermonDefs = new List<SermonDef>();
    public List<SermonConfigDef> sermonConfigDefs = new List<SermonConfigDef>();
    public List<FightDef> fightDefinitions = new List<FightDef>();

    /// <summary>The items of a group, by group id.</summary>
    public Dictionary<string, List<ItemDef>> groupItemsCache = new Dictionary<string, List<ItemDef>>();
    /// <summary>The quality levels of a star item, by its group id.</summary>
    public Dictionary<string, List<ItemDef>> starGroupItemsCache = new Dictionary<string, List<ItemDef>>();
    /// <summary>The growing crafts of the garden beds, by id.</summary>
    public Dictionary<string, CraftDef> gardenGrowingCrafts = new Dictionary<string, CraftDef>();
    /// <summary>The autopsy crafts of a kind, by the item they work on.</summary>
    public Dictionary<AutopsyTypeCraft, Dictionary<string, CraftDef>> autopsyCraftsByTypeAndItemCache = new Dictionary<AutopsyTypeCraft, Dictionary<string, CraftDef>>();
    public Dictionary<string, AlchemyMixSourceDef> alchemyMixSourcesByIdCache = new Dictionary<string, AlchemyMixSourceDef>();
    public Dictionary<string, InspirationLevelData> inspirationLevelsCache = new Dictionary<string, InspirationLevelData>();
    /// <summary>The quests that share a parent with a quest, by quest id.</summary>
    public Dictionary<string, List<string>> questBrothersCache = new Dictionary<string, List<string>>();
    public Dictionary<string, QuestDef> questDefByFinishPhrase = new Dictionary<string, QuestDef>();

    /// <summary>The survey that takes the item in, or null.</summary>
    public static SurveyDef GetSurveyDefForItemOrNull(string itemId) => Me?.surveyDefs.Find(s => s.needItems.Exists(n => n.id == itemId));
}

// ---------------------------------------------------------------- items

// nothing/None and COLLAR/Collar are two spellings the callers use for one member each.
public enum ItemType
{
    nothing,
    None = nothing,
    actionable_Tool_null,
    Bag,
    Armor,
    Weapon,
    MeleeWeapon,
    COLLAR,
    Collar = COLLAR,
    BODYPART,
    DNA,
    Key,
    farmTool,
    FishingRod,
}

// The callers write the plain-item value five ways; they all mean "not a group".
public enum ItemGroup
{
    None,
    NONE = None,
    NotGroup = None,
    NotUsed = None,
    Item = None,
    Group,
    STAR_GROUP,
}

public partial class ItemDef : BalanceBaseObject
{
    // Strength and stars both name the star quality.
    public enum QualityType { None, Strength, stars = Strength, Level }

    public ItemType type;
    public QualityType qualityType;
    public int quality;
    public int basePrice;
    public string iconId;
    public List<string> itemGroupIds = new List<string>();
    public bool isQuestItem, isSeed, isFertilizer, isFuel, isTool, isWeapon, isBattlePotion, isTechPoint;
    public bool isMainOrgan, isOrganMistake, canBeUsedInAlchemy;
    public LazyExpression runesRed, runesGreen, runesBlue;
    public LazyExpression damage;
    public int redSkulls, whiteSkulls;
    public int redSkullsMinCollar, redSkullsMaxCollar;
    public List<string> talentIds = new List<string>();
    public int talentBonus;
    public string bodyLinkedPerk;
    public List<LazyExpression> onUseExpressions = new List<LazyExpression>();
    public List<ExpressionGameRes> gameResOnUse = new List<ExpressionGameRes>();

    /// <summary>The item's name in the current language.</summary>
    public string GetHeader() => LazyBearTechnology.LLBase.L(id);

    public bool IsFightingEquipment() => type == ItemType.Weapon || type == ItemType.MeleeWeapon || type == ItemType.Armor;

    /// <summary>Whether a collar holds a body with these skulls: its red skulls within the collar's range.</summary>
    public bool SkullsInBorders(int white, int red) => red >= redSkullsMinCollar && red <= redSkullsMaxCollar;
}

public partial class Item
{
    private Dictionary<System.Type, SerializedItemProperty> properties = new Dictionary<System.Type, SerializedItemProperty>();

    public ItemDef Definition => GameBalance.Me?.GetDataOrNull<ItemDef>(id);
    public bool IsBag => Definition?.type == ItemType.Bag;
    public int InventorySize => inventorySize;

    /// <summary>The first item of the type inside, or an empty item.</summary>
    public Item GetItemByType(ItemType type) => Inventory.Find(i => i.Definition?.type == type) ?? new Item();
}

public partial class SerializedItemProperty
{
}

/// <summary>A storage's property: it grows as it fills.</summary>
public partial class AutoExpandSerializedItemProperty : SerializedItemProperty
{
}

// ---------------------------------------------------------------- crafts

public partial class ChanceOutputItem
{
    public string id;
    public bool isStarGroup;
    public LazyExpression count, minValue, maxValue, chance;
}

public partial class GroupChanceOutputItem
{
    public List<ChanceOutputItem> chanceItems = new List<ChanceOutputItem>();
}

public partial class OutputItems
{
    public List<ChanceOutputItem> chanceOutputItems = new List<ChanceOutputItem>();
    public List<GroupChanceOutputItem> groupChanceOutputItems = new List<GroupChanceOutputItem>();

    public bool HasOutputItems => chanceOutputItems.Count > 0 || groupChanceOutputItems.Count > 0;
}

public partial class NeedItemData
{
    public string id;
    public ItemGroup groupType;
    public LazyExpression count;
}

public enum AutopsyTypeCraft
{
    ExtractOrgan,
}

public partial class CraftDefBase : BalanceBaseObject
{
    public List<string> craftsIn = new List<string>();
    public List<NeedItemData> needItems = new List<NeedItemData>();
    public List<NeedItemData> needItemsFromWgo = new List<NeedItemData>();
    public OutputItems outputItems = new OutputItems();
    public OutputItems addItemsToWgoOnFinish = new OutputItems();
    public bool isFuelCraft, isAutopsyCraft, isStarCraft;
    public List<string> linkedPerks = new List<string>();
    public int talentLock;
}

public partial class CraftDef
{
    public bool isNeedsUnlock, isHidden, doNotShowInTooltips, isConveyorCraft, isPocketExtractCraft;
    public ItemType customItemTypeAction;
    public string replaceWgoId;
    public int bronzeLevel, silverLevel, goldLevel;
    public List<LazyExpression> onCraftStartExpressions = new List<LazyExpression>();
    public List<LazyExpression> onCraftEndExpressions = new List<LazyExpression>();
}

public partial class SurveyDef : CraftDefBase
{
    public bool isScienceFuelCraft, surveyedAtStart;
    public int techRed, techGreen, techBlue;

    /// <summary>The items the survey takes in.</summary>
    public List<ItemDef> GetSurveyedItemDefs() => needItems.ConvertAll(n => GameBalance.Me?.GetDataOrNull<ItemDef>(n.id)).FindAll(d => d != null);
}

// Undefined and NONE are two spellings of "no mode".
public partial class BuildingDef : BalanceBaseObject
{
    public enum BuildingMode { Undefined, NONE = Undefined, Build, SELF_BUILT, PayForGateway, DisassemblyAndDestroy, ForPurch, System }

    public BuildingMode buildingMode;
    public string wgoId;
    public List<string> buildsIn = new List<string>();
    public List<NeedItemData> needItems = new List<NeedItemData>();
    public bool isNeedsUnlock;
    public int limitMax;
    public string BuildResultIcon;
    public List<LazyExpression> expressionAfterBuilding = new List<LazyExpression>();

    public bool HasLimits => limitMax > 0;
}

public enum TechDefType
{
    None,
    WGO,
    District,
}

public partial class TechDef : BalanceBaseObject
{
    public TechDefType techDefType;
    public string tab;
    public List<string> parents = new List<string>();
    public List<string> craftsAfterUnlock = new List<string>();
    public List<string> buildingsAfterUnlock = new List<string>();
    public List<string> townBuildingsAfterUnlock = new List<string>();
    public List<string> alchemyFormulasAfterUnlock = new List<string>();
    public GameRes wgoRepLock;
    public GameRes districtReputationLock;
}

// ---------------------------------------------------------------- perks and talents

public enum PerkType
{
    None,
    Profession,
    DeviceFertilizerPerk,
}

public partial class PerkDef : BalanceBaseObject
{
    public PerkType perkType;
    public bool isHidden;
    public bool IsFertilizerPerk;
    public string fertilizerItemId;
    public int craftMasteryBonus, craftTotalProgressTicksBonus;
    public float energyAdd, insanityAdd;
    public GameRes setGameResOnAdd, addGameResOnAdd, addGameResOnRemove;
    public List<LazyExpression> onAddExpressions = new List<LazyExpression>();
}

public partial class TalentDef : BalanceBaseObject
{
}

public partial class TalentLevelUpDef : BalanceBaseObject
{
    public enum State { Unknown, Hidden, Locked, Available, Studied }
    public enum LockType { And, Or }

    public string talentId;
    public string icon;
    public List<string> parents = new List<string>();
    public LockType lockType;
    public bool isZombiePerk;
    public string linkedPerk;
    public int talentValueAdd;
    public int techRed, techGreen, techBlue;
    public int ZombieTechPoints;
}

public partial class InspirationDef : BalanceBaseObject
{
    public int completionGoalValue;
}

/// <summary>An inspiration's levels in order.</summary>
public partial class InspirationLevelData
{
    public List<InspirationDef> levels = new List<InspirationDef>();
}

// ---------------------------------------------------------------- alchemy, bodies, fishing

public partial class AlchemyFormulaDef : BalanceBaseObject
{
    public List<string> craftsIn = new List<string>();
    public int runesRed, runesGreen, runesBlue;

    public string GetRunesAsString() => runesRed + "/" + runesGreen + "/" + runesBlue;
}

public partial class AlchemyMixSourceDef : BalanceBaseObject
{
    public string mixId;
    public string formulaId;
    public string ingredient1, ingredient2, ingredient3;
}

public partial class BodyDef : BalanceBaseObject
{
    public int tier;
    public List<string> parts = new List<string>();
    public List<string> pocket = new List<string>();
    public List<string> burialReward = new List<string>();
}

public partial class FishingDef : BalanceBaseObject
{
    public string fishId;
    public string reservoirId;
    public GameRes baitMod;
}

// ---------------------------------------------------------------- consts and game logics

public partial class ConstDef : BalanceBaseObject
{
    public int IntValue;
}

/// <summary>The game's constants. The string values are the stand-in's own; the plugins read them by
/// name through reflection.</summary>
public static partial class LazyConsts
{
    public const string CHULK_BOARD_ENABLED_RES_NAME = "chalk_board_enabled";
    public const string HAPPINESS_KEY = "happiness";
    public const string EXTRA_OVERHEAD_KEY = "extra_overhead";
    public const string RESERVOIR_FISH_CAUGHT_POSTFIX = "_caught";
    public const string FAKE_CRAFT_PREFIX = "fake_";

    /// <summary>The organ types a body has a slot for; a run fills it.</summary>
    public static ItemType[] MAIN_ORGANS_TYPES = new ItemType[0];

    public static partial class ConstDefs
    {
        /// <summary>The ids of the weekday consts in week order; a run fills it.</summary>
        public static string[] AllDays = new string[0];
    }
}

public static partial class GameConsts
{
    public const string PLACEHOLDER_ITEM_ICON = "i_placeholder";
}

public enum GameLogicStartType
{
    None,
    Daily,
    useBooleanLogic,
}

public partial class GameLogicDef : BalanceBaseObject
{
    public GameLogicStartType gameLogicStartType;
    public string dayNumber;
    public float dayTime;
    public LazyExpression condition;
    public List<LazyExpression> execExpressions = new List<LazyExpression>();
}

// ---------------------------------------------------------------- achievements and sprites

public enum AchievementType
{
    None,
    Count,
}

public partial class AchievementDefinition : BalanceBaseObject
{
    public AchievementType AchievementType;
    public int counter;
}

/// <summary>The game's named sprites.</summary>
public partial class EasySpritesCollection : LazyBearTechnology.LazySingletonSO<EasySpritesCollection>
{
    public List<Sprite> sprites = new List<Sprite>();

    public bool HasSprite(string name) => sprites.Exists(s => s != null && s.name == name);
    public Sprite GetSprite(string name, Sprite fallback = null) => sprites.Find(s => s != null && s.name == name) ?? fallback;
}

// ---------------------------------------------------------------- world object definitions

public partial class WGODef : BalanceBaseObject
{
    public string wgoGroup;
    public string talent;
    public string portrait;
    public string craftIconId;
    public string repResName;
    public float hp;
    public int inventorySize;
    public bool OpenInMultiInventory;
    public bool hasRefToOtherWgoInventory;
    public SGuid refToOtherWgoInventory;
    public bool canInsertZombie, isAutoCrafter, considerInventoryQuality;
    public bool noMasteryLock;
    public LazyExpression masteryLock;
    public LazyExpression quality;
    public LazyExpression replaceToWgoOnDie;
    public ToolAction toolAction;
    public OutputItems deathChanceItems;
    public List<LazyExpression> executeOnDeath = new List<LazyExpression>();
    public List<string> teleportDestinationWgoIds = new List<string>();
}

/// <summary>What working at an object takes.</summary>
public partial class ToolAction
{
    public ItemType actionableTool;
}

public partial class WgoData : ObjectLinkedToDefinition<WGODef>
{
}

namespace LazyBearTechnology
{
    /// <summary>A settings asset held once: made on first use unless a run set one.</summary>
    public partial class LazySingletonSO<T> : ScriptableObject where T : ScriptableObject, new()
    {
        private static T instance;

        public static T Instance { get => instance ??= CreateInstance<T>(); set => instance = value; }
    }
}
