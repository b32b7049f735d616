/*
 * Holds the main view model's static colour palettes and a few small helpers, plus two nested data
 * classes for licence display. ColorSchemes has six named entries, each with 18 colours for the
 * main window: backgrounds, border, text, the V, A and W indicators, and the text and background
 * of the icon, up/down, start and connect buttons. SettingsColorSchemes is a separate set of eight
 * entries with ten colours each. VoltageAxisSteps holds seven ascending step values. Licence data
 * flows through LicenseViewModel, whose AvailableLicenses collection holds
 * AvailableLicenseViewModel items that each build their own list text.
 */
using System;
using System.Collections.ObjectModel;
using System.Media;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRAVINO.Models;
using BRAVINO.MVVM;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        // ═══ Color schemes ═══
        public static readonly (string Name, Color MainBg, Color PanelBg, Color CardBg, Color ChartBg, Color Border, Color Text,
            Color TextMuted, Color IndicatorV, Color IndicatorA, Color IndicatorW, Color UpDownBtnText,
            Color UpDownBtnBg, Color IconColor, Color IconBtnBg, Color StartBtnText, Color StartBtnBg, Color ConnectBtnText, Color ConnectBtnBg)[] ColorSchemes =
        {
            ("Północ", Color.FromRgb(10,10,24), Color.FromRgb(17,17,42), Color.FromRgb(6,6,16), Color.FromRgb(21,21,48),
                Color.FromRgb(42,42,85), Color.FromRgb(232,232,255),
                Color.FromRgb(111,120,176), Color.FromRgb(255,85,102), Color.FromRgb(255,153,51),
                Color.FromRgb(68,153,255), Color.FromRgb(232,232,255), Color.FromRgb(8,8,20), Color.FromRgb(255,85,102),
                Color.FromRgb(8,8,20), Color.FromRgb(232,232,255), Color.FromRgb(8,8,20), Color.FromRgb(232,232,255), Color.FromRgb(8,8,20)),
            ("Granatowy", Color.FromRgb(5,8,24), Color.FromRgb(9,17,42), Color.FromRgb(3,6,15), Color.FromRgb(16,26,56),
                Color.FromRgb(28,44,96), Color.FromRgb(221,230,255),
                Color.FromRgb(117,136,200), Color.FromRgb(255,85,102), Color.FromRgb(255,153,51),
                Color.FromRgb(68,153,255), Color.FromRgb(221,230,255), Color.FromRgb(3,5,16), Color.FromRgb(68,187,255),
                Color.FromRgb(3,5,16), Color.FromRgb(221,230,255), Color.FromRgb(3,5,16), Color.FromRgb(221,230,255), Color.FromRgb(3,5,16)),
            ("Węgiel", Color.FromRgb(18,18,20), Color.FromRgb(26,26,30), Color.FromRgb(30,30,35), Color.FromRgb(22,22,26),
                Color.FromRgb(51,51,61), Color.FromRgb(224,224,230),
                Color.FromRgb(120,120,133), Color.FromRgb(255,82,82), Color.FromRgb(255,171,64),
                Color.FromRgb(68,138,255), Color.FromRgb(224,224,230), Color.FromRgb(16,16,18), Color.FromRgb(255,221,68),
                Color.FromRgb(16,16,18), Color.FromRgb(224,224,230), Color.FromRgb(16,16,18), Color.FromRgb(224,224,230), Color.FromRgb(16,16,18)),
            ("Przemysł", Color.FromRgb(240,242,245), Color.FromRgb(255,255,255), Color.FromRgb(228,231,235), Color.FromRgb(248,249,250),
                Color.FromRgb(209,213,219), Color.FromRgb(31,41,55),
                Color.FromRgb(107,114,128), Color.FromRgb(220,38,38), Color.FromRgb(217,119,6),
                Color.FromRgb(37,99,235), Color.FromRgb(31,41,55), Color.FromRgb(232,235,240), Color.FromRgb(221,51,51),
                Color.FromRgb(232,235,240), Color.FromRgb(31,41,55), Color.FromRgb(232,235,240), Color.FromRgb(31,41,55), Color.FromRgb(232,235,240)),
            ("Cappuccino", Color.FromRgb(245,241,237), Color.FromRgb(255,255,255), Color.FromRgb(240,236,232), Color.FromRgb(249,247,245),
                Color.FromRgb(224,217,208), Color.FromRgb(61,47,37),
                Color.FromRgb(139,115,99), Color.FromRgb(200,73,50), Color.FromRgb(217,119,6),
                Color.FromRgb(37,99,235), Color.FromRgb(61,47,37), Color.FromRgb(245,241,237), Color.FromRgb(200,73,50),
                Color.FromRgb(245,241,237), Color.FromRgb(61,47,37), Color.FromRgb(245,241,237), Color.FromRgb(61,47,37), Color.FromRgb(245,241,237)),
            ("WE", Color.FromRgb(240,242,245), Color.FromRgb(240,242,245), Color.FromRgb(228,231,235), Color.FromRgb(0,0,0),
                Color.FromRgb(209,213,219), Color.FromRgb(34,34,34),
                Color.FromRgb(68,68,68), Color.FromRgb(255,0,0), Color.FromRgb(0,204,0),
                Color.FromRgb(34,85,255), Color.FromRgb(31,41,55), Color.FromRgb(228,231,235), Color.FromRgb(136,136,136),
                Color.FromRgb(228,231,235), Color.FromRgb(31,41,55), Color.FromRgb(228,231,235), Color.FromRgb(31,41,55), Color.FromRgb(228,231,235)),
        };

        /// <summary>
        /// This palette set is separate from ColorSchemes and has fewer fields: three accent
        /// colours instead of indicator and button colours. Names repeat across the two arrays
        /// ("Węgiel" is in both), so a name alone does not say which array an entry came from.
        /// </summary>
        public static readonly (string Name, Color MainBg, Color PanelBg, Color CardBg, Color ChartBg, Color Border, Color Text,
            Color TextMuted, Color AccentRed, Color AccentOrange, Color AccentBlue)[] SettingsColorSchemes =
        {
            ("Węgiel", Color.FromRgb(26,26,26), Color.FromRgb(37,37,37), Color.FromRgb(30,30,30), Color.FromRgb(34,34,34),
                Color.FromRgb(51,51,51), Color.FromRgb(229,229,229),
                Color.FromRgb(153,153,153), Color.FromRgb(255,85,102), Color.FromRgb(255,153,51), Color.FromRgb(68,153,255)),
            ("Noc", Color.FromRgb(15,15,15), Color.FromRgb(28,28,28), Color.FromRgb(20,20,20), Color.FromRgb(24,24,24),
                Color.FromRgb(43,43,43), Color.FromRgb(224,224,224),
                Color.FromRgb(136,136,136), Color.FromRgb(255,85,102), Color.FromRgb(255,153,51), Color.FromRgb(68,153,255)),
            ("Ziemia", Color.FromRgb(27,22,16), Color.FromRgb(42,34,24), Color.FromRgb(31,25,18), Color.FromRgb(37,31,23),
                Color.FromRgb(58,48,38), Color.FromRgb(217,208,197),
                Color.FromRgb(138,122,111), Color.FromRgb(255,85,102), Color.FromRgb(255,153,51), Color.FromRgb(68,153,255)),
            ("Grafit", Color.FromRgb(22,22,24), Color.FromRgb(33,33,36), Color.FromRgb(26,26,29), Color.FromRgb(30,30,33),
                Color.FromRgb(48,48,53), Color.FromRgb(226,226,229),
                Color.FromRgb(141,141,147), Color.FromRgb(255,85,102), Color.FromRgb(255,153,51), Color.FromRgb(68,153,255)),
            ("Łupek", Color.FromRgb(42,46,54), Color.FromRgb(52,57,67), Color.FromRgb(46,51,59), Color.FromRgb(50,55,63),
                Color.FromRgb(68,74,84), Color.FromRgb(220,220,220),
                Color.FromRgb(153,158,170), Color.FromRgb(255,85,102), Color.FromRgb(255,153,51), Color.FromRgb(68,153,255)),
            ("Marmur", Color.FromRgb(245,245,245), Color.FromRgb(255,255,255), Color.FromRgb(235,235,235), Color.FromRgb(249,249,249),
                Color.FromRgb(212,212,212), Color.FromRgb(34,34,34),
                Color.FromRgb(102,102,102), Color.FromRgb(220,38,38), Color.FromRgb(217,119,6), Color.FromRgb(37,99,235)),
            ("Śmietana", Color.FromRgb(249,247,242), Color.FromRgb(255,255,255), Color.FromRgb(245,243,238), Color.FromRgb(251,249,244),
                Color.FromRgb(224,220,216), Color.FromRgb(42,39,34),
                Color.FromRgb(114,110,105), Color.FromRgb(220,38,38), Color.FromRgb(217,119,6), Color.FromRgb(37,99,235)),
            ("Srebro", Color.FromRgb(240,242,245), Color.FromRgb(255,255,255), Color.FromRgb(232,235,239), Color.FromRgb(246,248,251),
                Color.FromRgb(216,220,224), Color.FromRgb(31,34,39),
                Color.FromRgb(107,112,120), Color.FromRgb(220,38,38), Color.FromRgb(217,119,6), Color.FromRgb(37,99,235)),
        };

        // ═══ Voltage chart axis ═══
        private static readonly double[] VoltageAxisSteps = { 6, 10, 15, 20, 30, 40, 60 };

        /// <summary>
        /// Resets both connection fields together; DeviceInfo becomes an empty string rather than
        /// null, so anything that reads it gets a non-null value after a disconnect.
        /// </summary>
        private void ClearConnectionState() { IsConnected = false; DeviceInfo = string.Empty; }

        /// <summary>
        /// Writes each RGB channel as two uppercase hex digits and drops alpha, so
        /// Color.FromRgb(10,10,24) becomes "#0A0A18" and a translucent colour comes out looking
        /// opaque. Being internal static, other classes in the assembly can call it without an
        /// instance.
        /// </summary>
        internal static string ToHexColor(Color color)
            => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>
        /// Plain data holder with auto-properties; unlike MainViewModel it has no base class that
        /// raises change notifications, so a bound view sees new values only when the whole object
        /// is replaced.
        /// </summary>
        public class LicenseViewModel
        {
            /// <summary>
            /// Kept by itself; nothing here ties it to whether Email, LicenseName or HWID are
            /// filled in.
            /// </summary>
            public bool HasLicense { get; set; }
            /// <summary>
            /// The string properties start as "" rather than null, so callers can read them without
            /// a null check unless null is assigned explicitly.
            /// </summary>
            public string Email { get; set; } = "";
            public string LicenseName { get; set; } = "";
            public string HWID { get; set; } = "";
            /// <summary>
            /// Left unset, this is DateTime.MinValue, which is indistinguishable from a real value
            /// unless HasLicense is checked as well.
            /// </summary>
            public DateTime ActivatedAt { get; set; }
            /// <summary>
            /// Created up front so it is never null on a new instance; the collection reports adds
            /// and removes, but not changes to the properties of the items inside it.
            /// </summary>
            public ObservableCollection<AvailableLicenseViewModel> AvailableLicenses { get; set; } = new ObservableCollection<AvailableLicenseViewModel>();
            /// <summary>
            /// Null until set, and nothing makes it one of the items in AvailableLicenses.
            /// </summary>
            public AvailableLicenseViewModel SelectedAvailableLicense { get; set; }
        }

        /// <summary>
        /// One entry in the licence list; its string properties have no initializers and so start
        /// as null.
        /// </summary>
        public class AvailableLicenseViewModel
        {
            /// <summary>
            /// Shown in parentheses after Name in DisplayText.
            /// </summary>
            public string LicenseKey { get; set; }
            public string Name { get; set; }
            public string UpdatesUntil { get; set; }
            /// <summary>
            /// When true, adds a check mark to DisplayText.
            /// </summary>
            public bool IsRegisteredToThisPc { get; set; }
            /// <summary>
            /// When true, adds the bracketed blocked tag to DisplayText.
            /// </summary>
            public bool Blocked { get; set; }
            /// <summary>
            /// Rebuilt on every read from the current values and never cached, so it always matches
            /// the other properties but raises no notification when they change.
            /// </summary>
            public string DisplayText
            {
                get
                {
                    // A null Name or LicenseKey joins as empty text in C#, so an empty entry gives
                    // " ()" and no exception is thrown.
                    var text = Name + " (" + LicenseKey + ")";
                    // The check mark always comes before the blocked tag; for example, Name "Pro",
                    // key "ABC", registered and blocked gives "Pro (ABC) ✓ [ZABLOKOWANA]".
                    if (IsRegisteredToThisPc) text += " ✓";
                    if (Blocked) text += " [ZABLOKOWANA]";
                    return text;
                }
            }
        }

    }
}
