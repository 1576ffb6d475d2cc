using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.Data
{
  internal static class Recipes
  {
    /// <summary>
    /// Captures one id of letters, digits, underscores and colons written between double quotes in
    /// a raw expression.
    /// </summary>
    static readonly Regex Quoted = new("\"([A-Za-z0-9_:]+)\"", RegexOptions.Compiled);

    static readonly List<Entry> entries = new();
    /// <summary>
    /// Keyed by Entry.Key, so a second entry with the same kind and id is never indexed. Add keeps
    /// the first one.
    /// </summary>
    static readonly Dictionary<string, Entry> byKey = new(StringComparer.Ordinal);
    static readonly Dictionary<string, List<Entry>> byOutput = new(StringComparer.Ordinal);
    static readonly Dictionary<string, List<Entry>> usedIn = new(StringComparer.Ordinal);
    static readonly Dictionary<string, List<BuildingDef>> blueprintsOfStation = new(StringComparer.Ordinal);
    static readonly Dictionary<string, List<string>> objectsOfBlueprint = new(StringComparer.Ordinal);
    static readonly Dictionary<string, int> builtCounts = new(StringComparer.Ordinal);
    static bool built;
    static Dictionary<string, List<WorldZoneDef>> desksCache;
    static int desksFrame = -1;

    internal static string Language => StringTable.CurrentLanguage ?? "";

    internal static IReadOnlyList<Entry> All
    { get { EnsureBuilt(); return entries; } }

    internal static Entry Get(string key)
    { EnsureBuilt(); return byKey.TryGetValue(key, out var e) ? e : null; }

    /// <summary>Everything that makes this item.</summary>
    internal static IReadOnlyList<Entry> Producing(string itemId)
    { EnsureBuilt(); return byOutput.TryGetValue(itemId, out var l) ? l : Array.Empty<Entry>(); }

    /// <summary>Everything that consumes this item.</summary>
    internal static IReadOnlyList<Entry> UsingItem(string itemId)
    { EnsureBuilt(); return usedIn.TryGetValue(itemId, out var l) ? l : Array.Empty<Entry>(); }

    /// <summary>The construction sites that turn into this station (wgoId linkage).</summary>
    internal static IReadOnlyList<BuildingDef> BlueprintsOf(string stationId)
    { EnsureBuilt(); return blueprintsOfStation.TryGetValue(stationId, out var l) ? l : Array.Empty<BuildingDef>(); }

    /// <summary>The stations a blueprint turns into.</summary>
    internal static IReadOnlyList<string> StationsOf(BuildingDef def)
    { EnsureBuilt(); return objectsOfBlueprint.TryGetValue(def.id, out var l) ? l : Array.Empty<string>(); }

    /// <summary>How many of this building are in the world in zones already visited - the visited
    /// part of the same zone test the place list and the sermons use.</summary>
    internal static int BuiltCount(Entry e)
    {
      if (e.Kind != EntryKind.Building || e.Building == null || !Gates.InGame) return 0;
      // Cached per entry until ResetBuiltCounts or ResetSaveCaches runs, so the world is walked
      // once per building between resets.
      if (builtCounts.TryGetValue(e.Key, out int cached)) return cached;
      int best = 0;
      try
      {
        var visited = Gates.Visited();
        foreach (string objectId in StationsOf(e.Building))
        {
          var list = MainGame.WorldData?.GetWgoDataList(objectId);
          if (list == null) continue;
          int here = 0;
          foreach (WgoData wgo in list)
          {
            var zone = wgo != null ? Gates.ZoneOf(wgo) : null;
            // Only examples the game considers built, the same test the stand-check uses.
            if (zone != null && visited.Contains(zone.id)
              && !string.IsNullOrEmpty(GameBalance.Me.GetDataOrNull<WorldZoneDef>(zone.id)?.builderId)) here++;
          }
          // The largest count over the blueprint's objects, not their sum. Two of one object and
          // three of another give 3.
          best = Math.Max(best, here);
        }
      }
      catch (Exception ex) { Kit.WarnOnce("Almanac.recipes.built", "Counting the buildings in the world failed: " + ex.Message); }
      // Stored even after an exception, so a failed count is not retried until the cache is reset.
      builtCounts[e.Key] = best;
      return best;
    }

    internal static void ResetBuiltCounts() => builtCounts.Clear();

    /// <summary>A recipe input item or a group, as the item ids it stands for.</summary>
    internal static List<string> Members(NeedItemData need)
    {
      List<string> ids = new();
      // A plain item stands for itself. A group missing from its cache stands for nothing and
      // yields an empty list.
      if (need.groupType == ItemGroup.NONE) { ids.Add(need.id); return ids; }
      var cache = need.groupType == ItemGroup.STAR_GROUP ? GameBalance.Me.starGroupItemsCache
                                                         : GameBalance.Me.groupItemsCache;
      if (cache.TryGetValue(need.id, out var members))
        foreach (ItemDef item in members) ids.Add(item.id);
      return ids;
    }

    internal static void EnsureBuilt()
    {
      if (built) return;
      // Set before building, so a build that throws is not tried again on every later call.
      built = true;
      float t0 = Time.realtimeSinceStartup;
      try { Build(); }
      catch (Exception ex)
      {
        Kit.Log.LogError("Building the recipe index failed; the book stays empty this session. " + ex);
        // Clears the lookups a reader reaches first, so a half-built index does not show partial
        // entries.
        entries.Clear(); byKey.Clear(); byOutput.Clear(); usedIn.Clear();
      }
      Diag.Log($"Recipe index: {entries.Count} entries ({Count(EntryKind.Craft)} recipes, {Count(EntryKind.Building)} blueprints, " +
               $"{Count(EntryKind.TownProject)} town projects, {Count(EntryKind.Formula)} formulas), {usedIn.Count} items used, " +
               $"{byOutput.Count} items made, {blueprintsOfStation.Count} stations with a blueprint, {(Time.realtimeSinceStartup-t0)*1000:0} ms.");
    }

    static int Count(EntryKind kind) { int n = 0; foreach (var e in entries) if (e.Kind == kind) n++; return n; }

    // ---------------- build ----------------

    static void Build()
    {
      GameBalance gb = GameBalance.Me;
      // Built first because every entry below looks its technology up by a kind prefix plus its
      // id.
      var tech = TechIndex(gb);

      foreach (CraftDef craft in gb.craftDefs)
      {
        if (!IsPlayerRecipe(craft)) continue;
        var e = new Entry(EntryKind.Craft, craft.id) { Craft = craft,
          OutputId = Names.MainOutput(craft), IsFactory = craft.isConveyorCraft };
        e.Places.AddRange(craft.craftsIn);
        // The group joins all places with "|", so recipes offered at the same set of places share
        // a group.
        e.Group = string.Join("|", craft.craftsIn);
        e.Needs.AddRange(craft.needItems);
        AddOutputs(e, craft.outputItems);
        // A fuel recipe's visible result is what it adds to its place, so that also counts as
        // made.
        if (craft.isFuelCraft) AddOutputs(e, craft.addItemsToWgoOnFinish);
        e.Tech = tech.TryGetValue("craft:" + craft.id, out var t) ? t : null;
        CollectPerkReads(e, craft);
        Add(e);
      }

      foreach (BuildingDef b in gb.buildingDefs)
      {
        // This check also guarantees that buildsIn[0] below exists.
        if (b.buildsIn.Count == 0) continue;              // nothing finishes without a workplace
        if (b.buildingMode == BuildingDef.BuildingMode.NONE || b.buildingMode == BuildingDef.BuildingMode.SELF_BUILT) continue;
        var e = new Entry(EntryKind.Building, b.id) { Building = b };
        e.Places.AddRange(b.buildsIn);
        e.Group = b.buildsIn[0];
        e.Needs.AddRange(b.needItems);
        e.Tech = tech.TryGetValue("build:" + b.id, out var t) ? t : null;
        Add(e);
        LinkStation(b);
      }

      foreach (TownBuildingDef t in gb.townBuildingDefs)
      {
        if (t.needItems.Count == 0 || t.craftsIn.Count == 0) continue;
        var e = new Entry(EntryKind.TownProject, t.id) { Town = t };
        e.Places.AddRange(t.craftsIn);
        e.Group = "town";
        e.Needs.AddRange(t.needItems);
        e.Tech = tech.TryGetValue("town:" + t.id, out var tt) ? tt : null;
        Add(e);
      }

      foreach (AlchemyFormulaDef f in gb.alchemyFormulaDefs)
      {
        // A formula has no needs, so it never appears under UsingItem. Its output is its own id.
        var e = new Entry(EntryKind.Formula, f.id) { Formula = f, OutputId = f.id };
        e.Places.AddRange(f.craftsIn);
        e.Group = "alchemy";
        e.Makes.Add(f.id);
        e.Tech = tech.TryGetValue("formula:" + f.id, out var t) ? t : null;
        Add(e);
        AddTo(byOutput, f.id, e);
      }
    }

    // A recipe belongs in the book when it is made at crafting places only and it has something
    // to show: a visible output, or what it adds to its place when it is a fuel recipe.
    internal static bool IsPlayerRecipe(CraftDef craft)
    {
      // One place that is missing or is not a crafting object keeps the whole recipe out of the
      // book.
      if (craft.craftsIn.Count == 0 || craft.isHidden || craft.doNotShowInTooltips) return false;
      foreach (string placeId in craft.craftsIn)
      {
        WGODef place = GameBalance.Me.GetDataOrNull<WGODef>(placeId);
        if (place == null || place.interactionType != WGODef.InteractionType.CRAFTING) return false;
      }
      OutputItems outputs = craft.isFuelCraft ? craft.addItemsToWgoOnFinish : craft.outputItems;
      if (outputs.chanceOutputItems.Count == 0 && outputs.groupChanceOutputItems.Count == 0) return false;
      // A recipe that gives back one of its own inputs is left out.
      foreach (ChanceOutputItem o in outputs.chanceOutputItems)
        foreach (NeedItemData n in craft.needItems)
          if (n.groupType == ItemGroup.NONE && n.id == o.id) return false;
      return true;
    }

    static void Add(Entry e)
    {
      // The first entry with a key wins. A later duplicate is dropped before it reaches any map.
      if (byKey.ContainsKey(e.Key)) return;
      entries.Add(e);
      byKey[e.Key] = e;
      foreach (string id in e.Makes) AddTo(byOutput, id, e);
      // Needs with an empty id are skipped. A group need is indexed under every item it stands
      // for.
      foreach (NeedItemData need in e.Needs)
        if (!string.IsNullOrEmpty(need.id))
          foreach (string m in Members(need)) AddTo(usedIn, m, e);
    }

    // One output counts once, whatever its chance - an output that does not come out is the
    // reader's business, not the book's.
    static void AddOutputs(Entry e, OutputItems outputs)
    {
      foreach (ChanceOutputItem o in outputs.chanceOutputItems) One(o);
      foreach (GroupChanceOutputItem group in outputs.groupChanceOutputItems)
        foreach (ChanceOutputItem o in group.chanceItems) One(o);
      void One(ChanceOutputItem o)
      {
        // A star group output counts as making every member of the group. A star group not in the
        // cache makes nothing.
        if (o.isStarGroup)
        {
          if (GameBalance.Me.starGroupItemsCache.TryGetValue(o.id, out var members))
            foreach (ItemDef item in members) if (!e.Makes.Contains(item.id)) e.Makes.Add(item.id);
        }
        else if (!string.IsNullOrEmpty(o.id) && !e.Makes.Contains(o.id)) e.Makes.Add(o.id);
      }
    }

    static void AddTo<T>(Dictionary<string, List<T>> map, string key, T value)
    {
      if (!map.TryGetValue(key, out var list)) { list = new List<T>(); map[key] = list; }
      // Each list stays free of duplicates, so an entry shows once per item however often the item
      // is named.
      if (!list.Contains(value)) list.Add(value);
    }

    // ---------------- indexes the game does not keep ----------------

    // The game only points the other way - tech to recipe - and walks a recipe to its place through
    // the place's blueprint. So the reverse maps are derived here, the way the game itself uses
    // them: an expression that names an worldWgoDefinitions id with interactionType CRAFTING is a
    // place a recipe is offered in, and a place with expressionAfterBuilding that finishes it.
    static Dictionary<string, TechDef> TechIndex(GameBalance gb)
    {
      var map = new Dictionary<string, TechDef>(StringComparer.Ordinal);
      foreach (TechDef t in gb.techDefs)
      {
        // TryAdd keeps the first technology that unlocks an id, in techDefs order.
        foreach (string id in t.craftsAfterUnlock) map.TryAdd("craft:" + id, t);
        foreach (string id in t.buildingsAfterUnlock) map.TryAdd("build:" + id, t);
        foreach (string id in t.townBuildingsAfterUnlock) map.TryAdd("town:" + id, t);
        foreach (string id in t.alchemyFormulasAfterUnlock) map.TryAdd("formula:" + id, t);
      }
      return map;
    }

    static void LinkStation(BuildingDef def)
    {
      var found = new HashSet<string>(StringComparer.Ordinal);
      // The candidates are the site object itself, what it turns into when it dies, and every
      // quoted id in its death and after-building expressions.
      void Candidate(string id)
      {
        // found stops the same id from being checked twice, for example a wgoId also quoted in an
        // expression.
        if (string.IsNullOrEmpty(id) || !found.Add(id)) return;
        // Every existing object is recorded as something the blueprint becomes. Only crafting
        // objects get the reverse link to the blueprint.
        if (GameBalance.Me.GetDataOrNull<WGODef>(id) != null)
          AddTo(objectsOfBlueprint, def.id, id);
        if (GameBalance.Me.GetDataOrNull<WGODef>(id) is WGODef wgo && wgo.interactionType == WGODef.InteractionType.CRAFTING)
          AddTo(blueprintsOfStation, id, def);
      }
      Candidate(def.wgoId);
      WGODef site = GameBalance.Me.GetDataOrNull<WGODef>(def.wgoId);
      if (site != null)
      {
        // The raw text may be a quoted literal, so quotes and spaces are trimmed at both ends. An
        // empty result is ignored by Candidate.
        Candidate(Expr.Raw(site.replaceToWgoOnDie).Trim('"', ' '));
        foreach (LazyExpression e in site.executeOnDeath)
          foreach (Match m in Quoted.Matches(Expr.Raw(e))) Candidate(m.Groups[1].Value);
      }
      foreach (LazyExpression e in def.expressionAfterBuilding)
        foreach (Match m in Quoted.Matches(Expr.Raw(e))) Candidate(m.Groups[1].Value);
    }

    static void CollectPerkReads(Entry e, CraftDef craft)
    {
      void Read(LazyExpressionBase x)
      {
        foreach (var (fn, arg) in Expr.ReadsOf(x))
        {
          // Only these two reads are kept. A WorkerPar read lands in both sets.
          if (fn != "PPar" && fn != "WorkerPar") continue;
          e.PerkReads.Add(arg);
          if (fn == "WorkerPar") e.WorkerReads.Add(arg);
        }
      }
      foreach (ChanceOutputItem o in craft.outputItems.chanceOutputItems)
      { Read(o.count); Read(o.minValue); Read(o.maxValue); Read(o.chance); }
      foreach (GroupChanceOutputItem g in craft.outputItems.groupChanceOutputItems)
        foreach (ChanceOutputItem o in g.chanceItems) { Read(o.count); Read(o.chance); }
      foreach (ChanceOutputItem o in craft.addItemsToWgoOnFinish.chanceOutputItems) Read(o.count);
      foreach (NeedItemData n in craft.needItems) Read(n.count);
      foreach (LazyExpression x in craft.onCraftEndExpressions) Read(x);
      foreach (string perk in craft.linkedPerks) e.PerkReads.Add(perk);
    }

    // ---------------- setup state of the current game ----------------

    /// <summary>Is this entry offered in this world at all? A known technology is not enough: saves
    /// carry more unlocked techs than there are settlements to use them.</summary>
    internal static bool Known(Entry e)
    {
      // An entry without a display name never counts as known.
      if (!Gates.InGame || e.Name == null) return false;
      switch (e.Kind)
      {
        case EntryKind.Craft:
          if (!Gates.CraftKnown(e.Craft)) return false;
          // A recipe that needs an unlock counts once known; any other waits for one of its places.
          return e.Craft.isNeedsUnlock || AnyStationAvailable(e);
        case EntryKind.Building:
          if (!Gates.BuildingKnown(e.Building)) return false;
          var desks = ReachableDesksCached();
          // A building counts only when one of its workplaces is among the desks reachable this
          // frame.
          foreach (string place in e.Places) if (desks.ContainsKey(place)) return true;
          return false;
        case EntryKind.TownProject:
          return TownProjectOpen(e.Town);
        default:
          return Gates.FormulaKnown(e.Formula);
      }
    }

    // The desk set is asked for many times within a frame, so it is kept for the frame.
    internal static Dictionary<string, List<WorldZoneDef>> ReachableDesksCached()
    {
      // The cache is recomputed on the first call in a new frame. ResetSaveCaches forces a
      // recompute even within the same frame.
      if (desksCache == null || desksFrame != Time.frameCount)
      {
        desksCache = Gates.ReachableDesks();
        desksFrame = Time.frameCount;
      }
      return desksCache;
    }

    internal static bool AnyStationAvailable(Entry e)
    {
      foreach (string place in e.Places) if (StationAvailable(place)) return true;
      return false;
    }

    internal static bool StationAvailable(string stationId)
      => StationState(stationId) != Station.Unknown;

    /// <summary>Whether a station is known at all, and whether the example in the world earns it:
    /// the player may not know how to build a place that already stands.</summary>
    internal enum Station { Unknown, Blueprint, Built }

    /// <summary>
    /// Built outranks Blueprint. A standing station counts even when none of its blueprints is
    /// known.
    /// </summary>
    internal static Station StationState(string stationId)
    {
      // A station built in a visited zone: no blueprint is needed then.
      if (Gates.ExistsInVisitedZone(stationId)) return Station.Built;
      // Otherwise one of the station's blueprints must be known.
      foreach (BuildingDef def in BlueprintsOf(stationId))
      {
        Entry e = Get(Entry.KeyOf(EntryKind.Building, def.id));
        // Known on a building entry never asks for a station in turn, so the craft check cannot
        // loop through this call.
        if (e != null && Known(e)) return Station.Blueprint;
      }
      return Station.Unknown;
    }

    static bool TownProjectOpen(TownBuildingDef def)
    {
      var knowledge = Gates.Knowledge;
      if (knowledge == null) return false;
      if (def.isNeedsUnlock && !knowledge.unlockedTownBuildings.Contains(def.id)) return false;
      // The locked list overrides an unlock.
      if (knowledge.lockedTownBuildings.Contains(def.id)) return false;
      // The desk, not the zone flag: the proposing menu exists only in a zone with the desk.
      foreach (string place in def.craftsIn) if (Gates.ExistsInVisitedZone(place)) return true;
      return false;
    }

    /// <summary>The technology a reader can know: nothing hidden, nothing in a locked tab.</summary>
    internal static TechDef VisibleTech(Entry e)
    {
      var knowledge = Gates.Knowledge;
      if (e.Tech == null || knowledge == null) return null;
      if (knowledge.IsTechHidden(e.Tech.id) || knowledge.IsTechTabLocked(e.Tech.tab)) return null;
      // A technology with no localized name is treated as hidden.
      if (Names.L(e.Tech.id) == null) return null;
      return e.Tech;
    }

    /// <summary>
    /// Only per-save state is dropped. The recipe index itself stays built for the session.
    /// </summary>
    internal static void ResetSaveCaches() { desksCache = null; desksFrame = -1; builtCounts.Clear(); }
  }
}
