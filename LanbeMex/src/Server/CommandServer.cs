/*
 * Serves a loopback-only TCP port that takes one JSON command per line and answers each with one
 * JSON response string. It routes commands to the TimecodeEngine and the ArtNet and MTC outputs.
 * The engine's StatusUpdate events are pushed to every connected client. Each client's read task
 * calls OnMessageReceived directly, so commands from different clients can run concurrently. The
 * client list is guarded by _clientsLock and copied before broadcasting. Start binds the listener
 * and launches the accept loop; Dispose unsubscribes from the engine, cancels and stops accepting,
 * and disposes all clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LanbeMex.Devices;
using LanbeMex.Engine;
using LanbeMex.Models;
using LanbeMex.Output;

namespace LanbeMex.Server
{
    public sealed class CommandServer : IDisposable
    {
        private readonly TimecodeEngine _engine;
        private readonly ArtNetOutput _artNetOutput;
        private readonly MtcOutput _mtcOutput;
        /// <summary>
        /// Holds each connection from acceptance until its Disconnected event removes it.
        /// </summary>
        private readonly List<ClientConnection> _clients = new List<ClientConnection>();
        private readonly object _clientsLock = new object();

        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private bool _disposed;

        public int ActualPort { get; private set; }
        public event Action? ShutdownRequested;

        public CommandServer(TimecodeEngine engine, ArtNetOutput artNetOutput, MtcOutput mtcOutput)
        {
            _engine = engine;
            _artNetOutput = artNetOutput;
            _mtcOutput = mtcOutput;

            // Subscribed for the server's whole lifetime; Dispose removes the handler.
            _engine.StatusUpdate += OnStatusUpdate;
        }

        public void Start(int port)
        {
            _cts = new CancellationTokenSource();

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            ActualPort = ((IPEndPoint)_listener.LocalEndpoint).Port;

            Console.Error.WriteLine($"LanbeMex server listening on 127.0.0.1:{ActualPort}");

            // Start returns as soon as the listener is bound, so bind errors reach the caller
            // while accepting continues on the thread pool.
            _ = Task.Run(() => AcceptLoop(_cts.Token));
        }

        private async Task AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Handlers are attached and the connection is added to the list before
                    // StartReading. That way no line is missed, and a Disconnected event always
                    // finds the connection in the list.
                    var tcpClient = await _listener!.AcceptTcpClientAsync(ct);
                    var connection = new ClientConnection(tcpClient);
                    connection.MessageReceived += OnMessageReceived;
                    connection.Disconnected += OnClientDisconnected;

                    lock (_clientsLock)
                        _clients.Add(connection);

                    Console.Error.WriteLine("Client connected: " + connection.Id);
                    connection.StartReading();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Accept error: " + ex.Message);
                }
            }
        }

        private void OnMessageReceived(ClientConnection client, string message)
        {
            // A null result means no request id could be read, so the error reply uses 0.
            var parsed = JsonProtocol.ParseCommand(message);
            if (parsed == null)
            {
                client.SendMessage(JsonProtocol.CreateErrorResponse(ResponseTypes.Error, 0, "Invalid JSON command"));
                return;
            }

            var (type, requestId, data) = parsed.Value;
            // GetStatus is polled frequently, so it is not logged.
            if (type != CommandTypes.GetStatus)
                DebugLog.Write($"Command received: {type} requestId={requestId}");

            try
            {
                // An unknown type gets an error response. An exception thrown by any handler is
                // caught below and returned as an error that keeps the request's id.
                var response = type switch
                {
                    CommandTypes.Configure => HandleConfigure(requestId, data),
                    CommandTypes.Play => HandlePlay(requestId, data),
                    CommandTypes.Pause => HandlePause(requestId),
                    CommandTypes.Stop => HandleStop(requestId),
                    CommandTypes.Seek => HandleSeek(requestId, data),
                    CommandTypes.GetStatus => HandleGetStatus(requestId),
                    CommandTypes.GetMidiDevices => HandleGetMidiDevices(requestId),
                    CommandTypes.GetNetworkInterfaces => HandleGetNetworkInterfaces(requestId),
                    CommandTypes.Shutdown => HandleShutdown(requestId),
                    _ => JsonProtocol.CreateErrorResponse(ResponseTypes.Error, requestId, "Unknown command: " + type),
                };
                client.SendMessage(response);
            }
            catch (Exception ex)
            {
                client.SendMessage(JsonProtocol.CreateErrorResponse(ResponseTypes.Error, requestId, ex.Message));
            }
        }

        private string HandleConfigure(long requestId, JsonObject data)
        {
            var frameRate = JsonProtocol.GetDouble(data, "frameRate", 25.0);
            var offset = JsonProtocol.GetDouble(data, "timecodeOffsetSeconds", 0.0);

            // Accepts exactly 24, 25 or 30, or anything within 0.01 of 29.97. For example, 29.975
            // passes (difference 0.005) and 29.9 fails (difference 0.07).
            if (frameRate != 24.0 && frameRate != 25.0 && Math.Abs(frameRate - 29.97) > 0.01 && frameRate != 30.0)
            {
                return JsonProtocol.CreateErrorResponse(ResponseTypes.Configured, requestId,
                    $"Unsupported frame rate: {frameRate}. Supported: 24, 25, 29.97, 30");
            }

            // If a section is missing, that output is passed to the engine as disabled, but the
            // output object itself keeps its previous configuration.
            var artnetEnabled = false;
            var mtcEnabled = false;
            var artnetStreamId = 0;

            var artnetData = JsonProtocol.GetObject(data, "artnet");
            if (artnetData != null)
            {
                var artnetConfig = new ArtNetOutputConfig
                {
                    Enabled = JsonProtocol.GetBool(artnetData, "enabled"),
                    DestinationIP = JsonProtocol.GetString(artnetData, "destinationIP", "255.255.255.255"),
                    Port = JsonProtocol.GetInt(artnetData, "port", 6454),
                    NetworkInterfaceId = JsonProtocol.GetString(artnetData, "networkInterfaceId"),
                    StreamId = JsonProtocol.GetInt(artnetData, "streamId"),
                };
                try
                {
                    _artNetOutput.Configure(artnetConfig);
                }
                catch (Exception ex)
                {
                    DebugLog.Write($"ArtNet.Configure FAILED: {ex.GetType().Name} {ex.Message}");
                    return JsonProtocol.CreateErrorResponse(ResponseTypes.Configured, requestId, ex.Message);
                }
                // These flags are only set after Configure succeeds; a failure returns an error
                // before the engine is touched.
                artnetEnabled = artnetConfig.Enabled;
                artnetStreamId = artnetConfig.StreamId;
            }

            var mtcData = JsonProtocol.GetObject(data, "mtc");
            if (mtcData != null)
            {
                var mtcConfig = new MtcOutputConfig
                {
                    Enabled = JsonProtocol.GetBool(mtcData, "enabled"),
                    MidiDeviceId = JsonProtocol.GetString(mtcData, "midiDeviceId"),
                    MidiDeviceName = JsonProtocol.GetString(mtcData, "midiDeviceName"),
                };
                // If MTC fails here, ArtNet has already been reconfigured, but engine.Configure is
                // skipped and an error is returned.
                try
                {
                    _mtcOutput.Configure(mtcConfig);
                    mtcEnabled = mtcConfig.Enabled;
                }
                catch (Exception ex)
                {
                    return JsonProtocol.CreateErrorResponse(ResponseTypes.Configured, requestId, ex.Message);
                }
            }

            // The engine is reconfigured only after every supplied output section was accepted.
            _engine.Configure(frameRate, offset, artnetEnabled, mtcEnabled);

            // Destination and device names are read back from the outputs after configuration, not
            // echoed from the request.
            var configResponse = new JsonObject
            {
                ["artnetEnabled"] = artnetEnabled,
                ["artnetDestination"] = _artNetOutput.DestinationDescription,
                ["artnetStreamId"] = artnetStreamId,
                ["mtcEnabled"] = mtcEnabled,
                ["mtcDevice"] = _mtcOutput.DeviceName,
                ["frameRate"] = frameRate,
            };
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.Configured, requestId, configResponse);
        }

        private string HandlePlay(long requestId, JsonObject data)
        {
            var position = JsonProtocol.GetDouble(data, "positionSeconds");
            _engine.Play(position);
            // Echoes the requested position, not a value read back from the engine.
            var result = new JsonObject { ["positionSeconds"] = position };
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.PlaybackStarted, requestId, result);
        }

        private string HandlePause(long requestId)
        {
            // Pause returns the position where playback halted, which the reply reports.
            var pos = _engine.Pause();
            var result = new JsonObject { ["lastPositionSeconds"] = pos };
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.PlaybackPaused, requestId, result);
        }

        private string HandleStop(long requestId)
        {
            _engine.Stop();
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.PlaybackStopped, requestId);
        }

        private string HandleSeek(long requestId, JsonObject data)
        {
            var position = JsonProtocol.GetDouble(data, "positionSeconds");
            _engine.Seek(position);
            var result = new JsonObject { ["positionSeconds"] = position };
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.SeekCompleted, requestId, result);
        }

        private string HandleGetStatus(long requestId)
        {
            // The packet and message counters are read separately from this tuple.
            var (frameRate, positionSeconds, timecode, isPlaying, artnet, mtc) = _engine.GetStatus();
            var result = new JsonObject
            {
                ["isPlaying"] = isPlaying,
                ["positionSeconds"] = positionSeconds,
                ["frameRate"] = frameRate,
                ["timecode"] = timecode,
                ["artnetEnabled"] = artnet,
                ["artnetDestination"] = _artNetOutput.DestinationDescription,
                ["artnetPacketsSent"] = _engine.ArtnetPacketsSent,
                ["mtcEnabled"] = mtc,
                ["mtcDevice"] = _mtcOutput.DeviceName,
                ["mtcMessagesSent"] = _engine.MtcMessagesSent,
            };
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.Status, requestId, result);
        }

        private string HandleGetMidiDevices(long requestId)
        {
            // deviceCount is the length of the list built from the same enumeration.
            var devices = DeviceEnumerator.GetMidiOutputDevices();
            var deviceList = new JsonArray();
            foreach (var dev in devices)
            {
                deviceList.Add(new JsonObject
                {
                    ["deviceId"] = dev.DeviceId,
                    ["deviceName"] = dev.DeviceName,
                    ["isAvailable"] = dev.IsAvailable,
                });
            }
            var result = new JsonObject
            {
                ["devices"] = deviceList,
                ["deviceCount"] = devices.Count,
            };
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.MidiDeviceList, requestId, result);
        }

        private string HandleGetNetworkInterfaces(long requestId)
        {
            var interfaces = DeviceEnumerator.GetNetworkInterfaces();
            var ifList = new JsonArray();
            foreach (var iface in interfaces)
            {
                ifList.Add(new JsonObject
                {
                    ["interfaceId"] = iface.InterfaceId,
                    ["interfaceName"] = iface.InterfaceName,
                    ["ipAddress"] = iface.IPAddress,
                    ["subnetMask"] = iface.SubnetMask,
                    ["isUp"] = iface.IsUp,
                });
            }
            var result = new JsonObject
            {
                ["interfaces"] = ifList,
                ["interfaceCount"] = interfaces.Count,
            };
            return JsonProtocol.CreateSuccessResponse(ResponseTypes.NetworkInterfaceList, requestId, result);
        }

        private string HandleShutdown(long requestId)
        {
            // The response is built first and returned synchronously; the shutdown event is raised
            // later on a pool thread.
            var response = JsonProtocol.CreateSuccessResponse(ResponseTypes.ShuttingDown, requestId);
            // Trigger shutdown after a brief delay so the response is sent first.
            _ = Task.Run(async () =>
            {
                // OnMessageReceived sends the returned response only after this method returns,
                // and the 100 ms pause gives that send time to go out before Program starts
                // tearing down.
                await Task.Delay(100);
                ShutdownRequested?.Invoke();
            });
            return response;
        }

        private void OnStatusUpdate(double positionSeconds, string timecode, bool isPlaying)
        {
            var eventData = new JsonObject
            {
                ["positionSeconds"] = positionSeconds,
                ["timecode"] = timecode,
                ["isPlaying"] = isPlaying,
            };
            var evt = JsonProtocol.CreateEvent(EventTypes.StatusUpdate, eventData);
            // Runs on whichever thread the engine raises StatusUpdate from.
            BroadcastMessage(evt);
        }

        public void BroadcastMessage(string json)
        {
            List<ClientConnection> snapshot;
            lock (_clientsLock)
                snapshot = new List<ClientConnection>(_clients);

            foreach (var client in snapshot)
            {
                // Skips disposed clients; SendMessage checks the connection state again itself.
                if (client.IsConnected)
                    client.SendMessage(json);
            }
        }

        private void OnClientDisconnected(ClientConnection client)
        {
            Console.Error.WriteLine("Client disconnected: " + client.Id);
            lock (_clientsLock)
                _clients.Remove(client);
            // ClientConnection.Dispose returns early if it was already disposed, so this is
            // harmless when Dispose already ran.
            client.Dispose();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _engine.StatusUpdate -= OnStatusUpdate;

            // Cancelling before the listener stops makes the accept loop see the token and exit,
            // instead of logging the failed accept and retrying.
            _cts?.Cancel();

            try { _listener?.Stop(); } catch { }

            lock (_clientsLock)
            {
                foreach (var c in _clients)
                    c.Dispose();
                // Cleared so that Remove calls from read loops ending after disposal find nothing
                // left to remove.
                _clients.Clear();
            }

            _cts?.Dispose();
        }
    }
}
