namespace AltaNix;

// Which days the clock hold applies to.
internal static class HoldDays
{
    // Every day: the clock is held at 23:30 each night until the player sleeps.
    internal static bool HoldToday() => true;
}
