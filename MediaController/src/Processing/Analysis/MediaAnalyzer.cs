/*
 * Collects a media file's container and per-stream properties through FFmpeg into a JSON tree and
 * writes it as metadata.json. The constructor makes sure the native library is set up.
 * AnalyzeAndSaveAsync runs the synchronous Analyze inside the FormatContext lock, then writes the
 * result after that call returns. Analyze opens the file, builds the top-level object, adds one
 * entry per stream from DescribeStream, and closes the context even when a step throws. Tags,
 * Seconds and Str turn native dictionaries, timestamps and C strings into JSON values, mapping
 * FFmpeg's "no value" markers to null.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FFmpeg.AutoGen;
using MediaController.Logging;
using MediaController.Processing.FFmpeg;

namespace MediaController.Processing.Analysis
{
    /// <summary>
    /// Reads a media file's properties with FFmpeg and writes them to metadata.json.
    /// </summary>
    public class MediaAnalyzer
    {
        /// <summary>
        /// Optional: every use goes through ?., so a null logger turns logging off without other
        /// checks.
        /// </summary>
        private readonly DebugLogger? _debugLogger;

        public MediaAnalyzer(DebugLogger? debugLogger = null)
        {
            _debugLogger = debugLogger;

            // Skips setup when another component has already initialized the native bindings.
            if (!FFmpegNative.IsInitialized)
            {
                FFmpegNative.Initialize();
            }
        }

        /// <summary>
        /// Writes &lt;outputDir&gt;/metadata.json: the container, its duration and bit rate, and per
        /// stream its type, codec and main parameters, as FFmpeg reports them. A file FFmpeg cannot
        /// open throws.
        /// </summary>
        public async Task AnalyzeAndSaveAsync(string inputPath, string outputDir)
        {
            // Without a logger the scope is null, which a using declaration accepts.
            using var scope = _debugLogger?.BeginScope($"MediaAnalysis: {Path.GetFileName(inputPath)}");

            // Opening files runs under the FormatContext lock, as everywhere else.
            var metadata = await FFmpegConcurrency.ExecuteWithLockAsync(FFmpegOperationType.FormatContext,
                () => Task.FromResult(Analyze(inputPath)));

            // Reached only after the locked analysis has finished, so the disk write does not run
            // inside the locked section.
            var outputPath = Path.Combine(outputDir, "metadata.json");
            // Overwrites any existing metadata.json in outputDir.
            await File.WriteAllTextAsync(outputPath, metadata.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _debugLogger?.LogStep("ANALYSIS", "metadata.json written", outputPath);
        }

        /// <summary>
        /// Every format context is closed before AnalyzeAndSaveAsync returns, so no native state
        /// outlives a call and there is nothing to release here.
        /// </summary>
        public static void Cleanup()
        {
        }

        private unsafe JsonObject Analyze(string inputPath)
        {
            // Stays null until OpenInput succeeds, so the finally block closes only a context that
            // was really opened.
            AVFormatContext* formatContext = null;
            try
            {
                formatContext = FFmpegNative.OpenInput(inputPath);

                var format = formatContext->iformat;
                // file_size comes from the file system, not FFmpeg; container duration and start
                // time are in AV_TIME_BASE units, which Seconds converts, e.g. 90,000,000 becomes
                // 90.0.
                var metadata = new JsonObject
                {
                    ["file_name"] = Path.GetFileName(inputPath),
                    ["file_size"] = new FileInfo(inputPath).Length,
                    ["container"] = Str(format->name),
                    ["container_long_name"] = Str(format->long_name),
                    ["duration_seconds"] = Seconds(formatContext->duration),
                    ["start_time_seconds"] = Seconds(formatContext->start_time),
                    ["bit_rate"] = formatContext->bit_rate,
                    ["tags"] = Tags(formatContext->metadata)
                };

                var streams = new JsonArray();
                // Streams are added in FFmpeg's order, so each object's position in the array
                // matches its "index" value.
                for (int i = 0; i < formatContext->nb_streams; i++)
                {
                    streams.Add(DescribeStream(formatContext, formatContext->streams[i]));
                }
                metadata["streams"] = streams;

                _debugLogger?.LogStep("ANALYSIS", $"{Str(format->name)}: {formatContext->nb_streams} stream(s)",
                    $"Duration: {Seconds(formatContext->duration)}s");
                return metadata;
            }
            finally
            {
                // avformat_close_input frees the context and sets the pointer to null, which is
                // why its address is passed.
                if (formatContext != null) ffmpeg.avformat_close_input(&formatContext);
            }
        }

        private static unsafe JsonObject DescribeStream(AVFormatContext* formatContext, AVStream* stream)
        {
            var parameters = stream->codecpar;
            // The descriptor is null for codec ids FFmpeg has no description for, so
            // codec_long_name is then null.
            var descriptor = ffmpeg.avcodec_descriptor_get(parameters->codec_id);
            var info = new JsonObject
            {
                ["index"] = stream->index,
                ["type"] = ffmpeg.av_get_media_type_string(parameters->codec_type) ?? "unknown",
                ["codec"] = ffmpeg.avcodec_get_name(parameters->codec_id),
                ["codec_long_name"] = descriptor != null ? Str(descriptor->long_name) : null,
                ["bit_rate"] = parameters->bit_rate,
                ["duration_seconds"] = stream->duration != ffmpeg.AV_NOPTS_VALUE
                    ? stream->duration * ffmpeg.av_q2d(stream->time_base)
                    : null
            };

            switch (parameters->codec_type)
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    // A zero denominator in the guessed rate means no rate is known, and
                    // frame_rate is then written as null.
                    var frameRate = ffmpeg.av_guess_frame_rate(formatContext, stream, null);
                    info["width"] = parameters->width;
                    info["height"] = parameters->height;
                    // codecpar->format holds a pixel format for video and a sample format for
                    // audio, hence the different casts.
                    info["pixel_format"] = ffmpeg.av_get_pix_fmt_name((AVPixelFormat)parameters->format);
                    info["frame_rate"] = frameRate.den != 0 ? ffmpeg.av_q2d(frameRate) : null;
                    // nb_frames is 0 when the container stores no frame count.
                    info["frame_count"] = stream->nb_frames;
                    break;
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    // The describe call is given the buffer size, so the layout text, such as
                    // "stereo", is cut to fit the 64 bytes.
                    var layout = stackalloc byte[64];
                    ffmpeg.av_channel_layout_describe(&parameters->ch_layout, layout, 64);
                    info["sample_rate"] = parameters->sample_rate;
                    info["channels"] = parameters->ch_layout.nb_channels;
                    info["channel_layout"] = Str(layout);
                    info["sample_format"] = ffmpeg.av_get_sample_fmt_name((AVSampleFormat)parameters->format);
                    // bits_per_raw_sample is the real precision when known (for example 24 bits
                    // stored in 32); otherwise the coded sample size is reported.
                    info["bits_per_sample"] = parameters->bits_per_raw_sample > 0
                        ? parameters->bits_per_raw_sample
                        : parameters->bits_per_coded_sample;
                    break;
            }

            info["tags"] = Tags(stream->metadata);
            return info;
        }

        /// <summary>
        /// Starting from a null entry, av_dict_iterate yields each entry in turn and null at the
        /// end; a dictionary with no entries gives an empty object.
        /// </summary>
        private static unsafe JsonObject Tags(AVDictionary* dictionary)
        {
            var tags = new JsonObject();
            AVDictionaryEntry* entry = null;
            while ((entry = ffmpeg.av_dict_iterate(dictionary, entry)) != null)
            {
                // A repeated key overwrites the earlier one in the JsonObject, so only its last
                // value is kept; a null key is stored as "".
                tags[Str(entry->key) ?? ""] = Str(entry->value);
            }
            return tags;
        }

        private static double? Seconds(long value)
        {
            // AV_NOPTS_VALUE marks an unknown time and becomes null; otherwise microseconds become
            // seconds, e.g. 2,500,000 gives 2.5.
            return value == ffmpeg.AV_NOPTS_VALUE ? null : value / (double)ffmpeg.AV_TIME_BASE;
        }

        private static unsafe string? Str(byte* text)
        {
            // FFmpeg strings are NUL-terminated UTF-8, read here up to the terminator.
            return text == null ? null : System.Runtime.InteropServices.Marshal.PtrToStringUTF8((IntPtr)text);
        }
    }
}
