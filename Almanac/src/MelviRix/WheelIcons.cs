/*
 * Turns hand-written pixel art into Unity sprites for wheel entries on demand and caches each
 * result by key. For looks the key up in the fixed Data table, builds a 32x32 texture with Build
 * and stores the sprite. When the key is unknown or building throws, it stores null instead, so
 * each key is attempted only once. Build maps each character of the row string through Chars to a
 * palette entry and unpacks it as RGBA. It then flips the rows into Unity's bottom-up order and
 * wraps the point-filtered texture in a centred sprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelviRix
{
    // 32-pixel icons for the wheel's entries, under the key "mod.guid/entry". Each is built from a palette and a row string, one character per pixel, '.' being transparent.
    internal static class WheelIcons
    {
        /// <summary>
        /// Icons are square. Build reads exactly Size*Size = 1024 characters from a row string and
        /// sizes the pixel array, texture and sprite rectangle from this value.
        /// </summary>
        private const int Size = 32;
        /// <summary>
        /// A character's position in this string is its palette code. '.' at index 0 means
        /// transparent, 'A' at index 1 takes palette[0], 'B' takes palette[1], and so on. The
        /// string holds 82 characters, so a palette can use at most 81 entries; a palette of 15
        /// entries, for instance, covers 'A' through 'O'.
        /// </summary>
        private const string Chars = ".ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&*+-/:;<=>?@^_~";

        /// <summary>
        /// Each value pairs a palette of colours packed as 0xRRGGBBAA with one string of 1024 pixel
        /// characters, row after row from the top of the icon. A character whose code exceeds the
        /// palette length, or a string shorter than 1024, makes Build throw, and For catches that.
        /// </summary>
        private static readonly Dictionary<string, (uint[] Palette, string Rows)> Data = new Dictionary<string, (uint[], string)>
        {
            // Keys follow the "owner/entry" form, and "~hub" is looked up the same way. The
            // default string comparer makes lookups exact and case-sensitive.
            ["fenvera.Almanac/almanac"] = (new uint[] { 0x170D0FFF, 0xF4E2BAFF, 0xE2C896FF, 0x563A28FF, 0xFCF2D6FF, 0xC4A06EFF, 0xFFDC78FF, 0x674A31FF, 0x965430FF, 0x783E26FF, 0x582C1EFF, 0xBE3428FF, 0xE25A40FF, 0x96744AFF, 0x8C201EFF }, "...................................................................................................................................................................................................................................AA......................AA.....ABBAAAA..............AAAABBA....ABCCBBBAAAA......AAAABBBDCBA....ABCCCCCCEEEAAAAAAEEEDDFDCCBAA..AGBCCCCCBBBBBEEHEFDDDBCCCCCBIGA.AJBCFDCBBBBBBBCHBBBBBBBDDDCBKA..AJBCCCDDDFBBBBCHBBBDDDFCCCCBKA..AJBCDCBBBBDDDBCHBDDBBBBBCCCBKA..AJBCCDDDFBBBBBBHBBBBDFBBBCCBKA..AJBCCBBBBDDDDEBHEDDDBBBBBCCBKA..AJBCDDDBBBBBEEBHEEBBBBDDDDCBKA..AJBBBBBFDDDBEEBHEEDDFDBBBBBBJA..AJEBDDBBBBBDFEBHEDEBBBBBDFBEJA..AJEBBBFDDDEEEEBHEEEEDDDDBBBEJA..AJEBBBBBBBDFDEBHEDDFBBBBBBBEJA..AIEBDFDDBEEEEEBHEEEEEBBBBBBEJA..AIJCCCBBDDEEEEBHEEEEEEBBCCCIJA..AIFFFFJBBBBEEEBHEEEBLLMIIFFFJA..AINNNNFFFFJJBBBHBBIILLOFFNNNJA..AGAKKKNNNNFFFFIHIFFFLLONNJJAAGA..A.AAAAAKKNNNNFIFNNNLLLAAAA..A..........AAAAJJNJNJAAMLLA....................AAAAAA.AMLLA............................AALA..............................A........" ),
            ["fenvera.Almanac/pinsquests"] = (new uint[] { 0x170D0FFF, 0xBE3428FF, 0xE25A40FF, 0xF68C6EFF, 0x8C201EFF, 0xFCF2D6FF, 0xF4E2BAFF, 0xE2C896FF, 0x8C8E96FF, 0x563A28FF, 0xC4A06EFF, 0xE8B23EFF, 0xBA7C24FF, 0xFFDC78FF, 0x331606FF }, ".............AAA............................ABBCA..........................ABBBBBA........................ABBDBBBEAAAAAA.................AABBBBBBBAFFFFFA...........AAAAAGGCBBBBBBFFGGGHA..........AGGGGGGHHBBBBBGGGGGGHA..........AGHHHHHHHHEBIGGGGGGGHA..........AGHHHHHHHHHHIGGGGGGGHA..........AGHHHHHHHHHGIGGJJKGGGA..........AGHHHHJJJKJJIKJGGGGGGHA.........AGHHHKHHHGGGGGGGGGGGGHA..........AHHHHHHGGGGGGGGGGGGGHA..........AGHHHHGGGGGGGGJJKGGGHA..........AGHHHJJJKJJJKJGGGGGGHA..........AGHHKGGGGGGGGGGGGGGGGA..........AGHHGGGGGGGGGGGGGGGLLLAA........AGHGGGGGGGGGGGJJKLLLMLLNA.......AGGGGJJJKJJJKJGGLLMNNNLLLA......AFGGKGGGGGGGGGGLLNNNAONNLMA.....AFGGGGGGGGGGGGGLMNNNAONNLLA.....AFGGGGGGGGGGGGLLNNNNAONNNLLA....AFGGGJJJKJJJGGLMNNNNAONNNNLA....AFGGKGGGGGGGGFLLNNNNAONNNLLA.....AGGGGGGGGGGFFFLLNNNNNNNNLA......AFGGGGGGGGFFFFNLNNNAONNLLA......AFGGGGGGGGFFFFFLLLNNNNLLA.......AFGGGGGGGFFFFFFFMLLNLLLA........AFGGGGGHGGGGGGGGKALLLAA.........AFHHHHHGAAAAAAAAA.AAA............AAAAAAA..................................................." ),
            ["fenvera.Almanac/autowalk"] = (new uint[] { 0x170D0FFF, 0xCA8A50FF, 0xE5A963FF, 0x995C39FF, 0x6C3D22FF, 0xFFDE82FF, 0xFFF8D6FF, 0x96643AFF, 0xB6824EFF, 0xFAA03CFF, 0x744A2AFF, 0xD65C26FF, 0x965430FF, 0xB06C3EFF, 0x783E26FF, 0x582C1EFF, 0x52321CFF, 0x341E12FF }, "......................ABBCCA..........................ACAABA..........................ABBCA..........................ACCBBBA........................ACCDBBBBAA.....................ADDDDDDBBBBA....................ABEEEDDDDDDA.....................ABFFFFFFEA......................ABFFFFFFEA......................ABFFGGFFEA......................ABFGGGGFEA......................ABFGGGGFEA.................AAAA.ABFGGGGGEA................AHHIIAABFFJJGGEA...AAAAAAAA.....AIKHHAABFFLJGGEA..AMMMMMMMMA..AAAAAAA.ABFFGGGGEA..ANNNNNNNNA.AHHIIA..ADDDDDDBBBBA.ANMMNNNNNA.AIKHHA..ABEEEDDDDDDA.AMOOOOOMOA..AAAA....AEDDDDDDBA..AMOOOOMMOA...........AAAAAAAA...AMOPOPMPOA......................AMOOPMPMPA......................AMOMMMMMOA......................AMMMMMMMMAA.....................ANMMMMMMMMNAAAA.................ANMMMMMMMMNNNNNA................ANMMMMMMMNNNNNNA................ANMMMMMMNNNNNNNMA...............ANOOOOOMMMMMMMMMA...............QQQQQQQQQQQKKKKKKA..............KRRRRRRQQQRQQQRQQA..............AAAAAAAAAAAAAAAAA..............." ),
            ["fenvera.Almanac/waypoint"] = (new uint[] { 0x170D0FFF, 0xCA8A50FF, 0xE5A963FF, 0x995C39FF, 0x6C3D22FF, 0x3E4C80FF, 0x6070A8FF, 0x28325CFF, 0xBE3428FF, 0xE25A40FF, 0x8C201EFF, 0xF68C6EFF, 0xFCECE4FF }, "........AAAA...........................ABBCCA..........................ACAABA..........................ABBCA..........................ACCBBBA........................ACCDBBBBAA.....................ADDDDDDBBBBA....................ABEEEDDDDDDA.....................ABFFFFGGEA......................ABHHHFFFEA......................ABHGFFFFEA......................ABHGFFFFEA......................ABFFFFFFEA......................ABFFFFFGEA......................ABFFFFGGEA.....AAAAA............ABFFFGGGEA...AAIIIIJAA..........ABHHFFFFEA..AIIIKKKIIJA........ADDDDDDBBBBAAIIKKKIIIIIIA.......ABEEEDDDDDDAIIKKKIIIIIIIKA.......AEDDDDDDBAAIKKLLIIIIMMIIA........AAAAAAAAAIIKKILLIIMMIIIKA...............AIKKIIILLMMIIIIIA...............AIKIIIIIMMIIIIJIA...............AIKIIIILLMMIIJJIA...............AJIIIILLIIMMJJIIA................AIIILLIIIJMMJIA.................AJIIIIIIIJJJIIA..................AIIIIIIJJJIIA....................AKIIIJJIIIA......................AAKIIIIAA.........................AAAAA......................................." ),
            ["fenvera.BuildTools/desk"] = (new uint[] { 0x170D0FFF, 0x608CCEFF, 0x3E62A8FF, 0x28407CFF, 0xCEE4FAFF, 0x6D6F75FF, 0x525460FF, 0x8C8E96FF, 0x96BEECFF, 0x96643AFF, 0x52321CFF, 0x1A2852FF }, ".....................................................................................AAAAAA..............AAAAAAAAAAAABBBBBBA.......AAAAAACCCCCCCCCBBBBCCCCDA......ACCCCCCCDDDDDDDCCCCCCCCCDA......ACDDBDDDBDDDBCCCBCCCBCCCBA......ACDDDDDDDDDDCCCCCCCCCCCCDA......ACDDBDDDBDDCEECCBCCCBCCCBA......ACDDDDDDDDCECCECCCCCCCCCDA......ACDDBDDDBCECBCCEBCCCBFFCBA......ACDDDDDCCECCCCCCECCCFFGGCA......ACDDBDCCECCCBCCCBECFFGGFFA......ACDDDCCEECCCCCCCCEECGGFFFFA.....ACDDBCCCECCCBCCCBECCBFFFFFHA.....ADCCCCCECCCIICCCECCBBFFFHHFA....ABCBCCCECCCIICCBEBBBBBFHHFFGA...ABCCCCCECCCIICCCEBBBBBBHFFGFA...ABCBCCCEEEEIIEEEEBBBBBJKFGFA....ABCCCCCCCCCCCCBBBBBBBJKBCAA.....ABCBCCCBCCCBCBBBBBBBJKBBCA......ABCCCCCCCCCBBBBBBBCJKCCCCA......ABCCCCDDDDCCCCCCCCJKAAAAAA.....ADDDDDDDDDDDDDDDDDJKCCCCCCCA....ADLLLDDDDDDDDDDDDJKDDDDCCCDA....ACLLLLLLLLDDDDDDJKDDDDDDDDDA.....AAAAAAAAAAAAAAJKAAAAAAAAAA..................AJKA...........................AJKA...........................AJKA...........................AJKA.............................AA................." ),
            ["fenvera.BuildTools/flow"] = (new uint[] { 0x170D0FFF, 0xFFDC78FF, 0xE8B23EFF, 0xBA7C24FF, 0xFFF6C4FF, 0x525460FF, 0x6D6F75FF, 0x383944FF, 0x8C8E96FF }, "........................................................................................................................A..............................ABA.............................ABCA..........AAAAAAAAAAAAAAAAAAABCBA........ACCCCCCCCCCCCCBBBBBBBCBBA.......ACDDCCCCCCCCCCCCCCBBBBBCBA......ABDDDDDDCCCCCCCCCCCCBBCBA........AAAAAAAAAAAAAAAAAAAECCA..........AEA..............AECA..........AEEA..............AEA..........AEECAAAAAAAAAAAAAAAAAAAA......AAEEBBCCCCCCCCCCCCCBBBBBBBA....ABEEBBBCDDCCCCCCCCCCCCCCBBCA.....AABBEBBDDDDDDCCCCCCCCCCCCCA.......ABEBAAAAAAAAAAAAAAAAAAAA.........AEBA.............................ABA.........................AAAAAAAAAAAAAAAAAAAAAAAAAAAA...AFFFFFFFFFFFFFFFFFFGGGGGGGGGGA..AFHGGHGGHGGHGGHGGHGGHGGHGGHGHA..AFHHHHHHFFFFFFFFFFFFFFFFFFFGFA..AFHFFFFFFFFFFFFFFFFFFFGGGGGGFA..AGFFGIFFFFFGIFFFFGGIGGGGGIGGFA..AGHGGGFHHHGGGFFFFGGGFFFGGGFFFA...AAGGGGAAAGGGGAAAGGGGAAGGGGAA.....AIGGGA.AIGGGA.AIGGGAAIGGGA.......AFGA...AFGA...AFGA..AFGA.........AA.....AA.....AA....AA....................................." ),
            ["fenvera.StorageAccess/chest"] = (new uint[] { 0x170D0FFF, 0x744A2AFF, 0x6D6F75FF, 0x96643AFF, 0x52321CFF, 0xE8B23EFF, 0xFFDC78FF, 0xBA7C24FF, 0x341E12FF, 0x525460FF, 0xB6824EFF, 0x78BA5CFF, 0x488C40FF, 0xB0DE8CFF }, ".............................................................................................................AAAAAAAAAAAAAAA................ABCBBBBBBBBDDDCDA...............ABCEEBBBBBBBBBCBA..............ADDCBBBBBBBBBDDCDBA.............ADECEEEBFFGBBBBCBBA.............AEECEEEEFFHEBBBCBBA.............AEIJIIIIGFFEEEEJEIA.............AEIJIIIEGFFEEEEJEIA.............AEIJIEEEEEEEEEEJBEA.....AAAAAAAAAEIJEEEEEEEEEEBJBEA....ADCDDDDDDDDDDKKKKCKEEBBBJBEA....ADCBBBBBDDDDDDDDDCBBBBBBJBEA....ADCDDDDDDDDDDDDDDCKEEEEEJEEA...AKKCDDDDDDDDDKKKKKCKDAAAAAAA....AKBCBBBBDDFFGDDDDDCDDA..A.......ABBCBBBBBBFFHBDDDDCDDA.ALA......ABEJEEEEEEGFFBBBBBJBEA.ALMA.....ABEJEEEEEBGFFBBBBBJBEAAALMLA....ABEJEEEBBBBBBBBBBBJBEALLNMLLA...ABEJEBBBBBBBBBBBBBJDBALLMLLLLA..ABEJBBBBBBBBBBBBBDJDBALLLLLMLA..ADBJBBBBBBBBBBBDDDJDBANLLLMLA...ADBJBBBBBBBBBDDDDDJDBANLLMMA....ADBJBBBBBBDDDDDDDDJDBAAANMA.....ADEJEEEEBBBBBBBBBBJBBA.ANA.......AAAAAAAAAAAAAAAAAAAA...A......................................................................................................" ),
            ["fenvera.AltaNix/continue"] = (new uint[] { 0x170D0FFF, 0xFFDC78FF, 0xBA7C24FF, 0xE8B23EFF, 0xCA8A50FF, 0x995C39FF, 0xE5A963FF, 0x6C3D22FF, 0xE2C896FF, 0xF4E2BAFF, 0xFFF6C4FF, 0x563A28FF, 0xFCF2D6FF, 0xBE3428FF, 0xFFC875FF }, ".......................................AA............................AABBA..........................ABBBA..........................ABBCCA.........................ABBDCA..........................ABDDCA.........................ABBDCCA...........A.............ABDDDA........AAAAEAAAA.........ABDDDDA.....AAEEEEEFEGGAA.......ABDDBDA....AEEEHHIIIFFEEGA......ABDBBBA...AEEHIIIIIJJJJEEEA.....ABBBBBDA.AEEHIIIIIAJJJJJEEEA....AKBBBBBAAEEHIILIIJAJJJLJJEEFA...AKBBBBBBAEHIIIIIJJAJJJJJJJEEA....ABBBBBBEEIILIIJJJAJJJJJLJJEFA...AKBBBBBEHIIIIJJJJAJJJJJJJJGFA....ABBBBBEHIIIJJJJJAJJJJJJJJGEA.....ADBBBEIIIJJJJJJAJJJJJJJJMGA......AADEEIIAJJJJJJDNJJJJJAMMOEA.......AAFIJJJJJJJJJJNNJJJMMMOA.........AEFJJJJJJJJJJJJNNMMMOOA.........AGFJJJJJJJJJJJJJMMMMOEA.........AGEJJLJJJJJJJJJMMLMMOEA..........AEEJJJJJJJJJJMMMMMOOA...........AGEEJJLJJJJJMMLMMOOEA............AEEEJJJJJAMMMMMOOEA..............AEEEJJJJMMMMMOOEA................AFEEGGMMMOOOOEA..................AAFFEGOOOEEAA.....................AAAAEAAAA...........................A............" ),
            ["~hub"] = (new uint[] { 0x170D0FFF, 0xCA8A50FF, 0x995C39FF, 0xE5A963FF, 0xFFC875FF, 0x28325CFF, 0x3E4C80FF, 0x1A2042FF, 0xFFDE82FF, 0x6C3D22FF, 0xFFF8D6FF, 0xD65C26FF, 0xFAA03CFF }, "............AAAAAAAA.....................AAABBBBBBBBAAA.................ABBBBCCCCCCBBDDA..............AABBECCCCCCCBBBEBBAA...........ABBBCCCCCFFFFBBBBBBBDA.........ABBCCCCFFFFGGGFHHBBBBBBA.......ABBCCCFFFGGGGGFFFFFHBBBBCA......ABCCCFFGGGGGGFFFFFFFFBBBBA.....ABBCCFFGGGGGBBDDFFFFFFFBBBBA...ABBCCFFGGGGGGDAABFFFFFFFGBBBCA..ABECCFGGGGGGFBBBDFFFFFFFFBBECA..ABCCFFGGGGGFDDBBBBFFFFFFFGBBBA.ABBCCFGGGGGFBDDDDDDEFFFFFFGBBBBAABCCCFGGGGFFFBIIIIJFFFFFFFFBBDBAABCCFFGGGFFFFBIKKIJFFFFFFFHFDDBAABCCFGGGFFFFFBIKKIJFFFFFFHHFDDBAABCCFGGFFFFFFBIKKIJFFFFFHHHFDDBAABCCFGFFFFFFFBIKKKJFFFFHHHFFDDBAABCBBFFFFFFFFBILMKJFFFHHHHFDDDBAABBBBHFFFFFFFBIKKKJFFHHHHHFDDBBA.ABBBHFFFFFFCCCCCBBBHHHHHFFDDBA..ADEBBFFFFFFBJJCCCCCHHHHHFDDEBA..ADBBBHFFFFFFFFFFFHHHHHHFFDDBBA...ABBBBFFFFFFFFFFHHHHHHFFDDBBA.....ABBBBFFFFFFFFHHHHHHFFDDDBA......ADBBBBGFFFFFHHHHHFFFDDDBBA.......ABBBBBBGGFHHHFFFFDDDDBBA.........ACBBBBBBBFFFFDDDDDBBBA...........AABBEBBBDDDDDDDEBBAA..............ACCBBDDDDDDBBBBA.................AAABBBBBBBBAAA.....................AAAAAAAA............" ),
        };

        // One cache entry per key ever asked for, including the misses, so each icon is built once per key and a key with no data costs a dictionary lookup afterwards.
        private static readonly Dictionary<string, Sprite> made = new(StringComparer.Ordinal);

        /// <summary>
        /// Returns the cached sprite, or builds it on first request. A null result means there is
        /// no icon for the key, either because Data has no entry or because building failed.
        /// </summary>
        internal static Sprite For(string key)
        {
            // Unity overloads == for its objects, so a sprite that has been destroyed compares
            // equal to null. In that case this line hands callers a true null instead of the
            // destroyed object.
            if (made.TryGetValue(key, out var sprite)) return sprite != null ? sprite : null;
            Sprite built = null;
            // A key without data skips building and is cached as null below.
            if (Data.TryGetValue(key, out var data))
                try { built = Build(key, data.Palette, data.Rows); }
                catch (Exception ex) { Kit.WarnOnce("MelviRix.wheel.icons", "A wheel icon could not be built (" + key + "): the mod's own icon shows. " + ex.Message); }
            // Stored whether or not building succeeded, so a failing icon is not retried and the
            // warning call is reached only once per key.
            made[key] = built;
            return built;
        }

        /// <summary>
        /// The key is used only to name the texture and the sprite.
        /// </summary>
        private static Sprite Build(string key, uint[] palette, string pixels)
        {
            // SetPixels32 expects this array row by row from the bottom of the texture upward,
            // left to right within a row.
            var colors = new Color32[Size * Size];
            for (var y = 0; y < Size; y++)
                for (var x = 0; x < Size; x++)
                {
                    // Reads the string in row-major order, with y counting rows from the top. A
                    // character missing from Chars gives -1 and, like '.', falls through to
                    // transparent below.
                    var d = Chars.IndexOf(pixels[y * Size + x]);
                    // 0 unpacks to four zero bytes, which is fully transparent. For example, 'C'
                    // has index 3 and takes palette[2].
                    var v = d > 0 ? palette[d - 1] : 0;
                    // The shifts split 0xRRGGBBAA into bytes; 0x11223344 gives R 0x11, G 0x22, B
                    // 0x33 and A 0x44. Size-1-y flips the row, so the string's first row (y 0)
                    // lands in texture row 31, which is the top in Unity's bottom-up layout.
                    colors[(Size - 1 - y) * Size + x] = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
                }
            // RGBA32 matches Color32 one to one, and false means no mipmaps. Point filtering keeps
            // each source pixel a hard square when the icon is scaled, and Clamp stops the
            // opposite edge from bleeding in at the border.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "fenvera_wheel_" + key };
            tex.SetPixels32(colors);
            // Uploads the pixels without generating mipmaps. The second argument releases the
            // CPU-side copy, so the texture cannot be read or edited from script afterwards.
            tex.Apply(false, true);
            // Uses the whole texture with a centred pivot. At 100 pixels per unit the icon is 0.32
            // units across. Extrude 0 and FullRect give a plain quad rather than a mesh fitted to
            // the opaque pixels.
            var sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = "fenvera_wheel_" + key;
            return sprite;
        }
    }
}
