/*
 * Plain holders for the week view: a WeekDay carries its number, id, name, icon, flags and ordered
 * lines, and a WeekLine holds text, an icon, an optional window status and a log-only source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Almanac.Data
{
    internal sealed class WeekLine
    {
        internal string Text = "";
        internal Sprite Icon;
        internal string Status;
        internal string Source = "";
    }

    internal sealed class WeekDay
    {
        internal int Number;
        internal string DayId = "";
        internal string Name = "";
        internal Sprite Icon;
        internal bool Today, Tomorrow, Revealed;
        internal readonly List<WeekLine> Lines = new List<WeekLine>();
    }
}
