namespace Almanac.Data;

/// <summary>
/// The Almanac's own state of a quest or step. A person's quests sort in this order, so active
/// ones come first.
/// </summary>
internal enum QuestState
{
    Active,
    Waiting,
    Done
}
