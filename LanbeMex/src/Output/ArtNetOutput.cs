/*
 * Sends Art-Net OpTimeCode packets over UDP. Configure builds a socket, optionally bound to one
 * interface, and a list of destination endpoints, both guarded by _lock. SendTimecodePacket
 * snapshots them under the lock, converts seconds to timecode through TimecodeCalculator, fills
 * the shared 19-byte packet and sends it to every destination. Calling Configure again, or Close,
 * disposes the current socket and clears the destinations. After that, sends do nothing until an
 * enabled configuration is applied, and before the first enabled Configure no socket exists at
 * all.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LanbeMex.Engine;
using LanbeMex.Models;

namespace LanbeMex.Output;

/// <summary>
/// Art-Net timecode output: OpTimeCode packet (op 0x9700).
/// </summary>
public sealed class ArtNetOutput : IDisposable
{
    /// <summary>
    /// One buffer reused for every send: the header is written once in the constructor, byte 13 by
    /// Configure and bytes 14..18 on each send.
    /// </summary>
    private readonly byte[] _packet = new byte[19];
    private UdpClient? _udpClient;
    private readonly List<IPEndPoint> _destinations = new();
    private readonly object _lock = new();
    private string _destinationIP = "255.255.255.255";
    private int _port = 6454;
    /// <summary>
    /// Limits send-failure logging to one message per Configure call, which resets it.
    /// </summary>
    private bool _sendErrorLogged;
    /// <summary>
    /// Counts sends since the last Configure and drives the sampled debug logging in
    /// SendTimecodePacket.
    /// </summary>
    private long _sendCount;

    public string DestinationDescription
    {
        get
        {
            lock (_lock)
            {
                // Lists the resolved endpoints; with none resolved (disabled, closed or invalid
                // IP) it falls back to the stored address and port.
                if (_destinations.Count > 0)
                    return string.Join(", ", _destinations);
                return $"{_destinationIP}:{_port}";
            }
        }
    }

    public ArtNetOutput()
    {
        InitPacketHeader();
    }

    /// <summary>
    /// Bytes 0..7 are the ID "Art-Net" plus a zero terminator, 8..9 the opcode 0x9700 low byte
    /// first, 10..11 protocol version 14 high byte first, so with the five timecode bytes the
    /// packet is 19 bytes in all.
    /// </summary>
    private void InitPacketHeader()
    {
        _packet[0] = (byte)'A';
        _packet[1] = (byte)'r';
        _packet[2] = (byte)'t';
        _packet[3] = (byte)'-';
        _packet[4] = (byte)'N';
        _packet[5] = (byte)'e';
        _packet[6] = (byte)'t';
        _packet[7] = 0;
        _packet[8] = 0x00;
        _packet[9] = 0x97;
        _packet[10] = 0;
        _packet[11] = 14;
        _packet[12] = 0; // filler
        _packet[13] = 0; // stream id, set in Configure
                         // 14..18: timecode value + type, filled per send
    }

    public void Configure(ArtNetOutputConfig config)
    {
        lock (_lock)
        {
            DebugLog.Write($"ArtNet.Configure: enabled={config.Enabled} destIP='{config.DestinationIP}' port={config.Port} interfaceId='{config.NetworkInterfaceId}' streamId={config.StreamId}");
            LogInterfaces();

            // The trimmed values are written back into the caller's config object, so the
            // broadcast comparison and the interface lookup below see them trimmed.
            config.DestinationIP = config.DestinationIP.Trim();
            config.NetworkInterfaceId = config.NetworkInterfaceId.Trim();

            _destinationIP = config.DestinationIP;
            _port = config.Port;
            _sendErrorLogged = false;
            _sendCount = 0;
            // Stream ids outside 0..255 are clamped, e.g. 300 becomes 255 and -1 becomes 0.
            _packet[13] = (byte)Math.Clamp(config.StreamId, 0, 255);

            // The previous socket is torn down before anything else, so a disabled reconfigure
            // stops all sending to the old destinations.
            _udpClient?.Dispose();
            _udpClient = null;
            _destinations.Clear();

            if (!config.Enabled) { DebugLog.Write("ArtNet.Configure: output disabled, socket closed"); return; }

            _udpClient = new UdpClient();
            _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            // Bind to the requested interface so outbound datagrams leave through it;
            // without a resolved interface the socket stays unbound and the OS routes.
            var boundIface = ResolveInterface(config.NetworkInterfaceId);
            if (boundIface != null)
            {
                // Port 0 lets the OS pick the source port; only the source address is pinned to
                // the interface.
                _udpClient.Client.Bind(new IPEndPoint(boundIface.Address, 0));
                DebugLog.Write($"ArtNet: bound to {boundIface.Address}/{boundIface.PrefixLength} for interface '{config.NetworkInterfaceId}'");
            }
            else if (!string.IsNullOrEmpty(config.NetworkInterfaceId))
            {
                DebugLog.Write($"ArtNet: interface '{config.NetworkInterfaceId}' NOT FOUND; unbound socket, OS default routing");
            }
            else
            {
                DebugLog.Write("ArtNet: no interface selected; unbound socket");
            }

            _udpClient.EnableBroadcast = true;

            // Only the limited broadcast address is rewritten into per-interface targets; any
            // other value is used as given.
            if (config.DestinationIP == "255.255.255.255")
            {
                if (boundIface != null)
                {
                    if (IPAddress.IsLoopback(boundIface.Address))
                    {
                        _destinations.Add(new IPEndPoint(IPAddress.Loopback, config.Port));
                    }
                    else
                    {
                        var directed = DirectedBroadcast(boundIface);
                        _destinations.Add(new IPEndPoint(directed ?? IPAddress.Broadcast, config.Port));
                    }
                }
                else
                {
                    // No interface resolved: send a directed broadcast on every up,
                    // non-loopback IPv4 interface.
                    foreach (var info in AllUpIPv4Unicasts())
                    {
                        var directedOther = DirectedBroadcast(info);
                        if (directedOther != null)
                        {
                            var other = new IPEndPoint(directedOther, config.Port);
                            // Two addresses on the same subnet produce the same directed
                            // broadcast, so it is added only once.
                            if (!_destinations.Any(d => d.Equals(other)))
                                _destinations.Add(other);
                        }
                    }
                    // When no usable interface exists, the limited broadcast keeps at least one
                    // destination in the list.
                    if (_destinations.Count == 0)
                        _destinations.Add(new IPEndPoint(IPAddress.Broadcast, config.Port));
                }
            }
            else
            {
                // A parse failure leaves the list empty, which makes every SendTimecodePacket
                // return early.
                if (IPAddress.TryParse(config.DestinationIP, out var destAddr))
                    _destinations.Add(new IPEndPoint(destAddr, config.Port));
                else
                    DebugLog.Write($"ArtNet: INVALID destination IP '{config.DestinationIP}' — nothing will be sent");
            }

            DebugLog.Write($"ArtNet: effective destination(s): {string.Join(", ", _destinations)} streamId={_packet[13]} localEP={_udpClient.Client.LocalEndPoint}");
        }
    }

    /// <summary>
    /// The lock is held only to copy the socket and destinations, so network I/O never runs while
    /// Configure or Close waits on it.
    /// </summary>
    public void SendTimecodePacket(double timeSeconds, double frameRate)
    {
        UdpClient? client;
        IPEndPoint[] destinations;

        lock (_lock)
        {
            client = _udpClient;
            destinations = _destinations.ToArray();
        }

        if (client == null || destinations.Length == 0) return;

        // Fields go frames-first into bytes 14..17 with the rate code in byte 18; e.g. 3725.5 s at
        // 25 fps gives 93137 frames, i.e. 01:02:05:12, stored as 12, 5, 2, 1.
        var (hours, minutes, seconds, frames) = TimecodeCalculator.SecondsToTimecode(timeSeconds, frameRate);
        _packet[14] = (byte)frames;
        _packet[15] = (byte)seconds;
        _packet[16] = (byte)minutes;
        _packet[17] = (byte)hours;
        _packet[18] = TimecodeCalculator.GetArtNetType(frameRate);

        var sendNo = Interlocked.Increment(ref _sendCount);
        // Logs only the first three sends and every 500th after a Configure, and only while debug
        // logging is on.
        var chatty = DebugLog.Enabled && (sendNo <= 3 || sendNo % 500 == 0);

        foreach (var dest in destinations)
        {
            // Each destination is tried on its own, so an exception from one endpoint does not
            // stop sends to the rest.
            try
            {
                var n = client.Send(_packet, _packet.Length, dest);
                if (chatty)
                    DebugLog.Write($"ArtNet.Send #{sendNo}: {n} bytes -> {dest} tc={_packet[17]:00}:{_packet[16]:00}:{_packet[15]:00}:{_packet[14]:00} type={_packet[18]} streamId={_packet[13]} localEP={client.Client.LocalEndPoint}");
            }
            catch (Exception ex)
            {
                // logging hook only — never interferes with the send path
                lock (_lock) { if (!_sendErrorLogged) { _sendErrorLogged = true; DebugLog.Write($"ArtNet.Send #{sendNo}: FAILED -> {dest}: {ex.GetType().Name} {ex.Message}"); } }
            }
        }
    }

    /// <summary>
    /// Lists every adapter that has an IPv4 address or is up; enumeration errors are logged and
    /// swallowed so Configure continues.
    /// </summary>
    private static void LogInterfaces()
    {
        if (!DebugLog.Enabled) return;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var ipv4 = nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => $"{a.Address}/{a.PrefixLength}");
                var label = string.Join(",", ipv4);
                if (label.Length > 0 || nic.OperationalStatus == OperationalStatus.Up)
                    DebugLog.Write($"ArtNet.Interfaces: id='{nic.Id}' name='{nic.Name}' status={nic.OperationalStatus} type={nic.NetworkInterfaceType} ipv4=[{label}]");
            }
        }
        catch (Exception ex) { DebugLog.Write("ArtNet.Interfaces: enumeration failed: " + ex.Message); }
    }

    /// <summary>
    /// Can be called more than once and is what Dispose runs; it keeps the stored address and port,
    /// so DestinationDescription reports them afterwards.
    /// </summary>
    public void Close()
    {
        lock (_lock)
        {
            _udpClient?.Dispose();
            _udpClient = null;
            _destinations.Clear();
        }
    }

    /// <summary>
    /// An IPv4 string matches that exact address on any adapter; any other string matches an
    /// adapter's Id or Name and returns its first IPv4 address. Operational status is not checked,
    /// and no match returns null.
    /// </summary>
    private static UnicastIPAddressInformation? ResolveInterface(string interfaceId)
    {
        if (string.IsNullOrEmpty(interfaceId)) return null;

        // Try by IP first.
        IPAddress? wantedIP = null;
        if (IPAddress.TryParse(interfaceId, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
            wantedIP = parsed;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (wantedIP != null && unicast.Address.Equals(wantedIP)) return unicast;
                if (wantedIP == null && (nic.Id == interfaceId || nic.Name == interfaceId)) return unicast;
            }
        }
        return null;
    }

    /// <summary>
    /// Directed broadcast for an IPv4 unicast: broadcast = address | inverted(mask).
    /// Returns null when the prefix length is outside the range 1..31.
    /// </summary>
    private static IPAddress? DirectedBroadcast(UnicastIPAddressInformation unicast)
    {
        var prefix = unicast.PrefixLength;
        if (prefix <= 0 || prefix >= 32) return null; // /32 host and malformed lengths: no broadcast at all

        // GetAddressBytes is in network order, so on little-endian machines the value is reversed
        // into host order for the mask arithmetic and reversed back before building the address.
        var ipBytes = unicast.Address.GetAddressBytes();
        var ipHost = BitConverter.ToUInt32(ipBytes, 0);
        if (BitConverter.IsLittleEndian) ipHost = BinaryPrimitives.ReverseEndianness(ipHost);

        var mask = uint.MaxValue << (32 - prefix);
        var broadcast = ipHost | ~mask;

        if (BitConverter.IsLittleEndian) broadcast = BinaryPrimitives.ReverseEndianness(broadcast);
        var broadcastBytes = BitConverter.GetBytes(broadcast);
        return new IPAddress(broadcastBytes);
    }

    /// <summary>
    /// Yields the IPv4 addresses of up, non-loopback adapters, enumerating the adapters afresh each
    /// time it is iterated.
    /// </summary>
    private static IEnumerable<UnicastIPAddressInformation> AllUpIPv4Unicasts()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                var b = unicast.Address.GetAddressBytes();
                if (b[0] == 169 && b[1] == 254) continue; // link-local 169.254.0.0/16 is not routed

                yield return unicast;
            }
        }
    }

    public void Dispose() { Close(); }
}
