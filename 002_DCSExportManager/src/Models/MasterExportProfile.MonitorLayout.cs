using System.Text.Json.Serialization;

namespace DCSExportManager.Models;

/// <summary>
/// Record of the monitor layout at profile save time.
/// </summary>
public class MonitorLayout
{
    public string ProfileName { get; set; } = "DCSExportManager";
    public List<MonitorEntry> Monitors { get; set; } = new();
}

public class MonitorEntry
{
    public int Index { get; set; }
    public string DeviceName { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public string FriendlyName { get; set; } = "";
    /// <summary>
    /// The virtual-desktop origin is the primary monitor's top-left corner. The primary therefore
    /// has Left = Top = 0, and a 1920-wide monitor placed to its left has Left = -1920.
    /// </summary>
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
    public int RefreshRate { get; set; }
    /// <summary>
    /// Desired display orientation. Values match Win32 DISPLAY_DEVICE
    /// orientation constants: 0 = Landscape, 1 = Portrait,
    /// 2 = Landscape (flipped), 3 = Portrait (flipped).
    /// </summary>
    public int Orientation { get; set; }
    /// <summary>Desired DDC/CI hardware brightness 0-100. -1 = unknown/unsupported.</summary>
    public int Brightness { get; set; } = -1;
    /// <summary>
    /// When true, the monitor is treated as Windows-only and not available to DCS.
    /// Default false for backward compatibility with older profiles.
    /// </summary>
    public bool IsExcludedFromDcs { get; set; }
}
