// Stand-in for the Unity engine: IMGUI styles (GUIStyle, GUIStyleState, RectOffset, GUIContent, GUISkin) and their enums.
namespace UnityEngine
{
    /// <summary>
    /// This stub defines four anchors, so MiddleLeft is 2 and MiddleCenter is 3, unlike Unity's
    /// nine-value TextAnchor, where they are 3 and 4.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }
    /// <summary>
    /// Unity's FontStyle also has Italic, which puts BoldAndItalic at 3 rather than 2 as here.
    /// </summary>
    public enum FontStyle { Normal, Bold, BoldAndItalic }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        public string text = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>An empty content (a fresh instance each time, so callers cannot change a shared one).</summary>
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyle
    {
        /// <summary>Font size used when fontSize is 0 (the skin's default font).</summary>
        internal const int DefaultFontSize = 13;

        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public bool wordWrap;
        public TextAnchor alignment;
        public float fixedWidth, fixedHeight;
        public bool stretchWidth;
        public RectOffset border = new RectOffset();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText;
            wordWrap = other.wordWrap; alignment = other.alignment; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        }

        /// <summary>An empty style: no padding, no background.</summary>
        public static GUIStyle none => new GUIStyle { name = "none" };

        internal int EffectiveFontSize => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : DefaultFontSize;

        /// <summary>Height of one line of text: 1.2 times the font size, rounded.</summary>
        public float lineHeight => Mathf.Round(EffectiveFontSize * 1.2f);

        /// <summary>Width of a text line: half the font size per character (0.55 for bold).</summary>
        internal float TextWidth(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            // Text width here is a fixed share of the font size per character, whereas Unity
            // measures the font's actual glyphs.
            float perChar = EffectiveFontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.55f : 0.5f);
            float widest = 0f;
            foreach (var line in text.Split('\n')) widest = Mathf.Max(widest, line.Length * perChar);
            return widest;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            int lines = string.IsNullOrEmpty(text) ? 1 : text.Split('\n').Length;
            float w = fixedWidth > 0 ? fixedWidth : Mathf.Ceil(TextWidth(text)) + padding.horizontal;
            float h = fixedHeight > 0 ? fixedHeight : lines * lineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string text = content?.text ?? "";
            int lines = 0;
            float inner = Mathf.Max(1f, width - padding.horizontal);
            foreach (var line in (string.IsNullOrEmpty(text) ? "" : text).Split('\n'))
                lines += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(TextWidth(line) / inner)) : 1;
            return lines * lineHeight + padding.vertical;
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    /// <summary>The set of styles IMGUI draws with (GUI.skin).</summary>
    public class GUISkin : ScriptableObject
    {
        public GUIStyle label, button, textField, window, horizontalSlider, horizontalSliderThumb;

        public GUISkin()
        {
            static GUIStyle S(string n, int pl, int pr, int pt, int pb, bool stretch = false) =>
                new GUIStyle { name = n, padding = new RectOffset(pl, pr, pt, pb), margin = new RectOffset(4, 4, 4, 4), stretchWidth = stretch, normal = { textColor = Color.white } };
            label = S("label", 2, 2, 1, 2, true); label.wordWrap = true;
            button = S("button", 6, 6, 3, 3); button.alignment = TextAnchor.MiddleCenter;
            textField = S("textfield", 3, 3, 3, 3, true);
            window = S("window", 8, 8, 18, 8); window.alignment = TextAnchor.UpperCenter;
            horizontalSlider = S("horizontalslider", -1, -1, 0, 0, true); horizontalSlider.fixedHeight = 12;
            horizontalSliderThumb = S("horizontalsliderthumb", 7, 7, 0, 0); horizontalSliderThumb.fixedHeight = 12;
        }
    }
}
