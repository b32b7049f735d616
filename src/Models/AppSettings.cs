using System.Collections.Generic;
using System.Text.Json;
using System.Security.Cryptography;

namespace BRAVINO.Models
{
    /// <summary>
    /// Flat settings model with a public setter and a default for every property, so a deserializer
    /// can fill it and any property missing from stored data keeps the default shown here.
    /// </summary>
    public class AppSettings
    {
        public bool ShowCurrentLines { get; set; } = true;

        // Zapamiętywanie ostatnich wartości
        public bool RememberLastUsage { get; set; }
        public double LastVoltage { get; set; }
        public double LastCurrent { get; set; }

        // Chart settings
        public double LineThickness { get; set; } = 2.0;
        /// <summary>
        /// Sampling interval for the chart in milliseconds; this is kept separate from
        /// PollingIntervalMs, which sets how often the device itself is queried.
        /// </summary>
        public int SamplingIntervalMs { get; set; } = 200;
        /// <summary>
        /// Colour strings in this class are parsed by the WPF colour converter, which accepts
        /// #RRGGBB and #AARRGGBB; an unparsable value falls back to white in ColorToBrushConverter.
        /// </summary>
        public string VoltageLineColor { get; set; } = "#FFEA0D3B";
        public string CurrentLineColor { get; set; } = "#FFFF8800";
        public string PowerLineColor { get; set; } = "#FF5440FF";
        public bool ShowVoltageLines { get; set; }
        public bool ShowVoltageAxis { get; set; }
        public string ChartAxisColor { get; set; } = "#FFDDDDDD";
        public float ChartAxisFontSize { get; set; } = 10;
        public string ChartAxisFontName { get; set; } = "Lucida Console";

        public bool ChartYBelowZero { get; set; }
        
        public bool TransparentChartBg { get; set; }

        // Wskaźniki
        public string IndicatorVColor { get; set; } = "#FFFF5566";
        public string IndicatorAColor { get; set; } = "#FFFF9933";
        public string IndicatorWColor { get; set; } = "#FF4499FF";

        // Theme settings
        public string ThemeMainBg { get; set; } = "#0A0A18";
        public string ThemePanelBg { get; set; } = "#11112A";
        public string ThemeCardBg { get; set; } = "#060610";
        public string ThemeChartBg { get; set; } = "#151530";
        public string ThemeBorder { get; set; } = "#2A2A55";
        public string ThemeText { get; set; } = "#E8E8FF";
        public string ThemeTextMuted { get; set; } = "#6F78B0";
        public string ThemeButtonText { get; set; } = "#E8E8FF";
        public string ThemeUpDownButtonText { get; set; } = "#E8E8FF";
        public string ThemeUpDownButtonBg { get; set; } = "#1E1E38";
        public string ThemeIconButtonBg { get; set; } = "#1E1E38";
        public string ThemeIconColor { get; set; } = "#E8E8FF";
        public string ThemeStartButtonText { get; set; } = "#E8E8FF";
        public string ThemeStartButtonBg { get; set; } = "#1E1E38";
        public string ThemeConnectButtonText { get; set; } = "#E8E8FF";
        public string ThemeConnectButtonBg { get; set; } = "#1E1E38";

        // Settings Window Theme settings
        public string SettingsThemeMainBg { get; set; } = "#1A1A1A";
        public string SettingsThemePanelBg { get; set; } = "#252525";
        public string SettingsThemeCardBg { get; set; } = "#303030";
        public string SettingsThemeChartBg { get; set; } = "#303030";
        public string SettingsThemeText { get; set; } = "#E5E5E5";
        public string SettingsThemeBorderCol { get; set; } = "#404040";
        public string SettingsThemeTextMuted { get; set; } = "#999999";
        public string SettingsThemeButtonText { get; set; } = "#E5E5E5";
        public string SettingsThemeButtonBg { get; set; } = "#2D2D3D";
        public string SettingsThemeSchemaBg { get; set; } = "#3D3D4D";
        public string SettingsThemeTabText { get; set; } = "#999999";
        public string SettingsThemePresetText { get; set; } = "#E5E5E5";
        public string SettingsThemePresetBg { get; set; } = "#303030";
        public string PresetLabelText { get; set; } = "#4499FF";
        public string ListItemText { get; set; } = "#E5E5E5";
        public string ListItemUnselectedText { get; set; } = "#E5E5E5";
        public string ListItemHoverBg { get; set; } = "#3D4D5D";
        public string ListItemSelectedBg { get; set; } = "#4D7D9D";
        public string ListItemSelectedText { get; set; } = "#FFFFFF";
        public string ListBoxBg { get; set; } = "#2A2A2A";
        public string SettingsCheckBoxText { get; set; } = "#FFFFFF";

