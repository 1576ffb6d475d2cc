// Stand-in for the game's areas at work, as Stock Limits calls them: the area's orders (a gardener's
// gather and plant orders, a crafter's delivery orders) with the gardener's order pick and seed checks,
// the zombie workers (carriers, porters, transporters, gardeners, crafters with their craft activity),
// porter stations and cargo lifts, inventories that take, give and list items. The methods the plugin
// patches are declared with the patched names and parameters and are never inlined, so a patch's effect
// shows. Written from the plugins' calls only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SGuid
{
    public static SGuid Empty => new SGuid("");
    public bool IsEmpty => string.IsNullOrEmpty(Id);
}

// ---------------------------------------------------------------- orders

/// <summary>A job an area offers its workers: its target object and who runs it (Empty while free).</summary>
public partial class OrderBase
{
    public SGuid UniqueId = SGuid.New();
    public SGuid TargetWgoUniqueId;
    public SGuid ExecutorUniqueId = SGuid.Empty;
}

/// <summary>Harvest a ripe garden bed.</summary>
public partial class GatherOrder : OrderBase
{
}

/// <summary>Plant a seed in a garden bed: the seed (a star group when isStarGroupItem) and how many packets.</summary>
public partial class PlantOrder : OrderBase
{
    public Item Item;
    public bool isStarGroupItem;
}

public partial class WorldZoneData
{
    private List<OrderBase> orders = new List<OrderBase>();

    public void AddOrder(OrderBase order) => orders.Add(order);
    public OrderBase FindOrder(SGuid id) => orders.Find(o => o.UniqueId.Equals(id));
    public void ClearOrders(List<SGuid> ids) => orders.RemoveAll(o => ids.Contains(o.UniqueId));

    /// <summary>The first free order of the type (any when null) on the target (any when null). Gather
    /// orders are left to a free gardener with a higher mastery when there is one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public OrderBase GetOrderForGardener(ZombieWgoData orderTaker, Type orderType, SGuid target)
    {
        foreach (OrderBase order in orders)
        {
            if (!order.ExecutorUniqueId.IsEmpty || orderType != null && !orderType.IsInstanceOfType(order)) continue;
            if (target != null && !target.Equals(order.TargetWgoUniqueId)) continue;
            if (order is GatherOrder && HasOtherFreeGardenerWithHigherMastery(orderTaker)) continue;
            return order;
        }
        return null;
    }

    /// <summary>Whether another gardener of the area, ready for orders, has a higher gardening mastery.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasOtherFreeGardenerWithHigherMastery(ZombieWgoData gardener)
    {
        int mastery = gardener.GetMasteryLevelForTalentBranch("talent_green");
        ZombieSystemData zombies = MainGame.ZombieSystemData;
        return zombies.zombieOnSceneWgoIds.Select(zombies.GetZombie).Any(z => z != null && z != gardener
            && z.ZombieType == ZombieType.Gardener && z.WorldZoneData?.id == id
            && z.GardenerState == ZombieWgoData.ZombieGardenerState.ReadyForOrders
            && z.GetMasteryLevelForTalentBranch("talent_green") > mastery);
    }

    /// <summary>Whether the area's storages hold enough seeds for the order; a star-group order takes
    /// the first member with enough packets. enoughItemId is the seed found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPlantOrderBeTakenOnExecution(PlantOrder plantOrder, ref string enoughItemId, int currentCount)
    {
        if (!plantOrder.isStarGroupItem || !GameBalance.Me.starGroupItemsCache.TryGetValue(plantOrder.Item.id, out List<ItemDef> star))
            return HasEnoughSeedsToPlant(plantOrder.Item, ref enoughItemId, currentCount);
        foreach (ItemDef member in star)
            if (HasEnoughSeedsToPlant(new Item(member.id, plantOrder.Item.Count), ref enoughItemId, currentCount))
                return true;
        return false;
    }

    /// <summary>The seeds in the area's storages plus those already carried (currentCount) cover the item's count.</summary>
    public bool HasEnoughSeedsToPlant(Item item, ref string enoughItemId, int currentCount)
    {
        if (new MultiInventory(this, null, false).GetTotalCount(item.id) + currentCount < item.Count) return false;
        enoughItemId = item.id;
        return true;
    }
}

