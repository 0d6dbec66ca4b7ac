using HangarControl.Licensing.Trial;
using Xunit;

namespace Suite.Tests.HangarControl.Core;

[Collection(CoreHome.Name)]
public class LicensingTests
{
    public LicensingTests() => CoreHome.Create();

    private static TrialManager With(TrialManager.LicenseData data)
    {
        var m = new TrialManager();
        m.SaveLicenseData(data);
        return m;
    }

    [Fact]
    public void NothingGrantedIsNotStarted()
    {
        var state = new TrialManager().GetState(5);
        Assert.Equal(TrialStateKind.NotStarted, state.Kind);
        Assert.Null(new TrialManager().GetLicenseData());
    }

    [Fact]
    public void ATrialRunsUntilItsEndAndStaysOverAfterwards()
    {
        var running = With(new() { IsTrial = true, ExpiresAt = DateTime.UtcNow.AddDays(2).AddHours(1) }).GetState(5);
        Assert.Equal(TrialStateKind.Active, running.Kind);
        Assert.Equal(3, running.Days);

        var m = With(new() { IsTrial = true, StartedAt = DateTime.UtcNow.AddDays(-6) });
        Assert.Equal(TrialStateKind.Expired, m.GetState(5).Kind);
        Assert.Equal(0, m.GetState(5).Days);
        // A longer trial length asked for later does not reopen a trial the server ended.
        Assert.Equal(TrialStateKind.Expired,
            With(new() { IsTrial = true, ExpiresAt = DateTime.UtcNow.AddMinutes(-1), StartedAt = DateTime.UtcNow.AddDays(-5) }).GetState(30).Kind);
    }

    [Fact]
    public void OnlyAGrantedLicenceIsLicensed()
    {
        Assert.Equal(TrialStateKind.Licensed, With(new() { LicenseKey = "K-1" }).GetState(5).Kind);
        Assert.Equal(TrialStateKind.Expired, With(new() { LicenseKey = "K-1", ExpiresAt = DateTime.UtcNow.AddDays(-1) }).GetState(5).Kind);
        Assert.Equal(TrialStateKind.NotStarted, With(new() { IsTrial = false }).GetState(5).Kind);
    }

    [Fact]
    public void EulaAcceptanceIsRemembered()
    {
        var store = new EulaAcceptanceStore();
        Assert.False(store.HasAccepted());
        store.SaveAcceptance();
        Assert.True(new EulaAcceptanceStore().HasAccepted());
    }
}
