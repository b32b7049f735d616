/*
 * Loads the persisted settings into the view model's backing fields and manages its shutdown,
 * voice-command service, update check and install, protection-limit commands and deferred settings
 * saves. LoadSettings copies each setting into a field, applying defaults and clamps, then queues
 * the theme refresh on the dispatcher and rebuilds the quick presets. Voice start, stop and
 * dispose calls run one after another on a single task chain guarded by _voiceWorkLock, so a new
 * recognizer never starts before the old one is disposed. SaveSettings only marks the settings
 * dirty and arms a one-second DispatcherTimer. FlushPendingSettings and Shutdown write pending
 * changes immediately.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BRAVINO.Services;
using ScottPlot;
using ScottPlot.Plottables;
using BRAVINO.Models;
using BRAVINO.MVVM;
using System.IO.Ports;
using System.Windows.Controls;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        private void LoadSettings()
        {
            // Everything below reads from this one loaded object. Fields are set directly rather
            // than through properties, so no change notifications fire except the ones raised
            // explicitly.
            _settings = _settingsService.Load();

            _showVoltageLines = _settings.ShowVoltageLines;
            _showCurrentLines = _settings.ShowCurrentLines;
            _showVoltageAxis  = _settings.ShowVoltageAxis;
            _showGridLines    = _settings.ShowGridLines;
            _lineThickness    = _settings.LineThickness;
            // A zero or negative interval falls back to 300 ms. The same "> 0 or default" pattern
            // is used below for font sizes, LAN port, grid step and polling interval.
            _chartIntervalMs  = _settings.SamplingIntervalMs > 0
                ? _settings.SamplingIntervalMs
                : 300;

            _language = _settings.Language;
            // The language list and strings are loaded before the two notifications so bound
            // controls read the new values.
            AvailableLanguages = LangService.Instance.GetAvailableLanguages();
            LangService.Instance.Load(_language);
            OnPropertyChanged(nameof(AvailableLanguages));
            OnPropertyChanged(nameof(SelectedLanguage));

            _watermarkEnabled   = _settings.WatermarkEnabled;
            _watermarkText      = _settings.WatermarkText;
            _watermarkImagePath = _settings.WatermarkImagePath;
            // Image mode is inferred from the stored path rather than stored on its own. Any
            // non-empty path selects image mode.
            _watermarkUseImageMode = !string.IsNullOrEmpty(_watermarkImagePath);
            // Size is clamped to 0..9999 and alpha to 0..255; for example, a stored alpha of 300
            // becomes 255.
            _watermarkWidth   = Math.Clamp(_settings.WatermarkImageWidth,  0, 9999);
            _watermarkHeight  = Math.Clamp(_settings.WatermarkImageHeight, 0, 9999);
            _watermarkAlpha   = Math.Clamp(_settings.WatermarkImageAlpha,  0, 255);
            LoadWatermarkImage();

            _windowMode = _settings.WindowMode;

            // ColorFromHex returns a nullable color. When it returns null, the field keeps
            // whatever value it already held, so an unparsable entry leaves the existing color in
            // place.
            var vc = ColorFromHex(_settings.VoltageLineColor); if (vc.HasValue) _voltageColor = vc.Value;
            var ac = ColorFromHex(_settings.CurrentLineColor); if (ac.HasValue) _currentColor = ac.Value;
            var pc = ColorFromHex(_settings.PowerLineColor);   if (pc.HasValue) _powerColor   = pc.Value;

            var cax = ColorFromHex(_settings.ChartAxisColor); if (cax.HasValue) _chartAxisColor = cax.Value;
            // A non-positive font size falls back to 10, and an empty font name falls back to
            // "Lucida Console".
            _chartAxisFontSize = _settings.ChartAxisFontSize > 0f ? _settings.ChartAxisFontSize : 10f;

            _chartAxisFontName = !string.IsNullOrEmpty(_settings.ChartAxisFontName) ? _settings.ChartAxisFontName : "Lucida Console";
            _floatChartEnabled = _settings.FloatChartEnabled;
            _floatBgOpacity    = _settings.FloatBgOpacity;
            _floatShowOverlay  = _settings.FloatShowOverlay;
            var fiv = ColorFromHex(_settings.IndicatorVColor); if (fiv.HasValue) _indicatorVColor = fiv.Value;
            var fia = ColorFromHex(_settings.IndicatorAColor); if (fia.HasValue) _indicatorAColor = fia.Value;
            var fiw = ColorFromHex(_settings.IndicatorWColor); if (fiw.HasValue) _indicatorWColor = fiw.Value;

            var tmb = ColorFromHex(_settings.ThemeMainBg); if (tmb.HasValue) _themeMainBg = tmb.Value;
            var tpb = ColorFromHex(_settings.ThemePanelBg); if (tpb.HasValue) _themePanelBg = tpb.Value;
            var tcb = ColorFromHex(_settings.ThemeCardBg); if (tcb.HasValue) _themeCardBg = tcb.Value;
            var chb = ColorFromHex(_settings.ThemeChartBg); if (chb.HasValue) _themeChartBg = chb.Value;
            var tb = ColorFromHex(_settings.ThemeBorder); if (tb.HasValue) _themeBorder = tb.Value;
            var tt = ColorFromHex(_settings.ThemeText); if (tt.HasValue) _themeText = tt.Value;
            var tm = ColorFromHex(_settings.ThemeTextMuted); if (tm.HasValue) _themeTextMuted = tm.Value;
            var tbt = ColorFromHex(_settings.ThemeButtonText); if (tbt.HasValue) _themeButtonText = tbt.Value;
            var tud = ColorFromHex(_settings.ThemeUpDownButtonText); if (tud.HasValue) _themeUpDownButtonText = tud.Value;
            var tub = ColorFromHex(_settings.ThemeUpDownButtonBg); if (tub.HasValue) _themeUpDownButtonBg = tub.Value;
            var tib = ColorFromHex(_settings.ThemeIconButtonBg); if (tib.HasValue) _themeIconButtonBg = tib.Value;
            var tic = ColorFromHex(_settings.ThemeIconColor); if (tic.HasValue) _themeIconColor = tic.Value;
            var tsb = ColorFromHex(_settings.ThemeStartButtonText); if (tsb.HasValue) _themeStartButtonText = tsb.Value;
            var tsbbg = ColorFromHex(_settings.ThemeStartButtonBg); if (tsbbg.HasValue) _themeStartButtonBg = tsbbg.Value;
            var tcb2 = ColorFromHex(_settings.ThemeConnectButtonText); if (tcb2.HasValue) _themeConnectButtonText = tcb2.Value;
            var tcbbg = ColorFromHex(_settings.ThemeConnectButtonBg); if (tcbbg.HasValue) _themeConnectButtonBg = tcbbg.Value;

            var smb  = ColorFromHex(_settings.SettingsThemeMainBg);        if (smb.HasValue)  _settingsThemeMainBg       = smb.Value;
            var spb  = ColorFromHex(_settings.SettingsThemePanelBg);       if (spb.HasValue)  _settingsThemePanelBg      = spb.Value;
            var stm  = ColorFromHex(_settings.SettingsThemeTextMuted);     if (stm.HasValue)  _settingsThemeTextMuted    = stm.Value;
            var stbt = ColorFromHex(_settings.SettingsThemeButtonText);    if (stbt.HasValue) _settingsThemeButtonText   = stbt.Value;
            var stbg = ColorFromHex(_settings.SettingsThemeButtonBg);      if (stbg.HasValue) _settingsThemeButtonBg     = stbg.Value;
            var scb  = ColorFromHex(_settings.SettingsThemeCardBg);        if (scb.HasValue)  _settingsThemeCardBg       = scb.Value;
            var schb = ColorFromHex(_settings.SettingsThemeChartBg);       if (schb.HasValue) _settingsThemeChartBg      = schb.Value;
            var ssb  = ColorFromHex(_settings.SettingsThemeSchemaBg);      if (ssb.HasValue)  _settingsThemeSchemaBg     = ssb.Value;
            var stt  = ColorFromHex(_settings.SettingsThemeText);          if (stt.HasValue)  _settingsThemeText         = stt.Value;
            var stab = ColorFromHex(_settings.SettingsThemeTabText);       if (stab.HasValue) _settingsThemeTabText      = stab.Value;
            var sptc = ColorFromHex(_settings.SettingsThemePresetText);    if (sptc.HasValue) _settingsThemePresetText   = sptc.Value;
            var sptb = ColorFromHex(_settings.SettingsThemePresetBg);      if (sptb.HasValue) _settingsThemePresetBg     = sptb.Value;
            var plt  = ColorFromHex(_settings.PresetLabelText);            if (plt.HasValue)  _presetLabelText           = plt.Value;
            var lit  = ColorFromHex(_settings.ListItemText);               if (lit.HasValue)  _listItemText              = lit.Value;
            var lit2 = ColorFromHex(_settings.ListItemUnselectedText);     if (lit2.HasValue) _listItemUnselectedText    = lit2.Value;
            var lhb  = ColorFromHex(_settings.ListItemHoverBg);           if (lhb.HasValue)  _listItemHoverBg           = lhb.Value;
            var lsb  = ColorFromHex(_settings.ListItemSelectedBg);        if (lsb.HasValue)  _listItemSelectedBg        = lsb.Value;
            var lst  = ColorFromHex(_settings.ListItemSelectedText);       if (lst.HasValue)  _listItemSelectedText      = lst.Value;
            var libg = ColorFromHex(_settings.ListBoxBg);                  if (libg.HasValue) _listBoxBg                = libg.Value;
            var scbt = ColorFromHex(_settings.SettingsCheckBoxText);       if (scbt.HasValue) _settingsCheckBoxText      = scbt.Value;
            var c1 = ColorFromHex(_settings.Col1); if (c1.HasValue) _col1 = c1.Value;
            var c2 = ColorFromHex(_settings.Col2); if (c2.HasValue) _col2 = c2.Value;
            var c3 = ColorFromHex(_settings.Col3); if (c3.HasValue) _col3 = c3.Value;
            var c4 = ColorFromHex(_settings.Col4); if (c4.HasValue) _col4 = c4.Value;
            var c5 = ColorFromHex(_settings.Col5); if (c5.HasValue) _col5 = c5.Value;
            var c6 = ColorFromHex(_settings.Col6); if (c6.HasValue) _col6 = c6.Value;
            var c7 = ColorFromHex(_settings.Col7); if (c7.HasValue) _col7 = c7.Value;
            var c8 = ColorFromHex(_settings.Col8); if (c8.HasValue) _col8 = c8.Value;

            // InvokeAsync only queues the theme refresh. When LoadSettings runs on the UI thread,
            // both appliers run after this method returns and therefore see every field set below.
            // Without a current Application neither is applied.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(ApplyFullTheme);
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(ApplySettingsFullTheme);

            // The RD6012P model string maps to the RD6018 enum value, and this flag then forces
            // the 6 A current range on below.
            var isRd = _settings.SelectedDeviceModel == "RD6012P";
            // Any unrecognized or missing model string, including "KA3005PS" itself, selects
            // KA3005PS.
            _deviceModel = _settings.SelectedDeviceModel switch
            {
                "KWR102"   => DeviceModel.KWR102,
                "KA3010P"  => DeviceModel.KA3010P,
                "KA3010PS" => DeviceModel.KA3010PS,
                "RD6018"   => DeviceModel.RD6018,
                "RD6012P"  => DeviceModel.RD6018,
                _          => DeviceModel.KA3005PS,
            };
            // A slave address of 0 is raised to 1, and values above 255 are lowered to 255.
            _ridenSlaveAddress   = Math.Clamp(_settings.RidenSlaveAddress, 1, 255);
            _ridenCurrentRange6A = _settings.RidenCurrentRange6A || isRd;

            // Only the exact string "LAN" selects LAN. Anything else, including null, leaves the
            // connection non-LAN. A non-positive port defaults to 18190.
            _isLan             = _settings.ConnectionType == "LAN";
            _lanIpAddress      = _settings.LanIpAddress;
            _lanPort           = _settings.LanPort > 0 ? _settings.LanPort : 18190;

            _showPresetsInMain = _settings.ShowPresetsInMain;
            _presetsPosition   = _settings.PresetsPosition;

            _showMinMaxIndicator = _settings.ShowMinMaxIndicator;
            _showMinMaxLive      = _settings.ShowMinMaxLive;
            _rememberLastUsage   = _settings.RememberLastUsage;
            _showPowerPanel       = _settings.ShowPowerPanel;
            _chartYBelowZero      = _settings.ChartYBelowZero;
            _transparentChartBg   = _settings.TransparentChartBg;
            _showChartTooltip   = _settings.ShowChartTooltip;
            _showTooltipCurrent  = _settings.ShowTooltipCurrent;
            _showTooltipVoltage  = _settings.ShowTooltipVoltage;
            _showTooltipPower    = _settings.ShowTooltipPower;
            _showXAxisLabels  = _settings.ShowXAxisLabels;
            _showLeftAxis     = _settings.ShowLeftAxis;
            _gridStepX        = _settings.GridStepX > 0 ? _settings.GridStepX : 20;
            _autoUpdate         = _settings.AutoUpdate;
            _allowMultipleInstances = _settings.AllowMultipleInstances;
            _alertSoundsEnabled = _settings.AlertSoundsEnabled;
            // The threshold is held to 50..99 percent, so a stored 30 becomes 50 and 120 becomes
            // 99. The input text mirrors the clamped value.
            _alertCurrentThresholdPct = Math.Clamp(_settings.AlertCurrentThresholdPct, 50, 99);
            _alertCurrentThresholdInput = _alertCurrentThresholdPct.ToString();

            _soundOnOutputStart = _settings.SoundOnOutputStart;
            _soundOnOutputStop  = _settings.SoundOnOutputStop;
            // Sound volumes are clamped to the range 1..5.
            _soundOnOutputStartVolume = Math.Clamp(_settings.SoundOnOutputStartVolume, 1, 5);
            _soundOnOutputStopVolume  = Math.Clamp(_settings.SoundOnOutputStopVolume,  1, 5);
            RefreshVoicePhrasesDisplay();

            _voiceEnabled    = _settings.VoiceEnabled;
            _voiceLanguage   = _settings.VoiceLanguage;
            _voiceMicIndex   = _settings.VoiceMicrophoneIndex;
            _voiceConfidence = _settings.VoiceConfidenceThreshold;
            _voiceDebounceMs = _settings.VoiceDebouncingMs;
            _voiceDebounceInput = _voiceDebounceMs.ToString();
            _voiceDebugMode    = _settings.VoiceDebugMode;

            _pollingIntervalMs = _settings.PollingIntervalMs > 0 ? _settings.PollingIntervalMs : 25;

            _displayFontSize    = _settings.DisplayFontSize > 0 ? _settings.DisplayFontSize : 36;
            _displayFontSizeV   = _settings.DisplayFontSizeV > 0 ? _settings.DisplayFontSizeV : 36;
            _displayFontSizeA   = _settings.DisplayFontSizeA > 0 ? _settings.DisplayFontSizeA : 36;
            _displayFontSizeW   = _settings.DisplayFontSizeW > 0 ? _settings.DisplayFontSizeW : 36;
            _displayOutlineEnabled   = _settings.DisplayOutlineEnabled;
            // When no positive thickness is stored, 1.5 is used. When the color does not parse,
            // ARGB(204, 0, 0, 0) is used instead of keeping the old value.
            _displayOutlineThickness = _settings.DisplayOutlineThickness > 0 ? _settings.DisplayOutlineThickness : 1.5;
            var outlineClr = ColorFromHex(_settings.DisplayOutlineColor); _displayOutlineColor = outlineClr ?? System.Windows.Media.Color.FromArgb(204, 0, 0, 0);

            _ovpEnabled   = _settings.OvpEnabled;
            _ovpLimit     = _settings.OvpLimit;
            _ovpLimitInput = _settings.OvpLimit.ToString(VoltageFormat);
            _ocpEnabled   = _settings.OcpEnabled;
            _ocpLimit     = _settings.OcpLimit;
            _ocpLimitInput = _settings.OcpLimit.ToString(CurrentFormat);

            _softVoltageLimitEnabled = _settings.SoftVoltageLimitEnabled;
            // Negative soft limits become 0. The "00.000" format pads the text, so 5.5 is shown as
            // "05.500".
            _softVoltageLimit        = Math.Max(0, _settings.SoftVoltageLimit);
            _softVoltageLimitInput   = _softVoltageLimit.ToString("00.000");

            _softCurrentLimitEnabled = _settings.SoftCurrentLimitEnabled;
            _softCurrentLimit        = Math.Max(0, _settings.SoftCurrentLimit);
            _softCurrentLimitInput   = _softCurrentLimit.ToString("00.000");

            _allowVoltageAdjustDuringRun = _settings.AllowVoltageAdjustDuringRun;
            _allowCurrentAdjustDuringRun = _settings.AllowCurrentAdjustDuringRun;

            // Clearing first makes repeated loads replace the preset list instead of appending to
            // it.
            _quickPresets.Clear();
            // Presets are grouped by name and only the first of each group is kept, in original
            // order. If two presets are named "A", the earlier one wins.
            foreach (var p in _settings.Presets
                .GroupBy(p => p.Name)
                .Select(g => g.First()))
            {
                var qp = new QuickPreset
                {
                    Name    = p.Name,
                    Voltage = p.Voltage,
                    Current = p.Current,
                    Enabled = p.Enabled
                };
                // Only changes to Enabled matter here. They refresh ActivePresets and schedule a
                // deferred save, while other preset property changes are not saved from this
                // handler.
                qp.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(QuickPreset.Enabled))
                    {
                        OnPropertyChanged(nameof(ActivePresets));
                        SaveSettings();
                    }
                };
                _quickPresets.Add(qp);
            }

            // The ini file lives under the roaming application data folder. When it is absent,
            // SaveSettings schedules a write about a second later rather than writing immediately.
            var iniPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Garreno", "garreno.ini");
            if (!File.Exists(iniPath))
                SaveSettings();
        }

        /// <summary>
        /// Appends work to the _voiceWork chain so that all queued actions run one at a time on the
        /// thread pool, in the order queued. The lock makes the read-and-replace of _voiceWork
        /// atomic across threads.
        /// </summary>
        private void QueueVoiceWork(Action work, string errorContext)
        {
            lock (_voiceWorkLock)
            {
                // TaskContinuationOptions.None runs the continuation whatever the previous task's
                // outcome was. Combined with the catch, which logs under errorContext, one failing
                // action never stops later ones.
                _voiceWork = _voiceWork.ContinueWith(_ =>
                {
                    try { work(); }
                    catch (Exception ex) { LogService.WriteError(errorContext, ex); }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Waits up to timeoutMs for the work queued so far. Work queued after the snapshot is
        /// taken is not waited for, and a timeout simply returns.
        /// </summary>
        private void FlushVoiceWork(int timeoutMs)
        {
            Task snapshot;
            lock (_voiceWorkLock) snapshot = _voiceWork;
            // Any exception from waiting is discarded so that shutdown can continue.
            try { snapshot.Wait(timeoutMs); } catch { }
        }

        private void StartVoiceService()
        {
            // Stopping first queues the old service's Dispose ahead of the new Start on the serial
            // chain, so the two recognizers never run at the same time.
            StopVoiceService();
            var svc = new VoiceCommandService
            {
                MicrophoneDeviceIndex = _voiceMicIndex,
                ConfidenceThreshold   = _voiceConfidence,
                DebouncingMs          = _voiceDebounceMs,
                DebugMode             = _voiceDebugMode,
                VoiceLanguage         = _voiceLanguage
            };
            svc.CommandRecognized += OnVoiceCommandRecognized;
            // This handler is not detached in StopVoiceService. The identity check makes late
            // status reports from a replaced service ignored.
            svc.StatusChanged += s =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                { if (_voiceService == svc) VoiceStatus = s; }));
            svc.DebugResult    += OnVoiceDebugResult;
            svc.PartialResult  += OnVoicePartialForDebug;
            // The field is assigned before Start is queued, so the status guard above already
            // matches when the service first reports.
            _voiceService = svc;
            // Start runs on the background chain, and a failure there is only logged, so the
            // caller never sees it.
            QueueVoiceWork(() => svc.Start(), "[Voice] Błąd startu usługi");
        }

        private void StopVoiceService()
        {
            var old = _voiceService;
            // Does nothing when no service exists, so calling it twice is harmless.
            if (old == null) return;
            old.CommandRecognized -= OnVoiceCommandRecognized;
            old.DebugResult       -= OnVoiceDebugResult;
            old.PartialResult     -= OnVoicePartialForDebug;
            // The field is cleared before Dispose is queued. Status callbacks from the old
            // instance then fail the identity check in StartVoiceService.
            _voiceService = null;
            QueueVoiceWork(old.Dispose, "[Voice] Błąd zwalniania modelu");
            VoiceStatus = "Wyłączone";
            VoiceDebugLive = "";
        }

        /// <summary>
        /// Starts (and so replaces) the service only when voice is enabled and a device is
        /// connected. Otherwise nothing is stopped or started here.
        /// </summary>
        private void RestartVoiceService()
        {
            if (_voiceEnabled && IsConnected)
                StartVoiceService();
        }

        /// <summary>
        /// Writes immediately instead of waiting for the debounce timer. The update path calls it
        /// before the application exits.
        /// </summary>
        public void FlushPendingSettings()
        {
            if (_settingsPending)
                PerformSettingsSaveInternal();
        }

        /// <summary>
        /// Recognition events arrive off the UI thread, so the handling is marshaled to the
        /// dispatcher.
        /// </summary>
        private void OnVoiceCommandRecognized(string action)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                // The mute check runs on the UI thread at execution time, not when the command was
                // heard.
                if (_voiceMuted) return;
                VoiceLastCommand = action;
                switch (action)
                {
                    // Both commands go through the same toggle, and the output-state checks make
                    // each one one-directional. Saying "start" while the output is already on does
                    // nothing. Any other action string is only recorded in VoiceLastCommand.
                    case "start": if (IsConnected && !IsOutputOn) await ToggleOutputHotkeyAsync(); break;
                    case "stop":  if (IsConnected &&  IsOutputOn) await ToggleOutputHotkeyAsync(); break;
                }
            }));
        }

        /// <summary>
        /// Every step is guarded and any exception is swallowed, so shutdown always runs to the end
        /// without throwing. The waits are bounded to 2 s for the license task, 2 s for disconnect
        /// and 3 s for the voice queue.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                // Cancelling first signals shutdown to work that observes this token before the
                // bounded waits below.
                if (!_shutdownCts.IsCancellationRequested)
                    _shutdownCts.Cancel();

                if (_licenseInitTask != null && !_licenseInitTask.IsCompleted)
                {
                    _licenseInitTask.Wait(TimeSpan.FromSeconds(2));
                    _licenseInitTask = null;
                }

                if (IsConnected && _quaratorService != null)
                {
                    try
                    {
                        _quaratorService.DisconnectAsync().Wait(TimeSpan.FromSeconds(2));
                    }
                    catch (Exception)
                    {
                    }
                }

                // Pending settings are written here, before the save timer is stopped a few lines
                // below.
                if (_settingsPending)
                    PerformSettingsSaveInternal();

                _pollCts?.Cancel();
                _pollCts?.Dispose();
                if (_settingsSaveTimer != null)
                {
                    _settingsSaveTimer.Stop();
                    _settingsSaveTimer = null;
                }
                if (_quaratorService != null)
                {
                    try { _quaratorService.Dispose(); }
                    catch (Exception) { }
                    _quaratorService = null;
                }
                if (_licenseService != null)
                {
                    try { _licenseService = null; }
                    catch { }
                }
                try
                {
                    // The stop queues the service's Dispose on the voice chain. The flush then
                    // gives that Dispose up to 3 s to finish before the process goes on.
                    StopVoiceService();
                    FlushVoiceWork(3000);
                }
                catch { }
                // The token source is disposed last, after everything that might still read it has
                // been stopped.
                _shutdownCts?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The four Send methods below are fire-and-forget async void. Each does nothing while
        /// disconnected or without a service, and swallows any device error. Each one sends the
        /// current field value at call time.
        /// </summary>
        private async void SendOvpStateAsync()
        {
            try { if (IsConnected && _quaratorService != null) await _quaratorService.SetOvpStateAsync(_ovpEnabled); }
            catch { }
        }

        private async void SendOvpLimitAsync()
        {
            try { if (IsConnected && _quaratorService != null) await _quaratorService.SetOvpLimitAsync(_ovpLimit); }
            catch { }
        }

        private async void SendOcpStateAsync()
        {
            try { if (IsConnected && _quaratorService != null) await _quaratorService.SetOcpStateAsync(_ocpEnabled); }
            catch { }
        }

        private async void SendOcpLimitAsync()
        {
            try { if (IsConnected && _quaratorService != null) await _quaratorService.SetOcpLimitAsync(_ocpLimit); }
            catch { }
        }

        /// <summary>
        /// When autoCheck is true, failure and no-update outcomes leave the status empty instead of
        /// showing a message. Status changes go through the dispatcher because, after the
        /// ConfigureAwait(false) call, the method may resume on a pool thread.
        /// </summary>
        private async Task CheckForUpdateAsync(bool autoCheck = false)
        {
            // The license gate and then the updates-allowed gate are checked before any network
            // call is made.
            if (!License.HasLicense)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateCheckStatus = autoCheck ? string.Empty : "Aktualizacje wymagają ważnej licencji";
                });
                return;
            }
            if (!UpdatesAllowed)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateCheckStatus = autoCheck ? string.Empty : "Licencja nie pozwala na aktualizacje";
                });
                return;
            }
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateCheckStatus = Lang["UPD_CHECKING"];
                // RaiseCanExecuteChanged is raised both before and after the check so the
                // command's enabled state is re-evaluated around it.
                CheckForUpdateCommand?.RaiseCanExecuteChanged();
            });

            var info = await UpdateService.CheckAsync().ConfigureAwait(false);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CheckForUpdateCommand?.RaiseCanExecuteChanged();
                // A null result is treated as "no update available".
                if (info == null)
                {
                    UpdateCheckStatus = autoCheck ? string.Empty : Lang["UPD_NO_UPDATE"];
                    return;
                }
                // The version and URL are kept for DoInstallUpdateAsync, which refuses to run
                // while _updateUrl is empty.
                _updateVersion = info.Version;
                _updateUrl     = info.Url;
                UpdateAvailableVersion = info.Version;
                UpdateCheckStatus = string.Empty;
                InstallUpdateCommand?.RaiseCanExecuteChanged();
            });
        }

        private async Task DoInstallUpdateAsync()
        {
            // Installing is refused while the output is on, and nothing else changes.
            if (IsOutputOn)
            {
                UpdateCheckStatus = "Wyłącz zasilanie przed aktualizacją";
                return;
            }
            if (string.IsNullOrEmpty(_updateUrl)) return;
            UpdateConfirmVisible = false;
            IsDownloadingUpdate = true;
            UpdateCheckStatus   = string.Format(Lang["UPDATE_DOWNLOADING"], _updateVersion);
            try
            {
                // Progress<int> posts to the context captured when it is created, so reports land
                // there even though the download resumes without context. For example, a report of
                // 42 sets UpdateProgress to 42 and appends " 42%" to the status.
                var progress = new Progress<int>(p =>
                {
                    UpdateProgress    = p;
                    UpdateCheckStatus = string.Format(Lang["UPDATE_DOWNLOADING"], _updateVersion) + $" {p}%";
                });
                var path = await UpdateService.DownloadAsync(_updateUrl, progress).ConfigureAwait(false);

                UpdateCheckStatus = "Zamykanie aplikacji przed instalacją...";
                UpdateProgress    = 100;
                // The status stays visible for 2.5 s before settings are flushed and the installer
                // takes over.
                await Task.Delay(2500).ConfigureAwait(false);

                // The flush goes through the dispatcher so that the save is performed on the UI
                // thread.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try { FlushPendingSettings(); } catch { }
                });
                IsUpdating = true;

                if (IsConnected)
                {
                    try
                    {
                        // A failed disconnect is logged and the install still proceeds.
                        await _quaratorService.DisconnectAsync().ConfigureAwait(false);
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            IsConnected = false;
                            DeviceInfo = string.Empty;
                        });
                    }
                    catch (Exception dcEx)
                    {
                        LogService.WriteError("[Update] Rozłączenie przed aktualizacją nie powiodło się", dcEx);
                    }
                }

                // The install runs on a pool thread. Its status callback uses the blocking
                // Dispatcher.Invoke, and the null-conditional operators skip the update if the
                // application or dispatcher is gone.
                _ = Task.Run(() => UpdateService.InstallAndExit(path,
                    status => Application.Current?.Dispatcher?.Invoke(() =>
                        UpdateCheckStatus = status)));
            }
            catch (Exception ex)
            {
                // On a download or install failure, the downloading state is cleared and the
                // status reverts to the update-available text, so the user can retry.
                IsDownloadingUpdate = false;
                UpdateCheckStatus   = string.Format(Lang["UPDATE_AVAILABLE"], _updateVersion);
                MessageBox.Show($"Update install error: {ex.Message}\n{ex}", ".: K0R@Dus :.");
            }
        }

        /// <summary>
        /// Debounces saves: each call marks settings pending and restarts a one-second countdown.
        /// Five calls within half a second therefore produce one PerformSettingsSaveInternal tick
        /// about a second after the last call.
        /// </summary>
        public void SaveSettings()
        {
            _settingsPending = true;
            if (_settingsSaveTimer == null)
            {
                // This DispatcherTimer constructor starts the timer immediately. It runs on the
                // application dispatcher when one exists, otherwise on the calling thread's
                // dispatcher.
                _settingsSaveTimer = new System.Windows.Threading.DispatcherTimer(
                    TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Normal,
                    (s, e) => PerformSettingsSaveInternal(),
                    System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
            }
            else
            {
                // Stopping and starting resets the elapsed time, pushing the tick a full second
                // past this call.
                _settingsSaveTimer.Stop();
                _settingsSaveTimer.Start();
            }
        }
    }
}
