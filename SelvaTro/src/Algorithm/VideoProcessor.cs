/*
 * Runs one recognition pass over a video and returns null on success or a ProcessingError. It
 * first opens a frame source, reads the frame rate and duration, and clamps the requested start
 * and maximum duration into a start/end window. It then checks every configured region against up
 * to three probe frames. Each master is handed to MasterProcessor.ProcessHierarchicalForMaster,
 * which fills its Results. Several masters run in parallel, each with its own frame source and OCR
 * service. A single master runs on the already opened source and the probe OCR service. A
 * background task reads the shared ProcessingState every 500 ms to print progress until
 * StopProgress is called.
 */
using SelvaTro.Media;
using SelvaTro.Ocr;

namespace SelvaTro.Algorithm;

/// <summary>
/// Failure codes of `ProcessVideoHierarchical`; zero = success and never
/// appears here.
/// </summary>
public enum ProcessingError
{
    /// Unusable configuration: Windows OCR unavailable.
    InvalidConfig = 1,
    /// The video cannot be located/opened/decoded.
    AssetUnreadable = 2,
    /// The converted cue results could not be written to the output path.
    OutputWriteFailed = 3,
    /// A configured capture region cannot be rendered from the actual video
    /// frames (e.g. the video's resolution differs from the resolution the
    /// template/regions were created for).
    RegionMismatch = 4,
}

/// <summary>
/// Holds no fields; all run state lives in locals and in the ProcessingState and OcrCache shared
/// with the workers.
/// </summary>
public static class VideoProcessor
{
    /// <summary>
    /// Decode one validation probe frame with tolerance escalation.
    /// A single decoder hiccup must not abort the whole process: escalation is
    /// strict -> relaxed -> nearest keyframe.
    /// </summary>
    private static FrameData DecodeProbeFrame(IFrameSource frames, Time600 time)
    {
        // The first non-null frame wins. This method returns null only when all three modes fail,
        // and the caller then simply drops that probe time.
        foreach (FetchMode mode in new[] { FetchMode.Strict, FetchMode.Relaxed, FetchMode.NearestKeyframe })
        {
            FrameData frame = frames.GetFrame(time, mode);
            if (frame != null)
            {
                return frame;
            }
        }

        return null;
    }

