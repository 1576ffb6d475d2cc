namespace Almanac.Hud;

/// <summary>
/// What crossing a passage takes, in rising order: the route search compares them by order,
/// and Open is 0.
/// </summary>
internal enum Pass
{
    Open = 0,
    ClearNow,
    ClearLater,
    Quest
}
