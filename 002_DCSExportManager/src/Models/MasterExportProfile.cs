namespace DCSExportManager.Models;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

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

    // Main view capture settings — stored here so the plugin knows where to grab the 3D view from
    // ── Main view configuration ──────────────────────────────────────────
    /// <summary>Monitor containing the pilot's main DCS view</summary>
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
    /// <summary>Whether this profile is currently active (applied to DCS)</summary>
    public bool IsActive { get; set; }

    // Per-aircraft export configurations
    // ── Export assignments ────────────────────────────────────────────────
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
    public string MonitorHardwareId { get; set; } = ""; // Stable EDID-based ID, survives detach/reconnect
    public string MonitorDevice { get; set; } = ""; // Windows device name, e.g. "\\.\DISPLAY2" — matches by value not list position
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
