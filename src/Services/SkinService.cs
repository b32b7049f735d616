/*
 * Swaps a window's resources between its own values and a shared premium dictionary, optionally
 * recoloring premium brushes from a map of color names to hex strings. Applying premium saves each
 * overwritten resource once per window; applying classic restores and forgets those values. Both
 * paths then pass the premium flag to a native window attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace BRAVINO.Services
{
    public static class SkinService
    {
        /// <summary>
        /// Loaded from the theme XAML on first use and shared by every window and by ColorFor.
        /// </summary>
        private static readonly Lazy<ResourceDictionary> Premium = new(() => new ResourceDictionary
        {
            Source = new System.Uri("/GARRENO;component/Themes/DarkPremium.xaml", System.UriKind.Relative)
        });

        private sealed class OriginalResources
        {
            public readonly Dictionary<object, object?> Values = new();
        }

        /// <summary>
        /// Weak table keyed by window, so the saved values live only as long as the window does.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, OriginalResources> Originals = new();

        public static string Normalize(string name) =>
            name == "DarkPremium" ? "DarkPremium" : "Classic";

        /// <summary>
        /// Reads Color.&lt;property&gt; from the premium dictionary, falling back to the classic
        /// color when it is missing or not a Color.
        /// </summary>
        public static Color ColorFor(string property, Color classic)
        {
            return Premium.Value[$"Color.{property}"] is Color color ? color : classic;
        }

        public static void Apply(Window window, bool premium, IReadOnlyDictionary<string, string>? colors = null)
        {
            // Per-channel linear blend truncated to byte: accent R 255 over surface R 18 at 0.075
            // gives 18*0.925 + 255*0.075 = 35.775, so 35.
            static Color Mix(Color accent, Color surface, double amount) =>
                Color.FromRgb((byte)(surface.R * (1 - amount) + accent.R * amount),
                    (byte)(surface.G * (1 - amount) + accent.G * amount),
                    (byte)(surface.B * (1 - amount) + accent.B * amount));

            var originals = Originals.GetOrCreateValue(window);
            if (premium)
            {
                foreach (var key in Premium.Value.Keys.OfType<object>())
                {
                    // Color.* entries serve ColorFor only and are never copied into window
                    // resources.
                    if (key is string keyName && keyName.StartsWith("Color.", System.StringComparison.Ordinal)) continue;
                    // Only the first save per key is kept, so applying premium twice still
                    // restores the pre-premium value; null records an absent key.
                    if (!originals.Values.ContainsKey(key))
                        originals.Values[key] = window.Resources.Contains(key) ? window.Resources[key] : null;
                    window.Resources[key] = Premium.Value[key];
                    // A hex override applies only to string keys whose premium value is a Brush;
                    // ResourceProperty turns the resource key into the color map's key.
                    if (colors != null && key is string resourceKey &&
                        Premium.Value[key] is Brush brush &&
                        colors.TryGetValue(ResourceProperty(resourceKey), out var hex))
                        try
                        {
                            // An unparsable hex leaves the premium brush set above in place.
                            var accent = (Color)ColorConverter.ConvertFromString(hex);
                            if (resourceKey.EndsWith("Edge", System.StringComparison.Ordinal) &&
                                resourceKey != "StartEdge" && resourceKey != "StopEdge")
                            {
                                // Edge gradients fade from alpha to a third of it: an opaque
                                // accent gives 125 to 41, or 65 to 21 for setpoint edges.
                                var alpha = (byte)((resourceKey.Contains("Setpoint") ? 65 : 125) * accent.A / 255);
                                window.Resources[key] = new LinearGradientBrush(
                                    Color.FromArgb(alpha, accent.R, accent.G, accent.B),
                                    Color.FromArgb((byte)(alpha / 3), accent.R, accent.G, accent.B),
                                    new Point(0, 0), new Point(0, 1));
                            }
                            else if (resourceKey.EndsWith("SetpointFill", System.StringComparison.Ordinal))
                            {
                                var surface = Color.FromRgb(18, 26, 35);
                                if (colors.TryGetValue("ThemeCardBg", out var surfaceHex))
                                    try { surface = (Color)ColorConverter.ConvertFromString(surfaceHex); }
                                    catch (System.FormatException) { }
                                window.Resources[key] = new LinearGradientBrush(Mix(accent, surface, 0.075),
                                    Mix(accent, surface, 0.015), new Point(0, 0), new Point(0, 1));
                            }
                            else if (brush is LinearGradientBrush)
                            {
                                // Top stop is the accent brightened by 8 per channel, capped at
                                // 255, so R 250 becomes 255.
                                var top = Color.FromArgb(accent.A, (byte)System.Math.Min(255, accent.R + 8),
                                    (byte)System.Math.Min(255, accent.G + 8),
                                    (byte)System.Math.Min(255, accent.B + 8));
                                window.Resources[key] = new LinearGradientBrush(top, accent,
                                    new Point(0, 0), new Point(0, 1));
                            }
                            else
                                window.Resources[key] = new SolidColorBrush(accent);
                        }
                        catch (System.FormatException) { }
                }
            }
            else
            {
                // Restores saved values, removing keys that were absent before, then clears the
                // record so a later premium apply saves afresh.
                foreach (var (key, value) in originals.Values)
                    if (value != null) window.Resources[key] = value; else window.Resources.Remove(key);
                originals.Values.Clear();
            }
            var handle = new WindowInteropHelper(window).Handle;
            // Before the window has a native handle the attribute call is skipped.
            if (handle != System.IntPtr.Zero)
            {
                int dark = premium ? 1 : 0;
                DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
            }
        }

        /// <summary>
        /// Maps a resource key to the color-map key that supplies its color; unlisted keys map to
        /// themselves.
        /// </summary>
        private static string ResourceProperty(string key) => key switch
        {
            "ThemeAccentRed" => "IndicatorVColor",
            "ThemeAccentOrange" => "IndicatorAColor",
            "ThemeAccentBlue" => "IndicatorWColor",
            "ThemeBorder" => "ThemeBorderCol",
            "ThemeSettingsBg" => "ThemeChartBg",
            "PremiumCardFill" => "ThemeCardBg",
            "VoltageEdge" or "VoltageSetpointFill" or "VoltageSetpointEdge" => "IndicatorVColor",
            "CurrentEdge" or "CurrentSetpointFill" or "CurrentSetpointEdge" => "IndicatorAColor",
            "PowerEdge" => "IndicatorWColor",
            _ => key
        };

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attribute, ref int value, int size);
    }
}
