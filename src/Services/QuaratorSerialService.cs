/*
 * Drives a bench power supply over either a serial port or UDP through one transport object, and
 * uses IsKWR102 to choose between two command dialects: colon syntax, or names with a channel-1
 * suffix. Every query and direct write runs under a single SemaphoreSlim, so one request/reply
 * exchange finishes before the next one starts. Voltage and current setpoints take another path:
 * they go into a bounded queue, and a background loop started in the constructor sends them one at
 * a time, taking the same lock for each command. IsLan and IsKWR102 must be set before
 * ConnectAsync. ConnectAsync builds the transport and keeps it only if the device answers *IDN?.
 * Dispose stops the loop and releases the transport.
 */
using System;
using System.Linq;
using BRAVINO.Transport;
using BRAVINO.Interfaces;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BRAVINO.Models;

namespace BRAVINO.Services
{
    // ─────────────────────────────────────────────────────────────────────────
    // Serial + LAN/UDP Service — implementuje IQuaratorService
    // ─────────────────────────────────────────────────────────────────────────
    public class QuaratorSerialService : IQuaratorService, IDisposable
    {
        // ── Transport ──────────────────────────────────────────────────────
        private IPowerSupplyTransport? _transport;

        /// <summary>Zda je transport připojen.</summary>
        public bool IsConnected => _transport?.IsConnected ?? false;

        /// <summary>LOCK — zamkne nebo odemkne ovládací panel zdroje.</summary>
        public async Task SetPanelLockAsync(bool locked)
        {
            // Every public method that talks to the device takes this one lock, and the private
            // Query/Send helpers assume the caller already holds it. SemaphoreSlim is not
            // re-entrant, so a locked method must not await another locked public method.
            await _lock.WaitAsync();
            try
            {
                // When disconnected, the call returns without sending anything, and the caller
                // gets no sign that the panel state did not change.
                if (!IsConnected) return;
                // KWR102: LOCK:1 / LOCK:0, KA/KD: LOCK1 / LOCK0
                string cmd = IsKWR102
                    ? ("LOCK:" + (locked ? "1" : "0"))
                    : ("LOCK" + (locked ? "1" : "0"));
                // Example: locking a KWR102 sends "LOCK:1", and unlocking a KA/KD unit sends
                // "LOCK0". The write goes out directly rather than through the queue, so it can
                // reach the device before setpoints that are still queued.
                await SendNoResponseInternalAsync(cmd);
            }
            finally { _lock.Release(); }
        }

        /// <summary>Přepíná pomalý režim sériového transportu.</summary>
        public void SetSerialSlowMode(bool slow)
        {
            // Only a serial transport has a slow mode. With UDP, or with no connection, the call
            // does nothing, and it never takes the lock.
            if (_transport is SerialTransport sp)
                sp.SlowMode = slow;
        }

        // ── Protokol ──────────────────────────────────────────────────────
        public bool IsKWR102 { get; set; } = false;
        /// <summary>
        /// ConnectAsync reads both flags to choose UDP or serial and to pick the baud rate.
        /// Changing them after connecting keeps the existing transport, but later commands switch
        /// dialect.
        /// </summary>
        public bool IsLan { get; set; } = false;

        // ── Kmenové příkazy dle zařízení ──────────────────────────────────
        //   KWR102: VSET:xx.xx, ISET:xx.xxx, OUT:1, OUT:0, VOUT?, IOUT?, VSET?, ISET?
        //   KA/KD:  VSET1:xx.xx, ISET1:xx.xxx, OUT1, OUT0, VOUT1?, IOUT1?

        /// <summary>Příkaz nastavení napětí.</summary>
        private string CmdVSet(double v) => IsKWR102
            ? $"VSET:{v.ToString("F3", IC)}"
            : $"VSET1:{v.ToString("F3", IC)}";

