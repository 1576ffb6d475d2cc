using System.Collections.Generic;

using UnityEngine;

using LazyBearTechnology;

using Pathfinding;
using Pathfinding.Graphs.Grid;

namespace MelviRix;

// The A* mesh over the map, on demand. A walk that is neither baked nor remembered gets a grid of its own,
// built around the way, scanned with the chunks in its box held loaded, searched and thrown away again.
// The loading is spread over frames, so the game keeps going meanwhile.

internal static class NavPlanner
{
    /// <summary>
    /// The ground layers. They are never counted as obstacles, and they are the layers a node's
    /// height test may stand on.
    /// </summary>
    private const int GroundMask = (1 << 11) | (1 << 12);
    internal const float Margin = 12f;
    private const float MaxSlope = 50f;
    // Loaded chunks are held this many per frame, so a hitching frame has little left in it.
    const int LoadPerFrame = 40;
    // A few settling frames after the loading stops, so what the loads set off lands before the scan reads it.
    const int SettleFrames = 6;
    // Give up waiting after this many frames and scan what is there.
    const int SettleLimit = 120;
    // The game's graphs: its click-to-walk grid and the mesh the guide walks are asked on.
    const int WalkGraph = 3;
    const int GuideGraph = 11;

    private sealed class Job
    {
        internal Vector3 From, To;
        internal System.Action<NavPath> Done;
        internal GridGraph Grid;
        internal IEnumerator<Progress> Scan;
        internal HashSet<IChunkableObject> Forced;
        internal Queue<IChunkableObject> ToLoad;
        internal int Settle;
        internal Bounds Area;
        internal int Rounds;
        internal int HeldCount, SettleFrames, NotReady;
        internal float Started, Worst;
        internal int Nodes;
        internal List<Vector3> Cover;          // extra places the search must be able to reach
        internal string Label = "";
        internal HashSet<IChunkableObject> HeldByJob = new HashSet<IChunkableObject>();
        internal string WorstPart = "";
        internal float Margin = NavPlanner.Margin;
        internal string StartParts = "";
    }

    static readonly Queue<Job> queue = new Queue<Job>();
    static Job running;
    // How many holders keep each chunk loaded.
    static readonly Dictionary<IChunkableObject, int> held = new Dictionary<IChunkableObject, int>();

    // The obstacle mask of the walker's body: every layer it collides with, minus its own layers and the ground.
    internal static int ObstacleMask { get; private set; } = -1;
    // Keys of baked walks not to be used.
    internal static readonly HashSet<string> SkipBaked = new HashSet<string>();

    /// <summary>
    /// Collects every layer the body on this layer collides with, except its own layers and the
    /// ground. Example: ownLayers 0x1 takes out layer 0, and layers 11 and 12 always drop out. The
    /// mask is logged only when it changes.
    /// </summary>
    internal static void SetWalkerBody(int layer, int ownLayers)
    {
        int mask = 0;
        for (int i = 0; i < 32; i++)
            if ((ownLayers & (1 << i)) == 0 && (GroundMask & (1 << i)) == 0 && !Physics.GetIgnoreLayerCollision(layer, i))
                mask |= 1 << i;
        if (mask != ObstacleMask)
        {
            ObstacleMask = mask;
            Diag.Log($"Nav: obstacles for a body on layer {layer} (own layers 0x{ownLayers:X}): 0x{mask:X} " +
                     $"(the click-to-walk grid's: 0x{(Graph(WalkGraph) is GridGraph g ? (int)g.collision.mask : 0):X}).");
        }
    }
    /// <summary>
    /// Searched walks by Key, each with the unscaled time it was stored. Their age runs on real
    /// time, so changing the game's time scale neither stretches nor shortens MaxAge.
    /// </summary>
    private static readonly Dictionary<string, (NavPath Path, float At)> remembered = new Dictionary<string, (NavPath, float)>();
    const float MaxAge = 1800f;   // seconds a stored walk stays usable

