using System;
using LazyBearTechnology;

namespace Almanac.UI
{
    /// <summary>
    /// The waypoint as the Chests section sees it; the HUD hands it in (Hud.Waypoint).
    /// </summary>
    internal interface IWaypoint
    {
        bool Available { get; }
        bool Active { get; }
        bool IsTarget(SGuid uid);
        bool SetWgo(SGuid uid, string label);
        void Clear(string why);
        string Note(SGuid uid);
        event Action Changed;
    }
}