        /// <summary>Příkaz nastavení proudu — počet desetinných míst dle CurrentDecimals.</summary>
        private string CmdISet(double i) => IsKWR102
            ? $"ISET:{i.ToString($"F{CurrentDecimals}", IC)}"
            : $"ISET1:{i.ToString($"F{CurrentDecimals}", IC)}";

        // ── Dotazy — property (volané opakovaně) ──────────────────────────
        private string CmdVOut  => IsKWR102 ? "VOUT?" : "VOUT1?";
        private string CmdIOut  => IsKWR102 ? "IOUT?" : "IOUT1?";
        private string CmdVSetQ => IsKWR102 ? "VSET?" : "VSET1?";
        private string CmdISetQ => IsKWR102 ? "ISET?" : "ISET1?";
        /// <summary>
        /// The OUT commands go out directly under the lock in SetOutputAsync, but through the queue
        /// in EnableOutputWithValuesAsync.
        /// </summary>
        private string CmdOutOn  => IsKWR102 ? "OUT:1" : "OUT1";
        private string CmdOutOff => IsKWR102 ? "OUT:0" : "OUT0";

        /// <summary>
        /// Capacity one makes this a mutex. The public methods and the queue sender loop both
        /// acquire it, so queued setpoints can only slip in between whole query exchanges.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        /// <summary>
        /// Holds the *IDN? reply from the last connect. It is cleared on disconnect. It is left
        /// empty or whitespace when a connect is rejected because of a blank reply.
        /// </summary>
        public string DeviceInfo { get; private set; } = string.Empty;

        // ── LAN nastavení ─────────────────────────────────────────────────
        public string LanIpAddress { get; set; } = string.Empty;
        public int LanPort { get; set; } = 18190;

        /// <summary>
        /// Aktuální počet desetinných míst proudu.
        /// Používá CmdISet() pro formátování ISET příkazu dle modelu zdroje.
        /// </summary>
        public int CurrentDecimals { get; set; } = 3;

        // ── FIFO queue pro fire-and-forget příkazy ──────────────────────────
        // Žádný Task.Delay mezi příkazy — odesílají se po jednom.
        private readonly Channel<string> _cmdChannel = Channel.CreateBounded<string>(
            new BoundedChannelOptions(32)
            {
                FullMode     = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });

        /// <summary>
        /// Cancelled in Dispose to end the sender loop's wait on the channel or on the lock.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        public QuaratorSerialService()
        {
            // Starts the queue sender once, for the whole lifetime of the service, before any
            // connection exists. An async method that ends with OperationCanceledException
            // finishes as Canceled rather than Faulted, so the normal stop via Dispose is not
            // logged here.
            _ = Task.Run(CommandSenderLoop)
            .ContinueWith(
                task => { if (task.IsFaulted) Log($"CommandSenderLoop failed: {task.Exception?.InnerException?.Message}"); },
                TaskScheduler.Default);
        }

        /// <summary>
        /// Zpracovává frontu fire-and-forget příkazů FIFO bez Task.Delay mezi nimi.
        /// </summary>
        private async Task CommandSenderLoop()
        {
            // Yields commands in enqueue order. The loop ends when Dispose completes the writer,
            // or throws when the token is cancelled.
            await foreach (var cmd in _cmdChannel.Reader.ReadAllAsync(_cts.Token))
            {
                // A command read while no transport is connected is dropped, not retried, so
                // setpoints issued before connecting never reach the device.
                if (_transport?.IsConnected != true) continue;
                // The lock is taken once per command, so a waiting query can run between two
                // queued setpoints.
                await _lock.WaitAsync(_cts.Token);
                // A failed write is logged and the loop moves on to the next command. Only
                // cancellation escapes and ends the loop.
                try
                {
                    await _transport!.WriteAsync(cmd);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Loguj skutečný důvod selhání
                    Log($"ERR CMD({cmd}): {ex.GetType().Name}: {ex.Message}");
                }
                finally { _lock.Release(); }
            }
        }

