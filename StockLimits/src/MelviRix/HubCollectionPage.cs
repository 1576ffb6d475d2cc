/*
 * Builds and refreshes a scrolling list with one row per collection item, showing its name, a
 * wrapped description, an install-state line and up to two buttons cloned from the game's
 * dialog-button prefab. Build creates the status label and scroll content once. Refresh then
 * clears and redraws every row, but only when the collection raised Changed, a button marked the
 * page dirty, or the caller forces it. Text can only be measured while the labels are active in
 * the hierarchy, so a pass that could not measure sets measureLater, and the next Refresh redraws
 * and measures again.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>
    /// The collection tab of the mod hub: lists the collection's mods with their install state
    /// and buttons to open, install or uninstall them.
    /// </summary>
    internal sealed partial class HubCollectionPage
    {
        /// <summary>
        /// Layout sizes in UI units: a row is one name line plus the description height plus one
        /// state line, and rows are RowGap apart.
        /// </summary>
        private const float NameHeight = 18f;
        private const float LineHeight = 16f;
        private const float RowGap = 10f;
        private const float ButtonWidth = 100f;
        private const float ButtonHeight = 26f;
        private const float ButtonGap = 6f;
        private const float Pad = 4f;
        /// <summary>
        /// Text style names handed to HubWindowBuilder.Label for the name, description and state
        /// lines of each row.
        /// </summary>
        private const string NameStyle = "small_font_bold-characteristic_value";
        private const string TextStyle = "small_font-regular_text_3";
        private const string StateStyle = "small_font-regular_text_4";

        private readonly RectTransform content;
        private readonly TMP_Text status;
        private readonly TMP_Text sample;
        private readonly float width;

        /// <summary>
        /// The wanted description occupies at most this many lines; longer ones are cut with "...".
        /// </summary>
        private const int MaxLines = 3;

        /// <summary>
        /// Set during a redraw when a description or a fitted button could not be measured because
        /// its label was inactive; Refresh turns it into dirty so the following call redraws and
        /// measures.
        /// </summary>
        private bool measureLater;
        /// <summary>
        /// Starts true so the first Refresh always draws, even without a Changed event.
        /// </summary>
        private bool dirty = true;

        private HubCollectionPage(RectTransform content, TMP_Text status, TMP_Text sample, float width)
        {
            this.content = content;
            this.status = status;
            this.sample = sample;
            this.width = width;
            // Any collection change only marks the page; the actual redraw waits for the next
            // Refresh call.
            HubCollection.Changed += () => dirty = true;
        }

        /// <summary>
        /// Builds the page's status line and scroll list in the given area.
        /// </summary>
        internal static HubCollectionPage Build(RectTransform area, TMP_Text sample)
        {
            // Leaves 4 units on each side, matching Pad. An area 600 wide gives a content width of
            // 592.
            var width = area.sizeDelta.x - 8f;
            var status = HubWindowBuilder.Label(area, "GK2Hub_CollectionStatus", TextStyle,
                                               sample, TextAlignmentOptions.TopLeft);
            status.textWrappingMode = TextWrappingModes.Normal;
            HubWindowBuilder.Place(status.transform as RectTransform, Pad, 0f, width, 32f);
            var content = HubWindowBuilder.ScrollList(area, "GK2Hub_CollectionScroll", 40f, 60f);
            return new HubCollectionPage(content, status, sample, width);
        }

        /// <summary>
        /// Writes the cached collection into the page; rebuilds only when something changed
        /// or when forced.
        /// </summary>
        internal bool Refresh(bool force)
        {
            // Runs before the dirty check, so loading is started even when nothing is redrawn.
            HubCollection.EnsureLoaded();
            if (!dirty && !force) return false;
            dirty = false;
            var state = HubCollection.State;

            status.text = StatusText();

            // Destroy only takes effect at the end of the frame, so each old row is deactivated
            // first and does not show beside the new rows meanwhile.
            for (var i = content.childCount - 1; i >= 0; i--)
            {
                var child = content.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }

            var y = 0f;
            // The button that opens the full mod list is shown only when the page cannot install
            // anything itself: no-steam state, or a failed load without the loader. It may grow
            // wider than ButtonWidth to fit its text.
            if (state == HubCollection.Status.NoSteam
                || state == HubCollection.Status.Failed && !HubCollection.LoaderInstalled)
            {
                Button(HubStrings.Get("btn_nexus_all"), Pad, 0f,
                       () => HubCollection.OpenNexus("https://www.nexusmods.com/profile/Melletor/mods?gameId=10208"),
                       ButtonWidth, true);
                y = ButtonHeight + RowGap;
            }

            foreach (var item in HubCollection.Items)
                y = Row(item, y) + RowGap;
            // Drops the gap after the last row; with no rows and no top button, y stays 0 and the
            // height is clamped to 0 instead of -10.
            content.sizeDelta = new Vector2(0f, Mathf.Max(0f, y - RowGap));
            // Measuring failed during this pass, so stay dirty; the caller's next Refresh redraws
            // once the labels are active.
            if (measureLater)
            {
                measureLater = false;
                dirty = true;
            }
            return true;
        }

        /// <summary>
        /// NotLoaded and Loading share one text. Any other state falls through to a hint that
        /// depends only on whether the loader is installed.
        /// </summary>
        private static string StatusText()
        {
            switch (HubCollection.State)
            {
                case HubCollection.Status.NoSteam: return HubStrings.Get("st_nosteam");
                case HubCollection.Status.Failed: return HubStrings.Get("st_failed");
                case HubCollection.Status.NotLoaded:
                case HubCollection.Status.Loading: return HubStrings.Get("st_loading");
            }
            return HubCollection.LoaderInstalled
                ? HubStrings.Get("st_restart")
                : HubStrings.Get("st_noloader");
        }

        private float Row(CollectionItem item, float y)
        {
            // plugin is the copy the loader reports and duplicate another loaded copy; either may
            // be null.
            BepInEx.PluginInfo plugin, duplicate;
            HubCollection.Loaded(item, out plugin, out duplicate);
            var subscribed = HubCollection.IsSubscribed(item.Id);
            var canUseLoader = HubCollection.SteamReady && HubCollection.LoaderInstalled;

            string state;
            string action = null;
            // The branches are checked in order and the first match wins: a duplicate next to a
            // loaded or loader-held copy, then a duplicate alone, then a loaded plugin, then
            // nothing loaded. Only the last two set action, so install or uninstall buttons never
            // appear for duplicates.
            if (duplicate != null && (plugin != null || HubCollection.LoaderHasCopy(item.Id)))
            {
                // Shows the duplicate's folder, falling back to its file path when it has no
                // directory part.
                state = HubStrings.Format("st_twice", GameRelative(Path.GetDirectoryName(duplicate.Location) ?? duplicate.Location));
            }
            else if (duplicate != null)
            {
                state = HubStrings.Format("st_manual", duplicate.Metadata.Version);
            }
            else if (plugin != null)
            {
                state = subscribed ? HubStrings.Format("st_installed", plugin.Metadata.Version) : HubStrings.Get("st_removed");
                action = subscribed ? "uninstall" : "install";
            }
            else
            {
                state = subscribed ? HubStrings.Get("st_next") : HubStrings.Get("st_notinstalled");
                action = subscribed ? "uninstall" : "install";
            }

            // Leaves room for two buttons and a 12-unit margin. With width 592 the text is 374
            // wide, ending at x 378, while the second button starts at 4 + 592 - 206 = 390.
            var textWidth = width - ButtonWidth * 2f - ButtonGap - 12f;
            // With neither copy loaded the guid is empty, no hub entry is looked up, and the
            // item's subtitle is used.
            var guid = (plugin ?? duplicate)?.Metadata.GUID ?? "";
            var view = guid.Length > 0 ? Hub.All().Find(m => m.Guid == guid) : null;
            var description = view != null && view.Description().Length > 0 ? view.Description() : item.Subtitle;
            Text(item.Name, NameStyle, Pad, y, textWidth, NameHeight);
            var descriptionLabel = Text(description, TextStyle, Pad, y + NameHeight, textWidth, LineHeight);
            var descriptionHeight = Wrap(descriptionLabel, description, Pad, y + NameHeight, textWidth);
            Text(state, StateStyle, Pad, y + NameHeight + descriptionHeight, textWidth, LineHeight);
            // For a one-line description the height is 18 + 16 + 16 = 50, so buttonY = y +
            // round((50 - 26) / 2) = y + 12, which centres the buttons vertically in the row.
            var height = NameHeight + descriptionHeight + LineHeight;
            var buttonY = y + Mathf.Round((height - ButtonHeight) / 2f);

            // Buttons are right-aligned: the page or link button takes the last 100 units and
            // install or uninstall sits one ButtonWidth plus ButtonGap to its left.
            var buttonsRight = Pad + width;
            if (!HubCollection.LoaderInstalled && item.NexusId > 0)
                Button(HubStrings.Get("btn_nexus"), buttonsRight - ButtonWidth, buttonY,
                       () => HubCollection.OpenNexus("https://www.nexusmods.com/graveyardkeeper2/mods/" + item.NexusId));
            else
                Button(HubStrings.Get("btn_page"), buttonsRight - ButtonWidth, buttonY,
                       () => HubCollection.OpenPage(item.Id));
            // Install marks the page dirty straight away so the row state is redrawn on the next
            // Refresh. Uninstall goes through ConfirmUninstall instead of acting immediately.
            if (canUseLoader && action == "install")
                Button(HubStrings.Get("btn_install"), buttonsRight - ButtonWidth * 2f - ButtonGap, buttonY,
                       () => { HubCollection.Subscribe(item.Id, true); dirty = true; });
            else if (canUseLoader && action == "uninstall")
                Button(HubStrings.Get("btn_uninstall"), buttonsRight - ButtonWidth * 2f - ButtonGap, buttonY,
                       () => ConfirmUninstall(item));
            return y + height;
        }

        /// <summary>
        /// The installed-copy hint must name the game folder, not show the player's full PC path.
        /// </summary>
        private static string GameRelative(string folder)
        {
            // The root always ends in exactly one separator, so a sibling folder whose name only
            // begins like the game folder does not match. A folder three levels below the root
            // comes back as just those three levels. Anything outside the root is returned
            // unchanged.
            var root = BepInEx.Paths.GameRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            return folder.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? folder.Substring(root.Length) : folder;
        }

        private TMP_Text Text(string text, string style, float x, float y, float width, float height)
        {
            // Each label is parented to the scroll content, so the next Refresh removes it
            // together with the row.
            var label = HubWindowBuilder.Label(content, "GK2Hub_Text", style, sample, TextAlignmentOptions.TopLeft);
            label.text = text;
            HubWindowBuilder.Place(label.transform as RectTransform, x, y, width, height);
            return label;
        }

        /// <summary>
        /// Sizes a wrapped description to its rendered lines (at most <see cref="MaxLines"/>)
        /// and returns its height.
        /// </summary>
        private float Wrap(TMP_Text label, string text, float x, float y, float width)
        {
            // Wrapping must be on before measuring, otherwise the text always counts as one line.
            label.textWrappingMode = TextWrappingModes.Normal;
            // Empty text needs one line and is never re-measured. Non-empty text in an inactive
            // label cannot be measured, so it gets one line for now and the page asks for a
            // redraw.
            if (text.Length == 0 || !label.gameObject.activeInHierarchy)
            {
                measureLater |= text.Length > 0;
                return LineHeight;
            }
            try
            {
                // Overflow is used while measuring so lineCount includes every wrapped line.
                // Ellipsis is applied afterwards to cut what exceeds MaxLines.
                label.overflowMode = TextOverflowModes.Overflow;
                var info = label.GetTextInfo(text);
                var lines = Mathf.Clamp(info.lineCount, 1, MaxLines);
                // The line step is taken from the distance between the first two baselines; 0
                // falls back to LineHeight. Five lines with a step of 15.6 give 3 lines at 16, a
                // height of 16 + 2 × 16 = 48.
                var lineStep = info.lineCount > 1
                    ? Mathf.Round(Mathf.Abs(info.lineInfo[0].baseline - info.lineInfo[1].baseline))
                    : LineHeight;
                var height = LineHeight + (lines - 1) * (lineStep > 0 ? lineStep : LineHeight);
                label.overflowMode = TextOverflowModes.Ellipsis;
                HubWindowBuilder.Place(label.transform as RectTransform, x, y, width, height);
                return height;
            }
            catch (Exception ex)
            {
                // On failure the label goes back to a single cut-off line, matching the LineHeight
                // that is returned.
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                Kit.WarnOnce("MelviRix.hub.rowwrap",
                             "The mod hub could not measure a mod's text; it stays on one line. " + ex.Message);
                return LineHeight;
            }
        }

        private void Button(string text, float x, float y, Action onClick,
                            float buttonWidth = ButtonWidth, bool fitText = false)
        {
            // the game's own dialog-button prefab
            var dialog = LazyUI.GetWindow<UIDialogWindow>();
            // The prefab is read from a private field by name. If the window or field is gone, the
            // row is drawn without this button and the warning is logged only once.
            var prefab = dialog == null ? null
                : Traverse.Create(dialog).Field("buttonPrefab").GetValue<UIDialogWindowButton>();
            if (prefab == null)
            {
                Kit.WarnOnce("MelviRix.hub.button",
                             "The dialog button was not found (game update?): the collection page shows no buttons.");
                return;
            }
            LazyButton lazy = null;
            TMP_Text label = null;
            // Inside the callback the copy's button component hands over its click target and
            // label and shows the mouse visual. It is then destroyed immediately, so none of its
            // own behaviour acts on the hub row.
            var buttonObject = HubHost.InstantiateQuiet<GameObject>(prefab.gameObject, content, "fenvera_hub_btn", copy =>
            {
                var data = copy.GetComponent<UIDialogWindowButton>();
                var traverse = Traverse.Create(data);
                lazy = traverse.Field("lazyButton").GetValue<LazyButton>();
                label = traverse.Field("label").GetValue<TextMeshProUGUI>();
                traverse.Field("mouseObj").GetValue<GameObject>()?.SetActive(true);
                traverse.Field("gamepadObj").GetValue<GameObject>()?.SetActive(false);
                UnityEngine.Object.DestroyImmediate(data);
            });
            buttonObject.name = "GK2Hub_Button";

            // the prefab's mouse/gamepad swap and layout fitters must not run
            // against standalone hub rows; one sprite only
            HubWindowBuilder.StripAdaptiveComponents(buttonObject);
            foreach (var element in buttonObject.GetComponentsInChildren<LayoutElement>(true))
                UnityEngine.Object.DestroyImmediate(element);
            foreach (var fitter in buttonObject.GetComponentsInChildren<ContentSizeFitter>(true))
                UnityEngine.Object.DestroyImmediate(fitter);
            foreach (var group in buttonObject.GetComponentsInChildren<LayoutGroup>(true))
                UnityEngine.Object.DestroyImmediate(group);
            buttonObject.SetActive(true);

            HubWindowBuilder.Place(buttonObject.transform as RectTransform, x, y, buttonWidth, ButtonHeight);
            if (label != null)
            {
                label.text = text;
                // the prefab's inner structure (text-holder, transition holders) keeps sizes and
                // margins of the original dialog button; left alone the label sits at that
                // scale beside the shrunken button. Let everything fit the button frame instead.
                for (var t = label.transform.parent;
                     t != null && t != buttonObject.transform;
                     t = t.parent)
                    if (t is RectTransform stretch)
                    {
                        stretch.anchorMin = Vector2.zero;
                        stretch.anchorMax = Vector2.one;
                        stretch.pivot = new Vector2(0.5f, 0.5f);
                        stretch.offsetMin = Vector2.zero;
                        stretch.offsetMax = Vector2.zero;
                    }
                var labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.pivot = new Vector2(0.5f, 0.5f);
                labelRect.offsetMin = new Vector2(6f, 0f);
                labelRect.offsetMax = new Vector2(-6f, 0f);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
                label.horizontalAlignment = HorizontalAlignmentOptions.Center;
                label.verticalAlignment = VerticalAlignmentOptions.Middle;
                label.margin = Vector4.zero;
                if (fitText)
                {
                    // grow the button for texts that do not fit the fixed slot;
                    // measuring needs the label to be active in the hierarchy
                    if (label.gameObject.activeInHierarchy)
                        try
                        {
                            // Preferred text width plus 24 units of padding: 131.2 becomes 132 +
                            // 24 = 156, which exceeds 100 and widens the button. A text narrower
                            // than 76 keeps the given width.
                            var widest = Mathf.Ceil(label.GetPreferredValues(text).x) + 24f;
                            HubWindowBuilder.Place(buttonObject.transform as RectTransform, x, y,
                                                   Mathf.Max(buttonWidth, widest), ButtonHeight);
                        }
                        catch (Exception ex)
                        {
                            Kit.WarnOnce("MelviRix.hub.buttonfit",
                                         "The mod hub could not measure a button text: " + ex.Message);
                        }
                    else
                        measureLater = true;
                }
            }
            if (lazy != null)
            {
                // A fresh event replaces whatever listeners the prefab copy carried, so a click
                // runs only this row's action. An exception in that action is logged instead of
                // escaping the UI event.
                lazy.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                lazy.onClick.AddListener(() =>
                {
                    try { onClick(); }
                    catch (Exception ex) { Kit.Log.LogWarning("Mod hub button failed: " + ex.Message); }
                });
                // Gamepad navigation needs this component on the clickable object before the
                // button's callbacks can be linked into it.
                if (lazy.GetComponent<GamepadNavigationItem>() == null)
                    lazy.gameObject.AddComponent<GamepadNavigationItem>();
                lazy.SetCallbacksIntoGamepadNavigationItem();
                lazy.RefreshTextTransitions();
            }
        }
    }
}
