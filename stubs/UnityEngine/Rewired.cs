// Stand-in for Rewired, the game's controller input: the buttons and axes of a player as a run sets them,
// by action id. SetButton / SetAxis / ReleaseAll are the stand-in's own calls for the run; like Input's keys,
// a button set between frames is read from the next frame on, and is "down" on its first held frame only.
using System.Collections.Generic;

namespace Rewired
{
    public static class ReInput
    {
        public static bool isReady { get; set; } = true;
        public static PlayerHelper players { get; } = new PlayerHelper();

        public sealed class PlayerHelper
        {
            internal readonly Dictionary<int, Player> all = new Dictionary<int, Player>();

            public Player GetPlayer(int playerId)
            {
                if (!all.TryGetValue(playerId, out Player p)) all[playerId] = p = new Player(playerId);
                return p;
            }
        }

        internal static void BeginFrame()
        {
            foreach (Player p in players.all.Values) p.BeginFrame();
        }
    }

    public sealed class Player
    {
        private readonly HashSet<int> held = new HashSet<int>();
        private HashSet<int> previous = new HashSet<int>();
        private HashSet<int> frameHeld = new HashSet<int>();
        private readonly Dictionary<int, float> axes = new Dictionary<int, float>();

        internal Player(int id) { this.id = id; }

        public int id { get; }

        public void SetButton(int actionId, bool down) { if (down) held.Add(actionId); else held.Remove(actionId); }
        public void SetAxis(int actionId, float value) => axes[actionId] = value;
        public void ReleaseAll() { held.Clear(); axes.Clear(); }

        internal void BeginFrame()
        {
            previous = frameHeld;
            frameHeld = new HashSet<int>(held);
        }

        public bool GetButton(int actionId) => frameHeld.Contains(actionId);
        public bool GetButtonDown(int actionId) => frameHeld.Contains(actionId) && !previous.Contains(actionId);
        public float GetAxis(int actionId) => axes.TryGetValue(actionId, out float v) ? v : 0f;
    }
}
