// Stand-in for the Unity engine: Time (advanced by EngineHost.Frame), Application, Screen, Cursor and Debug.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        static double s_Time, s_Unscaled, s_FixedTime, s_FixedUnscaled, s_FixedAccumulator;
        static float s_Delta, s_UnscaledDelta;
        static bool s_InFixed;

        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static float unscaledTime => (float)(s_InFixed ? s_FixedUnscaled : s_Unscaled);
        public static double unscaledTimeAsDouble => s_InFixed ? s_FixedUnscaled : s_Unscaled;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledDeltaTime => s_InFixed ? fixedUnscaledDeltaTime : s_UnscaledDelta;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Any value is stored, including negative ones; Unity expects a value from 0 to 100 and
        /// logs an error for anything outside that range.
        /// </summary>
        public static float timeScale { get; set; } = 1f;

        internal static void HostAdvance(float step)
        {
            frameCount++;
            s_UnscaledDelta = step;
            // The step is used as given; Unity clamps deltaTime to Time.maximumDeltaTime.
            s_Delta = step * timeScale;
            s_Time += s_Delta;
            s_Unscaled += step;
            s_FixedAccumulator += s_Delta;
        }

        /// <summary>How many fixed steps fit in the time accumulated so far (one per frame at the default settings).</summary>
        internal static int HostTakeFixedSteps()
        {
            int n = 0;
            float step = fixedDeltaTime;
            if (step <= 0f) return 0;
            // At most 8 steps are taken per frame, and the rest stays in the accumulator; Unity
            // limits catch-up through maximumDeltaTime instead. For example, one 1/60 s frame at
            // scale 1 gives one step.
            while (s_FixedAccumulator >= step - 1e-6 && n < 8)
            {
                s_FixedAccumulator -= step;
                n++;
            }
            return n;
        }

        internal static void HostBeginFixedStep()
        {
            s_FixedTime += fixedDeltaTime;
            s_FixedUnscaled += fixedUnscaledDeltaTime;
            s_InFixed = true;
        }

        internal static void HostEndFixedStep() => s_InFixed = false;

        internal static void HostReset()
        {
            s_Time = s_Unscaled = s_FixedTime = s_FixedUnscaled = s_FixedAccumulator = 0;
            s_Delta = s_UnscaledDelta = 0f;
            s_InFixed = false;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 1f / 60f;
        }
    }

    public static class Application
    {
        static readonly string s_DefaultRoot = Path.Combine(Path.GetTempPath(), "UnityStandIn");

        /// <summary>Settable by the host (a folder it chooses).</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(s_DefaultRoot, "PersistentData");
        /// <summary>Settable by the host.</summary>
        public static string streamingAssetsPath { get; set; } = Path.Combine(s_DefaultRoot, "StreamingAssets");
        /// <summary>Settable by the host.</summary>
        public static string version { get; set; } = "1.0.0";
        /// <summary>Settable by the host.</summary>
        public static bool isFocused { get; set; } = true;

        /// <summary>Every URL the program asked to open, oldest first (nothing is opened).</summary>
        public static readonly List<string> HostOpenedUrls = new List<string>();

        public static void OpenURL(string url)
        {
            HostOpenedUrls.Add(url);
            Console.WriteLine("[Application] OpenURL " + url);
        }

        internal static void HostReset()
        {
            persistentDataPath = Path.Combine(s_DefaultRoot, "PersistentData");
            streamingAssetsPath = Path.Combine(s_DefaultRoot, "StreamingAssets");
            version = "1.0.0";
            isFocused = true;
            HostOpenedUrls.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size stays fixed until HostSetSize is called; Unity reports the real window or
        /// display size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void HostSetSize(int w, int h)
        {
            width = w;
            height = h;
        }

        internal static void HostReset() => HostSetSize(1920, 1080);
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;

        internal static void HostReset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    /// <summary>
    /// Unity also has Assert with the value 1, which this enum leaves out.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            EngineHost.Exceptions.Add(exception);
            Write(LogType.Exception, exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message is null ? "Null" : message.ToString();
            switch (type)
            {
                case LogType.Log:
                    // Messages go to standard output rather than the Unity console or player log.
                    Console.WriteLine(text);
                    break;
                case LogType.Warning:
                    Console.WriteLine("[Warning] " + text);
                    break;
                default:
                    Console.WriteLine("[" + type + "] " + text);
                    break;
            }
        }
    }
}
