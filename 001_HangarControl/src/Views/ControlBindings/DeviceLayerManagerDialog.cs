/*
 * Edits the layer setup of one device and saves every change to a DeviceLayerStore under one key.
 * The list shows the layers in Order, and the three checkboxes show the selected layer's flags.
 * Each button handler changes the shared _config in place and then calls Save, which renumbers
 * Order, writes or deletes the config, sets WasModified and rebuilds the list. The default layer
 * is added with the first layer and removed again whenever it would be left on its own.
 */
using System.Windows;
using System.Windows.Controls;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// The layers of one device: each non-default layer has a condition that switches it on and its
    /// own bindings; the default layer is what is used when no other layer matches.
    /// </summary>
    public class DeviceLayerManagerDialog : Window
    {
        /// <summary>
        /// Used only by Delete, to find the scoped id under which a layer's bindings are stored.
        /// </summary>
        private readonly Guid _baseScopedId;
        /// <summary>
        /// Passed to the condition editor so it can offer conditions for this device.
        /// </summary>
        private readonly Guid _deviceId;
        /// <summary>
        /// Store key for loading, saving and deleting the config, and the DeviceKey given to new
        /// layers.
        /// </summary>
        private readonly string _key;
        private readonly DeviceLayerStore _store = new();
        /// <summary>
        /// Every handler edits this one object in place, and Save writes the whole object back.
        /// </summary>
        private readonly DeviceLayerStore.DeviceLayerConfig _config;
        private readonly ListBox _list = new() { Height = 220 };
        private readonly CheckBox _enabled = new() { Content = "Enabled", Margin = new Thickness(0, 0, 12, 0) };
        private readonly CheckBox _buttonsOnly = new() { Content = "Buttons only (axes pass through)", Margin = new Thickness(0, 0, 12, 0) };
        private readonly CheckBox _fallThrough = new() { Content = "Unbound inputs use the default layer" };
        /// <summary>
        /// Set while ShowFlags fills the checkboxes, so EditSelected ignores any handler that runs
        /// during that update.
        /// </summary>
        private bool _syncing;

        /// <summary>True once any layer was added, changed or removed.</summary>
        public bool WasModified { get; private set; }

        public DeviceLayerManagerDialog(Guid baseScopedId, Guid deviceId, string layerDeviceKey, string deviceName)
        {
            _baseScopedId = baseScopedId;
            _deviceId = deviceId;
            _key = layerDeviceKey;
            // With no stored config the dialog starts with no layers, and nothing is written until
            // the first Save.
            _config = _store.LoadConfig(layerDeviceKey) ?? new DeviceLayerStore.DeviceLayerConfig { DeviceKey = layerDeviceKey };

            var panel = DialogKit.Init(this, "Layers — " + deviceName, 560);
            panel.Children.Add(_list);
            var flags = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            flags.Children.Add(_enabled);
            flags.Children.Add(_buttonsOnly);
            flags.Children.Add(_fallThrough);
            panel.Children.Add(flags);
            var buttons = new WrapPanel();
            // Each label is paired with its handler, and clicking the button calls that handler
            // with no arguments.
            foreach (var (text, action) in new (string, Action)[]
            {
                ("Add Layer…", AddLayer), ("Condition…", EditCondition), ("Rename…", Rename),
                ("Move Up", () => Move(-1)), ("Move Down", () => Move(+1)), ("Auto-Cancel…", AutoCancel), ("Delete", Delete),
            })
            {
                var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6) };
                b.Click += (_, __) => action();
                buttons.Children.Add(b);
            }
            panel.Children.Add(buttons);
            // Close only dismisses the dialog, because each edit has already been saved.
            panel.Children.Add(new Button { Content = "Close", Width = 80, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right });

            _list.SelectionChanged += (_, __) => ShowFlags();
            // The handlers use Click, which WPF raises for user clicks but not when ShowFlags sets
            // IsChecked in code.
            _enabled.Click += (_, __) => EditSelected(l => l.Enabled = _enabled.IsChecked == true);
            _buttonsOnly.Click += (_, __) => EditSelected(l => l.Mode = _buttonsOnly.IsChecked == true
                ? DeviceLayerStore.LayerMode.ButtonsOnly : DeviceLayerStore.LayerMode.ButtonsAndAxes);
            _fallThrough.Click += (_, __) => EditSelected(l => l.FallThroughToDefault = _fallThrough.IsChecked == true);
            // No layer id is given here, so the first layer ends up selected, if there is one.
            Refill(null);
        }

        /// <summary>
        /// Null when nothing is selected. Each item's Tag holds the layer object itself, so edits
        /// through it change _config directly.
        /// </summary>
        private DeviceLayerStore.DeviceLayer? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as DeviceLayerStore.DeviceLayer;

        /// <summary>
        /// Rebuilds the items in Order and selects the layer whose Id matches select. An item reads
        /// like "Layer 1  —  &lt;condition summary&gt;  (off)", and the default layer shows no
        /// condition.
        /// </summary>
        private void Refill(Guid? select)
        {
            _list.Items.Clear();
            foreach (var l in _config.Layers.OrderBy(l => l.Order))
            {
                var text = DeviceLayerStore.GetLayerDisplayName(l)
                           + (l.IsDefault ? "" : "  —  " + DeviceLayerStore.GetConditionSummary(l))
                           + (l.Enabled ? "" : "  (off)");
                var item = new ListBoxItem { Content = text, Tag = l };
                _list.Items.Add(item);
                if (l.Id == select) _list.SelectedItem = item;
            }
            // Falls back to the first item when select is null or matches no layer.
            if (_list.SelectedItem == null && _list.Items.Count > 0) _list.SelectedIndex = 0;
            ShowFlags();
        }

        private void ShowFlags()
        {
            var l = Selected;
            _syncing = true;
            _enabled.IsChecked = l?.Enabled ?? false;
            _buttonsOnly.IsChecked = l?.Mode == DeviceLayerStore.LayerMode.ButtonsOnly;
            _fallThrough.IsChecked = l?.FallThroughToDefault ?? false;
            // The default layer has no condition, so its mode and fall-through mean nothing.
            _enabled.IsEnabled = _buttonsOnly.IsEnabled = _fallThrough.IsEnabled = l != null && !l.IsDefault;
            _syncing = false;
        }

        private void EditSelected(Action<DeviceLayerStore.DeviceLayer> change)
        {
            // Does nothing while syncing, when nothing is selected, or when the default layer is
            // selected.
            if (_syncing || Selected is not { IsDefault: false } l) return;
            change(l);
            Save(l.Id);
        }

        private void Save(Guid? select)
        {
            // Order numbers follow the list order so the first non-default match is the top one.
            int i = 0;
            // Gaps are closed after each change, so orders 0, 2, 5 become 0, 1, 2.
            foreach (var l in _config.Layers.OrderBy(l => l.Order)) l.Order = i++;
            // An empty layer list removes the stored entry instead of saving an empty config.
            if (_config.Layers.Count == 0) _store.DeleteConfig(_key);
            else _store.SaveConfig(_config);
            WasModified = true;
            // Selection is restored by Id, so the edited layer stays selected after the rebuild.
            Refill(select);
        }

        private void AddLayer()
        {
            // The first layer added also creates the default layer, which keeps the existing bindings.
            if (_config.Layers.Count == 0)
                _config.Layers.Add(new DeviceLayerStore.DeviceLayer { Name = "Default", DeviceKey = _key, IsDefault = true, Order = 0 });

            // The suggested name counts the default layer too. The first add suggests "Layer 1",
            // and with the default and one layer present it suggests "Layer 2".
            var name = new LayerRenameDialog("Add Layer", "Layer name:", $"Layer {_config.Layers.Count}") { Owner = this };
            // If the user cancels or enters a blank name and only the just-created default layer
            // is present, it is removed again and nothing is saved.
            if (name.ShowDialog() != true || string.IsNullOrWhiteSpace(name.ResultText)) { if (_config.Layers.Count == 1) _config.Layers.Clear(); return; }
            var cond = new UnifiedConditionEditorDialog(_deviceId) { Owner = this };
            // Cancelling the condition editor undoes the new default layer in the same way.
            if (cond.ShowDialog() != true) { if (_config.Layers.Count == 1) _config.Layers.Clear(); return; }

            // Order equals the current count, which puts the new layer last. With the default at 0
            // and one layer at 1, it gets 2.
            var layer = new DeviceLayerStore.DeviceLayer
            {
                Name = name.ResultText.Trim(),
                DeviceKey = _key,
                Order = _config.Layers.Count,
                ConditionVariable = cond.ResultVariable,
                ConditionOperator = cond.ResultOperator,
                ConditionValue = cond.ResultValue,
            };
            _config.Layers.Add(layer);
            Save(layer.Id);
        }

        private void EditCondition()
        {
            if (Selected is not { IsDefault: false } l) return;
            // The editor opens with the layer's current variable, operator and value.
            var cond = new UnifiedConditionEditorDialog(_deviceId, l.ConditionVariable, l.ConditionOperator, l.ConditionValue) { Owner = this };
            if (cond.ShowDialog() != true) return;
            l.ConditionVariable = cond.ResultVariable;
            l.ConditionOperator = cond.ResultOperator;
            l.ConditionValue = cond.ResultValue;
            Save(l.Id);
        }

        private void Rename()
        {
            // Unlike the other edits, renaming is also allowed for the default layer.
            if (Selected is not { } l) return;
            var dlg = new LayerRenameDialog("Rename Layer", "Layer name:", l.Name) { Owner = this };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.ResultText)) return;
            l.Name = dlg.ResultText.Trim();
            Save(l.Id);
        }

        private void Move(int delta)
        {
            if (Selected is not { IsDefault: false } l) return;
            var ordered = _config.Layers.OrderBy(x => x.Order).ToList();
            // Clamping keeps the target index in range, so moving the top or bottom layer past the
            // end leaves from equal to to.
            int from = ordered.IndexOf(l), to = Math.Clamp(from + delta, 0, ordered.Count - 1);
            // The default layer stays first.
            if (to == from || ordered[to].IsDefault) return;
            (ordered[from].Order, ordered[to].Order) = (ordered[to].Order, ordered[from].Order);
            // The swap exchanges the two Order values, and Save then renumbers them.
            Save(l.Id);
        }

        private void AutoCancel()
        {
            if (Selected is not { IsDefault: false } l) return;
            // Only a layer switched by an HC variable or a flag can be switched back by the program.
            var v = l.ConditionVariable ?? "";
            // Both prefix checks ignore case. Any other variable gives an empty kind, which tells
            // the dialog that auto-cancel is not available.
            string kind = v.StartsWith("HC:", StringComparison.OrdinalIgnoreCase) ? "HcVar"
                        : v.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase) ? "Flag" : "";
            // For "HC:Gear" the name is "Gear". For a FLAG variable it is the second
            // colon-separated part, so "FLAG:x:1" gives "x".
            string name = kind == "HcVar" ? v.Substring(3) : kind == "Flag" ? v.Split(':')[1] : "";
            var dlg = new LayerAutoCancelDialog(l.AutoCancelEnabled, l.AutoCancelSeconds, kind != "",
                kind != "" ? "" : "Auto-cancel needs a layer switched by an HC variable or a flag.",
                kind, name, l.AutoCancelResetValue) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // All five results are taken from the dialog, even when the dialog reports auto-cancel
            // as disabled.
            l.AutoCancelEnabled = dlg.ResultEnabled;
            l.AutoCancelSeconds = dlg.ResultSeconds;
            l.AutoCancelResetKind = dlg.ResultKind;
            l.AutoCancelResetName = dlg.ResultName;
            l.AutoCancelResetValue = dlg.ResultValue;
            Save(l.Id);
        }

        private void Delete()
        {
            if (Selected is not { } l) return;
            // The default layer can be deleted only when it is the last layer left.
            bool onlyDefaultLeft = l.IsDefault && _config.Layers.Count == 1;
            if (l.IsDefault && !onlyDefaultLeft)
            {
                CustomMessageBox.Show(this, "Delete the other layers first; the default layer holds the device's own bindings.",
                    "Delete Layer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Any answer other than Yes leaves everything unchanged.
            if (CustomMessageBox.Show(this, $"Delete layer \"{l.Name}\" and its bindings?", "Delete Layer",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            if (!l.IsDefault)
            {
                // Button and axis bindings of a non-default layer are removed under its scoped id.
                // The default layer's bindings are kept.
                var scoped = DeviceLayerStore.GetLayerScopedId(_baseScopedId, l);
                new ButtonBindingStore().RemoveDevice(scoped);
                new AxisBindingStore().RemoveDevice(scoped);
            }
            _config.Layers.Remove(l);
            // A lone default layer means no layers at all.
            if (_config.Layers.Count == 1 && _config.Layers[0].IsDefault) _config.Layers.Clear();
            // No id is given, so the first remaining layer is selected. If no layers remain, Save
            // deletes the stored config.
            Save(null);
        }
    }
}
