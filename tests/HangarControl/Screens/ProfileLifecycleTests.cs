using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using Suite.Tests.HangarControl.Core;
using Xunit;
using static Suite.Tests.HangarControl.Screens.ScreensHome;

namespace Suite.Tests.HangarControl.Screens;

/// <summary>
/// The Control Bindings page's profile jobs (create a child, duplicate, activate, delete) through
/// the services its handlers call, in the order they call them.
/// </summary>
[Collection(CoreHome.Name)]
public class ProfileLifecycleTests
{
    public ProfileLifecycleTests() => Enter();

    [Fact]
    public void ChildProfileInheritsFromItsParentAndCannotBecomeItsParentsParent()
    {
        var hangar = NewHangar();
        var parent = NewProfile(hangar, "Base");
        var child = NewProfile(hangar, "Night", parent);

        var inheritance = ProfileInheritanceService.Instance;
        Assert.Equal(new[] { child, parent }, inheritance.GetInheritanceChain(child));
        Assert.Equal("Night", Assert.Single(inheritance.GetChildProfiles(parent)).Name);
        // "Set Parent Profile…" offers only profiles that do not inherit from the one being edited.
        Assert.False(inheritance.ValidateNoCircularReference(parent, child));
        Assert.True(inheritance.ValidateNoCircularReference(child, NewProfile(hangar, "Day")));
    }

    [Fact]
    public void DuplicateKeepsTheParentAndCopiesBindingsLayersAndNames()
    {
        var hangar = NewHangar();
        var stick = Stick("Duplicate Stick", 0x1001);
        var parent = NewProfile(hangar, "Base");
        var src = NewProfile(hangar, "Cruise", parent, stick);
        // The device page's binding key: the instance id for a controller it cannot identify further.
        var key = stick.Id;
        var srcScoped = ScopedIds.ForDevice(src, key);
        var layer = new DeviceLayerStore.DeviceLayer { Name = "Shift", ConditionVariable = "HC:Shift", ConditionValue = "1" };
        new DeviceLayerStore().SaveConfig(new DeviceLayerStore.DeviceLayerConfig
        {
            DeviceKey = DeviceLayerStore.KeyFromScopedId(srcScoped),
            Layers = { new DeviceLayerStore.DeviceLayer { Name = "Default", IsDefault = true }, layer },
        });
        var buttons = new ButtonBindingStore();
        buttons.Save(srcScoped, Press(0, "G"));
        buttons.Save(DeviceLayerStore.GetLayerScopedId(srcScoped, layer), Press(0, "Shift+G"));
        new AxisBindingStore().Save(new AxisBindingStore.AxisBinding { DeviceId = srcScoped, SourceIndex = 1, Invert = true });
        InputNameStore.SetProfileButtonName(src, key, stick.DisplayName, null, 0, "Gear");

        // BtnDuplicateProfile_Click: the duplicate keeps the source's parent, then each device's
        // rows, axis settings and layers are copied, then the names.
        var dup = NewProfile(hangar, "Cruise Copy", parent);
        var dupScoped = ScopedIds.ForDevice(dup, key);
        var copier = new DeviceExportService();
        copier.CopyDirectInputDeviceFromProfile(srcScoped, dupScoped, copySetting: true);
        copier.DuplicateDeviceLayers(src, srcScoped, dup, dupScoped, stick.Id);
        InputNameStore.CopyProfileNames(src, dup);

        Assert.Equal(new[] { dup, parent }, ProfileInheritanceService.Instance.GetInheritanceChain(dup));
        Assert.Equal("G", buttons.Load(dupScoped, 0)!.Short!.KeyboardChord);
        Assert.True(new AxisBindingStore().Load(dupScoped, 1).Invert);
        var copied = new DeviceLayerStore().FindConfigKey(dup, dupScoped, stick.Id)!.Config;
        Assert.Equal("HC:Shift", copied.Layers.Single(l => !l.IsDefault).ConditionVariable);
        Assert.Equal("Shift+G", buttons.Load(DeviceLayerStore.GetLayerScopedId(dupScoped, layer), 0)!.Short!.KeyboardChord);
        Assert.Equal("Gear", InputNameStore.GetButtonName(key, null, 0, dup));
    }

    [Fact]
    public void ActivatingGoesThroughTheSwitchServiceAndAnUnknownProfileChangesNothing()
    {
        var hangar = NewHangar();
        var profile = NewProfile(hangar, "Approach");

        // The service is stopped: the switch only records the profile as the active one.
        ProfileSwitchService.SwitchAll(profile, null, setActiveWhenStopped: true);
        ProfileSwitchService.SwitchAll(Guid.NewGuid(), null, setActiveWhenStopped: true);

        var data = new ProfileStore().Load();
        Assert.Equal(profile, Assert.Single(data.Profiles, p => p.IsActive).Id);
        Assert.Equal(hangar, Assert.Single(data.Hangers, h => h.IsActive).Id);
    }

    [Fact]
    public void DeletingAHangarsProfileRemovesItsFolderNamesAndAircraft()
    {
        var hangar = NewHangar();
        var stick = Guid.NewGuid();
        var profile = NewProfile(hangar, "Old");
        ProfileNetworkMessages.Save(profile, new[] { new ProfileNetworkMessages.Message { Name = "Hello", Port = 9000 } });
        InputNameStore.SetProfileButtonName(profile, stick, "Purge Stick", null, 2, "Lights");
        Service().SetBinding("TITLE:PURGE TEST JET", profile, "Old");

        // BtnDeleteHanger_Click, for each profile of the hangar. The profile has no controller: the
        // per-device purge keys devices through the device page, which needs the desktop runtime.
        ProfileLifecycleService.PurgeProfile(profile);
        StoragePaths.PurgeProfileData(profile);

        Assert.Empty(ProfileNetworkMessages.Load(profile));
        Assert.False(InputNameStore.HasProfileButtonName(profile, stick, 2));
        Assert.Empty(Service().ListBindingsForProfile(profile));
    }

    private static AircraftBindingService Service() => new(new SettingsStore(), new ProfileStore(), SimConnectService.Instance);
}
