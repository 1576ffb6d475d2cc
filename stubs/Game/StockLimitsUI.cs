// Stand-in for the game's interface parts Stock Limits uses: the zombie worker window with its tab
// buttons (Character, Perks), the craft window with its queue widgets, the craft amount windows (craft
// selection, single craft, item count with its slider), the station's craft hint balloon (HUD), the
// tooltip with its craft status line, the mouse tooltip binding and the notificator. Built like
// Windows.cs: each Create builds the child names and private fields the plugin looks up; GUIElements
// (Windows.cs) and the HUD (Environment.cs) call them. Written from the plugins' calls only.
//
// A run opens the zombie window with LazyUI.GetWindow<UIZombieWorkerWindow>().Open(new
// UIZombieWorkerWindowData { ZombieWgoData = zombie }); its tab buttons and Next/PrevTab switch the tabs.
// The item count window's OK (its button or its key) hands the slider's Value to OnConfirm. A
// notification is a label "Notification" under LazySingleton<UINotificator>.Instance. The tooltip shows
// while the pointer is over an object a UIMouseTooltip is attached to (a run calls OnPointerEnter).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// ---------------------------------------------------------------- zombie worker window

public partial class UIZombieWorkerWindowData : LazyWidgetDataBase
{
    public ZombieWgoData ZombieWgoData;
}

/// <summary>The zombie's window: the Character tab (mainTabWidget) and the Perks tab
/// (zombieProgressionWidget), one shown at a time, picked by their tab buttons or Next/PrevTab.</summary>
public partial class UIZombieWorkerWindow : LazyWindow<UIZombieWorkerWindowData>
{
    [SerializeField] private ZombieWindowTabButton characterTabButton;
    [SerializeField] private ZombieWindowTabButton perksTabButton;
    [SerializeField] private GameObject mainTabWidget;
    [SerializeField] private MonoBehaviour zombieProgressionWidget;

    public Canvas Canvas => GetComponent<Canvas>();

