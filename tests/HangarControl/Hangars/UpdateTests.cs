/*
 * Checks the update service against a local stub feed. A newer version is offered with its
 * changelog, and its package downloads byte for byte with progress ending at 100. A changed
 * checksum makes the download return null. An older version gives no update and no error, while a
 * closed server gives no update but an error message.
 */
using HangarControl.Services;
using HangarControl.Services.Updates;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Hangars;

[Collection(CoreHome.Name)]
public class UpdateTests
{
    private readonly string _home = CoreHome.Create();

    /// <summary>
    /// The service reads the feed URL from the saved UI settings, so each test writes the stub's
    /// URL there before checking.
    /// </summary>
    private static void PointAt(Stubs.UpdateServer server)
    {
        var store = new SettingsStore();
        var ui = store.LoadUiSettings();
        ui.UpdateFeedUrl = server.FeedUrl;
        store.SaveUiSettings(ui);
    }

    [Fact]
    public async Task ANewerVersionIsOfferedAndItsPackageDownloadsIntact()
    {
        var package = Path.Combine(_home, "HangarControl-99.1.0.msi");
        // 300,000 bytes of i mod 256 make the download long enough to report progress more than
        // once.
        File.WriteAllBytes(package, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        using var server = new Stubs.UpdateServer(package, "99.1.0", "Faster");
        PointAt(server);

        var result = await UpdateService.CheckForUpdatesAsync();

        // The error message is passed as the assertion's message, so a failed check shows why.
        Assert.True(result.UpdateAvailable, result.ErrorMessage);
        Assert.Equal(("99.1.0", "Faster"), (result.LatestUpdate!.LatestVersion, result.LatestUpdate.Changelog));
        var percents = new List<int>();
        var file = await UpdateService.DownloadUpdateAsync(result.LatestUpdate, new SyncProgress(percents));
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(file!));
        Assert.Equal(100, percents.Last());

        // After the checksum is replaced, the download of the same package is expected to give
        // null rather than a file path.
        result.LatestUpdate.Checksum = new string('0', 64);
        Assert.Null(await UpdateService.DownloadUpdateAsync(result.LatestUpdate));
    }

    [Fact]
    public async Task AnOlderVersionOrNoServerIsNoUpdate()
    {
        var package = Path.Combine(_home, "old.msi");
        File.WriteAllText(package, "old");
        using (var server = new Stubs.UpdateServer(package, "0.0.1"))
        {
            PointAt(server);
            var result = await UpdateService.CheckForUpdatesAsync();
            // Version 0.0.1 is older than the running build, so there is no update and no error.
            Assert.False(result.UpdateAvailable);
            Assert.Null(result.ErrorMessage);
        }

        // The server is disposed by now, so the check fails to connect and reports an error
        // message rather than throwing.
        var closed = await UpdateService.CheckForUpdatesAsync();
        Assert.False(closed.UpdateAvailable);
        Assert.NotNull(closed.ErrorMessage);
    }

    /// <summary>
    /// Adds each value on the calling thread. Progress&lt;T&gt; would post through the
    /// synchronization context and might record values after the download returns.
    /// </summary>
    private sealed class SyncProgress(List<int> into) : IProgress<int>
    {
        public void Report(int value) => into.Add(value);
    }
}
