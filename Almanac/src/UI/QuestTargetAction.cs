/*
 * Holds a fixed label and three callbacks set once at construction; their strings and boolean
 * result are computed only when a caller invokes them.
 */
using System;

namespace Almanac.UI
{
    internal sealed class QuestTargetAction
    {
        internal QuestTargetAction(string label, Func<string> tip, Func<string> note, Func<bool> press)
        {
            Label = label;
            Tip = tip;
            Note = note;
            Press = press;
        }

        internal string Label { get; }
        internal Func<string> Tip { get; }
        internal Func<string> Note { get; }
        internal Func<bool> Press { get; }
    }
}
