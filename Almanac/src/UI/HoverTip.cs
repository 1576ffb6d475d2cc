using System;
using UnityEngine;
using UnityEngine.EventSystems;
using LazyBearTechnology;
using MelviRix;

namespace Almanac.UI;

/// <summary>The game's own framed tooltip on a graphic (HUD scale, the clamp and the
/// border frame come for free).</summary>
internal sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Func<string> Text;
    internal string Header;

    /// <summary>
    /// Raycasts are forced on, so pointer events reach the graphic.
    /// </summary>
    internal static HoverTip Attach(UnityEngine.UI.Graphic g, Func<string> text, string header = null)
    {
        g.raycastTarget = true;
        CanvasGroup cg = g.GetComponent<CanvasGroup>();
        if (cg != null) cg.blocksRaycasts = true;
        return AttachTo(g.gameObject, text, header);
    }

    /// <summary>Attaches AND registers the tip with the pad layer: a hover-only control
    /// shows its tip when the pad FOCUSES it too — anchored at itself.</summary>
    internal static HoverTip AttachPad(UnityEngine.UI.Graphic g, Func<string> text, string header = null)
    {
        HoverTip tip = Attach(g, text, header);
        // With pad stops off, the tip shows on hover only.
        if (!Widgets.PadStops) return tip;
        OnFocus(Widgets.Focusable(g.rectTransform, null, () => { }, null, null), g.rectTransform, text, header);
        return tip;
    }


    internal static HoverTip AttachTo(GameObject go, Func<string> text, string header = null)
    {
        // Attaching again reuses the component and replaces its text and header.
        HoverTip tip = go.GetComponent<HoverTip>() ?? go.AddComponent<HoverTip>();
        tip.Text = text; tip.Header = header;
        return tip;
    }

    /// <summary>One focus listener wired to one target for a pad stop's whole life.</summary>
    internal static void OnFocus(GamepadNavigationItem item, RectTransform target,
        Func<string> text, string header = null)
    {
        if (item == null) return;
        // The text is read each time focus arrives.
        item.OnFocus.AddListener(() => Safety.Guard("Almanac", () => Show(target, text(), header)));
        item.OnUnfocus.AddListener(() => Safety.Guard("Almanac", () => HideAt(target)));
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Safety.Guard("Almanac", () => { if (Text != null) Show((RectTransform)transform, Text(), Header); });
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Safety.Guard("Almanac", () => HideAt((RectTransform)transform));
    }

    /// <summary>
    /// A disabled control takes its tip with it rather than leaving it up.
    /// </summary>
    private void OnDisable()
    { Safety.Guard("Almanac", () => HideAt((RectTransform)transform)); }

    private static void Show(RectTransform target, string text, string header)
    {
        // An empty text shows nothing.
        if (string.IsNullOrEmpty(text)) return;
        UITooltip.ShowSimpleInfo(target, text, Vector2.zero, header);
    }

    /// <summary>
    /// Hides only a tip shown at this target, so leaving one control never closes another's tip.
    /// </summary>
    private static void HideAt(RectTransform target)
    { if (target == null) return; if (UITooltip.IsTooltipShowingAtTarget(target)) UITooltip.Hide(); }
}
