// Stand-in for the game's windows and widgets the Almanac uses or patches: widgets drawn from data
// (LazyWidget), the tooltip's item, entity, craft and perk forms, the inventory item menu
// (PlayerInventoryUIItemOpHandler and the context menu window), the journal's pages (main page with its
// talents and perks, tech tree page with its unlock card), the linked entity cards, the tech tree element
// window, the tutorial window and the HUD's NPC widget. Built like Windows.cs: each Create makes the child
// names and private fields the Almanac reads; GUIElements and CharacterWindow call them.
//
// A run opens the item menu with new PlayerInventoryUIItemOpHandler().OnPlayerInvItemPressed2(cell) for a
// cell drawn with the item; a perk tooltip with UITooltip.ShowPerk(perkDef, target); the journal with
// LazyUI.GetWindow<CharacterWindow>().Open(null), whose main page draws the player's perks (a perk's
// button runs its OnPress); a tech card window with LazyUI.GetWindow<UITechTreeElementWindow>().Open(new
// UITechTreeElementWindowData { TechDef = tech }).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LazyBearTechnology
{
    /// <summary>A UI element of the game: a window or a widget.</summary>
    public abstract partial class LazyWidgetBase : MonoBehaviour
    {
    }

    /// <summary>A widget drawn from its data: Draw keeps the data and redraws.</summary>
    public abstract partial class LazyWidget<T> : LazyWidgetBase where T : class
    {
        private T data;

        public T WidgetData => data;

        public void Draw(T data)
        {
            this.data = data;
            Redraw();
        }

        public virtual void Redraw() { }
    }

    public abstract partial class LazyWindow<T>
    {
        public Canvas Canvas => GetComponent<Canvas>();

        public void Open() => Open(null);

        /// <summary>The tips for the focused item; the window's own tips unless a window says more.</summary>
        protected virtual void PrintTips(GamepadNavigationItem gamepadNavigationItem) => PrintTips();
    }

    /// <summary>Input the UI can switch off and hold back: off, no key reads; after ClearAllKeysDown no key
    /// reads as down in that frame; after WaitForRelease a key reads again once it was let go.</summary>
    public partial class LazyInput
    {
        private static bool inputOff;
        private static int allClearedAt = -1;
        private static readonly HashSet<int> waitingRelease = new HashSet<int>();

        public static void SetInputActivity(bool active) => inputOff = !active;
        public static void ClearAllKeysDown() => allClearedAt = Time.frameCount;
        public static void WaitForRelease(GameKey key) => waitingRelease.Add(key.value);

        private static bool Read(GameKey key, bool down)
        {
            if (key == null || inputOff || down && allClearedAt == Time.frameCount) return false;
            if (waitingRelease.Contains(key.value))
            {
                if (ReadRaw(key, false)) return false;
                waitingRelease.Remove(key.value);
            }
            return ReadRaw(key, down);
        }
    }

    public partial class GamepadNavigationItem
    {
        /// <summary>The navigation group the item belongs to.</summary>
        public int group;

        public void SetCallbacks(Action onFocus, Action onUnfocus, Action onSelect)
        {
            (OnFocus = new UnityEvent()).AddListener(() => onFocus());
            (OnUnfocus = new UnityEvent()).AddListener(() => onUnfocus());
            (OnSelect = new UnityEvent()).AddListener(() => onSelect());
        }

        /// <summary>Runs the item's focus events without moving the window's focus.</summary>
        public void Focus()
        {
            IsFocused = true;
            FocusChanged(true);
        }

        public void Unfocus()
        {
            IsFocused = false;
            FocusChanged(false);
        }

        public void ResetCustomDirections() => customDirections = new GamepadNavigationItem[4];
    }

    public partial class GamepadNavigationController
    {
        public bool IsEnabled => isActiveAndEnabled;
    }

    /// <summary>A tip bar that is a plain label.</summary>
    public partial class LazyButtonTipsStr : LazyButtonTips
    {
    }

    /// <summary>While the button is not interactable, a click, the pointer entering and leaving run the
    /// onNotInteractable events instead.</summary>
    public partial class LazyButton
    {
        public UnityEvent onNotInteractableClick = new UnityEvent();
        public UnityEvent onNotInteractableEnter = new UnityEvent();
        public UnityEvent onNotInteractableExit = new UnityEvent();

        /// <summary>The button's events exist (they are made with the button).</summary>
        private bool eventsSanitized = true;
    }
}

