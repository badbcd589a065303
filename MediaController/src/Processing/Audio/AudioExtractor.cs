/*
 * Extracts the audio of a media file through FFmpeg and can optionally turn the resulting WAV
 * files into MP3s. ExtractChannelsAsync first asks GetChannelCountAsync for the channel count of
 * the first audio stream and stops early if that count is zero. It then runs one decode pass
 * through ExtractAllInSinglePassAsync, which can feed an AudioStreamProcessor, write WAV files, or
 * do both. After that pass it finalizes the processor channel by channel, and when asked it
 * converts the WAV files in the output folder to MP3. Each native step runs inside
 * FFmpegConcurrency.ExecuteWithLockAsync: the FormatContext lock covers opening files and the
 * CodecContext lock covers MP3 conversion.
 */
using FFmpeg.AutoGen;
using MediaController.Logging;
using MediaController.Processing.FFmpeg;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MediaController.Processing.Audio
{
    public partial class AudioExtractor
    {
        /// <summary>
        /// Optional; every call on it is null-conditional, so a null logger turns logging off.
        /// </summary>
        private readonly DebugLogger _debugLogger;
        /// <summary>
        /// Optional; a null reporter means no progress is reported.
        /// </summary>
        private readonly ProgressReporter _progressReporter;
        /// <summary>
        /// Has effect only when WAV files are written, since the MP3 step reads WAV files back from
        /// disk.
        /// </summary>
        private readonly bool _generateMp3;
        /// <summary>
        /// MP3 bitrate in kbps, as the log messages show; the default is 320.
        /// </summary>
        private readonly int _mp3Bitrate;

        public AudioExtractor(DebugLogger debugLogger = null, ProgressReporter progressReporter = null, bool generateMp3 = false, int mp3Bitrate = 320)
        {
            _debugLogger = debugLogger;
            _progressReporter = progressReporter;
            _generateMp3 = generateMp3;
            _mp3Bitrate = mp3Bitrate;

            // Initializes the native FFmpeg bindings when the first extractor is built; later
            // instances skip this.
            if (!FFmpegNative.IsInitialized)
            {
                FFmpegNative.Initialize();
            }
        }


        /// <summary>
        /// Runs three steps in order: probe the channel count, decode once, then convert to MP3 if
        /// asked. With writeWavFiles false, samples reach only streamProcessor and the MP3 step is
        /// skipped even if _generateMp3 is set. Both streamProcessor and writeWavFiles can be used
        /// in the same pass.
        /// </summary>
        public async Task ExtractChannelsAsync(string inputPath, string outputDir, AudioStreamProcessor streamProcessor = null, bool writeWavFiles = true)
        {
            // With a null logger this is a null scope, which a using declaration accepts; the
            // scope ends when the method returns.
            using var extractionScope = _debugLogger?.BeginScope($"AudioExtraction: {Path.GetFileName(inputPath)}");

            string extractionMode = writeWavFiles ? "WAV+streaming" : "streaming-only";
            _debugLogger?.LogStep("AUDIO", $"Starting audio extraction (single-pass {extractionMode} mode)");
            _progressReporter?.ReportOperation(inputPath, $"Analyzing audio channels", -1);

            // Step 1: Get channel count
            var channelCount = await GetChannelCountAsync(inputPath);
            // Zero stands for three cases: the file could not be opened, its stream info could not
            // be read, or it has no audio stream. All three end here quietly, without an
            // exception.
            if (channelCount == 0)
            {
                _debugLogger?.LogStep("AUDIO", "No audio stream found - skipping");
                _progressReporter?.ReportOperation(inputPath, "No audio found - skipping");
                return; // Skip if no audio
            }

            _debugLogger?.LogStep("AUDIO", $"Found {channelCount} audio channels");
            if (writeWavFiles)
            {
                Console.WriteLine($"[AudioExtractor] Extracting all channels in single pass (writing WAV files)...");
            }
            else
            {
                Console.WriteLine($"[AudioExtractor] Extracting all channels in single pass (streaming only, no WAV files)...");
            }
            _progressReporter?.ReportOperation(inputPath, "Extracting audio (single-pass)", -1);

            // Step 2: Extract all channels in ONE pass (reads file once!)
            // If streamProcessor is provided, it will receive samples during decode AND optionally write WAV files
            await ExtractAllInSinglePassAsync(inputPath, outputDir, channelCount, streamProcessor, writeWavFiles);
            Console.WriteLine($"[AudioExtractor] Single-pass extraction complete");

            _progressReporter?.ReportOperation(inputPath, "Audio extraction complete");

            // Step 3: Generate MP3 files from WAV outputs (if requested and WAV files were written)
            if (_generateMp3 && writeWavFiles)
            {
                _debugLogger?.LogStep("AUDIO", $"Generating MP3 files at {_mp3Bitrate}kbps");
                _progressReporter?.ReportOperation(inputPath, "Generating MP3 files", -1);
                await GenerateMp3FilesAsync(outputDir);
            }

            _debugLogger?.LogStep("AUDIO", "Audio extraction complete");
        }

        /// <summary>
        /// Probing opens the input file, so it holds the FormatContext lock like the other file
        /// openers.
        /// </summary>
        private async Task<int> GetChannelCountAsync(string inputPath)
        {
            // Use FormatContext lock for opening files
            return await FFmpegConcurrency.ExecuteWithLockAsync(FFmpegOperationType.FormatContext, async () =>
            {
                return await GetChannelCountAsyncUnsafe(inputPath);
            });
        }

        /// <summary>
        /// Works synchronously and wraps the result with Task.FromResult. It reports only the first
        /// audio stream: for streams [video, 6-channel audio, stereo audio] it returns 6. The
        /// finally block closes the format context on every path, including the early returns.
        /// </summary>
        private unsafe Task<int> GetChannelCountAsyncUnsafe(string inputPath)
        {
            AVFormatContext* formatContext = null;

            try
            {
                if (ffmpeg.avformat_open_input(&formatContext, inputPath, null, null) < 0)
                {
                    return Task.FromResult(0);
                }

                if (ffmpeg.avformat_find_stream_info(formatContext, null) < 0)
                {
                    return Task.FromResult(0);
                }

                for (uint i = 0; i < formatContext->nb_streams; i++)
                {
                    var stream = formatContext->streams[i];
                    if (stream->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                    {
                        return Task.FromResult(stream->codecpar->ch_layout.nb_channels);
                    }
                }

                return Task.FromResult(0);
            }
            finally
            {
                if (formatContext != null) ffmpeg.avformat_close_input(&formatContext);
            }
        }

        private async Task ExtractAllInSinglePassAsync(string inputPath, string outputDir, int channelCount, AudioStreamProcessor streamProcessor, bool writeWavFiles)
        {
            // Caps only the finalization loop below; with channelCount 12, channels 0 to 7 get
            // OnChannelCompleteAsync. The decode call receives the uncapped count.
            int maxChannels = Math.Min(channelCount, 8); // Safety check

            // Use FormatContext lock for opening files
            await FFmpegConcurrency.ExecuteWithLockAsync(FFmpegOperationType.FormatContext, async () =>
            {
                await ExtractAllInSinglePassAsyncUnsafe(inputPath, outputDir, channelCount, streamProcessor, writeWavFiles);
                // The lambda returns 0 only to give it a result; the value is thrown away.
                return 0;
            });

            // Finalize any stream processors
            if (streamProcessor != null)
            {
                Console.WriteLine($"[AudioExtractor] Finalizing stream processors...");
                for (int ch = 0; ch < maxChannels; ch++)
                {
                    await streamProcessor.OnChannelCompleteAsync(ch);
                }
                Console.WriteLine($"[AudioExtractor] Stream processing complete");
            }
        }

        /// <summary>
        /// Sends one frame, then drains every packet the encoder has ready. The loop stops on
        /// EAGAIN, meaning the encoder needs more input, or on EOF. Any other negative code throws
        /// InvalidOperationException with FFmpeg's message. The packet is freed in finally, even
        /// when the code throws.
        /// </summary>
        private unsafe void EncodeAndWriteFrame(AVCodecContext* encoderContext, AVFormatContext* outputContext, AVFrame* frame)
        {
            int result = ffmpeg.avcodec_send_frame(encoderContext, frame);
            if (result < 0)
            {
                throw new InvalidOperationException("Encode error: " + FFmpegNative.GetErrorMessage(result));
            }

            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                while (result >= 0)
                {
                    result = ffmpeg.avcodec_receive_packet(encoderContext, packet);
                    if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        break;
                    }
                    if (result == ffmpeg.AVERROR_EOF)
                    {
                        return;
                    }
                    if (result < 0)
                    {
                        throw new InvalidOperationException("Encode receive error: " + FFmpegNative.GetErrorMessage(result));
                    }

                    // The output has a single stream, so each packet goes to index 0.
                    packet->stream_index = 0;
                    var outputStream = outputContext->streams[0];
                    // Encoder timestamps use the encoder time base. They must be rescaled to the
                    // muxer's stream time base, or duration and seeking in the file would be
                    // wrong.
                    ffmpeg.av_packet_rescale_ts(packet, encoderContext->time_base, outputStream->time_base);

                    result = ffmpeg.av_interleaved_write_frame(outputContext, packet);
                    if (result < 0)
                    {
                        throw new InvalidOperationException("Write error: " + FFmpegNative.GetErrorMessage(result));
                    }

                    // Unreferencing resets the packet so the next receive can reuse the same
                    // allocation.
                    ffmpeg.av_packet_unref(packet);
                }
            }
            finally
            {
                ffmpeg.av_packet_free(&packet);
            }
        }

        /// <summary>
        /// Sending a null frame puts the encoder into draining mode, so it hands out any packets it
        /// has buffered. It must run after the last EncodeAndWriteFrame and before the output
        /// trailer is written.
        /// </summary>
        private unsafe void FlushEncoder(AVCodecContext* encoderContext, AVFormatContext* outputContext)
        {
            // The return code of the send is not checked here, and neither is the write result
            // further down, unlike in EncodeAndWriteFrame.
            ffmpeg.avcodec_send_frame(encoderContext, null);

            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                while (true)
                {
                    int result = ffmpeg.avcodec_receive_packet(encoderContext, packet);
                    if (result == ffmpeg.AVERROR_EOF)
                    {
                        break;
                    }
                    if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        return;
                    }
                    if (result >= 0)
                    {
                        packet->stream_index = 0;
                        var outputStream = outputContext->streams[0];
                        ffmpeg.av_packet_rescale_ts(packet, encoderContext->time_base, outputStream->time_base);
                        ffmpeg.av_interleaved_write_frame(outputContext, packet);
                        ffmpeg.av_packet_unref(packet);
                    }
                }
            }
            finally
            {
                ffmpeg.av_packet_free(&packet);
            }
        }

        /// <summary>
        /// Extracts one channel under the FormatContext lock, passing channelIndex to the worker
        /// unchanged.
        /// </summary>
        private async Task ExtractChannelAsync(string inputPath, string outputDir, int channelIndex)
        {
            // Use FormatContext lock for opening files
            await FFmpegConcurrency.ExecuteWithLockAsync(FFmpegOperationType.FormatContext, async () =>
            {
                await ExtractChannelAsyncUnsafe(inputPath, outputDir, channelIndex);
                return 0;
            });
        }

        /// <summary>
        /// Writes stereo.wav with two output channels. It uses two input channels when the source
        /// has at least two, and one otherwise; a mono source gives inputChannelsToUse 1. Any
        /// failure is logged and rethrown as InvalidOperationException with the original exception
        /// as its inner exception.
        /// </summary>
        private async Task CreateStereoMixAsync(string inputPath, string outputDir, int channelCount)
        {
            string outputPath = Path.Combine(outputDir, "stereo.wav");
            using (_debugLogger?.BeginScope("CreateStereoMix"))
            {
                _debugLogger?.LogStep("AUDIO", "Creating stereo mix");
                try
                {
                    await CreateMixAsync(inputPath, outputPath, 2, channelCount >= 2 ? 2 : 1);
                }
                catch (Exception ex)
                {
                    _debugLogger?.LogException("AUDIO", ex);
                    throw new InvalidOperationException("Failed to create stereo mix", ex);
                }
            }
        }

        /// <summary>
        /// Writes combinedmono.wav with one output channel and passes -1 as inputChannelsToUse.
        /// Errors are wrapped the same way as in the stereo mix.
        /// </summary>
        private async Task CreateMonoMixAsync(string inputPath, string outputDir)
        {
            string outputPath = Path.Combine(outputDir, "combinedmono.wav");
            using (_debugLogger?.BeginScope("CreateMonoMix"))
            {
                _debugLogger?.LogStep("AUDIO", "Creating mono mix");
                try
                {
                    await CreateMixAsync(inputPath, outputPath, 1, -1);
                }
                catch (Exception ex)
                {
                    _debugLogger?.LogException("AUDIO", ex);
                    throw new InvalidOperationException("Failed to create mono mix", ex);
                }
            }
        }

        /// <summary>
        /// Mixing opens the input file, so it takes the FormatContext lock.
        /// </summary>
        private async Task CreateMixAsync(string inputPath, string outputPath, int outputChannels, int inputChannelsToUse)
        {
            // Use FormatContext lock for opening files
            await FFmpegConcurrency.ExecuteWithLockAsync(FFmpegOperationType.FormatContext, async () =>
            {
                await CreateMixAsyncUnsafe(inputPath, outputPath, outputChannels, inputChannelsToUse);
                return 0;
            });
        }

        /// <summary>
        /// Converts files one after another, writing each MP3 next to its WAV under the same base
        /// name, so a.wav becomes a.mp3.
        /// </summary>
        private async Task GenerateMp3FilesAsync(string outputDir)
        {
            using var mp3Scope = _debugLogger?.BeginScope("MP3Generation");

            var wavFiles = Directory.GetFiles(outputDir, "*.wav", SearchOption.TopDirectoryOnly);
            if (wavFiles.Length == 0)
            {
                _debugLogger?.LogStep("AUDIO", "No WAV files found for MP3 generation");
                return;
            }

            _debugLogger?.LogStep("AUDIO", $"Generating MP3s for {wavFiles.Length} WAV file(s) at {_mp3Bitrate}kbps");

            try
            {
                Console.WriteLine($"[AudioExtractor] Converting {wavFiles.Length} WAV file(s) to MP3 sequentially...");
                foreach (var wavPath in wavFiles)
                {
                    var mp3Path = Path.ChangeExtension(wavPath, ".mp3");
                    var fileName = Path.GetFileName(wavPath);
                    Console.WriteLine($"[AudioExtractor] Converting {fileName} to MP3...");
                    await ConvertWavToMp3Async(wavPath, mp3Path);
                    Console.WriteLine($"[AudioExtractor] {fileName} → MP3 complete");
                }

                _debugLogger?.LogStep("AUDIO", "MP3 generation complete");
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("MP3 encoder not found"))
            {
                _debugLogger?.LogStep("AUDIO", "MP3 encoder not available - skipping MP3 generation", ex.Message);
                // No input path is known at this level, so an empty string is reported.
                _progressReporter?.ReportOperation("", "MP3 encoder not available - skipped", -1);
            }
        }

        private async Task ConvertWavToMp3Async(string wavPath, string mp3Path)
        {
            // Conversion takes the CodecContext lock, not the FormatContext lock used by the other
            // entry points.
            await FFmpegConcurrency.ExecuteWithLockAsync(FFmpegOperationType.CodecContext, async () =>
            {
                await ConvertWavToMp3AsyncUnsafe(wavPath, mp3Path);
                return 0;
            });
        }
    }
}
