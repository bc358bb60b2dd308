// Stand-in of the mod loader's logging: sources write to the listeners; the console listener prints.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Prints all levels. BepInEx's console listener filters by its configured levels.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // Every source writes straight to Logger.Listeners in this stub. In BepInEx a
            // ManualLogSource reaches listeners only after it is added to Logger.Sources.
            foreach (ILogListener l in Logger.Listeners.ToArray())
                l.LogEvent(this, args);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
