namespace DCSExportManager.Models;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

public class MasterExportProfile
{
    public string ProfileName { get; set; } = "DCSExportManager";

    // Main view capture settings — stored here so the plugin knows where to grab the 3D view from
    public int MainViewMonitorIndex { get; set; }
    public string MainViewMonitorDevice { get; set; } = ""; // Windows device name, e.g. "\\.\DISPLAY2" — matches by value not list position
    public int MainViewX { get; set; }
    public int MainViewY { get; set; }
    public int MainViewWidth { get; set; }
    public int MainViewHeight { get; set; }

    // VR mode capture settings
    public bool IsVrMode { get; set; }
    public bool VrKeepMainView { get; set; }

    public string MainViewMonitorHardwareId { get; set; } = "";
    public bool IsActive { get; set; }

    // Per-aircraft export configurations
    public List<AircraftExportConfig> AircraftConfigs { get; set; } = new();

    // Main-view mode: "Single" or "Triple".
    public string MainViewMode { get; set; } = "Single";

    // Triple mode: per-side capture bounds.
    public MainViewSide TripleLeft { get; set; } = new();
    /// <summary>
    /// Both sides are always constructed, so they exist with empty strings and a zero rectangle
    /// even in single mode. They are null only if the JSON holds an explicit null.
    /// </summary>
    public MainViewSide TripleRight { get; set; } = new();

    public string UiViewport { get; set; } = "Center"; // "Center" or "Left"

    public int BezelGap { get; set; }
    public int GeneratedX { get; set; }
    public int GeneratedY { get; set; }
    public int GeneratedWidth { get; set; }
    public int GeneratedHeight { get; set; }

    /// <summary>
    /// Derived from MainViewMode and excluded from the file, because System.Text.Json would
    /// otherwise write this getter-only property. The match is exact and ordinal, so "triple" or an
    /// empty string counts as single mode.
    /// </summary>
    [JsonIgnore]
    public bool IsTriple => MainViewMode == "Triple";
}

// One captured slice. DeviceName/HardwareId identify the monitor when it can be resolved;
// X/Y/Width/Height give the screen rectangle.
public class MainViewSide
{
    public string DeviceName { get; set; } = "";     // Windows device name of the monitor, e.g. "\\.\DISPLAY2"
    public string HardwareId { get; set; } = "";     // Stable device instance ID (EDID-based), survives detach/reconnect
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public class AircraftExportConfig
{
    public string AircraftId { get; set; } = "";
    /// <summary>
    /// Starts empty rather than null for a newly created config.
    /// </summary>
    public List<ExportEntry> Exports { get; set; } = new();
}

public class ExportEntry
{
    public string DisplayId { get; set; } = "";
    public string ViewportName { get; set; } = "";
    public string MonitorHardwareId { get; set; } = ""; // Stable EDID-based ID, survives detach/reconnect
    public string MonitorDevice { get; set; } = ""; // Windows device name, e.g. "\\.\DISPLAY2" — matches by value not list position
    public int MonitorIndex { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
