/*
 * Shows a tool launcher window whose tools sit in collapsible category panels. The constructor
 * fills each panel with clickable cards built by CreateToolItem, and each card holds a deferred
 * action. Clicking a card opens an owned modal dialog, starts an executable from the Assets
 * folder, or calls a service. Orphan cleanup runs a preview scan, asks the user to confirm, and
 * only then runs the real removal. Every owned window gets this window as owner and falls back to
 * the main window if that assignment throws.
 */
using HangarControl.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace HangarControl.Views.Tools
{
    public partial class ToolsWindow : Window
    {
        /// <summary>
        /// InitializeComponent must run first because the named panels and expanders used by the
        /// later calls are created from the XAML. Each Populate method clears its panel before
        /// adding, so running one again rebuilds it instead of adding duplicates.
        /// </summary>
        public ToolsWindow()
        {
            InitializeComponent();
            InitializeCategories();
            PopulateSystemTools();
            PopulateMsfsTools();
            PopulateDcsTools();
        }

        /// <summary>
        /// CategoryHeader_Click treats a Visible panel as expanded, so this starting state decides
        /// what the first header click does: the first click on each header collapses it.
        /// </summary>
        private void InitializeCategories()
        {
            // All categories start expanded
            SystemTools.Visibility = Visibility.Visible;
            MsfsTools.Visibility = Visibility.Visible;
            AtsTools.Visibility = Visibility.Visible;
            DcsTools.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Cards are added in display order, top to bottom. Each lambda only captures the action,
        /// so nothing opens or launches until its card is clicked.
        /// </summary>
        private void PopulateSystemTools()
        {
            SystemTools.Children.Clear();

            var processPriorityItem = CreateToolItem(
                "⚡ Process Priority Manager",
                "Automatically set CPU priority for specific applications, and keep sims on 3D V-Cache cores",
                () => OpenProcessPriorityManager()
            );
            SystemTools.Children.Add(processPriorityItem);

            var snapshotItem = CreateToolItem(
                "📸 Snapshot Manager",
                "Create and restore VM-style snapshots of HangarControl configs and mod directories",
                () => OpenSnapshotManager()
            );
            SystemTools.Children.Add(snapshotItem);

            var hcVariableManagerItem = CreateToolItem(
                "📊 HC Variable Manager",
                "Create and manage named numeric variables for use in bindings and conditions",
                () => OpenHcVariableManager()
            );
            SystemTools.Children.Add(hcVariableManagerItem);

            var bindingListItem = CreateToolItem(
                "📋 Binding List",
                "View, search, and export every binding active in the current profile (floating, always-on-top option)",
                () => OpenBindingList()
            );
            SystemTools.Children.Add(bindingListItem);

            var simVrOptItem = CreateToolItem(
                "🥽 SimVR Optimizer",
                "Optimize VR performance settings for flight simulators",
                () => LaunchExternalTool("SimVROptimizer.exe")
            );
            SystemTools.Children.Add(simVrOptItem);

            var cleanupItem = CreateToolItem(
                "🧹 Clean Up Orphaned Data",
                "Reclaim leftover profile/hangar folders and binding entries from deleted or renamed profiles",
                () => RunOrphanCleanup()
            );
            SystemTools.Children.Add(cleanupItem);
        }

        private void PopulateMsfsTools()
        {
            MsfsTools.Children.Clear();

            var msfs2020Item = CreateToolItem(
                "⚙️ MSFS 2020 Configuration Manager",
                "Edit UserCfg.opt settings and manage configuration profiles for MSFS 2020",
                () => OpenMsfsConfigWindow(false)
            );
            MsfsTools.Children.Add(msfs2020Item);

            var msfs2024Item = CreateToolItem(
                "⚙️ MSFS 2024 Configuration Manager",
                "Edit UserCfg.opt settings and manage configuration profiles for MSFS 2024",
                () => OpenMsfsConfigWindow(true)
            );
            MsfsTools.Children.Add(msfs2024Item);
        }

        private void PopulateDcsTools()
        {
            DcsTools.Children.Clear();

            var dcsExportItem = CreateToolItem(
                "📡 DCS Export Manager",
                "Manage DCS World export scripts and configurations",
                () => LaunchExternalTool("DCSExportManager.exe")
            );
            DcsTools.Children.Add(dcsExportItem);

            var dcsDumpItem = CreateToolItem(
                "🔍 DCS Export Data Dump",
                "Dump all available DCS export function data to the log (requires active DCS connection)",
                () => DumpDcsExportData()
            );
            DcsTools.Children.Add(dcsDumpItem);
        }

        /// <summary>
        /// Nothing is returned to the caller. The service is asked to write the dump, and the user
        /// is told to look in the log for it.
        /// </summary>
        private void DumpDcsExportData()
        {
            var service = Services.DCS.DcsControlService.Instance;
            // Without a connection there is nothing to request from, so the user gets a warning
            // and no request is sent.
            if (!service.IsConnected)
            {
                CustomMessageBox.Show(this, "DCS is not connected. Start a mission first.", "Not Connected",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            service.RequestExportDump();
            CustomMessageBox.Show(this,
                "Export dump requested. Check the HC log for DCS-DUMP entry.",
                "Dump Requested",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Uses one service instance for both passes, and the order is fixed: DryRun, then a
        /// summary and confirmation, then Execute. Cancelling or a failed scan leaves everything
        /// untouched.
        /// </summary>
        private void RunOrphanCleanup()
        {
            var svc = new Services.Maintenance.OrphanReaperService();

            // Scan first (no changes) so the user can confirm exactly what will go.
            Services.Maintenance.OrphanReaperService.ReapReport preview;
            try
            {
                // Any exception from the scan stops the method here, before a confirmation can be
                // shown or Execute can run.
                preview = svc.DryRun();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    "Could not scan for orphaned data:\n\n" + ex.Message,
                    "Cleanup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // These totals decide between the "nothing found" message and the confirmation prompt.
            int folderOrphans = preview.TotalFolderOrphans;
            int storeOrphans = preview.TotalStoreOrphans;

            // Build the confirmation summary (honest about aborted tiers).
            var summary = new System.Text.StringBuilder();
            // An aborted tier shows its abort reason instead of counts, so the user isn't shown a
            // misleading zero for a tier that wasn't scanned.
            if (preview.FolderTierAborted)
                summary.AppendLine($"Folders: skipped — {preview.FolderAbortReason}");
            else
                summary.AppendLine($"Folders: {folderOrphans} orphaned ({preview.OrphanedHangarFolders.Count} hangar, {preview.OrphanedProfileFolders.Count} profile)");

            if (preview.StoreTierAborted)
                summary.AppendLine($"Binding entries: skipped — {preview.StoreAbortReason}");
            else
                summary.AppendLine($"Binding entries: {storeOrphans} orphaned ({preview.OrphanedButtonDevices.Count} button, {preview.OrphanedAxisDevices.Count} axis, {preview.OrphanedLedDevices.Count} LED, {preview.OrphanedLayerKeys.Count} layer)");

            // Both totals zero means there is nothing to confirm. The header is put in front of
            // the tier lines and an information box is shown, and TrimEnd removes the trailing
            // newline left by AppendLine.
            if (folderOrphans == 0 && storeOrphans == 0)
            {
                summary.Insert(0, "No orphaned data found to remove.\n\n");
                CustomMessageBox.Show(this, summary.ToString().TrimEnd(),
                    "Cleanup", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The same builder is reused: the warning header goes in front and the prompt goes
            // after the tier lines from the preview.
            summary.Insert(0, "The following will be permanently removed:\n\n");
            summary.AppendLine();
            summary.AppendLine("This cannot be undone. Proceed?");

            var confirm = CustomMessageBox.Show(this, summary.ToString(),
                "Confirm Cleanup", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Cancel, or closing the box any other way, returns before Execute, so nothing is
            // removed.
            if (confirm != MessageBoxResult.OK)
                return;

            Services.Maintenance.OrphanReaperService.ReapReport report;
            try
            {
                // Execute is a separate pass, and the completion message uses its report rather
                // than the preview. Its counts can therefore differ from what was confirmed.
                report = svc.Execute();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    "Cleanup failed:\n\n" + ex.Message,
                    "Cleanup Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            CustomMessageBox.Show(this,
                $"Removed {report.TotalFolderOrphans} folder(s) and {report.TotalStoreOrphans} binding entr(ies).",
                "Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds one tool card: a rounded Border holding a single star-width grid column with a
        /// title and a wrapping description. The Border itself carries the hover styling and the
        /// click action.
        /// </summary>
        private Border CreateToolItem(string title, string description, Action onClick)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(ThemePalette.BgColor(13, 13, 13)),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var stackPanel = new StackPanel();

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ThemePalette.FgColor(224, 224, 224))
            };
            stackPanel.Children.Add(titleText);

            var descText = new TextBlock
            {
                Text = description,
                FontSize = 11,
                Foreground = new SolidColorBrush(ThemePalette.FgColor(153, 153, 153)),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            stackPanel.Children.Add(descText);

            grid.Children.Add(stackPanel);
            border.Child = grid;

            // Hover swaps in a lighter background and a coloured outline, and MouseLeave restores
            // the exact resting brushes set above. Together they work as a two-state toggle.
            border.MouseEnter += (s, e) =>
            {
                border.Background = new SolidColorBrush(ThemePalette.BgColor(26, 26, 26));
                border.BorderBrush = new SolidColorBrush(ThemePalette.LineColor(192, 64, 0));
            };
            border.MouseLeave += (s, e) =>
            {
                border.Background = new SolidColorBrush(ThemePalette.BgColor(13, 13, 13));
                border.BorderBrush = System.Windows.Media.Brushes.Transparent;
            };
            // The event is marked handled before the action runs, so routed handlers higher up
            // that don't ask for handled events skip this click. A null action is ignored.
            border.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                onClick?.Invoke();
            };

            return border;
        }

        /// <summary>
        /// Reads the active profile from a new ProfileStore each time it opens. Any exception, from
        /// the store or the window, is reported in an error box instead of being thrown.
        /// </summary>
        private void OpenBindingList()
        {
            try
            {
                var store = new Services.ProfileStore();
                var active = store.GetActiveProfile();
                if (active == null)
                {
                    CustomMessageBox.Show(this,
                        "No active profile. Activate a profile first to view its bindings.",
                        "No Active Profile", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var win = new Views.BindingListWindow(active.Id, active.Name, false);
                // WPF throws InvalidOperationException when the owner can't be used, for example a
                // window not yet shown. In that case the main window becomes the owner.
                try { win.Owner = this; }
                catch (InvalidOperationException) { win.Owner = Application.Current.MainWindow; }
                // Show returns at once, so the list can stay open beside other windows. The modal
                // tools use ShowDialog instead.
                win.Show();   // non-modal
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    "Failed to open Binding List: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenProcessPriorityManager()
        {
            // The dialog only opens while this window is loaded and visible; otherwise the click
            // does nothing.
            if (!IsLoaded || !IsVisible)
                return;

            var window = new ProcessPriorityManager();
            try
            {
                window.Owner = this;
            }
            catch (InvalidOperationException)
            {
                window.Owner = Application.Current.MainWindow;
            }
            // ShowDialog blocks until the manager is closed.
            window.ShowDialog();
        }

        private void OpenMsfsConfigWindow(bool msfs2024)
        {
            // Same visibility guard as the other modal tools. The flag is passed on unchanged to
            // pick the 2020 or 2024 configuration.
            if (!IsLoaded || !IsVisible)
                return;

            var window = new Views.Tools.MsfsConfigWindow(msfs2024);
            try
            {
                window.Owner = this;
            }
            catch (InvalidOperationException)
            {
                window.Owner = Application.Current.MainWindow;
            }
            window.ShowDialog();
        }

        /// <summary>
        /// Lets the user drag the window from its background. Clicks whose Source is a Border are
        /// left out, and DragMove throws InvalidOperationException if the button is no longer
        /// pressed, which the catch ignores.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                // Don't drag the window when the user clicks on a tool item
                if (e.Source is not Border)
                {
                    try { DragMove(); }
                    catch (InvalidOperationException) { /* button already released */ }
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The title bar always drags, without the Border check, because it has no tool cards.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch (InvalidOperationException) { /* button already released */ }
            }
        }

        /// <summary>
        /// The header Border's Tag picks which expander arrow and panel to toggle. A missing tag,
        /// an empty tag or an unknown tag leaves both null, and nothing changes.
        /// </summary>
        private void CategoryHeader_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;

            var tag = border.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;

            // Find the matching expander indicator and children panel
            TextBlock? expander = null;
            StackPanel? panel = null;

            switch (tag)
            {
                case "System":
                    expander = SystemExpander;
                    panel = SystemTools;
                    break;
                case "MSFS":
                    expander = MsfsExpander;
                    panel = MsfsTools;
                    break;
                case "ATS":
                    expander = AtsExpander;
                    panel = AtsTools;
                    break;
                case "DCS":
                    expander = DcsExpander;
                    panel = DcsTools;
                    break;
            }

            if (panel != null && expander != null)
            {
                // Example: a Visible panel becomes Collapsed and its arrow shows "▶"; clicking
                // again makes it Visible and the arrow shows "▼".
                var isExpanded = panel.Visibility == Visibility.Visible;
                panel.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
                expander.Text = isExpanded ? "▶" : "▼";
            }
        }

        private void BtnAddCategory_Click(object sender, RoutedEventArgs e)
        {
            CustomMessageBox.Show(this, "Add Category functionality will be implemented in the next phase.", "Coming Soon", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Resolves the executable as BaseDirectory\Assets\&lt;exeName&gt;. For example
        /// "SimVROptimizer.exe" is looked up in the Assets folder beside the application. A missing
        /// file gets a warning, and any launch exception gets an error box.
        /// </summary>
        private void LaunchExternalTool(string exeName)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string exePath = Path.Combine(baseDir, "Assets", exeName);
                if (!File.Exists(exePath))
                {
                    CustomMessageBox.Show(this, $"Could not find {exeName} in the application directory.", 
                        "Tool Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // UseShellExecute starts the file through the Windows shell as a separate process,
                // and the result isn't waited on.
                Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to launch {exeName}: {ex.Message}", "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only building the view is guarded. A failure there is logged with an error code and
        /// shown to the user together with the reason text from SnapshotOpenReason.
        /// </summary>
        private void OpenSnapshotManager()
        {
            if (!IsLoaded || !IsVisible)
                return;

            Views.Tools.SnapshotManagerView view;
            try
            {
                view = new Views.Tools.SnapshotManagerView();
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ToolsWindow", "TW-SNAP-E001",
                    "The Snapshot Manager could not be opened", ex);
                CustomMessageBox.Show(this,
                    "The Snapshot Manager could not be opened.\n\n" + SnapshotOpenReason(ex),
                    "Snapshot Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                view.Owner = this;
            }
            catch (InvalidOperationException)
            {
                view.Owner = Application.Current.MainWindow;
            }
            view.ShowDialog();
        }

        /// <summary>
        /// Collects the distinct messages of the exception chain and adds the
        /// configured snapshot folder.
        /// </summary>
        private static string SnapshotOpenReason(Exception ex)
        {
            var messages = new System.Collections.Generic.List<string>();
            // Walks the exception and each inner exception in turn, removing null characters and
            // trimming spaces. For example an outer "Access denied" wrapping the same text yields
            // one line, because repeated and empty messages are skipped.
            for (var e = ex; e != null; e = e.InnerException)
            {
                var msg = (e.Message ?? "").Replace("\0", "").Trim();
                if (msg.Length > 0 && !messages.Contains(msg))
                    messages.Add(msg);
            }
            // If every message was empty, the exception type name is shown instead, so the box
            // never gives no reason at all.
            if (messages.Count == 0)
                messages.Add("No reason was given (" + ex.GetType().Name + ").");

            string folder;
            try
            {
                // A blank SnapshotPath setting is shown as the default folder under the user's
                // Documents folder, HangarControl\Snapshots; any other value is shown as it is.
                var settings = Services.Caching.SettingsCache.Instance.GetMainSettings();
                folder = string.IsNullOrWhiteSpace(settings.SnapshotPath)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "HangarControl", "Snapshots")
                    : settings.SnapshotPath;
            }
            catch
            {
                // Any failure reading settings still produces a folder line, so building the error
                // message never throws.
                folder = "(could not be read from Settings)";
            }

            return string.Join("\n", messages) + "\n\n" +
                   "Snapshot folder: " + folder + "\n\n" +
                   "The HangarControl log has the full details.";
        }

        /// <summary>
        /// Opens the variable manager as a modal dialog. Because ShowDialog blocks, the runtime
        /// reload below runs only after the dialog has closed, so it picks up every change made
        /// there.
        /// </summary>
        private void OpenHcVariableManager()
        {
            if (!IsLoaded || !IsVisible)
                return;

            var dlg = new Views.ControlBindings.HcVariableManagerDialog();
            try
            {
                dlg.Owner = this;
            }
            catch (InvalidOperationException)
            {
                dlg.Owner = Application.Current.MainWindow;
            }
            dlg.ShowDialog();
            // Runtime singleton must reload definitions after manager closes
            Services.ControlBindings.HcVariableRuntime.Instance.ReloadDefinitions();
        }
    }
}
