/*
 * Each test builds a 6 s clip with ffmpeg's drawtext filter and an XML template naming two OCR
 * regions, then runs SelvaTro with the video, output and config paths. It reads back the cue
 * points SelvaTro wrote and compares them with Segments. The failure theory feeds broken or
 * missing inputs and checks the exit code and that no output file appears.
 */
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;
using Xunit;

namespace SelvaTro.Tests;

/// <summary>
/// Runs the built SelvaTro, as a user does, on clips made with the ffmpeg CLI: a white 320x180
/// picture at 5 fps whose cue number (top left) and label (below it) change at known seconds.
/// </summary>
public sealed class SelvaTroTests : IDisposable
{
    const string Ffmpeg = "/opt/ffmpeg-7.1/bin/ffmpeg";
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf";

    /// <summary>
    /// Cue number and label shown from each start second to the next (the clip is 6 s). "Photos"
    /// ends in "os", which the cleaning of timing suffixes such as "0.5s" must leave whole.
    /// </summary>
    static readonly (double Start, string Cue, string Label)[] Segments =
        { (0, "3", "INTRO"), (2, "4", "VERSE"), (4, "7", "Photos") };

    readonly string _dir = Directory.CreateTempSubdirectory("selvatro-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static string ProgramPath()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.sln")))
            dir = Path.GetDirectoryName(dir)!;
        // The configuration comes from the test's own output path: Release if the path contains
        // /Release/, otherwise Debug.
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        return Path.Combine(dir, "SelvaTro", "bin", config, "net10.0", "SelvaTro");
    }

    static (int ExitCode, string Output) Run(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both pipes are read asynchronously so the child cannot block on a full pipe; only
        // standard output is returned.
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        // A run longer than 120 s kills the process tree and fails the test.
        if (!p.WaitForExit(120_000))
        {
            p.Kill(true);
            Assert.Fail(program + " did not finish within 120 s");
        }
        p.WaitForExit();
        return (p.ExitCode, output.Result);
    }

    string MakeClip()
    {
        var path = Path.Combine(_dir, "clip.mp4");
        var filters = new List<string>();
        for (int i = 0; i < Segments.Length; i++)
        {
            var (start, cue, label) = Segments[i];
            // The last segment runs to 6 s, the clip's length.
            var end = i + 1 < Segments.Length ? Segments[i + 1].Start : 6;
            // The commas inside the expression are escaped because a bare comma separates filters;
            // for example, the second segment is drawn for 2 <= t < 4.
            var enable = $"enable='gte(t\\,{start})*lt(t\\,{end})'";
            // The cue at y=14 and the label at y=104 fall inside the config's regions: cueid spans
            // y 4 to 84 and label spans y 96 to 156.
            filters.Add($"drawtext=fontfile={Font}:text='{cue}':fontsize=56:fontcolor=black:x=20:y=14:{enable}");
            filters.Add($"drawtext=fontfile={Font}:text='{label}':fontsize=40:fontcolor=black:x=20:y=104:{enable}");
        }
        // White 320x180 at 5 fps for 6 s gives 30 frames of 0.2 s each; -g 10 puts a keyframe
        // every 10 frames, which is every 2 s.
        var (code, _) = Run(Ffmpeg, "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i",
            "color=c=white:s=320x180:r=5:d=6", "-vf", string.Join(",", filters), "-c:v", "libx264",
            "-pix_fmt", "yuv420p", "-g", "10", path);
        Assert.Equal(0, code);
        return path;
    }

    /// <summary>A config in the format TemplateParser reads: the cue number region is unique.</summary>
    string WriteConfig(int cueLeft = 10)
    {
        var path = Path.Combine(_dir, "config.xml");
        // cueLeft moves only the cue number region; the failure theory sets it to 5000, far
        // outside the 320-pixel-wide picture.
        File.WriteAllText(path, $"""
            <SelvaTroTemplate>
              <OCRSettings recognitionLevel="accurate" />
              <SamplingSettings coarseIntervalSeconds="1.5" confidenceThreshold="0.8" minimumTextLength="1" />
              <Masters>
                <Master cuePointTypeName="Scene">
                  <PropertyData name="cueid" left="{cueLeft}" top="4" width="90" height="80" isUnique="true" />
                  <PropertyData name="label" left="10" top="96" width="300" height="60" />
                </Master>
              </Masters>
            </SelvaTroTemplate>
            """);
        return path;
    }

    /// <summary>Each cue point of the output: position in seconds, cue number and label.</summary>
    static List<(double Position, string Cue, string Label)> ReadCues(string outputPath)
    {
        // Only the first CuePointType under the root is read, and its name must be the Master's
        // type, Scene.
        var type = XDocument.Load(outputPath).Root!.Element("CuePointType")!;
        Assert.Equal("Scene", (string?)type.Attribute("name"));
        return type.Elements("CuePoint").Select(c =>
        {
            // Single fails if a cue point has no PropertyData of that name or has more than one.
            string Prop(string name) => (string)c.Elements("PropertyData")
                .Single(p => (string?)p.Attribute("name") == name).Attribute("ocrTextData")!;
            // InvariantCulture makes the decimal point parse the same way whatever the machine's
            // culture.
            return (double.Parse((string)c.Attribute("positionSeconds")!, CultureInfo.InvariantCulture),
                Prop("cueid"), Prop("label"));
        }).ToList();
    }

    /// <summary>One frame at 5 fps is the sampling precision.</summary>
    static void AssertCue((double Start, string Cue, string Label) expected, (double Position, string Cue, string Label) actual)
    {
        Assert.Equal(expected.Cue, actual.Cue);
        Assert.Equal(expected.Label, actual.Label);
        // A change at 2 s passes anywhere from 1.99 to 2.21 s: up to one 0.2 s frame late plus a
        // 0.01 margin, never earlier.
        Assert.InRange(actual.Position, expected.Start - 0.01, expected.Start + 0.21);
    }

    [Fact]
    public void Run_WritesOneCuePointPerTextChange()
    {
        var output = Path.Combine(_dir, "out", "cues.xml");
        // The arguments are video, output and config, in that order; the out folder does not exist
        // beforehand.
        var (code, stdout) = Run(ProgramPath(), MakeClip(), output, WriteConfig());

        Assert.True(code == 0, stdout);
        Assert.Contains("Video decoder: FFmpeg (libavcodec)", stdout);
        var cues = ReadCues(output);
        // Exactly one cue point per segment, in order.
        Assert.Equal(Segments.Length, cues.Count);
        for (int i = 0; i < cues.Count; i++) AssertCue(Segments[i], cues[i]);
    }

    [Fact]
    public void StartTimeAndMaxDuration_LimitTheSpan()
    {
        // Span 1 s to 3.5 s: the cue showing at the start, then the change at 2 s; not the one at 4 s.
        var output = Path.Combine(_dir, "cues.xml");
        // With 2.5 as the maximum duration and 1 as the start, the span ends at 1 + 2.5 = 3.5 s.
        var (code, stdout) = Run(ProgramPath(), MakeClip(), output, WriteConfig(), "2.5", "1");

        Assert.True(code == 0, stdout);
        var cues = ReadCues(output);
        Assert.Equal(2, cues.Count);
        // The first cue point sits at the span's start, 1 s, and carries the text already showing
        // there.
        AssertCue((1, Segments[0].Cue, Segments[0].Label), cues[0]);
        AssertCue(Segments[1], cues[1]);
    }

    public enum Input { TooFewArguments, MissingVideo, MissingConfig, UnparsableConfig, UnreadableVideo, UniqueRegionOutside }

    /// <summary>
    /// Exit code 1 covers argument, missing-file and config errors; 2 covers an unreadable video; 4
    /// covers a unique region outside the picture.
    /// </summary>
    [Theory]
    [InlineData(Input.TooFewArguments, 1)]
    [InlineData(Input.MissingVideo, 1)]
    [InlineData(Input.MissingConfig, 1)]
    [InlineData(Input.UnparsableConfig, 1)]
    [InlineData(Input.UnreadableVideo, 2)]
    [InlineData(Input.UniqueRegionOutside, 4)]
    public void Failure_ExitsWithItsCodeAndWritesNoOutput(Input input, int expectedCode)
    {
        var output = Path.Combine(_dir, "cues.xml");
        var missing = Path.Combine(_dir, "missing");
        var notVideo = Path.Combine(_dir, "notvideo.mp4");
        // This text file with an .mp4 name serves as the unreadable video and, in
        // UnparsableConfig, also as the config.
        File.WriteAllText(notVideo, "this is not a video\n");
        string[] args = input switch
        {
            Input.TooFewArguments => new[] { notVideo, output },
            Input.MissingVideo => new[] { missing + ".mp4", output, WriteConfig() },
            Input.MissingConfig => new[] { notVideo, output, missing + ".xml" },
            Input.UnparsableConfig => new[] { notVideo, output, notVideo },
            Input.UnreadableVideo => new[] { notVideo, output, WriteConfig() },
            _ => new[] { MakeClip(), output, WriteConfig(cueLeft: 5000) },
        };

        var (code, stdout) = Run(ProgramPath(), args);

        Assert.True(code == expectedCode, stdout);
        // Every failure case must leave no output file behind.
        Assert.False(File.Exists(output));
    }
}