        // Kolory
        public string Col1 { get; set; } = "#1e3f2b";
        public string Col2 { get; set; } = "#2e5f3f";
        public string Col3 { get; set; } = "#3f1e1e";
        public string Col4 { get; set; } = "#5f2e2e";
        public string Col5 { get; set; } = "#4AEA7F";
        public string Col6 { get; set; } = "#FF6B6B";
        public string Col7 { get; set; } = "#224400";
        public string Col8 { get; set; } = "#44EE44";
        public string Col9 { get; set; } = "#FF4444";
        public string Col10 { get; set; } = "#1A3300";
        public string Col11 { get; set; } = "#88FF88";
        /// <summary>
        /// Unlike its neighbours this value has eight hex digits, so it is read as ARGB with the
        /// first byte as alpha.
        /// </summary>
        public string Col12 { get; set; } = "#FF44CCFF";
        public string Col13 { get; set; } = "#FF8800";
        public string Col14 { get; set; } = "#DD4444";
        public string Col15 { get; set; } = "#4499FF";
        public string Col16 { get; set; } = "#FF9900";

        // Watermark & image
        public bool WatermarkEnabled { get; set; } = true;
        public bool WatermarkExplicit { get; set; }
        public bool ShowTooltipVoltage { get; set; }
        public bool ShowTooltipPower { get; set; }
        /// <summary>
        /// Default watermark text, shown while WatermarkEnabled is true.
        /// </summary>
        public string WatermarkText { get; set; } = "K0R@Dus";
        public string WatermarkImagePath { get; set; } = string.Empty;
        public int WatermarkImageWidth { get; set; } = 340;
        public int WatermarkImageHeight { get; set; } = 140;
        /// <summary>
        /// Alpha for the watermark image, kept with its width and height.
        /// </summary>
        public int WatermarkImageAlpha { get; set; } = 46;

        // Okno
        public string WindowMode { get; set; } = "Normal";
        /// <summary>
        /// NaN means no position is stored yet; the window placement code has to test for NaN
        /// instead of zero, because 0 is a valid screen coordinate.
        /// </summary>
        public double WindowLeft { get; set; } = double.NaN;
        /// <summary>
        /// Stays NaN together with WindowLeft until a position is saved, so both should be set or
        /// cleared as a pair.
        /// </summary>
        public double WindowTop { get; set; } = double.NaN;

        // Połączenie
        public string SelectedComPort { get; set; } = string.Empty;
        /// <summary>
        /// Default device model used before the user picks one.
        /// </summary>
        public string SelectedDeviceModel { get; set; } = "KWR102";
        public string ConnectionType { get; set; } = "USB";
        public string LanIpAddress { get; set; } = string.Empty;
        /// <summary>
        /// Default TCP port for a LAN connection; it is used only when ConnectionType selects LAN.
        /// </summary>
        public int LanPort { get; set; } = 18190;

        // Wykres odstępy i widoczność
        public bool ShowGridLines { get; set; } = true;
        public int GridStepX { get; set; } = 20;

        // Presety
        public bool ShowPresetsInMain { get; set; } = true;
        public string PresetsPosition { get; set; } = "Bottom";

        // Min/Max
        public bool ShowMinMaxIndicator { get; set; } = true;
        public bool ShowMinMaxLive { get; set; } = false;

        // Zapamiętywanie ostatnich wartości
        public string LastConnectionType { get; set; } = string.Empty;
        public string LastPort { get; set; } = string.Empty;
        public string LastIpAddress { get; set; } = string.Empty;

