/*
 * Checks the service layer in isolation: settings and language files round-trip under a test
 * AppData home, the voice service leaves a user's phrase file untouched, MeasurementFormatter
 * picks units and decimals, and TelemetryPublisher serves its latest values over a named pipe. The
 * file-based tests depend on ApplicationData resolving under TestHome.Root. The pipe test uses a
 * fresh pipe name so that it cannot meet another run's server.
 */
using System.IO.Pipes;
using System.Text.Json;
using BRAVINO.Models;
using BRAVINO.Services;
using Garreno.Obs;
using Xunit;

namespace GARRENO.Tests;

/// <summary>
/// Shares the "settings" collection with AddedSettingsKeysTests so the two never write the same
/// settings files at once.
/// </summary>
[Collection("settings")]
public class SettingsTests
{
    [Fact]
    public void SaveThenLoadGivesBackSettingsPresetsAndColours()
    {
        var service = new SettingsService();
        var saved = new AppSettings
        {
            ConnectionType = "LAN",
            LanIpAddress = "127.0.0.1",
            LanPort = 18200,
            SelectedDeviceModel = "KA3005PS",
            Language = "en",
            OvpLimit = 12.5,
            ThemeMainBg = "#FF102030",
            VoltageLineColor = "#FF00FF00",
        };
        // Presets is populated from the start with at least eight entries, so indexes 0 and 7 can
        // be set directly.
        saved.Presets[0].Voltage = 7.25;
        saved.Presets[0].Current = 1.125;
        saved.Presets[7].Enabled = true;

        service.Save(saved);
        var loaded = service.Load();

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
        // ApplicationData resolves under TestHome.Root, so saving never touches the real user
        // profile.
        Assert.StartsWith(TestHome.Root, dir);
        Assert.True(File.Exists(Path.Combine(dir, "garreno.ini")));
        // Settings and colours are written to two separate files.
        Assert.True(File.Exists(Path.Combine(dir, "colors.ini")));
        Assert.Equal("LAN", loaded.ConnectionType);
        Assert.Equal("127.0.0.1", loaded.LanIpAddress);
        Assert.Equal(18200, loaded.LanPort);
        Assert.Equal("KA3005PS", loaded.SelectedDeviceModel);
        Assert.Equal("en", loaded.Language);
        Assert.Equal(12.5, loaded.OvpLimit);
        Assert.Equal("#FF102030", loaded.ThemeMainBg);
        Assert.Equal("#FF00FF00", loaded.VoltageLineColor);
        Assert.Equal(7.25, loaded.Presets[0].Voltage);
        Assert.Equal(1.125, loaded.Presets[0].Current);
        Assert.True(loaded.Presets[7].Enabled);
        // Preset 6 was never enabled and stays off, showing that only the flags that were set come
        // back.
        Assert.False(loaded.Presets[6].Enabled);
    }
}

public class LanguageTests
{
    [Fact]
    public void LoadsPolishAndEnglishAndShowsMissingKeysInBrackets()
    {
        var lang = new LangService();
        lang.Load("pl");
        Assert.Equal("Połącz", lang["BTN_CONNECT"]);
        // A key with no text is shown as its own name in brackets.
        Assert.Equal("[NO_SUCH_KEY]", lang["NO_SUCH_KEY"]);

        lang.Load("en");
        Assert.NotEqual("Połącz", lang["BTN_CONNECT"]);
        Assert.False(lang["BTN_CONNECT"].StartsWith("["));

        var codes = lang.GetAvailableLanguages().Select(l => l.Code).ToList();
        // Polish is listed first, then English.
        Assert.Equal("pl", codes[0]);
        Assert.Equal("en", codes[1]);

        // A text edited by hand in the AppData file outlives the file shipped in Languages/.
        var shipped = Path.Combine(AppContext.BaseDirectory, "Languages", "de.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(shipped)!);
        // A German file is placed next to the test binaries, where shipped languages are looked
        // up.
        File.WriteAllText(shipped, "BTN_CONNECT=Verbinden\nBTN_DISCONNECT=Trennen\n");
        try
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
            // The AppData copy changes only BTN_CONNECT.
            File.WriteAllText(Path.Combine(appData, "de.ini"), "BTN_CONNECT=Anschließen\n");
            lang.Load("de");
            Assert.Equal("Anschließen", lang["BTN_CONNECT"]);
            // BTN_DISCONNECT is missing from the AppData copy, so its text comes from the shipped
            // file.
            Assert.Equal("Trennen", lang["BTN_DISCONNECT"]);
        }
        finally { File.Delete(shipped); }
    }
}

