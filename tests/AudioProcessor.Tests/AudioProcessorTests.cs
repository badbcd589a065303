/*
 * Drives the built AudioProcessor executable as a child process through its cache, render and
 * validate modes, checking exit codes, stdout and stderr text, JSON output and the bytes of the
 * files it writes. Each test writes 16-bit stereo 440 Hz sine WAVs into its own temp folder, runs
 * the program, then reads cache files at fixed little-endian offsets (magic, version, channel,
 * sample rate, frame count, flag bytes, two header floats, and a count and offset per resolution)
 * and PNG sizes from the IHDR header. xUnit builds a new instance for each test, so each test gets
 * a fresh folder, which Dispose deletes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace AudioProcessor.Tests;

public sealed class AudioProcessorTests : IDisposable
{
    private const int SampleRate = 8000;
    private const int Frames = 4000; // 0.5 s
    /// <summary>
    /// Created once per test instance; every WAV, cache and PNG the test makes goes under it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("audioproc-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // MARK: - Jobs

    [Fact]
    public void CacheMode_WritesOneCachePerChannelMatchingTheInput()
    {
        string wav = WriteStereoWav("take.wav", leftAmplitude: 0.1, rightAmplitude: 0.5);

        // Normalization is off, so stored levels stay at the raw sine RMS checked below, and DC
        // removal is on, which the flag bytes must show.
        var run = Run("--mode", "cache", "--input", wav, "--output", Path.Combine(_dir, "caches"), "--json", "--no-normalize", "--remove-dc");

        Assert.Equal(0, run.ExitCode);
        using var json = JsonDocument.Parse(run.Stdout);
        Assert.Equal("success", json.RootElement.GetProperty("status").GetString());
        Assert.Equal(new[] { "take_ch0.wfcache", "take_ch1.wfcache" },
            json.RootElement.GetProperty("filesGenerated").EnumerateArray().Select(e => e.GetString()));

        var levels = new List<float>();
        for (int ch = 0; ch < 2; ch++)
        {
            byte[] cache = File.ReadAllBytes(Path.Combine(_dir, "caches", $"take_ch{ch}.wfcache"));
            // Header as read here: magic at 0, u32 version at 4, u32 channel index at 8, sample
            // rate as a float at 12, u64 frame count at 16.
            Assert.Equal("WFCH"u8.ToArray(), cache[..4]);
            Assert.Equal(2u, U32(cache, 4));
            Assert.Equal((uint)ch, U32(cache, 8));
            Assert.Equal(SampleRate, BitConverter.ToSingle(cache, 12));
            Assert.Equal((ulong)Frames, BinaryPrimitives.ReadUInt64LittleEndian(cache.AsSpan(16)));
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, cache[32..36]); // normalized, DC removed, A-weighted, log
            float[] hiRes = HiRes(cache);
            // 10 ms at 8000 Hz is 80 samples a level, so 4000 frames give 50 hi-res levels; each
            // window holds 4.4 cycles of 440 Hz, not a whole number, which is why the RMS checks
            // below need tolerances.
            Assert.Equal(Frames / 80, hiRes.Length); // 10 ms at 8 kHz
            levels.Add(hiRes[10]);
        }
        // A sine of amplitude A has an RMS of A / sqrt(2).
        Assert.Equal(0.1 / Math.Sqrt(2), levels[0], 0.003);
        // The right channel is five times louder than the left, so its absolute tolerance is
        // wider.
        Assert.Equal(0.5 / Math.Sqrt(2), levels[1], 0.01);
    }

    [Fact]
    public void RenderMode_WritesJsonRangeAndPngs()
    {
        string cache = MakeCache();
        byte[] bytes = File.ReadAllBytes(cache);
        // Resolution entries start at 56 and sit 16 bytes apart: hi-res count 56 and offset 60,
        // mid-res 72 and 76, low-res count 88; counts are u32, offsets u64 from the file start.
        uint midCount = U32(bytes, 72);
        ulong midOffset = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(76));

        // --start 2 --length 3 must return mid-res levels 2, 3 and 4 exactly as stored, compared
        // float for float at 448.
        var json = Run("--mode", "render", "--input", cache, "--json", "--resolution", "midres", "--start", "2", "--length", "3");
        Assert.Equal(0, json.ExitCode);
        using var doc = JsonDocument.Parse(json.Stdout);
        var data = doc.RootElement.GetProperty("data").EnumerateArray().Select(e => e.GetSingle()).ToArray();
        var expected = Enumerable.Range(2, 3).Select(i => BitConverter.ToSingle(bytes, (int)midOffset + i * 4)).ToArray();
        Assert.Equal(expected, data);
        Assert.Equal(3, doc.RootElement.GetProperty("sampleCount").GetInt32());

        string one = Path.Combine(_dir, "one");
        // A single-resolution PNG is one pixel wide per level and as tall as --height asks.
        Assert.Equal(0, Run("--mode", "render", "--input", cache, "--png-dir", one, "--resolution", "hires", "--height", "120").ExitCode);
        Assert.Equal((U32(bytes, 56), 120u), PngSize(Path.Combine(one, "ch0_hires.png")));

        string all = Path.Combine(_dir, "all");
        // With "all" the three images take the default 300 px height and the names hiRes, midRes
        // and lowRes, unlike the lower-case "hires" of a single-resolution run.
        var run = Run("--mode", "render", "--input", cache, "--png-dir", all, "--resolution", "all");
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Successfully generated 3 PNG files", run.Stdout);
        Assert.Equal((midCount, 300u), PngSize(Path.Combine(all, "ch0_midRes.png")));
        Assert.Equal((U32(bytes, 88), 300u), PngSize(Path.Combine(all, "ch0_lowRes.png")));
        Assert.True(File.Exists(Path.Combine(all, "ch0_hiRes.png")));
    }

    [Fact]
    public void RenderMode_MaxChunksAllowsWiderPngs()
    {
        // 70000 frames at 4 samples per hi-res pixel: 17500 levels, more than one 16384 px chunk.
        string wav = WriteStereoWav("long.wav", 0.3, 0.2, frames: 70000);
        Assert.Equal(0, Run("--mode", "cache", "--input", wav, "--output", _dir, "--hires-ms", "0.5").ExitCode);
        string cache = Path.Combine(_dir, "long_ch0.wfcache");

        string parts = Path.Combine(_dir, "parts");
        // Without --max-chunks the 17500 levels are split, and the first part is a full 16384 px
        // wide.
        Assert.Equal(0, Run("--mode", "render", "--input", cache, "--png-dir", parts).ExitCode);
        Assert.Equal((16384u, 300u), PngSize(Path.Combine(parts, "ch0_hires_part000.png")));

        string wide = Path.Combine(_dir, "wide");
        // Two chunks are allowed here, enough room for all 17500 levels, so one unsplit image is
        // written.
        Assert.Equal(0, Run("--mode", "render", "--input", cache, "--png-dir", wide, "--max-chunks", "2").ExitCode);
        Assert.Equal((17500u, 300u), PngSize(Path.Combine(wide, "ch0_hires.png")));
    }

    [Fact]
    public void ValidateMode_AcceptsValidCacheAndRejectsBrokenOnes()
    {
        string cache = MakeCache();

        var valid = Run("--mode", "validate", "--input", cache);
        Assert.Equal(0, valid.ExitCode);
        Assert.Contains("Cache file is valid!", valid.Stdout);
        Assert.Contains($"Total samples: {Frames}", valid.Stdout);
        Assert.Contains("Version: 2", valid.Stdout);

        byte[] bytes = File.ReadAllBytes(cache);
        string corrupt = Path.Combine(_dir, "corrupt.wfcache");
        byte[] badMagic = (byte[])bytes.Clone();
        // Flipping every bit of the first magic byte is enough for validation to fail with exit
        // code 3.
        badMagic[0] ^= 0xFF;
        File.WriteAllBytes(corrupt, badMagic);
        Assert.Equal(3, Run("--mode", "validate", "--input", corrupt).ExitCode);

        // A full header whose data sections run past the end of the file.
        string truncated = Path.Combine(_dir, "truncated.wfcache");
        // 300 bytes keeps the whole header but cuts the level data it points to, which must also
        // give exit code 3.
        File.WriteAllBytes(truncated, bytes[..300]);
        Assert.Equal(3, Run("--mode", "validate", "--input", truncated).ExitCode);
    }

    [Fact]
    public void UsageErrors_GiveTheirExitCodes()
    {
        // No arguments gives 1 and an input file that does not exist gives 2.
        Assert.Equal(1, Run().ExitCode);
        Assert.Equal(2, Run("--mode", "cache", "--input", Path.Combine(_dir, "missing.wav"), "--output", _dir).ExitCode);

        var help = Run("--help", "--debug");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("--mode cache", help.Stdout);
        // --help alone exits 1, while with --debug it exits 0 and prints the usage text.
        Assert.Equal(1, Run("--help").ExitCode);
    }

    // MARK: - Rules the jobs rest on

    [Fact]
    public void CacheMode_NormalizesEachChannelToTheTargetPeak()
    {
        string wav = WriteStereoWav("norm.wav", leftAmplitude: 0.05, rightAmplitude: 0.6);

        // With percentile 1 the loudest hi-res level sets the gain, so each channel's peak lands
        // on 0.5 whatever its amplitude, 0.05 or 0.6.
        Assert.Equal(0, Run("--mode", "cache", "--input", wav, "--output", _dir, "--target-peak", "0.5", "--percentile", "1").ExitCode);

        for (int ch = 0; ch < 2; ch++)
        {
            byte[] cache = File.ReadAllBytes(Path.Combine(_dir, $"norm_ch{ch}.wfcache"));
            Assert.Equal(1, cache[32]);
            Assert.Equal(0.5, HiRes(cache).Max(), 0.0001);
            // The two header floats at 36 and 40 must multiply back to the target peak.
            Assert.Equal(0.5, BitConverter.ToSingle(cache, 36) * BitConverter.ToSingle(cache, 40), 0.0001);
        }
    }

    [Theory]
    [InlineData("--percentile", "x")]
    [InlineData("--bogus", "1")]
    public void CacheMode_RejectsBadArguments(string flag, string value)
    {
        string wav = WriteStereoWav("args.wav", 0.1, 0.1);
        // Both an unparsable value and an unknown flag must exit 1 and name the offending flag on
        // stderr.
        var run = Run("--mode", "cache", "--input", wav, "--output", _dir, flag, value);
        Assert.Equal(1, run.ExitCode);
        Assert.Contains(flag, run.Stderr);
    }

    [Fact]
    public void CacheMode_RejectsNonPcmOrBrokenWav()
    {
        string wav = WriteStereoWav("float.wav", 0.1, 0.1);
        byte[] bytes = File.ReadAllBytes(wav);
        // Byte 20 is the little-endian format tag written as 1 (PCM) at 577; changing it must make
        // cache mode exit 3.
        bytes[20] = 3; // IEEE float format tag
        File.WriteAllBytes(wav, bytes);
        Assert.Equal(3, Run("--mode", "cache", "--input", wav, "--output", _dir).ExitCode);
    }

    // MARK: - Helpers

    private string MakeCache()
    {
        // Cache with default options; only channel 0's path is returned.
        string wav = WriteStereoWav("clip.wav", 0.3, 0.2);
        string output = Path.Combine(_dir, "caches");
        Assert.Equal(0, Run("--mode", "cache", "--input", wav, "--output", output).ExitCode);
        return Path.Combine(output, "clip_ch0.wfcache");
    }

    /// <summary>
    /// 16-bit stereo WAV of 440 Hz sines with the given amplitudes (0..1).
    /// </summary>
    private string WriteStereoWav(string name, double leftAmplitude, double rightAmplitude, int frames = Frames)
    {
        string path = Path.Combine(_dir, name);
        using var writer = new BinaryWriter(File.Create(path));
        // Canonical 44-byte header: RIFF size 36 plus data, a 16-byte fmt chunk, tag 1, 2
        // channels, byte rate and block align for 4-byte frames, 16 bits; 4000 frames give 16000
        // data bytes and a RIFF size of 16036.
        writer.Write("RIFF"u8);
        writer.Write(36 + frames * 4);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 4);
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(frames * 4);
        for (int i = 0; i < frames; i++)
        {
            double s = Math.Sin(2 * Math.PI * 440 * i / SampleRate);
            // Left and right samples interleave per frame, scaled to the 16-bit range and rounded.
            writer.Write((short)Math.Round(s * leftAmplitude * 32767));
            writer.Write((short)Math.Round(s * rightAmplitude * 32767));
        }
        return path;
    }

    private static uint U32(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));

    private static float[] HiRes(byte[] cache)
    {
        // Hi-res offset is the u64 at 60 and its level count the u32 at 56.
        int offset = (int)BinaryPrimitives.ReadUInt64LittleEndian(cache.AsSpan(60));
        return Enumerable.Range(0, (int)U32(cache, 56)).Select(i => BitConverter.ToSingle(cache, offset + i * 4)).ToArray();
    }

    private static (uint Width, uint Height) PngSize(string path)
    {
        // After the 8-byte PNG signature and the IHDR chunk length and type, width and height sit
        // big-endian at 16 and 20.
        byte[] head = File.ReadAllBytes(path)[..24];
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head[..4]);
        return (BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(20)));
    }

    private sealed record Result(int ExitCode, string Stdout, string Stderr);

    /// <summary>
    /// Runs the built AudioProcessor from 005's own output folder.
    /// </summary>
    private static Result Run(params string[] args)
    {
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // BaseDirectory ends in bin/<configuration>/<framework>, so after trimming the trailing
        // separator its parent names the configuration, and the program is looked up under the
        // same one.
        string configuration = baseDir.Parent!.Name;
        var repo = baseDir;
        while (!File.Exists(Path.Combine(repo.FullName, "Program.sln")))
        {
            // Walks up to the folder holding Program.sln and throws on reaching the filesystem
            // root.
            repo = repo.Parent ?? throw new InvalidOperationException("Program.sln not found");
        }
        string exe = Path.Combine(repo.FullName, "AudioProcessor", "bin", configuration, "net10.0", "AudioProcessor");

        var info = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        using var process = Process.Start(info)!;
        // Both streams are drained asynchronously before waiting, so a full output pipe cannot
        // stall the child while the test waits.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            // After 60 s the program and any children are killed and the test fails with a
            // timeout.
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("AudioProcessor did not finish");
        }
        return new Result(process.ExitCode, stdout.Result, stderr.Result);
    }
}
