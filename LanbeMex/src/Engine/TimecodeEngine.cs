using System.Diagnostics;
using LanbeMex.Devices;
using LanbeMex.Output;

namespace LanbeMex.Engine;

/// <summary>
/// Transport timing engine that outputs timecode at the correct playback rate,
/// independent of the source media frame rate.
///
/// The output loop runs on its own thread. With MTC enabled each tick is a
/// quarter frame (4 QF per LTC frame) and Art-Net is sent every 4th tick, so
/// both protocols stay at the frame rate. Frame pacing sleeps against
/// Stopwatch timestamps and spins the final stretch.
/// </summary>
public class TimecodeEngine : IDisposable
{
    // Final stretch before a tick target that is spun rather than slept.
    private const double SpinWindowMs = 1.2;

    /// <summary>
    /// Written only under _lock. The output thread copies it into a local once per loop pass, so a
    /// Configure call takes effect from the next tick.
    /// </summary>
    private double _frameRate = 25.0;
    private readonly object _lock = new();
    private readonly object _threadLock = new();
    private readonly ManualResetEventSlim _wake = new(false);
    private readonly ArtNetOutput _artNetOutput;
    private readonly MtcOutput _mtcOutput;

    private Thread? _outputThread;
    /// <summary>
    /// Volatile so the output thread sees a Dispose without taking _lock.
    /// </summary>
    private volatile bool _shouldQuit;
    /// <summary>
    /// Volatile because Dispose clears it without _lock. Every other writer holds _lock.
    /// </summary>
    private volatile bool _isPlaying;

    private double _timecodeOffsetSeconds;
    private double _startPositionSeconds;
    /// <summary>
    /// Stopwatch timestamp paired with _startPositionSeconds. While playing, the position is
    /// _startPositionSeconds plus the time elapsed since this mark.
    /// </summary>
    private long _startTicks;

    private long _artnetPacketsSent;
    private long _mtcMessagesSent;

    private bool _artnetEnabled;
    private bool _mtcEnabled;

    public bool IsPlaying => _isPlaying;
    public long ArtnetPacketsSent => Interlocked.Read(ref _artnetPacketsSent);
    public long MtcMessagesSent => Interlocked.Read(ref _mtcMessagesSent);

    // Latest-wins status delivery: the output thread stores the pending value
    // under a lock and queues a single thread-pool dispatcher when none is
    // in flight.
    private readonly object _statusLock = new();
    private string _pendingTimecode = "";
    private double _pendingPosition;
    private bool _pendingPlaying;
    private bool _statusDispatchInFlight;

    public event Action<double, string, bool>? StatusUpdate;

    public TimecodeEngine(ArtNetOutput artNetOutput, MtcOutput mtcOutput)
    {
        _artNetOutput = artNetOutput;
        _mtcOutput = mtcOutput;
    }

    /// <summary>
    /// Configure output targets and frame rate.
    /// </summary>
    public void Configure(double frameRate, double timecodeOffsetSeconds, bool artnetEnabled, bool mtcEnabled)
    {
        lock (_lock)
        {
            // Capture the running position before the rate changes. The transport then continues
            // from the same point instead of jumping.
            var wasPlaying = _isPlaying;
            var posSec = wasPlaying ? GetCurrentPositionLocked() : _startPositionSeconds;

            _frameRate = frameRate;
            _timecodeOffsetSeconds = timecodeOffsetSeconds;
            _artnetEnabled = artnetEnabled;
            _mtcEnabled = mtcEnabled;

            // Re-anchor the clock only while playing. A paused position is already held in
            // _startPositionSeconds.
            if (wasPlaying)
            {
                _startPositionSeconds = posSec;
                _startTicks = Stopwatch.GetTimestamp();
            }
        }

        // Configure can be the first call, so the thread must exist before Wake has anything to
        // wake.
        EnsureOutputThread();
        Wake();
    }

    /// <summary>
    /// Start transport from the specified position.
    /// </summary>
    /// <param name="positionSeconds">Position in seconds.</param>
    public void Play(double positionSeconds)
    {
        lock (_lock)
        {
            _startPositionSeconds = positionSeconds;
            _startTicks = Stopwatch.GetTimestamp();
            _isPlaying = true;
        }

        EnsureOutputThread();
        Wake();
    }

