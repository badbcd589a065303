/*
 * Both methods decide things about a video file through FFmpeg: HasVideoUnsafe opens and probes a
 * file only to look for a playable video stream, and GenerateProxyUnsafe re-encodes that stream
 * into a smaller H.264 MP4. The proxy path opens the input through FFmpegNative, builds a decoder,
 * a scaler and an encoder, then loops packet by packet through decode, scale and encode.
 * WriteVideoPackets hands each frame to the encoder. Check turns every negative FFmpeg result into
 * an exception carrying FFmpeg's error text. FindVideoStream is shared, so both methods agree on
 * which stream counts as video.
 */
using System;
using FFmpeg.AutoGen;
using MediaController.Processing.FFmpeg;

namespace MediaController.Processing.Video
{
    /// <summary>
    /// The native half of VideoProxyGenerator: the video stream check and the proxy encoder. Its
    /// methods run under the lock their caller takes.
    /// </summary>
    public partial class VideoProxyGenerator
    {
        /// <summary>
        /// True when the file has a video stream that is not just attached cover art. A file
        /// FFmpeg cannot open has none.
        /// </summary>
        private unsafe bool HasVideoUnsafe(string filePath)
        {
            // Starts null so the finally block only closes a context that was really opened; a
            // failed avformat_open_input frees its own context and leaves the pointer null.
            AVFormatContext* formatContext = null;
            try
            {
                if (ffmpeg.avformat_open_input(&formatContext, filePath, null, null) < 0)
                {
                    return false;
                }
                // Returning from inside try still runs the finally block, so the opened input is
                // closed on this path too.
                if (ffmpeg.avformat_find_stream_info(formatContext, null) < 0)
                {
                    return false;
                }
                return FindVideoStream(formatContext) >= 0;
            }
            finally
            {
                // avformat_close_input also sets the pointer back to null.
                if (formatContext != null) ffmpeg.avformat_close_input(&formatContext);
            }
        }

