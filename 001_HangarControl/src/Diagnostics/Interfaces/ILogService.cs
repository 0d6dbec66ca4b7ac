using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Diagnostics.Interfaces;

public interface ILogService
{
    /// <summary>
    /// Pure query whether a log call would be written. Intended for
    /// guard-and-skip: callers (hot paths) check first so that no message
    /// string is built at all unless the entry is actually written.
    /// </summary>
    bool IsEnabled(string moduleId, LogLevel level);

    /// <summary>
    /// ex and correlationId default to null, so most calls pass only level, module, event and
    /// message.
    /// </summary>
    void Log(
        LogLevel level,
        string moduleId,
        string eventId,
        string message,
        Exception? ex = null,
        string? correlationId = null);

    /// <summary>
    /// Level-shortcut methods.
    /// </summary>
    void LogTrace(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null);

    /// <summary>
    /// Interpolated-string-handler form: when the entry is dropped the
    /// interpolation holes are never evaluated at the call site. The compiler
    /// picks this variant automatically for interpolated strings.
    /// </summary>
    void LogTrace(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref TraceMessage message, Exception? ex = null, string? correlationId = null);

    void LogVerbose(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null);

    /// <summary>
    /// The attribute hands this service and moduleId to the handler constructor, so the handler can
    /// check enablement before any interpolation hole is formatted.
    /// </summary>
    void LogVerbose(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref VerboseMessage message, Exception? ex = null, string? correlationId = null);

    void LogInfo(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null);

    /// <summary>
    /// Every level follows the same pattern; when a parameter is added, keep the string and handler
    /// overloads in step.
    /// </summary>
    void LogInfo(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref InfoMessage message, Exception? ex = null, string? correlationId = null);

    void LogWarning(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null);

    void LogWarning(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref WarningMessage message, Exception? ex = null, string? correlationId = null);

    void LogError(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null);

    void LogError(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref ErrorMessage message, Exception? ex = null, string? correlationId = null);

    void LogCritical(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null);

    void LogCritical(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref CriticalMessage message, Exception? ex = null, string? correlationId = null);

    string LogDirectory { get; }

    /// <summary>
    /// Signals that the storage is ready; entries buffered until then are
    /// flushed into the session folder.
    /// </summary>
    void NotifyStorageReady();

    /// <summary>
    /// True once the session directory is resolved: entries are written live.
    /// False while the pre-storage buffer still collects entries.
    /// </summary>
    bool IsStorageReady { get; }

    /// <summary>
    /// The combined file of the session currently being written.
    /// </summary>
    string CurrentLogFilePath { get; }

    void ApplySettings(LoggingSettings settings);

    /// <summary>
    /// maxLines defaults to 300; the lines come back as a single string.
    /// </summary>
    Task<string> GetRecentLinesAsync(int maxLines = 300, CancellationToken ct = default);

    Task<string> CreateSupportBundleAsync(string? moduleId = null, CancellationToken ct = default);

    /// <summary>
    /// Flush the async write queue and wait until everything submitted so far
    /// is on disk (or timeout).
    /// </summary>
    Task FlushAllAsync(TimeSpan? timeout = null);
}

/// <summary>
/// Queuing and sending are separate steps, so an enqueued report can wait for a later
/// TrySendPendingAsync call.
/// </summary>
public interface IReportOutbox
{
    Task EnqueueAsync(ReportEnvelope envelope, string zipPath, CancellationToken ct = default);

    /// <summary>
    /// The int result can be used to see what the attempt achieved without reading the outbox.
    /// </summary>
    Task<int> TrySendPendingAsync(CancellationToken ct = default);
}
