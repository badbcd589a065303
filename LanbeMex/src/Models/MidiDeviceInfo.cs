/*
 * Carries one MIDI device's id, display name and availability flag.
 */
namespace LanbeMex.Models;

public class MidiDeviceInfo
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public bool IsAvailable { get; set; }
}
