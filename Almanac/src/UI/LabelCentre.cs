using System;
using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Almanac.UI;

/// <summary>
/// Добавляется к надписи, которую нужно держать по центру. Центровка
/// пересчитывается, когда меняется текст, шрифт, размер шрифта или высота надписи.
/// </summary>
internal sealed class LabelCentre : MonoBehaviour
{
	private TMP_Text label;

	/// <summary>
	/// Исходное поле надписи, от которого считается центровка.
	/// </summary>
	private Vector4 baseMargin;

	/// <summary>
	/// По чему проверять, что центрировать надо заново: текст, шрифт,
	/// размер шрифта и высота надписи при последней центровке.
	/// </summary>
	private string text;

	private TMP_FontAsset font;
	private float size;
	private float height;
	private bool dirty = true;

	internal static void Add(TMP_Text label)
	{
		var c = label.GetComponent<LabelCentre>();
		if (c == null)
		{
			c = label.gameObject.AddComponent<LabelCentre>();
			// The margin is read only when the component is first added. Later calls then keep
			// centring from that first margin, not from one a past centring may have set.
			c.baseMargin = label.margin;
		}
		c.label = label;
		c.dirty = true;
	}

	// Вернувшуюся панель считают снова: надпись могли менять, пока её прятали
	private void OnEnable()
	{
		dirty = true;
	}

	private void LateUpdate()
	{
		Settle();
	}

	/// <summary>
	/// Вызывается и извне: только что заполненная панель должна встать сразу,
	/// а не ждать кадра.
	/// </summary>
	internal void Settle()
	{
		if (label == null) return;

		var height = label.rectTransform.rect.height;
		// The text is compared by reference. This is a cheap check, and any newly assigned string
		// counts as a change, even one with the same characters.
		if (!dirty && ReferenceEquals(label.text, text) && label.font == font
		    && label.fontSize == size && height == this.height)
			return;

		dirty = false;
		text = label.text;
		font = label.font;
		size = label.fontSize;
		this.height = height;
		Widgets.Recentre(label, baseMargin);
	}
}

/// <summary>
/// Обёртка над кнопкой игры: её объект, LazyButton и подпись.
/// </summary>
internal sealed class GameButton
{
	internal GameButton(GameObject go, LazyButton lazy, TMP_Text label)
	{
		Go = go;
		Lazy = lazy;
		LabelText = label;
	}

	internal GameObject Go { get; }
	internal LazyButton Lazy { get; }
	internal TMP_Text LabelText { get; }
	internal RectTransform Rect => (RectTransform)Go.transform;

	internal void SetText(string text)
	{
		// Equal text is not reassigned, so LabelCentre does not see a new string and centre again.
		if (LabelText != null && LabelText.text != text)
			LabelText.text = text;
	}

	internal void SetShown(bool shown)
	{
		if (Go.activeSelf != shown)
			Go.SetActive(shown);
	}

	/// <summary>
	/// Высота, нужная подписи, но не меньше min.
	/// </summary>
	internal float NeededHeight(float min)
	{
		if (LabelText == null || !LabelText.gameObject.activeInHierarchy) return min;
		try
		{
			// For example, a preferred height of 31.4 rounds up to 32, plus 12 gives 44. With min
			// 40 the result is 44.
			var preferred = Mathf.Ceil(LabelText.GetPreferredValues(LabelText.text).y) + 12f;
			return Mathf.Max(min, preferred);
		}
		catch
		{
			return min;
		}
	}

	// Ширина, которой хватает подписи с отступами по бокам, в пределах от min до max.
	// Подпись в скрытом ряду не мерится: тогда возвращается min
	internal float NeededWidth(float min, float max = float.MaxValue, float sides = 20f)
	{
		if (LabelText == null || !LabelText.gameObject.activeInHierarchy) return min;

		try
		{
			var preferred = Mathf.Ceil(LabelText.GetPreferredValues(LabelText.text).x) + sides;
			// The max is applied last, so it wins over min. For example, 57.2 rounds to 58, plus
			// 20 gives 78, and min 60 with max 200 leaves 78.
			return Mathf.Min(max, Mathf.Max(min, preferred));
		}
		catch
		{
			return min;
		}
	}

}

/// <summary>
/// A top level section tab.
/// </summary>
internal sealed class SectionTab
{
	private readonly CharPageTabButton button;

