/*
 * Formats voltage, current and power as invariant-culture strings with a unit suffix. A
 * decimal-places value of 1 to 3 overrides the caller's .NET format string through DisplayFormat,
 * and any other value keeps that format as given. In automatic mode, Current and Power switch to
 * milliamps or milliwatts when the magnitude is below 1 and still rounds below 1000 in
 * milli-units.
 */
using System.Globalization;

namespace BRAVINO.Services;

/// <summary>
/// Shared human-friendly formatter for voltage, current and power values.
/// </summary>
public static class MeasurementFormatter
{
    public static int NormalizeDecimalPlaces(int places)
    {
        // Out-of-range values such as 5 or -1 become 0, which callers treat as "use the supplied
        // format".
        return places is >= 1 and <= 3 ? places : 0;
    }

    private static string DisplayFormat(string original, int places)
    {
        places = NormalizeDecimalPlaces(places);
        if (places == 0)
            return original;

        // Standard fixed-point formats keep their letter, so "F3" with 2 places becomes "F2".
        if (original.StartsWith("F", System.StringComparison.OrdinalIgnoreCase))
            return "F" + places;

        // Custom patterns keep everything before the first dot, so "#,##0.000" with 1 place
        // becomes "#,##0.0".
        var dot = original.IndexOf('.');
        var prefix = dot < 0 ? original : original[..dot];
        return $"{prefix}.{new string('0', places)}";
    }

    /// <summary>ALWAYS displays voltage in Volts (V) — never auto-converts to millivolts.</summary>
    public static string Voltage(double volts, string voltageFormat, int decimalPlaces = 0)
    {
        return volts.ToString(DisplayFormat(voltageFormat, decimalPlaces),
            CultureInfo.InvariantCulture) + " V";
    }

    public static string Current(double amperes, bool automatic, string ampereFormat, int decimalPlaces = 0)
    {
        var places = NormalizeDecimalPlaces(decimalPlaces);
        var dot = ampereFormat.IndexOf('.');
        // Milli-unit decimals are the format's decimals minus three: "0.0000" gives 4 and then 1,
        // so 0.0123 A shows as "12.3 mA".
        var formatDecimals = dot < 0 ? 0 : ampereFormat.Length - dot - 1;
        var resolution = places > 0
            ? places
            : System.Math.Max(0, formatDecimals - 3);

        // The rounding test prevents output such as "1000.0 mA": 0.99996 A at resolution 1 rounds
        // to 1000.0, so it stays in amps.
        if (automatic && double.IsFinite(amperes) && System.Math.Abs(amperes) < 1.0 &&
            System.Math.Round(System.Math.Abs(amperes) * 1000.0, resolution) < 1000.0)
        {
            var format = resolution == 0 ? "0" : "0." + new string('0', resolution);
            return (amperes * 1000.0).ToString(format, CultureInfo.InvariantCulture) + " mA";
        }
        return amperes.ToString(DisplayFormat(ampereFormat, places), CultureInfo.InvariantCulture) + " A";
    }

    public static string Power(double watts, bool automatic, string wattFormat = "0.00", int decimalPlaces = 0)
    {
        var places = NormalizeDecimalPlaces(decimalPlaces);
        var resolution = places > 0 ? places : 2;

        if (automatic && double.IsFinite(watts) && System.Math.Abs(watts) < 1.0 &&
            System.Math.Round(System.Math.Abs(watts) * 1000.0, resolution) < 1000.0)
        {
            // Without explicit places, "0.##" trims trailing zeros, so 0.0125 W prints "12.5 mW".
            var format = places > 0 ? "0." + new string('0', places) : "0.##";
            return (watts * 1000.0).ToString(format, CultureInfo.InvariantCulture) + " mW";
        }
        return watts.ToString(DisplayFormat(wattFormat, places), CultureInfo.InvariantCulture) + " W";
    }
}
