/*
 * Manages the supply connection and its output. Connecting builds and configures a device service,
 * identifies the device, restores set values and protection settings, and starts chart recording
 * if the output is already on. Set-value changes from text, presets, step buttons and the hotkey
 * are clamped and formatted before they are written to the device. A polling loop sends heartbeats
 * and notices dropped links, while samples read from _sampleBuffer drive the LCD readout, a
 * current alert with tones and fixed-size chart arrays. Any exchange run outside the poll sets
 * _pollSuppressed so the loop idles, and clears it again in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BRAVINO.Models;
using BRAVINO.MVVM;
using BRAVINO.Services;

namespace BRAVINO.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Toggles the connection. Disconnecting is one awaited call plus a state reset. Connecting
    /// replaces the service, tries the protocol that matches the chosen model and, on USB, may fall
    /// back to Modbus. It then pushes detection results, saved settings and protection defaults to
    /// the device before polling takes over.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (IsConnected)
        {
            // IsConnected is cleared only after DisconnectAsync returns, so an exception there
            // leaves the view model still marked as connected.
            await _quaratorService.DisconnectAsync();
            IsConnected = false;
            DeviceInfo = string.Empty;
            // ProtectionEnabled and PanelLockEnabled are notified by hand here so their bindings
            // are read again after the disconnect.
            OnPropertyChanged(nameof(ProtectionEnabled));
            OnPropertyChanged(nameof(PanelLockEnabled));
            QuickConnectCommand.RaiseCanExecuteChanged();
        }
        else
        {
            // _connecting stops a second connect from starting while the first is still awaiting;
            // the finally block at the end always clears it, including on the early returns below.
            if (_connecting) return;
            _connecting = true;
            try
            {
                // The previous service is disposed and a fresh one is built for each attempt, so
                // its options always match the current model settings. The slave address is
                // clamped into 1..255, so 0 becomes 1 and 300 becomes 255.
                _quaratorService.Dispose();
                if (IsRD6018)
                {
                    _quaratorService = new ModbusService { SlaveId = (byte)Math.Clamp(_ridenSlaveAddress, 1, 255), IsRD6012P = IsRD6012P, CurrentRange6A = _ridenCurrentRange6A };
                }
                else
                {
                    // Only the KA3010PS model uses two current decimals; every other serial model
                    // is built with 3.
                    _quaratorService = new QuaratorSerialService
                    {
                        IsKWR102 = IsKWR102,
                        IsLan = IsLanMode,
                        CurrentDecimals = _deviceModel == DeviceModel.KA3010PS ? 2 : 3
                    };
                }
                string address;
                int port;
                if (IsLanMode)
                {
                    // An empty address ends the attempt here. The new service exists but is never
                    // connected, and IsConnected stays false.
                    if (string.IsNullOrWhiteSpace(_lanIpAddress)) return;
                    address = _lanIpAddress;
                    port = _lanPort;
                }
                else
                {
                    if (string.IsNullOrEmpty(SelectedPort)) return;
                    address = SelectedPort;
                    // Serial connections have no port number, so 0 is passed.
                    port = 0;
                }
                var ok = await _quaratorService.ConnectAsync(address, port);
                
                // The fallback runs only after a failed USB connection with the Quarator protocol. It
                // retries the same port as a Riden Modbus device, so a Riden unit left on a Quarator
                // model setting still connects.
                if (!ok && _quaratorService is QuaratorSerialService && !IsLanMode)
                {
                    LogService.Write("[MainViewModel] ⚠ QuaratorSerialService failed on " + address + " - trying ModbusService (RIDEN fallback)");
                    _quaratorService.Dispose();
                    // The fallback service is built with default options, without the SlaveId,
                    // IsRD6012P and CurrentRange6A values set in the pre-selected branch above.
                    _quaratorService = new ModbusService();
                    ok = await _quaratorService.ConnectAsync(address, port);
                    if (ok)
                    {
                        // The model is switched to RD6018 before the name-based detection below
                        // runs, so that detection is skipped for a device found by the fallback.
                        SetDeviceModel(DeviceModel.RD6018);
                        LogService.Write("[MainViewModel] ✓ ModbusService connection SUCCESSFUL on " + address);
                        var detectedModel = (_quaratorService as ModbusService)?.CurrentModel ?? "Unknown";
                        LogService.Write("[MainViewModel] ✓ RIDEN model detected: " + detectedModel);
                        ToggleOvpCommand?.RaiseCanExecuteChanged();
                        ToggleOcpCommand?.RaiseCanExecuteChanged();

                        // Reads start only after this 500 ms wait, the same wait used when Modbus
                        // was pre-selected.
                        await Task.Delay(500);
                        LogService.Write("[MainViewModel] Stabilization delay complete, ready to read data");
                    }
                    else
                        LogService.Write("[MainViewModel] ✗ ModbusService connection FAILED on " + address + " - both QuaratorSerialService and ModbusService failed");
                }
                else if (ok && _quaratorService is ModbusService)
                {
                    var detectedModel = (_quaratorService as ModbusService)?.CurrentModel ?? "Unknown";
                    LogService.Write("[MainViewModel] ✓ ModbusService connection SUCCESSFUL (pre-selected as RD6018)");
                    LogService.Write("[MainViewModel] ✓ RIDEN model detected: " + detectedModel);

                    await Task.Delay(500);
                    LogService.Write("[MainViewModel] Stabilization delay complete, ready to read data");
                }

                if (ok)
                {
                    // From here on the connection counts as up. The steps that follow run in
                    // order: name detection, saving settings, reading set values, protection
                    // defaults, restoring last values, then the output state.
                    IsConnected = true;
                    QuickConnectCommand.RaiseCanExecuteChanged();
                    DeviceInfo = _quaratorService.DeviceInfo;

                    // For the P variant the range stored on the device replaces the saved
                    // _ridenCurrentRange6A in both the view model and the service. A null read
                    // keeps the saved value. True is logged as the 6A range.
                    if (_quaratorService is ModbusService detectedModbus)
                    {
                        if (detectedModbus.IsRD6012P)
                        {
                            var actualRange = await detectedModbus.ReadCurrentRangeAsync();
                            if (actualRange.HasValue)
                            {
                                _ridenCurrentRange6A = actualRange.Value;
                                detectedModbus.CurrentRange6A = actualRange.Value;
                                LogService.Write($"[MainViewModel] P-variant {detectedModbus.CurrentModel}: range from device = {(actualRange.Value ? "6A" : "12A")}");
                            }
                        }
                        // These properties depend on the detected Modbus model and range, such as
                        // the number formats and maximum current, so they are raised again once
                        // detection is done.
                        OnPropertyChanged(nameof(IsRD6012P));
                        OnPropertyChanged(nameof(IsConnectedRidenPrecision));
                        OnPropertyChanged(nameof(VoltageFormat));
                        OnPropertyChanged(nameof(SetVoltageText));
                        OnPropertyChanged(nameof(CurrentFormat));
                        OnPropertyChanged(nameof(SetCurrentText));
                        OnPropertyChanged(nameof(MaxCurrent));
                        OnPropertyChanged(nameof(ActualVoltageText));
                        OnPropertyChanged(nameof(ActualCurrentText));
                        OnPropertyChanged(nameof(RidenRangeText));
                        OnPropertyChanged(nameof(RidenRangeTooltip));
                        OnPropertyChanged(nameof(RidenRangeColor));
                        OnPropertyChanged(nameof(OvpIconVisible));
                        OnPropertyChanged(nameof(OcpIconVisible));
                        OnPropertyChanged(nameof(LockButtonVisible));
                        ToggleRidenRangeCommand?.RaiseCanExecuteChanged();
                    }

                    // Name-based detection is skipped when the user picked a Riden or KA3010
                    // model. Otherwise DeviceInfo decides: any "KWR" means KWR102, and "KA3005" or
                    // "QUARATOR" means KA3005PS.
                    var isKa3010 = _deviceModel is DeviceModel.KA3010P or DeviceModel.KA3010PS;
                    if (_deviceModel != DeviceModel.RD6018 && !isKa3010)
                    {
                        // DeviceInfo is upper-cased so the matches ignore case. "KWR" is tested
                        // first, so a string that contains both "KWR" and "KA3005" selects KWR102.
                        var model = DeviceInfo.ToUpperInvariant();
                        if (model.Contains("KWR"))
                            SetDeviceModel(DeviceModel.KWR102);
                        else if (model.Contains("KA3005") || model.Contains("QUARATOR"))
                            SetDeviceModel(DeviceModel.KA3005PS);

                        // Slow serial mode is only for plain KA3005 strings. "QUARATOR KA3005P"
                        // enables it, while a string containing "KA3005PS" or "KWR" leaves it off.
                        var isKa3005 = model.Contains("KA3005") && !model.Contains("KA3005PS") && !model.Contains("KWR");
                        // CurrentDecimals stays as built: both models detected here take 3.
                        if (_quaratorService is QuaratorSerialService serialService)
                        {
                            // The service was built before detection, so the slow mode and the
                            // IsKWR102 value found here are pushed into it afterwards.
                            serialService.SetSerialSlowMode(isKa3005);
                            serialService.IsKWR102 = IsKWR102;
                        }
                    }

                    // USB saves the port and clears the stored IP; LAN saves the IP and clears the
                    // stored port. SelectedComPort is only overwritten on USB, so a LAN session
                    // keeps the last COM port.
                    if (!IsLanMode)
                        _settings.SelectedComPort = SelectedPort;
                    _settings.LastConnectionType = IsLanMode ? "LAN" : "USB";
                    _settings.LastPort = IsLanMode ? "" : SelectedPort ?? "";
                    _settings.LastIpAddress = IsLanMode ? address : "";
                    SaveSettings();

                    // Read actual set values from device (authoritative)
                    var (vset, iset) = await _quaratorService.ReadSetValuesAsync();
                    // A null value from the device is logged and set to 0 below, so the input
                    // fields never keep values from an earlier session.
                    LogService.Write($"[MainViewModel] ReadSetValuesAsync returned: Vset={vset?.ToString() ?? "null"}, Iset={iset?.ToString() ?? "null"}");
                    
                    if (vset.HasValue)
                    {
                        SetVoltage = vset.Value;
                        LogService.Write($"[MainViewModel] ✓ VSET read from device: {vset.Value}V");
                    }
                    else
                    {
                        LogService.Write($"[MainViewModel] ⚠ ReadSetValuesAsync returned null for Voltage!");
                        SetVoltage = 0;
                    }
                    // The text input is rebuilt with VoltageFormat, which may have changed after
                    // model detection, so the digits shown match the device's precision.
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
                        SetCurrent = 0;
                    }
                    SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                    LogService.Write($"[MainViewModel] ISET display formatted as: {CurrentFormat} → {SetCurrentInput}");

                    // Read input voltage from last measurement - with background retry if needed for fresh connection
                    if (_quaratorService is ModbusService ridenService)
                    {
                        // A reading of 0 means no valid input voltage has been measured yet.
                        var inputVoltage = ridenService.GetLastInputVoltage();
                        if (inputVoltage == 0)
                        {
                            // InputVoltage not yet valid - start background retry after delay
                            LogService.Write("[MainViewModel] InputVoltage is 0, starting background retry...");
                            // The background retry waits 1 s and then checks up to 10 times, one
                            // second apart, so the last check comes about 10 s after connecting.
                            // It holds ridenService, so it keeps reading that instance even if the
                            // connection is replaced. It has no cancellation token.
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(1000);
                                for (int i = 0; i < 10; i++)
                                {
                                    var retryVoltage = ridenService.GetLastInputVoltage();
                                    if (retryVoltage > 0)
                                    {
                                        // MaxVoltage is raised by hand after InputVoltage changes,
                                        // in both this retry and the immediate branch below.
                                        InputVoltage = retryVoltage;
                                        OnPropertyChanged(nameof(MaxVoltage));
                                        LogService.Write($"[MainViewModel] ✓ InputVoltage later obtained: {InputVoltage}V (MaxVoltage: {MaxVoltage:F2}V)");
                                        break;
                                    }
                                    await Task.Delay(1000);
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

                    // OVP/OCP: Always initialize to OFF before applying user settings
                    OvpActive = false;
                    OcpActive = false;
                    OnPropertyChanged(nameof(OvpIconColor));
                    OnPropertyChanged(nameof(OcpIconColor));
                    // Both protections are switched off on the device before the stored limits are
                    // written, matching the OFF state just set in the view model.
                    await _quaratorService.SetOvpStateAsync(false);
                    await _quaratorService.SetOcpStateAsync(false);
                    await _quaratorService.SetOvpLimitAsync(_ovpLimit);
                    await _quaratorService.SetOcpLimitAsync(_ocpLimit);

                    // Remember last usage: only apply stored values if device set values are zero
                    var deviceHasVoltage = vset.HasValue && vset.Value > 0;
                    var deviceHasCurrent = iset.HasValue && iset.Value > 0;

                    if (_rememberLastUsage)
                    {
                        if (!deviceHasVoltage && _settings.LastVoltage > 0)
                        {
                            SetVoltage = ClampToSoftVoltage(_settings.LastVoltage);
                            SetVoltageInput = SetVoltage.ToString(VoltageFormat);
                        }
                        if (!deviceHasCurrent && _settings.LastCurrent > 0)
                        {
                            SetCurrent = ClampToSoftCurrent(_settings.LastCurrent);
                            SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                        }
                    }
                    // The same condition as above decides the write. Both set values are sent even
                    // if only one was restored; the other one is simply the value just read back
                    // from the device.
                    if (_rememberLastUsage && ((!deviceHasVoltage && _settings.LastVoltage > 0) || (!deviceHasCurrent && _settings.LastCurrent > 0)))
                    {
                        await _quaratorService.SetVoltageAsync(SetVoltage);
                        await _quaratorService.SetCurrentAsync(SetCurrent);
                    }
                    // The output state is read last, after all set-value and protection writes.
                    // _skipOutputStatePollCount is set to 4 right after it.
                    IsOutputOn = await _quaratorService.GetOutputStateAsync();
                    _skipOutputStatePollCount = 4;
                    if (IsOutputOn)
                    {
                        // The sentinels MaxValue and MinValue make the first recorded sample
                        // become both the minimum and the maximum. This is the same reset
                        // ToggleOutputAsync does when the output is switched on.
                        _chartCount = 0;
                        TotalSamplesAdded = 0;
                        ClearChartAction?.Invoke();
                        _minCurrent = double.MaxValue;
                        _maxCurrent = double.MinValue;
                        _minPower = double.MaxValue;
                        _maxPower = double.MinValue;
                        ShowMinMax = false;
                        IsChartRecording = true;
                    }
                }
                else
                {
                    // _connectionError feeds the status text and colour. IsConnected stays false,
                    // and the service built for this attempt is kept until the next connect
                    // disposes it.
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

    /// <summary>
    /// Flips the output. Switching on first clamps the set values and sends them together with the
    /// enable command. IsOutputOn changes only after the device call returns, so an exception
    /// leaves the state as it was while the finally block re-enables polling.
    /// </summary>
    private async Task ToggleOutputAsync()
    {
        if (!IsConnected) return;
        _pollSuppressed = true;
        // The skip count is set to 6 here, against 4 after connecting.
        _skipOutputStatePollCount = 6;
        try
        {
            var newState = !IsOutputOn;
            if (newState)
            {
                // Apply user's configured set values before turning on output
                SetVoltage = ClampToSoftVoltage(SetVoltage);
                SetCurrent = ClampToSoftCurrent(SetCurrent);
                SetVoltageInput = SetVoltage.ToString(VoltageFormat);
                SetCurrentInput = SetCurrent.ToString(CurrentFormat);
                await _quaratorService.EnableOutputWithValuesAsync(SetVoltage, SetCurrent);
                // Last values are saved only when the output is switched on, so stepping values
                // while the output is off is not saved here.
                _settings.LastVoltage = SetVoltage;
                _settings.LastCurrent = SetCurrent;
                _settingsService.Save(_settings);
            }
            else
            {
                await _quaratorService.SetOutputAsync(false);
            }
            IsOutputOn = newState;
            if (newState)
            {
                if (_soundOnOutputStart)
                    PlayOutputSound(true, _soundOnOutputStartVolume);
                // The chart, the sample total and the min/max trackers restart with each
                // output-on.
                _chartCount = 0;
                TotalSamplesAdded = 0;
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
                if (_soundOnOutputStop)
                    PlayOutputSound(false, _soundOnOutputStopVolume);
                IsChartRecording = false;
                // Final min/max texts are shown only if at least one sample was recorded during
                // this run and the indicator is enabled. Power uses F2 here, while the live view
                // uses F1 from 100 W.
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

    /// <summary>
    /// Public entry point for the hotkey; it runs the same toggle, with its connection guard.
    /// </summary>
    public async Task ToggleOutputHotkeyAsync() => await ToggleOutputAsync();

    /// <summary>
    /// Plays the start or stop tone on the thread pool and ignores any audio error. Volume is
    /// clamped to 1..5, so the amplitude goes from 0.05 at 1 to 0.45 at 5, for example 0.25 at 3.
    /// The start tone is 1047 Hz and the stop tone 523 Hz, each lasting 160 ms.
    /// </summary>
    private static void PlayOutputSound(bool isStart, int volume)
    {
        _ = Task.Run(() =>
        {
            try
            {
                var freq = isStart ? 1047 : 523;
                var amp = 0.05 + (Math.Clamp(volume, 1, 5) - 1) * 0.1;
                PlayTone(freq, 160, amp);
            }
            catch { }
        });
    }

    /// <summary>
    /// Builds 16-bit mono PCM at 44100 Hz in memory and plays it. For 160 ms that is 7056 samples
    /// in a 14112-byte buffer, with fade = min(500, 2352) = 500 samples of linear ramp at each end.
    /// </summary>
    private static void PlayTone(int freqHz, int durationMs, double amplitude)
    {
        int sampleRate = 44100;
        int numSamples = sampleRate * durationMs / 1000;
        int fade = Math.Min(500, numSamples / 3);
        var buf = new byte[numSamples * 2];
        for (int i = 0; i < numSamples; i++)
        {
            double t = (double)i / sampleRate;
            double env = i < fade ? (double)i / fade : i > numSamples - fade ? (double)(numSamples - i) / fade : 1.0;
            short sample = (short)(Math.Sin(2 * Math.PI * freqHz * t) * amplitude * short.MaxValue * env);
            // Each sample is written low byte first, the little-endian order that the 16-bit
            // WaveFormat expects.
            buf[i * 2] = (byte)(sample & 0xFF);
            buf[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
        }
        var format = new NAudio.Wave.WaveFormat(sampleRate, 16, 1);
        using var ms = new System.IO.MemoryStream(buf);
        using var s = new NAudio.Wave.RawSourceWaveStream(ms, format);
        using var o = new NAudio.Wave.WaveOutEvent();
        o.Init(s);
        o.Play();
        // Play does not block, and the using statements dispose the output when the method
        // returns, so the thread sleeps 50 ms past the tone length to let it finish. This blocks
        // the calling thread, which is why callers run it in Task.Run.
        System.Threading.Thread.Sleep(durationMs + 50);
    }

    /// <summary>
    /// A null preset does nothing. Set values are clamped and stored even when disconnected and are
    /// written to the device only when connected. After a preset the output stays off, and
    /// RunningPresetName is set in both cases.
    /// </summary>
    public async Task ApplyPresetAsync(QuickPreset preset)
    {
        if (preset == null) return;
        if (IsConnected && IsOutputOn)
        {
            // Polling is paused only while the output is being switched off.
            _pollSuppressed = true;
            // The output is switched off before new preset values are written, so they are never
            // applied to a live output. A failed switch-off is shown and the preset is not applied.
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

    /// <summary>
    /// Adds a signed step, clamps and reformats it, then starts the device write without awaiting
    /// it, so the method returns before the write completes.
    /// </summary>
    public void AdjustVoltage(double delta)
    {
        SetVoltage = ClampToSoftVoltage(SetVoltage + delta);
        SetVoltageInput = SetVoltage.ToString(VoltageFormat);
        if (IsConnected) _ = _quaratorService.SetVoltageAsync(SetVoltage);
    }

    public void AdjustCurrent(double delta)
    {
        SetCurrent = ClampToSoftCurrent(SetCurrent + delta);
        SetCurrentInput = SetCurrent.ToString(CurrentFormat);
        if (IsConnected) _ = _quaratorService.SetCurrentAsync(SetCurrent);
    }

    /// <summary>
    /// A comma is turned into a dot first, so "12,5" parses as 12.5 whatever the culture. Text that
    /// fails to parse leaves v at 0, which then goes through ClampToSoftVoltage like any other
    /// value. The write is not awaited.
    /// </summary>
    public void ApplyVoltageText(string text)
    {
        double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v);
        SetVoltage = ClampToSoftVoltage(v);
        SetVoltageInput = SetVoltage.ToString(VoltageFormat);
        if (IsConnected) _ = _quaratorService.SetVoltageAsync(SetVoltage);
    }

    public void ApplyCurrentText(string text)
    {
        double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v);
        SetCurrent = ClampToSoftCurrent(v);
        SetCurrentInput = SetCurrent.ToString(CurrentFormat);
        if (IsConnected) _ = _quaratorService.SetCurrentAsync(SetCurrent);
    }

    /// <summary>
    /// Keeps only the digits and places the decimal point by the decimals count: "12.34" with 3
    /// decimals gives 1234 and so 1.234. No digits gives 0, and a digit string too long for a long
    /// fails TryParse and also gives 0.
    /// </summary>
    private double ParseDigitInput(string raw, int decimals)
    {
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return 0;
        long.TryParse(digits, out var value);
        return Math.Round(value / Math.Pow(10, decimals), decimals);
    }

    /// <summary>
    /// Parses the bound SetVoltageInput the same way as ApplyVoltageText, but awaits the device
    /// write so callers can sequence on it.
    /// </summary>
    public async Task SendVoltageAsync()
    {
        double.TryParse(SetVoltageInput.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v);
        SetVoltage = ClampToSoftVoltage(v);
        SetVoltageInput = SetVoltage.ToString(VoltageFormat);
        if (IsConnected) await _quaratorService.SetVoltageAsync(SetVoltage);
    }

    public async Task SendCurrentAsync()
    {
        double.TryParse(SetCurrentInput.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v);
        SetCurrent = ClampToSoftCurrent(v);
        SetCurrentInput = SetCurrent.ToString(CurrentFormat);
        if (IsConnected) await _quaratorService.SetCurrentAsync(SetCurrent);
    }

    /// <summary>
    /// Runs until the token is cancelled, which ends the loop through the caught
    /// OperationCanceledException. ConfigureAwait(false) keeps it off the UI thread, so connection
    /// state is cleared through the dispatcher.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        int consecutiveFailures = 0;
        long lastHeartbeatMs = Environment.TickCount64;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // While disconnected or suppressed the loop idles in 50 ms steps and resets the
                // failure count and heartbeat timer, so a heartbeat is not due right after polling
                // resumes.
                if (!IsConnected || _pollSuppressed)
                {
                    consecutiveFailures = 0;
                    lastHeartbeatMs = Environment.TickCount64;
                    await Task.Delay(50, ct).ConfigureAwait(false);
                    continue;
                }

                var now = Environment.TickCount64;
                // The heartbeat runs only while the output is off and at least 10 s have passed
                // since the last one.
                if (!IsOutputOn && (now - lastHeartbeatMs) > 10000)
                {
                    lastHeartbeatMs = now;
                    try
                    {
                        await _quaratorService.GetOutputStateAsync().ConfigureAwait(false);
                        consecutiveFailures = 0;
                        LogService.Write("Heartbeat OK");
                    }
                    catch (Exception heartbeatEx)
                    {
                        consecutiveFailures++;
                        LogService.WriteError($"Heartbeat failed ({consecutiveFailures}/2)", heartbeatEx);
                        // consecutiveFailures is shared with the zombie check below and cleared at
                        // the end of every cycle that gets there, so this branch needs the count
                        // to reach 2 without such a cycle in between.
                        if (consecutiveFailures >= 2)
                        {
                            LogService.Write("Heartbeat failed 2x, attempting reconnect...");
                            // BeginInvoke queues the change on the UI thread without waiting, so
                            // the next cycles may still see IsConnected as true until it runs.
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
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

                // The service reports no link while the view model still thinks it is connected;
                // the view model state is cleared and the loop waits 500 ms.
                if (!_quaratorService.IsConnected && IsConnected)
                {
                    consecutiveFailures++;
                    LogService.Write($"Zombie connection detected, reconnecting... (failure {consecutiveFailures})");
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        IsConnected = false;
                        DeviceInfo = string.Empty;
                    });
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    continue;
                }

                consecutiveFailures = 0;
                // With the output on, the configured interval is used; with it off, 2.5 times that
                // is clamped to 100..1000 ms. For example 200 gives 500, 500 gives 1000 (from
                // 1250), and 20 gives 100 (from 50).
                var interval = IsOutputOn
                    ? _pollingIntervalMs
                    : (int)Math.Clamp(_pollingIntervalMs * 2.5, 100, 1000);
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void UpdateLcdDisplay()
    {
        // Only the newest buffered sample is used, and nothing happens when the buffer is empty.
        if (!_sampleBuffer.TryGetLatest(out var latest, out _)) return;
        bool anyChange = false;
        if (latest.Voltage != _actualVoltage) { ActualVoltage = latest.Voltage; anyChange = true; }
        if (latest.Current != _actualCurrent) { ActualCurrent = latest.Current; anyChange = true; }
        // ActualPowerText is raised once if either reading changed, and not at all when both are
        // the same.
        if (anyChange) OnPropertyChanged(nameof(ActualPowerText));
        CheckCurrentAlert();
    }

    /// <summary>
    /// Alert levels: 2 from 98 % of SetCurrent, 1 from the user threshold, else 0. With a threshold
    /// of 80 % and SetCurrent 2 A, 1.6 A plays level 1 once and then again every 8 s. Rising to
    /// 1.97 A plays level 2 at once.
    /// </summary>
    private void CheckCurrentAlert()
    {
        if (!_alertSoundsEnabled || !IsOutputOn || SetCurrent <= 0) return;

        double ratio = _actualCurrent / SetCurrent;
        double thresholdRatio = _alertCurrentThresholdPct / 100.0;

        int targetLevel = ratio >= 0.98 ? 2 : ratio >= thresholdRatio ? 1 : 0;

        // Hysteresis: the remembered level drops to 0 only below the threshold minus 3 points
        // (0.77 in the example), so a current hovering near the threshold does not replay the tone
        // on every crossing.
        if (targetLevel < _lastAlertLevel && ratio < thresholdRatio - 0.03)
            _lastAlertLevel = 0;

        if (targetLevel == 0) return;

        long now = Environment.TickCount64;
        bool levelRose = targetLevel > _lastAlertLevel;
        bool periodElapsed = (now - _lastAlertTickMs) >= 8000;

        if (levelRose || periodElapsed)
        {
            _lastAlertLevel = targetLevel;
            _lastAlertTickMs = now;
            PlayAlertSound(targetLevel);
        }
    }

    /// <summary>
    /// Level 1 is a single 880 Hz tone of 280 ms; level 2 is two 1047 Hz tones of 180 ms with 90 ms
    /// between them. Both run on the thread pool, and errors are ignored.
    /// </summary>
    private static void PlayAlertSound(int level)
    {
        _ = Task.Run(() =>
        {
            try
            {
                if (level == 1)
                    PlaySineTone(880f, 280, 0.40f);
                else
                {
                    PlaySineTone(1047f, 180, 0.40f);
                    System.Threading.Thread.Sleep(90);
                    PlaySineTone(1047f, 180, 0.40f);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Same PCM path as PlayTone, but with an exponential decay of 9 per second instead of fades.
    /// It falls to about 0.2 after 180 ms and about 0.08 after 280 ms. The value is clamped to
    /// -1..1 before scaling so the short conversion cannot overflow.
    /// </summary>
    private static void PlaySineTone(float freqHz, int durationMs, float gain = 0.4f)
    {
        int sampleRate = 44100;
        int numSamples = sampleRate * durationMs / 1000;
        const float decayRate = 9f;

        var buf = new byte[numSamples * 2];

        for (int i = 0; i < numSamples; i++)
        {
            float t = (float)i / sampleRate;
            float env = MathF.Exp(-t * decayRate);
            short sample = (short)(Math.Clamp(gain * env * MathF.Sin(2f * MathF.PI * freqHz * t), -1f, 1f) * short.MaxValue);
            buf[i * 2]     = (byte)(sample & 0xFF);
            buf[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
        }

        var fmt = new NAudio.Wave.WaveFormat(sampleRate, 16, 1);
        using var ms     = new System.IO.MemoryStream(buf);
        using var stream = new NAudio.Wave.RawSourceWaveStream(ms, fmt);
        using var output = new NAudio.Wave.WaveOutEvent();
        output.Init(stream);
        output.Play();
        // The sleep runs 150 ms past the tone so the decay tail plays before the output is
        // disposed.
        System.Threading.Thread.Sleep(durationMs + 150);
    }

    /// <summary>
    /// Moves new samples from _sampleBuffer into the chart arrays and the min/max trackers while
    /// recording. _lastRenderedSampleIndex is advanced and RefreshChart is called for every batch,
    /// even when not recording.
    /// </summary>
    private void SnapshotAndRender()
    {
        var newSamples = _sampleBuffer.ReadNewSamples(out _, out var latestSeq);
        if (newSamples.Length == 0) return;

        if (IsChartRecording)
        {
            foreach (var sample in newSamples)
            {
                // A sample is skipped when its TimestampTicks is less than _chartIntervalMs past
                // the last kept one. While _lastChartSampleTick is 0 the first sample is always
                // kept.
                if (_lastChartSampleTick > 0 && sample.TimestampTicks - _lastChartSampleTick < _chartIntervalMs)
                    continue;
                _lastChartSampleTick = sample.TimestampTicks;

                var voltage = sample.Voltage;
                var current = sample.Current;
                // The timestamp is updated before this NaN check, so a NaN sample still uses up
                // its chart interval.
                if (double.IsNaN(voltage) || double.IsNaN(current)) continue;

                // The plotted voltage is floored at 0 and divided by 20, so 12 V plots as 0.6,
                // while _chartVoltageOrig keeps the unscaled reading. The min/max trackers use the
                // raw, unclamped values.
                var voltageDisplay = Math.Max(0.0, voltage) / 20.0;
                var currentDisplay = Math.Max(0.0, current);
                TotalSamplesAdded++;

                if (current < _minCurrent) _minCurrent = current;
                if (current > _maxCurrent) _maxCurrent = current;
                var power = voltage * current;
                if (power < _minPower) _minPower = power;
                if (power > _maxPower) _maxPower = power;

                if (_chartCount < MaxSamples)
                {
                    _chartVoltage[_chartCount] = voltageDisplay;
                    _chartVoltageOrig[_chartCount] = voltage;
                    _chartCurrent[_chartCount] = currentDisplay;
                    _chartCount++;
                }
                else
                {
                    // When the buffer is full, each array shifts left by one double and the new
                    // sample goes last. Buffer.BlockCopy handles the overlapping source and
                    // destination.
                    Buffer.BlockCopy(_chartVoltage, sizeof(double), _chartVoltage, 0, (MaxSamples - 1) * sizeof(double));
                    Buffer.BlockCopy(_chartVoltageOrig, sizeof(double), _chartVoltageOrig, 0, (MaxSamples - 1) * sizeof(double));
                    Buffer.BlockCopy(_chartCurrent, sizeof(double), _chartCurrent, 0, (MaxSamples - 1) * sizeof(double));
                    _chartVoltage[MaxSamples - 1] = voltageDisplay;
                    _chartVoltageOrig[MaxSamples - 1] = voltage;
                    _chartCurrent[MaxSamples - 1] = currentDisplay;
                }
            }

            if (_showMinMaxLive && _showMinMaxIndicator && _minCurrent != double.MaxValue)
            {
                MinCurrentText = _minCurrent.ToString("F3") + " A";
                MaxCurrentText = _maxCurrent.ToString("F3") + " A";
                if (_minPower != double.MaxValue)
                {
                    // Live power uses one decimal from 100 W up, so 123.456 shows "123.5 W" and
                    // 12.3456 shows "12.35 W".
                    MinPowerText = _minPower.ToString(_minPower >= 100 ? "F1" : "F2") + " W";
                    MaxPowerText = _maxPower.ToString(_maxPower >= 100 ? "F1" : "F2") + " W";
                }
                ShowMinMax = true;
            }
        }

        _lastRenderedSampleIndex = latestSeq;
        RefreshChart?.Invoke();
    }

    /// <summary>
    /// Rebuilds the port list with the saved port first, even when it is not detected now, so it
    /// stays selectable. The saved port is then selected, otherwise the first port, otherwise
    /// nothing.
    /// </summary>
    private void RefreshPorts()
    {
        var ports = QuaratorSerialService.GetAvailablePorts();
        var savedPort = _settings.SelectedComPort;
        AvailablePorts.Clear();

        if (!string.IsNullOrEmpty(savedPort) && !ports.Contains(savedPort))
            AvailablePorts.Add(savedPort);

        foreach (var port in ports)
            AvailablePorts.Add(port);

        if (!string.IsNullOrEmpty(savedPort))
            SelectedPort = savedPort;
        else if (AvailablePorts.Count > 0)
            SelectedPort = AvailablePorts[0];
    }

    /// <summary>
    /// Reads the network settings only when connected and IsKWR102 is set. Polling is paused so its
    /// commands do not mix with this exchange. An empty IP address counts as no response.
    /// </summary>
    private async Task ReadNetworkSettingsAsync()
    {
        if (!IsConnected || !IsKWR102) return;
        NetStatusText = Lang["NET_READING"];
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
                NetStatusText = string.IsNullOrEmpty(settings.IpAddress) ? Lang["NET_NO_RESPONSE"] : Lang["STATUS_CONNECTED"];
            }
            else NetStatusText = Lang["NET_READ_ERROR"];
        }
        finally { _pollSuppressed = false; }
    }

    /// <summary>
    /// Writes DHCP, IP, subnet mask and gateway under the same guard and poll pause as the read.
    /// NetPort is not part of the write.
    /// </summary>
    private async Task ApplyNetworkSettingsAsync()
    {
        if (!IsConnected || !IsKWR102) return;
        NetStatusText = Lang["NET_SAVING"];
        _pollSuppressed = true;
        try
        {
            await _quaratorService.ApplyNetworkSettingsAsync(NetDhcp, NetIpAddress, NetSubnetMask, NetGateway);
            NetStatusText = Lang["NET_SAVED"];
        }
        finally { _pollSuppressed = false; }
    }
}
