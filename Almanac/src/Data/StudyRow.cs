namespace Almanac.Data
{
    // ----- The Study Table cards: what the book would offer, set against what is on hand -----
    #region Study-table cards
    /// <summary>One card at the Study Table: the survey that studies the item, whether it is done, and the science
    /// and faith it costs.</summary>
    internal sealed class StudyRow
    {
        /// <summary>
        /// The item the card was made for. StudyRows keeps one card per survey, so other items that
        /// share that survey get no card of their own.
        /// </summary>
        internal string ItemId = "";
        internal SurveyDef Survey;
        internal bool Done;
        internal int Science;
        internal int Faith;
    }
    #endregion
}
