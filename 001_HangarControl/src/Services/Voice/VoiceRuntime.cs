using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.Voice;

/// <summary>
/// Owns the current profile's voice loop: microphone → VAD → Whisper → phrase match →
/// the same button-press call a global hotkey fires. GlobalInputRuntime.InjectButton
/// drives a binding's slot actions exactly as the physical button would, so the device
/// layer gate and the binding's actions apply unchanged.
///
/// The runtime follows the active profile: it listens only while the voice device is
/// one of that profile's devices and the profile has enabled voice commands.
///
/// Recognition runs on its own loop, fed by a small bounded queue that drops the oldest
/// segment when full; a partial segment already overtaken by a newer one of the same
/// utterance is skipped rather than processed after the moment has passed.
/// </summary>
public sealed class VoiceRuntime : IDisposable
{
    public static VoiceRuntime Instance { get; } = new();

    private const string MODULE_ID = "VoiceRuntime";
    private static readonly ILogService? _log = App.Logger;

    public enum VoiceState
    {
        Off,
        NoCommands,
        NoModel,
        Loading,
        Ready,
        Listening,
        Processing,
        Error
    }

    /// <summary>Stable device identity for the voice virtual device. MD5 of a name so
    /// it never changes between versions.</summary>
    public const string DeviceKey = "voice:system";
    public const string DeviceDisplayName = "Voice Commands";
    /// <summary>
    /// Every store lookup here uses DeviceGuid. Changing DeviceKey would give a different Guid that
    /// no stored device or binding matches.
    /// </summary>
    public static Guid DeviceGuid { get; } = GuidFromString(DeviceKey);

    /// <summary>One event per attempt, success or not, newest first. The page's "last
    /// heard" line and the executed/ignored history both read this.</summary>
    public sealed record Recognition(
        DateTime Time, string Heard, string Cleaned, int Index, string? Phrase,
        double Score, bool Executed, string Outcome, TimeSpan SpeechTime);

    private const int RecentMax = 50;

    public event Action<VoiceState, string?>? StateChanged;
    public event Action<Recognition>? Recognized;
    public event Action<double>? LevelChanged;

    public VoiceState State { get; private set; } = VoiceState.Off;
    public string? StatusText { get; private set; }
    public Guid ProfileId => _profileId;

    /// <summary>Newest first. Snapshot at call time.</summary>
    public IReadOnlyList<Recognition> RecentResults
    {
        // Returns a copy, so callers can enumerate it while new results keep arriving.
        get { lock (_recent) return _recent.ToArray(); }
    }
    private readonly List<Recognition> _recent = new();

    private readonly object _gate = new();
    private readonly WhisperSpeechEngine _engine = new();
    /// <summary>
    /// Swapped as whole objects on each start. Readers take one reference and keep it for the whole
    /// phrase.
    /// </summary>
    private volatile VoicePhraseMatcher _matcher = new();
    private volatile Dictionary<int, VoiceCommandStore.VoiceLink> _links = new();
    private volatile Dictionary<int, VoiceValueTarget> _values = new();

    /// <summary>The AI-assist descriptions, pushed at start exactly like _links. Read
    /// by the pipeline on every deliberation; swapped as a whole on reload so a
    /// deliberation mid-flight keeps the list it started with.</summary>
    private volatile List<VoiceAiAssist.Command> _aiCommands = new();

    /// <summary>Targets for AI-picked link commands, same shape as _links. The AI
    /// pick can be a bound action for a command the matcher wouldn't have fired, so
    /// it wears its own owner's button.</summary>
    private volatile Dictionary<int, VoiceCommandStore.VoiceLink> _aiLinks = new();

    private VoiceAudioCapture? _capture;
    private CancellationTokenSource? _cts;
    private System.Threading.Channels.Channel<VoiceAudioCapture.Segment>? _queue;
    /// <summary>
    /// Incremented only under _gate, but also read outside it by the pipeline and by event
    /// handlers.
    /// </summary>
    private int _generation;
    private VoiceSettings _settings = new();
    private Guid _profileId = Guid.Empty;
    private volatile string? _micProblem;
    private volatile string? _micNotice;

    /// <summary>The utterance a fired-early button press already came from, and how far
    /// into it the press reached. The buffer keeps filling after an early fire, so the
    /// final segment carries on from that point instead of starting over.</summary>
    private int _firedUtteranceId = -1;
    /// <summary>
    /// Written only by the pipeline loop, and reset under _gate on each start.
    /// </summary>
    private int _firedThroughSamples;

    /// <summary>
    /// Tick (ms) a wake word was heard until; a command without the wake word inside
    /// this window belongs to the wake word that was just heard.
    /// </summary>
    private long _wakeArmedUntil;
    private const int WakeFollowUpMs = 6000;

    /// <summary>
    /// How long into a segment the capture first offers it for an early look, so a
    /// plain word command can fire before the pause that ends it. The final pass still
    /// runs on the full utterance.
    /// </summary>
    private const int EarlyCheckMs = 300;
    private const double EarlyFireMinScore = 0.88;

    /// <summary>
    /// Minimum quiet gap before a value command may fire early: a segment ending in a
    /// value word needs a longer silence than one ending in a plain command.
    /// </summary>
    private const int ValueEarlyMs = 550;

    /// <summary>Voiced frames that count as real speech already; below this, the
    /// model's silence guess decides whether the audio is thrown away.</summary>
    private const int SureSpeechFrames = 10;

    /// <summary>Gap between presses when one sentence fires several commands.</summary>
    private const int MultiGapMs = 120;

    /// <summary>Push-to-talk state — independent of Mode so switching modes can't
    /// leave the mic stuck.</summary>
    private bool _pttOpen;
    private bool _pttKeyDown;
    private bool _pttSubscribed;
    private System.Threading.Timer? _pttKeyTimer;

    /// <summary>Above 0 while dictation is using the model, which keeps it resident.
    /// Dictation's own stamp invalidates the pending unload the moment a new request
    /// arrives.</summary>
    private int _dictating;
    private int _dictationStamp;
    /// <summary>
    /// Long enough that back-to-back dictation requests share one load.
    /// </summary>
    private const int DictationUnloadDelayMs = 30_000;

    private VoiceRuntime() { }