    // Walks placed by hand: used in either direction when both ends match.
    static readonly List<Vector3[]> baked = new List<Vector3[]>();
    /// <summary>
    /// The same key as used by remembered and SkipBaked, for callers outside.
    /// </summary>
    internal static string KeyOf(Vector3 a, Vector3 b) => Key(a, b);
    /// <summary>
    /// Rounds each axis to whole metres, so (1.4, 0, 2.6) to (9, 0, 9) gives "1,0,3&gt;9,0,9". The
    /// order matters: a walk from A to B and one from B to A have different keys.
    /// </summary>
    static string Key(Vector3 a, Vector3 b) =>
        $"{Mathf.RoundToInt(a.x)},{Mathf.RoundToInt(a.y)},{Mathf.RoundToInt(a.z)}>{Mathf.RoundToInt(b.x)},{Mathf.RoundToInt(b.y)},{Mathf.RoundToInt(b.z)}";
    /// <summary>
    /// A walk of fewer than two points is dropped.
    /// </summary>
    internal static void AddBaked(params Vector3[] points) { if (points.Length >= 2) baked.Add(points); }
    static NavPath Baked(Vector3 from, Vector3 to)
    {
        if (SkipBaked.Contains(Key(from, to))) return null;
        foreach (var list in baked)
        {
            bool a = Vector3.Distance(list[0], from) < BakedMatch && Vector3.Distance(list[list.Length - 1], to) < BakedMatch;
            // The reversed match is tried only when the forward one fails, so a walk whose two
            // ends are both near one place keeps its stored order.
            bool b = !a && Vector3.Distance(list[list.Length - 1], from) < BakedMatch && Vector3.Distance(list[0], to) < BakedMatch;
            if (a || b)
            {
                var points = new List<Vector3>(list);
                if (b) points.Reverse();
                // The ends are replaced by the asked places, which may be up to BakedMatch away
                // from the stored ones.
                points[0] = from; points[points.Count - 1] = to;
                return new NavPath(points);
            }
        }
        return null;
    }
    // How near a place has to be to count as the same.
    const float BakedMatch = 1.5f;

    private const float CharacterHeight = 1.2f, BodyWidth = 0.5f;
    private static bool slopesLogged;
    const float BodyMargin = 0.1f, BodyLift = 0.4f, BodyTop = 1.0f;

    // Ask for a search: the result is handed to done, now or once it is found.
    internal static void Plan(Vector3 from, Vector3 to, string label, System.Action<NavPath> done) => Plan(from, to, label, done, Margin);
    internal static void Plan(Vector3 from, Vector3 to, string label, System.Action<NavPath> done, float margin) => Plan(from, to, label, done, margin, null);
    internal static void Plan(Vector3 from, Vector3 to, string label, System.Action<NavPath> done, float margin, List<Vector3> cover)
    {
        var known = Baked(from, to);
        if (known != null)
        {
            Diag.Log($"Nav: '{label}' baked, {known.Length:0.0} m.");
            done(known);
            return;
        }
        if (remembered.TryGetValue(Key(from, to), out var got) && Time.unscaledTime - got.At < MaxAge)
        {
            // Only the start is replaced. The end stays the remembered one, which can be up to
            // almost a metre per axis from to, because keys are rounded.
            var p = new List<Vector3>(got.Path.Points) { [0] = from };
            done(new NavPath(p));
            return;
        }
        // Searches run one at a time, driven by Tick, in the order asked.
        queue.Enqueue(new Job { From = from, To = to, Label = label, Done = done, Margin = margin, Cover = cover });
    }
    internal static void Forget(Vector3 from, Vector3 to) => remembered.Remove(Key(from, to));
    internal static void ForgetAll() { remembered.Clear(); }

    // The area of the guide mesh's node at a place, if one is near enough.
    internal static bool MeshArea(Vector3 pos, out uint area)
    {
        area = 0;
        var graph = Graph(GuideGraph);
        if (graph == null || !Snap(graph, pos, out var node, BakedMatch)) return false;
        area = node.Area;
        return true;
    }

