/*
 * Tests how SimMonitor finds its B:Event and H:Event catalogs and how its settings persist. Each
 * test gets its own temporary folder, which serves as the CoreHome root and as the HangarControl
 * app folder override. The cached settings are cleared first, so every test starts from what is on
 * disk. The tests write catalog files to paths taken from settings and then load them through
 * CatalogManager.
 */
using SimMonitor.Services;
using Xunit;

namespace Suite.Tests.Monitor;

// SettingsManager is static, so these tests run one after another.
[Collection("SimMonitorSettings")]
public class CatalogAndSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("simmonitor").FullName;

    public CatalogAndSettingsTests()
    {
        global::Suite.Tests.HangarControl.Core.CoreHome.Create(_dir);
        ForgetLoadedSettings();
        SettingsManager.Current.HangarControlAppFolderOverride = _dir;
    }

    /// <summary>
    /// Deletes the temporary folder and everything the test wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    // SettingsManager loads once per run, as the program does; the next read here loads the file again.
    private static void ForgetLoadedSettings() =>
        typeof(SettingsManager).GetField("_current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);

    /// <summary>
    /// Writes a one-entry catalog that includes a // comment and a trailing comma, so the loader
    /// must accept both.
    /// </summary>
    private static void WriteBEvents(string path, string name)
    {
        // The target folder may not exist yet, so it is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ // catalog\n \"bevents\": [ { \"name\": \"" + name + "\", \"category\": \"Lights\" }, ] }");
    }

    [Fact]
    public void BEventsComeFromTheDataCatalogElseFromTheFallback()
    {
        var settings = SettingsManager.Current;
        // With only the fallback file present, its single entry is loaded; once the data catalog
        // exists, it replaces the fallback entirely.
        WriteBEvents(settings.BEventsCatalogPathFallback, "FALLBACK_EVENT");
        Assert.Equal("FALLBACK_EVENT", Assert.Single(CatalogManager.LoadBEventsCatalog()).Name);

        WriteBEvents(settings.BEventsCatalogPath, "LIGHTING_LANDING_1");
        var entry = Assert.Single(CatalogManager.LoadBEventsCatalog());
        Assert.Equal("LIGHTING_LANDING_1", entry.Name);
        Assert.Equal("Lights", entry.Category);
    }

    [Fact]
    public void ABrokenOverrideFileFallsBackToTheCatalog()
    {
        var settings = SettingsManager.Current;
        // The override points at JSON that cannot be parsed, so loading falls back to the data
        // catalog instead of failing.
        settings.BEventsCatalogPathOverride = Path.Combine(_dir, "broken.json");
        File.WriteAllText(settings.BEventsCatalogPathOverride, "{ not json");
        WriteBEvents(settings.BEventsCatalogPath, "AUTOPILOT_MASTER");

        Assert.Equal("AUTOPILOT_MASTER", Assert.Single(CatalogManager.LoadBEventsCatalog()).Name);
    }

    [Fact]
    public void HEventsLoadPerAircraftUnderTheFileTitle()
    {
        var settings = SettingsManager.Current;
        settings.HEventsPathOverride = Path.Combine(_dir, "h");
        Directory.CreateDirectory(settings.HEventsPathOverride);
        // The A320 file names its aircraft in aircraftTitle, which wins over the event's own
        // aircraft field; the C172 file has no title, so its file name becomes the aircraft.
        File.WriteAllText(Path.Combine(settings.HEventsPathOverride, "A320.json"),
            "{ \"aircraftTitle\": \"A320\", \"events\": [ { \"name\": \"A320_Neo_CDU_1_BTN_A\", \"aircraft\": \"other\" } ] }");
        File.WriteAllText(Path.Combine(settings.HEventsPathOverride, "C172.json"),
            "{ \"events\": [ { \"name\": \"KAP140_Push_AP\" }, { \"name\": \"KAP140_Push_HDG\" } ] }");

        // The titles are sorted here, so the order in which they are listed does not matter to the
        // test.
        Assert.Equal(new[] { "A320", "C172" }, CatalogManager.GetAvailableHEventAircraft().OrderBy(t => t));
        var all = CatalogManager.LoadAllHEvents();
        // Three events in all: one from the A320 file and two from the C172 file.
        Assert.Equal(3, all.Count);
        Assert.Equal("A320", all.Single(e => e.Name == "A320_Neo_CDU_1_BTN_A").Aircraft);
        Assert.Equal(2, all.Count(e => e.Aircraft == "C172"));
    }

    [Fact]
    public void SettingsSurviveSaveAndReload()
    {
        var settings = SettingsManager.Current;
        settings.HEventsPathOverride = Path.Combine(_dir, "h");
        settings.SimEventsCatalogPathOverride = Path.Combine(_dir, "events.json");
        SettingsManager.Save();

        ForgetLoadedSettings();
        var back = SettingsManager.Current;
        // NotSame proves the values below were read again from the saved file, not taken from the
        // cached object.
        Assert.NotSame(settings, back);
        Assert.Equal(Path.Combine(_dir, "h"), back.HEventsPath);
        Assert.Equal(Path.Combine(_dir, "events.json"), back.SimEventsCatalogPathOverride);
        // A path that was never set stays null after reload, and BEventsCatalogPath is still
        // derived from the saved app folder override: Data/bevents.json under the test folder.
        Assert.Null(back.BEventsCatalogPathOverride);
        Assert.Equal(Path.Combine(_dir, "Data", "bevents.json"), back.BEventsCatalogPath);
    }
}
