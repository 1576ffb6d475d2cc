/*
 * Holds one blocker's data as plain mutable fields. The two lists are created with the object and
 * never replaced, so callers fill them in place.
 */
using System.Collections.Generic;
using MelviRix;

namespace Almanac.Hud
{
    internal sealed class BlockerInfo
    {
        internal BlockerKind Kind;
        internal string Id = "";
        internal CraftDef Craft;
        internal WGODef Def;
        internal ItemType Tool;
        internal string Talent;
        internal int Mastery;
        internal bool Work;
        internal readonly List<string> Doors = new List<string>();
        internal readonly List<NeedItemData> Items = new List<NeedItemData>();
    }
}
