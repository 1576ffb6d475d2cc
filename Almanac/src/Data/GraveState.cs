namespace Almanac.Data;

/// <summary>A grave's state, by its object id (Graveyard.StateOf).</summary>
internal enum GraveState
{
    Grave,      // grave_ground: filled in, with its decorations and body
    Unburied,   // grave_body
    Site,       // grave_empty_place
    Empty,      // grave_empty
    Exhumed,    // grave_exhume
    Other
}