        /// <summary>Přidá příkaz do FIFO fronty bez čekání na odeslání.</summary>
        public void EnqueueCommand(string command) => _cmdChannel.Writer.TryWrite(command);

        // ── QueryInternalAsync ──────────────────────────────────────────────
        private async Task<string> QueryInternalAsync(string cmd)
        {
            // A null transport gives an empty string, which every caller treats as a failed reply.
            if (_transport == null) return string.Empty;
            var result = await _transport.QueryAsync(cmd);
            // Over UDP an empty reply gets exactly one retry after 30 ms; serial replies get none.
            // Example: a LAN VOUT? that gets no answer costs two transport queries plus 30 ms
            // before the caller sees an empty string.
            if (string.IsNullOrEmpty(result) && IsLan)
            {
                Log($"RETRY: {cmd}");
                await Task.Delay(30);
                result = await _transport.QueryAsync(cmd);
            }
            // The result may still be empty after the retry. The parsing callers turn that into
            // null, or into 0 in ReadActualValuesAsync.
            return result;
        }

        // ── QueryByteInternalAsync ──────────────────────────────────────────
        private Task<byte?> QueryByteInternalAsync(string cmd)
            => _transport?.QueryByteAsync(cmd) ?? Task.FromResult<byte?>(null);

        // ── SendNoResponseInternalAsync ─────────────────────────────────────
        private Task SendNoResponseInternalAsync(string cmd)
            => _transport?.WriteAsync(cmd) ?? Task.CompletedTask;

        // ── Připojení ─────────────────────────────────────────────────────
        public async Task<bool> ConnectAsync(string address, int port = 9600)
        {
            // Holding the lock for the whole connect keeps the queue sender and every query off
            // the transport while it is being swapped.
            await _lock.WaitAsync();
            try
            {
                // The previous transport is disposed first, so calling ConnectAsync again replaces
                // an existing connection instead of opening a second one.
                _transport?.Dispose();

                if (IsLan)
                {
                    // For UDP the port argument is the remote port. The serial branch ignores it.
                    var udp = new UdpTransport { HostAddress = address, Port = port };
                    await udp.ConnectAsync();
                    _transport = udp;
                    Log($"Connect: UDP {address}:{port}  KWR102={IsKWR102}");
                }
                else
                {
                    // The serial settings follow the dialect. A KWR102 gets 115200 baud with
                    // DtrRts set; the other models get 9600 baud without it. AppendNewline is on
                    // for both.
                    var serial = new SerialTransport
                    {
                        PortName     = address,
                        BaudRate     = IsKWR102 ? 115200 : 9600,
                        AppendNewline = true,
                        DtrRts       = IsKWR102,
                    };
                    await serial.ConnectAsync();
                    _transport = serial;
                    Log($"Connect: Serial {address}  BaudRate={(IsKWR102 ? 115200 : 9600)}  KWR102={IsKWR102}");
                }

                // The identity probe: on LAN, wait 200 ms first, then send *IDN? once. If the
                // reply is blank, wait 400 ms and ask once more. Each LAN query also retries once
                // after 30 ms internally, so the worst case on LAN is four *IDN? queries and 660
                // ms of fixed delay.
                if (IsLan) await Task.Delay(200);
                DeviceInfo = await QueryInternalAsync("*IDN?");
                if (string.IsNullOrWhiteSpace(DeviceInfo))
                {
                    await Task.Delay(400);
                    DeviceInfo = await QueryInternalAsync("*IDN?");
                }

                // A device that never identifies is treated as not connected: the new transport is
                // disposed and IsConnected becomes false.
                if (string.IsNullOrWhiteSpace(DeviceInfo))
                {
                    _transport?.Dispose();
                    _transport = null;
                    return false;
                }

                Log($"Connect OK  IDN: {DeviceInfo}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception thrown while opening the transport or querying the device lands
                // here. The transport is discarded and the method returns false.
                Log($"Connect FAILED: {ex.GetType().Name}: {ex.Message}");
                _transport?.Dispose();
                _transport = null;
                return false;
            }
            finally { _lock.Release(); }
        }

        public async Task DisconnectAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Graceful disconnect first, then Dispose, and DeviceInfo is emptied.
                if (_transport != null)
                    await _transport.DisconnectAsync();
                _transport?.Dispose();
                _transport = null;
                DeviceInfo = string.Empty;
            }
            finally { _lock.Release(); }
        }

