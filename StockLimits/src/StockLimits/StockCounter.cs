using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace StockLimits;

// Stock.cs holds the built copy of Stock; this one stays out of the build.
#if STOCKCOUNTER_STOCK
/// <summary>
/// Запас вещи на зоне: в хранилищах, в руках рабочих и в пути.
/// </summary>
internal readonly struct Stock
{
    internal readonly int InStorage;
    internal readonly int Transfer;
    internal readonly int Porter;

    internal Stock(int inStorage, int transfer, int porter)
    {
        InStorage = inStorage;
        Transfer = transfer;
        Porter = porter;
    }
}
#endif

/// <summary>
/// Считает запас вещей на зоне по игровым данным.
/// </summary>
internal static class StockCounter
{
    private const float CacheSeconds = 1f;

    private const string SupplyStorageArea = "conveyor_storage";

    private static readonly Dictionary<(string Zone, string ItemId), (float Time, Stock Stock)> cache = new Dictionary<(string, string), (float, Stock)>();

    /// <summary>Инвентарь грузчика, если поле есть в игре.</summary>
    private static readonly AccessTools.FieldRef<ZombieWgoData, Inventory> PorterInventory = TryPorterInventory();

    private static readonly List<WgoData> stations = new List<WgoData>();

    private static float stationsTime = -100f;

    private static readonly List<WgoData> lifts = new List<WgoData>();

    private static float liftsTime = -100f;

    private static readonly List<WgoData> transporterStations = new List<WgoData>();

    private static float transporterStationsTime = -100f;

    private static readonly HashSet<string> loggedLinks = new HashSet<string>();

    /// <summary>Запас на зоне из кэша; кэш живёт секунду.</summary>
    internal static Stock Count(WorldZoneData zone, string itemId)
    {
        var key = (zone.id, itemId);
        var now = Time.realtimeSinceStartup;
        if (cache.TryGetValue(key, out var cached) && now - cached.Time < CacheSeconds)
            return cached.Stock;

        var stock = CountLive(zone, itemId, null);
        cache[key] = (now, stock);
        return stock;
    }

    /// <summary>Запас без кэша; excludeZombie не учитывается.</summary>
    internal static Stock CountLive(WorldZoneData zone, string itemId, ZombieWgoData excludeZombie)
    {
        int inZone = 0;
        var seen = new HashSet<Item>();
        foreach (var wgo in zone.MultiInventoryWgoDatas)
        {
            if (wgo?.Definition is null || wgo.Definition.inventorySize == 0)
                continue;
            var inventory = wgo.Inventory?.Data;
            if (inventory != null && seen.Add(inventory))
                inZone += inventory.GetTotalCountInInventory(itemId);
        }
        foreach (var id in zone.wgoDataList)
        {
            var wgo = MainGame.WorldData.GetWgoData(id);
            if (wgo is not { Definition.conveyorType: ConveyorElementType.Conveyor or ConveyorElementType.Container })
                continue;
            if (wgo.Definition.inventorySize == 0)
                continue;
            var inventory = wgo.Inventory?.Data;
            if (inventory is not null && seen.Add(inventory))
                inZone += inventory.GetTotalCountInInventory(itemId);
        }
        // Вещи в руках и в инвентаре рабочих на зоне.
        var onScene = 0;
        var zombieSystem = MainGame.ZombieSystemData;
        foreach (var id in zombieSystem.zombieOnSceneWgoIds)
        {
            var zombie = zombieSystem.GetZombie(id);
            if (zombie is null || zombie == excludeZombie)
                continue;
            if (zombie.WorldZoneData is null || zombie.WorldZoneData.id != zone.id)
                continue;
            var carried = zombie.CaretakerPortableItem;
            if (carried is not null && !carried.IsEmpty && carried.id == itemId)
                onScene += carried.Count;
            if (zombie.ZombieType == ZombieType.workerCarrier)
                onScene += zombie.WorkerInventory?.Data?.GetTotalCountInInventory(itemId) ?? 0;
        }

        var visited = new HashSet<string> { zone.id };
        var delivered = CountDelivered(zone, itemId, seen, visited);
        var transported = CountTransported(zone, itemId, seen, visited);
        return new Stock(inZone, onScene, delivered + transported);
    }

