namespace Almanac.Data;

/// <summary>
/// The slot a decoration fills. The decoration list sorts by this order: tops, fences, then the
/// yard's and the church's buildings.
/// </summary>
internal enum DecorKind
{
    Top,
    Fence,
    Yard,
    Church
}