    internal static void Create(Transform parent)
    {
        const string header = "small_font_bold-zombie_content_header";
        Resources.Register("TextStyles/" + header, TextStyle.Create(header, 14f));
        RectTransform root = UIParts.Child(parent, "UIZombieWorkerWindow", false, typeof(Canvas), typeof(GamepadNavigationController));
        RectTransform tabs = UIParts.Child(root, "Tabs", true, typeof(HorizontalLayoutGroup));
        tabs.GetComponent<HorizontalLayoutGroup>().spacing = 4f;
        RectTransform content = UIParts.Child(root, "Content", true);
        content.sizeDelta = new Vector2(294f, 199f);
        var window = root.gameObject.AddComponent<UIZombieWorkerWindow>();
        window.characterTabButton = ZombieWindowTabButton.Create(tabs, "CharacterTabButton", "zombie_tab_character");
        window.perksTabButton = ZombieWindowTabButton.Create(tabs, "PerksTabButton", "zombie_tab_perks");
        window.mainTabWidget = UIParts.Child(content, "MainTab", true).gameObject;
        RectTransform perks = UIParts.Child(content, "ZombieProgression", false);
        window.zombieProgressionWidget = perks.gameObject.AddComponent<UIZombieProgressionWidget>();
        UIParts.Child(UIParts.Child(perks, "Talent Tabs Content", true), "ActiveElementForTab", true, typeof(Image)).sizeDelta = new Vector2(120f, 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init()
    {
        base.Init();
        characterTabButton.Init(RedrawCharacterTab);
        perksTabButton.Init(RedrawPerksTab);
    }

    public override void Open(UIZombieWorkerWindowData data)
    {
        base.Open(data);
        Redraw();
    }

    /// <summary>Draws the window for its zombie: the tab labels and the tab shown (Perks when it was
    /// shown, else Character).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Redraw()
    {
        RedrawPerksTabLabel();
        if (zombieProgressionWidget.gameObject.activeSelf) RedrawPerksTab();
        else RedrawCharacterTab();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RedrawCharacterTab()
    {
        mainTabWidget.SetActive(true);
        zombieProgressionWidget.gameObject.SetActive(false);
        characterTabButton.UpdateState(true, Canvas);
        perksTabButton.UpdateState(false, Canvas);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RedrawPerksTab()
    {
        mainTabWidget.SetActive(false);
        zombieProgressionWidget.gameObject.SetActive(true);
        characterTabButton.UpdateState(false, Canvas);
        perksTabButton.UpdateState(true, Canvas);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RedrawPerksTabLabel() => perksTabButton.UpdateText(LLBase.L("zombie_tab_perks"));

    /// <summary>Two tabs: next and previous both show the other one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnPressedNextTab()
    {
        if (mainTabWidget.activeSelf) RedrawPerksTab();
        else RedrawCharacterTab();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnPressedPrevTab()
    {
        if (mainTabWidget.activeSelf) RedrawPerksTab();
        else RedrawCharacterTab();
        return true;
    }

    protected override Dictionary<GameKey, Func<bool>> GetGameKeyDelegates()
    {
        Dictionary<GameKey, Func<bool>> keys = base.GetGameKeyDelegates();
        keys[GameKey.NextTab] = OnPressedNextTab;
        keys[GameKey.PrevTab] = OnPressedPrevTab;
        return keys;
    }

    /// <summary>Closing the window hides it here.</summary>
    protected override void HideWindow() => Hide();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => gameObject.SetActive(false);
}

/// <summary>The Perks tab's content.</summary>
public partial class UIZombieProgressionWidget : MonoBehaviour
{
}

/// <summary>A tab button of the zombie window: its label, active mark and action indicator.</summary>
public partial class ZombieWindowTabButton : MonoBehaviour
{
    [SerializeField] private LazyButton button;
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private GameObject activeMark;
    [SerializeField] private GameObject actionIndicator;

    internal static ZombieWindowTabButton Create(Transform parent, string name, string titleId)
    {
        LazyButton button = UIParts.Button(parent, name, null);
        ((RectTransform)button.transform).sizeDelta = new Vector2(120f, 24f);
        var tab = button.gameObject.AddComponent<ZombieWindowTabButton>();
        tab.button = button;
        tab.label = UIParts.Text(button.transform, "Label", titleId);
        tab.activeMark = UIParts.Child(button.transform, "Active", false, typeof(Image)).gameObject;
        tab.actionIndicator = UIParts.Child(button.transform, "ActionIndicator", false, typeof(Image)).gameObject;
        return tab;
    }

    /// <summary>A click (or Select on its navigation item) runs onClick, and only that.</summary>
    public void Init(Action onClick)
    {
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => onClick());
        button.SetCallbacksIntoGamepadNavigationItem();
    }

    public void UpdateText(string text) => label.text = text;
    public void UpdateActionIndicatorStatus(bool show) => actionIndicator.SetActive(show);

    /// <summary>The active tab shows its mark and takes no clicks (the mark's sorting over the window's
    /// canvas is not modelled).</summary>
    public void UpdateState(bool active, Canvas canvas)
    {
        activeMark.SetActive(active);
        button.interactable = !active;
    }
}

// ---------------------------------------------------------------- craft window and its queue

public partial class UICraftWindowData : LazyWidgetDataBase
{
    public WgoData WgoData;
}

/// <summary>A station's craft window: the craft list (craftScrollRect) and a widget per queue entry.</summary>
public partial class UICraftWindow : LazyWindow<UICraftWindowData>
{
    [SerializeField] private ScrollRect craftScrollRect;
    [SerializeField] private Transform queue;
    [SerializeField] private UICraftQueueElementWidget queueElementPrefab;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UICraftWindow", false, typeof(GamepadNavigationController));
        RectTransform content = GenericWindowLayout.Create(root, "craft_title", out LazyButton close);
        var window = root.gameObject.AddComponent<UICraftWindow>();
        window.closeButton = close;
        RectTransform list = UIParts.Child(content, "CraftList", true, typeof(RectMask2D), typeof(ScrollRect));
        window.craftScrollRect = list.GetComponent<ScrollRect>();
        window.craftScrollRect.viewport = list;
        window.craftScrollRect.content = UIParts.Child(list, "Content", true, typeof(VerticalLayoutGroup));
        RectTransform bar = UIParts.Child(list, "Scrollbar", true, typeof(Image), typeof(Scrollbar));
        bar.sizeDelta = new Vector2(6f, 0f);
        window.craftScrollRect.verticalScrollbar = bar.GetComponent<Scrollbar>();
        var separator = new Texture2D(32, 2) { name = "craft_window-separator_hor-drk_2" };
        Sprite line = Sprite.Create(separator, new Rect(0, 0, 32, 2), new Vector2(0.5f, 0.5f));
        line.name = separator.name;
        Resources.Register("Sprites/" + line.name, line);
        UIParts.Child(content, "Separator", true, typeof(Image)).GetComponent<Image>().sprite = line;
        window.queue = UIParts.Child(content, "Queue", true, typeof(HorizontalLayoutGroup));
        window.queueElementPrefab = UICraftQueueElementWidget.Create(root);
    }

    public override void Open(UICraftWindowData data)
    {
        base.Open(data);
        foreach (Transform old in queue) DestroyImmediate(old.gameObject);
        foreach (CraftElementBase element in data.WgoData.CraftComponent.CraftElementsQueue)
        {
            UICraftQueueElementWidget widget = Instantiate(queueElementPrefab, queue);
            widget.gameObject.SetActive(true);
            widget.Redraw(new UICraftQueueElementWidgetData { WgoData = data.WgoData, CraftQueueElement = element });
        }
    }
}

public partial class UICraftQueueElementWidgetData
{
    public WgoData WgoData;
    public CraftElementBase CraftQueueElement;
}

/// <summary>A queue entry: its output cell with the entry's status; hovering the cell shows its craft info.</summary>
public partial class UICraftQueueElementWidget : MonoBehaviour
{
    [SerializeField] private UIItemCell outputItem;

    public UICraftQueueElementWidgetData Data { get; private set; }
    public UIItemCell OutputItem => outputItem;

    internal static UICraftQueueElementWidget Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "CraftQueueElementPrefab", false);
        var widget = root.gameObject.AddComponent<UICraftQueueElementWidget>();
        widget.outputItem = UIItemCell.Create(root);
        widget.outputItem.gameObject.SetActive(true);
        return widget;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Redraw(UICraftQueueElementWidgetData data)
    {
        Data = data;
        outputItem.Draw(data.CraftQueueElement.Def.output.FirstOrDefault() ?? new Item(), false, -1, false, data.CraftQueueElement.amount);
        UIMouseTooltip.AttachCustom(outputItem.gameObject, ShowCraftInfo, false);
        UpdateStatusIcon();
    }

    /// <summary>The cell shows the entry's last start check.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusIcon() => outputItem.UpdateStatusIcon(Data.CraftQueueElement.CraftStatus, default(ItemType));

    /// <summary>The game adds no status line of its own here.</summary>
    private void ShowCraftInfo()
    {
        UICraftStatusInfoWidgetData status = null;
        UITooltip.ShowCraftInfo(outputItem, Data.CraftQueueElement.Def as CraftDef, ref status);
    }
}

// ---------------------------------------------------------------- craft amount windows

public partial class UIBaseCraftSelectionWindowData : LazyWidgetDataBase
{
    public WgoData WgoData;
    public CraftDef CraftDefinition;
}

/// <summary>The craft window's choice for one craft: what one craft takes and how the entry is ordered
/// (the craft's own needs when none are given).</summary>
public partial class UICraftSelectionWindowData : UIBaseCraftSelectionWindowData
{
    public List<NeedItemData> CurrentNeedItems;
    public CraftParamsData ParamsData;

    public UICraftSelectionWindowData(WgoData wgoData, CraftDef craftDefinition, CraftParamsData paramsData, List<NeedItemData> needItems)
    {
        WgoData = wgoData;
        CraftDefinition = craftDefinition;
        ParamsData = paramsData;
        CurrentNeedItems = needItems ?? craftDefinition.needItems;
    }
}

/// <summary>The output cell of a craft amount window.</summary>
public partial class UICraftSelectionOutputItemCell : MonoBehaviour
{
    [SerializeField] private UIItemCell uiItemCell;

    public UIItemCell UIItemCell => uiItemCell;

    internal static UICraftSelectionOutputItemCell Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "OutputItem", true);
        var cell = root.gameObject.AddComponent<UICraftSelectionOutputItemCell>();
        cell.uiItemCell = UIItemCell.Create(root);
        cell.uiItemCell.gameObject.SetActive(true);
        return cell;
    }
}

/// <summary>A window that crafts a recipe at a station: its output cell shows the recipe's output.</summary>
public abstract partial class UIBaseCraftSelectionWindow : LazyWindow<UIBaseCraftSelectionWindowData>
{
    [SerializeField] private UICraftSelectionOutputItemCell outputItem;

