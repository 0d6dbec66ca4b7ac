/*
 * Plays reverse-thrust step lists against the sim. EngageAsync records a cancellation source under
 * the reverser key in a shared concurrent map and plays the engage steps under its token.
 * DisengageAsync removes and cancels that source, which stops any held or still-running engage
 * step, then plays the disengage steps with no token. Every step goes through SendAsync, which
 * routes it by CommandType to a SimConnect event, an LVar write, a B-event or a keyboard chord.
 * Cancellation ends a run quietly, and any other error is logged once and ends that run.
 */
using System.Collections.Concurrent;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Plays a reverse-thrust profile: its engage steps when a reverser (a button or an axis zone, named by
/// its key) engages, its disengage steps when it lets go. A step with RepeatCount -1 repeats until the
/// same reverser disengages. IsReverseActive holds while any reverser is engaged.
/// </summary>
public static class ReverseThrustRuntime
{
    private const string MODULE_ID = "ReverseThrustRuntime";
    /// <summary>
    /// A key is present only between its engage and its disengage, and its token source is what
    /// stops that key's engage run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> _engaged = new();

    public static bool IsReverseActive => !_engaged.IsEmpty;

    public static Task EngageAsync(ReverseThrustProfile profile, string reverserKey = "")
    {
        var cts = new CancellationTokenSource();
        // TryAdd fails when the key is already engaged, so a repeated engage plays nothing and a
        // held step is never started twice for one key.
        return _engaged.TryAdd(reverserKey, cts) ? RunAsync(profile.EngageSteps, cts.Token) : Task.CompletedTask;
    }

    public static Task DisengageAsync(ReverseThrustProfile profile, string reverserKey = "")
    {
        // The disengage steps play even when the key was not engaged. They get no token, so
        // nothing can cut them short.
        if (_engaged.TryRemove(reverserKey, out var cts)) cts.Cancel();
        return RunAsync(profile.DisengageSteps, CancellationToken.None);
    }

    private static async Task RunAsync(List<ReverseThrustStep> steps, CancellationToken token)
    {
        try
        {
            // A copy is iterated, so a change to the profile's list during a long run cannot break
            // the enumeration.
            foreach (var step in steps.ToList())
            {
                bool hold = step.RepeatCount == -1;
                // Any count other than -1 plays at least once. For example, 0 sends once, and 3
                // sends three times with two intervals between them.
                int times = Math.Max(1, step.RepeatCount);
                for (int i = 0; hold || i < times; i++)
                {
                    token.ThrowIfCancellationRequested();
                    await SendAsync(step).ConfigureAwait(false);
                    // The wait comes only between repeats, never after the last. The 1 ms floor
                    // keeps a held step with a zero interval from sending in a tight loop.
                    if (hold || i < times - 1) await Task.Delay(Math.Max(1, step.RepeatIntervalMs), token).ConfigureAwait(false);
                }
                if (step.DelayAfterMs > 0) await Task.Delay(step.DelayAfterMs, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            HcLog.Logger?.LogWarning(MODULE_ID, "RT-001", "Reverse thrust step failed.", ex);
        }
    }

    private static Task SendAsync(ReverseThrustStep step)
    {
        switch (step.CommandType)
        {
            case ReverseCommandType.SimConnect:
                // A missing value is sent as 0, and a fractional value is truncated by the int
                // cast.
                SimConnectService.SendEvent(step.Command, (int)(step.Value ?? 0));
                return Task.CompletedTask;
            case ReverseCommandType.LVar:
                return BridgeService.SetAsync(step.Command, step.Value ?? 0);
            case ReverseCommandType.BEvent:
                return BridgeService.TriggerBEventAsync(step.Command, step.Value);
            default:
                KeyboardSender.SendChord(step.Command);
                return Task.CompletedTask;
        }
    }
}
