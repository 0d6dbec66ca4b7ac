/*
 * Tests the binding editor's round trip. DeviceConfigView.BuildStoreBindingFromUnified turns
 * per-press-type editor configs into a stored button binding, which is written and read back
 * through new ButtonBindingStore instances and turned back into editor configs. Some tests then
 * run the result through ActionExecutor or GlobalInputRuntime. The constructor gives every test a
 * fresh temp home, so the stores start empty. The flag and variable runtimes are reached through
 * their Instance singletons, so their state can outlast one test; each test sets the values it
 * asserts on.
 */
using System.Reflection;
using System.Text.Json;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Views;
using HangarControl.Views.ControlBindings;
using Suite.Tests.HangarControl.Core;
using Xunit;
using Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind;

namespace Suite.Tests.HangarControl.Bindings;

/// <summary>
/// What the binding editor hands back, saved the way the device page saves it, read back the way the
/// editor reopens it, and run the way the input runtime runs it.
/// </summary>
[Collection(CoreHome.Name)]
public class EditorBindingTests
{
    /// <summary>
    /// One device id is shared by every test in the class. Bindings on it are told apart by button
    /// index, not by device.
    /// </summary>
    private static readonly Guid Device = Guid.NewGuid();
    /// <summary>
    /// Counter behind the button indexes. It is static, so it keeps counting across the separate
    /// instances xUnit makes for each test.
    /// </summary>
    private static int s_nextButton;

    /// <summary>
    /// xUnit runs this constructor before each test, so each test reads and writes under its own
    /// new temp home.
    /// </summary>
    public EditorBindingTests() => CoreHome.Create();

    /// <summary>The device page's save (editor result → stored binding) and its next open (stored binding → editor).</summary>
    private static (ButtonBindingStore.ButtonBinding Stored, Dictionary<PressType, PressTypeConfig> Back) SaveAndReopen(params PressTypeConfig[] cfgs)
    {
        // Interlocked hands each call a new index starting at 1. A Load on the shared device
        // therefore never returns a binding saved by another call.
        int index = Interlocked.Increment(ref s_nextButton);
        // ToDictionary keys the configs by press type, so two configs with the same press type
        // throw here. null! is passed where an existing binding would go.
        new ButtonBindingStore().Save(Device, DeviceConfigView.BuildStoreBindingFromUnified(index, cfgs.ToDictionary(c => c.PressType), null!));
        // A second store instance does the reading, as the device page's next open would.
        var stored = new ButtonBindingStore().Load(Device, index)!;
        return (stored, DeviceConfigView.BuildUnifiedConfigsFromStore(stored));
    }

    /// <summary>
    /// Maps a press type to the binding's action slot. SinglePress, and any press type not listed,
    /// falls to Short.
    /// </summary>
    private static ButtonBindingStore.ActionSpec? Slot(ButtonBindingStore.ButtonBinding b, PressType p) => p switch
    {
        PressType.LongPress => b.Long, PressType.DoubleTap => b.DoubleTap,
        PressType.Release => b.Release, PressType.Hold => b.Hold, _ => b.Short,
    };

