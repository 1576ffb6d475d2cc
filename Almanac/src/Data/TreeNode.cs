using System.Collections.Generic;

namespace Almanac.Data
{
    // One line of the /recipe tree
    internal sealed class TreeNode
    {
        internal string ItemId = ""; // the line's own id: the member shown, for a group line
        internal NeedItemData Need; // the requirement slot when this line answers one (null at the root, null for fuel)
        internal int Needed; // how many the output consumes in total
        internal int Have; // in inventory now
        internal int Missing; // Needed - Have, never negative
        internal bool IsGroup; // a fungible item of the group: the preferred member is shown, others welcome
        internal bool IsFuel; // a fuel slot
        internal Entry Recipe; // the recipe making this one, picked by need: null for containers and gatherables
        internal int Crafts; // times the recipe is repeated
        internal int Yield; // what one craft produces
        internal bool NotLearned; // the recipe is not something you have been taught yet
        internal readonly List<Entry> Alternatives = new List<Entry>(); // every recipe that makes this item
        internal readonly List<TreeNode> Children = new List<TreeNode>();
        internal int Depth;
    }
}
