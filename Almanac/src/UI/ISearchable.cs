using System.Collections.Generic;

namespace Almanac.UI
{
    /// <summary>
    /// A section the page's search asks for hits and opens a hit in.
    /// </summary>
    internal interface ISearchable
    {
        List<SearchHit> Find(string query, int max);
        void Reveal(SearchHit hit);
    }
}
