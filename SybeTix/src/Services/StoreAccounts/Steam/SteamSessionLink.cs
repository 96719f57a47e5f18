using System;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;
using BRITEZA.PlatformControl.Auth;

namespace SybeTix.Services.StoreAccounts.Steam
{
    /// <summary>
    /// What linking the Steam account as the sign-in decided. Callers act on
    /// the decision rather than re-deriving it: only a session that is
    /// actually Steam counts.
    /// </summary>
    public static class SteamLinkRule
    {
        public static SteamLinkChange Decide(
            bool sessionIsSteam,
            string? sessionSteamId64,
            bool sessionLoggedOut,
            bool hasStoredRow,
            string? storedProviderUserId)
        {
            // Either no Steam session or a Steam session with no id falls into the unlinked
            // branch.
            if (!sessionIsSteam || string.IsNullOrWhiteSpace(sessionSteamId64))
            {
                // Only a session that has been verified and found empty
                // empties the link; a session that has not been established
                // yet must be neither proof of no link nor a reason to clear.
                if (!sessionLoggedOut)
                    return SteamLinkChange.NotVerified;

                return hasStoredRow
                    ? SteamLinkChange.SignedOut
                    : SteamLinkChange.None;
            }

            // A fresh Steam id with nothing stored is a first link.
            if (!hasStoredRow)
                return SteamLinkChange.Linked;

            // Ids are compared exactly; a different stored id means another account, whose owned
            // rows must go.
            return string.Equals(storedProviderUserId, sessionSteamId64, StringComparison.Ordinal)
                ? SteamLinkChange.None
                : SteamLinkChange.AccountChanged;
        }
    }

    public static class SteamOwnedMapping
    {
        public const string VisibilityPublic = "public";
        public const string ErrorKeyRejected = "steam_key_rejected";
        public const string ErrorUnavailable = "steam_unavailable";

        /// <summary>
        /// A rejected key is told apart; every other error code is treated
        /// as transient.
        /// </summary>
        public static SteamFetchFailure FailureForErrorCode(string errorCode)
        {
            return errorCode == ErrorKeyRejected
                ? SteamFetchFailure.KeyRejected
                : SteamFetchFailure.Transient;
        }

        /// <summary>
        /// A service that will not read with its key is not the store
        /// refusing, so it is ours to describe separately.
        /// </summary>
        public static AccountStatus StatusFor(SteamFetchFailure failure)
        {
            // Transient and any unlisted failure keep the Linked status, so a passing outage does
            // not unlink the account.
            return failure switch
            {
                SteamFetchFailure.KeyRejected => AccountStatus.ProviderDown,
                SteamFetchFailure.ProfilePrivate => AccountStatus.ProfilePrivate,
                SteamFetchFailure.NotLinked => AccountStatus.NotLinked,
                _ => AccountStatus.Linked,
            };
        }

        public static AccountStatus StatusFor(SteamOwnedPayload payload)
        {
            if (!payload.Linked)
                return AccountStatus.NotLinked;

            // Visibility is compared case-insensitively; a null or unknown value reads as private.
            return string.Equals(payload.Visibility, VisibilityPublic, StringComparison.OrdinalIgnoreCase)
                ? AccountStatus.Linked
                : AccountStatus.ProfilePrivate;
        }

