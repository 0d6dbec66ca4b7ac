using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HangarControl.Services.Hardware
{
    /// <summary>
    /// Carries binds across controller id changes.
    ///
    /// This maps a changed controller id back to the id the profile holds, one
    /// record per confirmed transition. Ids the user declined to carry over are
    /// kept as dismissed. Both sets are persisted to a JSON file under the
    /// application data folder.
    /// </summary>
    public static class DeviceIdAliases
    {
        private const string MODULE_ID = "DeviceIdAliases";
        private const int MaxHops = 8;

        private static readonly object _lock = new object();
        private static volatile Dictionary<Guid, Guid> _aliases;
        private static volatile HashSet<Guid> _dismissed;

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "device-id-aliases.json");

        /// <summary>
        /// Follows the recorded aliases from an id. An id without an alias comes
        /// back unchanged. Hops are bounded; a cycle cannot hang the caller.
        /// </summary>
        public static Guid Resolve(Guid id)
        {
            // Guid.Empty is never looked up, matching Record, which never stores it.
            if (id == Guid.Empty) return id;
            var map = _aliases ?? EnsureLoaded();
            if (map.Count == 0) return id;

            // Stops after MaxHops lookups and returns wherever it has got to, so a cycle gives
            // back one of its members instead of looping. With A->B and B->A, A resolves to A
            // after eight hops.
            for (int hop = 0; hop < MaxHops && map.TryGetValue(id, out var next); hop++)
                id = next;
            return id;
        }

        public static Guid? Resolve(Guid? id) => id.HasValue ? Resolve(id.Value) : id;

        /// <summary>
        /// True when a stored bind is on this controller: the id is equal, or it
        /// resolves through the aliases to the live id.
        /// </summary>
        public static bool Same(Guid? stored, Guid live)
        {
            if (!stored.HasValue) return false;
            // An exact match answers without loading the alias file.
            if (stored.Value == live) return true;
            return Resolve(stored.Value) == live;
        }

        public static bool HasAlias(Guid id) => (_aliases ?? EnsureLoaded()).ContainsKey(id);
        public static bool IsDismissed(Guid id)
        {
            if (_dismissed == null) EnsureLoaded();
            return _dismissed?.Contains(id) ?? false;
        }

        /// <summary>
        /// Records an oldId (what a bind was saved under) -> newId (what the
        /// controller now reports) transition.
        /// </summary>
        public static void Record(Guid oldId, Guid newId)
        {
            if (oldId == Guid.Empty || newId == Guid.Empty || oldId == newId) return;

            lock (_lock)
            {
                var model = ReadForWrite(out bool readOk);

                // A re-record drops whatever newId was pointing at.
                model.Aliases.Remove(newId);

                // Arrows that pointed at oldId now point at newId, so a chained
                // bind still lands.
                foreach (var k in new List<Guid>(model.Aliases.Keys))
                    if (model.Aliases[k] == oldId) model.Aliases[k] = newId;

                model.Aliases[oldId] = newId;
                // A confirmed transition overrides an earlier dismissal of oldId.
                model.Dismissed.Remove(oldId);

                Publish(model);
                // After a failed read the change is live in memory only, and the file is left as
                // it was.
                if (readOk) Write(model);

                App.Logger?.LogVerbose(MODULE_ID, "DIA-REC",
                    $"Controller id {oldId} now resolves to {newId}");
            }
        }

        /// <summary>
        /// Drops the alias for a controller that is answering live under its own
        /// id again. Runs on a background task.
        /// </summary>
        public static void ForgetAliasFor(Guid liveId)
        {
            if (liveId == Guid.Empty) return;
            // Checking the published map first means the common no-alias case queues nothing.
            if (!(_aliases ?? EnsureLoaded()).ContainsKey(liveId)) return;

            // This runs off the caller's thread because ReadForWrite can sleep 150 + 300 + 450 =
            // 900 ms when the file will not read.
            Task.Run(() =>
            {
                try
                {
                    lock (_lock)
                    {
                        var model = ReadForWrite(out bool readOk);
                        bool removed = model.Aliases.Remove(liveId);
                        Publish(model);
                        if (removed && readOk) Write(model);
                        if (removed)
                        {
                            App.Logger?.LogVerbose(MODULE_ID, "DIA-LIVE",
                                $"Controller id {liveId} is live again, dropped its old alias");
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// The user declined to carry this id's binds over. Persisted.
        /// </summary>
        public static void Dismiss(Guid staleId)
        {
            if (staleId == Guid.Empty) return;
            lock (_lock)
            {
                var model = ReadForWrite(out bool readOk);
                // The list is kept free of duplicates.
                if (!model.Dismissed.Contains(staleId)) model.Dismissed.Add(staleId);
                Publish(model);
                if (readOk) Write(model);
            }
        }

        private static Dictionary<Guid, Guid> EnsureLoaded()
        {
            lock (_lock)
            {
                // This is checked again under the lock so only the first caller reads the file. An
                // unreadable file publishes an empty set, and lookups do not retry it; the next
                // write reads the file again.
                if (_aliases == null) Publish(TryRead(out _) ?? new FileModel());
                return _aliases;
            }
        }

        private static void Publish(FileModel model)
        {
            // Readers without the lock get copies, so later edits to a model never reach them.
            // _dismissed is set first, so any thread that sees _aliases non-null also finds
            // _dismissed set.
            _dismissed = new HashSet<Guid>(model.Dismissed);
            _aliases = new Dictionary<Guid, Guid>(model.Aliases);
        }

        /// <summary>
        /// Reads the file for a read-modify-write. An I/O failure keeps the
        /// in-memory set and does not write, so a transient read error cannot
        /// truncate the file.
        /// </summary>
        private static FileModel ReadForWrite(out bool readOk)
        {
            // Three attempts, with a growing sleep between them.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var m = TryRead(out bool missing);
                if (m != null) { readOk = true; return m; }
                // A missing file counts as a good read, since there is nothing on disk to lose.
                if (missing) { readOk = true; return new FileModel(); }   // first run: nothing to keep
                Thread.Sleep(150 * (attempt + 1));
            }

            App.Logger?.LogWarning(MODULE_ID, "DIA-READ",
                "device-id-aliases.json could not be read, keeping the change in memory only");
            readOk = false;
            var seeded = new FileModel();
            // This is seeded from what readers already see, so the change adds to that set rather
            // than replacing it with an empty one.
            if (_aliases != null) foreach (var kv in _aliases) seeded.Aliases[kv.Key] = kv.Value;
            if (_dismissed != null) seeded.Dismissed.AddRange(_dismissed);
            return seeded;
        }

        /// <returns>
        /// The model, or null when an existing file could not be read. A missing,
        /// empty or damaged file gives a fresh model; missing is set when the file
        /// does not exist.
        /// </returns>
        private static FileModel TryRead(out bool missing)
        {
            missing = false;
            try
            {
                var path = FilePath;
                if (!File.Exists(path)) { missing = true; return new FileModel(); }
                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json)) return new FileModel();
                var model = JsonSerializer.Deserialize<FileModel>(json) ?? new FileModel();
                // A JSON null for either property would leave it null, so both are filled in here.
                model.Aliases ??= new Dictionary<Guid, Guid>();
                model.Dismissed ??= new List<Guid>();
                return model;
            }
            catch (JsonException ex)
            {
                // A damaged file reads as empty and is replaced on the next write. An I/O error
                // returns null instead.
                App.Logger?.LogWarning(MODULE_ID, "DIA-BAD",
                    $"device-id-aliases.json is damaged, starting a new one: {ex.Message}");
                return new FileModel();
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DIA-IO",
                    $"Could not read device-id-aliases.json: {ex.Message}");
                return null;
            }
        }

        private static void Write(FileModel model)
        {
            try
            {
                var json = JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
                AtomicFile.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DIA-WRITE",
                    $"Could not save device-id-aliases.json: {ex.Message}");
            }
        }

        private sealed class FileModel
        {
            public Dictionary<Guid, Guid> Aliases { get; set; } = new();
            public List<Guid> Dismissed { get; set; } = new();
        }
    }
}
