/*
 * Checks licence decisions that need no network. OfflinePolicy turns a token verification result,
 * the clock and the build date into a state and a reason. The token verifier must accept only
 * tokens signed by a known key for this device, and the monotonic clock must report a clock set
 * back. Licence keys have a fixed shape. LicenseManager must refuse legend creation without a
 * licence and honour a pending Autodesk activation only within its time window. UpdatePolicy picks
 * the update notice. Every date is measured from one fixed instant, so the results are the same on
 * each run.
 */
using TelleNor.Licensing;
using TelleNor.Licensing.Activation;
using TelleNor.Licensing.Policy;
using TelleNor.Licensing.Storage;
using TelleNor.Licensing.Tokens;
using TelleNor.Licensing.Updates;

namespace TelleNor.Tests.Licensing;

public class OfflineLicenceTests
{
    /// <summary>
    /// Fixed at 2026-06-01 12:00 UTC, so expiry offsets in days give the same states on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Wraps the claims and the failure in a TokenVerification. The build date defaults to
    /// 2026-01-01, which is after the perpetual UpdatesUntil used below, and the policy options
    /// stay at their defaults.
    /// </summary>
    private static LicenseStatus Evaluate(TokenClaims claims, DateTimeOffset? now = null, bool clockBack = false,
        TokenFailure failure = TokenFailure.None, DateTimeOffset? build = null)
        => OfflinePolicy.Evaluate(new TokenVerification(failure, claims), now ?? Now, clockBack,
            build ?? new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new OfflinePolicyOptions());

    /// <summary>
    /// IssuedAt is always 20 days before Now, and ExpiresAt is Now plus the given days, which may
    /// be negative.
    /// </summary>
    private static TokenClaims Claims(string plan, int expiresInDays) =>
        new() { Plan = plan, Subject = "lic", ExpiresAt = Now.AddDays(expiresInDays), IssuedAt = Now.AddDays(-20) };

    [Fact]
    public void LeaseStatesFollowTheExpiry()
    {
        // With default options, 10 days left is Valid but 1 day left is RenewSoon, so the
        // renew-soon window covers at least 1 day and less than 10.
        Assert.Equal(LicenseState.Valid, Evaluate(Claims("subscription", 10)).State);
        Assert.Equal(LicenseState.RenewSoon, Evaluate(Claims("subscription", 1)).State);
        // Two days past expiry is still Grace: legends may be created and the manager asks for
        // renewal. Eight days past is Blocked until the network is reached, so the grace period
        // ends between those two values.
        var grace = Evaluate(Claims("subscription", -2), failure: TokenFailure.Expired);
        Assert.Equal(LicenseState.Grace, grace.State);
        Assert.True(grace.AllowsCreateLegend && LicenseManager.ShouldRenew(grace));
        var blocked = Evaluate(Claims("subscription", -8), failure: TokenFailure.Expired);
        Assert.Equal((LicenseState.Blocked, LimitReason.NetworkRequired), (blocked.State, blocked.Reason));
        Assert.False(blocked.AllowsCreateLegend);
    }

    [Fact]
    public void PlanRulesLimitLapsedAndUncoveredLicences()
    {
        // The token itself is valid for 10 more days, but PaidUntil was yesterday, so the lapsed
        // payment wins and gives Limited.
        var lapsed = Claims("subscription", 10);
        lapsed.PaidUntil = Now.AddDays(-1);
        var status = Evaluate(lapsed);
        Assert.Equal((LicenseState.Limited, LimitReason.SubscriptionLapsed), (status.State, status.Reason));
        Assert.True(LicenseManager.ShouldRenew(status));

        // An expired trial gets no grace period. It becomes Limited with TrialExpired and offers
        // activation instead.
        var trial = Evaluate(Claims("trial", -1), failure: TokenFailure.Expired);
        Assert.Equal((LicenseState.Limited, LimitReason.TrialExpired), (trial.State, trial.Reason));
        Assert.True(trial.IsTrial && trial.OffersActivation);
        Assert.True(Evaluate(Claims("trial", 5)).AllowsCreateLegend);

        // UpdatesUntil is 2025-12-31 and the default build is 2026-01-01, one day later, so the
        // reason is UpdatesEnded. A build dated exactly on UpdatesUntil is Valid, so the limit is
        // inclusive. A build at MaxValue still gives UpdatesEnded.
        var perpetual = Claims("perpetual", 10);
        perpetual.UpdatesUntil = new DateTimeOffset(2025, 12, 31, 0, 0, 0, TimeSpan.Zero);
        Assert.Equal(LimitReason.UpdatesEnded, Evaluate(perpetual).Reason);
        Assert.Equal(LicenseState.Valid, Evaluate(perpetual, build: perpetual.UpdatesUntil).State);
        Assert.Equal(LimitReason.UpdatesEnded, Evaluate(perpetual, build: DateTimeOffset.MaxValue).Reason);
    }

