namespace LanbeMex.Engine;

public static class TimecodeCalculator
{
    /// <summary>
    /// 29.97 uses SMPTE drop-frame counting (frame numbers 00-01 skipped at each minute except
    /// every tenth); all other rates are ordinary HH:MM:SS:FF at round(rate) frames/s.
    /// Note: outgoing MTC streams follow the same rules.
    /// </summary>
    public static (int hours, int minutes, int seconds, int frames) SecondsToTimecode(double totalSeconds, double frameRate)
    {
        // Negative times clamp to 00:00:00:00.
        if (totalSeconds < 0) totalSeconds = 0;

        if (Math.Abs(frameRate - 29.97) < 0.01)
            return SecondsToDropFrameTimecode(totalSeconds);

        var iFr = (int)Math.Round(frameRate);
        // Frame count truncates, so a time between two frames shows the earlier frame.
        var totalFrames = (long)(totalSeconds * frameRate);
        var frames = (int)(totalFrames % iFr);
        var totalSecs = totalFrames / iFr;
        var sec = (int)(totalSecs % 60);
        var min = (int)((totalSecs / 60) % 60);
        // Hours wrap at 24, so 25 hours reads 01:00:00:00.
        var hr = (int)((totalSecs / 3600) % 24);
        return (hr, min, sec, frames);
    }

    private static (int hours, int minutes, int seconds, int frames) SecondsToDropFrameTimecode(double totalSeconds)
    {
        // Real frame count at 30000/1001 fps, truncated to whole frames.
        var actualFrames = (long)(totalSeconds * 29.97002997002997);

        // 17982 real frames per ten minutes (9 dropped minutes of 1798 plus one full minute of
        // 1800); each completed block skips 18 frame numbers.
        var tenMinBlocks = actualFrames / 17982;
        var frameInBlock = actualFrames % 17982;

        long displayFrames;
        if (frameInBlock < 2)
        {
            // The first two frames of a block fall in the undropped tenth minute, so only the
            // whole-block correction applies.
            displayFrames = actualFrames + 18 * tenMinBlocks;
        }
        else
        {
            // frame numbers 00-01 are skipped at the start of each dropped minute,
            // so add 2 for each completed dropped minute in the block
            var droppedMinutes = (frameInBlock - 2) / 1798;
            displayFrames = actualFrames
                + 18 * tenMinBlocks
                + 2 * droppedMinutes;
        }

        var frames = (int)(displayFrames % 30);
        var totalSecs = displayFrames / 30;
        var sec = (int)(totalSecs % 60);
        var min = (int)((totalSecs / 60) % 60);
        var hr = (int)((totalSecs / 3600) % 24);
        return (hr, min, sec, frames);
    }

    public static string FormatTimecode(int hours, int minutes, int seconds, int frames)
    {
        return $"{hours:D2}:{minutes:D2}:{seconds:D2}:{frames:D2}";
    }

    public static string FormatTimecode(double totalSeconds, double frameRate)
    {
        var (h, m, s, f) = SecondsToTimecode(totalSeconds, frameRate);
        return FormatTimecode(h, m, s, f);
    }

    public static byte GetArtNetType(double frameRate)
    {
        if (Math.Abs(frameRate - 24.0) < 0.01) return 0;
        if (Math.Abs(frameRate - 25.0) < 0.01) return 1;
        if (Math.Abs(frameRate - 29.97) < 0.01) return 2;
        if (Math.Abs(frameRate - 30.0) < 0.01) return 3;
        // Unknown rates report the 25 fps code, so for example 50 fps is labelled 25 while its
        // frame numbers still run to 49.
        return 1;
    }

    /// <summary>Same MTC frame rate codes as Art-Net for the rates we support.</summary>
    public static byte GetMtcType(double frameRate) => GetArtNetType(frameRate);

    public static double GetNominalFrameRate(double frameRate)
    {
        // Drop-frame rate is returned exactly as 30000/1001, so timing does not drift as it would
        // with 29.97.
        if (Math.Abs(frameRate - 29.97) < 0.01) return 29.97002997002997;
        return Math.Round(frameRate);
    }
}
