/*
 * Lets the user remove the current profile's or layer's own Bravo bindings for chosen part groups,
 * so the parent profile or the base mapping applies again. The click handler first checks that a
 * parent exists, using the same condition that decides whether the button is shown. It then asks
 * for groups in a tick-box dialog built in code and clears the matching button, axis and LED
 * bindings from their stores. Finally it redraws the indicators and reloads the live runtime, so
 * the change takes effect at once.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ookii.Dialogs.Wpf;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.HoneycombBravo;

namespace HangarControl.Views.HoneycombBravo
{
    /// <summary>
    /// Honeycomb Bravo configuration window.
    /// </summary>
    public partial class BravoConfigView : Window
    {
        /// <summary>
        /// Remove this device layer's own bindings for the chosen part groups,
        /// across buttons, axes and LEDs alike, so the parent profile's
        /// (fall-through) or the base mapping's take effect again. Blocked
        /// bindings go too. Returns how many were removed.
        /// </summary>
        private int UseParentForGroups(BravoGroups groups)
        {
            var removed = 0;
            if (groups.HasFlag(BravoGroups.Buttons))
            {
                // ToList fixes the set of loaded bindings before any Clear runs, and each loaded
                // binding counts as one removal.
                foreach (var b in _buttonStore.LoadAll(_storeDeviceId).ToList())
                {
                    _buttonStore.Clear(_storeDeviceId, b.ButtonIndex);
                    removed++;
                }
            }
            if (groups.HasFlag(BravoGroups.Axes))
            {
                // Axes are probed by index from 0 to BravoAxisCount minus one. Only indices that
                // have a stored binding are cleared and counted, so a layer with no axis bindings
                // adds nothing to the total.
                for (var i = 0; i < BravoAxisCount; i++)
                {
                    if (_axisStore.Load(_storeDeviceId, i) != null)
                    {
                        _axisStore.Clear(_storeDeviceId, i);
                        removed++;
                    }
                }
            }
            // LEDs are filtered per binding rather than by one flag. LedGroupOf maps each id to a
            // group, and the binding goes only if that group was picked. For example, picking only
            // GearLeds clears gear LED bindings but leaves autopilot and annunciator ones.
            // Bindings with an empty id are skipped.
            var leds = new BravoLedBindingStore();
            foreach (var l in leds.GetAllBindings(_storeDeviceId).ToList())
            {
                if (!string.IsNullOrEmpty(l.LedId) && groups.HasFlag(LedGroupOf(l.LedId)))
                {
                    leds.Clear(_storeDeviceId, l.LedId);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>True when editing an own layer that starts as a copy of
        /// another profile, the only situation with a parent to use.</summary>
        private bool OnFallThroughLayer =>
            _activeEditingLayer != null && !_activeEditingLayer.IsDefault && _activeEditingLayer.FallThroughToDefault;

        /// <summary>True when Use Parent has something to point at: a fall-through
        /// layer, or the base mapping while the parent has base-scoped bindings.</summary>
        private bool HasParentToUse => OnFallThroughLayer || ((_activeEditingLayer == null || _activeEditingLayer.IsDefault) && _parentBaseScopedIds.Length > 0);

        private void UpdateUseParentButton()
        {
            // Any failure while setting visibility or the tooltip is swallowed, so this update
            // never throws to its caller.
            try
            {
                // The button is collapsed whenever there is no parent to use, and the tooltip
                // names the base setup or the parent profile depending on the kind of layer.
                BtnUseParent.Visibility = HasParentToUse ? Visibility.Visible : Visibility.Collapsed;
                BtnUseParent.ToolTip = OnFallThroughLayer
                    ? "Remove this layer's own bindings in the groups you pick, so the base Bravo setup applies again"
                    : "Remove this profile's own bindings in the groups you pick, so the parent profile's apply again";
            }
            catch { }
        }

        /// <summary>Rebuild the live Bravo runtime's value map from the now
        /// current bindings and layers.</summary>
        private void ReloadBravoRuntime()
        {
            // A failed reload is swallowed, so the Use Parent flow still reaches its result
            // message.
            try { BravoRuntime.Instance.ReloadBindings(); } catch { }
        }

        private void BtnUseParent_Click(object sender, RoutedEventArgs e)
        {
            // This repeats the visibility condition, so a click with no parent to use does
            // nothing.
            if (!HasParentToUse) return;
            var where = OnFallThroughLayer ? "the base Bravo setup" : "the parent profile";
            var pick = PickBravoGroups(
                "Use Parent",
                "Pick the parts that should come from " + where + ". This profile's own bindings in those parts are removed, blocked ones included. Parts you leave unticked are not touched.",
                BravoGroups.All,
                "Use Parent");
            // None covers both a cancelled dialog and an OK with nothing ticked; either way no
            // store is touched and no message is shown.
            if (pick == BravoGroups.None) return;

            var removed = UseParentForGroups(pick);
            // The stores have already changed at this point, so the indicators and the runtime are
            // rebuilt from the new state.
            RefreshBindingIndicators();
            ReloadBravoRuntime();
            App.Logger?.LogVerbose("BravoConfig", "BRV-PART-001",
                $"Use Parent: groups={pick} removed={removed}");

            // The message reports the count from UseParentForGroups; zero means the picked groups
            // held no own bindings.
            CustomMessageBox.Show(this,
                removed > 0
                    ? $"Done. {removed} binding(s) of this profile's own were removed, so those parts now follow {where}."
                    : $"Nothing to remove. Those parts already follow {where}.",
                "Use Parent", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Tick-box dialog for the Bravo parts. Returns which were ticked,
        /// BravoGroups.None on cancel.
        /// </summary>
        private BravoGroups PickBravoGroups(string title, string message, BravoGroups preset, string okText)
        {
            var win = new Window
            {
                Title = title,
                Owner = this,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = ThemePalette.Bg(26, 26, 26),
                Foreground = ThemePalette.Fg(224)
            };
            var root = new StackPanel { Margin = new Thickness(18) };
            root.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemePalette.Fg(204),
                Margin = new Thickness(0, 0, 0, 12)
            });
            var boxes = new List<(CheckBox cb, BravoGroups g)>();
            // Row pre-ticks its box when preset contains the group and records the box with its
            // group for reading later. It adds rows to the panel in call order, so the calls below
            // set the on-screen order.
            CheckBox Row(string label, BravoGroups g)
            {
                var cb = new CheckBox { Content = label, IsChecked = preset.HasFlag(g), Margin = new Thickness(0, 3, 0, 3) };
                boxes.Add((cb, g));
                root.Children.Add(cb);
                return cb;
            }
            Row("Buttons (autopilot, switches, levers, gear, flaps, trim)", BravoGroups.Buttons);
            Row("Axes (throttle levers)", BravoGroups.Axes);
            Row("Autopilot LEDs", BravoGroups.ApLeds);
            Row("Landing gear LEDs", BravoGroups.GearLeds);
            Row("Annunciator LEDs", BravoGroups.AnnunciatorLeds);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // IsDefault lets Enter trigger OK, and IsCancel on the Cancel button lets Escape close
            // the dialog without a true result.
            var ok = new Button { Content = okText, MinWidth = 90, Padding = new Thickness(10, 5, 10, 5), IsDefault = true };
            var cancel = new Button { Content = "Cancel", MinWidth = 80, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            ok.Click += (_, _) => { win.DialogResult = true; win.Close(); };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);
            win.Content = root;

            // Any close other than OK returns None, even if boxes were ticked.
            if (win.ShowDialog() != true) return BravoGroups.None;
            var result = BravoGroups.None;
            foreach (var (cb, g) in boxes)
            {
                // Ticked groups are OR-ed together, so ticking Axes and GearLeds returns Axes |
                // GearLeds.
                if (cb.IsChecked == true) result |= g;
            }
            return result;
        }
    }
}
