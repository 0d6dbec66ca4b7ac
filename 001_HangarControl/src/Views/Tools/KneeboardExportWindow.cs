/*
 * Turns a profile's binding rows into kneeboard pages, previews them one at a time, and writes
 * them to up to three destinations chosen by checkboxes. The constructor reads the simulator,
 * builds the controls, loads the rows, and then makes the first Rebuild call. After that, every
 * option change calls Rebuild, which replaces _pages from _rows and a fresh CurrentOptions
 * snapshot, then calls ShowPage to render the page at _shown. Export reads the destination ticks,
 * asks for a folder if needed, and passes the same _pages and options to each destination. It
 * gathers successes and failures into one summary, and the static _lastFolder carries the chosen
 * folder to later exports in the same process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS.AircraftLibrary;

namespace HangarControl.Views.Tools
{
    /// <summary>
    /// Hangar Tools entry: Export Kneeboard.
    ///
    /// Lays the selected controllers' bindings out as kneeboard pages, previews them and writes
    /// them where the pilot asked: the DCS kneeboard, one PDF in TacPad's documents, or a
    /// folder of PNG pages and a PDF for OpenKneeboard, other kneeboard applications or printing.
    ///
    /// The pages are rendered by BindingKneeboardService.
    /// </summary>
    public sealed class KneeboardExportWindow : Window
    {
        /// <summary>
        /// Module tag passed with every logger call in this window, alongside the per-message
        /// codes.
        /// </summary>
        private const string MODULE_ID = "KneeboardExport";

        private readonly Guid _profileId;
        private readonly string _profileName;
        private readonly string _sim;

        /// <summary>
        /// Filled once by LoadRows. It is an empty list rather than null when loading fails, so
        /// Rebuild can always read its Count.
        /// </summary>
        private List<BindingListService.BindingRow> _rows = new();
        /// <summary>
        /// Replaced as a whole by each Rebuild and set to an empty list when building fails, so
        /// ShowPage and Export only need to check Count.
        /// </summary>
        private List<BindingKneeboardService.Page> _pages = new();
        /// <summary>
        /// Index of the previewed page. It survives rebuilds, so the preview stays on the same page
        /// number when that page still exists.
        /// </summary>
        private int _shown;
        /// <summary>
        /// False until BuildUi and LoadRows have run, so Rebuild does nothing before the device
        /// checkboxes and rows exist.
        /// </summary>
        private bool _ready;
        /// <summary>Message from a failed row load, shown instead of the empty-profile text.</summary>
        private string _loadError;

        // remembered between exports
        private static string _lastFolder;

        // controls
        private ListBox _deviceList;
        private CheckBox _chkAxes;
        private ComboBox _cmbColours;
        private ComboBox _cmbAircraft;
        /// <summary>
        /// Ticked by default only for the "dcs" simulator when a Saved Games folder exists. It is
        /// disabled when none exists.
        /// </summary>
        private CheckBox _chkDcs;
        /// <summary>
        /// Its options are rebuilt by UpdateDcsWhere. Index 0 means "only the picked aircraft"
        /// whenever an aircraft with an Id is chosen.
        /// </summary>
        private ComboBox _cmbDcsWhere;
        private CheckBox _chkTacPad;
        private CheckBox _chkFolder;
        /// <summary>
        /// Shows a frozen bitmap decoded from the PNG bytes that ShowPage renders.
        /// </summary>
        private Image _preview;
        private TextBlock _pageText;
        private TextBlock _status;
        private Button _btnPrev;
        private Button _btnNext;
        private Button _btnExport;

        /// <summary>
        /// The steps run in a fixed order. _sim must be known before BuildUi, because it decides
        /// the aircraft picker and the default destination ticks. LoadRows writes to _deviceList
        /// and _status, so it needs BuildUi first.
        /// </summary>
        public KneeboardExportWindow(Guid profileId, string profileName)
        {
            _profileId = profileId;
            // A null name becomes empty, so the title, Norm and the page options always get a
            // string.
            _profileName = profileName ?? "";
            _sim = ReadSim(profileId);

            Title = "Export Kneeboard — " + _profileName;
            Width = 1080;
            Height = 820;
            MinWidth = 900;
            MinHeight = 640;
            Background = HangarControl.Helpers.ThemePalette.Bg(0x1C, 0x1C, 0x1C);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            BuildUi();
            LoadRows();
            _ready = true;
            Rebuild();
        }

        /// <summary>The profile's simulator, MSFS unless a hanger says otherwise.</summary>
        private static string ReadSim(Guid profileId)
        {
            // Any failure loading the profile store falls back to the default simulator instead of
            // stopping the window from opening.
            try
            {
                var data = new HangarControl.Services.ProfileStore().Load();

                var prof = data.Profiles.FirstOrDefault(p => p.Id == profileId);
                // If the profile or its hanger isn't found, hanger is null, the simulator text
                // becomes empty, and the result is "msfs".
                var hanger = prof == null ? null : data.Hangers.FirstOrDefault(h => h.Id == prof.HangerId);
                var sim = (hanger?.SimulatorType ?? "").Trim().ToLowerInvariant();

                // Only two other values survive the check. For example, " DCS " trims and
                // lowercases to "dcs" and is kept, while any other or empty value becomes "msfs".
                return sim == "xplane" || sim == "dcs" ? sim : "msfs";
            }
            catch
            {
                return "msfs";
            }
        }

        // ========================================================================
        // Building blocks
        // ========================================================================

        private TextBlock MakeLabel(string text, double top = 12, bool header = false)
        {
            // Headers get full foreground brightness 255 and semibold weight, and plain labels get
            // 200. The top margin defaults to 12 unless a caller passes another spacing.
            return new TextBlock
            {
                Text = text,
                Foreground = HangarControl.Helpers.ThemePalette.Fg(header ? (byte)255 : (byte)200),
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, top, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// The left margin of 22 lines the hint up under the checkbox text it explains.
        /// </summary>
        private TextBlock Hint(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0x90),
                FontSize = 11.5,
                Margin = new Thickness(22, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
        }

        private CheckBox Check(string text, bool on)
        {
            return new CheckBox
            {
                Content = text,
                IsChecked = on,
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xE0),
                Margin = new Thickness(0, 4, 0, 2)
            };
        }

        private ComboBox Combo()
        {
            return new ComboBox
            {
                Background = HangarControl.Helpers.ThemePalette.Bg(0x14, 0x14, 0x14),
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xFF),
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        private Button MakeButton(string text, Action onClick, bool primary = false)
        {
            var btn = new Button
            {
                Content = text,
                Padding = new Thickness(14, 5, 14, 5),
                Margin = new Thickness(6, 0, 0, 0),
                Background = primary
                    ? HangarControl.Helpers.ThemePalette.Bg(0x1F, 0x5F, 0xB8)
                    : HangarControl.Helpers.ThemePalette.Bg(0x30, 0x30, 0x30),
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xFF),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(0x50, 0x50, 0x50),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Every button runs its action inside this handler. An exception from Export, paging
            // or Close is logged as KBX-E001 and shown in a message box instead of leaving the
            // click event.
            btn.Click += (_, _) =>
            {
                try
                {
                    onClick();
                }
                catch (Exception ex)
                {
                    HangarControl.App.Logger?.LogError(MODULE_ID, "KBX-E001", $"Kneeboard export: {ex.Message}");
                    MessageBox.Show(this, ex.Message, "Export Kneeboard", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            return btn;
        }

        // ========================================================================
        // UI
        // ========================================================================

        private void BuildUi()
        {
            // The layout has a fixed 360-wide options column, a star-sized preview column, and an
            // auto-height bottom row that the action bar spans across both columns.
            var root = new Grid { Margin = new Thickness(12) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // --- left: what to export -------------------------------------------------
            var left = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(leftScroll, 0);
            root.Children.Add(leftScroll);

            left.Children.Add(MakeLabel(
                "One page per controller and layer, with the names you gave your buttons and what each one does.",
                0));

            left.Children.Add(MakeLabel("Controllers", 10, header: true));
            _deviceList = new ListBox
            {
                MaxHeight = 200,
                MinHeight = 60,
                Background = HangarControl.Helpers.ThemePalette.Bg(0x14, 0x14, 0x14),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(0x40, 0x40, 0x40)
            };
            left.Children.Add(_deviceList);
            _chkAxes = Check("Include axes", true);
            _chkAxes.Click += (_, _) => Rebuild();
            left.Children.Add(_chkAxes);

            left.Children.Add(MakeLabel("Page colours", 10, header: true));
            _cmbColours = Combo();
            _cmbColours.Items.Add("Light (day, printing)");
            _cmbColours.Items.Add("Dark (night, easy on the eyes in VR)");
            _cmbColours.SelectedIndex = 0;
            _cmbColours.SelectionChanged += (_, _) => Rebuild();
            left.Children.Add(_cmbColours);

            // The aircraft picker exists only for the "dcs" simulator. Elsewhere _cmbAircraft
            // stays null and Aircraft returns null.
            if (_sim == "dcs")
            {
                left.Children.Add(MakeLabel("DCS aircraft", 10, header: true));
                _cmbAircraft = Combo();
                FillAircraft(_cmbAircraft);
                // The handler is attached after FillAircraft has set the initial selection, so
                // filling the list does not trigger UpdateDcsWhere or Rebuild.
                _cmbAircraft.SelectionChanged += (_, _) => { UpdateDcsWhere(); Rebuild(); };
                left.Children.Add(_cmbAircraft);
                left.Children.Add(Hint("Gives DCS commands the names they have in that jet."));
            }

            left.Children.Add(MakeLabel("Send to", 14, header: true));

            var savedGames = BindingKneeboardService.DcsSavedGamesFolders();
            // The DCS destination is pre-ticked only when the simulator is "dcs" and at least one
            // Saved Games folder was found.
            _chkDcs = Check("DCS kneeboard", _sim == "dcs" && savedGames.Count > 0);
            _chkDcs.IsEnabled = savedGames.Count > 0;
            left.Children.Add(_chkDcs);
            _cmbDcsWhere = Combo();
            _cmbDcsWhere.Margin = new Thickness(22, 0, 0, 2);
            left.Children.Add(_cmbDcsWhere);
            left.Children.Add(Hint(savedGames.Count > 0
                ? "Shows up on the kneeboard the next time a mission starts."
                : "No DCS Saved Games folder found. Set it in Settings to use this."));
            // _cmbDcsWhere now exists, and the aircraft picker, if any, already has its
            // preselection. The first fill therefore offers "Only in the …" when an aircraft was
            // matched, and otherwise only "In every aircraft".
            UpdateDcsWhere();
            // The location combo is enabled only while the DCS box is ticked. The next line sets
            // the starting state, because Click fires only on user clicks.
            _chkDcs.Click += (_, _) => _cmbDcsWhere.IsEnabled = _chkDcs.IsChecked == true;
            _cmbDcsWhere.IsEnabled = _chkDcs.IsChecked == true;

            var tacpad = BindingKneeboardService.TacPadPresent();
            _chkTacPad = Check("TacPad documents", tacpad);
            left.Children.Add(_chkTacPad);
            left.Children.Add(Hint(tacpad
                ? "A PDF in TacPad's documents (HangarControl group). Open it on TacPad, a tablet or in VR, in any sim."
                : "TacPad isn't on this PC. The PDF still goes to Documents\\TacPad\\Documents for when it is."));

            // The folder is pre-ticked only when neither of the other two destinations is, so at
            // least one destination starts ticked. For example, a non-"dcs" simulator without
            // TacPad starts with only the folder ticked.
            _chkFolder = Check("A folder (PNG pages and a PDF)", _chkDcs.IsChecked != true && !tacpad);
            left.Children.Add(_chkFolder);
            left.Children.Add(Hint("For OpenKneeboard (DCS and MSFS), other kneeboard apps, or printing. You pick the folder."));

            // --- right: pages preview -------------------------------------------------
            var right = new Grid();
            right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(right, 1);
            root.Children.Add(right);

            var stage = new Border
            {
                Background = HangarControl.Helpers.ThemePalette.Bg(0x10, 0x10, 0x10),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(0x40, 0x40, 0x40),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8)
            };
            _preview = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
            // The rendered page is scaled to the stage with Uniform stretch, so high-quality
            // scaling keeps the text readable when the page is shrunk.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(_preview, System.Windows.Media.BitmapScalingMode.HighQuality);
            stage.Child = _preview;
            right.Children.Add(stage);

            var pager = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // The pager buttons pass _shown minus or plus one, and ShowPage clamps the value, so a
            // click at either end cannot go out of range.
            _btnPrev = MakeButton("◀", () => ShowPage(_shown - 1));
            _pageText = new TextBlock
            {
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xD3),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 6, 0),
                MinWidth = 110,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            _btnNext = MakeButton("▶", () => ShowPage(_shown + 1));
            pager.Children.Add(_btnPrev);
            pager.Children.Add(_pageText);
            pager.Children.Add(_btnNext);
            Grid.SetRow(pager, 1);
            right.Children.Add(pager);

            // --- bottom bar -----------------------------------------------------------
            var bar = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _status = new TextBlock
            {
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xA0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            bar.Children.Add(_status);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // Export and Close both go through MakeButton, so their exceptions reach the same
            // error handler.
            _btnExport = MakeButton("Export", Export, primary: true);
            buttons.Children.Add(_btnExport);
            buttons.Children.Add(MakeButton("Close", Close, primary: false));
            Grid.SetColumn(buttons, 1);
            bar.Children.Add(buttons);

            Grid.SetRow(bar, 1);
            Grid.SetColumnSpan(bar, 2);
            root.Children.Add(bar);

            Content = root;
        }

        /// <summary>
        /// Item 0 is "(none)" with a null Id and is the default. The current aircraft, matched
        /// case-insensitively, takes priority. Otherwise the pick is the longest normalised
        /// aircraft id, of at least 3 characters, found inside the normalised profile name.
        /// </summary>
        private void FillAircraft(ComboBox combo)
        {
            combo.Items.Add(new AircraftChoice { Id = null, Text = "(none)" });

            int selected = 0;
            try
            {
                var current = HangarControl.Services.DCS.DcsControlService.Instance.CurrentAircraft;
                var profileNorm = Norm(_profileName);

                // Length of the best substring match so far. int.MaxValue marks an exact
                // current-aircraft match that later substring matches cannot replace.
                int score = 0;

                foreach (var a in AircraftLibraryService.Instance.GetAllAircraft()
                                                        .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    combo.Items.Add(new AircraftChoice
                    {
                        Id = a.AircraftId,
                        Text = string.IsNullOrWhiteSpace(a.DisplayName) ? a.AircraftId : a.DisplayName
                    });

                    // Index of the item just added, used as the selection when this aircraft wins.
                    int i = combo.Items.Count - 1;

                    if (!string.IsNullOrEmpty(current) && string.Equals(current, a.AircraftId, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = i;
                        score = int.MaxValue;
                        // An exact match skips the substring scoring for this aircraft.
                        continue;
                    }

                    var id = Norm(a.AircraftId);
                    // Example: profile "My A-10C Setup" normalises to "mya10csetup". Id "A-10C"
                    // gives "a10c", which is contained and has length 4, so it is picked. Id
                    // "A-10C_2" gives "a10c2", which is not contained. On equal lengths the
                    // earlier item in display-name order keeps the selection, because the test is
                    // strict.
                    if (score != int.MaxValue && id.Length >= 3 && profileNorm.Contains(id) && id.Length > score)
                    {
                        selected = i;
                        score = id.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                // The items added before the failure stay in the list, and the best selection
                // found up to that point is still applied below.
                HangarControl.App.Logger?.LogVerbose(MODULE_ID, "KBX-W001", $"DCS aircraft list unavailable: {ex.Message}");
            }

            combo.SelectedIndex = selected;
        }

        private static string Norm(string s)
        {
            // Keeps only letters and digits, lowercased, so punctuation and spacing differences
            // don't block a match. For example, "F/A-18C" becomes "fa18c", and null becomes empty.
            return new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>The aircraft picked for the export, or null when there is no aircraft list.</summary>
        private AircraftChoice Aircraft
        {
            // Picking "(none)" returns a choice whose Id is null, not a null choice. Callers
            // therefore test both.
            get { return _cmbAircraft?.SelectedItem as AircraftChoice; }
        }

        private void UpdateDcsWhere()
        {
            // Returns when called before the location combo has been created.
            if (_cmbDcsWhere == null)
            {
                return;
            }

            var ac = Aircraft;
            _cmbDcsWhere.Items.Clear();
            // The list is rebuilt on each aircraft change and reset to index 0. "Only in the"
            // appears only for a real aircraft, so index 0 can mean either choice depending on the
            // aircraft.
            if (ac != null && ac.Id != null)
                _cmbDcsWhere.Items.Add("Only in the " + ac.Text);
            _cmbDcsWhere.Items.Add("In every aircraft");
            _cmbDcsWhere.SelectedIndex = 0;
        }

        private void LoadRows()
        {
            try
            {
                // On failure, the rows become an empty list and the message is kept in _loadError.
                // Rebuild shows it instead of the empty-profile text, because Rebuild rewrites
                // _status.
                _rows = new BindingListService().CollectForProfile(_profileId);
            }
            catch (Exception ex)
            {
                _rows = new List<BindingListService.BindingRow>();
                _loadError = "Bindings could not be read: " + ex.Message;
                _status.Text = _loadError;
            }

            _deviceList.Items.Clear();
            // Adds one checkbox per device name, all ticked. Tag holds the name that
            // CurrentOptions reads back, and each click triggers a rebuild.
            foreach (var name in BindingKneeboardService.DeviceNames(_rows))
            {
                var cb = new CheckBox
                {
                    Content = name,
                    IsChecked = true,
                    Foreground = HangarControl.Helpers.ThemePalette.Fg(0xE0),
                    Tag = name
                };
                cb.Click += (_, _) => Rebuild();
                _deviceList.Items.Add(cb);
            }
        }

        /// <summary>
        /// Takes a fresh snapshot of the controls on every call. Rebuild, each ShowPage render and
        /// Export each take their own snapshot.
        /// </summary>
        private BindingKneeboardService.Options CurrentOptions()
        {
            var ac = Aircraft;
            return new BindingKneeboardService.Options
            {
                ProfileName = _profileName,
                Dark = _cmbColours.SelectedIndex == 1,
                IncludeAxes = _chkAxes.IsChecked == true,
                DcsAircraft = ac != null ? ac.Id : null,
                DcsAircraftName = ac?.Id != null ? ac.Text : null,
                Devices = new HashSet<string>(
                    from c in _deviceList.Items.OfType<System.Windows.Controls.CheckBox>()
                    where c.IsChecked == true
                    select (string)c.Tag,
                    StringComparer.OrdinalIgnoreCase)
            };
        }

        private void Rebuild()
        {
            if (!_ready)
                return;

            string failure = null;

            try
            {
                var opts = CurrentOptions();
                // Sheets are built from the rows and then split into pages, both using the same
                // options snapshot.
                _pages = BindingKneeboardService.Paginate(BindingKneeboardService.BuildSheets(_rows, opts), opts);
            }
            catch (Exception ex)
            {
                _pages = new List<BindingKneeboardService.Page>();
                HangarControl.App.Logger?.LogError(MODULE_ID, "KBX-E002", $"Kneeboard pages not built: {ex.Message}");
                failure = "Pages could not be made: " + ex.Message;
            }

            // Keeps the current page when it still exists. For example, with _shown at 4 and 3 new
            // pages, page index 2 is shown. With 0 pages, ShowPage(0) takes its empty branch.
            ShowPage(Math.Min(_shown, Math.Max(0, _pages.Count - 1)));

            // The status text is chosen in order: a build failure, then no rows at all (the load
            // error or an empty profile), then rows that produced no page, then the page count.
            _btnExport.IsEnabled = _pages.Count > 0;
            if (failure != null)
                _status.Text = failure;
            else if (_pages.Count == 0)
                _status.Text = _rows.Count == 0 ? (_loadError ?? "This profile has no bindings yet.") : "Nothing to put on a page. Tick a controller.";
            else
                _status.Text = $"{_pages.Count} page{(_pages.Count == 1 ? "" : "s")}";
        }

        private void ShowPage(int index)
        {
            if (_pages.Count == 0)
            {
                _preview.Source = null;
                _pageText.Text = "No pages";
                _btnPrev.IsEnabled = _btnNext.IsEnabled = false;
                return;
            }

            // Clamps any requested index into 0..Count-1, so the pager can pass out-of-range
            // values.
            _shown = Math.Clamp(index, 0, _pages.Count - 1);

            try
            {
                // Re-renders the page each time it is shown, with 1-based numbering and the
                // current options. For example, the third of five pages renders as 3 of 5.
                var png = BindingKneeboardService.RenderPng(_pages[_shown], _shown + 1, _pages.Count, CurrentOptions());
                var img = new BitmapImage();
                using (var ms = new MemoryStream(png))
                {
                    img.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the memory stream can be
                    // disposed right after. Freeze then makes the bitmap read-only.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                }
                img.Freeze();
                _preview.Source = img;
            }
            catch (Exception ex)
            {
                // A render failure clears the image but still updates the page label and the pager
                // buttons below.
                _preview.Source = null;
                HangarControl.App.Logger?.LogError(MODULE_ID, "KBX-E003", $"Kneeboard preview not drawn: {ex.Message}");
            }

            _pageText.Text = $"Page {_shown + 1} of {_pages.Count}";
            _btnPrev.IsEnabled = _shown > 0;
            _btnNext.IsEnabled = _shown < _pages.Count - 1;
        }

        // ========================================================================
        // Export
        // ========================================================================

        private void Export()
        {
            // Export is normally disabled when there are no pages. This check still guards a
            // direct call.
            if (_pages.Count == 0)
                return;

            bool wantDcs = _chkDcs.IsChecked == true;
            bool wantTac = _chkTacPad.IsChecked == true;
            bool wantFolder = _chkFolder.IsChecked == true;

            if (!wantDcs && !wantTac && !wantFolder)
            {
                MessageBox.Show(this, "Tick where the pages should go (DCS kneeboard, TacPad or a folder).",
                    "Export Kneeboard", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string folder = null;
            if (wantFolder)
            {
                var dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
                {
                    Description = "Folder for the kneeboard pages",
                    UseDescriptionForTitle = true,
                    SelectedPath = _lastFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                };
                // Cancelling the folder dialog abandons the whole export, including the other
                // ticked destinations.
                if (dlg.ShowDialog(this) != true)
                    return;
                folder = dlg.SelectedPath;
                // Static, so the next export from any instance of this window in the same process
                // opens the dialog at this folder.
                _lastFolder = folder;
            }

            var opts = CurrentOptions();
            var done = new List<string>();
            var problems = new List<string>();

            // The wait cursor is reset in finally. An exception from SendToDcs is not caught here,
            // so it passes through finally to the button's error handler, and the later
            // destinations are not attempted.
            Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                if (wantDcs)
                {
                    var ac = Aircraft;
                    // limitTo is the aircraft id only when the first location option is chosen and
                    // a real aircraft is picked. Null means every aircraft.
                    string limitTo = _cmbDcsWhere.SelectedIndex == 0 && ac?.Id != null ? ac.Id : null;

                    // Returns the written file names and an optional note. A note counts as a
                    // problem even when files were written.
                    var (files, note) = BindingKneeboardService.SendToDcs(_pages, opts, limitTo);
                    if (files.Count > 0)
                        done.Add("DCS kneeboard (" + (limitTo != null ? ac.Text : "every aircraft") + "): " + string.Join(", ", files));
                    if (note != null)
                        problems.Add(note);
                }

                if (wantTac)
                {
                    try
                    {
                        // TacPad and folder exports each have their own try, so a failure in one
                        // is reported and the other still runs.
                        done.Add("TacPad: " + BindingKneeboardService.SendToTacPad(_pages, opts));
                    }
                    catch (Exception ex)
                    {
                        problems.Add("TacPad: " + ex.Message);
                    }
                }

                // folder is never null here when wantFolder is true, because a cancelled dialog
                // has already returned.
                if (wantFolder && folder != null)
                {
                    try
                    {
                        var files = BindingKneeboardService.SaveToFolder(folder, _pages, opts);
                        done.Add($"Folder: {files.Count} files in {folder}");
                    }
                    catch (Exception ex)
                    {
                        problems.Add("Folder: " + ex.Message);
                    }
                }
            }
            finally
            {
                Cursor = null;
            }

            // For example, two successes and one failure produce "Done." followed by two lines, a
            // blank line, then "Didn't work:" and one line.
            var summary = done.Count > 0 ? "Done.\n\n" + string.Join("\n", done) : "";
            if (problems.Count > 0)
                summary += (summary.Length > 0 ? "\n\n" : "") + "Didn't work:\n" + string.Join("\n", problems);
            // The reminder is added only when a DCS entry made it into the success list.
            if (wantDcs && done.Any(d => d.StartsWith("DCS", StringComparison.Ordinal)))
                summary += "\n\nDCS picks up the pages when the next mission starts.";

            _status.Text = problems.Count == 0 ? $"Exported {_pages.Count} pages." : "Some of the export didn't work.";
            MessageBox.Show(this, summary, "Export Kneeboard", MessageBoxButton.OK,
                problems.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Item type for the aircraft picker. ToString returns Text so the combo box shows it, and
        /// Id is null for the "(none)" entry.
        /// </summary>
        private sealed class AircraftChoice
        {
            public string Id { get; init; }
            public string Text { get; init; } = "";
            public override string ToString() => Text;
        }
    }
}