    /// <summary>
    /// One case per stored action kind. The editor's ActionType does not always match the stored
    /// kind by name: SimVar is stored as SimConnect, HcVariable with HcVarAction 1 as
    /// IncrementHcVar, and TouchPanelPage as TouchPanelPageNav. Cases without a PressType keep the
    /// config's default, and the others use LongPress, Hold, DoubleTap and Release, so every slot
    /// Slot maps is written and read.
    /// </summary>
    public static TheoryData<Kind, PressTypeConfig> ActionKinds() => new()
    {
        { Kind.Keyboard, new() { ActionType = ActionType.Keyboard, KeyboardChord = "Ctrl+Shift+G", KeyboardHold = true } },
        { Kind.SimConnect, new() { ActionType = ActionType.SimConnect, PressType = PressType.LongPress, SimConnectEvent = "TOGGLE_MASTER_BATTERY", SimConnectData = "1" } },
        { Kind.SimConnect, new() { ActionType = ActionType.SimVar, PressType = PressType.Hold, SimVarName = "LIGHT_TAXI", SimVarType = 0, SimVarAction = 2, SimVarValue = "0.5" } },
        { Kind.XPlaneCommand, new() { ActionType = ActionType.XPlaneCommand, PressType = PressType.DoubleTap, SimConnectEvent = "sim/lights/beacon_lights_toggle" } },
        { Kind.XPlaneDataRef, new() { ActionType = ActionType.XPlaneDataRef, PressType = PressType.Release, SimConnectEvent = "sim/cockpit/switches/gear_handle_status", SimConnectData = "1" } },
        { Kind.DcsCommand, new() { ActionType = ActionType.DcsCommand, SimConnectEvent = "25:3001", SimConnectData = "1", DcsPulse = false, DcsRelative = true, DcsRelativeMax = 0.8 } },
        { Kind.SetFlag, new() { ActionType = ActionType.SetFlag, FlagName = "GearDown" } },
        { Kind.ClearFlag, new() { ActionType = ActionType.ClearFlag, PressType = PressType.Release, FlagName = "GearDown" } },
        { Kind.ToggleFlag, new() { ActionType = ActionType.ToggleFlag, FlagName = "GearDown" } },
        { Kind.IncrementHcVar, new() { ActionType = ActionType.HcVariable, HcVarName = "Hdg", HcVarAction = 1, HcVarValue = "5", HcVarMin = "0", HcVarMax = "359" } },
        { Kind.ReverseThrust, new() { ActionType = ActionType.ReverseThrust, ReverseThrustProfileJson = "{\"Name\":\"A320\"}" } },
        { Kind.VJoyButton, new() { ActionType = ActionType.VJoyButton, VJoyDeviceId = 2, VJoyButtonNumber = 7 } },
        { Kind.VJoyAxis, new() { ActionType = ActionType.VJoyAxis, VJoyAxisId = 0x31, VJoyAxisValue = 8000 } },
        { Kind.ProgressiveAxis, new() { ActionType = ActionType.ProgressiveAxis, PressType = PressType.Hold, ProgressiveAxisEvent = "AXIS_ELEVATOR_SET", ProgressiveAxisRampMs = 1500, ProgressiveAxisReleaseMode = 1 } },
        { Kind.RunExecutable, new() { ActionType = ActionType.RunExecutable, ExecutablePath = "/bin/true", ExecutableArgs = "-x", ExecutableWindowStyle = 2 } },
        { Kind.SendNetwork, new() { ActionType = ActionType.SendNetwork, NetworkProtocol = 1, NetworkPort = 49000, NetworkPayload = "hello", NetworkAppendNewline = true } },
        { Kind.TouchPanelPageNav, new() { ActionType = ActionType.TouchPanelPage, TouchPanelTargetId = "overhead", TouchPanelPageTarget = 2 } },
        { Kind.TacPadControls, new() { ActionType = ActionType.TacPadControls, TacPadMode = 1 } },
        { Kind.Mouse, new() { ActionType = ActionType.Mouse, PressType = PressType.DoubleTap, MouseAction = ButtonBindingStore.MouseActionKind.ScrollUp } },
    };

    [Theory]
    [MemberData(nameof(ActionKinds))]
    public void EachActionKindIsSavedAndReopensAsTheSameAction(Kind kind, PressTypeConfig cfg)
    {
        var (stored, back) = SaveAndReopen(cfg);

        // The kind is read from the slot for the case's own press type. A config saved into the
        // wrong slot fails here with a null reference on spec.
        var spec = Slot(stored, cfg.PressType);
        Assert.Equal(kind, spec!.Kind);
        Assert.Equal(ActionMode.Single, back[cfg.PressType].ActionMode);
        // Saved again from what the editor shows on reopening, the action is the same.
        Assert.Equal(JsonSerializer.Serialize(spec), JsonSerializer.Serialize(DeviceConfigView.ToActionSpec(back[cfg.PressType])));
    }

