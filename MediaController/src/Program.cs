/*
 * Runs the command-line media pipeline. It parses the arguments, initializes FFmpeg, reads a JSON
 * manifest of files and hands each file to one shared MediaProcessor, behind a semaphore that
 * limits how many run at once. The mode and quality options are written onto the manifest's
 * component options before the processor is built. A single DebugLogger and ProgressReporter
 * receive events from all file tasks, and a timer reports overall status while they run. Static
 * FFmpeg and analysis resources are released after a completed run or a fatal error.
 */
using System.Text.Json;
using MediaController.Core;
using MediaController.Processing;
using MediaController.Logging;
using MediaController.Models;
using MediaController.Processing.FFmpeg;
using MediaController.Processing.Analysis;

namespace MediaController;

internal class Program
{
    /// <summary>
    /// Returns 0 when the run completes, even if some files failed, because each file task catches
    /// its own exceptions. Returns 1 when FFmpeg fails to load, when the manifest is missing or
    /// empty, or when any exception reaches the outer catch.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
            var options = ParseArguments(args);

            // On success this is disposed at the return, after CleanupStaticResources has run. If
            // an exception is thrown, it is disposed as control leaves the try block, before the
            // outer catch runs.
            using var debugLogger = new DebugLogger(options.DebugLogPath);

            debugLogger.LogStep("STARTUP", "MediaController starting",
                $"Input: {options.InputFile}\n" +
                $"Workers: {options.MaxWorkers}\n" +
                $"Mode: {options.Mode}\n" +
                $"ProxyQuality: {options.ProxyQuality}");

            // Verbose console output depends only on whether the diagnostic trace argument
            // supplied a log path. Without it, the console shows only the short summary lines.
            var verbose = options.DebugLogPath != null;

            // Banner
            Console.WriteLine("\n╔══════════════════════════════════════════════════════════╗");
            Console.WriteLine("║             MediaController v1.0.0                       ║");
            Console.WriteLine("║   High-Performance Media Processing Pipeline             ║");
            Console.WriteLine("╚══════════════════════════════════════════════════════════╝\n");

            // Handle cleanup request
            if (options.CleanupLocalLibs)
            {
                // The cleanup request is handled before FFmpeg is initialized, and the run then
                // continues instead of exiting.
                Console.WriteLine("Cleaning up local library cache...");
                LibraryManager.CleanupUserLibraries();
                Console.WriteLine();
            }

            // Initialize FFmpeg
            if (verbose) Console.WriteLine("Initializing FFmpeg libraries...");

            // FFmpeg failures are caught here instead of by the outer catch, so the message can
            // include the expected library location.
            try
            {
                FFmpegNative.Initialize();
                if (verbose) Console.WriteLine($"FFmpeg initialized: {FFmpegNative.GetVersion()}\n");
                debugLogger.LogStep("STARTUP", "FFmpeg initialized", FFmpegNative.GetVersion());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Failed to initialize FFmpeg: {ex.Message}");
                Console.WriteLine("Ensure FFmpeg libraries are present in libs/ffmpeg/<platform>/ directory.");
                return 1;
            }

            // Load input manifest
            if (verbose) Console.WriteLine($"Loading manifest: {options.InputFile}");
            debugLogger.LogStep("IO", "Loading input manifest", options.InputFile);

            if (!File.Exists(options.InputFile))
            {
                Console.WriteLine($"ERROR: Input file not found: {options.InputFile}");
                return 1;
            }

            var json = await File.ReadAllTextAsync(options.InputFile);
            // Case-insensitive matching lets manifest keys in any casing bind to the model's
            // properties. Malformed JSON throws and ends up in the outer catch.
            var input = JsonSerializer.Deserialize<InputManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A manifest holding only the JSON literal null deserializes to null. The non-empty
            // check also ensures the summary's divisions by the file count never divide by zero.
            if (input == null || input.Files.Count == 0)
            {
                Console.WriteLine("ERROR: No files found in input manifest");
                return 1;
            }

