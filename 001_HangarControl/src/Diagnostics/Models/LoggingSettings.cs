using System;
using System.Collections.Generic;

namespace HangarControl.Diagnostics.Models;

/// <summary>
/// The user's logging choices, kept in logging_settings.json by LoggingSettingsStore and applied
/// by FileLogService. Normal logs from Info up, Detailed from Verbose up, Troubleshoot from Trace
/// up until TroubleshootUntilUtc; a boosted area logs from Trace up in every mode.
/// </summary>
public sealed class LoggingSettings
{
    public int SchemaVersion { get; set; } = 2;
    public LogMode Mode { get; set; } = LogMode.Normal;
    public DateTime? TroubleshootUntilUtc { get; set; }
    public List<string>? BoostedAreas { get; set; } = new();
    public int RetentionDays { get; set; } = 3;
    public int MaxTotalSizeMB { get; set; } = 100;
    public bool AutoSendReports { get; set; }
    public bool NeverSendReports { get; set; }
    public string? DestinationUrl { get; set; }

    /// <summary>
    /// Troubleshoot is timed: without an end time, or once the end time has passed, it has run out.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool TroubleshootExpired =>
        Mode == LogMode.Troubleshoot && (TroubleshootUntilUtc is not { } until || until <= DateTime.UtcNow);

    /// <summary>The lowest level the current mode writes.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public LogLevel ModeFloor => Mode switch
    {
        LogMode.Detailed => LogLevel.Verbose,
        LogMode.Troubleshoot => LogLevel.Trace,
        _ => LogLevel.Info,
    };

    /// <summary>Keeps retention within 1–30 days and the size cap within 10–2000 MB.</summary>
    public void Clamp()
    {
        RetentionDays = Math.Clamp(RetentionDays, 1, 30);
        MaxTotalSizeMB = Math.Clamp(MaxTotalSizeMB, 10, 2000);
    }
}
