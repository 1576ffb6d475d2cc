using BepInEx.Configuration;
using MelviRix;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StockLimits
{
	// Some zombies get stuck on a craft that has already been ordered: their queue's
	// element waits for a delivery that doesn't come, while another element could
	// start right away. Once that has gone on for too long, the zombie's orders are
	// withdrawn, the queue updates itself and the zombie places an order or starts
	// a craft again. The waiting element stays in the queue.
	internal static class StuckOrderFix
	{
		/// <summary>
		/// Null when the field can't be found; IsStuck then always returns false, which switches
		/// the repair off without affecting anything else.
		/// </summary>
		private static readonly AccessTools.FieldRef<ZombieWgoData, string> OrderedCraftId = TryFieldRef("crafterOrderedCraftId");
		private static readonly MethodInfo PlaceOrderOrStart = AccessTools.Method(typeof(ZombieWgoData), "CrafterTryPlaceOrderForCurrentCraftOrStartIt");
		private const float GraceSeconds = 20f;
		private static readonly Dictionary<string, float> stuckSince = new Dictionary<string, float>();

		/// <summary>
		/// Called repeatedly per workplace. A workplace is released only if every check for
		/// GraceSeconds in a row finds it stuck; any check that finds it not stuck clears its
		/// timer. For example, first seen stuck at 100 s, it is freed on the first check at or
		/// after 120 s.
		/// </summary>
		internal static void Check(WgoData workplace)
		{
			string key = Workplaces.KeyOf(workplace);
			if (!IsStuck(workplace, out ZombieWgoData zombie, out CraftElementBase waiting) || zombie == null || waiting == null)
			{
				stuckSince.Remove(key);
				return;
			}

			if (!stuckSince.TryGetValue(key, out float since))
			{
				stuckSince[key] = Time.realtimeSinceStartup;
				return;
			}

			if (Time.realtimeSinceStartup - since < GraceSeconds)
				return;

			// Cleared before releasing, so a later hang starts a fresh grace period.
			stuckSince.Remove(key);
			Release(workplace, zombie, waiting);
		}

		// Only zombies whose queue is certain not to continue are freed.
		private static bool IsStuck(WgoData workplace, out ZombieWgoData zombie, out CraftElementBase waiting)
		{
			zombie = null;
			waiting = null;
			if (OrderedCraftId == null || PlaceOrderOrStart == null || !Safety.IsOn("StuckOrderFix") || workplace.WorldZoneData == null || Workplaces.IsGardenStation(workplace) || Workplaces.IsEndlessStation(workplace))
				return false;
			if (!(workplace.Worker is ZombieWgoData stickyZombie) || stickyZombie.ZombieType != ZombieType.Crafter)
				return false;
			CraftComponent craft = workplace.CraftComponent;
			if (craft == null || craft.IsStarted)
				return false;
			// The zombie is actually waiting: if one of its own orders is in execution,
			// it's on the move and all is well.
			List<SGuid> ownOrders = stickyZombie.CrafterOrders;
			if (ownOrders == null || ownOrders.Count == 0)
				return false;
			foreach (SGuid id in ownOrders)
			{
				OrderBase order = workplace.WorldZoneData.FindOrder(id);
				if (order != null && !order.ExecutorUniqueId.IsEmpty)
					return false;
			}
			string want = OrderedCraftId(stickyZombie) ?? "";
			if (want.Length == 0)
				return false;

			// The ordered craft waits, and another craft in the queue could start right
			// now: that's the hang. If the ordered craft itself can start, the zombie
			// continues by itself.
			bool freeOther = false;
			foreach (CraftElementBase element in craft.CraftElementsQueue)
			{
				if (element == null || element.IsStarted)
					continue;
				bool free = craft.GetStartCraftStatus(element, null) == CraftStatus.OK;
				// Only the first unstarted element with the ordered id counts as waiting. Later
				// duplicates fall to the else branch and can count as another free craft.
				if (waiting == null && element.CraftId == want)
				{
					if (free)
						return false;
					waiting = element;
				}
				else if (free)
					freeOther = true;
			}
			zombie = stickyZombie;
			return waiting != null && freeOther;
		}

		private static void Release(WgoData workplace, ZombieWgoData zombie, CraftElementBase waiting)
		{
			// Copied, so the list handed to ClearOrders and counted in the log is not the zombie's
			// live list.
			List<SGuid> orders = new List<SGuid>(zombie.CrafterOrders);
			workplace.WorldZoneData.ClearOrders(orders);
			// With the id empty, IsStuck returns false for this zombie until it orders again, so
			// no new timer starts on the same element.
			OrderedCraftId(zombie) = string.Empty;
			// Statuses are refreshed before the zombie picks its next craft.
			workplace.CraftComponent.UpdateQueueElementsCraftStatus();
			PlaceOrderOrStart.Invoke(zombie, null);
			Plugin.Log.LogInfo("Freed " + Workplaces.DisplayName(workplace) + ": " + waiting.CraftId + " was waiting for a delivery that " + "can't arrive (" + orders.Count + " order(s) withdrawn). It stays in the queue; the zombie continues with the next entry.");
		}

		private static AccessTools.FieldRef<ZombieWgoData, string> TryFieldRef(string name)
		{
			try { return AccessTools.FieldRefAccess<ZombieWgoData, string>(name); }
			catch (System.Exception e)
			{
				Plugin.Log.LogWarning("Stuck-order repair unavailable (" + name + ": " + e.Message + "). Everything else works.");
				return null;
			}
		}
	}
}
