/*
 * Holds the player-facing text for order slots, delivery progress, due dates and a weekly goods
 * bonus in eleven languages, and hands every lookup to one MelviRix.StringTable built from a key
 * list and a per-language table. Get and Format are the only entry points, and both forward to
 * that table unchanged. The key list and each language array are kept in step by position, so a
 * change to one must be matched in all the others.
 */
using System.Collections.Generic;

namespace Almanac.Data
{
    internal static class OrdersText
    {
        /// <summary>
        /// Forwards the key as given; what comes back for an unknown key or language is decided by
        /// Texts, not here.
        /// </summary>
        internal static string Get(string key) => Texts.Get(key);
        /// <summary>
        /// The params array goes to Texts.Format whole, so callers pass values in the order of the
        /// placeholders. For example, ord_delivered takes the delivered count then the total, and
        /// grat_total_cap takes the bonus then the weekly cap.
        /// </summary>
        internal static string Format(string key, params object[] args) => Texts.Format(key, args);

        /// <summary>
        /// Keys has 18 entries, and every language array below also has 18, aligned by position. A
        /// new key must be added at the same index in every array, or every later text in a shorter
        /// array would be off by one.
        /// </summary>
        private static readonly string[] Keys = { "ord_ready","ord_done","ord_done_week","ord_locked","ord_short","ord_urgent_short","ord_urgent","ord_enough","ord_delivered","ord_today","ord_tomorrow","ord_in_days","ord_due","ord_empty","ord_shared","ord_enough_delivered","grat_total","grat_total_cap" };
        /// <summary>
        /// Languages are keyed by lowercase codes, with a region suffix only for pt-br and zh-cn.
        /// Each array has one entry per key in Keys, in the same order. Strings with {0} or {1} are
        /// composite-format templates. The ja and ko ord_delivered texts put {1} before {0}, so
        /// callers can keep the same argument order, delivered count first, for every language.
        /// ord_today, ord_tomorrow and ord_in_days are short date phrases, while ord_due is the
        /// label before a date. ord_empty takes the day in {0}.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            ["en"] = new[] { "Ready: collect the reward at the order board", "Done", "Done this week", "Unlocks at tier {0}", "Short by {0}", "All at once: short by {0}", "All at once", "Enough on the pallets: settled at midnight", "{0} of {1} delivered", "today", "tomorrow", "in {0} days", "Execute before", "Empty: pick an order at the board on {0}", "The same pallet boxes count for another order too", "Enough delivered: settled at midnight", "All goods: +{0}", "All goods: +{0} · this week at most +{1}" },
            ["de"] = new[] { "Fertig: Hol die Belohnung an der Auftragstafel ab", "Erledigt", "Diese Woche erledigt", "Wird ab Rang {0} freigeschaltet", "{0} zu wenig", "Alles auf einmal: {0} zu wenig", "Alles auf einmal", "Genug auf den Paletten: wird um Mitternacht abgerechnet", "{0} von {1} geliefert", "heute", "morgen", "in {0} Tagen", "Ausführen vor", "Leer: Wähle am {0} einen Auftrag an der Tafel", "Dieselben Kisten auf den Paletten zählen auch für einen anderen Auftrag", "Genug geliefert: wird um Mitternacht abgerechnet", "Alle Waren: +{0}", "Alle Waren: +{0} · diese Woche höchstens +{1}" },
            ["fr"] = new[] { "Prête : récupérez la récompense au tableau des commandes", "Honorée", "Honorée cette semaine", "Débloquée au rang {0}", "Il manque {0}", "En une seule fois : il manque {0}", "En une seule fois", "Assez sur les palettes : honorée à minuit", "{0} sur {1} livrés", "aujourd'hui", "demain", "dans {0} jours", "À exécuter avant", "Vide : choisissez une commande au tableau le {0}", "Les mêmes caisses des palettes comptent aussi pour une autre commande", "Assez livré : honorée à minuit", "Tous les biens : +{0}", "Tous les biens : +{0} · cette semaine au plus +{1}" },
            ["es"] = new[] { "Listo: recoge la recompensa en el tablón de pedidos", "Completado", "Completado esta semana", "Se desbloquea en el rango {0}", "Faltan {0}", "Todo de una vez: faltan {0}", "Todo de una vez", "Suficiente en los palés: se resuelve a medianoche", "{0} de {1} entregados", "hoy", "mañana", "en {0} días", "Ejecutar antes del", "Ranura vacía: elige un pedido en el tablón el {0}", "Las mismas cajas del palé también cuentan para otro pedido", "Suficiente entregado: se resuelve a medianoche", "Todos los bienes: +{0}", "Todos los bienes: +{0} · esta semana como máximo +{1}" },
            ["pt-br"] = new[] { "Pronto: pegue a recompensa no quadro de pedidos", "Concluído", "Concluído nesta semana", "Desbloqueia no nível {0}", "Faltam {0}", "Tudo de uma vez: faltam {0}", "Tudo de uma vez", "O suficiente nos paletes: concluído à meia-noite", "{0} de {1} entregues", "hoje", "amanhã", "em {0} dias", "Executar antes de", "Vazio: escolha um pedido no quadro em {0}", "As mesmas caixas dos paletes também contam para outro pedido", "O suficiente entregue: concluído à meia-noite", "Todos os itens: +{0}", "Todos os itens: +{0} · nesta semana no máximo +{1}" },
            ["pl"] = new[] { "Gotowe: odbierz nagrodę przy tablicy zleceń", "Zrealizowane", "Zrealizowane w tym tygodniu", "Dostępne od poziomu {0}", "Brakuje {0}", "Wszystko naraz: brakuje {0}", "Wszystko naraz", "Dość na paletach: rozliczenie o północy", "Dostarczono {0} z {1}", "dziś", "jutro", "za {0} dni", "Ukończ przed", "Puste miejsce: wybierz zlecenie przy tablicy w {0}", "Te same skrzynki na paletach liczą się też do innego zlecenia", "Dostarczono dość: rozliczenie o północy", "Wszystkie towary: +{0}", "Wszystkie towary: +{0} · w tym tygodniu najwyżej +{1}" },
            ["ru"] = new[] { "Готово: заберите награду у доски заказов", "Выполнен", "Выполнен на этой неделе", "Откроется на уровне {0}", "Не хватает {0}", "Всё сразу: не хватает {0}", "Всё сразу", "На поддонах хватает: зачтётся в полночь", "Доставлено {0} из {1}", "сегодня", "завтра", "через {0} дн.", "Выполнить до", "Пусто: выберите заказ у доски в день {0}", "Те же ящики на поддонах засчитываются и для другого заказа", "Доставлено достаточно: зачтётся в полночь", "Все товары: +{0}", "Все товары: +{0} · на этой неделе не больше +{1}" },
            ["tr"] = new[] { "Hazır: ödülü sipariş panosundan al", "Tamamlandı", "Bu hafta tamamlandı", "{0}. kademede açılır", "{0} eksik", "Tek seferde: {0} eksik", "Tek seferde", "Paletlerde yeterince var: gece yarısı sonuçlanır", "{0}/{1} teslim edildi", "bugün", "yarın", "{0} gün sonra", "Son mühlet", "Boş: {0} günü panodan bir sipariş seç", "Aynı palet kutuları başka bir sipariş için de sayılır", "Yeterince teslim edildi: gece yarısı sonuçlanır", "Tüm mallar: +{0}", "Tüm mallar: +{0} · bu hafta en fazla +{1}" },
            ["ja"] = new[] { "完了：注文ボードで報酬を受け取れます", "完了", "今週は完了", "ステージ{0}で開放", "{0}個不足", "まとめて納品：{0}個不足", "まとめて納品", "パレットの数は十分です：深夜0時に処理されます", "{1}個中{0}個を納品済み", "今日", "明日", "{0}日後", "期限", "空き：{0}に注文ボードで注文を選んでください", "同じパレットの箱が別の注文にも数えられています", "納品数は十分です：深夜0時に処理されます", "すべての品：+{0}", "すべての品：+{0} · 今週は最大+{1}" },
            ["ko"] = new[] { "준비 완료: 주문 게시판에서 보상을 받으세요", "완료", "이번 주 완료", "티어 {0}에서 잠금 해제", "{0}개 부족", "일괄 납품: {0}개 부족", "일괄 납품", "팰릿에 충분함: 자정에 정산", "{1}개 중 {0}개 납품", "오늘", "내일", "{0}일 후", "실행 기한", "비어 있음: {0}에 게시판에서 주문을 고르세요", "같은 팰릿 상자가 다른 주문에도 집계됩니다", "충분히 납품됨: 자정에 정산", "모든 물품: +{0}", "모든 물품: +{0} · 이번 주 최대 +{1}" },
            ["zh-cn"] = new[] { "已就绪：请到订单板领取奖励", "已完成", "本周已完成", "达到{0}级后解锁", "还差{0}", "须一次交齐：还差{0}", "须一次交齐", "托盘上已足够：午夜结算", "已交付{0}/{1}", "今天", "明天", "{0}天后", "执行期限", "空：请在{0}到订单板选择订单", "托盘上的同一批箱子也会计入另一个订单", "已交付足够：午夜结算", "全部物品：+{0}", "全部物品：+{0} · 本周最多+{1}" },
        };

        /// <summary>
        /// Static field initializers run in textual order, so Texts is built only after Keys and
        /// Table have their values. If this line is moved above either of them, null would be
        /// passed in their place.
        /// </summary>
        private static readonly MelviRix.StringTable Texts = new MelviRix.StringTable(Keys, Table);
    }
}
