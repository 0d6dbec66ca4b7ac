/*
 * Awaits the device poll loop and classifies how it ended: cancellation of the shared token is
 * logged as a normal shutdown, while any other exception is logged as a crash and surfaced in the
 * status text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView
    {
        // ===== Device Poll Loop =====
        // Runs the background poll loop and reports how it ended
        private async Task RunPollLoopAsync(HangarControl.Services.Hardware.DirectInputReader? readerLocal)
        {
            try
            {
                await PollLoopAsync(readerLocal, _pollCts.Token);
            }
            catch (OperationCanceledException)
            {
                App.Logger?.LogVerbose("DeviceConfig", "DC-002", $"Poll loop cancelled for {_deviceName} (normal shutdown)");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("DeviceConfig", "DC-003", $"Poll loop crashed for {_deviceName}", ex);

                // Queued to the UI thread so the text box is only touched there; the volatile
                // write makes the unresponsive flag visible to other threads.
                Dispatcher.BeginInvoke(() =>
                {
                    StatusText.Text = "Device polling error - please reconnect";
                    Volatile.Write(ref _deviceResponsive, false);
                });
            }
        }
    }
}