public class VoiceTests
{
    [Fact]
    public void StartKeepsTheUsersVoiceIniWithPhrasesWithoutPlPrefix()
    {
        // The model directory exists only while Start runs and is removed in the finally block.
        Directory.CreateDirectory(VoiceCommandService.ModelExtractedPathPl);
        var ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno", "voice.ini");
        var text = "[START]\r\nzasilacz start\r\nEN:power on\r\n[STOP]\r\nEN:power off\r\n";
        File.WriteAllText(ini, text);
        try
        {
            // The phrases load before the microphone opens, which fails here (no WinMM).
            using var voice = new VoiceCommandService();
            voice.Start();
            // The file must be unchanged byte for byte, including the CRLF endings and the EN:
            // lines.
            Assert.Equal(text, File.ReadAllText(ini));
        }
        finally { Directory.Delete(VoiceCommandService.ModelExtractedPathPl); }
    }
}

public class MeasurementFormatterTests
{
    [Fact]
    public void VoltageStaysInVoltsWithItsFormatOrOverride()
    {
        Assert.Equal("0.500 V", MeasurementFormatter.Voltage(0.5, "0.000"));
        // An override of 1 decimal place replaces the format: 12.345 gives "12.3".
        Assert.Equal("12.3 V", MeasurementFormatter.Voltage(12.345, "0.000", 1));
        // With "F2" the result keeps two decimals even though 7 is passed.
        Assert.Equal("5.00 V", MeasurementFormatter.Voltage(5, "F2", 7));
    }

    [Fact]
    public void CurrentAndPowerSwitchToMilliUnitsBelowOneWhenAutomatic()
    {
        // 0.25 A becomes 250 mA. Moving three places to milli uses up the three decimals of
        // "0.000", and "0.0000" leaves one.
        Assert.Equal("250 mA", MeasurementFormatter.Current(0.25, true, "0.000"));
        Assert.Equal("0.250 A", MeasurementFormatter.Current(0.25, false, "0.000"));
        Assert.Equal("250.0 mA", MeasurementFormatter.Current(0.25, true, "0.0000"));
        Assert.Equal("250.00 mA", MeasurementFormatter.Current(0.25, true, "0.000", 2));
        // Rounds to 1000 mA at this resolution, so it stays in amps.
        Assert.Equal("1.000 A", MeasurementFormatter.Current(0.9996, true, "0.000"));
        // 1.5 A is not below one, so it stays in amps, using the override of 1 decimal.
        Assert.Equal("1.5 A", MeasurementFormatter.Current(1.5, true, "0.000", 1));

        // 0.1205 W becomes 120.5 mW when automatic; without scaling it shows as 0.12 W with two
        // decimals.
        Assert.Equal("120.5 mW", MeasurementFormatter.Power(0.1205, true));
        Assert.Equal("0.12 W", MeasurementFormatter.Power(0.1205, false));
        // The override of 3 replaces "0.00", and 12.3456 W stays in watts.
        Assert.Equal("12.346 W", MeasurementFormatter.Power(12.3456, true, "0.00", 3));
    }
}

public class ObsTelemetryTests
{
    [Fact]
    public async Task PipeClientReadsTheLastPublishedValuesAsOneJsonLine()
    {
        // A random suffix keeps each run's pipe name unique.
        var name = "garreno-test-" + Guid.NewGuid().ToString("N");
        using var publisher = new TelemetryPublisher(name);
        // Two values are published before any client connects, and the line read back must carry
        // the second.
        publisher.Publish(new Telemetry { Connected = true, Voltage = 1, VoltageText = "1.000 V" });
        publisher.Publish(new Telemetry
        {
            Connected = true,
            OutputOn = true,
            Voltage = 12.5,
            Current = 0.25,
            VoltageText = "12.500 V",
            CurrentText = "250 mA",
            Model = "KA3005PS",
        });

        using var client = new NamedPipeClientStream(".", name, PipeDirection.In, PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(5000);
        using var reader = new StreamReader(client);
        // The five-second timeout makes a silent pipe fail the test rather than hang it.
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));

        Assert.NotNull(line);
        using var json = JsonDocument.Parse(line!);
        var root = json.RootElement;
        Assert.True(root.GetProperty("connected").GetBoolean());
        Assert.True(root.GetProperty("outputOn").GetBoolean());
        Assert.Equal(12.5, root.GetProperty("voltage").GetDouble());
        Assert.Equal("250 mA", root.GetProperty("currentText").GetString());
        Assert.Equal("KA3005PS", root.GetProperty("model").GetString());
        // The publisher reports a client once one has connected and been served.
        Assert.True(publisher.HasClient);
    }
}
