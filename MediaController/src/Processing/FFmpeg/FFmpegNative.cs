using System;
using FFmpeg.AutoGen;
using MediaController.Core;

namespace MediaController.Processing.FFmpeg
{
    /// <summary>
    /// Loads the FFmpeg libraries through FFmpeg.AutoGen from the user library folder that
    /// LibraryManager fills.
    /// </summary>
    public static class FFmpegNative
    {
        private static readonly object _lock = new object();
        private static volatile bool _initialized;

        /// <summary>
        /// True once Initialize has loaded the libraries.
        /// </summary>
        public static bool IsInitialized => _initialized;

        /// <summary>
        /// Copies the bundled libraries into the user library folder (LibraryManager), points
        /// FFmpeg.AutoGen at that folder and calls into libavformat once, so a missing
        /// or unloadable library throws here and not in the middle of a file. Runs once per
        /// process; a failed attempt is retried by the next call.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized)
                    return;

                LibraryManager.Initialize();
                ffmpeg.RootPath = LibraryManager.GetLibraryPath();

                // FFmpeg.AutoGen binds lazily: this call loads libavformat and the libraries it
                // depends on, and throws if one cannot be found or loaded.
                ffmpeg.avformat_version();

                _initialized = true;
            }
        }

        /// <summary>
        /// FFmpeg's version string, e.g. "7.1.1".
        /// </summary>
        public static string GetVersion()
        {
            return ffmpeg.av_version_info();
        }

        /// <summary>
        /// Text of an FFmpeg error code (a negative AVERROR value).
        /// </summary>
        public static unsafe string GetErrorMessage(int error)
        {
            const int bufferSize = 1024;
            var buffer = stackalloc byte[bufferSize];
            if (ffmpeg.av_strerror(error, buffer, bufferSize) < 0)
            {
                return $"Unknown error {error}";
            }
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"Error {error}";
        }
        /// <summary>
        /// Opens a media file and reads its stream info; throws with FFmpeg's reason if either
        /// fails. Close the result with avformat_close_input.
        /// </summary>
        public static unsafe AVFormatContext* OpenInput(string path)
        {
            AVFormatContext* formatContext = null;
            int result = ffmpeg.avformat_open_input(&formatContext, path, null, null);
            if (result < 0)
            {
                throw new InvalidOperationException($"Cannot open {path}: " + GetErrorMessage(result));
            }
            result = ffmpeg.avformat_find_stream_info(formatContext, null);
            if (result < 0)
            {
                ffmpeg.avformat_close_input(&formatContext);
                throw new InvalidOperationException($"Cannot read stream info of {path}: " + GetErrorMessage(result));
            }
            return formatContext;
        }

        /// <summary>
        /// Opens a decoder for the stream, with as many threads as FFmpeg chooses; throws if there
        /// is none or it cannot be opened. Free the result with avcodec_free_context.
        /// </summary>
        public static unsafe AVCodecContext* OpenDecoder(AVStream* stream)
        {
            AVCodec* decoder = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (decoder == null)
            {
                throw new InvalidOperationException($"No decoder for {ffmpeg.avcodec_get_name(stream->codecpar->codec_id)}");
            }
            AVCodecContext* decoderContext = ffmpeg.avcodec_alloc_context3(decoder);
            ffmpeg.avcodec_parameters_to_context(decoderContext, stream->codecpar);
            decoderContext->thread_count = 0;
            int result = ffmpeg.avcodec_open2(decoderContext, decoder, null);
            if (result < 0)
            {
                ffmpeg.avcodec_free_context(&decoderContext);
                throw new InvalidOperationException($"Cannot open {ffmpeg.avcodec_get_name(stream->codecpar->codec_id)} decoder: " + GetErrorMessage(result));
            }
            return decoderContext;
        }
    }
}
