namespace Almanac.Data
{
    /// <summary>
    /// Unknown is first, so a default ZState is Unknown.
    /// </summary>
    internal enum ZState
    {
        Unknown,    // not read - never rendered as a claim
        Healthy,
        OnTask,
        Inactive,
        Idle,
        Body,
        Areas,
        Equipment,
        TargetBroken
    }

    internal sealed class ZStatus
    {
        // The sentinel before a read - not a state of the game.
        internal static readonly ZStatus Unknown = new ZStatus(ZState.Unknown, "?", null, "not read");

        /// <summary>
        /// All four values are fixed at construction, so a changed status is a new instance.
        /// </summary>
        internal ZStatus(ZState state, string text, string icon, string reason)
        {
            State = state; Text = text; Icon = icon; Reason = reason;
        }
        internal ZState State { get; }
        internal string Text { get; }
        internal string Icon { get; }
        internal string Reason { get; }
        internal bool Attention { get { return ZombieStatus.IsAttention(State); } }
    }
}
