using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// Adds a picked executable: a <see cref="Game"/> row with
/// <c>LibrarySource = "Manual"</c>, resolved through the shared
/// <see cref="GameScanner.LoadGameMetadata"/> pipeline. A resolved game the pipeline does
/// not add to the library is persisted to <c>RejectedGames</c> (NotAGame).
/// </summary>
public static class ManualGameService
{
    /// <summary>
    /// One scanner instance is shared by every batch, and calls on it run one at a time only
    /// because candidates are resolved in sequence.
    /// </summary>
    private static readonly GameScanner _scanner = new(false);

    private const string ManualSource = "Manual";
    /// <summary>Per-candidate budget for the network resolve. A slow scraper must never stall
    /// an add: on timeout the candidate gets <see cref="ManualGameAddStatus.TimedOut"/> and is
    /// abandoned with nothing persisted.</summary>
    private const int TimeoutSeconds = 30;

    /// <summary>
    /// Adds a batch of candidates as a SINGLE logical event: one result per input (same
    /// order), ONE library snapshot up front, duplicate checks against that snapshot plus
    /// games added earlier in the batch, resolve sequential, one library change at the end,
    /// cancel → remaining are <see cref="ManualGameAddStatus.Cancelled"/>.
    /// Equivalent to a user searching each game one after another, minus the re-finds.
    /// The optional <paramref name="progress"/> callback reports each result on the background
    /// thread as candidates are processed, so the caller can display live progress.
    /// </summary>
    public static Task<List<ManualGameAddResult>> AddAsync(
        IReadOnlyList<ManualGameCandidate> candidates, IProgress<ManualGameAddResult>? progress = null,
        CancellationToken ct = default)
    {
        // An empty or null batch finishes at once, with no snapshot read and no library
        // notification.
        if (candidates == null || candidates.Count == 0)
            return Task.FromResult(new List<ManualGameAddResult>());
        // The whole batch runs off the caller's thread, so progress reports arrive on a pool
        // thread.
        return Task.Run(() => AddCoreAsync(candidates, progress, ct));
    }

    /// <summary>The background worker.
    ///
    /// Declared <c>async</c>, so a candidate's resolve (metadata fetch, web-of-trust
    /// evaluation) can be awaited without parking a pool thread for up to
    /// <see cref="TimeoutSeconds"/> per candidate.</summary>
    private static async Task<List<ManualGameAddResult>> AddCoreAsync(
        IReadOnlyList<ManualGameCandidate> candidates, IProgress<ManualGameAddResult>? progress, CancellationToken ct)
    {
        var results = new List<ManualGameAddResult>(candidates.Count);

        Logger.Instance.Log($"[ManualGameAdd] Batch start — {candidates.Count} candidate(s)");

        // One read of the library per batch.
        Logger.Instance.Log("[ManualGameAdd] Snapshot: begin (GetGamesWithLimitAndFilter)");
        // If the snapshot fails it comes back empty, and only the later WhId check still catches
        // duplicates.
        var existingKeys = BuildExistingKeys();
        Logger.Instance.Log($"[ManualGameAdd] Snapshot: done — {existingKeys.Count} existing row(s)");

        int addedCount = 0;
        // WhIds added earlier in THIS batch → title of the row just inserted, so a later
        // candidate resolving to the same game names the actual new entry in its message
        // rather than a generic label.
        var addedTitlesThisBatch = new Dictionary<int, string>();
        bool cancelled = false;

        foreach (var candidate in candidates)
        {
            ManualGameAddResult result;
            // Once cancellation is seen, the flag keeps every later candidate Cancelled, even if
            // the token state were to change.
            if (cancelled || ct.IsCancellationRequested)
            {
                cancelled = true;
                result = new ManualGameAddResult(candidate, ManualGameAddStatus.Cancelled);
                Logger.Instance.Log($"[ManualGameAdd] '{candidate.DisplayName}' → {result.Status} (batch cancelled)");
                results.Add(result);
                progress?.Report(result);
                continue;
            }

            // Candidates are awaited one at a time so that addedTitlesThisBatch holds every
            // earlier add before the next check runs.
            result = await ProcessOneAsync(candidate, existingKeys, addedTitlesThisBatch);
            Logger.Instance.Log($"[ManualGameAdd] '{candidate.DisplayName}' → {result.Status}");
            if (result.Status == ManualGameAddStatus.Added) addedCount++;
            results.Add(result);
            progress?.Report(result);
        }

        // Compact tally: one count per status.
        var tally = string.Join(", ", results.GroupBy(r => r.Status)
            .OrderBy(g => g.Key).Select(g => $"{g.Key}={g.Count()}"));
        Logger.Instance.Log($"[ManualGameAdd] Batch end — {results.Count} result(s): {tally}");

        // One notification per batch.
        if (addedCount > 0)
            GameLibraryOrchestrator.Instance.NotifyLibraryChanged();

        return results;
    }

