/*
 * Checks the app launcher against small shell scripts, which only run on Linux. Apps start in
 * sequence order, and one that is missing is skipped. On close the apps exit in reverse order,
 * leaving no running processes. The orphan reaper's dry run is also checked: it aborts while no
 * profiles are saved, then lists stale hangar and profile folders without deleting any. A profile
 * whose hangar is gone keeps its folder.
 */
using System.Diagnostics;
using HangarControl.Models.AppHangar;
using HangarControl.Services;
using HangarControl.Services.Maintenance;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Hangars;

[Collection(CoreHome.Name)]
public class LauncherAndCleanupTests
{
    private readonly string _home = CoreHome.Create();

    // A harmless test program: notes its name in order.txt beside it, then sleeps.
    private string App(string name)
    {
        string path = Path.Combine(_home, name);
        // order.txt is written relative to the script's working directory, and the test expects to
        // find it in _home. exec replaces the shell with sleep, so the launched process stays
        // alive.
        File.WriteAllText(path, $"#!/bin/sh\necho {name} >> order.txt\nexec sleep 60\n");
        // The user-execute bit is added so the script can be started directly.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task AProfileLaunchesInSequenceAndClosesInReverse()
    {
        // The scripts need a Unix shell, so on other systems the test passes without checking
        // anything.
        if (!OperatingSystem.IsLinux()) return;
        var profile = new Profile { Name = "Evening" };
        // Sequence numbers run opposite to list order. The missing app sits at 2, between the two
        // real ones.
        profile.Applications.Add(new LaunchableApp { Name = "second", Path = App("second"), SequenceNumber = 3 });
        profile.Applications.Add(new LaunchableApp { Name = "missing", Path = Path.Combine(_home, "no-such-app"), SequenceNumber = 2 });
        profile.Applications.Add(new LaunchableApp { Name = "first", Path = App("first"), SequenceNumber = 1 });
        var launcher = new AppLauncher();

        // An app that can't start is passed over; the rest still start, in sequence order.
        await launcher.LaunchProfile(profile);
        string order = Path.Combine(_home, "order.txt");
        // Polls every 25 ms, up to 200 times (about 5 s), until both scripts have written their
        // line.
        for (int i = 0; i < 200 && (!File.Exists(order) || File.ReadAllLines(order).Length < 2); i++) await Task.Delay(25);
        Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(order));
        // List index 2 is "first" and index 0 is "second", so each Launched entry is looked up by
        // its app's Id.
        var first = AppLauncher.Launched[profile.Applications[2].Id];
        var second = AppLauncher.Launched[profile.Applications[0].Id];

        await launcher.CloseProfile(profile);
        Assert.True(first.HasExited && second.HasExited);
        // Reverse close means the app started last exits no later than the one started first.
        Assert.True(second.ExitTime <= first.ExitTime);
        Assert.Empty(new WindowPositionManager().FindRunningProcesses(profile));
    }

    [Fact]
    public void OrphanDryRunListsLeftoverFoldersAndDeletesNothing()
    {
        var hangars = Path.Combine(StoragePaths.ProfilesRootPath(), "Hangers");
        // leftover is the Old_Hangar folder, the parent of the Old profile folder just created.
        var leftover = Directory.CreateDirectory(Path.Combine(hangars, "Old_Hangar", "Old")).Parent!.FullName;
        // With no profiles saved yet, folders on disk mean the index didn't load: nothing is touched.
        var report = new OrphanReaperService().DryRun();
        // No saved profiles but folders present makes both tiers abort, so no orphan is listed.
        Assert.True(report.FolderTierAborted && report.StoreTierAborted);
        Assert.Empty(report.OrphanedHangarFolders);

        Guid h = Guid.NewGuid(), p = Guid.NewGuid();
        new ProfileStore().Save(new[] { new ProfileStore.HangerDto(h, "MSFS", "msfs", true) },
                                new[] { new ProfileStore.ProfileDto(p, h, "A320", true) });
        // The A320 folder belongs to a saved profile, while Deleted_Profile has no entry in the
        // store.
        Directory.CreateDirectory(Path.Combine(hangars, "MSFS", "A320"));
        var stale = Directory.CreateDirectory(Path.Combine(hangars, "MSFS", "Deleted_Profile")).FullName;

        report = new OrphanReaperService().DryRun();
        Assert.False(report.FolderTierAborted);
        Assert.Equal(new[] { leftover }, report.OrphanedHangarFolders);
        Assert.Equal(new[] { stale }, report.OrphanedProfileFolders);
        // A dry run reports the orphans but leaves both folders on disk.
        Assert.True(Directory.Exists(leftover) && Directory.Exists(stale));
    }

    [Fact]
    public void AProfileWhoseHangarIsGoneKeepsItsFolderUnderUnknownHangar()
    {
        Guid p = Guid.NewGuid();
        // The profile points at a hangar id that isn't saved.
        new ProfileStore().Save(Array.Empty<ProfileStore.HangerDto>(), new[] { new ProfileStore.ProfileDto(p, Guid.NewGuid(), "A320", true) });
        var live = StoragePaths.GetProfileFolder(p);

        var report = new OrphanReaperService().DryRun();
        // The folder tier runs, yet the profile's folder is neither listed as an orphan nor
        // removed.
        Assert.False(report.FolderTierAborted);
        Assert.Empty(report.OrphanedHangarFolders);
        Assert.Empty(report.OrphanedProfileFolders);
        Assert.True(Directory.Exists(live));
    }
}
