namespace Almanac.Hud;

/// <summary>
/// What one hop of a route crosses: an open door, an open stand-in for a door, a border between
/// two regions, or something that has to be cleared first.
/// </summary>
internal enum HopKind
{
    Door,
    Trap,
    Border,
    Blocker
}
