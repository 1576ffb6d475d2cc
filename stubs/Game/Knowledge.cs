// Stand-in for what the player knows and owns: the knowledge system, perks, talents, game logics,
// achievements, and the player's resources and inventories. Everything starts empty and a run fills it.
// Written from the plugins' calls only.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>What the player has unlocked, seen and learned, as id lists.</summary>
public partial class KnowledgeSystem
{
    public List<string> visitedWorldZones = new List<string>();
    public List<string> viewedTutorials = new List<string>();
    public List<string> unlockedCrafts = new List<string>();
    public List<string> blackListCrafts = new List<string>();
    public List<string> knownMixCrafts = new List<string>();
    public List<string> unlockedBuildings = new List<string>();
    public List<string> lockedBuildings = new List<string>();
    public List<string> unlockedTownBuildings = new List<string>();
    public List<string> lockedTownBuildings = new List<string>();
    public List<string> unlockedPhrases = new List<string>();
    public List<string> blackListPhrases = new List<string>();
    public List<string> hiddenTalentLevelUps = new List<string>();
    public List<string> unknownTalentLevelUps = new List<string>();
    public List<string> unlockedCustomHudDaySprites = new List<string>();
    public List<ItemType> unlockedOrgans = new List<ItemType>();

    public List<string> unlockedTechs = new List<string>();
    public List<string> hiddenTechs = new List<string>();
    public List<string> lockedTechTabs = new List<string>();
    public List<string> completedSurveys = new List<string>();
    public List<string> completedOneTimeCrafts = new List<string>();
    public List<string> knownAlchemyFormulas = new List<string>();
    public List<string> hiddenInspirations = new List<string>();
    public List<string> unlockedVendorsForOrders = new List<string>();
    public List<CharacterWindowData.CharPage> lockedCharTabs = new List<CharacterWindowData.CharPage>();

    public bool IsTechUnlocked(string techId) => unlockedTechs.Contains(techId);
    public bool IsTechHidden(string techId) => hiddenTechs.Contains(techId);
    public bool IsTechTabLocked(string tab) => lockedTechTabs.Contains(tab);
    public bool IsSurveyCompleted(SurveyDef survey) => completedSurveys.Contains(survey.id);
    public bool IsOneTimeCraftCompleted(CraftDef craft) => completedOneTimeCrafts.Contains(craft.id);
    public bool IsAlchemyFormulaKnown(AlchemyFormulaDef formula) => knownAlchemyFormulas.Contains(formula.id);
    public bool IsInspirationHidden(string inspirationId) => hiddenInspirations.Contains(inspirationId);
    public bool IsVendorForOrdersUnlocked(string vendorId) => unlockedVendorsForOrders.Contains(vendorId);
    public bool IsCharTabLocked(CharacterWindowData.CharPage page) => lockedCharTabs.Contains(page);
}

/// <summary>The character window's data; only its page names are used.</summary>
public partial class CharacterWindowData
{
    public enum CharPage { Quests }
}

// ---------------------------------------------------------------- perks and talents

public partial class PerkData : ObjectLinkedToDefinition<PerkDef>
{
}

public partial class PerkSystemData
{
    public List<PerkData> activePerks = new List<PerkData>();
}

/// <summary>A talent branch and the level-ups studied in it.</summary>
public partial class TalentData : ObjectLinkedToDefinition<TalentDef>
{
    public List<string> studiedLevelUps = new List<string>();
}

public partial class ZombieTalentData : TalentData
{
    public int curTalentValue;
}

public partial class TalentSystemData
{
    public List<TalentData> talents = new List<TalentData>();

    public TalentData GetTalentBranch(string talentId) => talents.Find(t => t.id == talentId);
}

// ---------------------------------------------------------------- game logics and achievements

public partial class GameLogicData : ObjectLinkedToDefinition<GameLogicDef>
{
    public int lastExecDay;
}

public partial class GameLogicSystemData
{
    public List<GameLogicData> gameLogics = new List<GameLogicData>();
}

/// <summary>One achievement's progress in the save.</summary>
public partial class AchievementData
{
    public string id;
    public int countProgress;
    public bool isCompleted;
}

public partial class AchievementsSystem
{
    private List<AchievementData> achievementDatas = new List<AchievementData>();
}

// ---------------------------------------------------------------- the save and the player

public partial class GameSave
{
    public KnowledgeSystem knowledgeSystem = new KnowledgeSystem();
    public PerkSystemData perkSystemData = new PerkSystemData();
    public TalentSystemData talentSystemData = new TalentSystemData();
    public GameLogicSystemData gameLogicSystemData = new GameLogicSystemData();
    public AchievementsSystem achievementsSystem = new AchievementsSystem();
}

public partial class PlayerData
{
    /// <summary>The player's resources.</summary>
    private GameRes res = new GameRes();

    public Inventory toolBeltInventory;
    public Inventory Inventory => inventory;

    /// <summary>The player's own id, told apart from the zombies'.</summary>
    public SGuid Guid = SGuid.New();

    /// <summary>The bodies the player carries overhead.</summary>
    public List<Item> OverheadItems = new List<Item>();

    /// <summary>How many bodies the player may carry, and the extra the perks give.</summary>
    public int OverheadStackLimit { get; set; } = 1;
    public int ExtraOverhead { get; set; }

    public float GetRes(string type, float defaultValue = 0f) => res.Get(type, defaultValue);
    public int GetResInt(string type) => res.GetInt(type);
}

/// <summary>Every storage of an area taken together, plus any inventory added to it.</summary>
public partial class MultiInventory
{
    public List<Inventory> inventoryList = new List<Inventory>();

    /// <summary>The area's storages (its objects that keep no reference to another's inventory), then the
    /// extra inventory when one is given: first when extraFirst is set, else last.</summary>
    public MultiInventory(WorldZoneData worldZoneData, Inventory extra, bool extraFirst)
    {
        if (worldZoneData != null)
            foreach (WgoData wgo in worldZoneData.MultiInventoryWgoDatas)
                if (wgo?.Inventory != null && wgo.Definition?.hasRefToOtherWgoInventory != true) inventoryList.Add(wgo.Inventory);
        if (extra != null) inventoryList.Insert(extraFirst ? 0 : inventoryList.Count, extra);
    }

    public void Add(Inventory inventory) => inventoryList.Add(inventory);

    public int GetTotalCount(string itemId) => inventoryList.Sum(i => i.Data.GetTotalCountInInventory(itemId));

    /// <summary>Puts the item into the first inventory that holds that item or has a free slot; the count
    /// put in, 0 when none had room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TryAddItem(Item item)
    {
        Inventory into = inventoryList.FirstOrDefault(i => i.Data.Inventory.Exists(o => o.id == item.id))
                         ?? inventoryList.FirstOrDefault(i => i.Data.Inventory.Count < i.Data.inventorySize);
        if (into == null) return 0;
        into.Data.AddItem(item);
        return item.Count;
    }
}
