using System.Collections.Generic;
using HangarControl.Services.LogitechSwitchPanel;

namespace HangarControl.Services.LogitechFip;

/// <summary>
/// What sits behind one soft button of a FIP.
/// </summary>
public sealed class FipPage
{
    /// <summary>
    /// A fresh id for each new page. Deserializing replaces it with the stored one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Page";
    public FipPageKind Kind { get; set; }

    /// <summary>
    /// The soft button this page sits behind — null while it is not
    /// assigned to one.
    /// </summary>
    public string? Button { get; set; }

    /// <summary>TouchPanel pages: which touch panel and which region.</summary>
    public Guid? TouchPanelId { get; set; }
    public int RegionX { get; set; }
    public int RegionY { get; set; }
    public int RegionWidth { get; set; }
    public int RegionHeight { get; set; }
    /// <summary>
    /// Frames per second for the region, 15 unless set.
    /// </summary>
    public int RegionFps { get; set; } = 15;

    /// <summary>
    /// Picture pages: the image, and the switch bindings that go with it.
    /// </summary>
    public string? ImagePath { get; set; }

    public bool ShowLabels { get; set; }
    public Dictionary<string, LogitechSwitchPanelBindingsStore.SwitchBinding> Bindings { get; set; } = new();

    /// <summary>
    /// The lit state of a picture page's soft buttons. Keyed by "S1"–"S6".
    /// </summary>
    public Dictionary<string, FipButtonLook> Looks { get; set; } = new();

    /// <summary>
    /// Indication pages: the expression that puts the page on the panel
    /// by itself — "V:HmlSimulationVar" or a bare SimVar name.
    /// </summary>
    public FipAutoShow AutoShow { get; set; }

    public string? AutoVariable { get; set; }
    /// <summary>
    /// With the defaults, the page shows itself while the variable equals 1.
    /// </summary>
    public string AutoOperator { get; set; } = "==";
    public string AutoValue { get; set; } = "1";
}
