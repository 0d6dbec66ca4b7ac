/*
 * Tests the settings and profile stores on files under a fresh temp home per test. Settings
 * sections saved through separate calls keep each other, and the settings cache reflects a save
 * made through the store. Missing or unparsable settings fall back to defaults. Activating a
 * profile leaves one active profile and one active hangar, and profile folders are named from the
 * index names.
 */
using HangarControl.Services;
using HangarControl.Services.Caching;
using Xunit;

namespace Suite.Tests.HangarControl.Core;

[Collection(CoreHome.Name)]
public class StoreTests
{
    public StoreTests() => CoreHome.Create();

    [Fact]
    public void SettingsSectionsRoundTripAndKeepEachOther()
    {
        var store = new SettingsStore();
        // The eight empty strings are stored as empty values, as LoggingPath reading back ""
        // shows.
        store.Save("P:\\Profiles", "", "", "", "", "", "", "", "");
        store.SaveSimPaths("C:\\Community", "D:\\Community2024", dcsSavedGamesPath: "E:\\DCS");
        var ui = store.LoadUiSettings();
        ui.MinimizeToTray = true;
        ui.WindowBounds = new() { ["Tools"] = new SettingsStore.SavedWindowBounds { Left = 10, Width = 300, Height = 200 } };
        store.SaveUiSettings(ui);
        // Aircraft keys come back so that a lookup by "CESSNA 172" finds the entry saved as
        // "Cessna 172".
        store.SaveBindings(new() { ["Cessna 172"] = Guid.NewGuid() }, autoSwitch: false);

        // A new instance reads from disk, so each assert below checks that a later section save
        // kept the earlier sections.
        var again = new SettingsStore();
        Assert.Equal("P:\\Profiles", again.Load().ProfilesPath);
        Assert.Equal("", again.Load().LoggingPath);
        Assert.Equal("D:\\Community2024", again.LoadSimPaths().Msfs2024Community);
        Assert.Equal("E:\\DCS", again.LoadSimPaths().DcsSavedGamesPath);
        Assert.True(again.LoadUiSettings().MinimizeToTray);
        Assert.Equal(300, again.LoadUiSettings().WindowBounds!["Tools"].Width);
        Assert.True(again.ProfileBindings.ContainsKey("CESSNA 172"));
        Assert.False(again.AutoSwitchProfiles);
    }

    [Fact]
    public void AUiSettingSavedThroughTheStoreIsWhatTheSettingsPageReads()
    {
        // The Settings page reads the cache, which has loaded before a view saves through the store.
        bool before = SettingsCache.Instance.GetUiSettings().AlwaysOnTop;
        var store = new SettingsStore();
        var ui = store.LoadUiSettings();
        // Flipping whatever the current value is makes the test depend only on the cache
        // reflecting the save, not on the default.
        ui.AlwaysOnTop = !before;
        store.SaveUiSettings(ui);

        Assert.Equal(!before, SettingsCache.Instance.GetUiSettings().AlwaysOnTop);
    }

    [Fact]
    public void MissingOrDamagedSettingsGiveDefaults()
    {
        Assert.True(new SettingsStore().AutoSwitchProfiles);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.SettingsPath)!);
        // Unparsable JSON makes the loads return defaults, such as DeviceViewAxesWeight 2.0 and no
        // profile bindings, without throwing.
        File.WriteAllText(SettingsStore.SettingsPath, "{ not json");
        var ui = new SettingsStore().LoadUiSettings();
        Assert.Equal(2.0, ui.DeviceViewAxesWeight);
        Assert.Empty(new SettingsStore().ProfileBindings);
    }

    [Fact]
    public void ActivatingAProfileMakesItAndItsHangarTheOnlyActiveOnes()
    {
        var store = new ProfileStore();
        Guid h1 = Guid.NewGuid(), h2 = Guid.NewGuid(), p1 = Guid.NewGuid(), p2 = Guid.NewGuid(), child = Guid.NewGuid();
        // Before activation, h1 and p1 are active. The child profile belongs to h2 and names p2 as
        // its parent.
        store.Save(
            new[] { new ProfileStore.HangerDto(h1, "MSFS", "msfs", true), new ProfileStore.HangerDto(h2, "DCS", "dcs", false) },
            new[]
            {
                new ProfileStore.ProfileDto(p1, h1, "A320", true),
                new ProfileStore.ProfileDto(p2, h2, "F-18", false),
                new ProfileStore.ProfileDto(child, h2, "F-18 night", false) { ParentProfileId = p2 },
            });

        Assert.Equal(p1, store.GetActiveProfile()!.Id);
        Assert.True(store.ActivateProfile(child));
        Assert.False(store.ActivateProfile(Guid.NewGuid()));

        var data = new ProfileStore().Load();
        // After activating the child, exactly one profile and one hangar are active, the hangar
        // being the child's own, and the parent link is kept.
        Assert.Equal(child, Assert.Single(data.Profiles, p => p.IsActive).Id);
        Assert.Equal(h2, Assert.Single(data.Hangers, h => h.IsActive).Id);
        Assert.Equal(p2, data.Profiles.Single(p => p.Id == child).ParentProfileId);
    }

    [Fact]
    public void ProfileFoldersFollowTheIndexNames()
    {
        Guid h = Guid.NewGuid(), p = Guid.NewGuid();
        new ProfileStore().Save(new[] { new ProfileStore.HangerDto(h, "My Hangar", "msfs", true) },
                                new[] { new ProfileStore.ProfileDto(p, h, "A/B profile", true) });

        var folder = StoragePaths.GetProfileFolder(p);
        Assert.True(Directory.Exists(folder));
        // Spaces and the slash in names become underscores: "My Hangar" becomes My_Hangar and "A/B
        // profile" becomes A_B_profile.
        Assert.Equal(Path.Combine(StoragePaths.ProfilesRootPath(), "Hangers", "My_Hangar", "A_B_profile"), folder);

        // Renaming moves the profile folder to the new name inside the same hangar folder.
        StoragePaths.MoveProfileFolder(h, "My Hangar", p, "A/B profile", "Renamed");
        Assert.True(Directory.Exists(Path.Combine(StoragePaths.GetHangerFolderPathOnly(h), "Renamed")));
    }
}
