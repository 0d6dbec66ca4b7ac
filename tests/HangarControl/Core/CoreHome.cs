using Xunit;

namespace Suite.Tests.HangarControl.Core;

/// <summary>
/// The core stores find their files through the user's folders; each test gets a fresh temp home
/// and the environment variables .NET reads for those folders point into it. The collection runs
/// on its own, so no other test changes these variables meanwhile.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CoreHome
{
    public const string Name = "Core storage";

    public static string Create(string? home = null)
    {
        home ??= Directory.CreateTempSubdirectory("hc-core").FullName;
        foreach (var (name, sub) in new[]
                 {
                     ("HOME", ""), ("USERPROFILE", ""), ("XDG_CONFIG_HOME", ".config"), ("APPDATA", ".config"),
                     ("XDG_DATA_HOME", ".local/share"), ("LOCALAPPDATA", ".local/share"), ("XDG_DOCUMENTS_DIR", ""),
                 })
            // .NET reports a user folder only when it exists.
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(home, sub)).FullName);
        return home;
    }
}