    // The length of the way between two places on the guide mesh: null when either is off it, infinity when
    // there is no way.
    internal static float? MeshDistance(Vector3 a, Vector3 b)
    {
        var graph = Graph(GuideGraph);
        if (graph == null || !Snap(graph, a, out var from, BakedMatch) || !Snap(graph, b, out var to, BakedMatch)) return null;
        if (!PathUtilities.IsPathPossible(from, to)) return float.PositiveInfinity;
        var path = SearchOn(GuideGraph, a, b);
        if (path == null) return float.PositiveInfinity;
        float length = 0;
        for (int i = 1; i < path.vectorPath.Count; i++) length += Vector3.Distance(path.vectorPath[i - 1], path.vectorPath[i]);
        return length;
    }

    // The guide mesh's way between two places, with the places themselves at the ends: null when either is
    // off the mesh, empty when there is no way.
    internal static List<Vector3> GuidePath(Vector3 from, Vector3 to)
    {
        var graph = Graph(GuideGraph);
        if (graph == null || !Snap(graph, from, out var start, 3f) || !Snap(graph, to, out var end, 3f)) return null;
        // Checked before searching: places in different areas get the empty answer without a
        // blocking search.
        if (!PathUtilities.IsPathPossible(start, end)) return new List<Vector3>();
        // The search runs between the snapped nodes. The asked places, up to 3 m off the mesh, are
        // added at the ends afterwards.
        var path = SearchOn(GuideGraph, (Vector3)start.position, (Vector3)end.position);
        if (path == null || path.vectorPath.Count == 0) return new List<Vector3>();
        var points = new List<Vector3> { from };
        points.AddRange(path.vectorPath);
        points.Add(to);
        return points;
    }

    // Hold every chunk in a square around a place loaded, until Unload.
    internal static HashSet<IChunkableObject> Load(Vector3 center, float size)
    {
        // The box is 60 m tall, centred on the place.
        var set = ChunkManager.Instance.GetAllChunkableObjectsInBounds(new Bounds(center, new Vector3(size, 60f, size)));
        foreach (var obj in set) Hold(obj);
        return set;
    }

    internal static void Unload(HashSet<IChunkableObject> set)
    {
        foreach (var obj in set) Let(obj);
        // The set is emptied, so unloading it a second time releases nothing.
        set.Clear();
    }

    /// <summary>
    /// Holds are counted, so several holders can share a chunk. Visibility is pushed only by the
    /// first hold.
    /// </summary>
    static void Hold(IChunkableObject obj)
    {
        if (obj == null) return;
        held.TryGetValue(obj, out var count);
        held[obj] = count + 1;
        ChunkedObjectUtility.UpdateFlag(obj, default(ChunkingIgnoreType), true);
        if (count == 0) obj.UpdateChunkVisibility(true);
    }

    static void Let(IChunkableObject obj)
    {
        // Letting go of an object that is not held does nothing. The flag is cleared only when the
        // last holder lets go.
        if (obj == null || !held.TryGetValue(obj, out var count)) return;
        if (count > 1) { held[obj] = count - 1; return; }
        held.Remove(obj);
        ChunkedObjectUtility.UpdateFlag(obj, default(ChunkingIgnoreType), false);
    }

