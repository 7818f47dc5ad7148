// Stand-in for the Unity engine: GUIUtility (keyboard focus, per-control state objects, the clipboard) and TextEditor.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUIUtility
    {
        static readonly Dictionary<(Type, int), object> s_State = new Dictionary<(Type, int), object>();

        /// <summary>Id of the control with keyboard focus (0: none).</summary>
        public static int keyboardControl { get; set; }

        /// <summary>The clipboard (held in process).</summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>The state object of this type for a control id, created on first use.</summary>
        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_State.TryGetValue((t, controlID), out var o)) s_State[(t, controlID)] = o = Activator.CreateInstance(t);
            return o;
        }

        internal static void HostReset()
        {
            s_State.Clear();
            keyboardControl = 0;
            systemCopyBuffer = "";
        }
    }

    /// <summary>Text editing state of a field: text, cursor and selection.</summary>
    public class TextEditor
    {
        string m_Text = "";
        int m_Cursor, m_Select;

        /// <summary>The edited text; setting it puts the cursor at the end.</summary>
        public string text
        {
            get => m_Text;
            set { m_Text = value ?? ""; m_Cursor = m_Select = m_Text.Length; }
        }
        bool hasSelection => m_Cursor != m_Select;

        /// <summary>Deletes the selection, or else the character before the cursor.</summary>
        public void Backspace()
        {
            if (hasSelection) { DeleteSelection(); return; }
            if (m_Cursor <= 0) return;
            m_Text = m_Text.Remove(m_Cursor - 1, 1);
            m_Cursor = m_Select = m_Cursor - 1;
        }

        void DeleteSelection()
        {
            int start = Math.Min(m_Cursor, m_Select);
            m_Text = m_Text.Remove(start, Math.Abs(m_Cursor - m_Select));
            m_Cursor = m_Select = start;
        }
    }
}
