using UnityEngine;

namespace AltaNix;

// Small pixel icons drawn in code: a pattern is rows of characters, one per pixel, top row first.
// A digit takes that entry of the palette, and '.' is transparent.
internal static class PixelIcon
{
    // The kit's bronze ramp, darkest first. Entry 3 is the pause colour's default, #CA8A50.
    internal static readonly Color32[] Bronze =
    {
        new Color32(51, 22, 6, 255), new Color32(108, 61, 34, 255),
        new Color32(153, 92, 57, 255), new Color32(202, 138, 80, 255),
        new Color32(229, 169, 99, 255), new Color32(255, 200, 117, 255),
    };

    // The pause bars, 29x27 like the symbol on the time wheel: a dark outline, lit from the upper
    // left.
    internal static readonly string[] Pause =
    {
        ".............................",
        ".............................",
        "...000000000.....000000000...",
        "...055555550.....055555550...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...043333320.....043333320...",
        "...041111110.....041111110...",
        "...000000000.....000000000...",
        ".............................",
        ".............................",
    };

    // The play triangle, the same size, shown while the mouse is over the symbol.
    internal static readonly string[] Play =
    {
        ".............................",
        ".............................",
        "......00.....................",
        "......050....................",
        "......04500..................",
        "......043550.................",
        "......04333500...............",
        "......043333550..............",
        "......04333333500............",
        "......043333333550...........",
        "......04333333333500.........",
        "......043333333333550........",
        "......04333333333333500......",
        "......0433333333333335500....",
        "......04333333333333100......",
        "......043333333333110........",
        "......04333333333100.........",
        "......043333333110...........",
        "......04333333100............",
        "......043333110..............",
        "......04333100...............",
        "......043110.................",
        "......04100..................",
        "......040....................",
        "......00.....................",
        ".............................",
        ".............................",
    };

    internal static Sprite Create(string[] pattern, Color32[] palette)
    {
        // Every row is taken to be as long as the first.
        int width = pattern[0].Length, height = pattern.Length;
        var pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            // Texture row 0 is the bottom, so the rows are read in reverse.
            string row = pattern[height - 1 - y];
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = row[x] == '.' ? new Color32(0, 0, 0, 0) : palette[row[x] - '0'];
        }
        // Point filtering keeps the pixels hard when the icon is scaled. There are no mipmaps.
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            name = "AltaNix_Icon"
        };
        texture.SetPixels32(pixels);
        // The pixels are not read back, so the texture is made no longer readable.
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        sprite.name = "AltaNix_Icon";
        return sprite;
    }

    // Destroys a sprite made by Create together with its texture. Null, or a sprite already
    // destroyed (null under Unity's ==), is skipped.
    internal static void Destroy(Sprite sprite)
    {
        if (sprite == null) return;
        UnityEngine.Object.Destroy(sprite.texture);
        UnityEngine.Object.Destroy(sprite);
    }
}
