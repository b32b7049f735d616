/*
 * Exercises the text-protocol and Modbus supply services end to end against the simulators in
 * stubs/supply, each of which writes its current state to a JSON file in one shared directory.
 * Supply resolves that directory, opens connected services and reads those state files. Its
 * Eventually helper re-reads a value until a check holds, because writes are queued and reach the
 * device later. Each test sets values through a service, then checks them by reading back through
 * the same service or by inspecting the simulator's JSON file. Every class joins the "supply"
 * collection, so no two tests drive the same simulated device at once.
 */
using System.Text.Json;
using BRAVINO.Interfaces;
using BRAVINO.Services;
using Xunit;

namespace GARRENO.Tests;

/// <summary>
/// Runs the device services against stubs/supply (started by .ci/run or stubs/supply/start.sh):
/// a KA3005PS on a serial pty, a KWR102 on UDP 127.0.0.1:18290 and a Riden RD6012P on a pty.
/// </summary>
[CollectionDefinition("supply", DisableParallelization = true)]
public class SupplyCollection { }

internal static class Supply
{
    /// <summary>
    /// When GARRENO_SUPPLY_DIR is unset this falls back to a fixed temp path, which must match
    /// where the simulators were started or every connect below fails.
    /// </summary>
    public static readonly string Dir = Environment.GetEnvironmentVariable("GARRENO_SUPPLY_DIR") ?? "/tmp/garreno-supply";
    public const int KwrUdpPort = 18290;

    /// <summary>
    /// The file is read anew on each call, so every call sees the simulator's state at that moment;
    /// a missing file or invalid JSON throws.
    /// </summary>
    public static JsonElement State(string name) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, name + ".json"))).RootElement;

    /// <summary>Queued writes reach the device a moment later: polls until the check holds.</summary>
    public static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        // The first read happens before any wait, then up to 40 more reads 50 ms apart, about 2
        // seconds in all. The last value is returned even if the check never held, so callers must
        // still assert on it.
        for (int i = 0; i < 40 && !done(value); i++)
        {
            await Task.Delay(50);
            value = await read();
        }
        return value;
    }

    public static async Task<QuaratorSerialService> KaSerialAsync()
    {
        var service = new QuaratorSerialService();
        // Connects to the ka-app pty at 9600 baud through the IQuaratorService interface; the
        // assert stops the test right here if the simulator is not reachable.
        Assert.True(await ((IQuaratorService)service).ConnectAsync(Path.Combine(Dir, "ka-app"), 9600));
        return service;
    }

    public static async Task<QuaratorSerialService> KwrLanAsync()
    {
        // Both flags are set in the initializer, before ConnectAsync runs, so the host and port
        // that follow are treated as a UDP link to a KWR102.
        var service = new QuaratorSerialService { IsKWR102 = true, IsLan = true };
        Assert.True(await service.ConnectAsync("127.0.0.1", KwrUdpPort));
        return service;
    }
}

[Collection("supply")]
public class TextProtocolTests
{
    [Fact]
    public async Task ConnectsOverSerialAndOverUdpAndReadsTheIdentity()
    {
        using IQuaratorService ka = await Supply.KaSerialAsync();
        Assert.True(ka.IsConnected);
        Assert.Contains("KA3005PS", ka.DeviceInfo);

        using IQuaratorService kwr = await Supply.KwrLanAsync();
        Assert.Contains("KWR102", kwr.DeviceInfo);
    }

    [Fact]
    public async Task SetVoltageAndCurrentAreReadBack()
    {
        using IQuaratorService ka = await Supply.KaSerialAsync();
        await ka.SetVoltageAsync(12.34);
        await ka.SetCurrentAsync(1.234);
        // Polls until both set values read back exactly; exact double comparison holds as long as
        // the device echoes the same decimal digits it was sent.
        var set = await Supply.Eventually(ka.ReadSetValuesAsync, s => s.voltage == 12.34 && s.current == 1.234);
        Assert.Equal(12.34, set.voltage);
        Assert.Equal(1.234, set.current);

        using IQuaratorService kwr = await Supply.KwrLanAsync();
        await kwr.SetVoltageAsync(5.125);
        await kwr.SetCurrentAsync(0.5);
        set = await Supply.Eventually(kwr.ReadSetValuesAsync, s => s.voltage == 5.125 && s.current == 0.5);
        // The read values are nullable, so a null would throw at .Value instead of merely failing
        // the comparison.
        Assert.Equal((5.125, 0.5), (set.voltage!.Value, set.current!.Value));
    }

