/*
 * Builds two sprites and caches them in static fields: a lantern from an embedded PNG, and a Clear
 * icon that stamps a game close-cross onto a copy of the lantern's pixels. A failure sets a flag,
 * so later calls return at once without retrying or warning again. ClearIcon calls Lantern(null),
 * so if it runs before Lantern is given a game icon, the lantern is built at the fallback 50 ppu.
 */
using System;
using MelviRix;
using UnityEngine;

namespace Almanac.Hud
{
    internal static class WaypointArt
    {
        private const string LanternResource = "waypoint/lantern.png";
        private static Sprite lantern;
        private static bool failed;

        // The waypoint symbol, loaded from the DLL's embedded image.
        internal static Sprite Lantern(Sprite gameIcon)
        {
            // After a failure lantern stays null, so null is returned for good.
            if (lantern != null || failed) return lantern;
            try
            {
                byte[] data = Bytes(LanternResource);
                if (data == null)
                {
                    failed = true;
                    Kit.WarnOnce("Almanac.waypoint.art", "The waypoint symbol is missing from the DLL; the waypoint is off.");
                    return null;
                }
                // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                // image. Point filtering keeps the pixel edges hard.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = Kit.ObjectName("waypoint") };
                if (!ImageConversion.LoadImage(tex, data))
                {
                    failed = true;
                    Kit.WarnOnce("Almanac.waypoint.art", "The waypoint symbol could not be read; the waypoint is off.");
                    return null;
                }
                // The game marker's ppu, so the mark comes out at the size of the game's own marker.
                float ppu = gameIcon != null && gameIcon.pixelsPerUnit > 0f ? gameIcon.pixelsPerUnit : 50f;
                lantern = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
                lantern.name = Kit.ObjectName("waypoint");
                Diag.Log($"Almanac waypoint symbol: {tex.width}x{tex.height} at {ppu} ppu (game marker {(gameIcon != null ? gameIcon.name + " " + gameIcon.rect.size : "-")}).");
                return lantern;
            }
            catch (Exception e)
            {
                failed = true;
                Kit.WarnOnce("Almanac.waypoint.art", "The waypoint symbol could not be made; the waypoint is off. " + e.Message);
                return null;
            }
        }

        // The wheel's Clear icon: the game's own close X, cut down to the mark alone, dropped
        // onto the lantern near its lower right corner. Falls back to the lantern.
        internal static Sprite ClearIcon()
        {
            // After a failure clearIcon is null, so the lantern is returned, which is itself null
            // if the lantern failed.
            if (clearIcon != null || clearFailed) return clearIcon ?? lantern;
            Sprite lan = Lantern(null);
            if (lan == null) return null;
            try
            {
                Sprite close = null;
                // Scans every loaded sprite, and the first exact name match wins.
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (s != null && s.name == "btn_i-close_cross-s") { close = s; break; }
                }
                if (close == null)
                {
                    clearFailed = true;
                    Diag.Log("Almanac waypoint: no close sprite for the wheel's Clear icon; the lantern is used.");
                    return lan;
                }
                Texture2D lanTex = lan.texture;
                int w = lanTex.width, h = lanTex.height;

                // The close sprite's texture may not be readable, so its pixels are read back
                // from a render texture copy instead.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = Kit.ObjectName("waypoint_clear")
                };
                // Starts from a full copy of the lantern's pixels. A texture filled by LoadImage
                // stays readable, so GetPixels32 works on it.
                tex.SetPixels32(lanTex.GetPixels32());
                Rect r = close.textureRect;
                // The blit covers the whole source texture because the sprite may sit in an atlas;
                // textureRect then picks out its region.
                var rt = RenderTexture.GetTemporary(close.texture.width, close.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(close.texture, rt);
                // ReadPixels reads from the active render texture, so the previous one is saved
                // and restored afterwards.
                RenderTexture prevActive = RenderTexture.active;
                RenderTexture.active = rt;
                int cw = Mathf.RoundToInt(r.width), ch = Mathf.RoundToInt(r.height);
                var cross = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
                cross.ReadPixels(new Rect(r.x, r.y, cw, ch), 0, 0);
                cross.Apply();
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(rt);

                // Places the cross 6 px in from the right edge and 5 px up from the bottom. For
                // example, a 32 px lantern with a 12 px cross gives offX 14, so the cross fills
                // columns 14 to 25.
                int offX = w - cw - 6, offY = 5;

                var dst = tex;
                for (int sy = 0; sy < ch; sy++)
                {
                    for (int sx = 0; sx < cw; sx++)
                    {
                        var c = cross.GetPixel(sx, sy);
                        // Fully or nearly transparent cross pixels leave the lantern untouched.
                        if (c.a <= 0.01f) continue;
                        int dx = offX + sx, dy = offY + sy;
                        // Only left and top can overflow. dx is at most w-7 and dy is at least 5,
                        // so clipping happens only when cw exceeds w-6 or ch+5 exceeds h.
                        if (dx < 0 || dy >= h) continue;
                        var bg = dst.GetPixel(dx, dy);
                        // Colour moves from the background toward the opaque cross colour by the
                        // cross alpha, and alpha takes the larger of the two. For example, a
                        // half-alpha cross pixel over a clear pixel comes out half strength at
                        // alpha 0.5.
                        var outc = Color.Lerp(bg, new Color(c.r, c.g, c.b, 1f), c.a);
                        outc.a = Mathf.Max(bg.a, c.a);
                        dst.SetPixel(dx, dy, outc);
                    }
                }
                dst.Apply();
                // The cross texture was only a pixel source; dst is kept as the sprite's texture.
                UnityEngine.Object.Destroy(cross);
                // Uses the lantern's ppu so both icons draw at the same size.
                clearIcon = Sprite.Create(dst, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), lan.pixelsPerUnit);
                clearIcon.name = Kit.ObjectName("waypoint_clear");
                Diag.Log($"Almanac waypoint: Clear icon made ({w}x{h}, close mark {cw}x{ch} at {offX},{offY}).");
                return clearIcon;
            }
            catch (Exception e)
            {
                clearFailed = true;
                Kit.WarnOnce("Almanac.waypoint.clearicon", "The wheel's Clear waypoint icon could not be made; the lantern is used. " + e.Message);
                return lan;
            }
        }

        private static bool clearFailed;
        private static Sprite clearIcon;

        /// <summary>
        /// Returns null when no resource has that name. Read may return fewer bytes than asked, so
        /// it loops until the buffer is full or the stream ends.
        /// </summary>
        private static byte[] Bytes(string name)
        {
            using (var s = typeof(WaypointArt).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var b = new byte[s.Length];
                int o = 0;
                while (o < b.Length)
                {
                    int n = s.Read(b, o, b.Length - o);
                    if (n <= 0) break;
                    o += n;
                }
                return b;
            }
        }
    }
}
