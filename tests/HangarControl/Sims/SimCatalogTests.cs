/*
 * Tests three catalogs stored under the test home: per-aircraft L-var names merged by LVarCatalog,
 * per-aircraft custom H-event files, and the sim event list with its imported input events.
 */
using HangarControl.Services.SimConnect;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Sims;

[Collection(CoreHome.Name)]
public class SimCatalogTests
{
    [Fact]
    public void LVarNamesMergePerAircraftAndOnlyPlainNamesCount()
    {
        CoreHome.Create();
        LVarCatalog.SetCurrentAircraftKey("B350 Twin");
        // "A:PLANE ALTITUDE" lacks the L: prefix and "L:(bad)" has punctuation, so both are
        // dropped. "L:xmlvar_lts_test" differs from an earlier name only in case, and the first
        // spelling is kept. The result comes back sorted.
        LVarCatalog.MergeAndSave(new[] { "L:XMLVAR_LTS_Test", "L:A32NX_EFIS_L_OPTION", "A:PLANE ALTITUDE", "L:(bad)", "L:xmlvar_lts_test" });

        Assert.Equal(new[] { "L:A32NX_EFIS_L_OPTION", "L:XMLVAR_LTS_Test" }, LVarCatalog.GetAllNamesForCurrentAircraft());
        // Another airframe has its own list; the global pick list has them all.
        LVarCatalog.SetCurrentAircraftKey("C172");
        Assert.Empty(LVarCatalog.GetAllNamesForCurrentAircraft());
        Assert.Contains("L:XMLVAR_LTS_Test", LVarCatalog.GetAllNames());
        // Clears the static current aircraft key so later tests start without one.
        LVarCatalog.SetCurrentAircraftKey(null);
    }

    [Fact]
    public void CustomHEventsThatCouldNotBeReadAreNotWrittenOver()
    {
        CoreHome.Create();
        string title = "Test Twin " + Guid.NewGuid().ToString("N");
        string file = Path.Combine(global::HangarControl.Services.StoragePaths.UserDocumentsFolder("CustomHEvents"), title + ".json");
        // The JSON is cut off mid-array, so it cannot be read.
        File.WriteAllText(file, "{\"Events\": [{\"Name\": \"AP_BTN\"},");

        var events = CustomHEventStore.LoadForAircraft(title);
        events.Add(new CustomHEventStore.CustomHEvent { Name = "NEW_BTN" });
        // Saving over a file that failed to load throws, and the unreadable content stays as it
        // was.
        Assert.ThrowsAny<IOException>(() => CustomHEventStore.SaveForAircraft(title, events));
        Assert.Equal("{\"Events\": [{\"Name\": \"AP_BTN\"},", File.ReadAllText(file));
    }

    [Fact]
    public void EventCatalogListsTheBundledEventsAndKeepsThemAfterAnImport()
    {
        CoreHome.Create();
        SimEventCatalog.Reload();
        Assert.Equal("Landing Gear Toggle", SimEventCatalog.FindByName("gear_toggle")!.Title);
        Assert.Null(SimEventCatalog.FindByName("NOT_AN_EVENT"));
        int bundled = SimEventCatalog.GetAll().Count;

        var file = Path.Combine(Directory.CreateTempSubdirectory("input-events").FullName, "InputEvents.txt");
        // The "#" line and the blank line are skipped. GEAR_TOGGLE is already bundled (found at
        // 603), so only LIGHTING_LANDING_1 is new, giving bundled + 1 at 614.
        File.WriteAllText(file, "# dump\nLIGHTING_LANDING_1 12345\n\nGEAR_TOGGLE\n");
        var (ok, _, savedTo) = SimEventCatalog.ImportInputEvents(file, enableByDefault: false);
        Assert.True(ok);
        Assert.True(File.Exists(savedTo));

        SimEventCatalog.Reload();
        Assert.Equal(bundled + 1, SimEventCatalog.GetAll().Count);
        Assert.Equal("Input Events", SimEventCatalog.FindByName("LIGHTING_LANDING_1")!.Category);

        // Importing the same list again adds nothing and says so.
        Assert.False(SimEventCatalog.ImportInputEvents(file, enableByDefault: false).ok);
    }
}
