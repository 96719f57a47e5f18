/*
 * Checks when a stored session token is used, refreshed or needs a new sign-in, and how a refresh
 * answer is read. It also checks which Lossless copies count as verified, how availability and
 * restarts are judged, and that signing out removes the stored session.
 */
using System.Text.Json;
using BRITEZA.PlatformControl.Auth;
using BRITEZA.PlatformControl.Lossless;
using Xunit;

namespace SybeTix.Tests.PlatformControl;

public class SessionAndLosslessTests
{
    /// <summary>
    /// A fixed UTC instant keeps every expiry sum exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TokenIsRefreshedOnFirstUseAndNearExpiryAndNeedsSignInWhenNothingCanRenewIt()
    {
        var t = new SessionTokens { AccessToken = "a", RefreshToken = "r", AccessExpiresAt = Now.AddHours(1) };
        // A token not yet checked in this run is refreshed even with an hour left.
        Assert.Equal(TokenAction.Refresh, t.Decide(Now, verifiedThisRun: false));
        Assert.Equal(TokenAction.Use, t.Decide(Now, verifiedThisRun: true));
        // At 59.5 minutes, thirty seconds before expiry already counts as near expiry.
        Assert.Equal(TokenAction.Refresh, t.Decide(Now.AddMinutes(59.5), verifiedThisRun: true));

        var noRefresh = new SessionTokens { AccessToken = "a", AccessExpiresAt = Now.AddSeconds(-1) };
        // The token has expired and there is no refresh token, so nothing can renew it.
        Assert.Equal(TokenAction.SignIn, noRefresh.Decide(Now, verifiedThisRun: true));
    }

    [Fact]
    public void RefreshAnswerKeepsThePreviousRefreshTokenWhenTheServerSendsNone()
    {
        using var doc = JsonDocument.Parse("""{"access_token":"new","expires_in":600,"provider":"steam","steam_id":"76561198000000001"}""");
        var t = SessionTokens.FromServer(doc.RootElement, Now, "old-refresh");
        // expires_in is in seconds, so 600 lands ten minutes after Now; the answer has no
        // refresh_token, so the passed one is kept.
        Assert.Equal(("new", "old-refresh", Now.AddMinutes(10), true), (t.AccessToken, t.RefreshToken, t.AccessExpiresAt, t.IsSteam));
    }

    [Fact]
    public void OnlyAListedUnrevokedHashIsVerified()
    {
        var signatures = new[] { new LosslessSignatureEntry { Sha256 = "AB12" }, new LosslessSignatureEntry { Sha256 = "CD34" } };
        var revoked = new[] { "cd34" };
        // Hashes compare without regard to case, both in the list and in the revoked set, so
        // revoking cd34 also blocks CD34.
        Assert.True(LosslessSignatures.IsVerified(signatures, revoked, "ab12"));
        Assert.False(LosslessSignatures.IsVerified(signatures, revoked, "CD34"));
        Assert.False(LosslessSignatures.IsVerified(signatures, revoked, "EF56"));
        Assert.False(LosslessSignatures.IsVerified(null, null, "AB12"));
    }

    [Fact]
    public void AvailabilityNamesTheFirstFailingConditionAndAnUnverifiedCopyNeverRuns()
    {
        // Each case reports the first failing argument in order: a false first, a false third, a
        // true fourth, then a false fifth; a null fifth with the rest passing means available.
        Assert.Equal("windows_too_old", LosslessRules.Availability(false, false, false, true, false).Reason);
        Assert.Equal("signature_unverified", LosslessRules.Availability(true, true, false, false, true).Reason);
        Assert.Equal("external_app_running", LosslessRules.Availability(true, true, true, true, null).Reason);
        Assert.Equal("init_failed", LosslessRules.Availability(true, true, true, false, false).Reason);
        Assert.True(LosslessRules.Availability(true, true, true, false, null).IsAvailable);
    }

    [Fact]
    public void RestartIsStartedOnlyWhenConfirmedAndARefusedStopLeavesTheOldSession()
    {
        // The stop did not happen, so the old session is left running and nothing is started.
        var refusedStop = LosslessRules.Restart(stopped: false, started: false, callbackSeen: false, 1, 1);
        Assert.Equal((LosslessRestartOutcome.NotStarted, true), (refusedStop.Outcome, refusedStop.PreviousSessionUntouched));
        // The stop happened but there was no start, so the result with a final 0 reports the old
        // session as no longer untouched.
        Assert.Equal((LosslessRestartOutcome.NotStarted, false), (LosslessRules.Restart(true, false, false, 1, 0).Outcome, LosslessRules.Restart(true, false, false, 1, 0).PreviousSessionUntouched));
        // A start with no callback seen is only Unknown; Started needs the callback.
        Assert.Equal(LosslessRestartOutcome.Unknown, LosslessRules.Restart(true, true, false, 1, 1).Outcome);
        var ok = LosslessRules.Restart(true, true, true, 1, 1);
        Assert.Equal((LosslessRestartOutcome.Started, true), (ok.Outcome, ok.ConfirmedByCallback));
    }

    [Fact]
    public void SigningOutAsLoggedOutDeletesTheStoredSession()
    {
        // The test writes a real file at the path the session manager uses under local application
        // data.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel", "session.tokens");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        var session = new SessionManager();
        var raised = new List<string>();
        session.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Ending as LoggedOut deletes that file, clears the token and the Steam flag, and raises a
        // Status change.
        session.End(SessionStatus.LoggedOut);

        Assert.False(File.Exists(file));
        Assert.Equal((SessionStatus.LoggedOut, null, false), (session.Status, session.AccessToken, session.IsSteam));
        Assert.Contains(nameof(SessionManager.Status), raised);
    }
}
