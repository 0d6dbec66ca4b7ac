/*
 * Holds the binding editor's configuration for each press type, plus the state the window's other
 * partial pieces share. The constructor copies the incoming configurations, or seeds one empty
 * single press, and makes the lowest press type current. It then builds the injected controls and
 * loads that press type into the form. Changing the action mode writes the new mode into the
 * current configuration and swaps the visible panels. Voice phrase edits are kept in memory per
 * press type until CommitVoiceLinks writes them to the voice command store, and the profile's
 * simulator decides which sim-specific action type new actions start with.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.Voice;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// The binding editor's core: what it was opened with, what it hands back, and the small helpers
/// its other pieces call.
/// </summary>
public partial class UnifiedBindingWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Working copy of the configurations, keyed by press type; the form edits the entry picked by
    /// _currentPressType.
    /// </summary>
    private readonly Dictionary<PressType, PressTypeConfig> _pressTypeConfigs;
    private PressType _currentPressType;
    /// <summary>
    /// Set from the constructor's profileId argument.
    /// </summary>
    private readonly Guid _deviceId;
    /// <summary>
    /// Set from the zero-based panelDeviceOrdinal. It is also the button index used to look up
    /// existing voice links and written into new ones.
    /// </summary>
    private readonly int _buttonIndex;
    /// <summary>
    /// While true, CmbActionMode_SelectionChanged ignores changes, so filling the form from a
    /// configuration does not write back into that configuration.
    /// </summary>
    private bool _loadingConfig;
    private bool _updatingPrefix;
    /// <summary>
    /// Lower-cased simulator type of the profile's hanger, or empty when unknown; read by
    /// ForProfileSimulator.
    /// </summary>
    private string _profileSim = "";
    /// <summary>
    /// The name the field was filled with, kept so NameChanged has something to compare against.
    /// </summary>
    private string? _originalName;
    /// <summary>
    /// Scope id written into new voice links. An empty _voiceProfileId hides the voice button and
    /// makes CommitVoiceLinks return at once.
    /// </summary>
    private Guid _voiceStoreId;
    private Guid _voiceProfileId;

    // Built in code: the SimConnect "variable as data" fields, the vJoy panel and the
    // progressive-axis panel.
    private CheckBox? _chkUseVarData;
    private StackPanel? _panelVarData;
    private TextBox? _txtVarDataSource;
    private TextBox? _txtVarDataUnits;
    private TextBox? _txtVarDataOffset;
    private ComboBox? CmbVJoyDevice;
    private ComboBox? CmbVJoyType;
    private TextBox? TxtVJoyButtonNumber;
    private ComboBox? CmbVJoyAxis;
    private TextBox? TxtVJoyAxisValue;
    private StackPanel? _panelVJoyButton;
    private StackPanel? _panelVJoyAxis;
    private StackPanel? _panelProgressiveAxis;
    private TextBlock? _txtProgressiveAxisHoldNote;
    private TextBox? _txtProgressiveAxisEvent;
    private TextBox? _txtProgressiveAxisRampMs;
    private TextBox? _txtProgressiveAxisMaxValue;
    private ComboBox? _cmbProgressiveAxisReleaseMode;
    private StackPanel? _panelRampDown;
    private TextBox? _txtProgressiveAxisRampDownMs;

    /// <summary>Every configured press type, set when Save is pressed.</summary>
    public Dictionary<PressType, PressTypeConfig>? ResultConfigs { get; private set; }
    public bool WasSaved { get; private set; }

    /// <summary>The name typed in the name field (null when left empty).</summary>
    public string? BindingName => string.IsNullOrWhiteSpace(TxtBindingName.Text) ? null : TxtBindingName.Text.Trim();
    /// <summary>
    /// True only while the name field is shown. Both sides are trimmed, and blank counts as null:
    /// an original of " Gear " against a typed "Gear" is not a change, and neither is a blank
    /// original against an empty field.
    /// </summary>
    public bool NameChanged => PanelName.Visibility == Visibility.Visible && BindingName != (string.IsNullOrWhiteSpace(_originalName) ? null : _originalName.Trim());

    public event PropertyChangedEventHandler? PropertyChanged;

    public UnifiedBindingWindow(Guid profileId, int panelDeviceOrdinal, string panelLabel,
        Dictionary<PressType, PressTypeConfig>? existingConfigs)
    {
        InitializeComponent();
        _deviceId = profileId;
        _buttonIndex = panelDeviceOrdinal;
        // The ordinal is zero-based, so ordinal 0 with label "Left" shows "Button 1 • Left".
        TxtHeaderDevice.Text = $"Button {panelDeviceOrdinal + 1} • {panelLabel}";
        for (int i = 0; i < Services.TacPad.TacPadControlsAction.Labels.Length; i++)
            CmbTacPadMode.Items.Add(Services.TacPad.TacPadControlsAction.Labels[i]);

        // A new dictionary, so adding or removing press types leaves the caller's dictionary
        // alone; the PressTypeConfig objects in it are still the caller's instances. A null or
        // empty input becomes one single press with no action.
        _pressTypeConfigs = existingConfigs != null && existingConfigs.Count > 0
            ? new Dictionary<PressType, PressTypeConfig>(existingConfigs)
            : new Dictionary<PressType, PressTypeConfig>
            {
                [PressType.SinglePress] = new PressTypeConfig { PressType = PressType.SinglePress, ActionType = ActionType.None }
            };
        // The current press type is the one with the lowest enum value among the keys.
        _currentPressType = _pressTypeConfigs.Keys.OrderBy(k => (int)k).First();

        // The injected controls must exist before LoadCurrentPressTypeConfig fills the form.
        InjectVarDataControls();
        UpdatePressTypeButtons();
        LoadCurrentPressTypeConfig();
    }

    private void CmbActionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The readonly dictionary is assigned only after InitializeComponent, so selection events
        // raised while the XAML loads find it null and are ignored.
        if (_pressTypeConfigs == null) return;
        UpdateActionPanelVisibility();
    }

    private void CmbActionMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_pressTypeConfigs == null || _loadingConfig || PanelSequence == null) return;
        // SelectedIndex is -1 when nothing is selected; clamping it to 0 maps that to the first
        // ActionMode. The index order must match the enum order.
        var mode = (ActionMode)Math.Max(0, CmbActionMode.SelectedIndex);
        _pressTypeConfigs[_currentPressType].ActionMode = mode;
        PanelSequence.Visibility = mode == ActionMode.Sequence ? Visibility.Visible : Visibility.Collapsed;
        PanelStep.Visibility = mode == ActionMode.Step ? Visibility.Visible : Visibility.Collapsed;
        PanelToggle.Visibility = mode == ActionMode.Toggle ? Visibility.Visible : Visibility.Collapsed;
        PanelBasicAction.Visibility = mode == ActionMode.Single ? Visibility.Visible : Visibility.Collapsed;
        // The hold-repeat options apply only to a Hold press type in Single mode.
        PanelHoldRepeat.Visibility = _currentPressType == PressType.Hold && mode == ActionMode.Single ? Visibility.Visible : Visibility.Collapsed;
        // The grid gets an empty step collection the first time Sequence is chosen; an existing
        // collection is kept.
        if (mode == ActionMode.Sequence && GridSequence.ItemsSource == null)
            GridSequence.ItemsSource = new ObservableCollection<SequenceStepVm>();
        // Toggle mode refills its panel from the current configuration each time it is selected.
        if (mode == ActionMode.Toggle)
            LoadToggleActionsIntoPanel(_pressTypeConfigs[_currentPressType]);
    }

    /// <summary>Shows the name field, filled with the current name.</summary>
    public void ShowNameField(string? currentName, string hint)
    {
        _originalName = currentName;
        TxtBindingName.Text = currentName ?? "";
        TxtBindingNameHint.Text = hint;
        PanelName.Visibility = Visibility.Visible;
    }

    /// <summary>Warns when App Hangar claims this button as a window toggle (its binding then does not fire).</summary>
    public void ShowWindowToggleClaim(Guid deviceId, int buttonIndex)
    {
        try
        {
            var claims = GlobalInputRuntime.Instance.GetWindowToggleClaims(deviceId, buttonIndex);
            // With no claims the warning stays hidden.
            if (claims.Count == 0) return;
            // When the window toggle consumes the button, the text says the binding will not fire;
            // otherwise it only notes the shared use.
            var consumed = GlobalInputRuntime.Instance.IsButtonConsumedByWindowToggle(deviceId, buttonIndex);
            TxtWindowToggleClaim.Text = (consumed
                ? "Claimed by App Hangar as a window toggle: the binding below will not fire.\n"
                : "Also used by App Hangar as a window toggle:\n") + string.Join("\n", claims);
            TxtWindowToggleClaim.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On any failure the warning stays hidden and the editor carries on.
            HangarControl.Diagnostics.Services.HcLog.Trace(nameof(UnifiedBindingWindow), $"[UnifiedBinding] Window toggle claims unavailable: {ex.Message}");
        }
    }

    /// <summary>The binding store and profile the voice phrases of this button belong to.</summary>
    public void UseVoiceLinkTarget(Guid storeDeviceId, Guid profileId, bool isAxis = false)
    {
        _voiceStoreId = storeDeviceId;
        _voiceProfileId = profileId;
        // Recomputes the voice button at once, because the target ids decide whether it is shown.
        UpdateVoiceLinkButton();
    }

    /// <summary>Voice phrases added or taken off per press type in this editor; written on Save.</summary>
    private readonly Dictionary<PressType, (List<string> Pending, List<int> Removed)> _voiceEdits = new();

    /// <summary>The binding slot a voice phrase fires for a press type (Hold has none).</summary>
    private static string? VoiceSlot(PressType pressType) => pressType switch
    {
        PressType.SinglePress => VoiceLinks.Short,
        PressType.LongPress => VoiceLinks.Long,
        PressType.DoubleTap => VoiceLinks.DoubleTap,
        PressType.Release => VoiceLinks.Release,
        _ => null
    };

    private void UpdateVoiceLinkButton()
    {
        // Hold and any other press type without a slot get no voice button.
        var slot = VoiceSlot(_currentPressType);
        BtnVoiceLink.Visibility = _voiceProfileId != Guid.Empty && slot != null ? Visibility.Visible : Visibility.Collapsed;
        if (BtnVoiceLink.Visibility != Visibility.Visible) return;
        // A press type with no edits yields the default tuple, whose lists are both null; the
        // null-conditional operators below handle that.
        _voiceEdits.TryGetValue(_currentPressType, out var edit);
        // Stored links not marked as removed plus phrases still pending. For example, 3 linked, 1
        // removed and 2 pending gives "Voice commands (4)...".
        int count = VoiceLinks.Linked(_voiceProfileId, _voiceStoreId, _buttonIndex, slot!)
            .Count(l => edit.Removed?.Contains(l.Cmd.Index) != true) + (edit.Pending?.Count ?? 0);
        BtnVoiceLink.Content = count == 0 ? "Voice commands..." : $"Voice commands ({count})...";
    }

    private void BtnVoiceLink_Click(object sender, RoutedEventArgs e)
    {
        var slot = VoiceSlot(_currentPressType);
        if (slot == null || _voiceProfileId == Guid.Empty) return;
        _voiceEdits.TryGetValue(_currentPressType, out var edit);
        var existing = VoiceLinks.Linked(_voiceProfileId, _voiceStoreId, _buttonIndex, slot);
        var own = existing.Select(x => x.Cmd.Index).ToHashSet();
        // Phrases already used by other commands in the profile, cleared ones excluded, are passed
        // to the dialog with a label. A command with no link is labelled by its phrase.
        var taken = VoiceCommandStore.ResolveEffective(_voiceProfileId, VoiceRuntime.DeviceGuid)
            .Where(c => !c.Cleared && !own.Contains(c.Index))
            .Select(c => (c.Phrase, c.Link?.Label ?? "Voice command \"" + c.Phrase + "\"")).ToList();
        var dialog = new VoiceLinkDialog(_voiceProfileId, GetPressTypeDisplayName(_currentPressType), TxtHeaderDevice.Text,
            existing, edit.Pending ?? new List<string>(), taken) { Owner = this };
        // Removals from an earlier visit are carried into the dialog, so reopening it shows the
        // same state.
        dialog.RemovedIndexes.AddRange(edit.Removed ?? new List<int>());
        // Cancelling keeps the earlier edits for this press type unchanged.
        if (dialog.ShowDialog() != true) return;
        // Replaces, not merges, this press type's edits with the dialog's final lists.
        _voiceEdits[_currentPressType] = (dialog.PendingPhrases, dialog.RemovedIndexes);
        UpdateVoiceLinkButton();
    }

    /// <summary>Writes the voice phrases edited here: new ones linked to this button's press type, removed ones
    /// deleted (or turned off for this profile when a parent profile has them).</summary>
    private void CommitVoiceLinks()
    {
        if (_voiceProfileId == Guid.Empty || _voiceEdits.Count == 0) return;
        var scope = ScopedIds.ForDevice(_voiceProfileId, VoiceRuntime.DeviceGuid);
        foreach (var (pressType, edit) in _voiceEdits)
        {
            foreach (var index in edit.Removed)
            {
                // A phrase that a parent profile also has is tombstoned in this scope instead of
                // deleted.
                if (VoiceLinks.ParentHasPhrase(_voiceProfileId, index)) VoiceCommandStore.Tombstone(scope, index);
                else VoiceCommandStore.Delete(scope, index);
            }
            // Each pending phrase gets a newly allocated index. VoiceSlot is non-null here because
            // edits are stored only by BtnVoiceLink_Click, which returns early when the slot is
            // null.
            foreach (var phrase in edit.Pending)
                VoiceCommandStore.Upsert(scope, new VoiceCommandStore.VoiceCommand
                {
                    Index = VoiceCommandStore.AllocateIndex(_voiceProfileId, VoiceRuntime.DeviceGuid),
                    Phrase = phrase,
                    Link = new VoiceCommandStore.VoiceLink
                    {
                        ScopeId = _voiceStoreId, ButtonIndex = _buttonIndex, Slot = VoiceSlot(pressType)!,
                        Label = $"{TxtHeaderDevice.Text} ({GetPressTypeDisplayName(pressType)})"
                    }
                });
        }
        // After writing, the voice device is made active for the profile and the profile is
        // reloaded if it is active.
        VoiceLinks.EnsureVoiceDeviceActive(_voiceProfileId);
        VoiceLinks.ReloadIfActive(_voiceProfileId);
    }

    /// <summary>New press types and steps default to the profile's simulator ("msfs", "xplane" or "dcs").</summary>
    public void UseProfileSimulator(Guid profileId)
    {
        try
        {
            var data = new ProfileStore().Load();
            var prof = data.Profiles.FirstOrDefault(p => p.Id == profileId);
            // Profile and hanger are looked up in turn; if either is missing the simulator becomes
            // empty.
            var hanger = prof == null ? null : data.Hangers.FirstOrDefault(h => h.Id == prof.HangerId);
            _profileSim = (hanger?.SimulatorType ?? "").Trim().ToLowerInvariant();
        }
        catch (Exception ex)
        {
            // On failure _profileSim keeps its earlier value, which starts out empty.
            HangarControl.Diagnostics.Services.HcLog.Trace(nameof(UnifiedBindingWindow), $"[UnifiedBinding] Profile simulator unknown: {ex.Message}");
        }
    }

    /// <summary>Turns a sim-specific default into the profile simulator's own kind (SimConnect → X-Plane/DCS command).</summary>
    private ActionType ForProfileSimulator(ActionType type)
    {
        // Only the five sim-specific kinds are remapped; every other type passes through
        // unchanged.
        bool simSpecific = type is ActionType.SimConnect or ActionType.SimVar or ActionType.XPlaneCommand
            or ActionType.XPlaneDataRef or ActionType.DcsCommand;
        if (!simSpecific) return type;
        // X-Plane keeps a DataRef and turns the rest into a command, DCS turns all of them into a
        // DCS command, and MSFS keeps a SimVar and turns the rest into SimConnect. For example,
        // SimVar on an "xplane" profile becomes XPlaneCommand, and an empty or unrecognised
        // simulator leaves the type as it is.
        return _profileSim switch
        {
            "xplane" => type == ActionType.XPlaneDataRef ? type : ActionType.XPlaneCommand,
            "dcs" => ActionType.DcsCommand,
            "msfs" => type is ActionType.SimVar ? type : ActionType.SimConnect,
            _ => type
        };
    }

    /// <summary>The step type a new sequence or step action starts with.</summary>
    private string GetDefaultSequenceActionType() => ForProfileSimulator(ActionType.SimConnect) switch
    {
        ActionType.XPlaneCommand => "XPlaneCommand",
        ActionType.DcsCommand => "DcsCommand",
        _ => "SimConnect"
    };

    private void ForceEnableXPlaneBrowseButtons()
    {
        BtnBrowseXPlaneCommands.IsEnabled = true;
        BtnBrowseXPlaneDataRefs.IsEnabled = true;
    }

    /// <summary>Builds the vJoy fields into PanelVJoy the first time they are needed.</summary>
    private void BuildVJoyPanel()
    {
        // Builds only once, keyed on CmbVJoyType, and only when the XAML panel exists.
        if (CmbVJoyType != null || PanelVJoy == null) return;
        CmbVJoyDevice = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        // List index 0 is "vJoy Device 1", so the device number is the index plus one.
        for (int i = 1; i <= 16; i++) CmbVJoyDevice.Items.Add($"vJoy Device {i}");
        CmbVJoyDevice.SelectedIndex = 0;
        CmbVJoyType = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Items = { "Button", "Axis" }, SelectedIndex = 0 };
        CmbVJoyType.SelectionChanged += (_, _) => UpdateVJoyTypeVisibility();
        TxtVJoyButtonNumber = new TextBox { Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Text = "1" };
        CmbVJoyAxis = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Items = { "X", "Y", "Z", "RX", "RY", "RZ", "Slider", "Dial" }, SelectedIndex = 0 };
        // 16384 is about the middle of the 0-32767 range given in the label.
        TxtVJoyAxisValue = new TextBox { Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Text = "16384" };
        _panelVJoyButton = new StackPanel();
        DialogKit.Row(_panelVJoyButton, "Button number (1-128):", TxtVJoyButtonNumber);
        _panelVJoyAxis = new StackPanel();
        DialogKit.Row(_panelVJoyAxis, "Axis:", CmbVJoyAxis);
        DialogKit.Row(_panelVJoyAxis, "Value (0-32767):", TxtVJoyAxisValue);
        // Device and Output rows come first; the button and axis sub-panels follow, and only one
        // of them is visible at a time.
        DialogKit.Row(PanelVJoy, "Device:", CmbVJoyDevice);
        DialogKit.Row(PanelVJoy, "Output:", CmbVJoyType);
        PanelVJoy.Children.Add(_panelVJoyButton);
        PanelVJoy.Children.Add(_panelVJoyAxis);
        UpdateVJoyTypeVisibility();
    }

    private void UpdateVJoyTypeVisibility()
    {
        if (_panelVJoyButton == null || _panelVJoyAxis == null || CmbVJoyType == null) return;
        // Index 1 is "Axis"; any other index, including none, shows the button panel.
        bool axis = CmbVJoyType.SelectedIndex == 1;
        _panelVJoyButton.Visibility = axis ? Visibility.Collapsed : Visibility.Visible;
        _panelVJoyAxis.Visibility = axis ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Steps are joined with arrows; null or empty gives "(none)".
    /// </summary>
    private static string DescribeSteps(List<ReverseThrustStep>? steps) =>
        steps == null || steps.Count == 0 ? "(none)" : string.Join(" → ", steps.Select(s => s.ToDisplayString()));

    /// <summary>One press type's summary line for the summary list and the clipboard.</summary>
    private static string GetConfigSummary(PressTypeConfig config)
    {
        string text;
        switch (config.ActionMode)
        {
            case ActionMode.Sequence:
                // Each step line has its number, type and friendly command, then its chained
                // actions indented under it.
                var steps = config.SequenceSteps ?? new List<SequenceStepVm>();
                text = $"Sequence ({steps.Count} step(s))" + string.Concat(steps.Select(s =>
                    $"\n  {s.StepNumber}. {s.ActionType}: {LVarActionCodec.ToFriendlyDisplay(s.Command ?? "")}" +
                    (s.DelayMs > 0 && s.ActionType != "Pause" ? $" [after {s.DelayMs}ms]" : "") +
                    FormatChainDetail(s.ChainedActions, "     ")));
                break;
            case ActionMode.Step:
            case ActionMode.Toggle:
                var actions = config.StepActions ?? new List<ButtonBindingStore.ActionSpec>();
                // Toggle labels the first action ON and every later one OFF; Step numbers its
                // actions from 1, e.g. "Step (2 action(s))" followed by "1:" and "2:" lines.
                text = (config.ActionMode == ActionMode.Toggle ? "Toggle" : $"Step ({actions.Count} action(s))") + string.Concat(actions.Select((a, i) =>
                    $"\n  {(config.ActionMode == ActionMode.Toggle ? (i == 0 ? "ON" : "OFF") : (i + 1).ToString())}: {a.ToDisplay()}" + FormatChainDetail(a.ChainedActions, "     ")));
                if (config.ActionMode == ActionMode.Toggle && config.ToggleOnSequence?.Count > 0) text += $"\n  ON: sequence of {config.ToggleOnSequence.Count}";
                if (config.ActionMode == ActionMode.Toggle && config.ToggleOffSequence?.Count > 0) text += $"\n  OFF: sequence of {config.ToggleOffSequence.Count}";
                break;
            default:
                // A None action type is not converted at all. It reads "No action" unless it is
                // multi-conditional, in which case the operation count is shown.
                var spec = config.ActionType == ActionType.None ? null : DeviceConfigView.ToActionSpec(config);
                text = spec == null || spec.Kind == ButtonBindingStore.ActionKind.None
                    ? (config.ActionType == ActionType.MultiConditional ? $"Multi-conditional ({config.MultiConditionalOperations?.Count ?? 0})" : "No action")
                    : spec.ToDisplay() + FormatChainDetail(spec.ChainedActions, "  ");
                break;
        }
        // Conditions print only when enabled and present, each after the first prefixed by its
        // logic, e.g. "only if A > 1 AND B == 0".
        if (config.ConditionsEnabled && config.Conditions?.Count > 0)
            text += "\n  only if " + string.Join(" ", config.Conditions.Select((c, i) => (i > 0 ? c.Logic + " " : "") + $"{c.Variable} {c.Operator} {c.Value}"));
        // Conditional operations are appended whether or not conditions are enabled.
        if (config.ConditionalOperations?.Count > 0)
            text += string.Concat(config.ConditionalOperations.Select(o => "\n  " + o.DisplaySummary));
        return text;
    }
}
