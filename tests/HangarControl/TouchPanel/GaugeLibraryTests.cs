/*
 * Tests the gauge library store: seeding the built-in gauges, importing HTML files as gauges with
 * ids derived from their file names, exporting, per-gauge user presets kept in a presets folder,
 * settings passed to the page, and screen cutouts. Each test calls CoreHome.Create so it gets a
 * new library folder. WriteHtml puts source files in a separate temp folder outside the library,
 * so imports really copy across.
 */
using HangarControl.Services.TouchPanel;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.TouchPanel;

[Collection(CoreHome.Name)]
public class GaugeLibraryTests
{
    [Fact]
    public void SeedingWritesEveryBuiltInGaugeRestoresEditsAndKeepsImports()
    {
        CoreHome.Create();
        string lib = GaugeLibraryStore.LibraryDir();
        // A folder whose manifest names HangarControl as its author but is not one of the built-in
        // gauges; seeding removes it.
        string retired = Directory.CreateDirectory(Path.Combine(lib, "old-builtin")).FullName;
        File.WriteAllText(Path.Combine(retired, "manifest.json"), "{\"name\":\"Old\",\"author\":\"HangarControl\"}");
        // The id comes from the file name: "My Gauge (v2).html" gives "my-gauge--v2", and its
        // window.setOilTemp function becomes the gauge's only input.
        string imported = GaugeLibraryStore.ImportGauge(WriteHtml("My Gauge (v2).html", "<script>window.setOilTemp=function(v){};</script>"));

        // Seeding runs after the import, so the asserts show it leaves imported gauges in place.
        GaugeLibraryStore.SeedDefaultsIfNeeded();

        var all = GaugeLibraryStore.ListAll();
        Assert.Contains(all, g => g.Id == "fip-airspeed");
        // gns530 is checked for one named setter, setDirectTo, among its inputs.
        Assert.Contains(all, g => g.Id == "gns530" && g.Inputs.Any(i => i.Setter == "setDirectTo"));
        Assert.Contains(all, g => g.Id == imported);
        Assert.False(Directory.Exists(retired));
        Assert.Equal("my-gauge--v2", imported);
        Assert.Equal("setOilTemp", Assert.Single(GaugeLibraryStore.GetManifest(imported)!.Inputs).Setter);

        string html = Path.Combine(lib, "fip-airspeed", "gauge.html");
        // Overwrites a seeded gauge's page; the second seeding writes the built-in content back,
        // which again defines setFipAsi.
        File.WriteAllText(html, "edited");
        GaugeLibraryStore.SeedDefaultsIfNeeded();
        Assert.Contains("setFipAsi", File.ReadAllText(html));
    }

    [Fact]
    public void ImportTakesAFreeIdExportCopiesAndAMissingFileLeavesNoFolder()
    {
        CoreHome.Create();
        string src = WriteHtml("dial.html", "<svg viewBox='0 0 300 150'></svg><div class=\"controls\">x</div><script>window.setRpm=function(v){};</script>");
        string first = GaugeLibraryStore.ImportGauge(src);
        string second = GaugeLibraryStore.ImportGauge(src);
        // The same source imported twice: the second import takes the next free id, dial-2.
        Assert.Equal("dial-2", second);
        // The stored page no longer holds the element with class "controls".
        Assert.DoesNotContain("controls", GaugeLibraryStore.GetGaugeHtml(first));
        // The natural size is read from the svg viewBox: "0 0 300 150" gives 300 by 150.
        Assert.Equal((300d, 150d), GaugeLibraryStore.GetGaugeNaturalSize(first));

        string target = Directory.CreateTempSubdirectory("hc-export").FullName;
        // Export writes both the page and the manifest into the target folder.
        GaugeLibraryStore.ExportGauge(first, target);
        Assert.True(File.Exists(Path.Combine(target, "gauge.html")) && File.Exists(Path.Combine(target, "manifest.json")));

        // A missing source throws FileNotFoundException and leaves no library folder named after
        // it.
        Assert.Throws<FileNotFoundException>(() => GaugeLibraryStore.ImportGauge(Path.Combine(target, "missing.html")));
        Assert.False(Directory.Exists(Path.Combine(GaugeLibraryStore.LibraryDir(), "missing")));
    }

