using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UIExtensions = UnityEngine.UI.UIExtensions;

namespace StockLimits
{
    // The Production tab of the selected station. One row per item the station makes, with
    // [- max +] to set how much of it and [Pause|Destroy] for what to do with the rest.
    // When the production has been stopped because storage fills up, a line at the top says why.
    internal sealed class LimitsPanel : MonoBehaviour
    {
        // Whether a controller's focus shows the tooltips.
        internal static bool PadTips = true;
        // The panel borders and row layout, for this panel's 294x199.
        const float Pad = 8f;
        const float HeaderHeight = 24f;
        const float RowHeight = 48f;
        const float RowHeightWithMode = 54f;
        const float ControlLine = 23f;            // one control line
        const float FirstControl = 14f;           // the Limit control's centre, rows with more controls
        const float SectionHeaderHeight = 22f;
        const float CellSize = 42f;
        const float FooterHeight = 26f;
        const float ButtonHeight = 20f;
        const float ButtonWidth = 64f;

        static TextStyle HeaderStyle { get { return UiKit.Style("small_font_bold-zombie_content_header"); } }
        static TextStyle TextStyle { get { return UiKit.Style("small_font-regular_text_3"); } }
        // The stock count's style.
        static TextStyle ValueStyle { get { return UiKit.Style("small_font_bold-characteristic_value") ?? TextStyle; } }
        const float RefreshSeconds = 0.5f;   // the counts change without a UI refresh of our own
        const int MaxLimit = 99999;

        float width = 294f;
        float rowsWidth = 294f;
        RectTransform viewport;
        RectTransform content;
        TextMeshProUGUI title;
        TextMeshProUGUI status;
        string statusTip;
        GamepadNavigationItem statusNav;
        TextMeshProUGUI empty;
        readonly List<Row> rows = new List<Row>();
        readonly List<GameObject> rowObjects = new List<GameObject>();
        WgoData workplace;
        float nextRefresh;
        RectTransform scrollbar;
        float scrollbarWidth;
        ScrollRect scrollRect;
        LazyButton copyButton;
        LazyButton pasteButton;

        sealed class Row
        {
            internal OutputInfo Info;
            internal bool Trimmable;
            internal bool ShowMode;                 // only items that can keep coming back get the Pause/Destroy choice
            internal UIItemCell Cell;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Stock;
            internal ArrowControl Limit;
            internal ArrowControl Mode;
            internal ArrowControl MadeFrom;
            internal readonly List<string> Recipes = new List<string>();  // the queueable recipes the station holds for this item
            internal bool ShowRecipe { get { return Recipes.Count > 1; } }
            internal int LastStock = -1;
            internal bool LastReached;
        }

        // Copy/Paste's clipboard: the rows of the panel it was copied from, one limit each.
        // A limit's number means the same to any station that makes the item, so paste is that
        // list, aimed at the other station's rows.
        static List<KeyValuePair<string, LimitSetting>> clipboard;
        static string clipboardFrom = "";
        static int clipboardStoreVersion = -1;

