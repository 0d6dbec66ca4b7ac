/*
 * Exercises the mods hangar services through the shared ModsHangarServiceProvider, using a
 * repository, target and backup folder under a fresh home. Enabling a container links or copies
 * its items into the target and records which container owns each file in the active state.
 * Disabling removes the items and puts back whatever was underneath. Other tests cover conflicts
 * between containers, empty path overrides, dependency order with a cycle, the game adapters'
 * dependency files, store renames, and validation of bad sources.
 */
using HangarControl.Models.ModsHangar;
using HangarControl.Services.ModsHangar;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Hangars;

[Collection(CoreHome.Name)]
public class ModsHangarTests
{
    private readonly string _home = CoreHome.Create();
    /// <summary>
    /// Instance is shared, and every test reaches the store, state store and services through it.
    /// </summary>
    private readonly ModsHangarServiceProvider _mh = ModsHangarServiceProvider.Instance;

    /// <summary>
    /// Makes the three profile folders under _home and saves a hangar holding that single profile.
    /// </summary>
    private (Hangar hangar, Profile profile) NewHangar(string gameKey = "generic")
    {
        string Dir(string name) => Directory.CreateDirectory(Path.Combine(_home, name)).FullName;
        var hangar = new Hangar { Name = "Test Hangar", GameKey = gameKey };
        var profile = new Profile
        {
            HangarId = hangar.Id, Name = "Main",
            Paths = new ProfilePaths { Repository = Dir("repo"), Target = Dir("target"), Backup = Dir("backup") }
        };
        hangar.Profiles.Add(profile);
        _mh.Store.SaveHangar(hangar);
        return (hangar, profile);
    }

    private Container NewContainer(Hangar hangar, Profile profile, string name, params ContainerItem[] items)
    {
        var container = new Container { Name = name };
        foreach (var item in items) container.Items.Add(item);
        _mh.Store.SaveContainer(hangar, profile, container);
        return container;
    }

    /// <summary>
    /// Sources are relative to the repository. BackupBeforeDeploy is off, so any backup seen in a
    /// test comes from a file already in the target.
    /// </summary>
    private static ContainerItem Item(string repoRelative, ItemType type, OperationType op) => new()
    {
        Source = new ItemSource { Path = repoRelative, IsRelativeToRepository = true },
        Type = type, Operation = op, BackupBeforeDeploy = false
    };

