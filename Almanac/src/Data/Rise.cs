using System.Collections.Generic;

namespace Almanac.Data
{
    // One quest a shop's next promotion asks for, and how it stands
    internal sealed class QuestRise
    {
        /// <summary>
        /// QuestId, View and Status start empty rather than null; Title and TitleQuestId may stay
        /// null.
        /// </summary>
        internal string QuestId = "";
        internal string View = "";
        internal string Title;
        internal int Rule;
        internal string TitleQuestId;
        internal bool Done;
        internal bool InProgress;
        internal string Status = "";
    }

    // One line of a promotion's cost: what it is, how many you have and how many it takes
    internal sealed class CostLine
    {
        internal string Label = "";
        internal string IconItem;
        internal int Have;
        internal int Need;
    }

    // Everything the notes say about one shop's next promotion
    internal sealed class RiseInfo
    {
        internal bool Top;
        internal string NextShop;
        internal bool MoreStory;
        internal readonly List<string> Chain = new List<string>();
        internal readonly List<CostLine> Cost = new List<CostLine>();
        internal readonly List<QuestRise> Quests = new List<QuestRise>();

        internal bool IsShop
        {
            // Any entry in the chain makes this a shop promotion.
            get { return Chain.Count > 0; }
        }

        internal bool Any
        {
            // Cost lines alone never make Any true; Top alone always does.
            get { return Top || IsShop || Quests.Count > 0; }
        }
    }
}
