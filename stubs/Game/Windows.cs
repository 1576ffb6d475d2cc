// Stand-in for the game's interface: GUIElements, the root that holds the windows, the HUD and the
// prefabs (built in its Awake, as the game's scene holds them), the windows the plugins open or clone
// (pause menu, settings, controls, character window, dialog) and their widgets (switch row, tab button,
// dialog button, item cell, key-binding row), text styles, controller glyphs and the game settings.
// Every window and widget is built by its own Create with the child names and the private fields the
// plugins look up; Init and Open wire them. Written from the plugins' calls only; no layout, no rendering.
//
// Boot: MainGame.Boot() (Environment.cs) creates the GUIElements object. In a running game
// (MainGame.gameState == Game) GUIElements shows the HUD, and InGameMenu (Escape) with no window open
// opens the pause menu (LazyUI.GetWindow<UIGamePauseWindow>().Open(null) does the same).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds the game's interface in code instead of from a scene. GUIElements.Awake makes the overlay
/// canvas and the UIFitter, then calls each window's static Create, which adds the named child
/// objects and fills the private fields the windows read; the windows' Init and Open then hook up
/// the buttons. Each frame GUIElements.Update shows the HUD only during play, and opens the pause
/// window (which pauses the game until it closes) when the in-game menu key is pressed with no
/// window on top. A switch row steps its index with wrap-around or clamping and passes the new
/// index to its callback. The controls window waits for the next keyboard key, writes it into the
/// binding and saves it through GameSettings as "gameKeyValue keyCode" lines;
/// ApplySavedGameBindings copies the saved lines back into the live bindings. A dialog is rebuilt
/// from copies of its button prefab on every Open, and a press plays the sound, closes the window
/// if asked, then runs the callback.
/// </summary>
public enum UIWindowSizeType { Small, Big }

/// <summary>The interface root: a screen-sized canvas with the UIFitter that holds the windows.</summary>
public partial class GUIElements : MonoBehaviour
{
    public static GUIElements Instance { get; private set; }
    public static event Action<UIWindowSizeType> OnWindowSizeTypeChanged;

    [SerializeField] private UIFitter uiFitter;
    private HUD hud;
    private UIWindowSizeType sizeType = UIWindowSizeType.Big;

    public Transform Root => transform;

    public UIWindowSizeType UIWindowSizeType
    {
        get => sizeType;
        set
        {
            if (sizeType == value) return;
            sizeType = value;
            OnWindowSizeTypeChanged?.Invoke(value);
        }
    }

