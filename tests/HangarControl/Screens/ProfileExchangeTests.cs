/*
 * Exercises profile and hangar exchange through the shared test home. A profile is built with the
 * ScreensHome helpers, given bindings under its device-scoped id, exported to a file, and then
 * dropped from the local index so the file reads as foreign. PlanDeviceMatches reads the file and
 * proposes a local target for each exported device. ImportProfile or ImportHangar takes those
 * matches back, and the tests refresh ProfileDataCache before reading what the import wrote. The
 * last test calls Propose directly with hand-built entries to pin the match kind and attention
 * flag for each case.
 */
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using Suite.Tests.HangarControl.Core;
using Xunit;
using static HangarControl.Services.ControlBindings.ProfileImportMatcher;
using static Suite.Tests.HangarControl.Screens.ScreensHome;

namespace Suite.Tests.HangarControl.Screens;

/// <summary>Export and import of profiles (.hcprofile) and hangars (.hchangar), with device matching.</summary>
[Collection(CoreHome.Name)]
public class ProfileExchangeTests
{
    /// <summary>
    /// Points core storage at the shared ScreensHome folder before each test. Tests stay apart only
    /// through the fresh Guids the helpers mint, not through an empty store.
    /// </summary>
    public ProfileExchangeTests() => Enter();

    /// <summary>The profile leaves this machine's index, as if the file were opened on another one.</summary>
    private static void Forget(Guid profileId)
    {
        var data = new ProfileStore().Load();
        // Only the profile list is filtered, and the hangar list is written back as it was loaded.
        ProfileDataCache.Instance.Save(data.Hangers, data.Profiles.Where(p => p.Id != profileId));
    }

    /// <summary>
    /// Builds a one-device profile in a new hangar and lets the caller write bindings for that
    /// device. It then exports the profile as "Airliner" in hangar "Hangar" for "msfs", removes it
    /// from the index, and returns the source profile id.
    /// </summary>
    private static Guid ExportAndForget(DeviceStore.DeviceDto device, Action<Guid> bind, string file)
    {
        var source = NewProfile(NewHangar(), "Airliner", null, device);
        // Bindings are keyed by the profile and device pair, so the callback has to write under
        // this scoped id.
        bind(ScopedIds.ForDevice(source, device.Id));
        new ProfileExportService().ExportProfile(source, "Airliner", "Hangar", "msfs", file);
        // Runs after the export, so the import later finds no existing profile with this id.
        Forget(source);
        return source;
    }

    [Fact]
    public void ProfileMovesOntoTheControllerOfTheSameModelOnAnotherMachine()
    {
        var file = NewFile(".hcprofile");
        var remote = Stick("Alpha Yoke", 0x2001);
        InputNameStore.SetButtonName(remote.Id, remote.DisplayName, null, 4, "Brakes");
        ExportAndForget(remote, scoped =>
        {
            new ButtonBindingStore().Save(scoped, Press(4, "B"));
            new AxisBindingStore().Save(new AxisBindingStore.AxisBinding { DeviceId = scoped, SourceIndex = 0, Invert = true });
        }, file);
        // This is a second Stick call with the same name and product id. Stick mints a new
        // instance Guid each time, so the match at 50 has to come from hardware identity, not from
        // the id.
        var local = Stick("Alpha Yoke", 0x2001);
        NewProfile(NewHangar(), "Local", null, local);

        var svc = new ProfileExportService();
        // One exported device yields exactly one proposed match.
        var match = Assert.Single(svc.PlanDeviceMatches(file));
        Assert.Equal((MatchKind.HardwareId, local.Id), (match.Kind, match.Target!.Id));
        var hangar = NewHangar();
        // The planned match is passed back unchanged. The checks below expect everything rescoped
        // from the exported device to match.Target.
        var result = svc.ImportProfile(file, hangar, "Target", new[] { match });
        // Reloads the cache so the profile written by the import shows up in GetProfilesForHanger.
        ProfileDataCache.Instance.Refresh();

        Assert.True(result.Success);
        // The detail counts one of each item written above: the device, button 4, axis 0 and the
        // "Brakes" name.
        Assert.StartsWith("Airliner: 1 device(s), 1 button binding(s), 1 axis binding(s), 1 control name(s)", Assert.Single(result.Details));
        var imported = ProfileDataCache.Instance.GetProfilesForHanger(hangar).Single();
        Assert.Equal(local.Id, Assert.Single(new DeviceStore().Load(imported.Id)).Id);
        // Reads back under the new profile id combined with the local device id, not the exported
        // ones.
        var scoped = ScopedIds.ForDevice(imported.Id, local.Id);
        Assert.Equal("B", new ButtonBindingStore().Load(scoped, 4)!.Short!.KeyboardChord);
        Assert.True(new AxisBindingStore().Load(scoped, 0).Invert);
        Assert.Equal("Brakes", InputNameStore.GetButtonName(local.Id, null, 4));
    }

