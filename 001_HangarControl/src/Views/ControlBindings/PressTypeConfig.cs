/*
 * Holds the settings for one press type of a button in the binding editor, with a group of fields
 * for each kind of action: keyboard, SimConnect, DCS, vJoy, program launch, network, touch panel,
 * sequences and conditions. It has no logic. Every value is a public property, and those whose
 * default is not zero or null get an initializer.
 */
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// What one press type of a button does, as the binding editor shows and edits it. Defaults
/// match the stored <see cref="ButtonBindingStore.ActionSpec"/> and ButtonBinding.
/// </summary>
public class PressTypeConfig
{
    public PressType PressType { get; set; }
    /// <summary>
    /// A new press type starts as a single SimConnect action.
    /// </summary>
    public ActionType ActionType { get; set; } = ActionType.SimConnect;
    public ActionMode ActionMode { get; set; } = ActionMode.Single;
    public string? Description { get; set; }
    public bool ResetStepIndex { get; set; }

    // Press timing (one set per button; the editor keeps every press type in sync).
    public int ShortPressMaxMs { get; set; } = 500;
    /// <summary>
    /// The defaults leave the span from 500 to 1000 ms between the short-press limit and the
    /// long-press minimum.
    /// </summary>
    public int LongPressMinMs { get; set; } = 1000;
    public int DoubleTapWindowMs { get; set; } = 300;
    public int HoldRepeatMs { get; set; } = 50;

    public string? KeyboardChord { get; set; }
    public bool KeyboardHold { get; set; }

    public string? SimConnectEvent { get; set; }
    public string? SimConnectData { get; set; }
    public string? SimDataSourceVar { get; set; }
    public string? SimDataSourceUnits { get; set; }
    public double SimDataOffset { get; set; }

    public string? SimVarName { get; set; }
    public int SimVarType { get; set; }
    public int SimVarAction { get; set; }
    public string? SimVarValue { get; set; }

    /// <summary>
    /// Pulse is on by default, as in StepActionVm. The relative range defaults to 0 to 1 with
    /// wrapping off.
    /// </summary>
    public bool DcsPulse { get; set; } = true;
    public bool DcsSimTimedHold { get; set; }
    public bool DcsRelative { get; set; }
    public double DcsRelativeMin { get; set; }
    public double DcsRelativeMax { get; set; } = 1;
    public bool DcsRelativeWrap { get; set; }

    public string? FlagName { get; set; }

    public string? HcVarName { get; set; }
    public int HcVarAction { get; set; }
    public string? HcVarValue { get; set; }
    public string? HcVarMin { get; set; }
    public string? HcVarMax { get; set; }

    public string? ReverseThrustProfileJson { get; set; }

    public uint VJoyDeviceId { get; set; } = 1;
    public uint VJoyButtonNumber { get; set; } = 1;
    public ushort VJoyAxisId { get; set; } = 0x30;
    public int VJoyAxisValue { get; set; } = 16384;

    /// <summary>
    /// These have the same defaults as StepActionVm's progressive-axis fields: a 1.0 maximum, a
    /// 2000 ms ramp up, a 1000 ms ramp down and release mode 0.
    /// </summary>
    public string? ProgressiveAxisEvent { get; set; }
    public double ProgressiveAxisMaxValue { get; set; } = 1.0;
    public int ProgressiveAxisRampMs { get; set; } = 2000;
    public int ProgressiveAxisRampDownMs { get; set; } = 1000;
    public int ProgressiveAxisReleaseMode { get; set; }

    public string? ExecutablePath { get; set; }
    public string? ExecutableArgs { get; set; }
    public string? ExecutableWorkingDir { get; set; }
    public int ExecutableWindowStyle { get; set; }

    public int NetworkProtocol { get; set; }
    public string? NetworkHost { get; set; } = "127.0.0.1";
    public int NetworkPort { get; set; }
    public string? NetworkPayload { get; set; }
    public bool NetworkAppendNewline { get; set; }

    public string? TouchPanelTargetId { get; set; }
    public int TouchPanelPageTarget { get; set; } = -1;
    public int TacPadMode { get; set; }
    public ButtonBindingStore.MouseActionKind MouseAction { get; set; }

    /// <summary>
    /// These lists are null by default, so code that reads them must handle null as well as an
    /// empty list.
    /// </summary>
    public List<SequenceStepVm>? SequenceSteps { get; set; }
    public List<ButtonBindingStore.ActionSpec>? StepActions { get; set; }
    public List<SequenceStepVm>? ToggleOnSequence { get; set; }
    public List<SequenceStepVm>? ToggleOffSequence { get; set; }

    public bool ConditionsEnabled { get; set; }
    public List<ConditionVm>? Conditions { get; set; }
    /// <summary>
    /// The logic is stored as text, "AND" by default. The retry defaults fit 60 intervals of 1000
    /// ms into the 60000 ms timeout.
    /// </summary>
    public string ConditionLogic { get; set; } = "AND";
    public int ConditionRetryIntervalMs { get; set; } = 1000;
    public int ConditionRetryTimeoutMs { get; set; } = 60000;
    public List<ConditionalOperationVm>? ConditionalOperations { get; set; }
    public List<ConditionalOperationVm>? MultiConditionalOperations { get; set; }
}