            debugLogger.LogStep("IO", $"Loaded {input.Files.Count} files for processing");

            if (verbose)
            {
                Console.WriteLine($"Files to process: {input.Files.Count}");
                Console.WriteLine($"Worker threads: {options.MaxWorkers}");
                Console.WriteLine($"Processing mode: {options.Mode}");
                if (options.Mode != ProcessingMode.NoVideoProxy)
                {
                    Console.WriteLine($"Proxy quality: {options.ProxyQuality} (0=best, 100=fastest)");
                }
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine($"Processing {input.Files.Count} files with {options.MaxWorkers} worker(s)\n");
            }

            // Shared by every file task and by the status timer below.
            var progressReporter = new ProgressReporter(input.Files.Count, verbose);

            // Apply mode-specific settings
            var processingOptions = input.ProcessingOptions ?? new ComponentOptions();

            // Apply CLI quality override if specified
            if (options.ProxyQuality != 50)
            {
                // 50 is also the parser's default, so only a command-line value other than 50
                // replaces the manifest's VideoQuality. For example, --proxy-quality=25 sets it to
                // 25, while an explicit --proxy-quality=50 leaves the manifest value in place.
                processingOptions.VideoQuality = options.ProxyQuality;
            }

            // Full has no case, so it keeps the manifest's component flags. NoVideoProxy clears
            // only the proxy. VideoProxyOnly clears every other component and turns the proxy on
            // even if the manifest disabled it.
            switch (options.Mode)
            {
                case ProcessingMode.NoVideoProxy:
                    processingOptions.VideoProxy = false;
                    break;
                case ProcessingMode.VideoProxyOnly:
                    processingOptions.Metadata = false;
                    processingOptions.AudioExtraction = false;
                    processingOptions.WaveformCache = false;
                    processingOptions.WaveformPngLowRes = false;
                    processingOptions.WaveformPngMidRes = false;
                    processingOptions.WaveformPngHiRes = false;
                    processingOptions.LtcDetection = false;
                    processingOptions.VideoProxy = true;
                    break;
                    // Full mode uses all settings as-is
            }

            // Create media processor
            var processor = new MediaProcessor(processingOptions, debugLogger, progressReporter, input.WaveformSettings);

            // Process files with parallel pipeline
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            debugLogger.LogStep("MAIN", "Starting parallel processing", $"Max workers: {options.MaxWorkers}");

