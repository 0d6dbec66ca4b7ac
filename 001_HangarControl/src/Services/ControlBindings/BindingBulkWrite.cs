namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Gathers binding-file writes into one save.
///
/// A held write is never lost: it is flushed on the dispatcher at Send priority once a flush
/// is armed, at process exit, and when the dispatcher shuts down.
///
/// One static instance serves every binding file. A flush runs the held writers for ALL files.
/// </summary>
public static class BindingBulkWrite
{
    private static readonly object s_lock = new();
    /// <summary>
    /// Keys compare case-insensitively, so two spellings of one path share a slot and only the
    /// later writer runs.
    /// </summary>
    private static readonly Dictionary<string, Action> s_held = new(StringComparer.OrdinalIgnoreCase);
    private static bool s_open;
    private static bool s_exitHooked;
    private static System.Windows.Threading.Dispatcher? s_hookedDispatcher;

    /// <summary>
    /// Set on the thread that runs a flush, so writers called from it write straight through
    /// instead of being held again or arming another flush.
    /// </summary>
    [ThreadStatic]
    private static bool t_flushing;

    /// <summary>
    /// Registers a save as pending while a flush is armed.
    /// Returns false when no flush is armed or a flush is already running - the writer must
    /// then write now.
    /// </summary>
    public static bool TryHold(string key, Action flush)
    {
        if (t_flushing)
            return false;

        lock (s_lock)
        {
            if (!s_open)
                return false;
            // A later save of the same file simply replaces the earlier one - the file must
            // end the window with the newest content, not both, and not alternating.
            s_held[key] = flush;
            return true;
        }
    }

    /// <summary>True when this file already has a save waiting, so a flush is pending for it.</summary>
    public static bool IsHolding(string key)
    {
        lock (s_lock)
            return s_held.ContainsKey(key);
    }

    /// <summary>
    /// Called after every binding-file write that went through. Arms one flush, raised at Send
    /// priority on the UI dispatcher.
    /// </summary>
    public static void AfterWrite()
    {
        if (t_flushing)
            return;

        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Only the UI thread arms a flush. On any other thread nothing is armed, TryHold keeps
            // returning false, and every save writes immediately.
            if (dispatcher is null || dispatcher.HasShutdownStarted || !dispatcher.CheckAccess())
                return;

            lock (s_lock)
            {
                if (s_open)
                    return;
                // Opened before the BeginInvoke, so saves made until the flush runs are held, one
                // per key.
                s_open = true;
                HookExit(dispatcher);
            }

            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (Action)FlushAll);
        }
        catch
        {
            // No dispatcher queue to flush on would strand the holders - write now instead.
            FlushAll();
        }
    }

    /// <summary>
    /// Writes every held file once. Safe to call at any time and from any of the flush points.
    ///
    /// Takes the batch and closes the window under the lock, then performs the writes with the
    /// lock released, so no other caller waits behind the disk.
    /// </summary>
    public static void FlushAll()
    {
        List<Action> batch;
        lock (s_lock)
        {
            // Closed even when nothing is held, so the next AfterWrite can arm again.
            s_open = false;
            if (s_held.Count == 0)
                return;
            batch = new List<Action>(s_held.Values);
            s_held.Clear();
        }

        // Restored rather than reset, so a FlushAll nested inside a writer leaves the outer
        // flush's flag in place.
        bool wasFlushing = t_flushing;
        t_flushing = true;
        try
        {
            foreach (var flush in batch)
            {
                try { flush(); }
                catch
                {
                    // One file failing to write must not strand the rest of the batch.
                }
            }
        }
        finally
        {
            t_flushing = wasFlushing;
        }
    }

    private static void HookExit(System.Windows.Threading.Dispatcher dispatcher)
    {
        // Process exit would otherwise lose the last edit made in a quiet window.
        if (!s_exitHooked)
        {
            s_exitHooked = true;
            try { AppDomain.CurrentDomain.ProcessExit += (_, __) => FlushAll(); }
            catch { }
        }

        // Per dispatcher, not once ever: a new dispatcher gets its own shutdown hook.
        if (!ReferenceEquals(s_hookedDispatcher, dispatcher))
        {
            s_hookedDispatcher = dispatcher;
            try { dispatcher.ShutdownStarted += (_, __) => FlushAll(); }
            catch { }
        }
    }
}
