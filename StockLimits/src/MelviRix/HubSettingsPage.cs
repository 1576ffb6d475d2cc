using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>
    /// The "Settings" tab of the hub step: one block per active mod under a scroll
    /// box - its name, its description, its master switch and, when the mod has
    /// more switches, one settings button that opens a copy of the game's "Game
    /// Settings" window and puts that mod's other switches there, one per row.
    /// Descriptions are re-measured from how their text actually wraps.
    /// </summary>
    internal sealed class HubSettingsPage
    {
        /// <summary>A mod's block on this page: its name and description text, its
        /// master switch and its settings button when it has the one, and the
        /// description's measured line count and line gap.</summary>
        private sealed class ModBlock
        {
            internal RectTransform Title, Master, Button;
            internal TMP_Text Description;
            internal float TextWidth;
            internal string MeasuredText;
            /// <summary>
            /// One line at 16 px until a measure says otherwise, matching the layout before the
            /// first Relayout.
            /// </summary>
            internal int Lines = 1;
            internal float LineAdvance = 16f;
            internal readonly List<List<RectTransform>> Switches = new List<List<RectTransform>>();
        }

        private const float RowHeight = 25f;
        private const float NameHeight = 18f;
        private const float DescriptionHeight = 16f;
        private const string NameStyle = "small_font_bold-characteristic_value";
        private const string DescriptionStyle = "small_font-regular_text_3";
        private const string SectionStyle = "small_font_bold-effects_header";
        private const float Pad = 4f;
        private const float ModGap = 12f;
        private const float Indent = 12f;
        private const float BoxWidth = 118f;
        // The room an arrow button takes on each side of a switch box.
        private const float ArrowReach = 22f;
        private const int MaxDescriptionLines = 3;
        private const float ButtonWidth = 118f;
        private const float ButtonHeight = 26f;
        private const float SectionGap = 8f;
        /// <summary>A feature switch's on/off is a check mark, not two words: a 24 px
        /// box whose mark appears when the switch is on.</summary>
        private const float CheckBoxSize = 24f;
        /// <summary>An icon control's icon, relative to the sprite's own size.</summary>
        private const float IconScale = 1.4f;
        private const float IconSlot = 30f;
        /// <summary>The width an icon switch is laid out for.</summary>
        private const float IconPairWidth = 54f;
        /// <summary>The smallest gap between two switches of one icon group.</summary>
        private const float IconPairMinGap = 12f;

        /// <summary>
        /// Static, so every page shares one lookup of the check mark sprite.
        /// </summary>
        private static Sprite checkOn;
        private static bool spritesLookedUp;

        private readonly List<Action> refreshers = new List<Action>();
        private readonly List<ModBlock> blocks = new List<ModBlock>();
        private readonly List<List<GamepadNavigationItem>> modalSections = new List<List<GamepadNavigationItem>>();

        internal GK2HubWindow Window;
        private UISwitchButton source;
        private TMP_Text sample;          // the hub's game text sample: label styles
        private GameObject scrollRoot;    // the host's list, hidden while a mod's window is open
        private GameObject modal;         // this page's own copy of the game window, when open
        private int refresherMark;        // refreshers registered past this index belong to the modal
        private RectTransform contentRect;

        internal bool ModalOpen => modal != null;

        internal static HubSettingsPage Build(RectTransform area, TMP_Text sample)
        {
            UIGameSettingsWindow settings = LazyUI.GetWindow<UIGameSettingsWindow>();
            // vSync for the switch rows; the fullscreen toggle stands in when vSync is missing.
            UISwitchButton source = settings == null ? null
                : Traverse.Create(settings).Field("vSyncButton").GetValue<UISwitchButton>()
                    ?? Traverse.Create(settings).Field("fullscreenButton").GetValue<UISwitchButton>();
            if (source == null)
            {
                Kit.WarnOnce("MelviRix.hub.switchsource",
                    "The settings window's switch was not found (game update?): the hub lists the mods without switches.");
            }

            var page = new HubSettingsPage { source = source, sample = sample };
            // The usable width, with Pad on each side: a 500 px area gives 492.
            float w = area.sizeDelta.x - 2f * Pad;

            // A scroll box filling the tab's own sub-area, its content height measured
            // after the rows, and a viewport that mask-clips.
            var scroll = new GameObject("GK2Hub_SettingsScroll", typeof(RectTransform));
            scroll.transform.SetParent(area, false);
            HubWindowBuilder.Place((RectTransform)scroll.transform, 0f, 0f, area.sizeDelta.x, area.sizeDelta.y);
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(scroll.transform, false);
            var viewportRect = (RectTransform)viewport.transform;
            Stretch(viewportRect);
            // An alpha-0 image shows nothing but still takes raycasts, so the wheel scrolls over
            // empty parts of the list.
            viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);   // raycastable, invisible: the mask's base
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            var contentRect = (RectTransform)content.transform;
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            var scrollRect = scroll.AddComponent<ScrollRect>();   // mouse-wheel scroll
            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;
            scrollRect.horizontal = false;
            // Clamped and without inertia, the list stops at its ends and stops moving when the
            // wheel does.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // Scrolled distance scales with the row height.
            scrollRect.scrollSensitivity = RowHeight;
            scrollRect.inertia = false;

            page.contentRect = contentRect;
            page.scrollRoot = scroll;   // the modal's open/close flag
            List<HubModView> mods = Hub.All();
            HubModView shortcuts = HubShortcuts.View();
            if (shortcuts != null)
            {
                // The shortcuts block, when there is one, always comes first.
                mods.Insert(0, shortcuts);
            }
            foreach (HubModView mod in mods)
            {
                // The master switch: the mod's first switch, unless the mod has none.
                HubSwitchView master = !mod.NoMaster && mod.Switches.Count > 0 && source != null ? mod.Switches[0] : null;
                // The settings button needs switches past FirstModalSwitch, and the game's switch
                // to copy them from.
                bool hasModal = mod.Switches.Count > mod.FirstModalSwitch && source != null;
                // The text stops short of the control column: box, two arrows and an 8 px gap. For
                // w = 492 that is 492 - 118 - 44 - 8 = 322.
                var block = new ModBlock { TextWidth = master != null || hasModal ? w - BoxWidth - 2f * ArrowReach - 8f : w };
                TMP_Text title = HubWindowBuilder.Label(contentRect, "GK2Hub_Name_" + mod.Name,
                    NameStyle, sample, TextAlignmentOptions.TopLeft);
                block.Title = (RectTransform)title.transform;
                page.refreshers.Add(() => title.text = mod.Title());
                TMP_Text description = HubWindowBuilder.Label(contentRect, "GK2Hub_Desc_" + mod.Name,
                    DescriptionStyle, sample, TextAlignmentOptions.TopLeft);
                description.textWrappingMode = TextWrappingModes.Normal;
                description.text = mod.Description();
                block.Description = description;
                page.refreshers.Add(() =>
                {
                    string text = mod.Description();
                    description.text = text;
                    // An empty description is hidden, and Relayout then measures it as no text.
                    description.gameObject.SetActive(text.Length > 0);
                });

                if (master != null)
                {
                    UISwitchButton row = page.SwitchRow(source, contentRect, "GK2Hub_Mod_" + mod.Name,
                        Pad, 0f, w, NameStyle, sample, out TMP_Text name);
                    // The row's own label stays hidden because the block's title label already
                    // shows the name; Bind still writes to it.
                    name.gameObject.SetActive(false);
                    page.Bind(row, master, () => mod.Title(), name);
                    block.Master = (RectTransform)row.transform;
                }
                if (hasModal)
                {
                    HubModView owner = mod;
                    block.Button = HubWindowBuilder.DialogButton(contentRect, "GK2Hub_ModSettings_" + mod.Guid,
                        HubStrings.Get("tab_settings"), ButtonWidth, ButtonHeight, () => page.OpenModal(owner));
                }
                page.blocks.Add(block);
            }

            float listHeight = page.Layout();

            page.LinkNavigation();
            Diag.Log($"Hub Settings page: {mods.Count} block(s), list height {listHeight} of {area.sizeDelta.y}.");
            return page;
        }

        /// <summary>Lays the blocks out from the texts' current height.</summary>
        private float Layout()
        {
            float y = 0f;
            foreach (ModBlock block in blocks)
            {
                bool hasText = block.Description.text.Length > 0;
                // Descriptions get 16 px for the first line plus one line gap per further line.
                // Two lines with a 15 px gap give 31, and the block's text is 18 + 31 = 49 tall.
                float descriptionHeight = DescriptionHeight + (block.Lines - 1) * block.LineAdvance;
                float rowHeight = NameHeight + (hasText ? descriptionHeight : 0f);
                HubWindowBuilder.Place(block.Title, Pad, y, block.TextWidth, NameHeight);
                HubWindowBuilder.Place((RectTransform)block.Description.transform, Pad, y + NameHeight,
                    block.TextWidth, descriptionHeight);
                if (block.Master != null)
                {
                    // The master switch is centred on the name and description. For a 49 px text
                    // block, (49 - 25) / 2 = 12 px down.
                    HubWindowBuilder.Place(block.Master, Pad, y + Mathf.Round((rowHeight - RowHeight) / 2f),
                        block.Master.sizeDelta.x, RowHeight);
                }
                // With no master, the button takes the master's place, centred on the text the
                // same way.
                if (block.Master == null && block.Button != null)
                {
                    // The box centre: pad, text, 8 px gap, one arrow, half a box. Because
                    // TextWidth is w - 170, this is Pad + w - 81, the same centre SwitchRow gives
                    // the box. The button is as wide as the box, so it covers the box's column.
                    float anchor = Pad + block.TextWidth + 8f + ArrowReach + BoxWidth / 2f;
                    HubWindowBuilder.Place(block.Button, Mathf.Round(anchor - BoxWidth / 2f),
                        y + Mathf.Round((rowHeight - ButtonHeight) / 2f), ButtonWidth, ButtonHeight);
                    y += Mathf.Max(rowHeight, ButtonHeight);
                }
                else
                {
                    y += Mathf.Max(rowHeight, RowHeight);
                }
                if (block.Button != null && block.Master != null)
                {
                    // y has already moved past the master row here, so the button sits just under
                    // it.
                    float anchor = Pad + block.TextWidth + 8f + ArrowReach + BoxWidth / 2f;
                    // The settings button sits right under the master switch it belongs to.
                    HubWindowBuilder.Place(block.Button, Mathf.Round(anchor - BoxWidth / 2f),
                        y + 2f, ButtonWidth, ButtonHeight);
                    // 30 px for the 26 px button plus 2 px above and below.
                    y += IconSlot;
                }
                foreach (List<RectTransform> pair in block.Switches)
                {
                    foreach (RectTransform control in pair)
                    {
                        HubWindowBuilder.Place(control, control.anchoredPosition.x, y, control.sizeDelta.x, RowHeight);
                    }
                    y += RowHeight;
                }
                y += ModGap;
            }
            // The last block's gap is dropped; no blocks give a height of 0.
            float height = Mathf.Max(0f, y - ModGap);
            if (contentRect != null)
            {
                // The content is anchored to both sides, so a zero width delta means the
                // viewport's full width.
                contentRect.sizeDelta = new Vector2(0f, height);
            }
            return height;
        }

        /// <summary>Called on every open: re-measures every description's wrapped line
        /// count (newly shown localised text is only known then), and re-lays the rows
        /// out when a count or a line gap changed. No-op while the modal stands in front.</summary>
        internal void Relayout()
        {
            try
            {
                RectTransform content = contentRect;
                if (content == null || !content.gameObject.activeInHierarchy)
                {
                    return;
                }
                bool changed = false;
                foreach (ModBlock block in blocks)
                {
                    TMP_Text description = block.Description;
                    // A hidden description counts as empty text and takes no lines.
                    string text = description.gameObject.activeSelf ? description.text : "";
                    // MeasuredText starts null, so the first call measures every block, even one
                    // with empty text.
                    if (text == block.MeasuredText)
                    {
                        continue;
                    }
                    int lines = 1;
                    float advance = DescriptionHeight;
                    if (text.Length > 0)
                    {
                        // With overflow forced on, GetTextInfo counts every wrapped line instead
                        // of stopping where the box would cut. The finally block puts the mode
                        // back even if measuring throws.
                        TextOverflowModes overflow = description.overflowMode;
                        description.overflowMode = TextOverflowModes.Overflow;
                        try
                        {
                            TMP_TextInfo info = description.GetTextInfo(text);
                            // Layout never reserves more than three lines, however long the text
                            // wraps.
                            lines = Mathf.Clamp(info.lineCount, 1, MaxDescriptionLines);
                            if (info.lineCount > 1)
                            {
                                // The line gap is the distance between the first two baselines,
                                // rounded. Baselines at -12.4 and -28.1 give 15.7, which becomes
                                // 16.
                                advance = Mathf.Round(Mathf.Abs(info.lineInfo[0].baseline - info.lineInfo[1].baseline));
                            }
                        }
                        finally
                        {
                            description.overflowMode = overflow;
                        }
                    }
                    // A zero gap, from baselines that coincide, falls back to the one-line height.
                    if (advance <= 0f)
                    {
                        advance = DescriptionHeight;
                    }
                    changed |= lines != block.Lines || !Mathf.Approximately(advance, block.LineAdvance);
                    block.Lines = lines;
                    block.LineAdvance = advance;
                    block.MeasuredText = text;
                }
                if (changed)
                {
                    float listHeight = Layout();
                    Diag.Log($"Hub Settings page: laid out again for the descriptions' lines, list height {listHeight}.");
                }
            }
            catch (Exception e)
            {
                // Blocks keep their last measured counts, one line until a measure succeeds; the
                // warning is given once.
                Kit.WarnOnce("MelviRix.hub.wrap",
                    "The mod hub could not measure its descriptions; they stay on one line. " + e.Message);
            }
        }

        /// <summary>Re-reads every registered label and switch from the live state.</summary>
        internal void Refresh()
        {
            foreach (Action refresh in refreshers)
            {
                refresh();
            }
        }

        // ------------------------------------------------------------------
        // Switch binding: the game's UISwitchButton modes, aimed at one hub view.
        // ------------------------------------------------------------------

        /// <summary>The two on/off words every switch's selector is fixed to:
        /// the language's own OFF/ON.</summary>
        private static string[] OnOff() => new[] { LLBase.L("ui_off"), LLBase.L("ui_on") };

        private void Bind(UISwitchButton row, HubSwitchView sw, Func<string> label, TMP_Text name,
            Action changed = null)
        {
            // OnOff is ordered off, on, so index 1 means on.
            row.Initialize(index =>
            {
                sw.Set(index == 1);
                changed?.Invoke();
            }, OnOff(), sw.Get() ? 1 : 0, "", null, null, true);
            name.text = label();
            // Runs the check mark refresh once, so the mark matches the switch from the start.
            changed?.Invoke();
            refreshers.Add(() =>
            {
                // The selector's own OFF/ON go stale once the game language changes.
                row.ReinitLabels(OnOff());
                row.UpdateField(sw.Get() ? 1 : 0, false);
                // Re-read on every refresh so labels follow a language change.
                name.text = label();
                changed?.Invoke();
            });
        }

        /// <summary>A switch of an icon group: a check box with the switch's icon
        /// beside it; the label is hidden, the icon labels the control.</summary>
        private RectTransform IconCheckbox(UISwitchButton source, RectTransform parent, string name,
            float x, HubSwitchView sw, TMP_Text sample)
        {
            UISwitchButton row = SwitchRow(source, parent, name, x, 0f, IconPairWidth, DescriptionStyle, sample, out TMP_Text nameText);
            nameText.gameObject.SetActive(false);
            // Null when the check box could not be made; the row then stays an ordinary switch,
            // and Bind skips the null.
            System.Action changed = MakeCheckbox(row, sw);
            Bind(row, sw, () => sw.Label(sw.Key), nameText, changed);
            // No feature key bindings on a hub setting, neither pressed nor shown.
            Traverse keys = Traverse.Create(row);
            foreach (string field in new[] { "decreaseKeys", "increaseKeys" })
            {
                // Each key field is written only where the row has it.
                if (keys.Field(field).FieldExists())
                {
                    keys.Field(field).SetValue(Array.Empty<GameKey>());
                }
            }

            var back = row.transform.Find("Back") as RectTransform;
            if (back != null)
            {
                // The box is anchored to the row's left edge with its centre 42 px in. The 24 px
                // box then spans 30 to 54, ending at the row's 54 px width, and the icon is
                // centred 13 px in, left of it.
                back.anchorMin = back.anchorMax = new Vector2(0f, 0.5f);
                back.pivot = new Vector2(0.5f, 0.5f);
                back.anchoredPosition = new Vector2(42f, 0f);
            }
            var iconObject = new GameObject("GK2Hub_SwitchIcon", typeof(RectTransform));
            iconObject.transform.SetParent(row.transform, false);
            var icon = iconObject.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            RectTransform iconRect = (RectTransform)iconObject.transform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.anchoredPosition = new Vector2(13f, 0f);
            void refreshIcon()
            {
                Sprite sprite = sw.Icon();
                icon.sprite = sprite;
                icon.enabled = sprite != null;
                if (sprite != null)
                {
                    // The icon's size comes from the sprite times 1.4, rounded. A 20 x 16 sprite
                    // gives 28 x 22.
                    iconRect.sizeDelta = new Vector2(Mathf.Round(sprite.rect.width * IconScale),
                        Mathf.Round(sprite.rect.height * IconScale));
                }
            }
            refreshIcon();
            // Registered so a changed icon is picked up on the next Refresh.
            refreshers.Add(refreshIcon);
            return (RectTransform)row.transform;
        }

        /// <summary>Turns a switch row into a check box: the arrows and the on/off
        /// words hidden, an empty 24 px box whose mark appears when the switch is on.
        /// A click on the box, or selecting the row, flips the switch.</summary>
        /// <returns>A refresh that shows or hides the mark from the switch's value;
        /// null when the check mark sprite or the row's box is missing.</returns>
        private Action MakeCheckbox(UISwitchButton row, HubSwitchView sw)
        {
            // The search walks every loaded sprite, so it runs once per process. A sprite not
            // found then is never looked for again, and every later row keeps the arrows.
            if (!spritesLookedUp)
            {
                spritesLookedUp = true;
                foreach (Sprite spr in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (spr != null && spr.name == "btn_i-check")
                    {
                        checkOn = spr;
                        break;
                    }
                }
                if (checkOn == null)
                {
                    Kit.WarnOnce("MelviRix.hub.check",
                        "The game's check mark sprites were not found (game update?): feature switches keep the \"< On >\" control.");
                }
            }
            Transform rowTransform = row.transform;
            // Without the sprite or the row's box the row is left as an ordinary switch.
            if (checkOn == null || !(rowTransform.Find("Back") is RectTransform back))
            {
                return null;
            }
            // The left arrow's click sound is read so that a click on the box sounds like an arrow
            // press.
            string sound = rowTransform.Find("ToLeft")?.GetComponent<LazyButton>()?.onClickSound;
            rowTransform.Find("ToLeft")?.gameObject.SetActive(false);
            rowTransform.Find("ToRight")?.gameObject.SetActive(false);
            // Inactive texts are included, so the on/off words stay hidden even if the row shows
            // them again.
            foreach (TMP_Text text in back.GetComponentsInChildren<TMP_Text>(true))
            {
                text.gameObject.SetActive(false);
            }
            back.sizeDelta = new Vector2(CheckBoxSize, CheckBoxSize);
            var markObject = new GameObject("GK2Hub_Check", typeof(RectTransform));
            markObject.transform.SetParent(back, false);
            var mark = markObject.AddComponent<Image>();
            mark.raycastTarget = false;
            mark.sprite = checkOn;
            ((Graphic)mark).SetNativeSize();
            var markRect = (RectTransform)markObject.transform;
            markRect.anchorMin = markRect.anchorMax = markRect.pivot = new Vector2(0.5f, 0.5f);
            markRect.anchoredPosition = Vector2.zero;
            // The mark fits a name line's height at most.
            float s = Mathf.Min(1f, NameHeight / Mathf.Max(markRect.sizeDelta.x, markRect.sizeDelta.y));
            markRect.sizeDelta = new Vector2(Mathf.Round(markRect.sizeDelta.x * s),
                Mathf.Round(markRect.sizeDelta.y * s));
            // The whole box is the switch's button.
            Button hit = back.gameObject.GetComponent<Button>() ?? back.gameObject.AddComponent<Button>();
            hit.transition = Selectable.Transition.None;
            // The box is no Unity navigation stop of its own; gamepad focus goes through the row's
            // navigation item.
            hit.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            Image backImage = back.GetComponent<Image>();
            if (backImage != null)
            {
                // The box image takes the clicks over the whole box.
                backImage.raycastTarget = true;
                hit.targetGraphic = backImage;
            }
            // The click flips the switch like the arrows do, with their sound.
            void toggle()
            {
                // Sets the opposite of the switch's current value, not of the shown mark.
                row.UpdateField(sw.Get() ? 0 : 1, true);
                if (!string.IsNullOrEmpty(sound))
                {
                    LazyAudio.PlayAndForget(sound);
                }
            }
            hit.onClick.AddListener(toggle);
            Traverse.Create(row).Field("gamepadNavigationItem").GetValue<GamepadNavigationItem>()?.OnSelect.AddListener(toggle);
            // Reads the switch live, so the same refresh serves after any change.
            return () => mark.enabled = sw.Get();
        }

        // ------------------------------------------------------------------
        // Gamepad navigation: the blocks' master switch, button and switches
        // each form a line of the up/down chain.
        // ------------------------------------------------------------------

        private void LinkNavigation()
        {
            var navLines = new List<List<GamepadNavigationItem>>();
            void AddNavigationLine(IEnumerable<RectTransform> rows)
            {
                List<GamepadNavigationItem> items = ItemsOf(rows);
                if (items.Count > 0)
                {
                    navLines.Add(items);
                }
            }
            foreach (ModBlock block in blocks)
            {
                if (block.Master != null)
                {
                    AddNavigationLine(new[] { block.Master });
                }
                if (block.Button != null)
                {
                    AddNavigationLine(new[] { block.Button });
                }
                foreach (List<RectTransform> pair in block.Switches)
                {
                    AddNavigationLine(pair);
                }
            }
            Link(navLines);
        }

        private static void Link(List<List<GamepadNavigationItem>> lines)
        {
            // Every item of one line points Down to the first item of the next, and every item of
            // the next points Up to the first of this one. The first line gets no Up and the last
            // no Down. No line may be empty, since [0] is read.
            for (int i = 0; i + 1 < lines.Count; i++)
            {
                foreach (GamepadNavigationItem item in lines[i])
                {
                    item.SetCustomDirectionItem(GUIDirection.Down, lines[i + 1][0], false);
                }
                foreach (GamepadNavigationItem item in lines[i + 1])
                {
                    item.SetCustomDirectionItem(GUIDirection.Up, lines[i][0], false);
                }
            }
        }

        /// <summary>
        /// Inactive items are included, and rows without an item are skipped.
        /// </summary>
        private static List<GamepadNavigationItem> ItemsOf(IEnumerable<RectTransform> rows)
        {
            var result = new List<GamepadNavigationItem>();
            foreach (RectTransform rowRect in rows)
            {
                GamepadNavigationItem item = rowRect != null
                    ? rowRect.GetComponentInChildren<GamepadNavigationItem>(true) : null;
                if (item != null)
                {
                    result.Add(item);
                }
            }
            return result;
        }

        // ------------------------------------------------------------------
        // The per-mod settings window: a copy of the game's "Game Settings" window
        // (its own background, header, close button) hosting a plain list of this
        // mod's switches over the hub's content area.
        // ------------------------------------------------------------------

        internal void OpenModal(HubModView mod)
        {
            if (modal != null || Window == null || source == null)
            {
                return;
            }
            // Taken before the try, so the CloseModal in the catch drops every refresher this
            // window added, even when building fails halfway.
            refresherMark = refreshers.Count;
            try
            {
                var layout = HubWindowBuilder.PickFrame(LazyUI.GetWindow<UIGameSettingsWindow>()
                                                        ?? throw new InvalidOperationException("settings window not available"))
                             ?? throw new InvalidOperationException("settings window has no GenericWindowLayout");
                var host = new GameObject("GK2Hub_ModSettings", typeof(RectTransform));
                // Built while inactive, then shown.
                host.SetActive(false);   // set up unseen, then shown
                host.layer = Window.gameObject.layer;
                host.transform.SetParent(Window.transform, false);
                Stretch((RectTransform)host.transform);
                // Last sibling, so the window draws over the hub.
                host.transform.SetAsLastSibling();
                // Set as soon as the host exists, so a failure later in the build still lets
                // CloseModal find and destroy the partial window.
                modal = host;

                var backdrop = new GameObject("Backdrop", typeof(RectTransform));
                backdrop.transform.SetParent(host.transform, false);
                Stretch((RectTransform)backdrop.transform);
                var image = backdrop.AddComponent<Image>();
                image.color = new Color(0f, 0f, 0f, 0.6f);
                // A 0.6 alpha black layer dims the hub behind the window.
                image.raycastTarget = true;   // blocks the hub beneath while the window stands

                GameObject frame = UnityEngine.Object.Instantiate(layout.gameObject, host.transform, false);
                frame.name = "GenericWIndowLayout";
                HubHost.UniqueIds(frame, "fenvera_hubmod");

                // The window serves this mod only: its body is a plain list of the
                // mod's switches - none of the copied window's own content.
                var content = (RectTransform)(frame.transform.Find("Content")
                                              ?? throw new InvalidOperationException("frame has no Content"));
                // Walks backwards because DestroyImmediate removes the child at once and shifts
                // the later indices down.
                for (int i = content.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(content.GetChild(i).gameObject);
                }
                // The copied fitter and layout group would otherwise resize the body set from the
                // hub's own size below.
                HubWindowBuilder.DestroyAll<ContentSizeFitter>(content.gameObject, true);
                HubWindowBuilder.DestroyAll<VerticalLayoutGroup>(content.gameObject, true);

                // The copy's own size - the hub's content area, not the settings default.
                Vector2 measured = Window.ContentSize;
                // The body is the hub's content area less 64 x 40: a 700 x 500 area gives 636 x
                // 460.
                Vector2 body = new Vector2(Mathf.Round(measured.x - 64f), Mathf.Round(measured.y - 40f));
                content.sizeDelta = body;
                HubWindowBuilder.DestroyAll<LazyPlatformDependentElement>(host, false);
                HubWindowBuilder.DestroyAll<LocalizedSize>(host, false);

                // Header title: the mod's own name.
                Transform headerGroup = frame.transform.Find("Frame/HeaderGroup");
                if (headerGroup == null)
                {
                    throw new InvalidOperationException("frame has no HeaderGroup");
                }
                var headerText = headerGroup.Find("Header")?.GetComponent<TMP_Text>();
                if (headerText != null)
                {
                    headerText.text = mod.Title();
                }
                host.SetActive(true);

                // The copied close button closes this window only.
                var closeButton = headerGroup.Find("CloseButton")?.GetComponent<LazyButton>();
                if (closeButton != null)
                {
                    // A fresh event drops the listeners copied with the button, so it no longer
                    // runs the game window's own close.
                    closeButton.onClick = new Button.ButtonClickedEvent();
                    closeButton.onClick.AddListener(CloseModal);
                }

                var list = HubWindowBuilder.ScrollList(content, "GK2Hub_ModSettingsList", 0f, RowHeight);
                float listHeight = ModalRows(list, mod, body.x - 2f * Pad, out List<List<GamepadNavigationItem>> lines);
                list.sizeDelta = new Vector2(0f, listHeight);
                // The body is at least 96 px and never taller than the space it has. Lists of 300,
                // 40 and 600 px with a 460 px body give 308, 96 and 460; only the last one
                // scrolls.
                float sectionHeight = Mathf.Clamp(Mathf.Round(listHeight + 2f * Pad), 96f, body.y);
                content.sizeDelta = new Vector2(body.x, sectionHeight);
                // The list box owns the measured height.
                if (list.parent?.parent is RectTransform box)
                {
                    HubWindowBuilder.Place(box, 0f, 0f, body.x, sectionHeight);
                }
                // The frame's layout is rebuilt now so it uses the new sizes before focus is
                // placed.
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)frame.transform);
                Link(lines);

                HubWindowBuilder.RemoveNestedCanvases(host);
                foreach (LocalizedLabel localized in host.GetComponentsInChildren<LocalizedLabel>(true))
                {
                    localized.IgnoreLocalize = true;
                }

                // Hiding the page list also makes Relayout skip while this window stands.
                scrollRoot?.SetActive(false);
                // The gamepad focus keeps the focused row in the window's scroll view.
                GamepadNavigationController copiedNavigation = Window.GetComponent<GamepadNavigationController>();
                if (copiedNavigation != null)
                {
                    ScrollRect scrollRect = host.GetComponentInChildren<ScrollRect>();
                    if (scrollRect != null)
                    {
                        HubWindowBuilder.FollowFocus(scrollRect, copiedNavigation);
                    }
                }
                // Called after the page list is hidden and the rows exist, and before focus is
                // set.
                Window.ReinitFromPage();
                if (copiedNavigation != null && LazyInput.IsGamepadActive && lines.Count > 0)
                {
                    // lines holds no empty line, so lines[0][0] exists whenever Count is above
                    // zero.
                    copiedNavigation.SetFocusedItem(lines[0][0]);
                }
                Diag.Log($"Hub: settings window of {mod.Name} opened, {mod.Switches.Count - mod.FirstModalSwitch} switch(es), list height {listHeight} of {body.y}.");
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.modal", $"The mod hub could not open a mod's settings window: {e}");
                // Undoes whatever part of the window was built before the failure.
                CloseModal();
            }
        }

        internal void CloseModal()
        {
            if (modal == null)
            {
                return;
            }
            // The modal's refreshers sit past refresherMark; removing them stops Refresh from
            // touching controls that are about to be destroyed.
            if (refreshers.Count > refresherMark)
            {
                refreshers.RemoveRange(refresherMark, refreshers.Count - refresherMark);
            }
            GameObject host = modal;
            // Cleared before the host goes, so a second CloseModal call returns at once.
            modal = null;
            // Destroy only takes effect at the end of the frame, so the window is hidden right
            // away.
            host.SetActive(false);
            UnityEngine.Object.Destroy(host);   // the frame, backdrop and every control's children
            scrollRoot?.SetActive(true);
            Window?.ReinitFromPage();
        }

        /// <summary>The mod's switches as modal rows: section headings where a
        /// switch's section changes, one check box row per switch, and each group of
        /// adjacent icon switches on one shared row, spread with at least a 12 px gap.</summary>
        private float ModalRows(RectTransform content, HubModView mod, float width,
                                out List<List<GamepadNavigationItem>> lines)
        {
            lines = new List<List<GamepadNavigationItem>>();
            modalSections.Clear();
            // The section for the switches before any heading; it is removed at the end if nothing
            // lands in it.
            modalSections.Add(new List<GamepadNavigationItem>());   // the switches before the first heading
            float y = 0f;
            string lastSection = "";
            for (int i = mod.FirstModalSwitch; i < mod.Switches.Count; i++)
            {
                HubSwitchView sw = mod.Switches[i];
                string section = sw.Section();
                // lastSection is not reset by an empty section, so sections "A", "", "A" give one
                // heading only.
                if (section.Length > 0 && section != lastSection)
                {
                    // No gap above a heading at the very top of the list.
                    if (y > 0f)
                    {
                        y += SectionGap;   // a small gap between sections
                    }
                    TMP_Text heading = HubWindowBuilder.Label(content, "GK2Hub_Section_" + i, SectionStyle, sample, TextAlignmentOptions.BottomLeft);
                    heading.text = section;
                    HubWindowBuilder.Place((RectTransform)heading.transform, Pad, y, width, NameHeight);
                    // The 18 px heading plus 2 px before its rows.
                    y += 20f;
                    lastSection = section;
                    modalSections.Add(new List<GamepadNavigationItem>());
                }
                if (sw.Group != null)
                {
                    // A group's whole run forms one line.
                    int count = 0;
                    // The run starts with this switch, so count is at least 1, and it takes every
                    // following switch with the same Group without checking sections, so a heading
                    // that would fall inside a run is never drawn.
                    while (i + count < mod.Switches.Count && mod.Switches[i + count].Group == sw.Group)
                    {
                        count++;
                    }
                    float available = width - Indent - BoxWidth;
                    // Spreads the controls over the row. With width 628 the room is 628 - 12 - 118
                    // = 498. Three controls get (498 - 162) / 2 = 168 px gaps, five get (498 -
                    // 270) / 4 = 57, and a crowded group falls back to 12. A lone control gets no
                    // gap.
                    float gap = count > 1 ? Mathf.Max(IconPairMinGap, (available - count * IconPairWidth) / (count - 1)) : 0f;
                    var pair = new List<RectTransform>();
                    // The first control starts 16 px in, the same inset as the single switch rows.
                    float keyX = DescriptionHeight;
                    for (int pairIndex = 0; pairIndex < count; pairIndex++, i++)
                    {
                        RectTransform control = IconCheckbox(source, content, "GK2Hub_Icon_" + mod.Name + "_" + i,
                            Mathf.Round(keyX), mod.Switches[i], sample);
                        HubWindowBuilder.Place(control, control.anchoredPosition.x, y, control.sizeDelta.x, RowHeight);
                        pair.Add(control);
                        keyX += IconPairWidth + gap;
                    }
                    // The inner loop leaves i one past the group, and the for loop's own step adds
                    // one more.
                    i--;   // the for loop's own step then lands after the group
                    lines.Add(ItemsOf(pair));
                    modalSections[modalSections.Count - 1].AddRange(lines[lines.Count - 1]);
                    y += RowHeight;
                    continue;
                }
                UISwitchButton switchButton = SwitchRow(source, content, "GK2Hub_Switch_" + mod.Name + "_" + i,
                    DescriptionHeight, y, width - 3f * Pad, DescriptionStyle, sample, out TMP_Text label);
                System.Action refresh = MakeCheckbox(switchButton, sw);
                if (refresh != null)
                {
                    // The check box moves to the row's start, the name beside it.
                    var back = switchButton.transform.Find("Back") as RectTransform;
                    if (back != null)
                    {
                        back.anchoredPosition = new Vector2(-16f, 0f);
                        // The name takes the row's width minus the box and the inset: 628 - 12 -
                        // 24 - 16 = 576 for width 628.
                        HubWindowBuilder.Place((RectTransform)label.transform, 0f, 0f,
                            width - 3f * Pad - CheckBoxSize - DescriptionHeight, RowHeight);
                    }
                }
                Bind(switchButton, sw, () => sw.Label(sw.Key), label, refresh);
                lines.Add(ItemsOf(new[] { (RectTransform)switchButton.transform }));
                modalSections[modalSections.Count - 1].AddRange(lines[lines.Count - 1]);
                y += RowHeight;
            }
            // Empty lines are dropped so Link can always read [0].
            lines.RemoveAll(l => l.Count == 0);
            // Drops the leading section when a heading comes first, and any section whose rows
            // have no navigation item.
            modalSections.RemoveAll(s => s.Count == 0);
            return y;
        }

        /// <summary>Moves the gamepad focus from the current block (or the modal's
        /// section) to the first stop of the following/previous one, clamped at the
        /// ends. True when a navigation controller is there.</summary>
        internal bool JumpHeading(GamepadNavigationController nav, int step)
        {
            if (nav == null)
            {
                return false;
            }
            List<List<GamepadNavigationItem>> sections = modal != null ? modalSections : BlockStops();
            GamepadNavigationItem focused = nav.FocusedItem;
            int index = sections.FindIndex(g => focused != null && g.Contains(focused));
            // Nothing focused, or focus outside every section: a forward jump goes to the first
            // section and a backward one to the last.
            int next = index < 0 ? (step > 0 ? 0 : sections.Count - 1) : index + step;
            // At either end the focus stays where it is, yet the jump still counts as handled.
            if (next < 0 || next >= sections.Count || sections[next].Count == 0)
            {
                return true;
            }
            GamepadNavigationItem target = sections[next][0];
            nav.SetFocusedItem(target);
            return true;
        }

        /// <summary>The page's blocks as focus stops, block by block: each block's
        /// active navigation items.</summary>
        private List<List<GamepadNavigationItem>> BlockStops()
        {
            var result = new List<List<GamepadNavigationItem>>();
            foreach (ModBlock block in blocks)
            {
                var stops = new List<GamepadNavigationItem>();
                void add(RectTransform r)
                {
                    // Without includeInactive, only items on active objects count, so hidden
                    // controls are never jump targets.
                    GamepadNavigationItem item = r != null ? r.GetComponentInChildren<GamepadNavigationItem>() : null;
                    if (item != null && item.isActiveAndEnabled && item.Active && !stops.Contains(item))
                    {
                        stops.Add(item);
                    }
                }
                add(block.Master);
                add(block.Button);
                foreach (List<RectTransform> pair in block.Switches)
                {
                    pair.ForEach(add);
                }
                if (stops.Count > 0)
                {
                    result.Add(stops);
                }
            }
            return result;
        }

        /// <summary>The hub's switch row: a quiet copy of the game's own switch,
        /// its box and arrows moved to the row's right end, the game's name label
        /// hidden and a hub label of <paramref name="nameStyle"/> in its place.</summary>
        private UISwitchButton SwitchRow(UISwitchButton source, RectTransform parent, string name,
                                         float x, float y, float width, string nameStyle, TMP_Text sample,
                                         out TMP_Text nameLabel)
        {
            UISwitchButton row = HubHost.InstantiateQuiet<UISwitchButton>(source, parent, "fenvera_hub_" + name.ToLowerInvariant(), null);
            GameObject rowObject = row.gameObject;
            rowObject.name = name;
            HubWindowBuilder.StripAdaptiveComponents(rowObject);
            rowObject.SetActive(true);
            HubWindowBuilder.Place((RectTransform)rowObject.transform, x, y, width, RowHeight);
            // The box's centre, from the row's right edge: half a box plus one arrow.
            float keys = -(BoxWidth / 2f + ArrowReach);
            var back = rowObject.transform.Find("Back") as RectTransform;
            if (back != null)
            {
                back.anchorMin = back.anchorMax = new Vector2(1f, 0.5f);
                back.pivot = new Vector2(0.5f, 0.5f);
                back.anchoredPosition = new Vector2(keys, 0f);
                back.sizeDelta = new Vector2(BoxWidth, back.sizeDelta.y);
            }
            foreach ((string childName, float sign) in new[] { ("ToLeft", -1f), ("ToRight", 1f) })
            {
                if (rowObject.transform.Find(childName) is RectTransform child)
                {
                    child.anchorMin = child.anchorMax = new Vector2(1f, 0.5f);
                    child.pivot = new Vector2(0.5f, 0.5f);
                    child.anchoredPosition = new Vector2(
                        keys + sign * (BoxWidth / 2f + ArrowReach - child.sizeDelta.x / 2f), 0f);
                }
            }
            rowObject.transform.Find("LeftName")?.gameObject.SetActive(false);
            nameLabel = HubWindowBuilder.Label(rowObject.transform, "GK2Hub_Name", nameStyle, sample, TextAlignmentOptions.MidlineLeft);
            // The name keeps clear of the control column: width - 170.
            HubWindowBuilder.Place((RectTransform)nameLabel.transform, 0f, 0f,
                width - BoxWidth - 2f * ArrowReach - 8f, RowHeight);
            return row;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
