namespace Almanac.Data;

/// <summary>
/// The kind of a source line. The source index counts by (int)Kind, so the values run from 0
/// without gaps.
/// </summary>
internal enum SourceKind
{
    Craft,
    Farm,
    Trader,
    Fishing,
    Gather,
    Autopsy,
    Pocket,
    Burial,
    Alchemy,
    Battle,
    Prayer,
    Container,
    Fuel,
    Study,
    Order
}
