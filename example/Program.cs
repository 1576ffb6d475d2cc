// The start: what the game and BepInEx do for the plugins. It boots the game stand-in, loads the plugins
// through the chainloader, starts a game on a save slot, runs a station, saves and quits.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    // The plugin assemblies built beside the example, loaded as BepInEx loads its plugins folder.
    private static readonly string[] Plugins = { "AutoDropProducts", "AltaNix", "StockLimits", "Almanac" };

    private static void Main()
    {
        Paths.SetGameRoot(Environment.CurrentDirectory);
        MainGame game = MainGame.Boot();
        Chainloader.LoadPlugins(Plugins.Select(p => Path.Combine(AppContext.BaseDirectory, p + ".dll")));

        game.SaveSlotData = new SaveSlotData { slotName = "slot_1" };
        game.CreateGameSaveAndStart();
        GameSceneData yard = MainGame.WorldData.Scene("graveyard");
        var kiln = yard.Add(new WgoData(new WGODef { id = "kiln" }) { craftInventory = new Inventory(1), storedTechPoints = 2 });
        kiln.CraftComponent.AddCraft(new CraftElementBase(new CraftDef { id = "brick", isAuto = true, craftTime = 0.5f, output = { new Item("brick", 1) } }) { amount = 3 });

        Engine.Frames(120);
        Console.WriteLine($"kiln: {kiln.CraftComponent.Status}, in its slot {kiln.craftInventory.Data.Inventory.Sum(i => i.Count)}, "
            + $"on the ground {yard.droppedItems.Sum(d => d.Item.Count)} brick(s), tech beads {UnityEngine.Object.FindObjectsOfType<TechPointDrop>().Length}");

        // The evening: the clock reaches 23:30 and holds there until the keeper sleeps.
        EnvironmentEngine.Instance.SetTimeOfDay(23.4f / 24f);
        Engine.Frames(600);
        Console.WriteLine($"clock: {EnvironmentEngine.Instance.timeOfDay * 24f:0.00} h");

        // The player opens the mod hub with J and closes it again.
        foreach (bool down in new[] { true, false, true, false })
        {
            Input.SetKey(KeyCode.J, down);
            Engine.Step();
        }

        game.SaveGame(() => Console.WriteLine("saved " + game.SaveSlotData.slotName));
        Engine.Step();
        Engine.Quit();
    }
}