public partial class ControllerIconLibrary
{
    /// <summary>A keyboard key's name as the game writes it.</summary>
    public string GetKeycodeString(KeyCode keyCode) => keyCode.ToString();
}

namespace UnityEngine.UI
{
    public static partial class UIExtensions
    {
        /// <summary>The game's font icon of that name, as a TextMeshPro sprite tag.</summary>
        public static string FontIcon(this string iconName) => "<sprite name=\"" + iconName + "\">";
    }
}

// ---------------------------------------------------------------- the tooltip

/// <summary>The tooltip's data widgets: a text line, a separator.</summary>
public partial class UITooltipTextWidgetData : LazyWidgetDataBase
{
    public string Text;
    public TextAlignmentOptions Alignment;
    public TextStyle TextStyle;

    public UITooltipTextWidgetData(string text, TextAlignmentOptions alignment, TextStyle textStyle)
    {
        Text = text;
        Alignment = alignment;
        TextStyle = textStyle;
    }
}

public partial class UITooltipSeparatorWidgetData : LazyWidgetDataBase
{
}

public partial class UITooltip
{
    [SerializeField] private TextStyle smallDescriptionTextStyle = Resources.Load<TextStyle>("TextStyles/small_font-regular_text_3");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowItemCell(UIItemCell uiItemCell) =>
        instance.Show(uiItemCell.transform, LLBase.L(uiItemCell.DisplayingItem?.id), null, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowCraftOutputCell(UIItemCell uiItemCell) => ShowItemCell(uiItemCell);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowLinkedEntity(LinkedEntityWidget entityWidget) =>
        instance.Show(entityWidget.transform, LLBase.L(entityWidget.WidgetData?.Id), null, null);

    /// <summary>The perk's name over its lines (AddPerkWidgets), one text line each.</summary>
    public static void ShowPerk(PerkDef perkDef, RectTransform target, Vector2 offset = default)
    {
        var widgets = new List<LazyWidgetDataBase>();
        AddPerkWidgets(widgets, perkDef);
        instance.Show(target, LLBase.L(perkDef.id), string.Join("\n", widgets.Select(w => w is UITooltipTextWidgetData line ? line.Text : "")), null);
    }

    /// <summary>The perk's description line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddPerkWidgets(List<LazyWidgetDataBase> widgetData, PerkDef perkDef) =>
        widgetData.Add(new UITooltipTextWidgetData(LLBase.L(perkDef.id + "_desc"), TextAlignmentOptions.Left, instance.smallDescriptionTextStyle));

    public static void HideImmediately() => Hide();
}

public partial class TextStyle
{
    public LocalizedFont Font;

    /// <summary>The text in the style's colour, and with withSize in its size.</summary>
    public string ApplyStyleToString(string text, bool withSize, bool withFont)
    {
        Color32 c = color;
        string styled = $"<color=#{c.r:X2}{c.g:X2}{c.b:X2}>{text}</color>";
        return withSize ? $"<size={fontSize}>{styled}</size>" : styled;
    }
}

/// <summary>A font with an asset per language.</summary>
public partial class LocalizedFont : ScriptableObject
{
    public TMP_FontAsset fontAsset;

    public TMP_FontAsset GetFontAssetFor(string language, bool bold, bool withFallback) => fontAsset;
}

// ---------------------------------------------------------------- the inventory item menu

public enum ItemRelatedWidgetState { Default, Gamepad }

public partial class UIItemCell
{
    private ItemRelatedWidgetState state;

    public Item DisplayingItem => item;

