// MelviRix, the strings of the mod hub window: buttons and statuses in eleven languages.

using System;
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace MelviRix
{
    /// <summary>
    /// Gives the hub window one shared lookup for its button, tab, tooltip and status texts. Every
    /// call goes through the single StringTable built from Keys and Table below.
    /// </summary>
    internal static class HubStrings
    {
        /// <summary>
        /// A plain lookup by key, with no arguments. Use it for texts without placeholders, such as
        /// "tab_settings" or "btn_install".
        /// </summary>
        internal static string Get(string key) => Texts.Get(key);
        /// <summary>
        /// For the texts that carry a {0} placeholder: hint, st_installed, st_manual, st_twice,
        /// dlg_title, dlg_text and hint_pad. The arguments are handed on unchanged to Texts.Format.
        /// For example, the English "Installed, version {0}" takes the mod's version as its one
        /// argument. st_twice takes the folder that holds the manual copy, and hint and hint_pad
        /// take a key or button label.
        /// </summary>
        internal static string Format(string key, params object[] args) => Texts.Format(key, args);

        /// <summary>
        /// The position of each key here selects the text at the same index in every language
        /// array, and all arrays hold exactly these 27 entries. For example, "btn_page" is index
        /// 16, which is "Workshop" in English. Add new keys at the end and append a text to each
        /// language in the same place. Inserting a key in the middle shifts every later text onto
        /// the wrong key.
        /// </summary>
        private static readonly string[] Keys =
        {
            "hint", "tab_settings", "tab_all", "st_loading", "st_nosteam", "st_failed",
            "st_noloader", "st_restart", "st_installed", "st_manual", "st_twice", "st_next",
            "st_removed", "st_notinstalled", "btn_install", "btn_uninstall", "btn_page",
            "dlg_title", "dlg_text", "btn_nexus", "btn_nexus_all", "hint_pad", "tip_mods",
            "tip_headings", "color_reset", "tip_pick", "tip_done"
        };

        /// <summary>
        /// Eleven language codes, written in lower case, with regional forms such as "pt-br" and
        /// "zh-cn". Every array must match Keys in length and order. Placeholders must stay inside
        /// each translation wherever the English text has {0}; only their position in the sentence
        /// may move. Several languages keep "Nexus" unchanged as a brand name, while "Workshop" is
        /// translated by some.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new[] { "{0} or Esc closes this window", "Settings", "All mods", "Loading the Keeper's Lantern mods from the Steam Workshop...", "Steam isn't running. All Keeper's Lantern mods are on Nexus Mods too.", "The Steam Workshop can't be reached right now.", "Mods you don't have yet: open their Nexus Mods page.", "Installing and uninstalling take effect at the next game start.", "Installed, version {0}", "Installed manually, version {0}", "Installed twice: remove the manual copy in {0}", "Installs at the next game start", "Removed at the next game start", "Not installed", "Install", "Uninstall", "Workshop", "Uninstall {0}?", "{0} will be removed at the next game start. Your saves stay as they are.", "Nexus", "Keeper's Lantern on Nexus Mods", "Hold {0} while you play to open the quick wheel", "Mods", "Headings", "Reset", "Pick color", "Done" },
            ["de"] = new[] { "{0} oder Esc schließt dieses Fenster", "Einstellungen", "Alle Mods", "Die Mods von Keeper's Lantern werden aus dem Steam Workshop geladen ...", "Steam läuft nicht. Alle Mods von Keeper's Lantern gibt es auch auf Nexus Mods.", "Der Steam Workshop ist gerade nicht erreichbar.", "Mods, die dir noch fehlen: öffne ihre Seite auf Nexus Mods.", "Installieren und Deinstallieren wirken beim nächsten Spielstart.", "Installiert, Version {0}", "Manuell installiert, Version {0}", "Doppelt installiert: die manuelle Kopie in {0} entfernen", "Wird beim nächsten Spielstart installiert", "Wird beim nächsten Spielstart entfernt", "Nicht installiert", "Installieren", "Deinstallieren", "Workshop", "{0} deinstallieren?", "{0} wird beim nächsten Spielstart entfernt. Deine Spielstände bleiben, wie sie sind.", "Nexus", "Keeper's Lantern auf Nexus Mods", "Halte {0} beim Spielen gedrückt, um das Schnellrad zu öffnen", "Mods", "Überschriften", "Zurücksetzen", "Farbe wählen", "Fertig" },
            ["fr"] = new[] { "{0} ou Échap ferme cette fenêtre", "Paramètres", "Tous les mods", "Chargement des mods de Keeper's Lantern depuis le Steam Workshop...", "Steam n'est pas lancé. Tous les mods de Keeper's Lantern sont aussi sur Nexus Mods.", "Le Steam Workshop est injoignable pour le moment.", "Mods qui vous manquent : ouvrez leur page Nexus Mods.", "L'installation et la désinstallation prennent effet au prochain lancement du jeu.", "Installé, version {0}", "Installé manuellement, version {0}", "Installé deux fois : supprimez la copie manuelle dans {0}", "S'installe au prochain lancement du jeu", "Retiré au prochain lancement du jeu", "Non installé", "Installer", "Désinstaller", "Workshop", "Désinstaller {0} ?", "{0} sera retiré au prochain lancement du jeu. Vos sauvegardes restent intactes.", "Nexus", "Keeper's Lantern sur Nexus Mods", "Maintenez {0} en jeu pour ouvrir la roue rapide", "Mods", "Rubriques", "Réinitialiser", "Choisir la couleur", "Terminé" },
            ["es"] = new[] { "{0} o Esc cierra esta ventana", "Ajustes", "Todos los mods", "Cargando los mods de Keeper's Lantern desde Steam Workshop...", "Steam no está abierto. Todos los mods de Keeper's Lantern también están en Nexus Mods.", "No se puede acceder a Steam Workshop en este momento.", "Mods que aún no tienes: abre su página de Nexus Mods.", "Instalar y desinstalar surten efecto en el próximo inicio del juego.", "Instalado, versión {0}", "Instalado manualmente, versión {0}", "Instalado dos veces: elimina la copia manual en {0}", "Se instala en el próximo inicio del juego", "Se elimina en el próximo inicio del juego", "No instalado", "Instalar", "Desinstalar", "Workshop", "¿Desinstalar {0}?", "{0} se eliminará en el próximo inicio del juego. Tus partidas guardadas no cambian.", "Nexus", "Keeper's Lantern en Nexus Mods", "Mantén {0} mientras juegas para abrir la rueda rápida", "Mods", "Secciones", "Restablecer", "Elegir color", "Listo" },
            ["pt-br"] = new[] { "{0} ou Esc fecha esta janela", "Configurações", "Todos os mods", "Carregando os mods de Keeper's Lantern da Oficina Steam...", "O Steam não está aberto. Todos os mods de Keeper's Lantern também estão no Nexus Mods.", "Não é possível acessar a Oficina Steam agora.", "Mods que você ainda não tem: abra a página deles no Nexus Mods.", "Instalar e desinstalar fazem efeito no próximo início do jogo.", "Instalado, versão {0}", "Instalado manualmente, versão {0}", "Instalado duas vezes: remova a cópia manual em {0}", "Instala no próximo início do jogo", "Removido no próximo início do jogo", "Não instalado", "Instalar", "Desinstalar", "Oficina", "Desinstalar {0}?", "{0} será removido no próximo início do jogo. Seus jogos salvos continuam como estão.", "Nexus", "Keeper's Lantern no Nexus Mods", "Segure {0} durante o jogo para abrir a roda rápida", "Mods", "Seções", "Redefinir", "Escolher cor", "Pronto" },
            ["pl"] = new[] { "{0} lub Esc zamyka to okno", "Ustawienia", "Wszystkie mody", "Wczytywanie modów Keeper's Lantern z Warsztatu Steam...", "Steam nie jest uruchomiony. Wszystkie mody Keeper's Lantern są też na Nexus Mods.", "Warsztat Steam jest teraz niedostępny.", "Brakujące mody: otwórz ich stronę na Nexus Mods.", "Instalacja i odinstalowanie działają od następnego uruchomienia gry.", "Zainstalowany, wersja {0}", "Zainstalowany ręcznie, wersja {0}", "Zainstalowany dwa razy: usuń ręczną kopię w {0}", "Zainstaluje się przy następnym uruchomieniu gry", "Zostanie usunięty przy następnym uruchomieniu gry", "Niezainstalowany", "Zainstaluj", "Odinstaluj", "Warsztat", "Odinstalować {0}?", "{0} zostanie usunięty przy następnym uruchomieniu gry. Twoje zapisy pozostaną bez zmian.", "Nexus", "Keeper's Lantern na Nexus Mods", "Przytrzymaj {0} podczas gry, aby otworzyć szybkie koło", "Mody", "Działy", "Resetuj", "Wybierz kolor", "Gotowe" },
            ["ru"] = new[] { "{0} или Esc закрывает это окно", "Настройки", "Все моды", "Загрузка модов Keeper's Lantern из Мастерской Steam...", "Steam не запущен. Все моды Keeper's Lantern есть и на Nexus Mods.", "Мастерская Steam сейчас недоступна.", "Недостающие моды: откройте их страницу на Nexus Mods.", "Установка и удаление вступают в силу при следующем запуске игры.", "Установлен, версия {0}", "Установлен вручную, версия {0}", "Установлен дважды: удалите ручную копию в {0}", "Установится при следующем запуске игры", "Будет удалён при следующем запуске игры", "Не установлен", "Установить", "Удалить", "Мастерская", "Удалить {0}?", "{0} будет удалён при следующем запуске игры. Ваши сохранения не изменятся.", "Nexus", "Keeper's Lantern на Nexus Mods", "Удерживайте {0} во время игры, чтобы открыть быстрое колесо", "Моды", "Разделы", "Сбросить", "Выбрать цвет", "Готово" },
            ["tr"] = new[] { "{0} veya Esc bu pencereyi kapatır", "Ayarlar", "Tüm modlar", "Keeper's Lantern modları Steam Atölyesi'nden yükleniyor...", "Steam çalışmıyor. Tüm Keeper's Lantern modları Nexus Mods'ta da var.", "Steam Atölyesi'ne şu anda ulaşılamıyor.", "Henüz sahip olmadığın modlar: Nexus Mods sayfalarını aç.", "Kurma ve kaldırma, oyunun bir sonraki açılışında geçerli olur.", "Kurulu, sürüm {0}", "Elle kurulmuş, sürüm {0}", "İki kez kurulu: {0} içindeki elle kurulmuş kopyayı kaldırın", "Oyunun bir sonraki açılışında kurulur", "Oyunun bir sonraki açılışında kaldırılır", "Kurulu değil", "Kur", "Kaldır", "Atölye", "{0} kaldırılsın mı?", "{0} oyunun bir sonraki açılışında kaldırılacak. Kayıtlarınız olduğu gibi kalır.", "Nexus", "Nexus Mods'ta Keeper's Lantern", "Hızlı çarkı açmak için oyun sırasında {0} tuşunu basılı tut", "Modlar", "Bölümler", "Sıfırla", "Renk seç", "Tamam" },
            ["ja"] = new[] { "{0}またはEscでこのウィンドウを閉じます", "設定", "すべてのMod", "Steamワークショップから Keeper's Lantern のModを読み込んでいます...", "Steamが起動していません。Keeper's LanternのModはすべてNexus Modsにもあります。", "現在Steamワークショップに接続できません。", "まだ持っていないModは、Nexus Modsのページを開いてください。", "インストールとアンインストールは次回のゲーム起動時に反映されます。", "インストール済み、バージョン {0}", "手動インストール、バージョン {0}", "二重にインストールされています：{0} の手動コピーを削除してください", "次回のゲーム起動時にインストールされます", "次回のゲーム起動時に削除されます", "未インストール", "インストール", "アンインストール", "ワークショップ", "{0} をアンインストールしますか？", "{0} は次回のゲーム起動時に削除されます。セーブデータはそのままです。", "Nexus", "Nexus ModsのKeeper's Lantern", "プレイ中に{0}を長押しするとクイックホイールが開きます", "MOD", "見出し", "リセット", "色を選ぶ", "完了" },
            ["ko"] = new[] { "{0} 또는 Esc로 이 창을 닫습니다", "설정", "모든 모드", "Steam 창작마당에서 Keeper's Lantern 모드를 불러오는 중...", "Steam이 실행 중이 아닙니다. Keeper's Lantern 모드는 모두 Nexus Mods에도 있습니다.", "지금은 Steam 창작마당에 연결할 수 없습니다.", "아직 없는 모드는 Nexus Mods 페이지를 여세요.", "설치와 제거는 다음 게임 시작 때 적용됩니다.", "설치됨, 버전 {0}", "수동 설치됨, 버전 {0}", "두 번 설치됨: {0}의 수동 사본을 제거하세요", "다음 게임 시작 때 설치됩니다", "다음 게임 시작 때 제거됩니다", "설치 안 됨", "설치", "제거", "창작마당", "{0}을(를) 제거할까요?", "{0}은(는) 다음 게임 시작 때 제거됩니다. 저장 파일은 그대로입니다.", "Nexus", "Nexus Mods의 Keeper's Lantern", "플레이 중 {0}을(를) 길게 누르면 빠른 휠이 열립니다", "모드", "항목", "초기화", "색 고르기", "완료" },
            ["zh-cn"] = new[] { "按 {0} 或 Esc 关闭此窗口", "设置", "全部模组", "正在从 Steam 创意工坊加载 Keeper's Lantern 模组……", "Steam 未运行。Keeper's Lantern 的所有模组也可在 Nexus Mods 获取。", "现在无法连接 Steam 创意工坊。", "还没有的模组：请打开它们的 Nexus Mods 页面。", "安装和卸载将在下次启动游戏时生效。", "已安装，版本 {0}", "手动安装，版本 {0}", "重复安装：请删除 {0} 中的手动副本", "将在下次启动游戏时安装", "将在下次启动游戏时移除", "未安装", "安装", "卸载", "创意工坊", "卸载 {0}？", "{0} 将在下次启动游戏时移除。你的存档保持不变。", "Nexus", "Nexus Mods 上的 Keeper's Lantern", "游戏中按住 {0} 打开快捷轮盘", "模组", "分类", "重置", "选择颜色", "完成" }
        };

        /// <summary>
        /// Built from Keys and Table, and declared after both because static initializers run top
        /// to bottom. Placed earlier, it would be constructed with null arrays before the two
        /// fields above were assigned.
        /// </summary>
        private static readonly StringTable Texts = new StringTable(Keys, Table);
    }
}
