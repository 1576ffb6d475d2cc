global using StepState = Almanac.Data.QuestState;

namespace Almanac.Data;

/// <summary>
/// The Almanac's own state of a quest or step. A person's quests sort in this order, so active
/// ones come first. StepState is the same state under the name the quest list on screen uses.
/// </summary>
internal enum QuestState
{
    Active,
    Waiting,
    Done
}
