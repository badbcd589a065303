using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using SelteTro.Native;
using static SelteTro.Native.LibMpv;

namespace SelteTro.Player;

/// <summary>
/// One media slot = one mpv instance rendering into its own native child window (wid).
/// Every method that touches the mpv context takes _lock; the event thread runs its own loop and is the only thing
/// reading events off the context. _fileLoaded/_fileEnded are Set from the event thread and Reset under _lock before
/// a load begins.
/// </summary>
internal sealed class MpvSlot : IDisposable
{
    /// <summary>
    /// Reply ids passed to mpv_observe_property and echoed back in reply_userdata. Only UD_EOF is
    /// acted on in the event loop. UD_TIMEPOS is never registered here.
    /// </summary>
    private const ulong UD_TIMEPOS = 1;
    private const ulong UD_EOF = 2;
    private const ulong UD_PAUSE = 3;

    private IntPtr _ctx;
    private Thread? _eventThread;
    private volatile bool _stopEvents;
    /// <summary>
    /// Volatile because the event thread and callers outside _lock read it without taking the lock.
    /// </summary>
    private volatile bool _loaded;               // a file is loaded and ready (file-loaded event seen)
    private string? _lastLoadError;
    /// <summary>
    /// Cleared on each load, play, stop and seek, so the next end of the clip reports again. Both
    /// the END_FILE event and the eof-reached property can report one ending.
    /// </summary>
    private bool _eofReported;                   // guards against repeating the EOF signal
    private volatile bool _fileStarted;          // the file of the pending load has started (start-file event seen)

    private readonly ManualResetEventSlim _fileLoaded = new(false);
    private readonly ManualResetEventSlim _fileEnded = new(false);
    private readonly object _lock = new();

    public int Index { get; }

    /// <summary>Path of the loaded (or last loaded) media file, or null when empty.</summary>
    public string? FilePath { get; private set; }

    /// <summary>Native handle of the child window this instance renders into (0 = headless/detached).</summary>
    public long Wid { get; private set; }

    public bool HasMedia => _loaded;
    public double DurationSeconds { get; private set; } = -1;
    public double Fps { get; private set; }
    public long Width { get; private set; }
    public long Height { get; private set; }

    /// <summary>Raised once when the loaded clip has played to its end. Runs on the mpv event thread.</summary>
    public event Action<MpvSlot>? EndReached;

    /// <summary>
    /// Raised when a file failed to open or decode. Fires on the mpv event thread.
    /// </summary>
    public event Action<MpvSlot, string>? MediaError;

    public MpvSlot(int index) => Index = index;

    // ----- context lifecycle -------------------------------------------------

