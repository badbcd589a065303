/*
 * Drives a running SelteTro through Service: JSON commands and events on the control connection,
 * and a binary position feed on the clock port. Each test generates its clips with the ffmpeg CLI
 * in a temporary folder that Dispose removes. The tests load media into slots 0 to 3, move and
 * read positions, and check the answers to bad input, a failed load and the end of the host
 * process.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace SelteTro.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own temporary folder.
/// </summary>
public sealed class SelteTroTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("seltetro-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A test-pattern clip made with the FFmpeg 7.1 CLI.</summary>
    private string Clip(string name, string size, int rate, int seconds)
    {
        var path = Path.Combine(_dir, name);
        var psi = new ProcessStartInfo("/opt/ffmpeg-7.1/bin/ffmpeg") { RedirectStandardError = true };
        // -y lets ffmpeg overwrite an existing file, and ArgumentList passes each argument without
        // quoting.
        foreach (var a in new[] { "-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc=size={size}:rate={rate}",
                     "-t", seconds.ToString(), "-pix_fmt", "yuv420p", path })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is read to the end before waiting, so a full pipe cannot stall ffmpeg; on failure
        // the text becomes the assert message.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    /// <summary>
    /// Builds a command's data object from the slot plus at most one more field; for example,
    /// Slot(0, "path", p) gives slot 0 and path p, and a null key adds nothing.
    /// </summary>
    private static JsonObject Slot(int slot, string? key = null, JsonNode? value = null)
    {
        var data = new JsonObject { ["slot"] = slot };
        if (key != null) data[key] = value;
        return data;
    }

    private static double Pos(Service s, int slot) => (double)s.Ok("GetPosition", Slot(slot))["positionSeconds"]!;

    /// <summary>
    /// Returns one value per slot, in slot order; a slot without media reads -1.
    /// </summary>
    private static double[] Positions(Service s) =>
        s.Ok("GetPositionAll")["positions"]!.AsArray().Select(n => (double)n!).ToArray();

    /// <summary>Polls until the position is near <paramref name="expected"/>; seeks land asynchronously.</summary>
    private static void WaitPos(Service s, int slot, double expected)
    {
        // Polls every 50 ms for up to 5 s; after the deadline the last position read still goes to
        // InRange, which reports it in the failure.
        var deadline = Environment.TickCount64 + 5000;
        double pos;
        while (Math.Abs((pos = Pos(s, slot)) - expected) > 0.05 && Environment.TickCount64 < deadline) Thread.Sleep(50);
        Assert.InRange(pos, expected - 0.05, expected + 0.05);
    }

    [Fact]
    public void StartPrintsPortsAnswersPingAndShutsDown()
    {
        using var s = new Service();
        Assert.Equal("Pong", (string?)s.Request("Ping")["response"]);
        // The ports go to stderr too.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            // The process's error handler fills Stderr on another thread, so the list is read
            // under the same lock the handler takes.
            lock (s.Stderr) return s.Stderr.Contains($"PORT:{s.Port}") && s.Stderr.Contains($"CLOCK_PORT:{s.ClockPort}");
        }, 5000));

        var bye = s.Request("Shutdown");
        Assert.Equal("ShuttingDown", (string?)bye["response"]);
        Assert.True((bool)bye["success"]!);
        // Shutdown must end the process within 10 s with exit code 0.
        Assert.True(s.Proc.WaitForExit(10000));
        Assert.Equal(0, s.Proc.ExitCode);
    }

    [Fact]
    public void HostPidEndingStopsTheService()
    {
        // A sleep process supplies a pid that stays alive for 60 s unless it is killed.
        using var host = Process.Start("sleep", "60");
        try
        {
            using var s = new Service("--host-pid", host.Id.ToString());
            // One host check (every 2 s) passes while the host lives.
            Assert.False(s.Proc.WaitForExit(2500));
            host.Kill();
            host.WaitForExit();
            // The service then has up to 10 s, which spans several 2 s checks, to notice and exit
            // with 0.
            Assert.True(s.Proc.WaitForExit(10000));
            Assert.Equal(0, s.Proc.ExitCode);
        }
        finally
        {
            // Kills the host if an assert failed before the kill above.
            if (!host.HasExited) host.Kill();
        }
    }

    [Fact]
    public void LoadMediaReportsTheClipAndReplacesALoadedOne()
    {
        // The two clips differ in size, rate and length, so each reported field shows which clip
        // is loaded.
        var first = Clip("first.mp4", "320x240", 25, 3);
        var second = Clip("second.mp4", "160x120", 30, 2);
        using var s = new Service();

        var info = s.Ok("LoadMedia", Slot(0, "path", first));
        Assert.Equal(0, (int)info["slot"]!);
        Assert.Equal(3.0, (double)info["durationSeconds"]!, 0.1);
        Assert.Equal(25.0, (double)info["fps"]!, 0.01);
        Assert.Equal(320, (long)info["width"]!);
        Assert.Equal(240, (long)info["height"]!);

        info = s.Ok("LoadMedia", Slot(0, "path", second));
        Assert.Equal(2.0, (double)info["durationSeconds"]!, 0.1);
        Assert.Equal(30.0, (double)info["fps"]!, 0.01);
        Assert.Equal(160, (long)info["width"]!);
        Assert.Equal(120, (long)info["height"]!);

        // A missing file fails and leaves the loaded clip in place.
        var missing = s.Request("LoadMedia", Slot(0, "path", Path.Combine(_dir, "missing.mp4")));
        Assert.Equal("LoadMedia", (string?)missing["response"]);
        Assert.False((bool)missing["success"]!);
        Assert.Contains("not found", (string?)missing["error"]);
        // A duration of 2 s is the second clip's, so the failed load did not replace it, and its
        // position is still 0.
        var pos = s.Ok("GetPosition", Slot(0));
        Assert.Equal(2.0, (double)pos["durationSeconds"]!, 0.1);
        Assert.Equal(0.0, (double)pos["positionSeconds"]!, 0.05);
    }

    [Fact]
    public void LoadMediaOfAFileMpvCannotOpenFailsWithMediaError()
    {
        var junk = Path.Combine(_dir, "junk.mp4");
        // The file exists, so the not-found check passes and the failure has to come from
        // playback.
        File.WriteAllBytes(junk, new byte[4096]);
        using var s = new Service();

        var resp = s.Request("LoadMedia", Slot(1, "path", junk));
        Assert.False((bool)resp["success"]!);
        Assert.StartsWith("mpv could not play the file", (string?)resp["error"]);
        // The failure also arrives as a MediaError event for slot 1, and the slot is left empty,
        // reading -1.
        s.WaitEvent("MediaError", d => (int)d["slot"]! == 1);
        Assert.Equal(-1.0, Positions(s)[1]);
    }

    [Fact]
    public void PlaybackCommandsMoveThePositionAndReportEvents()
    {
        var clip = Clip("clip.mp4", "320x240", 25, 3);
        using var s = new Service();
        s.Ok("LoadMedia", Slot(2, "path", clip));

        Assert.Equal(2, (int)s.Ok("Play", Slot(2))["slot"]!);
        // Waits for a position event that shows slot 2 playing and past 0.2 s, so playback has
        // really started.
        s.WaitEvent("PositionUpdate", d => (int)d["slot"]! == 2 && (bool)d["isPlaying"]! && (double)d["positionSeconds"]! > 0.2);

        s.Ok("Pause", Slot(2));
        var paused = s.Ok("GetPosition", Slot(2));
        Assert.False((bool)paused["isPlaying"]!);
        Thread.Sleep(300);
        // The comparison is exact: a paused slot must not move at all in 300 ms.
        Assert.Equal((double)paused["positionSeconds"]!, Pos(s, 2));

        // The Seek response echoes the requested 1.5 at once, and WaitPos then waits for the
        // player to arrive there.
        Assert.Equal(1.5, (double)s.Ok("Seek", Slot(2, "positionSeconds", 1.5))["positionSeconds"]!);
        WaitPos(s, 2, 1.5);

        // The rate is clamped to 0.1..4.
        s.Ok("SetRate", Slot(2, "rate", 8));
        // Asked for 8, the slot reports 4.
        Assert.Equal(4.0, (double)s.Ok("GetPosition", Slot(2))["rate"]!);

        s.Ok("Play", Slot(2));
        // At rate 4, the remaining 1.5 s of the 3 s clip plays in about 0.4 s.
        s.WaitEvent("EndReached", d => (int)d["slot"]! == 2);
        var all = s.Ok("GetPositionAll");
        // Slots 0, 1 and 3 were never loaded, so they read -1.
        Assert.Equal(new[] { -1.0, -1.0, -1.0 }, new[] { 0, 1, 3 }.Select(i => (double)all["positions"]![i]!));
        Assert.InRange((double)all["positions"]![2]!, 2.8, 3.0);
        Assert.False((bool)all["playing"]![2]!);

        s.Ok("Stop", Slot(2));
        // Stop returns the position to 0 and leaves the slot not playing.
        WaitPos(s, 2, 0);
        Assert.False((bool)s.Ok("GetPosition", Slot(2))["isPlaying"]!);
    }

    [Fact]
    public void ClearSlotAndClearAllEmptyTheSlots()
    {
        var clip = Clip("clip.mp4", "320x240", 25, 1);
        using var s = new Service();
        s.Ok("LoadMedia", Slot(0, "path", clip));
        s.Ok("LoadMedia", Slot(3, "path", clip));

        Assert.Equal(0, (int)s.Ok("ClearSlot", Slot(0))["slot"]!);
        // Four values come back: slot 0 cleared to -1, slots 1 and 2 never loaded, and slot 3
        // still at 0.
        Assert.Equal(new[] { -1.0, -1.0, -1.0, 0.0 }, Positions(s));

        // A cleared slot loads again.
        s.Ok("LoadMedia", Slot(0, "path", clip));
        Assert.Equal(0.0, Positions(s)[0]);

        // ClearAll answers with a response named AllCleared instead of echoing the command name.
        Assert.Equal("AllCleared", (string?)s.Request("ClearAll")["response"]);
        Assert.Equal(new[] { -1.0, -1.0, -1.0, -1.0 }, Positions(s));
        Assert.False((bool)s.Ok("GetPosition", Slot(3))["isPlaying"]!);
    }

    [Fact]
    public void ClockFeedSendsFourDoublesAFrameWhileASlotHasMedia()
    {
        var clip = Clip("clip.mp4", "320x240", 25, 3);
        using var s = new Service();
        using var clock = new TcpClient("127.0.0.1", s.ClockPort);
        var stream = clock.GetStream();
        // If the feed stalls, a read throws after 5 s instead of hanging the test.
        stream.ReadTimeout = 5000;

        // No slot has media: no frames.
        Assert.False(clock.Client.Poll(300_000, SelectMode.SelectRead));

        s.Ok("LoadMedia", Slot(1, "path", clip));
        s.Ok("Seek", Slot(1, "positionSeconds", 1.0));
        var frame = new byte[32];
        // Reads one 32-byte frame and splits it into four doubles, slot 0 first, in the machine
        // byte order that BitConverter uses.
        double[] Read()
        {
            stream.ReadExactly(frame);
            return Enumerable.Range(0, 4).Select(i => BitConverter.ToDouble(frame, i * 8)).ToArray();
        }

        var deadline = Environment.TickCount64 + 5000;
        double[] t;
        // Frames sent before the seek lands can show slot 1 elsewhere, so frames are skipped until
        // slot 1 is within 0.05 of 1.0 or 5 s pass.
        while (Math.Abs((t = Read())[1] - 1.0) > 0.05 && Environment.TickCount64 < deadline) { }
        // Rounded to one decimal, only slot 1 has media, giving -1, 1, -1, -1.
        Assert.Equal(new[] { -1.0, 1.0, -1.0, -1.0 }, t.Select(v => Math.Round(v, 1)));

        s.Ok("Play", Slot(1));
        // The second loop gets up to 5 s beyond the first deadline to see playback carry slot 1
        // past 1.3 s.
        while ((t = Read())[1] < 1.3 && Environment.TickCount64 < deadline + 5000) { }
        Assert.InRange(t[1], 1.3, 3.0);
    }

    [Fact]
    public void BadRequestsAnswerFailureAndKeepTheConnection()
    {
        using var s = new Service();

        // Malformed text is sent raw through SendLine; with no command name to echo, the response
        // is named "?".
        var bad = s.SendLine("{not json");
        Assert.Equal("?", (string?)bad["response"]);
        Assert.StartsWith("bad JSON", (string?)bad["error"]);
        // Valid JSON that is not an object is rejected with its own message.
        Assert.Equal("not a JSON object", (string?)s.SendLine("[1,2]")["error"]);

        var unknown = s.Request("Rewind", Slot(0));
        Assert.Equal("Rewind", (string?)unknown["response"]);
        Assert.False((bool)unknown["success"]!);
        Assert.Equal("unknown command: Rewind", (string?)unknown["error"]);

        // A slot of 4 and a missing slot both fail the same 0..3 check.
        Assert.Equal("slot must be 0..3", (string?)s.Request("Play", Slot(4))["error"]);
        Assert.Equal("slot must be 0..3", (string?)s.Request("Play")["error"]);
        Assert.Equal("path required", (string?)s.Request("LoadMedia", Slot(0))["error"]);

        // After all these failures, the same connection still answers.
        Assert.Equal("Pong", (string?)s.Request("Ping")["response"]);
    }
}
