using System.Runtime.CompilerServices;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Diagnostics.Services;

/// <summary>
/// Static facade that every module uses to emit telemetry. Modules call
/// <c>HcLog.Trace(...)</c> / <c>HcLog.Verbose(...)</c> / <c>HcLog.Info(...)</c>
/// (and <c>Warning</c>/<c>Error</c>/<c>Critical</c>), delegating each call to
/// the attached <see cref="ILogService"/>. An unattached facade is a silent no-op.
/// </summary>
public static class HcLog
{
    /// <summary>
    /// volatile so a sink attached on one thread is seen by logging calls on other threads without
    /// a lock; Attach may replace the sink at any time.
    /// </summary>
    private static volatile ILogService? _logger;

    /// <summary>
    /// Wire the facade to a concrete sink.
    /// </summary>
    public static void Attach(ILogService logger) => _logger = logger;

    /// <summary>The attached sink, or <c>null</c> if <see cref="Attach"/> was never called.</summary>
    public static ILogService? Logger => _logger;

    /// <summary>
    /// True when the attached sink would emit a record for the given module. Returns false
    /// when no sink is attached.
    /// </summary>
    public static bool IsEnabled(string moduleId, LogLevel level)
    {
        // Reads the field once into a local so the null check and the call hit the same sink even
        // if Attach swaps it in between.
        var l = _logger;
        return l is not null && l.IsEnabled(moduleId, level);
    }

    // ------------------------------------------------------------------
    // Trace
    // ------------------------------------------------------------------

    /// <summary>Emit a Trace record for <paramref name="moduleId"/>.</summary>
    public static void Trace(string moduleId, string message)
    {
        var l = _logger;
        if (l is not null && l.IsEnabled(moduleId, LogLevel.Trace))
            l.Log(LogLevel.Trace, moduleId, "TRACE", message, null, null);
    }

    /// <summary>Trace overload taking an interpolated-string handler.</summary>
    public static void Trace(
        string moduleId,
        [InterpolatedStringHandlerArgument("moduleId")] ref TraceMessage message)
    {
        // The handler is built with moduleId, which the attribute passes to its constructor. When
        // it reports disabled, the record is dropped before any text is produced.
        if (!message.IsEnabled) return;
        // The text is taken before the sink is read again, so the sink checked below may differ
        // from the one that existed when the handler was built.
        var msg = message.ToStringAndClear();
        // Rechecked against the current sink, because it may have been replaced or detached since
        // the handler decided to format.
        var l = _logger;
        if (l is not null && l.IsEnabled(moduleId, LogLevel.Trace))
            l.Log(LogLevel.Trace, moduleId, "TRACE", msg, null, null);
    }

    /// <summary>Trace overload taking any object as the message.</summary>
    public static void Trace(string moduleId, object value) => Trace(moduleId, value?.ToString() ?? string.Empty);

    // ------------------------------------------------------------------
    // Verbose
    // ------------------------------------------------------------------

    /// <summary>Emit a Verbose record for <paramref name="moduleId"/> with the supplied event id.</summary>
    public static void Verbose(string moduleId, string eventId, string message, Exception? ex = null)
        => _logger?.LogVerbose(moduleId, eventId, message, ex);

    /// <summary>Verbose overload taking an interpolated-string handler.</summary>
    public static void Verbose(
        string moduleId,
        string eventId,
        [InterpolatedStringHandlerArgument("moduleId")] ref VerboseMessage message,
        Exception? ex = null)
    {
        if (!message.IsEnabled) return;
        // Only the handler's flag is consulted before Log. Unlike Trace, this overload does not
        // call the sink's IsEnabled.
        _logger?.Log(LogLevel.Verbose, moduleId, eventId, message.ToStringAndClear(), ex);
    }

    // ------------------------------------------------------------------
    // Info
    // ------------------------------------------------------------------

    /// <summary>Emit an Info record for <paramref name="moduleId"/> with the supplied event id.</summary>
    public static void Info(string moduleId, string eventId, string message, Exception? ex = null)
        => _logger?.LogInfo(moduleId, eventId, message, ex);

    /// <summary>Info overload taking an interpolated-string handler.</summary>
    public static void Info(
        string moduleId,
        string eventId,
        [InterpolatedStringHandlerArgument("moduleId")] ref InfoMessage message,
        Exception? ex = null)
    {
        if (!message.IsEnabled) return;
        _logger?.Log(LogLevel.Info, moduleId, eventId, message.ToStringAndClear(), ex);
    }

    // ------------------------------------------------------------------
    // Warning
    // ------------------------------------------------------------------

    /// <summary>Emit a Warning record for <paramref name="moduleId"/> with the supplied event id.</summary>
    public static void Warning(string moduleId, string eventId, string message, Exception? ex = null)
        => _logger?.LogWarning(moduleId, eventId, message, ex);

    /// <summary>Warning overload taking an interpolated-string handler.</summary>
    public static void Warning(
        string moduleId,
        string eventId,
        [InterpolatedStringHandlerArgument("moduleId")] ref WarningMessage message,
        Exception? ex = null)
    {
        if (!message.IsEnabled) return;
        _logger?.Log(LogLevel.Warning, moduleId, eventId, message.ToStringAndClear(), ex);
    }

    // ------------------------------------------------------------------
    // Error
    // ------------------------------------------------------------------

    /// <summary>Emit an Error record for <paramref name="moduleId"/> with the supplied event id.</summary>
    public static void Error(string moduleId, string eventId, string message, Exception? ex = null)
        => _logger?.LogError(moduleId, eventId, message, ex);

    /// <summary>Error overload taking an interpolated-string handler.</summary>
    public static void Error(
        string moduleId,
        string eventId,
        [InterpolatedStringHandlerArgument("moduleId")] ref ErrorMessage message,
        Exception? ex = null)
    {
        if (!message.IsEnabled) return;
        _logger?.Log(LogLevel.Error, moduleId, eventId, message.ToStringAndClear(), ex);
    }

    // ------------------------------------------------------------------
    // Critical
    // ------------------------------------------------------------------

    /// <summary>Emit a Critical record for <paramref name="moduleId"/> with the supplied event id.</summary>
    public static void Critical(string moduleId, string eventId, string message, Exception? ex = null)
        => _logger?.LogCritical(moduleId, eventId, message, ex);
}
