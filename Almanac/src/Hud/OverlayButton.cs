/*
 * Caption-and-callback button for the quest overlay. Set writes the caption into Label and stores
 * the action; a left click runs it through Safety.Guard, and hover switches Edge between
 * QuestOverlay's normal and hover edge colours.
 */
using MelviRix;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Almanac.Hud
{
    internal sealed class OverlayButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        internal Image Edge;
        internal TMP_Text Label;
        private Action click;

        /// <summary>
        /// Calling Set again replaces the callback. A null action makes clicks do nothing, and a
        /// missing Label only skips the caption.
        /// </summary>
        internal void Set(string text, Action action)
        {
            if (Label != null)
            {
                Label.text = text;
            }

            click = action;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && click != null)
            {
                Safety.Guard("Almanac quest overview", click);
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
        /// Resets the edge colour so that a button hidden while hovered does not come back tinted.
        /// </summary>
        private void OnDisable()
        {
            Tint(false);
        }

        private void Tint(bool hover)
        {
            if (Edge != null)
            {
                Edge.color = QuestOverlay.EdgeColor(hover);
            }
        }
    }
}
