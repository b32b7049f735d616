using System;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using BRAVINO.Commands;
using BRAVINO.Models;
using BRAVINO.MVVM;
using BRAVINO.Services;
using BRAVINO.Services.Power;
using Microsoft.Win32;
using BRAVINO.Availability;
using BRAVINO.Updates;
using BRAVINO.Versioning;
using ScottPlot;
using ScottPlot.WPF;


namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        // Poll both values together to avoid double reads
        private async Task PollDeviceAsync()
        {
            // Skips the whole poll while disconnected, while an earlier poll is still running, or
            // while polling is suppressed, so reads never overlap.
            if (!IsConnected || _pollingBusy || _pollSuppressed)
                return;

            // The flag is cleared in finally, so a throwing read cannot leave polling blocked for
            // good.
            _pollingBusy = true;
            try
            {
                // Get all data in one read for synchronization
                var (deviceV, deviceA, deviceOutputOn) = await _quaratorService.ReadAllAsync().ConfigureAwait(false);
                
                    // Check if connection was lost
                if (!_quaratorService.IsConnected && IsConnected)
                {
                            // ConfigureAwait(false) means this may run off the UI thread, so bound
                            // properties are set through the dispatcher.
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                IsConnected = false;
                                DeviceInfo = string.Empty;
                            }));
                            // Nothing is sampled after a lost connection, so the buffer gets no
                            // zero values from a failed read.
                            return;
                        }

                // Sync output state from device (for non-KWR102 devices that support output reading)
                // Don't sync if we just performed a user action (skip counter)
                if (!IsKWR102 && deviceOutputOn.HasValue && deviceOutputOn.Value != IsOutputOn)
                {
                    // Each mismatching poll after a user toggle uses up one count, so the UI is
                    // not flipped back before the device reports the new state.
                    if (_skipOutputStatePollCount > 0)
                    {
                        _skipOutputStatePollCount--;
                        // Skip this poll - device state might not be updated yet after user action
                    }
                    else
                    {
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            // Device output state changed - update UI toggle
                            IsOutputOn = deviceOutputOn.Value;
                        }));
                    }
                }

                // Get latest input voltage (non-blocking, reads from ModbusService)
                if (_quaratorService is ModbusService modbusService)
                {
                    var inputV = modbusService.GetLastInputVoltage();
                    // Only changed values are sent to the dispatcher, which keeps repeated
                    // identical readings from queuing UI work.
                    if (inputV != _inputVoltage)
                    {
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            InputVoltage = inputV;
                        }));
                    }
                }

                // Store device values in sample buffer
                var deviceSample = new DeviceSample(deviceV ?? 0.0, deviceA ?? 0.0, Environment.TickCount64);
                // A missing voltage or current is stored as 0.0, stamped with milliseconds since
                // system start.
                _sampleBuffer.Write(deviceSample);
            }
            catch
            {
                // Ignore polling errors
            }
            finally
            {
                _pollingBusy = false;
            }
        }
    }
}
