/*
 * Each Service call builds a new AircraftBindingService over new settings and profile stores. A
 * value written through one service and read through another therefore outlives the instance that
 * set it. Resolve wraps TryResolveProfile and returns the out guid, which the tests expect to be
 * Guid.Empty when nothing matches. Titles carry random suffixes so keys that other runs left in
 * the shared store do not interfere.
 */
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Screens;

/// <summary>Aircraft bound to profiles ("Bind Aircraft") and the profile an aircraft change switches to.</summary>
[Collection(CoreHome.Name)]
public class AircraftBindingTests
{
    public AircraftBindingTests() => ScreensHome.Enter();

    private static AircraftBindingService Service() => new(new SettingsStore(), new ProfileStore(), SimConnectService.Instance);

    private static Guid Resolve(string title, string livery = "", string type = "", string model = "", string category = "")
    {
        Service().TryResolveProfile(new SimConnectService.AircraftIdentity
            { Title = title, LiveryName = livery, AtcType = type, AtcModel = model, Category = category }, out var id);
        return id;
    }

    [Fact]
    public void DcsAircraftBoundFromThePageSwitchesToItsProfileByTitleOrAirframe()
    {
        var profile = Guid.NewGuid();
        var airframe = "SCR" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        // BindAircraftButton_Click for DCS: the title key plus the airframe (type/model) fallback.
        Service().BindDcsAircraft(profile, "Hornet", "TITLE:HORNET " + airframe,
            new SimConnectService.AircraftIdentity { Title = "Hornet " + airframe, AtcType = "DCS", AtcModel = airframe, Category = "DCS" });

        Assert.Equal(profile, Resolve("Hornet " + airframe, type: "DCS", model: airframe, category: "DCS"));
        // A renamed title still resolves through the DCS type and model fallback saved with the
        // binding.
        Assert.Equal(profile, Resolve("Renamed in library", type: "DCS", model: airframe));
        // The listed label is the title key without its TITLE: prefix, in upper case.
        Assert.Equal(("HORNET " + airframe).ToUpperInvariant(), Assert.Single(Service().ListBindingsForProfile(profile)).label);
    }

    [Fact]
    public void TheMostSpecificBindingWinsAndAutoSwitchIsRemembered()
    {
        Guid any = Guid.NewGuid(), blue = Guid.NewGuid(), legacy = Guid.NewGuid();
        var title = "SCREENS " + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var svc = Service();
        svc.SetBinding("TITLE:" + title, any);
        svc.SetBinding("TITLE:" + title + "|LIV:BLUE", blue);
        svc.SetBinding("AIRPLANE|" + title + " JET", legacy);

        // A key with both title and livery beats the title-only key; the livery Blue matches
        // LIV:BLUE.
        Assert.Equal(blue, Resolve(title, "Blue"));
        // A livery with no binding of its own falls back to the title-only binding.
        Assert.Equal(any, Resolve(title, "Red"));
        // The older AIRPLANE| key is built from the category and title in upper case, and it still
        // resolves.
        Assert.Equal(legacy, Resolve(title + " Jet", category: "Airplane"));
        // Without the Airplane category, that older key does not match and no profile is found.
        Assert.Equal(Guid.Empty, Resolve(title + " Jet"));

        svc.AutoSwitchProfiles = false;
        Assert.False(Service().AutoSwitchProfiles);
        // Auto-switch is turned back on so later tests see it on.
        svc.AutoSwitchProfiles = true;
    }

    [Fact]
    public void AnEmptyProfileOrKeyBindsNothingAndAClearedBindingNoLongerSwitches()
    {
        var title = "EMPTY " + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var svc = Service();
        // An empty profile guid binds nothing.
        svc.BindDcsAircraft(Guid.Empty, "None", "TITLE:" + title, new SimConnectService.AircraftIdentity { Title = title });
        // A blank key binds nothing either, so the title below still resolves to no profile.
        svc.BindDcsAircraft(Guid.NewGuid(), "None", " ", new SimConnectService.AircraftIdentity { Title = title });
        Assert.Equal(Guid.Empty, Resolve(title));

        var profile = Guid.NewGuid();
        svc.SetBinding("TITLE:" + title, profile);
        Assert.True(Service().ClearBindingByKey("TITLE:" + title));
        // ClearBindingByKey reports whether a binding was removed: true the first time, false once
        // it is gone.
        Assert.False(Service().ClearBindingByKey("TITLE:" + title));
        Assert.Equal(Guid.Empty, Resolve(title));
    }
}