    /// <summary>Draw with the cell's other marks: the price, the count in red while fewer are had than
    /// wanted, the star, the selection, the device state and the status icon.</summary>
    public void Draw(Item item, bool showHave, int have, bool nonInteractable, int multiplier, bool showPrice, int price, bool markMissing,
        bool showStar, bool selected, ItemRelatedWidgetState state, bool showStatus)
    {
        Draw(item, showHave, have, nonInteractable, multiplier);
        priceLabel.text = showPrice ? price.ToString() : "";
        countLabel.color = markMissing && showHave && have < item.Count * multiplier ? Color.red : Color.white;
        starIcon.gameObject.SetActive(showStar);
        selection.gameObject.SetActive(selected);
        statusIcon.gameObject.SetActive(showStatus && statusIcon.sprite != null);
        this.state = state;
    }

    /// <summary>The cell's button no longer runs anything.</summary>
    public void ClearCallbacks()
    {
        LazyButton button = GetComponent<LazyButton>();
        button.onClick.RemoveAllListeners();
        button.onEnter.RemoveAllListeners();
        button.onExit.RemoveAllListeners();
    }
}

/// <summary>An entry of the context menu: its text and action; closeOnPress closes the menu first.</summary>
public partial class UIContextMenuWindowWidgetData : LazyWidgetDataBase
{
    public string Text;
    public Action Action;
    public bool CloseOnPress;

    public UIContextMenuWindowWidgetData(string text, Action action, bool closeOnPress)
    {
        Text = text;
        Action = action;
        CloseOnPress = closeOnPress;
    }
}

public partial class UIContextMenuWindowData : LazyWidgetDataBase
{
    public List<UIContextMenuWindowWidgetData> Options = new List<UIContextMenuWindowWidgetData>();
}

/// <summary>The context menu: a button "Option&lt;n&gt;" per entry.</summary>
public partial class UIContextMenuWindow : LazyWindow<UIContextMenuWindowData>
{
    [SerializeField] private Transform options;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UIContextMenuWindow", false, typeof(GamepadNavigationController));
        var window = root.gameObject.AddComponent<UIContextMenuWindow>();
        window.options = UIParts.Child(root, "Options", true, typeof(VerticalLayoutGroup));
    }

    public override void Open(UIContextMenuWindowData data)
    {
        foreach (Transform old in options) DestroyImmediate(old.gameObject);
        for (int i = 0; i < data.Options.Count; i++)
        {
            UIContextMenuWindowWidgetData option = data.Options[i];
            LazyButton button = UIParts.Button(options, "Option" + i, null);
            UIParts.Text(button.transform, "Label", null).text = option.Text;
            button.onClick.AddListener(() =>
            {
                if (option.CloseOnPress) Close();
                option.Action?.Invoke();
            });
            button.SetCallbacksIntoGamepadNavigationItem();
        }
        base.Open(data);
    }
}

/// <summary>Presses on the player's inventory cells.</summary>
public partial class PlayerInventoryUIItemOpHandler
{
    /// <summary>The second press on a cell opens the item's context menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerInvItemPressed2(UIItemCell cell)
    {
        Item item = cell.DisplayingItem;
        if (item == null || item.IsEmpty) return;
        var data = new UIContextMenuWindowData();
        FillContextPressData(item, data);
        LazyUI.GetWindow<UIContextMenuWindow>().Open(data);
    }

    /// <summary>The game's own entry: drop the item from the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillContextPressData(Item item, UIContextMenuWindowData contextMenuWindowData) =>
        contextMenuWindowData.Options.Add(new UIContextMenuWindowWidgetData(LLBase.L("ui_drop"), () => MainGame.PlayerData?.inventory.Data.Inventory.Remove(item), true));
}

// ---------------------------------------------------------------- linked entity cards

public enum LinkedEntityType { Recipe, Alchemy, Building, TownProject, Item, ItemToUnlock, Schematic }

