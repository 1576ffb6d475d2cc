using System;
using System.Globalization;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelviRix;

namespace Almanac.UI
{
    // ui: the reputation bar, a copy of the game's NPC widget (portrait, name, value, icon
    // and progress bar); if the widget is missing or the copy fails, the bar is a plain
    // text label showing the number.
    internal sealed class RepBar
    {
        /// <summary>
        /// One material is shared by every bar. It is copied from the first portrait that has a
        /// material, and tinted with that bar's toReplace colour.
        /// </summary>
        private static Material portraitMaterial;

        private readonly GameObject root;
        private readonly Image portrait;
        private readonly TMP_Text nameLabel, valueLabel, iconLabel;
        private readonly Slider bar;
        private readonly Color toReplace = new Color(1f, 1f, 1f, 0f);
        private readonly TMP_Text fallback;

        private RepBar(GameObject root, Image portrait, TMP_Text name, TMP_Text value, TMP_Text icon,
            Slider bar, Color toReplace, TMP_Text fallback, Vector2 size)
        {
            this.root = root;
            this.portrait = portrait;
            nameLabel = name;
            valueLabel = value;
            iconLabel = icon;
            this.bar = bar;
            this.toReplace = toReplace;
            this.fallback = fallback;
            Size = size;
        }

        internal RectTransform Rect { get { return (RectTransform)root.transform; } }
        internal Vector2 Size { get; }
        /// <summary>
        /// Only the plain-text bar is built with a fallback label, so a null fallback means this is
        /// the copied widget.
        /// </summary>
        internal bool IsCopy { get { return fallback == null; } }
        /// <summary>
        /// Gives -1 when there is no slider, which keeps "no bar" apart from an empty bar at 0.
        /// </summary>
        internal float BarValue { get { return bar != null ? bar.value : -1f; } }

        // the copy is made quietly, its parts are read and its script removed, its adaptive
        // components and nested canvases are stripped, and it is made display-only
        internal static RepBar Create(Transform parent)
        {
            UINpcWidget prefab = Data.Quests.NpcWidget();
            if (prefab != null)
            {
                try
                {
                    Image portrait = null;
                    TMP_Text name = null, value = null, icon = null;
                    Slider slider = null;
                    Color replace = new Color(1f, 1f, 1f, 0f);
                    Vector2 size = prefab.GetComponent<RectTransform>().rect.size;
                    // A widget rect smaller than 40 by 16 is not used as the size; the copy gets
                    // 170 by 44 instead.
                    if (size.x < 40f || size.y < 16f)
                        size = new Vector2(170f, 44f);
                    GameObject go = HubHost.InstantiateQuiet(prefab.gameObject, parent, "almanac_rep",
                        copy =>
                        {
                            // the widget's parts are taken before its script is removed
                            UINpcWidget w = copy.GetComponent<UINpcWidget>();
                            // The parts are read by field name. Any exception thrown here or in
                            // the stripping below falls through to the plain-text label.
                            Traverse t = Traverse.Create(w);
                            portrait = t.Field("portrait").GetValue<Image>();
                            name = t.Field("npcNameLabel").GetValue<TextMeshProUGUI>();
                            value = t.Field("repLabel").GetValue<TextMeshProUGUI>();
                            icon = t.Field("repIcon").GetValue<TextMeshProUGUI>();
                            slider = t.Field("progressBar").GetValue<Slider>();
                            replace = t.Field("toReplace").GetValue<Color>();
                            // DestroyImmediate removes the script at once; a deferred Destroy
                            // would still let it run when the copy is activated below.
                            UnityEngine.Object.DestroyImmediate(w);
                        });
                    go.name = "Almanac_RepBar";
                    HubWindowBuilder.StripAdaptiveComponents(go);
                    HubWindowBuilder.RemoveNestedCanvases(go);
                    // display, not interaction: the copy takes no pointer, selection or focus
                    foreach (Graphic graphic in go.GetComponentsInChildren<Graphic>(true))
                        graphic.raycastTarget = false;
                    foreach (Selectable selectable in go.GetComponentsInChildren<Selectable>(true))
                        selectable.interactable = false;
                    foreach (GamepadNavigationItem item in go.GetComponentsInChildren<GamepadNavigationItem>(true))
                    {
                        item.Active = false;
                        item.enabled = false;
                    }
                    // the copy stays fully visible
                    foreach (CanvasGroup fade in go.GetComponentsInChildren<CanvasGroup>(true))
                        fade.alpha = 1f;
                    // the copy's localizers are switched off; text is set on every refresh
                    foreach (LocalizedLabel label in go.GetComponentsInChildren<LocalizedLabel>(true))
                        label.IgnoreLocalize = true;
                    // The copy is activated only after its components are stripped and switched
                    // off.
                    go.SetActive(true);
                    HubWindowBuilder.Place((RectTransform)go.transform, 0f, 0f, size.x, size.y);
                    return new RepBar(go, portrait, name, value, icon, slider, replace, null, size);
                }
                catch (Exception ex)
                {
                    // This uses the same key as the not-found warning, so only one of the two
                    // messages is ever shown.
                    Kit.WarnOnce("Almanac.quests.repbar",
                        "The game's reputation widget could not be copied; the person card shows the number as text: " + ex.Message);
                }
            }
            else
                Kit.WarnOnce("Almanac.quests.repbar",
                    "The game's reputation widget (the HUD's NPC widget) was not found; the person card shows the number as text.");
            TMP_Text plain = Widgets.Label(parent, "Almanac_RepText", Styles.Text, TextAlignmentOptions.MidlineLeft);
            plain.raycastTarget = false;
            // The text form is 140 wide and one line of the label high.
            return new RepBar(plain.gameObject, null, null, null, null, null, Color.clear, plain, new Vector2(140f, Lay.Pitch(plain)));
        }

