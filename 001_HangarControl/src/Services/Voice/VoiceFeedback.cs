using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.Wave;

namespace HangarControl.Services.Voice;

/// <summary>
/// Short feedback tones for the voice pipeline - "I'm listening", "got it", "didn't catch that".
/// Each note is a sine with a short fade in and fade out so it doesn't click. Each tone plays on a
/// background thread so the code driving it is never blocked while the sound finishes.
/// Waveform is a pure sine - pleasant enough without shipping audio files. Volume comes from
/// VoiceSettings.FeedbackVolume, 0..1.
/// </summary>
public static class VoiceFeedback
{
    public enum Cue { Listening, Recognized, NotUnderstood, Ambiguous }
    private const int Rate = 44100;
    private static long _lastTicks;

    public static void Play(Cue cue)
    {
        VoiceSettings s;
        // Unreadable settings mean no sound, never an exception to the caller.
        try { s = VoiceSettingsStore.Load(); } catch { return; }
        if (!s.FeedbackSounds || s.FeedbackVolume <= 0.001) return;
        // A cue arriving within 80 ms of the previous one is dropped, so two cues at once don't
        // stack into an extra beep.
        long now = Environment.TickCount64;
        // Dropped cues don't update the timestamp, so a steady stream still plays one cue per 80
        // ms.
        if (now - Interlocked.Read(ref _lastTicks) < 80) return;
        Interlocked.Exchange(ref _lastTicks, now);
        var vol = (float)s.FeedbackVolume;
        System.Threading.Tasks.Task.Run(() => PlayCore(cue, vol));
    }

    private static void PlayCore(Cue cue, float vol)
    {
        try
        {
            (double freq, int ms)[] tones = cue switch
            {
                Cue.Listening => new[] { (660d, 55), (0d, 15), (880d, 70) },
                Cue.Recognized => new[] { (1040d, 75) },
                Cue.NotUnderstood => new[] { (392d, 90), (0d, 20), (294d, 140) },
                _ => new[] { (523d, 60), (0d, 50), (523d, 60) },
            };
            var samples = Render(tones, vol);
            using var device = new WaveOutEvent { DesiredLatency = 80 };
            device.Init(new ArraySampleProvider(samples));
            device.Play();
            // The device is disposed when this method returns, so it waits for playback to end.
            // The 2 s limit keeps a stuck device from holding the thread.
            var deadline = Environment.TickCount64 + 2000;
            while (device.PlaybackState == PlaybackState.Playing && Environment.TickCount64 < deadline)
                Thread.Sleep(15);
        }
        catch { /* audio is optional - no device, no problem */ }
    }

    private static float[] Render(IEnumerable<(double freq, int ms)> tones, float vol)
    {
        var list = new List<float>();
        foreach (var (freq, ms) in tones)
        {
            // For example, 55 ms gives 44100 * 55 / 1000 = 2425 samples, truncated.
            int n = Rate * ms / 1000;
            // The fade is a quarter of the note, capped at 264 samples (about 6 ms). For 2425
            // samples, 606 is capped to 264.
            int edge = Math.Min(n / 4, 264);
            for (int i = 0; i < n; i++)
            {
                // A frequency of 0 is a silent gap between notes.
                if (freq <= 0) { list.Add(0f); continue; }
                double env = 1.0;
                if (i < edge) env = (double)i / edge;
                else if (i > n - edge) env = (double)(n - i) / edge;
                // The 0.8 factor keeps the peak at 0.8 * vol, below full scale.
                list.Add((float)(Math.Sin(2 * Math.PI * freq * i / Rate) * env * vol * 0.8));
            }
        }
        return list.ToArray();
    }

    private sealed class ArraySampleProvider : ISampleProvider
    {
        private readonly float[] _data;
        private int _pos;
        public ArraySampleProvider(float[] data) { _data = data; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1); }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, _data.Length - _pos);
            // Returning 0 at the end of the data is what ends playback.
            if (n <= 0) return 0;
            for (int i = 0; i < n; i++) buffer[offset + i] = _data[_pos + i];
            _pos += n;
            return n;
        }
    }
}
