namespace HangarControl.Services.LogitechFip;

/// <summary>
/// How one soft button on a FIP page shows a state: lit while its
/// expression holds.
/// </summary>
public sealed class FipButtonLook
{
    public FipLedMode LedMode { get; set; }

    /// <summary>
    /// "V:HmlSimulationVar" — the panel's own form — or a bare SimVar name.
    /// </summary>
    public string? LedVariable { get; set; }

    /// <summary>
    /// With the defaults, the button is lit while the variable equals 1.
    /// </summary>
    public string LedOperator { get; set; } = "==";

    public string LedValue { get; set; } = "1";

    /// <summary>
    /// The button's label.
    /// </summary>
    public string? Label { get; set; }
}
