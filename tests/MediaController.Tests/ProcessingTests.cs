using MediaController.Processing.Waveform;
using System.Text.Json;
using Xunit;

namespace MediaController.Tests;

/// <summary>
/// Shares MediaFixture's media, which is generated once for the whole collection.
/// </summary>
[Collection("media")]
public class ProcessingTests
{
    private readonly MediaFixture _media;

    public ProcessingTests(MediaFixture media) => _media = media;

    /// <summary>Only the low-res PNG on, so the PNG step shows it renders just the enabled resolutions.</summary>
    private static readonly object LowResPngOnly = new { waveform_png_mid = false, waveform_png_hi = false };

    [Fact]
    public void FullRunWithoutProxyWritesMetadataAudioWaveformsAndLtc()
    {
        var folder = _media.NewFolder("full");
        var output = Path.Combine(folder, "out");
        var manifest = _media.WriteManifest(folder, LowResPngOnly, (_media.Clip, output));

        var (exitCode, log) = _media.RunMediaController($"--input-list={manifest}", "--no-video-proxy");

        // Passing the log as the message shows the program's output when the exit code is wrong.
        Assert.True(exitCode == 0, log);
        var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "metadata.json"))).RootElement;
        // This compares both values rounded to 1 decimal place: 4.04 passes, while 4.06 (rounded
        // to 4.1) fails.
        Assert.Equal(MediaFixture.ClipSeconds, metadata.GetProperty("duration_seconds").GetDouble(), 1);
        var streams = metadata.GetProperty("streams").EnumerateArray().ToList();
        Assert.Equal(2, streams.Count);
        Assert.Equal("video", streams[0].GetProperty("type").GetString());
        Assert.Equal("h264", streams[0].GetProperty("codec").GetString());
        Assert.Equal(320, streams[0].GetProperty("width").GetInt32());
        Assert.Equal("audio", streams[1].GetProperty("type").GetString());
        Assert.Equal(2, streams[1].GetProperty("channels").GetInt32());
        Assert.Equal(MediaFixture.SampleRate, streams[1].GetProperty("sample_rate").GetInt32());

        // 48000 * 4.0 = 192000 frames per file.
        long expectedFrames = (long)(MediaFixture.SampleRate * MediaFixture.ClipSeconds);
        Assert.Equal((1, MediaFixture.SampleRate, 16, expectedFrames), MediaFixture.ReadWav(Path.Combine(output, "ch0.wav")));
        Assert.Equal((1, MediaFixture.SampleRate, 16, expectedFrames), MediaFixture.ReadWav(Path.Combine(output, "ch1.wav")));
        Assert.Equal((2, MediaFixture.SampleRate, 16, expectedFrames), MediaFixture.ReadWav(Path.Combine(output, "stereo.wav")));
        Assert.Equal((1, MediaFixture.SampleRate, 16, expectedFrames), MediaFixture.ReadWav(Path.Combine(output, "combinedmono.wav")));
        // Left: the tone; right: silence, then LTC. stereo.wav is the two, combinedmono.wav their mix.
        var ch0 = MediaFixture.ReadSamples(Path.Combine(output, "ch0.wav"))[0];
        var ch1 = MediaFixture.ReadSamples(Path.Combine(output, "ch1.wav"))[0];
        int lead = (int)(MediaFixture.SampleRate * MediaFixture.LtcStartSeconds);
        Assert.True(ch0.Max() > 4000);
        // The lead must be exactly 0. This holds because the clip carries the audio as PCM.
        Assert.All(ch1[..lead], sample => Assert.Equal(0, sample));
        Assert.True(ch1[lead..].Max() > 4000);
        var stereo = MediaFixture.ReadSamples(Path.Combine(output, "stereo.wav"));
        Assert.Equal(ch0, stereo[0]);
        Assert.Equal(ch1, stereo[1]);
        var mono = MediaFixture.ReadSamples(Path.Combine(output, "combinedmono.wav"))[0];
        // The mix is compared with the integer mean of both channels, allowing ±1 so either way of
        // rounding passes. For example, (3 + 4) / 2 gives 3, and 4 is accepted too.
        Assert.All(Enumerable.Range(0, mono.Length), i => Assert.InRange(mono[i] - (ch0[i] + ch1[i]) / 2, -1, 1));
        // Rules out a mix that is only a copy of one channel.
        Assert.NotEqual(ch0, mono);
        Assert.NotEqual(ch1, mono);

        // Sorted so the comparison does not depend on the order of the directory listing.
        var caches = Directory.GetFiles(Path.Combine(output, "Caches"), "*.wfcache").Select(Path.GetFileName).Order().ToArray();
        // There is one cache per channel of each WAV, named <wav>_ch<n>, so stereo.wav yields two.
        Assert.Equal(new[] { "ch0_ch0.wfcache", "ch1_ch0.wfcache", "combinedmono_ch0.wfcache", "stereo_ch0.wfcache", "stereo_ch1.wfcache" }, caches);
        // ch1's levels are 0 over the silent lead and above 0 once the LTC sounds.
        var cache = new CacheManager(Path.Combine(output, "Caches", "ch1_ch0.wfcache")).Load();
        // The number of hi-res pixels that cover the silent lead. At 10 ms per pixel, 500 / 10 =
        // 50.
        int leadPixels = (int)(MediaFixture.LtcStartSeconds * 1000 / cache.Header.HiResMillisPerPixel);
        // One pixel on each side of the boundary is skipped, since it may cover both silence and
        // LTC. The last pixel is dropped because it may be partial.
        Assert.All(cache.HiResData[..(leadPixels - 1)], level => Assert.Equal(0f, level));
        Assert.All(cache.HiResData[(leadPixels + 1)..^1], level => Assert.True(level > 0));
        var pngs = Directory.GetFiles(Path.Combine(output, "PNGs")).Select(Path.GetFileName).ToArray();
        // Only ch0 and low-res are present; mid and hi are turned off by LowResPngOnly.
        Assert.Equal(new[] { "ch0_lowRes.png" }, pngs);

        AssertLtc(output);
        // GetFiles throws if ltc-ch0 is missing. So this requires the folder to exist, and the
        // tone channel to yield no LTC files.
        Assert.Empty(Directory.GetFiles(Path.Combine(output, "ltc-ch0")));
    }

    [Fact]
    public void Mp3OnWritesAnMp3BesideEachWav()
    {
        var folder = _media.NewFolder("mp3");
        var output = Path.Combine(folder, "out");
        var options = new
        {
            metadata = false, audio_mp3 = true, audio_mp3_bitrate = 128, waveform_cache = false,
            waveform_png_low = false, waveform_png_mid = false, waveform_png_hi = false, ltc_detection = false
        };
        var manifest = _media.WriteManifest(folder, options, (_media.Clip, output));

        var (exitCode, log) = _media.RunMediaController($"--input-list={manifest}", "--no-video-proxy");

        Assert.True(exitCode == 0, log);
        var wavs = Directory.GetFiles(output, "*.wav").Select(Path.GetFileNameWithoutExtension).Order();
        var mp3s = Directory.GetFiles(output, "*.mp3").Select(Path.GetFileNameWithoutExtension).Order();
        // Fixes the expected set. The next line checks that each WAV has a matching MP3.
        Assert.Equal(new[] { "ch0", "ch1", "combinedmono", "stereo" }, mp3s);
        Assert.Equal(wavs, mp3s);
        var stereo = MediaFixture.Probe(Path.Combine(output, "stereo.mp3"));
        var stream = stereo.GetProperty("streams")[0];
        Assert.Equal("mp3", stream.GetProperty("codec_name").GetString());
        Assert.Equal(2, stream.GetProperty("channels").GetInt32());
        // ffprobe's JSON gives bit_rate as a string in bits per second, so 128 kbps reads
        // "128000".
        Assert.Equal("128000", stream.GetProperty("bit_rate").GetString());
        Assert.Equal(MediaFixture.ClipSeconds, double.Parse(stereo.GetProperty("format").GetProperty("duration").GetString()!), 1);
    }

    [Fact]
    public void StreamingModeWritesCachesAndLtcWithoutWavs()
    {
        var folder = _media.NewFolder("stream");
        var output = Path.Combine(folder, "out");
        var options = new { metadata = false, audio_write_wav_files = false, waveform_png_mid = false, waveform_png_hi = false };
        var manifest = _media.WriteManifest(folder, options, (_media.Clip, output));

        var (exitCode, log) = _media.RunMediaController($"--input-list={manifest}", "--no-video-proxy");

        Assert.True(exitCode == 0, log);
        Assert.Empty(Directory.GetFiles(output, "*.wav"));
        var caches = Directory.GetFiles(Path.Combine(output, "Caches")).Select(Path.GetFileName).Order();
        // Without written WAVs, the caches are named by channel alone, with no WAV prefix.
        Assert.Equal(new[] { "ch0.wfcache", "ch1.wfcache" }, caches);
        // FileInfo.Length throws for a missing file, so this also checks that the PNG exists.
        Assert.True(new FileInfo(Path.Combine(output, "PNGs", "ch0_lowRes.png")).Length > 0);
        AssertLtc(output);
    }

    [Fact]
    public void LogScaledLevelsReachTheTargetPeakAndAnLtcBreakInTheFirstFramesStartsARegion()
    {
        var folder = _media.NewFolder("logscale");
        var settings = new { processing = new { normalize = true, log_scale = true, target_peak = 0.95 } };
        // Caches from the written WAVs (WaveformProcessor), then from the streamed audio.
        foreach (var (writeWavs, cacheName) in new[] { (true, "ch0_ch0.wfcache"), (false, "ch0.wfcache") })
        {
            var output = Path.Combine(folder, cacheName);
            var options = new { metadata = false, audio_write_wav_files = writeWavs, waveform_png_low = false, waveform_png_mid = false, waveform_png_hi = false };
            var manifest = _media.WriteManifest(folder, options, settings, (_media.LtcBreakAudio, output));

            var (exitCode, log) = _media.RunMediaController($"--input-list={manifest}", "--no-video-proxy");

            Assert.True(exitCode == 0, log);
            // The left channel is a steady tone, so every hi-res level sits at the target peak.
            var cache = new CacheManager(Path.Combine(output, "Caches", cacheName)).Load();
            // With normalize and log_scale, a steady tone must land within 0.001 of target_peak.
            Assert.All(cache.HiResData, level => Assert.Equal(0.95f, level, 0.001f));
            // The jump after the second LTC frame ends the first region there.
            var regions = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "ltc-ch1", "regions.json"))).RootElement.GetProperty("ltc_regions");
            // The first region holds only the two frames before the jump, ending at 01:00:00:01.
            Assert.Equal(new[] { "01:00:00:00-01:00:00:01", "02:00:00:00-02:00:03:11" }, regions.EnumerateArray().Select(r =>
                $"{r.GetProperty("region_start_timecode").GetString()}-{r.GetProperty("region_end_timecode").GetString()}"));
        }
    }

    [Fact]
    public void TwoWorkersProcessTheGoodFileAndReportTheBrokenOne()
    {
        var folder = _media.NewFolder("workers");
        var broken = Path.Combine(folder, "broken.mp4");
        // 4096 bytes that are not a media file, so processing it must fail.
        File.WriteAllBytes(broken, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7919 % 251)).ToArray());
        var good = Path.Combine(folder, "good");
        var options = new { waveform_png_low = false, waveform_png_mid = false, waveform_png_hi = false };
        var manifest = _media.WriteManifest(folder, options, (broken, Path.Combine(folder, "bad")), (_media.Clip, good));

        var (exitCode, log) = _media.RunMediaController($"--input-list={manifest}", "--workers=2", "--no-video-proxy");

        // One file failing does not change the exit code; the error only appears in the log.
        Assert.True(exitCode == 0, log);
        Assert.Contains($"ERROR processing {broken}", log);
        Assert.True(File.Exists(Path.Combine(good, "metadata.json")));
        AssertLtc(good);
    }

    [Fact]
    public void HelpPrintsUsageAndExitsZero()
    {
        var (exitCode, log) = _media.RunMediaController("--help");

        Assert.Equal(0, exitCode);
        Assert.Contains("USAGE:", log);
        Assert.Contains("--input-list=<file>", log);
    }

    [Fact]
    public void MissingOrEmptyManifestExitsOne()
    {
        var folder = _media.NewFolder("manifest");
        var empty = Path.Combine(folder, "empty.json");
        // The file exists but its list is empty, which is a separate case from a missing file.
        File.WriteAllText(empty, "{\"files\":[]}");

        var missing = _media.RunMediaController($"--input-list={Path.Combine(folder, "none.json")}");
        var none = _media.RunMediaController($"--input-list={empty}");

        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Input file not found", missing.Output);
        Assert.Equal(1, none.ExitCode);
        Assert.Contains("No files found in input manifest", none.Output);
    }

    [Fact]
    public void CleanupLocalLibsEmptiesTheLibraryFolderAndTheTraceGoesToItsPath()
    {
        var folder = _media.NewFolder("cleanup");
        var output = Path.Combine(folder, "out");
        Directory.CreateDirectory(_media.UserLibraryPath);
        var stale = Path.Combine(_media.UserLibraryPath, "libavcodec.so.61");
        // A small placeholder file under a library name. The test later expects it to be replaced
        // by the bundled copy, which is over 1 MB.
        File.WriteAllText(stale, "stale");
        // The "trace" folder is not created here, so the run has to create it to write the trace.
        var trace = Path.Combine(folder, "trace", "debug.log");
        var options = new { audio_extraction = false, waveform_cache = false, waveform_png_low = false, waveform_png_mid = false, waveform_png_hi = false, ltc_detection = false };
        var manifest = _media.WriteManifest(folder, options, (_media.Clip, output));

        var (exitCode, log) = _media.RunMediaController("--cleanup-local-libs", $"--input-list={manifest}", "--no-video-proxy", $"--diagnostic-trace-x7k9={trace}");

        Assert.True(exitCode == 0, log);
        Assert.Contains("User library directory cleaned", log);
        // The stale copy is gone and the bundled library took its place, so the run went on.
        Assert.True(new FileInfo(stale).Length > 1_000_000);
        Assert.True(File.Exists(Path.Combine(output, "metadata.json")));
        var traceText = File.ReadAllText(trace);
        Assert.Contains("[STARTUP] FFmpeg initialized", traceText);
        Assert.Contains("[FILE] Processing file: clip.mov", traceText);
    }

    /// <summary>
    /// The right channel's LTC: the first decoded frame is 01:00:00:00 at LtcStartSeconds, in
    /// timecode.json and as the start of the one region in regions.json.
    /// </summary>
    private static void AssertLtc(string output)
    {
        // The keys are seconds and the values are timecodes. First() relies on the order of the
        // JSON object.
        var timecodes = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "ltc-ch1", "timecode.json"))).RootElement.EnumerateObject().First();
        // Rounded to 2 decimals, so the first frame must be decoded within about 5 ms of 0.5 s.
        Assert.Equal(MediaFixture.LtcStartSeconds, double.Parse(timecodes.Name), 2);
        Assert.Equal("01:00:00:00", timecodes.Value.GetString());

        var regions = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "ltc-ch1", "regions.json"))).RootElement.GetProperty("ltc_regions");
        // Continuous LTC must give exactly one region. A split into several fails here.
        var region = Assert.Single(regions.EnumerateArray());
        Assert.Equal("01:00:00:00", region.GetProperty("region_start_timecode").GetString());
        Assert.Equal(MediaFixture.LtcStartSeconds, region.GetProperty("region_start_sec").GetDouble(), 2);
        Assert.Equal(30, region.GetProperty("frame_rate").GetInt32());
        // Channel index 1 is the right channel, where the LTC is written.
        Assert.Equal(1, region.GetProperty("striped_audio_channel").GetInt32());
    }
}
