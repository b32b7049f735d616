/*
 * Tests three building blocks used by the view model. RingBuffer hands out new items once each
 * with sequence numbers, overwrites the oldest when full, and lets the latest item be peeked
 * without moving the reader. ObsControlServer turns a JSON line from a pipe client into an
 * ObsOutputRequest, passes it to a handler and writes the handler's reply back, and it answers a
 * malformed line with a refusal on the same connection. The settings test checks that the newer
 * reading, OBS and skin keys survive a save and load.
 */
using System.IO.Pipes;
using System.Text.Json;
using BRAVINO.Models;
using BRAVINO.Services;
using Garreno.Obs;
using Xunit;

namespace GARRENO.Tests;

public class RingBufferTests
{
    [Fact]
    public void ReadNewSamplesHandsOutEachItemOnceInOrderWithItsSequenceNumbers()
    {
        // The asserts show the first DeviceSample argument is read back as Voltage.
        var buffer = new RingBuffer<DeviceSample>(4);
        Assert.False(buffer.TryGetLatest(out _, out _));
        for (int i = 0; i < 3; i++) buffer.Write(new DeviceSample(i, i / 10.0, 1000 + i));

        var first = buffer.ReadNewSamples(out var firstSeq, out var lastSeq);
        Assert.Equal(new[] { 0.0, 1.0, 2.0 }, first.Select(s => s.Voltage));
        // Sequence numbers start at 0, so three writes span 0 to 2.
        Assert.Equal((0L, 2L), (firstSeq, lastSeq));

        Assert.Empty(buffer.ReadNewSamples(out firstSeq, out lastSeq));
        // With nothing new, firstSeq is the next sequence (3) and lastSeq stays at the last
        // written (2), so first greater than last marks an empty read.
        Assert.Equal((3L, 2L), (firstSeq, lastSeq));
    }

    [Fact]
    public void AFullBufferOverwritesTheOldest()
    {
        var buffer = new RingBuffer<int>(3);
        // Seven writes into three slots get sequences 0 to 6; only 4, 5 and 6 remain to be read.
        for (int i = 0; i < 7; i++) buffer.Write(i);
        var items = buffer.ReadNewSamples(out var firstSeq, out var lastSeq);
        Assert.Equal(new[] { 4, 5, 6 }, items);
        Assert.Equal((4L, 6L), (firstSeq, lastSeq));
    }

    [Fact]
    public void TryGetLatestDoesNotAdvanceTheReader()
    {
        var buffer = new RingBuffer<int>(8);
        buffer.Write(10);
        buffer.Write(11);
        Assert.True(buffer.TryGetLatest(out var latest, out var seq));
        // Peeking returns the newest item with its sequence number and leaves it in place for a
        // second peek.
        Assert.Equal((11, 1L), (latest, seq));
        Assert.True(buffer.TryGetLatest(out latest, out _));
        Assert.Equal(11, latest);
        // The reader has not moved, so both items are still new.
        Assert.Equal(new[] { 10, 11 }, buffer.ReadNewSamples(out _, out _));
    }
}

public class ObsControlTests
{
    [Fact]
    public async Task APipeClientsRequestGoesToTheHandlerAndItsReplyComesBack()
    {
        var name = "garreno-control-test-" + Guid.NewGuid().ToString("N");
        ObsOutputRequest? seen = null;
        bool freshAtHandler = false;
        using var server = new ObsControlServer((request, _) =>
        {
            seen = request;
            freshAtHandler = request.IsFresh;
            // The handler echoes DesiredOn as the first value of its reply, which the client
            // receives as "ok", and names the preset in the message.
            return Task.FromResult(new ObsOutputReply(request.DesiredOn, "preset " + request.Preset));
        }, name);

        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(5000);
        using var reader = new StreamReader(client);
        using var writer = new StreamWriter(client) { AutoFlush = true };

        // The JSON line uses camelCase keys that map onto the ObsOutputRequest properties checked
        // below.
        await writer.WriteLineAsync("{\"session\":\"abc\",\"expectedOn\":false,\"desiredOn\":true,\"action\":\"setPreset\",\"preset\":2}");
        var reply = JsonDocument.Parse((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)))!).RootElement;
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("preset 2", reply.GetProperty("message").GetString());
        Assert.Equal("abc", seen!.Session);
        Assert.Equal("setPreset", seen.Action);
        Assert.False(seen.ExpectedOn);
        // IsFresh is recorded inside the handler, where it holds true for this request.
        Assert.True(freshAtHandler);

        // A line that is not a request gets a refusal, and the pipe stays open for the next one.
        await writer.WriteLineAsync("not json");
        // The refusal comes back on the same connection, right after the earlier reply.
        reply = JsonDocument.Parse((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)))!).RootElement;
        Assert.False(reply.GetProperty("ok").GetBoolean());
    }
}

/// <summary>
/// Joins the "settings" collection so it never runs alongside SettingsTests, which writes the same
/// files.
/// </summary>
[Collection("settings")]
public class AddedSettingsKeysTests
{
    [Fact]
    public void ReadingsObsAndSkinSettingsSurviveSaveAndLoad()
    {
        var service = new SettingsService();
        // Starting from Load keeps every other stored setting, so only the keys set below change.
        var saved = service.Load();
        saved.ShowSetpointsInReadings = true;
        saved.AutoScaleMeasurementUnits = true;
        saved.ObsExportEnabled = true;
        saved.ObsControlEnabled = true;
        saved.VoltageReadingDecimalPlaces = 1;
        saved.CurrentReadingDecimalPlaces = 2;
        saved.PowerReadingDecimalPlaces = 3;
        saved.SkinName = "DarkPremium";
        // PremiumColors is keyed by colour name, and each entry has to round-trip on its own.
        saved.PremiumColors["ThemeMainBg"] = "#FF010203";
        saved.PremiumColors["IndicatorVColor"] = "#FF00FF00";

        service.Save(saved);
        var loaded = service.Load();

        Assert.True(loaded.ShowSetpointsInReadings);
        Assert.True(loaded.AutoScaleMeasurementUnits);
        Assert.True(loaded.ObsExportEnabled);
        Assert.True(loaded.ObsControlEnabled);
        Assert.Equal((1, 2, 3), (loaded.VoltageReadingDecimalPlaces, loaded.CurrentReadingDecimalPlaces, loaded.PowerReadingDecimalPlaces));
        Assert.Equal("DarkPremium", loaded.SkinName);
        Assert.Equal("#FF010203", loaded.PremiumColors["ThemeMainBg"]);
        Assert.Equal("#FF00FF00", loaded.PremiumColors["IndicatorVColor"]);
    }
}
