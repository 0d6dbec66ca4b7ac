/*
 * Tests BravoRuntime applying the saved mode-popup setting when it starts for a profile. Also
 * tests that BravoConfigView's private load and save conversions keep a binding's description.
 */
using System.Reflection;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Views.ControlBindings;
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

        // The static flag is forced off first, so only the runtime's start can have turned it back
        // on from the saved setting.
        BravoModePopup.IsEnabled = false;
        BravoRuntime.Instance.StartForProfile(Guid.NewGuid());
        BravoRuntime.Instance.Stop();
        Assert.True(BravoModePopup.IsEnabled);
    }

    /// <summary>The Bravo page's editor load (stored binding → configs) and save (configs → stored binding).</summary>
    private static Dictionary<PressType, PressTypeConfig> Load(ButtonBindingStore.ButtonBinding b) =>
        (Dictionary<PressType, PressTypeConfig>)typeof(BravoConfigView)
            .GetMethod("BuildUnifiedConfigsFromStore", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { b })!;

    /// <summary>
    /// Both helpers call private static methods of BravoConfigView by reflection. A renamed method
    /// makes GetMethod return null and the test fail at run time.
    /// </summary>
    private static ButtonBindingStore.ButtonBinding Save(int index, Dictionary<PressType, PressTypeConfig> cfgs, ButtonBindingStore.ButtonBinding? existing) =>
        (ButtonBindingStore.ButtonBinding)typeof(BravoConfigView)
            .GetMethod("BuildStoreBindingFromUnified", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object?[] { index, cfgs, existing })!;

    [Fact]
    public void A_stored_description_survives_opening_and_saving_the_binding_unchanged()
    {
        var stored = new ButtonBindingStore.ButtonBinding
        {
            ButtonIndex = 3,
            Description = "Gear lever",
            Short = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.Keyboard, KeyboardChord = "G" },
        };

        // With null as the existing binding, the description can only come through the configs
        // that Load produced.
        var saved = Save(3, Load(stored), null);

        Assert.Equal("Gear lever", saved.Description);
    }
}
