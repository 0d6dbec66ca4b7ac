using System.Text.Json.Serialization;

namespace DCSExportManager.Models;

/// <summary>
/// The master profile containing all aircraft export assignments and DCS modification settings.
/// </summary>
public class MasterExportProfile
{
    /// <summary>
    /// Same default as MonitorLayout.ProfileName. Change both together, or a new profile and a new
    /// layout carry different names.
    /// </summary>
    public string ProfileName { get; set; } = "DCSExportManager";

    // ── Main view configuration ──────────────────────────────────────────
    /// <summary>Monitor containing the pilot's main DCS view</summary>
    public int MainViewMonitorIndex { get; set; }
    public string MainViewMonitorDevice { get; set; } = "";
    public int MainViewX { get; set; }
    public int MainViewY { get; set; }
    public int MainViewWidth { get; set; }
    public int MainViewHeight { get; set; }
    public bool IsVrMode { get; set; }
    public bool VrKeepMainView { get; set; }

    /// <summary>Whether this profile is currently active (applied to DCS)</summary>
    public bool IsActive { get; set; }

    // ── Export assignments ────────────────────────────────────────────────
    public List<AircraftExportConfig> AircraftConfigs { get; set; } = new();
}

public class AircraftExportConfig
{
    public string AircraftId { get; set; } = "";
    /// <summary>
    /// DisplayId values repeat across aircraft, so an entry can only be resolved through the
    /// AircraftId of the config that holds it.
    /// </summary>
    public List<ExportEntry> Exports { get; set; } = new();
}

/// <summary>
/// A single export assignment: aircraft cockpit display → physical monitor region
/// </summary>
public class ExportEntry
{
    /// <summary>The display ID from the aircraft database (e.g. "LEFT_DDI")</summary>
    public string DisplayId { get; set; } = "";

    /// <summary>The DCS ViewportName this export claims (used in export.lua)</summary>
    public string ViewportName { get; set; } = "";

    /// <summary>Target monitor index</summary>
    public int MonitorIndex { get; set; }

    /// <summary>Position on target monitor (absolute screen coords)</summary>
    public int X { get; set; }
    /// <summary>
    /// Absolute desktop coordinates go negative for monitors left of or above the primary, so X and
    /// Y are signed.
    /// </summary>
    public int Y { get; set; }

    /// <summary>Export dimensions</summary>
    public int Width { get; set; }
    public int Height { get; set; }
}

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
