using MelviRix;

namespace Almanac.Data
{
    /// <summary>
    /// Unknown is first, so a default ZState is Unknown.
    /// </summary>
    internal enum ZState
    {
        Unknown,    // not read - never rendered as a claim
        Healthy,
        OnTask,
        Inactive,
        Idle,
        Body,
        Areas,
        Equipment,
        TargetBroken,
        Ready,      // in a squad, with a weapon and armour
        WontFight,  // in a squad, without them
        NoMastery,
        Carried,
        InFight
    }

    internal sealed class ZStatus
    {
        // The sentinel before a read - not a state of the game.
        internal static readonly ZStatus Unknown = new ZStatus(ZState.Unknown, "?", null, "not read");

        /// <summary>
        /// All four values are fixed at construction, so a changed status is a new instance.
        /// </summary>
        internal ZStatus(ZState state, string text, string icon, string reason)
        {
            State = state; Text = text; Icon = icon; Reason = reason;
        }
        internal ZState State { get; }
        internal string Text { get; }
        internal string Icon { get; }
        internal string Reason { get; }
        internal bool Attention { get { return ZombieStatus.IsAttention(State); } }
    }

    /// <summary>
    /// A zombie's status, worked out from its row, and the words for each state.
    /// </summary>
    internal static class ZombieStatus
    {
        // Problems first, then the zombies at their posts, then the bodies; Rank is the place here.
        private static readonly ZState[] Order =
        {
            ZState.WontFight, ZState.Equipment, ZState.NoMastery, ZState.Idle, ZState.Inactive,
            ZState.Healthy, ZState.OnTask, ZState.Ready, ZState.InFight, ZState.Carried, ZState.Body,
            ZState.Areas, ZState.TargetBroken, ZState.Unknown
        };

        internal static ZStatus Of(ZombieInfo z)
        {
            try
            {
                // Off the scene, where the body is held is the status.
                switch (z.Holder)
                {
                    case Holder.Carried: return Make(ZState.Carried, null);
                    case Holder.Lying:
                        return new ZStatus(ZState.Body, z.AreaName == null ? ZombieText.Get("h_ground") : ZombieText.Format("h_lying", z.AreaName), null, null);
                    case Holder.OnTable: return new ZStatus(ZState.Body, ZombieText.Get("h_on_table"), null, null);
                    case Holder.InFight: return Make(ZState.InFight, null);
                    case Holder.Somewhere: return new ZStatus(ZState.Unknown, ZombieText.Get("h_somewhere"), null, "in no holder");
                }
                // A squad member fights only with a weapon and armour in its own hands, as Squads
                // counts it.
                if (z.Squad >= 0) return Armed(z) ? Make(ZState.Ready, null) : Make(ZState.WontFight, "no weapon and armour");
                // Fighters and standing bodies never get a station, nor does a zombie set to none.
                if (z.Station == null) return Make(ZState.Inactive, null);
                WGODef def = GameBalance.Me.GetDataOrNull<WGODef>(z.StationId);
                var comp = z.Station.CraftComponent;
                // A station that crafts nothing: the zombie is at its post.
                if (comp == null) return Make(ZState.Healthy, null);
                var element = comp.CurrentCraftElement;
                CraftDefBase craft = ZombieRead.CraftOf(element);
                if (!ZombieFit.HasTool(z, def, craft, out ItemType need)) return Make(ZState.Equipment, "needs " + need);
                if (element == null) return Make(ZState.Idle, null);
                if (craft != null && def != null)
                {
                    FitRow fit = ZombieFit.Evaluate(z, craft, def, z.Station);
                    if (!fit.EnoughMastery) return Make(ZState.NoMastery, "mastery " + fit.Mastery + " of " + fit.Need);
                }
                // A queued craft that has not started leaves the zombie at its station.
                return Make(comp.IsStarted ? ZState.OnTask : ZState.Healthy, null);
            }
            catch (System.Exception ex)
            {
                Kit.WarnOnce("Almanac.zombies.status", "Reading a zombie's status failed; it shows '?': " + ex.Message);
                return ZStatus.Unknown;
            }
        }

        private static ZStatus Make(ZState state, string reason) => new ZStatus(state, Text(state), null, reason);

        private static bool Armed(ZombieInfo z)
        {
            ItemDef wd = z.Weapon != null && !z.Weapon.IsEmpty ? z.Weapon.Definition : null;
            ItemDef ad = z.Armor != null && !z.Armor.IsEmpty ? z.Armor.Definition : null;
            return wd != null && ad != null
                   && (wd.type == ItemType.Weapon || wd.type == ItemType.MeleeWeapon)
                   && ad.type == ItemType.Armor;
        }

        /// <summary>The states the overview lists under "Needs attention".</summary>
        internal static bool IsAttention(ZState state)
            => state == ZState.WontFight || state == ZState.Equipment || state == ZState.NoMastery || state == ZState.Idle;

        internal static int Rank(ZState state) => System.Array.IndexOf(Order, state);

        /// <summary>The table cell; "?" for a state with no words.</summary>
        internal static string Short(ZState state)
        {
            string key = state switch
            {
                ZState.Healthy => "t_station",
                ZState.OnTask => "s_working",
                ZState.Inactive => "t_standing",
                ZState.Idle => "t_idle",
                ZState.Body => "t_lying",
                ZState.Equipment => "t_notool",
                ZState.Ready => "t_ready",
                ZState.WontFight => "s_wontfight",
                ZState.NoMastery => "t_nomastery",
                ZState.Carried => "t_carried",
                ZState.InFight => "h_fight",
                _ => null
            };
            return key != null ? ZombieText.Get(key) : "?";
        }

        /// <summary>The state in full; "?" for a state with no words.</summary>
        internal static string Text(ZState state)
        {
            string key = state switch
            {
                ZState.Healthy => "s_station",
                ZState.OnTask => "s_working",
                ZState.Inactive => "s_standing",
                ZState.Idle => "s_idle",
                ZState.Body => "t_lying",
                ZState.Equipment => "s_notool",
                ZState.Ready => "s_ready",
                ZState.WontFight => "s_wontfight",
                ZState.NoMastery => "s_nomastery",
                ZState.Carried => "h_carried",
                ZState.InFight => "h_fight",
                _ => null
            };
            return key != null ? ZombieText.Get(key) : "?";
        }

        /// <summary>The tip on a squad member who won't fight: what it needs in its hands.</summary>
        internal static string SquadTip() => ZombieCardText.Get("f_weapon") + " + " + ZombieCardText.Get("f_armor");
    }
}
