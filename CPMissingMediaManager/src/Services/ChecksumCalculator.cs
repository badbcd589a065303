using System.Security.Cryptography;

namespace CPMissingMediaManager.Services;

/// <summary>
/// Content checksum of a candidate file: SHA-256 of the whole file, as lowercase hex. Callers
/// compare it case-insensitively with the checksum the host sent.
/// </summary>
public static class ChecksumCalculator
{
    // Share of the expected size by which a candidate may differ and still be worth hashing.
    private const double SizeTolerance = 0.01;

    /// <summary>
    /// Reads the file once. Other processes may keep reading it meanwhile; IO and access failures
    /// are left to the caller, which classifies them.
    /// </summary>
    public static string CalculateChecksum(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// True when the actual size is within 1 % of the expected one. An unknown expected size
    /// (zero or negative) is never within tolerance, so such files are not hashed while they are
    /// evaluated.
    /// </summary>
    public static bool IsSizeWithinTolerance(long actualSize, long expectedSize)
    {
        if (expectedSize <= 0)
            return false;
        return Math.Abs(actualSize - expectedSize) <= expectedSize * SizeTolerance;
    }
}