        internal static LimitsPanel Create(Transform parent)
        {
            GameObject root = new GameObject("StockLimits_ProductionPanel", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            UiKit.Stretch((RectTransform)root.transform);
            LimitsPanel panel = root.AddComponent<LimitsPanel>();
            panel.Build();
            root.SetActive(false);
            return panel;
        }

        void Build()
        {
            title = UiKit.CreateLabel(transform, "Title", HeaderStyle, null, TMPro.TextAlignmentOptions.CaplineLeft);
            status = UiKit.CreateLabel(transform, "Status", TextStyle, null, TMPro.TextAlignmentOptions.CaplineRight);
            // The status line's tooltip says why the station waits; a controller reaches it
            // through its own navigation item.
            UIMouseTooltip.AttachCustom(status.gameObject, () =>
            {
                if (statusTip != null) UITooltip.ShowSimpleInfo(status.transform, UiKit.Tip(statusTip));
            }, true);
            if (PadTips)
            {
                statusNav = status.gameObject.GetComponent<GamepadNavigationItem>()
                            ?? status.gameObject.AddComponent<GamepadNavigationItem>();
                statusNav.Active = false;
                FocusTip(statusNav, status.rectTransform, () => statusTip);
            }

            // A viewport with a scroll rect inside: a station's outputs can outgrow the panel.
            GameObject viewportObj = new GameObject("StockLimits_Viewport", typeof(RectTransform));
            viewportObj.transform.SetParent(transform, false);
            viewport = (RectTransform)viewportObj.transform;
            viewportObj.AddComponent<RectMask2D>();
            viewportObj.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            ScrollRect scroll = viewportObj.AddComponent<ScrollRect>();
            scrollRect = scroll;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = ButtonHeight;

            GameObject contentObj = new GameObject("StockLimits_Rows", typeof(RectTransform));
            contentObj.transform.SetParent(viewport, false);
            content = (RectTransform)contentObj.transform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            scroll.viewport = viewport;
            scroll.content = content;
            TryAddScrollbar(scroll);

            empty = UiKit.CreateLabel(viewport, "Empty", TextStyle, null, TMPro.TextAlignmentOptions.Center);
            empty.textWrappingMode = TextWrappingModes.Normal;
            UiKit.Stretch(empty.rectTransform);

            copyButton = CreateButton("Copy", Strings.Get("copy"), Copy,
                () => Strings.Get("tt_copy"));
            pasteButton = CreateButton("Paste", Strings.Get("paste"), Paste,
                () => clipboard == null ? Strings.Get("tt_paste_empty")
                                        : Strings.Format("tt_paste", clipboardFrom));
        }

        // A copy of the dialog window's button, with a local action and a tooltip; the copy's
        // dialog behaviour is stripped off.
        LazyButton CreateButton(string name, string text, Action onClick, Func<string> tip)
        {
            try
            {
                UIDialogWindow dialog = LazyUI.GetWindow<UIDialogWindow>();
                UIDialogWindowButton source = dialog == null ? null
                    : Traverse.Create(dialog).Field("buttonPrefab").GetValue<UIDialogWindowButton>();
                if (source == null)
                {
                    Kit.WarnOnce("StockLimits.button",
                        "The game's dialog button was not found (game update?): the Production tab has no Copy/Paste buttons.");
                    return null;
                }
                LazyButton lazy = null;
                TMP_Text label = null;
                GameObject obj = HubHost.InstantiateQuiet(source.gameObject, transform,
                    "StockLimits_btn_" + name, copy =>
                    {
                        // Read the button's parts, then take the dialog behaviour off.
                        UIDialogWindowButton dialogButton = copy.GetComponent<UIDialogWindowButton>();
                        Traverse wrap = Traverse.Create(dialogButton);
                        lazy = wrap.Field("lazyButton").GetValue<LazyButton>();
                        label = wrap.Field("label").GetValue<TextMeshProUGUI>();
                        wrap.Field("mouseObj").GetValue<GameObject>()?.SetActive(true);
                        wrap.Field("gamepadObj").GetValue<GameObject>()?.SetActive(false);
                        UnityEngine.Object.DestroyImmediate(dialogButton);
                    });
                obj.name = "StockLimits_" + name + "Button";
                HubWindowBuilder.StripAdaptiveComponents(obj);
                // The prefab's layout leftovers would keep its own height and placement.
                foreach (LayoutElement element in obj.GetComponentsInChildren<LayoutElement>(true))
                    UnityEngine.Object.DestroyImmediate(element);
                foreach (ContentSizeFitter fitter in obj.GetComponentsInChildren<ContentSizeFitter>(true))
                    UnityEngine.Object.DestroyImmediate(fitter);
                foreach (LayoutGroup group in obj.GetComponentsInChildren<LayoutGroup>(true))
                    UnityEngine.Object.DestroyImmediate(group);
                obj.SetActive(true);
                if (label != null)
                {
                    label.text = text;
                    // Each wrapper up to the button and the text itself fill their parent.
                    for (Transform up = label.transform.parent;
                         up != null && up != obj.transform; up = up.parent)
                        if (up is RectTransform wrapper)
                        {
                            wrapper.anchorMin = Vector2.zero;
                            wrapper.anchorMax = Vector2.one;
                            wrapper.pivot = new Vector2(0.5f, 0.5f);
                            wrapper.offsetMin = Vector2.zero;
                            wrapper.offsetMax = Vector2.zero;
                        }
                    RectTransform textRect = label.rectTransform;
                    textRect.anchorMin = Vector2.zero;
                    textRect.anchorMax = Vector2.one;
                    textRect.pivot = new Vector2(0.5f, 0.5f);
                    textRect.offsetMin = new Vector2(4f, 0f);
                    textRect.offsetMax = new Vector2(-4f, 0f);
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    label.overflowMode = TextOverflowModes.Overflow;
                    label.horizontalAlignment = HorizontalAlignmentOptions.Center;
                }
                if (lazy == null) return null;
                lazy.onClick = new Button.ButtonClickedEvent();
                lazy.onClick.AddListener(() =>
                {
                    try { onClick(); }
                    catch (Exception e) { Plugin.Log.LogWarning(name + " failed: " + e.Message); }
                });
                if (lazy.GetComponent<GamepadNavigationItem>() == null)
                    lazy.gameObject.AddComponent<GamepadNavigationItem>();
                lazy.SetCallbacksIntoGamepadNavigationItem();
                lazy.RefreshTextTransitions();
                LazyButton button = lazy;
                UIMouseTooltip.AttachCustom(button.gameObject,
                    () => UITooltip.ShowSimpleInfo(button.transform, UiKit.Tip(tip())), false);
                return lazy;
            }
            catch (Exception e)
            {
                Kit.WarnOnce("StockLimits.button." + name, "The " + name + " button could not be built: " + e.Message);
                return null;
            }
        }

        void Copy()
        {
            if (workplace == null) return;
            clipboard = new List<KeyValuePair<string, LimitSetting>>();
            int on = 0;
            foreach (Row row in rows)
            {
                LimitSetting setting = Current(row);
                clipboard.Add(new KeyValuePair<string, LimitSetting>(row.Info.ItemId, setting));
                if (setting.On) on++;
            }
            clipboardFrom = Workplaces.DisplayName(workplace);
            clipboardStoreVersion = LimitStore.LoadCount;
            Notify(Strings.Format("msg_copied", on));
            UpdateButtons();
        }

        static void Notify(string text)
        {
            LazySingleton<UINotificator>.Instance.ShowSimpleTextNotification(text);
        }

        void Paste()
        {
            if (workplace == null || clipboard == null) return;
            string key = Workplaces.KeyOf(workplace);
            Dictionary<string, LimitSetting> source = new Dictionary<string, LimitSetting>();
            foreach (KeyValuePair<string, LimitSetting> entry in clipboard) source[entry.Key] = entry.Value;
            HashSet<string> madeHere = new HashSet<string>();
            int set = 0, skipped = 0;
            foreach (Row row in rows)
            {
                madeHere.Add(row.Info.ItemId);
                if (!source.TryGetValue(row.Info.ItemId, out LimitSetting copied)) continue;
                // Destroying is only offered on rows that can keep coming back; the recipe only
                // when this station holds that recipe for the item.
                LimitStore.Set(key, row.Info.ItemId, new LimitSetting(copied.Limit,
                    copied.Destroy && row.ShowMode && row.Trimmable, copied.On,
                    copied.Recipe != null && row.Recipes.Contains(copied.Recipe) ? copied.Recipe : null));
                if (copied.On) set++;
            }
            foreach (KeyValuePair<string, LimitSetting> entry in source)
                if (entry.Value.On && !madeHere.Contains(entry.Key)) skipped++;
            Notify(skipped > 0 ? Strings.Format("msg_pasted_skipped", set, skipped)
                               : Strings.Format("msg_pasted", set));
            Diag.Log("Pasted " + set + " limit(s) from " + clipboardFrom
                     + " into " + ((ObjectLinkedToDefinition<WGODef>)workplace).id
                     + "; " + skipped + " not made here.");
            Rebuild();
            Refresh(true);
            if (LazyInput.IsGamepadActive)
                GetComponentInParent<GamepadNavigationController>()?.ReinitItems(false);
        }

        void UpdateButtons()
        {
            // A clipboard survives panel switches, but not a reload of the stored limits.
            if (clipboard != null && clipboardStoreVersion != LimitStore.LoadCount) clipboard = null;
            if (copyButton != null) copyButton.interactable = workplace != null && rows.Count > 0;
            if (pasteButton != null) pasteButton.interactable = workplace != null && rows.Count > 0 && clipboard != null;
        }

        internal void Show(WgoData wp)
        {
            workplace = wp;
            gameObject.SetActive(true);
            GamepadNavigationItem.OnFocusStatic -= OnItemFocused;
            GamepadNavigationItem.OnFocusStatic += OnItemFocused;
            Rebuild();
            Refresh(true);
        }

        internal void Hide()
        {
            GamepadNavigationItem.OnFocusStatic -= OnItemFocused;
            Clear();
            workplace = null;
            gameObject.SetActive(false);
        }

        void OnDestroy() { GamepadNavigationItem.OnFocusStatic -= OnItemFocused; }

        // A controller's focus on one of our items: bring its row fully into the viewport.
        void OnItemFocused(GamepadNavigationItem item)
        {
            try
            {
                if (item == null || !item.transform.IsChildOf(content)) return;
                Transform row = item.transform;
                while (row.parent != null && row.parent != content) row = row.parent;
                UIExtensions.ScrollToVisiblePosition(scrollRect, (RectTransform)row,
                                                     RectTransform.Axis.Vertical, 2f * LazyUI.ScaleFactor);
            }
            catch (Exception e) { Diag.Log("Controller auto-scroll failed: " + e.Message); }
        }

        // The item cells are the game's shared widgets: return them the way they were taken out.
        void Clear()
        {
            foreach (Row row in rows)
                if (row.Cell != null && UIPrefabsPooler.Instance != null)
                {
                    row.Cell.Flush(true);
                    // The cell's controller item was switched off for our rows: switch it back
                    // on for the pool.
                    GamepadNavigationItem nav = row.Cell.GetComponent<GamepadNavigationItem>();
                    if (nav != null) nav.Active = true;
                    UIPrefabsPooler.Instance.ReleaseElementToPool<UIItemCell>(row.Cell);
                }
            rows.Clear();
            foreach (GameObject obj in rowObjects) Destroy(obj);
            rowObjects.Clear();
        }

        void Rebuild()
        {
            Clear();
            if (workplace == null) return;
            RectTransform region = (RectTransform)transform;
            width = region.rect.width > 1f ? region.rect.width : 294f;
            float height = region.rect.height > 1f ? region.rect.height : 199f;

            // Size the title to the station's name and place the status beside it.
            UiKit.ApplyStyle(title, HeaderStyle);
            UiKit.ApplyStyle(status, TextStyle);
            UiKit.ApplyStyle(empty, TextStyle);
            title.text = Workplaces.DisplayName(workplace);
            float titleWidth = Mathf.Min(title.GetPreferredValues(title.text).x + 2f, width * 0.5f);
            UiKit.Place(title.rectTransform, Pad, 4f, titleWidth, HeaderHeight - 6f);
            UiKit.Place(status.rectTransform, Pad + titleWidth + 6f, 4f, width - 2 * Pad - titleWidth - 6f,
                        HeaderHeight - 6f);

            var lists = Workplaces.ShownRecipes(workplace);
            List<RecipeOutputs> all = lists.Item1, byChance = lists.Item2;
            // The same item comes out of more than one recipe: one limit is what we store per
            // item anyway, so one row per item too.
            Dictionary<string, Row> byFamily = new Dictionary<string, Row>();
            // Recipes feed the Made from choice only on regular stations.
            bool keepInStock = !Workplaces.IsGardenStation(workplace) && !Workplaces.IsEndlessStation(workplace);
            List<Row> producing = OrderRows(all, byFamily, keepInStock);
            List<Row> chancy = OrderRows(byChance, byFamily, keepInStock);
            bool hasOther = producing.Count > 0 && chancy.Count > 0;
            bool footer = copyButton != null || pasteButton != null;
            float viewportHeight = height - HeaderHeight - 2f - (footer ? FooterHeight : 0f);

            // The two buttons share one footer at the bottom right: Copy, then Paste.
            if (pasteButton != null)
                UiKit.Place(ButtonRoot(pasteButton), width - Pad - ButtonWidth,
                            height - FooterHeight + 3f, ButtonWidth, ButtonHeight);
            if (copyButton != null)
                UiKit.Place(ButtonRoot(copyButton), width - Pad - 2 * ButtonWidth - 6f,
                            height - FooterHeight + 3f, ButtonWidth, ButtonHeight);
            float contentHeight = (hasOther ? SectionHeaderHeight : 0f);
            foreach (Row row in producing) contentHeight += HeightOf(row);
            foreach (Row row in chancy) contentHeight += HeightOf(row);
            bool overflow = scrollbar != null && contentHeight > viewportHeight;
            rowsWidth = width - (overflow ? scrollbarWidth + 2f : 0f);
            UiKit.Place(viewport, 0f, HeaderHeight, rowsWidth, viewportHeight);

            if (scrollbar != null)
            {
                UiKit.Place(scrollbar, width - scrollbarWidth - 3f, HeaderHeight,
                            scrollbarWidth, viewportHeight);
                scrollbar.gameObject.SetActive(overflow);
            }

            float y = 0f;
            for (int i = 0; i < producing.Count; i++)
            {
                rows.Add(producing[i]);
                y += BuildRow(producing[i], y, i < producing.Count - 1);
            }
            if (hasOther) y += BuildSectionHeader(Strings.Get("other_recipes"), y);
            for (int i = 0; i < chancy.Count; i++)
            {
                rows.Add(chancy[i]);
                y += BuildRow(chancy[i], y, i < chancy.Count - 1);
            }

            content.sizeDelta = new Vector2(0f, y);
            content.anchoredPosition = Vector2.zero;
            empty.gameObject.SetActive(rows.Count == 0);
            empty.text = Workplaces.IsGardenStation(workplace) ? Strings.Get("hint_farm") : Strings.Get("nothing");
            UpdateButtons();
        }

        RectTransform ButtonRoot(LazyButton button)
        {
            Transform up = button.transform;
            while (up.parent != null && up.parent != transform) up = up.parent;
            return (RectTransform)up;
        }

        // The row's shape: one item name over a Limit control, two controls get one line each.
        static float HeightOf(Row row)
        {
            int lines = (row.ShowMode ? 1 : 0) + (row.ShowRecipe ? 1 : 0);
            return lines > 0 ? RowHeightWithMode + (lines - 1) * ControlLine : RowHeight;
        }

        // Whether the recipe runs through the station's craft queue, which the Made from choice
        // is for.
        static bool Queueable(string recipeId)
        {
            CraftDef def = GameBalance.Me.GetDataOrNull<CraftDef>(recipeId);
            return def != null && !def.skipQueue && !def.isAddToQueueDisabled
                   && !def.isAutopsyCraft && !def.isFuelCraft;
        }

        // Folds the recipes into item rows, several variants of one item into a single one.
        static List<Row> OrderRows(List<RecipeOutputs> recipes, Dictionary<string, Row> byFamily,
                                   bool keepInStock)
        {
            var counts = new Dictionary<string, int>();
            foreach (RecipeOutputs recipe in recipes)
                foreach (OutputInfo info in recipe.Items) counts[info.Group] = counts.TryGetValue(info.Group, out int seen) ? seen + 1 : 1;

            var own = new List<Row>();
            var others = new List<Row>();
            foreach (RecipeOutputs recipe in recipes)
                foreach (OutputInfo info in recipe.Items)
                {
                    // Only products of queueable recipes feed the Made from choice.
                    bool keepHere = keepInStock && info.IsProduct && Queueable(recipe.RecipeId);
                    if (byFamily.TryGetValue(info.ItemId, out Row row))
                    {
                        // Several variants share one row: the mode row is shown only when every
                        // variant is eligible.
                        row.ShowMode &= recipe.HasByproducts || info.Trimmable;
                        row.Trimmable &= info.Trimmable;
                        if (keepHere && !row.Recipes.Contains(recipe.RecipeId))
                            row.Recipes.Add(recipe.RecipeId);
                    }
                    else
                    {
                        var made = new Row { Info = info, Trimmable = info.Trimmable,
                                             ShowMode = recipe.HasByproducts || info.Trimmable };
                        if (keepHere) made.Recipes.Add(recipe.RecipeId);
                        byFamily[info.ItemId] = made;
                        (info.IsProduct || counts[info.Group] <= 1 ? own : others).Add(made);
                    }
                }
            own.AddRange(others);
            return own;
        }

        float BuildSectionHeader(string text, float top)
        {
            TextMeshProUGUI label = UiKit.CreateLabel(content, "Section", HeaderStyle);
            label.text = text;
            UiKit.Place(label.rectTransform, Pad, top + 2f, rowsWidth - 2 * Pad, SectionHeaderHeight - 4f);
            rowObjects.Add(label.gameObject);
            return SectionHeaderHeight;
        }

        // A copy of the game's own vertical scrollbar, from the craft window's list; hidden until
        // the rows overflow.
        void TryAddScrollbar(ScrollRect scroll)
        {
            try
            {
                UICraftWindow craft = LazyUI.GetWindow<UICraftWindow>();
                ScrollRect source = craft == null ? null
                    : Traverse.Create(craft).Field("craftScrollRect").GetValue<ScrollRect>();
                Scrollbar sourceBar = source?.verticalScrollbar;
                if (sourceBar == null) return;
                Scrollbar copy = UnityEngine.Object.Instantiate(sourceBar, transform, false);
                copy.name = "StockLimits_Scrollbar";
                scrollbar = (RectTransform)copy.transform;
                scrollbarWidth = Mathf.Max(4f, scrollbar.rect.width > 0f ? scrollbar.rect.width
                                 : scrollbar.sizeDelta.x);
                scroll.verticalScrollbar = copy;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
                copy.gameObject.SetActive(false);
            }
            catch (Exception e)
            {
                Diag.Log("No scrollbar copied: " + e.Message);
                scrollbar = null;
            }
        }

        // One row: the item cell and name, [- limit +], and [Pause|Destroy] when the item can keep
        // coming back; a divider follows all but the last.
        float BuildRow(Row row, float top, bool divider)
        {
            float height = HeightOf(row);
            bool oneLine = !row.ShowMode && !row.ShowRecipe;
            GameObject obj = new GameObject("StockLimits_Row_" + row.Info.ItemId, typeof(RectTransform));
            obj.transform.SetParent(content, false);
            rowObjects.Add(obj);
            RectTransform rect = (RectTransform)obj.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -top);
            rect.sizeDelta = new Vector2(0f, height);

            UIItemCell cell = UIPrefabsPooler.Instance?.GetElementFromPool<UIItemCell>(obj.transform);
            if (cell != null)
            {
                RectTransform cellRect = (RectTransform)cell.transform;
                cellRect.anchorMin = new Vector2(0f, 1f);
                cellRect.anchorMax = new Vector2(0f, 1f);
                cellRect.pivot = new Vector2(0.5f, 0.5f);
                cellRect.anchoredPosition = new Vector2(Pad + CellSize / 2f, -height / 2f);
                cell.transform.localScale = Vector3.one;
                cell.gameObject.SetActive(true);
                // The icon is no controller stop of its own.
                GamepadNavigationItem nav = cell.GetComponent<GamepadNavigationItem>();
                if (nav != null) nav.Active = false;
                cell.Draw(new Item(row.Info.ItemId, 1), false, -1, false, 1);
                row.Cell = cell;
            }
            if (divider) BuildDivider(obj.transform, height);

            float chevronCentre = rowsWidth - Pad - ArrowControl.Width / 2f;
            float textX = Pad + CellSize + 6f;
            float textWidth = rowsWidth - textX - ArrowControl.Width - Pad - 4f;
            row.Name = UiKit.CreateLabel(obj.transform, "Name", TextStyle);
            row.Name.text = Outputs.ItemName(row.Info) + (row.Info.ByChance ? " *" : "");
            UiKit.Place(row.Name.rectTransform, textX, height / 2f - 17f, textWidth, 18f);
            // The name's tooltip, only when there is something to say, so most names do not react.
            string nameTip = NameTooltip(row);
            if (nameTip != null)
            {
                // The name must catch the pointer for its tooltip.
                row.Name.raycastTarget = true;
                UIMouseTooltip.AttachCustom(row.Name.gameObject,
                    () => UITooltip.ShowSimpleInfo(row.Name.transform, UiKit.Tip(nameTip)), true);
            }
            row.Stock = UiKit.CreateLabel(obj.transform, "Stock", ValueStyle);
            UiKit.Place(row.Stock.rectTransform, textX, height / 2f, textWidth, 18f);
            // The stock's tooltip: what counts against the limit.
            row.Stock.raycastTarget = true;
            UIMouseTooltip.AttachCustom(row.Stock.gameObject, () => ShowStockTooltip(row), true);

            row.Limit = ArrowControl.Create(obj.transform, "Limit", false);
            if (row.Limit != null)
            {
                row.Limit.PlaceCentre(chevronCentre, oneLine ? height / 2f : FirstControl);
                row.Limit.InitStepper(delta => Change(row, delta));
                row.Limit.InitBoxClick(() => AskLimit(row));
                UIMouseTooltip.AttachCustom(row.Limit.Box.gameObject,
                    () => UITooltip.ShowSimpleInfo(row.Limit.Box.transform, UiKit.Tip(Strings.Get("tt_limit"))), true);
                FocusTip(row.Limit.Nav, row.Limit.Box, () => string.Join("\n\n",
                    new[] { nameTip, StockTipText(row), LimitTipPad() }.Where(t => !string.IsNullOrEmpty(t))));
            }

            if (row.ShowMode)
            {
                row.Mode = ArrowControl.Create(obj.transform, "Mode", true);
                if (row.Mode != null)
                {
                    row.Mode.PlaceCentre(chevronCentre, 37f);
                    row.Mode.InitChoice(new[] { Strings.Get("pause"), Strings.Get("destroy") },
                                        Current(row).Destroy ? 1 : 0, index => SetMode(row, index == 1));
                    row.Mode.SetInteractable(row.Trimmable);
                    UIMouseTooltip.AttachCustom(row.Mode.Box.gameObject,
                        () => UITooltip.ShowSimpleInfo(row.Mode.Box.transform, UiKit.Tip(Strings.Get("tt_mode"))), true);
                    FocusTip(row.Mode.Nav, row.Mode.Box, () => Strings.Get("tt_mode"));
                }
            }

            if (row.ShowRecipe)
            {
                row.MadeFrom = ArrowControl.Create(obj.transform, "MadeFrom", true);
                if (row.MadeFrom != null)
                {
                    // The line below the Limit control, or below the mode when there is one.
                    row.MadeFrom.PlaceCentre(chevronCentre, FirstControl + (row.ShowMode ? 2 : 1) * ControlLine);
                    // "any recipe" first, then one label per queueable recipe the station knows.
                    var labels = new List<string> { Strings.Get("recipe_any") };
                    foreach (string id in row.Recipes) labels.Add(RecipeLabel(id, row.Recipes));
                    row.MadeFrom.InitChoice(labels.ToArray(), RecipeIndex(row, Current(row)),
                                            index => SetRecipe(row, index));
                    row.MadeFrom.FitText();
                    UIMouseTooltip.AttachCustom(row.MadeFrom.Box.gameObject,
                        () => UITooltip.ShowSimpleInfo(row.MadeFrom.Box.transform, UiKit.Tip(RecipeTooltip(row))), true);
                    FocusTip(row.MadeFrom.Nav, row.MadeFrom.Box, () => RecipeTooltip(row));
                }
            }

            UpdateRow(row, true);
            return height;
        }

