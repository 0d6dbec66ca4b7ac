using System.Collections.Generic;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// A partial widget update pushed from the backend to the touch panel. Fields left
/// null carry no change; widgets that aren't mentioned keep their previous values.
/// <see cref="DisplayValue"/> overrides the auto-formatted readout.
/// </summary>
public class TouchPanelWidgetUpdate
{
    /// <summary>
    /// Defaults to "widgetUpdate", so a newly built update already carries its message type.
    /// </summary>
    public string Type { get; set; } = "widgetUpdate";
    /// <summary>
    /// Starts empty, not null, until the target widget's id is set.
    /// </summary>
    public string Id { get; set; } = "";

    // Transform updates
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? W { get; set; }
    public double? H { get; set; }

    // Style updates — null leaves the current value.
    public string? BgColor { get; set; }
    public string? TextColor { get; set; }
    public string? BorderColor { get; set; }
    public string? IconUrl { get; set; }
    /// <summary>
    /// False is an explicit change; only null keeps the current state.
    /// </summary>
    public bool? IsActive { get; set; }

    /// <summary>Preformatted display text, overriding the frontend's generic
    /// value formatting.</summary>
    public string? DisplayValue { get; set; }

    /// <summary>Per-display-row state: for each display row, the
    /// backend-formatted text and color.</summary>
    public List<DisplayValueState>? DisplayValues { get; set; }

    // Label updates — null leaves the widget's current label as is.
    public string? Label { get; set; }
    /// <summary>
    /// Zero here is a real value; only null keeps the current label size.
    /// </summary>
    public double? LabelFontSize { get; set; }
    public double? LabelOffsetX { get; set; }
    public double? LabelOffsetY { get; set; }
    public bool? LabelBold { get; set; }

    // Gauge value (null = none).
    public double? GaugeValue { get; set; }

    /// <summary>Live rotation angle (degrees) for gauge-type widgets.
    /// Null = no rotation.</summary>
    public double? Rotation { get; set; }

    /// <summary>Live offset X (panel px).</summary>
    public double? OffsetX { get; set; }

    /// <summary>Live offset Y (panel px) — see <see cref="OffsetX"/>.</summary>
    public double? OffsetY { get; set; }

    // Gauge input values per named input key.
    public Dictionary<string, double>? GaugeInputValues { get; set; }

    /// <summary>Gauge inputs whose value drives the angle.</summary>
    public List<string>? GaugeAngleSetters { get; set; }

    /// <summary>Gauge text-indicator values per named input key.</summary>
    public Dictionary<string, string>? GaugeInputTextValues { get; set; }
}
