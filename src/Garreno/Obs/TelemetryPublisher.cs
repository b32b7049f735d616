/*
 * Streams telemetry snapshots to one named-pipe client at a time. The constructor starts a
 * background loop that creates an outbound pipe and waits for a client. It then repeatedly
 * serializes whatever snapshot Publish last stored, so values published between ticks are
 * overwritten and never sent. After a disconnect or pipe error it waits 500 ms and opens a fresh
 * pipe, and cancellation from Dispose ends it.
 */
namespace Garreno.Obs;

using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Serves the telemetry pipe consumed by the OBS overlay. The server loop
/// runs in the background and writes the latest telemetry as one JSON line
/// every 50 ms while a client is connected.
/// </summary>
public sealed class TelemetryPublisher : IDisposable
{
    private readonly Task _server;
    private readonly string _pipeName;
    private Telemetry _latest = new();
    /// <summary>
    /// Kept as an int so it can go through Volatile; it is 1 while a client is connected and is set
    /// back to 0 in the outer finally on every exit path.
    /// </summary>
    private int _hasClient;
    private readonly CancellationTokenSource _stop = new();

    public bool HasClient => Volatile.Read(ref _hasClient) == 1;

    public TelemetryPublisher(string? pipeName = null)
    {
        _pipeName = pipeName ?? ObsPipe.Name;
        // The loop starts here, so a client that connects before the first Publish receives the
        // default Telemetry.
        _server = Task.Run(ServeAsync);
    }

    public void Publish(Telemetry value) => Volatile.Write(ref _latest, value);

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var pipe = new NamedPipeServerStream(
                    _pipeName, PipeDirection.Out, maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    Volatile.Write(ref _hasClient, 1);

                    // leaveOpen stops the writer's disposal at the end of the try block from
                    // closing the pipe, which the finally below disposes instead.
                    using var writer = new StreamWriter(
                        pipe, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                        bufferSize: 4096, leaveOpen: true);
                    while (!_stop.IsCancellationRequested && pipe.IsConnected)
                    {
                        var line = JsonSerializer.Serialize(
                            Volatile.Read(ref _latest), Telemetry.Json);
                        await writer.WriteLineAsync(line.AsMemory(), _stop.Token);
                        await writer.FlushAsync(_stop.Token);
                        await Task.Delay(50, _stop.Token);
                    }
                }
                finally
                {
                    await pipe.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // Client disconnected or pipe error — reconnect.
            }
            catch (UnauthorizedAccessException)
            {
                // Pipe name contested by another instance — retry later.
            }
            finally
            {
                Volatile.Write(ref _hasClient, 0);
            }

            try
            {
                // Pausing here keeps a pipe that fails at once from being recreated in a tight
                // loop.
                await Task.Delay(500, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Cancelling the token ends the server loop at its next awaited call or loop check.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