    private void Awake()
    {
        Instance = this;
        gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        gameObject.AddComponent<EventSystem>();
        ((RectTransform)transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        // An overlay canvas sits with its centre on the screen's centre, so screen pixels run from 0 at the bottom left.
        transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        foreach (string style in new[] { "small_font-regular_text_3", "small_font-regular_text_4", "small_font_bold-characteristic_value", "small_font_bold-effects_header", "small_font_bold-header_1-text_1" })
            Resources.Register("TextStyles/" + style, TextStyle.Create(style, style.Contains("header") ? 16f : 12f));
        foreach (string sprite in new[] { "btn_i-check", "main_window-header_1", "i_journal_keeper" })
        {
            var texture = new Texture2D(24, 24) { name = sprite };
            Resources.Register("Sprites/" + sprite, Sprite.Create(texture, new Rect(0, 0, 24, 24), new Vector2(0.5f, 0.5f)));
        }
        uiFitter = UIParts.Child(transform, "UIFitter", true, typeof(UIFitter)).GetComponent<UIFitter>();
        UIParts.Stretch((RectTransform)uiFitter.transform);
        hud = HUD.Create(uiFitter.transform);
        UIGamePauseWindow.Create(uiFitter.transform);
        UIGameSettingsWindow.Create(uiFitter.transform);
        UIGameBindingSettingsWindow.Create(uiFitter.transform);
        CharacterWindow.Create(uiFitter.transform);
        UIDialogWindow.Create(uiFitter.transform);
        UIZombieWorkerWindow.Create(uiFitter.transform);
        UICraftWindow.Create(uiFitter.transform);
        UICraftSelectionWindow.Create(uiFitter.transform);
        UISingleCraftWindow.Create(uiFitter.transform);
        UIItemCountWindow.Create(uiFitter.transform);
        UITooltip.Create(uiFitter.transform);
        UIContextMenuWindow.Create(uiFitter.transform);
        UITechTreeElementWindow.Create(uiFitter.transform);
        UITutorialWindow.Create(uiFitter.transform);
        UINotificator.Create(uiFitter.transform);
        MapVirtualCursor.Create(uiFitter.transform);
        UIPrefabsPooler.Create(transform);
    }

    private void Update()
    {
        bool inGame = MainGame.Instance != null && MainGame.Instance.gameState == MainGame.GameState.Game;
        if (hud.gameObject.activeSelf != inGame) hud.gameObject.SetActive(inGame);
        if (!inGame || LazyWindowsStackController.Top != null || !LazyInput.GetKeyDown(GameKey.InGameMenu)) return;
        LazyUI.GetWindow<UIGamePauseWindow>().Open(null);
        LazyInput.ClearKeyDown(GameKey.InGameMenu);
    }
}

/// <summary>The area the windows are placed in.</summary>
public partial class UIFitter : MonoBehaviour
{
}

/// <summary>Builds the plain parts the game's prefabs are made of.</summary>
internal static class UIParts
{
    internal static RectTransform Child(Transform parent, string name, bool active, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.SetActive(active);
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
    }

    /// <summary>A label; with a locale id it is localised.</summary>
    internal static TextMeshProUGUI Text(Transform parent, string name, string localeId)
    {
        var text = Child(parent, name, true, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        text.text = LLBase.L(localeId) ?? "";
        if (localeId != null) text.gameObject.AddComponent<LocalizedLabel>().langToken = localeId;
        return text;
    }

    /// <summary>A button with a navigation item and a localised "Label".</summary>
    internal static LazyButton Button(Transform parent, string name, string localeId)
    {
        var button = Child(parent, name, true, typeof(Image), typeof(GamepadNavigationItem)).gameObject.AddComponent<LazyButton>();
        button.onClickSound = "ui_click";
        button.onEnterSound = "ui_hover";
        if (localeId != null) Text(button.transform, "Label", localeId);
        return button;
    }
}

/// <summary>The frame of a settings-style window: a header with title and close button, the Content,
/// and the tip bar.</summary>
public partial class GenericWindowLayout : MonoBehaviour
{
    internal static RectTransform Create(Transform window, string titleId, out LazyButton close)
    {
        RectTransform layout = UIParts.Child(window, "GenericWindowLayout", true, typeof(GenericWindowLayout));
        RectTransform header = UIParts.Child(UIParts.Child(layout, "Frame", true), "HeaderGroup", true);
        UIParts.Text(header, "Header", titleId);
        close = UIParts.Button(header, "CloseButton", null);
        close.LazyUIElementId = window.name + "_close";
        RectTransform content = UIParts.Child(layout, "Content", true, typeof(ContentSizeFitter), typeof(VerticalLayoutGroup));
        UIParts.Text(layout, "Tips", null).gameObject.AddComponent<LazyButtonTips>();
        return content;
    }
}

public partial class UIGamePauseWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private LazyButton continueBtn;
    [SerializeField] private LazyButton settingsBtn;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UIGamePauseWindow", false, typeof(GamepadNavigationController));
        RectTransform buttons = UIParts.Child(root, "Buttons", true, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        var window = root.gameObject.AddComponent<UIGamePauseWindow>();
        window.continueBtn = UIParts.Button(buttons, "ContinueButton", "pause_continue");
        window.settingsBtn = UIParts.Button(buttons, "SettingsButton", "pause_settings");
        window.continueBtn.LazyUIElementId = "pause_continue";
        window.settingsBtn.LazyUIElementId = "pause_settings";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init()
    {
        base.Init();
        continueBtn.onClick.AddListener(Close);
        settingsBtn.onClick.AddListener(() => LazyUI.GetWindow<UIGameSettingsWindow>().Open(null));
        continueBtn.SetCallbacksIntoGamepadNavigationItem();
        settingsBtn.SetCallbacksIntoGamepadNavigationItem();
    }

    /// <summary>The game pauses while the pause menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Open(LazyWidgetDataBase data)
    {
        base.Open(data);
        MainGame.IsGamePaused = true;
    }

    public override void Close()
    {
        base.Close();
        MainGame.IsGamePaused = false;
    }
}

public partial class UIGameSettingsWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private UISwitchButton vSyncButton;
    [SerializeField] private UISwitchButton fullscreenButton;
    private bool vSync = true;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UIGameSettingsWindow", false, typeof(GamepadNavigationController));
        UIParts.Stretch(UIParts.Child(root, "BgShadow", true, typeof(Image)));
        RectTransform content = GenericWindowLayout.Create(root, "settings_title", out LazyButton close);
        var window = root.gameObject.AddComponent<UIGameSettingsWindow>();
        window.closeButton = close;
        window.vSyncButton = UISwitchButton.Create(content, "VSync", "settings_vsync");
        window.fullscreenButton = UISwitchButton.Create(content, "Fullscreen", "settings_fullscreen");
    }