    [Fact]
    public async Task OutputOnAndOffIsReportedByStatusAndReadings()
    {
        using IQuaratorService ka = await Supply.KaSerialAsync();
        // Voltages still queued when the output is enabled are sent before its values, not after.
        for (int n = 0; n < 10; n++) await ka.SetVoltageAsync(1.0);
        await ka.EnableOutputWithValuesAsync(5.0, 1.0);
        // The output is reported on before the test looks at the simulator's file.
        Assert.True(await Supply.Eventually(ka.GetOutputStateAsync, on => on));
        // The fixed pause lets any writes still in the queue land, so the state file checked next
        // is final.
        await Task.Delay(300);
        // A vset of 5.0 rather than 1.0 shows that none of the ten queued 1 V writes arrived after
        // the enable.
        Assert.Equal(5.0, Supply.State("ka").GetProperty("vset").GetDouble());
        var on = await ka.ReadAllAsync();
        Assert.True(on.outputOn);
        Assert.Equal(5.0, on.voltage);
        Assert.Equal(0.5, on.current);   // 5 V into the stand-in's 10 ohm load

        await ka.SetOutputAsync(false);
        // Turning the output off is checked straight away, with no polling.
        Assert.False(await ka.GetOutputStateAsync());
        var off = await ka.ReadAllAsync();
        Assert.Equal((false, 0.0), (off.outputOn!.Value, off.voltage!.Value));
    }

    [Fact]
    public async Task OvpAndOcpStateAndLimit()
    {
        using var ka = await Supply.KaSerialAsync();
        await ka.SetOvpLimitAsync(13.5);
        await ka.SetOcpLimitAsync(2.25);
        // The limits are read back at once, without Eventually.
        Assert.Equal(13.5, (await ka.ReadOvpAsync()).limit);
        Assert.Equal(2.25, (await ka.ReadOcpAsync()).limit);
        await ka.SetOvpStateAsync(true);
        await ka.SetOcpStateAsync(false);
        // Waits for ovp_on in the state file; the result is discarded because the asserts that
        // follow read the file again.
        await Supply.Eventually(() => Task.FromResult(Supply.State("ka")), s => s.GetProperty("ovp_on").GetBoolean());
        Assert.True(Supply.State("ka").GetProperty("ovp_on").GetBoolean());
        Assert.False(Supply.State("ka").GetProperty("ocp_on").GetBoolean());

        using var kwr = await Supply.KwrLanAsync();
        await kwr.SetOvpStateAsync(true);
        await kwr.SetOcpStateAsync(false);
        await kwr.SetOvpLimitAsync(20.5);
        // ReadOvpAsync returns (enabled, limit), so the state set first and the limit set after
        // are checked together.
        Assert.Equal((true, 20.5), await kwr.ReadOvpAsync());
        Assert.False((await kwr.ReadOcpAsync()).enabled);
        await kwr.SetOcpStateAsync(true);
        await kwr.SetOcpLimitAsync(1.25);
        Assert.Equal((true, 1.25), await kwr.ReadOcpAsync());
    }

    [Fact]
    public async Task PanelLockReachesTheSupply()
    {
        using IQuaratorService ka = await Supply.KaSerialAsync();
        await ka.SetPanelLockAsync(true);
        // The lock is confirmed on the simulator's own state rather than through the service.
        var locked = await Supply.Eventually(() => Task.FromResult(Supply.State("ka")), s => s.GetProperty("locked").GetBoolean());
        Assert.True(locked.GetProperty("locked").GetBoolean());
        await ka.SetPanelLockAsync(false);
        var unlocked = await Supply.Eventually(() => Task.FromResult(Supply.State("ka")), s => !s.GetProperty("locked").GetBoolean());
        Assert.False(unlocked.GetProperty("locked").GetBoolean());
    }

    [Fact]
    public async Task NetworkSettingsAreReadAndApplied()
    {
        using IQuaratorService kwr = await Supply.KwrLanAsync();
        // Static settings are applied, then read back from the device.
        await kwr.ApplyNetworkSettingsAsync(false, "127.0.0.5", "255.0.0.0", "127.0.0.1");
        var read = await kwr.ReadNetworkSettingsAsync();
        Assert.NotNull(read);
        Assert.False(read!.DhcpEnabled);
        Assert.Equal("127.0.0.5", read.IpAddress);
        Assert.Equal("255.0.0.0", read.SubnetMask);
        Assert.Equal("127.0.0.1", read.Gateway);
        // The expected port differs from KwrUdpPort, the port this test is connected through, so
        // it is the value the device reports and not the connection port.
        Assert.Equal("18190", read.Port);

        // With DHCP on the address fields are empty strings, and only the DHCP flag is checked
        // afterwards.
        await kwr.ApplyNetworkSettingsAsync(true, "", "", "");
        Assert.True((await kwr.ReadNetworkSettingsAsync())!.DhcpEnabled);
    }

