/*
 * Runs several parts of the voice settings page: teaching a heard phrase as an alias, capturing a
 * push to talk key or controller button, filling the controls from `_settings`, showing language
 * and model status, downloading or deleting speech models, and opening the dictation microphone.
 * Edits change `_settings` and call QueueSave, which restarts a debounce timer; FlushSettings
 * instead saves at once, reloads the settings from disk, reloads the live voice runtime and
 * reopens dictation capture if the mic changed. Push to talk capture shares `_capturingPtt` and
 * `_pttTimeout`: StartPttCapture wires a controller source, a key source and a timer. Whichever
 * fires first goes through StopPttCapture, which unhooks all three before applying the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.Voice;

namespace HangarControl.Views.ControlBindings
{
    public sealed partial class VoiceConfigView
    {
        private void TeachAlias(int index, string heard)
        {
            // Strips whitespace, then trailing punctuation, then whitespace again, so " Gear down.
            // " becomes "Gear down".
            string alias = heard.Trim().TrimEnd('.', '!', '?', ',').Trim();
            // A phrase with no tokens could never match anything, so it is not stored.
            if (VoicePhraseMatcher.Tokenize(alias).Count == 0)
            {
                return;
            }

            // Only a saved, non-cleared command in this store scope gets the alias directly. A
            // cleared one falls through to the default path below.
            VoiceCommandStore.VoiceCommand? existing = VoiceCommandStore.LoadScope(_storeId).FirstOrDefault(c => c.Index == index && !c.Cleared);
            if (existing != null)
            {
                VoiceCommandStore.AddAlias(_storeId, index, alias);
            }
            else
            {
                // Still the default: save an editable copy with the new alias.
                VoiceCommandStore.VoiceCommand? effective = VoiceCommandStore
                    .ResolveEffective(_profileId, _deviceId)
                    .FirstOrDefault(c => c.Index == index);
                // No effective command has this index, so there is nothing to attach the alias to.
                if (effective == null)
                {
                    return;
                }

                VoiceCommandStore.VoiceCommand copy = effective.Clone();
                // Case-insensitive check, so "Gear Down" is not added beside an existing "gear
                // down".
                if (!copy.Aliases.Any(a => a.Equals(alias, StringComparison.OrdinalIgnoreCase)))
                {
                    copy.Aliases.Add(alias);
                }

                VoiceCommandStore.Upsert(_storeId, copy);
            }

            // Rebuilds the command list, then restarts the active profile's voice so the new alias
            // is heard live.
            RefreshCommands();
            ReloadRuntime();
        }

        // --- Push to talk capture ---

        private void StartPttCapture()
        {
            // Set first. StopPttCapture and both capture handlers test this flag, so events that
            // arrive after capture ends are dropped.
            _capturingPtt = true;
            _btnSetPtt.Content = "Cancel";
            // Controller buttons come from GlobalInputRuntime, so the prompt only offers them
            // while that service runs.
            _pttLabel.Text = GlobalInputRuntime.Instance.IsRunning
                ? "Press a controller button or a key..."
                : "Press a key... (start the service to use a controller button)";
            _pttLabel.Foreground = Accent;

            // ButtonPressed is a static event. StopPttCapture removes this handler again, along
            // with the key handler and the timer.
            GlobalInputRuntime.ButtonPressed += OnCaptureButton;
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown += OnCaptureKey;
            }

            // After 12 seconds with no input, capture ends with no apply action, so the old
            // binding stays.
            _pttTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _pttTimeout.Tick += delegate { StopPttCapture(null); };
            _pttTimeout.Start();
        }

        private void StopPttCapture(Action? apply)
        {
            // Guard so the timeout, Escape, a key or a button can each end capture, and only the
            // first one has any effect.
            if (!_capturingPtt)
            {
                return;
            }

            _capturingPtt = false;
            GlobalInputRuntime.ButtonPressed -= OnCaptureButton;
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= OnCaptureKey;
            }

            _pttTimeout?.Stop();
            _pttTimeout = null;

            // Runs after every source is unhooked and before the label is rebuilt, so
            // UpdatePttLabel shows the values that were just applied.
            apply?.Invoke();

            _btnSetPtt.Content = "Set";
            // Clears the Accent colour set at start, so the label goes back to its styled
            // foreground.
            _pttLabel.ClearValue(TextBlock.ForegroundProperty);
            UpdatePttLabel();
        }

        private void OnCaptureButton(Guid deviceId, int buttonIndex, bool isDown)
        {
            // Only presses count. Releases are ignored.
            if (!isDown)
            {
                return;
            }

            // Ignore the voice runtime's own device so it can't become the push to talk trigger.
            if (deviceId == VoiceRuntime.DeviceGuid)
            {
                return;
            }

            // The work is posted to this view's Dispatcher, so the settings and controls are
            // touched there and not on the thread that raised the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again because capture may have ended (timeout, key or Escape) between
                // the press and the queued callback.
                if (!_capturingPtt)
                {
                    return;
                }

                StopPttCapture(() =>
                {
                    _settings.PttDeviceId = deviceId;
                    _settings.PttButtonIndex = buttonIndex;
                    _settings.PttDeviceName = LookupDeviceName(deviceId);
                    // A controller binding replaces a key binding. A zero value makes
                    // UpdatePttLabel skip the key branch.
                    _settings.PttKeyboardVk = 0;
                    QueueSave();
                });
            }));
        }

        private void OnCaptureKey(object sender, KeyEventArgs e)
        {
            if (!_capturingPtt)
            {
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+X
            // is captured as X.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Marks every key as handled while capturing, so the key does not also act on other
            // controls in the window.
            e.Handled = true;

            if (key == Key.Escape)
            {
                StopPttCapture(null);
                return;
            }

            // Keys with no virtual-key code give 0. They are ignored and capture keeps waiting.
            int vk = KeyInterop.VirtualKeyFromKey(key);
            if (vk <= 0)
            {
                return;
            }

            StopPttCapture(() =>
            {
                _settings.PttKeyboardVk = vk;
                // Clears the controller binding. A button index of -1 fails the >= 0 test in
                // UpdatePttLabel.
                _settings.PttDeviceId = null;
                _settings.PttButtonIndex = -1;
                _settings.PttDeviceName = null;
                QueueSave();
            });
        }

        /// <summary>
        /// Tries the names of connected devices first, then the profile's saved devices, and
        /// otherwise returns "Controller". A lookup that throws also ends at "Controller".
        /// </summary>
        private string LookupDeviceName(Guid deviceId)
        {
            try
            {
                if (DevicePresenceCache.Instance.GetPresentDevicesWithNames().TryGetValue(deviceId, out string? name) && !string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }

                DeviceStore.DeviceDto? dto = new DeviceStore().Load(_profileId).FirstOrDefault(d => d.Id == deviceId);
                if (dto != null)
                {
                    // The friendly name wins when the saved device has one.
                    return dto.FriendlyName ?? dto.DisplayName;
                }
            }
            catch
            {
                // Fall back to a generic name; the device is re identified by GUID anyway.
            }

            return "Controller";
        }

        // --- Settings load and save ---

        private void UpdatePttLabel()
        {
            // A key binding takes precedence over a controller binding when both look set.
            if (_settings.PttKeyboardVk > 0)
            {
                Key key = KeyInterop.KeyFromVirtualKey(_settings.PttKeyboardVk);
                _pttLabel.Text = $"Key: {key}";
                return;
            }

            if (_settings.PttDeviceId.HasValue && _settings.PttButtonIndex >= 0)
            {
                // The stored index is zero-based, so index 0 is shown as "button 1".
                _pttLabel.Text = $"{(_settings.PttDeviceName ?? "Controller")}, button {_settings.PttButtonIndex + 1}";
                return;
            }

            _pttLabel.Text = "Not set (use Hold to talk up top, or set one)";
        }

        private void LoadSettingsIntoControls()
        {
            FillMics();

            // Mode and model keep whatever selection the combo had when no tag matches. Language
            // and sort below fall back to the first item instead.
            SelectByTag(_cmbMode, _settings.ListenMode);
            _chkLatched.IsChecked = _settings.PttLatched;
            _txtWake.Text = _settings.WakeWord;
            UpdatePttLabel();
            UpdateModeRows();

            SelectByTag(_cmbModel, _settings.ModelSize);

            if (!SelectByTag(_cmbLanguage, _settings.Language))
            {
                _cmbLanguage.SelectedIndex = 0;
            }

            // Also refreshes the language hint, because that hint depends on the model size.
            UpdateModelStatus();

            if (!SelectByTag(_cmbSort, _settings.CommandSort))
            {
                _cmbSort.SelectedIndex = 0;
            }

            _sldThreshold.Value = _settings.MatchThreshold;
            _sldPause.Value = _settings.PauseToleranceMs;
            _sldSensitivity.Value = _settings.VadSensitivityDb;
            _chkSounds.IsChecked = _settings.FeedbackSounds;
            _sldVolume.Value = _settings.FeedbackVolume;

            _chkAi.IsChecked = _settings.AiAssistEnabled;
            SelectByTag(_cmbAiProvider, _settings.AiProvider);
            _txtAiEndpoint.Text = _settings.AiEndpoint ?? "";
            _txtAiModel.Text = _settings.AiModel ?? "";
            // The API key comes through VoiceAiAssist rather than a plain settings field.
            _pwdAiKey.Password = VoiceAiAssist.GetApiKey(_settings) ?? "";
            UpdateAiHints();
        }

        private void FillMics()
        {
            // The previous value is restored in finally, so a call made while the page is already
            // loading leaves `_loading` set.
            bool previous = _loading;
            _loading = true;

            try
            {
                _cmbMic.Items.Clear();

                List<VoiceAudioCapture.MicInfo> mics = VoiceAudioCapture.ListMicrophones();
                VoiceAudioCapture.MicInfo? winDefault = mics.Find(m => m.IsDefault);

                // Index 0 with a null Tag stands for the Windows default microphone. That entry
                // stays selected when nothing else matches.
                _cmbMic.Items.Add(new ComboBoxItem
                {
                    Content = winDefault != null ? "Windows default microphone (" + winDefault.Name + ")" : "Windows default microphone",
                    Tag = null,
                });

                int selected = 0;
                foreach (VoiceAudioCapture.MicInfo mic in mics)
                {
                    _cmbMic.Items.Add(new ComboBoxItem
                    {
                        Content = mic.IsDefault ? mic.Name + "  (default)" : mic.Name,
                        Tag = mic,
                    });

                    // A saved id always selects its mic. A name match counts only while nothing is
                    // selected yet, and a later id match still overrides it. Example: the saved id
                    // is gone but the name "USB Mic" is listed, so that entry is picked.
                    if ((_settings.MicDeviceId != null && mic.Id == _settings.MicDeviceId)
                        || (selected == 0 && _settings.MicDeviceName != null && mic.Name.Equals(_settings.MicDeviceName, StringComparison.OrdinalIgnoreCase)))
                    {
                        selected = _cmbMic.Items.Count - 1;
                    }
                }

                // A saved mic that is not connected right now: keep it listed so the selection makes sense.
                if (selected == 0 && !string.IsNullOrWhiteSpace(_settings.MicDeviceName))
                {
                    // The placeholder keeps the saved id, or "" when none is saved, and is marked
                    // as not the default. When only an id was saved, with no name, the Windows
                    // default stays selected instead.
                    _cmbMic.Items.Add(new ComboBoxItem
                    {
                        Content = _settings.MicDeviceName + "  (not connected)",
                        Tag = new VoiceAudioCapture.MicInfo(_settings.MicDeviceId ?? "", _settings.MicDeviceName, false),
                    });
                    selected = _cmbMic.Items.Count - 1;
                }

                _cmbMic.SelectedIndex = selected;
            }
            finally
            {
                _loading = previous;
            }
        }

        private void UpdateModeRows()
        {
            // Reads the combo's current selection, so the rows follow a pick that is not saved
            // yet. It falls back to the saved mode when no item carries a mode tag.
            VoiceListenMode mode = (_cmbMode.SelectedItem as ComboBoxItem)?.Tag is VoiceListenMode m ? m : _settings.ListenMode;

            _pttRow.Visibility = mode == VoiceListenMode.PushToTalk ? Visibility.Visible : Visibility.Collapsed;
            _wakeRow.Visibility = mode == VoiceListenMode.WakeWord ? Visibility.Visible : Visibility.Collapsed;

            _talkButton.Visibility = mode == VoiceListenMode.PushToTalk ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateLanguageStatus()
        {
            // Returns when either control has not been created yet.
            if (_langStatus == null || _btnLangPack == null)
            {
                return;
            }

            string language = _settings.Language;
            string name = VoiceLanguage.NameOf(language);

            // "auto" is the automatic-detection setting. It gets an amber warning and no language
            // pack button.
            if (language == "auto")
            {
                _langStatus.Text = "Detect automatically guesses the language from each short command and often guesses wrong. Pick your language for the best results.";
                _langStatus.Foreground = WarnAmber;
                _btnLangPack.Visibility = Visibility.Collapsed;
                return;
            }

            if (VoiceLanguage.IsEnglish(language))
            {
                _langStatus.Text = "English is built in, with radio numbers (niner, tree, fife) and the phonetic alphabet.";
                _langStatus.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
                _btnLangPack.Visibility = Visibility.Collapsed;
                return;
            }

            // Your own pack is reported ahead of a built-in one. With neither, the text turns
            // amber.
            bool custom = VoiceLanguage.HasCustom(language);
            bool starter = VoiceLanguage.HasBuiltIn(language);
            string pack = custom
                ? $"Using your own {name} language pack."
                : starter
                    ? $"{name} words are built in: spoken numbers, on and off words, and the words between two commands."
                    : $"There's no {name} language pack yet. Commands you type still work, but spoken numbers and the on and off safety check need one. Click Language pack to fill it in, or to import one somebody shared.";

            // On the two smallest models, point to Small and Turbo for other languages.
            string extra = _settings.ModelSize is VoiceModelSize.Tiny or VoiceModelSize.Base
                ? " The Small and Turbo models understand languages other than English much better than this one."
                : "";
            _langStatus.Text = pack + extra;
            if (custom || starter)
            {
                _langStatus.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
            }
            else
            {
                _langStatus.Foreground = WarnAmber;
            }

            // The pack button shows for any language that is neither English nor automatic
            // detection.
            _btnLangPack.Visibility = Visibility.Visible;
        }

        /// <summary>The text a language pack seed adds to the dictionary.</summary>
        private static IEnumerable<string> PackPhrases(string pack)
        {
            // The default arm covers PackSystems and any unknown key, combining the systems
            // phrases with the systems value phrases.
            return pack switch
            {
                PackValues => VoiceValues.StarterPack().Select(p => p.phrase),
                PackAutopilot => s_autopilotPack.Select(p => p.Phrase),
                PackTacPad => TacPadVoicePack.All.Select(p => p.Phrase),
                PackVr => VrVoicePack.All.Select(p => p.Phrase),
                PackDcsComms => DcsCommsVoicePack.All.Select(p => p.Phrase),
                PackF14Jester => F14JesterVoicePack.All.Select(p => p.Phrase),
                PackHueyCrew => HueyCrewVoicePack.All.Select(p => p.Phrase),
                _ => s_systemsPack.Select(p => p.Phrase).Concat(s_systemsValuePack.Select(p => p.Phrase)),
            };
        }

        /// <summary>Shows the language pack dialog and refreshes everything it changed.</summary>
        private bool OpenLanguagePack(bool startOnStarter)
        {
            // The dialog reads the saved mode and language itself. Put the current page state on disk first.
            FlushSettings();

            string language = _settings.Language;
            if (VoiceLanguage.IsEnglish(language))
            {
                // English needs no pack, so no dialog opens and nothing counts as saved.
                return false;
            }

            // Hand each pack seed's English phrase over to the dialog, grouped by pack.
            var sources = new List<(string pack, string english)>();
            // PackSystems has no arm of its own in PackPhrases and reaches it through the default
            // arm.
            foreach (string pack in new[] { PackValues, PackAutopilot, PackSystems, PackTacPad, PackVr, PackDcsComms, PackF14Jester, PackHueyCrew })
            {
                string packName = PackName(pack);
                // Capitalises the pack name, so a name such as "autopilot" becomes "Autopilot
                // starter pack". PackName must return at least one character here.
                packName = char.ToUpperInvariant(packName[0]) + packName[1..] + " starter pack";
                foreach (string phrase in PackPhrases(pack))
                {
                    sources.Add((packName, phrase));
                }
            }

            var dialog = new VoiceLanguagePackDialog(language, sources, startOnStarter)
            {
                Owner = Window.GetWindow(this),
            };
            dialog.ShowDialog();

            // The page refreshes only when the dialog reports a change. The return value reports
            // whether it saved.
            if (!dialog.Changed)
            {
                return false;
            }

            UpdateLanguageStatus();
            RefreshCommands();
            ReloadRuntime();
            return dialog.Saved;
        }

        private void UpdateModelStatus()
        {
            // The language hint depends on the chosen model.
            UpdateLanguageStatus();

            VoiceModelSize size = _settings.ModelSize;
            string language = _settings.Language;
            bool present = VoiceModelManager.IsPresent(size, language);
            // Integer division truncates to whole MB, so 150,000,000 bytes is shown as 143 MB.
            long mb = VoiceModelManager.ApproxBytes(size) / (1024 * 1024);
            long onDisk = VoiceModelManager.InstalledBytes() / (1024 * 1024);

            if (present)
            {
                _modelStatus.Text = $"Downloaded and ready. Speech models on this PC: {onDisk} MB.";
                _modelStatus.Foreground = GoodGreen;
                _btnDownload.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The multilingual note is left off for English-only language settings and for
                // Turbo.
                _modelStatus.Text = (VoiceModelManager.IsEnglishOnly(language) || size == VoiceModelSize.Turbo)
                    ? $"Not downloaded yet ({mb} MB, one time)."
                    : $"Not downloaded yet ({mb} MB, one time). Other languages use the multilingual version.";
                if (onDisk > 0)
                {
                    _modelStatus.Text += $" Other speech models on this PC: {onDisk} MB.";
                }

                _modelStatus.Foreground = WarnAmber;
                _btnDownload.Visibility = Visibility.Visible;
            }

            if (_btnRemoveAll != null)
            {
                // Remove all shows only while some model bytes are on disk.
                _btnRemoveAll.Visibility = VoiceModelManager.InstalledBytes() > 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private async System.Threading.Tasks.Task DownloadModelAsync()
        {
            // A non-null `_downloadCts` means a download is running. A second click is ignored,
            // and RemoveAllModelsAsync refuses to run.
            if (_downloadCts != null)
            {
                return;
            }

            // Saves first, so the size and language used below match the settings on disk.
            FlushSettings();
            VoiceModelSize size = _settings.ModelSize;
            string language = _settings.Language;

            _downloadCts = new System.Threading.CancellationTokenSource();
            _btnDownload.IsEnabled = false;
            _btnCancelDownload.Visibility = Visibility.Visible;
            _downloadBar.Visibility = Visibility.Visible;
            _downloadBar.Value = 0;
            _modelStatus.Text = "Downloading...";
            _modelStatus.ClearValue(TextBlock.ForegroundProperty);

            // Progress<T> created here posts each report back to this thread's context. The value
            // is a fraction, so 0.42 shows as "42%".
            var progress = new Progress<double>(p =>
            {
                _downloadBar.Value = p;
                _modelStatus.Text = $"Downloading... {p * 100:0}%";
            });

            bool ok = false;
            bool cancelled = false;
            try
            {
                ok = await VoiceModelManager.DownloadAsync(size, language, progress, _downloadCts.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled download shows no error, only the status rebuilt below.
                cancelled = true;
            }
            finally
            {
                // Restores the buttons and bar whether the download succeeds, fails or is
                // cancelled. Exceptions other than cancellation still leave the method after this
                // block runs.
                _downloadCts?.Dispose();
                _downloadCts = null;
                _btnDownload.IsEnabled = true;
                _btnCancelDownload.Visibility = Visibility.Collapsed;
                _downloadBar.Visibility = Visibility.Collapsed;
            }

            // The normal status comes first. A failed download that was not cancelled then
            // replaces its text with the error in red.
            UpdateModelStatus();
            if (ok)
            {
                ReloadRuntime();
            }
            else if (!cancelled)
            {
                _modelStatus.Text = VoiceModelManager.LastDownloadError
                    ?? "Download failed. Check your internet connection and try again.";
                _modelStatus.Foreground = BadRed;
            }
        }

        /// <summary>Removes every local model.</summary>
        private async System.Threading.Tasks.Task RemoveAllModelsAsync()
        {
            if (_downloadCts != null)
            {
                Info("A model is downloading right now. Cancel the download first, then remove.");
                return;
            }

            // Whole MB, used only in the confirmation text.
            long onDisk = VoiceModelManager.InstalledBytes() / (1024 * 1024);
            if (VoiceModelManager.InstalledBytes() <= 0)
            {
                UpdateModelStatus();
                return;
            }

            Window? owner = Window.GetWindow(this);
            string scope = $"Delete every downloaded speech model from this PC ({onDisk} MB), including the one voice uses now?\n\n" +
                "Voice commands stop listening until a model is downloaded again. Your phrases and voice settings stay.";
            if (CustomMessageBox.Show(owner, scope, "Voice Commands", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Disabled for the whole removal and enabled again in finally, even after an error.
            _btnRemoveAll.IsEnabled = false;
            try
            {
                // The running engine holds its model file open. Let go first, then delete, and the
                // count says when something outside this app still has a file open.
                await VoiceRuntime.Instance.ReleaseModelAsync();
                (int removed, long bytes, int locked) = await System.Threading.Tasks.Task.Run(() => VoiceModelManager.DeleteAll());

                UpdateModelStatus();
                RefreshStatus();
                ReloadRuntime();

                // `locked` counts files the delete could not remove.
                if (locked == 0)
                {
                    Info($"Removed {removed} file(s) and freed {bytes / (1024 * 1024)} MB. No speech models are left on this PC.");
                }
                else
                {
                    Info($"Removed {removed} file(s), but {locked} couldn't be deleted. Something else has them open, usually antivirus or a sync tool. " +
                        $"Try again in a minute, or delete them by hand from:\n\n{VoiceModelManager.ModelFolder}");
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "VCV-E300", "Removing all speech models failed", ex);
                Info("Couldn't remove the speech models:\n\n" + ex.Message);
            }
            finally
            {
                _btnRemoveAll.IsEnabled = true;
            }
        }

        // --- Saving and runtime plumbing ---

        private void QueueSave()
        {
            // Stop then Start restarts the interval, so a burst of slider moves gives one save
            // after the last change.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// Puts the current page state on disk right now. The language pack dialog reads the
        /// saved settings.
        /// </summary>
        private void FlushSettings()
        {
            // Stopped first so a pending queued save does not run after this one. The settings are
            // then reloaded so `_settings` matches what was written.
            _saveTimer.Stop();
            VoiceSettingsStore.Save(_settings);
            _settings = VoiceSettingsStore.Load();
            ReloadRuntime();
            RestartDictCaptureIfMicChanged();
        }

        /// <summary>
        /// Static, and does nothing unless the input service runs with an active profile.
        /// </summary>
        private static void ReloadRuntime()
        {
            // Reload the active profile's voice so page edits go live; harmless when voice is not running.
            if (!GlobalInputRuntime.Instance.IsRunning)
            {
                return;
            }

            Guid pid = GlobalInputRuntime.Instance.ActiveProfileId;
            if (pid == Guid.Empty)
            {
                return;
            }

            // StartForProfile runs on the thread pool so the UI thread does not wait for it.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    VoiceRuntime.Instance.StartForProfile(pid);
                }
                catch
                {
                    // Never break the UI over a runtime hiccup; the next toggle retries.
                }
            });
        }

        private void RefreshStatus()
        {
            VoiceRuntime runtime = VoiceRuntime.Instance;
            string text;
            Brush brush;

            // A stopped service overrides any runtime state.
            if (!GlobalInputRuntime.Instance.IsRunning)
            {
                text = "Service stopped";
                brush = Brushes.Gray;
            }
            else
            {
                switch (runtime.State)
                {
                    case VoiceRuntime.VoiceState.Listening:
                        text = "Listening";
                        brush = GoodGreen;
                        break;
                    case VoiceRuntime.VoiceState.Processing:
                        text = "Thinking...";
                        brush = GoodGreen;
                        break;
                    case VoiceRuntime.VoiceState.Ready:
                        text = "Ready";
                        brush = GoodGreen;
                        break;
                    case VoiceRuntime.VoiceState.Loading:
                        text = "Loading model...";
                        brush = WarnAmber;
                        break;
                    case VoiceRuntime.VoiceState.NoModel:
                        text = "Needs speech model";
                        brush = WarnAmber;
                        break;
                    case VoiceRuntime.VoiceState.NoCommands:
                        text = "No commands yet";
                        brush = WarnAmber;
                        break;
                    case VoiceRuntime.VoiceState.Error:
                        text = "Error";
                        brush = BadRed;
                        break;
                    default:
                        text = "Voice is off";
                        brush = Brushes.Gray;
                        break;
                }
            }

            _statusText.Text = text;
            _statusPill.Background = brush;
            // The short label is on the pill, and the runtime's full status text is in its
            // tooltip.
            _statusPill.ToolTip = runtime.StatusText;

            Guid activeProfile = GlobalInputRuntime.Instance.ActiveProfileId;
            // The inactive-profile note takes priority over showing the runtime's error text.
            if (GlobalInputRuntime.Instance.IsRunning && activeProfile != Guid.Empty && activeProfile != _profileId)
            {
                _activeNote.Text = "You're editing a profile that isn't active right now. Live voice uses the active profile's commands.";
                _activeNote.Visibility = Visibility.Visible;
            }
            else if (GlobalInputRuntime.Instance.IsRunning && runtime.State == VoiceRuntime.VoiceState.Error && !string.IsNullOrWhiteSpace(runtime.StatusText))
            {
                _activeNote.Text = runtime.StatusText;
                _activeNote.Visibility = Visibility.Visible;
            }
            else
            {
                _activeNote.Visibility = Visibility.Collapsed;
            }
        }

        // --- Dictation buttons ---

        private Button MakeSpeakButton(DictTarget target)
        {
            Button b = MakeButton("🎤 Hold to speak", false);

            // Preview handlers start dictation on press and stop it on release. Marking them
            // handled keeps the button's own click handling out of it.
            b.PreviewMouseLeftButtonDown += (_, e) =>
            {
                BeginDictation(target, b);
                e.Handled = true;
            };
            b.PreviewMouseLeftButtonUp += (_, e) =>
            {
                EndDictation(b);
                e.Handled = true;
            };
            // Dictation also ends when the button loses mouse capture, so EndDictation can run for
            // both this and the mouse-up.
            b.LostMouseCapture += (_, _) => EndDictation(b);

            return b;
        }

        /// <summary>Opens the chosen mic for dictation, once, and keeps it open across presses.</summary>
        private void StartDictCapture()
        {
            // The capture stays open across presses. Later calls reuse it.
            if (_dictCapture != null)
            {
                return;
            }

            VoiceAudioCapture? cap = null;
            try
            {
                cap = new VoiceAudioCapture();
                // Configured latched with both early checks at 0. Pause, length and sensitivity
                // come from the current settings.
                cap.Configure(latched: true,
                    pauseToleranceMs: _settings.PauseToleranceMs,
                    maxUtteranceMs: _settings.MaxUtteranceMs,
                    vadSensitivityDb: _settings.VadSensitivityDb,
                    earlyCheckMs: 0,
                    valueEarlyMs: 0);
                cap.UtteranceReady += OnDictationAudio;
                cap.LevelChanged += OnLocalLevel;
                cap.Start(_settings.MicDeviceId, _settings.MicDeviceName);

                // The field and the mic id and name are stored only after Start succeeds.
                // RestartDictCaptureIfMicChanged compares them against the settings.
                _dictCapture = cap;
                _dictMicId = _settings.MicDeviceId;
                _dictMicName = _settings.MicDeviceName;
            }
            catch (Exception ex)
            {
                // On failure the half-built capture is unhooked and disposed, and `_dictCapture`
                // stays null, so the next call tries again.
                if (cap != null)
                {
                    cap.UtteranceReady -= OnDictationAudio;
                    cap.LevelChanged -= OnLocalLevel;
                    try { cap.Dispose(); } catch { }
                }
                App.Logger?.LogWarning(MODULE_ID, "VCV-W200", "Could not open the mic for dictation", ex);
            }
        }

        private void StopDictCapture()
        {
            // The field is cleared before anything else, so a later StartDictCapture opens a new
            // capture even if disposing this one throws.
            VoiceAudioCapture? cap = _dictCapture;
            _dictCapture = null;
            if (cap == null)
            {
                return;
            }

            cap.UtteranceReady -= OnDictationAudio;
            cap.LevelChanged -= OnLocalLevel;
            try
            {
                cap.Dispose();
            }
            catch
            {
                // Closing an audio device can throw if it already went away; nothing to recover.
            }
        }

        /// <summary>If the user picked a different mic, reopen the dictation capture on it.</summary>
        private void RestartDictCaptureIfMicChanged()
        {
            // Only reopens a capture that is already open. A closed one stays closed.
            if (_dictCapture == null)
            {
                return;
            }

            // Both the id and the name must match to keep the current capture.
            if (_dictMicId == _settings.MicDeviceId && _dictMicName == _settings.MicDeviceName)
            {
                return;
            }

            StopDictCapture();
            StartDictCapture();
        }
    }
}
