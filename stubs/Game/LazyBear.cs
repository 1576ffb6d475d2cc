// Stand-in for the game's UI and input framework (namespace LazyBearTechnology): game keys and their
// bindings, the input that maps keyboard keys and Rewired buttons to game keys, windows with their
// window stack and per-frame key handling, buttons, gamepad navigation, key tips, localisation and
// sounds. Written from the plugins' calls only; no rendering.
//
// Keys: LazyInput reads a game key as its bound KeyCode (Input) or as the Rewired button whose action
// id is the key's value (player 0). The top window handles the keys each frame in LazyWindow.Update:
// the first pressed key of GetGameKeyDelegates() whose handler returns true is consumed (ClearKeyDown),
// so no other reader sees it down in that frame. InGameMenu and Back run OnPressedBack, which closes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LazyBearTechnology
{
    /// <summary>A class of named constants: public static fields of the type, compared by value.</summary>
    public abstract partial class Enumeration
    {
        public readonly int value;

        protected Enumeration(int value) { this.value = value; }

        /// <summary>The name of T's static field holding this value, "" when none does.</summary>
        public static string GetNameOfStaticField<T>(int value) where T : Enumeration =>
            typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.FieldType == typeof(T) && (f.GetValue(null) as T)?.value == value)?.Name ?? "";

        public override bool Equals(object obj) => obj is Enumeration e && e.GetType() == GetType() && e.value == value;
        public override int GetHashCode() => value;
        public static bool operator ==(Enumeration a, Enumeration b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Enumeration a, Enumeration b) => !(a == b);
    }

    /// <summary>A game action. Its value is also its Rewired action id on the pad (L3 is action 20; the
    /// sticks are axes 0/1 and 16/17, so no key uses those ids).</summary>
    public partial class GameKey : Enumeration
    {
        public static readonly GameKey InGameMenu = new GameKey(2);
        public static readonly GameKey Back = new GameKey(3);
        public static readonly GameKey Select = new GameKey(4);
        public static readonly GameKey Action = new GameKey(5);
        public static readonly GameKey Interaction = new GameKey(6);
        public static readonly GameKey Inventory = new GameKey(7);
        public static readonly GameKey ItemMove = new GameKey(8);
        public static readonly GameKey Fold = new GameKey(9);
        public static readonly GameKey CraftWindowZoneSwitch = new GameKey(10);
        public static readonly GameKey PrevTab = new GameKey(11);
        public static readonly GameKey NextTab = new GameKey(12);
        public static readonly GameKey PrevSubTab = new GameKey(13);
        public static readonly GameKey NextSubTab = new GameKey(14);
        public static readonly GameKey DecSlider = new GameKey(15);
        public static readonly GameKey IncSlider = new GameKey(18);
        public static readonly GameKey LeftStick = new GameKey(20);
        public static readonly GameKey RightStickAsGameKey = new GameKey(21);
        public static readonly GameKey DpadUp = new GameKey(22);
        public static readonly GameKey DpadDown = new GameKey(23);
        public static readonly GameKey DpadLeft = new GameKey(24);
        public static readonly GameKey DpadRight = new GameKey(25);
        public static readonly GameKey SpeechSkip2 = new GameKey(26);

        public GameKey(int value) : base(value) { }
    }

    public partial class KeyBinding
    {
        public GameKey gameKey;
        public string localeId;
        public KeyCode keyCode;
        public KeyCode[] additionalKeyCodes = Array.Empty<KeyCode>();
    }

    public partial class GameBindings
    {
        public List<KeyBinding> keyBindings = new List<KeyBinding>();

        /// <summary>Every game key, with its default keyboard key (None: pad only).</summary>
        internal static GameBindings CreateDefault()
        {
            var keys = new Dictionary<GameKey, KeyCode>
            {
                [GameKey.InGameMenu] = KeyCode.Escape, [GameKey.Back] = KeyCode.Backspace, [GameKey.Select] = KeyCode.Return,
                [GameKey.Action] = KeyCode.F, [GameKey.Interaction] = KeyCode.E, [GameKey.Inventory] = KeyCode.Tab,
                [GameKey.PrevTab] = KeyCode.Q, [GameKey.NextTab] = KeyCode.R, [GameKey.SpeechSkip2] = KeyCode.Space,
                [GameKey.DpadUp] = KeyCode.UpArrow, [GameKey.DpadDown] = KeyCode.DownArrow,
                [GameKey.DpadLeft] = KeyCode.LeftArrow, [GameKey.DpadRight] = KeyCode.RightArrow,
            };
            var bindings = new GameBindings();
            foreach (FieldInfo f in typeof(GameKey).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var key = (GameKey)f.GetValue(null);
                bindings.keyBindings.Add(new KeyBinding { gameKey = key, localeId = "key_" + f.Name, keyCode = keys.TryGetValue(key, out KeyCode k) ? k : KeyCode.None });
            }
            return bindings;
        }
    }

    /// <summary>The game's input: game keys read through the bindings, per frame.</summary>
    public partial class LazyInput
    {
        private static LazyInput instance;
        private static readonly Dictionary<int, int> clearedAt = new Dictionary<int, int>();
        private GameBindings gameBindings;

        public static bool IsInitialized => instance != null;
        public static GameBindings GameBindings => instance?.gameBindings;

        /// <summary>The pad drives the UI (the game follows the last device used; a run sets it).</summary>
        public static bool IsGamepadActive { get; set; }

        public static bool IsInputActive() => IsInitialized && !inputOff;

        /// <summary>Creates the input with the default bindings, once; the saved ones are applied after it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryInit()
        {
            if (instance == null) instance = new LazyInput { gameBindings = GameBindings.CreateDefault() };
        }

        public static bool GetKeyDown(GameKey key) => Read(key, true);
        public static bool GetKey(GameKey key) => Read(key, false);

        /// <summary>The key no longer reads as down in this frame.</summary>
        public static void ClearKeyDown(GameKey key) { if (key != null) clearedAt[key.value] = Time.frameCount; }

        public static Vector2 GetDirection() => Stick(0, 1);
        public static Vector2 GetDirection2() => Stick(16, 17);

        private static bool ReadRaw(GameKey key, bool down)
        {
            if (key == null || instance == null) return false;
            if (down && clearedAt.TryGetValue(key.value, out int frame) && frame == Time.frameCount) return false;
            Func<KeyCode, bool> pressed = down ? Input.GetKeyDown : Input.GetKey;
            KeyBinding binding = instance.gameBindings.keyBindings.Find(b => b.gameKey == key);
            if (binding != null && (pressed(binding.keyCode) || binding.additionalKeyCodes.Any(pressed))) return true;
            if (!ReInput.isReady) return false;
            Player pad = ReInput.players.GetPlayer(0);
            return down ? pad.GetButtonDown(key.value) : pad.GetButton(key.value);
        }

        private static Vector2 Stick(int x, int y)
        {
            if (!ReInput.isReady) return Vector2.zero;
            Player pad = ReInput.players.GetPlayer(0);
            return new Vector2(pad.GetAxis(x), pad.GetAxis(y));
        }
    }

    /// <summary>The data a window is opened with.</summary>
    public partial class LazyWidgetDataBase
    {
    }

    /// <summary>The open windows, the last opened on top. Every window counts as modal.</summary>
    public static class LazyWindowsStackController
    {
        private static readonly List<MonoBehaviour> stack = new List<MonoBehaviour>();

        public static bool HasAnyModalWindowOpened => Top != null;
        public static LazyWidgetBase ActiveWindow => Top as LazyWidgetBase;

        internal static MonoBehaviour Top
        {
            get
            {
                stack.RemoveAll(w => w == null);
                return stack.Count > 0 ? stack[stack.Count - 1] : null;
            }
        }

        /// <summary>The object is the top window or lies inside it.</summary>
        internal static bool IsOnTop(Transform t) => Top != null && t.IsChildOf(Top.transform);

        public static bool IsWindowOpened(MonoBehaviour window) => stack.Any(w => ReferenceEquals(w, window));

        internal static void AddToStack(MonoBehaviour window)
        {
            RemoveFromStack(window);
            stack.Add(window);
        }

        public static void RemoveFromStack(MonoBehaviour window) => stack.RemoveAll(w => ReferenceEquals(w, window));
    }

    /// <summary>A game window: shown by Open (Init on the first open), hidden by Close; the shown windows
    /// form the window stack and the top one handles the game keys each frame.</summary>
    public abstract partial class LazyWindow<T> : LazyWidgetBase where T : LazyWidgetDataBase
    {
        [SerializeField] protected LazyButton closeButton;
        [SerializeField] protected LazyButtonTips lazyButtonTips;
        protected T data;
        private bool initialized;
        private bool gamepad;

        public bool IsShown { get; private set; }
        public bool IsTop => LazyWindowsStackController.Top == this;
        public GamepadNavigationController GamepadNavigationController => GetComponent<GamepadNavigationController>();

        /// <summary>The tip bar of the window's layout, when it was not set.</summary>
        private void Awake()
        {
            if (lazyButtonTips == null) lazyButtonTips = GetComponentInChildren<LazyButtonTips>(true);
        }

        public virtual void Init()
        {
            initialized = true;
            if (closeButton != null) InitCloseButton(closeButton);
        }

        public virtual void Open(T data)
        {
            if (!initialized) Init();
            this.data = data;
            ShowWindow();
            LazyWindowsStackController.AddToStack(this);
            IsShown = true;
            gamepad = LazyInput.IsGamepadActive;
            GamepadNavigationController?.ReinitItems(gamepad);
            PrintTips();
        }

        public virtual void Close() => Hide();
        public virtual void CloseWithoutCallback() => Hide();

        private void Hide()
        {
            IsShown = false;
            LazyWindowsStackController.RemoveFromStack(this);
            HideWindow();
        }

        protected virtual void InitCloseButton(LazyButton button) => button.onClick.AddListener(Close);

        protected virtual bool OnPressedBack()
        {
            Close();
            return true;
        }

        protected virtual Dictionary<GameKey, Func<bool>> GetGameKeyDelegates() =>
            new Dictionary<GameKey, Func<bool>> { [GameKey.InGameMenu] = OnPressedBack, [GameKey.Back] = OnPressedBack };

        protected virtual void Update()
        {
            if (gamepad != LazyInput.IsGamepadActive)
            {
                gamepad = LazyInput.IsGamepadActive;
                UpdateGamepadDependentStuff();
            }
            if (!IsShown || !IsTop) return;
            foreach (KeyValuePair<GameKey, Func<bool>> key in GetGameKeyDelegates())
            {
                if (!LazyInput.GetKeyDown(key.Key) || !key.Value()) continue;
                LazyInput.ClearKeyDown(key.Key);
                return;
            }
            GamepadNavigationController?.Navigate();
        }

        protected virtual void UpdateGamepadDependentStuff() => PrintTips();
        protected virtual void ShowWindow() => gameObject.SetActive(true);
        protected virtual void HideWindow() => gameObject.SetActive(false);

        protected virtual void PrintTips()
        {
            if (lazyButtonTips != null) lazyButtonTips.Print(new List<LazyGameKeyTip> { LazyGameKeyTip.Back(true, true, true) }, "  ");
        }

        protected virtual void TestDraw() { }
    }

    public static partial class LazyUI
    {
        /// <summary>The game's window of that type, shown or not.</summary>
        public static T GetWindow<T>() where T : MonoBehaviour => UnityEngine.Object.FindObjectsOfType<T>(true).FirstOrDefault();
    }

    /// <summary>A key tip: the key and what it does.</summary>
    public partial class LazyGameKeyTip
    {
        public GameKey gameKey;
        public string text;
        public bool showOnKeyboard;
        public bool showOnGamepad;
        /// <summary>text is a localisation id.</summary>
        public bool localize;

        public LazyGameKeyTip(GameKey gameKey, string text, bool showOnKeyboard = true, bool showOnGamepad = true, bool localize = false)
        {
            this.gameKey = gameKey; this.text = text; this.showOnKeyboard = showOnKeyboard; this.showOnGamepad = showOnGamepad; this.localize = localize;
        }

        public static LazyGameKeyTip Back(bool showOnKeyboard, bool showOnGamepad, bool localize) =>
            new LazyGameKeyTip(GameKey.Back, "btn_back", showOnKeyboard, showOnGamepad, localize);

        public string Text => localize ? LLBase.L(text) : text;
    }

    /// <summary>A window's tip bar: the tips for the active device, joined, in its label.</summary>
    public partial class LazyButtonTips : MonoBehaviour
    {
        public string Text { get; private set; } = "";

        public void Print(List<LazyGameKeyTip> tips, string separator)
        {
            Text = string.Join(separator, tips.Where(t => LazyInput.IsGamepadActive ? t.showOnGamepad : t.showOnKeyboard).Select(t => t.Text));
            if (GetComponent<TMP_Text>() is TMP_Text label && label != null) label.text = Text;
        }
    }

    /// <summary>The game's button: a click (pointer, or Select on its navigation item) plays its sound and
    /// runs onClick; the pointer entering plays the enter sound and runs onEnter.</summary>
    public partial class LazyButton : Button, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public string onClickSound;
        public string onEnterSound;
        public UnityEvent onEnter = new UnityEvent();
        public UnityEvent onExit = new UnityEvent();

        /// <summary>The id the UI element manager knows the button by.</summary>
        public string LazyUIElementId { get; set; }

        private void Awake() => LazyUIElementManager.TryRegisterElement(this);
        private void OnDestroy() => LazyUIElementManager.TryUnregisterElement(this);

        public void OnPointerClick(PointerEventData eventData) => Press();

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (interactable) LazyAudio.PlayAndForget(onEnterSound);
            else onNotInteractableEnter.Invoke();
            onEnter.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!interactable) onNotInteractableExit.Invoke();
            onExit.Invoke();
        }

        private void Press()
        {
            if (!interactable)
            {
                onNotInteractableClick.Invoke();
                return;
            }
            LazyAudio.PlayAndForget(onClickSound);
            onClick.Invoke();
        }

        /// <summary>Select on the button's navigation item clicks it.</summary>
        public void SetCallbacksIntoGamepadNavigationItem()
        {
            GamepadNavigationItem item = GetComponent<GamepadNavigationItem>();
            if (item == null) return;
            item.OnSelect = new UnityEvent();
            item.OnSelect.AddListener(Press);
        }

        /// <summary>No text tint in the stand-in.</summary>
        public void RefreshTextTransitions() { }
    }

    /// <summary>The UI elements by id; an id belongs to one element at a time.</summary>
    public static class LazyUIElementManager
    {
        private static readonly Dictionary<string, LazyButton> elements = new Dictionary<string, LazyButton>();

        public static bool TryRegisterElement(LazyButton element)
        {
            string id = element.LazyUIElementId;
            if (string.IsNullOrEmpty(id) || elements.TryGetValue(id, out LazyButton other) && other != null) return false;
            elements[id] = element;
            return true;
        }

        public static bool TryUnregisterElement(LazyButton element)
        {
            string id = element.LazyUIElementId;
            if (id == null || !elements.TryGetValue(id, out LazyButton known) || !ReferenceEquals(known, element)) return false;
            return elements.Remove(id);
        }
    }

    public static class LazyAudio
    {
        /// <summary>The sounds played, in order (nothing is heard).</summary>
        public static readonly List<string> Played = new List<string>();

        public static void PlayAndForget(string sound)
        {
            if (!string.IsNullOrEmpty(sound)) Played.Add(sound);
        }
    }

    // UP, DOWN and RIGHT: the Almanac's other spelling of the same directions.
    public enum GUIDirection { Up, Down, Left, Right, UP = Up, DOWN = Down, RIGHT = Right }

    /// <summary>A stop of the gamepad navigation; Select on it runs OnSelect.</summary>
    public partial class GamepadNavigationItem : MonoBehaviour
    {
        public bool Active = true;
        public GameObject focusFrame;
        public UnityEvent OnSelect = new UnityEvent();
        private GamepadNavigationItem[] customDirections = new GamepadNavigationItem[4];

        public bool IsFocused { get; internal set; }

        public GamepadNavigationItem GetCustomDirectionItem(GUIDirection direction) => customDirections[(int)direction];

        /// <summary>With <paramref name="mutual"/> the item also leads back here the opposite way.</summary>
        public void SetCustomDirectionItem(GUIDirection direction, GamepadNavigationItem item, bool mutual = false)
        {
            customDirections[(int)direction] = item;
            if (mutual && item != null) item.customDirections[(int)direction ^ 1] = this;
        }
    }

    /// <summary>A window's gamepad navigation: its active items; while the pad drives the UI, the d-pad
    /// keys its window leaves unhandled move the focus (a custom direction first, else the next item in
    /// order) and Select runs the focused item.</summary>
    public partial class GamepadNavigationController : MonoBehaviour
    {
        public class NavigationGroupSource
        {
        }

        public List<NavigationGroupSource> navigationGroupSources = new List<NavigationGroupSource>();
        public bool useGridSkippedIfListEmpty;
        private readonly List<GamepadNavigationItem> items = new List<GamepadNavigationItem>();

        public GamepadNavigationItem FocusedItem { get; private set; }
        public event Action<GamepadNavigationItem> OnFocusedItemChanged;

        /// <summary>Collects the active items again; focuses <paramref name="focus"/>, or with
        /// <paramref name="focusFirst"/> the first item when the focused one is gone.</summary>
        public void ReinitItems(bool focusFirst = false, GamepadNavigationItem focus = null, List<GamepadNavigationItem> skip = null)
        {
            items.Clear();
            items.AddRange(GetComponentsInChildren<GamepadNavigationItem>().Where(i => i.Active && (skip == null || !skip.Contains(i))));
            if (focus != null) SetFocusedItem(focus);
            else if (FocusedItem == null || !items.Contains(FocusedItem)) { if (focusFirst) FocusOnFirstActive(); else SetFocusedItem(null); }
        }

        public void FocusOnFirstActive() => SetFocusedItem(items.FirstOrDefault(i => i != null && i.isActiveAndEnabled && i.Active));

        public void SetFocusedItem(GamepadNavigationItem item)
        {
            if (ReferenceEquals(item, FocusedItem)) return;
            if (FocusedItem != null)
            {
                FocusedItem.IsFocused = false;
                if (FocusedItem.focusFrame != null) FocusedItem.focusFrame.SetActive(false);
                FocusedItem.FocusChanged(false);
            }
            FocusedItem = item;
            if (item != null)
            {
                item.IsFocused = true;
                if (item.focusFrame != null) item.focusFrame.SetActive(true);
                item.FocusChanged(true);
            }
            OnFocusedItemChanged?.Invoke(item);
        }

        internal void Navigate()
        {
            if (!LazyInput.IsGamepadActive || FocusedItem == null) return;
            GUIDirection[] directions = { GUIDirection.Up, GUIDirection.Down, GUIDirection.Left, GUIDirection.Right };
            GameKey[] keys = { GameKey.DpadUp, GameKey.DpadDown, GameKey.DpadLeft, GameKey.DpadRight };
            for (int i = 0; i < keys.Length; i++)
            {
                if (!LazyInput.GetKeyDown(keys[i])) continue;
                int at = items.IndexOf(FocusedItem) + (i % 2 == 0 ? -1 : 1);
                GamepadNavigationItem next = FocusedItem.GetCustomDirectionItem(directions[i]) ?? (at >= 0 && at < items.Count ? items[at] : null);
                if (next != null) SetFocusedItem(next);
                return;
            }
            if (!LazyInput.GetKeyDown(GameKey.Select)) return;
            LazyInput.ClearKeyDown(GameKey.Select);
            FocusedItem.OnSelect.Invoke();
        }
    }

    /// <summary>The game's localisation: the current language and the texts a run loaded by id.</summary>
    public partial class LLBase : MonoBehaviour
    {
        public static string CurrentLang { get; internal set; } = "en";
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        /// <summary>The text of an id, or the id itself when there is none.</summary>
        public static string L(string id) => id != null && Texts.TryGetValue(id, out string text) ? text : id;
    }

    /// <summary>Sets its label's text from its id when enabled and when the language changes.</summary>
    public partial class LocalizedLabel : LLBase
    {
        public string langToken;
        public bool IgnoreLocalize;

        private void OnEnable()
        {
            Localize();
            GameSettings.OnLanguageChanged += Localize;
        }

        private void OnDisable() => GameSettings.OnLanguageChanged -= Localize;

        private void Localize()
        {
            if (!IgnoreLocalize && !string.IsNullOrEmpty(langToken) && GetComponent<TMP_Text>() is TMP_Text label && label != null) label.text = L(langToken);
        }
    }

    /// <summary>Sizes an element per language (not modelled).</summary>
    public partial class LocalizedSize : MonoBehaviour
    {
    }

    /// <summary>Moves a label for some languages; keeps what it changed so it can be undone.</summary>
    public partial class LocalizedVerticalOffset : MonoBehaviour
    {
        private bool useFontExtraSettings;
        private Vector4? originalMargin;
        private bool originalStored;
        private float originalValue;
    }

    /// <summary>Shows an element on some platforms only (not modelled).</summary>
    public partial class LazyPlatformDependentElement : MonoBehaviour
    {
    }
}
