/*
 * Manages rotary-encoder designations and the axis-binding clipboard for one device's
 * configuration view. The encoder add, configure and remove handlers open a dialog or a confirm
 * box, write the change to _userEncoderStore, keep EncoderManager's runtime encoder in step, and
 * then call LoadAndDisplayEncoders to rebuild the list. Each encoder row stores its
 * UserEncoderDefinition in its buttons' Tag, and the click handlers read it back from there. Axis
 * menu items get their AxisVm from DataContext. Copy and paste pass bindings through a JSON round
 * trip, so the clipboard never shares an object with a stored binding. A polling-error handler
 * reports the failure and clears the responsiveness flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Models;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using SharpDX.DirectInput;
using Device = SharpDX.DirectInput.Device;
using DeviceType = SharpDX.DirectInput.DeviceType;
using HangarControl.Services;
using System.Text.Json;
using WFColor = System.Drawing.Color;
using WFContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WFLabel = System.Windows.Forms.Label;
using WFPanel = System.Windows.Forms.Panel;

namespace HangarControl.Views.ControlBindings;

public partial class DeviceConfigView : System.Windows.Controls.UserControl
{
    private static readonly bool LocalPreviewSends = false;

    /// <summary>
    /// Each entry holds tile width, tile height, large and small number font sizes, an unnamed
    /// fifth size read by position (Item5), and a display label. The four presets grow from Compact
    /// (54×36) to Extra Large (128×60).
    /// </summary>
    private static readonly (double W, double H, double BigNum, double SmallNum, double, string Label)[] TileSizes =
    {
        (54, 36, 10, 8, 11, "Compact"),
        (76, 44, 11, 8.5, 12, "Medium"),
        (100, 52, 12.5, 9.5, 13, "Large"),
        (128, 60, 14, 10.5, 14, "Extra Large"),
    };

    /// <summary>
    /// 16 ms gives about 62 polls per second (1000 / 16 = 62.5), roughly one per frame at 60 Hz.
    /// </summary>
    private static readonly TimeSpan LivePollInterval = TimeSpan.FromMilliseconds(16);

    // ---- UI helpers -----------------------------------------------------------------------


    private System.Windows.Controls.Border BuildEncoderRow(UserEncoderDefinition enc)
    {
        // Rows are stacked in a panel, and the 4-unit bottom margin spaces them apart.
        var border = new System.Windows.Controls.Border
        {
            Background = ThemePalette.Bg(0x1A, 0x1A, 0x1A),
            BorderBrush = ThemePalette.Line(0x40, 0x40, 0x40),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 4)
        };

        // Seven columns: an auto-sized icon, a 12-unit gap, a star label column that takes the
        // spare width, an 8-unit gap, the auto Configure button, a 4-unit gap and the auto remove
        // button. Columns 1, 3 and 5 hold no child and serve only as spacing.
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(4) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

        // Icon
        var icon = new System.Windows.Controls.TextBlock
        {
            Text = "⟳",
            FontSize = 16,
            Foreground = ThemePalette.Fg(0xC0, 0x40, 0x00),
            VerticalAlignment = VerticalAlignment.Center,
        };
        System.Windows.Controls.Grid.SetColumn(icon, 0);

        // Label + source line
        var labelStack = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Library-sourced encoders get a " (device library)" suffix, so the user can tell them
        // apart from ones they defined.
        var labelText = new System.Windows.Controls.TextBlock
        {
            Text = $"{enc.Label}{(enc.IsFromLibrary ? " (device library)" : "")}",
            FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("App.TextBrush"),
        };
        // Button indices are zero-based but shown one-based, so CwButton 0 prints as "B1". A
        // negative PushButton means no push button, and the Push part is left out. Speed 1, 2, 4
        // and 5 have names; every other value, 3 included, shows "Normal".
        var srcText = new System.Windows.Controls.TextBlock
        {
            Text = $"CW: B{enc.CwButton + 1}  CCW: B{enc.CcwButton + 1}{(enc.PushButton >= 0 ? $"  Push: B{enc.PushButton + 1}" : "")}" +
                   $"  |  Speed: {enc.Speed switch { 1 => "Very Slow", 2 => "Slow", 4 => "Fast", 5 => "Very Fast", _ => "Normal" }}" +
                   $"  |  {(enc.AccelerationEnabled ? $"Accel: {enc.AccelerationMultiplier}x" : "Accel: Off")}",
            FontSize = 10,
            Foreground = (Brush)FindResource("App.TextSecondaryBrush"),
            Margin = new Thickness(0, 2, 0, 0),
        };
        labelStack.Children.Add(labelText);
        labelStack.Children.Add(srcText);
        System.Windows.Controls.Grid.SetColumn(labelStack, 2);

        // Configure button
        var btnConfigure = new System.Windows.Controls.Button
        {
            Content = "Configure",
            Tag = enc,
            Foreground = ThemePalette.Fg(0xC0, 0x40, 0x00),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = ThemePalette.Line(0xC0, 0x40, 0x00),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 11,
            Cursor = System.Windows.Input.Cursors.Hand,
            Style = (Style)FindResource("SmallButton"),
        };
        // The handler gets the definition back from Tag, so it needs no lookup by index.
        btnConfigure.Click += BtnConfigureEncoder_Click;
        System.Windows.Controls.Grid.SetColumn(btnConfigure, 4);

        // Remove button ✕
        var btnRemove = new System.Windows.Controls.Button
        {
            Content = "✕",
            Tag = enc,
            Foreground = ThemePalette.Fg(0x88, 0x88, 0x88),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 14,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Remove encoder",
        };
        btnRemove.Click += BtnRemoveEncoder_Click;
        System.Windows.Controls.Grid.SetColumn(btnRemove, 6);

        grid.Children.Add(icon);
        grid.Children.Add(labelStack);
        grid.Children.Add(btnConfigure);
        grid.Children.Add(btnRemove);
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// The loop stops at whichever is smaller, _buttonSlots or the panel's child count, so a panel
    /// with fewer children than slots cannot index out of range. Children that are not
    /// ToggleButtons are skipped.
    /// </summary>
    private void RefreshEncoderButtonVisuals()
    {
        // Refresh button styling for encoder pins (set in ApplyButtonSlotContent)
        for (int i = 0; i < _buttonSlots && i < ButtonsPanel.Children.Count; i++)
        {
            if (ButtonsPanel.Children[i] is ToggleButton tb)
            {
                // Every slot is re-applied through ApplyButtonSlotContent. Encoder slots then get
                // a tooltip that replaces the one set there.
                if (_encoderButtonIndices.Contains(i))
                {
                    // Re-apply with encoder styling
                    ApplyButtonSlotContent(tb, i);
                    // Show which encoder this belongs to
                    foreach (var enc in _activeEncoders)
                    {
                        // For each encoder, CW is checked before CCW and then Push, and the first
                        // match ends the search. A slot listed in _encoderButtonIndices that
                        // matches no active encoder keeps the tooltip ApplyButtonSlotContent gave
                        // it.
                        if (enc.CwButton == i)
                        {
                            tb.ToolTip = $"Encoder: {enc.Label} (CW)\nClick to bind action";
                            break;
                        }
                        if (enc.CcwButton == i)
                        {
                            tb.ToolTip = $"Encoder: {enc.Label} (CCW)\nClick to bind action";
                            break;
                        }
                        if (enc.PushButton == i)
                        {
                            tb.ToolTip = $"Encoder: {enc.Label} (Push)\nClick to bind action";
                            break;
                        }
                    }
                }
                else
                {
                    ApplyButtonSlotContent(tb, i);
                }
            }
        }
    }

    // ---- Event handlers -------------------------------------------------------------------

    private void BtnEncoderToggle_Click(object sender, RoutedEventArgs e)
    {
        // Only visibility changes here; the rows stay built while the section is collapsed.
        _encoderSectionExpanded = !_encoderSectionExpanded;
        EncoderRowsPanel.Visibility = _encoderSectionExpanded ? Visibility.Visible : Visibility.Collapsed;
        BtnEncoderToggle.Content = _encoderSectionExpanded ? "▼" : "▶";
    }

    private void BtnAddEncoder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new UserEncoderConfigDialog { Owner = Window.GetWindow(this) };
        // A null Result is treated the same as a cancel, and nothing is saved.
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            SaveAndReloadEncoder(dialog.Result);
        }
    }

    private void BtnConfigureEncoder_Click(object sender, RoutedEventArgs e)
    {
        var btn = sender as System.Windows.Controls.Button;
        var enc = btn?.Tag as UserEncoderDefinition;
        if (enc == null) return;

        var dialog = new UserEncoderConfigDialog(
            existing: enc) { Owner = Window.GetWindow(this) };

        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            // Unregister the old encoder instance (if CW/CCW changed)
            if (enc.CwButton != dialog.Result.CwButton || enc.CcwButton != dialog.Result.CcwButton)
            {
                EncoderManager.Instance.UnregisterEncoder(_deviceId.ToString(), enc.CwButton, enc.CcwButton);
            }

            SaveAndReloadEncoder(dialog.Result);
        }
    }

    private void BtnRemoveEncoder_Click(object sender, RoutedEventArgs e)
    {
        var btn = sender as System.Windows.Controls.Button;
        var enc = btn?.Tag as UserEncoderDefinition;
        if (enc == null) return;

        var answer = CustomMessageBox.Show(Window.GetWindow(this),
            $"Remove encoder \"{enc.Label}\" (B{enc.CwButton + 1}/B{enc.CcwButton + 1})?\n\n" +
            "This only removes the encoder designation. Button bindings are preserved.",
            "Remove Encoder",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);

        // Any answer other than OK, including closing the box, leaves the encoder untouched.
        if (answer != MessageBoxResult.OK) return;

        // Library-sourced encoders are marked suppressed for this CW/CCW pair instead of removed.
        // User-defined ones are removed from the store.
        if (enc.IsFromLibrary)
        {
            _userEncoderStore.Suppress(_deviceId, enc.CwButton, enc.CcwButton);
        }
        else
        {
            _userEncoderStore.Remove(_deviceId, enc.CwButton, enc.CcwButton);
        }
        // The runtime encoder is unregistered after the store change, and the reload then rebuilds
        // the rows from the updated store.
        EncoderManager.Instance.UnregisterEncoder(_deviceId.ToString(), enc.CwButton, enc.CcwButton);
        LoadAndDisplayEncoders();
    }

    /// <summary>
    /// The definition is stored first; then the runtime encoder is created or fetched and its
    /// tuning is copied over from the definition's effective values.
    /// </summary>
    private void SaveAndReloadEncoder(UserEncoderDefinition def)
    {
        _userEncoderStore.AddOrUpdate(_deviceId, def);
        // A negative PushButton is passed as null, so an encoder without a push button registers
        // with none.
        var encoder = EncoderManager.Instance.GetOrCreate(
            _deviceId.ToString(), def.CwButton, def.CcwButton,
            def.PushButton >= 0 ? def.PushButton : null);

        encoder.PulsesPerDetent = def.GetEffectivePulsesPerDetent();
        encoder.FastMultiplier = def.GetEffectiveFastMultiplier();
        encoder.AccelWindow = TimeSpan.FromMilliseconds(def.GetEffectiveAccelWindowMs());
        encoder.MinPulseSpacing = TimeSpan.FromMilliseconds(def.GetEffectiveMinPulseMs());
        // A blank or whitespace SpeedVariable becomes null. Otherwise the value is trimmed, so " X
        // " is stored as "X".
        encoder.SpeedVariable = string.IsNullOrWhiteSpace(def.SpeedVariable) ? null : def.SpeedVariable.Trim();
        // Both flags are set true for every encoder saved through this path, whatever the dialog
        // returned.
        encoder.EnableCwCcwBurstTranslation = true;
        encoder.ManagedByRuntime = true;

        // Logging runs only when App.Logger is set.
        if (App.Logger is { } logger)
        {
            logger.LogVerbose("DeviceConfig", "DC-ENC-SAVE", $"Saved encoder: {def.Label} CW=B{def.CwButton+1} CCW=B{def.CcwButton+1} Speed={def.Speed} Accel={def.AccelerationEnabled}");
        }

        LoadAndDisplayEncoders();
    }


    // ---- Context menu / axis actions -----------------------------------------------------

    private void AxisClearBindings_Click(object sender, RoutedEventArgs e)
    {
        // Menu items that are not bound to an AxisVm do nothing.
        if ((sender as System.Windows.Controls.MenuItem)?.DataContext is AxisVm vm)
        {
            ClearAxisSlotSmart(vm.SourceIndex);
            var cals = _calStore.Load(_deviceId);
            // calForAxis is null when the device has no calibration for this axis, and
            // RefreshAxisRow is still called with it.
            var calForAxis = cals?.FirstOrDefault(c => c.SourceIndex == vm.SourceIndex);
            RefreshAxisRow(vm, calForAxis);
        }
    }

    private void AxisCopyBinding_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.MenuItem)?.DataContext is not AxisVm vm) return;
        // The copy may come from an inherited binding. When none exists, the previous clipboard
        // content is left in place.
        var binding = LoadAxisBindingWithInheritance(vm.SourceIndex);
        if (binding != null)
        {
            // Deep clone
            var json = System.Text.Json.JsonSerializer.Serialize(binding);
            // A fresh deserialized object, so later edits to the stored binding do not reach the
            // clipboard.
            _copiedAxisBinding = System.Text.Json.JsonSerializer.Deserialize<AxisBindingStore.AxisBinding>(json);
        }
    }

    private void AxisPasteBinding_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.MenuItem)?.DataContext is not AxisVm vm) return;
        // Pasting before any copy is a no-op.
        if (_copiedAxisBinding == null) return;

        // Deep clone and save to THIS device
        var json = System.Text.Json.JsonSerializer.Serialize(_copiedAxisBinding);
        var cloned = System.Text.Json.JsonSerializer.Deserialize<AxisBindingStore.AxisBinding>(json);
        if (cloned != null)
        {
            // The clone is given this view's store id and the target axis index. This lets a
            // binding copied from another axis or device be saved here. The calibration lookup
            // below uses _deviceId, not _storeDeviceId.
            cloned.DeviceId = _storeDeviceId;
            cloned.SourceIndex = vm.SourceIndex;
            _axisStore.Save(cloned);
            var cals = _calStore.Load(_deviceId);
            var calForAxis = cals?.FirstOrDefault(c => c.SourceIndex == vm.SourceIndex);
            RefreshAxisRow(vm, calForAxis);
        }
    }

    private void HandleDevicePollingError()
    {
        // StatusText is a WPF element, so this must run on the UI thread.
        StatusText.Text = "Device polling error - please reconnect";
        // The false value is written with a volatile write, so code reading _deviceResponsive from
        // another thread sees it without a stale cached value.
        System.Threading.Volatile.Write(ref _deviceResponsive, false);
    }
}
