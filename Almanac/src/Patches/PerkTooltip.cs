/*
 * Appends the Almanac's lines on what a talent perk changes to that perk's tooltip: a postfix on
 * UITooltip.AddPerkWidgets adds a separator and one centred text entry per line from
 * Perks.TooltipLines. The text style is read by reflection from the tooltip's static instance, and
 * that style's font for the current language is handed to Perks before the lines are built.
 * Reflection lookups run once. When the style is missing, a warning is shown once and no lines are
 * added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Almanac.Data;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;

namespace Almanac.Patches
{
    /// A talent perk's tooltip gets the Almanac's lines on what the perk changes,
    /// below the vanilla lines and after a separator.
    [HarmonyPatch]
    internal static class PerkTooltip
    {
        /// <summary>
        /// Feature name for Safety.IsOn and Safety.Fail in this class.
        /// </summary>
        internal const string Feature = "Perk tooltip lines";

        private static FieldInfo instanceField;
        private static FieldInfo styleField;
        private static bool fieldsRead;

        [HarmonyPostfix, HarmonyPatch(typeof(UITooltip), "AddPerkWidgets")]
        private static void AddLines(List<LazyWidgetDataBase> widgetData, PerkDef perkDef)
        {
            // A null PerkLines setting counts as off.
            if (Plugin.PerkLines == null || !Plugin.PerkLines.Value || !Safety.IsOn(Feature)
                || widgetData == null || perkDef == null) return;
            try
            {
                // Fertilizer perks and non-talent perks keep only their stock lines.
                if (perkDef.perkType == PerkType.DeviceFertilizerPerk || perkDef.IsFertilizerPerk
                    || !Perks.IsTalentPerk(perkDef)) return; // the stock perk's own lines: untouched
                TextStyle style = Style();
                if (style == null) return;
                // Called before TooltipLines so Perks has the font when it builds the lines. When
                // reading the font fails, the warning says the lines use ASCII arrows.
                UseFontOf(style);
                List<string> lines = Perks.TooltipLines(perkDef);
                if (lines.Count == 0) return;

                // A separator is added only after existing entries, and not twice in a row. An
                // empty list gets no leading separator.
                if (widgetData.Count > 0 && !(widgetData[widgetData.Count - 1] is UITooltipSeparatorWidgetData))
                    widgetData.Add(new UITooltipSeparatorWidgetData());
                foreach (string line in lines)
                    widgetData.Add(new UITooltipTextWidgetData(line, TextAlignmentOptions.Center, style));
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        private static TextStyle Style()
        {
            // The flag is set before the lookups, so missing fields are not searched for again.
            if (!fieldsRead)
            {
                fieldsRead = true;
                instanceField = AccessTools.Field(typeof(UITooltip), "instance");
                // The small description style, else the normal one.
                styleField = AccessTools.Field(typeof(UITooltip), "smallDescriptionTextStyle")
                             ?? AccessTools.Field(typeof(UITooltip), "descriptionTextStyle");
            }
            // The instance field is static, hence GetValue(null). It yields null while no tooltip
            // instance exists.
            UITooltip tooltip = instanceField?.GetValue(null) as UITooltip;
            TextStyle style = tooltip != null ? styleField?.GetValue(tooltip) as TextStyle : null;
            if (style == null) Kit.WarnOnce("Almanac.perkTooltip.style", "The tooltip's text style is missing (game update?): perk tooltips show no Almanac lines.");
            return style;
        }

        /// Hands Perks the style's font asset for the current language.
        private static void UseFontOf(TextStyle style)
        {
            // A throwing font lookup warns once, and the lines are still added.
            try { Perks.UseFont(style.Font?.GetFontAssetFor(LLBase.CurrentLang, false, true)); }
            catch (Exception ex) { Kit.WarnOnce("Almanac.perkTooltip.font", "Reading the tooltip's font failed; perk lines use ASCII arrows: " + ex.Message); }
        }
    }
}
