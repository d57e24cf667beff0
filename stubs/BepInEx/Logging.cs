// Stand-in for BepInEx's logging: named log sources writing to stdout and BepInEx/LogOutput.log.
using System;
using System.IO;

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
        Debug = 32,
        All = 63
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
            Logger.Write(level, SourceName, data == null ? "null" : data.ToString());
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        private static readonly object WriteLock = new object();

        // Lets a test harness see every line (level, source, message) without parsing stdout.
        public static event Action<LogLevel, string, string> MessageLogged;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        // The host calls this at start so the log file only holds the current run.
        public static void Reset()
        {
            string path = LogFilePath;
            if (path == null)
            {
                return;
            }
            lock (WriteLock)
            {
                File.WriteAllText(path, string.Empty);
            }
        }

        // Null until Paths.SetGameRoot ran; lines then only go to stdout.
        private static string LogFilePath
        {
            get { return Paths.BepInExRootPath == null ? null : Path.Combine(Paths.BepInExRootPath, "LogOutput.log"); }
        }

        internal static void Write(LogLevel level, string source, string message)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + message;
            lock (WriteLock)
            {
                // Debug lines are too chatty for the console, as in the real loader's default setup.
                if (level != LogLevel.Debug)
                {
                    Console.WriteLine(line);
                }
                string path = LogFilePath;
                if (path != null)
                {
                    try
                    {
                        // Open, append, close: every line is on disk even if the process dies next.
                        File.AppendAllText(path, line + Environment.NewLine);
                    }
                    catch (IOException)
                    {
                        // A log file locked by another reader must not break the caller.
                    }
                }
            }
            MessageLogged?.Invoke(level, source, message);
        }
    }
}
