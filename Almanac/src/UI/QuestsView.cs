using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelviRix;
using Almanac.Data;

namespace Almanac.UI {
  // ------------------------------------------------------------------
  // Quests section, browsed the Wiki way.
  //
  // The list lives inside a Grouped list (GroupList): one row per
  // person with that person's quests under it, as on the Craftables
  // page.  Clicking a row OPENS it: the list hides, the page area shows
  // that person's card (portrait, title, open/total, repute, the
  // quests) or that quest's card (portrait, title, person, status,
  // task, hints, requirements with have-on-you marks, steps, reward,
  // chain).  The quest card is itself a little Wiki: clicking the
  // person's portrait opens THEIR card, clicking a chain row or an
  // item row opens THAT card, the Back button of either card goes to
  // where it was opened from.  History is kept.
  //
  // The Back button and the Find action share the card's own button
  // row.  The overview button rides the list's counters row.
  //
  // Buttons reuse the stock LazyButton prefab, so they look and react
  // like the game's standard buttons.
  // ------------------------------------------------------------------
  // QuestsView is one of the Hub's SECTIONS, dispatched by name
  // (Title / Show / Hide / Teardown) from AlmanacPage.  The section
  // holds the quest list and per-person / per-quest cards, the find
  // actions, the gamepad focus memory, and the search hooks.
  internal sealed class QuestsView : Almanac.UI.ISection, Almanac.UI.ISearchable {
    // The Hub route for this section.
    internal const string Id = "quests";
    const string QuestKey = "quest:";   // "quest:<id>", an open card
    const string PersonKey = "person:"; // "person:<npc id>", an open card
    static string filter = "open";
    const float Gap = 4f;
    const float HeadIcon = 42f;
    const float ButtonHeight = 26f;
    const float LineIcon = 24f;
    const float IconRow = 20f;
    const float LinkedSize = 26f; // a linked item's chip is the game's 26px
    const int MaxHistory = 20;

    // The Find action makers for a target, set from outside the view.
    internal static Func<SGuid, string, QuestTargetAction> TargetButton = null;
    internal static Func<SGuid, string, QuestTargetAction> HintTarget = null;

    // What the page is showing now; null is the list.  Static so it
    // survives the hide a card's jump triggers: the router's
    // saved-page history restores the WHOLE view through Teardown-Re-Init, so
    // the instance is brand new by the time Show runs and an instance
    // field would have forgotten which card was open.
    static string shown;
    static readonly List<string> history = new List<string>();
    static float listScroll;
    static string lastPicked;

    PageContext ctx;
    float width, height;
    RectTransform listView;
    Counters counters;
    RectTransform listArea;
    GroupList list;
    TMP_Text noneLabel;
    RectTransform cardView;
    CardWriter card;
    GameButton findButton;
    GameButton backButton;
    GameButton overviewButton;
    QuestTargetAction findAction;
    GamepadNavigationItem rowTipFocus;
    string rowFindLabel;
    GamepadNavigationItem hintTipFocus;
    string hintTipLabel;
    QuestNode shownNode;
    PersonInfo shownPerson;
    bool cardRowFits = true;
    QuestSnapshot snap = new QuestSnapshot();
    static bool mouseBackFailed;
    float? pendingScroll;
    const int MaxHintButtons = 4;
    // The card's own Find uid, so the hints' Find skip it.
    SGuid mainFindUid;
    // Hint Finds on the card, the row's and the button's focus stop
    // paired with its action.
    readonly List<(GamepadNavigationItem row, GamepadNavigationItem find, QuestTargetAction action)> hintFinds
        = new List<(GamepadNavigationItem row, GamepadNavigationItem find, QuestTargetAction action)>();

    // The section's strip title doubles as the Wiki back button's
    // caption below a card, so the
    // localized title comes from one place: the game's own quest-tree
    // page string, falling back to ours.
    internal static string SectionTitle() =>
      Data.Names.L("QuestTreePage") ?? QuestText.Get("sec_quests");
    // ISection: Title/Show/Hide/Teardown are the names the Hub dispatches
    // by name; Title mirrors the static SectionTitle() used elsewhere.
    public string Title() { return SectionTitle(); }

    // Builds the list view and the card view; the card view starts hidden.
    public void Build(PageContext context, RectTransform area) {
      ctx = context;
      width = area.sizeDelta.x;
      height = area.sizeDelta.y;
      listView = Widgets.Rect(area, "AlmanacQuestsList");
      HubWindowBuilder.Place(listView, 0, 0, width, height);
      counters = new Counters(ctx, listView, "Quests");
      // At the list's top-right, level with the filter counters;
      // only the list uses it.
      overviewButton = ctx.W.Button(listView, "QuestOverview", OverviewLabel(), ToggleOverview);
      noneLabel = Widgets.Label(listView, "QuestsNone", "small_font-regular_text_3",
        TextAlignmentOptions.Top);
      noneLabel.textWrappingMode = TextWrappingModes.Normal;
      noneLabel.overflowMode = TextOverflowModes.Overflow;
      noneLabel.gameObject.SetActive(false);
      listArea = Widgets.Rect(listView, "AlmanacQuestsListArea");
      HubWindowBuilder.Place(listArea, 0, 0, width, height);
      // A list click opens without keeping history, which starts a new trail.
      list = new GroupList(ctx, listArea, Id, e => Open(e.Key, false));
      cardView = Widgets.Rect(area, "AlmanacQuestCard");
      HubWindowBuilder.Place(cardView, 0, 0, width, height);
      card = new CardWriter(ctx, cardView, Id);
      cardView.gameObject.SetActive(false);
    }

    // Opening the section modifies nothing player-side.
    public void Show() {
      // Each Show reads a fresh snapshot.
      snap = Quests.Current;
      Render();
    }

    // ---- the list ---------------------------------------------------

    void Render(bool keepCardScroll = false) {
      // A no-op before Build and after Teardown, because ctx is null then.
      if (ctx == null) return;
      rowTipFocus = null;
      try {
        // A card key is "quest:<id>" or "person:<npc id>", checked against the current snapshot. A
        // person card opens only for a Named person, so an unnamed giver never gets one even if a
        // key for it reaches here.
        var node = shown != null && shown.StartsWith(QuestKey, StringComparison.Ordinal)
            && snap.ById.TryGetValue(shown.Substring(QuestKey.Length), out var n) ? n : null;
        var person = shown != null && shown.StartsWith(PersonKey, StringComparison.Ordinal)
            && snap.ByNpc.TryGetValue(shown.Substring(PersonKey.Length), out var pp) && pp.Named
            ? pp : null;
        // The open card's quest or person is gone from the snapshot, or the person is not Named.
        // Drop back to the list and forget the history, which could point at cards that no longer
        // exist either.
        if (shown != null && node == null && person == null) {
          shown = null; history.Clear();
        }
        if (node != null) ShowQuestCard(node, keepCardScroll);
        else if (person != null) ShowPersonCard(person, keepCardScroll);
        else ShowList();
      }
      catch (Exception e) { Kit.Log.LogError("Drawing the Quests section failed: " + e); }
      // This runs even when drawing threw, so navigation is rebuilt from whatever did get drawn.
      ctx.Reinit();
    }

    // Wiki's numbers are shown as the game writes them: a plain decimal.
    static string N(int n) => n.ToString(System.Globalization.CultureInfo.CurrentCulture);
    // The overview button's label follows the current setting.
    static string OverviewLabel() => HintText.Get(Plugin.QuestOverlay.Value ? "ov_hide" : "ov_show");
    // Flip the live overview without touching the page.
    void ToggleOverview() {
      Plugin.QuestOverlay.Value = !Plugin.QuestOverlay.Value;
      Diag.Log("Quest overview " + (Plugin.QuestOverlay.Value ? "on" : "off") + " (Quests section).");
      Hud.QuestOverlay.Redraw();
      Render();
      ctx?.Reinit();
    }
    // The focusable item a wrapped LazyButton is made of, for the HoverTip hook-up.
    static GamepadNavigationItem NavOf(GameButton b) =>
      b?.Lazy != null ? b.Lazy.GetComponent<GamepadNavigationItem>() : null;

