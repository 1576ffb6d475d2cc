/*
 * Builds small game worlds in memory and drives the Almanac page through the game's own UI,
 * checking what it shows by reading text off objects found by name. Book holds the fixtures. The
 * balances stack: NewBalance, then HerbBalance on top of it, then AlchemyBalance on top of that.
 * The save-side setups (HerbWorld, AlchemyWorld, Orders, Week) read MainGame.Instance.GameSave or
 * GameBalance.Me, so they run only after Start. Each Page test calls Start, then its world setup,
 * then Open, asserts on the UI, and presses Escape to close the hub. The balance, texts, plugin
 * switches and the Almanac's static caches are shared, so tests reset them in Start or in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Almanac.UI;
using LazyBearTechnology;
using MelviRix;
using TMPro;
using UnityEngine;
using Xunit;

namespace Almanac.Tests
{
    /// <summary>A small world for the page: a workbench in a visited yard, a plank recipe, logs carried.</summary>
    internal static class Book
    {
        internal static GameBalance Balance;

        /// <summary>
        /// The base world is two items, a crafting workbench, the yard zone, and one recipe turning
        /// 2 logs into 1 plank. Start uses it when it is given no balance, and HerbBalance builds
        /// on it.
        /// </summary>
        internal static GameBalance NewBalance()
        {
            var gb = new GameBalance();
            gb.itemDefs.Add(new ItemDef { id = "log", basePrice = 2 });
            gb.itemDefs.Add(new ItemDef { id = "plank", basePrice = 5 });
            gb.wgoDefs.Add(new WGODef { id = "workbench", interactionType = WGODef.InteractionType.CRAFTING });
            // Texts gives this zone its "Yard" under the key "wz_yard". That is where the card
            // subtitle "Workbench · Yard" gets its second half.
            gb.worldZoneDefs.Add(new WorldZoneDef { id = "yard" });
            var plank = new CraftDef { id = "plank_craft" };
            plank.craftsIn.Add("workbench");
            // Counts are expressions, not plain ints. Against the 3 logs Start puts in the
            // inventory, this "2" shows on the plank card as "3/2". With an amount of 3 chosen,
            // the need becomes 6 and the card reads "3/6".
            plank.needItems.Add(new NeedItemData { id = "log", count = new LazyExpression("2") });
            plank.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = "plank", count = new LazyExpression("1") });
            gb.craftDefs.Add(plank);
            return gb;
        }

        /// <summary>
        /// Start copies every pair into LLBase.Texts before each game. Row and card names such as
        /// "Herb pouch" or "Autopsy table" are therefore these strings, and the assertions compare
        /// against them.
        /// </summary>
        internal static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["log"] = "Log", ["plank"] = "Plank", ["workbench"] = "Workbench", ["wz_yard"] = "Yard",
            ["herb"] = "Herb", ["herb_bag"] = "Herb pouch", ["greenhouse"] = "Greenhouse", ["bush"] = "Bush",
            ["pond"] = "Pond", ["v_witch"] = "Witch", ["morgue_table"] = "Autopsy table",
            ["moss"] = "Moss", ["salt"] = "Salt", ["potion_red"] = "Red potion", ["potion_blue"] = "Blue potion", ["alchemy_table"] = "Alchemy table",
        };

        /// <summary>
        /// Makes a one-station recipe with count 1 on each side. A null need or output leaves that
        /// list empty, which the morgue-table crafts below rely on to carry no items at all.
        /// </summary>
        internal static CraftDef Craft(string id, string at, string need, string makes)
        {
            var c = new CraftDef { id = id };
            c.craftsIn.Add(at);
            if (need != null) c.needItems.Add(new NeedItemData { id = need, count = new LazyExpression("1") });
            if (makes != null) c.outputItems.chanceOutputItems.Add(new ChanceOutputItem { id = makes, count = new LazyExpression("1") });
            return c;
        }

        /// <summary>A world object standing in the yard.</summary>
        internal static WgoData Place(string id)
        {
            // Reads the first zone of the first scene. The helper expects this to be the yard that
            // Start adds, so it must run after Start and with a balance that defines the id.
            GameSave save = MainGame.Instance.GameSave;
            WorldZoneData yard = save.worldData.gameSceneDataList[0].worldZones[0];
            // The object is added to the scene and also tied to the yard zone. Without the zone,
            // the card lines that name a place would have no "Yard" to show.
            var wgo = save.worldData.Scene("main").Add(new WgoData(GameBalance.Me.GetDataOrNull<WGODef>(id)) { WorldZoneData = yard });
            // The zone keeps its own list of unique ids. The object is entered there as well as in
            // the scene, so it counts as standing in the yard.
            yard.wgoDataList.Add(wgo.UniqueId);
            return wgo;
        }

        /// <summary>Herb comes from every kind of source the balance and the save can give.</summary>
        internal static GameBalance HerbBalance()
        {
            // Herb is a BODYPART priced 4. That price is one of the two 4s in the witch's "4 · 4
            // in stock" line, and it is also the "4" under Bought by.
            GameBalance gb = NewBalance();
            gb.itemDefs.Add(new ItemDef { id = "herb", type = ItemType.BODYPART, basePrice = 4 });
            var bag = new ItemDef { id = "herb_bag" };
            // The pouch's use expression drops herb. This is what gives the herb card its "Inside:
            // Herb pouch" source line, and the pouch card that the last source row opens.
            bag.onUseExpressions.Add(new LazyExpression("DropItem(\"herb\", 3)"));
            gb.itemDefs.Add(bag);
            // A player recipe and a zombie workplace's craft.
            gb.craftDefs.Add(Craft("herb_craft", "workbench", "log", "herb"));
            gb.wgoDefs.Add(new WGODef { id = "greenhouse", canInsertZombie = true });
            // This craft has no needs. It is the second "Crafted at" line, "Greenhouse", beside
            // the Workbench one.
            gb.craftDefs.Add(Craft("herb_work", "greenhouse", null, "herb"));
            // A bush dropping it, a pond where it was caught.
            var bush = new WGODef { id = "bush", deathChanceItems = new OutputItems(), toolAction = new ToolAction { actionableTool = ItemType.farmTool } };
            bush.deathChanceItems.chanceOutputItems.Add(new ChanceOutputItem { id = "herb" });
            gb.wgoDefs.Add(bush);
            gb.wgoDefs.Add(new WGODef { id = "pond" });
            // The fishing def pairs herb with the pond def. HerbWorld then gives the placed pond a
            // caught count of 2, and the card shows "Fishing: Yard".
            gb.fishingDefs.Add(new FishingDef { id = "f_herb", fishId = "herb", reservoirId = "pond" });
            // A trader a tier above its start, selling it.
            var witch = new VendorDef { id = "v_witch" };
            witch.tierDataList.Add(new VendorTierData());
            // Two tiers, with the herb only in the second one, index 1. HerbWorld puts the witch's
            // vendor at CurTier 2, and the card lists her under "Sold by:".
            witch.tierDataList.Add(new VendorTierData());
            witch.tierDataList[1].vendorProducts.Add(new VendorProductData { itemId = "herb", baseCount = 5 });
            gb.vendorDefs.Add(witch);
            // A body whose part, pocket and burial give it, and the table that opens it.
            gb.wgoDefs.Add(new WGODef { id = "morgue_table", interactionType = WGODef.InteractionType.CRAFTING });
            // The three morgue-table crafts carry no items. Each is set apart by a flag or an end
            // expression: autopsy, pocket extraction, and the burial-reward drop. Together they
            // give the three "Autopsy table" source lines.
            CraftDef organ = Craft("extract_herb", "morgue_table", null, null);
            organ.isAutopsyCraft = true;
            CraftDef pocket = Craft("pocket", "morgue_table", null, null);
            pocket.isPocketExtractCraft = true;
            CraftDef burial = Craft("burial", "morgue_table", null, null);
            burial.onCraftEndExpressions.Add(new LazyExpression("DropBurialRewards()"));
            gb.craftDefs.AddRange(new[] { organ, pocket, burial });
            // The autopsy cache is written directly, keyed by item id. This is how the herb is
            // paired with the organ-extraction craft above.
            gb.autopsyCraftsByTypeAndItemCache[AutopsyTypeCraft.ExtractOrgan] = new Dictionary<string, CraftDef> { ["herb"] = organ };
            // The body lists herb as part, pocket item and burial reward. Its tier is 0.
            var body = new BodyDef { id = "body", tier = 0 };
            body.parts.Add("herb");
            body.pocket.Add("herb");
            body.burialReward.Add("herb");
            gb.bodyDefs.Add(body);
            return gb;
        }

        /// <summary>Two potion formulas at the alchemy table, mixed from herb, moss or salt.</summary>
        internal static GameBalance AlchemyBalance()
        {
            // Each of herb, moss and salt gets red and blue rune values, the alchemy flag, and a
            // survey needing that item. The values are herb 1/0, moss 1/0 and salt 0/2. Completing
            // a survey in AlchemyWorld is what makes an ingredient's runes known.
            GameBalance gb = HerbBalance();
            foreach ((string id, string r, string b) in new[] { ("herb", "1", "0"), ("moss", "1", "0"), ("salt", "0", "2") })
            {
                // Herb already exists from HerbBalance, so Find returns it and it is changed in
                // place. The Contains check then keeps it from being added a second time. Moss and
                // salt are new and get added.
                ItemDef item = gb.itemDefs.Find(d => d.id == id) ?? new ItemDef { id = id };
                if (!gb.itemDefs.Contains(item)) gb.itemDefs.Add(item);
                item.canBeUsedInAlchemy = true;
                item.runesRed = new LazyExpression(r);
                item.runesBlue = new LazyExpression(b);
                var survey = new SurveyDef { id = "survey_" + id };
                survey.needItems.Add(new NeedItemData { id = id });
                gb.surveyDefs.Add(survey);
            }
            gb.itemDefs.Add(new ItemDef { id = "potion_red" });
            gb.itemDefs.Add(new ItemDef { id = "potion_blue" });
            gb.wgoDefs.Add(new WGODef { id = "alchemy_table", interactionType = WGODef.InteractionType.CRAFTING });
            // Red needs 2 red runes, which herb plus moss (1+1) or moss plus moss both give. Blue
            // needs 2 blue runes, which salt alone gives.
            var red = new AlchemyFormulaDef { id = "potion_red", runesRed = 2 };
            red.craftsIn.Add("alchemy_table");
            var blue = new AlchemyFormulaDef { id = "potion_blue", runesBlue = 2 };
            blue.craftsIn.Add("alchemy_table");
            gb.alchemyFormulaDefs.AddRange(new[] { red, blue });
            foreach (var mix in new[]
            {
                new AlchemyMixSourceDef { id = "mix1", mixId = "mix1", formulaId = "potion_red", ingredient1 = "herb", ingredient2 = "moss" },
                new AlchemyMixSourceDef { id = "mix2", mixId = "mix2", formulaId = "potion_red", ingredient1 = "moss", ingredient2 = "moss" },
                new AlchemyMixSourceDef { id = "mix3", mixId = "mix3", formulaId = "potion_blue", ingredient1 = "salt" },
            })
            {
                // Each mix goes into the list and into the by-id cache, so lookups from either
                // side find the same three mixes.
                gb.alchemyMixSourceDefs.Add(mix);
                gb.alchemyMixSourcesByIdCache[mix.id] = mix;
            }
            return gb;
        }

        /// <summary>The red formula known and its herb-and-moss mix made; the herb's and moss's runes studied.</summary>
        internal static void AlchemyWorld()
        {
            // Runs HerbWorld first, so Start must have been given AlchemyBalance. Only mix1 and
            // the herb and moss surveys are known. One herb and one moss are held, so mix1 is
            // "Ready to mix: 1" with "1/1" for each part. Salt's survey is not done, so salt is
            // missing from the ingredient filter.
            HerbWorld();
            GameSave save = MainGame.Instance.GameSave;
            Place("alchemy_table");
            save.knowledgeSystem.knownAlchemyFormulas.Add("potion_red");
            save.knowledgeSystem.knownMixCrafts.Add("mix1");
            save.knowledgeSystem.completedSurveys.AddRange(new[] { "survey_herb", "survey_moss" });
            save.playerData.inventory.Data.Inventory.Add(new Item("herb", 1));
            save.playerData.inventory.Data.Inventory.Add(new Item("moss", 1));
        }

        /// <summary>The baker, a town trader who likes planks and wants three on the order board.</summary>
        internal static void Orders()
        {
            // Reads GameBalance.Me, so it must follow Start. Every def added here joins that
            // test's balance.
            GameBalance gb = GameBalance.Me;
            LLBase.Texts["v_baker"] = "Baker";
            gb.wgoDefs.Add(new WGODef { id = "npc_baker", portrait = "portrait_baker" });
            // A 2×2 sprite named after the def's portrait string is put into the sprite
            // collection. The portrait name then has a sprite to resolve to.
            Sprite portrait = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
            portrait.name = "portrait_baker";
            EasySpritesCollection.Instance.sprites.Add(portrait);
            var baker = new VendorDef { id = "v_baker", townVendor = true, lockedByDefaultInOrdersWindow = true };
            // The vendor's "icon" field is written by name through Harmony's Traverse. It points
            // at the npc_baker object def that carries the portrait.
            HarmonyLib.Traverse.Create(baker).Field("icon").SetValue("npc_baker");
            // The tier's happiness cap of 10 becomes "10 gratitude left this week". The plank like
            // (2 counted at 1 each) becomes "+2". The log product with isSelling false gives the
            // tier cells "0" sells and "1" buys.
            var tier = new VendorTierData { happinessCap = new LazyExpression("10") };
            tier.townVendorProductInfos.Add(new TownVendorProductInfo { itemId = "plank", itemCount = 2, perOne = 1f });
            tier.vendorProducts.Add(new VendorProductData { itemId = "log", isSelling = false });
            tier.orders.Add("o_planks");
            baker.tierDataList.Add(tier);
            gb.vendorDefs.Add(baker);
            // The order asks for 3 planks for 5 happiness, shown as "Plank x3" and "+5".
            gb.vendorOrderDefs.Add(new VendorOrderDef { id = "o_planks", itemId = "plank", count = 3, happinessReward = new LazyExpression("5") });
            GameSave save = MainGame.Instance.GameSave;
            // The order's Guid fills the board's first slot. SGuid.Empty fills the second, which
            // the page shows as "Empty: pick an order at the board".
            var order = new VendorOrderData { id = "o_planks", Count = 3 };
            save.vendorSystem.vendors.Add(new Vendor { id = "v_baker", CurMoney = 120, Inventory = new Inventory(10), Orders = { order } });
            save.vendorSystem.currentOrders.Add(order.Guid);
            save.vendorSystem.currentOrders.Add(SGuid.Empty);
            // The baker is locked by default for orders. This unlock, together with the chalkboard
            // flag, is what the hidden-orders test lacks.
            save.knowledgeSystem.unlockedVendorsForOrders.Add("v_baker");
            save.playerData.interactedWithChalkBoardOnce = true;
        }

        /// <summary>
        /// The week in order. A day's index here becomes its ConstDef IntValue in Week.
        /// </summary>
        internal static readonly string[] Days = { "day_gluttony", "day_sloth", "day_lust", "day_envy", "day_pride", "day_wrath" };

        /// <summary>The week's six days, a quest started whose text names Lust day, and the prayer day revealed.</summary>
        internal static void Week()
        {
            // With six days, save day 7 shows as "Sloth (today)", which matches 7 mod 6 = 1 as an
            // index into Days. The order then wraps round to Gluttony last.
            LazyConsts.ConstDefs.AllDays = Days;
            for (int i = 0; i < Days.Length; i++) GameBalance.Me.constDefs.Add(new ConstDef { id = Days[i], IntValue = i });
            GameBalance.Me.questDefs.Add(new QuestDef { id = "q_market" });
            // The day sprite inside each text places its line: the quest line goes under Lust and
            // the prayer line under Envy. Only day_envy is unlocked among the day sprites.
            LLBase.Texts["quest_open_q_market_d"] = "Sell your goods. The market opens on <sprite name=\"day_lust\"> Lust day.";
            LLBase.Texts["prayer_available_tomorrow"] = "Come to pray on <sprite name=\"day_envy\">";
            // Read once a session from the game's data: made again from this test's.
            Type week = typeof(Almanac.Plugin).Assembly.GetType("Almanac.Data.Week");
            // Each named field is nulled before Reset, so Reset builds again from this test's defs
            // and texts. A renamed field makes GetField return null, and SetValue then throws.
            foreach (string f in new[] { "days", "windows", "unlockedBy", "startedBy", "pageTokens" })
                week.GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Almanac.Data.Week.Reset();
            GameSave save = MainGame.Instance.GameSave;
            save.environmentData.Day = 7;
            save.questSystemData.questCollection.quests.Add(new QuestData { id = "q_market", ViewStatus = QuestViewStatus.started });
            save.knowledgeSystem.unlockedCustomHudDaySprites.Add("day_envy");
        }

        /// <summary>The save's side of the herb's sources.</summary>
        internal static void HerbWorld()
        {
            // Needs a HerbBalance game, since Place looks up greenhouse, bush, pond and
            // morgue_table in GameBalance.Me.
            GameSave save = MainGame.Instance.GameSave;
            Place("greenhouse");
            Place("bush");
            WgoData pond = Place("pond");
            var caught = new GameRes();
            caught.List.Add(new GameResAtom { type = "herb_caught", value = 2 });
            // The pond's private gameRes is replaced with a herb_caught count of 2. This is the
            // save-side half of the fishing source.
            HarmonyLib.Traverse.Create(pond).Field("gameRes").SetValue(caught);
            Place("morgue_table");
            // Body parts are marked as unlocked organs. The herb is itself a BODYPART.
            save.knowledgeSystem.unlockedOrgans.Add(ItemType.BODYPART);
            // The witch's 4 herbs give the "4 in stock" half of her source line.
            var witch = new Vendor { id = "v_witch", CurTier = 2, Inventory = new Inventory(10) };
            witch.Inventory.Data.Inventory.Add(new Item("herb", 4));
            save.vendorSystem.vendors.Add(witch);
            save.playerData.inventory.Data.Inventory.Add(new Item("herb_bag", 1));
        }

        /// <summary>A new game on the slot with the balance set and the recipe index made from it again.</summary>
        internal static MainGame Start(string slot, GameBalance gb = null)
        {
            // The balance and texts are set and the caches cleared before NewGame, so nothing
            // built while the game starts can come from an earlier test's world.
            GameBalance.Me = gb ?? NewBalance();
            foreach (var kv in Texts) LLBase.Texts[kv.Key] = kv.Value;
            Reindex();
            MainGame game = Host.NewGame(slot);
            GameSave save = game.GameSave;
            // The yard is made visited and gets a fresh zone holding a workbench. Plank recipes
            // then read "Workbench · Yard", and Place can find the zone at index 0.
            save.knowledgeSystem.visitedWorldZones.Add("yard");
            var zone = new WorldZoneData { id = "yard" };
            GameSceneData scene = save.worldData.Scene("main");
            scene.worldZones.Add(zone);
            scene.Add(new WgoData(GameBalance.Me.GetDataOrNull<WGODef>("workbench")) { WorldZoneData = zone });
            // These 3 logs are the "3" in the log row, the "3/2" and "3/6" need counts, and the
            // "You own 3 things Baker buys" line.
            save.playerData.inventory.Data.Inventory.Add(new Item("log", 3));
            return game;
        }

        /// <summary>The recipe index is made once a session from the balance; each test makes it from its own.</summary>
        internal static void Reindex()
        {
            // Every static field of these three types is reset by its kind: bools to false,
            // dictionaries and lists emptied. Fields of any other type are left as they are.
            foreach (string name in new[] { "Recipes", "Sources", "Perks" })
            {
                Type t = typeof(Almanac.Plugin).Assembly.GetType("Almanac.Data." + name);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                {
                    if (f.FieldType == typeof(bool)) f.SetValue(null, false);
                    else if (f.GetValue(null) is System.Collections.IDictionary d) d.Clear();
                    else if (f.GetValue(null) is System.Collections.IList l) l.Clear();
                }
            }
            Type alchemy = typeof(Almanac.Plugin).Assembly.GetType("Almanac.Data.Alchemy");
            // Alchemy's ingredient id list is nulled and its rune map emptied. Both are then
            // filled again from the new balance.
            alchemy.GetField("ingredientIds", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            ((System.Collections.IDictionary)alchemy.GetField("runes", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            Almanac.Data.Names.ClearNameCache();
            RecipesView.ClearTitleCache();
        }

        /// <summary>Opens the hub with J (closing what is open first) and shows the Recipes section.</summary>
        internal static void Open()
        {
            // Held keys are released and keyboard mode is forced. An open hub is closed, and the
            // two frames let that close finish before J opens the hub again.
            Input.ReleaseAll();
            LazyInput.IsGamepadActive = false;
            if (Hub != null && Hub.IsShown) HubHost.RequestClose(false);
            Engine.Frames(2);
            Host.Press(KeyCode.J);
            Assert.True(Hub.IsShown);
            // The hub remembers its last section, so the Recipes tab is clicked to get a known
            // starting section.
            Click(Find(Page, "Almanac_Tab_RecipesView"));
            // The search and the filter are kept for the session: each test starts from none.
            Search("");
            SwitchTo("Almanac_Filter", "All");
        }

        /// <summary>Types into the Recipes search box and lets the list follow.</summary>
        internal static void Search(string text)
        {
            // The text is set directly rather than typed. The two frames let the list rebuild
            // before anything reads it.
            Find(Page, "Almanac_Field_Search").GetComponent<TMP_InputField>().text = text;
            Engine.Frames(2);
        }

        /// <summary>The list's group titles, top to bottom.</summary>
        internal static List<string> Groups() =>
            All(Find(Page, "AlmanacList")).Where(t => t.name.StartsWith("AlmanacGroup")).OrderBy(t => -((RectTransform)t).anchoredPosition.y).Select(t => t.GetComponent<TMP_Text>().text).ToList();

        /// <summary>The card's part titles, top to bottom.</summary>
        internal static List<string> Titles(Transform card) =>
            All(card).Where(t => t.name == "CardTitle").Select(t => t.GetComponent<TMP_Text>().text).ToList();

        /// <summary>The names of the list's shown rows, top to bottom.</summary>
        internal static List<string> Rows() =>
            All(Find(Page, "AlmanacList")).Where(t => t.name.StartsWith("AlmanacRow")).OrderBy(t => -((RectTransform)t).anchoredPosition.y).Select(t => Text(t, "Name")).ToList();

        /// <summary>The list's shown rows, top to bottom.</summary>
        internal static List<Transform> Rows_() =>
            All(Find(Page, "AlmanacList")).Where(t => t.name.StartsWith("AlmanacRow")).OrderBy(t => -((RectTransform)t).anchoredPosition.y).ToList();

        /// <summary>The list row whose name reads this.</summary>
        internal static Transform Row(string name) =>
            All(Find(Page, "AlmanacList")).First(t => t.name.StartsWith("AlmanacRow") && Text(t, "Name") == name);

        /// <summary>Steps a switch on the page to the right until it reads the value.</summary>
        internal static void SwitchTo(string name, string value)
        {
            // Clicks right up to 30 times. A value the switch never reaches ends in a failed
            // Assert rather than an endless loop.
            Transform sw = Find(Page, name);
            for (int i = 0; i < 30 && Text(sw, "Value") != value; i++) Click(Find(sw, "ToRight"));
            Assert.Equal(value, Text(sw, "Value"));
        }

        /// <summary>Every value a switch on the page offers, from the one it shows.</summary>
        internal static List<string> Values(string name)
        {
            Transform sw = Find(Page, name);
            var values = new List<string>();
            // Stops at the first value already seen. This assumes the switch wraps round, and
            // after a full cycle it is left back on its starting value.
            for (string v = Text(sw, "Value"); !values.Contains(v); v = Text(sw, "Value"))
            {
                values.Add(v);
                Click(Find(sw, "ToRight"));
            }
            return values;
        }

        /// <summary>
        /// Find compares whole names, so the page object's own name holds the slash. It is not a
        /// path.
        /// </summary>
        internal static Transform Page => Find(Hub.transform, "GK2Hub_Page_" + Host.Guid + "/" + AlmanacPage.TabId);

        /// <summary>
        /// All looks only into active children, so this is true only for an object active in the
        /// hub's tree.
        /// </summary>
        internal static bool Shown(string name) => Find(Hub.transform, name) != null;

        /// <summary>Clicks the game's button in the object, or else its plain button.</summary>
        internal static void Click(Component c)
        {
            // The game's LazyButton is searched in the children and clicked with a null event.
            // Otherwise the component's own Unity Button is used, which must then exist on that
            // object.
            LazyButton lazy = c.GetComponentInChildren<LazyButton>();
            if (lazy != null) lazy.OnPointerClick(null);
            else c.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        /// <summary>Presses a game key on the pad for a frame.</summary>
        internal static void Pad(GameKey key)
        {
            // The press and the release each get a frame, so the game's input sees one full press.
            Rewired.ReInput.players.GetPlayer(0).SetButton(key.value, true);
            Engine.Step();
            Rewired.ReInput.players.GetPlayer(0).SetButton(key.value, false);
            Engine.Step();
        }

        /// <summary>
        /// Returns null when the object is missing or has no TMP_Text.
        /// </summary>
        internal static string Text(Transform root, string name) => Find(root, name)?.GetComponent<TMP_Text>()?.text;

        /// <summary>
        /// FindObjectsOfType with true includes inactive objects, so the hub is found while closed.
        /// It is null only if no window with that name exists.
        /// </summary>
        internal static GK2HubWindow Hub => UnityEngine.Object.FindObjectsOfType<GK2HubWindow>(true).FirstOrDefault(w => w.name == HubHost.WindowName);

        /// <summary>
        /// A depth-first walk from the root, which is always included. Null or inactive children
        /// are skipped together with their whole subtree. Results come in sibling order, which is
        /// the order the assertions expect.
        /// </summary>
        internal static IEnumerable<Transform> All(Transform root) =>
            new[] { root }.Concat(root.Cast<Transform>().Where(c => c != null && c.gameObject.activeSelf).SelectMany(All));

        /// <summary>
        /// Returns the first match in All's order, or null if none.
        /// </summary>
        internal static Transform Find(Transform root, string name) => All(root).FirstOrDefault(t => t.name == name);

        internal static List<string> TextsIn(Transform root) =>
            All(root).Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null).Select(t => t.text).ToList();
    }

    /// <summary>
    /// Each test uses its own save slot name and ends with Escape, so the hub is closed for the
    /// next one. Plugin switches turned off mid-test are turned back on in finally blocks.
    /// </summary>
    public class Page
    {
        [Fact]
        public void ThePageOpensOnTheHubSwitchesSectionsAndClosesWithBack()
        {
            Book.Start("page-open");
            Book.Open();
            Transform page = Book.Page;
            Assert.Equal("Recipes", Book.Text(Book.Find(page, "Almanac_Tab_RecipesView"), "Label"));
            Assert.True(Book.Shown("Almanac_RecipesView"));
            Assert.Contains("Plank", Book.TextsIn(Book.Find(page, "AlmanacList")));

            // A tab picks its section; the pad's sub-tab key and the strip's arrow step to the next.
            Book.Click(Book.Find(page, "Almanac_Tab_WeekView"));
            Assert.True(Book.Shown("Almanac_WeekView"));
            Assert.False(Book.Shown("Almanac_RecipesView"));
            // The sections run Week, Orders, Chests in that order. The sub-tab keys and the
            // strip's arrow both step one place along it.
            Book.Pad(GameKey.NextSubTab);
            Assert.True(Book.Shown("Almanac_OrdersView"));
            Book.Click(Book.Find(page, "Almanac_SectionsRight"));
            Assert.True(Book.Shown("Almanac_ChestsView"));
            Book.Pad(GameKey.PrevSubTab);
            Assert.True(Book.Shown("Almanac_OrdersView"));

            // Back with nothing to leave closes the hub; it opens again where it was.
            Host.Press(KeyCode.Escape);
            Assert.False(Book.Hub.IsShown);
            // Reopening with J returns to Orders, the section shown when the hub closed.
            Host.Press(KeyCode.J);
            Assert.True(Book.Shown("Almanac_OrdersView"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void EachSectionShowsOnlyWhileItsSwitchIsOnAndTheStripStopsAtItsEnds()
        {
            Book.Start("page-switch");
            Book.Open();
            Transform page = Book.Page;
            // The strip's arrows stop at the ends; the sub-tab keys wrap round.
            Book.Click(Book.Find(page, "Almanac_SectionsLeft"));
            Assert.True(Book.Shown("Almanac_RecipesView"));
            Book.Pad(GameKey.PrevSubTab);
            Assert.True(Book.Shown("Almanac_NotesView"));
            Book.Click(Book.Find(page, "Almanac_SectionsRight"));
            Assert.True(Book.Shown("Almanac_NotesView"));
            Book.Pad(GameKey.NextSubTab);
            Assert.True(Book.Shown("Almanac_RecipesView"));

            Book.Click(Book.Find(page, "Almanac_Tab_WeekView"));
            // Turned off inside try and back on in finally, so later tests see Week again even if
            // an assertion fails.
            Plugin.SectionWeek.Value = false;
            try
            {
                // Reopened, the switched-off Week is gone from the strip and its remembered place falls to Recipes.
                Host.Press(KeyCode.Escape);
                Host.Press(KeyCode.J);
                Assert.Null(Book.Find(page, "Almanac_Tab_WeekView"));
                Assert.True(Book.Shown("Almanac_RecipesView"));
                // Two steps from Recipes reach Orders, so with Week gone exactly one section lies
                // between them.
                Book.Pad(GameKey.NextSubTab);
                Book.Pad(GameKey.NextSubTab);
                Assert.True(Book.Shown("Almanac_OrdersView"));
                // A link to it opens Recipes instead and says so once.
                Assert.True(Almanac.Patches.EntryPoints.Open("section:week", "test"));
                Assert.True(Book.Shown("Almanac_RecipesView"));
                Assert.Contains(Host.Log, l => l.EndsWith("The Almanac was asked for the section 'week', which is unknown or switched off: Recipes shown instead."));
            }
            finally { Plugin.SectionWeek.Value = true; }
            Host.Press(KeyCode.Escape);
            Host.Press(KeyCode.J);
            Assert.NotNull(Book.Find(page, "Almanac_Tab_WeekView"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void ThePauseMenuTheWheelAndLinksOpenThePageAndTheInventoryKeyClosesIt()
        {
            Book.Start("page-ways");
            Book.Open();
            // The first Escape closes the hub. The second, with nothing open, brings up the pause
            // window.
            Host.Press(KeyCode.Escape);

            Host.Press(KeyCode.Escape);
            UIGamePauseWindow pause = LazyUI.GetWindow<UIGamePauseWindow>();
            Assert.True(pause.IsShown);
            Book.Click(Book.Find(pause.transform, HubHost.PauseButtonName));
            Assert.True(Book.Shown("Almanac_RecipesView"));
            // The Inventory key closes the Almanac on the keyboard.
            Host.Press(KeyCode.Tab);
            Assert.False(Book.Hub.IsShown);
            Assert.Contains(Host.Log, l => l.EndsWith("Inventory key: the Almanac closes."));
            // The pause window may still be open after the Tab press, so it is closed before the
            // wheel part begins.
            if (pause.IsShown) pause.Close();

            // The wheel's book row, pointed at and released.
            LazyInput.IsGamepadActive = true;
            var pad = Rewired.ReInput.players.GetPlayer(0);
            // The wheel is looked up only after the button has been held for 25 frames.
            pad.SetButton(20, true);
            Engine.Frames(25);
            GK2WheelWindow wheel = UnityEngine.Object.FindObjectsOfType<GK2WheelWindow>(true).First(w => w.name == WheelHost.WindowName);
            var rows = HarmonyLib.Traverse.Create(wheel).Field("entries").GetValue<List<WheelEntryView>>();
            // The wheel row's key uses the same Host.Guid and tab id as the page object's name.
            Assert.Equal(Host.Guid + "/" + AlmanacPage.TabId, rows[0].Key);
            Assert.Equal("Almanac", rows[0].Label());
            // The axis is tilted before the button is released, so the release picks that row. It
            // is zeroed afterwards so later input starts level.
            pad.SetAxis(1, 1f);
            Engine.Step();
            pad.SetButton(20, false);
            Engine.Frames(2);
            pad.SetAxis(1, 0f);
            Assert.True(Book.Hub.IsShown);
            Assert.True(Book.Shown("Almanac_RecipesView"));
            LazyInput.IsGamepadActive = false;

            // A link opens the section it names.
            Assert.True(Almanac.Patches.EntryPoints.Open("section:orders", "test"));
            Assert.True(Book.Shown("Almanac_OrdersView"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void TheRecipeListFiltersItemsAndTheCardsLeadFromOneToAnother()
        {
            Book.Start("page-recipes", Book.HerbBalance());
            Book.HerbWorld();
            Book.Open();
            Transform page = Book.Page;
            Book.SwitchTo("Almanac_Filter", "Items");
            // All four items appear in name order. The herb recipe has not folded the herb item
            // away under this filter.
            Assert.Equal(new[] { "Herb", "Herb pouch", "Log", "Plank" }, Book.Rows());
            // Only the options some item passes are offered.
            Assert.Equal(new[] { "Show: all", "Show: I have it", "Show: can be made", "Show: sold by traders", "Show: bought by traders", "Show: fish", "Show: body parts" },
                Book.Values("Almanac_Show"));
            Book.SwitchTo("Almanac_Show", "Show: I have it");
            // Only carried things count, so the pouch (HerbWorld) and the logs (Start) show. The
            // herb the witch stocks does not.
            Assert.Equal(new[] { "Herb pouch", "Log" }, Book.Rows());
            Assert.Equal("3", Book.Text(Book.Row("Log"), "Right"));

            // The item's card: what you hold of it, what uses it, where it comes from.
            Book.Click(Book.Row("Log"));
            Transform card = Book.Find(page, "AlmanacCard");
            Assert.Equal("Log", Book.Text(card, "CardName"));
            List<string> texts = Book.TextsIn(card);
            // "Used in (2)" counts plank_craft and herb_craft, the two recipes needing log. Logs
            // have no recipe making them, so "No known source" follows.
            Assert.Equal(new[] { "Where you have it", "Used in (2)", "Comes from" }, Book.Titles(card));
            Assert.Equal("With you", Book.Text(card, "TableLabel"));
            Assert.Equal("3", Book.Text(card, "TableValue"));
            Assert.Contains("No known source", texts);
            // The first card opened has no history, so there is no Back button.
            Assert.Null(Book.Find(card, "Almanac_Back"));

            // A recipe that uses it, then back.
            Book.Click(Book.Find(card, "Almanac_Link_Grid0"));
            Assert.Equal("Plank", Book.Text(card, "CardName"));
            Assert.Equal("Workbench · Yard", Book.Text(card, "CardSub"));
            Assert.Equal("Log", Book.Text(card, "NeedName"));
            // "3/2" is the 3 logs held against the recipe's need of 2.
            Assert.Equal("3/2", Book.Text(card, "NeedCount"));
            Book.Click(Book.Find(card, "Almanac_Back"));
            Assert.Equal("Log", Book.Text(card, "CardName"));
            Assert.Null(Book.Find(card, "Almanac_Back"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void AnItemCardTellsEveryKindOfSourceAndARecipeCardLeavesItsOwnOut()
        {
            Book.Start("page-sources", Book.HerbBalance());
            Book.HerbWorld();
            Book.Open();
            Transform page = Book.Page, card = Book.Find(page, "AlmanacCard");
            Book.SwitchTo("Almanac_Filter", "Items");
            Book.Click(Book.Row("Herb"));
            Assert.Equal("Crafted at: Workbench", Book.Text(card, "CardSub"));
            // The nine sources are two crafts (workbench, greenhouse), one trader, fishing,
            // gathering, three morgue-table crafts (autopsy, pockets, burial), and the pouch.
            Assert.Equal("Comes from (9)", Book.Titles(card)[1]);
            string[] kinds =
            {
                "Crafted at:", "Workbench", "Greenhouse", "Sold by:", "Witch", "Fishing:", "Yard", "Gathered:", "Yard",
                "Autopsy:", "Autopsy table", "Corpse pockets:", "Autopsy table", "Burial:", "Autopsy table", "Inside:", "Herb pouch",
                // Bought by
                "Witch",
            };
            // Lead labels and names are read together in tree order. Each lead is followed by its
            // names, and the lone "Witch" at the end is the Bought by entry.
            Assert.Equal(kinds, Book.All(card).Where(t => t.name == "SrcLead" || t.name == "SrcName").Select(t => t.GetComponent<TMP_Text>().text));
            // Only the trader lines have values. Both the herb's base price and the witch's stock
            // are 4.
            Assert.Equal(new[] { "4 · 4 in stock", "4" }, Book.All(card).Where(t => t.name == "SrcValue").Select(t => t.GetComponent<TMP_Text>().text));

            // The workbench line opens the recipe's card, which lists the other eight.
            Book.Click(Book.All(card).First(t => t.name == "SrcRow"));
            // The herb recipe's card leaves its own workbench line out of the nine, leaving 8.
            Assert.Equal(new[] { "Needs (1)", "Comes from (8)", "Bought by (1)" }, Book.Titles(card));
            Assert.DoesNotContain("Workbench", Book.All(card).Where(t => t.name == "SrcName").Select(t => t.GetComponent<TMP_Text>().text));
            // The pouch's line opens its card; Back returns.
            Book.Click(Book.All(card).Last(t => t.name == "SrcRow"));
            Assert.Equal("Herb pouch", Book.Text(card, "CardName"));
            Book.Click(Book.Find(card, "Almanac_Back"));
            Assert.Equal("Herb", Book.Text(card, "CardName"));
            Assert.NotNull(Book.Find(card, "Almanac_Pin"));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void TheSearchFindsInEverySwitchedOnSectionAndRevealsTheHit()
        {
            Book.Start("page-search", Book.HerbBalance());
            Book.HerbWorld();
            // The first note line is 13 characters plus a newline. The matching line therefore
            // starts at character 14, where the caret is expected.
            Store.SetNotes("fix the fence\nbuy herb seeds");
            Book.Open();
            Transform page = Book.Page;
            Book.Search("herb");
            // The recipe, the item no listed recipe makes, and the line of the notes.
            Assert.Equal(new[] { "Workbench · Yard", "Items (1)", "Notes (1)" }, Book.Groups());
            // The note line is wrapped in noparse, so its text shows as typed and is not read as
            // rich-text tags.
            Assert.Equal(new[] { "Herb", "Herb pouch", "<noparse>buy herb seeds</noparse>" }, Book.Rows());
            Assert.NotNull(Book.Find(Book.Row("<noparse>buy herb seeds</noparse>"), "HitIcon"));

            // The hit opens its section with the caret at its line.
            Book.Click(Book.Find(Book.Row("<noparse>buy herb seeds</noparse>"), "Back"));
            Assert.True(Book.Shown("Almanac_NotesView"));
            var notes = Book.Find(page, "Almanac_Field_Notes").GetComponent<TMP_InputField>();
            Assert.Equal(14, notes.caretPosition);
            // Each log line's leading part up to the first space is dropped before comparing.
            Assert.Contains("Almanac search: opened a hit in notes.", Host.Log.Select(l => l.Substring(l.IndexOf(' ') + 1)));

            // A section switched off is not searched.
            Plugin.SectionNotes.Value = false;
            try
            {
                Book.Click(Book.Find(page, "Almanac_Tab_RecipesView"));
                // The search first goes to "herbs" and then back, so the field's text really
                // changes and the list rebuilds with Notes off.
                Book.Search("herbs");
                Book.Search("herb");
                Assert.Equal(new[] { "Workbench · Yard", "Items (1)" }, Book.Groups());
            }
            finally { Plugin.SectionNotes.Value = true; }

            // Back clears the search, then closes.
            Host.Press(KeyCode.Escape);
            Assert.Equal("", Book.Find(page, "Almanac_Field_Search").GetComponent<TMP_InputField>().text);
            Engine.Frames(2);
            Assert.Equal(new[] { "Plank", "Herb" }, Book.Rows());
            Host.Press(KeyCode.Escape);
            Assert.False(Book.Hub.IsShown);
        }

        [Fact]
        public void EnterOpensTheRowNamedAndOneLetterSearchesRecipesOnly()
        {
            Book.Start("page-enter", Book.HerbBalance());
            Book.HerbWorld();
            Store.SetNotes("find a pouch");
            Book.Open();
            Transform page = Book.Page;
            // One letter searches the recipes only; two also the items and the sections.
            Book.Search("u");
            Assert.Equal(new[] { "Nothing found." }, Book.Groups());
            // "ou" matches the pouch item and the note "find a pouch".
            Book.Search("ou");
            Assert.Equal(new[] { "Items (1)", "Notes (1)" }, Book.Groups());
            // Enter picks the row whose name is the search, the first row else.
            var field = Book.Find(page, "Almanac_Field_Search").GetComponent<TMP_InputField>();
            // The exact-name match ignores case, so "HERB POUCH" opens the pouch even though other
            // rows also hold "herb".
            field.text = "HERB POUCH";
            field.onSubmit.Invoke(field.text);
            Assert.Equal("Herb pouch", Book.Text(Book.Find(page, "AlmanacCard"), "CardName"));
            // "herb" names both the recipe and the item. The recipe row comes first, and its
            // subtitle confirms the recipe card opened.
            field.text = "herb";
            field.onSubmit.Invoke(field.text);
            Assert.Equal("Herb", Book.Text(Book.Find(page, "AlmanacCard"), "CardName"));
            Assert.Equal("Workbench · Yard", Book.Text(Book.Find(page, "AlmanacCard"), "CardSub"));
            field.text = "";
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void APinnedRecipeLeadsTheListAndIsKeptWithItsSave()
        {
            MainGame game = Book.Start("page-pin", Book.HerbBalance());
            Book.HerbWorld();
            Book.Open();
            Transform page = Book.Page, card = Book.Find(page, "AlmanacCard");
            Book.Click(Book.Row("Plank"));
            // Three of them, then pinned.
            Book.Click(Book.Find(Book.Find(card, "Almanac_Amount"), "ToRight"));
            Book.Click(Book.Find(Book.Find(card, "Almanac_Amount"), "ToRight"));
            Book.Click(Book.Find(card, "Almanac_Pin"));
            Assert.Equal("Unpin", Book.Text(Book.Find(card, "Almanac_Pin"), "Label"));
            Assert.Equal("3/6", Book.Text(card, "NeedCount"));
            Assert.Equal(new[] { "Pinned", "Workbench · Yard" }, Book.Groups());
            // The pinned recipe leads under Pinned and still appears in its station group, so
            // Plank is listed twice.
            Assert.Equal(new[] { "Plank", "Plank", "Herb" }, Book.Rows());
            Assert.Equal("x3", Book.Text(Book.Rows_().First(), "Right"));
            Assert.Contains("Pinned", Book.Values("Almanac_Filter"));

            // Saved with the game: another save has none, the first has it back.
            game.SaveGame();
            Host.Press(KeyCode.Escape);
            Book.Start("page-pin-other", Book.HerbBalance());
            Assert.Empty(Store.Pins);
            game.ContinueGame(new SaveSlotData { slotName = "page-pin" }, SaveSystem.Load(new SaveSlotData { slotName = "page-pin" }));
            Engine.Frames(3);
            Assert.Equal("craft:plank_craft", Store.Pins.Single().Key);
            Assert.Equal(3, Store.Pins.Single().Amount);
            Book.Open();
            Assert.Equal(new[] { "Pinned", "Workbench · Yard" }, Book.Groups());

            // The Fold key unpins the card shown.
            Book.Click(Book.Row("Herb"));
            // Fold on the unpinned Herb card pins it, making two pins. On the pinned cards it
            // unpins, so after Plank and Herb none remain.
            Book.Pad(GameKey.Fold);
            Assert.Equal(2, Store.Pins.Count);
            Book.Click(Book.Row("Plank"));
            Book.Pad(GameKey.Fold);
            Book.Click(Book.Row("Herb"));
            Book.Pad(GameKey.Fold);
            Assert.Empty(Store.Pins);
            Assert.Equal(new[] { "Workbench · Yard" }, Book.Groups());
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void TheAlchemySectionShowsTheFormulasTheirMixesAndRunes()
        {
            Book.Start("page-alchemy", Book.AlchemyBalance());
            Book.AlchemyWorld();
            Book.Open();
            Transform page = Book.Page;
            Book.Click(Book.Find(page, "Almanac_Tab_AlchemyView"));
            Transform view = Book.Find(page, "Almanac_AlchemyView");
            Transform row = Book.Find(view, "AlchemyRow0");
            // The one known formula can be mixed from what is held, so it heads "Can mix now". The
            // red rune count 2 is written after its name.
            Assert.Equal("Can mix now", Book.Text(view, "AlchemyGroup0"));
            Assert.Equal("Red potion  <sprite name=\"rune_r\">2", Book.Text(row, "Name"));
            Assert.Equal("Ready to mix: 1", Book.Text(row, "Sub"));
            // The blue formula is unknown, so without the undiscovered toggle there is no second
            // row.
            Assert.Null(Book.Find(view, "AlchemyRow1"));

            // The formula's card: where it is mixed, its runes, and the mix found with what you hold of each part.
            Book.Click(Book.Find(row, "Back"));
            Transform card = Book.Find(view, "AlchemyCard");
            Assert.Equal("Red potion", Book.Text(card, "CardName"));
            // The first fact is the table's name and zone. The second is the formula's rune needs,
            // 2 red and none of the others.
            Assert.Equal(new[] { "Alchemy table (Yard)", "2/0/0" }, Book.All(card).Where(t => t.name == "FactValue").Select(t => t.GetComponent<TMP_Text>().text));
            Assert.Equal(new[] { "Mixes you found (1)" }, Book.Titles(card));
            Assert.Equal("Ready to mix", Book.Text(card, "MixStatus"));
            Assert.Equal(new[] { "Herb", "1/1", "Moss", "1/1" }, Book.All(card).Where(t => t.name == "MixNeedName" || t.name == "MixNeedCount").Select(t => t.GetComponent<TMP_Text>().text));

            // The formula not known yet, behind its own button.
            Book.Click(Book.Find(view, "Almanac_AlchemyUndiscovered"));
            Assert.Equal("Not discovered yet", Book.Text(view, "AlchemyGroup1"));
            Assert.Equal("Blue potion  <sprite name=\"rune_b\">2", Book.Text(Book.Find(view, "AlchemyRow1"), "Name"));
            Book.Click(Book.Find(view, "Almanac_AlchemyUndiscovered"));
            Assert.Null(Book.Find(view, "AlchemyRow1"));

            // The runes of the studied ingredients; the salt's are not known yet.
            Book.Click(Book.Find(page, "Almanac_Tab_RecipesView"));
            Book.SwitchTo("Almanac_Filter", "Alchemy ingredients");
            // Salt's survey is not in completedSurveys, so only herb and moss list as studied
            // ingredients. Moss shows its 1 red rune.
            Assert.Equal(new[] { "Herb", "Moss" }, Book.Rows());
            Assert.Equal("<sprite name=\"rune_r\">1", Book.Text(Book.Row("Moss"), "Right"));
            Host.Press(KeyCode.Escape);

            // A new game in another slot, where nothing is known: the other run's potion is not on the card.
            Book.Start("page-alchemy-new", Book.AlchemyBalance());
            Book.Open();
            Book.Click(Book.Find(Book.Page, "Almanac_Tab_AlchemyView"));
            Assert.DoesNotContain("Red potion", Book.TextsIn(Book.Find(Book.Page, "AlchemyCard")));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void TheWeekShowsWhatHappensOnWhichDay()
        {
            Book.Start("page-week");
            Book.Week();
            Book.Open();
            Transform page = Book.Page;
            Book.Click(Book.Find(page, "Almanac_Tab_WeekView"));
            Transform week = Book.Find(page, "Almanac_WeekView");
            // From today round the week, each day with what happens on it.
            Assert.Equal(new[] { "Sloth (today)", "Lust (tomorrow)", "Envy", "Pride", "Wrath", "Gluttony" },
                Book.All(week).Where(t => t.name == "DayName").Select(t => t.GetComponent<TMP_Text>().text));
            // Only the days with a line get one. Lust gets the quest text, and Envy gets the
            // prayer text because its day sprite is unlocked.
            Assert.Equal(new[] { "The market opens on <sprite name=\"day_lust\"> Lust day.", "Come to pray on <sprite name=\"day_envy\">" },
                Book.All(week).Where(t => t.name == "DayLine").Select(t => t.GetComponent<TMP_Text>().text));
            // Each line under its day.
            float Y(Transform t) => -((RectTransform)t).anchoredPosition.y;
            List<Transform> names = Book.All(week).Where(t => t.name == "DayName").ToList(), lines = Book.All(week).Where(t => t.name == "DayLine").ToList();
            // Y is the negated anchored y, so larger means lower. Each line must sit between its
            // day's name and the next name.
            Assert.True(Y(names[1]) < Y(lines[0]) && Y(lines[0]) < Y(names[2]) && Y(names[2]) < Y(lines[1]) && Y(lines[1]) < Y(names[3]));
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void ASeenTutorialPageSaysTheDayInFullAndAnUnrevealedDayKeepsItsShortLineBack()
        {
            Book.Start("page-week-tutorial");
            Book.Week();
            LLBase.Texts["tut_envy"] = "Every <sprite name=\"day_envy\"> the church holds a sermon.";
            LLBase.Texts["tut_pride"] = "On <sprite name=\"day_pride\"> the merchant comes.";
            LLBase.Texts["battle_planer_other_day"] = "Battles on <sprite name=\"day_wrath\">";
            var pages = new List<GameObject>();
            foreach ((string name, string token) in new[] { ("tut_page_church", "tut_envy"), ("tut_page_merchant", "tut_pride") })
            {
                var page = new GameObject(name);
                var label = new GameObject("Text", typeof(RectTransform));
                label.transform.SetParent(page.transform, false);
                label.AddComponent<LocalizedLabel>().langToken = token;
                pages.Add(page);
            }
            // The tutorial window's private page list is replaced, and the finally block empties
            // it again for later tests.
            HarmonyLib.Traverse.Create(LazyUI.GetWindow<UITutorialWindow>()).Field("pages").SetValue(pages);
            // Only the church page is marked viewed, so only its sentence replaces Envy's line.
            // The merchant's stays hidden, and Wrath's battle line does not show because day_wrath
            // is not revealed.
            MainGame.Instance.GameSave.knowledgeSystem.viewedTutorials.Add("tut_page_church");
            try
            {
                Book.Open();
                Book.Click(Book.Find(Book.Page, "Almanac_Tab_WeekView"));
                // The seen page's sentence replaces Envy's short line; the unseen page and the unrevealed Wrath say nothing.
                Assert.Equal(new[] { "The market opens on <sprite name=\"day_lust\"> Lust day.", "Every <sprite name=\"day_envy\"> the church holds a sermon." },
                    Book.All(Book.Find(Book.Page, "Almanac_WeekView")).Where(t => t.name == "DayLine").Select(t => t.GetComponent<TMP_Text>().text));
            }
            finally
            {
                HarmonyLib.Traverse.Create(LazyUI.GetWindow<UITutorialWindow>()).Field("pages").SetValue(new List<GameObject>());
                Host.Press(KeyCode.Escape);
            }
        }

        [Fact]
        public void TheOrdersShowTheBoardTheLikesTheTradersAndATradersSheet()
        {
            Book.Start("page-orders");
            Book.Orders();
            Book.Open();
            Transform page = Book.Page;
            Book.Click(Book.Find(page, "Almanac_Tab_OrdersView"));
            Transform view = Book.Find(page, "Almanac_OrdersView");
            // The OrderLine texts are read in tree order across every part of the view.
            List<string> Lines() => Book.All(view).Where(t => t.name == "OrderLine").Select(t => t.GetComponent<TMP_Text>().text).ToList();
            // The board: the baker's order in the first slot, the second empty; then the traders' likes.
            List<string> board = Lines();
            // The board's first slot shows the trader, the order, and the order's reward line.
            Assert.Equal(new[] { "Baker", "Plank x3", "<sprite name=\"happiness\">+5   15" }, board.Take(3));
            Assert.StartsWith("Empty: pick an order at the board", board[3]);
            Assert.Contains("<sprite name=\"happiness\">10 gratitude left this week", board);
            Assert.Equal(new[] { "Item", "You have", "Still counts", "Gratitude" }, Book.All(view).Where(t => t.name == "GratHead").Select(t => t.GetComponent<TMP_Text>().text));
            // Empty cells are dropped, so only the filled cells of the plank row are compared. The
            // player holds no planks.
            Assert.Equal(new[] { "Plank", "2", "+<sprite name=\"happiness\">2", "All goods: +<sprite name=\"happiness\">2" }, board.SkipWhile(l => l != "Plank").Where(l => l.Length > 0));

            // The traders: what you could sell each, and its orders.
            Book.SwitchTo("Almanac_OrdersMode", "Traders");
            // The baker buys logs, and the 3 logs Start gives at a base price of 2 come to about
            // 6. The 120 is the vendor's CurMoney.
            Assert.Equal(new[] { "Baker", "You own 3 things Baker buys, about 6; Baker has 120.", "Plank x3", "<sprite name=\"happiness\">+5   15" }, Lines());

            // A trader's sheet, and back to the list.
            Book.Click(Book.Find(view, "TraderRow"));
            Assert.Equal("Baker", Book.Text(view, "TraderName"));
            Assert.Equal("Has 120", Book.Text(view, "TraderCoins"));
            Assert.Equal("Tiers", Book.Text(Book.Find(view, "Almanac_TraderPart"), "Value"));
            Assert.Equal(new[] { "Tier", "Sells", "Buys", "Gratitude", "Orders", "Per day" }, Book.All(view).Where(t => t.name == "TierHead").Select(t => t.GetComponent<TMP_Text>().text));
            // One tier, which is the current one. It sells nothing and buys the log, shows the cap
            // of 10 over one liked good, and has one order. The per-day cell is empty.
            Assert.Equal(new[] { "1 · now", "0", "1", "<sprite name=\"happiness\">10 (1 goods)", "1", "" }, Book.All(view).Where(t => t.name == "TierCell").Select(t => t.GetComponent<TMP_Text>().text));
            // Back leaves the sheet and returns to the trader list.
            Book.Click(Book.Find(view, "Almanac_Back"));
            Assert.Null(Book.Find(view, "TraderName"));
            Assert.NotNull(Book.Find(view, "TraderRow"));
            Book.SwitchTo("Almanac_OrdersMode", "Board");
            Host.Press(KeyCode.Escape);
        }

        [Fact]
        public void TheOrdersStayHiddenUntilTheBoardWasUsed()
        {
            Book.Start("page-orders-hidden");
            Book.Open();
            Book.Click(Book.Find(Book.Page, "Almanac_Tab_OrdersView"));
            Transform view = Book.Find(Book.Page, "Almanac_OrdersView");
            // Start alone neither unlocks a vendor for orders nor marks the chalkboard used, so
            // the view shows only the hidden-orders text.
            Assert.Contains(Strings.Get("orders_hidden"), Book.TextsIn(view));
            Assert.DoesNotContain(Book.All(view), t => t.name == "Row_Order");
            Host.Press(KeyCode.Escape);
        }
    }
}
