/*
 * Lets the user edit one profile's Flight Instrument Panel setup: pick a panel, then one of its
 * pages, then one of its ten controls. Each pick drives the next through SelectPanel, RefreshPages
 * and SelectPage, then SelectControl. Page, binding and look edits change the loaded _state in
 * place, and Save writes it out and asks LogitechFipRuntime to reload. Panel names, numbers and
 * rotation go through SavePanels instead. The shared _loading flag is raised while lists and boxes
 * are filled from code, so their change handlers don't write back. A 200 ms timer copies the
 * selected device's frame into a preview bitmap, and device plug events rebuild the panel list on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HangarControl.Devices.LogitechFip;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Input;
using HangarControl.Services.LogitechFip;
using HangarControl.Services.LogitechSwitchPanel;
using HangarControl.Services.TouchPanel;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.LogitechSwitchPanel;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace HangarControl.Views.LogitechFip
{
    public partial class LogitechFipConfigView : Window
    {
        /// <summary>
        /// Used for control button backgrounds in RefreshControlButtons. BoundBrush marks a control
        /// the current page binds, PageButtonBrush marks an S button that brings up a page, and
        /// UnboundBrush covers everything else.
        /// </summary>
        private static readonly Brush BoundBrush = new SolidColorBrush(Color.FromRgb(122, 44, 0));
        private static readonly Brush UnboundBrush = new SolidColorBrush(Color.FromRgb(42, 46, 53));
        private static readonly Brush PageButtonBrush = new SolidColorBrush(Color.FromRgb(16, 70, 110));
        /// <summary>
        /// SelectControl uses SelectedBorder for the chosen control's border and NormalBorder for
        /// the other nine.
        /// </summary>
        private static readonly Brush SelectedBorder = new SolidColorBrush(Color.FromRgb(0xFF, 0x80, 0x30));
        private static readonly Brush NormalBorder = new SolidColorBrush(Color.FromRgb(58, 64, 72));

        private readonly LogitechFipStore _store = new LogitechFipStore();
        private readonly Guid _profileId;
        /// <summary>
        /// Loaded once in the constructor. Every page, binding, look and enable edit changes this
        /// object in place, and Save writes the whole of it back.
        /// </summary>
        private LogitechFipStore.State _state;
        /// <summary>
        /// Panel number, name and rotation for each serial, matched ignoring case. RefreshPanelList
        /// rebuilds it from LogitechFipStore.PanelsFor, and SavePanels stores it apart from _state.
        /// </summary>
        private Dictionary<string, FipPanelInfo> _panels = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled in the constructor in the order S1 to S6, then the four knob directions. Each
        /// button's Tag holds the control name that bindings and looks are keyed by.
        /// </summary>
        private readonly List<Button> _controlButtons;

        private string? _serial;                     // the selected panel
        private FipPage? _page;                      // the selected page
        /// <summary>
        /// Not reset when the page changes, so the same control stays selected while moving between
        /// pages.
        /// </summary>
        private string _control = "S1";              // the control whose binding is being edited
        /// <summary>
        /// True while lists and boxes are filled from code. The change handlers check it so that
        /// filling a control isn't taken as a user edit and saved.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Count of connected devices from the last RefreshPanelList. RefreshStatus reads it on
        /// every timer pass.
        /// </summary>
        private int _connected;

        public LogitechFipConfigView(Guid profileId)
        {
            InitializeComponent();
            ThemePalette.PinDark(this);

            _profileId = profileId;
            // Read once here. Later changes made by other windows reach this view only through the
            // stores it reloads explicitly, such as the touch panel list.
            _state = _store.Load(profileId);
            // RefreshControlButtons casts each button's Tag to string. Every button in this list
            // must carry its control name as a string Tag.
            _controlButtons = new List<Button> { BtnS1, BtnS2, BtnS3, BtnS4, BtnS5, BtnS6, BtnLeftCCW, BtnLeftCW, BtnRightCCW, BtnRightCW };
            // _bitmap and _preview are declared near the bottom of the class. Field initializers
            // run before the constructor body, so both already exist here.
            ImgPreview.Source = _bitmap;

            // Each timer tick redraws the preview. It also refreshes the status line, at most
            // every two seconds.
            _preview.Tick += (_, _) => UpdatePreview();

            // Work that needs the window on screen: the timer, the device event subscription, the
            // first panel list and the driver banner.
            Loaded += (_, _) =>
            {
                // Ask the runtime to re-read its copy of the settings.
                LogitechFipRuntime.Instance.ReloadConfigurations();
                _preview.Start();
                FipManager.Instance.DevicesChanged += OnDevicesChanged;
                RefreshPanelList();
                // The banner check runs without being awaited. It finishes later on the UI thread
                // and only sets banner visibility and text.
                _ = RefreshBannerAsync();
            };
            // Stops the timer and unsubscribes from the FipManager singleton, so device changes no
            // longer call into a closed window.
            Closed += (_, _) =>
            {
                _preview.Stop();
                FipManager.Instance.DevicesChanged -= OnDevicesChanged;
            };
        }

        // A FIP plugged in or out. Marshal onto the UI thread, then refresh and check the driver
        // again.
        private void OnDevicesChanged()
        {
            // BeginInvoke queues the work rather than blocking, so the thread that raised the
            // event doesn't wait for the list to rebuild.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshPanelList();
                _ = RefreshBannerAsync();
            }));
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, hence the check before
            // dragging the borderless window.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            // Pending text in the three boxes is saved first, because clicking Done doesn't take
            // focus away from them.
            CommitText();
            Close();
        }

        // Flush any text still in a box. Clicking Done (or anything else) does not move
        // focus the way selecting another panel or page does, so the label or name being
        // typed would otherwise be lost.
        private void CommitText()
        {
            // Each handler keeps its own guards, so a box with no panel or page behind it simply
            // returns.
            TxtPanelName_LostFocus(this, new RoutedEventArgs());
            TxtPageName_LostFocus(this, new RoutedEventArgs());
            TxtLabel_LostFocus(this, new RoutedEventArgs());
        }

        private void Save()
        {
            try
            {
                // If the write throws, the reload is skipped and the error is shown. The in-memory
                // _state keeps the change either way.
                _store.Save(_profileId, _state);
                LogitechFipRuntime.Instance.ReloadConfigurations();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "The FIP settings could not be saved.\n\n" + ex.Message,
                    "Save Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The static store call takes no profile id, so panel numbering, names and rotation are
        /// kept apart from this profile's state.
        /// </summary>
        private void SavePanels()
        {
            LogitechFipStore.SavePanels(_panels);
            LogitechFipRuntime.Instance.ReloadConfigurations();
        }

        private async Task RefreshBannerAsync()
        {
            // The driver, service and process checks run on a worker thread so the window stays
            // responsive. The results come back as one tuple.
            var (problem, spad, path, stopped) = await Task.Run(() =>
            {
                var problem = FipManager.DriverProblem();
                // When DriverProblem reports nothing but the manager's state is NotInstalled, this
                // install hint becomes the problem shown instead.
                if (problem == null && FipManager.Instance.State == FipDriverState.NotInstalled)
                {
                    problem = "Logitech's Flight Instrument Panel driver isn't installed. Install it from " +
                              "Logitech's support page for the Flight Instrument Panel (right click the " +
                              "installer and pick Run as administrator), then restart HangarControl.";
                }
                // The service is checked only when a problem was found, so the Start Service
                // button can appear only alongside a warning.
                var stopped = problem != null && FipManager.ServiceIsStopped();
                return (problem, FipManager.IsSpadRunning(), FipManager.Instance.DriverPath, stopped);
            });

            // Up to two warnings, one per line. The banner collapses when there are none.
            var warnings = new List<string>();
            if (problem != null) warnings.Add(problem);
            if (spad) warnings.Add("SPAD.neXt is running. If it's also set to use your FIPs, the two programs will fight over them.");
            BannerBorder.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtBanner.Text = string.Join("\n", warnings);
            BtnStartService.Visibility = stopped ? Visibility.Visible : Visibility.Collapsed;
        }

        // Starts Logitech's DirectOutput service.
        private async void BtnStartService_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the service starts so it can't be clicked twice. The
            // finally block re-enables it even if the start throws.
            BtnStartService.IsEnabled = false;
            try
            {
                // StartService returns an error message, or null on success.
                var error = await Task.Run(FipManager.StartService);
                if (error != null)
                {
                    CustomMessageBox.Show(this, error, "Saitek DirectOutput Service", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // The banner is checked again so it hides once the service runs, or keeps showing
                // what is still wrong.
                await RefreshBannerAsync();
            }
            finally
            {
                BtnStartService.IsEnabled = true;
            }
        }

        // --- Panels -------------------------------------------------------------

        private void RefreshPanelList()
        {
            // Serials of the devices plugged in right now.
            var serials = FipManager.Instance.Devices.Select(d => d.Serial).ToList();
            // Configured panels plus connected ones, with duplicates dropped ignoring case. For
            // example, configured "A1" and connected "a1" and "B2" give "A1" and "B2". An
            // unplugged configured panel stays listed and is marked not connected.
            var known = _state.Panels.Keys.Concat(serials).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The loop below looks up _panels[serial] for every known serial, so PanelsFor must
            // return an entry for each one.
            _panels = LogitechFipStore.PanelsFor(known);

            // Clearing and refilling the list raises SelectionChanged, which the guard turns into
            // a no-op until the list is complete.
            _loading = true;
            // The old selection is remembered so it can be restored after the items are rebuilt.
            var keep = _serial;
            LstPanels.Items.Clear();
            // The list is ordered by panel number, not by serial.
            foreach (var serial in known.OrderBy(s => _panels[s].Number))
            {
                var panel = _panels[serial];
                var online = serials.Contains(serial, StringComparer.OrdinalIgnoreCase);
                var name = string.IsNullOrWhiteSpace(panel.Name) ? "Flight Instrument Panel" : panel.Name;
                LstPanels.Items.Add(new ListBoxItem
                {
                    Content = $"{panel.Number}.  {name}" + (online ? "" : "  (not connected)"),
                    Tag = serial,
                    ToolTip = "Serial number " + serial
                });
            }
            _loading = false;

            // The previous serial is reselected if it is still listed, otherwise the first item.
            // Setting SelectedItem after _loading is cleared fires SelectionChanged, which calls
            // SelectPanel.
            var first = LstPanels.Items.Cast<ListBoxItem>().FirstOrDefault(i => string.Equals((string?)i.Tag, keep, StringComparison.OrdinalIgnoreCase))
                        ?? LstPanels.Items.Cast<ListBoxItem>().FirstOrDefault();
            LstPanels.SelectedItem = first;
            // An empty list leaves the selection null, which doesn't fire SelectionChanged, so the
            // empty state is applied here directly.
            if (first == null)
            {
                SelectPanel(null);
            }

            _connected = serials.Count;
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            // "1 FIP connected" versus, for example, "3 FIPs connected". The cases below add the
            // reason the pages may not be showing.
            var text = _connected == 1
                ? "1 FIP connected"
                : $"{_connected} FIPs connected";

            var runtime = GlobalInputRuntime.Instance;
            if (!runtime.IsRunning)
            {
                text += ". Services are stopped, so the FIPs show their number. Start Services to see your pages";
            }
            else if (runtime.ActiveProfileId != _profileId)
            {
                string? running = null;
                try
                {
                    // The store is loaded only to name the running profile. Any failure falls back
                    // to "a different one".
                    running = new ProfileStore().Load().Profiles.FirstOrDefault(p => p.Id == runtime.ActiveProfileId)?.Name;
                }
                catch
                {
                    // The name is only for the status line.
                }
                text += ". The running profile is " + (running ?? "a different one")
                    + ", so these pages show when this profile runs";
            }
            else if (LogitechFipRuntime.Instance.ActiveProfileId != _profileId)
            {
                // The profile is running but the FIPs weren't started for it. Bring them up now.
                App.Logger?.LogWarning(nameof(LogitechFipConfigView), "FIPV-W001",
                    "This profile is running but the FIPs weren't started for it; starting them");
                var profile = _profileId;
                // The start runs on a worker thread. RefreshStatus runs every two seconds from the
                // timer, so the request is made again on each pass until the runtime reports this
                // profile as active.
                _ = Task.Run(() => LogitechFipRuntime.Instance.StartForProfile(profile));
            }

            TxtStatus.Text = text;
        }

        private void LstPanels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made from code are ignored here. RefreshPanelList applies its own
            // selection once _loading is cleared.
            if (_loading)
            {
                return;
            }

            // Each list item's Tag holds the panel's serial number.
            var select = (LstPanels.SelectedItem as ListBoxItem)?.Tag as string;
            SelectPanel(select);
        }

        private void SelectPanel(string? serial)
        {
            // Set first, because the Setup property and every handler below read _serial.
            _serial = serial;

            _loading = true;
            var any = serial != null;
            // Panel fields and panel buttons are enabled only while a panel is selected.
            TxtPanelName.IsEnabled = CmbRotation.IsEnabled = ChkEnabled.IsEnabled = any;
            BtnPanelUp.IsEnabled = BtnPanelDown.IsEnabled = BtnPageAdd.IsEnabled = BtnGaugeAdd.IsEnabled = BtnSixPack.IsEnabled = any;

            if (serial != null)
            {
                var panel = _panels[serial];
                TxtPanelName.Text = panel.Name ?? "";
                SelectTag(CmbRotation, panel.Rotation.ToString());
                // The box is ticked when the provider id for this serial appears in
                // EnabledDevices, matched ignoring case.
                ChkEnabled.IsChecked = _state.EnabledDevices.Contains(LogitechFipProvider.IdFor(serial), StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                TxtPanelName.Text = "";
                ChkEnabled.IsChecked = false;
            }
            _loading = false;

            // A newly selected panel starts on its first page.
            RefreshPages(null);
        }

        /// <summary>
        /// Null when no panel is selected. Otherwise it returns the stored FipSetup, adding an
        /// empty one to _state.Panels for a serial that has none. Reading Setup can therefore add
        /// an entry, which the next Save writes out.
        /// </summary>
        private FipSetup? Setup => _serial == null ? null : _state.Panels.TryGetValue(_serial, out var s) ? s : _state.Panels[_serial] = new FipSetup();

        // Swaps this panel's number with the one next to it in the numbering.
        private void MovePanel(int direction)
        {
            if (_serial == null)
            {
                return;
            }
            // Panels are ranked by number, and the selected one swaps numbers with its neighbour.
            // A direction of -1 moves up and +1 moves down.
            var ordered = _panels.OrderBy(p => p.Value.Number).ToList();
            var index = ordered.FindIndex(p => string.Equals(p.Key, _serial, StringComparison.OrdinalIgnoreCase));
            var other = index + direction;
            // At either end nothing happens. For example, moving the panel at index 0 up gives
            // other = -1.
            if (index < 0 || other < 0 || other >= ordered.Count)
            {
                return;
            }

            var mine = ordered[index].Value;
            var theirs = ordered[other].Value;
            (mine.Number, theirs.Number) = (theirs.Number, mine.Number);
            SavePanels();
            // The rebuilt list is reordered by number and keeps _serial selected.
            RefreshPanelList();
        }

        private void BtnPanelUp_Click(object sender, RoutedEventArgs e) => MovePanel(-1);
        private void BtnPanelDown_Click(object sender, RoutedEventArgs e) => MovePanel(+1);

        private void BtnIdentify_Click(object sender, RoutedEventArgs e)
        {
            CommitText();
            // Pending text is committed first. The identify call then runs on a worker thread.
            _ = Task.Run(() => LogitechFipRuntime.Instance.IdentifyAll());
        }

        private void TxtPanelName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Also called directly by CommitText, so it must cope with no panel being selected.
            if (_loading || _serial == null)
            {
                return;
            }
            var name = TxtPanelName.Text.Trim();
            var panel = _panels[_serial];
            // An unchanged name returns early and doesn't save.
            if ((panel.Name ?? "") == name)
            {
                return;
            }
            // A blank name is stored as null, which the list shows as "Flight Instrument Panel".
            panel.Name = name.Length == 0 ? null : name;
            SavePanels();
            // The list is rebuilt to show the new name. The reselection this causes runs
            // SelectPanel again, which moves back to the panel's first page.
            RefreshPanelList();
        }

        private void CmbRotation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo item's tag is the rotation in degrees. A tag that doesn't parse is
            // ignored.
            if (_loading || _serial == null || !int.TryParse(SelectedTag(CmbRotation), out var degrees))
            {
                return;
            }
            _panels[_serial].Rotation = degrees;
            SavePanels();
        }

        private void ChkEnabled_Click(object sender, RoutedEventArgs e)
        {
            if (_serial == null)
            {
                return;
            }
            var id = LogitechFipProvider.IdFor(_serial);
            // Every case-variant of the id is removed before it is re-added, so EnabledDevices
            // holds it at most once.
            _state.EnabledDevices.RemoveAll(d => string.Equals(d, id, StringComparison.OrdinalIgnoreCase));
            if (ChkEnabled.IsChecked == true)
            {
                _state.EnabledDevices.Add(id);
            }
            Save();
        }

        // --- Pages ---------------------------------------------------------------

        private void RefreshPages(FipPage? select)
        {
            // Guarded so that clearing and refilling LstPages doesn't trigger SelectPage partway
            // through.
            _loading = true;
            LstPages.Items.Clear();
            var setup = Setup;
            if (setup != null)
            {
                foreach (var page in setup.Pages)
                {
                    LstPages.Items.Add(new ListBoxItem
                    {
                        Content = page.Button == null ? page.Name : $"{page.Button}   {page.Name}",
                        Tag = page
                    });
                }
            }
            _loading = false;

            // The given page is reselected by reference if it is still present, otherwise the
            // first page. As with panels, an empty list needs an explicit SelectPage(null).
            var item = LstPages.Items.Cast<ListBoxItem>().FirstOrDefault(i => ReferenceEquals(i.Tag, select))
                       ?? LstPages.Items.Cast<ListBoxItem>().FirstOrDefault();
            LstPages.SelectedItem = item;
            if (item == null)
            {
                SelectPage(null);
            }
        }

        private void LstPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading)
            {
                // The Tag holds the FipPage object itself, not an index.
                SelectPage((LstPages.SelectedItem as ListBoxItem)?.Tag as FipPage);
            }
        }

        private void SelectPage(FipPage? page)
        {
            // Must run while _page still points to the old page, so a label being typed is stored
            // on the page it was typed for.
            CommitLabel();
            _page = page;
            _loading = true;

            var any = page != null;
            PnlPage.Visibility = PnlControl.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            BtnPageUp.IsEnabled = BtnPageDown.IsEnabled = BtnPageDelete.IsEnabled = any;
            // Enabled whenever the panel has any pages, even with none selected.
            BtnButtonsInOrder.IsEnabled = (Setup?.Pages.Count ?? 0) > 0;
            foreach (var button in _controlButtons)
            {
                button.IsEnabled = any;
            }

            if (page != null)
            {
                TxtPageName.Text = page.Name;
                LoadPageButtons(page);
                SelectTag(CmbKind, page.Kind.ToString());
                SelectTag(CmbFps, page.RegionFps.ToString());
                SelectTag(CmbAuto, page.AutoShow.ToString());
                ChkLabels.IsChecked = page.ShowLabels;
                LoadTouchList(page);
                // A width of zero means no region has been picked. Otherwise the text reads, for
                // example, "400 x 300 at 10, 20".
                TxtRegion.Text = page.RegionWidth > 0
                    ? $"{page.RegionWidth} x {page.RegionHeight} at {page.RegionX}, {page.RegionY}"
                    : "Nothing picked yet";
                TxtImage.Text = string.IsNullOrWhiteSpace(page.ImagePath) ? "Nothing picked yet" : page.ImagePath!;
                ShowPageKind(page);
            }

            _loading = false;
            // The label was already committed at the top of this method, so SelectControl is told
            // not to commit again. It reloads the binding and look of _control for the new page.
            SelectControl(_control, commitLabel: false);
            // Control colours depend on the page's bindings, so they are recoloured for the new
            // page.
            RefreshControlButtons();
        }

        private void ShowPageKind(FipPage page)
        {
            // Exactly one of the touch, region and image panels is shown, matching the page kind.
            PnlTouch.Visibility = page.Kind == FipPageKind.TouchPanel ? Visibility.Visible : Visibility.Collapsed;
            // Gauge settings appear only for touch panel pages whose gauge has settings.
            BtnGaugeSettings.Visibility = page.Kind == FipPageKind.TouchPanel && FipGaugePages.HasSettings(page) ? Visibility.Visible : Visibility.Collapsed;
            PnlRegion.Visibility = page.Kind == FipPageKind.ScreenRegion ? Visibility.Visible : Visibility.Collapsed;
            PnlImage.Visibility = page.Kind == FipPageKind.Image ? Visibility.Visible : Visibility.Collapsed;
            // The condition row is hidden when auto-show is Off. The warning help text shows only
            // for the Warning mode.
            PnlAutoCondition.Visibility = page.AutoShow == FipAutoShow.Off ? Visibility.Collapsed : Visibility.Visible;
            TxtWarningHelp.Visibility = page.AutoShow == FipAutoShow.Warning ? Visibility.Visible : Visibility.Collapsed;
            TxtAutoCondition.Text = ConditionText(page.AutoVariable, page.AutoOperator, page.AutoValue);
        }

        /// <summary>
        /// For example, variable "X", operator "&gt;" and value "5" give "X &gt; 5". A blank
        /// variable reads "No condition set".
        /// </summary>
        private static string ConditionText(string? variable, string op, string? value)
            => string.IsNullOrWhiteSpace(variable) ? "No condition set" : $"{variable} {op} {value}";

        private void LoadTouchList(FipPage page)
        {
            // Rebuilt from all global touch panels, sorted by name ignoring case. Each item's Tag
            // holds the panel Guid.
            CmbTouch.Items.Clear();
            foreach (var cfg in TouchPanelStore.LoadAllGlobal().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                CmbTouch.Items.Add(new ComboBoxItem { Content = $"{cfg.Name}  ({cfg.Width} x {cfg.Height})", Tag = cfg.Id });
            }
            // If no panel matches the page's TouchPanelId, the selection is left empty.
            CmbTouch.SelectedItem = CmbTouch.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (Guid)i.Tag == page.TouchPanelId);
        }

        private void BtnPageAdd_Click(object sender, RoutedEventArgs e)
        {
            var setup = Setup;
            if (setup == null)
            {
                return;
            }
            // With two pages already present, the new one is named "Page 3". It is added before
            // GiveFreeButton is called.
            var page = new FipPage { Name = $"Page {setup.Pages.Count + 1}" };
            setup.Pages.Add(page);
            setup.GiveFreeButton(page);
            Save();
            RefreshPages(page);
        }

        private void MovePage(int direction)
        {
            var setup = Setup;
            if (setup == null || _page == null)
            {
                return;
            }
            // Swaps the selected page with its neighbour in the list. Nothing happens at either
            // end.
            var index = setup.Pages.IndexOf(_page);
            var other = index + direction;
            if (index < 0 || other < 0 || other >= setup.Pages.Count)
            {
                return;
            }
            (setup.Pages[index], setup.Pages[other]) = (setup.Pages[other], setup.Pages[index]);
            Save();
            // The page list is rebuilt with the moved page still selected.
            RefreshPages(_page);
        }

        private void BtnPageUp_Click(object sender, RoutedEventArgs e) => MovePage(-1);
        private void BtnPageDown_Click(object sender, RoutedEventArgs e) => MovePage(+1);

        private void BtnPageDelete_Click(object sender, RoutedEventArgs e)
        {
            var setup = Setup;
            if (setup == null || _page == null)
            {
                return;
            }
            // Bindings live on the page, so deleting the page removes them too. The user is asked
            // to confirm first.
            if (CustomMessageBox.Show(this, $"Delete the page \"{_page.Name}\" and its bindings?", "Delete Page",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            setup.Pages.Remove(_page);
            Save();
            RefreshPages(null);
        }

        private void TxtPageName_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loading || _page == null)
            {
                return;
            }
            var name = TxtPageName.Text.Trim();
            // A blank name is ignored and the page keeps its old name.
            if (name.Length == 0 || name == _page.Name)
            {
                return;
            }
            _page.Name = name;
            Save();
            // The list shows page names, so it is rebuilt with this page still selected.
            RefreshPages(_page);
        }

        private void LoadPageButtons(FipPage page)
        {
            var setup = Setup;
            CmbPageButton.Items.Clear();
            // The empty tag stands for no button. The selection handler turns it into null.
            CmbPageButton.Items.Add(new ComboBoxItem { Content = "None (arrows only)", Tag = "" });
            foreach (var button in FipSetup.SButtons)
            {
                var holder = setup?.PageFor(button);
                // A button held by another page is labelled with that page's name, for example "S2
                // (now Radios)".
                var label = holder == null || ReferenceEquals(holder, page) ? button : $"{button}  (now {holder.Name})";
                CmbPageButton.Items.Add(new ComboBoxItem { Content = label, Tag = button });
            }
            // A page with no button selects the "None" entry.
            SelectTag(CmbPageButton, page.Button ?? "");
        }

        private void CmbPageButton_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || _page == null || Setup is not FipSetup setup)
            {
                return;
            }
            // Translates the empty "None" tag back to null before comparing it with the page's
            // current button, ignoring case.
            var value = SelectedTag(CmbPageButton) ?? "";
            var button = value.Length == 0 ? null : value;
            if (string.Equals(button, _page.Button, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // SetButton changes this page's button in the FipSetup. The existing comment below
            // notes that taking a button can affect another page.
            setup.SetButton(_page, button);
            Save();
            // Taking a button from another page moves that page onto a different number in
            // the list, so rebuild it and put the selection back where it was. Fires from
            // SelectionChanged, so defer a pass.
            var page = _page;
            Dispatcher.BeginInvoke(new Action(() => RefreshPages(page)));
        }

        private void BtnButtonsInOrder_Click(object sender, RoutedEventArgs e)
        {
            var setup = Setup;
            if (setup == null || setup.Pages.Count == 0)
            {
                return;
            }
            // Reassigns S buttons following the current page order, then saves and rebuilds the
            // list.
            setup.ButtonsInPageOrder();
            Save();
            RefreshPages(_page);
        }

        private void CmbKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || _page == null || !Enum.TryParse<FipPageKind>(SelectedTag(CmbKind), out var kind))
            {
                return;
            }
            // The panels shown change with the kind, and the change is saved at once.
            _page.Kind = kind;
            ShowPageKind(_page);
            Save();
        }

        private void ChkLabels_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            // Stores whether labels are shown on this page.
            _page.ShowLabels = ChkLabels.IsChecked == true;
            Save();
        }

        private void CmbTouch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a ComboBoxItem whose Tag is a Guid is accepted, which rejects an empty
            // selection.
            if (_loading || _page == null || (CmbTouch.SelectedItem as ComboBoxItem)?.Tag is not Guid id)
            {
                return;
            }
            _page.TouchPanelId = id;
            Save();
            // The touch panel already exists, so no ports are reserved. It is only attached to the
            // profile and started if needed.
            AttachAndRun(false, id);
            ShowPageKind(_page);
        }

        // A touch panel only shows up while it's in the profile's layout list and while the
        // profile is running, so both have to happen before a page that uses it can show.
        private void AttachAndRun(bool newPanels, params Guid[] panelIds)
        {
            var profile = _profileId;
            _ = Task.Run(() =>
            {
                // Ports are reserved only for panels just created, found by id in the global touch
                // panel store.
                if (newPanels)
                {
                    TouchPanelServer.ReservePorts(TouchPanelStore.LoadAllGlobal().Where(c => panelIds.Contains(c.Id)).Select(c => c.Port));
                }
                var referenced = TouchPanelStore.LoadProfileRefs(profile);
                // Panels the profile doesn't reference yet are attached to it. Ones already
                // attached are skipped.
                foreach (var id in panelIds.Where(id => !referenced.Contains(id)))
                {
                    TouchPanelStore.AttachToProfile(profile, id);
                }
                // If the FIPs aren't running this profile, attaching is enough. The touch panels
                // start when the profile runs.
                if (LogitechFipRuntime.Instance.ActiveProfileId != profile)
                {
                    return;
                }
                var running = TouchPanelRuntime.Instance.GetRunningPanelConfigs().Select(c => c.Id).ToHashSet();
                // The touch runtime restarts for the profile only when at least one of the given
                // panels isn't running yet.
                if (panelIds.Any(id => !running.Contains(id)))
                {
                    TouchPanelRuntime.Instance.StartForProfile(profile);
                }
            });
        }

        private void BtnGaugeAdd_Click(object sender, RoutedEventArgs e)
        {
            if (Setup is not FipSetup setup)
            {
                return;
            }
            var picker = new FipGaugePicker { Owner = this };
            // The page is created only if the picker returns true and has a chosen gauge.
            if (picker.ShowDialog() != true || picker.Result == null)
            {
                return;
            }
            // Create is given the gauge id, its name and the chosen variant. The code after it
            // relies on the new page having TouchPanelId set.
            var page = FipGaugePages.Create(_profileId, picker.Result.Id, picker.Result.Name, picker.Variant);
            setup.Pages.Add(page);
            setup.GiveFreeButton(page);
            Save();
            // True: the gauge's touch panel is new, so its port is reserved before it is attached
            // and started.
            AttachAndRun(true, page.TouchPanelId!.Value);
            RefreshPages(page);
        }

        private void BtnSixPack_Click(object sender, RoutedEventArgs e)
        {
            if (_serial == null)
            {
                return;
            }
            // The menu opens under the Six Pack button. Choosing an item calls AddSixPack.
            var menu = new ContextMenu { PlacementTarget = BtnSixPack, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // A local helper that adds one menu item. Its click handler captures the item's
            // header, gauge ids and variant.
            void Item(string header, string[] ids, string? variant)
            {
                var item = new MenuItem { Header = header };
                item.Click += (_, _) => AddSixPack(ids, variant, header);
                menu.Items.Add(item);
            }
            Item("Six Pack", GaugeLibraryStore.FipSixPackIds, null);
            Item("Warbird Six Pack (MSFS)", GaugeLibraryStore.FipWarbirdSixPackIds, null);
            // The same gauge ids as the item above, passed with a "DCS" variant.
            Item("Warbird Six Pack (DCS)", GaugeLibraryStore.FipWarbirdSixPackIds, "DCS");
            menu.IsOpen = true;
        }

        private void AddSixPack(string[] sixPack, string? variant, string title)
        {
            if (_serial == null)
            {
                return;
            }
            // Maps each available gauge id to its name, ignoring case. Ids not in this map are
            // dropped below, and the six-pack order is kept.
            var choices = FipGaugePages.GaugeChoices().ToDictionary(g => g.Id, g => g.Name, StringComparer.OrdinalIgnoreCase);
            var gauges = sixPack.Where(choices.ContainsKey).ToList();
            if (gauges.Count == 0)
            {
                return;
            }

            // The panels connected or already set up, in number order.
            var panels = _panels
                .Where(p => FipManager.Instance.Find(p.Key) != null || _state.Panels.ContainsKey(p.Key))
                .OrderBy(p => p.Value.Number)
                .Select(p => p.Key)
                .ToList();

            var spread = false;
            // The user is asked only when there is more than one such panel. Otherwise all gauges
            // go on the selected panel.
            if (panels.Count > 1)
            {
                var answer = CustomMessageBox.Show(this,
                    $"Spread the six pack across your FIPs, one gauge each starting with FIP 1?\n\n" +
                    $"Yes: one gauge per FIP ({Math.Min(panels.Count, gauges.Count)} FIPs, any left over go on the last one).\n" +
                    $"No: all six as pages on this FIP.",
                    "Add " + title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    return;
                }
                spread = answer == MessageBoxResult.Yes;
            }

            var ids = new List<Guid>();
            FipPage? first = null;
            for (int i = 0; i < gauges.Count; i++)
            {
                // With spreading, gauge i goes to panel min(i, count - 1). For example, 3 panels
                // and gauges 0 to 5 map to panels 0, 1, 2, 2, 2, 2. Without spreading, every gauge
                // goes to the selected panel.
                var target = spread ? panels[Math.Min(i, panels.Count - 1)] : _serial;
                // A target panel with no setup yet gets a new, empty one.
                if (!_state.Panels.TryGetValue(target, out var setup))
                {
                    setup = _state.Panels[target] = new FipSetup();
                }
                var page = FipGaugePages.Create(_profileId, gauges[i], choices[gauges[i]], variant);
                setup.Pages.Add(page);
                setup.GiveFreeButton(page);
                ids.Add(page.TouchPanelId!.Value);
                // Remembers the first page added to the selected panel so it can be selected
                // afterwards. If none landed there, the panel's first page is selected.
                if (string.Equals(target, _serial, StringComparison.OrdinalIgnoreCase) && first == null)
                {
                    first = page;
                }
                var panelId = LogitechFipProvider.IdFor(target);
                // When spreading, each target panel is added to EnabledDevices if it isn't there
                // already.
                if (spread && !_state.EnabledDevices.Contains(panelId, StringComparer.OrdinalIgnoreCase))
                {
                    _state.EnabledDevices.Add(panelId);
                }
            }
            Save();
            AttachAndRun(true, ids.ToArray());
            // RefreshPanelList reselects the panel, which selects its first page.
            // RefreshPages(first) then moves the selection to the first added page.
            RefreshPanelList();
            RefreshPages(first);
        }

        private void BtnTouchNew_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            // Creates a new touch panel named after the page, for example "FIP Page 2". It is
            // saved globally and attached to the profile before the page points at it.
            var cfg = FipGaugePages.NewPanel("FIP " + _page.Name);
            TouchPanelStore.SaveGlobal(cfg);
            TouchPanelStore.AttachToProfile(_profileId, cfg.Id);
            _page.TouchPanelId = cfg.Id;
            Save();
            // Guarded so that refilling CmbTouch doesn't run its handler, which would save again
            // and call AttachAndRun a second time.
            _loading = true;
            LoadTouchList(_page);
            _loading = false;
            AttachAndRun(true, cfg.Id);
            // The designer opens on the new panel.
            OpenDesigner(cfg.Id);
        }

        private void BtnTouchEdit_Click(object sender, RoutedEventArgs e)
            => OpenDesigner(_page?.TouchPanelId);

        // A gauge's layout is shared, so the FIP page can't carry its own unit or limit
        // overrides. Those sit on the widget, and touch as well as FIP is drawn from it.
        private void BtnGaugeSettings_Click(object sender, RoutedEventArgs e)
        {
            // Continues only with a selected page whose GaugeTarget returns both a touch panel
            // config and a widget.
            if (_page is not { } page || FipGaugePages.GaugeTarget(page) is not { } target)
            {
                return;
            }
            var (config, widget) = target;
            // The code assumes GaugeTarget returns only widgets that have a GaugeId.
            var gaugeId = widget.GaugeId!;
            var dialog = new GaugeSettingsDialog(gaugeId, GaugeLibraryStore.GetManifest(gaugeId)?.Name, widget.GaugeSettings)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The new settings go on the shared widget and are saved to the global touch panel
            // config. The running panel is refreshed so it redraws.
            widget.GaugeSettings = dialog.Result;
            TouchPanelStore.SaveGlobal(config);
            TouchPanelRuntime.Instance.RefreshPanel(config.Id, config);
        }

        private void OpenDesigner(Guid? panelId)
        {
            // Opened modeless and owned by this window. ShowPanel waits for the designer's Loaded
            // event.
            var designer = new TouchPanelConfigView(_profileId) { Owner = this };
            if (panelId is Guid id)
            {
                designer.Loaded += (_, _) => designer.ShowPanel(id);
            }
            // The designer may have added or renamed panels, so the touch list is reloaded quietly
            // on close.
            designer.Closed += (_, _) =>
            {
                if (_page == null)
                {
                    return;
                }
                _loading = true;
                LoadTouchList(_page);
                _loading = false;
            };
            designer.Show();
        }

        private void BtnRegionPick_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            var picker = new FipRegionPicker();
            if (picker.ShowDialog() != true)
            {
                return;
            }
            // The picked rectangle is stored in screen coordinates and shown in the same "W x H at
            // X, Y" form that SelectPage uses.
            _page.RegionX = picker.Result.X;
            _page.RegionY = picker.Result.Y;
            _page.RegionWidth = picker.Result.Width;
            _page.RegionHeight = picker.Result.Height;
            TxtRegion.Text = $"{_page.RegionWidth} x {_page.RegionHeight} at {_page.RegionX}, {_page.RegionY}";
            Save();
        }

        private void CmbFps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tag is the frame rate. A tag that doesn't parse is ignored.
            if (_loading || _page == null || !int.TryParse(SelectedTag(CmbFps), out var fps))
            {
                return;
            }
            _page.RegionFps = fps;
            Save();
        }

        private void BtnImageFile_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            // Accepts PNG, JPEG and BMP files.
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            SetImagePath(dialog.FileName);
        }

        private void BtnImageFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            // The folder button stores a folder path in the same ImagePath field that the file
            // button uses.
            var dialog = new VistaFolderBrowserDialog();
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            SetImagePath(dialog.SelectedPath);
        }

        private void SetImagePath(string path)
        {
            if (_page == null)
            {
                return;
            }
            // The path is stored as picked, shown in the box and saved.
            _page.ImagePath = path;
            TxtImage.Text = path;
            Save();
        }

        private void CmbAuto_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || _page == null || !Enum.TryParse<FipAutoShow>(SelectedTag(CmbAuto), out var auto))
            {
                return;
            }
            // Changing the mode can show or hide the condition row and the warning help, so
            // ShowPageKind runs before saving.
            _page.AutoShow = auto;
            ShowPageKind(_page);
            Save();
        }

        private void BtnAutoCondition_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            var dialog = new UnifiedConditionEditorDialog(Guid.Empty, _page.AutoVariable, _page.AutoOperator, _page.AutoValue)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The variable, operator and value are all replaced from the dialog, then the summary
            // text is updated and saved.
            _page.AutoVariable = dialog.ResultVariable;
            _page.AutoOperator = dialog.ResultOperator;
            _page.AutoValue = dialog.ResultValue;
            ShowPageKind(_page);
            Save();
        }

        // --- Controls -------------------------------------------------------------

        private static string ControlName(string control) => control switch
        {
            "LeftCW" => "Left knob, clockwise",
            "LeftCCW" => "Left knob, counterclockwise",
            "RightCW" => "Right knob, clockwise",
            "RightCCW" => "Right knob, counterclockwise",
            _ => "Button " + control
        };

        private void Control_Click(object sender, RoutedEventArgs e)
        {
            // Every control button carries its control name in Tag, for example "S1" or "LeftCW".
            if (sender is Button { Tag: string control })
            {
                SelectControl(control);
            }
        }

        /// <summary>
        /// Selects the control and loads its binding summary, label and light settings for the
        /// current page. commitLabel is false only when the caller has already committed the label.
        /// </summary>
        private void SelectControl(string control, bool commitLabel = true)
        {
            if (commitLabel)
            {
                CommitLabel();
            }
            _control = control;

            _loading = true;
            foreach (var button in _controlButtons)
            {
                // Borders are compared by Tag, so exactly the button whose Tag equals the control
                // gets SelectedBorder.
                button.BorderBrush = button.Tag as string == control ? SelectedBorder : NormalBorder;
            }
            TxtControl.Text = ControlName(control);

            // Names starting with "S" are the six buttons. Only buttons have a label and light, so
            // the look panel is hidden for knobs.
            var isButton = control.StartsWith("S", StringComparison.Ordinal);
            PnlLook.Visibility = isButton ? Visibility.Visible : Visibility.Collapsed;
            var gaugeId = _page == null ? null : FipGaugePages.GaugeOf(_page);
            // Knob defaults are offered only for a knob direction on a page whose gauge has knob
            // defaults, and not on DCS pages.
            BtnKnobDefaults.Visibility = !isButton && FipGaugePages.HasKnobDefaults(gaugeId) && _page != null && !FipGaugePages.IsDcs(_page) ? Visibility.Visible : Visibility.Collapsed;

            if (_page != null)
            {
                _page.Bindings.TryGetValue(control, out var binding);
                // For an S button, this is the page that button brings up, if any.
                var target = isButton ? Setup?.PageFor(control) : null;
                // A binding wins over page switching. For example, S2 bound while another page
                // "Radios" holds S2 reads "<summary>  (on this page, instead of bringing up
                // Radios)". Without a binding the text reads "Brings up ...", "Brings up this
                // page" or "No binding".
                TxtBinding.Text = binding != null ? BindingSummary(binding)
                    + (target != null && !ReferenceEquals(target, _page) ? "  (on this page, instead of bringing up " + target.Name + ")" : "")
                    : target == null ? "No binding" : ReferenceEquals(target, _page) ? "Brings up this page" : "Brings up " + target.Name;
                _page.Looks.TryGetValue(control, out var look);
                TxtLabel.Text = look?.Label ?? "";
                // A control with no look shows the WhenBound light mode.
                SelectTag(CmbLed, (look?.LedMode ?? FipLedMode.WhenBound).ToString());
                PnlLedCondition.Visibility = look?.LedMode == FipLedMode.Condition ? Visibility.Visible : Visibility.Collapsed;
                TxtLedCondition.Text = look == null ? "No condition set" : ConditionText(look.LedVariable, look.LedOperator, look.LedValue);
            }
            _loading = false;
        }

        // A short description of a binding, for the control's summary line.
        private static string BindingSummary(LogitechSwitchPanelBindingsStore.SwitchBinding binding)
        {
            // Checks go from the most specific to the least: sequence, a single step action, a
            // step cycle, conditionals, then the plain event, key chord or flag name.
            if (binding.HasSequence)
            {
                return "Sequence";
            }
            if (binding.SingleActionCarrier && binding.HasStepActions)
            {
                // For a single step action, its SimEvent is shown, or its Kind when it has none.
                return binding.StepActions![0].SimEvent ?? binding.StepActions[0].Kind.ToString();
            }
            if (binding.HasStepActions)
            {
                return "Step cycle";
            }
            if (binding.HasConditionals)
            {
                return "Conditional";
            }
            // Falls back to "Bound" when none of these names is set.
            return binding.EventName ?? binding.KeyboardChord ?? binding.FlagName ?? "Bound";
        }

        private void RefreshControlButtons()
        {
            var setup = Setup;
            foreach (var button in _controlButtons)
            {
                var control = (string)button.Tag!;
                // A binding on this page wins over page switching. For example, a bound S3 is
                // shown with BoundBrush even if S3 also brings up a page.
                button.Background = _page != null && _page.Bindings.ContainsKey(control) ? BoundBrush
                                  : setup?.PageFor(control) != null ? PageButtonBrush
                                  : UnboundBrush;
            }
        }

        private void BtnBind_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            // The current binding, if any, is converted into the configs that UnifiedBindingWindow
            // edits.
            _page.Bindings.TryGetValue(_control, out var existing);
            var window = new UnifiedBindingWindow(
                profileId: Guid.NewGuid(),
                panelDeviceOrdinal: 0,
                panelLabel: $"FIP - {_page.Name} - " + ControlName(_control),
                existingConfigs: LogitechSwitchPanelConfigView.BindingToConfigs(existing))
            { Owner = this };

            if (window.ShowDialog() != true || !window.WasSaved || window.ResultConfigs == null)
            {
                return;
            }

            // Only one binding is kept per control. It is the first press type, in ResultConfigs
            // order, whose config has an action, sequence steps or step actions.
            PressTypeConfig? pickedConfig = null;
            PressType pickedPressType = PressType.SinglePress;
            foreach (var kv in window.ResultConfigs)
            {
                var cfg = kv.Value;
                bool hasWork = cfg.ActionType != ActionType.None ||
                               (cfg.SequenceSteps is { Count: > 0 }) ||
                               (cfg.StepActions is { Count: > 0 });
                if (!hasWork)
                {
                    continue;
                }
                pickedConfig = cfg;
                pickedPressType = kv.Key;
                break;
            }

            // If no press type has any work, any existing binding for the control is removed.
            if (pickedConfig != null)
            {
                _page.Bindings[_control] = LogitechSwitchPanelConfigView.BuildBindingFromConfig(pickedConfig, pickedPressType);
            }
            else
            {
                _page.Bindings.Remove(_control);
            }

            Save();
            // The summary and the button colours are refreshed to show the new binding.
            SelectControl(_control);
            RefreshControlButtons();
        }

        private void BtnBindClear_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            // Removes only the binding. The look and any S button page assignment stay as they
            // are.
            _page.Bindings.Remove(_control);
            Save();
            SelectControl(_control);
            RefreshControlButtons();
        }

        private void BtnKnobDefaults_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null || FipGaugePages.GaugeOf(_page) is not string gaugeId)
            {
                return;
            }
            // Applies the gauge's default knob bindings to this page, then refreshes the summary
            // and colours.
            FipGaugePages.ApplyKnobDefaults(_page, gaugeId);
            Save();
            SelectControl(_control);
            RefreshControlButtons();
        }

        // --- Look ------------------------------------------------------------------

        private FipButtonLook Look()
        {
            // Returns the control's look, creating and storing an empty one if it has none.
            // Callers must have checked that _page isn't null.
            if (!_page!.Looks.TryGetValue(_control, out var look))
            {
                look = new FipButtonLook();
                _page.Looks[_control] = look;
            }
            return look;
        }

        private void TxtLabel_LostFocus(object sender, RoutedEventArgs e) => CommitLabel();

        private void CommitLabel()
        {
            // Only S buttons have labels, and nothing is written while fields are being filled
            // from code.
            if (_loading || _page == null || !_control.StartsWith("S", StringComparison.Ordinal))
            {
                return;
            }
            var label = TxtLabel.Text.Trim();
            _page.Looks.TryGetValue(_control, out var existing);
            // An unchanged label returns early, so a blank box doesn't create a look entry.
            if ((existing?.Label ?? "") == label)
            {
                return;
            }
            // A blank label is stored as null.
            Look().Label = label.Length == 0 ? null : label;
            Save();
        }

        private void CmbLed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || _page == null || !Enum.TryParse<FipLedMode>(SelectedTag(CmbLed), out var mode))
            {
                return;
            }
            Look().LedMode = mode;
            // The condition row shows only when the Condition mode is chosen.
            PnlLedCondition.Visibility = mode == FipLedMode.Condition ? Visibility.Visible : Visibility.Collapsed;
            Save();
        }

        private void BtnLedCondition_Click(object sender, RoutedEventArgs e)
        {
            if (_page == null)
            {
                return;
            }
            // Look() adds an empty look for the control if it had none, before the dialog opens.
            var look = Look();
            var dialog = new UnifiedConditionEditorDialog(Guid.Empty, look.LedVariable, look.LedOperator, look.LedValue) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            look.LedVariable = dialog.ResultVariable;
            look.LedOperator = dialog.ResultOperator;
            look.LedValue = dialog.ResultValue;
            TxtLedCondition.Text = ConditionText(look.LedVariable, look.LedOperator, look.LedValue);
            Save();
        }

        // --- Preview -----------------------------------------------------------------

        private const int PreviewWidth = 320;
        /// <summary>
        /// The preview frame is 320 by 240 pixels.
        /// </summary>
        private const int PreviewHeight = 240;

        /// <summary>
        /// Ticks every 200 ms, which is five times a second.
        /// </summary>
        private readonly DispatcherTimer _preview = new() { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>
        /// Bgr24 uses 3 bytes per pixel, so one row is 960 bytes.
        /// </summary>
        private readonly WriteableBitmap _bitmap = new(PreviewWidth, PreviewHeight, 96, 96, PixelFormats.Bgr24, null);
        /// <summary>
        /// Holds the device's frame, 320 x 240 x 3 = 230,400 bytes. It is cleared to black when no
        /// device is selected or found.
        /// </summary>
        private readonly byte[] _shown = new byte[PreviewWidth * PreviewHeight * 3];
        /// <summary>
        /// The same frame with its rows in reverse order, as written to the bitmap.
        /// </summary>
        private readonly byte[] _flipped = new byte[PreviewWidth * PreviewHeight * 3];
        /// <summary>
        /// Starts at zero, so the first tick refreshes the status line at once.
        /// </summary>
        private long _nextStatus;

        private void UpdatePreview()
        {
            // Every couple of seconds rather than on every tick, so the status isn't
            // rebuilt five times a second just to keep a count fresh.
            if (Environment.TickCount64 >= _nextStatus)
            {
                _nextStatus = Environment.TickCount64 + 2_000;
                RefreshStatus();
            }

            // A panel that is selected but unplugged shows a black preview.
            var device = _serial == null ? null : FipManager.Instance.Find(_serial);
            if (device == null)
            {
                Array.Clear(_shown, 0, _shown.Length);
            }
            else
            {
                device.CopyShown(_shown);
            }

            const int stride = PreviewWidth * 3;
            for (int y = 0; y < PreviewHeight; y++)
            {
                // Row y of the bitmap takes row 239 - y of the frame. For example, y = 0 reads
                // from offset 239 x 960 = 229,440.
                Buffer.BlockCopy(_shown, (PreviewHeight - 1 - y) * stride, _flipped, y * stride, stride);
            }
            // Writes the whole flipped frame in one call, with a 960-byte stride.
            _bitmap.WritePixels(new Int32Rect(0, 0, PreviewWidth, PreviewHeight), _flipped, stride, 0);
        }

        /// <summary>
        /// Selects the item whose string Tag equals the given text. If none matches, the selection
        /// becomes null.
        /// </summary>
        private static void SelectTag(ComboBox combo, string tag)
            => combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag);

        /// <summary>
        /// Returns null when nothing is selected or the Tag isn't a string. The callers' TryParse
        /// checks then reject it.
        /// </summary>
        private static string? SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;
    }
}
