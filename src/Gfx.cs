/*
 * Builds the overlay's sprites and provides small helpers for creating UI objects. Init draws
 * three rounded-card textures (fill, ring and glow) from a signed distance function. It then loads
 * embedded PNG resources whose names start with "mob.", "up." or "ui." into lookup tables, and
 * finally loads PNGs from the user icon folder. Mob keys pass through MobDb.Norm, so Mob can match
 * a track by its display name or its table name. The UI helpers create RectTransform nodes, images
 * and text labels under a given parent, and set each image and label to ignore raycasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTracker
{
    internal static class Gfx
    {
        /// <summary>
        /// Init sets Fill, Ring and Glow. Flex is set only when a "ui." resource with the key
        /// "flex" decodes; otherwise it stays null.
        /// </summary>
        public static Sprite Fill, Ring, Glow, Flex;
        /// <summary>
        /// Mob icons are keyed by the normalized name. Upgrade icons and their colors are keyed by
        /// the raw key, so the resource up.Health.png is stored under "Health".
        /// </summary>
        public static readonly Dictionary<string, Sprite> Mobs = new Dictionary<string, Sprite>();
        public static readonly Dictionary<string, Sprite> Ups = new Dictionary<string, Sprite>();
        public static readonly Dictionary<string, Color> UpColors = new Dictionary<string, Color>();

        /// <summary>
        /// Reads every third pixel and skips any pixel that is translucent (alpha below 160), dark
        /// (brightest channel below 0.35) or greyish (channel spread below 30% of the brightest
        /// channel). The remaining pixels are averaged with the squared spread as weight, so vivid
        /// pixels dominate. For example, (255,0,0) has weight 1, while (200,150,150) has spread
        /// 0.196, which is under 0.235, so it is skipped.
        /// </summary>
        static Color MainColor(Texture2D tex)
        {
            var px = tex.GetPixels32();
            float r = 0, g = 0, b = 0, w = 0;
            for (int i = 0; i < px.Length; i += 3)
            {
                var p = px[i];
                if (p.a < 160) continue;
                float mx = Mathf.Max(p.r, Mathf.Max(p.g, p.b)) / 255f;
                float mn = Mathf.Min(p.r, Mathf.Min(p.g, p.b)) / 255f;
                if (mx < 0.35f || mx - mn < 0.3f * mx) continue;
                float wt = (mx - mn) * (mx - mn);
                r += p.r * wt; g += p.g * wt; b += p.b * wt; w += wt;
            }
            // When no pixel qualifies, the result is a light grey instead of a division by zero.
            if (w <= 0f) return new Color(0.8f, 0.8f, 0.8f);
            var c = new Color(r / w / 255f, g / w / 255f, b / w / 255f);
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Saturation is raised by 15% (capped at 1) and brightness is forced to full, so chips
            // get a bright tint whatever the icon's shading.
            return Color.HSVToRGB(h, Mathf.Clamp01(s * 1.15f), 1f);
        }

        /// <summary>
        /// Returns the signed distance from a point to a square centred on the origin with
        /// half-size `half` and corner radius `r`; the value is negative inside. With half 32 and r
        /// 14, the centre gives -32 and the point (32,0) gives 0, which is exactly on the edge.
        /// </summary>
        static float RoundedSdf(float px, float py, float half, float r)
        {
            float x = Mathf.Abs(px) - (half - r), y = Mathf.Abs(py) - (half - r);
            float ox = Mathf.Max(x, 0f), oy = Mathf.Max(y, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(x, y), 0f) - r;
        }

        /// <summary>Rounded card with antialiasing: fill, outer ring, or soft glow behind.</summary>
        static Sprite Make(int size, float radius, float ring, float glow, int border)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // The shape is shrunk by the glow width so the falloff fits inside the texture. For
            // Glow, 96/2 - 16 = 32, which matches the 64-pixel Fill card.
            float half = size / 2f - glow;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Samples at pixel centres, measured from the texture centre, so the card is
                    // symmetric.
                    float d = RoundedSdf(x + 0.5f - size / 2f, y + 0.5f - size / 2f, half, radius);
                    float o;
                    // Glow is opaque inside and fades to zero at `glow` pixels outside, with
                    // exponent 2.2. Ring multiplies the outer edge by an inner edge `ring` pixels
                    // in; with ring 3.5, d = -2 gives 1 and d = -4 gives 0. Fill has only a
                    // one-pixel antialiased edge.
                    if (glow > 0f)
                        o = d <= 0f ? 1f : Mathf.Pow(Mathf.Clamp01(1f - d / glow), 2.2f);
                    else if (ring > 0f)
                        o = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(0.5f + d + ring);
                    else
                        o = Mathf.Clamp01(0.5f - d);
                    // Pixels are white with alpha only, so an Image's color fully sets the tint.
                    px[y * size + x] = new Color(1f, 1f, 1f, o);
                }
            t.SetPixels(px); t.Apply();
            // The equal borders give 9-slice margins, so the rounded corners keep their radius
            // when sliced images are stretched.
            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        /// <summary>
        /// Values 0 and 1 pick green and blue. Every other value, negatives included, falls through
        /// to red.
        /// </summary>
        public static Color LevelColor(int difficulty)
        {
            switch (difficulty)
            {
                case 0: return new Color32(84, 214, 92, 255);   // level 1 — green
                case 1: return new Color32(64, 150, 255, 255);  // level 2 — blue
                default: return new Color32(240, 72, 64, 255);  // level 3 — red
            }
        }

        static Texture2D LoadPng(byte[] data)
        {
            // LoadImage resizes the 2x2 placeholder to the PNG's real size. A false result means
            // the bytes did not decode, and the caller skips them.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (!tex.LoadImage(data)) return null;
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>
        /// Crops tall images to a square. The window starts 45% of the excess height from the
        /// bottom; a 100x140 image gives the rect (0,18,100,100). Every call shown passes false.
        /// </summary>
        static Sprite ToSprite(Texture2D tex, bool squareCrop)
        {
            var rect = new Rect(0, 0, tex.width, tex.height);
            if (squareCrop && tex.height > tex.width)
                rect = new Rect(0, (tex.height - tex.width) * 0.45f, tex.width, tex.width);
            return Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f);
        }

        public static void Init()
        {
            // The two 64-pixel cards use a radius of 14 and 20-pixel slice borders. Glow is larger
            // (96 pixels, radius 26, 16-pixel fade, 40-pixel border) so it can sit behind a card.
            Fill = Make(64, 14f, 0f, 0f, 20);
            Ring = Make(64, 14f, 3.5f, 0f, 20);
            Glow = Make(96, 26f, 0f, 16f, 40);
            var asm = Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames())
            {
                // Resources without one of the three prefixes, such as the embedded font, are
                // ignored.
                bool isMob = name.StartsWith("mob."), isUp = name.StartsWith("up."), isUi = name.StartsWith("ui.");
                if (!isMob && !isUp && !isUi) continue;
                using (var st = asm.GetManifestResourceStream(name))
                {
                    var data = new byte[st.Length];
                    int off = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream stops giving bytes.
                    while (off < data.Length) { int n = st.Read(data, off, data.Length - off); if (n <= 0) break; off += n; }
                    var tex = LoadPng(data); if (tex == null) continue;
                    // Strips the prefix ("mob." is 4 characters, the others are 3) and the last 4
                    // characters, taken as the extension, so "up.Health.png" becomes "Health".
                    var key = name.Substring(isMob ? 4 : 3); key = key.Substring(0, key.Length - 4);
                    // Mob keys go through MobDb.Norm so they match Track names normalized the same
                    // way. A "ui." resource other than flex is dropped. Upgrade icons also get
                    // their dominant color for chip tinting.
                    if (isMob) Mobs[MobDb.Norm(key)] = ToSprite(tex, false);
                    else if (isUi) { if (key == "flex") Flex = ToSprite(tex, false); }
                    else { Ups[key] = ToSprite(tex, false); UpColors[key] = MainColor(tex); }
                }
            }
            try
            {
                // User icons load after the embedded ones, so one with the same normalized name
                // replaces the built-in picture. A missing or unreadable folder is skipped; an
                // unreadable file is logged and skipped alone.
                foreach (var f in Directory.GetFiles(Plugin.IconDir, "*.png"))
                {
                    try
                    {
                        var tex = LoadPng(File.ReadAllBytes(f));
                        if (tex != null) Mobs[MobDb.Norm(Path.GetFileNameWithoutExtension(f))] = ToSprite(tex, false);
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning(f + ": " + ex.Message); }
                }
            }
            catch { }
            // Logs how many mob and upgrade pictures are loaded, user overrides included.
            Plugin.Log.LogInfo("Картинок мобов: " + Mobs.Count + ", апгрейдов: " + Ups.Count);
        }

        /// <summary>
        /// Tries the track's shown name first, then the MobDb canonical name. It returns null when
        /// neither has an icon, and callers must handle that.
        /// </summary>
        public static Sprite Mob(Track t)
        {
            Sprite s;
            if (Mobs.TryGetValue(MobDb.Norm(t.Name), out s)) return s;
            if (t.Info != null && Mobs.TryGetValue(MobDb.Norm(t.Info.Name), out s)) return s;
            return null;
        }
    }

    internal static class UI
    {
        /// <summary>
        /// Overlay.EnsureCanvas assigns the font. Until then, Text keeps TextMeshPro's default
        /// font.
        /// </summary>
        public static TMP_FontAsset Font;

        /// <summary>
        /// SetParent with false keeps local values. Anchors and pivot at the parent's bottom-left
        /// make Place's x and y offsets from that corner.
        /// </summary>
        public static RectTransform Node(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            return rt;
        }

        public static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Makes the node fill its parent, minus `inset` pixels on every side, around a centred
        /// pivot.
        /// </summary>
        public static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        public static Image Img(string name, Transform parent, Sprite sprite, Color color, bool sliced)
        {
            var rt = Node(name, parent);
            var im = rt.gameObject.AddComponent<Image>();
            im.sprite = sprite; im.color = color; im.raycastTarget = false;
            // Sliced mode uses the 9-slice borders set in Make. Callers may raise the multiplier
            // later to shrink the corners.
            if (sliced) { im.type = Image.Type.Sliced; im.pixelsPerUnitMultiplier = 1f; }
            return im;
        }

        public static TextMeshProUGUI Text(string name, Transform parent, float size, Color color, TextAlignmentOptions align)
        {
            var rt = Node(name, parent);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null) t.font = Font;
            t.fontSize = size; t.color = color; t.alignment = align;
            t.fontStyle = FontStyles.Normal;
            // Labels neither wrap nor clip, so preferredWidth reports the full text width for
            // Draw's layout.
            t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false; t.richText = true;
            // The outline setup is wrapped so that an exception there still leaves a usable label.
            try { t.outlineWidth = 0.2f; t.outlineColor = new Color32(0, 0, 0, 230); } catch { }
            return t;
        }
    }
}
