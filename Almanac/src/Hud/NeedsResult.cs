/*
 * Plain data holders: each NeedLine carries have and need counts and flags, with Known starting
 * true and the other flags false. A NeedsResult gathers lines in a list created once, and Why
 * starts empty.
 */
using System.Collections.Generic;
using MelviRix;
using UnityEngine;

namespace Almanac.Hud
{
    internal sealed class NeedLine
    {
        internal NeedKind Kind;
        internal string Name = "";
        internal int Have, Need;
        internal bool Gettable, Known = true, QuestOnly;
    }

    internal sealed class NeedsResult
    {
        internal Pass Class;
        internal readonly List<NeedLine> Lines = new List<NeedLine>();
        internal string Why = "";
    }
}
