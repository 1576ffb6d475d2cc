using System.Collections.Generic;
using System.IO;
using System.Linq;
using LazyBearTechnology;
using MelviRix;
using TMPro;
using UnityEngine;
using Xunit;

namespace Almanac.Tests
{
    public class SectionJobs
    {
        static IEnumerable<Transform> All(Transform root) =>
            new[] { root }.Concat(root.Cast<Transform>().Where(c => c != null && c.gameObject.activeSelf).SelectMany(All));
        static Transform Find(Transform root, string name) => All(root).FirstOrDefault(t => t.name == name);
        static List<string> Texts(Transform root) =>
            All(root).Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null).Select(t => t.text).ToList();
        static GK2HubWindow Hub => Object.FindObjectsOfType<GK2HubWindow>(true).FirstOrDefault(w => w.name == HubHost.WindowName);
        static void Click(Transform t) => t.GetComponentInChildren<LazyButton>().OnPointerClick(null);

        static void Dump(string file)
        {
            var lines = new List<string>();
            if (Hub != null) lines.Add(string.Join(" | ", All(Hub.transform).Select(t => t.name + (t.GetComponent<TMP_Text>() is TMP_Text x ? "[" + x.text + "]" : ""))));
            lines.AddRange(Host.Log);
            File.WriteAllLines("/tmp/almpageb/" + file, lines);
        }

        static void Res(string name, float v) => HarmonyLib.Traverse.Create(MainGame.PlayerData).Field("res").GetValue<GameRes>().List.Add(new GameResAtom { type = name, value = v });

        [Fact]
        public void Zombies()
        {
            GameBalance.Me ??= new GameBalance();
            MainGame game = Host.NewGame("zombies");
            LLBase.Texts["wz_yard"] = "Yard"; LLBase.Texts["mill"] = "Mill"; LLBase.Texts["zmb_bob"] = "Bob";
            GameSceneData scene = MainGame.WorldData.Scene("main");
            var zone = new WorldZoneData { id = "yard", wholeZoneRect = new Rect(-100, -100, 200, 200) };
            scene.worldZones.Add(zone);
            MainGame.PlayerData.CurrentWorldZoneData = zone;
            var mill = scene.Add(new WgoData(new WGODef { id = "mill", canInsertZombie = true }) { WorldZoneData = zone });
            zone.wgoDataList.Add(mill.UniqueId);
            var bob = scene.Add(new ZombieWgoData { Name = "zmb_bob", ZombieType = ZombieType.Crafter, ZombieItem = new Item("zombie", 1), WorldZoneData = zone });
            HarmonyLib.Traverse.Create(bob).Field("attachedWgoDataUniqueId").SetValue(mill.UniqueId);
            game.GameSave.zombieSystemData.zombieOnSceneWgoIds.Add(bob.UniqueId);
            var ann = new ZombieWgoData { Name = "Ann", ZombieType = ZombieType.Crafter, ZombieItem = new Item("zombie", 1) };
            game.GameSave.zombieSystemData.zombieDrops.Add(ann);
            scene.droppedItems.Add(new DropData { Item = new Item("zombie", 1) { UniqueId = ann.UniqueId }, WorldId = "main", Position = Vector3.zero });
            Res("zombies_limit_mechanic", 1); Res("cur_zombies_count", 2);
            var res = new WorldZoneData { id = "resurrection", additionalQuality = 3 };
            scene.worldZones.Add(res);
            var table = scene.Add(new WgoData(new WGODef { id = "resurrection_table_1" }) { WorldZoneData = zone });
            zone.wgoDataList.Add(table.UniqueId);
            game.GameSave.knowledgeSystem.visitedWorldZones.Add("yard");
            GameBalance.Me.itemDefs.Add(new ItemDef { id = "collar_1", type = ItemType.Collar, redSkullsMaxCollar = 5 });
            GameBalance.Me.itemDefs.Add(new ItemDef { id = "corpse", itemGroupIds = { "corpse" }, redSkulls = 2 });
            GameBalance.Me.itemDefs.Add(new ItemDef { id = "water" });
            GameBalance.Me.craftDefs.Add(new CraftDef { id = "corpse_zombie_transition", needItems = { new NeedItemData { id = "water", count = new LazyExpression("2") } } });
            LLBase.Texts["collar_1"] = "Iron collar"; LLBase.Texts["corpse"] = "Body"; LLBase.Texts["water"] = "Water";
            MainGame.PlayerData.inventory.Data.AddItem(new Item("collar_1", 1));
            MainGame.PlayerData.inventory.Data.AddItem(new Item("water", 1));
            var corpse = new Item("corpse", 1); corpse.Inventory.Add(new Item("heart", 1));
            scene.droppedItems.Add(new DropData { Item = corpse, WorldId = "main", Position = new Vector3(5, 5, 0) });

            Host.Press(KeyCode.J);
            Click(All(Find(Hub.transform, HubWindowBuilder.TabRowName)).First(t => t.name.StartsWith("GK2Hub_Tab_") && Texts(t).Contains(Strings.Get("tab"))));
            Click(Find(Hub.transform, "Almanac_Tab_ZombiesView"));
            Engine.Frames(2);
            Dump("zombies.txt");
            Find(Find(Hub.transform, "AlmanacTableRow0"), "Back").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Engine.Frames(2);
            Dump("zombies2.txt");
            Click(Find(Hub.transform, "Almanac_Back"));
            Click(Find(Find(Hub.transform, "Almanac_ZMode"), "ToRight"));
            Engine.Frames(2);
            Dump("zombies3.txt");
            Click(Find(Hub.transform, "Almanac_ZRaise"));
            Engine.Frames(2);
            Dump("zombies4.txt");
        }

