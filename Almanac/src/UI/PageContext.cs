using System;
using BepInEx.Configuration;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.UI
{
    /// <summary>Everything a section needs from the page shell, without naming it.</summary>
    internal sealed class PageContext
    {
        /// <summary>
        /// Handed to each section, so sections reach the shell only through these four members.
        /// </summary>
        internal PageContext(RectTransform area, GamepadNavigationController nav, Action reinit, Widgets widgets)
        {
            Area = area;
            Nav = nav;
            Reinit = reinit;
            W = widgets;
        }
        internal RectTransform Area { get; }
        internal GamepadNavigationController Nav { get; }
        internal Action Reinit { get; }
        internal Widgets W { get; }
    }

    /// <summary>One page section: its view, the config switch that turns it on, and the area it is built in.</summary>
    internal sealed class SectionInfo
    {
        /// <summary>
        /// A section with no config switch is always on.
        /// </summary>
        internal bool On => Switch == null || Switch.Value;
        internal string Id = "";
        internal int Order;
        internal ISection View;
        internal ConfigEntry<bool> Switch;
        internal RectTransform Area;
        /// <summary>
        /// This marks whether the view has been built in its area yet.
        /// </summary>
        internal bool Built;
    }
}
