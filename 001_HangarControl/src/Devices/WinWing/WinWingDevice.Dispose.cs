/*
 * Shuts the device down once: flags stop the input chain and display writes, then after 20 ms both
 * streams are closed and disposed, ignoring errors.
 */
using System.Threading;
using HidSharp;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Devices.WinWing
{
    public sealed partial class WinWingDevice
    {
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _streamHealthy = false;

            try { Thread.Sleep(20); } catch { }

            try { _inputStream?.Close(); } catch { }
            try { _inputStream?.Dispose(); } catch { }
            try { _stream?.Close(); } catch { }
            try { _stream?.Dispose(); } catch { }
        }
    }
}
