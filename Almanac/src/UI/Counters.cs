using System;
using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;

namespace Almanac.UI
{
	// Outcome category-counts bar: an "All" filter plus one filter per category,
	// shown as the states of a single switch-button. Styling, the advance cycle
	// and the navigation all live on the switch; this class owns only the state
	// and the callback.
	internal sealed class Counters
	{
		internal const float Height = 22f;
		readonly string name;
		readonly UISwitchButton sw;
		readonly List<(string key, string label, Func<string> tip)> items = new();   // [0] is "all"
		int index;
		Action<string>? onPick;
		bool shown = true;

		internal Counters(PageContext ctx, RectTransform parent, string name)
		{
			this.name = name;
			// The switch starts with one empty placeholder state; the real labels arrive through
			// Set.
			sw = ctx.W.Switch(parent, name + "Counts", new[] { "" }, 0, OnChanged, loop: true);
			if (sw != null)
			{
				HoverTip.AttachTo(sw.gameObject, TipNow);
				HoverTip.OnFocus(sw.GetComponent<GamepadNavigationItem>() ?? sw.GetComponentInChildren<GamepadNavigationItem>(), (RectTransform)sw.transform, TipNow);
			}
		}

		internal void Set(string all, List<(string key, string label, Func<string> tip)> groups, string? activeKey, Action<string> pick,
			Func<string>? allTip = null)
		{
			items.Clear();
			items.Add(("all", all, allTip));
			items.AddRange(groups);
			onPick = pick;
			// FindIndex gives -1 for a key not in the list, which Math.Max turns into 0, so an
			// unknown key falls back to "all".
			index = activeKey == null ? 0 : Math.Max(0, items.FindIndex(it => it.key == activeKey));
			if (sw == null) return;
			string[] labels = new string[items.Count];
			for (int i = 0; i < items.Count; i++) labels[i] = items[i].label;
			Widgets.SetSwitch(sw, labels, index, OnChanged, loop: true);
		}

		void OnChanged(int i)
		{
			// Before Set there is no callback, so changes from the placeholder state are ignored
			// and the index stays put.
			if (i < 0 || i >= items.Count || onPick == null) return;
			index = i;
			// The "all" state is reported as null, not as its "all" key.
			string? key = i == 0 ? null : items[i].key;
			Diag.Log($"Almanac counter {name}: {key ?? "all"}");
			onPick(key);
		}

		// Hover tip for the state currently on display, resolved when asked rather than
		// captured when the states are set.
		string TipNow() => index >= 0 && index < items.Count ? (items[index].tip?.Invoke() ?? "") : "";

		internal void SetShown(bool on) { shown = on; sw?.gameObject.SetActive(on && items.Count > 0); }

		// The page stretches the switch to the full row width.
		internal float Layout(float x, float y, float width)
		{
			// A zero height lets the page collapse the row when the bar is hidden or empty.
			if (sw == null || !shown || items.Count == 0) return 0f;
			sw.gameObject.SetActive(true);
			HubWindowBuilder.Place((RectTransform)sw.transform, x, y, width, Height);
			Widgets.StretchSwitch(sw, width);
			return Height;
		}

		// Minimum width for the switch at its current labels.
		internal float NeededWidth()
		{
			if (sw == null || !shown || items.Count == 0) return 0f;
			List<string> labels = new();
			foreach (var it in items) labels.Add(it.label);
			return Widgets.SwitchNeededWidth(sw, labels);
		}
	}
}
