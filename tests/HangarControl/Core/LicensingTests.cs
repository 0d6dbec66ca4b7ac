/*
 * Tests how TrialManager turns a saved licence record, and the licence server's answer, into a
 * TrialStateKind with a day count. Each test gets a fresh temp home from CoreHome, so the record
 * With writes is the only one that test sees. GetState judges the saved record alone.
 * FromServerAnswer weighs a server answer, and only its Success result grants anything.
 */
using HangarControl.Licensing;
using HangarControl.Licensing.Trial;
using Xunit;

namespace Suite.Tests.HangarControl.Core;

[Collection(CoreHome.Name)]
public class LicensingTests
{
    public LicensingTests() => CoreHome.Create();

    /// <summary>
    /// Saves the record and returns the same manager, so the next state read comes from what was
    /// just saved.
    /// </summary>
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
        // An expiry 2 days and 1 hour ahead reports 3 days, so a part day counts as a whole one.
        var running = With(new() { IsTrial = true, ExpiresAt = DateTime.UtcNow.AddDays(2).AddHours(1) }).GetState(5);
        Assert.Equal(TrialStateKind.Active, running.Kind);
        Assert.Equal(3, running.Days);

        // With no ExpiresAt the trial is measured from StartedAt. Six days ago with a 5-day length
        // is over, with 0 days left.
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
        // A key alone is Licensed. A key whose ExpiresAt has passed is Expired. A record that is
        // neither a trial nor keyed is NotStarted.
        Assert.Equal(TrialStateKind.Licensed, With(new() { LicenseKey = "K-1" }).GetState(5).Kind);
        Assert.Equal(TrialStateKind.Expired, With(new() { LicenseKey = "K-1", ExpiresAt = DateTime.UtcNow.AddDays(-1) }).GetState(5).Kind);
        Assert.Equal(TrialStateKind.NotStarted, With(new() { IsTrial = false }).GetState(5).Kind);
    }

    [Fact]
    public void AHandWrittenRecordAloneStaysRestricted()
    {
        // No answer from the licence server: unreachable, or a record it could not be asked about.
        Assert.Equal(TrialStateKind.NotStarted,
            With(new() { IsTrial = true, ExpiresAt = new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc) }).FromServerAnswer(null, 5).Kind);
        Assert.Equal(TrialStateKind.NotStarted, With(new() { LicenseKey = "ANY" }).FromServerAnswer(null, 5).Kind);
    }

    [Fact]
    public void OnlyTheServersSuccessOpensTheProgramWithTheServersExpiry()
    {
        foreach (var refused in Enum.GetValues<SimpleLicenseClient.ActivationResult>().Where(r => r != SimpleLicenseClient.ActivationResult.Success))
            Assert.Equal(TrialStateKind.NotStarted, With(new() { LicenseKey = "K-1" }).FromServerAnswer(new() { Result = refused }, 5).Kind);

        var expires = DateTime.UtcNow.AddDays(30);
        // The far-future expiry saved locally is replaced by the one in the server's answer, as
        // the saved data read back shows.
        var licence = With(new() { LicenseKey = "K-1", ExpiresAt = new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
        Assert.Equal(TrialStateKind.Licensed,
            licence.FromServerAnswer(new() { Result = SimpleLicenseClient.ActivationResult.Success, ExpiresAt = expires }, 5).Kind);
        Assert.Equal(expires, licence.GetLicenseData()!.ExpiresAt);

        // A trial the server answers for with days only ends that many days from now.
        var trial = With(new() { IsTrial = true, ExpiresAt = new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc) })
            .FromServerAnswer(new() { Result = SimpleLicenseClient.ActivationResult.Success, IsTrial = true, TrialDaysRemaining = 2 }, 5);
        // TrialDaysRemaining of 2 wins over the far-future expiry that was saved.
        Assert.Equal((TrialStateKind.Active, 2), (trial.Kind, trial.Days));
    }

    [Fact]
    public void EulaAcceptanceIsRemembered()
    {
        // HasAccepted is checked on a second instance, so the acceptance is read back from the
        // temp home, not held by one object.
        var store = new EulaAcceptanceStore();
        Assert.False(store.HasAccepted());
        store.SaveAcceptance();
        Assert.True(new EulaAcceptanceStore().HasAccepted());
    }
}
