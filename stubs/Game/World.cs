// Stand-in for the game's world and save flow: items and inventories, world objects (WgoData) with their
// definitions, scenes that hold the objects and the items lying on the ground, the MainGame that runs a
// game on a save slot and ticks every station each frame, and the SaveSystem that saves, loads and
// removes slots. Plain bodies written from the plugins' calls; no game data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SGuid
{
    public string Id;

    public SGuid(string id) { Id = id; }
    public SGuid(Guid guid) { Id = guid.ToString(); }

    public static SGuid New() => new SGuid(System.Guid.NewGuid());
    public Guid Guid => System.Guid.Parse(Id);
    public override bool Equals(object obj) => obj is SGuid o && o.Id == Id;
    public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    public override string ToString() => Id;
}

public partial class Item
{
    public string id;
    public int Count;
    public SGuid UniqueId = SGuid.New();

    /// <summary>What the item holds, when it is a container.</summary>
    public List<Item> Inventory = new List<Item>();
    public int inventorySize = 1;

    public Item() { }
    public Item(string id, int count) { this.id = id; Count = count; }

    public bool IsEmpty => string.IsNullOrEmpty(id) ? Inventory.Count == 0 : Count <= 0;

    public void AddItem(Item item)
    {
        Item same = Inventory.FirstOrDefault(i => i.id == item.id);
        if (same != null) same.Count += item.Count;
        else Inventory.Add(item);
    }

    public List<Item> RemoveAllItems()
    {
        var all = new List<Item>(Inventory);
        Inventory.Clear();
        return all;
    }

    /// <summary>How many of the item the container (this item when null) holds; with includeBags, also inside
    /// the bags it holds.</summary>
    public int GetTotalCountInInventory(string itemId, Item container = null, bool includeBags = false)
    {
        Item from = container ?? this;
        int count = from.Inventory.Where(i => i.id == itemId).Sum(i => i.Count);
        return includeBags ? count + from.Inventory.Where(i => i.IsBag).Sum(b => b.GetTotalCountInInventory(itemId)) : count;
    }
}

public partial class Inventory
{
    /// <summary>The container item whose Inventory holds the contents.</summary>
    public Item Data;

    public Inventory(int size) { Data = new Item { inventorySize = size }; }
}

public enum ConveyorElementType
{
    None,
    Belt,
    Crafter,
    Conveyor,
    Container,
}

public partial class WGODef
{
    public enum InteractionType
    {
        None,
        Craft,
        CRAFTING = Craft, // the Almanac's spelling of Craft
        Crematoriumgenerator,
        BioReactor,
        CrafterConveyor,
        ConveyorElementsCrafter,
        Battle,
        Bed,
        CanBeClimbed,
        DelayedTeleport,
        GoldenLockToken,
        GardenTablet,
        CargoElevator,
    }

    public InteractionType interactionType;
    public ConveyorElementType conveyorType;
}

/// <summary>A world object's data: a station, a chest, a zombie.</summary>
public partial class WgoData : ICraftable
{
    public SGuid UniqueId = SGuid.New();
    public WGODef Definition;
    public CraftComponent CraftComponent;
    public Inventory craftInventory;
    public IWorker Worker;
    public Vector3 Position;

    /// <summary>The scene the object stands in.</summary>
    public GameSceneData Scene;

    /// <summary>Tech points the station made and keeps until they drop.</summary>
    public int storedTechPoints;

    public WgoData() { CraftComponent = new CraftComponent(this); }

    public WgoData(WGODef definition) : this()
    {
        Definition = definition;
        id = definition?.id;
    }

    public IWorker CraftableAttachedWorker => Worker;
    public Inventory CraftableObjectCraftInventory => craftInventory;

    /// <summary>Lays an item on the ground next to the object.</summary>
    public void MakeDrop(Item item)
    {
        Scene?.droppedItems.Add(new DropData { Item = item, WorldId = Scene.id, Position = Position });
    }

    /// <summary>Throws the stored tech points out as beads.</summary>
    public void DropStoredTechPoints()
    {
        for (; storedTechPoints > 0; storedTechPoints--)
            TechPointsSpawner.Instance.SpawnTechPoint(Position + Vector3.up, true);
    }
}

