/*
 * Decodes the first audio stream of a media file into 16-bit per-channel samples and sends them to
 * WAV writers, a stream processor or a mix writer, and separately re-encodes a 16-bit WAV to MP3.
 * DecodeAudio does the shared work: it opens the file and decoder, sets up a sample-format
 * converter, reports the format through onStart, then passes each converted chunk to onChunk by
 * way of ReceiveFrames and ConvertSamples, draining decoder and converter at the end. The
 * extraction methods differ only in the callbacks they pass: onStart creates writers for the real
 * sample rate and channel count, onChunk writes or forwards the reused sample arrays.
 * ConvertWavToMp3AsyncUnsafe reads a WAV and drives the libmp3lame encoder one frame at a time.
 * Native objects are freed in finally blocks, so a throw partway releases what was allocated.
 */
using FFmpeg.AutoGen;
using MediaController.Processing.FFmpeg;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MediaController.Processing.Audio
{
    /// <summary>
    /// The native halves of AudioExtractor. Every method here runs under the lock its caller in
    /// the other half takes, and decodes the first audio stream, the one GetChannelCountAsyncUnsafe
    /// reports.
    /// </summary>
    public partial class AudioExtractor
    {
        /// <summary>
        /// Decodes the audio once: every channel goes to ch&lt;N&gt;.wav (16-bit mono, the source's
        /// sample rate) when writeWavFiles is set, and to streamProcessor when one is given. With
        /// WAV files, stereo.wav and combinedmono.wav are made afterwards.
        /// </summary>
        private async Task ExtractAllInSinglePassAsyncUnsafe(string inputPath, string outputDir, int channelCount, AudioStreamProcessor streamProcessor, bool writeWavFiles)
        {
            // Filled in onStart in channel order, so writers[ch] lines up with planes[ch]; it
            // stays empty when WAVs are not written.
            var writers = new List<WaveFileWriter>();
            // Position of the current chunk in samples per channel, handed to the stream
            // processor; once decoding ends it holds the total per channel.
            long sampleOffset = 0;
            try
            {
                DecodeAudio(inputPath,
                    (sampleRate, channels, estimatedSamples) =>
                    {
                        _debugLogger?.LogStep("AUDIO", $"Decoding {channels} channel(s) at {sampleRate}Hz", $"Estimated samples per channel: {estimatedSamples:N0}");
                        for (int ch = 0; ch < channels; ch++)
                        {
                            if (writeWavFiles)
                            {
                                writers.Add(new WaveFileWriter(Path.Combine(outputDir, $"ch{ch}.wav"), new WaveFormat(sampleRate, 16, 1)));
                            }
                            // Called for every channel whether or not WAVs are written, with names
                            // that match the ch<N>.wav files.
                            streamProcessor?.OnChannelStart(ch, $"ch{ch}", sampleRate, estimatedSamples);
                        }
                    },
                    (planes, count) =>
                    {
                        for (int ch = 0; ch < planes.Length; ch++)
                        {
                            if (writeWavFiles)
                            {
                                writers[ch].WriteSamples(planes[ch], 0, count);
                            }
                            // planes[ch] is overwritten by the next chunk, so the processor has to
                            // copy whatever it keeps; only the first count values are valid.
                            streamProcessor?.OnAudioChunk(ch, planes[ch], count, sampleOffset);
                        }
                        // Advanced once per chunk, after all channels, since every plane carries
                        // the same count; chunks of 1024 and then 512 samples get offsets 0 and
                        // 1024 and leave 1536.
                        sampleOffset += count;
                    });
            }
            finally
            {
                // Disposing the writers fills in the WAV headers' sizes.
                foreach (var writer in writers)
                {
                    writer.Dispose();
                }
            }

            _debugLogger?.LogStep("AUDIO", $"Decoded {sampleOffset:N0} samples per channel");

            if (writeWavFiles)
            {
                // These take the FormatContext lock this pass already holds; FFmpegConcurrency
                // lets the holder through.
                await CreateStereoMixAsync(inputPath, outputDir, channelCount);
                await CreateMonoMixAsync(inputPath, outputDir);
            }
        }

        /// <summary>
        /// Writes one channel to ch&lt;channelIndex&gt;.wav (16-bit mono).
        /// </summary>
        private Task ExtractChannelAsyncUnsafe(string inputPath, string outputDir, int channelIndex)
        {
            // Created in onStart, so it stays null when opening fails or the channel check throws,
            // and finally then has nothing to dispose.
            WaveFileWriter? writer = null;
            try
            {
                DecodeAudio(inputPath,
                    (sampleRate, channels, _) =>
                    {
                        // Checked once the real channel count is known; the throw ends
                        // DecodeAudio, whose finally frees the native state. A stereo source has
                        // channels 0 and 1, so channelIndex 2 throws.
                        if (channelIndex >= channels)
                        {
                            throw new ArgumentOutOfRangeException(nameof(channelIndex), $"Channel {channelIndex} not found ({channels} channel(s))");
                        }
                        writer = new WaveFileWriter(Path.Combine(outputDir, $"ch{channelIndex}.wav"), new WaveFormat(sampleRate, 16, 1));
                    },
                    (planes, count) => writer!.WriteSamples(planes[channelIndex], 0, count));
            }
            finally
            {
                writer?.Dispose();
            }
            // All work above runs synchronously; the Task only fits the asynchronous shape callers
            // expect.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes a 16-bit mix with outputChannels channels. Output channel c takes source channel
        /// c modulo inputChannelsToUse (so a mono source feeds both sides of a stereo mix); an
        /// inputChannelsToUse of -1 averages every source channel into each output channel.
        /// </summary>
        private Task CreateMixAsyncUnsafe(string inputPath, string outputPath, int outputChannels, int inputChannelsToUse)
        {
            WaveFileWriter? writer = null;
            // Grown only when a chunk needs more room and reused after that; each chunk fills its
            // first count * outputChannels values.
            short[] interleaved = Array.Empty<short>();
            try
            {
                DecodeAudio(inputPath,
                    (sampleRate, channels, _) =>
                    {
                        // Clamps the request to the real channel count, while -1 stays -1 because
                        // it is the smaller value; asking for 2 channels of a mono source gives 1,
                        // so every output channel reads planes[0].
                        inputChannelsToUse = Math.Min(inputChannelsToUse, channels);
                        writer = new WaveFileWriter(outputPath, new WaveFormat(sampleRate, 16, outputChannels));
                    },
                    (planes, count) =>
                    {
                        if (interleaved.Length < count * outputChannels)
                        {
                            interleaved = new short[count * outputChannels];
                        }
                        for (int i = 0; i < count; i++)
                        {
                            short mixed = 0;
                            if (inputChannelsToUse < 0)
                            {
                                int sum = 0;
                                for (int ch = 0; ch < planes.Length; ch++)
                                {
                                    sum += planes[ch][i];
                                }
                                // Summed in int so adding many shorts does not wrap; division
                                // truncates toward zero, so samples 1000 and -3001 mix to -1000.
                                mixed = (short)(sum / planes.Length);
                            }
                            for (int c = 0; c < outputChannels; c++)
                            {
                                // Sample i of output channel c goes to i * outputChannels + c; a
                                // stereo mix with inputChannelsToUse 2 takes left from channel 0
                                // and right from channel 1.
                                interleaved[i * outputChannels + c] = inputChannelsToUse < 0
                                    ? mixed
                                    : planes[c % inputChannelsToUse][i];
                            }
                        }
                        writer!.WriteSamples(interleaved, 0, count * outputChannels);
                    });
            }
            finally
            {
                writer?.Dispose();
            }
            _debugLogger?.LogStep("AUDIO", $"Mix written: {Path.GetFileName(outputPath)}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Encodes a 16-bit PCM WAV to MP3 with libmp3lame at the configured bitrate.
        /// </summary>
        private unsafe Task ConvertWavToMp3AsyncUnsafe(string wavPath, string mp3Path)
        {
            // Looked up by name, so an FFmpeg build without libmp3lame throws here, before any
            // output file is created.
            AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name("libmp3lame");
            if (codec == null)
            {
                throw new InvalidOperationException("MP3 encoder not found (libmp3lame)");
            }

            using var reader = new WaveFileReader(wavPath);
            var format = reader.WaveFormat;
            // The sample split below reads 2-byte values, so anything but 16-bit PCM is refused up
            // front.
            if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
            {
                throw new InvalidOperationException($"Unsupported WAV format for MP3: {format}");
            }
            int channels = format.Channels;

            AVFormatContext* outputContext = null;
            AVCodecContext* encoderContext = null;
            AVFrame* frame = null;
            try
            {
                // Naming "mp3" picks the muxer directly instead of guessing it from the file name.
                int result = ffmpeg.avformat_alloc_output_context2(&outputContext, null, "mp3", mp3Path);
                if (result < 0)
                {
                    throw new InvalidOperationException("Cannot create MP3 output: " + FFmpegNative.GetErrorMessage(result));
                }

                encoderContext = ffmpeg.avcodec_alloc_context3(codec);
                // Planar 16-bit, so each channel has its own buffer, filled separately below.
                encoderContext->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_S16P;
                encoderContext->sample_rate = format.SampleRate;
                ffmpeg.av_channel_layout_default(&encoderContext->ch_layout, channels);
                // The setting is in kbps and FFmpeg expects bits per second: 320 becomes 320,000.
                encoderContext->bit_rate = _mp3Bitrate * 1000L;
                // One tick per sample, so pts can simply count samples.
                encoderContext->time_base = new AVRational { num = 1, den = format.SampleRate };

                result = ffmpeg.avcodec_open2(encoderContext, codec, null);
                if (result < 0)
                {
                    throw new InvalidOperationException("Cannot open MP3 encoder: " + FFmpegNative.GetErrorMessage(result));
                }

                AVStream* stream = ffmpeg.avformat_new_stream(outputContext, null);
                // Copies the opened encoder's settings into the stream so the header written below
                // describes them; it has to come after avcodec_open2.
                ffmpeg.avcodec_parameters_from_context(stream->codecpar, encoderContext);
                stream->time_base = encoderContext->time_base;

                result = ffmpeg.avio_open(&outputContext->pb, mp3Path, ffmpeg.AVIO_FLAG_WRITE);
                if (result < 0)
                {
                    throw new InvalidOperationException($"Cannot write {mp3Path}: " + FFmpegNative.GetErrorMessage(result));
                }
                result = ffmpeg.avformat_write_header(outputContext, null);
                if (result < 0)
                {
                    throw new InvalidOperationException("Cannot write MP3 header: " + FFmpegNative.GetErrorMessage(result));
                }

                // Each full frame carries exactly frame_size samples per channel; the read buffer
                // below is sized to that many WAV sample frames.
                int frameSize = encoderContext->frame_size;
                frame = ffmpeg.av_frame_alloc();
                frame->format = (int)encoderContext->sample_fmt;
                frame->sample_rate = encoderContext->sample_rate;
                frame->nb_samples = frameSize;
                ffmpeg.av_channel_layout_copy(&frame->ch_layout, &encoderContext->ch_layout);
                result = ffmpeg.av_frame_get_buffer(frame, 0);
                if (result < 0)
                {
                    throw new InvalidOperationException("Cannot allocate audio frame: " + FFmpegNative.GetErrorMessage(result));
                }

                // Interleaved WAV samples are split into the encoder's planes one frame at a time;
                // the last frame may be shorter.
                var buffer = new byte[frameSize * format.BlockAlign];
                // Counts samples; frames of 1152 samples get pts 0, 1152, 2304 and so on.
                long pts = 0;
                while (true)
                {
                    int bytesRead = reader.Read(buffer, 0, buffer.Length);
                    // BlockAlign is the byte size of one sample across all channels (4 for 16-bit
                    // stereo), so 4608 bytes give 1152 samples; a trailing partial block is
                    // dropped by the division.
                    int samples = bytesRead / format.BlockAlign;
                    if (samples == 0) break;

                    // The encoder may still hold a reference to the frame's buffers; this gives
                    // the frame its own buffers before they are overwritten.
                    ffmpeg.av_frame_make_writable(frame);
                    for (int ch = 0; ch < channels; ch++)
                    {
                        short* plane = (short*)frame->extended_data[ch];
                        for (int i = 0; i < samples; i++)
                        {
                            // Channel ch of sample i starts at byte (i * channels + ch) * 2; for
                            // stereo, i = 3 and ch = 1 read bytes 14 and 15.
                            plane[i] = BitConverter.ToInt16(buffer, (i * channels + ch) * 2);
                        }
                    }
                    // Set on every pass, so a short read tells the encoder how many samples of the
                    // frame are real.
                    frame->nb_samples = samples;
                    frame->pts = pts;
                    pts += samples;

                    EncodeAndWriteFrame(encoderContext, outputContext, frame);
                }

                // Flushing first writes the frames the encoder still buffers; the trailer must
                // come after them.
                FlushEncoder(encoderContext, outputContext);
                ffmpeg.av_write_trailer(outputContext);
            }
            finally
            {
                if (frame != null) ffmpeg.av_frame_free(&frame);
                if (encoderContext != null) ffmpeg.avcodec_free_context(&encoderContext);
                if (outputContext != null)
                {
                    // Freeing the format context does not close an opened output, so pb is closed
                    // and cleared on its own first.
                    if (outputContext->pb != null) ffmpeg.avio_closep(&outputContext->pb);
                    ffmpeg.avformat_free_context(outputContext);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Decodes the first audio stream of inputPath to 16-bit samples, one array per channel, at
        /// the stream's own sample rate. onStart gets the sample rate, the channel count and the
        /// expected samples per channel (0 if the duration is unknown) before any audio; onChunk
        /// gets the planes and the number of valid samples in each. The planes are reused for the
        /// next chunk.
        /// </summary>
        private unsafe void DecodeAudio(string inputPath, Action<int, int, long> onStart, Action<short[][], int> onChunk)
        {
            AVFormatContext* formatContext = null;
            AVCodecContext* decoderContext = null;
            SwrContext* resampler = null;
            AVPacket* packet = null;
            AVFrame* frame = null;
            try
            {
                formatContext = FFmpegNative.OpenInput(inputPath);

                // Stays -1 when no stream is audio; the first audio stream found is used.
                int streamIndex = -1;
                for (int i = 0; i < formatContext->nb_streams; i++)
                {
                    if (formatContext->streams[i]->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                    {
                        streamIndex = i;
                        break;
                    }
                }
                if (streamIndex < 0)
                {
                    throw new InvalidOperationException($"No audio stream in {inputPath}");
                }

                AVStream* stream = formatContext->streams[streamIndex];
                decoderContext = FFmpegNative.OpenDecoder(stream);

                int channels = decoderContext->ch_layout.nb_channels;
                int sampleRate = decoderContext->sample_rate;

                // The same layout on both sides keeps every channel as it is; only the sample
                // format changes, to planar 16-bit.
                AVChannelLayout layout;
                ffmpeg.av_channel_layout_default(&layout, channels);
                int result = ffmpeg.swr_alloc_set_opts2(&resampler,
                    &layout, AVSampleFormat.AV_SAMPLE_FMT_S16P, sampleRate,
                    &layout, decoderContext->sample_fmt, sampleRate, 0, null);
                // If allocation fails, swr_init is not called and result keeps the allocation
                // error; otherwise result takes the init code, so the message reports whichever
                // step failed.
                if (result < 0 || (result = ffmpeg.swr_init(resampler)) < 0)
                {
                    throw new InvalidOperationException("Cannot set up sample conversion: " + FFmpegNative.GetErrorMessage(result));
                }

                long estimatedSamples = 0;
                if (stream->duration != ffmpeg.AV_NOPTS_VALUE)
                {
                    // Stream duration turned into samples: 900,000 ticks at 1/90000 is 10 s, which
                    // at 48,000 Hz is 480,000 samples.
                    estimatedSamples = ffmpeg.av_rescale_q(stream->duration, stream->time_base, new AVRational { num = 1, den = sampleRate });
                }
                else if (formatContext->duration != ffmpeg.AV_NOPTS_VALUE)
                {
                    // Container duration is in microseconds: 10,000,000 × 48,000 / 1,000,000 gives
                    // 480,000 samples.
                    estimatedSamples = formatContext->duration * sampleRate / ffmpeg.AV_TIME_BASE;
                }
                // Runs before any chunk so callbacks can build writers for the real format; a
                // throw here ends decoding and runs the cleanup below.
                onStart(sampleRate, channels, estimatedSamples);

                var planes = new short[channels][];
                for (int ch = 0; ch < channels; ch++)
                {
                    // A starting size only; ConvertSamples swaps in larger arrays when a frame
                    // needs them, which is why planes travels by ref.
                    planes[ch] = new short[4096];
                }

                packet = ffmpeg.av_packet_alloc();
                frame = ffmpeg.av_frame_alloc();
                // A negative result means end of file or a read error, and either one ends the
                // loop.
                while (ffmpeg.av_read_frame(formatContext, packet) >= 0)
                {
                    if (packet->stream_index == streamIndex)
                    {
                        // A damaged packet is skipped, as the ffmpeg tool does.
                        if (ffmpeg.avcodec_send_packet(decoderContext, packet) >= 0)
                        {
                            ReceiveFrames(decoderContext, frame, resampler, ref planes, onChunk);
                        }
                    }
                    // Every packet is released, including other streams', so the same packet can
                    // take the next read.
                    ffmpeg.av_packet_unref(packet);
                }

                // Drain the decoder, then whatever the converter still holds.
                ffmpeg.avcodec_send_packet(decoderContext, null);
                // A null packet put the decoder in draining mode, so this collects the frames it
                // still holds.
                ReceiveFrames(decoderContext, frame, resampler, ref planes, onChunk);
                // Null input asks the converter for the samples it has buffered but not yet
                // output.
                ConvertSamples(resampler, null, 0, ref planes, onChunk);
            }
            finally
            {
                if (frame != null) ffmpeg.av_frame_free(&frame);
                if (packet != null) ffmpeg.av_packet_free(&packet);
                if (resampler != null) ffmpeg.swr_free(&resampler);
                if (decoderContext != null) ffmpeg.avcodec_free_context(&decoderContext);
                if (formatContext != null) ffmpeg.avformat_close_input(&formatContext);
            }
        }

        /// <summary>
        /// Takes every frame the last packet produced; the loop stops when the decoder needs more
        /// input or, after draining, has nothing left.
        /// </summary>
        private unsafe void ReceiveFrames(AVCodecContext* decoderContext, AVFrame* frame, SwrContext* resampler, ref short[][] planes, Action<short[][], int> onChunk)
        {
            while (ffmpeg.avcodec_receive_frame(decoderContext, frame) >= 0)
            {
                ConvertSamples(resampler, frame->extended_data, frame->nb_samples, ref planes, onChunk);
                // Releases the frame's data so the same frame can receive the next decoded one.
                ffmpeg.av_frame_unref(frame);
            }
        }

        /// <summary>
        /// Converts inputSamples samples (or, with null input, what the converter still holds)
        /// into the planes, growing them when needed, and hands them to onChunk.
        /// </summary>
        private unsafe void ConvertSamples(SwrContext* resampler, byte** input, int inputSamples, ref short[][] planes, Action<short[][], int> onChunk)
        {
            // Upper bound on output samples for this input plus what the converter buffers; with
            // nothing to produce the chunk is skipped and onChunk is not called.
            int capacity = ffmpeg.swr_get_out_samples(resampler, inputSamples);
            if (capacity <= 0) return;
            // All planes share one length, so checking planes[0] covers every channel; the new
            // arrays reach the caller through ref.
            if (planes[0].Length < capacity)
            {
                for (int ch = 0; ch < planes.Length; ch++)
                {
                    planes[ch] = new short[capacity];
                }
            }

            // Pinned so the garbage collector cannot move the arrays while native code writes into
            // them.
            var handles = new GCHandle[planes.Length];
            var output = stackalloc byte*[planes.Length];
            try
            {
                for (int ch = 0; ch < planes.Length; ch++)
                {
                    handles[ch] = GCHandle.Alloc(planes[ch], GCHandleType.Pinned);
                    output[ch] = (byte*)handles[ch].AddrOfPinnedObject();
                }
                // Returns the samples written per channel, at most capacity, or a negative error
                // code.
                int converted = ffmpeg.swr_convert(resampler, output, capacity, input, inputSamples);
                if (converted < 0)
                {
                    throw new InvalidOperationException("Sample conversion failed: " + FFmpegNative.GetErrorMessage(converted));
                }
                if (converted > 0)
                {
                    onChunk(planes, converted);
                }
            }
            finally
            {
                // Frees only handles that were allocated, so a throw partway through pinning still
                // releases those already pinned.
                foreach (var handle in handles)
                {
                    if (handle.IsAllocated) handle.Free();
                }
            }
        }
    }
}