    /// <summary>Запас, который грузчики и грузовые лифты везут с зоны дальше; зоны-цели обходятся рекурсивно.</summary>
    private static int CountDelivered(WorldZoneData zone, string itemId, HashSet<Item> seen, HashSet<string> visited)
    {
        int total = 0;
        var targets = new List<WorldZoneData>();
        foreach (var station in PorterStations())
        {
            if (GameBalance.Me.GetDataOrNull<PorterStationDef>(station.id) is not { } def)
                continue;
            if (!def.items.Exists(n => n != null && n.id == itemId))
                continue;
            if (station.Worker is ZombieWgoData porterZombie
                && porterZombie.ZombieType == ZombieType.workerPorter
                && station.GetGameResInt(itemId) == 1)
            {
                var stayedHere = porterZombie.GetGameResInt("is_staying_at_porter_station") == 1;
                var portZone = stayedHere && porterZombie.WorldZoneData is not null
                    ? porterZombie.WorldZoneData : station.WorldZoneData;
                if (portZone is null || portZone.id != zone.id)
                    continue;
                total += CountTargets(def, zone, itemId, seen);
                if (PorterInventory is not null)
                    total += PorterInventory(porterZombie)?.Data?.GetTotalCountInInventory(itemId) ?? 0;
                AddTargetAreas(def, targets);
            }
        }
        foreach (var lift in CargoLifts())
        {
            if (GameBalance.Me.GetDataOrNull<PorterStationDef>(lift.id) is not { } def)
                continue;
            var listsItem = def.items.Exists(n => n != null && n.id == itemId);
            if (!listsItem || lift.GetGameResInt(itemId) != 1)
                continue;
            if (lift.WorldZoneData is null || lift.WorldZoneData.id != zone.id)
                continue;
            total += CountTargets(def, zone, itemId, seen);
            // Лифт, уже учтённый среди хранилищ зоны, второй раз не считается.
            if (!zone.MultiInventoryWgoDatas.Contains(lift))
                total += CountIn(lift, itemId, seen);
            AddTargetAreas(def, targets);
        }

        foreach (var target in targets)
            if (visited.Add(target.id))
                total += CountDelivered(target, itemId, seen, visited);
        return total;
    }

    /// <summary>Зоны-цели станции: зоны её целей, иначе её зона назначения.</summary>
    private static void AddTargetAreas(PorterStationDef def, List<WorldZoneData> into)
    {
        if (def.customTargets.Count > 0)
        {
            foreach (var targetId in def.customTargets)
            {
                var area = MainGame.WorldData.GetWgoData(targetId)?.WorldZoneData;
                if (area is not null && !into.Contains(area))
                    into.Add(area);
            }
        }
        else if (!string.IsNullOrEmpty(def.targetWorldZone))
        {
            var area = MainGame.WorldData.GetWorldZoneDataById(def.targetWorldZone);
            if (area is not null && !into.Contains(area))
                into.Add(area);
        }
    }

    /// <summary>Запас в целях станции, лежащих вне этой зоны.</summary>
    private static int CountTargets(PorterStationDef def, WorldZoneData zone, string itemId, HashSet<Item> seen)
    {
        int count = 0;
        if (def.customTargets.Count > 0)
        {
            foreach (var targetId in def.customTargets)
            {
                var area = MainGame.WorldData.GetWgoData(targetId)?.WorldZoneData;
                if (area is not null && area.id != zone.id)
                    count += CountIn(MainGame.WorldData.GetWgoData(targetId), itemId, seen);
            }
        }
        else if (!string.IsNullOrEmpty(def.targetWorldZone))
        {
            var area = MainGame.WorldData.GetWorldZoneDataById(def.targetWorldZone);
            if (area is not null && area.id != zone.id)
                foreach (var wgo in area.MultiInventoryWgoDatas)
                    count += CountIn(wgo, itemId, seen);
        }
        return count;
    }

    /// <summary>Грузовые лифты среди объектов станций; список кэшируется на секунду.</summary>
    private static List<WgoData> CargoLifts()
    {
        var now = Time.realtimeSinceStartup;
        if (now - liftsTime < CacheSeconds)
            return lifts;
        liftsTime = now;
        lifts.Clear();
        foreach (var def in GameBalance.Me.porterStationDefs)
        {
            if (def is null || string.IsNullOrEmpty(def.id))
                continue;
            foreach (var wgo in MainGame.WorldData.GetWgoDataList(def.id))
            {
                if (wgo is null)
                    continue;
                if (wgo.Definition?.interactionType != WGODef.InteractionType.CargoElevator)
                    continue;
                if (lifts.Contains(wgo))
                    continue;
                lifts.Add(wgo);
                LogLinkOnce(wgo, "Cargo lift link", def);
            }
        }
        return lifts;
    }

