/*
 * Harmony patches that let auto crafts finish without pickup, put their output on the ground, and
 * keep tech point drops close to the station. The CanFinishCraft postfix turns NeedDropping into
 * Done. The PreFinishUpdate postfix and the Update prefix both pass the component to
 * TryAutoFinishStation. The HandleOutput prefix replaces output handling with ground drops. Each
 * patch falls back to vanilla behaviour when its options are off, and leaves zombie-worked,
 * crematorium and conveyor stations unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace FENVERA_AutoDropProducts
{
    [HarmonyPatch(typeof(CraftElementBase), "CanFinishCraft")]
    public static class Patch_CraftElementBase_CanFinishCraft
    {
        /// <summary>
        /// As a postfix, this runs after __result already holds the game's verdict. Only a
        /// NeedDropping result on an isAuto element is changed; every early return keeps the
        /// original verdict.
        /// </summary>
        public static void Postfix(CraftElementBase __instance, ICraftable craftableObject, ref CraftStatus __result)
        {
            if (!AutoDropProductsPlugin.ModEnabled.Value || !AutoDropProductsPlugin.DropOutputOnGround.Value) return;

            if (__instance != null && __instance.Def != null && __instance.Def.isAuto)
            {
                if (craftableObject != null && craftableObject.CraftableAttachedWorker is ZombieWgoData)
                {
                    return;
                }

                // The plugin's helpers take a CraftComponent, which this method does not have, so
                // the crematorium and conveyor tests are repeated inline on the element def id and
                // the craftable object.
                if (AutoDropProductsPlugin.ExcludeCrematoriums.Value)
                {
                    if (__instance.Def.id != null && __instance.Def.id.IndexOf("cremator", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return;
                    }
                    if (craftableObject is WgoData wgoData)
                    {
                        if (wgoData.Definition != null && wgoData.Definition.interactionType == WGODef.InteractionType.Crematoriumgenerator)
                        {
                            return;
                        }
                        if (!string.IsNullOrEmpty(wgoData.id) && wgoData.id.IndexOf("cremator", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return;
                        }
                    }
                }

                if (AutoDropProductsPlugin.ExcludeConveyorStations.Value)
                {
                    if (craftableObject is ConveyorWgoData)
                    {
                        return;
                    }
                    if (craftableObject is WgoData wgoData)
                    {
                        if (wgoData.Definition != null)
                        {
                            if (wgoData.Definition.conveyorType != ConveyorElementType.None ||
                                wgoData.Definition.interactionType == WGODef.InteractionType.BioReactor)
                            {
                                return;
                            }
                        }
                        if (!string.IsNullOrEmpty(wgoData.id))
                        {
                            if (wgoData.id.IndexOf("conveyor", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                wgoData.id.IndexOf("bioreactor", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return;
                            }
                        }
                    }
                    if (__instance.Def.id != null)
                    {
                        if (__instance.Def.id.IndexOf("conveyor", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                            __instance.Def.id.IndexOf("bioreactor", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return;
                        }
                    }
                }

                if (__result == CraftStatus.NeedDropping)
                {
                    __result = CraftStatus.Done;
                }
            }
        }
    }

    [HarmonyPatch(typeof(CraftComponent), "PreFinishUpdate")]
    public static class Patch_CraftComponent_PreFinishUpdate
    {
        /// <summary>
        /// A postfix cannot skip the original, so the bool from TryAutoFinishStation is ignored
        /// here.
        /// </summary>
        public static void Postfix(CraftComponent __instance)
        {
            AutoDropProductsPlugin.TryAutoFinishStation(__instance);
        }
    }

    [HarmonyPatch(typeof(CraftComponent), "Update")]
    public static class Patch_CraftComponent_Update
    {
        /// <summary>
        /// Returning false makes Harmony skip the original Update for this call, so the vanilla
        /// Update does not also run after the station was moved on; otherwise Update runs normally.
        /// </summary>
        public static bool Prefix(CraftComponent __instance)
        {
            if (AutoDropProductsPlugin.TryAutoFinishStation(__instance))
            {
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CraftComponent), "HandleOutput")]
    public static class Patch_CraftComponent_HandleOutput
    {
        /// <summary>
        /// Returning false replaces the game's HandleOutput entirely, so everything done for this
        /// element must happen here. Any true return hands the unchanged arguments back to the
        /// original.
        /// </summary>
        public static bool Prefix(CraftComponent __instance, CraftElementBase craftElementBase, ref bool isZombieCrafterMadeDrop)
        {
            if (!AutoDropProductsPlugin.ModEnabled.Value || !AutoDropProductsPlugin.DropOutputOnGround.Value)
            {
                return true;
            }

            if (__instance == null || craftElementBase == null || craftElementBase.Def == null) return true;

            if (craftElementBase.Def.isAuto)
            {
                // The element passed in goes to the helpers, so they test the element being output
                // rather than only the component's current one.
                if (AutoDropProductsPlugin.IsCrematorium(__instance, craftElementBase))
                {
                    return true;
                }

                if (AutoDropProductsPlugin.IsConveyorStation(__instance, craftElementBase))
                {
                    return true;
                }

                ICraftable producer = __instance.CraftableObject;
                if (producer == null) return true;

                IWorker worker = producer.CraftableAttachedWorker;
                if (worker is ZombieWgoData) return true;

                // Each non-null item from MakeOutput is dropped by the producer; a null or empty
                // list drops nothing, and the steps below still run.
                System.Collections.Generic.List<Item> output = craftElementBase.MakeOutput();
                if (output != null && output.Count > 0)
                {
                    for (int i = 0; i < output.Count; i++)
                    {
                        Item item = output[i];
                        if (item != null)
                        {
                            producer.MakeDrop(item);
                        }
                    }
                }

                if (AutoDropProductsPlugin.EmptyExistingOutputSlots.Value)
                {
                    Inventory inventory = producer.CraftableObjectCraftInventory;
                    if (inventory != null && inventory.Data != null && !inventory.Data.IsEmpty)
                    {
                        // RemoveAllItems clears the craft inventory, and the items it returns are
                        // dropped the same way as the new output.
                        System.Collections.Generic.List<Item> leftover = inventory.Data.RemoveAllItems();
                        if (leftover != null && leftover.Count > 0)
                        {
                            for (int i = 0; i < leftover.Count; i++)
                            {
                                Item item = leftover[i];
                                if (item != null)
                                {
                                    producer.MakeDrop(item);
                                }
                            }
                        }
                    }
                }

                if (producer is WgoData wgo)
                {
                    wgo.DropStoredTechPoints();
                }

                // The ref flag is cleared before the original is skipped, so the caller sees no
                // zombie-made drop for this output.
                isZombieCrafterMadeDrop = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(TechPointsSpawner), "SpawnTechPoint")]
    public static class Patch_TechPointsSpawner_SpawnTechPoint
    {
        public static void Prefix(TechPointsSpawner __instance, ref bool applyImpulse)
        {
            if (AutoDropProductsPlugin.ModEnabled.Value && AutoDropProductsPlugin.LimitDropRadius.Value)
            {
                // The ref parameter makes the original run with applyImpulse false, whatever the
                // caller passed.
                applyImpulse = false;
            }
        }
    }

    [HarmonyPatch(typeof(TechPointDrop), "Spawn")]
    public static class Patch_TechPointDrop_Spawn
    {
        /// <summary>
        /// Moves the drop by a horizontal offset at a random angle, at a distance from 0.1 up to
        /// min(0.6, radius × 0.5), with the radius first raised to at least 0.2. For example, the
        /// default radius of 1.0 gives an upper bound of 0.5 m, a radius of 2.0 or more caps it at
        /// 0.6 m, and a radius of 0.2 or below gives exactly 0.1 m.
        /// </summary>
        public static void Postfix(TechPointDrop __result)
        {
            if (!AutoDropProductsPlugin.ModEnabled.Value || !AutoDropProductsPlugin.LimitDropRadius.Value) return;

            if (__result != null && __result.RigidBody != null)
            {
                float targetRadius = AutoDropProductsPlugin.MaxDropRadius.Value;
                if (targetRadius < 0.2f) targetRadius = 0.2f;

                float randomAngle = Random.Range(0f, 360f);
                float randomRadius = Random.Range(0.1f, Mathf.Min(0.6f, targetRadius * 0.5f));

                Vector3 offset = new Vector3(
                    Mathf.Cos(randomAngle * Mathf.Deg2Rad) * randomRadius,
                    0f,
                    Mathf.Sin(randomAngle * Mathf.Deg2Rad) * randomRadius);

                // Both the transform and the rigidbody position are set so the physics body starts
                // at the new spot. Both velocities are zeroed so the drop carries no motion away
                // from the cluster.
                Vector3 newPos = __result.transform.position + offset;
                __result.transform.position = newPos;
                __result.RigidBody.position = newPos;
                __result.RigidBody.linearVelocity = Vector3.zero;
                __result.RigidBody.angularVelocity = Vector3.zero;
            }
        }
    }
}