// ---------------------------------------------------------------- zombies

public partial class ZombieWgoData
{
    public enum ZombieGardenerState { Idle, ReadyForOrders }
    public enum ZombieConveyorTransporterState { None, Stay }

    public ZombieGardenerState GardenerState;
    public ZombieConveyorTransporterState ConveyorTransporterState;

    /// <summary>The worker's pouch.</summary>
    public Inventory WorkerInventory;

    /// <summary>What a caretaker, or a conveyor transporter, carries in its arms.</summary>
    public Item CaretakerPortableItem, ConveyorTransporterPortableItem;

    /// <summary>The ids of the crafter's delivery orders in its area.</summary>
    public List<SGuid> CrafterOrders = new List<SGuid>();

    private SGuid gardenerExecutingOrder;
    private string crafterOrderedCraftId;
    private ZombieCraftActivity ZombieCraftActivity { get; set; }

    public WgoData AttachedWgoData
    {
        get => MainGame.WorldData?.GetWgoData(attachedWgoDataUniqueId);
        set => attachedWgoDataUniqueId = value?.UniqueId;
    }

    /// <summary>The item equipped in the zombie's hand, found in its body's inventory.</summary>
    public Item Hand => ZombieItem?.Inventory.Find(i => i.UniqueId.Equals(equippedHand));

    /// <summary>The crafter's order a worker is bringing, if any.</summary>
    public OrderBase CrafterCurrentOrder => CrafterOrders.Select(o => WorldZoneData?.FindOrder(o)).FirstOrDefault(o => o != null && !o.ExecutorUniqueId.IsEmpty);

    /// <summary>The level-ups studied in the talent branch.</summary>
    public int GetMasteryLevelForTalentBranch(string talentId) => talentData.Find(t => t.id == talentId)?.studiedLevelUps.Count ?? 0;

    /// <summary>Starts the current craft of the crafter's station when it can start; else orders the
    /// missing ingredients to the station once and remembers the craft ordered for. Orders the area
    /// withdrew are forgotten first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrafterTryPlaceOrderForCurrentCraftOrStartIt()
    {
        CrafterOrders.RemoveAll(o => WorldZoneData?.FindOrder(o) == null);
        WgoData station = AttachedWgoData;
        CraftElementBase element = station?.CraftComponent?.CurrentCraftElement;
        if (element == null || CrafterOrders.Count > 0) return;
        if (station.CraftComponent.GetStartCraftStatus(element, null) == CraftStatus.OK)
        {
            CrafterStartCraftActivity(true);
            return;
        }
        var order = new OrderBase { TargetWgoUniqueId = station.UniqueId };
        station.WorldZoneData?.AddOrder(order);
        CrafterOrders.Add(order.UniqueId);
        crafterOrderedCraftId = element.CraftId;
    }

    /// <summary>Gives the crafter its craft activity (made once), switched on or off.</summary>
    public void CrafterStartCraftActivity(bool isActive)
    {
        if (ZombieCraftActivity == null) ZombieCraftActivity = new GameObject("craft_activity").AddComponent<ZombieCraftActivity>();
        ZombieCraftActivity.Begin(this, isActive);
    }

    /// <summary>Takes the seeds for the order from the area's storages into the pouch (the seed the area's
    /// check names); false when there are not enough.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GardenerTryTakeSeedsFromMultiInventory(PlantOrder plantOrder)
    {
        string seed = null;
        if (WorldZoneData == null || !WorldZoneData.CanPlantOrderBeTakenOnExecution(plantOrder, ref seed, 0)) return false;
        int needed = plantOrder.Item.Count;
        foreach (Inventory storage in new MultiInventory(WorldZoneData, null, false).inventoryList)
        {
            int taken = Math.Min(needed, storage.Data.GetTotalCountInInventory(seed));
            storage.RemoveItemById(seed, taken);
            needed -= taken;
        }
        WorkerInventory.Data.AddItem(new Item(seed, plantOrder.Item.Count - needed));
        return true;
    }

