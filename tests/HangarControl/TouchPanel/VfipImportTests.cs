/*
 * Checks the vFIP gauge importer on a zip that holds a gauge.xml and its two images under one
 * folder. One call imports the zip and a missing path, expecting one gauge in and one failure. The
 * manifest must carry the parsed variable, category and button binding, and the gauge HTML must
 * contain the generated setter. A second import of the same zip must update that gauge in place.
 */
using System.IO.Compression;
using HangarControl.Services.TouchPanel;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.TouchPanel;

[Collection(CoreHome.Name)]
public class VfipImportTests
{
    /// <summary>
    /// The Rotate value names a variable followed by its units after a comma, and the Button binds
    /// BUTTON_S1 to an event; both are checked in the manifest below.
    /// </summary>
    private const string GaugeXml = """
        <Gauge Name="Test Airspeed">
          <Image Name="face.png" ImageSizes="320,240"/>
          <Element>
            <Position X="160" Y="120"/>
            <Image Name="needle.png"><Axis X="5" Y="50"/></Image>
            <Rotate><Value>(A:AIRSPEED INDICATED, knots)</Value></Rotate>
          </Element>
          <GaugeSettings><Category>Test</Category><Buttons><Button BoundTo="BUTTON_S1" Event="AP_MASTER"/></Buttons></GaugeSettings>
        </Gauge>
        """;

    [Fact]
    public void AZippedVfipGaugeBecomesALibraryGaugeWithItsVariableAndButtons()
    {
        CoreHome.Create();
        string zip = Path.Combine(Directory.CreateTempSubdirectory("hc-vfip").FullName, "pack.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var (entry, body) in new[] { ("asi/gauge.xml", GaugeXml), ("asi/face.png", "png"), ("asi/needle.png", "png") })
                using (var w = new StreamWriter(archive.CreateEntry(entry).Open())) w.Write(body);
        }

        // The second path does not exist, which produces the single Failed entry without stopping
        // the import of the first path.
        var result = VfipGaugeImporter.Import(new[] { zip, zip + ".missing.zip" });

        var (id, name) = Assert.Single(result.Imported);
        Assert.Equal("Test Airspeed", name);
        Assert.Single(result.Failed);
        var manifest = GaugeLibraryStore.GetManifest(id)!;
        Assert.True(VfipGaugeImporter.IsVfip(manifest));
        // The XML category Test is stored with a vFIP: prefix.
        Assert.Equal("vFIP: Test", manifest.Category);
        Assert.Contains(manifest.Inputs, i => i.Variable == "AIRSPEED INDICATED" && i.Units == "knots");
        // The BUTTON_ part of BoundTo is dropped, leaving S1 as the key.
        Assert.Equal("AP_MASTER", manifest.FipControls!["S1"]);
        Assert.Contains("setVfipV0", GaugeLibraryStore.GetGaugeHtml(id));

        // Importing the same zip again counts as one update and keeps the same id.
        var again = VfipGaugeImporter.Import(new[] { zip });
        Assert.Equal(1, again.Updated);
        Assert.Equal(id, again.Imported[0].Id);
    }
}
