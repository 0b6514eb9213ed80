/*
 * Writes timestamped lines to a general log and, when PerformanceEnabled is set, to a separate
 * performance log, both in a per-user data folder. Every write swallows its own errors, so logging
 * never throws to the caller. WriteRateLimited drops repeats of a key within an interval before
 * passing the message on to Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BelreTo
{
    internal static class AppLog
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, DateTime> LastByKey = new Dictionary<string, DateTime>();
        private static string _logPath;

        public static bool PerformanceEnabled;
        public static string DataDirectory
        {
            get
            {
                // The directory is created on every read, so callers may write into it straight
                // away.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELVILOR External Map");
                Directory.CreateDirectory(directory);
                return directory;
            }
        }

        public static string LogPath
        {
            get
            {
                if (_logPath == null) _logPath = Path.Combine(DataDirectory, "BelreTo.log");
                return _logPath;
            }
        }
        public static string PerformanceLogPath { get { return Path.Combine(DataDirectory, "performance-measurement.log"); } }

        public static void StartPerformanceSession()
        {
            if (!PerformanceEnabled) return;
            // Each session starts by truncating the file to a single header line.
            try { File.WriteAllText(PerformanceLogPath, "SELVILOR External Map performance measurement" + Environment.NewLine); }
            catch { }
        }

        public static void WritePerformance(string message)
        {
            if (!PerformanceEnabled) return;
            try { File.AppendAllText(PerformanceLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine); }
            catch { }
        }

        public static void Write(string message)
        {
            // The lock keeps appends from threads in this process from interleaving; performance
            // writes do not take it.
            lock (Sync)
            {
                try
                {
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine;
                    File.AppendAllText(LogPath, line);
                }
                catch { }
            }
        }

        public static void WriteRateLimited(string key, string message, TimeSpan interval)
        {
            DateTime last; DateTime now;
            lock (Sync)
            {
                // UTC keeps local clock shifts such as daylight-saving changes out of the interval
                // check.
                now = DateTime.UtcNow;
                if (LastByKey.TryGetValue(key, out last) && now - last < interval) return;
                // The time is recorded before writing, so a message whose write fails still blocks
                // repeats; with 30 seconds, calls at 0, 10 and 31 seconds write the first and
                // third.
                LastByKey[key] = now;
            }
            Write(message);
        }
    }
}