    [Fact]
    public void UserPresetsAreSavedListedUsedAndDeletedButNeverReplaceABuiltInSet()
    {
        CoreHome.Create();
        const string id = "fip-wb-airspeed";
        var inputs = new List<GaugeInput> { new() { Setter = "setFipWbAsi", VarType = "lvar", Variable = "L:MY_IAS" } };

        // The name DCS is refused, since a user preset may not replace a built-in set; " Cruise "
        // is accepted and stored trimmed as "Cruise".
        Assert.False(GaugeLibraryStore.SaveUserPreset(id, "DCS", inputs));
        Assert.True(GaugeLibraryStore.SaveUserPreset(id, " Cruise ", inputs));

        Assert.Contains("Cruise", GaugeLibraryStore.ListUserPresetNames(id));
        // The preset lookup ignores case: "cruise" finds "Cruise".
        Assert.True(GaugeLibraryStore.IsUserPreset(id, "cruise"));
        // The preset's own input is returned when the preset is named, and the manifest read for
        // that preset lists it among its variants.
        Assert.Equal("L:MY_IAS", GaugeLibraryStore.FindDefaultInput(id, "setFipWbAsi", "Cruise")!.Variable);
        Assert.Contains("Cruise", GaugeLibraryStore.GetManifest(id, "Cruise")!.Variants!);

        // After deletion the preset gives no default inputs, and with a null preset the built-in
        // AIRSPEED INDICATED variable is returned.
        GaugeLibraryStore.DeleteUserPreset(id, "Cruise");
        Assert.Empty(GaugeLibraryStore.GetDefaultInputs(id, "Cruise")!);
        Assert.Equal("AIRSPEED INDICATED", GaugeLibraryStore.FindDefaultInput(id, "setFipWbAsi", null)!.Variable);
    }

    [Fact]
    public void APresetFileThatCouldNotBeReadKeepsItsPresetsWhenTheNextOneIsSaved()
    {
        CoreHome.Create();
        const string id = "held-presets";
        // Presets live in a presets folder inside the library, in a file named after the gauge id.
        string file = Path.Combine(GaugeLibraryStore.LibraryDir(), "presets", id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "[{\"name\":\"Cruise\",\"inputs\":[]}]");

        // Another program holds the file open while the list is read.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Empty(GaugeLibraryStore.ListUserPresetNames(id));

        // Saving after the failed read keeps Cruise and appends Climb, so the empty list the
        // locked read returned was not written over the file.
        Assert.True(GaugeLibraryStore.SaveUserPreset(id, "Climb", new List<GaugeInput>()));
        Assert.Equal(new[] { "Cruise", "Climb" }, GaugeLibraryStore.ListUserPresetNames(id));
    }

    [Fact]
    public void SettingsReachThePageWithTheirDefaults()
    {
        CoreHome.Create();
        // fip-wb-airspeed declares a max setting whose default is 450.
        Assert.Contains(GaugeLibraryStore.GetSettings("fip-wb-airspeed"), s => s.Key == "max" && s.Default == 450);

        // The page is prefixed with a script that sets window.HC_SETTINGS. The given max of 300
        // replaces the default, and unit, absent from the dictionary, still appears as 0.
        string page = GaugeLibraryStore.WithSettings("<svg></svg>", "fip-wb-airspeed", new Dictionary<string, double> { ["max"] = 300 });
        Assert.StartsWith("<script>window.HC_SETTINGS=", page);
        Assert.Contains("\"max\":300", page);
        Assert.Contains("\"unit\":0", page);
        // A dictionary becomes a query string, and null gives an empty string.
        Assert.Equal("?max=0.5", GaugeLibraryStore.SettingsQuery(new Dictionary<string, double> { ["max"] = 0.5 }));
        Assert.Equal("", GaugeLibraryStore.SettingsQuery(null));
    }

    [Fact]
    public void AScreenCutoutIsKeptOnlyForAnImportedGaugeWithEdgesInside()
    {
        CoreHome.Create();
        string id = GaugeLibraryStore.ImportGauge(WriteHtml("bezel.html", "<svg></svg>"));

        // The built-in gns530 takes no cutout. Neither does a cutout whose left edge lies right of
        // its right edge, which also reports an error.
        Assert.False(GaugeLibraryStore.SetScreenCutout("gns530", new GaugeScreenCutout { Left = 10, Right = 90, Top = 10, Bottom = 90 }, out _));
        Assert.False(GaugeLibraryStore.SetScreenCutout(id, new GaugeScreenCutout { Left = 60, Right = 40, Top = 10, Bottom = 90 }, out var error));
        Assert.NotNull(error);
        Assert.True(GaugeLibraryStore.SetScreenCutout(id, new GaugeScreenCutout { Left = 10, Right = 90, Top = 20, Bottom = 80 }, out _));
        // The stored cutout reads back as left, right, top and bottom percentages in that order.
        Assert.Equal(new[] { 10d, 90, 20, 80 }, GaugeLibraryStore.GetManifest(id)!.ScreenCutout!.ToPercent());
    }

    private static string WriteHtml(string name, string html)
    {
        // Each call makes a new temp folder, so the same file name can be written more than once
        // without clashing.
        string path = Path.Combine(Directory.CreateTempSubdirectory("hc-gauge-src").FullName, name);
        File.WriteAllText(path, html);
        return path;
    }
}
