using HidSharp;

namespace HangarControl.Devices;

/// <summary>
/// Output path for the Logitech Flight Control Panel (and any other panel that
/// commands LEDs/displays via vendor HID feature reports).
///
/// All output comes from a dedicated thread that owns the only HidStream:
///   - reports are staged, not fire-and-forget; the writer sends the most recent
///     one (last value wins)
///   - failure -> exponential backoff (0.5s .. 30s) and periodic stream reopen
///   - periodic re-send of the last report so a panel that silently power-cycled
///     comes back without a restart
///   - quiet logging: one transition message, then milestone messages,
///     never a line per packet
/// </summary>
internal sealed class LogitechPanelLink
{
    private static readonly HangarControl.Diagnostics.Interfaces.ILogService? _log = App.Logger;

    private const int RefreshIntervalMs = 2000;
    private const int FirstWriteBackoffMs = 500;
    private const int MaxWriteBackoffMs = 30_000;
    private const int FirstReadBackoffMs = 100;
    private const int MaxReadBackoffMs = 5000;
    private const int ReopenEveryNFailures = 3;
    private const int StillFailingLogMs = 5 * 60 * 1000;
    private const int ReadStillFailingNoticeAt = 10;

    private readonly HidDevice _hid;
    private readonly string _moduleId, _prefix, _name, _what;

    private HidStream? _stream;
    /// <summary>Bumped on every reopen so a reader parked on an old stream can
    /// tell that its stream was replaced</summary>
    private int _generation;
    private volatile bool _closing, _closed;

    private byte[]? _staged;
    /// <summary>Last report the panel is known to have accepted; null = unknown
    /// (startup/reopen), which forces the next staged report</summary>
    private byte[]? _lastSent;
    private long _lastSentTick;

    private int _writeFailures;
    private long _firstWriteFailureTick;
    private long _nextWriteAttemptTick, _lastStillFailingLogTick;

    private readonly object _streamLock = new(), _stageLock = new();
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _writer;

    private int _readFailures;
    private long _firstReadFailureTick;

    public LogitechPanelLink(HidDevice hid, string moduleId, string eventPrefix,
                             string displayName, string what)
    {
        _hid = hid;
        _moduleId = moduleId;
        _prefix = eventPrefix;
        _name = string.IsNullOrWhiteSpace(displayName) ? "Logitech panel" : displayName;
        _what = what;
    }

    public bool IsOpen { get { lock (_streamLock) return _stream != null && !_closed; } }

    public bool IsClosed => _closing || _closed;

    /// <summary>
    /// Opens the panel and starts the output thread if needed.
    /// False = panel not on HID/busy or the link is closed; the caller keeps
    /// retrying at its own cadence.
    /// </summary>
    public bool Open()
    {
        lock (_streamLock)
        {
            if (_closing || _closed) return false;
            if (_stream == null)
            {
                try
                {
                    if (!_hid.TryOpen(out var s) || s == null) return false;
                    // Reads block until the panel sends data. A TimeoutException is still caught
                    // and simply retried.
                    s.ReadTimeout = Timeout.Infinite;
                    _stream = s;
                    _generation++;
                }
                catch { return false; }
            }
        }
        StartWriter();
        return true;
    }

    /// <summary>
    /// Stage the next image/feature state. Never blocks. Returns false if the
    /// link is closed or the report equals the one already staged.
    /// </summary>
    public bool Stage(byte[] report)
    {
        if (_closing || _closed) return false;
        lock (_stageLock)
        {
            // Equal content is a no-op. The clone lets the caller reuse its buffer after Stage
            // returns.
            if (_staged != null && BytesEqual(_staged, report)) return false;
            _staged = (byte[])report.Clone();
        }
        _wake.Set();
        return true;
    }

    /// <summary>
    /// Blocking read with transparent reconnect. Returns the number of bytes read,
    /// or -1 when the caller should stop (close requested or keepRunning returned false).
    /// </summary>
    public int Read(byte[] buffer, Func<bool> keepRunning)
    {
        while (keepRunning() && !_closing && !_closed)
        {
            HidStream? s;
            int gen;
            lock (_streamLock) { s = _stream; gen = _generation; }

            if (s == null)
            {
                if (TryReopen(gen)) continue;
                NoteReadFailure(null);
                if (!SleepWhile(keepRunning, ReadBackoffMs())) return -1;
                continue;
            }

            try
            {
                int read = s.Read(buffer, 0, buffer.Length);
                if (_readFailures > 0) NoteReadRecovered();
                return read;
            }
            catch (TimeoutException) { continue; }
            catch (Exception ex)
            {
                if (!keepRunning() || _closing || _closed) return -1;
                // The stream was swapped or disposed under this read by a reopen or close, so the
                // error is not counted and the loop retries with the current stream.
                lock (_streamLock) { if (gen != _generation) continue; }

                NoteReadFailure(ex);
                // Every third consecutive read failure also reopens the stream.
                if (_readFailures % ReopenEveryNFailures == 0) TryReopen(gen);
                if (!SleepWhile(keepRunning, ReadBackoffMs())) return -1;
            }
        }
        return -1;
    }

