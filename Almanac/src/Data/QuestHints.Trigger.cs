using System;

namespace Almanac.Data
{
    internal static partial class QuestHints
    {
        /// <summary>
        /// A line from the step's finish trigger alone: the battle to win, the thing to build, or
        /// the sleep the story waits for. Null for any other trigger, or one the game has no name
        /// for.
        /// </summary>
        private static HintLine TriggerLine(QuestStep step)
        {
            QuestFinishCheck fc = step.Def?.finishCheck;
            if (fc == null) return null;
            string id = fc.triggerId;
            if (!string.IsNullOrEmpty(id))
            {
                // A fight: the known-bug lines read the same id as the fight to win.
                if (GameBalance.Me.fightDefinitions.Exists(d => d != null && d.id == id))
                    return Names.L(id) is string battle
                        ? new HintLine { Kind = HintKind.Trigger, Text = HintText.Format("trig_fight", battle), Source = "trigger " + id }
                        : null;
                // A blueprint, or an object a blueprint turns into.
                string built = GameBalance.Me.GetDataOrNull<BuildingDef>(id) is BuildingDef b ? Names.BuildingName(b)
                    : Recipes.BlueprintsOf(id).Count > 0 ? Names.StationName(id) : null;
                if (built != null)
                    return new HintLine { Kind = HintKind.Trigger, Text = HintText.Format("trig_build", built), Source = "trigger " + id };
            }
            // The trigger type is read by its name, so a renamed member only costs this line.
            if (fc.triggerType.ToString().IndexOf("sleep", StringComparison.OrdinalIgnoreCase) >= 0)
                return new HintLine { Kind = HintKind.Trigger, Text = HintText.Get("trig_sleep"), Source = "trigger sleep" };
            return null;
        }
    }
}
