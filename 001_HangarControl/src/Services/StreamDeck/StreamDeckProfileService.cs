/*
 * Defines the JSON shape of one deck key's settings, plus the rule, stacked-variable and LCD-slot
 * entries that the key carries in lists. StreamDeckKeyConfig holds optional fields for every
 * action kind side by side, so one object can describe a key's press, an encoder's two rotation
 * modes and a touch action together. Only the fields a given key uses need values. The class has
 * no behavior beyond Clone, which round-trips the object through JSON with the shared WireJson
 * options. The nested classes are plain property bags with no logic of their own.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// Plain config class for one Stream Deck key. Every property carries
    /// an explicit <c>[JsonPropertyName]</c>, and serialization skips null
    /// properties so absent keys stay absent rather than landing as <c>null</c>.
    /// </summary>
    public sealed class StreamDeckKeyConfig
    {
        // Common (every type)
        [JsonPropertyName("keyIndex")] public int KeyIndex { get; set; }
        /// <summary>
        /// Column and Row, like KeyIndex above, are non-nullable ints, so WhenWritingNull never
        /// drops them. A key that never had them set still writes 0 for each.
        /// </summary>
        [JsonPropertyName("column")] public int Column { get; set; }
        [JsonPropertyName("row")] public int Row { get; set; }
        /// <summary>
        /// IsEncoder is a plain bool, so it is always written, false included. The bool? flags
        /// further down behave differently, because a null value leaves their JSON key out
        /// entirely.
        /// </summary>
        [JsonPropertyName("isEncoder")] public bool IsEncoder { get; set; }
        /// <summary>
        /// Title, like every string here without an initializer, starts as null and is omitted from
        /// WireJson output until something assigns it.
        /// </summary>
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("iconId")] public string? IconId { get; set; }
        [JsonPropertyName("iconIdOff")] public string? IconIdOff { get; set; }
        // Per-key icon geometry override.
        [JsonPropertyName("iconWidth")] public double? IconWidth { get; set; }
        /// <summary>
        /// Each geometry override is nullable, so null (no override) and 0 (an explicit zero) stay
        /// distinct. Null is omitted from output while 0 is written, so callers testing for "unset"
        /// must compare against null, not 0.
        /// </summary>
        [JsonPropertyName("iconHeight")] public double? IconHeight { get; set; }
        [JsonPropertyName("iconX")] public double? IconX { get; set; }
        [JsonPropertyName("iconY")] public double? IconY { get; set; }

        // Button border overlay. One boolean per edge; borderColor is hex.
        [JsonPropertyName("borderTop")] public bool? BorderTop { get; set; }
        /// <summary>
        /// Each edge flag is bool? rather than bool, which gives three states on the wire. Null
        /// omits the key, false writes false, and true writes true.
        /// </summary>
        [JsonPropertyName("borderBottom")] public bool? BorderBottom { get; set; }
        [JsonPropertyName("borderLeft")] public bool? BorderLeft { get; set; }
        [JsonPropertyName("borderRight")] public bool? BorderRight { get; set; }
        /// <summary>
        /// BorderColor is stored as free text; this class does not parse or check the hex string.
        /// </summary>
        [JsonPropertyName("borderColor")] public string? BorderColor { get; set; }
        /// <summary>
        /// BorderWidth and BorderInset are nullable doubles with no range applied here. A negative
        /// value is stored and serialized as given.
        /// </summary>
        [JsonPropertyName("borderWidth")] public double? BorderWidth { get; set; }
        [JsonPropertyName("borderInset")] public double? BorderInset { get; set; }

        // Label overlay with separate on / off texts and colors.
        [JsonPropertyName("labelOnText")] public string? LabelOnText { get; set; }
        /// <summary>
        /// LabelOffText sits beside LabelOnText; either may be null independently, and only the
        /// non-null one reaches JSON.
        /// </summary>
        [JsonPropertyName("labelOffText")] public string? LabelOffText { get; set; }
        [JsonPropertyName("labelFont")] public string? LabelFont { get; set; }
        [JsonPropertyName("labelFontSize")] public double? LabelFontSize { get; set; }
        [JsonPropertyName("labelFontWeight")] public string? LabelFontWeight { get; set; }
        /// <summary>
        /// LabelColor coexists with LabelOnColor and LabelOffColor below. This class holds no rule
        /// for which one wins when several are set.
        /// </summary>
        [JsonPropertyName("labelColor")] public string? LabelColor { get; set; }
        [JsonPropertyName("labelOnColor")] public string? LabelOnColor { get; set; }
        [JsonPropertyName("labelOffColor")] public string? LabelOffColor { get; set; }
        /// <summary>
        /// LabelPosition is a free string, while LabelX and LabelY are numeric offsets. Both kinds
        /// can be stored at once.
        /// </summary>
        [JsonPropertyName("labelPosition")] public string? LabelPosition { get; set; }
        [JsonPropertyName("labelX")] public double? LabelX { get; set; }
        [JsonPropertyName("labelY")] public double? LabelY { get; set; }
        /// <summary>
        /// ValueAliases is kept as one unparsed string here, with the same text shape as
        /// StreamDeckStackVar.ValueAliases.
        /// </summary>
        [JsonPropertyName("valueAliases")] public string? ValueAliases { get; set; }

        // Optional display prefix/suffix.
        [JsonPropertyName("prefix")] public string? Prefix { get; set; }
        /// <summary>
        /// Suffix pairs with Prefix above; both are optional and independent.
        /// </summary>
        [JsonPropertyName("suffix")] public string? Suffix { get; set; }

        // Stateful button: how the deck should update its visual state.
        [JsonPropertyName("stateMode")] public string? StateMode { get; set; }
        /// <summary>
        /// StateSimVar and StateSimVarUnits are stored as separate strings. Setting one does not
        /// set or require the other.
        /// </summary>
        [JsonPropertyName("stateSimVar")] public string? StateSimVar { get; set; }
        [JsonPropertyName("stateSimVarUnits")] public string? StateSimVarUnits { get; set; }
        /// <summary>
        /// StateThreshold and StateThresholdMax are both optional, and the class imposes no
        /// ordering between them. A max below the threshold is stored exactly as given.
        /// </summary>
        [JsonPropertyName("stateThreshold")] public double? StateThreshold { get; set; }
        [JsonPropertyName("stateThresholdMax")] public double? StateThresholdMax { get; set; }
        /// <summary>
        /// StateSource is free text stored as given. StateArgId and StateExportKey beside it are
        /// strings as well, not numbers.
        /// </summary>
        [JsonPropertyName("stateSource")] public string? StateSource { get; set; }
        [JsonPropertyName("stateArgId")] public string? StateArgId { get; set; }
        [JsonPropertyName("stateExportKey")] public string? StateExportKey { get; set; }
        /// <summary>
        /// A null StateRules list is omitted from output, but an empty list is not null and is
        /// written as []. Clone therefore preserves the difference between "no rules" and "zero
        /// rules".
        /// </summary>
        [JsonPropertyName("stateRules")] public List<StreamDeckStateRule>? StateRules { get; set; }

        /// <summary>Stackable multi-variable overlay on a key.</summary>
        [JsonPropertyName("stackVars")] public List<StreamDeckStackVar>? StackVars { get; set; }

        /// <summary>LCD-only multi-slot overlay.</summary>
        [JsonPropertyName("slots")] public List<StreamDeckLcdSlot>? Slots { get; set; }

        /// <summary>SimConnect event executed on key/encoder press.</summary>
        [JsonPropertyName("simconnectEvent")] public string? SimconnectEvent { get; set; }
        /// <summary>
        /// EventPrefix is stored apart from SimconnectEvent; nothing here joins the two strings.
        /// </summary>
        [JsonPropertyName("eventPrefix")] public string? EventPrefix { get; set; }
        /// <summary>
        /// SimconnectValue is optional; null leaves the key out rather than writing 0.
        /// </summary>
        [JsonPropertyName("simconnectValue")] public double? SimconnectValue { get; set; }

        /// <summary>Momentary semantics: a value on press and a release value on release.</summary>
        [JsonPropertyName("momentary")] public bool? Momentary { get; set; }
        /// <summary>
        /// ReleaseValue is independent of Momentary. Either can be set without the other, and each
        /// is omitted when null.
        /// </summary>
        [JsonPropertyName("releaseValue")] public double? ReleaseValue { get; set; }

        /// <summary>Variable action: set / change a named simulator variable.</summary>
        [JsonPropertyName("varType")] public string? VarType { get; set; }
        /// <summary>
        /// VarType, VarName, VarAction and VarUnits are free strings. Only VarValue is numeric.
        /// </summary>
        [JsonPropertyName("varName")] public string? VarName { get; set; }
        [JsonPropertyName("varAction")] public string? VarAction { get; set; }
        /// <summary>
        /// VarValue stays null unless assigned, so a key with no value set writes nothing rather
        /// than 0.
        /// </summary>
        [JsonPropertyName("varValue")] public double? VarValue { get; set; }
        [JsonPropertyName("varUnits")] public string? VarUnits { get; set; }

        /// <summary>Keyboard chord action.</summary>
        [JsonPropertyName("keyboardChord")] public string? KeyboardChord { get; set; }

        /// <summary>X-Plane command action.</summary>
        [JsonPropertyName("xplaneCommand")] public string? XplaneCommand { get; set; }

        /// <summary>X-Plane DataRef set action.</summary>
        [JsonPropertyName("xplaneDataRef")] public string? XplaneDataRef { get; set; }

        /// <summary>Value to send for the DataRef action.</summary>
        [JsonPropertyName("datarefValue")] public double? DatarefValue { get; set; }

        /// <summary>Flag name + optional action override.</summary>
        [JsonPropertyName("flagName")] public string? FlagName { get; set; }
        /// <summary>
        /// FlagAction is optional next to FlagName, and each is serialized only when non-null.
        /// </summary>
        [JsonPropertyName("flagAction")] public string? FlagAction { get; set; }

        /// <summary>Conditional keys: multiple conditions + logic + branches.</summary>
        [JsonPropertyName("conditions")] public List<StreamDeckCondition>? Conditions { get; set; }
        /// <summary>Conditions JOIN mode.</summary>
        [JsonPropertyName("conditionLogic")] public string? ConditionLogic { get; set; }
        /// <summary>True-branch action object.</summary>
        [JsonPropertyName("trueAction")] public StreamDeckActionSpec? TrueAction { get; set; }
        /// <summary>False-branch action object (optional).</summary>
        [JsonPropertyName("falseAction")] public StreamDeckActionSpec? FalseAction { get; set; }

        /// <summary>DCS World command action.</summary>
        [JsonPropertyName("aircraftId")] public string? AircraftId { get; set; }
        /// <summary>
        /// CommandId is a string, not a number, so a JSON number token for "commandId" fails to
        /// deserialize under these default options.
        /// </summary>
        [JsonPropertyName("commandId")] public string? CommandId { get; set; }
        /// <summary>
        /// CommandName is stored alongside CommandId, and neither property is derived from the
        /// other.
        /// </summary>
        [JsonPropertyName("commandName")] public string? CommandName { get; set; }

        /// <summary>Source layer for the command action.</summary>
        [JsonPropertyName("commandSource")] public string? CommandSource { get; set; }
        /// <summary>Per-key press semantic for DCS button commands.</summary>
        [JsonPropertyName("dcsButtonMode")] public string? DcsButtonMode { get; set; }
        /// <summary>
        /// PressValue and DcsOffValue are optional doubles; null on either omits its key.
        /// </summary>
        [JsonPropertyName("pressValue")] public double? PressValue { get; set; }
        [JsonPropertyName("dcsOffValue")] public double? DcsOffValue { get; set; }
        /// <summary>Optional DCS command id sent on release.</summary>
        [JsonPropertyName("releaseCommandId")] public string? ReleaseCommandId { get; set; }
        /// <summary>
        /// IcommandName and IcommandRelease are plain strings kept as given, with IcommandRelease
        /// omitted when null.
        /// </summary>
        [JsonPropertyName("icommandName")] public string? IcommandName { get; set; }
        [JsonPropertyName("icommandRelease")] public string? IcommandRelease { get; set; }

        /// <summary>STEP kind: direction through stepValues.</summary>
        [JsonPropertyName("stepDirection")] public string? StepDirection { get; set; }
        /// <summary>STEP kind: comma-separated ordered list of values the key cycles through.</summary>
        [JsonPropertyName("stepValues")] public string? StepValues { get; set; }
        /// <summary>STEP kind: whether stepping wraps at the ends.</summary>
        [JsonPropertyName("stepWrap")] public string? StepWrap { get; set; }

        /// <summary>Virtual beep settings.</summary>
        [JsonPropertyName("soundEnabled")] public bool? SoundEnabled { get; set; }
        /// <summary>
        /// BeepCount, Frequency, BeepDuration and BeepGap are int? with no bounds applied here. A
        /// JSON fraction such as 1.5 fails to deserialize into them under these options.
        /// </summary>
        [JsonPropertyName("beepCount")] public int? BeepCount { get; set; }
        [JsonPropertyName("frequency")] public int? Frequency { get; set; }
        [JsonPropertyName("beepDuration")] public int? BeepDuration { get; set; }
        [JsonPropertyName("beepGap")] public int? BeepGap { get; set; }
        /// <summary>
        /// PlayBeepOnPress is a separate bool? from SoundEnabled, and each can be null, false or
        /// true on its own.
        /// </summary>
        [JsonPropertyName("playBeepOnPress")] public bool? PlayBeepOnPress { get; set; }

        /// <summary>What the key / encoder press does.</summary>
        [JsonPropertyName("pressAction")] public string? PressAction { get; set; }
        /// <summary>
        /// PressEvent and PressChord are stored independently of PressAction; all three may be set
        /// at once.
        /// </summary>
        [JsonPropertyName("pressEvent")] public string? PressEvent { get; set; }
        [JsonPropertyName("pressChord")] public string? PressChord { get; set; }

        /// <summary>
        /// DcsAircraftId, DcsCommandId and DcsPressValue are separate properties from AircraftId,
        /// CommandId and PressValue above. The two sets are never copied into each other here.
        /// </summary>
        [JsonPropertyName("dcsAircraftId")] public string? DcsAircraftId { get; set; }
        [JsonPropertyName("dcsCommandId")] public string? DcsCommandId { get; set; }
        [JsonPropertyName("dcsPressValue")] public double? DcsPressValue { get; set; }

        /// <summary>
        /// SimVar and SimVarUnits are independent optional strings.
        /// </summary>
        [JsonPropertyName("simVar")] public string? SimVar { get; set; }
        [JsonPropertyName("simVarUnits")] public string? SimVarUnits { get; set; }

        /// <summary>
        /// DisplayLabel and DisplayFormat are stored as free text without validation.
        /// </summary>
        [JsonPropertyName("displayLabel")] public string? DisplayLabel { get; set; }
        [JsonPropertyName("displayFormat")] public string? DisplayFormat { get; set; }
        /// <summary>
        /// Decimals here is a string, whereas StreamDeckStackVar.Decimals and
        /// StreamDeckLcdSlot.Decimals are int?. With these options, a JSON number such as 2 cannot
        /// load into this property, which needs "2", and a quoted "2" cannot load into the int?
        /// ones.
        /// </summary>
        [JsonPropertyName("decimals")] public string? Decimals { get; set; }

        /// <summary>Encoder rotation mode and its settings.</summary>
        [JsonPropertyName("encoderMode")] public string? EncoderMode { get; set; }
        /// <summary>
        /// EncoderSimVar and EncoderSimVarUnits are separate from SimVar and SimVarUnits, so the
        /// encoder can target a different variable than the display.
        /// </summary>
        [JsonPropertyName("encoderSimVar")] public string? EncoderSimVar { get; set; }
        [JsonPropertyName("encoderSimVarUnits")] public string? EncoderSimVarUnits { get; set; }
        /// <summary>
        /// EncoderIncrement and EncoderFineIncrement are both optional. Nothing here enforces a
        /// relation between them or a sign on either.
        /// </summary>
        [JsonPropertyName("encoderIncrement")] public double? EncoderIncrement { get; set; }
        [JsonPropertyName("encoderFineIncrement")] public double? EncoderFineIncrement { get; set; }
        /// <summary>Per-direction action objects on the encoder.</summary>
        [JsonPropertyName("cwAction")] public StreamDeckActionSpec? CwAction { get; set; }
        /// <summary>
        /// CcwAction is independent of CwAction; one direction can carry an action while the other
        /// is null and omitted.
        /// </summary>
        [JsonPropertyName("ccwAction")] public StreamDeckActionSpec? CcwAction { get; set; }
        /// <summary>
        /// EncoderZoneOverride is bool?, so null, false and true are three different serialized
        /// states.
        /// </summary>
        [JsonPropertyName("encoderZoneOverride")] public bool? EncoderZoneOverride { get; set; }
        /// <summary>
        /// AccelerationSensitivity is a string, unlike the numeric increments.
        /// </summary>
        [JsonPropertyName("accelerationSensitivity")] public string? AccelerationSensitivity { get; set; }

        /// <summary>Alt encoder mode, same shape as the primary encoder.</summary>
        [JsonPropertyName("altEncoderMode")] public string? AltEncoderMode { get; set; }
        /// <summary>
        /// The alt encoder's variable and units are stored apart from the primary encoder's fields,
        /// and nothing here falls back from one set to the other.
        /// </summary>
        [JsonPropertyName("altEncoderSimVar")] public string? AltEncoderSimVar { get; set; }
        [JsonPropertyName("altEncoderSimVarUnits")] public string? AltEncoderSimVarUnits { get; set; }
        /// <summary>
        /// AltEncoderIncrement and AltEncoderFineIncrement mirror the primary increments, with the
        /// same optional, unchecked values.
        /// </summary>
        [JsonPropertyName("altEncoderIncrement")] public double? AltEncoderIncrement { get; set; }
        [JsonPropertyName("altEncoderFineIncrement")] public double? AltEncoderFineIncrement { get; set; }
        /// <summary>
        /// Per-direction action objects on the alt encoder, mirroring the
        /// primary <see cref="CwAction"/> / <see cref="CcwAction"/>.
        /// </summary>
        [JsonPropertyName("altCwAction")] public StreamDeckActionSpec? AltCwAction { get; set; }
        /// <summary>
        /// AltCcwAction, like AltCwAction, is a distinct StreamDeckActionSpec instance. Clone gives
        /// the copy its own objects for both.
        /// </summary>
        [JsonPropertyName("altCcwAction")] public StreamDeckActionSpec? AltCcwAction { get; set; }
        [JsonPropertyName("altEncoderZoneOverride")] public bool? AltEncoderZoneOverride { get; set; }
        /// <summary>
        /// AltEncoderPressEvent and AltEncoderPressValue are kept apart from EncoderPressEvent and
        /// EncoderPressValue below.
        /// </summary>
        [JsonPropertyName("altEncoderPressEvent")] public string? AltEncoderPressEvent { get; set; }
        [JsonPropertyName("altEncoderPressValue")] public double? AltEncoderPressValue { get; set; }
        /// <summary>Encoder press action.</summary>
        [JsonPropertyName("pressMode")] public string? PressMode { get; set; }
        /// <summary>
        /// PressVJoyDevice and PressVJoyButton are int?; null omits them, while 0 is written as a
        /// real value.
        /// </summary>
        [JsonPropertyName("pressVJoyDevice")] public int? PressVJoyDevice { get; set; }
        [JsonPropertyName("pressVJoyButton")] public int? PressVJoyButton { get; set; }
        /// <summary>
        /// EncoderPressEvent and EncoderPressValue are stored beside PressMode without any link
        /// enforced between them.
        /// </summary>
        [JsonPropertyName("encoderPressEvent")] public string? EncoderPressEvent { get; set; }
        [JsonPropertyName("encoderPressValue")] public double? EncoderPressValue { get; set; }
        /// <summary>
        /// DoubleTapEnabled is bool?, so unset differs from false in the output.
        /// </summary>
        [JsonPropertyName("doubleTapEnabled")] public bool? DoubleTapEnabled { get; set; }

        /// <summary>
        /// The press-target command fields are a separate group from the rotation targets and the
        /// touch targets below. Each group is filled and serialized on its own.
        /// </summary>
        [JsonPropertyName("pressDcsAircraftId")] public string? PressDcsAircraftId { get; set; }
        [JsonPropertyName("pressDcsCommandId")] public string? PressDcsCommandId { get; set; }
        [JsonPropertyName("pressDcsCommandName")] public string? PressDcsCommandName { get; set; }
        [JsonPropertyName("pressDcsValue")] public double? PressDcsValue { get; set; }
        /// <summary>
        /// PressDcsButtonMode is free text.
        /// </summary>
        [JsonPropertyName("pressDcsButtonMode")] public string? PressDcsButtonMode { get; set; }

        /// <summary>Encoder rotation targets for DCS commands.</summary>
        [JsonPropertyName("dcsCwAircraftId")] public string? DcsCwAircraftId { get; set; }
        /// <summary>
        /// The clockwise target fields are independent of the counter-clockwise ones from
        /// DcsCcwAircraftId onward; either direction may be empty.
        /// </summary>
        [JsonPropertyName("dcsCwCommandId")] public string? DcsCwCommandId { get; set; }
        [JsonPropertyName("dcsCwCommandName")] public string? DcsCwCommandName { get; set; }
        /// <summary>
        /// DcsCwValue and DcsCcwValue are optional doubles, omitted when null.
        /// </summary>
        [JsonPropertyName("dcsCwValue")] public double? DcsCwValue { get; set; }
        [JsonPropertyName("dcsCcwAircraftId")] public string? DcsCcwAircraftId { get; set; }
        [JsonPropertyName("dcsCcwCommandId")] public string? DcsCcwCommandId { get; set; }
        [JsonPropertyName("dcsCcwCommandName")] public string? DcsCcwCommandName { get; set; }
        [JsonPropertyName("dcsCcwValue")] public double? DcsCcwValue { get; set; }

        // DCS Axis action
        [JsonPropertyName("dcsAxisAircraftId")] public string? DcsAxisAircraftId { get; set; }
        /// <summary>
        /// DcsAxisId is a string identifier, with DcsAxisName stored beside it.
        /// </summary>
        [JsonPropertyName("dcsAxisId")] public string? DcsAxisId { get; set; }
        [JsonPropertyName("dcsAxisName")] public string? DcsAxisName { get; set; }
        /// <summary>
        /// DcsAxisMin, DcsAxisMax, DcsAxisStep and DcsAxisStart are independent nullable doubles.
        /// No ordering (min below max) and no range for the start value are enforced by this class.
        /// </summary>
        [JsonPropertyName("dcsAxisMin")] public double? DcsAxisMin { get; set; }
        [JsonPropertyName("dcsAxisMax")] public double? DcsAxisMax { get; set; }
        [JsonPropertyName("dcsAxisStep")] public double? DcsAxisStep { get; set; }
        [JsonPropertyName("dcsAxisStart")] public double? DcsAxisStart { get; set; }
        /// <summary>
        /// DcsAxisWrap is a string, not a bool, so JSON true or false cannot deserialize into it
        /// under these options.
        /// </summary>
        [JsonPropertyName("dcsAxisWrap")] public string? DcsAxisWrap { get; set; }

        // DCS stateful button config
        [JsonPropertyName("dcsStateSource")] public string? DcsStateSource { get; set; }
        /// <summary>
        /// These state fields parallel StateSource, StateArgId, StateExportKey and StateThreshold
        /// above but are separate properties. Neither set is copied into the other here.
        /// </summary>
        [JsonPropertyName("dcsStateArgId")] public string? DcsStateArgId { get; set; }
        [JsonPropertyName("dcsStateExportKey")] public string? DcsStateExportKey { get; set; }
        [JsonPropertyName("dcsStateThreshold")] public double? DcsStateThreshold { get; set; }

        // LCD display customization
        [JsonPropertyName("lcdLabelText")] public string? LcdLabelText { get; set; }
        /// <summary>
        /// ShowLabel is a string rather than a bool, so a JSON boolean for "showLabel" fails to
        /// deserialize under these options.
        /// </summary>
        [JsonPropertyName("showLabel")] public string? ShowLabel { get; set; }
        [JsonPropertyName("font")] public string? Font { get; set; }
        /// <summary>
        /// FontSize is optional. Font, FontColor and FontWeight beside it are unchecked strings.
        /// </summary>
        [JsonPropertyName("fontSize")] public double? FontSize { get; set; }
        [JsonPropertyName("fontColor")] public string? FontColor { get; set; }
        [JsonPropertyName("fontWeight")] public string? FontWeight { get; set; }

        // Touch action
        [JsonPropertyName("touchMode")] public string? TouchMode { get; set; }
        /// <summary>
        /// TouchVJoyDevice and TouchVJoyButton are int?, parallel to the press vJoy pair but stored
        /// separately.
        /// </summary>
        [JsonPropertyName("touchVJoyDevice")] public int? TouchVJoyDevice { get; set; }
        [JsonPropertyName("touchVJoyButton")] public int? TouchVJoyButton { get; set; }
        /// <summary>
        /// TouchEvent and TouchValue are independent optional values.
        /// </summary>
        [JsonPropertyName("touchEvent")] public string? TouchEvent { get; set; }
        [JsonPropertyName("touchValue")] public double? TouchValue { get; set; }
        /// <summary>
        /// The touch command fields form their own group, separate from the press and rotation
        /// groups above.
        /// </summary>
        [JsonPropertyName("touchDcsAircraftId")] public string? TouchDcsAircraftId { get; set; }
        [JsonPropertyName("touchDcsCommandId")] public string? TouchDcsCommandId { get; set; }
        [JsonPropertyName("touchDcsCommandName")] public string? TouchDcsCommandName { get; set; }
        [JsonPropertyName("touchDcsValue")] public double? TouchDcsValue { get; set; }
        [JsonPropertyName("touchDcsButtonMode")] public string? TouchDcsButtonMode { get; set; }

        /// <summary>
        /// HcMode starts as "hcbinding", so it is written on every serialization unless a caller
        /// sets it to null. If HcMode is null when Clone runs, the key is omitted and the copy
        /// comes back holding "hcbinding" from the initializer, not null.
        /// </summary>
        [JsonPropertyName("hcMode")] public string? HcMode { get; set; } = "hcbinding";

        /// <summary>
        /// Advanced mode branch definitions.
        /// </summary>
        [JsonPropertyName("conditionalBranches")] public List<StreamDeckConditionalBranch>? ConditionalBranches { get; set; }
        /// <summary>
        /// BranchSwitchMode is stored as free text beside the ConditionalBranches list.
        /// </summary>
        [JsonPropertyName("branchSwitchMode")] public string? BranchSwitchMode { get; set; }

        // Placeholder background color for the key surface.
        [JsonPropertyName("bgColor")] public string? BgColor { get; set; } = "#000000";

        /// <summary>Encoder minimum bound. Empty = no lower bound.</summary>
        [JsonPropertyName("minValue")] public string? MinValue { get; set; } = "";
        /// <summary>Encoder maximum bound. Empty = no upper bound.</summary>
        [JsonPropertyName("maxValue")] public string? MaxValue { get; set; } = "";
        /// <summary>Encoder wrap flag. "yes" enables wrap; "no" (default) clamps.</summary>
        [JsonPropertyName("wrapAround")] public string? WrapAround { get; set; } = "no";
        /// <summary>Encoder acceleration flag. "yes" enables acceleration; "no" (default) fixed rate.</summary>
        [JsonPropertyName("accelerationEnabled")] public string? AccelerationEnabled { get; set; } = "no";

        /// <summary>Alt min bound. Empty = no lower bound.</summary>
        [JsonPropertyName("altMinValue")] public string? AltMinValue { get; set; } = "";
        /// <summary>Alt max bound. Empty = no upper bound.</summary>
        [JsonPropertyName("altMaxValue")] public string? AltMaxValue { get; set; } = "";
        /// <summary>Alt wrap flag. "yes" enables wrap; "no" (default) clamps.</summary>
        [JsonPropertyName("altWrapAround")] public string? AltWrapAround { get; set; } = "no";

        /// <summary>
        /// Deep clone through a JSON round trip.
        /// </summary>
        public StreamDeckKeyConfig Clone()
        {
            // Serializes with WireJson and reads back with the same options, so every list and
            // nested action object in the copy is a new instance. Initializer properties set to
            // null do not survive: BgColor null is omitted, and the copy gets "#000000". The ??
            // fallback only applies if deserialization yields null, in which case a default
            // instance is returned.
            return JsonSerializer.Deserialize<StreamDeckKeyConfig>(
                       JsonSerializer.Serialize(this, WireJson), WireJson) ?? new StreamDeckKeyConfig();
        }

        /// <summary>
        /// Wire options for (de)serializing a <see cref="StreamDeckKeyConfig"/>:
        /// indented, and every null property omitted.
        /// </summary>
        public static readonly JsonSerializerOptions WireJson = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }

    /// <summary>
    /// One threshold-to-visual-state mapping for a stateful button.
    /// </summary>
    public sealed class StreamDeckStateRule
    {
        /// <summary>
        /// Min and Max are both optional. The class does not require Min to be at most Max, nor
        /// either to be present.
        /// </summary>
        [JsonPropertyName("min")] public double? Min { get; set; }
        [JsonPropertyName("max")] public double? Max { get; set; }
        /// <summary>
        /// IconId, LabelText, LabelColor and BgColor are optional per-rule overrides stored as
        /// given.
        /// </summary>
        [JsonPropertyName("iconId")] public string? IconId { get; set; }
        [JsonPropertyName("labelText")] public string? LabelText { get; set; }
        [JsonPropertyName("labelColor")] public string? LabelColor { get; set; }
        [JsonPropertyName("bgColor")] public string? BgColor { get; set; }
        /// <summary>
        /// IsOn is bool?, so a rule can leave it null, which omits it from output, rather than
        /// defaulting to false.
        /// </summary>
        [JsonPropertyName("isOn")] public bool? IsOn { get; set; }
        /// <summary>
        /// Name is optional free text and nothing here requires it to be unique among rules.
        /// </summary>
        [JsonPropertyName("name")] public string? Name { get; set; }
    }

    /// <summary>
    /// One stackable variable overlay on a key.
    /// </summary>
    public sealed class StreamDeckStackVar
    {
        /// <summary>
        /// SimVar and Units are independent optional strings.
        /// </summary>
        [JsonPropertyName("simVar")] public string? SimVar { get; set; }
        [JsonPropertyName("units")] public string? Units { get; set; }
        /// <summary>Inline label painted before the value</summary>
        [JsonPropertyName("label")] public string? Label { get; set; }
        /// <summary>
        /// Format is free text, and Decimals is int?, so a JSON string like "2" will not load into
        /// it under these options.
        /// </summary>
        [JsonPropertyName("format")] public string? Format { get; set; }
        [JsonPropertyName("decimals")] public int? Decimals { get; set; }
        [JsonPropertyName("font")] public string? Font { get; set; }
        /// <summary>
        /// FontSize, FontWeight and Color are optional per-entry styling with no validation here.
        /// </summary>
        [JsonPropertyName("fontSize")] public double? FontSize { get; set; }
        [JsonPropertyName("fontWeight")] public string? FontWeight { get; set; }
        [JsonPropertyName("color")] public string? Color { get; set; }
        /// <summary>
        /// OffsetY is optional; null omits it, while 0 is written.
        /// </summary>
        [JsonPropertyName("offsetY")] public double? OffsetY { get; set; }
        /// <summary>Optional display prefix/suffix wrapped around the formatted value.</summary>
        [JsonPropertyName("prefix")] public string? Prefix { get; set; }
        /// <summary>
        /// Suffix pairs with Prefix above, and either may be null on its own.
        /// </summary>
        [JsonPropertyName("suffix")] public string? Suffix { get; set; }
        /// <summary>
        /// Friendly text for numeric values: comma-separated
        /// <c>value=label</c> pairs.
        /// </summary>
        [JsonPropertyName("valueAliases")] public string? ValueAliases { get; set; }

        /// <summary>
        /// X and Y are nullable, so an entry can leave its position unset rather than at 0.
        /// </summary>
        [JsonPropertyName("x")] public double? X { get; set; }
        [JsonPropertyName("y")] public double? Y { get; set; }
        /// <summary>
        /// LabelX, LabelY, LabelFontSize and LabelColor style the inline label separately from the
        /// value's own position and color.
        /// </summary>
        [JsonPropertyName("labelX")] public double? LabelX { get; set; }
        [JsonPropertyName("labelY")] public double? LabelY { get; set; }
        [JsonPropertyName("labelFontSize")] public double? LabelFontSize { get; set; }
        [JsonPropertyName("labelColor")] public string? LabelColor { get; set; }
        /// <summary>Per-entry alignment override.</summary>
        [JsonPropertyName("align")] public string? Align { get; set; }
        /// <summary>Inline-label alignment override.</summary>
        [JsonPropertyName("labelAlign")] public string? LabelAlign { get; set; }

        /// <summary>Hide-per-entry toggle.</summary>
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// LCD-only overlay slot with x/y anchors.
    /// </summary>
    public sealed class StreamDeckLcdSlot
    {
        /// <summary>
        /// Slot fields mirror StreamDeckStackVar but lack its OffsetY.
        /// </summary>
        [JsonPropertyName("simVar")] public string? SimVar { get; set; }
        [JsonPropertyName("units")] public string? Units { get; set; }
        /// <summary>Inline label painted before the value</summary>
        [JsonPropertyName("label")] public string? Label { get; set; }
        /// <summary>
        /// Decimals is int? here, matching StreamDeckStackVar and differing from the key-level
        /// string Decimals.
        /// </summary>
        [JsonPropertyName("format")] public string? Format { get; set; }
        [JsonPropertyName("decimals")] public int? Decimals { get; set; }
        [JsonPropertyName("font")] public string? Font { get; set; }
        /// <summary>
        /// FontSize, FontWeight and Color are optional and stored as given.
        /// </summary>
        [JsonPropertyName("fontSize")] public double? FontSize { get; set; }
        [JsonPropertyName("fontWeight")] public string? FontWeight { get; set; }
        [JsonPropertyName("color")] public string? Color { get; set; }
        /// <summary>
        /// X and Y are the slot's position values; null leaves them out of the output.
        /// </summary>
        [JsonPropertyName("x")] public double? X { get; set; }
        [JsonPropertyName("y")] public double? Y { get; set; }
        /// <summary>
        /// LabelFontSize and LabelColor style the label independently of the value's FontSize and
        /// Color.
        /// </summary>
        [JsonPropertyName("labelFontSize")] public double? LabelFontSize { get; set; }
        [JsonPropertyName("labelColor")] public string? LabelColor { get; set; }
        /// <summary>
        /// LabelX and LabelY are optional and stored apart from X and Y.
        /// </summary>
        [JsonPropertyName("labelX")] public double? LabelX { get; set; }
        [JsonPropertyName("labelY")] public double? LabelY { get; set; }
        /// <summary>Friendly-text aliasing — see <see cref="StreamDeckStackVar.ValueAliases"/>.</summary>
        [JsonPropertyName("valueAliases")] public string? ValueAliases { get; set; }
        /// <summary>Optional display prefix/suffix; see <see cref="StreamDeckStackVar.Prefix"/> for shape.</summary>
        [JsonPropertyName("prefix")] public string? Prefix { get; set; }
        /// <summary>
        /// Suffix is optional and independent of Prefix.
        /// </summary>
        [JsonPropertyName("suffix")] public string? Suffix { get; set; }
        /// <summary>Per-slot alignment override.</summary>
        [JsonPropertyName("align")] public string? Align { get; set; }
        /// <summary>Inline-label alignment override.</summary>
        [JsonPropertyName("labelAlign")] public string? LabelAlign { get; set; }

        /// <summary>Hide-per-slot toggle.</summary>
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    }
}
