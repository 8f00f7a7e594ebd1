// Stand-in for TextMesh Pro (not Unity's code): text components whose sizes come plainly from the text and font size
// (each character 0.5 × font size wide, each line 1.2 × font size tall, greedy word wrap, rich-text tags not counted).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, Converted = 65535
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_StyleSheet : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        static readonly Regex Tags = new("<[^<>]*>", RegexOptions.Compiled);
        protected string m_text = "";
        float fontSize_ = 36f;
        bool autoSize;
        bool layoutDone;
        bool overflowing;

        public virtual string text { get => m_text; set { value ??= ""; if (m_text == value) return; m_text = value; Changed(); } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public TMP_StyleSheet styleSheet { get; set; }
        public float fontSize { get => fontSize_; set { if (fontSize_ == value) return; fontSize_ = value; Changed(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get => autoSize; set { if (autoSize == value) return; autoSize = value; Changed(); } }
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        TextWrappingModes wrapping = TextWrappingModes.Normal;
        public TextWrappingModes textWrappingMode { get => wrapping; set { wrapping = value; Changed(); } }
        public bool enableWordWrapping { get => wrapping == TextWrappingModes.Normal || wrapping == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public Vector4 margin { get; set; }
        public bool isTextOverflowing { get { EnsureLayout(); return overflowing; } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool havePropertiesChanged { get; set; }

        void Changed()
        {
            layoutDone = false;
            havePropertiesChanged = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        string Plain(string source) => richText ? Tags.Replace(source ?? "", "") : source ?? "";

        // Lines and widest line (in characters) of the text wrapped at the given width.
        List<int> Wrap(string source, float size, float width)
        {
            float charWidth = size * 0.5f;
            var result = new List<int>();
            bool wrap = enableWordWrapping && !float.IsInfinity(width) && width > 0f;
            int maxChars = wrap ? Mathf.Max(1, Mathf.FloorToInt(width / charWidth + 1e-4f)) : int.MaxValue;
            foreach (var paragraph in Plain(source).Replace("\r", "").Split('\n'))
            {
                if (!wrap || paragraph.Length <= maxChars) { result.Add(paragraph.Length); continue; }
                int line = 0;
                foreach (var word in paragraph.Split(' '))
                {
                    int w = word.Length;
                    int needed = line == 0 ? w : line + 1 + w;
                    if (needed <= maxChars) { line = needed; continue; }
                    if (line > 0) result.Add(line);
                    while (w > maxChars) { result.Add(maxChars); w -= maxChars; }
                    line = w;
                }
                result.Add(line);
            }
            return result;
        }

        Vector2 Measure(string source, float size, float width)
        {
            float innerWidth = width - margin.x - margin.z;
            var wrapped = Wrap(source, size, innerWidth);
            int widest = 0;
            foreach (var l in wrapped) widest = Math.Max(widest, l);
            float lineHeight = size * 1.2f;
            bool empty = string.IsNullOrEmpty(source);
            return new Vector2(widest * size * 0.5f + margin.x + margin.z, (empty ? 0f : wrapped.Count * lineHeight) + margin.y + margin.w);
        }

        float MeasureSize => autoSize ? fontSizeMax : fontSize_;

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, MeasureSize, width);

        public virtual float preferredWidth => Measure(m_text, MeasureSize, float.PositiveInfinity).x;
        public virtual float preferredHeight => Measure(m_text, MeasureSize, rectTransform ? rectTransform.rect.width : float.PositiveInfinity).y;
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        bool Fits(float size, Rect r)
        {
            var m = Measure(m_text, size, r.width);
            return m.y <= r.height + 0.01f && (enableWordWrapping || m.x <= r.width + 0.01f);
        }

        // Lays the text out in the rect: picks the auto size and decides whether it overflows.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored, and layout runs even on an inactive object; in TextMesh
            // Pro, ignoreActiveState chooses whether an inactive object is updated.
            var r = rectTransform ? rectTransform.rect : new Rect(0f, 0f, float.PositiveInfinity, float.PositiveInfinity);
            if (autoSize)
            {
                float lo = Mathf.Min(fontSizeMin, fontSizeMax), hi = fontSizeMax;
                if (Fits(hi, r)) fontSize_ = hi;
                else if (!Fits(lo, r)) fontSize_ = lo;
                else
                {
                    for (int i = 0; i < 20; i++) { float mid = (lo + hi) * 0.5f; if (Fits(mid, r)) lo = mid; else hi = mid; }
                    fontSize_ = lo;
                }
            }
            var measured = Measure(m_text, fontSize_, r.width);
            overflowing = measured.y > r.height + 0.01f || (!enableWordWrapping && measured.x > r.width + 0.01f);
            layoutDone = true;
            havePropertiesChanged = false;
        }

        void EnsureLayout() { if (!layoutDone) ForceMeshUpdate(); }

        public override void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender) ForceMeshUpdate();
            base.Rebuild(update);
        }

        // One quad per visible character, laid out on the wrapped lines from the rect's top-left.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!rectTransform) return;
            var r = rectTransform.rect;
            float size = fontSize_, cw = size * 0.5f, lh = size * 1.2f;
            float left = r.x + margin.x, top = r.y + r.height - margin.y;
            int row = 0;
            var plain = Plain(m_text).Replace("\r", "");
            foreach (var paragraph in plain.Split('\n'))
            {
                int col = 0;
                int maxChars = enableWordWrapping ? Mathf.Max(1, Mathf.FloorToInt((r.width - margin.x - margin.z) / cw + 1e-4f)) : int.MaxValue;
                foreach (var ch in paragraph)
                {
                    // Rows break at any character once they are full. This differs from the word
                    // wrap in Wrap and in TextMesh Pro, so drawn lines can split words that the
                    // measured size keeps whole.
                    if (col >= maxChars) { col = 0; row++; }
                    float y = top - (row + 1) * lh;
                    if (overflowMode != TextOverflowModes.Overflow && y < r.y - 0.01f) return;
                    // Each visible character is drawn as a plain quad in the text color, not as a
                    // glyph of the font as in TextMesh Pro.
                    if (!char.IsWhiteSpace(ch)) AddQuad(vh, left + col * cw, y, left + (col + 1) * cw, y + lh, color, 0f, 0f, 1f, 1f);
                    col++;
                }
                row++;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
