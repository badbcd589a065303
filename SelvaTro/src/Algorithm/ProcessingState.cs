/*
 * Holds progress state shared across masters, with every read and write under one lock. Each
 * master reports its own latest position, and StopProgress sets a flag that readers poll.
 */
namespace SelvaTro.Algorithm;

public sealed class ProcessingState
{
    private readonly object _lock = new();
    private readonly Dictionary<string, float> _positionsByMaster = new();
    private int _framesProcessed;
    private int _propertiesProcessed;
    private bool _shouldStopProgress;

    public void IncrementFramesProcessed()
    {
        lock (_lock) { _framesProcessed++; }
    }

    public void IncrementPropertiesProcessed(int count)
    {
        lock (_lock) { _propertiesProcessed += count; }
    }

    public void UpdatePosition(float position, string master)
    {
        lock (_lock) { _positionsByMaster[master] = position; }
    }

    public void StopProgress()
    {
        lock (_lock) { _shouldStopProgress = true; }
    }

    public bool ShouldStopProgress
    {
        get { lock (_lock) { return _shouldStopProgress; } }
    }

    public int FramesProcessed
    {
        get { lock (_lock) { return _framesProcessed; } }
    }

    public (float Position, int FramesProcessed, int PropertiesProcessed) GetState()
    {
        lock (_lock)
        {
            // The reported position follows the slowest master: with positions 12.5 and 30 it is
            // 12.5, and it is 0 before any report.
            var minPos = _positionsByMaster.Count > 0 ? _positionsByMaster.Values.Min() : 0;
            return (minPos, _framesProcessed, _propertiesProcessed);
        }
    }
}