    internal static T Create<T>(Transform parent) where T : UIBaseCraftSelectionWindow
    {
        RectTransform root = UIParts.Child(parent, typeof(T).Name, false, typeof(GamepadNavigationController));
        RectTransform content = GenericWindowLayout.Create(root, null, out LazyButton close);
        T window = root.gameObject.AddComponent<T>();
        window.closeButton = close;
        window.outputItem = UICraftSelectionOutputItemCell.Create(content);
        return window;
    }

    public override void Open(UIBaseCraftSelectionWindowData data)
    {
        base.Open(data);
        Redraw();
    }

    protected abstract void Redraw();

    protected void RedrawOutput() => outputItem.UIItemCell.Draw(data.CraftDefinition.output.FirstOrDefault() ?? new Item(), false, -1, false, 1);
}

public partial class UICraftSelectionWindow : UIBaseCraftSelectionWindow
{
    [SerializeField] private TextStyle greenTalentStyle;

    internal static void Create(Transform parent)
    {
        UICraftSelectionWindow window = Create<UICraftSelectionWindow>(parent);
        window.greenTalentStyle = TextStyle.Create("small_font_bold-talent_green", 12f);
        window.greenTalentStyle.color = new Color(0.45f, 0.75f, 0.3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Redraw() => RedrawOutput();
}

public partial class UISingleCraftWindow : UIBaseCraftSelectionWindow
{
    internal static void Create(Transform parent) => Create<UISingleCraftWindow>(parent);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Redraw() => RedrawOutput();
}

public partial class UIItemCountWindowData : LazyWidgetDataBase
{
    public Item Item;
    public int Min;
    public int Max;
    public bool IsForVendor;
    public Action<int> OnConfirm;
    public UIDialogWindowData.ButtonData OkBtnData;
    public UIDialogWindowData.ButtonData BackBtnData;
}

/// <summary>Asks how many: the header names the item, the slider holds the amount; OK hands it to
/// OnConfirm. A button's key presses it.</summary>
public partial class UIItemCountWindow : LazyWindow<UIItemCountWindowData>
{
    [SerializeField] private TextMeshProUGUI headerLabel;
    [SerializeField] private SmartSlider slider;
    [SerializeField] private Transform buttons;
    [SerializeField] private UIDialogWindowButton buttonPrefab;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UIItemCountWindow", false, typeof(GamepadNavigationController));
        UIParts.Stretch(UIParts.Child(root, "BgShadow", true, typeof(Image)));
        RectTransform content = GenericWindowLayout.Create(root, null, out LazyButton close);
        var window = root.gameObject.AddComponent<UIItemCountWindow>();
        window.closeButton = close;
        window.headerLabel = root.Find("GenericWindowLayout/Frame/HeaderGroup/Header").GetComponent<TextMeshProUGUI>();
        window.slider = SmartSlider.Create(content);
        window.buttons = UIParts.Child(content, "Buttons", true, typeof(HorizontalLayoutGroup));
        window.buttonPrefab = UIDialogWindowButton.Create(root);
    }

    public override void Open(UIItemCountWindowData data)
    {
        base.Open(data);
        headerLabel.text = LLBase.L(data.Item?.id) ?? "";
        slider.Open(data.Min, data.Min, data.Max, null, true, true, 1, 10);
        DialogButtons.Draw(buttons, buttonPrefab, data.OkBtnData, data.BackBtnData, Press);
        GamepadNavigationController?.ReinitItems(LazyInput.IsGamepadActive);
    }

    private bool Press(UIDialogWindowData.ButtonData button)
    {
        if (button == data.OkBtnData) data.OnConfirm?.Invoke(slider.Value);
        return DialogButtons.Press(button, Close);
    }

    protected override Dictionary<GameKey, Func<bool>> GetGameKeyDelegates() =>
        DialogButtons.Keys(base.GetGameKeyDelegates(), data?.OkBtnData, data?.BackBtnData, Press);
}

/// <summary>An amount between min and max; its label shows it. Setting Value (a run) moves it.</summary>
public partial class SmartSlider : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI valueLabel;
    private int value;
    private int min;
    private int max;
    private Action<int> onValueChanged;

