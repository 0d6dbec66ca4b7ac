/*
 * Rebuilds the view's hangar and profile collections from the shared profile cache, then selects
 * the active hanger and profile and refreshes the attached-device list. It builds the
 * attached-devices context menu in code each time it opens, choosing items from the selected
 * device's name and the selected profile. For MIDI inputs that have more than one device
 * definition, it offers a mode picker that saves the chosen mode per profile. It also matches live
 * MIDI inputs to list entries through a deterministic string-to-Guid hash. DCS and X-Plane
 * aircraft events are converted into the SimConnect identity shape and passed to one shared
 * handler.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HangarControl.Services.Caching;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Diagnostics.Services;
using HangarControl.Helpers;
using HangarControl.Models;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;

namespace HangarControl.Views.ControlBindings
{
    public partial class HangersProfilesView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Both collections are cleared before they are refilled, so calling this again replaces
        /// their contents instead of appending to them.
        /// </summary>
        private void LoadFromStore()
        {
            // Hangers and profiles are read from the cache into one ProfileStore.Data value, and
            // everything below works from that value.
            var data = new ProfileStore.Data(ProfileDataCache.Instance.GetHangers(), ProfileDataCache.Instance.GetProfiles());

            _hangers.Clear();
            _profilesByHanger.Clear();

            foreach (var h in data.Hangers)
            {
                // Each cached hanger is copied field by field into a new Hanger, so the list holds
                // its own objects rather than the cache's entries.
                var hanger = new Hanger
                {
                    Id = h.Id,
                    Name = h.Name,
                    SimulatorType = h.SimulatorType,
                    IsActive = h.IsActive
                };
                _hangers.Add(hanger);
                // Every hanger gets an empty profile list even if it has no profiles, so later
                // lookups by hanger id always find an entry.
                _profilesByHanger[hanger.Id] = new ObservableCollection<Profile>();
            }

            foreach (var p in data.Profiles)
            {
                // A profile whose HangerId matches no loaded hanger still gets a list under that
                // id. It is kept, but no hanger selection reaches it.
                if (!_profilesByHanger.TryGetValue(p.HangerId, out var list))
                {
                    list = new ObservableCollection<Profile>();
                    _profilesByHanger[p.HangerId] = list;
                }
                list.Add(new Profile
                {
                    Id = p.Id,
                    HangerId = p.HangerId,
                    Name = p.Name,
                    IsActive = p.IsActive,
                    ParentProfileId = p.ParentProfileId
                });
            }

            // Select active hanger + profile (safe)
            var hangerToSelect = _hangers.FirstOrDefault(h => h.IsActive) ?? _hangers.FirstOrDefault();
            // With zero hangers nothing is selected, but the device list is still refreshed at the
            // end.
            if (hangerToSelect != null)
            {
                HangersList.SelectedItem = hangerToSelect;

                // The active profile is chosen, or else the first one. For example, [A, B(active)]
                // selects B, and [A, B] with neither active selects A. An empty list leaves the
                // profile selection untouched.
                if (_profilesByHanger.TryGetValue(hangerToSelect.Id, out var profiles) && profiles.Count > 0)
                {
                    var profileToSelect = profiles.FirstOrDefault(p => p.IsActive) ?? profiles[0];
                    ProfilesList.SelectedItem = profileToSelect;

                    // Ensure the runtime snapshot has the correct active profile on startup
                    if (GlobalInputRuntime.Instance.IsRunning)
                        GlobalInputRuntime.Instance.SetActiveProfile(profileToSelect.Id);
                }
            }

            // Runs whether or not anything was selected, so the device list always matches the
            // current selection.
            RefreshAttachedDevicesForCurrentSelection();
        }

        // ================================================================
        //  HELPER — inline input dialog
        //  Spawns TextPromptDialog with the given prompt text and
        //  optional pre-fill. Returns null on Cancel.
        // ================================================================
        private static string? Prompt(System.Windows.Window? owner, string prompt, string defaultText = "")
        {
            var dlg = new TextPromptDialog
            {
                Owner = owner,
                Prompt = prompt,
                InputText = defaultText
            };
            // Returns InputText only when ShowDialog returns true. A false or null result gives
            // null, and confirming with an empty box gives an empty string.
            return dlg.ShowDialog() == true ? dlg.InputText : null;
        }

        private void AttachedDevicesList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true; // prevent dual-menu (ControlTemplate.ContextMenu + XAML ContextMenu)
            // A new menu is built on every opening, so item headers and visibility reflect the
            // selection and stored settings at this moment.
            var menu = new ContextMenu
            {
                SnapsToDevicePixels = true,
                Background = ThemePalette.Bg(28, 28, 28),
                BorderBrush = ThemePalette.Line(64, 64, 64),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                Template = FlatContextMenuTemplate
            };

            // Configure, Reconnect and Remove appear for every opening, even when no device is
            // selected.
            var cfgItem = new MenuItem { Header = "Configure Device", Style = FlatMenuItemStyle, Focusable = false };
            cfgItem.Click += ConfigureDevice_Click;
            menu.Items.Add(cfgItem);

            menu.Items.Add(new Separator());

            var selectedDev = AttachedDevicesList.SelectedItem as DeviceSummary;
            // Replace is offered only when a device is selected and its name does not start with
            // "TouchPanel" (case-insensitive).
            if (selectedDev != null
                && !selectedDev.Name.StartsWith("TouchPanel", StringComparison.OrdinalIgnoreCase))
            {
                var replaceItem = new MenuItem { Header = "Replace Device…", Style = FlatMenuItemStyle, Focusable = false };
                replaceItem.Click += ReplaceDevice_Click;
                menu.Items.Add(replaceItem);
            }
            var reconnectItem = new MenuItem { Header = "Reconnect Missing Devices…", Style = FlatMenuItemStyle, Focusable = false };
            reconnectItem.Click += ReconnectMissingDevices_Click;
            menu.Items.Add(reconnectItem);

            var removeItem = new MenuItem { Header = "Remove from Profile", Style = FlatMenuItemStyle, Focusable = false };
            removeItem.Click += RemoveDevice_Click;
            menu.Items.Add(removeItem);

            HcLog.Trace("HangersProfilesView", $"[MIDI-CTX] Profile: {ProfilesList.SelectedItem}, Device: {AttachedDevicesList.SelectedItem}, DeviceType: {AttachedDevicesList.SelectedItem?.GetType().Name}");

            // ── Touch Panel Group context menu ────────────────────────
            var selGrpItem = AttachedDevicesList.SelectedItem as DeviceSummary;
            // Group entries are those whose name contains "TouchPanel Group:" while a profile is
            // selected. Such names also contain "Group:", so the per-panel block below skips them.
            if (selGrpItem != null
                && selGrpItem.Name.Contains("TouchPanel Group:", StringComparison.OrdinalIgnoreCase)
                && ProfilesList.SelectedItem is Profile grpProfile)
            {
                menu.Items.Add(new Separator());
                var detachItem = new MenuItem { Header = "     Detach Group from Profile", Style = FlatMenuItemStyle, Focusable = false };
                // The handler captures the profile and group as they were when the menu opened, so
                // a click detaches that pair even if the selection changes before the click.
                detachItem.Click += (_, __) =>
                {
                    Services.TouchPanel.TouchPanelStore.DetachGroupFromProfile(grpProfile.Id, selGrpItem.Id);
                    RefreshAttachedDevicesForCurrentSelection();
                };
                menu.Items.Add(detachItem);
            }

            // ── Touch Panel context menu items ────────────────────────
            var selTpItem = AttachedDevicesList.SelectedItem as DeviceSummary;
            // Per-panel items need a name that starts with "TouchPanel", does not contain
            // "Group:", and a selected profile.
            if (selTpItem != null 
                && selTpItem.Name.StartsWith("TouchPanel", StringComparison.OrdinalIgnoreCase)
                && !selTpItem.Name.Contains("Group:", StringComparison.OrdinalIgnoreCase)
                && ProfilesList.SelectedItem is Profile tpProfile)
            {
                menu.Items.Add(new Separator());
                var panels = Services.TouchPanel.TouchPanelStore.LoadPanelsForProfile(tpProfile.Id);
                // The first stored panel whose Name appears anywhere in the device name wins,
                // ignoring case. For example, with configs "Main" then "Main 2" and the device
                // "TouchPanel Main 2", "Main" is picked because it comes first.
                var tpConfig = panels.FirstOrDefault(c =>
                    selTpItem.Name.Contains(c.Name, StringComparison.OrdinalIgnoreCase));
                // If no config matches, only the separator is added for this block.
                if (tpConfig != null)
                {
                    // Headers carry the state as text: a check mark for on, leading spaces for
                    // off. The text is fixed when the menu is built and changes only on the next
                    // opening.
                    var autoOpenItem = new MenuItem
                    {
                        Header = tpConfig.AutoOpenBrowser ? "✔  Auto Open Browser" : "     Auto Open Browser",
                        Style = FlatMenuItemStyle,
                        Focusable = false
                    };
                    autoOpenItem.Click += (_, __) =>
                    {
                        // Flips the flag on the captured config and saves it. Nothing is pushed to
                        // the running panel here.
                        tpConfig.AutoOpenBrowser = !tpConfig.AutoOpenBrowser;
                        Services.TouchPanel.TouchPanelStore.SaveGlobal(tpConfig);
                    };
                    menu.Items.Add(autoOpenItem);

                    var openNowItem = new MenuItem { Header = "     Open in Browser Now", Style = FlatMenuItemStyle, Focusable = false };
                    openNowItem.Click += (_, __) =>
                    {
                        // Marks the panel enabled and saves it before asking the runtime to start
                        // it, then waits 500 ms before opening the browser.
                        tpConfig.Enabled = true;
                        Services.TouchPanel.TouchPanelStore.SaveGlobal(tpConfig);
                        // Give the panel server a moment to start before opening the browser.
                        Services.TouchPanel.TouchPanelRuntime.Instance.EnsurePanelRunning(tpConfig);
                        Thread.Sleep(500);
                        try
                        {
                            Process.Start(new ProcessStartInfo($"http://localhost:{tpConfig.Port}") { UseShellExecute = true });
                        }
                        catch { }
                    };
                    menu.Items.Add(openNowItem);

                    var autoLocalItem = new MenuItem
                    {
                        Header = tpConfig.AutoOpenLocalWindow ? "✔  Auto Open Local Window" : "     Auto Open Local Window",
                        Style = FlatMenuItemStyle,
                        Focusable = false
                    };
                    autoLocalItem.Click += (_, __) =>
                    {
                        // Saves the toggled local-window flag. Like the browser toggle, it takes
                        // effect through the stored config.
                        tpConfig.AutoOpenLocalWindow = !tpConfig.AutoOpenLocalWindow;
                        Services.TouchPanel.TouchPanelStore.SaveGlobal(tpConfig);
                    };
                    menu.Items.Add(autoLocalItem);

                    var barItem = new MenuItem
                    {
                        Header = tpConfig.LocalWindowShowBar ? "✔  Local Window Bar" : "     Local Window Bar",
                        Style = FlatMenuItemStyle,
                        Focusable = false
                    };
                    barItem.Click += (_, __) =>
                    {
                        tpConfig.LocalWindowShowBar = !tpConfig.LocalWindowShowBar;
                        Services.TouchPanel.TouchPanelStore.SaveGlobal(tpConfig);
                        // Unlike the other toggles, the new bar setting is also pushed to the
                        // runtime by panel id, so a window that is already open updates.
                        Services.TouchPanel.TouchPanelRuntime.Instance.SetLocalWindowBar(tpConfig.Id, tpConfig.LocalWindowShowBar);
                    };
                    menu.Items.Add(barItem);

                    var openLocalItem = new MenuItem { Header = "     Open Local Window Now", Style = FlatMenuItemStyle, Focusable = false };
                    openLocalItem.Click += (_, __) =>
                    {
                        // Same order as the browser action: enable, save, ensure the server runs,
                        // wait 500 ms, then launch the local window.
                        tpConfig.Enabled = true;
                        Services.TouchPanel.TouchPanelStore.SaveGlobal(tpConfig);
                        // Give the panel server a moment to start before opening the local window.
                        Services.TouchPanel.TouchPanelRuntime.Instance.EnsurePanelRunning(tpConfig);
                        Thread.Sleep(500);
                        Services.TouchPanel.TouchPanelRuntime.Instance.LaunchLocalWindow(tpConfig);
                    };
                    menu.Items.Add(openLocalItem);
                }
            }

            // ── MIDI multi-mode "Change MIDI Mode" context menu item ──
            var midiProfile = ProfilesList.SelectedItem as Profile;
            if (midiProfile != null)
            {
                var midiDs = AttachedDevicesList.SelectedItem as DeviceSummary;
                if (midiDs != null)
                {
                    // The stored device entry supplies DisplayName. If it is missing, the
                    // summary's Name is used, then an empty string, so the prefix check never sees
                    // null.
                    var attachedDevices = _deviceStore.Load(midiProfile.Id);
                    var devDto = attachedDevices.FirstOrDefault(d => d.Id == midiDs.Id);
                    string displayName = devDto?.DisplayName ?? midiDs.Name ?? "";
                    if (displayName.StartsWith("MIDI In", StringComparison.OrdinalIgnoreCase))
                    {
                        var allDefs = Services.Midi.MidiDeviceDefinition.FindAllForDevice(displayName);
                        // The mode item appears only for "MIDI In" devices that match more than
                        // one definition. A single definition needs no choice.
                        if (allDefs.Count > 1)
                        {
                            menu.Items.Add(new Separator());

                            // Map DeviceSummary id back to a MIDI input id
                            string? midiInputId = null;
                            // Each live MIDI input id is hashed and compared with the summary id.
                            // A match is found only where the summary id came from
                            // GenerateGuidFromString on the same input id. If the input is not
                            // connected now, midiInputId stays null.
                            foreach (var desc in Devices.Midi.MidiProvider.Instance.Enumerate())
                            {
                                if (GenerateGuidFromString(desc.Id) == midiDs.Id)
                                {
                                    midiInputId = desc.Id;
                                    break;
                                }
                            }

                            string currentModeLabel = "";
                            if (!string.IsNullOrEmpty(midiInputId))
                            {
                                var store = new Services.Midi.MidiDeviceBindingsStore();
                                var savedMode = store.GetDeviceMode(midiProfile.Id, midiInputId);
                                // The saved mode id is matched against ModeId ignoring case. No
                                // saved mode or no match leaves the label empty, and the header
                                // then shows no mode.
                                currentModeLabel = allDefs.FirstOrDefault(d =>
                                    string.Equals(d.ModeId, savedMode, StringComparison.OrdinalIgnoreCase))?.ModeLabel ?? "";
                            }

                            var changeModeItem = new MenuItem
                            {
                                Header = string.IsNullOrEmpty(currentModeLabel)
                                    ? "Change MIDI Mode…"
                                    : $"Change MIDI Mode ({currentModeLabel})…",
                                Style = FlatMenuItemStyle,
                                Focusable = false
                            };
                            changeModeItem.Click += (_, __) =>
                            {
                                // With no live input id the click does nothing. Otherwise the
                                // dialog saves the mode itself, and this handler only confirms it.
                                if (string.IsNullOrEmpty(midiInputId)) return;
                                var newDef = PromptMidiModeSelection(allDefs, midiInputId, midiProfile.Id);
                                if (newDef != null)
                                {
                                    CustomMessageBox.Show(
                                        Window.GetWindow(this),
                                        $"Mode changed to '{newDef.ModeLabel}'.\n\nOpen the device configuration to use the new mode.",
                                        "Mode Changed",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information);
                                }
                            };
                            menu.Items.Add(changeModeItem);
                        }
                    }
                }
            }

            // Because the opening event was marked handled, the menu is assigned to the list and
            // opened here, anchored to the list.
            AttachedDevicesList.ContextMenu = menu;
            menu.PlacementTarget = AttachedDevicesList;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds a non-themed ControlTemplate that hosts menu items in a
        /// Border with a small fixed CornerRadius whose background and border
        /// follow the ContextMenu's own properties.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate BuildFlatContextMenuTemplate()
        {
            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ContextMenu));

            var rootBorder = new FrameworkElementFactory(typeof(Border));
            rootBorder.Name = "Root";
            rootBorder.SetValue(Border.PaddingProperty, new Thickness(0));
            rootBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            rootBorder.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            rootBorder.SetValue(UIElement.ClipToBoundsProperty, true);
            rootBorder.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            rootBorder.SetBinding(Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            rootBorder.SetBinding(Border.BorderThicknessProperty,
                new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

            var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer));
            scrollViewer.SetValue(ScrollViewer.CanContentScrollProperty, true);
            // Both scrollbars are disabled, so the ScrollViewer shows none. ItemsPresenter is
            // where the menu's items are laid out.
            scrollViewer.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scrollViewer.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            scrollViewer.AppendChild(itemsPresenter);
            rootBorder.AppendChild(scrollViewer);

            template.VisualTree = rootBorder;
            return template;
        }

        // Clears only the binding for a single aircraft row.
        private void ClearSpecificBinding_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Acts only when the sender is a MenuItem whose Tag is a string. That string is the
            // key of the binding to clear, and the dots are refreshed after it.
            if (sender is not MenuItem { Tag: string key }) return;
            _airBindSvc.ClearBindingByKey(key);
            RefreshBoundAircraftDots();
        }

        // Clears all aircraft bindings for the current profile.
        private void ClearAllAircraftBindings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing without a selected profile. Otherwise every aircraft binding for that
            // profile is cleared, then the dots are refreshed.
            if (ProfilesList.SelectedItem is not Profile profile) return;
            _airBindSvc.ClearAllForProfile(profile.Id);
            RefreshBoundAircraftDots();
        }

        /// <summary>
        /// Shows a borderless, transparent window with one clickable card per definition. Clicking
        /// a card saves that mode for the profile and input at once, then closes the dialog.
        /// Returns the clicked definition, or null if the dialog closes any other way.
        /// </summary>
        private Services.Midi.MidiDeviceDefinition? PromptMidiModeSelection(
            List<Services.Midi.MidiDeviceDefinition> definitions,
            string midiInputId,
            Guid profileId)
        {
            var owner = System.Windows.Window.GetWindow(this);
            var dlg = new System.Windows.Window
            {
                Title = "Select Device Mode",
                Width = 420,
                Height = 280,
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = owner
            };

            // Set only by a card's click handler, which runs before ShowDialog returns.
            Services.Midi.MidiDeviceDefinition? selected = null;

            var outerBorder = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.AccentBrush"),
                BorderThickness = new System.Windows.Thickness(2),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(24)
            };

            var panel = new System.Windows.Controls.StackPanel();

            var title = new System.Windows.Controls.TextBlock
            {
                Text = "SELECT DEVICE MODE",
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(ThemePalette.FgColor(192, 64, 0)),
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(title);

            var description = new System.Windows.Controls.TextBlock
            {
                Text = "This device supports multiple operating modes.\nChoose how you want to use it:",
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
                Margin = new System.Windows.Thickness(0, 0, 0, 16),
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            panel.Children.Add(description);

            foreach (var def in definitions)
            {
                // ModeId "mc" gets the software-banks text, and every other mode id gets the
                // hardware-layer text.
                string desc = def.ModeId == "mc"
                    ? "Software-managed banks (unlimited layers). Device stays in standard mode."
                    : "Hardware Layer A/B. Standard device mode.";

                var btnBorder = new System.Windows.Controls.Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Padding = new System.Windows.Thickness(14, 10, 14, 10),
                    Margin = new System.Windows.Thickness(0, 0, 0, 8),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var btnStack = new System.Windows.Controls.StackPanel();

                var btnTitle = new System.Windows.Controls.TextBlock
                {
                    Text = def.ModeLabel,
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush")
                };

                var btnDesc = new System.Windows.Controls.TextBlock
                {
                    Text = desc,
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 2, 0, 0)
                };

                btnStack.Children.Add(btnTitle);
                btnStack.Children.Add(btnDesc);
                btnBorder.Child = btnStack;

                // Each card's handlers use their own definition, so clicking a card saves and
                // returns that card's mode.
                var capturedDef = def;
                btnBorder.MouseLeftButtonUp += (s, e) =>
                {
                    selected = capturedDef;

                    var store = new Services.Midi.MidiDeviceBindingsStore();
                    store.SetDeviceMode(profileId, midiInputId, capturedDef.ModeId);

                    // Setting DialogResult to true makes ShowDialog return true, which is what
                    // lets the method return the selection.
                    dlg.DialogResult = true;
                    dlg.Close();
                };

                btnBorder.MouseEnter += (s, e) =>
                {
                    // The hover highlight replaces the border brush. MouseLeave restores the
                    // themed App.BorderBrush resource.
                    btnBorder.BorderBrush = new SolidColorBrush(ThemePalette.LineColor(192, 64, 0));
                };
                btnBorder.MouseLeave += (s, e) =>
                {
                    btnBorder.BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush");
                };

                panel.Children.Add(btnBorder);
            }

            outerBorder.Child = panel;
            dlg.Content = outerBorder;

            // In this code only a card click sets DialogResult to true, so any other way of
            // closing returns null with nothing saved.
            if (dlg.ShowDialog() != true) return null;
            return selected;
        }

        /// <summary>
        /// Maps a string to a Guid deterministically: MD5 of its UTF-8 bytes gives exactly 16
        /// bytes, which become the Guid, so the same string always yields the same Guid. Null or
        /// empty input returns Guid.Empty.
        /// </summary>
        internal static Guid GenerateGuidFromString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return Guid.Empty;
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                return new Guid(hash);
            }
        }

        /// <summary>
        /// Empty aircraft ids are ignored. The display name comes from the aircraft library and
        /// falls back to the raw id, which is also kept as AtcModel.
        /// </summary>
        private void OnDcsAircraftChanged(object? sender, string dcsAircraftId)
        {
            if (string.IsNullOrEmpty(dcsAircraftId)) return;

            var library = HangarControl.Services.DCS.AircraftLibrary.AircraftLibraryService.Instance;
            var aircraft = library.GetAircraft(dcsAircraftId);
            string displayName = aircraft?.DisplayName ?? dcsAircraftId;

            // DCS has no SimConnect identity, so one is built with AtcType and Category set to
            // "DCS" and an empty livery. The shared handler then treats it like any other
            // simulator.
            var identity = new SimConnectService.AircraftIdentity
            {
                Title = displayName,
                AtcType = "DCS",
                AtcModel = dcsAircraftId,
                Category = "DCS",
                LiveryName = ""
            };

            OnAircraftIdentityForTickerAndSwitch(sender, identity);
        }

        private void OnXPlaneAircraftIdentity(object? sender, Services.XPlane.XPlaneService.AircraftIdentity xpIdentity)
        {
            // The five X-Plane identity fields are copied one to one into the SimConnect shape, so
            // the shared ticker and profile-switch handler works with a single type.
            var identity = new SimConnectService.AircraftIdentity
            {
                Title = xpIdentity.Title,
                AtcType = xpIdentity.AtcType,
                AtcModel = xpIdentity.AtcModel,
                Category = xpIdentity.Category,
                LiveryName = xpIdentity.LiveryName
            };

            OnAircraftIdentityForTickerAndSwitch(sender, identity);
        }
    }
}
