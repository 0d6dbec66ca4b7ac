namespace HangarControl.Services.Voice;

/// <summary>
/// Persisted voice-control settings. Lives in its own JSON file, not AppConfig — per the cross-module
/// rules, only the Main module may touch App.Configuration. Threading model: every member is owned and
/// mutated by the Main/UI thread (load, editor bind, save); readers (the WPF recognizer, the engine start)
/// run on the same thread. Consumers must not retain an instance across ticks — re-Load per session.
/// </summary>
public sealed class VoiceSettings
{
    /// <summary>Master enable. Off = the engine never starts and the mic is never opened.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Which mic. <c>default</c> = the Windows default capture device; otherwise a DirectSound interface name.</summary>
    public string MicDeviceId { get; set; }

    /// <summary>The mic's friendly name at save time — lets the editor match the device after restarts or replugging.</summary>
    public string MicDeviceName { get; set; }

    public VoiceListenMode ListenMode { get; set; } = VoiceListenMode.PushToTalk;

    public string WakeWord { get; set; } = "hangar";

    /// <summary>Device the push-to-talk trigger lives on (DirectInput device id; Guid.Empty = the keyboard). Null = unset.</summary>
    public System.Guid? PttDeviceId { get; set; }

    public string PttDeviceName { get; set; }

    /// <summary>Trigger button index on that device. -1 = not set, -2 = the whole POV hat, 128+dir = one POV direction.</summary>
    public int PttButtonIndex { get; set; } = -1;

    /// <summary>Win32 virtual key when the trigger is the keyboard. 0 = unset.</summary>
    public int PttKeyboardVk { get; set; }

    /// <summary>Push-to-talk latch: pressing the trigger toggles listening instead of holding. Off = classic hold.</summary>
    public bool PttLatched { get; set; }

    public VoiceModelSize ModelSize { get; set; } = VoiceModelSize.Base;

    /// <summary>Model inference threads. 0 = the engine's own choice (processor count, capped).</summary>
    public int Threads { get; set; }

    /// <summary>Whisper language code, e.g. "en", "it", "de". Single language only.</summary>
    public string Language { get; set; } = "en";

    /// <summary>Command-fit score an utterance must reach to execute (0.5–0.95).</summary>
    public double MatchThreshold { get; set; } = 0.72;

    /// <summary>Silence that ends an utterance while listening (ms, 300–3000).</summary>
    public int PauseToleranceMs { get; set; } = 800;

    /// <summary>Hard cap on one utterance's length (ms, 2000–20000). Early transcribes fire as it nears the cap.</summary>
    public int MaxUtteranceMs { get; set; } = 8000;

    /// <summary>How far above the measured noise floor counts as speech (dB, 3–30).</summary>
    public double VadSensitivityDb { get; set; } = 10;

    public bool FeedbackSounds { get; set; } = true;

    /// <summary>Feedback sound volume (0–1).</summary>
    public double FeedbackVolume { get; set; } = 0.35;

    /// <summary>Voice tab command-table sort: "az", "group" (Hangar groups first) or "newest" (recently inserted first).</summary>
    public string CommandSort { get; set; } = "group";

    /// <summary>AI assist (command set roadmap): ask the LLM to resolve an utterance only when the fixed
    /// command set doesn't match. Needs an API key; network-bound, so it is gated on AppFeature.VoiceAiAssist.</summary>
    public bool AiAssistEnabled { get; set; }

    public VoiceAiProvider AiProvider { get; set; } = VoiceAiProvider.Anthropic;

    /// <summary>Override endpoint (e.g. an Ollama/proxy /v1/messages URL). Null = the provider default.</summary>
    public string AiEndpoint { get; set; }

    /// <summary>Model id for the chosen provider. Null = the provider default (see VoiceAiClient).</summary>
    public string AiModel { get; set; }

    /// <summary>API key, DPAPI-protected (AtomicFile.ProtectSecret) — never written in the clear.</summary>
    public string AiApiKeyProtected { get; set; }

    /// <summary>End-to-end budget in ms for one AI resolution (connect + request + response). On
    /// timeout the utterance falls back to "command not understood" — never executes. Clamped
    /// 1000..30000; default 4000.</summary>
    public int AiTimeoutMs { get; set; } = 4000;

    /// <summary>
    /// A shallow copy is fully independent only because every member is a value type, enum,
    /// nullable Guid or immutable string. A mutable reference-type member would be shared between
    /// the store's cached instance and every copy handed out.
    /// </summary>
    public VoiceSettings Clone() => (VoiceSettings)MemberwiseClone();

    /// <summary>
    /// Runs on every Load and Save. It repairs hand-edited or out-of-range values instead of
    /// rejecting the file. Clamps go to the nearest bound, e.g. MatchThreshold 0.3 becomes 0.5 and
    /// PauseToleranceMs 5000 becomes 3000.
    /// </summary>
    internal void Normalize()
    {
        // The blank check must stay before Trim: it also catches null, which Trim would throw on,
        // and a whitespace-only word would otherwise trim to an empty string.
        if (string.IsNullOrWhiteSpace(WakeWord)) WakeWord = "hangar";
        WakeWord = WakeWord.Trim();

        if (string.IsNullOrWhiteSpace(Language)) Language = "en";
        // Lower-cased so " EN " and "en" end up as the same code.
        Language = Language.Trim().ToLowerInvariant();

        MatchThreshold = System.Math.Clamp(MatchThreshold, 0.5, 0.95);
        PauseToleranceMs = System.Math.Clamp(PauseToleranceMs, 300, 3000);
        MaxUtteranceMs = System.Math.Clamp(MaxUtteranceMs, 2000, 20000);
        VadSensitivityDb = System.Math.Clamp(VadSensitivityDb, 3, 30);
        FeedbackVolume = System.Math.Clamp(FeedbackVolume, 0, 1);
        // Negative thread counts become 0, which means the engine's own choice.
        Threads = System.Math.Clamp(Threads, 0, 32);

        // The comparison is case-sensitive, so "AZ" or null also fall back to "group".
        if (CommandSort != "group" && CommandSort != "az" && CommandSort != "newest")
            CommandSort = "group";
        // The enum converter also accepts integers, so a file can hold a number with no defined
        // member; those reset to the default.
        if (!System.Enum.IsDefined(typeof(VoiceListenMode), ListenMode))
            ListenMode = VoiceListenMode.PushToTalk;
        if (!System.Enum.IsDefined(typeof(VoiceModelSize), ModelSize))
            ModelSize = VoiceModelSize.Base;
        if (!System.Enum.IsDefined(typeof(VoiceAiProvider), AiProvider))
            AiProvider = VoiceAiProvider.Anthropic;
        AiTimeoutMs = System.Math.Clamp(AiTimeoutMs, 1000, 30000);
        // Blank values become null so that "provider default" has a single representation.
        AiEndpoint = string.IsNullOrWhiteSpace(AiEndpoint) ? null : AiEndpoint.Trim();
        AiModel = string.IsNullOrWhiteSpace(AiModel) ? null : AiModel.Trim();
    }
}
