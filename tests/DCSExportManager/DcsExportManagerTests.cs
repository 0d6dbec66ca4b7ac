/*
 * Runs DCSExportManager's services against throwaway folders and checks what they write. The
 * services covered are LuaGenerator's monitor setup Lua, its Export.lua hook and options.lua edits
 * with their reset, FilePatcher's marked edits of cockpit files with byte-exact backups,
 * ProfileShare's export and import, DisplayGuardService's layout matching, AppSettings and
 * GenerateCheck. The stores find their files through the local app-data variables, which the
 * static AppData field sets once. NewDir reads that field, so the variables are in place before a
 * test builds any store.
 */
using System.Text;
using DCSExportManager.Models;
using DCSExportManager.Services;
using Xunit;

namespace Suite.Tests.DCSExportManager;

[CollectionDefinition("DCSExportManager", DisableParallelization = true)]
public class DcsemCollection { }

[Collection("DCSExportManager")]
public class DcsExportManagerTests
{
    // The stores keep their files under the local app-data folder; point it at a temp folder
    // before any store reads it (XDG_DATA_HOME is what .NET reads for it on Linux).
    private static readonly string AppData = SetAppData();

    /// <summary>
    /// Creates one temp folder and points both variables at it, so every store and the settings
    /// assertion agree on a single root; the path is returned so tests can look inside it.
    /// </summary>
    private static string SetAppData()
    {
        var dir = Directory.CreateTempSubdirectory("dcsem-appdata").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", dir);
        return dir;
    }

    /// <summary>
    /// Reading AppData ensures the static initializer has run, since a type without a static
    /// constructor may defer field initialization until a field is touched; each call then gives a
    /// new empty folder, so tests share no game or install files.
    /// </summary>
    private static string NewDir() { _ = AppData; return Directory.CreateTempSubdirectory("dcsem").FullName; }

    private static ExportEntry Export(string viewport, int x, int y, int w, int h, string hw = "") =>
        new() { DisplayId = viewport, ViewportName = viewport, X = x, Y = y, Width = w, Height = h, MonitorHardwareId = hw };

    /// <summary>
    /// The main view is 1920x1080 with MainViewX unset, which the asserted offsets show as 0.
    /// LEFT_MFCD spans -1920..-1120 and RIGHT_MFCD -1000..-200, both at y 100. The box around all
    /// three runs from -1920 to 1920 across and 0 to 1080 down, giving the 3840x1080 window
    /// asserted below.
    /// </summary>
    private static MasterExportProfile TwoExports() => new()
    {
        ProfileName = "Pit",
        MainViewWidth = 1920, MainViewHeight = 1080,
        AircraftConfigs = { new AircraftExportConfig { AircraftId = "FA-18C", Exports =
        {
            Export("LEFT_MFCD", -1920, 100, 800, 800),
            Export("RIGHT_MFCD", -1000, 100, 800, 800),
        } } },
    };

    private static string Norm(string path) => File.ReadAllText(path).ReplaceLineEndings("\n");

