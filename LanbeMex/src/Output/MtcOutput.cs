/*
 * Sends MIDI Time Code quarter-frame messages to one MIDI output device. Configure, under _lock,
 * closes any open device, picks a new one by name or numeric index and opens it through
 * MidiInterop. SendQuarterFrame takes the current device under the lock and sends one 0xF1 message
 * carrying a single nibble of the timecode. The caller chooses which of the eight pieces to send
 * through quarterFrameIndex, and each call recomputes the timecode from the seconds it is given.
 * Close or a disabled configuration leaves no device, so sends return silently.
 */
using LanbeMex.Devices;
using LanbeMex.Engine;
using LanbeMex.Models;

namespace LanbeMex.Output;

public sealed class MtcOutput : IDisposable
{
    private readonly object _lock = new();
    private MidiInterop? _midi;
    private string _deviceName = "";

    public string DeviceName
    {
        get { lock (_lock) return _deviceName; }
    }

    /// <summary>
    /// When no name is given or the name finds no device, MidiDeviceId must parse as an integer
    /// index; otherwise InvalidOperationException is thrown and the output stays closed, since the
    /// old device was already disposed.
    /// </summary>
    public void Configure(MtcOutputConfig config)
    {
        lock (_lock)
        {
            _midi?.Dispose();
            _midi = null;
            _deviceName = "";

            if (!config.Enabled) return;

            // prefer a name match; fall back to the numeric device index
            int deviceId = -1;
            if (!string.IsNullOrEmpty(config.MidiDeviceName))
            {
                deviceId = FindDeviceByName(config.MidiDeviceName);
                if (deviceId >= 0) DebugLog.Write($"MTC: matched device by name '{config.MidiDeviceName}' -> index {deviceId}");
                else DebugLog.Write($"MTC: no name match for '{config.MidiDeviceName}', falling back to index '{config.MidiDeviceId}'");
            }
            if (deviceId < 0 && !int.TryParse(config.MidiDeviceId, out deviceId))
                throw new InvalidOperationException(
                    $"MIDI device '{config.MidiDeviceName}' (id '{config.MidiDeviceId}') not found.");

            _midi = new MidiInterop();
            _midi.Open(deviceId);
            // The configured name is reported as given even when it matched only by suffix; an
            // empty name is replaced by the device's own name.
            _deviceName = config.MidiDeviceName;
            if (string.IsNullOrEmpty(_deviceName))
                _deviceName = MidiInterop.GetDeviceName(deviceId);
        }
    }

    public void SendQuarterFrame(double timeSeconds, double frameRate, int quarterFrameIndex)
    {
        MidiInterop? midi;
        lock (_lock) { midi = _midi; }
        if (midi == null) return;

        var (hours, minutes, seconds, frames) = TimecodeCalculator.SecondsToTimecode(timeSeconds, frameRate);
        var mtcType = TimecodeCalculator.GetMtcType(frameRate);
        // Only the low three bits select the piece, so an index of 8 behaves like 0 and 9 like 1.
        var dataType = quarterFrameIndex & 0x07;
        var nibble = GetQuarterFrameNibble(hours, minutes, seconds, frames, mtcType, dataType);
        // The data byte is the piece number in bits 4..6 and the nibble in bits 0..3; e.g. piece 7
        // at 13 hours and 25 fps (rate code 1) gives 0x70 | (0 | 1 << 1) = 0x72.
        var dataByte = (byte)((dataType << 4) | (nibble & 0x0F));
        midi.SendShortMessage(0xF1, dataByte);
    }

    /// <summary>
    /// Pieces 0..7 carry the low nibble and then the high bits of frames, seconds, minutes and
    /// hours in turn; piece 7 also packs the rate code into bits 1..2.
    /// </summary>
    private static byte GetQuarterFrameNibble(int hours, int minutes, int seconds, int frames, byte mtcType, int dataType)
    {
        return dataType switch
        {
            0 => (byte)(frames & 0x0F),
            1 => (byte)((frames >> 4) & 0x01),
            2 => (byte)(seconds & 0x0F),
            3 => (byte)((seconds >> 4) & 0x03),
            4 => (byte)(minutes & 0x0F),
            5 => (byte)((minutes >> 4) & 0x03),
            6 => (byte)(hours & 0x0F),
            7 => (byte)((hours >> 4) & 0x01 | (mtcType << 1)),
            _ => 0
        };
    }

    public void Close()
    {
        lock (_lock)
        {
            _midi?.Dispose();
            _midi = null;
            _deviceName = "";
        }
    }

    // Exact (case-insensitive) device name match first; otherwise the single device whose
    // name is a suffix of the requested name, or -1 when several devices match.
    private static int FindDeviceByName(string name)
    {
        if (string.IsNullOrEmpty(name)) return -1;

        var count = MidiInterop.GetDeviceCount();
        for (var i = 0; i < count; i++)
        {
            if (MidiInterop.GetDeviceName(i).Equals(name, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        var best = -1;
        for (var i = 0; i < count; i++)
        {
            var deviceName = MidiInterop.GetDeviceName(i);
            // Empty device names are skipped because every string ends with an empty string.
            if (deviceName.Length == 0) continue;
            if (!name.EndsWith(deviceName, StringComparison.OrdinalIgnoreCase)) continue;
            if (best >= 0) return -1;   // ambiguous, refuse
            best = i;
        }
        return best;
    }

    public void Dispose() { Close(); }
}
