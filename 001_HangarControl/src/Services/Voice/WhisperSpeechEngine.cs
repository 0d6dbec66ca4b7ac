using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using Whisper.net;

namespace HangarControl.Services.Voice;

/// <summary>
/// Local speech-to-text through Whisper.net. It serves both the dictation path
/// and the short-window command path. The model is held in memory only while
/// voice is running: it is loaded on start and disposed on unload.
///
/// A single LoadAsync owns one WhisperFactory. The engine caches one
/// WhisperProcessor per decode configuration (language, threads, audio context,
/// retries, prompt), so that later windows decode on an already built processor.
/// </summary>
public sealed class WhisperSpeechEngine : IDisposable
{
    private const string MODULE_ID = "WhisperSpeechEngine";

    // whisper.cpp biases decoding toward the prompt (Whisper.net maps it to
    // initial_prompt), but an oversized prompt is rejected. ~700 chars stays
    // safely under the token limit and still carries the core bias terms.
    private const int PromptMaxChars = 700;

    // Full windows use the model's 30s/1500-frame encoder context. Short
    // segments may use a smaller context.
    private const int FullAudioContext = 1500;
    private const int FastAudioContextMin = 384;
    private const int FrameSamples = 320; // 20ms at 16 kHz

    // Dictation clips are short; do not let hallucinated trailing tokens run on.
    private const int MaxTokens = 64;

    // Upper bound on cached processors; the cache is cleared when it is full.
    private const int MaxCachedProcessors = 4;

    private static readonly ILogService? _log = App.Logger;

    /// <summary>
    /// Serializes load, vocabulary, decode and unload. Every _NoLock method assumes the caller
    /// holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WhisperFactory? _factory;
    private string _language = "en";
    private string? _modelPath;
    private int _threads;

    // Cockpit vocabulary prompt ("" = no biasing). Applied to every decode so
    // ASR prefers cockpit words over generic ones.
    private volatile string _prompt = "";

    // One processor per decode configuration, keyed by language, threads,
    // audio context, retry mode and prompt.
    private readonly Dictionary<string, WhisperProcessor> _processors =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Half the logical cores, kept within 2..6: 16 cores give 6 and 2 cores give 2.
    /// </summary>
    public static int DefaultThreads => Math.Clamp(Environment.ProcessorCount / 2, 2, 6);

