using System.IO;
using System.Net.Http;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Services.Steam;

// Tells the catalog which games a Steam install has. Each game is posted once per fingerprint and the sent fingerprints are kept on disk; a send that fails is logged once per app id and left for a later pass, so nothing is retried in a loop.

public static class SteamGameReportService
{
    private const string Tag = "[SteamReport]";

    // A deadline, so a dead endpoint cannot hold a pass open.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly object Gate = new();
    private static Dictionary<string, string>? _sent;
    private static readonly HashSet<string> FailureLogged = new(StringComparer.Ordinal);

    private static string RecordPath => Path.Combine(AppPaths.OwnedArtCacheDir, "steam-reports.json");

    // Replaces the network send, so the pass and its record logic run without a real POST. Null in production.
    public static Func<SteamGameReport, Task<bool>>? SendOverride { get; set; }

    // steamAppsPaths: the steamapps folders to scan. Fire-and-forget: runs on the thread pool and never throws, because a report is a courtesy.
    public static void ReportInstalled(IEnumerable<string> steamAppsPaths)
    {
        // A null sequence is treated as empty, and ToList snapshots the input so the caller may
        // change it once this returns.
        var paths = steamAppsPaths?.ToList() ?? [];
        if (paths.Count == 0)
        {
            return;
        }
        // The task is discarded, so its own exception handler is the only thing that sees a
        // failure.
        _ = Task.Run(() => ReportAsync(paths));
    }

    private static async Task ReportAsync(List<string> steamAppsPaths)
    {
        try
        {
            // Every on-disk manifest in every folder.
            var found = new List<SteamGameReport>();
            foreach (var folder in steamAppsPaths)
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    continue;
                }
                // A manifest that does not parse is skipped.
                foreach (var manifest in Directory.EnumerateFiles(folder, "appmanifest_*.acf"))
                {
                    if (ReadReport(manifest) is { } report)
                    {
                        found.Add(report);
                    }
                }
            }
            if (found.Count == 0)
            {
                return;
            }

            // The record is shared across passes; the cached dictionary is returned, so every
            // change below goes through Gate.
            var sent = LoadRecord();
            var posted = 0;
            var unchanged = 0;
            var held = 0;
            foreach (var report in found)
            {
                var fingerprint = SteamGameReportRules.FingerprintOf(report);
                // Only the lookup is locked, never the await, so a send cannot hold Gate.
                lock (Gate)
                {
                    // The fingerprint records only the install dir's length, so a rename to a name
                    // of the same length is not re-reported.
                    if (sent.TryGetValue(report.AppId, out var previous) && previous == fingerprint)
                    {
                        unchanged++;
                        continue; // Already reported with the same fingerprint.
                    }
                }
                if (!await SendAsync(report).ConfigureAwait(false))
                {
                    held++;
                    continue; // Not signed in, offline, timed out — leave it for a later launch: nothing is recorded, so a report is never silently lost.
                }
                lock (Gate)
                {
                    sent[report.AppId] = fingerprint;
                }
                posted++;
            }
            // The record is written only when something was sent, so a pass that changes nothing
            // does no disk write.
            if (posted > 0)
            {
                SaveRecord(sent);
            }
            // A pass where everything was unchanged stays silent in the log.
            if (posted > 0 || held > 0)
            {
                Logger.Instance.Log($"{Tag} reported={posted} unchanged={unchanged} held={held}");
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message.
            Logger.Instance.LogError($"{Tag} report pass failed: {ex.GetType().Name}");
        }
    }

    // The report behind one manifest file, or null when the build rules reject it. A file that cannot be read is one missed report, not a defect.
    private static SteamGameReport? ReadReport(string manifestPath)
    {
        try
        {
            var node = Vdf.Parse(File.ReadAllText(manifestPath)).Node("AppState");
            if (node is null)
            {
                return null;
            }
            // A missing or unparsable field leaves 0, which the build rules reject like a missing
            // value.
            long.TryParse(node.String("SizeOnDisk"), out var size);
            long.TryParse(node.String("buildid"), out var build);
            // Unparsed flags read as 0, so FullyInstalled is clear and no size or build is sent.
            int.TryParse(node.String("StateFlags"), out var flags);
            return SteamGameReportRules.Build(
                node.String("appid"),
                node.String("name"),
                node.String("installdir"),
                size,
                build,
                SteamStateFlags.Has(flags, SteamStateFlags.FullyInstalled));
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not read a manifest: {ex.GetType().Name}");
            return null;
        }
    }

    // The one outbound request: a POST to the catalog with the signed-in user's bearer token. No retry: false holds the report back for a later pass; a status the catalog refuses is logged once and still counts as sent.
    private static async Task<bool> SendAsync(SteamGameReport report)
    {
        if (SendOverride is { } send)
        {
            return await send(report).ConfigureAwait(false);
        }
        try
        {
            // The token check runs before the session is read, so the token sent is the one it
            // just validated.
            if (!await App.Auth.EnsureValidTokenAsync().ConfigureAwait(false)
                || string.IsNullOrWhiteSpace(App.Session?.AccessToken))
            {
                return false; // Not signed in.
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, SteamGameReportRules.Endpoint)
            {
                Content = new StringContent(SteamGameReportRules.BodyOf(report), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", App.Session.AccessToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // A refused status is logged but still returns true, so the report is recorded and not
            // retried.
            if (!response.IsSuccessStatusCode)
            {
                NoteFailureOnce(report.AppId, ((int)response.StatusCode).ToString());
            }
            return true;
        }
        catch (Exception ex)
        {
            NoteFailureOnce(report.AppId, ex.GetType().Name);
            // A thrown send, including a timeout, returns false, so nothing is recorded and the
            // next pass tries again.
            return false;
        }
    }

    // A failed POST is logged once per appid, so a dead endpoint does not flood the log.
    private static void NoteFailureOnce(string appId, string because)
    {
        lock (Gate)
        {
            // The set lives for the process, so each appid is logged at most once per run,
            // whatever the cause.
            if (!FailureLogged.Add(appId))
            {
                return;
            }
        }
        Logger.Instance.Log($"{Tag} report not accepted ({because}); logged once for this appid");
    }

    // A missing or unreadable file is an empty record, which can cost a duplicate post — never a lost one.
    private static Dictionary<string, string> LoadRecord()
    {
        lock (Gate)
        {
            if (_sent is not null)
            {
                return _sent;
            }
        }
        // The file is read outside the lock; if another pass loads first, its dictionary wins and
        // this one is dropped.
        Dictionary<string, string> loaded;
        try
        {
            // JSON "null" deserialises to null, and that falls back to an empty record too.
            loaded = File.Exists(RecordPath)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RecordPath))
                    ?? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch
        {
            loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        lock (Gate)
        {
            return _sent ??= loaded;
        }
    }

    private static void SaveRecord(Dictionary<string, string> record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
            Dictionary<string, string> copy;
            lock (Gate)
            {
                // The copy is made under Gate, so serialisation never sees a dictionary that
                // another pass is changing.
                copy = new Dictionary<string, string>(record, StringComparer.Ordinal);
            }
            // The file is overwritten in place, so a crash mid-write leaves an unreadable record,
            // which then loads as empty.
            File.WriteAllText(RecordPath, System.Text.Json.JsonSerializer.Serialize(copy));
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not save the report record: {ex.GetType().Name}");
        }
    }
}