    /// <summary>
    /// Any state other than Waiting or Active reads as done.
    /// </summary>
    static string StatusText(QuestState s) => QuestText.Get(
      s == QuestState.Waiting ? "st_waiting" : s == QuestState.Active ? "st_active" : "st_done");
    static string StatusStyle(QuestState s) => s == QuestState.Waiting ? "small_font-regular_text_3"
      : s == QuestState.Active ? "small_font-regular_text_1" : "tiny_font-regular_text_6";

    // A row's icon: the quest's own icon, or for a quest of no named
    // person the giver's portrait where there is one.
    static Sprite RowIcon(QuestNode node) => node.Person.Named
        ? node.Icon
        : (Quests.Portrait(node.Main.Def.wgoNpcId) ?? node.Icon);

    /// <summary>
    /// A null filter passes everything; any value other than "open" acts as the done filter.
    /// </summary>
    bool Passes(QuestNode node) =>
      filter == null || (filter == "open" ? node.Open : !node.Open);

    void ShowList() {
      if (listView == null || cardView == null || list == null || listArea == null || noneLabel == null) return;
      ClearCard();
      cardView.gameObject.SetActive(false);
      listView.gameObject.SetActive(true);
      var top = 0f;
      // With the quests locked, only the locked message shows, at the very top.
      if (snap.Locked) {
        counters?.SetShown(false);
        list.SetShown(false);
        ShowNone(QuestText.Get("locked"), 0);
        return;
      }
      if (counters != null) {
        var filters = new List<(string key, string text, Func<string> tip)> {
          ("open", QuestText.Format("c_open", snap.Open), null),
          ("done", QuestText.Format("c_done", snap.Done), null)
        };
        counters.Set(QuestText.Format("c_all", snap.Nodes.Count), filters,
            filter, key => { filter = key; listScroll = 0; Render(); }, null);
        // With no quests at all, the counters and the overview button are hidden.
        counters.SetShown(snap.Nodes.Count > 0);
        // The overview toggle sits on the counters' row at the list's
        // right.  It sizes to its own label and the counters take what
        // is left, so the filters never slide down under it.
        var buttonW = 0f; var buttonH = 0f;
        if (overviewButton != null) {
          overviewButton.SetText(OverviewLabel());
          // The overview button is at least 90 wide and at most width / 2.5, for example 240 on a
          // 600px page.
          buttonW = overviewButton.NeededWidth(90, Mathf.Floor(width / 2.5f), 16f);
          buttonH = overviewButton.NeededHeight(IconRow);
          overviewButton.Go.SetActive(snap.Nodes.Count > 0);
        }
        // The counters get the width left of the button and one Gap.
        var countersH = counters.Layout(0f, 0f, width - (buttonW > 0 ? buttonW + Gap : 0f));
        if (overviewButton != null && buttonW > 0f)
          HubWindowBuilder.Place(overviewButton.Rect, width - buttonW, 0f, buttonW, Mathf.Max(buttonH, countersH));
        top = countersH > 0 ? countersH + Gap : 0f;
      }
      var groups = new List<GroupList.Entry>();
      StalledEntries(groups);
      foreach (var p in snap.People) {
        var rows = p.Nodes.FindAll(Passes);
        // A person with no quests under the current filter gets no header.
        if (rows.Count == 0) continue;
        var person = p;
        groups.Add(new GroupList.Entry {
          Header = true,
          Key = p.Named ? PersonKey + p.NpcId : "",
          Icon = p.Portrait,
          Text = p.Name,
          TextStyle = "small_font_bold-sub_header_1",
          Right = QuestText.Format("counts", N(p.Open), N(p.Done)),
          RightStyle = "small_font-regular_text_3",
          Tip = p.Named ? () => QuestText.Format("tip_person", person.Name) : null
        });
        foreach (var n in rows) {
          var node = n;
          groups.Add(new GroupList.Entry {
            Key = QuestKey + n.Id,
            Icon = RowIcon(n),
            Text = n.Title,
            TextStyle = "small_font-regular_text_1",
            Right = StatusText(n.State),
            RightStyle = StatusStyle(n.State),
            Tip = () => SearchText.Short(SearchText.Plain(node.Main.Task), 200)
          });
        }
      }
      if (groups.Count == 0) {
        list.SetShown(false);
        // "none" means there are no quests at all; "none_filter" means only the current filter
        // left nothing.
        ShowNone(QuestText.Get(snap.Nodes.Count == 0 ? "none" : "none_filter"), top);
        return;
      }
      noneLabel.gameObject.SetActive(false);
      list.SetShown(true);
      HubWindowBuilder.Place(listArea, 0, 0, width, height);
      list.Layout(top);
      // Down from the filter counters onto the first row; up from the
      // first row back to them.
      var counterNav = CountersNav();
      list.Above = counterNav;
      list.Selected = lastPicked;
      list.SetEntries(groups);
      list.ScrollPos = listScroll;
    }

    // The shared blank-state drawing: the one row's text, wrapped so a
    // long locked/none line reads rather than clipping on one
    // line.  Two rows covers the wrap at this width; the height is
    // whole pixels so the row's neighbours do not come up half-cut.
    void ShowNone(string text, float top) {
      if (noneLabel == null) return;
      noneLabel.gameObject.SetActive(true);
      noneLabel.text = text;
      // Two lines is the fallback. The measured height wins when measuring works, never less than
      // one line.
      var height = Lay.LineOf(noneLabel) * 2;
      try {
        height = Mathf.Max(Lay.LineOf(noneLabel),
            Mathf.Ceil(noneLabel.GetPreferredValues(text, width, 0).y));
      } catch { }
      HubWindowBuilder.Place(noneLabel.rectTransform, 0,
          Lay.WrapTop(noneLabel, top + 8, Lay.Pitch(noneLabel)), width, height + 4);
    }

    // The counters' focus stop, for the walk's upward step; null when
    // the counters are not shown.
    GamepadNavigationItem CountersNav() {
      // The counters' stop is found by object name, so it depends on Counters naming it this way
      // for the "Quests" key.
      var seg = listView == null ? null : listView.Find("Almanac_QuestsCounts");
      if (seg == null || !seg.gameObject.activeInHierarchy) return null;
      return seg.GetComponent<GamepadNavigationItem>()
          ?? seg.GetComponentInChildren<GamepadNavigationItem>();
    }

    // ---- cards ------------------------------------------------------

    // Open a card: from the list it remembers which row says so;
    // from another card the old one joins the history.
    void Open(string target, bool keepHistory) {
      // Stalled and unnamed-person headers carry an empty Key, so clicking them opens nothing.
      if (target.Length == 0) return;
      // Opening from the list starts a fresh trail: keep the list's scroll and the row that was
      // picked, and clear the history. From a card, Back should return to the card it was opened
      // from. Reopening the card already shown adds nothing.
      if (shown == null) { listScroll = list?.ScrollPos ?? 0; history.Clear(); lastPicked = target; }
      else if (keepHistory && shown != target) {
        history.Add(shown);
        // The history keeps the latest 20 cards. A 21st push drops the oldest, so Back from deep
        // in a chain ends on the list sooner.
        if (history.Count > MaxHistory) history.RemoveAt(0);
      } else if (!keepHistory) history.Clear();
      shown = target;
      Render();
      Diag.Log("Almanac " + Id + ": card " +
        (target.StartsWith(QuestKey, StringComparison.Ordinal) ? "quest" : "person") + ".");
      // Keyboard & mouse: nothing gains focus.
      // Gamepad: land the pad on the card's first stop so it does not
      // sit in the strip above.
      if (LazyInput.IsGamepadActive) {
        var first = card?.FirstStop();
        if (first != null) ctx?.Nav.SetFocusedItem(first);
      }
    }

    // Wiki's Back: the previous card if there is one, else the list.
    void StepBack() {
      if (history.Count > 0) {
        shown = history[history.Count - 1];
        history.RemoveAt(history.Count - 1);
        Render();
        if (LazyInput.IsGamepadActive) {
          var first = card?.FirstStop();
          if (first != null) ctx?.Nav.SetFocusedItem(first);
        }
      } else {
        shown = null;
        Render();
        if (LazyInput.IsGamepadActive && list != null) {
          // The row that opened this card, if it is still there;
          // else the first.
          var stop = (lastPicked != null ? list.ItemFor(lastPicked) : null)
              ?? list.FirstItem();
          if (stop != null) ctx?.Nav.SetFocusedItem(stop);
        }
      }
    }

