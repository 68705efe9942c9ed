/*
 * Appends timestamped lines, with the process id and a level, to one log file per name. Writes
 * within the process are serialised by a lock, and the folder is created on each write.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.VantageService.Utilities.LogUtil
{
    public static class Logger
    {
        private static readonly object SyncRoot = new object();
        private static string _logFile;

        // The log is %ProgramData%\Evritra\Logs\<name>.log; lines logged before Setup are dropped.
        public static void Setup(string name)
        {
            // Calling Setup again sends later lines to the new file.
            _logFile = Environment.ExpandEnvironmentVariables($"%programdata%\\Evritra\\Logs\\{name}.log");
        }

        public static void Error(string message) => Write("ERROR", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Trace(string message) => Write("TRACE", message);

        public static void Debug(string message) => Write("DEBUG", message);

        private static void Write(string level, string message)
        {
            // The path is read once so that a concurrent Setup can't change it between the check
            // and the write.
            var logFile = _logFile;
            if (logFile == null)
                return;
            try
            {
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFile) ?? ".");
                    // Each line holds the local time to the millisecond, the process id in
                    // brackets, the level and the message.
                    File.AppendAllText(logFile,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Process.GetCurrentProcess().Id}] {level} {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // Logging never breaks the install.
            }
        }
    }
}
