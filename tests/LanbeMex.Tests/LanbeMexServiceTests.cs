using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace LanbeMex.Tests;

/// <summary>
/// Runs the built LanbeMex on port 0, as its launcher does, and talks to it over TCP.
/// </summary>
public sealed class LanbeMexProcess : IDisposable
{
    public Process Process { get; }
    public int Port { get; }
    private readonly TcpClient _tcp;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private long _nextId = 1;

    public LanbeMexProcess(params string[] extraArgs)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.sln")))
            dir = Path.GetDirectoryName(dir)!;
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var psi = new ProcessStartInfo(Path.Combine(dir, "LanbeMex", "bin", config, "net10.0", "LanbeMex"))
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        // --port 0 lets the OS pick the port. The service reports it on stderr as "PORT:<n>".
        foreach (var a in new[] { "--port", "0" }.Concat(extraArgs)) psi.ArgumentList.Add(a);
        Process = Process.Start(psi)!;
        // Stdout is drained so the service never blocks writing to it.
        Process.StandardOutput.ReadToEndAsync();
        string? line;
        // If the process exits before announcing its port, line ends as null and the assert fails.
        while ((line = Process.StandardError.ReadLine()) != null && !line.StartsWith("PORT:")) { }
        Assert.NotNull(line);
        Port = int.Parse(line!.Substring(5));
        // The rest of stderr is drained for the same reason as stdout.
        Process.StandardError.ReadToEndAsync();
        _tcp = new TcpClient();
        _tcp.Connect(IPAddress.Loopback, Port);
        _reader = new StreamReader(_tcp.GetStream());
        // Messages are newline-delimited JSON. AutoFlush sends each command as soon as its line is
        // written.
        _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true };
    }

    public void SendRaw(string line) => _writer.WriteLine(line);

    public JsonObject ReadMessage()
    {
        var read = _reader.ReadLineAsync();
        Assert.True(read.Wait(TimeSpan.FromSeconds(5)), "no message within 5 s");
        return JsonNode.Parse(read.Result!)!.AsObject();
    }

    /// <summary>Sends a command and returns its reply, skipping events.</summary>
    public JsonObject Send(string command, JsonObject? data = null)
    {
        // Ids start at 1, so they never clash with the requestId 0 given to unparsable input.
        var id = _nextId++;
        var cmd = new JsonObject { ["command"] = command, ["requestId"] = id };
        if (data != null) cmd["data"] = data;
        SendRaw(cmd.ToJsonString());
        while (true)
        {
            var msg = ReadMessage();
            // Messages without "response" are events such as StatusUpdate and are skipped. The
            // reply must carry the id that was sent.
            if (msg["response"] != null)
            {
                Assert.Equal(id, (long)msg["requestId"]!);
                return msg;
            }
        }
    }

    public bool WaitForExit(int ms = 5000) => Process.WaitForExit(ms);

    public void Dispose()
    {
        _tcp.Dispose();
        if (!Process.HasExited) Process.Kill(true);
        Process.Dispose();
    }
}

public class LanbeMexServiceTests
{
    private static JsonObject ArtNetConfig(double frameRate, int port) => new()
    {
        ["frameRate"] = frameRate,
        ["artnet"] = new JsonObject { ["enabled"] = true, ["destinationIP"] = "127.0.0.1", ["port"] = port },
    };

    [Fact]
    public void Shutdown_command_answers_and_process_exits_zero()
    {
        using var svc = new LanbeMexProcess();
        var reply = svc.Send("Shutdown");
        Assert.Equal("ShuttingDown", (string)reply["response"]!);
        Assert.True((bool)reply["success"]!);
        Assert.True(svc.WaitForExit());
        Assert.Equal(0, svc.Process.ExitCode);
    }

    [Fact]
    public void Sigterm_and_ended_host_stop_the_service()
    {
        using (var svc = new LanbeMexProcess())
        {
            // SIGTERM through the kill command must stop the service with exit code 0.
            Process.Start("kill", $"-TERM {svc.Process.Id}")!.WaitForExit();
            Assert.True(svc.WaitForExit());
            Assert.Equal(0, svc.Process.ExitCode);
        }

        using var host = Process.Start("sleep", "30")!;
        // With --host-pid, the service stays up while that process lives (still running after 1.5
        // s) and exits 0 within 6 s after it ends.
        using var watched = new LanbeMexProcess("--host-pid", host.Id.ToString());
        Assert.False(watched.WaitForExit(1500));
        host.Kill();
        Assert.True(watched.WaitForExit(6000));
        Assert.Equal(0, watched.Process.ExitCode);
    }

    [Fact]
    public void Transport_commands_drive_status()
    {
        using var svc = new LanbeMexProcess();
        var configured = svc.Send("Configure", new JsonObject { ["frameRate"] = 25 });
        Assert.True((bool)configured["success"]!);

        Assert.Equal("PlaybackStarted", (string)svc.Send("Play", new JsonObject { ["positionSeconds"] = 3600 })["response"]!);
        Thread.Sleep(300);
        var status = svc.Send("GetStatus")["data"]!;
        Assert.True((bool)status["isPlaying"]!);
        Assert.StartsWith("01:00:00:", (string)status["timecode"]!);
        // The position advances in real time after Play.
        Assert.True((double)status["positionSeconds"]! > 3600.2);

        var paused = svc.Send("Pause");
        Assert.Equal("PlaybackPaused", (string)paused["response"]!);
        var pausedAt = (double)paused["data"]!["lastPositionSeconds"]!;
        Thread.Sleep(200);
        status = svc.Send("GetStatus")["data"]!;
        Assert.False((bool)status["isPlaying"]!);
        // While paused, the position stays exactly where Pause left it.
        Assert.Equal(pausedAt, (double)status["positionSeconds"]!);

        Assert.Equal("SeekCompleted", (string)svc.Send("Seek", new JsonObject { ["positionSeconds"] = 7322.5 })["response"]!);
        // 7322.5 s at 25 fps: 7322 s is 2 h 2 min 2 s, and 0.5 s × 25 gives frame 12.
        Assert.Equal("02:02:02:12", (string)svc.Send("GetStatus")["data"]!["timecode"]!);

        Assert.Equal("PlaybackStopped", (string)svc.Send("Stop")["response"]!);
        status = svc.Send("GetStatus")["data"]!;
        // Stop resets the position to zero.
        Assert.Equal(0.0, (double)status["positionSeconds"]!);
    }

