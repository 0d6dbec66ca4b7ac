/*
 * Adds prebuilt voice-command packs to the current profile, copies commands from another profile,
 * exports and imports .hcvoice files, and shows a recent-recognition log with a way to teach a
 * missed phrase. Each pack adder follows the same path. It reads the effective command list for
 * _profileId and _deviceId and collects every existing phrase and alias as a normalised key. It
 * runs each pack entry through VoiceLanguage.Starter and skips any entry that collides with a key.
 * Otherwise it allocates an index, upserts the command into _storeId and, for action commands,
 * saves a button binding under that same index. Finally it refreshes the list, reloads the runtime
 * only when something was added, and reports the counts.
 */
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Voice;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HangarControl.Views.ControlBindings
{
    public sealed partial class VoiceConfigView : UserControl
    {
        /// <summary>
        /// All five key functions delegate to Norm, so every pack tests for duplicates in the same
        /// way. Changing one of them changes only that pack's test.
        /// </summary>
        private static string SystemsKey(string a) => Norm(a);
        private static string TacPadKey(string a) => Norm(a);
        private static string VrKey(string a) => Norm(a);
        private static string DcsKey(string a) => Norm(a);
        private static string StarterKey(string a) => Norm(a);

        private void AddSystemsPack()
        {
            // The duplicate set is built from the effective list for the profile and device, while
            // new commands are written to _storeId.
            var store = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            // The set holds the phrase and every alias of every existing command. Because the keys
            // are already normalised, an ordinal comparer is enough.
            var have = new HashSet<string>(
                store.SelectMany(c => new[] { c.Phrase }.Concat(c.Aliases)).Select(SystemsKey),
                StringComparer.Ordinal);

            int added = 0, skipped = 0;
            // Each systems entry is a tuple: Item1 phrase, Item2 aliases, Item3 sim event, Item4
            // event data, Item5 display name, Item6 an optional list of extra events.
            foreach (var e in s_systemsPack)
            {
                // The duplicate test runs on Starter's output rather than on the raw entry, so it
                // compares the text that would actually be stored.
                var (phrase, aliases) = VoiceLanguage.Starter(e.Item1, e.Item2);

                // A single colliding alias skips the whole entry; the aliases that don't collide
                // are not added on their own.
                if (have.Contains(SystemsKey(phrase)) || aliases.Any(a => have.Contains(SystemsKey(a))))
                {
                    skipped++;
                    continue;
                }

                var data = e.Item4;
                var extra = e.Item6;
                // The index is allocated only after the skip test, so skipped entries use no
                // index. The same number links the voice command to its button binding.
                int index = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
                VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
                {
                    Index = index,
                    Phrase = phrase,
                    Aliases = aliases.ToList(),
                });
                // The binding's short press fires the sim event. Every chained event reuses the
                // same SimData, and ChainedActions stays null when the entry has no extra events.
                _bindingStore.Save(_storeId, new ButtonBindingStore.ButtonBinding
                {
                    ButtonIndex = index,
                    Short = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = e.Item3,
                        SimData = data,
                        DisplayName = e.Item5,
                        ChainedActions = extra != null
                            ? extra.Select(c => new ButtonBindingStore.ActionSpec
                            {
                                Kind = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = c,
                                SimData = data,
                            }).ToList()
                            : null,
                    },
                });
                // The new keys go into the set straight away. This means two entries in the same
                // pack that share, say, the alias "gear" can't both be added; the second one
                // counts as skipped.
                have.Add(SystemsKey(phrase));
                foreach (var a in aliases) have.Add(SystemsKey(a));
                added++;
            }

            // Value commands live in the command list only; there's no button to bind.
            foreach (var (rawPhrase, rawAliases, target) in s_systemsValuePack)
            {
                // Value commands pass the same duplicate test against the set, which already
                // includes the actions added above.
                var (vPhrase, vAliases) = VoiceLanguage.Starter(rawPhrase, rawAliases);

                if (have.Contains(SystemsKey(vPhrase)) || vAliases.Any(a => have.Contains(SystemsKey(a))))
                {
                    skipped++;
                    continue;
                }

                int vIndex = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
                // Value is taken from target.Clone() instead of the pack's own object. No binding
                // is saved for this index.
                VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
                {
                    Index = vIndex,
                    Phrase = vPhrase,
                    Aliases = vAliases.ToList(),
                    Value = target.Clone(),
                });
                have.Add(SystemsKey(vPhrase));
                foreach (var a in vAliases) have.Add(SystemsKey(a));
                added++;
            }

            // The list is always refreshed, but the runtime reloads only when at least one command
            // was written.
            RefreshCommands();
            if (added > 0) ReloadRuntime();

            // Added and skipped count both loops together. For example, 12 added and 3 skipped
            // gives "Added 12 aircraft commands (3 you already had were skipped). …". When nothing
            // is added, only "You already have all of them." is shown.
            string r = added > 0
                ? $"Added {added} aircraft commands" + (skipped > 0 ? $" ({skipped} you already had were skipped)" : "")
                  + ". They use the standard MSFS events. For an aircraft that calls flaps by degrees, Edit \"flaps #\" and fill in its flap settings."
                : "You already have all of them.";
            Info(r);
        }

        /// <summary>
        /// Copies TacPad's command list in.
        /// </summary>
        private void AddTacPadPack()
        {
            // Uses the same duplicate-set pattern as the systems pack, keyed with TacPadKey.
            var store = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            var have = new HashSet<string>(
                store.SelectMany(c => new[] { c.Phrase }.Concat(c.Aliases)).Select(TacPadKey),
                StringComparer.Ordinal);

            int added = 0, skipped = 0;
            foreach (var t in TacPadVoicePack.All)
            {
                var (phrase, aliases) = VoiceLanguage.Starter(t.Phrase, t.Aliases);

                if (have.Contains(TacPadKey(phrase)) || aliases.Any(a => have.Contains(TacPadKey(a))))
                {
                    skipped++;
                    continue;
                }

                int index = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
                // Value is set only for TacPad entries that carry one. Pack and Group tag the
                // command so the list can show it grouped.
                VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
                {
                    Index = index,
                    Phrase = phrase,
                    Aliases = aliases.ToList(),
                    Value = t.Value != null ? TacPadVoicePack.Target(t) : null,
                    Pack = PackTacPad,
                    Group = t.Group,
                });
                // Only entries without a Value get a button binding. Value entries live in the
                // command list alone.
                if (t.Value == null)
                {
                    _bindingStore.Save(_storeId, new ButtonBindingStore.ButtonBinding
                    {
                        ButtonIndex = index,
                        Short = TacPadVoicePack.ActionFor(t),
                    });
                }
                have.Add(TacPadKey(phrase));
                foreach (var a in aliases) have.Add(TacPadKey(a));
                added++;
            }

            RefreshCommands();
            if (added > 0) ReloadRuntime();

            string r = added > 0
                ? $"Added {added} TacPad commands" + (skipped > 0 ? $" ({skipped} you already had were skipped)" : "")
                  + ", grouped by what they do. TacPad has to be running on this PC. Turn on its grid and say \"focus\" and a square, like \"focus G5\"."
                : "You already have all of them.";
            Info(r);
        }

        /// <summary>
        /// Every VR entry becomes an action command. None carries a Value, and each one gets a
        /// binding built from its Command and Label.
        /// </summary>
        private void AddVrPack()
        {
            var store = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            var have = new HashSet<string>(
                store.SelectMany(c => new[] { c.Phrase }.Concat(c.Aliases)).Select(VrKey),
                StringComparer.Ordinal);

            int added = 0, skipped = 0;
            foreach (var p in VrVoicePack.All)
            {
                var (phrase, aliases) = VoiceLanguage.Starter(p.Phrase, p.Aliases);

                if (have.Contains(VrKey(phrase)) || aliases.Any(a => have.Contains(VrKey(a))))
                {
                    skipped++;
                    continue;
                }

                int index = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
                VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
                {
                    Index = index,
                    Phrase = phrase,
                    Aliases = aliases.ToList(),
                    Pack = PackVr,
                    Group = p.Group,
                });
                // Saved under the freshly allocated index, so the voice command and the binding
                // stay paired.
                _bindingStore.Save(_storeId, new ButtonBindingStore.ButtonBinding
                {
                    ButtonIndex = index,
                    Short = VrVoicePack.Action(p.Command, p.Label),
                });
                have.Add(VrKey(phrase));
                foreach (var a in aliases) have.Add(VrKey(a));
                added++;
            }

            RefreshCommands();
            if (added > 0) ReloadRuntime();

            string r = added > 0
                ? $"Added {added} VR panel commands" + (skipped > 0 ? $" ({skipped} you already had were skipped)" : "")
                  + ", grouped by what they do. They work on every panel showing in the headset; turn VR on under Settings first."
                : "You already have all of them.";
            Info(r);
        }

        /// <summary>
        /// Works on any sequence of DcsCommsVoicePack.Entry. The caller supplies the pack tag
        /// stored on each command, the name used in the message, and a note appended after "grouped
        /// by what they do. ".
        /// </summary>
        private void AddDcsPack(string pack, IEnumerable<DcsCommsVoicePack.Entry> entries, string name, string note)
        {
            var store = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            var have = new HashSet<string>(
                store.SelectMany(c => new[] { c.Phrase }.Concat(c.Aliases)).Select(DcsKey),
                StringComparer.Ordinal);

            int added = 0, skipped = 0;
            foreach (var e in entries)
            {
                var (phrase, aliases) = VoiceLanguage.Starter(e.Phrase, e.Aliases);

                if (have.Contains(DcsKey(phrase)) || aliases.Any(a => have.Contains(DcsKey(a))))
                {
                    skipped++;
                    continue;
                }

                int index = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
                VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
                {
                    Index = index,
                    Phrase = phrase,
                    Aliases = aliases.ToList(),
                    Pack = pack,
                    Group = e.Group,
                });
                // Each entry's action comes from DcsCommsVoicePack.Action(e) and is bound under
                // the same index as its command.
                _bindingStore.Save(_storeId, new ButtonBindingStore.ButtonBinding
                {
                    ButtonIndex = index,
                    Short = DcsCommsVoicePack.Action(e),
                });
                have.Add(DcsKey(phrase));
                foreach (var a in aliases) have.Add(DcsKey(a));
                added++;
            }

            RefreshCommands();
            if (added > 0) ReloadRuntime();

            string r = added > 0
                ? $"Added {added} {name} commands" + (skipped > 0 ? $" ({skipped} you already had were skipped)" : "")
                  + ", grouped by what they do. " + note
                : "You already have all of them.";
            Info(r);
        }

        /// <summary>
        /// Adds value-only commands from VoiceValues.StarterPack, with no Pack or Group tag and no
        /// button binding.
        /// </summary>
        private void AddStarterPack()
        {
            var store = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            var have = new HashSet<string>(
                store.SelectMany(c => new[] { c.Phrase }.Concat(c.Aliases)).Select(StarterKey),
                StringComparer.Ordinal);

            int added = 0, skipped = 0;
            foreach (var (rawPhrase, rawAliases, target) in VoiceValues.StarterPack())
            {
                var (phrase, aliases) = VoiceLanguage.Starter(rawPhrase, rawAliases);

                if (have.Contains(StarterKey(phrase)) || aliases.Any(a => have.Contains(StarterKey(a))))
                {
                    skipped++;
                    continue;
                }

                int index = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
                // Value is set from the entry's target through Clone. This mirrors the value loop
                // in AddSystemsPack.
                VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
                {
                    Index = index,
                    Phrase = phrase,
                    Aliases = aliases.ToList(),
                    Value = target.Clone(),
                });
                have.Add(StarterKey(phrase));
                foreach (var a in aliases) have.Add(StarterKey(a));
                added++;
            }

            RefreshCommands();
            if (added > 0) ReloadRuntime();

            string r = added > 0
                ? $"Added {added} value commands" + (skipped > 0 ? $" ({skipped} you already had were skipped)" : "")
                  + ". They use the standard MSFS events. For an aircraft with its own variables, Edit one and give it a custom target."
                : "You already have all of them.";
            Info(r);
        }
        /// <summary>
        /// Copies another profile's voice commands into this one.
        /// </summary>
        private void CopyFromProfile()
        {
            // If there are no candidate profiles, a message is shown and the dialog never opens.
            var candidates = VoiceCopyDialog.Candidates(_profileId);
            if (candidates.Count == 0)
            {
                Info("No other profile has voice commands yet.");
                return;
            }

            var picker = new VoiceCopyDialog(candidates) { Owner = Window.GetWindow(this) };
            // Cancelling, or confirming without picking a profile (Guid.Empty), returns with
            // nothing changed.
            if (picker.ShowDialog() != true || picker.SelectedProfileId == Guid.Empty) return;

            try
            {
                // On failure the error is logged as VCV-E300 and its message is shown. The list is
                // refreshed only after a successful copy.
                var result = VoiceCommandTransfer.CopyFromProfile(picker.SelectedProfileId, _profileId);
                RefreshCommands();
                if (result.Added > 0) ReloadRuntime();
                Info(TransferSummary(result, "from " + picker.SelectedProfileName));
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "VCV-E300", "Copy voice commands from profile failed", ex);
                Info("Couldn't copy the commands:\n\n" + ex.Message);
            }
        }

        private void ExportCommands()
        {
            // Export refuses when the effective list is empty, before any dialog opens.
            if (VoiceCommandStore.ResolveEffective(_profileId, _deviceId).Count == 0)
            {
                Info("Add a command first.");
                return;
            }

            // ProfileName falls back to "profile" when the profile can't be found or loaded.
            string name = ProfileName();
            var dlg = new SaveFileDialog
            {
                Title = "Export voice commands",
                Filter = "HangarControl voice commands (*.hcvoice)|*.hcvoice",
                FileName = "HangarControl-Voice-" + SafeFileName(name) + ".hcvoice",
                DefaultExt = ".hcvoice",
                AddExtension = true,
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                // If the save timer was about to save the settings, write them first
                // so the file holds what's on screen.
                if (_saveTimer.IsEnabled) FlushSettings();

                // The file records _settings.Language, which is read after the pending save is
                // flushed. result.Linked counts the commands that were left out.
                var result = VoiceCommandTransfer.Export(_profileId, name, _settings.Language, dlg.FileName);
                // Singular for exactly one command, so 1 gives "Exported 1 command." and 5 gives
                // "Exported 5 commands.".
                string r = $"Exported {result.Added} command{(result.Added == 1 ? "" : "s")}. Anyone can add them to a profile with Import.";
                if (result.Linked > 0)
                    r += $"\n\n{result.Linked} that run one of your buttons {(result.Linked == 1 ? "wasn't" : "weren't")} included. "
                       + "Those belong to the button's binding, not the voice list.";
                Info(r);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "VCV-E301", "Voice commands export failed", ex);
                Info("Couldn't export:\n\n" + ex.Message);
            }
        }

        private void ImportCommands()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import voice commands",
                Filter = "HangarControl voice commands (*.hcvoice)|*.hcvoice|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            VoiceCommandTransfer.ExportFile file;
            try
            {
                // Any read failure is logged as a warning, not an error, and the user sees one
                // generic message instead of the exception text.
                file = VoiceCommandTransfer.ReadFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                // Most likely the user picked the wrong file.
                App.Logger?.LogWarning(MODULE_ID, "VCV-W302", "Voice commands import failed", ex);
                Info("That file isn't a HangarControl voice commands file, or it has no commands in it.");
                return;
            }

            // The phrases are in the file's language, so adding them while this profile
            // is set to another leaves them dead until the language is changed back.
            if (_saveTimer.IsEnabled) FlushSettings();
            // The prompt appears only when both languages are set and neither is "auto" and they
            // differ, ignoring case. A file with an empty language string skips the check.
            if (file.Language.Length > 0
                && !string.Equals(file.Language, "auto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(_settings.Language, "auto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(file.Language, _settings.Language, StringComparison.OrdinalIgnoreCase))
            {
                // Any answer other than Yes stops the import before anything is written.
                if (CustomMessageBox.Show(Window.GetWindow(this),
                        $"These commands were made in {VoiceLanguage.NameOf(file.Language)}, and you speak {VoiceLanguage.NameOf(_settings.Language)}. Add them anyway?",
                        "Voice Commands", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            try
            {
                var result = VoiceCommandTransfer.Import(file, _profileId);
                RefreshCommands();
                if (result.Added > 0) ReloadRuntime();
                // A file with an empty profile name is described as "from the file" instead.
                Info(TransferSummary(result, file.Profile.Length > 0 ? "from " + file.Profile : "from the file"));
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "VCV-E303", "Voice commands import failed", ex);
                Info("Couldn't import:\n\n" + ex.Message);
            }
        }

        /// <summary>One sentence about what an import or copy actually did.</summary>
        private static string TransferSummary(VoiceCommandTransfer.Result r, string where)
        {
            // If the transfer changed and found nothing at all, it is reported in one short
            // sentence.
            if (r.Added == 0 && r.Skipped == 0 && r.Linked == 0) return "Nothing to add " + where + ".";

            var parts = new List<string>();
            // When nothing was added but some commands were skipped or linked, this says that the
            // user already has them.
            parts.Add(r.Added != 0 ? $"Added {r.Added} command{(r.Added == 1 ? "" : "s")} {where}." : "Nothing new to add " + where + ". You already have all of them.");
            // Skipped commands are mentioned only alongside additions. For example, Added 1 and
            // Skipped 2 gives "Added 1 command from X. 2 you already had were skipped."
            if (r.Added > 0 && r.Skipped > 0) parts.Add($"{r.Skipped} you already had {(r.Skipped == 1 ? "was" : "were")} skipped.");
            // Linked commands are reported whether or not anything else was added, with singular
            // or plural wording to match.
            if (r.Linked > 0) parts.Add($"{r.Linked} that run a button {(r.Linked == 1 ? "wasn't" : "weren't")} copied, because that button has nothing bound in this profile. Add them again from that binding's Voice button.");
            return string.Join(" ", parts);
        }

        private string ProfileName()
        {
            try
            {
                // Any exception from loading profiles, or a missing profile or name, gives
                // "profile".
                return new ProfileStore().Load().Profiles.FirstOrDefault(p => p.Id == _profileId)?.Name ?? "profile";
            }
            catch { return "profile"; }
        }

        private static string SafeFileName(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes an underscore, then the result is trimmed.
            // For example, "  /  " becomes "_", while all-blank input falls through to "profile".
            string s = new string(name.Select(ch => bad.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return s.Length > 0 ? s : "profile";
        }

        private void LoadRecentLog()
        {
            // Rebuilds the panel from up to 30 recent results, appended in the order RecentResults
            // returns them.
            _logPanel.Children.Clear();
            foreach (var r in VoiceRuntime.Instance.RecentResults.Take(30))
                AddLogRow(r, false);
        }

        private void AddLogRow(VoiceRuntime.Recognition r, bool atTop)
        {
            // Results with blank heard text get no row at all.
            if (string.IsNullOrWhiteSpace(r.Heard)) return;

            var row = new StackPanel();

            // Whisper's transcript can be a full sentence, so it's cut short and wrapped.
            string heard = r.Heard.Trim();
            // Text longer than 140 characters is cut to 137 plus "...", so the shown text is at
            // most 140 characters.
            if (heard.Length > 140) heard = heard.Substring(0, 137) + "...";

            var top = Text($"{r.Time:HH:mm:ss}   \"{heard}\"", 13, FontWeights.SemiBold);
            top.TextWrapping = TextWrapping.Wrap;
            row.Children.Add(top);

            // The score is shown with two decimals only when it is above zero.
            var bottom = SecondaryText(r.Score > 0 ? $"{r.Outcome}  ({r.Score:0.00})" : r.Outcome);
            // Green if the command ran. Secondary grey if a command index was matched but didn't
            // run. Amber when the index is negative.
            bottom.Foreground = r.Executed ? GoodGreen
                : r.Index >= 0 ? (Brush)FindResourceOr("App.TextSecondaryBrush", Brushes.Gray)
                : WarnAmber;
            row.Children.Add(bottom);

            // Teach from the log: pick the command this should have run, and the
            // next time it's heard that command runs.
            var store = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            // The teach bar appears only when there is at least one command to pick.
            if (store.Count > 0)
            {
                var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                var picker = new ComboBox { MinWidth = 180 };
                foreach (var c in store)
                    picker.Items.Add(new ComboBoxItem { Content = c.Phrase, Tag = c.Index });
                // Preselects the command whose phrase equals the recognised phrase, ignoring case,
                // or the first command otherwise. IndexOf lines up with the combo because items
                // were added in store order.
                var match = store.FirstOrDefault(c =>
                    r.Phrase != null && c.Phrase.Equals(r.Phrase, StringComparison.OrdinalIgnoreCase));
                picker.SelectedIndex = match != null ? store.IndexOf(match) : 0;
                bar.Children.Add(picker);

                var teach = MakeButton("Teach", false);
                teach.Margin = new Thickness(6, 0, 0, 0);
                teach.ToolTip = "From now on, hearing this will run the command you picked.";
                // The handler passes the full r.Heard text, not the shortened display text, and
                // disables the button after one use.
                teach.Click += (_, __) =>
                {
                    // Tag holds the command's Index, not its position in the combo box.
                    if (picker.SelectedItem is ComboBoxItem sel && sel.Tag is int index)
                    {
                        TeachAlias(index, r.Heard);
                        teach.IsEnabled = false;
                        teach.Content = "Learned";
                    }
                };
                bar.Children.Add(teach);
                row.Children.Add(bar);
            }

            var border = new Border
            {
                Child = row,
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResourceOr("App.BorderBrush", Brushes.DimGray),
            };
            // A resource reference keeps the background in step with theme changes, while
            // BorderBrush is looked up once here.
            border.SetResourceReference(Border.BackgroundProperty, "App.SurfaceBrush");

            // Live results go on top and the initial load appends, so the newest row stays first
            // in both cases.
            if (atTop) _logPanel.Children.Insert(0, border);
            else _logPanel.Children.Add(border);

            // Rows are trimmed from the bottom, so the panel never holds more than 30 and the
            // oldest row is dropped first.
            while (_logPanel.Children.Count > 30)
                _logPanel.Children.RemoveAt(_logPanel.Children.Count - 1);
        }
    }
}
