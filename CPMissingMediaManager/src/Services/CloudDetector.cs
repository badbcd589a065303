namespace CPMissingMediaManager.Services;

/// <summary>
/// Recognises cloud-sync placeholders: a stub left on disk in place of a file whose content lives
/// only in the cloud.
/// </summary>
public static class CloudDetector
{
    private const double MaxSizeRatio = 0.01;
    private const long MaxPlaceholderBytes = 100 * 1024;

    /// <summary>
    /// Size-ratio heuristic: the file is under 1 % of the expected size and under 100 KB. With an
    /// unknown expected size nothing counts as a placeholder. Throws when the file cannot be
    /// stat'ed.
    /// </summary>
    public static bool IsCloudPlaceholder(string path, long expectedSize)
    {
        if (expectedSize <= 0)
            return false;
        var size = new FileInfo(path).Length;
        return size < expectedSize * MaxSizeRatio && size < MaxPlaceholderBytes;
    }
}
