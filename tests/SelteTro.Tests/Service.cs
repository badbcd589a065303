/*
 * Starts the built SelteTro as a child process, reads its two ports from the lines it prints, and
 * opens one line-based JSON control connection. Each request carries an increasing requestId that
 * the response must echo. Any message without a response field that arrives meanwhile is buffered
 * in order for WaitEvent. Dispose closes the connection and kills the process tree if it is still
 * running.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;

namespace SelteTro.Tests;

/// <summary>
/// The built SelteTro started as a user starts it (<c>--port 0 --clock-port 0</c>), with one
/// control connection. Events read while waiting for a response are kept for WaitEvent.
/// </summary>
internal sealed class Service : IDisposable
{
    public readonly Process Proc;
    public readonly int Port, ClockPort;
    /// <summary>
    /// The process's error handler fills this list on another thread, so readers lock it.
    /// </summary>
    public readonly List<string> Stderr = new();

    private readonly TcpClient _tcp;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly List<JsonObject> _events = new();
    /// <summary>
    /// Incremented before each request, so the first request carries id 1.
    /// </summary>
    private int _requestId;

    public Service(params string[] extraArgs)
    {
        var psi = new ProcessStartInfo(ProgramPath())
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The ports in use are read back from the program's output below, not taken from these
        // arguments.
        foreach (var a in new[] { "--port", "0", "--clock-port", "0" }.Concat(extraArgs))
            psi.ArgumentList.Add(a);
        Proc = Process.Start(psi)!;
        // Stderr is drained as it arrives, so a full pipe cannot stall the program, and it
        // supplies the error text if startup fails.
        Proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Stderr) Stderr.Add(e.Data); };
        Proc.BeginErrorReadLine();
        try
        {
            var ports = new Dictionary<string, int>();
            // Runs on a task so the wait below can give up after 15 s; a line such as PORT:41234
            // sets ports["PORT"] to 41234, other lines are skipped, and reading stops once both
            // ports are known or the output ends.
            var read = Task.Run(() =>
            {
                string? line;
                while (ports.Count < 2 && (line = Proc.StandardOutput.ReadLine()) != null)
                {
                    var parts = line.Split(':');
                    if (parts.Length == 2 && parts[0] is "PORT" or "CLOCK_PORT") ports[parts[0]] = int.Parse(parts[1]);
                }
            });
            // Output that ends before both ports are printed also leaves Count below 2 and fails
            // here.
            if (!read.Wait(15000) || ports.Count < 2)
                throw new InvalidOperationException("SelteTro printed no ports; stderr: " + string.Join("\n", Stderr));
            Port = ports["PORT"];
            ClockPort = ports["CLOCK_PORT"];
            _tcp = new TcpClient("127.0.0.1", Port);
            var stream = _tcp.GetStream();
            // If the service goes silent, ReadLine throws after 15 s instead of blocking.
            stream.ReadTimeout = 15000;
            _reader = new StreamReader(stream);
            // AutoFlush sends each request at once; the protocol carries one JSON message per
            // newline-terminated line.
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }
        catch
        {
            // Kills the started process before rethrowing; _tcp may still be null at this point.
            Dispose();
            throw;
        }
    }

    /// <summary>The program in the part's own output folder, of the test assembly's configuration.</summary>
    private static string ProgramPath()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent!;
        var config = typeof(Service).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        return Path.Combine(dir.FullName, "SelteTro", "bin", config, "net10.0", "SelteTro");
    }

    /// <summary>Sends one line and returns the next response, keeping the events before it.</summary>
    public JsonObject SendLine(string line)
    {
        _writer.WriteLine(line);
        while (true)
        {
            var msg = Next();
            // A message with a response field ends the wait; every other message is an event and
            // is buffered in arrival order.
            if (msg["response"] != null) return msg;
            _events.Add(msg);
        }
    }

    public JsonObject Request(string command, JsonObject? data = null)
    {
        var id = ++_requestId;
        var req = new JsonObject { ["command"] = command, ["requestId"] = id, ["data"] = data ?? new JsonObject() };
        var resp = SendLine(req.ToJsonString());
        // The echoed id must match, so a stray or late response fails the test.
        Assert.Equal(id, (int)resp["requestId"]!);
        return resp;
    }

    /// <summary>Request that must succeed; returns its data.</summary>
    public JsonObject Ok(string command, JsonObject? data = null)
    {
        var resp = Request(command, data);
        Assert.True((bool)resp["success"]!, resp.ToJsonString());
        return resp["data"]!.AsObject();
    }

    public JsonObject WaitEvent(string name, Func<JsonObject, bool> match, int timeoutMs = 10000)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        // Buffered events are scanned first, and another message is read only once all of them
        // have been seen. The deadline is checked just before each read, and the read itself can
        // block up to the 15 s timeout.
        for (int seen = 0; ; seen++)
        {
            if (seen == _events.Count)
            {
                Assert.True(Environment.TickCount64 < deadline, $"no {name} event in {timeoutMs} ms");
                _events.Add(Next());
            }
            var e = _events[seen];
            if ((string?)e["event"] == name && match(e["data"]!.AsObject()))
            {
                // The match is removed so a later wait cannot return it again; events that did not
                // match stay buffered for later waits.
                _events.RemoveAt(seen);
                return e;
            }
        }
    }

    private JsonObject Next() =>
        JsonNode.Parse(_reader.ReadLine() ?? throw new EndOfStreamException("control connection closed"))!.AsObject();

    public void Dispose()
    {
        _tcp?.Dispose();
        // The connection is closed first; the process and its children are killed only if they are
        // still running.
        if (!Proc.HasExited)
        {
            Proc.Kill(entireProcessTree: true);
            Proc.WaitForExit();
        }
        Proc.Dispose();
    }
}
