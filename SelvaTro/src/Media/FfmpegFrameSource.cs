using System;
using System.Collections.Generic;
using SelvaTro.Algorithm;
using FFmpeg.AutoGen;

namespace SelvaTro.Media;

/// <summary>
/// libavformat + libavcodec + libswscale implementation of <see cref="IFrameSource"/>. The AVFrame and
/// wrapper instances are allocated per decode/conversion and returned as a managed copy, so nothing
/// retains native references across iterations.
/// </summary>
public sealed unsafe class FfmpegFrameSource : IFrameSource
{
    /// <summary>
    /// Relaxed fetches seek to this many seconds before the target and return the first frame at or
    /// after that point.
    /// </summary>
    const double RelaxedToleranceSeconds = 0.5;
    /// <summary>
    /// Beyond this distance ahead of the current frame, a strict fetch seeks again instead of
    /// decoding forward.
    /// </summary>
    const double ForwardSeekThresholdSeconds = 3;

    /// <summary>
    /// Guards the one-time registration so concurrent callers never register twice.
    /// </summary>
    static readonly object StartLock = new();
    static bool _started;

    /// <summary>Registers FFmpeg; throws if the bundled libraries cannot be loaded.</summary>
    public static void Startup()
    {
        if (!TryStartup()) throw new FrameSourceException(FrameSourceErrorKind.DecoderUnavailable, "Error: the FFmpeg decoder libraries could not be loaded.");
    }

    public static string? StartupFailure { get; private set; }

