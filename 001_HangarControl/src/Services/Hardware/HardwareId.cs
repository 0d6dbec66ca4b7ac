using System.Globalization;
using System.Text.RegularExpressions;

namespace HangarControl.Services.Hardware
{
    /// <summary>A USB device's vendor and product id.</summary>
    public sealed class HardwareId
    {
        // DirectInput product GUIDs carry PID and VID in the first field: PPPPVVVV-0000-0000-0000-504944564944 ("PIDVID").
        private static readonly Regex s_pidVidGuid = new(@"^\{?([0-9a-f]{4})([0-9a-f]{4})-0000-0000-0000-504944564944\}?$", RegexOptions.IgnoreCase);
        // Device paths and instance ids: ...VID_046D&PID_C215...
        private static readonly Regex s_vidPid = new(@"vid_([0-9a-f]{4}).*?pid_([0-9a-f]{4})", RegexOptions.IgnoreCase);

        public HardwareId() { }

        public HardwareId(int vendorId, int productId)
        {
            VendorId = vendorId;
            ProductId = productId;
        }

        public int VendorId { get; set; }
        public int ProductId { get; set; }

        /// <summary>Reads VID/PID from a device path, instance id or DirectInput product GUID; null when none is in it.</summary>
        public static HardwareId? ParseFromDeviceId(string? deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            var m = s_vidPid.Match(deviceId);
            if (m.Success)
                return new HardwareId(Hex(m.Groups[1].Value), Hex(m.Groups[2].Value));
            m = s_pidVidGuid.Match(deviceId.Trim());
            if (m.Success)
                return new HardwareId(Hex(m.Groups[2].Value), Hex(m.Groups[1].Value));
            return null;
        }

        private static int Hex(string s) => int.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        public override string ToString() => $"VID:{VendorId:X4} PID:{ProductId:X4}";
    }
}
