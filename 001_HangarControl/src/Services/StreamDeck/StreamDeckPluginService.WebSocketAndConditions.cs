/*
 * Connects Stream Deck plugin clients to the app over WebSockets. A receive loop for each
 * connection reassembles text messages and passes them to HandleMessage. Replies and state pushes
 * all go out through RawSendAsync, which BroadcastAsync and the single-client senders share, and a
 * semaphore kept per socket in _sendGates serializes sends on that socket. The window and
 * input-service toggles store the state they last pushed as 0 or 1 in _lastWindowStateSent and
 * _lastServiceStateSent, so repeated checks broadcast only real changes. Button conditions read
 * simulator, DCS, flag, PMDG or HC variables and compare them with a target value, combined with
 * AND or OR logic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// WebSocket-based Stream Deck plugin service.
    /// </summary>
    public sealed partial class StreamDeckPluginService : IDisposable
    {
        /// <summary>
        /// Handle WebSocket connection
        /// </summary>
        private async Task HandleWebSocketAsync(string clientId, WebSocket ws, CancellationToken ct)
        {
            // One receive buffer is reused for every read on this connection. Each read's bytes
            // are decoded or copied into the MemoryStream before the next ReceiveAsync overwrites
            // them.
            var buffer = new byte[BUFFER_SIZE];

            // Watchdog for the life of the connection: when its wait is cancelled the socket
            // is torn down.
            var pingTask = Task.Run(async () =>
            {
                try
                {
                    while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                    {
                        await Task.Delay(15000, ct);
                    }
                }
                catch
                {
                    // Abort and Dispose are wrapped separately, so a throw from Abort still lets
                    // Dispose run.
                    try { ws.Abort(); } catch { }
                    try { ws.Dispose(); } catch { }
                }
            });

            try
            {
                // The loop ends on a close message or on cancellation. It also ends when the
                // socket leaves Open, for example after RawSendAsync aborts it on a send timeout.
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The close reply uses CancellationToken.None, so it is still attempted
                        // when ct is already cancelled.
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                        break;
                    }

                    // Binary messages fall through and are ignored; only text messages are decoded
                    // and dispatched.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Accumulate fragments until EndOfMessage so a frame larger than the
                        // 16KB buffer is not truncated into invalid JSON.
                        // OPT: when the whole message fits in the first ReceiveAsync (the common
                        // case for a small JSON command), decode straight from the buffer and
                        // skip the MemoryStream/ToArray copy and the second decode entirely.
                        string message;
                        if (result.EndOfMessage)
                        {
                            message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                        }
                        else
                        {
                            using var frame = new MemoryStream();
                            frame.Write(buffer, 0, result.Count);
                            bool closed = false;
                            // Each further ReceiveAsync overwrites buffer from index 0, so every
                            // fragment is appended before the next read. For example, a 40KB
                            // message read as 16KB, 16KB and 8KB leaves all 40KB in the stream
                            // when EndOfMessage is true.
                            while (!result.EndOfMessage)
                            {
                                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                                if (result.MessageType == WebSocketMessageType.Close)
                                {
                                    // A close that arrives in the middle of a message discards the
                                    // partial payload, and it never reaches HandleMessage.
                                    closed = true;
                                    break;
                                }
                                frame.Write(buffer, 0, result.Count);
                            }
                            if (closed)
                            {
                                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                                break;
                            }
                            // The joined bytes are decoded in one pass rather than fragment by
                            // fragment, so a multi-byte UTF-8 character split across two fragments
                            // stays intact.
                            message = Encoding.UTF8.GetString(frame.ToArray());
                        }

                        // Messages are handled one at a time: the next ReceiveAsync starts only
                        // after HandleMessage completes.
                        await HandleMessage(clientId, message);
                    }
                }
            }
            catch (WebSocketException)
            {
                // Client disconnected without clean close
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Errors are logged only while ct is not cancelled. Once it is cancelled the
                // filter fails, so the exception leaves this method after the finally block runs.
                _log?.LogVerbose(MODULE_ID, "SDPS-006", $"WebSocket error: {ex.Message}");
            }
            finally
            {
                // Runs on every exit path, so the socket is aborted and disposed even after a
                // clean close. The watchdog may run the same two steps, which is why each call is
                // wrapped.
                try { ws.Abort(); } catch { }
                try { ws.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Handle an icon-library refresh: reload user icons into the shared source, then push
        /// the regenerated list back so every picker (web UI + Stream Deck) shows the new icon.
        /// </summary>
        private async Task HandleRefreshUserIcons(string clientId, JsonElement root)
        {
            // context is read before the try and echoed unchanged in the reply, so the response
            // carries the requester's context back to it. It is null when the property is absent.
            string? context = root.TryGetProperty("context", out var ctxEl) ? ctxEl.GetString() : null;
            try
            {
                // The reload runs first, so both the notification and the list built below include
                // the new icons.
                IconLibrary.Instance.ReloadUserIcons();
                _log?.LogVerbose(MODULE_ID, "SDPS-I310", "User icons reloaded");
                // The returned task is not awaited, so this notification runs alongside the reply
                // built below.
                NotifyUserIconsChangedAsync();
                // Each icon is reduced to id, name and category, and the list is materialized with
                // ToList before serialization.
                var iconList = IconLibrary.Instance.GetAllIcons()
                    .Select(i => new { id = i.Id, name = i.Name, category = i.DisplayCategory })
                    .ToList();
                var response = JsonSerializer.Serialize(new
                {
                    type = "iconList",
                    context = context,
                    icons = iconList,
                    refreshed = true
                });
                // The reply goes only to the requesting client, and it is skipped if that client
                // disconnected during the reload.
                if (_clients.TryGetValue(clientId, out var sock) && sock.State == WebSocketState.Open)
                {
                    var bytes = Encoding.UTF8.GetBytes(response);
                    await RawSendAsync(sock, bytes);
                }
            }
            catch (Exception ex)
            {
                // Any failure in reloading, listing or sending is logged here, and the client gets
                // no reply.
                _log?.LogError(MODULE_ID, "SDPS-E310", $"Refresh user icons error: {ex.Message}", ex);
            }
        }


        /// <summary>
        /// Send pong response to client
        /// </summary>
        private async Task SendPongAsync(string clientId)
        {
            try
            {
                // An unknown or closed client gets no reply and causes no error.
                if (_clients.TryGetValue(clientId, out var ws) && ws.State == WebSocketState.Open)
                {
                    var response = JsonSerializer.Serialize(new { type = "pong" });
                    var bytes = Encoding.UTF8.GetBytes(response);
                    await RawSendAsync(ws, bytes);
                }
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "SDPS-007", $"SendPong error: {ex.Message}");
            }
        }

        /// <summary>
        /// Send a message to a single client as one frame. Sends on a socket are serialized by
        /// that socket's own gate, and both the wait for the gate and the send are time-bounded.
        /// </summary>
        private async Task RawSendAsync(WebSocket sock, byte[] bytes)
        {
            // A null or non-open socket returns at once, without taking a gate.
            if (sock == null || sock.State != WebSocketState.Open)
            {
                return;
            }

            // Per-socket gate. Acquired with a bounded timeout: if the gate can't be entered
            // in time, drop this message rather than queue another one onto the pile.
            var gate = _sendGates.GetOrAdd(sock, _ => new SemaphoreSlim(1, 1));
            // For example, if another send on this socket holds the gate longer than
            // SEND_GATE_TIMEOUT_MS, WaitAsync returns false and this message is dropped. Nothing
            // is released here because the gate was never entered.
            if (!await gate.WaitAsync(SEND_GATE_TIMEOUT_MS).ConfigureAwait(false))
            {
                _log?.LogWarning(MODULE_ID, "SDPS-SEND-GATE",
                    "Timed out waiting for the send gate on the Stream Deck socket - dropping this message");
                return;
            }

            try
            {
                // The state is checked again after entering the gate, because the socket can close
                // or be aborted while this call waits.
                if (sock.State != WebSocketState.Open)
                {
                    return;
                }
                // A new timeout source for each send bounds only this one SendAsync. Passing
                // endOfMessage as true sends the whole payload as one text message.
                using var cts = new CancellationTokenSource(SEND_TIMEOUT_MS);
                await sock.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Aborting moves the socket out of Open, so later RawSendAsync calls return at
                // once and the receive loop stops.
                _log?.LogWarning(MODULE_ID, "SDPS-SEND-TIMEOUT", "Send to the Stream Deck plugin timed out - aborting the socket so it can reconnect");
                try { sock.Abort(); } catch { }
            }
            catch (Exception ex)
            {
                // Any other send error only logs and leaves the socket as it is.
                _log?.LogVerbose(MODULE_ID, "SDPS-SEND-ERR", $"Send to Stream Deck plugin failed: {ex.Message}");
            }
            finally
            {
                // The gate is released on every path once entered, including the early return when
                // the socket is no longer open.
                gate.Release();
            }
        }

        /// <summary>
        /// Send a message to every connected Stream Deck client.
        /// </summary>
        private async Task BroadcastAsync(string message)
        {
            // The message is encoded once, and the same bytes go to every client.
            var bytes = Encoding.UTF8.GetBytes(message);
            // Clients are sent to one after another, so a slow client can delay the rest by up to
            // its gate and send timeouts.
            foreach (var kvp in _clients)
            {
                try
                {
                    // Closed sockets are skipped here, and RawSendAsync checks the state again
                    // under the gate.
                    if (kvp.Value.State != WebSocketState.Open) continue;
                    await RawSendAsync(kvp.Value, bytes);
                }
                catch
                {
                    // Stale client - the connection loop will prune it.
                }
            }
        }

        /// <summary>
        /// Toggle main window visibility
        /// </summary>
        private void HandleHcWindowToggle()
        {
            // BeginInvoke queues this work on the UI thread and returns without waiting, because
            // WPF windows may only be touched from their dispatcher thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow == null) return;

                    // Hook the window's state events the first time the window exists.
                    HookMainWindowState(mainWindow);

                    // Hidden or minimized counts as not shown. A visible but minimized window is
                    // restored, while a visible normal or maximized window is minimized.
                    if (mainWindow.WindowState == WindowState.Minimized ||
                        mainWindow.Visibility != Visibility.Visible)
                    {
                        // Show comes before restoring so that a hidden window becomes visible, and
                        // Activate brings it to the foreground.
                        mainWindow.Show();
                        mainWindow.WindowState = WindowState.Normal;
                        mainWindow.Activate();
                    }
                    else
                    {
                        // Minimizing leaves Visibility as Visible, so the next toggle sees
                        // WindowState.Minimized and restores the window.
                        mainWindow.WindowState = WindowState.Minimized;
                    }

                    // Report the state the window was just put into.
                    SendWindowStateIfChanged(mainWindow);
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "SDPS-HWT-E", $"Window toggle error: {ex.Message}");
                }
            }));
        }

        /// <summary>
        /// Toggle input services on/off
        /// </summary>
        private void HandleHcServiceToggle()
        {
            // The work runs on the thread pool and the task is discarded, so the caller returns
            // before any device is stopped or started. Exceptions are caught and logged inside.
            _ = Task.Run(async () =>
            {
                try
                {
                    // IsRunning is read once, and that value decides both the branch and the state
                    // broadcast below; it is not read again after the toggle.
                    bool isRunning = GlobalInputRuntime.Instance.IsRunning;

                    if (isRunning)
                    {
                        // These Stop calls have no try of their own, so a throw from one skips the
                        // remaining steps. Control jumps to the catch below, and no state is
                        // broadcast.
                        GlobalInputRuntime.Instance.Stop();
                        HangarControl.Services.Midi.MidiRuntime.Instance.Stop();
                        HangarControl.Services.Knobster.KnobsterRuntime.Instance.Stop();
                        HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.Stop();
                        HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.Stop();
                        HangarControl.Services.WinWing.WinWingRuntime.Instance.Stop();
                        HangarControl.Services.WinWing.WinWingMcduRuntime.Instance.Stop();
                        HangarControl.Services.Keyboard.KeyboardRuntime.Instance.Stop();
                        HangarControl.Services.Input.LogitechRadioPanelRuntime.Instance.Stop();
                        HangarControl.Services.Input.LogitechMultiPanelRuntime.Instance.Stop();
                        HangarControl.Services.Input.LogitechSwitchPanelRuntime.Instance.Stop();
                        HangarControl.Services.Input.LogitechFipRuntime.Instance.Stop();
                        // Each of these calls is wrapped on its own, so a failure in one does not
                        // stop the rest or the broadcast.
                        try { HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.Stop(); } catch { }
                        try { HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.Stop(); } catch { }
                        try { HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.Stop(); } catch { }
                        // The touch panel is stopped off-thread so a slow stop can't hold up the toggle.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            // Stop(false) runs on its own task, which is not awaited, so the
                            // broadcast below may go out before the touch panel has stopped.
                            try { HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.Stop(false); } catch { }
                        });
                    }
                    else
                    {
                        // Starting needs an active profile. With none, or with an empty Guid as
                        // its id, the method returns without starting anything or broadcasting any
                        // state.
                        var profileStore = new HangarControl.Services.ProfileStore();
                        var activeProfile = profileStore.GetActiveProfile();
                        if (activeProfile == null || activeProfile.Id == Guid.Empty) return;

                        var profileId = activeProfile.Id;
                        // The simulator type is updated for the profile before any runtime starts.
                        HangarControl.Services.ServiceGate.UpdateSimulatorType(profileId);
                        // The active profile is set before Start is called, and each device
                        // runtime is then started for the same id.
                        GlobalInputRuntime.Instance.SetActiveProfile(profileId);
                        GlobalInputRuntime.Instance.Start();
                        HangarControl.Services.Midi.MidiRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.Knobster.KnobsterRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.WinWing.WinWingRuntime.Instance.StartForProfile(profileId);
                        try { HangarControl.Services.WinWing.WinWingMcduRuntime.Instance.StartForProfile(profileId); } catch { }
                        HangarControl.Services.Keyboard.KeyboardRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.Input.LogitechRadioPanelRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.Input.LogitechMultiPanelRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.Input.LogitechSwitchPanelRuntime.Instance.StartForProfile(profileId);
                        HangarControl.Services.Input.LogitechFipRuntime.Instance.StartForProfile(profileId);
                        try { HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.StartForProfile(profileId); } catch { }
                        try { HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.StartForProfile(profileId); } catch { }
                        try { HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.StartForProfile(profileId); } catch { }
                        try { HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.StartForProfile(profileId); } catch { }
                    }

                    // Record and broadcast the new state so the key updates immediately.
                    Interlocked.Exchange(ref _lastServiceStateSent, !isRunning ? 1 : 0);
                    // The broadcast carries the intended state, !isRunning. _lastServiceStateSent
                    // was set to match just before, so CheckServiceStateChanged will not resend it
                    // while IsRunning agrees.
                    await BroadcastAsync(JsonSerializer.Serialize(new
                    {
                        type = "hcServiceState",
                        isRunning = !isRunning
                    }));

                    // Fire event to refresh UI
                    ServiceStateChanged?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "SDPS-HST-E", $"Service toggle error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Record the service state and push it to every client (fire-and-forget).
        /// </summary>
        private void BroadcastServiceState(bool running)
        {
            // The state is stored as 1 for running and 0 for stopped, so Interlocked and Volatile
            // can work on an int field.
            Interlocked.Exchange(ref _lastServiceStateSent, running ? 1 : 0);
            // The task is discarded; BroadcastAsync catches errors for each client itself.
            _ = BroadcastAsync(JsonSerializer.Serialize(new
            {
                type = "hcServiceState",
                isRunning = running
            }));
        }

        /// <summary>
        /// Rebroadcast the service state when it differs from the last one sent, but only
        /// while a service toggle button is present.
        /// </summary>
        /// <param name="contexts">The current button contexts.</param>
        private void CheckServiceStateChanged(List<ButtonContext> contexts)
        {
            // The action match is exact and case-sensitive. Without such a button, nothing is read
            // or sent.
            bool hasToggleButton = contexts.Any(c => c.Action == "hcservicetoggle");
            if (!hasToggleButton) return;

            bool running = GlobalInputRuntime.Instance.IsRunning;
            // For example, if the runtime is running but 0 was last sent, 1 is stored and
            // broadcast; the next check reads 1 and returns.
            if (Volatile.Read(ref _lastServiceStateSent) == (running ? 1 : 0)) return;
            BroadcastServiceState(running);
        }

        /// <summary>
        /// True when the main window is visible and not minimized.
        /// </summary>
        private static bool IsMainWindowShown(Window w)
            => w.WindowState != WindowState.Minimized && w.Visibility == Visibility.Visible;

        /// <summary>
        /// The state is stored before the broadcast, so any check that runs meanwhile compares with
        /// the new value.
        /// </summary>
        private void SendWindowState(bool visible)
        {
            Interlocked.Exchange(ref _lastWindowStateSent, visible ? 1 : 0);
            _ = BroadcastAsync(JsonSerializer.Serialize(new
            { type = "hcWindowState", isVisible = visible }));
        }

        /// <summary>
        /// Send the window state only when it differs from the last one sent.
        /// </summary>
        private void SendWindowStateIfChanged(Window w)
        {
            try
            {
                // This uses the same rule as the toggle: visible and not minimized.
                bool visible = IsMainWindowShown(w);
                // For example, after a restore, whichever of the StateChanged handler and the
                // toggle's own call runs first sends 1. The other reads 1 and returns, so clients
                // receive one message.
                if (Volatile.Read(ref _lastWindowStateSent) == (visible ? 1 : 0)) return;
                SendWindowState(visible);
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "SDPS-HWT-S", $"Window state send failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Hooks the window's state and visibility changes once, so every change is reported.
        /// </summary>
        private void HookMainWindowState(Window mainWindow)
        {
            // The flag is only checked and set on the UI thread, because this is called from the
            // dispatcher callback in HandleHcWindowToggle.
            if (_windowStateHooked) return;
            _windowStateHooked = true;

            // Both events route to the same deduplicated sender, so state changes made outside the
            // toggle are reported too.
            mainWindow.StateChanged += (_, __) => SendWindowStateIfChanged(mainWindow);
            mainWindow.IsVisibleChanged += (_, __) => SendWindowStateIfChanged(mainWindow);
        }

        /// <summary>
        /// Read variable value based on type with support for PMDG, FLAG, LVAR, DCSARG and HCVAR
        /// </summary>
        private async Task<double?> ReadVariableValueAsync(string type, string variable, string units = "number")
        {
            // A null or empty name returns null, so a condition without a variable evaluates
            // false.
            if (string.IsNullOrEmpty(variable)) return null;
            // An HC: prefix overrides whatever type was passed in.
            if (variable.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)) type = "hcvar";

            // PMDG readouts are tried first for PMDG: and L: names. An L: name that the PMDG alias
            // does not resolve falls through to the type routing below.
            if (TryReadPmdgReadout(variable, out double pmdgValue, out string _)) return pmdgValue;
            // A PMDG: name that could not be read returns null instead of going on to another
            // source.
            if (variable.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase)) return null;

            try
            {
                // Route based on type with variable name prefix override
                switch (type?.ToLowerInvariant())
                {
                    case "lvar":
                    {
                        // An "L:" prefix is stripped before the bridge lookup; a name without it
                        // is passed unchanged.
                        var lvarName = variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase) 
                            ? variable.Substring(2) 
                            : variable;
                        return await BridgeService.GetAsync(lvarName);
                    }

                    case "flag":
                    {
                        var flagName = variable.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase) 
                            ? variable.Substring(5) 
                            : variable;
                        var state = FlagRuntimeService.Instance.GetFlagState(flagName);
                        // A flag reads as 1 when set and 0 otherwise.
                        return state ? 1 : 0;
                    }
                        
                    case "dcsarg":
                    {
                        var dcsKey = variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase) 
                            ? variable.Substring(4) 
                            : variable;
                        var dcs = DcsControlService.Instance;
                        // Returns null while DCS is disconnected, which makes any condition on it
                        // false.
                        if (!dcs.IsConnected) return null;

                        int argIndex;
                        // A key that parses as an int is read as an argument index; any other key
                        // is read as a named LoGet value.
                        if (int.TryParse(dcsKey, out argIndex))
                        {
                            // The argument is subscribed before its value is read.
                            EnsureDcsArgSubscribed(argIndex);
                            return dcs.GetArgumentValue(argIndex);
                        }

                        EnsureDcsLoGetSubscribed(dcsKey);
                        return dcs.GetLoGetValue(dcsKey);
                    }

                    case "hcvar":
                    {
                        var hcKey = variable.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)
                            ? variable.Substring(3)
                            : variable;
                        return HcVariableRuntime.Instance.Get(hcKey);
                    }

                    default:
                    {
                        // SimVar type - strip A: or K: prefix if present
                        var varName = variable;
                        if (variable.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                            variable.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
                        {
                            varName = variable.Substring(2);
                        }

                        var sc = SimConnectService.Instance;
                        if (!sc.IsConnected) return null;

                        // Empty units fall back to "number", the same default the signature uses.
                        var effectiveUnits = string.IsNullOrEmpty(units) ? "number" : units;
                        // The subscription is awaited before the reader is queried with the same
                        // name and units.
                        await EnsureSimVarSubscribedAsync(varName, effectiveUnits);

                        // A value the reader does not hold yields null rather than 0.
                        return sc.SimVarReader.TryGetValue(varName, effectiveUnits, out var v)
                            ? (double?)v
                            : null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error is logged and reported as null, which callers treat as
                // unreadable.
                _log?.LogVerbose(MODULE_ID, "SDPS-CE01", $"ReadVariable error ({type}:{variable}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns true whenever the name is a catalogued DCS text readout, even when there is no
        /// text. text stays null while disconnected or when GetLoGetText returns null.
        /// </summary>
        private bool TryReadDcsTextReadout(string variable, out string? text)
        {
            text = null;
            if (string.IsNullOrWhiteSpace(variable) || !DcsExportCatalog.IsText(variable))
                return false;

            // For example, " DCS:NAME " is trimmed to "DCS:NAME" and loses its prefix. It is then
            // replaced by the catalogue's key when GetByKey finds an entry.
            var key = variable.Trim();
            if (key.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                key = key.Substring(4).Trim();
            // Resolve to the catalogue's canonical key when there is one.
            key = DcsExportCatalog.GetByKey(key)?.Key ?? key;
            var svc = DcsControlService.Instance;
            if (!svc.IsConnected)
                return true; // recognised DCS text readout, not connected yet: no text

            EnsureDcsLoGetSubscribed(key);

            var v = svc.GetLoGetText(key);
            if (v != null)
                text = v.Length == 0 ? " " : v;
            return true;
        }

        /// <summary>
        /// Returns false for blank names and for names without a PMDG: or L: prefix. Otherwise it
        /// returns whatever SimConnectService reports.
        /// </summary>
        private static bool TryReadPmdgReadout(string variable, out double value, out string? valueText)
        {
            value = 0; valueText = null;
            if (string.IsNullOrWhiteSpace(variable)) return false;

            bool ok;
            string? text;
            if (variable.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
                ok = SimConnectService.TryReadPmdg(variable, out value, out text);
            else if (variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                ok = SimConnectService.TryReadPmdgLVarAlias(variable, out value, out text);
            else
                return false;

            // For example, text "1.25" parses, so valueText stays null and only value is used.
            // Text "ALT" does not parse, so valueText is "ALT", and whitespace-only text becomes "
            // ".
            if (ok && text != null)
            {
                // Non-numeric text is reported separately so it stays distinguishable from a numeric zero.
                var trimmed = text.Trim();
                if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _))
                    valueText = trimmed.Length == 0 ? " " : trimmed;
            }
            return ok;
        }

        /// <summary>
        /// Evaluate a single condition
        /// </summary>
        private async Task<bool> EvaluateConditionAsync(JsonElement condition)
        {
            // A missing type, units or operator defaults to "simvar", "number" or "eq". "simvar"
            // is not a named case, so it reaches the default SimConnect branch.
            var type = condition.TryGetProperty("type", out var ct) ? ct.GetString() ?? "simvar" : "simvar";
            // variable may be null here; ReadVariableValueAsync returns null for it, and the
            // condition is false.
            var variable = condition.TryGetProperty("variable", out var ciVar) ? ciVar.GetString() : null;
            var units = condition.TryGetProperty("units", out var cu) ? cu.GetString() ?? "number" : "number";
            var op = condition.TryGetProperty("operator", out var opEl) ? opEl.GetString() ?? "eq" : "eq";

            double targetValue = 0;
            // A missing or unparsable value compares against 0. String values are parsed with the
            // invariant culture, like the parse in TryReadPmdgReadout.
            if (condition.TryGetProperty("value", out var cval))
            {
                // For example, value 5 or "5" gives 5, while "abc", true or a missing value gives
                // 0.
                if (cval.ValueKind == JsonValueKind.Number)
                    targetValue = cval.GetDouble();
                else if (cval.ValueKind == JsonValueKind.String && double.TryParse(cval.GetString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    targetValue = parsed;
            }

            var currentValue = await ReadVariableValueAsync(type, variable!, units);
            // An unreadable variable fails every operator, including "ne".
            if (currentValue == null) return false;

            var val = currentValue.Value;
            // eq and ne use a tolerance of 0.001: with target 1, a reading of 1.0004 is equal and
            // 1.002 is not. Operators are matched case-sensitively, and any unknown operator
            // evaluates false.
            return op switch
            {
                "eq" => Math.Abs(val - targetValue) < 0.001,
                "ne" => Math.Abs(val - targetValue) >= 0.001,
                "gt" => val > targetValue,
                "lt" => val < targetValue,
                "ge" => val >= targetValue,
                "le" => val <= targetValue,
                _ => false
            };
        }

        /// <summary>
        /// Evaluate multiple conditions with AND/OR logic
        /// </summary>
        private async Task<bool> EvaluateConditionsAsync(JsonElement conditions, string logic)
        {
            // A missing, non-array or empty conditions element counts as satisfied.
            if (conditions.ValueKind != JsonValueKind.Array || conditions.GetArrayLength() == 0)
                return true;

            // Any logic other than "or", including null, means AND.
            var isAnd = !string.Equals(logic, "or", StringComparison.OrdinalIgnoreCase);

            // Conditions are evaluated one at a time and stop at the first deciding result, so
            // later variables are not read.
            foreach (var condition in conditions.EnumerateArray())
            {
                var result = await EvaluateConditionAsync(condition);

                if (isAnd && !result)
                    return false; // AND - any false fails
                if (!isAnd && result)
                    return true; // OR - any true passes
            }

            // For example, OR over [false, false] ends here with false, and AND over [true, true]
            // returns true.
            return isAnd; // AND - all passed, OR - none passed
        }
    }
}
