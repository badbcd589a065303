/*
 * Decodes frames from a video file through a Media Foundation source reader and hands them out, by
 * time, as tightly packed BGRA byte arrays. The constructor starts Media Foundation, tries to
 * attach a hardware D3D11 device, selects the first video stream, requests RGB32 output and
 * records frame rate, size, stride and duration. A missing video track or unusable decoder
 * releases what was opened and throws FrameSourceException. GetFrame dispatches to three fetch
 * strategies that share one reader position, a current sample and a look-ahead sample, so every
 * fetch may move the reader. Strict results also pass through a small least-recently-used cache.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SelvaTro.Algorithm;
using static SelvaTro.Media.MF;

namespace SelvaTro.Media;

/// <summary>
/// Windows Media Foundation <see cref="IFrameSource"/>: an <c>IMFSourceReader</c> over the video file,
/// opened DXVA-enabled when a D3D11 device can be created, reading into 32-bit BGRA
/// (<c>MFVideoFormat_RGB32</c>).
/// </summary>
public sealed class FrameSource : IFrameSource, IDisposable
{
    /// <summary>
    /// Guards _started so that concurrent first calls run MFStartup only once per process.
    /// </summary>
    private static readonly object StartLock = new();
    private static bool _started;

    /// <summary>Starts Media Foundation once per process.</summary>
    public static void Startup()
    {
        lock (StartLock)
        {
            if (_started) return;
            // If MFStartup fails, Check throws before _started is set, so a later call tries
            // again.
            Check(MFStartup(MF_VERSION, 0), "MFStartup");
            _started = true;
        }
    }

    /// <summary>
    /// Frames per second taken from the native media type, or 0 when no usable rate is found; 0
    /// makes the constructor assume 30 fps for _frameDurHns.
    /// </summary>
    public double NominalFrameRate { get; private set; }
    /// <summary>
    /// In seconds; null when the source reports no duration or reports it in another variant type.
    /// </summary>
    public double? DurationSeconds { get; private set; }

    /// <summary>
    /// COM objects and raw interface pointers owned by this instance. Dispose releases and resets
    /// each one, so it can also run on a half-built instance from Fail.
    /// </summary>
    private IMFSourceReader? _reader;
    private IMFDXGIDeviceManager? _dxgiManager;
    private IntPtr _d3dDevice = IntPtr.Zero;
    private IntPtr _d3dContext = IntPtr.Zero;

    /// <summary>
    /// Output geometry refreshed by QueryOutputType; _stride is in bytes and is negative for
    /// bottom-up images.
    /// </summary>
    private int _width, _height, _stride;
    /// <summary>
    /// Fallback duration, in 100-ns units, for samples that report none.
    /// </summary>
    private long _frameDurHns;

    // Read-ahead + single-frame cache.
    private IMFSample? _current;
    /// <summary>
    /// _current is the frame to be returned and _pending the next sample read ahead, which lets
    /// FetchStrict see where the current frame really ends; timestamps and durations are in 100-ns
    /// units.
    /// </summary>
    private long _currentTs, _currentDur;
    private IMFSample? _pending;
    private long _pendingTs, _pendingDur;
    /// <summary>
    /// Set when the reader signals end of stream; only Seek clears it.
    /// </summary>
    private bool _eos;
    /// <summary>
    /// False until the first Seek, which forces FetchStrict to position the reader before it reads
    /// anything.
    /// </summary>
    private bool _positioned;

    /// <summary>
    /// Strict-mode frames keyed by Time600 ticks; _frameCacheOrder holds the same keys ordered from
    /// least to most recently used.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, FrameData> _frameCache = new();
    private readonly System.Collections.Generic.LinkedList<long> _frameCacheOrder = new();
    /// <summary>
    /// Inserting a ninth entry drops the key at the front of the order list.
    /// </summary>
    private const int FrameCacheCapacity = 8;
    /// <summary>
    /// A relaxed fetch seeks this far before the target.
    /// </summary>
    private const long RelaxedToleranceHns = 5_000_000; // 0.5 s
    /// <summary>
    /// A strict fetch decodes forward instead of seeking when the target lies no more than this
    /// past the current frame's start.
    /// </summary>
    private const long ForwardSeekThresholdHns = 30_000_000; // 3 s

    public FrameSource(string videoPath)
    {
        // Startup returns at once after the first call, so every instance can call it.
        Startup();

        // Open the source DXVA-enabled with a D3D11 (multithread-protected) device.
        Check(MFCreateAttributes(out var attrs, 4), "MFCreateAttributes");
        // These attributes are consumed when the reader is created, so the flags and the D3D
        // manager must be set on them first.
        var advancedVP = MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING;
        attrs.SetUINT32(ref advancedVP, 1);
        var hardware = MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS;
        attrs.SetUINT32(ref hardware, 1);
        TrySetupD3D(attrs); // Falls back to software decode if this fails.

        // Any failure to open the reader is reported as a missing video track.
        int hr = MFCreateSourceReaderFromURL(videoPath, attrs, out _reader);
        if (hr < 0) throw Fail(FrameSourceErrorKind.NoVideoTrack, "Error: no video tracks found in the file");

        // Video only, first video stream.
        _reader!.SetStreamSelection(MF_SOURCE_READER_ALL_STREAMS, false);
        // All streams are deselected first so that only the first video stream delivers samples.
        if (_reader.SetStreamSelection(MF_SOURCE_READER_FIRST_VIDEO_STREAM, true) < 0)
            throw Fail(FrameSourceErrorKind.NoVideoTrack, "Error: no video tracks found in the file");

        // Nominal frame rate from the native media type's MF_MT_FRAME_RATE ratio.
        if (_reader.GetNativeMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out var nativeType) < 0)
            throw Fail(FrameSourceErrorKind.NoVideoTrack, "Error: no video tracks found in the file");
        var frameRate = MF_MT_FRAME_RATE;
        if (nativeType.GetUINT64(ref frameRate, out ulong packed) >= 0)
        {
            // The ratio packs the numerator in the upper 32 bits and the denominator in the lower;
            // 30000/1001 gives about 29.97. A zero denominator leaves the rate at 0.
            uint num = (uint)(packed >> 32), den = (uint)(packed & 0xFFFFFFFF);
            if (den != 0) NominalFrameRate = (float)((double)num / den);
        }
        Marshal.ReleaseComObject(nativeType);

        // Request BGRA output (decoder inserts a color-converting MFT when needed).
        Check(MFCreateMediaType(out var outType), "MFCreateMediaType");
        var major = MF_MT_MAJOR_TYPE;       var video = MFMediaType_Video;   outType.SetGUID(ref major, ref video);
        var subtype = MF_MT_SUBTYPE;        var rgb32 = MFVideoFormat_RGB32; outType.SetGUID(ref subtype, ref rgb32);
        // Failure to set the RGB32 output type is reported as DecoderUnavailable.
        int typeHr = _reader.SetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, outType);
        Marshal.ReleaseComObject(outType);
        if (typeHr < 0)
            throw Fail(FrameSourceErrorKind.DecoderUnavailable,
                "Error: no video decoder is available for this file. If the recording is HEVC, install the 'HEVC Video Extensions' from the Microsoft Store and try again.");

        // Size and stride are read from the negotiated output type, not the native one, so they
        // describe the buffers Materialize copies from.
        QueryOutputType();

        // Duration (may be absent — callers tolerate null).
        var durationKey = MF_PD_DURATION;
        // The value is in 100-ns units, so 1_200_000_000 becomes 120 s; the PROPVARIANT is cleared
        // whether or not its type was accepted.
        if (_reader.GetPresentationAttribute(MF_SOURCE_READER_MEDIASOURCE, ref durationKey, out var duration) >= 0)
        {
            if (duration.vt is 21 or 20) // VT_UI8 / VT_I8
                DurationSeconds = duration.uhVal / 1e7;
            PropVariantClear(ref duration);
        }

        // Frame duration default (used when a sample carries no explicit duration).
        double rate = NominalFrameRate > 0 ? NominalFrameRate : 30.0;
        // At 30 fps this is 333_333 (1e7 / 30, truncated).
        _frameDurHns = (long)(1e7 / rate);
    }

    /// <summary>
    /// Releases what the constructor has opened so far, since a failed constructor leaves no
    /// instance to dispose, and gives the exception to throw.
    /// </summary>
    private FrameSourceException Fail(FrameSourceErrorKind kind, string message)
    {
        Dispose();
        return new FrameSourceException(kind, message);
    }

    private void TrySetupD3D(IMFAttributes attrs)
    {
        try
        {
            // If device creation fails this just returns, and the reader opens without a D3D
            // manager.
            if (D3D11CreateDevice(IntPtr.Zero, D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero,
                    D3D11_CREATE_DEVICE_BGRA_SUPPORT | D3D11_CREATE_DEVICE_VIDEO_SUPPORT,
                    IntPtr.Zero, 0, D3D11_SDK_VERSION,
                    out _d3dDevice, out _, out _d3dContext) < 0)
                return;

            // Mark the context multithread-protected (required by the DXGI device manager).
            Guid mtGuid = typeof(ID3D10Multithread).GUID;
            if (Marshal.QueryInterface(_d3dContext, in mtGuid, out IntPtr mtPtr) >= 0)
            {
                var mt = (ID3D10Multithread)Marshal.GetTypedObjectForIUnknown(mtPtr, typeof(ID3D10Multithread));
                mt.SetMultithreadProtected(true);
                Marshal.Release(mtPtr);
            }

            // The token returned here must be passed to ResetDevice to bind the D3D11 device to
            // the manager.
            Check(MFCreateDXGIDeviceManager(out uint token, out _dxgiManager), "MFCreateDXGIDeviceManager");
            object deviceObj = Marshal.GetObjectForIUnknown(_d3dDevice);
            Check(_dxgiManager!.ResetDevice(deviceObj, token), "ResetDevice");
            var d3dAttr = MF_SOURCE_READER_D3D_MANAGER;
            // The manager is attached to the attributes that are later passed to
            // MFCreateSourceReaderFromURL.
            attrs.SetUnknown(ref d3dAttr, _dxgiManager);
        }
        catch
        {
            // Any exception leaves the reader to open without the manager; device and context
            // pointers already created stay set and are released by Dispose.
            _dxgiManager = null;
        }
    }

    private void QueryOutputType()
    {
        // If the type cannot be read, the previous width, height and stride are kept.
        if (_reader!.GetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, out var currentType) < 0) return;
        var frameSize = MF_MT_FRAME_SIZE;
        if (currentType.GetUINT64(ref frameSize, out ulong packed) >= 0)
        {
            // Width is in the upper 32 bits and height in the lower; 1920x1080 packs as (1920 <<
            // 32) | 1080.
            _width = (int)(packed >> 32);
            _height = (int)(packed & 0xFFFFFFFF);
        }
        var stride = MF_MT_DEFAULT_STRIDE;
        // Without a default stride, rows are assumed packed at 4 bytes per BGRA pixel.
        _stride = currentType.GetUINT32(ref stride, out uint s) >= 0 ? (int)s : _width * 4;
        Marshal.ReleaseComObject(currentType);
    }

    // MARK: - Fetch dispatcher

    public FrameData? GetFrame(Time600 t, FetchMode mode)
    {
        // Time600 is converted to 100-ns units for the reader, while the cache key stays in
        // Time600 ticks.
        long tHns = t.ToHns();
        switch (mode)
        {
            // Only Strict results are cached and looked up; Relaxed and Keyframe fetches always
            // seek and decode.
            case FetchMode.Strict:
                if (_frameCache.TryGetValue(t.Ticks, out var cached))
                {
                    // A hit moves the key to the end of the order list so that it is evicted last.
                    TouchCache(t.Ticks);
                    return cached;
                }
                var strict = FetchStrict(tHns);
                // Null results are not cached, so a failed time is tried again on the next call.
                if (strict != null) InsertCache(t.Ticks, strict);
                return strict;
            case FetchMode.Relaxed:
                return FetchRelaxed(tHns);
            default:
                return FetchKeyframe(tHns);
        }
    }

    private FrameData? FetchStrict(long tHns)
    {
        try
        {
            // Together the two conditions seek when nothing is positioned or loaded, when the
            // target is before the current frame, or when it lies past both the current frame's
            // end and the forward threshold. With the current frame at 10 s, a target of 11.5 s is
            // reached by decoding forward, but 14 s triggers a seek.
            bool needReposition = !_positioned || _current == null ||
                                  tHns < _currentTs || tHns > _currentTs + ForwardSeekThresholdHns;
            needReposition = needReposition && (!_positioned || _current == null ||
                                                tHns < _currentTs || tHns >= _currentTs + _currentDur);
            if (needReposition)
            {
                Seek(tHns);
                if (!ReadIntoCurrent()) return null;
                // After a seek the first frame may start after t; it is accepted only if the gap
                // is at most one nominal frame.
                if (_currentTs > tHns) // post-seek landing landed after t
                    return (_currentTs - tHns <= _frameDurHns) ? Materialize() : null;
            }

            while (true)
            {
                // Each pass checks in turn: t inside the current frame, current frame already
                // after t, then whether the next frame starts after t, in which case the current
                // frame is the nearest earlier one.
                if (_currentTs <= tHns && tHns < _currentTs + _currentDur) return Materialize();
                if (_currentTs > tHns) return (_currentTs - tHns <= _frameDurHns) ? Materialize() : null;
                // A failed read-ahead that did not reach end of stream yields null; reaching end
                // of stream falls through to the next check.
                if (_pending == null && !_eos && !ReadIntoPending()) { if (!_eos) return null; }
                // At end of stream the last decoded frame stands in for any later time.
                if (_eos && _pending == null) return Materialize();
                if (_pendingTs > tHns) return Materialize();
                // The next frame starts at or before t, so it becomes current and the loop checks
                // again.
                AdvanceToPending();
                continue;
            }
        }
        catch (COMException)
        {
            // Failures raised through Check, in Seek or Materialize, end the fetch with null
            // instead of propagating.
            return null;
        }
    }

    private FrameData? FetchRelaxed(long tHns)
    {
        try
        {
            // Target minus 0.5 s, clamped at 0. For t = 2.0 s the reader seeks to 1.5 s and the
            // first frame at or after 1.5 s is returned, so the result can precede t.
            long seekTo = Math.Max(0L, tHns - RelaxedToleranceHns);
            Seek(seekTo);
            // The guard caps how many frames before seekTo are decoded and thrown away.
            for (int guard = 0; guard < 4096; guard++)
            {
                // Seek released the old current sample, so a non-null _current here is one decoded
                // in this loop.
                if (!ReadIntoCurrent()) return _current != null ? Materialize() : null;
                if (_currentTs >= seekTo) return Materialize();
            }
            return null;
        }
        catch (COMException)
        {
            return null;
        }
    }

    private FrameData? FetchKeyframe(long tHns)
    {
        try
        {
            // Returns the first sample the reader delivers after positioning, without decoding
            // forward toward t.
            Seek(tHns);
            return ReadIntoCurrent() ? Materialize() : null;
        }
        catch (COMException)
        {
            return null;
        }
    }

    // MARK: - Reading

    private void Seek(long tHns)
    {
        // Both held samples and the end-of-stream flag belong to the old position, so they are
        // dropped before moving.
        ReleaseSample(ref _current);
        ReleaseSample(ref _pending);
        _eos = false;
        var pv = new PropVariant { vt = 20 /* VT_I8 */, hVal = tHns };
        Guid timeFormat = GUID_NULL; // VT_I8 position is in 100-ns units by default
        Check(_reader!.SetCurrentPosition(ref timeFormat, ref pv), "SetCurrentPosition");
        _positioned = true;
    }

    private bool ReadIntoCurrent()
    {
        // A read-ahead sample is used before asking the reader for a new one, so no frame is
        // skipped.
        if (_pending != null) { AdvanceToPending(); return true; }
        if (!ReadSample(out var s, out long ts, out long dur)) return false;
        // The old sample is released only after a new one arrives; on failure _current stays as it
        // was.
        ReleaseSample(ref _current);
        _current = s; _currentTs = ts; _currentDur = dur;
        return true;
    }

    private bool ReadIntoPending()
    {
        // FetchStrict calls this only while _pending is null, so no held sample is overwritten
        // without release.
        if (!ReadSample(out var s, out long ts, out long dur)) return false;
        _pending = s; _pendingTs = ts; _pendingDur = dur;
        return true;
    }

    private void AdvanceToPending()
    {
        // Ownership of the pending sample moves to _current; _pending is cleared, not released.
        ReleaseSample(ref _current);
        _current = _pending; _currentTs = _pendingTs; _currentDur = _pendingDur;
        _pending = null;
    }

    private bool ReadSample(out IMFSample? sample, out long ts, out long dur)
    {
        sample = null; ts = 0; dur = 0;
        // Up to 64 reads are tried because a call can succeed without returning a sample; a call
        // that changes the output type refreshes size and stride first.
        for (int guard = 0; guard < 64; guard++)
        {
            int hr = _reader!.ReadSample(MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0,
                out _, out uint flags, out long timestamp, out IMFSample? realSample);
            if (hr < 0) return false;
            // Errors and end of stream both return false; only end of stream sets _eos, which
            // callers use to tell the two apart.
            if ((flags & MF_SOURCE_READERF_ERROR) != 0) { if (realSample != null) Marshal.ReleaseComObject(realSample); return false; }
            if ((flags & MF_SOURCE_READERF_ENDOFSTREAM) != 0) { if (realSample != null) Marshal.ReleaseComObject(realSample); _eos = true; return false; }
            if ((flags & MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED) != 0) QueryOutputType();
            if (realSample != null)
            {
                ts = timestamp;
                // A missing or zero duration falls back to the nominal frame duration so the
                // interval checks in FetchStrict keep working.
                if (realSample.GetSampleDuration(out long d) >= 0 && d > 0) dur = d;
                else dur = _frameDurHns;
                sample = realSample;
                return true;
            }
        }
        return false;
    }

    /// <summary>Copies the current sample's BGRA pixels out of the (possibly non-contiguous) buffer into
    /// an owned, tightly-packed <see cref="FrameData"/>.</summary>
    private unsafe FrameData? Materialize()
    {
        if (_current == null) return null;
        // A sample may hold several buffers; this yields one buffer holding all of its data.
        Check(_current.ConvertToContiguousBuffer(out IMFMediaBuffer buffer), "ConvertToContiguousBuffer");
        try
        {
            Check(buffer.Lock(out IntPtr pData, out _, out uint maxLength), "IMFMediaBuffer.Lock");
            try
            {
                int width = _width, height = _height, stride = _stride;
                // Null when no frame size is known yet.
                if (width <= 0 || height <= 0) return null;
                var data = new FrameData { Width = width, Height = height, Bgra = new byte[width * height * 4] };
                // A negative stride marks a bottom-up image; rows are read in reverse so the
                // output is top-down. With height 3, output row 0 comes from source row 2.
                bool bottomUp = stride < 0;
                int rowBytes = Math.Abs(stride);
                if (rowBytes == 0) rowBytes = width * 4;
                // Nothing is copied when the stated rows would run past the locked buffer.
                if ((long)rowBytes * height > maxLength) return null;

                fixed (byte* dst = data.Bgra)
                {
                    byte* src = (byte*)pData;
                    for (int y = 0; y < height; y++)
                    {
                        IntPtr srcRow = bottomUp
                            ? (nint)(src + (long)(height - 1 - y) * rowBytes)
                            : (nint)(src + (long)y * rowBytes);
                        // Copies width * 4 bytes per row and drops any row padding, so output rows
                        // are tightly packed.
                        Buffer.MemoryCopy((void*)srcRow, dst + (long)y * width * 4, (long)width * 4, width * 4);
                    }
                }
                return data;
            }
            finally { buffer.Unlock(); }
        }
        finally { Marshal.ReleaseComObject(buffer); }
    }

    private void InsertCache(long tick, FrameData frame)
    {
        // An existing key keeps its frame and its place in the order.
        if (_frameCache.ContainsKey(tick)) return;
        _frameCache[tick] = frame;
        _frameCacheOrder.AddLast(tick);
        // Hits and inserts both append, so the front of the list is the least recently used key.
        if (_frameCacheOrder.Count > FrameCacheCapacity)
        {
            long oldest = _frameCacheOrder.First!.Value;
            _frameCacheOrder.RemoveFirst();
            _frameCache.Remove(oldest);
        }
    }

    private void TouchCache(long tick)
    {
        // LinkedList.Remove by value searches linearly, which is bounded by the eight-entry
        // capacity.
        _frameCacheOrder.Remove(tick);
        _frameCacheOrder.AddLast(tick);
    }

    private static void ReleaseSample(ref IMFSample? sample)
    {
        if (sample != null) { Marshal.ReleaseComObject(sample); sample = null; }
    }

    public void Dispose()
    {
        // Each field is reset after release, so calling again, including from Fail on a partly
        // built instance, releases nothing twice.
        ReleaseSample(ref _current);
        ReleaseSample(ref _pending);
        if (_reader != null) { Marshal.ReleaseComObject(_reader); _reader = null; }
        if (_dxgiManager != null) { Marshal.ReleaseComObject(_dxgiManager); _dxgiManager = null; }
        if (_d3dContext != IntPtr.Zero) { Marshal.Release(_d3dContext); _d3dContext = IntPtr.Zero; }
        if (_d3dDevice != IntPtr.Zero) { Marshal.Release(_d3dDevice); _d3dDevice = IntPtr.Zero; }
    }
}
