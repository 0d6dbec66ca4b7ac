/*
 * Holds the JSON data classes for conditional Stream Deck key behaviour. A branch groups a list of
 * conditions, a rotation plan with press and touch specs, a second rotation plan, and display
 * slots. The classes have no logic of their own. System.Text.Json fills them through the
 * JsonPropertyName attributes, so stored configuration must match the camelCase wire names rather
 * than the C# property names.
 */
using System.Text.Json.Serialization;

namespace HangarControl.Services.StreamDeck;

// Conditional branches. A key (dial included) can carry several alternative action plans; the
// first branch whose variable conditions all hold wins.
public sealed class StreamDeckCondition
{
    /// <summary>
    /// Every property is nullable, so a field missing from the JSON reads back as null and stays
    /// distinct from an explicit empty string.
    /// </summary>
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("variable")] public string? Variable { get; set; }
    [JsonPropertyName("units")] public string? Units { get; set; }
    [JsonPropertyName("operator")] public string? Operator { get; set; }
    /// <summary>
    /// Value is a double?, so a condition stored without a comparison number deserializes as null
    /// rather than as 0.
    /// </summary>
    [JsonPropertyName("value")] public double? Value { get; set; }
}

/// <summary>
/// One flat class serves every kind of action. A given spec fills only the properties its kind
/// needs and leaves the rest null.
/// </summary>
public sealed class StreamDeckActionSpec
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("prefix")] public string? Prefix { get; set; }
    [JsonPropertyName("event")] public string? Event { get; set; }
    [JsonPropertyName("value")] public double? Value { get; set; }
    [JsonPropertyName("varType")] public string? VarType { get; set; }
    [JsonPropertyName("varName")] public string? VarName { get; set; }
    [JsonPropertyName("varAction")] public string? VarAction { get; set; }
    [JsonPropertyName("varValue")] public double? VarValue { get; set; }
    [JsonPropertyName("chord")] public string? Chord { get; set; }
    [JsonPropertyName("command")] public string? Command { get; set; }
    [JsonPropertyName("dataref")] public string? Dataref { get; set; }
    [JsonPropertyName("aircraftId")] public string? AircraftId { get; set; }
    [JsonPropertyName("commandId")] public string? CommandId { get; set; }
    [JsonPropertyName("commandName")] public string? CommandName { get; set; }
    /// <summary>
    /// PressValue, like every number in this class, is nullable, so an unset value is not confused
    /// with 0.
    /// </summary>
    [JsonPropertyName("pressValue")] public double? PressValue { get; set; }
    [JsonPropertyName("flagName")] public string? FlagName { get; set; }
    [JsonPropertyName("flagAction")] public string? FlagAction { get; set; }
    [JsonPropertyName("hcVarName")] public string? HcVarName { get; set; }
    [JsonPropertyName("hcVarAction")] public string? HcVarAction { get; set; }
    /// <summary>
    /// HcVarValue, HcVarMin and HcVarMax are three independent nullable numbers, and nothing in
    /// this class relates them to each other.
    /// </summary>
    [JsonPropertyName("hcVarValue")] public double? HcVarValue { get; set; }
    [JsonPropertyName("hcVarMin")] public double? HcVarMin { get; set; }
    [JsonPropertyName("hcVarMax")] public double? HcVarMax { get; set; }
}

public sealed class StreamDeckConditionalBranch
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    /// <summary>
    /// IsDefault is a plain bool, so a branch saved without it reads back as not default. ShowName
    /// is a bool?, so an absent value and false stay distinguishable.
    /// </summary>
    [JsonPropertyName("isDefault")] public bool IsDefault { get; set; }
    [JsonPropertyName("showName")] public bool? ShowName { get; set; }
    /// <summary>
    /// Conditions can arrive as null or as an empty list, and code that reads branches has to
    /// accept both.
    /// </summary>
    [JsonPropertyName("conditions")] public List<StreamDeckCondition>? Conditions { get; set; }
    [JsonPropertyName("conditionLogic")] public string? ConditionLogic { get; set; }

    // dial rotation action plan, reapplied when this branch wins
    [JsonPropertyName("rotationMode")] public string? RotationMode { get; set; }
    [JsonPropertyName("simVar")] public string? SimVar { get; set; }
    [JsonPropertyName("simVarUnits")] public string? SimVarUnits { get; set; }
    [JsonPropertyName("increment")] public double? Increment { get; set; }
    [JsonPropertyName("fineIncrement")] public double? FineIncrement { get; set; }
    /// <summary>
    /// MinValue and MaxValue are separate nullable bounds, so a plan may set one, both or neither.
    /// </summary>
    [JsonPropertyName("minValue")] public double? MinValue { get; set; }
    [JsonPropertyName("maxValue")] public double? MaxValue { get; set; }
    [JsonPropertyName("wrapAround")] public bool? WrapAround { get; set; }
    [JsonPropertyName("cwAction")] public StreamDeckActionSpec? CwAction { get; set; }
    [JsonPropertyName("ccwAction")] public StreamDeckActionSpec? CcwAction { get; set; }

    [JsonPropertyName("pressAction")] public StreamDeckActionSpec? PressAction { get; set; }
    [JsonPropertyName("touchAction")] public StreamDeckActionSpec? TouchAction { get; set; }

    // alternative rotation action plan
    [JsonPropertyName("altRotationMode")] public string? AltRotationMode { get; set; }
    /// <summary>
    /// Each alt property mirrors a primary rotation property one for one, with an alt prefix on
    /// both the C# and the JSON name.
    /// </summary>
    [JsonPropertyName("altSimVar")] public string? AltSimVar { get; set; }
    [JsonPropertyName("altSimVarUnits")] public string? AltSimVarUnits { get; set; }
    [JsonPropertyName("altIncrement")] public double? AltIncrement { get; set; }
    [JsonPropertyName("altFineIncrement")] public double? AltFineIncrement { get; set; }
    [JsonPropertyName("altMinValue")] public double? AltMinValue { get; set; }
    [JsonPropertyName("altMaxValue")] public double? AltMaxValue { get; set; }
    [JsonPropertyName("altWrapAround")] public bool? AltWrapAround { get; set; }
    [JsonPropertyName("altCwAction")] public StreamDeckActionSpec? AltCwAction { get; set; }
    [JsonPropertyName("altCcwAction")] public StreamDeckActionSpec? AltCcwAction { get; set; }

    // key title/LCD read plan, reapplied when this branch wins
    [JsonPropertyName("displaySlots")] public List<StreamDeckLcdSlot>? DisplaySlots { get; set; }
}
