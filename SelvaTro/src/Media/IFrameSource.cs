using System;
using SelvaTro.Algorithm;

namespace SelvaTro.Media;

/// <summary>How to pick a frame for a timestamp.</summary>
public enum FetchMode
{
    /// <summary>Frame whose [ts, ts + duration) contains t. Used for the source video.</summary>
    Strict,
    /// <summary>First frame decoded after seeking to the keyframe at/just before t (approximate seek).</summary>
    NearestKeyframe,
    /// <summary>First frame at/after a small tolerance before t. Tolerant; avoid for source frames.</summary>
    Relaxed,
}

/// <summary>The single frame-provider contract the algorithm engine depends on; the FFmpeg implementation is swappable.</summary>
public interface IFrameSource : IDisposable
{
    /// <summary>Returns the frame for time <paramref name="t"/> per <paramref name="mode"/>, or null.</summary>
    FrameData? GetFrame(Time600 t, FetchMode mode);

    /// <summary>
    /// Frames per second, or 0 when the stream reports no usable frame rate.
    /// </summary>
    double NominalFrameRate { get; }

    /// <summary>Container duration in seconds, or null if unknown to the demuxer.</summary>
    double? DurationSeconds { get; }
}
