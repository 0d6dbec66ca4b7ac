/*
 * Immutable description of one numeric display target: its key, display name, digit count, whether
 * a sign and a decimal point are supported, and an optional default unit and sim variable, all
 * fixed at construction.
 */
namespace HangarControl.Services.WinWing;

public sealed class DisplaySlot
{
    public string Key { get; }
    public string DisplayName { get; }
    public int MaxDigits { get; }
    public bool SupportsSign { get; }
    public bool SupportsDecimal { get; }
    public string? DefaultUnit { get; }
    public string? DefaultSimVar { get; }

    /// <summary>
    /// Only key, name and digit count are required; omitted flags default to false and the unit and
    /// sim variable to null.
    /// </summary>
    public DisplaySlot(
        string key, 
        string displayName, 
        int maxDigits, 
        bool supportsSign = false, 
        bool supportsDecimal = false,
        string? defaultUnit = null,
        string? defaultSimVar = null)
    {
        Key = key;
        DisplayName = displayName;
        MaxDigits = maxDigits;
        SupportsSign = supportsSign;
        SupportsDecimal = supportsDecimal;
        DefaultUnit = defaultUnit;
        DefaultSimVar = defaultSimVar;
    }
}
