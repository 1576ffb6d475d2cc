/*
 * Keeps the two shortcut switches shared by Keeper's Lantern mods, read once from fenvera.Hub.cfg
 * in the BepInEx config folder, and offers them as one hub page. Load has to run before View
 * returns a page. Until then, or when reading throws, HubKeyOn and WheelOn report true. The page's
 * switches read and write the bound config entries directly. All its texts come from a
 * per-language string table.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MelviRix
{
    // MOD CONFIG, SHORTCUTS. The two shortcuts of all Keeper's Lantern mods: the key that opens their menu, and the controller
    // wheel. They live once, in fenvera.Hub.cfg.
    //
    // The menu key itself is bound in the game's Controls as "Keeper's Lantern"; only its switch is here.
    internal static class HubShortcuts
    {
        /// <summary>
        /// Identifier handed to HubModView as this page's key.
        /// </summary>
        internal const string Guid = "melvirix.hub";
        /// <summary>
        /// A non-null file marks Load as done. It is set before the two Bind calls, so if a Bind
        /// throws, later calls still return early, and any entry left null keeps its switch reading
        /// on.
        /// </summary>
        private static ConfigFile file;
        private static ConfigEntry<bool> hubKey, wheel;

        // Off = the key does nothing. While the file is not read, both stay on.
        internal static bool HubKeyOn { get { return hubKey == null || hubKey.Value; } }
        /// <summary>
        /// A null entry means Load has not bound it yet, so the switch counts as on.
        /// </summary>
        internal static bool WheelOn { get { return wheel == null || wheel.Value; } }

        // Reads fenvera.Hub.cfg once; a second call does nothing. One [Shortcuts] section with the two switches.
        internal static void Load()
        {
            // Makes Load idempotent: only the first call reaches the constructor.
            if (file != null) return;
            try
            {
                // The true argument makes BepInEx save the file as soon as it is created.
                file = new ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "fenvera.Hub.cfg"), true);
                // Bind writes the entry with default true and this description when the file lacks
                // it, and otherwise returns the stored value.
                hubKey = file.Bind("Shortcuts", "HubKey", true, "The menu key (J by default, rebindable in the game's Controls as \"Keeper's Lantern\") opens and closes the Keeper's Lantern menu. Off = the key does nothing; the pause menu's entry still opens the menu.");
                wheel = file.Bind("Shortcuts", "ControllerWheel", true, "L3 on a controller: held, the wheel with the windows of the installed mods; tapped, its quick entry (Build Tools' build desk). Off = L3 does nothing.");
            }
            catch (Exception e) { Kit.WarnOnce("MelviRix.hub.shortcuts", "fenvera.Hub.cfg could not be read: the menu key and the controller wheel stay on. " + e.Message); }
        }

        // The hub page of the shortcuts, null until Load has read the file. NoMaster: the page has no master switch.
        internal static HubModView View()
        {
            // This is null when Load has not run or failed before binding both entries.
            if (hubKey == null || wheel == null) return null;
            // These locals are captured by the switch lambdas, so the page keeps the entries that
            // existed when View was called.
            ConfigEntry<bool> key = hubKey, l3 = wheel;
            // Title, description and switch captions are lambdas, so they are evaluated each time
            // they are read. When HubHost.Key or its Label is null, the key caption falls back to
            // "J".
            return new HubModView(Guid, "Keeper's Lantern", 20.ToString(), () => "Keeper's Lantern", () => Texts.Get("desc"))
            {
                NoMaster = true,
                Switches =
                {
                    new HubSwitchView("Shortcuts/HubKey", () => string.Format(Texts.Get("sw_key"), HubHost.Key?.Label ?? "J"), () => key.Value, v => key.Value = v),
                    new HubSwitchView("Shortcuts/ControllerWheel", () => Texts.Get("sw_wheel"), () => l3.Value, v => l3.Value = v),
                },
            };
        }

        // Footer hint: Esc closes the window.
        internal static string EscOnly() { return Texts.Get("hint_esc"); }

        /// <summary>
        /// The position of each key is the index into every language array. For example, "sw_wheel"
        /// is index 2, so each array needs these four strings in this order.
        /// </summary>
        private static readonly string[] Keys = { "desc", "sw_key", "sw_wheel", "hint_esc" };
        /// <summary>
        /// Each language code maps to four strings. The "sw_key" string keeps a {0} that View fills
        /// with the key label through string.Format.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> Table = new System.Collections.Generic.Dictionary<string, string[]>
        {
            ["en"] = new[] { "The menu key and the controller wheel of all Keeper's Lantern mods.", "Menu key ({0}; the pause menu always opens this menu)", "Controller wheel on L3 (off: L3 does nothing)", "Esc closes this window" },
            ["de"] = new[] { "Die Menütaste und das Controller-Rad aller Keeper's-Lantern-Mods.", "Menütaste ({0}; das Pausenmenü öffnet dieses Menü immer)", "Controller-Rad auf L3 (aus: L3 tut nichts)", "Esc schließt dieses Fenster" },
            ["fr"] = new[] { "La touche du menu et la roue de la manette de tous les mods Keeper's Lantern.", "Touche du menu ({0} ; le menu pause ouvre toujours ce menu)", "Roue de la manette sur L3 (désactivée : L3 ne fait rien)", "Échap ferme cette fenêtre" },
            ["es"] = new[] { "La tecla del menú y la rueda del mando de todos los mods de Keeper's Lantern.", "Tecla del menú ({0}; el menú de pausa siempre abre este menú)", "Rueda del mando en L3 (desactivada: L3 no hace nada)", "Esc cierra esta ventana" },
            ["pt-br"] = new[] { "A tecla do menu e a roda do controle de todos os mods de Keeper's Lantern.", "Tecla do menu ({0}; o menu de pausa sempre abre este menu)", "Roda do controle no L3 (desligada: L3 não faz nada)", "Esc fecha esta janela" },
            ["pl"] = new[] { "Klawisz menu i koło kontrolera wszystkich modów Keeper's Lantern.", "Klawisz menu ({0}; menu pauzy zawsze otwiera to menu)", "Koło kontrolera na L3 (wyłączone: L3 nic nie robi)", "Esc zamyka to okno" },
            ["ru"] = new[] { "Клавиша меню и колесо геймпада всех модов Keeper's Lantern.", "Клавиша меню ({0}; меню паузы всегда открывает это меню)", "Колесо геймпада на L3 (выкл.: L3 ничего не делает)", "Esc закрывает это окно" },
            ["tr"] = new[] { "Tüm Keeper's Lantern modlarının menü tuşu ve kumanda çarkı.", "Menü tuşu ({0}; duraklatma menüsü bu menüyü her zaman açar)", "L3'te kumanda çarkı (kapalı: L3 hiçbir şey yapmaz)", "Esc bu pencereyi kapatır" },
            ["ja"] = new[] { "すべての Keeper's Lantern MOD のメニューキーとコントローラーホイール。", "メニューキー（{0}、ポーズメニューからはいつでも開けます）", "L3 のコントローラーホイール（オフ：L3 は何もしません）", "Esc でこのウィンドウを閉じる" },
            ["ko"] = new[] { "모든 Keeper's Lantern 모드의 메뉴 키와 컨트롤러 휠.", "메뉴 키 ({0}, 일시 정지 메뉴에서는 항상 열 수 있음)", "L3 컨트롤러 휠 (끄면 L3는 아무것도 하지 않음)", "Esc로 이 창 닫기" },
            ["zh-cn"] = new[] { "所有 Keeper's Lantern 模组的菜单键和手柄轮盘。", "菜单键（{0}；暂停菜单始终可以打开此菜单）", "L3 手柄轮盘（关闭后 L3 不起作用）", "按 Esc 关闭此窗口" },
        };
        /// <summary>
        /// This is declared after Keys and Table because static initializers run in textual order.
        /// Placed above them, it would receive two nulls.
        /// </summary>
        private static readonly StringTable Texts = new StringTable(Keys, Table);
    }
}
