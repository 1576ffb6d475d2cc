using System;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MelviRix;

// A one-line hint in the lower right corner of the HUD, such as "[G] Walk to waypoint". A click
// on it runs the owner's action. It is made the first time it is shown and made again when the
// HUD it hung under is gone.
internal sealed class CornerHint
{
    private const string Style = "small_font-regular_text_1";
    private const float Height = 30f;
    private const float Pad = 8f;
    private const float Margin = 12f;

    private readonly string id;
    private readonly float width;
    private readonly Action onClick;
    private GameObject root;
    private TMP_Text label;

    /// <summary>
    /// The id names the hint's object; width is the least width of the plate, which grows with a
    /// longer text.
    /// </summary>
    internal CornerHint(string id, int width, Action onClick)
    {
        this.id = id;
        this.width = width;
        this.onClick = onClick;
    }

    internal bool Shown => root != null && root.activeSelf;

    /// <summary>Shows the text; nothing happens while there is no HUD to hang it under.</summary>
    internal void Show(string richText)
    {
        if (root == null && !Create()) return;
        if (label.text != richText)
        {
            label.text = richText;
            float w = Mathf.Max(width, label.GetPreferredValues(richText).x + 2f * Pad);
            ((RectTransform)root.transform).sizeDelta = new Vector2(w, Height);
        }
        if (!root.activeSelf) root.SetActive(true);
    }

    internal void Hide()
    {
        if (root != null && root.activeSelf) root.SetActive(false);
    }

    /// <summary>Destroys the hint; a later Show makes it again.</summary>
    internal void Remove()
    {
        if (root != null) Object.Destroy(root);
        root = null;
        label = null;
    }

    private bool Create()
    {
        HUD hud = Object.FindFirstObjectByType<HUD>(FindObjectsInactive.Include);
        if (hud == null) return false;
        root = new GameObject("MelviRix_CornerHint_" + id, typeof(RectTransform));
        root.transform.SetParent(hud.transform, false);
        RectTransform rt = (RectTransform)root.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
        rt.anchoredPosition = new Vector2(-Margin, Margin);
        rt.sizeDelta = new Vector2(width, Height);
        Image plate = root.AddComponent<Image>();
        plate.color = new Color(0f, 0f, 0f, 0.45f);
        plate.raycastTarget = true;
        root.AddComponent<CornerHintClick>().Click = () => Safety.Guard("Corner hint " + id, onClick);
        label = HubWindowBuilder.Label(root.transform, "Text", Style, alignment: TextAlignmentOptions.MidlineRight);
        RectTransform lt = label.rectTransform;
        lt.anchorMin = Vector2.zero;
        lt.anchorMax = Vector2.one;
        lt.offsetMin = new Vector2(Pad, 0f);
        lt.offsetMax = new Vector2(-Pad, 0f);
        label.text = "";
        root.SetActive(false);
        return true;
    }
}

// The left click on a corner hint.
internal sealed class CornerHintClick : MonoBehaviour, IPointerClickHandler
{
    internal Action Click;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) Click?.Invoke();
    }
}