        // A divider line along the row's bottom edge: the game's divider sprite when found,
        // else a flat line.
        void BuildDivider(Transform rowTransform, float rowHeight)
        {
            GameObject line = new GameObject("StockLimits_Divider", typeof(RectTransform));
            line.transform.SetParent(rowTransform, false);
            Image image = line.AddComponent<Image>();
            image.raycastTarget = false;
            Sprite sprite = UiKit.DividerSprite;
            float lineHeight = 1f;
            if (sprite != null)
            {
                image.sprite = sprite;
                image.type = sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                lineHeight = Mathf.Max(1f, Mathf.Round(sprite.rect.height));
            }
            else image.color = new Color32(59, 45, 42, 255);
            UiKit.Place((RectTransform)line.transform, Pad, rowHeight - lineHeight,
                        rowsWidth - 2 * Pad, lineHeight);
        }

        // The item name's tooltip, when there is something the name cannot say: what the chance
        // mark means, and the note on a farm's leaves.
        string NameTooltip(Row row)
        {
            var lines = new List<string>();
            if (row.Info.ByChance) lines.Add(row.Info.ConditionId != null && LLBase.HasL(row.Info.ConditionId)
               ? Strings.Format("only_with", LLBase.L(row.Info.ConditionId)) : Strings.Get("by_chance"));
            if (row.Info.Group == "leaf" && workplace != null && Workplaces.IsGardenStation(workplace))
                lines.Add(Strings.Get("tt_leaf"));
            return lines.Count == 0 ? null : string.Join("\n", lines);
        }

