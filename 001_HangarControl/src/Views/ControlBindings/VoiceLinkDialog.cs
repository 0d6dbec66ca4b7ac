/*
 * A WPF dialog that edits the list of spoken phrases tied to one press type. Nothing is persisted
 * here: it only records new phrases in PendingPhrases and removed existing commands in
 * RemovedIndexes, and the caller reads both after DialogResult is true. Each edit goes through
 * AddPhrase, which rejects phrases that tokenize to nothing or duplicate another phrase, warns
 * about sound-alikes, and then calls RefreshList to rebuild the rows. Hold-to-speak dictation
 * opens the microphone when the window loads and closes it when the window closes. It moves
 * through three flags (_listening, _busy, _transcribing), and the transcribed text lands in the
 * text box rather than being added directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.Voice;
using static HangarControl.Services.Voice.VoiceCommandStore;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Voice phrases for one press type. Saying a phrase runs the press type
    /// exactly like pressing it, whichever input is bound to it.
    ///
    /// Dialog returns true with an edited phrase list; PendingPhrases and
    /// RemovedIndexes are what to persist when the parent saves.
    /// </summary>
    public sealed class VoiceLinkDialog : Window
    {
        private const string MODULE_ID = "VoiceLinkDialog";

        /// <summary>
        /// Tag colour for inherited commands; the other two brushes colour warning text and the
        /// "new" tag.
        /// </summary>
        private static readonly Brush InheritBlue = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xCC));
        private static readonly Brush WarnAmber = new SolidColorBrush(Color.FromRgb(0xE0, 0xA0, 0x20));
        private static readonly Brush GoodGreen = new SolidColorBrush(Color.FromRgb(0x3C, 0xB3, 0x71));

        /// <summary>
        /// Commands already stored for this press type, each flagged as inherited or not. It is
        /// held by reference and only read; removals are recorded by command Index in
        /// RemovedIndexes instead.
        /// </summary>
        private readonly List<(VoiceCommand cmd, bool inherited)> _existing;
        /// <summary>
        /// Phrases used elsewhere in the profile, each paired with the label shown in the conflict
        /// message. An exact normalised match blocks an add, and a near match only produces a
        /// warning.
        /// </summary>
        private readonly List<(string phrase, string bindingLabel)> _taken;
        private readonly VoiceSettings _settings;
        /// <summary>
        /// Read once in the constructor. It decides whether the speak button and mic exist at all,
        /// and whether the missing-model note is shown.
        /// </summary>
        private readonly bool _modelPresent;

        public List<string> PendingPhrases { get; }
        public List<int> RemovedIndexes { get; } = new List<int>();

        private readonly StackPanel _list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        private readonly TextBox _txt;
        private readonly TextBlock _status;

        // Dictation: hold-to-talk, the transcribed text lands in the box for
        // the user to fix up before they click Add.
        private readonly Button _btnSpeak;
        /// <summary>
        /// Non-null only while the microphone is open. StartMic sets it only after Start succeeds,
        /// so a failed open leaves it null and BeginDictation retries.
        /// </summary>
        private VoiceAudioCapture _cap;
        /// <summary>
        /// _listening is true while the button is held, and _busy from release until
        /// FinishDictation. _transcribing is true once audio has been handed to DictateAsync, and
        /// it keeps the timeout from resetting mid-transcription.
        /// </summary>
        private bool _listening;
        private bool _busy;
        private bool _transcribing;
        /// <summary>
        /// Bumped on each release, so only the latest ResetIfStuckAsync timer can act.
        /// </summary>
        private int _dictRun;

        /// <summary>
        /// A property, so each access creates a fresh brush from ThemePalette.
        /// </summary>
        private static Brush Accent => ThemePalette.Bg(192, 64, 0);

        public VoiceLinkDialog(Guid profileId, string pressTypeName, string targetLabel,
                               List<(VoiceCommand cmd, bool inherited)> existing,
                               List<string> pending,
                               List<(string phrase, string bindingLabel)> taken)
        {
            _existing = existing;
            _taken = taken;
            // Copied into a new list, so adds and removes made here do not touch the caller's list
            // until it reads PendingPhrases back.
            PendingPhrases = new List<string>(pending);
            _settings = VoiceSettingsStore.Load();
            _modelPresent = VoiceModelManager.IsPresent(_settings.ModelSize, _settings.Language);

            Title = "Voice Commands";
            Width = 540;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "App.SurfaceBrush");
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style dialogStyle)
                Style = dialogStyle;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(Text("Voice commands for " + pressTypeName, 16, FontWeights.SemiBold));
            var target = SecondaryText(targetLabel);
            target.Margin = new Thickness(0, 2, 0, 8);
            root.Children.Add(target);
            root.Children.Add(SecondaryText(
                "Say any of these and HangarControl runs this press type, exactly like pressing it. " +
                "Change the binding later and the voice command follows it."));
            root.Children.Add(_list);

            // Add row: text box, dictation button, Add button.
            var addGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _txt = new TextBox { Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
            _txt.SetResourceReference(BackgroundProperty, "App.SurfaceAltBrush");
            _txt.SetResourceReference(ForegroundProperty, "App.TextBrush");
            _txt.SetResourceReference(BorderBrushProperty, "App.BorderBrush");
            _txt.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "App.TextBrush");
            // Enter adds the phrase. Handled stops the key going further, for example to a default
            // button.
            _txt.KeyDown += (_, e) => { if (e.Key == Key.Return) { AddPhrase(); e.Handled = true; } };
            Grid.SetColumn(_txt, 0);
            addGrid.Children.Add(_txt);

            _btnSpeak = MakeButton("🎤 Hold to speak", false);
            _btnSpeak.Margin = new Thickness(6, 0, 0, 0);
            // Preview events are used so the handlers run before the button's own click handling.
            // Marking them handled keeps the button from treating the press as a click.
            _btnSpeak.PreviewMouseLeftButtonDown += (_, e) => { BeginDictation(); e.Handled = true; };
            _btnSpeak.PreviewMouseLeftButtonUp += (_, e) => { EndDictation(); e.Handled = true; };
            // Also ends dictation if capture is lost without a mouse-up. EndDictation's own guard
            // makes the second call that follows ReleaseMouseCapture a no-op.
            _btnSpeak.LostMouseCapture += (_, _) => EndDictation();
            // Without a speech model there is nothing to dictate with, so the button is collapsed
            // and StartMic never opens the mic.
            _btnSpeak.Visibility = _modelPresent ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetColumn(_btnSpeak, 1);
            addGrid.Children.Add(_btnSpeak);

            var addBtn = MakeButton("Add", true);
            addBtn.Margin = new Thickness(6, 0, 0, 0);
            addBtn.Click += (_, _) => AddPhrase();
            Grid.SetColumn(addBtn, 2);
            addGrid.Children.Add(addBtn);
            root.Children.Add(addGrid);

            _status = SecondaryText("");
            _status.Margin = new Thickness(0, 6, 0, 0);
            _status.Visibility = Visibility.Collapsed;
            root.Children.Add(_status);

            // Only informs the user; this dialog does not turn the voice device on.
            if (!VoiceRuntime.IsVoiceDeviceActive(profileId))
            {
                var offNote = SecondaryText(
                    "Voice Commands isn't turned on in this profile yet. It gets turned on when you save this binding.");
                offNote.Foreground = WarnAmber;
                offNote.Margin = new Thickness(0, 10, 0, 0);
                root.Children.Add(offNote);
            }
            if (!_modelPresent)
            {
                var nomodel = SecondaryText(
                    "The speech model isn't downloaded yet. Grab it on the Voice Commands page, or HangarControl can't listen for these.");
                nomodel.Foreground = WarnAmber;
                nomodel.Margin = new Thickness(0, 10, 0, 0);
                root.Children.Add(nomodel);
            }

            var deferNote = SecondaryText("Changes here are saved when you save the binding.");
            deferNote.Margin = new Thickness(0, 10, 0, 0);
            root.Children.Add(deferNote);

            // Footer: Cancel / Done (not Save and not OK, the action lives on
            // the Add button and persistence is the binding's Save).
            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var cancel = MakeButton("Cancel", false);
            cancel.IsCancel = true;
            // Setting DialogResult closes the modal window and tells the caller to discard
            // PendingPhrases and RemovedIndexes.
            cancel.Click += (_, _) => { DialogResult = false; };
            footer.Children.Add(cancel);
            var done = MakeButton("Done", true);
            done.Margin = new Thickness(8, 0, 0, 0);
            // Leftover text in the box is added first. If AddPhrase rejects it (say it duplicates
            // an existing phrase), the dialog stays open with the warning instead of silently
            // dropping the text.
            done.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(_txt.Text) && !AddPhrase()) return; DialogResult = true; };
            footer.Children.Add(done);
            root.Children.Add(footer);

            Content = root;

            // Opening the mic on Loaded, not at construction, means the window and its Dispatcher
            // exist before any utterance callback can arrive.
            Loaded += (_, _) => { StartMic(); _txt.Focus(); };
            Closed += (_, _) => StopMic();
            // Called last, once _list and the other controls exist.
            RefreshList();
        }

        // ------------------------------------------------------------------
        // List
        // ------------------------------------------------------------------

        private void RefreshList()
        {
            // The whole list is rebuilt on every change, so rows never hold stale state.
            _list.Children.Clear();
            // Existing commands whose Index was marked for removal are hidden, though they remain
            // in _existing.
            var existingLive = _existing.Where(x => !RemovedIndexes.Contains(x.cmd.Index)).ToList();

            if (existingLive.Count == 0 && PendingPhrases.Count == 0)
            {
                _list.Children.Add(SecondaryText("No voice commands for this press type yet."));
                return;
            }

            foreach (var (cmd, inherited) in existingLive)
            {
                // Loop values are copied into locals that the remove closure captures for its own
                // row.
                var keep = cmd;
                bool isInherited = inherited;
                // An inherited command cannot be deleted from here. "Turn off here" still only
                // adds its Index to RemovedIndexes, and the status message wording is what
                // differs.
                _list.Children.Add(PhraseRow(cmd.Phrase,
                    tag: isInherited ? "inherited" : null,
                    tagBrush: InheritBlue,
                    removeText: isInherited ? "Turn off here" : "Remove",
                    onRemove: () =>
                    {
                        RemovedIndexes.Add(keep.Index);
                        RefreshList();
                        Status(isInherited
                            ? $"\"{keep.Phrase}\" will be turned off for this profile when you save."
                            : $"\"{keep.Phrase}\" will be removed when you save.", false);
                    }));
            }

            // Iterates a copy, because each row's remove handler changes PendingPhrases.
            foreach (var pend in PendingPhrases.ToList())
            {
                var keep = pend;
                _list.Children.Add(PhraseRow(pend, "new", GoodGreen, "Remove",
                    () =>
                    {
                        // Removes the first equal string. AddPhrase's duplicate check keeps
                        // phrases added here distinct.
                        PendingPhrases.Remove(keep);
                        RefreshList();
                        Status("", false);
                    }));
            }
        }

        /// <summary>
        /// One bordered row: the quoted phrase, an optional coloured tag after it, and a
        /// right-aligned remove button that calls onRemove.
        /// </summary>
        private UIElement PhraseRow(string phrase, string tag, Brush tagBrush, string removeText, Action onRemove)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(Text("\"" + phrase + "\"", 14, FontWeights.SemiBold));
            if (tag != null)
            {
                var t = Text("  " + tag, 11, FontWeights.SemiBold);
                t.Foreground = tagBrush;
                t.VerticalAlignment = VerticalAlignment.Center;
                label.Children.Add(t);
            }
            row.Children.Add(label);

            var btn = MakeButton(removeText, false);
            btn.Padding = new Thickness(10, 3, 10, 3);
            btn.Click += (_, _) => onRemove();
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);

            var border = new Border
            {
                Child = row,
                Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1)
            };
            border.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "App.BorderBrush");
            return border;
        }

        // ------------------------------------------------------------------
        // Add / conflict checks
        // ------------------------------------------------------------------

        // Normalised through the matcher's tokenizer so "Flaps down." matches
        // "flaps down".
        private static string Norm(string s) =>
            string.Join(" ", VoicePhraseMatcher.Tokenize(s));

        /// <summary>
        /// Validate and add the box's contents. Returns true if something was
        /// added (so Done can distinguish a rejected entry from a deliberate one).
        /// </summary>
        private bool AddPhrase()
        {
            // CleanPhrase strips annotations and surrounding punctuation. A result with no tokens,
            // for example "[BLANK_AUDIO]" or "...", is rejected before any comparison.
            var clean = CleanPhrase(_txt.Text);
            if (VoicePhraseMatcher.Tokenize(clean).Count == 0)
            {
                Status("That phrase has no words HangarControl can listen for.", true);
                return false;
            }

            // Every comparison below uses the normalised form, so "Flaps down." and "flaps down"
            // count as the same phrase.
            string norm = Norm(clean);

            // Checks against the live existing phrases plus the pending ones. A command already
            // marked for removal no longer counts, so its phrase can be re-added.
            var dupHere = _existing.Where(x => !RemovedIndexes.Contains(x.cmd.Index))
                                   .Select(x => x.cmd.Phrase)
                                   .Concat(PendingPhrases)
                                   .FirstOrDefault(p => Norm(p) == norm);
            if (dupHere != null)
            {
                Status($"\"{dupHere}\" is already on this press type.", true);
                return false;
            }

            // A phrase bound elsewhere in the profile is a hard block, because one utterance
            // cannot run two press types.
            foreach (var (phrase, bindingLabel) in _taken)
            {
                if (Norm(phrase) == norm)
                {
                    Status($"\"{bindingLabel}\" already uses those words in this profile. Pick different ones.", true);
                    return false;
                }
            }

            // A phrase that sounds very close to another one is a heads-up,
            // not a block.
            var conflict = FindSoundAlike(clean);
            // The cleaned text is stored, not the normalised form, so the list shows what the user
            // typed minus the stripped punctuation.
            PendingPhrases.Add(clean);
            _txt.Text = "";
            RefreshList();
            Status(conflict != null
                ? $"Added. Heads up: it sounds a lot like \"{conflict}\". If they get mixed up, reword one of them."
                : $"Added \"{clean}\".", conflict != null);
            return true;
        }

        /// <summary>
        /// A phrase this profile already uses that the new one closely matches
        /// (slightly below the live match threshold, never below 0.6).
        /// Exact duplicates are already caught before this is called.
        /// </summary>
        private string FindSoundAlike(string phrase)
        {
            // Builds the pool from other bindings, live existing phrases and pending phrases,
            // skipping blanks and case-insensitive duplicates. Removed commands are left out.
            var others = _taken.Select(t => t.phrase)
                .Concat(_existing.Where(x => !RemovedIndexes.Contains(x.cmd.Index)).Select(x => x.cmd.Phrase))
                .Concat(PendingPhrases)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With nothing to compare against, there is no sound-alike.
            if (others.Count == 0) return null;

            // Same matcher the engine uses, with a little slack below the live
            // threshold.
            var probe = new VoicePhraseMatcher();
            // Candidate ids are list positions starting at 1. Only the matched Phrase is used from
            // the result.
            probe.SetCandidates(others.Select((t, i) => new VoicePhraseMatcher.Candidate(i + 1, t, null)));
            // The threshold is the live one minus 0.08, floored at 0.6. For example, 0.75 gives
            // 0.67 and 0.65 gives 0.6.
            var near = probe.Match(phrase, Math.Max(0.6, _settings.MatchThreshold - 0.08), null, out _);
            // A null result or a negative Index counts as no near match.
            return near is { Index: >= 0 } ? near.Phrase : null;
        }

        private static string CleanPhrase(string text)
        {
            // Null, empty or whitespace-only input becomes "", which callers treat as no phrase.
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Whisper annotates non-speech: "[BLANK_AUDIO]", "(silence)".
            var s = System.Text.RegularExpressions.Regex.Replace(text, @"\[[^\]]*\]|\([^\)]*\)|\*[^\*]*\*|♪", " ");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            s = s.Trim('"', '\'', '“', '”').Trim();
            // For example, "[BLANK_AUDIO] \"Flaps down.\"" collapses to "\"Flaps down.\"", loses
            // its quotes, then loses the trailing period to give "Flaps down".
            return s.TrimEnd('.', '!', '?', ',', ';', ':').Trim();
        }

        // ------------------------------------------------------------------
        // Dictation
        // ------------------------------------------------------------------

        private void StartMic()
        {
            // Idempotent: does nothing if the mic is already open or no model exists.
            if (_cap != null || !_modelPresent) return;
            VoiceAudioCapture cap = null;
            try
            {
                cap = new VoiceAudioCapture();
                cap.Configure(true, _settings.PauseToleranceMs, _settings.MaxUtteranceMs,
                              _settings.VadSensitivityDb, 0, 0);
                cap.UtteranceReady += OnDictationAudio;
                cap.Start(_settings.MicDeviceId, _settings.MicDeviceName);
                _cap = cap;
            }
            catch (Exception ex)
            {
                // The partly built capture is unhooked and disposed, so a failed start leaks
                // neither the handler nor the device. The failure is only logged, and _cap stays
                // null.
                if (cap != null)
                {
                    cap.UtteranceReady -= OnDictationAudio;
                    try { cap.Dispose(); } catch { }
                }
                App.Logger?.LogWarning(MODULE_ID, "VLD-W100", "Could not open the mic for dictation", ex);
            }
        }

        private void StopMic()
        {
            // The field is cleared before disposing, so any later call sees no mic even if Dispose
            // throws.
            var cap = _cap;
            _cap = null;
            if (cap == null) return;
            cap.UtteranceReady -= OnDictationAudio;
            try { cap.Dispose(); } catch { }
        }

        private void BeginDictation()
        {
            // Ignores a new press while the previous release is still being processed.
            if (_busy || _listening) return;
            if (_cap == null) StartMic();
            if (_cap == null)
            {
                Status("Couldn't open the microphone.", true);
                return;
            }
            _listening = true;
            // Capturing the mouse means the release still reaches this button when the pointer has
            // moved off it.
            _btnSpeak.CaptureMouse();
            _btnSpeak.Content = "Listening... let go when done";
            // The gate is opened only while the button is held, so audio outside a hold is gated.
            _cap.SetGate(true);
            VoiceFeedback.Play(VoiceFeedback.Cue.Listening);
        }

        private void EndDictation()
        {
            // Guards against a second call. Releasing capture raises LostMouseCapture, which
            // re-enters here and returns because _listening is already false.
            if (!_listening || _busy || _cap == null) return;
            _busy = true;
            _listening = false;
            if (_btnSpeak.IsMouseCaptured) _btnSpeak.ReleaseMouseCapture();
            _btnSpeak.Content = "Working...";
            // Disabled until FinishDictation, so no new hold can start mid-transcription.
            _btnSpeak.IsEnabled = false;
            _cap.SetGate(false);
            // Not awaited. The timer runs on while the capture delivers the utterance through
            // OnDictationAudio.
            ResetIfStuckAsync();
        }

        private async System.Threading.Tasks.Task ResetIfStuckAsync()
        {
            // Capturing the incremented counter lets a later release invalidate this timer.
            int run = ++_dictRun;
            await System.Threading.Tasks.Task.Delay(3000);
            // After 3 seconds with no utterance having started transcription, the dialog resets
            // through FinishDictation(null), which shows the "Didn't catch that" prompt.
            if (run == _dictRun && _busy && !_transcribing)
                FinishDictation(null);
        }

        private void OnDictationAudio(float[] samples)
        {
            // Audio that arrives outside an EndDictation window is dropped, including audio that
            // arrives after the timeout has already reset.
            // Queued on the dispatcher so the flags are checked and FinishDictation updates
            // controls on the UI thread, whichever thread raises UtteranceReady.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // If the timeout already reset, _busy is false and this audio is ignored.
                if (!_busy) return;
                _transcribing = true;
                string text = null;
                try
                {
                    // Any exception is swallowed and leaves text null, which FinishDictation
                    // reports as not caught.
                    text = await VoiceRuntime.Instance.DictateAsync(samples, Array.Empty<string>());
                }
                catch { }
                FinishDictation(text);
            });
        }

        private void FinishDictation(string text)
        {
            // Clearing both flags returns the dialog to idle, so a pending timer or late audio has
            // no effect.
            _busy = false;
            _transcribing = false;
            _btnSpeak.Content = "🎤 Hold to speak";
            _btnSpeak.IsEnabled = true;

            // CleanPhrase maps null to "", so a timeout, a failed transcription and pure
            // annotation output all take the retry path.
            var clean = CleanPhrase(text);
            if (clean.Length == 0)
            {
                Status("Didn't catch that. Try again, or type it.", true);
                return;
            }
            // The user still confirms with Add; nothing triggers from a
            // transcription.
            VoiceFeedback.Play(VoiceFeedback.Cue.Recognized);

            _txt.Text = clean;
            _txt.Focus();
            // Puts the caret at the end so the user can keep typing after the transcription.
            _txt.CaretIndex = clean.Length;
            Status($"Heard \"{clean}\". Fix it up if needed, then click Add.", false);
        }

        private void Status(string message, bool warn)
        {
            _status.Text = message;
            // An empty message hides the line, so Status("", false) clears any earlier message.
            _status.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            if (warn)
                _status.Foreground = WarnAmber;
            else
                _status.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
        }

        private static TextBlock Text(string text, double size, FontWeight weight)
        {
            var tb = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
            // The colour is bound through a resource reference, so text follows theme switches
            // while the dialog is open.
            tb.SetResourceReference(TextBlock.ForegroundProperty, "App.TextBrush");
            return tb;
        }

        private static TextBlock SecondaryText(string text)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
            return tb;
        }

        /// <summary>
        /// Primary buttons are filled with the accent colour and use white text. The others are
        /// transparent, with an accent-coloured border and text.
        /// </summary>
        private static Button MakeButton(string text, bool primary)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(14, 6, 14, 6),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1),
                BorderBrush = Accent,
                Background = primary ? Accent : System.Windows.Media.Brushes.Transparent,
                Foreground = primary ? System.Windows.Media.Brushes.White : Accent
            };
        }
    }
}