    [Fact]
    public void ClockSetBackBlocksAndForeignTokensShowNoLicence()
    {
        // A clock set back overrides a token with 10 days left and blocks it, but the claims are
        // kept in the status.
        var back = Evaluate(Claims("subscription", 10), clockBack: true);
        Assert.Equal((LicenseState.Blocked, LimitReason.ClockMovedBack), (back.State, back.Reason));
        Assert.NotNull(back.Claims);

        // A token for another device carries no claims here. It gives Limited with OtherDevice, no
        // legend creation, and null Claims.
        var foreign = Evaluate(null!, failure: TokenFailure.OtherDevice);
        Assert.Equal((LicenseState.Limited, LimitReason.OtherDevice, false), (foreign.State, foreign.Reason, foreign.AllowsCreateLegend));
        Assert.Null(foreign.Claims);
    }

    [Fact]
    public void VerifierAcceptsOnlyGenuineTokensOfThisDevice()
    {
        // The key exists only in memory for this test, so the product ring does not know it.
        using var keys = new TestTokens();
        var verifier = new TokenVerifier(keys.Ring());
        var validation = new TokenValidation { Now = Now, Device = "dev-a" };
        // Bound to dev-a, valid from a day ago to 10 days ahead.
        var token = keys.Sign(TestTokens.Payload("dev-a", Now.AddDays(-1), Now.AddDays(10)));

        var good = verifier.Verify(token, validation);
        Assert.True(good.IsValid);
        Assert.Equal("subscription", good.Claims.Plan);

        // Keeps the original header and signature but swaps in a payload that expires in 900 days.
        // Because the signature covers header plus payload, verification must fail with
        // BadSignature.
        var parts = token.Split('.');
        var forged = parts[0] + "." + Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(
            TestTokens.Payload("dev-a", Now.AddDays(-1), Now.AddDays(900)).ToJsonString())) + "." + parts[2];
        Assert.Equal(TokenFailure.BadSignature, verifier.Verify(forged, validation).Failure);
        Assert.Equal(TokenFailure.OtherDevice, verifier.Verify(token, new TokenValidation { Now = Now, Device = "dev-b" }).Failure);
        // The ring holds the same public key under the id "other", while the token names "test",
        // so lookup is by key id.
        Assert.Equal(TokenFailure.UnknownKey, new TokenVerifier(keys.Ring("other")).Verify(token, validation).Failure);
        Assert.Equal(TokenFailure.UnknownKey, new TokenVerifier(SigningKeyRing.Product()).Verify(token, validation).Failure);
        // A token with two parts, and a header with an '=' appended, are both expected to be
        // reported as Malformed.
        Assert.Equal(TokenFailure.Malformed, verifier.Verify("abc.def", validation).Failure);
        Assert.Equal(TokenFailure.Malformed, verifier.Verify(parts[0] + "=." + parts[1] + "." + parts[2], validation).Failure);

