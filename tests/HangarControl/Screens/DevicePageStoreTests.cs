/*
 * Checks two small stores the device page uses, both keyed by device name regardless of case. The
 * axis order store also raises a static OrderChanged event on save. The axis visibility store is
 * read back from its JSON file in the application data folder.
 */
using HangarControl.Services.ControlBindings;
using Suite.Tests.HangarControl.Bindings;
using Xunit;

namespace Suite.Tests.HangarControl.Screens;

/// <summary>The device page's own stores: the axis order it lists and the axes it hides.</summary>
public class DevicePageStoreTests
{
    /// <summary>
    /// The static constructor prepares the test application data once, before any test in the class
    /// runs.
    /// </summary>
    static DevicePageStoreTests() => TestAppData.Ensure();

    [Fact]
    public void AxisOrderIsSavedPerDeviceNameAndAnnounced()
    {
        string? heard = null;
        void OnChanged(string name, string[] order) => heard = name + ":" + string.Join(",", order);
        AxisOrderStore.OrderChanged += OnChanged;
        // The handler is removed in finally so the static event does not keep this test's delegate
        // for later tests.
        try { new AxisOrderStore().SaveOrder("Stick A", new[] { "Y", "X", "Slider" }); }
        finally { AxisOrderStore.OrderChanged -= OnChanged; }

        Assert.Equal("Stick A:Y,X,Slider", heard);
        Assert.Equal(new[] { "Y", "X", "Slider" }, new AxisOrderStore().LoadOrder("STICK A"));
        // A device with no saved order yields null rather than an empty list.
        Assert.Null(new AxisOrderStore().LoadOrder("Throttle B"));
    }

    [Fact]
    public void HiddenAxesRoundTripAndADamagedFileHidesNothing()
    {
        var store = new AxisVisibilityStore();
        store.HideAxis("Pedals C", "Z");
        store.HideAxis("Pedals C", "Slider");
        // Axis names also match regardless of case, so unhiding slider removes Slider.
        store.UnhideAxis("Pedals C", "slider");
        Assert.Equal(new[] { "Z" }, new AxisVisibilityStore().LoadHiddenAxes("pedals c"));

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "axis-visibility.json");
        File.WriteAllText(path, "{ not json");
        // After the file is overwritten with broken JSON, the store reports no hidden axes instead
        // of throwing.
        Assert.Empty(new AxisVisibilityStore().LoadHiddenAxes("Pedals C"));
    }
}
