using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using System.Windows;
using System.Windows.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.TouchPanel
{
    public sealed partial class TouchPanelRuntime : IDisposable
    {
        /// <summary>Launch a borderless always-on-top window on the configured monitor for this panel.</summary>
        public void LaunchLocalWindow(TouchPanelConfig config)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            // Invoke runs synchronously on the UI thread. The lookup and the insert below
            // therefore cannot interleave with another launch for the same panel.
            dispatcher.Invoke(() =>
            {
                try
                {
                    // A panel gets at most one local window. A second launch only brings the
                    // existing one to the front.
                    if (_localWindows.TryGetValue(config.Id, out var existing))
                    {
                        try { if (existing.IsLoaded) existing.Activate(); } catch { }
                        return;
                    }

                    // Zones on any page, not just the current one, make the window start in
                    // overlay mode.
                    var hasZones = false;
                    if (config.Pages != null)
                    {
                        foreach (var p in config.Pages)
                        {
                            if (p.Widgets != null)
                            {
                                foreach (var w in p.Widgets)
                                {
                                    if (w.Type == WidgetType.TransparentZone) { hasZones = true; break; }
                                }
                            }
                            if (hasZones) break;
                        }
                    }

                    var win = new TouchPanelLocalWindow(
                        config.Id, config.Name, config.Port,
                        config.LocalWindowMonitorIndex,
                        config.Width, config.Height,
                        hasZones,
                        config.LocalWindowShowBar,
                        !string.IsNullOrEmpty(config.RefocusProcessName));

                    // Removing the entry on Closed lets a later launch create a fresh window after
                    // the user closes this one.
                    win.Closed += (s, e) => _localWindows.TryRemove(config.Id, out _);
                    _localWindows[config.Id] = win;
                    win.Show();
                }
                catch (Exception ex)
                {
                    _log?.LogError(MODULE_ID, "TPR-E010", $"Local window launch failed for '{config.Name}': {ex.Message}", ex);
                }
            });
        }

        /// <summary>Switch local window between background and overlay mode based on whether the page has zones.</summary>
        private void SyncOverlayMode(Guid panelId, TouchPanelPage? page)
        {
            if (!_localWindows.TryGetValue(panelId, out var win)) return;
            // Only the given page is checked here, unlike the launch, which scans all pages.
            bool hasZones = page?.Widgets != null && page.Widgets.Any(w => w.Type == WidgetType.TransparentZone);
            // Panels with a refocus process keep the simulator focused.
            bool keepSimFocus = _panels.TryGetValue(panelId, out var p) && !string.IsNullOrEmpty(p.Config?.RefocusProcessName);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            try
            {
                // BeginInvoke does not wait for the UI thread, so callers on other threads are not
                // blocked.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try { win.SetOverlayMode(hasZones); win.SetKeepSimFocus(keepSimFocus); }
                    catch { /* ignore */ }
                }));
            }
            catch { /* ignore */ }
        }

        /// <summary>Toggle the floating bar on an existing local window.</summary>
        public void SetLocalWindowBar(Guid panelId, bool show)
        {
            if (!_localWindows.TryGetValue(panelId, out var win)) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            try
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try { win.SetShowBar(show); }
                    catch { /* ignore */ }
                }));
            }
            catch { /* ignore */ }
        }

        /// <summary>Close a local window for a panel. Safe to call even if no window is open.</summary>
        public void CloseLocalWindow(Guid panelId)
        {
            // The entry is removed first. The Closed handler's own TryRemove then finds nothing,
            // and the entry goes even when there is no dispatcher.
            if (!_localWindows.TryRemove(panelId, out var win)) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.Invoke(() =>
            {
                try { win.Close(); }
                catch { /* ignore */ }
            });
        }

        /// <summary>Close all local windows (on shutdown).</summary>
        private void CloseAllLocalWindows()
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Closing a window removes its entry during this loop. ConcurrentDictionary
            // enumeration tolerates that.
            foreach (var kv in _localWindows)
            {
                var win = kv.Value;
                if (dispatcher != null)
                {
                    dispatcher.Invoke(() =>
                    {
                        try { win.Close(); }
                        catch { /* ignore */ }
                    });
                }
            }
            // Also clears entries whose windows could not be closed because no dispatcher exists.
            _localWindows.Clear();
        }

        private void OnClientConnected(Guid panelId, string clientId)
        {
            if (!_panels.TryGetValue(panelId, out var panel)) return;
            _log?.LogVerbose(MODULE_ID, "TPR-CONN001", $"New client {clientId} on panel '{panel.Config.Name}', sending layout");
            // Reset tracked widget state so the new client receives every widget.
            panel.TrackedState.Clear();
            ReleaseZonesForPanel(panelId);
            // Run off the caller's thread so the connection handler is not held up by the
            // broadcast.
            _ = Task.Run(async () =>
            {
                await BroadcastLayoutAsync(panel);
                // Brief delay to ensure layout is processed before widget states
                await Task.Delay(100);
                // Widget states go out after the layout, and the cleared TrackedState makes every
                // widget report.
                ForceFullPoll(panel);
            });
        }

        private void ForceFullPoll(PanelInstance panel)
        {
            try
            {
                var page = GetCurrentPage(panel);
                if (page == null) return;

                List<TouchPanelWidgetUpdate>? batch = null;
                // Snapshot so a change to the widget list during polling cannot break the
                // enumeration.
                foreach (var widget in page.Widgets.ToArray())
                {
                    // One failing widget is skipped instead of dropping the whole batch.
                    try
                    {
                        var update = PollWidgetState(panel, widget, widget.Id.ToString());
                        if (update != null)
                        {
                            batch ??= new List<TouchPanelWidgetUpdate>();
                            batch.Add(update);
                        }
                    }
                    catch
                    {
                        // Continue with other widgets
                    }
                }

                // Nothing is sent when no widget produced an update.
                if (batch != null && batch.Count > 0)
                    panel.Server.BroadcastWidgetBatchAsync(batch);
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[TPR-FORCE-POLL] Error: {ex.Message}");
            }
        }

        private void OnButtonPressed(Guid panelId, int row, int col, string clientId)
        {
        }

        private void OnWidgetPressed(Guid panelId, string widgetId)
        {
            if (!_panels.TryGetValue(panelId, out var panel)) return;

            var page = GetCurrentPage(panel);
            if (page == null) return;

            var widget = page.Widgets.FirstOrDefault(w => w.Id.ToString() == widgetId);
            if (widget == null) return;
            // Only Button and Display widgets react to presses. The release path applies the same
            // filter.
            if (widget.Type != WidgetType.Button && widget.Type != WidgetType.Display) return;

            RefreshWatchSoon(widget);

            // Mechanical-selection group handling: arm this widget and push updates to siblings.
            if (!string.IsNullOrWhiteSpace(widget.SelectionGroup))
                SetGroupSelection(panel, widget.SelectionGroup, widgetId);

            // Page switching is a panel concern, not a binding action.
            if (widget.PageNavTarget is int pageIndex)
            {
                // Navigation widgets return before bindings are read, so none of their binding
                // slots fire.
                OnPageNavRequested(panelId, pageIndex);
                RefocusSimIfNeeded(panelId);
                return;
            }
            if (widget.PanelNavDirection is int navDir)
            {
                CyclePanel(panel, navDir);
                RefocusSimIfNeeded(panelId);
                return;
            }
            if (widget.PanelNavTargetId is Guid navTarget)
            {
                SwitchToPanel(panel, navTarget);
                RefocusSimIfNeeded(panelId);
                return;
            }

            var binding = widget.GetEffectiveBinding();

            // Early exit: no slots have actions, nothing to do.
            var shortSlot       = GetSlot(binding, PressKind.Short);
            var holdSlot        = GetSlot(binding, PressKind.Hold);
            var doubleTapSlot   = GetSlot(binding, PressKind.DoubleTap);
            bool hasShort       = shortSlot.HasAction;
            bool hasLong        = GetSlot(binding, PressKind.Long).HasAction;
            bool hasHold        = holdSlot.HasAction;
            bool hasRelease     = GetSlot(binding, PressKind.Release).HasAction;
            bool hasDoubleTap   = doubleTapSlot.HasAction;
            // Widgets with no action in any slot return before their input state is created or
            // touched.
            if (!hasShort && !hasLong && !hasHold && !hasRelease && !hasDoubleTap) return;

            _log?.LogVerbose(MODULE_ID, "TPR-PRESS", $"Widget press: {widgetId}");

            // Pure momentary keyboard press (e.g. toggle key): key holds for exactly the press duration, no hold-after logic.
            bool kbHoldOnly = binding.ShortActionMode == PressMode.Single
                              && binding.Short != null
                              && binding.Short.Kind == ButtonBindingStore.ActionKind.Keyboard
                              && binding.Short.KeyboardHold;

            // Short fires immediately on press when no long, hold or double-tap slot has to be told apart from it,
            // and always for keyboard-hold bindings so the key goes down with the press.
            bool shortFiresOnPress = hasShort && (kbHoldOnly || (!hasLong && !hasHold && !hasDoubleTap));

            // Hold timer fires at ShortPressMaxMs when both short and hold are configured.
            // Skip the timer for pure keyboard-hold bindings — they handle their own press-and-release semantics.
            bool holdFiresOnTimer = hasHold && hasShort && !kbHoldOnly;

            // Zero or negative settings fall back to 1000 ms for long, 500 ms for hold and 300 ms
            // for the double-tap window.
            int longThreshold = binding.LongPressMinMs > 0 ? binding.LongPressMinMs : 1000;
            int holdThreshold = binding.ShortPressMaxMs > 0 ? binding.ShortPressMaxMs : 500;
            int dtapWindow    = binding.DoubleTapWindowMs > 0 ? binding.DoubleTapWindowMs : 300;

            var state = GetOrCreateInputState(panelId, widgetId);
            // Stopwatch ticks are monotonic. All press durations and tap windows are measured with
            // them through TicksToMs.
            long nowTicks = Stopwatch.GetTimestamp();

            HeldSnapshot? staleHeld = null;
            bool forwardToDoubleTapSlot = false;
            int gen;
            lock (state.Gate)
            {
                if (state.IsPressed)
                {
                    // A press arrived while the widget was still marked as pressed — an earlier release was lost.
                    // Clear the stale momentary action, then process this as a fresh press.
                    _log?.LogVerbose(MODULE_ID, "TPR-PRESS-STALE", $"Press on {widgetId} while still pressed; clearing the old press first");
                    // The stale held action is only taken inside the lock. It is released at the
                    // ReleaseHeld call after the lock, so the action never runs while Gate is
                    // held.
                    staleHeld = TakeHeldLocked(state);
                }

                // Every per-press flag is reset here, so nothing from the previous press leaks
                // into the release logic of this one.
                state.IsPressed         = true;
                state.PressStartTicks   = nowTicks;
                state.LongFired         = false;
                state.HoldStarted       = false;
                state.ShortFiredOnPress = false;
                state.DoubleTapFired    = false;
                // Token identifying this press. Async callbacks (the timers) check it so a stale one from
                // a released press can't fire into the next press.
                gen = ++state.PressGeneration;

                // Double-tap detection: second press arrives within the dtap window of the last unclaimed release.
                if (hasDoubleTap
                    && state.LastTapReleaseTicks != 0
                    && TicksToMs(nowTicks - state.LastTapReleaseTicks) <= dtapWindow)
                {
                    // Close the double-tap window now.
                    try { state.DoubleTapTimer?.Dispose(); } catch { /* ignore */ }
                    // Clearing LastTapReleaseTicks stops a third quick press from counting as
                    // another double-tap. A window callback already queued still carries its old
                    // release tick, which no longer matches.
                    state.DoubleTapTimer        = null;
                    state.LastTapReleaseTicks   = 0;
                    // DoubleTapFired makes the release skip Long, Short and the new double-tap
                    // window for this press.
                    state.DoubleTapFired        = true;
                    forwardToDoubleTapSlot      = true;
                }
                // Mark short as fired on press so the release does not fire it again.
                else if (shortFiresOnPress) state.ShortFiredOnPress = true;
            }

            if (staleHeld != null) ReleaseHeld(staleHeld);

            try
            {
                if (forwardToDoubleTapSlot)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-DTAP", $"Double-tap: {widgetId}");
                    // Returning here means a double-tap press never arms hold or long timers and
                    // never fires Short on press.
                    FireSlot(doubleTapSlot, ref state.StepIndex[(int)PressKind.DoubleTap], widget, state, pressedCtx: true, panelId);
                    RefocusSimIfNeeded(panelId);
                    return;
                }

                // Immediate short fire on press.
                if (shortFiresOnPress)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-PRESS-IMM", $"Short on press: {widgetId}");
                    FireSlot(shortSlot, ref state.StepIndex[(int)PressKind.Short], widget, state, pressedCtx: true, panelId);
                }

                // Hold — timer at ShortPressMaxMs when a short action is also configured.
                if (hasHold)
                {
                    // A guard is only checked for non-Single hold slots that have a Gate. If it
                    // evaluates false, no hold starts for this press.
                    if (holdSlot.Mode == PressMode.Single || holdSlot.Gate == null || EvaluateGuardCondition(holdSlot.Gate))
                    {
                        if (holdFiresOnTimer)
                        {
                            lock (state.Gate)
                            {
                                // Checked again under the lock because a release can arrive
                                // between the first lock and this point. Without it, a timer would
                                // be armed for a press that has already ended.
                                if (state.IsPressed && state.PressGeneration == gen)
                                    state.HoldTimer = new Timer(_ => StartHold(panelId, widget, binding, state, gen), null, holdThreshold, Timeout.Infinite);
                            }
                        }
                        else
                        {
                            // No short action to wait for (or a keyboard-hold binding) — start hold immediately on press.
                            StartHold(panelId, widget, binding, state, gen);
                        }
                    }
                }

                // Long-press timer — armed when a long action exists, fires Long if held past threshold.
                if (hasLong)
                {
                    lock (state.Gate)
                    {
                        // Timers fire no sooner than 50 ms. With LongPressMinMs 20, the timer
                        // waits 50 ms, but the release fallback still uses 20.
                        if (state.IsPressed && state.PressGeneration == gen)
                            state.LongTimer = new Timer(_ => OnLongPressTimer(panelId, widget, binding, state, gen), null, Math.Max(50, longThreshold), Timeout.Infinite);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "TPR-PRESS-E", $"Press handling failed: {ex.Message}", ex);
            }

            RefocusSimIfNeeded(panelId);
        }

        /// <summary>
        /// Marks <paramref name="widgetId"/> as the armed member of <paramref name="group"/> (exclusive)
        /// and broadcasts the refreshed state to every widget in the group so the highlight moves.
        /// </summary>
        private void SetGroupSelection(PanelInstance panel, string group, string widgetId)
        {
            // No change — nothing to push.
            if (panel.ArmedByGroup.TryGetValue(group, out var prev) && prev == widgetId)
                return;

            // Stored even when there is no current page, so the selection survives until the next
            // poll.
            panel.ArmedByGroup[group] = widgetId;

            var page = GetCurrentPage(panel);
            if (page == null) return;

            List<TouchPanelWidgetUpdate>? batch = null;
            foreach (var w in page.Widgets.ToArray())
            {
                if (string.IsNullOrWhiteSpace(w.SelectionGroup)) continue;
                // Group names match case-insensitively, so "Radio" and "radio" form one group.
                if (!string.Equals(w.SelectionGroup, group, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var upd = PollWidgetState(panel, w, w.Id.ToString());
                    if (upd != null)
                    {
                        batch ??= new List<TouchPanelWidgetUpdate>();
                        batch.Add(upd);
                    }
                }
                catch (Exception ex)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-SEL-E", $"Group refresh failed for {w.Id}: {ex.Message}");
                }
            }

            if (batch != null && batch.Count > 0)
                panel.Server.BroadcastWidgetBatchAsync(batch);
        }

        private void OnWidgetReleased(Guid panelId, string widgetId)
        {
            // No input state means no press was ever recorded for this widget, so there is nothing
            // to release.
            if (!_inputStates.TryGetValue(InputKey(panelId, widgetId), out var state)) return;

            HeldSnapshot? held;
            double heldMs;
            bool longFired, holdStarted, shortFiredOnPress, doubleTapFired;

            lock (state.Gate)
            {
                if (!state.IsPressed) return; // don't re-arm a double-tap on a doubled release, or run the release paths without a matching press
                long nowTicks  = Stopwatch.GetTimestamp();
                // Measured under the lock so duration and flags come from the same press.
                heldMs         = TicksToMs(nowTicks - state.PressStartTicks);
                longFired      = state.LongFired;
                holdStarted    = state.HoldStarted;
                shortFiredOnPress = state.ShortFiredOnPress;
                doubleTapFired = state.DoubleTapFired;
                held           = TakeHeldLocked(state);
            }

            // The held action is released before the panel and widget lookups. A press on a
            // removed widget or panel therefore still lets go of its held action.
            ReleaseHeld(held); // release any ongoing hold action
            _log?.LogVerbose(MODULE_ID, "TPR-RELEASE", $"Widget release: {widgetId} held={heldMs:F0}ms");

            // Resolve widget on current page (or search all pages for switch-away release).
            if (!_panels.TryGetValue(panelId, out var panel)) return;
            var widget = FindWidgetForRelease(panel, widgetId);
            if (widget == null) return;
            if (widget.Type != WidgetType.Button && widget.Type != WidgetType.Display) return;

            var binding         = widget.GetEffectiveBinding();
            var shortReleaseSlot= GetSlot(binding, PressKind.Short);
            var longSlot        = GetSlot(binding, PressKind.Long);
            var releaseSlot     = GetSlot(binding, PressKind.Release);

            bool hasShort       = shortReleaseSlot.HasAction;
            bool hasLong        = longSlot.HasAction;
            bool hasReleaseAct  = releaseSlot.HasAction;
            bool hasDoubleTap   = GetSlot(binding, PressKind.DoubleTap).HasAction;
            int longThreshold   = binding.LongPressMinMs > 0 ? binding.LongPressMinMs : 1000;
            int dtapWindow      = binding.DoubleTapWindowMs > 0 ? binding.DoubleTapWindowMs : 300;

            try
            {
                // Just-released fallback for long press: if the timer hasn't fired yet but hold time crossed the threshold, fire it now.
                if (hasLong && !longFired && !doubleTapFired && heldMs >= longThreshold)
                {
                    longFired = true;
                    // Set under the lock so a long timer that is about to run sees LongFired and
                    // does not fire Long a second time.
                    lock (state.Gate) state.LongFired = true;
                    _log?.LogVerbose(MODULE_ID, "TPR-LONG", $"Long press (on release): {widgetId}");
                    FireSlot(longSlot, ref state.StepIndex[(int)PressKind.Long], widget, state, pressedCtx: false, panelId);
                }

                // Skip short/dtap if any other press kind fired or a hold is in progress — paths are mutually exclusive.
                if (!longFired && !doubleTapFired && !shortFiredOnPress && !holdStarted)
                {
                    // With a double-tap slot, Short is not fired on release. The release opens the
                    // double-tap window instead, and a second press within it becomes a
                    // double-tap.
                    if (hasDoubleTap)
                    {
                        long releaseTicks = Stopwatch.GetTimestamp();
                        lock (state.Gate)
                        {
                            // The next press compares its timestamp against this value to detect a
                            // double-tap.
                            state.LastTapReleaseTicks = releaseTicks;
                            try { state.DoubleTapTimer?.Dispose(); } catch { /* ignore */ }
                            state.DoubleTapTimer = new Timer(
                                _ => OnDoubleTapWindowExpired(panelId, widget, binding, state, releaseTicks),
                                null, Math.Max(50, dtapWindow), Timeout.Infinite);
                        }
                    }
                    else if (hasShort)
                    {
                        _log?.LogVerbose(MODULE_ID, "TPR-SHORT", $"Short press: {widgetId}");
                        FireSlot(shortReleaseSlot, ref state.StepIndex[(int)PressKind.Short], widget, state, pressedCtx: false, panelId);
                    }
                }

                // The release action fires whichever path ran before it, including after a long
                // press or a double-tap.
                if (hasReleaseAct)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-REL-ACT", $"Release action: {widgetId}");
                    FireSlot(releaseSlot, ref state.StepIndex[(int)PressKind.Release], widget, state, pressedCtx: false, panelId);
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "TPR-REL-E001", $"Release handling failed: {ex.Message}", ex);
            }

            RefocusSimIfNeeded(panelId);
        }

        /// <summary>
        /// Cancels an in-progress press without firing its short/long/release action.
        /// Any held momentary action is released first, so nothing is left stuck down.
        /// </summary>
        private void OnWidgetCancelled(Guid panelId, string widgetId)
        {
            if (!_inputStates.TryGetValue(InputKey(panelId, widgetId), out var state)) return;

            HeldSnapshot? held;
            lock (state.Gate)
            {
                // A cancel without an active press does nothing. A cancelled press never fires
                // Short, Long or Release.
                if (!state.IsPressed) return;
                held = TakeHeldLocked(state);
            }

            ReleaseHeld(held);
            _log?.LogVerbose(MODULE_ID, "TPR-CANCEL", $"Widget press cancelled: {widgetId}");
        }

        private TouchPanelWidget? FindWidgetForRelease(PanelInstance panel, string widgetId)
        {
            // Try current page first.
            var page = GetCurrentPage(panel);
            var widget = page?.Widgets.ToArray().FirstOrDefault(w => w != null && w.Id.ToString() == widgetId);
            if (widget != null) return widget;
            // Widget may belong to a page the panel switched away from during the hold.
            foreach (var p in panel.Config.Pages.ToArray())
            {
                if (p?.Widgets == null) continue;
                var w = p.Widgets.ToArray().FirstOrDefault(w => w != null && w.Id.ToString() == widgetId);
                if (w != null) return w;
            }
            // Widget may have been removed from the config entirely.
            return null;
        }

        // ── Timer callbacks ───────────────────────────────────────────────────────

        private void OnLongPressTimer(Guid panelId, TouchPanelWidget widget,
            ButtonBindingStore.ButtonBinding binding, WidgetInputState state, int gen)
        {
            try
            {
                lock (state.Gate)
                {
                    // The generation check drops a timer left over from an earlier press. The
                    // LongFired check stops a second fire when the release fallback has already
                    // fired Long for this press.
                    if (!state.IsPressed || state.PressGeneration != gen || state.LongFired) return;
                    state.LongFired = true;
                    try { state.LongTimer?.Dispose(); } catch { /* ignore */ }
                    state.LongTimer = null;
                }

                _log?.LogVerbose(MODULE_ID, "TPR-LONG", $"Long press: {widget.Id}");
                // Fired outside the lock, as momentary, like the other press-time actions.
                FireSlot(GetSlot(binding, PressKind.Long), ref state.StepIndex[(int)PressKind.Long], widget, state, pressedCtx: true, panelId);
                RefocusSimIfNeeded(panelId);
            }
            catch (Exception ex)
            {
                // Runs on a thread-pool timer. An unhandled exception there would end the process,
                // so it is only logged.
                _log?.LogVerbose(MODULE_ID, "TPR-LONG-E", $"Long press failed: {ex.Message}");
            }
        }
    }
}
