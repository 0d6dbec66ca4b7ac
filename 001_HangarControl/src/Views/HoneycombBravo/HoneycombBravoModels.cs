namespace HangarControl.Views.HoneycombBravo;

public enum LedBindingType { ButtonState, SimVar }

/// <summary>
/// With Or, any one condition is enough. With And, all must hold.
/// </summary>
public enum ConditionLogic { Or, And }