    private void EnsureContext()
    {
        // Idempotent: an existing context is reused, so Load can call this on every load.
        if (_ctx != IntPtr.Zero) return;

        var ctx = mpv_create();
        if (ctx == IntPtr.Zero)
            throw new InvalidOperationException("mpv_create failed");

        void Opt(string name, string value)
        {
            int r = mpv_set_option_string(ctx, name, value);
            if (r != MPV_ERROR_SUCCESS) Log.Warn($"slot {Index}: option {name}={value} refused: {ErrorString(r)}");
        }

        // --- where it renders -----------------------------------------------------------------------------
        if (Wid != 0)
        {
            // The window handle is read only before mpv_initialize. Changing it needs a new
            // context, which is why SetWindow rebuilds.
            Opt("wid", Wid.ToString());
            Opt("vo", "gpu");
        }
        else
        {
            // No window yet: decode still happens, the picture is drawn once SetWindow() provides one.
            Opt("vo", "null");
            Opt("force-window", "no");
        }
        Opt("hwdec", "auto-safe");

        // --- the video's own audio is ignored: null output and no audio track selected ------------------------
        Opt("ao", "null");
        // Audio is turned off twice, by a null output and by selecting no track, so a clip with
        // sound never opens an audio device.
        Opt("aid", "no");
        Opt("audio", "no");

        // --- timeline / determinism -------------------------------------------------------------------------
        Opt("keep-open", "yes");          // hold the last frame at the end instead of closing
        // With keep-open, reaching the end pauses on the last frame instead of unloading. So the
        // end is seen through eof-reached, not only through END_FILE.
        Opt("keep-open-pause", "yes");
        Opt("hr-seek", "yes");
        Opt("hr-seek-framedrop", "no");   // a sought frame is decoded and shown, never dropped

        // --- no on-screen text, nothing user-configurable -----------------------------------------------------
        Opt("pause", "yes");              // created paused
        Opt("idle", "yes");               // stay alive with no file loaded
        Opt("terminal", "no");            // never let libmpv write to our stdout
        Opt("osc", "no");
        Opt("osd-level", "0");
        Opt("osd-bar", "no");
        Opt("input-default-bindings", "no");
        Opt("input-vo-keyboard", "no");
        Opt("cursor-autohide", "no");
        Opt("ytdl", "no");
        Opt("load-scripts", "no");
        Opt("config", "no");              // never read the user's mpv config
        Opt("loop-file", "no");
        Opt("loop-playlist", "no");
        Opt("autofit", "");
        Opt("keepaspect", "yes");
        Opt("background", "color");
        Opt("background-color", "#000000");
        Opt("stop-screensaver", "no");

        // Every option is set before this call. After initialize, mpv_set_option_string no longer
        // applies and properties must be used.
        int rc = mpv_initialize(ctx);
        if (rc != MPV_ERROR_SUCCESS)
        {
            // The half-built context is destroyed here, because _ctx is not assigned yet and
            // nothing else would free it.
            mpv_terminate_destroy(ctx);
            throw new InvalidOperationException("mpv_initialize failed: " + ErrorString(rc));
        }

        // --- property observation + event loop --------------------------------
        mpv_observe_property(ctx, UD_EOF, "eof-reached", MPV_FORMAT_FLAG);
        // The pause flag is observed, but the event loop ignores its changes.
        mpv_observe_property(ctx, UD_PAUSE, "pause", MPV_FORMAT_FLAG);
        if (Log.Verbose) mpv_request_log_messages(ctx, "warn");

        // _ctx is published before the thread starts, because EventLoop copies it on entry.
        _ctx = ctx;
        _stopEvents = false;
        _eventThread = new Thread(EventLoop) { IsBackground = true, Name = $"mpv-events-{Index}" };
        _eventThread.Start();

        Log.Info($"slot {Index}: mpv context created (wid={Wid})");
    }

    private void DestroyContext()
    {
        var ctx = _ctx;
        if (ctx == IntPtr.Zero) return;

        // The stop flag is raised before the wakeup, so the loop sees it as soon as mpv_wait_event
        // returns.
        _stopEvents = true;
        mpv_wakeup(ctx);                 // unblock mpv_wait_event so the thread can exit
        // The join gives up after 2 s. Destroy then goes ahead even if the thread is still inside
        // a callback.
        _eventThread?.Join(2000);
        _eventThread = null;

        // _ctx is cleared before terminate, so no locked caller uses a handle that is being freed.
        _ctx = IntPtr.Zero;
        mpv_terminate_destroy(ctx);
        _loaded = false;
        Log.Info($"slot {Index}: mpv context destroyed");
    }

    // ----- commands ----------------------------------------------------------------------------------------

    public void SetWindow(long wid)
    {
        lock (_lock)
        {
            // Same window with a live context: nothing to do. With no context, this builds one
            // even for the same wid.
            if (wid == Wid && _ctx != IntPtr.Zero) return;

            // The window is fixed when the instance is initialized, so tear down and rebuild.
            // Preserve the file + position across the rebuild.
            double resumeAt = 0;
            var file = FilePath;
            if (_ctx != IntPtr.Zero)
            {
                // The position must be read before DestroyContext, which clears _loaded and the
                // context.
                if (_loaded) resumeAt = GetTimePosUnlocked();
                DestroyContext();
            }
            Wid = wid;
            EnsureContext();
            // FilePath stays set after a failed rebuild, so the reload can throw
            // FileNotFoundException while holding the lock.
            if (file != null)
                LoadUnlocked(file, resumeAt);
        }
    }

    /// <summary>Open and decode a media file but leave the player PAUSED.</summary>
    /// <param name="startSeconds">Position to seek to once the file is loaded.</param>
    public void Load(string path, double startSeconds = 0)
    {
        lock (_lock)
        {
            EnsureContext();
            LoadUnlocked(path, startSeconds);
        }
    }