    /// <summary>Duplicate check + reject check + resolve + commit for one candidate.</summary>
    private static async Task<ManualGameAddResult> ProcessOneAsync(
        ManualGameCandidate candidate, List<ExistingKey> existingKeys,
        Dictionary<int, string> addedTitlesThisBatch)
    {
        string title = candidate.DisplayName;

        try
        {
            Logger.Instance.Log($"[ManualGameAdd] '{title}' step 1/6: local duplicate check");

            // 1. Duplicate check (two-form match) — purely local, against the batch
            //    snapshot.

            var normExe = NormalizeFull(candidate.ExePath);
            // Arguments keep their case, so "-Fullscreen" and "-fullscreen" count as different
            // launches.
            var normArgs = NormalizeArgs(candidate.Arguments);

            foreach (var key in existingKeys)
            {
                // The exe test and the path test are independent: either is sufficient.
                // Exe+args needs a non-empty path; the directory prefix is skipped for
                // manual rows and for rows whose install folder is empty.
                bool exeTest = key.NormPath.Length > 0 && normExe == key.NormPath
                    && string.Equals(normArgs, key.NormArgs, StringComparison.Ordinal);
                // The prefix includes a trailing separator, so "c:\games\foo" does not match an
                // exe under "c:\games\foobar".
                bool pathTest = key.NormDirWithSep != null
                    && normExe.StartsWith(key.NormDirWithSep, StringComparison.OrdinalIgnoreCase);

                if (exeTest || pathTest)
                {
                    string via = exeTest ? "exact (exe+args)" : "install-folder";
                    Logger.Instance.Log($"[ManualGameAdd] '{title}' → AlreadyInLibrary via {via} match — existing row '{key.Title}' (source '{key.Source}')");
                    return new ManualGameAddResult(candidate, ManualGameAddStatus.AlreadyInLibrary, existingTitle: key.Title);
                }
            }

            // 2. Reject check — a candidate already answered NotAGame is never re-popped.

            Logger.Instance.Log($"[ManualGameAdd] '{title}' step 2/6: rejection check");
            // The identity comes only from the exe path and arguments, so a rejection sticks to
            // that exact launch command.
            string gameId = ManualGameIdentity.Build(candidate.ExePath, candidate.Arguments);
            if (DatabaseHelper.IsGameRejected(gameId, ManualSource))
                return new ManualGameAddResult(candidate, ManualGameAddStatus.NotAGame);

            // 3. Build the minimal platform entry and resolve through the shared path.

            Logger.Instance.Log($"[ManualGameAdd] '{title}' step 3/6: building Game");
            var scanGame = BuildGame(candidate, gameId);

            // 4. Await the shared scanner pipeline - metadata + web-of-trust - with a
            //    30 second ceiling. On timeout the candidate is abandoned with nothing
            //    persisted and reported as a timeout, not "Not a game".

            Logger.Instance.Log($"[ManualGameAdd] '{title}' step 4/6: resolve — awaiting LoadGameMetadata (timeout {TimeoutSeconds}s)");
            var sw = Stopwatch.StartNew();
            // The load task is started before the race begins; on timeout it is never awaited, so
            // any exception it throws later goes unobserved here.
            var loadTask = _scanner.LoadGameMetadata(scanGame);
            // Detachment, not cancellation: an abandoned resolve keeps running, but
            // nothing here persists its result.
            var winner = await Task.WhenAny(loadTask, Task.Delay(TimeSpan.FromSeconds(TimeoutSeconds)));
            if (winner != loadTask)
            {
                Logger.Instance.Log($"[ManualGameAdd] '{title}' step 4/6: resolve TIMED OUT after {sw.ElapsedMilliseconds} ms - abandoning, TimedOut");
                Logger.Instance.LogError($"[ManualGameService] Resolve timed out for '{candidate.DisplayName}' - nothing persisted");

                return new ManualGameAddResult(candidate, ManualGameAddStatus.TimedOut);
            }
            // The task has already finished, so this await returns its result or rethrows its
            // fault into the catch below.
            var resolved = await loadTask;
            Logger.Instance.Log($"[ManualGameAdd] '{title}' step 4/6: resolve returned after {sw.ElapsedMilliseconds} ms (whId {resolved?.whId ?? 0}, add {resolved?.libraryAdd})");

            // 5. Validate + library-exists guard.

            Logger.Instance.Log($"[ManualGameAdd] '{title}' step 5/6: validate");
            // A WhId of zero means the pipeline found no match; this is reported as Unresolved and
            // nothing is written to RejectedGames.
            if (resolved == null || resolved.whId <= 0)
                return new ManualGameAddResult(candidate, ManualGameAddStatus.Unresolved);

            if (!resolved.libraryAdd)
            {
                // Only a game that resolved but was not taken into the library is recorded as
                // rejected, so step 2 skips it next time.
                DatabaseHelper.AddRejectedGame(gameId, ManualSource);
                return new ManualGameAddResult(candidate, ManualGameAddStatus.NotAGame);
            }

            // The in-batch map is checked first, so a second pick of the same game is reported
            // with the new row's title.
            if (addedTitlesThisBatch.TryGetValue(resolved.whId, out var alreadyAdded))
                return new ManualGameAddResult(candidate, ManualGameAddStatus.AlreadyInLibrary, existingTitle: alreadyAdded);

            var existing = DatabaseHelper.GetGameByWhId(resolved.whId);
            if (existing != null)
                return new ManualGameAddResult(candidate, ManualGameAddStatus.AlreadyInLibrary, existingTitle: existing.DisplayTitle);

            // 6. Commit: add the row and stamp its metadata sync time, as the
            //    searched-game flow does.

            Logger.Instance.Log($"[ManualGameAdd] '{title}' step 6/6: persist (AddGame + SetMetadataSyncedAt)");
            DatabaseHelper.AddGame(resolved);
            // The sync stamp is written after the insert; if it throws, the row already exists but
            // the result is Failed.
            DatabaseHelper.SetMetadataSyncedAt(resolved.whId, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            addedTitlesThisBatch[resolved.whId] = resolved.DisplayTitle;
            return new ManualGameAddResult(candidate, ManualGameAddStatus.Added);
        }
        catch (Exception ex)
        {
            // Any failure ends this candidate only; the batch goes on to the next one.
            Logger.Instance.LogError($"[ManualGameService] '{candidate.DisplayName}' failed: {ex.Message}");
            return new ManualGameAddResult(candidate, ManualGameAddStatus.Failed);
        }
    }

    /// <summary>The minimal entry the scanner resolves.
    ///
    /// <see cref="Game.Path"/> carries the launch command through
    /// <see cref="LaunchOptionsCodec"/> because that is how every game in the
    /// library launches.
    ///
    /// <see cref="Game.gameId"/> is the manual identity, which gives the game nothing
    /// to resolve through on its own, so the metadata pipeline has to find it by its
    /// display name. <see cref="Game.InstallFolder"/> is the executable's folder,
    /// empty when the path has no directory or cannot be parsed.</summary>
    private static Game BuildGame(ManualGameCandidate candidate, string gameId)
    {
        string installFolder;
        // GetDirectoryName returns null for a root or a bare file name and throws on invalid
        // characters; both cases leave the folder empty.
        try { installFolder = Path.GetDirectoryName(candidate.ExePath) ?? string.Empty; }
        catch { installFolder = string.Empty; }

        return new Game
        {
            gameId = gameId,
            Title = candidate.DisplayName,
            whId = 0,
            igdbId = 0,
            Description = string.Empty,
            Developer = string.Empty,
            Publisher = string.Empty,
            ReleaseDate = string.Empty,
            TimePlayed = TimeSpan.Zero,
            LastPlayed = DateTime.MinValue,
            LibrarySource = ManualSource,
            PackageFamilyId = string.Empty,
            PackageappId = string.Empty,
            InstallFolder = installFolder,
            Path = LaunchOptionsCodec.Encode(new LaunchOptions
            {
                ExePath = candidate.ExePath,
                Arguments = candidate.Arguments
            }),
            AutoPilot_Plus_ConfigId = 0,
            AutoPilot_Plus = 0,
            DisplayConfigPath = string.Empty,
            AutoPilot_Plus_UserChoice = 0
        };
    }

    /// <summary>The library snapshot the duplicate guard runs against: each existing
    /// row's exe path and launch arguments decoded the same way the rest of the
    /// application reads them, plus its install folder for the path-prefix test.</summary>
    private static List<ExistingKey> BuildExistingKeys()
    {
        var keys = new List<ExistingKey>();

        List<Game> existing;
        try
        {
            // An empty filter and a limit of 0 are used here to read the entire library.
            existing = DatabaseHelper.GetGamesWithLimitAndFilter("", 0);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ManualGameService] Loading existing games for the duplicate check failed: {ex.Message}");
            return keys;
        }

        foreach (var game in existing)
        {
            // A null Path is decoded from an empty string, which gives empty keys that the length
            // and null guards in the loop then skip.
            var opts = LaunchOptionsCodec.Decode(game.Path ?? string.Empty);

            bool isManual = string.Equals(game.LibrarySource, ManualSource, StringComparison.OrdinalIgnoreCase);
            string normFolder = NormalizeFull(game.InstallFolder);
            // Manual rows are excluded from the prefix test entirely: two manual picks in
            // one folder are distinct games, and a game launched from its own install
            // folder with no arguments would otherwise swallow every other pick anywhere
            // in that tree. Every non-Manual row keeps the prefix test.
            keys.Add(new ExistingKey
            {
                NormPath = NormalizeFull(opts.ExePath),
                NormArgs = NormalizeArgs(opts.Arguments),
                NormDirWithSep = isManual
                    ? null
                    : normFolder.Length > 0 ? normFolder + "\\" : null,
                Title = game.DisplayTitle,
                Source = game.LibrarySource ?? string.Empty
            });
        }

        return keys;
    }

