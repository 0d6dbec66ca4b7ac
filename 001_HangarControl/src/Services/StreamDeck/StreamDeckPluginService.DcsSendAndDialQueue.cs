using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.StreamDeck;

public sealed partial class StreamDeckPluginService : IDisposable
{
    private void SendDcsById(
        string aircraftId,
        string commandId,
        float? value)
    {
        // A universal command takes priority over the per-aircraft command with the same id.
        if (TryGetUniversalDcsCommand(aircraftId, commandId, out HangarControl.Services.DCS.AircraftLibrary.DcsCommand? cmd) && cmd is not null)
        {
            SendUniversalLoSetPress(cmd, value);
            _log?.LogVerbose(MODULE_ID, "SDPS-DCSU1", $"DCS universal command: {commandId} val={value?.ToString() ?? "(default)"}");
            return;
        }
        HangarControl.Services.DCS.DcsControlService.Instance.SendCommandById(
            aircraftId,
            commandId,
            value);
    }

    private void SendDcsRelease(
        string aircraftId,
        string commandId,
        HangarControl.Services.DCS.AircraftLibrary.DcsCommand? command,
        bool universal,
        float? releaseValueOverride = null)
    {
        HangarControl.Services.DCS.DcsControlService dcs =
            HangarControl.Services.DCS.DcsControlService.Instance;

        if (universal)
        {
            if (command != null && command.ReleaseCommandCode > 0)
            {
                // A universal command only sends its release i-command. With no positive release
                // code nothing is sent, and ReleaseValue is ignored.
                dcs.SendICommand(command.ReleaseCommandCode.ToString(CultureInfo.InvariantCulture));
            }

            return;
        }

        // The release value is the caller's override, then the command's ReleaseValue, then 0.
        float releaseValue = releaseValueOverride
            ?? command?.ReleaseValue
            ?? 0f;

        if (command != null
            && command.ReleaseCommandCode != 0)
        {
            dcs.SendCommand(
                command.DeviceId,
                command.ReleaseCommandCode,
                releaseValue);
            return;
        }

        dcs.SendCommandById(
            aircraftId,
            commandId,
            releaseValue);
    }

    private async Task TapDcsCommandAsync(string aircraftId, string commandId, float? value)
    {
        HangarControl.Services.DCS.DcsControlService dcs =
            HangarControl.Services.DCS.DcsControlService.Instance;

        // With no DCS connection the tap is dropped without logging.
        if (!dcs.IsConnected)
        {
            return;
        }

        if (IsICommand(commandId))
        {
            await FireICommandAsync(commandId, value, 1);
            return;
        }

        HangarControl.Services.DCS.AircraftLibrary.DcsCommand? cmd =
            LookupDcsCommand(aircraftId, commandId, out bool universal);

        // Commands unknown to the library are sent by id with no release.
        if (cmd == null)
        {
            dcs.SendCommandById(aircraftId, commandId, value);
            return;
        }

        if (universal)
        {
            SendUniversalLoSetPress(cmd, value);
            if (cmd.ReleaseCommandCode > 0)
            {
                await Task.Delay(50);
                SendDcsRelease(aircraftId, commandId, cmd, universal: true);
            }

            return;
        }

        string ct = cmd.ControlType ?? "momentary";
        // Relative knobs, toggles and multiposition switches get one send and no release.
        if (cmd.IsRelativeKnob()
            || string.Equals(ct, "toggle", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ct, "multiposition", StringComparison.OrdinalIgnoreCase))
        {
            dcs.SendCommandById(aircraftId, commandId, value);
            return;
        }

        // Momentary controls are pressed, held for 50 milliseconds, then released.
        dcs.SendCommandById(aircraftId, commandId, value);
        await Task.Delay(50);
        SendDcsRelease(aircraftId, commandId, cmd, universal: false);
    }

