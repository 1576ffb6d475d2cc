namespace Almanac.Data;

/// <summary>Where a quest hint line comes from. Patch lines are shown whatever the hint limit.</summary>
internal enum HintKind
{
    Curated,
    Talk,
    Patch,
    Trigger
}
