/*
 * Lets characters walk along point lists the mod supplies instead of the game's own path search,
 * and plans routes between rooms linked by teleport doors. Walk puts the points in a per-mover
 * hand-over table and calls the game's StartPath. A Harmony prefix on the mover's path search
 * takes those points and feeds them in as a finished path. Enable patches once and adds a driver
 * whose Update ticks the planner and errands while the feature is on and the world is loaded.
 * NavDoors caches door connections, names areas by mesh or by nearby doors, and runs Dijkstra over
 * door entries to produce legs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using Pathfinding;
using UnityEngine;
using UnityEngine.UI;

namespace MelviRix;

internal static class Nav
{
    /// <summary>
    /// Key under which this code asks Safety whether it is on and reports its failures.
    /// </summary>
    internal const string Feature = "Navigation";
    internal const int WorldMesh = 11;
    internal const float ZombieSpeed = 1.5f;

    private static readonly Dictionary<MovementComponent, List<Vector3>> handOver = new();
    /// <summary>
    /// Set before patching, so a second Enable call does nothing even if Patching.WhenApplied runs
    /// its callback later.
    /// </summary>
    private static bool requested;

    // Game movement time counted on every movement update.
    internal static float MovementTime { get; private set; }

    /// <summary>
    /// True only once pathfinding graphs and the save's world data exist; the driver skips its
    /// ticks until then.
    /// </summary>
    internal static bool Ready => AstarPath.active != null && AstarPath.active.data?.graphs != null &&
                                  MainGame.Instance != null && MainGame.Instance.GameSave?.worldData != null;

    internal static void Enable()
    {
        if (requested)
        {
            return;
        }

        requested = true;

        // The two hook classes are patched in when Patching applies the Harmony instance.
        Patching.WhenApplied(harmony =>
        {
            harmony.CreateClassProcessor(typeof(NavHandOverHook)).Patch();
            harmony.CreateClassProcessor(typeof(NavMovementTimeHook)).Patch();
        });

        NavDriver.Ensure();
    }

    // Walks along the points; onArrived runs when the character reaches the last. False if it could not start.
    internal static bool Walk(WgoData walker, List<Vector3> points, float speed, Action onArrived)
    {
        MovementComponent mc = walker.MovementComponent;
        if (mc == null || points.Count == 0)
        {
            return false;
        }

        // The entry exists only while StartPath runs; the finally removes it even if StartPath
        // throws or never reaches the path search, so a later search by this mover is not
        // replaced.
        handOver[mc] = points;

        try
        {
            // The destination is the last point, and the same WorldId is passed as start and end
            // world.
            MovementComponent.StartPathResult result = mc.StartPath(points[points.Count - 1], walker.WorldId, walker.WorldId, MovementType.Walk, speed, "", onArrived);
            // Reaching the closest blocked node still counts as a start; any other result returns
            // false.
            return result == MovementComponent.StartPathResult.DestinationSet ||
                   result == MovementComponent.StartPathResult.PathSetToClosestBlockedNode;
        }
        finally
        {
            handOver.Remove(mc);
        }
    }

    // Moves a character straight to a position.
    internal static void Jump(WgoData walker, Vector3 to)
    {
        Vector3 from = walker.Position;
        // Stops any current movement before the position changes; the null-conditional allows a
        // walker without a mover.
        walker.MovementComponent?.ForceStop();
        walker.Position = to;
        // The old position is read before the move, so the game gets both ends of the teleport.
        walker.OnTeleportToTransitPoint(from, to);
    }

    /// <summary>
    /// Removes the entry before using it, so each Walk is handed over at most once. It sets the
    /// mover's private fields by reflection, then builds a path already marked Complete and passes
    /// it to OnPathCalculated as if a search had finished. Returns false when this mover has no
    /// entry, so the hook lets the game search.
    /// </summary>
    internal static bool TryHandOver(MovementComponent mc)
    {
        if (!handOver.TryGetValue(mc, out List<Vector3> points))
        {
            return false;
        }

        handOver.Remove(mc);

        Traverse t = Traverse.Create(mc);
        Traverse status = t.Field("status");
        // The status is parsed by name from the field's own enum type; if that name is missing,
        // Enum.Parse throws and the hook falls back to the game's search.
        status.SetValue(Enum.Parse(status.GetValueType(), "PathBuilding"));

        Traverse wholePath = t.Field("wholePath");
        ABPath emptyPath = new ABPath { path = new List<GraphNode>(), vectorPath = new List<Vector3>() };
        wholePath.SetValue(emptyPath);
        t.Field("useVectorPathAsSource").SetValue(true);

        // The points are copied, so the mover does not share the caller's list.
        ABPath path = new ABPath { path = new List<GraphNode>(), vectorPath = new List<Vector3>(points) };
        Traverse.Create(path).Field("completeState").SetValue(PathCompleteState.Complete);
        t.Method("OnPathCalculated", new[] { typeof(Path) }).GetValue(path);
        return true;
    }

    /// <summary>
    /// MovementTime is the running sum of movement deltas; only this method assigns it.
    /// </summary>
    internal static void AddMovementTime(float deltaTime) => MovementTime += deltaTime;
}

// Hands a prepared path to the mover in place of the game's own path search.
[KitHook]
[HarmonyPatch(typeof(MovementComponent), "FindPathRecastGraph")]
internal static class NavHandOverHook
{
    /// <summary>
    /// If an earlier prefix already skipped the original, it stays skipped. Otherwise returning
    /// false (points handed over) skips the game's search. On an exception the failure is reported
    /// and the game's search runs.
    /// </summary>
    private static bool Prefix(MovementComponent __instance, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }

        try
        {
            return !Nav.TryHandOver(__instance);
        }
        catch (Exception e)
        {
            Safety.Fail(Nav.Feature, e);
            return true;
        }
    }
}

// Counts the game's movement time on every MovementSystem.CustomUpdate.
[KitHook]
[HarmonyPatch(typeof(MovementSystem), nameof(MovementSystem.CustomUpdate))]
internal static class NavMovementTimeHook
{
    /// <summary>
    /// Harmony binds deltaTime by parameter name to the patched method's argument.
    /// </summary>
    private static void Postfix(float deltaTime) => Nav.AddMovementTime(deltaTime);
}

internal sealed class NavDriver : MonoBehaviour
{
    /// <summary>
    /// Adds at most one driver to the plugin's game object; does nothing while Kit.Plugin is null.
    /// </summary>
    internal static void Ensure()
    {
        if (Kit.Plugin != null && Kit.Plugin.gameObject.GetComponent<NavDriver>() == null)
        {
            Kit.Plugin.gameObject.AddComponent<NavDriver>();
        }
    }

    private void Update()
    {
        if (!Safety.IsOn(Nav.Feature) || !Nav.Ready)
        {
            return;
        }

        try
        {
            NavPlanner.Tick();
            Errand.TickAll();
        }
        catch (Exception e)
        {
            // An exception from either tick goes to Safety.Fail for this feature and does not
            // escape Update.
            Safety.Fail(Nav.Feature, e);
        }
    }
}

internal sealed class NavDoor
{
    /// <summary>
    /// Id is the source object's id and To the destination's id. Entry and Landing are their
    /// teleport points.
    /// </summary>
    internal string Id = "";
    internal string To = "";
    internal Vector3 Entry;
    internal Vector3 Landing;
}

/// <summary>
/// One step of a route: walk to Target, then cross Door if it is set.
/// </summary>
internal sealed class NavLeg
{
    internal Vector3 Target;
    internal NavDoor? Door; // null for the leg that ends at the target
}

internal static class NavDoors
{
    // What walking a door costs against walking the same distance.
    private const float DoorCost = 8f;

    /// <summary>
    /// Null means the list is rebuilt on the next read of All.
    /// </summary>
    private static List<NavDoor>? doors;
    private static readonly HashSet<string> excluded = new();

    // Drops one connection from the doors list, so the planner does not walk it.
    internal static void Exclude(string doorId)
    {
        excluded.Add(doorId);
        // Clearing the cache makes the exclusion take effect on the next read.
        doors = null;
    }

    // Called when a new save loads.
    internal static void Reset() => doors = null;

    internal static IReadOnlyList<NavDoor> All => doors ??= Build();

    /// <summary>
    /// Adds one connection per listed destination, so an object with two destinations gives two
    /// entries with the same Id. Excluded objects and destinations that cannot be found are
    /// skipped.
    /// </summary>
    private static List<NavDoor> Build()
    {
        List<NavDoor> list = new();

        foreach (GameSceneData scene in MainGame.WorldData.gameSceneDataList)
        {
            foreach (WgoData wgo in scene.wgoDataList)
            {
                List<string>? destinations = wgo?.Definition?.teleportDestinationWgoIds;
                if (destinations == null || destinations.Count == 0 || excluded.Contains(wgo.id))
                {
                    continue;
                }

                foreach (string destId in destinations)
                {
                    WgoData? dest = MainGame.WorldData.GetWgoData(destId);
                    if (dest is null || excluded.Contains(destId))
                    {
                        continue;
                    }

                    list.Add(new NavDoor
                    {
                        Id = wgo.id,
                        To = destId,
                        Entry = wgo.GetTeleportPointPosition(),
                        Landing = dest.GetTeleportPointPosition(),
                    });
                }
            }
        }

        Diag.Log($"Nav: {list.Count} door connections.");
        return list;
    }

    // The mesh a point is on, or its room as reachable through doors.
    internal static string AreaOf(Vector3 pos)
    {
        // A point on the mesh is named by its mesh area number, e.g. "m3".
        if (NavPlanner.MeshArea(pos, out uint mesh))
        {
            return "m" + mesh;
        }

        NavDoor? near = null;
        // Only door points within 40 units that are off the mesh count. For example, a landing 12
        // away beats an entry 30 away. With none in range the area is "?".
        float best = 40f;
        foreach (NavDoor d in All)
        {
            foreach (Vector3 p in new[] { d.Entry, d.Landing })
            {
                float dist = Vector3.Distance(p, pos);
                if (dist < best && !NavPlanner.MeshArea(p, out _))
                {
                    best = dist;
                    near = d;
                }
            }
        }

        return near == null ? "?" : "r:" + RoomOf(near, pos);
    }

    // Several doors can open onto the same room, so a room is named by the lowest id among the doors near it.
    private static string RoomOf(NavDoor near, Vector3 pos)
    {
        string? name = null;
        foreach (NavDoor d in All)
        {
            // Entries are named by the door id and landings by the destination id, using ordinal
            // order, so the name does not depend on door order.
            if (Vector3.Distance(d.Entry, pos) < 40f && !NavPlanner.MeshArea(d.Entry, out _) && (name == null || string.CompareOrdinal(d.Id, name) < 0))
            {
                name = d.Id;
            }

            if (Vector3.Distance(d.Landing, pos) < 40f && !NavPlanner.MeshArea(d.Landing, out _) && (name == null || string.CompareOrdinal(d.To, name) < 0))
            {
                name = d.To;
            }
        }

        return name ?? near.Id;
    }

    // The legs between two points: one straight leg when both are in the same known area, otherwise the shortest chain of door hops (Dijkstra, each door costing DoorCost) ending at the target. Null when there is no way.
    internal static List<NavLeg>? Route(Vector3 from, Vector3 to)
    {
        string fromArea = AreaOf(from);
        string toArea = AreaOf(to);
        // "?" never counts as a shared area, so two unknown points still go through the search,
        // and it fails there.
        if (fromArea == toArea && fromArea != "?")
        {
            return new List<NavLeg> { new NavLeg { Target = to } };
        }

        // Index 0 is the start and index 1 the target. Every other node is a door entry with its
        // door in Via.
        var nodes = new List<(Vector3 Pos, string Area, NavDoor? Via)>
        {
            (from, fromArea, null),
            (to, toArea, null),
        };
        foreach (NavDoor d in All)
        {
            nodes.Add((d.Entry, AreaOf(d.Entry), d));
        }

        int n = nodes.Count;
        var dist = new float[n];
        var prev = new int[n];
        var done = new bool[n];
        for (var i = 0; i < n; i++)
        {
            dist[i] = float.MaxValue;
            prev[i] = -1;
        }

        dist[0] = 0f;
        var landings = new Dictionary<NavDoor, string>();
        // Each pass settles the closest unsettled node. It stops once the target is settled or
        // nothing reachable remains.
        for (var step = 0; step < n; step++)
        {
            var best = -1;
            for (var i = 0; i < n; i++)
            {
                if (!done[i] && dist[i] < float.MaxValue && (best < 0 || dist[i] < dist[best]))
                {
                    best = i;
                }
            }

            if (best < 0 || best == 1)
            {
                break;
            }

            done[best] = true;
            (Vector3 pos, string area, NavDoor? via) node = nodes[best];
            var pos = node.pos;
            var area = node.area;
            var crossCost = 0f;
            // Settling a door entry means crossing it: the search goes on from its landing, in the
            // landing's area, and adds DoorCost.
            if (node.via is { } door && best != 0)
            {
                if (!landings.TryGetValue(door, out var landingArea))
                {
                    // Landing areas are cached per door, since a door can be settled only once but
                    // AreaOf is costly.
                    landings[door] = landingArea = AreaOf(door.Landing);
                }

                pos = door.Landing;
                area = landingArea;
                crossCost = DoorCost;
            }

            // Starts at 1, so the start is never relaxed again. Only nodes in the current area are
            // reached; a "?" area reaches nothing.
            for (var i = 1; i < n; i++)
            {
                if (done[i] || nodes[i].Area != area || area == "?")
                {
                    continue;
                }

                // Example: entry A is 10 from the start, so dist[A] = 10. A's landing lies 5 from
                // the target in the same area, so the target gets 10 + 8 + 5 = 23.
                var alt = dist[best] + crossCost + Vector3.Distance(pos, nodes[i].Pos);
                if (alt < dist[i])
                {
                    dist[i] = alt;
                    prev[i] = best;
                }
            }
        }

        // prev[1] stays -1 unless some settled node reached the target.
        if (prev[1] < 0)
        {
            Diag.Log($"Nav: no route from area {fromArea} to {toArea}.");
            return null;
        }

        var chain = new List<int>();
        // Follows prev back from the target until the start's -1.
        for (int i = 1; i >= 0; i = prev[i])
        {
            chain.Add(i);
        }

        chain.Reverse();
        var legs = new List<NavLeg>();
        // Skips the start. Door entries become legs that carry their door, and the last leg
        // targets the end point with no door.
        for (var i = 1; i < chain.Count; i++)
        {
            (Vector3 Pos, string Area, NavDoor? Via) stop = nodes[chain[i]];
            legs.Add(new NavLeg { Target = stop.Pos, Door = chain[i] == 1 ? null : stop.Via });
        }

        return legs;
    }
}

// A route: world-space points to stand at in order, last is the target, with its total length.
internal sealed class NavPath
{
    internal readonly List<Vector3> Points;
    internal readonly float Length;

    /// <summary>
    /// Length is the sum of segment lengths, 0 for fewer than two points. Example: (0,0,0),
    /// (3,4,0), (3,4,2) give 5 + 2 = 7.
    /// </summary>
    internal NavPath(List<Vector3> points)
    {
        Points = points;
        float len = 0f;
        for (var i = 1; i < points.Count; i++)
        {
            len += Vector3.Distance(points[i - 1], points[i]);
        }

        Length = len;
    }
}