    [Fact]
    public void GenerateWritesViewportsRelativeToTheBoundingBoxAndOneExportLuaHook()
    {
        var games = NewDir();
        Directory.CreateDirectory(Path.Combine(games, "Scripts"));
        var exportLua = Path.Combine(games, "Scripts", "Export.lua");
        File.WriteAllText(exportLua, "-- another tool\n");
        var profile = TwoExports();
        var generator = new LuaGenerator(games);

        // Generating twice checks the hook is added once: the assertion below expects exactly one
        // Export.lua line naming DCSExportManager, next to the other tool's line.
        generator.Generate(profile);
        generator.Generate(profile);

        var setup = Norm(Path.Combine(games, @"Config\MonitorSetup", "Pit.lua"));
        // Offsets are taken from the box's left edge, -1920: Center at 0 becomes 1920, LEFT_MFCD
        // at -1920 becomes 0, RIGHT_MFCD at -1000 becomes 920; y stays 100 because the box top is
        // 0.
        Assert.Contains("Center = {\n    x = 1920,\n    y = 0,\n    width = 1920,\n    height = 1080,", setup);
        Assert.Contains("LEFT_MFCD = {\n  x = 0,\n  y = 100,\n  width = 800,", setup);
        Assert.Contains("RIGHT_MFCD = {\n  x = 920,\n  y = 100,", setup);
        Assert.Contains("UIMainView = Viewports.Center", setup);

        var script = Path.Combine(games, "Scripts", "DCSExportManager_Viewports.lua").Replace("\\", "/");
        var hooks = File.ReadAllLines(exportLua);
        Assert.Contains("-- another tool", hooks);
        Assert.Equal(new[] { $"dofile(\"{script}\") -- DCSExportManager" }, hooks.Where(l => l.Contains("DCSExportManager")));

        // The window the files were written for, which the DCS window pull reads.
        Assert.Equal((-1920, 0, 3840, 1080),
            (profile.GeneratedX, profile.GeneratedY, profile.GeneratedWidth, profile.GeneratedHeight));
    }

    [Fact]
    public void TripleScreensAddSideViewportsWithTheBezelAndPutTheUiWhereAsked()
    {
        var games = NewDir();
        // Side screens sit at 0 and 3840 around the 1920-wide centre at 1920, so the window is
        // 5760 wide; the expected viewDx of ±1.05 equals (1920 + 96) / 1920.
        var profile = new MasterExportProfile
        {
            ProfileName = "Triple", MainViewX = 1920, MainViewWidth = 1920, MainViewHeight = 1080,
            MainViewMode = "Triple", UiViewport = "Left", BezelGap = 96,
            TripleLeft = new MainViewSide { X = 0, Width = 1920, Height = 1080 },
            TripleRight = new MainViewSide { X = 3840, Width = 1920, Height = 1080 },
        };

        new LuaGenerator(games).Generate(profile);

        var setup = Norm(Path.Combine(games, @"Config\MonitorSetup", "Triple.lua"));
        Assert.Contains("Left = {\n    x = 0,\n    y = 0,\n    width = 1920,\n    height = 1080,\n    viewDx = -1.05,", setup);
        Assert.Contains("Right = {\n    x = 3840,", setup);
        Assert.Contains("viewDx = 1.05,", setup);
        Assert.Contains("Center = {\n    x = 1920,", setup);
        Assert.Contains("UIMainView = Viewports.Left", setup);
        Assert.Equal(5760, profile.GeneratedWidth);
    }

    [Fact]
    public void OptionsLuaGetsTheWindowSizeWindowedModeAndTheSetupName()
    {
        var games = NewDir();
        Directory.CreateDirectory(Path.Combine(games, "Config"));
        var options = Path.Combine(games, "Config", "options.lua");
        File.WriteAllText(options, "options = {\n\t[\"graphics\"] = {\n\t\t[\"fullScreen\"] = true,\n\t\t[\"height\"] = 1440,\n" +
                                   "\t\t[\"multiMonitorSetup\"] = \"1camera\",\n\t\t[\"textures\"] = 2,\n\t\t[\"width\"] = 2560,\n\t},\n}\n");
        var profile = TwoExports();

        // Only fullScreen, height, multiMonitorSetup and width change in place, keeping tabs,
        // order and textures; the size is TwoExports' 3840x1080 box and the setup name is the
        // profile name.
        var note = new LuaGenerator(games).PatchDcsOptions(profile, profile.AircraftConfigs[0].Exports);

        Assert.Equal("options = {\n\t[\"graphics\"] = {\n\t\t[\"fullScreen\"] = false,\n\t\t[\"height\"] = 1080,\n" +
                     "\t\t[\"multiMonitorSetup\"] = \"Pit\",\n\t\t[\"textures\"] = 2,\n\t\t[\"width\"] = 3840,\n\t},\n}\n",
                     File.ReadAllText(options));
        Assert.Contains("3840x1080", note);
    }

