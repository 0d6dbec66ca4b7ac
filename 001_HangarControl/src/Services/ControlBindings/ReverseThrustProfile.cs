using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// A single step in a reverse-thrust engage/disengage sequence.
/// </summary>
public sealed class ReverseThrustStep
{
    public string Command { get; set; } = "";
    public ReverseCommandType CommandType { get; set; }
    public double? Value { get; set; }
    /// <summary>
    /// The defaults of 50 ms here and 30 ms below apply to new steps and to JSON that lacks these
    /// properties.
    /// </summary>
    public int DelayAfterMs { get; set; } = 50;
    /// <summary>
    /// 0 = single shot, -1 = hold until button released, N > 0 = repeat N times
    /// </summary>
    public int RepeatCount { get; set; }
    public int RepeatIntervalMs { get; set; } = 30;

    public ReverseThrustStep Clone() => new()
    {
        CommandType = CommandType,
        Command = Command,
        Value = Value,
        DelayAfterMs = DelayAfterMs,
        RepeatCount = RepeatCount,
        RepeatIntervalMs = RepeatIntervalMs,
    };

    public override string ToString() => ToDisplayString();

    /// <summary>
    /// Formats a step for display in UI lists and effect descriptions.
    /// Value is shown without rounding.
    /// </summary>
    public string ToDisplayString()
    {
        var typeTag = CommandType switch
        {
            ReverseCommandType.SimConnect => "K",
            ReverseCommandType.LVar => "L",
            ReverseCommandType.BEvent => "B",
            ReverseCommandType.Keyboard => "KB",
            _ => "?"
        };
        // The value is formatted with the current culture, so 0.5 can appear as "0,5".
        var valPart = Value is not null ? $" = {Value.Value}" : "";
        // A zero or negative delay is not shown.
        var delayPart = DelayAfterMs > 0 ? $"  [{DelayAfterMs}ms]" : "";
        // Counts below -1 show nothing, the same as a single shot.
        var loopPart = RepeatCount switch
        {
            0 or < -1 => "",
            -1 => "  (hold until released)",
            _ => $"  (repeat x{RepeatCount})"
        };
        return $"[{typeTag}] {Command}{valPart}{delayPart}{loopPart}";
    }
}

/// <summary>
/// A named pair of step lists per throttle, serialized to and from JSON.
/// </summary>
public sealed class ReverseThrustProfile
{
    public string PresetName { get; set; } = "Custom";
    public List<ReverseThrustStep> EngageSteps { get; set; } = [];
    public List<ReverseThrustStep> DisengageSteps { get; set; } = [];

    /// <summary>
    /// With no naming policy, properties are written in PascalCase and matched case-sensitively
    /// when read.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_json = new()
    {
        WriteIndented = false
    };

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, s_json);

    public static ReverseThrustProfile? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<ReverseThrustProfile>(json, s_json);
        }
        catch
        {
            // Malformed JSON returns null, the same as blank input, so callers cannot tell the two
            // apart.
            return null;
        }
    }

    /// <summary>
    /// Steps are cloned, so editing the copy's lists or steps leaves this profile unchanged.
    /// </summary>
    public ReverseThrustProfile Clone() => new()
    {
        PresetName = PresetName,
        EngageSteps = EngageSteps.Select(x => x.Clone()).ToList(),
        DisengageSteps = DisengageSteps.Select(x => x.Clone()).ToList(),
    };
}
