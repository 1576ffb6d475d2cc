namespace Almanac.Hud;

/// <summary>
/// Why a route is not reachable: a hero lacks the means for now, or only the story opens a way.
/// Read only while the route's phase is None.
/// </summary>
internal enum Unreachable
{
    Means,
    Story
}