    // The title of the card Back returns to: the previous card's
    // name, or the list's (strip title).
    string BackTitle() {
      // If the previous card's target is gone from the snapshot, the list's title is shown.
      if (history.Count > 0) {
        var target = history[history.Count - 1];
        if (target.StartsWith(QuestKey, StringComparison.Ordinal)
            && snap.ById.TryGetValue(target.Substring(QuestKey.Length), out var n))
          return SearchText.Plain(n.Title);
        if (target.StartsWith(PersonKey, StringComparison.Ordinal)
            && snap.ByNpc.TryGetValue(target.Substring(PersonKey.Length), out var p))
          return p.Name;
      }
      return Title();             // the list
    }

    // Reset the card host before drawing another.
    void ClearCard() {
      card?.Clear();
      findButton = null;
      backButton = null;
      findAction = null;
      shownNode = null;
      shownPerson = null;
      hintFinds.Clear();
      mainFindUid = null;
      hintTipFocus = null; hintTipLabel = null;
    }

    // Common card opening: clear, show the card view, remember where
    // to land the scroll.
    void BeginCard(bool keepScroll) {
      // The old scroll is read before ClearCard runs, so a redraw after a Find lands where it was.
      // Opening a new card passes false and starts at the top.
      pendingScroll = keepScroll ? card?.ScrollPos : null;
      ClearCard();
      if (listView != null) listView.gameObject.SetActive(false);
      cardView?.gameObject.SetActive(true);
    }

    // The card's head: the person's face, the big title, the small
    // grey line under it.  The head is a row of its own: the face on
    // the left, the title lines to its right, so a second title line
    // coming and going moves neither the face nor the grey line
    // under it.  With a press action the whole head is a target.
    void Header(Sprite icon, string title, string sub, Action onPress, Func<string> tip) {
      if (card == null) return;
      var headY = card.Y;
      Image headRow = null;
      // The click row is made before the face and title, so as an earlier sibling it lies behind
      // them and they let clicks through to it.
      if (onPress != null) headRow = card.ClickRow("QuestHead", headY, HeadIcon, onPress, tip);
      var face = card.Keep(Widgets.Icon(card.Content, "QuestFace", icon ?? Data.Names.StandIn(), HeadIcon));
      Widgets.Outline(face, Widgets.GameOutline);
      HubWindowBuilder.Place(face.rectTransform, 2, headY, HeadIcon, HeadIcon);
      Widgets.Face(face);
      var titleX = 2 + HeadIcon + 6;
      var titleW = width - titleX - 2;
      var t = card.Keep(Widgets.Label(card.Content, "QuestTitle", "small_font_bold-sub_header_2", TextAlignmentOptions.TopLeft));
      t.text = title;
      // The line part of the row's target; the whole row rides the
      // writer's click row.
      Widgets.ClickThrough(t);
      t.textWrappingMode = TextWrappingModes.Normal;
      t.overflowMode = TextOverflowModes.Ellipsis;
      var tLine = Mathf.Max(18, Lay.Pitch(t));
      // The card's title can take two lines.
      var twoLine = CardWriter.Measure(t, titleW) > Lay.LineOf(t) + 2f;
      var titleBox = twoLine ? tLine * 2f : tLine;
      var s = card.Keep(Widgets.Label(card.Content, "QuestSub", "small_font-regular_text_3",
        TextAlignmentOptions.MidlineLeft));
      s.text = sub;
      Widgets.ClickThrough(s);
      s.overflowMode = TextOverflowModes.Ellipsis;
      var subLine = Lay.Pitch(s);
      // The title and grey line are centred against the 42px face. The Max keeps them from
      // starting above the face when the text is taller than the face.
      var textTop = Mathf.Max(headY, Lay.Mid(headY, HeadIcon, titleBox + subLine));
      if (twoLine) HubWindowBuilder.Place(t.rectTransform, titleX, Lay.WrapTop(t, textTop, tLine),
        titleW, tLine * 2f - (tLine - Lay.LineOf(t)));
      else Lay.LineBox(t, titleX, textTop, titleW, tLine);
      Lay.LineBox(s, titleX, textTop + titleBox, titleW, subLine);
      // The head ends below whichever is lower, the face or the text.
      card.Y = Mathf.Max(textTop + titleBox + subLine, headY + HeadIcon) + Gap;
      if (headRow != null)
        HubWindowBuilder.Place(headRow.rectTransform, 2, headY, width - 4, card.Y - Gap - headY);
    }

    // The card's button row: Find at the left, Back at the right's
    // far end.  The two sit as far apart as the card allows; they
    // shrink if a long Find label grows too wide.
    void Buttons(QuestNode node) {
      if (ctx == null || card == null) return;
      findAction = null;
      if (node != null && TargetButton != null) {
        var target = Quests.FindTarget(node);
        // This is set before the hook is tried. The hints skip this target even when making the
        // card's own Find fails.
        mainFindUid = target?.Uid;            // the hints on the same page skip this one
        if (target != null) { try { findAction = TargetButton(target.Uid, target.Label); }
          catch (Exception e) { Kit.WarnOnce("Almanac.quests.findhook", "The Find button could not be made: " + e.Message); } }
      }
      // There is no Find button without a target or the TargetButton hook. Person cards call
      // Buttons(null) and get only Back.
      findButton = findAction == null ? null : ctx.W.Button(card.Content, "QuestFind", findAction.Label, PressFind);
      backButton = ctx.W.Button(card.Content, "Back", Strings.Get("back"), StepBack);
      if (findButton == null && backButton == null) return;
      var rowY = card.Y;
      var rowH = Mathf.Max(findButton?.NeededHeight(ButtonHeight) ?? ButtonHeight,
        backButton?.NeededHeight(ButtonHeight) ?? ButtonHeight);
      var innerW = width - 4;
      var findW = findButton?.NeededWidth(60, innerW, IconRow) ?? 0;
      var backW = backButton?.NeededWidth(60, innerW, IconRow) ?? 0;
      // The two buttons are kept 12px (3 × Gap) apart only when both exist.
      float widthsNow() => findW + (findButton != null && backButton != null ? 3 * Gap : 0) + backW;
      // If the normal padding overflows, both are remeasured with a smaller minimum and tighter
      // padding. cardRowFits records whether even that fits.
      if (widthsNow() > innerW) {                 // long labels: tighter padding
        findW = findButton?.NeededWidth(40, innerW, 10) ?? 0;
        backW = backButton?.NeededWidth(40, innerW, 10) ?? 0;
      }
      cardRowFits = widthsNow() <= innerW;
      var rowSts = new List<GamepadNavigationItem>();
      if (findButton != null) {
        card.Keep(findButton.Rect);                 // left's the Find, right's Back
        HubWindowBuilder.Place(findButton.Rect, 2, rowY, findW, rowH);
        var ta = findAction;
        HoverTip.AttachTo(findButton.Go, ta.Tip);
        HoverTip.OnFocus(NavOf(findButton), findButton.Rect, ta.Tip);
        var nf = NavOf(findButton);
        if (nf != null) rowSts.Add(nf);
      }
      if (backButton != null) {
        card.Keep(backButton.Rect);
        HubWindowBuilder.Place(backButton.Rect, width - 2 - backW, rowY, backW, rowH);
        HoverTip.AttachTo(backButton.Go, () => CardText.Format("back_to", BackTitle()));
        HoverTip.OnFocus(NavOf(backButton), backButton.Rect, () => CardText.Format("back_to", BackTitle()));
        var nb = NavOf(backButton);
        if (nb != null) rowSts.Add(nb);
      }
      card.StopRow(rowSts);
      card.Y = rowY + rowH + 6;
      // The Find's note, if any, goes in grey under the button row.
      var style = findAction?.Note?.Invoke();
      if (style != null) {
        card.Text(style, "small_font-regular_text_3", true, 2, 0);
        card.Y += Gap;
      }
    }

    // The card's Find.  Redrawn after, so the button can read its new
    // state.
    void PressFind() {
      if (findAction == null) return;
      var done = true;
      // done starts true, so a Press that throws still redraws. A Press returning false leaves the
      // card as it is.
      try { done = findAction.Press(); }
      catch (Exception e) { Kit.WarnOnce("Almanac.quests.findpress", "Find failed: " + e.Message); }
      if (done) Render(keepCardScroll: true);
    }

