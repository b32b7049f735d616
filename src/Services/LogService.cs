/*
 * Appends timestamped diagnostic lines to one per-user log file through a single shared writer,
 * which is opened lazily on the first enabled write and kept until ClearLog or Close disposes it.
 * Write and WriteError do nothing unless IsEnabled is set, and both go through WriteLine, which
 * holds one lock and swallows any exception so logging never throws into callers. After Close or
 * ClearLog, the next enabled write opens the file again.
 */
using System;
using System.IO;

namespace BRAVINO.Services
{
    /// <summary>
    /// Servizio di logging per diagnostica.
    /// Scrive in %APPDATA%\Garreno\garreno_debug.log
    /// Disabilitato di default — abilitare con LogService.IsEnabled = true
    /// </summary>
    public static class LogService
    {
        private static readonly string _logPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Garreno", "garreno_debug.log");

        private static readonly object _sync = new();
        private static StreamWriter? _writer;

        /// <summary>
        /// Abilita o disabilita il logging. Default: disabilitato.
        /// </summary>
        public static bool IsEnabled { get; set; } = false;

        private static StreamWriter GetWriter()
        {
            // Once created, the same writer is returned on every later call, so the file stays
            // open between writes.
            if (_writer != null) return _writer;
            var dir = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Append keeps lines from earlier runs, FileShare.ReadWrite lets other processes open
            // the file while it is held, and AutoFlush writes each line out immediately.
            _writer = new StreamWriter(new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true
            };
            return _writer;
        }

        private static void WriteLine(string line)
        {
            try
            {
                // GetWriter runs only inside this lock, so two threads cannot both create a
                // writer.
                lock (_sync)
                {
                    GetWriter().WriteLine(line);
                }
            }
            catch { }
        }

        public static void Write(string message)
        {
            if (!IsEnabled) return;
            WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
        }
        public static void WriteError(string message, Exception? ex = null)
        {
            if (!IsEnabled) return;
            // Only the exception type name and message are recorded; the stack trace is not.
            var detail = ex != null ? $" | {ex.GetType().Name}: {ex.Message}" : "";
            WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ERROR: {message}{detail}");
        }

        public static void ClearLog()
        {
            try
            {
                lock (_sync)
                {
                    // The writer is disposed first so its file handle is released before the
                    // delete.
                    _writer?.Dispose();
                    _writer = null;
                    if (File.Exists(_logPath)) File.Delete(_logPath);
                }
            }
            catch { }
        }

        /// <summary>Chiude il file di log per liberare il file handle.</summary>
        public static void Close()
        {
            try { lock (_sync) { _writer?.Dispose(); _writer = null; } } catch { }
        }

        public static string GetLogPath() => _logPath;
    }
}
