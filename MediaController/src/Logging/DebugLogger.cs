using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace MediaController.Logging
{
    /// <summary>
    /// Thread-safe diagnostic log written to a file. With a null path the logger is silent and
    /// every call returns at once.
    /// </summary>
    public class DebugLogger : IDisposable
    {
        /// <summary>
        /// One lock serialises every write, so lines from parallel workers never interleave.
        /// </summary>
        private readonly object _lock = new();
        private readonly StreamWriter? _writer;
        private readonly Stopwatch _timer = Stopwatch.StartNew();
        /// <summary>
        /// Scope depth follows the async flow, so each worker indents its own nested steps.
        /// </summary>
        private readonly AsyncLocal<int> _depth = new();
        private bool _disposed;

        public DebugLogger(string? logPath)
        {
            if (string.IsNullOrEmpty(logPath))
            {
                return;
            }

            var directory = Path.GetDirectoryName(Path.GetFullPath(logPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Append, so several runs pointed at the same path keep their history; every line is
            // flushed at once so the log survives a crash.
            _writer = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8)
            {
                AutoFlush = true
            };
            Write("LOG", $"Debug log started (PID {Environment.ProcessId})", null);
        }

        /// <summary>
        /// Logs one step with its category and optional multi-line details.
        /// </summary>
        public void LogStep(string category, string message, string? details = null)
        {
            Write(category, message, details);
        }

        /// <summary>
        /// Logs an exception with its type, message, stack trace and inner exceptions.
        /// </summary>
        public void LogException(string category, Exception ex)
        {
            if (_writer == null) return;

            var details = new StringBuilder();
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current != ex) details.AppendLine("--- Inner exception ---");
                details.AppendLine($"{current.GetType().FullName}: {current.Message}");
                if (!string.IsNullOrEmpty(current.StackTrace)) details.AppendLine(current.StackTrace);
            }
            Write(category, $"EXCEPTION: {ex.GetType().Name} - {ex.Message}", details.ToString().TrimEnd());
        }

        /// <summary>
        /// Logs the managed heap size and the process working set.
        /// </summary>
        public void LogMemoryUsage()
        {
            if (_writer == null) return;

            using var process = Process.GetCurrentProcess();
            Write("MEMORY",
                $"Managed heap: {GC.GetTotalMemory(false) / (1024.0 * 1024.0):F1} MB, " +
                $"working set: {process.WorkingSet64 / (1024.0 * 1024.0):F1} MB", null);
        }

        /// <summary>
        /// Logs the start of one manifest entry.
        /// </summary>
        public void LogFileProcessingStart(string sourcePath, string destinationPath)
        {
            Write("FILE", $"Processing file: {Path.GetFileName(sourcePath)}",
                $"Source: {sourcePath}\nDestination: {destinationPath}");
        }

        /// <summary>
        /// Opens a named scope: its start and end (with the elapsed time) are logged, and steps
        /// inside it are indented. Dispose the returned object to close it.
        /// </summary>
        public IDisposable BeginScope(string name)
        {
            Write("SCOPE", $"BEGIN {name}", null);
            _depth.Value++;
            return new Scope(this, name);
        }

        private void Write(string category, string message, string? details)
        {
            if (_writer == null) return;

            var indent = new string(' ', _depth.Value * 2);
            var line = new StringBuilder();
            line.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [+{_timer.Elapsed.TotalSeconds,9:F3}s] ");
            line.Append($"[T{Environment.CurrentManagedThreadId,3}] {indent}[{category}] {message}");
            if (!string.IsNullOrEmpty(details))
            {
                foreach (var detailLine in details.Split('\n'))
                {
                    line.Append($"\n{indent}    {detailLine.TrimEnd('\r')}");
                }
            }

            lock (_lock)
            {
                if (_disposed) return;
                _writer.WriteLine(line.ToString());
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _writer?.Dispose();
            }
        }

        private sealed class Scope : IDisposable
        {
            private readonly DebugLogger _logger;
            private readonly string _name;
            private readonly Stopwatch _elapsed = Stopwatch.StartNew();
            private bool _closed;

            public Scope(DebugLogger logger, string name)
            {
                _logger = logger;
                _name = name;
            }

            public void Dispose()
            {
                if (_closed) return;
                _closed = true;
                if (_logger._depth.Value > 0) _logger._depth.Value--;
                _logger.Write("SCOPE", $"END {_name} ({_elapsed.Elapsed.TotalMilliseconds:F0} ms)", null);
            }
        }
    }
}
