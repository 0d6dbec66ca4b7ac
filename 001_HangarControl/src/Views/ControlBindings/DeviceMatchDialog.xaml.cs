using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using HangarControl.Services.ControlBindings;
using HangarControl.Views;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// The devices a profile wants, matched to this PC. Whatever is not resolved outright is
    /// asked for here. Each row keeps its own choice list, with "Keep as in file" at the top.
    /// </summary>
    public partial class DeviceMatchDialog : Window
    {
        /// <summary>
        /// This is the caller's list itself. Import writes the chosen pairing onto these same
        /// DeviceMatch objects.
        /// </summary>
        public IReadOnlyList<ProfileImportMatcher.DeviceMatch> Matches { get; }

        /// <summary>
        /// True when no entry needs a decision at all: every one was resolved outright, or already
        /// matched by id. Callers should let these straight through instead of opening the dialog.
        /// </summary>
        public static bool NothingToPair(IReadOnlyList<ProfileImportMatcher.DeviceMatch> matches) =>
            matches.All(m =>
                m.Kind == ProfileImportMatcher.MatchKind.Stable ||
                m.Kind == ProfileImportMatcher.MatchKind.SameId);

        private readonly List<Row> _rows = new();

        public DeviceMatchDialog(IReadOnlyList<ProfileImportMatcher.DeviceMatch> matches, IReadOnlyList<ProfileImportMatcher.LocalDevice>? localDevices = null)
        {
            InitializeComponent();
            Matches = matches;

            // The device list can be injected; otherwise it is queried from this PC.
            var connected = localDevices ?? ProfileImportMatcher.LocalDevices();
            // One shared instance serves every row. Row.Apply recognises "keep" by reference, so
            // every row must be given this same object.
            var keepAsInFile = new ProfileImportMatcher.LocalDevice
            {
                // Guid.Empty marks "keep"; no real instance id is ever empty.
                Id = Guid.Empty,
                Name = "Keep as in file",
                Connected = true,
            };

            // Only Stable entries are hidden. SameId entries still get a row, so the user can
            // choose to keep them or repoint them.
            foreach (var match in matches)
            {
                // Stable matches need no decision.
                if (match.Kind == ProfileImportMatcher.MatchKind.Stable) continue;

                // Each row gets its own list, always with "keep" first.
                var choices = new List<ProfileImportMatcher.LocalDevice> { keepAsInFile };
                choices.AddRange(connected);

                var row = new Row(match, choices, keepAsInFile);
                // A single selection change raises three notifications, so the summary is rebuilt
                // three times; the count is cheap.
                row.PropertyChanged += (_, _) => UpdateSummary();
                _rows.Add(row);
            }

            Rows.ItemsSource = _rows;
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // A null selection counts as kept. E.g. 4 rows with 3 devices picked gives "3 paired,
            // 1 kept as in file".
            int paired = _rows.Count(r => r.Selected != null && r.Selected.Id != Guid.Empty);
            int kept = _rows.Count - paired;
            SummaryText.Text = kept == 0
                ? $"{paired} device(s) paired"
                : $"{paired} paired, {kept} kept as in file";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Limited to single clicks, so a double click on the title bar does not start a drag.
            if (e.ClickCount == 1) DragMove();
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // The same instance can only be picked once. Two entries aimed at one stick would import
            // two copies of its bindings both reading the same handle.
            var clashes = _rows
                .Where(r => r.Effective != null && r.Effective.Id != Guid.Empty)
                .GroupBy(r => r.Effective!.Id)
                .Where(g => g.Count() > 1)
                .Select(g => g.First().Effective!.Label)
                .ToList();
            // Rows left on "keep" are excluded from the clash check, except SameId entries, which
            // still hold their device; the others may share it. Each clashing device is listed once, by its label.
            if (clashes.Count > 0)
            {
                CustomMessageBox.Show(this,
                    "The same device is picked for more than one entry:\n\n  " + string.Join("\n  ", clashes)
                    + "\n\nPick a different device for one of them, or leave it as in the file.",
                    "Pair Devices", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Choices are written back only after the check passes, so Cancel or a clash leaves
            // Matches untouched.
            foreach (var row in _rows) row.Apply();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Used by both the ✕ button and Cancel, and Escape reaches it through IsCancel.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// One unresolved device, with its own choices and its own pairing.
        /// </summary>
        private sealed class Row : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            private readonly ProfileImportMatcher.DeviceMatch _match;
            private readonly ProfileImportMatcher.LocalDevice _keep;
            private ProfileImportMatcher.LocalDevice? _selected;

            public Row(ProfileImportMatcher.DeviceMatch match, List<ProfileImportMatcher.LocalDevice> choices, ProfileImportMatcher.LocalDevice keep)
            {
                _match = match;
                _keep = keep;
                Choices = choices;
                // The matcher's target is preselected only if it appears in this row's choices;
                // otherwise the row starts on "keep".
                _selected = match.Target == null ? keep : (choices.FirstOrDefault(c => c.Id == match.Target.Id) ?? keep);
            }

            public string SourceLabel => _match.SourceLabel;
            public List<ProfileImportMatcher.LocalDevice> Choices { get; }

            /// <summary>The device this row ends up on: a kept SameId entry stays on its target.</summary>
            public ProfileImportMatcher.LocalDevice? Effective =>
                _selected == null || ReferenceEquals(_selected, _keep)
                    ? (_match.Kind == ProfileImportMatcher.MatchKind.SameId ? _match.Target : null)
                    : _selected;

            public ProfileImportMatcher.LocalDevice? Selected
            {
                get => _selected;
                set
                {
                    // Compared by reference: the ComboBox hands back one of the objects from
                    // Choices.
                    if (ReferenceEquals(_selected, value)) return;
                    _selected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Reason)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReasonBrush)));
                }
            }

            public string Reason
            {
                get
                {
                    // For a SameId entry, keeping it means it stays on the device already here,
                    // not "not found".
                    if (_selected == null || _selected.Id == Guid.Empty)
                        return _match.Kind == ProfileImportMatcher.MatchKind.SameId ? "Already on this PC" : "Not found here, kept as in file";

                    if (_match.Target != null && _selected.Id == _match.Target.Id)
                    {
                        return _match.Kind switch
                        {
                            ProfileImportMatcher.MatchKind.SameId => "Already on this PC",
                            ProfileImportMatcher.MatchKind.HardwareId => "Matched by hardware id",
                            ProfileImportMatcher.MatchKind.HardwareIdAndName => "Matched by hardware id and name",
                            ProfileImportMatcher.MatchKind.Name => "Matched by name only, check it",
                            ProfileImportMatcher.MatchKind.Manual => "Picked by you",
                            _ => "",
                        };
                    }
                    return "Picked by you";
                }
            }

            public Brush ReasonBrush
            {
                get
                {
                    // Name-only and no-match read as a warning; everything confident (and a plain
                    // "keep as it is") reads as grey.
                    bool warn = _selected == null
                                || _selected.Id == Guid.Empty
                                || _match.Kind == ProfileImportMatcher.MatchKind.Name;
                    // SameId never warns, even when left on "keep".
                    if (_match.Kind == ProfileImportMatcher.MatchKind.SameId) warn = false;
                    return warn
                        ? new SolidColorBrush(Color.FromRgb(0xC0, 0x40, 0x00))
                        : new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
                }
            }

            /// <summary>Writes the choice back onto the DeviceMatch the caller still holds.</summary>
            public void Apply()
            {
                // Keeping a SameId entry leaves its target and kind as they were. Keeping any
                // other entry clears it to None.
                if (_selected == null || ReferenceEquals(_selected, _keep))
                {
                    if (_match.Kind != ProfileImportMatcher.MatchKind.SameId)
                    {
                        _match.Target = null;
                        _match.Kind = ProfileImportMatcher.MatchKind.None;
                    }
                    return;
                }

                // Re-picking the matcher's own target preserves its original kind. Only a
                // different device becomes Manual.
                if (_match.Target == null || _match.Target.Id != _selected.Id)
                {
                    _match.Target = _selected;
                    _match.Kind = ProfileImportMatcher.MatchKind.Manual;
                }
            }
        }
    }
}
