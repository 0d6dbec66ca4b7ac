using System;
using System.Collections.Concurrent;
using HangarControl.Services.Hardware;

namespace HangarControl
{
    public partial class App
    {
        /// <summary>Which game controllers are plugged in; created and started by the start.</summary>
        public static DevicePresenceWatcher Presence { get; private set; } = null!;

        /// <summary>Physical axis, POV and button counts of a controller.</summary>
        public static DeviceHardware Hardware { get; } = new();

        partial void StartDevices()
        {
            Presence = new DevicePresenceWatcher();
            Presence.Start();
            // A controller that comes back under a new id is put back into the profiles that use it.
            HangarControl.Services.Caching.DevicePresenceCache.Instance.DataChanged +=
                (_, _) => System.Threading.Tasks.Task.Run(DeviceIdentityService.AutoReconnect);
        }

        partial void StopDevices()
        {
            try { Presence?.Dispose(); } catch { }
        }

        /// <summary>Reads a controller's counts by opening it once; the answer is kept for the run.</summary>
        public sealed class DeviceHardware
        {
            private readonly ConcurrentDictionary<Guid, (int Axes, int Povs, int Buttons)> _counts = new();

            public bool TryGet(Guid deviceId, out int axes, out int povs, out int buttons)
            {
                axes = povs = buttons = 0;
                if (!_counts.TryGetValue(deviceId, out var c))
                {
                    using var reader = new DirectInputReader(deviceId);
                    if (!reader.TryOpen(IntPtr.Zero, out _)) return false;
                    c = _counts.GetOrAdd(deviceId, (reader.AxesOrder.Count, reader.PovCount, reader.ButtonCount));
                }
                (axes, povs, buttons) = c;
                return true;
            }
        }
    }
}