    public int Value
    {
        get => value;
        set
        {
            this.value = Mathf.Clamp(value, min, max);
            valueLabel.text = this.value.ToString();
            onValueChanged?.Invoke(this.value);
        }
    }

    internal static SmartSlider Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "SmartSlider", true, typeof(Slider));
        var slider = root.gameObject.AddComponent<SmartSlider>();
        slider.valueLabel = UIParts.Text(root, "Value", null);
        return slider;
    }

    /// <summary>Starts at value within min..max (the buttons, typed input and steps are not modelled).</summary>
    public void Open(int value, int min, int max, Action<int> onValueChanged, bool showButtons, bool allowInput, int step, int bigStep)
    {
        this.min = min;
        this.max = max;
        this.onValueChanged = null;
        Value = value;
        this.onValueChanged = onValueChanged;
    }
}

// ---------------------------------------------------------------- craft hint balloon (HUD)

public partial class UICraftHintWidgetData
{
    public CraftComponent CraftComponent;
}

/// <summary>The balloon over a station: the output of its current craft with the craft's status; hidden
/// when nothing is crafted. Its layout size is the default or, for a big item, the big one.</summary>
public partial class UICraftHintWidget : MonoBehaviour
{
    [SerializeField] private UIItemCell craftResultItem;
    [SerializeField] private LayoutElement layoutElement;
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private Vector2 defaultLayoutSize = new Vector2(48f, 48f);
    [SerializeField] private Vector2 bigLayoutSize = new Vector2(64f, 64f);
    [SerializeField] private bool isItemBig;
    private UICraftHintWidgetData data;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UICraftHintWidget", false, typeof(LayoutElement));
        var widget = root.gameObject.AddComponent<UICraftHintWidget>();
        widget.rectTransform = root;
        widget.layoutElement = root.GetComponent<LayoutElement>();
        widget.craftResultItem = UIItemCell.Create(root);
        widget.craftResultItem.gameObject.SetActive(true);
    }

    public void RedrawCraftHint(UICraftHintWidgetData data)
    {
        this.data = data;
        RedrawCraftHint();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RedrawCraftHint()
    {
        CraftElementBase element = data?.CraftComponent?.CurrentCraftElement;
        if (element == null)
        {
            Hide();
            return;
        }
        gameObject.SetActive(true);
        Vector2 size = isItemBig ? bigLayoutSize : defaultLayoutSize;
        layoutElement.minWidth = size.x;
        layoutElement.minHeight = size.y;
        rectTransform.sizeDelta = size;
        craftResultItem.Draw(element.Def.output.FirstOrDefault() ?? new Item(), false, -1, false, 1);
        craftResultItem.UpdateStatusIcon(element.CraftStatus, default(ItemType));
    }

    /// <summary>Each frame while shown: the status icon follows the current craft.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate()
    {
        CraftElementBase element = data?.CraftComponent?.CurrentCraftElement;
        if (element != null) craftResultItem.UpdateStatusIcon(element.CraftStatus, default(ItemType));
    }

    private void Update() => CustomUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => gameObject.SetActive(false);
}