	internal SectionTab(CharPageTabButton button, TMP_Text label, LazyButton lazy)
	{
		this.button = button;
		Label = label;
		Lazy = lazy;
	}

	internal TMP_Text Label { get; }
	internal LazyButton Lazy { get; }
	internal RectTransform Rect => (RectTransform)button.transform;

	internal void SetActive(bool active)
	{
		try { button.UpdateState(active); }
		catch (Exception ex)
		{
			Kit.WarnOnce("Almanac.ui.tabstate", "A section tab could not change its look: " + ex.Message);
		}
	}

	internal float PreferredWidth()
	{
		// Both a hidden label and a failed measure fall back to 80.
		if (Label == null || !Label.gameObject.activeInHierarchy) return 80f;
		try { return Mathf.Ceil(Label.GetPreferredValues(Label.text).x) + 28f; }
		catch { return 80f; }
	}
}

/// <summary>
/// Одно поле ввода. Пока в нём фокус, ввод игры заглушён, чтобы набираемые
/// клавиши не попадали в игру; на пульте поле открывает экранную клавиатуру.
/// </summary>
internal sealed class TextField
{
	private bool suspended;
	private bool inputWasActive;

	internal TextField(TMP_InputField field)
	{
		Input = field;
		// Глушить ввод, пока в поле фокус: иначе печатание уходило бы и в игру
		field.onSelect.AddListener(_ => Suspend());
		field.onDeselect.AddListener(_ => Restore());
		field.onEndEdit.AddListener(_ => { });
	}

	internal TMP_InputField Input { get; }
	internal bool Focused => Input != null && Input.isFocused;
	internal RectTransform Rect => (RectTransform)Input.transform;

	/// <summary>
	/// The stop for a controller: opening it asks the system keyboard for the
	/// value rather than showing the game's own one.
	/// </summary>
	internal GamepadNavigationItem PadItem { get; private set; }

	internal GamepadNavigationItem ControllerStop(
		Func<string> header, bool multiline, Action<string> confirmed = null)
	{
		// Returns null when pad stops are off, and PadItem is then left as it was.
		if (!Widgets.PadStops) return null;

		PadItem = Widgets.Focusable(
			Rect,
			null,
			() => OpenKeyboard(header(), multiline, confirmed),
			() => SteamKeyboard.Available ? "" : PadText.Get("kb_none"));

		return PadItem;
	}

	/// <summary>
	/// Opens the keyboard on this field and writes the answer back the way the
	/// field itself would have: clipped, then confirmed.
	/// </summary>
	private void OpenKeyboard(string header, bool multiline, Action<string> confirmed)
	{
		if (Input == null || Input.readOnly) return;

		// A limit of 0 means no limit on the field, but the keyboard is given 1000.
		var max = Input.characterLimit > 0 ? Input.characterLimit : 1000;

		if (!SteamKeyboard.Open(header, Input.text ?? "", max, multiline, text =>
		{
			Safety.Guard("Almanac", () =>
			{
				// The answer arrives later, so the field is checked again.
				if (Input == null || Input.readOnly) return;

				// The reply is clipped to the same limit. With a limit of 10, a 14-character reply
				// keeps its first 10.
				Input.text = text.Length > max ? text.Substring(0, max) : text;
				confirmed?.Invoke(Input.text);
			});
		}) && Rect != null)
		{
			UITooltip.ShowSimpleInfo(Rect, PadText.Get("kb_none"));
		}
	}

	private void Suspend()
	{
		// Without this guard, a second select would read input as already off and later restore it
		// off.
		if (suspended) return;

		// This is remembered so that Restore returns input to how it was, rather than always
		// switching it on.
		inputWasActive = LazyInput.IsInputActive();
		// Keys held at this moment are cleared before input goes quiet, so none stays down while
		// typing.
		LazyInput.ClearAllKeysDown();
		LazyInput.SetInputActivity(false);

		suspended = true;
	}

	internal void Restore()
	{
		if (!suspended) return;

		// The flag drops first, so a repeat call from deselect, Leave or Watch does nothing.
		suspended = false;
		LazyInput.SetInputActivity(inputWasActive);
		LazyInput.ClearAllKeysDown();
		// Back and Select must be released before they count again, so a key still held when
		// typing ends is not read as a new press.
		LazyInput.WaitForRelease(GameKey.Back);
		LazyInput.WaitForRelease(GameKey.Select);
	}

