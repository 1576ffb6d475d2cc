using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Almanac.Tests
{
    /// <summary>The game booted once and the Almanac loaded through the chainloader, as the game starts
    /// it; a test starts a game on a slot (NewGame), fills the game stand-in's data it needs, and drives it.</summary>
    internal static class Host
    {
        internal const string Guid = "fenvera.Almanac";
        internal static readonly List<string> Log = new List<string>();
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "almanac-tests-" + System.Guid.NewGuid().ToString("N"));
        internal static readonly string ConfigFile = Path.Combine(Root, "BepInEx", "config", Guid + ".cfg");

        /// <summary>The game boots when the test assembly loads, before any test reads the game's state.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Boot() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Host).TypeHandle);

        private class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Log.Add(e.Level + ": " + e.Data);
        }

        static Host()
        {
            Paths.SetGameRoot(Root);
            Application.persistentDataPath = Path.Combine(Root, "Saves");
            // A file of an earlier version: the quest list was switched off there.
            File.WriteAllText(ConfigFile, "[Features]\nQuestOverlay = false\n");
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            // The week is the game's data, there before its HUD is made.
            LazyConsts.ConstDefs.AllDays = Book.Days;
            MainGame.Boot();
            Chainloader.LoadPlugins(new[] { typeof(Almanac.Plugin).Assembly.Location });
            NewGame("test");
        }

        /// <summary>Starts a new game on a save slot and runs a few frames.</summary>
        internal static MainGame NewGame(string slot)
        {
            MainGame game = MainGame.Instance;
            game.SaveSlotData = new SaveSlotData { slotName = slot };
            game.CreateGameSaveAndStart();
            Engine.Frames(3);
            return game;
        }

        /// <summary>Presses a key for one frame and lets it go on the next.</summary>
        internal static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Step();
            Input.SetKey(key, false);
            Engine.Step();
        }
    }
}
