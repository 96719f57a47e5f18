/*
 * Prepares an Epic game start from its install folder. It reads the install record and checks that
 * the executable exists. It then asks the account for the identity, for the ownership flag when
 * the record lacks it, for an exchange code and, if needed, for an ownership token, with each call
 * run through TimedAsync under the request timeout. The call outcomes go to
 * EpicLaunchRules.Decide, which picks a refused, bare or signed-in start. For a signed-in start
 * the token is written to a file, and the plan carries its path so the caller can delete it later.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace SybeTix.Services.Downloads.Epic;

public static class EpicLaunchPreparer
{
    public const string ExchangeUrl = "https://account-public-service-prod03.ol.epicgames.com/account/api/oauth/exchange";

    public const string EcommerceHost = "ecommerceintegration-public-service-ecomprod02.ol.epicgames.com";

    private const string Tag = "[EpicLaunch]";

    /// <summary>
    /// The account id is escaped so that it stays one path segment.
    /// </summary>
    public static string OwnershipTokenUrl(string accountId) => $"https://{EcommerceHost}/ecommerceintegration/api/public/platforms/EPIC/identities/{Uri.EscapeDataString(accountId)}/ownershipToken";

    public static async Task<EpicLaunchPlan> PrepareAsync(EpicLaunchRequest req, IEpicLaunchAccount? account, CancellationToken ct)
    {
        void Note(string line) => req.Log?.Invoke(line);

        EpicInstallRecord? record;
        try
        {
            record = EpicInstalledGames.ReadRecord(req.Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Note($"{Tag} {req.AppName}: install record unreadable ({ex.GetType().Name})");
            return EpicLaunchPlan.Refused(EpicLaunchReason.RecordUnusable);
        }

        // The relative path is checked before it is joined to the folder, so a record cannot point
        // the executable outside the install.
        if (record == null || string.IsNullOrWhiteSpace(record.LaunchExecutable) || !EpicDownloadEngine.IsSafeRelativePath(record.LaunchExecutable))
        {
            Note($"{Tag} {req.AppName}: no usable install record in the install folder");
            return EpicLaunchPlan.Refused(EpicLaunchReason.RecordUnusable);
        }

        // The record uses forward slashes, and these become backslashes before joining.
        var exe = Path.Combine(req.Folder, record.LaunchExecutable.Replace('/', '\\'));
        if (!File.Exists(exe))
        {
            Note($"{Tag} {req.AppName}: {Path.GetFileName(exe)} is missing from the install folder");
            return EpicLaunchPlan.Refused(EpicLaunchReason.ExecutableMissing);
        }

        var workingDir = Path.GetDirectoryName(exe)!;
        EpicLaunchIdentity? identity = null;
        EpicLinkState link;
        // With no account or no stored link, no network call is made.
        if (account == null || !account.HasStoredLink)
        {
            link = EpicLinkState.Missing;
        }
        else
        {
            var (linkCall, who) = await TimedAsync(c => account.IdentityAsync(c), req.RequestTimeout, ct).ConfigureAwait(false);
            identity = who;
            // Ok gives Linked and Unreachable gives Unreachable. Rejected or Refused gives
            // Expired.
            link = linkCall == EpicCallOutcome.Ok ? EpicLinkState.Linked : linkCall == EpicCallOutcome.Unreachable ? EpicLinkState.Unreachable : EpicLinkState.Expired;
        }

        bool? flagChecked = null;
        // The catalog is consulted only when the record has no flag and the link works. A failed
        // lookup leaves null for TokenRequired to resolve.
        if (record.OwnershipTokenRequired == null && link == EpicLinkState.Linked)
        {
            var (flagCall, flag) = await TimedAsync(c => account!.OwnershipFlagAsync(record.Namespace, record.CatalogItemId, c), req.RequestTimeout, ct).ConfigureAwait(false);
            flagChecked = flagCall == EpicCallOutcome.Ok ? flag : null;
            Note($"{Tag} {req.AppName}: install record has no ownership token flag; catalog says {(flagChecked.HasValue ? flagChecked.Value ? "required" : "not required" : $"nothing ({flagCall})")}");
        }

        var tokenRequired = EpicLaunchRules.TokenRequired(record.OwnershipTokenRequired, flagChecked);

        var exchange = EpicCallOutcome.NotTried;
        string? code = null;
        if (link == EpicLinkState.Linked)
        {
            var (callOutcome, got) = await TimedAsync(async c =>
            {
                // The request is built by a factory so SendAuthorizedAsync can create it again.
                using var answer = JsonDocument.Parse(await account!.Requests.SendAuthorizedAsync(() => new HttpRequestMessage(HttpMethod.Get, ExchangeUrl), (request, token) => account.SendAsync(request, token), "exchange", c).ConfigureAwait(false));
                // The answer needs a non-empty string "code". Without one a FormatException is
                // thrown, which TimedAsync turns into Refused.
                return answer.RootElement.TryGetProperty("code", out var field) && field.ValueKind == JsonValueKind.String && field.GetString() is { Length: > 0 } value ? value : throw new FormatException("exchange answer has no code");
            }, req.RequestTimeout, ct).ConfigureAwait(false);
            exchange = callOutcome;
            code = got;

            Note($"{Tag} {req.AppName}: exchange code {(exchange == EpicCallOutcome.Ok ? $"received, length {code!.Length}" : exchange.ToString())}");
        }

        var ownership = EpicCallOutcome.NotTried;
        byte[]? token = null;
        // The token is fetched only when it is required and an exchange code was obtained. It uses
        // the account id returned by the identity call.
        if (tokenRequired && exchange == EpicCallOutcome.Ok)
        {
            (ownership, token) = await TimedAsync<byte[]?>(c => account!.Requests.SendAuthorizedAsync(() => new HttpRequestMessage(HttpMethod.Post, OwnershipTokenUrl(identity!.AccountId))
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("nsCatalogItemId", $"{record.Namespace}:{record.CatalogItemId}")
                })
            }, (request, token) => account.SendAsync(request, token), "ownership token", c), req.RequestTimeout, ct).ConfigureAwait(false);
            if (ownership == EpicCallOutcome.Ok)
            {
                // A successful call with a null or empty body counts as Rejected.
                if (token == null || token.Length == 0)
                    ownership = EpicCallOutcome.Rejected;
            }

            Note($"{Tag} {req.AppName}: ownership token {(ownership == EpicCallOutcome.Ok ? $"received, {token!.Length} bytes" : ownership.ToString())}");
        }

        var decision = EpicLaunchRules.Decide(tokenRequired, link, exchange, ownership);
        Note($"{Tag} {req.AppName}: ownership token {(tokenRequired ? "required" : "not required")}, link {link}, exchange {exchange}, " + $"ownership {ownership} -> {decision.Mode}{(decision.Reason == EpicLaunchReason.None ? "" : $" ({decision.Reason})")}");
        if (decision.Mode == EpicLaunchMode.Refused)
            return EpicLaunchPlan.Refused(decision.Reason);

        if (decision.Mode == EpicLaunchMode.Bare)
            return new EpicLaunchPlan(decision, exe, workingDir, EpicLaunchArguments.Bare(record.LaunchCommand), null);

        // With no token, ticket stays null and SignedIn leaves out -epicovt.
        string? ticket = null;
        if (token != null)
        {
            try
            {
                ticket = EpicOwnershipTokenFile.Write(req.OwnershipTokenDirectory, record.Namespace, record.CatalogItemId, token);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Note($"{Tag} {req.AppName}: ownership token file not written ({ex.GetType().Name})");
                return EpicLaunchPlan.Refused(EpicLaunchReason.RecordUnusable);
            }

            Note($"{Tag} {req.AppName}: ownership token written to ObdaVel's data folder ({token.Length} bytes, contents not logged)");
        }

        // On cancellation after the write, the token file is deleted before throwing, so no file
        // is left without a plan to clean it up.
        if (ct.IsCancellationRequested)
        {
            EpicOwnershipTokenFile.Delete(ticket);
            ct.ThrowIfCancellationRequested();
        }

        // The record's namespace is passed as the sandbox id.
        var args = EpicLaunchArguments.SignedIn(record.LaunchCommand, code!, req.AppName, ticket, identity!.DisplayName, identity!.AccountId, req.Locale, record.Namespace);
        return new EpicLaunchPlan(decision, exe, workingDir, args, ticket);
    }

    /// <summary>
    /// Runs one remote call under its own time limit and turns failures into outcomes. Cancellation
    /// by the caller is rethrown, and expiry of the limit alone gives Unreachable, as do HTTP
    /// errors. An IEpicRequestFailure gives Rejected for refused credentials, Unreachable when
    /// transient, and Refused otherwise. JSON and format errors give Refused. Any other exception
    /// propagates.
    /// </summary>
    public static async Task<(EpicCallOutcome Outcome, T Value)> TimedAsync<T>(Func<CancellationToken, Task<T>> call, TimeSpan limit, CancellationToken ct)
    {
        using var timed = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // The timer is linked to ct, so either the limit or the caller cancels the token
            // handed to the call.
            timed.CancelAfter(limit);
            return (EpicCallOutcome.Ok, await call.Invoke(timed.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return (EpicCallOutcome.Unreachable, default!);
        }
        catch (HttpRequestException)
        {
            return (EpicCallOutcome.Unreachable, default!);
        }
        catch (Exception ex) when (ex is IEpicRequestFailure failure)
        {
            return (failure.CredentialsRejected ? EpicCallOutcome.Rejected : failure.IsTransient ? EpicCallOutcome.Unreachable : EpicCallOutcome.Refused, default!);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return (EpicCallOutcome.Refused, default!);
        }
    }
}
