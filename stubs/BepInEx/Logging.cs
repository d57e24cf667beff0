// Stand-in for BepInEx's logging: named log sources writing to stdout and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data.ToString());
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        // The host calls this at start so the log file only holds the current run.
        public static void Reset()
        {
            File.WriteAllText(LogFilePath, string.Empty);
        }

        // Paths.SetGameRoot runs before anything logs.
        private static string LogFilePath
        {
            get { return Path.Combine(Paths.BepInExRootPath, "LogOutput.log"); }
        }

        internal static void Write(LogLevel level, string source, string message)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + message;
            Console.WriteLine(line);
            // Open, append, close: every line is on disk even if the process dies next.
            File.AppendAllText(LogFilePath, line + Environment.NewLine);
        }
    }
}
