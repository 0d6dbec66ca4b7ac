using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Diagnostics.Services
{
    /// <summary>Production log service - daily files, channel-backed writer, retention and support bundle.</summary>
    public sealed class FileLogService : ILogService, IDisposable
    {
        #region Fields

        private const string FilePrefix = "HangarControl_";
        private const string FileExt = ".log";
        private const string CrashFileName = "HangarControl_crashes.jsonl";
        private const string BundlePrefix = "support_bundle_";
        /// <summary>
        /// 25 × 1024 × 1024 bytes, the point at which the writer rolls to the next numbered file of
        /// the same day.
        /// </summary>
        private const long MaxFileBytes = 26214400L;
        private const int ChannelCapacity = 20000;
        /// <summary>
        /// Measured from when the class was first loaded, not from this instance. During the first
        /// minute every line is flushed so an early crash loses nothing.
        /// </summary>
        private const long StartupFlushWindowMs = 60000L;
        private const int IdleFlushMs = 500;
        /// <summary>
        /// 256 KiB, the tail of the current file that GetRecentLinesAsync reads.
        /// </summary>
        private const long ReadWindowBytes = 262144L;

        private static readonly Stopwatch _startupClock = Stopwatch.StartNew();

        private volatile LoggingSettings _settings;
        private readonly Action<LoggingSettings>? _persistSettings;
        private readonly string _sessionId;
        private readonly string _appVersion;

        private readonly Channel<LogEntry> _channel;
        private readonly Task _writerTask;
        /// <summary>
        /// The writer, its byte count and the flush tick are touched only from the background
        /// writer task.
        /// </summary>
        private StreamWriter? _writer;
        private long _writerBytes;
        private long _lastFlushTick;

        private readonly System.Threading.Timer _housekeepingTimer;
        private int _housekeepingRunning;
        private DateTime _lastRetentionSweepUtc = DateTime.MinValue;

        private volatile bool _disposed;
        private volatile bool _disposing;
        private readonly object _disposeLock = new();

        // Filter floor cache - rebuilt only when settings change, so the hot IsEnabled path is
        // a couple of array lookups.
        private volatile LogLevel[] _areaFloor = BuildFloor(new LoggingSettings());
        /// <summary>
        /// Replaced by RebuildFloor in the constructor.
        /// </summary>
        private volatile int _globalFloor = (int)LogLevel.Info;

        // Signalled once the user has chosen their storage folder (true first-run). Until then the writer
        // holds its pen, so the log file is never created under the Default folder and then orphaned when the
        // user picks somewhere else.
        private readonly TaskCompletionSource<bool> _storageReady = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Cancelled while disposing when the writer task does not drain in time.
        private readonly CancellationTokenSource _shutdownCts = new();

        // Last applied mode (for change detection) and the cooldown after a failed file open.
        private LogMode _appliedMode;
        private long _openFailedUntilTick;
        private const int OpenRetryMs = 30000;

        // Local file-name sequencing for same-day multi-file logging.
        private string _writerPath = string.Empty;
        private DateTime _writerDate = DateTime.MinValue;
        private int _logFileSequence = 1;

        // ── In-memory tail of the most recent PASSED entries ─────────────────
        // Holds exactly what the filter let through, so even if a file write
        // silently fails the support bundle still has the lines. Entries are
        // PII-redacted when they are formatted.
        private readonly ConcurrentQueue<LogEntry> _recent = new();
        private const int RecentCapacity = 400;
        /// <summary>
        /// Tracks the tail's length so trimming does not have to count the queue.
        /// </summary>
        private int _recentCount;

        #endregion

        #region Constructor

        public FileLogService(LoggingSettings settings, Action<LoggingSettings>? persistSettings = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _persistSettings = persistSettings;
            // First 8 hex characters of a new GUID. It tags every entry, header and crash record
            // of this run.
            _sessionId = Guid.NewGuid().ToString("N")[..8];
            _appVersion = ReadAppVersion();

            // Defensive clamp first - bad values (negative / 500000 days) must never reach housekeeping.
            _settings.Clamp();

            // Troubleshoot that expired while we were not running must come up as Normal, with
            // the stale flag cleared, instead of logging verbosely until the first housekeeping pass.
            if (_settings.TroubleshootExpired)
            {
                _settings.Mode = LogMode.Normal;
                _settings.TroubleshootUntilUtc = null;
            }

            RebuildFloor();
            _appliedMode = _settings.Mode;
            // A comma-joined snapshot used only to detect changes. Reordering the same areas
            // counts as a change.
            _appliedBoost = string.Join(",", _settings.BoostedAreas ?? new List<string>());

            // When 20000 entries are queued, the oldest is discarded without notice, so callers
            // never wait. One writer task reads, and any thread may write.
            _channel = Channel.CreateBounded<LogEntry>(new BoundedChannelOptions(ChannelCapacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                AllowSynchronousContinuations = false,
                SingleReader = true,
                SingleWriter = false
            });

            // Starts at once but waits on _storageReady. Until then, entries pile up in the
            // channel up to its capacity.
            _writerTask = Task.Run(BackgroundWriterAsync);

            // The first pass runs 5 s after construction and then once a minute.
            _housekeepingTimer = new System.Threading.Timer(
                _ => Housekeeping(),
                null,
                TimeSpan.FromSeconds(5),
                TimeSpan.FromMinutes(1));
        }

        #endregion

        #region Filtering and floor cache

        private static LogLevel[] BuildFloor(LoggingSettings s)
        {
            // Indexed directly by (int)LogArea here and in IsEnabled, so every LogArea value must
            // stay in 0..14.
            var floor = new LogLevel[LogAreas.Count];
            var modeFloor = s.ModeFloor;
            for (int i = 0; i < floor.Length; i++) floor[i] = modeFloor;

            if (s.BoostedAreas != null)
            {
                foreach (var b in s.BoostedAreas)
                    if (LogAreas.TryParse(b, out LogArea area))
                        floor[(int)area] = LogLevel.Trace;   // boost = floor Trace
            }

            return floor;
        }

        private void RebuildFloor()
        {
            var floor = BuildFloor(_settings);
            // Starts at Critical and takes the minimum, so the result is never above Critical.
            var global = (int)LogLevel.Critical;
            foreach (var l in floor)
                if ((int)l < global) global = (int)l;

            // Each field is replaced with one assignment, so readers see either the old array or
            // the new one, never a half-filled one.
            _areaFloor = floor;
            _globalFloor = global;
        }

        /// <summary>Cheap level check; in sim-frame hot paths gate with IsEnabled so the
        /// interpolated-string handler overloads skip formatting the message entirely.</summary>
        public bool IsEnabled(string? moduleId, LogLevel level)
        {
            // The global floor is the lowest floor of any area. A single boosted area drops it to
            // Trace, and then every call also pays for the area lookup below.
            if ((int)level < _globalFloor) return false;
            if (_disposed || _disposing) return false;
            var area = LogAreas.Resolve(moduleId);
            return (int)level >= (int)_areaFloor[(int)area];
        }

        #endregion

        #region Log - the hot path

        /// <summary>Queues a message for the background writer. Never blocks, never throws; filtered-out messages return immediately.</summary>
        public void Log(LogLevel level, string moduleId, string eventId, string message,
            Exception? ex = null, string? correlationId = null)
        {
            if (!IsEnabled(moduleId, level)) return;

            try
            {
                var entry = new LogEntry
                {
                    TimestampUtc = DateTime.UtcNow,
                    TimestampLocal = DateTime.Now,
                    Level = level,
                    ModuleId = moduleId ?? "App",
                    EventId = eventId ?? string.Empty,
                    Message = message ?? string.Empty,
                    Exception = ex,
                    CorrelationId = correlationId,
                    SessionId = _sessionId,
                    ThreadId = Environment.CurrentManagedThreadId
                };

                // Non-blocking enqueue. With a bounded channel in DropOldest mode the
                // result is always true while the channel is open, the return
                // value is intentionally ignored - logging never blocks, never throws.
                _channel.Writer.TryWrite(entry);

                // Keep the last passed entries in memory so the support bundle can always
                // show something even if the file writer disk path failed silently.
                _recent.Enqueue(entry);
                // The counter is bumped before the trim, so under concurrent callers it can
                // briefly run past 400. Each caller that sees it over the limit removes one entry,
                // which keeps the tail near 400.
                if (Interlocked.Increment(ref _recentCount) > RecentCapacity && _recent.TryDequeue(out _))
                    Interlocked.Decrement(ref _recentCount);

                // Critical entries also get an immediate side write to a dedicated JSONL
                // file, so a fatal event that kills the process before the channel drains
                // still leaves a trace. Fire-and-forget with its own try/catch; the call
                // is gated by the same filter as the channel write so no filter bypass.
                if (level == LogLevel.Critical)
                {
                    Task.Run(() => AppendCrashRecordAsync(entry));
                }
            }
            catch (Exception)
            {
                // Logging must never throw.
            }
        }

        public void LogTrace(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null) =>
            Log(LogLevel.Trace, moduleId, eventId, message, ex, correlationId);
        public void LogVerbose(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null) =>
            Log(LogLevel.Verbose, moduleId, eventId, message, ex, correlationId);
        public void LogInfo(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null) =>
            Log(LogLevel.Info, moduleId, eventId, message, ex, correlationId);
        public void LogWarning(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null) =>
            Log(LogLevel.Warning, moduleId, eventId, message, ex, correlationId);
        public void LogError(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null) =>
            Log(LogLevel.Error, moduleId, eventId, message, ex, correlationId);
        public void LogCritical(string moduleId, string eventId, string message, Exception? ex = null, string? correlationId = null) =>
            Log(LogLevel.Critical, moduleId, eventId, message, ex, correlationId);

        // Per-level interpolated-string overloads: when IsEnabled is false the handler
        // never formats the message.
        public void LogTrace(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref TraceMessage message, Exception? ex = null, string? correlationId = null)
        { if (message.IsEnabled) Log(LogLevel.Trace, moduleId, eventId, message.ToStringAndClear(), ex, correlationId); }

        public void LogVerbose(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref VerboseMessage message, Exception? ex = null, string? correlationId = null)
        { if (message.IsEnabled) Log(LogLevel.Verbose, moduleId, eventId, message.ToStringAndClear(), ex, correlationId); }

        public void LogInfo(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref InfoMessage message, Exception? ex = null, string? correlationId = null)
        { if (message.IsEnabled) Log(LogLevel.Info, moduleId, eventId, message.ToStringAndClear(), ex, correlationId); }

        public void LogWarning(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref WarningMessage message, Exception? ex = null, string? correlationId = null)
        { if (message.IsEnabled) Log(LogLevel.Warning, moduleId, eventId, message.ToStringAndClear(), ex, correlationId); }

        public void LogError(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref ErrorMessage message, Exception? ex = null, string? correlationId = null)
        { if (message.IsEnabled) Log(LogLevel.Error, moduleId, eventId, message.ToStringAndClear(), ex, correlationId); }

        public void LogCritical(string moduleId, string eventId, [InterpolatedStringHandlerArgument("", nameof(moduleId))] ref CriticalMessage message, Exception? ex = null, string? correlationId = null)
        { if (message.IsEnabled) Log(LogLevel.Critical, moduleId, eventId, message.ToStringAndClear(), ex, correlationId); }

        /// <summary>Applies new settings at runtime (the diagnostics dialog). Messages already queued for the writer keep the settings they were created with,
        /// new messages use the new ones. When the mode or the boost list changed, one Info line records the new state.</summary>
        public void ApplySettings(LoggingSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            var prevMode = _appliedMode;
            var prevBoost = _appliedBoost;

            // Clamp and the expiry reset change the caller's object, which then becomes the live
            // settings.
            settings.Clamp();
            if (settings.TroubleshootExpired)
            {
                // An expired troubleshoot window is dropped right away instead of waiting
                // for the next housekeeping pass.
                settings.Mode = LogMode.Normal;
                settings.TroubleshootUntilUtc = null;
            }

            _settings = settings;      // reference swap
            RebuildFloor();
            var boost = string.Join(",", settings.BoostedAreas ?? new List<string>());
            _appliedMode = settings.Mode;
            _appliedBoost = boost;

            if (prevMode != settings.Mode || prevBoost != boost)
            {
                var suffix = settings.Mode == LogMode.Troubleshoot && settings.TroubleshootUntilUtc is { } until
                    ? $" until {until.ToLocalTime():HH:mm}"
                    : string.Empty;
                // Goes through the new filter like any other entry, so it is dropped when Info is
                // below the new floor.
                Log(LogLevel.Info, "Logging", "LOG-MODE",
                    $"Logging mode is now {settings.Mode}{suffix}" +
                    (string.IsNullOrEmpty(boost) ? string.Empty : "; boosted areas: " + boost));
            }
        }

        private string _appliedBoost = string.Empty;

        #endregion

        #region Background writer

        private async Task BackgroundWriterAsync()
        {
            var reader = _channel.Reader;
            try
            {
                // Hold the pen until the user has decided where logs live (true first run picks the folder),
                // this avoids creating the file under the Default folder and then orphaning it on disk when
                // the folder is changed right after. Dispose releases this wait as well.
                await _storageReady.Task.ConfigureAwait(false);

                // Returns false once the channel is completed and empty. The token comes from
                // Dispose.
                while (await reader.WaitToReadAsync(_shutdownCts.Token).ConfigureAwait(false))
                {
                    while (reader.TryRead(out var entry))
                    {
                        // A flush signal carries no text and is never written to the file.
                        if (entry.FlushSignal != null)
                        {
                            await FlushWriterAsync().ConfigureAwait(false);
                            entry.FlushSignal.TrySetResult(true);
                            continue;
                        }

                        try
                        {
                            await WriteEntryAsync(entry).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // A single entry failure must not kill the writer thread.
                        }
                    }

                    // Idle catch-up flush: if nothing has been flushed for the flush interval, force the
                    // buffered tail out so it is never stranded in memory while the app idles.
                    if (Environment.TickCount64 - _lastFlushTick >= IdleFlushMs)
                        await FlushWriterAsync().ConfigureAwait(false);
                    else
                    {
                        using var idle = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token);
                        idle.CancelAfter(IdleFlushMs);
                        try { await reader.WaitToReadAsync(idle.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (!_shutdownCts.IsCancellationRequested)
                        {
                            await FlushWriterAsync().ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { /* Dispose requested shutdown. */ }
            catch (Exception)
            {
                // Writer thread dies silently - app continues, the in-memory tail still has recent entries.
            }
            finally
            {
                // Drain whatever is still in the channel; pending flush signals are released so
                // FlushAllAsync awaiters do not hang.
                try
                {
                    // Entries still queued after the loop ends are written here, and any waiting
                    // flush signals are released.
                    while (reader.TryRead(out var leftover))
                    {
                        if (leftover.FlushSignal != null)
                            leftover.FlushSignal.TrySetResult(true);
                        else
                            try { await WriteEntryAsync(leftover).ConfigureAwait(false); } catch { }
                    }
                    await CloseWriterAsync().ConfigureAwait(false);
                }
                catch { }
            }
        }

        private async Task WriteEntryAsync(LogEntry entry)
        {
            // A null writer means the disk path is down or in cooldown. The entry is then lost
            // from the file but stays in the in-memory tail.
            var writer = await EnsureWriterAsync(entry.TimestampLocal).ConfigureAwait(false);
            if (writer == null) return;

            var line = FormatLine(entry);
            try
            {
                // On failure the writer is dropped and reopening is held off for 30 s. The rethrow
                // is swallowed by the writer loop.
                await writer.WriteLineAsync(line).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Writer died mid-line - reopen next time.
                try { writer.Dispose(); } catch { }
                _writer = null;
                _openFailedUntilTick = Environment.TickCount64 + OpenRetryMs;
                throw;
            }
            // Counts UTF-16 characters plus a two-character line ending, not encoded bytes, so the
            // rolling size is an estimate. Header lines are not counted.
            _writerBytes += line.Length + 2;

            // Warning and above are flushed at once. Lower levels wait for the idle flush, a roll,
            // or a flush signal.
            if ((int)entry.Level >= (int)LogLevel.Warning || _startupClock.ElapsedMilliseconds < StartupFlushWindowMs)
                await FlushWriterAsync().ConfigureAwait(false);

            // The check runs after the write, so a file can go past the limit by one line before
            // it rolls.
            if (_writerBytes > MaxFileBytes)
                await RollWriterAsync().ConfigureAwait(false);
        }

        private async Task<StreamWriter?> EnsureWriterAsync(DateTime localNow)
        {
            var today = localNow.Date;
            // Uses the entry's own local date, so the first entry stamped after midnight closes
            // yesterday's file and opens a new one.
            if (_writer != null && _writerDate == today) return _writer;

            // Do not hit a broken disk on every entry, only retry after the cooldown.
            if (_writer == null && Environment.TickCount64 < _openFailedUntilTick)
                return null;

            // Flushes and closes the previous day's file before opening the new one.
            await CloseWriterAsync().ConfigureAwait(false);
            _writerDate = today;
            // Reset so OpenWriter works the sequence out again from the files on disk.
            _logFileSequence = 1;

            var writer = OpenWriter(today);
            if (writer == null)
                _openFailedUntilTick = Environment.TickCount64 + OpenRetryMs;
            return writer;
        }

        private StreamWriter? OpenWriter(DateTime day)
        {
            try
            {
                var dir = LogDirectory;
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, $"{FilePrefix}{day:yyyy-MM-dd}{FileExt}");

                var sequence = 1;
                while (true)
                {
                    // Probes .2, .3 and so on, and stops at the first name that does not exist. If
                    // .2 and .3 exist, the writer appends to .3 with sequence 3. Otherwise it
                    // appends to the undecorated file with sequence 1.
                    var candidate = Path.Combine(dir, $"{FilePrefix}{day:yyyy-MM-dd}.{sequence + 1}{FileExt}");
                    if (!File.Exists(candidate)) break;
                    sequence++;
                    path = candidate;
                }
                _logFileSequence = sequence;

                var isNewFile = !File.Exists(path);
                // Read, Write and Delete sharing lets GetRecentLinesAsync, the bundle copy and
                // retention open or delete the file while it is being written.
                var fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.Asynchronous);
                var writer = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = false };
                _writer = writer;
                _writerPath = path;
                // Starts from the existing length, so text appended after a restart counts toward
                // the 25 MiB limit.
                _writerBytes = fs.Length;

                WriteSessionHeader(writer, isNewFile);
                return writer;
            }
            catch (Exception)
            {
                _writer = null;
                return null;
            }
        }

        private void WriteSessionHeader(StreamWriter writer, bool isNewFile)
        {
            try
            {
                var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                var sign = offset < TimeSpan.Zero ? "-" : "+";
                writer.WriteLine();
                // The hh\:mm format of a TimeSpan prints no sign, so the sign is added by hand. An
                // offset of minus five hours prints as UTC-05:00.
                writer.WriteLine($"===== HangarControl {_appVersion}  session {_sessionId}  {DateTime.Now:yyyy-MM-dd HH:mm:ss} (UTC{sign}{offset:hh\\:mm})  {RuntimeInformation.OSDescription}  mode {_settings.Mode} =====");
                if (isNewFile)
                    writer.WriteLine("===== time | level | area/module | event | message =====");
                writer.Flush();
                _lastFlushTick = Environment.TickCount64;
            }
            catch { }
        }

        private async Task RollWriterAsync()
        {
            var day = _writerDate;
            await CloseWriterAsync().ConfigureAwait(false);
            try
            {
                var dir = LogDirectory;
                var nextId = _logFileSequence + 1;
                var path = Path.Combine(dir, $"{FilePrefix}{day:yyyy-MM-dd}.{nextId}{FileExt}");
                // Probing stops at 100. From then on the .100 file is opened in Append mode
                // whether or not it exists.
                while (File.Exists(path) && nextId < 100)
                {
                    nextId++;
                    path = Path.Combine(dir, $"{FilePrefix}{day:yyyy-MM-dd}.{nextId}{FileExt}");
                }
                var fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.Asynchronous);
                _writer = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = false };
                _writerPath = path;
                _writerBytes = 0;
                _logFileSequence = nextId;
                WriteSessionHeader(_writer, isNewFile: true);
            }
            catch (Exception)
            {
                // No cooldown is set here. The next entry goes through EnsureWriterAsync, which
                // reopens the highest existing file of the day.
                _writer = null;
            }
        }

        private async Task FlushWriterAsync()
        {
            var w = _writer;
            if (w == null) return;
            try { await w.FlushAsync().ConfigureAwait(false); } catch { }
            _lastFlushTick = Environment.TickCount64;
        }

        private async Task CloseWriterAsync()
        {
            var w = _writer;
            // Cleared before flushing, so no other path in the writer task uses a writer that is
            // being closed.
            _writer = null;
            if (w == null) return;
            try { await w.FlushAsync().ConfigureAwait(false); } catch { }
            try { w.Dispose(); } catch { }
        }

        #endregion

        #region Line formatting and PII redaction

        private static string LevelTag(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Verbose => "VRB",
            LogLevel.Info => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???"
        };

        private string FormatLine(LogEntry entry)
        {
            var sb = new StringBuilder(160);
            sb.Append(entry.TimestampLocal.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
            sb.Append(' ').Append(LevelTag(entry.Level));
            sb.Append(" [").Append(LogAreas.Resolve(entry.ModuleId)).Append('/').Append(entry.ModuleId).Append(']');
            if (!string.IsNullOrEmpty(entry.EventId)) sb.Append(' ').Append(entry.EventId);
            if (!string.IsNullOrEmpty(entry.CorrelationId)) sb.Append(" corr:").Append(entry.CorrelationId);
            if (entry.Level == LogLevel.Trace) sb.Append(" T").Append(entry.ThreadId);
            sb.Append("  ").Append(RedactPii(entry.Message));

            if (entry.Exception != null)
                AppendException(sb, entry.Exception);

            return sb.ToString();
        }

        private void AppendException(StringBuilder sb, Exception ex)
        {
            sb.AppendLine();
            sb.Append("    EXCEPTION: ").Append(ex.GetType().FullName).Append(": ").Append(RedactPii(ex.Message));
            // HResult printed as 8 hex digits, so -2147467259 becomes 0x80004005.
            if (ex.HResult != 0) sb.Append(" (HRESULT 0x").Append(ex.HResult.ToString("X8")).Append(')');
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                sb.AppendLine();
                // Indents every stack-trace line by four spaces under the EXCEPTION line.
                sb.Append("    ").Append(RedactPii(ex.StackTrace).Replace("\n", "\n    "));
            }
            var inner = ex.InnerException;
            // At most 5 inner exceptions, message only, without their stack traces.
            for (int i = 1; inner != null && i <= 5; inner = inner.InnerException, i++)
            {
                sb.AppendLine();
                sb.Append("    INNER[").Append(i).Append("]: ").Append(inner.GetType().FullName).Append(": ")
                  .Append(RedactPii(inner.Message));
            }
        }

        /// <summary>
        /// Only values of 6 or more letters, digits, '-' or '_' are masked. "pwd=abc" stays as it
        /// is.
        /// </summary>
        private static readonly Regex KeyTokenPattern = new(
            @"(key|token|license|apikey|api_key|password|pwd|secret)\s*[:=]\s*[A-Za-z0-9\-_]{6,}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex EmailPattern = new(
            @"[\w.+-]+@[\w-]+\.[\w.-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex IpPattern = new(
            @"\b(?:[0-9]{1,3}\.){3}[0-9]{1,3}\b", RegexOptions.Compiled);

        /// <summary>
        /// Read once when the type loads.
        /// </summary>
        private static readonly string UserName = Environment.UserName;
        private static readonly string MachineName = Environment.MachineName;

        private static string RedactPii(string? text)
        {
            if (string.IsNullOrEmpty(text)) return text!;
            try
            {
                // Keeps the keyword and its separator and replaces only the value.
                // "token=abc123xyz" becomes "token= ***REDACTED***".
                text = KeyTokenPattern.Replace(text, m =>
                {
                    var sep = m.Value.IndexOf(':');
                    if (sep == -1) sep = m.Value.IndexOf('=');
                    return sep == -1 ? m.Value : m.Value.Substring(0, sep + 1) + " ***REDACTED***";
                });
                text = EmailPattern.Replace(text, "<email@redacted>");
                text = IpPattern.Replace(text, "xxx.xxx.xxx.xxx");
                // Case-insensitive and matched anywhere, including inside longer words.
                if (!string.IsNullOrEmpty(UserName))
                    text = text.Replace(UserName, "%USERNAME%", StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(MachineName))
                    text = text.Replace(MachineName, "%COMPUTERNAME%", StringComparison.OrdinalIgnoreCase);
                return text;
            }
            catch
            {
                return text;
            }
        }

        #endregion

        #region Crash records

        // Serialises appends to the crash file so concurrent records do not collide.
        private readonly SemaphoreSlim _crashFileGate = new(1, 1);

        private async Task AppendCrashRecordAsync(LogEntry entry)
        {
            // No crash record once disposal has finished.
            if (_disposed) return;
            try
            {
                var record = new
                {
                    timestamp_utc = entry.TimestampUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    timestamp_local = entry.TimestampLocal.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"),
                    level = entry.Level.ToString(),
                    area = LogAreas.Resolve(entry.ModuleId).ToString(),
                    module = entry.ModuleId,
                    event_id = entry.EventId,
                    message = RedactPii(entry.Message),
                    exception = entry.Exception == null ? null : new
                    {
                        type = entry.Exception.GetType().FullName,
                        message = RedactPii(entry.Exception.Message),
                        stack = RedactPii(entry.Exception.StackTrace ?? string.Empty),
                        hresult = entry.Exception.HResult,
                        inner = entry.Exception.InnerException == null ? null : new
                        {
                            type = entry.Exception.InnerException.GetType().FullName,
                            message = RedactPii(entry.Exception.InnerException.Message)
                        }
                    },
                    session_id = entry.SessionId,
                    app_version = _appVersion,
                    os_version = Environment.OSVersion.ToString(),
                    process_id = Environment.ProcessId,
                    thread_id = entry.ThreadId
                };
                var path = Path.Combine(LogDirectory, CrashFileName);
                // One JSON object per line, appended. A failed write drops only that record.
                await _crashFileGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await File.AppendAllTextAsync(path, JsonSerializer.Serialize(record) + Environment.NewLine).ConfigureAwait(false);
                }
                finally
                {
                    _crashFileGate.Release();
                }
            }
            catch (Exception)
            {
                // Must never throw - the JSONL write is a side effect of a Critical entry.
            }
        }

        #endregion

        #region Retention and size

        private void Housekeeping()
        {
            if (_disposed || _disposing) return;
            // Skip until the storage folder has been chosen.
            if (!_storageReady.Task.IsCompleted) return;
            // Timer callbacks can overlap if a pass takes more than a minute. This flag makes the
            // later one return at once.
            if (Interlocked.Exchange(ref _housekeepingRunning, 1) == 1) return;

            try
            {
                // The mode toggle runs here, on the housekeeping timer, so it costs nothing on
                // the sim frame and writes the settings file off the caller's thread. One line is
                // the whole audit trail, a support log is pointless if it does not say when/why.
                var s = _settings;
                // Changes the live settings object in place, then saves it through the callback
                // outside the writer path.
                if (s.TroubleshootExpired)
                {
                    s.Mode = LogMode.Normal;
                    s.TroubleshootUntilUtc = null;
                    RebuildFloor();
                    _appliedMode = LogMode.Normal;
                    Log(LogLevel.Info, "Logging", "LOG-MODE", "Troubleshoot timer ran out, logging is back to Normal");
                    try { _persistSettings?.Invoke(s); } catch { }
                }

                // A full sweep runs at most hourly. Because the last-sweep time starts at
                // MinValue, the first pass sweeps.
                if (DateTime.UtcNow - _lastRetentionSweepUtc >= TimeSpan.FromHours(1))
                {
                    _lastRetentionSweepUtc = DateTime.UtcNow;
                    EnforceRetentionAndSize();
                }
            }
            catch (Exception)
            {
                // Never let a callback throw.
            }
            finally
            {
                Interlocked.Exchange(ref _housekeepingRunning, 0);
            }
        }

        private void EnforceRetentionAndSize()
        {
            try
            {
                var dir = LogDirectory;
                if (!Directory.Exists(dir)) return;

                var s = _settings;
                // With RetentionDays 7, files dated before today minus 7 days are deleted.
                var oldestKeep = DateTime.Now.Date.AddDays(-s.RetentionDays);

                var logFiles = new List<(FileInfo fi, DateTime day)>();
                foreach (var file in Directory.EnumerateFiles(dir, FilePrefix + "*" + FileExt))
                {
                    var fi = new FileInfo(file);
                    if (!TryParseDay(fi.Name, out var day)) continue;
                    // The file being written is never deleted or queued for the size cap, though
                    // its size still counts toward the total.
                    if (string.Equals(fi.FullName, _writerPath, StringComparison.OrdinalIgnoreCase)) continue;
                    if (day < oldestKeep) { TryDelete(fi); continue; }
                    logFiles.Add((fi, day));
                }

                // Support bundles from previous sessions.
                foreach (var file in Directory.EnumerateFiles(dir, BundlePrefix + "*.zip"))
                {
                    var fi = new FileInfo(file);
                    if (fi.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)) TryDelete(fi);
                }

                // Legacy archive (7-day lifetime).
                try
                {
                    var legacy = new FileInfo(Path.Combine(dir, "legacy-logs.zip"));
                    if (legacy.Exists && legacy.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)) TryDelete(legacy);
                }
                catch { }

                // Total-size cap - oldest days first, never the current log file.
                var cap = s.MaxTotalSizeMB * 1024L * 1024L;
                long total = 0;
                try
                {
                    foreach (var f in Directory.EnumerateFiles(dir))
                    {
                        if (!f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                            total += new FileInfo(f).Length;
                    }
                }
                catch { }

                if (total > cap)
                {
                    foreach (var entry in logFiles.OrderBy(x => x.day).ThenBy(x => x.fi.Name))
                    {
                        if (total <= cap) break;
                        var len = entry.fi.Length;
                        if (TryDelete(entry.fi)) total -= len;
                    }
                }

                // Trim the crash JSONL file if it ballooned.
                try
                {
                    var crashFile = new FileInfo(Path.Combine(dir, CrashFileName));
                    // Above 5 MiB, only the last 200 lines are kept. A file of 5000 lines skips
                    // the first 4800.
                    if (crashFile.Exists && crashFile.Length > 5L * 1024 * 1024)
                    {
                        var lines = File.ReadAllLines(crashFile.FullName);
                        File.WriteAllLines(crashFile.FullName, lines.Skip(Math.Max(0, lines.Length - 200)));
                    }
                }
                catch { }
            }
            catch (Exception)
            {
                // Retention failure is never fatal.
            }
        }

        private static bool TryParseDay(string fileName, out DateTime day)
        {
            day = DateTime.MinValue;
            if (!fileName.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Needs at least the 10 characters of yyyy-MM-dd after the prefix.
            if (fileName.Length < FilePrefix.Length + 10) return false;
            return DateTime.TryParseExact(fileName.Substring(FilePrefix.Length, 10), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        private static bool TryDelete(FileInfo fi)
        {
            try { fi.Delete(); return true; }
            catch { return false; }
        }

        #endregion

        #region Public query surface

        /// <summary>
        /// Resolved on every access, so a folder change takes effect at the next file open or
        /// sweep.
        /// </summary>
        public string LogDirectory => HangarControl.Services.StoragePaths.LoggingRootPath();

        /// <summary>Unblocks the writer, called once the user picked their folder (true first run), so the file is born there instead of under the Default folder.</summary>
        public void NotifyStorageReady() => _storageReady.TrySetResult(true);

        /// <summary>False until the storage folder decision is made.</summary>
        public bool IsStorageReady => _storageReady.Task.IsCompleted;

        public string? CurrentLogFilePath => _writerPath;

        public Task FlushAllAsync(TimeSpan? timeout = null) => FlushAllCoreAsync(timeout);

        private async Task<bool> FlushAllCoreAsync(TimeSpan? timeout = null)
        {
            if (_disposed) return false;
            timeout ??= TimeSpan.FromSeconds(5);

            try
            {
                // Enqueue a one-shot signal entry and wait for the writer to flush and complete it,
                // that way we do not need a separate control channel or poll with arbitrary delays.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var signal = new LogEntry
                {
                    FlushSignal = tcs,
                    ModuleId = "Logging"
                };
                // Fails once Dispose has completed the channel.
                if (!_channel.Writer.TryWrite(signal)) { tcs.TrySetResult(false); return false; }
                // A timeout does not remove the signal. If the writer reaches it later, it
                // completes a task nobody awaits any more. A signal dropped by DropOldest, or one
                // stuck behind the storage wait, simply runs into the timeout.
                var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout!.Value)).ConfigureAwait(false);
                // Result is read only after the task has completed, so it does not block.
                return done == tcs.Task && tcs.Task.Result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Last-N passed entries from the in-memory tail, formatted like the file lines.</summary>
        private string RecentFromMemory(int maxLines)
        {
            try
            {
                var arr = _recent.ToArray();
                // Start index that keeps the last maxLines entries. It is 0 when fewer are held.
                var take = Math.Max(0, arr.Length - maxLines);
                var sb = new StringBuilder();
                for (int i = take; i < arr.Length; i++) sb.Append(FormatLine(arr[i])).Append('\n');
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        public async Task<string> GetRecentLinesAsync(int maxLines = 300, CancellationToken ct = default)
        {
            try
            {
                var flushed = await FlushAllCoreAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                var path = _writerPath;
                if (!flushed || string.IsNullOrEmpty(path) || !File.Exists(path))
                    return RecentFromMemory(maxLines);

                using var fsRead = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // Reads only the last 256 KiB. The first line of that window can be cut off, and
                // it shows up only when maxLines reaches back that far.
                if (fsRead.Length > ReadWindowBytes)
                    fsRead.Seek(-ReadWindowBytes, SeekOrigin.End);
                using var reader = new StreamReader(fsRead, Encoding.UTF8);
                var text = await reader.ReadToEndAsync().ConfigureAwait(false);
                // A file ending in a newline leaves an empty last element, which counts toward
                // maxLines.
                var all = text.Split('\n');
                var take = Math.Max(0, all.Length - maxLines);
                var result = string.Join("\n", all, take, all.Length - take);
                return result.Length > 0 ? result : RecentFromMemory(maxLines);
            }
            catch (Exception)
            {
                return RecentFromMemory(maxLines);
            }
        }

        /// <summary>Zips the recent log files (flushed current file included) plus a system_info.json and manifest.json into a support bundle. Throws with a
        /// clear message when there is something wrong with getting the bundle ready, the button is there on purpose so the user can send us
        /// exactly what is going on.</summary>
        public async Task<string> CreateSupportBundleAsync(string? moduleId = null,
            CancellationToken ct = default)
        {
            ThrowIfDisposed();
            var dir = LogDirectory;
            var bundlePath = Path.Combine(dir, $"{BundlePrefix}{DateTime.UtcNow:yyyy-MM-ddTHHmmssZ}.zip");
            try
            {
                // Whether the flush succeeded or timed out, the bundle is built from what is on
                // disk.
                await FlushAllAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                Directory.CreateDirectory(dir);

                // Gather candidate files: logs from today back 7 days, plus crash jsonl.
                var oldest = DateTime.Now.Date.AddDays(-7);
                var files = new List<FileInfo>();
                foreach (var file in Directory.EnumerateFiles(dir, FilePrefix + "*" + FileExt))
                {
                    var fi = new FileInfo(file);
                    if (TryParseDay(fi.Name, out var day) && day >= oldest) files.Add(fi);
                }
                var crashFile = new FileInfo(Path.Combine(dir, CrashFileName));
                if (crashFile.Exists) files.Add(crashFile);

                if (files.Count == 0)
                {
                    int present = 0;
                    try { present = Directory.EnumerateFiles(dir).Count(); } catch { }
                    throw new InvalidOperationException(
                        $"No log files found to include in support bundle (looked in '{dir}', {present} other file(s) there, writing to '{(string.IsNullOrEmpty(_writerPath) ? "nothing" : _writerPath)}')");
                }

                var added = new List<FileInfo>();
                using (var zip = ZipFile.Open(bundlePath, ZipArchiveMode.Create))
                {
                    // system_info.json first - even if later file additions throw, there is at least
                    // something in the bundle to triage from.
                    await AddSystemInfoAsync(zip, ct).ConfigureAwait(false);

                    // logging_settings.json - a log bundle is a lot more actionable when
                    // whoever opens it can see whether troubleshoot was on and what was boosted.
                    AddSettingsCopy(zip);

                    foreach (var fi in files.OrderBy(f => f.Name))
                    {
                        // Cancellation stops adding logs, but the manifest is still written and
                        // the bundle returned.
                        if (ct.IsCancellationRequested) break;
                        try
                        {
                            using var src = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read,
                                FileShare.Read | FileShare.Write | FileShare.Delete);
                            var entry = zip.CreateEntry(fi.Name, CompressionLevel.Optimal);
                            entry.LastWriteTime = fi.LastWriteTime;
                            using var dst = entry.Open();
                            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
                            // Only files copied in full are listed in the manifest.
                            added.Add(fi);
                        }
                        catch (Exception)
                        {
                            // Ignore failed individual files, keep the bundle usable.
                        }
                    }

                    await AddManifestAsync(zip, added, ct).ConfigureAwait(false);
                }

                // Logged after the zip is closed, so this line is never in the bundle itself.
                Log(LogLevel.Info, "Logging", "LOG-BUNDLE",
                    $"Support bundle created with {added.Count} file(s)");
                return bundlePath;
            }
            catch (Exception ex)
            {
                // Any failure deletes the partial zip, and the caller gets one wrapped exception.
                try { if (File.Exists(bundlePath)) File.Delete(bundlePath); } catch { }
                throw new InvalidOperationException("Failed to create support bundle: " + ex.Message, ex);
            }
        }

        private async Task AddSystemInfoAsync(ZipArchive archive, CancellationToken ct)
        {
            try
            {
                // One snapshot, so mode, boost list and retention come from the same settings
                // object.
                var settings = _settings;   // capture once
                var info = new
                {
                    timestamp_utc = DateTime.UtcNow,
                    session_id = _sessionId,
                    app_version = _appVersion,
                    os_version = Environment.OSVersion.ToString(),
                    os_description = RuntimeInformation.OSDescription,
                    framework = RuntimeInformation.FrameworkDescription,
                    processor_count = Environment.ProcessorCount,
                    is_64bit_os = Environment.Is64BitOperatingSystem,
                    working_set_mb = Math.Round(Environment.WorkingSet / 1024.0 / 1024.0, 2),
                    uptime_minutes = Math.Round(_startupClock.Elapsed.TotalMinutes, 1),
                    log_mode = settings.Mode.ToString(),
                    boosted_areas = settings.BoostedAreas,
                    retention_days = settings.RetentionDays
                };
                var entry = archive.CreateEntry("system_info.json", CompressionLevel.Optimal);
                using var stream = entry.Open();
                await JsonSerializer.SerializeAsync(stream, info,
                    new JsonSerializerOptions { WriteIndented = true }, ct).ConfigureAwait(false);
            }
            catch (Exception) { }
        }

        private void AddSettingsCopy(ZipArchive archive)
        {
            try
            {
                var path = LoggingSettingsStore.SettingsPath;
                if (!File.Exists(path)) return;
                var entry = archive.CreateEntry("logging_settings.json", CompressionLevel.Optimal);
                using var dst = entry.Open();
                // ReadWrite sharing lets a concurrent settings save go ahead during the copy.
                using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                src.CopyTo(dst);
            }
            catch { }
        }

        private async Task AddManifestAsync(ZipArchive archive,
            List<FileInfo> files, CancellationToken ct)
        {
            try
            {
                var manifest = new
                {
                    created_utc = DateTime.UtcNow,
                    session_id = _sessionId,
                    bundle_version = "2.0",
                    file_count = files.Count,
                    total_size_bytes = files.Sum(f => f.Length),
                    files = files.Select(f => new
                    {
                        name = f.Name,
                        size_bytes = f.Length,
                        modified_utc = f.LastWriteTimeUtc
                    }).ToList()
                };
                var entry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                using var stream = entry.Open();
                await JsonSerializer.SerializeAsync(stream, manifest,
                    new JsonSerializerOptions { WriteIndented = true }, ct).ConfigureAwait(false);
            }
            catch (Exception) { }
        }

        #endregion

        #region Helpers

        private static string ReadAppVersion()
        {
            try
            {
                // Falls back to "0.0.0" when the assembly has no version.
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            }
            catch { return "0.0.0"; }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(FileLogService), "Cannot use FileLogService after it has been disposed");
        }

        #endregion

        #region Disposal

        public void Dispose()
        {
            if (_disposed) return;
            lock (_disposeLock)
            {
                if (_disposed) return;
                // Set before anything else, so IsEnabled turns new entries away while the backlog
                // drains.
                _disposing = true;

                // Kill the housekeeping timer first so it does not fire during dispose.
                try { _housekeepingTimer.Dispose(); } catch { }

                // In case dispose happens while the writer is still waiting on first-run storage (app closed before
                // the welcome folder pick), release it so it drains and closes cleanly instead of holding the channel.
                _storageReady.TrySetResult(true);

                // Adaptive drain wait: an emergency dump (many ERR entries) can strand a lot of messages in
                // the channel. Wait roughly 1s per 200 entries, clamped to 3..15s; if the writer is still
                // busy after that, cancel it and give it 2 more seconds.
                try
                {
                    // Completing the writer first lets WaitToReadAsync return false once the queue
                    // is empty, so the writer loop ends by itself. From here on, Log's TryWrite
                    // and FlushAllAsync's signal are rejected.
                    _channel.Writer.TryComplete();
                    // Count is read after completion, so it is the final backlog the writer still
                    // has to drain.
                    var count = _channel.Reader.Count;
                    // Roughly one second per 200 queued entries, held to 3..15 s. For example,
                    // 1000 entries give 5 s, 100 entries give 0 and so 3 s, and 10000 entries give
                    // 50 and so 15 s.
                    var seconds = Math.Max(3, Math.Min(15, count / 200));
                    if (!_writerTask.Wait(TimeSpan.FromSeconds(seconds)))
                    {
                        // Cancelling only breaks the WaitToReadAsync wait. The writer's finally
                        // block still drains and writes what is left, which is why it gets 2 more
                        // seconds.
                        _shutdownCts.Cancel();
                        _writerTask.Wait(TimeSpan.FromSeconds(2));
                    }
                }
                catch (Exception) { }

                try { _shutdownCts.Dispose(); } catch { }
                // Set last, after the writer has stopped. The unlocked check in the first line of
                // Dispose can therefore only skip a dispose that has fully finished.
                _disposed = true;
            }
        }

        #endregion
    }
}