        /// <summary>
        /// Decodes the first video stream, scales it to targetHeight (aspect kept, even width),
        /// encodes it as H.264 (h264_videotoolbox when hwAccel names videotoolbox, else libx264
        /// with the CRF and preset given) and writes it to outputPath as MP4. Only the picture is
        /// written; frame timestamps keep the source's timing.
        /// </summary>
        private unsafe bool GenerateProxyUnsafe(string inputPath, string outputPath, int targetHeight, int crf, string preset, string hwAccel)
        {
            // Every native pointer starts null, so whichever step throws, the finally block frees
            // exactly what was allocated so far.
            AVFormatContext* inputContext = null;
            AVFormatContext* outputContext = null;
            AVCodecContext* decoderContext = null;
            AVCodecContext* encoderContext = null;
            SwsContext* scaler = null;
            AVPacket* packet = null;
            AVFrame* decoded = null;
            AVFrame* scaled = null;
            AVDictionary* encoderOptions = null;
            try
            {
                inputContext = FFmpegNative.OpenInput(inputPath);
                int streamIndex = FindVideoStream(inputContext);
                if (streamIndex < 0)
                {
                    // Here a missing stream is an error, whereas HasVideoUnsafe only answers
                    // false.
                    throw new InvalidOperationException($"No video stream in {inputPath}");
                }
                AVStream* inputStream = inputContext->streams[streamIndex];

                decoderContext = FFmpegNative.OpenDecoder(inputStream);

                // The match is exact and case-sensitive; any other value, including an empty
                // string, selects libx264.
                string encoderName = hwAccel == "videotoolbox" ? "h264_videotoolbox" : "libx264";
                AVCodec* encoder = ffmpeg.avcodec_find_encoder_by_name(encoderName);
                if (encoder == null)
                {
                    throw new InvalidOperationException($"H.264 encoder not found ({encoderName})");
                }

                // Width follows the height at the source's aspect, rounded to the even number
                // 4:2:0 needs: 1280x720 at 360 gives 640x360.
                int width = Math.Max(2, (int)Math.Round(decoderContext->width * (double)targetHeight / decoderContext->height / 2.0) * 2);
                // This rate is used for the encoder, the output stream's average rate and the
                // fallback timestamps further down.
                var frameRate = ffmpeg.av_guess_frame_rate(inputContext, inputStream, null);

                // With no format or format name given, FFmpeg picks the container from
                // outputPath's extension.
                Check(ffmpeg.avformat_alloc_output_context2(&outputContext, null, null, outputPath), "Cannot create MP4 output");
                encoderContext = ffmpeg.avcodec_alloc_context3(encoder);
                encoderContext->width = width;
                encoderContext->height = targetHeight;
                encoderContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                encoderContext->sample_aspect_ratio = decoderContext->sample_aspect_ratio;
                // The encoder shares the input stream's time base, so decoded timestamps can be
                // used as pts without rescaling.
                encoderContext->time_base = inputStream->time_base;
                encoderContext->framerate = frameRate;
                encoderContext->thread_count = 0;
                // This flag has to be set before avcodec_open2, so the encoder produces its
                // extradata for the container header instead of repeating it in the stream.
                if ((outputContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                {
                    encoderContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
                }
                // libx264 takes both; options an encoder does not know stay unused.
                ffmpeg.av_dict_set(&encoderOptions, "crf", crf.ToString(), 0);
                ffmpeg.av_dict_set(&encoderOptions, "preset", preset, 0);
                // avcodec_open2 removes the options it consumed and leaves unknown ones in the
                // dictionary, which the finally block frees.
                Check(ffmpeg.avcodec_open2(encoderContext, encoder, &encoderOptions), $"Cannot open {encoderName}");

                AVStream* outputStream = ffmpeg.avformat_new_stream(outputContext, null);
                // Parameters are copied after the encoder is open, so they include the extradata
                // it produced.
                ffmpeg.avcodec_parameters_from_context(outputStream->codecpar, encoderContext);
                outputStream->time_base = encoderContext->time_base;
                outputStream->avg_frame_rate = frameRate;
                Check(ffmpeg.avio_open(&outputContext->pb, outputPath, ffmpeg.AVIO_FLAG_WRITE), $"Cannot write {outputPath}");
                // Writing the header may change outputStream->time_base; WriteVideoPackets
                // rescales every packet to the stream's final time base.
                Check(ffmpeg.avformat_write_header(outputContext, null), "Cannot write MP4 header");

                // One step converts both the size and the pixel format of the source into the
                // encoder's YUV420P.
                scaler = ffmpeg.sws_getContext(decoderContext->width, decoderContext->height, decoderContext->pix_fmt,
                    width, targetHeight, AVPixelFormat.AV_PIX_FMT_YUV420P, ffmpeg.SWS_BICUBIC, null, null, null);
                if (scaler == null)
                {
                    throw new InvalidOperationException("Cannot set up scaling");
                }

                // A single scaled frame is reused for every output picture.
                scaled = ffmpeg.av_frame_alloc();
                scaled->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
                scaled->width = width;
                scaled->height = targetHeight;
                Check(ffmpeg.av_frame_get_buffer(scaled, 0), "Cannot allocate video frame");

                packet = ffmpeg.av_packet_alloc();
                decoded = ffmpeg.av_frame_alloc();
                // Counts decoded frames for the fallback pts and the final log line.
                long frames = 0;
                bool draining = false;
                while (!draining)
                {
                    // A read error and the end of the file both end up here, and both lead into
                    // draining.
                    if (ffmpeg.av_read_frame(inputContext, packet) < 0)
                    {
                        // End of input: an empty packet drains the decoder.
                        draining = true;
                        ffmpeg.avcodec_send_packet(decoderContext, null);
                    }
                    else if (packet->stream_index != streamIndex || ffmpeg.avcodec_send_packet(decoderContext, packet) < 0)
                    {
                        ffmpeg.av_packet_unref(packet);
                        continue;
                    }
                    ffmpeg.av_packet_unref(packet);

                    // The loop stops when the decoder needs more input; once it is drained it
                    // returns end-of-file, and the outer loop ends as well.
                    while (ffmpeg.avcodec_receive_frame(decoderContext, decoded) >= 0)
                    {
                        // If the encoder still references the previous picture's buffer, this
                        // gives scaled a fresh buffer so that picture is not overwritten.
                        Check(ffmpeg.av_frame_make_writable(scaled), "Video frame not writable");
                        Check(ffmpeg.sws_scale_frame(scaler, scaled, decoded), "Scaling failed");
                        // Without a source timestamp, the frame count is converted into the time
                        // base: at 25 fps and a time base of 1/12800, frame 3 gets 3 × 12800 / 25
                        // = 1536.
                        scaled->pts = decoded->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE
                            ? decoded->best_effort_timestamp
                            : ffmpeg.av_rescale_q(frames, ffmpeg.av_inv_q(frameRate), encoderContext->time_base);
                        frames++;
                        ffmpeg.av_frame_unref(decoded);
                        WriteVideoPackets(encoderContext, outputContext, outputStream, scaled);
                    }
                }

                // A null frame drains the encoder.
                WriteVideoPackets(encoderContext, outputContext, outputStream, null);
                // The trailer completes the MP4 index; the file is not finished until it is
                // written.
                Check(ffmpeg.av_write_trailer(outputContext), "Cannot finish MP4");
                _debugLogger?.LogStep("VIDEO", $"Encoded {frames} frame(s) at {width}x{targetHeight} with {encoderName}", outputPath);
                // Every failure throws, so this method only ever returns true.
                return true;
            }
            finally
            {
                // The output context is freed with avformat_free_context because it was never
                // opened as an input; its avio handle is closed first.
                if (encoderOptions != null) ffmpeg.av_dict_free(&encoderOptions);
                if (scaled != null) ffmpeg.av_frame_free(&scaled);
                if (decoded != null) ffmpeg.av_frame_free(&decoded);
                if (packet != null) ffmpeg.av_packet_free(&packet);
                if (scaler != null) ffmpeg.sws_freeContext(scaler);
                if (encoderContext != null) ffmpeg.avcodec_free_context(&encoderContext);
                if (decoderContext != null) ffmpeg.avcodec_free_context(&decoderContext);
                if (outputContext != null)
                {
                    if (outputContext->pb != null) ffmpeg.avio_closep(&outputContext->pb);
                    ffmpeg.avformat_free_context(outputContext);
                }
                if (inputContext != null) ffmpeg.avformat_close_input(&inputContext);
            }
        }

        /// <summary>
        /// Sends frame (null to drain) to the encoder and writes every packet it has ready.
        /// </summary>
        private static unsafe void WriteVideoPackets(AVCodecContext* encoderContext, AVFormatContext* outputContext, AVStream* outputStream, AVFrame* frame)
        {
            // A null frame puts the encoder into draining mode, after which it gives out all of
            // its remaining packets.
            Check(ffmpeg.avcodec_send_frame(encoderContext, frame), "Video encode error");
            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                // The loop stops on "needs more input" or on end-of-file.
                while (ffmpeg.avcodec_receive_packet(encoderContext, packet) >= 0)
                {
                    packet->stream_index = outputStream->index;
                    ffmpeg.av_packet_rescale_ts(packet, encoderContext->time_base, outputStream->time_base);
                    // The write takes over the packet's data and leaves the packet blank, so the
                    // same packet can be reused on the next pass.
                    Check(ffmpeg.av_interleaved_write_frame(outputContext, packet), "Video write error");
                }
            }
            finally
            {
                ffmpeg.av_packet_free(&packet);
            }
        }

        /// <summary>
        /// Every call site relies on FFmpeg's rule that a negative return means failure.
        /// </summary>
        private static void Check(int result, string message)
        {
            if (result < 0)
            {
                throw new InvalidOperationException($"{message}: {FFmpegNative.GetErrorMessage(result)}");
            }
        }

        /// <summary>
        /// Skipping attached pictures keeps cover art, such as an image inside an audio file, from
        /// counting as video; the result is the index of the first real video stream, or -1 if
        /// there is none.
        /// </summary>
        private static unsafe int FindVideoStream(AVFormatContext* formatContext)
        {
            for (int i = 0; i < formatContext->nb_streams; i++)
            {
                var stream = formatContext->streams[i];
                if (stream->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO &&
                    (stream->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
