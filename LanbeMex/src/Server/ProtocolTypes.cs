/*
 * Holds the string names for the commands, responses and events of the JSON protocol. Because each
 * value comes from nameof, renaming a constant also changes what goes on the wire.
 */
namespace LanbeMex.Server;

/// <summary>
/// Wire names of the JSON protocol; each constant's value is its own name.
/// </summary>
public static class CommandTypes
{
    public const string Configure = nameof(Configure);
    public const string Play = nameof(Play);
    public const string Pause = nameof(Pause);
    public const string Stop = nameof(Stop);
    public const string Seek = nameof(Seek);
    public const string GetStatus = nameof(GetStatus);
    public const string GetMidiDevices = nameof(GetMidiDevices);
    public const string GetNetworkInterfaces = nameof(GetNetworkInterfaces);
    public const string Shutdown = nameof(Shutdown);
}

/// <summary>
/// These are the response names; as in CommandTypes, each value is the constant's own identifier.
/// </summary>
public static class ResponseTypes
{
    public const string Configured = nameof(Configured);
    public const string PlaybackStarted = nameof(PlaybackStarted);
    public const string PlaybackPaused = nameof(PlaybackPaused);
    public const string PlaybackStopped = nameof(PlaybackStopped);
    public const string SeekCompleted = nameof(SeekCompleted);
    public const string Status = nameof(Status);
    public const string MidiDeviceList = nameof(MidiDeviceList);
    public const string NetworkInterfaceList = nameof(NetworkInterfaceList);
    public const string ShuttingDown = nameof(ShuttingDown);
    public const string Error = nameof(Error);
}

/// <summary>
/// These are the event names, and only StatusUpdate is defined.
/// </summary>
public static class EventTypes
{
    public const string StatusUpdate = nameof(StatusUpdate);
}