    /// <summary>
    /// One phase per call: start, load in batches, settle, then scan and search. Each call returns
    /// after its phase.
    /// </summary>
    internal static void Tick()
    {
        if (running == null)
        {
            if (queue.Count == 0) return;
            running = queue.Dequeue();
            // A start that throws still finishes the job, so done is called with null and the
            // queue moves on.
            try { var start = Time.realtimeSinceStartup; Begin(running); Note(running, start, "start"); }
            catch (System.Exception e) { Finish(running, null, "failed to start: " + e.Message); }
            return;
        }
        var job = running;
        try
        {
        if (job.ToLoad != null)
        {
            // Hold the chunks a small batch at a time, so a hitching frame has little left in it.
            var t = Time.realtimeSinceStartup;
            for (int i = 0; i < LoadPerFrame && job.ToLoad.Count > 0; i++)
            {
                var obj = job.ToLoad.Dequeue();
                if (obj != null && job.HeldByJob.Add(obj)) Hold(obj);
            }
            if (job.ToLoad.Count == 0)
            {
                // Look again for chunks that turned up in the box meanwhile, up to three rounds.
                var fresh = new Queue<IChunkableObject>();
                // Re-lists the box at most three times: rounds 0, 1 and 2 look again, and the
                // fourth emptying ends the loading.
                if (job.Rounds++ < 3)
                    foreach (var obj in ChunkManager.Instance.GetAllChunkableObjectsInBounds(job.Area))
                        if (obj != null && !job.HeldByJob.Contains(obj)) fresh.Enqueue(obj);
                if (fresh.Count > 0) job.ToLoad = fresh;
                else { job.ToLoad = null; job.Settle = SettleFrames; }
            }
            Note(job, t, "load");
            return;
        }
        if (job.Settle > 0)
        {
            // Wait until the held objects that should be shown are active, or scan as it is after SettleLimit frames.
            var t = Time.realtimeSinceStartup;
            int notReady = 0;
            foreach (var obj in job.HeldByJob)
            {
                if (obj == null) continue;
                obj.UpdateChunkVisibility(true);
                // Counts held objects that should be showing but are still inactive. The scan
                // waits for this to reach zero.
                if (obj is Wgo wgo && wgo != null && wgo.Data != null && !wgo.Data.IsHidden && !wgo.gameObject.activeSelf) notReady++;
                else if (obj is Wso wso && wso != null && !wso.gameObject.activeSelf) notReady++;
            }
            Note(job, t, "settle");
            job.SettleFrames++;
            // After the first SettleFrames frames, readiness is checked every frame until it holds
            // or SettleLimit frames have passed in all.
            if (--job.Settle <= 0)
            {
                if (notReady == 0 || job.SettleFrames >= SettleLimit)
                {
                    var scanForced = Time.realtimeSinceStartup;
                    // Pushes moved transforms to physics, so the scan's collision tests see the
                    // objects just activated.
                    Physics.SyncTransforms();
                    job.HeldCount = job.HeldByJob.Count;
                    job.NotReady = notReady;
                    AstarPath.active.Scan(job.Grid);
                    Note(job, scanForced, "scan");
                    var search = Time.realtimeSinceStartup;
                    var path = Search(job);
                    Note(job, search, "search");
                    // Finish releases again, but HeldByJob is empty by then, so no chunk is let go
                    // twice.
                    Release(job);
                    Finish(job, path, null);
                }
                else job.Settle = 1;
            }
            return;
        }
        // The rest over frames too: four steps a frame.
        var scanT = Time.realtimeSinceStartup;
        for (int i = 0; i < 4 && job.Scan != null; i++) if (!job.Scan.MoveNext()) job.Scan = null;
        Note(job, scanT, "scan");
        if (job.Scan == null)
        {
            var search = Time.realtimeSinceStartup;
            var path = Search(job);
            Note(job, search, "search");
            Release(job);
            Finish(job, path, null);
        }
        }
        catch (System.Exception e) { Finish(job, null, "failed: " + e.Message); }
    }

    static void Note(Job job, float since, string part)
    {
        float ms = (Time.realtimeSinceStartup - since) * 1000f;
        if (ms > job.Worst) { job.Worst = ms; job.WorstPart = part; }
    }