    public override void Init()
    {
        base.Init();
        string[] offOn = { LLBase.L("ui_off"), LLBase.L("ui_on") };
        vSyncButton.Initialize(i => vSync = i == 1, offOn, vSync ? 1 : 0, "settings_vsync", null, null, true);
        fullscreenButton.Initialize(i => Screen.fullScreen = i == 1, offOn, Screen.fullScreen ? 1 : 0, "settings_fullscreen", null, null, true);
    }
}

/// <summary>A settings row: its name, and a value stepped by the arrows, by the row's decrease/increase
/// keys while it has the pad focus, or by UpdateField.</summary>
public partial class UISwitchButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI leftName;
    [SerializeField] private TextMeshProUGUI amountLabel;
    [SerializeField] private LazyButton decreaseButton;
    [SerializeField] private LazyButton increaseButton;
    [SerializeField] private GamepadNavigationItem gamepadNavigationItem;
    [SerializeField] private GameKey[] decreaseKeys = { GameKey.DpadLeft };
    [SerializeField] private GameKey[] increaseKeys = { GameKey.DpadRight };
    private Action<int> callback;
    private string[] labels = Array.Empty<string>();
    private Sprite[] icons;
    private string[] tooltips;
    private int index;
    private bool loop;

    internal static UISwitchButton Create(Transform parent, string name, string titleId)
    {
        RectTransform row = UIParts.Child(parent, name, true, typeof(GamepadNavigationItem));
        var button = row.gameObject.AddComponent<UISwitchButton>();
        button.gamepadNavigationItem = row.GetComponent<GamepadNavigationItem>();
        button.leftName = UIParts.Text(row, "LeftName", titleId);
        button.decreaseButton = UIParts.Button(row, "ToLeft", null);
        RectTransform back = UIParts.Child(row, "Back", true, typeof(Image));
        button.amountLabel = UIParts.Text(back, "Value", null);
        button.increaseButton = UIParts.Button(row, "ToRight", null);
        return button;
    }

    public void Initialize(Action<int> callback, string[] labels, int index, string title = null, Sprite[] icons = null, string[] tooltips = null, bool loop = true)
    {
        this.callback = callback;
        this.icons = icons;
        this.tooltips = tooltips;
        this.loop = loop;
        if (!string.IsNullOrEmpty(title)) leftName.text = LLBase.L(title);
        decreaseButton.onClick = new Button.ButtonClickedEvent();
        decreaseButton.onClick.AddListener(() => Step(-1));
        increaseButton.onClick = new Button.ButtonClickedEvent();
        increaseButton.onClick.AddListener(() => Step(1));
        ReinitLabels(labels);
        UpdateField(index, false);
    }

    public void ReinitLabels(string[] labels)
    {
        this.labels = labels;
        if (index < labels.Length) amountLabel.text = labels[index];
    }

    public void UpdateField(int index, bool invokeCallback = false)
    {
        this.index = index;
        amountLabel.text = index < labels.Length ? labels[index] : "";
        if (invokeCallback) callback?.Invoke(index);
    }

    private void Step(int delta)
    {
        int next = loop ? (index + delta + labels.Length) % labels.Length : Mathf.Clamp(index + delta, 0, labels.Length - 1);
        if (next != index) UpdateField(next, true);
    }

    private void Update()
    {
        if (gamepadNavigationItem == null || !gamepadNavigationItem.IsFocused || !IsInteractable || labels.Length == 0 || !LazyWindowsStackController.IsOnTop(transform)) return;
        if (decreaseKeys.Any(LazyInput.GetKeyDown)) Step(-1);
        else if (increaseKeys.Any(LazyInput.GetKeyDown)) Step(1);
    }
}