    [Fact]
    public void ResetPutsBackTheOptionsLuaValuesThatGenerateChanged()
    {
        var games = NewDir();
        Directory.CreateDirectory(Path.Combine(games, "Config"));
        var options = Path.Combine(games, "Config", "options.lua");
        File.WriteAllText(options, "options = {\n\t[\"graphics\"] = {\n\t\t[\"fullScreen\"] = true,\n\t\t[\"height\"] = 1440,\n" +
                                   "\t\t[\"multiMonitorSetup\"] = \"1camera\",\n\t\t[\"textures\"] = 2,\n\t\t[\"width\"] = 2560,\n\t},\n}\n");
        var generator = new LuaGenerator(games);

        generator.Generate(TwoExports());
        // An option the user changes in DCS afterwards stays.
        File.WriteAllText(options, File.ReadAllText(options).Replace("[\"textures\"] = 2", "[\"textures\"] = 1"));
        // The four values Generate replaced come back (true, 1440, 1camera, 2560) while textures
        // keeps the 1 set afterwards, so the reset restores values one by one, not a whole saved
        // copy of the file.
        var log = generator.ResetToDefault();

        Assert.Equal("options = {\n\t[\"graphics\"] = {\n\t\t[\"fullScreen\"] = true,\n\t\t[\"height\"] = 1440,\n" +
                     "\t\t[\"multiMonitorSetup\"] = \"1camera\",\n\t\t[\"textures\"] = 1,\n\t\t[\"width\"] = 2560,\n\t},\n}\n",
                     File.ReadAllText(options));
        Assert.Contains("DCS is now back to default configuration.", log);
    }

    [Fact]
    public void AViewportPatchIsAppliedAndRemovedLeavingTheOriginalBytes()
    {
        var install = NewDir();
        var display = AircraftDatabase.GetAll().First(a => a.Id == "FA-18C").Displays.First(d => d.Id == "IFEI");
        var file = Path.Combine(install, display.PatchFiles[0]);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // CRLF endings and a byte that is not valid UTF-8 (0xE9) must both survive.
        var original = Encoding.Latin1.GetBytes("dofile(\"x.lua\")\r\n-- caf\u00e9\r\nreturn ind\r\n");
        File.WriteAllBytes(file, original);

        // Apply adds a block tagged F18_IFEI between START and END markers just before the return
        // ind line, using the file's CRLF endings and leaving the 0xE9 byte as it was.
        FilePatcher.Apply(install, display);

        var patched = Encoding.Latin1.GetString(File.ReadAllBytes(file));
        Assert.EndsWith("try_find_assigned_viewport(\"F18_IFEI\")\r\n-- [DCSExportManager:PATCH END]\r\nreturn ind\r\n", patched);
        Assert.StartsWith("dofile(\"x.lua\")\r\n-- caf\u00e9\r\n-- [DCSExportManager:PATCH START] F18_IFEI\r\n", patched);
        Assert.Equal(PatchState.Applied, FilePatcher.GetState(install, display));
        Assert.True(FilePatcher.HasAnyRecords());
        // The backup is found by the name IFEI_init.lua anywhere under BackupFolder, on a path
        // holding this install folder's name, and must equal the original bytes.
        Assert.Equal(original, File.ReadAllBytes(Directory.GetFiles(FilePatcher.BackupFolder, "IFEI_init.lua", SearchOption.AllDirectories)
            .Single(f => f.Contains(Path.GetFileName(install)))));

        // A DCS update puts the stock file back: the edit reads as wiped.
        File.WriteAllBytes(file, original);
        // The record remains while the markers are gone, so the state reads Wiped rather than
        // NotApplied.
        Assert.Equal(PatchState.Wiped, FilePatcher.GetState(install, display));
        Assert.Single(FilePatcher.GetWiped(install));

        FilePatcher.Apply(install, display);
        FilePatcher.Remove(install, display);
        Assert.Equal(original, File.ReadAllBytes(file));
        Assert.Equal(PatchState.NotApplied, FilePatcher.GetState(install, display));
    }