    static void Begin(Job job)
    {
        job.Started = Time.realtimeSinceStartup;
        float t0 = job.Started;
        // Around what is to be crossed: both ends and the guide mesh's way between them, if it has one.
        var b = new Bounds(job.From, Vector3.zero); b.Encapsulate(job.To);
        var game = Graph(GuideGraph);
        if (game != null && Snap(game, job.From, out var gFrom, BakedMatch) && Snap(game, job.To, out var gTo, BakedMatch)
                && PathUtilities.IsPathPossible(gFrom, gTo)) {
            var guidePath = SearchOn(GuideGraph, job.From, job.To);
            if (guidePath != null) foreach (var pos in guidePath.vectorPath) b.Encapsulate(pos);
        }
        // Cover: everything this search may have to reach has to be inside the grid's rectangle.
        if (job.Cover != null) foreach (var pos in job.Cover) b.Encapsulate(pos);
        // Margin is added on each side in x and z, not in height. With 12 m, the box grows 24 m in
        // each direction.
        b.Expand(new Vector3(job.Margin * 2, 0, job.Margin * 2));
        float t1 = Time.realtimeSinceStartup;
        // Boxes over 25000 m² get coarser nodes. Example: 200 × 150 m uses 0.5 m nodes, giving 400
        // × 300 = 120000 nodes. At 0.25 m it would be 480000.
        float node = (b.size.x * b.size.z > 25000f) ? 0.5f : 0.25f;
        var grid = (GridGraph)AstarPath.active.data.AddGraph(typeof(LayerGridGraph));
        ((LayerGridGraph)grid).characterHeight = CharacterHeight;
        grid.name = Kit.ObjectName("Nav");
        var character = Graph(WalkGraph) as GridGraph;
        if (character != null)
        {
            grid.collision.type = character.collision.type;
            // The grid is finer than the game's, so the clearance in metres is given in this grid's nodes.
            grid.collision.diameter = Mathf.Max(character.collision.diameter * character.nodeSize, 0.7f) / node;
            grid.collision.height = character.collision.height;
            // -1 means SetWalkerBody has not been called yet.
            grid.collision.mask = ObstacleMask != -1 ? ObstacleMask : (int)character.collision.mask;   // the walker body's mask, or the game grid's
            grid.collision.use2D = character.collision.use2D;
            grid.maxStepHeight = character.maxStepHeight;
            grid.maxSlope = character.maxSlope;
        }
        if (grid.maxSlope > MaxSlope) grid.maxSlope = MaxSlope;
        if (!slopesLogged) { slopesLogged = true; Diag.Log($"Nav: grid limits step {grid.maxStepHeight:0.##} m, slope {grid.maxSlope:0} degrees, clearance {grid.collision.diameter * node:0.##} m (the game's click-to-walk grid: " + (Graph(WalkGraph) is GridGraph g ? $"step {g.maxStepHeight:0.##}, slope {g.maxSlope:0} degrees, node {g.nodeSize:0.##}, diameter {g.collision.diameter:0.##}" : "none") + ")."); }
        // A capsule lifted off the ground up to the body's top, so low ledges do not block a node.
        grid.collision.type = ColliderType.Capsule;
        grid.collision.collisionOffset = BodyLift;
        grid.collision.height = 0.6f;
        grid.collision.heightCheck = true;
        grid.collision.heightMask = GroundMask;             // what a node stands on must be ground/obstacle
        // The ground rays start 30 m above the box's centre, which sits 5 m above the grid plane.
        grid.collision.fromHeight = 30f + 5f;               // start the ground tests 30 m up
        grid.collision.unwalkableWhenNoGround = false;
        grid.center = new Vector3(b.center.x, b.center.y - 5f, b.center.z);
        // Rounded up, so the grid covers the whole box.
        grid.SetDimensions(Mathf.CeilToInt(b.size.x / node), Mathf.CeilToInt(b.size.z / node), node);
        job.Grid = grid;
        job.Nodes = grid.width * grid.depth;
        float t2 = Time.realtimeSinceStartup;
        // The chunks in a box a little wider than the grid are loaded before the scan, and kept loaded while it runs.
        job.Area = new Bounds(b.center, new Vector3(b.size.x + 4, 60, b.size.z + 4));
        job.Forced = ChunkManager.Instance.GetAllChunkableObjectsInBounds(job.Area);
        job.ToLoad = new Queue<IChunkableObject>(job.Forced);
        job.StartParts = $"guide {(t1 - t0) * 1000:0}, grid {(t2 - t1) * 1000:0}, {job.Forced.Count} objects to load in batches of {LoadPerFrame}, " +
                          $"listed {(Time.realtimeSinceStartup - t2) * 1000:0}";
    }

    static ABPath Search(Job job)
    {
        if (job.Grid == null) return null;
        // The search is limited to the temporary grid, so the game's graphs cannot answer it.
        var path = SearchOn((int)job.Grid.graphIndex, job.From, job.To);
        // Points the body can skip are taken out.
        if (path != null) path.vectorPath = Straighten(job.Grid, path.vectorPath);
        return path;
    }

