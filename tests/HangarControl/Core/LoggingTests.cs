/*
 * Tests the logging service. Messages below the level floor are never built, old logs stay put
 * when there is no logging folder, and troubleshooting mode and size and retention settings are
 * bounded through a save and load. Each test runs under a fresh temp home from CoreHome.
 */
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using Xunit;

namespace Suite.Tests.HangarControl.Core;

[Collection(CoreHome.Name)]
public class LoggingTests
{
    public LoggingTests() => CoreHome.Create();

    [Fact]
    public void DroppedEntriesNeverFormatTheirHoles()
    {
        var settings = new LoggingSettings { Mode = LogMode.Normal, BoostedAreas = new() { nameof(LogArea.Input) } };
        using var log = new FileLogService(settings);
        HcLog.Attach(log);
        // Counts how many interpolation holes are actually evaluated. A message dropped by the
        // level filter must never call Hole.
        int formatted = 0;
        string Hole() { formatted++; return "x"; }

        log.LogVerbose("SettingsStore", "T1", $"verbose {Hole()}");
        HcLog.Trace("SettingsStore", $"trace {Hole()}");
        Assert.Equal(0, formatted);

        log.LogInfo("SettingsStore", "T2", $"info {Hole()}");
        // Per the expected count of 2, this trace passes because the MidiRuntime source falls in
        // the boosted Input area. SettingsStore at trace level does not.
        HcLog.Trace("MidiRuntime", $"boosted area {Hole()}");
        Assert.Equal(2, formatted);

        // Calls the warning handler's constructor directly, with a literal length of 5 and one
        // hole. enabled comes back true because warnings pass in Normal mode.
        var handler = new WarningMessage(5, 1, log, "SettingsStore", out bool enabled);
        handler.AppendLiteral("n=");
        handler.AppendFormatted(3.5, "F2");
        Assert.True(enabled);
        Assert.Equal("n=3.50", handler.ToStringAndClear());
    }

    [Fact]
    public void RecentOldLogsStayWhileTheLoggingFolderIsMissing()
    {
        var settings = new LoggingSettings();
        using var log = new FileLogService(settings);
        var standalone = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaLin", "HangarControl", "logs")).FullName;
        var recent = Path.Combine(standalone, "app.log");
        File.WriteAllText(recent, "yesterday's log");
        Assert.False(Directory.Exists(log.LogDirectory));

        // With no logging folder there is nowhere to archive it, so the old folder stays.
        LogMigration.Run(log, settings);
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public void TroubleshootRunsOutAndSettingsStayInRange()
    {
        var s = new LoggingSettings { Mode = LogMode.Troubleshoot, TroubleshootUntilUtc = DateTime.UtcNow.AddHours(1), RetentionDays = 90, MaxTotalSizeMB = 1 };
        Assert.False(s.TroubleshootExpired);
        Assert.Equal(LogLevel.Trace, s.ModeFloor);
        s.TroubleshootUntilUtc = DateTime.UtcNow.AddSeconds(-1);
        Assert.True(s.TroubleshootExpired);

        LoggingSettingsStore.Save(s);
        var loaded = LoggingSettingsStore.Load();
        // An expired troubleshoot window loads as Normal. The out-of-range 90 days and 1 MB come
        // back as 30 and 10.
        Assert.Equal(LogMode.Normal, loaded.Mode);
        Assert.Equal(30, loaded.RetentionDays);
        Assert.Equal(10, loaded.MaxTotalSizeMB);
    }
}
