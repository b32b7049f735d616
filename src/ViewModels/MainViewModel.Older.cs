/*
 * Bindable state for a bench power supply controller: connection, output, setpoints, measurements,
 * OVP/OCP and panel-lock flags, alert and start/stop sounds, and voice control. Most setters go
 * through SetProperty and then raise change notifications for the derived texts, colours and
 * enable flags that bindings read. Setters also cascade. Dropping the connection forces the output
 * off and stops the voice service. Switching the output on resets chart and min/max tracking, and
 * switching it off publishes the min/max summary. Panel lock and the Riden current range change on
 * the device through _quaratorService before local state is updated, and many preference setters
 * persist at once through SaveSettings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BRAVINO.MVVM;
using BRAVINO.Models;
using BRAVINO.Services;

namespace BRAVINO.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    // ── Protection states ──
    private bool _ovpActive;
    private bool _ocpActive;

    private bool _isPanelLocked;
    /// <summary>
    /// Set by ToggleRidenRangeAsync for the whole range change and cleared in its finally block. It
    /// is volatile, so a read on another thread sees the latest write without extra locking.
    /// </summary>
    private volatile bool _pollSuppressed;
    private volatile bool _connecting;
    private DispatcherTimer? _settingsSaveTimer;
    private bool _settingsPending;
    private System.Threading.Tasks.Task? _licenseInitTask;
    /// <summary>
    /// Reset to zero together with _lastChartSampleTick and TotalSamplesAdded each time the output
    /// switches on.
    /// </summary>
    private int _chartCount = 0;
    private long _lastChartSampleTick;
    private bool _isConnected;
    private bool _connectionError;
    private bool _isLanguageExpanded;
    private bool _isComPortExpanded;
    private bool _isOutputOn;
    private double _setVoltage = 0;
    private double _setCurrent = 0;
    private double _actualVoltage = 0;
    private double _actualCurrent = 0;
    private double _inputVoltage = 0;
    private bool _showMinMax;
    private string _updateVersion;
    private string _updateUrl;
    private string _updateAvailableVersion;
    private int _updateProgress;
    private bool _allowMultipleInstances;
    private bool _alertSoundsEnabled;
    private long _lastAlertTickMs;
    private int _lastAlertLevel;
    // ── Sounds on output start/stop ──
    private bool _soundOnOutputStart;
    private bool _soundOnOutputStop;
    // ── Sterowanie głosowe ──
    private VoiceCommandService? _voiceService;
    private bool _voiceEnabled;
    private bool _voiceMuted;
    private bool _voiceDebugMode;
    // Model EN — status
    private bool _voiceModelDownloadingEn;
    private int  _voiceModelDownloadPctEn;
    // Debug panel
    private bool   _voiceDebugPanelVisible;
    /// <summary>
    /// Also used as the lower bound (200 ms) that VoiceDebounceInput accepts for the debounce time.
    /// </summary>
    private const int VoiceDebugMaxLines = 200;
    // ── Model glosowy PL — status ──
    private bool _voiceModelDownloading;
    private int _voiceModelDownloadPct;
    private bool _isDownloadingUpdate;
    // ── Confirm update overlay ──
    private bool _updateConfirmVisible;
    private string _selectedPort;
    private DeviceModel _deviceModel = new DeviceModel();
    private bool _ridenCurrentRange6A; // true = 6A (÷10000), false = 12A (÷1000); persisted across sessions
    // Etap M2 (BASIC-ETH) — sieć Riden przez TCP.
    private bool _isLan;
    private bool _netDhcp;

    // ── Running preset ──
    private string? _runningPresetName;

    // ── Chart display ──
    private bool _showVoltageLines;
    private bool _displayOutlineEnabled;
    private bool _watermarkUseImageMode;
    private System.Windows.Media.ImageSource _watermarkImage;
    private bool _floatChartEnabled;
    private bool _floatShowOverlay;
    private bool _pollingBusy;
    private int _skipOutputStatePollCount;
    private long _lastRenderedSampleIndex;
    private DispatcherTimer? _uiRefreshTimer;
    private bool _isChartRecording;
    private bool _showMinMaxLive;
    private bool _rememberLastUsage;
    private bool _transparentChartBg;
    private bool _ovpEnabled;
    private bool _ocpEnabled;
    private bool _allowVoltageAdjustDuringRun;
    private bool _allowCurrentAdjustDuringRun;
    private bool _softVoltageLimitEnabled;
    private bool _softCurrentLimitEnabled;
    private bool _showTooltipVoltage;
    private bool _showTooltipPower;
    private bool _showXAxisLabels;
    public const int MaxSamples = 108000;
    private bool _showInfoOverlay;
    private LicenseService? _licenseService;
    private bool _isLicenseValid;
    private bool _updatesAllowed;

    public bool OvpActive
    {
        get => _ovpActive;
        set
        {
            // OvpIconColor is derived from this flag, so it is re-notified after every assignment.
            SetProperty(ref _ovpActive, value);
            OnPropertyChanged(nameof(OvpIconColor));
        }
    }

    public bool OcpActive
    {
        get => _ocpActive;
        set
        {
            SetProperty(ref _ocpActive, value);
            OnPropertyChanged(nameof(OcpIconColor));
        }
    }

    public RelayCommand ToggleOvpCommand { get; }
    public RelayCommand ToggleOcpCommand { get; }

    /// <summary>
    /// Yellow marks an active protection and opaque mid-grey (119,119,119) an inactive one. Both
    /// brushes are recomputed on each read.
    /// </summary>
    public Color OvpIconColor => OvpActive ? Colors.Yellow : Color.FromArgb(255, 119, 119, 119);
    public Color OcpIconColor => OcpActive ? Colors.Yellow : Color.FromArgb(255, 119, 119, 119);

    public bool IsPanelLocked
    {
        get => _isPanelLocked;
        set
        {
            SetProperty(ref _isPanelLocked, value);
            OnPropertyChanged(nameof(PanelLockIcon));
            OnPropertyChanged(nameof(PanelLockTooltip));
        }
    }

    public string PanelLockIcon => IsPanelLocked ? "🔒" : "🔓";
    /// <summary>
    /// The tooltip text comes from the current language table, so it follows language changes once
    /// SetLanguage re-notifies it.
    /// </summary>
    public string PanelLockTooltip => IsPanelLocked ? Lang["TIP_PANEL_LOCK_LOCKED"] : Lang["TIP_PANEL_LOCK_UNLOCKED"];

    public RelayCommand TogglePanelLockCommand { get; }
    public RelayCommand ToggleRidenRangeCommand { get; }

    /// <summary>
    /// Computes the target state from the current one and sends it to the device first.
    /// IsPanelLocked changes only if that call returns without throwing. Any exception, including
    /// one raised when no service is assigned, is shown in a message box, and the lock flag keeps
    /// its old value.
    /// </summary>
    private async Task TogglePanelLockAsync()
    {
        bool newLock = !IsPanelLocked;
        try
        {
            await _quaratorService!.SetPanelLockAsync(newLock);
            IsPanelLocked = newLock;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Panel lock error: " + ex.Message, ".: K0R@Dus :.");
        }
    }

    private async Task ToggleRidenRangeAsync()
    {
        // Only a ModbusService connection has a selectable current range. For any other service
        // the toggle returns at once without touching state.
        if (_quaratorService is not Services.ModbusService riden) return;
        bool newRange6A = !_ridenCurrentRange6A;
        // Polling is held off while the range register is written and read back, so a poll cannot
        // interleave with these calls.
        _pollSuppressed = true;
        try
        {
            if (await riden.SetCurrentRangeAsync(newRange6A))
            {
                // The range field changes only after the device reports success. Every property
                // that depends on the range divisor (format, maximum current, texts, colour) is
                // then re-notified.
                _ridenCurrentRange6A = newRange6A;
                OnPropertyChanged(nameof(RidenCurrentRange6A));
                OnPropertyChanged(nameof(RidenCurrentRange12A));
                OnPropertyChanged(nameof(RidenRangeText));
                OnPropertyChanged(nameof(RidenRangeTooltip));
                OnPropertyChanged(nameof(RidenRangeColor));
                OnPropertyChanged(nameof(CurrentFormat));
                OnPropertyChanged(nameof(MaxCurrent));
                OnPropertyChanged(nameof(ActualCurrentText));
                // Po zmianie zakresu odczytaj zadany prąd z urządzenia.
                // Bez read-back SetCurrent zostaje na starej wartości.
                var (_, refreshedCurrent) = await _quaratorService.ReadSetValuesAsync();
                // When the device returns a value, the SetCurrent setter clamps it to MaxCurrent
                // and rounds it, to 4 decimals in the 6A range on IsRD6012P. The input box then
                // shows it in the new CurrentFormat. With no value, only the existing setpoint is
                // re-formatted.
                if (refreshedCurrent.HasValue) { SetCurrent = refreshedCurrent.Value; SetCurrentInput = SetCurrent.ToString(CurrentFormat); }
                else SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                // Raised explicitly so the input box refreshes even when the assignment above
                // produced no change notification.
                OnPropertyChanged(nameof(SetCurrentInput));
                SaveSettings();
                LogService.Write($"[MainViewModel] Riden range toggled → {(newRange6A ? "6A (÷10000)" : "12A (÷1000)")}");
            }
            else
            {
                // Jawny komunikat gdy SetCurrentRangeAsync zwróciło false (wszystkie próby nieudane).
                LogService.WriteError("[MainViewModel] ToggleRidenRangeAsync: SetCurrentRangeAsync returned false (all retries failed)", null);
            }
        }
        catch (Exception ex)
        {
            LogService.WriteError($"[MainViewModel] ToggleRidenRangeAsync error: {ex.Message}", ex);
        }
        finally
        {
            // Runs on success, failure and exception alike, so polling always resumes.
            _pollSuppressed = false;
        }
    }

    /// <summary>
    /// Callbacks the view can assign. Each call site invokes them with ?. so an unassigned action
    /// does nothing; in this code only ClearChartAction is invoked, from IsOutputOn.
    /// </summary>
    public Action? RefreshChart { get; set; }
    public Action? ClearChartAction { get; set; }
    public Action? UpdateChartStyleAction { get; set; }

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            // Cleared on every assignment, before the change check. A fresh connect or disconnect
            // therefore shows a normal status instead of the error state.
            _connectionError = false;
            if (SetProperty(ref _isConnected, value))
            {
                if (!value)
                {
                    // On disconnect during a recording, recording stops and the same min/max
                    // summary as an output stop is published.
                    if (IsChartRecording)
                    {
                        IsChartRecording = false;
                        // _minCurrent still at double.MaxValue means no sample was recorded since
                        // the output started. In that case, or when the min/max indicator is off,
                        // no summary is shown.
                        if (_minCurrent != double.MaxValue && _showMinMaxIndicator) // P3-017: settings, nie lang
                        {
                            MinCurrentText = _minCurrent.ToString("F3") + " A";
                            MaxCurrentText = _maxCurrent.ToString("F3") + " A";
                            if (_minPower != double.MaxValue)
                            {
                                // Powers of 100 W and above get one decimal, smaller ones two. For
                                // example, 123.456 gives "123.5 W" and 12.3456 gives "12.35 W".
                                MinPowerText = (_minPower >= 100 ? _minPower.ToString("F1") : _minPower.ToString("F2")) + " W";
                                MaxPowerText = (_maxPower >= 100 ? _maxPower.ToString("F1") : _maxPower.ToString("F2")) + " W";
                            }
                            ShowMinMax = true;
                        }
                    }
                    // Output musi zgasnac przy rozlaczeniu.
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
                // The range toggle command must re-query CanExecute because the connection state
                // has changed.
                ToggleRidenRangeCommand?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ShowVoiceMuteButton));

                // ── Voice service lifecycle ──
                if (value && _voiceEnabled)
                {
                    StartVoiceService();
                }
                if (!value && _voiceService != null)
                {
                    StopVoiceService();
                    VoiceMuted = false;
                }
            }
        }
    }

    public string DeviceInfo
    {
        get => _deviceInfo;
        set
        {
            // DeviceStatusText embeds this value, so it is re-notified only when the text actually
            // changed.
            if (SetProperty(ref _deviceInfo, value))
                OnPropertyChanged(nameof(DeviceStatusText));
        }
    }

    public string DeviceStatusText
    {
        get
        {
            if (!IsConnected) return Lang["STATUS_DISCONNECTED"];
            // For a Modbus device the static device text is joined with the live input voltage.
            // For example, "X" with InputVoltage 12.3 gives "X | Input: 12.30 V". An empty device
            // text yields an empty string.
            if (_quaratorService is ModbusService)
            {
                // Modbus (RIDEN) InputVoltageText co polling; _deviceInfo jest statyczne.
                // Sklejamy razem zeby user widzial model + Input: x.xx V.
                return string.IsNullOrEmpty(_deviceInfo)
                    ? ""
                    : $"{_deviceInfo} | {InputVoltageText}";
            }
            return _deviceInfo; // serial VID-PID
        }
    }

    public LangService Lang => LangService.Instance;

    public LangService.LangEntry SelectedLanguage
    {
        // Returns the first entry whose Code matches the current language, or null if none
        // matches. Assigning null is ignored.
        get => AvailableLanguages.FirstOrDefault(e => e.Code == _language);
        set { if (value != null) SetLanguage(value.Code); }
    }

    private void SetLanguage(string lang)
    {
        // Selecting the current language again does nothing. Otherwise the string table is
        // reloaded before the notifications, so the bound texts read the new language.
        if (_language == lang) return;
        _language = lang;
        LangService.Instance.Load(lang);
        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(ConnectionStatusText));
        OnPropertyChanged(nameof(ConnectButtonText));
        OnPropertyChanged(nameof(OutputButtonText));
        OnPropertyChanged(nameof(PanelLockTooltip));
    }

    public bool IsLanguageExpanded
    {
        get => _isLanguageExpanded;
        set => SetProperty(ref _isLanguageExpanded, value);
    }

    public bool IsComPortExpanded
    {
        get => _isComPortExpanded;
        set => SetProperty(ref _isComPortExpanded, value);
    }

    /// <summary>
    /// The error state wins over the connection state. Disconnected is shown only when there is no
    /// error and no connection.
    /// </summary>
    public string ConnectionStatusText => _connectionError
        ? Lang["STATUS_ERROR"]
        : IsConnected ? Lang["STATUS_CONNECTED"] : Lang["STATUS_DISCONNECTED"];

    public string ConnectButtonText => IsConnected ? Lang["BTN_DISCONNECT"] : Lang["BTN_CONNECT"];

    /// <summary>
    /// A new brush is built on every read: orange-red for an error, green when connected, red when
    /// disconnected.
    /// </summary>
    public Brush ConnectionStatusColor => _connectionError
        ? new SolidColorBrush(Color.FromRgb(0xFF, 0x44, 0x22))
        : IsConnected
            ? new SolidColorBrush(Color.FromRgb(0x44, 0xDD, 0x44))
            : new SolidColorBrush(Color.FromRgb(0xDD, 0x44, 0x44));

    public bool IsOutputOn
    {
        get => _isOutputOn;
        set
        {
            if (SetProperty(ref _isOutputOn, value))
            {
                OnPropertyChanged(nameof(OutputButtonText));
                OnPropertyChanged(nameof(OutputButtonColor));
                OnPropertyChanged(nameof(InputIsLocked));
                OnPropertyChanged(nameof(ConnectButtonTooltip));
                OnPropertyChanged(nameof(VoltageButtonsEnabled));
                OnPropertyChanged(nameof(CurrentButtonsEnabled));
                // ConnectCommand is re-queried explicitly, and
                // CommandManager.InvalidateRequerySuggested makes WPF re-query every other command
                // whose availability depends on the output state.
                ConnectCommand?.RaiseCanExecuteChanged();
                CommandManager.InvalidateRequerySuggested();

                if (value)
                {
                    // Output start begins a new recording. Counters and the chart are cleared, and
                    // min and max are reset to opposite extremes so the first sample sets both.
                    // The previous summary is hidden.
                    _chartCount = 0;
                    TotalSamplesAdded = 0; // reset UI sample counter (SampleBuffer clear w ClearChartAction)
                    _lastChartSampleTick = 0;
                    ClearChartAction?.Invoke();
                    _minCurrent = double.MaxValue;
                    _maxCurrent = double.MinValue;
                    _minPower = double.MaxValue;
                    _maxPower = double.MinValue;
                    ShowMinMax = false;
                    IsChartRecording = true;
                }
                else
                {
                    // Output stop ends recording and publishes the min/max summary using the same
                    // rules as a disconnect.
                    IsChartRecording = false;
                    if (_minCurrent != double.MaxValue && _showMinMaxIndicator) // P3-017: settings, nie lang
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
    /// Null means no tooltip. The hint appears only while connected with the output running.
    /// </summary>
    public string? ConnectButtonTooltip => IsConnected && IsOutputOn ? Lang["TIP_STOP_BEFORE_DISCONNECT"] : null;

    public string OutputButtonText => IsOutputOn ? Lang["BTN_STOP"] : Lang["BTN_START"];

    public Brush OutputButtonColor => IsOutputOn
        ? new SolidColorBrush(Color.FromRgb(0xCC, 0x22, 0x22))
        : new SolidColorBrush(Color.FromRgb(0x22, 0x88, 0x22));

    /// <summary>
    /// The setpoint inputs are locked exactly while the output is on.
    /// </summary>
    public bool InputIsLocked => IsOutputOn;

    public double SetVoltage
    {
        get => _setVoltage;
        set
        {
            // Zaokrąglij do 3 miejsc (mV) — eliminuje błędy zmiennoprzecinkowe min/max
            value = Math.Round(Math.Max(0, Math.Min(MaxVoltage, value)), 3);
            // The chart voltage scale is recalculated only when the stored setpoint changed.
            if (SetProperty(ref _setVoltage, value))
                UpdateChartVoltageScale();
        }
    }

    public double SetCurrent
    {
        get => _setCurrent;
        set
        {
            // In the 6A range on IsRD6012P the setpoint keeps 4 decimals, otherwise 3. For
            // example, 1.23456 is stored as 1.2346 and 1.235 respectively. Negative values become
            // 0 and values above MaxCurrent become MaxCurrent.
            int decimals = IsRD6012P && _ridenCurrentRange6A ? 4 : 3;
            value = Math.Round(Math.Max(0, Math.Min(MaxCurrent, value)), decimals);
            SetProperty(ref _setCurrent, value);
        }
    }

    public double ActualVoltage
    {
        get => _actualVoltage;
        set
        {
            if (SetProperty(ref _actualVoltage, value))
            {
                OnPropertyChanged(nameof(ActualVoltageText));
                UpdateChartVoltageScale();
            }
        }
    }

    public double ActualCurrent
    {
        get => _actualCurrent;
        set
        {
            // The text and format are re-notified on every assignment, even when the value is
            // unchanged.
            SetProperty(ref _actualCurrent, value);
            OnPropertyChanged(nameof(ActualCurrentText));
            OnPropertyChanged(nameof(CurrentFormat));
        }
    }

    /// <summary>
    /// Computed from the backing fields on each read. For example, 12 V at 1.5 A gives "18.00 W".
    /// </summary>
    public string ActualPowerText => (_actualVoltage * _actualCurrent).ToString("#0.00") + " W";
    public string ActualVoltageText => _actualVoltage.ToString(VoltageFormat) + " V";
    public string ActualCurrentText => _actualCurrent.ToString(CurrentFormat) + " A";

    public double InputVoltage
    {
        get => _inputVoltage;
        set
        {
            if (SetProperty(ref _inputVoltage, value))
            {
                OnPropertyChanged(nameof(InputVoltageText));
                OnPropertyChanged(nameof(DeviceStatusText));
                // MaxVoltage is re-notified because it depends on the input voltage.
                OnPropertyChanged(nameof(MaxVoltage));
            }
        }
    }

    /// <summary>
    /// Only a Modbus connection reports an input voltage. Other services show "---".
    /// </summary>
    public string InputVoltageText => _quaratorService is ModbusService
        ? $"Input: {_inputVoltage:F2} V"
        : "---";

    public bool VoltageInputFocused { get; set; }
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

    public bool ShowMinMax
    {
        get => _showMinMax;
        set => SetProperty(ref _showMinMax, value);
    }

    public string MinCurrentText
    {
        get => _minCurrentText;
        set => SetProperty(ref _minCurrentText, value);
    }
    public string MaxCurrentText
    {
        get => _maxCurrentText;
        set => SetProperty(ref _maxCurrentText, value);
    }
    public string MinPowerText
    {
        get => _minPowerText;
        set => SetProperty(ref _minPowerText, value);
    }
    public string MaxPowerText
    {
        get => _maxPowerText;
        set => SetProperty(ref _maxPowerText, value);
    }

    public bool AlertSoundsEnabled
    {
        get => _alertSoundsEnabled;
        set { if (SetProperty(ref _alertSoundsEnabled, value)) SaveSettings(); }
    }

    public bool SoundOnOutputStart
    {
        get => _soundOnOutputStart;
        set { if (SetProperty(ref _soundOnOutputStart, value)) SaveSettings(); }
    }

    public bool SoundOnOutputStop
    {
        get => _soundOnOutputStop;
        set { if (SetProperty(ref _soundOnOutputStop, value)) SaveSettings(); }
    }

    public int SoundOnOutputStartVolume
    {
        get => _soundOnOutputStartVolume;
        // Volume is clamped to 1..5 before storing, so 9 is stored as 5 and 0 as 1. Settings are
        // saved only when the stored value changes.
        set { if (SetProperty(ref _soundOnOutputStartVolume, Math.Clamp(value, 1, 5))) SaveSettings(); }
    }

    public int SoundOnOutputStopVolume
    {
        get => _soundOnOutputStopVolume;
        set { if (SetProperty(ref _soundOnOutputStopVolume, Math.Clamp(value, 1, 5))) SaveSettings(); }
    }

    public int AlertCurrentThresholdPct
    {
        get => _alertCurrentThresholdPct;
        private set => SetProperty(ref _alertCurrentThresholdPct, value);
    }

    public string AlertCurrentThresholdInput
    {
        get => _alertCurrentThresholdInput;
        set
        {
            // The raw text is always kept for the input box. It becomes the threshold only when it
            // parses as an integer from 50 to 99. For example, "85" is applied and saved, while
            // "120" or "abc" leaves the previous threshold in place.
            SetProperty(ref _alertCurrentThresholdInput, value);
            if (int.TryParse(value, out int pct) && pct >= 50 && pct <= 99)
            {
                AlertCurrentThresholdPct = pct;
                SaveSettings();
            }
        }
    }

    // ── Sterowanie glosowe — properties ──

    public bool VoiceEnabled
    {
        get => _voiceEnabled;
        set
        {
            // Assigning the same value returns before any side effect. A real change saves
            // settings and starts or stops the service. Turning voice off also unmutes it and
            // closes the debug panel.
            if (!SetProperty(ref _voiceEnabled, value))
                return;
            OnPropertyChanged(nameof(ShowVoiceMuteButton));
            SaveSettings();

            if (value)
            {
                StartVoiceService();
            }
            else
            {
                StopVoiceService();
                VoiceMuted = false;
                VoiceDebugPanelVisible = false;
            }
        }
    }

    public bool VoiceMuted
    {
        get => _voiceMuted;
        set
        {
            // A repeated assignment exits early, so the tooltip and the log change only on a real
            // toggle.
            if (!SetProperty(ref _voiceMuted, value))
                return;
            OnPropertyChanged(nameof(VoiceMuteTooltip));
            LogService.Write($"[Voice] Nasłuch {(value ? "wyciszony" : "wznowiony")} przez użytkownika");
        }
    }

    /// <summary>
    /// The mute button appears only while a device is connected and voice control is enabled.
    /// </summary>
    public bool ShowVoiceMuteButton => IsConnected && _voiceEnabled;

    public string VoiceMuteTooltip => _voiceMuted
        ? "Sterowanie głosowe: WYCISZONE — kliknij aby wznowić nasłuch"
        : "Sterowanie głosowe: aktywne — kliknij aby wyciszyć";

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
        set
        {
            // The change check is not used here, so every assignment saves settings and restarts
            // the voice service, even for the same microphone index.
            SetProperty(ref _voiceMicIndex, value);
            OnPropertyChanged(nameof(VoiceMicComboIndex));
            SaveSettings();
            RestartVoiceService();
        }
    }

    public float VoiceConfidence
    {
        get => _voiceConfidence;
        set
        {
            // The new threshold is saved and pushed straight into a running service, so it applies
            // without a restart.
            SetProperty(ref _voiceConfidence, value);
            SaveSettings();
            if (_voiceService != null) _voiceService.ConfidenceThreshold = value;
        }
    }

    public int VoiceDebounceMs
    {
        get => _voiceDebounceMs;
        set
        {
            // Saved and applied to a running service immediately, the same way as the confidence
            // threshold.
            SetProperty(ref _voiceDebounceMs, value);
            SaveSettings();
            if (_voiceService != null) _voiceService.DebouncingMs = value;
        }
    }

    // Input fields
    public string? VoiceDebounceInput
    {
        get => _voiceDebounceInput;
        set
        {
            SetProperty(ref _voiceDebounceInput, value);
            // Accepted only from 200 to 30000 ms. For example, "150" or "x" keeps the previous
            // debounce, while "500" is applied and saved.
            if (int.TryParse(value, out int ms) && ms >= VoiceDebugMaxLines && ms <= 30000)
                VoiceDebounceMs = ms;
        }
    }

    // Debug
    public bool VoiceDebugMode
    {
        get => _voiceDebugMode;
        set
        {
            // Saved on every assignment and forwarded to a running service, if there is one.
            SetProperty(ref _voiceDebugMode, value);
            SaveSettings();
            if (_voiceService != null)
                _voiceService.DebugMode = value;
        }
    }

    public bool VoiceDebugPanelVisible
    {
        get => _voiceDebugPanelVisible;
        set
        {
            if (!SetProperty(ref _voiceDebugPanelVisible, value)) return;
            // Opening or closing the panel switches debug mode to match, and that setter saves the
            // settings.
            VoiceDebugMode = value;
        }
    }

    public string? VoiceDebugLive
    {
        get => _voiceDebugLive;
        private set => SetProperty(ref _voiceDebugLive, value);
    }

    public void ToggleVoiceDebugPanel()
    {
        // The panel cannot be toggled while voice control is disabled.
        if (!_voiceEnabled) return;
        VoiceDebugPanelVisible = !_voiceDebugPanelVisible;
        if (_voiceDebugPanelVisible)
            LogService.Write("[VoiceDebug] Panel otwarty (CTRL+ALT+0)");
        else
            LogService.Write("[VoiceDebug] Panel zamknięty (CTRL+ALT+0)");
    }

    public void ClearVoiceDebugLog()
    {
        // Clears both the collected lines and the live debug text.
        VoiceDebugLog.Clear();
        VoiceDebugLive = "";
    }

    /// <summary>
    /// Reports the Polish model, the same as VoiceModelExistsPl.
    /// </summary>
    public bool VoiceModelExists => VoiceCommandService.ModelExistsPl;

    // ── PL model ──
    public bool VoiceModelExistsPl => VoiceCommandService.ModelExistsPl;

    // ── EN model ──
    public bool VoiceModelExistsEn => VoiceCommandService.ModelExistsEn;

    /// <summary>True jeśli aktywny język ma swój model.</summary>
    public bool VoiceCanEnable => _voiceLanguage == "en" ? VoiceModelExistsEn : VoiceModelExistsPl;

    // Delete commands
    public RelayCommand DeleteVoiceModelPlCommand { get; private set; }
    public RelayCommand DeleteVoiceModelEnCommand { get; private set; }

    private void DeleteVoiceModelPl()
    {
        try
        {
            // An enabled voice service is stopped before the Polish model folder is deleted,
            // whatever the voice language. The folder is removed only if present, then the
            // model-dependent properties are refreshed and the status cleared.
            bool wasActive = _voiceEnabled;
            if (wasActive) { StopVoiceService(); VoiceEnabled = false; }

            string extractPath = VoiceCommandService.ModelExtractedPathPl;
            if (Directory.Exists(extractPath))
                Directory.Delete(extractPath, recursive: true);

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
            // Voice is switched off only when the English model is the one in use, so a running
            // Polish session continues.
            if (_voiceEnabled && _voiceLanguage == "en") { StopVoiceService(); VoiceEnabled = false; }

            string extractPath = VoiceCommandService.ModelExtractedPathEn;
            if (Directory.Exists(extractPath))
                Directory.Delete(extractPath, recursive: true);

            // Odśwież statusy UI.
            OnPropertyChanged(nameof(VoiceModelExistsEn));
            OnPropertyChanged(nameof(VoiceModelButtonTextEn));
            OnPropertyChanged(nameof(VoiceCanEnable));
            VoiceModelStatusEn = "";
        }
        catch (Exception ex) { LogService.WriteError("[Voice] Błąd usuwania modelu EN", ex); }
    }

    /// <summary>
    /// A real change saves settings and refreshes VoiceCanEnable. If voice is on but the new
    /// language has no model, voice is switched off. Otherwise a running service is stopped and
    /// started again to load the new language.
    /// </summary>
    public string VoiceLanguage
    {
        get => _voiceLanguage;
        set
        {
            if (!SetProperty(ref _voiceLanguage, value))
                return;
            SaveSettings();
            OnPropertyChanged(nameof(VoiceCanEnable));
            // Jeśli aktywowane ale nie ma modelu dla nowego języka — wyłącz
            if (_voiceEnabled && !VoiceCanEnable)
            {
                VoiceEnabled = false;
                // VoiceEnabled setter obsługuje StopVoiceService() + VoiceDebugPanelVisible = false
                return;
            }
            // Restart serwisu z nowym językiem
            if (_voiceEnabled && _voiceService != null)
            {
                StopVoiceService();
                StartVoiceService();
            }
        }
    }

    // ── Model glosowy PL — properties ──

    public string VoiceModelStatus
    {
        get => _voiceModelStatus;
        private set => SetProperty(ref _voiceModelStatus, value);
    }

}
