namespace Almanac.Data {
    using MelviRix;

    /// <summary>Which limit this zombie counts under, how much of it remains, and where the next gain comes from.</summary>
    internal sealed class LimitInfo {
        internal bool Gate;

        /// <summary>Zombies in the region.</summary>
        internal int? Count;

        /// <summary>The total limit.</summary>
        internal float? Limit;

        /// <summary>Additional zombie limit granted by the gates.</summary>
        internal int Additional;

        /// <summary>Objects in the region.</summary>
        internal float? Objects;

        /// <summary>How many things contributed to Objects.</summary>
        internal int ObjectCount;

        /// <summary>Whether a campaign is active; <see cref="CampaignCraft"/> names its craft.</summary>
        internal bool Campaign;

        internal string CampaignCraft;

        internal int WeeksLeft;

        /// <summary>What is added on top of the base limit. Already included in <see cref="Limit"/>.</summary>
        internal int Bonus;

        internal bool Debuff;

        /// <summary>The limit without <see cref="Bonus"/>.</summary>
        internal float? WithoutCampaign => Limit.HasValue ? Limit.Value - Bonus : (float?)null;

        /// <summary>The region count that <see cref="Count"/> is compared with.</summary>
        internal int Census;

        /// <summary>
        /// Over is false when either figure is unknown. It is strict, so Count 20 against Limit
        /// 20.0 is not over.
        /// </summary>
        internal bool Over => Count.HasValue && Limit.HasValue && Count.Value > Limit.Value;
        /// <summary>
        /// CensusDiffers is false when Count is unknown. Census defaults to 0, so an unset census
        /// with any nonzero count reads as differing.
        /// </summary>
        internal bool CensusDiffers => Count.HasValue && Count.Value != Census;
    }
}