/// <summary>Settings > Controls: a row per key to bind; clicking a row waits for the next key pressed
/// (Escape cancels), which becomes its binding and is saved.</summary>
public partial class UIGameBindingSettingsWindow : LazyWindow<LazyWidgetDataBase>
{
    public static event Action OnBtnUpdated;

    [SerializeField] private UIGameBindingElement elementPrefab;
    [SerializeField] private Transform content;
    private List<GameKey> keysToBind = new List<GameKey>();
    private KeyBinding waiting;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UIGameBindingSettingsWindow", false, typeof(GamepadNavigationController));
        RectTransform content = GenericWindowLayout.Create(root, "controls_title", out LazyButton close);
        var window = root.gameObject.AddComponent<UIGameBindingSettingsWindow>();
        window.closeButton = close;
        window.content = content;
        window.elementPrefab = UIGameBindingElement.Create(root);
    }

    /// <summary>The keys with a keyboard key are the ones to bind.</summary>
    public override void Init()
    {
        base.Init();
        keysToBind = LazyInput.GameBindings.keyBindings.Where(b => b.keyCode != KeyCode.None).Select(b => b.gameKey).ToList();
    }

    public override void Open(LazyWidgetDataBase data)
    {
        base.Open(data);
        Redraw();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Redraw()
    {
        foreach (Transform row in content) DestroyImmediate(row.gameObject);
        foreach (GameKey key in keysToBind)
        {
            KeyBinding binding = LazyInput.GameBindings?.keyBindings.Find(b => b.gameKey == key);
            if (binding == null) continue;
            UIGameBindingElement row = Instantiate(elementPrefab, content);
            row.name = "Binding_" + key.value;
            row.gameObject.SetActive(true);
            row.Initialize(binding);
            row.Button.onClick.AddListener(() => waiting = binding);
        }
        GamepadNavigationController?.ReinitItems(LazyInput.IsGamepadActive);
    }

    protected override void Update()
    {
        if (waiting == null) { base.Update(); return; }
        if (Input.GetKeyDown(KeyCode.Escape)) { waiting = null; return; }
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None || key >= KeyCode.Mouse0 || !Input.GetKeyDown(key)) continue;
            waiting.keyCode = key;
            GameSettings.SaveBinding(waiting);
            waiting = null;
            Redraw();
            OnBtnUpdated?.Invoke();
            return;
        }
    }
}