    [Fact]
    public void HangarImportCreatesParentsFirstAndTakesAFreeName()
    {
        var hangar = NewHangar("Fleet");
        var parent = NewProfile(hangar, "Base");
        var child = NewProfile(hangar, "Night", parent);
        // NewHangar appends part of the id to the name, so the stored name is read back for the
        // export.
        var name = new ProfileStore().Load().Hangers.Single(h => h.Id == hangar).Name;
        var file = NewFile(".hchangar");
        // The child is listed before its parent, yet the import must still create Base first so
        // that Night can point at it.
        new ProfileExportService().ExportHangar(name, "dcs", new() { (child, "Night"), (parent, "Base") }, file);

        var svc = new ProfileExportService();
        var first = svc.ImportHangar(file, svc.PlanDeviceMatches(file));
        // The original name is already taken by the source hangar. The first import therefore gets
        // " (2)" and the second gets " (3)".
        var second = svc.ImportHangar(file, svc.PlanDeviceMatches(file));

        Assert.Equal((name + " (2)", name + " (3)", 2), (first.HangarName, second.HangarName, first.ProfileCount));
        var data = new ProfileStore().Load();
        var copy = data.Hangers.Single(h => h.Name == first.HangarName);
        Assert.Equal("dcs", copy.SimulatorType);
        var profiles = data.Profiles.Where(p => p.HangerId == copy.Id).ToList();
        // Night's parent must be the new Base id inside the copy.
        Assert.Equal(profiles.Single(p => p.Name == "Base").Id, profiles.Single(p => p.Name == "Night").ParentProfileId);
    }

    [Fact]
    public void AnEmptyFileFailsWithAReasonAndAnUnmatchedControllerKeepsItsBindings()
    {
        var empty = NewFile(".hcprofile");
        // An empty list makes ExportHangar write a file that holds no profile, even under the
        // .hcprofile extension.
        new ProfileExportService().ExportHangar("Nothing", "msfs", new(), empty);
        // The match list is empty as well, so the failure and its single warning come from the
        // file.
        var failed = new ProfileExportService().ImportProfile(empty, NewHangar(), "Target", new List<DeviceMatch>());
        Assert.False(failed.Success);
        Assert.Single(failed.Warnings);

        var file = NewFile(".hcprofile");
        var pedals = Stick("Lone Pedals", 0x2003);
        ExportAndForget(pedals, scoped => new ButtonBindingStore().Save(scoped, Press(0, "P")), file);
        var svc = new ProfileExportService();
        var matches = svc.PlanDeviceMatches(file);
        // No local device is proposed for "Lone Pedals", so the match is flagged.
        Assert.True(Assert.Single(matches).NeedsAttention);
        var hangar = NewHangar();
        var result = svc.ImportProfile(file, hangar, "Target", matches);
        ProfileDataCache.Instance.Refresh();

        // The one warning names the device that stayed unmatched.
        Assert.Contains("Lone Pedals", Assert.Single(result.Warnings));
        var imported = ProfileDataCache.Instance.GetProfilesForHanger(hangar).Single();
        // With no target, the binding is found under the new profile id and the exported
        // pedals.Id.
        Assert.Equal("P", new ButtonBindingStore().Load(ScopedIds.ForDevice(imported.Id, pedals.Id), 0)!.Short!.KeyboardChord);
    }

    [Fact]
    public void TwinControllersAreToldApartByNameAndNameOnlyGuessesAreFlagged()
    {
        // A null product id also drops the vendor id, which leaves an entry with no hardware
        // identity. Stick is called only to mint a DirectInput-style id, so source and local ids
        // never coincide.
        static ProfileExportService.DeviceMapEntry Source(string name, int? productId) =>
            new() { RawDeviceId = Stick(name, 0).Id, DisplayName = name, VendorId = productId == null ? null : 0x044F, ProductId = productId };
        static LocalDevice Local(string name, int? productId) =>
            new() { Id = Stick(name, 0).Id, Name = name, VendorId = productId == null ? null : 0x044F, ProductId = productId };
        LocalDevice left = Local("Left Throttle", 0x3001), right = Local("Right Throttle", 0x3001), box = Local("Switch Box", null);
        // This entry has no vendor or product id, and its plain Guid lacks the DirectInput suffix.
        var virtualPanel = new ProfileExportService.DeviceMapEntry { RawDeviceId = Guid.NewGuid(), DisplayName = "Virtual" };

        var matches = Propose(new[]
        {
            Source("Right Throttle", 0x3001), Source("Left Throttle", 0x3001), Source("switch box", null),
            Source("Unknown Stick", 0x3009), virtualPanel,
        }, new[] { left, right, box });

        // Two local devices share product 0x3001, so the hardware id alone is ambiguous and the
        // name decides: Right goes to right and Left goes to left. "switch box" reaches "Switch
        // Box" only by name, ignoring case, and is flagged. Product 0x3009 has no local device, so
        // it gets None and is flagged. Virtual is matched as Stable, with no target and no flag.
        Assert.Equal(new Guid?[] { right.Id, left.Id, box.Id, null, null }, matches.Select(m => m.Target?.Id));
        Assert.Equal(new[] { MatchKind.HardwareIdAndName, MatchKind.HardwareIdAndName, MatchKind.Name, MatchKind.None, MatchKind.Stable },
            matches.Select(m => m.Kind));
        Assert.Equal(new[] { false, false, true, true, false }, matches.Select(m => m.NeedsAttention));
    }
}
