using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Network messages that belong to a <strong>profile</strong> rather than to an individual
/// button. One set is sent automatically each time that profile is activated — the home for
/// "every time I switch sim, tell the companion app/server" logic. They cascade: a child
/// profile that defines none inherits its parent's set.
/// </summary>
public static class ProfileNetworkMessages
{
    private const string MODULE_ID = "ProfileNetworkMessages";
    private const string FILE_NAME = "network-messages.json";
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

    private static string FilePath(System.Guid profileId) =>
        System.IO.Path.Combine(StoragePaths.GetProfileFolder(profileId), FILE_NAME);

    /// <summary>The profile's own network messages (empty list when this profile has none — the caller falls back
    /// to its parent).</summary>
    public static List<Message> Load(System.Guid profileId)
    {
        // An empty id has no profile folder, so it is answered like a profile with no file: an
        // empty list.
        if (profileId == System.Guid.Empty) return new List<Message>();
        try
        {
            lock (_lock)
            {
                var path = FilePath(profileId);
                // A missing file is the normal "no messages of its own" case. The empty result
                // makes Resolve move on to the parent.
                if (!System.IO.File.Exists(path)) return new List<Message>();
                // JSON text "null" deserializes to null. The fallback keeps the result a list.
                return JsonSerializer.Deserialize<List<Message>>(System.IO.File.ReadAllText(path), s_json)
                       ?? new List<Message>();
            }
        }
        catch (System.Exception ex)
        {
            // Read or parse failures are logged and treated as no messages, so the profile
            // inherits its parent's set instead of throwing.
            App.Logger?.LogWarning(MODULE_ID, "PNM-W001", $"Couldn't read profile network messages for {profileId:D}: {ex.Message}");
            return new List<Message>();
        }
    }

    /// <summary>Sets the profile's network messages (an empty list removes the file; the profile
    /// then inherits its parent's).</summary>
    public static void Save(System.Guid profileId, System.Collections.Generic.IEnumerable<Message> messages)
    {
        if (profileId == System.Guid.Empty) return;
        // The input is enumerated once, outside the lock.
        var clean = messages.Select(m => m.Clone()).ToList();
        lock (_lock)
        {
            var f = FilePath(profileId);
            if (clean.Count == 0)
            {
                // Deleting the file, rather than writing an empty array, is what lets the profile
                // inherit again. A failed delete is ignored and leaves the old set in place.
                try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { }
                return;
            }
            AtomicFile.WriteAllText(f, JsonSerializer.Serialize(clean, s_json));
        }
    }

    /// <summary>Copies the source profile's own network messages onto the target.</summary>
    public static void CopyProfile(System.Guid sourceProfileId, System.Guid targetProfileId)
    {
        if (sourceProfileId == System.Guid.Empty || targetProfileId == System.Guid.Empty ||
            sourceProfileId == targetProfileId) return;
        var list = Load(sourceProfileId);
        // An empty source never clears the target. The target keeps whatever it already had.
        if (list.Count > 0) Save(targetProfileId, list);
    }

    /// <summary>
    /// The set to send for <paramref name="profileId"/> — its own if non-empty, else the nearest
    /// cascading ancestor's. <paramref name="inheritedFrom"/> gets that ancestor's name when
    /// inherited, null when own.
    /// </summary>
    public static List<Message> Resolve(System.Guid profileId, out string? inheritedFrom)
    {
        inheritedFrom = null;
        ProfileStore.Data data;
        // Without the store there is no parent chain, so only the profile's own set can be used.
        try { data = new ProfileStore().Load(); } catch { return Load(profileId); }

        // The seen set ends a parent cycle such as A→B→A. A repeated id stops the walk with an
        // empty result.
        var seen = new HashSet<System.Guid>();
        var current = profileId;
        var ownProfile = true;
        while (current != System.Guid.Empty && seen.Add(current))
        {
            var list = Load(current);
            if (list.Count > 0)
            {
                // This can be null when the ancestor id is not in the store's profile list.
                if (!ownProfile) inheritedFrom = data.Profiles.FirstOrDefault(p => p.Id == current)?.Name;
                return list;
            }
            ownProfile = false;
            // An id missing from the store ends the walk, the same as reaching a profile with no
            // parent.
            current = data.Profiles.FirstOrDefault(p => p.Id == current)?.ParentProfileId ?? System.Guid.Empty;
        }
        return new List<Message>();
    }

