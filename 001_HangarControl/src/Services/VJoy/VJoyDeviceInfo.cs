namespace HangarControl.Services.VJoy
{
    /// <summary>
    /// Information about a vJoy device.
    /// </summary>
    public class VJoyDeviceInfo
    {
        /// <summary>vJoy device ID (1-16)</summary>
        public uint DeviceId { get; set; }

        /// <summary>Whether the device exists (is configured)</summary>
        public bool Exists { get; set; }

        /// <summary>Whether the device is free (not owned by any app)</summary>
        public bool IsFree { get; set; }

        /// <summary>Whether THIS application owns the device</summary>
        public bool IsOwned { get; set; }

        /// <summary>Whether the device is owned by another app</summary>
        public bool IsBusy { get; set; }

        /// <summary>Number of buttons available</summary>
        public int ButtonCount { get; set; }

        /// <summary>Whether X axis is available</summary>
        public bool HasAxisX { get; set; }

        /// <summary>Whether Y axis is available</summary>
        public bool HasAxisY { get; set; }

        /// <summary>Whether Z axis is available</summary>
        public bool HasAxisZ { get; set; }

        /// <summary>Whether RX axis (rotation X / roll) is available</summary>
        public bool HasAxisRX { get; set; }

        /// <summary>Whether RY axis (rotation Y / pitch) is available</summary>
        public bool HasAxisRY { get; set; }

        /// <summary>Whether RZ axis (rotation Z / yaw) is available</summary>
        public bool HasAxisRZ { get; set; }

        /// <summary>Whether the standard vJoy slider axis (SL0) is available</summary>
        public bool HasSlider { get; set; }

        /// <summary>Whether the standard vJoy dial axis (DIAL) is available</summary>
        public bool HasDial { get; set; }

        /// <summary>Human readable status</summary>
        public string StatusText
        {
            get
            {
                // Checks run in priority order: a missing device, which includes every device when
                // the driver is unavailable, shows as "Not configured" before any other flag is
                // consulted.
                if (!Exists)
                    return "Not configured";
                if (IsOwned)
                    return "Acquired by HC";
                if (IsFree)
                    return "Available";
                if (IsBusy)
                    return "In use by another app";
                // Reached when the device exists but no ownership flag was set.
                return "Unknown";
            }
        }
    }
}
