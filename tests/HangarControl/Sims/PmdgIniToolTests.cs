/*
 * Creates two PMDG options files under the MSFS package path in LocalApplicationData, runs
 * ApplySdkBroadcast once, and checks which files it found, changed and skipped.
 */
using HangarControl.Services.Pmdg;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Sims;

[Collection(CoreHome.Name)]
public class PmdgIniToolTests
{
    [Fact]
    public void SdkBroadcastIsTurnedOnWhereItIsOffAndLeftWhereItIsOn()
    {
        CoreHome.Create();
        var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalState", "Packages");
        // Creates <aircraft>\work, writes the ini file there, and returns its full path.
        string Options(string aircraft, string file, string text)
        {
            var work = Directory.CreateDirectory(Path.Combine(packages, aircraft, "work")).FullName;
            File.WriteAllText(Path.Combine(work, file), text);
            return Path.Combine(work, file);
        }
        var off = Options("pmdg-aircraft-738", "737-800_Options.ini", "[GENERAL]\r\nUnits=0\r\n");
        // This file already has the [SDK] section with every key set to 1.
        const string onText = "[SDK]\r\nEnableDataBroadcast=1\r\nEnableCDUBroadcast.0=1\r\nEnableCDUBroadcast.1=1\r\nEnableCDUBroadcast.2=1\r\n";
        var on = Options("pmdg-aircraft-77w", "777-300ER_Options.ini", onText);

        var result = PmdgIniTool.ApplySdkBroadcast();

        Assert.Equal(2, result.FoundIniFiles.Count);
        Assert.Equal(off, Assert.Single(result.UpdatedIniFiles));
        Assert.Equal(on, Assert.Single(result.SkippedIniFiles));
        Assert.Empty(result.Errors);
        // The unchanged lines are followed by a blank line and a new [SDK] section with data
        // broadcast and CDU broadcast 0 and 1.
        Assert.Equal(new[] { "[GENERAL]", "Units=0", "", "[SDK]", "EnableDataBroadcast=1", "EnableCDUBroadcast.0=1", "EnableCDUBroadcast.1=1" },
            File.ReadAllLines(off));
        // The skipped file must stay unchanged to the byte.
        Assert.Equal(onText, File.ReadAllText(on));
    }
}
