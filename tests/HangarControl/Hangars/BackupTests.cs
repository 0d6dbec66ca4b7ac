/*
 * Checks backup and restore through HcBackupService: a backup zip of the profile files is made,
 * then staged for restore, then applied as on the next start. A restore outcome can be consumed
 * only once. A file that isn't a valid backup must be refused at staging, so a later apply has
 * nothing to do and reports no outcome.
 */
using HangarControl.Services;
using HangarControl.Services.Backup;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Hangars;

[Collection(CoreHome.Name)]
public class BackupTests
{
    private readonly string _home = CoreHome.Create();

    [Fact]
    public void ABackupStagedForRestoreIsAppliedOnTheNextStart()
    {
        // The folder name "Hangers" is used exactly as spelled here.
        var profile = Path.Combine(StoragePaths.ProfilesRootPath(), "Hangers", "Sim", "Main", "bindings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
        File.WriteAllText(profile, "before");
        var zip = Path.Combine(_home, "setup.zip");

        var manifest = HcBackupService.CreateBackup(zip);
        Assert.True(manifest.FileCount >= 1);
        File.WriteAllText(profile, "after");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(profile)!, "new.json"), "added later");

        // Staging doesn't touch live files, as the next assert shows. It returns the path of a
        // safety copy that must still exist after the restore.
        var safety = HcBackupService.StageRestore(zip);
        Assert.Equal("after", File.ReadAllText(profile));
        HcBackupService.ApplyPendingRestore();

        // Apply restores the backed-up content. new.json, added after the backup, is not checked
        // here.
        Assert.Equal("before", File.ReadAllText(profile));
        Assert.True(File.Exists(safety));
        var outcome = HcBackupService.ConsumeRestoreOutcome();
        Assert.True(outcome!.Success, outcome.Message);
        // The outcome is cleared on first read, so a second read gives null.
        Assert.Null(HcBackupService.ConsumeRestoreOutcome());
    }

    [Fact]
    public void AFileThatIsNoBackupIsRefusedBeforeAnythingIsStaged()
    {
        var notZip = Path.Combine(_home, "notes.zip");
        File.WriteAllText(notZip, "not a zip");

        // Staging a bad file throws, so the apply call after it has no pending restore and leaves
        // no outcome.
        Assert.ThrowsAny<Exception>(() => HcBackupService.StageRestore(notZip));
        HcBackupService.ApplyPendingRestore();
        Assert.Null(HcBackupService.ConsumeRestoreOutcome());
    }
}
