// Stand-in for the Unity engine: IMGUI automatic layout (GUILayout, GUILayoutOption, GUILayoutUtility) with a simple one-pass row/column layout.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type { FixedWidth, FixedHeight, MinWidth, MinHeight, StretchWidth, StretchHeight }
        internal readonly Type type;
        internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.FixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.FixedHeight, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Type.MinWidth, minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.StretchWidth, expand ? 1 : 0);
        /// <summary>
        /// Place never reads the StretchHeight option, so ExpandHeight has no effect in this stub,
        /// unlike Unity, where it lets the element grow vertically.
        /// </summary>
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Type.StretchHeight, expand ? 1 : 0);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            GUI.Label(GUILayoutUtility.TextRect(text, style, options, true), text, style);
        }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            return GUI.Button(GUILayoutUtility.TextRect(text, style, options, false), text, style);
        }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var size = style.CalcSize(new GUIContent(string.IsNullOrEmpty(text) ? " " : text));
            string label = GUILayoutUtility.RowLabel();
            return GUI.TextFieldCore(GUILayoutUtility.Place(size.x, size.y, options, true), text, maxLength, style, label);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            slider ??= GUIStyle.none;
            float h = slider.fixedHeight > 0 ? slider.fixedHeight : 12f;
            string label = GUILayoutUtility.RowLabel();
            // This stub never uses the thumb style, which Unity draws the slider's thumb with.
            return GUI.SliderCore(GUILayoutUtility.Place(50f, h, options, true), value, leftValue, rightValue, label);
        }

        public static void Space(float pixels) => GUILayoutUtility.Advance(pixels);
        /// <summary>
        /// Advances by a fixed 8 pixels in this stub, unlike Unity, where a flexible space grows to
        /// take up the spare room of its group.
        /// </summary>
        public static void FlexibleSpace() => GUILayoutUtility.Advance(8f);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, options, null);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, options, null);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        /// <summary>A vertical group whose content is shifted by the scroll position; returns the position unchanged (the host does not scroll).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(false, options, scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => GUILayoutUtility.EndGroup();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// A fixed gap between laid-out elements; Unity instead spaces neighbours by their styles'
        /// margins, which this stub ignores.
        /// </summary>
        const float Spacing = 4f;

        sealed class Group
        {
            public bool Horizontal;
            public float X, Y, Width, Cursor, Cross;
            public int Line;
            public float FixedW = -1, FixedH = -1, MinH = -1;
            public Vector2? Scroll;
            public bool Root;
            public readonly List<string> Labels = new List<string>();
        }

        static readonly List<Group> s_Stack = new List<Group>();
        static int s_Lines;
        static int s_LineForNext;

        internal static void BeginPass()
        {
            s_Stack.Clear();
            s_Lines = 0;
            s_LineForNext = 0;
            float scale = Mathf.Max(0.0001f, GUI.matrix.m00);
            s_Stack.Add(new Group { Root = true, Width = Screen.width / scale });
        }

        internal static void EndPass() { s_Stack.Clear(); s_LineForNext = 0; }

        static Group Top
        {
            get
            {
                if (s_Stack.Count == 0) s_Stack.Add(new Group { Root = true, Width = Screen.width });
                return s_Stack[s_Stack.Count - 1];
            }
        }

        /// <summary>Starts a fresh vertical layout (a window's content); returns the stack mark PopRoot restores.</summary>
        internal static int PushRoot(float x, float y, float width)
        {
            int mark = s_Stack.Count;
            s_Stack.Add(new Group { Root = true, X = x, Y = y, Width = Mathf.Max(0f, width) });
            return mark;
        }

        internal static void PopRoot(int mark)
        {
            while (s_Stack.Count > mark) s_Stack.RemoveAt(s_Stack.Count - 1);
        }

        /// <summary>The line a record joins: the row it was laid out in, or a line of its own.</summary>
        internal static int CurrentLine()
        {
            int line = s_LineForNext;
            s_LineForNext = 0;
            return line > 0 ? line : GUIHost.NewLine();
        }

        /// <summary>Label text of the current row (its first label), else the last label laid out in this group.</summary>
        internal static string RowLabel()
        {
            var g = Top;
            if (g.Labels.Count == 0) return "";
            return g.Horizontal ? g.Labels[0] : g.Labels[g.Labels.Count - 1];
        }

        internal static Rect TextRect(string text, GUIStyle style, GUILayoutOption[] options, bool isLabel)
        {
            var content = new GUIContent(text);
            Vector2 size = style.CalcSize(content);
            var g = Top;
            if (style.wordWrap && !g.Horizontal && Fixed(options, GUILayoutOption.Type.FixedHeight) < 0)
                size.y = style.CalcHeight(content, Fixed(options, GUILayoutOption.Type.FixedWidth) > 0 ? Fixed(options, GUILayoutOption.Type.FixedWidth) : g.Width);
            var rect = Place(size.x, size.y, options, style.stretchWidth);
            if (isLabel && !string.IsNullOrEmpty(text)) g.Labels.Add(text);
            return rect;
        }

        static float Fixed(GUILayoutOption[] options, GUILayoutOption.Type type)
        {
            float v = -1f;
            if (options != null) foreach (var o in options) if (o != null && o.type == type) v = o.value;
            return v;
        }

        /// <summary>Reserves a rect in the current group and returns it.</summary>
        internal static Rect Place(float width, float height, GUILayoutOption[] options, bool stretchWidth)
        {
            var g = Top;
            float fixedW = -1, fixedH = -1, minW = -1, minH = -1;
            bool? expandW = null;
            if (options != null)
                foreach (var o in options)
                {
                    if (o == null) continue;
                    switch (o.type)
                    {
                        case GUILayoutOption.Type.FixedWidth: fixedW = o.value; break;
                        case GUILayoutOption.Type.FixedHeight: fixedH = o.value; break;
                        case GUILayoutOption.Type.MinWidth: minW = o.value; break;
                        case GUILayoutOption.Type.MinHeight: minH = o.value; break;
                        case GUILayoutOption.Type.StretchWidth: expandW = o.value != 0; break;
                    }
                }
            float w = fixedW >= 0 ? fixedW : width;
            if (fixedW < 0)
            {
                if (minW >= 0) w = Mathf.Max(w, minW);
                // Stretching fills a column; in a row only ExpandWidth(true) takes what is left of the row.
                if ((expandW ?? stretchWidth) && !g.Horizontal) w = Mathf.Max(w, g.Width);
                else if (expandW == true) w = Mathf.Max(w, g.Width - g.Cursor);
            }
            float h = fixedH >= 0 ? fixedH : height;
            if (fixedH < 0)
            {
                if (minH >= 0) h = Mathf.Max(h, minH);
            }
            Rect r = Advance(g, w, h);
            s_LineForNext = g.Horizontal ? g.Line : 0;
            return r;
        }

        static Rect Advance(Group g, float w, float h)
        {
            Rect r;
            if (g.Horizontal)
            {
                r = new Rect(g.X + g.Cursor, g.Y, w, h);
                g.Cursor += w + Spacing;
                g.Cross = Mathf.Max(g.Cross, h);
            }
            else
            {
                r = new Rect(g.X, g.Y + g.Cursor, w, h);
                g.Cursor += h + Spacing;
                g.Cross = Mathf.Max(g.Cross, w);
            }
            return r;
        }

        internal static void Advance(float pixels) => Top.Cursor += pixels;

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options, Vector2? scroll)
        {
            var p = Top;
            var g = new Group { Horizontal = horizontal, Scroll = scroll };
            if (options != null)
                foreach (var o in options)
                {
                    if (o == null) continue;
                    if (o.type == GUILayoutOption.Type.FixedWidth) g.FixedW = o.value;
                    else if (o.type == GUILayoutOption.Type.FixedHeight) g.FixedH = o.value;
                    else if (o.type == GUILayoutOption.Type.MinHeight) g.MinH = o.value;
                }
            if (p.Horizontal) { g.X = p.X + p.Cursor; g.Y = p.Y; g.Width = g.FixedW >= 0 ? g.FixedW : Mathf.Max(0f, p.Width - p.Cursor); }
            else { g.X = p.X; g.Y = p.Y + p.Cursor; g.Width = g.FixedW >= 0 ? g.FixedW : p.Width; }
            if (scroll.HasValue) { g.X -= scroll.Value.x; g.Y -= scroll.Value.y; }
            // A row nested in a row prints on the same line; a new row starts a line of its own.
            g.Line = horizontal ? (p.Horizontal && p.Line > 0 ? p.Line : ++s_Lines) : 0;
            s_Stack.Add(g);
        }

        internal static void EndGroup()
        {
            var g = Top;
            if (g.Root) return;
            s_Stack.RemoveAt(s_Stack.Count - 1);
            float content = Mathf.Max(0f, g.Cursor - Spacing);
            float w = g.FixedW >= 0 ? g.FixedW : g.Horizontal ? content : g.Width;
            float h = g.FixedH >= 0 ? g.FixedH : g.Horizontal ? g.Cross : content;
            if (g.MinH >= 0) h = Mathf.Max(h, g.MinH);
            var p = Top;
            Advance(p, w, h);
            if (p.Horizontal && g.Labels.Count > 0 && p.Labels.Count == 0) p.Labels.Add(g.Labels[0]);
        }

        /// <summary>Reserves a rect of this size (options override it) in the current layout group.</summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Place(width, height, options, false);
    }
}