/// <summary>A Controls row: the action's name and its key.</summary>
public partial class UIGameBindingElement : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI actionLabel;
    [SerializeField] private TextMeshProUGUI keyLabel;
    [SerializeField] private LazyButton button;

    internal LazyButton Button => button;

    internal static UIGameBindingElement Create(Transform parent)
    {
        RectTransform row = UIParts.Child(parent, "BindingElementPrefab", false);
        var element = row.gameObject.AddComponent<UIGameBindingElement>();
        element.actionLabel = UIParts.Text(row, "ActionLabel", null);
        element.button = UIParts.Button(row, "KeyButton", null);
        element.keyLabel = UIParts.Text(element.button.transform, "Label", null);
        return element;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(KeyBinding binding)
    {
        actionLabel.text = LLBase.L(binding.localeId);
        keyLabel.text = binding.keyCode.ToString();
    }
}

/// <summary>A tab of the character window: label, hover and active marks, the separator to its right.</summary>
public partial class CharPageTabButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private GameObject rightSeparator;
    [SerializeField] private LazyButton button;
    [SerializeField] private GameObject hover;
    [SerializeField] private GameObject activeMark;

    internal static CharPageTabButton Create(Transform parent, string name, string titleId)
    {
        LazyButton button = UIParts.Button(parent, name, null);
        var tab = button.gameObject.AddComponent<CharPageTabButton>();
        tab.button = button;
        tab.label = UIParts.Text(button.transform, "Label", titleId);
        tab.hover = UIParts.Child(button.transform, "Hover", false, typeof(Image)).gameObject;
        tab.activeMark = UIParts.Child(button.transform, "Active", false, typeof(Image)).gameObject;
        tab.rightSeparator = UIParts.Child(button.transform, "Separator", true, typeof(Image)).gameObject;
        return tab;
    }

    private void OnEnter() => hover.SetActive(true);
    private void OnExit() => hover.SetActive(false);

    /// <summary>The active tab shows its mark and takes no clicks.</summary>
    public void UpdateState(bool active)
    {
        activeMark.SetActive(active);
        button.interactable = !active;
    }
}

/// <summary>The character window (journal), with its tab row.</summary>
public partial class CharacterWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private GameObject charPageTabButtonParent;
    [SerializeField] private CharPageTabButton charPageTabButtonPrefab;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "CharacterWindow", false, typeof(GamepadNavigationController));
        RectTransform tabs = UIParts.Child(root, "Tabs", true, typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
        var window = root.gameObject.AddComponent<CharacterWindow>();
        window.charPageTabButtonParent = tabs.gameObject;
        window.charPageTabButtonPrefab = CharPageTabButton.Create(tabs, "Tab_Character", "char_tab_character");
        CharPageTabButton.Create(tabs, "Tab_Skills", "char_tab_skills");
        CharPageTabButton.Create(tabs, "Tab_Journal", "char_tab_journal");
        UIParts.Text(tabs, "NextTabGamepadHelper", null).text = ControllerIconLibrary.GetIconId(GameKey.NextTab);
        UIParts.Text(tabs, "PrevTabGamepadHelper", null).text = ControllerIconLibrary.GetIconId(GameKey.PrevTab);
        CreatePages(root);
    }
}

public partial class UIDialogWindowData : LazyWidgetDataBase
{
    public string Title;
    public string Text;
    public ButtonData OkBtnData;
    public ButtonData BackBtnData;

    /// <summary>A dialog button: its action, text, icon, whether it closes the dialog, its key and sound.</summary>
    public partial class ButtonData
    {
        public Action callback;
        public string text;
        public Sprite icon;
        public bool closeWindow;
        public GameKey gameKey;
        public string sound;

        public ButtonData(Action callback, string text, Sprite icon, bool closeWindow, GameKey gameKey, string sound)
        {
            this.callback = callback; this.text = text; this.icon = icon; this.closeWindow = closeWindow; this.gameKey = gameKey; this.sound = sound;
        }
    }
}