    // The condition block's title: the game's own string, or ours.
    // Non-breaking spaces (escaped or not) and <nobr> tags are
    // cleaned, and the trailing colon is stripped, so the title
    // carries none.
    static string RequirementsTitle() {
      var line = Data.Names.L("ui_quest_info_req");
      if (line == null) return QuestText.Get("requirements");
      // Both the literal six-character escape and the real U+00A0 are replaced. Whitespace is
      // trimmed before and after the colon, so "Requirements :" and "Requirements：" both become
      // "Requirements".
      var t = line.Replace("\\u00A0", " ").Replace('\u00A0', ' ')   // both forms of U+00A0
          .Replace("</nobr>", "").Replace("<nobr>", "")
          .TrimEnd()                                                // before AND after the colon
          .TrimEnd(':', '：').TrimEnd();
      // The fallback is also used when cleaning leaves nothing.
      return t.Length > 0 ? t : QuestText.Get("requirements");
    }

    // The reward block's title: the game's own string, or ours.
    static string RewardTitle() =>
      Data.Names.L("ui_reward") ?? QuestText.Get("reward");

    // Stalled quests get a group of their own at the top of the list,
    // their first hint as the tip.  On the done filter there is
    // nothing to advise, so the block steps aside.
    void StalledEntries(List<GroupList.Entry> entries) {
      // This is skipped only on the done filter; the open filter and a null (all) filter both show
      // it.
      if (filter == "done") return;
      var stalled = QuestHints.Stalled(snap, HintsOn);
      if (stalled.Count == 0) return;
      // The stalled header has an empty Key, so it cannot be opened. Stalled quests still show
      // again under their own person further down.
      entries.Add(new GroupList.Entry {
        Header = true, Key = "", Text = HintText.Get("title_next"), TextStyle = "small_font_bold-sub_header_1"
      });
      foreach (var n in stalled) {
        var node = n;
        entries.Add(new GroupList.Entry {
          Key = QuestKey + n.Id, Icon = RowIcon(n), Text = n.Title, TextStyle = "small_font-regular_text_1",
          Right = HintText.Get("next"), RightStyle = "small_font-regular_text_3",
          Tip = () => {
            var lines = QuestHints.For(node.Main, node, snap, HintsOn);
            return lines.Count > 0 ? SearchText.Short(SearchText.Plain(lines[0].Text), 200) : "";
          }
        });
      }
    }

    void ShowQuestCard(QuestNode node, bool keepScroll) {
      if (card == null) return;
      BeginCard(keepScroll);
      shownNode = node;
      var person = node.Person;
      // For an unnamed giver, the portrait and name come from the quest definition's NPC id. With
      // no name found, the grey line is just the status, as in "Active" instead of "Name ·
      // Active".
      var icon = person.Named ? person.Portrait : (Quests.Portrait(node.Main.Def.wgoNpcId) ?? node.Icon);
      var who = person.Named ? person.Name : (Data.Names.L(node.Main.Def.wgoNpcId) ?? "");
      var sub = (who.Length > 0 ? who + " · " : "") + StatusText(node.State);
      // Only a Named person has a card, so only then is the head clickable.
      Header(icon, node.Title, sub,
        person.Named ? () => Open(PersonKey + person.NpcId, true) : (Action)null,
        person.Named ? () => QuestText.Format("tip_person", person.Name) : (Func<string>)null);
      Buttons(node);
      Guard("task", () => {
        if (node.Main.Task.Length == 0) return;
        card.Title(QuestText.Get("task"));
        var text = card.BeginBox(); card.Y += Gap / 2;
        card.Text(node.Main.Task, "small_font-regular_text_1", true, 8, 6);
        card.Y += Gap / 2;
        card.EndBox(text);
      });
      Guard("hints", () => HintBox(node, node.Main, false));
      Guard("requirements", () => {
        // Requirements drop off once the main quest is done.
        if (node.Main.State == QuestState.Done || node.Main.Reqs.Count == 0) return;
        card.Title(RequirementsTitle());
        var req = card.BeginBox();
        RequirementRows(node.Main, node.Person);
        card.EndBox(req);
      });
      Guard("steps", () => {
        if (node.Steps.Count == 0) return;
        card.Title(QuestText.Get("steps"));
        var stepBox = card.BeginBox();
        for (var i = 0; i < node.Steps.Count; i++) {
          var st = node.Steps[i];
          if (i > 0) card.Y += 6;
          card.Text(st.Title + " · " + StatusText(st.State), "small_font-regular_text_1", false, 8, 6);
          if (st.Task.Length > 0) card.Text(st.Task, "small_font-regular_text_3", true, 8, 6);
          // Hints and requirements are drawn only for steps not yet done. st is copied so the
          // Guard lambda holds this step.
          if (st.State != QuestState.Done) { var s = st; Guard("hints", () => HintBox(node, s, true)); }
          if (st.State != QuestState.Done && st.Reqs.Count > 0) {
            card.Y += Gap / 2;
            RequirementRows(st, node.Person);
          }
        }
        card.EndBox(stepBox);
      });
      Guard("reward", () => {
        if (node.Reward.Count == 0) return;
        card.Title(RewardTitle());
        var rewardBox = card.BeginBox();
        card.Y += Gap / 2;
        foreach (var r in node.Reward) card.Text(r, "small_font-regular_text_1", false, 8, 6);
        card.Y += Gap / 2;
        card.EndBox(rewardBox);
      });
      Guard("chain", () => {
        if (node.Parents.Count == 0 && node.Children.Count == 0) return;
        var chain = card.BeginBox();
        ChainPart(QuestText.Get("before"), node.Parents);
        ChainPart(QuestText.Get("after"), node.Children);
        card.EndBox(chain);
      });
      card.Finish(pendingScroll);
    }

    void ChainPart(string lead, List<string> ids) {
      if (card == null || ids.Count == 0) return;
      card.Y += Gap / 2;
      card.Text(lead, "small_font-regular_text_3", false, 8, 0);
      var index = 0;
      foreach (var id in ids) {
        // Chain ids missing from the snapshot are skipped. index counts drawn rows only, so the
        // zebra still alternates.
        if (!snap.ById.TryGetValue(id, out var other)) continue;
        QuestRow(other, StatusText(other.State), StatusStyle(other.State), index++);
      }
    }

    // One quest: the writer's click row, the title beside a grey
    // value, one line.
    void QuestRow(QuestNode node, string value, string valueStyle, int index) {
      if (card == null) return;
      var y = card.Y;
      var zebra = card.Zebra(index);
      var title = card.Keep(Widgets.Label(card.Content, "QuestRowTitle", "small_font-regular_text_1", TextAlignmentOptions.MidlineLeft));
      title.text = node.Title;
      Widgets.ClickThrough(title);                  // title + value ride the row's click row
      title.overflowMode = TextOverflowModes.Ellipsis;
      var line = Lay.Pitch(title);
      var rowH = Mathf.Max(IconRow, line);
      var rowTarget = card.ClickRow("QuestRow", y, rowH, () => Open(QuestKey + node.Id, true),
        () => SearchText.Short(SearchText.Plain(node.Main.Task), 200));
      // Putting the click row at the title's sibling index puts it just behind the title, which
      // lets clicks through.
      rowTarget.transform.SetSiblingIndex(title.transform.GetSiblingIndex());
      var icon = card.Keep(Widgets.Icon(card.Content, "QuestRowIcon",
        RowIcon(node) ?? Data.Names.StandIn(), LineIcon));
      Widgets.Outline(icon, Widgets.GameOutline);
      var iconX = Gap * 2;
      HubWindowBuilder.Place(icon.rectTransform, iconX - 4, Lay.Mid(y, rowH, LineIcon), LineIcon, LineIcon);
      Widgets.Face(icon);
      // The icon spans 4 to 28 (iconX − 4, 24 wide), so the title starts at 30, just past it.
      var taskX = iconX + 22;                            // past the icon
      Lay.LineBox(title, taskX, Lay.Mid(y, rowH, line), width - taskX - 2 - 6, line);
      card.Value(title, value, valueStyle, Lay.Mid(y, rowH, line), line);
      card.Y = y + rowH + 1;
      card.PlaceZebra(zebra, y);
    }

