using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRAVINO.Services;

/// <summary>
/// TCP transport for the power supply. Connects to port 18190 by default.
/// </summary>
internal class TcpTransport : IPowerSupplyTransport, IDisposable
{
    private TcpClient? _client;
    private NetworkStream? _stream;

    public string HostAddress { get; set; } = string.Empty;
    public int    Port        { get; set; } = 18190;
    public bool   IsConnected => _stream != null && (_client?.Connected ?? false);

    public async Task<bool> ConnectAsync()
    {
        MarkDisconnected();
        _client = new TcpClient { NoDelay = true };
        using var cts = new CancellationTokenSource(3_000);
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

    // ─── Raw write ──────────────────────────────────────────────────────────────

    public async Task WriteRawAsync(string data)
    {
        if (_stream is null)
        {
            return;
        }

        var bytes = Encoding.ASCII.GetBytes(data);
        await _stream.WriteAsync(bytes);
        Log("TX RAW: " + data.Replace("\r", "<CR>").Replace("\n", "<LF>"));
    }

    private async Task WriteCoreAsync(string command)
    {
        var bytes = Encoding.ASCII.GetBytes(command + "\n");
        await _stream!.WriteAsync(bytes);
        Log("TX: " + command);
    }

    private async Task<string> ReadLineAsync()
    {
        var sb  = new StringBuilder();
        var buf = new byte[256];
        using var cts = new CancellationTokenSource(1_000);
        try
        {
            int count;
            do
            {
                count = await _stream!.ReadAsync(buf, cts.Token);
                if (count == 0) { Log("RX: <connection closed by device>"); MarkDisconnected(); break; }
                bool done = false;
                for (int i = 0; i < count; i++)
                {
                    char c = (char)buf[i];
                    if (c == '\n') { done = true; break; }
                    if (c != '\r') sb.Append(c);
                }
                if (done) break;
            } while (count > 0);
        }
        catch (OperationCanceledException)
        {
            Log("RX: <timeout 1s>");
        }
        var result = sb.ToString().Trim();
        Log($"RX: \"{result}\"");
        return result;
    }

    public async Task<string> QueryAsync(string command)
    {
        if (_stream is null) return string.Empty;
        try
        {
            // A late reply to an earlier, timed-out query is dropped, so it is not taken as this one's.
            while (_stream.DataAvailable) await _stream.ReadAsync(new byte[256]);
            await WriteCoreAsync(command);
            return await ReadLineAsync();
        }
        catch (Exception ex)
        {
            Log($"ERR Query('{command}'): {ex.GetType().Name}: {ex.Message}");
            MarkDisconnected();
            return string.Empty;
        }
    }

    /// <summary>
    /// Sends a command and reads exactly one raw byte of the response,
    /// without waiting for a newline.
    /// </summary>
    public async Task<byte?> QueryByteAsync(string command)
    {
        if (_stream is null) return null;
        try
        {
            while (_stream.DataAvailable) await _stream.ReadAsync(new byte[256]);
            await WriteCoreAsync(command);
            var buf = new byte[1];
            using var cts = new CancellationTokenSource(2_000);
            int n = await _stream.ReadAsync(buf.AsMemory(0, 1), cts.Token);
            if (n > 0)
            {
                byte val = buf[0];
                Log($"RX BYTE: 0x{val:X2}  bits={Convert.ToString(val, 2).PadLeft(8,'0')}  OutputOn={(val & 0x40) != 0}");
                return val;
            }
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
        if (_stream is null) return;
        try { await WriteCoreAsync(command); }
        catch (Exception ex) { Log($"ERR Write('{command}'): {ex.GetType().Name}: {ex.Message}"); MarkDisconnected(); }
    }

    private void MarkDisconnected()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
    }

    private static void Log(string message)
    {
#if DEBUG
        System.Diagnostics.Debug.WriteLine($"[TCP] {message}");
#endif
    }

    public void Dispose() => MarkDisconnected();
}