/// <summary>The dialog: title, text and its buttons, made from buttonPrefab; a button's key presses it.</summary>
public partial class UIDialogWindow : LazyWindow<UIDialogWindowData>
{
    [SerializeField] private UIDialogWindowButton buttonPrefab;
    [SerializeField] private TextMeshProUGUI title;
    [SerializeField] private TextMeshProUGUI text;
    [SerializeField] private Transform buttons;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UIDialogWindow", false, typeof(GamepadNavigationController));
        UIParts.Stretch(UIParts.Child(root, "BgShadow", true, typeof(Image)));
        RectTransform content = GenericWindowLayout.Create(root, null, out LazyButton close);
        var window = root.gameObject.AddComponent<UIDialogWindow>();
        window.closeButton = close;
        window.title = root.Find("GenericWindowLayout/Frame/HeaderGroup/Header").GetComponent<TextMeshProUGUI>();
        window.text = UIParts.Text(content, "Text", null);
        window.buttons = UIParts.Child(content, "Buttons", true, typeof(HorizontalLayoutGroup));
        window.buttonPrefab = UIDialogWindowButton.Create(root);
    }

    public override void Open(UIDialogWindowData data)
    {
        base.Open(data);
        title.text = data.Title;
        text.text = data.Text;
        DialogButtons.Draw(buttons, buttonPrefab, data.OkBtnData, data.BackBtnData, Press);
        GamepadNavigationController?.ReinitItems(LazyInput.IsGamepadActive);
    }

    private bool Press(UIDialogWindowData.ButtonData button) => DialogButtons.Press(button, Close);

    protected override Dictionary<GameKey, Func<bool>> GetGameKeyDelegates() =>
        DialogButtons.Keys(base.GetGameKeyDelegates(), data?.OkBtnData, data?.BackBtnData, Press);
}

/// <summary>A dialog's OK and Back buttons: drawn from the data, pressed by a click or their game key.</summary>
internal static class DialogButtons
{
    internal static void Draw(Transform buttons, UIDialogWindowButton prefab, UIDialogWindowData.ButtonData ok, UIDialogWindowData.ButtonData back, Func<UIDialogWindowData.ButtonData, bool> press)
    {
        foreach (Transform old in buttons) UnityEngine.Object.DestroyImmediate(old.gameObject);
        foreach (UIDialogWindowData.ButtonData button in new[] { ok, back })
        {
            if (button == null) continue;
            UIDialogWindowButton copy = UnityEngine.Object.Instantiate(prefab, buttons);
            copy.gameObject.SetActive(true);
            copy.Set(button.text, () => press(button));
        }
    }

    internal static bool Press(UIDialogWindowData.ButtonData button, Action close)
    {
        LazyAudio.PlayAndForget(button.sound);
        if (button.closeWindow) close();
        button.callback?.Invoke();
        return true;
    }

    internal static Dictionary<GameKey, Func<bool>> Keys(Dictionary<GameKey, Func<bool>> keys, UIDialogWindowData.ButtonData ok, UIDialogWindowData.ButtonData back, Func<UIDialogWindowData.ButtonData, bool> press)
    {
        foreach (UIDialogWindowData.ButtonData button in new[] { ok, back })
            if (button?.gameKey != null) keys[button.gameKey] = () => press(button);
        return keys;
    }
}

/// <summary>A dialog button: its LazyButton, label, and the mouse and gamepad variants.</summary>
public partial class UIDialogWindowButton : MonoBehaviour
{
    [SerializeField] private LazyButton lazyButton;
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private GameObject mouseObj;
    [SerializeField] private GameObject gamepadObj;