    [Fact]
    public void ADisplaySharingAFileWithAnAppliedOneReadsAsNotApplied()
    {
        var install = NewDir();
        Directory.CreateDirectory(Path.Combine(install, "Mods", "aircraft", "X", "Cockpit"));
        File.WriteAllText(Path.Combine(install, "Mods", "aircraft", "X", "Cockpit", "init.lua"), "return ind\n");
        var first = new ExportableDisplay { DisplayName = "A", ViewportName = "X_A", PatchFiles = { "Mods/aircraft/X/Cockpit/init.lua" } };
        var second = new ExportableDisplay { DisplayName = "B", ViewportName = "X_B", PatchFiles = { "Mods/aircraft/X/Cockpit/init.lua" } };

        // Both displays patch the same init.lua, yet state is kept per display, so B reads
        // NotApplied though the file is patched.
        FilePatcher.Apply(install, first);

        Assert.Equal(PatchState.Applied, FilePatcher.GetState(install, first));
        Assert.Equal(PatchState.NotApplied, FilePatcher.GetState(install, second));
    }

    [Fact]
    public void ASharedProfileCarriesItsCustomViewportAndDropsWhatCannotArrive()
    {
        var file = Path.Combine(NewDir(), "pit.dcsem.json");
        var custom = new CustomViewport { AircraftId = "OTHER", DisplayName = "Fuel", ViewportName = "MY_FUEL", DefaultWidth = 300, DefaultHeight = 200 };
        CustomViewportStore.SaveAll(new List<CustomViewport> { custom });
        var profile = new MasterExportProfile
        {
            ProfileName = "Shared", IsActive = true, GeneratedWidth = 3840,
            AircraftConfigs = { new AircraftExportConfig { AircraftId = "OTHER", Exports =
            {
                new ExportEntry { DisplayId = custom.DisplayId, ViewportName = "MY_FUEL", Width = 300, Height = 200, MonitorHardwareId = "HW-THERE" },
                Export("NOT A NAME", 0, 0, 10, 10),
            } } },
        };

        // The profile is exported with the custom viewport it uses, then the store is emptied as
        // on a receiving machine. Read checks the file against that machine's one live monitor,
        // HW-HERE. CommitCustomViewports is what puts the carried viewport into the store.
        ProfileShare.Export(profile, file);
        CustomViewportStore.SaveAll(new List<CustomViewport>());   // the receiver has none
        var result = ProfileShare.Read(file, new List<LiveMonitor> { new() { HardwareId = "HW-HERE" } });
        ProfileShare.CommitCustomViewports(result);

        var p = result.Profile;
        Assert.Equal("Shared", p.ProfileName);
        // Machine-specific state does not travel: IsActive comes back false and GeneratedWidth 0.
        Assert.False(p.IsActive);
        Assert.Equal(0, p.GeneratedWidth);
        // 'NOT A NAME' is dropped as an invalid viewport name; MY_FUEL, on HW-THERE which the
        // receiver lacks, is kept with its hardware id cleared and counted as on an unknown
        // monitor.
        Assert.Equal(1, result.ExportsDropped);
        Assert.Equal(1, result.ExportsOnUnknownMonitors);
        var entry = Assert.Single(p.AircraftConfigs.Single(a => a.AircraftId == "OTHER").Exports);
        Assert.Equal("", entry.MonitorHardwareId);
        var arrived = Assert.Single(CustomViewportStore.LoadAll());
        Assert.Equal((entry.DisplayId, "Fuel", 300), (arrived.DisplayId, arrived.DisplayName, arrived.DefaultWidth));
        Assert.Throws<InvalidDataException>(() => ProfileShare.Read(file + ".missing", new List<LiveMonitor>()));
    }

