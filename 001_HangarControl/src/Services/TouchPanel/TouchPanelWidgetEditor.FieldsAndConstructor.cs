/*
 * Builds the form for editing one touch-panel widget and, when given an existing widget, applies
 * edits to it live as the user works. Every input is a readonly control field created up front.
 * The constructor stores the grid cell, the widget, the callback and the list of panels, then
 * records a JSON snapshot of the widget. It then builds the sections into a scrolling stack and
 * loads the widget's values, and only after that subscribes the change handlers that call
 * ApplyToLiveWidget. Because of that order, filling the form during the load does not fire the
 * handlers subscribed here.
 */
using System.IO;
using System.Text.Json;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using HangarControl.Models;
using HangarControl.Services.Remote;
using IOPath = System.IO.Path;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelWidgetEditor : UserControl
{
    // Widget type selector
    private readonly ComboBox _cmbWidgetType = new ComboBox();
    /// <summary>
    /// The label box is turned into a multi-line box in the constructor, where its Enter handling
    /// is also changed.
    /// </summary>
    private readonly TextBox _txtLabel = new TextBox();
    private readonly TextBox _txtTopLabel = new TextBox();
    private readonly TextBox _txtTopLabelColor = new TextBox();
    /// <summary>
    /// Colour swatch next to the top-label colour box; the constructor repaints it from the box
    /// text on every change.
    /// </summary>
    private readonly Border _topLabelColorPreview = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };
    private readonly TextBox _txtTopLabelFontSize = new TextBox();
    private readonly TextBox _txtBgColor = new TextBox();
    private readonly TextBox _txtTextColor = new TextBox();
    private readonly TextBox _txtFontSize = new TextBox();
    private readonly ComboBox _cmbIconCategory = new ComboBox();
    private readonly ComboBox _cmbIcon = new ComboBox();
    private readonly TextBox _txtIconColor = new TextBox();
    private readonly TextBox _txtIconSize = new TextBox();
    /// <summary>
    /// The width and height percentages start at "100" and the offsets below start at "0", so a new
    /// widget opens with neutral numbers rather than empty boxes.
    /// </summary>
    private readonly TextBox _txtIconWidthPct = new TextBox { Text = "100" };
    private readonly TextBox _txtIconHeightPct = new TextBox { Text = "100" };
    private readonly TextBox _txtIconOffsetX = new TextBox { Text = "0" };
    private readonly TextBox _txtIconOffsetY = new TextBox { Text = "0" };
    private readonly TextBox _txtIconOnText = new TextBox();
    private readonly TextBox _txtIconOffText = new TextBox();
    private readonly ComboBox _cmbLabelHAlign = new ComboBox();
    private readonly ComboBox _cmbLabelVAlign = new ComboBox();
    private readonly TextBox _txtTopLabelOffsetX = new TextBox { Text = "0" };
    private readonly TextBox _txtTopLabelOffsetY = new TextBox { Text = "0" };
    private readonly TextBox _txtLabelOffsetX = new TextBox { Text = "0" };
    private readonly TextBox _txtLabelOffsetY = new TextBox { Text = "0" };
    private readonly TextBox _txtValueOffsetX = new TextBox { Text = "0" };
    private readonly TextBox _txtValueOffsetY = new TextBox { Text = "0" };
    /// <summary>
    /// Larger preview of the chosen icon; the icon selection and the on/off text handlers refresh
    /// it.
    /// </summary>
    private readonly Image _iconPreview = new Image { Width = 52, Height = 52 };
    /// <summary>
    /// This swatch and the two below follow the same pattern: a 16×16 rounded square that is
    /// repainted whenever its paired colour box changes.
    /// </summary>
    private readonly Border _bgPreview = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };
    private readonly Border _textPreview = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };
    private readonly Border _iconColorPreview = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };
    /// <summary>
    /// FgNormal is used in a field initializer, which C# allows only for static members, so it is a
    /// shared brush and not per-editor state.
    /// </summary>
    private readonly CheckBox _chkCustomStateIcons = new CheckBox
    {
        Content = "Separate On/Off Images",
        Foreground = FgNormal,
        Margin = new Thickness(0, 4, 0, 4)
    };
    /// <summary>
    /// Starts collapsed, so the separate on/off image inputs stay hidden until something makes the
    /// panel visible.
    /// </summary>
    private readonly StackPanel _customIconPanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly TextBox _txtIconAssetOn = new TextBox();
    private readonly TextBox _txtIconAssetOff = new TextBox();

    // ── Border color ──────────────────────────────────────────────
    private readonly TextBox _txtBorderColor      = new TextBox();
    /// <summary>
    /// The border colour box repaints this swatch on every keystroke but applies to the widget only
    /// on LostFocus.
    /// </summary>
    private readonly Border  _borderColorPreview  = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };
    private readonly TextBox _txtBorderWidth      = new TextBox();

    // ── Press animation ──────────────────────────────────────────
    private readonly CheckBox _chkPressAnimation  = new CheckBox
    {
        Content = "Press Animation", Foreground = FgNormal,
        IsChecked = true, Margin = new Thickness(0, 4, 0, 4),
        ToolTip = "Show visual depression on touch"
    };
    /// <summary>
    /// For the three press colours, the constructor wires only the swatch updates; no
    /// ApplyToLiveWidget handler is attached to these boxes here.
    /// </summary>
    private readonly TextBox _txtPressBgColor   = new TextBox();
    private readonly Border  _pressBgPreview    = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };
    private readonly TextBox _txtPressTextColor = new TextBox();
    private readonly Border  _pressTextPreview  = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };
    private readonly TextBox _txtPressGlowColor = new TextBox();
    private readonly Border  _pressGlowPreview  = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0) };


    // Action configuration
    private readonly ComboBox _cmbActionType = new ComboBox();
    /// <summary>
    /// Host grid for the per-action-type input panels; ShowActiveActionPanel runs when the action
    /// type changes and once at the end of the constructor.
    /// </summary>
    private readonly Grid _actionContainer = new Grid();

    // Sim event fields
    private readonly TextBox _txtSimEvent = new TextBox();
    /// <summary>
    /// Sim event name and data each push to the live widget only when focus leaves the box.
    /// </summary>
    private readonly TextBox _txtSimData = new TextBox();

    // Keyboard field
    private readonly TextBox _txtKeyboard = new TextBox();

    // X-Plane fields
    private readonly TextBox _txtXPlaneCmd = new TextBox();
    /// <summary>
    /// The X-Plane command, dataref and dataref value each apply on LostFocus.
    /// </summary>
    private readonly TextBox _txtXPlaneDataRef = new TextBox();
    private readonly TextBox _txtXPlaneDataRefValue = new TextBox();

    // DCS fields
    private readonly TextBox _txtDcsCmd = new TextBox();
    /// <summary>
    /// The DCS value applies on LostFocus, and the pulse box applies on both Checked and Unchecked
    /// so either toggle direction is sent.
    /// </summary>
    private readonly TextBox _txtDcsValue = new TextBox();
    private readonly CheckBox _chkDcsPulse = new CheckBox
    {
        Content = "Pulse (press + release)",
        Foreground = FgNormal,
        IsChecked = true
    };

    // Flag fields
    private readonly TextBox _txtFlagName = new TextBox();
    /// <summary>
    /// Only the flag name has a live-update handler in the constructor; the flag action combo is
    /// not wired here.
    /// </summary>
    private readonly ComboBox _cmbFlagAction = new ComboBox();

    // HC Variable fields
    private readonly TextBox _txtHcVarName = new TextBox();
    /// <summary>
    /// Of the HC variable inputs, only name and value are wired to ApplyToLiveWidget here; min, max
    /// and action are not.
    /// </summary>
    private readonly TextBox _txtHcVarValue = new TextBox();
    private readonly TextBox _txtHcVarMin = new TextBox();
    private readonly TextBox _txtHcVarMax = new TextBox();
    private readonly ComboBox _cmbHcVarAction = new ComboBox();

    // Execute Program fields
    private readonly TextBox _txtExePath = new TextBox();
    private readonly TextBox _txtExeArgs = new TextBox();
    private readonly TextBox _txtExeWorkingDir = new TextBox();
    /// <summary>
    /// The execute-program inputs have no handlers subscribed in the constructor.
    /// </summary>
    private readonly ComboBox _cmbExeWindowStyle = new ComboBox();

    // Network fields
    private readonly ComboBox _cmbNetProtocol = new ComboBox();
    /// <summary>
    /// The host box starts as the loopback address, so a network action targets the local machine
    /// unless it is edited.
    /// </summary>
    private readonly TextBox _txtNetHost = new TextBox { Text = "127.0.0.1" };
    private readonly TextBox _txtNetPort = new TextBox();
    private readonly TextBox _txtNetPayload = new TextBox();
    /// <summary>
    /// Network protocol, port, payload and this newline option have no live-update handlers wired
    /// in the constructor.
    /// </summary>
    private readonly CheckBox _chkNetNewline = new CheckBox { Content = "Add a new line at the end", Foreground = FgNormal, Margin = new Thickness(0, 2, 0, 4) };

    // vJoy output fields
    private readonly ComboBox _cmbVJoyDevice = new ComboBox();
    private readonly ComboBox _cmbVJoyType = new ComboBox();
    /// <summary>
    /// The button number starts at "1" and the axis value at "16384".
    /// </summary>
    private readonly TextBox _txtVJoyButtonNumber = new TextBox { Text = "1" };
    private readonly ComboBox _cmbVJoyAxis = new ComboBox();
    /// <summary>
    /// These two sub-panels start in opposite states, the button panel visible and the axis panel
    /// collapsed, so a fresh form shows the button inputs.
    /// </summary>
    private readonly TextBox _txtVJoyAxisValue = new TextBox { Text = "16384" };
    private readonly StackPanel _vjoyButtonSubPanel = new StackPanel();
    private readonly StackPanel _vjoyAxisSubPanel = new StackPanel { Visibility = Visibility.Collapsed };

    // Page navigation fields
    private readonly TextBox _txtPageNavTarget = new TextBox();
    /// <summary>
    /// The page target, navigation mode and panel target are not wired to live updates in the
    /// constructor.
    /// </summary>
    private readonly ComboBox _cmbPageNavMode = new ComboBox();

    // Change panel fields
    private readonly ComboBox _cmbPanelTarget = new ComboBox();

    // TacPad action fields
    private readonly ComboBox _cmbTacPadMode = new ComboBox();

    // All available panels
    private List<TouchPanelConfig> _availablePanels = new();

    // State configuration
    private readonly CheckBox _chkStateEnabled = new CheckBox
    {
        Content = "Enable Active State (Watch Variable and/or Selection Group)",
        Foreground = FgNormal
    };
    /// <summary>
    /// The watch type, variable, units and threshold feed the active-state rules; none of them is
    /// wired to ApplyToLiveWidget in the constructor.
    /// </summary>
    private readonly ComboBox _cmbWatchType = new ComboBox();
    private readonly TextBox _txtWatchVar = new TextBox();
    private readonly TextBox _txtWatchUnits = new TextBox();
    private readonly TextBox _txtWatchThreshold = new TextBox();

    // Rotation options
    private readonly CheckBox _chkRotateFromStates = new CheckBox
    {
        Content = "Rotate to match position (each rule sets its own angle)",
        Foreground = FgNormal, Margin = new Thickness(0,6,0,2)
    };


    /// <summary>
    /// The continuous rotation parameters below (degrees per unit, zero value, base angle, min and
    /// max) sit alongside this option.
    /// </summary>
    private readonly CheckBox _chkRotateWithWatch = new CheckBox
    {
        Content = "Rotate continuously from the variable",
        Foreground = FgNormal, Margin = new Thickness(0,2,0,2)
    };
    private readonly TextBox _txtRotateDegPerUnit = new TextBox();
    private readonly TextBox _txtRotateZeroValue = new TextBox();
    private readonly TextBox _txtRotateBaseDeg = new TextBox();
    private readonly TextBox _txtRotateMin = new TextBox();
    private readonly TextBox _txtRotateMax = new TextBox();
    /// <summary>
    /// Holds the rotation inputs as a group; the constructor adds no visibility handler for it.
    /// </summary>
    private readonly StackPanel _rotatePanel = new StackPanel();
    private readonly TextBox _txtActiveBg = new TextBox();
    private readonly TextBox _txtActiveText = new TextBox();
    private readonly TextBox _txtActiveIconColor = new TextBox();
    private readonly TextBox _txtActiveLabel = new TextBox();
    private readonly TextBox _txtSelectionGroup = new TextBox();
    /// <summary>
    /// Read-only, so the user cannot type an armed axis here; any text in it is set by code.
    /// </summary>
    private readonly TextBox _txtArmedAxis = new TextBox { IsReadOnly = true };
    /// <summary>
    /// Shown or hidden directly by the Checked and Unchecked handlers of the active-state box.
    /// </summary>
    private readonly StackPanel _statePanel = new StackPanel();
    private readonly StackPanel _multiStatePanel = new StackPanel();
    private readonly StackPanel _multiStateListPanel = new StackPanel();
    /// <summary>
    /// Editable rows for the multi-position rules, kept in a list so that the rows displayed and
    /// the list stay in step.
    /// </summary>
    private readonly List<WatchStateEntry> _watchStateEntries = new();
    private int _positionCount = 1; // 1 for a fresh widget

    // Display values
    private readonly CheckBox _chkDisplayEnabled = new CheckBox
    {
        Content = "Enable Display Values",
        Foreground = FgNormal
    };
    /// <summary>
    /// Shown or hidden by the display-values check box, the same way the state panel follows its
    /// own box.
    /// </summary>
    private readonly StackPanel _displayPanel = new StackPanel();
    private readonly StackPanel _displayListPanel = new StackPanel();
    private readonly List<DisplayValueEntry> _displayEntries = new();

    /// <summary>
    /// Action input panels keyed by a string, one entry per action kind.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _actionPanels = new();

    // ── Per-press-type action tabs ───────────────────────────────
    private readonly StackPanel _pressTypeBar = new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0, 0, 0, 6)
    };
    /// <summary>
    /// The press-type tab that is open starts as "short".
    /// </summary>
    private string _activePressType = "short";
    /// <summary>
    /// Per-press-type action data keyed by the same strings as the active tab.
    /// </summary>
    private readonly Dictionary<string, PressTypeData> _pressTypeData = new();
    /// <summary>
    /// The timing defaults are 500 ms for the longest short press, 1000 ms for the shortest long
    /// press, 100 ms between hold repeats and 300 ms for the double-tap window.
    /// </summary>
    private readonly TextBox _txtShortMaxMs = new TextBox { Text = "500" };
    private readonly TextBox _txtLongMinMs = new TextBox { Text = "1000" };
    private readonly TextBox _txtHoldRepeatMs = new TextBox { Text = "100" };
    private readonly TextBox _txtDoubleTapMs = new TextBox { Text = "300" };
    /// <summary>
    /// Its tooltip explains what the two states mean; the box itself has no handler in the
    /// constructor.
    /// </summary>
    private readonly CheckBox _chkHoldContinuous = new CheckBox
    {
        Content = "Continuous hold (key stays down, repeats as fast as controller buttons)",
        Foreground = FgNormal,
        Margin = new Thickness(0, 2, 0, 4),
        ToolTip = "On: a held key stays down and sim events repeat about 30 times a second, the same as a controller button set to Continuous. Off: Hold repeats every Hold Repeat (ms)."
    };

    // Action mode (single / sequence)
    private readonly ComboBox _cmbActionMode = new ComboBox();
    /// <summary>
    /// Sequence, step and toggle panels start collapsed and the single-action panel starts visible;
    /// UpdateActionModeVisibility is called at the end of the constructor to match them to the
    /// chosen mode.
    /// </summary>
    private readonly ListBox _sequenceListBox = new ListBox();
    private readonly StackPanel _sequencePanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly ListBox _stepListBox = new ListBox();
    private readonly StackPanel _stepPanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly StackPanel _togglePanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly TextBox _txtToggleOnType = new TextBox();
    private readonly TextBox _txtToggleOnCmd = new TextBox();
    private readonly TextBox _txtToggleOffType = new TextBox();
    private readonly TextBox _txtToggleOffCmd = new TextBox();
    private readonly StackPanel _singleActionPanel = new StackPanel();

    // Guard condition fields
    private readonly CheckBox _chkGuardEnabled = new CheckBox
    {
        Content = "Enable Guard Condition",
        Foreground = FgNormal,
        Margin = new Thickness(0, 0, 0, 4)
    };
    /// <summary>
    /// Starts collapsed; the comparison value defaults to "0", so an enabled guard compares against
    /// zero until it is edited.
    /// </summary>
    private readonly StackPanel _guardPanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly ComboBox _cmbGuardVarType = new ComboBox();
    private readonly TextBox _txtGuardVariable = new TextBox();
    private readonly ComboBox _cmbGuardOperator = new ComboBox();
    private readonly TextBox _txtGuardValue = new TextBox { Text = "0" };

    // Gauge display fields
    private readonly ComboBox _cmbGaugeSelect = new ComboBox();
    private readonly ComboBox _cmbGaugeVariant = new ComboBox();
    private readonly StackPanel _gaugePanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly StackPanel _gaugeInputsPanel = new StackPanel();
    /// <summary>
    /// One row object per gauge input, kept in order so the gauge inputs panel and this list stay
    /// aligned.
    /// </summary>
    private readonly List<GaugeInputRow> _gaugeInputRows = new List<GaugeInputRow>();

    // Custom widget shape (corner cutouts) fields
    private readonly StackPanel _cutoutPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBox _txtCutLeft = new TextBox();
    private readonly TextBox _txtCutRight = new TextBox();
    private readonly TextBox _txtCutTop = new TextBox();
    private readonly TextBox _txtCutBottom = new TextBox();
    /// <summary>
    /// Small wrapping text line under the corner-cutout inputs, used to show status for those
    /// inputs.
    /// </summary>
    private readonly TextBlock _cutoutStatus = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

    // Image widget fields
    private readonly TextBox _txtImageAsset = new TextBox();
    private readonly ComboBox _cmbImageFit = new ComboBox();
    /// <summary>
    /// The crop offsets and rotation all start at "0", so a new image is shown whole and unrotated.
    /// </summary>
    private readonly TextBox _txtCropTop = new TextBox { Text = "0" };
    private readonly TextBox _txtCropRight = new TextBox { Text = "0" };
    private readonly TextBox _txtCropBottom = new TextBox { Text = "0" };
    private readonly TextBox _txtCropLeft = new TextBox { Text = "0" };
    private readonly TextBox _txtRotation = new TextBox { Text = "0" };
    private readonly StackPanel _imagePanel = new StackPanel();

    // WebView widget fields
    private readonly StackPanel _webViewPanel = new StackPanel { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Single URL input, shown inside a panel that starts collapsed.
    /// </summary>
    private readonly TextBox _txtWebViewUrl = new TextBox();

    // Slider widget fields
    private readonly StackPanel _sliderPanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly StackPanel _sliderSteppedPanel = new StackPanel();
    /// <summary>
    /// Stepped inputs start visible and continuous inputs collapsed, so the slider section opens in
    /// its stepped layout.
    /// </summary>
    private readonly StackPanel _sliderContinuousPanel = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly ComboBox _cmbSliderMode = new ComboBox();
    private readonly ComboBox _cmbSliderOrientation = new ComboBox();
    private readonly ComboBox _cmbSliderDisplayStyle = new ComboBox();
    private readonly TextBox _txtSliderSensitivity = new TextBox();
    private readonly CheckBox _chkSliderInvert = new CheckBox();
    private readonly CheckBox _chkSliderUseArmedTarget = new CheckBox();
    private readonly TextBox _txtSliderFollowGroup = new TextBox();
    private readonly TextBox _txtSliderIncDisplay = new TextBox();
    private readonly TextBox _txtSliderDecDisplay = new TextBox();
    private readonly TextBox _txtSliderAxis = new TextBox();

    /// <summary>
    /// existing is null for a new widget; in that case no snapshot is taken and nothing is loaded.
    /// onLiveUpdate and availablePanels are optional.
    /// </summary>
    public TouchPanelWidgetEditor(
        TouchPanelWidget? existing,
        int row,
        int col,
        Action? onLiveUpdate = null,
        List<TouchPanelConfig>? availablePanels = null)
    {
        _row = row;
        _col = col;
        _liveWidget = existing;
        _onLiveUpdate = onLiveUpdate;
        // Substituting an empty list lets later code enumerate the panels without checking for
        // null.
        _availablePanels = availablePanels ?? new List<TouchPanelConfig>();
        // The copy is serialized before LoadExisting and before any handler is wired, so it holds
        // the widget exactly as it was when the editor opened, using the same serializer options
        // as the live updates.
        _snapshot = existing is null
            ? null
            : JsonSerializer.Serialize(existing, _liveJson);

        // Both brushes are static members, also used by the field initializers above.
        Background = BgWindow;
        Foreground = FgNormal;

        // Long sections stack vertically, so the whole form scrolls and the vertical bar appears
        // only when the content overflows.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(16, 12, 16, 12)
        };

        var root = new StackPanel();
        scroll.Content = root;

        {
            // The sections appear top to bottom in the order they are added here; each Build call
            // also places the matching fields above into the visual tree, which has to happen
            // before LoadExisting fills them.
            root.Children.Add(BuildWidgetTypeSection());
            root.Children.Add(BuildGaugeSection());
            root.Children.Add(BuildImageSection());
            root.Children.Add(BuildWebViewSection());
            root.Children.Add(BuildSliderSection());
            root.Children.Add(BuildAppearanceSection());
            root.Children.Add(BuildActionSection());
            root.Children.Add(BuildStateSection());
            root.Children.Add(BuildDisplaySection());
        }

        // The scroll viewer becomes the control's only content, with the section stack inside it.
        Content = scroll;

        // For a new widget this block is skipped, and the controls keep the defaults from their
        // field initializers.
        if (existing is not null)
        {
            // The flag is set for the load only and cleared right after it.
            _isLoading = true;
            LoadExisting(existing);
            _isLoading = false;
        }

        // Wire live-update events
        _cmbActionType.SelectionChanged += (_, __) => { ShowActiveActionPanel(); ApplyToLiveWidget(); };
        // Text boxes like this one apply on LostFocus, so one edit produces one update instead of
        // one per keystroke.
        _txtSimEvent.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtSimData.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtKeyboard.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtXPlaneCmd.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtXPlaneDataRef.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtXPlaneDataRefValue.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtDcsCmd.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtDcsValue.LostFocus += (_, __) => ApplyToLiveWidget();
        _chkDcsPulse.Checked += (_, __) => ApplyToLiveWidget();
        _chkDcsPulse.Unchecked += (_, __) => ApplyToLiveWidget();
        _txtFlagName.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtHcVarName.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtHcVarValue.LostFocus += (_, __) => ApplyToLiveWidget();
        // Changing the category only refills the icon list; it does not call ApplyToLiveWidget
        // itself.
        _cmbIconCategory.SelectionChanged += (_, __) => PopulateIconsForCategory();
        // Changing the icon refreshes the preview and the position mode before applying, so the
        // widget update runs after both.
        _cmbIcon.SelectionChanged += (_, __) => { UpdateIconPreview(); UpdatePositionMode(); ApplyToLiveWidget(); };
        // With AcceptsReturn the box can hold line breaks; the key handler below decides when
        // Enter inserts one.
        _txtLabel.AcceptsReturn = true;
        _txtLabel.TextWrapping = TextWrapping.NoWrap;  // horizontal scrolling when text is wider than box
        _txtLabel.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _txtLabel.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _txtLabel.VerticalContentAlignment = VerticalAlignment.Top;
        // The box grows with its lines from 46 to 120 pixels and then scrolls.
        _txtLabel.MinHeight = 46;
        _txtLabel.MaxHeight = 120;
        // Preview runs before the box handles the key, so marking the event handled stops a plain
        // Enter from inserting a line.
        _txtLabel.PreviewKeyDown += (_, e) =>
        {
            // Enter moves to the next field (Tab does too); Shift+Enter falls
            // through to the box's own behavior and adds a line.
            if (e.Key != System.Windows.Input.Key.Return) return;
            // This is a bit test on Shift alone, so any Enter with Shift held passes through,
            // Ctrl+Shift+Enter included; the modifier state is read from RemotePointer rather than
            // from WPF's Keyboard class.
            if ((HangarControl.Services.Remote.RemotePointer.Modifiers & System.Windows.Input.ModifierKeys.Shift)
                == System.Windows.Input.ModifierKeys.Shift)
                return; // Shift+Enter: let the box add a line
            e.Handled = true;
            _txtLabel.MoveFocus(
                new System.Windows.Input.TraversalRequest(
                    System.Windows.Input.FocusNavigationDirection.Next));
        };
        // Unlike most fields, the label and top label apply on every keystroke, so the widget text
        // follows the typing.
        _txtLabel.TextChanged += (_, __) => ApplyToLiveWidget();
        _txtTopLabel.TextChanged += (_, __) => ApplyToLiveWidget();
        _txtTopLabelColor.LostFocus += (_, __) => ApplyToLiveWidget();
        // The top-label colour has two handlers: the swatch follows every keystroke, and the
        // widget updates on LostFocus.
        _txtTopLabelColor.TextChanged += (_, __) => UpdateColorPreview(_txtTopLabelColor, _topLabelColorPreview);
        _txtBgColor.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtTextColor.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtIconColor.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtIconSize.LostFocus += (_, __) => ApplyToLiveWidget();
        // The on/off text changes the icon preview as well as the widget, so both are refreshed on
        // each keystroke.
        _txtIconOnText.TextChanged += (_, __) => { UpdateIconPreview(); ApplyToLiveWidget(); };
        _txtIconOffText.TextChanged += (_, __) => { UpdateIconPreview(); ApplyToLiveWidget(); };
        _cmbLabelHAlign.SelectionChanged += (_, __) => ApplyToLiveWidget();
        _cmbLabelVAlign.SelectionChanged += (_, __) => ApplyToLiveWidget();
        _txtValueOffsetX.LostFocus += (_, __) => ApplyToLiveWidget();
        _txtValueOffsetY.LostFocus += (_, __) => ApplyToLiveWidget();
        // These check boxes only toggle their panel's visibility; they do not call
        // ApplyToLiveWidget here.
        _chkStateEnabled.Checked += (_, __) => _statePanel.Visibility = Visibility.Visible;
        _chkStateEnabled.Unchecked += (_, __) => _statePanel.Visibility = Visibility.Collapsed;
        _chkDisplayEnabled.Checked += (_, __) => _displayPanel.Visibility = Visibility.Visible;
        _chkDisplayEnabled.Unchecked += (_, __) => _displayPanel.Visibility = Visibility.Collapsed;
        // The swatches repaint on every keystroke, while the matching LostFocus handlers above
        // push the colour to the widget.
        _txtBgColor.TextChanged += (_, __) => UpdateColorPreview(_txtBgColor, _bgPreview);
        _txtTextColor.TextChanged += (_, __) => UpdateColorPreview(_txtTextColor, _textPreview);
        _txtIconColor.TextChanged += (_, __) => UpdateColorPreview(_txtIconColor, _iconColorPreview);
        _txtBorderColor.TextChanged  += (_, __) => UpdateColorPreview(_txtBorderColor, _borderColorPreview);
        _txtBorderColor.LostFocus    += (_, __) => ApplyToLiveWidget();
        _txtPressBgColor.TextChanged += (_, __) => UpdateColorPreview(_txtPressBgColor, _pressBgPreview);
        _txtPressTextColor.TextChanged += (_, __) => UpdateColorPreview(_txtPressTextColor, _pressTextPreview);
        _txtPressGlowColor.TextChanged += (_, __) => UpdateColorPreview(_txtPressGlowColor, _pressGlowPreview);

        // The SelectionChanged handlers were subscribed after LoadExisting, so they did not fire
        // for the loaded values; these two calls bring the visible panels into line with the
        // loaded or default action type and mode.
        ShowActiveActionPanel();
        UpdateActionModeVisibility();
    }
}