    /// <summary>Запас, который транспортёры зоны везут со склада снабжения, вместе с самим складом.</summary>
    private static int CountTransported(WorldZoneData zone, string itemId, HashSet<Item> seen, HashSet<string> visited)
    {
        if (zone.id == SupplyStorageArea)
            return 0;
        int total = 0;
        bool hasTransporter = false;
        foreach (var station in TransporterStations())
        {
            if (station.Worker is not ZombieWgoData transporter
                || transporter.ZombieType != ZombieType.conveyorTransporter)
                continue;
            var at = transporter.ConveyorTransporterState == ZombieWgoData.ZombieConveyorTransporterState.Stay
                && transporter.WorldZoneData is not null
                ? transporter.WorldZoneData : station.WorldZoneData;
            if (at is null || at.id != zone.id)
                continue;
            hasTransporter = true;
            if (transporter.ConveyorTransporterPortableItem is { IsEmpty: false } carried
                && carried.id == itemId)
                total += carried.Count;
        }
        if (hasTransporter)
        {
            var storage = MainGame.WorldData.GetWorldZoneDataById(SupplyStorageArea);
            if (storage is not null)
            {
                foreach (var wgo in storage.MultiInventoryWgoDatas)
                    total += CountIn(wgo, itemId, seen);
                if (visited.Add(storage.id))
                    total += CountDelivered(storage, itemId, seen, visited);
            }
        }
        return total;
    }

    /// <summary>Станции транспортёров на сцене; список кэшируется на секунду.</summary>
    private static List<WgoData> TransporterStations()
    {
        var now = Time.realtimeSinceStartup;
        if (now - transporterStationsTime < CacheSeconds)
            return transporterStations;
        transporterStationsTime = now;
        transporterStations.Clear();
        var zombieSystem = MainGame.ZombieSystemData;
        foreach (var id in zombieSystem.zombieOnSceneWgoIds)
        {
            var zombie = zombieSystem.GetZombie(id);
            if (zombie?.ZombieType != ZombieType.conveyorTransporter)
                continue;
            var station = zombie.AttachedWgoData;
            if (station is null || transporterStations.Contains(station))
                continue;
            transporterStations.Add(station);
            if (loggedLinks.Add(station.UniqueId.Id))
                Plugin.Log.LogInfo($"Transporter link: {station.id} in area {station.WorldZoneData?.id ?? "?"} (transporter in area {zombie.WorldZoneData?.id ?? "?"}) -> storages of area {SupplyStorageArea}.");
        }
        return transporterStations;
    }

    private static int CountIn(WgoData wgo, string itemId, HashSet<Item> seen)
    {
        var inventory = wgo?.Inventory?.Data;
        return inventory is not null && seen.Add(inventory) ? inventory.GetTotalCountInInventory(itemId) : 0;
    }

    /// <summary>Станции грузчиков на сцене; список кэшируется на секунду.</summary>
    private static List<WgoData> PorterStations()
    {
        var now = Time.realtimeSinceStartup;
        if (now - stationsTime < CacheSeconds)
            return stations;
        stationsTime = now;
        stations.Clear();
        var zombieSystem = MainGame.ZombieSystemData;
        foreach (var id in zombieSystem.zombieOnSceneWgoIds)
        {
            var zombie = zombieSystem.GetZombie(id);
            if (zombie?.ZombieType != ZombieType.workerPorter)
                continue;
            var station = zombie.AttachedWgoData;
            if (station is null || stations.Contains(station))
                continue;
            if (GameBalance.Me.GetDataOrNull<PorterStationDef>(station.id) is not { } def)
                continue;
            stations.Add(station);
            LogLinkOnce(station, "Porter link", def);
        }
        return stations;
    }

    private static void LogLinkOnce(WgoData station, string kind, PorterStationDef def)
    {
        if (!loggedLinks.Add(station.UniqueId.Id))
            return;
        // Включённые на станции вещи.
        var on = new List<string>();
        foreach (var n in def.items)
            if (n != null && station.GetGameResInt(n.id) == 1)
                on.Add(n.id);
        var to = def.customTargets.Count > 0
            ? string.Join(", ", def.customTargets.ConvertAll(id => $"{id} (" + (MainGame.WorldData.GetWgoData(id)?.WorldZoneData?.id ?? "not built") + ")"))
            : "storages of area " + def.targetWorldZone;
        Plugin.Log.LogInfo($"{kind}: {station.id} in area {station.WorldZoneData?.id ?? "?"} -> {to}; items switched on: {(on.Count > 0 ? string.Join(", ", on) : "none")}.");
    }

    internal static void Invalidate() => cache.Clear();

    private static AccessTools.FieldRef<ZombieWgoData, Inventory> TryPorterInventory()
    {
        try
        {
            return AccessTools.FieldRefAccess<ZombieWgoData, Inventory>("porterInventory");
        }
        catch (Exception)
        {
            return null;
        }
    }
}
