using System;

namespace SelvaTro.Media;

/// <summary>Which decoder backend to use. FFmpeg is the default; Media Foundation on Windows is kept
/// as a fallback path.</summary>
public enum DecoderBackend
{
    Ffmpeg,
    MediaFoundation,
}

/// <summary>
/// Picks a decoder backend. Default is FFmpeg; the <c>CPVP_DECODER=mf</c> environment variable (or
/// setting <see cref="Backend"/> directly) selects Media Foundation instead.
/// </summary>
public static class FrameSourceFactory
{
    /// <summary>The active decoder backend, preselected once. Defaults to FFmpeg; <c>CPVP_DECODER=mf</c>
    /// flips it. Settable so a caller can force a backend.</summary>
    public static DecoderBackend Backend { get; set; } = ResolveDefault();

    /// <summary>
    /// Read once at type initialisation; changing the variable later has no effect unless Backend
    /// is reset.
    /// </summary>
    private static DecoderBackend ResolveDefault()
    {
        var env = System.Environment.GetEnvironmentVariable("CPVP_DECODER");
        if (!string.IsNullOrEmpty(env) && env.Trim().Equals("mf", StringComparison.OrdinalIgnoreCase))
            return DecoderBackend.MediaFoundation;
        return DecoderBackend.Ffmpeg;
    }

    /// <summary>User-facing name of the active backend.</summary>
    public static string BackendName => Backend == DecoderBackend.Ffmpeg ? "FFmpeg (libavcodec)" : "Media Foundation";

    /// <summary>Initialises the selected backend. If FFmpeg cannot be started, falls back to Media
    /// Foundation.</summary>
    public static void Startup()
    {
        // A failed FFmpeg start permanently switches Backend to Media Foundation for the process,
        // so later calls do not retry FFmpeg.
        if (Backend == DecoderBackend.Ffmpeg && !FfmpegFrameSource.TryStartup())
        {
            Host.Print("Warning: the FFmpeg decoder could not be initialised (" + FfmpegFrameSource.StartupFailure +
                       ") — falling back to Media Foundation. Check that the FFmpeg libraries are next to the " +
                       "executable or in the CuePoints resources folder. HEVC recordings will not be readable " +
                       "without the 'HEVC Video Extensions' package.");
            Backend = DecoderBackend.MediaFoundation;
        }

        if (Backend == DecoderBackend.MediaFoundation) FrameSource.Startup();
    }

    public static IFrameSource Create(string videoPath)
    {
        // Runs on every Create; both backends' startups are expected to return early once
        // initialised.
        Startup();
        return Backend == DecoderBackend.Ffmpeg ? new FfmpegFrameSource(videoPath) : new FrameSource(videoPath);
    }
}
