// Stand-in for the Unity engine: IMGUI in text mode (GUI controls record what they draw; GUIHost supplies clicks, typing and sliding).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_Skin;
        static Matrix4x4 s_Matrix = Matrix4x4.identity;
        static string s_NextControlName;
        internal static string s_FocusedName;
        static readonly List<(Vector2 origin, int window)> s_Origins = new List<(Vector2, int)>();
        static bool s_DragCalled;
        internal static readonly List<int> s_FrontWindows = new List<int>();

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        /// <summary>
        /// The matrix is only stored here, and recorded rects never pass through it, whereas Unity
        /// transforms all IMGUI drawing by GUI.matrix.
        /// </summary>
        public static Matrix4x4 matrix { get => s_Matrix; set => s_Matrix = value; }

        public static GUISkin skin
        {
            get { if (s_Skin is null || s_Skin.m_Destroyed) s_Skin = new GUISkin { name = "Default GUISkin" }; return s_Skin; }
            set => s_Skin = value;
        }

        // ---------------------------------------------------------------- controls

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        /// <summary>
        /// The style is ignored, so only the text and rect are recorded, whereas Unity draws the
        /// label with that style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GUIHost.Record("Label", text, position, false);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content?.text, style);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            var d = GUIHost.Record("Button", text, position, true);
            return Fires(d);
        }

        internal static bool Fires(GUIDrawn d)
        {
            if (GUIHost.s_Pass != GUIHost.Pass.MouseUp || !d.Enabled || !GUIHost.s_FireOrdinals.Contains(d.Ordinal)) return false;
            Event.current?.Use();
            return true;
        }

        internal static string TextFieldCore(Rect position, string text, int maxLength, GUIStyle style, string label)
        {
            text ??= "";
            var d = GUIHost.Record("TextField", label, position, true, text);
            int id = 1000 + d.Ordinal;
            if (d.ControlName != null && d.ControlName == s_FocusedName) GUIUtility.keyboardControl = id;
            string typed = d.Enabled ? GUIHost.TypedFor(d) : null;
            if (typed != null)
            {
                if (maxLength > 0 && typed.Length > maxLength) typed = typed.Substring(0, maxLength);
                s_FocusedName = d.ControlName ?? s_FocusedName;
                GUIUtility.keyboardControl = id;
                text = typed;
                d.Value = text;
            }
            return text;
        }

        internal static float SliderCore(Rect position, float value, float left, float right, string label)
        {
            var d = GUIHost.Record("Slider", label, position, true, GUIHost.Format(value));
            d.Min = left; d.Max = right;
            if (GUIHost.s_Pass == GUIHost.Pass.Slide && d.Enabled && GUIHost.s_SlideOrdinals.TryGetValue(d.Ordinal, out float slid))
            {
                value = slid;
                d.Value = GUIHost.Format(value);
            }
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f, Color.white, 0f, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f, Color.white, 0f, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            // A null image throws in every pass here, whereas Unity only logs a warning during
            // Repaint and draws nothing.
            if (image is null) throw new System.ArgumentNullException(nameof(image));
            if (Event.current?.type != EventType.Repaint) return;
            bool fill = ReferenceEquals(image, Texture2D.whiteTexture);
            var d = GUIHost.Record(fill ? "Fill" : "Texture", fill ? "" : image.name, FitRect(position, image, scaleMode, imageAspect), false, image.name);
            d.Color = GUI.color * color;
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            if (image is null) throw new System.ArgumentNullException(nameof(image));
            if (Event.current?.type != EventType.Repaint) return;
            // texCoords is ignored, and the whole texture is recorded at position, whereas Unity
            // draws only that part of the texture.
            var d = GUIHost.Record("Texture", image.name, position, false, image.name);
            d.Color = GUI.color;
        }

        static Rect FitRect(Rect position, Texture image, ScaleMode mode, float imageAspect)
        {
            if (mode == ScaleMode.StretchToFill || image.height <= 0 || position.height <= 0) return position;
            float aspect = imageAspect > 0 ? imageAspect : (float)image.width / image.height;
            float box = position.width / position.height;
            bool fitWidth = mode == ScaleMode.ScaleToFit ? aspect > box : aspect < box;
            if (fitWidth)
            {
                float h = position.width / aspect;
                return new Rect(position.x, position.y + (position.height - h) / 2f, position.width, h);
            }
            float w = position.height * aspect;
            return new Rect(position.x + (position.width - w) / 2f, position.y, w, position.height);
        }

        /// <summary>Draws a window and runs its callback at once, with coordinates relative to the window; returns the (possibly dragged) rect.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            style ??= GUIStyle.none;
            var d = GUIHost.Record("Window", text, clientRect, false);
            d.Window = id;
            bool outerDrag = s_DragCalled;
            s_DragCalled = false;
            var origin = CurrentOrigin + clientRect.position;
            s_Origins.Add((origin, id));
            int depthMark = GUILayoutUtility.PushRoot(style.padding.left, style.padding.top, clientRect.width - style.padding.horizontal);
            bool dragged;
            try { func?.Invoke(id); }
            finally
            {
                GUILayoutUtility.PopRoot(depthMark);
                s_Origins.RemoveAt(s_Origins.Count - 1);
                dragged = s_DragCalled;
                s_DragCalled = outerDrag;
            }
            if (dragged && GUIHost.DragFor(id, out Vector2 delta)) clientRect.position += delta;
            return clientRect;
        }

        /// <summary>Lets the host drag the window (GUIHost.DragWindow) from its callback.</summary>
        public static void DragWindow(Rect position) => s_DragCalled = true;

        public static void BringWindowToFront(int windowID) { s_FrontWindows.Remove(windowID); s_FrontWindows.Add(windowID); }

        // ---------------------------------------------------------------- focus

        public static void SetNextControlName(string name) => s_NextControlName = name;

        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? s_FocusedName ?? "" : "";

        public static void FocusControl(string name)
        {
            s_FocusedName = string.IsNullOrEmpty(name) ? null : name;
            if (s_FocusedName == null) GUIUtility.keyboardControl = 0;
            else if (GUIUtility.keyboardControl == 0) GUIUtility.keyboardControl = 1;
        }

        // ---------------------------------------------------------------- internals

        internal static int CurrentWindow => s_Origins.Count > 0 ? s_Origins[s_Origins.Count - 1].window : -1;
        static Vector2 CurrentOrigin => s_Origins.Count > 0 ? s_Origins[s_Origins.Count - 1].origin : Vector2.zero;

        internal static string TakeNextControlName() { var n = s_NextControlName; s_NextControlName = null; return n; }

        internal static Rect ToGuiSpace(Rect local) => new Rect(local.x + CurrentOrigin.x, local.y + CurrentOrigin.y, local.width, local.height);

        /// <summary>GUI state is reset at the start of every pass, as the engine does before calling OnGUI.</summary>
        internal static void BeginPass()
        {
            color = contentColor = Color.white;
            enabled = true; depth = 0;
            s_Matrix = Matrix4x4.identity;
            s_NextControlName = null;
            s_Origins.Clear();
            s_DragCalled = false;
        }

        internal static void HostReset()
        {
            BeginPass();
            s_Skin = null;
            s_FocusedName = null;
            s_FrontWindows.Clear();
        }
    }
}
