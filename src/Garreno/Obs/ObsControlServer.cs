namespace Garreno.Obs;

using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A request from the OBS overlay (Stream Deck) to switch the output or pick a quick preset.
/// </summary>
public sealed class ObsOutputRequest
{
    /// <summary>How long after it arrives a request may still act.</summary>
    public const int FreshMs = 1500;

    /// <summary>The control session of the telemetry the client acted on.</summary>
    public string Session { get; init; } = "";
    /// <summary>The output state the client saw.</summary>
    public bool ExpectedOn { get; init; }
    /// <summary>The output state the client asks for.</summary>
    public bool DesiredOn { get; init; }
    /// <summary>"setPreset", or anything else to toggle the output.</summary>
    public string Action { get; init; } = "toggle";
    /// <summary>Index into ObsQuickPresets.Values for "setPreset" (0-5).</summary>
    public int? Preset { get; init; }

    [JsonIgnore]
    internal long ReceivedAt { get; set; } = Environment.TickCount64;

    /// <summary>Computed when read: true while the request is younger than FreshMs.</summary>
    [JsonIgnore]
    public bool IsFresh => Environment.TickCount64 - ReceivedAt <= FreshMs;
}

/// <summary>The answer to one request, written back as one JSON line.</summary>
public sealed record ObsOutputReply(bool Ok, string Message);

/// <summary>The quick presets that the overlay's buttons pick by index.</summary>
public static class ObsQuickPresets
{
    public static readonly (double Voltage, double Current)[] Values =
    {
        (3.3, 1.0), (5.0, 1.0), (9.0, 1.0), (12.0, 1.0), (15.0, 1.0), (24.0, 1.0)
    };
}

/// <summary>
/// Serves the control pipe beside the telemetry pipe: a local client of the current user sends
/// one JSON request a line; each goes to the handler and its reply is written back as one line.
/// </summary>
public sealed class ObsControlServer : IDisposable
{
    private readonly Func<ObsOutputRequest, CancellationToken, Task<ObsOutputReply>> _handler;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();

    public ObsControlServer(Func<ObsOutputRequest, CancellationToken, Task<ObsOutputReply>> handler,
                            string? pipeName = null)
    {
        _handler = handler;
        _pipeName = pipeName ?? ObsPipe.ControlName;
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token);
                var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                using var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true);
                using var writer = new StreamWriter(pipe, utf8, 4096, leaveOpen: true);
                string? line;
                while ((line = await reader.ReadLineAsync(_stop.Token)) != null)
                {
                    var reply = await HandleLineAsync(line);
                    await writer.WriteLineAsync(JsonSerializer.Serialize(reply, Telemetry.Json).AsMemory(), _stop.Token);
                    await writer.FlushAsync(_stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // Client went away — wait for the next one.
            }
            catch (UnauthorizedAccessException)
            {
                // Pipe name held by another instance — retry after the pause.
            }

            try { await Task.Delay(200, _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<ObsOutputReply> HandleLineAsync(string line)
    {
        ObsOutputRequest? request;
        try { request = JsonSerializer.Deserialize<ObsOutputRequest>(line, Telemetry.Json); }
        catch (JsonException) { request = null; }
        if (request == null) return new ObsOutputReply(false, "Nieprawidłowe polecenie");
        request.ReceivedAt = Environment.TickCount64;
        try { return await _handler(request, _stop.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new ObsOutputReply(false, ex.Message); }
    }

    public void Dispose() => _stop.Cancel();
}
