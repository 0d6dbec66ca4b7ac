using System.ComponentModel;
using System.Globalization;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// An If/Then/Else operation: a condition (Flag, HcVar, LVar, SimVar or ButtonState) and the
/// actions run when it holds and when it does not. The MIDI and switch-panel stores save it as it is.
/// </summary>
public class ConditionalOperationVm : INotifyPropertyChanged
{
    public string? ConditionType { get; set; } = "Flag";
    public string? FlagName { get; set; }
    public string? VariableName { get; set; }
    public string? Operator { get; set; } = "==";
    public string? Value { get; set; }
    public Guid? ButtonDeviceId { get; set; }
    public int? ButtonIndex { get; set; }
    public string? ButtonState { get; set; } = "Held";
    public ActionConfig? ActionWhenTrue { get; set; }
    public ActionConfig? ActionWhenFalse { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplaySummary
    {
        get
        {
            string cond = ConditionType switch
            {
                "Flag" => $"Flag {FlagName} is set",
                "ButtonState" => $"Button {(ButtonIndex ?? 0) + 1} {(ButtonState == "Held" ? "held" : "not held")}",
                _ => $"{VariableName} {Operator} {Value}"
            };
            var text = $"IF {cond} THEN {ActionWhenTrue?.ToDisplay() ?? "nothing"}";
            return ActionWhenFalse == null || ActionWhenFalse.ActionType == ActionType.None
                ? text
                : text + $" ELSE {ActionWhenFalse.ToDisplay()}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void RaiseDisplaySummaryChanged() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplaySummary)));
}

/// <summary>The action of one branch of a <see cref="ConditionalOperationVm"/>.</summary>
public class ActionConfig
{
    public ActionType ActionType { get; set; } = ActionType.None;
    public string? KeyboardChord { get; set; }
    public string? SimEvent { get; set; }
    public double? SimData { get; set; }
    public string? FlagName { get; set; }
    public bool DcsPulse { get; set; } = true;
    public bool DcsSimTimedHold { get; set; }
    public string? HcVarName { get; set; }
    public int HcVarAction { get; set; }
    public string? HcVarValue { get; set; }
    public string? HcVarMin { get; set; }
    public string? HcVarMax { get; set; }

    public string ToDisplay() => ActionType switch
    {
        ActionType.None => "nothing",
        ActionType.Keyboard => "Key " + KeyboardChord,
        ActionType.SetFlag => "Set flag " + FlagName,
        ActionType.ClearFlag => "Clear flag " + FlagName,
        ActionType.ToggleFlag => "Toggle flag " + FlagName,
        ActionType.HcVariable => $"HC {HcVarName} {(HcVarAction == 1 ? "+=" : HcVarAction == 2 ? "-=" : "=")} {HcVarValue}",
        _ => SimData.HasValue ? $"{SimEvent} ({SimData.Value.ToString(CultureInfo.InvariantCulture)})" : SimEvent ?? ""
    };
}
