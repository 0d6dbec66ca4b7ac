using System.Collections.Concurrent;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using ButtonBindingStore = HangarControl.Services.ControlBindings.ButtonBindingStore;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;
using Library = HangarControl.Services.DCS.AircraftLibrary;

namespace HangarControl.Services.TouchPanel;

public sealed partial class TouchPanelRuntime : IDisposable
{
    // ---------------------------------------------------------------
    // Physical input -> zone action routing
    // ---------------------------------------------------------------

    /// <summary>
    /// Receives every physical token (already qualified by device id by the Keys/DMap
    /// tapping). Fires the zone action of a panel whose engaged zone is anchored on this
    /// token. The actions are run through the action executor, so the emitted
    /// SimConnect event / keybind lands in the live aircraft.
    /// </summary>
    private void OnPhysicalToken(string deviceId, string token, int steps)
    {
        // An empty device or token, or a non-positive step count, fires nothing.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(token) || steps <= 0) return;

        // Targets are resolved under the lock, but the "armed" gate is checked when we act:
        // arming is only meant to decide which zone WINS a simultaneous press.
        List<(Guid PanelId, string ZoneId)> targets = new();
        lock (_zoneLock)
        {
            if (_engagedZones.Count == 0) return;
            // Copy the targets and leave the lock before acting, so zone actions never execute
            // while _zoneLock is held.
            foreach (var kv in _engagedZones)
                foreach (var zoneId in kv.Value)
                    targets.Add((kv.Key, zoneId));
        }
        if (targets.Count == 0) return;

        foreach (var (panelId, widgetId) in targets)
        {
            // The panel may have been removed since the snapshot; its zones are skipped.
            if (!_panels.TryGetValue(panelId, out var pi)) continue;
            var page = GetCurrentPage(pi);
            var widget = page?.Widgets.FirstOrDefault(w => w.Id.ToString() == widgetId);
            if (widget?.ZoneActions == null) continue;

            string? armedId;
            // Arming is read again for each target, under the lock, so it reflects the state when
            // this zone acts rather than the snapshot.
            lock (_zoneLock) { _armedZoneByPanel.TryGetValue(panelId, out armedId); }
            if (!string.IsNullOrEmpty(armedId) && armedId != widgetId)
            {
                // This zone isn't the armed one: it yields when the armed zone on the
                // same key/knob owns the press.
                var armed = page?.Widgets.FirstOrDefault(w => w.Id.ToString() == armedId);
                if (ZoneYieldsToArmed(armed, deviceId, token)) continue;
            }

            foreach (var za in widget.ZoneActions)
            {
                if (za.Command == null) continue;
                if (!string.Equals(za.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) continue;
                // InputToken wins; otherwise a non-negative ButtonIndex is compared as its decimal
                // text, so index 3 matches token "3". With neither, the action never fires.
                var za_token = !string.IsNullOrEmpty(za.InputToken) ? za.InputToken
                             : za.ButtonIndex >= 0 ? za.ButtonIndex.ToString() : null;
                if (za_token is null || !string.Equals(za_token, token, StringComparison.OrdinalIgnoreCase)) continue;

                int times = ZoneAccelSteps(widget!, za, steps);
                // The burst is disposed at the end of this action's iteration, after all its
                // repetitions.
                using var burst = HangarControl.Services.SimConnect.ApBugBurst.Repeat(times);
                for (int i = 0; i < times; i++)
                {
                    // A failing repetition is logged and the remaining ones still run.
                    try { ActionExecutor.Execute(za.Command); }
                    catch (Exception ex)
                    {
                        _log?.LogVerbose(MODULE_ID, "TPR-ZONE-ACT",
                            $"Zone action error: {ex.Message}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Background send channel for gauge bridge traffic: keeps the hardware tick off the
    /// bridge send path when the bridge client is busy or cold.
    /// </summary>
    private void QueueBridgeSend(Func<Task> start)
    {
        // The lock makes reading and replacing the tail one step, so two callers never chain onto
        // the same predecessor. A link never faults because its exception is caught, so the chain
        // keeps running.
        lock (_bridgeSendGate)
        {
            // Each send chains onto the previous tail, so launches run one at a time, in call
            // order, on the thread pool. Only the launch is ordered: the Task that start returns
            // is not awaited, so its fault is not seen here and callers observe it themselves, as
            // FireGaugeBEvent does.
            _bridgeSendTail = _bridgeSendTail.ContinueWith(
                _ =>
                {
                    try { start(); }
                    catch (Exception ex)
                    {
                        _log?.LogWarning(MODULE_ID, "TPR-GW-QUEUE",
                            $"Gauge bridge send failed: {ex.Message}");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }

    /// <summary>Gauge B: event helper — launch is async (not SimVar lane); no hardware-thread Wait.</summary>
    private void FireGaugeBEvent(string bname, double? bval)
    {
        QueueBridgeSend(() =>
            BridgeService.TriggerBEventWithParamsAsync(bname, bval).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    _log?.LogWarning(MODULE_ID, "TPR-GW-BEVT",
                        $"B: event threw for {bname}: {t.Exception?.GetBaseException().Message}");
                }
                else if (t.IsCompletedSuccessfully && !t.Result)
                {
                    _log?.LogWarning(MODULE_ID, "TPR-GW-BEVT",
                        $"B: event '{bname}' not delivered (WASM bridge not open or trigger rejected). SimConnect events are unaffected.");
                }
                else
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-GW-BEVT", $"B: event sent: {bname} (value {bval})");
                }
            }, TaskScheduler.Default));
    }

    /// <summary>
    /// Starts the bridge warm up on a background thread, at most once every 10 seconds,
    /// so the resolve probe never runs on the caller's thread.
    /// </summary>
    private void WarmBridgeForGauges()
    {
        long now = Environment.TickCount64;
        // Rate gate: a stamp at 50,000 ms blocks calls until 60,000 ms; at 58,000 the check is
        // 50,000 > 48,000, so it returns.
        if (Interlocked.Read(ref _bridgeWarmTicks) > now - 10_000) return;
        // Only one warm up is in flight; a caller losing the claim returns without starting
        // another.
        if (Interlocked.CompareExchange(ref _bridgeWarmBusy, 1, 0) != 0) return;
        // Re-stamp AFTER the claim so repeated calls cannot extend the gate while a warm up runs.
        Interlocked.Exchange(ref _bridgeWarmTicks, now);

        _ = Task.Run(() =>
        {
            try
            {
                var sim = SimConnectService.Instance;
                // When the sim is not connected nothing warms, but the stamp stays, so the next
                // attempt waits the full 10 seconds.
                if (sim != null && sim.IsConnected) BridgeService.WarmUp();
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "TPR-GW-WARM", $"Bridge warm up skipped: {ex.Message}");
            }
            finally
            {
                // Released in finally so a throwing warm up cannot block later ones.
                Interlocked.Exchange(ref _bridgeWarmBusy, 0);
            }
        });
    }

    /// <summary>
    /// Resolves the widget's binding for the setter, writes it by VarType, then refocuses the sim.
    /// A missing panel, page or widget returns without a refocus.
    /// </summary>
    private void OnGaugeWrite(Guid panelId, string widgetId, string setter, double value)
    {
        if (!_panels.TryGetValue(panelId, out var pi)) return;
        var page = GetCurrentPage(pi);
        if (page == null) return;
        var widget = page.Widgets.FirstOrDefault(w => w.Id.ToString() == widgetId);
        if (widget == null) return;

        // Hardware-authored rows win first, then the live default only for auto-synced rows.
        var b = widget.GaugeInputs?.FirstOrDefault(i =>
            string.Equals(i.Setter, setter, StringComparison.OrdinalIgnoreCase));
        var def = !string.IsNullOrEmpty(widget.GaugeId)
            ? GaugeLibraryStore.FindDefaultInput(widget.GaugeId, setter, widget.GaugeVariant)
            : null;
        bool staleVariantRow = b != null && def != null
            && GaugeLibraryStore.IsStaleVariantRow(
                widget.GaugeId, widget.GaugeVariant, setter, b.VarType, b.Variable);
        // A row that follows the library default, or a stale variant row, is replaced by the
        // default, with a null VarType, Variable or Units becoming "simvar", "" or "number". With
        // no default, the authored row stays.
        if ((!string.IsNullOrEmpty(widget.GaugeId)
                && GaugeLibraryStore.RowFollowsDefault(widget.GaugeId, b)) || staleVariantRow)
        {
            if (def != null)
                b = new GaugeInputBinding
                {
                    Setter = def.Setter,
                    VarType = def.VarType ?? "simvar",
                    Variable = def.Variable ?? "",
                    Units = def.Units ?? "number",
                    WriteEvent = def.WriteEvent,
                    WriteValue = def.WriteValue,
                    WriteValueRelease = def.WriteValueRelease
                };
        }
        // A binding needs a Variable or a WriteEvent; without either nothing is written and no
        // refocus happens.
        if (b == null || (string.IsNullOrEmpty(b.Variable) && string.IsNullOrEmpty(b.WriteEvent)))
        {
            _log?.LogVerbose(MODULE_ID, "TPR-GW-SKIP", $"No binding for setter '{setter}' on widget {widgetId}");
            return;
        }

        // A fixed press value on the binding replaces the requested value for every VarType.
        if (b.WriteValue is { } initial) value = initial;

        string target = !string.IsNullOrEmpty(b.Variable) ? b.Variable
                      : !string.IsNullOrEmpty(b.WriteEvent) ? "K:" + b.WriteEvent : "(none)";
        _log?.LogVerbose(MODULE_ID, "TPR-GW-001",
            $"Gauge write: setter={setter} variant={widget.GaugeVariant ?? "(default)"} {b.VarType}:{target} = {value}");
        try
        {
            // A null or unknown VarType matches no case: nothing is written, yet the refocus below
            // still runs.
            switch ((b.VarType ?? "").ToLowerInvariant())
            {
                case "dcsarg":
                {
                    // DCS: device:control sent directly, otherwise the command id of the current aircraft.
                    var dcs = HangarControl.Services.DCS.DcsControlService.Instance;
                    if (!dcs.IsConnected || string.IsNullOrEmpty(b.WriteEvent)) break;
                    // The "device:code" form needs exactly two integer parts, so "25:3001" sends
                    // device 25, code 3001 with the value. Anything else is taken as a command id
                    // of the current aircraft, and only that path gets a release.
                    var p = b.WriteEvent.Split(':');
                    if (p.Length == 2
                        && int.TryParse(p[0], out int lgDev)
                        && int.TryParse(p[1], out int lgCode))
                    {
                        dcs.SendCommand(lgDev, lgCode, (float)value);
                        break;
                    }

                    var aircraft = dcs.CurrentAircraft;
                    if (string.IsNullOrEmpty(aircraft)) break;
                    // A value goes with the command only when the binding has a fixed WriteValue,
                    // which already replaced value above; otherwise none is sent.
                    dcs.SendCommandById(aircraft, b.WriteEvent, b.WriteValue.HasValue ? (float)value : null);
                    if (!b.WriteValueRelease.HasValue) break;

                    var relCmd = b.WriteEvent;
                    var relAircraft = aircraft;
                    _ = Task.Run(async () =>
                    {
                        // DCS and key releases wait ZONE_ACCEL_THRESHOLD_MS; the LVar release
                        // below uses a fixed 150 ms.
                        await Task.Delay(ZONE_ACCEL_THRESHOLD_MS).ConfigureAwait(false);
                        try
                        {
                            // Resolve the same catalog command as the press so the release
                            // code and value come from the library.
                            var cmd = Library.AircraftLibraryService.Instance.GetCommand(relAircraft, relCmd);
                            if (cmd == null)
                            {
                                _log?.LogWarning(MODULE_ID, "TPR-GW-DCSREL",
                                    $"DCS release skipped: '{relCmd}' is not in the {relAircraft} library.");
                                return;
                            }

                            // The binding's WriteValueRelease only gates the release; code and
                            // value come from the library. A release code of 0 or less falls back
                            // to the press code, and a NaN release value becomes 0.
                            int relCode = cmd.ReleaseCommandCode > 0 ? cmd.ReleaseCommandCode : cmd.CommandCode;
                            float relVal = float.IsNaN(cmd.ReleaseValue) ? 0f : cmd.ReleaseValue;
                            HangarControl.Services.DCS.DcsControlService.Instance.SendCommand(cmd.DeviceId, relCode, relVal);
                            _log?.LogVerbose(MODULE_ID, "TPR-GW-DCSREL",
                                $"DCS release sent: {relCmd} -> dev={cmd.DeviceId} code={relCode} val={relVal}");
                        }
                        catch (Exception rex) { _log?.LogWarning(MODULE_ID, "TPR-GW-DCSREL", $"DCS release failed for {relCmd}: {rex.Message}"); }
                    });
                    break;
                }
                case "dcsloget":
                    // LoGet flight data is read-only on the DCS side: no setter.
                    _log?.LogVerbose(MODULE_ID, "TPR-GW-LOGET", $"LoGet write ignored (read-only): {b.Variable}");
                    break;
                case "text":
                    // Static labels carry no runtime value: nothing to animate.
                    _log?.LogVerbose(MODULE_ID, "TPR-GW-TEXT", $"Text write ignored (static value): {b.Variable}");
                    break;
                case "lvar":
                {
                    // Library rows that declare key + LVar write with the event.
                    // Fire-and-forget: this runs on the hardware tick, so no blocking round trip.
                    if (!string.IsNullOrWhiteSpace(b.WriteEvent) && GaugeLibraryStore.IsLVarWithWriteEvent(def))
                        goto case "simvar";

                    // Strip the "L:" prefix, so "L:FOO" is written and cached as "FOO".
                    var lvarName = b.Variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                        ? b.Variable.Substring(2)
                        : b.Variable;

                    BridgeService.SetFireAndForget(lvarName, value);
                    // The cache takes the value as soon as the send is launched, without
                    // confirmation from the bridge.
                    _lvarCache[lvarName] = value;

                    // Momentary release: write the return value after a short delay
                    // so the LVar animates down/back without a second widget.
                    if (!b.WriteValueRelease.HasValue) break;

                    var relName = lvarName;
                    var relVal = b.WriteValueRelease.Value;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(150).ConfigureAwait(false);
                        try
                        {
                            BridgeService.SetFireAndForget(relName, relVal);
                            // The cache ends at the release value, matching the last value
                            // written.
                            _lvarCache[relName] = relVal;
                        }
                        catch (Exception rex)
                        {
                            _log?.LogWarning(MODULE_ID, "TPR-GW-LREL",
                                $"LVar release failed for {relName} = {relVal}: {rex.Message}");
                        }
                    });
                    break;
                }
                case "hcvar":
                    // Library rows that declare key + H write through the normal event path.
                    if (!string.IsNullOrWhiteSpace(b.WriteEvent) && GaugeLibraryStore.IsHcVarWithWriteEvent(def))
                        goto case "simvar";

                    // Handler-backed write: MSFS has no plain H variable set.
                    HangarControl.Services.ControlBindings.HcVariableRuntime.Instance.Set(b.Variable, value);
                    break;
                case "hevent":
                {
                    // MSFS-side action: send the H: event straight to the WASM bridge, which triggers it.
                    var hname = b.Variable.StartsWith("H:", StringComparison.OrdinalIgnoreCase)
                        ? b.Variable.Substring(2)
                        : b.Variable;
                    double hval = value != 0 ? value : 1;  // a zero value triggers with 1
                    QueueBridgeSend(() => BridgeService.TriggerHEventAsync(hname, hval));
                    break;
                }
                case "bevent":
                {
                    // Gauge B: event (e.g. "B:S3A361_HeadingBug_Decr"): triggered through the
                    // bridge, asynchronously so the hardware thread never blocks.
                    var bname = b.Variable.StartsWith("B:", StringComparison.OrdinalIgnoreCase)
                        ? b.Variable.Substring(2)
                        : b.Variable;
                    // A zero value sends the event with no parameter rather than 0, so a B: event
                    // never carries an explicit 0.
                    double? bval = value != 0 ? value : null;
                    FireGaugeBEvent(bname, bval);
                    break;
                }
                // The lvar and hcvar goto paths land here too, so their event writes and the B:
                // pulse also need SimConnect connected; otherwise nothing is sent, but the refocus
                // below still runs.
                case "simvar":
                case "avar":
                {
                    var sim = SimConnectService.Instance;
                    if (sim == null || !sim.IsConnected) break;

                    bool hasWriteEvent = !string.IsNullOrEmpty(b.WriteEvent);
                    // Gauge B: binding event pulse (B:S3A361_HeadingBug_Decr, no value).
                    if (hasWriteEvent
                        && b.WriteEvent!.TrimStart().StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Spaces around the prefix are tolerated: " B:FOO " becomes "FOO". If
                        // nothing is left after the prefix, nothing is sent.
                        var bpulse = b.WriteEvent!.Trim().Substring(2).Trim();
                        if (string.IsNullOrEmpty(bpulse)) break;
                        double? bpval = value != 0 ? value : null;
                        FireGaugeBEvent(bpulse, bpval);
                        break;
                    }

                    // SendEvent takes an int, so the value is truncated: 1.7 is sent as 1. Only
                    // when SendEvent throws does the bridge get the full double.
                    if (hasWriteEvent)
                    {
                        // Engage with the button's own press value so a momentary
                        // switch lands at its "on" position instead of 0.
                        try { SimConnectService.SendEvent(b.WriteEvent!, (int)value); }
                        catch { BridgeService.SetFireAndForget(b.WriteEvent!, value); }

                        // Momentary release: paired return command after a short delay.
                        if (!b.WriteValueRelease.HasValue) break;

                        var relEvent = b.WriteEvent!;
                        var relValue = b.WriteValueRelease.Value;
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(ZONE_ACCEL_THRESHOLD_MS).ConfigureAwait(false);
                            try { SimConnectService.SendEvent(relEvent, (int)relValue); }
                            catch
                            {
                                try { BridgeService.SetFireAndForget(relEvent, relValue); }
                                catch (Exception rex)
                                {
                                    _log?.LogWarning(MODULE_ID, "TPR-GW-REL",
                                        $"Key release failed for {relEvent} = {relValue}: {rex.Message}");
                                }
                            }
                        });
                    }
                    else
                    {
                        var name = b.Variable;
                        if (name.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                            name = name.Substring(2);
                        // A null SimVarReader skips the write without logging.
                        try { sim.SimVarReader?.WriteSimVar(name, value, b.Units); }
                        catch (Exception ex)
                        {
                            _log?.LogWarning(MODULE_ID, "TPR-GW-WR", $"SimVar write failed: {name} = {value}: {ex.Message}");
                        }
                    }
                    break;
                }
                case "flag":
                {
                    // Strip "FLAG:" (5 characters); any nonzero value sets the flag, so 0.5 turns
                    // it on.
                    var flag = b.Variable.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase)
                        ? b.Variable.Substring(5)
                        : b.Variable;
                    HangarControl.Services.ControlBindings.FlagRuntimeService.Instance
                        .SetFlagState(flag, value != 0);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure inside the switch is logged and the refocus below still runs.
            _log?.LogVerbose(MODULE_ID, "TPR-GW-E001",
                $"Gauge write failed ({b.VarType}:{b.Variable}): {ex.Message}");
        }

        // A control moved: bring the sim back to the foreground.
        // The focus change itself is deferred off the hardware tick.
        RefocusSimIfNeeded(panelId);
    }

    /// <summary>
    /// True when any binding of the action, sequence or step list uses a transport that needs
    /// the sim in the foreground: the outbound value travels the window message queue that
    /// only the foreground window reads.
    /// </summary>
    private static bool NeedsForeground(ButtonBindingStore.ActionSpec? action,
        List<ButtonBindingStore.SequenceStep>? sequence, List<ButtonBindingStore.ActionSpec>? stepList)
    {
        // One binding needing the foreground in any of the three lists is enough; checking stops
        // at the first match.
        if (RefocusTransport(action)) return true;
        if (sequence != null && sequence.Any(st => RefocusTransport(st?.Action))) return true;
        if (stepList != null && stepList.Any(a => RefocusTransport(a))) return true;
        return false;
    }

    /// <summary>Refocus trigger on a Touch widget's gauge writes.</summary>
    private void RefocusSimIfNeeded(Guid panelId)
    {
        if (!_panels.TryGetValue(panelId, out var pi)) return;
        var process = pi.Config.RefocusProcessName;
        // Without a process name, refocus is off for this panel.
        if (string.IsNullOrEmpty(process)) return;

        // Coalesce the burst a single control move produces.
        long nowTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        // Calls within 120 ms of the last refocus are dropped; 0 means none yet. The stamp is one
        // field for all panels and RefocusSimNow writes it too, so an async refocus right after a
        // synchronous one is skipped.
        if (_lastRefocusTicks != 0 && TicksToMs(nowTicks - _lastRefocusTicks) < 120) return;
        // Stamped before the window lookup, so a lookup that finds no window still uses up the 120
        // ms window.
        _lastRefocusTicks = nowTicks;

        // Resolve the window on the caller's thread; only the focus change runs on the worker.
        nint target = ResolveSimWindow(process, nowTicks);
        if (target != nint.Zero)
            _ = Task.Run(async () =>
            {
                await Task.Delay(50);    // let the write messages land first
                try
                {
                    if (GetForegroundWindow() == target) return; // keyboard focus untouched
                    SetForegroundWindow(target);
                }
                catch { /* best effort */ }
            });
    }

    /// <summary>
    /// Synchronous refocus: forces the sim foreground before an outbound write, only when it
    /// is not already foreground, and waits up to 100 ms until it actually is.
    /// </summary>
    private void RefocusSimNow(Guid panelId)
    {
        if (panelId == Guid.Empty) return;
        if (!_panels.TryGetValue(panelId, out var pi)) return;
        var process = pi.Config.RefocusProcessName;
        if (string.IsNullOrEmpty(process)) return;

        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        nint target = ResolveSimWindow(process, now);
        if (target == nint.Zero) return;
        try
        {
            if (GetForegroundWindow() == target) return; // already where it needs to be
            // Stamped only when a focus change is actually attempted.
            _lastRefocusTicks = now; // fold in the coalesce window

            // A refused foreground request (Windows foreground lock) returns at once
            // instead of waiting out the budget.
            if (!SetForegroundWindow(target))
                return;

            // Block until the sim is ACTUALLY foreground: SetForegroundWindow returns on request,
            // and the write that follows needs the message queue to BE this window.
            // Capped at 100 ms so a focus change the sim ignores cannot freeze the control loop.
            long deadline = now
                + System.Diagnostics.Stopwatch.Frequency / 10; // 100 ms
            // The deadline counts from before the window lookup, so lookup time comes out of the
            // 100 ms. Polling every 5 ms blocks the calling thread for about 20 rounds at most.
            while (GetForegroundWindow() != target
                && System.Diagnostics.Stopwatch.GetTimestamp() < deadline)
                System.Threading.Thread.Sleep(5);
        }
        catch { /* best effort */ }
    }
}