        // Eleven days on, the token is past its expiry. It is reported as Expired but still
        // returns claims, which OfflinePolicy needs to decide on a grace period.
        var expired = verifier.Verify(token, new TokenValidation { Now = Now.AddDays(11), Device = "dev-a" });
        Assert.Equal(TokenFailure.Expired, expired.Failure);
        Assert.NotNull(expired.Claims);
    }

    [Fact]
    public void MonotonicClockNeverMovesBack()
    {
        // Observe takes the current time and the last time seen, and returns whether the clock
        // moved back plus the new high mark. With nothing seen yet, now is accepted. Two minutes
        // back is tolerated and keeps the old mark. One hour back is flagged. A later time
        // advances the mark.
        Assert.Equal((false, Now), MonotonicClock.Observe(Now, null));
        Assert.Equal((false, Now), MonotonicClock.Observe(Now.AddMinutes(-2), Now));
        Assert.Equal((true, Now), MonotonicClock.Observe(Now.AddHours(-1), Now));
        Assert.Equal((false, Now.AddDays(1)), MonotonicClock.Observe(Now.AddDays(1), Now));
    }

    /// <summary>
    /// Shown cases: 3 or 4 groups of four characters after FL are accepted, letter case does not
    /// matter, and two groups, a three-character group or a blank key are refused.
    /// </summary>
    [Theory]
    [InlineData("FL-AB12-CD34-EF56", true)]
    [InlineData("fl-ab12-cd34-ef56-gh78", true)]
    [InlineData("FL-AB12-CD34", false)]
    [InlineData("FL-AB1-CD34-EF56", false)]
    [InlineData(" ", false)]
    public void LicenceKeysHaveTheMailedFormat(string key, bool acceptable)
    {
        Assert.Equal(acceptable, LicenseKeyFormat.IsAcceptable(key));
    }

    [Fact]
    public void WithoutALicenceCreateLegendIsNotAllowed()
    {
        using var temp = new TempFolder();
        // A new temp folder has no license.dat, and the licence API is null. Current and
        // ShouldCheckNow are expected not to need the API when there is no licence.
        var manager = new LicenseManager(new LicenseCache(temp.File("license.dat"), new DpapiProtector()),
            new TokenVerifier(SigningKeyRing.Product()), null!, "dev", Now, () => Now);

        var status = manager.Current();

        Assert.Equal((LicenseState.Limited, LimitReason.NoLicense), (status.State, status.Reason));
        Assert.False(status.AllowsCreateLegend);
        Assert.True(status.OffersActivation);
        Assert.False(manager.ShouldCheckNow());
    }

    [Fact]
    public void PendingAutodeskActivationCountsOnlyWithinItsValidity()
    {
        using var temp = new TempFolder();
        // Saved to its own file. The lambda below reads the local `now`, so assigning to it moves
        // the manager's clock.
        var pending = new PendingAutodeskStore(temp.File("pending.dat"), new PlainProtector());
        var now = Now;
        var manager = new LicenseManager(new LicenseCache(temp.File("license.dat"), new PlainProtector()),
            new TokenVerifier(SigningKeyRing.Product()), null!, "dev", Now, () => now, pending: pending);
        Assert.True(pending.Save(new PendingAutodesk { UserId = "adsk-1", VerifiedAt = Now }));

        // One minute before VerifiedAt plus ProvisionalValidity, the pending activation grants a
        // provisional licence.
        now = Now.Add(AutodeskStore.ProvisionalValidity).AddMinutes(-1);
        var inside = manager.Current();
        Assert.True(inside.Provisional && inside.AllowsCreateLegend);

        now = Now.Add(AutodeskStore.ProvisionalValidity).AddMinutes(1);
        Assert.Equal(LicenseState.Limited, manager.Current().State);
        // A confirmation "from the future" does not count either.
        now = Now.AddHours(-1);
        Assert.False(manager.Current().AllowsCreateLegend);
    }

    [Fact]
    public void UpdateNoticeKindFollowsTheLicence()
    {
        // The release gives a download link, an app store link and a renew link. Only the first
        // two are expected to be used.
        var release = UpdatePolicy.ParseRelease("{\"version\":\"1.4.0\",\"date\":\"2026-06-30\",\"url\":\"https://vendor.example/dl.msi\"," +
                                                "\"appstore_url\":\"https://apps.autodesk.com/x\",\"renew_url\":\"https://evil.example/renew\"}");
        var installed = new Version(1, 3, 0);

        var download = UpdatePolicy.Evaluate(installed, release, null);
        Assert.Equal((UpdateKind.Download, "https://vendor.example/dl.msi"), (download.Kind, download.Link));

        // The release date 2026-06-30 is after UpdatesUntil 2026-01-01, so the notice is
        // RenewalBlocked. The link is DefaultRenewUrl, not the release's renew_url.
        var perpetual = new TokenClaims { Plan = "perpetual", Channel = "direct", UpdatesUntil = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero) };
        var renew = UpdatePolicy.Evaluate(installed, release, perpetual);
        Assert.Equal((UpdateKind.RenewalBlocked, UpdatePolicy.DefaultRenewUrl), (renew.Kind, renew.Link));

        // The autodesk channel sends the user to the app store link instead of the download.
        var store = UpdatePolicy.Evaluate(installed, release, new TokenClaims { Plan = "subscription", Channel = "autodesk" });
        Assert.True(store.ToAppStore);
        Assert.Equal("https://apps.autodesk.com/x", store.Link);

        // An installed version equal to the release gets no notice, and a release whose version is
        // a number rather than a string does not parse.
        Assert.Equal(UpdateKind.None, UpdatePolicy.Evaluate(new Version(1, 4, 0), release, null).Kind);
        Assert.Null(UpdatePolicy.ParseRelease("{\"version\":1.5}"));
    }
}
