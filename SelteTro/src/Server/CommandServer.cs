/*
 * Serves line-delimited JSON commands to MpvSlot players over loopback TCP. An accept thread gives
 * each client its own reader thread, which splits incoming text on LF, parses each line, runs it
 * through Dispatch and writes one reply back to that client. Unsolicited events reach every
 * connected client through Broadcast: EndReached and MediaError come from slot callbacks, and
 * PositionUpdate comes from a 125 ms polling thread. The client list is shared by all these
 * threads under _clientsLock, while each client's WriteLock keeps concurrent replies and events
 * whole on the wire. Port is valid only after Start.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

using SelteTro.Player;

namespace SelteTro.Server;

/// <summary>
/// TCP server where each message is a JSON object followed by a single
/// 0x0A (LF) terminator. Commands are
/// {"command": "...", "requestId": N, "data": {...}}; responses echo requestId
/// with "response" set to the response type name; unsolicited events have
/// "event" set instead.
/// </summary>
internal sealed class CommandServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly MpvSlot[] _slots;
    private readonly Action _shutdown;
    private readonly List<Client> _clients = new();
    private readonly object _clientsLock = new();
    private Thread? _acceptThread;
    private Thread? _positionThread;
    private volatile bool _running;

    public int Port { get; private set; }

    /// <summary>
    /// Slot events are hooked here, before Start, so any slot event raised while no client is
    /// connected reaches an empty list and is dropped.
    /// </summary>
    public CommandServer(int port, MpvSlot[] slots, Action shutdown)
    {
        _slots = slots;
        _shutdown = shutdown;
        _listener = new TcpListener(System.Net.IPAddress.Loopback, port);
        foreach (var s in slots)
        {
            s.EndReached += slot => Broadcast(Event("EndReached",
                new JsonObject { ["slot"] = slot.Index }));
            s.MediaError += (slot, msg) => Broadcast(Event("MediaError",
                new JsonObject { ["slot"] = slot.Index, ["message"] = msg }));
        }
    }

    public void Start()
    {
        _listener.Start();
        // Reads the real bound port, which differs from the requested one when 0 was passed.
        Port = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;
        _running = true;
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "cmd-accept" };
        _positionThread = new Thread(PositionLoop) { IsBackground = true, Name = "cmd-position" };
        _acceptThread.Start();
        _positionThread.Start();
    }

    private void AcceptLoop()
    {
        // Ids only label log lines and thread names; they start at 1 and are never reused.
        int nextId = 1;
        while (_running)
        {
            try
            {
                var tcp = _listener.AcceptTcpClient();
                tcp.NoDelay = true;
                var client = new Client { Tcp = tcp, Stream = tcp.GetStream(), Id = nextId++ };
                lock (_clientsLock) _clients.Add(client);
                Log.Info($"control client {client.Id} connected");
                new Thread(() => ReadLoop(client)) { IsBackground = true, Name = $"cmd-client-{client.Id}" }.Start();
            }
            catch (Exception) when (!_running) { break; }
            catch (Exception e) { Log.Warn("control accept: " + e.Message); }
        }
    }

    private void ReadLoop(Client c)
    {
        var buf = new byte[8192];
        var line = new StringBuilder();
        // One decoder per client keeps a multi-byte UTF-8 character that spans two reads until its
        // last byte arrives.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized with GetMaxCharCount so one full read of 8192 bytes always decodes into this
        // buffer.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
        try
        {
            while (_running)
            {
                int n = c.Stream.Read(buf, 0, buf.Length);
                // A zero-byte read means the peer closed its side, which ends the loop and runs
                // the cleanup in finally.
                if (n <= 0) break;
                var text = chars.AsSpan(0, decoder.GetChars(buf, 0, n, chars, 0));
                // Text is split into lines after each read.
                foreach (var ch in text)
                {
                    if (ch == '\n')
                    {
                        // Trim also drops a trailing CR, so CRLF-terminated lines parse the same,
                        // and blank lines are skipped.
                        var json = line.ToString().Trim();
                        line.Clear();
                        if (json.Length > 0) HandleLine(c, json);
                    }
                    else line.Append(ch);
                }
            }
        }
        catch (Exception e)
        {
            if (_running) Log.Debug($"client {c.Id} read ended: {e.Message}");
        }
        finally
        {
            // Runs on both a normal close and a read error, so a client is removed from broadcasts
            // exactly when its reader stops.
            lock (_clientsLock) _clients.Remove(c);
            try { c.Tcp.Close(); } catch { }
            Log.Info($"control client {c.Id} disconnected");
        }
    }

    private void Send(Client c, JsonObject msg)
    {
        // The text is built before taking the lock, so the lock covers only the write itself.
        var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString() + "\n");
        lock (c.WriteLock)
        {
            // A failed write is only logged; the client stays in the list until its own read loop
            // ends and removes it.
            try { c.Stream.Write(bytes, 0, bytes.Length); c.Stream.Flush(); }
            catch (Exception e) { Log.Debug($"client {c.Id} write failed: {e.Message}"); }
        }
    }

    private void Broadcast(JsonObject msg)
    {
        Client[] snapshot;
        // Sends happen on a copy outside _clientsLock, so a slow client does not hold up accepts,
        // disconnects or the position loop's client check.
        lock (_clientsLock) snapshot = _clients.ToArray();
        foreach (var c in snapshot) Send(c, msg);
    }

    private static JsonObject Ok(string responseType, int requestId, JsonObject? data = null) => new()
    {
        ["response"] = responseType,
        ["requestId"] = requestId,
        ["success"] = true,
        ["data"] = data ?? new JsonObject(),
    };

    /// <summary>
    /// Unlike Ok, the response field carries the command name, so a failed LoadMedia answers
    /// "LoadMedia" while a successful one answers "MediaLoaded".
    /// </summary>
    private static JsonObject Fail(string commandType, int requestId, string error) => new()
    {
        ["response"] = commandType,
        ["requestId"] = requestId,
        ["success"] = false,
        ["error"] = error,
    };

    private static JsonObject Event(string eventType, JsonObject data) => new()
    {
        ["event"] = eventType,
        ["data"] = data,
    };

    private void HandleLine(Client c, string text)
    {
        JsonObject? req;
        // Valid JSON that is not an object, such as "[1]" or "5", becomes null through the cast
        // and gets the "not a JSON object" reply; requestId 0 is used because none could be read.
        try { req = JsonNode.Parse(text) as JsonObject; }
        catch (Exception e) { Send(c, Fail("?", 0, "bad JSON: " + e.Message)); return; }
        if (req == null) { Send(c, Fail("?", 0, "not a JSON object")); return; }

        var command = req["command"]?.GetValue<string>() ?? "";
        // A missing requestId becomes 0 and a missing data object becomes empty, so commands that
        // need no data can omit it.
        int requestId = req["requestId"]?.GetValue<int>() ?? 0;
        var data = req["data"] as JsonObject ?? new JsonObject();

        JsonObject response;
        // Any exception from Dispatch, such as a bad slot, a missing path or an unknown command,
        // becomes a success=false reply carrying its message.
        try { response = Dispatch(command, requestId, data); }
        catch (Exception e)
        {
            Log.Warn($"{command} (req {requestId}) failed: {e.Message}");
            response = Fail(command, requestId, e.Message);
        }
        Send(c, response);

        // The reply is written before shutdown is signalled, so the client receives ShuttingDown
        // before the main thread begins disposing the servers.
        if (command == "Shutdown")
            ThreadPool.QueueUserWorkItem(_ => _shutdown());
    }

    private MpvSlot Slot(JsonObject data)
    {
        // A missing slot becomes -1 and is rejected; with four slots, slot 4 fails with "slot must
        // be 0..3".
        int idx = data["slot"]?.GetValue<int>() ?? -1;
        if (idx < 0 || idx >= _slots.Length) throw new ArgumentException($"slot must be 0..{_slots.Length - 1}");
        return _slots[idx];
    }

    // Tolerant numeric reads: accept either JSON numbers or numeric strings.
    private static double Dbl(JsonObject data, string key, double dflt = 0)
    {
        var n = data[key];
        if (n == null) return dflt;
        // A string node makes GetValue<double> throw, so "1.5" falls through to the parse and
        // yields 1.5; a value that is neither a number nor a numeric string returns the default.
        try { return n.GetValue<double>(); } catch { }
        try { return double.Parse(n.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture); } catch { }
        return dflt;
    }

    private static long Lng(JsonObject data, string key, long dflt = 0)
    {
        var n = data[key];
        if (n == null) return dflt;
        try { return n.GetValue<long>(); } catch { }
        // A fractional number fails the long read and is truncated here, so 3.7 gives 3; a long
        // keeps window handles that do not fit in an int.
        try { return (long)n.GetValue<double>(); } catch { }
        try { return long.Parse(n.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture); } catch { }
        return dflt;
    }

    private JsonObject Dispatch(string command, int requestId, JsonObject data)
    {
        switch (command)
        {
            case "Ping":
                return Ok("Pong", requestId);

            case "LoadMedia":
            {
                var slot = Slot(data);
                var path = data["path"]?.GetValue<string>()
                    ?? throw new ArgumentException("path required");
                // A missing or unreadable startSeconds starts at 0.
                double start = Dbl(data, "startSeconds");
                Log.Info($"LoadMedia slot {slot.Index}: {path}");
                slot.Load(path, start);
                // Duration, fps and size are read from the slot right after Load returns and
                // reported with the reply.
                return Ok("MediaLoaded", requestId, new JsonObject
                {
                    ["slot"] = slot.Index,
                    ["durationSeconds"] = slot.DurationSeconds,
                    ["fps"] = slot.Fps,
                    ["width"] = slot.Width,
                    ["height"] = slot.Height,
                });
            }

            case "ClearSlot":
            {
                var slot = Slot(data);
                slot.Clear();
                return Ok("SlotCleared", requestId, new JsonObject { ["slot"] = slot.Index });
            }

            case "ClearAll":
                foreach (var s in _slots) s.Clear();
                return Ok("AllCleared", requestId);

            case "SetWindow":
            {
                var slot = Slot(data);
                long hwnd = Lng(data, "hwnd");
                Log.Info($"SetWindow slot {slot.Index}: hwnd={hwnd}");
                slot.SetWindow(hwnd);
                return Ok("WindowSet", requestId, new JsonObject { ["slot"] = slot.Index });
            }

            case "Play":
            {
                var slot = Slot(data);
                slot.Play();
                return Ok("PlaybackStarted", requestId, new JsonObject { ["slot"] = slot.Index });
            }

            case "Pause":
            {
                var slot = Slot(data);
                slot.Pause();
                return Ok("PlaybackPaused", requestId, new JsonObject { ["slot"] = slot.Index });
            }

            case "Stop":
            {
                var slot = Slot(data);
                slot.Stop();
                return Ok("PlaybackStopped", requestId, new JsonObject { ["slot"] = slot.Index });
            }

            case "Seek":
            {
                var slot = Slot(data);
                double pos = Dbl(data, "positionSeconds");
                slot.Seek(pos);
                return Ok("SeekCompleted", requestId, new JsonObject
                {
                    ["slot"] = slot.Index,
                    ["positionSeconds"] = pos,
                });
            }

            case "SetRate":
            {
                var slot = Slot(data);
                // A missing or unreadable rate falls back to 1.0 rather than 0.
                double rate = Dbl(data, "rate", 1.0);
                slot.SetRate(rate);
                return Ok("RateSet", requestId, new JsonObject { ["slot"] = slot.Index, ["rate"] = rate });
            }

            case "GetPosition":
            {
                var slot = Slot(data);
                return Ok("CurrentPosition", requestId, new JsonObject
                {
                    ["slot"] = slot.Index,
                    ["positionSeconds"] = slot.GetTimePos(),
                    ["isPlaying"] = slot.IsPlaying(),
                    ["rate"] = slot.GetRate(),
                    ["durationSeconds"] = slot.DurationSeconds,
                });
            }

            case "GetPositionAll":
            {
                // Two parallel arrays, where element i of each belongs to slot i.
                var positions = new JsonArray();
                var playing = new JsonArray();
                foreach (var s in _slots)
                {
                    positions.Add(s.GetTimePos());
                    playing.Add(s.IsPlaying());
                }
                return Ok("CurrentPositionAll", requestId, new JsonObject
                {
                    ["positions"] = positions,
                    ["playing"] = playing,
                });
            }

            case "Shutdown":
                // Only the reply is built here; HandleLine fires the shutdown callback after
                // sending it.
                return Ok("ShuttingDown", requestId);

            default:
                throw new ArgumentException("unknown command: " + command);
        }
    }

    private void PositionLoop()
    {
        while (_running)
        {
            // About eight updates a second for each slot that has media; when no client is
            // connected, slots are not polled at all.
            Thread.Sleep(125);
            bool anyClient;
            lock (_clientsLock) anyClient = _clients.Count > 0;
            if (!anyClient) continue;
            foreach (var s in _slots)
            {
                if (!s.HasMedia) continue;
                Broadcast(Event("PositionUpdate", new JsonObject
                {
                    ["slot"] = s.Index,
                    ["positionSeconds"] = s.GetTimePos(),
                    ["isPlaying"] = s.IsPlaying(),
                }));
            }
        }
    }

    public void Dispose()
    {
        // _running is cleared before Stop so the accept loop's resulting exception takes the break
        // path, and closing each socket makes its reader's blocking Read return and exit.
        _running = false;
        try { _listener.Stop(); } catch { }
        lock (_clientsLock)
        {
            foreach (var c in _clients) { try { c.Tcp.Close(); } catch { } }
            _clients.Clear();
        }
    }

    /// <summary>
    /// Per-connection state; WriteLock is separate from _clientsLock so writing to one client never
    /// blocks changes to the list.
    /// </summary>
    private sealed class Client
    {
        public System.Net.Sockets.TcpClient Tcp = null!;
        public System.Net.Sockets.NetworkStream Stream = null!;
        public int Id;
        public readonly object WriteLock = new();
    }
}