    /// <summary>Start (or restart) for a profile. Cheap when the profile has nothing
    /// to listen for: state becomes NoCommands and no model is ever loaded.</summary>
    public void StartForProfile(Guid profileId)
    {
        var gen = 0;
        lock (_gate)
        {
            Stop_NoLock();
            _profileId = profileId;
            gen = ++_generation;
        }

        try
        {
            var settings = VoiceSettingsStore.Load();
            if (profileId == Guid.Empty || !IsVoiceDeviceActive(profileId))
            {
                _log?.LogInfo(MODULE_ID, "VRT-101", $"Voice off for profile {profileId:D}: Voice is not one of its devices");
                SetState(VoiceState.Off);
                UnloadModelIfIdle();
                return;
            }
            if (!settings.Enabled)
            {
                SetState(VoiceState.Off, "Voice is turned off in voice settings");
                UnloadModelIfIdle();
                return;
            }

            // What this profile listens for, resolved through the device's
            // inheritance chain, the same rule the button bindings use.
            var commands = VoiceCommandStore.ResolveEffective(profileId, DeviceGuid)
                .Where(c => c.Enabled).ToList();
            if (commands.Count == 0)
            {
                _log?.LogInfo(MODULE_ID, "VRT-102", $"Voice off for profile {profileId:D}: no voice commands");
                SetState(VoiceState.NoCommands, "No voice commands in this profile yet");
                UnloadModelIfIdle();
                return;
            }
            _log?.LogInfo(MODULE_ID, "VRT-100",
                $"Voice listening for profile {profileId:D}: {commands.Count} commands, "
                + $"{commands.Count(c => c.Value != null && c.Link == null)} of them value commands, mode {settings.ListenMode}");

            VoiceValues.PrepareRelative(commands.Select(c => c.Value));

            var modelPath = VoiceModelManager.PathFor(settings.ModelSize, settings.Language);
            if (!VoiceModelManager.IsValidModelFile(modelPath))
            {
                SetState(VoiceState.NoModel, "Speech model not downloaded yet");
                UnloadModelIfIdle();
                return;
            }

            VoiceLanguage.Use(settings.Language);

            var matcher = new VoicePhraseMatcher();
            // The value and TacPad flags use the same link-wins rule as the _values map below, so
            // the matcher and the executor agree on what a value command is.
            matcher.SetCandidates(commands.Select(c => new VoicePhraseMatcher.Candidate(
                c.Index, c.Phrase, c.Aliases, c.Value != null && c.Link == null,
                c.Value?.Kind == VoiceValueKind.TacPadGrid && c.Link == null)));
            // The wake word is part of the vocabulary in wake-word mode.
            var vocabulary = new List<string>();
            if (settings.ListenMode == VoiceListenMode.WakeWord)
            {
                vocabulary.Add(settings.WakeWord);
            }
            vocabulary.AddRange(commands.Select(c => c.Phrase));
            vocabulary.AddRange(commands.SelectMany(c => c.Aliases ?? new List<string>()));

            // Each link's owner — whichever profile actually carries it. One read here,
            // outside the lock.
            var linkOwners = VoiceLinks.OwnerProfiles(profileId);
            VoiceAudioCapture capture;
            System.Threading.Channels.Channel<VoiceAudioCapture.Segment> queue;
            CancellationToken ct;
            lock (_gate)
            {
                // Every start bumps the generation under _gate. Each later step compares the
                // number it captured, so a start that has been superseded or stopped quietly
                // stands down instead of overwriting the newer run's state.
                if (gen != _generation) return; // a newer StartForProfile won the race
                _matcher = matcher;
                // A command that has both a Link and a Value counts as a link, and _values takes
                // only those without one, so an index is never in both maps. A repeated Index
                // makes ToDictionary throw, which the outer catch turns into the Error state.
                _links = commands.Where(c => c.Link != null)
                    .ToDictionary(c => c.Index, c =>
                        VoiceLinks.ForProfile(c.Link, linkOwners.TryGetValue(c.Index, out var owner)
                            ? owner : profileId, profileId)!);
                _values = commands.Where(c => c.Value != null && c.Link == null)
                    .ToDictionary(c => c.Index, c => c.Value!.Clone());
                _aiCommands = VoiceAiAssist.CommandsFrom(commands);
                _settings = settings;
                _cts = new CancellationTokenSource();
                ct = _cts.Token;
                // Eight segments at most. DropOldest means TryWrite never blocks the capture side
                // and discards the oldest waiting segment when a ninth arrives. There is one
                // reader (the RunAsync loop) but capture events may write from more than one
                // thread.
                queue = _queue = System.Threading.Channels.Channel.CreateBounded<VoiceAudioCapture.Segment>(
                    new System.Threading.Channels.BoundedChannelOptions(8)
                    {
                        FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                        SingleReader = true,
                        SingleWriter = false
                    });

                _firedUtteranceId = -1;
                _firedThroughSamples = 0;
                Interlocked.Exchange(ref _wakeArmedUntil, 0);
                // Under continuous listening the value gap is the larger of 550 ms and 70% of the
                // pause tolerance. A 1000 ms tolerance gives 700 ms, and 600 ms gives 420, which
                // is raised to 550.
                var pttMode = settings.ListenMode == VoiceListenMode.PushToTalk;

                _micProblem = null;
                _micNotice = null;
                capture = _capture = new VoiceAudioCapture();
                // Earlier firing is off under push-to-talk: the user decides where the
                // utterance ends by releasing the button.
                capture.Configure(
                    pttMode,
                    settings.PauseToleranceMs,
                    settings.MaxUtteranceMs,
                    settings.VadSensitivityDb,
                    earlyCheckMs: pttMode ? 0 : EarlyCheckMs,
                    valueEarlyMs: pttMode ? 0 : Math.Max(ValueEarlyMs,
                        settings.PauseToleranceMs * 7 / 10));
                // The handler writes to the queue captured here, not to _queue, so an old capture
                // can never feed a newer run. Once Stop_NoLock completes the writer, TryWrite
                // returns false and late segments are dropped.
                capture.SegmentReady += seg => queue.Writer.TryWrite(seg);
                capture.LevelChanged += db => { try { LevelChanged?.Invoke(db); } catch { /* ui handlers */ } };
                capture.Problem += msg =>
                {
                    _log?.LogWarning(MODULE_ID, "VRT-W010", $"Mic: {msg}");
                    // A stale capture still logs its problem, but only the current generation may
                    // change the state line.
                    if (gen != _generation) return;
                    // Its own state rather than NoCommands, and remembered so that
                    // restarting recognition does not silently undo it.
                    _micProblem = msg + ". Check the mic is plugged in and picked "
                        + "on this page, and that Windows lets desktop apps use "
                        + "the microphone (Windows Settings, Privacy, Microphone).";
                    SetState(VoiceState.Error, _micProblem);
                };
                capture.Opened += () =>
                {
                    // Only a recovery from a reported problem restates the idle line. An ordinary
                    // first open changes nothing here.
                    if (gen != _generation || _micProblem == null) return;
                    _micProblem = null;
                    SetIdleState(settings);
                };
                capture.Notice += msg =>
                {
                    if (gen != _generation) return;
                    if (msg != null)
                        _log?.LogWarning(MODULE_ID, "VRT-W011", $"Mic: {msg}");
                    // A repeated notice is logged each time but restates the line only when it
                    // changes. A null notice clears it.
                    if (_micNotice == msg) return;
                    _micNotice = msg;
                    // Only where the state line is already carrying something steady;
                    // Processing belongs to the phrase in hand and Loading is moments
                    // away from being replaced by the model-ready line.
                    if (State is VoiceState.Ready or VoiceState.Listening) SetIdleState(settings);
                };
                if (settings.ListenMode == VoiceListenMode.PushToTalk)
                    StartPtt_NoLock(settings);
            }

            // Model load is the slow part; everything above is instant.
            SetState(VoiceState.Loading, "Loading speech model");
            // Fire and forget: RunAsync catches every exception and reports it through the state
            // line.
            _ = Task.Run(() => RunAsync(gen, modelPath, settings, vocabulary, capture, queue, ct));
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "VRT-E100", "Voice runtime failed to start", ex);
            // The generation is read volatile here, outside the lock, so a failed start does not
            // overwrite the state of a newer one.
            if (gen == Volatile.Read(ref _generation))
                SetState(VoiceState.Error, "Voice failed to start");
        }
    }

    /// <summary>Called when the active profile changes.</summary>
    public void SwitchProfile(Guid profileId) => StartForProfile(profileId);

    /// <summary>Rebuild with the current profile — after the page saves settings or
    /// changes the command list.</summary>
    public void Reload()
    {
        // Stop does not clear _profileId, so a Reload after Stop starts listening again for that
        // profile. Reload does nothing only before any profile has been started.
        var id = _profileId;
        if (id != Guid.Empty) StartForProfile(id);
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Stop bumps the generation itself, so an in-flight RunAsync and the old capture's
            // event handlers stop touching state.
            _generation++;
            Stop_NoLock();
        }
        SetState(VoiceState.Off);
        UnloadModelIfIdle();
    }

    /// <summary>
    /// Releases the model a while after dictation, unless another dictation request
    /// or listening has taken it over since.
    /// </summary>
    private void UnloadAfterDictation()
    {
        // Let a follow-up request heard just now take the clock over.
        var stamp = Interlocked.Increment(ref _dictationStamp);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DictationUnloadDelayMs).ConfigureAwait(false);
                // A newer dictation stamp means a newer clock has taken over. The predicate checks
                // the stamp again, because a request may arrive while the unload is waiting to
                // run.
                if (stamp != Volatile.Read(ref _dictationStamp)) return;
                await _engine.UnloadIfAsync(() =>
                {
                    if (stamp != Volatile.Read(ref _dictationStamp)
                        || Volatile.Read(ref _dictating) > 0) return false;
                    // _cts is non-null only while a listening run is active, so a running voice
                    // loop keeps the model.
                    lock (_gate) return _cts == null;
                }).ConfigureAwait(false);
            }
            catch
            {
                /* a failed unload leaves the model resident, never reloads it */
            }
        });
    }

    /// <summary>Drops the model in the background once nothing is listening and no
    /// dictation is running.</summary>
    private void UnloadModelIfIdle()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _engine.UnloadIfAsync(() =>
                {
                    // Listening or dictation in progress keeps the model. StartForProfile calls
                    // this on each early exit, after Stop_NoLock has cleared _cts.
                    if (Volatile.Read(ref _dictating) > 0) return false;
                    lock (_gate) return _cts == null;
                }).ConfigureAwait(false);
            }
            catch (Exception ex) { _log?.LogVerbose(MODULE_ID, "VRT-110", $"Speech model unload skipped: {ex.Message}"); }
        });
    }

    /// <summary>Full release including the loaded model, for callers that really want
    /// to give the memory back.</summary>
    public async Task ReleaseModelAsync()
    {
        Stop();
        await _engine.UnloadAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        Stop();
        _engine.Dispose();
    }

    private void Stop_NoLock()
    {
        // Cancel before completing the queue, and complete the queue before disposing the capture.
        // ReadAllAsync then ends, and anything the capture still raises finds a closed writer.
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        try { _queue?.Writer.TryComplete(); } catch { }
        _queue = null;
        try { _capture?.Dispose(); } catch { }
        _capture = null;
        StopPtt_NoLock();
    }

    /// <summary>
    /// Names what is missing from the native speech engine folder next to the exe, or
    /// null when it is in place. Never throws: a failed check reports nothing missing.
    /// </summary>
    private static string? MissingSpeechEngineFiles()
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64");
            if (!Directory.Exists(dir))
                return "the folder " + dir + " does not exist";
            if (!File.Exists(Path.Combine(dir, "whisper.dll")))
                return "whisper.dll is not in " + dir;
            return null;
        }
        catch
        {
            return null;
        }
    }

    // ---------------------------------------------------------------- pipeline

    private async Task RunAsync(int gen, string modelPath, VoiceSettings settings,
                                List<string> vocab, VoiceAudioCapture capture,
                                System.Threading.Channels.Channel<VoiceAudioCapture.Segment> queue, CancellationToken ct)
    {
        try
        {
            // Checked here, as a message, because the alternative is an exception
            // thrown from inside Whisper.net's interop with no list of files.
            var missing = MissingSpeechEngineFiles();
            if (missing != null)
            {
                _log?.LogError(MODULE_ID, "VRT-E203", $"Speech engine files missing: {missing}");
                if (gen == _generation)
                    SetState(VoiceState.Error,
                        "The speech engine files are missing: " + missing + ". "
                        + "Reinstall HangarControl. If this keeps happening, send a log bundle.");
                return;
            }

            // The capture starts only after the model and vocabulary are ready, so no segments
            // pile up in the queue during the slow load. The generation is checked after both
            // awaits.
            await _engine.LoadAsync(modelPath, settings.Language, settings.Threads, ct).ConfigureAwait(false);
            await _engine.SetVocabularyAsync(vocab, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested || gen != _generation) return;

            capture.Start(settings.MicDeviceId, settings.MicDeviceName);
            SetIdleState(settings);

            await foreach (var segment in queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Checked for every segment, because a restart can happen between two reads.
                if (gen != _generation) break;
                // A partial segment with a newer one of the same utterance already
                // waiting behind it: the newer one covers it.
                if (!segment.Final && queue.Reader.TryPeek(out var ahead)
                    && ahead.Id == segment.Id)
                    continue;

                // A button press already left from this utterance; the final pass
                // resolves only the part after that point.
                var samples = segment.Samples;
                var done = 0;
                if (segment.Id == _firedUtteranceId)
                {
                    // Example: an early press went through 8000 samples and the final segment
                    // holds 24000, so the final pass sees the last 16000. The clamp keeps a
                    // shorter segment from throwing, and the mark clears only on the Final
                    // segment, so later partial segments of the same utterance are also trimmed.
                    done = Math.Min(_firedThroughSamples, samples.Length);
                    samples = samples.AsSpan(done).ToArray();
                    // The utterance is finished once its final segment is here.
                    if (segment.Final) _firedUtteranceId = -1;
                }
                try
                {
                    if (segment.Final)
                        await ProcessFinalAsync(gen, samples, settings, continuation: done > 0, ct).ConfigureAwait(false);
                    else
                        await ProcessEarlyAsync(
                            gen, segment.Id, done, samples, segment.QuietMs, settings, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // one bad phrase never ends listening
                    _log?.LogError(MODULE_ID, "VRT-E202", "A phrase failed, still listening", ex);
                }
                if (gen != _generation) break;
                // After each segment the Processing line goes back to the idle line for the
                // current mode.
                SetIdleState(settings);
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (PlatformNotSupportedException ex)
        {
            _log?.LogError(MODULE_ID, "VRT-E204",
                "Speech runtime not supported on this CPU", ex);
            if (gen == _generation)
                SetState(VoiceState.Error,
                    "The speech engine needs a CPU with AVX2 and FMA support, and this one doesn't have it.");
        }
        catch (Exception ex) when (ex is DllNotFoundException
            || (ex.Message ?? "").IndexOf("native whisper library", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _log?.LogError(
                MODULE_ID, "VRT-E200", "Speech runtime could not be loaded", ex);
            if (gen == _generation)
                SetState(VoiceState.Error,
                    "The speech engine couldn't be loaded. " + ex.Message + " "
                    + "Reinstall HangarControl; if this keeps happening, send a log bundle.");
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "VRT-E201", "Voice loop failed", ex);
            if (gen == _generation) SetState(VoiceState.Error, "Voice stopped after an error, see log");
        }
    }

    private void SetIdleState(VoiceSettings settings)
    {
        // A mic problem outranks every idle line.
        var problem = _micProblem;
        if (problem != null)
        {
            SetState(VoiceState.Error, problem);
            return;
        }

        switch (settings.ListenMode)
        {
            case VoiceListenMode.PushToTalk:
                SetState(_pttOpen ? VoiceState.Listening : VoiceState.Ready,
                    WithMicNotice(_pttOpen ? null : "Hold push to talk and speak"));
                break;
            case VoiceListenMode.WakeWord:
                SetState(VoiceState.Listening,
                    WithMicNotice("Say \"" + settings.WakeWord + "\" then the command"));
                break;
            default:
                SetState(VoiceState.Listening, WithMicNotice(null));
                break;
        }
    }

    /// <summary>The capture's notice, appended to an idle line without losing it. Events
    /// race, and SetIdleState runs from the pipeline too — a restatement there must not
    /// erase what the device is telling the user.</summary>
    private string? WithMicNotice(string? text)
    {
        var notice = _micNotice;
        if (notice == null) return text;
        return text == null ? notice : text + ". " + notice;
    }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);


    /// <summary>The kinds of outcome, in one place rather than a string that could say
    /// anything and a switch to say it with.</summary>
    private enum Verdict
    {
        Ignored, Silent, NoMatch, NearMiss, Ambiguous, Match, WakeOnly, TooLong, Multi
    }

    /// <summary>How good a verdict is, for choosing between two passes over the same
    /// audio.</summary>
    private static double Rank(Evaluation e)
    {
        return e.Verdict switch
        {
            var v when v == Verdict.Multi => e.Many is { IsPartial: true } ? 4.5 : 6.0,
            Verdict.Match => 5.0,
            Verdict.Ambiguous => 4.0,
            Verdict.NearMiss => 3.0,
            Verdict.NoMatch => 2.0,
            Verdict.WakeOnly => 1.0,
            _ => 0.0
        };
    }

    private sealed record Evaluation(Verdict Verdict, string Heard, VoicePhraseMatcher.MatchResult? M, string? Reason, bool WakeMode, VoicePhraseMatcher.ManyResult? Many = null, bool Ai = false);

    // ---------------------------------------------------------------- simulate

    /// <summary>
    /// Run recognised text through the real matcher — the same evaluation a heard phrase
    /// goes through — and report what would happen. The test button passes
    /// execute=false.
    /// </summary>
    public async Task<Recognition> SimulateAsync(string text, bool execute)
    {
        var settings = _settings;
        // The no-speech value 0 and int.MaxValue voiced frames keep the silence checks from ever
        // tripping on typed text. simulated already skips them and the length check.
        var evaluation = Evaluate(text, 0, int.MaxValue, settings, simulated: true);
        // The assist gets a say here too, so a test shows what it would pick.
        var (assisted, aiElapsed) = await TryAiAssistAsync(evaluation, settings, simulated: true, CancellationToken.None)
            .ConfigureAwait(false);
        return await ActAsync(assisted, settings, aiElapsed,
            execute, simulated: true, early: false).ConfigureAwait(false);
    }

    // ---- the AI assist ----------------------------------------------------------

    /// <summary>
    /// Asks the AI assist to pick the command(s) when the matcher was unsure: no match,
    /// a near miss, or a tie between two readings. Outside tests it runs only under
    /// push-to-talk or after a wake word. Everything else costs nothing.
    /// </summary>
    private async Task<(Evaluation Verdict, TimeSpan Elapsed)> TryAiAssistAsync(
        Evaluation e, VoiceSettings settings, bool simulated, CancellationToken ct)
    {
        if (!settings.AiAssistEnabled) return (e, TimeSpan.Zero);
        var uncertain = e.Verdict is Verdict.NoMatch or Verdict.NearMiss or Verdict.Ambiguous;
        if (!uncertain) return (e, TimeSpan.Zero);

        // Outside a test, continuous listening without a wake word never calls the assist, even
        // for a near miss.
        if (!simulated
            && settings.ListenMode != VoiceListenMode.PushToTalk
            && !e.WakeMode)
            return (e, TimeSpan.Zero);

        var links = VoiceAiTargets.ForProfile(_profileId);
        var commands = _aiCommands.Concat(links.Select(t => t.Command)).ToList();
        if (commands.Count == 0) return (e, TimeSpan.Zero);
        // Rebuilt on every deliberation from the links offered to the assist, so an index the
        // assist returns can be resolved in ActAsync. _links is checked first there, so a matcher
        // link wins on a shared index.
        _aiLinks = links.ToDictionary(t => t.Command.Index, t => t.Link);

        // Strip the wake word the same way the matcher would, so the deliberation
        // sees the command and not the name.
        var heard = e.Heard;
        if (e.WakeMode)
        {
            var stripped = _matcher.PrepareHeard(heard, settings.WakeWord);
            if (stripped is { Count: > 0 })
                heard = string.Join(" ", stripped);
        }

        var pick = await VoiceAiAssist.PickAsync(heard, commands, settings, ct)
            .ConfigureAwait(false);
        if (pick.Error != null)
            _log?.LogWarning(MODULE_ID, "VRT-W420", $"AI assist didn't help: {pick.Error}");
        if (pick.Ids.Count == 0) return (e, pick.Elapsed);

        var byIndex = commands.GroupBy(c => c.Index).ToDictionary(g => g.Key, g => g.First());
        // An assist pick gets score 1.0. That score is what the "Fired (AI)" entry and the Multi
        // minimum score report.
        VoicePhraseMatcher.MatchResult Raw(int id) => new(id, byIndex[id].Phrase, heard, 1.0, e.Heard, heard, false, null, 0, null);

        if (pick.Ids.Count == 1)
            return (e with { Verdict = Verdict.Match, M = Raw(pick.Ids[0]), Reason = null, Many = null, Ai = true },
                    pick.Elapsed);

        var many = new VoicePhraseMatcher.ManyResult(pick.Ids.Select(id => new VoicePhraseMatcher.Piece(
            byIndex[id].Phrase, Raw(id))).ToList());
        return (e with { Verdict = Verdict.Multi, M = many.Matched[0], Reason = null,
                         Many = many, Ai = true }, pick.Elapsed);
    }

    /// <summary>Fired once the quiet gap outlasts a command's lead words: transcribe
    /// the audio heard so far, and — only if that reads exactly like a single word
    /// command — press its button now and mark the utterance fired. Anything else is
    /// ignored with no "not understood" cue; the final pass still runs on the whole
    /// utterance.</summary>
    private async Task ProcessEarlyAsync(
        int gen, int utteranceId, int offset,
        float[] samples, int quietMs,
        VoiceSettings settings, CancellationToken ct)
    {
        var audio = WhisperSpeechEngine.Analyze(samples);
        if (!audio.HasVoice) return; // e.g. just a cough - ignore silently
        var transcript = await _engine.TranscribeAsync(samples, fast: true, ct).ConfigureAwait(false);
        if (gen != _generation || transcript == null) return;

        var e = Evaluate(transcript.Text, transcript.NoSpeechProbability, audio.VoicedFrames,
            settings, simulated: false, continuation: offset > 0);
        // Only a confirmed match fires early; anything less waits for the final pass.
        if (e.Verdict != Verdict.Match || e.M == null) return;
        // The bar is the stricter of the user threshold and 0.88. A threshold of 0.75 needs 0.88
        // to fire early, and a threshold of 0.92 needs 0.92.
        if (e.M.Score < Math.Max(settings.MatchThreshold, EarlyFireMinScore)) return;
        // A value command needs its words AND their number, so the gap is held for
        // longer there, and the number must already resolve.
        if (_values.TryGetValue(e.M.Index, out var valuePeek)
            && (quietMs < ValueEarlyMs || !VoiceValues.TryResolve(valuePeek, e.M.Value, out _, out var waiting)))
            return;
        // Never fire early on what could still be the start of a longer phrase.
        if (_matcher.CouldBeStartOfLongerCommand(e.M)) return;
        // The mark is set before acting and whether or not the press goes through, so a blocked or
        // unbound early match still keeps the final pass from re-reading those words. Offset plus
        // length gives an absolute position: offset 4800 plus 3200 new samples marks 8000.
        _firedUtteranceId = utteranceId;
        _firedThroughSamples = offset + samples.Length;
        await ActAsync(e, settings, transcript.Elapsed, execute: true, simulated: false, early: true).ConfigureAwait(false);
    }

    private async Task ProcessFinalAsync(
        int gen, float[] samples, VoiceSettings settings, bool continuation, CancellationToken ct)
    {
        // Wake-word mode counts as always listening here, so silence and empty transcripts get no
        // cue or history line.
        var alwaysListening = settings.ListenMode != VoiceListenMode.PushToTalk;
        var audio = WhisperSpeechEngine.Analyze(samples);
        if (!audio.HasVoice)
        {
            // Continuous listening feeds ProcessFinalAsync on every pause the user
            // takes mid-thought — logging silence on each of those fills the last
            // results with noise. Push-to-talk is one utterance per press.
            if (!alwaysListening)
                Log(new Recognition(DateTime.Now, "", "", -1, null, 0, false, "Heard nothing", TimeSpan.Zero));
            return;
        }

        SetState(VoiceState.Processing);
        var t = await _engine.TranscribeAsync(samples, fast: true, ct).ConfigureAwait(false);
        if (gen != _generation) return;
        if (t == null)
        {
            if (!alwaysListening)
            {
                VoiceFeedback.Play(VoiceFeedback.Cue.NotUnderstood);
                Log(new Recognition(DateTime.Now, "", "", -1, null, 0, false,
                    "Speech to text didn't return anything (see the log)", TimeSpan.Zero));
            }
            return;
        }

        // A model that repeated itself is read once, under push-to-talk and wake word.
        bool collapseLoops = settings.ListenMode == VoiceListenMode.PushToTalk
                             || settings.ListenMode == VoiceListenMode.WakeWord;

        string Dedup(string text)
        {
            if (!collapseLoops || !TryCollapseLoop(text, out var once)) return text;
            _log?.LogInfo(MODULE_ID, "VRT-410",
                $"Speech model repeated itself, using it once: \"{once}\"");
            return once;
        }

        Evaluation Assess(WhisperSpeechEngine.Transcript tr) => Evaluate(
            Dedup(tr.Text), tr.NoSpeechProbability, audio.VoicedFrames,
            settings, simulated: false, continuation: continuation);

        var e = Assess(t);
        var speechTime = t.Elapsed;
        // What trails an early-fired press only counts when it is a command itself.
        if (continuation && !(e.Verdict is Verdict.Match or Verdict.Multi)) return;

        // The second pass runs without fast, and its time is added to the reported
        // speech time.
        if (WorthSecondPass(e, settings))
        {
            var t2 = await _engine.TranscribeAsync(samples, fast: false, ct).ConfigureAwait(false);
            if (gen != _generation) return;
            if (t2 != null)
            {
                speechTime += t2.Elapsed;
                var e2 = Assess(t2);
                // The second reading replaces the first only when it ranks higher, or ranks equal
                // and wins BetterOfSameKind. On a full tie the first reading stays.
                if (Rank(e2) > Rank(e) || (Rank(e2) == Rank(e) && BetterOfSameKind(e2, e))) e = e2;
            }
        }

        (e, var aiElapsed) = await TryAiAssistAsync(e, settings, simulated: false, ct).ConfigureAwait(false);
        // Checked again after the assist, which may take a while.
        if (gen != _generation) return;

        await ActAsync(e, settings, speechTime + aiElapsed, execute: true, simulated: false, early: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Between two readings of the same verdict, the one that better resolves the words
    /// that were said: fewer words left over, then more commands, then whichever the
    /// matcher was more sure of.
    /// </summary>
    private static bool BetterOfSameKind(Evaluation a, Evaluation b)
    {
        // The count tie-breaks apply only when both readings are Multi. Otherwise the higher
        // matcher score wins, with a missing match counting as 0.
        if (a.Many != null && b.Many != null)
        {
            if (a.Many.Missed.Count != b.Many.Missed.Count)
                return a.Many.Missed.Count < b.Many.Missed.Count;
            if (a.Many.Matched.Count != b.Many.Matched.Count)
                return a.Many.Matched.Count > b.Many.Matched.Count;
        }
        return (a.M?.Score ?? 0) > (b.M?.Score ?? 0);
    }

    /// <summary>
    /// When the first reading deserves a second look: several commands with words left
    /// over, a run-on under push-to-talk or wake word, or an uncertain match. Everything
    /// else is already settled.
    /// </summary>
    private static bool WorthSecondPass(Evaluation e, VoiceSettings settings)
    {
        if (e.Verdict == Verdict.Multi && e.Many is { IsPartial: true }) return true;
        if (e.Verdict == Verdict.TooLong)
            return settings.ListenMode is VoiceListenMode.PushToTalk or VoiceListenMode.WakeWord;
        if (e.Verdict is not (Verdict.NoMatch or Verdict.NearMiss or Verdict.Ambiguous)) return false;
        if (settings.ListenMode == VoiceListenMode.PushToTalk) return true;
        if (e.WakeMode) return true;
        // Continuous listening only: a second reading is worth a second of model time
        // where the first heard a near miss, and not where it heard nothing it liked.
        return e.M is { Score: >= 0.5 };
    }

    /// <summary>Decides Ignored / Silent / TooLong / WakeOnly / Multi / NoMatch /
    /// NearMiss / Ambiguous / Match for one transcript.
    /// <paramref name="continuation"/> marks audio that follows an early-fired press
    /// of the same utterance.</summary>
    private Evaluation Evaluate(
        string heard, double noSpeechProb, int voicedFrames, VoiceSettings settings, bool simulated,
        bool continuation = false)
    {
        heard ??= "";
        // A simulation counts as neither continuous nor wake-word listening, so it behaves like
        // push-to-talk: cues play and every result is logged.
        bool alwaysListening = settings.ListenMode != VoiceListenMode.PushToTalk && !simulated;
        bool wakeMode = settings.ListenMode == VoiceListenMode.WakeWord && !simulated;

        // Push-to-talk takes whatever the user just chose to say, so it is never
        // second-guessed for sounding like silence.
        if (alwaysListening && noSpeechProb > 0.6)
            return new Evaluation(
                Verdict.Ignored, heard, null,
                $"Ignored (no speech)", false);
        // Very little voiced audio and a model that leans towards silence: nothing said.
        if (!simulated && voicedFrames < SureSpeechFrames && noSpeechProb > 0.5)
            return new Evaluation(Verdict.Silent, heard, null, null, false);
        if (string.IsNullOrWhiteSpace(heard))
            return new Evaluation(Verdict.Silent, heard, null, null, false);
        // Counted in words: longer than any command could plausibly be. The test
        // button skips this.
        if (!simulated)
        {
            // The word limit comes from the matcher and includes the wake word in wake-word mode.
            int plausibleWords = _matcher.MaxPlausibleWords(wakeMode ? settings.WakeWord : null);
            if (VoicePhraseMatcher.Tokenize(heard).Count > plausibleWords)
                return new Evaluation(Verdict.TooLong, heard, null, null, false);
        }

        VoicePhraseMatcher.MatchResult? m;
        string? strippedWake = null;
        bool expectWake;
        VoicePhraseMatcher.ManyResult? many;
        if (wakeMode)
        {
            // A command without the wake word counts only right after a bare wake
            // word, or as the continuation of an utterance that already fired.
            expectWake = continuation || Environment.TickCount64 < Interlocked.Read(ref _wakeArmedUntil);
            strippedWake = settings.WakeWord;
            var stopped = _matcher.PrepareHeard(heard, settings.WakeWord);
            // Nothing left after stripping the wake word means only the wake word was said.
            if (stopped is { Count: 0 })
                return new Evaluation(Verdict.WakeOnly, heard, null, null, true);
            // This match asks for the wake word. If none was heard, the command is dropped unless
            // a follow-up is expected, and then it is matched again without one.
            m = _matcher.Match(heard, settings.MatchThreshold, settings.WakeWord, out var noWake);
            if (noWake)
            {
                if (!expectWake)
                    return new Evaluation(Verdict.Ignored, heard, null, "Ignored (no wake word)", false);
                m = _matcher.Match(heard, settings.MatchThreshold, null, out _);
                strippedWake = null;
            }
        }
        else
        {
            m = _matcher.Match(heard, settings.MatchThreshold, null, out _);
        }

        // Several commands in one sentence are looked for under push-to-talk, wake
        // word and tests, never in a continuation.
        var multiAllowed = (!alwaysListening || wakeMode) && !continuation;
        // A multi-command reading takes precedence over the single match computed above.
        // multiAllowed is false under continuous listening without a wake word and in any
        // continuation.
        many = _matcher.MatchMany(heard, settings.MatchThreshold, strippedWake, multiAllowed, out _);
        if (many != null)
            return new Evaluation(Verdict.Multi, heard, many.Matched[0], null, wakeMode, many);

        if (m == null)
            return new Evaluation(Verdict.NoMatch, heard, null, null, wakeMode);
        if (m.Index < 0)
            return new Evaluation(Verdict.NearMiss, heard, m, null, wakeMode);
        if (m.Ambiguous)
            // Its own verdict: the button is never pressed, since either reading can
            // be right.
            return new Evaluation(Verdict.Ambiguous, heard, m, null, wakeMode);
        return new Evaluation(Verdict.Match, heard, m, null, wakeMode);
    }

    private async Task<Recognition> ActAsync(
        Evaluation e, VoiceSettings settings, TimeSpan speechTime, bool execute, bool simulated, bool early)
    {
        bool alwaysListening = settings.ListenMode != VoiceListenMode.PushToTalk && !simulated;

        switch (e.Verdict)
        {
            case Verdict.Ignored:
                // A free command (no wake word) is discarded, never silently executed.
                return Log(new Recognition(DateTime.Now, e.Heard, "", -1, null, 0, false,
                    e.Reason ?? "Ignored", speechTime), quiet: true);
            case Verdict.Silent:
                // Continuous listening hears the quiet between phrases all the time, so
                // only push-to-talk gets a cue and a history line.
                if (!alwaysListening && !simulated)
                    VoiceFeedback.Play(VoiceFeedback.Cue.NotUnderstood);
                return Log(new Recognition(DateTime.Now, e.Heard, "", -1, null, 0, false,
                    "Heard nothing", speechTime), quiet: alwaysListening);
            case Verdict.WakeOnly:
                Interlocked.Exchange(ref _wakeArmedUntil, Environment.TickCount64 + WakeFollowUpMs);
                VoiceFeedback.Play(VoiceFeedback.Cue.Listening);
                return Log(new Recognition(DateTime.Now, e.Heard, "", -1, null, 0, false,
                    "Wake word, listening for a command", speechTime));
            case Verdict.TooLong:
                if (!alwaysListening) VoiceFeedback.Play(VoiceFeedback.Cue.NotUnderstood);
                return Log(new Recognition(DateTime.Now, e.Heard, "", -1, null, 0, false,
                    "Too long to be a command", speechTime), quiet: alwaysListening);
            case Verdict.NoMatch:
                if (!alwaysListening || e.WakeMode)
                    VoiceFeedback.Play(VoiceFeedback.Cue.NotUnderstood);
                // Continuous listening hears every scrap of room noise; those stay out
                // of the history.
                return Log(new Recognition(DateTime.Now, e.Heard, "", -1, null, 0, false,
                    "No match", speechTime), quiet: alwaysListening && !e.WakeMode);
            case Verdict.NearMiss:
                if (!alwaysListening || e.WakeMode)
                    VoiceFeedback.Play(VoiceFeedback.Cue.NotUnderstood);
                return Log(new Recognition(DateTime.Now, e.Heard, e.M.Cleaned, -1, e.M.Phrase, e.M.Score, false,
                    $"Not sure (closest: \"{e.M.Phrase}\")", speechTime),
                    quiet: alwaysListening && !e.WakeMode && e.M.Score < 0.5); // a near miss is worth seeing
            case Verdict.Ambiguous:
                // Never pressed: either reading could be right.
                VoiceFeedback.Play(VoiceFeedback.Cue.Ambiguous);
                return Log(new Recognition(DateTime.Now, e.Heard, e.M.Cleaned, -1, e.M.Phrase, e.M.Score, false,
                    $"Too close to call: \"{e.M.Phrase}\" or \"{e.M.RunnerUpPhrase}\"", speechTime));
            case Verdict.Multi:
                return await ActManyAsync(e, speechTime, execute).ConfigureAwait(false);
            default: // Match
                if (e.WakeMode)
                    Interlocked.Exchange(ref _wakeArmedUntil, 0);
                var isValue = _values.TryGetValue(e.M.Index, out var valueTarget);
                bool fired = false; string? notFired = null; string? valueDone = null;
                if (isValue)
                {
                    // A test only resolves the number, for the readback, and never sends it.
                    if (execute) fired = TryFireValue(valueTarget, e.M.Value, out valueDone, out notFired);
                    else if (VoiceValues.TryResolve(valueTarget, e.M.Value, out var resolved, out var why))
                        valueDone = resolved.Readback;
                    else notFired = why;
                    VoiceFeedback.Play(notFired == null ? VoiceFeedback.Cue.Recognized : VoiceFeedback.Cue.NotUnderstood);
                }
                else if (execute)
                {
                    if (_links.TryGetValue(e.M.Index, out var link) || _aiLinks.TryGetValue(e.M.Index, out link))
                    {
                        fired = TryFireLink(link, out notFired);
                        VoiceFeedback.Play(fired ? VoiceFeedback.Cue.Recognized : VoiceFeedback.Cue.NotUnderstood);
                    }
                    else
                    {
                        fired = TryPress(e.M.Index, out notFired);
                        if (fired)
                        {
                            VoiceFeedback.Play(VoiceFeedback.Cue.Recognized);
                            // A brief hold so momentary-action software registers it like
                            // a real press.
                            await ReleaseAsync(e.M.Index).ConfigureAwait(false);
                        }
                        else if (notFired != null) VoiceFeedback.Play(VoiceFeedback.Cue.NotUnderstood);
                    }
                }
                else
                {
                    VoiceFeedback.Play(VoiceFeedback.Cue.Recognized);
                }

                // For a value, notFired comes first. Otherwise the order is test, fired (early,
                // then AI, then plain), then the reason it did not fire.
                var outcome = isValue
                    ? notFired != null ? "Matched, but " + notFired
                        : execute ? "Set " + valueDone : "Would set " + valueDone + " (test only)"
                    : !execute ? "Matched (test only)"
                    : fired ? (early ? "Fired (early)" : (e.Ai ? "Fired (AI)" : "Fired"))
                    : notFired ?? "Matched, blocked by device layer";
                return Log(new Recognition(DateTime.Now, e.Heard, e.M.Cleaned, e.M.Index, e.M.Phrase, e.M.Score,
                    fired, outcome, speechTime));
        }
    }

    /// <summary>
    /// Fire a phrase's button through the path a physical press takes: the voice
    /// device's layer gate first, then its hardware phrase triggers, then
    /// <c>InjectButton</c>, which resolves the binding and its actions.
    /// </summary>
    private bool TryPress(int index, out string? notFired)
    {
        notFired = null;
        var profileId = _profileId;
        if (profileId == Guid.Empty) return false;

        if (!HasPhraseBinding(profileId, index))
        {
            notFired = "Matched, but nothing is bound";
            return false;
        }

        try
        {
            var deviceKey = DeviceLayerStore.KeyFromScopedId(ScopedIds.ForDevice(profileId, DeviceGuid));
            // A closed gate ends the press silently. A failed gate check falls through to the
            // catch and presses anyway.
            if (!DeviceLayerGate.ShouldProcessButtons(deviceKey)) return false;
            DeviceLayerGate.NotifyActivity(deviceKey);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRT-W300", "Layer gate check failed, firing anyway", ex);
        }

        // The injected press raises no hookable event, so hardware phrase triggers
        // are evaluated here.
        try
        {
            // Hardware triggers run before the press is injected. ReleaseAsync runs the matching
            // "Release" trigger after the button comes up.
            Services.ControlBindings.FlagRuntimeService.Instance
                .EvaluateHardwareTriggers(DeviceGuid, index, "SinglePress");
        }
        catch { }
        HcLog.Trace(MODULE_ID, $"[VOICE-DBG] VoiceRuntime.TryPress index={index} profile={profileId:D} running={GlobalInputRuntime.Instance.IsRunning} activeProfile={GlobalInputRuntime.Instance.ActiveProfileId:D} thread={Environment.CurrentManagedThreadId}");
        GlobalInputRuntime.Instance.InjectButton(DeviceGuid, index, true);
        HcLog.Trace(MODULE_ID, $"[VOICE-DBG] VoiceRuntime.TryPress index={index} InjectButton(true) returned");
        return true;
    }

    /// <summary>
    /// Whether this profile has a binding with an action for this device's button,
    /// resolved through the profile inheritance chain.
    /// </summary>
    private static bool HasPhraseBinding(Guid profileId, int index)
    {
        try
        {
            var store = new ButtonBindingStore();
            var binding = ProfileInheritanceService.Instance.ResolveWithInheritance(
                profileId, DeviceGuid,
                scopedId => store.Load(scopedId, index)).Item2;
            // A binding marked Cleared counts as nothing bound, even if the inheritance chain
            // holds one further up.
            if (binding == null || binding.Cleared) return false;
            return VoiceLinks.HasAction(binding, "Short")
                || VoiceLinks.HasAction(binding, "Release")
                || VoiceLinks.HasAction(binding, "Long")
                || VoiceLinks.HasAction(binding, "DoubleTap")
                || VoiceLinks.HasAction(binding, "Hold");
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRT-W303", "Couldn't check the phrase's binding, pressing anyway", ex);
            // A failed read returns true so the press goes ahead. Only a binding that was read and
            // had no action in these five slots blocks it.
            return true; // never veto a press on a read error
        }
    }

    /// <summary>
    /// A linked command: after the voice device's own layer gate, fire the bound slot
    /// of the linked button at the device the link resolves to for this profile.
    /// </summary>
    private bool TryFireLink(VoiceCommandStore.VoiceLink link, out string? notFired)
    {
        notFired = null;

        var profileId = _profileId;
        if (profileId == Guid.Empty) return false;
        try
        {
            var deviceKey = DeviceLayerStore.KeyFromScopedId(ScopedIds.ForDevice(profileId, DeviceGuid));
            if (!DeviceLayerGate.ShouldProcessButtons(deviceKey))
            {
                notFired = "Matched, blocked by device layer";
                return false;
            }
            DeviceLayerGate.NotifyActivity(deviceKey);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRT-W301",
                "Layer gate check failed, firing anyway", ex);
        }

        // The press goes where the linked binding actually lives.
        var deviceId = VoiceLinks.ResolveScope(link, profileId);
        if (VoiceLinks.IsBroken(link, deviceId))
        {
            notFired = "Matched, but " + link.Label + " has nothing bound anymore";
            return false;
        }
        // A false return from FireBindingSlot is reported as the device layer of the linked
        // button, not the voice device's own.
        if (!GlobalInputRuntime.Instance.FireBindingSlot(deviceId, link.ButtonIndex, link.Slot))
        {
            notFired = "Matched, but " + link.Label + " is blocked by its device layer";
            return false;
        }
        return true;
    }

    private async Task<(bool Ran, string? NotFired)> FireOneAsync(VoicePhraseMatcher.MatchResult m)
    {
        var index = m.Index;
        // Same order as ActAsync: a value first, then a matcher link, then an assist link, then a
        // plain press. Only a plain press is held and released.
        if (_values.TryGetValue(index, out var valueTarget))
        {
            var ok = TryFireValue(valueTarget, m.Value, out _, out var why);
            return (ok, why);
        }
        if (_links.TryGetValue(index, out var link))
            return (TryFireLink(link, out var lw), lw);
        if (_aiLinks.TryGetValue(index, out link))
            return (TryFireLink(link, out var aw), aw);
        if (!TryPress(index, out var notFired)) return (false, notFired);
        await ReleaseAsync(index).ConfigureAwait(false);
        return (true, null);
    }

    /// <summary>
    /// Fire several commands from one sentence, in the order they were said, with a
    /// short gap between presses.
    /// </summary>
    private async Task<Recognition> ActManyAsync(Evaluation e, TimeSpan speechTime, bool execute)
    {
        var many = e.Many.Matched;
        var missed = e.Many.Missed;
        // total counts matched commands plus leftover word runs. Two fired and one missed run read
        // "Fired 2 of 3".
        int total = many.Count + missed.Count;

        // A wake phrase with words still unrecognised keeps listening for them.
        if (e.WakeMode)
            Interlocked.Exchange(ref _wakeArmedUntil,
                missed.Count > 0 ? Environment.TickCount64 + WakeFollowUpMs : 0);

        var phrases = string.Join(" + ", many.Select(x => x.Phrase));
        var cleaned = string.Join(" + ", many.Select(x => x.Cleaned));
        // The history line reports the weakest piece's score for the whole sentence.
        var minScore = many.Min(x => x.Score);
        // The words that named nothing.
        var caught = missed.Count == 0 ? "" : " Didn't catch: "
            + string.Join(", ", missed.Select(x => "\"" + (x.Length > 40 ? x.Substring(0, 37) + "..." : x) + "\""));

        if (!execute)
        {
            VoiceFeedback.Play(missed.Count == 0 ? VoiceFeedback.Cue.Recognized : VoiceFeedback.Cue.NotUnderstood);
            var outcome = missed.Count == 0
                ? $"Matched {many.Count} commands (test only)"
                : $"Matched {many.Count} of {total} (test only).{caught}";
            return Log(new Recognition(
                DateTime.Now, e.Heard, cleaned, many[0].Index, phrases, minScore, false, outcome, speechTime));
        }

        var ran = 0;
        var didnt = new List<string>();

        for (int i = 0; i < many.Count; i++)
        {
            // The 120 ms gap comes on top of the 60 ms hold inside FireOneAsync. Three plain
            // presses therefore start about 180 ms apart.
            if (i > 0) await Task.Delay(MultiGapMs).ConfigureAwait(false);
            var (ranIt, notFired) = await FireOneAsync(many[i]).ConfigureAwait(false);
            if (ranIt) ran++;
            else didnt.Add($"\"{many[i].Phrase}\" ({notFired ?? "blocked by device layer"})");
        }

        bool allHelped = didnt.Count == 0 && missed.Count == 0;
        VoiceFeedback.Play(allHelped ? VoiceFeedback.Cue.Recognized : VoiceFeedback.Cue.NotUnderstood);
        var done = allHelped ? $"Fired {ran} commands" + (e.Ai ? " (AI)" : "") : $"Fired {ran} of {total}.{caught}"
            + (didnt.Count == 0 ? "" : " Didn't run: " + string.Join(", ", didnt));
        return Log(new Recognition(
            DateTime.Now, e.Heard, cleaned, many[0].Index, phrases, minScore, ran > 0, done, speechTime));
    }

    // ------------------------------------------------------- values

    private bool TryFireValue(VoiceValueTarget target, string spoken, out string? readback, out string? notFired)
        => FireValueCore(_profileId, target, spoken, out readback, out notFired);

    /// <summary>Sets a value target from spoken text for a given profile, with a
    /// readable outcome.</summary>
    public bool FireValue(Guid profileId, VoiceValueTarget target, string spoken, out string outcome)
    {
        var ok = FireValueCore(profileId, target, spoken, out var readback, out var notFired);
        outcome = ok ? "Set " + readback + "." : "Didn't set it: " + notFired + ".";
        return ok;
    }

    private bool FireValueCore(Guid profileId, VoiceValueTarget target, string spoken,
        out string? readback, out string? notFired)
    {
        readback = null;
        notFired = null;
        // The gate is checked before the words are resolved, so a closed layer is reported whether
        // or not the spoken number made sense.
        if (!VoiceLayerOpen(profileId))
        {
            notFired = "blocked by device layer";
            return false;
        }
        if (!VoiceValues.TryResolve(target, spoken, out var resolved, out var why))
        {
            notFired = why;
            return false;
        }
        // The resolved readback is kept if sending fails. On success it is replaced by what Send
        // reports actually went out.
        readback = resolved.Readback;
        if (!VoiceValues.Send(target, resolved, out why, out var sent))
        {
            notFired = why;
            return false;
        }
        readback = sent;
        return true;
    }

    /// <summary>The voice device's layer gate for a profile; a failed check lets the
    /// value through.</summary>
    private bool VoiceLayerOpen(Guid profileId)
    {
        // With no profile, the value counts as blocked, so FireValue then reports "blocked by
        // device layer".
        if (profileId == Guid.Empty) return false;
        try
        {
            var deviceKey = DeviceLayerStore.KeyFromScopedId(ScopedIds.ForDevice(profileId, DeviceGuid));
            if (!DeviceLayerGate.ShouldProcessButtons(deviceKey)) return false;
            DeviceLayerGate.NotifyActivity(deviceKey);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRT-W302", "Layer gate check failed, firing anyway", ex);
        }
        return true;
    }

    /// <summary>Releases a pressed voice button after a short hold.</summary>
    private static async Task ReleaseAsync(int index)
    {
        // The hold is 60 ms before the button is released.
        await Task.Delay(60).ConfigureAwait(false);
        HcLog.Trace(MODULE_ID, $"[VOICE-DBG] VoiceRuntime.Release index={index} thread={Environment.CurrentManagedThreadId}");
        GlobalInputRuntime.Instance.InjectButton(DeviceGuid, index, false);
        try
        {
            Services.ControlBindings.FlagRuntimeService.Instance
                .EvaluateHardwareTriggers(DeviceGuid, index, "Release");
        }
        catch { }
    }

    /// <summary>Records a result in the recent list and the log, and raises
    /// Recognized. Quiet results are returned without a trace.</summary>
    private Recognition Log(Recognition r, bool quiet = false)
    {
        // A quiet result leaves no trace: it is not in the recent list or the log, and Recognized
        // is not raised.
        if (quiet) return r;
        lock (_recent)
        {
            _recent.Insert(0, r);
            // Entries are inserted at the front, so trimming from index 50 drops the oldest.
            if (_recent.Count > RecentMax)
                _recent.RemoveRange(RecentMax, _recent.Count - RecentMax);
        }
        // Only the log line is cut at 200 characters. The stored Recognition keeps the full text.
        var heard = r.Heard.Length > 200 ? r.Heard.Substring(0, 200) + "..." : r.Heard;
        _log?.LogVerbose(MODULE_ID, "VRT-400",
            $"Heard \"{heard}\" -> {r.Phrase ?? "(none)"} score {r.Score:0.00} [{r.Outcome}] in {r.SpeechTime.TotalMilliseconds:0} ms");
        try { Recognized?.Invoke(r); } catch { /* ui handlers */ }
        return r;
    }

    // ------------------------------------------------------- dictation

    /// <summary>
    /// Speech-to-text for dictation with a caller-supplied vocabulary. Loads the model
    /// with the user's own speech settings and keeps it resident while requests are
    /// outstanding; returns null when there is no model or the request fails.
    /// </summary>
    public async Task<string?> DictateAsync(float[] samples, IEnumerable<string> phrases,
        CancellationToken ct = default)
    {
        // A dictation is a new request: its own stamp, so an unload scheduled by
        // whatever finished before it cannot fire while it runs.
        Interlocked.Increment(ref _dictationStamp);
        // A counter rather than a flag, so overlapping dictations each hold the model until the
        // last one finishes.
        Interlocked.Increment(ref _dictating);
        try
        {
            var settings = VoiceSettingsStore.Load();
            var modelPath = VoiceModelManager.PathFor(settings.ModelSize, settings.Language);
            if (!VoiceModelManager.IsValidModelFile(modelPath))
                return null; // no model
            await _engine.LoadAsync(modelPath, settings.Language, settings.Threads, ct)
                .ConfigureAwait(false);
            var transcript = await _engine.TranscribeWithVocabularyAsync(
                samples, phrases, ct).ConfigureAwait(false);
            return transcript?.Text;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "VRT-W500", "Dictation failed", ex);
            return null;
        }
        finally
        {
            // Decremented before scheduling the unload, so the unload check sees this request as
            // finished.
            Interlocked.Decrement(ref _dictating);
            // Unload only after a grace period, so repeated dictation doesn't reload
            // the model each time.
            UnloadAfterDictation();
        }
    }

    // ------------------------------------------------------- device press

    /// <summary>Opens or closes the push-to-talk gate.</summary>
    public void SetTalking(bool talking)
    {
        VoiceAudioCapture? cap;
        lock (_gate)
        {
            cap = _capture;
            // Ignored unless the mode is push-to-talk and a capture is running. A repeated edge
            // with the same value does nothing, so the cue plays once per change.
            if (_settings.ListenMode != VoiceListenMode.PushToTalk || cap == null) return;
            if (_pttOpen == talking) return;
            _pttOpen = talking;
        }
        // The capture gate is set outside _gate. The state line is left alone while a mic problem
        // is showing.
        cap.SetGate(talking);
        // Error keeps its state line.
        if (_micProblem != null) return;
        if (talking)
        {
            VoiceFeedback.Play(VoiceFeedback.Cue.Listening);
            SetState(VoiceState.Listening, WithMicNotice(null));
        }
        else if (State == VoiceState.Listening)
        {
            SetState(VoiceState.Ready, WithMicNotice("Hold push to talk and speak"));
        }
    }



    // ---------------------------------------------------------- push-to-talk

    /// <summary>A press edge: toggles when latched, holds otherwise.</summary>
    private void PttEdge(bool down)
    {
        bool latched, held;
        lock (_gate)
        {
            latched = _settings.PttLatched;
            held = _pttOpen;
        }
        if (latched)
        {
            // When latched, only the down edge toggles and the up edge is ignored.
            if (down) SetTalking(!held);
            return;
        }
        SetTalking(down);
    }

    /// <summary>Entered only from under <c>_gate</c> in push-to-talk mode.</summary>
    private void StartPtt_NoLock(VoiceSettings s)
    {
        // The key is polled every 20 ms when a virtual key is chosen.
        _pttOpen = false;
        _pttKeyDown = false;
        // A device button needs both a device id and a non-negative index. _pttSubscribed keeps
        // the handler from being added twice.
        if (s.PttDeviceId != null && s.PttButtonIndex >= 0 && !_pttSubscribed)
        {
            GlobalInputRuntime.ButtonPressed += OnAnyButton;
            _pttSubscribed = true;
        }
        // Poll only when a keyboard key is actually chosen — a polling timer
        // that matches nothing isn't worth its wakeups.
        if (s.PttKeyboardVk > 0)
            _pttKeyTimer = new System.Threading.Timer(_ => PollPttKey(),
                null, dueTime: 20, period: 20);
    }

    private void StopPtt_NoLock()
    {
        if (_pttSubscribed)
        {
            GlobalInputRuntime.ButtonPressed -= OnAnyButton;
            _pttSubscribed = false;
        }
        try { _pttKeyTimer?.Dispose(); } catch { }
        _pttKeyTimer = null;
        _pttOpen = false;
        _pttKeyDown = false;
    }

    private void OnAnyButton(Guid deviceId, int buttonIndex, bool isDown)
    {
        VoiceSettings s;
        // Settings are read under _gate because a restart swaps _settings.
        lock (_gate) s = _settings;
        // Same device correlation rule the binding code uses.
        if (!HangarControl.Services.Hardware.DeviceIdAliases.Same(s.PttDeviceId, deviceId)
            || s.PttButtonIndex != buttonIndex) return;
        PttEdge(isDown);
    }

    /// <summary>Press edges are detected by polling, so the key works regardless of
    /// which application has focus and without installing a global keyboard hook.</summary>
    private void PollPttKey()
    {
        try
        {
            int vk;
            lock (_gate) vk = _settings.PttKeyboardVk;
            if (vk <= 0) return;
            // Down if either source says so. Bit 0x8000 of GetAsyncKeyState is the key's current
            // down state.
            var down = HangarControl.Devices.Keyboard.KeyboardProvider.IsPhysicallyDown(vk)
                || (GetAsyncKeyState(vk) & 0x8000) != 0;
            // Only a change between polls counts as an edge, so a held key does not retrigger.
            if (down == _pttKeyDown) return;
            _pttKeyDown = down;
            PttEdge(down);
        }
        catch
        {
            /* a poll hiccup must not take the ticker down */
        }
    }


    // ---------------------------------------------------------------- helpers

    /// <summary>True when the voice device is active in the profile's device
    /// configuration.</summary>
    public static bool IsVoiceDeviceActive(Guid profileId)
    {
        try
        {
            // Any failure reading the device list counts as inactive, which turns voice off for
            // the profile.
            return new DeviceStore().Load(profileId).Any(d => d.IsActive && d.Id == DeviceGuid);
        }
        catch { return false; }
    }

    private void SetState(VoiceState state, string? text = null)
    {
        // A repeat of the same state and text raises no event.
        if (State == state && StatusText == text) return;
        State = state;
        StatusText = text;
        try { StateChanged?.Invoke(state, text); } catch { /* ui handlers */ }
    }



    /// <summary>Collapses a transcript that repeats itself: "a a a a a a a" becomes "a".
    /// Returns false when nothing repeated — `once` then carries the original text, and
    /// the caller must not substitute it into anything.</summary>
    internal static bool TryCollapseLoop(string text, out string once)
    {
        once = text;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Letters and digits only: phrases are plain words, so "a!" and "a" are the
        // same thing said twice. The output keeps the user's own tokens.
        var raw = text.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        var shown = new List<string>(raw.Length); // the user's own tokens
        var keys = new List<string>(raw.Length);   // what each one counts as
        foreach (var w in raw)
        {
            // The key is the letters and digits in lower case. A token with none, such as a lone
            // dash, is dropped from both lists, so keys and shown stay index-aligned.
            var key = new string(w.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (key.Length == 0) continue;
            shown.Add(w);
            keys.Add(key);
        }

        int n = keys.Count;
        // Tries the shortest period first, and a period must fit at least three times. For "gear
        // up gear up gear up" (6 words), period 1 fails and period 2 gives "gear up". The last
        // word may be a cut-off prefix, as in "gear up gear up gear u".
        for (int period = 1; period * 3 <= n; period++) // need at least three repeats
        {
            bool same = true;
            for (int i = period; i < n && same; i++)
            {
                // The last repeat's tail may be cut off mid-word.
                if (keys[i] != keys[i % period])
                {
                    bool partialTail = i == n - 1 && keys[i % period].StartsWith(keys[i], StringComparison.Ordinal);
                    if (!partialTail) same = false;
                }
            }
            if (!same) continue;
            return (once = string.Join(" ", shown.Take(period)).Trim()
                .TrimEnd(',', '.', ';', ':', '!', '?')).Length > 0;
        }

        // Repeats of uneven length: split at every place the first two words come back,
        // and keep the piece that occurs most often (the earliest on a tie).
        if (n >= 6)
        {
            const int minIter = 2;
            var starts = new List<int> { 0 };
            // A new piece starts wherever the first two words recur at least two words after the
            // previous start. Text after the last start is never a piece, so three starts make two
            // pieces. For "set flaps ten set flaps set flaps ten", the starts are 0, 3 and 5, and
            // "set flaps ten" wins the tie as the earliest.
            for (int i = 2; i + 1 < n; i++)
                if (keys[i] == keys[0] && keys[i + 1] == keys[1]
                    && i - starts[^1] >= minIter)
                    starts.Add(i);

            if (starts.Count >= 3)
            {
                int pieces = starts.Count - 1;
                int best = 0, bestCount = 0;
                var seen = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int p = 0; p < pieces; p++)
                {
                    var piece = string.Join(" ", keys.Skip(starts[p]).Take(starts[p + 1] - starts[p]));
                    seen[piece] = seen.TryGetValue(piece, out var count) ? count + 1 : 1;
                    if (seen[piece] > bestCount)
                    {
                        bestCount = seen[piece];
                        best = p;
                    }
                }
                return (once = string.Join(" ", shown.Skip(starts[best]).Take(starts[best + 1] - starts[best])).Trim()
                    .TrimEnd(',', '.', ';', ':', '!', '?')).Length > 0;
            }
        }

        return false;
    }

    public static System.Guid GuidFromString(string input)
    {
        var hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input));
        // MD5 gives exactly the 16 bytes the Guid constructor needs, and the same input always
        // yields the same Guid. The constructor reads the first fields little-endian, so the
        // Guid's text is not the hash written out in order.
        return new System.Guid(hash);
    }
}
