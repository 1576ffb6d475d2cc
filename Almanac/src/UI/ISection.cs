using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.UI
{
    /// <summary>
    /// One section of the Almanac page, as AlmanacPage and the section strip call it.
    /// </summary>
    internal interface ISection
    {
        string Title();
        void Build(PageContext context, RectTransform area);
        void Show();
        void Hide();
        void Teardown();
        bool Key(GameKey key);
        bool Back();
        List<LazyGameKeyTip> Tips();
        void Tick();
    }
}
