/*
 * Pairs an id with its rectangles; the params array is stored as given.
 */
using UnityEngine;

namespace Almanac.Hud
{
    internal sealed class OutdoorRegionDef
    {
        internal OutdoorRegionDef(string id, params Rect[] boxes) { Id = id; Boxes = boxes; }
        internal string Id { get; }
        internal Rect[] Boxes { get; }
    }
}
