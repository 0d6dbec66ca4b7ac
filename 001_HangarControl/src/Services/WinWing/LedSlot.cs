/*
 * Immutable pairing of an LED's key with its display name, set once at construction.
 */
namespace HangarControl.Services.WinWing;

public sealed class LedSlot
{
    public string Key { get; }
    public string DisplayName { get; }

    public LedSlot(string key, string displayName)
    {
        Key = key;
        DisplayName = displayName;
    }
}
