using System.Net;
using System.Net.Sockets;

using SelteTro.Player;

namespace SelteTro.Server;

/// <summary>
/// Pushes the 4 slot clocks over raw TCP every 16 ms to any client that
/// connects. Pure binary telemetry, no JSON:
///
///   push (server -> client), while at least one slot has media:
///     32 bytes: four doubles, one per slot
///               (-1.0 => that slot has no media)
///
/// Values are the slots' current <c>time-pos</c> reads.
/// </summary>
internal sealed class ClockServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Func<MpvSlot[]> _slots;
    private readonly List<TcpClient> _clients = new();
    private readonly object _lock = new();
    private Thread? _acceptThread;
    private Thread? _tickThread;
    private volatile bool _running;

    public int Port { get; private set; }

    public ClockServer(int port, Func<MpvSlot[]> slots)
    {
        _slots = slots;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _running = true;
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "clock-accept" };
        _tickThread = new Thread(TickLoop) { IsBackground = true, Name = "clock-tick" };
        _acceptThread.Start();
        _tickThread.Start();
    }

    private void AcceptLoop()
    {
        while (_running)
        {
            try
            {
                var c = _listener.AcceptTcpClient();
                c.NoDelay = true;
                // A client that stops reading fails its write after this, instead of blocking the
                // tick under the lock; the tick loop then drops it.
                c.SendTimeout = 1000;
                lock (_lock) _clients.Add(c);
                Log.Info($"clock client connected ({_clients.Count})");
            }
            catch (Exception) when (!_running) { break; }
            catch (Exception e) { Log.Warn("clock accept: " + e.Message); }
        }
    }

    private void TickLoop()
    {
        var buf = new byte[32];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long next = 0;
        while (_running)
        {
            // The deadline grows by a fixed 16 ms from the stopwatch start rather than from the
            // last wake-up. Late wake-ups therefore do not push later ticks back.
            next += 16; // absolute schedule: no drift accumulation
            long sleep = next - sw.ElapsedMilliseconds;
            if (sleep > 0) Thread.Sleep((int)sleep);
            else if (sleep < -200) next = sw.ElapsedMilliseconds; // fell far behind: resync

            var slots = _slots();
            bool anyMedia = false;
            for (int i = 0; i < 4; i++)
            {
                double t = -1;
                // Slots past the end of the array, or with no media, send -1.0. The frame
                // therefore always holds exactly four values.
                if (i < slots.Length && slots[i].HasMedia)
                {
                    t = slots[i].GetTimePos();
                    anyMedia = true;
                }
                // Doubles are written in machine byte order, which is usually little-endian. Slot
                // i fills bytes i*8 to i*8+7.
                BitConverter.TryWriteBytes(buf.AsSpan(i * 8, 8), t);
            }
            // When no slot has media, nothing is sent at all, so clients get no frames rather than
            // a frame of four -1 values.
            if (!anyMedia) continue;

            lock (_lock)
            {
                List<TcpClient>? dead = null;
                foreach (var c in _clients)
                {
                    // This write blocks while the lock is held, for at most the client's send
                    // timeout (set at accept).
                    try { c.GetStream().Write(buf, 0, buf.Length); }
                    catch { (dead ??= new()).Add(c); }
                }
                if (dead != null)
                    foreach (var c in dead)
                    {
                        _clients.Remove(c);
                        try { c.Close(); } catch { }
                    }
            }
        }
    }

    public void Dispose()
    {
        // The flag is cleared before the listener stops. That way the accept exception this causes
        // is taken as shutdown and is not logged.
        _running = false;
        try { _listener.Stop(); } catch { }
        lock (_lock)
        {
            foreach (var c in _clients) { try { c.Close(); } catch { } }
            _clients.Clear();
        }
    }
}
