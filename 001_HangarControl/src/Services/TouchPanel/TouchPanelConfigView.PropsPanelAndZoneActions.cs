/*
 * Rebuilds the property inspector for the current selection: a hint when nothing is selected, a
 * combined-bounds editor for several widgets, a full editor for Target Zone widgets, or geometry
 * sliders plus a reused widget editor for everything else. Each row's callback writes straight
 * into the widget model, then redraws the canvas and pushes a live update. Zone actions are kept
 * in the widget's ZoneActions list and edited in place. Row buttons, the command pickers and the
 * input picker change one action, and on success they call UpdatePropsPanel again so the rebuilt
 * inspector shows the new state. UpdatePropsPanel must settle pending edits before it clears the
 * panel, so its order of steps matters.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Helpers;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelConfigView : Window
    {
        /// <summary>
        /// Discards and recreates every inspector row, so it is safe to call after any model
        /// change. Callers rely on the first two steps running before the clear: they commit the
        /// old editor and run any deferred edit.
        /// </summary>
        private void UpdatePropsPanel()
        {
            // Flush the previous selection's editor rows FIRST: they commit on
            // LostFocus/Enter, and selecting another widget (even another
            // tab/tile) tears the inspector down — e.g. clicking the Outline
            // group tile for a pill — without firing LostFocus, which
            // otherwise lost typed text forever.
            if (_paneEditor != null && _paneEditorWidget != null
                && (_selectedWidgets.Count != 1 || !ReferenceEquals(_selectedWidget, _paneEditorWidget)))
                CommitPaneEditor();

            // Flush a deferred props edit (e.g. the duplicate) now that any
            // drag-snap from the click has settled.
            {
                // The deferred edit is moved into a local and the field is nulled before it runs.
                // If that edit calls UpdatePropsPanel itself, the nested call finds nothing
                // pending and does not run it a second time.
                var pending = _pendingPropCommit;
                _pendingPropCommit = null;
                if (pending != null)
                {
                    try { pending(); }
                    catch (System.Exception ex)
                    {
                        // A failing deferred edit is logged and dropped. The inspector is still
                        // rebuilt below, so one bad edit cannot leave the panel empty.
                        App.Logger?.LogWarning("TouchPanel", "TP-PROPS-FLUSH",
                            $"Pending props edit could not be applied: {ex.Message}");
                    }
                }
            }

            // The shared title block is detached here along with every other row, and each branch
            // below adds it back first.
            _propsPanel.Children.Clear();

            // Both checks are needed because the single-selection field and the selection set are
            // kept separately; either one being empty counts as no selection.
            if (_selectedWidget == null || _selectedWidgets.Count == 0)
            {
                _propsTitle.Text = "No Selection";
                _propsPanel.Children.Add(_propsTitle);
                _propsPanel.Children.Add(new TextBlock { Text = "Right-click canvas to add widgets.\nClick a widget to select.\nCtrl+click to multi-select.\nDouble-click to edit.", Foreground = FgDim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
                return;
            }

            if (_selectedWidgets.Count > 1)
            {
                _propsTitle.Text = $"{_selectedWidgets.Count} Widgets Selected";
                _propsPanel.Children.Add(_propsTitle);
                _propsPanel.Children.Add(new TextBlock { Text = "Right-click for Duplicate / Delete.\nDrag to move all selected.\nCtrl+click to toggle selection.", Foreground = FgDim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

                // Show combined bounding box
                var group = _selectedWidgets.ToList();
                // The box spans all selected widgets. Widgets at (10,20) size 50x30 and at
                // (100,40) size 60x20 give min (10,20), max (160,60), so the group is 150 wide and
                // 40 high.
                double minX = group.Min(s => s.X), minY = group.Min(s => s.Y);
                double maxX = group.Max(s => s.X + s.W), maxY = group.Max(s => s.Y + s.H);
                double groupW = maxX - minX, groupH = maxY - minY;

                _propsPanel.Children.Add(new TextBlock { Text = "COMBINED BOUNDS", FontSize = 10, Foreground = Accent, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
                // The slider's top limit keeps the whole group inside the panel width. Math.Max
                // stops the range from going negative when the group is wider than the panel: an
                // 850-wide group on an 800-wide panel gets a range of 0..0.
                _propsPanel.Children.Add(MakePropSliderRow("X", minX, 0, Math.Max(0, _config!.Width - groupW), nx =>
                {
                    // The current minimum is measured again on each callback instead of reusing
                    // the captured minX, because earlier slider moves have already shifted the
                    // group. With the group at min 100, moving the slider to 130 gives delta 30
                    // and every widget moves right by 30.
                    var gMinX = group.Min(s => s.X); var delta = nx - gMinX;
                    if (delta == 0) return;
                    foreach (var s in group) s.X += delta;
                    // The canvas is redrawn once for the whole group, and only then is each
                    // widget's new geometry pushed live.
                    RebuildCanvas();
                    foreach (var s in group) PushGeometryLive(s);
                }, 1));
                _propsPanel.Children.Add(MakePropSliderRow("Y", minY, 0, Math.Max(0, _config!.Height - groupH), ny =>
                {
                    // Works like the X slider above, but on the vertical axis and against the
                    // panel height.
                    var gMinY = group.Min(s => s.Y); var delta = ny - gMinY;
                    if (delta == 0) return;
                    foreach (var s in group) s.Y += delta;
                    RebuildCanvas();
                    foreach (var s in group) PushGeometryLive(s);
                }, 1));
                // The size rows only show the computed bounds. Their callbacks are empty, so
                // nothing typed into them reaches the widgets.
                _propsPanel.Children.Add(MakePropRow("W", groupW.ToString("F0"), (string v) => { }));
                _propsPanel.Children.Add(MakePropRow("H", groupH.ToString("F0"), (string v) => { }));
                return;
            }

            // At this point exactly one widget is selected and it is not null.
            var w = _selectedWidget;
            var page = GetCurrentPage();
            _propsTitle.Text = $"{w.Type}: {w.Label}";
            _propsPanel.Children.Add(_propsTitle);

            // Target Zone-specific rows (per-state fill / border / label / visibility)
            if (w.Type == WidgetType.TargetZone)
            {
                // Every zone row follows the same pattern: write one property, redraw the canvas,
                // push the whole widget live. The label rows keep the text exactly as typed.
                _propsPanel.Children.Add(MakePropRow("Label", w.Label, v => { w.Label = v; RebuildCanvas();
                    PushLiveUpdate(); }));
                _propsPanel.Children.Add(MakePropSliderRow("Label Size", w.ZoneLabelFontSize, 6, 72, v => { w.ZoneLabelFontSize = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }, 1));
                // An empty or whitespace font name is stored as null rather than as an empty
                // string. The same rule applies to both label colour rows.
                _propsPanel.Children.Add(MakePropRow("Label Font", w.ZoneLabelFontFamily ?? "", v => { w.ZoneLabelFontFamily = string.IsNullOrWhiteSpace(v) ? null : v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakeZoneShapeRow(w));
                _propsPanel.Children.Add(MakePropSliderRow("Rotation", w.Rotation, -180, 180, v => { w.Rotation = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }, 1));

                _propsPanel.Children.Add(new TextBlock { Text = "WHEN NOT ENGAGED", FontSize = 10, Foreground = Accent, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
                // The idle and engaged sections mirror each other. Each has its own fill, border
                // and label flags and colours, so a zone can look different in each state.
                _propsPanel.Children.Add(MakeZoneCheckRow("Show Highlight", w.ZoneIdleShowFill, v => { w.ZoneIdleShowFill = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakePropRow("Highlight Color", w.ZoneIdleFillColor, v => { w.ZoneIdleFillColor = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakeZoneCheckRow("Show Border", w.ZoneIdleShowBorder, v => { w.ZoneIdleShowBorder = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakePropRow("Border Color", w.ZoneIdleBorderColor, v => { w.ZoneIdleBorderColor = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakeZoneCheckRow("Show Label", w.ZoneIdleShowLabel, v => { w.ZoneIdleShowLabel = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                // The field is passed through ?? "" because a null label colour has to be shown as
                // an empty text box.
                _propsPanel.Children.Add(MakePropRow("Label Color", w.ZoneIdleLabelColor ?? "", v => { w.ZoneIdleLabelColor = string.IsNullOrWhiteSpace(v) ? null : v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));

                _propsPanel.Children.Add(new TextBlock { Text = "WHEN ENGAGED", FontSize = 10, Foreground = Accent, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
                _propsPanel.Children.Add(MakeZoneCheckRow("Show Highlight", w.ZoneEngagedShowFill, v => { w.ZoneEngagedShowFill = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakePropRow("Highlight Color", w.ZoneEngagedFillColor, v => { w.ZoneEngagedFillColor = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakeZoneCheckRow("Show Border", w.ZoneEngagedShowBorder, v => { w.ZoneEngagedShowBorder = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakePropRow("Border Color", w.ZoneEngagedBorderColor, v => { w.ZoneEngagedBorderColor = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakeZoneCheckRow("Show Label", w.ZoneEngagedShowLabel, v => { w.ZoneEngagedShowLabel = v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));
                _propsPanel.Children.Add(MakePropRow("Label Color", w.ZoneEngagedLabelColor ?? "", v => { w.ZoneEngagedLabelColor = string.IsNullOrWhiteSpace(v) ? null : v;
                    RebuildCanvas();
                    PushLiveUpdate();  }));

                _propsPanel.Children.Add(new TextBlock { Text = "KNOB ACCELERATION", FontSize = 10, Foreground = Accent, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
                // The acceleration settings push a live update without redrawing the canvas,
                // because nothing on the canvas depends on them.
                _propsPanel.Children.Add(MakeZoneCheckRow("Acceleration", w.ZoneAcceleration, v => { w.ZoneAcceleration = v; PushLiveUpdate(); }));
                // The slider gives a double, which is rounded to the integer multiplier: 3.6 is
                // stored as 4. The range is 2 to 10.
                _propsPanel.Children.Add(MakePropSliderRow("Multiplier", w.ZoneAccelMultiplier, 2, 10, v => { w.ZoneAccelMultiplier = (int)Math.Round(v); PushLiveUpdate(); }, 1));

                // The callback rebuilds the whole inspector first. Adding or removing an action
                // changes how many rows there are, so the list must be built again from
                // ZoneActions.
                _propsPanel.Children.Add(BuildZoneActionsEditor(w, () => { UpdatePropsPanel(); RebuildCanvas(); PushLiveUpdate(); }));
                return;
            }

            // X and Y are snapped after each change. W and H are not snapped and have a minimum of
            // 20.
            _propsPanel.Children.Add(MakePropSliderRow("X", w.X, 0, _config!.Width, v => { w.X = v; SnapToGrid(w, false); RebuildCanvas(); PushGeometryLive(w); }, 1));
            _propsPanel.Children.Add(MakePropSliderRow("Y", w.Y, 0, _config.Height, v => { w.Y = v; SnapToGrid(w, false); RebuildCanvas(); PushGeometryLive(w); }, 1));
            _propsPanel.Children.Add(MakePropSliderRow("W", w.W, 20, _config.Width, v => { w.W = v; RebuildCanvas(); PushGeometryLive(w); }, 1));
            _propsPanel.Children.Add(MakePropSliderRow("H", w.H, 20, _config.Height, v => { w.H = v; RebuildCanvas(); PushGeometryLive(w); }, 1));
            // The editor is built again only when the selected widget changes. Reusing it for the
            // same widget keeps its state across rebuilds; the commit at the top of this method
            // flushes the old editor before it is replaced.
            if (_paneEditor == null || !ReferenceEquals(_paneEditorWidget, w))
            {
                _paneEditor = new TouchPanelWidgetEditor(w, 0, 0, () => { RebuildCanvas(); PushLiveUpdate();  }, _allPanels);
                _paneEditorWidget = w;
            }
            // The same editor control is added back after the Clear above. That works because
            // Clear has detached it from the panel.
            _propsPanel.Children.Add(_paneEditor);
        }

        // ── Target Zone actions editor ────────────────────────────────────
        // List of commands the zone fires while engaged (grab-and-turn multi-step).
        // Edits mutate w.ZoneActions in place (add/remove); each row picks
        // its command via the action picker.
        private System.Windows.UIElement BuildZoneActionsEditor(TouchPanelWidget w, System.Action onChanged)
        {
            // Returns a fresh stack each time. The caller rebuilds it through onChanged instead of
            // patching rows in place.
            var root = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            root.Children.Add(new TextBlock
            {
                Text = "Actions (fire only while this zone is engaged)",
                Foreground = FgNormal,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // A missing list is replaced by an empty one and stored on the widget, so the loop and
            // the add button can both assume it exists.
            if (w.ZoneActions == null) w.ZoneActions = new List<ZoneAction>();

            // Rows are numbered from 1 in list order. Removing #1 renumbers the rest on the next
            // rebuild.
            for (int i = 0; i < w.ZoneActions.Count; i++)
                root.Children.Add(BuildZoneActionRow(w, w.ZoneActions[i], i + 1, onChanged));

            var addBtn = new Button
            {
                Content = "+ Add Action",
                Foreground = FgNormal,
                Background = Brushes.Transparent,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            addBtn.Click += (_, __) =>
            {
                // A default action is appended. It has no command and no input until the pickers
                // in its row fill them in.
                w.ZoneActions!.Add(new ZoneAction());
                onChanged();
            };
            root.Children.Add(addBtn);

            return root;
        }

        /// <summary>
        /// Builds one bordered card with a header, a command button and an input button. Every
        /// handler edits the given action object directly.
        /// </summary>
        private System.Windows.UIElement BuildZoneActionRow(TouchPanelWidget w, ZoneAction action, int number, System.Action onChanged)
        {
            var border = new Border
            {
                BorderBrush = ThemePalette.Line(58, 58, 62),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 0, 4)
            };
            // The header, command button and input button are stacked in this column, which
            // becomes the border's child.
            var col = new StackPanel();

            // Header: "#1" + direction cycle button + remove
            var header = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 4) };
            var numLabel = new TextBlock
            {
                Text = $"#{number}",
                Foreground = FgNormal,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The number label is docked left. Because LastChildFill is false, no child stretches
            // to fill the space in between.
            DockPanel.SetDock(numLabel, Dock.Left);
            header.Children.Add(numLabel);

            var remBtn = new Button
            {
                Content = "✕",
                Foreground = FgNormal,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(4, 0, 4, 0)
            };
            // List.Remove drops the first entry equal to this action. onChanged then rebuilds the
            // list so the remaining rows get new numbers.
            remBtn.Click += (_, __) => { w.ZoneActions!.Remove(action); onChanged(); };
            // Right-docked children stack inward in the order they are added. The remove button
            // therefore sits at the far right, with the direction button to its left.
            DockPanel.SetDock(remBtn, Dock.Right);
            header.Children.Add(remBtn);

            var dirBtn = new Button
            {
                Content = $"dir: {action.Direction}",
                Foreground = FgNormal,
                Background = Brushes.Transparent,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Padding = new Thickness(6, 0, 6, 0)
            };
            dirBtn.Click += (_, __) =>
            {
                // The direction cycles cw → ccw → press → cw. Any other value, including null,
                // becomes "cw" on the next click.
                action.Direction = action.Direction == "cw" ? "ccw" : action.Direction == "ccw" ? "press" : "cw";
                // The inspector is rebuilt so the button shows the new direction text.
                UpdatePropsPanel();
            };
            DockPanel.SetDock(dirBtn, Dock.Right);
            header.Children.Add(dirBtn);

            col.Children.Add(header);

            // ---- Row A: sim command ----
            var cmdBtn = new Button
            {
                Content = new TextBlock { Text = $"Command: {(action.Command is { } cmd0 ? cmd0.ToDisplay() : "(none)")}", TextTrimming = TextTrimming.CharacterEllipsis },
                Foreground = FgNormal,
                Background = Brushes.Transparent,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            // A new menu is built on each click and opens below the command button.
            cmdBtn.Click += (_, __) =>
            {
                var menu = new ContextMenu
                {
                    PlacementTarget = cmdBtn,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
                };

                // A local helper that creates an item, wires its click to the given action and
                // adds it to the menu captured above.
                MenuItem Item(string header, System.Action onClick)
                {
                    var mi = new MenuItem { Header = header };
                    mi.Click += (___, ____) => onClick();
                    menu.Items.Add(mi);
                    return mi;
                }

                // Each menu entry opens a different picker for the same action. Only the command
                // changes; the input binding is kept.
                Item("SimConnect (MSFS)", () => PickZoneSimConnectCommand(action));
                Item("DCS World", () => PickZoneDcsCommand(action));
                Item("X-Plane Command", () => PickZoneXPlaneCommand(action));
                Item("X-Plane DataRef", () => PickZoneXPlaneDataRef(action));
                Item("Enter Manually…", () => PickZoneManualCommand(action));

                menu.IsOpen = true;
            };
            col.Children.Add(cmdBtn);

            // ---- Row B: real cockpit input ((re)learn) ----
            string inLabel;
            // Label priority: a learned token wins and shows the device label, or the token if
            // there is no label. Next comes a device with a button index, shown with a 1-based
            // number, so index 0 reads "btn 1". Anything else shows "(no input)".
            if (!string.IsNullOrEmpty(action.DeviceId) && !string.IsNullOrEmpty(action.InputToken))
                inLabel = action.DeviceLabel ?? action.InputToken!;
            else if (!string.IsNullOrEmpty(action.DeviceId) && action.ButtonIndex >= 0)
                inLabel = $"{action.DeviceLabel ?? action.DeviceId} · btn {action.ButtonIndex + 1}";
            else
                inLabel = "(no input)";

            var inBtn = new Button
            {
                Content = $"Input: {inLabel}",
                Foreground = FgNormal,
                Background = Brushes.Transparent,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            // Like the command button, this opens a new menu below the input button on each click.
            inBtn.Click += (_, __) =>
            {
                var menu = new ContextMenu
                {
                    PlacementTarget = inBtn,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
                };

                MenuItem Item(string header, System.Action onClick)
                {
                    var mi = new MenuItem { Header = header };
                    mi.Click += (___, ____) => onClick();
                    menu.Items.Add(mi);
                    return mi;
                }

                // These are the two ways to bind a real input to the action.
                Item("DirectInput / Bravo / Dedicated…", () => PickZoneDirectInput(action));
                Item("Knobster / MIDI (learn)…", () => PickZoneLearnedInput(action));

                menu.IsOpen = true;
            };
            col.Children.Add(inBtn);

            border.Child = col;
            return border;
        }

        // ---- Zone-action command pickers (reuse the existing dialogs) -----------

        // Each command picker replaces only `action.Command`; the action's input
        // binding is left untouched.
        private void PickZoneSimConnectCommand(ZoneAction action)
        {
            // The dialog opens on the action's current event and data, when it has them. Setting
            // Owner makes it modal over this window.
            var dlg = new Views.ControlBindings.SimConnectPickerDialog(action.Command?.SimEvent, action.Command?.SimData)
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog returns a nullable bool, so == true rules out both cancel and null. A
            // blank event name leaves the old command unchanged.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedEventName))
            {
                // A new spec replaces the old one as a whole, so fields the new kind does not use
                // (such as the DCS pulse) are not carried over.
                action.Command = new Services.ControlBindings.ButtonBindingStore.ActionSpec
                {
                    Kind = Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = dlg.SelectedEventName,
                    SimData = dlg.SelectedData,
                    DisplayName = dlg.SelectedEventName
                };
                // After a successful pick, every picker ends with this same refresh: rebuild the
                // inspector, redraw the canvas, push the update live.
                UpdatePropsPanel();
                RebuildCanvas();
                PushLiveUpdate();
            }
        }

        private void PickZoneDcsCommand(ZoneAction action)
        {
            // Thread the existing command + value + pulse through so the dialog reopens
            // on the current selection.
            var currentId = action.Command?.SimEvent;
            double? currentValue = action.Command?.SimData;
            // An action with no command opens the dialog with pulse turned on.
            bool currentPulse = action.Command?.DcsPulse ?? true;
            var dlg = new Views.ControlBindings.DCS.DcsCommandPickerDialog(currentId, currentValue, currentPulse)
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommandId))
            {
                // If the dialog returns no value, SimData is stored as 0 because GetValueOrDefault
                // gives 0.
                action.Command = new Services.ControlBindings.ButtonBindingStore.ActionSpec
                {
                    Kind = Services.ControlBindings.ButtonBindingStore.ActionKind.DcsCommand,
                    SimEvent = dlg.SelectedCommandId,
                    SimData = dlg.SelectedValue.GetValueOrDefault(),
                    DcsPulse = dlg.SelectedPulse,
                    DisplayName = dlg.SelectedDisplayName ?? dlg.SelectedCommandId
                };
                UpdatePropsPanel();
                RebuildCanvas();
                PushLiveUpdate();
            }
        }

        private void PickZoneXPlaneCommand(ZoneAction action)
        {
            // The same picker class serves both X-Plane choices; the mode string passed here
            // differs from the one the DataRef picker uses.
            var dlg = new Views.XPlane.XPlaneCommandPickerDialog("CMD")
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedCommand))
            {
                // Unlike the other pickers, the dialog here is not seeded with the current
                // command, and the new spec has no SimData.
                action.Command = new Services.ControlBindings.ButtonBindingStore.ActionSpec
                {
                    Kind = Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneCommand,
                    SimEvent = dlg.SelectedCommand,
                    DisplayName = dlg.SelectedCommand
                };
                UpdatePropsPanel();
                RebuildCanvas();
                PushLiveUpdate();
            }
        }

        private void PickZoneXPlaneDataRef(ZoneAction action)
        {
            var dlg = new Views.XPlane.XPlaneCommandPickerDialog("DREF")
            {
                Owner = Window.GetWindow(this)
            };
            // If the dialog is cancelled or returns a blank name, the method returns before any
            // value prompt is shown.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedCommand)) return;

            var dataref = dlg.SelectedCommand;
            // DataRefs need a value — prompt for it, seeded with any existing value.
            double seed = action.Command?.SimData ?? 1.0;
            var valDlg = new Views.TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Prompt = $"Value to write to:\n{dataref}",
                InputText = seed.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            // Cancelling the value prompt keeps the old command, even though a DataRef was already
            // chosen.
            if (valDlg.ShowDialog() != true) return;
            // Commas are turned into dots before parsing with the invariant culture, so "2,5"
            // becomes 2.5. "1,000" becomes "1.000", which parses as 1. Text that still fails to
            // parse falls back to 1.0.
            if (!double.TryParse(valDlg.InputText?.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v))
                v = 1.0;

            // The value goes into both SimData and the display name, so the button reads
            // "<dataref> = 2.5".
            action.Command = new Services.ControlBindings.ButtonBindingStore.ActionSpec
            {
                Kind = Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneDataRef,
                SimEvent = dataref,
                SimData = v,
                DisplayName = $"{dataref} = {v.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            };
            UpdatePropsPanel();
            RebuildCanvas();
            PushLiveUpdate();
        }

        private void PickZoneManualCommand(ZoneAction action)
        {
            // The box starts with the current event string, so the user can edit it instead of
            // typing it again.
            var prompt = new Views.TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Prompt = "Enter the command exactly as it should fire, including its prefix:\n\n" +
                         "  K:  SimConnect event      B:  bridge event\n" +
                         "  H:  HTML event            L:  local var\n" +
                         "  A:  sim var",
                InputText = action.Command?.SimEvent ?? string.Empty
            };
            if (prompt.ShowDialog() != true) return;
            // The entry is trimmed, and blank input leaves the command unchanged.
            var text = (prompt.InputText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text)) return;

            // Every manual entry is stored as the SimConnect kind whatever its prefix, with the
            // text kept exactly as entered. The previous SimData is kept.
            action.Command = new Services.ControlBindings.ButtonBindingStore.ActionSpec
            {
                Kind = Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect,
                SimEvent = text,
                SimData = action.Command?.SimData,
                DisplayName = text
            };
            UpdatePropsPanel();
            RebuildCanvas();
            PushLiveUpdate();
        }

        private void PickZoneDirectInput(ZoneAction action)
        {
            // A missing or non-GUID device id gives Guid.Empty as the preselection.
            Guid preselect = Guid.TryParse(action.DeviceId, out var d) ? d : Guid.Empty;
            var dlg = new Views.ControlBindings.ButtonPickerDialog(preselect)
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true)
            {
                // Both a device and a button index of 0 or more are required. Otherwise the action
                // keeps its previous input even though the dialog was confirmed.
                if (dlg.SelectedDeviceId.HasValue && dlg.SelectedButtonIndex >= 0)
                {
                    action.DeviceId = dlg.SelectedDeviceId!.Value.ToString();
                    action.DeviceLabel = dlg.SelectedDeviceName;
                    action.ButtonIndex = dlg.SelectedButtonIndex;
                    // The learned token is cleared because the row label checks the token before
                    // the button index. Leaving it set would hide the new button binding.
                    action.InputToken = null;
                    UpdatePropsPanel();
                    RebuildCanvas();
                    PushLiveUpdate();
                }
            }
        }
    }
}
