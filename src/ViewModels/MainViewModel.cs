/*
 * Holds the bindable state of a bench power-supply front end: protection flags, panel lock,
 * connection and output state, set and measured values, min/max capture, alert sounds, and
 * voice-command settings. Setters raise change notifications for the derived texts, colors and
 * tooltips, so the view refreshes values that are computed on read. Output and connection changes
 * drive chart recording. Output-on resets counters and min/max trackers and starts recording.
 * Output-off or a disconnect stops recording and freezes the min/max texts. Device calls go
 * through _quaratorService, and most setting changes end in SaveSettings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Garreno.Obs;
using BRAVINO.MVVM;
using BRAVINO.Models;
using BRAVINO.Services;
using NAudio.Wave;

namespace BRAVINO.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Backing flags for the protection indicators; each setter also notifies the matching icon
    /// color.
    /// </summary>
    private bool _ovpActive;
    private bool _ocpActive;
    /// <summary>
    /// OvpIconColor is notified on every set, not only when the flag actually changes.
    /// </summary>
    public bool OvpActive
    {
        get => _ovpActive;
        set { SetProperty(ref _ovpActive, value); OnPropertyChanged(nameof(OvpIconColor)); }
    }

    public bool OcpActive
    {
        get => _ocpActive;
        set { SetProperty(ref _ocpActive, value); OnPropertyChanged(nameof(OcpIconColor)); }
    }

    public RelayCommand ToggleOvpCommand { get; }
    public RelayCommand ToggleOcpCommand { get; }

    /// <summary>
    /// Active protection shows yellow; inactive shows a mid grey (0x77 on each channel).
    /// </summary>
    public Color OvpIconColor => OvpActive ? Colors.Yellow : Color.FromArgb(255, 0x77, 0x77, 0x77);
    public Color OcpIconColor => OcpActive ? Colors.Yellow : Color.FromArgb(255, 0x77, 0x77, 0x77);
    private bool _isPanelLocked;
    public bool IsPanelLocked
    {
        get => _isPanelLocked;
        // Notifies the icon and tooltip too, because both are computed from this flag on read.
        set { SetProperty(ref _isPanelLocked, value); OnPropertyChanged(nameof(PanelLockIcon)); OnPropertyChanged(nameof(PanelLockTooltip)); }        
    }

    public string PanelLockIcon => IsPanelLocked ? "🔒" : "🔓";
    public string PanelLockTooltip => IsPanelLocked
        ? Lang["TIP_PANEL_LOCK_LOCKED"]
        : Lang["TIP_PANEL_LOCK_UNLOCKED"];
    public RelayCommand TogglePanelLockCommand { get; }
    public RelayCommand ToggleRidenRangeCommand { get; }

    /// <summary>
    /// Sends the inverted lock state to the device and stores it only after the call succeeds. On
    /// an exception, a message box shows the error and IsPanelLocked keeps its old value.
    /// </summary>
    private async Task TogglePanelLockAsync()
    {
        var newLock = !IsPanelLocked;
        try { await _quaratorService.SetPanelLockAsync(newLock); IsPanelLocked = newLock; }
        catch (Exception ex) { MessageBox.Show("Panel lock error: " + ex.Message, ".: K0R@Dus :."); }
    }

    /// <summary>
    /// Volatile so that writes made here are visible to other threads without a lock. It is raised
    /// for the whole range-change exchange.
    /// </summary>
    private volatile bool _pollSuppressed;
    private volatile bool _connecting;
    private DispatcherTimer? _settingsSaveTimer;
    private bool _settingsPending;
    /// <summary>
    /// _chartCount and _lastChartSampleTick are reset when output turns on, so a new recording
    /// starts from zero.
    /// </summary>
    private Task _licenseInitTask;
    private int _chartCount;
    private long _lastChartSampleTick;

    /// Toggles the Riden RD6012P current range between 6A (×10000) and 12A (×1000).
    private async Task ToggleRidenRangeAsync()
    {
        // Range switching exists only on the Modbus service. With any other service, the method
        // returns without doing anything.
        if (_quaratorService is not Services.ModbusService ms) return;
        var newRange6A = !_ridenCurrentRange6A;
        // The flag is cleared in finally, so it drops again after success, a false result, or an
        // exception.
        _pollSuppressed = true;
        try
        {
            // Local state flips only when the device confirms. A false result is logged and leaves
            // every range-dependent value as it was.
            if (await ms.SetCurrentRangeAsync(newRange6A))
            {
                _ridenCurrentRange6A = newRange6A;
                // Every property whose format, limit or label depends on the range is re-notified,
                // so the view re-reads it with the new scale.
                OnPropertyChanged(nameof(RidenCurrentRange6A));
                OnPropertyChanged(nameof(RidenCurrentRange12A));
                OnPropertyChanged(nameof(RidenRangeText));
                OnPropertyChanged(nameof(RidenRangeTooltip));
                OnPropertyChanged(nameof(RidenRangeColor));
                OnPropertyChanged(nameof(CurrentFormat));
                OnPropertyChanged(nameof(SetCurrentText));
                OnPropertyChanged(nameof(MaxCurrent));
                OnPropertyChanged(nameof(ActualCurrentText));
                // Read back set current in new range to sync display
                var (_, setI) = await _quaratorService.ReadSetValuesAsync();
                // Assigning SetCurrent re-rounds to the new precision. For example, 1.23456
                // becomes 1.2346 in the 6A range on an RD6012P, but 1.235 in the 12A range. If the
                // device returns no value, the current setpoint is only reformatted.
                if (setI.HasValue) { SetCurrent = setI.Value; SetCurrentInput = SetCurrent.ToString(CurrentFormat); }
                else SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                // Raised explicitly because SetProperty stays silent when the new text equals the
                // old one.
                OnPropertyChanged(nameof(SetCurrentInput));
                // Persists the chosen range along with the other settings.
                SaveSettings();
                LogService.Write($"[MainViewModel] Riden range toggled → {(newRange6A ? "6A (÷10000)" : "12A (÷1000)")}");
            }
            else
                LogService.WriteError("[MainViewModel] ToggleRidenRangeAsync: SetCurrentRangeAsync returned false (all retries failed)", null);
        }
        catch (Exception ex) { LogService.WriteError("[MainViewModel] ToggleRidenRangeAsync error: " + ex.Message, ex); }
        finally { _pollSuppressed = false; }
    }

    /// <summary>
    /// Hooks the view assigns so the view model can redraw, clear or restyle the chart. Every call
    /// site uses ?.Invoke, so they may stay null.
    /// </summary>
    public Action? RefreshChart { get; set; }
    public Action? ClearChartAction { get; set; }
    public Action? UpdateChartStyleAction { get; set; }

    private bool _isConnected;
    private bool _connectionError;
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            // The error flag is cleared on every assignment. The dependent status notifications
            // below fire only when the connected state actually changes.
            _connectionError = false;
            if (SetProperty(ref _isConnected, value))
            {
                if (!value)
                {
                    // A disconnect during recording ends the recording the same way a manual stop
                    // does.
                    if (IsChartRecording)
                    {
                        IsChartRecording = false;
                        // Freeze Min/Max exactly like manual Stop
                        if (_minCurrent != double.MaxValue && _showMinMaxIndicator)
                        {
                            MinCurrentText = _minCurrent.ToString("F3") + " A";
                            MaxCurrentText = _maxCurrent.ToString("F3") + " A";
                            if (_minPower != double.MaxValue)
                            {
                                // Power at 100 W or above gets one decimal, below that two. For
                                // example, 123.456 gives "123.5 W" and 45.678 gives "45.68 W".
                                MinPowerText = (_minPower >= 100 ? _minPower.ToString("F1") : _minPower.ToString("F2")) + " W";
                                MaxPowerText = (_maxPower >= 100 ? _maxPower.ToString("F1") : _maxPower.ToString("F2")) + " W";
                            }
                            ShowMinMax = true;
                        }
                    }
                    // Forces the output state off. If the output was on, this runs the output-off
                    // branch of IsOutputOn, which changes button texts and command availability.
                    IsOutputOn = false;
                }
                OnPropertyChanged(nameof(ConnectionStatusText));
                OnPropertyChanged(nameof(ConnectionStatusColor));
                OnPropertyChanged(nameof(ConnectButtonText));
                OnPropertyChanged(nameof(InputIsLocked));
                OnPropertyChanged(nameof(NetworkSettingsVisible));
                OnPropertyChanged(nameof(OvpIconVisible));
                OnPropertyChanged(nameof(OcpIconVisible));
                OnPropertyChanged(nameof(DeviceStatusText));
                OnPropertyChanged(nameof(ProtectionEnabled));
                OnPropertyChanged(nameof(PanelLockEnabled));
                OnPropertyChanged(nameof(IsRD6012P));
                OnPropertyChanged(nameof(IsConnectedRidenPrecision));
                OnPropertyChanged(nameof(LockButtonVisible));
                OnPropertyChanged(nameof(RidenRangeText));
                OnPropertyChanged(nameof(RidenRangeColor));
                // Range-toggle availability depends on the connection, so the command is asked to
                // re-evaluate.
                ToggleRidenRangeCommand?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ShowVoiceMuteButton));
                // Voice service lifecycle managed here.
                // If unexpected disconnect (timeout), on reconnect IsConnected is set to true
                // so we get back into this branch and restart the service.
                // No timer needed — _voiceEnabled flag persists through disconnect.
                if (value && _voiceEnabled) StartVoiceService();
                // On disconnect, the running voice service is stopped and mute is cleared through
                // the property, so the mute tooltip updates.
                if (!value && _voiceService != null) { StopVoiceService(); VoiceMuted = false; }
            }
        }
    }

    public string DeviceInfo
    {
        get => _deviceInfo;
        // The status text embeds the device info, so it is refreshed when the info changes.
        set { if (SetProperty(ref _deviceInfo, value)) OnPropertyChanged(nameof(DeviceStatusText)); }
    }

    /// <summary>Device label for UI: Modbus devices append the input voltage.</summary>
    public string DeviceStatusText
    {
        // Disconnected returns the localized label. A Modbus device with empty info returns "". A
        // Modbus device with info returns "info | Input: 12.34 V". Any other service returns the
        // info as is.
        get
        {
            if (!IsConnected)
                return Lang["STATUS_DISCONNECTED"];
            if (_quaratorService is Services.ModbusService)
            {
                if (string.IsNullOrEmpty(_deviceInfo))
                    return "";
                return _deviceInfo + " | " + InputVoltageText;
            }
            return _deviceInfo;
        }
    }
    public LangService Lang => LangService.Instance;

    public LangService.LangEntry SelectedLanguage
    {
        // Returns null when no available entry has the current code. The setter ignores a null
        // selection.
        get => AvailableLanguages.FirstOrDefault(e => e.Code == _language);
        set { if (value != null) SetLanguage(value.Code); }
    }

    /// <summary>
    /// Does nothing when the code is unchanged. Otherwise it loads the language, re-notifies every
    /// text built from Lang so the view picks up the new strings, and saves.
    /// </summary>
    private void SetLanguage(string lang)
    {
        if (_language == lang) return;
        _language = lang;
        LangService.Instance.Load(lang);
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(ConnectionStatusText));
        OnPropertyChanged(nameof(DeviceStatusText));
        OnPropertyChanged(nameof(ConnectButtonText));
        OnPropertyChanged(nameof(OutputButtonText));
        OnPropertyChanged(nameof(PanelLockTooltip));
        OnPropertyChanged(nameof(ConnectButtonTooltip));
        OnPropertyChanged(nameof(OvpTooltip));
        OnPropertyChanged(nameof(OcpTooltip));
        OnPropertyChanged(nameof(UpdateBellTooltip));
        OnPropertyChanged(nameof(VoiceMuteTooltip));
        OnPropertyChanged(nameof(RidenRangeTooltip));
        SaveSettings();
    }

    private bool _isLanguageExpanded;
    public bool IsLanguageExpanded
    {
        get => _isLanguageExpanded;
        set => SetProperty(ref _isLanguageExpanded, value);
    }

    private bool _isComPortExpanded;
    public bool IsComPortExpanded
    {
        get => _isComPortExpanded;
        set => SetProperty(ref _isComPortExpanded, value);
    }

    /// <summary>
    /// Precedence is error first, then connected, then disconnected.
    /// </summary>
    public string ConnectionStatusText => _connectionError
        ? Lang["STATUS_ERROR"]
        : IsConnected ? Lang["STATUS_CONNECTED"] : Lang["STATUS_DISCONNECTED"];

    public string ConnectButtonText => IsConnected
        ? Lang["BTN_DISCONNECT"] : Lang["BTN_CONNECT"];

    /// <summary>
    /// A new brush is built on every read: orange-red for error, green for connected, red for
    /// disconnected.
    /// </summary>
    public Brush ConnectionStatusColor => _connectionError ? new SolidColorBrush(Color.FromRgb(0xFF, 0x44, 0x22)) // red when error
    : IsConnected ? new SolidColorBrush(Color.FromRgb(0x44, 0xDD, 0x44)) // green when connected
    : new SolidColorBrush(Color.FromRgb(0xDD, 0x44, 0x44));  // red when disconnected

    private bool _isOutputOn;
    public bool IsOutputOn
    {
        get => _isOutputOn;
        set
        {
            // All notifications and recording changes below happen only on an actual change, so
            // setting the same state twice does not restart a recording.
            if (SetProperty(ref _isOutputOn, value))
            {
                OnPropertyChanged(nameof(OutputButtonText));
                OnPropertyChanged(nameof(OutputButtonColor));
                OnPropertyChanged(nameof(InputIsLocked));
                OnPropertyChanged(nameof(ConnectButtonTooltip));
                OnPropertyChanged(nameof(VoltageButtonsEnabled));
                OnPropertyChanged(nameof(CurrentButtonsEnabled));
                // CommandManager.InvalidateRequerySuggested makes WPF re-query CanExecute on
                // commands that rely on the requery event. ConnectCommand is raised directly.
                ConnectCommand?.RaiseCanExecuteChanged();
                CommandManager.InvalidateRequerySuggested();
                if (value)
                {
                    // Clear previous chart data so the new recording starts fresh
                    _chartCount = 0;
                    // The sample counter is reset with the chart buffer, so sample indices restart
                    // from zero.
                    TotalSamplesAdded = 0;
                    _lastChartSampleTick = 0; // allow immediate chart append on output-on
                    ClearChartAction?.Invoke();
                    // Min trackers start at double.MaxValue and max trackers at double.MinValue,
                    // so the first sample replaces both. MaxValue left in place later means "no
                    // data yet".
                    _minCurrent = double.MaxValue;
                    _maxCurrent = double.MinValue;
                    _minPower = double.MaxValue;
                    _maxPower = double.MinValue;
                    // Hides the frozen values of the previous run while a new run records.
                    ShowMinMax = false;
                    IsChartRecording = true;
                }
                else
                {
                    // Freeze min/max exactly like manual Stop
                    IsChartRecording = false;
                    // Same freeze logic as on disconnect: formatting runs only if at least one
                    // current sample exists and the min/max indicator is enabled.
                    if (_minCurrent != double.MaxValue && _showMinMaxIndicator)
                    {
                        MinCurrentText = _minCurrent.ToString("F3") + " A";
                        MaxCurrentText = _maxCurrent.ToString("F3") + " A";
                        if (_minPower != double.MaxValue)
                        {
                            MinPowerText = (_minPower >= 100 ? _minPower.ToString("F1") : _minPower.ToString("F2")) + " W";
                            MaxPowerText = (_maxPower >= 100 ? _maxPower.ToString("F1") : _maxPower.ToString("F2")) + " W";
                        }
                        ShowMinMax = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives a hint only while connected with output on. Otherwise it returns null, so no tooltip
    /// is shown.
    /// </summary>
    public string ConnectButtonTooltip => IsConnected && IsOutputOn
        ? Lang["TIP_STOP_BEFORE_DISCONNECT"] : null;

    public string OutputButtonText => IsOutputOn ? Lang["BTN_STOP"] : Lang["BTN_START"];

    public Brush OutputButtonColor => IsOutputOn
        ? new SolidColorBrush(Color.FromRgb(0xCC, 0x22, 0x22))
        : new SolidColorBrush(Color.FromRgb(0x22, 0x88, 0x22));

    /// <summary>
    /// Setpoint inputs are locked exactly while the output is on.
    /// </summary>
    public bool InputIsLocked => IsOutputOn;

    private double _setVoltage;
    public double SetVoltage
    {
        get => _setVoltage;
        set
        {
            // Clamps to [0, MaxVoltage], then rounds to 3 decimals. With MaxVoltage 60, an input
            // of 61.2 becomes 60, -1 becomes 0, and 12.34567 becomes 12.346.
            value = Math.Round(Math.Max(0, Math.Min(MaxVoltage, value)), 3);
            if (SetProperty(ref _setVoltage, value))
            {
                OnPropertyChanged(nameof(SetVoltageText));
                // The chart voltage scale follows the setpoint, so it is refreshed after each real
                // change.
                UpdateChartVoltageScale();
            }
        }
    }

    private double _setCurrent;
    public double SetCurrent
    {
        get => _setCurrent;
        set
        {
            // RD6012P +/-10000 range supports 4 decimal places; round to the active range precision.
            int dp = (IsRD6012P && _ridenCurrentRange6A) ? 4 : 3;
            // Clamps to [0, MaxCurrent] before rounding, so out-of-range input never reaches the
            // field. A negative value becomes 0.
            value = Math.Round(Math.Max(0, Math.Min(MaxCurrent, value)), dp);
            if (SetProperty(ref _setCurrent, value))
                OnPropertyChanged(nameof(SetCurrentText));
        }
    }

    public string SetVoltageText => SetVoltage.ToString(VoltageFormat) + " V";
    public string SetCurrentText => SetCurrent.ToString(CurrentFormat) + " A";

    private double _actualVoltage;
    public double ActualVoltage
    {
        get => _actualVoltage;
        // A changed measured voltage also rescales the chart, like a new setpoint does.
        set { if (SetProperty(ref _actualVoltage, value)) { OnPropertyChanged(nameof(ActualVoltageText)); UpdateChartVoltageScale(); } }
    }

    private double _actualCurrent;
    public double ActualCurrent
    {
        get => _actualCurrent;
        set
        {
            // SetProperty's result is ignored on purpose: the notifications below fire even when
            // the reading repeats.
            SetProperty(ref _actualCurrent, value);
            // Drive ActualCurrentText so UI refreshes every poll.
            OnPropertyChanged(nameof(ActualCurrentText));
            // CurrentFormat is raised on every reading as well, so bindings using it are re-read
            // each poll.
            OnPropertyChanged(nameof(CurrentFormat));
        }
    }

    /// <summary>
    /// Power is computed on read from the stored voltage and current. For example, 12 V × 1.5 A
    /// passes 18 W to the formatter, with "0.00" as the format.
    /// </summary>
    public string ActualPowerText =>
        MeasurementFormatter.Power(_actualVoltage * _actualCurrent, AutoScaleMeasurementUnits, "0.00", PowerReadingDecimalPlaces);
    public string ActualVoltageText =>
        MeasurementFormatter.Voltage(_actualVoltage, VoltageFormat, VoltageReadingDecimalPlaces);
    public string ActualCurrentText =>
        MeasurementFormatter.Current(_actualCurrent, AutoScaleMeasurementUnits, CurrentFormat, CurrentReadingDecimalPlaces);

    private double _inputVoltage;
    public double InputVoltage
    {
        get => _inputVoltage;
        set
        {
            if (SetProperty(ref _inputVoltage, value))
            {
                OnPropertyChanged(nameof(InputVoltageText));
                OnPropertyChanged(nameof(DeviceStatusText));
                OnPropertyChanged(nameof(MaxVoltage));
            }
        }
    }

    /// <summary>
    /// Only the Modbus service reports input voltage; any other service shows "---".
    /// </summary>
    public string InputVoltageText => _quaratorService is Services.ModbusService
        ? $"Input: {_inputVoltage:F2} V"
        : "---";

    // These are state flags set by the View, not data-bound properties
    public bool VoltageInputFocused { get; set; }
    /// <summary>
    /// Plain auto-properties: setting them raises no change notification.
    /// </summary>
    public bool CurrentInputFocused { get; set; }

    public string SetVoltageInput
    {
        get => _setVoltageInput;
        set => SetProperty(ref _setVoltageInput, value);
    }

    public string SetCurrentInput
    {
        get => _setCurrentInput;
        set => SetProperty(ref _setCurrentInput, value);
    }

    private bool _showMinMax;
    public bool ShowMinMax { get => _showMinMax; set => SetProperty(ref _showMinMax, value); }

    private string _updateVersion;
    private string _updateUrl;
    private string _updateAvailableVersion;
    private int _updateProgress;
    private bool _allowMultipleInstances;

    public String MinCurrentText
    {
        get
        {
            // In auto-scale or custom-decimals mode with a captured sample, the text is rebuilt
            // from the raw minimum. Otherwise the stored text from the last freeze is returned.
            if ((AutoScaleMeasurementUnits || CurrentReadingDecimalPlaces > 0) && _minCurrent != double.MaxValue)
                return MeasurementFormatter.Current(_minCurrent, AutoScaleMeasurementUnits, CurrentFormat, CurrentReadingDecimalPlaces);
            return _minCurrentText;
        }
        set
        {
            // When the stored text is unchanged but the value is formatted on read, a notification
            // is still raised, so the view re-reads the live formatted value.
            if (!SetProperty(ref _minCurrentText, value) && (AutoScaleMeasurementUnits || CurrentReadingDecimalPlaces > 0))
                OnPropertyChanged(nameof(MinCurrentText));
        }
    }

    public String MaxCurrentText
    {
        get
        {
            // Uses the double.MinValue sentinel, because the maximum tracker starts there.
            if ((AutoScaleMeasurementUnits || CurrentReadingDecimalPlaces > 0) && _maxCurrent != double.MinValue)
                return MeasurementFormatter.Current(_maxCurrent, AutoScaleMeasurementUnits, CurrentFormat, CurrentReadingDecimalPlaces);
            return _maxCurrentText;
        }
        set
        {
            if (!SetProperty(ref _maxCurrentText, value) && (AutoScaleMeasurementUnits || CurrentReadingDecimalPlaces > 0))
                OnPropertyChanged(nameof(MaxCurrentText));
        }
    }

    public String MinPowerText
    {
        get
        {
            // Power uses the same on-read formatting rule as current, with its own decimal
            // setting.
            if ((AutoScaleMeasurementUnits || PowerReadingDecimalPlaces > 0) && _minPower != double.MaxValue)
                return MeasurementFormatter.Power(_minPower, AutoScaleMeasurementUnits, "0.00", PowerReadingDecimalPlaces);
            return _minPowerText;
        }
        set
        {
            if (!SetProperty(ref _minPowerText, value) && (AutoScaleMeasurementUnits || PowerReadingDecimalPlaces > 0))
                OnPropertyChanged(nameof(MinPowerText));
        }
    }

    public String MaxPowerText
    {
        get
        {
            if ((AutoScaleMeasurementUnits || PowerReadingDecimalPlaces > 0) && _maxPower != double.MinValue)
                return MeasurementFormatter.Power(_maxPower, AutoScaleMeasurementUnits, "0.00", PowerReadingDecimalPlaces);
            return _maxPowerText;
        }
        set
        {
            if (!SetProperty(ref _maxPowerText, value) && (AutoScaleMeasurementUnits || PowerReadingDecimalPlaces > 0))
                OnPropertyChanged(nameof(MaxPowerText));
        }
    }
    private bool _alertSoundsEnabled;
    public bool AlertSoundsEnabled
    {
        get => _alertSoundsEnabled;
        // Persists only on an actual change.
        set { if (SetProperty(ref _alertSoundsEnabled, value)) { SaveSettings(); } }
    }

    private long _lastAlertTickMs;
    private int _lastAlertLevel = 0;

    private bool _soundOnOutputStart;
    public bool SoundOnOutputStart
    {
        get => _soundOnOutputStart;
        set { if (SetProperty(ref _soundOnOutputStart, value)) SaveSettings(); }
    }

    private bool _soundOnOutputStop;
    public bool SoundOnOutputStop
    {
        get => _soundOnOutputStop;
        set { if (SetProperty(ref _soundOnOutputStop, value)) SaveSettings(); }
    }

    public int SoundOnOutputStartVolume
    {
        get => _soundOnOutputStartVolume;
        // Volume is clamped to 1–5 before comparison. For example, 9 is stored as 5 and 0 as 1.
        set { if (SetProperty(ref _soundOnOutputStartVolume, Math.Clamp(value, 1, 5))) SaveSettings(); }
    }

    public int SoundOnOutputStopVolume
    {
        get => _soundOnOutputStopVolume;
        set { if (SetProperty(ref _soundOnOutputStopVolume, Math.Clamp(value, 1, 5))) SaveSettings(); }
    }

    // Threshold 50-99 percent
    
    public int AlertCurrentThresholdPct
    {
        // The setter is private, so the threshold changes only through AlertCurrentThresholdInput
        // validation.
        get => _alertCurrentThresholdPct;
        private set => SetProperty(ref _alertCurrentThresholdPct, value);
    }
        
    // Input field bound to SettingsPanel threshold textbox
    public string AlertCurrentThresholdInput
    {
        get => _alertCurrentThresholdInput;
        set
        {
            // The typed text is always kept. The threshold and saving update only for an integer
            // from 50 to 99, so "120" or "abc" stays in the box without taking effect.
            SetProperty(ref _alertCurrentThresholdInput, value);
            if (int.TryParse(value, out int pct) && pct >= 50 && pct <= 99)
                {  AlertCurrentThresholdPct = pct;  SaveSettings(); }
        }
    }


    #region === VOICE COMMANDS ===

    private VoiceCommandService _voiceService;

    private bool _voiceEnabled;
    public bool VoiceEnabled
    {
        get => _voiceEnabled;
        set
        {
            // Returns early when unchanged, so a repeated assignment neither saves nor restarts
            // the service.
            if (!SetProperty(ref _voiceEnabled, value)) return;
            OnPropertyChanged(nameof(ShowVoiceMuteButton));
            // Saved before starting or stopping, so the flag is persisted even if the start fails.
            SaveSettings(); // always persist the flag — independent of device connection

            if (value)
            {
                StartVoiceService();
            }
            else
            {
                StopVoiceService();
                // Mute is reset through the property, so the mute button and tooltip follow.
                VoiceMuted = false;
                // Disabling voice also closes the debug panel, which in turn turns debug mode off.
                VoiceDebugPanelVisible = false;
            }
        }
    }

    private bool _voiceMuted;
    public bool VoiceMuted
    {
        get => _voiceMuted;
        set
        {
            // Logs each user mute or unmute, but only when the value actually changes.
            if (!SetProperty(ref _voiceMuted, value)) return;
            OnPropertyChanged(nameof(VoiceMuteTooltip));
            LogService.Write($"[Voice] Nasłuch {(value ? "wyciszony" : "wznowiony")} przez użytkownika");
        }
    }

    /// <summary>
    /// The mute button appears only when a device is connected and voice is enabled.
    /// </summary>
    public bool ShowVoiceMuteButton => IsConnected && _voiceEnabled;
    public string VoiceMuteTooltip => _voiceMuted ? Lang["TIP_VOICE_MUTED"] : Lang["TIP_VOICE_ACTIVE"];

    private bool _voiceDebugMode;
    private bool _voiceModelDownloadingEn;
    private int _voiceModelDownloadPctEn;
    public bool VoiceDebugMode
    {
        get => _voiceDebugMode;
        set
        {
            // Saves and pushes the value to a running service on every set, even when unchanged.
            SetProperty(ref _voiceDebugMode, value);
            SaveSettings();
            if (_voiceService != null) _voiceService.DebugMode = value;
        }
    }

    private bool _voiceDebugPanelVisible;
    public bool VoiceDebugPanelVisible
    {
        get => _voiceDebugPanelVisible;
        set
        {
            if (!SetProperty(ref _voiceDebugPanelVisible, value)) return;
            // Opening or closing the panel switches debug mode.
            VoiceDebugMode = value;
        }
    }

    /// <summary>
    /// Line cap for the debug panel and its file.
    /// </summary>
    private const int VoiceDebugMaxLines = 200; // max lines kept in panel / file
    private bool _voiceModelDownloading;
    private int _voiceModelDownloadPct;
    public string VoiceDebugLive
    {
        get => _voiceDebugLive;
        private set => SetProperty(ref _voiceDebugLive, value);
    }

    public void ToggleVoiceDebugPanel()
    {
        // Ignored while voice is disabled. Otherwise it flips the panel (and with it debug mode)
        // and logs the new state.
        if (!_voiceEnabled) return;
        VoiceDebugPanelVisible = !VoiceDebugPanelVisible;
        LogService.Write(_voiceDebugPanelVisible
            ? "[VoiceDebug] Panel otwarty (CTRL+ALT+0)"
            : "[VoiceDebug] Panel zamknięty (CTRL+ALT+0)");
    }

    /// <summary>Clears the debug log and resets the live filter display.</summary>
    public void ClearVoiceDebugLog()
    {
        // Empties the debug log collection and blanks the live filter text together, so the panel
        // shows nothing stale.
        VoiceDebugLog.Clear();
        VoiceDebugLive = "";
    }

    public string VoiceLastCommand
    {
        get => _voiceLastCommand;
        private set => SetProperty(ref _voiceLastCommand, value);
    }

    public string VoiceStatus
    {
        get => _voiceStatus;
        private set => SetProperty(ref _voiceStatus, value);
    }

    public int VoiceMicIndex
    {
        get => _voiceMicIndex;
        // Every assignment saves and restarts the voice service, even with the same index, so the
        // new microphone is used at once.
        set { SetProperty(ref _voiceMicIndex, value); OnPropertyChanged(nameof(VoiceMicComboIndex)); SaveSettings(); RestartVoiceService(); }
    }

    public float VoiceConfidence
    {
        get => _voiceConfidence;
        set
        {
            SetProperty(ref _voiceConfidence, value);
            SaveSettings();
            // Pushes the threshold into a running service, so it takes effect without a restart.
            if (_voiceService != null) _voiceService.ConfidenceThreshold = value;
        }
    }

    public int VoiceDebounceMs
    {
        get => _voiceDebounceMs;
        set
        {
            SetProperty(ref _voiceDebounceMs, value);
            SaveSettings();
            // Applied live to the running service like the confidence threshold.
            if (_voiceService != null) _voiceService.DebouncingMs = value;
        }
    }

    // Input field for debounce textbox (so slider and textbox are independent)
    public string VoiceDebounceInput
    {
        get => _voiceDebounceInput;
        set
        {
            SetProperty(ref _voiceDebounceInput, value);
            // The textbox keeps any text. Only integers from 200 to 30000 ms reach
            // VoiceDebounceMs, so "150" stays typed but unapplied.
            if (int.TryParse(value, out int ms) && ms >= 200 && ms <= 30000)
                VoiceDebounceMs = ms;
        }
    }

    /// <summary>
    /// VoiceModelExists reports the PL model only.
    /// </summary>
    public bool VoiceModelExists => VoiceCommandService.ModelExistsPl;
    public bool VoiceModelExistsPl => VoiceCommandService.ModelExistsPl;
    public bool VoiceModelExistsEn => VoiceCommandService.ModelExistsEn;

    /// <summary>
    /// Only the code "en" selects the EN model; any other language value checks the PL model.
    /// </summary>
    public bool VoiceCanEnable => _voiceLanguage == "en" ? VoiceModelExistsEn : VoiceModelExistsPl;

    public RelayCommand DeleteVoiceModelPlCommand { get; private set; }
    public RelayCommand DeleteVoiceModelEnCommand { get; private set; }

    /// <summary>
    /// Stops and disables voice whenever it is enabled, whatever the voice language. Then it
    /// deletes the extracted PL folder recursively and refreshes the model-dependent properties.
    /// Errors are logged and leave the status text unchanged.
    /// </summary>
    private void DeleteVoiceModelPl()
    {
        try
        {
            if (_voiceEnabled)
            {
                StopVoiceService();
                VoiceEnabled = false;
            }
            var path = VoiceCommandService.ModelExtractedPathPl;
            if (Directory.Exists(path)) Directory.Delete(path, true);
            OnPropertyChanged(nameof(VoiceModelExistsPl));
            OnPropertyChanged(nameof(VoiceModelExists));
            OnPropertyChanged(nameof(VoiceModelButtonText));
            OnPropertyChanged(nameof(VoiceCanEnable));
            VoiceModelStatus = "";
        }
        catch (Exception ex) { LogService.WriteError("[Voice] Błąd usuwania modelu PL", ex); }
    }

    private void DeleteVoiceModelEn()
    {
        try
        {
            // Unlike the PL delete, voice is stopped only when EN is the active voice language.
            if (_voiceEnabled && _voiceLanguage == "en")
            {
                StopVoiceService();
                VoiceEnabled = false;
            }
            var path = VoiceCommandService.ModelExtractedPathEn;
            if (Directory.Exists(path)) Directory.Delete(path, true);
            OnPropertyChanged(nameof(VoiceModelExistsEn));
            OnPropertyChanged(nameof(VoiceModelButtonTextEn));
            OnPropertyChanged(nameof(VoiceCanEnable));
            VoiceModelStatusEn = "";
        }
        catch (Exception ex) { LogService.WriteError("[Voice] Błąd usuwania modelu EN", ex); }
    }

    public string VoiceLanguage
    {
        get => _voiceLanguage;
        set
        {
            // Saves, then checks the model for the new language. A missing model disables voice;
            // an available one restarts a running service with the new language.
            if (!SetProperty(ref _voiceLanguage, value)) return;
            SaveSettings();
            OnPropertyChanged(nameof(VoiceCanEnable));
            if (_voiceEnabled && !VoiceCanEnable) { VoiceEnabled = false; return; }
            if (_voiceEnabled && _voiceService != null) { StopVoiceService(); StartVoiceService(); }
        }
    }

    public string VoiceModelStatus
    {
        get => _voiceModelStatus;
        private set => SetProperty(ref _voiceModelStatus, value);
    }

    #endregion

    private bool _isDownloadingUpdate;
    private bool _updateConfirmVisible;

    // License
    private Services.LicenseService? _licenseService;

    private bool _isLicenseValid;
    private bool _updatesAllowed;

    private string _selectedPort;

    private DeviceModel _deviceModel;
    /// <summary>
    /// Default is the 12A range; this flag also selects 4-decimal rounding in SetCurrent on an
    /// RD6012P.
    /// </summary>
    private bool _ridenCurrentRange6A = false; // false=12A (÷1000), true=6A (÷10000)

    private bool _isLan;
    private bool _netDhcp;

    /// <summary>Name of the preset/spec that was started, or null for manual start.</summary>
    private string? _runningPresetName;

    private bool _showVoltageLines;
    private bool _displayOutlineEnabled;
    private bool _watermarkUseImageMode;
    private ImageSource? _watermarkImage;
    private bool _floatChartEnabled;
    private bool _floatShowOverlay;

    private bool _pollingBusy;

    private int _skipOutputStatePollCount;

    /// <summary>Tracks last rendered TotalSamplesAdded value to avoid redrawing unchanged chart buffers.</summary>
    private long _lastRenderedSampleIndex = -1;

    private DispatcherTimer? _uiRefreshTimer;

    private bool _isChartRecording;

    private bool _showMinMaxLive;
    private bool _rememberLastUsage;
    private bool _showSetpointsInReadings;
    private bool _transparentChartBg;

    /// <summary>
    /// Both protections start enabled.
    /// </summary>
    private bool _ovpEnabled = true;
    private bool _ocpEnabled = true;

    private bool _allowVoltageAdjustDuringRun;
    private bool _allowCurrentAdjustDuringRun;
    private bool _softVoltageLimitEnabled;
    private bool _softCurrentLimitEnabled;
    private bool _showTooltipVoltage;
    private bool _showTooltipPower;
    private bool _showXAxisLabels = true;
    public const int MaxSamples = 108000;
    private bool _showInfoOverlay;

    private bool _obsExportEnabled;
    private TelemetryPublisher _obsPublisher;
    private DispatcherTimer _obsTimer;
    private bool _obsControlEnabled;
    private bool _obsControlBusy;
    private ObsControlServer _obsControlServer;
    private bool _obsWatchingConnection;
    private ObsReading _obsReading;
    private int _voltageReadingDecimalPlaces;
    private int _currentReadingDecimalPlaces;
    private int _powerReadingDecimalPlaces;
    private bool _autoScaleMeasurementUnits;

    public bool VoiceModelDownloading
    {
        get => _voiceModelDownloading;
        // Download state also gates the download command and the PL model properties, so they are
        // all re-notified together.
        private set
        {
            SetProperty(ref _voiceModelDownloading, value);
            DownloadVoiceModelCommand?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(VoiceModelExistsPl));
            OnPropertyChanged(nameof(VoiceModelExists));
            OnPropertyChanged(nameof(VoiceModelButtonText));
        }
    }

    public int VoiceModelDownloadPct
    {
        get => _voiceModelDownloadPct;
        private set => SetProperty(ref _voiceModelDownloadPct, value);
    }

    /// <summary>
    /// Priority: downloading, then model present (re-download), then not present.
    /// </summary>
    public string VoiceModelButtonText => VoiceModelDownloading ? "Pobieranie..."
        : VoiceModelExistsPl ? "Pobierz ponownie" : "Pobierz model PL";

    // ── EN model status properties ──

    public string? VoiceModelStatusEn
    {
        get => _voiceModelStatusEn;
        private set => SetProperty(ref _voiceModelStatusEn, value);
    }

    public bool VoiceModelDownloadingEn
    {
        get => _voiceModelDownloadingEn;
        private set
        {
            SetProperty(ref _voiceModelDownloadingEn, value);
            // Same notification set as the PL download flag, applied to the EN command and
            // properties.
            DownloadVoiceModelEnCommand?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(VoiceModelExistsEn));
            OnPropertyChanged(nameof(VoiceModelButtonTextEn));
        }
    }

    public int VoiceModelDownloadPctEn
    {
        get => _voiceModelDownloadPctEn;
        private set => SetProperty(ref _voiceModelDownloadPctEn, value);
    }

    public string VoiceModelButtonTextEn => VoiceModelDownloadingEn ? "Pobieranie..."
        : VoiceModelExistsEn ? "Pobierz ponownie" : "Pobierz model EN";

    /// <summary>
    /// Fallback między hostami dla modeli głosowych: kolejne adresy są próbowane
    /// przy błędzie HTTP, timeoucie lub błędzie połączenia.
    /// </summary>
    private static async Task<System.Net.Http.HttpResponseMessage> GetFromAnyHostAsync(
        System.Net.Http.HttpClient client, string path)
    {
        // Holds the most recent failure, so the final throw reports the last host tried.
        Exception? lastEx = null;
        // Hosts are tried in the order ServerEndpoints.UrlsFor returns them; the first success
        // ends the loop.
        foreach (var url in ServerEndpoints.UrlsFor(path))
        {
            try
            {
                // ResponseHeadersRead completes once headers arrive, so the caller can stream a
                // large body without buffering it.
                var resp = await client.GetAsync(url,
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                // The successful response is returned undisposed; the caller owns it.
                if (resp.IsSuccessStatusCode) return resp;
                // A non-success status is turned into an exception with the URL and code, and that
                // response is disposed before the next host is tried.
                lastEx = new System.Net.Http.HttpRequestException($"{url} → HTTP {(int)resp.StatusCode}");
                resp.Dispose();
            }
            catch (Exception ex) { lastEx = ex; }
        }
        // Reached only if every host failed. If the URL list was empty, a generic exception is
        // thrown instead.
        throw lastEx ?? new System.Net.Http.HttpRequestException("Brak odpowiedzi serwera");
    }
}
