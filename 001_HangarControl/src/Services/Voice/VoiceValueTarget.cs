namespace HangarControl.Services.Voice;

/// <summary>What a relative value command ("three percent more parking brake", "two degrees left") targets.</summary>
public sealed class VoiceValueTarget
{
    /// <summary>
    /// With the defaults (Scale 1, Offset 0, Negative false) the spoken number reaches the driver
    /// unchanged. Per the formula above, "three" with Offset 1 and Scale 2 gives (3+1)×2 = 8.
    /// </summary>
    public VoiceValueKind Kind { get; set; } = VoiceValueKind.Number;

    /// <summary>Radio index (1/2) for <see cref="VoiceValueKind.Radio"/>.</summary>
    public int Radio { get; set; } = 1;

    /// <summary>Saying a direction NEGATES the step ("two degrees <i>left</i>" → -1×2): the driver's
    /// positive direction is whatever its +1 command does (Knob On, Yaw Right...), so left/right/
    /// up/down/south/west land on the right physical end per driver.</summary>
    public bool Negative { get; set; }

    /// <summary>VoiceTarget sentence shaping: a <see cref="VoiceValueKind.Custom"/> literal command with
    /// a <c>#</c> (e.g. the 402 radio turn knobs, "SPXDIAL Set #") — the number renders there instead
    /// of being appended.</summary>
    public string Custom { get; set; }

    /// <summary>Magnitude the spoken number is multiplied by before hitting the driver; a trailing minus
    /// on the literal marks the offset's sense.</summary>
    public double Scale { get; set; } = 1;

    /// <summary>Magnitude added to the spoken number BEFORE the ×<see cref="Scale"/> (a trailing minus
    /// on the literal marks its sense). For 402 channel-digit knobs, where the steering grid is
    /// 0–9 but the channel is 1–10: "Set Channel One" → grid 0 lands channel 1 (offset 1, ×1).</summary>
    public double Offset { get; set; }

    /// <summary>Measure/move detent positions (e.g. 0, 50, 100 along the viewport's Z). Empty = free analog.</summary>
    public string Detents { get; set; }

    /// <summary>Precomputed: at least one detent AND a Z viewport (the two-speed bucketing condition).</summary>
    public bool Relative { get; set; }

    /// <summary>Config key to poll for the current position when Detents/Custom can't supply it (so relative
    /// steps like "ten percent more" can calibrate against where the control really is).</summary>
    public string ReadFrom { get; set; }

    /// <summary>
    /// A field-by-field copy: a property added to the class but not listed here comes back at its
    /// default in every clone.
    /// </summary>
    public VoiceValueTarget Clone() => new()
    {
        Kind = Kind,
        Radio = Radio,
        Negative = Negative,
        Custom = Custom,
        Detents = Detents,
        Relative = Relative,
        Scale = Scale,
        Offset = Offset,
        ReadFrom = ReadFrom
    };
}