    [Fact]
    public async Task AQueryWithNoReplyGivesNoValue()
    {
        // KA commands sent to the KWR102: it answers *IDN? but not VOUT1?, IOUT1? or STATUS?.
        using IQuaratorService wrongModel = new QuaratorSerialService { IsLan = true };
        // IsKWR102 stays false, so the KA command set goes to the KWR102. Connecting still
        // succeeds because the identity query is answered.
        Assert.True(await wrongModel.ConnectAsync("127.0.0.1", Supply.KwrUdpPort));
        // Queries that get no reply come back as nulls instead of throwing.
        var read = await wrongModel.ReadAllAsync();
        Assert.Null(read.voltage);
        Assert.Null(read.current);
        Assert.Null(read.outputOn);
    }

    [Fact]
    public async Task ConnectingToAPortThatDoesNotExistFails()
    {
        // The simulators never create this name, so both services must fail to open it.
        var missing = Path.Combine(Supply.Dir, "no-such-port");
        using IQuaratorService text = new QuaratorSerialService();
        Assert.False(await text.ConnectAsync(missing, 9600));
        Assert.False(text.IsConnected);
        using IQuaratorService riden = new ModbusService();
        // Modbus connects in these tests always pass 0 as the second argument.
        Assert.False(await riden.ConnectAsync(missing, 0));
        Assert.False(riden.IsConnected);
    }
}

[Collection("supply")]
public class RidenTests
{
    private static async Task<ModbusService> ConnectAsync(string port)
    {
        var service = new ModbusService();
        Assert.True(await ((IQuaratorService)service).ConnectAsync(Path.Combine(Supply.Dir, port), 0));
        return service;
    }

    [Fact]
    public async Task ConnectsReadsIdentityAndSetsValuesOverModbus()
    {
        using var riden = await ConnectAsync("riden-app");
        IQuaratorService device = riden;
        Assert.Contains("RD6012P", device.DeviceInfo);
        Assert.Contains("V1.28", device.DeviceInfo);
        Assert.True(riden.IsRD6012P);

        // The current range is chosen before any setpoint, so 1.5 A is scaled for the range in
        // force.
        await riden.SetCurrentRangeAsync(false);
        await device.SetVoltageAsync(12.345);
        await device.SetCurrentAsync(1.5);
        await device.SetOutputAsync(true);
        // ReadSetValuesAsync is called twice, once for each component of the pair.
        Assert.Equal((12.345, 1.5), ((await device.ReadSetValuesAsync()).voltage!.Value, (await device.ReadSetValuesAsync()).current!.Value));
        var all = await device.ReadAllAsync();
        Assert.True(all.outputOn);
        Assert.Equal(12.345, all.voltage);
        // The 24 V input voltage is checked after ReadAllAsync has polled the device.
        Assert.Equal(24.0, riden.GetLastInputVoltage());
        await device.SetOutputAsync(false);
        Assert.False(await device.GetOutputStateAsync());

        // The same service on a standard RD6018 after a disconnect scales by that model (÷100).
        await device.DisconnectAsync();
        // The same instance is reused after DisconnectAsync, so model detection must run again on
        // reconnect.
        Assert.True(await device.ConnectAsync(Path.Combine(Supply.Dir, "rd6018-app"), 0));
        Assert.Contains("RD6018", device.DeviceInfo);
        await device.SetVoltageAsync(12.34);
        // Register 8 holds the voltage setpoint: 12.34 V × 100 = 1234.
        Assert.Equal(1234, Supply.State("rd6018").GetProperty("regs")[8].GetInt32());
    }

    [Fact]
    public async Task CurrentRangeSwitchSetsTheCurrentScale()
    {
        using var riden = await ConnectAsync("riden-app");
        IQuaratorService device = riden;

        Assert.True(await riden.SetCurrentRangeAsync(true));
        Assert.True(riden.CurrentRange6A);
        Assert.True(await riden.ReadCurrentRangeAsync());
        await device.SetCurrentAsync(1.2345);
        // In the 6 A range register 9 holds the current at four decimals: 1.2345 × 10000 = 12345.
        Assert.Equal(12345, Supply.State("riden").GetProperty("regs")[9].GetInt32());
        Assert.Equal(1.2345, (await device.ReadSetValuesAsync()).current);

        Assert.True(await riden.SetCurrentRangeAsync(false));
        Assert.False(riden.CurrentRange6A);
        await device.SetCurrentAsync(2.5);
        // In the other range the same register uses three decimals: 2.5 × 1000 = 2500.
        Assert.Equal(2500, Supply.State("riden").GetProperty("regs")[9].GetInt32());
        Assert.Equal(2.5, (await device.ReadSetValuesAsync()).current);
    }

    [Fact]
    public async Task AReplyWithABadCrcIsRejected()
    {
        using var riden = new ModbusService();
        // This simulator answers with a bad CRC, so the connect must report failure.
        Assert.False(await ((IQuaratorService)riden).ConnectAsync(Path.Combine(Supply.Dir, "riden-bad-app"), 0));
        Assert.False(riden.IsConnected);
        // After the failed connect a status read gives null.
        Assert.Null(await riden.ReadStatusAsync());
    }
}
