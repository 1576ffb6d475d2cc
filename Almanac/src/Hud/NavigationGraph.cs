/*
 * Plain data holders for a navigation graph: regions described by rectangles and a height band,
 * nodes placed in regions, links joining two entries, and routes made of hops. The types refer to
 * one another through int fields rather than object references, and those fields default to -1
 * when unset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Almanac.Hud;

internal sealed class GraphRegion
{
    internal int Index;
    internal IndoorAreaData Area;
    internal string Key = "";
    internal readonly List<Rect> Boxes = new();
    /// <summary>
    /// YMin and YMax start at negative and positive infinity, so a region with no bounds set covers
    /// every height.
    /// </summary>
    internal float YMin = float.NegativeInfinity;
    internal float YMax = float.PositiveInfinity;
    /// <summary>
    /// The default of -1 means no parent has been set.
    /// </summary>
    internal int Parent = -1;
}

internal sealed class GraphNode
{
    internal int Index;
    internal NodeKind Kind;
    internal int Region;
    internal Vector3 Pos;
    internal string Id = "";
    internal WgoData Wgo;
    internal string BlockerId;
    /// <summary>
    /// This stays -1 until a link is assigned to the node.
    /// </summary>
    internal int Link = -1;
    internal readonly List<int> Cross = new();
}

internal sealed class GraphLink
{
    internal int A;
    internal int B;
    internal Vector3 Point;
    internal Rect Shared;
    internal bool Fixed;
    internal string Bridge;
    /// <summary>
    /// New links carry the "auto" source unless it is overwritten.
    /// </summary>
    internal string Source = "auto";
    internal readonly List<string> Blockers = new();
    internal string Key = "";
}

internal sealed class Hop
{
    internal HopKind Kind;
    internal SGuid Uid;
    internal Vector3 Pos;
    internal int Region;
    internal int ToRegion;
    internal Pass Pass;
    internal string Id = "";
    internal string Mode = "";
    internal string NeedsId;
}

internal sealed class Route
{
    internal RoutePhase Phase;
    internal Unreachable Why;
    internal int StartRegion;
    internal int TargetRegion;
    internal readonly List<Hop> Hops = new();
    internal readonly List<Hop> All = new();
    internal string Note = "";
    internal NeedsResult Needs;
    internal string BlockerId;
    internal bool BlockerSeen;
    internal float Cost;
    internal int Searched;
    internal bool OpenNone;

    /// <summary>
    /// This returns null rather than throwing when Hops is empty, so callers must check the result.
    /// </summary>
    internal Hop Current => Hops.Count > 0 ? Hops[0] : null;
}
