/*
 * Checks the clock hold end to end by stepping the one booted game frame by frame. The clock parks
 * at ClockHoldPatch.HoldTime while the game's elapsed-time counter keeps advancing. Sleeping
 * releases the clock, and turning Plugin.Enabled off lets it run past the hold. The second test
 * follows the time wheel's symbol through the hold, and shows that a click releases the clock
 * towards the next day.
 */
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AltaNix.Tests
{
    public class ClockJobs
    {
        [Fact]
        public void TheClockHoldsAt2330UntilThePlayerSleeps()
        {
            Host.Reset();
            EnvironmentData data = Host.Clock.Data;
            // Time of day is a fraction of a day, so 3f / 86400f is three game seconds; starting
            // that short of the hold means the ten frames must cross it.
            Host.Clock.SetTimeOfDay(ClockHoldPatch.HoldTime - 3f / 86400f);
            float passed = data.timePassed;
            Engine.Frames(10);
            Assert.Equal(ClockHoldPatch.HoldTime, Host.Clock.timeOfDay);
            // The game's time-keyed logic still gets every frame's step.
            Assert.Equal(passed + 10 * Host.Clock.ConvertDeltaTimeToGameplayTime01(1f / 60f), data.timePassed, 6);
            Assert.Contains("Clock reached 23:30 - holding until the player sleeps.", Host.Log);

            // Sleeping is the release condition; it is set back to false so later tests start
            // awake.
            Host.Energy.IsSleeping = true;
            Engine.Frames(3);
            Assert.True(Host.Clock.timeOfDay > ClockHoldPatch.HoldTime);
            Assert.Equal("Clock released.", Host.Log.Last(l => l.StartsWith("Clock ")));
            Host.Energy.IsSleeping = false;

            // With the mod switched off the clock runs through 23:30 as the game's own.
            Plugin.Enabled.Value = false;
            // The finally restores the switch even when an assert fails, because every later test
            // runs in this same game.
            try
            {
                Host.RunInto2330();
                Assert.True(Host.Clock.timeOfDay > ClockHoldPatch.HoldTime);
            }
            finally { Plugin.Enabled.Value = true; }
        }

        [Fact]
        public void ThePauseSymbolShowsWhileHeldAndAClickEndsTheDay()
        {
            Host.Reset();
            // Single asserts the HUD holds exactly one symbol; the true argument finds it even
            // while inactive.
            ContinueDayButton symbol = Object.FindObjectsOfType<ContinueDayButton>(true).Single();
            Image image = symbol.GetComponent<Image>();
            // Reads the component's private sprite fields through Traverse, so the asserts compare
            // against the very sprites it swaps between.
            Sprite Field(string name) => Traverse.Create(symbol).Field(name).GetValue<Sprite>();
            Assert.False(image.enabled);
            Host.RunInto2330();
            Assert.True(image.enabled);
            Assert.Same(Field("pause"), image.sprite);

            // Hover is picked up from the mouse position on the next frame, so the pointer moves
            // to the symbol's world centre before the step.
            Input.SetMousePosition(Host.Centre(symbol.transform));
            Engine.Step();
            Assert.Same(Field("play"), image.sprite);
            Assert.Equal("ui_hover", LazyAudio.Played.Last());
            Input.SetMouseButton(0, true);
            Engine.Step();
            Assert.Equal("ui_click", LazyAudio.Played.Last());
            Assert.Contains("Day ended from the time wheel - the clock runs on to midnight.", Host.Log);
            Input.SetMouseButton(0, false);
            Engine.Frames(3);
            Assert.False(image.enabled);
            // More than one second past the hold time shows the clock moved on and is not parked
            // at the hold.
            Assert.True(Host.Clock.timeOfDay > ClockHoldPatch.HoldTime + 1f / 86400f);
            // On to midnight: half an hour of one-minute frames starts the next day.
            int day = Host.Clock.Data.Day;
            Engine.Frames(31, 1f);
            Assert.Equal(day + 1, Host.Clock.Data.Day);
        }
    }
}