    [Fact]
    public void Bad_commands_are_refused()
    {
        using var svc = new LanbeMexProcess();
        // An unsupported rate still answers "Configured", but with success false.
        var badRate = svc.Send("Configure", new JsonObject { ["frameRate"] = 23.5 });
        Assert.Equal("Configured", (string)badRate["response"]!);
        Assert.False((bool)badRate["success"]!);
        Assert.Contains("Unsupported frame rate", (string)badRate["error"]!);

        var unknown = svc.Send("Rewind");
        Assert.Equal("Error", (string)unknown["response"]!);
        Assert.Contains("Unknown command", (string)unknown["error"]!);

        svc.SendRaw("{not json");
        var invalid = svc.ReadMessage();
        Assert.Equal("Error", (string)invalid["response"]!);
        // Unparsable input has no id to echo, so the reply uses requestId 0.
        Assert.Equal(0, (long)invalid["requestId"]!);
    }

    [Theory]
    [InlineData(25.0, 3723.0, 1, 2, 3, 1)]     // 01:02:03:00 at 25 fps
    [InlineData(29.97, 600.0, 0, 10, 0, 2)]    // 17982 real frames = 00:10:00;00 in drop-frame counting
    public void ArtNet_timecode_packets_carry_the_played_timecode(double rate, double position, int h, int m, int s, int type)
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        using var svc = new LanbeMexProcess();
        var configured = svc.Send("Configure", ArtNetConfig(rate, port));
        Assert.True((bool)configured["success"]!);
        Assert.Equal($"127.0.0.1:{port}", (string)configured["data"]!["artnetDestination"]!);

        svc.Send("Play", new JsonObject { ["positionSeconds"] = position });
        // Receive throws if no packet arrives within 3 s.
        listener.Client.ReceiveTimeout = 3000;
        IPEndPoint? from = null;
        var packet = listener.Receive(ref from);

        // ArtTimeCode packet: "Art-Net\0", OpCode 0x9700 little-endian, frames at 14, then
        // seconds, minutes, hours and type. Type 1 is 25 fps (EBU), type 2 is 29.97 drop-frame.
        Assert.Equal(19, packet.Length);
        Assert.Equal("Art-Net\0", System.Text.Encoding.ASCII.GetString(packet, 0, 8));
        Assert.Equal(new byte[] { 0x00, 0x97 }, packet[8..10]);
        // The first packet arrives a few frames after Play, so the frame count is still low.
        Assert.InRange(packet[14], 0, 5);
        Assert.Equal(new[] { s, m, h, type }, new int[] { packet[15], packet[16], packet[17], packet[18] });
        svc.Send("Stop");
    }

    [Fact]
    public void Status_events_arrive_while_playing()
    {
        using var svc = new LanbeMexProcess();
        svc.Send("Configure", new JsonObject { ["frameRate"] = 30 });
        svc.Send("Play", new JsonObject { ["positionSeconds"] = 10 });
        var events = new List<JsonObject>();
        while (events.Count < 3)
        {
            var msg = svc.ReadMessage();
            // Replies and events interleave on one connection; only StatusUpdate events are
            // counted.
            if ((string?)msg["event"] == "StatusUpdate") events.Add(msg);
        }
        Assert.All(events, e => Assert.True((bool)e["data"]!["isPlaying"]!));
        Assert.StartsWith("00:00:1", (string)events[^1]["data"]!["timecode"]!);
        Assert.True((double)events[^1]["data"]!["positionSeconds"]! > (double)events[0]["data"]!["positionSeconds"]!);
    }

    [Fact]
    public void Device_lists_answer_and_mtc_is_refused_on_this_platform()
    {
        using var svc = new LanbeMexProcess();
        var midi = svc.Send("GetMidiDevices");
        Assert.Equal("MidiDeviceList", (string)midi["response"]!);
        // No MIDI devices are listed here.
        Assert.Equal(0, (int)midi["data"]!["deviceCount"]!);

        var nets = svc.Send("GetNetworkInterfaces");
        Assert.Equal("NetworkInterfaceList", (string)nets["response"]!);
        // The listed up interfaces must match the OS's non-loopback, up IPv4 addresses, compared
        // without regard to order.
        var upAddresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.OperationalStatus == OperationalStatus.Up)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString()).Order();
        var listed = ((JsonArray)nets["data"]!["interfaces"]!).Where(i => (bool)i!["isUp"]!).Select(i => (string)i!["ipAddress"]!).Order();
        Assert.Equal(upAddresses, listed);

        var mtc = svc.Send("Configure", new JsonObject
        {
            ["frameRate"] = 25,
            ["mtc"] = new JsonObject { ["enabled"] = true, ["midiDeviceId"] = "0" },
        });
        Assert.False((bool)mtc["success"]!);
        Assert.Equal("MIDI is only supported on macOS and Windows.", (string)mtc["error"]!);
    }
}
