/*
 * Reads and writes the application's settings as flat key=value text in two files under the
 * roaming application-data folder: a main settings file and a separate colors file. Load starts
 * from a fresh AppSettings holding its own defaults and parses the main file into a
 * case-insensitive dictionary. It then overwrites each property through typed getters that keep
 * the default when a key is missing or does not parse, and finally overlays colors read from the
 * second file. Save builds the same keys back as text lines and writes the main file before the
 * colors file, each through a helper that writes a temporary file and then swaps it in. Exceptions
 * raised while parsing or writing are caught and dropped, so a failed load yields defaults or
 * partial values and a failed save leaves no trace for the caller.
 */
using BRAVINO.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BRAVINO.Services;

/// <summary>
/// Keeps no instance state, since every path is static, so any number of instances read and write
/// the same two files.
/// </summary>
public class SettingsService
{
    #region Paths

    /// <summary>
    /// Main settings file; both Load and Save key off this path, and its existence decides whether
    /// Load reads anything at all.
    /// </summary>
    private static readonly string SettingsPath =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Garreno", "garreno.ini");
    /// <summary>
    /// Colors file, written after the main file on every Save and read only from inside Load's
    /// parse block.
    /// </summary>
    private static readonly string ColorsPath =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Garreno", "colors.ini");
    /// <summary>
    /// Legacy file in a different folder with a different name, used only as a one-time copy source
    /// when the main file does not exist yet.
    /// </summary>
    private static readonly string OldSettingsPath =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BRAVINO", "settings.json");

    /// <summary>
    /// Writes all lines to a sibling ".tmp" file first and only then puts it in place of the
    /// target. A crash during the write therefore leaves the old target intact. Exceptions from the
    /// final fallback move reach the caller, which is Save's or SaveColorsToFile's catch.
    /// </summary>
    private static void WriteAllLinesAtomic(string path, IEnumerable<string> lines, Encoding encoding)
    {
        var dir = Path.GetDirectoryName(path);
        // Creates the folder on first save, for example on a machine where the application has
        // never stored settings.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
        // The temporary name is fixed, such as "garreno.ini.tmp", so two processes saving at once
        // share the same temporary file.
        var tmp = path + ".tmp";
        File.WriteAllLines(tmp, lines, encoding);
        try
        {
            // File.Replace swaps the new content into an existing target without keeping a backup
            // (null), while File.Move is used when there is nothing to replace yet.
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
        catch
        {
            // Any failure of Replace or Move, for instance the target appearing between the check
            // and the move, falls back to an overwriting move of the same temporary file.
            File.Move(tmp, path, overwrite: true);
        }
    }

    #endregion

    /// <summary>
    /// Returns a populated AppSettings every time. Missing files, unreadable lines and bad values
    /// all degrade to the defaults set by the AppSettings constructor rather than throwing.
    /// </summary>
    public AppSettings Load()
    {
        var s = new AppSettings();
        // One-time migration: only when the new file is absent and the legacy file exists is the
        // legacy file copied byte for byte. Its content then goes through the same INI parser
        // below, so only lines shaped like key=value contribute values.
        if (!File.Exists(SettingsPath) && File.Exists(OldSettingsPath))
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // overwrite:false guards against clobbering a main file created by another
                // instance in the meantime, and any copy failure is ignored, which leaves the
                // defaults path below.
                File.Copy(OldSettingsPath, SettingsPath, overwrite: false);
            }
            catch { }
        }
        // With no main file, defaults are returned immediately and the colors file is not
        // consulted either, because LoadColorsFromFile is only called inside the parse block.
        if (!File.Exists(SettingsPath)) return s;

