using MelviRix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Almanac.Hud;

/// <summary>
/// The pin's remove affordance in the pin-list panel: a left click unpins the row's pin,
/// and hovering tints the cross.
/// </summary>
internal sealed class PinCross : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
    internal Image Image;
    private string key = "";
    private string parent;

    internal void Set(string pinKey, string pinParent) { key = pinKey; parent = pinParent; }

    public void OnPointerClick(PointerEventData eventData) {
        // Only the left button unpins. The key starts empty, so a cross that was never given a pin
        // through Set ignores clicks.
        if (eventData.button != PointerEventData.InputButton.Left || key.Length == 0) return;
        Safety.Guard("Almanac pin list", () => PinList.UnpinFromList(key, parent));
    }
    public void OnPointerEnter(PointerEventData eventData) => Tint(true);
    public void OnPointerExit(PointerEventData eventData) => Tint(false);
    private void OnDisable() => Tint(false);     // resets the hover tint

    private void Tint(bool hover) {
        // Image may be unassigned, and then hovering changes nothing.
        if (Image != null) Image.color = PinList.CrossColor(hover);
    }
}

/// <summary>
/// The pin-list panel's wheel scroll: passes the wheel's vertical delta to the list.
/// </summary>
internal sealed class PinScroll : MonoBehaviour, IScrollHandler {
    /// <summary>
    /// Wrapped in Guard like the click, so an error while scrolling is caught instead of stopping
    /// the game.
    /// </summary>
    public void OnScroll(PointerEventData eventData) =>
        Safety.Guard("Almanac pin list", () => PinList.Scroll(eventData.scrollDelta.y));
}