    private static string Write(string path, string text)
    {
        // Creates missing parent folders first, then returns the path it wrote.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task EnablingLinksAFolderAndCopiesAFileOverAForeignOneThatDisablingPutsBack()
    {
        var (hangar, profile) = NewHangar();
        var repo = profile.Paths.Repository;
        var target = profile.Paths.Target;
        Write(Path.Combine(repo, "Livery", "texture.txt"), "paint");
        Write(Path.Combine(repo, "settings.cfg"), "mod settings");
        Write(Path.Combine(target, "settings.cfg"), "original settings");
        var container = NewContainer(hangar, profile, "Pack",
            Item("Livery", ItemType.Folder, OperationType.Link),
            Item("settings.cfg", ItemType.File, OperationType.Copy));

        var deploy = _mh.CreateDeployService(hangar.Id);
        // SkipConflicts doesn't block either item here, because the target's own settings.cfg
        // belongs to no container.
        var enabled = await deploy.EnableContainerAsync(hangar.Id, profile.Id, container.Id, ConflictResolution.SkipConflicts);

        Assert.Equal(2, enabled.ItemsProcessed);
        Assert.Equal("paint", File.ReadAllText(Path.Combine(target, "Livery", "texture.txt")));
        // Livery is deployed as a reparse point into the repository, so texture.txt is read
        // through the link.
        Assert.True(Win32LinkHelper.IsReparsePoint(Path.Combine(target, "Livery")));
        Assert.Equal("mod settings", File.ReadAllText(Path.Combine(target, "settings.cfg")));
        var state = _mh.ActiveStateStore.Load(hangar.Id);
        Assert.Equal(new[] { container.Id }, state.EnabledContainers);
        // settings.cfg already existed in the target, so the state records a backup for it even
        // though BackupBeforeDeploy is false.
        Assert.True(state.Files["settings.cfg"].HasBackup);

        await deploy.DisableContainerAsync(hangar.Id, profile.Id, container.Id);

        // Disabling removes the link but not the repository folder it pointed to (453), and
        // restores the original settings.cfg.
        Assert.False(Directory.Exists(Path.Combine(target, "Livery")));
        Assert.Equal("paint", File.ReadAllText(Path.Combine(repo, "Livery", "texture.txt")));
        Assert.Equal("original settings", File.ReadAllText(Path.Combine(target, "settings.cfg")));
        // After disabling, the state holds no file entries.
        Assert.Empty(_mh.ActiveStateStore.Load(hangar.Id).Files);
    }

    [Fact]
    public async Task OverwritingAnotherContainersFileKeepsItUnderneathUntilTheCoverGoes()
    {
        var (hangar, profile) = NewHangar();
        Write(Path.Combine(profile.Paths.Repository, "a", "panel.cfg"), "from A");
        Write(Path.Combine(profile.Paths.Repository, "b", "panel.cfg"), "from B");
        var a = NewContainer(hangar, profile, "A", Item("a/panel.cfg", ItemType.File, OperationType.Copy));
        var b = NewContainer(hangar, profile, "B", Item("b/panel.cfg", ItemType.File, OperationType.Copy));
        // Both containers target panel.cfg, so they collide. A is marked ExcludedFromActivation
        // and both are saved again.
        a.Items[0].Target.RelativePath = b.Items[0].Target.RelativePath = "panel.cfg";
        a.ExcludedFromActivation = true;
        _mh.Store.SaveContainer(hangar, profile, a);
        _mh.Store.SaveContainer(hangar, profile, b);
        var deploy = _mh.CreateDeployService(hangar.Id);
        var panel = Path.Combine(profile.Paths.Target, "panel.cfg");

        // A is enabled directly even though it is excluded from activation.
        await deploy.EnableContainerAsync(hangar.Id, profile.Id, a.Id, ConflictResolution.SkipConflicts);
        // B's only item clashes with A's file, so with SkipConflicts it is skipped and A's content
        // stays.
        var skipped = await deploy.EnableContainerAsync(hangar.Id, profile.Id, b.Id, ConflictResolution.SkipConflicts);
        Assert.Equal(1, skipped.ItemsSkipped);
        Assert.Equal("from A", File.ReadAllText(panel));

        // The conflict analysis for B names A as the owner of the clashing file.
        var analysis = new ConflictDetectionService(_mh.ActiveStateStore, _mh.FilePlanService, _mh.Store)
            .AnalyzeContainer(hangar.Id, profile.Id, b.Id, _mh.GetAdapterForHangar(hangar));
        Assert.True(analysis.HasConflicts);
        Assert.Equal("A", analysis.Conflicts.Single().ContainerName);

        // Overwrite puts B's file on top, and the state then lists both A and B as owners.
        await deploy.EnableContainerAsync(hangar.Id, profile.Id, b.Id, ConflictResolution.Overwrite);
        Assert.Equal("from B", File.ReadAllText(panel));
        Assert.Equal(new[] { a.Id, b.Id }.OrderBy(x => x), _mh.ActiveStateStore.Load(hangar.Id).AllOwnerIds().OrderBy(x => x));

        // Disabling B brings A's copy back and gives ownership of panel.cfg back to A.
        await deploy.DisableContainerAsync(hangar.Id, profile.Id, b.Id);
        Assert.Equal("from A", File.ReadAllText(panel));
        Assert.Equal(a.Id, _mh.ActiveStateStore.Load(hangar.Id).Files["panel.cfg"].OwnerContainerId);
        // Disabling B leaves A's ExcludedFromActivation flag unchanged.
        Assert.True(_mh.Store.FindContainerById(hangar.Id, profile.Id, a.Id)!.ExcludedFromActivation);
    }

    [Fact]
    public async Task AContainerMadeAfterAnEnableStillOwnsItsFilesForTheNextEnable()
    {
        var (hangar, profile) = NewHangar();
        Write(Path.Combine(profile.Paths.Repository, "a.cfg"), "A");
        Write(Path.Combine(profile.Paths.Repository, "b", "panel.cfg"), "from B");
        Write(Path.Combine(profile.Paths.Repository, "c", "panel.cfg"), "from C");
        var a = NewContainer(hangar, profile, "A", Item("a.cfg", ItemType.File, OperationType.Copy));
        var c = NewContainer(hangar, profile, "C", Item("c/panel.cfg", ItemType.File, OperationType.Copy));
        c.Items[0].Target.RelativePath = "panel.cfg";
        _mh.Store.SaveContainer(hangar, profile, c);
        // The deploy service is created before B exists. B is added after A is enabled and must
        // still be found when it is enabled.
        var deploy = _mh.CreateDeployService(hangar.Id);
        await deploy.EnableContainerAsync(hangar.Id, profile.Id, a.Id, ConflictResolution.SkipConflicts);

        var b = NewContainer(hangar, profile, "B", Item("b/panel.cfg", ItemType.File, OperationType.Copy));
        b.Items[0].Target.RelativePath = "panel.cfg";
        _mh.Store.SaveContainer(hangar, profile, b);
        await deploy.EnableContainerAsync(hangar.Id, profile.Id, b.Id, ConflictResolution.SkipConflicts);
        // C was saved earlier than B, but B enabled first and took panel.cfg, so C's item is
        // skipped and B stays the owner.
        var skipped = await deploy.EnableContainerAsync(hangar.Id, profile.Id, c.Id, ConflictResolution.SkipConflicts);

        Assert.Equal(1, skipped.ItemsSkipped);
        Assert.Equal("from B", File.ReadAllText(Path.Combine(profile.Paths.Target, "panel.cfg")));
        Assert.Equal(b.Id, _mh.ActiveStateStore.Load(hangar.Id).Files["panel.cfg"].OwnerContainerId);
    }

    [Fact]
    public async Task AnEmptyTargetOverrideDeploysToAndRemovesFromTheProfileTarget()
    {
        var (hangar, profile) = NewHangar();
        Write(Path.Combine(profile.Paths.Repository, "mod.cfg"), "mod");
        var container = NewContainer(hangar, profile, "Pack", Item("mod.cfg", ItemType.File, OperationType.Copy));
        // Empty override strings fall back to the profile's own repository and target on both
        // enable and disable.
        container.Overrides.Repository = container.Overrides.Target = "";
        _mh.Store.SaveContainer(hangar, profile, container);
        var deploy = _mh.CreateDeployService(hangar.Id);
        var deployed = Path.Combine(profile.Paths.Target, "mod.cfg");

        var enabled = await deploy.EnableContainerAsync(hangar.Id, profile.Id, container.Id, ConflictResolution.SkipConflicts);
        Assert.Equal(1, enabled.ItemsProcessed);
        Assert.Equal("mod", File.ReadAllText(deployed));

        await deploy.DisableContainerAsync(hangar.Id, profile.Id, container.Id);
        Assert.False(File.Exists(deployed));
    }

    [Fact]
    public void DependenciesComeFirstAndACycleEnds()
    {
        var runtime = new Container { Name = "Runtime" };
        var lib = new Container { Name = "Lib", DependsOn = { runtime.Id } };
        var aircraft = new Container { Name = "Aircraft", DependsOn = { lib.Id, runtime.Id } };
        // This closes a loop: Runtime depends on Aircraft, which depends on Lib and Runtime.
        runtime.DependsOn.Add(aircraft.Id);

        // Dependencies come before dependents. Runtime is first, Lib needs Runtime so it comes
        // next, and Aircraft comes last. The back edge to Aircraft stops the walk instead of
        // looping.
        var order = ContainerDependencyResolver.ResolveEnableOrder(aircraft, new[] { aircraft, lib, runtime });

        Assert.Equal(new[] { "Runtime", "Lib", "Aircraft" }, order.Select(c => c.Name));
    }

    [Fact]
    public void GameAdaptersReadTheirDependencyFiles()
    {
        var msfs = Write(Path.Combine(_home, "msfs", "manifest.json"),
            """{ "title": "Jet", "dependencies": [ { "name": "fs-base-lib", "package_version": "1.2.0" } ] }""");
        // The X-Plane file mixes a comment line and a blank line with two names, and only the two
        // names are expected back.
        var xp = Write(Path.Combine(_home, "xp", "Dependencies.txt"), "# needs\nSASL\n\nXPLM-Extras\n");
        // For DCS the expected ids are the declared plugin name and common_mod_lib, but not math.
        var dcs = Write(Path.Combine(_home, "dcs", "entry.lua"), "declare_plugin(\"F-4E by Team\", {})\nrequire('common_mod_lib')\nrequire('math')");

        var m = new MsfsAdapter().GetDependencies(Path.GetDirectoryName(msfs)!).Single();
        Assert.Equal(("fs-base-lib", "1.2.0"), (m.Id, m.Version));
        Assert.Equal(new[] { "SASL", "XPLM-Extras" }, new XPlaneAdapter().GetDependencies(Path.GetDirectoryName(xp)!).Select(d => d.Id));
        Assert.Equal(new[] { "F-4E by Team", "common_mod_lib" }, new DcsAdapter().GetDependencies(Path.GetDirectoryName(dcs)!).Select(d => d.Id));
        // A folder that doesn't exist gives no dependencies rather than an error.
        Assert.Empty(new MsfsAdapter().GetDependencies(Path.Combine(_home, "nowhere")));
    }

    [Fact]
    public void StoreRoundTripsAndFollowsRenames()
    {
        var (hangar, profile) = NewHangar("msfs");
        var container = NewContainer(hangar, profile, "Scenery", Item("Airport", ItemType.Folder, OperationType.Auto));
        container.Name = "Scenery EU";
        container.Tags.Add("eu");
        _mh.Store.SaveContainer(hangar, profile, container);
        hangar.Name = "Renamed";
        _mh.Store.SaveHangar(hangar);
        // A broken container.json is written under the hangar's new name. Loading must skip it, as
        // the Single on 579 shows.
        Write(Path.Combine(Root, "Hangars", "Renamed", "Profiles", "Main", "Containers", "Damaged", "container.json"), "{");

        var loaded = _mh.Store.LoadAllHangars().Single();
        Assert.Equal(("Renamed", "msfs"), (loaded.Name, loaded.GameKey));
        var again = _mh.Store.LoadContainers(loaded, loaded.Profiles.Single()).Single();
        Assert.Equal("Scenery EU", again.Name);
        Assert.Equal("Airport", again.Items.Single().Source.Path);
        Assert.Equal(new[] { "eu" }, again.Tags);
        // Only one hangar folder remains after the rename.
        Assert.Single(Directory.GetDirectories(Path.Combine(Root, "Hangars")));
    }

    /// <summary>
    /// Root is read on each use, so it follows the current home.
    /// </summary>
    private static string Root => global::HangarControl.Services.StoragePaths.ModsHangarRootPath();

    [Fact]
    public void ValidationNamesAMissingSourceAndAPathLeavingTheRepository()
    {
        var (hangar, profile) = NewHangar();
        var container = new Container { Name = "Broken" };
        container.Items.Add(Item("gone", ItemType.Folder, OperationType.Auto));
        var adapter = _mh.GetAdapterForHangar(hangar);

        // A missing source gives exactly one issue, SOURCE_NOT_FOUND, with Error severity.
        var issue = _mh.ValidatorService.ValidateContainer(container, profile, adapter).Single();
        Assert.Equal(("SOURCE_NOT_FOUND", IssueSeverity.Error), (issue.Code, issue.Severity));

        container.Items[0].Source.Path = Path.Combine("..", "outside");
        // The outside folder is created so the path exists. The plan's issue is then the path
        // leaving the repository, not a missing source.
        Directory.CreateDirectory(Path.Combine(_home, "outside"));
        Assert.Contains(_mh.FilePlanService.BuildPlan(container, profile, adapter).Issues, i => i.Code == "PATH_TRAVERSAL");
    }
}
