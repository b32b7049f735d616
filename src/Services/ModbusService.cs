/*
 * Drives a bench power supply over Modbus RTU on a serial port by reading a block of status
 * registers and writing single holding registers. Public async methods push synchronous exchanges
 * onto Task.Run. Every request and reply pair runs inside _serialLock, so exchanges from
 * concurrent callers never interleave on the wire. Raw 16-bit register values are scaled to volts
 * and amps by multipliers that depend on the detected model string, the IsRD6012P flag and
 * CurrentRange6A. For that reason the explicit interface ConnectAsync, which opens the port, reads
 * the identity registers and runs model detection, must come before any read that needs correct
 * scaling. The last successful status read is cached for cheap getters, and Disconnect clears that
 * cache along with the model.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRAVINO.Interfaces;
using BRAVINO.Models;

namespace BRAVINO.Services
{
    /// <summary>
    /// Riden RD6018/RD6012/RD6006 Modbus RTU Service implementation
    /// </summary>
    public class ModbusService : IQuaratorService, IDisposable
    {
        /// <summary>
        /// Owned by this class: Connect closes and disposes any earlier instance before creating a
        /// new one, Disconnect only closes it, and Dispose releases it. Every use happens under
        /// _serialLock, except in the finalizer.
        /// </summary>
        private SerialPort? _serialPort;
        /// <summary>
        /// Guards a whole exchange: flush, write request, wait for reply, parse. Holding it across
        /// all of these steps keeps one caller's reply from being read or discarded by another
        /// caller's DiscardInBuffer.
        /// </summary>
        private readonly object _serialLock = new object();
        /// <summary>
        /// Set by DetectModelFromRegister and used to pick the current and voltage multipliers. It
        /// starts as "RD6018", and Disconnect resets it to that value, which scales both voltage
        /// and current by 100.
        /// </summary>
        private string _currentModel = "RD6018";
        /// <summary>
        /// Becomes true only after SerialPort.Open succeeds, and is cleared by Disconnect or a
        /// failed Connect. IsConnected returns this flag rather than querying the port, so it
        /// reflects the last call made.
        /// </summary>
        private bool _isConnected = false;

        // ── Modbus configuration ─────────────────────────────────────────────
        private const int MODBUS_TIMEOUT_MS = 2000;
        /// <summary>
        /// This is the bit-reversed form of the Modbus CRC-16 polynomial. It is needed because
        /// CalculateCRC16 shifts right and so handles each byte least-significant bit first.
        /// </summary>
        private const ushort MODBUS_CRC_POLYNOMIAL = 0xA001;

        // ── Register addresses ───────────────────────────────────────────────
        private const ushort REG_VSET = 0x0008;           // Voltage Set (FC6)
        private const ushort REG_ISET = 0x0009;           // Current Set (FC6)
        /// <summary>
        /// Status reads start here, so element i of the returned array is register 0x0004 + i. For
        /// example, element IDX_VSET = 4 is register 0x0008, the same address that SetVoltageAsync
        /// writes.
        /// </summary>
        private const ushort REG_STATUS_START = 0x0004;   // Status block start (FC3)
        private const ushort REG_STATUS_COUNT = 0x0026;   // 38 registers
        /// <summary>
        /// This is the same register as status element IDX_OUTPUT (0x0004 + 14 = 0x0012), so a
        /// write here shows up in the next ReadStatusAsync.
        /// </summary>
        private const ushort REG_OUTPUT = 0x0012;         // Output ON/OFF (FC6)
        /// <summary>
        /// Read and written on its own by the two range methods. Its value changes how every
        /// current register is scaled; see GetCurrentMultiplier.
        /// </summary>
        private const ushort REG_CURRENT_RANGE = 0x0014;  // Current range 12A/6A (FC6)
        private const ushort REG_BRIGHTNESS = 0x0048;     // Screen brightness (FC6)

        // ── Identity Registers for Model Detection ──
        // Model ID is at register 0x0000, serial number at 0x0002, firmware at 0x0003
        private const ushort REG_IDENTITY_START = 0x0000; // Model ID register
        /// <summary>
        /// Identity reads fetch registers 0x0000 to 0x0003. ReadIdentityAsync uses elements 0, 2
        /// and 3 and ignores element 1.
        /// </summary>
        private const ushort REG_IDENTITY_COUNT = 0x0004; // 4 registers: Model(1) + ?(1) + SN(1) + FW(1)

        // FC3 Response Data Indices (after 2-byte header skip)
        // Status block: StartReg=0x0004, Count=0x0026 (38 registers)
        //   Index 4:  VSET   (voltage setpoint)
        //   Index 5:  ISET   (current setpoint)
        //   Index 6:  VOUT   (output voltage)
        //   Index 7:  IOUT   (output current)
        //   Index 8:  PWR    (power, /100)
        //   Index 10: VIN    (input voltage, /100)
        //   Index 14: OUTPUT (output on/off)
        private const int IDX_VSET = 4;
        private const int IDX_ISET = 5;
        private const int IDX_VOUT = 6;
        private const int IDX_IOUT = 7;
        /// <summary>
        /// ToPower always divides power by 100, whatever the model, so raw 2500 becomes 25.00.
        /// </summary>
        private const int IDX_POWER = 8;
        /// <summary>
        /// Input voltage is divided by a fixed 100 where it is used, not by GetVoltageMultiplier;
        /// raw 2400 reads as 24.00.
        /// </summary>
        private const int IDX_VIN = 10;   // index 10 = input voltage
        /// <summary>
        /// Index 14 lies beyond the 23-register minimum that ReadStatusAsync accepts. OutputOn
        /// therefore checks the array length first and reports off when the block is shorter.
        /// </summary>
        private const int IDX_OUTPUT = 14;  // index 14 = output on/off

        // RD6012P model detection
        public bool IsRD6012P { get; set; } = false;

        // 6A range mode for RD6012P
        public bool CurrentRange6A { get; set; } = false;

        // Status cache for quick reads
        private RidenStatus? _lastStatus = null;

        // Verbose logging counter: only dump full block at startup
        private int _statusReadCount = 0;

        /// <summary>Modbus physical slave address. Configurable via ConnectionSettings.</summary>
        public byte SlaveId { get; set; } = 1;

        // ===== Properties =====
        public bool IsConnected => _isConnected;

        /// <summary>
        /// Holds the detected model only after the interface ConnectAsync. Before that, and after
        /// any Disconnect, it reads "RD6018".
        /// </summary>
        public string CurrentModel => _currentModel;

        private string _cachedDeviceInfo = string.Empty;
        /// <summary>
        /// Written only by the interface ConnectAsync, with model, serial and firmware on success
        /// or a not-found message on failure. GetIdentificationAsync returns it unchanged. It stays
        /// empty until a connect attempt manages to open the port.
        /// </summary>
        public string DeviceInfo
        {
            get => _cachedDeviceInfo;
            private set => _cachedDeviceInfo = value;
        }

        // ===== Connection =====
        public bool Connect(string portName)
        {
            // Opens the named port at 115200 baud, 8 data bits, no parity, one stop bit and no
            // handshake. Under the lock, a reconnect closes and disposes the old handle before
            // opening the new one. Any exception, such as a missing or busy port, is logged and
            // turned into false. This method does not check that a device answers; the interface
            // ConnectAsync does that afterwards.
            try
            {
                lock (_serialLock)
                {
                    // Final safety: dispose any lingering port object
                    if (_serialPort != null)
                    {
                        try { if (_serialPort.IsOpen) _serialPort.Close(); _serialPort.Dispose(); }
                        catch { /* ignore */ }
                    }

                    _serialPort = new SerialPort(portName,
                        baudRate: 115200,
                        parity: Parity.None,
                        dataBits: 8,
                        stopBits: StopBits.One);

                    // These timeouts bound blocking SerialPort.Read and Write calls. The wait for
                    // a reply in ReadModbusResponseInternal polls BytesToRead with its own,
                    // shorter budgets.
                    _serialPort.ReadTimeout = MODBUS_TIMEOUT_MS;
                    _serialPort.WriteTimeout = MODBUS_TIMEOUT_MS;
                    _serialPort.Handshake = Handshake.None;

                    _serialPort.Open();
                    _isConnected = true;

                    LogService.Write($"[RIDEN] Połączono: {portName}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.WriteError($"[RIDEN] Błąd połączenia: {ex.Message}", ex);
                _isConnected = false;
                return false;
            }
        }

        public void Disconnect()
        {
            // Closes but does not dispose the port, so a later Connect or Dispose releases the
            // handle. Repeated calls are harmless because a null or closed port is skipped.
            lock (_serialLock)
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    try { _serialPort.Close(); }
                    catch { }
                }

                _isConnected = false;
                _lastStatus = null;
                // Model, precision flag and status cache are reset here, so the next unit is scaled
                // by its own detection; CurrentRange6A keeps its value across a disconnect.
                _currentModel = "RD6018"; // Reset to default
                IsRD6012P = false;
                // Resetting the counter restarts the verbose logging burst in ReadStatusAsync and
                // ReadRegistersSync for the next connection.
                _statusReadCount = 0;
            }
        }

        // Finalizer: last resort — close the port if Dispose() was never called
        ~ModbusService()
        {
            // Runs without _serialLock. Every exception is swallowed because an exception escaping
            // a finalizer terminates the process.
            try
            {
                if (_serialPort != null)
                {
                    if (_serialPort.IsOpen) _serialPort.Close();
                    _serialPort.Dispose();
                }
            }
            catch { /* ignore in finalizer */ }
        }

        // ===== Modbus Data Reading =====

        public async Task<RidenStatus?> ReadIdentityAsync()
        {
            // Reads the four identity registers on a pool thread and returns them in a RidenStatus
            // whose electrical fields stay zero. The model register holds a base plus a last
            // digit; for example, 60125 splits into base 60120 and digit 5. This method only logs
            // that split, while DetectModelFromRegister acts on it. A failed read, a short read or
            // an exception gives null instead of throwing.
            return await Task.Run(() =>
            {
                try
                {
                    var response = ReadRegistersSync(REG_IDENTITY_START, REG_IDENTITY_COUNT);
                    if (response == null || response.Length < 4)
                    {
                        LogService.WriteError($"[RIDEN] ReadIdentityAsync failed: got {response?.Length ?? 0} registers (need 4)");
                        return null;
                    }

                    var status = new RidenStatus
                    {
                        Model = response[0],
                        Serial = response[2],
                        Firmware = FormatFirmware(response[3])
                    };

                    // CRITICAL: Log the raw identity data to verify model detection
                    ushort modelBase = (ushort)((response[0] / 10) * 10);  // Extract base model ID (e.g., 60180 from any unit serial)
                    int unitSerial = response[0] % 10;
                    LogService.Write($"[RIDEN-ID] Raw register 0x0000: {response[0]} (base model: {modelBase}, unit serial: {unitSerial}) → Serial: {status.Serial}, FW: {status.Firmware}");

                    return status;
                }
                catch (Exception ex)
                {
                    LogService.WriteError($"[RIDEN] Błąd odczytu tożsamości: {ex.Message}", ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Reads the 38-register status block and converts it with the current multipliers. Values
        /// are therefore scaled correctly only after model detection and, for the precision
        /// variant, after the current range is known. A block shorter than 23 registers, or any
        /// exception, yields null and leaves _lastStatus unchanged; success replaces _lastStatus.
        /// </summary>
        public async Task<RidenStatus?> ReadStatusAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (LogService.IsEnabled)
                        LogService.Write($"[RIDEN] ReadStatusAsync: reading status block from register {REG_STATUS_START}...");

                    var response = ReadRegistersSync(REG_STATUS_START, REG_STATUS_COUNT);
                    // Response may arrive as a partial frame if two FC3 exchanges
                    // overlap on the serial line. Require at least 23 registers.
                    if (response == null || response.Length < 23)
                    {
                        LogService.WriteError(
                            $"[RIDEN] Status block invalid: got {response?.Length ?? 0} registers (need 23+)");
                        return null;
                    }

                    // DEBUG: dump key registers once (before mutating _statusReadCount)
                    _statusReadCount++;
                    // The counter rises only on reads that passed the length check, and outside
                    // _serialLock. The first three such reads of a connection dump up to 20 raw
                    // registers and the decoded key values.
                    if (_statusReadCount <= 3)
                    {
                        var sb = new StringBuilder();
                        sb.Append($"[RIDEN-DUMP #{_statusReadCount}] Model={_currentModel} IsRD6012P={IsRD6012P} Range6A={CurrentRange6A} " +
                                  $"VoltMul={GetVoltageMultiplier()} CurrMul={GetCurrentMultiplier()} " +
                                  $"Block[0x{REG_STATUS_START:X4}+{response.Length}]: ");
                        for (int i = 0; i < Math.Min(response.Length, 20); i++)
                            sb.Append($"[{i}]={response[i]:X4}({response[i]}) ");
                        LogService.Write(sb.ToString());
                        LogService.Write($"  KEY: VSET[{IDX_VSET}]={response[IDX_VSET]}→{ToVoltage(response[IDX_VSET]):F3}V  " +
                                         $"ISET[{IDX_ISET}]={response[IDX_ISET]}→{ToCurrent(response[IDX_ISET]):F4}A  " +
                                         $"VOUT[{IDX_VOUT}]={response[IDX_VOUT]}→{ToVoltage(response[IDX_VOUT]):F3}V  " +
                                         $"IOUT[{IDX_IOUT}]={response[IDX_IOUT]}→{ToCurrent(response[IDX_IOUT]):F4}A  " +
                                         $"VIN[{IDX_VIN}]={response[IDX_VIN]}→{response[IDX_VIN] / 100.0:F2}V");
                    }

                    // Worked example with both multipliers at 100: raw VSET 1234 gives 12.34 V and
                    // raw ISET 250 gives 2.50 A. With the precision flag on and the 6A range, the
                    // same ISET gives 0.0250 A.
                    var status = new RidenStatus
                    {
                        VoltageSet = ToVoltage(response[IDX_VSET]),
                        CurrentSet = ToCurrent(response[IDX_ISET]),
                        VoltageOut = ToVoltage(response[IDX_VOUT]),
                        CurrentOut = ToCurrent(response[IDX_IOUT]),
                        Power = ToPower(response[IDX_POWER]),
                        OutputOn = response.Length > IDX_OUTPUT && response[IDX_OUTPUT] != 0,
                        VoltageIn = response[IDX_VIN] / 100.0  // input voltage
                    };

                    if (LogService.IsEnabled)
                        LogService.Write($"[RIDEN] ReadStatusAsync success: Vset={status.VoltageSet}V, Iset={status.CurrentSet}A, Vout={status.VoltageOut}V, Iout={status.CurrentOut}A, Output={status.OutputOn}");

                    _lastStatus = status;
                    return status;
                }
                catch (Exception ex)
                {
                    LogService.WriteError($"[RIDEN] ReadStatusAsync exception: {ex.Message}", ex);
                    return null;
                }
            });
        }

        public async Task<bool> SetVoltageAsync(double voltage)
        {
            return await Task.Run(() =>
            {
                // Riden: Voltage in register format (÷1000 for RD6012P, ÷100 otherwise)
                int multiplier = GetVoltageMultiplier();
                // Volts become register units by multiplying and rounding: 12.34 becomes 1234 at
                // ×100 or 12340 at ×1000. The scaled value must fit the 16-bit register (0 to
                // 65535), which at ×1000 means staying at or below 65.535 V. The method returns
                // true only when the device echoes the write correctly.
                ushort voltageValue = (ushort)Math.Round(voltage * multiplier);
                return WriteSingleRegisterSync(REG_VSET, voltageValue);
            });
        }

        public async Task<bool> SetCurrentAsync(double current)
        {
            return await Task.Run(() =>
            {
                // RD6012P: divisor depends on 6A vs 12A range (mode flag is more reliable than RD6012P string)
                int multiplier = GetCurrentMultiplier();
                // Uses the same scaling with the current multiplier: 1.5 A becomes 150 at ×100,
                // 1500 at ×1000 or 15000 at ×10000, so 6A mode can express at most 6.5535 A.
                // CurrentRange6A must match the device's real range, or the written set-point is
                // off by a factor of ten.
                ushort currentValue = (ushort)Math.Round(current * multiplier);
                return WriteSingleRegisterSync(REG_ISET, currentValue);
            });
        }

        public async Task<bool> SetOutputAsync(bool enabled)
        {
            return await Task.Run(() =>
            {
                // The result can be confirmed through GetOutputStateAsync, which reads this
                // register back as part of the status block.
                ushort value = enabled ? (ushort)1 : (ushort)0;
                return WriteSingleRegisterSync(REG_OUTPUT, value);
            });
        }

        /// <summary>
        /// Sets the RD6012P current range (6A or 12A), with read-back verification.
        ///
        /// RD6012P firmware: reg[0x0014] semantics:
        ///   * write value 1 → switches device to 12A mode (divisor ÷1000)
        ///   * write value 0 → switches device to  6A mode (divisor ÷10000)
        /// </summary>
        public async Task<bool> SetCurrentRangeAsync(bool is6A)
        {
            // Writes the range value, waits 150 ms, then reads the register back and accepts only
            // an exact match. It makes up to three attempts with 100 ms between them.
            // CurrentRange6A, and with it all later current scaling, changes only after a verified
            // read-back, so a failure keeps the old scaling. The lambda is async, so the delays
            // free the pool thread while the register exchanges still block it.
            return await Task.Run(async () =>
            {
                // The mapping is inverted: 6A is written as 0 and 12A as 1.
                ushort value = is6A ? (ushort)0 : (ushort)1;

                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    if (WriteSingleRegisterSync(REG_CURRENT_RANGE, value))
                    {
                        await Task.Delay(150).ConfigureAwait(false);

                        var verify = ReadRegistersSync(REG_CURRENT_RANGE, 1);
                        if (verify != null && verify.Length > 0 && verify[0] == value)
                        {
                            CurrentRange6A = is6A;
                            LogService.Write($"[RIDEN] ✓ Current range set+verified (attempt {attempt}): " +
                                             $"{(is6A ? "6A (÷10000)" : "12A (÷1000)")}");
                            return true;
                        }

                        LogService.Write($"[RIDEN] SetCurrentRangeAsync attempt {attempt}: write echo OK but read-back mismatch, retrying...");
                    }
                    else
                    {
                        LogService.Write($"[RIDEN] SetCurrentRangeAsync attempt {attempt}: FC6 echo failed, retrying...");
                    }

                    if (attempt < 3)
                        await Task.Delay(100).ConfigureAwait(false);
                }

                LogService.WriteError("[RIDEN] SetCurrentRangeAsync failed after 3 attempts");
                return false;
            });
        }

        public async Task<bool?> ReadCurrentRangeAsync()
        {
            return await Task.Run(async () =>
            {
                // Up to three reads 200 ms apart; the first value returned updates CurrentRange6A.
                // Only 0 means 6A, and any other value, not just 1, is taken as 12A. If every
                // attempt fails the result is null and CurrentRange6A keeps its old value.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        var response = ReadRegistersSync(REG_CURRENT_RANGE, 1);
                        if (response != null && response.Length > 0)
                        {
                            // Firmware semantics (see SetCurrentRangeAsync): 0 = 6A, 1 = 12A
                            bool is6A = response[0] == 0;
                            CurrentRange6A = is6A;
                            LogService.Write($"[RIDEN] ✓ Current range read (attempt {attempt}): " +
                                             $"reg[0x0014]={response[0]} → {(is6A ? "6A (÷10000)" : "12A (÷1000)")}");
                            return (bool?)is6A;
                        }
                        LogService.Write($"[RIDEN] ReadCurrentRangeAsync attempt {attempt}: no data, retrying...");
                    }
                    catch (Exception ex)
                    {
                        LogService.WriteError($"[RIDEN] ReadCurrentRangeAsync attempt {attempt} error: {ex.Message}", ex);
                    }

                    if (attempt < 3)
                        await Task.Delay(200).ConfigureAwait(false);
                }

                LogService.WriteError("[RIDEN] ReadCurrentRangeAsync failed after 3 attempts");
                return null;
            });
        }

        public async Task<bool> SetBrightnessAsync(int brightness)
        {
            return await Task.Run(() =>
            {
                // Brightness range: 0-5 (0=lowest, 5=highest)
                brightness = Math.Clamp(brightness, 0, 5);
                // Out-of-range requests are clamped rather than rejected, so 9 is written as 5 and
                // -1 as 0.
                return WriteSingleRegisterSync(REG_BRIGHTNESS, (ushort)brightness);
            });
        }

        // ===== Modbus RTU Low-Level Communication =====

        private ushort[]? ReadRegistersSync(ushort startReg, ushort count)
        {
            // Performs one FC3 exchange: flush input, send the 8-byte request, collect the reply,
            // then validate and decode it. It returns null when the port is closed, the reply is
            // malformed or fails the CRC check, or any exception occurs; it does not throw. TX and
            // RX frames are logged only while _statusReadCount is at most 3.
            try
            {
                lock (_serialLock)
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                        return null;

                    // Build FC3 request
                    byte[] request = BuildFC3Request(SlaveId, startReg, count);

                    // Flush stale bytes from any previous segment BEFORE sending
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write(request, 0, request.Length);

                    // TX log only during verbose startup burst (avoids flooding during polling).
                    if (_statusReadCount <= 3)
                        LogService.Write($"[RIDEN-TX] FC3 reg=0x{startReg:X4} count={count}");

                    // Wait for response
                    byte[] response = ReadModbusResponseInternal();

                    if (_statusReadCount <= 3)
                        LogService.Write($"[RIDEN-RX] {response.Length} bytes: {BitConverter.ToString(response)}");

                    return ParseFC3Response(response);
                }
            }
            catch (Exception ex)
            {
                LogService.WriteError($"[RIDEN] Błąd odczytu rejestrów {startReg:X4}", ex);
                return null;
            }
        }

        private bool WriteSingleRegisterSync(ushort register, ushort value)
        {
            // Performs one FC6 exchange and returns true only when the reply is a CRC-valid echo
            // of the same register and value. A silent device produces an empty reply, which gives
            // false. Unlike reads, every write logs its TX and RX frames.
            try
            {
                lock (_serialLock)
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                        return false;

                    // Build FC6 request
                    byte[] request = BuildFC6Request(SlaveId, register, value);

                    _serialPort.DiscardInBuffer();  // flush any stale data before new command
                    _serialPort.Write(request, 0, request.Length);
                    LogService.Write($"[RIDEN-TX] FC6 reg=0x{register:X4} val={value}");

                    // Read response (FC6 response echoes the request)
                    byte[] response = ReadModbusResponseInternal();
                    bool ok = ValidateFC6Response(response, register, value);
                    LogService.Write($"[RIDEN-RX] FC6 echo {response.Length}b ok={ok}");
                    return ok;
                }
            }
            catch (Exception ex)
            {
                LogService.WriteError($"[RIDEN] Błąd zapisu rejestru {register:X4}", ex);
                return false;
            }
        }

        private byte[] BuildFC3Request(byte slaveId, ushort startReg, ushort count)
        {
            // The request is eight bytes: slave, function 3, start register and count in
            // big-endian order, then a CRC over the first six bytes appended low byte first. For
            // start 0x0004 and count 0x0026 the body is SlaveId, 03, 00, 04, 00, 26.
            byte[] request = new byte[8];
            request[0] = slaveId;
            request[1] = 0x03;  // FC3
            request[2] = (byte)(startReg >> 8);
            request[3] = (byte)(startReg & 0xFF);
            request[4] = (byte)(count >> 8);
            request[5] = (byte)(count & 0xFF);

            // Calculate CRC16
            ushort crc = CalculateCRC16(request, 6);
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);

            return request;
        }

        private byte[] BuildFC6Request(byte slaveId, ushort register, ushort value)
        {
            // Same layout as BuildFC3Request, with function 6 and the value in place of the count.
            // For example, value 1234 (0x04D2) goes out as bytes 04 D2.
            byte[] request = new byte[8];
            request[0] = slaveId;
            request[1] = 0x06;  // FC6
            request[2] = (byte)(register >> 8);
            request[3] = (byte)(register & 0xFF);
            request[4] = (byte)(value >> 8);
            request[5] = (byte)(value & 0xFF);

            // Calculate CRC16
            ushort crc = CalculateCRC16(request, 6);
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);

            return request;
        }

        private byte[] ReadModbusResponse()
        {
            // This wrapper is for callers that do not already hold _serialLock. The exchange
            // methods call ReadModbusResponseInternal directly because they already hold the lock.
            lock (_serialLock)
            {
                return ReadModbusResponseInternal();
            }
        }

        /// <summary>
        /// Reads a Modbus response:
        /// 1. Silence budget of 10 × 20 ms = 200 ms for the first byte
        /// 2. Idle-window termination: once bytes start arriving, we stop as soon as the port goes
        ///    quiet for 3 consecutive 20-ms slices (60 ms idle).
        /// </summary>
        private byte[] ReadModbusResponseInternal()
        {
            // Must run with _serialLock held and an open port. Phase 1 polls BytesToRead every 20
            // ms up to ten times, and an empty array means no reply started. Phase 2 runs at most
            // five 20 ms slices and stops early after three empty slices in a row. Bytes arriving
            // later stay buffered until the next exchange discards them. The 256-byte buffer holds
            // an 81-byte status reply, and the result is trimmed to the bytes received.
            byte[] response = new byte[256];
            int totalRead = 0;

            // ---- Phase 1: wait for FIRST byte (silence budget) ----
            int silenceBudget = 10;  // 10 × 20 ms = 200 ms
            while (_serialPort!.BytesToRead == 0 && silenceBudget > 0)
            {
                Thread.Sleep(20);
                silenceBudget--;
            }

            if (silenceBudget == 0)   // never got first byte → return empty
                return Array.Empty<byte>();

            // ---- Phase 2: drain with idle-window termination ----
            int idleBudget = 5;         // 5 slices × 20 ms = 100 ms — one response segment
            int consecutiveIdle = 0;

            while (idleBudget > 0)
            {
                if (_serialPort.BytesToRead > 0)
                {
                    try
                    {
                        // Read returns whatever has arrived, up to the space left, so one slice
                        // may take part of a frame and later slices append to it. A read exception
                        // ends the drain and keeps only the bytes collected so far.
                        int toRead = _serialPort.Read(response, totalRead, response.Length - totalRead);
                        if (toRead > 0)
                        {
                            totalRead += toRead;
                            consecutiveIdle = 0;   // reset idle counter on each new byte
                        }
                    }
                    catch { break; }
                }
                else
                {
                    consecutiveIdle++;
                    // 3 idle slices (60 ms) of silence → response complete, stop early
                    if (consecutiveIdle > 2) break;
                }

                if (idleBudget > 0)
                {
                    Thread.Sleep(20);
                    idleBudget--;
                }
            }

            Array.Resize(ref response, totalRead);
            return response;
        }

        private ushort[]? ParseFC3Response(byte[] response)
        {
            // FC3 Response: [SlaveID] [FC] [ByteCount] [Data...] [CRC16]
            if (response.Length < 5)
            {
                LogService.WriteError($"[RIDEN] FC3 Response too short: {response.Length} bytes");
                return null;
            }

            // An exception reply (function 0x83) fails this check. The byte count in byte 2 then
            // locates the frame end: 38 registers give 76 bytes, so 3 + 76 + 2 = 81 bytes are
            // needed, with the CRC in bytes 79 (low) and 80 (high). Trailing bytes beyond that
            // length are ignored. A reply with fewer registers than requested still parses, so
            // callers check the length.
            if (response[0] != SlaveId || response[1] != 0x03)
            {
                LogService.WriteError($"[RIDEN] Invalid FC3 response: SlaveID={response[0]}, FC={response[1]}");
                return null;
            }

            int byteCount = response[2];
            int expectedLength = 3 + byteCount + 2;  // Header + data + CRC

            if (response.Length < expectedLength)
            {
                LogService.WriteError($"[RIDEN] Incomplete FC3 response: expected {expectedLength}, got {response.Length}");
                return null;
            }

            // Verify CRC
            ushort receivedCRC = (ushort)((response[expectedLength - 1] << 8) | response[expectedLength - 2]);
            ushort calculatedCRC = CalculateCRC16(response, expectedLength - 2);

            if (receivedCRC != calculatedCRC)
            {
                LogService.WriteError($"[RIDEN] CRC error: expected {calculatedCRC:X4}, got {receivedCRC:X4}");
                return null;
            }

            // Parse data registers
            int registerCount = byteCount / 2;
            ushort[] values = new ushort[registerCount];
            for (int i = 0; i < registerCount; i++)
            {
                int dataIndex = 3 + (i * 2);
                // Registers are decoded big-endian, so bytes 04 D2 give 1234. With an odd byte
                // count the last data byte is dropped by the integer division above.
                values[i] = (ushort)((response[dataIndex] << 8) | response[dataIndex + 1]);
            }

            LogService.Write($"[RIDEN] FC3 parsed {registerCount} registers successfully");
            return values;
        }

        private bool ValidateFC6Response(byte[] response, ushort register, ushort value)
        {
            // FC6 response echoes the request: [SlaveID] [FC6] [RegH] [RegL] [ValueH] [ValueL] [CRC]
            if (response.Length < 8)
                return false;

            if (response[0] != SlaveId || response[1] != 0x06)
                return false;

            ushort receivedCRC = (ushort)((response[7] << 8) | response[6]);
            ushort calculatedCRC = CalculateCRC16(response, 6);

            if (receivedCRC != calculatedCRC)
            {
                LogService.WriteError($"[RIDEN] CRC error in FC6 response: expected {calculatedCRC:X4}, got {receivedCRC:X4}");
                return false;
            }

            ushort receivedReg = (ushort)((response[2] << 8) | response[3]);
            ushort receivedValue = (ushort)((response[4] << 8) | response[5]);

            return receivedReg == register && receivedValue == value;
        }

        // ===== Utility Methods =====

        private ushort CalculateCRC16(byte[] data, int length)
        {
            // Standard Modbus CRC-16: start at 0xFFFF and XOR each byte into the low bits. Then,
            // for eight rounds, shift right and XOR the polynomial whenever the bit shifted out
            // was 1. Only the first length bytes count, so callers pass the frame length minus the
            // two CRC bytes.
            ushort crc = 0xFFFF;

            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];

                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) == 0x0001)
                    {
                        crc = (ushort)((crc >> 1) ^ MODBUS_CRC_POLYNOMIAL);
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }

            return crc;
        }

        /// <summary>
        /// Returns the factor between amps and register units. When IsRD6012P is set, the range
        /// alone decides: 10000 in 6A mode or 1000 in 12A mode, so raw 12345 reads as 1.2345 A or
        /// 12.345 A. Otherwise "RD6006" uses 1000, and every other model string, including
        /// "Unknown", uses 100.
        /// </summary>
        private int GetCurrentMultiplier()
        {
            // RD6012P: determined SOLELY by range mode flag (CurrentRange6A).
            //   6A mode  → ÷10000
            //   12A mode → ÷1000
            if (IsRD6012P)
            {
                return CurrentRange6A ? 10000 : 1000;
            }

            return _currentModel switch
            {
                "RD6006"   => 1000,
                "RD6012P"  => CurrentRange6A ? 10000 : 1000,  // defensive fallback (unreachable here)
                "RD6010"   => 100,
                "RD6012"   => 100,
                "RD6018"   => 100,
                "RD6024"   => 100,
                "RD6030"   => 100,
                _ => 100
            };
        }

        private double GetCurrentDivisor()
        {
            // Returns the same number as a double, so ToCurrent divides in floating point: 1234 /
            // 100.0 gives 12.34 rather than the integer 12.
            return GetCurrentMultiplier();
        }

        private int GetVoltageMultiplier()
        {
            // RD6012P uses ÷1000
            // Others use ÷100
            if (IsRD6012P || _currentModel == "RD6012P")
                return 1000;
            return 100;
        }

        private double ToVoltage(ushort raw)
        {
            // The cast to double keeps the fraction; integer division would turn raw 1234 at ×100
            // into 12.
            return raw / (double)GetVoltageMultiplier();
        }

        private double ToCurrent(ushort raw)
        {
            return raw / GetCurrentDivisor();
        }

        private double ToPower(ushort raw)
        {
            return raw / 100.0;
        }

        private string FormatFirmware(ushort raw)
        {
            // Splits the raw value at the hundreds, so 140 gives "V1.40" and 105 gives "V1.05"
            // thanks to the D2 padding. The result is never empty.
            int major = raw / 100;
            int minor = raw % 100;
            return $"V{major}.{minor:D2}";
        }

        private void DetectModelFromRegister(ushort modelId)
        {
            // Maps the model register to a model string, and can only switch the precision flag
            // on, never off; Disconnect is what clears it. For example, 60125 gives base 60120 and
            // last digit 5, so the model becomes "RD6012P" and IsRD6012P turns on. Likewise 60181
            // gives "RD6018". A base not in the table sets "Unknown", which then uses the default
            // multipliers of 100.
            try
            {
                // The register value holds the model base plus a last digit MB
                // (MB=5 means the device is a P-variant: RD6012P, RD6006P).
                // Split it into base and MB and use only the base for model lookup.
                ushort modelBase = (ushort)((modelId / 10) * 10);
                int unitSerial = modelId % 10;
                bool isPVariant = unitSerial == 5;

                _currentModel = modelBase switch
                {
                    60060 => isPVariant ? "RD6006P" : "RD6006",
                    60100 => "RD6010",
                    60120 => isPVariant ? "RD6012P" : "RD6012",
                    60180 => "RD6018",
                    60240 => "RD6024",
                    60300 => "RD6030",
                    _ => "Unknown"
                };

                // Set IsRD6012P flag (safeguard: if device is P-variant, enable precision mode)
                if (isPVariant && !IsRD6012P)
                {
                    IsRD6012P = true;
                    LogService.Write("[RIDEN] ✓ P-variant auto-detected (last digit=5) → precision mode ON (V÷1000, I÷1000 or ÷10000)");
                }

                string currentDivisor = GetCurrentDivisor().ToString();
                LogService.Write($"[RIDEN] ✓ Model detection: reg[0x0000]={modelId} " +
                                 $"(base={modelBase}, serial={unitSerial}, precision={isPVariant}) " +
                                 $"→ {_currentModel} (current divisor: {currentDivisor}x)");

                if (_currentModel == "Unknown")
                {
                    LogService.WriteError($"[RIDEN] ⚠ Unknown model ID {modelId} (base={modelBase}). Please report to support!");
                }
            }
            catch (Exception ex)
            {
                LogService.WriteError($"[RIDEN] Model detection error: {ex.Message}", ex);
                _currentModel = "Unknown";
            }
        }

        // IDisposable
        public void Dispose()
        {
            // Disconnect closes the port and resets the model state, and the following Dispose
            // releases the handle itself.
            Disconnect();
            _serialPort?.Dispose();
        }

        // ── IQuaratorService bridge (thin adapters over existing public methods) ─
        async Task<bool> IQuaratorService.ConnectAsync(string address, int port)
        {
            // The address is used as the serial port name, and port is ignored. After opening, the
            // device counts as present only if the identity read succeeds with a nonzero serial.
            // Otherwise the port is closed, DeviceInfo records the failure and false is returned.
            // Model detection runs before DeviceInfo is built, so the stored text shows the
            // detected model and precision flag. The range shown is whatever CurrentRange6A
            // already held, because the range register is not read here.
            LogService.Write($"[RIDEN] Attempting to connect to {address}...");
            bool connected = Connect(address);
            if (connected)
            {
                // Verify it's actually a Riden device by reading identity
                var identity = await ReadIdentityAsync();
                if (identity != null && identity.Serial > 0 && !string.IsNullOrEmpty(identity.Firmware))
                {
                    DetectModelFromRegister(identity.Model);

                    // PRECISION MODE INFO: RD6012P has adjustable precision (V/I ranges)
                    string precisionInfo = IsRD6012P
                        ? $" | Precision: V÷1000, I÷{(CurrentRange6A ? "10000 (6A)" : "1000 (12A)")}"
                        : string.Empty;

                    DeviceInfo = $"RIDEN {_currentModel} | Serial: {identity.Serial} | Firmware: {identity.Firmware}{precisionInfo}";
                    LogService.Write($"[RIDEN] Connection SUCCESS: {DeviceInfo}  SlaveId={SlaveId}");
                }
                else
                {
                    Disconnect();
                    DeviceInfo = "RIDEN - Device not found on this port";
                    LogService.WriteError($"[RIDEN] Connection FAILED: Invalid device identity - identity: {identity}, Serial: {identity?.Serial}, Firmware: {identity?.Firmware}");
                    return false;
                }
            }
            else
            {
                LogService.WriteError($"[RIDEN] Connection FAILED: Could not connect to {address}");
            }
            return connected;
        }

        /// <summary>
        /// Wraps the synchronous Disconnect as a completed task.
        /// </summary>
        async Task IQuaratorService.DisconnectAsync() { Disconnect(); await Task.CompletedTask; }

        /// <summary>
        /// The interface method returns a plain Task, so the bool from the public method is dropped
        /// here and in the current and output adapters.
        /// </summary>
        async Task IQuaratorService.SetVoltageAsync(double voltage) => await SetVoltageAsync(voltage);

        async Task IQuaratorService.SetCurrentAsync(double current) => await SetCurrentAsync(current);

        /// <summary>
        /// Served from the cache without touching the port. It is 0.0 until a status read succeeds
        /// after connecting.
        /// </summary>
        public double GetLastInputVoltage() => _lastStatus?.VoltageIn ?? 0.0;

        /// <summary>
        /// Returns the set-points from the last successful status read, or both null if none has
        /// succeeded since connecting or since the last Disconnect.
        /// </summary>
        public (double? voltageSet, double? currentSet) GetLastSetValues()
        {
            if (_lastStatus == null) return (null, null);
            return (_lastStatus.VoltageSet, _lastStatus.CurrentSet);
        }

        /// <summary>
        /// Performs a fresh status read. On failure this method returns zeros, while ReadAllAsync
        /// returns nulls for the same case.
        /// </summary>
        public async Task<(double voltage, double current)> ReadActualValuesAsync()
        {
            // Riden: Read STATUS block which contains actual VOUT/IOUT
            var status = await ReadStatusAsync();
            if (status != null)
            {
                _lastStatus = status;
                return (status.VoltageOut, status.CurrentOut);
            }
            return (0.0, 0.0);
        }

        /// <summary>
        /// Fresh read returning measured voltage, measured current and output state; all three are
        /// null when the read fails.
        /// </summary>
        public async Task<(double? voltage, double? current, bool? outputOn)> ReadAllAsync()
        {
            var status = await ReadStatusAsync();
            if (status != null)
            {
                _lastStatus = status;
                return (status.VoltageOut, status.CurrentOut, status.OutputOn);
            }
            return (null, null, null);
        }

        async Task IQuaratorService.SetOutputAsync(bool on) => await SetOutputAsync(on);

        /// <summary>
        /// Awaiting each call in turn keeps the output switch last, after both set-point exchanges
        /// have finished.
        /// </summary>
        public async Task EnableOutputWithValuesAsync(double voltage, double current)
        {
            // Send set values BEFORE turning output ON
            await SetVoltageAsync(voltage);
            await SetCurrentAsync(current);
            await SetOutputAsync(true);
        }

        /// <summary>
        /// A failed read returns false, the same value as an output that is off; only the log tells
        /// the two apart.
        /// </summary>
        public async Task<bool> GetOutputStateAsync()
        {
            var status = await ReadStatusAsync();
            if (status == null)
            {
                LogService.WriteError("[RIDEN] Get output state failed: status is null");
                return false;
            }
            LogService.Write($"[RIDEN] Output state: {(status.OutputOn ? "ON" : "OFF")}");
            return status.OutputOn;
        }

        /// <summary>
        /// Returns the text built at connect time without any device exchange.
        /// </summary>
        public async Task<string> GetIdentificationAsync() => await Task.FromResult(DeviceInfo);

        public async Task<(double? voltage, double? current)> ReadSetValuesAsync()
        {
            LogService.Write("[RIDEN] ReadSetValuesAsync called...");

            // Retry up to 3 times with 200ms delay - serial port may not be ready immediately after connect
            const int maxRetries = 3;
            // Each attempt is a full status exchange; up to three attempts, 200 ms apart, return
            // the first successful set-points. Unlike GetLastSetValues, this method reads the
            // device.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                var status = await ReadStatusAsync().ConfigureAwait(false);
                if (status != null)
                {
                    LogService.Write($"[RIDEN] ReadSetValuesAsync SUCCESS (attempt {attempt}): Vset={status.VoltageSet}V, Iset={status.CurrentSet}A");
                    return (status.VoltageSet, status.CurrentSet);
                }
                if (attempt < maxRetries)
                {
                    LogService.Write($"[RIDEN] ReadSetValuesAsync failed on attempt {attempt}, retrying in 200ms...");
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }

            LogService.WriteError("[RIDEN] ReadSetValuesAsync failed after 3 attempts: status is null!");
            return (null, null);
        }

        public async Task<QuaratorNetworkSettings?> ReadNetworkSettingsAsync() => await Task.FromResult<QuaratorNetworkSettings?>(null); // Riden: no network in Modbus
        /// <summary>
        /// These interface members do no device traffic. Reads report the protection as disabled or
        /// null, and writes complete at once.
        /// </summary>
        public async Task ApplyNetworkSettingsAsync(bool dhcp, string ip, string mask, string gw) => await Task.CompletedTask;
        public async Task<(bool enabled, double? value)> ReadOvpAsync() => await Task.FromResult((false, (double?)null));
        public async Task<(bool enabled, double? value)> ReadOcpAsync() => await Task.FromResult((false, (double?)null));
        public async Task SetOvpLimitAsync(double limit) => await Task.CompletedTask;
        public async Task SetOcpLimitAsync(double limit) => await Task.CompletedTask;
        public async Task SetOvpStateAsync(bool enabled) => await Task.CompletedTask;
        public async Task SetOcpStateAsync(bool enabled) => await Task.CompletedTask;
        public async Task SetPanelLockAsync(bool locked) => await Task.CompletedTask;

        /// <summary>
        /// RIDEN device status object
        /// </summary>
        public class RidenStatus
        {
            /// <summary>
            /// Within this file, ReadIdentityAsync fills only Model, Serial and Firmware, and
            /// ReadStatusAsync fills only the electrical values and OutputOn. Fields that are not
            /// filled keep defaults such as 0, false and "?.??".
            /// </summary>
            public double VoltageSet { get; set; }
            public double CurrentSet { get; set; }
            public double VoltageOut { get; set; }
            public double CurrentOut { get; set; }
            public double Power { get; set; }
            public double VoltageIn { get; set; }
            public bool OutputOn { get; set; }
            public ushort Model { get; set; }
            public ushort Serial { get; set; }
            public string Firmware { get; set; } = "?.??";
        }
    }
}
