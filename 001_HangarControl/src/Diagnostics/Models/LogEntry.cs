/*
 * Immutable log record whose init-only properties are set once at creation. Its string properties
 * default to empty rather than null, and ModuleId holds the tag that LogAreas.Resolve maps to a
 * LogArea.
 */
using System;
using System.Threading.Tasks;

namespace HangarControl.Diagnostics.Models
{
    /// <summary>
    /// A single log record.
    /// </summary>
    internal sealed class LogEntry
    {
        public string Message { get; init; } = "";
        public string ModuleId { get; init; } = "";
        public string EventId { get; init; } = "";
        public DateTime TimestampUtc { get; init; }
        public DateTime TimestampLocal { get; init; }
        public LogLevel Level { get; init; }
        public string SessionId { get; init; } = "";
        public Exception? Exception { get; init; }
        public string? CorrelationId { get; init; }
        public TaskCompletionSource<bool>? FlushSignal { get; init; }
        public int ThreadId { get; init; }
    }
}
