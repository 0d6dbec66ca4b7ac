/*
 * Builds the page-navigation options and the Gauge section of the touch panel widget editor, and
 * keeps the gauge choice, its variant and the per-input binding rows in step with the live widget.
 * Picking a gauge sets _selectedGaugeId, which then drives the variant list, the settings button,
 * the input binding rows, the cutout panel and a height refit. Picking a variant, or saving or
 * deleting a preset, rebuilds the rows from the manifest for that gauge and variant. The fields
 * _selectedGaugeId, _selectedGaugeVariant, _gaugeSettings and _gaugeInputRows are shared by these
 * handlers, and most changes end in ApplyToLiveWidget so the preview redraws at once. The
 * _isLoading and _isPopulatingVariants flags stop a load from clearing settings and stop a
 * programmatic refill from running the variant handler, while the importers add gauges to
 * GaugeLibraryStore, refill the list and select the new entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Views;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelWidgetEditor : WpfUserControl
    {
        // ─── Utility Section ───

        private StackPanel BuildPageNavPanel()
        {
            // The mode combo is refilled each time the panel is built. Its Tag strings index, next
            // and prev are what UpdatePageNavModeVisibility reads, and Content is display text
            // only.
            var panel = new StackPanel();

            // Clearing first stops a rebuild from stacking a second set of the three items.
            _cmbPageNavMode.Items.Clear();
            _cmbPageNavMode.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Go to a specific page", Tag = "index" });
            _cmbPageNavMode.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Next page", Tag = "next" });
            _cmbPageNavMode.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Previous page", Tag = "prev" });
            _cmbPageNavMode.SelectedIndex = 0;
            StyleCombo(_cmbPageNavMode);
            // Removing before adding leaves a single subscription however often the panel is
            // rebuilt, so each selection change runs the visibility update once.
            _cmbPageNavMode.SelectionChanged -= PageNavMode_Changed;
            _cmbPageNavMode.SelectionChanged += PageNavMode_Changed;
            panel.Children.Add(MakeRow("Navigate", _cmbPageNavMode));

            // The index starts at "0", the first page, to match the 0-based rule stated in the
            // help text below.
            _txtPageNavTarget.Text = "0";
            // The row is kept in a field so UpdatePageNavModeVisibility can collapse it when Next
            // or Previous is chosen.
            _pageNavIndexRow = MakeRow("Page Index", _txtPageNavTarget);
            panel.Children.Add(_pageNavIndexRow);

            panel.Children.Add(new TextBlock
            {
                Text = "Next and Previous wrap around, so they keep working when you add or remove pages. " +
                       "A specific page uses a 0-based index, so the first page is 0 and a four page panel goes up to 3.",
                Foreground = FgDim,
                FontSize = 11,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });

            // Called directly so the index row starts in the right state whether or not the
            // earlier SelectedIndex assignment raised the handler.
            UpdatePageNavModeVisibility();
            return panel;
        }

        private void PageNavMode_Changed(object sender, SelectionChangedEventArgs e) => UpdatePageNavModeVisibility();

        private void UpdatePageNavModeVisibility()
        {
            // Falls back to "index" when nothing is selected or the item has no Tag, so the index
            // row stays visible by default. Example: choosing "Next page" gives Tag "next", which
            // collapses the row.
            string mode = (_cmbPageNavMode.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "index";
            // The null check lets this run before BuildPageNavPanel has created the row.
            if (_pageNavIndexRow != null)
                _pageNavIndexRow.Visibility = mode == "index" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // ─── Gauge Section ───

        private UIElement BuildGaugeSection()
        {
            // Assembles the gauge controls into one section, wraps it into _gaugePanel and returns
            // that panel. The order of the adds below is the top-to-bottom order on screen.
            var section = MakeSection("GAUGE");

            // Gauge picker. Populated from the library when the Gauge section is built (see
            // PopulateGaugeList). Built-ins are seeded on first use; use "Import Gauge HTML..."
            // below to add your own.
            PopulateGaugeList();
            StyleCombo(_cmbGaugeSelect);
            // The fill just above happens before this subscription is made. Refills after an
            // import run with the handler in place, and that selection change is how a newly
            // imported gauge gets its variants and rows.
            _cmbGaugeSelect.SelectionChanged += (_, __) => OnGaugeSelected();
            section.Children.Add(MakeRow("Gauge", _cmbGaugeSelect));
            StyleCombo(_cmbGaugeVariant);
            _cmbGaugeVariant.SelectionChanged += (_, __) => OnGaugeVariantSelected();
            // The variant row starts collapsed, and PopulateGaugeVariants shows it only when the
            // chosen gauge's manifest lists variants.
            _gaugeVariantRow = MakeRow("Variant", _cmbGaugeVariant);
            _gaugeVariantRow.Visibility = Visibility.Collapsed;
            section.Children.Add(_gaugeVariantRow);

            _btnGaugeSettings = MakeButton("Gauge Settings...");
            _btnGaugeSettings.Height = 24;
            _btnGaugeSettings.FontSize = 11;
            _btnGaugeSettings.Margin = new Thickness(0, 0, 0, 6);
            _btnGaugeSettings.HorizontalAlignment = HorizontalAlignment.Left;
            // Stays hidden until OnGaugeSelected finds at least one setting for the chosen gauge
            // in the library.
            _btnGaugeSettings.Visibility = Visibility.Collapsed;
            _btnGaugeSettings.Click += (_, __) => EditGaugeSettings();
            section.Children.Add(_btnGaugeSettings);

            var presetRow = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var btnSavePreset = MakeButton("Save Preset...");
            btnSavePreset.Height = 24;
            btnSavePreset.FontSize = 11;
            btnSavePreset.Margin = new Thickness(0, 0, 6, 0);
            btnSavePreset.Click += (_, __) => SaveGaugePreset();
            presetRow.Children.Add(btnSavePreset);
            _btnDeletePreset = MakeButton("Delete Preset");
            _btnDeletePreset.Height = 24;
            _btnDeletePreset.FontSize = 11;
            // Stays disabled until RefreshPresetButtons confirms that the active variant is a user
            // preset.
            _btnDeletePreset.IsEnabled = false;
            _btnDeletePreset.Click += (_, __) => DeleteGaugePreset();
            presetRow.Children.Add(_btnDeletePreset);
            section.Children.Add(presetRow);

            var btnImport = MakeButton("Import Gauge HTML...");
            btnImport.Height = 24;
            btnImport.FontSize = 11;
            btnImport.Click += (_, __) => ImportGauge();
            section.Children.Add(btnImport);

            var btnVfip = MakeButton("Import vFIP Gauges...");
            btnVfip.Height = 24;
            btnVfip.FontSize = 11;
            btnVfip.Margin = new Thickness(0, 4, 0, 0);
            btnVfip.ToolTip = "Import FIP gauges from a gauge zip you downloaded (one gauge or a whole pack). " +
                              "Each one gets a FIP bezel with working knobs and S buttons.";
            btnVfip.Click += (_, __) => ImportVfipGauges();
            section.Children.Add(btnVfip);

            // BuildCutoutPanel fills _cutoutPanel, so it has to run before that field is added to
            // the section.
            BuildCutoutPanel();
            section.Children.Add(_cutoutPanel);

            // Per-gauge input bindings (rebuilt when a gauge is picked).
            _gaugeInputsPanel.Margin = new Thickness(0, 8, 0, 0);
            // This panel stays empty until RebuildGaugeInputBindings fills it for the chosen
            // gauge.
            section.Children.Add(_gaugeInputsPanel);

            // Only the wrapped section goes into _gaugePanel, and the handler below shows or hides
            // that whole panel.
            _gaugePanel.Children.Add(WrapSection(section));

            // Show/hide the gauge inputs based on widget type
            _cmbWidgetType.SelectionChanged += (_, __) =>
            {
                // Any widget type other than the one tagged Gauge, and also no selection at all,
                // collapses the gauge panel.
                var tag = (_cmbWidgetType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
                _gaugePanel.Visibility = tag == "Gauge" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            };

            return _gaugePanel;
        }

        /// <summary>
        /// Lists gauges grouped by category. Called each time the Gauge section is built, so
        /// newly imported gauges show up. Gauges without a category go under "Uncategorized".
        /// </summary>
        private void PopulateGaugeList()
        {
            // Seeding comes first so the built-in gauges are in the library before it is listed.
            GaugeLibraryStore.SeedDefaultsIfNeeded();
            _cmbGaugeSelect.Items.Clear();
            // The empty Tag marks the no-gauge choice. OnGaugeSelected turns an empty tag into a
            // null _selectedGaugeId.
            _cmbGaugeSelect.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "(None — basic bar)", Tag = "" });

            var all = GaugeLibraryStore.ListGaugesOnly();
            // A header is added whenever the category differs from the previous gauge's category.
            // Example: gauges A and B in X, then C in Y, give header X, A, B, header Y, C.
            string currentCategory = null;
            foreach (var gauge in all)
            {
                string cat = gauge.Category ?? "Uncategorized";
                if (currentCategory != cat)
                {
                    // Headers are disabled and carry no Tag, so they cannot be picked from the
                    // list and never match a gauge id.
                    _cmbGaugeSelect.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Content = "── " + cat + " ──",
                        IsEnabled = false,
                        Foreground = FgDim,
                        FontWeight = FontWeights.SemiBold,
                        FontSize = 11
                    });
                    currentCategory = cat;
                }
                // The Tag holds the gauge id that OnGaugeSelected and SelectComboByTag use. The
                // leading spaces only indent the name under its header.
                _cmbGaugeSelect.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "    " + gauge.Name, Tag = gauge.Id });
            }
            // Resetting to the None entry drops any earlier selection, so the importers select the
            // new gauge after calling this.
            _cmbGaugeSelect.SelectedIndex = 0;
        }

        private void PopulateGaugeVariants(string keep)
        {
            // Fills the variant combo from the selected gauge's manifest and picks the variant
            // named by keep, compared case-insensitively, or else the first one. The flag stops
            // OnGaugeVariantSelected from reacting to the Clear and SelectedIndex changes made
            // here, which would otherwise rebuild the rows and redraw partway through the fill.
            _isPopulatingVariants = true;
            try
            {
                _cmbGaugeVariant.Items.Clear();
                // No gauge, or no manifest for it, gives an empty list and is handled the same as
                // a gauge with no variants.
                var manifest = string.IsNullOrEmpty(_selectedGaugeId) ? null : GaugeLibraryStore.GetManifest(_selectedGaugeId);
                var variants = manifest?.Variants ?? new System.Collections.Generic.List<string>();
                if (variants.Count == 0)
                {
                    // With no variants the field goes back to null, so later manifest and preset
                    // lookups pass no variant.
                    _selectedGaugeVariant = null;
                    if (_gaugeVariantRow != null) _gaugeVariantRow.Visibility = Visibility.Collapsed;
                    return; // finally still runs
                }
                foreach (var v in variants)
                    _cmbGaugeVariant.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = v, Tag = v });
                // Example: for variants [Day, Night], a keep of "night" picks index 1, while a
                // keep of "Dusk" or null stays at 0, which is Day.
                int idx = 0;
                if (!string.IsNullOrEmpty(keep))
                {
                    for (int i = 0; i < variants.Count; i++)
                        if (string.Equals(variants[i], keep, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
                }
                _cmbGaugeVariant.SelectedIndex = idx;
                // The field is set here directly because the flag mutes the selection handler that
                // would normally set it.
                _selectedGaugeVariant = variants[idx];
                if (_gaugeVariantRow != null) _gaugeVariantRow.Visibility = Visibility.Visible;
            }
            finally
            {
                // Reset in finally so neither the early return nor an exception leaves the variant
                // handler muted. The preset buttons are refreshed on every path, including the
                // no-variant one.
                _isPopulatingVariants = false;
                RefreshPresetButtons();
            }
        }

        /// <summary>
        /// Enables Delete Preset only when the active variant is one of your own presets.
        /// </summary>
        private void RefreshPresetButtons()
        {
            // Returns early while BuildGaugeSection has not yet created the button.
            if (_btnDeletePreset == null) return;
            // With no gauge selected the check stops here and IsUserPreset is never called.
            _btnDeletePreset.IsEnabled = !string.IsNullOrEmpty(_selectedGaugeId)
                && GaugeLibraryStore.IsUserPreset(_selectedGaugeId, _selectedGaugeVariant);
        }

        private List<GaugeInput> CollectRowsAsPreset()
        {
            // Takes a snapshot of each binding row as a GaugeInput, in row order. Text is trimmed,
            // a blank write event becomes null and an unselected type falls back to simvar. Press
            // and release values go through ParseGaugeWriteValue, so blank or invalid text becomes
            // null.
            return _gaugeInputRows.Select(r => new GaugeInput
            {
                Setter = r.Setter,
                Label = r.Label,
                VarType = (r.VarType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "simvar",
                Variable = r.Variable.Text.Trim(),
                Units = r.Units.Text.Trim(),
                WriteEvent = string.IsNullOrWhiteSpace(r.WriteEvent.Text) ? null : r.WriteEvent.Text.Trim(),
                WriteValue = ParseGaugeWriteValue(r.WriteValue.Text),
                WriteValueRelease = ParseGaugeWriteValue(r.WriteValueRelease.Text),
            }).ToList();
        }

        private void SaveGaugePreset()
        {
            // There is nothing to save without a selected gauge or without any input rows.
            if (string.IsNullOrEmpty(_selectedGaugeId) || _gaugeInputRows.Count == 0) return;
            // When the active variant is already a user preset, its name is offered, so accepting
            // the default overwrites that preset. Built-in variants start with a blank name.
            var dlg = new TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Title = "Save Preset",
                Prompt = "Name this preset:",
                InputText = GaugeLibraryStore.IsUserPreset(_selectedGaugeId, _selectedGaugeVariant)
                    ? _selectedGaugeVariant ?? ""
                    : ""
            };
            // Cancelling, or entering only whitespace, ends here with nothing changed.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.InputText)) return;
            string name = dlg.InputText.Trim();
            // SaveUserPreset reports failure by returning false. The message below offers the user
            // both possible causes.
            if (!GaugeLibraryStore.SaveUserPreset(_selectedGaugeId, name, CollectRowsAsPreset()))
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"'{name}' could not be saved. Either that name belongs to one of this gauge's built-in " +
                    "presets, so pick a different one, or the saved presets could not be read.",
                    "Save Preset", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The new preset becomes the active variant, and PopulateGaugeVariants reselects it by
            // name. The rows are then rebuilt from its manifest and the live widget redraws, in
            // that order, because each step reads what the step before it set.
            _selectedGaugeVariant = name;
            PopulateGaugeVariants(name);
            RebuildGaugeInputBindings();
            ApplyToLiveWidget();
        }

        private void DeleteGaugePreset()
        {
            // Only a user preset of a selected gauge can be deleted, and these two checks return
            // early for anything else.
            if (string.IsNullOrEmpty(_selectedGaugeId) || string.IsNullOrWhiteSpace(_selectedGaugeVariant)) return;
            if (!GaugeLibraryStore.IsUserPreset(_selectedGaugeId, _selectedGaugeVariant)) return;
            // The name is copied before the confirmation because the field is cleared once the
            // preset is deleted.
            string name = _selectedGaugeVariant;
            if (CustomMessageBox.Show(Window.GetWindow(this),
                    $"Delete the preset '{name}'?\n\nAny widget still set to this preset will stop " +
                    "responding until you pick a different preset for it. Widgets you customised " +
                    "key by key keep those bindings.",
                    "Delete Preset", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            GaugeLibraryStore.DeleteUserPreset(_selectedGaugeId, name);
            // Clearing the variant lets PopulateGaugeVariants fall back to the first remaining
            // variant, or hide the row when none is left.
            _selectedGaugeVariant = null;
            PopulateGaugeVariants(null);
            RebuildGaugeInputBindings();
            ApplyToLiveWidget();
        }

        private void OnGaugeVariantSelected()
        {
            // Ignores selection changes raised while PopulateGaugeVariants is refilling the combo.
            if (_isPopulatingVariants) return;
            _selectedGaugeVariant = (_cmbGaugeVariant.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            RebuildGaugeInputBindings();
            ApplyToLiveWidget();
        }

        private void OnGaugeSelected()
        {
            // The None entry's empty Tag, and a header's missing Tag, both give a null id, which
            // means a basic bar with no gauge.
            var tag = (_cmbGaugeSelect.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            _selectedGaugeId = string.IsNullOrEmpty(tag) ? null : tag;
            // Settings from a previous gauge mustn't silently carry over to a new one, unless
            // this is a load and the widget has its own.
            if (!_isLoading) _gaugeSettings = null;
            // The settings button shows only when the library returns at least one setting for
            // this gauge.
            if (_btnGaugeSettings != null)
                _btnGaugeSettings.Visibility = GaugeLibraryStore.GetSettings(_selectedGaugeId).Count > 0
                    ? Visibility.Visible : Visibility.Collapsed;
            // During a load the saved variant is kept by name. Otherwise null makes
            // PopulateGaugeVariants pick the gauge's first variant.
            PopulateGaugeVariants(_isLoading ? _selectedGaugeVariant : null);
            // Rebuild the input-bindings panel based on selection
            RebuildGaugeInputBindings();
            RefreshCutoutPanel();
            // A gauge's shape is fixed by its aspect and changing gauges is a deliberate
            // decision, so fit the height to the new gauge's own shape. A tall rectangle's HTML
            // carries a square --widget-size that the background stretches to fit; a widget that
            // kept its old height would draw that square gauge unevenly over a rectangle of a
            // different ratio. Skipped when loading — the saved size wins there.
            if (!_isLoading && !string.IsNullOrEmpty(_selectedGaugeId) && _liveWidget != null)
            {
                try
                {
                    // Example: a widget 200 wide and a gauge whose natural size is 400 by 300 get
                    // H = 200 × 300 / 400 = 150. A width of zero falls back to 150, which gives
                    // 112.5.
                    var (natW, natH) = GaugeLibraryStore.GetGaugeNaturalSize(_selectedGaugeId);
                    // Both dimensions must be positive, which also keeps the division away from
                    // zero.
                    if (natW > 0 && natH > 0)
                    {
                        double width = _liveWidget.W > 0 ? _liveWidget.W : 150;
                        _liveWidget.H = width * natH / natW;
                    }
                }
                catch { /* keep the current size */ }
            }
            // Re-render live so the selection + height are visible without clicking elsewhere.
            ApplyToLiveWidget();
        }

        private void EditGaugeSettings()
        {
            // The dialog starts from the widget's current settings. Only an OK result replaces
            // them, and the live widget then redraws with the new values.
            if (string.IsNullOrEmpty(_selectedGaugeId)) return;
            var dlg = new GaugeSettingsDialog(
                _selectedGaugeId,
                GaugeLibraryStore.GetManifest(_selectedGaugeId)?.Name,
                _gaugeSettings) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            _gaugeSettings = dlg.Result;
            ApplyToLiveWidget();
        }

        /// <summary>
        /// (Re)creates the per-input binding rows for the currently selected gauge.
        /// </summary>
        private void RebuildGaugeInputBindings()
        {
            // The panel, the row list and the cached manifest are all cleared first, so no row
            // from the previous gauge or variant survives, even when there is nothing new to show.
            _gaugeInputsPanel.Children.Clear();
            _gaugeInputRows.Clear();
            _gaugeRowsManifest = null;
            if (string.IsNullOrEmpty(_selectedGaugeId)) return;
            // The manifest is looked up per variant, so a preset can supply its own bindings. It
            // is kept in _gaugeRowsManifest alongside the rows built from it.
            var manifest = GaugeLibraryStore.GetManifest(_selectedGaugeId, _selectedGaugeVariant);
            _gaugeRowsManifest = manifest;
            if (manifest == null || manifest.Inputs.Count == 0) return;

            _gaugeInputsPanel.Children.Add(new TextBlock
            {
                Text = "INPUT BINDINGS",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = FgDim,
                Margin = new Thickness(0, 0, 0, 6)
            });

            foreach (var input in manifest.Inputs)
            {
                // Each manifest input gets one GaugeInputRow, and its controls are added in this
                // order: header, type, variable, units, write event, press value and release
                // value. Example header: Label "Heading" with Setter "setHdg" shows "Heading
                // (setHdg)", and a setter equal to its label shows once.
                var row = new GaugeInputRow { Setter = input.Setter, Label = input.Label };

                // Setter header
                _gaugeInputsPanel.Children.Add(new TextBlock
                {
                    Text = input.Label + (input.Setter != input.Label ? "  (" + input.Setter + ")" : ""),
                    Foreground = FgNormal,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 6, 0, 2)
                });

                // Type dropdown
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "SimVar", Tag = "simvar" });
                // These Tag strings are the stored VarType values. SelectComboByTag matches the
                // manifest's value against them, and UpdateGaugeInputRowForType reads them back.
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "H: Event", Tag = "hevent" });
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "B: Event", Tag = "bevent" });
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "LVar", Tag = "lvar" });
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "HC Variable", Tag = "hcvar" });
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Flag", Tag = "flag" });
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DCS Argument", Tag = "dcsarg" });
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DCS Telemetry (LoGet)", Tag = "dcsloget" });
                row.VarType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Text", Tag = "text" });
                StyleCombo(row.VarType);
                // An input with no type in the manifest defaults to simvar.
                SelectComboByTag(row.VarType, input.VarType ?? "simvar");
                _gaugeInputsPanel.Children.Add(MakeRow("Type", row.VarType));

                // Variable name
                StyleTextBox(row.Variable);
                row.Variable.Text = input.Variable ?? "";
                // The browse action reads the row's type when it is clicked, so it follows any
                // later change of type.
                var varRow = MakeRow("Variable", MakeTextWithBrowse(row.Variable, () => BrowseGaugeInputVar(row)));
                row.VariableRow = varRow; _gaugeInputsPanel.Children.Add(varRow);

                // Units
                StyleTextBox(row.Units);
                // Units default to "number" when the manifest gives none.
                row.Units.Text = input.Units ?? "number";
                var unsRow = MakeRow("Units", row.Units);
                row.UnitsRow = unsRow; _gaugeInputsPanel.Children.Add(unsRow);

                // Write Event — fired when the gauge asks to CHANGE the value (drag/scroll),
                // while the variable above reads the value. Optional; blank reads as write == read.
                StyleTextBox(row.WriteEvent);
                row.WriteEvent.Text = input.WriteEvent ?? "";
                row.WriteEvent.ToolTip = "Fired when the gauge writes, while the SimVar above is still what it reads.\n" +
                                         "Plain name = K: event (HEADING_BUG_SET).\n" +
                                         "B:Name = B: event, H:Name = H: event, L:Name = set an LVar.";
                // The input's library default tells us whether an LVar or HC variable is one
                // that fires an event.
                {
                    // The library default for this setter and variant decides whether an LVar or
                    // HC variable row may show a Write Event. The entry being edited has no say in
                    // this.
                    var defaultInput = GaugeLibraryStore.FindDefaultInput(_selectedGaugeId, input.Setter, _selectedGaugeVariant);
                    row.LVarFiresEvent = GaugeLibraryStore.IsLVarWithWriteEvent(defaultInput);
                    row.HcVarFiresEvent = GaugeLibraryStore.IsHcVarWithWriteEvent(defaultInput);
                    // At most one of these tooltips replaces the SimVar wording. If both flags
                    // were set, the HC one would win because it is assigned last.
                    if (row.LVarFiresEvent)
                        row.WriteEvent.ToolTip = "Fired when the gauge writes, while the LVar above is still what it reads.\n" +
                                                 "Plain name = K: event (HEADING_BUG_SET).\n" +
                                                 "B:Name = B: event, H:Name = H: event, L:Name = set an LVar.\n" +
                                                 "Leave it empty to write the LVar itself.";
                    if (row.HcVarFiresEvent)
                        row.WriteEvent.ToolTip = "Fired when the gauge writes, while the HC variable above is still what it reads.\n" +
                                                 "Plain name = K: event (HEADING_BUG_SET).\n" +
                                                 "B:Name = B: event, H:Name = H: event, L:Name = set an LVar.\n" +
                                                 "Leave it empty to set the HC variable itself.";
                }
                var wrRow = MakeRow("Write Event", row.WriteEvent);
                row.WriteEventRow = wrRow; _gaugeInputsPanel.Children.Add(wrRow);

                // Press/Release values — the number a momentary (push-button) gauge writes
                // through its one Write Event. Optional: blank writes 1 on press and 0 on
                // release.
                StyleTextBox(row.WriteValue);
                // Invariant culture matches the parsing in ParseGaugeWriteValue, so the value
                // shown reads back the same, and a null value shows as blank.
                row.WriteValue.Text = input.WriteValue?.ToString(CultureInfo.InvariantCulture) ?? "";
                var pressRow = MakeRow("Press Value", row.WriteValue);
                row.WriteValueRow = pressRow; _gaugeInputsPanel.Children.Add(pressRow);

                StyleTextBox(row.WriteValueRelease);
                row.WriteValueRelease.Text = input.WriteValueRelease?.ToString(CultureInfo.InvariantCulture) ?? "";
                var releaseRow = MakeRow("Release Value", row.WriteValueRelease);
                row.WriteValueReleaseRow = releaseRow; _gaugeInputsPanel.Children.Add(releaseRow);

                // The lambda captures this row, so each type combo updates only its own row. The
                // direct call that follows sets the starting visibility.
                row.VarType.SelectionChanged += (_, __) => UpdateGaugeInputRowForType(row);
                UpdateGaugeInputRowForType(row);

                _gaugeInputRows.Add(row);
            }
        }

        /// <summary>Parses an optional press/release number; blank or invalid reads as null (= default 1/0).</summary>
        private static double? ParseGaugeWriteValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Example: " 1.5 " gives 1.5, and "-1e2" gives -100 because NumberStyles.Float allows
            // a sign, a decimal point and an exponent. "1,5" fails under invariant culture and
            // gives null.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
        }

        private void BrowseGaugeInputVar(GaugeInputRow row)
        {
            string typeTag = (row.VarType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            BrowseVariableByType(typeTag, row.Variable);
        }

        private void UpdateGaugeInputRowForType(GaugeInputRow row)
        {
            // Tags are compared case-insensitively. An unselected type matches none of them, so
            // such a row hides Write Event and Release Value but shows Press Value, Units and the
            // browse button.
            string typeTag = (row.VarType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            bool isText = string.Equals(typeTag, "text", StringComparison.OrdinalIgnoreCase);
            bool isHEvent = string.Equals(typeTag, "hevent", StringComparison.OrdinalIgnoreCase);
            bool isBEvent = string.Equals(typeTag, "bevent", StringComparison.OrdinalIgnoreCase);
            bool isSimVar = string.Equals(typeTag, "simvar", StringComparison.OrdinalIgnoreCase);
            // Text counts as an event only for hiding Units and the browse button. It has its own
            // label and, unlike H: and B: events, also loses Press Value.
            bool isEvent = isText || isHEvent || isBEvent;
            bool isLVar = string.Equals(typeTag, "lvar", StringComparison.OrdinalIgnoreCase);
            bool isHcVar = string.Equals(typeTag, "hcvar", StringComparison.OrdinalIgnoreCase);
            // Write Event applies to SimVars (or an LVar / HC variable, only where it actually fires one)
            if (row.WriteEventRow != null)
                row.WriteEventRow.Visibility = (isSimVar || (isLVar && row.LVarFiresEvent) || (isHcVar && row.HcVarFiresEvent))
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Text and DCS Telemetry (LoGet) rows have no Press Value.
            bool isDcsLoGet = string.Equals(typeTag, "dcsloget", StringComparison.OrdinalIgnoreCase);
            // Example: a Flag or DCS Argument row keeps Press Value and Units but hides Write
            // Event and Release Value, while a B: Event row keeps only Press Value.
            if (row.WriteValueRow != null)
                row.WriteValueRow.Visibility = (isText || isDcsLoGet) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Release Value (the value a momentary reverts to on button-up) applies to SimVar
            // and LVar bindings only.
            if (row.WriteValueReleaseRow != null)
                row.WriteValueReleaseRow.Visibility = (isSimVar || isLVar) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Units only apply to actual data variables (SimVar, LVar, etc) — not events.
            if (row.UnitsRow != null)
                row.UnitsRow.Visibility = isEvent ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // The label is taken as the row's first TextBlock, and the browse buttons as the
            // Buttons in its first DockPanel. If either is missing, that part is left unchanged.
            if (row.VariableRow != null)
            {
                // Change the Variable label to Event Name when applicable
                var lbl = row.VariableRow.Children.OfType<TextBlock>().FirstOrDefault();
                // Example: H: Event gives the label "H: Event", Text gives "Value", and SimVar,
                // LVar or Flag keep "Variable".
                if (lbl != null) lbl.Text = isHEvent ? "H: Event" : (isBEvent ? "B: Event" : (isText ? "Value" : "Variable"));
                // Hide the browse button (DockPanel.Right) on event/text rows
                var dock = row.VariableRow.Children.OfType<System.Windows.Controls.DockPanel>().FirstOrDefault();
                if (dock != null)
                    foreach (var btn in dock.Children.OfType<Button>())
                        btn.Visibility = isEvent ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        // ─── Importers ───

        private void ImportGauge()
        {
            // Only IO and access errors from the library are caught and reported. The id it
            // returns is used to select the new gauge once the list has been refilled.
            var dlg = new OpenFileDialog { Title = "Import Gauge HTML", Filter = "HTML files|*.html;*.htm|All files|*.*" };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            string id;
            try
            {
                id = GaugeLibraryStore.ImportGauge(dlg.FileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                CustomMessageBox.Show(Window.GetWindow(this), $"The gauge could not be imported.\n\n{ex.Message}",
                    "Import Gauge", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Refilling resets the selection to None, so the new gauge has to be selected
            // afterwards.
            PopulateGaugeList();
            SelectComboByTag(_cmbGaugeSelect, id);
        }

        private async void ImportVfipGauges()
        {
            // The import runs on a worker thread while the editor is disabled and the wait cursor
            // shows. Under WPF the code after the await resumes on the UI thread, where the list
            // and the message box are updated.
            var owner = Window.GetWindow(this);
            var dlg = new OpenFileDialog
            {
                Title = "Import vFIP Gauges",
                Filter = "FIP gauges (*.zip, *.xml)|*.zip;*.xml|All files|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog(owner) != true) return;

            // The worker uses only this array of paths and does not touch the dialog object.
            string[] files = dlg.FileNames;
            // The previous override cursor is saved so the finally block can restore it rather
            // than clear it.
            var oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;
            VfipImportResult result;
            try
            {
                result = await System.Threading.Tasks.Task.Run(() => VfipGaugeImporter.Import(files));
            }
            catch (Exception ex)
            {
                // Any exception from the importer comes back through the await and is shown here.
                // The finally block still re-enables the editor and restores the cursor before the
                // method returns.
                CustomMessageBox.Show(owner, $"The gauges could not be imported.\n\n{ex.Message}",
                    "Import vFIP Gauges", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                // Runs on success and on failure alike, so after the await the editor is
                // re-enabled and the cursor is restored on both paths.
                IsEnabled = true;
                Mouse.OverrideCursor = oldCursor;
            }

            // The list is refilled even when nothing was imported. The first imported gauge, if
            // there is one, becomes the selection.
            PopulateGaugeList();
            if (result.Imported.Count > 0)
                SelectComboByTag(_cmbGaugeSelect, result.Imported[0].Id);

            // "updated" is reported separately rather than folded into "imported": the two read
            // identically and telling them apart is the useful part (a re-import shouldn't look
            // like it created anything new).
            string message;
            // The message has four cases: nothing found at all, nothing imported but some files
            // failed, a single gauge shown by name as imported or updated, or counts of created
            // and updated gauges.
            if (result.Imported.Count == 0 && result.Failed.Count == 0)
            {
                message = "No FIP gauges were found in what you picked.";
            }
            else
            {
                // Updated gauges are counted in Imported, so created is the difference. Example: 5
                // imported with 2 updated reads "3 gauges imported, 2 updated.", and 3 imported
                // with none updated reads "3 gauges imported.".
                int created = result.Imported.Count - result.Updated;
                message = result.Imported.Count == 0
                    ? "No gauges were imported."
                    : result.Imported.Count == 1
                        ? $"\"{result.Imported[0].Name}\" was {(result.Updated == 1 ? "updated" : "imported")}."
                        : $"{created} gauge{(created == 1 ? "" : "s")} imported" +
                          (result.Updated > 0 ? $", {result.Updated} updated" : "") + ".";
                if (result.Imported.Count > 0)
                    message += "\n\nYou'll find them in the Gauge list under vFIP. Gauge Settings " +
                               "switches between the FIP bezel and the screen only.";
                if (result.Failed.Count > 0)
                {
                    // At most ten failures are listed. With 13, ten are shown, followed by "and 3
                    // more".
                    message += "\n\nThese could not be imported:\n" +
                               string.Join("\n", result.Failed.Take(10).Select(f => "  " + f));
                    if (result.Failed.Count > 10) message += $"\n  and {result.Failed.Count - 10} more";
                }
            }
            // The icon is a warning when nothing was imported, and information otherwise, even
            // when some files failed.
            CustomMessageBox.Show(owner, message, "Import vFIP Gauges",
                MessageBoxButton.OK,
                result.Imported.Count == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
