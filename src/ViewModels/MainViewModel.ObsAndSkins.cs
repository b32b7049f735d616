/*
 * Publishes live voltage, current and output state from the last polled reading to a telemetry
 * client every 50 ms, and optionally accepts that client's requests to toggle the output or apply
 * a quick preset. Control requests are marshalled onto the UI dispatcher and refused unless a
 * fresh reading, the current session token, the connection and several busy flags all agree. Each
 * change of export, control or connection state rotates the session token and can clear the cached
 * reading, so a stale request is rejected. Skin handling switches between Classic and Dark
 * Premium, resolves per-property colors and re-raises bindings. Reading decimal places and
 * auto-scaling are persisted and re-notified here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BRAVINO.Models;
using BRAVINO.MVVM;
using BRAVINO.Services;
using Garreno.Obs;

// ─────────────────────────────────────────────────────────────────────────────
// File: ViewModels/MainViewModel.ObsAndSkins.cs
// Purpose: Central state and command container for the QUARATOR display window.
// ─────────────────────────────────────────────────────────────────────────────
namespace BRAVINO.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Immutable snapshot swapped in whole through Volatile, so a reader on another thread sees
    /// voltage, current, output state and its TickCount64 stamp as one consistent set.
    /// </summary>
    private sealed class ObsReading(double? voltage, double? current, bool? outputOn, long tick)
    {
        public double? Voltage { get; } = voltage;
        public double? Current { get; } = current;
        public bool? OutputOn { get; } = outputOn;
        public long Tick { get; } = tick;
    }

    /// <summary>
    /// Stores a poll result only while export is on; when export is off the field keeps the null
    /// written by ConfigureObsExport.
    /// </summary>
    private void ObserveObsRead(double? voltage, double? current, bool? outputOn)
    {
        if (_obsExportEnabled)
        {
            System.Threading.Volatile.Write(ref _obsReading,
                new ObsReading(voltage, current, outputOn, Environment.TickCount64));
        }
    }

    public bool ObsExportEnabled
    {
        get => _obsExportEnabled;
        set
        {
            // SetProperty returns false for an unchanged value, so reconfiguring and saving happen
            // only on a real change.
            if (!SetProperty(ref _obsExportEnabled, value)) return;
            // Export reconfiguration also re-arms control, so toggling export issues a new session
            // as well.
            ConfigureObsExport();
            SaveSettings();
        }
    }

    public bool ObsControlEnabled
    {
        get => _obsControlEnabled;
        set
        {
            if (!SetProperty(ref _obsControlEnabled, value)) return;
            // Control needs export too; enabling control while export is off only rotates the
            // session and starts no server.
            ConfigureObsControl();
            SaveSettings();
        }
    }

    // Re-arm (new session) every time: an unexpected exit that leaves a listener
    // waiting must not be driveable by an unrelated app later armed on the same
    // port. Control also shares the export gate, so toggling export off cannot
    // hand an armed session back if the user re-enables it.
    private void ConfigureObsControl()
    {
        // The old server is disposed before anything else, and the session is regenerated
        // unconditionally, so a request carrying the previous token fails the session check in the
        // callback.
        _obsControlServer?.Dispose();
        _obsControlServer = null;
        _obsControlSession = System.Guid.NewGuid().ToString("N");
        // Every connect or disconnect makes a queued same-session command stale
        // before the next snapshot can even be produced.
        if (!_obsWatchingConnection)
        {
            // The flag keeps this handler from being subscribed again on every reconfiguration,
            // which would stack duplicate handlers.
            _obsWatchingConnection = true;
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(IsConnected)) return;
                _obsControlSession = System.Guid.NewGuid().ToString("N");
                if (!IsConnected)
                {
                    // A retained reading must never authorize an operation after
                    // the physical session disappears.
                    System.Threading.Volatile.Write(ref _obsReading, null);
                }
            };
        }
        // The server exists only while both export and control are enabled.
        if (!_obsExportEnabled || !_obsControlEnabled) return;
        // InvokeAsync yields a task wrapping the async lambda's task; Unwrap flattens it so the
        // server awaits the actual reply, and the token can cancel the queued dispatcher
        // operation.
        _obsControlServer = new ObsControlServer((request, token) =>
            // The toggle routine lives on the UI thread; never run it on the
            // server's background thread.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Read once so every gate below judges the same snapshot. Example: a reading
                // stamped at tick 10000 checked at tick 11600 is 1600 ms old, above 1500, and the
                // request is refused.
                var reading = System.Threading.Volatile.Read(ref _obsReading);
                // A null voltage or current becomes NaN, which IsFinite rejects, so a missing
                // value refuses control just like a non-finite one.
                if (token.IsCancellationRequested || !request.IsFresh ||
                    !_obsExportEnabled || !_obsControlEnabled ||
                    request.Session != _obsControlSession ||
                    _obsControlBusy || _pollSuppressed || _connecting ||
                    !IsConnected || !IsLicenseValid || reading == null ||
                    Environment.TickCount64 - reading.Tick > 1500 ||
                    !double.IsFinite(reading.Voltage ?? double.NaN) ||
                    !double.IsFinite(reading.Current ?? double.NaN) ||
                    reading.OutputOn == null)
                    return new ObsOutputReply(false, "Sterowanie OBS niedostępne");

                // The browser's expectation must correspond to this root's own
                // decoded state; never "invert whatever it is now".
                if (IsOutputOn != request.ExpectedOn || reading.OutputOn != request.ExpectedOn)
                    return new ObsOutputReply(false, "Stan wyjścia zmienił się; naciśnij skrót ponownie");

                // While a device round-trip is awaited, another request can run on the UI thread;
                // it sees this flag in the gate above and is refused rather than queued.
                _obsControlBusy = true;   // held across the device round-trip
                try
                {
                    // Only the exact action "setPreset" takes the preset path; any other action
                    // falls through to the toggle.
                    if (request.Action == "setPreset")
                        return await ApplyObsPresetAsync(request, token);

                    // Success means the output now matches DesiredOn after the toggle; the
                    // snapshot is published at once so the client need not wait for the next timer
                    // tick.
                    await ToggleOutputHotkeyAsync();
                    PublishObsSnapshot();
                    return new ObsOutputReply(IsOutputOn == request.DesiredOn,
                        "START/STOP przez KOR@Dus");
                }
                catch (System.Exception ex)
                {
                    // Any exception becomes a failed reply carrying its message instead of
                    // faulting the task handed back to the server.
                    return new ObsOutputReply(false, ex.Message);
                }
                finally
                {
                    // Runs on every path, including the early preset return, so the busy flag
                    // cannot stay set.
                    _obsControlBusy = false;
                }
            }, System.Windows.Threading.DispatcherPriority.Normal, token).Task.Unwrap());
    }

    /// <summary>
    /// Applies one of the quick presets while the output is off, then reads the set values back to
    /// confirm them.
    /// </summary>
    private async System.Threading.Tasks.Task<ObsOutputReply> ApplyObsPresetAsync(
        ObsOutputRequest request, System.Threading.CancellationToken token)
    {
        // Accepts indexes 0 to 5 only; null, negative or larger indexes, or output on, are
        // refused.
        if (request.Preset is null or < 0 or >= 6 || IsOutputOn)
            return new ObsOutputReply(false, "Szybkie nastawy są dostępne przy wyjściu OFF");

        // A preset is refused if it exceeds the model maximum or a soft limit would cut it.
        // Example: 12 V with a 10 V soft limit clamps to 10, which is below 12. It is also refused
        // when a Modbus service reports an input voltage of 1 or less.
        var requestedValues = ObsQuickPresets.Values[request.Preset.Value];
        if (requestedValues.Voltage > MaxVoltage || requestedValues.Current > MaxCurrent ||
            ClampToSoftVoltage(requestedValues.Voltage) < requestedValues.Voltage ||
            ClampToSoftCurrent(requestedValues.Current) < requestedValues.Current ||
            _quaratorService is ModbusService modbusBeforePreset &&
            modbusBeforePreset.GetLastInputVoltage() <= 1)
            return new ObsOutputReply(false, "Nastawa przekracza limit modelu, VIN albo VMAX/IMAX");

        // The same midpoint that owns user-initiated Modbus commands owns this
        // one Stream Deck-only mutation. While it is set, no poller read or
        // concurrent command can steal the exchange.
        _pollSuppressed = true;
        // The try/finally guarantees _pollSuppressed is cleared however the method leaves.
        try
        {
            // Queries the device directly as well as the cached flag; either reporting ON refuses
            // the preset.
            if (await _quaratorService.GetOutputStateAsync() || IsOutputOn)
                return new ObsOutputReply(false, "Wyjście musi pozostać OFF podczas wyboru nastawy");
            // Checked again after the device await, since a connection change meanwhile rotates
            // the session.
            if (token.IsCancellationRequested || !request.IsFresh ||
                request.Session != _obsControlSession)
                return new ObsOutputReply(false, "Anulowano nieaktualną szybką nastawę");

            // The name is built with G formatting, e.g. "5 V / 1.5 A".
            await ApplyPresetAsync(new QuickPreset
            {
                Name = $"{requestedValues.Voltage:G} V / {requestedValues.Current:G} A",
                Voltage = requestedValues.Voltage,
                Current = requestedValues.Current
            });
            // Read-back confirmation: both values present, each within 0.0051 of the request, and
            // output still off. Example: requested 3.3, read 3.30 gives a difference of 0 and
            // passes; read 3.31 gives 0.01 and fails. A failure is reported and not retried.
            var setValues = await _quaratorService.ReadSetValuesAsync();
            var confirmed = setValues.voltage.HasValue && setValues.current.HasValue &&
                            Math.Abs(setValues.voltage.Value - requestedValues.Voltage) <= 0.0051 &&
                            Math.Abs(setValues.current.Value - requestedValues.Current) <= 0.0051 &&
                            !await _quaratorService.GetOutputStateAsync();
            // Published whether or not confirmed, so the client sees the values the device now
            // holds.
            PublishObsSnapshot();
            return confirmed
                ? new ObsOutputReply(true, "Ustawiono szybką nastawę; wyjście OFF")
                : new ObsOutputReply(false, "Brak potwierdzenia nastawy; polecenie nie jest ponawiane");
        }
        finally
        {
            // Releasing suppression lets polling resume.
            _pollSuppressed = false;
        }
    }

    /// <summary>
    /// Tears down the timer and publisher before any rebuild, clears the cached reading and re-arms
    /// control, so no old session or reading survives a toggle.
    /// </summary>
    private void ConfigureObsExport()
    {
        _obsTimer?.Stop();
        _obsPublisher?.Dispose();
        _obsPublisher = null;
        _obsTimer = null;
        // A pill must never outlive the session that rendered it.
        System.Threading.Volatile.Write(ref _obsReading, null);
        ConfigureObsControl();

        if (!_obsExportEnabled) return;

        // A Background-priority timer publishes every 50 ms, about 20 times a second;
        // PublishObsSnapshot returns at once without a client, so idle ticks do little.
        _obsPublisher = new TelemetryPublisher();
        _obsTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _obsTimer.Tick += (_, _) => PublishObsSnapshot();
        _obsTimer.Start();
    }

    // Serializes the last polling-produced state. This never queries the device:
    // OBS clients cannot pile synchronous Modbus reads onto the PSU.
    private void PublishObsSnapshot()
    {
        // Formats as #RRGGBB with alpha dropped, e.g. R 255, G 128, B 0 gives "#FF8000".
        static string Css(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        // Skips when there is no publisher or it reports no client.
        if (_obsPublisher?.HasClient != true) return;

        var reading = System.Threading.Volatile.Read(ref _obsReading);
        // A null reading gets age long.MaxValue, which forces disconnected; Math.Max clamps a
        // negative age to zero.
        var ageMs = reading is null ? long.MaxValue : Math.Max(0, Environment.TickCount64 - reading.Tick);
        var voltage = reading?.Voltage ?? double.NaN;
        var current = reading?.Current ?? double.NaN;
        // Display allows 3000 ms of age, looser than the 1500 ms control gate. When disconnected,
        // numbers are zeroed or nulled and dash placeholders sent; SampledAt backdates wall-clock
        // time by the age (200 ms old means now minus 200), and ControlSession is empty while
        // control is off.
        var connected = IsConnected && IsLicenseValid && ageMs < 3000 &&
                        double.IsFinite(voltage) && double.IsFinite(current);
        _obsPublisher.Publish(new Telemetry
        {
            Connected = connected,
            OutputOn = connected && reading != null ? IsOutputOn : null,
            ControlSession = _obsControlEnabled ? _obsControlSession : "",
            SampledAt = connected ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ageMs : 0,
            Voltage = connected ? voltage : 0,
            Current = connected ? current : 0,
            SetVoltage = connected ? SetVoltage : null,
            SetCurrent = connected ? SetCurrent : null,
            // The same automatic formatter that owns the root display.
            AutomaticUnits = AutoScaleMeasurementUnits,
            VoltageText = connected ? MeasurementFormatter.Voltage(voltage, VoltageFormat, VoltageReadingDecimalPlaces) : "— V",
            CurrentText = connected ? MeasurementFormatter.Current(current, AutoScaleMeasurementUnits, CurrentFormat, CurrentReadingDecimalPlaces) : "— A",
            PowerText = connected ? MeasurementFormatter.Power(voltage * current, AutoScaleMeasurementUnits, "0.00", PowerReadingDecimalPlaces) : "— W",
            VoltageColor = Css(IndicatorVColor),
            CurrentColor = Css(IndicatorAColor),
            PowerColor = Css(IndicatorWColor),
            Model = _deviceModel.ToString(),
            Status = connected ? "Połączono" : "Brak aktualnych pomiarów"
        });
    }
    // ── SKINS / THEME PACKS ─────────────────────────────────────────────────────
    // Semantic value colors are independent of skin colors: the DMM measurement
    // stays V green / A cyan / W amber in Classic and Dark Premium.
    public string SkinName
    {
        get => _skinName;
        set
        {
            // The value is normalized before the comparison, so input that normalizes to the
            // current name causes no refresh or save.
            if (!SetProperty(ref _skinName, SkinService.Normalize(value))) return;
            RefreshSkin();
            SaveSettings();
        }
    }
    public bool IsDarkPremium => _skinName == "DarkPremium";
    public GridLength ToolbarHeight => new(IsDarkPremium ? 34 : 42);
    /// <summary>
    /// NaN leaves the button height to layout in Classic.
    /// </summary>
    public double ToolbarButtonHeight => IsDarkPremium ? 26 : double.NaN;
    public FontFamily ReadingFontFamily => DisplayFontFamily;
    public FontWeight ReadingFontWeight => FontWeights.Bold;
    public int ReadingFontSizeV => DisplayFontSizeV;
    public int ReadingFontSizeA => DisplayFontSizeA;
    public int ReadingFontSizeW => DisplayFontSizeW;
    /// <summary>
    /// Optional callback set from outside; RefreshSkin invokes it last, if set.
    /// </summary>
    public Action RefreshChartSkin { get; set; }
    /// <summary>
    /// Classic returns the classic color; Dark Premium uses a stored hex override if it parses,
    /// keeps classic for measurement, axis and outline colors, and otherwise asks SkinService.
    /// </summary>
    private Color SkinColor(string property, Color classic)
    {
        if (!IsDarkPremium) return classic;
        if (_premiumColors.TryGetValue(property, out var hex))
        {
            var parsed = ColorFromHex(hex);
            if (parsed.HasValue) return parsed.Value;
        }
        return property switch
        {
            nameof(IndicatorVColor) or nameof(IndicatorAColor) or nameof(IndicatorWColor) or
            nameof(VoltageColor) or nameof(CurrentColor) or nameof(PowerColor) or
            nameof(ChartAxisColor) or nameof(DisplayOutlineColor) => classic,
            _ => SkinService.ColorFor(property, classic)
        };
    }
    /// <summary>
    /// Builds a new dictionary from the overrides, then replaces the three indicator entries with
    /// their current values.
    /// </summary>
    private Dictionary<string, string> EffectiveSkinColors() => new(_premiumColors, StringComparer.Ordinal)
    {
        [nameof(IndicatorVColor)] = ColorToHex(IndicatorVColor),
        [nameof(IndicatorAColor)] = ColorToHex(IndicatorAColor),
        [nameof(IndicatorWColor)] = ColorToHex(IndicatorWColor)
    };
    /// <summary>
    /// Returns false in Classic so the caller handles the color; in Dark Premium it stores the hex,
    /// refreshes and saves.
    /// </summary>
    private bool TrySetSkinColor(string property, Color value)
    {
        if (!IsDarkPremium) return false;
        _premiumColors[property] = ColorToHex(value);
        RefreshSkin();
        SaveSettings();
        return true;
    }
    public void ApplySkinToWindow(Window window) =>
        SkinService.Apply(window, IsDarkPremium, EffectiveSkinColors());
    public void RefreshSkin()
    {
        var app = Application.Current;
        if (app != null)
            foreach (Window window in app.Windows)
                if (window is MainWindow or SettingsWindow or ColorPickerWindow)
                    SkinService.Apply(window, IsDarkPremium, EffectiveSkinColors());
        // Classic additionally reapplies the full main and settings themes, since the skin pass
        // alone covers only Dark Premium.
        if (!IsDarkPremium) { ApplyFullTheme(); ApplySettingsFullTheme(); }

        OnPropertyChanged(nameof(SkinName));
        OnPropertyChanged(nameof(IsDarkPremium));
        OnPropertyChanged(nameof(ToolbarHeight)); OnPropertyChanged(nameof(ToolbarButtonHeight));
        OnPropertyChanged(nameof(ReadingFontFamily));
        OnPropertyChanged(nameof(ReadingFontWeight));
        OnPropertyChanged(nameof(ReadingFontSizeV));
        OnPropertyChanged(nameof(ReadingFontSizeA));
        OnPropertyChanged(nameof(ReadingFontSizeW));
        // Reflection raises a change for every public Color property, so a new Color property is
        // refreshed without being listed here.
        foreach (var property in typeof(MainViewModel).GetProperties())
            if (property.PropertyType == typeof(Color)) OnPropertyChanged(property.Name);
        OnPropertyChanged(nameof(ChartBackgroundBrush));
        OnPropertyChanged(nameof(SettingsTextBrush));
        OnPropertyChanged(nameof(SettingsMutedTextBrush));
        OnPropertyChanged(nameof(DisplayOutlineBrush));
        RefreshChartSkin?.Invoke();
    }
    // ── LCD READING UNITS ─────────────────────────────────────────────────────
    public int VoltageReadingDecimalPlaces
    {
        get => _voltageReadingDecimalPlaces;
        set
        {
            // Normalizing before SetProperty means the stored and compared value is always the
            // normalized one.
            if (!SetProperty(ref _voltageReadingDecimalPlaces, MeasurementFormatter.NormalizeDecimalPlaces(value))) return;
            NotifyMeasurementUnits(); SaveSettings();
        }
    }
    public int CurrentReadingDecimalPlaces
    {
        get => _currentReadingDecimalPlaces;
        set
        {
            if (!SetProperty(ref _currentReadingDecimalPlaces, MeasurementFormatter.NormalizeDecimalPlaces(value))) return;
            NotifyMeasurementUnits(); SaveSettings();
        }
    }
    public int PowerReadingDecimalPlaces
    {
        get => _powerReadingDecimalPlaces;
        set
        {
            if (!SetProperty(ref _powerReadingDecimalPlaces, MeasurementFormatter.NormalizeDecimalPlaces(value))) return;
            NotifyMeasurementUnits(); SaveSettings();
        }
    }
    public bool AutoScaleMeasurementUnits
    {
        get => _autoScaleMeasurementUnits;
        set
        {
            if (!SetProperty(ref _autoScaleMeasurementUnits, value)) return;
            NotifyMeasurementUnits(); SaveSettings();
        }
    }
    /// <summary>
    /// Raises the settings and every reading, minimum and maximum text that depends on them, so
    /// bindings reformat at once.
    /// </summary>
    private void NotifyMeasurementUnits()
    {
        OnPropertyChanged(nameof(AutoScaleMeasurementUnits));
        OnPropertyChanged(nameof(VoltageReadingDecimalPlaces));
        OnPropertyChanged(nameof(CurrentReadingDecimalPlaces));
        OnPropertyChanged(nameof(PowerReadingDecimalPlaces));
        OnPropertyChanged(nameof(ActualVoltageText));
        OnPropertyChanged(nameof(ActualCurrentText));
        OnPropertyChanged(nameof(ActualPowerText));
        OnPropertyChanged(nameof(MinCurrentText));
        OnPropertyChanged(nameof(MaxCurrentText));
        OnPropertyChanged(nameof(MinPowerText));
        OnPropertyChanged(nameof(MaxPowerText));
    }
}