        // Sekcje
        public bool ShowPowerPanel { get; set; } = true;

        /// <summary>
        /// Language code for the interface; VoiceLanguage is a separate setting, so speech
        /// recognition can use a different language from the screen text.
        /// </summary>
        public string Language { get; set; } = "pl";
        public bool ShowChartTooltip { get; set; } = true;

        // Pojedyncze zmienne dymków
        public bool ShowTooltipCurrent { get; set; } = true;

        // Oś X wykresu — opisy czasu
        public bool ShowXAxisLabels { get; set; } = true;

        // Oś Y wykresu — opisy wartości
        public bool ShowLeftAxis { get; set; } = true;

        // Auto-aktualizacja na starcie
        public bool AutoUpdate { get; set; } = true;

        // OVP / OCP — ochrona przepięciowa i nadprądowa
        public bool OvpEnabled { get; set; } = true;
        /// <summary>
        /// Default overvoltage limit in volts, applied only while OvpEnabled is true.
        /// </summary>
        public double OvpLimit { get; set; } = 13.0;
        public bool OcpEnabled { get; set; } = true;
        /// <summary>
        /// Default overcurrent limit in amperes, applied only while OcpEnabled is true.
        /// </summary>
        public double OcpLimit { get; set; } = 3.5;

        // Floating window — przezroczystość tła (wartość float opacity)
        public double FloatBgOpacity { get; set; } = 8.0;

        // Pozycja floating chart
        public double FloatLeft { get; set; } = double.NaN;
        /// <summary>
        /// Stays NaN until the floating chart is first placed, the same convention as WindowLeft
        /// and WindowTop.
        /// </summary>
        public double FloatTop { get; set; } = double.NaN;

        // Pozycja floating overlay
        public double FloatOverlayX { get; set; } = double.NaN;
        /// <summary>
        /// NaN means no overlay position is stored yet.
        /// </summary>
        public double FloatOverlayY { get; set; } = double.NaN;

        // Interwał odpytywania urządzenia (ms)
        public int PollingIntervalMs { get; set; } = 50;

        public bool DebugMode { get; set; }

        /// <summary>Float chart enabled flag.</summary>
        public bool FloatChartEnabled { get; set; }
        /// <summary>Show values overlay on floating chart.</summary>
        public bool FloatShowOverlay { get; set; }

        /// <summary>Enable outline/glow around main display values.</summary>
        public bool DisplayOutlineEnabled { get; set; }
        /// <summary>Size of digits on main display (VDisplay, ADisplay, PowerDisplay, MinMaxDisplay).</summary>
        public int DisplayFontSize { get; set; } = 26;
        /// <summary>Per-channel font size for voltage display.</summary>
        public int DisplayFontSizeV { get; set; } = 26;
        /// <summary>Per-channel font size for current display.</summary>
        public int DisplayFontSizeA { get; set; } = 26;
        /// <summary>Per-channel font size for power display.</summary>
        public int DisplayFontSizeW { get; set; } = 26;
        /// <summary>Outline color (ARGB hex, e.g. "#CC000000").</summary>
        public string DisplayOutlineColor { get; set; } = "#CC000000";
        /// <summary>Global font override name; "default" keeps each display's own font.</summary>
        public string DisplayFontName { get; set; } = "default";
        /// <summary>Outline thickness in device-independent pixels (e.g. 1.5).</summary>
        public double DisplayOutlineThickness { get; set; } = 1.5;

        /// <summary>Use the 6 A current range of a Riden device.</summary>
        public bool RidenCurrentRange6A { get; set; }
        /// <summary>Modbus slave address of the Riden device.</summary>
        public int RidenSlaveAddress { get; set; } = 1;

        // Limity programowe napięcia i prądu
        public double SoftVoltageLimit { get; set; } = 30.0;
        /// <summary>
        /// Limits in this group apply only while their matching Enabled flag is true, and are
        /// otherwise ignored.
        /// </summary>
        public bool SoftVoltageLimitEnabled { get; set; }
        public double SoftCurrentLimit { get; set; } = 5.0;
        public bool SoftCurrentLimitEnabled { get; set; }
        /// <summary>Percentage of Max normal current limit at which the current alert sound triggers.</summary>
        public int AlertCurrentThresholdPct { get; set; } = 90;

