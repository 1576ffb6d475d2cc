using System;
using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.Data;

// Everything the patch can wrongly leak walks through here, so the whole file is that decision:
// "known" means the player has the fact in hand, and nothing more.
internal static class Gates
{
    // The visited zone set, keyed on the frame.
    private static int visitedFrame = -1;
    /// <summary>
    /// Rebuilt at most once per frame, and every caller in that frame shares the same set, so
    /// callers must not change it.
    /// </summary>
    private static HashSet<string> visited;

    // Zone rectangles, sorted per scene.
    private static Dictionary<string, List<WorldZoneData>> zonesByScene;

    internal static KnowledgeSystem Knowledge =>
        MainGame.Instance != null ? MainGame.Instance.GameSave?.knowledgeSystem : null;

    // `Knowledge` alone is not enough to trust - the field can survive a return to the menu.
    internal static bool InGame =>
        MainGame.Instance != null && MainGame.Instance.GameSave != null &&
        MainGame.PlayerData != null && Knowledge != null;

    // `needsUnlock` alone is not enough to trust - it is false for a plain crafting bench, which
    // the game nevertheless stops at once crafted. All three are required.
    internal static bool CraftKnown(CraftDef craft)
    {
        KnowledgeSystem k = Knowledge;
        return k != null && (!craft.isNeedsUnlock || k.unlockedCrafts.Contains(craft.id)) &&
               !k.blackListCrafts.Contains(craft.id) && !k.IsOneTimeCraftCompleted(craft);
    }

    // A building counts only when it has a real mode, is unlocked where it needs to be, and is not locked.
    internal static bool BuildingKnown(BuildingDef def)
    {
        KnowledgeSystem k = Knowledge;
        return k != null && def.buildingMode != BuildingDef.BuildingMode.Undefined &&
               def.buildingMode != BuildingDef.BuildingMode.PayForGateway &&
               (!def.isNeedsUnlock || k.unlockedBuildings.Contains(def.id)) &&
               !k.lockedBuildings.Contains(def.id);
    }

    internal static bool FormulaKnown(AlchemyFormulaDef def)
    {
        // Comparing with true turns a missing knowledge system into false.
        return Knowledge?.IsAlchemyFormulaKnown(def) == true;
    }

    // Read straight from the save's visited list.
    internal static HashSet<string> Visited()
    {
        // The frame count is never -1, so after a reset the first call always rebuilds the set.
        if (visited != null && visitedFrame == Time.frameCount) return visited;
        visited = new HashSet<string>(StringComparer.Ordinal);
        List<string> list = Knowledge?.visitedWorldZones;
        // A missing list leaves the set empty, so no zone counts as visited.
        if (list != null) foreach (string id in list) visited.Add(id);
        visitedFrame = Time.frameCount;
        return visited;
    }

    /// <summary>
    /// Maps each desk id to the visited zones it stands in. Zones with no builder, unvisited zones
    /// and desks without a name are left out.
    /// </summary>
    internal static Dictionary<string, List<WorldZoneDef>> ReachableDesks()
    {
        Dictionary<string, List<WorldZoneDef>> result =
            new Dictionary<string, List<WorldZoneDef>>(StringComparer.Ordinal);
        HashSet<string> done = Visited();
        foreach (WorldZoneDef zone in GameBalance.Me.worldZoneDefs)
        {
            if (string.IsNullOrEmpty(zone.builderId) || !done.Contains(zone.id)) continue;
            if (Names.DeskName(zone.builderId) == null) continue;
            WGODef d = GameBalance.Me.GetDataOrNull<WGODef>(zone.builderId);
            // The golden lock is a host-seat token, not a desk that makes anything.
            if (d != null && d.interactionType == WGODef.InteractionType.GoldenLockToken) continue;
            // Several zones can share one desk, so each desk keeps a list.
            if (!result.TryGetValue(zone.builderId, out var list)) result[zone.builderId] = list = new List<WorldZoneDef>();
            list.Add(zone);
        }
        return result;
    }

    // Scanned by hand over each scene's zones, highest processing priority first.
    internal static WorldZoneData ZoneAt(string sceneId, Vector3 position)
    {
        if (string.IsNullOrEmpty(sceneId)) return null;
        // Built on the first call and kept until Reset.
        if (zonesByScene == null)
        {
            zonesByScene = new Dictionary<string, List<WorldZoneData>>(StringComparer.Ordinal);
            foreach (GameSceneData data in MainGame.WorldData.gameSceneDataList)
            {
                List<WorldZoneData> list = new List<WorldZoneData>(data.worldZones);
                // Highest priority first, so where rectangles overlap the first match wins. A
                // point inside zones of priority 5 and 1 lands in the 5.
                list.Sort((a, b) => b.processingPriority.CompareTo(a.processingPriority));
                zonesByScene[data.id] = list;
            }
        }
        if (!zonesByScene.TryGetValue(sceneId, out List<WorldZoneData> zones)) return null;
        // Rectangles lie on the ground plane, so world x and z are used and the height y is
        // ignored.
        Vector2 p = new Vector2(position.x, position.z);
        foreach (WorldZoneData zone in zones)
            if (zone.wholeZoneRect.Contains(p)) return zone;
        return null;
    }

    // The object's own zone, or else the one its position falls in.
    internal static WorldZoneData ZoneOf(WgoData wgo)
    {
        // One unreadable object is logged once and yields null, so the rest of a scan goes on.
        try { return wgo.WorldZoneData ?? ZoneAt(wgo.WorldId, wgo.Position); }
        catch (Exception e) { Kit.WarnOnce("Almanac.gates.zone", "Finding an object's area failed: " + e.Message); return null; }
    }

    internal static bool ExistsInVisitedZone(string wgoId) => FirstVisitedZoneOf(wgoId) != null;

    // The zone the first visited copy of a place stands in.
    internal static WorldZoneData FirstVisitedZoneOf(string wgoId)
    {
        List<WgoData> list = MainGame.WorldData?.GetWgoDataList(wgoId);
        if (list == null) return null;
        HashSet<string> done = Visited();
        foreach (WgoData wgo in list)
        {
            WorldZoneData zone = ZoneOf(wgo);
            // The order of the game's own list decides which copy counts as first.
            if (zone != null && done.Contains(zone.id)) return zone;
        }
        return null;
    }

    // Every distinct visited zone among the copies of a place.
    internal static List<WorldZoneData> VisitedZonesOf(string wgoId)
    {
        List<WorldZoneData> result = new List<WorldZoneData>();
        List<WgoData> list = MainGame.WorldData?.GetWgoDataList(wgoId);
        if (list == null) return result;
        HashSet<string> done = Visited();
        foreach (WgoData wgo in list)
        {
            WorldZoneData zone = ZoneOf(wgo);
            // Each zone is added once, however many copies stand in it.
            if (zone == null || !done.Contains(zone.id) || result.Contains(zone)) continue;
            result.Add(zone);
        }
        return result;
    }

    internal static void Reset()
    {
        visited = null;
        zonesByScene = null;
        visitedFrame = -1;
    }
}
