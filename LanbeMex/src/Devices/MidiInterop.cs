using System.Runtime.InteropServices;
using System.Text;

namespace LanbeMex.Devices;

/// <summary>
/// MIDI output interop. Opens a destination port with CoreMIDI on macOS and
/// winmm on Windows.
/// </summary>
public sealed class MidiInterop : IDisposable
{
    private IntPtr _handle;
    private bool _isOpen;

    // CoreMIDI state. _midiPort is the client's output port and _midiEndpoint
    // is the destination from MIDIGetDestination - on macOS those are what
    // MIDISend operates on, unlike Windows where messages go straight through
    // the midiOutOpen device handle.
    private IntPtr _midiClient;
    private IntPtr _midiPort;
    private IntPtr _midiEndpoint;

    private readonly object _lock = new();

    /// <summary>
    /// Check whether a MIDI device is currently open.
    /// </summary>
    public bool IsOpen => _isOpen;

    /// <summary>
    /// Open a specific MIDI output device.
    /// </summary>
    /// <param name="deviceIndex">Zero-based index of the MIDI output device.</param>
    public void Open(int deviceIndex)
    {
        lock (_lock)
        {
            // Reopening closes the current device first, so only one device is ever held. Close
            // takes the same lock reentrantly.
            if (_isOpen) Close();

            if (OperatingSystem.IsMacOS())
            {
                OpenCoreMidi(deviceIndex);
            }
            else if (OperatingSystem.IsWindows())
            {
                OpenWinMm(deviceIndex);
            }
            else
            {
                throw new PlatformNotSupportedException("MIDI is only supported on macOS and Windows.");
            }

            // Set only after the platform open returns. A throw leaves the instance closed.
            _isOpen = true;
        }
    }

    /// <summary>
    /// Send a two-byte MIDI short message.
    /// </summary>
    public void SendShortMessage(byte status, byte data1)
    {
        // Sending while closed is a silent no-op, so callers need not check IsOpen. The send holds
        // the lock, so Close cannot free the handles while one is in use.
        lock (_lock)
        {
            if (!_isOpen) return;

            if (OperatingSystem.IsMacOS())
            {
                SendCoreMidiMessage(status, data1);
            }
            else if (OperatingSystem.IsWindows())
            {
                SendWinMmMessage(status, data1);
            }
        }
    }

    /// <summary>
    /// Close the MIDI output device.
    /// </summary>
    public void Close()
    {
        lock (_lock)
        {
            // Clearing _isOpen first makes any later send skip; a send in progress holds the lock,
            // so the handles are released only after it returns.
            if (!_isOpen) return;
            _isOpen = false;

            if (OperatingSystem.IsMacOS())
            {
                CloseCoreMidi();
            }
            else if (OperatingSystem.IsWindows())
            {
                CloseWinMm();
            }
        }
    }

    /// <summary>
    /// Get the number of available MIDI output devices.
    /// </summary>
    public static int GetDeviceCount()
    {
        if (OperatingSystem.IsMacOS())
        {
            return (int)CoreMidi.MIDIGetNumberOfDestinations();
        }
        if (OperatingSystem.IsWindows())
        {
            return (int)WinMm.midiOutGetNumDevs();
        }
        return 0;
    }

    /// <summary>
    /// Get the name of a MIDI output device by index.
    /// </summary>
    public static string GetDeviceName(int index)
    {
        if (OperatingSystem.IsMacOS())
        {
            return GetCoreMidiDeviceName(index);
        }
        if (OperatingSystem.IsWindows())
        {
            return GetWinMmDeviceName(index);
        }
        // On unsupported platforms, GetDeviceCount returns 0, so this fallback is reached only
        // when called directly.
        return $"Device {index}";
    }

    public void Dispose()
    {
        Close();
    }

    // =========================================================
    // CoreMIDI (macOS)
    // =========================================================