        // A single try covers every assignment, so an exception partway through returns an object
        // whose earlier properties came from the file and later ones keep their defaults.
        try
        {
            // Produces a flat dictionary: section headers are discarded, so every key below is
            // looked up regardless of which section it was written under.
            var d = ParseIni(File.ReadAllLines(SettingsPath));
            s.ConnectionType = Get(d, "TYPE", "USB");
            // Get returns the stored text even when it is empty, so "PORT=" yields "" rather than
            // the default. The typed getters, by contrast, fall back on an empty value because it
            // fails to parse.
            s.SelectedComPort = Get(d, "PORT", "");
            s.SelectedDeviceModel = Get(d, "DEVICE", "KWR102");
            s.LanIpAddress = Get(d, "LAN_IP", "");
            s.LanPort = GetInt(d, "LAN_PORT", 18190);
            s.WindowMode = Get(d, "WINDOW_MODE", "Normal");
            // NaN marks "no saved position". Save writes NaN as the text "NaN" and the invariant
            // double parse reads it back as NaN, so an unset position survives the round trip.
            s.WindowLeft = GetDouble(d, "WINDOW_LEFT", double.NaN);
            s.WindowTop  = GetDouble(d, "WINDOW_TOP",  double.NaN);
            // Booleans parse with bool.TryParse, which accepts "True"/"False" in any case but not
            // "1" or "yes"; such values fall back to the default here.
            s.ShowPresetsInMain     = GetBool(d, "SHOW_PRESETS", false);
            s.RememberLastUsage     = GetBool(d, "REMEMBER_LAST", false);
            s.Language              = Get(d, "LANG", "pl");
            s.LastConnectionType    = Get(d, "LAST_CONN", "");
            s.LastPort              = Get(d, "LAST_PORT", "");
            s.LastIpAddress         = Get(d, "LAST_IP", "");
            s.LastVoltage           = GetDouble(d, "LAST_V", 0);
            s.LastCurrent           = GetDouble(d, "LAST_A", 0);
            s.ShowPowerPanel        = GetBool(d, "SHOW_POWER", true);
            s.AutoUpdate            = GetBool(d, "AUTO_UPDATE", true);
            s.DebugMode             = GetBool(d, "DEBUG", false);
            s.AllowMultipleInstances = GetBool(d, "ALLOW_MULTIPLE", false);
            s.AlertSoundsEnabled    = GetBool(d, "ALERT_SOUNDS_ENABLED", false);
            s.AlertCurrentThresholdPct = GetInt(d, "ALERT_CURRENT_PCT", 90);
            s.SoundOnOutputStart    = GetBool(d, "SOUND_ON_OUTPUT_START", false);
            s.SoundOnOutputStop     = GetBool(d, "SOUND_ON_OUTPUT_STOP", false);
            // Volume levels are forced into 1..5 after parsing, e.g. a hand-edited 9 becomes 5 and
            // 0 becomes 1, while a non-number becomes the default 3.
            s.SoundOnOutputStartVolume = Math.Clamp(GetInt(d, "SOUND_ON_OUTPUT_START_VOL", 3), 1, 5);
            s.SoundOnOutputStopVolume  = Math.Clamp(GetInt(d, "SOUND_ON_OUTPUT_STOP_VOL", 3), 1, 5);
            s.VoiceEnabled          = GetBool(d, "VOICE_ENABLED", false);
            s.VoiceLanguage         = Get(d, "VOICE_LANGUAGE", "pl");
            s.VoiceMicrophoneIndex  = GetInt(d, "VOICE_MIC_INDEX", -1);
            // Parsed as double and narrowed to float, so "0.25" becomes 0.25f, and Save writes it
            // back with two decimals.
            s.VoiceConfidenceThreshold = (float)GetDouble(d, "VOICE_CONFIDENCE", 0.1);
            s.VoiceDebouncingMs     = GetInt(d, "VOICE_DEBOUNCE_MS", 1000);
            s.VoiceDebugMode        = GetBool(d, "VOICE_DEBUG", false);
            s.RidenSlaveAddress     = GetInt(d, "RIDEN_SLAVE_ADDR", 1);
            s.RidenCurrentRange6A   = GetBool(d, "RIDEN_RANGE_6A", false);
            s.PresetsPosition       = Get(d, "PRESETS_POS", "Bottom");
            s.TransparentChartBg    = GetBool(d, "TRANSPARENT_CHART", false);
            s.PollingIntervalMs     = GetInt(d, "POLLING_MS", 50);
            s.ShowSetpointsInReadings = GetBool(d, "SHOW_SETPOINTS", false);
            s.AutoScaleMeasurementUnits = GetBool(d, "AUTO_UNITS", false);
            // Decimal-place counts are taken as stored with no range check, unlike the volume
            // fields above.
            s.VoltageReadingDecimalPlaces = GetInt(d, "V_DECIMALS", 0);
            s.CurrentReadingDecimalPlaces = GetInt(d, "A_DECIMALS", 0);
            s.PowerReadingDecimalPlaces = GetInt(d, "W_DECIMALS", 0);
            s.SkinName              = Get(d, "SKIN", "Classic");
            s.ObsExportEnabled      = GetBool(d, "OBS_EXPORT", false);
            s.ObsControlEnabled     = GetBool(d, "OBS_CONTROL", false);

            // Protections
            s.OvpEnabled            = GetBool(d, "OVP_ENABLED", false);
            s.OvpLimit              = GetDouble(d, "OVP_LIMIT", 13.0);
            s.OcpEnabled            = GetBool(d, "OCP_ENABLED", false);
            s.OcpLimit              = GetDouble(d, "OCP_LIMIT", 3.5);
            s.SoftVoltageLimitEnabled = GetBool(d, "SOFT_VMAX_EN", false);
            s.SoftVoltageLimit      = GetDouble(d, "SOFT_VMAX", 30.0);
            s.SoftCurrentLimitEnabled = GetBool(d, "SOFT_IMAX_EN", false);
            s.SoftCurrentLimit      = GetDouble(d, "SOFT_IMAX", 5.0);
            s.AllowVoltageAdjustDuringRun = GetBool(d, "ALLOW_V_DURING_RUN", false);
            s.AllowCurrentAdjustDuringRun = GetBool(d, "ALLOW_A_DURING_RUN", false);

            s.FloatChartEnabled = GetBool(d, "FLOAT_CHART_ENABLED", false);
            s.FloatBgOpacity = GetDouble(d, "FLOAT_BG_OPACITY", 8.0);
            s.FloatShowOverlay = GetBool(d, "FLOAT_SHOW_OVERLAY", false);
            s.FloatLeft = GetDouble(d, "FLOAT_LEFT", double.NaN);
            s.FloatTop = GetDouble(d, "FLOAT_TOP", double.NaN);
            s.FloatOverlayX = GetDouble(d, "FLOAT_OVERLAY_X", double.NaN);
            s.FloatOverlayY = GetDouble(d, "FLOAT_OVERLAY_Y", double.NaN);

            // [chart]
            s.ShowVoltageLines       = GetBool(d, "SHOW_V", false);
            s.ShowCurrentLines       = GetBool(d, "SHOW_A", true);
            s.ShowVoltageAxis        = GetBool(d, "SHOW_V_AXIS", false);
            s.LineThickness          = GetDouble(d, "THICKNESS", 2.0);
            s.ShowGridLines          = GetBool(d, "GRID_LINES", true);
            s.ShowChartTooltip       = GetBool(d, "TOOLTIP", true);
            s.ShowTooltipCurrent     = GetBool(d, "TOOLTIP_A", true);
            s.ShowTooltipVoltage     = GetBool(d, "TOOLTIP_V", false);
            s.ShowTooltipPower       = GetBool(d, "TOOLTIP_W", false);
            s.ShowXAxisLabels        = GetBool(d, "X_LABELS", true);
            s.ShowLeftAxis           = GetBool(d, "Y_LEFT_AXIS", true);
            s.ChartYBelowZero        = GetBool(d, "Y_BELOW_ZERO", false);
            s.SamplingIntervalMs     = GetInt(d, "SAMPLING_MS", 200);
            s.GridStepX              = GetInt(d, "GRID_STEP", 20);
            s.DisplayFontSize        = GetInt(d, "DISPLAY_FONT", 26);
            s.DisplayFontSizeV       = GetInt(d, "DISPLAY_FONT_V", 26);
            s.DisplayFontSizeA       = GetInt(d, "DISPLAY_FONT_A", 28);
            s.DisplayFontSizeW       = GetInt(d, "DISPLAY_FONT_W", 26);
            s.DisplayOutlineEnabled  = GetBool(d, "DISPLAY_OUTLINE", false);
            s.DisplayOutlineThickness = GetDouble(d, "DISPLAY_OUTLINE_T", 1.5);
            s.DisplayFontName        = Get(d, "DISPLAY_FONT_NAME", "default");
            // Stored as a float but saved with format F0, so a size of 10.6 is written as "11" and
            // reads back as 11.
            s.ChartAxisFontSize      = (float)GetDouble(d, "CHART_AXIS_FONT_SIZE", 10.0);
            s.ChartAxisFontName      = Get(d, "CHART_AXIS_FONT_NAME", "Lucida Console");

            // Theme colors are stored in a separate colors.ini file
            var colors = LoadColorsFromFile();
            // Every color is kept as the raw string from the colors file with no validation. A key
            // missing from that file keeps the AppSettings default, passed as the fallback.
            s.ThemeMainBg        = colors.GetValueOrDefault("THEME_MAIN", s.ThemeMainBg);
            s.ThemePanelBg       = colors.GetValueOrDefault("THEME_PANEL", s.ThemePanelBg);
            s.ThemeCardBg        = colors.GetValueOrDefault("THEME_CARD", s.ThemeCardBg);
            s.ThemeChartBg       = colors.GetValueOrDefault("THEME_CHART", s.ThemeChartBg);
            s.ThemeBorder        = colors.GetValueOrDefault("THEME_BORDER", s.ThemeBorder);
            s.ThemeText          = colors.GetValueOrDefault("THEME_TEXT", s.ThemeText);
            s.ThemeTextMuted     = colors.GetValueOrDefault("THEME_MUTED", s.ThemeTextMuted);
            s.ThemeButtonText    = colors.GetValueOrDefault("THEME_BTN_TXT", s.ThemeButtonText);
            s.ThemeUpDownButtonText = colors.GetValueOrDefault("THEME_UP_DOWN_BTN_TXT", s.ThemeUpDownButtonText);
            s.ThemeUpDownButtonBg  = colors.GetValueOrDefault("THEME_UP_DOWN_BTN_BG", s.ThemeUpDownButtonBg);
            s.ThemeIconButtonBg = colors.GetValueOrDefault("THEME_ICON_BTN_BG", s.ThemeIconButtonBg);
            s.ThemeIconColor       = colors.GetValueOrDefault("THEME_ICON", s.ThemeIconColor);
            s.ThemeStartButtonText = colors.GetValueOrDefault("THEME_START_BTN_TXT", s.ThemeStartButtonText);
            s.ThemeStartButtonBg   = colors.GetValueOrDefault("THEME_START_BTN_BG", s.ThemeStartButtonBg);
            s.ThemeConnectButtonText = colors.GetValueOrDefault("THEME_CONNECT_BTN_TXT", s.ThemeConnectButtonText);
            s.ThemeConnectButtonBg = colors.GetValueOrDefault("THEME_CONNECT_BTN_BG", s.ThemeConnectButtonBg);
            s.VoltageLineColor   = colors.GetValueOrDefault("CHART_VOLTAGE", s.VoltageLineColor);
            s.CurrentLineColor   = colors.GetValueOrDefault("CHART_CURRENT", s.CurrentLineColor);
            s.PowerLineColor     = colors.GetValueOrDefault("CHART_POWER", s.PowerLineColor);
            s.ChartAxisColor     = colors.GetValueOrDefault("CHART_AXIS", s.ChartAxisColor);
            s.IndicatorVColor    = colors.GetValueOrDefault("INDICATOR_VOLTAGE", s.IndicatorVColor);
            s.IndicatorAColor    = colors.GetValueOrDefault("INDICATOR_CURRENT", s.IndicatorAColor);
            s.IndicatorWColor    = colors.GetValueOrDefault("INDICATOR_POWER", s.IndicatorWColor);
            // Three-level lookup: the colors-file key wins, then the older key from the main
            // settings file, then the default. The Get call is evaluated first in every case, as
            // an argument.
            s.SettingsThemeMainBg    = colors.GetValueOrDefault("SETTINGS_MAIN_BG", Get(d, "SETTINGS_THEME_MAIN_BG", s.SettingsThemeMainBg));
            // Unlike the neighbouring settings-theme colors, this one has no older main-file key
            // to fall back on.
            s.SettingsThemePanelBg   = colors.GetValueOrDefault("SETTINGS_PANEL_BG", s.SettingsThemePanelBg);
            s.SettingsThemeText      = colors.GetValueOrDefault("SETTINGS_TEXT", Get(d, "SETTINGS_THEME_TEXT", s.SettingsThemeText));
            s.SettingsThemeBorderCol = colors.GetValueOrDefault("SETTINGS_BORDER", Get(d, "SETTINGS_THEME_BORDER", s.SettingsThemeBorderCol));
            s.SettingsThemeTextMuted = colors.GetValueOrDefault("SETTINGS_TEXT_MUTED", Get(d, "SETTINGS_THEME_MUTED", s.SettingsThemeTextMuted));
            s.SettingsThemeButtonText = colors.GetValueOrDefault("SETTINGS_BTN_TXT", Get(d, "SETTINGS_THEME_BTN_TXT", s.SettingsThemeButtonText));
            s.SettingsThemeButtonBg  = colors.GetValueOrDefault("SETTINGS_BTN_BG", Get(d, "SETTINGS_THEME_BTN_BG", s.SettingsThemeButtonBg));
            s.SettingsThemeCardBg    = colors.GetValueOrDefault("SETTINGS_CARD_BG", s.SettingsThemeCardBg);
            s.SettingsThemeChartBg   = colors.GetValueOrDefault("SETTINGS_CHART_BG", s.SettingsThemeChartBg);
            s.SettingsThemeSchemaBg  = colors.GetValueOrDefault("SETTINGS_SCHEME_BG", s.SettingsThemeSchemaBg);
            s.SettingsThemeTabText   = colors.GetValueOrDefault("SETTINGS_TAB_TEXT", s.SettingsThemeTabText);
            s.SettingsThemePresetText = colors.GetValueOrDefault("SETTINGS_PRESET_TEXT", s.SettingsThemePresetText);
            s.SettingsThemePresetBg  = colors.GetValueOrDefault("SETTINGS_PRESET_BG", s.SettingsThemePresetBg);
            s.PresetLabelText = colors.GetValueOrDefault("PRESET_LABEL_TEXT", s.PresetLabelText);
            s.ListItemText = colors.GetValueOrDefault("LIST_ITEM_TEXT", s.ListItemText);
            s.ListItemUnselectedText = colors.GetValueOrDefault("LIST_ITEM_UNSELECTED_TEXT", s.ListItemUnselectedText);
            s.ListItemHoverBg = colors.GetValueOrDefault("LIST_ITEM_HOVER_BG", s.ListItemHoverBg);
            s.ListItemSelectedBg = colors.GetValueOrDefault("LIST_ITEM_SELECTED_BG", s.ListItemSelectedBg);
            s.ListItemSelectedText = colors.GetValueOrDefault("LIST_ITEM_SELECTED_TEXT", s.ListItemSelectedText);
            s.ListBoxBg = colors.GetValueOrDefault("LIST_BOX_BG", s.ListBoxBg);
            s.SettingsCheckBoxText = colors.GetValueOrDefault("SETTINGS_CHECKBOX_TEXT", s.SettingsCheckBoxText);
            s.Col1 = colors.GetValueOrDefault("COL1", s.Col1);
            s.Col2 = colors.GetValueOrDefault("COL2", s.Col2);
            s.Col3 = colors.GetValueOrDefault("COL3", s.Col3);
            s.Col4 = colors.GetValueOrDefault("COL4", s.Col4);
            s.Col5 = colors.GetValueOrDefault("COL5", s.Col5);
            s.Col6 = colors.GetValueOrDefault("COL6", s.Col6);
            s.Col7 = colors.GetValueOrDefault("COL7", s.Col7);
            s.Col8 = colors.GetValueOrDefault("COL8", s.Col8);
            // After this last named color, every colors-file key starting with "PREMIUM." in any
            // case is copied into PremiumColors with the prefix cut off, so
            // "PREMIUM.Accent=#112233" stores "#112233" under "Accent".
            s.DisplayOutlineColor = colors.GetValueOrDefault("DISPLAY_OUTLINE_COLOR", s.DisplayOutlineColor);
            // Dark Premium colours: PREMIUM.<property>=<hex>
            foreach (var kv in colors)
                if (kv.Key.StartsWith("PREMIUM.", System.StringComparison.OrdinalIgnoreCase))
                    s.PremiumColors[kv.Key["PREMIUM.".Length..]] = kv.Value;
            // Set whenever parsing reaches this point, so any settings file that loads this far
            // makes the next Save emit the watermark section.
            s.WatermarkExplicit = true; // Loaded from file - preserve on resave
            // Migracja: stary format WT_ENABLE="1" i nowy "YES".
            var wtEnableRaw = Get(d, "WT_ENABLE", "YES");
            // Only "YES" in any case or exactly "1" enables the watermark, and a missing key
            // defaults to "YES"; "NO", "0", "True" or an empty value disable it.
            s.WatermarkEnabled = wtEnableRaw.Equals("YES", System.StringComparison.OrdinalIgnoreCase) || wtEnableRaw == "1";

            // WT= może zawierać path obrazu (.png/.jpg/.jpeg/.bmp) LUB tekst.
            // Heurystyka: kończy się na .png/.jpg/.jpeg/.bmp → path do obrazu, w przeciwnym razie tekst.
            var wtRaw = Get(d, "WT", Get(d, "WT_TEXT", ""));
            // Decides image versus text purely by file extension, so "logo.PNG" is an image path
            // while "logo.gif" or a path without an extension is treated as text. WT takes
            // precedence over WT_TEXT.
            bool isImagePath = wtRaw.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)
                            || wtRaw.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase)
                            || wtRaw.EndsWith(".jpeg", System.StringComparison.OrdinalIgnoreCase)
                            || wtRaw.EndsWith(".bmp", System.StringComparison.OrdinalIgnoreCase);
            if (isImagePath)
            {
                s.WatermarkImagePath = wtRaw;
                s.WatermarkText = string.Empty;
                // Width and height are clamped to 0..9999 and fall back to 340 and 140 when absent
                // or unparsable.
                s.WatermarkImageWidth  = Math.Clamp(GetInt(d, "WT_W", 340), 0, 9999);
                s.WatermarkImageHeight = Math.Clamp(GetInt(d, "WT_H", 140), 0, 9999);
                // The alpha is stored as hex, matching Save's X2 format: "2E" reads as 46, "#FF"
                // as 255, and an oversized "1FF" (511) is clamped to 255.
                s.WatermarkImageAlpha  = Math.Clamp(GetHexByte(d, "WT_BRIGHT", 46), 0, 255);
            }
            else
            {
                // Text watermarks are cut to their first 12 characters, e.g. "Laboratory PSU 1"
                // becomes "Laboratory P"; the image path is cleared so Save writes the text.
                s.WatermarkText = wtRaw.Length > 12 ? wtRaw.Substring(0, 12) : wtRaw;
                s.WatermarkImagePath = string.Empty;
            }

            // Presets stored as <name>_V / <name>_A / <name>_EN keys
            foreach (var p in s.Presets)
            {
                // Only presets already present in the collection from the constructor are looked
                // up by name. Preset keys in the file for names not in that collection are
                // ignored, and each missing key keeps the preset's current value.
                p.Voltage = GetDouble(d, $"{p.Name}_V", p.Voltage);
                p.Current = GetDouble(d, $"{p.Name}_A", p.Current);
                p.Enabled = GetBool(d, $"{p.Name}_EN", p.Enabled);
            }
        }
        catch { }

        // Reached after both success and a swallowed exception; in the latter case some properties
        // may still hold defaults.
        return s;
    }

    /// <summary>
    /// Writes both files from the given object, swallowing all exceptions. If the main file cannot
    /// be written, the colors file is not attempted either.
    /// </summary>
    public void Save(AppSettings s)
    {
        try
        {
            // Booleans are interpolated as "True"/"False", matching what GetBool accepts, and
            // doubles use the invariant culture so a comma decimal locale cannot produce "1,5".
            // The section headers are only cosmetic, because Load ignores them.
            var lines = new List<string>
            {
                "# K0R@Dus - plik konfiguracyjny",
                "# Plik jest nadpisywany automatycznie - nie zmieniaj struktury kluczy",
                "# Wszystkie kolory są przechowywane w colors.ini",
                $"",
                $"[connection]",
                $"TYPE={s.ConnectionType}",
                $"PORT={s.SelectedComPort}",
                $"DEVICE={s.SelectedDeviceModel}",
                $"LAN_IP={s.LanIpAddress}",
                $"LAN_PORT={s.LanPort}",
                $"",
                $"[display]",
                $"WINDOW_MODE={s.WindowMode}",
                $"WINDOW_LEFT={s.WindowLeft.ToString("F1", CultureInfo.InvariantCulture)}",
                $"WINDOW_TOP={s.WindowTop.ToString("F1", CultureInfo.InvariantCulture)}",
                $"SHOW_PRESETS={s.ShowPresetsInMain}",
                $"REMEMBER_LAST={s.RememberLastUsage}",
                $"SHOW_POWER={s.ShowPowerPanel}",
                $"AUTO_UPDATE={s.AutoUpdate}",
                $"DEBUG={s.DebugMode}",
                "# ALLOW_MULTIPLE: Pozwala uruchomić wiele instancji (dla użytkowników z wieloma zasilaczami)",
                "# Domyślnie: false (tylko 1 program). Zmień na: true, aby uruchamiać wiele instancji na COM1, COM2, LAN",
                $"ALLOW_MULTIPLE={s.AllowMultipleInstances}",
                $"RIDEN_SLAVE_ADDR={s.RidenSlaveAddress}",
                $"RIDEN_RANGE_6A={s.RidenCurrentRange6A}",
                $"LANG={s.Language}",
                $"PRESETS_POS={s.PresetsPosition}",
                $"TRANSPARENT_CHART={s.TransparentChartBg}",
                $"POLLING_MS={s.PollingIntervalMs}",
                $"",
                $"[protections]",
                $"OVP_ENABLED={s.OvpEnabled}",
                $"OVP_LIMIT={s.OvpLimit.ToString("0.000", CultureInfo.InvariantCulture)}",
                $"OCP_ENABLED={s.OcpEnabled}",
                $"OCP_LIMIT={s.OcpLimit.ToString("0.000", CultureInfo.InvariantCulture)}",
                $"SOFT_VMAX_EN={s.SoftVoltageLimitEnabled}",
                $"SOFT_VMAX={s.SoftVoltageLimit.ToString("0.000", CultureInfo.InvariantCulture)}",
                $"SOFT_IMAX_EN={s.SoftCurrentLimitEnabled}",
                $"SOFT_IMAX={s.SoftCurrentLimit.ToString("0.000", CultureInfo.InvariantCulture)}",
                $"ALLOW_V_DURING_RUN={s.AllowVoltageAdjustDuringRun}",
                $"ALLOW_A_DURING_RUN={s.AllowCurrentAdjustDuringRun}",
                $"FLOAT_CHART_ENABLED={s.FloatChartEnabled}",
                $"FLOAT_BG_OPACITY={s.FloatBgOpacity.ToString("F1", CultureInfo.InvariantCulture)}",
                $"FLOAT_SHOW_OVERLAY={s.FloatShowOverlay}",
                $"FLOAT_LEFT={s.FloatLeft.ToString("F1", CultureInfo.InvariantCulture)}",
                $"FLOAT_TOP={s.FloatTop.ToString("F1", CultureInfo.InvariantCulture)}",
                $"FLOAT_OVERLAY_X={s.FloatOverlayX.ToString("F1", CultureInfo.InvariantCulture)}",
                $"FLOAT_OVERLAY_Y={s.FloatOverlayY.ToString("F1", CultureInfo.InvariantCulture)}",
                $"",
                $"[chart]",
                $"SHOW_V={s.ShowVoltageLines}",
                $"SHOW_A={s.ShowCurrentLines}",
                $"SHOW_V_AXIS={s.ShowVoltageAxis}",
                $"THICKNESS={s.LineThickness.ToString("F1", CultureInfo.InvariantCulture)}",
                $"GRID_LINES={s.ShowGridLines}",
                $"TOOLTIP={s.ShowChartTooltip}",
                $"TOOLTIP_A={s.ShowTooltipCurrent}",
                $"TOOLTIP_V={s.ShowTooltipVoltage}",
                $"TOOLTIP_W={s.ShowTooltipPower}",
                $"X_LABELS={s.ShowXAxisLabels}",
                $"Y_LEFT_AXIS={s.ShowLeftAxis}",
                $"Y_BELOW_ZERO={s.ChartYBelowZero}",
                $"SAMPLING_MS={s.SamplingIntervalMs}",
                $"GRID_STEP={s.GridStepX}",
                $"DISPLAY_FONT={s.DisplayFontSize}",
                $"DISPLAY_FONT_V={s.DisplayFontSizeV}",
                $"DISPLAY_FONT_A={s.DisplayFontSizeA}",
                $"DISPLAY_FONT_W={s.DisplayFontSizeW}",
                $"DISPLAY_OUTLINE={s.DisplayOutlineEnabled}",
                $"DISPLAY_OUTLINE_T={s.DisplayOutlineThickness.ToString("F1", CultureInfo.InvariantCulture)}",
                $"DISPLAY_FONT_NAME={s.DisplayFontName}",
                $"CHART_AXIS_FONT_SIZE={s.ChartAxisFontSize.ToString("F0", CultureInfo.InvariantCulture)}",
                $"CHART_AXIS_FONT_NAME={s.ChartAxisFontName}",
                // Theme colors are stored in colors.ini
                $"",
                $"[presets]",
                $"",
                $"[last_usage]",
                $"LAST_CONN={s.LastConnectionType}",
                $"LAST_PORT={s.LastPort}",
                $"LAST_IP={s.LastIpAddress}",
                $"LAST_V={s.LastVoltage.ToString("0.000", CultureInfo.InvariantCulture)}",
                $"LAST_A={s.LastCurrent.ToString("0.000", CultureInfo.InvariantCulture)}",
            };

            // Presets as flat key=value pairs
            foreach (var p in s.Presets)
            {
                // Voltages keep two decimals and currents three, so a preset voltage of 5.126 is
                // written as "5.13" and loads back rounded. These lines land under the
                // [last_usage] header, which has no effect since sections are ignored on load.
                lines.Add($"{p.Name}_V={p.Voltage.ToString("0.00", CultureInfo.InvariantCulture)}");
                lines.Add($"{p.Name}_A={p.Current.ToString("0.000", CultureInfo.InvariantCulture)}");
                lines.Add($"{p.Name}_EN={p.Enabled}");
            }

            // [alerts] i [voice] zawsze emitowane - nawet gdy aktualna wartość to default.
            lines.Add("");
            // Sections appended after the preset keys; their order in the file does not affect
            // loading, since lookup is by key only.
            lines.Add($"[readings]");
            lines.Add($"SHOW_SETPOINTS={s.ShowSetpointsInReadings}");
            lines.Add($"AUTO_UNITS={s.AutoScaleMeasurementUnits}");
            lines.Add($"V_DECIMALS={s.VoltageReadingDecimalPlaces}");
            lines.Add($"A_DECIMALS={s.CurrentReadingDecimalPlaces}");
            lines.Add($"W_DECIMALS={s.PowerReadingDecimalPlaces}");
            lines.Add($"SKIN={s.SkinName}");

            lines.Add("");
            lines.Add($"[obs]");
            lines.Add($"OBS_EXPORT={s.ObsExportEnabled}");
            lines.Add($"OBS_CONTROL={s.ObsControlEnabled}");

            lines.Add("");
            // Volumes are written exactly as held, so any value outside 1..5 is corrected only by
            // the clamp on the next Load.
            lines.Add($"[alerts]");
            lines.Add($"ALERT_SOUNDS_ENABLED={s.AlertSoundsEnabled}");
            lines.Add($"ALERT_CURRENT_PCT={s.AlertCurrentThresholdPct}");
            lines.Add($"SOUND_ON_OUTPUT_START={s.SoundOnOutputStart}");
            lines.Add($"SOUND_ON_OUTPUT_STOP={s.SoundOnOutputStop}");
            lines.Add($"SOUND_ON_OUTPUT_START_VOL={s.SoundOnOutputStartVolume}");
            lines.Add($"SOUND_ON_OUTPUT_STOP_VOL={s.SoundOnOutputStopVolume}");

            lines.Add("");
            lines.Add($"[voice]");
            lines.Add($"VOICE_ENABLED={s.VoiceEnabled}");
            lines.Add($"VOICE_LANGUAGE={s.VoiceLanguage}");
            lines.Add($"VOICE_MIC_INDEX={s.VoiceMicrophoneIndex}");
            // Two decimals, so a threshold of 0.125 is saved as "0.13" and reloaded as that value.
            lines.Add($"VOICE_CONFIDENCE={s.VoiceConfidenceThreshold.ToString("F2", CultureInfo.InvariantCulture)}");
            lines.Add($"VOICE_DEBOUNCE_MS={s.VoiceDebouncingMs}");
            lines.Add("# VOICE_DEBUG: ustaw na True aby logowac surowy tekst z mikrofonu do pliku logu");
            lines.Add($"VOICE_DEBUG={s.VoiceDebugMode}");

            // [watermark] zapisujemy tylko gdy WatermarkExplicit.
            if (s.WatermarkExplicit)
            {
                lines.Add("");
                lines.Add($"[watermark]");
                // Cross-render: WT_ENABLE=YES/NO; WT = path do obrazu lub tekst do 12 znaków.
                lines.Add($"WT_ENABLE={(s.WatermarkEnabled ? "YES" : "NO")}");
                // When both an image path and text are set, the image path wins, which matches
                // Load, where an image extension suppresses the text.
                string wtValue = !string.IsNullOrEmpty(s.WatermarkImagePath) ? s.WatermarkImagePath : s.WatermarkText;
                lines.Add("WT=" + wtValue);
                if (!string.IsNullOrEmpty(s.WatermarkImagePath))
                {
                    lines.Add($"WT_W={s.WatermarkImageWidth}");
                    lines.Add($"WT_H={s.WatermarkImageHeight}");
                    // Hex with two digits, e.g. 46 becomes "2E". GetHexByte in Load reads it back
                    // as 46, so alpha round-trips.
                    lines.Add($"WT_BRIGHT={s.WatermarkImageAlpha:X2}");
                }
            }

            // Settings are written first; the colors file follows only if this write did not
            // throw.
            WriteAllLinesAtomic(SettingsPath, lines, Encoding.UTF8);

            // Save theme colors separately in colors.ini
            SaveColorsToFile(s);
        }
        catch { }
    }

    /// <summary>
    /// Writes every named color plus all PremiumColors entries to the colors file. Its own catch
    /// means a failure here leaves the already-written main file in place.
    /// </summary>
    private void SaveColorsToFile(AppSettings s)
    {
        try
        {
            var lines = new List<string>
            {
                $"[COLORS]",
                $"THEME_MAIN={s.ThemeMainBg}",
                $"THEME_PANEL={s.ThemePanelBg}",
                $"THEME_CARD={s.ThemeCardBg}",
                $"THEME_CHART={s.ThemeChartBg}",
                $"THEME_BORDER={s.ThemeBorder}",
                $"THEME_TEXT={s.ThemeText}",
                $"THEME_MUTED={s.ThemeTextMuted}",
                $"THEME_BTN_TXT={s.ThemeButtonText}",
                $"THEME_UP_DOWN_BTN_TXT={s.ThemeUpDownButtonText}",
                $"THEME_UP_DOWN_BTN_BG={s.ThemeUpDownButtonBg}",
                $"THEME_ICON_BTN_BG={s.ThemeIconButtonBg}",
                $"THEME_ICON={s.ThemeIconColor}",
                $"THEME_START_BTN_TXT={s.ThemeStartButtonText}",
                $"THEME_START_BTN_BG={s.ThemeStartButtonBg}",
                $"THEME_CONNECT_BTN_TXT={s.ThemeConnectButtonText}",
                $"THEME_CONNECT_BTN_BG={s.ThemeConnectButtonBg}",
                $"",
                $"CHART_VOLTAGE={s.VoltageLineColor}",
                $"CHART_CURRENT={s.CurrentLineColor}",
                $"CHART_POWER={s.PowerLineColor}",
                $"CHART_AXIS={s.ChartAxisColor}",
                $"",
                $"INDICATOR_VOLTAGE={s.IndicatorVColor}",
                $"INDICATOR_CURRENT={s.IndicatorAColor}",
                $"INDICATOR_POWER={s.IndicatorWColor}",
                $"",
                $"SETTINGS_MAIN_BG={s.SettingsThemeMainBg}",
                $"SETTINGS_PANEL_BG={s.SettingsThemePanelBg}",
                $"SETTINGS_TEXT={s.SettingsThemeText}",
                $"SETTINGS_BORDER={s.SettingsThemeBorderCol}",
                $"SETTINGS_TEXT_MUTED={s.SettingsThemeTextMuted}",
                $"SETTINGS_BTN_TXT={s.SettingsThemeButtonText}",
                $"SETTINGS_BTN_BG={s.SettingsThemeButtonBg}",
                $"SETTINGS_CARD_BG={s.SettingsThemeCardBg}",
                $"SETTINGS_CHART_BG={s.SettingsThemeChartBg}",
                $"SETTINGS_SCHEME_BG={s.SettingsThemeSchemaBg}",
                $"SETTINGS_TAB_TEXT={s.SettingsThemeTabText}",
                $"SETTINGS_PRESET_TEXT={s.SettingsThemePresetText}",
                $"SETTINGS_PRESET_BG={s.SettingsThemePresetBg}",
                $"",
                $"PRESET_LABEL_TEXT={s.PresetLabelText}",
                $"LIST_ITEM_TEXT={s.ListItemText}",
                $"LIST_ITEM_UNSELECTED_TEXT={s.ListItemUnselectedText}",
                $"LIST_ITEM_HOVER_BG={s.ListItemHoverBg}",
                $"LIST_ITEM_SELECTED_BG={s.ListItemSelectedBg}",
                $"LIST_ITEM_SELECTED_TEXT={s.ListItemSelectedText}",
                $"LIST_BOX_BG={s.ListBoxBg}",
                $"SETTINGS_CHECKBOX_TEXT={s.SettingsCheckBoxText}",
                $"",
                $"COL1={s.Col1}",
                $"COL2={s.Col2}",
                $"COL3={s.Col3}",
                $"COL4={s.Col4}",
                $"COL5={s.Col5}",
                $"COL6={s.Col6}",
                $"COL7={s.Col7}",
                $"COL8={s.Col8}",
                $"",
                $"DISPLAY_OUTLINE_COLOR={s.DisplayOutlineColor}",
            };
            // Premium entries are re-prefixed with "PREMIUM." so the prefix-stripping loop in Load
            // restores the same dictionary keys.
            lines.Add("");
            lines.Add("[PREMIUM]");
            foreach (var kv in s.PremiumColors)
                lines.Add($"PREMIUM.{kv.Key}={kv.Value}");

            // Uses the same temporary-then-swap write as the main file, so a failed write keeps
            // the previous colors file.
            WriteAllLinesAtomic(ColorsPath, lines, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Returns an empty case-insensitive dictionary when the file is missing or reading fails;
    /// callers then keep each property's current value.
    /// </summary>
    private Dictionary<string, string> LoadColorsFromFile()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(ColorsPath)) return result;

        try
        {
            foreach (var raw in File.ReadAllLines(ColorsPath))
            {
                // Lines are checked untrimmed: blank lines, lines beginning with '[' and lines
                // beginning with ';' are skipped. A line starting with '#' is not skipped here and
                // is only kept if it has a single '='.
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("[") || raw.StartsWith(";")) continue;
                var parts = raw.Split('=');
                // A line is used only when it has exactly one '=', so "A=B=C" or a line without
                // '=' is dropped. Key and value are trimmed, and a later duplicate key overwrites
                // an earlier one.
                if (parts.Length == 2)
                    result[parts[0].Trim()] = parts[1].Trim();
            }
        }
        catch { }

        return result;
    }

    #region Parser

    /// <summary>
    /// Turns raw lines into a case-insensitive key-to-value map and drops all section structure.
    /// </summary>
    private static Dictionary<string, string> ParseIni(string[] lines)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in lines)
        {
            string trimmed = t.Trim();
            // Comments start with '#' or ';' after trimming, and "[section]" lines are skipped, so
            // indented headers and comments are skipped as well.
            if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';' || trimmed[0] == '[') continue;
            int eq = trimmed.IndexOf('=');
            // eq < 1 rejects both lines without '=' (-1) and lines whose key would be empty
            // ("=value", 0).
            if (eq < 1) continue;
            // Splits at the first '=', so values may themselves contain '='. A key appearing twice
            // keeps its last value.
            dict[trimmed.Substring(0, eq).Trim()] = trimmed[(eq + 1)..].Trim();
        }
        return dict;
    }

    /// <summary>
    /// Returns the stored string unchanged, including an empty one; the default is used only when
    /// the key is absent.
    /// </summary>
    private static string  Get(Dictionary<string,string> d, string k, string def)   => d.TryGetValue(k, out var v) ? v : def;
    /// <summary>
    /// Falls back to the default when the key is absent or the text is not "true"/"false" in any
    /// case.
    /// </summary>
    private static bool    GetBool(Dictionary<string,string> d, string k, bool def) => d.TryGetValue(k, out var v) && bool.TryParse(v, out var b) ? b : def;
    /// <summary>
    /// Parses with the current culture and integer style, so surrounding spaces and a sign are
    /// accepted, while "3.0" or an empty value falls back to the default.
    /// </summary>
    private static int     GetInt(Dictionary<string,string> d, string k, int def)   => d.TryGetValue(k, out var v) && int.TryParse(v, out var i) ? i : def;
    /// <summary>
    /// Strips leading '#' characters before the hex parse, so "#2E" and "2E" both give 46, and an
    /// empty or non-hex value gives the default.
    /// </summary>
    private static int     GetHexByte(Dictionary<string,string> d, string k, int def) => d.TryGetValue(k, out var v) && int.TryParse(v.TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out var i) ? i : def;
    /// <summary>
    /// Parses with invariant culture and NumberStyles.Any, which also accepts exponent forms ("1e3"
    /// gives 1000) and the text "NaN" written by Save for unset positions.
    /// </summary>
    private static double  GetDouble(Dictionary<string,string> d, string k, double def) => d.TryGetValue(k, out var v) && System.Double.TryParse(v, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var dd) ? dd : def;

    #endregion
}
