/*
 * Runs a scripted sequence of walk, wait and action steps for one walker. It moves forward by at
 * most one transition each time TickAll ticks it. GoTo steps are split into legs by
 * NavDoors.Route, and each leg is planned by NavPlanner and walked by Nav.Walk. When a leg
 * arrives, its door jump is queued and applied on the next tick, before the next leg starts. Async
 * planner and walk callbacks only raise the advance flag, and a generation counter bumped by Stop,
 * Fail and Stuck makes callbacks from an abandoned walk do nothing. A walker that barely moves for
 * 8 seconds gets one replan per GoTo step before the errand fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelviRix
{
    // One errand: a list of steps (walk somewhere, wait until something holds, do something). Start it and let TickAll drive it.
    internal sealed class Errand
    {
        /// <summary>
        /// Planning lasts until the planner answers, and Walking lasts until the walk reports
        /// arrival. Idle is the initial state and the state after Stop, while Done and Failed end
        /// the errand.
        /// </summary>
        internal enum State { Idle, Planning, Walking, Waiting, Done, Failed }

        internal State Current { get; private set; } = State.Idle;
        // What it is doing right now, for the diag log.
        internal string Doing { get; private set; } = "";
        internal Action OnDone { get; set; }
        internal Action<string> OnFailed { get; set; }
        /// <summary>
        /// Checked at the top of every tick and again when a plan arrives, and returning false
        /// fails the errand. Left null, the walker counts as alive.
        /// </summary>
        internal Func<bool> Alive { get; set; }

        private enum Kind { GoTo, Wait, Do }
        private sealed class Step
        {
            internal Kind Kind;
            internal Vector3 Target;
            internal Func<bool> Until;
            internal Action Action;
            internal string Label = "";
        }

        private readonly List<Step> steps = new List<Step>();
        private int stepIndex = -1;
        private List<NavLeg> legs;
        private int legIndex;
        /// <summary>
        /// Callbacks and finished steps only set this flag, and the next Tick consumes it, so each
        /// tick moves to at most one new leg or step.
        /// </summary>
        private bool advance;
        /// <summary>
        /// Allows one replan per GoTo step, not per leg, because it is reset only when a new GoTo
        /// step begins.
        /// </summary>
        private bool replanned;
        private Vector3 lastPos;
        private float movedAt;
        private int generation;
        private NavDoor pendingJump;
        private readonly WgoData walker;
        private readonly float speed;
        private static readonly List<Errand> active = new List<Errand>();

        internal Errand(WgoData walker, float speed = 1.5f)
        { this.walker = walker; this.speed = speed; }

        internal Errand GoTo(Vector3 target, string label)
        { steps.Add(new Step { Kind = Kind.GoTo, Target = target, Label = label }); return this; }

        internal Errand WaitUntil(Func<bool> until, string label)
        { steps.Add(new Step { Kind = Kind.Wait, Until = until, Label = label }); return this; }

        internal Errand Do(Action action, string label)
        { steps.Add(new Step { Kind = Kind.Do, Action = action, Label = label }); return this; }

        internal void Start()
        {
            Nav.Enable();
            if (!active.Contains(this)) active.Add(this);
            stepIndex = -1;
            legs = null;
            pendingJump = null;
            advance = true;
        }

        internal void Stop()
        {
            generation++;
            active.Remove(this);
            if (Current == State.Walking) walker.MovementComponent?.ForceStop();
            Current = State.Idle;
        }

        internal static void TickAll()
        {
            // Walks backwards because a Tick can remove its own entry. The bounds check covers a
            // tick whose OnDone or OnFailed handler removes other errands too, leaving the list
            // shorter than i.
            for (var i = active.Count - 1; i >= 0; i--) if (i < active.Count) active[i].Tick();
        }

        private void Tick()
        {
            if (Alive != null && !Alive()) { Fail("the walker is gone"); return; }
            // The queued door jump must run before the next leg is planned, since WalkLeg plans
            // from the walker's current position.
            if (advance) { advance = false; JumpIfPending(); NextLegOrStep(); return; }
            if (stepIndex < 0 || stepIndex >= steps.Count) return;
            var step = steps[stepIndex];
            if (step.Kind == Kind.Wait)
            {
                if (step.Until == null || step.Until()) advance = true;
                return;
            }
            if (Current != State.Walking) return;
            // 0.0025 is 0.05 squared. lastPos only moves once the walker is more than 0.05 units
            // from it, so slow creep adds up until it crosses that distance. Staying within it for
            // more than 8 units of Nav.MovementTime counts as stuck.
            if ((walker.Position - lastPos).sqrMagnitude > 0.0025f)
            {
                lastPos = walker.Position;
                movedAt = Nav.MovementTime;
            }
            else if (Nav.MovementTime - movedAt > 8f)
            {
                Stuck();
            }
        }

        private void NextLegOrStep()
        {
            if (legs != null && legIndex < legs.Count) { WalkLeg(legs[legIndex]); return; }
            legs = null;
            stepIndex++;
            if (stepIndex >= steps.Count)
            {
                Current = State.Done;
                Doing = "";
                // Removed before OnDone runs, so the handler may Start this errand again and be
                // added back.
                active.Remove(this);
                OnDone?.Invoke();
                return;
            }
            var step = steps[stepIndex];
            Doing = step.Label;
            if (step.Kind == Kind.Wait) { Current = State.Waiting; return; }
            if (step.Kind == Kind.Do)
            {
                step.Action?.Invoke();
                advance = true;
                return;
            }
            replanned = false;
            legs = NavDoors.Route(walker.Position, step.Target);
            legIndex = 0;
            if (legs == null) { Fail("no route to " + step.Label); return; }
            Diag.Log($"Errand: '{step.Label}' in {legs.Count} leg(s).");
            WalkLeg(legs[0]);
        }

        private void WalkLeg(NavLeg leg)
        {
            Current = State.Planning;
            var gen = generation;
            // The planner may answer later; until then Current stays Planning and Tick skips the
            // stuck check.
            NavPlanner.Plan(walker.Position, leg.Target, Doing, path =>
            {
                if (gen != generation) return;
                if (Alive != null && !Alive()) { Fail("the walker is gone"); return; }
                if (path == null) { Fail("no way to walk (" + Doing + ")"); return; }
                Current = State.Walking;
                lastPos = walker.Position;
                movedAt = Nav.MovementTime;
                if (!Nav.Walk(walker, path.Points, speed, () =>
                {
                    if (gen != generation) return;
                    // When the leg has no door, the null left here makes JumpIfPending do nothing.
                    pendingJump = leg.Door;
                    legIndex++;
                    advance = true;
                }))
                    Fail("the game refused the walk (" + Doing + ")");
            });
        }

        private void Stuck()
        {
            var leg = legs != null && legIndex < legs.Count ? legs[legIndex] : null;
            if (leg == null) { Fail("stuck"); return; }
            if (replanned) { Fail("stuck twice (" + Doing + ")"); return; }
            replanned = true;
            // Bumping generation makes the abandoned walk's completion callback do nothing, so it
            // cannot advance legIndex while the same leg is replanned.
            generation++;
            // Don't pick this baked path again this run: it is the one the walker just got stuck on.
            NavPlanner.SkipBaked.Add(NavPlanner.KeyOf(walker.Position, leg.Target));
            walker.MovementComponent?.ForceStop();
            Diag.Log($"Errand: stuck at {walker.Position} ({Doing}), planning again.");
            NavPlanner.ForgetAll();
            WalkLeg(leg);
        }

        private void Fail(string why)
        {
            generation++;
            Current = State.Failed;
            active.Remove(this);
            Diag.Log("Errand failed: " + why + ".");
            OnFailed?.Invoke(why);
        }

        private void JumpIfPending()
        {
            if (pendingJump != null)
            {
                Nav.Jump(walker, pendingJump.Landing);
                Diag.Log("Errand: through " + pendingJump.Id + " -> " + pendingJump.To + ".");
                pendingJump = null;
            }
        }
    }
}