        // the name in the label, the face in the portrait, the value as text and as the bar (/100)
        internal void Fill(string name, Sprite face, int rep, string iconText)
        {
            // One culture-formatted number serves both the fallback text and the value label.
            string number = rep.ToString(CultureInfo.CurrentCulture);
            if (fallback != null)
            {
                // The fallback returns here because the copy's parts are all null in this form.
                fallback.text = iconText + " " + QuestText.Format("rep_value", number);
                return;
            }
            if (portrait != null)
            {
                portrait.sprite = face;
                // The portrait is hidden when there is no face.
                portrait.enabled = face != null;
                // one shared copy of the portrait's material carries the widget's tint
                try
                {
                    // The tint is set only when the shared material is created. Every later bar
                    // gets the first bar's colour, whatever its own toReplace is.
                    if (portraitMaterial == null && portrait.material != null)
                    {
                        portraitMaterial = new Material(portrait.material);
                        portraitMaterial.name = "Almanac Portrait";
                        portraitMaterial.SetColor("_Color", toReplace);
                    }
                    if (portraitMaterial != null)
                        portrait.material = portraitMaterial;
                }
                catch (Exception ex)
                {
                    Kit.WarnOnce("Almanac.quests.repbar.tint", "The reputation widget's portrait tint could not be set: " + ex.Message);
                }
            }
            if (nameLabel != null) nameLabel.text = name;
            if (valueLabel != null) valueLabel.text = number;
            if (iconLabel != null) iconLabel.text = iconText;
            if (bar != null)
                bar.value = rep / 100f;
        }

        // a clear panel over the whole bar takes the hover for the tooltip
        internal void Tip(Func<string> text)
        {
            // Create turned off raycasts on every copied graphic, so this panel is what catches
            // the pointer. The stretched anchors below make it cover the bar at any size.
            Image hit = Widgets.Panel(root.transform, "Almanac_RepTip", new Color(1f, 1f, 1f, 0f), true);
            RectTransform rt = hit.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            HoverTip.AttachPad(hit, text);
        }
    }
}
