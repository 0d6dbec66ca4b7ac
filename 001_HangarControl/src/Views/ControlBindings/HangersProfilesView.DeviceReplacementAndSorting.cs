/*
 * Handles the device actions and profile ordering of the hangers and profiles view. Replacing a
 * device works in steps: ReplaceDevice_Click reads the profile's saved devices from
 * DeviceConfigCache and ranks the connected controllers from DevicePresenceCache.
 * PromptReplaceDeviceSelection then lets the user pick one, DeviceIdentityService.ReplaceDevice
 * moves the settings, and the input runtimes restart if GlobalInputRuntime is running.
 * RemoveDevice_Click detaches a TouchPanel group, detaches a TouchPanel, or deactivates a hardware
 * device, and each path ends by refreshing the attached-device list. GetHierarchySortedProfiles
 * and SaveToStore both read the shared _profilesByHanger map, one to order profiles under their
 * parents and the other to persist them with _hangers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services;
using HangarControl.Services.Caching;
using static HangarControl.Services.DeviceStore;
using HangarControl.Services.Hardware;
using HangarControl.Services.TouchPanel;

namespace HangarControl.Views.ControlBindings
{
    public partial class HangersProfilesView : UserControl
    {
        /// <summary>
        /// Needs both a selected profile and a selected attached device, and returns silently if
        /// either is missing. The settings move onto a different connected controller in the
        /// selected profile, and optionally in every profile that uses the old device.
        /// </summary>
        private void ReplaceDevice_Click(object sender, RoutedEventArgs e)
        {
            if (ProfilesList.SelectedItem is not Profile selProfile) return;
            if (AttachedDevicesList.SelectedItem is not DeviceSummary ds) return;

            // Falls back to the application's main window when this control is not hosted in a
            // window, so the message boxes still get an owner.
            var owner = Window.GetWindow(this) ?? Application.Current.MainWindow;

            // The old device must be in the profile's saved device list, because its VendorId,
            // ProductId and DisplayName are what the candidates are ranked against.
            var profileDevices = DeviceConfigCache.Instance.GetDevices(selProfile.Id);
            var oldEntry       = profileDevices.FirstOrDefault(d => d.Id == ds.Id);
            if (oldEntry == null)
            {
                CustomMessageBox.Show(owner,
                    "That device isn't in this profile's saved device list, so there's nothing to move.",
                    "Replace Device", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Every present device except the old one becomes a candidate. It is a LikelyMatch
            // when the old VID and PID are both known and equal the candidate's hardware VID and
            // PID, or when its live name equals the old DisplayName ignoring case. For example, an
            // old entry with VID 1234 and PID 5678 matches a candidate with the same pair even if
            // the names differ. Likely matches sort first, then the rest sort by name.
            var liveNames = DevicePresenceCache.Instance.GetPresentDevicesWithNames();
            var candidates = DevicePresenceCache.Instance.GetPresentHardwareIds()
                .Where(kv => kv.Key != ds.Id)
                .Select(kv => new ReplaceCandidate
                {
                    Id = kv.Key,
                    Name = liveNames.TryGetValue(kv.Key, out var n) ? n : "Unknown device",
                    Hw = kv.Value,
                    LikelyMatch = (oldEntry.VendorId.HasValue && oldEntry.ProductId.HasValue
                                   && kv.Value != null
                                   && kv.Value.VendorId == oldEntry.VendorId
                                   && kv.Value.ProductId == oldEntry.ProductId)
                                  || string.Equals(
                                        liveNames.TryGetValue(kv.Key, out var n2) ? n2 : "",
                                        oldEntry.DisplayName,
                                        StringComparison.OrdinalIgnoreCase)
                })
                .OrderByDescending(c => c.LikelyMatch)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no candidates the picker would be empty, so the user is told to plug in the
            // target device and the flow stops.
            if (candidates.Count == 0)
            {
                CustomMessageBox.Show(owner,
                    "No other controllers are connected right now.\n\n" +
                    "Plug in the device you want to move these settings onto, wait a few seconds " +
                    "for it to be detected, then try again.",
                    "Replace Device", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The count of profiles using the old device decides whether the picker enables its
            // apply-to-all checkbox.
            var affected = DeviceIdentityService.FindProfilesUsingDevice(ds.Id);
            // A null pick means the dialog was cancelled or closed without choosing, and nothing
            // is changed.
            var pick = PromptReplaceDeviceSelection(ds.Name, oldEntry, candidates, affected.Count);
            if (pick == null) return;

            // The targets are either all affected profiles or none, and the selected profile is
            // then added if absent. This way the selected profile is always included, even when
            // FindProfilesUsingDevice did not return it.
            var targetProfileIds = pick.AllProfiles
                ? new List<Guid>(affected)
                : new List<Guid>();
            if (!targetProfileIds.Contains(selProfile.Id))
                targetProfileIds.Add(selProfile.Id);

            // For example, three target profiles give "3 profiles" in the confirmation, and a
            // single target gives "this profile".
            var scope = targetProfileIds.Count > 1
                ? $"{targetProfileIds.Count} profiles"
                : "this profile";

            // Any answer other than Yes cancels before ReplaceDevice runs, so declining leaves
            // every profile untouched.
            if (CustomMessageBox.Show(owner,
                    $"Move all settings from:\n    {ds.Name}\n\n" +
                    $"onto:\n    {pick.Candidate.Name}\n\n" +
                    $"This affects {scope}. Buttons, axes, layers, LEDs, calibration, encoders " +
                    $"and ignored buttons all move across.\n\n" +
                    $"If the target device already has bindings on the same buttons or axes, " +
                    $"they will be overwritten. This cannot be undone.",
                    "Replace Device",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The result carries the per-category move counts and the failure list that the
            // summary below reports.
            var r = DeviceIdentityService.ReplaceDevice(
                ds.Id, pick.Candidate.Id, pick.Candidate.Name, pick.Candidate.Hw, targetProfileIds);

            // The runtimes are reloaded only when global input is already running. It is stopped,
            // pointed at the selected profile and started again so it reads the moved bindings.
            // MIDI and WinWing are stopped before being restarted, while the WingFlex runtimes
            // only get StartForProfile. Each runtime has its own try block, so an exception in one
            // does not prevent the others from restarting.
            if (HangarControl.Services.GlobalInputRuntime.Instance.IsRunning)
            {
                HangarControl.Services.GlobalInputRuntime.Instance.Stop();
                HangarControl.Services.GlobalInputRuntime.Instance.SetActiveProfile(selProfile.Id);
                HangarControl.Services.GlobalInputRuntime.Instance.Start();
                try
                {
                    HangarControl.Services.Midi.MidiRuntime.Instance.Stop();
                    HangarControl.Services.Midi.MidiRuntime.Instance.StartForProfile(selProfile.Id);
                }
                catch { }
                try
                {
                    HangarControl.Services.WinWing.WinWingRuntime.Instance.Stop();
                    HangarControl.Services.WinWing.WinWingRuntime.Instance.StartForProfile(selProfile.Id);
                }
                catch { }
                try
                {
                    HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.StartForProfile(selProfile.Id);
                }
                catch
                {
                }
                try
                {
                    HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.StartForProfile(selProfile.Id);
                }
                catch
                {
                }
                try
                {
                    HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.StartForProfile(selProfile.Id);
                }
                catch { }
            }

            // Refreshes whatever the outcome, so the list reflects the device ids now stored for
            // the selected profile.
            RefreshAttachedDevicesForCurrentSelection();

            if (r.ProfilesUpdated == 0)
            {
                CustomMessageBox.Show(owner,
                    "Nothing was moved. The device wasn't found in the selected profiles.",
                    "Replace Device", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                var msg =
                    $"Moved onto {pick.Candidate.Name}.\n\n" +
                    $"Profiles updated: {r.ProfilesUpdated}\n" +
                    $"Buttons: {r.ButtonsMoved}\n" +
                    $"Axes: {r.AxesMoved}\n" +
                    $"Layers: {r.LayersMoved}";

                // Failed profiles are listed one per line, and the summary icon switches from
                // Information to Warning.
                if (r.Failures.Count > 0)
                    msg += "\n\nSome profiles could not be updated:\n  " + string.Join("\n  ", r.Failures);

                CustomMessageBox.Show(owner, msg, "Replace Device", MessageBoxButton.OK,
                    r.Failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Queues the refresh through the Dispatcher with BeginInvoke, so it runs on the UI thread
        /// whichever thread raises this, and does not wait for it to finish. Exceptions from
        /// queuing are swallowed.
        /// </summary>
        private void OnDevicesAutoReconnected()
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(RefreshAttachedDevicesForCurrentSelection));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes only when ShowFor returns true, so cancelling the reconnect dialog leaves the
        /// list as it was.
        /// </summary>
        private void ReconnectMissingDevices_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this) ?? Application.Current.MainWindow;
            if (ReconnectDevicesDialog.ShowFor(owner))
            {
                RefreshAttachedDevicesForCurrentSelection();
            }
        }

        /// <summary>
        /// Picker for the Replace Device flow. Flat form, matching the other
        /// app dialogs. Returns null if the user cancels.
        /// </summary>
        private ReplacePick? PromptReplaceDeviceSelection(
            string oldName,
            DeviceDto oldEntry,
            List<ReplaceCandidate> candidates,
            int affectedProfileCount)
        {
            var owner = Window.GetWindow(this);
            // The window is borderless and transparent, so outerBorder below supplies the visible
            // frame, accent outline and rounded corners. It has a fixed 520 by 520 size, centred
            // on the owner.
            var dlg   = new Window
            {
                Title                 = "Replace Device",
                Width                 = 520,
                Height                = 520,
                WindowStyle           = WindowStyle.None,
                AllowsTransparency    = true,
                Background            = System.Windows.Media.Brushes.Transparent,
                ResizeMode            = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner                 = owner
            };

            // The candidate click handlers set this variable. It stays null unless a candidate is
            // clicked, so Cancel or closing the window yields null.
            ReplacePick? picked = null;

            // FindResource throws if one of these theme keys cannot be resolved from this
            // control's resources.
            var outerBorder = new Border
            {
                Background      = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
                BorderBrush     = (System.Windows.Media.Brush)FindResource("App.AccentBrush"),
                BorderThickness = new Thickness(2),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(24)
            };
            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text       = "REPLACE DEVICE",
                FontSize   = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(HangarControl.Helpers.ThemePalette.FgColor(192, 64, 0)),
                Margin     = new Thickness(0, 0, 0, 8)
            });

            panel.Children.Add(new TextBlock
            {
                Text =
                    $"Move every setting from \"{oldName}\" onto a connected controller.\n" +
                    $"Pick the device it should become:",
                FontSize   = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
                Margin     = new Thickness(0, 0, 0, 14),
                TextWrapping = TextWrapping.Wrap
            });

            // Apply-to-all-profiles checkbox. Only meaningful when the
            // device is bound in more than one profile; otherwise it's
            // disabled.
            var allProfilesCheck = new CheckBox
            {
                Content     = affectedProfileCount > 1
                              ? $"Apply to all {affectedProfileCount} profiles using this device"
                              : "Apply to all profiles using this device",
                IsChecked   = affectedProfileCount > 1,
                IsEnabled   = affectedProfileCount > 1,
                Foreground  = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                FontSize    = 12,
                Margin      = new Thickness(0, 0, 0, 14)
            };
            // With zero or one affected profiles the box is unchecked and disabled, so AllProfiles
            // comes back false and only the selected profile is targeted.
            panel.Children.Add(allProfilesCheck);

            var candidateList = new StackPanel();
            // Each candidate becomes a clickable Border acting as a button, laid out in the ranked
            // order built by ReplaceDevice_Click.
            foreach (var cand in candidates)
            {
                // VID/PID isn't useful to most users, but useful when two
                // identical controllers are connected at once.
                var subtitle = cand.Hw != null
                    ? $"VID {cand.Hw.VendorId:X4}  PID {cand.Hw.ProductId:X4}"
                    : "No hardware id";
                // The IDs print as four hex digits. For example, VendorId 0x1234 with ProductId
                // 0x00AB reads "VID 1234  PID 00AB", and a likely match also gets the
                // same-hardware suffix.
                var detail = cand.LikelyMatch
                    ? $"{subtitle}   —   same hardware as the old entry"
                    : subtitle;

                // Likely matches get a highlighted border from ThemePalette.BgColor, and the
                // others use the theme's normal border brush.
                var btnBorder = new Border
                {
                    Background      = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush"),
                    BorderBrush     = cand.LikelyMatch
                        ? new System.Windows.Media.SolidColorBrush(HangarControl.Helpers.ThemePalette.BgColor(192, 64, 0))
                        : (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(6),
                    Padding         = new Thickness(14, 10, 14, 10),
                    Margin          = new Thickness(0, 0, 0, 8),
                    Cursor          = System.Windows.Input.Cursors.Hand
                };

                var inner = new StackPanel();
                inner.Children.Add(new TextBlock
                {
                    Text       = cand.Name,
                    FontSize   = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                    TextWrapping = TextWrapping.Wrap
                });
                inner.Children.Add(new TextBlock
                {
                    Text       = detail,
                    FontSize   = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin     = new Thickness(0, 2, 0, 0)
                });
                btnBorder.Child = inner;

                var capturedCand   = cand;
                // MouseLeave uses this to restore the border that matches the candidate's original
                // highlight state.
                var capturedLikely = cand.LikelyMatch;
                // The checkbox is read at click time, not when the dialog is built. Setting
                // DialogResult to true makes ShowDialog return true, so picked is returned.
                btnBorder.MouseLeftButtonUp += (s, ev) =>
                {
                    picked = new ReplacePick
                    {
                        Candidate   = capturedCand,
                        AllProfiles = allProfilesCheck.IsChecked == true
                    };
                    dlg.DialogResult = true;
                    dlg.Close();
                };
                // Hovering swaps in a line-colour border, and MouseLeave below puts back the
                // likely-match or normal border.
                btnBorder.MouseEnter += (s, ev) =>
                    btnBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(HangarControl.Helpers.ThemePalette.LineColor(192, 64, 0));
                btnBorder.MouseLeave += (s, ev) =>
                    btnBorder.BorderBrush = capturedLikely
                        ? new System.Windows.Media.SolidColorBrush(HangarControl.Helpers.ThemePalette.BgColor(192, 64, 0))
                        : (System.Windows.Media.Brush)FindResource("App.BorderBrush");

                candidateList.Children.Add(btnBorder);
            }

            // Caps the list at 280 pixels and scrolls vertically, so a long candidate list stays
            // inside the fixed-height window and Cancel stays visible.
            panel.Children.Add(new ScrollViewer
            {
                Content     = candidateList,
                MaxHeight   = 280,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Width   = 90,
                Height  = 28,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin  = new Thickness(0, 14, 0, 0)
            };
            // A false DialogResult makes ShowDialog return false, so the method returns null even
            // if picked were somehow set.
            cancelBtn.Click += (s, ev) =>
            {
                dlg.DialogResult = false;
                dlg.Close();
            };
            panel.Children.Add(cancelBtn);

            outerBorder.Child = panel;
            dlg.Content       = outerBorder;

            // ShowDialog blocks until a candidate or Cancel closes the window, and only a true
            // result hands back the pick.
            return dlg.ShowDialog() == true ? picked : null;
        }

        /// <summary>
        /// Has three branches: a TouchPanel group recognised by its name, a TouchPanel attached to
        /// the profile, and otherwise a saved hardware device. Each branch ends with a list
        /// refresh.
        /// </summary>
        private void RemoveDevice_Click(object sender, RoutedEventArgs e)
        {
            if (ProfilesList.SelectedItem is not Profile p) return;
            if (AttachedDevicesList.SelectedItem is not DeviceSummary ds) return;

            // A group is recognised only by this name substring, and it is detached from the
            // profile without deleting the group or its panels.
            if (ds.Name.Contains("TouchPanel Group:", StringComparison.OrdinalIgnoreCase))
            {
                var result = CustomMessageBox.Show(
                    Window.GetWindow(this) ?? Application.Current.MainWindow,
                    $"Detach '{ds.Name}' from this profile?\n\nThe group and its panels will not be deleted.",
                    "HangarControl",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
                TouchPanelStore.DetachGroupFromProfile(p.Id, ds.Id);
                RefreshAttachedDevicesForCurrentSelection();
                return;
            }

            // A TouchPanel is recognised by its id among the panels the store loads for this
            // profile.
            var tpConfig = TouchPanelStore.LoadPanelsForProfile(p.Id)
                .FirstOrDefault(tp => tp.Id == ds.Id);

            if (tpConfig != null)
            {
                var result = CustomMessageBox.Show(
                    Window.GetWindow(this) ?? Application.Current.MainWindow,
                    $"Detach TouchPanel '{tpConfig.Name}' from this profile?\n\nThe panel will not be deleted.",
                    "HangarControl",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes) return;

                // Only the profile link is removed here, and the panel itself is kept.
                TouchPanelStore.DetachFromProfile(p.Id, tpConfig.Id);

                // Runs on a background task, so the refresh below does not wait for it. The
                // TouchPanel runtime stops without closing local windows and restarts only if the
                // profile still has an enabled panel.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { TouchPanelRuntime.Instance.Stop(closeLocalWindows: false); } catch { }
                    try
                    {
                        var panels = TouchPanelStore.LoadPanelsForProfile(p.Id);
                        if (panels.Any(r => r.Enabled))
                            TouchPanelRuntime.Instance.StartForProfile(p.Id);
                    }
                    catch { }
                });

                RefreshAttachedDevicesForCurrentSelection();
                return;
            }

            // --- Normal device ---
            var devices = DeviceConfigCache.Instance.GetDevices(p.Id).ToList();
            var index   = devices.FindIndex(d => d.Id == ds.Id);

            if (index >= 0)
            {
                var d = devices[index];
                devices[index] = new DeviceDto(
                    d.Id,
                    d.DisplayName,
                    d.FriendlyName,
                    IsActive: false,
                    VendorId:    null,
                    ProductId:   null
                );
                // If the save fails, the error is logged when a logger exists and the user is
                // warned. The method returns before purge, calibration reset or runtime restart,
                // so no further state changes.
                try
                {
                    DeviceConfigCache.Instance.SaveDevices(p.Id, devices);
                }
                catch (Exception ex)
                {
                    var logger = App.Logger;
                    if (logger != null)
                    {
                        logger.LogError("HangersProfiles", "HPV-REMOVE-SAVE", $"Failed to save device list while removing device from profile {p.Id}", ex);
                    }

                    CustomMessageBox.Show(
                        Window.GetWindow(this),
                        "HangarControl couldn't remove the device.\n\n" +
                        "A security or cloud sync program is holding the profile file open. Nothing has been changed.\n\n" +
                        "Please try again in a moment. If it keeps happening, add the HangarControl data folder to your antivirus exclusions.",
                        "Remove Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Purging runs only after the device list save has succeeded.
                HangarControl.Services.ControlBindings.ProfileLifecycleService.PurgeDevice(p.Id, ds.Id, ds.Name);

                var cal = new CalibrationStore();
                // Saving an empty axis array replaces the stored calibration for this device id. A
                // failed save (now reported by the store) does not stop the removal's restart below.
                try { cal.Save(ds.Id, Array.Empty<CalibrationStore.AxisCal>()); } catch { }

                // Uses the same conditional restart sequence as the replace flow, so the running
                // runtimes reload the profile without the removed device.
                if (HangarControl.Services.GlobalInputRuntime.Instance.IsRunning)
                {
                    HangarControl.Services.GlobalInputRuntime.Instance.Stop();
                    HangarControl.Services.GlobalInputRuntime.Instance.SetActiveProfile(p.Id);
                    HangarControl.Services.GlobalInputRuntime.Instance.Start();
                    try
                    {
                        HangarControl.Services.Midi.MidiRuntime.Instance.Stop();
                        HangarControl.Services.Midi.MidiRuntime.Instance.StartForProfile(p.Id);
                    }
                    catch { }
                    try
                    {
                        HangarControl.Services.WinWing.WinWingRuntime.Instance.Stop();
                        HangarControl.Services.WinWing.WinWingRuntime.Instance.StartForProfile(p.Id);
                    }
                    catch { }
                    try
                    {
                        HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.StartForProfile(p.Id);
                    }
                    catch
                    {
                    }
                    try
                    {
                        HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.StartForProfile(p.Id);
                    }
                    catch
                    {
                    }
                    try
                    {
                        HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.StartForProfile(p.Id);
                    }
                    catch { }
                }
            }

            // Also runs when the device was not in the saved list, so the view resyncs with the
            // stored state.
            RefreshAttachedDevicesForCurrentSelection();
        }

        /// <summary>
        /// Rebuilds the profile list in hierarchy order for the selected hanger and does nothing
        /// when no hanger is selected. The previous selection is restored by Id, since the list
        /// gets a new collection.
        /// </summary>
        private void RefreshProfilesListSorted()
        {
            if (HangersList.SelectedItem is not Hanger h) return;

            var currentSelId = (ProfilesList.SelectedItem as Profile)?.Id ?? Guid.Empty;

            ProfilesList.ItemsSource = GetHierarchySortedProfiles(h.Id);

            // If the previously selected profile is no longer in this hanger, the selection is not
            // restored.
            if (currentSelId != Guid.Empty && ProfilesList.ItemsSource is IEnumerable<Profile> sources)
            {
                var matching = sources.FirstOrDefault(p => p.Id == currentSelId);
                if (matching is not null)
                    ProfilesList.SelectedItem = matching;
            }
        }

        /// <summary>
        /// Roots are profiles with no parent, an empty parent, or a parent outside this hanger, and
        /// they are sorted by name. Each root is followed depth-first by its children, also sorted
        /// by name. For example, raw [Child(parent Base), Zeta, Base] becomes Base, Child, Zeta.
        /// Profiles reached from no root, such as two that are each other's parent, are appended
        /// last in raw order.
        /// </summary>
        private ObservableCollection<Profile> GetHierarchySortedProfiles(Guid hangerId)
        {
            // An unknown hanger id yields an empty collection rather than null.
            if (!_profilesByHanger.TryGetValue(hangerId, out var raw))
                return new ObservableCollection<Profile>();

            var sorted  = new ObservableCollection<Profile>();
            // Records every placed profile id, so no profile appears twice even when parent links
            // form a cycle.
            var added   = new HashSet<Guid>();

            var rootCandidates = raw
                .Where(p => !p.ParentProfileId.HasValue
                            || p.ParentProfileId.Value == Guid.Empty
                            || !raw.Any(r => r.Id == p.ParentProfileId.Value))
                .ToList();
            rootCandidates.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            foreach (var root in rootCandidates)
            {
                sorted.Add(root);
                added.Add(root.Id);
                AddChildrenRecursive(raw, root.Id, sorted, added, 0);
            }

            foreach (var p in raw)
                if (added.Add(p.Id))
                    sorted.Add(p);

            return sorted;
        }

        private void AddChildrenRecursive(
            ObservableCollection<Profile> source,
            Guid parentId,
            ObservableCollection<Profile> sorted,
            HashSet<Guid> added,
            int depth)
        {
            // Calls deeper than 10 return, so profiles more than eleven levels below a root are
            // left for the trailing loop in GetHierarchySortedProfiles and land at the end in raw
            // order.
            if (depth > 10) return;

            // Compares the nullable ParentProfileId with parentId, so profiles with no parent
            // never match here.
            foreach (var child in source
                         .Where(p => p.ParentProfileId == parentId)
                         .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                         .ToList())
            {
                // A child already placed is skipped together with its subtree on this path, which
                // stops recursion around cycles.
                if (added.Add(child.Id))
                {
                    sorted.Add(child);
                    AddChildrenRecursive(source, child.Id, sorted, added, depth + 1);
                }
            }
        }

        /// <summary>
        /// Flattens _hangers and _profilesByHanger into store DTOs, hangers first and then profiles
        /// in hanger order, and saves both in one ProfileDataCache call. Profiles of a hanger
        /// missing from _hangers are not written. ParentProfileId is set through the initializer so
        /// the hierarchy survives the save.
        /// </summary>
        private void SaveToStore()
        {
            var hangerDtos = new List<HangarControl.Services.ProfileStore.HangerDto>();
            foreach (var h in _hangers)
                hangerDtos.Add(new HangarControl.Services.ProfileStore.HangerDto(h.Id, h.Name, h.SimulatorType, h.IsActive));

            var profileDtos = new List<HangarControl.Services.ProfileStore.ProfileDto>();
            foreach (var h in _hangers)
            {
                if (!_profilesByHanger.TryGetValue(h.Id, out var profs)) continue;
                foreach (var p in profs)
                    profileDtos.Add(new HangarControl.Services.ProfileStore.ProfileDto(p.Id, p.HangerId, p.Name, p.IsActive)
                    {
                        ParentProfileId = p.ParentProfileId
                    });
            }

            ProfileDataCache.Instance.Save(hangerDtos, profileDtos);
        }
    }
}
