using System;
using MelviRix;
using Steamworks;

namespace Almanac.UI
{
    // ui: the Steam on-screen keyboard for gamepad text entry
    // offered only in Big Picture mode or on Steam Deck; the typed text is handed back
    // through the dismissed callback when the player submits it.
    internal static class SteamKeyboard
    {
        /// <summary>
        /// The callback is created once, on the first Open, and held here so it stays registered.
        /// </summary>
        private static Callback<GamepadTextInputDismissed_t> dismissed;
        /// <summary>
        /// There is a single receiver. A second Open replaces the first, and the earlier one is
        /// then never called.
        /// </summary>
        private static Action<string> pending;

        // Steam counts as ready once a frame has run and the manager is initialized
        private static bool SteamReady
        {
            get
            {
                try
                {
                    // Any exception from the Steam types counts as not ready.
                    return UnityEngine.Time.frameCount > 0 && SteamManager.Initialized;
                }
                catch { return false; }
            }
        }

        internal static bool Available
        {
            get
            {
                if (!SteamReady)
                    return false;
                // A failing query counts as not available.
                try { return SteamUtils.IsSteamInBigPictureMode() || SteamUtils.IsSteamRunningOnSteamDeck(); }
                catch { return false; }
            }
        }

        // opens the keyboard; done gets the submitted text when the keyboard closes
        internal static bool Open(string header, string text, int maxLength, bool multiline, Action<string> done)
        {
            if (!SteamReady)
                return false;
            try
            {
                if (dismissed == null)
                    dismissed = Callback<GamepadTextInputDismissed_t>.Create(OnDismissed);
                // A maxLength below 1 is sent as 1, and a null text is sent as empty.
                bool opened = SteamUtils.ShowGamepadTextInput(EGamepadTextInputMode.k_EGamepadTextInputModeNormal,
                    multiline ? EGamepadTextInputLineMode.k_EGamepadTextInputLineModeMultipleLines
                        : EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine,
                    header, (uint)UnityEngine.Mathf.Max(1, maxLength), text ?? "");
                // A failed open also clears any earlier receiver, so a stale dismissal cannot
                // reach it.
                pending = opened ? done : null;
                Diag.Log("Almanac Steam keyboard: " + (opened ? "opened" : "not available (Big Picture or Steam Deck only)") + ".");
                return opened;
            }
            catch (Exception ex)
            {
                Kit.WarnOnce("Almanac.steamkeyboard", "Steam's on-screen keyboard could not be opened: " + ex.Message);
                pending = null;
                return false;
            }
        }

        private static void OnDismissed(GamepadTextInputDismissed_t result)
        {
            Action<string> done = pending;
            // The receiver is cleared before it is called, so a done that reopens the keyboard
            // keeps its new receiver.
            pending = null;
            if (done == null || !result.m_bSubmitted)
                return; // closed without submitting; nothing changes
            Safety.Guard("Almanac", () =>
            {
                uint length = SteamUtils.GetEnteredGamepadTextLength();
                string entered;
                // The buffer is one longer than the text to make room for the terminating null.
                if (SteamUtils.GetEnteredGamepadTextInput(out entered, length + 1u))
                    done(entered ?? "");
            });
        }
    }
}
