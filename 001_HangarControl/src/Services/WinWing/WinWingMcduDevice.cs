using System;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;
using HidSharp;

namespace HangarControl.Services.WinWing;

/// <summary>
/// One connected WinWing MCDU (captain, first officer or observer unit), opened over HID and driven
/// through its <see cref="McduHidDriver"/>.
/// </summary>
public sealed class WinWingMcduDevice : IDisposable
{
    private const string MODULE_ID = "WinWingMcduDevice";
    private static readonly ILogService _log = App.Logger;

    public int ProductId { get; }
    public string SeatName { get; }
    public string HcId { get; }
    public string DisplayName { get; }

    /// <summary>Null until <see cref="Open"/> succeeds.</summary>
    public McduHidDriver? Driver { get; private set; }

    public bool IsHealthy => Driver?.IsHealthy == true;
    public bool IsReconnecting => Driver?.IsReconnecting == true;

    public WinWingMcduDevice(int productId)
    {
        ProductId = productId;
        SeatName = McduHidProtocol.SeatNameForPid(productId);
        HcId = $"winwing:mcdu:{productId:X4}";
        DisplayName = $"WinWing MCDU ({SeatName})";
    }

    /// <summary>Opens the panel's HID interface and sends the start-up sequence.</summary>
    public bool Open()
    {
        var stream = TryOpenStream(ProductId);
        if (stream == null)
        {
            _log?.LogWarning(MODULE_ID, "WWMD-001", $"No HID interface could be opened for {DisplayName}");
            return false;
        }
        Driver = new McduHidDriver(stream, ProductId);
        Driver.Start();
        return Driver.IsHealthy;
    }

    /// <summary>
    /// Opens the interface of the MCDU with this product ID that takes 64-byte output reports
    /// (the display and LED packets), or null when none is attached.
    /// </summary>
    internal static HidStream? TryOpenStream(int productId)
    {
        try
        {
            var hid = DeviceList.Local.GetHidDevices(McduHidProtocol.WINWING_VID, productId)
                .Where(d => d.GetMaxOutputReportLength() >= McduHidProtocol.PACKET_SIZE)
                .OrderByDescending(d => d.GetMaxOutputReportLength())
                .FirstOrDefault();
            return hid != null && hid.TryOpen(out var stream) ? stream : null;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        Driver?.Dispose();
        Driver = null;
    }
}
