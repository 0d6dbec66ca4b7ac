/*
 * Drives the device page's file services on profiles built through the screens test helpers: a
 * stick in a parent profile and a child that inherits from it, with bindings saved per profile.
 * Chain maps the child's inheritance chain to per-device scoped ids. The export and copy services
 * resolve the effective bindings from that list, so a child's own rows and tombstones decide what
 * the parent contributes. Separate tests cover control-name files matched by a model string and
 * names that move with a remapped device.
 */
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using Suite.Tests.HangarControl.Core;
using Xunit;
using static Suite.Tests.HangarControl.Screens.ScreensHome;

namespace Suite.Tests.HangarControl.Screens;

/// <summary>The device page's file jobs: a shared device file, a copy from another profile, control names.</summary>
[Collection(CoreHome.Name)]
public class DeviceFileTests
{
    public DeviceFileTests() => Enter();

    /// <summary>
    /// Each row names the profile (child or parent), the button index and the chord to bind there.
    /// </summary>
    private static (Guid Child, Guid Parent, Guid Key) ChildOverParent(params (bool child, int index, string chord)[] rows)
    {
        var hangar = NewHangar();
        var stick = Stick("Chain Stick", 0x4001);
        var parent = NewProfile(hangar, "Base", null, stick);
        var child = NewProfile(hangar, "Night", parent, stick);
        var store = new ButtonBindingStore();
        foreach (var (isChild, index, chord) in rows)
            store.Save(ScopedIds.ForDevice(isChild ? child : parent, stick.Id), Press(index, chord));
        return (child, parent, stick.Id);
    }

    /// <summary>The scoped ids along the profile's chain, as the page builds them.</summary>
    private static Guid[] Chain(Guid profileId, Guid key) =>
        ProfileInheritanceService.Instance.GetInheritanceChain(profileId).Select(p => ScopedIds.ForDevice(p, key)).ToArray();

    [Fact]
    public void DeviceFileCarriesWhatThePageShowsAndItsImportReplacesTheTarget()
    {
        var (child, _, key) = ChildOverParent((false, 0, "A"), (false, 1, "B"), (true, 2, "C"));
        // A cleared row in the child hides the parent's binding of that button.
        new ButtonBindingStore().ClearWithTombstone(ScopedIds.ForDevice(child, key), 1);
        var svc = new DeviceExportService();
        var file = NewFile(".hcdevice");
        // Exporting the effective view over the chain gives A from the parent and C from the
        // child. It gives nothing for button 1, whose parent binding B the child's tombstone
        // hides.
        var data = svc.ExportDirectInputDeviceEffective(Chain(child, key), "Chain Stick", "Chain Stick", 0x044F, 0x4001);
        data.UserDescription = "night set";
        svc.SaveToFile(data, file);

        var target = ScopedIds.ForDevice(Guid.NewGuid(), key);
        new ButtonBindingStore().Save(target, Press(7, "Z"));
        var loaded = svc.LoadFromFile(file);
        // With clearExisting set, the target's own binding at button 7 is gone after the import,
        // leaving only the file's bindings.
        svc.ImportDirectInputDevice(loaded, target, clearExisting: true);

        Assert.Equal((DeviceExportService.DeviceType.Joystick, "night set"), (loaded.DeviceType, loaded.UserDescription));
        Assert.Equal(new[] { "A", "C" }, new ButtonBindingStore().LoadAll(target).OrderBy(b => b.ButtonIndex).Select(b => b.Short!.KeyboardChord));
        // The suggested name joins the device name and the description with a dash and adds the
        // .hcdevice extension.
        Assert.Equal("Chain Stick - night set.hcdevice", svc.GetSuggestedFilename("Chain Stick", "night set"));
        File.WriteAllText(file, "null");
        // A file holding JSON null is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => svc.LoadFromFile(file));
    }

    [Fact]
    public void CopyFromAnotherProfileBringsInheritedBindingsAndKeepsTheTargets()
    {
        var (child, _, key) = ChildOverParent((false, 0, "A"), (true, 1, "B"));
        var target = ScopedIds.ForDevice(Guid.NewGuid(), key);
        new ButtonBindingStore().Save(target, Press(0, "Mine"));

        // With the last argument false, the target's own button 0 keeps Mine over the parent's A,
        // while the child's B is added.
        new DeviceExportService().CopyDirectInputDeviceFromProfileEffective(Chain(child, key), target, false);

        Assert.Equal(new[] { "Mine", "B" }, new ButtonBindingStore().LoadAll(target).OrderBy(b => b.ButtonIndex).Select(b => b.Short!.KeyboardChord));
    }

    [Fact]
    public void ControlNamesGoToAnotherUnitOfTheModelAndAFileForOtherDevicesIsRefused()
    {
        Guid stick = Guid.NewGuid(), other = Guid.NewGuid();
        InputNameStore.SetButtonName(stick, "Names Stick", "044F:4002", 3, "Gear");
        InputNameStore.SetAxisName(stick, "Names Stick", "044F:4002", 0, "Pitch");
        var file = NewFile(".hcnames");
        File.WriteAllText(file, InputNameStore.Serialize(InputNameStore.ExportFor(new[] { stick })));

        var read = InputNameStore.Deserialize(File.ReadAllText(file));
        // The import matches the model string rather than the device key, so another unit of the
        // same model takes both names. The return value counts the names brought in: one button
        // and one axis.
        Assert.Equal(2, InputNameStore.ImportIntoDevice(read, other, "Names Stick #2", "044F:4002"));
        Assert.Equal("Gear", InputNameStore.GetButtonName(other, null, 3));
        Assert.Equal("Pitch", InputNameStore.GetAxisName(other, null, 0));

        read!.Devices.Add(new InputNameStore.DeviceNames { Key = Guid.NewGuid(), Buttons = { [1] = "Flaps" } });
        // Importing into a device with another model string returns -1, the refusal value.
        Assert.Equal(-1, InputNameStore.ImportIntoDevice(read, Guid.NewGuid(), "Throttle", "044F:9999"));
        // Unreadable JSON also ends in -1 rather than an exception.
        Assert.Equal(-1, InputNameStore.ImportIntoDevice(InputNameStore.Deserialize("{ not json"), other, "Names Stick #2", null));
    }

    [Fact]
    public void ARemappedDeviceTakesAlongNamesSetOnlyInAProfile()
    {
        Guid profile = Guid.NewGuid(), oldKey = Guid.NewGuid(), newKey = Guid.NewGuid();
        InputNameStore.SetProfileButtonName(profile, oldKey, "Profile Stick", null, 5, "Trim");

        InputNameStore.RemapDevice(oldKey, newKey);

        // Names set only inside a profile move to the new key too, and are found when that profile
        // is passed to the lookup.
        Assert.Equal("Trim", InputNameStore.GetButtonName(newKey, null, 5, profile));
    }
}