    /// <summary>The two readings the duplicate test needs per existing row, computed
    /// once per snapshot rather than per candidate: the decoded exe path and normalised
    /// arguments for the exact check, and the install folder with its separator for the
    /// path check. <see cref="NormDirWithSep"/> is null for a row that test ignores -
    /// a manual row by policy, and an empty install folder at every source - which is
    /// also what makes <c>StartsWith</c> impossible to reach with an empty folder.</summary>
    private readonly struct ExistingKey
    {
        public string NormPath { get; init; }
        public string NormArgs { get; init; }
        public string? NormDirWithSep { get; init; }
        public string Title { get; init; }
        public string Source { get; init; }
    }

    /// <summary>GetFullPath + trim trailing '\' + lowercase - the shared path
    /// normalisation of the duplicate check. The try/catch keeps a path with illegal
    /// characters as itself rather than throwing out of the whole batch over one
    /// malformed row or candidate.</summary>
    private static string NormalizeFull(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return string.Empty;
        // Lowercasing with the invariant culture makes the comparison case-insensitive for both
        // exe paths and folder prefixes.
        try { return Path.GetFullPath(p).TrimEnd('\\').ToLowerInvariant(); }
        catch { return p.Trim().TrimEnd('\\').ToLowerInvariant(); }
    }

    /// <summary>Space-tokenised rejoin: casing is preserved (launch arguments can be
    /// case-sensitive) and only runs of spaces are collapsed, so "-a  -b" and "-a -b"
    /// compare equal while "-a" and "A" do not.</summary>
    private static string NormalizeArgs(string? args) =>
        string.Join(" ", (args ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
}
