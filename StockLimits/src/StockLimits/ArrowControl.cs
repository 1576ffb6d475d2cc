/*
 * Builds a compact arrow control by cloning the game's settings switch, re-laying it out as a
 * fixed-width centre box flanked by two arrows, and attaching itself to the clone. Create returns
 * null when there is no template or its layout lacks the expected parts. In choice mode the cloned
 * switch component stays and handles the option list through InitChoice and SetChoice. Otherwise
 * the switch component and the arrows' click listeners are removed, and Update turns pointer holds
 * and, while focused with a gamepad active, the inc/dec keys into calls to the InitStepper
 * callback.
 */
using MelviRix;
using LazyBearTechnology;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StockLimits
{
	// A copy of the game's settings switch (LazyBearTechnology), reshaped: the name
	// is hidden, the box gets a fixed width in the centre and the arrows sit close
	// to it on either side.
	internal sealed class ArrowControl : MonoBehaviour
	{
		internal const float BoxWidth = 70f;
		internal const float ArrowReach = 22f;
		/// <summary>
		/// When true, the navigation item's left and right targets point to itself, so those
		/// directions keep focus on this control.
		/// </summary>
		static internal bool LockSides = true;
		/// <summary>
		/// 70 + 2 × 22 = 114 units overall.
		/// </summary>
		internal static float Width => BoxWidth + 2 * ArrowReach;
		internal const float Height = 25f;
		private LazyButton left;
		private LazyButton right;
		private TextMeshProUGUI value;
		private readonly HoldRepeatValueChanger hold = new HoldRepeatValueChanger();
		private GamepadNavigationItem nav;
		/// <summary>
		/// True once a focused frame has seen neither inc nor dec held; cleared whenever focus is
		/// lost.
		/// </summary>
		private bool armed;
		private UISwitchButton choice;
		private Action<int> step;
		internal RectTransform Box { get; private set; }
		internal GamepadNavigationItem Nav => nav;

		internal static ArrowControl Create(Transform parent, string name, bool choiceMode)
		{
			UISwitchButton template = UiKit.SettingsSwitch();
			if (template == null)
				return null;
			UISwitchButton instance = UnityEngine.Object.Instantiate(template, parent, false);
			GameObject go = instance.gameObject;
			go.name = "StockLimits_" + name;
			foreach (var platform in go.GetComponentsInChildren<LazyPlatformDependentElement>(true))
				UnityEngine.Object.DestroyImmediate(platform);
			foreach (var sized in go.GetComponentsInChildren<LocalizedSize>(true))
				UnityEngine.Object.DestroyImmediate(sized);
			foreach (var label in go.GetComponentsInChildren<LocalizedLabel>(true))
				label.IgnoreLocalize = true;
			go.SetActive(true);

			Transform back = go.transform.Find("Back");
			Transform whatName = go.transform.Find("LeftName");
			LazyButton buttonLeft = go.transform.Find("ToLeft")?.GetComponent<LazyButton>();
			LazyButton buttonRight = go.transform.Find("ToRight")?.GetComponent<LazyButton>();
			TextMeshProUGUI text = back?.GetComponentInChildren<TextMeshProUGUI>(true);
			// Any missing part discards the copy, so callers get null just as when there is no
			// template.
			if (back == null || buttonLeft == null || buttonRight == null || text == null)
			{
				Plugin.Log.LogWarning("The settings switch has an unexpected layout - using no copy.");
				UnityEngine.Object.DestroyImmediate(go);
				return null;
			}
			whatName?.gameObject.SetActive(false);
			// The whole control becomes Width × Height, 114 × 25.
			go.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(Width, Height);

			RectTransform box = (RectTransform)back;
			// Centre anchors and pivot make a zero anchoredPosition centre the box in the control.
			box.pivot = box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
			box.sizeDelta = new Vector2(BoxWidth, box.sizeDelta.y);
			box.anchoredPosition = Vector2.zero;

			foreach ((LazyButton button, float side) in new[] { (buttonLeft, -1f), (buttonRight, 1f) })
			{
				RectTransform rect = (RectTransform)button.transform;
				rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
				// 57 is half of Width, so each arrow's outer edge meets the control's edge: a
				// 20-wide arrow is centred at ±47 and spans 37 to 57.
				rect.anchoredPosition = new Vector2(side * (57f - rect.sizeDelta.x / 2f), 0f);
			}

			ArrowControl control = go.AddComponent<ArrowControl>();
			control.left = buttonLeft;
			control.right = buttonRight;
			control.value = text;
			control.Box = box;
			control.nav = go.GetComponent<GamepadNavigationItem>();
			if (control.nav != null && LockSides)
			{
				control.nav.SetCustomDirectionItem(GUIDirection.Left, control.nav);
				control.nav.SetCustomDirectionItem(GUIDirection.Right, control.nav);
			}
			// Only choice mode keeps the switch component; otherwise choice stays null, InitChoice
			// and SetChoice do nothing, and SetInteractable toggles the arrows directly.
			if (choiceMode)
				control.choice = instance;
			else
			{
				buttonLeft.onClick.RemoveAllListeners();
				buttonRight.onClick.RemoveAllListeners();
				UnityEngine.Object.DestroyImmediate(instance);
			}
			return control;
		}

		internal void PlaceCentre(float x, float y)
		{
			RectTransform rect = (RectTransform)transform;
			// Top-left anchors with a centre pivot make (x, y) the control's centre measured from
			// the parent's top-left corner, with y growing downward.
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
			rect.pivot = new Vector2(0.5f, 0.5f);
			rect.anchoredPosition = new Vector2(x, -y);
		}

		internal void InitStepper(Action<int> onStep)
		{
			step = onStep;
		}

		internal void InitBoxClick(Action onClick)
		{
			// An existing Button is reused; no transition and no navigation keep it out of Unity's
			// own selection handling.
			Button button = Box.gameObject.GetComponent<Button>() ?? Box.gameObject.AddComponent<Button>();
			button.transition = Selectable.Transition.None;
			button.navigation = new Navigation { mode = Navigation.Mode.None };
			Image image = Box.GetComponent<Image>();
			if (image != null)
			{
				image.raycastTarget = true;
				button.targetGraphic = image;
			}
			// The right arrow's click sound is read once here and replayed on each box click.
			string sound = right.onClickSound;
			button.onClick.AddListener(() =>
			{
				if (!string.IsNullOrEmpty(sound))
					LazyAudio.PlayAndForget(sound);
				onClick();
			});
			// Keyboard & controller: selecting the control counts as a click on the box.
			nav?.OnSelect.AddListener(() => onClick());
		}

		internal void InitChoice(string[] options, int index, Action<int> onChanged)
		{
			choice?.Initialize(onChanged, options, index);
		}

		internal void SetText(string text)
		{
			value.text = text;
		}

		internal string Text => value.text;

		// Long names shrink to fit the box rather than overflowing it.
		internal void FitText()
		{
			value.enableAutoSizing = true;
			value.fontSizeMax = value.fontSize;
			// The size may shrink to 80% but not below 6, so a 20-unit font ranges from 16 to 20.
			value.fontSizeMin = Mathf.Max(6f, value.fontSize * 0.8f);
			// One line only.
			value.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
			value.overflowMode = TextOverflowModes.Ellipsis;
			RectTransform rect = value.rectTransform;
			// Keeps at least 3 units of padding on each side, leaving any larger existing inset
			// unchanged.
			rect.offsetMin = new Vector2(Mathf.Max(rect.offsetMin.x, 3f), rect.offsetMin.y);
			rect.offsetMax = new Vector2(Mathf.Min(rect.offsetMax.x, -3f), rect.offsetMax.y);
		}

		internal void SetChoice(int index)
		{
			if (choice != null && choice.CurrentFieldIndex != index)
				choice.UpdateField(index, false);
		}

		internal void SetInteractable(bool interactable)
		{
			if (choice != null)
				choice.IsInteractable = interactable;
			else
			{
				left.interactable = interactable;
				right.interactable = interactable;
			}
		}

		/// <summary>
		/// Besides the arrow, Update also reads this flag before letting the dec key step down.
		/// </summary>
		internal void SetDecreaseEnabled(bool enabled)
		{
			left.interactable = enabled;
		}

		private void Update()
		{
			if (step == null)
				return;
			try
			{
				// A pointer hold on an arrow wins, since the keys are only read when this is 0.
				int dir = HoldRepeatValueChanger.GetPointerHoldDirection(right, left);
				// Keyboard/controller: while the control has focus, the inc/dec hotkeys step it.
				// Arm on a neutral frame first, so a key that is already held doesn't count as a step.
				if (nav == null || !nav.IsFocused)
					armed = false;
				else if (dir == 0 && LazyInput.IsGamepadActive)
				{
					bool inc = HoldRepeatValueChanger.IsKeyHeld(GameKey.IncSlider);
					bool dec = HoldRepeatValueChanger.IsKeyHeld(GameKey.DecSlider);
					// A key already held when focus arrives leaves armed false until a frame with
					// neither key held, so it cannot trigger a step.
					if (!armed)
						armed = !inc && !dec;
					else if (inc)
						dir = 1;
					else if (dec && left.interactable)
						dir = -1;
				}
				// Called every frame, also with 0.
				hold.Tick(dir, step);
			}
			catch (Exception e)
			{
				Safety.UiFailed("The Production tab", e);
				// With step cleared, the early return at the top of Update stops all further
				// stepping for this control.
				step = null;
			}
		}
	}
}
