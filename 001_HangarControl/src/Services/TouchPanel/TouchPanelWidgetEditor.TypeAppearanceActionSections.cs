/*
 * Builds the widget type, appearance and action sections of the touch panel widget editor as WPF
 * element trees. Each builder starts from MakeSection, appends labelled rows made from controls
 * held in fields of this partial class, and returns WrapSection's result, so other editor code can
 * still reach the controls through those fields. Combo boxes carry a Tag string beside their
 * display text, and the Tags are the values that can be read back. Where a combo gets a
 * SelectionChanged handler, its default index is set first, so building fires no handler. Calling
 * a builder twice would duplicate combo items and give the same field controls a second parent,
 * which WPF rejects.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Services;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using FileAccess = System.IO.FileAccess;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MessageBoxButton = System.Windows.MessageBoxButton;
using NumberStyles = System.Globalization.NumberStyles;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using DatePicker = System.Windows.Controls.DatePicker;
using TextAlignment = System.Windows.TextAlignment;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelWidgetEditor : UserControl
{
    // -- Widget Type Section ------------------------------------------------

    private UIElement BuildWidgetTypeSection()
    {
        // Every builder has the same shape: rows go into this panel's Children in display order,
        // and WrapSection at the end produces the element the caller places.
        var panel = MakeSection("WIDGET TYPE");

        // The Tag matches the Content for every entry except Web View, whose Tag has no space
        // (WebView).
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Button",    Tag = "Button" });
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Gauge",     Tag = "Gauge" });
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Display",   Tag = "Display" });
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Label",     Tag = "Label" });
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Spacer",    Tag = "Spacer" });
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Image",     Tag = "Image" });
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Web View",  Tag = "WebView" });
        _cmbWidgetType.Items.Add(new ComboBoxItem { Content = "Slider",    Tag = "Slider" });
        // Index 0 makes Button the default. It is set before the SelectionChanged handler is
        // attached, so this first selection does not call ApplyToLiveWidget.
        _cmbWidgetType.SelectedIndex = 0;
        // Any later type change is pushed straight to the live widget, with no separate apply
        // step.
        _cmbWidgetType.SelectionChanged += (_, _) => ApplyToLiveWidget();
        StyleCombo(_cmbWidgetType);
        panel.Children.Add(MakeRow("Type", _cmbWidgetType));

        return WrapSection(panel);
    }

    // -- Appearance Section --------------------------------------------------

    private UIElement BuildAppearanceSection()
    {
        var panel = MakeSection("APPEARANCE");

        // Label
        panel.Children.Add(MakeRow("Main Label", _txtLabel));

        // Text Color
        panel.Children.Add(MakeRow("Main Label Color", MakeColorRow(_txtTextColor, _textPreview, "#FFFFFF")));

        // Font Size
        _txtFontSize.Text = "14";
        // The default text is written into the box before the box is handed to MakeSliderRow, so
        // it already holds 14 when the row is built. The same order is used for the secondary size
        // (10), border width (1) and icon size (36).
        panel.Children.Add(MakeSliderRow("Main Font Size", _txtFontSize, 6, 200, 1));

        // Label alignment within the widget
        _cmbLabelHAlign.Items.Add(new ComboBoxItem { Content = "Left",   Tag = "left" });
        _cmbLabelHAlign.Items.Add(new ComboBoxItem { Content = "Center", Tag = "center" });
        _cmbLabelHAlign.Items.Add(new ComboBoxItem { Content = "Right",  Tag = "right" });
        // Index 1 is the Center entry, so a new label starts centred. The alignment Tags are
        // lowercase words, unlike the capitalised widget type Tags.
        _cmbLabelHAlign.SelectedIndex = 1;
        StyleCombo(_cmbLabelHAlign);
        panel.Children.Add(MakeRow("H Align", _cmbLabelHAlign));

        _cmbLabelVAlign.Items.Add(new ComboBoxItem { Content = "Top",    Tag = "top" });
        _cmbLabelVAlign.Items.Add(new ComboBoxItem { Content = "Center", Tag = "center" });
        _cmbLabelVAlign.Items.Add(new ComboBoxItem { Content = "Bottom", Tag = "bottom" });
        _cmbLabelVAlign.SelectedIndex = 1;
        StyleCombo(_cmbLabelVAlign);
        panel.Children.Add(MakeRow("V Align", _cmbLabelVAlign));

        // Every X and Y offset row in this section uses the same -500 and 500 arguments: main
        // label, secondary label and icon.
        panel.Children.Add(MakeSliderRow("Main Label X", _txtLabelOffsetX, -500, 500, 1));
        panel.Children.Add(MakeSliderRow("Main Label Y", _txtLabelOffsetY, -500, 500, 1));

        // Secondary Label
        panel.Children.Add(MakeRow("Secondary Label", _txtTopLabel));

        // The secondary label has its own colour, size and offset rows, parallel to the main
        // label's, and it also defaults to white.
        panel.Children.Add(MakeRow("Secondary Label Color", MakeColorRow(_txtTopLabelColor, _topLabelColorPreview, "#FFFFFF")));

        _txtTopLabelFontSize.Text = "10";
        panel.Children.Add(MakeSliderRow("Secondary Font Size", _txtTopLabelFontSize, 6, 200, 1));
        panel.Children.Add(MakeSliderRow("Secondary Label X", _txtTopLabelOffsetX, -500, 500, 1));
        panel.Children.Add(MakeSliderRow("Secondary Label Y", _txtTopLabelOffsetY, -500, 500, 1));

        // Background Color
        panel.Children.Add(MakeRow("Background", MakeColorRow(_txtBgColor, _bgPreview, "#2D2D30")));

        // Border colour defaults to the word transparent rather than a hex code like the other
        // colour rows.
        panel.Children.Add(MakeRow("Border Color", MakeColorRow(_txtBorderColor, _borderColorPreview, "transparent")));

        _txtBorderWidth.Text = "1";
        panel.Children.Add(MakeSliderRow("Border Width", _txtBorderWidth, 0, 6, 1));

        // Press animation on/off
        panel.Children.Add(_chkPressAnimation);

        // This note covers the three pressed-state rows below. Their default is an empty string,
        // which the note says means no change while the button is held.
        panel.Children.Add(new TextBlock
        {
            Text = "Pressed look: colours while the button is held. Leave blank for no change. Glow lights up the edge, handy on a see-through button over a picture.",
            Foreground = FgDim,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 2),
        });
        // Unlike every other colour row here, the three pressed colours start empty instead of
        // with a colour.
        panel.Children.Add(MakeRow("Pressed Background", MakeColorRow(_txtPressBgColor, _pressBgPreview, "")));
        panel.Children.Add(MakeRow("Pressed Text", MakeColorRow(_txtPressTextColor, _pressTextPreview, "")));
        panel.Children.Add(MakeRow("Pressed Glow", MakeColorRow(_txtPressGlowColor, _pressGlowPreview, "")));

        // Icon browser
        PopulateIconCategoryList();
        // Index 0 is set only after PopulateIconCategoryList has run, so it selects whatever entry
        // that call placed first.
        _cmbIconCategory.SelectedIndex = 0;
        StyleCombo(_cmbIconCategory);
        panel.Children.Add(MakeRow("Icon Category", _cmbIconCategory));

        // The icon combo is only styled and placed here. Nothing in this section adds items to it.
        StyleCombo(_cmbIcon);
        panel.Children.Add(MakeRow("Icon", _cmbIcon));

        panel.Children.Add(MakeRow("Icon Color", MakeColorRow(_txtIconColor, _iconColorPreview, "#FFFFFF")));

        // Both texts are free entry. The row labels say a blank box means ON and OFF are shown on
        // rocker icons.
        panel.Children.Add(MakeRow("Switch ON Text (rocker icons, blank = ON)", _txtIconOnText));
        panel.Children.Add(MakeRow("Switch OFF Text (rocker icons, blank = OFF)", _txtIconOffText));

        _txtIconSize.Text = "36";
        // Only the render size gets a default here. The width, height and offset boxes get no text
        // in this method, so they keep whatever they held before.
        panel.Children.Add(MakeSliderRow("Icon Render Size (sharpness)", _txtIconSize, 8, 512, 1));
        panel.Children.Add(MakeSliderRow("Icon Width %", _txtIconWidthPct, 10, 300, 1));
        panel.Children.Add(MakeSliderRow("Icon Height %", _txtIconHeightPct, 10, 300, 1));
        panel.Children.Add(MakeSliderRow("Icon X", _txtIconOffsetX, -500, 500, 1));
        panel.Children.Add(MakeSliderRow("Icon Y", _txtIconOffsetY, -500, 500, 1));

        // Live preview of the chosen glyph
        _iconPreview.Margin = new Thickness(0, 4, 0, 4);
        // Only the preview's margin is set here. It is placed as an ordinary row so the glyph
        // shows inside the section.
        panel.Children.Add(MakeRow("Preview", _iconPreview));

        // Custom ON/OFF images, one per switch state
        panel.Children.Add(_chkCustomStateIcons);
        // Both image path boxes are read-only, so the user cannot type a path. The Browse buttons
        // call BrowseStateIcon with true for the ON image and false for the OFF image.
        StyleTextBox(_txtIconAssetOn); _txtIconAssetOn.IsReadOnly = true;
        StyleTextBox(_txtIconAssetOff); _txtIconAssetOff.IsReadOnly = true;
        _customIconPanel.Children.Add(MakeRow("ON Image", MakeTextWithBrowse(_txtIconAssetOn, () => BrowseStateIcon(true), "Browse")));
        _customIconPanel.Children.Add(MakeRow("OFF Image", MakeTextWithBrowse(_txtIconAssetOff, () => BrowseStateIcon(false), "Browse")));
        panel.Children.Add(_customIconPanel);
        // Checked and Unchecked fire only when the state changes, so these handlers set nothing at
        // build time. The panel's starting Visibility must already agree with the checkbox's
        // starting state.
        _chkCustomStateIcons.Checked   += (_, _) => _customIconPanel.Visibility = Visibility.Visible;
        _chkCustomStateIcons.Unchecked += (_, _) => _customIconPanel.Visibility = Visibility.Collapsed;

        return WrapSection(panel);
    }

    // -- Action Section -------------------------------------------------------

    private UIElement BuildActionSection()
    {
        var panel = MakeSection("ACTION");

        // Init press type data
        string[] types = ["short", "long", "hold", "release", "doubletap"];
        // A fresh PressTypeData is stored under each of the five keys before BuildPressTypeTabs
        // runs below, so every key already has an entry when the tabs are built. The keys are
        // lowercase, and doubletap is written as one word.
        foreach (string t in types)
            _pressTypeData[t] = new PressTypeData();

        // Copy / Paste Binding row
        var bindRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // Per their tooltips, both buttons work on the binding for all press types at once,
        // through CopyBindingToClipboard and PasteBindingFromClipboard. Only the copy button has
        // its margin reset to zero; the paste button keeps the margin MakeButton gave it.
        var copyBtn = MakeButton("Copy Binding", false);
        copyBtn.Margin = new Thickness(0);
        copyBtn.ToolTip = "Copy this button's binding, every press type, to paste on a controller button, Stream Deck key or another Touch Panel button";
        copyBtn.Click += (_, _) => CopyBindingToClipboard();
        var pasteBtn = MakeButton("Paste Binding", false);
        pasteBtn.ToolTip = "Paste a binding copied from a controller button, Bravo button, Stream Deck key or another Touch Panel button";
        pasteBtn.Click += (_, _) => PasteBindingFromClipboard();
        bindRow.Children.Add(copyBtn);
        bindRow.Children.Add(pasteBtn);
        panel.Children.Add(bindRow);

        // Press type tabs
        BuildPressTypeTabs();
        // The bar is added only after BuildPressTypeTabs has run.
        panel.Children.Add(_pressTypeBar);

        // Action mode combo
        _cmbActionMode.Items.Add(new ComboBoxItem { Content = "Single Action",     Tag = "0" });
        // The mode Tags are the strings 0 to 4 in list order, so each Tag equals its item's index.
        // For example, Toggle From Variable is 4.
        _cmbActionMode.Items.Add(new ComboBoxItem { Content = "Sequence",          Tag = "1" });
        _cmbActionMode.Items.Add(new ComboBoxItem { Content = "Step Cycle",        Tag = "2" });
        _cmbActionMode.Items.Add(new ComboBoxItem { Content = "Toggle (ON/OFF)",   Tag = "3" });
        _cmbActionMode.Items.Add(new ComboBoxItem { Content = "Toggle From Variable (reads State Monitor)", Tag = "4" });
        _cmbActionMode.SelectedIndex = 0;
        StyleCombo(_cmbActionMode);
        // On a mode change, UpdateActionModeVisibility runs before ApplyToLiveWidget, so the
        // panels are switched before the live widget is updated.
        _cmbActionMode.SelectionChanged += (_, _) => { UpdateActionModeVisibility(); ApplyToLiveWidget(); };
        panel.Children.Add(MakeRow("Action Mode", _cmbActionMode));

        // Action type combo
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "None",                Tag = "None" });
        // Every Tag except None is used as a key in _actionPanels below, and None has no entry
        // there. Several Tags differ from their text: SimConnect Event is SimConnect, and Run
        // Program is RunExecutable.
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Keyboard",            Tag = "Keyboard" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "SimConnect Event",    Tag = "SimConnect" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "X-Plane Command",     Tag = "XPlaneCommand" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "X-Plane DataRef",     Tag = "XPlaneDataRef" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "DCS Command",         Tag = "DcsCommand" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Flag",                Tag = "Flag" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "HC Variable",         Tag = "HcVar" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "vJoy Button",         Tag = "VJoyButton" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "vJoy Axis",           Tag = "VJoyAxis" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Run Program",          Tag = "RunExecutable" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Send Network Message",  Tag = "SendNetwork" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Touch Panel Page",       Tag = "PageNav" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "TacPad Controls",       Tag = "TacPadControls" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Next Panel",            Tag = "NextPanel" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Previous Panel",        Tag = "PrevPanel" });
        _cmbActionType.Items.Add(new ComboBoxItem { Content = "Go To Panel",           Tag = "GoToPanel" });
        _cmbActionType.SelectedIndex = 0;
        StyleCombo(_cmbActionType);
        // The type row goes into _singleActionPanel rather than into the section itself, so it
        // sits with the per-type panels added below.
        _singleActionPanel.Children.Add(MakeRow("Action Type", _cmbActionType));

        // Per-type panels
        _actionPanels["SimConnect"]     = BuildSimConnectPanel();
        _actionPanels["Keyboard"]       = BuildKeyboardPanel();
        _actionPanels["XPlaneCommand"]  = BuildXPlaneCommandPanel();
        _actionPanels["XPlaneDataRef"]  = BuildXPlaneDataRefPanel();
        _actionPanels["DcsCommand"]     = BuildDcsPanel();
        _actionPanels["Flag"]           = BuildFlagPanel();
        _actionPanels["HcVar"]          = BuildHcVarPanel();
        _actionPanels["RunExecutable"]  = BuildRunProgramPanel();
        _actionPanels["SendNetwork"]    = BuildSendNetworkPanel();
        _actionPanels["PageNav"]        = BuildPageNavPanel();
        _actionPanels["TacPadControls"] = BuildTacPadControlsPanel();
        var noConfigPanel = new StackPanel();
        noConfigPanel.Children.Add(new TextBlock
        {
            Text = "Cycles through all panels attached to this profile.",
            Foreground = FgDim, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        // NextPanel and PrevPanel map to one shared StackPanel, and VJoyAxis below reuses the
        // VJoyButton panel. These entries are the same objects, not copies.
        _actionPanels["NextPanel"] = noConfigPanel;
        _actionPanels["PrevPanel"] = noConfigPanel;
        _actionPanels["GoToPanel"]       = BuildGoToPanelPanel();
        _actionPanels["VJoyButton"]      = BuildVJoyPanel();
        _actionPanels["VJoyAxis"]        = _actionPanels["VJoyButton"]; // same panel

        // Distinct drops the repeated instances so each shared panel is added once. WPF throws if
        // an element that already has a parent is added to a panel again.
        foreach (StackPanel ap in _actionPanels.Values.Distinct())
        {
            // Every per-type panel starts collapsed, and nothing in this method makes one visible
            // again.
            ap.Visibility = Visibility.Collapsed;
            _singleActionPanel.Children.Add(ap);
        }

        // _singleActionPanel is one of the mode panels in the section, beside the sequence, step
        // cycle and toggle panels added below.
        panel.Children.Add(_singleActionPanel);

        // -- Sequence tab --
        _sequencePanel.Children.Add(new TextBlock
        {
            Text = "Sequence Steps", Foreground = FgDim, FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // The list box is styled directly here, with a fixed height of 120, instead of through
        // StyleTextBox or StyleCombo.
        _sequenceListBox.Background = BgInput;
        _sequenceListBox.Foreground = FgNormal;
        _sequenceListBox.BorderBrush = BdInput;
        _sequenceListBox.Height = 120;
        _sequenceListBox.Margin = new Thickness(0, 0, 0, 4);
        // A double-click edits only when a step is selected. With nothing selected it does
        // nothing, and the event is left unhandled.
        _sequenceListBox.MouseDoubleClick += (_, e) => { if (_sequenceListBox.SelectedIndex >= 0) { e.Handled = true; EditSequenceStep(); } };

        _sequencePanel.Children.Add(_sequenceListBox);

        // The sequence buttons sit in a WrapPanel, so the five of them can flow onto a second line
        // when space is short. The step cycle row below uses a StackPanel for its three buttons.
        var seqBtnRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 0, 0, 4)
        };
        // Each button is cut to height 24 and font size 11 after MakeButton, and each gets its own
        // minimum width.
        var addStepBtn       = MakeButton("Add Step",  false); addStepBtn.MinWidth       = 60; addStepBtn.Height       = 24; addStepBtn.FontSize       = 11;
        var addPauseSeqBtn   = MakeButton("Add Pause", false); addPauseSeqBtn.MinWidth   = 60; addPauseSeqBtn.Height   = 24; addPauseSeqBtn.FontSize   = 11;
        var editSeqBtn       = MakeButton("Edit",      false); editSeqBtn.MinWidth        = 40; editSeqBtn.Height        = 24; editSeqBtn.FontSize        = 11;
        var holdTimeBtn      = MakeButton("Hold Time", false); holdTimeBtn.MinWidth       = 60; holdTimeBtn.Height       = 24; holdTimeBtn.FontSize       = 11;
        var removeStepBtn    = MakeButton("Remove",    false); removeStepBtn.MinWidth     = 50; removeStepBtn.Height     = 24; removeStepBtn.FontSize     = 11;
        addStepBtn.Click     += (_, _) => AddSequenceStep();
        addPauseSeqBtn.Click += (_, _) => AddSequencePause();
        editSeqBtn.Click     += (_, _) => EditSequenceStep();
        holdTimeBtn.ToolTip  = "How long the selected step keeps its vJoy button or key down, in milliseconds. 0 = a normal tap.";
        holdTimeBtn.Click    += (_, _) => EditSequenceHoldTime();
        removeStepBtn.Click  += (_, _) => RemoveSequenceStep();
        seqBtnRow.Children.Add(addStepBtn);
        seqBtnRow.Children.Add(addPauseSeqBtn);
        seqBtnRow.Children.Add(editSeqBtn);
        seqBtnRow.Children.Add(holdTimeBtn);
        seqBtnRow.Children.Add(removeStepBtn);
        _sequencePanel.Children.Add(seqBtnRow);

        panel.Children.Add(_sequencePanel);

        // -- Step Cycle tab --
        _stepPanel.Children.Add(new TextBlock
        {
            Text = "Step Actions (cycles on each press)", Foreground = FgDim, FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4)
        });

        _stepListBox.Background = BgInput;
        _stepListBox.Foreground = FgNormal;
        _stepListBox.BorderBrush = BdInput;
        _stepListBox.Height = 120;
        _stepListBox.Margin = new Thickness(0, 0, 0, 4);
        // Same rule as the sequence list: a double-click edits only when a step action is
        // selected.
        _stepListBox.MouseDoubleClick += (_, e) => { if (_stepListBox.SelectedIndex >= 0) { e.Handled = true; EditStepAction(); } };
        _stepPanel.Children.Add(_stepListBox);

        var stepBtnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 0, 0, 4)
        };
        var addStepActBtn = MakeButton("Add", false); addStepActBtn.MinWidth = 40; addStepActBtn.Height = 24; addStepActBtn.FontSize = 11;
        var editStepBtn   = MakeButton("Edit", false); editStepBtn.MinWidth = 40; editStepBtn.Height = 24; editStepBtn.FontSize = 11;
        var removeStepActBtn = MakeButton("Remove", false); removeStepActBtn.MinWidth = 50; removeStepActBtn.Height = 24; removeStepActBtn.FontSize = 11;
        addStepActBtn.Click    += (_, _) => AddStepAction();
        editStepBtn.Click      += (_, _) => EditStepAction();
        removeStepActBtn.Click += (_, _) => RemoveStepAction();
        stepBtnRow.Children.Add(addStepActBtn);
        stepBtnRow.Children.Add(editStepBtn);
        stepBtnRow.Children.Add(removeStepActBtn);
        _stepPanel.Children.Add(stepBtnRow);

        panel.Children.Add(_stepPanel);

        // -- Toggle tab --
        _toggleFromVarHint = new TextBlock
        {
            Text = "Reads the State Monitor variable below to decide which action to send: the ON action fires when the variable is under the Threshold, the OFF action when it is at or over it. Set the watch variable: until it has a value to read (no variable set, or the sim not connected) a press sends nothing.",
            Foreground = FgDim, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4),
            Visibility = Visibility.Collapsed,
        };
        _togglePanel.Children.Add(_toggleFromVarHint);

        _togglePanel.Children.Add(new TextBlock
        {
            Text = "ON Action (first press)", Foreground = FgDim, FontSize = 11,
            Margin = new Thickness(0, 4, 0, 2)
        });

        // ON action display + configure button
        StyleTextBox(_txtToggleOnType); _txtToggleOnType.IsReadOnly = true;
        // The type and command boxes are read-only displays. The Configure buttons call
        // EditToggleAction with true for ON and false for OFF.
        StyleTextBox(_txtToggleOnCmd);  _txtToggleOnCmd.IsReadOnly = true;

        var toggleOnConfBtn = MakeButton("Configure ON", false);
        toggleOnConfBtn.Height = 24; toggleOnConfBtn.FontSize = 11;
        toggleOnConfBtn.Click += (_, _) => EditToggleAction(true);

        _togglePanel.Children.Add(MakeRow("Type", _txtToggleOnType));
        _togglePanel.Children.Add(MakeRow("Command", _txtToggleOnCmd));
        _togglePanel.Children.Add(toggleOnConfBtn);

        _togglePanel.Children.Add(new TextBlock
        {
            Text = "OFF Action (second press)", Foreground = FgDim, FontSize = 11,
            Margin = new Thickness(0, 8, 0, 2)
        });

        // OFF action display + configure button
        StyleTextBox(_txtToggleOffType); _txtToggleOffType.IsReadOnly = true;
        StyleTextBox(_txtToggleOffCmd);  _txtToggleOffCmd.IsReadOnly = true;

        var toggleOffConfBtn = MakeButton("Configure OFF", false);
        toggleOffConfBtn.Height = 24; toggleOffConfBtn.FontSize = 11;
        toggleOffConfBtn.Click += (_, _) => EditToggleAction(false);

        _togglePanel.Children.Add(MakeRow("Type", _txtToggleOffType));
        _togglePanel.Children.Add(MakeRow("Command", _txtToggleOffCmd));
        _togglePanel.Children.Add(toggleOffConfBtn);

        panel.Children.Add(_togglePanel);

        // -- Conditional guard (all modes) --
        panel.Children.Add(_chkGuardEnabled);

        // Guard type Tags are lowercase keys (lvar, simvar, flag, hcvar, dcsarg, dcsloget), and
        // LVar at index 0 is the default.
        _cmbGuardVarType.Items.Add(new ComboBoxItem { Content = "LVar",  Tag = "lvar" });
        _cmbGuardVarType.Items.Add(new ComboBoxItem { Content = "SimVar", Tag = "simvar" });
        _cmbGuardVarType.Items.Add(new ComboBoxItem { Content = "Flag",   Tag = "flag" });
        _cmbGuardVarType.Items.Add(new ComboBoxItem { Content = "HC Variable", Tag = "hcvar" });
        _cmbGuardVarType.Items.Add(new ComboBoxItem { Content = "DCS Argument", Tag = "dcsarg" });
        _cmbGuardVarType.Items.Add(new ComboBoxItem { Content = "DCS Telemetry (LoGet)", Tag = "dcsloget" });
        _cmbGuardVarType.SelectedIndex = 0;
        StyleCombo(_cmbGuardVarType);
        _guardPanel.Children.Add(MakeRow("Variable Type", _cmbGuardVarType));

        // BrowseGuardVariable takes no arguments, so it is passed as a method group. The icon
        // Browse buttons need lambdas because BrowseStateIcon takes a bool.
        _guardPanel.Children.Add(MakeRow("Variable", MakeTextWithBrowse(_txtGuardVariable, BrowseGuardVariable, "Browse")));

        // Operator Tags are the bare comparison symbols, so code reading them gets != rather than
        // the descriptive text. != at index 0 is the default.
        _cmbGuardOperator.Items.Add(new ComboBoxItem { Content = "!= (not equal)",        Tag = "!=" });
        _cmbGuardOperator.Items.Add(new ComboBoxItem { Content = "== (equal)",             Tag = "==" });
        _cmbGuardOperator.Items.Add(new ComboBoxItem { Content = "> (greater)",            Tag = ">" });
        _cmbGuardOperator.Items.Add(new ComboBoxItem { Content = "< (less)",               Tag = "<" });
        _cmbGuardOperator.Items.Add(new ComboBoxItem { Content = ">= (greater or equal)",  Tag = ">=" });
        _cmbGuardOperator.Items.Add(new ComboBoxItem { Content = "<= (less or equal)",     Tag = "<=" });
        _cmbGuardOperator.SelectedIndex = 0;
        StyleCombo(_cmbGuardOperator);
        _guardPanel.Children.Add(MakeRow("Operator", _cmbGuardOperator));

        StyleTextBox(_txtGuardValue);
        _guardPanel.Children.Add(MakeRow("Value", _txtGuardValue));

        panel.Children.Add(_guardPanel);

        // Toggle guard panel visibility
        _chkGuardEnabled.Checked   += (_, _) => _guardPanel.Visibility = Visibility.Visible;
        _chkGuardEnabled.Unchecked += (_, _) => _guardPanel.Visibility = Visibility.Collapsed;

        // -- Timing (always visible) --
        panel.Children.Add(new TextBlock
        {
            Text = "TIMING", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = FgDim, Margin = new Thickness(0, 10, 0, 4)
        });

        // The four timing boxes get no default text and no change handlers here, unlike the
        // continuous-hold checkbox below.
        StyleTextBox(_txtShortMaxMs);
        StyleTextBox(_txtLongMinMs);
        StyleTextBox(_txtHoldRepeatMs);
        StyleTextBox(_txtDoubleTapMs);

        panel.Children.Add(MakeRow("Short Press Max (ms)", _txtShortMaxMs));
        panel.Children.Add(MakeRow("Long Press Min (ms)", _txtLongMinMs));
        panel.Children.Add(MakeRow("Hold Repeat (ms)", _txtHoldRepeatMs));
        panel.Children.Add(_chkHoldContinuous);
        // Both Checked and Unchecked push to the live widget, so either change of the
        // continuous-hold box takes effect at once.
        _chkHoldContinuous.Checked += (_, _) => ApplyToLiveWidget();
        _chkHoldContinuous.Unchecked += (_, _) => ApplyToLiveWidget();
        panel.Children.Add(MakeRow("Double Tap Window (ms)", _txtDoubleTapMs));

        // The controls inside stay in fields, so other methods can read and write them directly
        // after this returns.
        return WrapSection(panel);
    }
}
