using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.Voice;
using HangarControl.Services.TouchPanel;
using HangarControl.Services.DCS;
using HangarControl.Services.ControlBindings;
namespace HangarControl.Views.ControlBindings
{
    public partial class HangersProfilesView : UserControl
    {
        // -------------------------------------------------
        // EXPORT TOOLS

        private async Task ExportBindingScriptGuideAsync()
        {
            Window owner = Window.GetWindow(this);

            // Guide with copy-paste pieces for the profile selected on the left.
            // A profile's controllers are its own to deal with, so we take the
            // selected profile. Nothing selected, nothing to write about.
            if (!(ProfilesList.SelectedItem is Profile p))
            {
                CustomMessageBox.Show(owner,
                    "Select a profile first.",
                    "HangarControl", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Scanning the profile's files and asking the sim for its
            // names can take a few seconds: show the busy cursor while.
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            string markdown;
            try
            {
                var ctx = await Task.Run(() => BindingScriptService.ScanProfile(p.Id));
                BindingScriptService.AircraftNames names = null;
                BindingScriptService.ExtraList extra = BindingScriptService.ExtraList.None;
                string dcsAircraft = null;
                if (ctx.Sim == "dcs")
                {
                    // If the current aircraft cannot be read, the guide is written without the DCS
                    // list.
                    try { dcsAircraft = DcsControlService.Instance.CurrentAircraft; }
                    catch { }
                    if (!string.IsNullOrWhiteSpace(dcsAircraft))
                        extra = BindingScriptService.ExtraList.Dcs;
                }
                else if (ctx.Sim == "msfs")
                {
                    names = await Task.Run(() => BindingScriptService.PullAircraftNamesAsync());
                    // A result with neither LVars nor BEvents is treated as having no names.
                    if (names != null && !names.HasLVars && !names.HasBEvents)
                        names = null;
                }
                markdown = await Task.Run(() => BindingScriptService.BuildGuide(ctx, names, extra, dcsAircraft));
            }
            catch (Exception ex)
            {
                // Restored before the message box so the box does not show the wait cursor. The
                // finally block restores it again with no effect.
                Mouse.OverrideCursor = oldCursor;
                CustomMessageBox.Show(owner,
                    "The guide could not be made.\n\n" + ex.Message,
                    "Export Binding Script Guide",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = oldCursor;
            }

            // Suggest the profile's own name as the file name.
            string safeName = new string(p.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Binding Script Guide",
                Filter = "Markdown (*.md)|*.md|Text (*.txt)|*.txt",
                DefaultExt = ".md",
                FileName = (safeName.Length > 0 ? safeName : "Profile") + " Binding Script Guide.md"
            };
            // On cancel the built guide is dropped and nothing is written.
            if (dlg.ShowDialog(owner) != true) return;

            try
            {
                // UTF-8 without a byte-order mark.
                File.WriteAllText(dlg.FileName, markdown, new UTF8Encoding(false));
                CustomMessageBox.Show(owner,
                    "Saved. It has the binding script format and this profile's controllers. Open the finished script with Import Script.",
                    "Export Binding Script Guide", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(owner,
                    "The guide could not be saved.\n\n" + ex.Message,
                    "Export Binding Script Guide",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void BtnChooseDevices_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);

            if (!(HangersList.SelectedItem is Hanger hanger))
            {
                CustomMessageBox.Show(owner,
                    "Select a hanger first.",
                    "HangarControl", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!(ProfilesList.SelectedItem is Profile profile))
            {
                MessageBox.Show(owner, "Select a profile first.", "HangarControl", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Navigation happens only inside MainWindow. Anywhere else the click does nothing.
            if (Window.GetWindow(this) is MainWindow mw)
            {
                // Pass hangerId so the page can assign devices directly to the hanger afterwards.
                mw.NavigateTo(new ChooseDevicesView(profile.Id, profile.Name, hanger.Id));
            }
        }

        private void RefreshAttachedDevicesForCurrentSelection()
        {
            if (!(ProfilesList.SelectedItem is Profile profile))
            {
                Interlocked.Increment(ref _refreshVersion);
                _attachedDevices.Clear();
                return;
            }

            var profileId = profile.Id;
            // Each refresh takes a new number. The background task and the UI callback drop their
            // work once a newer refresh has started, so only the latest selection fills the list,
            // even when quick clicks finish out of order.
            var version = Interlocked.Increment(ref _refreshVersion);
            // Whole refresh (device load, presence, touch panels): the candidate-list build
            // happens off-thread with only the final ObservableCollection swap on the UI thread.
            var _swRefresh = Stopwatch.StartNew();

            _ = Task.Run(() =>
            {
                // Checked again before the costly build, after it, and on the UI thread right
                // before the swap, so a stale result never replaces a newer one.
                if (version != _refreshVersion) return;

                // Off-thread: compute the candidate rows + presence flags and the touch-panel rows,
                // so the UI thread only does the final ObservableCollection swap.
                var rows = BuildDeviceList(profileId);
                if (version != _refreshVersion) return;

                _ = Dispatcher.BeginInvoke(() =>
                {
                    if (version != _refreshVersion) return;

                    _attachedDevices.Clear();
                    foreach (var d in rows) _attachedDevices.Add(d);
                    // Runs after the swap because it reads _attachedDevices, which now holds this
                    // profile's rows.
                    CheckNoDevicesDetected(profileId);
                    _swRefresh.Stop();
                    // The time covers the whole path from the request to the filled list,
                    // including the wait for the dispatcher.
                    HcLog.Trace("HangersProfilesView", $"[PERF] REFRESH-TOTAL: requested -> populated {_swRefresh.ElapsedMilliseconds} ms");
                });
            });
        }

        /// <summary>
        /// Hardware means anything but the voice device and the touch-panel rows, which
        /// BuildDeviceList names with a "TouchPanel" prefix. A real device whose name starts with
        /// that word is left out too.
        /// </summary>
        private static bool IsHardwareRow(DeviceSummary ds)
            => ds.Id != VoiceRuntime.DeviceGuid
            && !ds.Name.StartsWith("TouchPanel", StringComparison.OrdinalIgnoreCase);

        private void CheckNoDevicesDetected(Guid profileId)
        {
            if (_noDevicesNoticeShown) return;

            // A single missing device doesn't prove an outage. The message is reserved for the case
            // where hardware rows exist but none of them is present at all.
            var hardware = _attachedDevices.Where(IsHardwareRow).ToList();
            // No notice when the profile has no hardware rows or when at least one of them is
            // present.
            if (hardware.Count == 0 || hardware.Any(d => d.IsPresent))
                return;

            // Delayed one-shot: decide on the final stable state (recomputing presence off the UI thread),
            // so an entry that is actually plugged in doesn't trigger the "No Devices Detected" notice.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                // Stopped on its first tick, so each timer fires only once.
                timer.Stop();
                if (_noDevicesNoticeShown) return;
                // Still the same profile selected? Otherwise this belongs to an outdated view.
                if (!(ProfilesList.SelectedItem is Profile current) || current.Id != profileId) return;
                // The rows are copied on the UI thread, because the background task must not read
                // the bound collection.
                var rows = _attachedDevices.Where(IsHardwareRow).ToList();
                if (rows.Count == 0) return;

                // Presence recomputed on this final state, off the UI thread.
                _ = Task.Run(() =>
                {
                    try
                    {
                        var saved = _deviceStore.Load(profileId);
                        // A fresh snapshot, so presence reflects the state after the 3-second wait
                        // and not the earlier probe.
                        var snap = new PresenceSnapshot();
                        var present = rows.Select(d =>
                        {
                            // The stored DisplayName is used for the probe, as in BuildDeviceList.
                            // The row's Name may be the friendly name with the VID/PID suffix
                            // removed, so it may not match.
                            var dto = saved.FirstOrDefault(x => x.Id == d.Id);
                            return (d, now: IsDevicePresent(d.Id, dto?.DisplayName ?? d.Name, snap));
                        }).ToList();

                        _ = Dispatcher.BeginInvoke(() =>
                        {
                            // Apply the recomputed present state first - even on the early-exit paths below (a device
                            // that is actually still there must not keep its stale "not detected" mark).
                            foreach (var (d, now) in present) d.IsPresent = now;

                            // Checked again here because another timer may have shown the notice
                            // while this probe was running.
                            if (_noDevicesNoticeShown || present.Any(x => x.now)) return;
                            if (!(ProfilesList.SelectedItem is Profile again) || again.Id != profileId) return;

                            // Set before the box opens. The shown code never resets it, so the
                            // notice appears at most once for this view.
                            _noDevicesNoticeShown = true;
                            App.Logger?.LogVerbose("HangersProfilesView", "HPV-NODEV-001",
                                $"None of the {rows.Count} devices in this profile are detected");

                            CustomMessageBox.Show(Window.GetWindow(this),
                                "None of the devices in this profile are detected right now.\n\n" +
                                "Check that they are plugged in and powered on, including any powered USB hub. They will show up on their own once Windows sees them, no restart needed.",
                                "No Devices Detected",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        });
                    }
                    catch { }
                });
            };
            timer.Start();
        }

        // Candidate list + presence computed off the UI thread, so
        // RefreshDevicePresenceStates stays a pure display op. The presence probe is batched once per profile.
        private List<DeviceSummary> BuildDeviceList(Guid profileId)
        {
            var list = new List<DeviceSummary>();

            // Probe once per profile refresh.
            var snap = new PresenceSnapshot();

            // Devices assigned to this profile
            var _swLoad = Stopwatch.StartNew();
            var devices = DeviceConfigCache.Instance.GetDevices(profileId);
            _swLoad.Stop();
            HcLog.Trace("HangersProfilesView", $"[PERF] BDL-GETDEV: {_swLoad.ElapsedMilliseconds} ms, {devices.Count} devices");

            var _swLoop = Stopwatch.StartNew();
            // Only active devices are listed. They are sorted case-insensitively by the name that
            // is shown, and a friendly name that is not blank wins over DisplayName.
            foreach (var d in devices.Where(x => x.IsActive).OrderBy(x => string.IsNullOrWhiteSpace(x.FriendlyName) ? x.DisplayName : x.FriendlyName, StringComparer.OrdinalIgnoreCase))
            {
                var name = string.IsNullOrWhiteSpace(d.FriendlyName) ? d.DisplayName : d.FriendlyName;
                // Removes a trailing VID/PID tag, e.g. "Throttle (VID:1234 PID:ABCD)" becomes
                // "Throttle". A null name becomes an empty string.
                var cleanName = Regex.Replace(name ?? "", @"\s*\(VID:[0-9A-Fa-f]+\s+PID:[0-9A-Fa-f]+\)\s*$", "").Trim();

                var ds = new DeviceSummary { Id = d.Id, Name = cleanName };
                // Presence is probed with DisplayName, not the cleaned display text.
                ds.IsPresent = IsDevicePresent(d.Id, d.DisplayName, snap);
                list.Add(ds);
            }
            _swLoop.Stop();
            HcLog.Trace("HangersProfilesView", $"[PERF] BDL-LOOP: {_swLoop.ElapsedMilliseconds} ms");

            // Touch Panels and Groups
            var _swTouchPanel = Stopwatch.StartNew();
            {
                var groupRefs = TouchPanelStore.LoadProfileGroupRefs(profileId);

                // Load all groups
                var allGroups = TouchPanelStore.LoadAllGroups();

                // Group entries
                foreach (var gid in groupRefs)
                {
                    // Group ids with no matching group are skipped without a row.
                    var grp = allGroups.FirstOrDefault(g => g.Id == gid);
                    if (grp != null)
                    {
                        // The "TouchPanel Group:" prefix is what keeps this row out of the
                        // hardware check.
                        var ds = new DeviceSummary { Id = gid, Name = $"TouchPanel Group: {grp.Name} ({grp.PanelIds.Count} panels)" };
                        ds.IsPresent = IsDevicePresent(gid, ds.Name, snap);
                        list.Add(ds);
                    }
                }

                // Individual panels are normally referenced via groups (see Choose Devices save logic).
                // If a profile references a panel directly, add it too — but only once.
                try
                {
                    // Panels owned by a referenced group are collected so they are not listed a
                    // second time as separate panels.
                    var groupOwnedPanelIds = new HashSet<Guid>();
                    foreach (var gid in groupRefs)
                    {
                        var grp = allGroups.FirstOrDefault(g => g.Id == gid);
                        if (grp != null)
                        {
                            foreach (var pid in grp.PanelIds) groupOwnedPanelIds.Add(pid);
                        }
                    }

                    var panels = TouchPanelStore.LoadPanelsForProfile(profileId);
                    foreach (var pcfg in panels.Where(c => !groupOwnedPanelIds.Contains(c.Id)))
                    {
                        // Panels are network endpoints; availability follows the touch-panel runtime.
                        list.Add(new DeviceSummary { Id = pcfg.Id, Name = "TouchPanel: " + pcfg.Name, IsPresent = TouchPanelRuntime.Instance.IsRunning });
                    }
                }
                catch { /* ignore */ }
            }
            _swTouchPanel.Stop();
            HcLog.Trace("HangersProfilesView", $"[PERF] BDL-TOUCHPANEL: {_swTouchPanel.ElapsedMilliseconds} ms");

            return list;
        }

        private HashSet<Guid> EnumGuids(Func<IEnumerable<string>> ids)
        {
            var set = new HashSet<Guid>();
            try
            {
                // Any failure while enumerating or converting stops the loop. The ids collected so
                // far are returned, or an empty set if the failure comes first.
                foreach (var s in ids())
                    set.Add(GenerateGuidFromString(s));
            }
            catch { }
            return set;
        }

    }
}