            // Start periodic status reporting (every 10 seconds)
            using var statusTimer = new Timer(_ => progressReporter.ReportGlobalStatus(), null,
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

            // The semaphore count caps concurrent ProcessFileAsync calls. With --workers=4 and ten
            // files, at most four run at once while the rest wait in WaitAsync.
            using var semaphore = new SemaphoreSlim(options.MaxWorkers);

            // Process all files in parallel with controlled concurrency
            var tasks = input.Files.Select(async (file, index) =>
            {
                // Select is deferred, so this lambda runs for each file only when Task.WhenAll
                // enumerates the sequence below, after the all-queued message has printed. Each
                // call runs synchronously until its first incomplete await, and then the next
                // file's call begins.
                Console.WriteLine($"[Main] Queued file {index + 1}/{input.Files.Count}: {Path.GetFileName(file.SourcePath)}");
                debugLogger.LogStep("QUEUE", $"File queued {index + 1}/{input.Files.Count}", Path.GetFileName(file.SourcePath));

                // WaitAsync sits before the try, so the finally releases a slot only after one was
                // actually acquired.
                await semaphore.WaitAsync();
                try
                {
                    Console.WriteLine($"[Main] Processing file {index + 1}/{input.Files.Count}: {Path.GetFileName(file.SourcePath)}");
                    progressReporter.ReportFileStart(file.SourcePath);
                    debugLogger.LogStep("QUEUE", "File dequeued", Path.GetFileName(file.SourcePath));
                    await processor.ProcessFileAsync(file);
                    progressReporter.ReportFileComplete(file.SourcePath, true);
                    debugLogger.LogStep("QUEUE", "File completed", Path.GetFileName(file.SourcePath));
                }
                catch (Exception ex)
                {
                    // Catching here keeps one failing file from faulting Task.WhenAll or stopping
                    // the others. The file is still reported complete, with false as its success
                    // flag.
                    Console.WriteLine($"\n[Main] ERROR processing {file.SourcePath}:");
                    Console.WriteLine($"[Main] Exception: {ex.GetType().Name}");
                    Console.WriteLine($"[Main] Message: {ex.Message}");
                    if (!string.IsNullOrEmpty(ex.StackTrace))
                    {
                        Console.WriteLine($"[Main] Stack trace:\n{ex.StackTrace}");
                    }
                    progressReporter.ReportFileComplete(file.SourcePath, false);
                    debugLogger.LogException("QUEUE", ex);
                }
                finally
                {
                    // Releasing in finally returns the slot on success and failure alike, so the
                    // next waiting file can start.
                    semaphore.Release();
                    debugLogger.LogMemoryUsage();
                }
            });

            Console.WriteLine("[Main] All files queued, waiting for processing to complete...");

            // Because every task handles its own exceptions, this await completes normally once
            // all files have either finished or failed.
            await Task.WhenAll(tasks);

            Console.WriteLine("[Main] All file processing tasks completed");

            stopwatch.Stop();

            if (!verbose) Console.WriteLine();

            Console.WriteLine("\n" + new string('═', 70));
            Console.WriteLine("  PROCESSING COMPLETE");
            Console.WriteLine(new string('═', 70));
            Console.WriteLine($"  Total time:       {stopwatch.Elapsed:hh\\:mm\\:ss}");
            Console.WriteLine($"  Files processed:  {input.Files.Count}");
            // The average is total wall time divided by file count, not the sum of per-file times,
            // so parallel workers lower it. For example, 10 minutes for 4 files prints 02:30.00.
            Console.WriteLine($"  Average per file: {stopwatch.Elapsed / input.Files.Count:mm\\:ss\\.ff}");
            Console.WriteLine(new string('═', 70) + "\n");

            debugLogger.LogStep("MAIN", "All files processed",
                $"Total time: {stopwatch.Elapsed}\n" +
                $"Average per file: {stopwatch.Elapsed / input.Files.Count}");

            // Clean up static resources before dispose (prevents hanging)
            debugLogger.LogStep("CLEANUP", "Releasing static resources");
            CleanupStaticResources();

            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"\nFATAL ERROR: {ex.Message}");
            Console.WriteLine($"\nStack trace:\n{ex.StackTrace}");

            // Emergency cleanup
            CleanupStaticResources();

