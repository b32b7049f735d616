/*
 * Holds the MainViewModel members the other parts build on: colour, device, connection, voice,
 * update and licence properties, plus the settings save, watermark loading, model download, CSV
 * export and licence operations. Every colour setter first offers its value to TrySetSkinColor,
 * and only when the skin does not take it is the value stored, pushed into the main or settings
 * theme, or used to redraw the chart, and then saved. PerformSettingsSaveInternal copies the whole
 * state into _settings in one pass. Licence results are computed off the UI thread and applied on
 * it through OnUiThread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BRAVINO.Models;
using BRAVINO.MVVM;
using BRAVINO.Services;
using Microsoft.Win32;

namespace BRAVINO.ViewModels;

// Colours, formats and limits, the device model, connection, settings save, voice, export,
// presets, update and licence members that the other parts of MainViewModel use.
public partial class MainViewModel : BaseViewModel
{
    // ── Colours ───────────────────────────────────────────────────────────────

    /// <summary>#RRGGBB or #AARRGGBB (or a colour name) to a colour; null when it does not parse.</summary>
    public Color? ColorFromHex(string? hex)
    {
        // Null, empty or blank text gives null without calling the converter.
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // ColorConverter accepts named colours as well as hex, and malformed text of either kind
        // gives null rather than an exception.
        try { return (Color)ColorConverter.ConvertFromString(hex.Trim()); }
        catch (FormatException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>#AARRGGBB, alpha kept.</summary>
    public string ColorToHex(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// CallerMemberName supplies the property name used as the skin key. When the active skin takes
    /// the value, nothing else happens and false comes back. Otherwise the field is set, the
    /// main-theme key applied and the settings saved. The theme key and the save follow even when
    /// SetProperty found the value unchanged.
    /// </summary>
    private bool SetMainColor(ref Color field, Color value, string key, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        if (TrySetSkinColor(property!, value)) return false;
        SetProperty(ref field, value, property);
        ApplyMainThemeKey(key, value);
        SaveSettings();
        return true;
    }

    /// <summary>
    /// Same steps as SetMainColor, but the key goes to the settings window's theme and no result is
    /// returned.
    /// </summary>
    private void SetSettingsColor(ref Color field, Color value, string key, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        if (TrySetSkinColor(property!, value)) return;
        SetProperty(ref field, value, property);
        ApplySettingsThemeKey(key, value);
        SaveSettings();
    }

    /// <summary>
    /// Chart colours have no theme key. UpdateChartStyleAction, which MainWindow points at
    /// DrawChart, restrokes the lines instead.
    /// </summary>
    private void SetChartColor(ref Color field, Color value, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        if (TrySetSkinColor(property!, value)) return;
        SetProperty(ref field, value, property);
        UpdateChartStyleAction?.Invoke();
        SaveSettings();
    }

    /// <summary>
    /// Each getter and setter passes the same property name to SkinColor and TrySetSkinColor, so
    /// skin lookups and stored fields are keyed alike.
    /// </summary>
    public Color ThemeMainBg { get => SkinColor(nameof(ThemeMainBg), _themeMainBg); set => SetMainColor(ref _themeMainBg, value, "ThemeMainBg"); }
    public Color ThemePanelBg { get => SkinColor(nameof(ThemePanelBg), _themePanelBg); set => SetMainColor(ref _themePanelBg, value, "ThemePanelBg"); }
    public Color ThemeCardBg { get => SkinColor(nameof(ThemeCardBg), _themeCardBg); set => SetMainColor(ref _themeCardBg, value, "ThemeCardBg"); }

    public Color SettingsThemeMainBg { get => SkinColor(nameof(SettingsThemeMainBg), _settingsThemeMainBg); set => SetSettingsColor(ref _settingsThemeMainBg, value, "SettingsThemeMainBg"); }
    public Color SettingsThemePanelBg { get => SkinColor(nameof(SettingsThemePanelBg), _settingsThemePanelBg); set => SetSettingsColor(ref _settingsThemePanelBg, value, "SettingsThemePanelBg"); }
    public Color SettingsThemeCardBg { get => SkinColor(nameof(SettingsThemeCardBg), _settingsThemeCardBg); set => SetSettingsColor(ref _settingsThemeCardBg, value, "SettingsThemeCardBg"); }
    public Color SettingsThemeChartBg { get => SkinColor(nameof(SettingsThemeChartBg), _settingsThemeChartBg); set => SetSettingsColor(ref _settingsThemeChartBg, value, "SettingsThemeChartBg"); }
    /// <summary>
    /// The skin key is "SettingsThemeBorderCol", taken from the property name, while the theme key
    /// is "SettingsThemeBorder" and the field is _settingsThemeBorder.
    /// </summary>
    public Color SettingsThemeBorderCol { get => SkinColor(nameof(SettingsThemeBorderCol), _settingsThemeBorder); set => SetSettingsColor(ref _settingsThemeBorder, value, "SettingsThemeBorder"); }
    public Color SettingsThemeText
    {
        get => SkinColor(nameof(SettingsThemeText), _settingsThemeText);
        // The brush is derived from this colour, so it is raised too, even when a skin took the
        // value.
        set { SetSettingsColor(ref _settingsThemeText, value, "SettingsThemeText"); OnPropertyChanged(nameof(SettingsTextBrush)); }
    }
    public Color SettingsThemeTextMuted
    {
        get => SkinColor(nameof(SettingsThemeTextMuted), _settingsThemeTextMuted);
        set { SetSettingsColor(ref _settingsThemeTextMuted, value, "SettingsThemeTextMuted"); OnPropertyChanged(nameof(SettingsMutedTextBrush)); }
    }
    public Color SettingsThemeButtonBg { get => SkinColor(nameof(SettingsThemeButtonBg), _settingsThemeButtonBg); set => SetSettingsColor(ref _settingsThemeButtonBg, value, "SettingsThemeButtonBg"); }
    public Color SettingsThemeButtonText { get => SkinColor(nameof(SettingsThemeButtonText), _settingsThemeButtonText); set => SetSettingsColor(ref _settingsThemeButtonText, value, "SettingsThemeButtonText"); }
    public Color SettingsThemeSchemaBg { get => SkinColor(nameof(SettingsThemeSchemaBg), _settingsThemeSchemaBg); set => SetSettingsColor(ref _settingsThemeSchemaBg, value, "SettingsThemeSchemaBg"); }
    public Color SettingsThemeTabText { get => SkinColor(nameof(SettingsThemeTabText), _settingsThemeTabText); set => SetSettingsColor(ref _settingsThemeTabText, value, "SettingsThemeTabText"); }
    public Color SettingsThemePresetText { get => SkinColor(nameof(SettingsThemePresetText), _settingsThemePresetText); set => SetSettingsColor(ref _settingsThemePresetText, value, "SettingsThemePresetText"); }
    public Color SettingsThemePresetBg { get => SkinColor(nameof(SettingsThemePresetBg), _settingsThemePresetBg); set => SetSettingsColor(ref _settingsThemePresetBg, value, "SettingsThemePresetBg"); }
    public Color SettingsCheckBoxText { get => SkinColor(nameof(SettingsCheckBoxText), _settingsCheckBoxText); set => SetSettingsColor(ref _settingsCheckBoxText, value, "SettingsCheckBoxText"); }
    public Color ListItemUnselectedText { get => SkinColor(nameof(ListItemUnselectedText), _listItemUnselectedText); set => SetSettingsColor(ref _listItemUnselectedText, value, "ListItemUnselectedText"); }
    public Color ListItemHoverBg { get => SkinColor(nameof(ListItemHoverBg), _listItemHoverBg); set => SetSettingsColor(ref _listItemHoverBg, value, "ListItemHoverBg"); }
    public Color ListItemSelectedBg { get => SkinColor(nameof(ListItemSelectedBg), _listItemSelectedBg); set => SetSettingsColor(ref _listItemSelectedBg, value, "ListItemSelectedBg"); }
    public Color ListItemSelectedText { get => SkinColor(nameof(ListItemSelectedText), _listItemSelectedText); set => SetSettingsColor(ref _listItemSelectedText, value, "ListItemSelectedText"); }
    public Color ListBoxBg { get => SkinColor(nameof(ListBoxBg), _listBoxBg); set => SetSettingsColor(ref _listBoxBg, value, "ListBoxBg"); }

    /// <summary>Shown in both windows: ApplyFullTheme and ApplySettingsFullTheme push it.</summary>
    public Color PresetLabelText
    {
        get => SkinColor(nameof(PresetLabelText), _presetLabelText);
        // The settings-window key is pushed only when SetMainColor returned true, that is, when no
        // skin took the value.
        set { if (SetMainColor(ref _presetLabelText, value, "PresetLabelText")) ApplySettingsThemeKey("PresetLabelText", value); }
    }
    public Color ListItemText
    {
        get => SkinColor(nameof(ListItemText), _listItemText);
        // Same pairing as PresetLabelText: one value, applied to both windows' themes.
        set { if (SetMainColor(ref _listItemText, value, "ListItemText")) ApplySettingsThemeKey("ListItemText", value); }
    }

    public Color Col1 { get => SkinColor(nameof(Col1), _col1); set => SetSettingsColor(ref _col1, value, "Col1"); }
    public Color Col2 { get => SkinColor(nameof(Col2), _col2); set => SetSettingsColor(ref _col2, value, "Col2"); }
    public Color Col3 { get => SkinColor(nameof(Col3), _col3); set => SetSettingsColor(ref _col3, value, "Col3"); }
    public Color Col4 { get => SkinColor(nameof(Col4), _col4); set => SetSettingsColor(ref _col4, value, "Col4"); }
    public Color Col5 { get => SkinColor(nameof(Col5), _col5); set => SetSettingsColor(ref _col5, value, "Col5"); }
    public Color Col6 { get => SkinColor(nameof(Col6), _col6); set => SetSettingsColor(ref _col6, value, "Col6"); }
    public Color Col7 { get => SkinColor(nameof(Col7), _col7); set => SetSettingsColor(ref _col7, value, "Col7"); }
    public Color Col8 { get => SkinColor(nameof(Col8), _col8); set => SetSettingsColor(ref _col8, value, "Col8"); }

    // The indicator colours are the LED digits: ApplyFullTheme maps them to the accent keys.
    public Color IndicatorVColor { get => SkinColor(nameof(IndicatorVColor), _indicatorVColor); set => SetMainColor(ref _indicatorVColor, value, "ThemeAccentRed"); }
    /// <summary>
    /// Each indicator is stored under its own field but applied through an accent theme key.
    /// </summary>
    public Color IndicatorAColor { get => SkinColor(nameof(IndicatorAColor), _indicatorAColor); set => SetMainColor(ref _indicatorAColor, value, "ThemeAccentOrange"); }
    public Color IndicatorWColor { get => SkinColor(nameof(IndicatorWColor), _indicatorWColor); set => SetMainColor(ref _indicatorWColor, value, "ThemeAccentBlue"); }

    // Chart traces and axis.
    public Color VoltageColor { get => SkinColor(nameof(VoltageColor), _voltageColor); set => SetChartColor(ref _voltageColor, value); }
    public Color CurrentColor { get => SkinColor(nameof(CurrentColor), _currentColor); set => SetChartColor(ref _currentColor, value); }
    public Color PowerColor { get => SkinColor(nameof(PowerColor), _powerColor); set => SetChartColor(ref _powerColor, value); }
    public Color ChartAxisColor { get => SkinColor(nameof(ChartAxisColor), _chartAxisColor); set => SetChartColor(ref _chartAxisColor, value); }

    public Color DisplayOutlineColor
    {
        get => SkinColor(nameof(DisplayOutlineColor), _displayOutlineColor);
        set
        {
            // Handled by hand because this colour has no theme key. The brush is re-raised only on
            // a real change, while the save always runs.
            if (TrySetSkinColor(nameof(DisplayOutlineColor), value)) return;
            if (SetProperty(ref _displayOutlineColor, value)) OnPropertyChanged(nameof(DisplayOutlineBrush));
            SaveSettings();
        }
    }

    /// <summary>
    /// A new brush on every read; the view sees a change only through the PropertyChanged calls in
    /// the colour setters.
    /// </summary>
    public Brush DisplayOutlineBrush => new SolidColorBrush(DisplayOutlineColor);
    public Brush SettingsTextBrush => new SolidColorBrush(SettingsThemeText);
    public Brush SettingsMutedTextBrush => new SolidColorBrush(SettingsThemeTextMuted);

    /// <summary>The reading font: DisplayFontName from the settings, "default" being Consolas.</summary>
    public FontFamily DisplayFontFamily =>
        new(string.IsNullOrWhiteSpace(_settings.DisplayFontName) || _settings.DisplayFontName == "default"
            ? "Consolas" : _settings.DisplayFontName);
    /// <summary>
    /// Read-only here; the values come from the fields that the settings save writes back.
    /// </summary>
    public int DisplayFontSizeV => _displayFontSizeV;
    public int DisplayFontSizeA => _displayFontSizeA;
    public int DisplayFontSizeW => _displayFontSizeW;

    // ── Device model, formats and limits ──────────────────────────────────────

    public bool IsKWR102 => _deviceModel == DeviceModel.KWR102;
    /// <summary>
    /// Both flags follow only the selected model, not the connected device.
    /// </summary>
    public bool IsRD6018 => _deviceModel == DeviceModel.RD6018;
    /// <summary>Selected as RD6012P, or detected as a precision (P) Riden once connected.</summary>
    public bool IsRD6012P => _quaratorService is ModbusService { IsRD6012P: true } || _settings.SelectedDeviceModel == "RD6012P";
    /// <summary>
    /// True whenever a ModbusService is connected, even if the combo shows another model.
    /// </summary>
    public bool IsAnyRiden => IsRD6018 || _quaratorService is ModbusService;
    /// <summary>
    /// Requires a live connection, unlike IsRD6012P, which a saved selection alone can make true.
    /// </summary>
    public bool IsConnectedRidenPrecision => IsConnected && _quaratorService is ModbusService { IsRD6012P: true };

    public bool RidenCurrentRange6A => _ridenCurrentRange6A;
    public bool RidenCurrentRange12A => !_ridenCurrentRange6A;
    /// <summary>
    /// One flag drives the range: true is the 6 A range, false the 12 A range.
    /// </summary>
    public string RidenRangeText => _ridenCurrentRange6A ? "6A" : "12A";
    public string RidenRangeTooltip => _ridenCurrentRange6A ? Lang["TIP_RANGE_6A"] : Lang["TIP_RANGE_12A"];
    /// <summary>
    /// One fixed colour unless a precision Modbus unit is connected, then one of two others for the
    /// 6 A and 12 A ranges.
    /// </summary>
    public Brush RidenRangeColor => !IsConnectedRidenPrecision
        ? new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77))
        : _ridenCurrentRange6A ? new SolidColorBrush(Color.FromRgb(0xFF, 0x99, 0x33))
                               : new SolidColorBrush(Color.FromRgb(0x44, 0x99, 0xFF));

    /// <summary>OVP/OCP and the panel lock exist on the text-protocol supplies, not on Riden.</summary>
    public bool ProtectionEnabled => IsConnected && !IsAnyRiden;
    /// <summary>
    /// Follows the same rule as ProtectionEnabled.
    /// </summary>
    public bool PanelLockEnabled => IsConnected && !IsAnyRiden;
    /// <summary>Only the KWR102 has network settings to read and apply.</summary>
    public bool NetworkSettingsVisible => IsConnected && IsKWR102;

    /// <summary>
    /// Three decimals for IsRD6012P, two otherwise.
    /// </summary>
    public string VoltageFormat => IsRD6012P ? "0.000" : "0.00";
    /// <summary>
    /// For example, IsRD6012P on the 6 A range gives "0.0000", on 12 A "0.000". Other Modbus units
    /// and KA3010PS give "0.00", and the remaining text-protocol models "0.000".
    /// </summary>
    public string CurrentFormat => IsRD6012P ? (_ridenCurrentRange6A ? "0.0000" : "0.000")
        : IsAnyRiden || _deviceModel == DeviceModel.KA3010PS ? "0.00" : "0.000";

    /// <summary>A Riden gives at most its input voltage / 1.1, up to 60 V; the others 30 V.</summary>
    public double MaxVoltage => IsAnyRiden
        ? (_inputVoltage > 0 ? Math.Min(60.0, Math.Round(_inputVoltage / 1.1, 2)) : 60.0)
        : 30.0;
    /// <summary>
    /// For example, a 24 V input gives 24 / 1.1 = 21.818…, rounded to 21.82 V. A 70 V input gives
    /// 63.64, capped at 60, and an unknown input (0) gives 60. Current is 6 or 12 A by range for
    /// IsRD6012P, 18 A for other Modbus units, 5 A for KA3005PS and 10 A for the rest.
    /// </summary>
    public double MaxCurrent => IsAnyRiden
        ? (IsRD6012P ? (_ridenCurrentRange6A ? 6.0 : 12.0) : 18.0)
        : _deviceModel == DeviceModel.KA3005PS ? 5.0 : 10.0;

    /// <summary>Selects the model and refreshes everything that follows it.</summary>
    public void SetDeviceModel(DeviceModel model)
    {
        // The field alone drives IsKWR102, IsRD6018 and the limits below; the notifications that
        // follow make the view re-read them.
        _deviceModel = model;
        // A selected RD6012P stays so: it is an RD6018 model with the precision flag.
        if (!(model == DeviceModel.RD6018 && _settings.SelectedDeviceModel == "RD6012P"))
            _settings.SelectedDeviceModel = model.ToString();
        // Every property that depends on the model is re-raised here, so any new dependent
        // property must join this list.
        foreach (var name in new[]
                 {
                     nameof(IsKWR102), nameof(IsRD6018), nameof(IsRD6012P), nameof(IsAnyRiden), nameof(IsConnectedRidenPrecision),
                     nameof(VoltageFormat), nameof(CurrentFormat), nameof(MaxVoltage), nameof(MaxCurrent),
                     nameof(SetVoltageText), nameof(SetCurrentText), nameof(ActualVoltageText), nameof(ActualCurrentText),
                     nameof(ProtectionEnabled), nameof(PanelLockEnabled), nameof(NetworkSettingsVisible),
                     nameof(OvpIconVisible), nameof(OcpIconVisible), nameof(LockButtonVisible),
                     nameof(RidenRangeText), nameof(RidenRangeTooltip), nameof(RidenRangeColor)
                 })
            OnPropertyChanged(name);
        // Null-conditional because the command may not exist yet when the model is set during
        // start-up.
        ToggleRidenRangeCommand?.RaiseCanExecuteChanged();
        SaveSettings();
    }

    // ── Connection ────────────────────────────────────────────────────────────

    public bool IsLanMode
    {
        get => _isLan;
        // Saves only when the value really changed.
        set { if (SetProperty(ref _isLan, value)) SaveSettings(); }
    }

    public string LanIpAddress
    {
        get => _lanIpAddress;
        // Surrounding spaces are trimmed and null becomes empty before comparing, so re-entering
        // the same address with spaces does not save.
        set { if (SetProperty(ref _lanIpAddress, value?.Trim() ?? string.Empty)) SaveSettings(); }
    }

    public int LanPort
    {
        get => _lanPort;
        // Zero or a negative port falls back to 18190, the transports' default, so setting -1
        // stores 18190.
        set { if (SetProperty(ref _lanPort, value > 0 ? value : 18190)) SaveSettings(); }
    }

    public string SelectedPort
    {
        get => _selectedPort;
        // The serial port choice is not saved by this setter.
        set => SetProperty(ref _selectedPort, value);
    }

    public ObservableCollection<string> AvailablePorts => _availablePorts;

    /// <summary>
    /// The network fields only hold values for the view; none of these setters saves settings.
    /// </summary>
    public bool NetDhcp { get => _netDhcp; set => SetProperty(ref _netDhcp, value); }
    public string NetIpAddress { get => _netIpAddress; set => SetProperty(ref _netIpAddress, value); }
    public string NetSubnetMask { get => _netSubnetMask; set => SetProperty(ref _netSubnetMask, value); }
    public string NetGateway { get => _netGateway; set => SetProperty(ref _netGateway, value); }
    public string NetPort { get => _netPort; set => SetProperty(ref _netPort, value); }
    public string NetStatusText { get => _netStatusText; set => SetProperty(ref _netStatusText, value); }

    // ── Settings and window ───────────────────────────────────────────────────

    /// <summary>Writes every setting that LoadSettings reads back into garreno.ini and colors.ini.</summary>
    private void PerformSettingsSaveInternal()
    {
        // Any pending delayed save is cancelled, because this call writes everything now.
        _settingsSaveTimer?.Stop();
        _settingsPending = false;
        // Writes into the same _settings object that SetDeviceModel updates, then hands the whole
        // object to the service.
        var s = _settings;
        s.ShowVoltageLines = _showVoltageLines;
        s.ShowCurrentLines = _showCurrentLines;
        s.ShowVoltageAxis = _showVoltageAxis;
        s.ShowGridLines = _showGridLines;
        s.LineThickness = _lineThickness;
        s.SamplingIntervalMs = _chartIntervalMs;
        s.Language = _language;
        s.WatermarkEnabled = _watermarkEnabled;
        s.WatermarkText = _watermarkText;
        s.WatermarkImagePath = _watermarkImagePath;
        s.WatermarkImageWidth = _watermarkWidth;
        s.WatermarkImageHeight = _watermarkHeight;
        s.WatermarkImageAlpha = _watermarkAlpha;
        s.WindowMode = _windowMode;
        // The raw fields are saved, not the skin-resolved getters, so an active skin never
        // overwrites the user's own colours on disk.
        s.VoltageLineColor = ColorToHex(_voltageColor);
        s.CurrentLineColor = ColorToHex(_currentColor);
        s.PowerLineColor = ColorToHex(_powerColor);
        s.ChartAxisColor = ColorToHex(_chartAxisColor);
        s.ChartAxisFontSize = _chartAxisFontSize;
        s.ChartAxisFontName = _chartAxisFontName;
        s.FloatChartEnabled = _floatChartEnabled;
        s.FloatBgOpacity = _floatBgOpacity;
        s.FloatShowOverlay = _floatShowOverlay;
        s.IndicatorVColor = ColorToHex(_indicatorVColor);
        s.IndicatorAColor = ColorToHex(_indicatorAColor);
        s.IndicatorWColor = ColorToHex(_indicatorWColor);
        s.ThemeMainBg = ColorToHex(_themeMainBg);
        s.ThemePanelBg = ColorToHex(_themePanelBg);
        s.ThemeCardBg = ColorToHex(_themeCardBg);
        s.ThemeChartBg = ColorToHex(_themeChartBg);
        s.ThemeBorder = ColorToHex(_themeBorder);
        s.ThemeText = ColorToHex(_themeText);
        s.ThemeTextMuted = ColorToHex(_themeTextMuted);
        s.ThemeButtonText = ColorToHex(_themeButtonText);
        s.ThemeUpDownButtonText = ColorToHex(_themeUpDownButtonText);
        s.ThemeUpDownButtonBg = ColorToHex(_themeUpDownButtonBg);
        s.ThemeIconButtonBg = ColorToHex(_themeIconButtonBg);
        s.ThemeIconColor = ColorToHex(_themeIconColor);
        s.ThemeStartButtonText = ColorToHex(_themeStartButtonText);
        s.ThemeStartButtonBg = ColorToHex(_themeStartButtonBg);
        s.ThemeConnectButtonText = ColorToHex(_themeConnectButtonText);
        s.ThemeConnectButtonBg = ColorToHex(_themeConnectButtonBg);
        s.SettingsThemeMainBg = ColorToHex(_settingsThemeMainBg);
        s.SettingsThemePanelBg = ColorToHex(_settingsThemePanelBg);
        s.SettingsThemeTextMuted = ColorToHex(_settingsThemeTextMuted);
        s.SettingsThemeButtonText = ColorToHex(_settingsThemeButtonText);
        s.SettingsThemeButtonBg = ColorToHex(_settingsThemeButtonBg);
        s.SettingsThemeCardBg = ColorToHex(_settingsThemeCardBg);
        s.SettingsThemeChartBg = ColorToHex(_settingsThemeChartBg);
        s.SettingsThemeSchemaBg = ColorToHex(_settingsThemeSchemaBg);
        s.SettingsThemeText = ColorToHex(_settingsThemeText);
        s.SettingsThemeBorderCol = ColorToHex(_settingsThemeBorder);
        s.SettingsThemeTabText = ColorToHex(_settingsThemeTabText);
        s.SettingsThemePresetText = ColorToHex(_settingsThemePresetText);
        s.SettingsThemePresetBg = ColorToHex(_settingsThemePresetBg);
        s.PresetLabelText = ColorToHex(_presetLabelText);
        s.ListItemText = ColorToHex(_listItemText);
        s.ListItemUnselectedText = ColorToHex(_listItemUnselectedText);
        s.ListItemHoverBg = ColorToHex(_listItemHoverBg);
        s.ListItemSelectedBg = ColorToHex(_listItemSelectedBg);
        s.ListItemSelectedText = ColorToHex(_listItemSelectedText);
        s.ListBoxBg = ColorToHex(_listBoxBg);
        s.SettingsCheckBoxText = ColorToHex(_settingsCheckBoxText);
        s.Col1 = ColorToHex(_col1);
        s.Col2 = ColorToHex(_col2);
        s.Col3 = ColorToHex(_col3);
        s.Col4 = ColorToHex(_col4);
        s.Col5 = ColorToHex(_col5);
        s.Col6 = ColorToHex(_col6);
        s.Col7 = ColorToHex(_col7);
        s.Col8 = ColorToHex(_col8);
        // SelectedDeviceModel is kept in step by SetDeviceModel, the only place the model changes.
        s.RidenSlaveAddress = _ridenSlaveAddress;
        s.RidenCurrentRange6A = _ridenCurrentRange6A;
        // The connection type is stored as text: "LAN" or "USB".
        s.ConnectionType = _isLan ? "LAN" : "USB";
        s.LanIpAddress = _lanIpAddress;
        s.LanPort = _lanPort;
        s.ShowPresetsInMain = _showPresetsInMain;
        s.PresetsPosition = _presetsPosition;
        s.ShowMinMaxIndicator = _showMinMaxIndicator;
        s.ShowMinMaxLive = _showMinMaxLive;
        s.RememberLastUsage = _rememberLastUsage;
        s.ShowPowerPanel = _showPowerPanel;
        s.ShowSetpointsInReadings = _showSetpointsInReadings;
        s.AutoScaleMeasurementUnits = _autoScaleMeasurementUnits;
        s.ObsExportEnabled = _obsExportEnabled;
        s.ObsControlEnabled = _obsControlEnabled;
        s.VoltageReadingDecimalPlaces = _voltageReadingDecimalPlaces;
        s.CurrentReadingDecimalPlaces = _currentReadingDecimalPlaces;
        s.PowerReadingDecimalPlaces = _powerReadingDecimalPlaces;
        s.SkinName = _skinName;
        // A copy with an ordinal comparer, so later edits to _premiumColors do not alter the
        // object handed to the service.
        s.PremiumColors = new Dictionary<string, string>(_premiumColors, StringComparer.Ordinal);
        s.ChartYBelowZero = _chartYBelowZero;
        s.TransparentChartBg = _transparentChartBg;
        s.ShowChartTooltip = _showChartTooltip;
        s.ShowTooltipCurrent = _showTooltipCurrent;
        s.ShowTooltipVoltage = _showTooltipVoltage;
        s.ShowTooltipPower = _showTooltipPower;
        s.ShowXAxisLabels = _showXAxisLabels;
        s.ShowLeftAxis = _showLeftAxis;
        s.GridStepX = _gridStepX;
        s.AutoUpdate = _autoUpdate;
        s.AllowMultipleInstances = _allowMultipleInstances;
        s.AlertSoundsEnabled = _alertSoundsEnabled;
        s.AlertCurrentThresholdPct = _alertCurrentThresholdPct;
        s.SoundOnOutputStart = _soundOnOutputStart;
        s.SoundOnOutputStop = _soundOnOutputStop;
        s.SoundOnOutputStartVolume = _soundOnOutputStartVolume;
        s.SoundOnOutputStopVolume = _soundOnOutputStopVolume;
        s.VoiceEnabled = _voiceEnabled;
        s.VoiceLanguage = _voiceLanguage;
        s.VoiceMicrophoneIndex = _voiceMicIndex;
        s.VoiceConfidenceThreshold = _voiceConfidence;
        s.VoiceDebouncingMs = _voiceDebounceMs;
        s.VoiceDebugMode = _voiceDebugMode;
        s.PollingIntervalMs = _pollingIntervalMs;
        s.DisplayFontSize = _displayFontSize;
        s.DisplayFontSizeV = _displayFontSizeV;
        s.DisplayFontSizeA = _displayFontSizeA;
        s.DisplayFontSizeW = _displayFontSizeW;
        s.DisplayOutlineEnabled = _displayOutlineEnabled;
        s.DisplayOutlineThickness = _displayOutlineThickness;
        s.DisplayOutlineColor = ColorToHex(_displayOutlineColor);
        s.OvpEnabled = _ovpEnabled;
        s.OvpLimit = _ovpLimit;
        s.OcpEnabled = _ocpEnabled;
        s.OcpLimit = _ocpLimit;
        s.SoftVoltageLimitEnabled = _softVoltageLimitEnabled;
        s.SoftVoltageLimit = _softVoltageLimit;
        s.SoftCurrentLimitEnabled = _softCurrentLimitEnabled;
        s.SoftCurrentLimit = _softCurrentLimit;
        s.AllowVoltageAdjustDuringRun = _allowVoltageAdjustDuringRun;
        s.AllowCurrentAdjustDuringRun = _allowCurrentAdjustDuringRun;
        // A snapshot in list order; the first four are PresetsLeft and the rest PresetsRight.
        s.Presets = _quickPresets
            .Select(p => new PresetData { Name = p.Name, Voltage = p.Voltage, Current = p.Current, Enabled = p.Enabled })
            .ToList();
        _settingsService.Save(s);
    }

    /// <summary>"narrow" gives the main window its narrow width, any other mode the full one.</summary>
    public void ApplyWindowMode(string mode)
    {
        // Both flags are re-raised before the width changes, whatever mode is passed.
        OnPropertyChanged(nameof(IsWindowCompact));
        OnPropertyChanged(nameof(IsWindowNarrow));
        // Only the application's MainWindow is resized; other windows passed elsewhere are ignored
        // here.
        if (Application.Current?.MainWindow is MainWindow window)
            window.Width = mode == "narrow" ? window.MinWidth : Math.Max(window.Width, 1000);
    }

    public ImageSource? WatermarkImage => _watermarkImage;

    /// <summary>
    /// Loads the watermark picture; a path that starts with '\' is relative to the settings
    /// folder (where SettingsWindow copies the picked file).
    /// </summary>
    private void LoadWatermarkImage()
    {
        // Cleared first, so a missing file or a load error leaves no picture rather than the old
        // one.
        _watermarkImage = null;
        try
        {
            if (!string.IsNullOrEmpty(_watermarkImagePath))
            {
                // A path starting with a slash or backslash is resolved under the program's folder
                // in ApplicationData. For example, "\wm.png" becomes wm.png inside that folder;
                // any other path is used as given.
                var path = _watermarkImagePath.StartsWith('\\') || _watermarkImagePath.StartsWith('/')
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno",
                                   _watermarkImagePath.TrimStart('\\', '/'))
                    : _watermarkImagePath;
                // A missing file silently leaves the watermark empty.
                if (File.Exists(path))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;   // the file stays free to be replaced
                    // Skips WPF's image cache, so a file replaced at the same path is read again.
                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.UriSource = new Uri(path, UriKind.Absolute);
                    image.EndInit();
                    // Freezing makes the bitmap immutable and usable from any thread.
                    image.Freeze();
                    _watermarkImage = image;
                }
            }
        }
        catch (Exception ex) { LogService.WriteError("[Watermark] Nie można wczytać obrazu", ex); }
        // Raised in every case, including failure, so the view always drops a stale picture.
        OnPropertyChanged(nameof(WatermarkImage));
    }

    public void SetWatermarkImage(string path)
    {
        _watermarkImagePath = path;
        // Choosing an image switches to image mode and clears any watermark text, so only one of
        // the two applies.
        _watermarkUseImageMode = true;
        _watermarkText = string.Empty;
        // Marks the watermark as set by the user before loading and saving.
        _settings.WatermarkExplicit = true;
        LoadWatermarkImage();
        SaveSettings();
    }

    // ── Voice ─────────────────────────────────────────────────────────────────

    private void RefreshVoicePhrasesDisplay()
    {
        // The phrases are read from the file again on every call, so edits to it show up on the
        // next refresh.
        var (start, stop) = VoiceCommandService.ReadVoiceIniPhrases();
        VoiceIniStartPhrases = start;
        VoiceIniStopPhrases = stop;
        OnPropertyChanged(nameof(VoiceIniStartPhrases));
        OnPropertyChanged(nameof(VoiceIniStopPhrases));
    }

    /// <summary>The system default first, then the microphones that WinMM reports.</summary>
    public List<string> VoiceMicrophones
    {
        get
        {
            // Entry 0 is always the default device, matching VoiceMicComboIndex 0 for index -1.
            var list = new List<string> { "Domyślny mikrofon" };
            // If listing fails, the error is logged and only the default entry is offered.
            try { list.AddRange(VoiceCommandService.GetMicrophones().Select(m => m.Name)); }
            catch (Exception ex) { LogService.WriteError("[Voice] Nie można odczytać listy mikrofonów", ex); }
            return list;
        }
    }

    /// <summary>VoiceMicrophones index: 0 is the default device (-1), n is device n-1.</summary>
    public int VoiceMicComboIndex
    {
        // The stored index is shifted by one: -1 (default) shows as 0, and combo entry 3 stores
        // device 2.
        get => _voiceMicIndex + 1;
        // A negative combo index, as when nothing is selected, is ignored.
        set { if (value >= 0) VoiceMicIndex = value - 1; }
    }

    private void OnVoiceDebugResult(string text, float confidence, string status)
    {
        // Confidence is printed in invariant culture with two decimals, so 0.8734 appears as 0.87
        // whatever the locale.
        var line = $"{DateTime.Now:HH:mm:ss}  \"{text}\"  [{confidence.ToString("F2", CultureInfo.InvariantCulture)}]  {status}";
        if (_voiceDebugMode) LogService.Write("[VoiceDebug] " + line);
        // The log collection is changed only through the dispatcher, on the UI thread.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            VoiceDebugLog.Add(line);
            while (VoiceDebugLog.Count > VoiceDebugMaxLines) VoiceDebugLog.RemoveAt(0);
            // A final result replaces the live partial text, so it is cleared.
            VoiceDebugLive = "";
        });
    }

    private void OnVoicePartialForDebug(string partial) =>
        Application.Current?.Dispatcher.BeginInvoke(() => VoiceDebugLive = partial);

    /// <summary>
    /// The two downloads differ only in archive path, target folder and which status properties
    /// they update.
    /// </summary>
    public Task DownloadVoiceModelAsync() =>
        DownloadVoiceModelArchiveAsync("/models/vosk-model-small-pl-0.22.zip", VoiceCommandService.ModelExtractedPathPl, english: false);

    public Task DownloadVoiceModelEnAsync() =>
        DownloadVoiceModelArchiveAsync("/models/vosk-model-small-en-us-0.15.zip", VoiceCommandService.ModelExtractedPathEn, english: true);

    /// <summary>
    /// Fetches a model archive from the program's server (GetFromAnyHostAsync) with progress and
    /// unpacks it into <paramref name="targetDir"/>, replacing the model that was there.
    /// </summary>
    private async Task DownloadVoiceModelArchiveAsync(string path, string targetDir, bool english)
    {
        // These local helpers send every update to either the English or the Polish set of
        // properties.
        void Status(string text) { if (english) VoiceModelStatusEn = text; else VoiceModelStatus = text; }
        void Progress(int pct) { if (english) VoiceModelDownloadPctEn = pct; else VoiceModelDownloadPct = pct; }
        void Busy(bool busy) { if (english) VoiceModelDownloadingEn = busy; else VoiceModelDownloading = busy; }

        // A GUID in the name keeps concurrent or repeated downloads apart.
        var tempZip = Path.Combine(Path.GetTempPath(), $"garreno_model_{Guid.NewGuid():N}.zip");
        // The extraction folder is the zip path without ".zip".
        var tempDir = tempZip[..^4];
        Busy(true);
        Progress(0);
        Status("Pobieranie...");
        try
        {
            // The ten-minute timeout allows for a slow connection on a large archive.
            using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await GetFromAnyHostAsync(client, path))
            {
                // Without a Content-Length header, total is -1 and no percentage is shown until
                // the end.
                long total = response.Content.Headers.ContentLength ?? -1;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var file = File.Create(tempZip);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    if (total > 0)
                    {
                        // Computed in long arithmetic, so large files cannot overflow. For
                        // example, 5,000,000 of 20,000,000 bytes gives 25.
                        int pct = (int)(received * 100 / total);
                        Progress(pct);
                        Status($"Pobieranie... {pct}%");
                    }
                }
                // A transfer shorter than the announced length throws, so a truncated archive is
                // never extracted.
                if (total > 0 && received != total)
                    throw new IOException($"Pobrano {received} z {total} bajtów");
            }

            Status("Rozpakowywanie...");
            // Extraction and the folder moves run on the thread pool, off the UI thread.
            await Task.Run(() =>
            {
                ZipFile.ExtractToDirectory(tempZip, tempDir);
                // The archive holds the model in one top folder, or its files directly.
                var entries = Directory.GetFileSystemEntries(tempDir);
                // A single top-level folder is taken as the model root; otherwise the extraction
                // folder itself is moved.
                var root = entries.Length == 1 && Directory.Exists(entries[0]) ? entries[0] : tempDir;
                // The old model is deleted before the new one is moved in, because Directory.Move
                // fails if the target exists.
                if (Directory.Exists(targetDir)) Directory.Delete(targetDir, recursive: true);
                Directory.CreateDirectory(Path.GetDirectoryName(targetDir)!);
                Directory.Move(root, targetDir);
            });
            // 100% and the installed message appear only after the move has succeeded.
            Progress(100);
            Status(english ? Lang["VOICE_EN_INSTALLED"] : Lang["VOICE_PL_INSTALLED"]);
        }
        catch (Exception ex)
        {
            LogService.WriteError("[Voice] Błąd pobierania modelu", ex);
            // Any failure, in download or extraction, ends up as an error status and a log entry.
            Status("Błąd: " + ex.Message);
        }
        finally
        {
            // Temporary files are removed on success and failure alike; cleanup errors are
            // ignored.
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            // The extraction folder may still exist after a successful move when only an inner
            // folder was moved out of it.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
            // The Downloading setters re-raise the model's existence and button text.
            Busy(false);
            // VoiceCanEnable is raised so the enable option reflects whether a model is now
            // installed.
            OnPropertyChanged(nameof(VoiceCanEnable));
        }
    }

    // ── Export ────────────────────────────────────────────────────────────────

    /// <summary>Writes the recorded chart samples to a CSV file that the user picks.</summary>
    private async Task ExportChartDataAsync()
    {
        // The count is captured once, so samples added during the export are not written.
        int count = _chartCount;
        // With no samples, a message is shown and no file dialog opens.
        if (count == 0) { MessageBox.Show(Lang["EXPORT_NO_DATA"], ".: K0R@Dus :."); return; }
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"garreno_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Invariant culture keeps a decimal point, so the numbers never clash with the comma
            // separators.
            var ic = CultureInfo.InvariantCulture;
            var csv = new StringBuilder();
            csv.AppendLine($"{Lang["EXPORT_TIMESTAMP"]},{Lang["EXPORT_VOLTAGE"]},{Lang["EXPORT_CURRENT"]},{Lang["EXPORT_POWER"]}");
            for (int i = 0; i < count; i++)
            {
                double v = _chartVoltageOrig[i], a = _chartCurrent[i];
                // Time is derived from the index and the sampling interval, not measured: sample
                // 25 at 200 ms is 5.000 s. Power is V × A, so 12.000 V and 0.5000 A give 6.0000.
                csv.Append((i * _chartIntervalMs / 1000.0).ToString("0.000", ic)).Append(',')
                   .Append(v.ToString("0.000", ic)).Append(',')
                   .Append(a.ToString("0.0000", ic)).Append(',')
                   .AppendLine((v * a).ToString("0.0000", ic));
            }
            // Written as UTF-8, so translated column headers survive.
            await File.WriteAllTextAsync(dialog.FileName, csv.ToString(), Encoding.UTF8);
            MessageBox.Show(Lang["EXPORT_SUCCESS"], ".: K0R@Dus :.");
        }
        catch (Exception ex)
        {
            // Any write failure is reported in a message box rather than thrown.
            MessageBox.Show($"{Lang["EXPORT_ERROR"]} {ex.Message}", ".: K0R@Dus :.");
        }
    }

    // ── Presets ───────────────────────────────────────────────────────────────

    public string? RunningPresetName
    {
        get => _runningPresetName;
        // The private setter refreshes ApplyPresetCommand only on a real change.
        private set { if (SetProperty(ref _runningPresetName, value)) ApplyPresetCommand?.RaiseCanExecuteChanged(); }
    }

    /// <summary>The presets shown on the main window: the enabled ones.</summary>
    public List<QuickPreset> ActivePresets => _quickPresets.Where(p => p.Enabled).ToList();
    /// <summary>F1-F4 and F5-F8, the two columns of the settings window.</summary>
    public List<QuickPreset> PresetsLeft => _quickPresets.Take(4).ToList();
    /// <summary>
    /// Everything after the first four presets, F5 onwards.
    /// </summary>
    public List<QuickPreset> PresetsRight => _quickPresets.Skip(4).ToList();

    // ── Update ────────────────────────────────────────────────────────────────

    public bool IsDownloadingUpdate
    {
        get => _isDownloadingUpdate;
        private set
        {
            // The commands are refreshed through OnUiThread, so this setter can be called from any
            // thread.
            if (!SetProperty(ref _isDownloadingUpdate, value)) return;
            OnUiThread(() =>
            {
                CheckForUpdateCommand?.RaiseCanExecuteChanged();
                InstallUpdateCommand?.RaiseCanExecuteChanged();
                ShowUpdateConfirmCommand?.RaiseCanExecuteChanged();
            });
        }
    }

    /// <summary>
    /// True exactly when a version string is stored.
    /// </summary>
    public bool IsUpdateAvailable => !string.IsNullOrEmpty(_updateAvailableVersion);

    public string UpdateAvailableVersion
    {
        get => _updateAvailableVersion;
        private set
        {
            // A real change re-raises the availability flag, the tooltip and the confirm command.
            if (!SetProperty(ref _updateAvailableVersion, value)) return;
            OnPropertyChanged(nameof(IsUpdateAvailable));
            OnPropertyChanged(nameof(UpdateBellTooltip));
            ShowUpdateConfirmCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// With no update pending, the tooltip is empty.
    /// </summary>
    public string UpdateBellTooltip => IsUpdateAvailable ? string.Format(Lang["TIP_UPDATE_BELL"], _updateAvailableVersion) : "";

    public bool UpdateConfirmVisible { get => _updateConfirmVisible; set => SetProperty(ref _updateConfirmVisible, value); }
    public string UpdateCheckStatus { get => _updateCheckStatus; set => SetProperty(ref _updateCheckStatus, value); }
    public int UpdateProgress { get => _updateProgress; set => SetProperty(ref _updateProgress, value); }

    /// <summary>Whether the validated licence allows updates.</summary>
    public bool UpdatesAllowed
    {
        get => _updatesAllowed;
        private set => SetProperty(ref _updatesAllowed, value);
    }

    // ── Licence ───────────────────────────────────────────────────────────────

    private string _licenseName = "";

    public LicenseViewModel License { get => _license; private set => SetProperty(ref _license, value); }
    public string LicenseEmail { get => _licenseEmail; set => SetProperty(ref _licenseEmail, value); }
    public string LicenseKey { get => _licenseKey; set => SetProperty(ref _licenseKey, value); }
    public string LicenseStatusMessage { get => _licenseStatusMessage; set => SetProperty(ref _licenseStatusMessage, value); }

    /// <summary>The result of the last validation against the licence server, never a file's presence.</summary>
    public bool IsLicenseValid
    {
        get => _isLicenseValid;
        private set
        {
            // The voltage and current button states depend on the licence, so they are re-raised
            // on a real change.
            if (!SetProperty(ref _isLicenseValid, value)) return;
            OnPropertyChanged(nameof(VoltageButtonsEnabled));
            OnPropertyChanged(nameof(CurrentButtonsEnabled));
        }
    }

    /// <summary>Validates the saved licence at start (_licenseInitTask).</summary>
    private async Task InitializeLicenseAsync()
    {
        // Errors are logged rather than thrown, so a failed check cannot break start-up.
        try { await RefreshLicenseAsync().ConfigureAwait(false); }
        catch (Exception ex) { LogService.WriteError("[License] Błąd weryfikacji licencji", ex); }
    }

    /// <summary>Validates the saved licence with the server (or its offline cache) and shows the result.</summary>
    public async Task RefreshLicenseAsync()
    {
        // Without a licence service, nothing is validated and the current state stays.
        if (_licenseService is null) return;
        var (isValid, licenseName, message) = await _licenseService.ValidateLicense().ConfigureAwait(false);
        // Updates are allowed only for a valid licence whose CanUpdate also agrees.
        bool updates = isValid && _licenseService.CanUpdate();
        // ConfigureAwait(false) may resume off the UI thread, so the state is applied through
        // OnUiThread.
        OnUiThread(() => ApplyLicenseState(isValid, licenseName, updates, message));
    }

    private void ApplyLicenseState(bool isValid, string licenseName, bool updatesAllowed, string message)
    {
        // The licence name is kept only for a valid licence, and LoadLicenseDataFromFile reads it.
        _licenseName = isValid ? licenseName : "";
        IsLicenseValid = isValid;
        UpdatesAllowed = updatesAllowed;
        LicenseStatusMessage = message;
        // This must come last: the rebuilt License view reads _isLicenseValid and _licenseName set
        // just above.
        LoadLicenseDataFromFile();
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without an Application (no dispatcher) or already on the UI thread, the action runs
        // inline; otherwise Invoke waits for it to finish.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    /// <summary>Shows the saved licence's e-mail, activation date and installation id.</summary>
    public void LoadLicenseDataFromFile()
    {
        if (_licenseService is null) return;
        // Data comes only from a licence file that loads; otherwise the fields below fall back to
        // empty or default.
        bool hasFile = _licenseService.LoadLicense();
        var data = hasFile ? _licenseService.CurrentLicense : null;
        // Each call builds a new view object; the available-licence list and its selection are
        // carried over from the previous one.
        License = new LicenseViewModel
        {
            HasLicense = _isLicenseValid,
            Email = data?.Email ?? "",
            LicenseName = _licenseName,
            HWID = _licenseService.GetHwidForDisplay(),
            ActivatedAt = data?.ActivatedAt ?? default,
            AvailableLicenses = _license.AvailableLicenses,
            SelectedAvailableLicense = _license.SelectedAvailableLicense
        };
        // The e-mail field is filled from the file only when empty, so text the user typed is not
        // overwritten.
        if (data != null && string.IsNullOrEmpty(_licenseEmail))
            LicenseEmail = data.Email ?? "";
    }

    /// <summary>Saves the licence and validates it with the server; a licence the server does not confirm is not kept.</summary>
    public async Task<(bool success, string licenseName, string error)> ActivateLicenseAsync(string email, string key)
    {
        if (_licenseService is null) return (false, "", "Brak usługi licencji");
        // E-mail and key are trimmed before saving; a failed save stops before any server call.
        if (!_licenseService.SaveLicense(email.Trim(), key.Trim()))
            return (false, "", "Nie można zapisać licencji");
        // No ConfigureAwait here, so this resumes on the caller's context and ApplyLicenseState is
        // called directly.
        var (isValid, licenseName, message) = await _licenseService.ValidateLicense();
        // A licence the server rejects is deleted again, so no unconfirmed licence stays on disk.
        if (!isValid) _licenseService.RemoveLicense();
        bool updates = isValid && _licenseService.CanUpdate();
        ApplyLicenseState(isValid, licenseName, updates, message);
        // On success the error text is empty; on failure it carries the server's message.
        return (isValid, licenseName, isValid ? "" : message);
    }

    /// <summary>
    /// Releases the licence on the server, then removes it here: success is the server's answer,
    /// serverOk that the local files are gone too.
    /// </summary>
    public async Task<(bool success, bool serverOk, string error)> DeactivateLicenseAsync()
    {
        if (_licenseService is null) return (false, false, "Brak usługi licencji");
        // The licence is loaded first if needed, so the server call knows which licence to
        // release.
        if (_licenseService.CurrentLicense is null) _licenseService.LoadLicense();
        var (ok, message) = await _licenseService.DeactivateLicenseOnServerAsync();
        // If the server refuses, local files and state are left untouched.
        if (!ok) return (false, false, message);
        bool removed = _licenseService.RemoveLicense();
        // Local state is reset once the server agrees, even if removing the files failed.
        ApplyLicenseState(false, "", false, message);
        return (true, removed, removed ? "" : "Nie można usunąć plików licencji");
    }

    /// <summary>The licences registered to an e-mail address; empty when the server refuses.</summary>
    public async Task<List<AvailableLicenseViewModel>> GetAvailableLicensesAsync(string email)
    {
        if (_licenseService is null) return new();
        var response = await _licenseService.ListAvailableLicensesAsync(email.Trim());
        // A refusal puts the server's error into the status message and returns an empty list.
        if (!response.Success)
        {
            LicenseStatusMessage = response.Error ?? "";
            return new();
        }
        // Each server entry is copied field by field into a view object for the list.
        return response.Licenses.Select(l => new AvailableLicenseViewModel
        {
            LicenseKey = l.LicenseKey,
            Name = l.Name,
            UpdatesUntil = l.UpdatesUntil,
            IsRegisteredToThisPc = l.IsRegisteredToThisPc,
            Blocked = l.Blocked
        }).ToList();
    }
}
