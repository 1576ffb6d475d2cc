using System;

namespace MelviRix;

/// <summary>
/// When a kit key is ignored. Each flag adds one blocking condition in Keys.IsBlocked, and flags
/// combine with |. A key with no flags is never blocked.
/// </summary>
[Flags]
internal enum KeyGate
{
    None = 0,
    /// <summary>While game input is off or a text field has the focus.</summary>
    Typing = 1,
    /// <summary>Outside a running game.</summary>
    MainMenu = 2,
    /// <summary>While a modal game window is open.</summary>
    ModalWindow = 4,
    /// <summary>While the environment or the game is paused.</summary>
    Paused = 8,
    /// <summary>
    /// The default of a key that acts in the world: blocked by every condition above.
    /// </summary>
    World = Typing | MainMenu | ModalWindow | Paused,
}