    private void LoadUnlocked(string path, double startSeconds)
    {
        // Checked before any state is reset, so a missing path leaves the current clip loaded.
        if (!File.Exists(path))
            throw new FileNotFoundException("media file not found", path);

        _loaded = false;
        _eofReported = false;
        _lastLoadError = null;
        // Both signals are reset before loadfile. Otherwise a Set left over from the previous file
        // could end the wait at once.
        _fileLoaded.Reset();
        _fileEnded.Reset();
        _fileStarted = false;
        DurationSeconds = -1;
        Fps = 0;
        Width = 0;
        Height = 0;
        FilePath = path;

        // Pause is forced on again because a file that is still playing is carried into the
        // replacement.
        SetFlag(_ctx, "pause", true); // paused now, plays on the play command

        int rc = Command(_ctx, "loadfile", path, "replace");
        if (rc != MPV_ERROR_SUCCESS)
            throw new InvalidOperationException("loadfile failed: " + ErrorString(rc));

        // Wait for mpv to open + probe the file (or to abort on an error). The event thread signals one of these.
        int which = WaitHandle.WaitAny(new WaitHandle[] { _fileLoaded.WaitHandle, _fileEnded.WaitHandle }, millisecondsTimeout: 8000);

        // 0 means file-loaded won, 1 means the file ended or failed first, and WaitTimeout (258)
        // means 8 s passed with neither.
        if (which == 0)
        {
            ReadMediaInfo();
            _loaded = true;

            if (startSeconds > 0)
            {
                // The start is clamped to the duration only when the duration is known (duration >
                // 0). Example: start 90 on a 60 s clip seeks to 60.
                if (DurationSeconds > 0 && startSeconds > DurationSeconds) startSeconds = DurationSeconds;
                // absolute+exact lands on the requested frame rather than snapping to a keyframe.
                Command(_ctx, "seek", startSeconds.ToString("0.000000", CultureInfo.InvariantCulture), "absolute+exact");
            }

            Log.Info($"slot {Index}: loaded '{Path.GetFileName(path)}' dur={DurationSeconds:0.000}s fps={Fps:0.###} {Width}x{Height} start={startSeconds:0.000}");
            return;
        }

        string reason = _lastLoadError ?? (which == 1 ? "file ended before loading" : "timed out waiting for the file to load");
        // The failed path is forgotten, so a later SetWindow does not try to reload it.
        FilePath = null;
        throw new InvalidOperationException(reason);
    }

    private void ReadMediaInfo()
    {
        // A property that cannot be read keeps the default set in LoadUnlocked: duration -1,
        // others 0.
        if (TryGetDouble(_ctx, "duration", out var dur)) DurationSeconds = dur;

        // Prefer the demuxer's declared frame rate; fall back to what the video filter estimated.
        if (TryGetDouble(_ctx, "container-fps", out var fps)) Fps = fps;
        else if (TryGetDouble(_ctx, "estimated-vf-fps", out var vfps)) Fps = vfps;

        if (TryGetInt64(_ctx, "width", out var w)) Width = w;
        if (TryGetInt64(_ctx, "height", out var h)) Height = h;
    }

    public void Clear()
    {
        lock (_lock)
        {
            if (_ctx == IntPtr.Zero) return;
            FilePath = null;
            // FilePath is cleared first, so a later SetWindow only builds an empty context.
            DestroyContext(); // frees the decoder
        }
    }