    private async Task RouteEventAsync(string eventName, double value, bool coerceZeroToOne = true)
    {
        eventName = eventName?.Trim() ?? string.Empty;
        if (eventName.Length == 0)
        {
            _log?.LogVerbose(MODULE_ID, "SDPS-V872", "Route event skipped: no event name configured");
            return;
        }

        int colon = eventName.IndexOf(':');
        // Only the text after the first colon is checked, so "K:" or "L:  " is skipped, not sent
        // with an empty name.
        if (colon >= 0 && string.IsNullOrWhiteSpace(eventName.Substring(colon + 1)))
        {
            _log?.LogWarning(MODULE_ID, "SDPS-W872", $"Route event skipped: '{eventName}' has a prefix but no event name. Check the binding for this key or encoder.");
            return;
        }

        // HC: prefix – composite HangarControl action
        try
        {
            if (eventName.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                ActionExecutor.ExecuteHcComposedAction(eventName[3..]);
                return;
            }

            if (eventName.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
            {
                // The value is truncated to int, so 1.9 is sent as 1.
                HangarControl.Services.SimConnect.SimConnectService.SendEvent(eventName[2..], (int)value);
                return;
            }
            if (eventName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
            {
                string varNameWithArgs = eventName[2..];
                await BridgeService.TriggerBEventWithParamsAsync(
                    varNameWithArgs,
                    coerceZeroToOne && value == 0.0 ? null : value);
            }
            else if (eventName.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
                await BridgeService.TriggerHAsync(eventName[2..], value);
            else if (eventName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                await BridgeService.SetAsync(eventName[2..], value);
            else if (eventName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                await BridgeService.SetAsync(eventName, value);
            else
                HangarControl.Services.SimConnect.SimConnectService.SendEvent(eventName, (int)value);
        }
        catch (OperationCanceledException)
        {
            _log?.LogVerbose(MODULE_ID, "SDPS-V871",
                $"Route event canceled (bridge reconnecting): {eventName}");
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "SDPS-W871", $"Route event failed: {eventName}", ex);
        }
    }

    /// <summary>
    /// PMDG events come in dial-specific pairs (e.g. create-cabin-pressure-control.cw /
    /// create-cabin-pressure-control.ccw). Returns the right direction-suffixed event for
    /// a dial rotation. Other event types, names with an explicit direction and unknown
    /// commands return (null, 0) so the caller can decide what to do.
    /// </summary>
    internal static (string? Event, double Value) PmdgTurnForDial(string eventName, double value, bool clockwise)
    {
        string trimmed = eventName?.Trim() ?? "";
        if (!trimmed.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
            return (null, 0.0);

        string name = trimmed.Substring("PMDG:".Length).Trim();
        // Skip if user gave us explicit direction (already a .cw or .ccw variant, or an @id form)
        if (name.Length == 0 || name.Contains('@') ||
            name.EndsWith(".cw",  StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".ccw", StringComparison.OrdinalIgnoreCase))
            return (null, 0.0);

        // NumberStyles.None accepts only plain digits: no sign, spaces or separators. Anything
        // else must be a known PMDG name.
        if (!int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int code)
            && !HangarControl.Services.Pmdg.PmdgCommandService.TryGetCode(name, out code))
            return (null, 0.0);

        // Direction moves into the suffix, so the sign of value is dropped. "PMDG:foo" turned
        // clockwise with -3 gives ("PMDG:foo.cw", 3).
        string suffixed = "PMDG:" + name + (clockwise ? ".cw" : ".ccw");
        return (suffixed, Math.Abs(value));
    }

    // Extract (event, value) from either the new RoutePayload shape
    // (e.g. keyAction: { event, value, prefix }) or the legacy flat string
    // (e.g. keyEvent: "A:WUC_BTN_B_G_DOWN,bool") so platforms not yet migrated
    // keep working through the same code path.
    private static (string? Event, double Value) ExtractActionEvent(
        JsonElement root, string actionProp, string eventFallbackProp)
    {
        string? eventName = null;
        double value = 0.0;

        if (root.TryGetProperty(actionProp, out JsonElement action) &&
            action.TryGetProperty("event", out JsonElement evProp))
        {
            eventName = evProp.GetString();
            string? prefix = action.TryGetProperty("prefix", out var pfxProp) ? pfxProp.GetString() : null;
            // The prefix is added only when the event has none of its own and the prefix is not
            // "none". For example, prefix "L:" with event "X" becomes "L:X".
            if (!string.IsNullOrEmpty(prefix) && prefix != "none" &&
                !string.IsNullOrWhiteSpace(eventName) && !eventName.Contains(':'))
            {
                eventName = prefix + eventName;
            }
            if (action.TryGetProperty("value", out JsonElement valProp))
            {
                // A value that is neither a number nor a parseable invariant-culture string leaves
                // value at 0.
                if (valProp.ValueKind == JsonValueKind.Number)
                    value = valProp.GetDouble();
                else if (valProp.ValueKind == JsonValueKind.String &&
                         double.TryParse(valProp.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    value = parsed;
            }
        }

        // The flat fallback property is read only when the structured event is missing or empty.
        if (string.IsNullOrEmpty(eventName))
            eventName = root.TryGetProperty(eventFallbackProp, out JsonElement fb) ? fb.GetString() : null;

        return (eventName, value);
    }

    // Convert a raw click tick count into an effective impulse based on the
    // action's acceleration setting + recent turn speed. Returns the input
    // unchanged when accel is disabled or ticks is zero.
    private int ApplyRotationAcceleration(string context, int ticks, bool enabled, string sensitivity)
    {
        if (!enabled || ticks == 0 || string.IsNullOrEmpty(context))
            return ticks;

        long now = Stopwatch.GetTimestamp();
        bool hadPrev = _lastRotateTime.TryGetValue(context, out long prev);
        // The timestamp is stored even on the early returns below, so after a pause the next click
        // measures against this one.
        _lastRotateTime[context] = now;

        if (!hadPrev)
            return ticks;

        double deltaMs = (now - prev) * 1000.0 / Stopwatch.Frequency;
        // Anything over 250 ms is a "fresh start" — the user paused, so the
        // accelerator resets and the next click applies normally.
        if (deltaMs < 0.5 || deltaMs > ROTATE_ACCEL_RESET_MS)
            return ticks;

        // User-perceived click rate (clicks per second) — the actual sensing dimension.
        double rate = Math.Abs(ticks) * 1000.0 / deltaMs;

        // Sensitivity sets the rate threshold and how aggressive the multiplier gets.
        // low: gentle, only kicks in at sustained fast spins
        // medium: middle ground (default)
        // high: aggressive — kicks in at moderately-fast spins, scales up fast
        var tiers = (sensitivity ?? "medium").ToLowerInvariant() switch
        {
            "low" => new (double MinRate, double Multiplier)[] {
                (30.0, 3.0),
                (18.0, 2.0),
                ( 8.0, 1.5)
            },
            "high" => new (double MinRate, double Multiplier)[] {
                (30.0, 12.0),
                (18.0, 8.0),
                (10.0, 4.0),
                ( 5.0, 2.0)
            },
            _ => new (double MinRate, double Multiplier)[] {  // medium (default)
                (30.0, 8.0),
                (18.0, 4.0),
                (10.0, 2.0),
                ( 5.0, 1.5)
            },
        };

        double factor = 1.0;
        // Tiers must stay in descending MinRate order because the first match wins. Medium
        // example: 2 ticks 100 ms apart is 20 clicks/s, which gives 4x and 8 ticks.
        foreach (var (minRate, mult) in tiers)
        {
            if (rate >= minRate) { factor = mult; break; }
        }
        if (factor <= 1.0) return ticks;

        int sign = ticks < 0 ? -1 : 1;
        // Math.Round rounds half to even, so 1 tick at 1.5x becomes 2 and 3 ticks at 1.5x becomes
        // 4. Max(1) keeps a boosted turn from reaching zero.
        int boosted = (int)Math.Max(1, Math.Round(Math.Abs(ticks) * factor));
        return sign * boosted;
    }

    // Fire-and-forget dispatcher for rotation events. Every rotation step arrives as its own
    // `dial_rotate` message so continuous turns produce continuous events. We must NOT await
    // execution here: if the SimConnect/bridge send blocks the WebSocket receive loop, the
    // sender's buffer fills and future messages stall.
    //
    // Solution: drop the message into a per-context queue and run a consumer that drains it
    // sequentially. This (a) keeps the WebSocket receive loop responsive, (b) preserves order of
    // rotations on the same encoder so the sim receives them in the correct sequence, and (c)
    // lets different encoders' rotations run concurrently. We also isolate try/catch so a
    // SimConnect error can't tear down the queue.
    private void EnqueueDialRotate(string clientId, JsonElement root)
    {
        string context = ReadJsonString(root, "context") ?? "";
        int rawTicks = ReadJsonInt(root, "ticks", 0);
        bool pressed = root.TryGetProperty("pressed", out var pressProp)
            && pressProp.ValueKind == JsonValueKind.True;

        // Optional per-action spin acceleration. When the plugin sets these properties
        // (according to the user's "Spin acceleration" field) we scale the tick count so
        // a fast spin of the dial maps to larger effective impulses than slow steps.
        bool accelEnabled = root.TryGetProperty("accelerationEnabled", out var accProp)
            && accProp.ValueKind == JsonValueKind.True;
        string accelSensitivity = ReadJsonString(root, "accelerationSensitivity") ?? "medium";
        // Acceleration runs at arrival time, before queueing and merging, so the click rate
        // reflects real spin speed rather than queue delay.
        int ticks = ApplyRotationAcceleration(context, rawTicks, accelEnabled, accelSensitivity);

        // Snapshot the second-layer flag now. By the time the queued work runs (which may be
        // many ms later under heavy turning) the user could have already flipped through
        // another switch, so the snapshot needs to travel WITH the queued tuple.
        bool isAltMode = IsOnSecondLayer(context);
        // -1 means no active branch is recorded for this encoder.
        int branchInt = -1;
        if (!string.IsNullOrEmpty(context)
            && _encoderActiveBranch.TryGetValue(context, out int ab))
            branchInt = ab;

        {
            var turn = new DialTurn
            {
                ClientId            = clientId,
                Root                = root.Clone(),   // JsonElement is value type — must Clone to escape parent doc
                Ticks               = ticks,
                Pressed             = pressed,
                IsAltMode           = isAltMode,
                Branch              = branchInt,
                EncoderMode         = ReadJsonString(root, "encoderMode") ?? "",
                EffectiveTicks      = ReadJsonNullableDouble(root, "effectiveTicks"),
            };

            if (string.IsNullOrEmpty(context))
            {
                // Without a context there is no queue to keep order in; run the turn directly.
                _ = RunDialTurnAsync(context, turn);
            }
            else
            {
                // One queue per context keeps each encoder's turns ordered while different
                // encoders run concurrently.
                var queue = _dialQueues.GetOrAdd(context, _ => new DialTurnQueue());
                bool startConsumer = false;
                lock (queue.Gate)
                {
                    queue.Turns.Add(turn);
                    if (!queue.Running)
                    {
                        // Running is set under the lock so at most one consumer drains a queue at
                        // a time.
                        queue.Running = true;
                        startConsumer = true;
                    }
                }

                if (startConsumer)
                    _ = Task.Run(() => DrainDialQueueAsync(context, queue));
            }
        }
    }

    private async Task DrainDialQueueAsync(string context, DialTurnQueue queue)
    {
        while (true)
        {
            DialTurn turn;
            lock (queue.Gate)
            {
                // Running is cleared under the same lock that Enqueue uses to add a turn. A turn
                // added after this check therefore always starts a new consumer.
                if (queue.Turns.Count == 0)
                {
                    queue.Running = false;
                    break;
                }

                // Coalesce all consecutive same-direction, same-encoder-mode plain ticks into one turn.
                turn = queue.Turns[0];
                int i = 1;
                // Only the run at the head of the queue is merged. The first turn that can't merge
                // stops the scan, so turns still reach the sim in arrival order.
                while (i < queue.Turns.Count && CanMergeTurns(turn, queue.Turns[i]))
                    turn = MergeTurns(turn, queue.Turns[i++]);
                queue.Turns.RemoveRange(0, i);
            }

            await RunDialTurnAsync(context, turn);
        }
    }

    private static bool CanMergeTurns(DialTurn a, DialTurn b) =>
        a.ClientId == b.ClientId &&
        a.Pressed == b.Pressed &&
        a.IsAltMode == b.IsAltMode &&
        a.Branch == b.Branch &&
        a.EncoderMode == b.EncoderMode &&
        a.Ticks != 0 && Math.Sign(a.Ticks) == Math.Sign(b.Ticks) &&
        a.EffectiveTicks.HasValue == b.EffectiveTicks.HasValue;

    private static DialTurn MergeTurns(DialTurn a, DialTurn b) =>
        new DialTurn
        {
            ClientId  = b.ClientId,
            Root      = b.Root,
            Ticks     = Math.Clamp(a.Ticks + b.Ticks, -MAX_MERGED_TICKS, MAX_MERGED_TICKS),
            Pressed   = b.Pressed,
            IsAltMode = b.IsAltMode,
            Branch    = b.Branch,
            EncoderMode = b.EncoderMode,
            EffectiveTicks = a.EffectiveTicks.HasValue && b.EffectiveTicks.HasValue
                ? a.EffectiveTicks.Value + b.EffectiveTicks.Value
                : (double?)null
        };

    /// <summary>
    /// Exceptions stop here so the drain loop keeps running. If one escaped, DrainDialQueueAsync
    /// would exit with Running still true, and no consumer would ever start for that context again.
    /// </summary>
    private async Task RunDialTurnAsync(string context, DialTurn turn)
    {
        try
        {
            await ProcessDialRotateAsync(turn.ClientId, turn.Root, turn.Ticks, turn.Pressed, context, turn.IsAltMode, turn.Branch, turn.EffectiveTicks);
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E211", $"Dial turn error: {ex.Message}", ex);
        }
    }

    // Reports whether the encoder is currently on its second layer — either because
    // a mode switch flipped over (committed) or because the switch is momentarily held.
    private bool IsOnSecondLayer(string context)
        => !string.IsNullOrEmpty(context)
           && ((_encoderAltMode.TryGetValue(context, out bool committed) && committed)
            || (_encoderAltHeld.TryGetValue(context, out bool held) && held));
}
