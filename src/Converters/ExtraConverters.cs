/*
 * Turns bound values into what WPF bindings display: brushes from colors, hex strings or booleans,
 * Visibility from booleans, a RadioButton's checked state from string equality, log-line colors
 * from keywords, and license keys with all but their last few characters replaced by bullets. Each
 * converter works on its own and keeps no state beyond static brushes. On unusable input most fall
 * back to a white brush, the unchanged input or DependencyProperty.UnsetValue. The multi-value
 * variant masks only when a second bound object reports an active license.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BRAVINO.Converters
{
    /// <summary>
    /// Converter do konwersji koloru (Color lub hex string) do SolidColorBrush
    /// </summary>
    public class ColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A Color is wrapped directly, while a string goes through ColorConverter, which
            // accepts hex forms such as "#RRGGBB" or "#AARRGGBB" and color names.
            if (value is Color color)
            {
                return new SolidColorBrush(color);
            }
            else if (value is string hex)
            {
                try
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                }
                catch
                {
                    // Unparseable text makes ColorConverter throw, and the catch turns that into a
                    // white brush so the bound element still renders.
                    return Brushes.White;
                }
            }
            // Any other type, including null, also yields white.
            return Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a SolidColorBrush has a single Color to give back, so any other brush maps to
            // white.
            if (value is SolidColorBrush brush)
            {
                return brush.Color;
            }
            return Colors.White;
        }
    }

    /// <summary>
    /// Converter do wyboru koloru na podstawie bool (np. Enabled: ON=zielony, OFF=czerwony)
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        /// <summary>
        /// parameter: kolor dla true|kolor dla false, np "#4AEA7F|#FF6B6B"
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Without a string parameter there is no color pair to choose from.
            if (!(parameter is string colors))
                return Brushes.White;

            var parts = colors.Split('|');
            // Exactly two segments are required: "#4AEA7F|#FF6B6B" splits into the true and false
            // colors, while one or three segments fall back to white.
            if (parts.Length != 2)
                return Brushes.White;

            // Anything other than a boxed true, including null or a non-bool value, picks the
            // second (false) color.
            var colorHex = (value is bool boolValue && boolValue) ? parts[0] : parts[1];

            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            }
            catch
            {
                return Brushes.White;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: UnsetValue means nothing is written back to the source.
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Converter sprawdzajacy czy string rowny parametrowi (dla RadioButton).
    /// </summary>
    public class StringEqualConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares string forms, so an enum or number matches parameter text with the same
            // spelling. Null on both sides compares equal and gives true.
            return value?.ToString() == parameter?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Checking a RadioButton writes its parameter to the source. Unchecking returns
            // UnsetValue, so the source keeps the value another button set.
            return (bool)value ? parameter : DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Converter maskujący klucz licencji (pokazuje • na początku)
    /// </summary>
    public class MaskLicenseKeyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string key && !string.IsNullOrEmpty(key))
            {
                int maskLength = 5; // domyślna liczba widocznych znaków na końcu
                // A numeric parameter overrides how many trailing characters stay visible, and a
                // missing or non-numeric one keeps 5.
                if (int.TryParse(parameter?.ToString(), out int parsedLength))
                {
                    maskLength = parsedLength;
                }

                // Zachowaj długość oryginalnego klucza, ale zamień początkowy fragment na kropki
                if (key.Length <= maskLength)
                    return key; // Jeśli klucz jest krótszy lub równy - przepuść go bez zmian
                
                // Example: the 10-character key "ABCDEFGHIJ" with the default 5 becomes five
                // bullets followed by "FGHIJ", so the original length is kept.
                return new string('•', key.Length - maskLength) + key.Substring(key.Length - maskLength);
            }
            // Null becomes an empty string, while an empty string or a non-string value passes
            // through unchanged.
            return value ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Masked text cannot be unmasked, so the target's current text goes back as it is.
            return value ?? "";
        }
    }

    /// <summary>
    /// Converter maskujący klucz licencji, gdy licencja jest aktywna
    /// </summary>
    public class MaskLicenseKeyMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With fewer than two values there is no license object to inspect, so the first value
            // is returned unmasked.
            if (values.Length < 2)
                return values[0] ?? "";
            
            string key = values[0]?.ToString() ?? "";
            // hasLicense stays false unless the second value's runtime type is named
            // LicenseViewModel and its HasLicense property, read by reflection, is true.
            bool hasLicense = false;
            
            // Sprawdź, czy values[1] jest LicenseViewModel i czy ma wartość HasLicense
            if (values[1] != null && values[1].GetType().Name == "LicenseViewModel")
            {
                // Pobierz właściwość HasLicense za pomocą refleksji
                var hasLicenseProperty = values[1].GetType().GetProperty("HasLicense");
                if (hasLicenseProperty != null)
                {
                    hasLicense = (bool)hasLicenseProperty.GetValue(values[1]);
                }
            }
            
            // Unlike the single-value converter, the default here keeps 6 trailing characters, and
            // an inactive license shows the whole key.
            if (hasLicense && !string.IsNullOrEmpty(key))
            {
                // Używaj parametru do określenia liczby widocznych znaków, domyślnie 6
                int visibleCount = 6;
                if (int.TryParse(parameter?.ToString(), out int paramValue))
                {
                    visibleCount = paramValue;
                }
                
                // Pokaż kropki zamiast znaków na początku
                if (key.Length > visibleCount)
                    return new string('•', key.Length - visibleCount) + key.Substring(key.Length - visibleCount);
            }
            
            // Reached with no license, an empty key, or a key no longer than the visible count.
            // For example, a 6-character key with the default stays fully readable.
            return key;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only the first source receives the edited text, and Binding.DoNothing leaves the
            // license object's binding untouched.
            return new object[] { value ?? "", System.Windows.Data.Binding.DoNothing };
        }
    }

    /// <summary>Bool → Visibility converter.</summary>
    public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives Visible; false, null and non-bool values collapse the element.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Visible maps back to true, while Hidden and Collapsed map to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Visibility v && v == Visibility.Visible;
    }

    /// <summary>Invert bool → Visibility converter.</summary>
    public class InverseBoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Mirrors BoolToVisibilityConverter: true collapses the element, and anything else,
        /// including null, shows it.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Collapsed maps back to true, while Visible and Hidden map to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Visibility v && v == Visibility.Collapsed;
    }

    /// <summary>
    /// Voice log color converter: highlights entries with match (green) and rejected (orange).
    /// </summary>
    public class VoiceDebugColorConverter : IValueConverter
    {
        /// <summary>
        /// Created once and shared across all calls and instances rather than allocated per log
        /// line.
        /// </summary>
        private static readonly SolidColorBrush BrushMatch    = new(Color.FromRgb(68, 255, 136));  // green
        private static readonly SolidColorBrush BrushReject   = new(Color.FromRgb(255, 136, 34));  // orange
        private static readonly SolidColorBrush BrushDebounce = new(Color.FromRgb(255, 221, 34));  // yellow
        private static readonly SolidColorBrush BrushNoMatch  = new(Color.FromRgb(68, 102, 119)); // dim
        private static readonly SolidColorBrush BrushDefault  = new(Color.FromRgb(119, 187, 255)); // light blue

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string s)
            {
                // Checks run in this order and the first keyword found wins, so a line containing
                // both "→ start" and "odrzucono" shows as a match.
                if (s.Contains("→ start") || s.Contains("→ stop"))         return BrushMatch;
                if (s.Contains("odrzucono"))                               return BrushReject;
                if (s.Contains("debounce"))                                return BrushDebounce;
                if (s.Contains("brak komendy"))                            return BrushNoMatch;
            }
            // Non-string values and lines without any of the keywords get the default brush.
            return BrushDefault;
        }

        /// <summary>
        /// One-way only: nothing is written back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => DependencyProperty.UnsetValue;
    }
}
