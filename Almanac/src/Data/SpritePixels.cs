using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Almanac.Data
{
    // Where the ink is on a sprite, worked out by drawing it onto a texture and reading it back.
    // The read goes through a temporary render target and never leaves memory.
    internal static class SpritePixels
    {
        /// <summary>
        /// Entries are never removed, so each sprite stays referenced here for the rest of the
        /// session.
        /// </summary>
        private static readonly Dictionary<Sprite, (float, float)> cache =
            new Dictionary<Sprite, (float, float)>();

        // every sprite is read at most once, including the ones that failed to read

        private static readonly Dictionary<Sprite, RectInt?> bounds = new Dictionary<Sprite, RectInt?>();

        private static readonly Dictionary<Sprite, float> fills = new Dictionary<Sprite, float>();

        // (share drawn, share drawn and not clearly blue) over the sprite's own canvas
        internal static (float drawn, float inner) Shares(Sprite s)
        {
            // A failed read is cached as (-1, -1) too, so it is not retried every frame.
            if (cache.TryGetValue(s, out (float, float) hit)) return hit;

            (float, float) result = (-1f, -1f);
            RenderTexture target = null;
            RenderTexture old = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Texture2D tex = s.texture;
                Rect r = s.textureRect;
                // The cast truncates, and a zero-sized rect is clamped to 1 so the Texture2D size
                // stays valid; e.g. 31.6 wide reads 31 columns.
                int w = Mathf.Max(1, (int)r.width);
                int h = Mathf.Max(1, (int)r.height);
                // ReadPixels only reads the active render target, so the whole texture is first
                // copied onto one.
                target = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, target);
                RenderTexture.active = target;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Copies just the sprite's own rect out of a possibly shared texture, landing at
                // (0, 0).
                read.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                read.Apply();

                Color32[] px = read.GetPixels32();
                int visible = 0;
                int inner = 0;
                foreach (Color32 p in px)
                {
                    // Alpha above 127 counts as drawn, i.e. at least half opaque.
                    if (p.a <= 127) continue;
                    visible++;
                    // Blue counts as blue only when it beats both red and green by more than 40:
                    // (100,100,150) is blue, (100,120,150) is not.
                    if (p.b <= p.r + 40 || p.b <= p.g + 40) inner++;
                }
                // Both shares are over the full rect, transparent pixels included; px.Length is at
                // least 1, so no division by zero.
                result = ((float)visible / px.Length, (float)inner / px.Length);
            }
            catch (Exception) { /* unreadable here: result stays -1 */ }
            finally
            {
                // The previous target is restored before releasing ours, so other rendering does
                // not keep drawing into a released texture.
                RenderTexture.active = old;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (read != null) UnityEngine.Object.Destroy(read);
            }

            cache[s] = result;
            return result;
        }

        // What fraction of the smallest rectangle holding all the visible pixels is drawn at all
        internal static float Fill(Sprite s)
        {
            // Bounds runs first because it is what fills 'fills'. The result is -1 when the sprite
            // is unreadable or has no visible pixel.
            return Bounds(s).HasValue && fills.TryGetValue(s, out float f) ? f : -1f;
        }

        // The smallest rectangle holding every visible pixel, in texture coordinates (y up)
        internal static RectInt? Bounds(Sprite s)
        {
            if (bounds.TryGetValue(s, out RectInt? hit)) return hit;

            RectInt? result = null;
            RenderTexture target = null;
            RenderTexture old = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Texture2D tex = s.texture;
                Rect r = s.textureRect;
                int w = Mathf.Max(1, (int)r.width);
                int h = Mathf.Max(1, (int)r.height);
                target = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, target);
                RenderTexture.active = target;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                read.Apply();

                Color32[] px = read.GetPixels32();
                // maxX starting at -1 marks "nothing visible" when no pixel passes.
                int minX = w, minY = h, maxX = -1, maxY = -1, count = 0;
                // rows come back bottom up, so y here counts up from the bottom as a RectInt does
                for (int row = 0; row < h; row++)
                {
                    for (int col = 0; col < w; col++)
                    {
                        if (px[row * w + col].a <= 127) continue;
                        count++;
                        if (col < minX) minX = col;
                        if (col > maxX) maxX = col;
                        if (row < minY) minY = row;
                        if (row > maxY) maxY = row;
                    }
                }
                if (maxX >= 0)
                {
                    // Visible pixels spanning columns 2..5 and rows 1..3 give RectInt(2, 1, 4, 3),
                    // area 12; with 9 of them visible, fill is 0.75.
                    result = new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);
                    int area = (maxX - minX + 1) * (maxY - minY + 1);
                    fills[s] = (float)count / area;
                }
            }
            catch (Exception) { /* unreadable here: stays null */ }
            finally
            {
                RenderTexture.active = old;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (read != null) UnityEngine.Object.Destroy(read);
            }

            // A null result is cached as well, so an empty or unreadable sprite is read only once.
            bounds[s] = result;
            return result;
        }

        // A one-line summary of the sprite and its shares, for diagnostics
        internal static string Text(Sprite s)
        {
            (float drawn, float inner) shares = Shares(s);
            // Invariant culture keeps the separators fixed. An unreadable sprite shows -100% in
            // both shares.
            return string.Format(CultureInfo.InvariantCulture, "{0}x{1} tex {2}, visible {3:0}%, inner {4:0}%",
                s.rect.width, s.rect.height,
                s.texture != null ? s.texture.name : "-",
                100f * shares.drawn, 100f * shares.inner);
        }
    }
}
