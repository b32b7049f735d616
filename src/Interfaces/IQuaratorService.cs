/*
 * Defines the one surface MainViewModel uses for every supply, whatever protocol sits behind it. A
 * caller connects with ConnectAsync, then sets values, switches the output and reads state through
 * async calls, and finally disconnects or disposes. The protection, panel-lock and network calls
 * are part of the same contract even where a model has no such feature.
 */
using System;
using System.Threading.Tasks;
using BRAVINO.Models;

namespace BRAVINO.Interfaces
{
    /// <summary>
    /// A connected power supply as MainViewModel drives it: the text protocol
    /// (QuaratorSerialService, serial or UDP) and Riden Modbus RTU (ModbusService).
    /// </summary>
    public interface IQuaratorService : IDisposable
    {
        bool IsConnected { get; }
        string DeviceInfo { get; }

        Task<bool> ConnectAsync(string address, int port);
        Task DisconnectAsync();

        Task SetVoltageAsync(double voltage);
        Task SetCurrentAsync(double current);
        Task SetOutputAsync(bool on);
        Task EnableOutputWithValuesAsync(double voltage, double current);
        Task<bool> GetOutputStateAsync();

        /// <summary>
        /// The elements of both tuples are nullable, so an implementation can report each reading
        /// separately as present or absent.
        /// </summary>
        Task<(double? voltage, double? current)> ReadSetValuesAsync();
        Task<(double? voltage, double? current, bool? outputOn)> ReadAllAsync();

        /// <summary>
        /// Nullable, so the result can report that no settings were obtained.
        /// </summary>
        Task<QuaratorNetworkSettings?> ReadNetworkSettingsAsync();
        Task ApplyNetworkSettingsAsync(bool dhcp, string ip, string mask, string gw);

        Task SetOvpStateAsync(bool enabled);
        Task SetOcpStateAsync(bool enabled);
        Task SetOvpLimitAsync(double limit);
        Task SetOcpLimitAsync(double limit);
        Task SetPanelLockAsync(bool locked);
    }
}