    [Fact]
    public void ExportsOfAConfigWithABlankAircraftIdAreNotCounted()
    {
        var file = Path.Combine(NewDir(), "blank.dcsem.json");
        var profile = TwoExports();
        profile.AircraftConfigs.Add(new AircraftExportConfig { AircraftId = " ", Exports = { Export("LEFT_MFCD", 0, 0, 10, 10, "HW-THERE") } });
        ProfileShare.Export(profile, file);

        var result = ProfileShare.Read(file, new List<LiveMonitor>());

        // With no live monitors, the two FA-18C exports with empty hardware ids count as unknown;
        // the whitespace-id config is left out, its export neither counted nor kept.
        Assert.Equal(2, result.ExportsOnUnknownMonitors);
        Assert.Equal(2, result.Profile.AircraftConfigs.Sum(a => a.Exports.Count));
    }

    [Fact]
    public void TheLayoutMatchPairsByHardwareIdThenGdiNameAndNamesMissingAndExtra()
    {
        var layout = new MonitorLayout { Monitors =
        {
            new MonitorEntry { HardwareId = "HW-A", DeviceName = @"\\.\DISPLAY1" },
            new MonitorEntry { HardwareId = "HW-B", DeviceName = @"\\.\DISPLAY2" },
            new MonitorEntry { DeviceName = @"\\.\DISPLAY3" },
        } };
        var a = new LiveDisplay { HardwareId = "hw-a", GdiName = @"\\.\DISPLAY2" };
        var c = new LiveDisplay { HardwareId = "HW-C", GdiName = @"\\.\DISPLAY3" };
        var d = new LiveDisplay { HardwareId = "HW-D", GdiName = @"\\.\DISPLAY4" };

        // Live displays are passed out of order. HW-A pairs with a by hardware id despite the case
        // and a's GDI name DISPLAY2. The entry without a hardware id pairs with c by DISPLAY3.
        // HW-B stays missing though a carries its GDI name, and d is extra.
        var match = DisplayGuardService.Match(layout, new List<LiveDisplay> { d, c, a });

        Assert.Equal(new[] { (layout.Monitors[0], a), (layout.Monitors[2], c) }, match.Pairs);
        Assert.Equal(new[] { layout.Monitors[1] }, match.Missing);
        Assert.Equal(new[] { d }, match.Extra);
    }

    [Fact]
    public void SettingsRoundTripThroughSettingsJson()
    {
        _ = AppData;
        var s = AppSettings.Load();
        s.CloseToTray = true;
        s.KeepPullingDcsWindow = true;
        s.DcsInstallPath = @"D:\DCS World";
        s.LockedProfileName = "Desk";
        s.Save();

        var back = AppSettings.Load();
        // StartMinimized was never set and must still read false; the file lands in a
        // DCSExportManager folder under AppData.
        Assert.Equal((true, true, @"D:\DCS World", "Desk", false),
            (back.CloseToTray, back.KeepPullingDcsWindow, back.DcsInstallPath, back.LockedProfileName, back.StartMinimized));
        Assert.True(File.Exists(Path.Combine(AppData, "DCSExportManager", "settings.json")));
    }

    [Fact]
    public void AnInvalidViewportNameIsReportedBeforeGenerateAndLeftOutOfTheLua()
    {
        var games = NewDir();
        var profile = TwoExports();
        profile.AircraftConfigs[0].Exports.Add(Export("2ND DDI", 0, 0, 100, 100));
        var generator = new LuaGenerator(games);

        // '2ND DDI' starts with a digit and holds a space, so the check reports it and Generate
        // leaves it out of Pit.lua; the keyword end is refused as a name too.
        var check = GenerateCheck.Run(profile, new List<LiveMonitor>(), AircraftDatabase.GetAll(), generator, "");
        generator.Generate(profile);

        Assert.Contains(check.Errors, e => e.Contains("'2ND DDI', which isn't a valid Lua name"));
        Assert.DoesNotContain("2ND DDI =", Norm(Path.Combine(games, @"Config\MonitorSetup", "Pit.lua")));
        Assert.False(LuaGenerator.IsValidViewportName("end"));
    }
}