    /// <summary>Stops the writer (best-effort flush) and releases the HID stream.</summary>
    public void Close(int flushTimeoutMs = 500)
    {
        Thread? w;
        lock (_stageLock)
        {
            // _closing is set under _stageLock, the same lock StartWriter checks, so no writer can
            // start after the writer reference is captured here.
            if (_closing || _closed) return;
            _closing = true;
            w = _writer;
        }
        _wake.Set();                  // Writer does one final flush
        // A writer calling Close would deadlock joining itself. The join is bounded by
        // flushTimeoutMs.
        if (w != null && w != Thread.CurrentThread)
            try { w.Join(flushTimeoutMs); } catch { }

        HidStream? s;
        lock (_streamLock)
        {
            _closed = true;
            s = _stream;
            _stream = null; _generation++;
        }
        try { s?.Dispose(); } catch { }
        _wake.Set();                  // Release a reader
    }

    // ── Writer ------------------------------------------------------------------

    private void StartWriter()
    {
        lock (_stageLock)
        {
            if (_writer != null || _closing || _closed) return;
            _writer = new Thread(WriterLoop) { Name = _moduleId + "-Output", IsBackground = true };
            _writer.Start();
        }
    }

    private void WriterLoop()
    {
        try
        {
            while (!_closed)
            {
                int wait;
                lock (_stageLock) wait = NextWakeMs_NoLock();

                if (wait > 0) _wake.WaitOne(wait);
                // Close sets _closed after its join times out, so a writer that wakes late exits
                // without touching the disposed stream.
                if (_closed) return;

                // Read before sending: if closing was already set, this pass was the final flush.
                // A close that arrives during the send is handled on the next pass, which Close
                // wakes.
                bool closing = _closing;
                TrySend();
                if (closing) return;          // Final flush done
            }
        }
        catch (Exception ex)
        {
            // Errors raised after the link closed are expected and are not logged.
            if (!_closed)
                _log?.LogError(_moduleId, _prefix + "-074",
                    $"Output thread for {_name} stopped unexpectedly", ex);
        }
    }

    /// <summary>Milliseconds until there is something worth sending (<=0 = send now)</summary>
    private int NextWakeMs_NoLock()
    {
        // With nothing staged the writer still wakes every 2 s; Stage sets _wake to start sending
        // at once.
        if (_staged == null) return RefreshIntervalMs;
        long now = Environment.TickCount64;

        if (_writeFailures > 0)
            return (int)Math.Clamp(_nextWriteAttemptTick - now, 10, MaxWriteBackoffMs);

        if (_lastSent == null || !BytesEqual(_staged, _lastSent)) return 0;
        // Time left until the periodic re-send. For example, last sent 1500 ms ago gives 2000 -
        // 1500 = 500 ms.
        return (int)Math.Clamp(RefreshIntervalMs - (now - _lastSentTick), 10, RefreshIntervalMs);
    }

    private void TrySend()
    {
        byte[] report; lock (_stageLock) 
        {
            if (_staged == null) return;
            long now = Environment.TickCount64;

            // While closing the backoff is ignored so the final flush is still attempted
            if (!_closing && _writeFailures > 0 && now < _nextWriteAttemptTick) return;

            bool changed = _lastSent == null || !BytesEqual(_staged, _lastSent);
            // The unchanged report is re-sent every 2 s so a panel that lost its state gets it
            // back.
            bool refresh = now - _lastSentTick >= RefreshIntervalMs;
            if (!changed && !refresh) return;
            // Taking the reference outside the lock is fine because Stage always stores a fresh
            // clone and never changes an array in place.
            report = _staged;
        }

        HidStream? s; int gen;
        lock (_streamLock) { s = _stream; gen = _generation; }

        if (s == null)
        {
            if (_closing || _closed) return;
            if (TryReopen(gen))
                lock (_streamLock) { s = _stream; gen = _generation; }
            // An open failure counts as a write failure, so it gets the same backoff and logging.
            if (s == null) { OnWriteFailed("the panel could not be opened", gen); return; }
        }

        try { s.SetFeature(report); }
        catch (Exception ex)
        {
            if (_closed) return;
            bool streamChanged;
            lock (_streamLock) { streamChanged = gen != _generation; }
            // The failure came from a stream that was replaced meanwhile; clearing _lastSent
            // forces a resend on the new stream without adding a failure or a backoff.
            if (streamChanged) { lock (_stageLock) _lastSent = null; return; }   // Reopened; retry at once
            OnWriteFailed(ex.Message, gen); return;
        }

        OnWriteSucceeded(report);
    }

