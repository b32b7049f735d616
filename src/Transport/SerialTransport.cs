/*
 * Talks ASCII over a serial port at 8 data bits, no parity, one stop bit and no handshake. Each
 * send first discards unread input, so a reply can only come from the command just written.
 * Replies are polled every 5 ms: QueryAsync stops at a newline, QueryByteAsync when the line falls
 * silent. SlowMode lengthens every wait. Timeouts and port errors during a query return "" or
 * null, while a failure to open the port throws from ConnectAsync.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRAVINO.Services;

namespace BRAVINO.Transport
{
    /// <summary>
    /// Serial transport for supplies that speak the ASCII text protocol (KA3005PS, KA3010P, KWR102).
    /// A reply ends at a newline or when the line goes quiet; no reply within the timeout reads as "".
    /// </summary>
    public class SerialTransport : IPowerSupplyTransport
    {
        private SerialPort? _port;

        public string PortName { get; set; } = string.Empty;
        /// <summary>
        /// Applies on the next ConnectAsync; an open port keeps its rate.
        /// </summary>
        public int BaudRate { get; set; } = 9600;
        /// <summary>Appends LF to every command sent with WriteAsync and QueryAsync.</summary>
        public bool AppendNewline { get; set; }
        /// <summary>Raises DTR and RTS when the port opens.</summary>
        public bool DtrRts { get; set; }
        /// <summary>Longer waits for supplies that answer slowly.</summary>
        public bool SlowMode { get; set; }

        /// <summary>
        /// False before ConnectAsync and after Close, because _port is null then.
        /// </summary>
        public bool IsConnected => _port?.IsOpen ?? false;

        /// <summary>
        /// How long to wait for the first byte of a reply, also used as the port's read and write
        /// timeouts.
        /// </summary>
        private int ReplyTimeoutMs => SlowMode ? 1000 : 500;
        /// <summary>
        /// Silence that ends a reply which has begun: 40 ms normally, 100 ms in SlowMode.
        /// </summary>
        private int QuietMs => SlowMode ? 100 : 40;

        public Task<bool> ConnectAsync()
        {
            // A previously open port is released first, so the same port name can be opened again.
            _port?.Dispose();
            var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = ReplyTimeoutMs,
                WriteTimeout = ReplyTimeoutMs,
                Encoding = Encoding.ASCII,
            };
            try
            {
                // Open throws for a missing or busy port, and the error goes to the caller.
                port.Open();
                if (DtrRts)
                {
                    // DTR and RTS are raised only after the port is open.
                    port.DtrEnable = true;
                    port.RtsEnable = true;
                }
            }
            catch
            {
                // The half-built port is disposed before the error is rethrown, so it does not
                // stay claimed.
                port.Dispose();
                throw;
            }
            // _port is set only after a successful open.
            _port = port;
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            Close();
            return Task.CompletedTask;
        }

        /// <summary>
        /// LF is added only when AppendNewline is set; otherwise the command goes out bare.
        /// </summary>
        private byte[] Frame(string command) =>
            Encoding.ASCII.GetBytes(AppendNewline ? command + "\n" : command);

        private async Task SendAsync(byte[] bytes)
        {
            // Works on a local copy, so a Close running at the same time cannot null the port
            // mid-send.
            var port = _port;
            if (port == null || !port.IsOpen) return;
            // Unread bytes are dropped, so leftovers from an earlier exchange cannot be taken as
            // this reply.
            port.DiscardInBuffer();
            await port.BaseStream.WriteAsync(bytes);
            await port.BaseStream.FlushAsync();
            // In SlowMode the device gets 50 ms more before the reply is polled.
            if (SlowMode) await Task.Delay(50);
        }

        public Task WriteAsync(string command) => SendAsync(Frame(command));

        /// <summary>
        /// Raw data never gets the LF that AppendNewline would add.
        /// </summary>
        public Task WriteRawAsync(string data) => SendAsync(Encoding.ASCII.GetBytes(data));

        public async Task<string> QueryAsync(string command)
        {
            // Returns at once with an empty string when no port is open, without touching the
            // line.
            if (!IsConnected) return string.Empty;
            try
            {
                await SendAsync(Frame(command));
                var reply = await ReadReplyAsync(stopAtNewline: true);
                // Trims CR, LF, NUL and spaces from both ends, including the leading LF that
                // ReadReplyAsync keeps when a reply starts with one.
                return Encoding.ASCII.GetString(reply).Trim('\r', '\n', '\0', ' ');
            }
            catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.IO.IOException)
            {
                return string.Empty;
            }
        }

        public async Task<byte?> QueryByteAsync(string command)
        {
            if (!IsConnected) return null;
            try
            {
                await SendAsync(Frame(command));
                var reply = await ReadReplyAsync(stopAtNewline: false);
                // Only the first byte counts; no reply within the timeout gives null.
                return reply.Length > 0 ? reply[0] : null;
            }
            catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.IO.IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Waits up to the reply timeout for the first byte, then collects bytes until a newline
        /// (when asked) or until the line has been quiet for a short while.
        /// </summary>
        private async Task<byte[]> ReadReplyAsync(bool stopAtNewline)
        {
            // Callers check IsConnected first, hence the null-forgiving operator.
            var port = _port!;
            var received = new System.Collections.Generic.List<byte>();
            // The deadline limits only the wait for the first byte. Once data flows, the quiet gap
            // alone ends the read.
            var deadline = Environment.TickCount64 + ReplyTimeoutMs;
            // Only read once some bytes have arrived, and it is set whenever they do.
            long lastByteAt = 0;
            while (true)
            {
                int available = port.BytesToRead;
                if (available > 0)
                {
                    var buf = new byte[available];
                    // Reads only what the driver already holds, so this call never blocks on
                    // ReadTimeout.
                    int n = port.Read(buf, 0, available);
                    for (int i = 0; i < n; i++)
                    {
                        // A newline ends the reply only after some data, so a reply that starts
                        // with LF is not mistaken for an empty one. Bytes after the ending newline
                        // in the same chunk are dropped. For "30.00\r\n", the read returns
                        // "30.00\r".
                        if (stopAtNewline && buf[i] == (byte)'\n' && received.Count > 0)
                            return received.ToArray();
                        received.Add(buf[i]);
                    }
                    // Each chunk restarts the quiet timer.
                    lastByteAt = Environment.TickCount64;
                }
                else if (received.Count > 0 && Environment.TickCount64 - lastByteAt >= QuietMs)
                {
                    // With the default 40 ms, a reply whose last byte came 40 ms ago counts as
                    // complete.
                    return received.ToArray();
                }
                else if (received.Count == 0 && Environment.TickCount64 >= deadline)
                {
                    // Nothing arrived within ReplyTimeoutMs, so the reply is empty and callers
                    // turn it into "" or null.
                    return Array.Empty<byte>();
                }
                // The loop polls every 5 ms instead of waiting on the port's events.
                await Task.Delay(5);
            }
        }

        private void Close()
        {
            // Close errors are ignored, so Dispose and DisconnectAsync always finish and free the
            // port.
            try { if (_port?.IsOpen == true) _port.Close(); } catch { }
            _port?.Dispose();
            _port = null;
        }

        public void Dispose() => Close();
    }
}