    // The condition block's rows: an icon, the requirement's own
    // words, the progress, the have-on-you / where-it-is-stored /
    // most-in lines.  A conversation step with its partner standing
    // by says so at the block's end.
    void RequirementRows(QuestStep step, PersonInfo person) {
      if (card == null || ctx == null) return;
      var index = 0;
      var rows = 0;
      foreach (var r in step.Reqs) {
        // Talk requirements don't count as rows, and neither does a row that failed to draw. The
        // ready line needs at least one other requirement shown.
        try { RequirementRow(r, index++); if (r.Kind != ReqKind.Talk) rows++; }
        catch (Exception e) { Kit.WarnOnce("Almanac.quests.row", "A quest requirement row could not be drawn: " + e.Message); }
      }
      if (step.Ready && rows > 0) {
        var line = step.TalkTo != null
            ? QuestText.Format("ready", step.TalkTo)
            : QuestText.Get("ready_plain");
        card.Y += Gap / 2;
        card.Text(line, "tiny_font-regular_text_6", true, 8, 6);
      }
    }

    void RequirementRow(Requirement r, int index) {
      if (card == null || ctx == null) return;
      var y = card.Y;
      var zebra = card.Zebra(index);
      var nameX = 8f;
      var style = r.Kind == ReqKind.Talk ? "small_font-regular_text_1"
        : r.Covered ? "tiny_font-regular_text_6" : "small_font-regular_text_not_enough";
      var name = card.Keep(Widgets.Label(card.Content, "ReqName", style, TextAlignmentOptions.MidlineLeft));
      Widgets.ClickThrough(name);                   // the row's click row is the target
      name.overflowMode = TextOverflowModes.Ellipsis;
      var line = Lay.Pitch(name);
      // An item row is 26px tall so the linked chip fits; other rows use 20px or the text pitch.
      var rowH = Mathf.Max(r.Kind == ReqKind.Item ? 26f : IconRow, line);  // an item row grows for its 26px chip
      var textX = nameX + 22;
      string count = null;
      Func<string> countTip = null;
      GamepadNavigationItem chipStop = null;
      Action press = null;
      string nameTip = null;
      // Owner_does on an item or resource gets the price tip. Owner_keeps on an item, resource or
      // area gets the lock tip.
      if (r.Rule == QuestPhraseRequirement.Requirement.Owner_does
          && r.Kind is ReqKind.Item or ReqKind.Res)
        nameTip = QuestText.Get("tip_price");
      else if (r.Rule == QuestPhraseRequirement.Requirement.Owner_keeps
          && r.Kind is ReqKind.Item or ReqKind.Res
             or ReqKind.Area)
        nameTip = QuestText.Get("tip_lock");
      // An empty label shows as "?" so the row is not blank.
      var label = r.Label.Length > 0 ? r.Label : "?";
      if (r.Kind == ReqKind.Item) {
        // The item's own linked chip whenever the id is known; the
        // row then opens the item.  Otherwise the plain icon.
        var itemId = r.Id;
        var chip = ctx.W.Linked(card.Content, "ReqItem");
        var linked = chip != null ? RecipesView.LinkedData(null, itemId, () => OpenItem(itemId)) : null;
        // The linked chip is used only when both the chip and its data could be made. Otherwise
        // the chip is destroyed and the plain icon is drawn, and the text starts at 30 instead of
        // 38.
        if (chip != null && linked != null) {
          card.Keep(chip);
          chip.Draw(linked);
          HubWindowBuilder.Place((RectTransform)chip.transform, nameX - 2, Lay.Mid(y, rowH, LinkedSize),
             LinkedSize, LinkedSize);
          chipStop = chip.GetComponentInChildren<GamepadNavigationItem>();
          press = () => OpenItem(itemId);
          textX = nameX + LinkedSize + 4;
        } else {
          if (chip != null) UnityEngine.Object.Destroy(chip.gameObject);
          PlainIcon(r.Icon, nameX, y, rowH);
        }
        name.text = label;
        count = r.CountText;
        countTip = () => QuestText.Get("with_you");
      }
      else if (r.Kind == ReqKind.Res || r.Kind == ReqKind.Area) {
        name.text = (r.IconText != null ? r.IconText + " " : "") + label;
        count = r.CountText;
        if (r.StoredValue) countTip = () => QuestText.Get("tip_stored_q");
        // Resource and area rows have no icon. Their icon text prefixes the name, and the text
        // starts at the row's left inset.
        textX = nameX;
      }
      else if (r.Kind == ReqKind.Day) {
        PlainIcon(r.Icon, nameX, y, rowH);
        name.text = label + (r.Covered ? " · " + QuestText.Get("today") : "");
      }
      else if (r.Kind == ReqKind.Order) {
        PlainIcon(r.Icon, nameX, y, rowH);
        name.text = label;
        count = QuestText.Get(r.Covered ? "order_done" : "order_open");
        // A board order -> click to open the Orders section with it revealed
        if (r.BoardTarget != null && Plugin.SectionOrders.Value) {
          var orderItem = r.BoardTarget;
          card.ClickRow("ReqOrder", y, rowH, () => AlmanacPage.Reveal(
              new SearchHit { SectionId = "orders", Target = orderItem }), null)
            .transform.SetSiblingIndex(name.transform.GetSiblingIndex());
        }
      }
      else if (r.Kind == ReqKind.Talk) {
        PlainIcon(r.Icon, nameX, y, rowH);
        name.text = label;
      }
      var lineTop = Lay.Mid(y, rowH, line);
      Lay.LineBox(name, textX, lineTop, width - textX - 2 - 6, line);
      var countLabel = count != null ? card.Count(name, count, style, lineTop, line) : null;
      // The tip joins whichever of the name tip and count tip are non-empty, one per line. With
      // neither it is empty.
      var tip = new Func<string>(() => string.Join("\n",
        new[] { nameTip, countTip?.Invoke() }.Where(t => !string.IsNullOrEmpty(t))));
      // With a press the row's whole line is the target: a full-width
      // transparent panel takes the click and the pad stop, the tip
      // riding both.
      GamepadNavigationItem stop = null;
      // The panel spans from nameX − 2 to width − 2 and sits behind the name as an earlier
      // sibling. The Button has no transition and no Unity navigation, because pad focus goes
      // through the Focusable stop instead.
      if (press != null) {
        var rowPress = press;
        var rowBtn = card.Keep(Widgets.Panel(card.Content, "ReqRow",
          new Color(1, 1, 1, 0f), true));
        HubWindowBuilder.Place(rowBtn.rectTransform, nameX - 2, y, width - nameX - 2 + 2, rowH);
        rowBtn.transform.SetSiblingIndex(name.transform.GetSiblingIndex());
        var host = rowBtn.gameObject.AddComponent<Button>();
        host.transition = Selectable.Transition.None; host.navigation = new Navigation { mode = Navigation.Mode.None };
        host.onClick.AddListener(() => Safety.Guard("Almanac", rowPress));
        Widgets.RowTarget(rowBtn);
        if (nameTip != null || countTip != null) HoverTip.Attach(rowBtn, tip);
        stop = Widgets.Focusable(rowBtn.rectTransform, rowBtn, rowPress, tip);
        Widgets.ClickThrough(name);
        if (countLabel != null) Widgets.ClickThrough(countLabel);
        // The chip's own pad stop is turned off, so the row has one stop for its one action rather
        // than two.
        if (chipStop != null) { chipStop.enabled = false; chipStop = null; }
      } else {
        if (nameTip != null) HoverTip.Attach(name, () => nameTip);
        if (countLabel != null && countTip != null) HoverTip.Attach(countLabel, countTip);
        // With no press but a tip, a non-clickable panel still gives the row a pad stop, so the
        // tip can be reached by gamepad. Its press does nothing.
        if (nameTip != null || countTip != null) {
          var rowBtn = card.Keep(Widgets.Panel(card.Content, "ReqTip",
            new Color(1, 1, 1, 0f), false));
          HubWindowBuilder.Place(rowBtn.rectTransform, nameX - 2, y, width - nameX - 2 + 2, rowH);
          rowBtn.transform.SetSiblingIndex(name.transform.GetSiblingIndex());
          stop = Widgets.Focusable(rowBtn.rectTransform, rowBtn, () => { }, tip);
        }
      }
      card.StopRow(new List<GamepadNavigationItem> { chipStop, stop });
      card.Y = y + rowH + 1;
      // What is still needed, and where.
      if (r.Kind == ReqKind.Item && !r.Covered) {
        string mostIn = null;
        try { mostIn = Quests.MostIn?.Invoke(r.Id); }
        catch (Exception e) { Kit.WarnOnce("Almanac.quests.mostin", "The 'most in' hook failed: " + e.Message); }
        var lines = new List<string>();
        if (r.Elsewhere != null) lines.Add(QuestText.Format("stored", r.Elsewhere));
        if (mostIn != null) lines.Add(QuestText.Format("most_in", mostIn));
        if (lines.Count > 0) {
          card.Text(string.Join(" · ", lines), "small_font-regular_text_3", true, textX, 6);
          card.Y += 1;
        }
      }
      card.PlaceZebra(zebra, y);
    }

