using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Midi;
using Microsoft.Win32;
using System.IO.Pipes;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Hangers &amp; Profiles view.
    /// </summary>
    public partial class HangersProfilesView : UserControl
    {
        // Single shared style for the WPF context menus used by this view.
        private static readonly Style FlatMenuItemStyle = CreateFlatMenuItemStyle();

        // Set of device Ids already warned about as not detected.
        private static readonly HashSet<Guid> _notDetectedWarned = new();

        #region Device presence tracking

        private sealed class DeviceSummary : INotifyPropertyChanged
        {
            public Guid Id { get; set; }
            public string Name { get; set; } = "";
            private bool _isPresent;

            public bool IsPresent
            {
                get => _isPresent;
                // PropertyChanged is raised only on a real change, so setting the same value
                // notifies nobody.
                set { if (_isPresent != value) { _isPresent = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPresent))); } }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        #region Session cache (avoid re-enumerating on every tab visit)

        /// <summary>
        /// Per-app-run memoisation of the "what's present / what's available"
        /// scans. Entries expire after 8 seconds.
        ///
        /// The cache is intentionally process-static (not per-instance) so
        /// every instance of the view reuses the work a previous one did.
        /// </summary>
        private sealed class PresenceSnapshot
        {
            private static readonly object _lock = new();
            /// <summary>
            /// Each entry keeps its store time in UTC, so local clock changes don't shift the
            /// 8-second expiry.
            /// </summary>
            private static readonly Dictionary<string, (DateTime at, object value)> _cache = new();
            private static readonly TimeSpan _ttl = TimeSpan.FromSeconds(8);

            public T Memo<T>(string key, Func<T> build)
            {
                lock (_lock)
                {
                    // An expired entry is not removed here; it stays until a rebuild overwrites
                    // it. The stored value is cast to T, so each key must always be read with the
                    // same T.
                    if (_cache.TryGetValue(key, out var entry)
                        && DateTime.UtcNow - entry.at < _ttl)
                        return (T)entry.value;
                }

                // Build OUTSIDE the lock so a slow build doesn't block
                // other readers of the snapshot.
                var value = build();
                // Two callers missing the same key can both run build, and the later write wins.
                // If build throws, nothing is stored, so the next call retries.
                lock (_lock) { _cache[key] = (DateTime.UtcNow, value); }
                return value;
            }
        }

        private sealed class ReplaceCandidate
        {
            public Guid Id;
            public string Name = string.Empty;
            public HardwareId Hw;
            public bool LikelyMatch;
        }

        private sealed class ReplacePick
        {
            /// <summary>
            /// Starts as an empty candidate, never null.
            /// </summary>
            public ReplaceCandidate Candidate = new ReplaceCandidate();
            public bool AllProfiles;
        }

        #endregion

        private static readonly ControlTemplate FlatContextMenuTemplate = BuildFlatContextMenuTemplate();

        #endregion
    }
}
