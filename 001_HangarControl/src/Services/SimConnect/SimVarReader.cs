using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.SimConnect
{
    public sealed partial class SimVarReader : IDisposable
    {
        #region Constants and Fields

        private const string MODULE_ID = "SimConnect";
        private static readonly HangarControl.Diagnostics.Interfaces.ILogService? _logger = App.Logger;
        
        private static void SimVarLog(string msg) { }
        private const bool VerboseLog = false;

        private readonly SimConnectService _simConnect;
        // No readonly: SetCache allows runtime cache replacement
        private Caching.SimVariableCache? _cache;
        private volatile bool _disposed;
        private System.Threading.Timer? _updateTimer;
        private bool _isTimerRunning;
        private int _totalFailedRegistrations;

        // Consecutive per-variable SimConnect errors after which a subscription is abandoned
        // (see NoteSimConnectException)
        private const int ErrorStreakToReject = 5;

        // SimConnect exception codes
        private const uint ExceptionError = 1;
        private const uint ExceptionUnrecognizedId = 3;
        private const uint ExceptionNameUnrecognized = 7;
        private const uint ExceptionInvalidDataType = 18;
        private const uint ExceptionInvalidDataSize = 19;
        private const uint ExceptionDataError = 20;

        // SimConnect takes definition and request ids as enum values; subscriptions number their
        // own (DefId from 10000, write ids from 20000) and cast them to these.
        private enum DEFINITION : uint { }
        private enum REQUEST : uint { }

        // Guard against timer callback reentrancy
        private volatile int _tickInProgress;

        // Subscription management
        private readonly ConcurrentDictionary<string, SimVarSubscription> _subscriptions = new();
        private readonly ConcurrentDictionary<uint, string> _defIdToKey = new();
        private uint _nextDefId = 10000;
        
        // Timer settings
        private int _updateIntervalMs = 200;
        
        // Reconnection and error recovery
        private readonly System.Collections.Generic.HashSet<string> _failedRegistrations = new();
        private readonly object _failedLock = new();

        // SimVar write support
        // Maps Name||Units.ToUpperInvariant() -> DefID for write registrations
        private readonly ConcurrentDictionary<string, uint> _writeDefinitions = new();
        private uint _nextWriteDefId = 20000;

        // Send-ID attribution for protocol diagnostics.
        // Every AddToDataDefinition / RequestDataOnSimObjectType / SetDataOnSimObject call
        // consumes one SimConnect packet ID, and the Exception event's dwSendID names
        // the call that failed. These maps let that report resolve back to the variable the
        // call belonged to.
        private readonly ConcurrentDictionary<uint, SimVarSubscription> _sendIdToSub = new();
        private readonly ConcurrentDictionary<uint, string> _sendIdToWrite = new();
        private readonly ConcurrentDictionary<string, uint> _lastWriteSendId = new();
        // Write keys MSFS has rejected
        private readonly ConcurrentDictionary<string, byte> _rejectedWrites = new();

        #endregion

        #region Constructor

        public SimVarReader(SimConnectService simConnect, Caching.SimVariableCache? cache = null)
        {
            _simConnect = simConnect ?? throw new ArgumentNullException(nameof(simConnect));
            _cache = cache;
            // Initialize timer to prevent ObjectDisposedException when StartTimer/StopTimer called
            _updateTimer = new System.Threading.Timer(OnTimerTick, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Updates the cache reference - used when cache is initialized after SimVarReader
        /// </summary>
        public void SetCache(Caching.SimVariableCache cache)
        {
            _cache = cache;
            SimVarLog("[SimVarReader] Cache connected");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Subscribe to a SimVar - registers it for reading
        /// </summary>
        /// <param name="name">SimVar name (e.g., "PLANE LATITUDE")</param>
        /// <param name="units">Units (e.g., "degrees")</param>
        /// <returns>True if subscription successful</returns>
        public async Task<bool> SubscribeAsync(string name, string units)
        {
            if (_disposed) return false;
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(units))
                return false;

            // The key is upper-cased, so "plane latitude"/"Degrees" and "PLANE LATITUDE"/"degrees"
            // are the same subscription.
            var key = MakeKey(name, units);

            // Check if already subscribed
            if (_subscriptions.TryGetValue(key, out var existing))
            {
                // Re-register if not registered (e.g., after reconnection invalidated registrations)
                if (!existing.IsRegistered && !existing.Rejected && _simConnect.IsConnected)
                {
                    _logger?.LogVerbose(MODULE_ID, "SVRD-100", $"Re-registering unregistered SimVar: {name} ({units})");
                    await RegisterDefinitionAsync(existing);
                }
                // A duplicate subscribe returns true and keeps the first subscription's name,
                // units and value, including when it is rejected.
                return true;
            }

            try
            {
                // Generate unique IDs
                var defId = Interlocked.Increment(ref _nextDefId);
                // Request and definition share one number, so either ID in an answer identifies
                // the subscription.
                var reqId = defId; // Use same ID for both
                var sub = new SimVarSubscription
                {
                    Name = name,
                    Units = units,
                    DefId = defId,
                    ReqId = reqId,
                    CurrentValue = 0,
                    LastUpdate = DateTime.MinValue,
                    IsRegistered = false
                };

                // Stored before registering, so a subscription made while disconnected, or one
                // whose registration fails, is picked up later by the tick or by
                // RequestUpdateAllAsync.
                _subscriptions[key] = sub;
                // Answers carry only dwDefineID, so this reverse map is the sole way back from an
                // answer to its subscription.
                _defIdToKey[defId] = key;

                _logger?.LogVerbose(MODULE_ID, "SVRD-101", $"Subscribed to SimVar: {name} ({units}) - DefID: {defId}");

                // Register definition immediately if connected
                if (_simConnect.IsConnected)
                {
                    await RegisterDefinitionAsync(sub);
                }

                // Start timer if this is first subscription
                if (_subscriptions.Count == 1 && _simConnect.IsConnected)
                {
                    StartTimer();
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "SVRD-E100", $"Failed to subscribe to SimVar: {name}", ex);
                return false;
            }
        }

        private void OnTimerTick(object? state)
        {
            if (_disposed || !_simConnect.IsConnected)
                return;

            // Skip if previous tick is still running (async registration in progress)
            if (Interlocked.CompareExchange(ref _tickInProgress, 1, 0) != 0)
            {
                SimVarLog("[SimVarReader] Timer tick SKIPPED - previous tick still in progress!");
                return;
            }

            try
            {
                var requestCount = 0;
                var reregisteredCount = 0;
                var totalCount = _subscriptions.Count;

                SimVarLog($"[SimVarReader] Timer tick START: {totalCount} subscriptions, thread {Thread.CurrentThread.ManagedThreadId}");

                // CRITICAL: Do EVERYTHING inside the lock - binding, registration, and requests
                // This prevents concurrent operations on the SimConnect handle
                _simConnect.ExecuteUnderLock(sc =>
                {
                    // Enumerating a ConcurrentDictionary tolerates concurrent subscribes, and a
                    // subscription added during the pass may or may not be seen this tick.
                    foreach (var sub in _subscriptions.Values)
                    {
                        // A rejected subscription is skipped - no request per tick,
                        // no definition, no exception per tick
                        if (sub.Rejected)
                        {
                            continue;
                        }

                        // Ensure definition is registered before requesting
                        if (!sub.IsRegistered)
                        {
                            try
                            {
                                var cleanName = sub.Name;
                                // SimConnect receives the bare name. The "A:" prefix is used only
                                // for the cache key.
                                if (cleanName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                                    cleanName = cleanName[2..];

                                sc.AddToDataDefinition(
                                    (DEFINITION)sub.DefId,
                                    cleanName,
                                    sub.Units,
                                    Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATATYPE.FLOAT64,
                                    0.0f,
                                    0);
                                // Must run straight after AddToDataDefinition, so that
                                // GetLastSentPacketID names the add packet.
                                TrackRegistrationSend(sc, sub);

                                sc.RegisterDataDefineStruct<SimVarValue>((DEFINITION)sub.DefId);
                                // Set only after both calls succeed. An exception leaves it false,
                                // and the next tick tries again.
                                sub.IsRegistered = true;
                                reregisteredCount++;
                            }
                            catch
                            {
                                // Skip this one for now, try again next tick
                            }
                        }

                        // A subscription registered earlier in this same pass is requested in this
                        // pass too.
                        if (sub.IsRegistered)
                        {
                            requestCount++;
                            // One request per registered subscription per tick. With 50
                            // subscriptions at the 200 ms minimum, that is 250 requests a second.
                            // Answers arrive by type and are handled in
                            // ProcessSimObjectDataBytype.
                            sc.RequestDataOnSimObjectType(
                                (REQUEST)sub.ReqId,
                                (DEFINITION)sub.DefId,
                                0,
                                Microsoft.FlightSimulator.SimConnect.SIMCONNECT_SIMOBJECT_TYPE.USER);
                            TrackRequestSend(sc, sub);  // map dwSendID -> subscription for Exception attribution
                        }
                    }
                });
                
                if (reregisteredCount > 0)
                {
                    _logger?.LogVerbose(MODULE_ID, "SVRD-109", $"Re-registered {reregisteredCount} SimVars after reconnection");
                    SimVarLog($"[SimVarReader] Re-registered {reregisteredCount} SimVars");
                }
                
                SimVarLog($"[SimVarReader] Timer tick END: Requested {requestCount}/{_subscriptions.Count}");
            }
            catch (Exception ex)
            {
                SimVarLog($"[SimVarReader] Timer tick EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                _logger?.LogError(MODULE_ID, "SVRD-E150", "Error in timer tick", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _tickInProgress, 0);
            }
        }

        /// <summary>
        /// Trigger an immediate SimVar update without waiting for the timer interval
        /// </summary>
        public void TriggerImmediateUpdate()
        {
            OnTimerTick(null);
        }

        /// <summary>
        /// Try to get the current value of a subscribed variable
        /// </summary>
        public bool TryGetValue(string name, string units, out double value)
        {
            var key = MakeKey(name, units);
            if (_subscriptions.TryGetValue(key, out var sub))
            {
                // Only return value if we received real data (LastUpdate is set)
                // This differentiates between "value is 0" (airport ELEVATION, slider position)
                // and "no data received yet" (LastUpdate == MinValue)
                if (sub.LastUpdate > DateTime.MinValue)
                {
                    value = sub.CurrentValue;

                    // Headings near 0 degrees are reported as 360.
                    if (string.Equals(units, "degrees", StringComparison.OrdinalIgnoreCase)
                        && name.IndexOf("HEADING", StringComparison.OrdinalIgnoreCase) >= 0
                        && Math.Abs(value) < 0.5d)
                    {
                        value = 360.0d;
                    }
                    return true;
                }
                else if (sub.CurrentValue != 0.0)
                {
                    // There is a non-zero value even though LastUpdate is not set
                    value = sub.CurrentValue;
                    return true;
                }
            }
            
            value = 0.0;
            return false;
        }
        
        /// <summary>
        /// Try to get the current value of a subscribed variable, along with its last SimConnect update time (UTC).
        /// Used by health monitoring to distinguish "still updating" from a true SimConnect data stall.
        /// </summary>
        public bool TryGetValueWithTime(string name, string units, out double value, out DateTime lastUpdateUtc)
        {
            var key = MakeKey(name, units);
            if (_subscriptions.TryGetValue(key, out var sub))
            {
                var ts = sub.LastUpdate;
                // Unlike TryGetValue, this has no fallback to a non-zero value without a
                // timestamp. Only real answers count.
                if (ts > DateTime.MinValue)
                {
                    value = sub.CurrentValue;
                    lastUpdateUtc = ts;
                    return true;
                }
            }

            value = 0.0;
            lastUpdateUtc = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Start the continuous update timer
        /// </summary>
        public void StartTimer()
        {
            if (_disposed || _isTimerRunning) return;

            _isTimerRunning = true;
            // The due time equals the period, so the first tick fires one interval after starting,
            // not immediately.
            _updateTimer?.Change(_updateIntervalMs, _updateIntervalMs);
            _logger?.LogVerbose(MODULE_ID, "SVRD-104", "Started continuous update timer");
        }

        /// <summary>
        /// Stop the continuous update timer
        /// </summary>
        public void StopTimer()
        {
            if (!_isTimerRunning) return;

            _isTimerRunning = false;
            _updateTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _logger?.LogVerbose(MODULE_ID, "SVRD-105", "Stopped continuous update timer");
        }

        /// <summary>
        /// Set the update interval in milliseconds
        /// </summary>
        public void SetUpdateInterval(int milliseconds)
        {
            // A request for 50 becomes 200, and a request for 500 stays 500.
            _updateIntervalMs = Math.Max(200, milliseconds); // Minimum 200ms to prevent SimConnect flood and UI freeze
            
            // While stopped, the interval is only stored, and StartTimer applies it.
            if (_isTimerRunning)
            {
                _updateTimer?.Change(_updateIntervalMs, _updateIntervalMs);
            }
            
            _logger?.LogVerbose(MODULE_ID, "SVRD-106", $"Update interval set to {_updateIntervalMs}ms");
        }

        /// <summary>
        /// Request an immediate update of all subscribed variables
        /// </summary>
        public async Task RequestUpdateAllAsync()
        {
            if (_disposed || !_simConnect.IsConnected) return;

            try
            {
                // Reset failed registrations on reconnection to allow retry
                lock (_failedLock)
                {
                    if (_failedRegistrations.Count > 0)
                    {
                        _failedRegistrations.Clear();
                        _totalFailedRegistrations = 0;
                        _logger?.LogVerbose(MODULE_ID, "SVRD-107", "Cleared failed registration tracking for reconnection");
                    }
                }

                // First ensure all subscribed variables are registered
                // This handles the case where registration failed during initial subscribe
                foreach (var sub in _subscriptions.Values)
                {
                    if (!sub.IsRegistered && !sub.Rejected)
                    {
                        // Register directly - RegisterDefinitionAsync handles the locking
                        await RegisterDefinitionAsync(sub);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "SVRD-E200", "Error updating all SimVars", ex);
            }
        }

        #endregion
        
        #region Reconnection Support
        
        /// <summary>
        /// Invalidate all registrations - called on SimConnect disconnect.
        /// Values are kept: CurrentValue holds the last known reading and LastUpdate
        /// still tells whether data was ever received. Rejections, error streaks and
        /// send-ID tracking are reset for the new session.
        /// </summary>
        internal void InvalidateForNewConnection()
        {
            int invalidatedCount = 0;

            foreach (var sub in _subscriptions.Values)
            {
                // Per-session SimConnect state: a fresh session gets fresh chances and fresh
                // error budgets
                sub.Rejected = false;
                sub.RejectedPermanently = false;
                Volatile.Write(ref sub.ErrorStreak, 0);
                sub.LastRequestSendId = 0;

                // Mark as unregistered so they get re-registered on next connect
                if (sub.IsRegistered)
                {
                    sub.IsRegistered = false;
                    invalidatedCount++;
                }
            }
            // Packet IDs from the previous session would resolve to the wrong variables.
            _sendIdToSub.Clear();

            // Clear the failed registrations list
            lock (_failedLock)
            {
                _failedRegistrations.Clear();
                _totalFailedRegistrations = 0;
            }

            // Clear write definition tracking - definitions are re-registered on first write after reconnect
            _writeDefinitions.Clear();
            _sendIdToWrite.Clear();
            _lastWriteSendId.Clear();
            _rejectedWrites.Clear();

            _logger?.LogVerbose(MODULE_ID, "SVRD-108", $"Invalidated {invalidatedCount} SimVar registrations for reconnection (values preserved)");
        }

        /// <summary>
        /// An aircraft finished loading. A SimVar that had been abandoned, but not
        /// permanently, gets a fresh error budget and is requested again on the next tick.
        /// Permanently rejected variables stay rejected.
        /// </summary>
        internal void RetryAfterAircraftLoad()
        {
            var reset = 0;
            foreach (var sub in _subscriptions.Values)
            {
                // Permanently rejected subscriptions keep Rejected until
                // InvalidateForNewConnection.
                if (sub.Rejected && !sub.RejectedPermanently)
                {
                    Volatile.Write(ref sub.ErrorStreak, 0);
                    sub.Rejected = false;
                    reset++;
                }
            }

            if (reset > 0)
            {
                _logger?.LogVerbose(MODULE_ID, "SVRD-109", $"Aircraft loaded: asking again for {reset} SimVar(s) that had stopped answering");
            }
        }

        /// <summary>
        /// Registrations already follow the SimConnect connection, so this request
        /// only logs and leaves registrations and values untouched.
        /// </summary>
        public void InvalidateAllRegistrations()
        {
            _logger?.LogVerbose(MODULE_ID, "SVRD-108B", "Request to register SimVars again ignored: SimVar registrations already follow the SimConnect connection");
        }
        
        #endregion

        #region SimConnect Callbacks

        /// <summary>
        /// Process incoming SimObject data - called from SimConnectService
        /// </summary>
        public void ProcessSimObjectData(Microsoft.FlightSimulator.SimConnect.SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            try
            {
                SimVarLog($"[SimVarReader] OnData - DefID:{data.dwDefineID}, ReqID:{data.dwRequestID}");
                
                // Answers for IDs not in this map, such as write definitions from 20001 up, are
                // ignored.
                if (!_defIdToKey.TryGetValue(data.dwDefineID, out var key))
                {
                    SimVarLog($"[SimVarReader] Unknown DefID {data.dwDefineID}");
                    return;
                }

                if (!_subscriptions.TryGetValue(key, out var sub))
                {
                    SimVarLog($"[SimVarReader] Missing sub {key}");
                    return;
                }

                if (data.dwData != null && data.dwData.Length > 0)
                {
                    var dataObj = data.dwData[0];
                    
                    if (dataObj is SimVarValue simVarValue)
                    {
                        // Update subscription's current value
                        sub.CurrentValue = simVarValue.Value;
                        // Stored as UTC. TryGetValueWithTime hands this value out as
                        // lastUpdateUtc.
                        sub.LastUpdate = DateTime.UtcNow;
                        // Volatile.Write pairs with the Interlocked.Increment in
                        // NoteSimConnectException, which runs on a different callback.
                        Volatile.Write(ref sub.ErrorStreak, 0); // answers again: drop any error streak
                        SimVarLog($"[SimVarReader] {sub.Name} = {simVarValue.Value}");

                        // Publish the value into the raw value cache, keyed with a leading "A:"
                        var cacheName = sub.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? sub.Name : "A:" + sub.Name;
                        _cache?.UpdateValue(cacheName, simVarValue.Value);
                    }
                    else
                    {
                        SimVarLog($"[SimVarReader] Data type mismatch for {sub.Name} - expected SimVarValue, got {data.dwData[0]?.GetType().Name ?? "null"}");

                        _logger?.LogWarning(MODULE_ID, "SVRD-W201", $"Data type mismatch for SimVar: {sub.Name}");
                    }
                }
                else
                {
                    _logger?.LogWarning(MODULE_ID, "SVRD-W200", $"Empty data received for SimVar: {sub.Name}");
                    SimVarLog("[SimVarReader] Empty dwData");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "SVRD-E201", "Error processing SimObject data", ex);
                SimVarLog($"[SimVarReader] Error processing: {ex.Message}");
            }
        }

        /// <summary>
        /// Process incoming SimObject data by type - called from SimConnectService
        /// </summary>
        public void ProcessSimObjectDataBytype(Microsoft.FlightSimulator.SimConnect.SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            try
            {
                SimVarLog($"[SimVarReader] OnDataBytype - DefID:{data.dwDefineID}, ReqID:{data.dwRequestID}");
                
                if (!_defIdToKey.TryGetValue(data.dwDefineID, out var key))
                {
                    SimVarLog($"[SimVarReader] Unknown DefID {data.dwDefineID}");
                    return;
                }

                if (!_subscriptions.TryGetValue(key, out var sub))
                {
                    SimVarLog($"[SimVarReader] Missing sub {key}");
                    return;
                }

                if (data.dwData != null && data.dwData.Length > 0)
                {
                    var dataObj = data.dwData[0];
                    
                    if (dataObj is SimVarValue simVarValue)
                    {
                        // Update subscription's current value
                        sub.CurrentValue = simVarValue.Value;
                        sub.LastUpdate = DateTime.UtcNow;
                        Volatile.Write(ref sub.ErrorStreak, 0); // answers again: drop any error streak
                        SimVarLog($"[SimVarReader] {sub.Name} = {simVarValue.Value}");

                        // Publish the value into the raw value cache, keyed with a leading "A:"
                        var cacheName = sub.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? sub.Name : "A:" + sub.Name;
                        _cache?.UpdateValue(cacheName, simVarValue.Value);
                    }
                    else
                    {
                        SimVarLog($"[SimVarReader] Data type mismatch for {sub.Name} - expected SimVarValue, got {data.dwData[0]?.GetType().Name ?? "null"}");

                        _logger?.LogWarning(MODULE_ID, "SVRD-W201", $"Data type mismatch for SimVar: {sub.Name}");
                    }
                }
                else
                {
                    _logger?.LogWarning(MODULE_ID, "SVRD-W200", $"Empty data received for SimVar: {sub.Name}");
                    SimVarLog("[SimVarReader] Empty dwData");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "SVRD-E201", "Error processing SimObject BYTYPE data", ex);
                SimVarLog($"[SimVarReader] Error processing BYTYPE: {ex.Message}");
            }
        }

        #endregion

        #region SimVar Write

        /// <summary>
        /// Attribute a sent packet to the registration that produced it, so a
        /// failure reported for that packet resolves back to this variable
        /// (see NoteSimConnectException).
        /// </summary>
        private void TrackRegistrationSend(Microsoft.FlightSimulator.SimConnect.SimConnect sc, SimVarSubscription sub)
        {
            try
            {
                // Brand-new definition: its failure arrives carrying this send's ID
                _sendIdToSub[sc.GetLastSentPacketID()] = sub;
            }
            catch
            {
                // Protocol tracking must never disturb registration
            }
        }

        /// <summary>
        /// Record the request just sent for a subscription. The previous request ID
        /// stays resolvable until the next request replaces it, then it is released.
        /// </summary>
        private void TrackRequestSend(Microsoft.FlightSimulator.SimConnect.SimConnect sc, SimVarSubscription sub)
        {
            try
            {
                var latest = sc.GetLastSentPacketID();
                var previous = sub.LastRequestSendId;
                sub.LastRequestSendId = latest;
                _sendIdToSub[latest] = sub;
                // The previous ID is released only after the new one is stored. The inequality
                // check keeps a repeated ID from deleting the entry that was just written.
                if (previous != 0 && previous != latest)
                {
                    _sendIdToSub.TryRemove(previous, out _);
                }
            }
            catch
            {
                // Protocol tracking must never disturb polling
            }
        }

        /// <summary>
        /// Record the packet just sent for a write key, including the definition registration
        /// sent before a first write. Registrations stay resolvable; ordinary write packets
        /// keep only the latest ID.
        /// </summary>
        private void TrackWriteSend(Microsoft.FlightSimulator.SimConnect.SimConnect sc, string writeKey, bool isRegistration)
        {
            try
            {
                var sendId = sc.GetLastSentPacketID();
                // An ID of 0 cannot be attributed, so it is not recorded.
                if (sendId == 0)
                {
                    return;
                }

                _sendIdToWrite[sendId] = writeKey;

                // Registration IDs are not stored in _lastWriteSendId, so the next ordinary write
                // cannot release them. They live until reconnect.
                if (isRegistration)
                {
                    return;
                }

                if (_lastWriteSendId.TryGetValue(writeKey, out var previous) && previous != sendId)
                {
                    _sendIdToWrite.TryRemove(previous, out _);
                }

                _lastWriteSendId[writeKey] = sendId;
            }
            catch
            {
                // Protocol tracking must never disturb writes
            }
        }

        private static string WriteKeyDisplay(string writeKey)
        {
            // "PLANE ALTITUDE||FEET" displays as "PLANE ALTITUDE (FEET)".
            var separator = writeKey.IndexOf("||", StringComparison.Ordinal);
            return separator < 0
                ? writeKey
                : writeKey[..separator] + " (" + writeKey[(separator + 2)..] + ")";
        }

        /// <summary>
        /// A SimConnect exception arrived for the given packet ID. Returns true when the failure
        /// belongs to a SimVar operation made here, and names the culprit. A poll answered with
        /// ERROR is abandoned after ErrorStreakToReject polls in a row; a specific rejection
        /// (UNRECOGNIZED_ID, NAME_UNRECOGNIZED, INVALID_DATA_TYPE, INVALID_DATA_SIZE, DATA_ERROR)
        /// is abandoned at once. Rejected writes are remembered per write key.
        /// </summary>
        internal bool NoteSimConnectException(uint exceptionCode, uint sendId, out string? culprit)
        {
            culprit = null;
            // 0 carries no packet attribution, and TrackWriteSend never records it.
            if (sendId == 0)
            {
                return false;
            }

            if (_sendIdToSub.TryGetValue(sendId, out var sub))
            {
                // A poll (which carries the ID of the last request sent for it) and a
                // registration ("add") resolve to the same subscription
                culprit = (sendId == sub.LastRequestSendId ? "SimVar poll " : "SimVar add ") + $"{sub.Name} ({sub.Units})";
                if (sub.Rejected)
                {
                    return true; // already abandoned
                }

                // ERROR on a registration ("add") ends below without counting, because there is no
                // poll to abandon.
                if (exceptionCode == ExceptionError)
                {
                    if (sendId != sub.LastRequestSendId)
                    {
                        return true; // registration failed - nothing was polled, nothing to abandon
                    }

                    // Only a poll answered with ERROR reaches this point. With ErrorStreakToReject
                    // = 5, ERRORs one to four return here and the fifth in a row abandons the
                    // subscription. Any data answer resets the streak to 0 (see
                    // ProcessSimObjectData).
                    var streak = Interlocked.Increment(ref sub.ErrorStreak);
                    if (streak < ErrorStreakToReject)
                    {
                        return true;
                    }
                }
                else if (!IsRejection(exceptionCode))
                {
                    // Codes that are neither ERROR nor a listed rejection are attributed but
                    // neither counted nor acted on.
                    return true; // other failure - surfaces on its own
                }

                var isRequest = sendId == sub.LastRequestSendId;
                // A specific rejection of the registration ends it for the session;
                // poll rejections are retried after the next aircraft load.
                sub.RejectedPermanently = !isRequest && exceptionCode != ExceptionError;
                sub.Rejected = true;
                if (!isRequest)
                {
                    // The rejected definition counts as gone. Once InvalidateForNewConnection
                    // clears Rejected, the tick adds it again from scratch.
                    sub.IsRegistered = false;
                }
                _logger?.LogWarning(MODULE_ID, "SVRD-W210",
                    $"MSFS rejected SimVar '{sub.Name}' ({sub.Units}) with " +
                    (exceptionCode == ExceptionError
                        ? $"ERROR {ErrorStreakToReject} polls in a row"
                        : ExceptionName(exceptionCode)) + ". " +
                    (sub.RejectedPermanently
                        ? "HangarControl stopped asking for it until the sim reconnects. " +
                          "Anything reading it shows no value."
                        : "HangarControl stopped asking for it until the next aircraft loads. " +
                          "Anything reading it shows no value until then."));
                return true;
            }

            // Checked after subscriptions. Read and write packet IDs come from the same sequence,
            // so an ID appears in at most one map.
            if (_sendIdToWrite.TryGetValue(sendId, out var writeKey))
            {
                culprit = "SimVar write " + WriteKeyDisplay(writeKey);
                // DATA_ERROR on a write is reported but does not block later writes. TryAdd logs
                // the warning once per write key until a reconnect clears _rejectedWrites.
                if (IsRejection(exceptionCode) && exceptionCode != ExceptionDataError &&
                    _rejectedWrites.TryAdd(writeKey, 0))
                {
                    _logger?.LogWarning(MODULE_ID, "SVRD-W211",
                        $"MSFS rejected writes to SimVar {WriteKeyDisplay(writeKey)} with {ExceptionName(exceptionCode)}. " +
                        "HangarControl stopped writing it until the sim reconnects.");
                }

                return true;
            }

            return false;
        }

        private static bool IsRejection(uint exceptionCode)
        {
            return exceptionCode is ExceptionUnrecognizedId
                or ExceptionNameUnrecognized
                or ExceptionInvalidDataType
                or ExceptionInvalidDataSize
                or ExceptionDataError;
        }

        private static string ExceptionName(uint code)
        {
            return code switch
            {
                ExceptionUnrecognizedId => "UNRECOGNIZED_ID",
                ExceptionNameUnrecognized => "NAME_UNRECOGNIZED",
                ExceptionInvalidDataType => "INVALID_DATA_TYPE",
                ExceptionInvalidDataSize => "INVALID_DATA_SIZE",
                ExceptionDataError => "DATA_ERROR",
                _ => code.ToString()
            };
        }

        /// <summary>
        /// Write a value to a SimVar in MSFS.
        /// Registers a write-capable data definition if not already registered for this variable.
        /// </summary>
        /// <param name="name">SimVar name (e.g., "GENERAL ENG STARTER:1")</param>
        /// <param name="value">Value to write</param>
        /// <param name="units">Units string (e.g., "bool", "percent", "number")</param>
        /// <returns>True if write succeeded, false if SimConnect not connected or write failed</returns>
        public bool WriteSimVar(string name, double value, string? units = null)
        {
            if (_disposed || !_simConnect.IsConnected)
                return false;

            // Strip "A:" prefix that may come from catalog lookup
            var cleanName = name;
            if (cleanName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                cleanName = cleanName.Substring(2);

            // Find units from subscription list if not provided
            if (string.IsNullOrEmpty(units))
            {
                // Check subscribed variables first
                foreach (var sub in _subscriptions.Values)
                {
                    // Takes the units of the first subscription with this name, whatever those
                    // units are.
                    if (sub.Name.Equals(cleanName, StringComparison.OrdinalIgnoreCase))
                    {
                        units = sub.Units;
                        break;
                    }
                }
                
                // If not found, check catalog
                if (string.IsNullOrEmpty(units))
                {
                    foreach (var catalogVar in SimVarCatalog.GetAll())
                    {
                        if (catalogVar.Name.Equals(cleanName, StringComparison.OrdinalIgnoreCase))
                        {
                            units = catalogVar.Units;
                            break;
                        }
                    }
                    
                    if (string.IsNullOrEmpty(units))
                    {
                        // When neither the subscriptions nor the catalog know the variable, it is
                        // written as "number".
                        units = "number"; // Default fallback
                    }
                }
            }

            // Keyed by upper-cased name and units, so the same name written in two units gets two
            // definitions.
            var writeKey = (cleanName + "||" + units).ToUpperInvariant();

            // MSFS has rejected this name - writing it would only repeat the error
            if (_rejectedWrites.ContainsKey(writeKey))
            {
                return false;
            }

            try
            {
                // Register a write-capable definition if not already done for this variable
                if (!_writeDefinitions.TryGetValue(writeKey, out var defId))
                {
                    defId = Interlocked.Increment(ref _nextWriteDefId);
                    
                    // Register the definition under the connection lock
                    var registered = false;
                    _simConnect.ExecuteUnderLock(sc =>
                    {
                        sc.AddToDataDefinition(
                            (DEFINITION)defId,
                            cleanName,
                            units,
                            Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATATYPE.FLOAT64,
                            0.0f,
                            0);
                        TrackWriteSend(sc, writeKey, true);

                        sc.RegisterDataDefineStruct<SimVarValue>((DEFINITION)defId);
                        registered = true;
                    });

                    if (!registered)
                        return false;

                    // Stored only after both registration calls succeeded. A throw skips this, and
                    // the next write registers again.
                    _writeDefinitions[writeKey] = defId;

                    _logger?.LogVerbose(MODULE_ID, "SVRD-W01", $"Registered write definition: {cleanName} ({units}) DefID:{defId}");
                }

                // Write the value
                var success = false;
                // One FLOAT64, matching the definition registered with
                // SIMCONNECT_DATATYPE.FLOAT64.
                var writeVal = new SimVarValue { Value = value };
                
                _simConnect.ExecuteUnderLock(sc =>
                {
                    sc.SetDataOnSimObject(
                        (DEFINITION)defId,
                        Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                        writeVal);
                    TrackWriteSend(sc, writeKey, false);

                    // True means the packet was sent, not that the simulator accepted it. A
                    // rejection arrives later through NoteSimConnectException.
                    success = true;
                });

                if (success && _logger != null)
                    _logger.LogVerbose(MODULE_ID, "SVRD-W02", $"Wrote SimVar: {cleanName} = {value} ({units})");

                return success;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "SVRD-EW01", $"Failed to write SimVar: {cleanName} = {value}", ex);
                return false;
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            if (_disposed) return;

            // Set first so that a tick, subscribe or write already racing with Dispose bails out
            // on its own check.
            _disposed = true;
            
            _logger?.LogVerbose(MODULE_ID, "SVRD-300", $"Disposing SimVarReader ({_subscriptions.Count} subscriptions)");

            StopTimer();
            _updateTimer?.Dispose();
            _updateTimer = null;

            _subscriptions.Clear();
            _defIdToKey.Clear();
            _writeDefinitions.Clear();
        }

        #endregion

        #region Helper Methods

        private static string MakeKey(string name, string units)
        {
            // Normalize name and units to uppercase
            return $"{name}||{units}".ToUpperInvariant();
        }

        private async Task RegisterDefinitionAsync(SimVarSubscription sub)
        {
            // A cheap early exit. The real check runs again under the lock, where another path may
            // have registered the subscription meanwhile.
            if (sub.IsRegistered || _disposed) return;

            // Moves the wait for the connection lock onto a thread-pool thread, away from the
            // caller.
            await Task.Run(() =>
            {
                try
                {
                    var cleanName = sub.Name;
                    if (cleanName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                        cleanName = cleanName.Substring(2);

                    // Add data definition under SimConnect lock
                    _simConnect.ExecuteUnderLock(sc =>
                    {
                        // Re-check in case another concurrent path already completed registration
                        if (sub.IsRegistered || sub.Rejected) return;
                        
                        sc.AddToDataDefinition(
                            (DEFINITION)sub.DefId,
                            cleanName,
                            sub.Units,
                            Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATATYPE.FLOAT64,
                            0.0f,
                            0);
                        TrackRegistrationSend(sc, sub);

                        // Register struct for this definition
                        sc.RegisterDataDefineStruct<SimVarValue>((DEFINITION)sub.DefId);
                        sub.IsRegistered = true;
                    });

                    if (sub.IsRegistered)
                    {
                        _logger?.LogVerbose(MODULE_ID, "SVRD-201", $"Registered SimVar definition: {sub.Name} ({sub.Units})");
                        SimVarLog($"[SimVarReader] Registered {sub.Name} ({sub.Units})");
                    }
                }
                catch (Exception ex)
                {
                    // Track failed registrations to avoid spamming logs
                    lock (_failedLock)
                    {
                        // One entry per name||units, so repeated failures of the same variable
                        // count once until the set is cleared.
                        var key = $"{sub.Name}||{sub.Units}";
                        if (!_failedRegistrations.Contains(key))
                        {
                            _failedRegistrations.Add(key);
                            _totalFailedRegistrations++;
                            
                            // Only log first N failures individually, then every 10th as a total
                            if (_totalFailedRegistrations <= 10)
                            {
                                _logger?.LogWarning(MODULE_ID, "SVRD-W202", $"SimVar not available: {sub.Name} ({sub.Units})");
                            }
                            else if (_totalFailedRegistrations % 10 == 0)
                            {
                                _logger?.LogWarning(MODULE_ID, "SVRD-W203", $"Total unavailable SimVars: {_totalFailedRegistrations} (current aircraft may not support all variables)");
                            }
                        }
                    }

                    SimVarLog($"[SimVarReader] Register failed {sub.Name}: {ex.Message}");
                }
            });
        }

        #endregion

        #region Data Structures

        /// <summary>
        /// Subscription tracking structure
        /// </summary>
        private class SimVarSubscription
        {
            public string Name = "";                     // Display name (e.g., "PLANE LATITUDE")
            public string Units = "";                    // Units (e.g., "degrees")
            public uint DefId;                           // DataDefinition ID (unique)
            public uint ReqId;                           // Request ID (unique)
            public double CurrentValue;
            public DateTime LastUpdate;
            public bool IsRegistered;
            // Set when MSFS rejects the variable so the tick loop skips the subscription
            public volatile bool Rejected;
            // Set when the registration itself was rejected: stays rejected until the sim
            // reconnects. Otherwise the subscription is retried after the next aircraft load
            // (see RetryAfterAircraftLoad).
            public volatile bool RejectedPermanently;
            // Request send-ID whose Exception means this variable (see TrackRequestSend)
            public uint LastRequestSendId;
            // Consecutive ERROR answers to polls. Any answer resets it. Written by
            // SimConnect protocol callbacks, read by the timer tick.
            public int ErrorStreak;
        }

        /// <summary>
        /// Value structure for SimConnect data definition
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SimVarValue
        {
            public double Value;
        }

        #endregion
    }
}