/// <summary>What a linked entity card shows: one definition, and what a click on it does.</summary>
public partial class LinkedEntityWidgetData
{
    public LinkedEntityType LinkedEntityType;
    public CraftDef CraftDef;
    public AlchemyFormulaDef AlchemyFormulaDef;
    public BuildingDef BuildingDef;
    public TownBuildingDef TownBuildingDef;
    public ItemDef ItemDef;
    public Item Item;
    public int Count = 1;
    public bool IsInactive;
    public bool NotShowStudyWidgetInItemTooltips;
    public bool ShowCraftedAtFromCraftDefInsteadOfItem;
    public Action OnClicked;

    public LinkedEntityWidgetData(CraftDef craftDef, Action onClicked) : this(LinkedEntityType.Recipe, onClicked) { CraftDef = craftDef; }
    public LinkedEntityWidgetData(AlchemyFormulaDef alchemyFormulaDef, Action onClicked) : this(LinkedEntityType.Alchemy, onClicked) { AlchemyFormulaDef = alchemyFormulaDef; }
    public LinkedEntityWidgetData(TownBuildingDef townBuildingDef, Action onClicked) : this(LinkedEntityType.TownProject, onClicked) { TownBuildingDef = townBuildingDef; }
    public LinkedEntityWidgetData(ItemDef itemDef, Action onClicked) : this(LinkedEntityType.Item, onClicked) { ItemDef = itemDef; }

    public LinkedEntityWidgetData(BuildingDef buildingDef, Action onClicked, int count, bool isInactive) : this(LinkedEntityType.Building, onClicked)
    {
        BuildingDef = buildingDef;
        Count = count;
        IsInactive = isInactive;
    }

    private LinkedEntityWidgetData(LinkedEntityType type, Action onClicked)
    {
        LinkedEntityType = type;
        OnClicked = onClicked;
    }

    /// <summary>The shown definition's id.</summary>
    public string Id => CraftDef?.id ?? AlchemyFormulaDef?.id ?? BuildingDef?.id ?? TownBuildingDef?.id ?? ItemDef?.id ?? Item?.id;
}

/// <summary>A card: the entity's icon (the named sprite of its id), its button running OnClicked, and the
/// selection frame shown while the pointer is on it.</summary>
public partial class LinkedEntityWidget : LazyWidget<LinkedEntityWidgetData>
{
    [SerializeField] private Image icon;
    [SerializeField] private LazyButton button;
    [SerializeField] private GameObject selectionFrame;

    public LazyButton Button => button;

    internal static LinkedEntityWidget Create(Transform parent, string name)
    {
        LazyButton button = UIParts.Button(parent, name, null);
        ((RectTransform)button.transform).sizeDelta = new Vector2(42, 42);
        var widget = button.gameObject.AddComponent<LinkedEntityWidget>();
        widget.button = button;
        widget.icon = UIParts.Child(button.transform, "Icon", true, typeof(Image)).GetComponent<Image>();
        widget.selectionFrame = UIParts.Child(button.transform, "Selection", false, typeof(Image)).gameObject;
        button.onEnter.AddListener(() => widget.selectionFrame.SetActive(true));
        button.onExit.AddListener(() => widget.selectionFrame.SetActive(false));
        return widget;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Redraw()
    {
        icon.sprite = EasySpritesCollection.Instance.GetSprite(WidgetData.Id);
        button.interactable = !WidgetData.IsInactive;
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => WidgetData.OnClicked?.Invoke());
    }
}

public partial class UITechTreeElementWindowData : LazyWidgetDataBase
{
    public TechDef TechDef;
}

/// <summary>A tech's card window: a linked card "Unlock&lt;n&gt;" per craft, building, town project and formula
/// the tech unlocks. Clicking a card selects it (Selected).</summary>
public partial class UITechTreeElementWindow : LazyWindow<UITechTreeElementWindowData>
{
    [SerializeField] private Transform unlocks;
    [SerializeField] private LinkedEntityWidget unlockPrefab;

