/*
 * Runs one device polling cycle: it reads voltage, current and output state from the device
 * service, then pushes changes into view-model properties through the UI dispatcher and records a
 * timestamped sample in the shared buffer. A busy flag keeps cycles from overlapping, and a lost
 * connection ends the cycle early.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using BRAVINO.Models;
using BRAVINO.MVVM;
using BRAVINO.Services;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        // ── Connection and polling ────────────────────────────────────────────

        private async Task PollDeviceAsync()
        {
            // Skips the cycle when disconnected, when a poll is still running or when polling is
            // suppressed; such calls return at once rather than queue.
            if (!IsConnected || _pollingBusy || _pollSuppressed) return;
            // Set before the first await so a call arriving during the read sees it; the finally
            // block clears it even if an exception ends the cycle.
            _pollingBusy = true; 
            try
            {
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why property
                // updates below go through the dispatcher.
                var (readV, readI, deviceOutputOn) = await _quaratorService.ReadAllAsync()
                    .ConfigureAwait(false);

                ObserveObsRead(readV, readI, deviceOutputOn);

                // Device unreachable — trigger disconnect state.
                // The guard IsConnected prevents repeated fires once disconnected.
                if (!_quaratorService.IsConnected && IsConnected)
                {
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        IsConnected = false;
                        DeviceInfo  = string.Empty;
                    });
                    // Returning here means no sample is written for the read that detected the
                    // lost connection.
                    return;
                }

                // Sync output state with what the device reports.
                if (!IsKWR102 && deviceOutputOn.HasValue &&
                    deviceOutputOn.Value != IsOutputOn)
                {
                    // Each mismatching poll while the counter is positive uses up one skip instead
                    // of applying the reported state; with a count of 2, the third mismatching
                    // poll updates IsOutputOn.
                    if (_skipOutputStatePollCount > 0)
                        _skipOutputStatePollCount--;
                    else
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                            () => IsOutputOn = deviceOutputOn.Value);
                }

                // Also sync input voltage reported by the Modbus service
                if (_quaratorService is Services.ModbusService modbusService)
                {
                    double inputV = modbusService.GetLastInputVoltage();
                    if (inputV != _inputVoltage)
                    {
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                            () => InputVoltage = inputV);
                    }
                }

                // Write a live sample to the shared sample buffer.
                var sample = new DeviceSample(
                    readV.GetValueOrDefault(),
                    readI.GetValueOrDefault(),
                    Environment.TickCount64);
                // A missing reading is stored as 0; the timestamp is in milliseconds from
                // Environment.TickCount64.
                _sampleBuffer.Write(sample);
            }
            catch { }
            finally { _pollingBusy = false; }
        }

    }
}
