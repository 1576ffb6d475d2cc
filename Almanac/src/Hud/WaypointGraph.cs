using System;
using System.Collections.Generic;
using System.Globalization;
using MelviRix;
using UnityEngine;

namespace Almanac.Hud;

// The waypoint's route, built once per world and questioned after.
// A region (the open world, an outdoor zone, one indoor area of a scene, or a split within one)
// is joined to others by the doors that carry a hero between them, by borders where two areas
// meet, by bridges and by links written in the table. A door, a border or a bridge may carry
// blockers; a route is searched first over what is open, then over what can be cleared now,
// then over what can be cleared later.
//
// Nothing here keeps a reference to a scene object: the result is positions, ids and save data.
internal static class WaypointGraph
{
    private static WaypointGraph.Graph graph;
    // the build failed once; the waypoint uses the game's door lookup instead
    private static bool failed;

    // what crossing a door costs, in metres
    internal const float TeleportCost = 4f;
    // how far apart two area bounds may lie and still meet: each is grown by half of it
    internal const float LinkSlack = 1f;
    // how far from a link's shared span a piece of rubble still lands on that link
    internal const float BlockerSlack = 3f;

    internal static void Reset()
    {
        graph = null;
        failed = false;
        WaypointGates.Reset();
    }

    /// <summary>
    /// This drops the graph but keeps a failure. The next Get builds again.
    /// </summary>
    internal static void Invalidate() => graph = null;

    internal static bool Failed => failed;

    // the save in memory, or none
    private static WorldData World()
    {
        MainGame game = MainGame.Instance;
        WorldData w = game != null ? game.GameSave?.worldData : null;
        return w != null && w.HasCache ? w : null;
    }

    internal static Graph Get()
    {
        if (failed) return null;
        MainGame game = MainGame.Instance;
        // A cached graph belongs to one MainGame instance. A new instance builds again.
        if (graph != null && graph.Game == game) return graph;
        WorldData world = World();
        if (world == null || game == null || GameBalance.Me == null) return null;
        float t0 = Time.realtimeSinceStartup;
        try
        {
            Graph g = Build(world);
            g.Game = game;
            g.BuildMs = (Time.realtimeSinceStartup - t0) * 1000f;
            Stats.Builds++;
            // The failure sticks until Reset. Invalidate leaves it set.
            if (g.Nodes.Count == 0)
            {
                failed = true;
                Kit.WarnOnce("Almanac.waypoint.graph.empty", "The waypoint's door graph has no doors; it uses the game's door lookup.");
                return null;
            }
            graph = g;
            Diag.Log($"Almanac waypoint graph: {g.Regions.Count} regions, {g.Nodes.Count} nodes, {g.Links.Count} links, {g.PassageBlockers.Count} blockers on passages, {g.BuildMs:0.0} ms.");
            return g;
        }
        catch (Exception ex)
        {
            failed = true;
            Kit.WarnOnce("Almanac.waypoint.graph", "The waypoint's door graph could not be built; it uses the game's door lookup. " + ex);
            return null;
        }
    }

    // the region of a point: the split whose boxes it is in, else its area, else the outdoor
    // region it stands in, else the open world
    internal static int RegionOf(Vector3 p)
    {
        Graph g = Get();
        return g != null ? WaypointGraph.RegionOf(g, p) : -1;
    }

    private static int RegionOf(Graph g, Vector3 p)
    {
        // the smallest area whose walls it is in: areas overlap, so a point is whatever encloses
        // it most tightly. A split counts only inside the area it is a part of
        int best = -1;
        float bestArea = float.PositiveInfinity;
        foreach (GraphRegion r in g.Regions)
        {
            // Outdoor regions and splits have no area and are skipped. Splits are looked at only
            // inside the area picked.
            if (r.Area == null || r.Parent >= 0 || !r.Area.ContainsXZ(p)) continue;
            float a = r.Area.GetXZArea();
            if (a < bestArea) { bestArea = a; best = r.Index; }
        }
        if (best >= 0)
        {
            // Where splits overlap, the first in region order wins.
            foreach (GraphRegion r in g.Regions)
                if (r.Parent == best && Contains(r.Boxes, p)) return r.Index;
            return best;
        }
        // Region 0 has no boxes, so the scan starts at 1. The first outdoor region holding the
        // point wins.
        for (int i = 1; i < g.Regions.Count; i++)
            if (g.Regions[i].Area == null && g.Regions[i].Parent < 0 &&
                Contains(g.Regions[i].Boxes, p)) return i;
        return 0;
    }

    private static bool Contains(List<Rect> boxes, Vector3 p)
    {
        foreach (Rect r in boxes) if (r.Contains(new Vector2(p.x, p.z))) return true;
        return false;
    }

    internal static string RegionName(int index)
    {
        Graph g = graph;
        // This reads the cached graph and never builds one.
        return g != null && index >= 0 && index < g.Regions.Count ? g.Regions[index].Key : index >= 0 ? "region " + index : "?";
    }

    private static int RegionIndex(Graph g, string key)
    {
        foreach (GraphRegion r in g.Regions) if (r.Key == key) return r.Index;
        return -1;
    }