    // A plain icon beside a requirement's name at the same left inset.
    void PlainIcon(Sprite sprite, float x, float top, float row) {
      if (card == null) return;
      var portrait = sprite != null && sprite.name.StartsWith("portrait_icon_", StringComparison.Ordinal);
      var icon = card.Keep(portrait
          ? Widgets.Icon(card.Content, "ReqIcon", sprite, LineIcon)
          : Widgets.ItemIcon(card.Content, "ReqIcon", sprite ?? Data.Names.StandIn(), LineIcon));
      Widgets.Outline(icon, Widgets.GameOutline);
      HubWindowBuilder.Place(icon.rectTransform, x - 4, Lay.Mid(top, row, LineIcon), LineIcon, LineIcon);
      Widgets.Face(icon);
    }

    // Opens the items section on an item by its game id, like the
    // entity link click does.
    static void OpenItem(string itemId) {
      AlmanacPage.OpenItem(itemId);
    }

    // ---- the person's card ------------------------------------------

    void ShowPersonCard(PersonInfo person, bool keepScroll) {
      if (card == null || ctx == null) return;
      BeginCard(keepScroll);
      shownPerson = person;
      Header(person.Portrait, person.Name,
        QuestText.Format("counts", N(person.Open), N(person.Done)), null, null);
      Buttons(null);
      Guard("rep", () => {
        if (person.RepRes == null) return;             // nobody repute-rewards them
        // A person with a repute resource but no readable value is shown at 0.
        var rep = QuestRes.Rep(person.RepRes) ?? 0;
        card.Title(QuestText.Get("rep"));
        var box = card.BeginBox(); card.Y += Gap;
        var bar = RepBar.Create(card.Content);
        card.Keep(bar.Rect);                              // reclaimed with the content
        bar.Fill(person.Name, person.Portrait, rep, Quests.ResIcon(person.RepRes));
        bar.Tip(() => QuestText.Format("tip_rep", person.Name));
        HubWindowBuilder.Place(bar.Rect, 8, card.Y, bar.Size.x, bar.Size.y);  // left inset matches Task/Reward
        card.Y += bar.Size.y + Gap;
        var gates = Quests.GatesFor(person.RepRes, rep);
        var gateIndex = 0;
        foreach (var gate in gates) {                // the repute thresholds and what they unlock
          var gy = card.Y;
          var gz = card.Zebra(gateIndex++);
          var heading = card.Text(QuestText.Format("rep_at", N(gate.Threshold)),
            "small_font-regular_text_1", false, 8, 0);
          var gLine = Lay.Pitch(heading);
          card.Value(heading,
            gate.Reached ? QuestText.Get("rep_reached")
              : QuestText.Format("rep_to_go", N(Math.Max(0, gate.Threshold - rep))),
            gate.Reached ? "tiny_font-regular_text_6" : "small_font-regular_text_not_enough", gy, gLine);
          if (gate.Shown.Count > 0)
            card.Text(QuestText.Format("rep_unlocks", string.Join(", ", gate.Shown)),
              "small_font-regular_text_3", true, 16, 6);
          if (gate.Hidden > 0)
            card.Text(QuestText.Format("rep_hidden", N(gate.Hidden)),
              "small_font-regular_text_3", false, 16, 6);
          card.Y += 1;
          card.PlaceZebra(gz, gy);
        }
        card.EndBox(box);
      });
      // Which open quests raise this person's repute, and by how much.
      Guard("raised", () => {
        if (person.RepRes == null) return;
        // Only open quests whose reward includes this person's repute resource are listed, with
        // that reward's text as the value.
        var raising = person.Nodes.FindAll(n =>
          n.Open && n.RewardByRes.ContainsKey(person.RepRes));
        if (raising.Count == 0) return;
        card.Title(QuestText.Get("raised_by"));
        var box = card.BeginBox();
        var index = 0;
        foreach (var n in raising)
          QuestRow(n, n.RewardByRes[person.RepRes], "small_font-regular_text_1", index++);
        card.EndBox(box);
      });
      Guard("quests", () => {
        if (person.Nodes.Count == 0) return;
        card.Title(QuestText.Format("quests_n", N(person.Nodes.Count)));
        var box = card.BeginBox();
        var index = 0;
        foreach (var n in person.Nodes) QuestRow(n, StatusText(n.State), StatusStyle(n.State), index++);
        card.EndBox(box);
      });
      card.Finish(pendingScroll);
    }

    // One broken block is left out of the card; the rest of it still
    // draws.
    static void Guard(string part, Action draw) {
      try { draw(); }
      catch (Exception e) { Kit.WarnOnce("Almanac.quests.card." + part, "A part of a quest card failed and is left out (" + part + "): " + e.Message); }
    }

    // ---- search -------------------------------------------------------

    public List<SearchHit> Find(string query, int max) {
      var result = new List<SearchHit>();
      var current = Quests.Current;              // read fresh at the search keystroke
      if (current.Locked) return result;
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var n in current.Nodes) {         // quests by title, task, person or step
        // max is checked before every add, including inside the requirement loop, so the result
        // never exceeds it.
        if (result.Count >= max) return result;
        var hit = SearchText.Matches(n.Title, query)
            || SearchText.Matches(n.Main.Task, query)
            || (n.Person.Named && SearchText.Matches(n.Person.Name, query));
        // Steps match by title only; step tasks are not searched.
        foreach (var s in n.Steps) hit = hit || SearchText.Matches(s.Title, query);
        // seen stops a quest from being listed twice in this first pass.
        if (hit && seen.Add(n.Id))
          result.Add(new SearchHit { SectionId = Id, Target = QuestKey + n.Id,
            Label = SearchText.Plain(n.Title), Right = n.Person.Named ? n.Person.Name : null,
            Icon = RowIcon(n) });
      }
      foreach (var p in current.People) {        // then people by name
        if (result.Count >= max) return result;
        if (p.Named && SearchText.Matches(p.Name, query))
          result.Add(new SearchHit { SectionId = Id, Target = PersonKey + p.NpcId,
            Label = SearchText.Plain(p.Name), Right = QuestText.Get("person"), Icon = p.Portrait });
      }
      // Then item kinds by name: an open quest's requirement that
      // needs the item leads to that quest, even where the quest's
      // own text never says the name.
      foreach (var n in current.Nodes) {
        if (!n.Open) continue;                   // done quests name no open requirement
        foreach (var step in n.Entries())
          foreach (var r in step.Reqs) {
            if (result.Count >= max) return result;
            if (r.Kind == ReqKind.Item && r.Label.Length > 0
                && SearchText.Matches(r.Label, query))
              result.Add(new SearchHit { SectionId = Id, Target = QuestKey + n.Id,
                Label = SearchText.Plain(r.Label) + ": " + SearchText.Plain(n.Title),
                Right = n.Person.Named ? n.Person.Name : null, Icon = r.Icon });
          }
      }
      return result;
    }

    public void Reveal(SearchHit hit) {
      snap = Quests.Current;
      if (hit.Target.StartsWith(QuestKey, StringComparison.Ordinal)
          || hit.Target.StartsWith(PersonKey, StringComparison.Ordinal)) {
        // Clearing shown first makes Open treat this as a list open. The history is cleared and
        // the jump is not stacked on whatever card was open before.
        shown = null;                         // a fresh open card, no false history
        Open(hit.Target, false);
        return;
      }
      // A hit that is not a card key just brings back the list, with the history cleared.
      shown = null;
      history.Clear();
      Render();
    }