        LimitSetting Current(Row row)
        {
            return workplace == null ? default(LimitSetting)
                                     : LimitStore.Get(Workplaces.KeyOf(workplace), row.Info.ItemId);
        }

        // One arrow press: from no limit, an increase starts at the next ten above the current
        // stock (at least ten); then steps of 1, of 10 from 100 and of 100 from 1000, snapping to
        // the step's grid. A decrease at zero switches the limit off.
        void Change(Row row, int delta)
        {
            if (workplace?.WorldZoneData == null) return;
            LimitSetting current = Current(row);
            int limit = current.Limit;
            if (!current.On)
            {
                if (delta < 0) return;
                int stock = StockCounter.Count(workplace.WorldZoneData, row.Info.ItemId).Total;
                limit = Math.Max(10, (stock / 10 + 1) * 10);
            }
            else
            {
                if (limit == 0 && delta < 0) { SetOff(row); return; }
                int unit = limit >= 1000 ? 100
                         : limit >= 100 ? 10 : 1;
                int stepped = limit + delta * unit;
                limit = delta > 0 ? stepped / unit * unit
                        : (stepped + unit - 1) / unit * unit;
                if (limit < 0) limit = 0;
            }
            SetLimit(row, limit);
        }

        void SetLimit(Row row, int limit)
        {
            if (workplace == null) return;
            limit = Math.Max(0, Math.Min(MaxLimit, limit));
            LimitSetting current = Current(row);
            LimitStore.Set(Workplaces.KeyOf(workplace), row.Info.ItemId,
                           new LimitSetting(limit, current.Destroy, true, current.Recipe));
            UpdateRow(row, true);
            Refresh(true);
        }

