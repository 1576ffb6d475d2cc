using System;
using MelviRix;
using HarmonyLib;

namespace Almanac.Hud {
    /// <summary>
    /// While walking, the climb up and down requests of `StartClimb` also answer from the route's climb direction.
    /// </summary>
    [HarmonyPatch(typeof(LadderClimbController), "StartClimb")]
    internal static class AutoWalkClimbHook {
        private static void Prefix(ref Func<bool> climbUpControl, ref Func<bool> climbDownControl) {
            if (!AutoWalk.Walking || climbUpControl == null || climbDownControl == null) {
                return;
            }
            // Copies the originals into locals, since ref parameters can't be captured and the new
            // lambdas must call the originals, not themselves.
            Func<bool> up = climbUpControl, down = climbDownControl;
            // A direction of zero leaves the player's own input in charge.
            climbUpControl = () => AutoWalk.ClimbDirection > 0 || up();
            climbDownControl = () => AutoWalk.ClimbDirection < 0 || down();
        }
    }

    /// <summary>Runs the walk step before the free player state's fixed update while walking.</summary>
    [HarmonyPatch(typeof(FreePlayerState), "FixedUpdate")]
    internal static class AutoWalkStepHook {
        private static bool Prefix(bool __runOriginal) {
            // An earlier prefix already skipped the original, so keep skipping it.
            if (!__runOriginal) {
                return false;
            }
            if (!AutoWalk.Walking) {
                return true;
            }
            try {
                PlayerController pc = MainGame.PlayerController;
                // A false result from Step skips the original fixed update.
                return (pc == null) || AutoWalk.Step(pc);
            } catch (Exception e) {
                // On error, the walk stops and the original update still runs.
                AutoWalk.Stop("error");
                Safety.Fail("Almanac AutoWalk", e);
                return true;
            }
        }
    }
}
