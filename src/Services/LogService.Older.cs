/*
 * Keeps a process-wide, append-only diagnostic log in the roaming application-data folder, off
 * until IsEnabled is set. Write and WriteError add a local timestamp and pass lines to one lazily
 * opened StreamWriter shared under a lock. ClearLog and Close dispose that writer, and the next
 * write reopens the file in append mode. Logging failures are swallowed so callers never see them.
 */
using System;
using System.IO;

namespace BRAVINO.Services
{
    /// <summary>
    /// Centralny logger diagnostyczny. Wszystkie wpisy lądują w
    /// %AppData%\Roaming\Garreno\garreno_debug.log.
    /// </summary>
    public static class LogService
    {
        private static readonly string _logPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno", "garreno_debug.log");
        /// <summary>
        /// Created on the first write and reset to null by ClearLog and Close.
        /// </summary>
        private static StreamWriter? _writer;
        private static readonly object _sync = new object();

        /// <summary>
        /// Domyślnie wyłączony.
        /// </summary>
        public static bool IsEnabled { get; set; } = false;

        /// <summary>
        /// Callers must hold _sync. FileShare.ReadWrite lets other processes read the log while it
        /// is open, and AutoFlush puts each line on disk immediately.
        /// </summary>
        private static StreamWriter? GetWriter()
        {
            if (_writer != null) return _writer;
            var dir = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            _writer = new StreamWriter(new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            return _writer;
        }

        private static void WriteLine(string line)
        {
            try
            {
                lock (_sync)
                {
                    GetWriter()?.WriteLine(line);
                }
            }
            catch { }
        }

        public static void Write(string message)
        {
            if (!IsEnabled) return;
            // Timestamps use local time with milliseconds.
            WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// Zapis wyjątku z poziomu ERROR.
        /// </summary>
        public static void WriteError(string message, Exception? ex = null)
        {
            if (!IsEnabled) return;
            // Only the exception type name and message are recorded, with no stack trace.
            var suffix = ex != null ? " | " + ex.GetType().Name + ": " + ex.Message : "";
            WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ERROR: {message}{suffix}");
        }

        /// <summary>
        /// Zamyka i usuwa plik logu.
        /// </summary>
        public static void ClearLog()
        {
            try
            {
                lock (_sync)
                {
                    _writer?.Dispose();
                    _writer = null;
                    // The writer is disposed first so the file can be deleted; the next write
                    // creates a fresh file.
                    if (File.Exists(_logPath)) File.Delete(_logPath);
                }
            }
            catch { }
        }

        public static void Close()
        {
            try
            {
                lock (_sync)
                {
                    _writer?.Dispose();
                    _writer = null;
                }
            }
            catch { }
        }

        public static string GetLogPath() => _logPath;
    }
}
