using System;
using System.Collections.Generic;
using System.Linq;
using Almanac.Data;
using Almanac.Hud;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using Xunit;

namespace Almanac.Tests
{
    /// <summary>The game data the screen parts read: a plank made at a workbench from two pieces of wood.</summary>
    internal static class HudWorld
    {
        internal static T Def<T>(List<T> list, T def) where T : BalanceBaseObject
        {
            T had = list.Find(d => d.id == def.id);
            if (had != null) return had;
            list.Add(def);
            return def;
        }

        internal static void Balance()
        {
            GameBalance b = GameBalance.Me;
            LLBase.Texts["wood"] = "Wood";
            LLBase.Texts["plank"] = "Plank";
            Def(b.itemDefs, new ItemDef { id = "wood" });
            Def(b.itemDefs, new ItemDef { id = "plank" });
            Def(b.wgoDefs, new WGODef { id = "workbench", interactionType = WGODef.InteractionType.CRAFTING });
            var craft = new CraftDef { id = "plank_craft", craftsIn = { "workbench" } };
            craft.needItems.Add(new NeedItemData { id = "wood", count = new LazyExpression("2") });
            craft.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = "plank", count = new LazyExpression("1") });
            Def(b.craftDefs, craft);
            if (Recipes.Get("craft:plank_craft") == null) Rebuild(typeof(Recipes), "built");
        }

        /// <summary>The game's balance is read once per run; a cache built before these defs were added is dropped.</summary>
        internal static void Rebuild(Type type, string flag)
        {
            foreach (var f in AccessTools.GetDeclaredFields(type).Where(f => f.IsStatic && !f.IsInitOnly || f.FieldType.IsGenericType))
            {
                object v = f.GetValue(null);
                if (v is System.Collections.IDictionary d) d.Clear();
                else if (v is System.Collections.IList l) l.Clear();
            }
            AccessTools.Field(type, flag).SetValue(null, false);
        }
    }

    public class HudJobs
    {
        [Fact]
        public void Explore()
        {
            Host.NewGame("hud");
            HudWorld.Balance();
            System.Console.WriteLine("KEY " + string.Join(",", Recipes.All.Select(e => e.Key)));
            MainGame.PlayerData.inventory.Data.Inventory.Add(new Item("wood", 1));
            Store.PinEntry("craft:plank_craft", 1);
            Engine.Frames(3);
            var root = GameObject.Find("AlmanacPinList");
            System.Console.WriteLine("ROOT " + (root != null) + " " + root?.transform.parent?.name);
            if (root != null) foreach (var t in root.GetComponentsInChildren<TMP_Text>()) System.Console.WriteLine("T " + t.name + " = " + t.text);
            System.Console.WriteLine(string.Join("\n", Host.Log.Where(l => !l.StartsWith("Debug: Nav"))));
        }
    }
}
