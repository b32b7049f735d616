/*
 * Holds the main view model's fixed colour data and a couple of small licence models. ColorSchemes
 * has six named entries and SettingsColorSchemes has eight, each an array of value tuples built
 * once when the type is first used and shared by every instance. Each ColorSchemes entry holds a
 * name, six top-level colours and a nested chartColors tuple of seven colours plus a five-colour
 * inner tuple; in every entry that inner tuple alternates two values, so led1On, led2On and
 * meterGrad match and led1Off matches led2Off. ResetConnectionInfo clears the connection state,
 * and the two nested classes are plain property bags for licence data.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using BRAVINO.MVVM;
using BRAVINO.Services;
using BRAVINO.Views;
using BRAVINO.Models;
using System.Net.Http;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        // ═══════════════════════════════════════════════════════════════
        // COLOR SCHEMES - 6 themes
        // ═══════════════════════════════════════════════════════════════
        public static readonly (string Name, Color colBg, Color colBgAlt, Color colBgWidget, Color colBgWell, 
            Color colBorder, Color colText, (Color blue, Color green, Color red, Color orange, Color yellow, Color purple, Color textDim, (Color led1On, Color led1Off, Color led2On, Color led2Off, Color meterGrad)) chartColors)[] ColorSchemes = new[] {
            ("Północ", Color.FromRgb(10, 10, 24), Color.FromRgb(17, 17, 42), Color.FromRgb(6, 6, 16), Color.FromRgb(21, 21, 48), Color.FromRgb(42, 42, 85), Color.FromRgb(232, 232, 255), 
                (Color.FromRgb(111, 120, 176), Color.FromRgb(255, 85, 102), Color.FromRgb(255, 153, 51), Color.FromRgb(68, 153, 255), Color.FromRgb(232, 232, 255), Color.FromRgb(8, 8, 20), Color.FromRgb(255, 85, 102),
                 (Color.FromRgb(8, 8, 20), Color.FromRgb(232, 232, 255), Color.FromRgb(8, 8, 20), Color.FromRgb(232, 232, 255), Color.FromRgb(8, 8, 20)))),
            ("Granatowy", Color.FromRgb(5, 8, 24), Color.FromRgb(9, 17, 42), Color.FromRgb(3, 6, 15), Color.FromRgb(16, 26, 56), Color.FromRgb(28, 44, 96), Color.FromRgb(221, 230, 255), 
                (Color.FromRgb(117, 136, 200), Color.FromRgb(255, 85, 102), Color.FromRgb(255, 153, 51), Color.FromRgb(68, 153, 255), Color.FromRgb(221, 230, 255), Color.FromRgb(3, 5, 16), Color.FromRgb(68, 187, 255),
                 (Color.FromRgb(3, 5, 16), Color.FromRgb(221, 230, 255), Color.FromRgb(3, 5, 16), Color.FromRgb(221, 230, 255), Color.FromRgb(3, 5, 16)))),
            ("Węgiel", Color.FromRgb(18, 18, 20), Color.FromRgb(26, 26, 30), Color.FromRgb(30, 30, 35), Color.FromRgb(22, 22, 26), Color.FromRgb(51, 51, 61), Color.FromRgb(224, 224, 230), 
                (Color.FromRgb(120, 120, 133), Color.FromRgb(255, 82, 82), Color.FromRgb(255, 171, 64), Color.FromRgb(68, 138, 255), Color.FromRgb(224, 224, 230), Color.FromRgb(16, 16, 18), Color.FromRgb(255, 221, 68),
                 (Color.FromRgb(16, 16, 18), Color.FromRgb(224, 224, 230), Color.FromRgb(16, 16, 18), Color.FromRgb(224, 224, 230), Color.FromRgb(16, 16, 18)))),
            ("Przemysł", Color.FromRgb(240, 242, 245), Color.FromRgb(255, 255, 255), Color.FromRgb(228, 231, 235), Color.FromRgb(248, 249, 250), Color.FromRgb(209, 213, 219), Color.FromRgb(31, 41, 55),
                (Color.FromRgb(107, 114, 128), Color.FromRgb(220, 38, 38), Color.FromRgb(217, 119, 6), Color.FromRgb(37, 99, 235), Color.FromRgb(31, 41, 55), Color.FromRgb(232, 235, 240), Color.FromRgb(221, 51, 51),
                 (Color.FromRgb(232, 235, 240), Color.FromRgb(31, 41, 55), Color.FromRgb(232, 235, 240), Color.FromRgb(31, 41, 55), Color.FromRgb(232, 235, 240)))),
            ("Cappuccino", Color.FromRgb(245, 241, 237), Color.FromRgb(255, 255, 255), Color.FromRgb(240, 236, 232), Color.FromRgb(249, 247, 245), Color.FromRgb(224, 217, 208), Color.FromRgb(61, 47, 37),
                (Color.FromRgb(139, 115, 99), Color.FromRgb(200, 73, 50), Color.FromRgb(217, 119, 6), Color.FromRgb(37, 99, 235), Color.FromRgb(61, 47, 37), Color.FromRgb(245, 241, 237), Color.FromRgb(200, 73, 50),
                 (Color.FromRgb(245, 241, 237), Color.FromRgb(61, 47, 37), Color.FromRgb(245, 241, 237), Color.FromRgb(61, 47, 37), Color.FromRgb(245, 241, 237)))),
            ("WE", Color.FromRgb(240, 242, 245), Color.FromRgb(240, 242, 245), Color.FromRgb(228, 231, 235), Color.FromRgb(0, 0, 0), Color.FromRgb(209, 213, 219), Color.FromRgb(34, 34, 34),
                (Color.FromRgb(68, 68, 68), Color.FromRgb(255, 0, 0), Color.FromRgb(0, 204, 0), Color.FromRgb(34, 85, 255), Color.FromRgb(31, 41, 55), Color.FromRgb(228, 231, 235), Color.FromRgb(136, 136, 136),
                 (Color.FromRgb(228, 231, 235), Color.FromRgb(31, 41, 55), Color.FromRgb(228, 231, 235), Color.FromRgb(31, 41, 55), Color.FromRgb(228, 231, 235))))
        };

        /// <summary>
        /// Each of the eight entries is a name, six colours and a four-colour Extras tuple. The
        /// Red, Orange and Blue extras are identical across the first five entries and take a
        /// second shared set in the last three, so only Muted varies inside each group. The tuple
        /// element names exist only at compile time, and readonly stops reassigning the array but
        /// not replacing its elements.
        /// </summary>
        public static readonly (string Name, Color BgA, Color BgB, Color BgC, Color Builtin, Color Accent, Color Text, (Color Muted, Color Red, Color Orange, Color Blue) Extras)[] SettingsColorSchemes = new[] {
            ("Węgiel", Color.FromRgb(26, 26, 26), Color.FromRgb(37, 37, 37), Color.FromRgb(30, 30, 30), Color.FromRgb(34, 34, 34), Color.FromRgb(51, 51, 51), Color.FromRgb(229, 229, 229), (Color.FromRgb(153, 153, 153), Color.FromRgb(255, 85, 102), Color.FromRgb(255, 153, 51), Color.FromRgb(68, 153, 255))),
            ("Noc", Color.FromRgb(15, 15, 15), Color.FromRgb(28, 28, 28), Color.FromRgb(20, 20, 20), Color.FromRgb(24, 24, 24), Color.FromRgb(43, 43, 43), Color.FromRgb(224, 224, 224), (Color.FromRgb(136, 136, 136), Color.FromRgb(255, 85, 102), Color.FromRgb(255, 153, 51), Color.FromRgb(68, 153, 255))),
            ("Ziemia", Color.FromRgb(27, 22, 16), Color.FromRgb(42, 34, 24), Color.FromRgb(31, 25, 18), Color.FromRgb(37, 31, 23), Color.FromRgb(58, 48, 38), Color.FromRgb(217, 208, 197), (Color.FromRgb(138, 122, 111), Color.FromRgb(255, 85, 102), Color.FromRgb(255, 153, 51), Color.FromRgb(68, 153, 255))),
            ("Grafit", Color.FromRgb(22, 22, 24), Color.FromRgb(33, 33, 36), Color.FromRgb(26, 26, 29), Color.FromRgb(30, 30, 33), Color.FromRgb(48, 48, 53), Color.FromRgb(226, 226, 229), (Color.FromRgb(141, 141, 147), Color.FromRgb(255, 85, 102), Color.FromRgb(255, 153, 51), Color.FromRgb(68, 153, 255))),
            ("Łupek", Color.FromRgb(42, 46, 54), Color.FromRgb(52, 57, 67), Color.FromRgb(46, 51, 59), Color.FromRgb(50, 55, 63), Color.FromRgb(68, 74, 84), Color.FromRgb(220, 220, 220), (Color.FromRgb(153, 158, 170), Color.FromRgb(255, 85, 102), Color.FromRgb(255, 153, 51), Color.FromRgb(68, 153, 255))),
            ("Marmur", Color.FromRgb(245, 245, 245), Color.FromRgb(255, 255, 255), Color.FromRgb(235, 235, 235), Color.FromRgb(249, 249, 249), Color.FromRgb(212, 212, 212), Color.FromRgb(34, 34, 34), (Color.FromRgb(102, 102, 102), Color.FromRgb(220, 38, 38), Color.FromRgb(217, 119, 6), Color.FromRgb(37, 99, 235))),
            ("Śmietana", Color.FromRgb(249, 247, 242), Color.FromRgb(255, 255, 255), Color.FromRgb(245, 243, 238), Color.FromRgb(251, 249, 244), Color.FromRgb(224, 220, 216), Color.FromRgb(42, 39, 34), (Color.FromRgb(114, 110, 105), Color.FromRgb(220, 38, 38), Color.FromRgb(217, 119, 6), Color.FromRgb(37, 99, 235))),
            ("Srebro", Color.FromRgb(240, 242, 245), Color.FromRgb(255, 255, 255), Color.FromRgb(232, 235, 239), Color.FromRgb(246, 248, 251), Color.FromRgb(216, 220, 224), Color.FromRgb(31, 34, 39), (Color.FromRgb(107, 112, 120), Color.FromRgb(220, 38, 38), Color.FromRgb(217, 119, 6), Color.FromRgb(37, 99, 235))),
        };

        /// <summary>
        /// Seven ascending values, shared by all instances; readonly fixes the array reference but
        /// leaves its elements writable.
        /// </summary>
        private static readonly double[] VoltageAxisSteps = { 6, 10, 15, 20, 30, 40, 60 };

        /// <summary>
        /// Puts the connection properties back to the no-device state.
        /// </summary>
        private void ResetConnectionInfo()
        {
            IsConnected = false;
            // Uses string.Empty rather than null, so code reading DeviceInfo afterwards gets an
            // empty string and needs no null check.
            DeviceInfo = string.Empty;
        }

        /// <summary>
        /// A plain class with no base type and no change events, so later edits to its scalar
        /// properties are not announced to anything bound to them. Its strings start as empty
        /// rather than null.
        /// </summary>
        public class LicenseViewModel
        {
            public string Email { get; set; } = "";
            public string LicenseName { get; set; } = "";
            public string HWID { get; set; } = "";
            /// <summary>
            /// Defaults to false, and ActivatedAt below defaults to DateTime.MinValue, until
            /// something assigns them.
            /// </summary>
            public bool HasLicense { get; set; }
            public DateTime ActivatedAt { get; set; }
            /// <summary>
            /// Adding or removing items raises collection-change events, but assigning a new
            /// collection through the setter raises nothing.
            /// </summary>
            public ObservableCollection<AvailableLicenseViewModel> AvailableLicenses { get; set; } = new();
            /// <summary>
            /// Nullable because no licence is selected at first; code reading it must handle null.
            /// </summary>
            public AvailableLicenseViewModel? SelectedAvailableLicense { get; set; }
        }

        /// <summary>
        /// Its string properties have no initialisers, so they start as null until assigned.
        /// </summary>
        public class AvailableLicenseViewModel
        {
            public string LicenseKey { get; set; }
            public string Name { get; set; }
            public string UpdatesUntil { get; set; }
            /// <summary>
            /// IsRegisteredToThisPc and Blocked add the two optional suffixes of DisplayText.
            /// </summary>
            public bool IsRegisteredToThisPc { get; set; }
            public bool Blocked { get; set; }
            /// <summary>
            /// Built anew on every read, with nothing stored. A null Name or LicenseKey becomes an
            /// empty string inside the interpolation. With Name "Pro", LicenseKey "K1",
            /// IsRegisteredToThisPc true and Blocked false, the result is "Pro (K1) ✓"; if Blocked
            /// is also true, " [ZABLOKOWANA]" goes after the tick, giving "Pro (K1) ✓
            /// [ZABLOKOWANA]".
            /// </summary>
            public string DisplayText => $"{Name} ({LicenseKey})"
                + (IsRegisteredToThisPc ? " ✓" : "")
                + (Blocked ? " [ZABLOKOWANA]" : "");
        }
    }
}