    /// <summary>
    /// Registers FFmpeg without throwing. Returns false (idempotently) if the bundled libraries cannot be
    /// loaded; the reason is exposed via <see cref="StartupFailure"/>. Call this up front so the UI can
    /// show a clear message before any other work.
    /// </summary>
    public static bool TryStartup()
    {
        lock (StartLock)
        {
            // Only success is latched; after a failure every later call retries registration and
            // returns false again, because the loader registers only once.
            if (_started) return true;
            try
            {
                FfmpegLoader.Register();   // locate libs\ next to the exe (zip layout)
                if (FfmpegLoader.ResolvedDirectory is null)
                {
                    StartupFailure = "FFmpeg libraries not found in any of: " + string.Join("; ", FfmpegLoader.SearchedDirectories());
                    return false;
                }
                // Silences FFmpeg logging; set only once the library directory is known, since
                // this is the first call into the native libraries.
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);
                _started = true;
                return true;
            }
            catch (Exception ex) { StartupFailure = ex.GetType().Name + ": " + ex.Message; return false; }
        }
    }

    AVFormatContext* _fmt;
    AVCodecContext* _codec;
    AVFrame* _current;
    /// <summary>
    /// Holds the frame after _current so a strict fetch can see where the current frame ends before
    /// returning it.
    /// </summary>
    AVFrame* _pending;      // one-frame lookahead buffer for the strict contract
    AVFrame* _scratch;
    AVPacket* _packet;
    SwsContext* _sws;
    /// <summary>
    /// Parameters the cached scaler was built for; a change in any of them rebuilds the scaler.
    /// </summary>
    int _swsW, _swsH, _swsFormat, _swsColorspace, _swsRange;
    int _videoStream = -1;
    AVRational _timeBase;

    long _currentTs, _currentDur;   // in stream time_base units
    long _pendingTs, _pendingDur;
    long _frameDurTicks;            // per-frame duration in stream ticks (from fps), fallback for lost durations
    long _relaxedToleranceTicks;    // relaxed tolerance (0.5 s) expressed in stream ticks
    long _forwardSeekThresholdTicks;// re-seek instead of decoding forward once the target is this far ahead
    bool _eos, _draining, _positioned;
    /// <summary>
    /// Reset to long.MinValue on every seek; a missing timestamp right after a seek becomes 0.
    /// </summary>
    long _lastSeenTs;               // last decoded timestamp, to synthesize a monotonic one for lost values

    // Small cache of materialized frames keyed by exact (600-ticks) time. Scrubbing back or re-rendering
    // the same frame reuses the decoded frame instead of re-seeking to a keyframe. Size-bounded LRU.
    const int FrameCacheCapacity = 8;
    readonly Dictionary<long, FrameData> _frameCache = new();
    readonly LinkedList<long> _frameCacheOrder = new();

    public double NominalFrameRate { get; private set; }
    public double? DurationSeconds { get; private set; }

    public FfmpegFrameSource(string videoPath)
    {
        Startup();

        AVFormatContext* fmt = null;
        if (ffmpeg.avformat_open_input(&fmt, videoPath, null, null) < 0)
            throw new FrameSourceException(FrameSourceErrorKind.OpenFailed, "Error: could not open video file: " + videoPath);
        // Stored only after a successful open, so Dispose never closes a context that was not
        // opened.
        _fmt = fmt;
        if (ffmpeg.avformat_find_stream_info(_fmt, null) < 0)
            throw Fail(FrameSourceErrorKind.NoVideoTrack, "Error: no video tracks found in the file");

        AVCodec* codec = null;
        _videoStream = ffmpeg.av_find_best_stream(_fmt, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
        if (_videoStream < 0)
            throw Fail(FrameSourceErrorKind.NoVideoTrack, "Error: no video tracks found in the file");

        AVStream* stream = _fmt->streams[_videoStream];
        _timeBase = stream->time_base;

        if (codec == null)
            throw Fail(FrameSourceErrorKind.DecoderUnavailable, "Error: no video decoder is available for this file.");
        _codec = ffmpeg.avcodec_alloc_context3(codec);
        if (_codec == null || ffmpeg.avcodec_parameters_to_context(_codec, stream->codecpar) < 0)
            throw Fail(FrameSourceErrorKind.DecoderUnavailable, "Error: no video decoder is available for this file.");
        // Zero lets the decoder pick the thread count itself.
        _codec->thread_count = 0; // automatic
        if (ffmpeg.avcodec_open2(_codec, codec, null) < 0)
            throw Fail(FrameSourceErrorKind.DecoderUnavailable, "Error: no video decoder is available for this file.");

        // Prefers the average rate and falls back to the container's base rate; if neither is
        // positive, NominalFrameRate stays 0.
        AVRational fr = stream->avg_frame_rate.num > 0 && stream->avg_frame_rate.den > 0 ? stream->avg_frame_rate : stream->r_frame_rate;
        // Passed through float, so the rate keeps only single precision, e.g. 30000/1001 gives
        // about 29.97003.
        if (fr.num > 0 && fr.den > 0) NominalFrameRate = (float)((double)fr.num / fr.den);
        // The stream duration is in stream ticks; the container duration is in AV_TIME_BASE units.
        // When both are unknown, DurationSeconds stays null.
        if (stream->duration > 0) DurationSeconds = stream->duration * ffmpeg.av_q2d(_timeBase);
        else if (_fmt->duration > 0) DurationSeconds = _fmt->duration / (double)ffmpeg.AV_TIME_BASE;

        // Stream-tick equivalents of the decode tunables, computed once:
        //   per-frame duration (1/fps) — fallback when a frame carries no duration;
        //   0.5 s relaxed tolerance — how far before the target a relaxed fetch starts;
        //   3 s forward-seek threshold — beyond it a fresh seek to the keyframe pays for itself.
        double fps = NominalFrameRate > 0 ? NominalFrameRate : 30;
        _frameDurTicks = SecondsToTicks(1.0 / fps);
        _relaxedToleranceTicks = SecondsToTicks(RelaxedToleranceSeconds);
        _forwardSeekThresholdTicks = SecondsToTicks(ForwardSeekThresholdSeconds);

        _scratch = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
    }

    /// <summary>
    /// Frees what the constructor has opened so far, since a failed constructor leaves no instance
    /// to dispose, and gives the exception to throw.
    /// </summary>
    FrameSourceException Fail(FrameSourceErrorKind kind, string message)
    {
        Dispose();
        return new FrameSourceException(kind, message);
    }

    /// <summary>
    /// Example: with time_base 1/90000, 0.5 s becomes 45000 ticks and 1/30 s becomes 3000 ticks.
    /// </summary>
    long SecondsToTicks(double seconds) => (long)Math.Round(seconds * _timeBase.den / _timeBase.num);

    /// <summary>
    /// Time600 ticks are 1/600 s. With time_base 1/90000, 600 ticks (1 s) become 90000 stream
    /// ticks.
    /// </summary>
    long ToStreamTicks(Time600 t)
        => ffmpeg.av_rescale_q(t.Ticks, new AVRational { num = 1, den = 600 }, _timeBase);

    public FrameData? GetFrame(Time600 t, FetchMode mode)
    {
        long target = ToStreamTicks(t);
        switch (mode)
        {
            case FetchMode.Strict:
                // Exact-time cache hits return the materialized frame immediately; the queue
                // upstream rarely asks for the same tick twice in a row but rendering does.
                if (_frameCache.TryGetValue(t.Ticks, out var cached)) { TouchCache(t.Ticks); return cached; }
                // Only strict results are cached. Relaxed and keyframe results depend on where the
                // seek lands, not on the exact time.
                var strict = FetchStrict(target);
                if (strict is not null) InsertCache(t.Ticks, strict);
                return strict;
            case FetchMode.Relaxed: return FetchRelaxed(target);
            default: return FetchKeyframe(target);
        }
    }

    /// <summary>
    /// Returns the frame whose [ts, ts + duration) contains the target. A frame starting at most
    /// one frame after the target is also accepted.
    /// </summary>
    FrameData? FetchStrict(long target)
    {
        // Comparisons are lossless in stream ticks — converting timestamps to seconds and comparing
        // doubles loses the microsecond slack the engine depends on (and drifts across hours).
        if (!_positioned || _current == null || target < _currentTs || target > _currentTs + _forwardSeekThresholdTicks)
            if (!(_positioned && _current != null && target >= _currentTs && target < _currentTs + _currentDur))
            {
                Seek(target);
                if (!ReadIntoCurrent()) return null;
                // After a seek, a first frame that starts more than one frame past the target
                // means the target cannot be reached, e.g. it lies before the first frame.
                if (_currentTs > target && _currentTs - target > _frameDurTicks) return null;
            }

        while (true)
        {
            if (_currentTs <= target && target < _currentTs + _currentDur) return Materialize();
            if (_currentTs > target) return _currentTs - target <= _frameDurTicks ? Materialize() : null;

            // A failed read that is not end of stream is a decode error and gives null. End of
            // stream falls through to return the last frame.
            if (_pending == null && !_eos && !ReadIntoPending() && !_eos) return null;
            if (_eos && _pending == null) return Materialize();
            // The target falls in the gap before the next frame, so the current frame is the
            // closest one not after it.
            if (_pendingTs > target) return Materialize();
            AdvanceToPending();
        }
    }

    FrameData? FetchRelaxed(long target)
    {
        // Clamped at zero so targets near the start never seek to a negative time.
        long search = Math.Max(0, target - _relaxedToleranceTicks);
        Seek(search);
        // Bounded loop so a stream that never reaches the search time cannot spin forever.
        for (int i = 0; i < 4096; i++)
        {
            // At end of stream the last decoded frame is returned rather than nothing.
            if (!ReadIntoCurrent()) return _current != null ? Materialize() : null;
            if (_currentTs >= search) return Materialize();
        }
        return null;
    }

    FrameData? FetchKeyframe(long target)
    {
        Seek(target);
        return ReadIntoCurrent() ? Materialize() : null;
    }

    void Seek(long target)
    {
        // Buffered frames belong to the old position and must not survive a seek.
        FreeFrame(ref _current);
        FreeFrame(ref _pending);
        _eos = false;
        _draining = false;
        // Seeks backward to the keyframe at or before the target; the seek result is not checked.
        ffmpeg.av_seek_frame(_fmt, _videoStream, target, ffmpeg.AVSEEK_FLAG_BACKWARD);
        // Flushing drops frames decoded before the seek, so none of them leak into the new
        // position.
        ffmpeg.avcodec_flush_buffers(_codec);
        _positioned = true;
        _lastSeenTs = long.MinValue;
    }

    bool ReadIntoCurrent()
    {
        // A buffered lookahead frame is consumed before anything new is decoded, so no frame is
        // skipped.
        if (_pending != null) { AdvanceToPending(); return true; }
        if (!ReadFrame(out var f, out var ts, out var dur)) return false;
        FreeFrame(ref _current);
        _current = f; _currentTs = ts; _currentDur = dur;
        return true;
    }

    bool ReadIntoPending()
    {
        if (!ReadFrame(out var f, out var ts, out var dur)) return false;
        _pending = f; _pendingTs = ts; _pendingDur = dur;
        return true;
    }

    void AdvanceToPending()
    {
        FreeFrame(ref _current);
        _current = _pending; _currentTs = _pendingTs; _currentDur = _pendingDur; _pending = null;
    }

    bool ReadFrame(out AVFrame* frame, out long ts, out long dur)
    {
        frame = null; ts = 0; dur = 0;
        for (int attempts = 0; attempts < 100000; attempts++)
        {
            int ret = ffmpeg.avcodec_receive_frame(_codec, _scratch);
            if (ret == 0)
            {
                // Best-effort timestamp first, with pts as the fallback.
                long rawTs = _scratch->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? _scratch->best_effort_timestamp : _scratch->pts;
                // Lost timestamp: synthesize one frame after the last seen timestamp.
                long timestamp = rawTs != ffmpeg.AV_NOPTS_VALUE ? rawTs : (_lastSeenTs != long.MinValue ? _lastSeenTs + _frameDurTicks : 0);
                _lastSeenTs = timestamp;
                // Frames without a duration are given one nominal frame length, so [ts, ts + dur)
                // is never empty.
                long duration = _scratch->duration > 0 ? _scratch->duration : _frameDurTicks;
                // Moves the decoded data into a separate frame so _scratch can take the next
                // decode.
                var owned = ffmpeg.av_frame_alloc();
                ffmpeg.av_frame_ref(owned, _scratch);
                ffmpeg.av_frame_unref(_scratch);
                frame = owned; ts = timestamp; dur = duration;
                return true;
            }
            // Sets _eos only on the decoder's own end of stream, after draining.
            if (ret == ffmpeg.AVERROR_EOF) { _eos = true; return false; }
            if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN)) return false;

            if (!_draining)
            {
                // At the end of input, a null packet switches the decoder into drain mode, which
                // releases the frames it still holds.
                if (ffmpeg.av_read_frame(_fmt, _packet) < 0) { ffmpeg.avcodec_send_packet(_codec, null); _draining = true; continue; }
                // Packets from other streams are dropped.
                if (_packet->stream_index != _videoStream) { ffmpeg.av_packet_unref(_packet); continue; }
                int send = ffmpeg.avcodec_send_packet(_codec, _packet);
                ffmpeg.av_packet_unref(_packet);
                // EAGAIN here is not an error; the loop receives frames first, then reads on.
                if (send < 0 && send != ffmpeg.AVERROR(ffmpeg.EAGAIN)) return false;
            }
        }
        return false;
    }

    FrameData? Materialize()
    {
        if (_current == null) return null;
        int w = _current->width, h = _current->height;
        if (w <= 0 || h <= 0) return null;
        EnsureSwsContext(_current, w, h);
        if (_sws == null) return null;

        // Tightly packed BGRA with stride w*4, e.g. 1920x1080 gives 8294400 bytes.
        var frame = new FrameData { Width = w, Height = h, Bgra = new byte[w * h * 4] };
        fixed (byte* dst = frame.Bgra)
        {
            byte_ptrArray4 dstData = default;
            int_array4 dstStride = default;
            dstData[0] = dst;
            dstStride[0] = w * 4;
            ffmpeg.sws_scale(_sws, _current->data, _current->linesize, 0, h, dstData, dstStride);
        }
        return frame;
    }

    void EnsureSwsContext(AVFrame* src, int w, int h)
    {
        int format = src->format;
        int colorspace = (int)src->colorspace;
        int range = (int)src->color_range;
        if (_sws != null && _swsW == w && _swsH == h && _swsFormat == format && _swsColorspace == colorspace && _swsRange == range) return;
        if (_sws != null) { ffmpeg.sws_freeContext(_sws); _sws = null; }

        _sws = ffmpeg.sws_getContext(w, h, (AVPixelFormat)format, w, h, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
        if (_sws == null) return;

        // The source colour matrix comes from the frame tags. Untagged frames 720 pixels high or
        // more use BT.709, smaller ones SMPTE 170M.
        int coefficients = colorspace == (int)AVColorSpace.AVCOL_SPC_BT709 ? ffmpeg.SWS_CS_ITU709
            : (colorspace == (int)AVColorSpace.AVCOL_SPC_BT470BG || colorspace == (int)AVColorSpace.AVCOL_SPC_SMPTE170M)
                ? ffmpeg.SWS_CS_ITU601
                : (h >= 720 ? ffmpeg.SWS_CS_ITU709 : ffmpeg.SWS_CS_SMPTE170M); // unset: guess from the frame height

        int* table = ffmpeg.sws_getCoefficients(coefficients);
        int_array4 srcTable = default, dstTable = default;
        for (uint i = 0; i < 4; i++) { srcTable[i] = table[i]; dstTable[i] = table[i]; }
        int srcRange = range == (int)AVColorRange.AVCOL_RANGE_JPEG ? 1 : 0;
        // Output is full range. The brightness and contrast arguments are 0 and 1<<16, and the
        // saturation argument is 1<<16, which is neutral in 16.16 fixed point.
        ffmpeg.sws_setColorspaceDetails(_sws, srcTable, srcRange, dstTable, 1, 0, 1 << 16, 1 << 16);

        _swsW = w; _swsH = h; _swsFormat = format; _swsColorspace = colorspace; _swsRange = range;
    }

    void InsertCache(long tick, FrameData frame)
    {
        // A tick already cached keeps its existing entry and its place in the order.
        if (_frameCache.ContainsKey(tick)) return;
        _frameCache[tick] = frame;
        _frameCacheOrder.AddLast(tick);
        // Evicts the least recently used tick, kept at the head of the list.
        if (_frameCacheOrder.Count > FrameCacheCapacity)
        {
            long evict = _frameCacheOrder.First!.Value;
            _frameCacheOrder.RemoveFirst();
            _frameCache.Remove(evict);
        }
    }

    void TouchCache(long tick)
    {
        // Linear scan is fine: the list is bounded by FrameCacheCapacity.
        _frameCacheOrder.Remove(tick);
        _frameCacheOrder.AddLast(tick);
    }

    static void FreeFrame(ref AVFrame* frame)
    {
        // A local copy is passed because av_frame_free takes the address of a pointer; the field
        // is then set to null.
        if (frame != null) { AVFrame* f = frame; ffmpeg.av_frame_free(&f); frame = null; }
    }

    public void Dispose()
    {
        FreeFrame(ref _current);
        FreeFrame(ref _pending);
        FreeFrame(ref _scratch);
        if (_packet != null) { AVPacket* p = _packet; ffmpeg.av_packet_free(&p); _packet = null; }
        if (_sws != null) { ffmpeg.sws_freeContext(_sws); _sws = null; }
        if (_codec != null) { AVCodecContext* c = _codec; ffmpeg.avcodec_free_context(&c); _codec = null; }
        if (_fmt != null) { AVFormatContext* f = _fmt; ffmpeg.avformat_close_input(&f); _fmt = null; }
    }
}