    /// <summary>
    /// Pause transport at the current position.
    /// </summary>
    /// <returns>Current position in seconds.</returns>
    public double Pause()
    {
        double pos;
        lock (_lock)
        {
            // Freeze the elapsed time into the start position. A later Play or GetCurrentPosition
            // then returns this value unchanged.
            pos = GetCurrentPositionLocked();
            _startPositionSeconds = pos;
            _isPlaying = false;
        }
        Wake();
        return pos;
    }

    /// <summary>
    /// Stop transport and reset to zero.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            _isPlaying = false;
            _startPositionSeconds = 0;
            // The counters are reset only on Stop. Pause and Seek keep counting.
            Interlocked.Exchange(ref _artnetPacketsSent, 0);
            Interlocked.Exchange(ref _mtcMessagesSent, 0);
        }
        Wake();
    }

    /// <summary>
    /// Seek to a specific position.
    /// </summary>
    /// <param name="positionSeconds">Position in seconds.</param>
    public void Seek(double positionSeconds)
    {
        lock (_lock)
        {
            _startPositionSeconds = positionSeconds;
            if (_isPlaying)
            {
                // When paused, only the start position moves. The clock is re-anchored at the next
                // Play.
                _startTicks = Stopwatch.GetTimestamp();
            }
        }
        Wake();
    }

    /// <summary>
    /// Get the current playback position in seconds.
    /// </summary>
    public double GetCurrentPosition()
    {
        lock (_lock)
        {
            return GetCurrentPositionLocked();
        }
    }

    /// <summary>
    /// Get full engine status.
    /// </summary>
    public (double FrameRate, double PositionSeconds, string Timecode, bool IsPlaying, bool ArtnetEnabled, bool MtcEnabled) GetStatus()
    {
        lock (_lock)
        {
            var pos = GetCurrentPositionLocked();
            var tc = TimecodeCalculator.FormatTimecode(pos + _timecodeOffsetSeconds, _frameRate);
            return (_frameRate, pos, tc, _isPlaying, _artnetEnabled, _mtcEnabled);
        }
    }

    // --------------------------------------------------------------
    // Private
    // --------------------------------------------------------------

    private double GetCurrentPositionLocked()
    {
        // When not playing, time is frozen at the stored start position.
        if (!_isPlaying) return _startPositionSeconds;
        // Convert raw timestamp ticks to seconds. For example, 5,000,000 ticks at a 10 MHz
        // frequency is 0.5 s.
        var elapsedSec = (double)(Stopwatch.GetTimestamp() - _startTicks) / Stopwatch.Frequency;
        return _startPositionSeconds + elapsedSec;
    }

    private void Wake()
    {
        // Wake can race with Dispose releasing the event. A late signal after disposal is dropped.
        try { _wake.Set(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Lazily start the output thread on the first Configure or Play. The
    /// thread then stays alive (idle while not playing) until disposal.
    /// </summary>
    private void EnsureOutputThread()
    {
        lock (_threadLock)
        {
            // Once Dispose has begun, no new thread is started, even by a late Play or Configure.
            if (_shouldQuit)
            {
                return;
            }

            // A thread that has exited can be replaced. A live one is reused.
            if (_outputThread is { IsAlive: true })
            {
                return;
            }

            _outputThread = new Thread(OutputLoop)
            {
                Name = "TimecodeOutput",
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };
            _outputThread.Start();
        }
    }

    /// <summary>
    /// Output loop: with MTC enabled each tick is 1/4 of an LTC frame and MTC
    /// consumes every tick, while Art-Net is sent every 4th tick (one packet
    /// per LTC frame). Without MTC each tick is a full frame.
    ///
    /// Pacing is fixed (not adaptive): if the loop falls behind, the schedule
    /// restarts from now instead of firing late ticks as a catch-up burst.
    /// </summary>
    private void OutputLoop()
    {
        long qpcFreq = Stopwatch.Frequency;
        // Status runs at a 4 Hz rate: a quarter second worth of ticks.
        long statusInterval = qpcFreq / 4;
        long lastStatusTicks = Stopwatch.GetTimestamp();

        int quarterFrameCount = 0;
        long nextTickTarget = 0;
        // True while actively playing with an output target; cleared when
        // transport idles or both outputs are disabled so the next play
        // starts on a fresh quarter-frame boundary.
        bool scheduleActive = false;
        // The timecode latched at quarter frame 0. All eight messages in a cycle describe this
        // single value.
        double lastMtcQfTimecodeSeconds = 0;

        while (!_shouldQuit)
        {
            double positionSec, timecodeOffsetSec, frameRate, tcSeconds;
            bool playing, artnetOn, mtcOn;

            lock (_lock)
            {
                playing = _isPlaying;
                frameRate = _frameRate;
                timecodeOffsetSec = _timecodeOffsetSeconds;
                artnetOn = _artnetEnabled;
                mtcOn = _mtcEnabled;
                positionSec = GetCurrentPositionLocked();
            }

            // Idle branch. Nothing is paced, and the event wait lets Play, Seek or Configure
            // resume output at once.
            if (!playing || (!artnetOn && !mtcOn))
            {
                scheduleActive = false;

                // While playing with no output enabled, still report status
                // at the regular interval.
                int sleepMs = 500;

                if (playing)
                {
                    var statusTicksIdle = Stopwatch.GetTimestamp();
                    // This is the elapsed time since the last status.
                    long elapsedTicks = statusTicksIdle - lastStatusTicks;
                    if (elapsedTicks >= statusInterval)
                    {
                        lastStatusTicks = statusTicksIdle;
                        elapsedTicks = 0;
                        RaiseStatus(positionSec, TimecodeCalculator.FormatTimecode(
                            positionSec + timecodeOffsetSec,
                            frameRate), true);
                    }

                    // Sleep until the next status is due. For example, 100 ms after the last
                    // status with a 250 ms interval gives 150 + 1 ms.
                    sleepMs = (int)((statusInterval - elapsedTicks) * 1000 / qpcFreq) + 1;
                }

                // The wait is capped at 500 ms so _shouldQuit is checked at least twice a second.
                // The reset follows the wait: a wake set after the state read above still ends it,
                // and the next pass reads the state that wake announced.
                _wake.Wait(Math.Clamp(sleepMs, 1, 500));
                _wake.Reset();
                continue;
            }

            // Pacing uses the nominal rate from TimecodeCalculator rather than the raw configured
            // rate.
            double nominalFps = TimecodeCalculator.GetNominalFrameRate(frameRate);

            // frameTicks = Stopwatch ticks per LTC frame
            long frameTicks = (long)(qpcFreq / nominalFps);
            // MTC consumes its own quarter-frame cadence; Art-Net sends once
            // per full LTC frame (every 4th tick of this schedule).
            long tickTicks = mtcOn ? frameTicks / 4 : frameTicks;

            // A new schedule fires its first tick immediately and starts the MTC cycle at quarter
            // frame 0.
            if (!scheduleActive)
            {
                scheduleActive = true;
                nextTickTarget = Stopwatch.GetTimestamp();
                quarterFrameCount = 0;
            }

            // Wake does not interrupt this wait. A pause is seen only after the target is reached.
            SleepUntil(nextTickTarget);

            if (_shouldQuit)
            {
                break;
            }

            // Re-read the state after the sleep so a Pause or Stop during the wait sends nothing
            // stale.
            lock (_lock)
            {
                if (!_isPlaying)
                {
                    scheduleActive = false;
                    // Inside a lock, continue still releases the monitor before the next loop
                    // pass.
                    continue;
                }

                positionSec = GetCurrentPositionLocked();
                // Each send uses the position from after the sleep, not the pre-sleep snapshot.
                tcSeconds = positionSec + _timecodeOffsetSeconds;
            }

            // Art-Net: one packet per complete LTC frame, at the frame rate.
            if (artnetOn && quarterFrameCount % 4 == 0)
            {
                try
                {
                    _artNetOutput.SendTimecodePacket(tcSeconds, frameRate);
                    Interlocked.Increment(ref _artnetPacketsSent);
                }
                catch
                {
                    // Network send failures are transient — ignore and retry
                    // next frame.
                }
            }

            // MTC quarter-frames (8-message cycle) driven at the quarter-frame
            // cadence, referenced to the timecode captured at the start of
            // each cycle.
            if (mtcOn)
            {
                // Latch only at the start of a cycle, so one cycle never mixes two timecodes.
                if (quarterFrameCount == 0)
                {
                    lastMtcQfTimecodeSeconds = tcSeconds;
                }

                try
                {
                    _mtcOutput.SendQuarterFrame(lastMtcQfTimecodeSeconds, frameRate, quarterFrameCount);
                    Interlocked.Increment(ref _mtcMessagesSent);
                }
                catch
                {
                    // MIDI send failures are ignored; playback continues.
                }

                // The count cycles 0 to 7. Quarter frames 0 and 4 fall on frame boundaries, so
                // Art-Net fires at both, once per frame.
                quarterFrameCount = (quarterFrameCount + 1) % 8;
            }
            else
            {
                // Keep the cycle aligned on LTC frame boundaries. A count left mid-frame by MTC
                // being switched off is rounded down first, so Art-Net's check passes again.
                quarterFrameCount = (quarterFrameCount / 4 * 4 + 4) % 8;
            }

            // Fixed pacing: move the schedule forward instead of catching up.
            nextTickTarget += tickTicks;
            long nowTs = Stopwatch.GetTimestamp();
            // When behind, the missed ticks are dropped and the next tick is one interval from
            // now.
            if (nextTickTarget < nowTs)
            {
                nextTickTarget = nowTs + tickTicks;
            }

            // Status pushed to the UI at a steady ~4 Hz, reported as
            // timecode including the offset.
            if (nowTs - lastStatusTicks >= statusInterval)
            {
                lastStatusTicks = nowTs;
                RaiseStatus(positionSec, TimecodeCalculator.FormatTimecode(tcSeconds, frameRate), true);
            }
        }
    }

    /// <summary>
    /// Sleep until an absolute Stopwatch timestamp. Sleeps for most of the
    /// wait, then spins the final stretch for sub-millisecond accuracy.
    /// </summary>
    private static void SleepUntil(long targetTicks)
    {
        var freq = Stopwatch.Frequency;

        while (true)
        {
            long remaining = targetTicks - Stopwatch.GetTimestamp();
            if (remaining <= 0)
            {
                return;
            }

            double remainingMs = remaining * 1000.0 / freq;
            if (remainingMs > SpinWindowMs)
            {
                // Sleep through everything except the spin window.
                var sleepMs = (int)(remainingMs - SpinWindowMs);
                if (sleepMs > 0)
                {
                    Thread.Sleep(sleepMs);
                    continue;
                }
            }

            // A short busy wait. The loop re-reads the clock each pass and does not yield until
            // the target.
            Thread.SpinWait(40);
        }
    }

    /// <summary>
    /// Latest-wins status delivery. The output thread stores the pending
    /// value here (overwriting anything not yet dispatched) and only queues
    /// at most one dispatcher onto the thread pool. DispatchStatus delivers
    /// whatever is pending when it runs.
    /// </summary>
    private void RaiseStatus(double positionSeconds, string timecode, bool isPlaying)
    {
        // Without subscribers there is nothing to queue.
        if (StatusUpdate == null)
        {
            return;
        }

        lock (_statusLock)
        {
            _pendingPosition = positionSeconds;
            _pendingTimecode = timecode;
            _pendingPlaying = isPlaying;

            // A dispatcher is already queued. It will pick up the values just stored, so at most
            // one work item is ever pending.
            if (_statusDispatchInFlight)
            {
                return;
            }

            _statusDispatchInFlight = true;
        }

        // The static lambda passes the engine as state, which avoids a closure allocation per
        // status.
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            ((TimecodeEngine)state!).DispatchStatus();
        }, this);
    }

    private void DispatchStatus()
    {
        double position;
        string timecode;
        bool playing;

        lock (_statusLock)
        {
            position = _pendingPosition;
            timecode = _pendingTimecode;
            playing = _pendingPlaying;
        }

        try
        {
            // The handler runs on a thread-pool thread, not the output thread, so a slow UI cannot
            // stall the pacing.
            StatusUpdate?.Invoke(position, timecode, playing);
        }
        catch
        {
            // UI handler failures must not kill the dispatcher.
        }

        // Allow the next status to queue a new dispatcher.
        lock (_statusLock)
        {
            // Cleared only after delivery. A status raised during the Invoke is stored and waits
            // for the next RaiseStatus to queue a dispatcher.
            _statusDispatchInFlight = false;
        }
    }

    /// <summary>
    /// Stop the output thread and release resources.
    /// </summary>
    public void Dispose() {
        _shouldQuit = true;
        // Cleared directly so the loop leaves the playing path without waiting for _lock.
        _isPlaying = false;
        Wake();

        Thread? thread;
        lock (_threadLock) {
            thread = _outputThread;
        }

        // The join is bounded to 2 seconds. The thread is a background thread, so it cannot keep
        // the process alive.
        thread?.Join(TimeSpan.FromSeconds(2));
        // Wake tolerates the event being disposed here, for calls that arrive after Dispose.
        _wake.Dispose();
    }
}