// ---------------------------------------------------------------- tooltips and notifications

/// <summary>The tooltip: one at a time, at a target, with a header, a text and, for a craft, a status line.</summary>
public partial class UITooltip : MonoBehaviour
{
    private static UITooltip instance;

    [SerializeField] private TextMeshProUGUI header;
    [SerializeField] private TextMeshProUGUI text;
    [SerializeField] private UICraftStatusInfoWidget statusInfoWidget;
    private Transform target;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UITooltip", false, typeof(Image));
        instance = root.gameObject.AddComponent<UITooltip>();
        instance.header = UIParts.Text(root, "Header", null);
        instance.text = UIParts.Text(root, "Text", null);
        instance.statusInfoWidget = UICraftStatusInfoWidget.Create(root);
    }

    /// <summary>The offset from the target is not modelled.</summary>
    public static void ShowSimpleInfo(Transform target, string text, Vector2 offset = default, string header = null) =>
        instance.Show(target, header, text, null);

    /// <summary>The cell's item by name, with the status line when there is one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowCraftInfo(UIItemCell uiItemCell, CraftDef craftDef, ref UICraftStatusInfoWidgetData statusInfoWidgetData) =>
        instance.Show(uiItemCell.transform, null, LLBase.L(uiItemCell.Item?.id), statusInfoWidgetData);

    public static bool IsTooltipShowingAtTarget(Transform target) => instance.gameObject.activeSelf && instance.target == target;

    public static void Hide()
    {
        instance.target = null;
        instance.gameObject.SetActive(false);
    }

    private void Show(Transform target, string header, string text, UICraftStatusInfoWidgetData status)
    {
        this.target = target;
        this.header.text = header ?? "";
        this.text.text = text ?? "";
        statusInfoWidget.gameObject.SetActive(status != null);
        if (status != null) statusInfoWidget.Redraw(status);
        gameObject.SetActive(true);
    }
}

