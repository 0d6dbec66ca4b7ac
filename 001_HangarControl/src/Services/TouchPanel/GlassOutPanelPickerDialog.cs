using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Views;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Dark-themed dialog that lets the user pick the GlassOut panel source instead of typing a viewer
    /// URL by hand. They give the engine address, press connect, and the dialog asks the engine which
    /// panels it currently knows about and lists them; choosing one yields the viewer URL the
    /// GlassOut panel driver streams from.
    ///
    /// Where the panel list comes from: GlassOut's engine HTTP API (GET /status). The viewer URL is
    /// assembled as {base}/panel/{id}?fps=60&fit={fit}. If the endpoint can't be reached, the
    /// "could not reach" message is shown and the caller can fall back to the manual field.
    /// </summary>
    public class GlassOutPanelPickerDialog : Window
    {
        // Shared dark palette.
        private static SolidColorBrush BgWindow => ThemePalette.Bg(0x0D, 0x0D, 0x0D);
        private static SolidColorBrush BgSection => ThemePalette.Bg(0x14, 0x14, 0x14);
        private static SolidColorBrush BgInput => ThemePalette.Bg(0x1A, 0x1A, 0x1A);
        private static SolidColorBrush BdInput => ThemePalette.Line(0x3A, 0x3A, 0x3A);
        private static SolidColorBrush FgNormal => ThemePalette.Fg(0xDC);
        private static SolidColorBrush FgDim => ThemePalette.Fg(0x88, 0x88, 0x88);
        private static SolidColorBrush Accent => ThemePalette.Fg(0xC0, 0x40, 0x00);

        /// <summary>Selected GlassOut viewer URL, or null if cancelled.</summary>
        public string? SelectedUrl { get; private set; }

        /// <summary>
        /// Selected GlassOut panel id with no URL wrapper. Null if cancelled.
        /// </summary>
        public string? SelectedPanelId { get; private set; }

        /// <summary>
        /// Chosen render mode: "stretch" (default — fits it to your cutout), "contain" (letterbox to
        /// aspect) or "native" (1:1 pixels).
        /// </summary>
        public string SelectedFit { get; private set; } = "stretch";

        /// <summary>
        /// Native pixel width of the selected panel as GlassOut's engine reports it.
        /// 0 if cancelled or the panel record had no size.
        /// </summary>
        public int NativeWidth { get; private set; }

        /// <summary>Native pixel height — see <see cref="NativeWidth"/>.</summary>
        public int NativeHeight { get; private set; }

        private readonly TextBox _txtAddress = new TextBox();
        private readonly TextBlock _txtStatus = new TextBlock();
        private readonly ComboBox _cmbFit = new ComboBox();
        private readonly ListBox _list = new ListBox();
        private readonly Button _btnConnect;
        private readonly Button _btnUse;
        private readonly Button _btnCancel;

        private string _baseUrl = "";

        /// <summary>
        /// One panel the engine reported in GET /status → panels[]. Display is the human-readable
        /// list line (name, size, and an initializing note when GlassOut hasn't matched it yet).
        /// </summary>
        private sealed class PanelEntry
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public int Width { get; set; }
            public int Height { get; set; }
            public bool Matched { get; set; } = true;

            public string Display
            {
                get
                {
                    string size = (Width > 0 && Height > 0) ? $"   ({Width}x{Height})" : "";
                    string note = Matched ? "" : "   — initializing…";
                    return Name + size + note;
                }
            }
        }

        public GlassOutPanelPickerDialog(Window? owner, string? initialUrl = null)
        {
            Title = "GlassOut Panel Picker";
            Width = 460;
            Height = 540;
            Background = BgWindow;
            Foreground = FgNormal;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // WPF throws when Owner is set to a window that has not been shown yet, so an owner
            // that is not loaded is left unset.
            if (owner?.IsLoaded == true) Owner = owner;

            // Use the app's shared dark chrome dialog style when it is available.
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chromeStyle)
                Style = chromeStyle;

            var root = new DockPanel { Margin = new Thickness(12) };

            StyleTextBox(_txtAddress);
            _txtAddress.Text = InitialBase(initialUrl);
            // Enter in the address box runs the same connect path as the Connect button.
            _txtAddress.KeyDown += (_, e) => { if (e.Key == Key.Return && _btnConnect.IsEnabled) ConnectAsync(); };

            _btnConnect = MakeButton("Connect", isPrimary: false);
            _btnConnect.Click += (_, __) => ConnectAsync();

            // The dock must be set before the children are added. The text box goes in last so
            // that, as the DockPanel's last child, it fills the width the button leaves.
            DockPanel.SetDock(_btnConnect, Dock.Right);
            var addrRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            addrRow.Children.Add(_btnConnect);
            addrRow.Children.Add(_txtAddress);

            var addrLabel = new TextBlock
            {
                Text = "Engine address",
                Foreground = FgDim,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 2)
            };

            _txtStatus.Text = "Enter the GlassOut engine address and click Connect.";
            _txtStatus.Foreground = FgDim;
            _txtStatus.FontSize = 11;
            _txtStatus.TextWrapping = TextWrapping.Wrap;
            _txtStatus.Margin = new Thickness(0, 0, 0, 8);

            StyleCombo(_cmbFit);
            _cmbFit.Items.Add(new ComboBoxItem { Content = "Stretch (fills cutout, recommended)", Tag = "stretch" });
            _cmbFit.Items.Add(new ComboBoxItem { Content = "Contain (letterbox to aspect)", Tag = "contain" });
            _cmbFit.Items.Add(new ComboBoxItem { Content = "Native (1:1 pixels)", Tag = "native" });
            // Index 0 is the "stretch" item, which matches the SelectedFit default.
            _cmbFit.SelectedIndex = 0;
            var fitLabel = new TextBlock
            {
                Text = "Fit mode",
                Foreground = FgDim,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 2)
            };

            var header = new StackPanel();
            header.Children.Add(addrLabel);
            header.Children.Add(addrRow);
            header.Children.Add(_txtStatus);
            header.Children.Add(fitLabel);
            header.Children.Add(_cmbFit);
            DockPanel.SetDock(header, Dock.Top);

            _btnUse = MakeButton("Use Panel", isPrimary: true);
            // This stays disabled until the list holds a selected PanelEntry, so UsePanel never
            // runs with nothing picked.
            _btnUse.IsEnabled = false;
            _btnUse.Click += (_, __) => UsePanel();

            _btnCancel = MakeButton("Cancel", isPrimary: false);
            // Setting DialogResult closes a dialog opened with ShowDialog. On cancel, SelectedUrl,
            // SelectedPanelId and NativeWidth/NativeHeight keep their defaults (null or 0).
            _btnCancel.Click += (_, __) => { DialogResult = false; };

            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            footer.Children.Add(_btnCancel);
            footer.Children.Add(_btnUse);
            DockPanel.SetDock(footer, Dock.Bottom);

            _list.Background = BgInput;
            _list.Foreground = FgNormal;
            _list.BorderBrush = BdInput;
            _list.BorderThickness = new Thickness(1);
            // The list text comes from PanelEntry.Display rather than ToString.
            _list.DisplayMemberPath = nameof(PanelEntry.Display);
            _list.Margin = new Thickness(0, 8, 0, 0);
            _list.SelectionChanged += (_, __) => _btnUse.IsEnabled = _list.SelectedItem is PanelEntry;
            _list.MouseDoubleClick += (_, __) =>
            {
                if (_list.SelectedItem is PanelEntry) UsePanel();
            };

            root.Children.Add(header);
            root.Children.Add(footer);
            // The list is added last so it fills the space between the header and the footer.
            root.Children.Add(_list);

            Content = root;
        }

        private async void ConnectAsync()
        {
            string baseUrl = NormalizeBase(_txtAddress.Text);
            if (string.IsNullOrEmpty(baseUrl))
            {
                _txtStatus.Text = "Enter an engine address first.";
                return;
            }
            // Only the normalized base is stored. UsePanel builds the URL from the address that
            // was last connected, not from whatever is typed in the box now.
            _baseUrl = baseUrl;
            // Connect is disabled to stop overlapping requests. Clearing the list keeps entries
            // from a previous engine from being picked against the new base, and that also drops
            // the selection, so Use Panel is disabled as well.
            _btnConnect.IsEnabled = false;
            _btnUse.IsEnabled = false;
            _list.ItemsSource = null;
            _txtStatus.Text = "Connecting to " + baseUrl + " ...";

            try
            {
                // Unreachable hosts, non-success HTTP status and the 5-second timeout all throw
                // here and end up in the catch below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                // ConfigureAwait(true) resumes on the UI thread, which everything after this needs
                // because it writes to controls.
                string json = await http.GetStringAsync(baseUrl + "/status").ConfigureAwait(true);

                // A body that is not valid JSON throws here and is reported as "Could not reach
                // the engine."
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;

                // The MSFS connection state is reported under "state".
                string msfsConnection = "";
                if (root.TryGetProperty("state", out var stateEl)
                    && stateEl.TryGetProperty("msfsConnection", out var conn)
                    && conn.ValueKind == JsonValueKind.String)
                {
                    msfsConnection = conn.GetString() ?? "";
                }

                // "version" is top-level in the /status body, not inside "state".
                string version = root.TryGetProperty("version", out var verEl) && verEl.ValueKind == JsonValueKind.String
                    ? (verEl.GetString() ?? "")
                    : "";

                // This counts every array element, including ones skipped for a missing id, so the
                // status can tell "none usable" apart from "none reported".
                int totalPanelCount = 0;
                int initializingCount = 0;
                var entries = new System.Collections.Generic.List<PanelEntry>();
                if (root.TryGetProperty("panels", out var panels) && panels.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in panels.EnumerateArray())
                    {
                        totalPanelCount++;
                        string id = p.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? "") : "";
                        // Entries with no id are dropped, because both the viewer URL and the
                        // snapshot subscribe need one.
                        if (string.IsNullOrEmpty(id))
                            continue;
                        string name = p.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                            ? (nameEl.GetString() ?? id) : id;
                        // A missing or non-integer size becomes 0. Display then omits the size,
                        // and NativeWidth/NativeHeight report 0.
                        int width = p.TryGetProperty("width", out var wEl) && wEl.TryGetInt32(out int w) ? w : 0;
                        int height = p.TryGetProperty("height", out var hEl) && hEl.TryGetInt32(out int h) ? h : 0;
                        // An explicit gpuMatched=false marks a panel that is still initializing.
                        bool matched = !p.TryGetProperty("gpuMatched", out var gmEl) ||
                                       gmEl.ValueKind != JsonValueKind.False;
                        if (!matched) initializingCount++;
                        entries.Add(new PanelEntry { Id = id, Name = name, Width = width, Height = height, Matched = matched });
                    }
                }

                // Matched panels first; initializing ones stay listed (labelled).
                entries.Sort((a, b) => a.Matched == b.Matched ? 0 : (a.Matched ? -1 : 1));

                _list.ItemsSource = entries;

                // The marker-injection status and reason are only used in the final fallback
                // message, when MSFS is connected but no panels came back.
                string markerStatus = "";
                if (root.TryGetProperty("state", out var stateForActive)
                    && stateForActive.TryGetProperty("markerInjection", out var miEl)
                    && miEl.TryGetProperty("status", out var mistEl)
                    && mistEl.ValueKind == JsonValueKind.String)
                {
                    markerStatus = mistEl.GetString() ?? "";
                }
                string markerReason = "";
                if (root.TryGetProperty("state", out var stateForReason)
                    && stateForReason.TryGetProperty("markerInjection", out var miForReason)
                    && miForReason.TryGetProperty("reason", out var rsnEl)
                    && rsnEl.ValueKind == JsonValueKind.String)
                {
                    markerReason = (rsnEl.GetString() ?? "").Trim();
                }

                // The engine flags state.directX.supported = false when MSFS runs on DirectX 11,
                // which GlassOut can't capture.
                bool directX11Only = root.TryGetProperty("state", out var stateForDx)
                    && stateForDx.TryGetProperty("directX", out var dxEl)
                    && dxEl.ValueKind == JsonValueKind.Object
                    && dxEl.TryGetProperty("supported", out var dxSupportedEl)
                    && dxSupportedEl.ValueKind == JsonValueKind.False;

                // Example: version "1.2" with 3 usable panels, 1 of them initializing, gives
                // "Connected v1.2. 3 panel(s) (1 still initializing). Pick one and click Use
                // Panel."
                string versionSuffix = string.IsNullOrEmpty(version) ? "" : " v" + version;
                if (entries.Count > 0)
                {
                    string note = initializingCount > 0 ? $" ({initializingCount} still initializing)" : "";
                    _txtStatus.Text = $"Connected{versionSuffix}. {entries.Count} panel(s){note}. Pick one and click Use Panel.";
                }
                else if (totalPanelCount > 0)
                {
                    _txtStatus.Text = $"Connected{versionSuffix}. Engine reported {totalPanelCount} panel(s) but none had usable ids.";
                }
                else if (directX11Only)
                {
                    // Checked before the connection-state messages, which would otherwise point the
                    // user at a flight/login issue instead of the graphics API.
                    _txtStatus.Text = "Connected, but MSFS is running on DirectX 11, which GlassOut can't capture. Switch MSFS to DirectX 12 in Options > General > Graphics.";
                }
                else if (msfsConnection == "waiting-for-flight")
                {
                    _txtStatus.Text = "Connected, but no panels yet. Enter a flight in MSFS, then Connect again.";
                }
                else if (msfsConnection == "off" || msfsConnection == "")
                {
                    // "off" / missing = not connected to MSFS at all — distinct from "connecting".
                    _txtStatus.Text = "Reached the engine, but MSFS is not detected.";
                }
                else if (msfsConnection == "connecting")
                {
                    _txtStatus.Text = "Connected. GlassOut is still connecting to the panels, which can take 10 seconds or more after a flight loads. Click Connect again in a moment.";
                }
                else
                {
                    // MSFS is connected (or in an unrecognized state) but no panels came back. Prefer
                    // the engine's own markerInjection.reason when one is present.
                    string reasonSuffix = !string.IsNullOrEmpty(markerReason)
                        ? " GlassOut says: " + markerReason
                        : markerStatus == "pending"
                            ? " Panel identification is still running — try Connect again in a few seconds."
                            : markerStatus == "failed"
                                ? " Panel identification failed."
                                : "";
                    // The raw state string is shown, so an unrecognized value still reaches the
                    // user.
                    _txtStatus.Text = "Connected (" + msfsConnection + "), but the engine reported 0 panels." + reasonSuffix;
                }
            }
            catch (Exception ex)
            {
                // The list was already cleared before the request, so nothing from an earlier
                // connection stays selectable after a failure.
                _txtStatus.Text = "Could not reach the engine.";
                // Leave the list empty; caller may fall back to manual URL entry.
                CustomMessageBox.Show(
                    this,
                    "Failed to reach GlassOut at " + baseUrl + ":\n\n" + ex.Message +
                    "\n\nMake sure GlassOut is running and on the same network, and that the address and " +
                    "port are correct (default 8787).",
                    "GlassOut",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Connect is re-enabled on every path. Use Panel only comes back through a new
                // selection.
                _btnConnect.IsEnabled = true;
            }
        }

        private void UsePanel()
        {
            if (_list.SelectedItem is not PanelEntry panel) return;
            // If the combo somehow has no selection, the fit falls back to "stretch".
            SelectedFit = (_cmbFit.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "stretch";
            SelectedPanelId = panel.Id;
            NativeWidth = panel.Width;
            NativeHeight = panel.Height;
            SelectedUrl = $"{_baseUrl}/panel/{Uri.EscapeDataString(panel.Id)}?fps=60&fit={Uri.EscapeDataString(SelectedFit)}";
            DialogResult = true;
        }

        // --- helpers ---------------------------------------------------------------------------

        /// <summary>
        /// Reuse just the base (scheme://host:port) from whatever URL the caller already had, so
        /// re-opening the dialog doesn't lose a customized address. Falls back to the GlassOut
        /// default when nothing usable was passed.
        /// </summary>
        private static string InitialBase(string? initialUrl)
        {
            if (!string.IsNullOrWhiteSpace(initialUrl) && Uri.TryCreate(initialUrl, UriKind.Absolute, out var uri))
                return uri.GetLeftPart(UriPartial.Authority);
            return "http://127.0.0.1:8787";
        }

        /// <summary>
        /// Accept "host", "host:port", "http://host:port" — whatever the user types. Scheme defaults
        /// to http, port defaults to 8787 (GlassOut's default engine port).
        /// </summary>
        private static string NormalizeBase(string? raw)
        {
            string s = (raw ?? "").Trim();
            if (s.Length == 0) return "";
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "http://" + s;
            // The trailing slash is trimmed so appending "/status" or "/panel/..." never produces
            // "//".
            s = s.TrimEnd('/');

            // If no port was given explicitly, default to GlassOut's engine port.
            try
            {
                var uri = new Uri(s);
                string afterScheme = s[(s.IndexOf("://", StringComparison.Ordinal) + 3)..];
                if (uri.IsDefaultPort && !afterScheme.Contains(':'))
                {
                    s = new UriBuilder(uri) { Port = 8787 }.Uri.GetLeftPart(UriPartial.Authority);
                }
            }
            catch { /* keep s as-is; the request will fail with a friendly message */ }

            // The base never ends in '/', because callers append paths that start with one.
            return s.TrimEnd('/');
        }

        private Button MakeButton(string text, bool isPrimary) => new Button
        {
            Content = text,
            MinWidth = 80,
            Height = 28,
            Margin = new Thickness(6, 0, 0, 0),
            Background = isPrimary ? Accent : ThemePalette.Bg(0x37, 0x39, 0x3E),
            Foreground = FgNormal,
            BorderBrush = isPrimary ? Accent : BdInput,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Padding = new Thickness(12, 2, 12, 2)
        };

        private void StyleTextBox(TextBox tb)
        {
            tb.Background = BgInput;
            tb.Foreground = FgNormal;
            tb.BorderBrush = BdInput;
            tb.BorderThickness = new Thickness(1);
            tb.Padding = new Thickness(6, 4, 6, 4);
            tb.CaretBrush = FgNormal;
        }

        private void StyleCombo(ComboBox cb)
        {
            cb.Background = BgInput;
            cb.Foreground = FgNormal;
            cb.BorderBrush = BdInput;
            cb.BorderThickness = new Thickness(1);
        }
    }
}