        /// <summary>
        /// A stale payload still gives a status but is not used to replace library rows.
        /// </summary>
        public static bool IsUsable(SteamOwnedPayload payload)
        {
            return payload.Linked
                && !payload.Stale
                && string.Equals(payload.Visibility, VisibilityPublic, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Titles without a usable app id and catalog entries that are not
        /// games are dropped here.
        /// </summary>
        public static System.Collections.Generic.List<OwnedGame> ToOwnedGames(SteamOwnedPayload payload)
        {
            var result = new System.Collections.Generic.List<OwnedGame>(payload.Games.Count);
            foreach (var title in payload.Games)
            {
                // Zero covers titles whose appid was missing in the response.
                if (title.AppId <= 0)
                    continue;

                if (SybeTix.Services.Steam.SteamCatalogRules.IsNotAGame(title.Name))
                    continue;

                // Invariant culture keeps the id digits stable whatever the user's locale.
                var appId = title.AppId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                result.Add(new OwnedGame
                {
                    Provider = StoreProvider.Steam,
                    ProviderGameId = appId,
                    Title = title.Name,
                    StoreProductId = appId,
                    PlaytimeMinutes = title.PlaytimeMinutes,
                    LastPlayed = title.LastPlayed is > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(title.LastPlayed.Value).UtcDateTime
                        : (DateTime?)null,
                    IconUrl = title.IconUrl,
                    SupportsAchievements = title.HasStats,
                });
            }
            return result;
        }
    }

    /// <summary>
    /// Adopts the Steam account from the shared ObdaVel sign-in and removes it
    /// when that session ends, so link, unlink and account switch all go
    /// through one reconcile instead of assuming a link event reaches here.
    /// </summary>
    public static class SteamSessionLink
    {
        private const string Tag = "[SteamAccount]";

        private static string? _lastSeenId;
        private static bool _lastSeenIsSteam;
        private static bool _lastSeenLoggedOut;
        private static bool _seenAnything;
        private static bool _unverifiedLogged;
        private static readonly object Gate = new();

        /// <summary>
        /// Safe to call on every session event: an unchanged session returns None before touching
        /// the database.
        /// </summary>
        public static SteamLinkChange Reconcile(string reason)
        {
            try
            {
                var session = App.Session;
                var sessionIsSteam = session?.IsSteam == true;
                // The session is read again here, so the fields may come from different snapshots
                // if it is swapped meanwhile.
                var sessionSteamId = App.Session?.SteamId64;
                var sessionLoggedOut = App.Session?.Status == SessionStatus.LoggedOut;

                lock (Gate)
                {
                    // The snapshot is recorded before the database work, so a reconcile that then
                    // throws is not retried until the session changes or Forget is called.
                    if (_seenAnything
                        && _lastSeenIsSteam == sessionIsSteam
                        && _lastSeenLoggedOut == sessionLoggedOut
                        && string.Equals(_lastSeenId, sessionSteamId, StringComparison.Ordinal))
                        return SteamLinkChange.None;
                    _seenAnything = true;
                    _lastSeenIsSteam = sessionIsSteam;
                    _lastSeenLoggedOut = sessionLoggedOut;
                    _lastSeenId = sessionSteamId;
                }

                var stored = DatabaseHelper.GetStoreAccount(StoreProvider.Steam);
                var change = SteamLinkRule.Decide(
                    sessionIsSteam, sessionSteamId, sessionLoggedOut,
                    stored != null, stored?.ProviderUserId);

                if (change == SteamLinkChange.NotVerified)
                {
                    lock (Gate)
                    {
                        // The not-verified notice is logged once until Forget, since startup can
                        // reconcile many times before the session settles.
                        if (_unverifiedLogged)
                            return change;
                        _unverifiedLogged = true;
                    }
                    Logger.Instance.Log(
                        $"{Tag} session not verified yet; Steam rows kept");
                    return change;
                }

                if (change == SteamLinkChange.None)
                    return change;

                // Rows are cleared before the new account is saved, so one account's owned games
                // are never shown under another.
                if (change is SteamLinkChange.SignedOut or SteamLinkChange.AccountChanged)
                {
                    var removed = DatabaseHelper.ClearStoreAccountData(StoreProvider.Steam);
                    Logger.Instance.Log(change == SteamLinkChange.SignedOut
                        ? $"{Tag} signed out; cleared {removed} owned rows ({reason})"
                        : $"{Tag} account changed; cleared {removed} owned rows ({reason})");

                    if (change == SteamLinkChange.SignedOut)
                        return change;
                }

                // LastSyncAt is reset so the next owned read runs for the new link.
                DatabaseHelper.SaveStoreAccount(new StoreAccount
                {
                    Provider = StoreProvider.Steam,
                    ProviderUserId = sessionSteamId,
                    Status = AccountStatus.Linked,
                    LinkedAt = DateTime.UtcNow,
                    LastSyncAt = null,
                });
                Logger.Instance.Log($"{Tag} linked through the ObdaVel session ({reason})");
                return change;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as None so a failed reconcile never drops the
                // stored link.
                Logger.Instance.LogError($"{Tag} could not reconcile the session: {ex.Message}");
                return SteamLinkChange.None;
            }
        }

        /// <summary>
        /// Drops the last-seen session, so the next reconcile runs in full.
        /// </summary>
        public static void Forget()
        {
            lock (Gate)
            {
                _seenAnything = false;
                _lastSeenId = null;
                _lastSeenIsSteam = false;
                _lastSeenLoggedOut = false;
                _unverifiedLogged = false;
            }
        }
    }
}