    [Fact]
    public void ASequenceAndAGatedToggleReopenStepForStep()
    {
        // Builds the last step the way the step dialog does from a stored SetFlag spec, with 4
        // passed as given. Only its ActionType and Command strings carry into the sequence.
        var flagStep = StepActionEditDialog.SpecToVm(new() { Kind = Kind.SetFlag, FlagName = "Gear" }, 4);
        // Step ActionType values here are strings, not the ActionType enum. The Pause step carries
        // both a display Command and DelayMs, and the DcsCommand step joins its two parts into one
        // Command with '|'.
        var sequence = new PressTypeConfig
        {
            ActionMode = ActionMode.Sequence,
            SequenceSteps = new()
            {
                new() { ActionType = "Keyboard", Command = "Ctrl+A" },
                new() { ActionType = "Pause", Command = "250 ms", DelayMs = 250 },
                new() { ActionType = "DcsCommand", Command = "25:3001|1", HoldMs = 100, DcsPulse = false },
                new() { ActionType = flagStep.ActionType, Command = flagStep.Command },
            },
        };
        // A long-press toggle with separate on and off sequences, gated by one condition that
        // names flag Gear in its Set state.
        var toggle = new PressTypeConfig
        {
            PressType = PressType.LongPress, ActionMode = ActionMode.Toggle,
            ToggleOnSequence = new() { new() { ActionType = "SimConnect", Command = "BEACON_LIGHTS_ON" } },
            ToggleOffSequence = new() { new() { ActionType = "SimConnect", Command = "BEACON_LIGHTS_OFF" } },
            ConditionsEnabled = true, Conditions = new() { new() { Variable = "FLAG:Gear:Set" } },
        };

        // Both configs go into one binding: the sequence into the Short slot and the toggle into
        // the Long slots.
        var (stored, back) = SaveAndReopen(sequence, toggle);

        // Step order is kept, and the Pause step counts as a step of its own kind.
        Assert.Equal(new[] { Kind.Keyboard, Kind.Pause, Kind.DcsCommand, Kind.SetFlag }, stored.ShortSequence!.Select(s => s.Action!.Kind));
        // Converting the reopened steps again must give the same JSON as the stored sequence, so
        // no step field changes on the way through the editor.
        Assert.Equal(JsonSerializer.Serialize(stored.ShortSequence), JsonSerializer.Serialize(DeviceConfigView.SequenceToStore(back[PressType.SinglePress].SequenceSteps!)));
        Assert.Equal("BEACON_LIGHTS_OFF", Assert.Single(stored.LongToggleOffSeq!).Action!.SimEvent);
        // The condition string becomes a structured gate whose flag name is the middle part of the
        // string.
        Assert.Equal("Gear", stored.LongGate!.Flag!.Name);
        var reopened = back[PressType.LongPress];
        Assert.Equal(ActionMode.Toggle, reopened.ActionMode);
        Assert.Equal("BEACON_LIGHTS_ON", Assert.Single(reopened.ToggleOnSequence!).Command);
        Assert.Equal("FLAG:Gear:Set", Assert.Single(reopened.Conditions!).Variable);
    }

    [Fact]
    public void AProgressiveAxisStepWithNoEventIsSavedBackWithNoEvent()
    {
        // A progressive-axis step that has a ramp and a conditional keyboard action but no event,
        // so the step view models handle a partly filled action.
        var steps = new List<ButtonBindingStore.SequenceStep>
        {
            new() { Action = new() { Kind = Kind.ProgressiveAxis, ProgressiveAxisRampMs = 800,
                ConditionalActions = new() { new() { Action = new() { Kind = Kind.Keyboard, KeyboardChord = "G" } } } } },
        };

        // Goes from stored steps to the editor's step view models and back, without touching the
        // store on disk.
        var back = DeviceConfigView.SequenceToStore(DeviceConfigView.ToSequenceStepVms(steps))!;

        Assert.Null(Assert.Single(back).Action!.ProgressiveAxisEvent);
    }

    [Fact]
    public void AConditionFromTheEditorPassesOrFailsAsTheRuntimeReadsIt()
    {
        // Two conditions joined by AND: flag GearLever must be set, and variable Mode must be at
        // least 2.
        var cfg = new PressTypeConfig
        {
            ActionType = ActionType.Keyboard, KeyboardChord = "G", ConditionsEnabled = true,
            Conditions = new()
            {
                new() { Variable = "FLAG:GearLever:Set" },
                new() { Variable = "HC:Mode", Operator = ">=", Value = "2", Logic = "AND" },
            },
        };
        // With conditions enabled, the Short slot holds a single conditional action, and its
        // Condition is the gate the runtime checks.
        var gate = SaveAndReopen(cfg).Stored.Short!.ConditionalActions!.Single().Condition;

        // Trace: flag set and Mode 3 >= 2 passes. Mode 1 fails the comparison. Mode 2 meets >= but
        // the cleared flag fails the AND.
        FlagRuntimeService.Instance.SetFlagState("GearLever", true);
        HcVariableRuntime.Instance.Set("Mode", 3);
        Assert.True(GlobalInputRuntime.PassesGate(gate, Device));
        HcVariableRuntime.Instance.Set("Mode", 1);
        Assert.False(GlobalInputRuntime.PassesGate(gate, Device));
        HcVariableRuntime.Instance.Set("Mode", 2);
        FlagRuntimeService.Instance.SetFlagState("GearLever", false);
        Assert.False(GlobalInputRuntime.PassesGate(gate, Device));
    }

    [Fact]
    public void AKeyActionWithNoKeysIsNotSaved()
    {
        // A chord of only spaces counts as having no keys, so no spec is produced and IsEmpty
        // reports the whole binding as empty.
        var empty = new PressTypeConfig { ActionType = ActionType.Keyboard, KeyboardChord = "  " };
        Assert.Null(DeviceConfigView.ToActionSpec(empty));
        Assert.True(DeviceConfigView.IsEmpty(DeviceConfigView.BuildStoreBindingFromUnified(1, new() { [PressType.SinglePress] = empty }, null!)));
    }

