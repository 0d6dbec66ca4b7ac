using System;
using System.Text.Json.Serialization;

namespace HangarControl.Services.Input;

/// <summary>
/// A user-defined quadrature encoder pair on a physical device.
/// Maps two button numbers into a single logical encoder control.
/// </summary>
public sealed class UserEncoderDefinition
{
    /// <summary>Human-readable label shown in the UI (e.g. "HDG Bug", "IAS Bug").</summary>
    public string Label { get; set; } = "Encoder";

    /// <summary>Physical button number for clockwise (positive) rotation.</summary>
    public int CwButton { get; set; }

    /// <summary>Physical button number for counter-clockwise (negative) rotation.</summary>
    public int CcwButton { get; set; }

    /// <summary>Optional button number for the encoder push/press action. -1 = no push button.</summary>
    public int PushButton { get; set; } = -1;

    /// <summary>SimConnect/LVar variable name controlled by this encoder.</summary>
    public string SpeedVariable { get; set; }

    /// <summary>Pulses emitted per physical detent. Most mechanical encoders are 1:1.</summary>
    public int PulsesPerDetent { get; set; } = 1;

    /// <summary>Speed setting. 1, 2, 4 and 5 adjust the effective values; any other value uses the baseline.</summary>
    public int Speed { get; set; } = 3;

    /// <summary>Whether this encoder uses acceleration when scrolling fast.</summary>
    public bool AccelerationEnabled { get; set; } = true;

    /// <summary>Multiplier applied when acceleration threshold is reached (default 3x).</summary>
    public int AccelerationMultiplier { get; set; } = 3;

    /// <summary>Minimum pulse interval in ms before acceleration kicks in (anti-chatter).</summary>
    public int MinPulseMs { get; set; } = 4;

    /// <summary>Acceleration window: pulses within this time span count toward the fast multiplier.</summary>
    public int AccelWindowMs { get; set; } = 120;

    // --- Computed helpers ---

    [JsonIgnore]
    public bool IsFromLibrary { get; set; }

    /// <summary>True = encoder is hidden from the Encoders UI until explicitly re-enabled. Persists in the device JSON file.</summary>
    public bool Suppressed { get; set; }

    /// <summary>Returns the effective acceleration multiplier; 1 when acceleration is disabled.</summary>
    public int GetEffectiveFastMultiplier() => AccelerationEnabled ? Math.Max(1, AccelerationMultiplier) : 1;

    /// <summary>Returns effective minimum pulse interval based on speed setting. Lower = faster max rate.</summary>
    public int GetEffectiveMinPulseMs()
    {
        // For MinPulseMs 4, speeds 1 to 5 give 8, 6, 4, 2 and 1. Each branch has its own floor, so
        // a MinPulseMs of 0 still yields at least 1. Speed 3 and any unlisted speed share the
        // default branch.
        return Speed switch
        {
            1 => Math.Max(8, MinPulseMs * 2),
            2 => Math.Max(6, MinPulseMs),
            4 => Math.Max(2, MinPulseMs / 2),
            5 => Math.Max(1, MinPulseMs / 3),
            _ => Math.Max(4, MinPulseMs)
        };
    }

    /// <summary>Returns effective acceleration window in ms based on speed setting.</summary>
    public int GetEffectiveAccelWindowMs()
    {
        // Returns 0 whenever acceleration is off, regardless of speed.
        if (!AccelerationEnabled) return 0;
        // For AccelWindowMs 120, speeds 1, 2, 4 and 5 give 240, 180, 84 and 60. The results
        // truncate and have no floor, so a window of 1 gives 0 at speeds 4 and 5.
        return Speed switch
        {
            1 => AccelWindowMs * 2,
            2 => (int)(AccelWindowMs * 1.5),
            4 => (int)(AccelWindowMs * 0.7),
            5 => AccelWindowMs / 2,
            _ => AccelWindowMs
        };
    }

    /// <summary>Returns effective pulses per detent based on speed setting. 1 = normal baseline.</summary>
    public int GetEffectivePulsesPerDetent()
    {
        // Only the slow speeds multiply: with PulsesPerDetent 1, speed 1 gives 3, speed 2 gives 2,
        // and every other speed gives 1. A stored value of zero or below becomes 1.
        return Speed switch
        {
            1 => Math.Max(1, PulsesPerDetent * 3),
            2 => Math.Max(1, PulsesPerDetent * 2),
            4 => Math.Max(1, PulsesPerDetent),
            5 => Math.Max(1, PulsesPerDetent),
            _ => Math.Max(1, PulsesPerDetent)
        };
    }

    /// <summary>Creates a copy safe for dialog cancel / preview cloning.</summary>
    public UserEncoderDefinition Clone() => new()
    {
        Label                 = Label,
        CwButton              = CwButton,
        CcwButton             = CcwButton,
        PushButton            = PushButton,
        PulsesPerDetent       = PulsesPerDetent,
        Speed                 = Speed,
        AccelerationEnabled   = AccelerationEnabled,
        AccelerationMultiplier = AccelerationMultiplier,
        MinPulseMs            = MinPulseMs,
        AccelWindowMs         = AccelWindowMs,
        SpeedVariable         = SpeedVariable,
        IsFromLibrary         = IsFromLibrary,
        Suppressed            = Suppressed,
    };
}