    /// <summary>Loads (or reloads) the ggml model at <paramref name="modelPath"/>.</summary>
    /// <param name="threads">Decode thread count (≤0 = auto).</param>
    public async Task LoadAsync(string modelPath, string language, int threads, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a gate it does not
        // hold.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _language = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant();
            _threads = threads > 0 ? threads : DefaultThreads;
            // Language and threads are stored before this check, so a call with the same path
            // still changes them. Both are in the processor key, so they take effect on the next
            // decode without a reload.
            if (_factory != null && string.Equals(_modelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                return; // already loaded

            // The old model and its processors are released first, so two models are never held at
            // once. If FromPath throws, the engine is left unloaded.
            DisposeFactory_NoLock();
            var sw = Stopwatch.StartNew();
            _factory = await Task.Run(() => WhisperFactory.FromPath(modelPath), ct).ConfigureAwait(false);
            _modelPath = modelPath;

            // Warm-up silence pass: pay the first-use cost here, at load time,
            // rather than on the first real window.
            try { _ = await RunCoreAsync(Condition(new float[16000]), "", FastAudioContextMin, false).ConfigureAwait(false); }
            catch (Exception ex) { _log?.LogVerbose(MODULE_ID, "WSE-101", $"Warm up pass failed (harmless): {ex.Message}"); }
            _log?.LogVerbose(MODULE_ID, "WSE-100",
                $"Speech model loaded and warmed in {sw.ElapsedMilliseconds} ms: {modelPath}");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Updates the vocabulary prompt. Only a CHANGE invalidates the
    /// per-configuration processor cache; the model stays loaded.
    /// </summary>
    public async Task SetVocabularyAsync(IEnumerable<string>? phrases, CancellationToken ct)
    {
        var prompt = phrases != null ? BuildPrompt(phrases) : "";
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An unchanged prompt keeps the cached processors. The prompt is stored even with no
            // model loaded and is used by later decodes.
            if (!string.Equals(prompt, _prompt, StringComparison.Ordinal))
                DisposeProcessors_NoLock();
            _prompt = prompt;
            if (_factory == null) return;
            // One silent decode warms the prompt-specific processor, so the first
            // real window on a changed vocabulary does not pay processor creation.
            _ = await RunCoreAsync(Condition(new float[16000]), prompt, FastAudioContextMin, false).ConfigureAwait(false);
        }
        catch (Exception ex) { _log?.LogVerbose(MODULE_ID, "WSE-102", $"Prompt warm up failed (harmless): {ex.Message}"); }
        finally { _gate.Release(); }
    }

    /// <summary>Transcribes 16 kHz mono PCM float samples ([-1,1]).</summary>
    /// <param name="fast">Use a shortened audio context and no temperature retries.</param>
    public async Task<Transcript?> TranscribeAsync(float[] samples16k, bool fast, CancellationToken ct)
    {
        if (samples16k == null || samples16k.Length == 0) return null;
        var audio = Condition(samples16k);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_factory == null) return null;
            // The context is sized from the conditioned buffer, so the 100 ms lead-in and the 1.25
            // s minimum length count toward it.
            var fastCtx = fast ? FastContextFor(audio.Length) : FullAudioContext;
            return await RunCoreAsync(audio, _prompt, fastCtx, allowRetries: !fast).ConfigureAwait(false);
        }
        catch (Exception ex) { _log?.LogWarning(MODULE_ID, "WSE-W200", "Transcription failed", ex); return null; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Full-sentence transcription for dictation: the complete buffered utterance
    /// with its own vocabulary prompt, WITH temperature retries, and the full
    /// audio context. Returns null on a failure or when no model is loaded.
    /// </summary>
    public async Task<Transcript?> TranscribeWithVocabularyAsync(float[] samples16k,
        IEnumerable<string>? phrases, CancellationToken ct)
    {
        if (samples16k == null || samples16k.Length == 0) return null;
        var audio = Condition(samples16k);
        // Dictation uses its own prompt, not the stored vocabulary. With no usable phrases,
        // English falls back to a short generic sentence.
        var prompt = phrases != null ? BuildPrompt(phrases) : "";
        if (string.IsNullOrEmpty(prompt) && VoiceLanguage.Current.English)
            prompt = "Flight simulator cockpit command.";
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_factory == null) return null;
            return await RunCoreAsync(audio, prompt, FullAudioContext, allowRetries: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "WSE-W201", "Dictation transcription failed", ex);
            return null;
        }
        finally { _gate.Release(); }
    }

    public bool IsLoaded => _factory != null;

    public string? LoadedModelPath => _modelPath;

