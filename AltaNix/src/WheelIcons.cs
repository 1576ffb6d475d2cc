/*
 * Turns fixed, text-encoded 32x32 pictures into Unity sprites on demand. For looks a key up in
 * Data, builds its sprite through Build at most once, and stores the result in made, storing null
 * for a key that is unknown or that failed to build. Build maps each character to a palette colour
 * through Chars, turns the top-first rows into the bottom-first order a texture uses, and uploads
 * the pixels to a point-filtered texture wrapped in a centred sprite. Callers must handle a null
 * return, since For gives null in both of those cases.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelviRix;

// 32x32 px icon stripes for the Settings and the Almanac claim wheel. Decoded
// like the body art. Pixels top row first; one letter per colour, '.' is
// transparent.
internal static class WheelIcons
{
    /// <summary>
    /// Each icon is Size by Size pixels, so every pixel string is read as 32 rows of 32 characters,
    /// 1024 in all. Build throws on a string shorter than that, and For catches the exception.
    /// </summary>
    private const int Size = 32;
    /// <summary>
    /// The position of a character in this string is its colour index. Position 0, the '.', means a
    /// transparent pixel. Position n means palette[n - 1], so a palette can use at most one entry
    /// fewer than this string has characters.
    /// </summary>
    private const string Chars = ".ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&*+-/:;<=>?@^_~";

    /// <summary>
    /// Each key maps to its palette and its pixel string. A palette entry is a packed 0xRRGGBBAA
    /// value, and the letter 'A' picks the first entry, 'B' the second, and so on through Chars.
    /// </summary>
    private static readonly Dictionary<string, (uint[] palette, string pixels)> Data = new Dictionary<string, (uint[], string)>
    {
        { "fenvera.Almanac/almanac",
            (new uint[] { 0x170D0FFF, 0xF4E2BAFF, 0xE2C896FF, 0x563A28FF, 0xFCF2D6FF, 0xC4A06EFF, 0xFFDC78FF, 0x674A31FF, 0x965430FF, 0x783E26FF, 0x582C1EFF, 0xBE3428FF, 0xE25A40FF, 0x96744AFF, 0x8C201EFF },
             "...................................................................................................................................................................................................................................AA......................AA.....ABBAAAA..............AAAABBA....ABCCBBBAAAA......AAAABBBDCBA....ABCCCCCCEEEAAAAAAEEEDDFDCCBAA..AGBCCCCCBBBBBEEHEFDDDBCCCCCBIGA.AJBCFDCBBBBBBBCHBBBBBBBDDDCBKA..AJBCCCDDDFBBBBCHBBBDDDFCCCCBKA..AJBCDCBBBBDDDBCHBDDBBBBBCCCBKA..AJBCCDDDFBBBBBBHBBBBDFBBBCCBKA..AJBCCBBBBDDDDEBHEDDDBBBBBCCBKA..AJBCDDDBBBBBEEBHEEBBBBDDDDCBKA..AJBBBBBFDDDBEEBHEEDDFDBBBBBBJA..AJEBDDBBBBBDFEBHEDEBBBBBDFBEJA..AJEBBBFDDDEEEEBHEEEEDDDDBBBEJA..AJEBBBBBBBDFDEBHEDDFBBBBBBBEJA..AIEBDFDDBEEEEEBHEEEEEBBBBBBEJA..AIJCCCBBDDEEEEBHEEEEEEBBCCCIJA..AIFFFFJBBBBEEEBHEEEBLLMIIFFFJA..AINNNNFFFFJJBBBHBBIILLOFFNNNJA..AGAKKKNNNNFFFFIHIFFFLLONNJJAAGA..A.AAAAAKKNNNNFIFNNNLLLAAAA..A..........AAAAJJNJNJAAMLLA....................AAAAAA.AMLLA............................AALA..............................A........" ) },

        { "fenvera.Almanac/pinsquests",
            (new uint[] { 0x170D0FFF, 0xBE3428FF, 0xE25A40FF, 0xF68C6EFF, 0x8C201EFF, 0xFCF2D6FF, 0xF4E2BAFF, 0xE2C896FF, 0x8C8E96FF, 0x563A28FF, 0xC4A06EFF, 0xE8B23EFF, 0xBA7C24FF, 0xFFDC78FF, 0x331606FF },
             ".............AAA............................ABBCA..........................ABBBBBA........................ABBDBBBEAAAAAA.................AABBBBBBBAFFFFFA...........AAAAAGGCBBBBBBFFGGGHA..........AGGGGGGHHBBBBBGGGGGGHA..........AGHHHHHHHHEBIGGGGGGGHA..........AGHHHHHHHHHHIGGGGGGGHA..........AGHHHHHHHHHGIGGJJKGGGA..........AGHHHHJJJKJJIKJGGGGGGHA.........AGHHHKHHHGGGGGGGGGGGGHA..........AHHHHHHGGGGGGGGGGGGGHA..........AGHHHHGGGGGGGGJJKGGGHA..........AGHHHJJJKJJJKJGGGGGGHA..........AGHHKGGGGGGGGGGGGGGGGA..........AGHHGGGGGGGGGGGGGGGLLLAA........AGHGGGGGGGGGGGJJKLLLMLLNA.......AGGGGJJJKJJJKJGGLLMNNNLLLA......AFGGKGGGGGGGGGGLLNNNAONNLMA.....AFGGGGGGGGGGGGGLMNNNAONNLLA.....AFGGGGGGGGGGGGLLNNNNAONNNLLA....AFGGGJJJKJJJGGLMNNNNAONNNNLA....AFGGKGGGGGGGGFLLNNNNAONNNLLA.....AGGGGGGGGGGFFFLLNNNNNNNNLA......AFGGGGGGGGFFFFNLNNNAONNLLA......AFGGGGGGGGFFFFFLLLNNNNLLA.......AFGGGGGGGFFFFFFFMLLNLLLA........AFGGGGGHGGGGGGGGKALLLAA.........AFHHHHHGAAAAAAAAA.AAA............AAAAAAA..................................................." ) },

        { "fenvera.Almanac/autowalk",
            (new uint[] { 0x170D0FFF, 0xCA8A50FF, 0xE5A963FF, 0x995C39FF, 0x6C3D22FF, 0xFFDE82FF, 0xFFF8D6FF, 0x96643AFF, 0xB6824EFF, 0xFAA03CFF, 0x744A2AFF, 0xD65C26FF, 0x965430FF, 0xB06C3EFF, 0x783E26FF, 0x582C1EFF, 0x52321CFF, 0x341E12FF },
             "......................ABBCCA..........................ACAABA..........................ABBCA..........................ACCBBBA........................ACCDBBBBAA.....................ADDDDDDBBBBA....................ABEEEDDDDDDA.....................ABFFFFFFEA......................ABFFFFFFEA......................ABFFGGFFEA......................ABFGGGGFEA......................ABFGGGGFEA.................AAAA.ABFGGGGGEA................AHHIIAABFFJJGGEA...AAAAAAAA.....AIKHHAABFFLJGGEA..AMMMMMMMMA..AAAAAAA.ABFFGGGGEA..ANNNNNNNNA.AHHIIA..ADDDDDDBBBBA.ANMMNNNNNA.AIKHHA..ABEEEDDDDDDA.AMOOOOOMOA..AAAA....AEDDDDDDBA..AMOOOOMMOA...........AAAAAAAA...AMOPOPMPOA......................AMOOPMPMPA......................AMOMMMMMOA......................AMMMMMMMMAA.....................ANMMMMMMMMNAAAA.................ANMMMMMMMMNNNNNA................ANMMMMMMMNNNNNNA................ANMMMMMMNNNNNNNMA...............ANOOOOOMMMMMMMMMA...............QQQQQQQQQQQKKKKKKA..............KRRRRRRQQQRQQQRQQA..............AAAAAAAAAAAAAAAAA..............." ) },

        { "fenvera.Almanac/waypoint",
            (new uint[] { 0x170D0FFF, 0xCA8A50FF, 0xE5A963FF, 0x995C39FF, 0x6C3D22FF, 0x3E4C80FF, 0x6070A8FF, 0x28325CFF, 0xBE3428FF, 0xE25A40FF, 0x8C201EFF, 0xF68C6EFF, 0xFCECE4FF },
             "........AAAA...........................ABBCCA..........................ACAABA..........................ABBCA..........................ACCBBBA........................ACCDBBBBAA.....................ADDDDDDBBBBA....................ABEEEDDDDDDA.....................ABFFFFGGEA......................ABHHHFFFEA......................ABHGFFFFEA......................ABHGFFFFEA......................ABFFFFFFEA......................ABFFFFFGEA......................ABFFFFGGEA.....AAAAA............ABFFFGGGEA...AAIIIIJAA..........ABHHFFFFEA..AIIIKKKIIJA........ADDDDDDBBBBAAIIKKKIIIIIIA.......ABEEEDDDDDDAIIKKKIIIIIIIKA.......AEDDDDDDBAAIKKLLIIIIMMIIA........AAAAAAAAAIIKKILLIIMMIIIKA...............AIKKIIILLMMIIIIIA...............AIKIIIIIMMIIIIJIA...............AIKIIIILLMMIIJJIA...............AJIIIILLIIMMJJIIA................AIIILLIIIJMMJIA.................AJIIIIIIIJJJIIA..................AIIIIIIJJJIIA....................AKIIIJJIIIA......................AAKIIIIAA.........................AAAAA......................................." ) },

        { "fenvera.BuildTools/desk",
            (new uint[] { 0x170D0FFF, 0x608CCEFF, 0x3E62A8FF, 0x28407CFF, 0xCEE4FAFF, 0x6D6F75FF, 0x525460FF, 0x8C8E96FF, 0x96BEECFF, 0x96643AFF, 0x52321CFF, 0x1A2852FF },
             ".....................................................................................AAAAAA..............AAAAAAAAAAAABBBBBBA.......AAAAAACCCCCCCCCBBBBCCCCDA......ACCCCCCCDDDDDDDCCCCCCCCCDA......ACDDBDDDBDDDBCCCBCCCBCCCBA......ACDDDDDDDDDDCCCCCCCCCCCCDA......ACDDBDDDBDDCEECCBCCCBCCCBA......ACDDDDDDDDCECCECCCCCCCCCDA......ACDDBDDDBCECBCCEBCCCBFFCBA......ACDDDDDCCECCCCCCECCCFFGGCA......ACDDBDCCECCCBCCCBECFFGGFFA......ACDDDCCEECCCCCCCCEECGGFFFFA.....ACDDBCCCECCCBCCCBECCBFFFFFHA.....ADCCCCCECCCIICCCECCBBFFFHHFA....ABCBCCCECCCIICCBEBBBBBFHHFFGA...ABCCCCCECCCIICCCEBBBBBBHFFGFA...ABCBCCCEEEEIIEEEEBBBBBJKFGFA....ABCCCCCCCCCCCCBBBBBBBJKBCAA.....ABCBCCCBCCCBCBBBBBBBJKBBCA......ABCCCCCCCCCBBBBBBBCJKCCCCA......ABCCCCDDDDCCCCCCCCJKAAAAAA.....ADDDDDDDDDDDDDDDDDJKCCCCCCCA....ADLLLDDDDDDDDDDDDJKDDDDCCCDA....ACLLLLLLLLDDDDDDJKDDDDDDDDDA.....AAAAAAAAAAAAAAJKAAAAAAAAAA..................AJKA...........................AJKA...........................AJKA...........................AJKA.............................AA................." ) },

        { "fenvera.BuildTools/flow",
            (new uint[] { 0x170D0FFF, 0xFFDC78FF, 0xE8B23EFF, 0xBA7C24FF, 0xFFF6C4FF, 0x525460FF, 0x6D6F75FF, 0x383944FF, 0x8C8E96FF },
             "........................................................................................................................A..............................ABA.............................ABCA..........AAAAAAAAAAAAAAAAAAABCBA........ACCCCCCCCCCCCCBBBBBBBCBBA.......ACDDCCCCCCCCCCCCCCBBBBBCBA......ABDDDDDDCCCCCCCCCCCCBBCBA........AAAAAAAAAAAAAAAAAAAECCA..........AEA..............AECA..........AEEA..............AEA..........AEECAAAAAAAAAAAAAAAAAAAA......AAEEBBCCCCCCCCCCCCCBBBBBBBA....ABEEBBBCDDCCCCCCCCCCCCCCBBCA.....AABBEBBDDDDDDCCCCCCCCCCCCCA.......ABEBAAAAAAAAAAAAAAAAAAAA.........AEBA.............................ABA.........................AAAAAAAAAAAAAAAAAAAAAAAAAAAA...AFFFFFFFFFFFFFFFFFFGGGGGGGGGGA..AFHGGHGGHGGHGGHGGHGGHGGHGGHGHA..AFHHHHHHFFFFFFFFFFFFFFFFFFFGFA..AFHFFFFFFFFFFFFFFFFFFFGGGGGGFA..AGFFGIFFFFFGIFFFFGGIGGGGGIGGFA..AGHGGGFHHHGGGFFFFGGGFFFGGGFFFA...AAGGGGAAAGGGGAAAGGGGAAGGGGAA.....AIGGGA.AIGGGA.AIGGGAAIGGGA.......AFGA...AFGA...AFGA..AFGA.........AA.....AA.....AA....AA....................................." ) },

        { "fenvera.StorageAccess/chest",
            (new uint[] { 0x170D0FFF, 0x744A2AFF, 0x6D6F75FF, 0x96643AFF, 0x52321CFF, 0xE8B23EFF, 0xFFDC78FF, 0xBA7C24FF, 0x341E12FF, 0x525460FF, 0xB6824EFF, 0x78BA5CFF, 0x488C40FF, 0xB0DE8CFF },
             ".............................................................................................................AAAAAAAAAAAAAAA................ABCBBBBBBBBDDDCDA...............ABCEEBBBBBBBBBCBA..............ADDCBBBBBBBBBDDCDBA.............ADECEEEBFFGBBBBCBBA.............AEECEEEEFFHEBBBCBBA.............AEIJIIIIGFFEEEEJEIA.............AEIJIIIEGFFEEEEJEIA.............AEIJIEEEEEEEEEEJBEA.....AAAAAAAAAEIJEEEEEEEEEEBJBEA....ADCDDDDDDDDDDKKKKCKEEBBBJBEA....ADCBBBBBDDDDDDDDDCBBBBBBJBEA....ADCDDDDDDDDDDDDDDCKEEEEEJEEA...AKKCDDDDDDDDDKKKKKCKDAAAAAAA....AKBCBBBBDDFFGDDDDDCDDA..A.......ABBCBBBBBBFFHBDDDDCDDA.ALA......ABEJEEEEEEGFFBBBBBJBEA.ALMA.....ABEJEEEEEBGFFBBBBBJBEAAALMLA....ABEJEEEBBBBBBBBBBBJBEALLNMLLA...ABEJEBBBBBBBBBBBBBJDBALLMLLLLA..ABEJBBBBBBBBBBBBBDJDBALLLLLMLA..ADBJBBBBBBBBBBBDDDJDBANLLLMLA...ADBJBBBBBBBBBDDDDDJDBANLLMMA....ADBJBBBBBBDDDDDDDDJDBAAANMA.....ADEJEEEEBBBBBBBBBBJBBA.ANA.......AAAAAAAAAAAAAAAAAAAA...A......................................................................................................" ) },

        { "fenvera.AltaNix/continue",
            (new uint[] { 0x170D0FFF, 0xFFDC78FF, 0xBA7C24FF, 0xE8B23EFF, 0xCA8A50FF, 0x995C39FF, 0xE5A963FF, 0x6C3D22FF, 0xE2C896FF, 0xF4E2BAFF, 0xFFF6C4FF, 0x563A28FF, 0xFCF2D6FF, 0xBE3428FF, 0xFFC875FF },
             ".......................................AA............................AABBA..........................ABBBA..........................ABBCCA.........................ABBDCA..........................ABDDCA.........................ABBDCCA...........A.............ABDDDA........AAAAEAAAA.........ABDDDDA.....AAEEEEEFEGGAA.......ABDDBDA....AEEEHHIIIFFEEGA......ABDBBBA...AEEHIIIIIJJJJEEEA.....ABBBBBDA.AEEHIIIIIAJJJJJEEEA....AKBBBBBAAEEHIILIIJAJJJLJJEEFA...AKBBBBBBAEHIIIIIJJAJJJJJJJEEA....ABBBBBBEEIILIIJJJAJJJJJLJJEFA...AKBBBBBEHIIIIJJJJAJJJJJJJJGFA....ABBBBBEHIIIJJJJJAJJJJJJJJGEA.....ADBBBEIIIJJJJJJAJJJJJJJJMGA......AADEEIIAJJJJJJDNJJJJJAMMOEA.......AAFIJJJJJJJJJJNNJJJMMMOA.........AEFJJJJJJJJJJJJNNMMMOOA.........AGFJJJJJJJJJJJJJMMMMOEA.........AGEJJLJJJJJJJJJMMLMMOEA..........AEEJJJJJJJJJJMMMMMOOA...........AGEEJJLJJJJJMMLMMOOEA............AEEEJJJJJAMMMMMOOEA..............AEEEJJJJMMMMMOOEA................AFEEGGMMMOOOOEA..................AAFFEGOOOEEAA.....................AAAAEAAAA...........................A............" ) },

        { "~hub",
            (new uint[] { 0x170D0FFF, 0xCA8A50FF, 0x995C39FF, 0xE5A963FF, 0xFFC875FF, 0x28325CFF, 0x3E4C80FF, 0x1A2042FF, 0xFFDE82FF, 0x6C3D22FF, 0xFFF8D6FF, 0xD65C26FF, 0xFAA03CFF },
             "............AAAAAAAA.....................AAABBBBBBBBAAA.................ABBBBCCCCCCBBDDA..............AABBECCCCCCCBBBEBBAA...........ABBBCCCCCFFFFBBBBBBBDA.........ABBCCCCFFFFGGGFHHBBBBBBA.......ABBCCCFFFGGGGGFFFFFHBBBBCA......ABCCCFFGGGGGGFFFFFFFFBBBBA.....ABBCCFFGGGGGBBDDFFFFFFFBBBBA...ABBCCFFGGGGGGDAABFFFFFFFGBBBCA..ABECCFGGGGGGFBBBDFFFFFFFFBBECA..ABCCFFGGGGGFDDBBBBFFFFFFFGBBBA.ABBCCFGGGGGFBDDDDDDEFFFFFFGBBBBAABCCCFGGGGFFFBIIIIJFFFFFFFFBBDBAABCCFFGGGFFFFBIKKIJFFFFFFFHFDDBAABCCFGGGFFFFFBIKKIJFFFFFFHHFDDBAABCCFGGFFFFFFBIKKIJFFFFFHHHFDDBAABCCFGFFFFFFFBIKKKJFFFFHHHFFDDBAABCBBFFFFFFFFBILMKJFFFHHHHFDDDBAABBBBHFFFFFFFBIKKKJFFHHHHHFDDBBA.ABBBHFFFFFFCCCCCBBBHHHHHFFDDBA..ADEBBFFFFFFBJJCCCCCHHHHHFDDEBA..ADBBBHFFFFFFFFFFFHHHHHHFFDDBBA...ABBBBFFFFFFFFFFHHHHHHFFDDBBA.....ABBBBFFFFFFFFHHHHHHFFDDDBA......ADBBBBGFFFFFHHHHHFFFDDDBBA.......ABBBBBBGGFHHHFFFFDDDDBBA.........ACBBBBBBBFFFFDDDDDBBBA...........AABBEBBBDDDDDDDEBBAA..............ACCBBDDDDDDBBBBA.................AAABBBBBBBBAAA.....................AAAAAAAA............" ) },
    };

    // The sprites built so far, one per key; a key that could not be built
    // holds null.
    private static readonly Dictionary<string, UnityEngine.Sprite> made =
        new Dictionary<string, UnityEngine.Sprite>(StringComparer.Ordinal);

    /// <summary>
    /// Returns the sprite for key, or null when the key is not in Data or its build threw. A null
    /// result is cached too, so a later call with that key skips both the lookup and the build.
    /// </summary>
    internal static Sprite For(string key)
    {
        // Under Unity's overloaded equality, a sprite destroyed after caching compares equal to
        // null. This line then returns a true null instead of the dead object. The entry stays in
        // made, so the key is not built again.
        if (made.TryGetValue(key, out Sprite cached))
            return cached == null ? null : cached;
        // Starts as null, so a key that Data lacks gets null stored for it just like a failed
        // build.
        Sprite sprite = null;
        // Any exception from Build, such as a short pixel string or a character past the end of
        // the palette, is caught here. It is reported with the key and its message, and the key
        // then falls through with a null sprite.
        if (Data.TryGetValue(key, out var pair))
            // Built here rather than at class init, and never more than once
            // per key: a palette that fails to decode must not be retried on
            // every open of the wheel.
            try { sprite = Build(key, pair.palette, pair.pixels); }
            catch (Exception e) { Kit.WarnOnce("MelviRix.wheel.icons", "A wheel icon could not be built (" + key + "): the mod's own icon shows. " + e.Message); }
        // The key is stored on every path, whether the build succeeded, failed, or was never
        // possible. This keeps For from trying a key more than once.
        made[key] = sprite;
        return sprite;
    }

    /// <summary>
    /// Builds one Size by Size sprite from a palette and a pixel string. It does not check its
    /// input, so bad data surfaces as an exception for For to catch.
    /// </summary>
    private static Sprite Build(string key, uint[] palette, string pixels)
    {
        // One Color32 per pixel, laid out row by row from the bottom, which is the order
        // SetPixels32 expects.
        Color32[] colour = new Color32[Size * Size];
        // y counts rows from the top of the pixel string, and x counts columns from the left in
        // both the string and the texture.
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Row y of the string starts at character y * 32. For example, the pixel at x = 5
                // in row 2 is character 69.
                char c = pixels[y * Size + x];
                // A character that is not in Chars gives -1 here. Both -1 and the '.' at index 0
                // fail the test below, so either one leaves the pixel fully transparent.
                int index = Chars.IndexOf(c);
                // An index of n takes palette[n - 1]. An index past the end of the palette throws
                // IndexOutOfRangeException, which For catches. For example, 'B' has index 2 and
                // picks palette[1].
                uint rgba = index > 0 ? palette[index - 1] : 0;
                // Top row first in the string, bottom row first in the texture.
                colour[(Size - 1 - y) * Size + x] = new Color32(
                    (byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
            }

        // A 32x32 RGBA32 texture with no mipmaps, so the icon is drawn only from its one full-size
        // level.
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        // Point filtering keeps each source pixel a sharp square when the icon is scaled, instead
        // of blending neighbouring colours.
        texture.filterMode = FilterMode.Point;
        // Clamping stops sampling at an edge from wrapping around to the opposite side, which
        // could otherwise leave a faint line from the far edge.
        texture.wrapMode = TextureWrapMode.Clamp;
        // The key is included in the texture name, so each icon's texture can be told apart by
        // name.
        texture.name = "fenvera_wheel_" + key;
        // Takes all 1024 colours at once. The array length must equal the texture's pixel count,
        // which holds because both come from Size.
        texture.SetPixels32(colour);
        // The first argument skips mipmap generation. The second makes the texture no longer
        // readable, so its pixels can't be read back from script after this call.
        texture.Apply(false, true);

        // The sprite covers the whole texture, pivots on its centre, and uses 100 pixels per unit,
        // so a 32-pixel icon is 0.32 units across.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size),
            new Vector2(0.5f, 0.5f), 100f);
        // The sprite carries the same key-based name as its texture.
        sprite.name = "fenvera_wheel_" + key;
        return sprite;
    }
}
