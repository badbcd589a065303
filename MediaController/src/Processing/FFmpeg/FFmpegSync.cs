using FFmpeg.AutoGen;

namespace MediaController.Processing.FFmpeg
{
    /// <summary>
    /// Shutdown of FFmpeg's process-wide state.
    /// </summary>
    public static class FFmpegSync
    {
        /// <summary>
        /// Silences FFmpeg's native logging, so no native thread that is still winding down writes
        /// to the console while the process exits. Does nothing if FFmpeg was never loaded.
        /// </summary>
        public static void Cleanup()
        {
            if (FFmpegNative.IsInitialized)
            {
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);
            }
        }
    }
}