        [Fact]
        public void Chests()
        {
            GameBalance.Me ??= new GameBalance();
            MainGame game = Host.NewGame("chests");
            GameBalance.Me.itemDefs.Add(new ItemDef { id = "wood" });
            GameBalance.Me.itemDefs.Add(new ItemDef { id = "stone" });
            LLBase.Texts["wood"] = "Wood"; LLBase.Texts["stone"] = "Stone"; LLBase.Texts["wz_yard"] = "Yard"; LLBase.Texts["chest_t"] = "Trunk";
            var def = new WGODef { id = "chest_t", inventorySize = 10, OpenInMultiInventory = true };
            GameSceneData scene = MainGame.WorldData.Scene("main");
            var zone = new WorldZoneData { id = "yard" };
            scene.worldZones.Add(zone);
            var chest = scene.Add(new WgoData(def) { Inventory = new Inventory(10) });
            chest.Inventory.Data.AddItem(new Item("wood", 12));
            chest.Inventory.Data.AddItem(new Item("stone", 3));
            zone.wgoDataList.Add(chest.UniqueId);
            MainGame.PlayerData.CurrentWorldZoneData = zone;
            game.GameSave.knowledgeSystem.visitedWorldZones.Add("yard");

            Host.Press(KeyCode.J);
            Click(All(Find(Hub.transform, HubWindowBuilder.TabRowName)).First(t => t.name.StartsWith("GK2Hub_Tab_") && Texts(t).Contains(Strings.Get("tab"))));
            Click(Find(Hub.transform, "Almanac_Tab_ChestsView"));
            Engine.Frames(2);
            Find(Find(Hub.transform, "AlmanacTableRow0"), "Back").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Engine.Frames(2);
            Dump("chests.txt");
            Transform fb = Find(Hub.transform, "Almanac_ChestFind");
            System.IO.File.AppendAllText("/tmp/almpageb/chests.txt", "\nFIND " + (fb != null));
            if (fb != null) { Click(fb); Engine.Frames(2); System.IO.File.AppendAllText("/tmp/almpageb/chests.txt", "\nSHOWN " + Hub.IsShown + "\n" + string.Join("\n", Host.Log.Skip(Host.Log.Count - 8))); }
        }
    }
}
