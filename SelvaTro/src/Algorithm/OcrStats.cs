/*
 * Process-wide call counter, incremented atomically and read with a volatile read.
 */
using System.Threading;

namespace SelvaTro.Algorithm;

public static class OcrStats
{
    private static int _calls = 0;

    public static void Increment() => Interlocked.Increment(ref _calls);

    public static int Count => Volatile.Read(ref _calls);
}
