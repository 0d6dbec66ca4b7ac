using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>One line of the editor's summary list: a press type and what it does.</summary>
public class BindingSummaryVm
{
    public string PressTypeName { get; set; } = "";
    public string Summary { get; set; } = "";
}

/// <summary>The steps of a toggle position as older stored bindings kept them.</summary>
public class ToggleSequenceSpec
{
    public List<ButtonBindingStore.ActionSpec>? Steps { get; set; }
}

/// <summary>Older name of the mode in which a press type fires its action directly (no gate).</summary>
public static class FlowMode
{
    public const ActionMode Both = ActionMode.Single;
}
