using HidSharp;
using HidSharp.Reports;

namespace HangarControl.Services.Hardware;

/// <summary>
/// Reads button, axis and hat counts from a device's HID report descriptor (via HidSharp).
/// </summary>
public static class HidCapabilitiesReader
{
    public sealed class HidCapabilities
    {
        public bool IsValid { get; init; }
        public int ButtonCount { get; init; }
        public int AxisCount { get; init; }
        public int HatSwitchCount { get; init; }
    }

    private const uint ButtonPage = 0x09, GenericDesktop = 0x01, HatSwitch = 0x39;

    /// <summary>
    /// Finds the HID interface of the DirectInput device (by its hardware id) and counts its
    /// input usages. Null when the device can't be found or read.
    /// </summary>
    public static HidCapabilities? GetCapabilities(Guid instanceGuid, string deviceName)
    {
        try
        {
            var hw = UsbDeviceMapper.GetHardwareId(instanceGuid, deviceName);
            if (hw == null) return null;
            foreach (var dev in SafeHidDeviceList.GetHidDevices())
            {
                if (dev.VendorID != hw.VendorId || dev.ProductID != hw.ProductId) continue;
                var caps = FromDescriptor(dev.GetReportDescriptor());
                if (caps.IsValid) return caps;
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogVerbose("HidCapabilitiesReader", "HCR-ERR", $"Capabilities of '{deviceName}' unreadable: {ex.Message}");
        }
        return null;
    }

    internal static HidCapabilities FromDescriptor(ReportDescriptor descriptor)
    {
        int buttons = 0, axes = 0, hats = 0;
        foreach (var report in descriptor.InputReports)
            foreach (var item in report.DataItems)
            {
                if (item.IsConstant) continue;
                foreach (uint usage in item.Usages.GetAllValues())
                {
                    uint page = usage >> 16, id = usage & 0xFFFF;
                    if (page == ButtonPage) buttons++;
                    else if (page == GenericDesktop && id == HatSwitch) hats++;
                    else if (page == GenericDesktop && id >= 0x30 && id <= 0x38) axes++;
                }
            }
        return new HidCapabilities { IsValid = buttons + axes + hats > 0, ButtonCount = buttons, AxisCount = axes, HatSwitchCount = hats };
    }
}
