/*
 * Sets up the main view model: default values for connection, display, theme, voice, limit,
 * licence and skin state, then a constructor that ties it all together. The constructor builds
 * every command with a can-execute predicate over shared flags such as IsConnected, IsOutputOn and
 * IsDownloadingUpdate. It then loads settings, lists ports and starts the licence check, with an
 * optional delayed update check that waits for that check. Finally it starts a 100 ms UI refresh
 * timer and a background poll loop before configuring OBS export. OVP and OCP toggles change local
 * state first and roll it back if the device call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using BRAVINO.MVVM;
using BRAVINO.Models;
using BRAVINO.Interfaces;
using BRAVINO.Services;
using Microsoft.Win32;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {

        /// <summary>
        /// Not readonly, so the connection can be switched to another IQuaratorService implementation;
        /// the serial one is only the starting default.
        /// </summary>
        private IQuaratorService _quaratorService = new QuaratorSerialService();
        private readonly SettingsService _settingsService = new SettingsService();
        /// <summary>
        /// Its token is handed to the poll loop started in the constructor, so cancelling this
        /// source is how that loop is told to stop.
        /// </summary>
        private CancellationTokenSource _pollCts = new CancellationTokenSource();
        private CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        private AppSettings _settings = new AppSettings();
        /// <summary>
        /// Three chart series arrays of equal length MaxSamples; voltage has a second array of the
        /// same size next to it.
        /// </summary>
        private double[] _chartVoltage      = new double[MaxSamples];
        private double[] _chartVoltageOrig  = new double[MaxSamples];
        private double[] _chartCurrent      = new double[MaxSamples];
        private string _deviceInfo = string.Empty;

        private string _language = "pl";
        public List<BRAVINO.Services.LangService.LangEntry> AvailableLanguages { get; private set; } = new();

        private string _setVoltageInput = "00.00";
        private string _setCurrentInput = "00.00";
        /// <summary>
        /// Min starts at the largest double and max at the most negative one, so the first real
        /// reading replaces both. For example, a first current of 0.5 is below MaxValue and above
        /// MinValue. Note that double.MinValue is the most negative double, not the smallest
        /// positive one.
        /// </summary>
        private double _minCurrent = double.MaxValue;
        private double _maxCurrent = double.MinValue;
        private double _minPower = double.MaxValue;
        private double _maxPower = double.MinValue;
        /// <summary>
        /// Display text for the extremes shows "--" until values are formatted into it.
        /// </summary>
        private string _minCurrentText = "--";
        private string _maxCurrentText = "--";
        private string _minPowerText = "--";
        private string _maxPowerText = "--";

        private string _updateCheckStatus = string.Empty;
        private bool _autoUpdate = true;
        /// <summary>
        /// Alert threshold as a whole percent, with a text mirror at the same default for the input
        /// box.
        /// </summary>
        private int _alertCurrentThresholdPct = 90;

        private string _alertCurrentThresholdInput = "90";
        private int    _soundOnOutputStartVolume    = 3;
        private int    _soundOnOutputStopVolume     = 3;

        private string _voiceLastCommand = "";
        private string _voiceStatus      = "Wyłączone";
        private string _voiceLanguage    = "pl";
        private int    _voiceMicIndex    = -1;
        private float  _voiceConfidence  = 0.25f;
        private int    _voiceDebounceMs  = 1000;
        private string _voiceModelStatusEn = "";
        private string _voiceDebounceInput = "2000";
        private string _voiceDebugLive     = "";
        private string _voiceModelStatus   = "";
        /// <summary>
        /// An ObservableCollection, so bound views see lines as they are added or cleared;
        /// ClearVoiceDebugLogCommand empties it.
        /// </summary>
        public ObservableCollection<string> VoiceDebugLog { get; } = new();
        public List<string> VoiceIniStartPhrases { get; private set; } = new();
        public List<string> VoiceIniStopPhrases  { get; private set; } = new();

        public bool IsUpdating { get; private set; }

        private ObservableCollection<string> _availablePorts = new ObservableCollection<string>();

        private int _ridenSlaveAddress = 1;
        private string _lanIpAddress = string.Empty;
        private int _lanPort = 18190;
        private string _netIpAddress = string.Empty;
        private string _netSubnetMask = string.Empty;
        private string _netGateway = string.Empty;
        private string _netPort = string.Empty;
        private string _netStatusText = string.Empty;

        public RelayCommand QuickConnectCommand { get; }

        public RelayCommand CheckForUpdateCommand { get; }
        public RelayCommand InstallUpdateCommand { get; }
        public RelayCommand ShowUpdateConfirmCommand { get; }
        public RelayCommand CancelUpdateCommand { get; }
        public RelayCommand ExportDataCommand { get; }

        private ObservableCollection<QuickPreset> _quickPresets = new ObservableCollection<QuickPreset>();

        private bool _showGridLines = true;
        private bool _showCurrentLines = true;
        private bool _showVoltageAxis = true;
        private double _lineThickness = 1.5;
        private int _chartIntervalMs = 100;
        private int _pollingIntervalMs = 25;
        private int _displayFontSize = 36;
        private int _displayFontSizeV = 36;
        private int _displayFontSizeA = 36;
        private int _displayFontSizeW = 36;
        private double _displayOutlineThickness = 1.5;
        private Color _displayOutlineColor = Color.FromArgb(0xCC, 0x00, 0x00, 0x00);
        private bool _watermarkEnabled = true;
        private string _watermarkText = "K0R@Dus";
        private string _watermarkImagePath = string.Empty;
        private int _watermarkWidth = 340;
        private int _watermarkHeight = 140;
        private int _watermarkAlpha = 46;
        private Color _voltageColor = Color.FromRgb(0xDD, 0x44, 0x44);
        private Color _currentColor = Color.FromRgb(0xFF, 0x88, 0x00);
        private Color _powerColor = Color.FromRgb(0x44, 0x88, 0xFF);
        private Color _chartAxisColor = Color.FromRgb(0xAA, 0xAA, 0xAA);
        private float _chartAxisFontSize = 10f;
        private string _chartAxisFontName = "Lucida Console";
        private double _floatBgOpacity = 8.0;
        private Color _indicatorVColor = Color.FromRgb(0xFF, 0x55, 0x66);
        private Color _indicatorAColor = Color.FromRgb(0xFF, 0x99, 0x33);
        private Color _indicatorWColor = Color.FromRgb(0x44, 0x99, 0xFF);
        private Color _settingsThemeMainBg    = Color.FromRgb(0x1A, 0x1A, 0x1A);
        private Color _settingsThemePanelBg   = Color.FromRgb(0x25, 0x25, 0x25);
        private Color _settingsThemeCardBg    = Color.FromRgb(0x1E, 0x1E, 0x1E);
        private Color _settingsThemeChartBg   = Color.FromRgb(0x22, 0x22, 0x22);
        private Color _settingsThemeBorder    = Color.FromRgb(0x33, 0x33, 0x33);
        private Color _settingsThemeText      = Color.FromRgb(0xFF, 0xFF, 0xFF);
        private Color _settingsThemeTextMuted = Color.FromRgb(0x99, 0x99, 0x99);
        private Color _settingsThemeButtonBg  = Color.FromRgb(0x2D, 0x2D, 0x3D);
        private Color _settingsThemeButtonText= Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _settingsThemeSchemaBg  = Color.FromRgb(0x3D, 0x3D, 0x4D);
        private Color _settingsThemeTabText   = Color.FromRgb(0x99, 0x99, 0x99);
        private Color _settingsThemePresetText= Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _settingsThemePresetBg  = Color.FromRgb(0x30, 0x30, 0x30);
        private Color _presetLabelText        = Color.FromRgb(0x44, 0x99, 0xFF);
        private Color _listItemText           = Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _listItemUnselectedText = Color.FromRgb(0xE5, 0xE5, 0xE5);
        private Color _listItemHoverBg        = Color.FromRgb(0x3D, 0x4D, 0x5D);
        private Color _listItemSelectedBg     = Color.FromRgb(0x4D, 0x7D, 0x9D);
        private Color _listItemSelectedText   = Color.FromRgb(0xFF, 0xFF, 0xFF);
        private Color _listBoxBg              = Color.FromRgb(0x2A, 0x2A, 0x2A);
        private Color _settingsCheckBoxText   = Color.FromRgb(0xFF, 0xFF, 0xFF);

        private Color _col1 = Color.FromRgb(0x1E, 0x3F, 0x2B);
        private Color _col2 = Color.FromRgb(0x2E, 0x5F, 0x3F);
        private Color _col3 = Color.FromRgb(0x3F, 0x1E, 0x1E);
        private Color _col4 = Color.FromRgb(0x5F, 0x2E, 0x2E);
        private Color _col5 = Color.FromRgb(0x4A, 0xEA, 0x7F);
        private Color _col6 = Color.FromRgb(0xFF, 0x6B, 0x6B);
        private Color _col7 = Color.FromRgb(0x22, 0x44, 0x00);
        private Color _col8 = Color.FromRgb(0x44, 0xEE, 0x44);

        private Color _themeMainBg    = Color.FromRgb(0x0A, 0x0A, 0x18);
        private Color _themePanelBg   = Color.FromRgb(0x11, 0x11, 0x2A);
        private Color _themeCardBg    = Color.FromRgb(0x06, 0x06, 0x10);
        private Color _themeChartBg   = Color.FromRgb(0x15, 0x15, 0x30);
        private Color _themeBorder    = Color.FromRgb(0x2A, 0x2A, 0x55);
        private Color _themeText      = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeTextMuted = Color.FromRgb(0x6F, 0x78, 0xB0);

        private Color _themeButtonText         = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeUpDownButtonText   = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeUpDownButtonBg     = Color.FromRgb(0x1E, 0x1E, 0x38);
        private Color _themeIconButtonBg       = Color.FromRgb(0x1E, 0x1E, 0x38);
        private Color _themeIconColor          = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeStartButtonText    = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeStartButtonBg      = Color.FromRgb(0x1E, 0x1E, 0x38);
        private Color _themeConnectButtonText  = Color.FromRgb(0xE8, 0xE8, 0xFF);
        private Color _themeConnectButtonBg    = Color.FromRgb(0x1E, 0x1E, 0x38);

        /// <summary>
        /// Holds up to 5000 DeviceSample entries; readonly keeps the same buffer instance for the
        /// view model's lifetime.
        /// </summary>
        private readonly RingBuffer<DeviceSample> _sampleBuffer = new RingBuffer<DeviceSample>(5000);
        private string _windowMode = "compact";
        private bool _presetsExpanded = true;
        private bool _showPresetsInMain = true;
        private string _presetsPosition = "Bottom";
        private bool _showMinMaxIndicator = true;
        private bool _showPowerPanel = true;
        private bool _chartYBelowZero = true;
        private double _chartMaxVoltage = 3.0;
        /// <summary>
        /// Each protection and soft limit has a double value and a text mirror written with three
        /// decimals, e.g. 13.0 as "13.000".
        /// </summary>
        private double _ovpLimit = 13.0;
        private double _ocpLimit = 3.5;
        private string _ovpLimitInput = "13.000";
        private string _ocpLimitInput = "3.500";
        private double _softVoltageLimit = 30.00;
        private double _softCurrentLimit = 5.00;
        private string _softVoltageLimitInput = "30.000";
        private string _softCurrentLimitInput = "5.000";
        private bool _showChartTooltip = true;
        private bool _showTooltipCurrent = true;
        private bool _showLeftAxis = true;
        private int _gridStepX = 20;
        private bool _settingsPanelVisible = true;
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any voice work is queued
        /// returns at once.
        /// </summary>
        private Task _voiceWork = Task.CompletedTask;
        private readonly object _voiceWorkLock = new();

        /// <summary>
        /// The view model starts without a licence; HasLicense is false until something sets it.
        /// </summary>
        private LicenseViewModel _license = new LicenseViewModel { HasLicense = false };
        private string _licenseEmail   = "";
        private string _licenseKey     = "";
        private string _licenseStatusMessage = "";

        /// <summary>
        /// A fresh GUID per instance in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        private string _obsControlSession = Guid.NewGuid().ToString("N");
        private string _skinName = "Classic";
        /// <summary>
        /// The ordinal comparer makes colour keys case-sensitive and independent of culture.
        /// </summary>
        private Dictionary<string, string> _premiumColors = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Steps run in a set order. Commands are created first; their lambdas only run later, when
        /// invoked or re-queried. LoadSettings runs before _autoUpdate is read, so whatever value
        /// it leaves there decides the update check. The licence task exists before the update task
        /// awaits it. The UI timer and the poll loop start only after settings and ports are in
        /// place.
        /// </summary>
        public MainViewModel()
        {
            // RelayCommand evaluates these predicates to enable or disable bound controls. Range
            // toggling needs a connected device that also reports IsConnectedRidenPrecision.
            TogglePanelLockCommand = new RelayCommand(async () => await TogglePanelLockAsync(), () => IsConnected);
            ToggleOvpCommand       = new RelayCommand(async () => await ToggleOvpAsync(),       () => IsConnected && OvpEnabled);
            ToggleOcpCommand       = new RelayCommand(async () => await ToggleOcpAsync(),       () => IsConnected && OcpEnabled);
            ToggleRidenRangeCommand = new RelayCommand(async () => await ToggleRidenRangeAsync(), () => IsConnected && IsConnectedRidenPrecision);
            // Allowed when disconnected or when output is off, so the only blocked case is
            // connected with output on. This stops a disconnect while the output is live.
            ConnectCommand = new RelayCommand(async () => await ToggleConnectionAsync(), () => !IsConnected || !IsOutputOn);
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            RefreshVoiceMicsCommand = new RelayCommand(() => { OnPropertyChanged(nameof(VoiceMicrophones)); OnPropertyChanged(nameof(VoiceMicComboIndex)); RefreshVoicePhrasesDisplay(); });
            ToggleVoiceMuteCommand = new RelayCommand(() => { VoiceMuted = !VoiceMuted; });
            ClearVoiceDebugLogCommand = new RelayCommand(ClearVoiceDebugLog);
            DownloadVoiceModelCommand   = new RelayCommand(async () => await DownloadVoiceModelAsync(),   () => !_voiceModelDownloading);
            DownloadVoiceModelEnCommand = new RelayCommand(async () => await DownloadVoiceModelEnAsync(), () => !_voiceModelDownloadingEn);
            DeleteVoiceModelPlCommand   = new RelayCommand(() => DeleteVoiceModelPl());
            DeleteVoiceModelEnCommand   = new RelayCommand(() => DeleteVoiceModelEn());
            ToggleOutputCommand = new RelayCommand(async () => await ToggleOutputAsync());
            // A preset can be applied unless output is on and it is the running preset. A null
            // preset gives a null Name, which passes unless _runningPresetName is also null.
            ApplyPresetCommand = new RelayCommand<QuickPreset>(async preset => await ApplyPresetAsync(preset),
                preset => !IsOutputOn || preset?.Name != _runningPresetName);

            // Fixed steps: 0.1 for voltage and 0.01 for current, in both directions.
            IncreaseVoltageCommand = new RelayCommand(() => AdjustVoltage(0.1));
            DecreaseVoltageCommand = new RelayCommand(() => AdjustVoltage(-0.1));
            IncreaseCurrentCommand = new RelayCommand(() => AdjustCurrent(0.01));
            DecreaseCurrentCommand = new RelayCommand(() => AdjustCurrent(-0.01));

            ShowInfoCommand        = new RelayCommand(() => ShowInfoOverlay = true);
            ToggleSettingsCommand  = new RelayCommand(() => SettingsPanelVisible = !SettingsPanelVisible);
            TogglePresetsCommand   = new RelayCommand(() => PresetsExpanded = !PresetsExpanded);
            CloseInfoCommand       = new RelayCommand(() => ShowInfoOverlay = false);
            ReadNetworkSettingsCommand = new RelayCommand(async () => await ReadNetworkSettingsAsync());
            ApplyNetworkSettingsCommand = new RelayCommand(async () => await ApplyNetworkSettingsAsync());

            // Only ever connects, never disconnects. The inner IsConnected check repeats the
            // predicate because Execute can be called without CanExecute being checked first.
            QuickConnectCommand = new RelayCommand(async () =>
            {
                if (!IsConnected)
                    await ToggleConnectionAsync();
            }, () => !IsConnected);

            // The manual check passes false, while the automatic startup check passes true.
            CheckForUpdateCommand    = new RelayCommand(async () => await CheckForUpdateAsync(false), () => !IsDownloadingUpdate);
            // Installing an update is blocked while the output is on or a download is running.
            InstallUpdateCommand     = new RelayCommand(async () => await DoInstallUpdateAsync(), () => !IsOutputOn && !IsDownloadingUpdate);
            ShowUpdateConfirmCommand = new RelayCommand(() => UpdateConfirmVisible = true, () => IsUpdateAvailable && !IsDownloadingUpdate);
            CancelUpdateCommand      = new RelayCommand(() => UpdateConfirmVisible = false);
            // Export needs a finished recording with at least one chart point (_chartCount > 0).
            ExportDataCommand        = new RelayCommand(async () => await ExportChartDataAsync(), () => !IsChartRecording && _chartCount > 0);

            LoadSettings();
            RefreshPorts();
            // Both protection states are forced off after settings load, whatever was loaded.
            OvpActive = false;
            OcpActive = false;
            // The licence is validated against the server at start; the update check waits for it.
            _licenseService = new LicenseService(ServerEndpoints.UrlsFor("/api/licence_check.php").First());
            // The task is kept so later code, such as the update check below, can await licence
            // initialisation.
            _licenseInitTask = InitializeLicenseAsync();
            // Runs on the thread pool without being awaited: it waits 3 s, then for the licence
            // task, then checks for updates.
            if (_autoUpdate)
                Task.Run(async () => { await Task.Delay(3000); await _licenseInitTask; await CheckForUpdateAsync(true); });

            // A DispatcherTimer raises Tick on the dispatcher thread that created it.
            // SnapshotAndRender therefore runs on the UI thread about ten times a second (100 ms).
            _uiRefreshTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // Discard parameters ignore the sender and event args; only the tick matters.
            _uiRefreshTimer.Tick += (_, _) => SnapshotAndRender();
            _uiRefreshTimer.Start();
            // The poll loop runs on the thread pool and is not awaited; the discard drops the
            // returned task.
            _ = Task.Run(() => PollLoopAsync(_pollCts.Token));

            ConfigureObsExport();
        }

        /// <summary>
        /// Flips OVP and sends the new state to the device; a device error flips it back and is
        /// shown in a message box, not rethrown.
        /// </summary>
        private async Task ToggleOvpAsync()
        {
            // Repeats the command predicate, so a direct call while disconnected or with OVP
            // disabled does nothing.
            if (!IsConnected || !OvpEnabled)
                return;

            // The state is flipped before the device call so the UI updates at once. For example,
            // false becomes true and true is sent. If the call throws, the catch flips it back to
            // false.
            OvpActive = !OvpActive;
            try
            {
                // Sends the new value, not a toggle request, so device and view model agree after
                // success.
                await _quaratorService.SetOvpStateAsync(OvpActive);
            }
            catch (Exception ex)
            {
                OvpActive = !OvpActive; // the device kept its state
                System.Windows.MessageBox.Show("OVP error: " + ex.Message, ".: K0R@Dus :.");
            }
        }

        /// <summary>
        /// Same flow as ToggleOvpAsync for OCP: guard, optimistic flip, send the new state, and on
        /// any exception flip back and show a message box instead of rethrowing.
        /// </summary>
        private async Task ToggleOcpAsync()
        {
            if (!IsConnected || !OcpEnabled)
                return;

            OcpActive = !OcpActive;
            try
            {
                await _quaratorService.SetOcpStateAsync(OcpActive);
            }
            catch (Exception ex)
            {
                OcpActive = !OcpActive; // the device kept its state
                System.Windows.MessageBox.Show("OCP error: " + ex.Message, ".: K0R@Dus :.");
            }
        }
    }
}
