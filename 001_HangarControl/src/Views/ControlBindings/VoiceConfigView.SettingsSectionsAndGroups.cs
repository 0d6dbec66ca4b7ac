using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Voice;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Voice commands, for the Control Bindings page: your command list, the speech model
/// with its download, the AI matcher, and what was heard lately so a botched phrase
/// can be taught.
/// </summary>
public sealed partial class VoiceConfigView : UserControl
{
    // "Speech model". Which recognizer model and language to use, with its download
    // and removal.
    private UIElement BuildModelSection()
    {
        var stack = new StackPanel();

        stack.Children.Add(SecondaryText(
            "The speech model turns your voice into text on this PC. Bigger models understand "
            + "accents and unclear speech better but use more CPU."));

        stack.Children.Add(FieldLabel("Model"));
        _cmbModel = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (VoiceModelSize size in Enum.GetValues(typeof(VoiceModelSize)))
        {
            _cmbModel.Items.Add(new ComboBoxItem
            {
                Content = VoiceModelManager.DisplayNameFor(size),
                Tag = size
            });
        }
        _cmbModel.SelectionChanged += (_, _) =>
        {
            // Programmatic selection while the saved settings are loaded also raises this event.
            // Returning here keeps loading from writing the value back and queuing a save.
            if (_loading) return;
            if (_cmbModel.SelectedItem is ComboBoxItem it && it.Tag is VoiceModelSize size)
            {
                // Model size and language both decide which model file is needed, so either change
                // re-checks the status line.
                _settings.ModelSize = size;
                QueueSave();
                UpdateModelStatus();
            }
        };
        stack.Children.Add(_cmbModel);

        stack.Children.Add(FieldLabel("Language you speak"));
        _cmbLanguage = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (label, code) in s_languages)
        {
            _cmbLanguage.Items.Add(new ComboBoxItem { Content = label, Tag = code });
        }
        _cmbLanguage.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            if (_cmbLanguage.SelectedItem is ComboBoxItem it && it.Tag is string code)
            {
                _settings.Language = code;
                QueueSave();
                UpdateModelStatus();
            }
        };
        stack.Children.Add(_cmbLanguage);

        _langStatus = SecondaryText("");
        _langStatus.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(_langStatus);

        _btnLangPack = MakeButton("Language pack...", false);
        _btnLangPack.HorizontalAlignment = HorizontalAlignment.Left;
        _btnLangPack.Margin = new Thickness(0, 6, 0, 0);
        _btnLangPack.ToolTip = "The words HangarControl uses to understand your language: numbers, on and off words, "
                             + "and the starter commands. Fill them in yourself, or import a pack someone shared.";
        _btnLangPack.Click += (_, _) => OpenLanguagePack(false);
        stack.Children.Add(_btnLangPack);

        _modelStatus = Text("", 13, FontWeights.SemiBold);
        _modelStatus.Margin = new Thickness(0, 10, 0, 0);
        _modelStatus.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_modelStatus);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        _btnDownload = MakeButton("Download", true);
        _btnDownload.Click += async (_, _) => await DownloadModelAsync();
        buttons.Children.Add(_btnDownload);

        _btnCancelDownload = MakeButton("Cancel", false);
        _btnCancelDownload.Margin = new Thickness(8, 0, 0, 0);
        _btnCancelDownload.Visibility = Visibility.Collapsed;
        // The token is null when no download has started, and the call then does nothing.
        _btnCancelDownload.Click += (_, _) => _downloadCts?.Cancel();
        buttons.Children.Add(_btnCancelDownload);

        var removeOthers = MakeButton("Remove other models", false);
        removeOthers.Margin = new Thickness(8, 0, 0, 0);
        removeOthers.ToolTip = "Deletes downloaded models you are not using, to free disk space.";
        removeOthers.Click += (_, _) =>
        {
            // Passes the size and language in use so that their model is kept and only the others
            // go.
            VoiceModelManager.DeleteUnused(_settings.ModelSize, _settings.Language);
            UpdateModelStatus();
        };
        buttons.Children.Add(removeOthers);
        stack.Children.Add(buttons);

        _btnRemoveAll = MakeButton("Remove all speech models", false);
        _btnRemoveAll.HorizontalAlignment = HorizontalAlignment.Left;
        _btnRemoveAll.Margin = new Thickness(0, 8, 0, 0);
        _btnRemoveAll.Foreground = BadRed;
        _btnRemoveAll.BorderBrush = BadRed;
        _btnRemoveAll.ToolTip = "Deletes every downloaded speech model from this PC, including the one voice uses now.";
        _btnRemoveAll.Click += async (_, _) => await RemoveAllModelsAsync();
        stack.Children.Add(_btnRemoveAll);

        // A range of 0 to 1 means progress is set as a fraction, for example 0.25 for a quarter
        // done.
        _downloadBar = new ProgressBar
        {
            Height = 8, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed, Foreground = Accent
        };
        stack.Children.Add(_downloadBar);

        return Section("Speech model", stack);
    }

    // "Accuracy".
    private UIElement BuildAccuracySection()
    {
        var stack = new StackPanel();

        _lblThreshold = FieldLabel("");
        stack.Children.Add(_lblThreshold);
        // Snapping to 0.01 keeps the stored threshold at two decimals, the same precision the
        // label prints.
        _sldThreshold = new Slider { Minimum = 0.50, Maximum = 0.95, TickFrequency = 0.01, IsSnapToTickEnabled = true };
        _sldThreshold.ValueChanged += (_, _) =>
        {
            // The label is updated before the loading check so it also shows the loaded value, not
            // just values the user picks.
            _lblThreshold.Text = $"How close it has to match: {_sldThreshold.Value:0.00}  (lower forgives more, higher avoids mistakes)";
            if (_loading) return;
            _settings.MatchThreshold = _sldThreshold.Value;
            QueueSave();
        };
        stack.Children.Add(_sldThreshold);

        _lblPause = FieldLabel("");
        stack.Children.Add(_lblPause);
        // Snapping to 100 ms keeps the int cast exact. For example, 1500 is stored as 1500 and
        // shown as "1.5 s".
        _sldPause = new Slider { Minimum = 300, Maximum = 3000, TickFrequency = 100, IsSnapToTickEnabled = true };
        _sldPause.ValueChanged += (_, _) =>
        {
            _lblPause.Text = $"Pause allowed mid phrase: {_sldPause.Value / 1000.0:0.0} s  (raise it if you pause or stutter)";
            if (_loading) return;
            _settings.PauseToleranceMs = (int)_sldPause.Value;
            QueueSave();
        };
        stack.Children.Add(_sldPause);

        stack.Children.Add(SecondaryText("Only used when always listening. Push to talk waits for you to let go."));

        _lblSensitivity = FieldLabel("");
        stack.Children.Add(_lblSensitivity);
        // Shown as a word not a number, because "minus 23 dB" tells nobody anything,
        // and reversed so right is the direction people guess is "more".
        _sldSensitivity = new Slider
        {
            Minimum = 3,
            Maximum = 30,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            IsDirectionReversed = true
        };
        // The stored value is the raw slider number from 3 to 30. Because the direction is
        // reversed, the right end is 3.
        _sldSensitivity.ValueChanged += (_, _) =>
        {
            _lblSensitivity.Text = "Mic sensitivity: " + SensitivityWord(_sldSensitivity.Value) + "  (right is more sensitive)";
            if (_loading) return;
            _settings.VadSensitivityDb = _sldSensitivity.Value;
            QueueSave();
        };
        stack.Children.Add(_sldSensitivity);
        stack.Children.Add(SecondaryText(
            "Lower it if fans or engine noise keep triggering it. Raise it if it misses quiet speech."));

        _chkSounds = new CheckBox
        {
            Content = "Play a short tone when it hears you",
            Margin = new Thickness(0, 12, 0, 0)
        };
        // Checked and Unchecked fire separately, so each handler sets its own fixed value instead
        // of reading IsChecked.
        _chkSounds.Checked += (_, _) => { if (!_loading) { _settings.FeedbackSounds = true; QueueSave(); } };
        _chkSounds.Unchecked += (_, _) => { if (!_loading) { _settings.FeedbackSounds = false; QueueSave(); } };
        stack.Children.Add(_chkSounds);

        stack.Children.Add(FieldLabel("Tone volume"));
        // The volume is a 0 to 1 fraction in steps of 0.05, for example 0.35.
        _sldVolume = new Slider { Minimum = 0, Maximum = 1, TickFrequency = 0.05, IsSnapToTickEnabled = true };
        _sldVolume.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            _settings.FeedbackVolume = _sldVolume.Value;
            QueueSave();
        };
        stack.Children.Add(_sldVolume);

        return Section("Accuracy", stack);
    }

    // "AI assist". A spoken phrase that doesn't match any command closely enough is
    // offered to the model, which picks the command (or says none of them are what was
    // meant). Add-on only: with it off, voice still only runs what it matched itself.
    private UIElement BuildAiSection()
    {
        var stack = new StackPanel();

        stack.Children.Add(SecondaryText(
            "When something you say doesn't match a command, ask an AI which command you meant, so "
            + "\"get the lights on for landing\" can still run \"landing lights on\". Only for push to "
            + "talk, after the wake word and the test box. Gear, eject, jettison, weapons and the "
            + "like never run from an AI guess, only when you say them as written."));

        _chkAi = new CheckBox { Content = "Use AI when a phrase doesn't match (experimental)", Margin = new Thickness(0, 10, 0, 0) };
        _chkAi.Checked += (_, _) => { if (!_loading) { _settings.AiAssistEnabled = true; QueueSave(); } };
        _chkAi.Unchecked += (_, _) => { if (!_loading) { _settings.AiAssistEnabled = false; QueueSave(); } };
        stack.Children.Add(_chkAi);

        stack.Children.Add(FieldLabel("Connect to"));
        _cmbAiProvider = new ComboBox();
        _cmbAiProvider.Items.Add(new ComboBoxItem { Content = "Claude (Anthropic API key)", Tag = VoiceAiProvider.Anthropic });
        _cmbAiProvider.Items.Add(new ComboBoxItem { Content = "OpenAI style: OpenAI, OpenRouter, Ollama, LM Studio", Tag = VoiceAiProvider.OpenAiCompatible });
        _cmbAiProvider.SelectionChanged += (_, _) =>
        {
            // The loading check comes first, so loading a saved provider neither saves nor runs
            // UpdateAiHints from here.
            if (!_loading && _cmbAiProvider.SelectedItem is ComboBoxItem it && it.Tag is VoiceAiProvider provider)
            {
                _settings.AiProvider = provider;
                // The address and model are per provider, so switching has to swap the
                // hints as well, not leave the other provider's default on screen.
                UpdateAiHints();
                QueueSave();
            }
        };
        stack.Children.Add(_cmbAiProvider);

        stack.Children.Add(FieldLabel("Address (empty for the default)"));
        _txtAiEndpoint = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
        _txtAiEndpoint.TextChanged += (_, _) =>
        {
            if (!_loading) { _settings.AiEndpoint = _txtAiEndpoint.Text; QueueSave(); }
        };
        stack.Children.Add(_txtAiEndpoint);

        stack.Children.Add(FieldLabel("Model (empty for the default)"));
        _txtAiModel = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
        _txtAiModel.TextChanged += (_, _) =>
        {
            if (!_loading) { _settings.AiModel = _txtAiModel.Text; QueueSave(); }
        };
        stack.Children.Add(_txtAiModel);

        stack.Children.Add(FieldLabel("API key (not needed for a model on this PC)"));
        _pwdAiKey = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        _pwdAiKey.PasswordChanged += (_, _) =>
        {
            if (_loading) return;
            // The key goes through VoiceAiAssist.SetApiKey. It is not assigned to a settings field
            // here.
            VoiceAiAssist.SetApiKey(_settings, _pwdAiKey.Password);
            QueueSave();
        };
        stack.Children.Add(_pwdAiKey);
        stack.Children.Add(SecondaryText(
            "Saved encrypted for your Windows user. Each AI call uses your own account; "
            + "a call is a fraction of a cent on a small model."));

        var test = MakeButton("Test connection", false);
        test.Margin = new Thickness(0, 10, 0, 0);
        test.HorizontalAlignment = HorizontalAlignment.Left;
        test.Click += async (_, _) =>
        {
            // Flushing first makes the test use what is on screen now, not the last queued save.
            FlushSettings();
            // The button stays disabled while the request is in flight, so clicks cannot start
            // overlapping tests.
            test.IsEnabled = false;
            _aiStatus.Foreground = WarnAmber;
            _aiStatus.Text = "Asking...";
            var (err, elapsed) = await VoiceAiAssist.TestAsync(_settings);
            test.IsEnabled = true;
            // A null error means success. Any other value is shown to the user as the reason.
            _aiStatus.Foreground = err == null ? GoodGreen : BadRed;
            _aiStatus.Text = err == null
                ? $"Works. Answered in {elapsed.TotalMilliseconds:0} ms."
                : "Didn't work: " + err;
        };
        stack.Children.Add(test);

        _aiStatus = Text("", 12, FontWeights.Normal);
        _aiStatus.Margin = new Thickness(0, 6, 0, 0);
        _aiStatus.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_aiStatus);

        return Section("AI assist", stack);
    }

    // The address and model boxes show their defaults as tooltips. While the status line
    // holds nothing else, it names the provider's default too.
    private void UpdateAiHints()
    {
        var anthropic = _settings.AiProvider == VoiceAiProvider.Anthropic;
        _txtAiEndpoint.ToolTip = "Default: " + (anthropic
            ? "https://api.anthropic.com/v1/messages"
            : "http://localhost:11434/v1/chat/completions");
        _txtAiModel.ToolTip = "Default: " + (anthropic ? "claude-haiku-5-5" : "llama3.2");

        // Only an empty line or an earlier "Default..." hint is replaced. "Asking...", "Works."
        // and "Didn't work:" never start with "Default", so a test result stays when the provider
        // changes.
        if (string.IsNullOrEmpty(_aiStatus.Text) || _aiStatus.Text.StartsWith("Default", StringComparison.Ordinal))
        {
            _aiStatus.Foreground = (Brush)FindResourceOr("App.TextSecondaryBrush", Brushes.Gray);
            _aiStatus.Text = anthropic
                ? "Default: claude-haiku-5-5 on Anthropic's API."
                : "Default: llama3.2 on Ollama on this PC. Heads up: a local model shares your "
                + "graphics card with the sim.";
        }
    }

    // "Recently heard".
    private UIElement BuildLogSection()
    {
        var stack = new StackPanel();
        stack.Children.Add(SecondaryText(
            "What it heard recently. If it keeps hearing a phrase wrong, pick the right command "
            + "and click Teach. It will recognize that version from now on."));

        var clear = MakeButton("Clear list", false);
        clear.HorizontalAlignment = HorizontalAlignment.Left;
        clear.Margin = new Thickness(0, 8, 0, 0);
        // This only removes the rows shown on this page.
        clear.Click += (_, _) => { _logPanel.Children.Clear(); };
        stack.Children.Add(clear);

        _logPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(_logPanel);

        return Section("Recently heard", stack);
    }

    // ---- commands ---------------------------------------------------------------------

    // A command counts as this scope's own when the store holds it and has not cleared
    // it; everything else shown is inherited.
    private List<Row> LoadRows()
    {
        // ToDictionary throws if two stored commands share an Index, so Index must be unique
        // within a scope.
        var store = VoiceCommandStore.LoadScope(_storeId)
            .ToDictionary(c => c.Index);

        var rows = new List<Row>();
        foreach (var cmd in VoiceCommandStore.ResolveEffective(_profileId, _deviceId))
        {
            bool own = store.TryGetValue(cmd.Index, out var c) && !c.Cleared;
            // The third argument is always the opposite of the second. A row is either this
            // scope's own or inherited, never both.
            rows.Add(new Row(cmd, own, !own));
        }
        return rows;
    }

    private void RefreshCommands()
    {
        UpdatePackButtons();
        _commandsPanel.Children.Clear();
        _rowLinkOwners = null;

        var rows = LoadRows();
        if (rows.Count == 0)
        {
            _commandsPanel.Children.Add(SecondaryText("No commands yet. Add your first one above."));
            return;
        }

        // Narrow to the ones asked for before the count below, so an empty result tells
        // the person their filter missed and not that they have no commands.
        string needle = (_txtFilter?.Text ?? "").Trim();
        if (needle.Length > 0)
        {
            rows = rows.Where(r => Matches(r.Command, needle)).ToList();
            if (rows.Count == 0)
            {
                _commandsPanel.Children.Add(SecondaryText($"Nothing matches \"{needle}\"."));
                return;
            }
        }

        // Only "az" and "newest" are checked. Any other value, including an unknown one, falls
        // through to the grouped view.
        string sort = _settings.CommandSort;

        // A to Z is one flat list by phrase, without group headers.
        if (sort == "az")
        {
            foreach (var row in rows.OrderBy(r => r.Command.Phrase, StringComparer.OrdinalIgnoreCase))
            {
                _commandsPanel.Children.Add(BuildCommandRow(row));
            }
            return;
        }

        // Newest is one flat list, the most recently added command first.
        if (sort == "newest")
        {
            foreach (var row in rows.OrderByDescending(r => r.Command.Index))
            {
                _commandsPanel.Children.Add(BuildCommandRow(row));
            }
            return;
        }

        // Group: the group's plain name heads the section. Groups with nothing in them
        // still show, so a freshly made group is already on the page.
        var byGroup = rows.GroupBy(r => VoiceCommandStore.GroupOf(r.Command), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // In alphabetical order of the group names.
        foreach (string name in AllGroups())
        {
            var members = byGroup.TryGetValue(name, out var m) ? m : new List<Row>();

            // A group a filter has ruled out entirely is left off rather than shown
            // empty, which reads as "you have none of those" when really it is hidden.
            if (members.Count == 0 && needle.Length > 0)
            {
                continue;
            }

            AddGroup(name, members);
        }

        // Commands in no group at all come last, and only when there are any.
        if (byGroup.TryGetValue("", out var loose) && loose.Count > 0)
        {
            AddGroup("", loose);
        }
    }

    /// <summary>
    /// One group's header, and its commands underneath unless the group is folded up.
    /// The header is plain to read, the name, how many it holds and an arrow, so a long
    /// cockpit scans down to its groups and drops the ones that do not matter.
    /// </summary>
    private void AddGroup(string name, List<Row> members)
    {
        // Fold state is keyed by group name. Commands in no group use the empty string as their
        // key.
        bool folded = _collapsedGroups.Contains(name);

        // The header count is the full member count, even when the group is folded and its rows
        // are hidden.
        _commandsPanel.Children.Add(BuildGroupHeader(name, members.Count, folded));

        if (folded)
        {
            return;
        }

        if (members.Count == 0)
        {
            var none = SecondaryText("Nothing here yet. Use a command's Group button to put it in this group.");
            none.Margin = new Thickness(12, 0, 0, 10);
            _commandsPanel.Children.Add(none);
            return;
        }

        foreach (var row in members.OrderBy(r => r.Command.Phrase, StringComparer.OrdinalIgnoreCase))
        {
            _commandsPanel.Children.Add(BuildCommandRow(row));
        }
    }

    private UIElement BuildGroupHeader(string name, int count, bool folded)
    {
        // An empty name is the bag of commands in no group, not a group the person named.
        bool noName = name.Length == 0;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The whole title folds the group, since clicking a folder's heading is how
        // every file manager you have ever used opens or shuts it.
        var label = Text($"{(folded ? "▸" : "▾")}  {(noName ? "Not in a group" : name)}  ({count})",
            14, FontWeights.SemiBold);
        label.Cursor = Cursors.Hand;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.ToolTip = folded ? "Click to open this group." : "Click to fold this group up.";
        label.MouseLeftButtonUp += (_, _) =>
        {
            // Remove returns false when the name was not folded, so one click toggles the state:
            // unfolded becomes folded and folded becomes open.
            if (!_collapsedGroups.Remove(name))
            {
                _collapsedGroups.Add(name);
            }
            RefreshCommands();
        };
        grid.Children.Add(label);

        // Only a real group has anything to rename or delete. The loose bag is not a
        // group the person named, it is what is left over, and has neither.
        if (!noName)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var rename = MakeButton("Rename", false);
            rename.Click += (_, _) => RenameGroupUi(name);
            actions.Children.Add(rename);

            var delete = MakeButton("Delete group", false);
            delete.Margin = new Thickness(6, 0, 0, 0);
            delete.ToolTip = "Removes the group. The commands in it stay, just not in a group.";
            // The count passed is the one shown in the header. When a filter is active, that is
            // the filtered count.
            delete.Click += (_, _) => DeleteGroupUi(name, count);
            actions.Children.Add(delete);

            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
        }

        // Shaded the way a card is, so a group reads as a band in the list rather than
        // just a larger line of text.
        var bar = new Border
        {
            Child = grid,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 4, 0, 8),
            CornerRadius = new CornerRadius(6)
        };
        bar.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
        return bar;
    }

    /// <summary>
    /// Every group, from what is saved and from what the commands already claim, in
    /// alphabetical order.
    /// </summary>
    private List<string> AllGroups()
    {
        // The set ignores case, so a saved "Lights" and a command claiming "lights" count as one
        // group.
        var named = new HashSet<string>(VoiceCommandStore.LoadGroups(_storeId), StringComparer.OrdinalIgnoreCase);
        // Groups that commands name but that were never saved still appear. This happens, for
        // example, with inherited commands.
        foreach (var cmd in VoiceCommandStore.ResolveEffective(_profileId, _deviceId))
        {
            string g = VoiceCommandStore.GroupOf(cmd);
            if (g.Length > 0)
            {
                named.Add(g);
            }
        }
        // The result is sorted here, so the saved order never affects how groups are displayed.
        return named.OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Adds a name to what is saved, and leaves it there when it already is, ignoring
    // case. A new name goes at the end of the saved list.
    private void EnsureGroup(string name)
    {
        var saved = VoiceCommandStore.LoadGroups(_storeId);
        // A case-only variant counts as present. With "Lights" saved, adding "lights" saves
        // nothing.
        if (saved.Any(g => g.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        saved.Add(name);
        VoiceCommandStore.SaveGroups(_storeId, saved);
    }

    // Makes a group and is done with it, rather than moving any command into it.
    private string? NewGroup()
    {
        var dlg = new TextPromptDialog
        {
            Owner = Window.GetWindow(this),
            Prompt = "Name for the new group, like Lights or Before takeoff.",
            InputText = ""
        };
        if (dlg.ShowDialog() != true)
        {
            return null;
        }

        // Cancelling and a blank name both return null, and neither one saves a group.
        string name = (dlg.InputText ?? "").Trim();
        if (name.Length == 0)
        {
            return null;
        }

        EnsureGroup(name);

        // Groups only show when the list is in group order, so switch to it.
        if (_settings.CommandSort != "group")
        {
            SelectByTag(_cmbSort, "group");
        }
        else
        {
            // When the sort is already "group", nothing else redraws the list, so the new empty
            // group is shown by refreshing here.
            RefreshCommands();
        }
        return name;
    }

    // Asks for a new name and renames the group in the store.
    private void RenameGroupUi(string name)
    {
        var dlg = new TextPromptDialog
        {
            Owner = Window.GetWindow(this),
            Prompt = $"New name for \"{name}\".",
            InputText = name
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        string to = (dlg.InputText ?? "").Trim();
        // The comparison is ordinal, so a case-only rename such as "lights" to "Lights" still goes
        // through. A blank or identical name changes nothing.
        if (to.Length == 0 || to.Equals(name, StringComparison.Ordinal))
        {
            return;
        }

        VoiceCommandStore.RenameGroup(_storeId, name, to);

        // Keep it folded under its new name rather than reopening.
        if (_collapsedGroups.Remove(name))
        {
            _collapsedGroups.Add(to);
        }

        RefreshCommands();
    }
}
