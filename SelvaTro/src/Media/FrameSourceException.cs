using System;

namespace SelvaTro.Media;

/// <summary>
/// Tells the caller which step failed when a frame source is created or started.
/// </summary>
public enum FrameSourceErrorKind
{
    OpenFailed,      // avformat_open_input
    NoVideoTrack,    // no video stream found
    DecoderUnavailable, // no decoder for the codec
}

public sealed class FrameSourceException : Exception
{
    /// <summary>
    /// Set once in the constructor; callers branch on it rather than on the message.
    /// </summary>
    public FrameSourceErrorKind Kind;
    public FrameSourceException(FrameSourceErrorKind kind, string message) : base(message) { Kind = kind; }
}
