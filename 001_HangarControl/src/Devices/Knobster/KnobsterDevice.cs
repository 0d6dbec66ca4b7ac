/*
 * Wraps one native Knobster handle as an IInputDevice. Start connects the handle and launches a
 * background thread that polls for events and turns dial turns and button changes into Input
 * events. Stop clears the running flag, waits up to a second for the thread, then closes the
 * handle, and Dispose calls Stop once. The volatile _running flag is the only signal between
 * callers and the poll thread. Input handlers run on that thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Devices.Knobster;

/// <summary>
/// Knobster device instance. Polls the knobster.dll API for inputs and emits DeviceInputEvents.
/// </summary>
internal sealed class KnobsterDevice : IInputDevice
{
    private static readonly ILogService? _log = App.Logger;

    private const string MODULE_ID = "KnobsterDevice";
    /// <summary>
    /// The handle is passed in by the creator; this class connects and closes it.
    /// </summary>
    private readonly IntPtr _handle;
    private Thread? _pollThread;
    /// <summary>
    /// Marked volatile so the poll thread sees Stop's write without a lock.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;
    private bool _connected;
    /// <summary>
    /// Only the poll thread touches this; it counts successive error events to lengthen the
    /// back-off.
    /// </summary>
    private int _consecutiveErrors;
    
    public DeviceDescriptor Descriptor { get; }
    public event EventHandler<DeviceInputEvent>? Input;
    
    public KnobsterDevice(DeviceDescriptor descriptor, IntPtr handle)
    {
        Descriptor = descriptor;
        _handle = handle;
    }
    
    public void Start()
    {
        // A second Start while running does nothing.
        if (_running) return;
        
        try
        {
            // Connect to Knobster
            int rc = KnobsterNative.KB_Connect(_handle);
            // A non-zero return is a failure. The exception is logged and rethrown below, so no
            // thread starts and _connected stays false.
            if (rc != 0) throw new Exception($"KB_Connect failed with code: {rc}");
            _connected = true;
            
            // This is set before the thread starts, because the loop's while check would otherwise
            // exit at once.
            _running = true;
            _pollThread = new Thread(PollLoop) { IsBackground = true, Name = "Knobster-Poll" };
            _pollThread.Start();
            _log?.LogVerbose(MODULE_ID, "KBDEV-001", $"Started Knobster: {Descriptor.DisplayName}");
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "KBDEV-002", "Failed to start Knobster", ex);
            throw;
        }
    }
    
    public void Stop()
    {
        // Returns early when neither running nor connected, which also covers a repeated Stop.
        if (!_running && !_connected) return;
        _running = false;
        
        // Waits at most one second for the loop to see the flag. One pass sleeps at most 250 ms
        // plus the time of a native poll.
        _pollThread?.Join(1000);
        
        if (_connected)
        {
            // Errors from closing are swallowed, so Stop always finishes and clears _connected.
            try { KnobsterNative.KB_Close(_handle); } catch { }
            _connected = false;
        }
        
        _log?.LogVerbose(MODULE_ID, "KBDEV-003", "Stopped Knobster");
    }
    
    private void PollLoop()
    {
        while (_running)
        {
            // If the provider reports the DLL is gone, polling stops, but the handle stays
            // connected until Stop.
            if (!KnobsterProvider.IsDllAvailable) { _running = false; break; }
            
            try
            {
                // The raw result is cast to the enum, and values not listed in the switch cause no
                // action.
                var evt = (KnobsterNative.KnobsterEvent)KnobsterNative.KB_Poll(_handle);
                
                switch (evt)
                {
                    case KnobsterNative.KnobsterEvent.Initializing:
                    case KnobsterNative.KnobsterEvent.NoEvent:
                        // A quiet poll ends an error streak.
                        _consecutiveErrors = 0;
                        break;
                    
                    case KnobsterNative.KnobsterEvent.ErrorNoResponse:
                    case KnobsterNative.KnobsterEvent.ErrorTransfer:
                        _consecutiveErrors++;
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER] Error: {evt} (recovering, streak={_consecutiveErrors})");
                        // The wait is 50 ms for the first 15 successive errors and 250 ms from the
                        // 16th on; for example, streak 16 waits 250 ms.
                        Thread.Sleep(_consecutiveErrors > 15 ? 250 : 50);
                        break;
                    
                    case KnobsterNative.KnobsterEvent.Channel:
                        // Channel changed — get new channel info
                        KnobsterNative.KB_GetChannel(_handle);
                        break;
                    
                    case KnobsterNative.KnobsterEvent.DialMinorCW:
                        // The minor dial maps to "encoder_inner" and the major dial to
                        // "encoder_outer", with +1 for clockwise and -1 for counterclockwise.
                        FireEncoderEvent("encoder_inner", 1);
                        break;
                    
                    case KnobsterNative.KnobsterEvent.DialMinorCCW:
                        FireEncoderEvent("encoder_inner", -1);
                        break;
                    
                    case KnobsterNative.KnobsterEvent.DialMajorCW:
                        FireEncoderEvent("encoder_outer", 1);
                        break;
                    
                    case KnobsterNative.KnobsterEvent.DialMajorCCW:
                        FireEncoderEvent("encoder_outer", -1);
                        break;
                    
                    case KnobsterNative.KnobsterEvent.ButtonPressed:
                        FireButtonEvent(true);
                        break;
                    
                    case KnobsterNative.KnobsterEvent.ButtonReleased:
                        FireButtonEvent(false);
                        break;
                }
                
                // Sleeping 1 ms keeps the loop from spinning a core between polls.
                Thread.Sleep(1);
            }
            catch (DllNotFoundException)
            {
                // Records the missing DLL on the provider, which the check at the top of this loop
                // reads, then ends the loop.
                KnobsterProvider.MarkDllUnavailable();
                _running = false;
                break;
            }
            catch (Exception)
            {
                // Other errors are retried after 50 ms unless Stop has already cleared the flag.
                if (!_running) break;
                Thread.Sleep(50);
            }
        }
        
        HcLog.Trace(MODULE_ID, "[KNOBSTER] Poll loop exited");
    }
    
    /// <summary>
    /// Each encoder step is a relative value of ±1, and the same delta is copied into meta.
    /// </summary>
    private void FireEncoderEvent(string control, int delta)
    {
        Input?.Invoke(this, new DeviceInputEvent(
            control: control,
            value: delta,
            kind: "relative",
            meta: new Dictionary<string, object> { ["delta"] = delta }
        ));
    }
    
    /// <summary>
    /// The single control "button" carries 1.0 when pressed and 0.0 when released.
    /// </summary>
    private void FireButtonEvent(bool pressed)
    {
        Input?.Invoke(this, new DeviceInputEvent(
            control: "button",
            value: pressed ? 1.0 : 0.0,
            kind: "digital",
            meta: new Dictionary<string, object> { ["pressed"] = pressed }
        ));
    }
    
    public void Dispose()
    {
        // The guard ensures Stop runs only on the first Dispose.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