    private void OpenCoreMidi(int deviceIndex)
    {
        int count = (int)CoreMidi.MIDIGetNumberOfDestinations();
        // The index is validated against the live destination count, which can change between
        // enumeration and open.
        if (deviceIndex < 0 || deviceIndex >= count)
        {
            throw new ArgumentException($"MIDI device index {deviceIndex} out of range (0-{count - 1}).");
        }

        // Names are passed to CoreMIDI as CFStrings created with
        // kCFStringEncodingUTF8 (134217984 = 0x08000100).
        IntPtr clientName = CoreFoundation.CFStringCreateWithCString(IntPtr.Zero, "LanbeMex", 134217984);
        int status = CoreMidi.MIDIClientCreate(clientName, IntPtr.Zero, IntPtr.Zero, out _midiClient);
        // The client holds its own reference to the name, so the CFString can be released at once.
        CoreFoundation.CFRelease(clientName);
        if (status != 0)
        {
            throw new InvalidOperationException($"MIDIClientCreate failed with status {status}.");
        }

        IntPtr portName = CoreFoundation.CFStringCreateWithCString(IntPtr.Zero, "Output", 134217984);
        status = CoreMidi.MIDIOutputPortCreate(_midiClient, portName, out _midiPort);
        CoreFoundation.CFRelease(portName);
        if (status != 0)
        {
            // Disposing the client also releases any ports it owns. This leaves no partial state
            // behind after the throw.
            CoreMidi.MIDIClientDispose(_midiClient);
            throw new InvalidOperationException($"MIDIOutputPortCreate failed with status {status}.");
        }

        // The destination is looked up by index at open time. It refers to the same ordering as
        // GetDeviceCount on macOS.
        _midiEndpoint = CoreMidi.MIDIGetDestination((uint)deviceIndex);
        if (_midiEndpoint == IntPtr.Zero)
        {
            CoreMidi.MIDIClientDispose(_midiClient);
            throw new InvalidOperationException($"MIDIGetDestination({deviceIndex}) returned null.");
        }
    }

    private unsafe void SendCoreMidiMessage(byte status, byte data1)
    {
        // MIDIPacketList with one packet, packed:
        // [UInt32 numPackets][UInt64 timestamp][UInt16 length][data bytes].
        // Total here: 4 + 8 + 2 + 2 = 16.
        byte* packetList = stackalloc byte[16];
        int offset = 0;
        *(int*)(packetList + offset) = 1;
        offset += 4;
        *(long*)(packetList + offset) = 0L;
        offset += 8;
        *(ushort*)(packetList + offset) = 2;
        offset += 2;
        packetList[offset] = status;
        packetList[offset + 1] = data1;

        // The packet list lives on this stack frame and is only valid during this call.
        CoreMidi.MIDISend(_midiPort, _midiEndpoint, (IntPtr)packetList);
    }

    private void CloseCoreMidi()
    {
        if (_midiClient != IntPtr.Zero)
        {
            // Disposing the client frees its port too. The port and endpoint are cleared so no
            // stale handle is reused.
            CoreMidi.MIDIClientDispose(_midiClient);
            _midiClient = IntPtr.Zero;
            _midiPort = IntPtr.Zero;
            _midiEndpoint = IntPtr.Zero;
        }
    }

    private static string GetCoreMidiDeviceName(int index)
    {
        IntPtr endpoint = CoreMidi.MIDIGetDestination((uint)index);
        if (endpoint == IntPtr.Zero) return $"Device {index}";

        // The property key is looked up by the string "name".
        IntPtr nameKey = CoreFoundation.CFStringCreateWithCString(IntPtr.Zero, "name", 134217984);
        int status = CoreMidi.MIDIObjectGetStringProperty(endpoint, nameKey, out IntPtr cfStr);
        CoreFoundation.CFRelease(nameKey);
        // Any failure falls back to a generic label, so the device list never contains a null
        // name.
        if (status != 0 || cfStr == IntPtr.Zero) return $"Device {index}";

        string result = CoreFoundation.CFStringGetString(cfStr);
        // The returned string is owned by the caller and must be released after copying.
        CoreFoundation.CFRelease(cfStr);
        return result;
    }

    // =========================================================
    // Windows multimedia MIDI API
    // =========================================================

    private void OpenWinMm(int deviceIndex)
    {
        uint count = WinMm.midiOutGetNumDevs();
        if (deviceIndex < 0 || deviceIndex >= count)
        {
            throw new ArgumentException($"MIDI device index {deviceIndex} out of range (0-{count - 1}).");
        }

        // With no callback, midiOutOpen gives a plain output handle that is used only for short
        // messages.
        uint result = WinMm.midiOutOpen(out _handle, (uint)deviceIndex, IntPtr.Zero, IntPtr.Zero, 0); // CALLBACK_NULL
        if (result != 0) // MMSYSERR_NOERROR
        {
            throw new InvalidOperationException($"midiOutOpen failed with error {result}.");
        }
    }

    private void SendWinMmMessage(byte status, byte data1)
    {
        // A short message packs the status in the low byte and data1 in the next byte. For
        // example, status 0xF1 with data 0x25 packs to 0x000025F1.
        uint msg = (uint)status | ((uint)data1 << 8);
        WinMm.midiOutShortMsg(_handle, msg);
    }

    private void CloseWinMm()
    {
        if (_handle != IntPtr.Zero)
        {
            WinMm.midiOutClose(_handle);
            _handle = IntPtr.Zero;
        }
    }