        // The Off switch.
        void SetOff(Row row)
        {
            if (workplace == null) return;
            LimitSetting current = Current(row);
            LimitStore.Set(Workplaces.KeyOf(workplace), row.Info.ItemId,
                           new LimitSetting(0, current.Destroy, false, current.Recipe));
            UpdateRow(row, true);
            Refresh(true);
        }

        // Direct entry: the game's own amount dialog (UIItemCountWindow). OK sets the limit.
        void AskLimit(Row row)
        {
            try
            {
                UIItemCountWindow window = LazyUI.GetWindow<UIItemCountWindow>();
                if (window == null) return;
                UIItemCountWindowData data = new UIItemCountWindowData
                {
                    Item = new Item(row.Info.ItemId, 1), Min = 0, Max = MaxLimit, IsForVendor = false,
                    OnConfirm = count => SetLimit(row, count),
                    OkBtnData = new UIDialogWindowData.ButtonData(null, LLBase.L("btn_ok"), null, true, GameKey.Select, ""),
                    BackBtnData = new UIDialogWindowData.ButtonData(null, LLBase.L("btn_cancel"), null, true, GameKey.Back, ""),
                };
                window.Open(data);
                var wrap = Traverse.Create(window);
                // The slider starts from the current limit.
                wrap.Field("slider").GetValue<SmartSlider>()?.Open(
                    Current(row).Limit, 0, MaxLimit, _ => { }, true, true, 1, 1);
                // The header names the item.
                TextMeshProUGUI header = wrap.Field("headerLabel").GetValue<TextMeshProUGUI>();
                if (header != null) header.text = Strings.Format("dialog_title", Outputs.ItemName(row.Info));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not open the amount dialog: " + e.Message); }
        }

        void SetMode(Row row, bool destroy)
        {
            if (workplace == null) return;
            LimitSetting current = Current(row);
            // "Destroy" only means something on items that can keep coming back: the other kinds
            // are pinned to Pause, whatever a stored setting said.
            LimitStore.Set(Workplaces.KeyOf(workplace), row.Info.ItemId,
                           new LimitSetting(current.Limit, destroy && row.Trimmable, current.On, current.Recipe));
            UpdateRow(row, true);
            Refresh(true);
        }

        // 0 is "any recipe"; 1..n index into the row's recipe list.
        void SetRecipe(Row row, int index)
        {
            if (workplace == null) return;
            LimitSetting current = Current(row);
            string recipe = index > 0 && index <= row.Recipes.Count ? row.Recipes[index - 1] : null;
            LimitStore.Set(Workplaces.KeyOf(workplace), row.Info.ItemId,
                           new LimitSetting(current.Limit, current.Destroy, current.On, recipe));
            Diag.Log("Made from: " + row.Info.ItemId + " at " + ((ObjectLinkedToDefinition<WGODef>)workplace).id + " now "
                     + (recipe ?? "any recipe") + ".");
            UpdateRow(row, true);
            Refresh(true);
        }

        static int RecipeIndex(Row row, LimitSetting setting)
        {
            return setting.Recipe == null ? 0 : row.Recipes.IndexOf(setting.Recipe) + 1;
        }

        // A recipe is named by its first ingredient, or by all of them when another of the item's
        // recipes starts with the same one; by its id when it takes nothing. The full input list
        // is in the recipe's tooltip.
        static string RecipeLabel(string recipeId, List<string> siblings)
        {
            List<(string Name, int Count)> inputs = Ingredients(recipeId);
            if (inputs.Count == 0) return recipeId;
            foreach (string other in siblings)
            {
                List<(string Name, int Count)> others = Ingredients(other);
                if (other != recipeId && others.Count > 0 && others[0].Name == inputs[0].Name)
                    // another recipe starts with the same ingredient
                    return string.Join(" + ", inputs.ConvertAll(input => input.Name));
            }
            return inputs[0].Name;
        }

        static List<(string Name, int Count)> Ingredients(string recipeId)
        {
            var inputs = new List<(string Name, int Count)>();
            CraftDef def = GameBalance.Me.GetDataOrNull<CraftDef>(recipeId);
            if (def == null) return inputs;
            foreach (NeedItemData need in def.needItems)
            {
                if (need == null || string.IsNullOrEmpty(need.id)) continue;
                ItemDef item = GameBalance.Me.GetDataOrNull<ItemDef>(need.id);
                if (item != null && item.isFuel) continue;     // fuel is left out
                string name = item != null ? item.GetHeader()
                              : (LLBase.HasL(need.id) ? LLBase.L(need.id) : need.id);
                int count = 1;
                try { count = need.GetCount(null); } catch (Exception) { }
                inputs.Add((name, count));
            }
            return inputs;
        }

        string RecipeTooltip(Row row)
        {
            LimitSetting setting = Current(row);
            // With a recipe set, its ingredients with their counts.
            string body = setting.Recipe == null || !row.Recipes.Contains(setting.Recipe)
                ? Strings.Get("tt_recipe_any")
                : Strings.Format("tt_recipe_uses", string.Join(", ", Ingredients(setting.Recipe)
                    .Select(i => i.Count > 1 ? i.Count + " " + i.Name : i.Name)));
            return Strings.Get("tt_recipe") + "\n\n" + body;
        }

        void Update()
        {
            if (workplace == null || Time.unscaledTime < nextRefresh) return;
            try { Refresh(false); }
            catch (Exception e) { Safety.UiFailed("The Production tab", e); Hide(); }
        }

        // Republished numbers only (the labels are fixed): stock values while the station runs,
        // and the status line of why a stock-full station is waiting.
        void Refresh(bool force)
        {
            nextRefresh = Time.unscaledTime + RefreshSeconds;
            if (workplace == null) return;
            foreach (Row row in rows) UpdateRow(row, force);
            PauseReason stopped = default(PauseReason);
            if ((Workplaces.IsGardenStation(workplace)
                    ? PauseIconTracker.StoppedByLimits(workplace) && Gate.AnyPaused(workplace, out stopped)
                    : HintBubblePatches.IsHeldEntry(workplace.CraftComponent)
                      && Visuals.IsPausedEntry(workplace, workplace.CraftComponent.CurrentCraftElement, out stopped)))
            {
                status.text = stopped.StatusText();
                statusTip = stopped.TooltipText();
                UiKit.ApplyStyle(status, UiKit.GreenStyle ?? TextStyle);
            }
            else
            {
                string destroying = null;
                foreach (Row row in rows)
                {
                    LimitSetting setting = Current(row);
                    if (setting.Destroy && setting.On && row.LastStock >= setting.Limit)
                    { destroying = Outputs.ItemName(row.Info); break; }
                }
                // A regular station with nothing queued is not running.
                bool notRunning = !Workplaces.IsGardenStation(workplace)
                                  && !Workplaces.IsEndlessStation(workplace)
                                  && workplace.CraftComponent != null && workplace.CraftComponent.CraftElementsQueue.Count == 0;
                status.text = notRunning ? Strings.Get("not_queued") : (destroying != null
                    ? Strings.Format("destroying", destroying) : Strings.Get("running"));
                UiKit.ApplyStyle(status, TextStyle);
                statusTip = !notRunning && Gate.AnySurplus(workplace, out stopped) ? stopped.TooltipText() : null;
            }
            if (statusNav != null && statusNav.Active != (statusTip != null))
                statusNav.Active = statusTip != null;
        }

        void UpdateRow(Row row, bool force)
        {
            if (workplace?.WorldZoneData == null) return;
            LimitSetting setting = Current(row);
            int stock = StockCounter.Count(workplace.WorldZoneData, row.Info.ItemId).Total;
            bool reached = setting.On && stock >= setting.Limit;
            if (force || stock != row.LastStock || reached != row.LastReached)
            {
                row.Stock.text = Strings.Format("in_storage", stock);
                UiKit.ApplyStyle(row.Stock, reached ? UiKit.GreenStyle ?? ValueStyle : ValueStyle);
                row.LastStock = stock;
                row.LastReached = reached;
            }
            if (row.Limit != null)
            {
                row.Limit.SetText(setting.On ? Strings.Get("max") + " " + setting.Limit : Strings.Get("off"));
                row.Limit.SetDecreaseEnabled(setting.On);
            }
            row.Mode?.SetChoice(setting.Destroy ? 1 : 0);
            row.MadeFrom?.SetChoice(RecipeIndex(row, setting));
        }

        // The stock label's tooltip: what counts against the limit.
        void ShowStockTooltip(Row row)
        {
            string text = StockTipText(row);
            if (text != null) UITooltip.ShowSimpleInfo(row.Stock.transform, UiKit.Tip(text));
        }

        // The Limit control's controller tip: the limit tooltip's first paragraph and a line with
        // the icon of the key bound to Select, a letter when there is none.
        static string LimitTipPad()
        {
            string full = Strings.Get("tt_limit");
            int body = full.IndexOf("\n\n", StringComparison.Ordinal);
            string icon = ControllerIconLibrary.GetIconId(GameKey.Select) ?? "";
            icon = icon.Length == 0 || icon.Contains("name=\"\"") ? "A" : icon.Trim();
            return (body > 0 ? full.Substring(0, body) : full) + "\n\n"
                   + string.Format(Strings.Get("tt_limit_pad"), icon);
        }

        // What counts against the limit: stored and carried, and what was delivered.
        string StockTipText(Row row)
        {
            if (workplace?.WorldZoneData == null) return null;
            Stock stock = StockCounter.Count(workplace.WorldZoneData, row.Info.ItemId);
            string text = Strings.Format("tt_stock", stock.InStorage, stock.Carried);
            if (stock.Delivered > 0)
                text = text + "\n" + Strings.Format("tt_delivered", stock.Delivered);
            return text;
        }

        // A controller reaches only the navigation items, which run no tooltip binding of their
        // own; this links one focused item (our limit box, the status line) to the tooltip its
        // mouse hover would show.
        static void FocusTip(GamepadNavigationItem item, RectTransform target, Func<string> text)
        {
            if (item == null || !PadTips) return;
            item.OnFocus.AddListener(() =>
            {
                try
                {
                    string content = LazyInput.IsGamepadActive ? text() : null;
                    if (!string.IsNullOrEmpty(content))
                        UITooltip.ShowSimpleInfo(target, UiKit.Tip(content));
                }
                catch (Exception e) { Kit.WarnOnce("StockLimits.padtip", "A controller tip could not be shown: " + e.Message); }
            });
            item.OnUnfocus.AddListener(() =>
            {
                // Only a tooltip shown at this target is closed.
                try { if (target != null && UITooltip.IsTooltipShowingAtTarget(target)) UITooltip.Hide(); }
                catch { }
            });
        }
    }
}
