using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelroFen.PortSetup
{
    /// <summary>
    /// Diagnostic log written to C:\ProgramData\TelroFen\Logs\VeltaZo.log.
    ///
    /// Logging is strictly best-effort: a log failure (for example a locked or
    /// missing directory) must never change the setup result. Every write is
    /// guarded by a lock so that concurrent writers in this process cannot
    /// interleave a record halfway through a line.
    ///
    /// The file is rolled over once it exceeds MaxLogBytes so repeated
    /// install / repair cycles cannot fill the customer's disk. One previous
    /// generation is kept as .old.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Size threshold for rolling. A file reaching 2 * 1024 * 1024 = 2097152 bytes is moved to
        /// .old before the next append.
        /// </summary>
        private const long MaxLogBytes = 2L * 1024 * 1024; // 2 MB

        private static readonly object Sync = new object();
        /// <summary>
        /// Read once at type initialisation, so each record carries the same process id without a
        /// Process lookup per write.
        /// </summary>
        private static readonly int ProcessId = GetProcessId();
        private static string _logPath;
        private static bool _logPathResolved;

        internal static void Write(string message)
        {
            // The timestamp is built before taking the lock, so it marks when Write was called
            // rather than when the lock was acquired.
            string line = string.Format(CultureInfo.InvariantCulture,
                                        "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}",
                                        DateTime.Now, ProcessId, message);

            // Writing the message to standard output as well lets the caller
            // echo it even when VeltaZo.log itself is unavailable.
            try { Console.Out.WriteLine(message); } catch (Exception) { /* no console attached */ }

            // Path resolution, rolling and appending happen under the same lock, so two writers
            // cannot both roll the file or append between a size check and a move.
            lock (Sync)
            {
                try
                {
                    string path = ResolveLogPath();
                    if (path == null) { return; }

                    // Rolling happens before the append, so the record that crosses the limit
                    // still lands in the current file and the next write starts a new one.
                    Roll(path);
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception)
                {
                    // Never let logging abort an installation.
                }
            }
        }

        internal static void Write(string format, params object[] args)
        {
            // Formatting uses the invariant culture so numbers and dates in the log do not change
            // with the machine locale.
            Write(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        internal static void WriteException(string context, Exception ex)
        {
            Write("{0}: {1}: {2}", context, ex.GetType().Name, ex.Message);
        }

        internal static string LogPath
        {
            get
            {
                // Takes the same lock as Write because ResolveLogPath sets two static fields that
                // must not be seen half-updated.
                lock (Sync) { return ResolveLogPath(); }
            }
        }

        private static int GetProcessId()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                return process.Id;
            }
        }

        private static string ResolveLogPath()
        {
            // Resolution runs at most once per process. A failure is remembered as null, and every
            // later write is skipped without retrying the directory creation.
            if (_logPathResolved) { return _logPath; }

            // Set before the attempt so that an exception still counts as resolved and the failure
            // is not retried on every call.
            _logPathResolved = true;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                          "TelroFen", "Logs");
                Directory.CreateDirectory(dir);
                _logPath = Path.Combine(dir, "VeltaZo.log");
            }
            catch (Exception)
            {
                _logPath = null;
            }

            return _logPath;
        }

        private static void Roll(string path)
        {
            FileInfo info = new FileInfo(path);
            // A missing file or one below the limit is left alone. Only a file at or above
            // MaxLogBytes is rolled.
            if (!info.Exists || info.Length < MaxLogBytes) { return; }

            string previous = path + ".old";
            // File.Move throws if the target exists, so the older generation is deleted first.
            // Only one .old file is ever kept.
            if (File.Exists(previous)) { File.Delete(previous); }
            File.Move(path, previous);
        }
    }
}