    public LinkedEntityWidgetData Selected { get; private set; }

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UITechTreeElementWindow", false, typeof(GamepadNavigationController));
        var window = root.gameObject.AddComponent<UITechTreeElementWindow>();
        window.unlocks = UIParts.Child(root, "Unlocks", true, typeof(HorizontalLayoutGroup));
        window.unlockPrefab = LinkedEntityWidget.Create(root, "UnlockPrefab");
        window.unlockPrefab.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Open(UITechTreeElementWindowData data)
    {
        base.Open(data);
        foreach (Transform old in unlocks) DestroyImmediate(old.gameObject);
        GameBalance balance = GameBalance.Me;
        var cards = new List<LinkedEntityWidgetData>();
        cards.AddRange(data.TechDef.craftsAfterUnlock.Select(id => new LinkedEntityWidgetData(balance.GetDataOrNull<CraftDef>(id), null)));
        cards.AddRange(data.TechDef.buildingsAfterUnlock.Select(id => new LinkedEntityWidgetData(balance.GetDataOrNull<BuildingDef>(id), null, 1, false)));
        cards.AddRange(data.TechDef.townBuildingsAfterUnlock.Select(id => new LinkedEntityWidgetData(balance.GetDataOrNull<TownBuildingDef>(id), null)));
        cards.AddRange(data.TechDef.alchemyFormulasAfterUnlock.Select(id => new LinkedEntityWidgetData(balance.GetDataOrNull<AlchemyFormulaDef>(id), null)));
        for (int i = 0; i < cards.Count; i++)
        {
            LinkedEntityWidgetData card = cards[i];
            card.OnClicked = () => Selected = card;
            LinkedEntityWidget widget = Instantiate(unlockPrefab, unlocks);
            widget.name = "Unlock" + i;
            widget.gameObject.SetActive(true);
            widget.Draw(card);
        }
        GamepadNavigationController?.ReinitItems(LazyInput.IsGamepadActive);
    }
}

// ---------------------------------------------------------------- the journal's pages

public partial class CharacterWindow
{
    /// <summary>Opening the journal draws its main page.</summary>
    public override void Open(LazyWidgetDataBase data)
    {
        base.Open(data);
        GetComponentInChildren<CharMainPageWidget>(true).Redraw();
    }

    private static void CreatePages(Transform window)
    {
        CharMainPageWidget.Create(window);
        TechTreePageWidget.Create(window);
    }
}

/// <summary>The tech tree page: the unlock card its cards are made from.</summary>
public partial class TechTreePageWidget : MonoBehaviour
{
    [SerializeField] private LinkedEntityWidget unlockWidgetPrefab;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "TechTreePage", false);
        root.gameObject.AddComponent<TechTreePageWidget>().unlockWidgetPrefab = LinkedEntityWidget.Create(root, "UnlockWidgetPrefab");
    }
}

/// <summary>The journal's main page: the talent widgets and the perks widget with a widget per perk the
/// player has.</summary>
public partial class CharMainPageWidget : MonoBehaviour
{
    [SerializeField] private List<TalentWidget> talentWidgets = new List<TalentWidget>();
    [SerializeField] private PerksWidget perksWidget;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "MainPage", true);
        var page = root.gameObject.AddComponent<CharMainPageWidget>();
        page.talentWidgets.Add(TalentWidget.Create(UIParts.Child(root, "Talents", true, typeof(HorizontalLayoutGroup))));
        page.perksWidget = UIParts.Child(root, "Perks", true, typeof(HorizontalLayoutGroup)).gameObject.AddComponent<PerksWidget>();
    }

    public void Redraw() => perksWidget.Redraw();
}

public partial class PerksWidget : MonoBehaviour
{
    public void Redraw()
    {
        foreach (Transform old in transform) DestroyImmediate(old.gameObject);
        List<PerkData> perks = MainGame.Instance?.GameSave?.perkSystemData.activePerks ?? new List<PerkData>();
        foreach (PerkData perk in perks) PerkWidget.Create(transform, "Perk_" + perk.id).Draw(new PerkWidgetData { PerkData = perk });
    }
}

public partial class PerkWidgetData
{
    public PerkData PerkData;
    public Action OnPress;
}