    private static Graph Build(WorldData world)
    {
        Graph g = new Graph();
        BuildRegions(g);
        GameBalance balance = GameBalance.Me;
        Dictionary<string, BlockerInfo> blockers = WaypointGates.Blockers;
        // the doors: every object the table gives teleport destinations and the world has
        foreach (WGODef d in balance.wgoDefs)
        {
            if (d == null || string.IsNullOrEmpty(d.id) || d.teleportDestinationWgoIds == null ||
                d.teleportDestinationWgoIds.Count == 0 || Excluded(d.id)) continue;
            WgoData w = Resolve(world, d.id);
            // a door stands at its teleport point where the save has one, else at the object
            if (w != null && !g.Doors.ContainsKey(d.id))
                g.Doors[d.id] = AddNode(g, NodeKind.Door, d.id, TpPoint(world, d.id) ?? w.Position, w).Index;
        }
        // which doors carry a hero into which, each way where both ends exist
        foreach (int di in new List<int>(g.Doors.Values))
        {
            GraphNode node = g.Nodes[di];
            WGODef d = balance.GetDataOrNull<WGODef>(node.Id);
            if (d?.teleportDestinationWgoIds == null) continue;
            foreach (string to in d.teleportDestinationWgoIds)
            {
                if (string.IsNullOrEmpty(to) || to == node.Id) continue;
                // The ends are looked up here by id alone, not by custom tag.
                if (g.Doors.TryGetValue(to, out int o) && world.GetWgoData(to) != null)
                {
                    AddCross(node, o);
                    if (world.GetWgoData(node.Id) != null) AddCross(g.Nodes[o], node.Index);
                }
            }
            // a door gated by a blocker puts that blocker on a passage
            if (WaypointGates.GatedBy(node.Id, out string gate)) g.PassageBlockers.Add(gate);
        }
        // a blocker that replaces a door the graph does not have stands in for that door,
        // carrying a hero where the door would
        foreach (BlockerInfo info in blockers.Values)
        {
            // Only the first door a blocker replaces is looked at, here and in VirtualClass.
            if (info.Kind != BlockerKind.ReplacedByDoor || info.Doors.Count == 0 || g.Doors.ContainsKey(info.Doors[0])) continue;
            WgoData w = world.GetWgoData(info.Id);
            WGODef d = balance.GetDataOrNull<WGODef>(info.Doors[0]);
            if (w == null || d?.teleportDestinationWgoIds == null) continue;
            // A virtual door only carries a hero out: nothing is added crossing into it.
            GraphNode n = AddNode(g, NodeKind.VirtualDoor, info.Id, w.Position, w);
            n.BlockerId = info.Id;
            g.PassageBlockers.Add(info.Id);
            foreach (string to in d.teleportDestinationWgoIds)
                if (!string.IsNullOrEmpty(to) && g.Doors.TryGetValue(to, out int o) && world.GetWgoData(to) != null)
                    AddCross(n, o);
        }
        BuildLinks(g, world, blockers);
        // This must come after BuildLinks, which adds the border nodes. The doors and virtual
        // doors must exist before it, because NearestDoor reads them to place rubble.
        g.ByRegion = new List<int>[g.Regions.Count];
        for (int r = 0; r < g.ByRegion.Length; r++) g.ByRegion[r] = new List<int>();
        foreach (GraphNode n in g.Nodes) g.ByRegion[n.Region].Add(n.Index);
        g.DoorSet = DoorSet(world);
        foreach (string note in WaypointGates.DiscoveryNotes) g.Notes.Add(note);
        return g;
    }

    private static bool Excluded(string id)
        => id.StartsWith("test_", StringComparison.Ordinal) || id.StartsWith("dev_", StringComparison.Ordinal);

    // ---- building ---------------------------------------------------------

