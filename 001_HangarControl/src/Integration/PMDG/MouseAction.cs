namespace HangarControl.Integration.PMDG;

/// <summary>
/// Mirrors PMDG's mouse-event flags.
/// </summary>
public enum MouseAction : uint
{
    /// <summary>
    /// Values start at 1, so default(MouseAction), which is zero, names no member.
    /// </summary>
    LeftSingle = 1,
    RightSingle = 2,
    Move = 3,
    LeftRelease = 4,
    RightRelease = 5,
    MiddleSingle = 6,
    WheelUp = 7,
    WheelDown = 8
}
