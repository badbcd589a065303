/*
 * Timecode settings: an offset in seconds and a frame rate defaulting to 25.
 */
namespace LanbeMex.Models;

public class TimecodeConfig
{
    public double TimecodeOffsetSeconds { get; set; }
    public double FrameRate { get; set; } = 25.0;
}
