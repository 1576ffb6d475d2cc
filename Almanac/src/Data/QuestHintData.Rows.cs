namespace Almanac.Data
{
    internal static partial class QuestHintData
    {
        // The curated dataset is not part of this build: no stamp, row, helper quest, known bug
        // or parking point, so the quest hints come from the game's data alone.
        internal static readonly string[][] Stamps = new string[0][];
        internal static readonly HintRow[] Rows = new HintRow[0];
        internal static readonly string[][] Attach = new string[0][];
        internal static readonly string[][] Blockers = new string[0][];
        internal static readonly string[] ParkingPoints = new string[0];
    }
}
