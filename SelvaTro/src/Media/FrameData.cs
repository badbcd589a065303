namespace SelvaTro.Media;

/// <summary>
/// A decoded, uncompressed frame in BGRA order (8-bit per channel), top-down, no padding
/// (<c>stride = Width * 4</c>). This is the ONLY representation the media layer hands to the algorithm
/// and merge layers — nothing above it ever sees an ffmpeg type.
/// </summary>
public sealed class FrameData
{
    public int Width;
    public int Height;
    /// <summary>
    /// Holds exactly Width*Height*4 bytes in BGRA order, row after row, with no padding.
    /// </summary>
    public byte[] Bgra; // length Width*Height*4
}