    /// <summary>Plants one packet of the first seed in the pouch into the order's bed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GardenerTryStartPlanting(PlantOrder plantOrder)
    {
        Item seed = WorkerInventory?.GetItemsByGroupId("seed").FirstOrDefault(i => !i.IsEmpty);
        WgoData bed = MainGame.WorldData.GetWgoData(plantOrder.TargetWgoUniqueId);
        if (seed == null || bed?.Inventory == null) return false;
        WorkerInventory.RemoveItemById(seed.id, 1);
        bed.Inventory.Data.AddItem(new Item(seed.id, 1));
        return true;
    }

    /// <summary>Puts everything in the pouch into the area's storages; false when something found no room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GardenerTryPutGardenItemsToMultiInventory()
    {
        var storages = new MultiInventory(WorldZoneData, null, false);
        foreach (Item item in new List<Item>(WorkerInventory.Data.Inventory))
            if (storages.TryAddItem(item) > 0) WorkerInventory.Data.Inventory.Remove(item);
        return WorkerInventory.Data.Inventory.Count == 0;
    }
}

/// <summary>A crafter zombie at work: while active, its station's craft goes on by the frame's time.</summary>
public partial class ZombieCraftActivity : MonoBehaviour
{
    public ZombieWgoData Zombie { get; private set; }
    public bool IsActive { get; private set; }

    internal void Begin(ZombieWgoData zombie, bool isActive)
    {
        Zombie = zombie;
        IsActive = isActive;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (IsActive) Zombie?.AttachedWgoData?.CraftComponent?.UpdateManual(Time.deltaTime);
    }
}

public partial class MainGame
{
    public static ZombieSystemData ZombieSystemData => Instance?.GameSave?.zombieSystemData;
}

/// <summary>The player's body in the scene.</summary>
public partial class PlayerController : MonoBehaviour
{
}

// ---------------------------------------------------------------- porters and cargo lifts

/// <summary>A porter station or cargo lift: the items it may carry, and where to: its target objects, else
/// the storages of its target area.</summary>
public partial class PorterStationDef : BalanceBaseObject
{
    public List<NeedItemData> items = new List<NeedItemData>();
    public List<SGuid> customTargets = new List<SGuid>();
    public string targetWorldZone;
}

public partial class GameBalance
{
    public List<PorterStationDef> porterStationDefs = new List<PorterStationDef>();
}

// ---------------------------------------------------------------- inventories

public partial class Inventory
{
    /// <summary>Puts the item into the container (this inventory's own when null): onto a stack of the same
    /// item when stack is set, else into a free slot; false when there is no room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItemToInventory(Item item, Item container, bool stack)
    {
        container ??= Data;
        Item same = stack ? container.Inventory.Find(i => i.id == item.id) : null;
        if (same != null) same.Count += item.Count;
        else if (container.Inventory.Count < container.inventorySize) container.Inventory.Add(item);
        else return false;
        return true;
    }

    /// <summary>The items of the group (ItemDef.itemGroupIds), in inventory order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Item> GetItemsByGroupId(string groupId) => Data.Inventory.FindAll(i => i.Definition?.itemGroupIds.Contains(groupId) == true);

    /// <summary>Takes up to count of the item out, emptied stacks included.</summary>
    public void RemoveItemById(string itemId, int count)
    {
        foreach (Item item in Data.Inventory.Where(i => i.id == itemId).ToList())
        {
            int taken = Math.Min(count, item.Count);
            item.Count -= taken;
            count -= taken;
            if (item.Count <= 0) Data.Inventory.Remove(item);
        }
    }
}

public partial class NeedItemData
{
    public bool IsGroup => groupType != ItemGroup.None;

    /// <summary>The members of the group the need names.</summary>
    public bool TryGetGroupItemDefs(ref List<ItemDef> members) =>
        (groupType == ItemGroup.STAR_GROUP ? GameBalance.Me.starGroupItemsCache : GameBalance.Me.groupItemsCache).TryGetValue(id, out members);

    /// <summary>How many are needed: the count's number, 1 when it has none.</summary>
    public int GetCount(WgoData wgoData) => CraftCounts.Of(count);
}
