/*
 * Mutable hint entry; its strings start empty, while Icon, Target and OpenItem may stay null.
 */
using UnityEngine;

namespace Almanac.Data;

internal sealed class HintLine
{
    internal HintKind Kind;
    internal string Text = "";
    internal Sprite? Icon;
    internal string TargetLabel = "";
    internal WgoData? Target;
    internal string Source = "";
    internal string? OpenItem;
}
