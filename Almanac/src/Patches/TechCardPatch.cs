using System;
using System.Collections.Generic;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Almanac.Patches
{
    /// <summary>
    /// A card in the tech tree window that has an entry in the almanac opens that entry when clicked,
    /// instead of the game's own window.
    /// <para>
    /// While a <see cref="UITechTreeElementWindow" /> is opening, each card it redraws has its button
    /// repointed to <see cref="Click" />, as long as the card's type is supported and
    /// <see cref="MelviRix.Safety.IsOn(string)" /> is on for <see cref="Feature" />. When a click finds no
    /// almanac entry, the card's own <c>OnClicked</c> handler runs instead.
    /// </para>
    /// </summary>
    [HarmonyPatch]
    internal static class TechCardPatch
    {
        internal const string Feature = "Almanac tech card icons";

        /// <summary>The window whose <c>Open</c> is running. Its cards are redrawn right there.</summary>
        private static UITechTreeElementWindow opening;

        private static AccessTools.FieldRef<LinkedEntityWidget, GameObject> selectionFrame;
        private static bool selectionFrameLookedUp;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UITechTreeElementWindow), nameof(UITechTreeElementWindow.Open),
            new[] { typeof(UITechTreeElementWindowData) })]
        private static void OpenStart(UITechTreeElementWindow __instance)
        {
            opening = __instance;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(UITechTreeElementWindow), nameof(UITechTreeElementWindow.Open),
            new[] { typeof(UITechTreeElementWindowData) })]
        private static Exception OpenEnd(Exception __exception)
        {
            // Cleared in a finalizer so it also runs when Open throws. Otherwise a failed Open
            // would leave the window marked as opening, and later redraws of its cards would still
            // be repointed. Returning the exception unchanged lets it propagate as before.
            opening = null;
            return __exception;
        }

        /// <summary>Repoints a card's button once it is drawn, while its window is opening.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LinkedEntityWidget), nameof(LinkedEntityWidget.Redraw))]
        private static void AfterRedraw(LinkedEntityWidget __instance)
        {
            UITechTreeElementWindow owner = opening;
            if (owner == null || __instance == null || !Safety.IsOn(Feature))
            {
                return;
            }

            try
            {
                // Other widgets redrawn while Open runs are left alone. Only cards inside the
                // opening window are repointed.
                if (!__instance.transform.IsChildOf(owner.transform))
                {
                    return;
                }

                // Destroyed cards compare equal to null in Unity and are dropped. This card is
                // removed before the checks below, so one that no longer qualifies is not treated
                // as repointed by the gamepad path.
                wired.RemoveWhere(w => w == null);
                wired.Remove(__instance);

                LinkedEntityWidgetData data = __instance.WidgetData;
                if (data == null || data.IsInactive || !Supported(data.LinkedEntityType) || !EntryPoints.CanOpen)
                {
                    return;
                }

                LazyButton button = __instance.Button;
                // The lambda captures this local widget, not the patch parameter.
                LinkedEntityWidget widget = __instance;
                // Clearing first means the game's own listener does not also fire, and repeated
                // redraws do not stack handlers. The game's handler stays reachable through
                // data.OnClicked.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => Click(widget));
                wired.Add(__instance);
            }
            catch (Exception e)
            {
                // A failure is reported through Safety.Fail. The card keeps whatever listeners it
                // had at that point.
                Safety.Fail(Feature, e);
            }
        }

        /// <summary>The card types whose clicked entry is in the almanac.</summary>
        private static bool Supported(LinkedEntityType type)
        {
            switch (type)
            {
                case LinkedEntityType.Recipe:
                case LinkedEntityType.Alchemy:
                case LinkedEntityType.Building:
                case LinkedEntityType.TownProject:
                case LinkedEntityType.Item:
                case LinkedEntityType.Schematic:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The entry the click was aimed at, or its item when only that is in the almanac. Null when neither is.</summary>
        internal static string ArgFor(LinkedEntityWidgetData data)
        {
            if (data == null)
            {
                return null;
            }

            switch (data.LinkedEntityType)
            {
                case LinkedEntityType.Recipe:
                    return data.CraftDef != null
                        ? EntryOrItem(Data.EntryKind.Craft, data.CraftDef.id, Data.Names.MainOutput(data.CraftDef))
                        : null;
                case LinkedEntityType.Alchemy:
                    return data.AlchemyFormulaDef != null
                        ? EntryOrItem(Data.EntryKind.Formula, data.AlchemyFormulaDef.id, data.AlchemyFormulaDef.id)
                        : null;
                case LinkedEntityType.Building:
                    // Buildings and projects have no item fallback, so the result is null unless
                    // the entry itself exists.
                    return data.BuildingDef != null ? EntryOrItem(Data.EntryKind.Building, data.BuildingDef.id, null) : null;
                case LinkedEntityType.TownProject:
                    return data.TownBuildingDef != null ? EntryOrItem(Data.EntryKind.TownProject, data.TownBuildingDef.id, null) : null;
                case LinkedEntityType.Item:
                // ItemToUnlock is resolved here too, although Supported leaves such cards unwired.
                case LinkedEntityType.ItemToUnlock:
                    return ItemArg(data.ItemDef?.id);
                case LinkedEntityType.Schematic:
                    return ItemArg(data.Item?.id);
                default:
                    return null;
            }
        }

        /// <summary>The entry itself when it is in the almanac, otherwise its item, otherwise nothing.</summary>
        private static string EntryOrItem(Data.EntryKind kind, string id, string itemId)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            string key = Data.Entry.KeyOf(kind, id);
            // The entry is preferred. Its item is used only when the recipe lookup finds nothing.
            return Data.Recipes.Get(key) == null ? ItemArg(itemId) : Data.Lookup.ForEntry(key);
        }

        private static string ItemArg(string itemId)
        {
            // The id "empty" and ids without a known item name yield no entry.
            return !string.IsNullOrEmpty(itemId) && itemId != "empty" && Data.Names.ItemName(itemId) != null
                ? Data.Lookup.ForItem(itemId)
                : null;
        }

        private static void Click(LinkedEntityWidget widget)
        {
            try
            {
                LinkedEntityWidgetData data = widget != null ? widget.WidgetData : null;
                // Checked again at click time, because the feature or the almanac may have become
                // unavailable since the card was wired. In that case the click goes to the game's
                // handler.
                string arg = Safety.IsOn(Feature) && EntryPoints.CanOpen ? ArgFor(data) : null;
                if (arg == null)
                {
                    Vanilla(widget, data);
                    return;
                }

                HideSelection(widget);
                UITooltip.HideImmediately();
                EntryPoints.Open(arg, "tech card");
            }
            catch (Exception e)
            {
                Safety.Fail(Feature, e);
            }
        }

        private static void Vanilla(LinkedEntityWidget widget, LinkedEntityWidgetData data)
        {
            if (widget == null || data?.OnClicked == null)
            {
                return;
            }

            // The game's handler runs before the frame and tooltip are cleared.
            data.OnClicked.Invoke();
            HideSelection(widget);
            UITooltip.HideImmediately();
        }

        /// <summary>
        /// Turns off the card's selection frame, so the icon does not stay framed after a click.
        /// The frame is looked up once by name; if it is missing, a warning is logged and the frame stays.
        /// </summary>
        private static void HideSelection(LinkedEntityWidget widget)
        {
            if (!selectionFrameLookedUp)
            {
                // Set before the lookup so a failed lookup is attempted, and warned about, only
                // once.
                selectionFrameLookedUp = true;
                try
                {
                    selectionFrame = AccessTools.FieldRefAccess<LinkedEntityWidget, GameObject>("selectionFrame");
                }
                catch (Exception e)
                {
                    Kit.WarnOnce("Almanac.techcard.frame", "LinkedEntityWidget.selectionFrame not found (game update?): the icon keeps its frame after a click. " + e.Message);
                }
            }

            GameObject frame = selectionFrame != null ? selectionFrame(widget) : null;
            if (frame != null)
            {
                frame.SetActive(false);
            }
        }

        /// <summary>
        /// With a gamepad, the item-move button on a focused repointed card of the active tech tree window
        /// acts as a click on it.
        /// </summary>
        internal static void TickGamepad()
        {
            // The cheap checks come first. With no repointed cards, the window lookup is skipped
            // entirely.
            if (wired.Count == 0 || !LazyInput.IsGamepadActive || !LazyInput.GetKeyDown(GameKey.ItemMove) || !Safety.IsOn(Feature))
            {
                return;
            }

            UITechTreeElementWindow window = LazyWindowsStackController.ActiveWindow as UITechTreeElementWindow;
            if (window == null || !window.IsShown)
            {
                return;
            }

            GamepadNavigationController navigation = window.GetComponent<GamepadNavigationController>();
            GamepadNavigationItem focused = navigation != null ? navigation.FocusedItem : null;
            LinkedEntityWidget widget = focused != null ? focused.GetComponentInParent<LinkedEntityWidget>() : null;
            // Only repointed cards belonging to the active window respond. A focused card in
            // another window is ignored.
            if (widget == null || !wired.Contains(widget) || !widget.transform.IsChildOf(window.transform))
            {
                return;
            }

            // Consumed so the same press does not also trigger the game's item-move action this
            // frame.
            LazyInput.ClearKeyDown(GameKey.ItemMove);
            Click(widget);
        }

        /// <summary>Cards whose button was repointed.</summary>
        private static readonly HashSet<LinkedEntityWidget> wired = new HashSet<LinkedEntityWidget>();
    }

    /// <summary>
    /// Notes a trader as met once their vendor window data is filled, while the mod's effects are active.
    /// </summary>
    [HarmonyPatch(typeof(Trading), nameof(Trading.FillVendorWindowData))]
    internal static class TradersMet
    {
        private static void Postfix(UIVendorWindowData vendorWindowData, string vendorId)
        {
            if (!Safety.EffectsActive)
            {
                return;
            }

            try
            {
                // Only counted when the filled window really belongs to this vendor id.
                if (string.IsNullOrEmpty(vendorId) || vendorWindowData?.Vendor == null || vendorWindowData.Vendor.id != vendorId)
                {
                    return;
                }

                // The check keeps the log line to a trader's first meeting.
                if (!Store.HasMet(vendorId))
                {
                    Store.Meet(vendorId);
                    Diag.Log("Trader met: " + vendorId);
                }
            }
            catch (Exception e)
            {
                Kit.WarnOnce("Almanac.tradersMet", "Noting a trader as met failed; that trader shows as a source after a quest raises its tier: " + e.Message);
            }
        }
    }
}
