using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using BRAVINO.MVVM;
using BRAVINO.Models;
using BRAVINO.Services;
using NAudio.Wave;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        // Toggle connection state
        private async Task ToggleConnectionAsync()
        {
            if (IsConnected)
            {
                // Disconnect
                await _quaratorService.DisconnectAsync();
                IsConnected = false;
                DeviceInfo = string.Empty;
                OnPropertyChanged(nameof(ProtectionEnabled));
                OnPropertyChanged(nameof(PanelLockEnabled));
                // Refresh QuickConnectCommand CanExecute to update button appearance
                QuickConnectCommand.RaiseCanExecuteChanged();
            }
            else
            {
                // Reentrancy guard: a second click during the awaits below would otherwise build
                // and connect a second service.
                if (_connecting) return;
                _connecting = true;
                try
                {
                    // Connect - read user selections from UI settings
                    // Dispose the previous service before creating a new one so that
                    // old services do not keep running alongside the new one.
                    _quaratorService.Dispose();
                    if (IsRD6018)
                    {
                        // Use ModbusService for Riden RD6018 etc.
                        var modbus = new ModbusService
                        {
                            SlaveId        = (byte)Math.Clamp(_ridenSlaveAddress, 1, 255),
                            IsRD6012P      = IsRD6012P,
                            CurrentRange6A = _ridenCurrentRange6A   // P-variants: have 6A firmware range
                        };
                        _quaratorService = modbus;
                    }
                    else
                    {
                        var quarator = new QuaratorSerialService { IsKWR102 = IsKWR102, IsLan = IsLanMode,
                            CurrentDecimals = _deviceModel == Models.DeviceModel.KA3010PS ? 2 : 3 };
                        _quaratorService = quarator;
                    }

                    string address;
                    int port;
                    if (IsLanMode)
                    {
                        // An early return here still runs the finally block that clears
                        // _connecting, but it leaves IsConnected false and sets no error status.
                        if (string.IsNullOrWhiteSpace(_lanIpAddress)) return;
                        address = _lanIpAddress;
                        port = _lanPort;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(SelectedPort)) return;
                        address = SelectedPort;
                        // Port 0 tells ConnectAsync that this is a serial connection, not a TCP
                        // one.
                        port = 0;
                    }

                    bool result = await _quaratorService.ConnectAsync(address, port);

                    // Auto-fallback: if QuaratorSerialService failed on USB and IsRD6018 is not
                    // explicitly enabled, automatically try ModbusService (RIDEN protocol).
                    // This handles newly registered RIDEN devices (with CH340/CP210x adapters)
                    // like RD6018, RD6018+, RD6012+ that aren't yet registered in the database.
                    if (!result && _quaratorService is QuaratorSerialService && !IsLanMode)
                    {
                        LogService.Write("[MainViewModel] ⚠ QuaratorSerialService failed on " + address + " - trying ModbusService (RIDEN fallback)");
                        _quaratorService.Dispose();
                        _quaratorService = new ModbusService();
                        result = await _quaratorService.ConnectAsync(address, port);
                        if (result)
                        {
                            // Auto-detected RIDEN device - update device model so UI shows RD6018 panels
                            SetDeviceModel(Models.DeviceModel.RD6018);
                            var detectedModel = (_quaratorService as ModbusService)?.CurrentModel ?? "Unknown";
                            LogService.Write("[MainViewModel] ✓ ModbusService connection SUCCESSFUL on " + address);
                            LogService.Write("[MainViewModel] ✓ RIDEN model detected: " + detectedModel);
                            ToggleOvpCommand?.RaiseCanExecuteChanged();
                            ToggleOcpCommand?.RaiseCanExecuteChanged();
                            // Additional stabilization delay for fallback connection (USB settling)
                            await Task.Delay(500);
                            LogService.Write("[MainViewModel] Stabilization delay complete, ready to read data");
                        }
                        else
                        {
                            LogService.Write("[MainViewModel] ✗ ModbusService connection FAILED on " + address + " - both QuaratorSerialService and ModbusService failed");
                        }
                        // result already updated above
                    }
                    else if (result && _quaratorService is ModbusService)
                    {
                        // Already using ModbusService, just log the detection
                        var detectedModel = (_quaratorService as ModbusService)?.CurrentModel ?? "Unknown";
                        LogService.Write("[MainViewModel] ✓ ModbusService connection SUCCESSFUL (pre-selected as RD6018)");
                        LogService.Write("[MainViewModel] ✓ RIDEN model detected: " + detectedModel);
                        // Additional stabilization delay ensures USB bus and device are fully ready
                        await Task.Delay(500);
                        LogService.Write("[MainViewModel] Stabilization delay complete, ready to read data");
                    }

                    if (result)
                    {
                        IsConnected = true;
                        QuickConnectCommand.RaiseCanExecuteChanged();
                        DeviceInfo = _quaratorService.DeviceInfo;

                        // ModbusService (RIDEN only): read real P-variant range from device
                        if (_quaratorService is ModbusService detectedModbus)
                        {
                            // Only P-variants have a switchable range. A null result keeps the
                            // value set before connecting, both here and in the service.
                            if (detectedModbus.IsRD6012P)
                            {
                                bool? range6A = await detectedModbus.ReadCurrentRangeAsync();
                                if (range6A.HasValue)
                                {
                                    _ridenCurrentRange6A    = range6A.Value;
                                    detectedModbus.CurrentRange6A = range6A.Value;
                                    LogService.Write($"[MainViewModel] P-variant {detectedModbus.CurrentModel}: range from device = {(range6A.Value ? "6A" : "12A")}");
                                }
                            }
                            OnPropertyChanged(nameof(IsRD6012P));
                            // These notifications must come after IsConnected is true and the
                            // model is known, since the formats and limits depend on both.
                            OnPropertyChanged(nameof(IsConnectedRidenPrecision)); // 3-decimal display for 3A/6A models
                            OnPropertyChanged(nameof(VoltageFormat));
                            OnPropertyChanged(nameof(CurrentFormat));
                            OnPropertyChanged(nameof(MaxCurrent));
                            OnPropertyChanged(nameof(ActualVoltageText));
                            OnPropertyChanged(nameof(ActualCurrentText));
                            OnPropertyChanged(nameof(RidenRangeText));
                            OnPropertyChanged(nameof(RidenRangeTooltip));
                            OnPropertyChanged(nameof(RidenRangeColor));
                            // Refresh OVP/OCP icon colors now that connection state and devModel are correct
                            OnPropertyChanged(nameof(OvpIconVisible));
                            OnPropertyChanged(nameof(OcpIconVisible));
                            OnPropertyChanged(nameof(LockButtonVisible));
                            ToggleRidenRangeCommand?.RaiseCanExecuteChanged();
                        }

                        // Update device model based on device info.
                        // Do NOT override if user explicitly selected RD6018 or KA-3010P/PS via the
                        // manual model selector (ChkRD6018 / RbKA3010P / RbKA3010PS).
                        // These models use Modbus or specific protocols that differ from the
                        // standard Quarator text commands, so auto-detection must not switch them.
                        bool userSelectedSpecial = _deviceModel == Models.DeviceModel.KA3010P ||
                                                   _deviceModel == Models.DeviceModel.KA3010PS;
                        // Model detection from the ID string only runs for the Quarator-text path.
                        // KWR is checked before QUARATOR, so a KWR102 string that also contains
                        // "QUARATOR" still maps to KWR102.
                        if (_deviceModel != Models.DeviceModel.RD6018 && !userSelectedSpecial)
                        {
                            var info = DeviceInfo.ToUpperInvariant();
                            if (info.Contains("KWR102") || info.Contains("KWR"))
                            {
                                SetDeviceModel(Models.DeviceModel.KWR102);
                            }
                            else if (info.Contains("KA3005") || info.Contains("QUARATOR"))
                            {
                                SetDeviceModel(Models.DeviceModel.KA3005PS);
                            }
                            // Also set slow mode here in case user opened dropdown and closed
                            // without firing selection-changed event
                            bool isTextKA3005 = info.Contains("KA3005") && !info.Contains("KA3005PS") && !info.Contains("KWR");
                            (_quaratorService as QuaratorSerialService)?.SetSerialSlowMode(isTextKA3005);
                        }

                        // Save settings
                        if (!IsLanMode)
                        {
                            _settings.SelectedComPort = SelectedPort;
                        }
                        _settings.LastConnectionType = IsLanMode ? "LAN" : "USB";
                        _settings.LastPort = IsLanMode ? "" : (SelectedPort ?? "");
                        _settings.LastIpAddress = IsLanMode ? address : "";
                        SaveSettings();

                        // Read current device values
                        var (vset, iset) = await _quaratorService.ReadSetValuesAsync();
                        LogService.Write($"[MainViewModel] ReadSetValuesAsync returned: Vset={vset?.ToString() ?? "null"}, Iset={iset?.ToString() ?? "null"}");
                        if (vset.HasValue)
                        {
                            SetVoltage = vset.Value;
                            LogService.Write($"[MainViewModel] ✓ VSET read from device: {vset.Value}V");
                        }
                        else
                        {
                            LogService.Write($"[MainViewModel] ⚠ ReadSetValuesAsync returned null for Voltage!");
                            SetVoltage = 0;  // Fallback
                        }
                        // Formatted after the Modbus block above, so VoltageFormat already
                        // reflects the detected model's precision.
                        SetVoltageInput = SetVoltage.ToString(VoltageFormat);
                        LogService.Write($"[MainViewModel] VSET display formatted as: {VoltageFormat} → {SetVoltageInput}");

                        if (iset.HasValue)
                        {
                            SetCurrent = iset.Value;
                            LogService.Write($"[MainViewModel] ✓ ISET read from device: {iset.Value}A");
                        }
                        else
                        {
                            LogService.Write($"[MainViewModel] ⚠ ReadSetValuesAsync returned null for Current!");
                            SetCurrent = 0;  // Fallback
                        }
                        SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                        LogService.Write($"[MainViewModel] ISET display formatted as: {CurrentFormat} → {SetCurrentInput}");

                        // Read input voltage from ModbusService if available
                        if (_quaratorService is ModbusService modbusService)
                        {
                            double inputVoltage = modbusService.GetLastInputVoltage();
                            // 0.0 means no reading has come in yet. The background task only logs
                            // once a value appears and never writes InputVoltage, so MaxVoltage
                            // keeps its value until something else updates it.
                            if (inputVoltage == 0.0)
                            {
                                LogService.Write($"[MainViewModel] InputVoltage is 0, starting background retry...");
                                _ = Task.Run(async () =>
                                {
                                    await Task.Delay(800);  // Let device stabilize
                                    for (int retry = 0; retry < 5; retry++)
                                    {
                                        double retryVoltage = modbusService.GetLastInputVoltage();
                                        if (retryVoltage > 0.0)
                                        {
                                            LogService.Write($"[MainViewModel] ✓ Background retry {retry+1}: InputVoltage={retryVoltage:F2}V");
                                            break;
                                        }
                                        await Task.Delay(300);  // Wait before next retry
                                    }
                                });
                            }
                            else
                            {
                                InputVoltage = inputVoltage;
                                OnPropertyChanged(nameof(MaxVoltage));
                                LogService.Write($"[MainViewModel] ✓ InputVoltage: {InputVoltage:F2}V (MaxVoltage: {MaxVoltage:F2}V)");
                            }
                        }

                        // Reset OVP/OCP to OFF for new connection.
                        // This ensures the UI matches device state and prevents surprise OVP/OCP triggers
                        // from leftover values on the device from previous sessions.
                        OvpActive = false;
                        OcpActive = false;
                        OnPropertyChanged(nameof(OvpIconColor));
                        OnPropertyChanged(nameof(OcpIconColor));
                        // OVP/OCP are switched off on the device as well, so the icons and the
                        // hardware agree from the start of the session.
                        await _quaratorService.SetOvpStateAsync(false);
                        await _quaratorService.SetOcpStateAsync(false);

                        // Apply last usage values if enabled
                        // VSET/ISET defaults: prefer "remember last usage" values over device's leftover state
                        bool deviceHasVset = vset.HasValue && vset.Value > 0;
                        bool deviceHasIset = iset.HasValue && iset.Value > 0;
                        if (_rememberLastUsage && _settings.LastVoltage > 0 && !deviceHasVset)
                        {
                            SetVoltage = ClampToSoftVoltage(_settings.LastVoltage);
                            SetVoltageInput = SetVoltage.ToString(VoltageFormat);
                        }
                        if (_rememberLastUsage && _settings.LastCurrent > 0 && !deviceHasIset)
                        {
                            SetCurrent = ClampToSoftCurrent(_settings.LastCurrent);
                            SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                        }
                        if (_rememberLastUsage)
                        {
                            // Both values are sent even if only one was replaced, so the device
                            // gets the pair the UI now shows.
                            if ((!deviceHasVset && _settings.LastVoltage > 0) || (!deviceHasIset && _settings.LastCurrent > 0))
                            {
                                await _quaratorService.SetVoltageAsync(SetVoltage);
                                await _quaratorService.SetCurrentAsync(SetCurrent);
                            }
                        }
                        var outState = await _quaratorService.GetOutputStateAsync();
                        IsOutputOn = outState;

                        // Give output state poll a head start before normal polling resumes.
                        // This prevents timing issues where output starts active.
                        _skipOutputStatePollCount = 4;  // Skip first 4 polls (~2 seconds)

                        // If output is already ON at connection, start recording immediately
                        if (outState)
                        {
                            _chartCount = 0;
                            TotalSamplesAdded = 0;
                            ClearChartAction?.Invoke();
                            _minCurrent = double.MaxValue; _maxCurrent = double.MinValue;
                            _minPower   = double.MaxValue; _maxPower   = double.MinValue;
                            ShowMinMax = false;
                            IsChartRecording = true;
                        }
                    }
                    else
                    {
                        // Only the failure path sets _connectionError; the status text and colour
                        // read it.
                        _connectionError = true;
                        OnPropertyChanged(nameof(ConnectionStatusText));
                        OnPropertyChanged(nameof(ConnectionStatusColor));
                        DeviceInfo = string.Empty;
                        QuickConnectCommand.RaiseCanExecuteChanged();
                    }
                }
                finally
                {
                    _connecting = false;
                }
            }
        }

        // Toggle output
        private async Task ToggleOutputAsync()
        {
            if (!IsConnected) return;
            // Set before the first await, so the poller cannot send a command in the middle of the
            // toggle sequence. It is cleared in finally even if the device call throws.
            _pollSuppressed = true;
            // Six skipped output-state polls give the device time to report the new state before
            // polling can overwrite IsOutputOn.
            _skipOutputStatePollCount = 6;
            try
            {
                bool newState = !IsOutputOn;

                if (newState)
                {
                    // Before turning ON, re-apply current UI values
                    // User may have entered values that aren't shown in display yet
                    SetVoltage = ClampToSoftVoltage(SetVoltage);
                    SetCurrent = ClampToSoftCurrent(SetCurrent);
                    // Update display to match
                    SetVoltageInput = SetVoltage.ToString(VoltageFormat);
                    SetCurrentInput = SetCurrent.ToString(CurrentFormat);

                    // Turning ON: send VSET/ISET first, THEN enable output.
                    // RD6018+/RD6012+ firmware ignores output-enable while VSET/ISET command is being
                    // processed (~20ms for USB chips, up to 200ms for slow relay models).
                    // EnableOutputWithValuesAsync() handles this with per-model settle delays:
                    // normal models 30ms, slow relay models (RD6018+, KWR102) 200-300ms.
                    await _quaratorService.EnableOutputWithValuesAsync(SetVoltage, SetCurrent);

                    // Save last usage settings for next connection
                    _settings.LastVoltage = SetVoltage;
                    _settings.LastCurrent = SetCurrent;
                    _settingsService.Save(_settings);
                }
                else
                {
                    // Just turn OFF output directly (no value change needed)
                    await _quaratorService.SetOutputAsync(false);
                }

                // Set only after the device call returns; if it throws, the UI keeps the old
                // state.
                IsOutputOn = newState;

                if (newState)
                {
                    if (_soundOnOutputStart)
                        PlayOutputSound(true, _soundOnOutputStartVolume);
                    _chartCount = 0;
                    TotalSamplesAdded = 0;
                    ClearChartAction?.Invoke();
                    _minCurrent = double.MaxValue; _maxCurrent = double.MinValue;
                    _minPower   = double.MaxValue; _maxPower   = double.MinValue;
                    ShowMinMax = false;
                    IsChartRecording = true;
                }
                else
                {
                    if (_soundOnOutputStop)
                        PlayOutputSound(false, _soundOnOutputStopVolume);
                    IsChartRecording = false;
                    // Show MIN/MAX indicator when recording stops (if enabled)
                    if (_minCurrent != double.MaxValue && _showMinMaxIndicator)
                    {
                        MinCurrentText = _minCurrent.ToString("F3") + " A";
                        MaxCurrentText = _maxCurrent.ToString("F3") + " A";
                        if (_minPower != double.MaxValue)
                        {
                            MinPowerText = _minPower.ToString("F2") + " W";
                            MaxPowerText = _maxPower.ToString("F2") + " W";
                        }
                        ShowMinMax = true;
                    }
                }
            }
            finally
            {
                _pollSuppressed = false;
            }
        }

        public async Task ToggleOutputHotkeyAsync()
        {
            await ToggleOutputAsync();
        }

        private static void PlayOutputSound(bool isStart, int volume)
        {
            // Volume 1-5 → amplitude 0.05-0.45 (gentle but audible)
            // Short high beep for ON (1047Hz ≈ C6), deeper beep for OFF (523Hz ≈ C5)
            // Single tone, no phase-inverted duplicate – duplicate tones nearly cancel each other out.
            Task.Run(() =>
            {
                try
                {
                    int freqHz = isStart ? 1047 : 523;
                    // Volume is clamped to 1..5, so 1 gives 0.05, 3 gives 0.25 and 5 gives 0.45;
                    // anything outside that range plays at the nearest end.
                    double amplitude = 0.05 + (Math.Clamp(volume, 1, 5) - 1) * 0.1;
                    PlayTone(freqHz, 160, amplitude);
                }
                catch { }
            });
        }

        private static void PlayTone(int freqHz, int durationMs, double amplitude)
        {
            int sampleRate = 44100;
            // 160 ms at 44100 Hz gives 7056 samples; the fade is min(500, 7056/3) = 500 samples,
            // about 11 ms at each end, which keeps the tone from starting or stopping with a
            // click.
            int totalSamples = sampleRate * durationMs / 1000;
            int fadeSamples = Math.Min(500, totalSamples / 3);
            // Two bytes per sample because the format is 16-bit mono PCM; the buffer length has to
            // match the WaveFormat built below.
            byte[] buf = new byte[totalSamples * 2];
            for (int i = 0; i < totalSamples; i++)
            {
                double t = (double)i / sampleRate;
                double envelope = i < fadeSamples
                    ? (double)i / fadeSamples
                    : i > totalSamples - fadeSamples
                        ? (double)(totalSamples - i) / fadeSamples
                        : 1.0;
                short sample = (short)(Math.Sin(2 * Math.PI * freqHz * t) * amplitude * 32767 * envelope);
                // Little-endian byte order (low byte first), which is what 16-bit PCM in NAudio's
                // WaveFormat expects.
                buf[i * 2] = (byte)(sample & 0xFF);
                buf[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
            }
            var waveFormat = new WaveFormat(sampleRate, 16, 1);
            using var ms = new MemoryStream(buf);
            using var rawStream = new RawSourceWaveStream(ms, waveFormat);
            using var waveOut = new WaveOutEvent();
            waveOut.Init(rawStream);
            waveOut.Play();
            // Blocks the worker thread until playback ends, because disposing the stream and
            // WaveOutEvent early would cut the tone off; the extra 50 ms covers output latency.
            Thread.Sleep(durationMs + 50);
        }

        public async Task ApplyPresetAsync(QuickPreset preset)
        {
            if (preset == null) return;

            // Turn off output if currently on (stop old preset + RUN mode)
            if (IsConnected && IsOutputOn)
            {
                _pollSuppressed = true;
                // A failed OFF command is shown and the preset is not applied, so new values never
                // reach a live output. Suppression is lifted right after the OFF command, before the
                // new values are sent.
                try { await _quaratorService.SetOutputAsync(false); }
                catch (Exception ex) { _pollSuppressed = false; System.Windows.MessageBox.Show("Preset error: " + ex.Message, ".: K0R@Dus :."); return; }
                IsOutputOn = false;
                _pollSuppressed = false;
            }

            SetVoltage = ClampToSoftVoltage(preset.Voltage);
            SetCurrent = ClampToSoftCurrent(preset.Current);
            SetVoltageInput = SetVoltage.ToString(VoltageFormat);
            SetCurrentInput = SetCurrent.ToString(CurrentFormat);

            if (IsConnected)
            {
                await _quaratorService.SetVoltageAsync(SetVoltage);
                await _quaratorService.SetCurrentAsync(SetCurrent);
            }

            RunningPresetName = preset.Name;
        }

        public void AdjustVoltage(double delta)
        {
            SetVoltage = ClampToSoftVoltage(SetVoltage + delta);
            SetVoltageInput = SetVoltage.ToString(VoltageFormat);
            if (IsConnected)
                _ = _quaratorService.SetVoltageAsync(SetVoltage);
        }

        public void AdjustCurrent(double delta)
        {
            SetCurrent = ClampToSoftCurrent(SetCurrent + delta);
            SetCurrentInput = SetCurrent.ToString(CurrentFormat);
            if (IsConnected)
                _ = _quaratorService.SetCurrentAsync(SetCurrent);
        }

        public void ApplyVoltageText(string text)
        {
            // If parsing fails, volt stays 0, so an unreadable entry sets 0 V instead of keeping
            // the old value. Replacing commas first means "12,5" and "12.5" both read as 12.5
            // whatever the culture.
            double.TryParse(text.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double volt);
            SetVoltage = ClampToSoftVoltage(volt);
            SetVoltageInput = SetVoltage.ToString(VoltageFormat);
            if (IsConnected)
                _ = _quaratorService.SetVoltageAsync(SetVoltage);
        }

        public void ApplyCurrentText(string text)
        {
            double.TryParse(text.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double curr);
            SetCurrent = ClampToSoftCurrent(curr);
            SetCurrentInput = SetCurrent.ToString(CurrentFormat);
            if (IsConnected)
                _ = _quaratorService.SetCurrentAsync(SetCurrent);
        }

        // Parse raw digit string with given decimal places into device value.
        // E.g. "15000" with decimals=3 → 15.000 V; "999" with decimals=3 → 0.999 A; "2210" → 2.21 A
        // decimals=0 → integer value (e.g. "095" → 95.0)
        private double ParseDigitInput(string raw, int decimals)
        {
            // Strip non-digit chars (user may have typed partial value with leftover decimal point)
            string digits = new string(raw.Where(char.IsDigit).ToArray());
            // Input with no digits gives 0. Digits that overflow a long also give 0 through the
            // failed TryParse.
            if (digits.Length == 0) return 0;
            long n = long.TryParse(digits, out long v) ? v : 0;
            // The shift is by powers of ten, so "2210" with 2 decimals gives 22.10 and with 3
            // gives 2.21.
            double result = Math.Round(n / Math.Pow(10, decimals), decimals);
            return result;
        }

        public async Task SendVoltageAsync()
        {
            // Same rule as ApplyVoltageText: unreadable text sends 0 V, but this one waits for the
            // device write to finish.
            double.TryParse(SetVoltageInput.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double volt);
            SetVoltage = ClampToSoftVoltage(volt);
            SetVoltageInput = SetVoltage.ToString(VoltageFormat);
            if (IsConnected)
                await _quaratorService.SetVoltageAsync(SetVoltage);
        }

        public async Task SendCurrentAsync()
        {
            double.TryParse(SetCurrentInput.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double curr);
            SetCurrent = ClampToSoftCurrent(curr);
            SetCurrentInput = SetCurrent.ToString(CurrentFormat);
            if (IsConnected)
                await _quaratorService.SetCurrentAsync(SetCurrent);
        }

        // Polling loop
        private async Task PollLoopAsync(CancellationToken ct)
        {
            int consecutiveFailures = 0;
            long lastHeartbeatMs = Environment.TickCount64;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Use cheaper 50ms check when disconnected to reduce CPU usage
                    if (!IsConnected || _pollSuppressed)
                    {
                        consecutiveFailures = 0;
                        lastHeartbeatMs = Environment.TickCount64;
                        await Task.Delay(50, ct).ConfigureAwait(false);
                        continue;
                    }

                    // Heartbeat: lightweight probe every 10s when output is off
                    long nowMs = Environment.TickCount64;
                    // Only while output is off, because polling is slower then. The probe reuses
                    // GetOutputStateAsync and ignores the result; only an exception counts as a
                    // failure.
                    if (!IsOutputOn && (nowMs - lastHeartbeatMs) > 10000)
                    {
                        lastHeartbeatMs = nowMs;
                        try
                        {
                            await _quaratorService.GetOutputStateAsync().ConfigureAwait(false);
                            consecutiveFailures = 0;
                            LogService.Write("Heartbeat OK");
                        }
                        catch (Exception ex)
                        {
                            consecutiveFailures++;
                            LogService.WriteError($"Heartbeat failed ({consecutiveFailures}/2)", ex);
                            // Two heartbeat failures in a row, about 20 s apart, mark the link as
                            // down. The state change is sent to the UI thread because this loop
                            // runs with ConfigureAwait(false).
                            if (consecutiveFailures >= 2)
                            {
                                LogService.Write("Heartbeat failed 2x, attempting reconnect...");
                                Application.Current?.Dispatcher.BeginInvoke(() =>
                                {
                                    IsConnected = false;
                                    DeviceInfo = string.Empty;
                                });
                                consecutiveFailures = 0;
                                await Task.Delay(1000, ct).ConfigureAwait(false);
                                continue;
                            }
                        }
                    }

                    await PollDeviceAsync().ConfigureAwait(false);

                    // Post-poll zombie detection: poll may have failed silently.
                    if (!_quaratorService.IsConnected && IsConnected)
                    {
                        consecutiveFailures++;
                        LogService.Write($"Zombie connection detected, reconnecting... (failure {consecutiveFailures})");
                        Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            IsConnected = false;
                            DeviceInfo = string.Empty;
                        });
                        await Task.Delay(500, ct).ConfigureAwait(false);
                        continue;
                    }

                    consecutiveFailures = 0;  // Reset on success

                    // Adaptive polling: slower when device is OFF to reduce COM port traffic.
                    // Output ON: normal rate. Output OFF: 2.5x slower (min 100ms, max 1000ms).
                    int interval = IsOutputOn ? _pollingIntervalMs : (int)Math.Clamp(_pollingIntervalMs * 2.5, 100, 1000);
                    await Task.Delay(interval, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        // Synchronous: pull the most recent complete sample from buffer and update display.
        // Must be called on UI thread (DispatcherTimer tick).
        public void UpdateLcdDisplay()
        {
            // Takes only the newest sample; older ones that came in between ticks are not shown on
            // the LCD and are left for SnapshotAndRender.
            if (!_sampleBuffer.TryGetLatest(out var s, out _))
                return;

            // Single OnPropertyChanged call for power when Actual V/I changed
            bool changed = false;
            // Exact comparison on purpose: this only avoids raising change notifications when the
            // sample repeats.
            if (s.Voltage != _actualVoltage) { ActualVoltage = s.Voltage; changed = true; }
            if (s.Current != _actualCurrent) { ActualCurrent = s.Current; changed = true; }
            if (changed) OnPropertyChanged(nameof(ActualPowerText));

            CheckCurrentAlert();
        }

        private void CheckCurrentAlert()
        {
            // The SetCurrent <= 0 guard also prevents division by zero in the ratio below.
            if (!_alertSoundsEnabled || !IsOutputOn || SetCurrent <= 0) return;

            double ratio = _actualCurrent / SetCurrent;
            double thresh = _alertCurrentThresholdPct / 100.0;

            // Level 2 ("at limit") starts at 98% of the set current whatever the configured
            // threshold is; level 1 starts at the user threshold. With a threshold of 90% and ISET
            // 2.000 A, 1.80 A gives level 1 and 1.96 A gives level 2.
            int level = ratio >= 0.98 ? 2 : ratio >= thresh ? 1 : 0;

            // Reset when dropped back 3 percentage points below threshold
            if (level < _lastAlertLevel && ratio < thresh - 0.03)
                _lastAlertLevel = 0;

            if (level == 0) return;

            long nowMs = Environment.TickCount64;
            // Play only on level escalation or every 8 s while the alert persists
            if (level > _lastAlertLevel || (nowMs - _lastAlertTickMs) >= 8000)
            {
                _lastAlertLevel = level;
                _lastAlertTickMs = nowMs;
                if (level == 2)
                    PlayAlertSound(2);
                else
                    PlayAlertSound(1);
            }
        }

        private static void PlayAlertSound(int level)
        {
            Task.Run(() =>
            {
                try
                {
                    if (level == 1) PlaySineTone(880f, 280, 0.4f);          // approaching: 880 Hz
                    else { PlaySineTone(1047f, 180, 0.4f); Thread.Sleep(90); PlaySineTone(1047f, 180, 0.4f); } // at-limit: 1047 Hz double
                }
                catch { }
            });
        }

        private static void PlaySineTone(float freqHz, int durationMs, float gain = 0.4f)
        {
            int sampleRate = 44100;
            int samples = sampleRate * durationMs / 1000;
            byte[] buf = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / sampleRate;
                // Decay factor 9 per second: after 180 ms the envelope is about e^-1.6 ≈ 0.2, and
                // after 280 ms about e^-2.5 ≈ 0.08, which gives a plucked sound instead of a flat
                // beep.
                float env = (float)Math.Exp(-t * 9.0);   // exponential decay
                // Clamped to ±1 before scaling, so the cast to short cannot wrap around even if
                // the gain is later raised above 1.
                short s = (short)(Math.Clamp(gain * env * (float)Math.Sin(2.0 * Math.PI * freqHz * t), -1f, 1f) * 32767);
                buf[i * 2] = (byte)(s & 0xFF);
                buf[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            var wf = new WaveFormat(sampleRate, 16, 1);
            using var ms2 = new MemoryStream(buf);
            using var rs = new RawSourceWaveStream(ms2, wf);
            using var waveOut = new WaveOutEvent();
            waveOut.Init(rs);
            waveOut.Play();
            // Waits 150 ms longer than the tone; the level-2 alert calls this twice in a row, so
            // the sleep also sets the spacing between the two beeps.
            Thread.Sleep(durationMs + 150);
        }

        // Render-side work for every poll tick: drains new samples once and renders
        // them in a single chart refresh.
        private void SnapshotAndRender()
        {
            // ReadNewSamples returns only the samples not seen since the last drain, so each
            // sample reaches the chart at most once.
            DeviceSample[] drained = _sampleBuffer.ReadNewSamples(out long minIdx, out long maxIdx);

            if (drained.Length == 0) return;

            // Add to local chart cache in single pass
            if (IsChartRecording)
            {
                // Process samples sequentially.
                foreach (var sample in drained)
                {
                    // Thins samples down to one per _chartIntervalMs of timestamp. A tick of 0 or
                    // less means no chart point yet, so the first sample after a reset is always
                    // taken.
                    if (_lastChartSampleTick <= 0 || (sample.TimestampTicks - _lastChartSampleTick) >= _chartIntervalMs)
                    {
                        _lastChartSampleTick = sample.TimestampTicks;
                        var s = sample;
                        {
                            // `continue` here skips to the next drained sample.
                            // _lastChartSampleTick has already moved forward, so a NaN sample
                            // still uses up its time slot.
                            if (double.IsNaN(s.Voltage) || double.IsNaN(s.Current)) continue;
                            // Voltage is divided by 20 so it fits on the same axis as current;
                            // _chartVoltageOrig keeps the unscaled value for display.
                            double voltageScaled = Math.Max(0, s.Voltage) / 20.0;
                            double currentScaled = Math.Max(0, s.Current);
                            TotalSamplesAdded++;
                            // Accumulate min/max for current and power
                            if (s.Current < _minCurrent) _minCurrent = s.Current;
                            if (s.Current > _maxCurrent) _maxCurrent = s.Current;
                            double sPower = s.Voltage * s.Current;
                            if (sPower < _minPower) _minPower = sPower;
                            if (sPower > _maxPower) _maxPower = sPower;
                            // Snapshot chart for ChartWindow
                            if (_chartCount < MaxSamples)
                            {
                                _chartVoltage[_chartCount] = voltageScaled;
                                _chartVoltageOrig[_chartCount] = s.Voltage;
                                _chartCurrent[_chartCount] = currentScaled;
                                _chartCount++;
                            }
                            else
                            {
                                // Shift left: drop the oldest sample and append the newest
                                Buffer.BlockCopy(_chartVoltage, sizeof(double), _chartVoltage, 0, (MaxSamples - 1) * sizeof(double));
                                Buffer.BlockCopy(_chartVoltageOrig, sizeof(double), _chartVoltageOrig, 0, (MaxSamples - 1) * sizeof(double));
                                Buffer.BlockCopy(_chartCurrent, sizeof(double), _chartCurrent, 0, (MaxSamples - 1) * sizeof(double));
                                _chartVoltage[MaxSamples - 1] = voltageScaled;
                                _chartVoltageOrig[MaxSamples - 1] = s.Voltage;
                                _chartCurrent[MaxSamples - 1] = currentScaled;
                            }
                        }
                    }
                }

                // Update MIN/MAX display if enabled and has data
                // Format: 2 decimals for power <100W, 1 decimal for power >=100W
                if (_showMinMaxLive && _showMinMaxIndicator && _minCurrent != double.MaxValue)
                {
                    MinCurrentText = _minCurrent.ToString("F3") + " A";
                    MaxCurrentText = _maxCurrent.ToString("F3") + " A";
                    if (_minPower != double.MaxValue)
                    {
                        // Power switches to one decimal from 100 W upward, so the text keeps about
                        // the same width.
                        string minP = _minPower >= 100 ? _minPower.ToString("F1") : _minPower.ToString("F2");
                        string maxP = _maxPower >= 100 ? _maxPower.ToString("F1") : _maxPower.ToString("F2");
                        MinPowerText = minP + " W";
                        MaxPowerText = maxP + " W";
                    }
                    ShowMinMax = true;
                }
            }

            // Recorded even when recording is off, so the samples drained here are counted as
            // rendered.
            _lastRenderedSampleIndex = maxIdx;


            // Single chart refresh at end of snapshot
            RefreshChart?.Invoke();
        }

        private void RefreshPorts()
        {
            var ports = QuaratorSerialService.GetAvailablePorts();
            string savedPort = _settings.SelectedComPort;

            AvailablePorts.Clear();

            // If saved port exists but not currently detected, add it first
            if (!string.IsNullOrEmpty(savedPort) && !ports.Contains(savedPort))
            {
                AvailablePorts.Add(savedPort);
            }

            // Add all detected ports
            foreach (var port in ports)
                AvailablePorts.Add(port);

            // Select saved port if available, otherwise first port
            if (!string.IsNullOrEmpty(savedPort))
            {
                // The saved port is selected even when it was not detected.
                SelectedPort = savedPort;
            }
            else if (AvailablePorts.Count > 0)
            {
                SelectedPort = AvailablePorts[0];
            }
        }

        // Read network settings from device
        private async Task ReadNetworkSettingsAsync()
        {
            if (!IsConnected || !IsKWR102) return;

            NetStatusText = Lang["NET_READING"];
            // Network reads and writes use the same link as polling, so polling is paused until
            // they finish. There is no catch, so an exception skips the status update but still
            // clears suppression.
            _pollSuppressed = true;

            try
            {
                var settings = await _quaratorService.ReadNetworkSettingsAsync();
                if (settings != null)
                {
                    NetDhcp = settings.DhcpEnabled;
                    NetIpAddress = settings.IpAddress;
                    NetSubnetMask = settings.SubnetMask;
                    NetGateway = settings.Gateway;
                    NetPort = settings.Port;
                    // A reply with an empty IP counts as no response, not as a successful read.
                    NetStatusText = string.IsNullOrEmpty(settings.IpAddress) ? Lang["NET_NO_RESPONSE"] : Lang["STATUS_CONNECTED"];
                }
                else
                {
                    NetStatusText = Lang["NET_READ_ERROR"];
                }
            }
            finally
            {
                _pollSuppressed = false;
            }
        }

        // Apply network settings to device (save)
        private async Task ApplyNetworkSettingsAsync()
        {
            if (!IsConnected || !IsKWR102) return;

            NetStatusText = Lang["NET_SAVING"];
            _pollSuppressed = true;

            try
            {
                // NetPort is read from the device but is not part of the write.
                await _quaratorService.ApplyNetworkSettingsAsync(
                    NetDhcp,
                    NetIpAddress,
                    NetSubnetMask,
                    NetGateway
                );
                NetStatusText = Lang["NET_SAVED"];
            }
            finally
            {
                _pollSuppressed = false;
            }
        }

    }
}