    private void OnWriteFailed(string reason, int gen)
    {
        reason = (reason ?? "unknown error").Trim().TrimEnd('.');
        long now = Environment.TickCount64;
        int failures;
        long firstFailure;
        bool first = false, stillFailing = false;

        lock (_stageLock)
        {
            _writeFailures++;
            failures = _writeFailures;
            // Only the first failure logs right away. After that, a still-failing message is
            // logged at most every 5 minutes.
            if (failures == 1) { _firstWriteFailureTick = now; _lastStillFailingLogTick = now; first = true; }
            else if (now - _lastStillFailingLogTick >= StillFailingLogMs) { _lastStillFailingLogTick = now; stillFailing = true; }
            firstFailure = _firstWriteFailureTick;
            int shift = Math.Min(failures - 1, 6);
            // Delay doubles per consecutive failure with the shift capped at 6: 500, 1000, 2000,
            // 4000, 8000, 16000 ms, then 500<<6 = 32000 clamps to 30000 ms from the seventh
            // failure on.
            _nextWriteAttemptTick = now + Math.Min(MaxWriteBackoffMs, FirstWriteBackoffMs << shift);
            _lastSent = null;   // Unknown device state — re-send on the next good write
        }

        if (first)
            _log?.LogWarning(_moduleId, _prefix + "-071",
                $"Could not update the {_what} on {_name}: {reason}. Retrying quietly with a growing delay " +
                "and reopening the panel if it keeps failing.");
        else if (stillFailing)
            _log?.LogWarning(_moduleId, _prefix + "-073",
                $"The {_what} on {_name} still cannot be updated: {failures} failed attempts over " +
                $"{(now - firstFailure) / 60000} min. Last error: {reason}.");

        // Every third consecutive failure (3, 6, 9, …) also reopens the stream.
        if (failures % ReopenEveryNFailures == 0) TryReopen(gen);
    }

    private void OnWriteSucceeded(byte[] report)
    {
        long now = Environment.TickCount64;
        int failures; long firstFailure;
        lock (_stageLock)
        {
            failures = _writeFailures;
            firstFailure = _firstWriteFailureTick;
            _writeFailures = 0;
            _nextWriteAttemptTick = 0;
            _lastSent = report;
            _lastSentTick = now;
        }

        if (failures > 0)
            _log?.LogInfo(_moduleId, _prefix + "-072",
                $"The {_what} on {_name} are updating again after {failures} failed attempt(s) over " +
                $"{(now - firstFailure) / 1000}s.");
    }

    // ── Reconnect and reader side ----------------------------------------------

    private bool TryReopen(int seenGeneration)
    {
        HidStream? old; bool fresh = false;
        lock (_streamLock)
        {
            if (_closing || _closed) return false;
            // Another thread already replaced the stream this caller saw; tearing it down again
            // would throw away a working stream.
            if (_generation != seenGeneration && _stream != null) return true;   // Someone else reopened
            old = _stream; _stream = null;
            try { old?.Dispose(); } catch { }
            try
            {
                if (_hid.TryOpen(out var s) && s != null) { s.ReadTimeout = Timeout.Infinite; _stream = s; fresh = true; }
            }
            catch { }
            // Bumped even when the open failed, so a reader or writer holding the disposed stream
            // sees a new generation.
            _generation++;
        }
        if (fresh)
        {
            _log?.LogVerbose(_moduleId, _prefix + "-075", $"Reopened {_name}");
            // Clearing the next-attempt time lets the staged report go out after the 10 ms floor
            // instead of waiting out the old backoff.
            lock (_stageLock) { _lastSent = null; _nextWriteAttemptTick = 0; }
            _wake.Set();          // Push the staged image out again immediately
        }
        return fresh;
    }

    private void NoteReadFailure(Exception? ex)
    {
        _readFailures++;
        if (_readFailures == 1)
        {
            _firstReadFailureTick = Environment.TickCount64;
            _log?.LogWarning(_moduleId, _prefix + "-043",
                $"Lost input from {_name}" + (ex != null ? $" ({ex.GetType().Name}: {ex.Message})" : " (the panel could not be opened)") +
                ". Reconnecting in the background.");
        }
        else if (_readFailures == ReadStillFailingNoticeAt)
            _log?.LogWarning(_moduleId, _prefix + "-042",
                $"Still no input from {_name} after {_readFailures} attempts. HC keeps trying every " +
                $"{MaxReadBackoffMs / 1000}s and picks the panel up again as soon as it answers.");
    }

    private void NoteReadRecovered()
    {
        long seconds = (Environment.TickCount64 - _firstReadFailureTick) / 1000;
        _log?.LogInfo(_moduleId, _prefix + "-046",
            $"Input from {_name} is back after {_readFailures} failed attempt(s) over {seconds}s.");
        _readFailures = 0;
    }

    private int ReadBackoffMs()
    {
        int shift = Math.Min(Math.Max(_readFailures - 1, 0), 6);
        // Read backoff follows the same doubling: 100, 200, 400, 800, 1600, 3200 ms, then 6400
        // clamps to 5000 ms.
        return Math.Min(MaxReadBackoffMs, FirstReadBackoffMs << shift);
    }

    /// <summary>Sleep but wake early on close</summary>
    private bool SleepWhile(Func<bool> keepRunning, int ms)
    {
        long until = Environment.TickCount64 + ms;
        while (keepRunning() && !_closing && !_closed)
        {
            long left = until - Environment.TickCount64;
            if (left <= 0) return true;
            // Sleeping in slices of at most 100 ms means close or keepRunning is noticed within
            // about 100 ms.
            Thread.Sleep((int)Math.Min(left, 100));
        }
        return false;
    }

    private static bool BytesEqual(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);
}
