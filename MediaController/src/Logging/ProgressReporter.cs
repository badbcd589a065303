/*
 * Tracks each file while files are processed concurrently, and prints progress either as
 * timestamped lines or as one console line rewritten in place with carriage returns. Callers
 * report ReportFileStart for a path, then any ReportOperation calls, then ReportFileComplete.
 * Operations and completions are looked up by path, so a path that was never started, or was
 * already completed, is ignored. Every public method holds one lock, so the counters, the
 * dictionary and the mode flag are only changed under it, and UpdateProgressDisplay is only
 * reached from inside that lock. Line mode can begin in the constructor or later when the console
 * width can't be read, and nothing ever switches it off again.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MediaController.Logging
{
    /// <summary>
    /// Provides real-time progress reporting for parallel file processing.
    /// </summary>
    public class ProgressReporter
    {
        private readonly object _lock = new();
        /// <summary>
        /// Keyed by full path, so two files with the same name in different folders get separate
        /// entries. Entries are removed on completion, so Count is the number of active files.
        /// </summary>
        private readonly Dictionary<string, FileProgress> _fileProgress = new();
        /// <summary>
        /// Started at construction; StartTime, LastUpdate and LastReported are offsets on this
        /// clock, not wall-clock times.
        /// </summary>
        private readonly Stopwatch _globalTimer = Stopwatch.StartNew();
        /// <summary>
        /// Not readonly because it can become true in the constructor or in UpdateProgressDisplay;
        /// once true, every report goes to line output.
        /// </summary>
        private bool _debugMode;
        private int _totalFiles;
        private int _completedFiles;
        private int _failedFiles;
        /// <summary>
        /// MinValue lets the first throttle check pass, so the first in-place update draws at once.
        /// </summary>
        private DateTime _lastProgressUpdate = DateTime.MinValue;
        private bool _consoleWidthWarningShown = false;
        
        public ProgressReporter(int totalFiles, bool debugMode = false)
        {
            _totalFiles = totalFiles;
            _completedFiles = 0;
            _failedFiles = 0;
            _debugMode = debugMode;
            
            // Auto-detect non-interactive console at initialization (before any parallel tasks)
            if (!_debugMode)
            {
                try
                {
                    // The width is read here, before any concurrent callers start, to decide the
                    // mode up front. A width of zero or less, or an exception, selects line
                    // output.
                    int testWidth = Console.WindowWidth;
                    if (testWidth <= 0)
                    {
                        Console.WriteLine($"[ProgressReporter] Detected non-interactive console (WindowWidth={testWidth})");
                        Console.WriteLine("[ProgressReporter] Switching to line-by-line output mode");
                        _debugMode = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ProgressReporter] Detected non-interactive console: {ex.Message}");
                    Console.WriteLine("[ProgressReporter] Switching to line-by-line output mode");
                    _debugMode = true;
                }
            }
        }
        
        /// <summary>
        /// Updates progress for a single file.
        /// </summary>
        public void ReportFileStart(string filePath)
        {
            lock (_lock)
            {
                var fileName = System.IO.Path.GetFileName(filePath);
                // The indexer assignment means starting the same path twice replaces the earlier
                // entry and its start time instead of throwing.
                _fileProgress[filePath] = new FileProgress
                {
                    FileName = fileName,
                    StartTime = _globalTimer.Elapsed,
                    CurrentOperation = "Starting"
                };
                
                if (_debugMode)
                {
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Starting: {fileName}");
                }
                else
                {
                    UpdateProgressDisplay();
                }
            }
        }
        
        /// <summary>
        /// Updates progress for a file operation.
        /// </summary>
        public void ReportOperation(string filePath, string operation, double percentage = -1)
        {
            lock (_lock)
            {
                // Reports for unknown paths are dropped silently, for example an operation
                // reported after its file completed.
                if (_fileProgress.TryGetValue(filePath, out var progress))
                {
                    progress.CurrentOperation = operation;
                    progress.LastUpdate = _globalTimer.Elapsed;
                    
                    if (_debugMode)
                    {
                        // In debug mode, show operation updates
                        var elapsed = progress.LastUpdate - progress.LastReported;
                        // Throttled per file, and LastReported starts at zero. Example: a file
                        // reporting at 2.1 s prints, because 2.1 − 0 ≥ 0.5; a report at 2.4 s is
                        // skipped (0.3 s); one at 2.7 s prints.
                        if (elapsed.TotalMilliseconds >= 500) // Throttle updates
                        {
                            var fileElapsed = progress.LastUpdate - progress.StartTime;
                            // The default of -1 means no percentage suffix; values of 0 and above
                            // are rounded, so 42.6 shows as 43%.
                            var pct = percentage >= 0 ? $" ({percentage:F0}%)" : "";
                            Console.WriteLine($"  [{fileElapsed:mm\\:ss}] {progress.FileName}: {operation}{pct}");
                            progress.LastReported = progress.LastUpdate;
                        }
                    }
                    else
                    {
                        UpdateProgressDisplay();
                    }
                }
            }
        }
        
        /// <summary>
        /// Called when file completes successfully or fails.
        /// </summary>
        public void ReportFileComplete(string filePath, bool success = true)
        {
            lock (_lock)
            {
                if (_fileProgress.TryGetValue(filePath, out var progress))
                {
                    // Failures count as completed too, so the completed total covers both outcomes
                    // and the failed count is a subset of it.
                    _completedFiles++;
                    if (!success)
                    {
                        _failedFiles++;
                    }
                    
                    var elapsed = _globalTimer.Elapsed - progress.StartTime;
                    var status = success ? "✓" : "✗";
                    var statusText = success ? "Complete" : "Failed";
                    
                    if (_debugMode)
                    {
                        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {status} {progress.FileName}: {statusText} in {elapsed:mm\\:ss\\.fff}");
                        // Example: 3 of 8 files gives 37.5, printed as 38%.
                        Console.WriteLine($"  Progress: {_completedFiles}/{_totalFiles} files ({_completedFiles * 100.0 / _totalFiles:F0}%)");
                    }
                    else
                    {
                        UpdateProgressDisplay();
                    }
                    
                    // Removing the entry lets the path be started again and turns later reports
                    // for it into no-ops. The redraw above runs first, so that redraw still lists
                    // this file as active.
                    _fileProgress.Remove(filePath);
                }
            }
        }
        
        /// <summary>
        /// Shows current status even when quiet (for long-running operations).
        /// </summary>
        public void ReportGlobalStatus()
        {
            lock (_lock)
            {
                if (_debugMode)
                {
                    // In debug mode, show complete status
                    var activeFiles = _fileProgress.Count;
                    // In line mode this prints nothing while no file is active.
                    if (activeFiles > 0)
                    {
                        Console.WriteLine($"\n=== Status at {_globalTimer.Elapsed:hh\\:mm\\:ss} ===");
                        Console.WriteLine($"  Active: {activeFiles} files");
                        Console.WriteLine($"  Completed: {_completedFiles}/{_totalFiles} files");
                        
                        // Show top 5 active files
                        foreach (var file in _fileProgress.Take(5))
                        {
                            // Take(5) above uses dictionary order, which is not the start-time
                            // order used by the in-place view.
                            var fileTime = _globalTimer.Elapsed - file.Value.StartTime;
                            Console.WriteLine($"    • {file.Value.FileName}: {file.Value.CurrentOperation} [{fileTime:mm\\:ss}]");
                        }
                        if (_fileProgress.Count > 5)
                        {
                            Console.WriteLine($"    ... and {_fileProgress.Count - 5} more");
                        }
                        Console.WriteLine();
                    }
                }
                else
                {
                    UpdateProgressDisplay();
                }
            }
        }
        
        /// <summary>
        /// Updates the in-place progress display (for non-debug mode).
        /// </summary>
        private void UpdateProgressDisplay()
        {
            // Throttle updates to prevent flicker
            var now = DateTime.Now;
            // One 500 ms throttle covers all files and is measured in wall-clock time. Skipped
            // calls are dropped, not queued, so the line can lag until the next report.
            if ((now - _lastProgressUpdate).TotalMilliseconds < 500)
            {
                return;
            }
            // The timestamp is stored before the width check, so a failed width read also uses up
            // the throttle window.
            _lastProgressUpdate = now;
            
            // Get console width safely - handle failure early
            int consoleWidth = 80;
            try
            {
                consoleWidth = Console.WindowWidth;
                if (consoleWidth <= 0)
                {
                    // Console.WindowWidth returned invalid value (0 or negative)
                    // This happens in non-interactive consoles (e.g., Xojo Shell)
                    if (!_consoleWidthWarningShown)
                    {
                        Console.WriteLine($"\n[ProgressReporter] WARNING: Console.WindowWidth is {consoleWidth}");
                        Console.WriteLine("[ProgressReporter] Non-interactive console detected - switching to line-by-line output");
                        _consoleWidthWarningShown = true;
                    }
                    // Later calls from every thread see the new mode, because they read the flag
                    // under the same lock.
                    _debugMode = true; // Switch to debug mode for this session
                    return; // Skip in-place updates entirely
                }
            }
            catch (Exception ex)
            {
                // Console width not available (non-interactive console)
                if (!_consoleWidthWarningShown)
                {
                    Console.WriteLine($"\n[ProgressReporter] WARNING: Cannot get Console.WindowWidth: {ex.Message}");
                    Console.WriteLine("[ProgressReporter] Non-interactive console detected (e.g., Xojo Shell) - switching to line-by-line output");
                    _consoleWidthWarningShown = true;
                }
                _debugMode = true; // Switch to debug mode for this session
                return; // Skip in-place updates entirely
            }
            
            // Calculate clear width, guard against negative values
            int clearWidth = Math.Max(0, consoleWidth - 1);
            if (clearWidth > 0)
            {
                // Blanks the current row and returns to column 0. The blank stops one column short
                // of the width so it does not fill the whole row.
                Console.Write("\r" + new string(' ', clearWidth) + "\r");
            }
            
            // A total of zero shows 0% rather than dividing.
            var percentage = _totalFiles > 0 ? _completedFiles * 100.0 / _totalFiles : 0;
            var elapsed = _globalTimer.Elapsed;
            
            // Estimate remaining time based on average
            string eta = "";
            if (_completedFiles > 0 && _completedFiles < _totalFiles)
            {
                var avgTimePerFile = elapsed.TotalSeconds / _completedFiles;
                var remainingFiles = _totalFiles - _completedFiles;
                // Example: 4 of 10 done after 120 s gives 30 s per file, and 6 remaining files
                // give 180 s, shown as 03:00.
                var estimatedRemaining = TimeSpan.FromSeconds(avgTimePerFile * remainingFiles);
                eta = $" | ETA: {estimatedRemaining:mm\\:ss}";
            }
            
            // Show active files (limit to 2 for space)
            var activeFiles = _fileProgress.Values
                .OrderBy(f => f.StartTime)
                .Take(2)
                .Select(f => $"{f.FileName} ({f.CurrentOperation})")
                .ToList();
            
            var activeText = activeFiles.Any() ? " | " + string.Join(", ", activeFiles) : "";
            if (_fileProgress.Count > 2)
            {
                // Example: five active files show two names followed by " +3 more".
                activeText += $" +{_fileProgress.Count - 2} more";
            }
            
            var failedText = _failedFiles > 0 ? $" ({_failedFiles} failed)" : "";
            
            // Written without a newline so the carriage return on the next redraw overwrites it.
            Console.Write($"Progress: {percentage:F0}% ({_completedFiles}/{_totalFiles}{failedText}) | Time: {elapsed:mm\\:ss}{eta}{activeText}");
        }
        
        /// <summary>
        /// Tracks progress for a single file.
        /// </summary>
        private class FileProgress
        {
            public string FileName { get; set; } = string.Empty;
            public TimeSpan StartTime { get; set; }
            public TimeSpan LastUpdate { get; set; }
            /// <summary>
            /// Elapsed time of the last line printed for this file in line mode. It starts at zero,
            /// which drives the first throttle check.
            /// </summary>
            public TimeSpan LastReported { get; set; }
            public string CurrentOperation { get; set; } = string.Empty;
        }
    }
}
