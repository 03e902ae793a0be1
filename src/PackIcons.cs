using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Icons for the packs: a material's own icon, outlined, laid over the
    /// embedded bag image - or shown alone on a transparent ground in the
    /// icon-only style. Results are cached per prefab.
    /// </summary>
    internal static class PackIcons
    {
        private const string BagResource = "BagOHeim.bag.png";
        private const int Size = 256;

        // where the material's icon is centred on the bag, y counted from the bottom
        private const int PatchCenterX = 128;
        private const int PatchCenterY = 72;

        // the largest side the icon is fitted to on the bag
        private const int PatchBox = 92;

        // the outline width round the icon on the bag
        private const float PatchBorder = 6f;

        // the icon-only style: a larger fit and outline
        private const int IconOnlyBox = 236;
        private const float IconOnlyBorder = 7f;

        private static Color[] _bag;
        private static readonly Dictionary<string, Sprite> ByPrefab = new Dictionary<string, Sprite>();
        private static readonly Dictionary<Texture, Texture2D> Readable = new Dictionary<Texture, Texture2D>();

        /// <summary>
        /// The pack's icon for a material prefab, or null when the game has no
        /// icon for it. Falls back to the plain game icon when composing fails.
        /// </summary>
        public static Sprite ForPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            // A destroyed cached sprite compares equal to null in Unity, so it is rebuilt instead
            // of returned.
            if (ByPrefab.TryGetValue(prefab, out Sprite cached) && cached != null)
            {
                return cached;
            }
            Sprite icon = GameSprite(prefab);
            if (icon == null)
            {
                return null;
            }
            // the composite is baked into its own sprite + texture; the intermediate copy is then disposable
            Sprite composed = Compose(icon) ?? icon;
            ReleaseCopies(); // the scratch texture; the composite's own texture is exempt
            ByPrefab[prefab] = composed;
            return composed;
        }

        /// <summary>
        /// The item's icon as the game draws it: the first icon of the ObjectDB
        /// item prefab, else the icon of the ZNetScene piece prefab, or null.
        /// </summary>
        public static Sprite GameSprite(string prefab)
        {
            GameObject go = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData.m_shared.m_icons != null
                && item.m_itemData.m_shared.m_icons.Length > 0)
            {
                return item.m_itemData.m_shared.m_icons[0];
            }

            GameObject placed = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece piece = placed != null ? placed.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>
        /// Composes the pack icon from a sprite: the sprite is fitted into its
        /// box, a white outline is drawn round its silhouette, and the sprite is
        /// laid over it - on the bag image, or on a transparent ground in the
        /// icon-only style. Null when it can't be done.
        /// </summary>
        public static Sprite Compose(Sprite patch)
        {
            if (patch == null || patch.texture == null)
            {
                return null;
            }
            // Without a graphics device, Blit and ReadPixels have nothing to work on.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return null; // nothing to read pixels out of
            }
            try
            {
                Color[] bag = BagPixels();
                if (bag == null)
                {
                    return null;
                }
                Texture2D source = ReadableCopy(patch.texture);

                // the sprite's own region - the atlas may hold more than the sprite
                var r = patch.textureRect;
                int ox = Mathf.RoundToInt(r.x), oy = Mathf.RoundToInt(r.y);
                int W = Mathf.RoundToInt(r.width), H = Mathf.RoundToInt(r.height);
                Color[] icon = source.GetPixels(ox, oy, W, H);

                // the icon-only style starts from a transparent ground, the other from the bag
                bool iconOnly = BagOHeimPlugin.IconStyle.Value == PackIconStyle.IconOnly;
                Color[] pixels = iconOnly
                    ? new Color[Size * Size]
                    : (Color[])bag.Clone();

                // the fit: the icon scaled to its box, centred on its spot
                int box = iconOnly ? IconOnlyBox : PatchBox;
                float border = iconOnly ? IconOnlyBorder : PatchBorder;
                int cx = iconOnly ? Size / 2 : PatchCenterX, cy = iconOnly ? Size / 2 : PatchCenterY;

                // Fits the longer side into the box and keeps the aspect ratio; a 64x32 icon in
                // the 92 box becomes 92x46.
                float scale = Mathf.Min(box / (float)W, box / (float)H);
                int fw = Mathf.Max(1, Mathf.RoundToInt(W * scale));
                int fh = Mathf.Max(1, Mathf.RoundToInt(H * scale));
                // The origin is counted from the bottom, matching the bottom-up row order of
                // GetPixels.
                int left = cx - fw / 2, bottom = cy - fh / 2;

                // the fitted icon, bilinear-resized, and its outline set under it
                Color[] fit = new Color[fw * fh];
                for (int y = 0; y < fh; y++)
                    for (int x = 0; x < fw; x++)
                        fit[y * fw + x] = Sample(icon, W, H, (x + 0.5f) / fw * W - 0.5f, (y + 0.5f) / fh * H - 0.5f);

                // Searching one pixel past the border lets the fading edge of the outline reach a
                // full zero.
                int reach = Mathf.CeilToInt(border) + 1;
                for (int v = -reach; v < fh + reach; v++)
                    for (int u = -reach; u < fw + reach; u++)
                    {
                        int px = left + u, py = bottom + v;
                        if (px < 0 || px >= Size || py < 0 || py >= Size)
                        {
                            continue;
                        }
                        // full inside the icon's own silhouette, fading out past it
                        float d = DistanceToIcon(fit, fw, fh, u, v, reach);
                        // The alpha is 1 up to the border width and fades to zero over the next
                        // pixel; with border 6, a distance of 6 gives 0.5 and 7 gives 0.
                        float a = Mathf.Clamp01(border + 0.5f - d);
                        if (a <= 0f)
                        {
                            continue;
                        }
                        pixels[py * Size + px] = Over(new Color(1f, 1f, 1f, a), pixels[py * Size + px]);
                    }
                // The icon is drawn after the outline so the outline stays underneath it.
                for (int v = 0; v < fh; v++)
                    for (int u = 0; u < fw; u++)
                    {
                        int px = left + u, py = bottom + v;
                        if (px < 0 || px >= Size || py < 0 || py >= Size)
                        {
                            continue;
                        }
                        pixels[py * Size + px] = Over(fit[v * fw + u], pixels[py * Size + px]);
                    }

                // Mipmaps with trilinear filtering keep the 256 texture smooth at small inventory
                // sizes.
                Texture2D output = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
                output.SetPixels(pixels);
                output.filterMode = FilterMode.Trilinear;
                output.wrapMode = TextureWrapMode.Clamp;
                output.Apply(true);
                return Sprite.Create(output, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                BagOHeimPlugin.Log.LogWarning(
                    "Couldn't put an icon on the backpack; using the plain game icon. " + e.Message);
                return null;
            }
        }

        // distance in pixels from a point to the nearest opaque pixel of the
        // icon, searched within reach; float.MaxValue when none is that close
        private static float DistanceToIcon(Color[] icon, int w, int h, int x, int y, int reach)
        {
            // Brute force over a square of (2*reach+1)^2 per pixel; pixels with alpha below 0.5 do
            // not count as icon.
            float best = float.MaxValue;
            for (int v = -reach; v <= reach; v++)
            {
                int iy = y + v;
                if (iy < 0 || iy >= h)
                {
                    continue;
                }
                for (int u = -reach; u <= reach; u++)
                {
                    int ix = x + u;
                    if (ix < 0 || ix >= w || icon[iy * w + ix].a < 0.5f)
                    {
                        continue;
                    }
                    best = Mathf.Min(best, Mathf.Sqrt(u * u + v * v));
                }
            }
            return best;
        }

        // the embedded bag image, loaded once; null unless it is Size square
        private static Color[] BagPixels()
        {
            if (_bag != null)
            {
                return _bag;
            }
            using (Stream stream = typeof(PackIcons).Assembly.GetManifestResourceStream(BagResource))
            {
                if (stream == null)
                {
                    BagOHeimPlugin.Log.LogWarning("Missing embedded " + BagResource);
                    return null;
                }
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.LoadImage(data);
                // A bag of the wrong size is not cached, so every call tries loading it again.
                if (texture.width != Size || texture.height != Size)
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                _bag = texture.GetPixels();
                UnityEngine.Object.Destroy(texture);
                return _bag;
            }
        }

        // the sprite's atlas can be one the CPU cannot read directly
        // (compressed format, not readable), so it is copied through the GPU
        private static Texture2D ReadableCopy(Texture texture)
        {
            if (Readable.TryGetValue(texture, out Texture2D cached))
            {
                return cached;
            }
            // Blitting through a temporary render target gives a readable copy of a texture that
            // may be compressed or unreadable.
            RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, target);
                RenderTexture.active = target;
                Texture2D copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                copy.Apply();
                Readable[texture] = copy;
                return copy;
            }
            finally
            {
                // The previous active target is restored even on failure, so other rendering is
                // left as it was.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>Frees the sprite's working copies once the icon is composed - the composite stands on its own texture.</summary>
        public static void ReleaseCopies()
        {
            foreach (Texture2D copy in Readable.Values)
            {
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }
            }
            Readable.Clear();
        }

        private static Color Sample(Color[] pixels, int w, int h, float u, float v)
        {
            u = Mathf.Clamp(u, 0f, w - 1f);
            v = Mathf.Clamp(v, 0f, h - 1f);
            // Coordinates are clamped first, so the neighbours x1 and y1 never run past the last
            // row or column.
            int x0 = Mathf.FloorToInt(u), y0 = Mathf.FloorToInt(v);
            int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
            float fx = u - x0, fy = v - y0;
            Color a = Color.Lerp(pixels[y0 * w + x0], pixels[y0 * w + x1], fx);
            Color b = Color.Lerp(pixels[y1 * w + x0], pixels[y1 * w + x1], fx);
            return Color.Lerp(a, b, fy);
        }

        // straight alpha over
        private static Color Over(Color s, Color d)
        {
            // Colours are divided by the combined alpha, since inputs and output use straight
            // alpha, not premultiplied.
            float a = s.a + d.a * (1f - s.a);
            if (a <= 0f)
            {
                return Color.clear;
            }
            return new Color(
                (s.r * s.a + d.r * d.a * (1f - s.a)) / a,
                (s.g * s.a + d.g * d.a * (1f - s.a)) / a,
                (s.b * s.a + d.b * d.a * (1f - s.a)) / a, a);
        }

    }
}
