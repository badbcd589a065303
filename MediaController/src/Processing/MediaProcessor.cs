/*
 * Processes one media file per call by checking its source and destination, then running optional
 * tasks chosen by ComponentOptions in a fixed order: metadata analysis, audio channel extraction,
 * video proxy, waveform cache and PNG rendering, and LTC timecode detection. ProcessFileAsync
 * wraps the work with start, success and failure reports, while ProcessWithOptionsAsync does the
 * checks and awaits each enabled task before starting the next. CreateProcessors builds fresh
 * worker objects for every file, and they all share the logger, progress reporter and settings
 * held in the fields. When WAV writing is off and LTC or cache output is wanted, audio extraction
 * feeds streaming consumers instead, and a local streamingMode flag then makes the later phase
 * skip the work those consumers already did. Each task failure is printed, logged and rethrown, so
 * the first failing task ends the run for that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MediaController.Logging;
using MediaController.Models;
using MediaController.Processing.Analysis;
using MediaController.Processing.Audio;
using MediaController.Processing.Video;
using MediaController.Processing.LTC;
using MediaController.Processing.Waveform;

namespace MediaController.Processing
{
    /// <summary>
    /// Orchestrates media file processing based on configuration options.
    /// All operations, including FFmpeg/FFprobe calls and waveform generation,
    /// are performed sequentially.
    /// </summary>
    public class MediaProcessor
    {
        /// <summary>
        /// Never null after construction, because a null options argument is replaced with a
        /// default ComponentOptions, so the option reads below need no null checks.
        /// </summary>
        private readonly ComponentOptions _options;
        /// <summary>
        /// Optional, and every use goes through ?., so a missing logger only silences debug output,
        /// including the scopes opened for each task.
        /// </summary>
        private readonly DebugLogger? _debugLogger;
        /// <summary>
        /// Optional like the logger; it is passed to each worker built in CreateProcessors and to
        /// the streaming consumers, and is also used here for file-level start, operation and
        /// completion reports.
        /// </summary>
        private readonly ProgressReporter? _progressReporter;
        /// <summary>
        /// May stay null; it is handed unchanged to WaveformGenerator and
        /// StreamingWaveformCacheGenerator, and this class never reads it itself.
        /// </summary>
        private readonly WaveformSettings? _waveformSettings;

        /// <summary>
        /// Only the options get a default here; the constructor then logs one summary line of the
        /// option values, so a debug log records the configuration that produced a run's outputs.
        /// </summary>
        public MediaProcessor(
            ComponentOptions? options = null, 
            DebugLogger? debugLogger = null, 
            ProgressReporter? progressReporter = null, 
            WaveformSettings? waveformSettings = null)
        {
            _options = options ?? new ComponentOptions();
            _debugLogger = debugLogger;
            _progressReporter = progressReporter;
            _waveformSettings = waveformSettings;
            
            _debugLogger?.LogStep("INIT", "MediaProcessor created", 
                $"Options: Metadata={_options.Metadata}, Audio={_options.AudioExtraction}, " +
                $"MP3={_options.AudioMp3}@{_options.AudioMp3Bitrate}kbps, " +
                $"Video={_options.VideoProxy}, Cache={_options.WaveformCache}, " +
                $"PNG(L/M/H)={_options.WaveformPngLowRes}/{_options.WaveformPngMidRes}/{_options.WaveformPngHiRes}, " +
                $"LTC={_options.LtcDetection}, VideoQuality={_options.VideoQuality}");
        }

        /// <summary>
        /// Creates all processor instances with shared dependencies.
        /// </summary>
        private (MediaAnalyzer Analyzer, AudioExtractor AudioExtractor, 
                 VideoProxyGenerator VideoGenerator, LTCProcessor LtcProcessor,
                 WaveformGenerator WaveformGenerator) CreateProcessors()
        {
            // The MP3 switch and bitrate are fixed into the AudioExtractor at this point, and
            // ProcessWithOptionsAsync calls this method once per file, so no worker object is
            // reused across files by this class.
            return (
                new MediaAnalyzer(_debugLogger),
                new AudioExtractor(_debugLogger, _progressReporter, _options.AudioMp3, _options.AudioMp3Bitrate),
                new VideoProxyGenerator(_debugLogger, _progressReporter),
                new LTCProcessor(_debugLogger, _progressReporter),
                new WaveformGenerator(_waveformSettings, _debugLogger, _progressReporter)
            );
        }

        /// <summary>
        /// Processes a single file according to the configured options.
        /// </summary>
        /// <param name="file">File entry to process.</param>
        public async Task ProcessFileAsync(FileEntry file)
        {
            // The start is logged and reported before any check runs, so even a file whose source
            // is missing gets a start report followed by a failed completion report.
            _debugLogger?.LogFileProcessingStart(file.SourcePath, file.DestinationPath);
            _progressReporter?.ReportFileStart(file.SourcePath);
            
            // The using declaration keeps the scope open until the method exits, so the scope also
            // covers the completion report in both branches and the rethrow.
            using var scope = _debugLogger?.BeginScope($"ProcessFile: {Path.GetFileName(file.SourcePath)}");
            
            try
            {
                // All check and task errors surface here; a file with every option disabled
                // returns normally and is reported as a success.
                await ProcessWithOptionsAsync(file);
                _progressReporter?.ReportFileComplete(file.SourcePath, success: true);
            }
            catch (Exception ex)
            {
                _debugLogger?.LogException("PROCESSOR", ex);
                _progressReporter?.ReportFileComplete(file.SourcePath, success: false);
                // A bare throw keeps the original stack trace, and the caller decides whether
                // other files go on. The task that failed has already logged the exception under
                // TASK, so it shows up in the debug log a second time here under PROCESSOR.
                throw;
            }
        }

        /// <summary>
        /// Processes file using granular options with LTC processing.
        /// Uses sequential execution to ensure FFmpeg thread-safety and detailed progress tracking.
        /// </summary>
        private async Task ProcessWithOptionsAsync(FileEntry file)
        {
            Console.WriteLine($"\n[FileProcessor] Starting file: {Path.GetFileName(file.SourcePath)}");
            _debugLogger?.LogStep("PROCESSOR", "Processing with granular options", null);
            
            // Report initial operation
            _progressReporter?.ReportOperation(file.SourcePath, "Initializing", -1);
            
            // Validate source file exists
            Console.WriteLine($"[FileProcessor] Source path: {file.SourcePath}");
            // File.Exists also returns false for a directory path or for a path the process cannot
            // access, so those cases end here with FileNotFoundException before any destination
            // folder is created.
            if (!File.Exists(file.SourcePath))
            {
                Console.WriteLine($"[FileProcessor] ERROR: Source file does not exist");
                _debugLogger?.LogStep("PROCESSOR", "ERROR: Source file does not exist", file.SourcePath);
                throw new FileNotFoundException($"Source file not found: {file.SourcePath}");
            }
            
            // The length is read only for the console and debug messages.
            var fileInfo = new FileInfo(file.SourcePath);
            Console.WriteLine($"[FileProcessor] Source file size: {fileInfo.Length:N0} bytes");
            Console.WriteLine($"[FileProcessor] Source file readable: True");
            _debugLogger?.LogStep("PROCESSOR", "Source validation PASSED", $"Size: {fileInfo.Length} bytes\nReadable: True");
            
            // Validate destination folder exists and is writable
            Console.WriteLine($"[FileProcessor] Destination path: {file.DestinationPath}");
            // Folder creation and the write probe share one try block, so any IO or permission
            // error is printed with its type, logged and rethrown before any task starts.
            // CreateDirectory does nothing when a folder already exists, so reruns into the same
            // destination pass.
            try
            {
                // Ensure destination folder exists
                Directory.CreateDirectory(file.DestinationPath);
                Console.WriteLine($"[FileProcessor] Destination folder created/verified: True");
                
                // Ensure subdirectories exist
                if (_options.WaveformCache || _options.AnyPngEnabled)
                {
                    // Caches is created when the cache or any PNG output is on, and PNGs when any
                    // PNG output is on. The later Directory.GetFiles calls on these folders depend
                    // on that, because GetFiles throws DirectoryNotFoundException for a folder
                    // that does not exist.
                    var cachesDir = Path.Combine(file.DestinationPath, "Caches");
                    Directory.CreateDirectory(cachesDir);
                    Console.WriteLine($"[FileProcessor] Created subdirectory: Caches/");
                }
                if (_options.AnyPngEnabled)
                {
                    var pngsDir = Path.Combine(file.DestinationPath, "PNGs");
                    Directory.CreateDirectory(pngsDir);
                    Console.WriteLine($"[FileProcessor] Created subdirectory: PNGs/");
                }
                
                // Test write permissions by creating and deleting a temp file
                var testFile = Path.Combine(file.DestinationPath, $".write-test");
                // A file with a fixed name is written and deleted to prove write access before the
                // long tasks run. A file of that name that already exists is overwritten and then
                // removed.
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                Console.WriteLine($"[FileProcessor] Destination folder writable: True");
                _debugLogger?.LogStep("PROCESSOR", "Destination validation PASSED", $"Exists: True\nWritable: True");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FileProcessor] ERROR: Cannot create/write to destination folder");
                Console.WriteLine($"[FileProcessor] Exception: {ex.GetType().Name} - {ex.Message}");
                _debugLogger?.LogException("PROCESSOR", ex);
                throw;
            }
            
            Console.WriteLine($"[FileProcessor] Processing options:");
            Console.WriteLine($"[FileProcessor]   metadata: {_options.Metadata}");
            Console.WriteLine($"[FileProcessor]   audio_extraction: {_options.AudioExtraction}");
            Console.WriteLine($"[FileProcessor]   audio_mp3: {_options.AudioMp3} @ {_options.AudioMp3Bitrate}kbps");
            Console.WriteLine($"[FileProcessor]   waveform_cache: {_options.WaveformCache}");
            Console.WriteLine($"[FileProcessor]   waveform_png_low: {_options.WaveformPngLowRes}");
            Console.WriteLine($"[FileProcessor]   waveform_png_mid: {_options.WaveformPngMidRes}");
            Console.WriteLine($"[FileProcessor]   waveform_png_hi: {_options.WaveformPngHiRes}");
            Console.WriteLine($"[FileProcessor]   ltc_detection: {_options.LtcDetection}");
            Console.WriteLine($"[FileProcessor]   video_proxy: {_options.VideoProxy}");
            if (_options.VideoProxy)
            {
                Console.WriteLine($"[FileProcessor]   video_quality: {_options.VideoQuality}");
            }

            // Create processor instances with shared dependencies
            var (analyzer, audioExtractor, videoGenerator, ltcProcessor, waveformGenerator) = CreateProcessors();

            Console.WriteLine($"[FileProcessor] Starting processing tasks...");
            Console.WriteLine($"[FileProcessor] NOTE: Running all tasks sequentially due to FFmpeg thread-safety requirements");
            _debugLogger?.LogStep("PROCESSOR", "Starting processing tasks (SEQUENTIAL mode)", null);
            
            // Check if any tasks are enabled
            if (!_options.Metadata && !_options.AudioExtraction && !_options.VideoProxy && 
                !_options.WaveformCache && !_options.AnyPngEnabled && !_options.LtcDetection)
            {
                // This return comes after destination setup and the write probe, so a run with
                // every option off still leaves an empty destination folder behind.
                // ProcessFileAsync then reports success, but the final "Processing complete"
                // operation is never sent.
                Console.WriteLine($"[FileProcessor] WARNING: All processing options are disabled - nothing to do");
                _debugLogger?.LogStep("PROCESSOR", "WARNING: No processing enabled", null);
                return;
            }
            
            // Run FFmpeg-based tasks sequentially
            Console.WriteLine($"[FileProcessor] Phase 1: FFmpeg-based tasks (sequential execution)...");
            
            // Analysis: File metadata extraction
            if (_options.Metadata)
            {
                // Each task opens its own debug scope inside its if block, so the scope closes
                // when that task ends, whether it succeeded or threw.
                using var scope = _debugLogger?.BeginScope("Task:MediaAnalysis");
                try
                {
                    Console.WriteLine($"[FileProcessor] Processing: metadata=true - STARTING");
                    _progressReporter?.ReportOperation(file.SourcePath, "Analyzing media", -1);
                    
                    await analyzer.AnalyzeAndSaveAsync(file.SourcePath, file.DestinationPath);
                    
                    // The file is checked only to choose the console message; a missing
                    // metadata.json is not treated as an error.
                    var metadataFile = Path.Combine(file.DestinationPath, "metadata.json");
                    if (File.Exists(metadataFile))
                    {
                        var size = new FileInfo(metadataFile).Length;
                        Console.WriteLine($"[FileProcessor] Processing: metadata=true - SUCCESS (created metadata.json, {size:N0} bytes)");
                    }
                    else
                    {
                        Console.WriteLine($"[FileProcessor] Processing: metadata=true - COMPLETED (no output file)");
                    }
                    _debugLogger?.LogStep("TASK", "Media analysis complete", null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FileProcessor] Processing: metadata=true - FAILED: {ex.GetType().Name} - {ex.Message}");
                    _debugLogger?.LogException("TASK", ex);
                    throw;
                }
            }

            // Audio extraction (creates WAV files and extracts PCM for LTC)
            // If streaming mode is enabled (AudioWriteWavFiles=false + (LTC or Waveform Cache)), use streaming processor
            var streamingMode = false;
            // streamingMode stays false unless audio extraction runs and takes the streaming path.
            // With AudioExtraction off, LTC detection and the waveform cache therefore always run
            // later in phase 2.
            if (_options.AudioExtraction)
            {
                using var scope = _debugLogger?.BeginScope("Task:AudioExtraction");
                try
                {
                    // Check if we should use streaming mode
                    AudioStreamProcessor? streamProcessor = null;
                    // For example, AudioWriteWavFiles=false with LtcDetection=true gives a stream
                    // processor with one LTC consumer. AudioWriteWavFiles=false with both LTC and
                    // the cache off leaves streamProcessor null and streamingMode false, and the
                    // extractor is then called with null and WAV writing off.
                    if (!_options.AudioWriteWavFiles && (_options.LtcDetection || _options.WaveformCache))
                    {
                        // Create streaming processor with consumers
                        streamProcessor = new AudioStreamProcessor();
                        
                        if (_options.LtcDetection)
                        {
                            // Each consumer gets the destination folder, which is also where the
                            // result reporting below looks for LTC folders and cache files.
                            var ltcConsumer = new StreamingLTCProcessor(file.DestinationPath, _debugLogger, _progressReporter);
                            streamProcessor.AddConsumer(ltcConsumer);
                            Console.WriteLine($"[FileProcessor] Streaming mode: LTC processor added");
                        }
                        
                        if (_options.WaveformCache)
                        {
                            var waveformConsumer = new StreamingWaveformCacheGenerator(
                                file.DestinationPath, _waveformSettings, _debugLogger);
                            streamProcessor.AddConsumer(waveformConsumer);
                            Console.WriteLine($"[FileProcessor] Streaming mode: Waveform cache generator added");
                        }
                        
                        // This is set only after the consumers are registered; the phase 2 checks
                        // read it to skip the cache generation and LTC detection that these
                        // consumers take over.
                        streamingMode = true;
                        Console.WriteLine($"[FileProcessor] Processing: audio_extraction=true (streaming mode, no WAV files) - STARTING");
                    }
                    else
                    {
                        Console.WriteLine($"[FileProcessor] Processing: audio_extraction=true - STARTING");
                    }
                    
                    _progressReporter?.ReportOperation(file.SourcePath, "Extracting audio channels", -1);
                    
                    // The extractor receives the stream processor, which is null outside streaming
                    // mode, and the WAV switch. Because this call is awaited, phase 2 tasks start
                    // only after extraction has fully finished.
                    await audioExtractor.ExtractChannelsAsync(
                        file.SourcePath, 
                        file.DestinationPath,
                        streamProcessor,
                        _options.AudioWriteWavFiles);
                    
                    if (_options.AudioWriteWavFiles)
                    {
                        // This counts every .wav in the destination folder, including any left
                        // there before this run, so the reported total reflects the folder
                        // contents rather than only this call's output.
                        var wavFiles = Directory.GetFiles(file.DestinationPath, "*.wav");
                        var wavTotalSize = wavFiles.Sum(f => new FileInfo(f).Length);
                        Console.WriteLine($"[FileProcessor] Processing: audio_extraction=true - SUCCESS (created {wavFiles.Length} WAV file(s), {wavTotalSize:N0} bytes total)");
                        
                        if (_options.AudioMp3)
                        {
                            var mp3Files = Directory.GetFiles(file.DestinationPath, "*.mp3");
                            var mp3TotalSize = mp3Files.Sum(f => new FileInfo(f).Length);
                            Console.WriteLine($"[FileProcessor] Processing: audio_mp3=true - SUCCESS (created {mp3Files.Length} MP3 file(s), {mp3TotalSize:N0} bytes total)");
                        }
                    }
                    else
                    {
                        // This branch runs whenever WAV writing is off, including the case with no
                        // streaming consumers where streamingMode is false. The inner check limits
                        // the per-consumer result lines to real streaming runs.
                        Console.WriteLine($"[FileProcessor] Processing: audio_extraction=true - SUCCESS (streaming mode, no WAV files written)");
                        
                        // Report streaming results
                        if (streamingMode)
                        {
                            if (_options.LtcDetection)
                            {
                                var ltcDirs = Directory.GetDirectories(file.DestinationPath, "ltc-*");
                                Console.WriteLine($"[FileProcessor] LTC detection (streamed): processed {ltcDirs.Length} channel(s)");
                            }
                            
                            if (_options.WaveformCache)
                            {
                                // Caches exists here because the same WaveformCache option made
                                // destination setup create it.
                                var cacheFiles = Directory.GetFiles(Path.Combine(file.DestinationPath, "Caches"), "*.wfcache");
                                var cacheSize = cacheFiles.Sum(f => new FileInfo(f).Length);
                                Console.WriteLine($"[FileProcessor] Waveform cache (streamed): created {cacheFiles.Length} file(s), {cacheSize:N0} bytes total");
                            }
                        }
                    }
                    
                    _debugLogger?.LogStep("TASK", "Audio extraction complete", null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FileProcessor] Processing: audio_extraction=true - FAILED: {ex.GetType().Name} - {ex.Message}");
                    _debugLogger?.LogException("TASK", ex);
                    throw;
                }
            }

            // Video proxy generation (if video stream exists)
            if (_options.VideoProxy)
            {
                using var scope = _debugLogger?.BeginScope("Task:VideoProxy");
                try
                {
                    Console.WriteLine($"[FileProcessor] Processing: video_proxy=true - STARTING");
                    // The probe decides whether a proxy is made at all; a file with no video
                    // stream is logged as skipped and is not treated as an error.
                    var hasVideo = await videoGenerator.HasVideoAsync(file.SourcePath);
                    if (hasVideo)
                    {
                        _progressReporter?.ReportOperation(file.SourcePath, "Creating video proxy", -1);
                        await videoGenerator.GenerateProxyAsync(file.SourcePath, file.DestinationPath, _options.VideoQuality);
                        
                        // output_proxy.mp4 is checked only for the message; if it is absent, the
                        // task does not fail.
                        var outputProxy = Path.Combine(file.DestinationPath, "output_proxy.mp4");
                        if (File.Exists(outputProxy))
                        {
                            var size = new FileInfo(outputProxy).Length;
                            Console.WriteLine($"[FileProcessor] Processing: video_proxy=true - SUCCESS (created output_proxy.mp4, {size:N0} bytes)");
                        }
                        else
                        {
                            Console.WriteLine($"[FileProcessor] Processing: video_proxy=true - COMPLETED (no output file)");
                        }
                        _debugLogger?.LogStep("TASK", "Video proxy complete", null);
                    }
                    else
                    {
                        Console.WriteLine($"[FileProcessor] Processing: video_proxy=true - SKIPPED (no video stream)");
                        _debugLogger?.LogStep("TASK", "No video stream - skipping proxy", null);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FileProcessor] Processing: video_proxy=true - FAILED: {ex.GetType().Name} - {ex.Message}");
                    _debugLogger?.LogException("TASK", ex);
                    throw;
                }
            }

            Console.WriteLine($"[FileProcessor] Phase 1: All FFmpeg tasks completed");
            
            // Run post-processing tasks sequentially to avoid file conflicts
            var hasPostProcessing = (_options.WaveformCache && !streamingMode) || _options.AnyPngEnabled || 
                                   (_options.LtcDetection && !streamingMode); // Streaming mode already did LTC + waveform
            // hasPostProcessing only controls the phase 2 header and footer messages, while the
            // task blocks below test their own conditions. For example, with extraction and the
            // cache on, WAV writing off, and no PNG or LTC, streamingMode is true and
            // hasPostProcessing is false.
            if (hasPostProcessing)
            {
                Console.WriteLine($"[FileProcessor] Phase 2: Post-processing tasks (sequential execution to avoid file conflicts)...");
            }
            
            // Waveform generation (reads WAV files, so must run after audio extraction)
            if (_options.WaveformCache || _options.AnyPngEnabled)
            {
                // This block runs when either the cache or any PNG output is on. In streaming mode
                // generateCache is passed as false, so the generator is told not to build the
                // cache again and is given only the requested PNG resolutions.
                using var scope = _debugLogger?.BeginScope("Task:WaveformGeneration");
                try
                {
                    var generateCache = _options.WaveformCache && !streamingMode; // Skip if streaming mode already did it
                    if (generateCache)
                    {
                        Console.WriteLine($"[FileProcessor] Processing: waveform_cache={_options.WaveformCache} - STARTING");
                    }
                    else
                    {
                        Console.WriteLine($"[FileProcessor] Processing: waveform_cache already generated via streaming, rendering PNGs only");
                    }
                    _progressReporter?.ReportOperation(file.SourcePath, $"Generating waveforms", -1);
                    
                    // Resolutions are added in low, mid, high order; with no PNG flag set, the
                    // array passed to the generator is empty.
                    var resolutions = new List<WaveformResolution>();
                    if (_options.WaveformPngLowRes) resolutions.Add(WaveformResolution.LowRes);
                    if (_options.WaveformPngMidRes) resolutions.Add(WaveformResolution.MidRes);
                    if (_options.WaveformPngHiRes) resolutions.Add(WaveformResolution.HiRes);
                    
                    // file.RenderPngChannel is passed through unchanged; this class never reads
                    // it.
                    await waveformGenerator.GenerateAsync(
                        file.DestinationPath, 
                        file.RenderPngChannel,
                        generateCache,
                        resolutions.ToArray());
                    
                    if (generateCache)
                    {
                        var cacheFiles = Directory.GetFiles(Path.Combine(file.DestinationPath, "Caches"), "*.wfcache");
                        var cacheSize = cacheFiles.Sum(f => new FileInfo(f).Length);
                        Console.WriteLine($"[FileProcessor] Processing: waveform_cache=true - SUCCESS (created {cacheFiles.Length} cache file(s), {cacheSize:N0} bytes total)");
                    }
                    if (_options.AnyPngEnabled)
                    {
                        // PNGs exists whenever this runs, since the same AnyPngEnabled check
                        // created it during destination setup.
                        var pngFiles = Directory.GetFiles(Path.Combine(file.DestinationPath, "PNGs"), "*.png");
                        var pngSize = pngFiles.Sum(f => new FileInfo(f).Length);
                        Console.WriteLine($"[FileProcessor] Processing: waveform_png=true - SUCCESS (created {pngFiles.Length} PNG file(s), {pngSize:N0} bytes total)");
                    }
                    _debugLogger?.LogStep("TASK", "Waveform generation complete", null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FileProcessor] Processing: waveform_generation - FAILED: {ex.GetType().Name} - {ex.Message}");
                    _debugLogger?.LogException("TASK", ex);
                    throw;
                }
            }

            // LTC detection (must run after audio extraction)
            // Skip if already processed via streaming mode
            if (_options.LtcDetection && !streamingMode)
            {
                // This runs only outside streaming mode; in streaming mode the LTC consumer
                // already handled detection during extraction.
                using var scope = _debugLogger?.BeginScope("Task:LTCDetection");
                try
                {
                    Console.WriteLine($"[FileProcessor] Processing: ltc_detection=true - STARTING");
                    _progressReporter?.ReportOperation(file.SourcePath, "Detecting LTC timecode", -1);
                    
                    await ltcProcessor.ProcessChannelsAsync(file.SourcePath, file.DestinationPath);
                    
                    // Verify LTC output in the ltc-ch* folders
                    var ltcDirs = Directory.GetDirectories(file.DestinationPath, "ltc-ch*");
                    // This counts JSON files across all ltc-ch* folders; for example, two channel
                    // folders holding one JSON each print 2 channel(s) and 2 JSON file(s).
                    var jsonFilesCount = ltcDirs.Sum(d => Directory.GetFiles(d, "*.json").Length);
                    Console.WriteLine($"[FileProcessor] Processing: ltc_detection=true - SUCCESS (processed {ltcDirs.Length} channel(s), created {jsonFilesCount} JSON file(s))");
                    _debugLogger?.LogStep("TASK", "LTC detection complete", null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FileProcessor] Processing: ltc_detection=true - FAILED: {ex.GetType().Name} - {ex.Message}");
                    _debugLogger?.LogException("TASK", ex);
                    throw;
                }
            }
            
            if (hasPostProcessing)
            {
                Console.WriteLine($"[FileProcessor] Phase 2: All post-processing tasks completed");
            }

            Console.WriteLine($"[FileProcessor] File processing COMPLETED: {Path.GetFileName(file.SourcePath)}");
            _debugLogger?.LogStep("PROCESSOR", "All processing tasks complete", null);
            // The final operation report is sent only when every enabled task succeeded, so after
            // a failure the last reported operation is the one for the task that threw.
            _progressReporter?.ReportOperation(file.SourcePath, "Processing complete", -1);
        }
    }
}
