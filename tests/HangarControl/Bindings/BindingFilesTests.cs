using HangarControl.Services.ControlBindings;
using Xunit;

namespace Suite.Tests.HangarControl.Bindings;

public class BindingFilesTests
{
    static BindingFilesTests()
    {
        // The binding stores live under %AppData%\HangarControl; on Linux .NET reads that from XDG_CONFIG_HOME.
        if (!(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "").Contains("hc-tests-"))
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hc-tests-" + Guid.NewGuid().ToString("N"))).FullName);
    }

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
