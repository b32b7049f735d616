/*
 * Picks a text brush for each voice-debug log line by searching it for fixed substrings, returning
 * one of five shared static brushes.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BRAVINO.Converters;

public class VoiceDebugColorConverter : IValueConverter
{
    private static readonly SolidColorBrush BrushMatch   = new SolidColorBrush(Color.FromRgb(0x44, 0xff, 0x88)); // zielony — komenda dopasowana
    private static readonly SolidColorBrush BrushReject  = new SolidColorBrush(Color.FromRgb(0xff, 0x88, 0x22)); // pomarańczowy — odrzucono confidence
    private static readonly SolidColorBrush BrushDebounce = new SolidColorBrush(Color.FromRgb(0xff, 0xdd, 0x22)); // żółty — debounce
    private static readonly SolidColorBrush BrushNoMatch  = new SolidColorBrush(Color.FromRgb(0x44, 0x66, 0x77)); // szary — brak komendy
    private static readonly SolidColorBrush BrushDefault  = new SolidColorBrush(Color.FromRgb(0x77, 0xbb, 0xff)); // niebieski — normal

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value skips every check and falls through to the blue default
        // brush.
        string? line = value as string;
        if (line != null)
        {
            // Kolor na podstawie treści linii
            if (line.Contains("→ start") || line.Contains("→ stop"))
                return BrushMatch;
            // Checks run in order and the first hit wins, so a line containing both "→ stop" and
            // "odrzucono" is green, not orange.
            if (line.Contains("odrzucono"))
                return BrushReject;
            if (line.Contains("debounce"))
                return BrushDebounce;
            if (line.Contains("brak komendy"))
                return BrushNoMatch;
        }
        return BrushDefault;
    }

    /// <summary>
    /// Returns UnsetValue, so bindings using this converter only work one way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}
