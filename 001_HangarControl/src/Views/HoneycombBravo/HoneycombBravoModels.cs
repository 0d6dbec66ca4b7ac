namespace HangarControl.Views.HoneycombBravo;

public enum LedBindingType { Button, SimVar }

/// <summary>
/// With Or, any one condition is enough. With And, all must hold.
/// </summary>
public enum ConditionLogic { Or, And }

/// <summary>
/// What drives one Bravo LED: a button's state (ButtonId, zero-based; ToggleMode latches on each
/// press) or sim variables (one SimVar with Condition/ConditionValue, or a Conditions list joined
/// by Logic). Cleared marks a tombstone that hides an inherited binding.
/// </summary>
public sealed class BravoLedBinding
{
    public string LedId { get; set; } = "";
    public LedBindingType BindingType { get; set; } = LedBindingType.SimVar;
    public string? ButtonId { get; set; }
    public bool ToggleMode { get; set; }
    public string? SimVar { get; set; }
    public string? Condition { get; set; }
    public double? ConditionValue { get; set; }
    public List<LedCondition>? Conditions { get; set; }
    public ConditionLogic Logic { get; set; } = ConditionLogic.Or;
    public bool Inverted { get; set; }
    public string? Description { get; set; }
    public bool Cleared { get; set; }
}

public sealed class LedCondition
{
    public string? SimVar { get; set; }
    public string Operator { get; set; } = "!= 0";
    public double Value { get; set; }
}
