/*
 * Talks to a module running inside the sim over SimConnect client data, to read, write and list
 * L:Vars, read B: values and fire H: and B: events, and works out why that module stays silent
 * when it does. Each public call takes a correlation id from NextCorr and parks a
 * TaskCompletionSource in one of the pending tables. It then writes a fixed-size CmdFrame through
 * Send to both command areas and waits in WaitListAsync, WaitValueAsync or WaitAckAsync until
 * OnRecvClientData or a timeout completes it. EnsureOpen opens the connection lazily on a
 * dedicated thread that then runs RxLoop, and CloseForReconnect tears it down and fails everything
 * in flight so the next call reopens it. Static state is shared by every instance: send pacing,
 * stale-write dropping, read backoff while the module has never answered, throttled error logging
 * and once-per-session notices that end in dialogs offering a reinstall or a folder change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.FlightSimulator.SimConnect;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.Caching;
using HangarControl.Views;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// Bridge for interacting with L:Var (Local Variables) and H:Event (H Events) via WASM module
    /// </summary>
    public sealed class HcLVarBridge : IDisposable
    {
        /// <summary>
        /// Tag passed with every log entry this class writes.
        /// </summary>
        private const string MODULE_ID = "LVarBridge";

        // SimConnect Client Data IDs
        private const string CD_CMD_NAME_A = "HC_BRIDGE_CMD";
        private const string CD_RSP_NAME_A = "HC_BRIDGE_RESP";
        /// <summary>
        /// Two name pairs, A and B, are mapped. Send writes every command to both command areas and
        /// both response areas are subscribed, so either pair can carry the exchange.
        /// </summary>
        private const string CD_CMD_NAME_B = "HC.LVAR.CMD";
        private const string CD_RSP_NAME_B = "HC.LVAR.RSP";

        // Fixed name field size (must match WASM)
        private const int NAME_MAX = 120;

        // Operation timeouts
        private const int DefaultListTimeoutMs = 20000;
        /// <summary>
        /// Get, set and trigger calls wait 1.5 s for their single reply; lists get 20 s by default
        /// because the module streams one response per listed name.
        /// </summary>
        private const int DefaultGetTimeoutMs = 1500;
        private const int DefaultSetTimeoutMs = 1500;
        private const int DefaultTriggerTimeoutMs = 1500;
        private const int PumpPollIntervalMs = 5;
        /// <summary>
        /// Only the list calls retry, and only once, with the timeout raised by 5 s and capped at
        /// 30 s, e.g. 20000 ms then 25000 ms.
        /// </summary>
        private const int MaxRetryTimeoutMs = 30000; // Maximum timeout when retrying
        private const int RetryTimeoutIncrementMs = 5000; // Increase timeout by 5s on retry

        // Client Data IDs
        private enum CLIENT_DATA_ID : uint
        {
            /// <summary>
            /// Client-side IDs that OpenOnThisThread maps the area names to; each name pair gets
            /// its own command and response ID.
            /// </summary>
            CMD_A = 0x1001,
            RSP_A = 0x1002,
            CMD_B = 0x1003,
            RSP_B = 0x1004,
        }

        // Data Definition IDs for registration
        private enum DATA_DEFINITION_ID : uint
        {
            /// <summary>
            /// One definition per area, each covering the whole frame as a single block of
            /// Marshal.SizeOf bytes.
            /// </summary>
            CMD_DEF_A = 0x2001,
            RSP_DEF_A = 0x2002,
            CMD_DEF_B = 0x2003,
            RSP_DEF_B = 0x2004,
        }

        // Request IDs for data streams
        private enum DATA_REQUEST_ID : uint
        {
            /// <summary>
            /// Request IDs of the two response subscriptions; OnRecvClientData drops client data
            /// carrying any other request ID.
            /// </summary>
            RSP_STREAM_A = 0x3001,
            RSP_STREAM_B = 0x3002,
        }

        // Data Definition Structures - must match WASM layout
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi, Pack = 1)]
        private struct CmdFrame
        {
            /// <summary>
            /// With Pack = 1 the frame is 4 + 4 + 8 + 4 + 120 = 140 bytes: opcode, correlation id,
            /// value, type, then a fixed ANSI name field that LimitName keeps short enough to fit
            /// along with its terminating zero.
            /// </summary>
            public Op OpCode;
            public uint CorrelationId;
            public double Value;
            public uint Type;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAME_MAX)]
            public string Name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi, Pack = 1)]
        private struct RspFrame
        {
            /// <summary>
            /// Also 140 bytes: kind, the correlation id echoed back, an index, a value, and a name
            /// field that holds a list entry for LIST_ITEM or the error text for ERROR.
            /// </summary>
            public RspKind Kind;
            public uint CorrelationId;
            public int Index;
            public double Value;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAME_MAX)]
            public string Name;
        }

        // Operation codes
        private enum Op : uint
        {
            /// <summary>
            /// GET and RPN carry an expression in Name; SET, HTRIG and BEVENT carry a bare name
            /// with the number in Value; LIST and BLIST go out with an empty name.
            /// </summary>
            NONE = 0,
            LIST = 1,
            GET = 2,
            SET = 3,
            HTRIG = 4,
            BEVENT = 5,
            BLIST = 6,
            RPN = 7
        }

        // Response kinds
        private enum RspKind : uint
        {
            /// <summary>
            /// A list arrives as LIST_START, one LIST_ITEM per name, then LIST_END; a GET is
            /// answered with GET_VALUE, writes and triggers with ACK, and ERROR can end a read, a
            /// write or a list.
            /// </summary>
            NONE = 0,
            LIST_START = 1,
            LIST_ITEM = 2,
            LIST_END = 3,
            GET_VALUE = 4,
            ACK = 5,
            ERROR = 99
        }

        // What the silent-module check concluded
        private enum SilentModuleCause
        {
            /// <summary>
            /// Each cause selects one branch of ShowSilentModuleDialog; Unknown is produced only
            /// when the diagnosis itself throws.
            /// </summary>
            NoPathSet = 0,
            Missing = 1,
            Incomplete = 2,
            WrongFolder = 3,
            InstalledNotLoaded = 4,
            Unknown = 5,
        }

        /// <summary>
        /// Where is the Community folder HangarControl installed into, RealFolder the different
        /// folder the sim was found to read (empty otherwise), RealConfirmed whether the sim's own
        /// folder was found and matched, and SimLabel is blank when no single running sim picked
        /// the version.
        /// </summary>
        private sealed record SilentDiagnosis(
            SilentModuleCause Cause,
            string Where,
            string SimLabel,
            string RealFolder,
            bool RealConfirmed,
            BridgeInstaller.SimVersion? Version);

        /// <summary>
        /// Kept by TriggerHEventAsync in _recentHEvents under the trimmed upper-cased name, and
        /// updated before the command is sent, so it counts attempts whether or not the module
        /// acknowledges them.
        /// </summary>
        public class HEventInfo
        {
            public double LastValue { get; set; }
            public DateTime LastTriggered { get; set; }
            public int TriggerCount { get; set; }
            public string Name { get; set; } = "";
        }

        // Connection and synchronization
        private readonly object _sync = new();
        /// <summary>
        /// Null whenever the bridge is closed; EnsureOpen treats any non-null value as an open
        /// bridge and returns at once.
        /// </summary>
        private Microsoft.FlightSimulator.SimConnect.SimConnect? _sc;
        /// <summary>
        /// The thread that opened the connection and runs RxLoop on it; Dispose joins it.
        /// </summary>
        private Thread? _rxThread;
        /// <summary>
        /// Next correlation id, handed out by NextCorr and reset to 1 by CloseForReconnect.
        /// </summary>
        private uint _corr = 1;
        /// <summary>
        /// Given to the SimConnect constructor, which sets it when messages are waiting; RxLoop
        /// blocks on it, and Dispose sets it to wake the loop so it sees _pleaseClose.
        /// </summary>
        private readonly AutoResetEvent _signal = new(false);
        /// <summary>
        /// Stamped before each open attempt, so failed attempts are spaced by ReconnectCooldown as
        /// well.
        /// </summary>
        private DateTime _lastConnectAttempt = DateTime.MinValue;
        private volatile bool _disposed;
        /// <summary>
        /// Asks the receive thread to stop. Dispose sets it, EnsureOpen sets it when an open times
        /// out, and EnsureOpen clears it before each new open.
        /// </summary>
        private volatile bool _pleaseClose;

        // Connection state
        private volatile bool _quitPending;

        // Pending operations, keyed by correlation id
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<List<string>>> _pendingLists = new();
        /// <summary>
        /// Names gathered so far for each list in progress: filled by LIST_ITEM responses and
        /// handed to the waiter on LIST_END.
        /// </summary>
        private readonly ConcurrentDictionary<uint, List<string>> _listBuckets = new();
        /// <summary>
        /// A GET wait ends with the value, is canceled on timeout, close or a lost connection, or
        /// faults on ERROR.
        /// </summary>
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<double>> _pendingGet = new();
        /// <summary>
        /// An ack wait never throws from these paths: ERROR, timeout, stale drop, lost connection
        /// and close all complete it with false.
        /// </summary>
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<bool>> _pendingAck = new();
        private readonly ConcurrentDictionary<string, HEventInfo> _recentHEvents = new();

        /// <summary>
        /// Read once from App.Logger when the type is initialized; every log call is
        /// null-conditional, so a missing logger only silences logging.
        /// </summary>
        private static readonly ILogService? _logger = App.Logger;

        // Minimum time between attempts to open the bridge connection
        private static readonly TimeSpan ReconnectCooldown = TimeSpan.FromSeconds(5.0);

        // The main SimConnect connection is nudged at most once per this period
        private static long _lastMainKickTicks;
        /// <summary>
        /// Three seconds in Stopwatch ticks.
        /// </summary>
        private static readonly long MainKickMinPeriodTicks = Stopwatch.Frequency * 3;

        // Repeating bridge errors are logged once per interval
        private static readonly object _errLogGate = new object();
        /// <summary>
        /// Per error text, when it was last written to the log and how many copies were suppressed
        /// since; touched only under _errLogGate.
        /// </summary>
        private static readonly Dictionary<string, (DateTime First, int Suppressed)> _errLogState =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan BridgeErrorLogInterval = TimeSpan.FromSeconds(30);

        // Each notice is shown once per session, so a failing module cannot stack dialogs
        private static int _staleWasmNotified;
        /// <summary>
        /// Both notice flags go from 0 to 1 through Interlocked.Exchange, and only the caller that
        /// sees the 0 shows the notice.
        /// </summary>
        private static int _silentModuleNotified;

        // A command timeout only counts toward the "module not answering" notice when enough of
        // them arrive spread over at least SilentNoticeMinSpanTicks, and never once the module
        // has answered during this session.
        private static readonly long SilentNoticeMinSpanTicks = Stopwatch.Frequency * 5;
        /// <summary>
        /// Timeouts counted by NoteCommandTimeout while the module is silent and an aircraft is
        /// loaded; the first one's timestamp is kept beside it.
        /// </summary>
        private static int _silentTimeouts;
        private static long _firstSilentTimeoutTicks;
        private const int SilentTimeoutsBeforeNotice = 3;

        // Reads false until the module sends its first response
        public static bool ModuleHasEverResponded { get; private set; }

        /// <summary>
        /// Called for every valid response frame; besides the flag it clears the GET timeout
        /// streak, and either change alone turns the read backoff off.
        /// </summary>
        internal static void NoteModuleResponded()
        {
            ModuleHasEverResponded = true;
            Volatile.Write(ref _silentGetTimeoutStreak, 0);
        }

        /// <summary>
        /// Returns the silent-read state to its starting point, the flag, the streak, the probe
        /// time and the one-shot backoff warning, so the next connection is judged afresh.
        /// </summary>
        internal static void NoteSimConnectionClosed()
        {
            ModuleHasEverResponded = false;
            Volatile.Write(ref _silentGetTimeoutStreak, 0);
            Interlocked.Exchange(ref _nextSilentGetProbeTicks, 0);
            Interlocked.Exchange(ref _silentGetBackoffLogged, 0);
        }

        // Writes that wait longer than this to be sent are dropped
        private static int _commandsWaiting;
        /// <summary>
        /// _commandsWaiting counts writes currently inside Send. GETs yield to them for at most
        /// ReadYieldMaxMs, and a write still unsent StaleCommandMs after entering Send is dropped.
        /// </summary>
        private const int StaleCommandMs = 2000;
        private const int ReadYieldMaxMs = 250;
        /// <summary>
        /// Time of the last stale-drop warning, so LogStaleDrop writes at most one per 5 s.
        /// </summary>
        private static long _lastStaleDropLogTicks;

        // Command pacing
        private static readonly object _sendGate = new object();
        /// <summary>
        /// 0 until the first send, which therefore goes out with no pause; read and written only
        /// under _sendGate.
        /// </summary>
        private static long _lastSendTicks = 0;
        /// <summary>
        /// One sixtieth of a second, about 16.7 ms; since _sendGate is static, this caps all
        /// instances together at about 60 commands per second.
        /// </summary>
        private static readonly long SendMinPeriodTicks = Stopwatch.Frequency / 60;
        /// <summary>
        /// 2000 ms in ticks; multiplying by the frequency before dividing by 1000 keeps the integer
        /// result exact.
        /// </summary>
        private static readonly long StaleCommandTicks = Stopwatch.Frequency * StaleCommandMs / 1000;

        // B: names ending in one of these are events that can only be fired, not read
        private static readonly string[] BEventTriggerSuffixes =
            { "_Set", "_Inc", "_Dec", "_Toggle", "_Push", "_Release", "_On", "_Off" };
        /// <summary>
        /// Names already logged by NoteBEventReadSkipped, held to at most 256 entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _bEventReadsSkipped = new(StringComparer.Ordinal);

        private static int _installStateLogged;

        /// <summary>
        /// Writes the install state to the log at most once per process; the first caller's reason
        /// is the one recorded, and a failure in the dump is swallowed because it only feeds the
        /// log.
        /// </summary>
        private static void LogBridgeInstallStateOnce(string reason)
        {
            if (System.Threading.Interlocked.Exchange(ref _installStateLogged, 1) != 0) return;
            try { BridgeInstaller.LogInstallState(reason); }
            catch { /* diagnostics only */ }
        }

        // While the module has never answered, repeated GET timeouts switch reads to a single
        // probe per SilentGetProbeIntervalTicks instead of letting every read wait out its timeout.
        // Only GETs are slowed; SETs are still sent.
        private const int SilentGetTimeoutsBeforeBackoff = 3;
        /// <summary>
        /// Count of GET timeouts with no response in between, the next probe time in Stopwatch
        /// ticks, and a flag that lets the backoff warning be logged once.
        /// </summary>
        private static int _silentGetTimeoutStreak;
        private static long _nextSilentGetProbeTicks;
        private static int _silentGetBackoffLogged;
        private static readonly long SilentGetProbeIntervalTicks = Stopwatch.Frequency * 10;

        /// <summary>
        /// On only while the module has never answered and at least three GET timeouts have been
        /// counted; any response clears both conditions.
        /// </summary>
        private static bool SilentGetBackoffActive =>
            !ModuleHasEverResponded && System.Threading.Volatile.Read(ref _silentGetTimeoutStreak) >= SilentGetTimeoutsBeforeBackoff;

        // Returns false when the read should be sent. One caller wins the probe per interval via
        // CompareExchange, so a burst of readers can't all pass at once.
        private static bool SkipGetWhileModuleSilent()
        {
            // With the backoff off every read is sent.
            if (!SilentGetBackoffActive) return false;

            // Example: a probe is due at T and two readers arrive just after it; both read due =
            // T, only the first CompareExchange swaps in T plus 10 s and is sent, and the second
            // sees the changed value and is skipped.
            long now = Stopwatch.GetTimestamp();
            long due = System.Threading.Interlocked.Read(ref _nextSilentGetProbeTicks);
            if (now >= due && System.Threading.Interlocked.CompareExchange(ref _nextSilentGetProbeTicks, now + SilentGetProbeIntervalTicks, due) == due)
                return false;

            return true;
        }

        /// <summary>
        /// Counts GET timeouts toward the backoff and ignores them once the module has answered.
        /// The streak is reset only by a response or NoteSimConnectionClosed, so the timeouts need
        /// not be close together in time.
        /// </summary>
        private static void NoteGetTimeout()
        {
            if (ModuleHasEverResponded) return;

            int streak = System.Threading.Interlocked.Increment(ref _silentGetTimeoutStreak);
            // Example: the first two timeouts only raise the streak; the third turns the backoff
            // on, and every later timeout, the probe's own included, pushes the next probe another
            // 10 s out.
            if (streak < SilentGetTimeoutsBeforeBackoff) return;

            // Push the first probe out a full interval, otherwise the very next read after the
            // streak trips is the probe and the gate does nothing
            System.Threading.Interlocked.Exchange(ref _nextSilentGetProbeTicks, Stopwatch.GetTimestamp() + SilentGetProbeIntervalTicks);

            // Logged once until NoteSimConnectionClosed clears the flag; later backoff timeouts
            // are logged verbosely by WaitValueAsync.
            if (System.Threading.Interlocked.Exchange(ref _silentGetBackoffLogged, 1) == 0)
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W111",
                    $"{streak} L:Var and B: value reads in a row timed out and the in sim module has never answered this session. " +
                    "HangarControl now sends one read every 10 seconds until it answers, instead of timing out every read. " +
                    "Further read timeouts are only logged in verbose mode.");
                LogBridgeInstallStateOnce("reads time out and the in sim module never answered");
            }
        }

        /// <summary>
        /// Stops the receive thread before disposing the connection it reads from: _pleaseClose
        /// plus _signal wakes RxLoop, which exits on the flag, and the join waits up to 2 s. A
        /// second call returns at once. Pending waits are left to their own timeouts.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-007", "Disposing L:Var bridge connection");
                _pleaseClose = true;
                _signal.Set();

                if (_rxThread != null && _rxThread.IsAlive && !_rxThread.Join(2000))
                    _logger?.LogWarning(MODULE_ID, "LVAR-W007", "Receive thread did not exit cleanly");

                // Cleared under _sync, where EnsureOpen, RxLoop and Send also read _sc, so each of
                // them sees either the connection or null.
                lock (_sync)
                {
                    _sc?.Dispose();
                    _sc = null;
                }

                _signal.Dispose();
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E300", "Error disposing L:Var bridge", ex);
            }
        }

        /// <summary>
        /// Same as ListAsync.
        /// </summary>
        public Task<IReadOnlyList<string>> ListLVarsAsync(int timeoutMs = DefaultListTimeoutMs) => ListAsync(timeoutMs);

        /// <summary>
        /// Same flow as ListAsync with the BLIST opcode; the retry, empty-result and failure rules
        /// there apply here too.
        /// </summary>
        public async Task<IReadOnlyList<string>> ListBVarsAsync(int timeoutMs = DefaultListTimeoutMs)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "BVAR-100", $"Requesting B:Var list (timeout: {timeoutMs}ms)");

                // A bridge that cannot be opened now yields an empty list rather than an
                // exception.
                if (!EnsureOpen())
                    return new List<string>();

                int retryCount = 0;
                while (true)
                {
                    if (retryCount > 0 && !EnsureOpen())
                        return new List<string>();

                    uint corr = NextCorr();
                    var tcs = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _pendingLists[corr] = tcs;
                    _listBuckets[corr] = new List<string>();

                    var cmd = new CmdFrame { OpCode = Op.BLIST, CorrelationId = corr, Name = "" };
                    Send(in cmd);

                    try
                    {
                        var result = await WaitListAsync(corr, tcs, timeoutMs).ConfigureAwait(false);
                        _logger?.LogVerbose(MODULE_ID, "BVAR-101", $"B:Var list received: {result.Count} items");
                        return result;
                    }
                    catch (TaskCanceledException) when (retryCount < 1 && timeoutMs < MaxRetryTimeoutMs)
                    {
                        _logger?.LogWarning(MODULE_ID, "BVAR-W100", $"B:Var list timeout, retrying (attempt {retryCount + 1})");
                        timeoutMs = Math.Min(MaxRetryTimeoutMs, timeoutMs + RetryTimeoutIncrementMs);
                        retryCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "BVAR-E100", "Error listing B:Vars", ex);
                throw;
            }
        }

        /// <summary>
        /// Asks the module for every L:Var name and gathers the streamed LIST_ITEM responses into
        /// one list. A timed-out or canceled attempt is retried once with 5 s more, e.g. 20000 ms
        /// then 25000 ms; a second failure, or a first one when the timeout is already 30000 ms or
        /// more, is logged and rethrown as TaskCanceledException. An ERROR response faults the wait
        /// with InvalidOperationException, which is not retried.
        /// </summary>
        public async Task<IReadOnlyList<string>> ListAsync(int timeoutMs = DefaultListTimeoutMs)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-100", $"Requesting L:Var list (timeout: {timeoutMs}ms)");

                if (!EnsureOpen())
                    return new List<string>();

                int retryCount = 0;
                while (true)
                {
                    // Checked again on the retry because a close, which cancels pending lists, is
                    // one way the first attempt can end.
                    if (retryCount > 0 && !EnsureOpen())
                        return new List<string>();

                    // The waiter and an empty bucket are registered before sending, so a quick
                    // LIST_START, LIST_ITEM or LIST_END always finds somewhere to go.
                    uint corr = NextCorr();
                    var tcs = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _pendingLists[corr] = tcs;
                    _listBuckets[corr] = new List<string>();

                    var cmd = new CmdFrame { OpCode = Op.LIST, CorrelationId = corr, Name = "" };
                    Send(in cmd);

                    try
                    {
                        var result = await WaitListAsync(corr, tcs, timeoutMs).ConfigureAwait(false);
                        _logger?.LogVerbose(MODULE_ID, "LVAR-101", $"L:Var list received: {result.Count} items");
                        return result;
                    }
                    catch (TaskCanceledException) when (retryCount < 1 && timeoutMs < MaxRetryTimeoutMs)
                    {
                        _logger?.LogWarning(MODULE_ID, "LVAR-W100", $"L:Var list timeout, retrying (attempt {retryCount + 1})");
                        timeoutMs = Math.Min(MaxRetryTimeoutMs, timeoutMs + RetryTimeoutIncrementMs);
                        retryCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E100", "Error listing L:Vars", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads one value and routes by the shape of the name. "B:X" and "L:B:X" go to
        /// GetBVarAsync; "(...)" or "L:(...)" is sent as the expression given; a namespaced name
        /// such as "L:XMLVAR:Foo" is wrapped as "(L:XMLVAR:Foo)"; anything else, e.g. "L:Foo" or
        /// "A:X", is sent trimmed as the name. Result: the value, 0 when the bridge cannot open, a
        /// canceled task while reads are backed off or on timeout or close, or a faulted task on
        /// ERROR.
        /// </summary>
        public Task<double> GetNumberAsync(string lvarName, int timeoutMs = DefaultGetTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(lvarName))
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W200", "GetNumberAsync called with empty L:Var name");
                throw new ArgumentException("lvarName is required", nameof(lvarName));
            }

            // B: names are read through the B:Var path, also when written as L:B:...
            if (lvarName.TrimStart().StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                return GetBVarAsync(lvarName, timeoutMs);

            string lead = lvarName.TrimStart();
            if (lead.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                string inner = lead.Substring(2).TrimStart();
                if (inner.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                    return GetBVarAsync(inner, timeoutMs);
            }

            // A name that is already an RPN expression is sent as it is
            string? rpnExpression = null;
            string trimmed = lvarName.Trim();
            // Only a leading parenthesis marks an expression; an "L:" in front is removed, so
            // "L:(A:X)" is sent as "(A:X)".
            if (trimmed.StartsWith("("))
                rpnExpression = trimmed;
            else if (trimmed.StartsWith("L:", StringComparison.OrdinalIgnoreCase) && trimmed.Substring(2).TrimStart().StartsWith("("))
                rpnExpression = trimmed.Substring(2).TrimStart();

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-200", $"Getting L:Var value: {lvarName}");

                // Checked before EnsureOpen, so a backed-off read neither opens the bridge nor
                // takes a correlation id; callers see the same canceled task as a timeout.
                if (SkipGetWhileModuleSilent())
                    return Task.FromCanceled<double>(new CancellationToken(true));

                // A bridge that cannot open right now reads as 0 instead of failing.
                if (!EnsureOpen())
                    return Task.FromResult(0d);

                uint corr = NextCorr();
                var tcs = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingGet[corr] = tcs;

                // Only worked out for non-expressions; non-null means the name is namespaced and
                // gets wrapped.
                string? bareName = rpnExpression == null ? NamespacedLVarBare(lvarName) : null;
                if (rpnExpression != null)
                {
                    var cmd = new CmdFrame { OpCode = Op.GET, CorrelationId = corr, Name = LimitName(rpnExpression), Type = 0 };
                    Send(in cmd);
                }
                else if (bareName != null)
                {
                    string expression = "(L:" + bareName + ")";
                    var cmd = new CmdFrame { OpCode = Op.GET, CorrelationId = corr, Name = LimitName(expression), Type = 0 };
                    Send(in cmd);
                }
                else
                {
                    var cmd = new CmdFrame { OpCode = Op.GET, CorrelationId = corr, Name = LimitName(lvarName.Trim()), Type = 0 };
                    Send(in cmd);
                }

                // The task is returned unawaited, so the catch below only sees failures while
                // building or sending the command.
                return WaitValueAsync(corr, tcs, timeoutMs, lvarName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E200", $"Error getting L:Var: {lvarName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes one value and waits for its ACK. A namespaced name becomes an RPN store, e.g. 1
        /// written to "L:XMLVAR:Foo" sends "1 (&gt;L:XMLVAR:Foo)"; other names go as SET with the
        /// number in Value. Gives true on ACK, and false when the bridge cannot open, the module
        /// reports an error, the write is dropped as stale, the connection is gone, or the wait
        /// times out.
        /// </summary>
        public Task<bool> SetNumberAsync(string lvarName, double value, int timeoutMs = DefaultSetTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(lvarName))
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W202", "SetNumberAsync called with empty L:Var name");
                throw new ArgumentException("lvarName is required", nameof(lvarName));
            }

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-201", $"Setting L:Var: {lvarName} = {value}");

                if (!EnsureOpen())
                    return Task.FromResult(false);

                uint corr = NextCorr();
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingAck[corr] = tcs;

                string? bareName = NamespacedLVarBare(lvarName);
                if (bareName != null)
                {
                    // G17 with the invariant culture writes enough digits to round-trip the double
                    // and always uses '.', so a comma-decimal locale cannot break the expression.
                    string rpn = value.ToString("G17", CultureInfo.InvariantCulture) + " (>L:" + bareName + ")";
                    var cmd = new CmdFrame { OpCode = Op.RPN, CorrelationId = corr, Name = LimitName(rpn), Type = 0, Value = 0 };
                    Send(in cmd);
                }
                else
                {
                    var cmd = new CmdFrame { OpCode = Op.SET, CorrelationId = corr, Name = LimitName(lvarName.Trim()), Type = 0, Value = value };
                    Send(in cmd);
                }

                return WaitAckAsync(corr, tcs, timeoutMs, "SET " + lvarName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E201", $"Error setting L:Var: {lvarName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Same name routing as SetNumberAsync with nothing waiting: no pending entry is
        /// registered, so an ACK for this id finds no waiter and is ignored, and a stale drop or
        /// lost connection has nothing to fail. Empty names and a bridge that cannot open return
        /// silently.
        /// </summary>
        public void SetNumberFireAndForget(string lvarName, double value)
        {
            if (string.IsNullOrWhiteSpace(lvarName))
                return;

            try
            {
                if (!EnsureOpen())
                    return;

                // An id is still taken so the frame carries a unique correlation id.
                uint corr = NextCorr();
                string? bareName = NamespacedLVarBare(lvarName);
                if (bareName != null)
                {
                    string rpn = value.ToString("G17", CultureInfo.InvariantCulture) + " (>L:" + bareName + ")";
                    var cmd = new CmdFrame { OpCode = Op.RPN, CorrelationId = corr, Name = LimitName(rpn), Type = 0, Value = 0 };
                    Send(in cmd, false);
                }
                else
                {
                    var cmd = new CmdFrame { OpCode = Op.SET, CorrelationId = corr, Name = LimitName(lvarName.Trim()), Type = 0, Value = value };
                    Send(in cmd, false);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E202", $"Error setting L:Var: {lvarName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Fires an H: event as the RPN "(&gt;H:Name)" when that is shorter than NAME_MAX,
        /// otherwise as HTRIG with the name and the value. The RPN form sends no value; value only
        /// reaches the module on the HTRIG path. Gives true only on ACK.
        /// </summary>
        public Task<bool> TriggerHEventAsync(string hEventName, double value = 1.0, int timeoutMs = DefaultTriggerTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(hEventName))
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W300", "TriggerHEventAsync called with empty H:Event name");
                throw new ArgumentException("hEventName is required", nameof(hEventName));
            }

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-300", $"Triggering H:Event: {hEventName} (value: {value})");

                if (!EnsureOpen())
                    return Task.FromResult(false);

                // Upper-casing makes the key case-insensitive, while Name keeps the casing from
                // the first trigger because updates leave it alone.
                string key = hEventName.Trim().ToUpperInvariant();
                _recentHEvents.AddOrUpdate(key,
                    _ => new HEventInfo
                    {
                        Name = hEventName.Trim(),
                        LastValue = value,
                        LastTriggered = DateTime.UtcNow,
                        TriggerCount = 1
                    },
                    (_, existing) =>
                    {
                        existing.LastValue = value;
                        existing.LastTriggered = DateTime.UtcNow;
                        existing.TriggerCount++;
                        return existing;
                    });

                uint corr = NextCorr();
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingAck[corr] = tcs;

                string eventName = hEventName.Trim();
                string rpn = "(>H:" + eventName + ")";
                HcLog.Trace(MODULE_ID, $"[HcLVarBridge] H: via RPN calc: {rpn}");

                // "(>H:" and ")" add 5 characters: a 114-character name gives 119 and goes as RPN,
                // a 115-character one gives 120 and goes as HTRIG.
                if (rpn.Length < NAME_MAX)
                {
                    var cmd = new CmdFrame { OpCode = Op.RPN, CorrelationId = corr, Name = LimitName(rpn), Type = 0, Value = 0 };
                    Send(in cmd);
                }
                else
                {
                    var cmd = new CmdFrame { OpCode = Op.HTRIG, CorrelationId = corr, Name = LimitName(eventName), Value = value, Type = 0 };
                    Send(in cmd);
                }

                return WaitAckAsync(corr, tcs, timeoutMs, "HTRIG " + hEventName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E301", $"Error triggering H:Event: {hEventName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Fires a B: event with any "B:" prefix removed. With a value it goes as BEVENT carrying
        /// it; without one it goes as the RPN "(&gt;B:Name)" when shorter than NAME_MAX, else as
        /// BEVENT with value 1. Gives true only on ACK.
        /// </summary>
        public Task<bool> TriggerBEventAsync(string eventName, double? value = null, int timeoutMs = DefaultTriggerTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(eventName))
                throw new ArgumentException("eventName is required", nameof(eventName));

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-400",
                    $"Triggering B:Event: {eventName} with value: {(value.HasValue ? value.Value.ToString() : "(none)")}");

                if (!EnsureOpen())
                {
                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge.TriggerBEvent {eventName} NOT SENT: bridge not open");
                    return Task.FromResult(false);
                }

                HcLog.Trace(MODULE_ID,
                    $"[VOICE-DBG] Bridge.TriggerBEvent {eventName} value={(value.HasValue ? value.Value.ToString() : "(none)")} sending, thread={Environment.CurrentManagedThreadId}");

                string bareName = eventName.Trim();
                if (bareName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                    bareName = bareName.Substring(2);

                uint corr = NextCorr();
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingAck[corr] = tcs;

                if (value.HasValue)
                {
                    var cmd = new CmdFrame { OpCode = Op.BEVENT, CorrelationId = corr, Value = value.Value, Type = 0, Name = LimitName(bareName) };
                    Send(in cmd);
                }
                else
                {
                    string rpn = "(>B:" + bareName + ")";
                    // As with H: events, a name of up to 114 characters fits the RPN form.
                    if (rpn.Length < NAME_MAX)
                    {
                        HcLog.Trace(MODULE_ID, $"[HcLVarBridge] B: bare trigger via RPN calc: {rpn}");
                        var cmd = new CmdFrame { OpCode = Op.RPN, CorrelationId = corr, Name = LimitName(rpn), Type = 0, Value = 0 };
                        Send(in cmd);
                    }
                    else
                    {
                        var cmd = new CmdFrame { OpCode = Op.BEVENT, CorrelationId = corr, Name = LimitName(bareName), Type = 0, Value = 1 };
                        Send(in cmd);
                    }
                }

                return WaitAckAsync(corr, tcs, timeoutMs, "BEVENT " + bareName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E400", $"Error triggering B:Event: {eventName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads a B: value through the expression "(B:Name)" with any "B:" prefix removed. Names
        /// ending in a trigger suffix such as "_Toggle" are events, not values: they read 0 at
        /// once, nothing is sent, and the name is logged once. Otherwise the backoff, closed-bridge
        /// and timeout results match GetNumberAsync.
        /// </summary>
        public Task<double> GetBVarAsync(string bVarName, int timeoutMs = DefaultGetTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(bVarName))
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W400", "GetBVarAsync called with empty B:Var name");
                throw new ArgumentException("bVarName is required", nameof(bVarName));
            }

            if (IsBEventTriggerName(bVarName))
            {
                NoteBEventReadSkipped(bVarName);
                return Task.FromResult(0d);
            }

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-402", $"Getting B:Var value: {bVarName}");

                if (SkipGetWhileModuleSilent())
                    return Task.FromCanceled<double>(new CancellationToken(true));

                if (!EnsureOpen())
                    return Task.FromResult(0d);

                uint corr = NextCorr();
                var tcs = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingGet[corr] = tcs;

                string bareName = bVarName.Trim();
                if (bareName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                    bareName = bareName.Substring(2);

                string expression = "(B:" + bareName + ")";
                HcLog.Trace(MODULE_ID, $"[HcLVarBridge] GetBVarAsync: {bVarName} -> {expression}");

                var cmd = new CmdFrame { OpCode = Op.GET, CorrelationId = corr, Name = LimitName(expression), Type = 0 };
                Send(in cmd);

                return WaitValueAsync(corr, tcs, timeoutMs, bVarName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E402", $"Error getting B:Var: {bVarName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Sends BEVENT with the value directly, even for the default 1, and awaits the ACK. Being
        /// async, the method puts even the empty-name ArgumentException on the returned task
        /// instead of throwing it at the call.
        /// </summary>
        public async Task<bool> SetBVarAsync(string bVarName, double value = 1.0, int timeoutMs = DefaultSetTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(bVarName))
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W401", "SetBVarAsync called with empty B:Var name");
                throw new ArgumentException("bVarName is required", nameof(bVarName));
            }

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-401", $"Triggering B:Event: {bVarName} = {value}");

                if (!EnsureOpen())
                    return false;

                uint corr = NextCorr();
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingAck[corr] = tcs;

                string bareName = bVarName.Trim();
                if (bareName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                    bareName = bareName.Substring(2);

                HcLog.Trace(MODULE_ID, $"[WASM] Sending B:Event: '{bareName}' with value={value}");

                var cmd = new CmdFrame { OpCode = Op.BEVENT, CorrelationId = corr, Name = LimitName(bareName), Type = 0, Value = value };
                Send(in cmd);

                HcLog.Trace(MODULE_ID, $"[WASM] B:Event command sent to WASM bridge (corr: {corr})");

                return await WaitAckAsync(corr, tcs, timeoutMs, "B:" + bareName).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E401", $"Error triggering B:Event: {bVarName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the given RPN code and waits for an ACK. Unlike the other calls it never throws:
        /// empty code and any exception while sending both give false. Code of 120 characters or
        /// more is cut to 119 by LimitName.
        /// </summary>
        public Task<bool> ExecuteRpnAsync(string rpnCode, int timeoutMs = DefaultSetTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(rpnCode))
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W600", "ExecuteRpnAsync called with empty RPN code");
                return Task.FromResult(false);
            }

            try
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-600", $"Executing RPN: {rpnCode}");

                if (!EnsureOpen())
                    return Task.FromResult(false);

                uint corr = NextCorr();
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingAck[corr] = tcs;

                var cmd = new CmdFrame { OpCode = Op.RPN, CorrelationId = corr, Value = 0, Type = 0, Name = LimitName(rpnCode) };
                Send(in cmd);

                return WaitAckAsync(corr, tcs, timeoutMs, "RPN " + rpnCode);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E600", $"Error executing RPN: {rpnCode}", ex);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Returns the live dictionary rather than a snapshot, so entries keep changing as
        /// TriggerHEventAsync runs.
        /// </summary>
        public IReadOnlyDictionary<string, HEventInfo> GetRecentHEvents() => _recentHEvents;

        /// <summary>
        /// Opens the bridge if it is not open yet. Returns false when it cannot be opened now.
        /// </summary>
        public bool Warm()
        {
            try
            {
                // EnsureOpen throws ObjectDisposedException after Dispose; here that only means
                // the bridge is not open.
                return EnsureOpen();
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        // Asks the main SimConnect connection to warm up, at most once per MainKickMinPeriodTicks
        private static void KickMainConnection()
        {
            // The very first call always runs because last is 0. Example: kicks at 0 s and 2 s,
            // the second is skipped; one at 3.1 s runs. The CompareExchange lets only one of
            // several racing callers claim the slot.
            long now = Stopwatch.GetTimestamp();
            long last = Interlocked.Read(ref _lastMainKickTicks);
            if (last != 0 && now - last < MainKickMinPeriodTicks)
                return;
            if (Interlocked.CompareExchange(ref _lastMainKickTicks, now, last) != last)
                return;

            // WarmUp runs on the thread pool, so EnsureOpen, which holds _sync, does not wait for
            // it; its exceptions are dropped.
            Task.Run(() =>
            {
                try { SimConnectService.WarmUp(); }
                catch { }
            });
        }

        /// <summary>
        /// Returns true when a connection exists, otherwise tries to open one, all under _sync so
        /// only one caller opens at a time while others wait on the lock, up to the 8 s open limit.
        /// Opening is refused while the main SimConnect connection is down, which also kicks it,
        /// and within 5 s of the last attempt, so callers get false quickly instead of stacking
        /// opens. Throws ObjectDisposedException once disposed and closed.
        /// </summary>
        private bool EnsureOpen()
        {
            lock (_sync)
            {
                if (_sc != null)
                    return true;

                if (_disposed)
                    throw new ObjectDisposedException(nameof(HcLVarBridge));

                if (!SimConnectService.Instance.IsConnected)
                {
                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge.EnsureOpen REFUSED: main SimConnect not connected thread={Environment.CurrentManagedThreadId}");
                    KickMainConnection();
                    return false;
                }

                if (DateTime.UtcNow - _lastConnectAttempt < ReconnectCooldown)
                {
                    HcLog.Trace(MODULE_ID,
                        $"[VOICE-DBG] Bridge.EnsureOpen REFUSED: cooldown, last attempt {(DateTime.UtcNow - _lastConnectAttempt).TotalSeconds:F1}s ago thread={Environment.CurrentManagedThreadId}");
                    return false;
                }

                _lastConnectAttempt = DateTime.UtcNow;
                HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge.EnsureOpen opening HC_LVAR_BRIDGE from thread={Environment.CurrentManagedThreadId}, on the receive thread");
                _logger?.LogVerbose(MODULE_ID, "LVAR-001", "Initializing L:Var bridge connection");

                // The connection is opened on the receive thread itself, which then runs the receive loop
                var ready = new ManualResetEventSlim(false);
                Exception? openError = null;
                // Cleared because an earlier timed-out open leaves it set, which would otherwise
                // stop the new thread before its loop starts.
                _pleaseClose = false;

                // The thread opens the connection, signals ready whether that worked or not, then
                // exits if the open failed, disposes the new connection if EnsureOpen already gave
                // up waiting, or else runs RxLoop for the life of the connection.
                var thread = new Thread(() =>
                {
                    try
                    {
                        OpenOnThisThread();
                    }
                    catch (Exception ex)
                    {
                        openError = ex;
                    }
                    finally
                    {
                        try { ready.Set(); } catch { }
                    }

                    if (openError != null)
                        return;

                    // Set when EnsureOpen timed out: this open finished too late. Taking _sync
                    // here waits until EnsureOpen has returned and released it.
                    if (_pleaseClose)
                    {
                        lock (_sync)
                        {
                            try { _sc?.Dispose(); } catch { }
                            _sc = null;
                        }
                        return;
                    }

                    RxLoop();
                })
                {
                    // A background thread cannot keep the process alive on exit.
                    IsBackground = true,
                    Name = "LVarBridgeRx"
                };

                _rxThread = thread;
                thread.Start();

                // ready is set in a finally, so a fast failure wakes this wait at once instead of
                // after 8 s.
                if (!ready.Wait(8000))
                {
                    openError = new TimeoutException("SimConnect open did not complete in 8 seconds");
                    _pleaseClose = true;
                }

                if (openError != null)
                {
                    _logger?.LogError(MODULE_ID, "LVAR-E001", "Failed to initialize L:Var bridge", openError);
                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge.EnsureOpen FAILED: {openError.GetType().Name}: {openError.Message}");

                    // After a timeout the receive thread may still be assigning _sc, so disposal
                    // is left to it through _pleaseClose; after other failures whatever was partly
                    // opened is disposed here.
                    if (openError is not TimeoutException)
                    {
                        try { _sc?.Dispose(); } catch { }
                        _sc = null;
                    }
                    return false;
                }

                _logger?.LogVerbose(MODULE_ID, "LVAR-002", "L:Var bridge connection established with receive thread");
                return true;
            }
        }

        /// <summary>
        /// Opens a named client and wires it to the module's shared areas: maps both name pairs to
        /// IDs, defines each area as one frame-sized block, registers the frame structs for
        /// marshalling, and subscribes to both response areas. The areas themselves are not created
        /// here. The handlers are attached after the requests; messages are only dispatched when
        /// RxLoop calls ReceiveMessage, after this returns.
        /// </summary>
        private void OpenOnThisThread()
        {
            _sc = new Microsoft.FlightSimulator.SimConnect.SimConnect("HC_LVAR_BRIDGE", IntPtr.Zero, 0, _signal, 0);

            _sc.MapClientDataNameToID(CD_CMD_NAME_A, CLIENT_DATA_ID.CMD_A);
            _sc.MapClientDataNameToID(CD_RSP_NAME_A, CLIENT_DATA_ID.RSP_A);
            _sc.MapClientDataNameToID(CD_CMD_NAME_B, CLIENT_DATA_ID.CMD_B);
            _sc.MapClientDataNameToID(CD_RSP_NAME_B, CLIENT_DATA_ID.RSP_B);

            HcLog.Trace(MODULE_ID, "[BRIDGE] Skipping CreateClientData - WASM owns the channels");
            HcLog.Trace(MODULE_ID, "[BRIDGE] Defining data structures for C# side");

            _sc.AddToClientDataDefinition(DATA_DEFINITION_ID.CMD_DEF_A, 0, (uint)Marshal.SizeOf<CmdFrame>(), 0, 0);
            _sc.AddToClientDataDefinition(DATA_DEFINITION_ID.RSP_DEF_A, 0, (uint)Marshal.SizeOf<RspFrame>(), 0, 0);
            _sc.AddToClientDataDefinition(DATA_DEFINITION_ID.CMD_DEF_B, 0, (uint)Marshal.SizeOf<CmdFrame>(), 0, 0);
            _sc.AddToClientDataDefinition(DATA_DEFINITION_ID.RSP_DEF_B, 0, (uint)Marshal.SizeOf<RspFrame>(), 0, 0);

            _sc.RegisterDataDefineStruct<CmdFrame>(DATA_DEFINITION_ID.CMD_DEF_A);
            _sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, RspFrame>(DATA_DEFINITION_ID.RSP_DEF_A);
            _sc.RegisterDataDefineStruct<CmdFrame>(DATA_DEFINITION_ID.CMD_DEF_B);
            _sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, RspFrame>(DATA_DEFINITION_ID.RSP_DEF_B);

            HcLog.Trace(MODULE_ID, "[BRIDGE] Data structures defined for C# side");

            // ON_SET with CHANGED delivers a response each time the module writes the area with
            // content different from the last; consecutive responses differ in kind, id or name.
            _sc.RequestClientData(CLIENT_DATA_ID.RSP_A, DATA_REQUEST_ID.RSP_STREAM_A, DATA_DEFINITION_ID.RSP_DEF_A,
                SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _sc.RequestClientData(CLIENT_DATA_ID.RSP_B, DATA_REQUEST_ID.RSP_STREAM_B, DATA_DEFINITION_ID.RSP_DEF_B,
                SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

            // The quit handler only records the quit, and RxLoop acts on it after ReceiveMessage
            // returns.
            _sc.OnRecvClientData += OnRecvClientData;
            // Record QUIT and let RxLoop close the connection itself
            _sc.OnRecvQuit += (_, __) => _quitPending = true;

            HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge opened on receive thread={Environment.CurrentManagedThreadId}");
        }

        /// <summary>
        /// Blocks on _signal, then runs one ReceiveMessage, which dispatches to OnRecvClientData
        /// and the quit handler. It exits on a close request or dispose, a failed wait, a quit, an
        /// SEH failure, ObjectDisposedException, or a pipe-disconnected or E_FAIL HRESULT; every
        /// exit but the first two also calls CloseForReconnect so the next call reopens. Other
        /// exceptions are logged and the loop keeps waiting.
        /// </summary>
        private void RxLoop()
        {
            _logger?.LogVerbose(MODULE_ID, "LVAR-003", "L:Var bridge receive thread started");

            while (true)
            {
                try
                {
                    // Wait for signal from SimConnect
                    _signal.WaitOne();
                }
                catch
                {
                    // Wait handle error - exit loop
                    break;
                }

                if (_pleaseClose || _disposed) break;

                Microsoft.FlightSimulator.SimConnect.SimConnect? scCopy;
                lock (_sync) { scCopy = _sc; }
                // With no connection the loop goes back to waiting instead of exiting.
                if (scCopy is null) continue;

                try
                {
                    scCopy.ReceiveMessage();

                    // The sim is going away: close so the next operation reconnects
                    if (_quitPending)
                    {
                        _quitPending = false;
                        _logger?.LogVerbose(MODULE_ID, "LVAR-307",
                            "QUIT received - closing L:Var bridge so it can reconnect");
                        // After closing, the break ends this thread; the next operation opens a
                        // new connection on a new thread.
                        CloseForReconnect();
                        break;
                    }
                }
                catch (System.Runtime.InteropServices.SEHException sehEx)
                {
                    // SEH exception from native code - often means connection died or pipe broken
                    // This can happen when SimConnect loses connection to the sim
                    _logger?.LogError(MODULE_ID, "LVAR-E302",
                        $"SEH exception in L:Var bridge receive loop: 0x{sehEx.ErrorCode:X}", sehEx);

                    // Close and reset connection to allow clean reconnection
                    CloseForReconnect();
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // Already disposed
                    _logger?.LogVerbose(MODULE_ID, "LVAR-303", "L:Var bridge disposed during receive");
                    CloseForReconnect();
                    break;
                }
                catch (Exception receiveEx)
                {
                    // Check for common connection-lost errors
                    int hr = receiveEx.HResult;

                    // 0xC00000B0 = pipe disconnected, 0x80004005 = E_FAIL
                    if (hr == unchecked((int)0xC00000B0) || hr == -2147467259)
                    {
                        _logger?.LogWarning(MODULE_ID, "LVAR-W303",
                            $"L:Var bridge pipe disconnected (HRESULT: 0x{hr:X}), closing bridge for reconnect");
                        CloseForReconnect();
                        break;
                    }
                    else
                    {
                        // Any other receive error is logged and the loop keeps using the same
                        // connection.
                        _logger?.LogWarning(MODULE_ID, "LVAR-W302",
                            $"Error in L:Var bridge receive loop: {receiveEx.Message}", receiveEx);
                    }
                }
            }

            _logger?.LogVerbose(MODULE_ID, "LVAR-004", "L:Var bridge receive thread stopped");
        }

        /// <summary>
        /// Closes the bridge so the next operation reopens it on a fresh connection.
        /// </summary>
        private void CloseForReconnect()
        {
            // Held under _sync so EnsureOpen cannot open a new connection between the dispose and
            // the table clear. Lists and GETs are canceled, acks set to false, buckets dropped and
            // ids restart at 1.
            lock (_sync)
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-005", "Closing L:Var bridge for reconnect");

                try { _sc?.Dispose(); }
                catch { }
                _sc = null;
                _quitPending = false;

                // Fail in-flight work so callers observe it promptly
                foreach (var kvp in _pendingLists) kvp.Value.TrySetCanceled();
                foreach (var kvp in _pendingGet) kvp.Value.TrySetCanceled();
                foreach (var kvp in _pendingAck) kvp.Value.TrySetResult(false);
                _pendingLists.Clear();
                _pendingGet.Clear();
                _pendingAck.Clear();
                _listBuckets.Clear();
                _corr = 1;

                _logger?.LogVerbose(MODULE_ID, "LVAR-006", "L:Var bridge closed, will reconnect on next operation");
            }
        }

        /// <summary>
        /// Runs on the receive thread for each client-data message. Any RspFrame counts as a sign
        /// of life through NoteModuleResponded, even one whose id nothing waits for. Each kind
        /// completes a waiter only in its own table, and a response whose id is no longer pending,
        /// such as one after its timeout, is ignored. Exceptions are logged and swallowed so one
        /// bad frame does not end RxLoop.
        /// </summary>
        private void OnRecvClientData(Microsoft.FlightSimulator.SimConnect.SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
        {
            try
            {
                // Only the two response streams are handled.
                switch ((DATA_REQUEST_ID)data.dwRequestID)
                {
                    case DATA_REQUEST_ID.RSP_STREAM_A:
                    case DATA_REQUEST_ID.RSP_STREAM_B:
                        break;
                    default:
                        return;
                }

                // Only the first element is used; anything that is not an RspFrame is logged, when
                // present, and dropped.
                object? payload = data.dwData?.Length > 0 ? data.dwData[0] : null;
                if (payload is not RspFrame rsp)
                {
                    if (data.dwData?.Length > 0)
                        _logger?.LogWarning(MODULE_ID, "LVAR-W500",
                            $"L:Var response data type mismatch - got {data.dwData[0]?.GetType().Name ?? "null"}");
                    return;
                }

                NoteModuleResponded();

                switch (rsp.Kind)
                {
                    case RspKind.LIST_START:
                        // A LIST_START for a pending list gives it a fresh bucket, discarding
                        // items gathered under that id before it.
                        if (_pendingLists.ContainsKey(rsp.CorrelationId))
                            _listBuckets[rsp.CorrelationId] = new List<string>();
                        _logger?.LogVerbose(MODULE_ID, "LVAR-500", $"L:Var list started (corr: {rsp.CorrelationId})");
                        break;
                    case RspKind.LIST_ITEM:
                        // Items with no bucket or a blank name are skipped; names are trimmed.
                        if (_listBuckets.TryGetValue(rsp.CorrelationId, out var bucket) && !string.IsNullOrWhiteSpace(rsp.Name))
                            bucket.Add(rsp.Name.Trim());
                        break;
                    case RspKind.LIST_END:
                        // TryRemove lets just one completer take the list; if the timeout already
                        // removed it, the collected items are dropped.
                        if (_pendingLists.TryRemove(rsp.CorrelationId, out var tcsL))
                        {
                            _listBuckets.TryGetValue(rsp.CorrelationId, out var list);
                            _logger?.LogVerbose(MODULE_ID, "LVAR-501", $"L:Var list completed: {list?.Count ?? 0} items");
                            tcsL.TrySetResult(list ?? new List<string>());
                            _listBuckets.TryRemove(rsp.CorrelationId, out _);
                        }
                        break;
                    case RspKind.GET_VALUE:
                        // A GET_VALUE or ACK only completes a waiter of its own kind; one whose id
                        // is pending in another table is ignored.
                        if (_pendingGet.TryRemove(rsp.CorrelationId, out var tcsG))
                        {
                            _logger?.LogVerbose(MODULE_ID, "LVAR-502", $"L:Var value received: {rsp.Value}");
                            tcsG.TrySetResult(rsp.Value);
                        }
                        break;
                    case RspKind.ACK:
                        if (_pendingAck.TryRemove(rsp.CorrelationId, out var tcsA))
                        {
                            _logger?.LogVerbose(MODULE_ID, "LVAR-503", "L:Var operation acknowledged");
                            HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge ACK corr={rsp.CorrelationId}");
                            tcsA.TrySetResult(true);
                        }
                        break;
                    // The module could not find or run what was asked. Fail the waiting call at once
                    // instead of letting it sit until its own timeout.
                    case RspKind.ERROR:
                        {
                            var errText = string.IsNullOrWhiteSpace(rsp.Name) ? "Bridge error" : rsp.Name;
                            HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge ERROR corr={rsp.CorrelationId}: {errText}");
                            LogBridgeErrorThrottled(errText);

                            // A module that does not know the opcode is older than this build
                            if (IsUnknownOpcodeError(errText))
                                NotifyStaleWasmOnce();

                            // One exception object serves whichever of the three tables holds the
                            // id, while an ack wait gets false, keeping ack calls free of
                            // exceptions.
                            var failure = new System.InvalidOperationException(errText);

                            if (_pendingGet.TryRemove(rsp.CorrelationId, out var tcsErrG))
                                tcsErrG.TrySetException(failure);

                            if (_pendingAck.TryRemove(rsp.CorrelationId, out var tcsErrA))
                                tcsErrA.TrySetResult(false);

                            if (_pendingLists.TryRemove(rsp.CorrelationId, out var tcsErrL))
                                tcsErrL.TrySetException(failure);
                            _listBuckets.TryRemove(rsp.CorrelationId, out _);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E501", "Error processing L:Var bridge response", ex);
            }
        }

        // Keyed on the wording the module uses, e.g. "WASM Error: unknown op (rpn)"
        private static bool IsUnknownOpcodeError(string errorText) =>
            !string.IsNullOrWhiteSpace(errorText) &&
            errorText.IndexOf("unknown op", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Logs a repeating bridge error once per interval. Later occurrences are counted.
        /// </summary>
        private static void LogBridgeErrorThrottled(string errorText)
        {
            // Example: text X at 0 s is logged plainly; four more copies before 30 s only raise
            // Suppressed to 4; the copy at 31 s is logged with "4 identical errors suppressed" and
            // starts a new window.
            bool first;
            int suppressed = 0;

            lock (_errLogGate)
            {
                // A bounded set, because WASM error text can carry a per-call id and never repeat
                if (_errLogState.Count > 64) _errLogState.Clear();

                var now = DateTime.UtcNow;
                if (!_errLogState.TryGetValue(errorText, out var recorded))
                    first = true;
                else
                    first = now - recorded.First >= BridgeErrorLogInterval;

                if (first)
                {
                    suppressed = _errLogState.TryGetValue(errorText, out var r) ? r.Suppressed : 0;
                    _errLogState[errorText] = (now, 0);
                }
                else
                {
                    _errLogState[errorText] = (recorded.First, recorded.Suppressed + 1);
                }
            }

            // Logging happens outside the lock so a slow log write does not hold up other threads
            // reporting errors.
            if (!first) return;

            _logger?.LogError(MODULE_ID, "LVAR-E500",
                suppressed > 0
                    ? $"L:Var bridge error: {errorText} ({suppressed} identical errors suppressed since last entry)"
                    : $"L:Var bridge error: {errorText}");
        }

        /// <summary>
        /// Reinstalls the module into every configured Community folder and reports what happened.
        /// </summary>
        private static string ReinstallBridgesNow()
        {
            // Builds one line per configured sim: folder not on disk, reinstalled, not found after
            // installing, or copy failed. If nothing was configured, the caller gets guidance to
            // set the path instead, and if reading the settings throws, a single failure line.
            var reinstalled = new List<string>();
            try
            {
                var paths = SettingsCache.Instance.GetSimPaths();
                var targets = new (string path, BridgeInstaller.SimVersion ver, string label)[]
                {
                    (paths?.Msfs2020Community ?? "", BridgeInstaller.SimVersion.MSFS2020, "MSFS 2020"),
                    (paths?.Msfs2024Community ?? "", BridgeInstaller.SimVersion.MSFS2024, "MSFS 2024"),
                };

                foreach (var (community, ver, label) in targets)
                {
                    // A blank path means that sim is not configured and adds no line.
                    if (string.IsNullOrWhiteSpace(community)) continue;
                    if (!System.IO.Directory.Exists(community))
                    {
                        reinstalled.Add($"{label}: Community folder not found on disk.");
                        continue;
                    }
                    try
                    {
                        BridgeInstaller.InstallOrUpdate(community, ver);
                        // IsInstalled is checked after installing, so a copy that did not land is
                        // reported as such.
                        reinstalled.Add(BridgeInstaller.IsInstalled(community, ver)
                            ? $"{label}: module reinstalled."
                            : $"{label}: the module did not appear in the Community folder.");
                    }
                    catch (Exception ex2)
                    {
                        reinstalled.Add($"{label}: could not be replaced ({ex2.Message}).");
                    }
                }
            }
            catch (Exception ex)
            {
                return $"The reinstall could not run: {ex.Message}";
            }

            if (reinstalled.Count == 0)
                return "No MSFS Community folder is set in HangarControl. Open Settings, set the MSFS path and save, which also deploys the module.";

            _logger?.LogVerbose(MODULE_ID, "LVAR-503B", $"Stale module reinstall: {string.Join(" | ", reinstalled)}");
            return string.Join("\n", reinstalled);
        }

        /// <summary>
        /// The in-sim module rejected an opcode: it is older than this build. Said once per session.
        /// </summary>
        private static void NotifyStaleWasmOnce()
        {
            // Exchange to 1 lets only the first caller through for the life of the process; the
            // log entry is written even when there is no dispatcher to show the dialog.
            if (Interlocked.Exchange(ref _staleWasmNotified, 1) != 0)
                return;

            _logger?.LogError(MODULE_ID, "LVAR-E502",
                "In-sim WASM module rejected a HangarControl opcode. The deployed module is older than this build of HangarControl. " +
                "L:Var, H:Event and B:Event commands will keep failing until MSFS is restarted with the current module in the Community folder.");

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            // Posted with BeginInvoke because this runs on the receive thread inside
            // OnRecvClientData, which a modal dialog must not block.
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var main = Application.Current?.MainWindow;
                    // The main window is used as owner only once it is loaded; otherwise the box
                    // has no owner.
                    var owner = main?.IsLoaded == true ? main : null;

                    var answer = CustomMessageBox.Show(owner,
                        "The HangarControl module running inside MSFS is out of date, so the sim is rejecting cockpit commands. " +
                        "Switches, knobs and LEDs that rely on it will not work this session.\n\n" +
                        "MSFS only loads this module when the sim starts, so an update installed while MSFS was already running " +
                        "does not take effect until you restart the sim.\n\n" +
                        "Reinstall the module now?\n\n" +
                        "The files are replaced on disk and MSFS picks them up the next time it starts. " +
                        "Close MSFS first: while the sim is running it holds the old module open and the copy will fail.",
                        "Sim Module Out Of Date", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Anything but Yes leaves the files as they are.
                    if (answer != MessageBoxResult.Yes)
                        return;

                    // ReinstallBridgesNow runs on the UI thread here, and its report becomes the
                    // body of the second box.
                    CustomMessageBox.Show(owner,
                        ReinstallBridgesNow() + "\n\nStart MSFS again to load the current module.",
                        "Module Reinstall", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[HcLVarBridge] Stale WASM notice failed: {ex.Message}");
                }
            }));
        }

        /// <summary>
        /// A command timed out. Enough of them while the module has never answered, with an
        /// aircraft loaded, bring up the "module not responding" notice.
        /// </summary>
        private static void NoteCommandTimeout()
        {
            // Timeouts after the module has answered, or after the notice has been shown, do not
            // count.
            if (ModuleHasEverResponded)
                return;
            if (Volatile.Read(ref _silentModuleNotified) != 0)
                return;

            string? aircraftTitle = null;
            try { aircraftTitle = SimConnectService.Instance.LastIdentity?.Title; }
            catch { }
            // With no aircraft title from the main connection, the timeout is not counted at all.
            if (string.IsNullOrWhiteSpace(aircraftTitle))
                return;

            // Example: timeouts at 0 s, 1 s and 2 s; the first stores its time, the second is
            // below three, the third comes only 2 s after the first, so nothing shows; a fourth at
            // 6 s is past the 5 s span and brings up the notice.
            long now = Stopwatch.GetTimestamp();
            int count = Interlocked.Increment(ref _silentTimeouts);
            if (count == 1)
            {
                Interlocked.Exchange(ref _firstSilentTimeoutTicks, now);
                return;
            }
            if (count < SilentTimeoutsBeforeNotice)
                return;
            if (now - Interlocked.Read(ref _firstSilentTimeoutTicks) < SilentNoticeMinSpanTicks)
                return;

            NotifySilentModuleOnce();
        }

        /// <summary>
        /// The sim version running right now, from its process. Null when neither or both are running.
        /// </summary>
        private static BridgeInstaller.SimVersion? RunningMsfsVersion()
        {
            bool running2024 = false;
            bool running2020 = false;
            try
            {
                // Each Process object is disposed as it is counted; a failure listing processes
                // gives null.
                foreach (var process in Process.GetProcessesByName("FlightSimulator2024"))
                {
                    running2024 = true;
                    process.Dispose();
                }
                foreach (var process in Process.GetProcessesByName("FlightSimulator"))
                {
                    running2020 = true;
                    process.Dispose();
                }
            }
            catch
            {
                return null;
            }

            // Both running or neither: the sim cannot be told apart, so null.
            if (running2024 == running2020)
                return null;

            return running2024 ? BridgeInstaller.SimVersion.MSFS2024 : BridgeInstaller.SimVersion.MSFS2020;
        }

        /// <summary>
        /// Compares two folders after GetFullPath, ignoring case and trailing separators, e.g.
        /// "C:\X\Community\" equals "c:\x\community"; a path that cannot be resolved compares
        /// unequal.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(
                    System.IO.Path.GetFullPath(a).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                    System.IO.Path.GetFullPath(b).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the folder the module was installed to with the Community folder the sim actually uses.
        /// </summary>
        private static SilentDiagnosis CompareWithSim(string mine, BridgeInstaller.SimVersion v, string label)
        {
            // Asks MsfsPathDetector where this sim version reads add-ons from. Found and equal to
            // the install folder: installed but not loaded, confirmed. Found and different: wrong
            // folder, with the real one reported. Not found: the path alone decides, wrong folder
            // if it does not look like a packages folder, else installed-not-loaded without
            // confirmation. Detection errors count as not found.
            string? simFolder = null;
            try
            {
                simFolder = v == BridgeInstaller.SimVersion.MSFS2024
                    ? MsfsPathDetector.DetectMsfs2024Community()
                    : MsfsPathDetector.DetectMsfs2020Community();
            }
            catch { }

            if (!string.IsNullOrWhiteSpace(simFolder) && System.IO.Directory.Exists(simFolder))
            {
                if (CommunityPathDrift.SamePath(simFolder, mine))
                    return new SilentDiagnosis(SilentModuleCause.InstalledNotLoaded, mine, label, "", true, v);

                // For 2024 only, two Community-named folders (Community or Community2024) under
                // the same parent also count as a confirmed match, e.g. X\Community and
                // X\Community2024.
                if (v == BridgeInstaller.SimVersion.MSFS2024 && IsCommunityFolderName(simFolder) && IsCommunityFolderName(mine))
                {
                    string simParent = System.IO.Path.GetDirectoryName(simFolder.TrimEnd('\\', '/')) ?? "";
                    string mineParent = System.IO.Path.GetDirectoryName(mine.TrimEnd('\\', '/')) ?? "";
                    if (SamePath(simParent, mineParent))
                        return new SilentDiagnosis(SilentModuleCause.InstalledNotLoaded, mine, label, "", true, v);
                }

                return new SilentDiagnosis(SilentModuleCause.WrongFolder, mine, label, simFolder, false, v);
            }

            if (!MsfsPathDetector.LooksLikePackagesFolder(mine))
                return new SilentDiagnosis(SilentModuleCause.WrongFolder, mine, label, "", false, v);

            return new SilentDiagnosis(SilentModuleCause.InstalledNotLoaded, mine, label, "", false, v);
        }

        private static bool IsCommunityFolderName(string path)
        {
            // Trailing slashes are cut first, so "...\Community\" still gives "Community".
            string name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
            return string.Equals(name, "Community", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Community2024", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works out why the module is not answering, so the notice can say what to do.
        /// </summary>
        private static SilentDiagnosis DiagnoseSilentModule()
        {
            // With exactly one sim running, its configured path is checked for unset, not
            // installed and incomplete, then compared with the sim's own folder. Otherwise any
            // installed copy is used, 2024 first, where an incomplete install wins over the folder
            // comparison. With no install, nothing configured gives NoPathSet, else Missing at the
            // 2024 path when set. Any exception gives Unknown.
            try
            {
                var paths = SettingsCache.Instance.GetSimPaths();
                string path2020 = paths?.Msfs2020Community ?? "";
                string path2024 = paths?.Msfs2024Community ?? "";

                var running = RunningMsfsVersion();
                if (running.HasValue)
                {
                    var ver = running.Value;
                    bool is2024 = ver == BridgeInstaller.SimVersion.MSFS2024;
                    string mine = is2024 ? path2024 : path2020;
                    string label = is2024 ? "MSFS 2024" : "MSFS 2020";

                    if (string.IsNullOrWhiteSpace(mine))
                        return new SilentDiagnosis(SilentModuleCause.NoPathSet, "", label, "", false, ver);
                    if (!BridgeInstaller.IsInstalled(mine, ver))
                        return new SilentDiagnosis(SilentModuleCause.Missing, mine, label, "", false, ver);
                    if (BridgeInstaller.IsMissingPackageFiles(mine, ver))
                        return new SilentDiagnosis(SilentModuleCause.Incomplete, mine, label, "", false, ver);

                    return CompareWithSim(mine, ver, label);
                }

                // No single running sim: each configured folder is checked for an installed copy.
                bool installed2024 = !string.IsNullOrWhiteSpace(path2024) && BridgeInstaller.IsInstalled(path2024, BridgeInstaller.SimVersion.MSFS2024);
                bool installed2020 = !string.IsNullOrWhiteSpace(path2020) && BridgeInstaller.IsInstalled(path2020, BridgeInstaller.SimVersion.MSFS2020);

                if (installed2024 || installed2020)
                {
                    if (installed2024 && BridgeInstaller.IsMissingPackageFiles(path2024, BridgeInstaller.SimVersion.MSFS2024))
                        return new SilentDiagnosis(SilentModuleCause.Incomplete, path2024, "", "", false, null);
                    if (installed2020 && BridgeInstaller.IsMissingPackageFiles(path2020, BridgeInstaller.SimVersion.MSFS2020))
                        return new SilentDiagnosis(SilentModuleCause.Incomplete, path2020, "", "", false, null);

                    // The label is blanked because no running sim confirmed which version applies,
                    // so the dialog says "MSFS".
                    var ver = installed2024 ? BridgeInstaller.SimVersion.MSFS2024 : BridgeInstaller.SimVersion.MSFS2020;
                    return CompareWithSim(installed2024 ? path2024 : path2020, ver, installed2024 ? "MSFS 2024" : "MSFS 2020")
                        with { SimLabel = "" };
                }

                if (string.IsNullOrWhiteSpace(path2020) && string.IsNullOrWhiteSpace(path2024))
                    return new SilentDiagnosis(SilentModuleCause.NoPathSet, "", "", "", false, null);

                // A path is set but nothing is installed: Missing, reported at the 2024 path if
                // set, else the 2020 one.
                return new SilentDiagnosis(SilentModuleCause.Missing,
                    !string.IsNullOrWhiteSpace(path2024) ? path2024 : path2020, "", "", false, null);
            }
            catch
            {
                return new SilentDiagnosis(SilentModuleCause.Unknown, "", "", "", false, null);
            }
        }

        private static void NotifySilentModuleOnce()
        {
            // Once per session. Diagnosis and logging run on the thread whose timeout tripped the
            // notice; only the dialog is posted to the UI thread.
            if (Interlocked.Exchange(ref _silentModuleNotified, 1) != 0)
                return;

            var diag = DiagnoseSilentModule();
            LogSilentDiagnosis(diag, $"{Volatile.Read(ref _silentTimeouts)} timed out");
            LogBridgeInstallStateOnce("commands time out and the in sim module never answered");

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            dispatcher.BeginInvoke(new Action(() =>
            {
                var main = Application.Current?.MainWindow;
                ShowSilentModuleDialog(diag, main?.IsLoaded == true ? main : null,
                    "Switches and knobs that use L:Vars, H: events or B: events are not working because the small HangarControl module inside MSFS is not answering. " +
                    "Bindings that use regular sim events are not affected.\n\n",
                    "");
            }));
        }

        /// <summary>
        /// Shows the same notice on demand: it diagnoses afresh on each call, has no once-only
        /// gate, and creates the dialog on the calling thread, which for WPF windows has to be the
        /// UI thread.
        /// </summary>
        public static void ShowSilentModuleNotice(Window? owner, string intro, string tail)
        {
            var diag = DiagnoseSilentModule();
            LogSilentDiagnosis(diag, "shown from a window");
            ShowSilentModuleDialog(diag, owner, intro, tail);
        }

        private static void LogSilentDiagnosis(SilentDiagnosis d, string context)
        {
            // Only non-empty parts are added, e.g. "Diagnosis: WrongFolder for MSFS 2024 (D:\A),
            // MSFS reads from D:\B".
            _logger?.LogWarning(MODULE_ID, "LVAR-W110",
                $"The in sim HangarControl module has not answered any command this session " +
                $"({context}). Diagnosis: {d.Cause}" +
                (string.IsNullOrEmpty(d.SimLabel) ? "" : " for " + d.SimLabel) +
                (string.IsNullOrEmpty(d.Where) ? "" : " (" + d.Where + ")") +
                (string.IsNullOrEmpty(d.RealFolder) ? "" : ", MSFS reads from " + d.RealFolder) +
                (d.Cause == SilentModuleCause.InstalledNotLoaded && !d.RealConfirmed ? ", sim config could not confirm the folder" : "") +
                ". L:Var, H: and B: bindings cannot work until it answers.");
        }

        /// <summary>
        /// Shows one dialog chosen by the cause, with the cause-specific text placed between intro
        /// and tail. Missing and Incomplete offer a reinstall and then show ReinstallBridgesNow's
        /// report; WrongFolder offers to switch to the live folder when CommunityPathDrift finds
        /// one and otherwise explains the manual steps; the other causes only inform. Any failure
        /// is traced and swallowed.
        /// </summary>
        private static void ShowSilentModuleDialog(SilentDiagnosis diag, Window? ownerOrNull, string intro, string tail)
        {
            const string title = "MSFS Module Not Responding";
            const string restart = "MSFS only loads this module while it is starting up, so after this you need to exit MSFS completely (all the way to the desktop) and start it again.";

            try
            {
                string where = diag.Where;
                string sim = string.IsNullOrEmpty(diag.SimLabel) ? "MSFS" : diag.SimLabel;
                string realFolder = diag.RealFolder;

                switch (diag.Cause)
                {
                    case SilentModuleCause.Missing:
                        if (CustomMessageBox.Show(ownerOrNull,
                                intro + "The module is not in your " + sim + " Community folder:\n\n" + where +
                                "\n\nResetting or reinstalling MSFS, or clearing out the Community folder, all remove it.\n\nInstall it now?\n\n" +
                                restart + tail,
                                title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            return;
                        CustomMessageBox.Show(ownerOrNull, ReinstallBridgesNow() + "\n\nNow restart MSFS to load it.",
                            "Module Install", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;

                    case SilentModuleCause.Incomplete:
                        {
                            // Foreign entries are looked up under both sim layouts and merged
                            // without duplicates, since Version can be null on the incomplete
                            // paths.
                            var foreign = BridgeInstaller.ForeignPackageEntries(where, BridgeInstaller.SimVersion.MSFS2024)
                                .Concat(BridgeInstaller.ForeignPackageEntries(where, BridgeInstaller.SimVersion.MSFS2020))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
                            string foreignNote = foreign.Count == 0
                                ? ""
                                : "There is also something inside the module's folder that belongs to another mod:\n\n" +
                                  string.Join("\n", foreign) +
                                  "\n\nMove it out into the Community folder itself, next to the HangarControl folder, or that mod will not load either.\n\n";

                            if (CustomMessageBox.Show(ownerOrNull,
                                    intro + "The module is in your Community folder but some of its files are missing, so MSFS skips it:\n\n" + where +
                                    "\n\n" + foreignNote + "Reinstall it now?\n\n" + restart + tail,
                                    title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                                return;
                            CustomMessageBox.Show(ownerOrNull, ReinstallBridgesNow() + "\n\nNow restart MSFS to load it.",
                                "Module Install", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }

                    case SilentModuleCause.WrongFolder:
                        {
                            // A drift is only looked up when a real folder was found and the
                            // version is known; otherwise the manual instructions below are shown.
                            var drift = string.IsNullOrEmpty(realFolder) || !diag.Version.HasValue
                                ? null
                                : CommunityPathDrift.Find(diag.Version.Value);

                            if (drift != null)
                            {
                                if (CustomMessageBox.Show(ownerOrNull,
                                        intro + "The module is here:\n\n" + where + "\n\nBut " + sim + " loads its add-ons from here:\n\n" + drift.Live +
                                        "\n\nSwitch HangarControl to that folder and install the module there?\n\n" + restart + tail,
                                        title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                                    return;
                                CustomMessageBox.Show(ownerOrNull, CommunityPathDrift.Apply(drift) + "\n\nNow restart MSFS to load it.",
                                    "MSFS Community Folder", MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }

                            CustomMessageBox.Show(ownerOrNull,
                                intro + "The module was put here:\n\n" + where + "\n\n" +
                                (string.IsNullOrEmpty(realFolder)
                                    ? "That does not look like the Community folder " + sim + " actually loads from (a real one sits next to an Official folder). "
                                    : "But " + sim + " loads its add-ons from here:\n\n" + realFolder + "\n\n") +
                                "Open Settings, go to the MSFS section, press Auto-Detect for " + sim + ", check the path it fills in and press Save.\n\n" +
                                restart + tail,
                                title, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                    case SilentModuleCause.InstalledNotLoaded:
                        // RealConfirmed picks between the "right folder, restart the sim" wording
                        // and the "could not confirm the folder" wording.
                        CustomMessageBox.Show(ownerOrNull,
                            intro +
                            (diag.RealConfirmed
                                ? "The module is installed in your " + sim + " Community folder, and it is the folder " + sim + " is set to load add-ons from:\n\n" + where +
                                  "\n\nIf it arrived after MSFS was already running, MSFS has not loaded it yet. " + restart +
                                  "\n\nIf it still does not answer after a full restart, antivirus or a Community folder cleanup tool may be removing or blocking it."
                                : "The module is installed here:\n\n" + where +
                                  "\n\nHangarControl could not read which folder " + sim + " loads its add-ons from, so it cannot confirm this is the right one. " +
                                  "Check where MSFS keeps its add-ons in its own settings. If it is a different folder, open Settings in HangarControl, go to the MSFS section, set that folder and press Save.\n\n" +
                                  "If it is the same folder: " + restart) +
                            tail,
                            title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;

                    case SilentModuleCause.NoPathSet:
                        CustomMessageBox.Show(ownerOrNull,
                            intro + "HangarControl does not know where your " + sim + " Community folder is yet, so the module was never installed for it. " +
                            "Open Settings, go to the MSFS section, press Auto-Detect for " + sim + " and press Save, which installs it.\n\n" +
                            restart + tail,
                            title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;

                    default:
                        CustomMessageBox.Show(ownerOrNull,
                            intro + "Open Settings, go to the MSFS section, check the Community folder path and press Save to reinstall the module.\n\n" +
                            restart + tail,
                            title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[HcLVarBridge] Silent module notice failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps a name below NAME_MAX so the fixed 120-byte field keeps room for its terminating
        /// zero: 119 characters pass unchanged, while 120 or 150 are cut to 119. Null or empty
        /// gives an empty string.
        /// </summary>
        private static string LimitName(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            return s.Length < NAME_MAX ? s : s.Substring(0, NAME_MAX - 1);
        }

        /// <summary>
        /// For a namespaced L:Var such as "L:XMLVAR:Name" returns the name without the "L:" prefix;
        /// null for plain names and for typed prefixes like "A:".
        /// </summary>
        private static string? NamespacedLVarBare(string lvarName)
        {
            if (string.IsNullOrWhiteSpace(lvarName))
                return null;

            // Traces: "L:XMLVAR:Foo" gives "XMLVAR:Foo"; "L:Foo" and "Foo" give null (no colon);
            // "A:Foo" and "L:A:Foo" give null, a single letter before the first colon being a
            // typed prefix; "MyNs:Foo" gives "MyNs:Foo".
            string trimmed = lvarName.Trim();
            string bare = trimmed.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? trimmed.Substring(2) : trimmed;
            int colon = bare.IndexOf(':');
            if (colon < 0)
                return null;
            if (colon == 1 && char.IsLetter(bare[0]))
                return null;
            return bare;
        }

        /// <summary>
        /// Writes one frame to both command areas, serialized across all instances by _sendGate and
        /// spaced at least 1/60 s apart. A GET sleeps in 1 ms steps while any write is waiting, for
        /// up to 250 ms after it arrived, then goes regardless. A write not sent within 2 s of
        /// arriving is dropped and its ack wait set to false. If the connection vanished after
        /// EnsureOpen, the caller's waiter is failed here. Send exceptions are logged and rethrown
        /// to the public method.
        /// </summary>
        private void Send(in CmdFrame cmd, bool paced = true)
        {
            // Reads are not counted as waiting writes and are never dropped as stale
            bool bypassPacing = cmd.OpCode == Op.GET;
            long enqueueTicks = Stopwatch.GetTimestamp();
            if (!bypassPacing)
                Interlocked.Increment(ref _commandsWaiting);
            try
            {
                // A read gives queued writes up to ReadYieldMaxMs to go first
                long tGate = enqueueTicks + (Stopwatch.Frequency * ReadYieldMaxMs / 1000);
                while (true)
                {
                    if (bypassPacing)
                    {
                        if (Volatile.Read(ref _commandsWaiting) > 0 && Stopwatch.GetTimestamp() < tGate)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                    }
                    lock (_sendGate)
                    {
                        // Re-check inside the lock so a writer that arrives between the outer
                        // spin loop and the gate acquisition still gets its turn: the GET
                        // re-yields instead of sending ahead of it.
                        if (bypassPacing && Volatile.Read(ref _commandsWaiting) > 0 && Stopwatch.GetTimestamp() < tGate)
                            continue;
                        // A write that waited too long is dropped rather than sent late
                        if (!bypassPacing && Stopwatch.GetTimestamp() - enqueueTicks > StaleCommandTicks)
                        {
                            LogStaleDrop(cmd.OpCode);

                            // Fail the waiting call at once instead of leaving it to its timeout
                            if (_pendingAck.TryRemove(cmd.CorrelationId, out var staleAck))
                                staleAck.TrySetResult(false);
                            return;
                        }
                        // Keep a minimum gap between sends
                        if (_lastSendTicks > 0)
                        {
                            // Example: the last send 5 ms ago leaves about 11.7 ms of the 16.7 ms
                            // gap, which rounds up to a 12 ms sleep. The sleep holds _sendGate, so
                            // about 120 queued writes can use up the 2 s stale limit.
                            long _waitTicks = SendMinPeriodTicks - (Stopwatch.GetTimestamp() - _lastSendTicks);
                            if (_waitTicks > 0)
                            {
                                int _sleepMs = (int)Math.Ceiling(_waitTicks * 1000.0 / Stopwatch.Frequency);
                                if (_sleepMs > 0) Thread.Sleep(_sleepMs);
                            }
                        }
                        Microsoft.FlightSimulator.SimConnect.SimConnect? sc;
                        lock (_sync) { sc = _sc; }
                        if (sc == null)
                        {
                            // The connection closed after EnsureOpen; fail the waiting call at once
                            if (_pendingAck.TryRemove(cmd.CorrelationId, out var lostAck))
                                lostAck.TrySetResult(false);
                            if (_pendingGet.TryRemove(cmd.CorrelationId, out var lostGet))
                                lostGet.TrySetCanceled();
                            if (_pendingLists.TryRemove(cmd.CorrelationId, out var lostList))
                                lostList.TrySetCanceled();
                            _listBuckets.TryRemove(cmd.CorrelationId, out _);
                            return;
                        }
                        // Both areas get the same frame and correlation id.
                        sc.SetClientData(CLIENT_DATA_ID.CMD_A, DATA_DEFINITION_ID.CMD_DEF_A, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, cmd);
                        sc.SetClientData(CLIENT_DATA_ID.CMD_B, DATA_DEFINITION_ID.CMD_DEF_B, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, cmd);
                        // Stamped after both writes, so the gap is measured from the end of the
                        // previous send.
                        _lastSendTicks = Stopwatch.GetTimestamp();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LVAR-E002", $"Error sending command: {cmd.OpCode}", ex);
                throw;
            }
            finally
            {
                // Released on every exit, drops and exceptions included, so a failed write does
                // not keep GETs yielding.
                if (!bypassPacing)
                    Interlocked.Decrement(ref _commandsWaiting);
            }
        }

        private static void LogStaleDrop(Op op)
        {
            // Same once-per-window CompareExchange claim as KickMainConnection, with a 5 s window.
            long now = Stopwatch.GetTimestamp();
            long last = Interlocked.Read(ref _lastStaleDropLogTicks);
            if (last != 0 && now - last < Stopwatch.Frequency * 5)
                return;
            if (Interlocked.CompareExchange(ref _lastStaleDropLogTicks, now, last) != last)
                return;
            _logger?.LogWarning(MODULE_ID, "LVAR-W310",
                $"A {op} command waited more than {StaleCommandMs / 1000} seconds to reach the sim and was dropped, " +
                $"so it doesn't fire long after it was pressed. The connection to the sim was too busy; more drops in this period are not logged.");
        }

        // Correlation ids skip 0
        private uint NextCorr()
        {
            // Under _sync so concurrent callers never share an id. Example at wrap: with _corr at
            // uint.MaxValue the call returns MaxValue and leaves 0; the next call skips 0, returns
            // 1 and leaves 2.
            lock (_sync)
            {
                uint corr = _corr++;
                if (corr == 0)
                    corr = _corr++;
                return corr;
            }
        }

        /// <summary>
        /// Judges from the name alone whether a B: name is a fire-only event: the "B:" prefix and
        /// everything from the first '|' are removed, then the end is matched case-sensitively
        /// against the suffixes. E.g. "B:Light_Toggle|x" is true, "Light_State" false, "_On" alone
        /// false because the name must be longer than the suffix, and "Light_on" false.
        /// </summary>
        internal static bool IsBEventTriggerName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string bare = name.Trim();
            if (bare.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                bare = bare.Substring(2);

            int pipe = bare.IndexOf('|');
            if (pipe >= 0)
                bare = bare.Substring(0, pipe);
            bare = bare.TrimEnd();

            foreach (string suffix in BEventTriggerSuffixes)
            {
                if (bare.Length > suffix.Length && bare.EndsWith(suffix, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits a B: name into the name to read and the event to fire for a write.
        /// </summary>
        internal static (string, string) BEventReadWrite(string bareName)
        {
            // Traces: "B:Light_Set" gives ("Light", "Light_Set"); "Light" gives ("Light",
            // "Light_Set"); "Light_Toggle" gives "Light_Toggle" twice; a name containing '|', or
            // an empty one, is returned twice unchanged. Null counts as empty.
            string name = (bareName ?? string.Empty).Trim();
            if (name.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(2).Trim();

            if (name.Length == 0 || name.IndexOf('|') >= 0)
                return (name, name);

            if (name.Length > 4 && name.EndsWith("_Set", StringComparison.Ordinal))
                return (name.Substring(0, name.Length - 4), name);

            if (IsBEventTriggerName(name))
                return (name, name);

            return (name, name + "_Set");
        }

        private static void NoteBEventReadSkipped(string name)
        {
            // Once 256 names are stored, new names are no longer logged; the read still returns 0.
            if (_bEventReadsSkipped.Count < 256 && _bEventReadsSkipped.TryAdd(name.Trim(), 0))
            {
                _logger?.LogVerbose(MODULE_ID, "LVAR-W403",
                    "Not reading " + name.Trim() + " as a value: it is a B: event, which can only be fired. Whatever names it as a state or display variable will read 0.");
            }
        }

        /// <summary>
        /// Waits for LIST_END or ERROR. When the timeout fires first the task is canceled, so
        /// awaiting it throws TaskCanceledException, which the list callers retry on, and the
        /// waiter and its partial bucket are removed. Disposing the registration once the wait ends
        /// keeps a later timer tick from running the callback.
        /// </summary>
        private async Task<IReadOnlyList<string>> WaitListAsync(uint corr, TaskCompletionSource<List<string>> tcs, int timeoutMs)
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using (timeout.Token.Register(() =>
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W101",
                    $"L:Var list operation timed out after {timeoutMs}ms" +
                    (ModuleHasEverResponded
                        ? " (module has responded before this session, so it is present but slow)"
                        : " — the WASM module has never responded this session, so it is most likely not installed"));
                if (!ModuleHasEverResponded)
                    LogBridgeInstallStateOnce("an L:Var list timed out and the in sim module never answered");

                tcs.TrySetCanceled();
                _pendingLists.TryRemove(corr, out _);
                _listBuckets.TryRemove(corr, out _);
            }))
            {
                return await tcs.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A timeout cancels the read, removes its waiter, and feeds both silent-module counters:
        /// NoteGetTimeout for the read backoff and NoteCommandTimeout for the notice. While the
        /// backoff is on, the timeout is logged at verbose level only.
        /// </summary>
        private async Task<double> WaitValueAsync(uint corr, TaskCompletionSource<double> tcs, int timeoutMs, string varName)
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using (timeout.Token.Register(() =>
            {
                // While reads are backed off, timeouts are expected and only logged verbosely
                if (SilentGetBackoffActive)
                    _logger?.LogVerbose(MODULE_ID, "LVAR-W201", $"L:Var GET timed out after {timeoutMs}ms: {varName}");
                else
                    _logger?.LogWarning(MODULE_ID, "LVAR-W201", $"L:Var GET timed out after {timeoutMs}ms: {varName}");

                tcs.TrySetCanceled();
                _pendingGet.TryRemove(corr, out _);
                NoteGetTimeout();
                NoteCommandTimeout();
            }))
            {
                return await tcs.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A timeout ends the wait with false rather than throwing, removes the waiter and counts
        /// toward the silent-module notice, but not toward the read backoff.
        /// </summary>
        private async Task<bool> WaitAckAsync(uint corr, TaskCompletionSource<bool> tcs, int timeoutMs, string operation)
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using (timeout.Token.Register(() =>
            {
                _logger?.LogWarning(MODULE_ID, "LVAR-W301", $"L:Var operation timed out after {timeoutMs}ms: {operation}");
                HcLog.Trace(MODULE_ID, $"[VOICE-DBG] Bridge TIMEOUT corr={corr} after {timeoutMs}ms: {operation}");

                tcs.TrySetResult(false);
                _pendingAck.TryRemove(corr, out _);
                NoteCommandTimeout();
            }))
            {
                return await tcs.Task.ConfigureAwait(false);
            }
        }
    }
}
