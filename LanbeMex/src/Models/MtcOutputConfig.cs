namespace LanbeMex.Models;

public class MtcOutputConfig
{
    public bool Enabled { get; set; }

    /// <summary>Numeric device index; used when the device name finds no match.</summary>
    public string MidiDeviceId { get; set; } = "";
    public string MidiDeviceName { get; set; } = "";
}