    private static string GetWinMmDeviceName(int index)
    {
        var caps = new WinMm.MIDIOUTCAPS();
        // The struct size tells the API how much it may write. The Unicode layout matches the W
        // entry point.
        uint result = WinMm.midiOutGetDevCapsW((uint)index, ref caps, (uint)Marshal.SizeOf<WinMm.MIDIOUTCAPS>());
        if (result != 0) return $"Device {index}";
        return caps.szPname;
    }
}

/// <summary>
/// CoreFoundation functions needed to read CoreMIDI string properties.
/// </summary>
internal static class CoreFoundation
{
    private const string Lib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(Lib)]
    public static extern IntPtr CFStringCreateWithCString(IntPtr alloc, string cStr, uint encoding);

    [DllImport(Lib)]
    public static extern void CFRelease(IntPtr cf);

    [DllImport(Lib)]
    public static extern IntPtr CFStringGetCStringPtr(IntPtr theString, uint encoding);

    [DllImport(Lib)]
    public static extern bool CFStringGetCString(IntPtr theString, byte[] buffer, long bufferSize, uint encoding);

    [DllImport(Lib)]
    public static extern long CFStringGetLength(IntPtr theString);

    public static string CFStringGetString(IntPtr cfString)
    {
        // A null string yields empty rather than throwing.
        if (cfString == IntPtr.Zero) return "";

        // Fast path: the CFString's own UTF-8 buffer (NULL if not available).
        IntPtr cString = CFStringGetCStringPtr(cfString, 134217984 /* kCFStringEncodingUTF8 */);
        if (cString != IntPtr.Zero)
        {
            return Marshal.PtrToStringUTF8(cString) ?? "";
        }

        // Slow path: copy into a managed buffer sized for the worst case
        // (4 bytes per character in UTF-8).
        int bufferSize = (int)(CFStringGetLength(cfString) * 4 + 1);
        byte[] buffer = new byte[bufferSize];
        if (CFStringGetCString(cfString, buffer, bufferSize, 134217984))
        {
            // Trim at the first NUL. If none is found, the whole buffer is decoded.
            int end = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, end >= 0 ? end : buffer.Length);
        }

        return "";
    }
}

/// <summary>
/// CoreMIDI functions needed to open a destination port, send bytes and
/// read destination names.
/// </summary>
internal static class CoreMidi
{
    private const string Lib = "/System/Library/Frameworks/CoreMIDI.framework/CoreMIDI";

    [DllImport(Lib)]
    public static extern int MIDIClientCreate(IntPtr name, IntPtr notifyProc, IntPtr notifyRefCon, out IntPtr outClient);

    [DllImport(Lib)]
    public static extern int MIDIOutputPortCreate(IntPtr client, IntPtr portName, out IntPtr outPort);

    [DllImport(Lib)]
    public static extern int MIDISend(IntPtr port, IntPtr dest, IntPtr pktlist);

    [DllImport(Lib)]
    public static extern uint MIDIGetNumberOfDestinations();

    [DllImport(Lib)]
    public static extern IntPtr MIDIGetDestination(uint destIndex0);

    [DllImport(Lib)]
    public static extern int MIDIObjectGetStringProperty(IntPtr obj, IntPtr propertyID, out IntPtr str);

    [DllImport(Lib)]
    public static extern int MIDIClientDispose(IntPtr client);
}

/// <summary>
/// Windows multimedia MIDI API functions accessed via P/Invoke.
/// </summary>
internal static class WinMm
{
    private const string Lib = "winmm.dll";

    [DllImport(Lib)]
    public static extern uint midiOutGetNumDevs();

    [DllImport(Lib, CharSet = CharSet.Unicode)]
    public static extern uint midiOutGetDevCapsW(
        nuint uDeviceID,
        ref MIDIOUTCAPS lpMidiOutCaps,
        uint cbMidiOutCaps
    );

    [DllImport(Lib)]
    public static extern uint midiOutOpen(
        out IntPtr lphmo,
        uint uDeviceID,
        IntPtr dwCallback,
        IntPtr dwCallbackInstance,
        uint dwFlags
    );

    [DllImport(Lib)]
    public static extern uint midiOutShortMsg(
        IntPtr hmo,
        uint dwMsg
    );

    [DllImport(Lib)]
    public static extern uint midiOutClose(IntPtr hmo);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MIDIOUTCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;

        /// <summary>
        /// The device name is a fixed 32-character inline field, not a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;

        public ushort wTechnology;
        public ushort wVoices;
        public ushort wNotes;
        public ushort wChannelMask;
        public uint dwSupport;
    }
}
