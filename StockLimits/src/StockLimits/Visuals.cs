/*
 * Queue cells and their tooltips show stock limits and which entries the limit gate is holding
 * back. The Visuals helpers read the stored limit settings for a workplace's key and ask the gate
 * about an entry's outputs. The widget patches run after each cell redraw or status update, so the
 * badge and pause icon are applied again after the game's own drawing. The tooltip prefix fills in
 * status data only when the game supplied none. It uses the pause or limit sprite, and the
 * status-bubble postfix then writes that data's text into the label.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StockLimits;

internal static class Visuals
{
    // A craft entry the gate holds back: started entries are never within it.
    internal static bool IsPausedEntry(WgoData workplace, CraftElementBase element,
        out PauseReason reason)
    {
        // Assigned first so the out value is set on every early return of false.
        reason = default;
        // Only unstarted entries of the params type the queue gate governs (IndoorPublic, a missing
        // one counting as IndoorPublic) can be paused; anything else reports no reason.
        if (workplace == null || element == null || element.IsStarted
            || (element.ParamsData?.craftParamsType ?? CraftParamsType.IndoorPublic) != CraftParamsType.IndoorPublic)
            return false;
        // A workplace with no stored limits returns before outputs are looked up or the gate is
        // asked.
        if (!LimitStore.HasAny(Workplaces.KeyOf(workplace))) return false;
        var outputs = Outputs.For(element.Def);
        // A definition with no known outputs counts as not paused.
        return outputs != null && Gate.IsPaused(workplace, outputs, out reason);
    }

    // Each output with a limit of its own, in recipe order.
    internal static List<(OutputInfo output, int limit)> Limited(
        WgoData workplace, CraftDefBase def)
    {
        var result = new List<(OutputInfo, int)>();
        var outputs = Outputs.For(def);
        // An empty list is what callers read as no limit, whether the workplace has no worker, no
        // outputs, or effects are off.
        if (workplace == null || outputs == null || Workplaces.WorkerOf(workplace) == null
            || !MelviRix.Safety.EffectsActive)
            return result;

        string key = Workplaces.KeyOf(workplace);
        foreach (var output in outputs.Items)
        {
            var setting = LimitStore.Get(key, output.ItemId);
            // Only settings switched on count; the stored value is passed on unchanged.
            if (setting.On) result.Add((output, setting.Limit));
        }
        return result;
    }

    // The limit shown on the entry: the lowest among the products' limits,
    // else the lowest of the other outputs'.
    internal static int ProductLimit(WgoData workplace, CraftDefBase def)
    {
        // -1 means no limit. With outputs A (product, 10), B (other, 3) and C (product, 7), A sets
        // 10, B is skipped because a product already holds the value, and C lowers it to 7. If B
        // came first, 3 would be taken and then replaced by A's 10.
        int limit = -1;
        bool fromProduct = false;
        foreach (var (output, value) in Limited(workplace, def))
        {
            // Taken when nothing is set yet, when the first product replaces a value from another
            // output, or when a lower value comes from the same kind.
            if (limit < 0 || (output.IsProduct && !fromProduct)
                || (output.IsProduct == fromProduct && value < limit))
            {
                limit = value;
                fromProduct = output.IsProduct;
            }
        }
        return limit;
    }

    // One line per limited output: its limit and the stock counted now.
    internal static string LimitLines(WgoData workplace, CraftDefBase def)
    {
        var lines = new List<string>();
        foreach (var (output, limit) in Limited(workplace, def))
        {
            // Without a world zone the stock counts as zero.
            int total = workplace.WorldZoneData == null
                ? 0 : StockCounter.Count(workplace.WorldZoneData, output.ItemId).Total;
            lines.Add(Strings.Format("limit_line", Outputs.ItemName(output), limit, total));
        }
        return string.Join("\n", lines);
    }

    // A small limit mark in the cell's top-left corner, made on first need
    // and hidden when there is no limit. Returns the mark, or null when hidden.
    internal static GameObject Badge(UIItemCell cell, int limit)
    {
        var existing = cell.transform.Find("StockLimits_Badge");
        // A negative limit hides any existing badge and never creates one.
        if (limit < 0)
        {
            existing?.gameObject.SetActive(false);
            return null;
        }

        TextMeshProUGUI text;
        if (existing == null)
        {
            var badge = new GameObject("StockLimits_Badge", typeof(RectTransform));
            badge.transform.SetParent(cell.transform, false);
            var rt = (RectTransform)badge.transform;
            // Pivot and anchors sit at the top-left, so the offset moves the badge 2 px right and
            // 2 px down from the corner.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(2f, -2f);
            rt.sizeDelta = new Vector2(38f, 9f);

            var iconObject = new GameObject("StockLimits_BadgeIcon", typeof(RectTransform));
            iconObject.transform.SetParent(badge.transform, false);
            var image = iconObject.AddComponent<Image>();
            image.sprite = UiKit.LimitSprite;
            image.raycastTarget = false;
            // The icon takes its sprite's pixel size, and the text is placed that width plus 1 px
            // to its right.
            image.SetNativeSize();
            var iconRect = (RectTransform)iconObject.transform;
            iconRect.pivot = iconRect.anchorMax = iconRect.anchorMin = new Vector2(0f, 1f);
            iconRect.anchoredPosition = Vector2.zero;

            // The text copies the look of the cell's own count label, read from its private
            // fields.
            var traverse = Traverse.Create(cell);
            var countLabel = traverse.Field("countLabel").GetValue<TextMeshProUGUI>();
            var style = traverse.Field("countLabelStyle").GetValue<TextStyleComponent>()?.CurrentTextStyle;

            text = UiKit.CreateLabel(badge.transform, "BadgeText", style, countLabel,
                TextAlignmentOptions.MidlineLeft);
            text.overflowMode = TextOverflowModes.Overflow;
            UiKit.Place(text.rectTransform, iconRect.sizeDelta.x + 1f, 0f, 28f, 9f);
            // The badge is moved last among the cell's children so it draws over them.
            badge.transform.SetAsLastSibling();
        }
        else
        {
            existing.gameObject.SetActive(true);
            existing.SetAsLastSibling();
            // The reuse path depends on the label made above being found under this child name.
            text = existing.Find("StockLimits_BadgeText").GetComponent<TextMeshProUGUI>();
        }

        // The text is refreshed on every call, so a changed limit shows even when the badge is
        // reused.
        text.text = UiKit.Compact(limit);
        // The badge object itself, as the text's parent.
        return text.transform.parent.gameObject;
    }
}

// Marks paused queue entries and shows each entry's limit.
[HarmonyPatch(typeof(UICraftQueueElementWidget))]
internal static class QueueWidgetPatches
{
    // Both redraw the cell, so both are followed.
    [HarmonyPatch("Redraw")]
    [HarmonyPostfix]
    private static void AfterRedraw(UICraftQueueElementWidget __instance)
    {
        // Calling this repeatedly is harmless because the badge is reused and only its text
        // changes.
        Apply(__instance);
    }

    [HarmonyPatch("UpdateStatusIcon")]
    [HarmonyPostfix]
    private static void AfterStatus(UICraftQueueElementWidget __instance)
    {
        Apply(__instance);
    }

    private static void Apply(UICraftQueueElementWidget widget)
    {
        try
        {
            var data = widget.Data;
            // A cell with no queue element or no output cell gets no marks.
            if (data?.CraftQueueElement == null || widget.OutputItem == null) return;

            // The pause sprite replaces the status icon only for paused entries; other entries
            // keep whatever icon the game set.
            if (Visuals.IsPausedEntry(data.WgoData, data.CraftQueueElement, out _))
                widget.OutputItem.UpdateStatusIcon(UiKit.PauseSprite);
            Visuals.Badge(widget.OutputItem,
                Visuals.ProductLimit(data.WgoData, data.CraftQueueElement.Def));
        }
        catch (Exception ex) { MelviRix.Safety.Fail("Queue hints", ex); }
    }
}

// Hovering a queue slot names whatever is holding it back, or the limits
// set on it.
[HarmonyPatch(typeof(UITooltip), "ShowCraftInfo")]
internal static class QueueTooltipPatch
{
    private static void Prefix(UIItemCell uiItemCell, ref UICraftStatusInfoWidgetData statusInfoWidgetData)
    {
        // Status data the game already supplied is left alone.
        if (statusInfoWidgetData != null || uiItemCell == null) return;
        try
        {
            var data = uiItemCell.GetComponentInParent<UICraftQueueElementWidget>()?.Data;
            if (data == null) return;

            // The first matching case wins: paused, then waiting behind another unstarted entry,
            // then plain limit lines with the change hint.
            if (Visuals.IsPausedEntry(data.WgoData, data.CraftQueueElement, out var reason))
                statusInfoWidgetData = new UICraftStatusInfoWidgetData(UiKit.Tip(reason.TooltipText()),
                    TextAlignmentOptions.Left, null, UiKit.PauseSprite);
            else if (data.WgoData != null && data.CraftQueueElement is { IsStarted: false }
                && QueueGatePatch.IsDeferred(data.WgoData, data.CraftQueueElement, out reason))
                statusInfoWidgetData = new UICraftStatusInfoWidgetData(
                    UiKit.Tip(Strings.Get("waits_first") + "\n\n" + reason.TooltipText()),
                    TextAlignmentOptions.Left, null, UiKit.LimitSprite);
            else if (data.WgoData != null && Visuals.ProductLimit(data.WgoData, data.CraftQueueElement?.Def) >= 0)
                statusInfoWidgetData = new UICraftStatusInfoWidgetData(
                    UiKit.Tip(Visuals.LimitLines(data.WgoData, data.CraftQueueElement?.Def)
                        + "\n\n" + Strings.Get("change_hint")),
                    TextAlignmentOptions.Left, null, UiKit.LimitSprite);
        }
        catch (Exception ex) { MelviRix.Safety.Fail("Queue hints", ex); }
    }
}

// The game's status bubble shows our own text as given when it carries one
// of our icons.
[HarmonyPatch(typeof(UICraftStatusInfoWidget), "Redraw")]
internal static class StatusInfoLinePatch
{
    private static void Postfix(UICraftStatusInfoWidget __instance)
    {
        try
        {
            var traverse = Traverse.Create(__instance);
            var data = traverse.Field("data").GetValue<UICraftStatusInfoWidgetData>();
            if (data == null) return;

            // The sprite is the only sign that this data came from the tooltip patch.
            if (data.StatusIcon == UiKit.PauseSprite || data.StatusIcon == UiKit.LimitSprite)
            {
                var label = traverse.Field("label").GetValue<TextMeshProUGUI>();
                // The game's own redraw of the label is overwritten with the text exactly as it
                // was built.
                if (label != null) label.text = data.Text;
            }
        }
        catch (Exception ex) { MelviRix.Safety.Fail("Queue hints", ex); }
    }
}

internal sealed class HintBubbleState : MonoBehaviour
{
    internal float NextCheck;
    internal bool Shown;
}
