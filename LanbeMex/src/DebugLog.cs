using System;
using System.IO;
using System.Linq;

namespace LanbeMex
{
    /// <summary>
    /// Opt-in diagnostics for the timecode helper (disabled by default, enabled
    /// with "--debug"). Every line is appended to the file immediately, because
    /// this process can be killed without any chance to run cleanup code, so
    /// buffered output would be lost exactly when it is needed.
    /// </summary>
    public static class DebugLog
    {
        // Default is "disabled": a standalone run behaves like a normal helper
        // and does not write a diagnostics file.
        public static bool Enabled = false;

        /// <summary>
        /// Serializes the size check and every append, so concurrent writers from different threads
        /// never interleave within the file.
        /// </summary>
        private static readonly object Lock = new object();
        private static string? _path;

        // The file is deleted at session start once it has grown past this size,
        // rather than being left to grow without limit.
        private const long MaxBytes = 5 * 1024 * 1024;

        /// <summary>
        /// Resolved lazily and cached on first use; the desktop folder is looked up only once per
        /// process.
        /// </summary>
        public static string Path => _path ??= System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "LanbeMex_Debug.txt");

        /// <summary>
        /// Starts a diagnostics session if enabled; does nothing when disabled,
        /// so a standalone run writes no debug file at all.
        /// </summary>
        public static void StartSession(string[] args)
        {
            if (!Enabled)
                return;

            lock (Lock)
            {
                // A failed size check or delete is ignored; the session still starts and appends
                // to whatever file exists.
                try
                {
                    var fileInfo = new FileInfo(Path);
                    if (fileInfo.Exists && fileInfo.Length > MaxBytes)
                        fileInfo.Delete(); // oversized file: start again from a clean one
                }
                catch { }
            }
            Write($"================ LanbeMex session start pid={Environment.ProcessId} args=[{string.Join(" ", args)}] ================");
        }

        /// <summary>
        /// Appends one timestamped line to the diagnostics file (no-op when disabled).
        /// Never throws: logging must not be able to break the code it observes.
        /// </summary>
        public static void Write(string message)
        {
            if (!Enabled)
                return;

            // Local time with milliseconds, e.g. "2024-01-01 12:00:00.123 message", so that lines
            // from different threads can be ordered.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
            // Also mirrored to stderr, where the parent process can capture it even if the file
            // cannot be written.
            Console.Error.WriteLine(line);

            lock (Lock)
            {
                try
                {
                    File.AppendAllText(Path, line + Environment.NewLine);
                }
                catch
                {
                    // Nowhere to log this.
                }
            }
        }
    }
}
