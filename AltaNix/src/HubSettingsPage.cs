using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>
    /// The hub's Settings page: one block per mod with its name, its description, a master
    /// switch on the name's line and/or a Settings button that opens the mod's further
    /// switches in a window cloned from the game settings window's frame. Every switch row
    /// is a clone of the game's own settings switch, rebound to the mod switch's state.
    /// Gamepad focus follows the rows down the page, and JumpHeading moves it between the
    /// page's blocks or the open window's sections.
    /// </summary>
    internal sealed class HubSettingsPage
    {
        /// <summary>
        /// Set after Build; OpenModal does nothing until then.
        /// </summary>
        internal GK2HubWindow Window;

        // Rows styled like the game's settings rows: heights, the game font and colours.
        private const float RowHeight      = 25f;
        private const float DescriptionHeight = 16f; // one description line
        private const float NameHeight     = 18f; // the name row
        private const float SectionGap     = 8f;  // between a section's list and the next
        private const float ModGap         = 12f;
        private const float Pad            = 4f;
        private const float Indent         = 12f;
        private const float BoxWidth       = 118f;
        private const float ArrowReach     = 22f;
        private const string NameStyle         = "small_font_bold-characteristic_value";
        private const string DescriptionStyle  = "small_font-regular_text_3";
        private const string SectionStyle      = "small_font_bold-effects_header"; // the game's section header
        private const int    MaxDescriptionLines = 3;
        private const float  ButtonWidth  = 118f; // the dialog button rows'
        private const float  ButtonHeight = 26f;  // labelled "Settings", opening the modal window
        private const float  IconScale     = 1.4f; // an icon cell's sprite, times its native size
        private const float  IconCellHeight = 30f;
        private const float  IconColumn    = 56f;  // the widest an icon cell gets
        private const float  CheckBoxSize  = 24f;  // the check box's side

        private readonly List<Action> refreshers = new List<Action>();
        private UISwitchButton source;                  // the settings window's switch, cloned per row and rebound
        private TMP_Text sample;                            // a game label carrying the game's font, size, colour and outline
        private GameObject scrollRoot;                      // the settings page's list (and its viewport), hidden while the window is open
        private GameObject modal;                           // the open mod window
        private HubColorPicker picker;                      // the colour picker currently open in the modal, for the Back bubble
        private int refresherMark;
        private RectTransform contentRect;                  // the page's scrolling content, so Relayout can recompute its height
        private readonly List<ModBlock> blocks = new List<ModBlock>();
        private readonly List<List<GamepadNavigationItem>> modalSections = new List<List<GamepadNavigationItem>>();

        internal bool ModalOpen => modal != null;

        // The game's check mark sprite, looked up once.
        private static Sprite checkOn;
        private static bool spritesLookedUp;

        internal static HubSettingsPage Build(RectTransform area, TMP_Text sample)
        {
            UIGameSettingsWindow gameSettings = LazyUI.GetWindow<UIGameSettingsWindow>();
            // Both fields are private to the game window and are read by name. When neither is
            // found, no master rows and no Settings buttons are built, and the page lists names
            // and descriptions only.
            UISwitchButton switchSource = gameSettings != null
                ? Traverse.Create(gameSettings).Field("vSyncButton").GetValue<UISwitchButton>()
                  ?? Traverse.Create(gameSettings).Field("fullscreenButton").GetValue<UISwitchButton>()
                : null;
            if (switchSource == null)
                Kit.WarnOnce("MelviRix.hub.switchsource", "The settings window's switch was not found (game update?): the hub lists the mods without switches.");
            var page = new HubSettingsPage { source = switchSource, sample = sample };

            float width = area.sizeDelta.x - (2 * Pad);
            var scroll = new GameObject("GK2Hub_SettingsScroll", typeof(RectTransform));
            scroll.transform.SetParent(area, false);
            HubWindowBuilder.Place((RectTransform) scroll.transform, 0, 0, area.sizeDelta.x, area.sizeDelta.y);
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(scroll.transform, false);
            RectTransform viewportRect = (RectTransform) viewport.transform;
            Stretch(viewportRect);
            viewport.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            RectTransform contentRect = (RectTransform) content.transform;
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;
            ScrollRect scrollRect = scroll.AddComponent<ScrollRect>();
            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = RowHeight; // mouse wheel steps match the list's entry height
            scrollRect.inertia = false;
            page.contentRect = contentRect;
            page.scrollRoot = scroll;

            List<HubModView> mods = Hub.All();
            HubModView shortcuts = HubShortcuts.View();
            if (shortcuts != null)
                mods.Insert(0, shortcuts); // right under the hub's own switches
            foreach (HubModView mod in mods)
            {
                // A mod's switch 0 is its master and lives on the name row; the switches
                // from FirstModalSwitch on open behind the Settings dialog button.
                HubSwitchView master = !mod.NoMaster && mod.Switches.Count > 0 && switchSource != null
                    ? mod.Switches[0] : null;
                // Count 5 with FirstModalSwitch 1 puts four switches in the window.
                // FirstModalSwitch ≥ Count means no button.
                bool hasDialog = mod.Switches.Count > mod.FirstModalSwitch && switchSource != null;
                var block = new ModBlock
                {
                    // The name row shares one line with the master or the Settings dialog button.
                    TextWidth = (master != null || hasDialog) ? width - BoxWidth - (2 * ArrowReach) - (2 * Pad) : width
                };

                TMP_Text name = HubWindowBuilder.Label(contentRect, "GK2Hub_Name_" + mod.Name, NameStyle, sample, TextAlignmentOptions.TopLeft);
                block.Title = (RectTransform) name.transform;
                page.refreshers.Add(() => name.text = mod.Title());

                TMP_Text text = HubWindowBuilder.Label(contentRect, "GK2Hub_Desc_" + mod.Name, DescriptionStyle, sample, TextAlignmentOptions.TopLeft);
                text.textWrappingMode = TextWrappingModes.Normal; // wraps and may show up to three lines
                text.text = mod.Description();
                block.Description = text;
                page.refreshers.Add(() =>
                {
                    string description = mod.Description();
                    text.text = description;
                    text.gameObject.SetActive(description.Length > 0);
                });

                if (master != null)
                {
                    // The master switch on the name's line; the clone's own name label stays hidden.
                    HubSwitchView sw = master;
                    UISwitchButton masterRow = page.SwitchRow(switchSource, contentRect, "GK2Hub_Mod_" + mod.Name, Pad, 0, width, NameStyle, sample, out TMP_Text masterName);
                    masterName.gameObject.SetActive(false);
                    page.Bind(masterRow, sw, () => mod.Title(), masterName);
                    block.Master = (RectTransform) masterRow.transform;
                }

                if (hasDialog)
                {
                    // A Settings dialog button for the mod's FirstModalSwitch..N switches: opens
                    // them in the modal window.
                    HubModView owner = mod;
                    block.Button = HubWindowBuilder.DialogButton(contentRect, "GK2Hub_ModSettings_" + mod.Guid,
                        HubStrings.Get("tab_settings"), ButtonWidth, ButtonHeight, () => page.OpenModal(owner));
                }

                page.blocks.Add(block);
            }

            float contentHeight = page.Layout();
            page.LinkNavigation();
            Diag.Log($"Hub Settings page: {mods.Count} block(s), list height {contentHeight} of {area.sizeDelta.y}.");
            return page;
        }

        /// <summary>
        /// Lays out the page top to bottom (each mod's name and description on top, the master row or Settings button on the
        /// name's line, full-width switch rows below) and sets the content's height.
        /// </summary>
        private float Layout()
        {
            float y = 0;
            foreach (ModBlock block in blocks)
            {
                bool hasDescription = block.Description.text.Length > 0;
                // Every description line past the first adds the label's own line advance.
                float descriptionHeight = DescriptionHeight + ((block.Lines - 1) * block.LineAdvance);
                // The master row is centred on the name and description together. For example, a
                // 2-line description at a 15 advance gives 18 + 31 = 49, so the 25-tall row sits
                // round((49 − 25) / 2) = 12 below the block's top.
                float nameHeight = NameHeight + (hasDescription ? descriptionHeight : 0);
                HubWindowBuilder.Place(block.Title, Pad, y, block.TextWidth, NameHeight);
                HubWindowBuilder.Place((RectTransform) block.Description.transform, Pad, y + NameHeight, block.TextWidth, descriptionHeight);
                if (block.Master != null)
                    HubWindowBuilder.Place(block.Master, Pad, y + Mathf.Round((nameHeight - RowHeight) / 2f), block.Master.sizeDelta.x, RowHeight);
                if (block.Master == null && block.Button != null)
                {
                    // Without a master the button sits on the name's line.
                    float center = Pad + block.TextWidth + 8 + ArrowReach + (BoxWidth / 2f);
                    HubWindowBuilder.Place(block.Button, Mathf.Round(center - (BoxWidth / 2f)),
                        y + Mathf.Round((nameHeight - ButtonHeight) / 2f), BoxWidth, ButtonHeight);
                    y += Mathf.Max(nameHeight, ButtonHeight);
                }
                else
                    y += Mathf.Max(nameHeight, RowHeight);
                // With both a master and a button, the button takes a line of its own under the
                // name line. That line advances IconCellHeight (30), and the 26-tall button sits 2
                // below its top.
                if (block.Button != null && block.Master != null)
                {
                    float center = Pad + block.TextWidth + 8 + ArrowReach + (BoxWidth / 2f);
                    HubWindowBuilder.Place(block.Button, Mathf.Round(center - (BoxWidth / 2f)), y + 2, BoxWidth, ButtonHeight);
                    y += IconCellHeight;
                }
                foreach (List<RectTransform> row in block.Switches)
                {
                    // Each piece keeps its own x and width.
                    foreach (RectTransform piece in row)
                        HubWindowBuilder.Place(piece, piece.anchoredPosition.x, y, piece.sizeDelta.x, RowHeight);
                    y += RowHeight;
                }
                y += ModGap;
            }

            // The last block's trailing gap is taken off again. Blocks 40 and 30 tall give 40 + 12
            // + 30 + 12 − 12 = 82, and no blocks give 0.
            float contentHeight = Mathf.Max(0, y - ModGap);
            if (contentRect != null)
                contentRect.sizeDelta = new Vector2(0, contentHeight);
            return contentHeight;
        }

        /// <summary>
        /// Measures each shown description's laid-out lines (up to MaxDescriptionLines) and
        /// the label's line advance, and lays the page out again when any of them changed.
        /// </summary>
        internal void Relayout()
        {
            try
            {
                // Nothing is measured while the page is inactive, for example while the mod window
                // hides the list. MeasuredText is left as it was, so the next call on the shown
                // page measures again.
                if (contentRect == null || !contentRect.gameObject.activeInHierarchy)
                    return;
                bool changed = false;
                foreach (ModBlock block in blocks)
                {
                    TMP_Text text = block.Description;
                    // A hidden description measures as "", which keeps it at one line.
                    // MeasuredText starts null, so the first pass measures every block, and
                    // unchanged text is skipped afterwards.
                    string measure = text.gameObject.activeSelf ? text.text : "";
                    if (measure == block.MeasuredText)
                        continue;
                    int lines = 1;
                    float advance = DescriptionHeight;
                    if (measure.Length > 0)
                    {
                        // Overflow is set while measuring so the count reflects the whole text and
                        // not what the current box fits. The finally restores the mode even when
                        // GetTextInfo throws.
                        TextOverflowModes previous = text.overflowMode;
                        text.overflowMode = TextOverflowModes.Overflow;
                        try
                        {
                            TMP_TextInfo info = text.GetTextInfo(measure);
                            lines = Mathf.Clamp(info.lineCount, 1, MaxDescriptionLines);
                            if (info.lineCount > 1)
                                // The label's own line advance.
                                advance = Mathf.Round(Mathf.Abs(info.lineInfo[0].baseline - info.lineInfo[1].baseline));
                        }
                        finally { text.overflowMode = previous; }
                    }
                    // A zero or negative advance falls back to the one-line height, so a
                    // description's box never shrinks below 16.
                    if (advance <= 0) advance = DescriptionHeight;
                    changed |= lines != block.Lines || !Mathf.Approximately(advance, block.LineAdvance);
                    block.Lines = lines;
                    block.LineAdvance = advance;
                    block.MeasuredText = measure;
                }
                // Lines and advances are stored for every block, but Layout runs only when one of
                // them moved.
                if (changed)
                {
                    float height = Layout();
                    Diag.Log($"Hub Settings page: laid out again for the descriptions' lines, list height {height}.");
                }
            }
            catch (Exception e)
            {
                // Blocks measured before the failure keep their new values, and the rest keep
                // their previous ones.
                Kit.WarnOnce("MelviRix.hub.wrap", "The mod hub could not measure its descriptions; they stay on one line. " + e.Message);
            }
        }

        /// <summary>Refreshes the page's titles, descriptions and switch states.</summary>
        internal void Refresh() { foreach (Action refresh in refreshers) refresh(); }

        /// <summary>Binds a clone of the game switch to the mod switch's state and labels it <paramref name="name"/>.</summary>
        private void Bind(UISwitchButton row, HubSwitchView sw, Func<string> label, TMP_Text name,
            Action changed = null)
        {
            // Index 1 is On, matching OnOff's order of off then on.
            row.Initialize(index => { sw.Set(index == 1); changed?.Invoke(); },
                OnOff(), sw.Get() ? 1 : 0, "", null, null, true);
            name.text = label();
            // Run once at bind so the check mark shows the initial state before any refresh.
            changed?.Invoke();
            refreshers.Add(() =>
            {
                // Labels and state are read again on every refresh, so the row follows the mod
                // switch's state when it changes elsewhere.
                row.ReinitLabels(OnOff());
                row.UpdateField(sw.Get() ? 1 : 0, false);
                name.text = label();
                changed?.Invoke();
            });
        }

        /// <summary>
        /// An icon cell's sprite above the cell's check box, scaled IconScale times the
        /// sprite's own native size, refreshed with the page.
        /// </summary>
        private void AddIcon(UISwitchButton row, HubSwitchView sw)
        {
            var icon = new GameObject("GK2Hub_SwitchIcon", typeof(RectTransform));
            icon.transform.SetParent(row.transform, false);
            Image image = icon.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            RectTransform rect = (RectTransform) icon.transform;
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 1);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The icon's centre is 15 below the cell's top, and the box's centre is 12.5 above its
            // bottom. In a 55-tall cell a 24 box spans 30.5 to 54.5, so a 20-px sprite scaled to
            // 28 (1 to 29) clears it.
            rect.anchoredPosition = new Vector2(0, -15);
            void Refresh()
            {
                // The sprite at IconScale times its native size.
                Sprite sprite = sw.Icon();
                image.sprite = sprite;
                image.enabled = sprite != null;
                if (sprite != null)
                    rect.sizeDelta = new Vector2(Mathf.Round(sprite.rect.width * IconScale),
                        Mathf.Round(sprite.rect.height * IconScale));
            }
            Refresh();
            refreshers.Add(Refresh);
        }

        /// <summary>
        /// An icon cell: a clone of the game's switch row turned into a check box, with the
        /// switch's icon above it. Returns the cell's root for the row widths.
        /// </summary>
        private RectTransform IconCell(UISwitchButton source, RectTransform parent, string name, float x, float y, float width, HubSwitchView sw)
        {
            UISwitchButton row = SwitchRow(source, parent, name, x, y, width, DescriptionStyle, sample, out TMP_Text label);
            label.gameObject.SetActive(false); // the icon names the cell
            Action check = MakeCheckbox(row, sw);
            Bind(row, sw, () => sw.Label(sw.Key), label, check);
            // Icon cells take no left/right key tips.
            Traverse cell = Traverse.Create(row);
            // Fields that don't exist are left alone.
            foreach (string field in new[] { "decreaseKeys", "increaseKeys" })
                if (cell.Field(field).FieldExists()) cell.Field(field).SetValue(Array.Empty<GameKey>());
            RectTransform root = (RectTransform) row.transform;
            // 55 is the height ModalRows advances for a row of icon cells.
            HubWindowBuilder.Place(root, x, y, width, 55);
            // The check box at the cell's bottom centre, under the icon.
            if (row.transform.Find("Back") is RectTransform cellBack)
            {
                cellBack.anchorMax = cellBack.anchorMin = new Vector2(0.5f, 0);
                cellBack.pivot = new Vector2(0.5f, 0.5f);
                cellBack.anchoredPosition = new Vector2(0, 25 / 2f);
            }
            AddIcon(row, sw);
            return root;
        }

        /// <summary>
        /// Turns a switch row into a check box: hides its arrows and the Back box's texts, shrinks
        /// the Back box to CheckBoxSize with the game's check mark inside, and makes clicking it
        /// (or selecting the row with the gamepad) flip the switch. Returns the action that shows
        /// the mark for the current state, or null when the sprite or the Back box is missing.
        /// </summary>
        private Action MakeCheckbox(UISwitchButton row, HubSwitchView sw)
        {
            // The lookup runs once per process and is shared by every page. When the sprite isn't
            // found, it is not looked for again, and every switch keeps the game's arrow control.
            if (!spritesLookedUp)
            {
                spritesLookedUp = true;
                // The game's own check mark sprite, found once by name.
                foreach (Sprite candidate in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (candidate != null && candidate.name == "btn_i-check") { checkOn = candidate; break; }
                if (checkOn == null)
                    Kit.WarnOnce("MelviRix.hub.check", "The game's check mark sprites were not found (game update?): feature switches keep the \"< On >\" control.");
            }
            Transform parent = row.transform;
            // A null return leaves the row as the game's On/Off switch, and Bind then has no mark
            // to update.
            if (checkOn == null || parent.Find("Back") is not RectTransform back) return null;
            // The arrow's click sound is read before the arrows are hidden, so the box plays the
            // same sound.
            string sound = parent.Find("ToLeft")?.GetComponent<LazyButton>()?.onClickSound;
            parent.Find("ToLeft")?.gameObject.SetActive(false);
            parent.Find("ToRight")?.gameObject.SetActive(false);
            foreach (TMP_Text label in back.GetComponentsInChildren<TMP_Text>(true))
                label.gameObject.SetActive(false); // the box shows only the check
            back.sizeDelta = new Vector2(CheckBoxSize, CheckBoxSize);
            var mark = new GameObject("GK2Hub_Check", typeof(RectTransform));
            mark.transform.SetParent(back, false);
            Image image = mark.AddComponent<Image>();
            image.raycastTarget = false;
            image.sprite = checkOn;
            image.SetNativeSize();
            // No larger than NameHeight.
            RectTransform rect = (RectTransform) mark.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // The mark is only ever shrunk. A 36×24 sprite scales by 18/36 to 18×12, while a 12×12
            // one stays as it is.
            float ratio = Mathf.Min(1f, NameHeight / Mathf.Max(rect.sizeDelta.x, rect.sizeDelta.y));
            rect.sizeDelta = new Vector2(Mathf.Round(rect.sizeDelta.x * ratio), Mathf.Round(rect.sizeDelta.y * ratio));
            UnityEngine.UI.Button button = back.gameObject.GetComponent<UnityEngine.UI.Button>()
                ?? back.gameObject.AddComponent<UnityEngine.UI.Button>();
            button.transition = Selectable.Transition.None;
            // Unity's own navigation is switched off so the box adds no stop of its own. The
            // gamepad reaches it through the row's GamepadNavigationItem.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // The box's own image takes the clicks.
            Image backImage = back.GetComponent<Image>();
            if (backImage != null)
            {
                backImage.raycastTarget = true;
                button.targetGraphic = backImage;
            }
            UnityAction toggle = () =>
            {
                // The index passed is the opposite of the current state. Passing true lets the
                // Initialize callback set the mod switch and redraw the mark.
                row.UpdateField(sw.Get() ? 0 : 1, true);
                if (!string.IsNullOrEmpty(sound)) LazyAudio.PlayAndForget(sound);
            };
            button.onClick.AddListener(toggle);
            GamepadNavigationItem nav = Traverse.Create(row).Field("gamepadNavigationItem").GetValue<GamepadNavigationItem>();
            // Selecting the row with the gamepad flips the switch just as clicking the box does.
            nav?.OnSelect.AddListener(toggle);
            return () => image.enabled = sw.Get();
        }

        /// <summary>Collects the page's rows' navigation items line by line and links them vertically.</summary>
        private void LinkNavigation()
        {
            var lines = new List<List<GamepadNavigationItem>>();
            foreach (ModBlock block in blocks)
            {
                // The order matches Layout's order from top to bottom, so Up and Down follow the
                // screen.
                if (block.Master != null) AccountRow(new[] { block.Master }, ref lines);
                if (block.Button != null) AccountRow(new[] { block.Button }, ref lines);
                foreach (List<RectTransform> row in block.Switches) AccountRow(row, ref lines);
            }
            Link(lines);
        }

        /// <summary>
        /// Links the lines vertically: each stop's Down goes to the next line's first stop, its Up
        /// to the previous line's first; a lone switch row keeps Left and Right on itself.
        /// </summary>
        private static void Link(List<List<GamepadNavigationItem>> lines)
        {
            foreach (List<GamepadNavigationItem> row in lines)
                if (row.Count == 1 && row[0].GetComponentInParent<UISwitchButton>() != null)
                {
                    row[0].SetCustomDirectionItem(GUIDirection.Left, row[0], false);
                    row[0].SetCustomDirectionItem(GUIDirection.Right, row[0], false);
                }
            // Every line is non-empty here: AccountRow adds only lines with stops, and ModalRows
            // drops empty ones. The first line's Up and the last line's Down are left unset.
            for (int line = 0; line + 1 < lines.Count; line++)
            {
                foreach (GamepadNavigationItem item in lines[line])
                    item.SetCustomDirectionItem(GUIDirection.Down, lines[line + 1][0], false);
                foreach (GamepadNavigationItem item in lines[line + 1])
                    item.SetCustomDirectionItem(GUIDirection.Up, lines[line][0], false);
            }
        }

        /// <summary>The rows' gamepad navigation items, in order.</summary>
        private static List<GamepadNavigationItem> ItemsOf(IEnumerable<RectTransform> rows)
        {
            var items = new List<GamepadNavigationItem>();
            foreach (RectTransform row in rows)
                if (row != null && row.GetComponentInChildren<GamepadNavigationItem>(true) is GamepadNavigationItem nav)
                    items.Add(nav);
            return items;
        }

        /// <summary>Adds the rows' navigation items as one line, if they have any.</summary>
        private static void AccountRow(IEnumerable<RectTransform> rows, ref List<List<GamepadNavigationItem>> lines)
        {
            var items = new List<GamepadNavigationItem>();
            foreach (RectTransform row in rows)
                if (row != null && row.GetComponentInChildren<GamepadNavigationItem>(true) is GamepadNavigationItem nav)
                    items.Add(nav);
            if (items.Count > 0) lines.Add(items);
        }

        /// <summary>
        /// Opens the mod's switches from FirstModalSwitch on in a window: a clone of the game
        /// settings window's frame, titled with the mod's name, over a dimmed backdrop; the page
        /// is hidden meanwhile.
        /// </summary>
        internal void OpenModal(HubModView mod)
        {
            // Only one window at a time, and nothing opens until Window is assigned and a switch
            // to clone exists.
            if (modal != null || Window == null || source == null) return;
            // Everything Bind and AddIcon register from here on belongs to the window. CloseModal
            // cuts the refreshers back to this count, so the mark is taken before the try and a
            // failed open is also trimmed.
            refresherMark = refreshers.Count;
            try
            {
                GenericWindowLayout frame = HubWindowBuilder.PickFrame(LazyUI.GetWindow<UIGameSettingsWindow>()
                    ?? throw new InvalidOperationException("settings window not available"))
                    ?? throw new InvalidOperationException("settings window has no GenericWindowLayout");
                var holder = new GameObject("GK2Hub_ModSettings", typeof(RectTransform));
                // Kept inactive while the clone is stripped, then activated before it is retitled
                // (activation localises the copied header) and the close button and rows are set up.
                holder.SetActive(false); // quiet until the window is complete
                holder.layer = Window.gameObject.layer;
                holder.transform.SetParent(Window.transform, false);
                Stretch((RectTransform) holder.transform);
                holder.transform.SetAsLastSibling(); // over the page
                // Set before anything that can throw, so the catch's CloseModal finds the holder
                // and destroys the half-built window.
                modal = holder;

                var backdrop = new GameObject("Backdrop", typeof(RectTransform));
                backdrop.transform.SetParent(holder.transform, false);
                Stretch((RectTransform) backdrop.transform);
                Image dim = backdrop.AddComponent<Image>();
                dim.color = new Color(0, 0, 0, 0.6f);
                dim.raycastTarget = true;

                // The settings window's own frame, filled with the mod's rows.
                GameObject clone = UnityEngine.Object.Instantiate(((Component) frame).gameObject, holder.transform, false);
                clone.name = "GenericWIndowLayout";
                HubHost.UniqueIds(clone, "fenvera_hubmod");
                RectTransform content = (RectTransform) (clone.transform.Find("Content") ?? throw new InvalidOperationException("frame has no Content"));
                // Clear the popup content container before any hub-owned children
                // are added. Keep this before the copied rows are populated.
                for (int i = content.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(content.GetChild(i).gameObject);
                // The fitter and layout group are removed so the rows' manual positions hold.
                HubWindowBuilder.DestroyAll<ContentSizeFitter>(content.gameObject, true);
                HubWindowBuilder.DestroyAll<VerticalLayoutGroup>(content.gameObject, true);

                Vector2 windowSize = Window.ContentSize;
                // For example, an 800×500 window gives a 736×460 content area.
                Vector2 contentSize = new Vector2(Mathf.Round(windowSize.x - 64), Mathf.Round(windowSize.y - 40)); // the frame's own margins
                content.sizeDelta = contentSize;

                // Platform- and language-dependent sizing would undo the placement below.
                HubWindowBuilder.DestroyAll<LazyPlatformDependentElement>(holder, false);
                HubWindowBuilder.DestroyAll<LocalizedSize>(holder, false);

                holder.SetActive(true);
                // The window's title is the mod's.
                Transform header = (clone.transform.Find("Frame/HeaderGroup")) ?? throw new InvalidOperationException("frame has no HeaderGroup");
                if (header.Find("Header")?.GetComponent<TMP_Text>() is TMP_Text title)
                    title.text = mod.Title();

                if (header.Find("CloseButton")?.GetComponent<LazyButton>() is LazyButton closeButton)
                {
                    // A fresh event drops the cloned button's own listeners, so the button only
                    // closes this window.
                    closeButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                    closeButton.onClick.AddListener(new UnityAction(CloseModal));
                }

                RectTransform list = HubWindowBuilder.ScrollList(content, "GK2Hub_ModSettingsList", 0, RowHeight);
                float listHeight = ModalRows(list, mod, contentSize.x - (2 * Pad), out List<List<GamepadNavigationItem>> lines);
                list.sizeDelta = new Vector2(0, listHeight);

                // A 200-tall list gets a 208-tall content area, a 40-tall list is raised to 96,
                // and a 600-tall one is capped at 460 and scrolls.
                float contentHeight = Mathf.Clamp(Mathf.Round(listHeight + SectionGap), 96, contentSize.y);
                content.sizeDelta = new Vector2(contentSize.x, contentHeight);
                if (list.parent?.parent is RectTransform scroll) HubWindowBuilder.Place(scroll, 0, 0, contentSize.x, contentHeight);

                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform) clone.transform);
                Link(lines);

                HubWindowBuilder.RemoveNestedCanvases(holder);

                // The rows' texts are set by the hub, not by the game's localization.
                foreach (LocalizedLabel label in holder.GetComponentsInChildren<LocalizedLabel>(true))
                    label.IgnoreLocalize = true;

                scrollRoot?.SetActive(false);
                var controller = Window.GetComponent<GamepadNavigationController>();
                if (controller != null)
                {
                    if (holder.GetComponentInChildren<ScrollRect>() is ScrollRect scrollRect)
                        HubWindowBuilder.FollowFocus(scrollRect, controller);
                }
                Window.ReinitFromPage();
                // picker is the last colour picker ModalRows built; it is null when the mod has
                // none.
                if (picker != null) picker.Attach(controller);
                // Move the gamepad focus onto the first row when a gamepad drives the UI.
                if (controller != null && LazyInput.IsGamepadActive && lines.Count > 0)
                    controller.SetFocusedItem(lines[0][0]);
                Diag.Log($"Hub: settings window of {mod.Name} opened, {mod.Switches.Count - mod.FirstModalSwitch} switch(es), list height {listHeight} of {contentSize.y}.");
            }
            catch (Exception e)
            {
                Kit.WarnOnce("MelviRix.hub.modal", $"The mod hub could not open a mod's settings window: {e}");
                // Also trims the refreshers, since the mark was taken before the try.
                CloseModal();
            }
        }
        /// <summary>Back while a picker is open goes to the picker; false when none is open.</summary>
        internal bool PickerBack() => picker != null && picker.Back();

        /// <summary>The Select key tip for the open picker's focused square; null without one.</summary>
        internal LazyGameKeyTip PickerTip()
        {
            if (picker == null || modal == null || !picker.SquareFocused) return null;
            return new LazyGameKeyTip(GameKey.Select, HubStrings.Get(picker.Picking ? "tip_done" : "tip_pick"), true, true, false);
        }

        internal void CloseModal()
        {
            if (modal == null) return;
            // Drop the copied rows' updater so a later refresh pass cannot touch destroyed items.
            if (refreshers.Count > refresherMark) refreshers.RemoveRange(refresherMark, refreshers.Count - refresherMark);
            GameObject holder = modal;
            // Cleared before Destroy because Destroy only takes effect at the end of the frame.
            // ModalOpen turns false and OpenModal is allowed again at once, and SetActive(false)
            // hides the holder now.
            modal = null;
            picker = null;
            holder.SetActive(false);
            UnityEngine.Object.Destroy(holder);
            scrollRoot?.SetActive(true);
            Window?.ReinitFromPage(); // focus follows the page again
        }

        /// <summary>
        /// Builds the mod's window rows from FirstModalSwitch on into <paramref name="content"/>,
        /// top to bottom: section headings, colour pickers, rows of icon cells and check box rows.
        /// Returns their height; <paramref name="lines"/> gets each row's gamepad stops and
        /// modalSections the stops per section.
        /// </summary>
        private float ModalRows(RectTransform content, HubModView mod, float width, out List<List<GamepadNavigationItem>> lines)
        {
            lines = new List<List<GamepadNavigationItem>>();
            modalSections.Clear();
            // Section 0 collects stops placed before any heading, and it is dropped when empty.
            modalSections.Add(new List<GamepadNavigationItem>()); // stops above the first heading

            float height = 0;
            string section = "";
            for (int index = mod.FirstModalSwitch; index < mod.Switches.Count; index++)
            {
                HubSwitchView sw = mod.Switches[index];
                string current = sw.Section();
                // A heading appears only for a non-empty section that differs from the previous
                // switch's. A switch with no section stays under the last heading.
                if (current.Length > 0 && current != section)
                {
                    // The gap goes in only when something is already above.
                    if (height > 0) height += SectionGap;
                    TMP_Text header = HubWindowBuilder.Label(content, "GK2Hub_Section_" + index, SectionStyle, sample, TextAlignmentOptions.BottomLeft);
                    header.text = current;
                    HubWindowBuilder.Place((RectTransform) header.transform, Pad, height, width, NameHeight);
                    height += 20;
                    section = current;
                    modalSections.Add(new List<GamepadNavigationItem>());
                }

                if (sw.Color != null)
                {
                    // A colour switch: the hub's colour picker, styled with the game switch's
                    // Back image and focus frame, each of its stops a line of its own.
                    Image back = source.transform.Find("Back")?.GetComponent<Image>();
                    GamepadNavigationItem colorNav = Traverse.Create(source).Field("gamepadNavigationItem").GetValue<GamepadNavigationItem>();
                    GameObject focusFrame = colorNav?.focusFrame;
                    picker = HubColorPicker.Build(content, "GK2Hub_Color_" + mod.Name + "_" + index, DescriptionHeight, height + 2, sw.Color, sample, back, focusFrame, Window, DescriptionStyle);
                    foreach (GamepadNavigationItem stop in picker.Stops)
                    {
                        lines.Add(new List<GamepadNavigationItem> { stop });
                        modalSections[modalSections.Count - 1].Add(stop);
                    }
                    height += 118;
                    continue;
                }

                if (sw.Group != null)
                {
                    // Consecutive switches of one group share a row of icon cells.
                    int count = 1;
                    // A group's run ends at the first switch of another group or at any colour
                    // switch. For 3 cells in a 400-wide list, floor(388 / 3) = 129 is capped to
                    // 56, and the first cell starts at round(16 − 16) = 0.
                    while (index + count < mod.Switches.Count && mod.Switches[index + count].Group == sw.Group
                        && mod.Switches[index + count].Color == null) count++;
                    float cell = Mathf.Min(IconColumn, Mathf.Floor((width - Indent) / count));
                    float center = Mathf.Round(DescriptionHeight - ((cell - CheckBoxSize) / 2f));
                    var row = new List<RectTransform>();
                    for (int column = 0; column < count; column++)
                        row.Add(IconCell(source, content, $"GK2Hub_Icon_{mod.Name}_{index}", center + column * cell, height, cell, mod.Switches[index++]));
                    // The inner loop already advanced index past the row, and the for loop's ++
                    // would skip one more.
                    index--; // the last cell belongs to the row
                    lines.Add(ItemsOf(row));
                    modalSections[modalSections.Count - 1].AddRange(lines[lines.Count - 1]);
                    height += 55;
                    continue;
                }

                // A plain switch: a check box row with the switch's label.
                UISwitchButton switchRow = SwitchRow(source, content, "GK2Hub_Switch_" + mod.Name + "_" + index,
                    DescriptionHeight, height, width - Indent, DescriptionStyle, sample, out TMP_Text name);
                Action check = MakeCheckbox(switchRow, sw);
                if (check != null && switchRow.transform.Find("Back") is RectTransform nameBack)
                {
                    // The name then takes width − 12 − 24 − 16, i.e. width − 52.
                    nameBack.anchoredPosition = new Vector2(-16, 0);
                    HubWindowBuilder.Place((RectTransform) name.transform, 0, 0,
                        width - Indent - CheckBoxSize - DescriptionHeight, RowHeight);
                }
                Bind(switchRow, sw, () => sw.Label(sw.Key), name, check);
                lines.Add(ItemsOf(new[] { (RectTransform) switchRow.transform }));
                modalSections[modalSections.Count - 1].AddRange(lines[lines.Count - 1]);
                height += RowHeight;
            }

            // Rows and sections without a gamepad stop take no part in navigation.
            lines.RemoveAll(l => l.Count == 0);
            modalSections.RemoveAll(s => s.Count == 0);
            return height;
        }

        /// <summary>
        /// Moves the gamepad focus to the first stop of the previous/next block on the page, or
        /// section in the open window; false without a navigation controller.
        /// </summary>
        internal bool JumpHeading(GamepadNavigationController nav, int step)
        {
            if (nav == null) return false;
            List<List<GamepadNavigationItem>> stops = modal != null ? modalSections : BlockStops();
            GamepadNavigationItem focused = nav.FocusedItem;
            int current = stops.FindIndex(s => focused != null && s.Contains(focused));
            // With nothing in a list focused, forward goes to the first list and back to the last.
            int target = current < 0 ? (step > 0 ? 0 : stops.Count - 1) : current + step;
            // Past either end, or with no lists at all, the focus stays put but the call still
            // counts as handled.
            if (target < 0 || target >= stops.Count || stops[target].Count == 0) return true;
            GamepadNavigationItem destination = stops[target][0];
            nav.SetFocusedItem(destination);
            return true;
        }

        /// <summary>Each block's active stops in order (master, button, switch rows); blocks without any are left out.</summary>
        private List<List<GamepadNavigationItem>> BlockStops()
        {
            var result = new List<List<GamepadNavigationItem>>();
            foreach (ModBlock block in blocks)
            {
                List<GamepadNavigationItem> stops = new List<GamepadNavigationItem>();
                void Add(RectTransform row)
                {
                    GamepadNavigationItem nav = row != null ? row.GetComponentInChildren<GamepadNavigationItem>() : null;
                    // Only active, enabled stops count, each once, so hidden rows cannot become
                    // jump targets.
                    if (nav != null && ((Behaviour) nav).isActiveAndEnabled && nav.Active && !stops.Contains(nav)) stops.Add(nav);
                }
                Add(block.Master);
                Add(block.Button);
                foreach (List<RectTransform> row in block.Switches) row.ForEach(Add);
                if (stops.Count > 0) result.Add(stops);
            }
            return result;
        }

        private static string[] OnOff() { return new[] { LLBase.L("ui_off"), LLBase.L("ui_on") }; }

        /// <summary>One settings-style row: a clone of the game's switch with its own name label on the left.</summary>
        private UISwitchButton SwitchRow(UISwitchButton source, RectTransform parent, string name, float x, float y, float width,
            string nameStyle, TMP_Text sample, out TMP_Text nameLabel)
        {
            UISwitchButton row = HubHost.InstantiateQuiet(source, parent, "fenvera_hub_" + name.ToLowerInvariant(), null);
            GameObject rowObject = row.gameObject;
            rowObject.name = name;
            HubWindowBuilder.StripAdaptiveComponents(rowObject);
            rowObject.SetActive(true);
            HubWindowBuilder.Place((RectTransform) rowObject.transform, x, y, width, RowHeight);
            // The switch's box and arrows anchored to the row's right end.
            const float backCenterX = -81f;
            if (rowObject.transform.Find("Back") is RectTransform back)
            {
                back.anchorMax = back.anchorMin = new Vector2(1, 0.5f);
                back.pivot = new Vector2(0.5f, 0.5f);
                back.anchoredPosition = new Vector2(backCenterX, 0);
                back.sizeDelta = new Vector2(BoxWidth, back.sizeDelta.y);
            }
            foreach ((string child, float placement) in new[] { ("ToLeft", -1f), ("ToRight", 1f) })
            {
                if (rowObject.transform.Find(child) is RectTransform direction)
                {
                    direction.anchorMax = direction.anchorMin = new Vector2(1, 0.5f);
                    direction.pivot = new Vector2(0.5f, 0.5f);
                    // Each arrow's outer edge lands 162 from centre to centre's far side. A
                    // 20-wide arrow is centred at −152 or −10, so the right arrow ends on the
                    // row's right edge. The name box, width − 170, then ends 8 before the left
                    // arrow.
                    direction.anchoredPosition = new Vector2(backCenterX + placement * (81 - (direction.sizeDelta.x / 2f)), 0);
                }
            }
            rowObject.transform.Find("LeftName")?.gameObject.SetActive(false);

            // The name box fills the row left of the switch's box and arrows.
            nameLabel = HubWindowBuilder.Label(rowObject.transform, "GK2Hub_Name", nameStyle, sample, TextAlignmentOptions.MidlineLeft);
            HubWindowBuilder.Place((RectTransform) nameLabel.transform, 0, 0,
                width - BoxWidth - (2 * ArrowReach) - (2 * Pad), RowHeight);
            return row;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private sealed class ModBlock
        {
            internal RectTransform Title;
            internal TMP_Text Description;
            internal RectTransform Master;
            internal RectTransform Button;
            internal float TextWidth;
            /// <summary>
            /// null until the first Relayout, so that call measures every block.
            /// </summary>
            internal string MeasuredText; // Relayout's measurement key
            internal readonly List<List<RectTransform>> Switches = new List<List<RectTransform>>();
            // The description's laid-out lines and line advance, from Relayout.
            internal int Lines = 1;
            internal float LineAdvance = DescriptionHeight;
        }
    }
}
