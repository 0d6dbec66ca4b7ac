/*
 * Keeps the runtime's active profile id in step with the file-based profile store and, when it
 * changes, switches the dependent subsystems. SyncActiveProfileIfIndexChanged compares a stamp of
 * the profile index file with the last one and calls TrySyncActiveProfileId only when the stamp
 * differs or the last sync did not succeed. TrySyncActiveProfileId takes the store's active
 * profile, or the first profile when none is active and no id is held yet. On a real change it
 * updates ServiceGate, rebuilds sessions and hands off to FollowSyncedProfile, which does the
 * switch on a background task guarded by a version counter.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.StreamDeck;
using HangarControl.Services.Voice;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>
        /// Reads the public static property "Instance" by reflection, so the result is null when
        /// there is no such property, its value is not a ButtonBindingStore, or the lookup throws.
        /// </summary>
        private static ButtonBindingStore TryGetSharedStoreInstance()
        {
            try
            {
                return typeof(ButtonBindingStore).GetProperty(
                        "Instance",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)
                    as ButtonBindingStore;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sync active profile from the file‑based ProfileStore.
        /// </summary>
        private bool TrySyncActiveProfileId()
        {
            try
            {
                // A new ProfileStore is created on each call, so each sync reads the store's
                // current state.
                var store = new ProfileStore();
                var active = store.GetActiveProfile();
                if (active != null && active.Id != Guid.Empty)
                {
                    // The work below runs only when the id actually changes. Re-reading an
                    // unchanged active profile still returns true without rebuilding anything.
                    if (active.Id != this._activeProfileId)
                    {
                        this._activeProfileId = active.Id;
                        _logger?.LogVerbose(MODULE_ID, "GIR-SYNC-001",
                            $"Synced active profile from ProfileStore -> {this._activeProfileId:D} ({active.Name})");

                        HcLog.Trace(MODULE_ID,
                            $"[GIR] Synced active profile from ProfileStore -> {this._activeProfileId} ({active.Name})");

                        // Keep ServiceGate simulator type in sync with the active profile.
                        try
                        {
                            ServiceGate.UpdateSimulatorType(this._activeProfileId);
                        }
                        catch (Exception sgEx)
                        {
                            HcLog.Trace(MODULE_ID,
                                $"[GIR] ServiceGate update failed during sync: {sgEx.Message}");
                        }

                        // Sessions are rebuilt before FollowSyncedProfile, so the background
                        // switch is scheduled only after the new id and sessions are in place.
                        this.BuildSessions();
                        this.FollowSyncedProfile(this._activeProfileId);

                        // Notify network messages of profile change
                        try { ProfileNetworkMessages.OnProfileActivated(this._activeProfileId, false); } catch { }
                    }
                    return true;
                }

                // With no active profile in the store, an id already held is kept and false is
                // returned, so the caller tries again on its next check.
                if (this._activeProfileId != Guid.Empty)
                {
                    _logger?.LogVerbose(MODULE_ID, "GIR-SYNC-002",
                        $"No active profile in store, keeping current: {this._activeProfileId:D}");
                    return false;
                }

                // This fallback applies only when no id is held yet. Unlike the active-profile
                // path, it skips ServiceGate and FollowSyncedProfile and ends by returning false.
                var firstProfile = store.Load().Profiles.FirstOrDefault();
                if (firstProfile != null && firstProfile.Id != Guid.Empty)
                {
                    this._activeProfileId = firstProfile.Id;
                    _logger?.LogVerbose(MODULE_ID, "GIR-SYNC-003",
                        $"No active profile found, using first available: {this._activeProfileId:D} ({firstProfile.Name})");

                    HcLog.Trace(MODULE_ID,
                        $"[GIR] No active profile, using first: {this._activeProfileId} ({firstProfile.Name})");

                    this.BuildSessions();
                }
                else
                {
                    // This flag limits the warning to once per stretch with no profiles. It is
                    // cleared at the end of the fallback path once a profile exists.
                    if (!_warnedNoProfiles)
                    {
                        _warnedNoProfiles = true;
                        _logger?.LogWarning(MODULE_ID, "GIR-SYNC-004",
                            "No profiles found at all - cannot sync active profile (logged once until a profile exists)");
                    }
                    return false;
                }
                _warnedNoProfiles = false; // A profile now exists - allow the warning again on the next outage
            }
            catch (Exception ex)
            {
                // Any exception here is logged and ends as false, so the caller treats it like an
                // unsuccessful sync.
                _logger?.LogWarning(MODULE_ID, "GIR-SYNC-ERROR",
                    $"TrySyncActiveProfileId failed: {ex.Message}");
                HcLog.Trace(MODULE_ID,
                    $"[GIR] TrySyncActiveProfileId failed: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Switches window toggles, encoders, Stream Deck keys and voice control to
        /// <paramref name="profileId"/> in the background. A request that has been
        /// superseded by a newer one (see <see cref="_syncFollowVersion"/>) is skipped.
        /// </summary>
        private void FollowSyncedProfile(Guid profileId)
        {
            // Nothing is scheduled when the runtime is stopped or the id is empty.
            if (!this._running || profileId == Guid.Empty)
            {
                return;
            }

            // Each request takes a new version, and the task checks it against the counter when it
            // starts. Example: two syncs get versions 5 and 6. If task 5 starts after 6 was
            // issued, it reads 6 and returns, so only the newer switch runs.
            int version = Interlocked.Increment(ref this._syncFollowVersion);
            _ = Task.Run(delegate
            {
                if (version != Volatile.Read(ref this._syncFollowVersion) || !this._running)
                {
                    return;
                }

                _logger?.LogInfo(MODULE_ID, "GIR-SYNC-010",
                    $"Active profile changed in the profile list, switching voice, encoders and Stream Deck to {profileId:D}");

                // Each subsystem switch has its own try, so one failure is logged and the rest
                // still run.
                try { this.RefreshWindowToggleBindings(); }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W-SYNC1",
                        $"Window toggle refresh after sync failed: {ex.Message}");
                }

                try { EncoderRuntime.Instance.SetActiveProfile(profileId); }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W-SYNC2",
                        $"EncoderRuntime profile update after sync failed: {ex.Message}");
                }

                try
                {
                    // The push is not awaited. A later fault is logged by the OnlyOnFaulted
                    // continuation, and the catch below handles a throw from the call itself.
                    StreamDeckPluginService.Instance.PushAllKeyConfigsAsync().ContinueWith(
                        t => _logger?.LogWarning(MODULE_ID, "GIR-W-SYNC3",
                            $"Stream Deck key config repush after sync failed: {t.Exception?.GetBaseException().Message}"),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W-SYNC3",
                        $"Stream Deck key config repush after sync failed: {ex.Message}");
                }

                try { VoiceRuntime.Instance.StartForProfile(profileId); }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W-SYNC4",
                        $"Voice runtime profile switch after sync failed: {ex.Message}");
                }
            });
        }

        private void SyncActiveProfileIfIndexChanged()
        {
            // If reading fails, the default stamp stays, and its Known flag is checked before it
            // is trusted.
            var stamp = default(BindingFileStamp);
            try
            {
                stamp = BindingFileStamp.Read(ProfileStore.IndexFilePath);
            }
            catch
            {
                // Treat as unknown stamp; file may be missing or locked.
            }

            // Returns early only when the last sync succeeded with a known stamp and the file
            // stamp is unchanged.
            if (this._profileIndexStampValid && stamp.Known && stamp.Equals(this._profileIndexStamp))
            {
                return;
            }

            bool synced = this.TrySyncActiveProfileId();
            // The stamp is stored even when the sync fails. The valid flag stays false unless the
            // sync returned true and the stamp was known, so a failed or fallback sync is retried
            // on the next call even if the file is unchanged.
            this._profileIndexStamp = stamp;
            this._profileIndexStampValid = synced && stamp.Known;
        }
    }
}
