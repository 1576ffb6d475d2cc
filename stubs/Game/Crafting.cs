// Stand-in for the game's crafting: craft definitions, queued craft elements, the station's craft
// component with its plain cycle (queue -> Production -> ProductionFinished -> output handed out), and the
// tech-point beads a station spawns. The methods the plugins patch are declared with the patched names
// and parameters and are never inlined, so a patch's effect shows. Written from the plugins' calls only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum CraftStatus
{
    Done,
    NeedDropping,
    OK,
    Ok = OK, // the plugins spell "can start" both ways
    By_space_res,
    By_need_items,
}

public enum CraftComponentStatus
{
    NoCrafting,
    Production,
    ProductionFinished,
    StorageOutput,
}

public partial class CraftDefBase
{
    public bool isAuto;

    /// <summary>Seconds of one cycle.</summary>
    public float craftTime = 1f;

    /// <summary>What one cycle makes: item id and count.</summary>
    public List<Item> output = new List<Item>();
}

public partial class CraftDef : CraftDefBase
{
    public bool isObjDestroyCraft;
}

public partial class CraftElementBase
{
    public CraftDefBase Def;

    /// <summary>Seconds spent on the running cycle.</summary>
    public float progress;

    /// <summary>Cycles still to run; an auto craft with 0 runs on until it is removed.</summary>
    public int amount = 1;

    public CraftElementBase() { }
    public CraftElementBase(CraftDefBase def) { Def = def; }

    /// <summary>Done when the station's craft inventory has room for the output, else the output must be
    /// taken out first (NeedDropping).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CraftStatus CanFinishCraft(ICraftable craftableObject)
    {
        Inventory inventory = craftableObject?.CraftableObjectCraftInventory;
        if (inventory == null || inventory.Data == null) return CraftStatus.Done;
        return inventory.Data.Inventory.Count + Def.output.Count > inventory.Data.inventorySize ? CraftStatus.NeedDropping : CraftStatus.Done;
    }

    /// <summary>New items for one finished cycle: the def's output and the sure entries (no chance) of its
    /// outputItems.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Item> MakeOutput()
    {
        var made = new List<Item>();
        foreach (Item o in Def.output) made.Add(new Item(o.id, o.Count));
        foreach (ChanceOutputItem o in Def.outputItems.chanceOutputItems) if (o.chance == null) made.Add(new Item(o.id, CraftCounts.Of(o.count)));
        return made;
    }
}

public partial class CraftComponent
{
    public ICraftable CraftableObject;
    public CraftComponentStatus Status = CraftComponentStatus.NoCrafting;
    public List<CraftElementBase> CraftElementsQueue = new List<CraftElementBase>();
    public bool IsDestroyingCraftActive;

    public CraftComponent(ICraftable craftable) { CraftableObject = craftable; }

    /// <summary>The entry the station works on: the running one, else the first queued entry whose start check
    /// allows it, else the front one, which waits.</summary>
    public CraftElementBase CurrentCraftElement =>
        CraftElementsQueue.Find(e => e.IsStarted) ?? CraftElementsQueue.Find(e => GetStartCraftStatus(e, null) == CraftStatus.OK)
        ?? (CraftElementsQueue.Count > 0 ? CraftElementsQueue[0] : null);

    public void AddCraft(CraftElementBase element)
    {
        CraftElementsQueue.Add(element);
        if (Status == CraftComponentStatus.NoCrafting) Status = CraftComponentStatus.Production;
    }

    /// <summary>One game frame of the station: a cycle starts when the start check allows it, a running one
    /// advances; a finished one is handed out when CanFinishCraft allows it, else it waits for the player to
    /// take the output. A Crafter's or Harvester's bench moves only with its zombie's craft activity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (CraftableObject?.CraftableAttachedWorker is ZombieWgoData { ZombieType: ZombieType.Crafter or ZombieType.Harvester }) return;
        UpdateManual(Time.deltaTime);
    }

    /// <summary>Moves the station's craft on by deltaTime (see Update).</summary>
    public void UpdateManual(float deltaTime)
    {
        CraftElementBase element = CurrentCraftElement;
        if (element == null) { Status = CraftComponentStatus.NoCrafting; return; }
        if (Status == CraftComponentStatus.Production)
        {
            if (!TryStart(element)) return;
            element.progress += deltaTime;
            if (element.progress >= element.Def.craftTime) PreFinishUpdate();
        }
        else if (Status == CraftComponentStatus.ProductionFinished && element.CanFinishCraft(CraftableObject) == CraftStatus.Done)
        {
            FinishCycle(element);
        }
    }

    /// <summary>The step at the end of a cycle: the craft is marked finished.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PreFinishUpdate()
    {
        Status = CraftComponentStatus.ProductionFinished;
    }

    /// <summary>Carries an auto craft on without the player: the running cycle advances by the frame's
    /// time, and a complete one is handed out and the next begins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueAutoCraft()
    {
        CraftElementBase element = CurrentCraftElement;
        if (element == null) return;
        if (Status == CraftComponentStatus.Production)
        {
            if (!TryStart(element)) return;
            element.progress += Time.deltaTime;
            if (element.progress < element.Def.craftTime) return;
        }
        FinishCycle(element);
    }

    private void FinishCycle(CraftElementBase element)
    {
        HandleOutput(element, out bool _);
        element.progress = 0f;
        element.IsStarted = false;
        if (element.amount > 0 && --element.amount == 0) CraftElementsQueue.Remove(element);
        Status = CurrentCraftElement != null ? CraftComponentStatus.Production : CraftComponentStatus.NoCrafting;
    }

    /// <summary>Puts a finished cycle's output into the station's craft inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleOutput(CraftElementBase craftElementBase, out bool isZombieCrafterMadeDrop)
    {
        isZombieCrafterMadeDrop = false;
        Inventory inventory = CraftableObject?.CraftableObjectCraftInventory;
        foreach (Item item in craftElementBase.MakeOutput())
        {
            if (inventory?.Data != null) inventory.Data.AddItem(item);
            else CraftableObject?.MakeDrop(item);
        }
    }
}

public interface ICraftable
{
    IWorker CraftableAttachedWorker { get; }
    Inventory CraftableObjectCraftInventory { get; }
    void MakeDrop(Item item);
}

public interface IWorker
{
}

/// <summary>A tech-point bead lying in the world.</summary>
public partial class TechPointDrop : MonoBehaviour
{
    public Rigidbody RigidBody;

    /// <summary>Makes a bead at a place in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TechPointDrop Spawn(Vector3 position)
    {
        var go = new GameObject("tech_point", typeof(Rigidbody));
        go.transform.position = position;
        TechPointDrop drop = go.AddComponent<TechPointDrop>();
        drop.RigidBody = go.GetComponent<Rigidbody>();
        drop.RigidBody.position = position;
        return drop;
    }
}

/// <summary>Throws a station's tech points into the world as beads.</summary>
public partial class TechPointsSpawner
{
    public static readonly TechPointsSpawner Instance = new TechPointsSpawner();

    /// <summary>The impulse that flings a bead away from the station.</summary>
    public float impulse = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TechPointDrop SpawnTechPoint(Vector3 position, bool applyImpulse)
    {
        TechPointDrop drop = TechPointDrop.Spawn(position);
        if (applyImpulse)
        {
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            drop.RigidBody.AddForce(new Vector3(Mathf.Cos(angle), 1f, Mathf.Sin(angle)) * impulse, ForceMode.Impulse);
        }
        return drop;
    }
}
