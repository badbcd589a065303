/*
 * Time value in whole ticks of 1/600 s, so frame steps at common rates are exact integers and
 * comparisons are exact; 1/25 s is 24 ticks and 1/30 s is 20.
 */
namespace SelvaTro.Algorithm;

public readonly struct Time600 : IEquatable<Time600>
{
    public static readonly Time600 Zero = new(0);

    public readonly long Ticks;

    public Time600(long ticks)
    {
        Ticks = ticks;
    }

    /// <summary>
    /// Rates that don't divide 600 round to the nearest tick: 1/29.97 s is about 20.02 ticks, which
    /// becomes 20.
    /// </summary>
    public static Time600 FromSeconds(double seconds) =>
        new((long)Math.Round(seconds * 600.0, MidpointRounding.AwayFromZero));

    public double Seconds => Ticks / 600.0;

    /// <summary>
    /// Converts to 100 ns units. One tick is 16666.67 units, so 3 ticks give exactly 50000; integer
    /// division truncates any remainder.
    /// </summary>
    public long ToHns() => Ticks * 50_000L / 3L;

    public static Time600 operator +(Time600 a, Time600 b) => new(a.Ticks + b.Ticks);
    public static Time600 operator -(Time600 a, Time600 b) => new(a.Ticks - b.Ticks);
    public static bool operator <(Time600 a, Time600 b) => a.Ticks < b.Ticks;
    public static bool operator >(Time600 a, Time600 b) => a.Ticks > b.Ticks;
    public static bool operator <=(Time600 a, Time600 b) => a.Ticks <= b.Ticks;
    public static bool operator >=(Time600 a, Time600 b) => a.Ticks >= b.Ticks;
    public static bool operator ==(Time600 a, Time600 b) => a.Ticks == b.Ticks;
    public static bool operator !=(Time600 a, Time600 b) => a.Ticks != b.Ticks;

    public bool Equals(Time600 other) => Ticks == other.Ticks;
    public override bool Equals(object? obj) => obj is Time600 t && Equals(t);
    public override int GetHashCode() => Ticks.GetHashCode();
}
