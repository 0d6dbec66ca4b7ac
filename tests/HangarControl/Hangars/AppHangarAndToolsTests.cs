/*
 * Round-trips the application hangar, quick-launch and process-priority stores through disk under
 * a fresh home folder. It also runs the snapshot service's create, deduplicate, restore and
 * count-limit behaviour. Each test saves with one store instance and then loads back, and most
 * load with a new instance, so the check reads what was written to disk.
 */
using System.Diagnostics;
using HangarControl.Models;
using HangarControl.Models.AppHangar;
using HangarControl.Services;
using HangarControl.Services.AppHangar;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Hangars;

[Collection(CoreHome.Name)]
public class AppHangarAndToolsTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own home from
    /// CoreHome.Create.
    /// </summary>
    private readonly string _home = CoreHome.Create();

    [Fact]
    public void AppHangarStoreKeepsAppOrderBindingsAndRenames()
    {
        var store = new AppHangarStore();
        var hangar = new Hangar { Name = "Sim Night" };
        var profile = new Profile { Name = "MSFS" };
        profile.Applications.Add(new LaunchableApp { Name = "Tracker", Path = "tracker.exe", DelaySeconds = 2 });
        profile.Applications.Add(new LaunchableApp
        {
            Name = "Charts", Path = "https://charts.example", LaunchType = AppLaunchType.WebUrl, IsToggleable = true,
            ToggleBinding = new LaunchableApp.WindowToggleBinding { DeviceId = Guid.NewGuid(), ButtonIndex = 7, Trigger = LaunchableApp.ToggleTrigger.WhileHeld }
        });
        hangar.Profiles.Add(profile);
        // The hangar is saved, then its apps are reversed and the profile renamed, then saved
        // again. The loaded result must reflect only the second save.
        store.SaveHangar(hangar);
        profile.Applications.Reverse();
        profile.Name = "MSFS 2024";
        store.SaveHangar(hangar);

        var loaded = store.LoadAllHangars().Single().Profiles.Single();
        Assert.Equal("MSFS 2024", loaded.Name);
        // After Reverse the web app comes first, and its toggle binding must survive with button 7
        // and WhileHeld.
        Assert.Equal(new[] { "Charts", "Tracker" }, loaded.Applications.Select(a => a.Name));
        Assert.Equal((7, LaunchableApp.ToggleTrigger.WhileHeld), (loaded.Applications[0].ToggleBinding!.ButtonIndex, loaded.Applications[0].ToggleBinding!.Trigger));
        // Both the hangar and the profile get ids that parse as Guids, although only names were
        // set.
        Assert.True(Guid.TryParse(hangar.Id, out _) && Guid.TryParse(loaded.Id, out _));
    }

    [Fact]
    public void ARenamedAppIsLoadedOnceUnderItsNewName()
    {
        var store = new AppHangarStore();
        var hangar = new Hangar { Name = "Renames" };
        var profile = new Profile { Name = "Main" };
        var app = new LaunchableApp { Name = "Tracker", Path = "tracker.exe" };
        profile.Applications.Add(app);
        hangar.Profiles.Add(profile);
        store.SaveHangar(hangar);
        app.Name = "Tracker Pro";
        // Saving again after the rename must replace the stored app, not add a second copy under
        // the new name.
        store.SaveHangar(hangar);

        var loaded = store.LoadAllHangars().Single(h => h.Id == hangar.Id).Profiles.Single();
        Assert.Equal("Tracker Pro", Assert.Single(loaded.Applications).Name);
    }

    [Fact]
    public void QuickLaunchConfigRoundTrips()
    {
        var store = new QuickLaunchStore();
        // A fresh home has no quick-launch profiles to load.
        Assert.Empty(store.Load().Profiles);
        var profile = new QuickLaunchProfile { Name = "Evening", ModsHangarId = "m1", DisableActiveModsFirst = true, SnapshotPresetName = "Daily" };
        profile.AppProfiles.Add(new QuickLaunchAppItem { HangarId = "h", ProfileId = "p", Order = 2 });
        store.Save(new QuickLaunchConfig { Profiles = { profile }, SelectedProfileId = profile.Id });

        var loaded = new QuickLaunchStore().Load();
        Assert.Equal(profile.Id, loaded.SelectedProfileId);
        var again = loaded.Profiles.Single();
        Assert.Equal(("Evening", "m1", true, "Daily"), (again.Name, again.ModsHangarId, again.DisableActiveModsFirst, again.SnapshotPresetName));
        Assert.Equal(2, again.AppProfiles.Single().Order);
    }

    [Fact]
    public void PriorityRulesMatchWithOrWithoutExeAndSurviveSaving()
    {
        var store = new ProcessPriorityStore();
        store.SaveAll(new List<ProcessPriorityRule>
        {
            new() { ProcessName = "FlightSimulator2024.exe", Priority = ProcessPriorityClass.AboveNormal, PinToCacheCores = true }
        });

        var rule = store.LoadAll().Single();
        // Matching ignores case and the .exe suffix, but 195 shows it is not a prefix match.
        Assert.True(rule.Matches("flightsimulator2024"));
        Assert.False(rule.Matches("FlightSimulator"));
        Assert.Equal(ProcessPriorityClass.AboveNormal, rule.Priority);
        // A rule with no process name matches nothing, not even an empty name.
        Assert.False(new ProcessPriorityRule().Matches(""));
    }

    [Fact]
    public async Task SnapshotStoresEachFileOnceAndRestoresIt()
    {
        // a.json sits in data/sub, while b.json and c.txt sit one level up. a.json and b.json hold
        // the same text.
        var data = Directory.CreateDirectory(Path.Combine(_home, "data", "sub")).FullName;
        File.WriteAllText(Path.Combine(data, "a.json"), "same");
        File.WriteAllText(Path.Combine(data, "..", "b.json"), "same");
        File.WriteAllText(Path.Combine(data, "..", "c.txt"), "other");
        var service = new SnapshotService();
        // RecursionDepth -1 makes the snapshot walk into sub, which is why all three files are
        // counted.
        var dirs = new List<SnapshotDirectory> { new() { Path = Path.GetDirectoryName(data)!, DisplayName = "Data", RecursionDepth = -1 } };

        Assert.Equal(3, service.EstimateSnapshot(dirs).FileCount);
        var first = await service.CreateSnapshotAsync("First", "", dirs, compress: true);
        var second = await service.CreateSnapshotAsync("Second", "", dirs, compress: true);
        Assert.Equal(3, first.FileCount);
        // Two snapshots of three files leave two files in the store: one for the shared "same"
        // content and one for "other". Stored content is therefore deduplicated across files and
        // snapshots.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(service.LoadSettings().StorageLocation, "store"), "*", SearchOption.AllDirectories).Length);

        // a.json is changed and the second snapshot deleted. Restoring the first must still bring
        // back "same", so the shared stored content outlives the deleted snapshot.
        File.WriteAllText(Path.Combine(data, "a.json"), "changed");
        service.DeleteSnapshot(second);
        await service.RestoreSnapshotAsync(service.ListSnapshots().Single());
        Assert.Equal("same", File.ReadAllText(Path.Combine(data, "a.json")));
        Assert.Contains(service.LoadSettings().Presets, p => p.IsBuiltIn);
    }

    [Fact]
    public async Task SnapshotLimitsPreventOrMakeRoom()
    {
        var file = Path.Combine(_home, "one.txt");
        File.WriteAllText(file, "x");
        var service = new SnapshotService();
        var dirs = new List<SnapshotDirectory> { new() { Path = file, IsFile = true } };
        var settings = service.LoadSettings();
        // With a limit of one and DeleteOldest, creating "New" removes "Old".
        settings.MaxSnapshotCount = 1;
        settings.CleanupBehavior = CleanupBehavior.DeleteOldest;
        service.SaveSettings(settings);

        await service.CreateSnapshotAsync("Old", "", dirs, compress: false);
        await service.CreateSnapshotAsync("New", "", dirs, compress: false);
        Assert.Equal("New", service.ListSnapshots().Single().Name);

        // With PreventNew at the limit, creating another snapshot throws instead of deleting.
        settings.CleanupBehavior = CleanupBehavior.PreventNew;
        service.SaveSettings(settings);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateSnapshotAsync("Blocked", "", dirs, compress: false));
    }
}
