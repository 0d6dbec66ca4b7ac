/*
 * Turns each button's stored binding into a compiled binding, and handles the session's teardown
 * and reload. ReloadBindings recomputes the scoped ids for the active profile, its inheritance
 * chain and the current device layer. It then recompiles all bindings, reloads calibrations and
 * pre-subscribes condition sim vars before clearing per-axis and retry state. RecompileBinding
 * gets its binding from ResolveStoredBinding, which searches the active button scope first and
 * then the inherited scopes. Dispose ends holds and then releases held outputs, keyboard chords
 * and the reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        private sealed partial class Session : IDisposable
        {
            private void RecompileBinding(int buttonIndex, Guid activeProfileId)
            {
                // An out-of-range index returns before any state is touched, so the retry entry
                // and last-binding record for that index are left as they are.
                if (buttonIndex < 0 || buttonIndex >= _compiledBindings.Length) return;

                // Clear any stale retry entry — the binding is about to be replaced.
                if (buttonIndex < _retryQueue.Length)
                {
                    if (_retryQueue[buttonIndex] != null)
                    {
                        HcLog.Trace(MODULE_ID, $"[RecompileBinding] Clearing stale retry for button {buttonIndex}");
                    }
                    // Assigned even when already null; the length guard is there because the retry
                    // queue is checked separately from _compiledBindings.
                    _retryQueue[buttonIndex] = null;
                }

                var b = ResolveStoredBinding(buttonIndex);
                // Recorded before the null check, so a button with no stored binding is also
                // remembered, as null.
                _lastBindingRef[buttonIndex] = b;
                if (b is null)
                {
                    _compiledBindings[buttonIndex] = null;
                    return;
                }

                var cb = new CompiledBinding();
                // Most slots are read by property name through reflection. A missing property or a
                // value of another type becomes null through ?. and as, so that slot stays unset
                // instead of throwing.
                var bt = b.GetType();
                cb.Short = NormalizeAction(bt.GetProperty("Short")?.GetValue(b) as ButtonBindingStore.ActionSpec);
                cb.Long = NormalizeAction(bt.GetProperty("Long")?.GetValue(b) as ButtonBindingStore.ActionSpec);
                cb.Release = NormalizeAction(bt.GetProperty("Release")?.GetValue(b) as ButtonBindingStore.ActionSpec);
                cb.Hold = NormalizeAction(bt.GetProperty("Hold")?.GetValue(b) as ButtonBindingStore.ActionSpec);
                cb.DoubleTap = NormalizeAction(bt.GetProperty("DoubleTap")?.GetValue(b) as ButtonBindingStore.ActionSpec);

                var hci = bt.GetProperty("HoldContinuous")?.GetValue(b);
                // Only an actual bool overrides the CompiledBinding default.
                if (hci is bool hbb) cb.HoldContinuous = hbb;

                var hrm = bt.GetProperty("HoldRepeatMs")?.GetValue(b);
                // Negative values are ignored but 0 is accepted, unlike the thresholds below: -5
                // keeps the default, while 0 is stored.
                if (hrm is int hrb && hrb >= 0) cb.HoldRepeatMs = hrb;

                // Configurable timing thresholds — null/0 keeps the default.
                var lm = bt.GetProperty("LongPressMinMs")?.GetValue(b);
                // The value must be a positive int: 0 or null keeps the default, and 600 replaces
                // it.
                if (lm is int li && li > 0) cb.LongPressMinMs = li;
                var dw = bt.GetProperty("DoubleTapWindowMs")?.GetValue(b);
                if (dw is int di && di > 0) cb.DoubleTapWindowMs = di;
                var sm = bt.GetProperty("ShortPressMaxMs")?.GetValue(b);
                if (sm is int si && si > 0) cb.ShortPressMaxMs = si;

                cb.Sequence = bt.GetProperty("Sequence")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;

                cb.Step = bt.GetProperty("Step")?.GetValue(b) as List<ControlBindings.ButtonBindingStore.ActionSpec>;

                // Per-slot action modes and sequences.
                cb.ShortActionMode = bt.GetProperty("ShortActionMode")?.GetValue(b) as int? ?? 0;
                // A boxed int unboxes to int?; a null, missing or non-int value falls back to mode
                // 0 for every slot.
                cb.LongActionMode  = bt.GetProperty("LongActionMode")?.GetValue(b)  as int? ?? 0;
                cb.DoubleTapActionMode = bt.GetProperty("DoubleTapActionMode")?.GetValue(b) as int? ?? 0;
                cb.ReleaseActionMode = bt.GetProperty("ReleaseActionMode")?.GetValue(b) as int? ?? 0;
                cb.HoldActionMode    = bt.GetProperty("HoldActionMode")?.GetValue(b)    as int? ?? 0;
                cb.ShortSequence = bt.GetProperty("ShortSequence")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.LongSequence  = bt.GetProperty("LongSequence")?.GetValue(b)  as List<ButtonBindingStore.SequenceStep>;
                cb.DoubleTapSequence = bt.GetProperty("DoubleTapSequence")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.ReleaseSequence = bt.GetProperty("ReleaseSequence")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.HoldSequence    = bt.GetProperty("HoldSequence")?.GetValue(b)    as List<ButtonBindingStore.SequenceStep>;

                // Step and toggle lists.
                cb.ShortStep = bt.GetProperty("ShortStep")?.GetValue(b) as List<ButtonBindingStore.ActionSpec>;
                cb.LongStep = bt.GetProperty("LongStep")?.GetValue(b) as List<ButtonBindingStore.ActionSpec>;
                cb.DoubleTapStep = bt.GetProperty("DoubleTapStep")?.GetValue(b) as List<ButtonBindingStore.ActionSpec>;
                cb.ReleaseStep = bt.GetProperty("ReleaseStep")?.GetValue(b) as List<ButtonBindingStore.ActionSpec>;
                cb.HoldStep = bt.GetProperty("HoldStep")?.GetValue(b) as List<ButtonBindingStore.ActionSpec>;

                cb.ShortToggleOnSeq = bt.GetProperty("ShortToggleOnSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.ShortToggleOffSeq = bt.GetProperty("ShortToggleOffSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.LongToggleOnSeq = bt.GetProperty("LongToggleOnSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.LongToggleOffSeq = bt.GetProperty("LongToggleOffSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.DoubleTapToggleOnSeq = bt.GetProperty("DoubleTapToggleOnSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.DoubleTapToggleOffSeq = bt.GetProperty("DoubleTapToggleOffSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.ReleaseToggleOnSeq = bt.GetProperty("ReleaseToggleOnSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.ReleaseToggleOffSeq = bt.GetProperty("ReleaseToggleOffSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.HoldToggleOnSeq = bt.GetProperty("HoldToggleOnSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;
                cb.HoldToggleOffSeq = bt.GetProperty("HoldToggleOffSeq")?.GetValue(b) as List<ButtonBindingStore.SequenceStep>;

                // The reset flags use the same pattern and default to false when the property is
                // absent or not a bool.
                cb.ShortResetStep = bt.GetProperty("ShortResetStep")?.GetValue(b) as bool? ?? false;
                cb.LongResetStep = bt.GetProperty("LongResetStep")?.GetValue(b) as bool? ?? false;
                cb.DoubleTapResetStep = bt.GetProperty("DoubleTapResetStep")?.GetValue(b) as bool? ?? false;
                cb.ReleaseResetStep = bt.GetProperty("ReleaseResetStep")?.GetValue(b) as bool? ?? false;
                cb.HoldResetStep = bt.GetProperty("HoldResetStep")?.GetValue(b) as bool? ?? false;

                // Per-slot gate, snapshotted from the binding.
                cb.ShortGate = b.ShortGate;
                // The gates are read through the typed ButtonBinding properties, not by
                // reflection.
                cb.LongGate = b.LongGate;
                cb.DoubleTapGate = b.DoubleTapGate;
                cb.ReleaseGate = b.ReleaseGate;
                cb.HoldGate = b.HoldGate;

                // Runs after every slot is filled, so the retry defaults see the final contents of
                // the compiled binding.
                ApplyRetryDefaults(cb);

                // A binding without any action, as judged by HasAnyAction, is stored as null, the
                // same as a button with no stored binding.
                _compiledBindings[buttonIndex] = cb.HasAnyAction ? cb : null;
            }

            /// <summary>
            /// Resolves the stored binding from the active button scope, falling back
            /// to the inherited button scopes.
            /// </summary>
            private ButtonBindingStore.ButtonBinding ResolveStoredBinding(int buttonIndex)
            {
                // The active button scope is checked first and wins whenever it holds a binding
                // for this button.
                var result = _store.Load(_activeButtonScopedId, buttonIndex);
                // When the active scope has no binding for this button, walk the
                // inherited scopes — first hit wins.
                if (result == null && _inheritanceButtonScopedIds.Length > 0)
                {
                    // The array order sets the priority: the earliest inherited scope that holds a
                    // binding is returned, and null is returned if none does.
                    for (int i = 0; i < _inheritanceButtonScopedIds.Length; i++)
                    {
                        result = _store.Load(_inheritanceButtonScopedIds[i], buttonIndex);
                        if (result != null) break;
                    }
                }
                return result;
            }

            // ------------------------------------------------------------------
            //  Lifecycle
            // ------------------------------------------------------------------

            public void Dispose()
            {
                // The flag is set before any teardown, so a second or re-entrant call returns at
                // once.
                if (_disposed) return;
                _disposed = true;
                // Exit any active hold before tearing down.
                EndAllHolds(resetButtons: true);
                // Only release held entries owned BY this session.
                foreach (var entry in System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Concat(_heldVJoy.Keys, _heldMouse.Keys))))
                {
                    // Distinct avoids a second release for a key present in both maps. ToList
                    // copies the keys first, so the loop is not enumerating the dictionaries while
                    // ReleaseHeldVJoy runs.
                    ReleaseHeldVJoy(entry);
                }
                try
                {
                    // Each chord release has its own try, so one failure does not stop the others.
                    // The slot is nulled whether or not the release succeeded, and the queued
                    // chord at the same index is handled in the same pass.
                    for (int i = 0; i < _heldKeyboardChord.Length; i++)
                    {
                        var held = _heldKeyboardChord[i];
                        if (held != null)
                        {
                            try { HangarControl.Services.Input.KeyboardSender.ReleaseChord(held); } catch { }
                            _heldKeyboardChord[i] = null;
                        }
                        if (i < _queuedReleaseChord.Length && _queuedReleaseChord[i] != null)
                        {
                            try { HangarControl.Services.Input.KeyboardSender.ReleaseChord(_queuedReleaseChord[i]); } catch { }
                            _queuedReleaseChord[i] = null;
                        }
                    }
                }
                catch { }
                // The reader is disposed last, after all outputs are released, and any exception
                // from it is swallowed.
                try { _reader?.Dispose(); } catch { }
            }

            /// <summary>
            /// The order matters. Scoped ids, the layer key, gate cache invalidation and the active
            /// ids must all be set before CompileAllBindings, because ResolveStoredBinding reads
            /// _activeButtonScopedId when recompiling.
            /// </summary>
            public void ReloadBindings(Guid activeProfileId)
            {
                // End any active hold before the new bindings apply.
                EndAllHolds(resetButtons: false);
                // Recompute the base scoped id for the active profile and its inheritance chain.
                _baseScopedId = ScopedIds.ForDevice(activeProfileId, _bindingKey);
                // The first chain entry is skipped. For a chain [A, B, C], only B and C become
                // inheritance ids; a chain of one or zero entries gives an empty array.
                var chain = ProfileInheritanceService.Instance.GetInheritanceChain(activeProfileId);
                _inheritanceScopedIds = chain.Count > 1
                    ? chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, _bindingKey)).ToArray()
                    : Array.Empty<Guid>();

                // Resolve the layer device key and cache it on the session.
                _layerDeviceKey = ResolveLayerDeviceKeyWithInheritance();
                // Drop the stale gate cache before resolving the scoped ids.
                HangarControl.Services.ControlBindings.DeviceLayerGate.InvalidateCache(_layerDeviceKey);
                // These calls follow InvalidateCache, so the button and axis ids come from fresh
                // gate state rather than a cached layer.
                _activeButtonScopedId = HangarControl.Services.ControlBindings.DeviceLayerGate.ResolveButtonScopedId(_layerDeviceKey, _baseScopedId);
                _activeAxisScopedId   = HangarControl.Services.ControlBindings.DeviceLayerGate.ResolveAxisScopedId(_layerDeviceKey, _baseScopedId);
                // Records which ids this reload resolved, alongside the active ids.
                _lastResolvedButtonScopedId = _activeButtonScopedId;
                _lastResolvedAxisScopedId   = _activeAxisScopedId;

                RebuildLayerAwareInheritance();
                CompileAllBindings(activeProfileId);
                LoadCalibrations();
                PreSubscribeConditionSimVars();

                _lastAxisIntSent.Clear();
                // NaN compares unequal to every value, so no later axis percentage can match a
                // value from before the reload.
                for (int i = 0; i < _lastAxisPct.Length; i++) _lastAxisPct[i] = double.NaN;
                // Every retry entry left from the old bindings is dropped, so none is retried
                // against the new ones.
                for (int i = 0; i < _retryQueue.Length; i++) _retryQueue[i] = null;

                // The trace line records the device and the profile whose bindings were just
                // loaded.
                HcLog.Trace(MODULE_ID, $"[Session] Reloaded bindings for device {_deviceId:D} with profile {activeProfileId:D}");
            }
        }
    }
}