        // Wielosobne instancje programu
        public bool AllowMultipleInstances { get; set; }

        /// <summary>Allow the user to adjust voltage while output is running.</summary>
        public bool AllowVoltageAdjustDuringRun { get; set; }
        /// <summary>Allow the user to adjust current while output is running.</summary>
        public bool AllowCurrentAdjustDuringRun { get; set; }

        /// <summary>Dźwięki alarmowe przy alertach (OVP/OCP/nadprąd).</summary>
        public bool AlertSoundsEnabled { get; set; } = true;
        /// <summary>Dźwięk przy dowolnym włączeniu wyjścia (INPUT = ON).</summary>
        public bool SoundOnOutputStart { get; set; } = true;
        /// <summary>Dźwięk przy dowolnym wyłączeniu wyjścia (INPUT = OFF).</summary>
        public bool SoundOnOutputStop { get; set; } = true;
        /// <summary>Poziom głośności (0-5) dźwięku przy dowolnym włączeniu wyjścia.</summary>
        public int SoundOnOutputStartVolume { get; set; } = 3;
        /// <summary>Poziom głośności (0-5) dźwięku przy dowolnym wyłączeniu wyjścia.</summary>
        public int SoundOnOutputStopVolume { get; set; } = 3;

        // Rozpoznawanie głosu per-instance
        public bool VoiceEnabled { get; set; }
        /// <summary>
        /// -1 means no microphone has been chosen; a real device index starts at 0.
        /// </summary>
        public int VoiceMicrophoneIndex { get; set; } = -1;
        public string VoiceLanguage { get; set; } = "pl";

        /// <summary>Minimalny poziom pewności rozpoznania głosu (0.0–1.0). Komendy poniżej tego progu są ignorowane.</summary>
        public float VoiceConfidenceThreshold { get; set; } = 0.1f;
        /// <summary>Minimalny czas nasłuchiwania w ms — zapobiega zbyt szybkiemu wyłączeniu mikrofonu w trybie PTT.</summary>
        public int VoiceDebouncingMs { get; set; } = 1000;
        /// <summary>Tryb debug — wyświetla wszystkie rozpoznane frazy w okienku z tłem.</summary>
        public bool VoiceDebugMode { get; set; }

        // Odczyty: nastawy obok pomiarów, automatyczne mA/mW i miejsca po przecinku (0 = format modelu)
        public bool ShowSetpointsInReadings { get; set; }
        public bool AutoScaleMeasurementUnits { get; set; }
        public int VoltageReadingDecimalPlaces { get; set; }
        public int CurrentReadingDecimalPlaces { get; set; }
        public int PowerReadingDecimalPlaces { get; set; }

        // OBS: eksport telemetrii i sterowanie wyjściem
        public bool ObsExportEnabled { get; set; }
        public bool ObsControlEnabled { get; set; }

        // Skórka ("Classic" albo "DarkPremium") i kolory nadpisane w Dark Premium (nazwa właściwości → #AARRGGBB)
        public string SkinName { get; set; } = "Classic";
        public Dictionary<string, string> PremiumColors { get; set; } = new();

        // Presety (nowy format ze stanem enabled)
        public List<PresetData> Presets { get; set; } = new()
        {
            new PresetData { Name = "F1", Voltage = 20.0, Current = 15.0, Enabled = true },
            new PresetData { Name = "F2", Voltage = 12.0, Current = 5.0, Enabled = true },
            new PresetData { Name = "F3", Voltage = 5.0, Current = 2.0, Enabled = true },
            new PresetData { Name = "F4", Voltage = 3.0, Current = 2.0, Enabled = true },
            new PresetData { Name = "F5", Voltage = 1.0, Current = 1.0, Enabled = true },
            new PresetData { Name = "F6", Voltage = 0.0, Current = 0.0, Enabled = false },
            new PresetData { Name = "F7", Voltage = 0.0, Current = 0.0, Enabled = false },
            new PresetData { Name = "F8", Voltage = 0.0, Current = 0.0, Enabled = false }
        };
    }
}
