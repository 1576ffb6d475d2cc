using System.Globalization;
using LazyBearTechnology;
using MelviRix;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Almanac.UI
{
    // <summary>
    // The Almanac's own page for notes - a page like Mods and Settings, not a panel squeezed
    // into the notebook's right-hand space.
    //
    // Notes are per character and never reach a save. The identity is settled inside the
    // sidecar store; this page only draws what it reports.
    //
    // Saving is deferred, not per keystroke, and the notes are flushed again when the
    // player leaves the page.
    // </summary>
    internal sealed class NotesView : ISection, ISearchable
    {
        const int Limit = 20000;
        const float FooterHeight = 16f;

        PageContext ctx;
        TextField field;
        TMP_Text footer;
        TMP_Text status;
        bool filling;
        int pendingCaret = -1;

        public string Title() { return Strings.Get("sec_notes"); }

        public void Build(PageContext context, RectTransform area)
        {
            ctx = context;
            float w = area.sizeDelta.x, h = area.sizeDelta.y;

            field = ctx.W.Field(area, "Notes", true, Strings.Get("notes_hint"), Limit);
            // Leaves room for the footer row plus a 4px gap.
            HubWindowBuilder.Place(field.Rect, 0f, 0f, w, h - FooterHeight - 4f);
            // Every edit is written to the store as it is typed, except while the page fills
            // the box itself.
            field.Input.onValueChanged.AddListener((string text) => { if (!filling) { Store.SetNotes(text ?? ""); UpdateFooter(); } });
            // Pressing X while typing sends the player OUT of the field; the tip resting in
            // the field reads as how to come back to the row.
            field.ControllerStop(() => Strings.Get("sec_notes"), true, null);

            status = Widgets.Label(area, "NotesStatus", "small_font-regular_text_3", TextAlignmentOptions.MidlineLeft);
            HubWindowBuilder.Place(status.rectTransform, 0f, h - FooterHeight, w - 120f, FooterHeight);
            footer = Widgets.Label(area, "NotesCount", "small_font-regular_text_3", TextAlignmentOptions.MidlineRight);
            HubWindowBuilder.Place(footer.rectTransform, w - 120f, h - FooterHeight, 120f, FooterHeight);
        }

        public void Show()
        {
            if (field == null) return;
            // Set in a try/finally so it is always cleared. While set, loading the text does not
            // echo back into the store.
            filling = true;
            try
            {
                // The limit is raised to the stored length, so notes longer than 20000 characters
                // are not cut when loaded.
                field.Input.characterLimit = Mathf.Max(Limit, Store.Notes.Length);
                field.Input.text = Store.Notes;
            }
            finally { filling = false; }
            // A blocked store makes the field read-only rather than letting edits go nowhere.
            field.Input.readOnly = Store.Blocked;
            UpdateFooter();
        }

        void UpdateFooter()
        {
            // Both of these are fed by writers other than the edit box, so both are repolled
            // from the store rather than from every writer.
            if (footer != null && field != null)
                footer.text = Store.Notes.Length.ToString(inv) + " / " + Limit.ToString(inv);
            if (status != null)
                // Refusals take precedence over the UNSAVED reassurance: when both hold, the
                // honest message is the refusal.
                // IsGamepadActive gates the GAMEPAD prompt: on keyboard it would describe
                // hardware nobody is holding.
                status.text = (Store.Blocked || Store.WriteFailed) ? Strings.Get("notes_not_kept")
                    : SlotSidecar.UnsavedPlaythrough ? Strings.Get("notes_unsaved")
                    : LazyInput.IsGamepadActive ? (SteamKeyboard.Available ? PadText.Get("notes_steam") : Strings.Get("notes_keyboard")) : "";
        }

        public void Hide()
        {
            // Dropped so a caret from an earlier search hit is not applied when the page is next
            // focused.
            pendingCaret = -1;
            field?.Leave(); // stop keyboard leftovers and type-strokes when the player goes back
            Store.Flush();    // and persist even so
        }

        public void Teardown()
        {
            field?.Leave();
            // With field null, Show, Reveal, Tick and Back all do nothing.
            field = null;
            ctx = null;
        }

        public bool Key(GameKey key) { return false; }
        // Back from the box goes to the tabs first, exactly as from a Slider talking to
        // Audio - one Back does not eject the player from the window.
        public bool Back() { if (field != null && field.Focused) { field.Leave(); return true; } return false; }

        // Notes is a free-text surface - nothing for its own pad to do - so no rows at all.
        public System.Collections.Generic.List<LazyGameKeyTip> Tips() => new System.Collections.Generic.List<LazyGameKeyTip>();

        public System.Collections.Generic.List<SearchHit> Find(string query, int max)
        {
            System.Collections.Generic.List<SearchHit> result = new System.Collections.Generic.List<SearchHit>();
            string text = Store.Notes;
            int start = 0;
            // Using <= visits the text after the last newline as well. Empty text or a trailing
            // newline yields one empty line, which is skipped.
            while (start <= text.Length && result.Count < max)
            {
                int nl = text.IndexOf('\n', start);
                if (nl < 0) nl = text.Length;
                // Trimming also drops a carriage return from CRLF text. The target still points at
                // the untrimmed line start.
                string line = text.Substring(start, nl - start).Trim();
                if (line.Length > 0 && SearchText.Matches(line, query))
                    result.Add(new SearchHit { SectionId = "notes", Target = start.ToString(inv), Label = "<noparse>" + SearchText.Short(line, 60) + "</noparse>" });
                start = nl + 1;
            }
            return result;
        }

        public void Reveal(SearchHit hit)
        {
            int pos;
            if (field == null || !int.TryParse(hit.Target, NumberStyles.Integer, inv, out pos)) return;
            // Clamped because the notes may have been shortened since the search ran.
            pendingCaret = Mathf.Clamp(pos, 0, field.Input.text.Length);
            field.Input.ActivateInputField();
            SetCaret(pendingCaret);
        }

        // ActivateInputField puts the caret in the first place, so the caret is written now
        // and once more on the first frame the field is focused.
        void SetCaret(int index)
        {
            if (field == null) return;
            // Anchor and focus are set to the same index, so the caret lands with nothing
            // selected.
            field.Input.stringPosition = index;
            field.Input.caretPosition = index;
            field.Input.selectionAnchorPosition = index;
            field.Input.selectionFocusPosition = index;
        }

        public void Tick()
        {
            // One-shot: applied on the first focused frame, then cleared.
            if (pendingCaret >= 0 && field != null && field.Focused)
            {
                SetCaret(pendingCaret);
                pendingCaret = -1;
            }
            field?.Watch();
            // While writes fail, the status is repolled every frame so the refusal message stays
            // current.
            if (Store.WriteFailed) UpdateFooter();
        }

        static readonly CultureInfo inv = CultureInfo.InvariantCulture;
    }
}