    private static void BuildRegions(Graph g)
    {
        // Region 0 is the open world, where a point belongs when nothing else holds it.
        g.Regions.Add(new GraphRegion { Index = 0, Key = "out" });
        foreach (OutdoorRegionDef od in WaypointGates.OutdoorRegions)
        {
            var r = new GraphRegion { Index = g.Regions.Count, Key = "out:" + od.Id };
            r.Boxes.AddRange(od.Boxes);
            g.Regions.Add(r);
        }
        List<GameSceneConfig> cfgs = MainGame.Instance != null ? MainGame.Instance.gameSceneConfigs : null;
        // region keys are matched against table keys: an area id used twice gets a numbered key
        var areaKeys = new HashSet<string>(StringComparer.Ordinal);
        for (int c = 0; cfgs != null && c < cfgs.Count; c++)
        {
            IReadOnlyList<IndoorAreaData> list = cfgs[c] != null ? cfgs[c].IndoorAreas : null;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                IndoorAreaData ia = list[i];
                if (ia == null) continue;
                string key = "area:" + (ia.id ?? "?");
                // A third area with the id "cellar" gets the key "area:cellar#3".
                int seen = 2;
                while (!areaKeys.Add(key)) { key = "area:" + ia.id + "#" + seen; seen++; }
                var r = new GraphRegion { Index = g.Regions.Count, Key = key, Area = ia };
                if (ia.bounds != null && ia.bounds.Count > 0)
                {
                    // The heights start inverted, so an area whose bounds are all null keeps
                    // infinite ones, and Mid reads them as 0.
                    r.YMin = float.PositiveInfinity; r.YMax = float.NegativeInfinity;
                    foreach (IndoorAreaBoundData b in ia.bounds)
                    {
                        if (b == null) continue;
                        r.Boxes.Add(XZ(b));
                        r.YMin = Mathf.Min(r.YMin, b.center.y - Mathf.Abs(b.size.y) / 2f);
                        r.YMax = Mathf.Max(r.YMax, b.center.y + Mathf.Abs(b.size.y) / 2f);
                    }
                }
                g.Regions.Add(r);
            }
        }
        // a split of one of those areas is a region of its own, one level down
        foreach (SplitDef sp in WaypointGates.Splits)
        {
            // A split of an id used twice attaches to the first area with that id.
            int parent = RegionIndex(g, "area:" + sp.Area);
            if (parent < 0) { g.Notes.Add("split " + sp.Id + ": no area " + sp.Area); continue; }
            var r = new GraphRegion { Index = g.Regions.Count, Key = g.Regions[parent].Key + "/" + sp.Id, Parent = parent, YMin = g.Regions[parent].YMin, YMax = g.Regions[parent].YMax };
            r.Boxes.AddRange(sp.Boxes);
            g.Regions.Add(r);
        }
    }

    /// <summary>
    /// Sizes may be negative, hence the absolute values. Centre x 10, z 4 with size x 6, z -2 gives
    /// a box from x 7, z 3 that is 6 by 2.
    /// </summary>
    private static Rect XZ(IndoorAreaBoundData b)
    {
        float wx = Mathf.Abs(b.size.x), wz = Mathf.Abs(b.size.z);
        return new Rect(b.center.x - wx / 2f, b.center.z - wz / 2f, wx, wz);
    }

    private static GraphNode AddNode(Graph g, NodeKind kind, string id, Vector3 pos, WgoData wgo, int region = -1)
    {
        // A region of -1 means it is looked up from the position. Border nodes pass theirs, since
        // a link's point lies on the edge of both regions.
        var n = new GraphNode { Index = g.Nodes.Count, Kind = kind, Id = id, Pos = pos, Wgo = wgo, Region = region >= 0 ? region : RegionOf(g, pos) };
        g.Nodes.Add(n);
        return n;
    }

    private static void AddCross(GraphNode from, int to)
    {
        if (from.Index == to || from.Cross.Contains(to)) return;
        from.Cross.Add(to);
    }

    internal static WgoData Resolve(WorldData world, string id) => world.GetWgoData(id) ?? world.GetWgoDataByCustomTag(id);

    // the teleport point the save keeps for a door, if any
    private static Vector3? TpPoint(WorldData world, string id)
    {
        try
        {
            System.Collections.Generic.List<GDPointData> pts = world.gdPointsData?.GetGDPointsDataById("tp_point_" + id);
            if (pts != null && pts.Count > 0 && pts[0] != null) return pts[0].Position;
        }
        catch { }
        return null;
    }

    private static void BuildLinks(Graph g, WorldData world, Dictionary<string, BlockerInfo> blockers)
    {
        // a border between every two indoor areas whose bounds meet
        for (int i = 0; i < g.Regions.Count; i++)
        {
            GraphRegion a = g.Regions[i];
            if (a.Area == null || a.Parent >= 0) continue;
            for (int j = i + 1; j < g.Regions.Count; j++)
            {
                GraphRegion b = g.Regions[j];
                if (b.Area == null || b.Parent >= 0 || !Touch(a, b, out Rect shared)) continue;
                float h = (Mid(a) + Mid(b)) / 2f;
                g.Links.Add(new GraphLink { A = i, B = j, Shared = shared, Point = new Vector3(shared.center.x, h, shared.center.y), Source = "auto" });
            }
        }
        foreach (LinkOverride ov in WaypointGates.LinkOverrides)
        {
            int a = RegionIndex(g, ov.A), b = RegionIndex(g, ov.B);
            if (a < 0 || b < 0) { g.Notes.Add("override " + ov.A + "-" + ov.B + ": no such region"); continue; }
            // A link flagged Add is always new, even where the pair already has one. Other
            // overrides see only the auto borders and earlier overrides. Splits and bridges are
            // added later and cannot be changed here.
            GraphLink existing = ov.Add ? null : g.Links.Find(l => (l.A == a && l.B == b) || (l.A == b && l.B == a));
            if (ov.Remove) { if (existing != null) g.Links.Remove(existing); continue; }
            if (existing == null)
            {
                if (!ov.Point.HasValue) { g.Notes.Add("override " + ov.A + "-" + ov.B + ": a new link needs a point"); continue; }
                existing = new GraphLink { A = a, B = b, Source = "override" };
                g.Links.Add(existing);
            }
            else existing.Source += "+override";
            // An override point keeps the link's height and shrinks its shared span to a 1 m
            // square around the point.
            if (ov.Point.HasValue) { Vector2 p = ov.Point.Value; existing.Point = new Vector3(p.x, existing.Point.y, p.y); existing.Shared = new Rect(p.x - 0.5f, p.y - 0.5f, 1f, 1f); }
            // A link given blockers here is fixed, so the rubble placement below leaves it alone.
            if (ov.Blockers != null) { existing.Blockers.Clear(); existing.Blockers.AddRange(ov.Blockers); existing.Fixed = true; }
        }
        // a split and the area it was cut out of meet at the split's point, where it has one
        foreach (GraphRegion r in g.Regions)
        {
            if (r.Parent < 0) continue;
            SplitDef sp = WaypointGates.Splits.Find(x => g.Regions[r.Parent].Key + "/" + x.Id == r.Key);
            if (sp?.Point == null) continue;
            var l = new GraphLink { A = r.Parent, B = r.Index, Shared = new Rect(sp.Point.Value.x - 0.5f, sp.Point.Value.y - 0.5f, 1f, 1f), Point = new Vector3(sp.Point.Value.x, Mid(g.Regions[r.Parent]), sp.Point.Value.y), Source = "split", Fixed = true };
            l.Blockers.AddRange(sp.Blockers);
            g.Links.Add(l);
        }
        // a bridge joins its two sides at the bridge object, and is itself a blocker on that link
        foreach (BridgeDef d in WaypointGates.Bridges)
        {
            int a = RegionIndex(g, d.A), b = RegionIndex(g, d.B);
            // A bridge whose regions or object are missing is dropped without a note.
            WgoData w = a >= 0 && b >= 0 ? world.GetWgoData(d.Wgo) : null;
            if (w == null) continue;
            var l = new GraphLink { A = a, B = b, Source = "bridge", Fixed = true, Bridge = d.Wgo, Point = w.Position, Shared = new Rect(w.Position.x - 0.5f, w.Position.z - 0.5f, 1f, 1f) };
            g.Links.Add(l);
            g.PassageBlockers.Add(d.Wgo);
        }
        // a geometry-only blocker on no fixed link lands on the nearest non-fixed link it engages:
        // one whose shared span it is near, or one of its own region that it is nearer than any
        // door of the link's regions. Where no link engages it, that is noted
        foreach (BlockerInfo info in blockers.Values)
        {
            if (info.Kind != BlockerKind.Geometry) continue;
            // Rubble already listed on a fixed link is placed nowhere else. Each copy of an id is
            // placed on its own, so one id may end up on several links.
            if (g.Links.Exists(l => l.Fixed && l.Blockers.Contains(info.Id))) continue;
            foreach (WgoData w in world.GetWgoDataList(info.Id))
            {
                if (w == null) continue;
                Vector3 p = w.Position;
                int r = RegionOf(g, p);
                GraphLink best = null; float bestD = float.PositiveInfinity;
                foreach (GraphLink l in g.Links)
                {
                    if (l.Fixed) continue;
                    bool engages = DistToRect(l.Shared, p) <= BlockerSlack;
                    // Where the rubble's region has no door in either of the link's regions,
                    // NearestDoor is infinite and every link of that region engages.
                    if (!engages && (l.A == r || l.B == r)) engages = DistXZ(p, l.Point) < NearestDoor(g, l.A, l.B, p);
                    // Among the links it engages, the one whose point is nearest wins.
                    float d = DistXZ(p, l.Point);
                    if (engages && d < bestD) { bestD = d; best = l; }
                }
                if (best != null) { if (!best.Blockers.Contains(info.Id)) best.Blockers.Add(info.Id); }
                else g.Notes.Add("rubble " + info.Id + " at (" + F(p.x) + "," + F(p.z) + ") in " + g.Regions[r].Key + ": on no link");
            }
        }
        // each link becomes two border nodes, one in each region, crossing to each other
        for (int li = 0; li < g.Links.Count; li++)
        {
            GraphLink l = g.Links[li];
            l.Key = g.Regions[l.A].Key + "-" + g.Regions[l.B].Key;
            // two links between the same pair of regions get numbered keys
            int seen = 2;
            // Only earlier links are compared, so keys run "a-b", "a-b#2", "a-b#3" in link order.
            while (g.Links.FindIndex(0, li, x => x.Key == l.Key) >= 0)
            {
                l.Key = g.Regions[l.A].Key + "-" + g.Regions[l.B].Key + "#" + seen; seen++;
            }
            foreach (string id in l.Blockers) g.PassageBlockers.Add(id);
            // Both border nodes share one id and one point. Only their regions differ.
            GraphNode a = AddNode(g, NodeKind.Border, "link:" + l.Key, l.Point, null, l.A);
            GraphNode b = AddNode(g, NodeKind.Border, "link:" + l.Key, l.Point, null, l.B);
            a.Link = li;
            b.Link = li;
            AddCross(a, b.Index);
            AddCross(b, a.Index);
        }
    }

    private static float Mid(GraphRegion r) => float.IsInfinity(r.YMin) || float.IsInfinity(r.YMax) ? 0f : (r.YMin + r.YMax) / 2f;

    // two areas meet where their grown bounds overlap on the ground, at heights within a metre
    // of each other; the largest overlap is the shared span
    private static bool Touch(GraphRegion a, GraphRegion b, out Rect shared)
    {
        shared = default;
        if (a.Area?.bounds == null || b.Area?.bounds == null) return false;
        float best = -1f;
        foreach (IndoorAreaBoundData ba in a.Area.bounds)
        {
            foreach (IndoorAreaBoundData bb in b.Area.bounds)
            {
                if (ba == null || bb == null) continue;
                float y0 = ba.center.y - Mathf.Abs(ba.size.y) / 2f, y1 = ba.center.y + Mathf.Abs(ba.size.y) / 2f;
                float y2 = bb.center.y - Mathf.Abs(bb.size.y) / 2f, y3 = bb.center.y + Mathf.Abs(bb.size.y) / 2f;
                // Two bounds whose heights lie more than 1 m apart never meet.
                if (y0 > y3 + 1f || y2 > y1 + 1f) continue;
                // Each box grows by 0.5 m a side. Boxes ending at x 10 and starting at x 10.8 grow
                // to 10.5 and 10.3, a shared span 0.2 m wide.
                Rect ra = Grow(XZ(ba), LinkSlack / 2f), rb = Grow(XZ(bb), LinkSlack / 2f);
                float x0 = Mathf.Max(ra.xMin, rb.xMin), x1 = Mathf.Min(ra.xMax, rb.xMax);
                float z0 = Mathf.Max(ra.yMin, rb.yMin), z1 = Mathf.Min(ra.yMax, rb.yMax);
                // The test is strict, so bounds that only touch give a zero-area span. It still
                // counts, since best starts below zero.
                if (x1 < x0 || z1 < z0) continue;
                float overlap = (x1 - x0) * (z1 - z0);
                if (overlap > best) { best = overlap; shared = new Rect(x0, z0, x1 - x0, z1 - z0); }
            }
        }
        return best >= 0f;
    }

    private static Rect Grow(Rect r, float by) => new Rect(r.xMin - by, r.yMin - by, r.width + 2f * by, r.height + 2f * by);

    private static float DistToRect(Rect r, Vector3 p)
    {
        float dx = Mathf.Max(0f, Mathf.Max(r.xMin - p.x, p.x - r.xMax)), dz = Mathf.Max(0f, Mathf.Max(r.yMin - p.z, p.z - r.yMax));
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // the distance from a point to the nearest door in either of a link's regions
    private static float NearestDoor(Graph g, int a, int b, Vector3 p)
    {
        float best = float.PositiveInfinity;
        foreach (GraphNode n in g.Nodes)
            if ((n.Kind == NodeKind.Door || n.Kind == NodeKind.VirtualDoor) && (n.Region == a || n.Region == b))
                best = Mathf.Min(best, DistXZ(p, n.Pos));
        return best;
    }

    // across a region: the navigation mesh's distance where it has one, the straight distance
    // where it has none, and the straight distance plus a penalty where the mesh says the two
    // points are not connected
    private static float Inside(Vector3 a, Vector3 b)
    {
        float? m = NavPlanner.MeshDistance(a, b);
        float straight = DistXZ(a, b);
        // An infinite mesh distance means the mesh does not connect the points. A missing one
        // means it cannot say.
        return m.HasValue ? (float.IsPositiveInfinity(m.Value) ? straight + NotConnected : m.Value) : straight;
    }

    // what the route pays on top of the straight distance where the mesh does not connect
    private const float NotConnected = 500f;

    internal static float DistXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    private static int DoorSet(WorldData world)
    {
        int h = 17;
        foreach (string id in WaypointGates.DoorIds)
            if (!Excluded(id)) h = h * 31 + (Resolve(world, id) != null ? 1 : 2);
        return h;
    }

    // ---- the queries the picker asks --------------------------------------

    // what a node is worth: cached per query, cheap (without the needs) or full
    private static Pass NodeClass(Query q, int i, bool full)
    {
        // At the Open level every blocker is cheaply ClearLater. That is above the level, so the
        // needs are never asked there.
        var cache = full ? q.Full : q.Cheap;
        if (cache[i].HasValue) return cache[i].Value;
        GraphNode n = q.G.Nodes[i];
        Pass p;
        switch (n.Kind)
        {
            case NodeKind.Door: p = DoorClass(q, n, full, out _); break;
            case NodeKind.VirtualDoor: p = VirtualClass(q, n, full); break;
            case NodeKind.Border: p = LinkClass(q, q.G.Links[n.Link], full); break;
            default: p = Pass.Quest; break;
        }
        cache[i] = p;
        return p;
    }

    // a blocker standing in for a door: passable only through its blocker, and not at all where
    // the door's script gate is known to be closed
    private static Pass VirtualClass(Query q, GraphNode n, bool full)
    {
        // A virtual door whose blocker has none left standing is never crossed.
        if (n.BlockerId == null || WaypointGates.Remaining(q.World, n.BlockerId) == 0) return Pass.Quest;
        if (WaypointGates.Blockers.TryGetValue(n.BlockerId, out BlockerInfo bi) && bi.Doors.Count > 0)
        {
            bool open = WaypointGates.ScriptOpen(bi.Doors[0], out bool known);
            if (known && !open) return Pass.Quest;
        }
        return BlockerPass(q, n.BlockerId, full);
    }

    private static Pass DoorClass(Query q, GraphNode n, bool full, out string why)
    {
        WgoData w = n.Wgo;
        if (w == null || q.World.GetWgoData(w.UniqueId) == null) { why = "gone"; return Pass.Quest; }
        if (w.IsHidden || !w.IsInteractable)
        {
            string state = (w.IsHidden ? "hidden" : "") + (w.IsHidden && !w.IsInteractable ? ", " : "") + (!w.IsInteractable ? "not interactable" : "");
            // opened by clearing a blocker that gates it
            if (WaypointGates.GatedBy(n.Id, out string gate) && WaypointGates.Remaining(q.World, gate) > 0)
            { why = state + ", opened by " + gate; return BlockerPass(q, gate, full); }
            why = state + ", by the story"; return Pass.Quest;
        }
        WGODef d = GameBalance.Me.GetDataOrNull<WGODef>(n.Id);
        if (d != null && d.interactionType == WGODef.InteractionType.DelayedTeleport)
        {
            // a door with a script gate: open or closed as the table says, open where the
            // table does not know it
            bool open = WaypointGates.ScriptOpen(n.Id, out bool known);
            if (!known)
            {
                // The warning goes out once per door while the game runs, since warned is never
                // cleared.
                if (warned.Add("script:" + n.Id))
                    Diag.Log("Almanac waypoint: door " + n.Id + " has a script gate the waypoint doesn't know: treated as open.");
                why = "script gate not in the table";
                return Pass.Open;
            }
            why = open ? "script gate passes" : "script gate closed";
            return open ? Pass.Open : Pass.Quest;
        }
        why = "usable"; return Pass.Open;
    }

    private static Pass LinkClass(Query q, GraphLink l, bool full)
    {
        if (l.Bridge != null)
        {
            string st = WaypointGates.BridgeState(q.World, l.Bridge);
            // A bridge with no state counts as open. Otherwise its state must contain the repaired
            // text, in any case.
            return st == null || st.IndexOf(Repaired(l.Bridge), StringComparison.OrdinalIgnoreCase) >= 0 ? Pass.Open : BlockerPass(q, l.Bridge, full);
        }
        Pass p = Pass.Open;
        foreach (string id in l.Blockers)
        {
            if (WaypointGates.Remaining(q.World, id) == 0) continue;
            Pass bp = BlockerPass(q, id, full);
            // The link is as hard as its worst blocker still standing.
            if (bp > p) p = bp;
        }
        return p;
    }

    // the text of a bridge's state that means it is repaired
    private static string Repaired(string bridge)
        => WaypointGates.Bridges.Find(b => b.Wgo == bridge)?.Repaired ?? "repaired";

    // what the route may do with a blocker: without the needs it can be cleared later, with
    // them it is what the needs say
    private static Pass BlockerPass(Query q, string id, bool full)
        => !full ? Pass.ClearLater : NeedsOf(q, id).Class;

    // what a blocker needs, asked once per query
    private static NeedsResult NeedsOf(Query q, string id)
    {
        if (!q.Needs.TryGetValue(id, out NeedsResult n)) { n = WaypointGates.Needs(id); q.Needs[id] = n; }
        return n;
    }

    // ---- the route itself --------------------------------------------------

    // the route from a point to a goal: open, open once something is cleared, or not reachable
    // (and why), with the hops along it and the first blocker in the way
    internal static Route FindRoute(Vector3 start, Vector3 goal)
    {
        var route = new Route();
        Graph g = Get();
        WorldData world = World();
        if (g == null || world == null)
        {
            route.Phase = RoutePhase.Unknown;
            route.Note = failed ? "no graph (failed)" : "no graph yet";
            route.StartRegion = route.TargetRegion = -1;
            return route;
        }
        int sr = RegionOf(g, start), tr = RegionOf(g, goal);
        route.StartRegion = sr;
        route.TargetRegion = tr;
        // The same region is open with the straight distance and no hops, whatever the mesh says.
        if (sr == tr) { route.Phase = RoutePhase.Open; route.Cost = DistXZ(start, goal); return route; }
        if (g.ByRegion[sr].Count == 0 || g.ByRegion[tr].Count == 0)
        {
            int empty = g.ByRegion[sr].Count == 0 ? sr : tr;
            route.Phase = RoutePhase.Unknown;
            route.Note = "no door in " + g.Regions[empty].Key;
            if (warned.Add("empty:" + g.Regions[empty].Key))
                Diag.Log("Almanac waypoint: the door graph has no door in " + g.Regions[empty].Key + "; the waypoint uses the game's door lookup there.");
            return route;
        }
        var query = new Query(g, world);
        // first with only what is open, then with what a hero can clear now, then with everything
        Pass[] levels = { Pass.Open, Pass.ClearNow, Pass.ClearLater };
        for (int lv = 0; lv < levels.Length; lv++)
        {
            Pass level = levels[lv];
            // Each level searches afresh. The searched counts add up across levels.
            List<int> path = Search(query, start, sr, goal, tr, level, out float cost, out int searched, out List<bool> crossed);
            route.Searched += searched;
            if (path == null)
            {
                if (level == Pass.Open) route.OpenNone = true;
                continue;
            }
            // the whole route, one hop per crossing
            bool full = level != Pass.Open;
            for (int k = 1; k < path.Count; k++)
                if (crossed[k]) route.All.Add(MakeHop(query, path[k - 1], path[k], full));
            route.Cost = cost;
            if (level == Pass.Open) { route.Phase = RoutePhase.Open; route.Hops.AddRange(route.All); return route; }
            // the first hop of this level, else the first that is not open
            Pass want = level == Pass.ClearNow ? Pass.ClearNow : Pass.ClearLater;
            int at = route.All.FindIndex(h => h.Pass == want);
            if (at < 0) at = route.All.FindIndex(h => h.Pass != Pass.Open);
            if (at >= 0)
            {
                string id = route.All[at].NeedsId;
                if (id != null)
                {
                    route.BlockerId = id;
                    route.Needs = NeedsOf(query, id);
                    // The blocker found is the one the route reports, with its needs and whether a
                    // hero has seen it.
                    route.BlockerSeen = Seen(query, route.All[at], sr);
                }
            }
            if (level == Pass.ClearNow)
            {
                route.Phase = RoutePhase.Clear;
                // The hops run up to and including the first blocker, or through the whole route
                // where none was found.
                for (int h = 0; h < route.All.Count && (at < 0 || h <= at); h++) route.Hops.Add(route.All[h]);
                return route;
            }
            // A route found only at the last level needs what a hero cannot get yet.
            route.Phase = RoutePhase.None;
            route.Why = Unreachable.Means;
            return route;
        }
        // No route even with everything cleared: the story has to open one.
        route.Phase = RoutePhase.None;
        route.Why = Unreachable.Story;
        return route;
    }

    // Dijkstra over (passes used, distance), lexicographically: a route that crosses fewer
    // passages that are not open wins. The start and the goal are two extra nodes; within a
    // region every node reaches every other one, and a crossing costs a door's cost, a border
    // nothing. Nodes classed above the level are not crossed.
    private static List<int> Search(Query q, Vector3 start, int sr, Vector3 goal, int gr, Pass level, out float cost, out int searched, out List<bool> crossed)
    {
        Graph g = q.G;
        // The start and the goal are extra indices past the real nodes: with 40 nodes, S is 40, T
        // is 41 and the arrays hold 42.
        int nodes = g.Nodes.Count, S = nodes, T = nodes + 1, N = nodes + 2;
        var dist = new float[N];
        var prev = new int[N];
        var via = new bool[N]; // how each node was reached: a crossing, or a stretch within a region
        var clr = new int[N];  // how many passages that are not open the best way in has crossed
        void Relax(int to, int c, float d, int from, bool cross)
        {
            // The order is lexicographic: fewer passages that are not open always wins, and
            // distance only breaks a tie. A shorter route through one blocker loses to any longer
            // open one.
            if (c < clr[to] || (c == clr[to] && d < dist[to])) { clr[to] = c; dist[to] = d; prev[to] = from; via[to] = cross; }
        }
        var done = new bool[N];
        for (int i = 0; i < N; i++) { clr[i] = int.MaxValue; dist[i] = float.PositiveInfinity; prev[i] = -1; }
        clr[S] = 0; dist[S] = 0f;
        searched = 0;
        bool full = level != Pass.Open;
        while (true)
        {
            int u = -1;
            // The next node is found by a linear scan with no heap, so a search costs about N²
            // steps over the node count.
            for (int i = 0; i < N; i++)
                if (!done[i] && clr[i] != int.MaxValue && (u < 0
                    || clr[i] < clr[u]
                    || (clr[i] == clr[u] && dist[i] < dist[u]))) u = i;
            if (u < 0 || u == T) break;
            done[u] = true; searched++;
            // u to the other nodes of its region, and into the goal
            int from = u == S ? sr : g.Nodes[u].Region;
            Vector3 fp = u == S ? start : g.Nodes[u].Pos;
            foreach (int v in g.ByRegion[from])
            {
                if (v == u || done[v]) continue;
                // A node with no crossings is never entered: it could only lead to more walking
                // inside the same region. The goal is still reached from any node of its region
                // through the edge below.
                if (g.Nodes[v].Cross.Count == 0) continue; // a node nothing crosses to is a dead end
                Relax(v, clr[u], dist[u] + DistXZ(fp, g.Nodes[v].Pos), u, false);
            }
            // The goal is entered only from its own region, over the mesh distance. Hops between
            // nodes use the straight distance.
            if (from == gr) Relax(T, clr[u], dist[u] + Inside(fp, goal), u, false);
            // u across a node
            if (u >= nodes) continue;
            if (g.Nodes[u].Cross.Count == 0) continue;
            Pass np = NodeClass(q, u, full);
            // A node classed above the level is never crossed. This relies on Pass ranking Open,
            // ClearNow and ClearLater in rising order, the order of the levels in FindRoute.
            if (np > level) continue;
            // Each crossing that is not open adds one to the count, whatever its distance.
            int pp = np != Pass.Open ? 1 : 0;
            float crossCost = g.Nodes[u].Kind == NodeKind.Border ? 0f : TeleportCost;
            foreach (int v in g.Nodes[u].Cross)
            {
                if (done[v]) continue;
                Relax(v, clr[u] + pp, dist[u] + crossCost, u, true);
            }
        }
        cost = dist[T];
        crossed = new List<bool>();
        if (prev[T] < 0) return null;
        var path = new List<int>();
        for (int i = T; i >= 0; i = prev[i])
        {
            path.Add(i);
            // crossed[k] says whether path[k] was reached by a crossing. The caller then builds a
            // hop from path[k-1], the node crossed from.
            crossed.Add(via[i]);
            if (i == S) break;
        }
        path.Reverse(); crossed.Reverse();
        return path;
    }

    private static Hop MakeHop(Query q, int a, int b, bool full)
    {
        GraphNode n = q.G.Nodes[a];
        Pass p = NodeClass(q, a, full);
        var h = new Hop { Region = n.Region, ToRegion = q.G.Nodes[b].Region, Pass = p, Pos = n.Pos };
        switch (n.Kind)
        {
            case NodeKind.Door:
                // An open door's hop stands at the object, not at its teleport point.
                if (p == Pass.Open) { h.Kind = HopKind.Door; h.Id = n.Id; h.Uid = n.Wgo?.UniqueId; h.Pos = n.Wgo?.Position ?? n.Pos; }
                else
                {
                    // a door gated by a blocker: the blocker nearest the door is the hop
                    if (WaypointGates.GatedBy(n.Id, out string gate))
                    {
                        WgoData gw = Nearest(q.World, gate, n.Pos);
                        if (gw != null)
                        { h.Kind = HopKind.Blocker; h.Id = gate; h.Uid = gw.UniqueId; h.Pos = gw.Position; h.NeedsId = gate; break; }
                    }
                    h.Kind = HopKind.Blocker; h.Id = n.Id; h.Uid = n.Wgo?.UniqueId; h.Pos = n.Wgo?.Position ?? n.Pos; h.NeedsId = n.Id;
                }
                break;
            case NodeKind.VirtualDoor:
                h.Kind = p == Pass.Open ? HopKind.Trap : HopKind.Blocker;
                h.Id = n.BlockerId ?? n.Id; h.Uid = n.Wgo?.UniqueId;
                h.Pos = n.Wgo?.Position ?? n.Pos; h.NeedsId = p == Pass.Open ? null : h.Id;
                break;
            default:
                GraphLink l = q.G.Links[n.Link];
                if (p == Pass.Open) { h.Kind = HopKind.Border; h.Id = l.Key; h.Pos = l.Point; }
                else
                {
                    // The link key is the hop until a standing blocker of the same class is found
                    // nearer the point.
                    h.Kind = HopKind.Blocker; h.Id = l.Key; h.Pos = l.Point; h.NeedsId = l.Key;
                    // the blocker of this class nearest the link's point is the hop
                    float bestD = float.PositiveInfinity;
                    List<string> candidates = new List<string>(l.Blockers);
                    if (l.Bridge != null) candidates.Add(l.Bridge);
                    foreach (string bid in candidates)
                    {
                        if (WaypointGates.Remaining(q.World, bid) == 0) continue;
                        if (BlockerPass(q, bid, full) != p) continue;
                        WgoData w2 = Nearest(q.World, bid, l.Point);
                        if (w2 != null && DistXZ(w2.Position, l.Point) < bestD)
                        {
                            bestD = DistXZ(w2.Position, l.Point);
                            h.Id = bid; h.Uid = w2.UniqueId; h.Pos = w2.Position; h.NeedsId = bid;
                        }
                    }
                }
                break;
        }
        h.Mode = h.Kind == HopKind.Door ? "door " + h.Id :
            h.Kind == HopKind.Border ? "border " + RegionName(h.Region) + "->" + RegionName(h.ToRegion) :
            "blocker " + h.Id;
        return h;
    }

    // whether a hop is where a hero has been: in the start region, or in a visited zone
    private static bool Seen(Query q, Hop h, int startRegion)
    {
        if (h.Region == startRegion) return true;
        WgoData w = h.Uid != null ? q.World.GetWgoData(h.Uid) : null;
        if (w == null) return false;
        WorldZoneData z = Almanac.Data.Gates.ZoneOf(w);
        return z != null && Almanac.Data.Gates.Visited().Contains(z.id);
    }

    private static WgoData Nearest(WorldData world, string id, Vector3 to)
    {
        WgoData best = null; float bestD = float.PositiveInfinity;
        foreach (WgoData w in world.GetWgoDataList(id))
            if (w != null && DistXZ(w.Position, to) < bestD) { bestD = DistXZ(w.Position, to); best = w; }
        return best;
    }

    // ---- signatures ---------------------------------------------------------

    // the state the graph's answers hang on: doors, passage blockers, bridges and script gates;
    // doorsChanged says whether the set of doors in the world differs from the one built for
    internal static int Signature(out bool doorsChanged)
    {
        doorsChanged = false;
        Stats.Signatures++;
        Graph g = graph;
        WorldData world = World();
        if (g == null || world == null) return 0;
        int h = 17;
        foreach (GraphNode n in g.Nodes)
        {
            if (n.Kind != NodeKind.Door) continue;
            WgoData w = n.Wgo; bool ok = w != null && world.GetWgoData(w.UniqueId) != null;
            // Per door: 1 if it is present, 2 if hidden, 4 if interactable.
            h = h * 31 + (ok ? 1 : 0) + (ok && w.IsHidden ? 2 : 0) + (ok && w.IsInteractable ? 4 : 0);
        }
        foreach (string id in g.PassageBlockers)
        {
            var dup = world.GetWgoDataList(id);
            int c = dup?.Count ?? 0;
            // Twice the count of copies, plus 1 where the first copy is interactable.
            h = h * 31 + c * 2 + (c > 0 && dup[0] != null && dup[0].IsInteractable ? 1 : 0);
        }
        foreach (GraphLink l in g.Links)
            if (l.Bridge != null) h = h * 31 + (world.GetWgoData(l.Bridge)?.MainWgoPartData?.variationId?.GetHashCode() ?? 0);
        h = h * 31 + WaypointGates.ScriptSignature();
        doorsChanged = DoorSet(world) != g.DoorSet;
        return h;
    }

    // the needs of the blockers still standing on passages, and what is had for the route's own
    internal static int NeedsSignature(Route route)
    {
        Stats.NeedsChecks++;
        Graph g = graph;
        WorldData world = World();
        if (g == null || world == null) return 0;
        int h = 17;
        foreach (string id in g.PassageBlockers)
        {
            if (WaypointGates.Remaining(world, id) <= 0) continue;
            NeedsResult needs = WaypointGates.Needs(id);
            h = h * 31 + (int)needs.Class;
            if (id == route.BlockerId)
                foreach (NeedLine line in needs.Lines) h = h * 31 + line.Have;
        }
        return h;
    }

    private static readonly HashSet<string> warned = new HashSet<string>(StringComparer.Ordinal);

    internal sealed class Graph
    {
        internal MainGame Game;
        internal int DoorSet;
        internal float BuildMs;
        internal readonly List<GraphRegion> Regions = new List<GraphRegion>();
        internal readonly List<GraphNode> Nodes = new List<GraphNode>();
        internal readonly List<GraphLink> Links = new List<GraphLink>();
        internal List<int>[] ByRegion = Array.Empty<List<int>>();
        internal readonly Dictionary<string, int> Doors = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly HashSet<string> PassageBlockers = new HashSet<string>(StringComparer.Ordinal);
        internal readonly List<string> Notes = new List<string>();
    }

    internal static class Stats
    {
        internal static int Computations;
        internal static int Builds;
        internal static int Signatures;
        internal static int NeedsChecks;
        internal static string LastCause = "-";

        internal static void Clear()
        {
            Computations = 0;
            Builds = 0;
            Signatures = 0;
            NeedsChecks = 0;
            LastCause = "-";
            // This also clears the counters WaypointGates keeps.
            WaypointGates.Stats.StockTakes = 0;
            WaypointGates.Stats.NeedChecks = 0;
        }
    }

    private sealed class Query
    {
        internal readonly Graph G;
        internal readonly WorldData World;
        /// <summary>
        /// Sized once from the node count, so a query belongs to the graph it was made for.
        /// </summary>
        internal readonly Pass?[] Cheap;
        internal readonly Pass?[] Full;
        internal readonly Dictionary<string, NeedsResult> Needs = new Dictionary<string, NeedsResult>(StringComparer.Ordinal);

        internal Query(Graph g, WorldData world)
        {
            G = g;
            World = world;
            Cheap = new Pass?[g.Nodes.Count];
            Full = new Pass?[g.Nodes.Count];
        }
    }
}
