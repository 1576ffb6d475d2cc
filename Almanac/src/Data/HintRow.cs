/*
 * Read-only hint record: the constructor stores each argument in a get-only property, so none can
 * be reassigned later.
 */
namespace Almanac.Data;

internal sealed class HintRow
{
    /// <summary>
    /// Arguments map by position to the properties below, and none is checked for null.
    /// </summary>
    internal HintRow(string id, string quest, string text, string[] pars,
                     string findKind, string findId, string[] cond, bool onDone)
    {
        Id = id;
        Quest = quest;
        Text = text;
        Pars = pars;
        FindKind = findKind;
        FindId = findId;
        Cond = cond;
        OnDone = onDone;
    }

    internal string Id { get; }
    internal string Quest { get; }
    internal string Text { get; }
    internal string[] Pars { get; }
    internal string FindKind { get; }
    internal string FindId { get; }
    internal string[] Cond { get; }
    internal bool OnDone { get; }
}
