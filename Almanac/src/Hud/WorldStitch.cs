/*
 * Three plain data records. Strings default to empty and SplitDef's arrays to empty arrays, so
 * fresh instances hold no nulls there, while LinkOverride's Point and Blockers start unset.
 */
using System;
using UnityEngine;

namespace Almanac.Hud
{
    internal sealed class LinkOverride
    {
        internal string A = "", B = "";
        internal Vector2? Point { get; set; }
        internal string[] Blockers { get; set; }
        internal bool Remove { get; set; }
        internal bool Add { get; set; }
    }

    internal sealed class SplitDef
    {
        internal string Id = "", Area = "";
        internal Rect[] Boxes = Array.Empty<Rect>();
        internal Vector2? Point { get; set; }
        internal string[] Blockers = Array.Empty<string>();
    }

    internal sealed class BridgeDef
    {
        internal string A = "", B = "", Wgo = "", Repaired = "";
    }
}
