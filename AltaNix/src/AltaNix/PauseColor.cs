using System;
using BepInEx.Configuration;
using UnityEngine;

namespace AltaNix;

// The colour of the pause symbol on the time wheel, kept as "#RRGGBB" in the config, and the
// palette the symbol is drawn in.
internal static class PauseColor
{
    internal const string Default = "#CA8A50";

    // Null until the Plugin binds it.
    internal static ConfigEntry<string> Entry;

    // Raised after Entry changes, from the hub's colour picker or the config file.
    internal static event Action Changed;

    // The last sample made for the hub's colour picker, destroyed when the next one replaces it.
    private static Sprite preview;

    internal static void Bind(ConfigFile config)
    {
        Entry = config.Bind("General", "PauseColor", Default,
            "Color of the pause symbol on the time wheel, as #RRGGBB.");
        Entry.SettingChanged += (_, _) => MelviRix.Safety.Guard("Pause symbol color", () => Changed?.Invoke());
    }

    // The palette of the configured colour, in the shape of PixelIcon.Bronze.
    internal static Color32[] Current() => Ramp(Entry != null ? Entry.Value : Default);

    // The hub's colour picker shows the pause bars in the colour being picked.
    internal static Sprite Preview(string hex)
    {
        PixelIcon.Destroy(preview);
        return preview = PixelIcon.Create(PixelIcon.Pause, Ramp(hex));
    }

    // The colour becomes the ramp's middle tone, entry 3. The darker tones scale it down and the
    // lighter ones lift it toward white, each by as much as the bronze tone differs from bronze's
    // own middle, so the default gives exactly PixelIcon.Bronze. A text that is no colour gives
    // the bronze ramp.
    private static Color32[] Ramp(string hex)
    {
        if (!ColorUtility.TryParseHtmlString(hex, out Color parsed)) return PixelIcon.Bronze;
        Color32 colour = (Color32)parsed;
        Color32 middle = PixelIcon.Bronze[3];
        var ramp = new Color32[PixelIcon.Bronze.Length];
        for (int i = 0; i < ramp.Length; i++)
        {
            Color32 tone = PixelIcon.Bronze[i];
            ramp[i] = new Color32(Tone(colour.r, tone.r, middle.r), Tone(colour.g, tone.g, middle.g),
                Tone(colour.b, tone.b, middle.b), tone.a);
        }
        return ramp;
    }

    // Example: red 202 in bronze's middle and 108 in its second tone; a colour with red 100 gets
    // 100 * 108 / 202 = 53 there.
    private static byte Tone(int value, int tone, int middle)
        => (byte)(tone <= middle ? value * tone / middle : value + (255 - value) * (tone - middle) / (255 - middle));
}