    public void Play()
    {
        lock (_lock)
        {
            if (!_loaded) return;
            // Playing again after the end re-arms EndReached.
            _eofReported = false;
            Check(SetFlag(_ctx, "pause", false), "play");
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (!_loaded) return;
            Check(SetFlag(_ctx, "pause", true), "pause");
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_loaded) return;
            SetFlag(_ctx, "pause", true);
            Command(_ctx, "seek", "0", "absolute+exact"); // exact: back to the first frame
            _eofReported = false;
        }
    }

    public void Seek(double seconds)
    {
        lock (_lock)
        {
            if (!_loaded) return;
            if (seconds < 0) seconds = 0;
            // The seek is clamped to 0..duration. Example: -2 becomes 0, and 75 on a 60 s clip
            // becomes 60.
            if (DurationSeconds > 0 && seconds > DurationSeconds) seconds = DurationSeconds;
            _eofReported = false;
            Check(Command(_ctx, "seek", seconds.ToString("0.000000", CultureInfo.InvariantCulture), "absolute+exact"), "seek");
        }
    }

    public void SetRate(double rate)
    {
        lock (_lock)
        {
            if (!_loaded) return;
            // The speed is clamped to 0.1–4.0. Example: 10 becomes 4.0 and 0 becomes 0.1.
            if (rate < 0.1) rate = 0.1;
            if (rate > 4.0) rate = 4.0;
            Check(SetDouble(_ctx, "speed", rate), "speed");
        }
    }

    /// <summary>Current playback rate.</summary>
    public double GetRate()
    {
        lock (_lock)
        {
            // Returns 0 when nothing is loaded. Returns 1.0 when the speed cannot be read.
            if (!_loaded) return 0;
            return TryGetDouble(_ctx, "speed", out var s) ? s : 1.0;
        }
    }

    public double GetTimePos()
    {
        lock (_lock) return GetTimePosUnlocked();
    }

    private double GetTimePosUnlocked()
    {
        // Returns -1 both when nothing is loaded and when time-pos is unavailable.
        if (!_loaded || _ctx == IntPtr.Zero) return -1;
        return TryGetDouble(_ctx, "time-pos", out var pos) ? pos : -1;
    }

    public bool IsPlaying()
    {
        lock (_lock)
        {
            if (!_loaded || _ctx == IntPtr.Zero) return false;
            return TryGetFlag(_ctx, "pause", out var paused) && !paused;
        }
    }

    private void Check(int rc, string what)
    {
        if (rc != MPV_ERROR_SUCCESS) Log.Warn($"slot {Index}: {what} failed: {ErrorString(rc)}");
    }

    // ----- mpv event thread ----------------------------------------------------------------------------------

    private unsafe void EventLoop()
    {
        // The loop works only on the context it started with and never reads _ctx.
        var ctx = _ctx; // captured locally: the loop must not read _ctx after DestroyContext() clears it
        while (!_stopEvents)
        {
            var ev = mpv_wait_event(ctx, 0.5);
            if (ev == IntPtr.Zero) continue;

            var evt = Marshal.PtrToStructure<mpv_event>(ev);
            switch (evt.event_id)
            {
                case MPV_EVENT_NONE:
                    continue;

                case MPV_EVENT_SHUTDOWN:
                    return;

                case MPV_EVENT_START_FILE:
                    _fileStarted = true;
                    break;

                case MPV_EVENT_FILE_LOADED:
                    _fileLoaded.Set();
                    break;

                case MPV_EVENT_END_FILE:
                {
                    var end = Marshal.PtrToStructure<mpv_event_end_file>(evt.data);
                    if (end.reason == MPV_END_FILE_REASON_ERROR)
                    {
                        // _lastLoadError is set before _fileEnded, so the waiting loader reads the
                        // reason after it wakes.
                        _lastLoadError = "mpv could not play the file: " + ErrorString(end.error);
                        Log.Error($"slot {Index}: {_lastLoadError}");
                        _fileEnded.Set();
                        // Handlers run on this thread without _lock. Calling a locking MpvSlot
                        // method from inside one waits while a locked call may be blocked in Join
                        // on this thread.
                        MediaError?.Invoke(this, _lastLoadError);
                    }
                    else if (end.reason == MPV_END_FILE_REASON_EOF)
                    {
                        ReportEof();
                        break;
                    }
                    else
                    {
                        // Stop, quit or redirect only wakes a pending load; it raises no event. The
                        // stop of a replaced file comes before the new file starts and wakes nothing.
                        if (_fileStarted) _fileEnded.Set();
                    }
                    break;
                }

                case MPV_EVENT_PROPERTY_CHANGE:
                {
                    if (evt.reply_userdata != UD_EOF || evt.data == IntPtr.Zero) break;
                    var prop = Marshal.PtrToStructure<mpv_event_property>(evt.data);
                    if (prop.format != MPV_FORMAT_FLAG || prop.data == IntPtr.Zero) break;
                    // A FLAG value is a C int, 0 or 1.
                    if (*(int*)prop.data != 0) ReportEof();
                    break;
                }

                case MPV_EVENT_LOG_MESSAGE:
                {
                    var msg = Marshal.PtrToStructure<mpv_event_log_message>(evt.data);
                    var text = Marshal.PtrToStringUTF8(msg.text)?.TrimEnd();
                    var prefix = Marshal.PtrToStringUTF8(msg.prefix);
                    if (!string.IsNullOrEmpty(text)) Log.Debug($"slot {Index} mpv[{prefix}]: {text}");
                    break;
                }
            }
        }
    }

    private void ReportEof()
    {
        // The flag is not locked, so it relies on being read and written only here and under
        // _lock.
        if (_eofReported) return;
        _eofReported = true;
        Log.Info($"slot {Index}: end of media reached (holding last frame)");
        EndReached?.Invoke(this);
    }

    // ----- dispose --------------------------------------------------------------------------------------------

    public void Dispose()
    {
        // DestroyContext runs under the lock. The signals are disposed afterwards, once the event
        // thread is stopped or the join has timed out.
        lock (_lock) DestroyContext();
        _fileLoaded.Dispose();
        _fileEnded.Dispose();
    }
}