    static void Release(Job job)
    {
        foreach (var obj in job.HeldByJob) Let(obj);
        job.HeldByJob.Clear(); job.Forced = null;
    }

    static void Finish(Job job, ABPath path, string error)
    {
        // Cleared first, so the next Tick can start the next job whatever happens below.
        running = null;
        Release(job);
        NavPath result = null;
        // The start is the actual position, not the searched node's.
        if (path != null && path.vectorPath.Count > 0)
        {
            var points = new List<Vector3>(path.vectorPath) { [0] = job.From };
            result = new NavPath(points);
            // Only walks that were found are remembered. A failed pair is searched afresh next
            // time.
            remembered[Key(job.From, job.To)] = (result, Time.unscaledTime);
        }
        // The temporary grid is removed, so graphs do not pile up across searches.
        if (job.Grid != null) { AstarPath.active.data.RemoveGraph(job.Grid); job.Grid = null; }
        Diag.Log("Nav: '" + job.Label + "' " + (error ?? (result == null ? "no way" : $"{result.Length:0.0} m, {result.Points.Count} points")) + $" ({(Time.realtimeSinceStartup - job.Started) * 1000:0} ms over frames, {job.Nodes} nodes, {job.HeldCount} objects held shown in {job.Rounds} round(s) and {job.SettleFrames} frames" + (job.NotReady > 0 ? $", {job.NotReady} NOT READY" : "") + $", longest frame {job.Worst:0} ms: {job.WorstPart}; start: {job.StartParts}).");
        job.Done(result);
    }

    // The game's graph at an index, or null.
    static NavGraph Graph(int index)
    {
        var graphs = AstarPath.active.data.graphs;
        return index >= 0 && index < graphs.Length ? graphs[index] : null;
    }

    // The nearest walkable node of a graph, if it is within reach.
    static bool Snap(NavGraph graph, Vector3 pos, out GraphNode node, float within = 1.5f)
    {
        var nearest = graph.GetNearest(pos, NearestNodeConstraint.Walkable);
        node = nearest.node;
        return node != null && Vector3.Distance(pos, nearest.position) < within;
    }

    // A search on one graph only, waited for; null unless it completed.
    static ABPath SearchOn(int graphIndex, Vector3 from, Vector3 to)
    {
        var path = ABPath.Construct(from, to, null);
        path.traversalConstraint.graphMask = GraphMask.FromGraphIndex((uint)graphIndex);
        // Queued and then waited for in the same call, so the caller gets a finished path.
        AstarPath.StartPath(path, false, false);
        path.BlockUntilCalculated();
        return path.CompleteState == PathCompleteState.Complete ? path : null;
    }

    // From each point, jump to the farthest later point in a clear line on the grid that the body also fits through.
    static List<Vector3> Straighten(GridGraph grid, List<Vector3> points)
    {
        var result = new List<Vector3> { points[0] };
        // Tries the farthest point first and steps back. The next point is always accepted, so
        // each pass moves on. In the worst case this takes a number of casts that grows with the
        // square of the point count.
        for (int from = 0; from < points.Count - 1; )
        {
            int to = points.Count - 1;
            while (to > from + 1 && (grid.Linecast(points[from], points[to]) || !BodyClear(points[from], points[to]))) to--;
            result.Add(points[to]);
            from = to;
        }
        return result;
    }

    // Whether a walker's body fits along the line, judged against the walker body's obstacles.
    static bool BodyClear(Vector3 a, Vector3 b)
    {
        // Without a body mask, only the grid's linecast decides.
        if (ObstacleMask == -1) return true;
        var along = b - a;
        float length = along.magnitude;
        // Under 5 cm there is no usable direction to cast along.
        if (length < 0.05f) return true;
        float radius = 0.3f;
        // With radius 0.3, the capsule's sphere centres sit at 0.7 m and 1.0 m, so it spans 0.4 m
        // to 1.3 m above the line. Trigger colliders are ignored.
        return !Physics.CapsuleCast(a + Vector3.up * (BodyLift + radius), a + Vector3.up * 1f, radius, along / length, length, ObstacleMask, QueryTriggerInteraction.Ignore);
    }
}
