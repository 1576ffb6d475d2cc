using System.Collections.Generic;
using Almanac.Data;

namespace Almanac.UI
{
    /// <summary>
    /// The view a Card is drawn in: its stock, mixes, search text and history.
    /// </summary>
    internal interface ICardHost
    {
        StockSnapshot Stock { get; }
        Dictionary<string, List<MixRow>> MixesFor(bool undiscovered);
        string Query { get; }
        bool HasHistory { get; }
        string PreviousTarget { get; }
        void Navigate(string target, bool keepHistory, bool asItem);
        bool StepBack();
        void PinsChanged();
    }
}
