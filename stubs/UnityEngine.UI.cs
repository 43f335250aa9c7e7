// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro), written from what src/ calls: the
// graphics keep the fields src/ sets so the host can print them; nothing is rendered.
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect;
        public FillMethod fillMethod;
        public int fillOrigin;
        public bool fillClockwise = true;
        public float fillAmount = 1f;
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH, RASTER, SDF, SDFAA }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight;
        }
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        /// <summary>A font asset for a TrueType file, named after it; null for anything else.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            var head = new byte[4];
            // Only the first four bytes are read; point size, padding, render mode and atlas size
            // are ignored and no atlas is built, unlike TextMeshPro.
            try { using (var f = File.OpenRead(fontFilePath)) if (f.Read(head, 0, 4) < 4) return null; }
            catch (IOException) { return null; }
            bool trueType = head[0] == 0 && head[1] == 1 && head[2] == 0 && head[3] == 0 || head[0] == 't' && head[1] == 'r' && head[2] == 'u' && head[3] == 'e';
            return trueType ? new TMP_FontAsset { name = Path.GetFileNameWithoutExtension(fontFilePath) } : null;
        }
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true, richText = true, enableVertexGradient;
        public TextOverflowModes overflowMode;
        public float outlineWidth;
        public Color32 outlineColor;
        public VertexGradient colorGradient;

        /// <summary>Half the font size a visible character; rich-text tags take no room.</summary>
        public float preferredWidth => (richText ? Regex.Replace(text, "<[^>]*>", "") : text).Length * fontSize * 0.5f;
    }
}
