/*
 * Exposes the main view model's user options as bindable properties, and most setters save the
 * settings right away. Several setters also raise change notices for derived read-only properties
 * such as grid widths, glyphs, tooltips and visibility flags, so the view refreshes them. A
 * colour-scheme method fills a fixed set of theme colours and pushes them to global resources. A
 * voltage-scale routine and an X-axis label formatter drive the chart. Software caps clamp the
 * voltage and current setpoints before they are written to the UI and to the connected device.
 */
using System;
using System.Windows;
using System.Windows.Media;
using BRAVINO.Models;
using BRAVINO.MVVM;

namespace BRAVINO.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Accepts scheme indices 0 to 5: indices 0–2 are dark schemes and 3–5 are light ones. Any
    /// other index returns early, so nothing changes and nothing is saved.
    /// </summary>
    public void ApplySettingsColorScheme(int index)
    {
        if (index < 0 || index >= 6) return;

        // The dark/light split only decides which base colours the list-box colours copy after the
        // switch, for example index 4 gives isLight = true.
        bool isLight = index >= 3;

        switch (index)
        {
            case 0: // Dark 1 (Original)
                SettingsThemeMainBg = Color.FromRgb(26, 26, 26);
                SettingsThemePanelBg = Color.FromRgb(37, 37, 37);
                SettingsThemeCardBg = Color.FromRgb(30, 30, 30);
                SettingsThemeChartBg = Color.FromRgb(34, 34, 34);
                SettingsThemeBorderCol = Color.FromRgb(51, 51, 51);
                SettingsThemeText = Color.FromRgb(229, 229, 229);
                SettingsThemeTextMuted = Color.FromRgb(153, 153, 153);
                SettingsThemeButtonBg = Color.FromRgb(15, 15, 32);
                SettingsThemeButtonText = Color.FromRgb(229, 229, 229);
                SettingsThemeSchemaBg = Color.FromRgb(42, 42, 58);
                SettingsThemeTabText = Color.FromRgb(153, 153, 153);
                SettingsCheckBoxText = Color.FromRgb(229, 229, 229);
                SettingsThemePresetBg = Color.FromRgb(30, 30, 30);
                SettingsThemePresetText = Color.FromRgb(229, 229, 229);
                PresetLabelText = Color.FromRgb(229, 229, 229);
                ListItemText = Color.FromRgb(229, 229, 229);
                break;
            case 1: // Dark 2 (Deep Blue/Navy)
                SettingsThemeMainBg = Color.FromRgb(10, 10, 24);
                SettingsThemePanelBg = Color.FromRgb(17, 17, 42);
                SettingsThemeCardBg = Color.FromRgb(6, 6, 16);
                SettingsThemeChartBg = Color.FromRgb(21, 21, 48);
                SettingsThemeBorderCol = Color.FromRgb(42, 42, 85);
                SettingsThemeText = Color.FromRgb(232, 232, 255);
                SettingsThemeTextMuted = Color.FromRgb(111, 120, 176);
                SettingsThemeButtonBg = Color.FromRgb(15, 15, 37);
                SettingsThemeButtonText = Color.FromRgb(208, 216, 255);
                SettingsThemeSchemaBg = Color.FromRgb(31, 31, 69);
                SettingsThemeTabText = Color.FromRgb(111, 120, 176);
                SettingsCheckBoxText = Color.FromRgb(232, 232, 255);
                SettingsThemePresetBg = Color.FromRgb(6, 6, 16);
                SettingsThemePresetText = Color.FromRgb(232, 232, 255);
                PresetLabelText = Color.FromRgb(232, 232, 255);
                ListItemText = Color.FromRgb(232, 232, 255);
                break;
            case 2: // Dark 3 (Ocean/Teal)
                SettingsThemeMainBg = Color.FromRgb(15, 27, 45);
                SettingsThemePanelBg = Color.FromRgb(20, 37, 58);
                SettingsThemeCardBg = Color.FromRgb(12, 24, 38);
                SettingsThemeChartBg = Color.FromRgb(17, 34, 53);
                SettingsThemeBorderCol = Color.FromRgb(31, 61, 92);
                SettingsThemeText = Color.FromRgb(208, 229, 255);
                SettingsThemeTextMuted = Color.FromRgb(107, 146, 192);
                SettingsThemeButtonBg = Color.FromRgb(15, 31, 53);
                SettingsThemeButtonText = Color.FromRgb(176, 216, 255);
                SettingsThemeSchemaBg = Color.FromRgb(26, 47, 69);
                SettingsThemeTabText = Color.FromRgb(107, 146, 192);
                SettingsCheckBoxText = Color.FromRgb(208, 229, 255);
                SettingsThemePresetBg = Color.FromRgb(12, 24, 38);
                SettingsThemePresetText = Color.FromRgb(208, 229, 255);
                PresetLabelText = Color.FromRgb(208, 229, 255);
                ListItemText = Color.FromRgb(208, 229, 255);
                break;
            case 3: // Light 1 (Soft Light)
                SettingsThemeMainBg = Color.FromRgb(245, 245, 245);
                SettingsThemePanelBg = Color.FromRgb(235, 235, 235);
                SettingsThemeCardBg = Color.FromRgb(224, 224, 224);
                SettingsThemeChartBg = Color.FromRgb(240, 240, 240);
                SettingsThemeBorderCol = Color.FromRgb(187, 187, 187);
                SettingsThemeText = Color.FromRgb(34, 34, 34);
                SettingsThemeTextMuted = Color.FromRgb(119, 119, 119);
                SettingsThemeButtonBg = Color.FromRgb(136, 153, 187);
                SettingsThemeButtonText = Color.FromRgb(255, 255, 255);
                SettingsThemeSchemaBg = Color.FromRgb(204, 212, 232);
                SettingsThemeTabText = Color.FromRgb(85, 85, 85);
                SettingsCheckBoxText = Color.FromRgb(34, 34, 34);
                SettingsThemePresetBg = Color.FromRgb(224, 224, 224);
                SettingsThemePresetText = Color.FromRgb(34, 34, 34);
                PresetLabelText = Color.FromRgb(34, 34, 34);
                ListItemText = Color.FromRgb(34, 34, 34);
                break;
            case 4: // Light 2 (Warm Light)
                SettingsThemeMainBg = Color.FromRgb(249, 245, 240);
                SettingsThemePanelBg = Color.FromRgb(245, 240, 234);
                SettingsThemeCardBg = Color.FromRgb(232, 224, 213);
                SettingsThemeChartBg = Color.FromRgb(245, 241, 236);
                SettingsThemeBorderCol = Color.FromRgb(217, 207, 196);
                SettingsThemeText = Color.FromRgb(45, 34, 24);
                SettingsThemeTextMuted = Color.FromRgb(122, 106, 90);
                SettingsThemeButtonBg = Color.FromRgb(139, 101, 66);
                SettingsThemeButtonText = Color.FromRgb(255, 255, 255);
                SettingsThemeSchemaBg = Color.FromRgb(212, 192, 168);
                SettingsThemeTabText = Color.FromRgb(102, 85, 68);
                SettingsCheckBoxText = Color.FromRgb(45, 34, 24);
                SettingsThemePresetBg = Color.FromRgb(232, 224, 213);
                SettingsThemePresetText = Color.FromRgb(45, 34, 24);
                PresetLabelText = Color.FromRgb(45, 34, 24);
                ListItemText = Color.FromRgb(45, 34, 24);
                break;
            case 5: // Light 3
                SettingsThemeMainBg = Color.FromRgb(245, 245, 245);
                SettingsThemePanelBg = Color.FromRgb(245, 245, 245);
                SettingsThemeCardBg = Color.FromRgb(224, 224, 224);
                SettingsThemeChartBg = Color.FromRgb(240, 240, 240);
                SettingsThemeBorderCol = Color.FromRgb(187, 187, 187);
                SettingsThemeText = Color.FromRgb(34, 34, 34);
                SettingsThemeTextMuted = Color.FromRgb(119, 119, 119);
                SettingsThemeButtonBg = Color.FromRgb(136, 136, 136);
                SettingsThemeButtonText = Color.FromRgb(255, 255, 255);
                SettingsThemeSchemaBg = Color.FromRgb(187, 187, 187);
                SettingsThemeTabText = Color.FromRgb(85, 85, 85);
                SettingsCheckBoxText = Color.FromRgb(34, 34, 34);
                SettingsThemePresetBg = Color.FromRgb(224, 224, 224);
                SettingsThemePresetText = Color.FromRgb(34, 34, 34);
                PresetLabelText = Color.FromRgb(34, 34, 34);
                ListItemText = Color.FromRgb(34, 34, 34);
                break;
        }

        // Light schemes use the card background for the list hover and list-box backgrounds, while
        // dark schemes use the panel background. Selected and unselected text always copy the main
        // text colour.
        if (isLight) // Light
        {
            ListItemUnselectedText = SettingsThemeText;
            ListItemHoverBg = SettingsThemeCardBg;
            ListItemSelectedBg = SettingsThemeBorderCol;
            ListItemSelectedText = SettingsThemeText;
            ListBoxBg = SettingsThemeCardBg;
        }
        else
        {
            ListItemUnselectedText = SettingsThemeText;
            ListItemHoverBg = SettingsThemePanelBg;
            ListItemSelectedBg = SettingsThemeBorderCol;
            ListItemSelectedText = SettingsThemeText;
            ListBoxBg = SettingsThemePanelBg;
        }

        // Apply to global resources dynamically
        ApplySettingsFullTheme();

        // These notices are raised only after every colour is assigned and the global resources
        // are updated, so bindings never read a half-applied scheme.
        OnPropertyChanged(nameof(SettingsThemeMainBg));
        OnPropertyChanged(nameof(SettingsThemePanelBg));
        OnPropertyChanged(nameof(SettingsThemeCardBg));
        OnPropertyChanged(nameof(SettingsThemeChartBg));
        OnPropertyChanged(nameof(SettingsThemeBorderCol));
        OnPropertyChanged(nameof(SettingsThemeText));
        OnPropertyChanged(nameof(SettingsThemeTextMuted));
        OnPropertyChanged(nameof(SettingsThemeButtonBg));
        OnPropertyChanged(nameof(SettingsThemeButtonText));
        OnPropertyChanged(nameof(SettingsThemeSchemaBg));
        OnPropertyChanged(nameof(SettingsThemeTabText));
        OnPropertyChanged(nameof(SettingsCheckBoxText));
        OnPropertyChanged(nameof(SettingsThemePresetBg));
        OnPropertyChanged(nameof(SettingsThemePresetText));
        OnPropertyChanged(nameof(PresetLabelText));
        OnPropertyChanged(nameof(ListItemText));
        OnPropertyChanged(nameof(ListItemUnselectedText));
        OnPropertyChanged(nameof(ListItemHoverBg));
        OnPropertyChanged(nameof(ListItemSelectedBg));
        OnPropertyChanged(nameof(ListItemSelectedText));
        OnPropertyChanged(nameof(ListBoxBg));
        // Saving comes last so the stored settings hold the fully applied scheme.
        SaveSettings();
    }

    // Chart recording
    public bool IsChartRecording
    {
        get => _isChartRecording;
        set
        {
            // SetpointsInReadingsVisible depends on this flag, so it is re-notified only when the
            // value actually changes.
            if (SetProperty(ref _isChartRecording, value))
                OnPropertyChanged(nameof(SetpointsInReadingsVisible));
        }
    }

    // Window Mode
    public string WindowMode
    {
        get => _windowMode;
        // Every assignment applies the mode and saves, even if the same mode is set again.
        set { SetProperty(ref _windowMode, value); ApplyWindowMode(value); SaveSettings(); }
    }

    /// <summary>
    /// These position setters write straight into the settings object without notifying or saving,
    /// so they persist only when some later SaveSettings call runs. FloatOverlayX/Y below instead
    /// save on each change.
    /// </summary>
    public double WindowLeft { get => _settings.WindowLeft; set => _settings.WindowLeft = value; }
    public double WindowTop { get => _settings.WindowTop; set => _settings.WindowTop = value; }
    public double FloatLeft { get => _settings.FloatLeft; set => _settings.FloatLeft = value; }
    public double FloatTop { get => _settings.FloatTop; set => _settings.FloatTop = value; }
    public double FloatOverlayX { get => _settings.FloatOverlayX; set { _settings.FloatOverlayX = value; SaveSettings(); } }
    public double FloatOverlayY { get => _settings.FloatOverlayY; set { _settings.FloatOverlayY = value; SaveSettings(); } }

    public bool IsWindowCompact
    {
        get => _windowMode == "compact";
        // Setting false does not change the mode. The notice is still raised so a radio-style
        // binding re-reads the real state from WindowMode.
        set { if (value) WindowMode = "compact"; OnPropertyChanged(nameof(IsWindowCompact)); }
    }

    public bool IsWindowNarrow
    {
        get => _windowMode == "narrow";
        set { if (value) WindowMode = "narrow"; OnPropertyChanged(nameof(IsWindowNarrow)); }
    }

    // Presets expand/collapse
    public bool PresetsExpanded
    {
        get => _presetsExpanded;
        set { SetProperty(ref _presetsExpanded, value); OnPropertyChanged(nameof(PresetsToggleGlyph)); }
    }
    public string PresetsToggleGlyph => _presetsExpanded ? "▼" : "►";

    // Presets placement in the main layout
    public bool ShowPresetsInMain
    {
        get => _showPresetsInMain;
        // Both derived flags depend on this value and on PresetsPosition, so both are re-notified
        // from either setter.
        set { SetProperty(ref _showPresetsInMain, value); OnPropertyChanged(nameof(PresetsAtTop)); OnPropertyChanged(nameof(PresetsAtBottom)); SaveSettings(); }
    }

    public string PresetsPosition
    {
        get => _presetsPosition;
        set { SetProperty(ref _presetsPosition, value); OnPropertyChanged(nameof(PresetsAtTop)); OnPropertyChanged(nameof(PresetsAtBottom)); SaveSettings(); }
    }

    /// <summary>
    /// The string comparisons are exact and case-sensitive, so any position other than "Top" or
    /// "Bottom" shows the presets in neither place.
    /// </summary>
    public bool PresetsAtTop    => _presetsPosition == "Top"  && _showPresetsInMain;
    public bool PresetsAtBottom => _presetsPosition == "Bottom" && _showPresetsInMain;

    // --- MIN/MAX indicator ---

    public bool ShowMinMaxIndicator
    {
        get => _showMinMaxIndicator;
        // Turning the indicator off also clears ShowMinMax. Turning it on leaves ShowMinMax as it
        // was.
        set { SetProperty(ref _showMinMaxIndicator, value); if (!value) ShowMinMax = false; SaveSettings(); }
    }

    public bool ShowMinMaxLive { get => _showMinMaxLive; set { SetProperty(ref _showMinMaxLive, value); SaveSettings(); } }

    public bool RememberLastUsage { get => _rememberLastUsage; set { SetProperty(ref _rememberLastUsage, value); SaveSettings(); } }

    public bool ShowSetpointsInReadings
    {
        get => _showSetpointsInReadings;
        set
        {
            // Saves only when the value changed, unlike most setters in this file, which save
            // unconditionally.
            if (SetProperty(ref _showSetpointsInReadings, value))
            {
                OnPropertyChanged(nameof(SetpointsInReadingsVisible));
                SaveSettings();
            }
        }
    }
    /// <summary>
    /// True only while readings are being recorded. For example, ShowSetpointsInReadings = true
    /// with IsChartRecording = false gives false.
    /// </summary>
    public bool SetpointsInReadingsVisible => ShowSetpointsInReadings && IsChartRecording;

    // --- Power Panel ---
    public bool ShowPowerPanel
    {
        get => _showPowerPanel;
        set { SetProperty(ref _showPowerPanel, value); OnPropertyChanged(nameof(PowerColWidth)); OnPropertyChanged(nameof(SpacerColWidth)); SaveSettings(); }
    }
    /// <summary>
    /// A star width lets the power column take the remaining space, and width 0 collapses it. The
    /// 8-pixel spacer column collapses with it.
    /// </summary>
    public GridLength PowerColWidth => _showPowerPanel ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    public GridLength SpacerColWidth => _showPowerPanel ? new GridLength(8) : new GridLength(0);

    // --- Chart Y-axis ---
    public bool ChartYBelowZero
    {
        get => _chartYBelowZero;
        set { SetProperty(ref _chartYBelowZero, value); OnPropertyChanged(nameof(ChartMinY)); SaveSettings(); }
    }
    /// <summary>
    /// With the option on, the axis starts slightly below zero at -0.2 instead of exactly 0.
    /// </summary>
    public double ChartMinY => _chartYBelowZero ? -0.2 : 0.0;

    public double ChartMaxVoltage
    {
        get => _chartMaxVoltage;
        // The setter is private, so the value is written only by UpdateChartVoltageScale.
        private set => SetProperty(ref _chartMaxVoltage, value);
    }

    /// <summary>
    /// Picks the first entry of VoltageAxisSteps that covers both the setpoint with 25 % headroom
    /// and the larger of set and actual voltage. The list must be non-empty and ascending for the
    /// break to find the smallest such step. Example: set 10 V and actual 9.5 V give a target of
    /// 12.5. If the first step at or above 12.5 is 15, ChartMaxVoltage becomes 15 / 20 = 0.75.
    /// </summary>
    private void UpdateChartVoltageScale()
    {
        double setV = SetVoltage;
        double actV = ActualVoltage;
        double maxV = Math.Max(setV, actV);

        // Ideal value = SetVoltage * 1.25; default 6 V if not yet set
        double idealMax = setV > 0 ? setV * 1.25 : 6.0;

        // Steps in coarser units so the Y-axis scales less often
        double[] steps = VoltageAxisSteps;

        // Smallest step >= idealMax, but also smallest step >= actualVoltage (max dominant)
        double scaleMax = steps[0];
        foreach (double s in steps)
        {
            // Math.Max(idealMax, maxV) is recomputed on each pass, and its value does not change
            // inside the loop.
            if (s >= Math.Max(idealMax, maxV)) { scaleMax = s; break; }
        }

        // Guarantee: when no step reaches the target, the setpoint with its headroom and the
        // actual voltage plus 10 % are covered
        if (scaleMax < Math.Max(idealMax, actV))
            scaleMax = Math.Max(idealMax, actV * 1.1);

        // Internal rendering uses scaleMax/20
        double chartYMax = scaleMax / 20.0;
        // Differences of 0.01 or less are ignored, so small voltage jitter does not trigger
        // repeated property-change notices and chart rescaling.
        if (Math.Abs(chartYMax - ChartMaxVoltage) > 0.01)
            ChartMaxVoltage = chartYMax;
    }

    // --- Transparent Chart Background ---
    public bool TransparentChartBg
    {
        get => _transparentChartBg;
        set { SetProperty(ref _transparentChartBg, value); OnPropertyChanged(nameof(ChartBackgroundBrush)); SaveSettings(); }
    }
    /// <summary>Chart background: dynamic SolidColorBrush (live theme update) or Transparent when enabled.</summary>
    public Brush ChartBackgroundBrush
    {
        get
        {
            // A transparent background takes priority over every theme colour.
            if (_transparentChartBg) return Brushes.Transparent;
            // Returning the brush instance held in the main window's resources lets the chart
            // follow later theme changes in place. A fresh brush from ThemeChartBg is only a
            // snapshot, used when there is no main window or the resource is not a
            // SolidColorBrush.
            if (Application.Current?.MainWindow is MainWindow mw
                && mw.Resources["ThemeChartBg"] is SolidColorBrush brush)
                return brush;
            return new SolidColorBrush(ThemeChartBg);
        }
    }

    // --- OVP: Overvoltage Protection ---
    public bool OvpEnabled
    {
        get => _ovpEnabled;
        set { SetProperty(ref _ovpEnabled, value); OnPropertyChanged(nameof(OvpTooltip)); OnPropertyChanged(nameof(OvpIconVisible)); SaveSettings(); }
    }

    public double OvpLimit
    {
        get => _ovpLimit;
        // The discard starts the device update without awaiting it, after the value is saved. The
        // setter returns before the device has been updated.
        set { SetProperty(ref _ovpLimit, value); OnPropertyChanged(nameof(OvpTooltip)); SaveSettings(); _ = SendOvpLimitAsync(); }
    }

    // --- OCP: Overcurrent Protection ---
    public bool OcpEnabled
    {
        get => _ocpEnabled;
        set { SetProperty(ref _ocpEnabled, value); OnPropertyChanged(nameof(OcpTooltip)); OnPropertyChanged(nameof(OcpIconVisible)); SaveSettings(); }
    }

    // ---- Lock button + OVP/OCP visibility ----
    public bool OvpIconVisible  => IsConnected && OvpEnabled && !IsAnyRiden;
    /// <summary>
    /// The OVP and OCP icons need a connection and the option enabled, and they are never shown
    /// while IsAnyRiden is true.
    /// </summary>
    public bool OcpIconVisible  => IsConnected && OcpEnabled && !IsAnyRiden;
    public bool LockButtonVisible => !IsAnyRiden;

    // ---- Lock Mode During Run ----
    public bool AllowVoltageAdjustDuringRun
    {
        get => _allowVoltageAdjustDuringRun;
        set { SetProperty(ref _allowVoltageAdjustDuringRun, value); OnPropertyChanged(nameof(VoltageButtonsEnabled)); SaveSettings(); }
    }
    public bool AllowCurrentAdjustDuringRun
    {
        get => _allowCurrentAdjustDuringRun;
        set { SetProperty(ref _allowCurrentAdjustDuringRun, value); OnPropertyChanged(nameof(CurrentButtonsEnabled)); SaveSettings(); }
    }
    /// <summary>
    /// The buttons work only with a valid licence. With output off they are enabled. With output on
    /// they are enabled only if adjusting during a run is allowed, so licence valid, output on and
    /// adjust not allowed gives false.
    /// </summary>
    public bool VoltageButtonsEnabled => IsLicenseValid && (!IsOutputOn || _allowVoltageAdjustDuringRun);
    public bool CurrentButtonsEnabled => IsLicenseValid && (!IsOutputOn || _allowCurrentAdjustDuringRun);

    public double OcpLimit
    {
        get => _ocpLimit;
        set { SetProperty(ref _ocpLimit, value); OnPropertyChanged(nameof(OcpTooltip)); SaveSettings(); _ = SendOcpLimitAsync(); }
    }

    /// <summary>
    /// The limit is always shown with three decimals, so 12.5 appears as "12.500" inside the
    /// localized template.
    /// </summary>
    public string OvpTooltip => _ovpEnabled
        ? string.Format(Lang["TIP_OVP_ENABLED"], _ovpLimit.ToString("F3"))
        : Lang["TIP_OVP_DISABLED"];
    public string OcpTooltip => _ocpEnabled
        ? string.Format(Lang["TIP_OCP_ENABLED"], _ocpLimit.ToString("F3"))
        : Lang["TIP_OCP_DISABLED"];

    // OVP/OCP input fields in popup
    public string OvpLimitInput
    {
        // This raw text is kept separately from OvpLimit and is not parsed here, so typing alone
        // does not change the limit or reach the device.
        get => _ovpLimitInput;
        set => SetProperty(ref _ovpLimitInput, value);
    }
    public string OcpLimitInput
    {
        get => _ocpLimitInput;
        set => SetProperty(ref _ocpLimitInput, value);
    }

    // --- Soft Limiter (App-side only, clamps setpoints before sending) ---
    public bool SoftVoltageLimitEnabled
    {
        get => _softVoltageLimitEnabled;
        set { SetProperty(ref _softVoltageLimitEnabled, value); ApplySoftLimitsToSetpoints(); SaveSettings(); }
    }

    public double SoftVoltageLimit
    {
        get => _softVoltageLimit;
        // Negative limits are stored as 0, so -1 becomes 0. Any setpoint above 0 is then clamped
        // to 0 while the limit is enabled.
        set { SetProperty(ref _softVoltageLimit, Math.Max(0, value)); ApplySoftLimitsToSetpoints(); SaveSettings(); }
    }

    public string SoftVoltageLimitInput
    {
        get => _softVoltageLimitInput;
        set => SetProperty(ref _softVoltageLimitInput, value);
    }

    public bool SoftCurrentLimitEnabled
    {
        get => _softCurrentLimitEnabled;
        set { SetProperty(ref _softCurrentLimitEnabled, value); ApplySoftLimitsToSetpoints(); SaveSettings(); }
    }

    public double SoftCurrentLimit
    {
        get => _softCurrentLimit;
        set { SetProperty(ref _softCurrentLimit, Math.Max(0, value)); ApplySoftLimitsToSetpoints(); SaveSettings(); }
    }

    public string SoftCurrentLimitInput
    {
        get => _softCurrentLimitInput;
        set => SetProperty(ref _softCurrentLimitInput, value);
    }

    /// <summary>
    /// Only lowers values, and only while the cap is enabled. With a cap of 12, 15 becomes 12 and
    /// 10 stays 10. Values below the cap are never raised.
    /// </summary>
    private double ClampToSoftVoltage(double v)
    {
        if (_softVoltageLimitEnabled && v > _softVoltageLimit) return _softVoltageLimit;
        return v;
    }
    private double ClampToSoftCurrent(double i)
    {
        if (_softCurrentLimitEnabled && i > _softCurrentLimit) return _softCurrentLimit;
        return i;
    }

    /// <summary>Clamps the current SetPoints to the active software caps and writes them back to the UI and device.</summary>
    private async void ApplySoftLimitsToSetpoints()
    {
        // Setpoints are only ever reduced here. Disabling a cap or raising its limit leaves the
        // current setpoint unchanged.
        double newV = ClampToSoftVoltage(SetVoltage);
        if (newV < SetVoltage)
        {
            SetVoltage = newV;
            // The input text is rewritten with VoltageFormat so the edit box shows the clamped
            // value rather than the user's old text.
            SetVoltageInput = SetVoltage.ToString(VoltageFormat);
            // The device is sent the clamped value only while connected. Otherwise only the UI
            // value changes. A device error is shown in a message box, as for OVP/OCP.
            if (IsConnected)
                try { await _quaratorService.SetVoltageAsync(SetVoltage); }
                catch (Exception ex) { MessageBox.Show("Soft limit error: " + ex.Message, ".: K0R@Dus :."); }
        }
        // Current is checked after the voltage has been awaited, so the two device writes happen
        // one after the other, never at the same time.
        double newI = ClampToSoftCurrent(SetCurrent);
        if (newI < SetCurrent)
        {
            SetCurrent = newI;
            SetCurrentInput = SetCurrent.ToString(CurrentFormat);
            if (IsConnected)
                try { await _quaratorService.SetCurrentAsync(SetCurrent); }
                catch (Exception ex) { MessageBox.Show("Soft limit error: " + ex.Message, ".: K0R@Dus :."); }
        }
    }

    // --- Chart Tooltip ---
    public bool ShowChartTooltip { get => _showChartTooltip; set { SetProperty(ref _showChartTooltip, value); SaveSettings(); } }

    public bool ShowTooltipCurrent { get => _showTooltipCurrent; set { SetProperty(ref _showTooltipCurrent, value); SaveSettings(); } }

    public bool ShowTooltipVoltage { get => _showTooltipVoltage; set { SetProperty(ref _showTooltipVoltage, value); SaveSettings(); } }

    public bool ShowTooltipPower { get => _showTooltipPower; set { SetProperty(ref _showTooltipPower, value); SaveSettings(); } }

    public bool ShowXAxisLabels { get => _showXAxisLabels; set { SetProperty(ref _showXAxisLabels, value); SaveSettings(); } }

    public bool ShowLeftAxis 
    { 
        get => _showLeftAxis; 
        set 
        { 
            SetProperty(ref _showLeftAxis, value);
            // The null-conditional call does nothing when no chart-style callback has been
            // assigned, but the value is still stored and saved.
            UpdateChartStyleAction?.Invoke();
            SaveSettings(); 
        } 
    }

    /// <summary>
    /// x is a position within the visible window, and it is turned into an absolute sample number
    /// so labels stay fixed to their samples as the chart scrolls. Example: 250 samples added, 100
    /// visible, x = 40 and step 10 give sample 190. 190 % 10 is 0, so with a 500 ms interval the
    /// label is "95s". At x = 41 it is empty.
    /// </summary>
    public Func<double, string> XFormatter => x =>
    {
        // Clamping to at least 1 keeps the modulo valid when the grid step is 0 or negative.
        int stepX = Math.Max(1, _gridStepX);
        int totalAbsolute = TotalSamplesAdded - _chartCount + (int)Math.Round(x);
        if (totalAbsolute % stepX != 0) return "";
        double timeSec = totalAbsolute * (_chartIntervalMs / 1000.0);
        return $"{timeSec:F0}s";
    };

    /// <summary>Step between X-axis labels (1 = every sample, 10 = every 10th sample).</summary>
    public int GridStepX
    {
        get => _gridStepX;
        // Notifying XFormatter makes bindings fetch the formatter again, so existing labels are
        // recomputed with the new step.
        set { SetProperty(ref _gridStepX, value); OnPropertyChanged(nameof(XFormatter)); SaveSettings(); }
    }

    // --- Settings Panel ---
    /// <summary>
    /// Panel visibility is not saved, unlike most options here.
    /// </summary>
    public bool SettingsPanelVisible { get => _settingsPanelVisible; set { SetProperty(ref _settingsPanelVisible, value); OnPropertyChanged(nameof(SettingsPanelWidth)); OnPropertyChanged(nameof(ToggleSettingsGlyph)); } }
    /// <summary>
    /// The panel is 280 pixels wide when visible and collapses to zero width when hidden.
    /// </summary>
    public GridLength SettingsPanelWidth => _settingsPanelVisible ? new GridLength(280) : new GridLength(0);
    public string ToggleSettingsGlyph => _settingsPanelVisible ? "\uE76D" : "\uE76C";

    // --- Chart ---
    private int _chartIndex;
    private double _chartMaxCurrent;
    private double _chartMaxPower;
    private double _chartMinVoltage;

    /// <summary>
    /// These return the live chart arrays themselves, not copies, so readers see later writes to
    /// them.
    /// </summary>
    public double[] ChartCurrentData => _chartCurrent;
    public double[] ChartVoltageScaled => _chartVoltage;
    public double[] ChartVoltageOriginal => _chartVoltageOrig;
    public int ChartCount => _chartCount;
    /// <summary>
    /// This running total of all samples ever added anchors XFormatter's absolute sample numbers.
    /// It only changes inside this class.
    /// </summary>
    public int TotalSamplesAdded { get; private set; }

    // --- Info Overlay ---
    public bool ShowInfoOverlay { get => _showInfoOverlay; set => SetProperty(ref _showInfoOverlay, value); }

    // --- Commands ---
    public RelayCommand ConnectCommand { get; }
    public RelayCommand RefreshPortsCommand { get; }
    public RelayCommand RefreshVoiceMicsCommand { get; }
    public RelayCommand ToggleVoiceMuteCommand { get; }
    public RelayCommand ClearVoiceDebugLogCommand { get; }
    public RelayCommand DownloadVoiceModelCommand { get; }
    public RelayCommand DownloadVoiceModelEnCommand { get; }
    public RelayCommand ToggleOutputCommand { get; }
    public RelayCommand<QuickPreset> ApplyPresetCommand { get; }
    public RelayCommand IncreaseVoltageCommand { get; }
    public RelayCommand DecreaseVoltageCommand { get; }
    public RelayCommand IncreaseCurrentCommand { get; }
    public RelayCommand DecreaseCurrentCommand { get; }
    public RelayCommand ShowInfoCommand { get; }
    public RelayCommand ToggleSettingsCommand { get; }
    public RelayCommand TogglePresetsCommand { get; }
    public RelayCommand CloseInfoCommand { get; }
    public RelayCommand ReadNetworkSettingsCommand { get; }
    public RelayCommand ApplyNetworkSettingsCommand { get; }
}
