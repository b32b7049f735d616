using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace BRAVINO.Services;

/// <summary>
/// UDP transport for the power supply.
/// Sends ASCII commands terminated with LF to port 18190 by default.
/// </summary>
internal class UdpTransport : IPowerSupplyTransport, IDisposable
{
    public string HostAddress { get; set; } = string.Empty;
    public int    Port        { get; set; } = 18190;
    public bool   IsConnected => _socket is not null;

    private Socket? _socket;
    private IPEndPoint _remote = new IPEndPoint(IPAddress.Any, 0);
    private CancellationTokenSource? _loopCts;
    private readonly Channel<byte[]> _rxQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = false,
    });

    public Task<bool> ConnectAsync()
    {
        StopLoop();
        _socket?.Dispose();
        _remote = new IPEndPoint(IPAddress.Parse(HostAddress), Port);
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.EnableBroadcast = true;

        // Try to bind a local port: port, port+1, 0 (any)
        int boundPort = 0;
        foreach (int tryPort in new[] { Port, Port + 1, 0 })
        {
            try
            {
                _socket.Bind(new IPEndPoint(IPAddress.Any, tryPort));
                boundPort = ((IPEndPoint)_socket.LocalEndPoint!).Port;
                Log($"Bound local port={boundPort} (tried {tryPort})");
                break;
            }
            catch (SocketException ex)
            {
                Log($"Bind port {tryPort} failed: {ex.SocketErrorCode} — trying next");
            }
        }

        Log($"Connect: UDP TX->{HostAddress}:{Port}  RX<-local:{boundPort}");
        _loopCts = new CancellationTokenSource();
        _ = Task.Run(() => ReceiveLoopAsync(_loopCts.Token));
        return Task.FromResult(true);
    }

    public Task DisconnectAsync()
    {
        StopLoop();
        _socket?.Dispose();
        _socket = null;
        return Task.CompletedTask;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        Log("ReceiveLoop: started — waiting for datagrams");
        byte[] buf = new byte[1024];
        while (!ct.IsCancellationRequested && _socket != null)
        {
            try
            {
                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                var result = await _socket.ReceiveFromAsync(buf.AsMemory(), SocketFlags.None, ep, ct);
                if (result.ReceivedBytes > 0)
                {
                    byte[] data = buf[..result.ReceivedBytes];
                    string hex  = BitConverter.ToString(data);
                    string txt  = Encoding.ASCII.GetString(data).Trim('\r','\n','\0');
                    Log($"RAW RX: {result.ReceivedBytes}B  from={result.RemoteEndPoint}  hex=[{hex}]  text=\"{txt}\"");
                    _rxQueue.Writer.TryWrite(data);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException)    { break; }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    Log("ReceiveLoop ERR: " + ex.GetType().Name + ": " + ex.Message);
                // A socket error such as a connection-reset report after a send to a closed port
                // is transient: the loop goes on receiving.
                if (ex is SocketException && !ct.IsCancellationRequested) continue;
                break;
            }
        }
        Log("ReceiveLoop: stopped");
    }

    private void StopLoop()
    {
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _loopCts = null;
    }

    // ASCII + LF terminator only (no CR)
    private static byte[] MakePacket(string command) => Encoding.ASCII.GetBytes(command + "\n");

    private void LogTx(string command, byte[] packet)
    {
        string hex = BitConverter.ToString(packet);
        Log($"TX [{packet.Length}B]:  hex=[{hex}]  text=\"{command}\"");
    }

    public async Task<string> QueryAsync(string command)
    {
        if (_socket is null) return string.Empty;
        try
        {
            while (_rxQueue.Reader.TryRead(out _)) { /* discard stale datagrams */ }

            byte[] packet = MakePacket(command);
            LogTx(command, packet);
            await _socket.SendToAsync(new ArraySegment<byte>(packet), SocketFlags.None, _remote);

            using var cts = new CancellationTokenSource(500);
            byte[] rxData = await _rxQueue.Reader.ReadAsync(cts.Token);
            string txt = Encoding.ASCII.GetString(rxData).Trim('\r','\n','\0');
            Log($"RX: \"{txt}\"");
            return txt;
        }
        catch (OperationCanceledException)
        {
            Log($"RX: <timeout 500ms>  cmd='{command}'");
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
        if (_socket is null) return null;
        try
        {
            while (_rxQueue.Reader.TryRead(out _)) { }

            byte[] packet = MakePacket(command);
            LogTx(command, packet);
            await _socket.SendToAsync(new ArraySegment<byte>(packet), SocketFlags.None, _remote);

            using var cts = new CancellationTokenSource(500);
            byte[] rx = await _rxQueue.Reader.ReadAsync(cts.Token);
            if (rx.Length > 0)
            {
                byte val = rx[0];
                Log($"RX BYTE: 0x{val:X2}  OutputOn={(val & 0x40) != 0}");
                return val;
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            Log($"RX: <timeout 500ms>  cmd='{command}'");
            return null;
        }
        catch (Exception ex)
        {
            Log($"ERR QueryByte('{command}'): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    public async Task WriteAsync(string command)
    {
        if (_socket is null) return;
        try
        {
            byte[] packet = MakePacket(command);
            LogTx(command, packet);
            await _socket.SendToAsync(new ArraySegment<byte>(packet), SocketFlags.None, _remote);
        }
        catch (Exception ex)
        {
            Log($"ERR Write('{command}'): {ex.GetType().Name}: {ex.Message}");
        }
    }

    public async Task WriteRawAsync(string data)
    {
        if (_socket is null) return;
        try
        {
            byte[] packet = MakePacket(data);
            LogTx(data, packet);
            await _socket.SendToAsync(new ArraySegment<byte>(packet), SocketFlags.None, _remote);
        }
        catch (Exception ex)
        {
            Log($"ERR WriteRaw('{data}'): {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void Log(string message)
    {
#if DEBUG
        System.Diagnostics.Debug.WriteLine($"[UDP] {message}");
#endif
    }

    public void Dispose()
    {
        StopLoop();
        _socket?.Dispose();
        _socket = null;
    }
}
