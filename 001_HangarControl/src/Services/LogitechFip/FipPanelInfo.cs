namespace HangarControl.Services.LogitechFip;

/// <summary>
/// A FIP panel's own number and worked name — machine-wide, not per
/// profile, so they read the same whatever profile is open.
/// </summary>
public sealed class FipPanelInfo
{
    /// <summary>
    /// PanelsFor hands this out as the lowest free positive number.
    /// </summary>
    public int Number { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// The panel's rotation in degrees.
    /// </summary>
    public int Rotation { get; set; }
}
