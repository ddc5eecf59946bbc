/*
 * Appends UTC-timestamped lines tagged with a level to the shared log file, creating the program
 * data folder first. A static lock serializes appends within the process, and any I/O error is
 * silently dropped.
 */
using System;
using System.IO;

namespace VeltaNor.Services
{
    public static class LogService
    {
        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);

        public static void Write(string level, string message)
        {
            try
            {
                Directory.CreateDirectory(Paths.ProgramDataRoot);
                var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z [{level}] {message}";
                lock (_lock)
                {
                    File.AppendAllText(Paths.LogPath, line + Environment.NewLine);
                }
            }
            catch { }
        }

        private static readonly object _lock = new();
    }
}