    internal static UIDialogWindowButton Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "DialogButtonPrefab", false, typeof(LayoutElement));
        var button = root.gameObject.AddComponent<UIDialogWindowButton>();
        button.lazyButton = UIParts.Button(root, "Button", null);
        button.mouseObj = UIParts.Child(button.lazyButton.transform, "Mouse", true).gameObject;
        button.label = UIParts.Text(button.mouseObj.transform, "Label", null);
        button.gamepadObj = UIParts.Child(button.lazyButton.transform, "Gamepad", false).gameObject;
        UIParts.Text(button.gamepadObj.transform, "Glyph", null);
        return button;
    }

    internal void Set(string text, Func<bool> press)
    {
        label.text = text;
        lazyButton.onClick.AddListener(() => press());
        lazyButton.SetCallbacksIntoGamepadNavigationItem();
        mouseObj.SetActive(!LazyInput.IsGamepadActive);
        gamepadObj.SetActive(LazyInput.IsGamepadActive);
    }
}

/// <summary>Hands out UI elements made from its prefabs and takes them back.</summary>
public partial class UIPrefabsPooler : MonoBehaviour
{
    public static UIPrefabsPooler Instance { get; private set; }

    [SerializeField] private List<Component> prefabs = new List<Component>();
    private readonly List<Component> pooled = new List<Component>();

    internal static void Create(Transform parent)
    {
        Instance = UIParts.Child(parent, "UIPrefabsPooler", true).gameObject.AddComponent<UIPrefabsPooler>();
        Instance.prefabs.Add(UIItemCell.Create(Instance.transform));
    }

    public T GetElementFromPool<T>(Transform parent) where T : Component
    {
        T element = pooled.OfType<T>().FirstOrDefault(e => e != null);
        if (element != null) pooled.Remove(element);
        else element = Instantiate(prefabs.OfType<T>().First(), parent);
        element.transform.SetParent(parent, false);
        element.gameObject.SetActive(true);
        return element;
    }

    public void ReleaseElementToPool<T>(T element) where T : Component
    {
        element.gameObject.SetActive(false);
        element.transform.SetParent(transform, false);
        pooled.Add(element);
    }
}

/// <summary>An inventory cell: the item's icon with its marks and labels.</summary>
public partial class UIItemCell : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private Image selection;
    [SerializeField] private Image nonInteractableItemImg;
    [SerializeField] private Image starIcon;
    [SerializeField] private TextMeshProUGUI iconLabelPlaceholder;
    [SerializeField] private Image selectionNonInteractable;
    [SerializeField] private TextMeshProUGUI countLabel;
    [SerializeField] private TextMeshProUGUI priceLabel;
    [SerializeField] private Image statusIcon;

    internal static UIItemCell Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "UIItemCell", false, typeof(Image), typeof(GamepadNavigationItem));
        root.gameObject.AddComponent<LazyButton>();
        root.sizeDelta = new Vector2(42, 42);
        var cell = root.gameObject.AddComponent<UIItemCell>();
        Image Part(string name, bool active) => UIParts.Child(root, name, active, typeof(Image)).GetComponent<Image>();
        cell.selection = Part("Selection", false);
        cell.icon = Part("Icon", true);
        cell.icon.rectTransform.sizeDelta = new Vector2(32, 32);
        cell.nonInteractableItemImg = Part("NonInteractable", false);
        cell.selectionNonInteractable = Part("SelectionNonInteractable", false);
        cell.starIcon = Part("Star", false);
        cell.statusIcon = Part("Status", false);
        cell.iconLabelPlaceholder = UIParts.Text(root, "IconLabel", null);
        cell.countLabel = UIParts.Text(root, "Count", null);
        cell.countLabelStyle = cell.countLabel.gameObject.AddComponent<TextStyleComponent>();
        cell.priceLabel = UIParts.Text(root, "Price", null);
        return cell;
    }
}

/// <summary>The map's virtual cursor for the pad.</summary>
public partial class MapVirtualCursor : MonoBehaviour
{
    [SerializeField] private RectTransform cursorRectTransform;

