/*
 * Passes only the vertical wheel delta over this object to QuestOverlay.Scroll, inside
 * Safety.Guard.
 */
using MelviRix;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Almanac.Hud
{
    internal sealed class OverlayScroll : MonoBehaviour, IScrollHandler
    {
        public void OnScroll(PointerEventData eventData)
        {
            Safety.Guard("Almanac quest overview", delegate
            {
                QuestOverlay.Scroll(eventData.scrollDelta.y);
            });
        }
    }
}
