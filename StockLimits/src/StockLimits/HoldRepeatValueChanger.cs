using LazyBearTechnology;
using System;
using UnityEngine;

namespace StockLimits
{
	// Hold-to-repeat for the stepper arrows: a press steps once, holding on steps again after
	// a short wait, and the steps come faster the longer the arrow or key stays held.
	internal sealed class HoldRepeatValueChanger
	{
		/// <summary>
		/// Measured in unscaled time, so game speed and pause do not change the feel.
		/// </summary>
		private const float FirstDelay = 0.4f;
		private const float StartInterval = 0.15f;
		private const float FastestInterval = 0.03f;
		/// <summary>
		/// Each repeat shortens the wait to the next one by this factor, down to FastestInterval.
		/// </summary>
		private const float SpeedUp = 0.85f;
		private int heldDir;
		private float next;
		private float interval;

		/// <summary>+1 while the pointer holds the increase arrow down, -1 for the decrease arrow, else 0.
		/// An arrow that is not interactable never counts.</summary>
		internal static int GetPointerHoldDirection(LazyButton inc, LazyButton dec)
		{
			if (!Input.GetMouseButton(0))
				return 0;
			if (IsUnderPointer(inc))
				return 1;
			return IsUnderPointer(dec) ? -1 : 0;
		}

		internal static bool IsKeyHeld(GameKey key)
		{
			return LazyInput.GetKey(key);
		}

		/// <summary>Called every frame with the direction held now (0 for none). A new direction steps at
		/// once; the same direction repeats after FirstDelay, then ever faster.</summary>
		internal void Tick(int dir, Action<int> step)
		{
			if (dir != heldDir)
			{
				heldDir = dir;
				if (dir == 0)
					return;
				interval = StartInterval;
				next = Time.unscaledTime + FirstDelay;
				step(dir);
				return;
			}
			if (dir == 0 || Time.unscaledTime < next)
				return;
			step(dir);
			interval = Mathf.Max(FastestInterval, interval * SpeedUp);
			next = Time.unscaledTime + interval;
		}

		private static bool IsUnderPointer(LazyButton button)
		{
			if (button == null || !button.interactable)
				return false;
			// Screen-space-overlay canvases need a null camera for RectangleContainsScreenPoint.
			Canvas canvas = button.GetComponentInParent<Canvas>();
			Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
			return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform, Input.mousePosition, cam);
		}
	}
}
