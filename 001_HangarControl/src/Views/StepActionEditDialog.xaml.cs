/*
 * Edits one step of a multi-step binding in a modal window and returns a new StepActionVm through
 * ResultAction once OK passes validation. The action-type ComboBox drives the flow: LoadStepData
 * selects a type from the incoming step and fills that type's fields, SelectionChanged shows one
 * input panel at a time, and BtnOK_Click reads the visible panel back into a Command string whose
 * format depends on the type. The keyboard, SimConnect, X-Plane and DCS panels come from XAML;
 * every other panel is built in code on first use and inserted after the DCS panel. The static
 * members convert between the flat StepActionVm (ActionType plus a Command that is pipe-separated,
 * vJoy text or packed JSON) and ButtonBindingStore.ActionSpec, so other editors can round-trip
 * steps through VmToSpec and SpecToVm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TacPad;
using HangarControl.Services.TouchPanel;
using HangarControl.Services.VJoy;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.ControlBindings.DCS;
using HangarControl.Views.XPlane;
using static HangarControl.Views.ControlBindings.KeyCaptureWindow;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace HangarControl.Views;

public partial class StepActionEditDialog : Window
{
    /// <summary>
    /// Stays null until BtnOK_Click builds it. A caller should read it only after ShowDialog
    /// returns true, because a failed validation leaves a partly filled instance here while the
    /// window stays open.
    /// </summary>
    public StepActionVm? ResultAction { get; private set; }
    /// <summary>
    /// The step being edited. It is only read: BtnOK_Click copies its StepNumber and ChainDelayMs
    /// unchanged into the result.
    /// </summary>
    private readonly StepActionVm _originalStep;
    /// <summary>
    /// Decides whether HC Variable actions are offered. It is also passed to ChainedActionsDialog,
    /// so chained actions follow the same rule as the step itself.
    /// </summary>
    private bool _allowHcVar;
    /// <summary>
    /// Set when the dialog was opened for a Hold press sequence. It decides whether Progressive
    /// Axis is listed and whether that type's panel carries the warning that the type does nothing
    /// here.
    /// </summary>
    private readonly bool _allowProgressiveAxis;
    /// <summary>
    /// Pulse setting read from a loaded DCS step and copied into ChkDcsPulse. BtnOK_Click reads the
    /// checkbox, not this field.
    /// </summary>
    private bool _dcsPulse = true;
    /// <summary>
    /// Working copy of the step's chained actions. The constructor fills it, the Manage dialog
    /// replaces its contents on OK, and BtnOK_Click copies it into the result, so the caller's list
    /// is not touched before OK.
    /// </summary>
    private readonly List<ButtonBindingStore.ActionSpec> _chainedActions = new();

    // Fixed action-type keys used as Tag on the ComboBox items
    private const string TKeyboard = "Keyboard";
    private const string TSimConnect = "SimConnect";
    private const string TXPlaneCommand = "XPlaneCommand";
    private const string TXPlaneDataRef = "XPlaneDataRef";
    private const string TDcsCommand = "DcsCommand";
    private const string TFlag = "Flag";
    private const string THcVar = "HcVariable";
    private const string TReverseThrust = "ReverseThrust";
    private const string TVJoyButton = "VJoyButton";
    private const string TVJoyAxis = "VJoyAxis";
    private const string TProgressiveAxis = "ProgressiveAxis";
    private const string TRunExecutable = "RunExecutable";
    private const string TSendNetwork = "SendNetwork";
    /// <summary>
    /// The stored value differs from the display label. LoadStepData and VmToSpec also accept
    /// TouchPanelPage for this type, but BtnOK_Click and SpecToVm write TouchPanelPageNav.
    /// </summary>
    private const string TTouchPanelPage = "TouchPanelPageNav";
    private const string TTacPadControls = "TacPadControls";

    /// <summary>
    /// Progressive Axis controls, created by EnsureProgressiveAxisPanel and null until then.
    /// _panelPARampDown is visible only while release mode index 2, Ramp Down, is selected.
    /// </summary>
    private StackPanel? _panelProgressiveAxisStep;
    private TextBox? _txtPAEvent;
    private TextBox? _txtPARampMs;
    private TextBox? _txtPAMaxValue;
    private ComboBox? _cmbPAReleaseMode;
    private TextBox? _txtPARampDownMs;
    private StackPanel? _panelPARampDown;

    /// <summary>
    /// Flag controls. The action combo index maps 0 to Set, 1 to Clear and 2 to Toggle, matching
    /// the SetFlag, ClearFlag and ToggleFlag action types.
    /// </summary>
    private StackPanel? _panelFlagStep;
    private ComboBox? _cmbFlagAction;
    private TextBox? _txtFlagName;

    /// <summary>
    /// vJoy controls shared by the button and axis types. _cmbVJoyType is hidden and only switches
    /// between _panelVJoyButtonRow and _panelVJoyAxisRows.
    /// </summary>
    private StackPanel? _panelVJoyStep;
    private ComboBox? _cmbVJoyType;
    private ComboBox? _cmbVJoyDevice;
    private TextBox? _txtVJoyButton;
    private ComboBox? _cmbVJoyAxis;
    private TextBox? _txtVJoyAxisValue;
    private StackPanel? _panelVJoyButtonRow;
    private StackPanel? _panelVJoyAxisRows;

    /// <summary>
    /// HC Variable controls. Their four text values become the Name|Value|Min|Max command.
    /// </summary>
    private StackPanel? _panelHcVarStep;
    private ComboBox? _cmbHcVarAction;
    private TextBox? _txtHcVarName;
    private TextBox? _txtHcVarValue;
    private TextBox? _txtHcVarMin;
    private TextBox? _txtHcVarMax;

    /// <summary>
    /// Run Program controls. The index of _cmbRunWindow is stored as ExecutableWindowStyle, 0 to 3.
    /// </summary>
    private StackPanel? _panelRunExecutableStep;
    private TextBox? _txtRunPath;
    private TextBox? _txtRunArgs;
    private TextBox? _txtRunWorkDir;
    private ComboBox? _cmbRunWindow;

    /// <summary>
    /// Send Network controls. Protocol index 0 is UDP and 1 is TCP, the same numbers stored in
    /// NetworkProtocol.
    /// </summary>
    private StackPanel? _panelSendNetworkStep;
    private ComboBox? _cmbNetProtocol;
    private TextBox? _txtNetHost;
    private TextBox? _txtNetPort;
    private TextBox? _txtNetPayload;
    private CheckBox? _chkNetNewline;

    /// <summary>
    /// Touch Panel controls. Mode index 0 is Next, 1 is Previous and 2 is Specific; the page number
    /// row is visible only for Specific.
    /// </summary>
    private StackPanel? _panelTouchPanelPageStep;
    private ComboBox? _cmbTouchPanelTarget;
    private ComboBox? _cmbTouchPanelMode;
    private TextBox? _txtTouchPanelPage;
    private StackPanel? _panelTouchPanelPageNumber;

    /// <summary>
    /// Reverse Thrust controls. _reverseProfileJson holds the configured profile as JSON text and
    /// is the only profile state; the status line is redrawn from it.
    /// </summary>
    private StackPanel? _panelReverseThrustStep;
    private TextBlock? _txtReverseStatus;
    private CheckBox? _chkReverseDisengage;
    private string? _reverseProfileJson;

    /// <summary>
    /// TacPad controls. The combo lists TacPadControlsAction.Labels, and its index goes through
    /// TacPadControlsAction.ModeAt when saved.
    /// </summary>
    private StackPanel? _panelTacPadControlsStep;
    private ComboBox? _cmbTacPadMode;

    /// <summary>
    /// Summary text of the Additional Actions row. It stays null when the dialog edits a chain
    /// child, and UpdateChainSummary then does nothing.
    /// </summary>
    private TextBlock? _txtChainSummary;

    /// <summary>
    /// isChainChild suppresses the Additional Actions row, so a chained action cannot open its own
    /// chain editor from here. allowHcVar and allowProgressiveAxis decide which type items are
    /// offered.
    /// </summary>
    public StepActionEditDialog(StepActionVm step, bool allowHcVar = false, bool isChainChild = false,
                                bool allowProgressiveAxis = false)
    {
        InitializeComponent();
        _originalStep = step;
        _allowHcVar = allowHcVar;
        _allowProgressiveAxis = allowProgressiveAxis;
        TxtTitle.Text = $"Edit Step {step.StepNumber} Action";

        // Step action types in a fixed order top to bottom
        AddTypeItem(TKeyboard,        TKeyboard);
        AddTypeItem(TSimConnect,      "SimConnect Event");
        AddTypeItem(TXPlaneCommand,   "X-Plane Command");
        AddTypeItem(TXPlaneDataRef,   "X-Plane DataRef");
        AddTypeItem(TDcsCommand,      "DCS Command");
        AddTypeItem(TFlag,            TFlag);
        // HC Variable is listed when it is allowed or when the step already holds one of the three
        // HcVar types. This lets an existing step be shown and kept even where new ones are not
        // offered.
        if (allowHcVar || IsHcVarStepType(step.ActionType)) AddTypeItem(THcVar,          "HC Variable");
        AddTypeItem(TReverseThrust,   "Reverse Thrust");
        AddTypeItem(TVJoyButton,      "vJoy Button");
        AddTypeItem(TVJoyAxis,        "vJoy Axis");
        // Progressive Axis only works inside a Hold press type sequence. Only offer it when the
        // dialog was built for hold context, or when the existing step already is a Progressive Axis.
        if (allowProgressiveAxis || string.Equals(step.ActionType?.Trim(), TProgressiveAxis, StringComparison.OrdinalIgnoreCase))
            AddTypeItem(TProgressiveAxis, "Progressive Axis");
        AddTypeItem(TRunExecutable,   "Run Program");
        AddTypeItem(TSendNetwork,     "Send Network Message");
        AddTypeItem(TTouchPanelPage,  "Touch Panel Page");
        AddTypeItem(TTacPadControls,  "TacPad Controls");

        // Work from a copy so Cancel leaves the caller's list untouched.
        if (step.ChainedActions != null) _chainedActions.AddRange(step.ChainedActions.Where(a => a != null));
        // Runs after every item is added, because LoadStepData selects by tag and SelectType
        // returns false when no item has the key.
        LoadStepData(step);

        // Built after LoadStepData has run, so the summary counts the copied chain.
        if (!isChainChild) EnsureChainRow();
    }

    // Items are tagged with the action-type key, not the display string.
    private void AddTypeItem(string key, string displayName)
    {
        CmbActionType.Items.Add(new ComboBoxItem { Content = displayName, Tag = key });
    }
    /// <summary>
    /// Tag of the selected item, or empty text when nothing is selected. The type switches compare
    /// against these keys, not against the display names.
    /// </summary>
    private string SelectedTypeKey => (CmbActionType.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
    /// <summary>
    /// Selects the first item whose tag matches the key exactly (ordinal, case-sensitive) and
    /// returns true. When no item has that key, for example Progressive Axis when it was not added,
    /// it returns false and leaves the selection unchanged.
    /// </summary>
    private bool SelectType(string key)
    {
        for (int i = 0; i < CmbActionType.Items.Count; i++)
        {
            if (CmbActionType.Items[i] is ComboBoxItem it
                && string.Equals(it.Tag as string, key, StringComparison.Ordinal))
            {
                CmbActionType.SelectedIndex = i;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Matches the three HC Variable action type names after trimming, ignoring case. The
    /// constructor uses it to keep the HC Variable item for an existing step.
    /// </summary>
    private static bool IsHcVarStepType(string? t) =>
        t != null && (t.Trim().Equals("SetHcVar", StringComparison.OrdinalIgnoreCase) ||
                      t.Trim().Equals("IncrementHcVar", StringComparison.OrdinalIgnoreCase) ||
                      t.Trim().Equals("DecrementHcVar", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps the stored ActionType, trimmed and upper-cased, to a type item and fills that type's
    /// fields from Command. Types with a code-built panel build it first, because their fields are
    /// null until then. A type not listed here, including null, empty, Pause or Unknown, selects
    /// the default type from UI settings and leaves the fields as they are.
    /// </summary>
    private void LoadStepData(StepActionVm step)
    {
        switch (step.ActionType?.Trim().ToUpperInvariant())
        {
            // An empty Command shows the Not Bound text in gray. BtnOK_Click treats that exact
            // text as no binding.
            case "KEYBOARD": SelectType(TKeyboard); TxtKeyboardDisplay.Text = step.Command ?? "Not Bound"; TxtKeyboardDisplay.Foreground = string.IsNullOrWhiteSpace(step.Command) ? Brushes.Gray : Brushes.White; break;
            // The stored Command becomes a combo index through TacPadControlsAction.IndexOf.
            case "TACPADCONTROLS": SelectType(TTacPadControls); EnsureTacPadControlsPanel(); _cmbTacPadMode!.SelectedIndex = TacPadControlsAction.IndexOf(step.Command); break;
            case "SIMCONNECT":
                SelectType(TSimConnect);
                if (!string.IsNullOrWhiteSpace(step.Command))
                {
                    var ec = step.Command;
                    // Encoded LVAR:, AVAR: and BVAR: commands go into the name box whole and leave
                    // the data box empty. Other events split on the pipe, so FOO_SET|5 puts
                    // FOO_SET in the name box and 5 in the data box.
                    if (ec.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
                        ec.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) ||
                        ec.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
                    {
                        TxtSimEventName.Text = ec;
                    }
                    else
                    {
                        var parts = ec.Split('|');
                        TxtSimEventName.Text = parts[0];
                        if (parts.Length > 1) TxtSimEventData.Text = parts[1];
                    }
                }
                break;
            case "XPLANECOMMAND": SelectType(TXPlaneCommand); TxtXPlaneCommand.Text = step.Command ?? ""; break;
            // A DataRef without a value part shows 1 as its value, the same default that
            // BtnClearXPlaneDataRef_Click restores.
            case "XPLANEDATAREF": SelectType(TXPlaneDataRef); if (!string.IsNullOrWhiteSpace(step.Command)) { var p = step.Command.Split('|'); TxtXPlaneDataRef.Text = p[0]; if (p.Length > 1) TxtXPlaneDataRefValue.Text = p[1]; else TxtXPlaneDataRefValue.Text = "1"; } break;
            // DCS commands split Name|Value the same way. The pulse flag comes from the step's
            // DcsPulse property, not from Command.
            case "DCSCOMMAND": SelectType(TDcsCommand); if (!string.IsNullOrWhiteSpace(step.Command)) { var p = step.Command.Split('|'); TxtDcsCommand.Text = p[0]; if (p.Length > 1) TxtDcsValue.Text = p[1]; } _dcsPulse = step.DcsPulse; ChkDcsPulse.IsChecked = _dcsPulse; break;
            // Progressive Axis settings come from dedicated step properties, not from Command. The
            // max value is printed with invariant culture so that the invariant parse in
            // BtnOK_Click reads it back: 0.75 stays 0.75 even under a comma-decimal culture. The
            // ramp-down row is shown only for release mode 2.
            case "PROGRESSIVEAXIS": SelectType(TProgressiveAxis); EnsureProgressiveAxisPanel(); if (_txtPAEvent != null) _txtPAEvent.Text = step.ProgressiveAxisEvent ?? ""; if (_txtPARampMs != null) _txtPARampMs.Text = step.ProgressiveAxisRampMs.ToString(); if (_txtPAMaxValue != null) _txtPAMaxValue.Text = step.ProgressiveAxisMaxValue.ToString(System.Globalization.CultureInfo.InvariantCulture); if (_cmbPAReleaseMode != null) _cmbPAReleaseMode.SelectedIndex = step.ProgressiveAxisReleaseMode; if (_txtPARampDownMs != null) _txtPARampDownMs.Text = step.ProgressiveAxisRampDownMs.ToString(); if (_panelPARampDown != null) _panelPARampDown.Visibility = step.ProgressiveAxisReleaseMode == 2 ? Visibility.Visible : Visibility.Collapsed; break;
            case "SETHCVAR":
            case "INCREMENTHCVAR":
            // All three HcVar types share one panel. LoadHcVarFields picks Set, Increase or
            // Decrease from the type name.
            case "DECREMENTHCVAR": SelectType(THcVar); EnsureHcVarPanel(); LoadHcVarFields(step); break;
            case "TOGGLEFLAG":
            case "SETFLAG":
            case "CLEARFLAG":
                SelectType(TFlag);
                EnsureFlagPanel();
                // step.ActionType cannot be null in this case, because the switch value was
                // derived from it. SETFLAG falls to index 0, Set.
                var actionTypeUpper = step.ActionType.ToUpperInvariant();
                _cmbFlagAction!.SelectedIndex = actionTypeUpper == "CLEARFLAG" ? 1 : actionTypeUpper == "TOGGLEFLAG" ? 2 : 0;
                _txtFlagName!.Text = step.Command ?? "";
                break;
            // Both vJoy types share one panel. LoadVJoyFields reads the type again to decide
            // between button and axis parsing.
            case "VJOYBUTTON":
                SelectType(TVJoyButton);
                EnsureVJoyPanel();
                LoadVJoyFields(step);
                break;
            case "VJOYAXIS":
                SelectType(TVJoyAxis);
                EnsureVJoyPanel();
                LoadVJoyFields(step);
                break;
            // The packed types read their JSON Command through VmToSpec, so this dialog and other
            // editors decode it the same way.
            case "RUNEXECUTABLE":
                SelectType(TRunExecutable);
                EnsureRunExecutablePanel();
                LoadRunExecutableFields(VmToSpec(step));
                break;
            case "SENDNETWORK":
                SelectType(TSendNetwork);
                EnsureSendNetworkPanel();
                LoadSendNetworkFields(VmToSpec(step));
                break;
            // TOUCHPANELPAGE is accepted here as well as the TouchPanelPageNav key that saving
            // writes.
            case "TOUCHPANELPAGE":
            case "TOUCHPANELPAGENAV":
                SelectType(TTouchPanelPage);
                EnsureTouchPanelPagePanel();
                LoadTouchPanelPageFields(VmToSpec(step));
                break;
            case "REVERSETHRUST":
                SelectType(TReverseThrust);
                EnsureReverseThrustPanel();
                LoadReverseThrustFields(VmToSpec(step));
                break;
            default: SelectType(GetDefaultStepTypeKey()); break;
        }
    }

        /// <summary>
        /// Gives the type key for steps with no recognised type. Only the five basic kinds map; any
        /// other setting, or any exception while loading settings, gives SimConnect.
        /// </summary>
        private static string GetDefaultStepTypeKey()
    {
        try
        {
            var ui = new SettingsStore().LoadUiSettings();
            return ui.DefaultActionType switch
            {
                ActionTypeHelper.Keyboard => TKeyboard,
                ActionTypeHelper.SimConnect => TSimConnect,
                ActionTypeHelper.XPlaneCommand => TXPlaneCommand,
                ActionTypeHelper.XPlaneDataRef => TXPlaneDataRef,
                ActionTypeHelper.DcsCommand => TDcsCommand,
                _ => TSimConnect
            };
        }
        catch { return TSimConnect; }
    }

    /// <summary>
    /// Hides every panel, then shows the one for the selected key, building code-made panels when
    /// needed. The hide for each code-made panel is null-checked because it may not exist yet. A
    /// cleared selection returns before anything is hidden.
    /// </summary>
    private void CmbActionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbActionType.SelectedItem == null) return;
        // Hide every panel first, then show just the selected one.
        PanelKeyboard.Visibility = Visibility.Collapsed;
        PanelSimConnect.Visibility = Visibility.Collapsed;
        PanelXPlaneCommand.Visibility = Visibility.Collapsed;
        PanelXPlaneDataRef.Visibility = Visibility.Collapsed;
        PanelDcsCommand.Visibility = Visibility.Collapsed;
        if (_panelProgressiveAxisStep != null) _panelProgressiveAxisStep.Visibility = Visibility.Collapsed;
        if (_panelHcVarStep != null) _panelHcVarStep.Visibility = Visibility.Collapsed;
        if (_panelFlagStep != null) _panelFlagStep.Visibility = Visibility.Collapsed;
        if (_panelVJoyStep != null) _panelVJoyStep.Visibility = Visibility.Collapsed;
        if (_panelRunExecutableStep != null) _panelRunExecutableStep.Visibility = Visibility.Collapsed;
        if (_panelSendNetworkStep != null) _panelSendNetworkStep.Visibility = Visibility.Collapsed;
        if (_panelTouchPanelPageStep != null) _panelTouchPanelPageStep.Visibility = Visibility.Collapsed;
        if (_panelReverseThrustStep != null) _panelReverseThrustStep.Visibility = Visibility.Collapsed;
        if (_panelTacPadControlsStep != null) _panelTacPadControlsStep.Visibility = Visibility.Collapsed;

        switch (SelectedTypeKey)
        {
            case TKeyboard: PanelKeyboard.Visibility = Visibility.Visible; break;
            case TSimConnect: PanelSimConnect.Visibility = Visibility.Visible; break;
            case TXPlaneCommand: PanelXPlaneCommand.Visibility = Visibility.Visible; break;
            case TXPlaneDataRef: PanelXPlaneDataRef.Visibility = Visibility.Visible; break;
            case TDcsCommand: PanelDcsCommand.Visibility = Visibility.Visible; break;
            case TProgressiveAxis: EnsureProgressiveAxisPanel(); _panelProgressiveAxisStep!.Visibility = Visibility.Visible; break;
            case THcVar: EnsureHcVarPanel(); _panelHcVarStep!.Visibility = Visibility.Visible; break;
            case TFlag: EnsureFlagPanel(); _panelFlagStep!.Visibility = Visibility.Visible; break;
            case TVJoyButton:
            // vJoy Button and vJoy Axis are separate items that share one panel. The hidden type
            // combo is set to match the item, and UpdateVJoyRows is also called directly, because
            // setting an unchanged index raises no SelectionChanged.
            case TVJoyAxis: EnsureVJoyPanel(); _cmbVJoyType!.SelectedIndex = SelectedTypeKey == TVJoyAxis ? 1 : 0; UpdateVJoyRows(); _panelVJoyStep!.Visibility = Visibility.Visible; break;
            case TRunExecutable: EnsureRunExecutablePanel(); _panelRunExecutableStep!.Visibility = Visibility.Visible; break;
            case TSendNetwork: EnsureSendNetworkPanel(); _panelSendNetworkStep!.Visibility = Visibility.Visible; break;
            case TTouchPanelPage: EnsureTouchPanelPagePanel(); _panelTouchPanelPageStep!.Visibility = Visibility.Visible; break;
            case TReverseThrust: EnsureReverseThrustPanel(); _panelReverseThrustStep!.Visibility = Visibility.Visible; break;
            case TTacPadControls: EnsureTacPadControlsPanel(); _panelTacPadControlsStep!.Visibility = Visibility.Visible; break;
        }
    }

    /// <summary>
    /// Builds the vJoy panel only once; later calls return at the null check, so the values typed
    /// in it survive switching types.
    /// </summary>
    private void EnsureVJoyPanel()
    {
        if (_panelVJoyStep != null) return;

        var labelBrush = new SolidColorBrush(Color.FromRgb(0xAA, 0xB1, 0xB9));
        var inputBg = ThemePalette.Bg(0x1A, 0x1D, 0x22);
        var inputBorder = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38));

        _panelVJoyStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };

        _panelVJoyStep.Children.Add(new TextBlock
        {
            Text = "Press a vJoy button or set a vJoy axis as part of this step.\nA button is tapped, or held down for the step's Hold time when one is set.",
            Foreground = ThemePalette.Fg(0x99, 0x99, 0x99),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // The Type label and combo stay in the tree but collapsed. The chosen action type item
        // sets the combo, not the user.
        _panelVJoyStep.Children.Add(new TextBlock { Text = "Type:", Foreground = labelBrush, Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed });
        _cmbVJoyType = new ComboBox { Height = 32, Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder };
        _cmbVJoyType.Items.Add("Button");
        _cmbVJoyType.Items.Add("Axis");
        _cmbVJoyType.SelectedIndex = 0;
        _cmbVJoyType.Visibility = Visibility.Collapsed;
        _cmbVJoyType.SelectionChanged += (s, e) => UpdateVJoyRows();
        _panelVJoyStep.Children.Add(_cmbVJoyType);

        _panelVJoyStep.Children.Add(new TextBlock { Text = "Device:", Foreground = labelBrush, Margin = new Thickness(0, 0, 0, 4) });
        var deviceRow = new StackPanel { Orientation = Orientation.Horizontal };
        _cmbVJoyDevice = new ComboBox { Height = 32, Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder };
        // Sixteen device entries, so combo index i means vJoy device i+1 everywhere in this
        // dialog.
        for (int d = 1; d <= 16; d++)
            _cmbVJoyDevice.Items.Add($"Device {d}");
        _cmbVJoyDevice.SelectedIndex = 0;
        deviceRow.Children.Add(_cmbVJoyDevice);
        // Re-scan the driver state each time the panel is built.
        try
        {
            // Any exception from the vJoy service is swallowed. A failing driver query only drops
            // the warning text; the panel is still built.
            var vj = VJoyService.Instance;
            vj.RefreshDriverState();
            if (!vj.IsDriverAvailable)
            {
                deviceRow.Children.Add(new TextBlock
                {
                    Text = "  vJoy driver not installed",
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontStyle = System.Windows.FontStyles.Italic
                });
            }
        }
        catch { }
        _panelVJoyStep.Children.Add(deviceRow);

        _panelVJoyButtonRow = new StackPanel();
        _panelVJoyButtonRow.Children.Add(new TextBlock { Text = "Button # (1-128):", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        _txtVJoyButton = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), Text = "1", ToolTip = "vJoy button number, 1 to 128" };
        _panelVJoyButtonRow.Children.Add(_txtVJoyButton);
        _panelVJoyStep.Children.Add(_panelVJoyButtonRow);

        _panelVJoyAxisRows = new StackPanel { Visibility = Visibility.Collapsed };
        _panelVJoyAxisRows.Children.Add(new TextBlock { Text = "Axis:", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        // Axis items follow the VJoyAxisNames order, so index i stands for axis id 0x30 + i. For
        // example, index 6, Slider, is 0x36.
        _cmbVJoyAxis = new ComboBox { Height = 32, Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder };
        _cmbVJoyAxis.Items.Add("X");
        _cmbVJoyAxis.Items.Add("Y");
        _cmbVJoyAxis.Items.Add("Z");
        _cmbVJoyAxis.Items.Add("RX (X Rotation)");
        _cmbVJoyAxis.Items.Add("RY (Y Rotation)");
        _cmbVJoyAxis.Items.Add("RZ (Z Rotation)");
        _cmbVJoyAxis.Items.Add("Slider");
        _cmbVJoyAxis.Items.Add("Dial");
        _cmbVJoyAxis.SelectedIndex = 0;
        _panelVJoyAxisRows.Children.Add(_cmbVJoyAxis);
        _panelVJoyAxisRows.Children.Add(new TextBlock { Text = "Value (0-32767):", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        _txtVJoyAxisValue = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), Text = "16384", ToolTip = "Axis value, 0 to 32767 (16384 is center)" };
        _panelVJoyAxisRows.Children.Add(_txtVJoyAxisValue);
        _panelVJoyStep.Children.Add(_panelVJoyAxisRows);

        // Inserted directly after the DCS panel. Every code-made panel goes to that same position,
        // so the panel built last sits nearest the DCS panel; only one is visible at a time, so
        // their order does not show. If the DCS panel has no Panel parent, the new panel is never
        // attached.
        if (PanelDcsCommand.Parent is System.Windows.Controls.Panel sp)
        {
            int idx = sp.Children.IndexOf(PanelDcsCommand);
            sp.Children.Insert(idx + 1, _panelVJoyStep);
        }
    }

    /// <summary>
    /// Shows the button row for type index 0 and the axis rows for index 1. It does nothing before
    /// the panel exists.
    /// </summary>
    private void UpdateVJoyRows()
    {
        if (_cmbVJoyType == null || _panelVJoyButtonRow == null || _panelVJoyAxisRows == null) return;
        bool axis = _cmbVJoyType.SelectedIndex == 1;
        _panelVJoyButtonRow.Visibility = axis ? Visibility.Collapsed : Visibility.Visible;
        _panelVJoyAxisRows.Visibility = axis ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the vJoy fields from the step's encoded Command. When parsing fails, the fields keep
    /// their current values; on a new panel these are device 1, button 1, axis X and value 16384.
    /// </summary>
    private void LoadVJoyFields(StepActionVm step)
    {
        bool isAxis = string.Equals(step.ActionType, TVJoyAxis, StringComparison.OrdinalIgnoreCase);
        _cmbVJoyType!.SelectedIndex = isAxis ? 1 : 0;
        if (isAxis && TryParseVJoyAxis(step.Command, out var device, out var axisId, out var val))
        {
            // The device is clamped to 1..16 before it becomes a zero-based index. Device 20
            // therefore selects index 15, which is Device 16.
            _cmbVJoyDevice!.SelectedIndex = (int)Math.Clamp(device, 1u, 16u) - 1;
            // Axis ids outside 0x30..0x37 clamp to the nearest item. For example, 0x40 selects
            // index 7, Dial, and saving then writes Dial.
            _cmbVJoyAxis!.SelectedIndex = Math.Clamp(axisId - 0x30, 0, 7);
            _txtVJoyAxisValue!.Text = val.ToString();
        }
        else if (!isAxis && TryParseVJoyButton(step.Command, out var dev, out var b))
        {
            _cmbVJoyDevice!.SelectedIndex = (int)Math.Clamp(dev, 1u, 16u) - 1;
            _txtVJoyButton!.Text = b.ToString();
        }
        // Called last so that the rows match the type index just set, whether or not parsing
        // succeeded.
        UpdateVJoyRows();
    }

    // Encode step command for vJoy button: "Device N Button B"
    public static string EncodeVJoyButton(uint deviceId, uint button) =>
        $"Device {deviceId} Button {button}";

    // Axis names indexed by HID usage minus 0x30.
    private static readonly string[] VJoyAxisNames = { "X", "Y", "Z", "RX", "RY", "RZ", "Slider", "Dial" };

    // Encode step command for vJoy axis: "Device N Axis <name> = <value>"
    public static string EncodeVJoyAxis(uint deviceId, ushort axisId, int value)
    {
        // Known ids become names: 0x33 gives index 3 and Device 1 Axis RX = 16384. Any other id is
        // written as two-digit hex such as 0x40, which the hex branch of TryParseVJoyAxis reads
        // back.
        int i = axisId - 0x30;
        string name = (i >= 0 && i < VJoyAxisNames.Length) ? VJoyAxisNames[i] : $"0x{axisId:X2}";
        return $"Device {deviceId} Axis {name} = {value}";
    }

    /// <summary>
    /// Parses Device N Button B, ignoring case and allowing extra spaces, and clamps the device to
    /// 1..16 and the button to 1..128; device 3 button 200 gives 3 and 128. Blank or non-matching
    /// text returns false with the preset 1 and 1. A number too large for uint also returns false,
    /// with that out value set to 0 by TryParse.
    /// </summary>
    public static bool TryParseVJoyButton(string? command, out uint deviceId, out uint button)
    {
        deviceId = 1; button = 1;
        if (string.IsNullOrWhiteSpace(command)) return false;
        var m = Regex.Match(command, @"^\s*Device\s+(\d+)\s+Button\s+(\d+)\s*$", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        if (!uint.TryParse(m.Groups[1].Value, out deviceId)) return false;
        if (!uint.TryParse(m.Groups[2].Value, out button)) return false;
        deviceId = Math.Clamp(deviceId, 1u, 16u);
        button = Math.Clamp(button, 1u, 128u);
        return true;
    }

    /// <summary>
    /// Parses Device N Axis Name = V, where Name is one of VJoyAxisNames in any case or a
    /// 0x-prefixed hex id, and V may be negative. Device 2 Axis slider = -5 gives device 2, id 0x36
    /// and value 0 after clamping to 0..32767. An unknown name returns false.
    /// </summary>
    public static bool TryParseVJoyAxis(string? command, out uint deviceId, out ushort axisId, out int value)
    {
        deviceId = 1; axisId = 0x30; value = 16384;
        if (string.IsNullOrWhiteSpace(command)) return false;
        var m = Regex.Match(command, @"^\s*Device\s+(\d+)\s+Axis\s+(\w+)\s*=\s*(-?\d+)\s*$", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        if (!uint.TryParse(m.Groups[1].Value, out deviceId)) return false;
        if (!int.TryParse(m.Groups[3].Value, out value)) return false;
        string name = m.Groups[2].Value;
        int idx = Array.FindIndex(VJoyAxisNames, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
        {
            axisId = (ushort)(0x30 + idx);
        }
        else if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                 ushort.TryParse(name.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out var parsed))
        {
            // Hex branch: 0x40 has its prefix removed and 40 is parsed as hex, giving 64. The id
            // is not range-checked; only the device and the value are clamped below.
            axisId = parsed;
        }
        else return false;
        deviceId = Math.Clamp(deviceId, 1u, 16u);
        value = Math.Clamp(value, 0, 32767);
        return true;
    }

    /// <summary>
    /// Builds the flag panel only once: an action combo, a flag name box and a Browse button that
    /// opens FlagSelectionDialog with the trimmed current name.
    /// </summary>
    private void EnsureFlagPanel()
    {
        if (_panelFlagStep != null) return;

        var labelBrush = new SolidColorBrush(Color.FromRgb(0xAA, 0xB1, 0xB9));
        var inputBg = ThemePalette.Bg(0x1A, 0x1D, 0x22);
        var inputBorder = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38));
        var accentBrush = ThemePalette.Line(0xC0, 0x40, 0x00);

        _panelFlagStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };

        _panelFlagStep.Children.Add(new TextBlock
        {
            Text = "Set, clear, or toggle a flag as part of this step.\nOther bindings can check the flag in their conditions.",
            Foreground = ThemePalette.Fg(0x99, 0x99, 0x99),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        _panelFlagStep.Children.Add(new TextBlock { Text = "Action:", Foreground = labelBrush, Margin = new Thickness(0, 0, 0, 4) });
        _cmbFlagAction = new ComboBox { Height = 32, Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder };
        _cmbFlagAction.Items.Add("Set");
        _cmbFlagAction.Items.Add("Clear");
        _cmbFlagAction.Items.Add("Toggle");
        _cmbFlagAction.SelectedIndex = 0;
        _panelFlagStep.Children.Add(_cmbFlagAction);

        _panelFlagStep.Children.Add(new TextBlock { Text = "Flag:", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        var flagGrid = new Grid();
        flagGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        flagGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtFlagName = new TextBox
        {
            Height = 32,
            Background = inputBg,
            Foreground = ThemePalette.Fg(0xFF),
            BorderBrush = inputBorder,
            Padding = new Thickness(8, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Flag name"
        };
        Grid.SetColumn(_txtFlagName, 0);
        flagGrid.Children.Add(_txtFlagName);

        var browseBtn = new Button { Content = "Browse", Width = 70, Height = 32, Margin = new Thickness(6, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, Foreground = accentBrush, BorderBrush = accentBrush, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
        browseBtn.Click += (s, e) =>
        {
            // The picked name replaces the box only when the dialog returns true with a non-blank
            // name. Cancelling keeps the typed text.
            var picker = new HangarControl.Views.ControlBindings.FlagSelectionDialog(_txtFlagName.Text?.Trim()) { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedFlagName))
                _txtFlagName.Text = picker.SelectedFlagName;
        };
        Grid.SetColumn(browseBtn, 1);
        flagGrid.Children.Add(browseBtn);

        _panelFlagStep.Children.Add(flagGrid);

        if (PanelDcsCommand.Parent is System.Windows.Controls.Panel sp)
        {
            int idx = sp.Children.IndexOf(PanelDcsCommand);
            sp.Children.Insert(idx + 1, _panelFlagStep);
        }
    }

    /// <summary>
    /// Builds the Progressive Axis panel only once. The defaults are a 2000 ms ramp up, a max of
    /// 1.0, Snap to Zero and a 1000 ms ramp down. BtnOK_Click clamps the times to 50..30000 and the
    /// max to 0.01..1.0.
    /// </summary>
    private void EnsureProgressiveAxisPanel()
    {
        if (_panelProgressiveAxisStep != null) return;

        var labelBrush = new SolidColorBrush(Color.FromRgb(0xAA, 0xB1, 0xB9));
        var inputBg = ThemePalette.Bg(0x1A, 0x1D, 0x22);
        var inputBorder = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38));
        var accentBrush = ThemePalette.Line(0xC0, 0x40, 0x00);

        _panelProgressiveAxisStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };

        var hint = new TextBlock
        {
            Text = "Hold to progressively ramp an axis value from 0 to max.\nGreat for braking, throttle, or any axis without a physical control.",
            Foreground = ThemePalette.Fg(0x99, 0x99, 0x99),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        _panelProgressiveAxisStep.Children.Add(hint);

        // The warning is decided when the panel is built, from the constructor flag. Without that
        // flag the type item exists only for a loaded Progressive Axis step, so the warning
        // appears only in that case.
        if (!_allowProgressiveAxis)
        {
            _panelProgressiveAxisStep.Children.Add(new TextBlock
            {
                Text = "Progressive Axis only runs in a Hold press type sequence. Here it does nothing; pick another action type.",
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        var labelEvent = new TextBlock { Text = "Target Axis Event:", Foreground = labelBrush, Margin = new Thickness(0, 0, 0, 4) };
        _panelProgressiveAxisStep.Children.Add(labelEvent);

        var eventRow = new Grid();
        eventRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        eventRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtPAEvent = new TextBox { Height = 32, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "SimConnect event name (e.g. AXIS_LEFT_BRAKE_SET)" };
        Grid.SetColumn(_txtPAEvent, 0);
        eventRow.Children.Add(_txtPAEvent);

        var browseBtn = new Button { Content = "Browse", Width = 70, Height = 32, Margin = new Thickness(6, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, Foreground = accentBrush, BorderBrush = accentBrush, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
        browseBtn.Click += (s, e) =>
        {
            // The picker gets the current event text and no data value. Its selected event
            // replaces the box only on a confirmed, non-blank pick.
            var dlg = new HangarControl.Views.ControlBindings.SimConnectPickerDialog(_txtPAEvent.Text, null) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedEventName))
                _txtPAEvent.Text = dlg.SelectedEventName;
        };
        Grid.SetColumn(browseBtn, 1);
        eventRow.Children.Add(browseBtn);

        _panelProgressiveAxisStep.Children.Add(eventRow);

        var labelRampUp = new TextBlock { Text = "Ramp Up Time (ms):", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) };
        _panelProgressiveAxisStep.Children.Add(labelRampUp);

        _txtPARampMs = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), Text = "2000", ToolTip = "Time in milliseconds to ramp from 0 to max (50-30000)" };
        _panelProgressiveAxisStep.Children.Add(_txtPARampMs);

        var labelMax = new TextBlock { Text = "Max Value (0.01 - 1.0):", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) };
        _panelProgressiveAxisStep.Children.Add(labelMax);

        _txtPAMaxValue = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), Text = "1.0", ToolTip = "Maximum normalized value (0.01 to 1.0)" };
        _panelProgressiveAxisStep.Children.Add(_txtPAMaxValue);

        var labelRelease = new TextBlock { Text = "Release Mode:", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) };
        _panelProgressiveAxisStep.Children.Add(labelRelease);

        _cmbPAReleaseMode = new ComboBox { Height = 32, Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder };
        _cmbPAReleaseMode.Items.Add("Snap to Zero");
        _cmbPAReleaseMode.Items.Add("Hold at Current");
        _cmbPAReleaseMode.Items.Add("Ramp Down");
        _cmbPAReleaseMode.SelectedIndex = 0;
        // Shows the ramp-down time only for index 2, Ramp Down. For the other modes BtnOK_Click
        // still parses and saves whatever the box holds.
        _cmbPAReleaseMode.SelectionChanged += (s, e) =>
        {
            if (_panelPARampDown != null)
                _panelPARampDown.Visibility = _cmbPAReleaseMode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        };
        _panelProgressiveAxisStep.Children.Add(_cmbPAReleaseMode);

        _panelPARampDown = new StackPanel { Visibility = Visibility.Collapsed };
        var labelRampDown = new TextBlock { Text = "Ramp Down Time (ms):", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) };
        _panelPARampDown.Children.Add(labelRampDown);
        _txtPARampDownMs = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), Text = "1000", ToolTip = "Time in milliseconds to ramp back to 0 (50-30000)" };
        _panelPARampDown.Children.Add(_txtPARampDownMs);
        _panelProgressiveAxisStep.Children.Add(_panelPARampDown);

        if (PanelDcsCommand.Parent is System.Windows.Controls.Panel sp)
        {
            int idx = sp.Children.IndexOf(PanelDcsCommand);
            sp.Children.Insert(idx + 1, _panelProgressiveAxisStep);
        }
    }

    /// <summary>
    /// Builds the HC Variable panel only once. Value is the target for Set and the step amount for
    /// Increase or Decrease; Min and Max may be left blank.
    /// </summary>
    private void EnsureHcVarPanel()
    {
        if (_panelHcVarStep != null) return;

        var labelBrush = new SolidColorBrush(Color.FromRgb(0xAA, 0xB1, 0xB9));
        var inputBg = ThemePalette.Bg(0x1A, 0x1D, 0x22);
        var inputBorder = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38));
        var accentBrush = ThemePalette.Line(0xC0, 0x40, 0x00);

        _panelHcVarStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };

        var hint = new TextBlock
        {
            Text = "Set, increment, or decrement an HC Variable as part of this step.\nGreat for cycling PFD/MFD pages and other multi-state displays.",
            Foreground = ThemePalette.Fg(0x99, 0x99, 0x99),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        _panelHcVarStep.Children.Add(hint);

        _panelHcVarStep.Children.Add(new TextBlock { Text = "Action:", Foreground = labelBrush, Margin = new Thickness(0, 0, 0, 4) });
        _cmbHcVarAction = new ComboBox { Height = 32, Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder };
        _cmbHcVarAction.Items.Add("Set");
        _cmbHcVarAction.Items.Add("Increase");
        _cmbHcVarAction.Items.Add("Decrease");
        _cmbHcVarAction.SelectedIndex = 0;
        _panelHcVarStep.Children.Add(_cmbHcVarAction);

        _panelHcVarStep.Children.Add(new TextBlock { Text = "Variable:", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        var varRow = new Grid();
        varRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        varRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _txtHcVarName = new TextBox { Height = 32, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "HC Variable name" };
        Grid.SetColumn(_txtHcVarName, 0);
        varRow.Children.Add(_txtHcVarName);

        var browseBtn = new Button { Content = "Browse", Width = 70, Height = 32, Margin = new Thickness(6, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, Foreground = accentBrush, BorderBrush = accentBrush, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
        browseBtn.Click += (s, e) =>
        {
            // The picker lists every name that HcVariableRuntime returns at this moment and also
            // receives the typed name.
            var picker = new HangarControl.Views.ControlBindings.HcVariablePickerDialog(
                HangarControl.Services.ControlBindings.HcVariableRuntime.Instance.GetAllNames(),
                _txtHcVarName.Text)
            { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedName))
                _txtHcVarName.Text = picker.SelectedName;
        };
        Grid.SetColumn(browseBtn, 1);
        varRow.Children.Add(browseBtn);
        _panelHcVarStep.Children.Add(varRow);

        _panelHcVarStep.Children.Add(new TextBlock { Text = "Value / Step:", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        _txtHcVarValue = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), Text = "1", ToolTip = "Set: the target value. Increment/Decrement: the step amount." };
        _panelHcVarStep.Children.Add(_txtHcVarValue);

        _panelHcVarStep.Children.Add(new TextBlock { Text = "Min (optional, for cycle wrap):", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        _txtHcVarMin = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), ToolTip = "Lower bound for increment/decrement wrap-around. Leave blank for no limit." };
        _panelHcVarStep.Children.Add(_txtHcVarMin);

        _panelHcVarStep.Children.Add(new TextBlock { Text = "Max (optional, for cycle wrap):", Foreground = labelBrush, Margin = new Thickness(0, 12, 0, 4) });
        _txtHcVarMax = new TextBox { Height = 32, Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Background = inputBg, Foreground = ThemePalette.Fg(0xFF), BorderBrush = inputBorder, Padding = new Thickness(8, 6, 8, 6), ToolTip = "Upper bound for increment/decrement wrap-around. Leave blank for no limit." };
        _panelHcVarStep.Children.Add(_txtHcVarMax);

        if (PanelDcsCommand.Parent is System.Windows.Controls.Panel sp)
        {
            int idx = sp.Children.IndexOf(PanelDcsCommand);
            sp.Children.Insert(idx + 1, _panelHcVarStep);
        }
    }

    // ---------------- Guided panels built from shared helpers ----------------

    private static Brush StepHeaderBrush() => new SolidColorBrush(Color.FromRgb(0xAA, 0xB1, 0xB9));

    /// <summary>
    /// Label helper. top is the space above the label: 0 for the first label in a panel, 12 between
    /// fields.
    /// </summary>
    private static TextBlock MakeStepLabel(string text, double top = 12) =>
        new TextBlock { Text = text, Foreground = StepHeaderBrush(), Margin = new Thickness(0, top, 0, 4) };

    private static TextBlock MakeStepInfo(string text) =>
        new TextBlock { Text = text, Foreground = ThemePalette.Fg(0x99, 0x99, 0x99), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };

    /// <summary>
    /// A width of 0 or less leaves the box stretching across the panel. A positive width fixes the
    /// width and left-aligns the box.
    /// </summary>
    private static TextBox MakeStepBox(string text, double width, string? tip = null)
    {
        var box = new TextBox
        {
            Height = 32,
            Background = ThemePalette.Bg(0x1A, 0x1D, 0x22),
            Foreground = ThemePalette.Fg(0xFF),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38)),
            Padding = new Thickness(8, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = text
        };
        if (width > 0) { box.Width = width; box.HorizontalAlignment = HorizontalAlignment.Left; }
        if (tip != null) box.ToolTip = tip;
        return box;
    }

    private static ComboBox MakeStepCombo(double width = 200) => new ComboBox
    {
        Height = 32,
        Width = width,
        HorizontalAlignment = HorizontalAlignment.Left,
        Background = ThemePalette.Bg(0x1A, 0x1D, 0x22),
        Foreground = ThemePalette.Fg(0xFF),
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38))
    };

    /// <summary>
    /// Outlined accent button with a 6-pixel left gap, sized to sit in the Browse column of a
    /// two-column row.
    /// </summary>
    private static Button MakeStepButton(string text, double width = 70)
    {
        var accent = ThemePalette.Line(0xC0, 0x40, 0x00);
        return new Button { Content = text, Width = width, Height = 32, Margin = new Thickness(6, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, Foreground = accent, BorderBrush = accent, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
    }

    /// <summary>Stack the panel right after the DCS panel, same as every other guided step panel.</summary>
    private void InsertStepPanel(StackPanel panel)
    {
        if (PanelDcsCommand.Parent is System.Windows.Controls.Panel sp)
        {
            int idx = sp.Children.IndexOf(PanelDcsCommand);
            sp.Children.Insert(idx + 1, panel);
        }
    }

    /// <summary>
    /// Builds the Run Program panel only once: a path with a file Browse button, optional arguments
    /// and working directory, and a window style combo whose index 0..3 is stored directly.
    /// </summary>
    private void EnsureRunExecutablePanel()
    {
        if (_panelRunExecutableStep != null) return;

        _panelRunExecutableStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        _panelRunExecutableStep.Children.Add(MakeStepInfo("Launches any program, script, document, or URL. Fires and forgets; HangarControl never waits for it to close."));

        _panelRunExecutableStep.Children.Add(MakeStepLabel("Program / File to Launch:", 0));
        var pathRow = new Grid();
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _txtRunPath = MakeStepBox("", 0, "Program, script, document or URL");
        Grid.SetColumn(_txtRunPath, 0);
        pathRow.Children.Add(_txtRunPath);
        var browseBtn = MakeStepButton("Browse");
        browseBtn.Click += (s, e) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Program",
                Filter = "Programs (*.exe;*.bat;*.cmd;*.com)|*.exe;*.bat;*.cmd;*.com|All Files (*.*)|*.*"
            };
            // Only a picked file replaces the path; cancelling keeps the text. URLs and other
            // targets are typed into the box.
            if (dlg.ShowDialog(this) == true) _txtRunPath.Text = dlg.FileName;
        };
        Grid.SetColumn(browseBtn, 1);
        pathRow.Children.Add(browseBtn);
        _panelRunExecutableStep.Children.Add(pathRow);

        _panelRunExecutableStep.Children.Add(MakeStepLabel("Arguments (optional):"));
        _txtRunArgs = MakeStepBox("", 0);
        _panelRunExecutableStep.Children.Add(_txtRunArgs);

        _panelRunExecutableStep.Children.Add(MakeStepLabel("Working Directory (optional):"));
        _txtRunWorkDir = MakeStepBox("", 0);
        _panelRunExecutableStep.Children.Add(_txtRunWorkDir);

        _panelRunExecutableStep.Children.Add(MakeStepLabel("Window:"));
        _cmbRunWindow = MakeStepCombo();
        _cmbRunWindow.Items.Add("Normal");
        _cmbRunWindow.Items.Add("Hidden");
        _cmbRunWindow.Items.Add("Minimized");
        _cmbRunWindow.Items.Add("Maximized");
        _cmbRunWindow.SelectedIndex = 0;
        _panelRunExecutableStep.Children.Add(_cmbRunWindow);

        InsertStepPanel(_panelRunExecutableStep);
    }

    /// <summary>
    /// Copies a decoded spec into the Run Program boxes. A window style outside 0..3 is clamped, so
    /// 7 shows Maximized and -1 shows Normal.
    /// </summary>
    private void LoadRunExecutableFields(ButtonBindingStore.ActionSpec spec)
    {
        EnsureRunExecutablePanel();
        _txtRunPath!.Text = spec.ExecutablePath ?? "";
        _txtRunArgs!.Text = spec.ExecutableArgs ?? "";
        _txtRunWorkDir!.Text = spec.ExecutableWorkingDir ?? "";
        _cmbRunWindow!.SelectedIndex = Math.Clamp(spec.ExecutableWindowStyle, 0, 3);
    }

    private void EnsureSendNetworkPanel()
    {
        if (_panelSendNetworkStep != null) return;

        _panelSendNetworkStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        _panelSendNetworkStep.Children.Add(MakeStepInfo("Sends a UTF-8 message to an external process. UDP is fire-and-forget; TCP connects, sends, and closes."));

        _panelSendNetworkStep.Children.Add(MakeStepLabel("Protocol:", 0));
        _cmbNetProtocol = MakeStepCombo(120);
        _cmbNetProtocol.Items.Add("UDP");
        _cmbNetProtocol.Items.Add("TCP");
        _cmbNetProtocol.SelectedIndex = 0;
        _panelSendNetworkStep.Children.Add(_cmbNetProtocol);

        _panelSendNetworkStep.Children.Add(MakeStepLabel("Host:"));
        _txtNetHost = MakeStepBox("127.0.0.1", 0);
        _panelSendNetworkStep.Children.Add(_txtNetHost);

        _panelSendNetworkStep.Children.Add(MakeStepLabel("Port:"));
        _txtNetPort = MakeStepBox("", 120, "1 to 65535");
        _panelSendNetworkStep.Children.Add(_txtNetPort);

        _panelSendNetworkStep.Children.Add(MakeStepLabel("Payload:"));
        _txtNetPayload = MakeStepBox("", 0);
        // The payload box accepts Enter, so line breaks typed here become part of NetworkPayload,
        // separately from the optional CR/LF the checkbox appends.
        _txtNetPayload.Height = 60;
        _txtNetPayload.AcceptsReturn = true;
        _txtNetPayload.TextWrapping = TextWrapping.Wrap;
        _txtNetPayload.VerticalContentAlignment = VerticalAlignment.Top;
        _txtNetPayload.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _panelSendNetworkStep.Children.Add(_txtNetPayload);

        _chkNetNewline = new CheckBox
        {
            Content = "Append newline (CR/LF) to payload",
            Foreground = ThemePalette.Fg(0xFF),
            Margin = new Thickness(0, 8, 0, 0)
        };
        _panelSendNetworkStep.Children.Add(_chkNetNewline);

        InsertStepPanel(_panelSendNetworkStep);
    }

    /// <summary>
    /// Protocol 1 selects TCP and any other value selects UDP. A port of 0 or less shows as blank,
    /// which is what a payload without a port decodes to.
    /// </summary>
    private void LoadSendNetworkFields(ButtonBindingStore.ActionSpec spec)
    {
        EnsureSendNetworkPanel();
        _cmbNetProtocol!.SelectedIndex = spec.NetworkProtocol == 1 ? 1 : 0;
        _txtNetHost!.Text = string.IsNullOrWhiteSpace(spec.NetworkHost) ? "127.0.0.1" : spec.NetworkHost;
        _txtNetPort!.Text = spec.NetworkPort > 0 ? spec.NetworkPort.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        _txtNetPayload!.Text = spec.NetworkPayload ?? "";
        _chkNetNewline!.IsChecked = spec.NetworkAppendNewline;
    }

    /// <summary>
    /// Builds the Touch Panel panel only once and fills the target list with no saved id, so All
    /// Panels is selected. LoadTouchPanelPageFields later refills the list with the stored id.
    /// </summary>
    private void EnsureTouchPanelPagePanel()
    {
        if (_panelTouchPanelPageStep != null) return;

        _panelTouchPanelPageStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        _panelTouchPanelPageStep.Children.Add(MakeStepInfo("Changes the page on a Touch Panel. Next and Previous wrap around. Page numbers start at 1. Leave the panel on All Panels unless you run more than one."));

        _panelTouchPanelPageStep.Children.Add(MakeStepLabel("Panel:", 0));
        _cmbTouchPanelTarget = MakeStepCombo(260);
        _panelTouchPanelPageStep.Children.Add(_cmbTouchPanelTarget);
        PopulateTouchPanelTargets(null);

        _panelTouchPanelPageStep.Children.Add(MakeStepLabel("Go To:"));
        _cmbTouchPanelMode = MakeStepCombo();
        _cmbTouchPanelMode.Items.Add("Next Page");
        _cmbTouchPanelMode.Items.Add("Previous Page");
        _cmbTouchPanelMode.Items.Add("Specific Page");
        _cmbTouchPanelMode.SelectedIndex = 0;
        _cmbTouchPanelMode.SelectionChanged += (s, e) => UpdateTouchPanelPageNumberRow();
        _panelTouchPanelPageStep.Children.Add(_cmbTouchPanelMode);

        _panelTouchPanelPageNumber = new StackPanel { Visibility = Visibility.Collapsed };
        _panelTouchPanelPageNumber.Children.Add(MakeStepLabel("Page:"));
        _txtTouchPanelPage = MakeStepBox("1", 90, "Page number, starting at 1");
        _panelTouchPanelPageNumber.Children.Add(_txtTouchPanelPage);
        _panelTouchPanelPageStep.Children.Add(_panelTouchPanelPageNumber);

        InsertStepPanel(_panelTouchPanelPageStep);
    }

    /// <summary>
    /// Builds the TacPad panel only once, with one item per TacPadControlsAction label and the
    /// first item selected.
    /// </summary>
    private void EnsureTacPadControlsPanel()
    {
        if (_panelTacPadControlsStep != null) return;

        _panelTacPadControlsStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        _panelTacPadControlsStep.Children.Add(MakeStepInfo("Controls bound in both HangarControl and TacPad (like a TDC slew, zoom or lock) work TacPad while TacPad has them and your jet the rest of the time. TacPad has to be running."));

        _panelTacPadControlsStep.Children.Add(MakeStepLabel("Shared Controls:", 0));
        _cmbTacPadMode = MakeStepCombo(240);
        foreach (string l in TacPadControlsAction.Labels) _cmbTacPadMode.Items.Add(l);
        _cmbTacPadMode.SelectedIndex = 0;
        _panelTacPadControlsStep.Children.Add(_cmbTacPadMode);

        InsertStepPanel(_panelTacPadControlsStep);
    }

    // The specific-page box only matters in Specific Page mode.
    private void UpdateTouchPanelPageNumberRow()
    {
        if (_panelTouchPanelPageNumber == null || _cmbTouchPanelMode == null) return;
        _panelTouchPanelPageNumber.Visibility = _cmbTouchPanelMode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the target list: All Panels with an empty tag first, then one item per stored panel
    /// config, tagged with its id. Tags are matched ignoring case. If reading the stores fails,
    /// only All Panels remains.
    /// </summary>
    private void PopulateTouchPanelTargets(string? selectedId)
    {
        if (_cmbTouchPanelTarget == null) return;
        _cmbTouchPanelTarget.Items.Clear();
        _cmbTouchPanelTarget.Items.Add(new ComboBoxItem { Content = "All Panels", Tag = "" });
        try
        {
            foreach (var cfg in TouchPanelStore.LoadAllGlobal())
                _cmbTouchPanelTarget.Items.Add(new ComboBoxItem { Content = cfg.Name, Tag = cfg.Id.ToString() });
        }
        catch { }
        _cmbTouchPanelTarget.SelectedIndex = 0;
        // With no saved id, All Panels stays selected.
        if (string.IsNullOrWhiteSpace(selectedId)) return;
        for (int i = 0; i < _cmbTouchPanelTarget.Items.Count; i++)
        {
            if (_cmbTouchPanelTarget.Items[i] is ComboBoxItem item &&
                string.Equals(item.Tag as string, selectedId, StringComparison.OrdinalIgnoreCase))
            {
                _cmbTouchPanelTarget.SelectedIndex = i;
                return;
            }
        }
        // Saved panel was deleted. Keep it selected and visible rather than quietly
        // turning the step into an all-panel step.
        _cmbTouchPanelTarget.Items.Add(new ComboBoxItem { Content = "(missing panel)", Tag = selectedId });
        _cmbTouchPanelTarget.SelectedIndex = _cmbTouchPanelTarget.Items.Count - 1;
    }

    /// <summary>
    /// Maps the stored page target to a mode: -1 is Next, -2 is Previous, and any other value is
    /// Specific, with the zero-based page shown one-based, so 2 shows Specific and page 3. Negative
    /// targets put 1 in the page box, and a value below -2 also selects Specific.
    /// </summary>
    private void LoadTouchPanelPageFields(ButtonBindingStore.ActionSpec spec)
    {
        EnsureTouchPanelPagePanel();
        PopulateTouchPanelTargets(spec.TouchPanelTargetId);
        _cmbTouchPanelMode!.SelectedIndex = spec.TouchPanelPageTarget switch { -2 => 1, -1 => 0, _ => 2 };
        _txtTouchPanelPage!.Text = spec.TouchPanelPageTarget < 0 ? "1" : (spec.TouchPanelPageTarget + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        UpdateTouchPanelPageNumberRow();
    }

    /// <summary>
    /// Builds the Reverse Thrust panel only once and draws its status from whatever
    /// _reverseProfileJson holds at that moment.
    /// </summary>
    private void EnsureReverseThrustPanel()
    {
        if (_panelReverseThrustStep != null) return;

        _panelReverseThrustStep = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        _panelReverseThrustStep.Children.Add(MakeStepInfo("Runs a reverse thrust profile (MSFS). Engage brings reverse in; tick Disengage to bring it back out."));

        _txtReverseStatus = new TextBlock
        {
            Text = "Not configured",
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            Foreground = ThemePalette.Fg(0xFF),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        _panelReverseThrustStep.Children.Add(_txtReverseStatus);

        var configureBtn = MakeStepButton("Configure Reverse Thrust...", 200);
        configureBtn.Margin = new Thickness(0);
        configureBtn.HorizontalAlignment = HorizontalAlignment.Left;
        configureBtn.Click += (s, e) =>
        {
            try
            {
                // The config dialog starts from the profile parsed out of the current JSON. Only
                // an OK that returns a profile replaces the JSON, and any exception while opening
                // is reported in a message box.
                var dlg = new ReverseThrustConfigDialog(ReverseThrustProfile.FromJson(_reverseProfileJson)) { Owner = this };
                if (dlg.ShowDialog() == true && dlg.ResultProfile != null)
                {
                    _reverseProfileJson = dlg.ResultProfile.ToJson();
                    UpdateReverseStatus();
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Failed to open Reverse Thrust Configuration:\n\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        _panelReverseThrustStep.Children.Add(configureBtn);

        _chkReverseDisengage = new CheckBox
        {
            Content = "Disengage (bring reverse back out)",
            Foreground = ThemePalette.Fg(0xFF),
            Margin = new Thickness(0, 10, 0, 0)
        };
        _panelReverseThrustStep.Children.Add(_chkReverseDisengage);

        InsertStepPanel(_panelReverseThrustStep);
        UpdateReverseStatus();
    }

    /// <summary>
    /// Shows Not configured when FromJson returns null, otherwise the profile's preset name.
    /// </summary>
    private void UpdateReverseStatus()
    {
        if (_txtReverseStatus == null) return;
        var p = ReverseThrustProfile.FromJson(_reverseProfileJson);
        _txtReverseStatus.Text = p == null ? "Not configured" : "Profile: " + p.PresetName;
    }

    /// <summary>
    /// The JSON is set before EnsureReverseThrustPanel so that a panel built here shows the loaded
    /// profile. The last UpdateReverseStatus covers a panel that already existed.
    /// </summary>
    private void LoadReverseThrustFields(ButtonBindingStore.ActionSpec spec)
    {
        _reverseProfileJson = spec.ReverseThrustProfileJson;
        EnsureReverseThrustPanel();
        _chkReverseDisengage!.IsChecked = spec.ReverseThrustDisengage;
        UpdateReverseStatus();
    }

    /// <summary>
    /// Gets the flat spec for a guided run/network/touch-panel/reverse-thrust step's panel,
    /// validating it first. Null (after flagging the field) if validation fails.
    /// </summary>
    private ButtonBindingStore.ActionSpec? BuildPackedSpec(string typeKey)
    {
        switch (typeKey)
        {
            case TRunExecutable:
            {
                // Each case calls its Ensure method first, so the fields are non-null even if the
                // panel was never shown.
                EnsureRunExecutablePanel();
                var path = _txtRunPath!.Text?.Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    CustomMessageBox.Show(this, "Please choose a program, file or URL to launch.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                // Arguments are stored untrimmed and become null only when empty, so leading
                // spaces are kept. The working directory is trimmed and becomes null when blank.
                // No window selection (-1) saves as 0.
                return new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.RunExecutable,
                    ExecutablePath = path,
                    ExecutableArgs = string.IsNullOrEmpty(_txtRunArgs!.Text) ? null : _txtRunArgs.Text,
                    ExecutableWorkingDir = string.IsNullOrWhiteSpace(_txtRunWorkDir!.Text) ? null : _txtRunWorkDir.Text.Trim(),
                    ExecutableWindowStyle = Math.Max(0, _cmbRunWindow!.SelectedIndex)
                };
            }
            case TSendNetwork:
            {
                EnsureSendNetworkPanel();
                var host = _txtNetHost!.Text?.Trim();
                if (string.IsNullOrWhiteSpace(host))
                {
                    CustomMessageBox.Show(this, "Please enter a host.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                // The port is parsed with invariant culture. Values such as 0, 65536 or abc all
                // fail, show a warning and keep the dialog open.
                if (!int.TryParse(_txtNetPort!.Text?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var port) || port < 1 || port > 65535)
                {
                    CustomMessageBox.Show(this, "Please enter a port from 1 to 65535.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                return new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SendNetwork,
                    NetworkProtocol = _cmbNetProtocol!.SelectedIndex == 1 ? 1 : 0,
                    NetworkHost = host,
                    NetworkPort = port,
                    NetworkPayload = _txtNetPayload!.Text ?? "",
                    NetworkAppendNewline = _chkNetNewline!.IsChecked == true
                };
            }
            case TTouchPanelPage:
            {
                EnsureTouchPanelPagePanel();
                int pageTarget;
                // Page targets: index 1, Previous, saves -2; index 2, Specific, saves the page
                // minus one; anything else, including index 0, Next, saves -1. Typing page 3
                // stores 2.
                switch (_cmbTouchPanelMode!.SelectedIndex)
                {
                    case 1: pageTarget = -2; break;
                    case 2:
                        if (!int.TryParse(_txtTouchPanelPage!.Text?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var specific) || specific < 1)
                        {
                            CustomMessageBox.Show(this, "Please enter a page number of 1 or more.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return null;
                        }
                        pageTarget = specific - 1;
                        break;
                    default: pageTarget = -1; break;
                }
                // The empty tag of All Panels, or no selection at all, saves as a null target id.
                // The (missing panel) item keeps its saved id.
                var selected = (_cmbTouchPanelTarget?.SelectedItem as ComboBoxItem)?.Tag as string;
                return new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.TouchPanelPageNav,
                    TouchPanelTargetId = string.IsNullOrWhiteSpace(selected) ? null : selected,
                    TouchPanelPageTarget = pageTarget
                };
            }
            case TReverseThrust:
            {
                EnsureReverseThrustPanel();
                // Only checks that some JSON is present; the profile itself is not parsed here.
                if (string.IsNullOrWhiteSpace(_reverseProfileJson))
                {
                    CustomMessageBox.Show(this, "Please configure the reverse thrust profile.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                return new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.ReverseThrust,
                    ReverseThrustProfileJson = _reverseProfileJson,
                    ReverseThrustDisengage = _chkReverseDisengage!.IsChecked == true
                };
            }
        }
        // Any other type key returns null without a message. BtnOK_Click calls this only for the
        // four packed types.
        return null;
    }

    /// <summary>
    /// A step's extra actions, edited through the chained-actions dialog.
    /// </summary>
    private void EnsureChainRow()
    {
        // The null check on the summary stops a second row from being built.
        if (_txtChainSummary != null) return;
        // If the DCS panel has no Panel parent, there is nowhere to attach the row, and chain
        // editing is not offered.
        if (PanelDcsCommand.Parent is not System.Windows.Controls.Panel parent) return;

        var accent = ThemePalette.Bg(0xC0, 0x40, 0x00);
        var dim = ThemePalette.Fg(0x99, 0x99, 0x99);

        var host = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        host.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38)),
            Margin = new Thickness(0, 0, 0, 10)
        });

        var label = new TextBlock { Text = "Additional Actions" };
        // Uses the window's FieldLabel and SmallButton styles when they can be found; otherwise
        // the accent colours set here are used.
        if (TryFindResource("FieldLabel") is Style fieldLabelStyle) label.Style = fieldLabelStyle;
        else label.Foreground = accent;
        host.Children.Add(label);
        host.Children.Add(new TextBlock
        {
            Text = "Extra commands fired together with the action above, in order.",
            Foreground = dim,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtChainSummary = new TextBlock { Foreground = ThemePalette.Fg(0xFF), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(_txtChainSummary, 0);
        row.Children.Add(_txtChainSummary);

        var manageBtn = new Button
        {
            Content = "Manage...",
            Width = 90,
            Height = 36,
            Margin = new Thickness(6, 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = accent,
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        if (TryFindResource("SmallButton") is Style smallBtnStyle) manageBtn.Style = smallBtnStyle;
        manageBtn.Click += (_, _) =>
        {
            // The dialog receives the working list. On OK its ResultActions replace the list's
            // contents and the summary is refreshed; on cancel nothing is changed here.
            var dlg = new ChainedActionsDialog(_chainedActions, _allowHcVar) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _chainedActions.Clear();
                _chainedActions.AddRange(dlg.ResultActions);
                UpdateChainSummary();
            }
        };
        Grid.SetColumn(manageBtn, 1);
        row.Children.Add(manageBtn);
        host.Children.Add(row);

        // Added at the end of the parent, so panels inserted later after the DCS panel still land
        // above this row.
        parent.Children.Add(host);
        UpdateChainSummary();
    }

    /// <summary>
    /// Counts only entries that are non-null and not of kind None, so a blank chained action is not
    /// counted. A count of 0 reads None, 1 is singular and more is plural.
    /// </summary>
    private void UpdateChainSummary()
    {
        if (_txtChainSummary == null) return;
        int count = _chainedActions.Count(a => a != null && a.Kind != ButtonBindingStore.ActionKind.None);
        _txtChainSummary.Text = count switch { 0 => "None", 1 => "1 additional action", _ => $"{count} additional actions" };
    }

    /// <summary>
    /// Splits Command on the pipe into name, value, min and max. A missing or blank value shows 1,
    /// and missing bounds stay blank: Page|2 gives name Page, value 2 and no bounds, and an empty
    /// Command gives a blank name. The action index comes from the type name, with Set as the
    /// fallback.
    /// </summary>
    private void LoadHcVarFields(StepActionVm step)
    {
        _cmbHcVarAction!.SelectedIndex = step.ActionType?.ToUpperInvariant() switch
        {
            "INCREMENTHCVAR" => 1,
            "DECREMENTHCVAR" => 2,
            _ => 0
        };
        // "Name|Value|Min|Max"
        var parts = (step.Command ?? "").Split('|');
        _txtHcVarName!.Text = parts.Length > 0 ? parts[0] : "";
        _txtHcVarValue!.Text = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : "1";
        _txtHcVarMin!.Text = parts.Length > 2 ? parts[2] : "";
        _txtHcVarMax!.Text = parts.Length > 3 ? parts[3] : "";
    }

    /// <summary>
    /// Only a confirmed, non-blank chord replaces the display text, and that text is what
    /// BtnOK_Click saves.
    /// </summary>
    private void BtnBindKey_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new KeyCaptureWindow { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.ResultChord))
        {
            TxtKeyboardDisplay.Text = dlg.ResultChord;
            TxtKeyboardDisplay.Foreground = ThemePalette.Fg(0xFF);
        }
    }

    /// <summary>
    /// Writes the Not Bound text, which BtnOK_Click rejects, so OK refuses the keyboard type until
    /// a key is bound again.
    /// </summary>
    private void BtnClearKey_Click(object sender, RoutedEventArgs e)
    {
        TxtKeyboardDisplay.Text = "Not Bound";
        TxtKeyboardDisplay.Foreground = ThemePalette.Fg(0x80);
    }

    /// <summary>
    /// Opens the event picker with the current name and, when the data box parses as an invariant
    /// number, that value. L: and A: picks go to the variable action dialog. Other picks replace
    /// the name, clear the data, and then either ask for parameters or take the picker's own data.
    /// </summary>
    private void BtnBrowseEvents_Click(object sender, RoutedEventArgs e)
    {
        double? dataValue = double.TryParse(TxtSimEventData.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dv) ? dv : (double?)null;
        var dlg = new SimConnectPickerDialog(TxtSimEventName.Text, dataValue) { Owner = this };
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedEventName)) return;
        var eventName = dlg.SelectedEventName.Trim();
        var existing = (TxtSimEventName.Text ?? "").Trim();

        if (eventName.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
            eventName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
        {
            bool isL = eventName.StartsWith("L:", StringComparison.OrdinalIgnoreCase);
            // An existing encoding is passed on only when it is the same kind as the pick (LVAR:
            // for L:, AVAR: for A:), so switching kinds starts the variable dialog empty.
            string? match = existing.StartsWith(isL ? "LVAR:" : "AVAR:", StringComparison.OrdinalIgnoreCase) ? existing : null;
            // The L: prefix is removed before the dialog opens, so L:FOO opens as FOO. An A: pick
            // keeps its prefix.
            OpenVarActionDialog(isL ? eventName.Substring(2) : eventName, match);
            return;
        }

        TxtSimEventName.Text = eventName;
        TxtSimEventData.Text = "";
        // Picking a *_SET or a ranged AXIS_* event asks for its value straight away.
        if (StepEventNeedsParams(eventName))
        {
            var editor = new HangarControl.Views.ControlBindings.SimParamEditorDialog(eventName, dlg.SelectedData) { Owner = this };
            if (editor.ShowDialog() == true)
            {
                if (!string.IsNullOrWhiteSpace(editor.ResultEventName)) TxtSimEventName.Text = editor.ResultEventName;
                // Only a double result is written, with invariant culture. Any other ResultData
                // leaves the data box empty, as cleared above.
                if (editor.ResultData is double)
                    TxtSimEventData.Text = ((double)editor.ResultData).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        else if (dlg.SelectedData is double selectedData) TxtSimEventData.Text = selectedData.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns true for names ending in _SET or starting with AXIS_, checked in upper case after
    /// dropping any one-letter prefix with a colon; x:flaps_set becomes FLAPS_SET and returns true.
    /// B: and H: names return false before that check.
    /// </summary>
    private static bool StepEventNeedsParams(string eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return false;
        var n = eventName.Trim().ToUpperInvariant();
        if (n.StartsWith("B:", StringComparison.Ordinal) || n.StartsWith("H:", StringComparison.Ordinal)) return false;
        // Removes a single character followed by a colon. The length check means a bare X: is not
        // stripped to empty; it stays X: and returns false.
        if (n.Length > 2 && n[1] == ':') n = n.Substring(2);
        return n.EndsWith("_SET") || n.StartsWith("AXIS_");
    }

    /// <summary>
    /// Opens LVarActionDialog for a variable name and an optional existing encoding. A confirmed,
    /// non-blank encoding replaces the event name and clears the data box, because encoded commands
    /// carry their own value, which ApplyEventAndData reads through the codec.
    /// </summary>
    private void OpenVarActionDialog(string varName, string? existingEncoded)
    {
        var dlg = new LVarActionDialog(varName, existingEncoded) { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Encoded))
        {
            TxtSimEventName.Text = dlg.Encoded;
            TxtSimEventData.Text = "";
        }
    }

    /// <summary>
    /// Reopens the variable dialog for what the name box holds. An encoded LVAR:/AVAR: command is
    /// decoded for its name and passed back as the existing encoding; a raw L:/A: name gets a Set
    /// encoding built from the data box when that box parses as a number. An encoding that fails to
    /// decode does nothing.
    /// </summary>
    private void BtnEditStepVar_Click(object sender, RoutedEventArgs e)
    {
        var existing = (TxtSimEventName.Text ?? "").Trim();
        if (existing.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
            existing.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase))
        {
            if (LVarActionCodec.TryDecode(existing, out var spec)) OpenVarActionDialog(spec.Name, existing);
            return;
        }
        if (existing.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
            existing.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
        {
            string? seed = null;
            if (double.TryParse(TxtSimEventData.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                seed = LVarActionCodec.Encode(new LVarActionCodec.Spec { Name = existing, Action = LVarActionCodec.Mode.Set, Value = d });
            OpenVarActionDialog(existing, seed);
        }
    }

    /// <summary>
    /// Shows the edit button only for names starting with A:, AVAR:, L: or LVAR: after trimming
    /// leading spaces. It returns early while BtnEditStepVar is still null. The caption reads Edit
    /// A:Var for A names and Edit L:Var otherwise.
    /// </summary>
    private void TxtSimEventName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (BtnEditStepVar == null) return;
        var t = (TxtSimEventName.Text ?? "").TrimStart();
        bool isA = t.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) || t.StartsWith("A:", StringComparison.OrdinalIgnoreCase);
        bool isL = t.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) || t.StartsWith("L:", StringComparison.OrdinalIgnoreCase);
        BtnEditStepVar.Visibility = (isA || isL) ? Visibility.Visible : Visibility.Collapsed;
        BtnEditStepVar.Content = isA ? "Edit A:Var" : "Edit L:Var";
    }

    private void BtnClearSimConnect_Click(object sender, RoutedEventArgs e)
    {
        TxtSimEventName.Text = "";
        TxtSimEventData.Text = "";
    }

    /// <summary>
    /// The picked command replaces the text only on a confirmed, non-blank pick.
    /// </summary>
    private void BtnBrowseXPlaneCmd_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new XPlaneCommandPickerDialog() { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedCommand))
            TxtXPlaneCommand.Text = dlg.SelectedCommand;
    }

    private void BtnClearXPlaneCmd_Click(object sender, RoutedEventArgs e)
    {
        TxtXPlaneCommand.Text = "";
    }

    /// <summary>
    /// There is no DataRef picker; Browse only explains that the path has to be typed by hand.
    /// </summary>
    private void BtnBrowseXPlaneDataRef_Click(object sender, RoutedEventArgs e)
    {
        CustomMessageBox.Show(this, "Enter the X-Plane DataRef path manually.\n\nExample: sim/cockpit/switches/beacon_on", "X-Plane DataRef", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Resets the value to 1, the same default that LoadStepData shows for a DataRef without a
    /// value.
    /// </summary>
    private void BtnClearXPlaneDataRef_Click(object sender, RoutedEventArgs e)
    {
        TxtXPlaneDataRef.Text = "";
        TxtXPlaneDataRefValue.Text = "1";
    }

    private void BtnBrowseDcsCommand_Click(object sender, RoutedEventArgs e)
    {
        // The DCS value is parsed with invariant culture first, then the current culture. Blank or
        // non-numeric text passes null to the picker.
        double? valueForPicker = double.TryParse(TxtDcsValue.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var vPicker) ? vPicker : double.TryParse(TxtDcsValue.Text, out var vLocal) ? vLocal : (double?)null;
        // Passes the current command, value and pulse state to the picker. On a confirmed pick the
        // command and pulse are replaced, and the value is replaced only when the picker returns
        // one, written with invariant culture.
        var dlg = new DcsCommandPickerDialog(TxtDcsCommand.Text, valueForPicker, ChkDcsPulse.IsChecked == true) { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedCommandId))
        {
            TxtDcsCommand.Text = dlg.SelectedCommandId;
            if (dlg.SelectedValue.HasValue)
                TxtDcsValue.Text = dlg.SelectedValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ChkDcsPulse.IsChecked = dlg.SelectedPulse;
        }
    }

    private void BtnClearDcsCommand_Click(object sender, RoutedEventArgs e)
    {
        TxtDcsCommand.Text = "";
        TxtDcsValue.Text = "";
    }

    /// <summary>
    /// Builds ResultAction from the visible panel and closes with DialogResult true. Each type
    /// branch validates first; on failure it shows a warning and returns without closing. The
    /// branches run in order: HcVar, flag, TacPad, vJoy, the packed types, then the XAML types.
    /// </summary>
    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        ResultAction = new StepActionVm { StepNumber = _originalStep.StepNumber };
        // A new list keeps the result independent of _chainedActions; an empty chain is saved as
        // null.
        ResultAction.ChainedActions = _chainedActions.Count > 0 ? new List<ButtonBindingStore.ActionSpec>(_chainedActions) : null;
        ResultAction.ChainDelayMs = _originalStep.ChainDelayMs;
        var type = SelectedTypeKey;
        if (type == THcVar)
        {
            if (string.IsNullOrWhiteSpace(_txtHcVarName?.Text)) { CustomMessageBox.Show(this, "Please enter an HC Variable name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Action index 1 saves IncrementHcVar, index 2 saves DecrementHcVar, and anything else
            // saves SetHcVar.
            ResultAction.ActionType = _cmbHcVarAction?.SelectedIndex switch
            {
                1 => "IncrementHcVar",
                2 => "DecrementHcVar",
                _ => "SetHcVar"
            };
            var name = _txtHcVarName.Text.Trim();
            // A blank value saves as 1. Min and max are trimmed and may be empty, which gives for
            // example Page|1|| with no bounds.
            var value = string.IsNullOrWhiteSpace(_txtHcVarValue?.Text) ? "1" : _txtHcVarValue.Text.Trim();
            var min = _txtHcVarMin?.Text?.Trim() ?? "";
            var max = _txtHcVarMax?.Text?.Trim() ?? "";
            ResultAction.Command = $"{name}|{value}|{min}|{max}";
            DialogResult = true;
            return;
        }
        if (type == TFlag)
        {
            if (string.IsNullOrWhiteSpace(_txtFlagName?.Text)) { CustomMessageBox.Show(this, "Please enter or pick a flag name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Action index 1 saves ClearFlag, index 2 saves ToggleFlag, and anything else saves
            // SetFlag.
            ResultAction.ActionType = _cmbFlagAction?.SelectedIndex switch
            {
                1 => "ClearFlag",
                2 => "ToggleFlag",
                _ => "SetFlag"
            };
            ResultAction.Command = _txtFlagName.Text.Trim();
            DialogResult = true;
            return;
        }
        if (type == TTacPadControls)
        {
            // Called so that the combo exists even if no selection change has built the panel.
            EnsureTacPadControlsPanel();
            ResultAction.ActionType = TTacPadControls;
            ResultAction.Command = TacPadControlsAction.ModeAt(_cmbTacPadMode!.SelectedIndex);
            DialogResult = true;
            return;
        }

        if (type == TVJoyButton || type == TVJoyAxis)
        {
            // The device is the combo index plus one. No selection counts as index 0, which is
            // device 1.
            uint device = (uint)(Math.Max(0, _cmbVJoyDevice?.SelectedIndex ?? 0) + 1);
            if (type == TVJoyAxis)
            {
                // The axis value is parsed with the current culture and must lie in 0..32767. A
                // value of 40000, or an empty box, shows a warning and keeps the dialog open.
                if (!int.TryParse(_txtVJoyAxisValue?.Text?.Trim(), out var val) || val < 0 || val > 32767)
                {
                    CustomMessageBox.Show(this, "Please enter an axis value from 0 to 32767.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The axis combo index becomes id 0x30 + index, so index 3 gives 0x33, which
                // EncodeVJoyAxis writes as RX.
                ushort axis = (ushort)(0x30 + Math.Clamp(_cmbVJoyAxis?.SelectedIndex ?? 0, 0, 7));
                ResultAction.ActionType = TVJoyAxis;
                ResultAction.Command = EncodeVJoyAxis(device, axis, val);
            }
            else
            {
                // The button text must parse as a number from 1 to 128. Here 0 or 129 is rejected,
                // whereas TryParseVJoyButton clamps such values.
                if (!uint.TryParse(_txtVJoyButton?.Text?.Trim(), out var b) || b < 1 || b > 128)
                {
                    CustomMessageBox.Show(this, "Please enter a vJoy button number from 1 to 128.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ResultAction.ActionType = TVJoyButton;
                ResultAction.Command = EncodeVJoyButton(device, b);
            }
            DialogResult = true;
            return;
        }
        // The four packed types share one path: BuildPackedSpec validates and builds a spec, which
        // is stored as packed JSON in Command.
        if (type == TRunExecutable || type == TSendNetwork || type == TTouchPanelPage || type == TReverseThrust)
        {
            var packed = BuildPackedSpec(type);
            if (packed == null) return;
            ResultAction.ActionType = type;
            ResultAction.Command = EncodeStepPayload(packed);
            DialogResult = true;
            return;
        }
        // The remaining types use the XAML panels. A key not handled by any branch falls through
        // this switch and still closes with DialogResult true.
        switch (type)
        {
            case TKeyboard:
                // Not Bound is the display text for no chord, so it is rejected the same way as
                // blank text.
                if (string.IsNullOrWhiteSpace(TxtKeyboardDisplay.Text) || TxtKeyboardDisplay.Text == "Not Bound")
                {
                    CustomMessageBox.Show(this, "Please bind a keyboard shortcut.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ResultAction.ActionType = TKeyboard;
                ResultAction.Command = TxtKeyboardDisplay.Text;
                break;
            case TSimConnect:
                // The cleaned name, not the raw box text, is what gets checked for blank and
                // saved.
                var evt = HangarControl.Services.SimConnect.SimEventText.StripEditorArtifacts(TxtSimEventName.Text);
                if (!string.IsNullOrWhiteSpace(evt))
                {
                    ResultAction.ActionType = TSimConnect;
                    ResultAction.Command = evt;
                    // Data is appended as Name|Data only for plain events, as typed; readers try
                    // invariant culture first and then the current culture. Encoded LVAR:, AVAR:
                    // and BVAR: commands are saved alone, which is how LoadStepData and
                    // ApplyEventAndData tell the two forms apart.
                    if (!string.IsNullOrWhiteSpace(TxtSimEventData.Text)
                        && !ResultAction.Command.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                        && !ResultAction.Command.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                        && !ResultAction.Command.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
                        ResultAction.Command += "|" + TxtSimEventData.Text;
                }
                else { CustomMessageBox.Show(this, "Please enter a SimConnect event name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                break;
            case TXPlaneCommand:
                if (!string.IsNullOrWhiteSpace(TxtXPlaneCommand.Text))
                {
                    ResultAction.ActionType = TXPlaneCommand;
                    ResultAction.Command = TxtXPlaneCommand.Text;
                }
                else { CustomMessageBox.Show(this, "Please enter an X-Plane command.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                break;
            case TXPlaneDataRef:
                if (!string.IsNullOrWhiteSpace(TxtXPlaneDataRef.Text))
                {
                    ResultAction.ActionType = TXPlaneDataRef;
                    ResultAction.Command = TxtXPlaneDataRef.Text;
                    // The value is appended only when it is non-blank, so a cleared value saves
                    // the bare DataRef, and loading it shows 1.
                    if (!string.IsNullOrWhiteSpace(TxtXPlaneDataRefValue.Text)) ResultAction.Command += "|" + TxtXPlaneDataRefValue.Text;
                }
                else { CustomMessageBox.Show(this, "Please enter an X-Plane DataRef.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                break;
            case TDcsCommand:
                if (!string.IsNullOrWhiteSpace(TxtDcsCommand.Text))
                {
                    ResultAction.ActionType = TDcsCommand;
                    ResultAction.Command = TxtDcsCommand.Text;
                    if (!string.IsNullOrWhiteSpace(TxtDcsValue.Text)) ResultAction.Command += "|" + TxtDcsValue.Text;
                    // Pulse is stored on its own property, not in Command.
                    ResultAction.DcsPulse = ChkDcsPulse.IsChecked == true;
                }
                else { CustomMessageBox.Show(this, "Please enter a DCS command.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                break;
            case TProgressiveAxis:
                // VmToSpec prefers ProgressiveAxisEvent and falls back to Command, so both are
                // given the trimmed event.
                if (string.IsNullOrWhiteSpace(_txtPAEvent?.Text)) { CustomMessageBox.Show(this, "Please enter a target axis event.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                ResultAction.ActionType = TProgressiveAxis;
                ResultAction.Command = _txtPAEvent.Text.Trim();
                ResultAction.ProgressiveAxisEvent = _txtPAEvent.Text.Trim();
                // Numbers that do not parse leave the new result's own values in place. Parsed
                // numbers are clamped: a 10 ms ramp saves as 50 and a max of 1.5 saves as 1.0.
                // Ramp times parse with the current culture, the max with invariant culture.
                if (int.TryParse(_txtPARampMs?.Text, out var rampMs)) ResultAction.ProgressiveAxisRampMs = Math.Clamp(rampMs, 50, 30000);
                if (double.TryParse(_txtPAMaxValue?.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var maxVal)) ResultAction.ProgressiveAxisMaxValue = Math.Clamp(maxVal, 0.01, 1.0);
                ResultAction.ProgressiveAxisReleaseMode = _cmbPAReleaseMode?.SelectedIndex ?? 0;
                if (int.TryParse(_txtPARampDownMs?.Text, out var rampDownMs)) ResultAction.ProgressiveAxisRampDownMs = Math.Clamp(rampDownMs, 50, 30000);
                break;
        }
        DialogResult = true;
    }

    // ---------- Step action (de)serialization ----------

    private static bool IsEncodedVarAction(string? command) =>
        !string.IsNullOrWhiteSpace(command) &&
        (command.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
         command.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) ||
         command.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fills SimEvent and the optional numeric SimData onto a (kind-typed) spec from a step
    /// Command. LVAR:/AVAR:/BVAR: actions carry their whole encoding in SimEvent with no
    /// number; everything else splits on | into Name|Value as before.
    /// </summary>
    private static void ApplyEventAndData(ButtonBindingStore.ActionSpec spec, string? command)
    {
        // A blank command leaves the spec's event and data untouched.
        if (string.IsNullOrWhiteSpace(command)) return;
        var cmd = command.Trim();
        if (IsEncodedVarAction(cmd))
        {
            spec.SimEvent = cmd;
            // For encoded commands the numeric data is the codec's decoded value, or null when
            // decoding fails.
            spec.SimData = LVarActionCodec.TryDecode(cmd, out var codecSpec) ? codecSpec.Value : (double?)null;
            return;
        }
        // A blank name part gives a null SimEvent. FOO|0,5 fails the invariant parse and then uses
        // the current culture, which gives 0.5 where the comma is the decimal separator; text that
        // neither culture reads leaves SimData unset.
        var parts = cmd.Split('|');
        spec.SimEvent = string.IsNullOrWhiteSpace(parts[0]) ? null : parts[0].Trim();
        if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
        {
            var raw = parts[1].Trim();
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dN))
                spec.SimData = dN;
            else if (double.TryParse(raw, out var dL))
                spec.SimData = dL;
        }
    }

    /// <summary>Invariant-then-current-culture parse of a "|"-separated numeric segment (for the HC variable spec).</summary>
    private static double? ParseNum(string[] parts, int index)
    {
        // A missing or blank segment gives null, so Page|1|| yields a value of 1 and null bounds.
        if (parts.Length <= index || string.IsNullOrWhiteSpace(parts[index])) return null;
        var raw = parts[index].Trim();
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        if (double.TryParse(raw, out var dl)) return dl;
        return null;
    }

    /// <summary>Action types shared between the editor and the binding editor\'s step type ComboBox.</summary>
    public static bool IsCanonicalStepType(string? actionType)
    {
        // Thirteen type names, compared ignoring case but without trimming, so SetFlag with a
        // leading space is not recognised. They are the same types that IsCanonicalStepKind lists
        // as kinds.
        if (actionType == null) return false;
        return actionType.Equals("SetFlag", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("ClearFlag", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("ToggleFlag", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("SetHcVar", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("IncrementHcVar", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("DecrementHcVar", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("VJoyButton", StringComparison.OrdinalIgnoreCase) ||
                actionType.Equals("VJoyAxis", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("RunExecutable", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("SendNetwork", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("TouchPanelPageNav", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("TacPadControls", StringComparison.OrdinalIgnoreCase) ||
               actionType.Equals("ReverseThrust", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kind-based counterpart of IsCanonicalStepType, covering the same thirteen action types.
    /// </summary>
    public static bool IsCanonicalStepKind(ButtonBindingStore.ActionKind kind) =>
        kind is ButtonBindingStore.ActionKind.SetFlag or ButtonBindingStore.ActionKind.ClearFlag or ButtonBindingStore.ActionKind.ToggleFlag
             or ButtonBindingStore.ActionKind.SetHcVar or ButtonBindingStore.ActionKind.IncrementHcVar or ButtonBindingStore.ActionKind.DecrementHcVar
             or ButtonBindingStore.ActionKind.ReverseThrust
             or ButtonBindingStore.ActionKind.VJoyButton or ButtonBindingStore.ActionKind.VJoyAxis
             or ButtonBindingStore.ActionKind.RunExecutable or ButtonBindingStore.ActionKind.SendNetwork or ButtonBindingStore.ActionKind.TouchPanelPageNav
             or ButtonBindingStore.ActionKind.TacPadControls;

    /// <summary>
    /// JSON shape of the packed Command used by the run, network, touch-panel and reverse-thrust
    /// types. Each kind sets only its own properties; the rest stay null and are left out when
    /// written.
    /// </summary>
    internal sealed class StepPayload
    {
        public string? Path { get; set; }
        public string? Args { get; set; }
        public string? WorkDir { get; set; }
        public int? Window { get; set; }
        public int? Protocol { get; set; }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public string? Payload { get; set; }
        public bool? Newline { get; set; }
        public string? Panel { get; set; }
        public int? Page { get; set; }
        public string? Profile { get; set; }
        public bool? Disengage { get; set; }
    }

    /// <summary>
    /// Null properties are left out on write. Property names keep their C# casing and are matched
    /// case-sensitively on read, which are the System.Text.Json defaults.
    /// </summary>
    private static readonly JsonSerializerOptions s_payloadJson = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Packs the run/network/touch-panel/reverse-thrust spec's fields into a StepActionVm.Command string.</summary>
    public static string EncodeStepPayload(ButtonBindingStore.ActionSpec spec)
    {
        // A RunExecutable spec with path app.exe, no args and window 0 becomes
        // {"Path":"app.exe","Window":0}. A kind not handled below gives {}.
        var payload = new StepPayload();
        switch (spec.Kind)
        {
            case ButtonBindingStore.ActionKind.RunExecutable:
                payload.Path = spec.ExecutablePath;
                payload.Args = spec.ExecutableArgs;
                payload.WorkDir = spec.ExecutableWorkingDir;
                payload.Window = spec.ExecutableWindowStyle;
                break;
            case ButtonBindingStore.ActionKind.SendNetwork:
                payload.Protocol = spec.NetworkProtocol;
                payload.Host = spec.NetworkHost;
                payload.Port = spec.NetworkPort;
                payload.Payload = spec.NetworkPayload;
                payload.Newline = spec.NetworkAppendNewline;
                break;
            case ButtonBindingStore.ActionKind.TouchPanelPageNav:
                // A blank target id is written as absent, which decodes back to null, the All
                // Panels selection in the editor.
                payload.Panel = string.IsNullOrWhiteSpace(spec.TouchPanelTargetId) ? null : spec.TouchPanelTargetId;
                payload.Page = spec.TouchPanelPageTarget;
                break;
            case ButtonBindingStore.ActionKind.ReverseThrust:
                payload.Profile = spec.ReverseThrustProfileJson;
                payload.Disengage = spec.ReverseThrustDisengage;
                break;
        }
        return JsonSerializer.Serialize(payload, s_payloadJson);
    }

    /// <summary>
    /// Zeroed payload (all-null) when Command is empty or isn\'t JSON, e.g. a guided editor picked the
    /// type fresh and hasn\'t saved anything yet. Callers decide what a missing field means per action type.
    /// </summary>
    private static StepPayload DecodeStepPayload(string? command)
    {
        // Only text that starts with { after leading whitespace is tried as JSON. A parse error or
        // a null result falls back to an all-null payload.
        if (!string.IsNullOrWhiteSpace(command) && command.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                var p = JsonSerializer.Deserialize<StepPayload>(command, s_payloadJson);
                if (p != null) return p;
            }
            catch { /* not a packed payload, fall through */ }
        }
        return new StepPayload();
    }

    /// <summary>
    /// Overwrites only the fields Kind actually uses from the decoded payload. Both the flat
    /// editor (VmToSpec) and the guided panels (LoadRunExecutableFields etc.) funnel through the
    /// spec as their single source of truth, hence the setters live on the spec, not VM/UI.
    /// </summary>
    private static void ApplyStepPayload(ButtonBindingStore.ActionSpec spec, string? command)
    {
        var p = DecodeStepPayload(command);
        switch (spec.Kind)
        {
            case ButtonBindingStore.ActionKind.RunExecutable:
                spec.ExecutablePath = p.Path;
                spec.ExecutableArgs = p.Args;
                spec.ExecutableWorkingDir = p.WorkDir;
                spec.ExecutableWindowStyle = p.Window ?? 0;
                break;
            case ButtonBindingStore.ActionKind.SendNetwork:
                spec.NetworkProtocol = p.Protocol ?? 0;
                spec.NetworkHost = p.Host ?? "127.0.0.1";
                spec.NetworkPort = p.Port ?? 0;
                spec.NetworkPayload = p.Payload;
                spec.NetworkAppendNewline = p.Newline ?? false;
                break;
            case ButtonBindingStore.ActionKind.TouchPanelPageNav:
                spec.TouchPanelTargetId = string.IsNullOrWhiteSpace(p.Panel) ? null : p.Panel;
                spec.TouchPanelPageTarget = p.Page ?? -1;
                break;
            case ButtonBindingStore.ActionKind.ReverseThrust:
                spec.ReverseThrustProfileJson = p.Profile;
                spec.ReverseThrustDisengage = p.Disengage ?? false;
                break;
        }
    }

    /// <summary>Converts a flat step-edit DTO back into an ActionSpec so the chained-action dialog can decompose it.</summary>
    public static ButtonBindingStore.ActionSpec VmToSpec(StepActionVm? vm)
    {
        // A null vm gives an empty spec with no chain data.
        var spec = new ButtonBindingStore.ActionSpec();
        if (vm == null) return spec;
        // The type is trimmed and upper-cased, so a type written as simconnect with surrounding
        // spaces maps like SimConnect. Types not listed get Kind None.
        var type = (vm.ActionType?.Trim() ?? "").ToUpperInvariant();
        var cmd = vm.Command ?? "";
        switch (type)
        {
            // A blank chord is stored as null rather than empty text.
            case "KEYBOARD": spec.Kind = ButtonBindingStore.ActionKind.Keyboard; spec.KeyboardChord = string.IsNullOrWhiteSpace(cmd) ? null : cmd; break;
            case "SIMCONNECT": spec.Kind = ButtonBindingStore.ActionKind.SimConnect; ApplyEventAndData(spec, cmd); break;
            case "XPLANECOMMAND": spec.Kind = ButtonBindingStore.ActionKind.XPlaneCommand; spec.SimEvent = string.IsNullOrWhiteSpace(cmd) ? null : cmd.Trim(); break;
            case "XPLANEDATAREF": spec.Kind = ButtonBindingStore.ActionKind.XPlaneDataRef; ApplyEventAndData(spec, cmd); break;
            case "DCSCOMMAND": spec.Kind = ButtonBindingStore.ActionKind.DcsCommand; ApplyEventAndData(spec, cmd); spec.DcsPulse = vm.DcsPulse; break;
            case "PAUSE": spec.Kind = ButtonBindingStore.ActionKind.Pause; break;
            case "SETHCVAR":
            case "INCREMENTHCVAR":
            case "DECREMENTHCVAR":
            {
                // "Name|Value|Min|Max"
                spec.Kind = type.Equals("IncrementHcVar", StringComparison.OrdinalIgnoreCase) ? ButtonBindingStore.ActionKind.IncrementHcVar :
                            type.Equals("DecrementHcVar", StringComparison.OrdinalIgnoreCase) ? ButtonBindingStore.ActionKind.DecrementHcVar :
                            ButtonBindingStore.ActionKind.SetHcVar;
                // type is already upper-case here, and the case-insensitive compares above pick
                // Increment or Decrement, with Set for the rest. Page|1|0|3 gives name Page, value
                // 1, min 0 and max 3; blank or unreadable segments become null.
                var parts = cmd.Split('|');
                spec.HcVarName = parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0].Trim() : null;
                spec.HcVarValue = ParseNum(parts, 1);
                spec.HcVarMin = ParseNum(parts, 2);
                spec.HcVarMax = ParseNum(parts, 3);
                break;
            }
            case "TOGGLEFLAG":
            case "SETFLAG":
            case "CLEARFLAG":
            {
                // Same pattern for flags: ClearFlag and ToggleFlag by name, SetFlag otherwise. A
                // blank command gives a null flag name.
                spec.Kind = type.Equals("ClearFlag", StringComparison.OrdinalIgnoreCase) ? ButtonBindingStore.ActionKind.ClearFlag :
                           type.Equals("ToggleFlag", StringComparison.OrdinalIgnoreCase) ? ButtonBindingStore.ActionKind.ToggleFlag :
                           ButtonBindingStore.ActionKind.SetFlag;
                spec.FlagName = string.IsNullOrWhiteSpace(cmd) ? null : cmd.Trim();
                break;
            }
            case "VJOYBUTTON":
                // A command that does not parse gives Kind None, not a vJoy kind with preset
                // numbers.
                if (TryParseVJoyButton(cmd, out var vjDeviceBtn, out var vjBtn)) { spec.Kind = ButtonBindingStore.ActionKind.VJoyButton; spec.VJoyDeviceId = vjDeviceBtn; spec.VJoyButtonNumber = vjBtn; }
                else spec.Kind = ButtonBindingStore.ActionKind.None;
                break;
            case "VJOYAXIS":
                if (TryParseVJoyAxis(cmd, out var vjDeviceAxis, out var vjAxisId, out var vjAxisVal)) { spec.Kind = ButtonBindingStore.ActionKind.VJoyAxis; spec.VJoyDeviceId = vjDeviceAxis; spec.VJoyAxisId = vjAxisId; spec.VJoyAxisValue = vjAxisVal; }
                else spec.Kind = ButtonBindingStore.ActionKind.None;
                break;
            case "RUNEXECUTABLE":
                spec.Kind = ButtonBindingStore.ActionKind.RunExecutable;
                ApplyStepPayload(spec, cmd);
                break;
            case "SENDNETWORK":
                spec.Kind = ButtonBindingStore.ActionKind.SendNetwork;
                ApplyStepPayload(spec, cmd);
                break;
            case "TOUCHPANELPAGE":
            case "TOUCHPANELPAGENAV":
                spec.Kind = ButtonBindingStore.ActionKind.TouchPanelPageNav;
                ApplyStepPayload(spec, cmd);
                break;
            case "REVERSETHRUST":
                spec.Kind = ButtonBindingStore.ActionKind.ReverseThrust;
                ApplyStepPayload(spec, cmd);
                break;
            case "TACPADCONTROLS":
                spec.Kind = ButtonBindingStore.ActionKind.TacPadControls;
                // The spec stores ModeAt of the index that IndexOf finds for the command, the same
                // mapping that LoadStepData and BtnOK_Click use.
                spec.SimEvent = TacPadControlsAction.ModeAt(TacPadControlsAction.IndexOf(cmd));
                break;
            case "PROGRESSIVEAXIS":
                spec.Kind = ButtonBindingStore.ActionKind.ProgressiveAxis;
                // The dedicated event property takes priority; the trimmed Command is used only
                // when that property is blank.
                spec.ProgressiveAxisEvent = !string.IsNullOrWhiteSpace(vm.ProgressiveAxisEvent) ? vm.ProgressiveAxisEvent.Trim() : (string.IsNullOrWhiteSpace(cmd) ? null : cmd.Trim());
                spec.ProgressiveAxisRampMs = vm.ProgressiveAxisRampMs;
                spec.ProgressiveAxisMaxValue = vm.ProgressiveAxisMaxValue;
                spec.ProgressiveAxisReleaseMode = vm.ProgressiveAxisReleaseMode;
                spec.ProgressiveAxisRampDownMs = vm.ProgressiveAxisRampDownMs;
                break;
            default:
                spec.Kind = ButtonBindingStore.ActionKind.None;
                break;
        }
        // The chain delay and a copied chain list are set for every kind, including None. An empty
        // chain becomes null.
        spec.ChainDelayMs = vm.ChainDelayMs;
        spec.ChainedActions = vm.ChainedActions != null && vm.ChainedActions.Count > 0 ? new List<ButtonBindingStore.ActionSpec>(vm.ChainedActions) : null;
        return spec;
    }

    /// <summary>Converts a (possibly chained-decomposed) spec back into a flat step-edit DTO, defaulting unset fields.</summary>
    public static StepActionVm SpecToVm(ButtonBindingStore.ActionSpec? spec, int stepNumber)
    {
        // A null spec gives an Unknown step with no command. LoadStepData sends Unknown to the
        // default type.
        var vm = new StepActionVm { StepNumber = stepNumber };
        if (spec == null) { vm.ActionType = "Unknown"; return vm; }
        // Each kind maps to the ActionType key this dialog uses. None, and any kind not listed,
        // map to Unknown.
        vm.ActionType = spec.Kind switch
        {
            ButtonBindingStore.ActionKind.Keyboard => TKeyboard,
            ButtonBindingStore.ActionKind.SimConnect => TSimConnect,
            ButtonBindingStore.ActionKind.XPlaneCommand => TXPlaneCommand,
            ButtonBindingStore.ActionKind.XPlaneDataRef => TXPlaneDataRef,
            ButtonBindingStore.ActionKind.DcsCommand => TDcsCommand,
            ButtonBindingStore.ActionKind.Pause => "Pause",
            ButtonBindingStore.ActionKind.SetHcVar => "SetHcVar",
            ButtonBindingStore.ActionKind.IncrementHcVar => "IncrementHcVar",
            ButtonBindingStore.ActionKind.DecrementHcVar => "DecrementHcVar",
            ButtonBindingStore.ActionKind.SetFlag => "SetFlag",
            ButtonBindingStore.ActionKind.ClearFlag => "ClearFlag",
            ButtonBindingStore.ActionKind.ToggleFlag => "ToggleFlag",
            ButtonBindingStore.ActionKind.ProgressiveAxis => TProgressiveAxis,
            ButtonBindingStore.ActionKind.VJoyButton => TVJoyButton,
            ButtonBindingStore.ActionKind.VJoyAxis => TVJoyAxis,
            ButtonBindingStore.ActionKind.RunExecutable => TRunExecutable,
            ButtonBindingStore.ActionKind.SendNetwork => TSendNetwork,
            ButtonBindingStore.ActionKind.TouchPanelPageNav => TTouchPanelPage,
            ButtonBindingStore.ActionKind.ReverseThrust => TReverseThrust,
            ButtonBindingStore.ActionKind.TacPadControls => TTacPadControls,
            _ => "Unknown"
        };

        switch (spec.Kind)
        {
            case ButtonBindingStore.ActionKind.Keyboard: vm.Command = spec.KeyboardChord ?? ""; break;
            case ButtonBindingStore.ActionKind.SetHcVar:
            case ButtonBindingStore.ActionKind.IncrementHcVar:
            case ButtonBindingStore.ActionKind.DecrementHcVar:
            {
                // HcVar numbers are written with invariant culture, with empty text for nulls, so
                // value 1.5 and no bounds give Page|1.5||.
                string v = spec.HcVarValue is { } hv ? hv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                string m = spec.HcVarMin is { } mn ? mn.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                string x = spec.HcVarMax is { } mx ? mx.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                vm.Command = $"{spec.HcVarName ?? ""}|{v}|{m}|{x}";
                break;
            }
            case ButtonBindingStore.ActionKind.SetFlag:
            case ButtonBindingStore.ActionKind.ClearFlag:
            case ButtonBindingStore.ActionKind.ToggleFlag:
                vm.Command = spec.FlagName ?? "";
                break;
            case ButtonBindingStore.ActionKind.ProgressiveAxis:
                vm.Command = spec.ProgressiveAxisEvent ?? "";
                vm.ProgressiveAxisEvent = spec.ProgressiveAxisEvent;
                vm.ProgressiveAxisRampMs = spec.ProgressiveAxisRampMs;
                vm.ProgressiveAxisMaxValue = spec.ProgressiveAxisMaxValue;
                vm.ProgressiveAxisReleaseMode = spec.ProgressiveAxisReleaseMode;
                vm.ProgressiveAxisRampDownMs = spec.ProgressiveAxisRampDownMs;
                break;
            case ButtonBindingStore.ActionKind.Pause: vm.Command = ""; break;
            // Runs the stored mode through IndexOf and ModeAt, matching how VmToSpec reads it.
            case ButtonBindingStore.ActionKind.TacPadControls: vm.Command = TacPadControlsAction.ModeAt(TacPadControlsAction.IndexOf(spec.SimEvent)); break;
            case ButtonBindingStore.ActionKind.VJoyButton:
                vm.Command = EncodeVJoyButton(spec.VJoyDeviceId, spec.VJoyButtonNumber);
                break;
            case ButtonBindingStore.ActionKind.VJoyAxis:
                vm.Command = EncodeVJoyAxis(spec.VJoyDeviceId, spec.VJoyAxisId, spec.VJoyAxisValue);
                break;
            case ButtonBindingStore.ActionKind.ReverseThrust:
            case ButtonBindingStore.ActionKind.RunExecutable:
            case ButtonBindingStore.ActionKind.SendNetwork:
            case ButtonBindingStore.ActionKind.TouchPanelPageNav:
                // These four kinds share the packed JSON form that ApplyStepPayload reads back.
                vm.Command = EncodeStepPayload(spec);
                break;
            case ButtonBindingStore.ActionKind.XPlaneCommand:
                vm.Command = spec.SimEvent ?? "";
                break;
            case ButtonBindingStore.ActionKind.SimConnect:
            case ButtonBindingStore.ActionKind.XPlaneDataRef:
            case ButtonBindingStore.ActionKind.DcsCommand:
            {
                // "Name|Value" when data exists
                var ev = spec.SimEvent ?? "";
                // Data is appended only to a non-empty, non-encoded event that has a value.
                // SimEvent FOO with SimData 0.5 gives FOO|0.5, while an LVAR: encoding is kept
                // alone.
                vm.Command = (ev.Length > 0 && !IsEncodedVarAction(ev) && spec.SimData != null)
                    ? ev + "|" + spec.SimData.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : ev;
                if (spec.Kind == ButtonBindingStore.ActionKind.DcsCommand) vm.DcsPulse = spec.DcsPulse;
                break;
            }
            // Kinds with no Command form here, including None, get an empty command.
            default:
                vm.Command = "";
                break;
        }
        // The chain is copied as in VmToSpec, so the vm and the spec do not share a list, and an
        // empty chain becomes null.
        vm.ChainDelayMs = spec.ChainDelayMs;
        vm.ChainedActions = spec.ChainedActions != null && spec.ChainedActions.Count > 0 ? new List<ButtonBindingStore.ActionSpec>(spec.ChainedActions) : null;
        return vm;
    }
}