    /// <summary>Runs an action the way the input runtime does once the editor has saved it.</summary>
    private static void Run(PressTypeConfig cfg) => ActionExecutor.Execute(DeviceConfigView.ToActionSpec(cfg)!);

    /// <summary>The store a runtime singleton reads definitions from: its folder was fixed when an earlier test made it.</summary>
    private static T StoreOf<T>(object runtime) =>
        (T)runtime.GetType().GetField("_store", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(runtime)!;

    [Fact]
    public void FlagsAndVariablesFollowTheirRules()
    {
        var flags = FlagRuntimeService.Instance;
        // Flag names match without regard to case: the flag set as Beacon reads back as BEACON.
        Run(new() { ActionType = ActionType.SetFlag, FlagName = "Beacon" });
        Assert.True(flags.GetFlagState("BEACON"));
        // Toggling the flag just set turns it off. A name never set or defined reads false.
        Run(new() { ActionType = ActionType.ToggleFlag, FlagName = "Beacon" });
        Assert.False(flags.GetFlagState("Beacon"));
        Assert.False(flags.GetFlagState("NeverDefined"));

        // A held button sets its flag on press and clears it on release.
        var stick = Guid.NewGuid();
        // The definition is written through the runtime's own store, so ReloadDefinitions reads it
        // from the folder that singleton already uses. Both triggers watch button 3 of the same
        // device in Hold.
        StoreOf<FlagStore>(flags).Save(new FlagStore.FlagDefinition
        {
            Name = "Brake",
            Triggers =
            {
                new() { Type = FlagStore.TriggerType.Hardware, DeviceId = stick, ButtonIndex = 3, PressType = "Hold", Action = "SetOn" },
                new() { Type = FlagStore.TriggerType.Hardware, DeviceId = stick, ButtonIndex = 3, PressType = "Hold", Action = "SetOff" },
            },
        });
        flags.ReloadDefinitions();
        // As the asserts show, the last argument is the pressed state: true applies the SetOn
        // trigger and false applies the SetOff trigger.
        flags.EvaluateHardwareTriggersWithState(stick, 3, "Hold", true);
        Assert.True(flags.GetFlagState("Brake"));
        flags.EvaluateHardwareTriggersWithState(stick, 3, "Hold", false);
        Assert.False(flags.GetFlagState("Brake"));

        // Stepping wraps at the editor's bounds; a variable defined without wrapping stops at its limit.
        var vars = HcVariableRuntime.Instance;
        // With no HcVarAction given, the value is set, so Hdg starts at 300.
        Run(new() { ActionType = ActionType.HcVariable, HcVarName = "Hdg", HcVarValue = "300" });
        // Trace: 300 + 90 = 390 is above the max of 359. The asserted 0 shows it wraps to the
        // minimum, not to 390 - 360 = 30.
        Run(new() { ActionType = ActionType.HcVariable, HcVarName = "Hdg", HcVarAction = 1, HcVarValue = "90", HcVarMin = "0", HcVarMax = "359" });
        Assert.Equal(0, vars.Get("Hdg"));
        // Trace with HcVarAction 2: 0 - 10 falls below the minimum of 0 and wraps to the maximum,
        // 359.
        Run(new() { ActionType = ActionType.HcVariable, HcVarName = "Hdg", HcVarAction = 2, HcVarValue = "10", HcVarMin = "0", HcVarMax = "359" });
        Assert.Equal(359, vars.Get("Hdg"));
        // A stored definition with bounds 0 to 10 and no wrap setting. After the reload, setting
        // 15 gives 10, and adding 4 to 10 stays at 10.
        StoreOf<HcVariableStore>(vars).Save(new HcVariableStore.HcVariableDefinition { Name = "Vol", MinValue = 0, MaxValue = 10 });
        vars.ReloadDefinitions();
        Run(new() { ActionType = ActionType.HcVariable, HcVarName = "Vol", HcVarValue = "15" });
        Assert.Equal(10, vars.Get("Vol"));
        Run(new() { ActionType = ActionType.HcVariable, HcVarName = "Vol", HcVarAction = 1, HcVarValue = "4" });
        Assert.Equal(10, vars.Get("Vol"));

        // A variable nothing defined or set reads 0 and is not created by the read.
        Assert.Equal(0, vars.Get("NoSuchVar"));
        Assert.DoesNotContain("NoSuchVar", vars.GetAllNames());
    }
}
