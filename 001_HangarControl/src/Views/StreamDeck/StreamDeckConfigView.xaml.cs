/*
 * Edits the Stream Deck bindings of one profile in a WPF window: it lists connected Stream Deck
 * devices and the profile's pages, and shows one tile per physical key with a rendered preview.
 * Choosing a device or a page leads to LoadButtonGrid, which reloads the bindings state from the
 * store and rebuilds the tile view models. Each tile's commands lead to configure, preview toggle,
 * copy, paste or clear; the toggle, paste and clear paths save the state themselves and ask
 * StreamDeckRuntime to redraw that key. The shared _state is replaced by store reloads in several
 * places, so edits are saved right after they are made. The runtime is put into preview for this
 * profile when the window opens, and on close it is restarted for the active profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.StreamDeck;
using HangarControl.Services;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Views.StreamDeck
{
    public partial class StreamDeckConfigView : Window
    {
        /// <summary>
        /// Profile whose bindings are edited; every store load and save, the runtime calls and the
        /// export service calls use it.
        /// </summary>
        private readonly Guid _profileId;
        /// <summary>
        /// Used only by LoadDevices to enumerate connected devices.
        /// </summary>
        private readonly StreamDeckProvider _provider = new StreamDeckProvider();
        /// <summary>
        /// Persists the bindings state per profile; LoadButtonGrid, ConfigureButton and the import
        /// and copy handlers replace _state with a fresh Load from it.
        /// </summary>
        private readonly StreamDeckBindingsStore _store = new StreamDeckBindingsStore();
        /// <summary>
        /// Handles copying one Stream Deck device's configuration between profiles, and exporting
        /// it to or importing it from a .hcdevice file.
        /// </summary>
        private readonly HangarControl.Services.ControlBindings.DeviceExportService _exportService = new HangarControl.Services.ControlBindings.DeviceExportService();

        /// <summary>
        /// In-memory bindings state for _profileId. It is swapped for a freshly loaded copy
        /// whenever LoadButtonGrid or ConfigureButton runs, so a change made directly to it must be
        /// saved first or the next grid rebuild drops it.
        /// </summary>
        private StreamDeckBindingsStore.State _state;
        /// <summary>
        /// Set by the preview toggle. While true, a tile click flips the button's ManualToggleState
        /// instead of opening the configuration dialog, and GenerateButtonPreview draws the state
        /// indicator from that toggle state.
        /// </summary>
        private bool _isPreviewMode = false;
        /// <summary>
        /// Holds the ButtonConfig object found in the state, not a copy; PasteButton clones it at
        /// paste time, so several pastes each get their own object.
        /// </summary>
        private StreamDeckBindingsStore.ButtonConfig? _copiedButton = null;  // Copy/Paste clipboard
        /// <summary>
        /// Id of the device whose grid is shown, set by LoadButtonGrid. Export, import and
        /// copy-from-profile refuse to run while it is null or empty, and a page change only
        /// switches the runtime page once it is set.
        /// </summary>
        private string? _currentDeviceId = null;

        public StreamDeckConfigView(Guid profileId)
        {
            InitializeComponent();
            _profileId = profileId;
            // The state has to be loaded before LoadDevices, which reads EnabledDevices and Pages
            // from it.
            _state = _store.Load(profileId);
            // Setting the selections inside LoadDevices and LoadPages raises the SelectionChanged
            // handlers, so this call also ends up building the button grid.
            LoadDevices();

            // Start preview rendering for dynamic button states and animations
            StreamDeckRuntime.Instance.StartPreview(profileId);
        }

        /// <summary>
        /// A double-click toggles between maximized and normal and returns without dragging; a
        /// single press starts a window drag with DragMove, which needs the left button still held
        /// down.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }
            DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// The glyph is also refreshed by OnStateChanged; calling it here keeps the button text
        /// right straight after the click.
        /// </summary>
        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            UpdateMaxGlyph();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shows the restore glyph while maximized and the maximize glyph otherwise.
        /// </summary>
        private void UpdateMaxGlyph()
        {
            MaxGlyph.Text = (WindowState == WindowState.Maximized) ? "❐" : "▢";
        }

        /// <summary>
        /// Keeps the glyph in step with state changes that do not go through the max/restore
        /// button, such as a title-bar double-click or a minimize.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            UpdateMaxGlyph();
        }

        /// <summary>
        /// Rebuilds the device list and makes sure the profile has at least one page. Devices are
        /// kept only if their capabilities include Duplex. With none found, a placeholder string is
        /// added and the method returns before any page work; because that placeholder is not a
        /// DeviceDescriptor, LoadButtonGrid clears the grid if it is selected. Otherwise it selects
        /// a device and then calls LoadPages, whose selection change rebuilds the grid.
        /// </summary>
        private void LoadDevices()
        {
            DeviceSelector.Items.Clear();

            // Only show StreamDeck devices (with Duplex capability)
            var sdDevices = _provider.Enumerate()
                .Where(d => d.Capabilities.HasFlag(DeviceCapabilities.Duplex))
                .ToList();

            if (!sdDevices.Any())
            {
                // Selecting the string placeholder lets the combo box show the message while it is
                // disabled.
                DeviceSelector.Items.Add("No StreamDeck devices found");
                DeviceSelector.SelectedIndex = 0;
                DeviceSelector.IsEnabled = false;

                InfoText.Text = "No StreamDeck devices detected. Connect a device and click Refresh.";
                return;
            }

            DeviceSelector.IsEnabled = true;
            foreach (var d in sdDevices)
            {
                DeviceSelector.Items.Add(d);
            }

            // Select first enabled device if available
            var enabledId = _state.EnabledDevices.FirstOrDefault();
            // Only the first entry of EnabledDevices is tried. If that device is not connected,
            // the selection falls back to index 0 even when another enabled device is present.
            if (enabledId != null)
            {
                // Device ids are compared case-insensitively here and everywhere else in this
                // window.
                var enabled = sdDevices.FirstOrDefault(d =>
                    string.Equals(d.Id, enabledId, StringComparison.OrdinalIgnoreCase));
                if (enabled != null)
                    DeviceSelector.SelectedItem = enabled;
            }

            if (DeviceSelector.SelectedItem == null && sdDevices.Any())
                DeviceSelector.SelectedIndex = 0;

            // A profile with no pages gets a default "Page 1" that becomes current. The state is
            // saved at once because LoadButtonGrid reloads the state from the store and would
            // otherwise lose the new page.
            if (_state.Pages.Count == 0)
            {
                _state.Pages.Add(new StreamDeckBindingsStore.PageDefinition
                {
                    Name = "Page 1",
                    Buttons = new List<StreamDeckBindingsStore.ButtonConfig>()
                });
                _state.CurrentPageId = _state.Pages[0].Id;
                _store.Save(_profileId, _state);
            }

            LoadPages();
        }

        /// <summary>
        /// Refills the page selector from _state.Pages, showing each page's Name, and selects the
        /// page whose Id equals CurrentPageId. When that id is empty or matches no page, it falls
        /// back to the first page. The selection change then raises PageSelector_SelectionChanged.
        /// </summary>
        private void LoadPages()
        {
            PageSelector.Items.Clear();
            foreach (var page in _state.Pages)
            {
                PageSelector.Items.Add(page);
            }

            PageSelector.DisplayMemberPath = "Name";
            PageSelector.SelectedValuePath = "Id";

            // Select current page
            if (!string.IsNullOrEmpty(_state.CurrentPageId))
            {
                // Pages are matched by Id rather than by object identity, so a freshly loaded
                // state still finds its current page.
                var current = _state.Pages.FirstOrDefault(p => p.Id == _state.CurrentPageId);
                if (current != null)
                    PageSelector.SelectedItem = current;
            }

            if (PageSelector.SelectedItem == null && _state.Pages.Any())
                PageSelector.SelectedIndex = 0;
        }

        /// <summary>
        /// Makes the chosen page current, saves, optionally switches the hardware to that page, and
        /// rebuilds the grid.
        /// </summary>
        private void PageSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (PageSelector.SelectedItem is StreamDeckBindingsStore.PageDefinition page)
            {
                _state.CurrentPageId = page.Id;
                // The save has to come before LoadButtonGrid: that method reloads the state from
                // the store and reads CurrentPageId from it, so without the save the grid would
                // show the previous page.
                _store.Save(_profileId, _state);

                // Apply page switch immediately if device is enabled
                if (_currentDeviceId != null)
                {
                    // Only done once a device grid has been shown; before that _currentDeviceId is
                    // null and the hardware is left as it is.
                    StreamDeckRuntime.Instance.SwitchToPage(_profileId, page.Id);
                }

                LoadButtonGrid();
            }
        }

        private void BtnNewPage_Click(object sender, RoutedEventArgs e)
        {
            // The name comes from the page count, not from existing names. For example, with 2
            // pages the new one is "Page 3", even if a page was already renamed to "Page 3".
            var pageNum = _state.Pages.Count + 1;
            var newPage = new StreamDeckBindingsStore.PageDefinition
            {
                Name = $"Page {pageNum}",
                Buttons = new List<StreamDeckBindingsStore.ButtonConfig>()
            };

            _state.Pages.Add(newPage);
            // The new page becomes current and is saved, so LoadPages selects it and its selection
            // change shows its empty grid.
            _state.CurrentPageId = newPage.Id;
            _store.Save(_profileId, _state);
            LoadPages();
        }

        private void BtnRenamePage_Click(object sender, RoutedEventArgs e)
        {
            if (PageSelector.SelectedItem is not StreamDeckBindingsStore.PageDefinition page)
            {
                MessageBox.Show(this, "No page selected.", "Rename Page",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new TextPromptDialog
            {
                Owner = this,
                Prompt = "Enter new page name:",
                InputText = page.Name
            };

            // A cancelled dialog or a blank or whitespace-only name leaves the page unchanged.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
            {
                (_state.Pages.FirstOrDefault(p => p.Id == page.Id) ?? page).Name = dialog.InputText;
                _store.Save(_profileId, _state);
                // Refilling the selector makes it display the new name.
                LoadPages();
            }
        }

        /// <summary>
        /// Copies this profile's whole Stream Deck configuration (all pages and buttons) into
        /// another profile chosen in ProfileSelectorDialog, after a Yes/No confirmation. The dialog
        /// receives the current profile id. Nothing happens if either dialog is cancelled or no
        /// profile id comes back.
        /// </summary>
        private void BtnDuplicateConfig_Click(object sender, RoutedEventArgs e)
        {
            var selectorDlg = new ProfileSelectorDialog
            {
                Owner = this,
                CurrentProfileId = _profileId
            };

            if (selectorDlg.ShowDialog() == true)
            {
                var dialogResult = selectorDlg.SelectedProfileId;
                if (dialogResult.HasValue)
                {
                    var targetProfileId = dialogResult.Value;
                    var confirmResult = MessageBox.Show(this,
                        "This will copy all StreamDeck pages and buttons to the selected profile.\n\n" +
                        "Any existing StreamDeck configuration in the target profile will be replaced.\n\n" +
                        "Continue?",
                        "Duplicate Configuration",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (confirmResult == MessageBoxResult.Yes)
                    {
                        // Works from the profile ids, so it uses what the store holds for this
                        // profile; every edit in this window is saved as it is made.
                        _store.DuplicateToProfile(_profileId, targetProfileId);
                        MessageBox.Show(this, "Configuration duplicated successfully!", "Success",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        /// <summary>
        /// Copies only the selected device's Stream Deck configuration from another profile into
        /// this one, merged into the existing data. The same device id is used as source and
        /// target. After the copy, _state is reloaded from the store and the page list and grid are
        /// rebuilt. Any exception from the dialog, the copy or the reload is shown as a "Copy
        /// Failed" message, and the current view is left as it was.
        /// </summary>
        private void BtnCopyFromProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_currentDeviceId))
                {
                    MessageBox.Show("No device selected. Please select a StreamDeck device first.",
                        "No Device Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Show profile selection dialog (StreamDeck only supports per-device copy, not whole-file)
                var profileDialog = new HangarControl.Views.ControlBindings.ProfileCopyDialog(
                    _profileId,
                    Guid.Empty,  // No device file path for StreamDeck
                    _currentDeviceId,
                    true)  // Per-device copy only
                {
                    Owner = this
                };

                // A cancelled dialog returns without copying anything.
                if (profileDialog.ShowDialog() != true)
                    return;

                // Copy the StreamDeck device configuration from the source profile
                _exportService.CopyStreamDeckDeviceFromProfile(
                    profileDialog.SelectedProfileId,
                    _profileId,
                    _currentDeviceId,  // sourceDeviceId
                    _currentDeviceId,  // targetDeviceId (same device for StreamDeck)
                    merge: true);      // Merge preserves other devices

                // Reload the view to show the copied configuration
                _state = _store.Load(_profileId);
                // LoadPages can rebuild the grid through the page selection change; LoadButtonGrid
                // is called here as well so the grid shows the reloaded state even when no change
                // is raised.
                LoadPages();
                LoadButtonGrid();

                MessageBox.Show(
                    "StreamDeck configuration copied successfully from the selected profile!",
                    "Copy Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to copy StreamDeck configuration:\n\n{ex.Message}",
                    "Copy Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports the selected device's Stream Deck configuration to a .hcdevice file. The user
        /// first confirms in DeviceExportDialog, which shows a button count and lets them enter a
        /// description. The data is then built by the export service, the description is stored on
        /// it, and a save dialog proposes a file name built from the device id and description.
        /// Cancelling either dialog returns without writing a file, and any exception is shown as
        /// "Export Failed".
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_currentDeviceId))
                {
                    MessageBox.Show("No device selected. Please select a StreamDeck device first.",
                        "No Device Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Count configured buttons across all pages for this device
                int buttonCount = 0;
                // Counts configs for this device on every page, not just the current one. For
                // example, pages holding 4, 0 and 2 of its buttons give 6. Entries in the separate
                // _state.Buttons list are not counted.
                foreach (var page in _state.Pages)
                    buttonCount += page.Buttons.Count(b =>
                        string.Equals(b.DeviceId, _currentDeviceId, StringComparison.OrdinalIgnoreCase));

                // Show export dialog
                var exportDialog = new HangarControl.Views.ControlBindings.DeviceExportDialog(
                    _currentDeviceId,
                    buttonCount,  // Show button count
                    0)  // No axis count for StreamDeck
                {
                    Owner = this
                };

                // The export data is only built after the dialog is confirmed, so that its
                // description can be attached.
                if (exportDialog.ShowDialog() != true)
                    return;

                // Export the device
                var deviceData = _exportService.ExportStreamDeckDevice(_profileId, _currentDeviceId, _currentDeviceId);

                // Set user description
                deviceData.UserDescription = exportDialog.UserDescription;

                // Show save dialog
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export StreamDeck Configuration",
                    Filter = "HangarControl Device Config (*.hcdevice)|*.hcdevice|All Files (*.*)|*.*",
                    FileName = _exportService.GetSuggestedFilename(_currentDeviceId, exportDialog.UserDescription),
                    DefaultExt = ".hcdevice"
                };

                // Cancelling the save dialog discards the built data without an error message.
                if (saveDialog.ShowDialog() == true)
                {
                    _exportService.SaveToFile(deviceData, saveDialog.FileName);
                    MessageBox.Show(
                        $"StreamDeck configuration exported successfully!\n\nFile: {Path.GetFileName(saveDialog.FileName)}",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to export StreamDeck configuration:\n\n{ex.Message}",
                    "Export Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports a .hcdevice file into the selected device of this profile. The file is loaded
        /// and its DeviceType checked, the user confirms in DeviceImportDialog, and the service
        /// merges the data into the profile. _state is then reloaded from the store and the view
        /// rebuilt. An unreadable file or a failed import ends in the "Import Failed" message.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_currentDeviceId))
                {
                    MessageBox.Show("No device selected. Please select a StreamDeck device first.",
                        "No Device Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Show open dialog
                var openDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Import StreamDeck Configuration",
                    Filter = "HangarControl Device Config (*.hcdevice)|*.hcdevice|All Files (*.*)|*.*",
                    DefaultExt = ".hcdevice"
                };

                if (openDialog.ShowDialog() != true)
                    return;

                // Load device config file
                var deviceData = _exportService.LoadFromFile(openDialog.FileName);

                // Verify it's a StreamDeck export
                if (deviceData.DeviceType != HangarControl.Services.ControlBindings.DeviceExportService.DeviceType.StreamDeck)
                {
                    // Files whose DeviceType is not StreamDeck are rejected here, before the
                    // import dialog opens.
                    MessageBox.Show("This file contains a DirectInput or WinWing configuration and cannot be imported to a StreamDeck device.",
                        "Invalid Device Type", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Show import dialog
                var importDialog = new HangarControl.Views.ControlBindings.DeviceImportDialog(
                    deviceData,
                    _currentDeviceId)
                {
                    Owner = this
                };

                // Cancelling the import dialog leaves the profile untouched.
                if (importDialog.ShowDialog() != true)
                    return;

                // Import the device configuration
                _exportService.ImportStreamDeckDevice(deviceData, _profileId, _currentDeviceId, merge: true);

                // Reload the view
                _state = _store.Load(_profileId);
                // The import changed the stored state, so the page list and grid are rebuilt from
                // the reloaded _state.
                LoadPages();
                LoadButtonGrid();

                MessageBox.Show(
                    "StreamDeck configuration imported successfully!",
                    "Import Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to import StreamDeck configuration:\n\n{ex.Message}",
                    "Import Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void PreviewModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Tiles already on screen are not re-rendered here; the flag takes effect the next
            // time a preview image is generated.
            _isPreviewMode = true;
            InfoText.Text = "Preview Mode: Click any button to toggle its state (ON/OFF, UP/DOWN, etc.)";
        }

        private void PreviewModeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Leaving preview mode turns tile clicks back into opening the configuration dialog.
            _isPreviewMode = false;
            InfoText.Text = "Click any button below to configure its action and appearance.";
        }


        /// <summary>
        /// Enumerates devices again (which may also rebuild the grid through the selection
        /// handlers) and, when a device grid is shown, tells the runtime to switch to the stored
        /// current page so the hardware matches.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDevices();

            // Refresh preview for current device/page
            if (_currentDeviceId != null)
            {
                // Uses a freshly loaded state rather than _state, so the page sent to the runtime
                // is the one the store holds.
                var state = _store.Load(_profileId);
                var currentPage = state.Pages.FirstOrDefault(p => p.Id == state.CurrentPageId);
                if (currentPage != null)
                {
                    StreamDeckRuntime.Instance.SwitchToPage(_profileId, currentPage.Id);
                }
            }
        }

        /// <summary>
        /// Selecting a device adds its id to EnabledDevices and saves the state, unless the id is
        /// already there (compared case-insensitively). So choosing a device in the list also marks
        /// it enabled for the profile. A null or placeholder selection skips the save, and
        /// LoadButtonGrid then clears the grid.
        /// </summary>
        private void DeviceSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var descriptor = DeviceSelector.SelectedItem as DeviceDescriptor;
            if (descriptor != null &&
                !_state.EnabledDevices.Contains(descriptor.Id, StringComparer.OrdinalIgnoreCase))
            {
                _state.EnabledDevices.Add(descriptor.Id);
                _store.Save(_profileId, _state);
            }

            LoadButtonGrid();
        }

        /// <summary>
        /// Rebuilds the tile grid for the selected device and current page. It sets
        /// _currentDeviceId, reloads _state from the store, lays the grid out for the device model,
        /// and creates one ButtonViewModel per key index from 0 to the key count minus 1. Each tile
        /// gets a short label and, when the key has a display config, a rendered preview. A
        /// selection that is not a DeviceDescriptor empties the grid and hides the device info.
        /// </summary>
        private void LoadButtonGrid()
        {
            var selected = DeviceSelector.SelectedItem;
            if (selected is not DeviceDescriptor descriptor)
            {
                ButtonGrid.ItemsSource = null;
                DeviceInfo.Visibility = Visibility.Collapsed;
                return;
            }

            _currentDeviceId = descriptor.Id;
            _state = _store.Load(_profileId);

            // Get current page
            var currentPage = _state.Pages.FirstOrDefault(p => p.Id == _state.CurrentPageId);
            // If CurrentPageId matches no page, the first page is shown and made current in memory
            // only; nothing is saved here.
            if (currentPage == null && _state.Pages.Any())
            {
                currentPage = _state.Pages[0];
                _state.CurrentPageId = currentPage.Id;
            }

            DeviceInfo.Text = $"Device: {descriptor.DisplayName}";
            DeviceInfo.Visibility = Visibility.Visible;
            InfoText.Text = "Click any button below to configure its action and appearance.";

            // Get button count and render function for this device
            var buttonCount = GetButtonCountForDevice(descriptor);
            // The column count sets the UniformGrid width and the rows follow from the key count.
            // For example, 32 keys in 8 columns give 4 rows, and 15 keys in 5 columns give 3.
            var cols = GetColumnsForDevice(descriptor);

            // Update grid columns to match device layout
            ButtonGrid.ItemsPanel = new System.Windows.Controls.ItemsPanelTemplate();
            // A new ItemsPanelTemplate is built on each call so the column count matches the
            // device now selected.
            ButtonGrid.ItemsPanel.VisualTree = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.UniformGrid));
            ButtonGrid.ItemsPanel.VisualTree.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, cols);
            // Rows auto-expand

            var buttonList = new System.Collections.ObjectModel.ObservableCollection<ButtonViewModel>();

            for (int i = 0; i < buttonCount; i++)
            {
                // The loop variable is copied into a local because C# for-loop variables are
                // shared across iterations; capturing i directly would make every tile's commands
                // act on the final index.
                int buttonIndex = i;
                // At most one config per device and key is expected on a page; FirstOrDefault
                // takes the first match. With no current page, config is null and the tile stays
                // blank.
                var config = currentPage?.Buttons
                    .FirstOrDefault(b => string.Equals(b.DeviceId, descriptor.Id, StringComparison.OrdinalIgnoreCase)
                                         && b.ButtonIndex == buttonIndex);

                // Create simple label
                string label = string.Empty;
                // The label and action fallbacks are only tried when the config has a Display; a
                // config with an Action but no Display gets an empty label.
                if (config?.Display != null)
                {
                    if (!string.IsNullOrWhiteSpace(config.Display.Label))
                    {
                        // Only the first line is used. For example, "LANDING LIGHTS ON" (17
                        // characters) becomes "LANDING LIGH..." while a line of 13 to 15
                        // characters is kept whole.
                        var firstLine = config.Display.Label.Split('\n')[0];

                        // Take first 12 chars max for long labels
                        label = firstLine.Length > 15 ? firstLine.Substring(0, 12) + "..." : firstLine;
                    }
                    else if (config.Action != null)
                    {
                        // Without a label, the keyboard chord takes priority over the sim event;
                        // with neither, the label stays empty.
                        if (!string.IsNullOrEmpty(config.Action.KeyboardChord))
                            label = $"⌨️ {config.Action.KeyboardChord}";
                        else if (!string.IsNullOrEmpty(config.Action.SimEvent))
                            label = $"✈️ {config.Action.SimEvent}";
                    }
                }

                // CanPaste is captured when the grid is built, and the view model does not raise
                // change notifications for it, so CopyButton rebuilds the grid to turn Paste on.
                var vm = new ButtonViewModel
                {
                    ButtonIndex = buttonIndex,
                    Label = label,
                    HasPreview = config != null,

                    // Commands
                    ConfigureCommand = new RelayCommand(() => HandleButtonClick(descriptor.Id, buttonIndex)),
                    CopyCommand = new RelayCommand(() => CopyButton(descriptor.Id, buttonIndex)),
                    PasteCommand = new RelayCommand(() => PasteButton(descriptor.Id, buttonIndex)),
                    ClearCommand = new RelayCommand(() => ClearButton(descriptor.Id, buttonIndex)),

                    CanPaste = _copiedButton != null
                };

                // Render preview image using shared state helper
                if (config != null && config.Display != null)
                {
                    // GenerateButtonPreview returns null on any rendering failure, which leaves
                    // the tile without an image.
                    vm.PreviewImage = GenerateButtonPreview(config.Display, config.ManualToggleState);
                }

                buttonList.Add(vm);
            }

            ButtonGrid.ItemsSource = buttonList;
        }

        /// <summary>
        /// Tile clicks go here through ConfigureCommand; _isPreviewMode decides whether the click
        /// toggles the preview state or opens the configuration dialog.
        /// </summary>
        private void HandleButtonClick(string deviceId, int buttonIndex)
        {
            // In Preview Mode: toggle button state
            if (_isPreviewMode)
            {
                ToggleButtonPreview(deviceId, buttonIndex);
                return;
            }

            // Normal mode: configure button
            ConfigureButton(deviceId, buttonIndex);
        }

        private void ToggleButtonPreview(string deviceId, int buttonIndex)
        {
            // Works on _state without reloading it; a key with no config on the current page is
            // ignored.
            var currentPage = _state.Pages.FirstOrDefault(p => p.Id == _state.CurrentPageId);
            var btn = currentPage?.Buttons.FirstOrDefault(b =>
                string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                && b.ButtonIndex == buttonIndex);

            if (btn == null)
            {
                // No button configured, can't toggle
                return;
            }

            // Toggle the manual toggle state
            btn.ManualToggleState = !btn.ManualToggleState;
            // The flipped ManualToggleState is saved before the runtime redraw so the stored state
            // and the hardware agree.
            _store.Save(_profileId, _state);

            // Update the physical StreamDeck device if it's showing this device
            StreamDeckRuntime.Instance.UpdateButtonDisplay(deviceId, buttonIndex);

            // Update the preview image with the new state
            var grid = ButtonGrid.ItemsSource as System.Collections.ObjectModel.ObservableCollection<ButtonViewModel>;
            // Only this tile's PreviewImage is replaced; its setter raises PropertyChanged, so the
            // image updates without rebuilding the grid. Tiles are matched by ButtonIndex alone
            // because the grid holds a single device.
            var button = grid?.FirstOrDefault(b => b.ButtonIndex == buttonIndex);
            if (button != null && btn.Display != null)
            {
                button.PreviewImage = GenerateButtonPreview(btn.Display, btn.ManualToggleState);
            }
        }

        // Copy/Paste/Clear methods
        private void CopyButton(string deviceId, int buttonIndex)
        {
            // Looks in the current page first and then in the separate _state.Buttons list. If
            // neither holds a config for this key, nothing is copied and no message is shown.
            var currentPage = _state.Pages.FirstOrDefault(p => p.Id == _state.CurrentPageId);
            var btn = currentPage?.Buttons.FirstOrDefault(b =>
                string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                && b.ButtonIndex == buttonIndex);

            // If no page-specific button, try legacy buttons
            if (btn == null)
            {
                btn = _state.Buttons.FirstOrDefault(b =>
                    string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                    && b.ButtonIndex == buttonIndex);
            }

            if (btn != null)
            {
                // The reference is stored as it is; it is not a copy.
                _copiedButton = btn;
                MessageBox.Show(this, "Button copied to clipboard.", "Copy Button",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Rebuilding the grid creates new view models with CanPaste set to true.
                LoadButtonGrid(); // Refresh to enable Paste button
            }
        }

        /// <summary>
        /// Pastes a clone of the copied config onto this key of the current page, replacing
        /// whatever was there. Nothing happens without a copied button or a current page.
        /// </summary>
        private void PasteButton(string deviceId, int buttonIndex)
        {
            if (_copiedButton == null)
                return;

            var currentPage = _state.Pages.FirstOrDefault(p => p.Id == _state.CurrentPageId);
            if (currentPage == null)
                return;

            // Clone the copied button
            var pastedButton = _store.GetType()
                .GetMethod("CloneButtonConfig", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                ?.Invoke(null, new object[] { _copiedButton }) as StreamDeckBindingsStore.ButtonConfig;

            // The clone comes from the store's non-public static CloneButtonConfig, found by
            // reflection. If that method cannot be found or returns something other than a
            // ButtonConfig, the paste stops here silently.
            if (pastedButton == null)
                return;

            // Update device and button index
            pastedButton.DeviceId = deviceId;
            // The clone is moved to the target device and key, so copying from one key and pasting
            // onto another does not leave two entries for the source key.
            pastedButton.ButtonIndex = buttonIndex;

            // Remove any existing button at target position
            currentPage.Buttons.RemoveAll(b =>
                string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                && b.ButtonIndex == buttonIndex);

            // Add the pasted button
            currentPage.Buttons.Add(pastedButton);
            // RemoveAll leaves at most one config for this device and key on the page. Pasting a
            // key onto itself replaces the original with its clone.
            _store.Save(_profileId, _state);

            // Update the physical StreamDeck device if it's showing this device
            StreamDeckRuntime.Instance.UpdateButtonDisplay(deviceId, buttonIndex);

            // The grid is rebuilt after the save, and LoadButtonGrid reloads the state, so the
            // tile shows what was stored.
            LoadButtonGrid(); // Refresh to show pasted button
        }

        private void ClearButton(string deviceId, int buttonIndex)
        {
            // Asks for confirmation first; answering No changes nothing.
            var result = MessageBox.Show(this,
                $"Clear button {buttonIndex} from this page?",
                "Clear Button",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var currentPage = _state.Pages.FirstOrDefault(p => p.Id == _state.CurrentPageId);
                // Only the current page's entry is removed; a matching entry in _state.Buttons is
                // left in place. Without a current page nothing is removed, but the state is still
                // saved and the key redrawn.
                currentPage?.Buttons.RemoveAll(b =>
                    string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                    && b.ButtonIndex == buttonIndex);

                _store.Save(_profileId, _state);

                // Update the physical StreamDeck device if it's showing this device
                StreamDeckRuntime.Instance.UpdateButtonDisplay(deviceId, buttonIndex);

                LoadButtonGrid();
            }
        }

        /// <summary>
        /// Picks the key count from lower-cased DisplayName and Id. An "xl" substring in either one
        /// wins with 32. The name-only checks then map "stream deck" without mini/plus/xl to 15,
        /// "mini" to 6 and "plus" to 8, and anything else also gets 15. For example, "Stream Deck
        /// Mini" fails the 15-key test because it contains "mini", then returns 6.
        /// </summary>
        private int GetButtonCountForDevice(DeviceDescriptor descriptor)
        {
            var name = descriptor.DisplayName?.ToLower() ?? string.Empty;
            var id = descriptor.Id?.ToLower() ?? string.Empty;

            // Check for Stream Deck XL (32 buttons)
            if (name.Contains("xl") || id.Contains("xl"))
                return 32;

            // Check for standard Stream Deck (15 buttons)
            if (name.Contains("stream deck") && !name.Contains("mini") && !name.Contains("xl") && !name.Contains("plus"))
                return 15;

            // Check for Stream Deck Mini (6 buttons)
            if (name.Contains("mini"))
                return 6;

            // Check for Stream Deck + (8 buttons)
            if (name.Contains("plus"))
                return 8;

            // Default to Stream Deck (15 buttons)
            return 15;
        }

        /// <summary>
        /// Uses the same keyword order as GetButtonCountForDevice, so count and columns pair up as
        /// 32/8, 6/3, 8/4 and 15/5, giving 4, 2, 2 and 3 full rows.
        /// </summary>
        private int GetColumnsForDevice(DeviceDescriptor descriptor)
        {
            var name = descriptor.DisplayName?.ToLower() ?? string.Empty;
            var id = descriptor.Id?.ToLower() ?? string.Empty;

            // Stream Deck XL: 8 columns, 4 rows (32 buttons)
            if (name.Contains("xl") || id.Contains("xl"))
                return 8;

            // Stream Deck Mini: 3 columns, 2 rows (6 buttons)
            if (name.Contains("mini"))
                return 3;

            // Stream Deck +: 4 columns, 2 rows (8 buttons)
            if (name.Contains("plus"))
                return 4;

            // Standard Stream Deck: 5 columns, 3 rows (15 buttons)
            return 5;
        }

        /// <summary>
        /// Renders a 144x144 preview of a key and returns it as a frozen BitmapImage, or null if
        /// any step throws. The icon-library path is used only when both LibraryIconId and
        /// IconRenderOptions are set; it renders the icon without a label and then overlays the
        /// label text. Any other display goes through ButtonImageRenderer, whose BGR24 buffer is
        /// converted to PNG. An empty PNG from the conversion makes BitmapImage initialisation
        /// throw, which also ends in null.
        /// </summary>
        private BitmapImage? GenerateButtonPreview(StreamDeckBindingsStore.DisplayConfig displayConfig, bool currentState = false)
        {
            try
            {
                byte[] pngBytes;

                // Check if this button uses a library icon
                if (!string.IsNullOrEmpty(displayConfig.LibraryIconId) && displayConfig.IconRenderOptions != null)
                {
                    // Use IconLibrary with full options (shape, border, state indicator)
                    var renderOptions = new IconRenderOptions
                    {
                        Size = 144,
                        BackgroundColor = displayConfig.BackgroundColor ?? "#1a1a1a",
                        IconColor = displayConfig.TextColor ?? "#ffffff",
                        ShowStateIndicator = _isPreviewMode ? currentState : displayConfig.IconRenderOptions.ShowStateIndicator,
                        StateColor = displayConfig.IconRenderOptions.StateColor,
                        IndicatorPosition = displayConfig.IconRenderOptions.IndicatorPosition,
                        LabelOverlay = null, // Don't include label in icon rendering - we'll add it separately
                        LabelColor = displayConfig.TextColor ?? "#ffffff"
                    };

                    var iconLibrary = IconLibrary.Instance;
                    pngBytes = iconLibrary.RenderIcon(displayConfig.LibraryIconId, renderOptions);

                    // Add text overlay if we have a label
                    if (!string.IsNullOrWhiteSpace(displayConfig.Label))
                    {
                        pngBytes = OverlayTextOnButtonImage(pngBytes, 144, 144, displayConfig.Label,
                            displayConfig.TextColor ?? "#ffffff", displayConfig.FontSize, displayConfig.Bold,
                            displayConfig.TextPosition ?? "Center");
                    }
                }
                else
                {
                    // Fall back to ButtonImageRenderer for non-library icons
                    var buttonImage = ButtonImageRenderer.RenderButton(144, 144, displayConfig);

                    // Convert BGR24 buffer to PNG bytes
                    pngBytes = ConvertBgr24ToPng(buttonImage, 144, 144);
                }

                // Convert PNG bytes to BitmapImage for preview
                var image = new BitmapImage();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends. Freeze makes the image read-only and usable across
                // threads.
                using (var stream = new MemoryStream(pngBytes))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze(); // Make thread-safe
                }

                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Helper method to convert BGR24 buffer to PNG bytes
        private byte[] ConvertBgr24ToPng(byte[] bgrData, int width, int height)
        {
            // Format24bppRgb stores pixels as blue, green, red in memory, so the BGR24 buffer is
            // copied in unchanged. At 144 pixels wide a row is 144 × 3 = 432 bytes; that is a
            // multiple of 4, so the bitmap has no row padding and the 62,208-byte buffer fits it
            // row for row. Any exception gives an empty array.
            try
            {
                using var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                var bitmapData = bitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    bitmap.PixelFormat);

                // The copy is one block of bgrData.Length bytes and assumes the buffer rows are
                // laid out exactly like the bitmap's rows.
                System.Runtime.InteropServices.Marshal.Copy(bgrData, 0, bitmapData.Scan0, bgrData.Length);
                bitmap.UnlockBits(bitmapData);

                using var ms = new MemoryStream();
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
            catch (Exception)
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Overlay text onto button image with proper font scaling and multi-line support
        /// </summary>
        private byte[] OverlayTextOnButtonImage(byte[] imageData, int width, int height, string text,
            string textColorHex, int fontSize, bool bold, string position)
        {
            // Any failure while decoding, drawing or encoding returns imageData unchanged.
            try
            {
                // The decoded image is copied into a new Bitmap, and the drawing is done on that
                // copy through Graphics.FromImage.
                using (var inputStream = new MemoryStream(imageData))
                using (var image = System.Drawing.Image.FromStream(inputStream))
                using (var bitmap = new System.Drawing.Bitmap(image))
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    // Parse text color
                    var textColor = ParseColor(textColorHex);
                    var fontStyle = bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;

                    // GraphicsUnit.Pixel makes fontSize a pixel height on the 144-pixel image
                    // rather than a point size.
                    using (var font = new System.Drawing.Font("Segoe UI", fontSize, fontStyle, System.Drawing.GraphicsUnit.Pixel))
                    using (var textBrush = new System.Drawing.SolidBrush(textColor))
                    {
                        // Split text into lines and trim each line
                        var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\u2028", "\n").Replace("\u2029", "\n")
                            .Split('\n')
                            .Select(line => line.Trim())
                            .Where(line => !string.IsNullOrWhiteSpace(line))
                            .ToArray();

                        // A label made only of blank lines, after the line breaks are normalised
                        // and each line trimmed, leaves the image as it was.
                        if (lines.Length == 0)
                            return imageData;

                        // Calculate line height based on font size
                        var textSize = graphics.MeasureString("Mg", font);
                        // Lines are spaced at 60% of the measured "Mg" height. For example, a
                        // measured height of 20 gives 12-pixel steps, so two lines take 24 pixels.
                        float lineHeight = textSize.Height * 0.6f;

                        // Calculate total height for all lines
                        float totalTextHeight = lines.Length * lineHeight;

                        // Calculate position
                        float y;
                        // Matching is on the lower-cased position, and unknown values fall to
                        // center. With height 144, "top" starts at 64.8 and "center" at 79.2;
                        // "bottom" lifts the block so it ends 14.4 above the edge, e.g. 144 − 24 −
                        // 14.4 = 105.6 for two 12-pixel lines.
                        switch (position.ToLower())
                        {
                            case "top":
                                y = height * 0.45f;
                                break;
                            case "bottom":
                                y = height - totalTextHeight - (height * 0.1f);
                                break;
                            case "center":
                            default:
                                y = height * 0.55f;
                                break;
                        }

                        using var format = new System.Drawing.StringFormat
                        {
                            Alignment = System.Drawing.StringAlignment.Center,
                            LineAlignment = System.Drawing.StringAlignment.Near,
                            Trimming = System.Drawing.StringTrimming.EllipsisWord
                        };

                        // Draw each line centered
                        for (int i = 0; i < lines.Length; i++)
                        {
                            var lineY = y + (i * lineHeight);
                            // Each line gets a box 2 pixels in from each side (140 wide at 144)
                            // and 4 pixels taller than the line step, centred horizontally by the
                            // StringFormat.
                            var lineRect = new System.Drawing.RectangleF(2, lineY, width - 4, lineHeight + 4);
                            graphics.DrawString(lines[i], font, textBrush, lineRect, format);
                        }

                        // Convert back to PNG
                        using (var outputStream = new MemoryStream())
                        {
                            bitmap.Save(outputStream, System.Drawing.Imaging.ImageFormat.Png);
                            return outputStream.ToArray();
                        }
                    }
                }
            }
            catch
            {
                // If text overlay fails, return original image
                return imageData;
            }
        }

        /// <summary>
        /// Only "#RRGGBB" is parsed as hex, e.g. "#FF8000" gives 255, 128, 0. Other strings go to
        /// Color.FromName: names like "Red" resolve, and unknown names give White, as bad hex
        /// digits do.
        /// </summary>
        private System.Drawing.Color ParseColor(string? colorHex)
        {
            // Null, empty or whitespace input gives White.
            if (string.IsNullOrWhiteSpace(colorHex))
                return System.Drawing.Color.White;

            try
            {
                if (colorHex.StartsWith("#") && colorHex.Length == 7)
                {
                    // A non-hex digit makes Convert.ToInt32 throw, and the catch below turns that
                    // into White.
                    var r = Convert.ToInt32(colorHex.Substring(1, 2), 16);
                    var g = Convert.ToInt32(colorHex.Substring(3, 2), 16);
                    var b = Convert.ToInt32(colorHex.Substring(5, 2), 16);
                    return System.Drawing.Color.FromArgb(r, g, b);
                }
                var named = System.Drawing.Color.FromName(colorHex);
                return named.IsKnownColor ? named : System.Drawing.Color.White;
            }
            catch
            {
                return System.Drawing.Color.White;
            }
        }

        /// <summary>
        /// Opens ButtonConfigDialog for one key on the current page, passing its existing config or
        /// null for a key with no config. The state is reloaded first so the dialog starts from
        /// what the store holds. On OK it is reloaded again and the grid and hardware key are
        /// refreshed; on cancel nothing is refreshed.
        /// </summary>
        private void ConfigureButton(string deviceId, int buttonIndex)
        {
            _state = _store.Load(_profileId);

            // Get current page
            var currentPage = _state.Pages.FirstOrDefault(p => p.Id == _state.CurrentPageId);
            var btn = currentPage?.Buttons.FirstOrDefault(b =>
                string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                && b.ButtonIndex == buttonIndex);

            // The dialog receives _state itself along with the profile, device and key.
            var dlg = new ButtonConfigDialog(_profileId, deviceId, buttonIndex, _state, btn)
            {
                Owner = this
            };

            // After OK the grid is rebuilt from the store, so it shows whatever the store holds
            // once the dialog has closed.
            if (dlg.ShowDialog() == true)
            {
                // Reload state to get any changes made by the dialog
                _state = _store.Load(_profileId);

                // Rebuild the button grid to show any changes
                LoadButtonGrid();

                // Update the StreamDeck device if connected
                StreamDeckRuntime.Instance.UpdateButtonDisplay(deviceId, buttonIndex);
            }
        }

        /// <summary>
        /// Stops the runtime preview started in the constructor, then restarts the runtime for the
        /// active profile: binding mode while ServiceGate reports running, preview otherwise.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Restore previous state
            StreamDeckRuntime.Instance.Stop();
            var activeProfileId = TryGetActiveProfileId();
            // With no active profile, or a failed lookup, the runtime stays stopped.
            if (activeProfileId != Guid.Empty)
            {
                if (ServiceGate.IsRunning)
                {
                    // Restore binding mode for the active profile
                    StreamDeckRuntime.Instance.StartForProfile(activeProfileId);
                }
                else
                {
                    // Restore preview for the active profile
                    StreamDeckRuntime.Instance.StartPreview(activeProfileId);
                }
            }
        }

        /// <summary>
        /// Any exception from ProfileStore is turned into Guid.Empty, which OnClosed reads as
        /// having no active profile.
        /// </summary>
        private static Guid TryGetActiveProfileId()
        {
            try
            {
                var store = new ProfileStore();
                var active = store.GetActiveProfile();
                return active?.Id ?? Guid.Empty;
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        // --- Helper Classes ---

        public class ButtonViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Only PreviewImage raises PropertyChanged. The other properties are set once when
            /// LoadButtonGrid builds the tile, so changing them later needs a grid rebuild.
            /// </summary>
            public int ButtonIndex { get; set; }
            public string Label { get; set; } = string.Empty;
            public bool HasPreview { get; set; }

            // Commands
            public ICommand? ConfigureCommand { get; set; }
            public ICommand? CopyCommand { get; set; }
            public ICommand? PasteCommand { get; set; }
            public ICommand? ClearCommand { get; set; }

            public bool CanPaste { get; set; }

            private BitmapImage? _previewImage;
            public BitmapImage? PreviewImage
            {
                get => _previewImage;
                // Raising PropertyChanged here is what lets ToggleButtonPreview swap one tile's
                // image in place.
                set { _previewImage = value; OnPropertyChanged(nameof(PreviewImage)); }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Wraps a parameterless action. Execute ignores the command parameter, so each tile's key
        /// is fixed by the values captured in its lambda.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action _execute;
            public RelayCommand(Action execute) => _execute = execute;
            /// <summary>
            /// The event accessors are empty, so the command never signals that CanExecute has
            /// changed.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            /// <summary>
            /// CanExecute returns true for every parameter, so paste and clear buttons stay
            /// enabled.
            /// </summary>
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute();
        }
    }
}