    /// <summary>
    /// A maxDuration of zero or less means "to the end of the video". A startTime outside [0,
    /// duration] is clamped rather than rejected.
    /// </summary>
    public static ProcessingError? ProcessVideoHierarchical(
        string videoPath,
        ConfigData configData,
        float maxDuration,
        float startTime)
    {
        List<Master> masters = configData.Masters;
        string ocrRecognitionLevel = configData.OcrRecognitionLevel;
        SamplingConfig samplingConfig = configData.SamplingConfig;

        IFrameSource frames;
        try
        {
            // A FrameSourceException from Startup, BackendName or Create maps to AssetUnreadable;
            // other exception types propagate to the caller.
            FrameSourceFactory.Startup();
            Host.Print("Video decoder: " + FrameSourceFactory.BackendName);
            frames = FrameSourceFactory.Create(videoPath);
        }
        catch (FrameSourceException fx)
        {
            Host.Print(fx.Message);
            return ProcessingError.AssetUnreadable;
        }

        // Disposes the main frame source on every return path, including the error returns below.
        using (frames)
        {
            double frameRate;
            // A missing frame rate falls back to 30 fps and only affects the FrameRate handed to
            // the workers, whereas a missing duration is fatal.
            if (frames.NominalFrameRate > 0)
            {
                frameRate = frames.NominalFrameRate;
                Host.Print("Video frame rate: " + Host.SwiftDouble(frameRate) + " fps");
            }
            else
            {
                Host.Print("Error loading frame rate, using default 30fps: frame rate unavailable");
                frameRate = 30.0;
            }

            double? durationSeconds = frames.DurationSeconds;
            if (durationSeconds == null)
            {
                Host.Print("Error loading video duration: duration unavailable");
                return ProcessingError.AssetUnreadable;
            }

            float duration = (float)durationSeconds.Value;
            // Example with a 120 s video: start 100 and maxDuration 30 give remaining 20 and
            // effective 20. Start 150 clamps to 120, leaving effective 0. Start -5 clamps to 0.
            float validStartTime = Math.Max(0, Math.Min(startTime, duration));
            float remainingDuration = Math.Max(0, duration - validStartTime);
            float effectiveDuration = maxDuration > 0 ? Math.Min(maxDuration, remainingDuration) : remainingDuration;

            Time600 startTimeCM = Time600.FromSeconds(validStartTime);
            Time600 endTimeCM = startTimeCM + Time600.FromSeconds(effectiveDuration);

            // Pre-analysis: a configured region must be renderable from the actual
            // frames. A per-frame render failure means the video's resolution differs
            // from the one the template/regions were created for: every frame would
            // silently fail OCR.
            var ocrProbe = OcrService.Create();
            // Checked before probing because this same instance is reused as the OCR service on
            // the single-master path.
            if (ocrProbe == null)
            {
                Host.Print("Error: Windows OCR is not available for English or any user-profile language. Install an OCR-capable language pack and try again.");
                return ProcessingError.InvalidConfig;
            }

            {
                var probeFrames = new List<FrameData>();
                // Probes at 0%, 50% and 90% of the window, so a 100 s window starting at 20 s
                // probes 20, 70 and 110 s. With a zero-length window, all three probes land on the
                // start.
                foreach (double ratio in new[] { 0.0, 0.5, 0.9 })
                {
                    Time600 probeTime = startTimeCM + Time600.FromSeconds(effectiveDuration * ratio);
                    FrameData probeFrame = DecodeProbeFrame(frames, probeTime);
                    if (probeFrame != null)
                    {
                        probeFrames.Add(probeFrame);
                    }
                }

                if (probeFrames.Count == 0)
                {
                    Host.Print("Warning: no probe frame could be decoded — region validation skipped");
                }
                else
                {
                    bool hasFatalUniqueRegion = false;
                    foreach (var master in masters)
                    {
                        foreach (var property in master.Properties)
                        {
                            // A region counts as mismatched on a frame when ValidateBounds leaves
                            // it narrower or shorter than 2 pixels.
                            int mismatchedCount = probeFrames.Count(image =>
                            {
                                RectInt validated = property.ValidateBounds(image.Width, image.Height);
                                return validated.Width < 2 || validated.Height < 2;
                            });

                            if (mismatchedCount > 0)
                            {
                                RectInt bounds = property.BoundingBox;
                                // Out of frame on every probe is an error, but it aborts the run
                                // only for unique properties; non-unique ones are just reported.
                                // Out of frame on some probes is a warning. The error message
                                // shows the size of the first probe frame.
                                if (mismatchedCount == probeFrames.Count)
                                {
                                    Host.Print($"Error: region '{property.Name}' of master '{master.CuePointTypeName}' (left:{bounds.Left}, top:{bounds.Top}, width:{bounds.Width}, height:{bounds.Height}) lies outside the video frame ({probeFrames[0].Width}x{probeFrames[0].Height}). The template was likely created for a different video resolution.");
                                    if (property.IsUnique)
                                    {
                                        hasFatalUniqueRegion = true;
                                    }
                                }
                                else
                                {
                                    Host.Print($"Warning: region '{property.Name}' of master '{master.CuePointTypeName}' is outside the frame for part of the video (mid-stream resolution change?) — affected sections will not produce cues.");
                                }
                            }
                        }
                    }

                    if (hasFatalUniqueRegion)
                    {
                        Host.Print("Error: a unique (change-detection) region is entirely outside the frame — no cues could ever be detected. Aborting.");
                        return ProcessingError.RegionMismatch;
                    }
                }
            }

            // The cache and state are shared by every worker. regionOffset and totalDuration are
            // captured by the progress lambda below.
            var ocrCache = new OcrCache();
            var state = new ProcessingState();
            double regionOffset = validStartTime;
            double totalDuration = effectiveDuration;

            // The flag is checked only after each 500 ms delay. After StopProgress, one more line
            // may print and the Wait below can take up to half a second.
            var progressReportingTask = Task.Run(async () =>
            {
                var progressStopwatch = System.Diagnostics.Stopwatch.StartNew();

                while (!state.ShouldStopProgress)
                {
                    await Task.Delay(500);

                    var (globalTime, framesProcessed, _) = state.GetState();
                    double elapsed = progressStopwatch.Elapsed.TotalSeconds;
                    // globalTime is absolute video time, so subtracting regionOffset gives the
                    // seconds covered within the window. For example, start 60, total 120,
                    // globalTime 90 and elapsed 15 give processed 30, speed 2, remaining 90 → 45 s
                    // (0 min 45 s) at 25%.
                    double processedDuration = Math.Max(0, globalTime - regionOffset);
                    double remainingDuration = Math.Max(0, totalDuration - processedDuration);
                    double estimatedRemaining = 0;

                    if (elapsed > 0 && processedDuration > 0)
                    {
                        double avgProcessingSpeed = processedDuration / elapsed;
                        if (avgProcessingSpeed > 0)
                        {
                            estimatedRemaining = remainingDuration / avgProcessingSpeed;
                        }
                    }

                    double percentComplete = totalDuration > 0 ? (processedDuration / totalDuration) * 100 : 0;
                    // The cast applies before the division, so fractional seconds are truncated
                    // first.
                    int remainingMinutes = (int)estimatedRemaining / 60;
                    int remainingSeconds = (int)estimatedRemaining % 60;

                    Host.Print(Host.ProgressLine(
                        regionOffset + processedDuration,
                        totalDuration,
                        percentComplete,
                        elapsed,
                        remainingMinutes,
                        remainingSeconds,
                        framesProcessed,
                        OcrStats.Count,
                        ocrCache.Count));
                }
            });

            var processingStopwatch = System.Diagnostics.Stopwatch.StartNew();
            Host.Print("Starting hierarchical sampling with coarse=" + Host.SwiftDouble(samplingConfig.CoarseIntervalSeconds) + "s (fast scan + binary search)");

            // Each parallel worker opens its own frame source and OCR service, but shares the
            // cache, state and frame rate. The main frames object stays open until the outer using
            // ends.
            if (masters.Count > 1)
            {
                // Blocks until every master finishes. A faulted worker surfaces here as an
                // AggregateException.
                Task.WaitAll(masters.Select(master => Task.Run(() =>
                {
                    Host.Print("Processing master: " + master.CuePointTypeName);
                    // Each worker decodes through its own frame source
                    // (the decode contexts are not thread-safe).
                    using (IFrameSource workerFrames = FrameSourceFactory.Create(videoPath))
                    {
                        MasterProcessor.ProcessHierarchicalForMaster(
                            new MasterContext
                            {
                                Master = master,
                                Frames = workerFrames,
                                Ocr = OcrService.Create(),
                                OcrRecognitionLevel = ocrRecognitionLevel,
                                SamplingConfig = samplingConfig,
                                Cache = ocrCache,
                                FrameRate = frameRate,
                                State = state,
                                UniquePropertyNames = new HashSet<string>(
                                    master.Properties.Where(p => p.IsUnique).Select(p => p.Name))
                            },
                            startTimeCM,
                            endTimeCM);
                        Host.Print($"Master {master.CuePointTypeName}: Found {master.Results.Count} cues");
                    }
                })).ToArray());
            }
            else
            {
                // Also covers zero masters: the loop does nothing, and the summary then reports 0
                // cues.
                foreach (var master in masters)
                {
                    Host.Print("Processing master: " + master.CuePointTypeName);
                    MasterProcessor.ProcessHierarchicalForMaster(
                        new MasterContext
                        {
                            Master = master,
                            Frames = frames,
                            Ocr = ocrProbe,
                            OcrRecognitionLevel = ocrRecognitionLevel,
                            SamplingConfig = samplingConfig,
                            Cache = ocrCache,
                            FrameRate = frameRate,
                            State = state,
                            UniquePropertyNames = new HashSet<string>(
                                master.Properties.Where(p => p.IsUnique).Select(p => p.Name))
                        },
                        startTimeCM,
                        endTimeCM);

                    Host.Print($"Master {master.CuePointTypeName}: Found {master.Results.Count} cues");
                }
            }

            // The order matters: waiting before StopProgress would block forever, because the
            // progress loop runs until the flag is set.
            state.StopProgress();
            progressReportingTask.Wait();

            double totalProcessingTime = processingStopwatch.Elapsed.TotalSeconds;
            Host.Print("\nPerformance Summary:");
            Host.Print("Total processing time: " + Host.F(totalProcessingTime, 2) + "s");
            // FramesProcessed is reported under the label "Coarse samples".
            Host.Print($"Coarse samples: {state.FramesProcessed}");
            Host.Print($"Vision OCR calls: {OcrStats.Count} (cached frame results: {ocrCache.Count})");
            Host.Print($"Total cues found: {masters.Sum(m => m.Results.Count)}");

            // Decode fallback statistics from the shared decode diagnostics.
            var (decodeFallbacks, decodeUnrecoverable) = DecodeDiagnostics.Shared.Counts();
            // DecodeDiagnostics.Shared holds process-wide counts, so this line is printed only
            // when a fallback or a failure occurred.
            if (decodeFallbacks > 0 || decodeUnrecoverable > 0)
            {
                Host.Print($"Frame decode fallbacks: {decodeFallbacks} recovered via relaxed tolerance, {decodeUnrecoverable} unrecoverable");
            }

            return null;
        }
    }
}
