/*
 * Drives a supply over one TCP connection with newline-terminated ASCII commands. Every query
 * discards waiting bytes, writes, then reads a single reply line within one second. Any I/O
 * failure, or the peer closing, disposes the stream and client and nulls them, so IsConnected
 * turns false and every call becomes a no-op until ConnectAsync runs again. All traffic is logged
 * to the debug output.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRAVINO.Services
{
    /// <summary>
    /// Transport sterowania zasilaczem przez TCP.
    /// Protokół SCPI = te same polecenia co na UART.
    /// </summary>
    internal class TcpTransport : IPowerSupplyTransport, IDisposable
    {
        private TcpClient? _client;
        private NetworkStream? _stream;

        public string HostAddress { get; set; } = string.Empty;
        /// <summary>
        /// Used unless the caller sets another port before ConnectAsync.
        /// </summary>
        public int Port { get; set; } = 18190;

        /// <summary>
        /// Needs both the stream and a socket that still reports Connected.
        /// </summary>
        public bool IsConnected => _stream != null && (_client?.Connected ?? false);

        public async Task<bool> ConnectAsync()
        {
            // Any earlier connection is closed first, so a reconnect never leaves two sockets
            // open.
            MarkDisconnected();
            _client = new TcpClient { NoDelay = true };
            // Connecting may take three seconds. A timeout or refusal throws to the caller, since
            // nothing here catches it, and _stream stays null.
            using var cts = new CancellationTokenSource(3000);
            await _client.ConnectAsync(HostAddress, Port, cts.Token);
            _stream = _client.GetStream();
            Log($"Connect: TCP {HostAddress}:{Port}");
            return true;
        }

        public Task DisconnectAsync()
        {
            MarkDisconnected();
            return Task.CompletedTask;
        }

        public async Task WriteRawAsync(string data)
        {
            if (_stream == null) return;
            // Sent exactly as given, with no newline added and no error handling.
            var bytes = System.Text.Encoding.ASCII.GetBytes(data);
            await _stream.WriteAsync(bytes);
            Log("TX RAW: " + data.Replace("\r", "<CR>").Replace("\n", "<LF>"));
        }

        private async Task WriteCoreAsync(string command)
        {
            // Each command is ended with LF. Callers check _stream before getting here, hence the
            // null-forgiving operator.
            var bytes = System.Text.Encoding.ASCII.GetBytes(command + "\n");
            await _stream!.WriteAsync(bytes);
            Log($"TX: {command}");
        }

        private async Task<string> ReadLineAsync()
        {
            var sb = new StringBuilder();
            var buf = new byte[256];
            // One second covers the whole line, not each read, so a slow trickle of bytes also
            // ends at the timeout.
            using var cts = new CancellationTokenSource(1000);
            try
            {
                while (true)
                {
                    int n = await _stream!.ReadAsync(buf, cts.Token);
                    // Zero bytes means the peer closed the connection. The link is torn down and
                    // whatever text arrived is still returned.
                    if (n == 0)
                    {
                        Log("RX: <connection closed by device>");
                        MarkDisconnected();
                        break;
                    }
                    bool eol = false;
                    for (int i = 0; i < n; i++)
                    {
                        // Bytes become chars one to one, CR is dropped and LF ends the line. Bytes
                        // after the LF in the same chunk are not kept.
                        char c = (char)buf[i];
                        if (c == '\n') { eol = true; break; }
                        if (c != '\r') sb.Append(c);
                    }
                    if (eol) break;
                }
            }
            catch (OperationCanceledException) { Log("RX: <timeout 1s>"); }
            string resp = sb.ToString().Trim();
            Log($"RX: \"{resp}\"");
            return resp;
        }

        public async Task<string> QueryAsync(string command)
        {
            if (_stream == null) return string.Empty;
            try
            {
                while (_stream.DataAvailable) await _stream.ReadAsync(new byte[256]);
                // Stale bytes were drained just before, so the line read next belongs to this
                // command.
                await WriteCoreAsync(command);
                return await ReadLineAsync();
            }
            catch (Exception ex)
            {
                Log($"ERR Query('{command}'): {ex.GetType().Name}: {ex.Message}");
                // Any failure drops the connection and the caller gets an empty string.
                MarkDisconnected();
                return string.Empty;
            }
        }

        public async Task<byte?> QueryByteAsync(string command)
        {
            if (_stream == null) return null;
            try
            {
                while (_stream.DataAvailable) await _stream.ReadAsync(new byte[256]);
                await WriteCoreAsync(command);
                var buf = new byte[1];
                using var cts = new CancellationTokenSource(2000);
                // Reads exactly one byte and waits up to two seconds for it, twice the line
                // timeout.
                int n = await _stream.ReadAsync(buf.AsMemory(0, 1), cts.Token);
                // The log shows the byte in hex and binary and reads bit 0x40 as OutputOn; the
                // byte itself is returned unchanged.
                if (n > 0) { byte b = buf[0]; Log($"RX BYTE: 0x{b:X2}  bits={System.Convert.ToString(b, 2).PadLeft(8, '0')}  OutputOn={(b & 0x40) != 0}"); return b; }
                Log("RX: <empty response to '" + command + "'>");
                return null;
            }
            catch (Exception ex)
            {
                Log($"ERR QueryByte('{command}'): {ex.GetType().Name}: {ex.Message}");
                MarkDisconnected();
                return null;
            }
        }

        public async Task WriteAsync(string command)
        {
            if (_stream == null) return;
            try { await WriteCoreAsync(command); }
            catch (Exception ex) { Log($"ERR Write('{command}'): {ex.GetType().Name}: {ex.Message}"); MarkDisconnected(); }
        }

        private void MarkDisconnected()
        {
            _stream?.Dispose();   // zamyka gniazdo — peer dostanie FIN i sesja serwera się kończy
            _client?.Dispose();
            // Nulling both fields is what makes IsConnected false and turns later calls into
            // no-ops.
            _stream = null;
            _client = null;
        }

        private static void Log(string message)
        {
            try
            {
                // Logging failures are swallowed so they can never break communication.
                System.Diagnostics.Debug.WriteLine($"[TCP {DateTime.Now:HH:mm:ss.fff}] {message}");
            }
            catch { }
        }

        public void Dispose() => MarkDisconnected();
    }
}
