// Stand-in for the BepInEx mod loader: BepInEx.Logging (LogLevel, ManualLogSource writing to the console, Logger.CreateLogSource).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public class ManualLogSource : IDisposable
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Raised for every line this source writes.</summary>
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            string line = args.ToString();
            Logger.Write(line);
            LogEvent?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        static Logger() { UnityEngine.EngineHost.Resetting += () => { lock (HostLines) HostLines.Clear(); }; }

        /// <summary>Every source created so far.</summary>
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        /// <summary>Host: every line written by any source, in order (also printed to the console).</summary>
        public static readonly List<string> HostLines = new List<string>();

        /// <summary>Host: set false to keep the lines off the console (they are still kept in HostLines).</summary>
        public static bool HostEcho { get; set; } = true;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Write(string line)
        {
            lock (HostLines) HostLines.Add(line);
            if (HostEcho) Console.WriteLine(line);
        }
    }
}