    // ---- gamepad --------------------------------------------------------

    public bool Key(GameKey key) {
      if (ctx == null) return false;
      var focused = ctx.Nav.FocusedItem;
      // The zone switch is always consumed, even when there is no stop to move to.
      if (key == GameKey.CraftWindowZoneSwitch) {
        // On a card: onto the button row, or past it when already
        // there.  On the list: onto the counters, or from the counters
        // onto the first row.
        GamepadNavigationItem target;
        if (card != null && (shownNode != null || shownPerson != null)) {
          var cb = NavOf(findButton) ?? NavOf(backButton);
          // The first press lands on the button row (Find, else Back). Pressed again from inside
          // that row, focus moves to the stop after it.
          target = cb != null && card.InRow(focused, cb) ? card.StopAfter(cb) : cb;
        } else {
          var cNav = CountersNav();
          // This toggles between the counters and the first row. With the counters hidden, it goes
          // to the first row.
          target = focused != null && focused == cNav ? list?.FirstItem() : cNav ?? list?.FirstItem();
        }
        if (target != null) ctx.Nav.SetFocusedItem(target);
        return true;
      }
      if (key == GameKey.Fold) {
        // Fold goes first to the focused hint's Find, then to the quest card's Find, then to the
        // focused list row's Find. Tips() offers the same order.
        if (shownNode != null) { var a = HintActionAt(focused); if (a != null) { PressHint(a); return true; } }
        if (shownNode != null && findButton != null) { PressFind(); return true; }   // a quest card's Find; person cards have no Find
        if (shown == null && TargetButton != null) {
          var target = RowTarget(focused);
          if (target != null) {
            // On a list row: that quest's Find, refreshed on press.
            var a = TargetButton(target.Uid, target.Label);
            if (a != null && a.Press()) Render();
            // On a quest row Fold is consumed even when no action was made or Press returned
            // false. Only a successful press redraws.
            return true;
          }
        }
      }
      return false;                                   // the rest falls through to the game's own keys
    }

    // B/Back on a gamepad steps back from a card; on the list it
    // falls through to the game.
    public bool Back() {
      // Back is taken only on a card and only with a gamepad active. On the list, and with
      // keyboard and mouse, the game handles it.
      if (shown != null && LazyInput.IsGamepadActive) { StepBack(); return true; }
      return false;
    }

    public List<LazyGameKeyTip> Tips() {
      var tips = new List<LazyGameKeyTip>
        { new LazyGameKeyTip(GameKey.CraftWindowZoneSwitch, LLBase.L("tip_switch"), true, true) };
      if (shownNode != null && hintTipLabel != null)
        tips.Add(new LazyGameKeyTip(GameKey.Fold, hintTipLabel, true, true));
      else if (shownNode != null && findAction != null)
        tips.Add(new LazyGameKeyTip(GameKey.Fold, findAction.Label, true, true));
      else if (shown == null && rowFindLabel != null)
        tips.Add(new LazyGameKeyTip(GameKey.Fold, rowFindLabel, true, true));
      return tips;
    }

    // The quest a list row stands for, or null (a person header or a
    // non-row focus).
    QuestTarget RowTarget(GamepadNavigationItem focused) {
      var entry = list?.EntryOf(focused);
      return entry != null && entry.Key.StartsWith(QuestKey, StringComparison.Ordinal)
          && snap.ById.TryGetValue(entry.Key.Substring(QuestKey.Length), out var n)
          ? Quests.FindTarget(n) : null;
    }

    // The Fold tip follows the focused list row's Find label.
    void UpdateRowTip() {
      if (ctx == null || shown != null || TargetButton == null) { rowTipFocus = null; rowFindLabel = null; return; }
      var focused = ctx.Nav.FocusedItem;
      // The row's Find is remade only when focus moves, and Reinit runs only when the label
      // changes, not every frame.
      if (focused == rowTipFocus) return;
      rowTipFocus = focused;
      string label = null;
      var t = RowTarget(focused);
      if (t != null) label = TargetButton(t.Uid, t.Label)?.Label;
      if (label != rowFindLabel) { rowFindLabel = label; ctx.Reinit(); }
    }

    // Per frame: the gamepad tips and the mouse's back button.
    public void Tick() {
      UpdateRowTip();
      UpdateHintTip();
      // The mouse back button is read only while a card is open.
      if (shown != null && MouseBack()) StepBack();
    }

    // The Fold tip follows the focused hint's Find, like the row's
    // Find label above.
    void UpdateHintTip() {
      if (ctx == null || shownNode == null) return;
      var focused = ctx.Nav.FocusedItem;
      // As with the row tip, this is redone only on a focus change. ClearCard resets it, so a new
      // card starts fresh.
      if (focused == hintTipFocus) return;
      hintTipFocus = focused;
      string label = null;
      var a = HintActionAt(focused);
      if (a != null) label = a.Label;
      if (label != hintTipLabel) { hintTipLabel = label; ctx.Reinit(); }
    }

    // Mouse button 4 (the side button) steps back from a card.  If it
    // cannot be read once, it is not read again.
    static bool MouseBack() {
      // mouseBackFailed is static, so after one failure the button stays unread for the rest of
      // the session, across Teardowns.
      if (mouseBackFailed) return false;
      // Unity numbers the buttons from 0, so index 3 is the fourth button, the side button.
      try { return Input.GetMouseButtonDown(3); }
      catch (Exception e) { mouseBackFailed = true;
        Kit.WarnOnce("Almanac.quests.mouseback", "Mouse button 4 can't be read; use the card's Back button. " + e.Message); return false; }
    }

    // The exits: the list's place survives the Teardown-Re-Init, the
    // widgets and the CardWriter sink die.
    public void Hide() {
      // Only the list saves its scroll here. With a card open, Open already saved it when the card
      // was opened from the list.
      if (shown == null && list != null) listScroll = list.ScrollPos;
    }

    /// <summary>
    /// The statics (filter, shown card, history, list scroll, picked row) outlive this. Only
    /// ResetModel clears them.
    /// </summary>
    public void Teardown() {
      ClearCard();
      list?.Teardown();
      list = null;
      card = null;
      counters = null;
      overviewButton = null;
      noneLabel = null;
      listView = listArea = cardView = null;
      ctx = null;
    }

    // Reset the section's session-static model so a new house or
    // profile never inherits the previous session's filter / open
    // card / list scroll / row memory.
    internal static void ResetModel() {
      // The filter goes back to "open", matching its starting value.
      filter = "open";
      shown = null; history.Clear();
      listScroll = 0; lastPicked = null;
    }

    // -------------------------------------------------------------
    // Quest hints — Quests card block.
    // -------------------------------------------------------------

    static bool HintsOn => Plugin.QuestHints.Value;

    // One hints box: the headline, one line per hint, each line's
    // own Find button where it names a target.
    void HintBox(QuestNode node, QuestStep step, bool nested) {
      if (card == null || ctx == null) return;
      var lines = QuestHints.For(step, node, snap, HintsOn);
      if (lines.Count == 0) return;
      if (nested) {                       // inside the steps box
        card.Y += Gap / 2;
        card.Text(HintText.Get("lead_step"), "small_font-regular_text_3", false, 8, 0);
        HintRows(lines, 8);
        return;
      }
      var head = HintText.Get(step.State == QuestState.Done ? "title_next" : "title");
      card.Title(head);
      var box = card.BeginBox();
      card.Y += Gap / 2;
      HintRows(lines, 0);
      card.Y += Gap / 2;
      card.EndBox(box);
    }