    private static System.Guid _lastSentProfile = System.Guid.Empty;
    private static int _sendVersion;

    /// <summary>
    /// Called by the profile service whenever a profile becomes active: fires its network messages
    /// off the calling thread. A <paramref name="force"/> activation sends even when the profile
    /// is already active (an explicit Activate).
    /// </summary>
    public static void OnProfileActivated(System.Guid profileId, bool force = false)
    {
        if (profileId == System.Guid.Empty) return;
        lock (_lock)
        {
            // Check and update share one lock, so two concurrent activations of the same profile
            // cannot both pass.
            if (!force && profileId == _lastSentProfile) return;
            _lastSentProfile = profileId;
        }
        // Each activation bumps the version. A queued task that sees a newer version skips, so
        // quick switching A→B→C usually sends only C. The check runs only before SendNow starts,
        // so a send already under way still finishes.
        var ver = Interlocked.Increment(ref _sendVersion);
        Task.Run(() =>
        {
            try
            {
                if (ver != Volatile.Read(ref _sendVersion)) return;
                _ = SendNow(profileId);
            }
            catch (System.Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "PNM-W010", $"Profile network messages failed for {profileId:D}: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Sends the profile's resolved network messages now; returns how many were sent. Substitutes
    /// <c>{profile}</c> (active profile name) and <c>{hangar}</c> (its hangar) in each payload.
    /// </summary>
    public static int SendNow(System.Guid profileId)
    {
        var list = Resolve(profileId, out _);
        return SendMessages(list, profileId);
    }

    /// <summary>Sends an explicit list of messages (the editor's Test) without resolving the profile.</summary>
    public static int SendMessages(System.Collections.Generic.IEnumerable<Message> list, System.Guid profileId)
    {
        // Disabled messages and ports outside 1..65535 are dropped. That includes the default Port
        // of 0.
        var active = list.Where(m => m.Enabled && m.Port > 0 && m.Port <= 65535).ToList();
        if (active.Count == 0) return 0;

        var profileName = "";
        var hangarName = "";
        // If the store fails, both names stay "", so the tokens are replaced with empty text
        // rather than left in the payload.
        try
        {
            var data = new ProfileStore().Load();
            var prof = data.Profiles.FirstOrDefault(x => x.Id == profileId);
            profileName = prof?.Name ?? "";
            if (prof != null)
                hangarName = data.Hangers.FirstOrDefault(h => h.Id == prof.HangerId)?.Name ?? "";
        }
        catch { }

        foreach (var m in active)
        {
            ActionExecutor.SendNetworkMessage(new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.SendNetwork,
                NetworkProtocol = m.Protocol,
                NetworkHost = m.Host,
                NetworkPort = m.Port,
                NetworkPayload = FillTokens(m.Payload, profileName, hangarName),
                NetworkAppendNewline = m.AppendNewline,
            });
        }

        App.Logger?.LogInfo(MODULE_ID, "PNM-100", $"Sent {active.Count} profile network message(s) for '{profileName}'");
        return active.Count;
    }

    /// <summary>
    /// Matching ignores case, so "{Profile}" is replaced too. A null payload becomes "". Example:
    /// "sim {profile}" with name A320 becomes "sim A320".
    /// </summary>
    private static string FillTokens(string? payload, string profileName, string hangarName) =>
        (payload ?? string.Empty)
            .Replace("{profile}", profileName, StringComparison.OrdinalIgnoreCase)
            .Replace("{hangar}", hangarName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The values Message.Protocol holds, as a binding's NetworkProtocol does.</summary>
    public static class Protocol
    {
        public const int Udp = 0, Tcp = 1;
    }

    /// <summary>One network message (same shape a binding's SendNetwork has, plus an enabled flag).</summary>
    public sealed class Message
    {
        public string? Name { get; set; }
        public bool Enabled { get; set; } = true;
        public int Protocol { get; set; }
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; }
        public string? Payload { get; set; }
        public bool AppendNewline { get; set; }

        /// <summary>
        /// Save stores clones, so a property added to Message but left out here is silently lost on
        /// save.
        /// </summary>
        public Message Clone() => new()
        {
            Enabled = Enabled,
            Name = Name,
            Protocol = Protocol,
            Host = Host,
            Port = Port,
            Payload = Payload,
            AppendNewline = AppendNewline,
        };
    }
}
