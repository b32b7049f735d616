/*
 * Holds the view model's lifecycle code: loading persisted settings into fields at startup,
 * managing the voice-command service, checking for and installing updates, sending protection
 * settings to the device, debounced settings saves, and orderly shutdown. LoadSettings copies each
 * stored value into its backing field, substituting defaults or clamped values where the stored
 * one is unusable, and then queues theme application on the UI dispatcher. Voice service start and
 * dispose calls go through one serialized task chain, so a dispose of the old service always
 * finishes before the next service starts. SaveSettings and FlushPendingSettings share the
 * _settingsPending flag with the debounce timer, and Shutdown writes any pending save before it
 * tears the timer down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BRAVINO.Models;
using BRAVINO.MVVM;
using BRAVINO.Services;

namespace BRAVINO.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Fields are written directly rather than through their properties, so no change notifications
    /// or saves fire while loading. Zero or negative numeric values fall back to defaults, and some
    /// values are clamped into range.
    /// </summary>
    private void LoadSettings()
    {
        _settings = _settingsService.Load();
        _showVoltageLines = _settings.ShowVoltageLines;
        _showCurrentLines = _settings.ShowCurrentLines;
        _showVoltageAxis = _settings.ShowVoltageAxis;
        _showGridLines = _settings.ShowGridLines;
        _lineThickness = _settings.LineThickness;
        // A stored interval of 0 or less falls back to 300 ms; for example, 0 gives 300 and 150
        // stays 150.
        _chartIntervalMs = _settings.SamplingIntervalMs > 0 ? _settings.SamplingIntervalMs : 300;
        _language = _settings.Language;
        // The language list is fetched and the chosen language loaded before the notifications are
        // raised, so bindings read the new values.
        AvailableLanguages = LangService.Instance.GetAvailableLanguages();
        LangService.Instance.Load(_language);
        OnPropertyChanged(nameof(AvailableLanguages));
        OnPropertyChanged(nameof(SelectedLanguage));
        _watermarkEnabled = _settings.WatermarkEnabled;
        _watermarkText = _settings.WatermarkText;
        _watermarkImagePath = _settings.WatermarkImagePath;
        // Image mode is inferred from the presence of a stored image path, not from a separate
        // flag.
        _watermarkUseImageMode = !string.IsNullOrEmpty(_watermarkImagePath);
        _watermarkWidth = Math.Clamp(_settings.WatermarkImageWidth, 0, 9999);
        _watermarkHeight = Math.Clamp(_settings.WatermarkImageHeight, 0, 9999);
        _watermarkAlpha = Math.Clamp(_settings.WatermarkImageAlpha, 0, 255);
        // Runs after path, size and alpha are set, because it may depend on those fields.
        LoadWatermarkImage();
        _windowMode = _settings.WindowMode;
        // ColorFromHex returns null for unusable input; in that case the field keeps the value it
        // already had, and the same pattern repeats for every color below.
        var vc = ColorFromHex(_settings.VoltageLineColor);
        if (vc.HasValue) _voltageColor = vc.Value;
        var cc = ColorFromHex(_settings.CurrentLineColor);
        if (cc.HasValue) _currentColor = cc.Value;
        var pc = ColorFromHex(_settings.PowerLineColor);
        if (pc.HasValue) _powerColor = pc.Value;

        var axisC = ColorFromHex(_settings.ChartAxisColor);
        if (axisC.HasValue) _chartAxisColor = axisC.Value;
        _chartAxisFontSize = _settings.ChartAxisFontSize > 0 ? _settings.ChartAxisFontSize : 10f;
        _chartAxisFontName = !string.IsNullOrEmpty(_settings.ChartAxisFontName) ? _settings.ChartAxisFontName : "Lucida Console";
        _floatChartEnabled = _settings.FloatChartEnabled;
        _floatBgOpacity = _settings.FloatBgOpacity;
        _floatShowOverlay = _settings.FloatShowOverlay;
        var indV = ColorFromHex(_settings.IndicatorVColor);
        if (indV.HasValue) _indicatorVColor = indV.Value;
        var indA = ColorFromHex(_settings.IndicatorAColor);
        if (indA.HasValue) _indicatorAColor = indA.Value;
        var indW = ColorFromHex(_settings.IndicatorWColor);
        if (indW.HasValue) _indicatorWColor = indW.Value;

        var tmBg = ColorFromHex(_settings.ThemeMainBg);
        if (tmBg.HasValue) _themeMainBg = tmBg.Value;
        var tpBg = ColorFromHex(_settings.ThemePanelBg);
        if (tpBg.HasValue) _themePanelBg = tpBg.Value;
        var tcBg = ColorFromHex(_settings.ThemeCardBg);
        if (tcBg.HasValue) _themeCardBg = tcBg.Value;
        var tchBg = ColorFromHex(_settings.ThemeChartBg);
        if (tchBg.HasValue) _themeChartBg = tchBg.Value;
        var tb = ColorFromHex(_settings.ThemeBorder);
        if (tb.HasValue) _themeBorder = tb.Value;
        var tText = ColorFromHex(_settings.ThemeText);
        if (tText.HasValue) _themeText = tText.Value;
        var tMuted = ColorFromHex(_settings.ThemeTextMuted);
        if (tMuted.HasValue) _themeTextMuted = tMuted.Value;
        var tBtnText = ColorFromHex(_settings.ThemeButtonText);
        if (tBtnText.HasValue) _themeButtonText = tBtnText.Value;
        var tUdText = ColorFromHex(_settings.ThemeUpDownButtonText);
        if (tUdText.HasValue) _themeUpDownButtonText = tUdText.Value;
        var tUdBg = ColorFromHex(_settings.ThemeUpDownButtonBg);
        if (tUdBg.HasValue) _themeUpDownButtonBg = tUdBg.Value;
        var tIconBg = ColorFromHex(_settings.ThemeIconButtonBg);
        if (tIconBg.HasValue) _themeIconButtonBg = tIconBg.Value;
        var tIconC = ColorFromHex(_settings.ThemeIconColor);
        if (tIconC.HasValue) _themeIconColor = tIconC.Value;
        var tStBtnText = ColorFromHex(_settings.ThemeStartButtonText);
        if (tStBtnText.HasValue) _themeStartButtonText = tStBtnText.Value;
        var tStBtnBg = ColorFromHex(_settings.ThemeStartButtonBg);
        if (tStBtnBg.HasValue) _themeStartButtonBg = tStBtnBg.Value;
        var tCnBtnText = ColorFromHex(_settings.ThemeConnectButtonText);
        if (tCnBtnText.HasValue) _themeConnectButtonText = tCnBtnText.Value;
        var tCnBtnBg = ColorFromHex(_settings.ThemeConnectButtonBg);
        if (tCnBtnBg.HasValue) _themeConnectButtonBg = tCnBtnBg.Value;

        var sMainBg = ColorFromHex(_settings.SettingsThemeMainBg);
        if (sMainBg.HasValue) _settingsThemeMainBg = sMainBg.Value;
        var sPanelBg = ColorFromHex(_settings.SettingsThemePanelBg);
        if (sPanelBg.HasValue) _settingsThemePanelBg = sPanelBg.Value;
        var sMuted = ColorFromHex(_settings.SettingsThemeTextMuted);
        if (sMuted.HasValue) _settingsThemeTextMuted = sMuted.Value;
        var sBtnText = ColorFromHex(_settings.SettingsThemeButtonText);
        if (sBtnText.HasValue) _settingsThemeButtonText = sBtnText.Value;
        var sBtnBg = ColorFromHex(_settings.SettingsThemeButtonBg);
        if (sBtnBg.HasValue) _settingsThemeButtonBg = sBtnBg.Value;
        var sCardBg = ColorFromHex(_settings.SettingsThemeCardBg);
        if (sCardBg.HasValue) _settingsThemeCardBg = sCardBg.Value;
        var sChartBg = ColorFromHex(_settings.SettingsThemeChartBg);
        if (sChartBg.HasValue) _settingsThemeChartBg = sChartBg.Value;
        var sSchemaBg = ColorFromHex(_settings.SettingsThemeSchemaBg);
        if (sSchemaBg.HasValue) _settingsThemeSchemaBg = sSchemaBg.Value;
        var sText = ColorFromHex(_settings.SettingsThemeText);
        if (sText.HasValue) _settingsThemeText = sText.Value;
        var sTabText = ColorFromHex(_settings.SettingsThemeTabText);
        if (sTabText.HasValue) _settingsThemeTabText = sTabText.Value;
        var tPresetText = ColorFromHex(_settings.SettingsThemePresetText);
        if (tPresetText.HasValue) _settingsThemePresetText = tPresetText.Value;
        var tPresetBg = ColorFromHex(_settings.SettingsThemePresetBg);
        if (tPresetBg.HasValue) _settingsThemePresetBg = tPresetBg.Value;
        var tPresetLabel = ColorFromHex(_settings.PresetLabelText);
        if (tPresetLabel.HasValue) _presetLabelText = tPresetLabel.Value;
        var tLiText = ColorFromHex(_settings.ListItemText);
        if (tLiText.HasValue) _listItemText = tLiText.Value;
        var tLiUnselText = ColorFromHex(_settings.ListItemUnselectedText);
        if (tLiUnselText.HasValue) _listItemUnselectedText = tLiUnselText.Value;
        var tLiHoverBg = ColorFromHex(_settings.ListItemHoverBg);
        if (tLiHoverBg.HasValue) _listItemHoverBg = tLiHoverBg.Value;
        var tLiSelBg = ColorFromHex(_settings.ListItemSelectedBg);
        if (tLiSelBg.HasValue) _listItemSelectedBg = tLiSelBg.Value;
        var tLiSelText = ColorFromHex(_settings.ListItemSelectedText);
        if (tLiSelText.HasValue) _listItemSelectedText = tLiSelText.Value;
        var tLbBg = ColorFromHex(_settings.ListBoxBg);
        if (tLbBg.HasValue) _listBoxBg = tLbBg.Value;
        var tCbText = ColorFromHex(_settings.SettingsCheckBoxText);
        if (tCbText.HasValue) _settingsCheckBoxText = tCbText.Value;
        var c1 = ColorFromHex(_settings.Col1);
        if (c1.HasValue) _col1 = c1.Value;
        var c2 = ColorFromHex(_settings.Col2);
        if (c2.HasValue) _col2 = c2.Value;
        var c3 = ColorFromHex(_settings.Col3);
        if (c3.HasValue) _col3 = c3.Value;
        var c4 = ColorFromHex(_settings.Col4);
        if (c4.HasValue) _col4 = c4.Value;
        var c5 = ColorFromHex(_settings.Col5);
        if (c5.HasValue) _col5 = c5.Value;
        var c6 = ColorFromHex(_settings.Col6);
        if (c6.HasValue) _col6 = c6.Value;
        var c7 = ColorFromHex(_settings.Col7);
        if (c7.HasValue) _col7 = c7.Value;
        var c8 = ColorFromHex(_settings.Col8);
        if (c8.HasValue) _col8 = c8.Value;

        // Both theme passes are queued rather than run inline, so they run after the current
        // dispatcher work. They are skipped if no Application exists.
        Application.Current?.Dispatcher.InvokeAsync(ApplyFullTheme);

        Application.Current?.Dispatcher.InvokeAsync(ApplySettingsFullTheme);

        // RD6012P is remembered separately because the switch maps it to the RD6018 model; only
        // the flag forces the 6 A current range below.
        bool isRD6012P = _settings.SelectedDeviceModel == "RD6012P";
        // Any unrecognized or empty model name falls back to KA3005PS.
        _deviceModel = _settings.SelectedDeviceModel switch
        {
            "KWR102"    => DeviceModel.KWR102,
            "KA3010P"   => DeviceModel.KA3010P,
            "KA3010PS"  => DeviceModel.KA3010PS,
            "RD6018"    => DeviceModel.RD6018,
            "RD6012P"   => DeviceModel.RD6018,
            _           => DeviceModel.KA3005PS,
        };
        // Keeps the slave address in 1..255; a stored 0 becomes 1 and 300 becomes 255.
        _ridenSlaveAddress = Math.Clamp(_settings.RidenSlaveAddress, 1, 255);
        // The 6 A range is on if the setting says so or if the model is RD6012P.
        _ridenCurrentRange6A = _settings.RidenCurrentRange6A || isRD6012P;
        _isLan = _settings.ConnectionType == "LAN";
        _lanIpAddress = _settings.LanIpAddress;
        _lanPort = _settings.LanPort > 0 ? _settings.LanPort : 18190;
        _showPresetsInMain = _settings.ShowPresetsInMain;
        _presetsPosition = _settings.PresetsPosition;
        _showMinMaxIndicator = _settings.ShowMinMaxIndicator;
        _showMinMaxLive = _settings.ShowMinMaxLive;
        _rememberLastUsage = _settings.RememberLastUsage;
        _showPowerPanel = _settings.ShowPowerPanel;
        _showSetpointsInReadings = _settings.ShowSetpointsInReadings;
        _autoScaleMeasurementUnits = _settings.AutoScaleMeasurementUnits;
        _obsExportEnabled = _settings.ObsExportEnabled;
        _obsControlEnabled = _settings.ObsControlEnabled;
        _voltageReadingDecimalPlaces = _settings.VoltageReadingDecimalPlaces;
        _currentReadingDecimalPlaces = _settings.CurrentReadingDecimalPlaces;
        _powerReadingDecimalPlaces = _settings.PowerReadingDecimalPlaces;
        _skinName = SkinService.Normalize(_settings.SkinName);
        // Copies the dictionary with ordinal key comparison, so later edits do not change the
        // settings object's own dictionary.
        _premiumColors = new Dictionary<string, string>(_settings.PremiumColors, StringComparer.Ordinal);
        _chartYBelowZero = _settings.ChartYBelowZero;
        _transparentChartBg = _settings.TransparentChartBg;
        _showChartTooltip = _settings.ShowChartTooltip;
        _showTooltipCurrent = _settings.ShowTooltipCurrent;
        _showTooltipVoltage = _settings.ShowTooltipVoltage;
        _showTooltipPower = _settings.ShowTooltipPower;
        _showXAxisLabels = _settings.ShowXAxisLabels;
        _showLeftAxis = _settings.ShowLeftAxis;
        _gridStepX = _settings.GridStepX > 0 ? _settings.GridStepX : 20;
        _autoUpdate = _settings.AutoUpdate;
        _allowMultipleInstances = _settings.AllowMultipleInstances;
        _alertSoundsEnabled = _settings.AlertSoundsEnabled;
        // The threshold is kept in 50..99 percent, so a stored 120 becomes 99 and 10 becomes 50;
        // the input text mirrors the clamped value.
        _alertCurrentThresholdPct = Math.Clamp(_settings.AlertCurrentThresholdPct, 50, 99);
        _alertCurrentThresholdInput = _alertCurrentThresholdPct.ToString();
        _soundOnOutputStart = _settings.SoundOnOutputStart;
        _soundOnOutputStop = _settings.SoundOnOutputStop;
        // Volumes are kept in 1..5.
        _soundOnOutputStartVolume = Math.Clamp(_settings.SoundOnOutputStartVolume, 1, 5);
        _soundOnOutputStopVolume = Math.Clamp(_settings.SoundOnOutputStopVolume, 1, 5);
        RefreshVoicePhrasesDisplay();
        _voiceEnabled = _settings.VoiceEnabled;
        _voiceLanguage = _settings.VoiceLanguage;
        _voiceMicIndex = _settings.VoiceMicrophoneIndex;
        _voiceConfidence = _settings.VoiceConfidenceThreshold;
        _voiceDebounceMs = _settings.VoiceDebouncingMs;
        _voiceDebounceInput = _voiceDebounceMs.ToString();
        _voiceDebugMode = _settings.VoiceDebugMode;
        _pollingIntervalMs = _settings.PollingIntervalMs > 0 ? _settings.PollingIntervalMs : 25;
        _displayFontSize = _settings.DisplayFontSize > 0 ? _settings.DisplayFontSize : 36;
        _displayFontSizeV = _settings.DisplayFontSizeV > 0 ? _settings.DisplayFontSizeV : 36;
        _displayFontSizeA = _settings.DisplayFontSizeA > 0 ? _settings.DisplayFontSizeA : 36;
        _displayFontSizeW = _settings.DisplayFontSizeW > 0 ? _settings.DisplayFontSizeW : 36;
        _displayOutlineEnabled = _settings.DisplayOutlineEnabled;
        _displayOutlineThickness = _settings.DisplayOutlineThickness > 0 ? _settings.DisplayOutlineThickness : 1.5;
        var dOutline = ColorFromHex(_settings.DisplayOutlineColor);
        // Falls back to black at alpha 0xCC when the stored color is unusable, unlike the colors
        // above, which keep their previous value.
        _displayOutlineColor = dOutline.HasValue ? dOutline.Value : Color.FromArgb(0xCC, 0x00, 0x00, 0x00); // default 80% opacity black
        _ovpEnabled = _settings.OvpEnabled;
        _ovpLimit = _settings.OvpLimit;
        _ovpLimitInput = _settings.OvpLimit.ToString(VoltageFormat);
        _ocpEnabled = _settings.OcpEnabled;
        _ocpLimit = _settings.OcpLimit;
        _ocpLimitInput = _settings.OcpLimit.ToString(CurrentFormat);
        _softVoltageLimitEnabled = _settings.SoftVoltageLimitEnabled;
        // Negative soft limits become 0 before formatting; for example, -2 is shown as "00.000".
        _softVoltageLimit = Math.Max(0, _settings.SoftVoltageLimit);
        _softVoltageLimitInput = _softVoltageLimit.ToString("00.000");
        _softCurrentLimitEnabled = _settings.SoftCurrentLimitEnabled;
        _softCurrentLimit = Math.Max(0, _settings.SoftCurrentLimit);
        _softCurrentLimitInput = _softCurrentLimit.ToString("00.000");
        _allowVoltageAdjustDuringRun = _settings.AllowVoltageAdjustDuringRun;
        _allowCurrentAdjustDuringRun = _settings.AllowCurrentAdjustDuringRun;
        // Presets are rebuilt from scratch; GroupBy keeps only the first preset for each duplicate
        // name.
        _quickPresets.Clear();
        foreach (var p in _settings.Presets.GroupBy(p => p.Name).Select(g => g.First()))
        {
            var qp = new QuickPreset { Name = p.Name, Voltage = p.Voltage, Current = p.Current, Enabled = p.Enabled };
            // Toggling Enabled on a preset refreshes ActivePresets and schedules a debounced save.
            // The handler is attached only to these freshly created presets.
            qp.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(QuickPreset.Enabled)) { OnPropertyChanged(nameof(ActivePresets)); SaveSettings(); } };
            _quickPresets.Add(qp);
        }
        // When the settings ini file does not exist yet in the roaming application data folder, a
        // save is scheduled so that the loaded defaults are written to disk.
        if (!File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno", "garreno.ini")))
            SaveSettings();
    }

    /// <summary>
    /// Appends work to a single task chain so voice jobs run one at a time, in call order, on the
    /// thread pool. Each job catches and logs its own exceptions, so a failing job never breaks the
    /// chain for the jobs after it.
    /// </summary>
    private void QueueVoiceWork(Action work, string errorContext)
    {
        // The lock makes reading and replacing the chain tail atomic when calls come from more
        // than one thread.
        lock (_voiceWorkLock)
        {
            _voiceWork = _voiceWork.ContinueWith(_ =>
            {
                try { work(); }
                catch (Exception ex) { LogService.WriteError(errorContext, ex); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Waits up to timeoutMs for every job queued so far; jobs queued afterwards are not awaited. A
    /// timeout or exception is ignored.
    /// </summary>
    private void FlushVoiceWork(int timeoutMs)
    {
        Task pending;
        // Snapshot the tail under the lock, then wait outside it so new work can still be queued
        // meanwhile.
        lock (_voiceWorkLock) { pending = _voiceWork; }
        try { pending.Wait(timeoutMs); } catch { }
    }

    /// <summary>
    /// Replaces any running service with a new one built from the current voice settings. Start
    /// runs on the voice chain, after the previous service's dispose.
    /// </summary>
    private void StartVoiceService()
    {
        StopVoiceService();

        var svc = new VoiceCommandService
        {
            MicrophoneDeviceIndex = _voiceMicIndex,
            ConfidenceThreshold = _voiceConfidence,
            DebouncingMs = _voiceDebounceMs,
            DebugMode = _voiceDebugMode,
            VoiceLanguage = _voiceLanguage,
        };
        svc.CommandRecognized += OnVoiceCommandRecognized;
        // Status events arrive off the UI thread and are marshalled to the dispatcher. Once a
        // newer service has replaced this one, or the service was stopped, its updates are ignored
        // because this handler is never detached.
        svc.StatusChanged += s => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(_voiceService, svc))
                VoiceStatus = s;
        });
        svc.DebugResult += OnVoiceDebugResult;
        svc.PartialResult += OnVoicePartialForDebug;
        _voiceService = svc;
        // The field is set before Start is queued, so events raised during startup already pass
        // the ReferenceEquals check.
        QueueVoiceWork(svc.Start, "[Voice] Błąd startu usługi");
    }

    /// <summary>
    /// Detaches the handlers and clears the field at once, while the actual dispose runs later on
    /// the voice chain; calling this with no service is a no-op.
    /// </summary>
    private void StopVoiceService()
    {
        var old = _voiceService;
        if (old is null) return;

        old.CommandRecognized -= OnVoiceCommandRecognized;
        old.DebugResult -= OnVoiceDebugResult;
        old.PartialResult -= OnVoicePartialForDebug;
        _voiceService = null;
        QueueVoiceWork(old.Dispose, "[Voice] Błąd zwalniania modelu");

        // The UI status is reset right away, without waiting for the queued dispose to finish.
        VoiceStatus = "Wyłączone";
        VoiceDebugLive = "";
    }

    /// <summary>
    /// Restarts only when voice is enabled and a device is connected; otherwise the current
    /// service, if any, is left as it is.
    /// </summary>
    private void RestartVoiceService()
    {
        if (_voiceEnabled && IsConnected)
            StartVoiceService();
    }

    /// <summary>
    /// Writes pending settings immediately instead of waiting for the debounce timer; it does
    /// nothing when nothing is pending.
    /// </summary>
    public void FlushPendingSettings()
    {
        if (_settingsPending)
            PerformSettingsSaveInternal();
    }

    /// <summary>
    /// Recognition events are marshalled to the dispatcher. The mute flag is checked when the work
    /// runs, not when the event was raised.
    /// </summary>
    private void OnVoiceCommandRecognized(string action)
    {
        Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            if (_voiceMuted) return;
            VoiceLastCommand = action;
            switch (action)
            {
                // Both commands use the same toggle, guarded so that start only acts when output
                // is off and stop only when it is on; repeating a command therefore changes
                // nothing. Other actions are recorded in VoiceLastCommand but otherwise ignored.
                case "start":
                    if (!IsConnected || IsOutputOn) break;
                    await ToggleOutputHotkeyAsync().ConfigureAwait(true);
                    break;
                case "stop":
                    if (!IsConnected || !IsOutputOn) break;
                    await ToggleOutputHotkeyAsync().ConfigureAwait(true);
                    break;
            }
        });
    }

    /// <summary>
    /// Tears down in a fixed order: the OBS parts, then cancellation, the license wait, the device
    /// disconnect, the pending settings save, polling, the timer, the device service, and finally
    /// voice. Every step sits in try/catch blocks, so Shutdown does not throw.
    /// </summary>
    public void Shutdown()
    {
        try
        {
            _obsTimer?.Stop();
            _obsPublisher?.Dispose();
            _obsControlServer?.Dispose();
            // Cancelling first signals background work tied to the token before the blocking waits
            // below.
            if (!_shutdownCts.IsCancellationRequested) _shutdownCts.Cancel();
            if (_licenseInitTask is not null && !_licenseInitTask.IsCompleted)
            {
                // Waits at most 2 seconds for license initialization, so a hung task cannot stall
                // exit.
                _licenseInitTask.Wait(TimeSpan.FromSeconds(2));
                _licenseInitTask = null;
            }
            // The disconnect is bounded to 2 seconds and its failure is ignored.
            if (IsConnected && _quaratorService is not null)
                try { _quaratorService.DisconnectAsync().Wait(TimeSpan.FromSeconds(2)); } catch { }
            // The pending save is written before the debounce timer is stopped and dropped,
            // otherwise the last changes would be lost.
            if (_settingsPending)
                PerformSettingsSaveInternal();
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            if (_settingsSaveTimer is not null) { _settingsSaveTimer.Stop(); _settingsSaveTimer = null; }
            if (_quaratorService is not null) { try { _quaratorService.Dispose(); } catch { } _quaratorService = null; }
            if (_licenseService is not null) { _licenseService = null; }
            // Stop queues the voice model dispose; the flush then waits up to 3 seconds for it and
            // any earlier voice work.
            try { StopVoiceService(); FlushVoiceWork(3000); } catch { }
            // The token source is disposed last, after everything that might read it has been
            // stopped.
            _shutdownCts?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Sends the OVP on/off state; it does nothing when disconnected or without a device service,
    /// and errors are ignored. The state and limit methods below follow the same pattern, but the
    /// limit versions return a Task that callers can await.
    /// </summary>
    private async void SendOvpStateAsync()
    {
        try { if (IsConnected && _quaratorService is not null) await _quaratorService.SetOvpStateAsync(_ovpEnabled); } catch { }
    }

    private async Task SendOvpLimitAsync()
    {
        try { if (IsConnected && _quaratorService is not null) await _quaratorService.SetOvpLimitAsync(_ovpLimit); } catch { }
    }

    private async void SendOcpStateAsync()
    {
        try { if (IsConnected && _quaratorService is not null) await _quaratorService.SetOcpStateAsync(_ocpEnabled); } catch { }
    }

    private async Task SendOcpLimitAsync()
    {
        try { if (IsConnected && _quaratorService is not null) await _quaratorService.SetOcpLimitAsync(_ocpLimit); } catch { }
    }

    /// <summary>
    /// With autoCheck true, the license and "no update" outcomes leave the status text empty, so
    /// background checks stay silent. UI properties are always set through the dispatcher because
    /// the network call resumes off the UI thread.
    /// </summary>
    private async Task CheckForUpdateAsync(bool autoCheck = false)
    {
        if (!License.HasLicense) { await Application.Current.Dispatcher.InvokeAsync(() => { UpdateCheckStatus = autoCheck ? string.Empty : "Aktualizacje wymagają ważnej licencji"; }); return; }
        if (!UpdatesAllowed) { await Application.Current.Dispatcher.InvokeAsync(() => { UpdateCheckStatus = autoCheck ? string.Empty : "Licencja nie pozwala na aktualizacje"; }); return; }
        // CanExecuteChanged is raised before and after the check so the command's enabled state is
        // re-evaluated around the request.
        await Application.Current.Dispatcher.InvokeAsync(() => { UpdateCheckStatus = Lang["UPD_CHECKING"]; CheckForUpdateCommand?.RaiseCanExecuteChanged(); });
        var info = await BRAVINO.Services.UpdateService.CheckAsync().ConfigureAwait(false);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CheckForUpdateCommand?.RaiseCanExecuteChanged();
            // A null result means no update is available.
            if (info is null) { UpdateCheckStatus = autoCheck ? string.Empty : Lang["UPD_NO_UPDATE"]; return; }
            // Stores the version and URL that DoInstallUpdateAsync needs; the URL stays empty
            // until a check finds an update.
            _updateVersion = info.Version;
            _updateUrl = info.Url;
            UpdateAvailableVersion = info.Version;
            UpdateCheckStatus = string.Empty;
            InstallUpdateCommand?.RaiseCanExecuteChanged();
        });
    }

    /// <summary>
    /// Refuses to install while output is on, and does nothing until a check has stored a download
    /// URL. On success it hands off to the installer, which exits the application.
    /// </summary>
    private async Task DoInstallUpdateAsync()
    {
        if (IsOutputOn) { UpdateCheckStatus = "Wyłącz zasilanie przed aktualizacją"; return; }
        if (string.IsNullOrEmpty(_updateUrl)) return;
        UpdateConfirmVisible = false;
        IsDownloadingUpdate = true;
        UpdateCheckStatus = string.Format(Lang["UPDATE_DOWNLOADING"], _updateVersion);
        try
        {
            // Progress<int> posts each report to the context it was created on, so the percentage
            // updates run on the caller's thread.
            var progress = new Progress<int>(p =>
            {
                UpdateProgress = p;
                UpdateCheckStatus = $"{string.Format(Lang["UPDATE_DOWNLOADING"], _updateVersion)} {p}%";
            });
            var installerPath = await BRAVINO.Services.UpdateService.DownloadAsync(_updateUrl, progress).ConfigureAwait(false);
            UpdateCheckStatus = "Zamykanie aplikacji przed instalacją...";
            UpdateProgress = 100;
            // Waits 2.5 seconds after the download before settings are flushed and the device is
            // disconnected.
            await Task.Delay(2500).ConfigureAwait(false);
            // Pending settings are flushed on the dispatcher, where the save timer and settings
            // state live; an error there does not stop the install.
            await Application.Current.Dispatcher.InvokeAsync(() => { try { FlushPendingSettings(); } catch { } });
            IsUpdating = true;
            // A failed disconnect is only logged; installation continues anyway.
            if (IsConnected)
            {
                try
                {
                    await _quaratorService!.DisconnectAsync().ConfigureAwait(false);
                    await Application.Current.Dispatcher.InvokeAsync(() => { IsConnected = false; DeviceInfo = string.Empty; });
                }
                catch (Exception ex) { LogService.WriteError("[Update] Rozłączenie przed aktualizacją nie powiodło się", ex); }
            }
            // The installer runs on the thread pool, and its status callback uses a blocking
            // dispatcher Invoke to update the UI.
            _ = Task.Run(() => BRAVINO.Services.UpdateService.InstallAndExit(
                installerPath!,
                status => Application.Current?.Dispatcher?.Invoke(() => UpdateCheckStatus = status)));
        }
        catch (Exception ex)
        {
            // On any failure the download flag is cleared and the status returns to "update
            // available", so the user can try again.
            IsDownloadingUpdate = false;
            UpdateCheckStatus = string.Format(Lang["UPDATE_AVAILABLE"], _updateVersion);
            System.Windows.MessageBox.Show($"Update install error: {ex.Message}\n{ex}", ".: K0R@Dus :.");
        }
    }

    /// <summary>
    /// Debounces saves: each call marks settings pending and restarts a 1 second timer, so a burst
    /// of calls produces one write. For example, calls at 0, 0.4 and 0.8 seconds lead to a single
    /// save at about 1.8 seconds.
    /// </summary>
    public void SaveSettings()
    {
        _settingsPending = true;
        if (_settingsSaveTimer is null)
        {
            // This DispatcherTimer constructor starts the timer immediately, so the first call
            // needs no Start. The timer is bound to the application dispatcher, or to the current
            // thread's dispatcher if there is no Application.
            _settingsSaveTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (s, e) =>
            {
                PerformSettingsSaveInternal();
            }, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
        }
        else
        {
            // Stop followed by Start resets the countdown to a full second.
            _settingsSaveTimer.Stop();
            _settingsSaveTimer.Start();
        }
    }
}
