/*
 * Tests voice commands from the Voice edit pane and builds the editor for commands that set a
 * spoken number. Typed test text is matched against the enabled effective commands of this profile
 * and device, first as a chain of several commands and then as a single match, and each outcome is
 * written to _testResult in green, amber or red. When the run box is ticked, matches are fired:
 * linked commands fire a binding slot, plain ones are injected as a button press on this device,
 * and value tests go through VoiceRuntime.FireValue. If matching fails and AI assist is on, the AI
 * is asked, and its picks can be run too. The value editor is built once, filled by
 * LoadValueEditor under the _editValueLoading flag, and every control change calls
 * UpdateValueEditor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.Input;
using HangarControl.Services.Voice;
using Microsoft.Win32;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// The Voice column's edit pane for one device.
    /// </summary>
    public sealed partial class VoiceConfigView : UserControl
    {
        /// <summary>
        /// Tests one value command. The number typed in the dialog replaces each standalone "#" in
        /// the phrase, and the result is matched against this single command to pull out the spoken
        /// value. For example, "heading #" with "270" is heard as "heading  270 ". A "#" touching a
        /// letter, digit, underscore or another "#" is left alone.
        /// </summary>
        private async void TestValueCommand(VoiceCommandStore.VoiceCommand c)
        {
            // Only commands with a value target can be tested here, and only when CanRunHere
            // allows it.
            if (c.Value == null || !CanRunHere()) return;
            TextPromptDialog d = new TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Prompt = "What number? Say it or type it the way you would after \"" + c.Phrase + "\".",
                InputText = VoiceValues.Example(c.Value.Kind),
            };
            if (d.ShowDialog() != true) return;
            string said = (d.InputText ?? "").Trim();
            if (said.Length == 0) return;

            VoicePhraseMatcher m = new VoicePhraseMatcher();
            // This command is the only candidate. It is flagged the same way RunTypedTest flags an
            // unlinked value command, with the grid flag set for TacPadGrid kinds.
            m.SetCandidates(new VoicePhraseMatcher.Candidate[] { new VoicePhraseMatcher.Candidate(c.Index, c.Phrase, null, true, c.Value.Kind == VoiceValueKind.TacPadGrid) });
            string heard = System.Text.RegularExpressions.Regex.Replace(c.Phrase, @"(?<![\w#])#(?![\w#])", " " + said + " ");
            bool fuzzy;
            // The threshold here is a fixed 0.5, not the user's MatchThreshold. With no match,
            // spoken is empty and FireValue still runs and reports through its line.
            VoicePhraseMatcher.MatchResult r = m.Match(heard, 0.5, null, out fuzzy);
            VoiceValueTarget t = c.Value;
            string spoken = r?.Value ?? "";
            // The target and the spoken text are copied into locals before the lambda, so
            // FireValue runs on a pool thread without touching UI state; only its report line
            // comes back.
            string line = await Task.Run(() => { string l; VoiceRuntime.Instance.FireValue(_profileId, t, spoken, out l); return l; });
            _testResult.Text = "\"" + c.Phrase + "\": " + line;
            // A report starting with "Set" (ordinal comparison) counts as success; any other text
            // is shown in amber.
            _testResult.Foreground = line.StartsWith("Set", StringComparison.Ordinal) ? GoodGreen : WarnAmber;
            _testResult.BringIntoView();
        }

        /// <summary>
        /// Fires one command as Test would. It needs the service running and this page's profile
        /// active, and it fires a linked binding slot when the command has one, otherwise a press
        /// and release on this device.
        /// </summary>
        private async Task FireCommandAsync(int index, string phrase)
        {
            if (!GlobalInputRuntime.Instance.IsRunning)
            {
                Info("Start HangarControl's service first, then Test will run the command.");
                return;
            }
            if (GlobalInputRuntime.Instance.ActiveProfileId != _profileId)
            {
                // Injection fires the active profile's merged voice layer,
                // not this page's recipe.
                Info("This isn't the active profile, so Test would run the active profile's version of this command. Switch to this profile to test it.");
                return;
            }

            // Link is null both when no effective command has this index and when the command is
            // not linked, and either case falls through to injection.
            VoiceCommandStore.VoiceLink link = VoiceCommandStore.ResolveEffective(_profileId, _deviceId)
                .FirstOrDefault(x => x.Index == index)?.Link;

            if (link != null)
            {
                // On success the foreground is left as the caller set it; only a failure turns it
                // amber.
                bool ran = GlobalInputRuntime.Instance.FireBindingSlot(VoiceLinks.EffectiveScope(_profileId, index, link), link.ButtonIndex, link.Slot);
                _testResult.Text = ran ? $"Ran \"{phrase}\" ({link.Label})." : $"\"{phrase}\" didn't run: {link.Label} has nothing bound, or its device layer is blocking it.";
                if (!ran) _testResult.Foreground = WarnAmber;
                return;
            }

            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Page.Test index={index} device={_deviceId:D} voiceDevice={VoiceRuntime.DeviceGuid:D} same={_deviceId == VoiceRuntime.DeviceGuid} profile={_profileId:D} thread={System.Environment.CurrentManagedThreadId}");
            // Press, wait 60 ms, then release. The release must follow or the injected button
            // stays held down.
            GlobalInputRuntime.Instance.InjectButton(_deviceId, index, true);
            await Task.Delay(60);
            GlobalInputRuntime.Instance.InjectButton(_deviceId, index, false);
            _testResult.Text = "Ran \"" + phrase + "\".";
        }

        /// <summary>
        /// Tries the typed text as a chain of commands first. If no chain comes back, it tries a
        /// single match, then checks for no match, a score below the threshold, a tie, and a value
        /// command that cannot resolve, before reporting success. The failure branches hand the
        /// text to the AI.
        /// </summary>
        private void RunTypedTest()
        {
            string said = (_txtTest.Text ?? "").Trim();
            if (said.Length == 0) return;
            List<VoiceCommandStore.VoiceCommand> active = VoiceCommandStore.ResolveEffective(_profileId, _deviceId).Where(c => c.Enabled).ToList();
            if (active.Count == 0) { _testResult.Text = "Add a command first."; return; }

            VoicePhraseMatcher m = new VoicePhraseMatcher();
            // Value and grid flags are set only for unlinked commands, so a linked command is
            // matched as a plain phrase even if it has a value target.
            m.SetCandidates(active.Select(c => new VoicePhraseMatcher.Candidate(c.Index, c.Phrase, c.Aliases, c.Value != null && c.Link == null, c.Value?.Kind == VoiceValueKind.TacPadGrid && c.Link == null)));
            bool fuzzy;
            // A non-null chain is reported in the matcher's order. For example, 2 of 3 pieces
            // caught gives "Runs 2 of 3", followed by the missed pieces.
            VoicePhraseMatcher.ManyResult chain = m.MatchMany(said, _settings.MatchThreshold, null, true, out fuzzy);
            if (chain != null)
            {
                string order = string.Join(" + ", chain.Matched.Select(x => "\"" + x.Phrase + "\""));
                if (chain.IsPartial)
                {
                    _testResult.Foreground = WarnAmber;
                    _testResult.Text = $"Runs {chain.Matched.Count} of {chain.Pieces.Count}, in this order: {order}. " +
                                       $"Didn't catch: {string.Join(", ", chain.Missed.Select(x => "\"" + x + "\""))}.";
                }
                else
                {
                    _testResult.Foreground = GoodGreen;
                    _testResult.Text = $"Runs {chain.Matched.Count} commands, in this order: {order}.";
                }
                // Not awaited, because this method is void; the result text can change after it
                // returns.
                if (_chkTestRun.IsChecked == true) FireManyAsync(chain.Matched.ToList());
                return;
            }

            VoicePhraseMatcher.MatchResult r = m.Match(said, _settings.MatchThreshold, null, out fuzzy);
            // Also not awaited. AskAiForTestAsync appends to the text written just before it, so
            // the text must be set first.
            if (r is null) { _testResult.Foreground = BadRed; _testResult.Text = "No match."; AskAiForTestAsync(said, active); return; }
            // A negative index carries the nearest phrase and its score, which fell below
            // MatchThreshold.
            if (r.Index < 0)
            {
                _testResult.Foreground = WarnAmber;
                _testResult.Text = $"Not close enough. Nearest was \"{r.Phrase}\" at {r.Score:0.00}, needs {_settings.MatchThreshold:0.00}.";
                AskAiForTestAsync(said, active);
                return;
            }
            // Two phrases scoring too close together mean nothing would run, so the test stops
            // here.
            if (r.Ambiguous)
            {
                _testResult.Foreground = WarnAmber;
                _testResult.Text = $"Too close to call between \"{r.Phrase}\" ({r.Score:0.00}) and \"{r.RunnerUpPhrase}\" ({r.RunnerUpScore:0.00}). Nothing would run. Reword one of them or add an alias.";
                AskAiForTestAsync(said, active);
                return;
            }
            _testResult.Foreground = GoodGreen;
            VoiceCommandStore.VoiceCommand matched = active.FirstOrDefault(c => c.Index == r.Index);
            // For unlinked value commands, the spoken value must resolve against the target before
            // it is reported or fired, and TryResolve's error is shown when it does not.
            if (matched?.Value != null && matched.Link == null)
            {
                VoiceValues.Resolved rv; string err;
                if (!VoiceValues.TryResolve(matched.Value, r.Value, out rv, out err))
                {
                    _testResult.Foreground = WarnAmber;
                    _testResult.Text = $"Matches \"{r.Phrase}\" ({r.Score:0.00}), but it wouldn't set anything: {err}.";
                    return;
                }
                _testResult.Text = $"Matches \"{r.Phrase}\" ({r.Score:0.00}). Would set {rv.Readback}.";
                if (_chkTestRun.IsChecked == true) FireMatchAsync(r);
                return;
            }
            _testResult.Text = $"Matches \"{r.Phrase}\" ({r.Score:0.00}). Heard as: {r.Cleaned}";
            if (_chkTestRun.IsChecked == true) FireCommandAsync(r.Index, r.Phrase);
        }

        // Asks the AI which of this profile's commands, including the ones
        // linked to a binding, the typed text means. Off unless AI assist
        // is enabled.
        private async Task AskAiForTestAsync(string text, List<VoiceCommandStore.VoiceCommand> commands)
        {
            // Nothing is sent unless AI assist is on. The text from before the call is kept so
            // every outcome can append to it.
            if (!_settings.AiAssistEnabled) return;
            string before = _testResult.Text;
            _testResult.Text = before + " Asking the AI...";

            List<(VoiceAiAssist.Command Command, VoiceCommandStore.VoiceLink Link)> targetCommands = VoiceAiTargets.ForProfile(_profileId);
            // Profile-wide targets are keyed by command index, which is how a pick is later
            // recognised as linked. A repeated index throws in ToDictionary, here and in byIndex
            // below.
            Dictionary<int, VoiceCommandStore.VoiceLink> targetLinks = targetCommands.ToDictionary(t => t.Command.Index, t => t.Link);
            List<VoiceAiAssist.Command> aiCommands = VoiceAiAssist.CommandsFrom(commands).Concat(targetCommands.Select(t => t.Command)).ToList();

            VoiceAiAssist.Result ai = await VoiceAiAssist.PickAsync(text, aiCommands, _settings);
            // If the test box was edited while the AI was answering, the reply is stale and is
            // dropped.
            if ((_txtTest.Text ?? "").Trim() != text) return;

            if (ai.Error != null)
            {
                _testResult.Foreground = BadRed;
                _testResult.Text = before + " AI didn't help: " + ai.Error;
                return;
            }
            string blocked = ai.Blocked.Count == 0 ? ""
                : " It wanted " + string.Join(", ", ai.Blocked.Select(b => "\"" + b + "\"")) + ", which only runs when said as written.";
            if (ai.Ids.Count == 0)
            {
                string said = string.IsNullOrWhiteSpace(ai.Reply) ? "nothing" : ai.Reply.Trim();
                // Long replies are cut to 120 characters: the first 117 plus "...".
                if (said.Length > 120) said = said.Substring(0, 117) + "...";
                _testResult.Text = $"{before} The AI didn't find one either (shown {ai.Sent} commands, it said: {said}).{blocked}";
                return;
            }

            Dictionary<int, VoiceAiAssist.Command> byIndex = aiCommands.ToDictionary(c => c.Index);
            // Each picked id becomes a MatchResult scored 1.0 with the typed text, so it can go
            // through the same firing paths as a matcher result.
            List<VoicePhraseMatcher.MatchResult> picks = ai.Ids.Select(id => new VoicePhraseMatcher.MatchResult(id, byIndex[id].Phrase, text, 1.0, text, text, false, null, 0)).ToList();
            _testResult.Foreground = GoodGreen;
            _testResult.Text = $"AI picked {string.Join(" + ", picks.Select(p => "\"" + p.Phrase + "\""))} in {ai.Elapsed.TotalMilliseconds:0} ms.{blocked}";
            if (_chkTestRun.IsChecked != true) return;
            // When no pick is a linked target, the whole list goes to FireManyAsync.
            if (picks.All(p => !targetLinks.ContainsKey(p.Index))) { await FireManyAsync(picks); return; }

            // Linked picks fire binding slots, which needs the service running and this profile
            // active, so a mixed list is not run otherwise.
            if (!GlobalInputRuntime.Instance.IsRunning || GlobalInputRuntime.Instance.ActiveProfileId != _profileId)
            {
                _testResult.Foreground = WarnAmber;
                _testResult.Text += " Not run: this isn't the active profile, or bindings aren't running.";
                return;
            }
            List<string> missed = new List<string>();
            for (int i = 0; i < picks.Count; i++)
            {
                // There is a 120 ms gap between picks, so each one runs in order after the
                // previous one.
                if (i > 0) await Task.Delay(120);
                // Linked picks fire their slot in the scope from ResolveScope, and each failure is
                // collected by label; unlinked picks go through FireMatchAsync.
                if (targetLinks.TryGetValue(picks[i].Index, out VoiceCommandStore.VoiceLink link))
                { Guid scope = VoiceLinks.ResolveScope(link, _profileId); if (!GlobalInputRuntime.Instance.FireBindingSlot(scope, link.ButtonIndex, link.Slot)) missed.Add(link.Label); continue; }
                await FireMatchAsync(picks[i]);
            }
            _testResult.Text += missed.Count == 0 ? " Ran them." : " Didn't run (layer not active?): " + string.Join(", ", missed) + ".";
            if (missed.Count > 0) _testResult.Foreground = WarnAmber;
        }

        private static bool HasSlot(string phrase)
            => VoicePhraseMatcher.Tokenize(phrase ?? "").Contains("slotx");

        // --- Values -------------------------------------------------------

        private StackPanel BuildValueEditor()
        {
            // Starts collapsed. Its controls are kept in fields so LoadValueEditor can fill them.
            StackPanel panel = new StackPanel { Visibility = Visibility.Collapsed };
            panel.Children.Add(FieldLabel("What the number sets"));
            _editValueKind = new ComboBox { MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left };
            // Each item's Tag holds its VoiceValueKind, which is what SelectByTag looks up when
            // loading.
            foreach ((VoiceValueKind kind, string label) in VoiceValues.Kinds)
                _editValueKind.Items.Add(new ComboBoxItem { Content = label, Tag = kind });
            // Every control in this editor calls UpdateValueEditor on change, including while
            // LoadValueEditor is filling them with _editValueLoading raised.
            _editValueKind.SelectionChanged += (_, __) => UpdateValueEditor();
            panel.Children.Add(_editValueKind);

            StackPanel options = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            _editValueRadio = new ComboBox { MinWidth = 90, Margin = new Thickness(0, 0, 12, 0) };
            // The Tags 1 and 2 are matched against VoiceValueTarget.Radio on load.
            _editValueRadio.Items.Add(new ComboBoxItem { Content = "Radio 1", Tag = 1 });
            _editValueRadio.Items.Add(new ComboBoxItem { Content = "Radio 2", Tag = 2 });
            _editValueRadio.SelectionChanged += (_, __) => UpdateValueEditor();
            options.Children.Add(_editValueRadio);
            _editValueRelative = new CheckBox
            {
                Content = "Change it by the number said",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                ToolTip = "Adds the number to what the autopilot has set now instead of replacing it: \"increase altitude 10000\" from 9,000 sets 19,000.",
            };
            _editValueRelative.Checked += (_, __) => UpdateValueEditor();
            _editValueRelative.Unchecked += (_, __) => UpdateValueEditor();
            options.Children.Add(_editValueRelative);
            _editValueDown = new CheckBox { Content = "Going down (the number turns negative)", VerticalAlignment = VerticalAlignment.Center };
            _editValueDown.Checked += (_, __) => UpdateValueEditor();
            _editValueDown.Unchecked += (_, __) => UpdateValueEditor();
            options.Children.Add(_editValueDown);
            panel.Children.Add(options);

            panel.Children.Add(FieldLabel("Custom target (optional): an event, a variable, or calculator code with {value}"));
            _editValueCustom = new TextBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4) };
            _editValueCustom.ToolTip = "Leave empty for the standard MSFS event. Examples: L:FNX_HDG_SET, B:AUTOPILOT_HEADING_SET, {value} (>L:MY_VAR), sim/cockpit/autopilot/heading_mag";
            _editValueCustom.TextChanged += (_, __) => UpdateValueEditor();
            panel.Children.Add(_editValueCustom);

            // The read-from label and box share a panel held in a field, so the two can be handled
            // as one unit.
            _editValueReadFromRow = new StackPanel();
            _editValueReadFromRow.Children.Add(FieldLabel("Read the current value from (optional, for aircraft like Fenix or PMDG): a SimVar, L: variable or PMDG: field"));
            _editValueReadFrom = new TextBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4) };
            _editValueReadFrom.ToolTip = "Where this aircraft keeps the setting now, in the same units as the number said. Examples: L:FNX_FCU_HDG, PMDG:MCP_HEADING, AUTOPILOT HEADING LOCK DIR. Leave empty to use the standard autopilot SimVar.";
            _editValueReadFrom.TextChanged += (_, __) => UpdateValueEditor();
            _editValueReadFromRow.Children.Add(_editValueReadFrom);
            panel.Children.Add(_editValueReadFromRow);

            StackPanel math = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            math.Children.Add(MathLabel("Scale"));
            _editValueScale = new TextBox { Width = 80, Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(6, 0, 16, 0) };
            _editValueScale.TextChanged += (_, __) => UpdateValueEditor();
            math.Children.Add(_editValueScale);
            math.Children.Add(MathLabel("Offset"));
            _editValueOffset = new TextBox { Width = 80, Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(6, 0, 0, 0) };
            _editValueOffset.TextChanged += (_, __) => UpdateValueEditor();
            math.Children.Add(_editValueOffset);
            panel.Children.Add(math);

            // The detents label and box likewise share a field-held panel.
            _editValueDetentsRow = new StackPanel();
            _editValueDetentsRow.Children.Add(FieldLabel("Flap settings in degrees, in handle order (optional)"));
            _editValueDetents = new TextBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4) };
            _editValueDetents.ToolTip = "Leave empty to say the notch (flaps 2). Fill in to say degrees: a 737 is 0, 1, 2, 5, 10, 15, 25, 30, 40; an A320 is 0, 1, 2, 3, 4.";
            _editValueDetents.TextChanged += (_, __) => UpdateValueEditor();
            _editValueDetentsRow.Children.Add(_editValueDetents);
            panel.Children.Add(_editValueDetentsRow);

            // Starts empty; UpdateValueEditor is left to fill it.
            _editValueHint = SecondaryText("");
            _editValueHint.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(_editValueHint);
            return panel;
        }

        private static TextBlock MathLabel(string text)
        {
            // It is vertically centred so it lines up with the Scale and Offset boxes beside it.
            TextBlock label = Text(text, 12, FontWeights.SemiBold);
            label.VerticalAlignment = VerticalAlignment.Center;
            return label;
        }

        /// <summary>
        /// Copies a saved target into the controls, then runs one UpdateValueEditor for the
        /// finished state.
        /// </summary>
        private void LoadValueEditor(VoiceValueTarget t)
        {
            // The flag is cleared in finally, so an exception from a setter cannot leave it stuck
            // on.
            _editValueLoading = true;
            try
            {
                // An unknown kind falls back to the last item in the list, and an unknown radio
                // falls back to Radio 1.
                if (!SelectByTag(_editValueKind, t.Kind)) _editValueKind.SelectedIndex = _editValueKind.Items.Count - 1;
                if (!SelectByTag(_editValueRadio, t.Radio)) _editValueRadio.SelectedIndex = 0;
                _editValueDown.IsChecked = t.Negative;
                _editValueRelative.IsChecked = t.Relative;
                _editValueCustom.Text = t.Custom ?? "";
                // Formatted with the invariant culture and up to six decimals, with trailing zeros
                // dropped. For example, 1.5 shows "1.5", 2 shows "2", and 0.0000001 shows "0".
                _editValueScale.Text = t.Scale.ToString("0.######", CultureInfo.InvariantCulture);
                _editValueOffset.Text = t.Offset.ToString("0.######", CultureInfo.InvariantCulture);
                _editValueDetents.Text = t.Detents ?? "";
                _editValueReadFrom.Text = t.ReadFrom ?? "";
            }
            finally
            {
                _editValueLoading = false;
            }
            UpdateValueEditor();
        }
    }
}
