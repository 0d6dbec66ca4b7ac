/*
 * Builds three parts of the voice settings view: the command list with its add row, starter packs
 * and editor; a test box that checks typed or spoken text against the commands; and the microphone
 * and listening-mode settings. Each Build method creates its controls, stores the ones other
 * members need in fields of this partial class, wires their events to members such as AddPhrase,
 * FillPackList, RefreshCommands and SaveEdit, and returns the panel wrapped by Section. Handlers
 * check _loading or _packUiBusy, so selections the code makes itself neither write settings nor
 * start a refill. Sort changes save at once through VoiceSettingsStore.Save, while the listening
 * settings go through QueueSave.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Services.Voice;

namespace HangarControl.Views.ControlBindings;

public sealed partial class VoiceConfigView : UserControl
{
    /// <summary>
    /// Stacks, top to bottom: the add row, the dictation status line, help text, starter packs, the
    /// copy, export and import row, the sort and filter toolbar, the command rows, and the hidden
    /// editor. The fields assigned here are the ones that AddPhrase, RefreshCommands and the editor
    /// methods use.
    /// </summary>
    private UIElement BuildCommandsSection()
    {
        var stack = new StackPanel();

        // ---- Adding ----
        var add = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The star column gives the phrase box whatever width the two Auto button columns leave.
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtNewPhrase = new TextBox { FontSize = 14, Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
        _txtNewPhrase.KeyDown += (_, e) =>
        {
            // Marking the key handled means Return only adds the phrase and goes no further.
            if (e.Key == Key.Return) { AddPhrase(); e.Handled = true; }
        };
        add.Children.Add(_txtNewPhrase);

        // DictTarget.NewPhrase tells the shared dictation code that this button fills the
        // new-phrase box; the test section's button passes DictTarget.Test instead.
        _btnSpeakPhrase = MakeSpeakButton(DictTarget.NewPhrase);
        _btnSpeakPhrase.Margin = new Thickness(8, 0, 0, 0);
        _btnSpeakPhrase.ToolTip = "Hold, say the phrase, let go. It's typed into the box so you can fix it before adding.";
        Grid.SetColumn(_btnSpeakPhrase, 1);
        add.Children.Add(_btnSpeakPhrase);

        var addBtn = MakeButton("Add command", primary: true);
        addBtn.Margin = new Thickness(8, 0, 0, 0);
        addBtn.Click += (_, _) => AddPhrase();
        Grid.SetColumn(addBtn, 2);
        add.Children.Add(addBtn);

        stack.Children.Add(add);

        // Starts empty and collapsed, so the line takes no space until other code gives it text
        // and shows it.
        _dictStatus = SecondaryText("");
        _dictStatus.Visibility = Visibility.Collapsed;
        stack.Children.Add(_dictStatus);

        stack.Children.Add(SecondaryText(
            "Type it the way you'd naturally say it, like \"gear down\" or \"landing lights on\". Then click " +
            "Bind to choose what it does. Put a # where a number goes (\"set heading #\") and it becomes a " +
            "value command: say \"set heading 210\" and it sets 210."));

        // ---- Starter packs ----
        var packLabel = FieldLabel("Starter packs");
        packLabel.Margin = new Thickness(0, 12, 0, 4);
        stack.Children.Add(packLabel);

        // One WrapPanel, so it drops to a second line on a narrow window rather than the buttons running
        // off the edge.
        var packRow = new WrapPanel { Orientation = Orientation.Horizontal };

        _cmbPackCategory = new ComboBox
        {
            MinWidth = 130,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 4),
        };
        _cmbPackCategory.ToolTip = "What the starter pack is for.";
        // Categories keep the order of s_packCategories, but a category is listed only if at least
        // one entry in s_packs has it. If none has packs, the combo stays empty and the selection
        // below is skipped.
        foreach (var cat in s_packCategories)
        {
            if (s_packs.Any(p => p.Category == cat))
                _cmbPackCategory.Items.Add(new ComboBoxItem { Content = cat, Tag = cat });
        }
        // _packUiBusy is raised while the code sets the selection itself, so a programmatic change
        // does not refill the pack list twice.
        _cmbPackCategory.SelectionChanged += (_, _) => { if (!_packUiBusy) FillPackList(true); };
        packRow.Children.Add(_cmbPackCategory);

        _cmbPack = new ComboBox
        {
            MinWidth = 220,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 4),
        };
        // Same guard as the category combo, so selections made while FillPackList repopulates the
        // list do not update the buttons halfway through.
        _cmbPack.SelectionChanged += (_, _) => { if (!_packUiBusy) UpdatePackButtons(); };
        packRow.Children.Add(_cmbPack);

        // One button that toggles the selected pack.
        _btnPackAction = MakeButton("Add starter pack", primary: false);
        _btnPackAction.Margin = new Thickness(0, 0, 0, 4);
        _btnPackAction.Click += (_, _) =>
        {
            // SelectedPack can return null when the list is empty or nothing is picked; the click
            // then does nothing.
            var pack = SelectedPack();
            if (pack != null) TogglePack(pack.Id);
        };
        packRow.Children.Add(_btnPackAction);
        stack.Children.Add(packRow);

        _packDesc = SecondaryText("");
        stack.Children.Add(_packDesc);

        // Start on the first category.
        _packUiBusy = true;
        // Setting SelectedIndex raises SelectionChanged at once. Because the busy flag is up, the
        // handler skips FillPackList(true), and the call below fills the list exactly once.
        if (_cmbPackCategory.Items.Count > 0) _cmbPackCategory.SelectedIndex = 0;
        _packUiBusy = false;
        // updateState: false because on first build only the description is filled in. The
        // handler above passes true so that a category change also updates the pack buttons.
        FillPackList(updateState: false);

        // ---- Copy from profile ----
        var copyRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var copyBtn = MakeButton("📋 Copy from profile", primary: false);
        copyBtn.ToolTip = "Adds another profile's voice commands to this one, with what each does. Anything you already have is skipped.";
        copyBtn.Click += (_, _) => CopyFromProfile();
        copyRow.Children.Add(copyBtn);

        var exportCmds = MakeButton("📤 Export", primary: false);
        exportCmds.Margin = new Thickness(8, 0, 0, 0);
        exportCmds.ToolTip = "Saves this profile's voice commands, with what each does, as one file to share.";
        exportCmds.Click += (_, _) => ExportCommands();
        copyRow.Children.Add(exportCmds);

        var importCmds = MakeButton("📥 Import", primary: false);
        importCmds.Margin = new Thickness(8, 0, 0, 0);
        importCmds.ToolTip = "Adds the voice commands from a shared file to this profile. Anything you already have is skipped.";
        importCmds.Click += (_, _) => ImportCommands();
        copyRow.Children.Add(importCmds);
        stack.Children.Add(copyRow);

        // ---- Sort, find, group ----
        var toolbar = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // Columns are the Sort label, the sort combo, the Find label, the filter box (the star
        // column, which takes the spare width) and the New group button. The Sort label has no
        // column set, so it sits in column 0.
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var sortLabel = SecondaryText("Sort");
        sortLabel.VerticalAlignment = VerticalAlignment.Center;
        sortLabel.Margin = new Thickness(0, 0, 8, 0);
        toolbar.Children.Add(sortLabel);

        _cmbSort = new ComboBox { MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
        _cmbSort.Items.Add(new ComboBoxItem { Content = "By group", Tag = "group" });
        _cmbSort.Items.Add(new ComboBoxItem { Content = "A to Z", Tag = "az" });
        _cmbSort.Items.Add(new ComboBoxItem { Content = "Newest first", Tag = "newest" });
        _cmbSort.SelectionChanged += (_, _) =>
        {
            // While settings are loading, the combo is being set to match the stored sort, so
            // nothing is written back.
            if (_loading) return;
            if (_cmbSort.SelectedItem is not ComboBoxItem { Tag: string sort }) return;
            // The item's Tag ("group", "az" or "newest") is what is stored. It is saved
            // immediately rather than queued, and then the list is redrawn in the new order.
            _settings.CommandSort = sort;
            VoiceSettingsStore.Save(_settings);
            RefreshCommands();
        };
        Grid.SetColumn(_cmbSort, 1);
        toolbar.Children.Add(_cmbSort);

        var findLabel = SecondaryText("Find");
        findLabel.VerticalAlignment = VerticalAlignment.Center;
        findLabel.Margin = new Thickness(14, 0, 8, 0);
        Grid.SetColumn(findLabel, 2);
        toolbar.Children.Add(findLabel);

        _txtFilter = new TextBox { Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
        _txtFilter.ToolTip = "Type part of a phrase or a group name. Clear it to see everything.";
        // The filter is not debounced: every change to the text redraws the command rows.
        _txtFilter.TextChanged += (_, _) => RefreshCommands();
        Grid.SetColumn(_txtFilter, 3);
        toolbar.Children.Add(_txtFilter);

        var groupBtn = MakeButton("New group…", primary: false);
        groupBtn.Margin = new Thickness(12, 0, 0, 0);
        groupBtn.ToolTip = "Make a group, like Lights or Before takeoff, then put commands in it with each command's Group button.";
        groupBtn.Click += (_, _) => NewGroup();
        Grid.SetColumn(groupBtn, 4);
        toolbar.Children.Add(groupBtn);

        stack.Children.Add(toolbar);

        // Empty here; RefreshCommands fills it with one row per command that matches the filter.
        _commandsPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(_commandsPanel);

        // ---- The editor ----
        // Hidden until a row is opened.
        var editStack = new StackPanel();
        _editTitle = Text("Edit command", 14, FontWeights.SemiBold);
        editStack.Children.Add(_editTitle);

        editStack.Children.Add(FieldLabel("Phrase"));
        _editPhrase = new TextBox { FontSize = 14, Padding = new Thickness(6, 4, 6, 4) };
        editStack.Children.Add(_editPhrase);

        editStack.Children.Add(FieldLabel("Other ways you say it (one per line)"));
        _editAliases = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 70,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6, 4, 6, 4),
        };
        editStack.Children.Add(_editAliases);

        editStack.Children.Add(FieldLabel("Group"));
        // IsEditable lets the user type a group name that is not in the list yet.
        _editGroup = new ComboBox { IsEditable = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        _editGroup.ToolTip = "Pick a group or type a new name. Leave it empty for no group.";
        editStack.Children.Add(_editGroup);

        _editValuePanel = BuildValueEditor();
        editStack.Children.Add(_editValuePanel);

        // Every change to the phrase re-runs UpdateValueEditor, so the value editor built above
        // follows the phrase as it is typed. Per the help text, a # in the phrase makes it a value
        // command.
        _editPhrase.TextChanged += (_, _) => UpdateValueEditor();

        _editEnabled = new CheckBox { Content = "Enabled", Margin = new Thickness(0, 8, 0, 0) };
        editStack.Children.Add(_editEnabled);

        var editRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var edit = MakeButton("Save", primary: true);
        edit.Click += (_, _) => SaveEdit();
        var cancel = MakeButton("Cancel", primary: false);
        cancel.Margin = new Thickness(8, 0, 0, 0);
        cancel.Click += (_, _) => CloseEdit();
        editRow.Children.Add(edit);
        editRow.Children.Add(cancel);
        editStack.Children.Add(editRow);

        // Collapsed here; opening a row shows the panel and Cancel calls CloseEdit.
        _editPanel = new Border
        {
            Child = editStack,
            Padding = new Thickness(14),
            Margin = new Thickness(0, 12, 0, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Accent,
            Visibility = Visibility.Collapsed,
        };
        // A resource reference rather than a one-time lookup, so the background follows
        // App.SurfaceBrush if that resource is swapped later.
        _editPanel.SetResourceReference(Border.BackgroundProperty, "App.SurfaceBrush");
        stack.Children.Add(_editPanel);

        return Section("Commands", stack);
    }

    /// <summary>
    /// Builds the section where a typed or spoken phrase is checked against the commands. The
    /// result goes to _testResult, and _chkTestRun decides whether the match is also run.
    /// </summary>
    private UIElement BuildTestSection()
    {
        var stack = new StackPanel();
        stack.Children.Add(SecondaryText(
            "Type something to see which command it would match. Handy for checking two phrases aren't too " +
            "close."));

        // Field, then the mic, then the button, left to right the way the job reads.
        var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _txtTest = new TextBox { FontSize = 14, Padding = new Thickness(6, 4, 6, 4) };
        _txtTest.KeyDown += (_, e) =>
        {
            // Return does the same thing as the Check button, and marking the key handled keeps it
            // from going any further.
            if (e.Key == Key.Return) { RunTypedTest(); e.Handled = true; }
        };
        row.Children.Add(_txtTest);

        _btnSpeakTest = MakeSpeakButton(DictTarget.Test);
        _btnSpeakTest.Margin = new Thickness(8, 0, 0, 0);
        _btnSpeakTest.ToolTip = "Hold, say a command, let go. Hears it the same way live voice does, then checks it.";
        Grid.SetColumn(_btnSpeakTest, 1);
        row.Children.Add(_btnSpeakTest);

        var test = MakeButton("Check", primary: false);
        test.Margin = new Thickness(8, 0, 0, 0);
        test.Click += (_, _) => RunTypedTest();
        Grid.SetColumn(test, 2);
        row.Children.Add(test);

        stack.Children.Add(row);

        // Unchecked by default, so a check only reports the match unless the user opts in to
        // running it.
        _chkTestRun = new CheckBox { Content = "Also run the matched command", Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(_chkTestRun);

        // Wrapping lets a long match report grow downward instead of being clipped.
        _testResult = Text("", 13, FontWeights.Normal);
        _testResult.Margin = new Thickness(0, 8, 0, 0);
        _testResult.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_testResult);

        return Section("Test by typing", stack);
    }

    /// <summary>
    /// Builds the microphone, listening-mode, push-to-talk and wake-word controls. _pttRow and
    /// _wakeRow are kept as fields so UpdateModeRows can show the rows that belong to the chosen
    /// mode.
    /// </summary>
    private UIElement BuildListeningSection()
    {
        var stack = new StackPanel();

        // ---- Microphone ----
        stack.Children.Add(FieldLabel("Microphone"));
        var micRow = new Grid();
        micRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        micRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _cmbMic = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _cmbMic.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // A selected item tagged with a MicInfo stores both its Id and Name. No selection, or
            // an item with no MicInfo tag, clears both to null, which is how "no particular mic"
            // is recorded.
            if (_cmbMic.SelectedItem is ComboBoxItem { Tag: VoiceAudioCapture.MicInfo mic })
            {
                _settings.MicDeviceId = mic.Id;
                _settings.MicDeviceName = mic.Name;
            }
            else
            {
                _settings.MicDeviceId = null;
                _settings.MicDeviceName = null;
            }
            QueueSave();
        };
        micRow.Children.Add(_cmbMic);
        var mics = MakeButton("Refresh", primary: false);
        mics.Margin = new Thickness(8, 0, 0, 0);
        // Refresh hands the list back to FillMics, which rebuilds it from the devices present now.
        mics.Click += (_, _) => FillMics();
        Grid.SetColumn(mics, 1);
        micRow.Children.Add(mics);
        stack.Children.Add(micRow);

        // ---- How to listen ----
        stack.Children.Add(FieldLabel("How it listens"));
        _cmbMode = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _cmbMode.Items.Add(new ComboBoxItem { Content = "Push to talk (hold a button while you speak)", Tag = VoiceListenMode.PushToTalk });
        _cmbMode.Items.Add(new ComboBoxItem { Content = "Always listening", Tag = VoiceListenMode.AlwaysOn });
        _cmbMode.Items.Add(new ComboBoxItem { Content = "Wake word (say it first, like \"hangar, gear down\")", Tag = VoiceListenMode.WakeWord });
        _cmbMode.SelectionChanged += (_, _) =>
        {
            // An item without a VoiceListenMode tag is ignored.
            if (_cmbMode.SelectedItem is not ComboBoxItem { Tag: VoiceListenMode mode }) return;
            // During loading the setting is left alone, but UpdateModeRows still runs. That way
            // the rows on screen match the loaded mode from the first render.
            if (!_loading) { _settings.ListenMode = mode; QueueSave(); }
            UpdateModeRows();
        };
        stack.Children.Add(_cmbMode);

        // ---- The push to talk button ----
        _pttRow = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        _pttRow.Children.Add(FieldLabel("Push to talk button"));

        var pttRow = new StackPanel { Orientation = Orientation.Horizontal };
        _pttLabel = Text("Not set", 13, FontWeights.SemiBold);
        _pttLabel.VerticalAlignment = VerticalAlignment.Center;
        _pttLabel.MinWidth = 180;
        pttRow.Children.Add(_pttLabel);

        _btnSetPtt = MakeButton("Set", primary: false);
        _btnSetPtt.Margin = new Thickness(8, 0, 0, 0);
        // The same button starts a capture or, if one is already running, cancels it by passing
        // null to StopPttCapture.
        _btnSetPtt.Click += (_, _) => { if (_capturingPtt) StopPttCapture(null); else StartPttCapture(); };
        pttRow.Children.Add(_btnSetPtt);

        var pttClear = MakeButton("Clear", primary: false);
        pttClear.Margin = new Thickness(8, 0, 0, 0);
        pttClear.Click += (_, _) =>
        {
            // Any capture in progress is stopped first, so a press that arrives later cannot undo
            // the clear. The fields are then reset to the values Clear writes when no device
            // button or keyboard key is bound.
            StopPttCapture(null);
            _settings.PttDeviceId = null;
            _settings.PttButtonIndex = -1;
            _settings.PttDeviceName = null;
            _settings.PttKeyboardVk = 0;
            UpdatePttLabel();
            QueueSave();
        };
        pttRow.Children.Add(pttClear);
        _pttRow.Children.Add(pttRow);

        _chkLatched = new CheckBox
        {
            Content = "Press once to start talking, press again to stop",
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Checked and Unchecked are separate events, so each one writes its own value. Both skip
        // while loading, when the checkbox is only being set from the stored settings.
        _chkLatched.Checked += (_, _) => { if (!_loading) { _settings.PttLatched = true; QueueSave(); } };
        _chkLatched.Unchecked += (_, _) => { if (!_loading) { _settings.PttLatched = false; QueueSave(); } };
        _pttRow.Children.Add(_chkLatched);
        stack.Children.Add(_pttRow);

        // ---- Wake word ----
        _wakeRow = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        _wakeRow.Children.Add(FieldLabel("Wake word"));
        _txtWake = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
        _txtWake.TextChanged += (_, _) =>
        {
            // Every keystroke copies the whole text into WakeWord, including an empty string when
            // the box is cleared, and queues a save.
            if (_loading) return;
            _settings.WakeWord = _txtWake.Text;
            QueueSave();
        };
        _wakeRow.Children.Add(_txtWake);
        _wakeRow.Children.Add(SecondaryText("Pick something you won't say by accident. Two syllables or more works best."));
        stack.Children.Add(_wakeRow);

        return Section("Microphone and listening", stack);
    }
}
