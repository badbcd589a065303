/*
 * Wraps one accepted TCP client as a newline-delimited UTF-8 text channel. A background read loop
 * raises MessageReceived for each non-blank line, and SendMessage writes one line per call under a
 * lock, so replies and broadcasts from different threads don't interleave their bytes. When the
 * loop ends, by end of stream, error or disposal, its finally block raises Disconnected; the owner
 * then disposes the connection. Handlers must be attached before StartReading, or early lines are
 * dropped.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LanbeMex.Server
{
    public sealed class ClientConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();
        /// <summary>
        /// Volatile because Dispose, the read loop and senders run on different threads and must
        /// see the flag change.
        /// </summary>
        private volatile bool _disposed;

        public string Id { get; }
        public bool IsConnected => !_disposed && _client.Connected;

        public event Action<ClientConnection, string>? MessageReceived;
        public event Action<ClientConnection>? Disconnected;

        public ClientConnection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            // A short random tag (first 8 hex digits of a GUID) used in connect and disconnect log
            // lines.
            Id = Guid.NewGuid().ToString("N")[..8];
        }

        public void StartReading()
        {
            _ = Task.Run(ReadLoop);
        }

        private async Task ReadLoop()
        {
            var buffer = new byte[4096];
            var lineBuffer = new StringBuilder();
            // One decoder per connection keeps a multi-byte UTF-8 character that is split across
            // two reads until its last byte arrives.
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized for the worst case, so one full 4096-byte read always decodes into this array.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            try
            {
                while (!_disposed && _client.Connected)
                {
                    int bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                        break;

                    var charCount = decoder.GetChars(buffer, 0, bytesRead, chars, 0);
                    lineBuffer.Append(chars, 0, charCount);

                    var content = lineBuffer.ToString();
                    int newlineIndex;
                    // Emits every complete line and carries the tail forward. For example,
                    // "a\r\n\r\nb" yields "a", drops the blank middle line, and keeps "b" until a
                    // later read supplies its newline.
                    while ((newlineIndex = content.IndexOf('\n')) >= 0)
                    {
                        var line = content[..newlineIndex].TrimEnd('\r');
                        content = content[(newlineIndex + 1)..];

                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            // Handlers run synchronously on the read task, so the next read waits
                            // for them. An exception from a handler ends the loop and disconnects
                            // the client.
                            MessageReceived?.Invoke(this, line);
                        }
                    }

                    lineBuffer.Clear();
                    lineBuffer.Append(content);
                }
            }
            catch when (_disposed)
            {
                // Expected on dispose.
            }
            catch (Exception)
            {
                // Connection lost.
            }
            finally
            {
                // Raised on every exit path, including disposal, so the owner can always remove
                // the connection.
                Disconnected?.Invoke(this);
            }
        }

        public void SendMessage(string json)
        {
            // Messages to a closed or disposed connection are dropped silently.
            if (_disposed || !_client.Connected)
                return;

            lock (_writeLock)
            {
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(json + "\n");
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                catch
                {
                    // Send failure - will be cleaned up by read loop.
                }
            }
        }

        /// <summary>
        /// A second call returns early. Closing the stream makes a pending ReadAsync fail, and the
        /// "when (_disposed)" filter absorbs that.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try { _stream.Dispose(); } catch { }
            try { _client.Dispose(); } catch { }
        }
    }
}