public partial class ConveyorWgoData : WgoData
{
}

public partial class ZombieWgoData : WgoData, IWorker
{
}

public partial class DropData
{
    public Item Item;
    public string WorldId;
    public Vector3 Position;
}

public partial class GameSceneData
{
    public string id;
    public List<WgoData> wgoDataList = new List<WgoData>();
    public List<DropData> droppedItems = new List<DropData>();

    public T Add<T>(T wgo) where T : WgoData
    {
        wgo.Scene = this;
        wgoDataList.Add(wgo);
        return wgo;
    }
}

public partial class WorldData
{
    public List<GameSceneData> gameSceneDataList = new List<GameSceneData>();

    public IEnumerable<WgoData> All => gameSceneDataList.SelectMany(s => s.wgoDataList);
    public WgoData GetWgoData(SGuid uniqueId) => All.FirstOrDefault(w => w.UniqueId.Equals(uniqueId));
    public List<WgoData> GetWgoDataList(string id) => All.Where(w => w.id == id).ToList();

    public GameSceneData Scene(string id)
    {
        GameSceneData scene = gameSceneDataList.FirstOrDefault(s => s.id == id);
        if (scene == null) gameSceneDataList.Add(scene = new GameSceneData { id = id });
        return scene;
    }
}

public partial class PlayerData
{
}

public partial class GameSave
{
    public WorldData worldData = new WorldData();
    public PlayerData playerData = new PlayerData();
}

public partial class SaveSlotData
{
    public string slotName;
    public bool isDemoSave;
}

/// <summary>Keeps each slot's game (in memory, with a marker file in the save folder).</summary>
public static partial class SaveSystem
{
    private static readonly Dictionary<string, GameSave> saves = new Dictionary<string, GameSave>();

    public static string SaveFolder => Path.Combine(Application.persistentDataPath, "saves");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Save(SaveSlotData slotData, GameSave gameSave, Action callbackSuccessful)
    {
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllText(Path.Combine(SaveFolder, slotData.slotName + ".sav"), DateTime.UtcNow.ToString("o"));
        saves[slotData.slotName] = gameSave;
        callbackSuccessful?.Invoke();
    }

    public static GameSave Load(SaveSlotData slotData) => saves.TryGetValue(slotData.slotName, out GameSave save) ? save : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Remove(SaveSlotData slotData)
    {
        string file = Path.Combine(SaveFolder, slotData.slotName + ".sav");
        if (!saves.Remove(slotData.slotName) && !File.Exists(file)) return false;
        File.Delete(file);
        return true;
    }
}

/// <summary>The running game: the slot it plays, its save, and a tick of every station each frame.</summary>
public partial class MainGame : MonoBehaviour
{
    // The plugins name the running game three ways (Game, InGameState, Playing): one state.
    public enum GameState { MainMenu, Game, InGameState = Game, Playing = Game }

    public static MainGame Instance { get; private set; }
    public static WorldData WorldData => Instance?.GameSave?.worldData;
    public static PlayerData PlayerData => Instance?.GameSave?.playerData;

    public SaveSlotData SaveSlotData;
    public GameSave GameSave;
    public GameState gameState = GameState.MainMenu;

    private void Awake() => Instance = this;

    /// <summary>Starts a new game on the slot set in SaveSlotData.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateGameSaveAndStart()
    {
        GameSave = new GameSave();
        gameState = GameState.Game;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueGame(SaveSlotData saveSlotData, GameSave gameSave)
    {
        SaveSlotData = saveSlotData;
        GameSave = gameSave;
        gameState = GameState.Game;
    }

    /// <summary>Saves the running game to its slot.</summary>
    public void SaveGame(Action done = null) => SaveSystem.Save(SaveSlotData, GameSave, done);

    private void Update()
    {
        if (gameState != GameState.Game || WorldData == null) return;
        if (EnvironmentEngine.Instance != null) EnvironmentEngine.Instance.CustomUpdate(Time.deltaTime);
        foreach (WgoData wgo in WorldData.All.ToList()) wgo.CraftComponent?.Update();
    }
}
