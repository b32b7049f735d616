namespace Garreno.Obs;

using System.Text.Json;

/// <summary>Names of the local pipes that the OBS overlay reads telemetry from and sends control to.</summary>
public static class ObsPipe
{
    public const string Name = "garreno-obs-telemetry";
    /// <summary>The control pipe beside it (ObsControlServer).</summary>
    public const string ControlName = Name + "-control";
}

/// <summary>
/// One snapshot of the readings as the OBS overlay shows it, written as one JSON line.
/// </summary>
public sealed class Telemetry
{
    /// <summary>camelCase names, as the overlay's script reads them.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public bool Connected { get; init; }
    public bool? OutputOn { get; init; }
    public string ControlSession { get; init; } = "";
    /// <summary>Unix time in milliseconds of the reading; 0 when there is none.</summary>
    public long SampledAt { get; init; }
    public double Voltage { get; init; }
    public double Current { get; init; }
    public double? SetVoltage { get; init; }
    public double? SetCurrent { get; init; }
    public bool AutomaticUnits { get; init; }
    public string VoltageText { get; init; } = "— V";
    public string CurrentText { get; init; } = "— A";
    public string PowerText { get; init; } = "— W";
    public string VoltageColor { get; init; } = "";
    public string CurrentColor { get; init; } = "";
    public string PowerColor { get; init; } = "";
    public string Model { get; init; } = "";
    public string Status { get; init; } = "";
}
