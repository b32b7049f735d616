/*
 * Holds the main view model's starting state and builds it: the fields give defaults for the
 * device link, the chart arrays, the display and theme colours, voice input, network and licence.
 * The constructor binds every command to its handler with a CanExecute predicate. It then runs
 * LoadSettings and RefreshPorts, resets both protection flags, and may schedule an update check 3
 * s later. Next it starts a 100 ms dispatcher timer that calls SnapshotAndRender, and finally it
 * launches PollLoopAsync on the thread pool with the _pollCts token. The soft-limit properties
 * clamp the live setpoints, push any lowered value to the device and save settings on every
 * assignment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BRAVINO.MVVM;
using BRAVINO.Models;
using BRAVINO.Services;
using Microsoft.Win32;
using NAudio.Wave;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        private readonly SettingsService _settingsService = new SettingsService();
        /// <summary>
        /// Not readonly, unlike the settings service, so another implementation can be assigned
        /// later. Every device call in this part goes through this field.
        /// </summary>
        private IQuaratorService _quaratorService = new QuaratorSerialService();
        /// <summary>
        /// The constructor argument gives a capacity of 5000 samples.
        /// </summary>
        private readonly RingBuffer<DeviceSample> _sampleBuffer = new RingBuffer<DeviceSample>(5000);

        /// <summary>
        /// The constructor passes this token to PollLoopAsync, so cancelling this source is how
        /// that loop gets its stop signal.
        /// </summary>
        private CancellationTokenSource _pollCts = new();
        private CancellationTokenSource _shutdownCts = new();
        private AppSettings _settings = new();

        /// <summary>
        /// The three chart arrays share one length and are read together through ChartCount. At the
        /// default _chartIntervalMs of 100, 108000 slots cover 10800 s, which is three hours of
        /// points.
        /// </summary>
        private double[] _chartVoltage = new double[108000];
        private double[] _chartVoltageOrig = new double[108000];
        private double[] _chartCurrent = new double[108000];
        private string _windowMode = "compact";
        private string _deviceInfo = string.Empty;
        private string _language = "pl";
        public List<LangService.LangEntry> AvailableLanguages { get; private set; } = new();

        private bool _presetsExpanded = true;
        private bool _showPresetsInMain = true;
        private string _presetsPosition = "Bottom";
        private bool _showMinMaxIndicator = true;
        private bool _showPowerPanel = true;
        private bool _chartYBelowZero = true;
        private double _chartMaxVoltage = 3.0;
        /// <summary>
        /// Each numeric limit is paired with a text field preset to three decimals, for example
        /// 13.0 and "13.000". The text is what an input box edits; the double is what the code
        /// reads.
        /// </summary>
        private double _ovpLimit = 13.0;
        private double _ocpLimit = 3.5;
        private string _ovpLimitInput = "13.000";
        private string _ocpLimitInput = "3.500";
        /// <summary>
        /// The soft limits, 30 V and 5 A by default, only take effect when SoftVoltageLimitEnabled
        /// or SoftCurrentLimitEnabled is true.
        /// </summary>
        private double _softVoltageLimit = 30.0;
        private string _softVoltageLimitInput = "30.000";
        private double _softCurrentLimit = 5.0;
        private string _softCurrentLimitInput = "5.000";
        private bool _showChartTooltip = true;
        private bool _showTooltipCurrent = true;
        private bool _showLeftAxis = true;
        /// <summary>
        /// XFormatter labels only the sample indices that divide evenly by this step. At 20 and a
        /// 100 ms chart interval, a label appears every 2 s.
        /// </summary>
        private int _gridStepX = 20;
        private bool _settingsPanelVisible = true;
        /// <summary>
        /// These are the text forms of the voltage and current setpoints, kept in step with
        /// SetVoltage and SetCurrent by ApplySoftLimitsToSetpoints.
        /// </summary>
        private string _setVoltageInput = "00.00";
        private string _setCurrentInput = "00.00";

        // Chart statistics (since start)
        private double _minCurrent = double.MaxValue;
        /// <summary>
        /// Each minimum starts at double.MaxValue and each maximum at double.MinValue, so the first
        /// reading is both below the minimum and above the maximum and replaces both. The "--"
        /// texts stand in until that happens.
        /// </summary>
        private double _maxCurrent = double.MinValue;
        private double _minPower = double.MaxValue;
        private double _maxPower = double.MinValue;
        private string _minCurrentText = "--";
        private string _maxCurrentText = "--";
        private string _minPowerText = "--";
        private string _maxPowerText = "--";
        private string _updateCheckStatus = string.Empty;
        private bool _autoUpdate = true;
        /// <summary>
        /// This is a percentage, 90 by default, with its own text form for the input box.
        /// </summary>
        private int _alertCurrentThresholdPct = 90;
        private string _alertCurrentThresholdInput = "90";
        private int _soundOnOutputStartVolume = 3;
        private int _soundOnOutputStopVolume = 3;
        /// <summary>
        /// Starts as an already completed task, so awaiting or continuing it before any voice work
        /// exists returns at once instead of meeting null.
        /// </summary>
        private Task _voiceWork = Task.CompletedTask;
        private readonly object _voiceWorkLock = new();
        private string _voiceLastCommand = "";
        private string _voiceStatus = "Wyłączone";
        private string _voiceLanguage = "pl";
        private int _voiceMicIndex = -1;
        private float _voiceConfidence = 0.25f;
        private int _voiceDebounceMs = 1000;
        private string _voiceModelStatusEn = "";
        private string _voiceDebounceInput = "2000";
        /// <summary>
        /// Readonly, so the collection a view binds to through VoiceDebugLog stays the same
        /// instance for the whole life of the view model.
        /// </summary>
        private readonly ObservableCollection<string> _voiceDebugLog = new();
        private string _voiceDebugLive = "";
        private string _voiceModelStatus = "";

        public ObservableCollection<string> VoiceDebugLog => _voiceDebugLog;
        public List<string> VoiceIniStartPhrases { get; private set; } = new();
        public List<string> VoiceIniStopPhrases { get; private set; } = new();

        private ObservableCollection<string> _availablePorts = new();
        private int _ridenSlaveAddress = 1;
        private string _lanIpAddress = string.Empty;
        /// <summary>
        /// This is the default TCP port for the LAN link, used until settings supply another.
        /// </summary>
        private int _lanPort = 18190;
        private string _netIpAddress = string.Empty;
        private string _netSubnetMask = string.Empty;
        private string _netGateway = string.Empty;
        private string _netPort = string.Empty;
        private string _netStatusText = string.Empty;
        private ObservableCollection<QuickPreset> _quickPresets = new();

        // Display settings
        private bool _showGridLines = true;
        private bool _showCurrentLines = true;
        private bool _showVoltageAxis = true;
        private double _lineThickness = 1.5;
        /// <summary>
        /// XFormatter treats consecutive chart sample indices as _chartIntervalMs apart, so at 100
        /// ms index 50 is labelled "5s". Polling at 25 ms runs four times as often as that.
        /// </summary>
        private int _chartIntervalMs = 100;
        private int _pollingIntervalMs = 25;
        private int _displayFontSize = 36;
        private int _displayFontSizeV = 36;
        private int _displayFontSizeA = 36;
        private int _displayFontSizeW = 36;
        private double _displayOutlineThickness = 1.5;
        /// <summary>
        /// The alpha of 0xCC makes the outline partly transparent black.
        /// </summary>
        private Color _displayOutlineColor = Color.FromArgb(0xCC, 0, 0, 0);
        private bool _watermarkEnabled = true;
        private string _watermarkText = "K0R@Dus";
        private string _watermarkImagePath = string.Empty;
        private int _watermarkWidth = 340;
        private int _watermarkHeight = 140;
        private int _watermarkAlpha = 46;

        // Chart color settings
        private Color _voltageColor = Color.FromRgb(221, 68, 68);    // #DD4444
        private Color _currentColor = Color.FromRgb(255, 136, 0);    // #FF8800
        private Color _powerColor = Color.FromRgb(68, 136, 255);     // #4488FF
        private Color _chartAxisColor = Color.FromRgb(170, 170, 170);// #AAAAAA
        private float _chartAxisFontSize = 10f;
        private string _chartAxisFontName = "Lucida Console";
        private double _floatBgOpacity = 8.0;

        // Settings panel theme colors
        private Color _indicatorVColor = Color.FromRgb(0xFF, 0x55, 0x66);
        private Color _indicatorAColor = Color.FromRgb(0xFF, 0x99, 0x33);
        private Color _indicatorWColor = Color.FromRgb(0x44, 0x99, 0xFF);

        private Color _settingsThemeMainBg = Color.FromRgb(0x1A, 0x1A, 0x1A);
        private Color _settingsThemePanelBg = Color.FromRgb(0x25, 0x25, 0x25);
        private Color _settingsThemeCardBg = Color.FromRgb(0x1E, 0x1E, 0x1E);
        private Color _settingsThemeChartBg = Color.FromRgb(0x22, 0x22, 0x22);
        private Color _settingsThemeBorder = Color.FromRgb(0x33, 0x33, 0x33);
        private Color _settingsThemeText = Color.FromRgb(0xFF, 0xFF, 0xFF);
        private Color _settingsThemeTextMuted = Color.FromRgb(0x99, 0x99, 0x99);
        private Color _settingsThemeButtonBg = Color.FromRgb(0x2D, 0x2D, 0x3D);
        private Color _settingsThemeButtonText = Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _settingsThemeSchemaBg = Color.FromRgb(0x3D, 0x3D, 0x4D);
        private Color _settingsThemeTabText = Color.FromRgb(0x99, 0x99, 0x99);
        private Color _settingsThemePresetText = Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _settingsThemePresetBg = Color.FromRgb(0x30, 0x30, 0x30);
        private Color _presetLabelText = Color.FromRgb(0x44, 0x99, 0xFF);
        private Color _listItemText = Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _listItemUnselectedText = Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _listItemHoverBg = Color.FromRgb(0x3D, 0x4D, 0x5D);
        private Color _listItemSelectedBg = Color.FromRgb(0x4D, 0x7D, 0x9D);
        private Color _listItemSelectedText = Color.FromRgb(0xFF, 0xFF, 0xFF);
        private Color _listBoxBg = Color.FromRgb(0x2A, 0x2A, 0x2A);
        private Color _settingsCheckBoxText = Color.FromRgb(0xFF, 0xFF, 0xFF);

        private Color _col1 = Color.FromRgb(0x1E, 0x3F, 0x2B);
        private Color _col2 = Color.FromRgb(0x2E, 0x5F, 0x3F);
        private Color _col3 = Color.FromRgb(0x3F, 0x1E, 0x1E);
        private Color _col4 = Color.FromRgb(0x5F, 0x2E, 0x2E);
        private Color _col5 = Color.FromRgb(0x4A, 0xEA, 0x7F);
        private Color _col6 = Color.FromRgb(0xFF, 0x6B, 0x6B);
        private Color _col7 = Color.FromRgb(0x22, 0x44, 0x00);
        private Color _col8 = Color.FromRgb(0x44, 0xEE, 0x44);

        // Theme colors
        private Color _themeMainBg = Color.FromRgb(0x0A, 0x0A, 0x18);
        private Color _themePanelBg = Color.FromRgb(0x11, 0x11, 0x2A);
        private Color _themeCardBg = Color.FromRgb(0x06, 0x06, 0x10);
        private Color _themeChartBg = Color.FromRgb(0x15, 0x15, 0x30);
        private Color _themeBorder = Color.FromRgb(0x2A, 0x2A, 0x55);
        private Color _themeText = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeTextMuted = Color.FromRgb(0x6F, 0x78, 0xB0);
        private Color _themeButtonText = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeUpDownButtonText = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeUpDownButtonBg = Color.FromRgb(0x1E, 0x1E, 0x38);
        private Color _themeIconButtonBg = Color.FromRgb(0x1E, 0x1E, 0x38);
        private Color _themeIconColor = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeStartButtonText = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeStartButtonBg = Color.FromRgb(0x1E, 0x1E, 0x38);
        private Color _themeConnectButtonText = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeConnectButtonBg = Color.FromRgb(0x1E, 0x1E, 0x38);

        /// <summary>
        /// The licence starts as absent until something sets HasLicense.
        /// </summary>
        private LicenseViewModel _license = new LicenseViewModel { HasLicense = false };
        private string _licenseEmail = "";
        private string _licenseKey = "";
        private string _licenseStatusMessage = "";

        public MainViewModel()
        {
            // Each device command's predicate requires IsConnected, so these buttons stay disabled
            // until a link exists.
            TogglePanelLockCommand = new RelayCommand(async () => await TogglePanelLockAsync(), () => IsConnected);
            ToggleOvpCommand = new RelayCommand(async () => await ToggleOvpAsync(), () => IsConnected && OvpEnabled);
            ToggleOcpCommand = new RelayCommand(async () => await ToggleOcpAsync(), () => IsConnected && OcpEnabled);
            ToggleRidenRangeCommand = new RelayCommand(async () => await ToggleRidenRangeAsync(), () => IsConnected && IsConnectedRidenPrecision);
            // This allows connecting at any time but disconnecting only while the output is off.
            // When IsConnected and IsOutputOn are both true, the predicate is false.
            ConnectCommand = new RelayCommand(async () => await ToggleConnectionAsync(), () => !IsConnected || !IsOutputOn);
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            RefreshVoiceMicsCommand = new RelayCommand(() =>
            {
                OnPropertyChanged(nameof(VoiceMicrophones));
                OnPropertyChanged(nameof(VoiceMicComboIndex));
                RefreshVoicePhrasesDisplay();
            });
            ToggleVoiceMuteCommand = new RelayCommand(() => VoiceMuted = !VoiceMuted);
            ClearVoiceDebugLogCommand = new RelayCommand(ClearVoiceDebugLog);
            // Each download command is disabled while its own download flag is true, which stops a
            // second download of the same model from starting.
            DownloadVoiceModelCommand = new RelayCommand(async () => await DownloadVoiceModelAsync(), () => !_voiceModelDownloading);
            DownloadVoiceModelEnCommand = new RelayCommand(async () => await DownloadVoiceModelEnAsync(), () => !_voiceModelDownloadingEn);
            DeleteVoiceModelPlCommand = new RelayCommand(() => DeleteVoiceModelPl());
            DeleteVoiceModelEnCommand = new RelayCommand(() => DeleteVoiceModelEn());
            ToggleOutputCommand = new RelayCommand(async () => await ToggleOutputAsync());
            // A preset can be applied while the output is off, or while it is on if it is not the
            // preset now running. A null parameter gives p?.Name == null, which passes unless
            // _runningPresetName is also null.
            ApplyPresetCommand = new RelayCommand<QuickPreset>(async p => await ApplyPresetAsync(p),
                p => !IsOutputOn || p?.Name != _runningPresetName);
            // The step sizes are 0.1 for voltage and 0.01 for current. Both pass through
            // AdjustVoltage and AdjustCurrent rather than writing the setpoints directly.
            IncreaseVoltageCommand = new RelayCommand(() => AdjustVoltage(0.1));
            DecreaseVoltageCommand = new RelayCommand(() => AdjustVoltage(-0.1));
            IncreaseCurrentCommand = new RelayCommand(() => AdjustCurrent(0.01));
            DecreaseCurrentCommand = new RelayCommand(() => AdjustCurrent(-0.01));
            ShowInfoCommand = new RelayCommand(() => ShowInfoOverlay = true);
            ToggleSettingsCommand = new RelayCommand(() => SettingsPanelVisible = !SettingsPanelVisible);
            TogglePresetsCommand = new RelayCommand(() => PresetsExpanded = !PresetsExpanded);
            CloseInfoCommand = new RelayCommand(() => ShowInfoOverlay = false);
            ReadNetworkSettingsCommand = new RelayCommand(async () => await ReadNetworkSettingsAsync());
            ApplyNetworkSettingsCommand = new RelayCommand(async () => await ApplyNetworkSettingsAsync());
            // The body checks IsConnected again because the command can still fire after the
            // predicate was last evaluated.
            QuickConnectCommand = new RelayCommand(async () => { if (!IsConnected) await ToggleConnectionAsync(); }, () => !IsConnected);
            // The manual check passes false, while the delayed startup check below passes true.
            CheckForUpdateCommand = new RelayCommand(async () => await CheckForUpdateAsync(false), () => !IsDownloadingUpdate);
            // Installing is blocked while the output is on and while a download is in progress.
            InstallUpdateCommand = new RelayCommand(async () => await DoInstallUpdateAsync(), () => !IsOutputOn && !IsDownloadingUpdate);
            ShowUpdateConfirmCommand = new RelayCommand(() => UpdateConfirmVisible = true, () => IsUpdateAvailable && !IsDownloadingUpdate);
            CancelUpdateCommand = new RelayCommand(() => UpdateConfirmVisible = false);
            // Export needs recorded points (_chartCount > 0) and recording stopped, so the arrays
            // are not being written during the export.
            ExportDataCommand = new RelayCommand(async () => await ExportChartDataAsync(), () => !IsChartRecording && _chartCount > 0);

            // Settings load first, so RefreshPorts and the _autoUpdate check below see the loaded
            // values rather than the field defaults.
            LoadSettings();
            RefreshPorts();

            // Both protection flags start false on each construction, after settings are loaded,
            // and change only through the toggle commands.
            OvpActive = false;
            OcpActive = false;

            // The check runs on the thread pool after a 3000 ms delay and is not awaited, so the
            // constructor returns at once.
            if (_autoUpdate)
                _ = Task.Run(async () => { await Task.Delay(3000); await CheckForUpdateAsync(true); });

            // A DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so
            // SnapshotAndRender runs there. Its 100 ms interval matches the default chart
            // interval.
            _uiRefreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
                { Interval = TimeSpan.FromMilliseconds(100) };
            _uiRefreshTimer.Tick += (_, _) => SnapshotAndRender();
            _uiRefreshTimer.Start();

            // The poll loop starts last and is not awaited, so every field and command above is
            // already set when the first poll runs.
            _ = Task.Run(() => PollLoopAsync(_pollCts.Token));
        }

        private async Task ToggleOvpAsync()
        {
            // This repeats the command's CanExecute condition, so a call that does not come
            // through the command cannot reach the device while disconnected or disabled.
            if (!IsConnected || !OvpEnabled) return;
            // The flag flips before the device call. If the call throws, the error is shown and
            // OvpActive flips back, so the UI keeps the device's state.
            OvpActive = !OvpActive;
            try
            {
                await _quaratorService.SetOvpStateAsync(OvpActive);
            }
            catch (Exception ex)
            {
                OvpActive = !OvpActive;
                MessageBox.Show($"OVP error: {ex.Message}", ".: K0R@Dus :.");
            }
        }

        private async Task ToggleOcpAsync()
        {
            // This uses the same guard as ToggleOvpAsync, for the same reason.
            if (!IsConnected || !OcpEnabled) return;
            // Same order as for OVP: the local state changes first, and a device error flips it
            // back and leads to a message box.
            OcpActive = !OcpActive;
            try
            {
                await _quaratorService.SetOcpStateAsync(OcpActive);
            }
            catch (Exception ex)
            {
                OcpActive = !OcpActive;
                MessageBox.Show($"OCP error: {ex.Message}", ".: K0R@Dus :.");
            }
        }

        /// <summary>
        /// The limit is formatted with three decimals, so 3.5 is shown as "3.500" inside the
        /// localized TIP_OCP_ENABLED text.
        /// </summary>
        public string OcpTooltip => _ocpEnabled
            ? string.Format(Lang["TIP_OCP_ENABLED"], _ocpLimit.ToString("F3"))
            : Lang["TIP_OCP_DISABLED"];

        /// <summary>
        /// The setter only stores the text. Nothing here parses it, so changing it alone does not
        /// change _ovpLimit.
        /// </summary>
        public string OvpLimitInput
        {
            get => _ovpLimitInput;
            set => SetProperty(ref _ovpLimitInput, value, nameof(OvpLimitInput));
        }

        public string OcpLimitInput
        {
            get => _ocpLimitInput;
            set => SetProperty(ref _ocpLimitInput, value, nameof(OcpLimitInput));
        }

        /// <summary>
        /// The return of SetProperty is ignored, so clamping and SaveSettings run on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public bool SoftVoltageLimitEnabled
        {
            get => _softVoltageLimitEnabled;
            set
            {
                SetProperty(ref _softVoltageLimitEnabled, value, nameof(SoftVoltageLimitEnabled));
                ApplySoftLimitsToSetpoints();
                SaveSettings();
            }
        }

        public double SoftVoltageLimit
        {
            get => _softVoltageLimit;
            set
            {
                // Negative input becomes 0, for example -2 gives 0. With the limit enabled, any
                // positive voltage setpoint is then clamped down to 0.
                SetProperty(ref _softVoltageLimit, Math.Max(0.0, value), nameof(SoftVoltageLimit));
                ApplySoftLimitsToSetpoints();
                SaveSettings();
            }
        }

        /// <summary>
        /// Like OvpLimitInput, this only stores the text for the input box.
        /// </summary>
        public string SoftVoltageLimitInput
        {
            get => _softVoltageLimitInput;
            set => SetProperty(ref _softVoltageLimitInput, value, nameof(SoftVoltageLimitInput));
        }

        public bool SoftCurrentLimitEnabled
        {
            get => _softCurrentLimitEnabled;
            set
            {
                SetProperty(ref _softCurrentLimitEnabled, value, nameof(SoftCurrentLimitEnabled));
                ApplySoftLimitsToSetpoints();
                SaveSettings();
            }
        }

        /// <summary>
        /// This works like SoftVoltageLimit: the value is floored at 0, then the setpoints are
        /// clamped and settings are saved.
        /// </summary>
        public double SoftCurrentLimit
        {
            get => _softCurrentLimit;
            set
            {
                SetProperty(ref _softCurrentLimit, Math.Max(0.0, value), nameof(SoftCurrentLimit));
                ApplySoftLimitsToSetpoints();
                SaveSettings();
            }
        }

        public string SoftCurrentLimitInput
        {
            get => _softCurrentLimitInput;
            set => SetProperty(ref _softCurrentLimitInput, value, nameof(SoftCurrentLimitInput));
        }

        /// <summary>
        /// The clamp only ever lowers a value. With the limit enabled at 30, a value of 32 gives 30
        /// and 12 stays 12; with the limit disabled, 32 stays 32.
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

        /// <summary>
        /// The voltage is handled first, then the current, and the current write waits for the
        /// voltage write to finish. If a device call throws, the message box is shown but the
        /// clamped local setpoint and its text are kept.
        /// </summary>
        private async void ApplySoftLimitsToSetpoints()
        {
            double clampedVoltage = ClampToSoftVoltage(SetVoltage);
            // The strict comparison means a setpoint already inside the limit causes no property
            // write and no device call.
            if (clampedVoltage < SetVoltage)
            {
                SetVoltage = clampedVoltage;
                // The text is formatted with VoltageFormat so the input box shows the clamped
                // value, not what was typed before.
                SetVoltageInput = SetVoltage.ToString(VoltageFormat);
                if (IsConnected)
                    try { await _quaratorService.SetVoltageAsync(SetVoltage); }
                    catch (Exception ex) { System.Windows.MessageBox.Show("Soft limit error: " + ex.Message, ".: K0R@Dus :."); }
            }

            double clampedCurrent = ClampToSoftCurrent(SetCurrent);
            if (clampedCurrent < SetCurrent)
            {
                SetCurrent = clampedCurrent;
                // This keeps the current text in step with SetCurrent, formatted with
                // CurrentFormat.
                SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                if (IsConnected)
                    try { await _quaratorService.SetCurrentAsync(SetCurrent); }
                    catch (Exception ex) { System.Windows.MessageBox.Show("Soft limit error: " + ex.Message, ".: K0R@Dus :."); }
            }
        }

        public bool ShowChartTooltip
        {
            get => _showChartTooltip;
            set
            {
                SetProperty(ref _showChartTooltip, value, nameof(ShowChartTooltip));
                SaveSettings();
            }
        }

        public bool ShowTooltipCurrent
        {
            get => _showTooltipCurrent;
            set
            {
                SetProperty(ref _showTooltipCurrent, value, nameof(ShowTooltipCurrent));
                SaveSettings();
            }
        }

        public bool ShowTooltipVoltage
        {
            get => _showTooltipVoltage;
            set
            {
                SetProperty(ref _showTooltipVoltage, value, nameof(ShowTooltipVoltage));
                SaveSettings();
            }
        }

        public bool ShowTooltipPower
        {
            get => _showTooltipPower;
            set
            {
                SetProperty(ref _showTooltipPower, value, nameof(ShowTooltipPower));
                SaveSettings();
            }
        }

        public bool ShowXAxisLabels
        {
            get => _showXAxisLabels;
            set
            {
                SetProperty(ref _showXAxisLabels, value, nameof(ShowXAxisLabels));
                SaveSettings();
            }
        }

        public bool ShowLeftAxis
        {
            get => _showLeftAxis;
            set
            {
                SetProperty(ref _showLeftAxis, value, nameof(ShowLeftAxis));
                UpdateChartStyleAction?.Invoke();
                SaveSettings();
            }
        }

        /// <summary>
        /// The chart x position is mapped to an absolute sample index: TotalSamplesAdded minus
        /// _chartCount plus the rounded x. For example, 500 - 300 + 20 = 220; with a step of 20,
        /// 220 % 20 == 0, so the label is 220 * 0.1 = "22s", and x = 21 gives an empty label.
        /// Math.Max keeps a step of 0 from causing a division by zero in the modulo.
        /// </summary>
        public Func<double, string> XFormatter => x =>
        {
            int step = Math.Max(1, _gridStepX);
            int sampleIndex = TotalSamplesAdded - _chartCount + (int)Math.Round(x);
            if (sampleIndex % step != 0) return "";
            return $"{sampleIndex * (_chartIntervalMs / 1000.0):F0}s";
        };

        public int GridStepX
        {
            get => _gridStepX;
            set
            {
                // Raising XFormatter makes bound charts fetch the formatter again, which is how
                // they pick up the new step.
                SetProperty(ref _gridStepX, value, nameof(GridStepX));
                OnPropertyChanged(nameof(XFormatter));
                SaveSettings();
            }
        }

        /// <summary>
        /// Unlike most settings here, panel visibility is not saved. The setter raises change
        /// notifications for the width and glyph that depend on it.
        /// </summary>
        public bool SettingsPanelVisible
        {
            get => _settingsPanelVisible;
            set
            {
                SetProperty(ref _settingsPanelVisible, value, nameof(SettingsPanelVisible));
                OnPropertyChanged(nameof(SettingsPanelWidth));
                OnPropertyChanged(nameof(ToggleSettingsGlyph));
            }
        }

        /// <summary>
        /// The panel column is 280 wide when visible and 0 when hidden, so the column collapses
        /// instead of being hidden.
        /// </summary>
        public GridLength SettingsPanelWidth => _settingsPanelVisible ? new GridLength(280) : new GridLength(0);

        public string ToggleSettingsGlyph => _settingsPanelVisible ? "\uE76D" : "\uE76C";

        /// <summary>
        /// These return the arrays the view model writes into, not copies, so a reader sees later
        /// writes as they happen.
        /// </summary>
        public double[] ChartCurrentData => _chartCurrent;
        public double[] ChartVoltageScaled => _chartVoltage;
        public double[] ChartVoltageOriginal => _chartVoltageOrig;
        public int ChartCount => _chartCount;
        /// <summary>
        /// XFormatter uses this together with ChartCount to turn a chart position into an absolute
        /// sample index.
        /// </summary>
        public int TotalSamplesAdded { get; private set; }

        public bool ShowInfoOverlay
        {
            get => _showInfoOverlay;
            set => SetProperty(ref _showInfoOverlay, value, nameof(ShowInfoOverlay));
        }

        /// <summary>
        /// The commands are get-only and are assigned once in the constructor.
        /// </summary>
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
        public RelayCommand QuickConnectCommand { get; }
        public RelayCommand CheckForUpdateCommand { get; }
        public RelayCommand InstallUpdateCommand { get; }
        public RelayCommand ShowUpdateConfirmCommand { get; }
        public RelayCommand CancelUpdateCommand { get; }
        public RelayCommand ExportDataCommand { get; }

        /// <summary>
        /// This is an auto-property with a private setter, so setting it raises no PropertyChanged.
        /// </summary>
        public bool IsUpdating { get; private set; }
    }
}
