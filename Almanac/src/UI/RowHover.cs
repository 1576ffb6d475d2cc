using MelviRix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Almanac.UI
{
    // ui: a list row's hover highlight
    // while the pointer is over a row, its back is tinted with the hover shade; a back
    // that is already at least as opaque as the shade is left alone
    internal sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private Image tint;
        private Color rest = Color.clear;
        private bool shaded;

        internal static RowHover Attach(Image back)
        {
            // An existing RowHover is reused, so attaching twice does not add a second handler.
            RowHover hover = back.GetComponent<RowHover>() ?? back.gameObject.AddComponent<RowHover>();
            hover.tint = back;
            return hover;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Safety.Guard("Almanac", () =>
            {
                // The row's own colour is saved before shading, so exit can put it back.
                if (tint != null && tint.color.a < Widgets.HoverShade.a)
                {
                    rest = tint.color;
                    tint.color = Widgets.HoverShade;
                    shaded = true;
                }
            });
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Safety.Guard("Almanac", Unshade);
        }

        /// <summary>
        /// A row disabled while it is shaded gets its colour back here as well.
        /// </summary>
        private void OnDisable()
        {
            Safety.Guard("Almanac", Unshade);
        }

        private void Unshade()
        {
            // The colour is restored only if the back still shows the shade. A colour set on it
            // since then is kept.
            if (shaded && tint != null && tint.color == Widgets.HoverShade)
                tint.color = rest;
            shaded = false;
        }
    }
}