    internal static void Create(Transform parent)
    {
        RectTransform root = UIParts.Child(parent, "MapVirtualCursor", false);
        var cursor = root.gameObject.AddComponent<MapVirtualCursor>();
        cursor.cursorRectTransform = UIParts.Child(root, "Cursor", true, typeof(Image));
        cursor.cursorRectTransform.sizeDelta = new Vector2(32, 32);
    }
}

/// <summary>A named text style: font size and colour.</summary>
public partial class TextStyle : ScriptableObject
{
    public float fontSize;
    public Color color = Color.white;

    internal static TextStyle Create(string name, float fontSize)
    {
        TextStyle style = CreateInstance<TextStyle>();
        style.name = name;
        style.fontSize = fontSize;
        return style;
    }
}

/// <summary>Gives its label a text style.</summary>
public partial class TextStyleComponent : MonoBehaviour
{
    public TextStyle style;

    public void SetTextStyle(TextStyle textStyle)
    {
        style = textStyle;
        TMP_Text label = GetComponent<TMP_Text>();
        if (label == null) return;
        label.fontSize = textStyle.fontSize;
        label.color = textStyle.color;
    }
}

public partial class GameKeyIconType
{
}

public partial class ControllerIconLibrary : ScriptableObject
{
    /// <summary>The pad glyph of a game key, as a TextMeshPro sprite tag named after the key.</summary>
    public static string GetIconId(GameKey gameKey, GameKeyIconType iconType = null, bool forceGamepad = true) =>
        "<sprite name=\"" + Enumeration.GetNameOfStaticField<GameKey>(gameKey.value) + "\">";
}

/// <summary>The player's settings: the saved keyboard keys (a file beside the saves) and the language.</summary>
public partial class GameSettings
{
    public partial class KeyboardKeybinding
    {
        public int gameKeyValue;
        public KeyCode keyCode;
    }

    private static GameSettings instance;
    public static event Action OnLanguageChanged;

    public List<KeyboardKeybinding> keyboardKeybindings = new List<KeyboardKeybinding>();
    private bool savedGameBindingsApplied;

    /// <summary>Lines "gameKeyValue keyCode".</summary>
    private static string FilePath => Path.Combine(Application.persistentDataPath, "keybindings.txt");

    internal static void Load()
    {
        instance = new GameSettings();
        if (!File.Exists(FilePath)) return;
        foreach (string[] parts in File.ReadAllLines(FilePath).Select(l => l.Split(' ')).Where(p => p.Length == 2))
            if (int.TryParse(parts[0], out int value) && Enum.TryParse(parts[1], out KeyCode key))
                instance.keyboardKeybindings.Add(new KeyboardKeybinding { gameKeyValue = value, keyCode = key });
    }

    /// <summary>The saved keys go into the live bindings, after the input made them.</summary>
    internal static void ApplySavedGameBindings(GameBindings bindings)
    {
        foreach (KeyboardKeybinding saved in instance.keyboardKeybindings)
        {
            KeyBinding binding = bindings.keyBindings.Find(b => b.gameKey.value == saved.gameKeyValue);
            if (binding != null) binding.keyCode = saved.keyCode;
        }
        instance.savedGameBindingsApplied = true;
    }

    internal static void SaveBinding(KeyBinding binding)
    {
        instance.keyboardKeybindings.RemoveAll(k => k.gameKeyValue == binding.gameKey.value);
        instance.keyboardKeybindings.Add(new KeyboardKeybinding { gameKeyValue = binding.gameKey.value, keyCode = binding.keyCode });
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, instance.keyboardKeybindings.Select(k => k.gameKeyValue + " " + k.keyCode));
    }

    public static void SetLanguage(string language)
    {
        LLBase.CurrentLang = language;
        OnLanguageChanged?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public static partial class UIExtensions
    {
        /// <summary>No layout in the stand-in: sizes stay as set.</summary>
        public static void RefreshContentFitter(this RectTransform rectTransform) { }
    }
}
