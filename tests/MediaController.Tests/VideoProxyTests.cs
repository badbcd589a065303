/*
 * Runs MediaController on fixture clips and checks the H.264 proxy it writes, both alone and
 * beside the other outputs. Each test writes a manifest that pairs a source clip with an output
 * folder and runs the program. It then checks the output folder and the probe data of
 * output_proxy.mp4. The proxy-only theory also compares the proxy's picture with the source's,
 * using the luma at 2 s.
 */
using System.Text.Json;
using Xunit;

namespace MediaController.Tests;

[Collection("media")]
public class VideoProxyTests
{
    private readonly MediaFixture _media;

    public VideoProxyTests(MediaFixture media) => _media = media;

    [Theory]
    [InlineData(null, 1280, 720)]
    [InlineData("--proxy-quality=100", 640, 360)]
    public void VideoProxyOnlyWritesJustTheH264Proxy(string? quality, int width, int height)
    {
        var folder = _media.NewFolder("proxy");
        var output = Path.Combine(folder, "out");
        var manifest = _media.WriteManifest(folder, null, (_media.HdClip, output));
        // --video-proxy-only is always passed, and the quality flag is added only in the second
        // case, so the first case checks the default size.
        var args = new List<string> { $"--input-list={manifest}", "--video-proxy-only" };
        if (quality != null) args.Add(quality);

        var (exitCode, log) = _media.RunMediaController(args.ToArray());

        Assert.True(exitCode == 0, log);
        // The output folder must hold output_proxy.mp4 and nothing else: no metadata, no WAV files
        // and no subfolder.
        Assert.Equal(new[] { "output_proxy.mp4" }, Directory.GetFileSystemEntries(output).Select(Path.GetFileName));
        var probe = MediaFixture.Probe(Path.Combine(output, "output_proxy.mp4"));
        // Assert.Single fails unless the proxy has exactly one stream, so it carries no audio
        // track.
        var video = Assert.Single(probe.GetProperty("streams").EnumerateArray());
        Assert.Equal("h264", video.GetProperty("codec_name").GetString());
        Assert.Equal(width, video.GetProperty("width").GetInt32());
        Assert.Equal(height, video.GetProperty("height").GetInt32());
        // With the int overload, both durations are rounded to one decimal place before they are
        // compared.
        Assert.Equal(MediaFixture.ClipSeconds, double.Parse(probe.GetProperty("format").GetProperty("duration").GetString()!), 1);
        // The picture: the proxy's luma at 2 s against the source's, scaled on ffmpeg's plain C path.
        var proxyLuma = LumaAt2s(Path.Combine(output, "output_proxy.mp4"), width, height);
        var sourceLuma = LumaAt2s(_media.HdClip, width, height);
        // Both frames are scaled to the same size in the same way, so the mean absolute difference
        // per pixel measures only the proxy's loss; below 3 of 255 levels passes.
        var difference = proxyLuma.Zip(sourceLuma, (a, b) => Math.Abs(a - b)).Average();
        Assert.True(difference < 3, $"mean luma difference {difference:F1}");
    }

    /// <summary>The luma plane of a video's frame at 2 s, scaled to width x height with -cpuflags 0.</summary>
    private byte[] LumaAt2s(string video, int width, int height)
    {
        // Each call takes a fresh folder, so the proxy's frame and the source's frame never
        // overwrite each other.
        var frame = Path.Combine(_media.NewFolder("luma"), "frame.yuv");
        var (exitCode, log) = MediaFixture.Run(Path.Combine(MediaFixture.FFmpegBin, "ffmpeg"), "-v", "error", "-cpuflags", "0",
            "-ss", "2", "-i", video, "-frames:v", "1", "-vf", $"scale={width}:{height}", "-pix_fmt", "yuv420p", "-f", "rawvideo", frame);
        Assert.True(exitCode == 0, log);
        // In raw yuv420p the Y plane comes first, so the first width*height bytes are the luma; at
        // 640x360 that is 230400 bytes, followed by two quarter-size chroma planes.
        return File.ReadAllBytes(frame)[..(width * height)];
    }

    [Fact]
    public void AudioOnlySourceGetsNoProxyAndNoError()
    {
        var folder = _media.NewFolder("audioonly");
        var output = Path.Combine(folder, "out");
        var manifest = _media.WriteManifest(folder, null, (_media.AudioOnly, output));

        // The run must still exit 0: a source without video is skipped with a log line rather than
        // treated as an error.
        var (exitCode, log) = _media.RunMediaController($"--input-list={manifest}", "--video-proxy-only");

        Assert.True(exitCode == 0, log);
        Assert.Contains("video_proxy=true - SKIPPED (no video stream)", log);
        Assert.DoesNotContain("ERROR processing", log);
        Assert.False(File.Exists(Path.Combine(output, "output_proxy.mp4")));
    }

    [Fact]
    public void FullRunWritesTheProxyBesideTheOtherOutputs()
    {
        var folder = _media.NewFolder("fullproxy");
        var output = Path.Combine(folder, "out");
        // The manifest options turn off only the three waveform PNGs; every other output keeps its
        // default.
        var options = new { waveform_png_low = false, waveform_png_mid = false, waveform_png_hi = false };
        var manifest = _media.WriteManifest(folder, options, (_media.Clip, output));

        var (exitCode, log) = _media.RunMediaController($"--input-list={manifest}");

        Assert.True(exitCode == 0, log);
        foreach (var name in new[] { "metadata.json", "ch0.wav", "ch1.wav", "stereo.wav", "combinedmono.wav", "ltc-ch1/regions.json" })
        {
            // The file name is the assert message, so a failure says which output is missing.
            Assert.True(File.Exists(Path.Combine(output, name)), name);
        }
        // 320x240 at the default quality's 720 lines keeps 4:3.
        var video = MediaFixture.Probe(Path.Combine(output, "output_proxy.mp4")).GetProperty("streams")[0];
        Assert.Equal("h264", video.GetProperty("codec_name").GetString());
        // Height 720 times the source's 320/240 gives 960.
        Assert.Equal(960, video.GetProperty("width").GetInt32());
        Assert.Equal(720, video.GetProperty("height").GetInt32());
    }
}
