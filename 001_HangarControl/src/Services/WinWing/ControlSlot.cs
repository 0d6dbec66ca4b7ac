/*
 * Immutable description of one control input: a key, a display name, a kind and a button index,
 * all set once in the constructor and read-only afterwards.
 */
namespace HangarControl.Services.WinWing;

public sealed class ControlSlot
{
    public string Key { get; }
    public string DisplayName { get; }
    public ControlSlotKind Kind { get; }
    public int ButtonIndex { get; }

    public ControlSlot(string key, string displayName, ControlSlotKind kind, int buttonIndex)
    {
        Key = key;
        DisplayName = displayName;
        Kind = kind;
        ButtonIndex = buttonIndex;
    }
}
