/*
 * Plain enums for control bindings: action type, action mode, press type and toggle position
 * choice.
 */
namespace HangarControl.Views.ControlBindings;

public enum ActionType
{
    Keyboard,
    SimConnect,
    SimVar,
    XPlaneCommand,
    XPlaneDataRef,
    DcsCommand,
    SetFlag,
    ClearFlag,
    ToggleFlag,
    MultiConditional,
    HcVariable,
    ReverseThrust,
    VJoyButton,
    VJoyAxis,
    ProgressiveAxis,
    RunExecutable,
    SendNetwork,
    TouchPanelPage,
    TacPadControls,
    Mouse,
    /// <summary>
    /// None is pinned to 99, so its value does not shift when members are added above it.
    /// </summary>
    None = 99,
}

public enum ActionMode
{
    Single,
    Sequence,
    Step,
    Toggle
}

public enum PressType
{
    SinglePress,
    DoubleTap,
    LongPress,
    Release,
    Hold,
}

public enum TogglePositionChoice
{
    SingleAction,
    Sequence,
    ClearSequence,
}
