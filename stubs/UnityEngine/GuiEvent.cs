// Stand-in for the Unity engine: IMGUI events (Event, EventType, EventModifiers) that drive the layout, input and repaint passes.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

    public class Event
    {
        EventType m_Type;
        EventType m_RawType;

        public Event() { }
        public Event(EventType type) { m_Type = m_RawType = type; }

        /// <summary>The event being processed (set by GUIHost for each pass).</summary>
        public static Event current { get; set; } = new Event(EventType.Layout);

        /// <summary>The event's type; becomes Used once a control (or Use()) takes it.</summary>
        public EventType type { get => m_Type; set { m_Type = value; if (value != EventType.Used && value != EventType.Ignore) m_RawType = value; } }
        /// <summary>The type the event was raised with, even after it was used.</summary>
        public EventType rawType => m_RawType;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public EventModifiers modifiers { get; set; }

        /// <summary>Marks the event as used, so later controls ignore it (type becomes Used; rawType keeps the original).</summary>
        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }

        public override string ToString() => "Event:" + m_Type + (m_RawType == EventType.KeyDown ? " " + keyCode : "");
    }
}
