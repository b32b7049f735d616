using System;
using System.Threading.Tasks;

namespace BRAVINO.Services;

/// <summary>
/// One link to a supply that speaks the text protocol: serial (SerialTransport), UDP or TCP.
/// </summary>
public interface IPowerSupplyTransport : IDisposable
{
    bool IsConnected { get; }

    /// <summary>Sends a command with the transport's line ending.</summary>
    Task WriteAsync(string command);

    /// <summary>Sends a command and returns the trimmed reply, or "" when none comes.</summary>
    Task<string> QueryAsync(string command);

    /// <summary>Sends a command and returns the first raw byte of the reply, or null.</summary>
    Task<byte?> QueryByteAsync(string command);

    /// <summary>Sends the text as it is.</summary>
    Task WriteRawAsync(string data);

    Task DisconnectAsync();
}
