/*
 * Holds the shared static state of the action executor and a set of helpers: UDP or TCP network
 * sends on the thread pool, a reflection-based fallback sender for sim events, flag operations
 * passed to GlobalInputRuntime, and a full-brake command. The state covers filtered brake values,
 * X-Plane request counters, log-throttle timestamps, and DCS position and held-pair caches. Every
 * field is static, so all callers and threads share it. Most maps are concurrent dictionaries, and
 * locks sit beside the ones that need compound updates. ResolveSimSenderFallback sets or clears
 * s_simFallback, and TryInvoke is the call that delegate makes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Http;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HangarControl;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using Microsoft.FlightSimulator.SimConnect;

namespace HangarControl.Services;

/// <summary>
/// Executes <see cref="ButtonBindingStore.ActionSpec"/> actions for binding triggers.
/// </summary>
public static partial class ActionExecutor
{
    /// <summary>
    /// The logger is read once, when the class is initialized, and every use goes through `?.`, so
    /// a null logger only silences logging.
    /// </summary>
    private static readonly ILogService? _logger = App.Logger;

    private static double _brakeLFiltered01 = 0.0;
    private static double _brakeRFiltered01 = 0.0;
    private static bool _zeroFanoutSent = false;

    private static long _xplaneCommandReqSeq;
    private static long _xplaneDataRefReqSeq;

    // Per axis input key, keyed case-insensitively.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _axisLogAt =
        new(StringComparer.OrdinalIgnoreCase);

    // Minimum period between axis log lines: one second in Stopwatch ticks.
    private static readonly long AxisLogMinPeriodTicks = Stopwatch.Frequency;

    /// <summary>
    /// AsyncLocal gives each async call flow its own depth value, so concurrent chains running on
    /// the thread pool don't see each other's count.
    /// </summary>
    private static readonly AsyncLocal<int> _chainDepth = new();

    /// <summary>
    /// The byte value is ignored, so this works as a concurrent set; unlike most maps here, its
    /// keys are compared case-sensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _loggedOnce = new(StringComparer.Ordinal);

    // Sim data subscriptions already issued, keyed case-insensitively.
    private static readonly ConcurrentDictionary<string, long> _simDataSubscribeTicks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ordinal keys, so keys that differ only in case are tracked apart, unlike the
    /// case-insensitive DCS maps below.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _dcsSkipLogTicks = new(StringComparer.Ordinal);

    // DCS: multi-position index per key
    private static readonly ConcurrentDictionary<string, int> _dcsMultiPosIndex =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _dcsMultiPosLock = new();

    /// <summary>
    /// A plain Dictionary with the default case-sensitive comparer and no built-in thread safety;
    /// _dcsKnobLock is the lock object declared beside it.
    /// </summary>
    private static readonly Dictionary<string, double> _dcsKnobPos = new();
    private static readonly object _dcsKnobLock = new();
    private static string _dcsKnobAircraft = "";

    // DCS held-pair cache, keyed case-insensitively.
    private static readonly ConcurrentDictionary<string, bool> _dcsHeldPairCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The call returns as soon as the task is queued, so the caller never learns whether the send
    /// worked; failures only reach the log.
    /// </summary>
    internal static void SendNetworkMessage(ButtonBindingStore.ActionSpec spec)
    {
        // A blank or whitespace host falls back to loopback; any other host is trimmed before use.
        var host = string.IsNullOrWhiteSpace(spec.NetworkHost) ? "127.0.0.1" : spec.NetworkHost.Trim();
        int port = spec.NetworkPort;
        // Ports outside 1–65535 are rejected before any socket exists: 0 or 70000 logs W910 and
        // sends nothing.
        if (port <= 0 || port > 65535)
        {
            _logger?.LogWarning(MODULE_ID, "ACTEX-W910", $"Send Network action has invalid port: {port}");
            return;
        }

        // Build the datagram up front (it's tiny); the socket work stays off the caller's thread.
        var text = spec.NetworkPayload ?? string.Empty;
        // The CR LF pair is added before encoding, so "PING" becomes 6 bytes on the wire.
        if (spec.NetworkAppendNewline) text += "\r\n";
        var bytes = Encoding.UTF8.GetBytes(text);
        // Any protocol value other than 1, including unset ones, falls through to UDP.
        bool useTcp = spec.NetworkProtocol == 1; // 1 = TCP

        // Fire-and-forget on the thread pool: an unreachable peer can stall the 2 s connect
        // below, which must not block the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                if (useTcp)
                {
                    using var client = new System.Net.Sockets.TcpClient();
                    var connectTask = client.ConnectAsync(host, port);
                    // On timeout the connect task is not cancelled; returning disposes the client
                    // through `using`, which ends the attempt.
                    if (await Task.WhenAny(connectTask, Task.Delay(2000)).ConfigureAwait(false) != connectTask)
                    {
                        _logger?.LogWarning(MODULE_ID, "ACTEX-W911", $"TCP connect timed out: {host}:{port}");
                        return;
                    }
                    // Awaiting the finished task rethrows a refused or failed connect, which the
                    // catch below logs as E910.
                    await connectTask.ConfigureAwait(false); // surface a connect failure (e.g. refused)
                    using var stream = client.GetStream();
                    await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    await stream.FlushAsync().ConfigureAwait(false);
                }
                else
                {
                    using var udp = new System.Net.Sockets.UdpClient();
                    // UDP has no handshake, so the success log only means the datagram was handed
                    // to the socket, not that anyone received it.
                    await udp.SendAsync(bytes, bytes.Length, host, port).ConfigureAwait(false);
                }
                _logger?.LogVerbose(MODULE_ID, "ACTEX-910",
                    $"Sent {(useTcp ? "TCP" : "UDP")} message to {host}:{port} ({bytes.Length} bytes)");
            }
            catch (Exception ex)
            {
                // Every exception is caught inside the task, so none goes unobserved on the
                // discarded Task.
                _logger?.LogError(MODULE_ID, "ACTEX-E910", $"Failed to send network message to {host}:{port}", ex);
            }
        });
    }

    // ── Helpers ─────────────────────────────────────────────────────────────────
    private static void ResolveSimSenderFallback()
    {
        // The scan walks every loaded assembly in enumeration order and takes the first type whose
        // name contains "SimConnect". A public static SendEvent or SendSimEvent on it wins first;
        // failing that, an instance method of the same name on its static Instance value is used.
        try
        {
            _logger?.LogVerbose(MODULE_ID, "ACTEX-700", "Resolving SimConnect sender fallback");
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // GetTypes can throw when an assembly has types that fail to load; the outer catch
                // then ends the whole scan with no fallback.
                foreach (var type in asm.GetTypes())
                {
                    if (!type.Name.Contains("SimConnect", StringComparison.OrdinalIgnoreCase)) continue;
                    var mi = type.GetMethod("SendEvent", BindingFlags.Public | BindingFlags.Static)
                             ?? type.GetMethod("SendSimEvent", BindingFlags.Public | BindingFlags.Static);
                    if (mi is not null)
                    {
                        s_simFallback = (name, val) => TryInvoke(mi, null, name, val);
                        _logger?.LogVerbose(MODULE_ID, "ACTEX-701", $"Resolved static sender: {type.FullName}.{mi.Name}");
                        return;
                    }

                    var pi = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    var instance = pi?.GetValue(null);
                    // A type with no Instance property, or one whose value is null, is skipped and
                    // the scan moves on.
                    if (instance is not null)
                    {
                        var instanceMethod = type.GetMethod("SendEvent", BindingFlags.Public | BindingFlags.Instance)
                                  ?? type.GetMethod("SendSimEvent", BindingFlags.Public | BindingFlags.Instance);
                        if (instanceMethod is not null)
                        {
                            s_simFallback = (name, val) => TryInvoke(instanceMethod, instance, name, val);
                            _logger?.LogVerbose(MODULE_ID, "ACTEX-702", $"Resolved instance sender: {type.FullName}.{instanceMethod.Name}");
                            return;
                        }
                    }
                }
            }
            // Reached only when no type matched, so any delegate set by an earlier call is
            // cleared.
            s_simFallback = null;
            _logger?.LogWarning(MODULE_ID, "ACTEX-W700", "No SimConnect sender fallback found");
        }
        catch (Exception ex)
        {
            _logger?.LogError(MODULE_ID, "ACTEX-E700", "Failed to resolve SimConnect sender fallback", ex);
            HcLog.Trace(MODULE_ID, $"[ActionExecutor] Failed to resolve SimConnect sender fallback: {ex.Message}");
            s_simFallback = null;
        }
    }

    private static void TryInvoke(MethodInfo mi, object? instance, string eventName, double? data)
    {
        try
        {
            var ps = mi.GetParameters();
            // Only (string, int) and (string) signatures are called; a method with any other
            // signature is silently skipped, with no log.
            if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(int))
            {
                // A null data value becomes 0, and the cast truncates toward zero: 0.9 sends 0 and
                // -1.5 sends -1.
                mi.Invoke(mi.IsStatic ? null : instance, new object[] { eventName, (int)(data ?? 0) });
            }
            else if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
            {
                // This overload has no value parameter, so the data argument is dropped.
                mi.Invoke(mi.IsStatic ? null : instance, new object[] { eventName });
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside the target come back wrapped by Invoke and are logged here
            // rather than passed to the caller.
            _logger?.LogError(MODULE_ID, "ACTEX-E701", $"Failed to invoke SimConnect method: {eventName}", ex);
            HcLog.Trace(MODULE_ID, $"[ActionExecutor] Failed to invoke SimConnect method via reflection: {ex.Message}");
        }
    }

    /// <summary>
    /// Execute flag operation action - set, append, remove, or check flags
    /// </summary>
    private static void TryExecuteFlagOperation(ButtonBindingStore.ActionSpec spec)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(spec.FlagName))
            {
                _logger?.LogWarning(MODULE_ID, "ACTEX-W800", "Flag operation requested but no flag name specified");
                return;
            }

            _logger?.LogVerbose(MODULE_ID, "ACTEX-800",
                $"Flag operation: {spec.Kind} on '{spec.FlagName}'");
            HcLog.Trace(MODULE_ID, $"[AE] Flag operation: {spec.Kind} on '{spec.FlagName}'");

            // The action kind is passed through unchanged; GlobalInputRuntime decides what set,
            // append, remove or check does with the flag.
            GlobalInputRuntime.ApplyFlagOperation(spec.Kind, spec.FlagName);
        }
        catch (Exception ex)
        {
            _logger?.LogError(MODULE_ID, "ACTEX-E800",
                $"Error executing flag operation: {spec.FlagName}", ex);
            HcLog.Trace(MODULE_ID, $"[AE] Flag operation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends 16383 to the left, right and combined brake axes.
    /// </summary>
    internal static void ApplyFullBrakes()
    {
        TrySendSimEvent("AXIS_LEFT_BRAKE_SET", 16383);
        TrySendSimEvent("AXIS_RIGHT_BRAKE_SET", 16383);
        TrySendSimEvent("AXIS_BRAKES_SET", 16383);
    }

    private enum AxisGroup
    {
        /// <summary>
        /// None is zero, so default(AxisGroup) and an unset field read as None.
        /// </summary>
        None = 0,
        Centered = 1,
        ThrottleLike = 2,
        BrakePair = 3,
    }
}
