namespace Almanac.Hud;

/// <summary>
/// How a route stands: not worked out (no graph), open, open once something is cleared now,
/// or not reachable (Route.Why says why).
/// </summary>
internal enum RoutePhase
{
    Unknown,
    Open,
    Clear,
    None
}
