namespace Almanac.Data
{
    internal static partial class QuestHintData
    {
        // Game version this dataset was captured against.
        internal const string GameVersion = "1.009.1";
    }
}
