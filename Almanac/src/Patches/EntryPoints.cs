/*
 * Adds ways to open the Almanac page at a given entry from the game's interface, and holds the
 * localized strings those ways show. Init adds a per-frame driver once. Tooltip prefixes record
 * the last shown cell or linked entity, and on a key press in an unchanged top window the driver
 * turns that target, or the gamepad-focused one, into a look-up argument for EntryPoints.Open. A
 * prefix and finalizer pair marks which inventory item's context menu is being built, so the
 * FillContextPressData postfix adds Look up and pin or unpin options only to that menu. Perk
 * widgets are wired on Awake and Redraw so that pressing an owned talent perk in the character
 * page's perks widget opens the Almanac's perk page. Most entry paths catch their exceptions and
 * report them through Safety.Fail under their feature name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Almanac.Data;
using MelviRix;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Almanac.Patches
{
    /// The Almanac's own text: the look-up key, the pin entries, the perk tooltip lines
    internal static class EntryText
    {
        /// <summary>
        /// Get and Format both delegate to the StringTable built from Keys and Table below.
        /// </summary>
        internal static string Get(string key) => Texts.Get(key);

        internal static string Format(string key, params object[] args) => Texts.Format(key, args);

        /// <summary>
        /// The position of a key here is the column index in every language row of Table: "ep_pin"
        /// is index 1, so its English text is "Pin recipe".
        /// </summary>
        private static readonly string[] Keys =
        {
            "ep_look_up", "ep_pin", "ep_unpin", "ep_hint_used", "ep_hint_pinned", "ep_hint_pinned_ready"
        };

        /// <summary>
        /// Each row must keep six strings in the same order as Keys. The {0} placeholders are
        /// filled through Format.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new[] { "Look up", "Pin recipe", "Unpin recipe", "Used in {0} of your recipes", "Pinned: {0} more needed", "Pinned: you have enough" },
            ["de"] = new[] { "Nachschlagen", "Rezept anheften", "Rezept lösen", "Verwendet in {0} deiner Rezepte", "Angeheftet: noch {0} benötigt", "Angeheftet: Du hast genug" },
            ["fr"] = new[] { "Voir dans l'Almanach", "Épingler la recette", "Désépingler la recette", "Entre dans {0} de vos recettes", "Recette épinglée : il en faut encore {0}", "Recette épinglée : quantité suffisante" },
            ["es"] = new[] { "Consultar", "Fijar receta", "Desfijar receta", "Ingrediente en {0} de tus recetas", "Fijada: faltan {0}", "Fijada: tienes suficiente" },
            ["pt-br"] = new[] { "Consultar", "Fixar receita", "Desafixar receita", "Usado em {0} das suas receitas", "Receitas fixadas: faltam {0}", "Receitas fixadas: você tem o suficiente" },
            ["pl"] = new[] { "Sprawdź", "Przypnij recepturę", "Odepnij recepturę", "Używane w {0} z twoich receptur", "Przypięte: potrzeba jeszcze {0}", "Przypięte: masz dość" },
            ["ru"] = new[] { "Подробнее", "Закрепить рецепт", "Открепить рецепт", "Используется в ваших рецептах: {0}", "Закреплено: нужно ещё {0}", "Закреплено: у вас достаточно" },
            ["tr"] = new[] { "Almanak'ta bak", "Tarifi sabitle", "Sabitlemeyi kaldır", "Tariflerinden {0} tanesinde kullanılır", "Sabitlendi: {0} tane daha gerekli", "Sabitlendi: yeterince var" },
            ["ja"] = new[] { "調べる", "レシピをピン留めする", "レシピのピン留めを外す", "レシピ{0}件で使用", "ピン留め中：あと{0}個必要", "ピン留め中：数は足りています" },
            ["ko"] = new[] { "찾아보기", "레시피 고정", "레시피 고정 해제", "내 레시피 {0}개에 사용됨", "고정됨: {0}개 더 필요", "고정됨: 충분히 있음" },
            ["zh-cn"] = new[] { "查阅", "固定配方", "取消固定", "用于你的{0}个配方", "已固定：还需{0}个", "已固定：数量已足够" }
        };

        /// <summary>
        /// Declared after Keys and Table on purpose: static field initializers run in textual
        /// order, so moving this line above them would hand StringTable two nulls.
        /// </summary>
        private static readonly StringTable Texts = new StringTable(Keys, Table);
    }

    /// How the user's look-up key and the other interface links open the Almanac tab.
    internal static class EntryPoints
    {
        /// <summary>
        /// Guards Init so that repeated calls do not register the key a second time or add a second
        /// driver.
        /// </summary>
        private static bool initialized;

        /// Called once: registers the key and adds the per-frame driver.
        internal static void Init()
        {
            // The flag is set before the try, so an Init that throws is not retried on a later
            // call.
            if (initialized) return;
            initialized = true;
            try
            {
                HoverKey.Init();
                // With no Kit.Plugin there is no driver, and neither the look-up key nor the tech
                // card gamepad check runs.
                if (Kit.Plugin != null) Kit.Plugin.gameObject.AddComponent<EntryPointsDriver>();
            }
            catch (Exception ex) { Safety.Fail("Almanac look-up key", ex); }
        }

        /// <summary>
        /// This only checks that a hub opener is registered. Open can still fail afterwards.
        /// </summary>
        internal static bool CanOpen => ServiceRegistry.HubOpen != null;

        /// <summary>
        /// Returns whether HubTabs showed the "almanac" tab at arg. The from argument is used only
        /// in the log and the info text. The info is keyed once, so repeated failures from any
        /// source show a single message.
        /// </summary>
        internal static bool Open(string arg, string from)
        {
            bool shown = HubTabs.Open("almanac", arg);
            Diag.Log("Entry point " + from + ": open " + arg + " -> "
                + (shown ? "shown" : "not shown") + ".");
            if (!shown) Kit.InfoOnce("Almanac.entry.open", "The Almanac page could not be opened from " + from
                + " (no hub host of Kit 13 or later, or the page failed).");
            return shown;
        }
    }

    /// The inventory item menu gets a Look up entry, and a pin or unpin entry for the
    /// item's recipe.
    [HarmonyPatch(typeof(PlayerInventoryUIItemOpHandler))]
    internal static class ContextMenuPatch
    {
        /// <summary>
        /// The name under which Safety.IsOn checks this feature and Safety.Fail reports its
        /// failures.
        /// </summary>
        internal const string Feature = "Almanac item menu";

        /// The item whose menu OnPlayerInvItemPressed2 is building; only that menu gets
        /// the entries.
        private static Item menuItem;

        /// <summary>
        /// Records the item the pressed cell displays. A null cell clears the record, and then
        /// Append adds nothing.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("OnPlayerInvItemPressed2")]
        private static void MenuStart(UIItemCell cell) => menuItem = cell != null ? cell.DisplayingItem : null;

        /// <summary>
        /// A finalizer runs even when the original method throws, so menuItem is always cleared.
        /// Returning __exception passes any exception on unchanged.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch("OnPlayerInvItemPressed2")]
        private static Exception MenuEnd(Exception __exception)
        {
            menuItem = null;
            return __exception;
        }

        [HarmonyPostfix, HarmonyPatch("FillContextPressData")]
        private static void Append(Item item, UIContextMenuWindowData contextMenuWindowData)
        {
            // Item must be the same reference recorded by MenuStart, so FillContextPressData calls
            // made outside OnPlayerInvItemPressed2 get no entries.
            if (item == null || item != menuItem || !Safety.IsOn(Feature) || !Plugin.ItemMenu.Value) return;
            try
            {
                List<UIContextMenuWindowWidgetData> options = contextMenuWindowData?.Options;
                // The id is copied into a local so the click lambdas capture the id rather than
                // the item object.
                string itemId = item.id;
                // An item the Almanac has no name for gets no entries at all, not even Look up.
                if (options == null || item.IsEmpty || !Gates.InGame || !EntryPoints.CanOpen || Names.ItemName(itemId) == null) return;

                options.Add(new UIContextMenuWindowWidgetData(EntryText.Get("ep_look_up"),
                    () => LookUp(itemId), true));

                // Blocked pins skip only the pin options. Look up has already been added.
                if (Store.Blocked) return;
                // An already pinned recipe yields Unpin. Otherwise Pin is offered for
                // Lookup.RecipeFor's recipe, and when that is null no pin option appears.
                Entry pinned = PinnedRecipeFor(itemId);
                if (pinned != null)
                {
                    // The key is captured now, so the option acts on this recipe even if pins
                    // change before the player clicks.
                    string pinnedKey = pinned.Key;
                    options.Add(new UIContextMenuWindowWidgetData(EntryText.Get("ep_unpin"),
                        () => SetPin(pinnedKey, false), true));
                }
                else
                {
                    Entry producing = Lookup.RecipeFor(itemId);
                    if (producing != null)
                    {
                        string producingKey = producing.Key;
                        options.Add(new UIContextMenuWindowWidgetData(EntryText.Get("ep_pin"),
                            () => SetPin(producingKey, true), true));
                    }
                }
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        /// This item's one pin-eligible recipe that is already pinned, if any.
        private static Entry PinnedRecipeFor(string itemId)
        {
            // Returns the first pinned recipe in Producing's order. Recipes of kind Formula are
            // skipped, so a pinned Formula recipe never yields Unpin here.
            foreach (Entry recipe in Recipes.Producing(itemId))
            {
                if (recipe.Kind != EntryKind.Formula && Store.IsPinned(recipe.Key)) return recipe;
            }
            return null;
        }

        private static void LookUp(string itemId)
        {
            try
            {
                // The menu closes before the feature check, so a click closes it even when the
                // feature was switched off in between.
                CloseMenu();
                if (!Safety.IsOn(Feature)) return;
                EntryPoints.Open(Lookup.ForItem(itemId), "item menu");
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        private static void SetPin(string key, bool pin)
        {
            try
            {
                CloseMenu();
                if (!Safety.IsOn(Feature)) return;
                // A new pin is always made with a count of 1.
                if (pin) Store.PinEntry(key, 1);
                else Store.Unpin(key);
                Diag.Log("Item menu: " + (pin ? "pinned" : "unpinned") + " a recipe (" + Store.Pins.Count + " pins).");
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        private static void CloseMenu()
        {
            // GetWindow can give null when no context menu window exists, hence the check.
            UIContextMenuWindow window = LazyUI.GetWindow<UIContextMenuWindow>();
            if (window != null) window.Close();
        }
    }

    /// <summary>Runs the look-up key and the tech card gamepad check every frame.</summary>
    internal sealed class EntryPointsDriver : MonoBehaviour
    {
        /// <summary>
        /// Each call has its own try, so a failure in the key handling does not stop the tech card
        /// check in the same frame, and the reverse.
        /// </summary>
        private void Update()
        {
            try { HoverKey.Tick(); }
            catch (Exception ex) { Safety.Fail(HoverKey.Feature, ex); }

            try { TechCardPatch.TickGamepad(); }
            catch (Exception ex) { Safety.Fail("Almanac tech card icons", ex); }
        }
    }

    /// <summary>The look-up key: opens the Almanac at the entry under the shown tooltip,
    /// or under the gamepad focus, in the top window.</summary>
    [HarmonyPatch(typeof(UITooltip))]
    internal static class HoverKey
    {
        /// <summary>
        /// Feature name for Safety.IsOn and Safety.Fail in this class.
        /// </summary>
        internal const string Feature = "Almanac look-up key";

        /// <summary>
        /// Null until Init. Tick returns early while it is null, and KeyText falls back to J.
        /// </summary>
        private static KitKey key;
        /// <summary>
        /// The target of the most recently shown tooltip. Each Show prefix overwrites it, and it is
        /// stored as null while Safety.EffectsActive is false.
        /// </summary>
        private static Component lastTarget;
        /// <summary>
        /// Set only by ShowCraftInfo. The other prefixes clear it, so a craft is never paired with
        /// a later tooltip's cell.
        /// </summary>
        private static CraftDef lastCraft;
        /// <summary>
        /// The top window seen on the previous Tick.
        /// </summary>
        private static LazyWidgetBase topBefore;
        /// <summary>
        /// Whether the gamepad was active on the previous Tick.
        /// </summary>
        private static bool gamepadBefore;

        internal static void Init()
        {
            if (key != null) return;
            // Registers game action 10001 with J as its default key, wrapped with the Typing and
            // MainMenu gates. The description repeats the action id so the log names the same
            // action.
            key = Keys.Wrap(GameControls.Register(10001, KeyCode.J,
                () => "Keeper's Lantern"), KeyGate.Typing | KeyGate.MainMenu, "Almanac look-up (game action " + 10001 + ")");
        }

        /// Item cell hints in the windows the tooltip renders, recipe output included.
        [HarmonyPrefix, HarmonyPatch("ShowItemCell")]
        private static void ItemCellShown(UIItemCell uiItemCell)
        {
            // Recording in a prefix captures the target even if the original method later returns
            // early or throws.
            lastTarget = Safety.EffectsActive ? (Component)uiItemCell : null;
            lastCraft = null;
        }

        [HarmonyPrefix, HarmonyPatch("ShowLinkedEntity")]
        private static void LinkedShown(LinkedEntityWidget entityWidget)
        {
            lastTarget = Safety.EffectsActive ? (Component)entityWidget : null;
            lastCraft = null;
        }

        [HarmonyPrefix, HarmonyPatch("ShowCraftInfo")]
        private static void CraftShown(UIItemCell uiItemCell, CraftDef craftDef)
        {
            lastTarget = Safety.EffectsActive ? (Component)uiItemCell : null;
            // The craft is kept only when a target was recorded, so lastCraft is never set without
            // lastTarget.
            lastCraft = lastTarget != null ? craftDef : null;
        }

        [HarmonyPrefix, HarmonyPatch("ShowCraftOutputCell")]
        private static void CraftOutputShown(UIItemCell uiItemCell)
        {
            lastTarget = Safety.EffectsActive ? (Component)uiItemCell : null;
            lastCraft = null;
        }

        internal static void Tick()
        {
            // Both remembered values are updated before any early return, so on every frame they
            // hold the previous frame's state.
            LazyWidgetBase top = LazyWindowsStackController.ActiveWindow;
            LazyWidgetBase before = topBefore;
            topBefore = top;
            bool gamepadBeforeNow = gamepadBefore;
            gamepadBefore = LazyInput.IsGamepadActive;

            // top != before ignores a press on the first frame a window becomes top, for example
            // the press that opened it. The window must already have been top on the previous
            // frame.
            if (key == null || !key.IsDown() || top == null || top != before || !Safety.IsOn(Feature)) return;
            if (!Plugin.HoverKeyOn.Value)
            {
                Diag.Log("Look-up key: switched off in the settings ([Shortcuts] HoverKey); nothing of ours.");
                return;
            }
            // A top window whose type name starts with "FENVERA" (ordinal match) gets no look-up.
            if (top.GetType().Name.StartsWith("FENVERA", StringComparison.Ordinal)) return;

            // When the player's controls are live the hub's own key handles this press, so opening
            // here as well would act twice.
            if (HubKeyActs())
            {
                Diag.Log("Look-up key: the hub's own key acts here (window not modal); nothing of ours.");
                return;
            }

            // The hovered target is tried first. Gamepad focus is tried only when the gamepad was
            // active on the previous frame, and that value was read before gamepadBefore was
            // overwritten.
            string arg = HoveredArg(top) ?? (gamepadBeforeNow ? FocusedArg(top) : null);
            if (arg == null || !EntryPoints.CanOpen) return;
            EntryPoints.Open(arg, "look-up key in " + top.GetType().Name);
        }

        /// Whether the player's controls are live, so the hub's own key acts on this press.
        private static bool HubKeyActs()
        {
            // With world keys blocked the hub's key is not treated as acting, so the Almanac
            // handles the press.
            if (Keys.IsBlocked(KeyGate.World)) return false;
            // Instance is checked first so PlayerController is not read while no game exists.
            PlayerController player = MainGame.Instance != null ? MainGame.PlayerController : null;
            return player != null && player.IsControlsEnabled;
        }

        // mouse
        private static string HoveredArg(LazyWidgetBase top)
        {
            Component target = lastTarget;
            // A stale target is rejected: its tooltip must still be showing and it must lie under
            // the current top window.
            if (target == null || !UITooltip.IsTooltipShowingAtTarget(target.transform as RectTransform)
                               || !target.transform.IsChildOf(top.transform)) return null;
            return ArgFor(target, lastCraft);
        }

        // gamepad
        private static string FocusedArg(LazyWidgetBase top)
        {
            Component target = FocusedTarget(top);
            if (target == null) return null;
            // The recorded craft is reused only when the focused target is the same component the
            // tooltip last showed.
            return ArgFor(target, target == lastTarget ? lastCraft : null);
        }

        /// The entity under the focused row, if the window has the gamepad navigation
        /// on and the focus is on a child of the top window.
        private static Component FocusedTarget(LazyWidgetBase top)
        {
            // Needs an enabled navigation controller on the top window itself and a focused item
            // under that window.
            GamepadNavigationController nav = top.GetComponent<GamepadNavigationController>();
            if (nav == null || !nav.IsEnabled) return null;
            GamepadNavigationItem item = nav.FocusedItem;
            if (item == null || !item.isActiveAndEnabled || !item.transform.IsChildOf(top.transform)) return null;
            // An item cell is searched for in the parents first, then in the children, and is
            // preferred over a linked entity widget found the same way.
            UIItemCell cell = item.GetComponentInParent<UIItemCell>();
            if (cell == null) cell = item.GetComponentInChildren<UIItemCell>();
            if (cell != null) return cell;
            LinkedEntityWidget linked = item.GetComponentInParent<LinkedEntityWidget>();
            if (linked == null) linked = item.GetComponentInChildren<LinkedEntityWidget>();
            return linked;
        }

        private static string ArgFor(Component target, CraftDef craft)
        {
            // A craft tooltip prefers the recipe entry when it has a name, else the craft's main
            // output when the Almanac names that item, else no argument.
            if (target is UIItemCell && craft != null)
            {
                Entry recipe = Recipes.Get(Entry.KeyOf(EntryKind.Craft, craft.id));
                // Computed before the recipe check, and so also on paths where the named recipe
                // wins.
                string first = Names.MainOutput(craft);
                if (recipe?.Name != null) return Lookup.ForEntry(recipe.Key);
                return first != null && Names.ItemName(first) != null ? Lookup.ForItem(first) : null;
            }
            if (target is UIItemCell cell)
            {
                Item item = cell.DisplayingItem;
                // Empty or unnamed items give null, so the key press does nothing for them.
                return item != null && !item.IsEmpty && Names.ItemName(item.id) != null ? Lookup.ForItem(item.id) : null;
            }
            // Linked entity arguments come from TechCardPatch.ArgFor.
            if (target is LinkedEntityWidget linked) return TechCardPatch.ArgFor(linked.WidgetData);
            return null;
        }

        /// The key's name as the game shows it.
        internal static string KeyText()
        {
            // Before Init the default J is named, the same key Init registers.
            KeyCode code = key?.MainKey ?? KeyCode.J;
            try
            {
                // When the library is null or throws, the plain KeyCode name is used instead. The
                // throwing case also warns once.
                ControllerIconLibrary icons = LazySingletonSO<ControllerIconLibrary>.Instance;
                if (icons != null) return icons.GetKeycodeString(code);
            }
            catch (Exception ex) { Kit.WarnOnce("Almanac.keytext", "The game's key names could not be read: " + ex.Message); }
            return code.ToString();
        }
    }

    /// The journal's perk widgets get a press: an owned talent perk opens the
    /// Almanac's perk page.
    internal static class PerkPress
    {
        /// <summary>
        /// Feature name for Safety checks in the perk press code.
        /// </summary>
        internal const string Feature = "Perk press";

        /// <summary>
        /// Instance ids of buttons that already have listeners. Wire runs on Awake and on every
        /// Redraw, and this set keeps each button to one set of listeners.
        /// </summary>
        private static readonly HashSet<int> wired = new HashSet<int>();

        /// <summary>
        /// Per button id: the graphic that receives raycasts, and its raycastTarget as it was
        /// before the first change.
        /// </summary>
        private static readonly Dictionary<int, (Graphic graphic, bool original)> pointerTargets
            = new Dictionary<int, (Graphic graphic, bool original)>();

        /// <summary>
        /// The reflected fields below are filled once by ReadFields and stay null when the member
        /// is missing.
        /// </summary>
        private static FieldInfo buttonField;
        private static FieldInfo dataField;
        private static FieldInfo perksField;
        private static FieldInfo sanitizedField;
        private static bool fieldsRead;
        /// <summary>
        /// Resolved on the first Hover. A null result makes the invocation a no-op.
        /// </summary>
        private static MethodInfo overMethod;
        private static MethodInfo outMethod;

        internal static void Wire(PerkWidget widget, bool fromAwake)
        {
            if (widget == null || !Safety.IsOn(Feature)) return;
            try
            {
                ReadFields();
                // Without a readable LazyButton there is nothing to wire.
                if (!(buttonField?.GetValue(widget) is LazyButton button)) return;
                if (wired.Contains(button.GetInstanceID())) return;
                // Outside Awake, only a button whose events were sanitized is wired.
                if (!fromAwake && !(sanitizedField?.GetValue(button) is bool sanitized && sanitized)) return;

                wired.Add(button.GetInstanceID());
                // Clicks go to Pressed whether the button is interactable or not. Enter and exit
                // are routed only for the not-interactable case.
                button.onClick.AddListener(() => Pressed(widget));
                button.onNotInteractableClick.AddListener(() => Pressed(widget));
                button.onNotInteractableEnter.AddListener(() => Hover(widget, true));
                button.onNotInteractableExit.AddListener(() => Hover(widget, false));
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        /// A not-interactable button still runs the widget's own over and out handlers.
        private static void Hover(PerkWidget widget, bool enter)
        {
            if (widget == null || !Safety.IsOn(Feature)) return;
            try
            {
                // Hover acts only for widgets with perk data inside the character main page's own
                // perks widget.
                if (!(dataField?.GetValue(widget) is PerkWidgetData data) || data.PerkData == null
                                                                          || !InCharacterMainPerks(widget)) return;
                overMethod ??= AccessTools.Method(typeof(PerkWidget), "OnOver");
                outMethod ??= AccessTools.Method(typeof(PerkWidget), "OnOut");
                MethodInfo method = enter ? overMethod : outMethod;
                // Invoked with no arguments. It is skipped when the method was not found.
                method?.Invoke(widget, null);
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        private static void Pressed(PerkWidget widget)
        {
            if (widget == null || !Safety.IsOn(Feature)) return;
            try
            {
                // A widget with its own OnPress keeps its behaviour, and the Almanac adds no press
                // to it.
                if (!(dataField?.GetValue(widget) is PerkWidgetData data) || data.OnPress != null
                    || data.PerkData == null) return;
                if (!InCharacterMainPerks(widget)) return; // not a widget the press exists for
                // GetDataOrNull gives null for an id GameBalance does not hold, which ends the
                // press.
                PerkDef perk = GameBalance.Me.GetDataOrNull<PerkDef>(data.PerkData.id);
                if (perk == null || !Perks.IsTalentPerk(perk) || Perks.IsZombiePerk(perk)
                    || !Perks.Owns(perk.id)) return; // not an owned talent: no entry

                // No known entry changed: no page.
                int count = Perks.KnownChangedCount(perk);
                // Zero known changed entries: the press only logs and opens nothing.
                if (count == 0)
                {
                    Diag.Log("Perk press: " + perk.id + " changes nothing the player knows; vanilla (no-op).");
                    return;
                }
                // Opens HubTabs directly rather than through EntryPoints.Open, so a failure here
                // is only logged and shows no info message.
                bool shown = HubTabs.Open("almanac", Lookup.ForPerk(perk.id));
                Diag.Log("Perk press: " + perk.id + " (" + count + " known entries) -> hub "
                         + (shown ? "opened at the Almanac" : "not opened") + ".");
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        /// Synced on every Redraw: the button's graphic takes pointer events while the
        /// press is on, and gets its own setting back otherwise.
        internal static void Redrawn(PerkWidget widget)
        {
            // Retries wiring with fromAwake false, so a button skipped at Awake is wired once its
            // events are sanitized.
            Wire(widget, false);
            try
            {
                ReadFields();
                if (!(buttonField?.GetValue(widget) is LazyButton button)) return;
                // The press is on only while the feature is on and the widget sits in the
                // character main page's perks widget.
                bool press = Safety.IsOn(Feature) && InCharacterMainPerks(widget);
                int id = button.GetInstanceID();
                // Unity's == makes a destroyed saved graphic count as null, so it is captured
                // again. When press is off and nothing is saved yet, nothing is touched.
                if (!pointerTargets.TryGetValue(id, out (Graphic graphic, bool original) saved)
                    || saved.graphic == null)
                {
                    if (!press) return;
                    // The button's target graphic is used first, else a Graphic on the button's
                    // own object.
                    Graphic graphic = button.targetGraphic != null
                        ? button.targetGraphic
                        : button.GetComponent<Graphic>();
                    // Taken before any blocker is added, so a button with no graphic records false
                    // and its blocker stops taking raycasts when the press turns off.
                    bool original = graphic != null && graphic.raycastTarget;
                    if (graphic == null)
                    {
                        // No graphic: a transparent image lets the button receive pointer events.
                        Image blocker = button.gameObject.AddComponent<Image>();
                        // Fully transparent, so the added Image only catches pointer events and
                        // draws nothing visible.
                        blocker.color = new Color(0f, 0f, 0f, 0f);
                        graphic = blocker;
                    }
                    saved = (graphic, original);
                    pointerTargets[id] = saved;
                }
                // With original false, a press turns raycasts on and a later Redraw without press
                // turns them off again. With original true they stay on either way.
                saved.graphic.raycastTarget = press || saved.original;
            }
            catch (Exception ex) { Safety.Fail(Feature, ex); }
        }

        /// A perk is pressable only inside the perks widget the character main page
        /// holds as its own.
        private static bool InCharacterMainPerks(PerkWidget widget)
        {
            // The true argument includes inactive parents, so a widget under a hidden page is
            // still matched.
            PerksWidget pool = widget.GetComponentInParent<PerksWidget>(true);
            if (pool == null) return false;
            CharMainPageWidget page = pool.GetComponentInParent<CharMainPageWidget>(true);
            if (page == null) return false;
            // A missing perksWidget field warns once and leaves every perk without a press.
            if (perksField == null)
            {
                Kit.WarnOnce("Almanac.perkPress.field", "CharMainPageWidget.perksWidget is missing (game update?): perks in the journal stay without a press.");
                return false;
            }
            // GetValue returns object, so this is a reference comparison: any other PerksWidget
            // under the same page does not match.
            return perksField.GetValue(page) == pool;
        }

        /// Read once: the flag is set before the reads, so a missing member is
        /// reported once, not once per perk.
        private static void ReadFields()
        {
            // The flag is set first, so failed lookups are not repeated on later calls.
            if (fieldsRead) return;
            fieldsRead = true;
            buttonField = AccessTools.Field(typeof(PerkWidget), "button");
            // Data is read through the generic base type LazyWidget<PerkWidgetData>.
            dataField = AccessTools.Field(typeof(LazyWidget<PerkWidgetData>), "data");
            perksField = AccessTools.Field(typeof(CharMainPageWidget), "perksWidget");
            sanitizedField = AccessTools.Field(typeof(LazyButton), "eventsSanitized");
            // Only button and data are warned about here. A missing perksWidget is reported by
            // InCharacterMainPerks, and eventsSanitized has no warning.
            if (buttonField == null || dataField == null)
                Kit.WarnOnce("Almanac.perkPress.fields", "PerkWidget's button or data field is missing (game update?): perks in the journal stay without a press.");
        }
    }

    /// Awake-time wiring: the widget's button exists from construction.
    [HarmonyPatch]
    internal static class PerkPressAwake
    {
        /// <summary>
        /// Wiring from Awake passes true, which skips the sanitized-events check.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(PerkWidget), "Awake")]
        private static void Postfix(PerkWidget __instance) => PerkPress.Wire(__instance, true);
    }

    /// Redraw-time wiring and pointer targets of the perk widgets.
    [HarmonyPatch]
    internal static class PerkPressRedraw
    {
        /// <summary>
        /// Runs after every Redraw to keep the wiring and the pointer target in step with the
        /// widget.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(PerkWidget), "Redraw")]
        private static void Postfix(PerkWidget __instance) => PerkPress.Redrawn(__instance);
    }
}