    /// <summary>
    /// Unloads the model and cached processors (frees the model's RAM; the engine stays
    /// reusable).
    /// </summary>
    public async Task UnloadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { DisposeFactory_NoLock(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Unloads only if a model is loaded and <paramref name="stillWanted"/> confirms the
    /// unload under the engine gate.
    /// </summary>
    public async Task UnloadIfAsync(Func<bool> stillWanted)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The predicate runs while the gate is held, so no load or decode can change state
            // between the check and the unload.
            if (_factory == null || !stillWanted()) return;
            DisposeFactory_NoLock();
            _log?.LogVerbose(MODULE_ID, "WSE-103", "Speech model unloaded (voice not running)");
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        // Wait returns false after 3 s without throwing. The model then stays loaded until the
        // pending unload gets the gate.
        try { UnloadAsync().Wait(3000); } catch { }
    }

    /// <summary>
    /// Frame-energy voice check: estimates the noise floor from the quietest frames,
    /// counts voiced frames and returns the padded voiced span.
    /// </summary>
    public static AudioCheck Analyze(float[] samples)
    {
        int frames = samples.Length / FrameSamples;
        // Under 5 frames (1600 samples, 100 ms) there is too little to judge, so the whole clip is
        // returned as the span with no voice.
        if (frames < 5) return new AudioCheck(false, 0, 0, samples.Length);

        var db = new double[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            int offset = f * FrameSamples;
            for (int i = 0; i < FrameSamples; i++)
            {
                float v = samples[offset + i];
                sum += v * v;
            }
            // RMS level in dBFS. The 1e-9 keeps an all-zero frame at about -180 dB instead of
            // negative infinity.
            db[f] = 20 * Math.Log10(Math.Sqrt(sum / FrameSamples) + 1e-9);
        }

        var sorted = (double[])db.Clone();
        Array.Sort(sorted);
        // The noise floor is the 10th percentile of frame levels, so 50 frames give sorted[5]. The
        // quietest tenth is taken as background.
        double floor = sorted[frames / 10];
        // A frame counts as voiced at 6 dB over the floor. The span edges use a lower 4 dB margin
        // so soft onsets and tails stay inside the trim.
        double voiceThreshold = floor + 6;
        double edgeThreshold = floor + 4;

        int voiced = 0, first = -1, last = -1;
        for (int f = 0; f < frames; f++)
        {
            if (db[f] >= voiceThreshold) voiced++;
            if (db[f] >= edgeThreshold)
            {
                if (first < 0) first = f;
                last = f;
            }
        }

        bool hasVoice = voiced >= 5;
        if (!hasVoice || first < 0) return new AudioCheck(hasVoice, voiced, 0, samples.Length);

        // Pad 8 frames (160 ms) before the first edge frame and 10 frames (200 ms) after the last,
        // clamped to the buffer.
        int start = Math.Max(0, (first - 8) * FrameSamples);
        int end = Math.Min(samples.Length, (last + 1 + 10) * FrameSamples);
        return new AudioCheck(true, voiced, start, end);
    }

    // ---------------------------------------------------------------------

    /// <summary>
    /// Decodes on the cached processor for this configuration and collects the
    /// segment text, mean probability and highest no-speech probability. A failed
    /// processor is dropped from the cache.
    /// </summary>
    private async Task<Transcript?> RunCoreAsync(float[] audio, string prompt, int audioContext,
        bool allowRetries)
    {
        var sw = Stopwatch.StartNew();
        var processor = GetProcessor_NoLock(prompt, audioContext, allowRetries);
        try
        {
            var sb = new StringBuilder();
            double probSum = 0;
            double noSpeechMax = 0;
            int segs = 0;
            // The decode takes no token. The caller's ct only bounds the wait for the gate, so a
            // decode that has started runs to completion.
            await foreach (var segment in processor.ProcessAsync(audio, CancellationToken.None).ConfigureAwait(false))
            {
                sb.Append(segment.Text);
                probSum += segment.Probability;
                noSpeechMax = Math.Max(noSpeechMax, segment.NoSpeechProbability);
                segs++;
            }
            // Confidence is the mean segment probability and the no-speech value is the worst
            // segment's. With no segments both are 0 and the text is empty.
            return new Transcript(sb.ToString().Trim(), segs > 0 ? probSum / segs : 0, noSpeechMax, sw.Elapsed);
        }
        catch
        {
            // A processor that threw is removed and disposed so the next call builds a fresh one.
            // The exception still reaches the caller.
            DropProcessor_NoLock(processor);
            throw;
        }
    }

    private WhisperProcessor GetProcessor_NoLock(string prompt, int audioContext, bool allowRetries)
    {
        // The full prompt is part of the key, so a changed vocabulary never reuses a processor
        // built for the old one.
        string key = $"{_language}|{_threads}|{audioContext}|{(allowRetries ? 1 : 0)}|{prompt}";
        if (_processors.TryGetValue(key, out var cached))
            return cached;
        // When the cache is full it is cleared entirely rather than evicting one entry.
        if (_processors.Count >= MaxCachedProcessors)
            DisposeProcessors_NoLock();

        var builder = _factory!.CreateBuilder()
            .WithThreads(_threads > 0 ? _threads : DefaultThreads)
            .WithNoContext()
            .WithSingleSegment()
            .WithMaxTokensPerSegment(MaxTokens)
            .WithProbabilities();
        builder = _language == "auto" ? builder.WithLanguageDetection() : builder.WithLanguage(_language);
        if (!string.IsNullOrEmpty(prompt))
            builder = builder.WithPrompt(prompt);
        // A zero temperature increment turns off fallback re-decodes, so a fast window gets a
        // single pass.
        if (!allowRetries)
            builder = builder.WithTemperatureInc(0f);
        // Only a shortened context goes to the builder. The full 1500, or 0, leaves the model
        // default.
        if (audioContext > 0 && audioContext < FullAudioContext)
            builder = builder.WithAudioContextSize(audioContext);

        var processor = builder.Build();
        _processors[key] = processor;
        return processor;
    }

    private void DropProcessor_NoLock(WhisperProcessor processor)
    {
        foreach (var key in _processors.Where(kv => ReferenceEquals(kv.Value, processor)).Select(kv => kv.Key).ToList())
            _processors.Remove(key);
        try { processor.Dispose(); } catch { }
    }

    private void DisposeProcessors_NoLock()
    {
        foreach (var processor in _processors.Values)
        {
            try { processor.Dispose(); } catch { }
        }
        _processors.Clear();
    }

    /// <summary>Audio context for a short window: its 20 ms frames plus headroom, rounded up to 64.</summary>
    private static int FastContextFor(int samples)
    {
        int frames = (samples + FrameSamples - 1) / FrameSamples;
        // Example: an 8 s window is 128000 samples, or 400 frames, and (400 + 127) / 64 * 64 =
        // 512. Up to 320 frames (6.4 s) gets the 384 minimum, and larger results are capped at
        // 1500.
        return Math.Clamp((frames + 64 + 63) / 64 * 64, FastAudioContextMin, FullAudioContext);
    }

    private void DisposeFactory_NoLock()
    {
        DisposeProcessors_NoLock();
        try { _factory?.Dispose(); } catch { }
        _factory = null;
        _modelPath = null;
    }

    /// <summary>
    /// Builds the vocabulary prompt: the language intro, then whole phrases that add
    /// new words, then single missing words, within <see cref="PromptMaxChars"/>.
    /// </summary>
    private static string BuildPrompt(IEnumerable<string> phrases)
    {
        string intro = VoiceLanguage.Current.PromptIntro;
        string head = intro.Length > 0 ? intro + " " : "";
        var cleaned = phrases
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Regex.Replace(p, @"(?<![\w#])#(?![\w#])", " "))
            .Select(p => Regex.Replace(p, @"\s+", " ").Trim())
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        string[] Words(string p) => p.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // No usable phrases means no prompt at all, not even the intro.
        if (cleaned.Count == 0) return "";

        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parts = new List<string>();
        // The extra 1 reserves room for the closing period.
        int len = head.Length + 1;

        bool TryAdd(string piece)
        {
            // Each piece after the first costs 2 more characters for the ", " separator.
            int added = piece.Length + (parts.Count > 0 ? 2 : 0);
            if (len + added > PromptMaxChars) return false;
            parts.Add(piece);
            len += added;
            return true;
        }

        foreach (var phrase in cleaned)
        {
            var words = Words(phrase);
            // A phrase is added only if it brings at least one uncovered word. A phrase that does
            // not fit is skipped, and later shorter ones are still tried. With "gear up", "flaps
            // up", "up", the third adds nothing and is dropped.
            if (!words.All(covered.Contains) && TryAdd(phrase))
            {
                foreach (var word in words) covered.Add(word);
            }
        }

        // Words from phrases that were skipped for length go in singly while room remains.
        foreach (var phrase in cleaned)
        {
            foreach (var word in Words(phrase))
            {
                if (!covered.Contains(word) && TryAdd(word))
                    covered.Add(word);
            }
        }

        if (parts.Count == 0) return "";
        return head + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// Trims the audio to its voiced span, normalizes the peak (gain 1..12),
    /// prepends 100 ms of silence and pads to at least 1.25 s.
    /// </summary>
    private static float[] Condition(float[] src)
    {
        const int leadIn = 1600;
        var check = Analyze(src);
        int start = check.Start;
        int end = check.End;
        // An empty span falls back to the whole clip.
        if (end - start <= 0)
        {
            start = 0;
            end = src.Length;
        }
        int length = end - start;

        float peak = 0f;
        for (int i = start; i < end; i++)
        {
            float abs = Math.Abs(src[i]);
            if (abs > peak) peak = abs;
        }
        // Gain lifts the peak to 0.6 but never attenuates and never exceeds 12x: peak 0.1 gives 6,
        // peak 0.02 gives 12 and peak 0.9 gives 1. Near-silent input keeps gain 1.
        float gain = peak > 0.0001f ? Math.Clamp(0.6f / peak, 1f, 12f) : 1f;

        // 1600 samples of leading silence, in a buffer of at least 20000 samples (1.25 s). The
        // tail after the audio stays zero.
        var output = new float[Math.Max(length + leadIn, 20000)];
        for (int i = 0; i < length; i++)
            output[leadIn + i] = Math.Clamp(src[start + i] * gain, -1f, 1f);
        return output;
    }

    public sealed record Transcript(string Text, double Confidence, double NoSpeechProbability, TimeSpan Elapsed);

    public readonly record struct AudioCheck(bool HasVoice, int VoicedFrames, int Start, int End);
}
