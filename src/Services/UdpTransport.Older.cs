/*
 * Sends each command as one ASCII datagram ending in LF to HostAddress:Port and treats the next
 * datagram that arrives as the reply. A background loop started by ConnectAsync receives every
 * datagram into a bounded channel. Queries first empty that channel, then send, then wait up to
 * 500 ms for one entry. There is no handshake: "connected" only means a socket exists. Errors are
 * logged and returned as empty results, and they never close the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BRAVINO.Services
{
    internal class UdpTransport : IPowerSupplyTransport, IDisposable
    {
        private Socket?          _socket;
        /// <summary>
        /// Only a placeholder until ConnectAsync parses the real host and port.
        /// </summary>
        private IPEndPoint       _remote = new IPEndPoint(IPAddress.Any, 0);
        private CancellationTokenSource? _loopCts;
        /// <summary>
        /// Holds at most 64 datagrams. When full, the oldest is discarded, so a burst of
        /// unsolicited traffic cannot grow memory.
        /// </summary>
        private readonly Channel<byte[]> _rxQueue = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(64)
            {
                FullMode    = BoundedChannelFullMode.DropOldest,
                SingleReader = false
            });

        public string HostAddress { get; set; } = string.Empty;
        public int    Port        { get; set; } = 18190;

        /// <summary>
        /// True from ConnectAsync until DisconnectAsync or Dispose, whether or not the device
        /// answers.
        /// </summary>
        public bool IsConnected => _socket != null;

        public Task<bool> ConnectAsync()
        {
            // The old receive loop is cancelled before its socket is disposed.
            StopLoop();
            _socket?.Dispose();
            // IPAddress.Parse accepts only a literal address; anything else throws to the caller.
            _remote = new IPEndPoint(IPAddress.Parse(HostAddress), Port);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.EnableBroadcast = true;

            // The local port is tried as the remote port, then the next one up, then 0 so the OS
            // picks a free port. If the remote port is busy locally, Port + 1 is used.
            int[] portCandidates = { Port, Port + 1, 0 };
            int localPort = 0;
            foreach (int p in portCandidates)
            {
                try
                {
                    _socket.Bind(new IPEndPoint(IPAddress.Any, p));
                    // Reads back the port actually bound, which is what the 0 candidate needs.
                    localPort = ((IPEndPoint)_socket.LocalEndPoint!).Port;
                    Log($"Bound local port={localPort} (tried {p})");
                    break;
                }
                catch (SocketException ex)
                {
                    Log($"Bind port {p} failed: {ex.SocketErrorCode} — trying next");
                }
            }

            Log($"Connect: UDP TX->{HostAddress}:{Port}  RX<-local:{localPort}");

            _loopCts = new CancellationTokenSource();
            // The loop runs unawaited on the thread pool and ends through _loopCts or when the
            // socket is disposed.
            _ = Task.Run(() => ReceiveLoopAsync(_loopCts.Token));
            // Always reports success, because nothing is exchanged with the device here.
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            StopLoop();
            // Disposing the socket also ends a receive the loop may be waiting in.
            _socket?.Dispose();
            _socket = null;
            return Task.CompletedTask;
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            Log($"ReceiveLoop: started — waiting for datagrams");
            var buf = new byte[1024];
            while (!ct.IsCancellationRequested && _socket != null)
            {
                try
                {
                    // Only a placeholder; the sender's address comes back in the result and is
                    // merely logged.
                    EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    var result = await _socket.ReceiveFromAsync(buf, SocketFlags.None, ep, ct);
                    if (result.ReceivedBytes > 0)
                    {
                        // Slicing an array with a range copies it, so the queued payload is not
                        // overwritten by the next receive into buf.
                        var payload = buf[..result.ReceivedBytes];
                        string hex  = BitConverter.ToString(payload);
                        string asc  = Encoding.ASCII.GetString(payload).Trim('\r','\n','\0');
                        Log($"RAW RX: {result.ReceivedBytes}B  from={result.RemoteEndPoint}  hex=[{hex}]  text=\"{asc}\"");
                        // With DropOldest, TryWrite always finds room.
                        _rxQueue.Writer.TryWrite(payload);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException)    { break; }
                catch (Exception ex)
                {
                    if (!ct.IsCancellationRequested)
                        Log($"ReceiveLoop ERR: {ex.GetType().Name}: {ex.Message}");
                    // Socket errors, such as a reset reported for an earlier datagram, keep the
                    // loop running. Any other exception stops it for good.
                    if (ex is SocketException && !ct.IsCancellationRequested) continue;
                    break;
                }
            }
            Log($"ReceiveLoop: stopped");
        }

        private void StopLoop()
        {
            _loopCts?.Cancel();
            _loopCts?.Dispose();
            _loopCts = null;
        }

        private static byte[] MakePacket(string command)
            => Encoding.ASCII.GetBytes(command + "\n");

        private void LogTx(string command, byte[] packet)
        {
            string hex = BitConverter.ToString(packet);
            Log($"TX [{packet.Length}B]:  hex=[{hex}]  text=\"{command}\"");
        }

        public async Task<string> QueryAsync(string command)
        {
            if (_socket == null) return string.Empty;
            try
            {
                // Drops replies left over from earlier commands, so a late answer is not taken for
                // this one.
                while (_rxQueue.Reader.TryRead(out _)) { }
                var packet = MakePacket(command);
                LogTx(command, packet);
                await _socket.SendToAsync(packet, SocketFlags.None, _remote);
                using var cts = new CancellationTokenSource(500);
                // The first datagram to arrive counts as the whole reply, whoever sent it.
                var raw = await _rxQueue.Reader.ReadAsync(cts.Token);
                // CR, LF and NUL are trimmed from both ends. For example, "30.00\r\n" becomes
                // "30.00".
                string resp = Encoding.ASCII.GetString(raw).Trim('\r', '\n', '\0');
                Log($"RX: \"{resp}\"");
                return resp;
            }
            catch (OperationCanceledException)
            {
                Log($"RX: <timeout 500ms>  cmd='{command}'");
                // A timeout reads as an empty string; the socket stays open.
                return string.Empty;
            }
            catch (Exception ex)
            {
                Log($"ERR Query('{command}'): {ex.GetType().Name}: {ex.Message}");
                return string.Empty;
            }
        }

        public async Task<byte?> QueryByteAsync(string command)
        {
            if (_socket == null) return null;
            try
            {
                while (_rxQueue.Reader.TryRead(out _)) { }
                var packet = MakePacket(command);
                LogTx(command, packet);
                await _socket.SendToAsync(packet, SocketFlags.None, _remote);
                using var cts = new CancellationTokenSource(500);
                var raw = await _rxQueue.Reader.ReadAsync(cts.Token);
                // An empty datagram reads as no byte; otherwise only the first byte of the
                // datagram is used.
                if (raw.Length == 0) return null;
                byte b = raw[0];
                Log($"RX BYTE: 0x{b:X2}  OutputOn={(b & 0x40) != 0}");
                return b;
            }
            catch (OperationCanceledException) { Log($"RX: <timeout 500ms>  cmd='{command}'"); return null; }
            catch (Exception ex) { Log($"ERR QueryByte('{command}'): {ex.GetType().Name}: {ex.Message}"); return null; }
        }

        public async Task WriteAsync(string command)
        {
            if (_socket == null) return;
            try
            {
                var packet = MakePacket(command);
                LogTx(command, packet);
                await _socket.SendToAsync(packet, SocketFlags.None, _remote);
            }
            catch (Exception ex) { Log($"ERR Write('{command}'): {ex.GetType().Name}: {ex.Message}"); }
        }

        public async Task WriteRawAsync(string data)
        {
            if (_socket == null) return;
            try
            {
                // MakePacket adds LF here too, so a raw write goes out exactly like WriteAsync.
                var packet = MakePacket(data);
                LogTx(data, packet);
                await _socket.SendToAsync(packet, SocketFlags.None, _remote);
            }
            catch (Exception ex) { Log($"ERR WriteRaw('{data}'): {ex.GetType().Name}: {ex.Message}"); }
        }

        private static void Log(string message)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"[UDP {DateTime.Now:HH:mm:ss.fff}] {message}");
            }
            catch { }
        }

        public void Dispose()
        {
            // Stops the loop before disposing the socket, in the same order as DisconnectAsync.
            StopLoop();
            _socket?.Dispose();
            _socket = null;
        }
    }
}
