using HangarControl.Services;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Views.HoneycombBravo;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

[Collection(CoreHome.Name)]
public class BravoTests
{
    [Fact]
    public void The_mode_popup_takes_its_saved_setting_when_the_runtime_starts()
    {
        CoreHome.Create();
        var store = new SettingsStore();
        var ui = store.LoadUiSettings();
        ui.BravoModePopupEnabled = true;
        store.SaveUiSettings(ui);

        BravoModePopup.IsEnabled = false;
        BravoRuntime.Instance.StartForProfile(Guid.NewGuid());
        BravoRuntime.Instance.Stop();
        Assert.True(BravoModePopup.IsEnabled);
    }
}
