/*
 * Checks that FlagStore keys flags by name regardless of case: saving geardown replaces GearDown
 * with the new spelling and behaviour, and once Lights is deleted a new store reads back just that
 * flag. TestAppData.Ensure, run by the static constructor, points XDG_CONFIG_HOME at a new temp
 * folder; the hc-tests- check makes later calls do nothing.
 */
using HangarControl.Services.ControlBindings;
using Xunit;

namespace Suite.Tests.HangarControl.Bindings;

public class BindingFilesTests
{
    static BindingFilesTests() => TestAppData.Ensure();

    [Fact]
    public void FlagsAreSavedByNameReplacedAndDeleted()
    {
        var store = new FlagStore();
        store.Save(new FlagStore.FlagDefinition { Name = "GearDown" });
        store.Save(new FlagStore.FlagDefinition { Name = "Lights" });
        store.Save(new FlagStore.FlagDefinition { Name = "geardown", Behavior = FlagStore.FlagBehavior.OnOff });
        store.Delete("Lights");

        var flag = Assert.Single(new FlagStore().LoadAll());
        Assert.Equal("geardown", flag.Name);
        Assert.Equal(FlagStore.FlagBehavior.OnOff, flag.Behavior);
    }
}

/// <summary>Points %AppData% (XDG_CONFIG_HOME on Linux) at a temp folder of this test run, once.</summary>
internal static class TestAppData
{
    public static void Ensure()
    {
        if ((Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "").Contains("hc-tests-")) return;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hc-tests-" + Guid.NewGuid().ToString("N"))).FullName);
    }
}
