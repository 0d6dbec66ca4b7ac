using System;
using System.Collections.Generic;
using System.IO;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// Watches the saved MSFS 2020 and 2024 Community folders. A package added, removed or renamed
    /// there queues a Community folder drift check (CommunityPathDrift.CheckSoon), which works out
    /// whether the sim now reads its add-ons from somewhere else. Start again after the saved paths
    /// change, so the folders watched are the saved ones.
    /// </summary>
    public sealed class CommunityFolderWatcher
    {
        public static CommunityFolderWatcher Instance { get; } = new();

        private readonly object _gate = new();
        private readonly List<FileSystemWatcher> _watchers = new();

        public void Start()
        {
            lock (_gate)
            {
                foreach (var w in _watchers) w.Dispose();
                _watchers.Clear();
                var paths = Caching.SettingsCache.Instance.GetSimPaths();
                foreach (var folder in new[] { paths?.Msfs2020Community, paths?.Msfs2024Community })
                {
                    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
                    var w = new FileSystemWatcher(folder)
                    {
                        NotifyFilter = NotifyFilters.DirectoryName,
                        IncludeSubdirectories = false,
                    };
                    w.Created += (_, e) => CommunityPathDrift.CheckSoon("Community folder changed: " + e.Name);
                    w.Deleted += (_, e) => CommunityPathDrift.CheckSoon("Community folder changed: " + e.Name);
                    w.Renamed += (_, e) => CommunityPathDrift.CheckSoon("Community folder changed: " + e.Name);
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
            }
        }
    }
}
