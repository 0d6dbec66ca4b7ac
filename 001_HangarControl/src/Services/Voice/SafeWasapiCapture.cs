using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace HangarControl.Services.Voice;

/// <summary>
/// A shared-mode, event-driven WASAPI capture whose loop runs on its own background thread.
///
/// Shared mode lets other programs use the same microphone at the same time. Stopping only
/// clears a flag; disposing also wakes the loop and waits up to two seconds for the thread to
/// end. Events are raised directly on the capture thread, and a listener that throws from
/// <c>RecordingStopped</c> cannot take the capture thread down with it.
/// </summary>
internal sealed class SafeWasapiCapture : IDisposable
{
    /// <summary>
    /// WASAPI durations are in 100-nanosecond units, so 1 ms is 10,000 and the 50 ms default asks
    /// for a 500,000 buffer.
    /// </summary>
    private const long RefTimesPerMs = 10_000;

    private readonly AudioClient _client;
    private readonly int _bufferMs;
    private EventWaitHandle _frameEvent;
    private int _bytesPerFrame;
    private bool _initialized;
    private Thread _thread;
    private volatile bool _capturing;
    private int _disposed;

    public WaveFormat WaveFormat { get; }
    public event EventHandler<WaveInEventArgs> DataAvailable;
    public event EventHandler<StoppedEventArgs> RecordingStopped;

    public SafeWasapiCapture(MMDevice device, int bufferMs = 50)
    {
        _bufferMs = Math.Clamp(bufferMs, 10, 500);
        _client = device.AudioClient;
        WaveFormat = _client.MixFormat;
    }

    public void StartRecording()
    {
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(SafeWasapiCapture));
        if (_capturing) return;

        // A WASAPI client accepts Initialize only once, so a restart after StopRecording reuses
        // the first setup and its event.
        if (!_initialized)
        {
            _client.Initialize(AudioClientShareMode.Shared,
                               AudioClientStreamFlags.EventCallback,
                               _bufferMs * RefTimesPerMs, 0, WaveFormat, Guid.Empty);
            _frameEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            _client.SetEventHandle(_frameEvent.SafeWaitHandle.DangerousGetHandle());
            _bytesPerFrame = Math.Max(1, WaveFormat.BlockAlign);
            // BufferSize counts frames; multiplied by BlockAlign it gives the endpoint buffer in
            // bytes.
            _recordBuffer = new byte[Math.Max(1, _client.BufferSize) * _bytesPerFrame];
            _initialized = true;
        }

        // A previous loop may still be leaving its wait after StopRecording; let it finish first
        // so only one thread ever reads the client.
        var previous = _thread;
        if (previous != null && previous != Thread.CurrentThread)
        {
            _frameEvent.Set();
            previous.Join();
        }

        _capturing = true;
        _thread = new Thread(CaptureThread) { IsBackground = true, Name = "HC voice capture" };
        _thread.Start();
    }

    public void StopRecording() => _capturing = false;

    private void CaptureThread()
    {
        Exception stopException = null;
        try { Record(); }
        catch (Exception ex) { stopException = ex; }
        try { _client.Stop(); } catch (Exception ex) { stopException ??= ex; }
        _capturing = false;
        try { RecordingStopped?.Invoke(this, new StoppedEventArgs(stopException)); }
        catch { /* a listener must never be able to kill the shared capture loop */ }
    }

    private byte[] _recordBuffer = Array.Empty<byte>();

    private void Record()
    {
        var capture = _client.AudioCaptureClient;
        int frames = Math.Max(1, _client.BufferSize);
        int sampleRate = Math.Max(1, WaveFormat.SampleRate);
        // Three buffer lengths, at least 10 ms: 2,400 frames at 48,000 Hz gives 150 ms. The 3L
        // keeps the product in long.
        int timeoutMs = Math.Max(10, (int)(3L * frames * 1000 / sampleRate));

        _client.Start();
        while (_capturing)
        {
            // The timeout lets the loop recheck the flag even when no event arrives; the wait's
            // result is ignored and the queue is drained either way.
            _frameEvent.WaitOne(timeoutMs);
            if (!_capturing) break;
            ReadPackets(capture);
        }
    }
    private void ReadPackets(AudioCaptureClient capture)
    {
        int offset = 0;
        for (int n = capture.GetNextPacketSize(); n != 0; n = capture.GetNextPacketSize())
        {
            var pBuffer = capture.GetBuffer(out int frames, out AudioClientBufferFlags flags);
            int bytes = frames * _bytesPerFrame;

            if (offset > 0 && offset + bytes > _recordBuffer.Length)
            {
                // The same array goes out on every call and is overwritten by the next read, so a
                // listener must copy what it keeps before returning.
                DataAvailable?.Invoke(this, new WaveInEventArgs(_recordBuffer, offset));
                offset = 0;
            }
            if (bytes > _recordBuffer.Length) _recordBuffer = new byte[bytes];

            if ((flags & AudioClientBufferFlags.Silent) == AudioClientBufferFlags.Silent)
                Array.Clear(_recordBuffer, offset, bytes);
            else if (bytes > 0)
                Marshal.Copy(pBuffer, _recordBuffer, offset, bytes);

            offset += bytes;
            capture.ReleaseBuffer(frames);
        }
        if (offset > 0) DataAvailable?.Invoke(this, new WaveInEventArgs(_recordBuffer, offset));
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _capturing = false;
        // Wakes the wait at once so the loop sees the cleared flag instead of sleeping out its
        // timeout.
        try { _frameEvent?.Set(); } catch { }
        var thread = _thread;
        // Joining from the capture thread itself, such as from a RecordingStopped handler, would
        // wait on itself.
        if (thread != null && thread != Thread.CurrentThread)
            try { thread.Join(2000); } catch { }
        _thread = null;
        try { _client.Dispose(); } catch { }
        try { _frameEvent?.Dispose(); } catch { }
        _frameEvent = null;
    }
}
