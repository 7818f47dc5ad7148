// Stand-in for the Unity engine: the host side of IMGUI text mode (the passes of a frame, the recorded drawing, host clicks/typing/sliding).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>One thing drawn by IMGUI in a pass.</summary>
    public sealed class GUIDrawn
    {
        /// <summary>Window, Label, Button, TextField, Slider, Fill (a plain colour: GUI.DrawTexture of Texture2D.whiteTexture) or Texture.</summary>
        public string Kind;
        /// <summary>The text shown (a button drawn with empty content takes the labels drawn inside its rect; a field or slider, its row's label).</summary>
        public string Text;
        /// <summary>Rect in GUI coordinates (window/group offsets applied, GUI.matrix not applied).</summary>
        public Rect Rect;
        /// <summary>The name given with GUI.SetNextControlName, or null.</summary>
        public string ControlName;
        /// <summary>Field text, slider value or texture name; null for plain text.</summary>
        public string Value;
        /// <summary>False when drawn while GUI.enabled was false (such a control cannot be clicked).</summary>
        public bool Enabled = true;
        /// <summary>Id of the window it was drawn in, or -1.</summary>
        public int Window = -1;
        /// <summary>GUI.color times GUI.contentColor when it was drawn (GUI.color times the tint for textures).</summary>
        public Color Color = Color.white;
        /// <summary>True for a label absorbed into a blank button drawn under it.</summary>
        public bool InsideButton;
        internal int Ordinal = -1;
        internal int Line;
        internal float Min, Max;

        public bool IsControl => Ordinal >= 0;

        public override string ToString() => Kind + " '" + Text + "'" + (ControlName != null ? " #" + ControlName : "") +
            (Value != null ? " = " + Value : "") + (Enabled ? "" : " (disabled)") + " " + Rect;
    }

    /// <summary>
    /// Runs the IMGUI passes of each frame and records what is drawn. The frame loop calls RunPasses; a host or a test
    /// queues input for the next frame with Click, Type, Slide and DragWindow, then reads Drawn or Screen().
    /// </summary>
    public static class GUIHost
    {
        internal enum Pass { None, Layout, Key, Typing, Slide, MouseDown, MouseUp, Repaint }

        /// <summary>What the last frame's Repaint pass drew.</summary>
        public static readonly List<GUIDrawn> Drawn = new List<GUIDrawn>();

        /// <summary>Whether the last frame's click found a control (enabled or not) with its text.</summary>
        public static bool LastClickFound { get; private set; }
        /// <summary>Whether the last frame's click made a control return true (found and enabled).</summary>
        public static bool LastClickFired { get; private set; }

        static readonly List<string> s_Clicks = new List<string>();
        static readonly Dictionary<string, string> s_Types = new Dictionary<string, string>();
        static readonly List<(string text, float value)> s_Slides = new List<(string, float)>();
        static readonly Dictionary<int, Vector2> s_Drags = new Dictionary<int, Vector2>();

        // State of the pass being run (used by GUI, GUILayout and friends).
        internal static Pass s_Pass = Pass.None;
        internal static List<GUIDrawn> s_Records = new List<GUIDrawn>();
        internal static int s_NextOrdinal;
        internal static int s_NextLine;
        internal static readonly HashSet<int> s_FireOrdinals = new HashSet<int>();
        internal static readonly Dictionary<int, float> s_SlideOrdinals = new Dictionary<int, float>();
        internal static readonly Dictionary<int, string> s_TypeOrdinals = new Dictionary<int, string>();

        static GUIHost() { EngineHost.Resetting += Reset; }

        // ---------------------------------------------------------------- host input

        /// <summary>Next frame, the Button whose text equals this text (else the first that contains it) is clicked.</summary>
        public static void Click(string text) { if (text != null) s_Clicks.Add(text); }

        /// <summary>Next frame, the TextField named controlName (GUI.SetNextControlName) returns this text and takes the focus
        /// (else the first field whose name or row label equals, else contains, the given text).</summary>
        public static void Type(string controlName, string text) { if (controlName != null) s_Types[controlName] = text ?? ""; }

        /// <summary>Next frame, the slider whose name or label equals this text (else contains it) returns this value (clamped to its range).</summary>
        public static void Slide(string text, float value) { if (text != null) s_Slides.Add((text, value)); }

        /// <summary>Next frame, the window with this id is dragged by delta (if its callback calls GUI.DragWindow), with a MouseDown and MouseUp pass.</summary>
        public static void DragWindow(int windowId, Vector2 delta) => s_Drags[windowId] = delta;

        /// <summary>Drops the recorded drawing, queued input, focus and the GUI state.</summary>
        public static void Reset()
        {
            Drawn.Clear(); s_Clicks.Clear(); s_Types.Clear(); s_Slides.Clear(); s_Drags.Clear();
            s_Records = new List<GUIDrawn>(); s_FireOrdinals.Clear(); s_SlideOrdinals.Clear(); s_TypeOrdinals.Clear();
            LastClickFound = LastClickFired = false; s_Pass = Pass.None;
            GUIUtility.HostReset();
            GUI.HostReset();
            Event.current = new Event(EventType.Layout);
        }

        // ---------------------------------------------------------------- passes

        /// <summary>
        /// Runs the IMGUI passes of one frame: Layout; a KeyDown pass per key pressed this frame; a typing pass for
        /// Type(); a MouseDrag pass for Slide(); a MouseDown and a MouseUp pass for Click()/DragWindow(); then Repaint,
        /// whose drawing becomes Drawn.
        /// </summary>
        public static void RunPasses(Action callAllOnGUI)
        {
            if (callAllOnGUI == null) return;
            try
            {
                Vector2 mouse = MouseGuiPosition();
                var last = RunPass(Pass.Layout, new Event(EventType.Layout) { mousePosition = mouse }, callAllOnGUI);

                foreach (KeyCode key in Input.KeysDownThisFrame())
                {
                    if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) continue;
                    var e = new Event(EventType.KeyDown) { keyCode = key, character = KeyChar(key), mousePosition = mouse, modifiers = Modifiers() };
                    last = RunPass(Pass.Key, e, callAllOnGUI);
                }

                if (s_Types.Count > 0)
                {
                    s_TypeOrdinals.Clear();
                    foreach (var kv in s_Types)
                    {
                        var field = last.FirstOrDefault(d => d.Kind == "TextField" && d.ControlName == kv.Key) ?? Find(last, kv.Key, d => d.Kind == "TextField");
                        if (field != null) s_TypeOrdinals[field.Ordinal] = kv.Value;
                    }
                    s_Types.Clear();
                    if (s_TypeOrdinals.Count > 0)
                        last = RunPass(Pass.Typing, new Event(EventType.KeyDown) { mousePosition = mouse }, callAllOnGUI);
                    s_TypeOrdinals.Clear();
                }

                if (s_Slides.Count > 0)
                {
                    s_SlideOrdinals.Clear();
                    foreach (var (text, value) in s_Slides)
                    {
                        var target = Find(last, text, d => d.Kind == "Slider");
                        if (target != null && target.Enabled) s_SlideOrdinals[target.Ordinal] = Mathf.Clamp(value, Mathf.Min(target.Min, target.Max), Mathf.Max(target.Min, target.Max));
                    }
                    s_Slides.Clear();
                    if (s_SlideOrdinals.Count > 0)
                        last = RunPass(Pass.Slide, new Event(EventType.MouseDrag) { mousePosition = mouse }, callAllOnGUI);
                    s_SlideOrdinals.Clear();
                }

                if (s_Clicks.Count > 0 || s_Drags.Count > 0)
                {
                    bool any = s_Clicks.Count > 0;
                    var down = RunPass(Pass.MouseDown, new Event(EventType.MouseDown) { mousePosition = mouse }, callAllOnGUI);
                    s_Drags.Clear();
                    s_FireOrdinals.Clear();
                    bool found = false, fired = false;
                    Vector2 at = mouse;
                    foreach (var text in s_Clicks)
                    {
                        var target = FindInRow(down, text) ?? Find(down, text, d => d.Kind == "Button");
                        if (target == null) continue;
                        found = true;
                        if (!target.Enabled) continue;
                        fired = true;
                        s_FireOrdinals.Add(target.Ordinal);
                        at = target.Rect.center;
                    }
                    s_Clicks.Clear();
                    last = RunPass(Pass.MouseUp, new Event(EventType.MouseUp) { mousePosition = at }, callAllOnGUI);
                    s_FireOrdinals.Clear();
                    if (any) { LastClickFound = found; LastClickFired = fired; }
                }

                var repaint = RunPass(Pass.Repaint, new Event(EventType.Repaint) { mousePosition = mouse }, callAllOnGUI);
                Drawn.Clear();
                Drawn.AddRange(repaint);
            }
            finally
            {
                s_Pass = Pass.None;
                s_FireOrdinals.Clear();
                s_SlideOrdinals.Clear();
                s_TypeOrdinals.Clear();
                Event.current = new Event(EventType.Layout);
            }
        }

        static List<GUIDrawn> RunPass(Pass pass, Event e, Action callAllOnGUI)
        {
            s_Pass = pass;
            s_Records = new List<GUIDrawn>();
            s_NextOrdinal = 0;
            s_NextLine = 0;
            GUI.BeginPass();
            GUILayoutUtility.BeginPass();
            Event.current = e;
            try { callAllOnGUI(); }
            finally
            {
                GUILayoutUtility.EndPass();
                AbsorbLabels(s_Records);
            }
            return s_Records;
        }

        static Vector2 MouseGuiPosition()
        {
            Vector3 m = Input.mousePosition;
            return new Vector2(m.x, UnityEngine.Screen.height - m.y);
        }

        static EventModifiers Modifiers()
        {
            var m = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            return m;
        }

        static char KeyChar(KeyCode key)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z) return (char)('a' + (key - KeyCode.A));
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (char)('0' + (key - KeyCode.Alpha0));
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return (char)('0' + (key - KeyCode.Keypad0));
            if (key == KeyCode.Space) return ' ';
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) return '\n';
            return '\0';
        }

        /// <summary>A blank button takes as its text the labels drawn inside its rect after it (in the same window).</summary>
        static void AbsorbLabels(List<GUIDrawn> records)
        {
            for (int i = 0; i < records.Count; i++)
            {
                var b = records[i];
                if (b.Kind != "Button" || !string.IsNullOrEmpty(b.Text)) continue;
                var parts = new List<string>();
                for (int j = i + 1; j < records.Count; j++)
                {
                    var l = records[j];
                    if (l.IsControl && l.Kind != "Label") break;
                    if (l.Kind != "Label" || l.Window != b.Window || string.IsNullOrEmpty(l.Text)) continue;
                    if (!b.Rect.Contains(l.Rect.center)) continue;
                    l.InsideButton = true;
                    parts.Add(l.Text);
                }
                b.Text = string.Join(" ", parts);
            }
        }

        /// <summary>The first record passing the filter whose text (or control name) equals the text; else the first that contains it (case is ignored only if nothing matches with case).</summary>
        public static GUIDrawn Find(IEnumerable<GUIDrawn> records, string text, Func<GUIDrawn, bool> filter = null)
        {
            var list = records.Where(r => filter == null || filter(r)).ToList();
            foreach (var cmp in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                var hit = list.FirstOrDefault(r => string.Equals(r.Text?.Trim(), text.Trim(), cmp) || string.Equals(r.ControlName, text, cmp))
                          ?? list.FirstOrDefault(r => (r.Text != null && r.Text.IndexOf(text, cmp) >= 0) || (r.ControlName != null && r.ControlName.IndexOf(text, cmp) >= 0));
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>"ROW > BUTTON": the button laid out on the row of a label or field whose text or name contains ROW, or of a button with that text.</summary>
        static GUIDrawn FindInRow(List<GUIDrawn> records, string text)
        {
            int cut = text.IndexOf(" > ", StringComparison.Ordinal);
            if (cut < 0) return null;
            string row = text.Substring(0, cut), button = text.Substring(cut + 3);
            foreach (var r in records.Where(r => r.Line > 0 && (r.Kind != "Button" || r.Text == row) && (r.Text?.Contains(row) == true || r.ControlName?.Contains(row) == true)))
            {
                var hit = Find(records.Where(b => b.Line == r.Line), button, d => d.Kind == "Button");
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// The last frame's drawing as text lines: window titles as "== title ==", labels as their text, buttons as
        /// [text] (disabled ones as [text] (disabled)), fields as name: value, sliders as label: value. Controls laid
        /// out in one GUILayout row share a line.
        /// </summary>
        public static string[] Screen()
        {
            var lines = new List<string>();
            int currentLine = int.MinValue;
            var sb = new StringBuilder();
            void Flush() { if (sb.Length > 0) lines.Add(sb.ToString().TrimEnd()); sb.Clear(); }
            foreach (var d in Drawn)
            {
                string text = Describe(d);
                if (text == null) continue;
                if (d.Line != currentLine || d.Line < 0) { Flush(); currentLine = d.Line; }
                else sb.Append("  ");
                sb.Append(text);
            }
            Flush();
            return lines.ToArray();
        }

        static string Describe(GUIDrawn d)
        {
            string disabled = d.Enabled ? "" : " (disabled)";
            switch (d.Kind)
            {
                case "Window": return "== " + (string.IsNullOrEmpty(d.Text) ? "window " + d.Window : d.Text) + " ==";
                case "Label": return d.InsideButton || string.IsNullOrEmpty(d.Text) ? null : d.Text;
                case "Button": return "[" + d.Text + "]" + disabled;
                case "TextField":
                    return (d.ControlName ?? (string.IsNullOrEmpty(d.Text) ? "field" : d.Text)) + ": " + d.Value + disabled;
                case "Slider": return (string.IsNullOrEmpty(d.Text) ? "slider" : d.Text) + ": " + d.Value + disabled;
                default: return null;
            }
        }

        // ---------------------------------------------------------------- used by the controls

        internal static string TypedFor(GUIDrawn field) =>
            s_Pass == Pass.Typing && s_TypeOrdinals.TryGetValue(field.Ordinal, out var t) ? t : null;

        internal static bool DragFor(int windowId, out Vector2 delta)
        {
            delta = default;
            return s_Pass == Pass.MouseDown && s_Drags.TryGetValue(windowId, out delta);
        }

        internal static GUIDrawn Record(string kind, string text, Rect rect, bool control, string value = null)
        {
            var d = new GUIDrawn
            {
                Kind = kind, Text = text ?? "", Rect = GUI.ToGuiSpace(rect), Value = value, Enabled = GUI.enabled,
                Window = GUI.CurrentWindow, Color = GUI.color * GUI.contentColor,
                Line = GUILayoutUtility.CurrentLine(),
            };
            if (control)
            {
                d.Ordinal = s_NextOrdinal++;
                d.ControlName = GUI.TakeNextControlName();
            }
            s_Records.Add(d);
            return d;
        }

        internal static int NewLine() => -(++s_NextLine) - 1;

        internal static string Format(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
