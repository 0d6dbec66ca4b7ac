/*
 * Lists hangars, their profiles and the devices attached for the current selection, and builds the
 * right-click menus for those lists, including profile export and import. The constructor binds
 * the lists, hooks the SimConnect, X-Plane and DCS aircraft events, shows any DCS aircraft already
 * known and loads the stored data. Loaded hooks the presence, Stream Deck, OSD and TacPad events
 * and hooks the aircraft events again, removing each one first so it stays attached once; Unloaded
 * detaches them. Import checks the profile's devices against the attached ones and lets the user
 * pair them before anything is written, then refreshes the profile cache and reloads the lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Diagnostics.Services;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.DCS;
using HangarControl.Services.Hardware;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;
using HangarControl.Views.Tools;

namespace HangarControl.Views.ControlBindings
{
    public partial class HangersProfilesView : UserControl
    {
        /// <summary>
        /// Hooked to both ConnectionChanged and OwnerChanged, so the bool is ignored and the badge
        /// is rebuilt from the bridge's current state. BeginInvoke queues the refresh on this
        /// view's dispatcher, and any exception from queuing it is swallowed.
        /// </summary>
        private void OnTacPadLinkChanged(bool _)
        {
            try { Dispatcher.BeginInvoke(new Action(RefreshTacPadBadge)); }
            catch { }
        }

        /// <summary>TacPad badge: shown only while TacPad is live on this PC, so users
        /// see at a glance that the shared TacPad and jet control buttons are active.</summary>
        private void RefreshTacPadBadge()
        {
            // Does nothing while the named badge element is null.
            if (TacPadStatusBadge == null) return;
            var t = Services.TacPad.TacPadBridge.Instance;
            // When disconnected, only the badge is collapsed; its text and tooltip keep their last
            // values until the next connect.
            if (!t.Connected)
            {
                TacPadStatusBadge.Visibility = Visibility.Collapsed;
                return;
            }
            TacPadStatusBadge.Visibility = Visibility.Visible;
            // TacPadHasControls picks which side the shared controls are reported as belonging to.
            TxtTacPadControls.Text = t.TacPadHasControls ? "Shared controls: TacPad" : "Shared controls: your jet";
            var ver = t.TacPadVersion;
            // The version is added only when it is not blank: a version "2.1" gives "TacPad 2.1 is
            // running…", while an empty or whitespace version gives "TacPad is running…".
            TacPadStatusBadge.ToolTip = (string.IsNullOrWhiteSpace(ver) ? "TacPad" : "TacPad " + ver)
                + " is running on this PC. Buttons bound in both apps work TacPad while it has the shared controls, and your jet the rest of the time.";
        }

        /// <summary>
        /// Bound to HangersList in the constructor, so adding or removing hangars here updates the
        /// list directly.
        /// </summary>
        private readonly ObservableCollection<Hanger> _hangers = new ObservableCollection<Hanger>();
        /// <summary>
        /// Profile collections keyed by hangar Id. ExportSelectedProfile finds a profile's hangar
        /// by testing each collection for that same Profile object.
        /// </summary>
        private readonly Dictionary<System.Guid, ObservableCollection<Profile>> _profilesByHanger =
            new Dictionary<System.Guid, ObservableCollection<Profile>>();

        private readonly ProfileStore _store = new ProfileStore();
        private readonly DeviceStore _deviceStore = new DeviceStore();

        /// <summary>
        /// Bound to AttachedDevicesList in the constructor.
        /// </summary>
        private readonly ObservableCollection<DeviceSummary> _attachedDevices =
            new ObservableCollection<DeviceSummary>();

        /// <summary>
        /// Built with its own SettingsStore and ProfileStore, separate from _store, plus the shared
        /// SimConnect service. The profile menu uses it to list the aircraft bound to a profile.
        /// </summary>
        private readonly AircraftBindingService _airBindSvc;
        private SimConnectService.AircraftIdentity? _lastAircraftIdentity;
        private string? _lastAutoSwitchAircraftKey;
        private bool _syncingOsdChecks;
        private int _refreshVersion;
        private bool _suppressProfileSwitchRepoint;
        /// <summary>
        /// Static, so its value is shared by every instance of this view for the life of the
        /// process.
        /// </summary>
        private static bool _noDevicesNoticeShown;

        public HangersProfilesView()
        {
            InitializeComponent();

            // kill native WPF menus on the profile and device lists and build the context menus on right click
            ProfilesList.ContextMenu = null;
            ProfilesList.ContextMenuOpening += ProfilesList_ContextMenuOpening;

            AttachedDevicesList.ContextMenu = null;
            AttachedDevicesList.ContextMenuOpening += AttachedDevicesList_ContextMenuOpening;
            // Walks up the visual tree from the clicked element, stopping at the list itself, and
            // selects the first ListBoxItem it finds. This makes the right-clicked device the
            // selected one before the menu opens. Handled is left false so the right click still
            // goes on to raise ContextMenuOpening.
            AttachedDevicesList.PreviewMouseRightButtonDown += (_, ev) =>
            {
                for (DependencyObject? o = ev.OriginalSource as DependencyObject;
                     o is not null && o != AttachedDevicesList;
                     o = System.Windows.Media.VisualTreeHelper.GetParent(o))
                {
                    if (o is ListBoxItem c) { c.IsSelected = true; ev.Handled = false; break; }
                }
            };

            // aircraft binding service, SimConnect variant
            _airBindSvc = new AircraftBindingService(new SettingsStore(), new ProfileStore(), SimConnectService.Instance);
            // These aircraft handlers are attached here and again in Loaded. Loaded removes each
            // one before adding it, so it stays attached only once.
            SimConnectService.Instance.AircraftIdentityReceived += OnAircraftIdentityForTickerAndSwitch;
            XPlaneService.Instance.AircraftIdentityReceived += OnXPlaneAircraftIdentity;
            DcsControlService.Instance.AircraftChanged += OnDcsAircraftChanged;

            InitializeSimulatorConnection();

            // Show the current aircraft immediately; subscribing alone would leave the
            // ticker on "Waiting for aircraft..." until the aircraft changed.
            var dcsAircraft = DcsControlService.Instance.CurrentAircraft;
            // The current DCS aircraft is shown only when it is non-empty and DCS is configured.
            // Otherwise the ticker starts on the waiting text.
            if (!string.IsNullOrEmpty(dcsAircraft) && ServiceGate.IsDcsConfigured)
                OnDcsAircraftChanged(DcsControlService.Instance, dcsAircraft);
            else
                AircraftTicker.Text = "Waiting for aircraft...";

            RestartTicker();
            // Every size change restarts the ticker, and Loaded restarts it again.
            SizeChanged += (_, _) => RestartTicker();

            // kill native WPF menus; right click on the hangar list gives you import hangar and export hangar options
            HangersList.ContextMenu = null;
            HangersList.ContextMenuOpening += HangersList_ContextMenuOpening;
            // Selects the hangar under the pointer before the menu is built, so "Export Hangar…"
            // appears and acts on the hangar that was right-clicked. Unlike the device list,
            // Handled is not set here.
            HangersList.PreviewMouseRightButtonDown += (_, ev) =>
            {
                for (System.Windows.DependencyObject? o = ev.OriginalSource as System.Windows.DependencyObject;
                     o is not null && o != HangersList;
                     o = System.Windows.Media.VisualTreeHelper.GetParent(o))
                {
                    if (o is System.Windows.Controls.ListBoxItem c) { c.IsSelected = true; break; }
                }
            };

            HangersList.ItemsSource = _hangers;
            ProfilesList.ItemsSource = null; // filtered per hanger
            AttachedDevicesList.ItemsSource = _attachedDevices;

            // Fills the lists once at construction, before Loaded attaches any of the change
            // events.
            LoadFromStore();
            // Loaded can fire more than once, for example when the view is taken out of the tree
            // and put back. Each handler attached here is detached in Unloaded, so repeated load
            // and unload pairs do not pile up handlers.
            Loaded += (_, _) =>
            {
                App.Presence.SnapshotChanged += OnPresenceSnapshotChanged;
                DevicePresenceCache.Instance.DataChanged += OnPresenceCacheChanged;
                DeviceIdentityService.AutoReconnected += OnDevicesAutoReconnected;
                // Runs the presence handler at once with the last snapshot, so the view shows the
                // current devices without waiting for the next change.
                OnPresenceSnapshotChanged(App.Presence.LastSnapshot);
                RestartTicker();
                Services.StreamDeck.StreamDeckPluginService.ServiceStateChanged += OnStreamDeckServiceStateChanged;
                HcVariableOsdWindow.VisibilityChanged += OnOsdVisibilityChanged;
                RefreshOsdAndPopupChecks();
                Services.TacPad.TacPadBridge.Instance.ConnectionChanged += OnTacPadLinkChanged;
                Services.TacPad.TacPadBridge.Instance.OwnerChanged += OnTacPadLinkChanged;
                RefreshTacPadBadge();
                // Removing a handler that is not attached does nothing in C#. Removing before
                // adding therefore leaves exactly one subscription, whether or not the
                // constructor's or an earlier Loaded's subscription is still there.
                SimConnectService.Instance.AircraftIdentityReceived -= OnAircraftIdentityForTickerAndSwitch;
                SimConnectService.Instance.AircraftIdentityReceived += OnAircraftIdentityForTickerAndSwitch;
                XPlaneService.Instance.AircraftIdentityReceived -= OnXPlaneAircraftIdentity;
                XPlaneService.Instance.AircraftIdentityReceived += OnXPlaneAircraftIdentity;
                DcsControlService.Instance.AircraftChanged -= OnDcsAircraftChanged;
                DcsControlService.Instance.AircraftChanged += OnDcsAircraftChanged;
            };
            // Unloaded also removes the aircraft handlers, including those first added in the
            // constructor. The next Loaded adds them back.
            Unloaded += (_, _) =>
            {
                Services.TacPad.TacPadBridge.Instance.ConnectionChanged -= OnTacPadLinkChanged;
                Services.TacPad.TacPadBridge.Instance.OwnerChanged -= OnTacPadLinkChanged;
                Services.StreamDeck.StreamDeckPluginService.ServiceStateChanged -= OnStreamDeckServiceStateChanged;
                HcVariableOsdWindow.VisibilityChanged -= OnOsdVisibilityChanged;
                App.Presence.SnapshotChanged -= OnPresenceSnapshotChanged;
                DevicePresenceCache.Instance.DataChanged -= OnPresenceCacheChanged;
                Services.Hardware.DeviceIdentityService.AutoReconnected -= OnDevicesAutoReconnected;
                SimConnectService.Instance.AircraftIdentityReceived -= OnAircraftIdentityForTickerAndSwitch;
                XPlaneService.Instance.AircraftIdentityReceived -= OnXPlaneAircraftIdentity;
                DcsControlService.Instance.AircraftChanged -= OnDcsAircraftChanged;
            };
            // Refreshes the attached devices whenever visibility flips, both when the view is
            // shown and when it is hidden.
            IsVisibleChanged += (_, _) => RefreshAttachedDevicesForCurrentSelection();
            UpdateServiceButtons();
        }

        /// <summary>
        /// Marking the event handled stops WPF from opening a menu of its own. The menu is rebuilt
        /// on every right click so the Export entry matches the current selection.
        /// </summary>
        private void HangersList_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            e.Handled = true;
            // Closes any menu left open from an earlier right click before a new one replaces it.
            if (HangersList.ContextMenu is { } existing) existing.IsOpen = false;

            var hangerMenu = new System.Windows.Controls.ContextMenu
            {
                SnapsToDevicePixels = true,
                Background = HangarControl.Helpers.ThemePalette.Bg(28, 28, 28),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(64, 64, 64),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(0),
                Template = FlatContextMenuTemplate
            };

            var importItem = new System.Windows.Controls.MenuItem
            {
                Header = "Import Hangar…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            importItem.Click += (_, _) => ImportHangarFromFile();
            hangerMenu.Items.Add(importItem);
            // Export is offered only while a Hanger is selected. Import is always offered.
            if (HangersList.SelectedItem is Hanger)
            {
                var exportItem = new System.Windows.Controls.MenuItem
                {
                    Header = "Export Hangar…",
                    Style = FlatMenuItemStyle,
                    Focusable = false
                };
                exportItem.Click += (_, _) => ExportSelectedHangar();
                hangerMenu.Items.Add(exportItem);
            }

            // The new menu is stored on the list, pointed at it and opened by hand, because the
            // event that would normally open it was cancelled above.
            HangersList.ContextMenu = hangerMenu;
            hangerMenu.PlacementTarget = HangersList;
            hangerMenu.IsOpen = true;
        }

        /// <summary>
        /// Same pattern as the hangar menu: cancel the default, close the old menu, then build and
        /// open a new one.
        /// </summary>
        private void ProfilesList_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            e.Handled = true;
            if (ProfilesList.ContextMenu is { } existing)
                existing.IsOpen = false;

            var menu = BuildProfilesContextMenu();
            ProfilesList.ContextMenu = menu;
            menu.PlacementTarget = ProfilesList;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds the profile menu top to bottom: Import, then aircraft bindings, profile tools,
        /// export and script entries, and finally the parent/child entries. Everything after Import
        /// needs a selected Profile.
        /// </summary>
        private System.Windows.Controls.ContextMenu BuildProfilesContextMenu()
        {
            var menu = new System.Windows.Controls.ContextMenu
            {
                SnapsToDevicePixels = true,
                Background = HangarControl.Helpers.ThemePalette.Bg(28, 28, 28),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(64, 64, 64),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(0),
                Template = FlatContextMenuTemplate
            };

            var importItem = new System.Windows.Controls.MenuItem
            {
                Header = "Import Profile…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            importItem.Click += (_, _) => ImportProfileFromFile();
            menu.Items.Add(importItem);

            var sel = ProfilesList.SelectedItem;
            // With nothing selected, or a non-Profile item, the menu holds only "Import Profile…".
            if (sel is not Profile selected) return menu;

            menu.Items.Add(new System.Windows.Controls.Separator());

            // Each binding is a (containerRel, title) pair. The title goes into the header, and
            // containerRel is stored in Tag for ClearSpecificBinding_Click to read.
            var bindings = _airBindSvc.ListBindingsForProfile(selected.Id);
            // With no bindings, a disabled line stands in for the clear entries, and no "Clear
            // all" entry is added.
            if (bindings.Count == 0)
            {
                menu.Items.Add(new System.Windows.Controls.MenuItem
                {
                    Header = "No aircraft are currently bound",
                    IsEnabled = false,
                    Style = FlatMenuItemStyle,
                    Focusable = false
                });
            }
            else
            {
                foreach (var (containerRel, title) in bindings)
                {
                    var rel = containerRel;
                    var favMenuItem = new System.Windows.Controls.MenuItem
                    {
                        Header = $"Clear {title} from this profile",
                        Tag = rel,
                        Style = FlatMenuItemStyle,
                        Focusable = false
                    };
                    favMenuItem.Click += ClearSpecificBinding_Click;
                    menu.Items.Add(favMenuItem);
                }
                menu.Items.Add(new System.Windows.Controls.Separator());
                var clearAll = new System.Windows.Controls.MenuItem
                {
                    Header = "Clear all aircraft from this profile",
                    Style = FlatMenuItemStyle,
                    Focusable = false
                };
                clearAll.Click += ClearAllAircraftBindings_Click;
                menu.Items.Add(clearAll);
            }

            menu.Items.Add(new System.Windows.Controls.Separator());

            var midiItem = new System.Windows.Controls.MenuItem
            {
                Header = "MIDI Learn / Bindings…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            midiItem.Click += (_, _) =>
            {
                // The tool handlers read ProfilesList.SelectedItem again when clicked and do
                // nothing if it is no longer a Profile. The parent/child entries below instead act
                // on the profile captured when the menu was built.
                if (!(ProfilesList.SelectedItem is Profile pr)) return; var owner = Window.GetWindow(this);
                // MIDI Learn opens as a modal dialog owned by this view's window.
                new HangarControl.Views.Midi.MidiLearnWindow(pr.Id) { Owner = owner }.ShowDialog();
            };
            menu.Items.Add(midiItem);

            var netItem = new System.Windows.Controls.MenuItem
            {
                Header = "Profile Network Messages…",
                Style = FlatMenuItemStyle,
                Focusable = false,
                ToolTip = "Send UDP or TCP messages when this profile becomes active (for example to switch Stream Deck profiles in Deck Director)"
            };
            netItem.Click += (_, _) =>
            {
                if (!(ProfilesList.SelectedItem is Profile pr)) return;
                var owner = Window.GetWindow(this);
                ProfileNetworkMessagesDialog.ShowFor(owner, pr.Id, pr.Name);
            };
            menu.Items.Add(netItem);

            var tpItem = new System.Windows.Controls.MenuItem
            {
                Header = "TouchPanel Designer…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            tpItem.Click += (_, _) =>
            {
                if (!(ProfilesList.SelectedItem is Profile pr)) return; var owner = Window.GetWindow(this);
                var win = new HangarControl.Services.TouchPanel.TouchPanelConfigView(pr.Id);
                // If setting the owner throws, the application's main window is used as the owner
                // instead.
                try { win.Owner = owner; } catch { win.Owner = System.Windows.Application.Current.MainWindow; }
                // The designer opens without blocking. When it closes, the attached-device list is
                // refreshed through the dispatcher, so edits made there show up here.
                win.Closed += (_, __) => Dispatcher.BeginInvoke(new Action(() => { RefreshAttachedDevicesForCurrentSelection(); }));
                win.Show();
            };
            menu.Items.Add(tpItem);

            menu.Items.Add(new System.Windows.Controls.Separator()); var exportItem = new System.Windows.Controls.MenuItem
            {
                Header = "Export Profile…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            exportItem.Click += (_, _) => ExportSelectedProfile();
            menu.Items.Add(exportItem);

            var bindListItem = new System.Windows.Controls.MenuItem
            {
                Header = "List Bindings…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            bindListItem.Click += (_, _) =>
            {
                if (!(ProfilesList.SelectedItem is Profile pr)) return;
                var owner = Window.GetWindow(this);
                // The bindings list opens without blocking, so several can be open at once.
                new BindingListWindow(pr.Id, pr.Name, false) { Owner = owner }.Show();
            };
            menu.Items.Add(bindListItem);

            var kneeItem = new System.Windows.Controls.MenuItem
            {
                Header = "Export Kneeboard…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            kneeItem.Click += (_, _) =>
            {
                if (!(ProfilesList.SelectedItem is Profile pr)) return;
                new KneeboardExportWindow(pr.Id, pr.Name) { Owner = Window.GetWindow(this) }.ShowDialog();
            };
            menu.Items.Add(kneeItem);

            var importScriptItem = new System.Windows.Controls.MenuItem
            {
                Header = "Import Script…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            importScriptItem.Click += (_, _) => OpenImportScript();
            menu.Items.Add(importScriptItem);

            var bindingScriptGuideItem = new System.Windows.Controls.MenuItem
            {
                Header = "Export Binding Script Guide…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            // The async handler awaits the guide export, so the work continues after the click
            // handler has returned.
            bindingScriptGuideItem.Click += async (_, _) => await ExportBindingScriptGuideAsync();
            menu.Items.Add(bindingScriptGuideItem);

            menu.Items.Add(new System.Windows.Controls.Separator());

            var inheritance = ProfileInheritanceService.Instance;
            // A profile counts as a child only when ParentProfileId has a value that is not
            // Guid.Empty. An empty Guid is treated as having no parent.
            var isChild = selected.ParentProfileId.HasValue && selected.ParentProfileId.Value != System.Guid.Empty;
            var hasChildren = inheritance.HasChildren(selected.Id);

            // A profile without a parent is offered "Set Parent Profile…". A child is offered
            // "Remove Parent (name)" instead, where the name falls back to "Unknown" if the
            // parent's name cannot be found.
            if (!isChild)
            {
                var setParentItem = new System.Windows.Controls.MenuItem
                {
                    Header = "Set Parent Profile…",
                    Style = FlatMenuItemStyle,
                    Focusable = false
                };
                setParentItem.Click += (_, _) => SetParentProfile(selected);
                menu.Items.Add(setParentItem);
            }
            else
            {
                var parentName = inheritance.GetParentName(selected.Id) ?? "Unknown";
                var removeParentItem = new System.Windows.Controls.MenuItem
                {
                    Header = "Remove Parent (" + parentName + ")",
                    Style = FlatMenuItemStyle,
                    Focusable = false
                };
                removeParentItem.Click += (_, _) => RemoveParentProfile(selected);
                menu.Items.Add(removeParentItem);
            }

            // "Create Child Profile…" is offered whether or not the profile is already a child.
            var createChildItem = new System.Windows.Controls.MenuItem
            {
                Header = "Create Child Profile…",
                Style = FlatMenuItemStyle,
                Focusable = false
            };
            createChildItem.Click += (_, _) => CreateChildProfile(selected);
            menu.Items.Add(createChildItem);

            if (hasChildren)
            {
                var children = inheritance.GetChildProfiles(selected.Id);
                // Builds the names from the second tuple item. For example, children named "A10
                // Day" and "A10 Night" give the disabled line "Children: A10 Day, A10 Night".
                var childNames = string.Join(", ", children.Select(c => c.Item2));
                menu.Items.Add(new System.Windows.Controls.MenuItem
                {
                    Header = "Children: " + childNames,
                    IsEnabled = false,
                    Style = FlatMenuItemStyle,
                    Focusable = false
                });
            }
            return menu;
        }

        private void ExportSelectedProfile()
        {
            if (!(ProfilesList.SelectedItem is Profile selected)) return;

            // Finds the hangar whose profile collection holds this exact Profile object. If no
            // hangar matches, the name falls back to "Unknown" and the simulator type to "msfs".
            var hanger = _hangers.FirstOrDefault(h => _profilesByHanger.ContainsKey(h.Id) && _profilesByHanger[h.Id].Contains(selected));
            var hangerName = hanger?.Name ?? "Unknown";
            var simType = hanger?.SimulatorType ?? "msfs";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Profile",
                FileName = ProfileExportService.SuggestedProfileFileName(selected.Name),
                Filter = "HangarControl Profile (*.hcprofile)|*.hcprofile",
                DefaultExt = ".hcprofile"
            };

            // ShowDialog returns bool?; only true (Save) goes ahead, while false or null (Cancel
            // or close) returns.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                // The wait cursor is cleared right after the export succeeds, and again in the
                // catch, so it is not left on while a message box is shown.
                Mouse.OverrideCursor = Cursors.Wait;
                var svc = new ProfileExportService();
                svc.ExportProfile(selected.Id, selected.Name, hangerName, simType, dlg.FileName);
                Mouse.OverrideCursor = null;

                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    $"Profile '{selected.Name}' exported successfully.\n\n{dlg.FileName}",
                    "Export Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                // Failures are logged with only the message text, and the same message is shown to
                // the user.
                HcLog.Trace(nameof(HangersProfilesView), $"[ProfileExport] Failed to export profile: {ex.Message}");
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    $"Export failed:\n\n{ex.Message}",
                    "Export Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ImportProfileFromFile()
        {
            // The imported profile always goes into the selected hangar, so import stops with a
            // notice when no hangar is selected.
            if (!(HangersList.SelectedItem is Hanger targetHanger))
            {
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "Select a hangar first.",
                    "No Hangar Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Profile",
                Filter = "HangarControl Profile (*.hcprofile)|*.hcprofile",
                DefaultExt = ".hcprofile"
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                var svc = new ProfileExportService();

                // match the devices the profile needs against attached ones and let the user pair them before anything gets written
                var deviceMatches = PairDevicesOrCancel(svc, dlg.FileName);
                // Null means the user cancelled pairing. Nothing has been written at this point.
                if (deviceMatches == null) return;

                Mouse.OverrideCursor = Cursors.Wait;
                // Passes the list returned by pairing to the import.
                var result = svc.ImportProfile(dlg.FileName, targetHanger.Id, targetHanger.Name, deviceMatches);
                Mouse.OverrideCursor = null;

                if (result.Success)
                {
                    // On success, the shared profile cache is refreshed before the lists are
                    // reloaded.
                    ProfileDataCache.Instance.Refresh();
                    LoadFromStore();

                    var msg = $"Profile '{result.ProfileName}' imported successfully.\n";
                    // Details and warnings are each added only when non-empty, one per line with a
                    // two-space indent. For example, Details ["Bindings", "OSD"] adds "Restored:",
                    // then "  Bindings" and "  OSD" on their own lines.
                    if (result.Details.Count > 0)
                        msg += $"\nRestored:\n  {string.Join("\n  ", result.Details)}";
                    if (result.Warnings.Count > 0)
                        msg += $"\n\nWarnings:\n  {string.Join("\n  ", result.Warnings)}";

                    CustomMessageBox.Show(
                        Window.GetWindow(this),
                        msg,
                        "Import Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // On failure the warnings follow the headline without indenting, and no
                    // details are shown.
                    var msg = "Import failed.";
                    if (result.Warnings.Count > 0)
                        msg += $"\n\n{string.Join("\n", result.Warnings)}";

                    CustomMessageBox.Show(Window.GetWindow(this), msg, "Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // The catch also receives exceptions thrown while planning the device matches. The
                // cursor is cleared here because the wait cursor may still be on if ImportProfile
                // threw.
                Mouse.OverrideCursor = null;
                HcLog.Trace(nameof(HangersProfilesView), $"[ProfileImport] Failed: {ex.Message}");
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    $"Import failed:\n\n{ex.Message}",
                    "Import Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>Plan the device matches for the profile and, if any need pairing, ask the user. Returns null when the import should be cancelled.</summary>
        private List<ProfileImportMatcher.DeviceMatch>? PairDevicesOrCancel(ProfileExportService svc, string path)
        {
            // The finally clears the wait cursor even when PlanDeviceMatches throws. The exception
            // itself is passed on to the caller's catch.
            List<ProfileImportMatcher.DeviceMatch> matches;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                matches = svc.PlanDeviceMatches(path);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // When NothingToPair reports that no match needs pairing, no dialog is shown and the
            // plan is returned as it is.
            if (DeviceMatchDialog.NothingToPair(matches))
                return matches;

            var dlg = new DeviceMatchDialog(matches, null) { Owner = Window.GetWindow(this) };
            // OK returns the same list object that was handed to the dialog. Cancel or closing the
            // dialog (false or null) returns null.
            return dlg.ShowDialog() == true ? matches : null;
        }
    }
}
