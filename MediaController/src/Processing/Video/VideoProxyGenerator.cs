/*
 * Builds a reduced-resolution MP4 preview of a media file. GenerateProxyAsync first asks
 * HasVideoAsync whether a video stream exists and returns quietly when none does. It then maps the
 * quality number to a target height, CRF and preset, picks a hardware acceleration name for the
 * operating system, and runs GenerateProxyUnsafe inside FFmpegConcurrency's FormatContext section.
 * The logger and the progress reporter are both optional, so every report goes through a
 * null-conditional call.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MediaController.Processing.FFmpeg;
using MediaController.Logging;

namespace MediaController.Processing.Video
{
    /// <summary>
    /// Video proxy generator for faster preview encoding
    /// </summary>
    public partial class VideoProxyGenerator
    {
        private readonly DebugLogger? _debugLogger;
        private readonly ProgressReporter? _progressReporter;

        public VideoProxyGenerator(DebugLogger? debugLogger = null, ProgressReporter? progressReporter = null)
        {
            _debugLogger = debugLogger;
            _progressReporter = progressReporter;

            // FFmpeg is initialized on first construction, so both public methods can assume it is
            // ready.
            if (!FFmpegNative.IsInitialized)
            {
                FFmpegNative.Initialize();
            }
        }

        /// <summary>
        /// Generate a video proxy for faster preview encoding
        /// </summary>
        public async Task GenerateProxyAsync(string inputPath, string outputDir, int quality = 50)
        {
            // The finally block disposes this scope, so it closes on the early no-video return as
            // well as on failure.
            var operationScope = _debugLogger?.BeginScope($"VideoProxy: {Path.GetFileName(inputPath)}");
            try
            {
                _debugLogger?.LogStep("VIDEO", "Starting proxy generation", $"Quality: {quality}");
                _progressReporter?.ReportOperation(inputPath, "Checking for video stream");

                // Check if file has video stream
                if (!await HasVideoAsync(inputPath))
                {
                    // A file with no video is a normal outcome, and nothing is written.
                    // HasVideoAsync sits outside the inner try, so its exceptions reach the caller
                    // without being wrapped.
                    _debugLogger?.LogStep("VIDEO", "No video stream - skipping", null);
                    _progressReporter?.ReportOperation(inputPath, "No video - skipping proxy");
                    return;
                }

                // The file name is fixed, so every input processed into the same outputDir targets
                // the same output_proxy.mp4 path.
                string outputPath = Path.Combine(outputDir, "output_proxy.mp4");

                // Determine proxy settings based on quality
                var (targetHeight, crf, preset) = GetQualitySettings(quality);

                _debugLogger?.LogStep("VIDEO", "Proxy settings", $"Target height: {targetHeight}p\n" +
                    $"CRF: {crf}\n" +
                    $"Preset: {preset}");
                _progressReporter?.ReportOperation(inputPath, $"Creating {targetHeight}p proxy");

                try
                {
                    string hwAccel = DetectHardwareAcceleration();
                    _debugLogger?.LogStep("VIDEO", $"Hardware acceleration: {hwAccel}", null);

                    // Like the stream check, the encode runs under the FormatContext lock.
                    await FFmpegConcurrency.ExecuteWithLockAsync(
                        FFmpegOperationType.FormatContext,
                        async () =>
                        {
                            // Task.FromResult wraps a value that has already been computed.
                            // GenerateProxyUnsafe therefore runs synchronously inside the locked
                            // section, and the await completes immediately.
                            return await Task.FromResult(GenerateProxyUnsafe(inputPath, outputPath, targetHeight, crf, preset, hwAccel));
                        });

                    _debugLogger?.LogStep("VIDEO", "Proxy written", outputPath);
                    _progressReporter?.ReportOperation(inputPath, "Video proxy complete");
                }
                catch (Exception ex)
                {
                    _debugLogger?.LogException("VIDEO", ex);
                    // Failures from detection, the locked encode and logging are rethrown with the
                    // input path, and the original exception is kept as InnerException.
                    throw new InvalidOperationException($"Failed to generate video proxy: {inputPath}", ex);
                }
            }
            finally
            {
                operationScope?.Dispose();
            }
        }

        /// <summary>
        /// Get quality settings based on quality level
        /// </summary>
        private (int targetHeight, int crf, string preset) GetQualitySettings(int quality)
        {
            // Lower numbers give larger, higher-quality output. The arms are checked from the top
            // down, so 0 or a negative value gives 1080p. The default of 50 gives (720, 23,
            // "medium"), 60 gives (480, 28, "fast"), and anything above 75 gives 360p.
            return quality switch
            {
                <= 25 => (1080, 18, "slow"),     // 1080p high quality
                <= 50 => (720, 23, "medium"),    // 720p medium quality
                <= 75 => (480, 28, "fast"),      // 480p lower quality
                _ => (360, 32, "veryfast")      // 360p lowest quality
            };
        }

        /// <summary>
        /// Detect available hardware acceleration
        /// </summary>
        private string DetectHardwareAcceleration()
        {
            // Only macOS names an accelerator. Windows and every other platform get "none".
            if (OperatingSystem.IsMacOS())
            {
                return "videotoolbox";
            }
            else if (OperatingSystem.IsWindows())
            {
                return "none";
            }
            else
            {
                return "none";
            }
        }

        /// <summary>
        /// Check if file has video stream
        /// </summary>
        public async Task<bool> HasVideoAsync(string filePath)
        {
            return await FFmpegConcurrency.ExecuteWithLockAsync(
                FFmpegOperationType.FormatContext,
                async () =>
                {
                    // The stream check also runs synchronously inside the FormatContext section
                    // that the encode uses.
                    return await Task.FromResult(HasVideoUnsafe(filePath));
                });
        }
    }
}
