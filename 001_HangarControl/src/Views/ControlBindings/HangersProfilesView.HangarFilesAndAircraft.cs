/*
 * Handles hangar import and export through file dialogs, builds a flat MenuItem style in code,
 * scrolls the current aircraft name across a ticker, binds profiles to the loaded simulator
 * aircraft, mirrors device presence onto the shown devices, and starts the device runtimes for the
 * active profile. Aircraft identity events are processed on the calling thread: the ticker title,
 * the bound profile and the auto-switch decision are worked out first, then the UI changes are
 * queued on the Dispatcher. Those changes flag the bound profile's LED through
 * IsBoundAircraftLoaded and, when auto-switching applies, call SelectProfileInUI and then
 * SwitchAllRuntimes. State shared across these methods includes _profilesByHanger, _hangers,
 * _lastAircraftIdentity, _lastAutoSwitchAircraftKey and _attachedDevices.
 */
using HangarControl.Diagnostics.Models;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using HangarControl.Services.Input;
using HangarControl.Services.Keyboard;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TouchPanel;
using HangarControl.Services.WingFlex;
using HangarControl.Services.XPlane;
using HangarControl.Services.StreamDeck;
using HangarControl.Services.Midi;
using HangarControl.Services.HoneycombBravo;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace HangarControl.Views.ControlBindings
{
    public partial class HangersProfilesView : UserControl
    {
        /// <summary>
        /// Device pairing comes before the import itself, so the user can back out before anything
        /// is written. After a successful import the profile cache is refreshed and the view is
        /// reloaded, then the result's details and warnings are shown in one message.
        /// </summary>
        private void ImportHangarFromFile()
        {
            OpenFileDialog? dlg = new()
            {
                Title = "Import Hangar",
                Filter = "HangarControl Hangar (*.hchangar)|*.hchangar",
                DefaultExt = ".hchangar",
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return;

            try
            {
                ProfileExportService exportService = new();

                // A null result means the user cancelled pairing, and the method returns with
                // nothing imported.
                List<ProfileImportMatcher.DeviceMatch>? deviceMatches = PairDevicesOrCancel(exportService, dlg.FileName);
                if (deviceMatches is null)
                    return;

                // The wait cursor covers only the ImportHangar call. If that call throws, the
                // catch block clears the cursor, because the reset on the next step would be
                // skipped.
                Mouse.OverrideCursor = Cursors.Wait;
                ProfileExportService.ImportResult result = exportService.ImportHangar(
                    dlg.FileName,
                    deviceMatches);
                Mouse.OverrideCursor = null;

                if (result.Success)
                {
                    // The cache is refreshed before LoadFromStore, so the rebuilt lists include
                    // the imported profiles.
                    ProfileDataCache.Instance.Refresh();
                    LoadFromStore();

                    // For example, hangar "Main" with 12 profiles gives "Hangar 'Main' imported
                    // successfully (12 profiles).". Details follow after a blank line, and
                    // warnings follow under their own heading, each indented by two spaces.
                    string msg = $"Hangar '{result.HangarName}' imported successfully " +
                                 $"({result.ProfileCount} profiles).\n";

                    if (result.Details.Count > 0)
                        msg += "\n" + string.Join("\n", result.Details);

                    if (result.Warnings.Count > 0)
                        msg += "\n\nWarnings:\n  " + string.Join("\n  ", result.Warnings);

                    CustomMessageBox.Show(
                        Window.GetWindow(this),
                        msg,
                        "Import Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // On failure the warnings, if there are any, are the only explanation the user
                    // sees.
                    string msg = "Import failed.";
                    if (result.Warnings.Count > 0)
                        msg += "\n\n" + string.Join("\n", result.Warnings);

                    CustomMessageBox.Show(
                        Window.GetWindow(this),
                        msg,
                        "Import Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // The exception may have been thrown while the wait cursor was set, so it is
                // cleared here before the error dialog opens.
                Mouse.OverrideCursor = null;
                HangarControl.Diagnostics.Services.HcLog.Trace(nameof(HangersProfilesView), $"[HangarImport] Failed: {ex.Message}");
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "Import failed:\n\n" + ex.Message,
                    "Import Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Export needs a selected hangar that has at least one profile in _profilesByHanger. The
        /// service receives the hangar's name, its SimulatorType and the (Id, Name) pairs in the
        /// same order as the profile collection.
        /// </summary>
        private void ExportSelectedHangar()
        {
            Hanger? hanger = HangersList.SelectedItem as Hanger;
            if (hanger is null)
                return;

            // A hangar with no entry in the dictionary and a hangar with an empty collection both
            // get the same "nothing to export" message.
            if (!_profilesByHanger.TryGetValue(hanger.Id, out ObservableCollection<Profile>? profiles) || profiles.Count == 0)
            {
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "This hangar has no profiles to export.",
                    "Nothing to Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The default file name comes from ProfileExportService.SuggestedHangarFileName, using
            // the hangar name.
            SaveFileDialog? dlg = new()
            {
                Title = "Export Hangar",
                FileName = ProfileExportService.SuggestedHangarFileName(hanger.Name),
                Filter = "HangarControl Hangar (*.hchangar)|*.hchangar",
                DefaultExt = ".hchangar",
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // Only each profile's id and name are passed; the service gets everything else it
                // exports from these.
                List<(Guid, string)> profileEntries = profiles
                    .Select(p => (p.Id, p.Name))
                    .ToList();

                ProfileExportService exportService = new();
                string filePath = exportService.ExportHangar(
                    hanger.Name,
                    hanger.SimulatorType,
                    profileEntries,
                    dlg.FileName);

                Mouse.OverrideCursor = null;

                    // The message reports the path the user picked in the dialog, together with
                    // the number of profiles in the hangar's collection.
                    CustomMessageBox.Show(
                        Window.GetWindow(this),
                        $"Hangar '{hanger.Name}' exported successfully ({profiles.Count} profiles).\n\n{dlg.FileName}",
                        "Export Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // An exception from ExportHangar skips the cursor reset in the try block, so the
                // cursor is restored here.
                Mouse.OverrideCursor = null;
                Mouse.OverrideCursor = null;
                HangarControl.Diagnostics.Services.HcLog.Trace(nameof(HangersProfilesView), $"[ProfileExport] Failed to export hangar: {ex.Message}");
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "Export failed:\n\n" + ex.Message,
                    "Export Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Builds a MenuItem style entirely in code. OverridesDefaultStyle stops the theme's
        /// template from applying, and the replacement template draws only the Header inside a
        /// padded Border, with no icon area. Triggers turn the border dark grey on highlight and
        /// dim the item when it is disabled.
        /// </summary>
        private static Style CreateFlatMenuItemStyle()
        {
            var style = new Style(typeof(MenuItem));
            style.Setters.Add(new Setter(MenuItem.OverridesDefaultStyleProperty, true));
            style.Setters.Add(new Setter(MenuItem.FocusVisualStyleProperty, null));
            style.Setters.Add(new Setter(MenuItem.IconProperty, null));
            style.Setters.Add(new Setter(MenuItem.ForegroundProperty, Brushes.Gainsboro));
            style.Setters.Add(new Setter(MenuItem.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(MenuItem.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(MenuItem.MarginProperty, new Thickness(0)));

            var template = new ControlTemplate(typeof(MenuItem));

            var bd = new FrameworkElementFactory(typeof(Border));
            // The hover trigger's setter targets this element by the name "Bd", so the two names
            // must stay in step.
            bd.Name = "Bd";
            bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            bd.SetValue(Border.PaddingProperty, new Thickness(10, 6, 10, 6));
            bd.SetValue(Border.ClipToBoundsProperty, true);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Setting foreground through TextBlock's inherited property lets a TextBlock that the
            // presenter creates for a plain string header pick up Gainsboro.
            content.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
            content.SetValue(TextBlock.ForegroundProperty, Brushes.Gainsboro);

            bd.AppendChild(content);
            template.VisualTree = bd;

            var hover = new Trigger
            {
                Property = MenuItem.IsHighlightedProperty,
                Value = true
            };
            // IsHighlighted becomes true when the pointer or keyboard focus is on the item. The
            // brush comes from ThemePalette.Bg with the components 55, 55, 55.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, ThemePalette.Bg(55, 55, 55), "Bd"));
            template.Triggers.Add(hover);

            var disabled = new Trigger
            {
                Property = MenuItem.IsEnabledProperty,
                Value = false
            };
            // Disabled items are drawn at 55% opacity rather than being hidden.
            disabled.Setters.Add(new Setter(MenuItem.OpacityProperty, 0.55));
            template.Triggers.Add(disabled);

            style.Setters.Add(new Setter(MenuItem.TemplateProperty, template));

            return style;
        }
        /// <summary>
        /// Moves AircraftTicker from the right edge of TickerHost until it is fully past the left
        /// edge, at 100 pixels per second, and repeats forever. For example, a 400-pixel host and
        /// 200-pixel text give a start of 400, an end of -200, a distance of 600 and a duration of
        /// 6 seconds.
        /// </summary>
        private void RestartTicker()
        {
            // The named elements can be null before the control's content is loaded; in that case
            // no animation is started.
            if (TickerHost == null || AircraftTicker == null || TickerTransform == null)
                return;

            // Stop existing animation
            TickerTransform.BeginAnimation(TranslateTransform.XProperty, null);

            // Measure text width
            AircraftTicker.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measuring with infinite space gives the text's natural single-line width. Taking the
            // larger of that and ActualWidth keeps the width from being underestimated once layout
            // has already sized the text.
            double textWidth = Math.Max(AircraftTicker.DesiredSize.Width, AircraftTicker.ActualWidth);

            // Use full container width as start
            double containerWidth = Math.Max(TickerHost.ActualWidth, 1);

            // containerWidth is clamped to at least 1, so in practice only an empty or unmeasured
            // text stops the animation here.
            if (textWidth <= 0 || containerWidth <= 0)
                return;

            // Start position = just outside RIGHT edge
            double startX = containerWidth;

            // End position = just outside LEFT edge
            double endX = -textWidth;

            // Total distance
            double distance = startX - endX;

            // Speed: pixels per second
            double pixelsPerSecond = 100.0;

            // Duration matches distance
            double duration = distance / Math.Max(10.0, pixelsPerSecond);

            // With From and To set explicitly, each repeat jumps back to the right edge instead of
            // continuing from wherever the previous cycle ended.
            DoubleAnimation anim = new DoubleAnimation
            {
                From = startX,
                To = endX,
                Duration = TimeSpan.FromSeconds(duration),
                RepeatBehavior = RepeatBehavior.Forever
            };

            // The base value is set to the start position as well, and SnapshotAndReplace replaces
            // any clock still attached to X with the new one.
            TickerTransform.X = startX;

            TickerTransform.BeginAnimation(
                TranslateTransform.XProperty,
                anim,
                HandoffBehavior.SnapshotAndReplace);
        }
        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it cuts the text at the first
        /// NUL and trims it; for example "C172\0xx " becomes "C172".
        /// </summary>
        private static string CleanSim(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            // SimConnect strings can contain embedded NULs and junk after them.
            // Everything after the first \0 is garbage.
            int nul = s.IndexOf('\0');
            if (nul >= 0)
                s = s.Substring(0, nul);

            return s.Trim();
        }
        /// <summary>
        /// Keeps only the allowed characters and trims the result. For example, "Jet 200 ™" loses
        /// the symbol "™", and the trailing space left behind is trimmed, giving "Jet 200".
        /// </summary>
        private static string SanitizeForDisplay(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Drop control, format, unassigned and private-use characters,
                // then keep only letters, digits, whitespace and a few punctuation marks.
                if (char.IsControl(ch)) continue;
                var cat = char.GetUnicodeCategory(ch);
                if (cat == System.Globalization.UnicodeCategory.Format) continue;
                if (cat == System.Globalization.UnicodeCategory.OtherNotAssigned) continue;
                if (cat == System.Globalization.UnicodeCategory.PrivateUse) continue;
                if (!char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch) &&
                    ch != '-' && ch != '_' && ch != '.' &&
                    ch != '(' && ch != ')' && ch != '[' && ch != ']' &&
                    ch != '&' && ch != '+' && ch != ':')
                {
                    continue;
                }
                sb.Append(ch);
            }

            return sb.ToString().Trim();
        }
        /// <summary>
        /// Builds the key used to detect an aircraft change, with ordinal comparison. LiveryName is
        /// not part of the key, so a livery change alone does not count as a new aircraft.
        /// </summary>
        private static string AircraftKey(SimConnectService.AircraftIdentity e)
            => $"{e.Title}|{e.AtcType}|{e.AtcModel}|{e.Category}";
        /// <summary>
        /// Works out which profile is bound to the last seen aircraft and sets
        /// IsBoundAircraftLoaded on every profile in every hangar. When there is no identity yet,
        /// or resolving throws, the id stays Guid.Empty and every flag is cleared.
        /// </summary>
        private void RefreshBoundAircraftDots()
        {
            Guid boundProfileId = Guid.Empty;

            var cur = _lastAircraftIdentity;
            if (cur != null)
            {
                try { _airBindSvc.TryResolveProfile(cur, out boundProfileId); }
                catch { boundProfileId = Guid.Empty; }
            }

            // push to model flags for EVERY profile (so every LED is correct)
            foreach (var kv in _profilesByHanger)
                foreach (var p in kv.Value)
                    p.IsBoundAircraftLoaded = (boundProfileId != Guid.Empty && p.Id == boundProfileId);
        }
        /// <summary>
        /// The title falls back from Title to "AtcType AtcModel" and then to a waiting text. For
        /// example, an empty Title with AtcType "Cessna" and AtcModel "C172" shows "Cessna C172".
        /// Binding and change detection use the raw, uncleaned event fields.
        /// </summary>
        private void OnAircraftIdentityForTickerAndSwitch(object? sender, SimConnectService.AircraftIdentity e)
        {
            // Update ticker text
            string title = CleanSim(e.Title);
            if (string.IsNullOrWhiteSpace(title))
                title = (CleanSim(e.AtcType) + " " + CleanSim(e.AtcModel)).Trim();

            if (string.IsNullOrWhiteSpace(title))
                title = "Waiting for aircraft...";

            title = SanitizeForDisplay(title);

            // Resolve binding right now (no dispatcher needed to get profileId)
            Guid boundProfileId = Guid.Empty;
            _airBindSvc.TryResolveProfile(e, out boundProfileId);

            // An identity counts as cleared only when all three raw fields are blank. In that case
            // the stored key is left untouched, so when the same aircraft comes back it matches
            // the old key and does not trigger another auto-switch.
            bool aircraftCleared =
                string.IsNullOrWhiteSpace(e.Title) &&
                string.IsNullOrWhiteSpace(e.AtcType) &&
                string.IsNullOrWhiteSpace(e.AtcModel);

            string key = AircraftKey(e);
            bool aircraftChanged = !aircraftCleared && !string.Equals(key, _lastAutoSwitchAircraftKey, StringComparison.Ordinal);
            if (!aircraftCleared)
                _lastAutoSwitchAircraftKey = key;

            Guid targetProfile = Guid.Empty;
            // Auto-switching needs the AutoSwitchProfiles setting, a resolved binding and a key
            // that differs from the last one. Repeated events for the same aircraft therefore
            // leave a profile the user picked by hand unchanged.
            bool haveBinding = _airBindSvc.AutoSwitchProfiles && boundProfileId != Guid.Empty && aircraftChanged;
            if (haveBinding)
                targetProfile = boundProfileId;

            // title, boundProfileId, haveBinding and targetProfile are all computed before this is
            // queued, so the queued action uses the values from this particular event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AircraftTicker.Text = title;
                _lastAircraftIdentity = e;

                // Update LED every aircraft change
                foreach (var kv in _profilesByHanger)
                    foreach (var p in kv.Value)
                        p.IsBoundAircraftLoaded = (boundProfileId != Guid.Empty && p.Id == boundProfileId);

                // Auto-switch profile when the bound aircraft changes
                if (haveBinding)
                {
                    var currentProfile = ProfilesList.SelectedItem as Profile;
                    // The switch is skipped when the target profile is already selected, so
                    // SwitchAllRuntimes is not called again for the same profile.
                    if (currentProfile == null || currentProfile.Id != targetProfile)
                    {
                        SelectProfileInUI(targetProfile);
						SwitchAllRuntimes(targetProfile);
                    }
                }
            }));
        }
        /// <summary>
        /// Looks through the hangars for the first one that contains profileId. It makes that
        /// hangar the only active one and selects it, marks the matching profile as the only active
        /// one in that hangar, re-sorts and selects it, then saves and refreshes the attached
        /// devices. If no hangar contains the id, nothing changes and nothing is saved.
        /// </summary>
        private void SelectProfileInUI(Guid profileId)
        {
            foreach (var kvp in _profilesByHanger)
            {
                var hangerId = kvp.Key;
                var profiles = kvp.Value;

                var target = profiles.FirstOrDefault(p => p.Id == profileId);
                if (target == null) continue;

                var targetHanger = _hangers.FirstOrDefault(h => h.Id == hangerId);
                if (targetHanger != null)
                {
                    foreach (var h in _hangers) h.IsActive = false;
                    targetHanger.IsActive = true;
                    HangersList.SelectedItem = targetHanger;
                    // Items.Refresh redraws the list rows so the changed IsActive flags become
                    // visible.
                    HangersList.Items.Refresh();
                }

                foreach (var p in profiles) p.IsActive = (p.Id == profileId);

                // The flag is raised only around the programmatic re-sort and selection. It is
                // lowered in the finally block, so it cannot stay set even if sorting or selection
                // throws.
                _suppressProfileSwitchRepoint = true;
                try
                {
                    RefreshProfilesListSorted();
                    // The profile to select is looked up in ProfilesList.ItemsSource as it stands
                    // after RefreshProfilesListSorted, not in the hangar's collection.
                    var selected = (ProfilesList.ItemsSource as IEnumerable<Profile>)
                        ?.FirstOrDefault(p => p.Id == profileId);
                    ProfilesList.SelectedItem = selected;
                    ProfilesList.Items.Refresh();
                }
                finally
                {
                    _suppressProfileSwitchRepoint = false;
                }

                // Saving happens after the hangar and profile flags are set, so the store records
                // the newly active hangar and profile.
                SaveToStore();
                RefreshAttachedDevicesForCurrentSelection();
                break;
            }
        }
        /// <summary>
        /// Requires a selected profile and refuses "ats" profiles. simName is only used in
        /// messages. DCS binds by the airframe's display name; every other simulator subscribes for
        /// an identity reply, requests it, binds by title and then waits up to three seconds.
        /// </summary>
        private void BindAircraftButton_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);

            var selectedProfile = ProfilesList.SelectedItem as Profile;
            if (selectedProfile == null)
            {
                CustomMessageBox.Show(
                    parentWindow,
                    "Please select a profile first.",
                    "No Profile Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Use the active simulator type to decide which simulator to bind against.
            string simName = "";
            // The simulator type is compared as the plain strings "ats" and "custom".
            string simType = HangarControl.Services.ServiceGate.ActiveSimulatorType;

            if (simType == "ats")
            {
                CustomMessageBox.Show(
                    parentWindow,
                    "Aircraft binding is not available for ATS/ETS2 profiles.\n\nATS profiles do not support automatic aircraft detection.",
                    "Not Supported",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // custom: which simulator is actually connected right now
            if (simType == "custom")
            {
                // For "custom" the label follows whichever connection is up, with SimConnect
                // checked before X-Plane.
                if (SimConnectService.Instance.IsConnected) simName = "Microsoft Flight Simulator";
                else if (XPlaneService.Instance.IsConnected) simName = "X-Plane";
                else simName = "a supported simulator";
            }
            else if (ServiceGate.IsXPlaneConfigured)
            {
                _ = XPlaneService.Instance.IsConnected;
                simName = "X-Plane";
            }
            else if (ServiceGate.IsDcsConfigured)
            {
                _ = DcsControlService.Instance.IsConnected;
                simName = "DCS World";
            }
            else if (ServiceGate.IsSimConnectConfigured)
            {
                _ = SimConnectService.Instance.IsConnected;
                simName = "Microsoft Flight Simulator";
            }
            else
            {
                CustomMessageBox.Show(
                    parentWindow,
                    "No simulator is configured for this profile.\n\nPlease select a simulator type in the hangar settings.",
                    "No Simulator Configured",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // DCS binding
            if (ServiceGate.IsDcsConfigured)
            {
                // The airframe reported by the DCS service is used first; the wait below runs only
                // when there is none yet.
                string? dcsType = DcsControlService.Instance.CurrentAircraft;
                if (string.IsNullOrEmpty(dcsType))
                {
                    // Give the session a few seconds to report the aircraft.
                    using var dcsWait = new ManualResetEventSlim(false);
                    void OnFirst(object? s, string airframe)
                    {
                        dcsType = airframe;
                        dcsWait.Set();
                    }
                    // dcsType is reset right before subscribing, so only an event raised during
                    // the wait can fill it in.
                    dcsType = null;
                    DcsControlService.Instance.AircraftChanged += OnFirst;
                    dcsWait.Wait(TimeSpan.FromSeconds(3));
                    DcsControlService.Instance.AircraftChanged -= OnFirst;
                    // If no event arrived within three seconds, the service's CurrentAircraft is
                    // read once more as a last try.
                    dcsType ??= DcsControlService.Instance.CurrentAircraft;
                }

                if (string.IsNullOrEmpty(dcsType))
                {
                    CustomMessageBox.Show(
                        parentWindow,
                        "DCS World has not reported an aircraft yet.\n\nPlease load a mission and enter an aircraft before binding.",
                        "No Aircraft Detected",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The library's display name is used when the airframe is known; otherwise the raw
                // airframe type is used for both the title and the pattern.
                string dcsDisplay = AircraftLibraryService.Instance.GetAircraft(dcsType)?.DisplayName ?? dcsType;
                var dcsIdentity = new SimConnectService.AircraftIdentity
                {
                    Title = dcsDisplay,
                    AtcType = "DCS",
                    AtcModel = dcsType,   // DCS airframe type
                    Category = "DCS",
                    LiveryName = "",
                };
                // For example, a display name of "Viper" gives the pattern "TITLE:VIPER".
                string dcsPattern = "TITLE:" + dcsDisplay.ToUpperInvariant();
                _airBindSvc.BindDcsAircraft(selectedProfile.Id, selectedProfile.Name, dcsPattern, dcsIdentity);

                // Show the bound aircraft immediately in the ticker.
                OnAircraftIdentityForTickerAndSwitch(this, dcsIdentity);

                CustomMessageBox.Show(
                    parentWindow,
                    $"Aircraft '{dcsDisplay}' successfully bound to profile '{selectedProfile.Name}'!",
                    "Binding Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // holder records that an identity reply arrived. Each handler unsubscribes itself
            // before signalling, so it runs at most once.
            var holder = new System.Runtime.CompilerServices.StrongBox<bool>(false);
            var waitHandle = new ManualResetEventSlim(false);
            void OnAircraftIdentityReceived(object? s, XPlaneService.AircraftIdentity id)
            {
                XPlaneService.Instance.AircraftIdentityReceived -= OnAircraftIdentityReceived;
                holder.Value = true;
                waitHandle.Set();
            }
            void OnAircraftIdentityReceivedSC(object? s, SimConnectService.AircraftIdentity id)
            {
                SimConnectService.Instance.AircraftIdentityReceived -= OnAircraftIdentityReceivedSC;
                holder.Value = true;
                waitHandle.Set();
            }

            // The handler is attached before the request is sent, so a fast reply cannot arrive
            // before anything is listening. IsXPlaneEnabled chooses X-Plane; otherwise SimConnect
            // is used.
            if (ServiceGate.IsXPlaneEnabled)
                XPlaneService.Instance.AircraftIdentityReceived += OnAircraftIdentityReceived;
            else
                SimConnectService.Instance.AircraftIdentityReceived += OnAircraftIdentityReceivedSC;

            // request the aircraft identity from the simulator
            if (ServiceGate.IsXPlaneEnabled)
                XPlaneService.Instance.RequestAircraftIdentitySafe();
            else
                SimConnectService.Instance.RequestAircraftIdentitySafe();

            // bind the profile to the current aircraft by title
            _airBindSvc.BindProfileToCurrentAircraft(selectedProfile.Id, selectedProfile.Name,
                SimConnectBindingGranularity.Title);

            // The binding call has already been made before this wait. The timeout only decides
            // which message, if any, the user sees.
            if (!waitHandle.Wait(3000))
            {
                CustomMessageBox.Show(
                    parentWindow,
                    simName + " did not respond in time.\n\nMake sure an aircraft is loaded in the simulator.",
                    "Binding Timeout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                if (holder.Value)
                {
                    CustomMessageBox.Show(
                        parentWindow,
                        "Aircraft successfully bound to profile '" + selectedProfile.Name + "'!",
                        "Binding Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }

            // The wait handle is disposed only after both the timeout and the reply branches have
            // finished.
            waitHandle.Dispose();
        }
        /// <summary>
        /// The event arguments are ignored. The latest snapshot is read from App.Presence on the UI
        /// thread, and exceptions are swallowed both when queueing and when running.
        /// </summary>
        private void OnPresenceCacheChanged(object? sender, EventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // Pull the most recent snapshot from the cache and use it.
                        // This guarantees correct behavior even if we missed a live event.
                        OnPresenceSnapshotChanged(App.Presence.LastSnapshot);
                    }
                    catch { /* never crash UI */ }
                });
            }
            catch { /* never crash UI */ }
        }
        /// <summary>
        /// Re-posts itself to the Dispatcher when called off the UI thread. With no selected
        /// profile it does nothing. Only devices that are both shown in _attachedDevices and stored
        /// for the selected profile get a new IsPresent value; any other shown device keeps its old
        /// flag.
        /// </summary>
        private void OnPresenceSnapshotChanged(IReadOnlyCollection<Guid> present)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnPresenceSnapshotChanged(present));
                return;
            }

            var set = present as ISet<Guid> ?? new HashSet<Guid>(present);

            Profile? selected = ProfilesList.SelectedItem as Profile;
            if (selected is null)
                return;

            var selectedDevices = _deviceStore.Load(selected.Id);

            // IMPORTANT:
            // We are NOT touching _attachedDevices.Clear() here.
            // We only update IsPresent flags for the devices we are already showing (the ones the user selected in the mapper).
            var presenceSnapshot = new PresenceSnapshot();
            foreach (DeviceSummary uiDev in _attachedDevices)
            {
                // Devices are matched by Id against the profile's stored list, which supplies the
                // DisplayName passed to IsDevicePresent.
                var dto = selectedDevices.FirstOrDefault(d => d.Id == uiDev.Id);
                if (dto is null)
                    continue;

                uiDev.IsPresent = IsDevicePresent(uiDev.Id, dto.DisplayName, presenceSnapshot);
            }
        }
        /// <summary>
        /// Navigates back only when the hosting window is a MainWindow; in any other host nothing
        /// happens.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.NavigateBack();
        }
        /// <summary>
        /// Two checks must pass: the store must hold an active profile, and the profile selected in
        /// the list must itself be active. The service is then started on a background task with
        /// the selected profile's id.
        /// </summary>
        private void BtnStartService_Click(object sender, RoutedEventArgs e)
        {
            // Get the active profile from the profile store
            var pstore = new ProfileStore();
            var pfile = pstore.Load();
            var activeProfile = pfile.Profiles.FirstOrDefault(p => p.IsActive);
            if (activeProfile == null || activeProfile.Id == Guid.Empty)
            {
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "No active profile found. Please go to Control Bindings and select a profile first.",
                    "No Active Profile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Profile? selectedHanger = ProfilesList.SelectedItem as Profile;
            if (selectedHanger == null || !selectedHanger.IsActive)
            {
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "The selected profile must be marked as Active before starting the service.",
                    "HangarControl",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            
            // Update the simulator type for the selected profile
            ServiceGate.UpdateSimulatorType(selectedHanger.Id);
            
            // The button stays disabled until UpdateServiceButtons runs in the finally block,
            // which is queued whether or not startup succeeded.
            BtnStartService.IsEnabled = false;

            // Capture on UI thread; the Task.Run lambda must not read ListBox SelectedItem off the Dispatcher thread.
            var startProfileId = selectedHanger.Id;
            Task.Run(() =>
            {
                try
                {
                    // SetActiveProfile is called before Start, so the global input runtime begins
                    // with the chosen profile. SimConnect and DCS are started only when their
                    // configuration applies.
                    if (ServiceGate.IsSimConnectEnabled)
                        SimConnectService.WarmUp();

                    if (ServiceGate.IsDcsConfigured)
                        Services.DCS.DcsControlService.Instance.Start(34380);

                    StreamDeckPluginService.Instance.Start();
                    GlobalInputRuntime.Instance.SetActiveProfile(startProfileId);
                    GlobalInputRuntime.Instance.Start();

                    // The device runtimes are started one after another with the same profile id.
                    // If one throws, the ones after it are not started, and the failure is only
                    // logged.
                    Services.Midi.MidiRuntime.Instance.StartForProfile(startProfileId);
                    Services.Knobster.KnobsterRuntime.Instance.StartForProfile(startProfileId);
                    LogitechRadioPanelRuntime.Instance.StartForProfile(startProfileId);
                    LogitechMultiPanelRuntime.Instance.StartForProfile(startProfileId);
                    LogitechSwitchPanelRuntime.Instance.StartForProfile(startProfileId);
                    LogitechFipRuntime.Instance.StartForProfile(startProfileId);
                    KeyboardRuntime.Instance.StartForProfile(startProfileId);
                    Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.StartForProfile(startProfileId);
                    Services.WinWing.WinWingRuntime.Instance.StartForProfile(startProfileId);
                    Services.WinWing.WinWingMcduRuntime.Instance.StartForProfile(startProfileId);
                    BravoRuntime.Instance.StartForProfile(startProfileId);

                    WingFlexFcuCubeRuntime.Instance.StartForProfile(startProfileId);
                    WingFlexRmpRuntime.Instance.StartForProfile(startProfileId);
                    WingFlexDap500Runtime.Instance.StartForProfile(startProfileId);
                    TouchPanelRuntime.Instance.StartForProfile(startProfileId);
                }
                catch (Exception ex)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(nameof(HangersProfilesView), $"[HPV] Start Service failed: {ex.Message}");
                }
                finally
                {
                    // The finally block runs on the worker thread, so the UI refresh is posted to
                    // the Dispatcher rather than run directly.
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateServiceButtons();
                        RefreshAttachedDevicesForCurrentSelection();
                    });
                }
            });
        }
    }
}