        // ── Nastavení ─────────────────────────────────────────────────────

        public Task SetVoltageAsync(double voltage)
        {
            // Returns at once; the sender loop delivers the command later. Example: 12.5 V becomes
            // "VSET:12.500" on a KWR102 and "VSET1:12.500" otherwise, always with three decimals
            // in invariant culture. If 32 commands are already waiting, the oldest one is dropped
            // to make room.
            EnqueueCommand(CmdVSet(voltage));
            return Task.CompletedTask;
        }

        public Task SetCurrentAsync(double current)
        {
            // The number of decimals comes from CurrentDecimals. With 3, 1.5 A becomes
            // "ISET1:1.500". With 2 it becomes "ISET1:1.50", and 1.2345 goes out rounded as 1.23.
            EnqueueCommand(CmdISet(current));
            return Task.CompletedTask;
        }

        /// <summary>Čte nastavené hodnoty V a A (VSET?, ISET?).</summary>
        public async Task<(double? voltage, double? current)> ReadSetValuesAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // A null value means that query failed or its reply did not parse. Both values are
                // null when disconnected.
                if (!IsConnected) return (null, null);
                var vStr = await QueryInternalAsync(CmdVSetQ);
                var iStr = await QueryInternalAsync(CmdISetQ);
                // Replies are parsed with invariant culture, so a decimal point is expected
                // whatever the UI culture is.
                bool vOk = double.TryParse(vStr, NumberStyles.Any, IC, out double v);
                bool iOk = double.TryParse(iStr, NumberStyles.Any, IC, out double i);
                return (vOk ? v : null, iOk ? i : null);
            }
            finally { _lock.Release(); }
        }

        public async Task<(double voltage, double current)> ReadActualValuesAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Unlike ReadSetValuesAsync, this returns plain doubles. A disconnect, an empty
                // reply and an unparsable reply all come back as 0, which cannot be told apart
                // from a real zero reading.
                if (!IsConnected) return (0, 0);
                // The TryParse result is ignored; on failure its out value is 0.
                double.TryParse(await QueryInternalAsync(CmdVOut), NumberStyles.Any, IC, out var v);
                double.TryParse(await QueryInternalAsync(CmdIOut), NumberStyles.Any, IC, out var i);
                return (v, i);
            }
            finally { _lock.Release(); }
        }

        // ReadAllAsync — VOUT? + IOUT? + STATUS? v rámci jednoho lock =>
        // zaručená atomicita.
        public async Task<(double? voltage, double? current, bool? outputOn)> ReadAllAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Both readings and the status byte are taken inside one lock, so no queued
                // setpoint can be written between the voltage and current readings.
                if (!IsConnected) return (null, null, null);

                // 3 dotazy v rámci jednoho lock => atomické.
                var vStr = await QueryInternalAsync(CmdVOut);

                // Malé zpoždění mezi dotazy na VOUT a IOUT.
                // Některé LAN zdroje zpracovávají příkazy sekvenčně — další dotaz
                // přišel příliš rychle → zdroj mohl nestíhat dokončit předchozí cyklus.
                if (IsLan) await Task.Delay(20);

                var iStr = await QueryInternalAsync(CmdIOut);

                bool vOk = double.TryParse(vStr, NumberStyles.Any, IC, out var v);
                bool iOk = double.TryParse(iStr, NumberStyles.Any, IC, out var i);

                // KWR102 nemá STATUS? příkaz.
                // Pro KWR102 vracíme null => UI neaktualizuje stav výstupu přes
                // ReadAllAsync (jinak by tam přišlo false vždy).
                byte? status = IsKWR102 ? null : await QueryByteInternalAsync("STATUS?");
                // Bit 0x40 of the status byte is read as output on. Example: 0x41 gives true and
                // 0x01 gives false. A failed byte query gives null, and so does a KWR102.
                bool? outputOn = status.HasValue ? (status.Value & 0x40) != 0 : null;

                // The message is built only when logging is enabled. A failed value logs the raw
                // reply, for example V=FAIL('') for an empty answer.
                if (LogService.IsEnabled)
                    Log($"ReadAll => V={(vOk ? v.ToString("F3", IC) : $"FAIL('{vStr}')")}  " +
                        $"I={(iOk ? i.ToString("F3", IC) : $"FAIL('{iStr}')")}  OutputOn={outputOn?.ToString() ?? "null"}");

                return (vOk ? v : null, iOk ? i : null, outputOn);
            }
            finally { _lock.Release(); }
        }

        /// <summary>Zapne (<paramref name="on"/>=true) nebo vypne výstup zdroje.</summary>
        public async Task SetOutputAsync(bool on)
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return;
                // Sent directly under the lock, unlike setpoints, so an OUT command can reach the
                // device before earlier setpoints that are still in the queue.
                await SendNoResponseInternalAsync(on ? CmdOutOn : CmdOutOff);
            }
            finally { _lock.Release(); }
        }

        /// <summary>Nastaví napětí a proud a zapne výstup v jedné atomické operaci.</summary>
        public async Task EnableOutputWithValuesAsync(double voltage, double current)
        {
            // The lock covers only the connection check. The three commands are enqueued back to
            // back, and the sender loop can write them only after this method releases the lock.
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return;
                // The three writes go through the same FIFO queue as SetVoltage/SetCurrent, so a
                // value still waiting there is sent before them and cannot overwrite them.
                EnqueueCommand(CmdVSet(voltage));
                EnqueueCommand(CmdISet(current));
                EnqueueCommand(CmdOutOn);
            }
            finally { _lock.Release(); }
        }

        public async Task<bool> GetOutputStateAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // There is no IsConnected check here. With no transport the byte query yields
                // null, and the method returns false, the same answer as output off.
                var status = await QueryByteInternalAsync("STATUS?");
                return status.HasValue && (status.Value & 0x40) != 0;
            }
            finally { _lock.Release(); }
        }

        public async Task<string> GetIdentificationAsync()
        {
            await _lock.WaitAsync();
            // Reads the identity live from the device, unlike DeviceInfo, which is fixed at
            // connect time.
            try { return await QueryInternalAsync("*IDN?"); }
            finally { _lock.Release(); }
        }

        // ── Network nastavení ────────────────────────────────────────────
        public async Task<QuaratorNetworkSettings?> ReadNetworkSettingsAsync()
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return null;
                // Five queries run in sequence. Each field is the trimmed reply, so a failed query
                // leaves an empty string, and DhcpEnabled is true only for the exact reply "1".
                var s = new QuaratorNetworkSettings
                {
                    DhcpEnabled = (await QueryInternalAsync(":SYST:DHCP?")).Trim() == "1",
                    IpAddress = (await QueryInternalAsync(":SYST:IPADdress?")).Trim(),
                    SubnetMask = (await QueryInternalAsync(":SYST:SMASK?")).Trim(),
                    Gateway = (await QueryInternalAsync(":SYST:GATEWAY?")).Trim(),
                    Port = (await QueryInternalAsync(":SYST:PORT?")).Trim()
                };
                return s;
            }
            finally { _lock.Release(); }
        }

        public async Task ApplyNetworkSettingsAsync(bool dhcp, string ip, string mask, string gw)
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return;
                // The DHCP mode is sent first. Addresses follow only when DHCP is off, and each
                // blank argument is skipped; a blank gateway, for example, means no gateway
                // command is sent. The port is never written.
                await SendNoResponseInternalAsync(dhcp ? ":SYST:DHCP 1" : ":SYST:DHCP 0");
                if (!dhcp)
                {
                    if (!string.IsNullOrWhiteSpace(ip)) await SendNoResponseInternalAsync($":SYST:IPADdress {ip}");
                    if (!string.IsNullOrWhiteSpace(mask)) await SendNoResponseInternalAsync($":SYST:SMASK {mask}");
                    if (!string.IsNullOrWhiteSpace(gw)) await SendNoResponseInternalAsync($":SYST:GATEWAY {gw}");
                }
            }
            finally { _lock.Release(); }
        }

        // ── Pomocné ───────────────────────────────────────────────────────
        private static void Log(string message) => LogService.Write(message);



        /// <summary>Vrátí dostupné sériové porty.</summary>
        public static string[] GetAvailablePorts()
            => SerialPort.GetPortNames().OrderBy(p => p).ToArray();

        // ── OVP/OCP čtení stavu a limitu ────────────────────────────────────
        // KWR102: OVP? / OCP? — stav (ON/OFF) a limit
        // KA/KD: OVP1? / OCP1? vrátí limit
        public async Task<(bool enabled, double? limit)> ReadOvpAsync()
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return (false, null);
                // The KWR102 reply carries both state and limit. Example: "ON 32.000" gives
                // enabled true and limit 32.
                if (IsKWR102)
                {
                    var state = await QueryInternalAsync("OVP?");
                    bool enabled = state.Contains("ON", StringComparison.OrdinalIgnoreCase);
                    // One OVP? reply holds both: enabled is true when it contains "ON", and the
                    // limit is the number left once the ON/OFF word and separators are taken out.
                    var lim = state.Replace("OFF", "", StringComparison.OrdinalIgnoreCase)
                        .Replace("ON", "", StringComparison.OrdinalIgnoreCase).Trim(' ', ',', ';', ':');
                    double? limit = null;
                    // Commas become points before parsing. For instance, "OFF;31,5" is trimmed to
                    // "31,5", becomes "31.5", and gives the limit 31.5. A reply with no number
                    // leaves the limit null.
                    if (double.TryParse(lim.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                        limit = d;
                    return (enabled, limit);
                }
                else
                {
                    // These models report only the limit, so enabled is always false here, and
                    // callers cannot tell an active OVP from an inactive one.
                    var resp = await QueryInternalAsync("OVP1?");
                    double? limit = null;
                    if (double.TryParse(resp.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                        limit = d;
                    return (false, limit); // KA/KD: stav není dotazovatelný
                }
            }
            finally { _lock.Release(); }
        }

        public async Task<(bool enabled, double? limit)> ReadOcpAsync()
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return (false, null);
                if (IsKWR102)
                {
                    // Parsed the same way as the OVP read. For example, "OFF 5.100" gives (false,
                    // 5.1).
                    var state = await QueryInternalAsync("OCP?");
                    bool enabled = state.Contains("ON", StringComparison.OrdinalIgnoreCase);
                    // One OCP? reply holds both: enabled is true when it contains "ON", and the
                    // limit is the number left once the ON/OFF word and separators are taken out.
                    var lim = state.Replace("OFF", "", StringComparison.OrdinalIgnoreCase)
                        .Replace("ON", "", StringComparison.OrdinalIgnoreCase).Trim(' ', ',', ';', ':');
                    double? limit = null;
                    if (double.TryParse(lim.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                        limit = d;
                    return (enabled, limit);
                }
                else
                {
                    // As in ReadOvpAsync, enabled is always false for these models; only the limit
                    // comes from the reply.
                    var resp = await QueryInternalAsync("OCP1?");
                    double? limit = null;
                    if (double.TryParse(resp.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                        limit = d;
                    return (false, limit);
                }
            }
            finally { _lock.Release(); }
        }

        // ── SET OVP/OCP limit ──────────────────────────────────────────────
        //   KWR102: OVP:xx.xx / OCP:xx.xx
        //   KA/KD: OVP1:xx.xx / OCP1:xx.xx
        public async Task SetOvpLimitAsync(double limit)
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return;
                if (IsKWR102)
                {
                    // Raw writes carry their own terminator: CRLF for KWR102 and LF for the other
                    // models. The limit always has three decimals, so 30 is sent as
                    // "OVP:30.000\r\n".
                    var cmd = "OVP:" + limit.ToString("F3", IC) + "\r\n";
                    await _transport!.WriteRawAsync(cmd);
                }
                else
                {
                    var cmd = "OVP1:" + limit.ToString("F3", IC) + "\n";
                    await _transport!.WriteRawAsync(cmd);
                }
            }
            finally { _lock.Release(); }
        }

        public async Task SetOcpLimitAsync(double limit)
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return;
                if (IsKWR102)
                {
                    // Example: 3.2 A on a KA/KD unit goes out as "OCP1:3.200" followed by LF,
                    // while a KWR102 gets "OCP:3.200\r\n".
                    var cmd = "OCP:" + limit.ToString("F3", IC) + "\r\n";
                    await _transport!.WriteRawAsync(cmd);
                }
                else
                {
                    var cmd = "OCP1:" + limit.ToString("F3", IC) + "\n";
                    await _transport!.WriteRawAsync(cmd);
                }
            }
            finally { _lock.Release(); }
        }

        // ── SET OVP/OCP stav ────────────────────────────────────────────────
        //   KWR102: OVP:ON / OVP:OFF
        //   KA/KD: OVP1 / OVP0
        public async Task SetOvpStateAsync(bool enabled)
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return;
                if (IsKWR102)
                {
                    // State commands differ more than limit commands. A KWR102 takes ON/OFF words
                    // ended by CRLF; the other models take a 1/0 digit ended by CR alone, for
                    // example "OVP1\r".
                    var cmd = "OVP:" + (enabled ? "ON" : "OFF") + "\r\n";
                    await _transport!.WriteRawAsync(cmd);
                }
                else
                {
                    var cmd = "OVP" + (enabled ? "1" : "0") + "\r";
                    await _transport!.WriteRawAsync(cmd);
                }
            }
            finally { _lock.Release(); }
        }

        public async Task SetOcpStateAsync(bool enabled)
        {
            await _lock.WaitAsync();
            try
            {
                if (!IsConnected) return;
                if (IsKWR102)
                {
                    // Mirrors SetOvpStateAsync. For example, disabling OCP on a KWR102 sends
                    // "OCP:OFF\r\n", and on the other models sends "OCP0\r".
                    var cmd = "OCP:" + (enabled ? "ON" : "OFF") + "\r\n";
                    await _transport!.WriteRawAsync(cmd);
                }
                else
                {
                    var cmd = "OCP" + (enabled ? "1" : "0") + "\r";
                    await _transport!.WriteRawAsync(cmd);
                }
            }
            finally { _lock.Release(); }
        }

        /// <summary>Uvolní zdroje — zastaví CommandSenderLoop a zavře transport.</summary>
        public void Dispose()
        {
            // Cancelling first makes the sender loop leave any wait it is in. After the writer
            // completes, TryWrite returns false, so EnqueueCommand then drops commands without any
            // error. A locked method called after Dispose throws ObjectDisposedException from the
            // disposed semaphore.
            _cts.Cancel();
            _cmdChannel.Writer.TryComplete();
            _transport?.Dispose();
            _lock.Dispose();
            _cts.Dispose();
        }

        /// <summary>Invariantní culture pro formátování numerických hodnot (desetinná tečka).</summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    }
}