            return 1;
        }
    }

    /// <summary>
    /// Runs on both the success path and the fatal path. The three cleanups run in order; an
    /// exception in one skips the rest and is swallowed, so Main still returns its exit code.
    /// </summary>
    private static void CleanupStaticResources()
    {
        // Clean up all static FFmpeg/SkiaSharp resources before app shutdown
        // This prevents hanging on dispose due to background threads
        try
        {
            FFmpegSync.Cleanup();
            FFmpegConcurrency.Cleanup();
            MediaAnalyzer.Cleanup();
        }
        catch { /* Ignore cleanup errors */ }
    }

    /// <summary>
    /// Each argument is handled independently, so a repeated key or conflicting mode flags leave
    /// the last value in effect. Unrecognized arguments, with or without a value, are ignored.
    /// Values are split at the first '=' only, so a path that contains '=' stays intact.
    /// </summary>
    private static CommandOptions ParseArguments(string[] args)
    {
        // With no arguments, the run reads files.json with one worker in Full mode.
        var options = new CommandOptions
        {
            InputFile = "files.json",
            MaxWorkers = 1,
            Mode = ProcessingMode.Full,
            ProxyQuality = 50,
            DebugLogPath = null  // null = silent mode
        };

        foreach (var arg in args)
        {
            // Check for secret debug flag first
            if (arg.StartsWith("--diagnostic-trace-x7k9="))
            {
                // Everything after the prefix becomes the debug log path, which also turns on
                // verbose output in Main. The continue keeps this argument out of the general
                // key=value switch.
                options.DebugLogPath = arg["--diagnostic-trace-x7k9=".Length..];
                continue;
            }

            if (arg.Contains('='))
            {
                var parts = arg.Split('=', 2);
                var key = parts[0];
                var value = parts[1];

                switch (key)
                {
                    case "--input-list":
                        options.InputFile = value;
                        break;
                    case "--workers":
                        // int.Parse throws on non-numeric input. The exception propagates out of
                        // Main's try and produces exit code 1.
                        options.MaxWorkers = int.Parse(value);
                        break;
                    case "--proxy-quality":
                        options.ProxyQuality = int.Parse(value);
                        break;
                }
            }
            else
            {
                switch (arg)
                {
                    case "--no-video-proxy":
                        options.Mode = ProcessingMode.NoVideoProxy;
                        break;
                    case "--video-proxy-only":
                        options.Mode = ProcessingMode.VideoProxyOnly;
                        break;
                    case "--cleanup-local-libs":
                        options.CleanupLocalLibs = true;
                        break;
                    case "--help":
                    case "-h":
                        // Environment.Exit ends the process at once, so arguments after --help are
                        // not parsed and the banner never prints.
                        PrintHelp();
                        Environment.Exit(0);
                        break;
                }
            }
        }

        return options;
    }

    private static void PrintHelp()
    {
        Console.WriteLine(@"
MediaController - High-Performance Media Processing Pipeline
Version 1.0.0

USAGE:
    MediaController [OPTIONS]

OPTIONS:
    --input-list=<file>       Input JSON manifest file (default: files.json)
    --workers=<n>             Number of parallel workers (default: CPU count)
    --no-video-proxy          Process everything except video proxy
    --video-proxy-only        Only generate video proxy (skip audio/LTC/waveforms)
    --proxy-quality=<0-100>   Video proxy quality: 0=best, 100=fastest (default: 50)
    --cleanup-local-libs      Delete and refresh local library cache (fixes corrupted libs)
    --help, -h                Show this help message

EXAMPLES:
    # Standard mode - process everything including video proxy
    MediaController --input-list=files.json --workers=8

    # Process everything except video proxy
    MediaController --input-list=files.json --workers=8 --no-video-proxy

    # Only generate video proxy
    MediaController --input-list=files.json --workers=8 --video-proxy-only

    # Custom quality setting for video proxy
    MediaController --input-list=files.json --proxy-quality=25

    # Force refresh of local FFmpeg/LTC libraries (fixes corrupted libs)
    MediaController --cleanup-local-libs --input-list=files.json

LIBRARY MANAGEMENT:
    MediaController copies FFmpeg and LTC libraries to:
      macOS:   ~/Library/Application Support/CuePoints/libs/
      Windows: %LOCALAPPDATA%\\CuePoints\\libs\\

    Use --cleanup-local-libs to delete and refresh these libraries if:
      - Libraries have hardcoded build paths
      - Libraries are corrupted or won't load
      - You've updated to a new version with fixed libraries

INPUT FILE FORMAT:
    JSON file with the following structure:
    {
      ""files"": [
        {
          ""source_path"": ""/path/to/video1.mp4"",
          ""destination_path"": ""/output/folder/for/video1""
        }
      ]
    }

OUTPUT STRUCTURE:
    /destination_path/
    ├── metadata.json         # Media properties
    ├── ch0.wav              # Individual audio channels
    ├── ch1.wav
    ├── stereo.wav           # Stereo mix
    ├── combinedmono.wav     # Mono mix
    ├── output_proxy.mp4     # Video proxy (if applicable)
    ├── PNGs/                # Waveform images
    └── Caches/              # Waveform cache files

DOCUMENTATION:
    For more information, visit: https://github.com/yourorg/mediacontroller
");
    }
}