    // The hint rows, with a Find button for up to four of them; a
    // target the card's own Find already covers gets none.  The
    // buttons are made first so every row shares one button size.
    void HintRows(List<HintLine> lines, float indent) {
      if (card == null || ctx == null) return;
      var finds = new Dictionary<int, (GameButton b, QuestTargetAction a)>();
      var bw = 0f; var bh = 0f;
      // At most four Find buttons are made, counting only those actually made. Lines with no
      // target, a target the card's Find already covers, no action or no button get none, and the
      // next line can take the slot.
      for (var i = 0; i < lines.Count && finds.Count < MaxHintButtons; i++) {
        var line = lines[i];
        var tgt = line.Target?.UniqueId;
        if (tgt == null) continue;
        // The card's own Find already covers this target.
        if (mainFindUid != null && tgt.Equals(mainFindUid)) continue;
        QuestTargetAction act = null;
        // An empty target label falls back to the hint text, cut to 40 characters.
        try { act = HintTarget?.Invoke(tgt, line.TargetLabel.Length > 0 ? line.TargetLabel
          : SearchText.Short(SearchText.Plain(line.Text), 40)); }
        catch (Exception e) { Kit.WarnOnce("Almanac.hints.findhook", "A hint's Find button could not be made: " + e.Message); }
        if (act == null) continue;
        var action = act;
        var b = ctx.W.Button(card.Content, "HintFind", action.Label, () => PressHint(action));
        if (b == null) continue;
        finds[i] = (b, action);
        // All buttons share the widest and tallest size, so the Find column lines up. The width is
        // capped at a third of the page, for example 200 on a 600px page.
        bw = Mathf.Max(bw, b.NeededWidth(40, Mathf.Floor(width / 3), 12));
        bh = Mathf.Max(bh, b.NeededHeight(IconRow));
      }
      for (var i = 0; i < lines.Count; i++) {
        // Each row has its own try, so one bad hint does not drop the rows after it.
        try { HintRow(lines[i], i, indent, finds.TryGetValue(i, out var bf) ? bf : ((GameButton, QuestTargetAction)?)null, bw, bh); }
        catch (Exception e) { Kit.WarnOnce("Almanac.hints.draw", "A quest hint row could not be drawn: " + e.Message); }
      }
    }

    void HintRow(HintLine l, int index, float indent,
                 (GameButton b, QuestTargetAction a)? find, float buttonW, float buttonH) {
      if (card == null || ctx == null) return;
      var y = card.Y;
      var zebra = card.Zebra(index);
      var nameX = 8f + indent;
      // A patch hint is drawn greyed.
      var style = l.Kind == HintKind.Patch ? "small_font-regular_text_not_enough" : "small_font-regular_text_1";
      var name = card.Keep(Widgets.Label(card.Content, "HintText", style,
        TextAlignmentOptions.TopLeft));
      name.text = l.Text;
      Widgets.ClickThrough(name);                   // the row's panel is its target
      name.textWrappingMode = TextWrappingModes.Normal;
      name.overflowMode = TextOverflowModes.Overflow;
      var line = Lay.Pitch(name);
      var rowH = Mathf.Max(IconRow, line);
      // A row with a Find is at least the button's height plus 2px.
      if (find != null) rowH = Mathf.Max(rowH, buttonH + Gap / 2);
      // For example, a 21px row rounds up to 22.
      rowH = Mathf.Ceil(rowH / 2) * 2;              // even, so the row's
                                                    // neighbours do not come up half-cut
      var textX = nameX;
      if (l.Icon != null) {                         // the line's icon, as on the
        PlainIcon(l.Icon, nameX, y, rowH);          // requirement rows
        textX = nameX + 22;
      }
      // The Find's width plus 6px is kept clear at the right, so wrapped text never runs under the
      // button.
      var reserve = find != null ? buttonW + 6 : 0f;
      var textW = width - textX - 2 - 6 - reserve;
      // The text wraps in the width left beside the icon and the
      // Find column.
      var textH = CardWriter.Measure(name, textW);
      var textTop = Lay.WrapTop(name, Lay.Mid(y, rowH, line), line);
      HubWindowBuilder.Place(name.rectTransform, textX, textTop, textW, textH);
      // The row ends below whichever is lower: its minimum height or the wrapped text plus 2px.
      var rowEnd = Mathf.Max(y + rowH, textTop + textH + Gap / 2);
      // The Find's route note, if any, in grey under the text.
      string note = null;
      try { note = find?.a.Note?.Invoke(); } catch (Exception e) { Kit.WarnOnce("Almanac.hints.note", "A hint's route note failed: " + e.Message); }
      if (note != null) {
        var noteLabel = card.Keep(Widgets.Label(card.Content, "HintNote", "small_font-regular_text_3",
          TextAlignmentOptions.TopLeft));
        noteLabel.text = note;
        Widgets.ClickThrough(noteLabel);                 // the row's panel is its target
        noteLabel.textWrappingMode = TextWrappingModes.Normal;
        noteLabel.overflowMode = TextOverflowModes.Overflow;
        var noteH = CardWriter.Measure(noteLabel, textW);
        // The note starts 1px (Gap / 4) above the row's current end, so it sits snug under the
        // text.
        HubWindowBuilder.Place(noteLabel.rectTransform, textX, rowEnd - Gap / 4, textW, noteH);
        rowEnd += noteH + Gap / 4;
      }
      GamepadNavigationItem findSt = null;
      if (find != null) {
        var b = find.Value.b;
        var ta = find.Value.a;
        card.Keep(b.Rect);                          // over the panel, pinned, so the
        ((RectTransform)b.Rect.transform).SetAsLastSibling();   // Find is above the row target
        HubWindowBuilder.Place(b.Rect, width - 2 - 6 - buttonW, Lay.Mid(y, rowH, buttonH), buttonW, buttonH);
        HoverTip.AttachTo(b.Go, ta.Tip);
        findSt = NavOf(b);
        HoverTip.OnFocus(findSt, b.Rect, ta.Tip);
      }
      // The line left of the Find is the row's target.
      GamepadNavigationItem rowSt = null;
      // The row target stops one Gap short of the Find, so the two never overlap.
      var rowRight = find != null ? width - 2 - 6 - buttonW - Gap : width - 2;
      var rowTipFn = find?.a.Tip;
      if (l.OpenItem != null) {
        var item = l.OpenItem;
        var rowBtn = card.Keep(Widgets.Panel(card.Content, "HintRow",
          new Color(1, 1, 1, 0f), true));
        HubWindowBuilder.Place(rowBtn.rectTransform, nameX - 2, y,
            rowRight - nameX + 2, rowEnd - y);
        rowBtn.transform.SetSiblingIndex(name.transform.GetSiblingIndex());
        var host = rowBtn.gameObject.AddComponent<Button>();
        host.transition = Selectable.Transition.None;
        host.navigation = new Navigation { mode = Navigation.Mode.None };
        host.onClick.AddListener(() => Safety.Guard("Almanac", () => OpenItem(item)));
        Widgets.RowTarget(rowBtn);
        rowSt = Widgets.Focusable(rowBtn.rectTransform, rowBtn, () => OpenItem(item), rowTipFn);
      } else if (Widgets.PadStops) {
        // No click of its own, but still a pad stop of its own.
        var rowBtn = card.Keep(Widgets.Panel(card.Content, "HintStop",
          new Color(1, 1, 1, 0f), false));
        HubWindowBuilder.Place(rowBtn.rectTransform, nameX - 2, y,
            rowRight - nameX + 2, rowEnd - y);
        rowBtn.transform.SetSiblingIndex(name.transform.GetSiblingIndex());
        var act = find?.a;                         // the fold press does it too
        rowSt = Widgets.Focusable(rowBtn.rectTransform, rowBtn,
            act != null ? () => PressHint(act) : () => { }, rowTipFn);
      }
      card.StopRow(new List<GamepadNavigationItem> { rowSt, findSt });
      // The row stop and the button stop are both paired with the action, so Fold works on either.
      if (find != null) hintFinds.Add((rowSt, findSt, find.Value.a));
      card.Y = rowEnd + Gap / 4;
      card.PlaceZebra(zebra, y);
    }

    // A hint's Find: redrawn after, like the card's Find.
    void PressHint(QuestTargetAction a) {
      // As with the card's Find, an exception still redraws; only a false return leaves the card
      // as it is.
      var done = true;
      try { done = a.Press(); }
      catch (Exception e) { Kit.WarnOnce("Almanac.hints.press", "A hint's Find failed: " + e.Message); }
      if (done) Render(keepCardScroll: true);
    }

    QuestTargetAction HintActionAt(GamepadNavigationItem focused) {
      if (focused == null) return null;
      foreach (var h in hintFinds)
        if (focused == h.row || focused == h.find) return h.action;
      return null;
    }
  }
}
