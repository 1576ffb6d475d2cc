/*
 * Runs the auto-drop plugin under xUnit, loaded once through the BepInEx chainloader by the static
 * Host, and checks its config, its Harmony targets, where finished products and tech point beads
 * end up and which stations it leaves alone. Host's static constructor prepares a fresh game root,
 * a .cfg holding one earlier-changed value and a log listener before the plugin loads. Tests call
 * NewGame for a new save, build stations with Station, read results with OnGround and InSlot, and
 * flip settings only through With. Parallel runs are off for the assembly, because every test
 * shares the one plugin, MainGame and config entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FENVERA_AutoDropProducts;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoDropProducts.Tests
{
    /// <summary>The plugin loaded once through the chainloader, as the game starts it, with one value
    /// already changed in its .cfg from an earlier start.</summary>
    internal static class Host
    {
        /// <summary>
        /// Every BepInEx log message in arrival order; it is never cleared, so tests search it with
        /// Contains or StartsWith.
        /// </summary>
        internal static readonly List<string> Log = new List<string>();
        internal static readonly string ConfigFile;

        private class Listener : ILogListener
        {
            /// <summary>
            /// Stores e.Data as text; a null Data adds a null entry.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Data?.ToString());
        }

        static Host()
        {
            // A new random folder name per run keeps files from earlier runs out of the config
            // folder.
            Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "autodrop-tests-" + Guid.NewGuid().ToString("N")));
            ConfigFile = Path.Combine(Paths.ConfigPath, AutoDropProductsPlugin.PLUGIN_GUID + ".cfg");
            // Written before LoadPlugins, so binding reads MaxDropRadius 0.8 from disk instead of
            // a default, and the remaining keys are added to this file.
            File.WriteAllText(ConfigFile, "[Physics]\nMaxDropRadius = 0.8\n");
            // Added before loading, so the plugin's load message is captured.
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            new GameObject("MainGame").AddComponent<MainGame>();
            Chainloader.LoadPlugins(new[] { typeof(AutoDropProductsPlugin).Assembly.Location });
        }

        internal static GameSceneData NewGame()
        {
            // Each call starts a new save and destroys leftover beads, so FindObjectsOfType later
            // counts only this test's beads.
            MainGame.Instance.SaveSlotData = new SaveSlotData { slotName = "test" };
            MainGame.Instance.CreateGameSaveAndStart();
            foreach (TechPointDrop bead in UnityEngine.Object.FindObjectsOfType<TechPointDrop>()) UnityEngine.Object.DestroyImmediate(bead.gameObject);
            return MainGame.WorldData.Scene("yard");
        }

        internal static WgoData Station(GameSceneData scene, string id = "kiln", bool auto = true, int slot = 1, string craft = "brick")
        {
            // slot sets the craft inventory size: 1 fits one brick, the leftover test passes 5 to
            // hold ash beside it.
            WgoData station = scene.Add(new WgoData(new WGODef { id = id }) { craftInventory = new Inventory(slot) });
            // By default an auto craft of 0.5 s yielding one brick; auto false makes a non-auto
            // craft, craft picks ids such as cremator_burn.
            station.CraftComponent.AddCraft(new CraftElementBase(new CraftDef { id = craft, isAuto = auto, craftTime = 0.5f, output = { new Item("brick", 1) } }) { amount = 0 });
            return station;
        }

        /// <summary>
        /// Counts items, not stacks: a stack of 2 ash and 1 brick give 3.
        /// </summary>
        internal static int OnGround(GameSceneData scene) => scene.droppedItems.Sum(d => d.Item.Count);
        internal static int InSlot(WgoData station) => station.craftInventory.Data.Inventory.Sum(i => i.Count);

        /// <summary>Runs a body with one setting changed, then puts it back.</summary>
        internal static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action body)
        {
            // Restoring in finally keeps a failing assert inside body from leaving the setting
            // changed for later tests.
            T old = entry.Value;
            entry.Value = value;
            try { body(); }
            finally { entry.Value = old; }
        }
    }

    public class StartUp
    {
        [Fact]
        public void LoadsBindsItsSettingsPatchesAndLogs()
        {
            // Touching Host.Log runs Host's static constructor, which loads the plugin before the
            // file is read.
            _ = Host.Log;
            string cfg = File.ReadAllText(Host.ConfigFile);
            foreach (string key in new[] { "[General]", "Enabled = true", "DropOutputOnGround = true", "EmptyExistingOutputSlots = true",
                         "ExcludeCrematoriums = true", "ExcludeConveyorStations = true", "[Physics]", "LimitDropRadius = true" })
                Assert.Contains(key, cfg);
            // The value changed in the file before this start is read.
            Assert.Equal(0.8f, AutoDropProductsPlugin.MaxDropRadius.Value);
            // The loaded value also stays in the file instead of being overwritten with a default.
            Assert.Contains("MaxDropRadius = 0.8", cfg);

            // Each target is named by declaring type and method, e.g. CraftComponent.Update.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string target in new[] { "CraftElementBase.CanFinishCraft", "CraftComponent.PreFinishUpdate", "CraftComponent.Update",
                         "CraftComponent.HandleOutput", "TechPointsSpawner.SpawnTechPoint", "TechPointDrop.Spawn" })
                Assert.Contains(target, patched);
            Assert.Contains(Host.Log, l => l.StartsWith("FENVERA Auto Drop Products v1.3.0 by ElbeZo loaded successfully!"));
            // PluginInfos for PLUGIN_GUID holds the same object as the static Instance: one loaded
            // plugin.
            Assert.Same(AutoDropProductsPlugin.Instance, Chainloader.PluginInfos[AutoDropProductsPlugin.PLUGIN_GUID].Instance);
        }
    }

    public class Jobs
    {
        [Fact]
        public void AnAutoStationFinishesInPlaceAndDropsItsTechPoints()
        {
            GameSceneData yard = Host.NewGame();
            WgoData kiln = Host.Station(yard);
            // Two stored points must leave as exactly two TechPointDrop objects once the craft
            // finishes, and storedTechPoints falls to 0.
            kiln.storedTechPoints = 2;
            Engine.Frames(40);
            Assert.True(Host.OnGround(yard) >= 1);
            Assert.Equal(0, Host.InSlot(kiln));
            Assert.Equal(0, kiln.storedTechPoints);
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<TechPointDrop>().Length);
        }

        [Fact]
        public void AFullOutputNoLongerBlocksAnAutoCraft()
        {
            GameSceneData yard = Host.NewGame();
            WgoData kiln = Host.Station(yard);
            kiln.craftInventory.Data.AddItem(new Item("brick", 1));
            // An auto craft whose slot already holds a brick still reports Done, so a full output
            // does not block it.
            Assert.Equal(CraftStatus.Done, kiln.CraftComponent.CurrentCraftElement.CanFinishCraft(kiln));

            WgoData bench = Host.Station(yard, "bench", auto: false);
            bench.craftInventory.Data.AddItem(new Item("brick", 1));
            // The same full slot on a non-auto craft keeps the game's NeedDropping answer.
            Assert.Equal(CraftStatus.NeedDropping, bench.CraftComponent.CurrentCraftElement.CanFinishCraft(bench));
        }

        [Fact]
        public void ProductsAndLeftoversLandOnTheGround()
        {
            GameSceneData yard = Host.NewGame();
            WgoData kiln = Host.Station(yard, slot: 5);
            // Two leftover ash plus the new brick all drop: 2 + 1 = 3 on the ground, 0 in the
            // slot.
            kiln.craftInventory.Data.AddItem(new Item("ash", 2));
            kiln.CraftComponent.HandleOutput(kiln.CraftComponent.CurrentCraftElement, out _);
            Assert.Equal(3, Host.OnGround(yard));
            Assert.Equal(0, Host.InSlot(kiln));

            // Without EmptyExistingOutputSlots the new product still drops; the leftovers stay.
            Host.With(AutoDropProductsPlugin.EmptyExistingOutputSlots, false, () =>
            {
                kiln.craftInventory.Data.AddItem(new Item("ash", 2));
                kiln.CraftComponent.HandleOutput(kiln.CraftComponent.CurrentCraftElement, out _);
                // With the option off only the new brick drops, 3 to 4 on the ground, and the 2
                // new ash stay in the slot.
                Assert.Equal(4, Host.OnGround(yard));
                Assert.Equal(2, Host.InSlot(kiln));
            });
        }

        [Fact]
        public void TechBeadsStayClusteredWithinTheRadius()
        {
            Host.NewGame();
            for (int i = 0; i < 20; i++)
            {
                // One fixed spawn point for 20 spawns, so every offset is measured from the same
                // place across the random spread.
                var at = new Vector3(10, 0, 10);
                TechPointDrop bead = TechPointsSpawner.Instance.SpawnTechPoint(at, true);
                Vector3 offset = bead.transform.position - at;
                float radius = new Vector2(offset.x, offset.z).magnitude;
                // MaxDropRadius 0.8 caps the spread at 0.4 m, never under 0.1 m.
                Assert.InRange(radius, 0.099f, 0.401f);
                // Beads land at spawn height with the rigidbody placed at the transform and no
                // velocity, so they stay where put.
                Assert.Equal(0f, offset.y);
                Assert.Equal(bead.transform.position, bead.RigidBody.position);
                Assert.Equal(Vector3.zero, bead.RigidBody.linearVelocity);
            }
        }
    }

    public class Rules
    {
        [Fact]
        public void EachOptionOffLeavesTheGamesOwnBehaviour()
        {
            GameSceneData yard = Host.NewGame();
            // Master switch off: after 70 frames the brick stays in the slot, nothing drops, the
            // station reports ProductionFinished and a bead gets the game's velocity.
            Host.With(AutoDropProductsPlugin.ModEnabled, false, () =>
            {
                WgoData kiln = Host.Station(yard);
                Engine.Frames(70);
                Assert.Equal(1, Host.InSlot(kiln));
                Assert.Equal(0, Host.OnGround(yard));
                Assert.Equal(CraftComponentStatus.ProductionFinished, kiln.CraftComponent.Status);
                Assert.True(TechPointsSpawner.Instance.SpawnTechPoint(Vector3.zero, true).RigidBody.linearVelocity.magnitude > 0);
            });
            Host.With(AutoDropProductsPlugin.DropOutputOnGround, false, () =>
            {
                WgoData oven = Host.Station(yard, "oven");
                Engine.Frames(40);
                Assert.Equal(1, Host.InSlot(oven));
            });
            // LimitDropRadius off alone gives beads a nonzero velocity again.
            Host.With(AutoDropProductsPlugin.LimitDropRadius, false, () =>
                Assert.True(TechPointsSpawner.Instance.SpawnTechPoint(Vector3.zero, true).RigidBody.linearVelocity.magnitude > 0));
        }

        [Fact]
        public void CrematoriumsConveyorsAndZombieWorkedStationsAreLeftToTheGame()
        {
            GameSceneData yard = Host.NewGame();
            var stations = new List<WgoData>
            {
                Host.Station(yard, "pyre", craft: "cremator_burn"),
                Host.Station(yard, "crematorium_2"),
                yard.Add(new WgoData(new WGODef { id = "pyre_3", interactionType = WGODef.InteractionType.Crematoriumgenerator }) { craftInventory = new Inventory(1) }),
                yard.Add(new ConveyorWgoData { id = "press", Definition = new WGODef(), craftInventory = new Inventory(1) }),
                yard.Add(new WgoData(new WGODef { id = "furnace_c", conveyorType = ConveyorElementType.Crafter }) { craftInventory = new Inventory(1) }),
                yard.Add(new WgoData(new WGODef { id = "bench_c", interactionType = WGODef.InteractionType.CrafterConveyor }) { craftInventory = new Inventory(1) }),
                Host.Station(yard, "bioreactor"),
                Host.Station(yard, "kiln", craft: "conveyor_brick"),
                Host.Station(yard, "zombie_kiln"),
            };
            // Entries 2 to 5 were built with yard.Add instead of Station, so their auto brick
            // craft is added here.
            for (int i = 2; i < 6; i++)
                stations[i].CraftComponent.AddCraft(new CraftElementBase(new CraftDef { id = "brick", isAuto = true, craftTime = 0.5f, output = { new Item("brick", 1) } }) { amount = 0 });
            // The zombie_kiln gets a ZombieWgoData worker for the zombie-worked case.
            stations[8].Worker = new ZombieWgoData();

            // All nine keep their product: each slot holds 1 and the ground stays at 0.
            foreach (WgoData s in stations) s.CraftComponent.HandleOutput(s.CraftComponent.CurrentCraftElement, out _);
            Assert.All(stations, s => Assert.Equal(1, Host.InSlot(s)));
            Assert.Equal(0, Host.OnGround(yard));

            // With the exclusions off, a crematorium and a conveyor station drop like any other.
            Host.With(AutoDropProductsPlugin.ExcludeCrematoriums, false, () =>
                Host.With(AutoDropProductsPlugin.ExcludeConveyorStations, false, () =>
                {
                    // pyre, with the cremator_burn craft, and press, a ConveyorWgoData, now drop
                    // their kept brick and a new one: 2 × 2 = 4 on the ground.
                    stations[0].CraftComponent.HandleOutput(stations[0].CraftComponent.CurrentCraftElement, out _);
                    stations[3].CraftComponent.HandleOutput(stations[3].CraftComponent.CurrentCraftElement, out _);
                }));
            Assert.Equal(4, Host.OnGround(yard));
        }

        [Fact]
        public void DestroyCraftsNeverAutoFinish()
        {
            GameSceneData yard = Host.NewGame();
            WgoData grave = yard.Add(new WgoData(new WGODef { id = "old_grave" }) { craftInventory = new Inventory(1) });
            // A craft marked isObjDestroyCraft is refused by TryAutoFinishStation both before and
            // while IsDestroyingCraftActive is set.
            grave.CraftComponent.AddCraft(new CraftElementBase(new CraftDef { id = "remove", isAuto = true, isObjDestroyCraft = true, craftTime = 5f }));
            Assert.False(AutoDropProductsPlugin.TryAutoFinishStation(grave.CraftComponent));
            grave.CraftComponent.IsDestroyingCraftActive = true;
            Assert.False(AutoDropProductsPlugin.TryAutoFinishStation(grave.CraftComponent));
        }
    }
}