public partial class UICraftStatusInfoWidgetData
{
    public string Text { get; }
    public TextAlignmentOptions Alignment { get; }
    public TextStyle TextStyle { get; }
    public Sprite StatusIcon { get; }

    public UICraftStatusInfoWidgetData(string text, TextAlignmentOptions alignment, TextStyle textStyle, Sprite statusIcon)
    {
        Text = text;
        Alignment = alignment;
        TextStyle = textStyle;
        StatusIcon = statusIcon;
    }
}

/// <summary>A craft's status line in the tooltip: its icon and its text, localised.</summary>
public partial class UICraftStatusInfoWidget : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TextMeshProUGUI label;
    private UICraftStatusInfoWidgetData data;

    internal static UICraftStatusInfoWidget Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "CraftStatusInfo", false);
        var widget = root.gameObject.AddComponent<UICraftStatusInfoWidget>();
        widget.icon = UIParts.Child(root, "Icon", true, typeof(Image)).GetComponent<Image>();
        widget.label = UIParts.Text(root, "Label", null);
        return widget;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Redraw(UICraftStatusInfoWidgetData data)
    {
        this.data = data;
        icon.sprite = data.StatusIcon;
        label.text = LLBase.L(data.Text);
        label.alignment = data.Alignment;
        if (data.TextStyle != null) (label.GetComponent<TextStyleComponent>() ?? label.gameObject.AddComponent<TextStyleComponent>()).SetTextStyle(data.TextStyle);
    }
}

/// <summary>Shows a tooltip while the pointer is over its object: its action on enter, hidden on exit.</summary>
public partial class UIMouseTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private Action show;

    /// <summary>With catchPointer the object's graphic (a clear image when it has none) takes the pointer.
    /// Following the pointer, the offset and the delay are not modelled.</summary>
    public static void AttachCustom(GameObject go, Action show, bool catchPointer, bool followPointer = false, Vector2 offset = default, float delay = 0f)
    {
        (go.GetComponent<UIMouseTooltip>() ?? go.AddComponent<UIMouseTooltip>()).show = show;
        if (!catchPointer) return;
        Graphic graphic = go.GetComponent<Graphic>();
        if (graphic == null) (graphic = go.AddComponent<Image>()).color = Color.clear;
        graphic.raycastTarget = true;
    }

    public void OnPointerEnter(PointerEventData eventData) => show?.Invoke();
    public void OnPointerExit(PointerEventData eventData) => UITooltip.Hide();
}

/// <summary>Shows short messages: each is a label "Notification" under it, the newest last.</summary>
public partial class UINotificator : MonoBehaviour
{
    internal static void Create(Transform parent) =>
        LazySingleton<UINotificator>.Instance = UIParts.Child(parent, "UINotificator", true, typeof(VerticalLayoutGroup)).gameObject.AddComponent<UINotificator>();

    public void ShowSimpleTextNotification(string text) => UIParts.Text(transform, "Notification", null).text = text;
}

