/*
 * ShowFor collects profile devices with DirectInput ids that are not present, and present
 * DirectInput devices that no profile lists. It then shows one row per missing device, each with a
 * combo of candidates. After OK it walks the rows, hands each chosen pair to
 * DeviceIdentityService.ReplaceDevice with the profiles that use the old id, and reports any
 * failures. The constructor only builds the rows and preselects a guess; all reading and writing
 * happens in ShowFor.
 */
using System.Windows;
using System.Windows.Controls;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Pairs controllers that the profiles know but that are not connected with connected
    /// controllers that no profile uses yet, then moves every setting across with
    /// <see cref="DeviceIdentityService.ReplaceDevice"/>.
    /// </summary>
    public class ReconnectDevicesDialog : Window
    {
        private sealed record Missing(Guid Id, string Label, int? Vid, int? Pid);
        private sealed record Candidate(Guid Id, string Name, HardwareId? Hw)
        {
            /// <summary>
            /// The combo shows each candidate by this text.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Filled by the constructor and read by ShowFor after the dialog closes.
        /// </summary>
        private readonly List<(Missing Device, ComboBox Choice)> _rows = new();

        /// <summary>True when at least one device was reconnected.</summary>
        public static bool ShowFor(Window? owner)
        {
            var present = DevicePresenceCache.Instance.GetPresentDevicesWithNames();
            var hardware = DevicePresenceCache.Instance.GetPresentHardwareIds();
            var claimed = new HashSet<Guid>();
            var missing = new Dictionary<Guid, Missing>();
            foreach (var profile in new ProfileStore().Load().Profiles)
            {
                foreach (var d in DeviceConfigCache.Instance.GetDevices(profile.Id))
                {
                    // Every profile device counts as claimed, whether present or not and of any
                    // kind, so a device any profile uses is never offered as a candidate.
                    claimed.Add(d.Id);
                    // Only DirectInput controllers change their id between connections.
                    if (!ProfileImportMatcher.IsDirectInputId(d.Id) || present.ContainsKey(d.Id)) continue;
                    // Devices whose display name starts with TouchPanel, in any letter case, are
                    // never listed as missing.
                    if ((d.DisplayName ?? "").StartsWith("TouchPanel", StringComparison.OrdinalIgnoreCase)) continue;
                    var label = !string.IsNullOrWhiteSpace(d.FriendlyName) ? d.FriendlyName : d.DisplayName ?? "Unknown device";
                    // A device that appears in several profiles is listed once, with the label
                    // from the first profile that has it.
                    missing.TryAdd(d.Id, new Missing(d.Id, label, d.VendorId, d.ProductId));
                }
            }

            var candidates = present
                .Where(kv => ProfileImportMatcher.IsDirectInputId(kv.Key) && !claimed.Contains(kv.Key))
                .Select(kv => new Candidate(kv.Key, kv.Value, hardware.TryGetValue(kv.Key, out var hw) ? hw : null))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When nothing is missing, or nothing is free to take over, a message says which case
            // applies and no dialog opens.
            if (missing.Count == 0 || candidates.Count == 0)
            {
                CustomMessageBox.Show(owner,
                    missing.Count == 0
                        ? "Every controller in your profiles is connected."
                        : "No new controller is connected to take over a missing one.\n\nPlug it in, wait a few seconds for it to be detected, then try again.",
                    "Reconnect Missing Devices", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var dlg = new ReconnectDevicesDialog(missing.Values.ToList(), candidates) { Owner = owner };
            if (dlg.ShowDialog() != true) return false;

            int moved = 0;
            var failures = new List<string>();
            var used = new HashSet<Guid>();
            // Rows are in label order, so when two rows point at the same candidate, the row whose
            // label sorts first gets it and the other row is skipped.
            foreach (var (device, choice) in dlg._rows)
            {
                // One connected controller can take over one missing controller only.
                if (choice.SelectedItem is not Candidate c || !used.Add(c.Id)) continue;
                var r = DeviceIdentityService.ReplaceDevice(device.Id, c.Id, c.Name, c.Hw,
                    DeviceIdentityService.FindProfilesUsingDevice(device.Id));
                // A device counts as moved only if at least one profile was updated. Failures are
                // collected either way.
                moved += r.ProfilesUpdated > 0 ? 1 : 0;
                failures.AddRange(r.Failures);
            }

            if (failures.Count > 0)
                CustomMessageBox.Show(owner, "Some profiles could not be updated:\n  " + string.Join("\n  ", failures),
                    "Reconnect Missing Devices", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returns true when any replacement updated a profile, even if other rows failed.
            return moved > 0;
        }

        private ReconnectDevicesDialog(List<Missing> missing, List<Candidate> candidates)
        {
            var panel = DialogKit.Init(this, "Reconnect Missing Devices", 560);
            panel.Children.Add(new TextBlock
            {
                Text = "Pick the connected controller each missing one has become. Its buttons, axes, layers and settings move across.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            foreach (var m in missing.OrderBy(m => m.Label, StringComparer.OrdinalIgnoreCase))
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(new TextBlock { Text = m.Label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                var combo = new ComboBox { Margin = new Thickness(8, 0, 0, 0) };
                combo.Items.Add("(leave missing)");
                foreach (var c in candidates) combo.Items.Add(c);
                // Same hardware id first, then the same name; otherwise the device stays missing.
                combo.SelectedItem = candidates.FirstOrDefault(c => m.Vid.HasValue && c.Hw != null && c.Hw.VendorId == m.Vid && c.Hw.ProductId == m.Pid)
                                     ?? candidates.FirstOrDefault(c => string.Equals(c.Name, m.Label, StringComparison.OrdinalIgnoreCase))
                                     ?? combo.Items[0];
                Grid.SetColumn(combo, 1);
                row.Children.Add(combo);
                panel.Children.Add(row);
                _rows.Add((m, combo));
            }

            // OK is always accepted, even if every row is left missing. In that case ShowFor moves
            // nothing and returns false.
            DialogKit.OkCancel(this, panel, () => true, "Reconnect");
        }
    }
}
