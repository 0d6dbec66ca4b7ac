/*
 * Builds one editable readout row in code: a name line with enable, browse, reorder, delete and
 * expand controls, a one-line summary, and a collapsible details grid of text, style and position
 * fields. It maps the row to and from a StreamDeckStackVar for a key or a StreamDeckLcdSlot for an
 * LCD, chosen once by the constructor's isLcd flag. Edits go through Fire, which refreshes the
 * summary and raises Changed so the host can save the row. The _loading flag mutes Fire while the
 * constructor, Load and the Set…Position methods write several boxes, so those raise either one
 * change or none. Position boxes are paired with sliders that read and write the same text, so
 * typed, dragged and dropped positions all end up in the box that ToStackVar and ToSlot parse.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Data;
using HangarControl.Helpers;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// One row of the Keys tab's readouts stack, or one LCD slot.
    ///
    /// Picks a variable by name — SimVar, LVar, DCS export or cockpit indicator,
    /// HC Variable, or flag — with the label, how it reads, where it sits and its
    /// colour inline.
    /// </summary>
    public sealed class ReadoutRow : Border
    {
        /// <summary>
        /// Starts true so the constructor's own default texts (for example "20" for the font size,
        /// or the blanked key X/Y) do not raise Changed; it is cleared as the constructor's last
        /// step and is set again around every bulk write.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Fixed at construction. It decides which position controls and ranges are built and which
        /// Set…Position methods do anything.
        /// </summary>
        public bool IsLcd { get; }

        // ----- Fields --------------------------------------------------------

        private readonly CheckBox _chkEnabled;
        /// <summary>
        /// _txtSimVar holds the variable name with its source prefix; the other boxes are the
        /// details fields, read back as text by ToStackVar and ToSlot.
        /// </summary>
        private readonly TextBox _txtSimVar, _txtUnits, _txtLabel, _txtFormat, _txtDecimals;
        private readonly ComboBox _cmbFont;
        private readonly TextBox _txtFontSize;
        private readonly ComboBox _cmbWeight;
        /// <summary>
        /// Value colour swatch; its Hex is stored as-is, with no trimming or blank check.
        /// </summary>
        private readonly ColorSwatchButton _btnColor;
        private readonly TextBox _txtPrefix, _txtSuffix;
        private readonly TextBox _txtAliases;
        /// <summary>
        /// _txtOffsetY is only placed in the grid for a key, and only ToStackVar reads it. _txtX
        /// and _txtY hold percent on a key and plain LCD units on an LCD.
        /// </summary>
        private readonly TextBox _txtOffsetY, _txtX, _txtY;
        private readonly TextBox _txtLabelFontSize;
        private readonly ColorSwatchButton _btnLabelColor;
        private readonly TextBox _txtLabelX, _txtLabelY;
        private readonly ComboBox _cmbAlign, _cmbLabelAlign;
        /// <summary>
        /// True only when the label colour was stored or picked; while false, ToStackVar leaves
        /// LabelColor out so the label keeps following the value colour.
        /// </summary>
        private bool _labelColorPicked;
        /// <summary>
        /// Four-column grid (label, field, label, field) that SetExpanded shows or collapses.
        /// </summary>
        private readonly Grid _details;
        private readonly ToggleButton _btnExpand;
        private readonly TextBlock _summary;
        private readonly Button _btnBrowse;

        /// <summary>
        /// Passed by ref so AddDetailsRow can bump the caller's count; rows.Count - 1 is then the
        /// index of the row just added. Example: after the first AddDetailsRow, Count is 1 and the
        /// Units/Label fields go on row 0.
        /// </summary>
        private struct RowCounter { public int Count; }

        /// <summary>Fires whenever anything changes. Save this row back.</summary>
        public Action Changed;
        /// <summary>
        /// The row never removes itself; the host that holds the list has to act on this.
        /// </summary>
        public Action<ReadoutRow> RemoveRequested;
        /// <summary>
        /// The int is the step: -1 from the up button, +1 from the down button. The host does the
        /// moving.
        /// </summary>
        public Action<ReadoutRow, int> MoveRequested;

        public ReadoutRow(bool isLcd)
        {
            IsLcd = isLcd;

            // Each brush comes from the app theme when the key resolves, else from the given
            // fallback colour (see Brush).
            Background = Brush("App.SurfaceBrush", ThemePalette.BgColor(20, 22, 26));
            BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(42, 42, 42));
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(5);
            Padding = new Thickness(12, 10, 12, 10);
            Margin = new Thickness(0, 0, 0, 8);

            var root = new StackPanel();

            // ---- Always-visible line ------------------------------------
            var line = new Grid();
            // Seven columns: enable box, name (the only star column, so it takes the slack),
            // browse, up, down, delete, expand.
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _chkEnabled = new CheckBox
            {
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Uncheck to hide this readout without deleting it"
            };
            // Click rather than Checked/Unchecked: Click is raised only by user interaction, so
            // Load setting IsChecked saves nothing.
            _chkEnabled.Click += (_, __) => Fire();
            Grid.SetColumn(_chkEnabled, 0);
            line.Children.Add(_chkEnabled);

            _txtSimVar = MakeTextBox("");
            _txtSimVar.FontFamily = new FontFamily("Consolas");
            _txtSimVar.ToolTip = "Variable to read. Prefixes: L: LVar, DCS: export/arg, HC: HC Variable, FLAG: flag. No prefix = SimVar.";
            Grid.SetColumn(_txtSimVar, 1);
            line.Children.Add(_txtSimVar);

            // Its context menu is attached near the end of the constructor, once the Units and
            // Format boxes it is given exist.
            var browse = MakeButton("Browse ▾", 84);
            browse.Margin = new Thickness(6, 0, 0, 0);
            browse.Click += (s, _) => VariableBrowseMenu.OpenUnder((Button)s);
            _btnBrowse = browse;
            Grid.SetColumn(browse, 2);
            line.Children.Add(browse);

            var up = MakeButton("▲", 30); up.Margin = new Thickness(6, 0, 0, 0);
            up.ToolTip = "Move up";
            up.Click += (_, __) => MoveRequested?.Invoke(this, -1);
            Grid.SetColumn(up, 3);
            line.Children.Add(up);

            var down = MakeButton("▼", 30); down.Margin = new Thickness(4, 0, 0, 0);
            down.ToolTip = "Move down";
            down.Click += (_, __) => MoveRequested?.Invoke(this, +1);
            Grid.SetColumn(down, 4);
            line.Children.Add(down);

            var del = MakeButton("✕", 30); del.Margin = new Thickness(4, 0, 0, 0);
            del.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));
            del.ToolTip = "Delete this readout";
            del.Click += (_, __) => RemoveRequested?.Invoke(this);
            Grid.SetColumn(del, 5);
            line.Children.Add(del);

            _btnExpand = new ToggleButton
            {
                Content = "⌄", Width = 30, Height = 28,
                Margin = new Thickness(4, 0, 0, 0),
                Cursor = Cursors.Hand, ToolTip = "Show text style and position"
            };
            // Restyled like the other buttons so its Background actually shows.
            StyleFlatButton(_btnExpand);
            // Checked/Unchecked also fire when IsChecked is set in code, so the arrow glyph and
            // the details visibility always match the toggle state.
            _btnExpand.Checked += (_, __) => SetExpanded(true);
            _btnExpand.Unchecked += (_, __) => SetExpanded(false);
            Grid.SetColumn(_btnExpand, 6);
            line.Children.Add(_btnExpand);

            root.Children.Add(line);

            // Indented 26 to line up under the name box, past the checkbox column; the details
            // grid uses the same left margin.
            _summary = new TextBlock
            {
                FontSize = 11, Margin = new Thickness(26, 6, 0, 0),
                Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136)),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            root.Children.Add(_summary);

            // Also refreshes the summary when focus leaves the name box, on top of the refresh
            // Fire does on every keystroke.
            _txtSimVar.LostFocus += (_, __) => UpdateSummary();

            // ---- Details -------------------------------------------------
            _details = new Grid { Visibility = Visibility.Collapsed, Margin = new Thickness(26, 10, 0, 0) };
            // Even columns (0, 2) are auto-sized labels and odd columns (1, 3) stretch for fields,
            // matching AddLabelled's placement of a field at col + 1.
            for (int i = 0; i < 4; i++)
                _details.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = (i % 2 == 0) ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
                });

            var rows = new RowCounter();
            AddDetailsRow(ref rows);
            // The discarded out is the caption TextBlock; only the box is kept.
            _txtUnits = AddField(_details, rows.Count - 1, 0, "Units", 0, out _);
            _txtUnits.ToolTip = "SimConnect units, e.g. knots, feet, degrees. Default: number";
            _txtLabel = AddField(_details, rows.Count - 1, 2, "Label", 0, out _);
            _txtLabel.ToolTip = "Text drawn with the value, at Label X / Y. On a key it can also go inside Format with {label}.\nWith no variable picked, this is the text drawn.";

            AddDetailsRow(ref rows);
            _txtFormat = AddField(_details, rows.Count - 1, 0, "Format", 0, out _);
            _txtFormat.FontFamily = new FontFamily("Consolas");
            _txtFormat.ToolTip = "{value} for the number, {value:000} to pad, {digit:2} for one digit, {label}, {index}.\nType \\n for a line break, e.g. SEL\\n{value}.\nText with no {value} is drawn as-is.";
            _txtDecimals = AddField(_details, rows.Count - 1, 2, "Decimals", 0, out _);
            _txtDecimals.ToolTip = "Blank = automatic (3 for radio frequencies, 0 for everything else)";

            AddDetailsRow(ref rows);
            // Editable, so any font name can be typed as well as picked from the list.
            _cmbFont = new ComboBox { Margin = new Thickness(0, 0, 12, 6), IsEditable = true };
            foreach (var f in new[] { "Arial", "Segoe UI", "Verdana", "Tahoma", "Consolas", "Courier New", "Impact" })
                _cmbFont.Items.Add(f);
            // An editable ComboBox raises no TextChanged of its own. Listening for the bubbling
            // TextBoxBase.TextChangedEvent from its inner text box catches both typing and list
            // picks, since a pick rewrites that text.
            _cmbFont.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((__, ___) => Fire()));
            AddLabelled(_details, rows.Count - 1, 0, "Font", _cmbFont);

            var style = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // Default "20" matches the FontSize fallback that Load uses.
            _txtFontSize = MakeTextBox("20"); _txtFontSize.Width = 52;
            _txtFontSize.ToolTip = "Size in key pixels — the plugin scales it to the real canvas";
            style.Children.Add(_txtFontSize);
            // Not editable, so ToStackVar and ToSlot only ever see "normal", "bold" or null when
            // nothing is selected.
            _cmbWeight = new ComboBox { Width = 88, Margin = new Thickness(6, 0, 0, 0) };
            _cmbWeight.Items.Add("normal"); _cmbWeight.Items.Add("bold");
            _cmbWeight.SelectionChanged += (_, __) => Fire();
            style.Children.Add(_cmbWeight);
            _btnColor = new ColorSwatchButton { Width = 122, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Value color" };
            _btnColor.HexChanged = _ => Fire();
            style.Children.Add(_btnColor);
            AddLabelled(_details, rows.Count - 1, 2, "Style", style);

            AddDetailsRow(ref rows);
            _txtPrefix = AddField(_details, rows.Count - 1, 0, "Prefix", 0, out _);
            _txtPrefix.ToolTip = "Text glued to the front of the result";
            _txtSuffix = AddField(_details, rows.Count - 1, 2, "Suffix", 0, out _);
            _txtSuffix.ToolTip = "Text glued to the end of the result";

            AddDetailsRow(ref rows);
            _txtAliases = AddField(_details, rows.Count - 1, 0, "Value names", 0, out _);
            _txtAliases.ToolTip = "Show words instead of numbers, e.g. 0=OFF,1=ON,2=AUTO.\nNearest match wins.";
            // Spans columns 1 through 3 so the alias list gets the full row width.
            Grid.SetColumnSpan(_txtAliases, 3);

            AddDetailsRow(ref rows);
            // These are created in both modes so Load and the To… methods can read them without
            // checking IsLcd; each branch below places only the ones it uses.
            _txtOffsetY = MakeTextBox("0");
            _txtX = MakeTextBox("100"); _txtY = MakeTextBox("50");
            _txtLabelFontSize = MakeTextBox("");
            _btnLabelColor = new ColorSwatchButton { Width = 122, ToolTip = "Label color" };
            // Any label-colour change marks the colour as chosen, so ToStackVar starts storing it
            // instead of letting it follow the value colour.
            _btnLabelColor.HexChanged = _ => { _labelColorPicked = true; Fire(); };
            _txtLabelX = MakeTextBox(""); _txtLabelY = MakeTextBox("");
            _cmbAlign = MakeAlignCombo("value");
            _cmbLabelAlign = MakeAlignCombo("label");

            // Key mode: the value and label positions are percentages with 0–100 sliders
            // defaulting to 50.
            if (!IsLcd)
            {
                _txtOffsetY.Width = 70;
                _txtOffsetY.ToolTip = "Nudge this line up or down in key pixels. Negative is up.";
                AddLabelled(_details, rows.Count - 1, 0, "Nudge Y", _txtOffsetY);
                // On a KEY the default is to follow the key — blank it rather than
                // leaving it at 100/50.
                _txtX.Text = _txtY.Text = "";
                AddDetailsRow(ref rows);
                AddLabelled(_details, rows.Count - 1, 0, "Value X %", MakeNudgeSlider(_txtX, 0, 100, 50));
                AddLabelled(_details, rows.Count - 1, 2, "Value Y %", MakeNudgeSlider(_txtY, 0, 100, 50));
                AddDetailsRow(ref rows);
                AddLabelled(_details, rows.Count - 1, 0, "Label X %", MakeNudgeSlider(_txtLabelX, 0, 100, 50));
                AddLabelled(_details, rows.Count - 1, 2, "Label Y %", MakeNudgeSlider(_txtLabelY, 0, 100, 50));
                AddDetailsRow(ref rows);
                _txtLabelFontSize.Width = 44;
                _txtLabelFontSize.ToolTip = "Label size in key pixels. Blank = a bit smaller than the value";
                AddLabelled(_details, rows.Count - 1, 0, "Label size", _txtLabelFontSize);
                AddLabelled(_details, rows.Count - 1, 2, "Label color", _btnLabelColor);
                AddDetailsRow(ref rows);
                AddLabelled(_details, rows.Count - 1, 0, "Value align", _cmbAlign);
                AddLabelled(_details, rows.Count - 1, 2, "Label align", _cmbLabelAlign);
            }
            else
            {
                // LCD mode: X runs 0–200 with a fallback of 100, and Y runs 0–100 with a fallback
                // of 50. There is no Nudge Y row here, and no label-size tooltip.
                AddLabelled(_details, rows.Count - 1, 0, "Value X", MakeNudgeSlider(_txtX, 0, 200, 100));
                AddLabelled(_details, rows.Count - 1, 2, "Value Y", MakeNudgeSlider(_txtY, 0, 100, 50));
                AddDetailsRow(ref rows);
                AddLabelled(_details, rows.Count - 1, 0, "Label X", MakeNudgeSlider(_txtLabelX, 0, 200, 100));
                AddLabelled(_details, rows.Count - 1, 2, "Label Y", MakeNudgeSlider(_txtLabelY, 0, 100, 50));
                AddDetailsRow(ref rows);
                _txtLabelFontSize.Width = 44;
                AddLabelled(_details, rows.Count - 1, 0, "Label size", _txtLabelFontSize);
                AddLabelled(_details, rows.Count - 1, 2, "Label color", _btnLabelColor);
                AddDetailsRow(ref rows);
                AddLabelled(_details, rows.Count - 1, 0, "Value align", _cmbAlign);
                AddLabelled(_details, rows.Count - 1, 2, "Label align", _cmbLabelAlign);
            }

            root.Children.Add(_details);
            Child = root;

            // The menu reads this one's own boxes rather than walking up to whatever
            // window it happens to live in, so the same control works anywhere
            // readouts get edited.
            _btnBrowse.ContextMenu = VariableBrowseMenu.Build(
                _txtSimVar, _txtUnits, _txtFormat,
                Fire,
                includePmdg: true);

            // From here on every edit raises Changed through Fire.
            _loading = false;
        }

        // ----- Browsing ------------------------------------------------------

        private ContextMenu BuildBrowseMenu()
        {
            var menu = new ContextMenu();

            var sim = new MenuItem { Header = "SimVar / LVar (MSFS)…" };
            sim.Click += (_, __) => BrowseSimVar();
            menu.Items.Add(sim);

            var exp = new MenuItem { Header = "DCS Export Value…" };
            exp.Click += (_, __) => BrowseDcsExport();
            menu.Items.Add(exp);

            var ind = new MenuItem { Header = "DCS Cockpit Indicator…" };
            ind.Click += (_, __) => BrowseDcsIndicator();
            menu.Items.Add(ind);

            menu.Items.Add(new Separator());

            var hc = new MenuItem { Header = "HC Variable…" };
            hc.Click += (_, __) => BrowseHcVariable();
            menu.Items.Add(hc);

            var flag = new MenuItem { Header = "Flag…" };
            flag.Click += (_, __) => BrowseFlag();
            menu.Items.Add(flag);

            menu.Items.Add(new Separator());
            // Listed, disabled, so it's clear DataRefs exist but can only be written.
            var dr = new MenuItem { Header = "X-Plane DataRef — not readable yet", IsEnabled = false,
                ToolTip = "HangarControl can write DataRefs but cannot read them back yet. Coming with the X-Plane read path." };
            menu.Items.Add(dr);
            return menu;
        }

        private void BrowseSimVar()
        {
            try
            {
                var dlg = new Views.ControlBindings.SimVarPickerDialog(_txtSimVar.Text?.Trim(), null)
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedVariable))
                {
                    _txtSimVar.Text = dlg.SelectedVariable;
                    if (!string.IsNullOrWhiteSpace(dlg.SelectedUnits)) _txtUnits.Text = dlg.SelectedUnits;
                    // Only default the format — never stomp one that's been typed.
                    if (!string.IsNullOrWhiteSpace(dlg.SelectedFormat) && string.IsNullOrWhiteSpace(_txtFormat.Text))
                        _txtFormat.Text = dlg.SelectedFormat;
                    Fire();
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(nameof(ReadoutRow), "RDR-B01", $"SimVar picker: {ex.Message}");
            }
        }

        private void BrowseDcsExport()
        {
            try
            {
                var dlg = new Views.ControlBindings.DCS.DcsExportPickerDialog(StripPrefix(_txtSimVar.Text, "DCS:"))
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedKey))
                {
                    _txtSimVar.Text = "DCS:" + dlg.SelectedKey;
                    Fire();
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(nameof(ReadoutRow), "RDR-B02", $"DCS export picker: {ex.Message}");
            }
        }

        private void BrowseDcsIndicator()
        {
            try
            {
                var dlg = new Views.ControlBindings.DCS.DcsIndicatorPickerDialog(StripPrefix(_txtSimVar.Text, "DCS:"))
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedKey))
                {
                    _txtSimVar.Text = "DCS:" + dlg.SelectedKey;
                    Fire();
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(nameof(ReadoutRow), "RDR-B03", $"DCS indicator picker: {ex.Message}");
            }
        }

        private void BrowseHcVariable()
        {
            try
            {
                var dlg = new Views.ControlBindings.HcVariablePickerDialog(
                    Services.ControlBindings.HcVariableRuntime.Instance.GetAllNames(),
                    StripPrefix(_txtSimVar.Text, "HC:"))
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedName))
                {
                    _txtSimVar.Text = "HC:" + dlg.SelectedName;
                    Fire();
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(nameof(ReadoutRow), "RDR-B04", $"HC variable picker: {ex.Message}");
            }
        }

        private void BrowseFlag()
        {
            try
            {
                var dlg = new Views.ControlBindings.FlagSelectionDialog(StripPrefix(_txtSimVar.Text, "FLAG:"))
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedFlagName))
                {
                    _txtSimVar.Text = "FLAG:" + dlg.SelectedFlagName;
                    Fire();
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(nameof(ReadoutRow), "RDR-B05", $"Flag picker: {ex.Message}");
            }
        }

        private static string StripPrefix(string s, string prefix)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var t = s.Trim();
            return t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? t.Substring(prefix.Length)
                : t;
        }

        // ----- Load / save ---------------------------------------------------

        public void Load(StreamDeckStackVar v)
        {
            // Mutes Fire while roughly twenty boxes are written, so loading raises no Changed and
            // makes no save round-trip. The finally resets the flag even if a setter throws.
            _loading = true;
            try
            {
                _chkEnabled.IsChecked = v.Enabled;
                _txtSimVar.Text = v.SimVar ?? "";
                _txtUnits.Text = v.Units ?? "";
                _txtLabel.Text = v.Label ?? "";
                // Only null becomes "{value}"; an empty stored format stays empty.
                _txtFormat.Text = v.Format ?? "{value}";
                // Null decimals load as a blank box, which the tooltip describes as automatic;
                // ToStackVar turns the blank back into null.
                _txtDecimals.Text = v.Decimals?.ToString(CultureInfo.InvariantCulture) ?? "";
                _cmbFont.Text = string.IsNullOrWhiteSpace(v.Font) ? "Arial" : v.Font;
                _txtFontSize.Text = (v.FontSize ?? 20).ToString(CultureInfo.InvariantCulture);
                // Any stored weight other than "bold" (in any case), including null, loads as
                // "normal".
                _cmbWeight.SelectedItem = string.Equals(v.FontWeight, "bold", StringComparison.OrdinalIgnoreCase) ? "bold" : "normal";
                _btnColor.Hex = string.IsNullOrWhiteSpace(v.Color) ? "#FFFFFF" : v.Color;
                _txtPrefix.Text = v.Prefix ?? "";
                _txtSuffix.Text = v.Suffix ?? "";
                _txtAliases.Text = v.ValueAliases ?? "";
                // A missing OffsetY loads as "0", so it saves back as 0 rather than null.
                _txtOffsetY.Text = (v.OffsetY ?? 0).ToString(CultureInfo.InvariantCulture);
                _txtX.Text   = v.X?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtY.Text   = v.Y?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtLabelX.Text = v.LabelX?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtLabelY.Text = v.LabelY?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtLabelFontSize.Text = v.LabelFontSize?.ToString(CultureInfo.InvariantCulture) ?? "";
                // The flag is set before the swatch's Hex so it reflects the stored data. Example:
                // Color "#FF0000" with LabelColor null shows a red label swatch, leaves the flag
                // false, and ToStackVar saves LabelColor as null again.
                _labelColorPicked = !string.IsNullOrWhiteSpace(v.LabelColor);
                _btnLabelColor.Hex = _labelColorPicked ? v.LabelColor
                    : (string.IsNullOrWhiteSpace(v.Color) ? "#FFFFFF" : v.Color);
                SetAlign(_cmbAlign, v.Align);
                SetAlign(_cmbLabelAlign, v.LabelAlign);
            }
            finally { _loading = false; }
            // One summary refresh after all fields are in place, instead of one per field.
            UpdateSummary();
        }

        /// <summary>
        /// The LCD counterpart of the key Load. It differs in defaulting X/Y to 100/50 and the
        /// label colour to "#AAAAAA", and it has no OffsetY.
        /// </summary>
        public void Load(StreamDeckLcdSlot s)
        {
            _loading = true;
            try
            {
                _chkEnabled.IsChecked = s.Enabled;
                _txtSimVar.Text = s.SimVar ?? "";
                _txtUnits.Text = s.Units ?? "";
                _txtLabel.Text = s.Label ?? "";
                _txtFormat.Text = s.Format ?? "{value}";
                _txtDecimals.Text = s.Decimals?.ToString(CultureInfo.InvariantCulture) ?? "";
                _cmbFont.Text = string.IsNullOrWhiteSpace(s.Font) ? "Arial" : s.Font;
                _txtFontSize.Text = (s.FontSize ?? 20).ToString(CultureInfo.InvariantCulture);
                _cmbWeight.SelectedItem = string.Equals(s.FontWeight, "bold", StringComparison.OrdinalIgnoreCase) ? "bold" : "normal";
                _btnColor.Hex = string.IsNullOrWhiteSpace(s.Color) ? "#FFFFFF" : s.Color;
                // Unlike a key, a missing LCD position is written out as a number, so after one
                // save an LCD slot always carries an explicit X and Y.
                _txtX.Text = (s.X ?? 100).ToString(CultureInfo.InvariantCulture);
                _txtY.Text = (s.Y ?? 50).ToString(CultureInfo.InvariantCulture);
                _txtLabelFontSize.Text = s.LabelFontSize?.ToString(CultureInfo.InvariantCulture) ?? "";
                _btnLabelColor.Hex = string.IsNullOrWhiteSpace(s.LabelColor) ? "#AAAAAA" : s.LabelColor;
                _txtLabelX.Text = s.LabelX?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtLabelY.Text = s.LabelY?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtAliases.Text = s.ValueAliases ?? "";
                _txtPrefix.Text = s.Prefix ?? "";
                _txtSuffix.Text = s.Suffix ?? "";
                SetAlign(_cmbAlign, s.Align);
                SetAlign(_cmbLabelAlign, s.LabelAlign);
            }
            finally { _loading = false; }
            // Like the key Load, this raises no Changed, only a summary refresh.
            UpdateSummary();
        }

        /// <summary>
        /// Reads every box back into a new StackVar. Text goes through Blank (trimmed,
        /// whitespace-only becomes null) and numbers through invariant parsing (unparseable becomes
        /// null). Prefix and Suffix use KeepSpaces, so a single space " " survives while a Label of
        /// " " becomes null. Centre alignment is stored as null.
        /// </summary>
        public StreamDeckStackVar ToStackVar() => new StreamDeckStackVar
        {
            Enabled = _chkEnabled.IsChecked == true,
            SimVar = Blank(_txtSimVar.Text),
            Units = Blank(_txtUnits.Text),
            Label = Blank(_txtLabel.Text),
            Format = Blank(_txtFormat.Text),
            Decimals = ParseIntOrNull(_txtDecimals.Text),
            Font = Blank(_cmbFont.Text),
            FontSize = ParseDoubleOrNull(_txtFontSize.Text),
            FontWeight = _cmbWeight.SelectedItem as string,
            Color = _btnColor.Hex,
            OffsetY = ParseDoubleOrNull(_txtOffsetY.Text),
            Prefix = KeepSpaces(_txtPrefix.Text),
            Suffix = KeepSpaces(_txtSuffix.Text),
            ValueAliases = Blank(_txtAliases.Text),
            Align = AlignOf(_cmbAlign),
            LabelAlign = AlignOf(_cmbLabelAlign),
            X = ParseDoubleOrNull(_txtX.Text),
            Y = ParseDoubleOrNull(_txtY.Text),
            LabelX = ParseDoubleOrNull(_txtLabelX.Text),
            LabelY = ParseDoubleOrNull(_txtLabelY.Text),
            LabelFontSize = ParseDoubleOrNull(_txtLabelFontSize.Text),
            // A label colour that was never picked is not stored, so it keeps
            // following the value colour.
            LabelColor = _labelColorPicked ? Blank(_btnLabelColor.Hex) : null,
        };

        /// <summary>
        /// Same mapping as ToStackVar minus OffsetY. LabelColor is always stored here, because
        /// Load(StreamDeckLcdSlot) fills the swatch with "#AAAAAA" when none was saved.
        /// </summary>
        public StreamDeckLcdSlot ToSlot() => new StreamDeckLcdSlot
        {
            Enabled = _chkEnabled.IsChecked == true,
            SimVar = Blank(_txtSimVar.Text),
            Units = Blank(_txtUnits.Text),
            Label = Blank(_txtLabel.Text),
            Format = Blank(_txtFormat.Text),
            Decimals = ParseIntOrNull(_txtDecimals.Text),
            Font = Blank(_cmbFont.Text),
            FontSize = ParseDoubleOrNull(_txtFontSize.Text),
            FontWeight = _cmbWeight.SelectedItem as string,
            Color = _btnColor.Hex,
            X = ParseDoubleOrNull(_txtX.Text),
            Y = ParseDoubleOrNull(_txtY.Text),
            LabelFontSize = ParseDoubleOrNull(_txtLabelFontSize.Text),
            LabelColor = Blank(_btnLabelColor.Hex),
            LabelX = ParseDoubleOrNull(_txtLabelX.Text),
            LabelY = ParseDoubleOrNull(_txtLabelY.Text),
            ValueAliases = Blank(_txtAliases.Text),
            Prefix = KeepSpaces(_txtPrefix.Text),
            Suffix = KeepSpaces(_txtSuffix.Text),
            Align = AlignOf(_cmbAlign),
            LabelAlign = AlignOf(_cmbLabelAlign),
        };

        // ----- Positioning ---------------------------------------------------

        /// <summary>Drag an LCD gauge with the mouse instead of typing X and Y.</summary>
        public void SetLcdPosition(double x, double y)
        {
            // Ignored on key rows, whose X/Y are percentages handled by SetKeyPosition.
            if (!IsLcd) return;
            // Both boxes are written under _loading, so the two TextChanged events raise nothing
            // and the single Fire below saves once. The sliders still follow, because their box
            // listeners are not gated by _loading.
            _loading = true;
            try
            {
                // No clamping for LCD coordinates. Math.Round rounds halves to even: 37.6 gives
                // "38" and 12.5 gives "12".
                _txtX.Text = Math.Round(x).ToString(CultureInfo.InvariantCulture);
                _txtY.Text = Math.Round(y).ToString(CultureInfo.InvariantCulture);
            }
            finally { _loading = false; }
            Fire();
        }

        /// <summary>Drop a reading onto a key by where you let go. Percent in, percent stored.</summary>
        public void SetKeyPosition(double xPct, double yPct)
        {
            // Key rows only; LCD rows use SetLcdPosition.
            if (IsLcd) return;
            _loading = true;
            try
            {
                // Clamps to 0–100 and then rounds. Example: 104.3 gives "100", -3 gives "0", 49.5
                // gives "50".
                _txtX.Text = Math.Round(Math.Max(0, Math.Min(100, xPct))).ToString(CultureInfo.InvariantCulture);
                _txtY.Text = Math.Round(Math.Max(0, Math.Min(100, yPct))).ToString(CultureInfo.InvariantCulture);
            }
            finally { _loading = false; }
            Fire();
        }

        /// <summary>Drop the LABEL on its own, leaving the value where it was.</summary>
        public void SetKeyLabelPosition(double xPct, double yPct)
        {
            // Same clamp-and-round as SetKeyPosition, but writes the label boxes only, so the
            // value position stays put.
            if (IsLcd) return;
            _loading = true;
            try
            {
                _txtLabelX.Text = Math.Round(Math.Max(0, Math.Min(100, xPct))).ToString(CultureInfo.InvariantCulture);
                _txtLabelY.Text = Math.Round(Math.Max(0, Math.Min(100, yPct))).ToString(CultureInfo.InvariantCulture);
            }
            finally { _loading = false; }
            Fire();
        }

        /// <summary>Drag an LCD label on its own, leaving the value where it was.</summary>
        public void SetLcdLabelPosition(double x, double y)
        {
            // LCD label counterpart of SetLcdPosition: rounded, not clamped, with one Fire.
            if (!IsLcd) return;
            _loading = true;
            try
            {
                _txtLabelX.Text = Math.Round(x).ToString(CultureInfo.InvariantCulture);
                _txtLabelY.Text = Math.Round(y).ToString(CultureInfo.InvariantCulture);
            }
            finally { _loading = false; }
            Fire();
        }

        /// <summary>
        /// The single path for user edits: it refreshes the summary and then notifies the host. It
        /// returns early while _loading is set, so bulk writes stay silent until their own final
        /// Fire.
        /// </summary>
        private void Fire()
        {
            if (_loading) return;
            UpdateSummary();
            Changed?.Invoke();
        }

        private void SetExpanded(bool on)
        {
            // Collapsed rather than Hidden, so a closed row takes up no layout space.
            _details.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            _btnExpand.Content = on ? "⌃" : "⌄";
        }

        /// <summary>
        /// Builds the grey line under the name box from the name, format and units boxes only;
        /// nothing here reads a live value.
        /// </summary>
        private void UpdateSummary()
        {
            var name = (_txtSimVar.Text ?? "").Trim();
            // A blank or whitespace-only name means a text-only row.
            if (name.Length == 0)
            {
                // No variable: the row is a piece of text, nothing else.
                var tw = Regex.Replace(_txtFormat.Text ?? "", @"\{(value|digit)[^}]*\}", "",
                                       RegexOptions.IgnoreCase)
                              .Replace("{label}", "")
                              .Replace("{index}", "")
                              .Trim();
                // Label leads, then the leftover format text, then prefix / suffix.
                var text = FirstText(_txtLabel.Text, tw, _txtPrefix.Text, _txtSuffix.Text);
                // The literal two-character \n that the Format tooltip offers as a line break is
                // shown as a space, so the summary stays on one line.
                _summary.Text = text == null
                    ? "No variable or text yet. Pick a variable, or type a Label to show text only."
                    : "Text only  •  " + text.Replace("\\n", " ");
                return;
            }
            // The first matching prefix wins, in the order DCS, HC, FLAG, PMDG, L; no known prefix
            // counts as a SimVar. Example: "L:SOMETHING" with units "feet" and a blank format
            // reads "LVar  •  {value}  •  feet".
            var src = name.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase) ? "DCS"
                : name.StartsWith("HC:", StringComparison.OrdinalIgnoreCase) ? "HC Variable"
                : name.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase) ? "Flag"
                : name.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase) ? "PMDG 737"
                : name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? "LVar" : "SimVar";
            // A blank format is shown as "{value}", which matches the default that Load gives a
            // null format.
            var fmt = string.IsNullOrWhiteSpace(_txtFormat.Text) ? "{value}" : _txtFormat.Text.Trim();
            _summary.Text = src + "  •  " + fmt
                + (string.IsNullOrWhiteSpace(_txtUnits.Text) ? "" : "  •  " + _txtUnits.Text.Trim());
        }

        // ----- Small builders ------------------------------------------------

        private TextBox MakeTextBox(string text)
        {
            // Every text box in the row comes from here, so every keystroke reaches Fire and the
            // host saves on each change unless _loading is set.
            var t = new TextBox
            {
                Text = text,
                Background = Brush("App.SurfaceAltBrush", ThemePalette.BgColor(26, 28, 32)),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(58, 58, 58)),
                CaretBrush = Brush("App.TextBrush", Colors.Gainsboro),
                SelectionBrush = ThemePalette.Ov(0x55, 0xC0, 0x40, 0),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 5, 8, 5),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Registered before any slider listener that MakeNudgeSlider adds, so Fire runs first
            // on each text change.
            t.TextChanged += (_, __) => Fire();
            return t;
        }

        /// <summary>A labelled textbox on one details row, at the given grid column.</summary>
        private TextBox AddField(Grid g, int row, int col, string label, int _unused, out TextBlock lbl)
        {
            var box = MakeTextBox("");
            // Only a left-column field gets a 12-pixel right margin, which keeps it apart from the
            // right-hand label.
            box.Margin = new Thickness(0, 0, col == 0 ? 12 : 0, 6);
            lbl = AddLabelled(g, row, col, label, box);
            return box;
        }

        /// <summary>
        /// Puts the caption at (row, col) and the field at (row, col + 1) and returns the caption.
        /// The caller has to pick col 0 or 2 so the pair fits the four-column details grid.
        /// </summary>
        private TextBlock AddLabelled(Grid g, int row, int col, string label, UIElement field)
        {
            var l = new TextBlock
            {
                Text = label, FontSize = 11,
                Margin = new Thickness(0, 0, 8, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136))
            };
            Grid.SetRow(l, row); Grid.SetColumn(l, col);
            g.Children.Add(l);

            Grid.SetRow(field, row); Grid.SetColumn(field, col + 1);
            g.Children.Add(field);
            return l;
        }

        private TextBlock MakeMini(string t) => new TextBlock
        {
            Text = t, FontSize = 10, Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136))
        };

        private Button MakeButton(string content, double width)
        {
            // Height 28 matches the expand toggle, so the name line stays level.
            var b = new Button { Content = content, Width = width, Height = 28 };
            StyleFlatButton(b);
            return b;
        }

        /// <summary>
        /// One slider with a step button either side and a readout, so a position
        /// can be dragged instead of typed. It writes into the same box the row
        /// already reads from, and a value typed into that box still moves it.
        /// </summary>
        private FrameworkElement MakeNudgeSlider(TextBox backing, double min, double max, double fallback)
        {
            // Returned as a single element so AddLabelled can place slider, step buttons and
            // readout in one grid cell.
            var dock = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6),
                VerticalAlignment = VerticalAlignment.Center
            };

            var slider = new Slider
            {
                Minimum = min, Maximum = max, Width = 104,
                VerticalAlignment = VerticalAlignment.Center,
                // Click the track to jump there.
                IsMoveToPointEnabled = true
            };
            var readout = new TextBlock
            {
                Width = 30,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136))
            };

            // One flag per slider, captured by both local functions, which stops the
            // box→slider→box ping-pong on each update.
            bool syncing = false;

            // Slider -> box. Guarded, because writing the box fires TextChanged,
            // which would otherwise move the slider again.
            void FromSlider(double v)
            {
                if (syncing) return; syncing = true;
                try
                {
                    // The box only ever receives whole numbers from the slider, so dragging cannot
                    // store a fraction even though the slider itself is continuous.
                    string s = Math.Round(v).ToString(CultureInfo.InvariantCulture);
                    backing.Text = s;      // this is what fires the save
                    readout.Text = s;
                }
                finally { syncing = false; }
            }

            // Box -> slider. Not a number falls back to the default, and the value
            // is clamped into the slider's range.
            void FromBox()
            {
                if (syncing) return; syncing = true;
                try
                {
                    // The fallback moves only the slider and readout; the box keeps its text. A
                    // blank or "abc" box shows the fallback but still saves as null.
                    double d = ParseDoubleOrNull(backing.Text) ?? fallback;
                    d = Math.Max(min, Math.Min(max, d));
                    slider.Value = d;
                    readout.Text = Math.Round(d).ToString(CultureInfo.InvariantCulture);
                }
                finally { syncing = false; }
            }

            // Slider changes from dragging, track clicks and the step buttons all arrive here.
            slider.ValueChanged += (s, e) => FromSlider(e.NewValue);
            // Fires on typing, on Load, and on the Set…Position methods, so the slider follows
            // positions set by dropping on the preview.
            backing.TextChanged += (s, e) => FromBox();

            // ‹ and › step by one.
            dock.Children.Add(MakeBump("‹", () => slider.Value = Math.Max(min, slider.Value - 1)));
            dock.Children.Add(slider);
            dock.Children.Add(MakeBump("›", () => slider.Value = Math.Min(max, slider.Value + 1)));
            dock.Children.Add(readout);

            // Start the slider where the box already is.
            FromBox();
            return dock;
        }

        private Button MakeBump(string glyph, Action onClick)
        {
            var b = new Button
            {
                Content = glyph, Width = 22, Height = 24,
                Margin = new Thickness(0, 0, 2, 0),
                FontSize = 13
            };
            StyleFlatButton(b);
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>
        /// Swaps in a bare template (a rounded Border around a centred ContentPresenter) so the
        /// Background and BorderBrush set here show through. The Border binds them from the button
        /// itself.
        /// </summary>
        private void StyleFlatButton(ButtonBase b)
        {
            b.Background = Brush("App.SurfaceAltBrush", ThemePalette.BgColor(26, 28, 32));
            b.Foreground = Brush("App.TextBrush", Colors.Gainsboro);
            b.BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(58, 58, 58));
            b.BorderThickness = new Thickness(1);
            b.FontSize = 12;
            b.Cursor = Cursors.Hand;
            // Template that actually follows the background property.
            var outer = new FrameworkElementFactory(typeof(Border));
            outer.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            outer.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            outer.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            outer.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            outer.AppendChild(content);
            // The template's target type is the button's own runtime type, so one helper serves
            // both Button and ToggleButton.
            b.Template = new ControlTemplate(b.GetType()) { VisualTree = outer };
        }

        /// <summary>
        /// Looks up a theme brush by key so rows follow the app's theme; when the
        /// key isn't found, falls back to a frozen brush of the given colour.
        /// </summary>
        private System.Windows.Media.SolidColorBrush Brush(string key, System.Windows.Media.Color fallback)
        {
            // Resource lookup goes through this element and then the application resources;
            // anything that is not a SolidColorBrush falls through to the fallback.
            if (TryFindResource(key) is System.Windows.Media.SolidColorBrush found)
                return found;
            var brush = new System.Windows.Media.SolidColorBrush(fallback);
            // The fallback brush is frozen, making it immutable and usable across threads.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or null if there is
        /// none. UpdateSummary relies on the argument order for precedence.
        /// </summary>
        private static string FirstText(params string[] items)
        {
            foreach (var s in items)
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return null;
        }
        /// <summary>
        /// Blank trims and turns whitespace-only into null; KeepSpaces only turns null or "" into
        /// null, so prefix and suffix spacing is kept exactly.
        /// </summary>
        private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        private static string KeepSpaces(string s) => string.IsNullOrEmpty(s) ? null : s;

        private ComboBox MakeAlignCombo(string what)
        {
            var c = new ComboBox
            {
                Width = 122, Margin = new Thickness(0, 0, 12, 6),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The item order Center, Left, Right is the index contract shared with SetAlign and
            // AlignOf.
            c.Items.Add("Center"); c.Items.Add("Left"); c.Items.Add("Right");
            c.SelectedIndex = 0;
            c.ToolTip = "Which part of the " + what + " sits on its X.\nCenter: the middle (as before). Left: the start. Right: the end.\nRight keeps numbers lined up when they change from 2 to 3 digits.";
            c.SelectionChanged += (_, __) => Fire();
            return c;
        }

        private static void SetAlign(ComboBox c, string align)
        {
            // Case- and space-insensitive. Null, "center" and any unknown text all select Center.
            switch ((align ?? "").Trim().ToLowerInvariant())
            {
                case "left":  c.SelectedIndex = 1; break;
                case "right": c.SelectedIndex = 2; break;
                default:      c.SelectedIndex = 0; break;
            }
        }

        /// <summary>
        /// The inverse of SetAlign. Center and no selection (-1) both give null, so only a
        /// non-default alignment is written.
        /// </summary>
        private static string AlignOf(ComboBox c) => c.SelectedIndex switch
        {
            1 => "left",
            2 => "right",
            _ => null   // "center" is the default — don't store it
        };

        /// <summary>
        /// Invariant culture makes parsing the same on every machine: "3" parses, but "3.0" and
        /// "1,000" give null.
        /// </summary>
        private static int? ParseIntOrNull(string s)
            => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : (int?)null;

        /// <summary>
        /// NumberStyles.Float accepts a sign, a '.' decimal and an exponent but no thousands
        /// separator, so "2.5" gives 2.5 and "2,5" gives null.
        /// </summary>
        private static double? ParseDoubleOrNull(string s)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;

        private void AddDetailsRow(ref RowCounter rows)
        {
            // Auto height, so each details row is as tall as its tallest control.
            _details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rows.Count += 1;
        }
    }
}