// ---------------------------------------------------------------- item cell, styles, switch

public partial class UIItemCell
{
    [SerializeField] private TextStyleComponent countLabelStyle;
    private Item item;

    internal Item Item => item;

    /// <summary>Shows the item: its icon (the named sprite of its id) and count times multiplier, or with
    /// showHave "have/count"; nonInteractable greys it.</summary>
    public void Draw(Item item, bool showHave, int have, bool nonInteractable, int multiplier)
    {
        this.item = item;
        icon.sprite = EasySpritesCollection.Instance.GetSprite(item.id);
        int count = item.Count * multiplier;
        countLabel.text = showHave ? have + "/" + count : count > 1 ? count.ToString() : "";
        nonInteractableItemImg.gameObject.SetActive(nonInteractable);
    }

    /// <summary>Empties the cell; full also takes off its status and marks.</summary>
    public void Flush(bool full)
    {
        item = null;
        icon.sprite = null;
        countLabel.text = "";
        if (!full) return;
        UpdateStatusIcon(null);
        nonInteractableItemImg.gameObject.SetActive(false);
        selection.gameObject.SetActive(false);
    }

    /// <summary>The status's sprite "craft_status_&lt;status&gt;"; none shown when there is no such sprite.</summary>
    public void UpdateStatusIcon(CraftStatus status, ItemType itemType) =>
        UpdateStatusIcon(EasySpritesCollection.Instance.GetSprite("craft_status_" + status.ToString().ToLowerInvariant()));

    public void UpdateStatusIcon(Sprite sprite)
    {
        statusIcon.sprite = sprite;
        statusIcon.gameObject.SetActive(sprite != null);
    }
}

public partial class TextStyleComponent
{
    public TextStyle CurrentTextStyle => style;
}

public partial class UISwitchButton
{
    public int CurrentFieldIndex => index;

    /// <summary>Off: the arrows take no clicks and the keys don't step.</summary>
    public bool IsInteractable
    {
        get => increaseButton.interactable;
        set => decreaseButton.interactable = increaseButton.interactable = value;
    }
}

namespace LazyBearTechnology
{
    public static partial class LazyUI
    {
        /// <summary>The interface root canvas's scale.</summary>
        public static float ScaleFactor => GUIElements.Instance != null ? GUIElements.Instance.GetComponent<Canvas>().scaleFactor : 1f;
    }

    public partial class LLBase
    {
        public static bool HasL(string id) => id != null && Texts.ContainsKey(id);
    }

    /// <summary>The game's single instance of T (set where it is made).</summary>
    public static partial class LazySingleton<T> where T : class
    {
        public static T Instance { get; set; }
    }

    public partial class GamepadNavigationItem
    {
        public static event Action<GamepadNavigationItem> OnFocusStatic;
        public UnityEvent OnFocus = new UnityEvent();
        public UnityEvent OnUnfocus = new UnityEvent();

        /// <summary>The focus came or went: its events run.</summary>
        internal void FocusChanged(bool focused)
        {
            if (!focused)
            {
                OnUnfocus.Invoke();
                return;
            }
            OnFocus.Invoke();
            OnFocusStatic?.Invoke(this);
        }
    }
}

namespace UnityEngine.UI
{
    public static partial class UIExtensions
    {
        /// <summary>Moves the scroll rect's content along the axis so that the target lies in the viewport,
        /// margin included (world corners; no layout).</summary>
        public static void ScrollToVisiblePosition(this ScrollRect scrollRect, RectTransform target, RectTransform.Axis axis, float margin)
        {
            int i = axis == RectTransform.Axis.Vertical ? 1 : 0;
            var item = new Vector3[4];
            var view = new Vector3[4];
            target.GetWorldCorners(item);
            (scrollRect.viewport ?? (RectTransform)scrollRect.transform).GetWorldCorners(view);
            float over = item[2][i] + margin - view[2][i];
            float under = item[0][i] - margin - view[0][i];
            Vector2 position = scrollRect.content.anchoredPosition;
            position[i] -= over > 0f ? over : under < 0f ? under : 0f;
            scrollRect.content.anchoredPosition = position;
        }
    }
}
