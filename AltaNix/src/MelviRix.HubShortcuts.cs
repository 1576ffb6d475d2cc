// MelviRix, the shortcut preferences of the mod hub: the menu key and the controller
// wheel, each of which can be turned off, kept in a config file of their own.

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace MelviRix
{
    /// <summary>
    /// Holds the two on/off switches for the hub's shortcuts, the menu key and the L3 controller
    /// wheel. Load binds them from their own config file, and View then exposes them as switches in
    /// the hub. Until Load has bound them, HubKeyOn and WheelOn read as on and View returns null.
    /// </summary>
    internal static class HubShortcuts
    {
        /// <summary>
        /// Passed as the first argument of the HubModView built in View, so the switches appear
        /// under this fixed key.
        /// </summary>
        internal const string Guid = "melvirix.hub";

        /// <summary>
        /// Non-null once the ConfigFile constructor has succeeded, and Load uses that as its
        /// run-once guard. If the constructor throws, this stays null and a later Load tries the
        /// file again.
        /// </summary>
        private static ConfigFile file;
        /// <summary>
        /// Shared by the two getters and by View. Both stay null before Load, and also when binding
        /// failed; View checks for that.
        /// </summary>
        private static ConfigEntry<bool> hubKey, wheel;

        /// <summary>
        /// The null fallback to true means the menu key works before Load and after a failed read.
        /// This matches the warning logged in Load.
        /// </summary>
        internal static bool HubKeyOn => hubKey?.Value ?? true;
        internal static bool WheelOn => wheel?.Value ?? true;

        /// <summary>
        /// Safe to call more than once. After the first successful file creation, later calls
        /// return at once without touching the file.
        /// </summary>
        internal static void Load()
        {
            if (file != null)
            {
                return;
            }

            try
            {
                // The second argument is BepInEx's saveOnInit, so the file under the BepInEx
                // config folder is written out on creation.
                file = new ConfigFile(Path.Combine(Paths.ConfigPath, "fenvera.Hub.cfg"), true);
                // Bind returns the value already stored under Shortcuts/HubKey, or the default
                // true when the file has none. The description text is what the config file shows
                // next to the setting.
                hubKey = file.Bind("Shortcuts", "HubKey", true, "The menu key (J by default, rebindable in the game's Controls as \"Keeper's Lantern\") opens and closes the Keeper's Lantern menu. Off = the key does nothing; the pause menu's entry still opens the menu.");
                wheel = file.Bind("Shortcuts", "ControllerWheel", true, "L3 on a controller: held, the wheel with the windows of the installed mods; tapped, its quick entry (Build Tools' build desk). Off = L3 does nothing.");
            }
            catch (Exception ex)
            {
                // A read failure is reported rather than thrown, so the caller keeps running with
                // both shortcuts on through the null fallbacks above.
                Kit.WarnOnce("MelviRix.hub.shortcuts", "fenvera.Hub.cfg could not be read: the menu key and the controller wheel stay on. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null unless both entries are bound, and callers must allow for that. Otherwise
        /// it returns a view with two switches whose getters and setters act directly on the config
        /// entries.
        /// </summary>
        internal static HubModView View()
        {
            if (hubKey == null || wheel == null)
            {
                return null;
            }

            // The lambdas below capture these locals, so they keep using the entries checked as
            // non-null here.
            var key = hubKey;
            var l3 = wheel;
            // The title is the same fixed text in every language, and only the description goes
            // through Texts. In the key switch label, {0} is filled with HubHost.Key's label, or
            // "J" when there is no key, so the English label reads "Menu key (J; ...)".
            return new HubModView(Guid, "Keeper's Lantern", "27", () => "Keeper's Lantern", () => Texts.Get("desc"))
            {
                NoMaster = true,
                Switches =
                {
                    new HubSwitchView("Shortcuts/HubKey", () => string.Format(Texts.Get("sw_key"), HubHost.Key?.Label ?? "J"), () => key.Value, v => key.Value = v),
                    new HubSwitchView("Shortcuts/ControllerWheel", () => Texts.Get("sw_wheel"), () => l3.Value, v => l3.Value = v)
                }
            };
        }

        // The translated hint that Esc closes the window.
        internal static string EscOnly() => Texts.Get("hint_esc");

        /// <summary>
        /// Each key's position indexes every language array in Table, so "sw_key" is always entry
        /// 1. A new key must be added at the same position in all eleven arrays.
        /// </summary>
        private static readonly string[] Keys = { "desc", "sw_key", "sw_wheel", "hint_esc" };

        /// <summary>
        /// Each language code maps to four texts in the order of Keys. Only the sw_key texts carry
        /// a {0} placeholder, which View fills with the key label.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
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
            ["zh-cn"] = new[] { "所有 Keeper's Lantern 模组的菜单键和手柄轮盘。", "菜单键（{0}；暂停菜单始终可以打开此菜单）", "L3 手柄轮盘（关闭后 L3 不起作用）", "按 Esc 关闭此窗口" }
        };

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below Keys and Table.
        /// If it were moved above them, it would receive nulls.
        /// </summary>
        private static readonly StringTable Texts = new StringTable(Keys, Table);
    }
}
