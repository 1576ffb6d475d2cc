/*
 * Clickable row area for the quest overlay. A left click runs the Click callback through
 * Safety.Guard, and hover switches Back between QuestOverlay's normal and hover row colours.
 */
using MelviRix;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Almanac.Hud
{
    internal sealed class OverlayHit : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        internal Image Back;
        /// <summary>
        /// Assigned directly from outside; while it is null, clicks are ignored.
        /// </summary>
        internal Action Click;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Click != null)
            {
                Safety.Guard("Almanac quest overview", Click);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Tint(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Tint(false);
        }

        /// <summary>
        /// Clears the hover tint so that a row hidden under the pointer does not show as
        /// highlighted when it is enabled again.
        /// </summary>
        private void OnDisable()
        {
            Tint(false);
        }

        private void Tint(bool hover)
        {
            if (Back != null)
            {
                Back.color = QuestOverlay.RowColor(hover);
            }
        }
    }
}
