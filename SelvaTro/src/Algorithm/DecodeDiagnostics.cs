/*
 * Keeps process-wide counts of frame decodes recovered through a fallback tier and of decodes that
 * failed outright. Both counters share one lock, and each Record call returns the new count.
 */
namespace SelvaTro.Algorithm;

public sealed class DecodeDiagnostics
{
    public static readonly DecodeDiagnostics Shared = new();

    private readonly object _lock = new();
    private int _recovered;
    private int _failed;

    public int RecordRecovery()
    {
        lock (_lock) return ++_recovered;
    }

    public int RecordFailure()
    {
        lock (_lock) return ++_failed;
    }

    public (int Recovered, int Failed) Counts()
    {
        lock (_lock) return (_recovered, _failed);
    }
}