	/// <summary>
	/// Runs when the book is left: drops the field's focus and selection and
	/// gives the game its input back.
	/// </summary>
	internal void Leave()
	{
		// The field is deactivated and unselected before Restore, so no later deselect finds it
		// still focused.
		if (Input != null && Input.isFocused) Input.DeactivateInputField();
		if (EventSystem.current != null && Input != null
			&& EventSystem.current.currentSelectedGameObject == Input.gameObject)
			EventSystem.current.SetSelectedGameObject(null);

		Restore();
	}

	/// <summary>
	/// Polled while the book is up. Escape in a focused field leaves the field
	/// and reports that the key was taken.
	/// </summary>
	internal bool Watch()
	{
		if (Input == null) return false;

		if (Input.isFocused && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
		{
			Leave();
			return true;
		}

		// Safety net for the way out nothing raised an event for
		if (suspended && !Input.isFocused) Restore();
		return false;
	}
}

/// <summary>
/// Размеры строк для раскладки рядов.
/// </summary>
internal static class Lay
{
	internal const float Slack = 8f;

	internal const float MinPitch = 16f;

	/// <summary>
	/// Верх элемента высотой child, поставленного по центру ряда высотой row.
	/// </summary>
	internal static float Mid(float top, float row, float child)
		=> top + Mathf.Floor((row - child) / 2f);

	/// <summary>
	/// Высоты строк, запомненные по стилю (или шрифту) и языку.
	/// </summary>
	private static readonly Dictionary<string, float>
		lineHeights = new Dictionary<string, float>(StringComparer.Ordinal);

	internal static float LineOf(TMP_Text label)
	{
		var style = label.GetComponent<TextStyleComponent>()?.CurrentTextStyle?.name
			?? label.font?.name ?? "?";
		// Language is part of the key because the same style can measure differently per language.
		var key = style + "|" + LLBase.CurrentLang;

		if (lineHeights.TryGetValue(key, out var known)) return known;

		// A hidden label gets 13 without caching, so a later visible call still measures.
		if (!label.gameObject.activeInHierarchy) return 13f;

		try
		{
			// "Ag" covers ascender and descender. The localised word brings in the language's own
			// glyphs.
			known = Mathf.Ceil(label.GetPreferredValues(
				"Ag" + Strings.Get("sec_recipes")).y);
		}
		catch
		{
			known = 13f;
		}

		// A failed measure is cached too, so 13 then stays for that key.
		lineHeights[key] = known;
		return known;
	}

	/// <summary>
	/// Шаг строки: высота строки плюс немного, но не меньше MinPitch.
	/// </summary>
	internal static float Pitch(TMP_Text label)
		=> Mathf.Max(MinPitch, LineOf(label) + 3f);

	/// <summary>
	/// Ставит надпись одной строкой без переносов в коробку с запасом по высоте.
	/// </summary>
	internal static void LineBox(TMP_Text label, float x, float lineTop,
		float width, float pitch)
	{
		label.textWrappingMode = TextWrappingModes.NoWrap;
		// The box reaches 4 above and 4 below the line, which is Slack split evenly. For example,
		// lineTop 100 and pitch 18 give a box from 96, 26 tall.
		HubWindowBuilder.Place(label.rectTransform, x, lineTop - 4f, width, pitch + Slack);
	}

	/// <summary>
	/// Верх строки надписи, поставленной по центру шага pitch.
	/// </summary>
	internal static float WrapTop(TMP_Text label, float lineTop, float pitch)
		=> lineTop + Mathf.Floor((pitch - LineOf(label)) / 2f);

}
/// <summary>
/// An action: its label, tooltip, note and what pressing it does.
/// </summary>
internal sealed class ZombieFindAction
{
	internal ZombieFindAction(string label, Func<string> tip, Func<string> note, Func<bool> press)
	{
		Label = label;
		Tip = tip;
		Note = note;
		Press = press;
	}

	internal string Label { get; }
	internal Func<string> Tip { get; }
	internal Func<string> Note { get; }

	/// <summary>
	/// Runs the action and says whether it went through.
	/// </summary>
	internal Func<bool> Press { get; }
}