/// <summary>A perk's icon button: a press runs the data's OnPress; the pointer on it shows the perk's
/// tooltip.</summary>
public partial class PerkWidget : LazyWidget<PerkWidgetData>
{
    [SerializeField] private LazyButton button;
    [SerializeField] private Image icon;

    internal static PerkWidget Create(Transform parent, string name)
    {
        RectTransform root = UIParts.Child(parent, name, false);
        var widget = root.gameObject.AddComponent<PerkWidget>();
        widget.button = UIParts.Button(root, "Button", null);
        widget.icon = UIParts.Child(widget.button.transform, "Icon", true, typeof(Image)).GetComponent<Image>();
        root.gameObject.SetActive(true);
        return widget;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (button == null) button = GetComponentInChildren<LazyButton>(true);
        if (button == null) return;
        button.onClick.AddListener(() => WidgetData?.OnPress?.Invoke());
        button.onEnter.AddListener(OnOver);
        button.onExit.AddListener(OnOut);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Redraw() => icon.sprite = EasySpritesCollection.Instance.GetSprite(WidgetData?.PerkData?.id);

    private void OnOver()
    {
        PerkDef perk = GameBalance.Me?.GetDataOrNull<PerkDef>(WidgetData?.PerkData?.id);
        if (perk != null) UITooltip.ShowPerk(perk, (RectTransform)transform);
    }

    private void OnOut() => UITooltip.Hide();
}

public partial class TalentWidgetData
{
    public string TalentId;
    public int Value;

    public TalentWidgetData(string talentId, int value)
    {
        TalentId = talentId;
        Value = value;
    }
}

/// <summary>A talent: its name and level.</summary>
public partial class TalentWidget : LazyWidget<TalentWidgetData>
{
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private TextMeshProUGUI valueLabel;

    internal static TalentWidget Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "Talent", true, typeof(GamepadNavigationItem));
        var widget = root.gameObject.AddComponent<TalentWidget>();
        widget.label = UIParts.Text(root, "Label", null);
        widget.valueLabel = UIParts.Text(root, "Value", null);
        return widget;
    }

    public override void Redraw()
    {
        label.text = LLBase.L(WidgetData.TalentId);
        valueLabel.text = WidgetData.Value.ToString();
    }
}

// ---------------------------------------------------------------- tutorial, NPC widget

/// <summary>The tutorial: its pages, each with its localised labels; a run adds pages.</summary>
public partial class UITutorialWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private List<GameObject> pages = new List<GameObject>();

    internal static void Create(Transform parent) =>
        UIParts.Child(parent, "UITutorialWindow", false, typeof(GamepadNavigationController)).gameObject.AddComponent<UITutorialWindow>();
}

/// <summary>The HUD's widget of the person talked to: portrait, name and reputation bar.</summary>
public partial class UINpcWidget : MonoBehaviour
{
    [SerializeField] private Image portrait;
    [SerializeField] private TextMeshProUGUI npcNameLabel;
    [SerializeField] private TextMeshProUGUI repLabel;
    [SerializeField] private TextMeshProUGUI repIcon;
    [SerializeField] private Slider progressBar;
    [SerializeField] private Color toReplace = Color.white;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "NpcWidget", false);
        root.sizeDelta = new Vector2(170, 44);
        var widget = root.gameObject.AddComponent<UINpcWidget>();
        widget.portrait = UIParts.Child(root, "Portrait", true, typeof(Image)).GetComponent<Image>();
        widget.npcNameLabel = UIParts.Text(root, "Name", null);
        widget.repLabel = UIParts.Text(root, "Rep", null);
        widget.repIcon = UIParts.Text(root, "RepIcon", null);
        widget.progressBar = UIParts.Child(root, "ProgressBar", true, typeof(Slider)).GetComponent<Slider>();
    }
}

public partial class GUIElements
{
    public UINpcWidget NpcWidget => hud != null ? hud.GetComponentInChildren<UINpcWidget>(true) : null;
}
