/*
 * Keeps one game's save folder in step with the Epic cloud store. Before a launch, it lists the
 * cloud folder and compares the newest manifest and the local file hashes with the stored
 * baseline, then either does nothing, records a baseline, uploads, asks the user, or downloads.
 * After the game exits or at startup, it uploads a save that changed locally. Both entry points
 * take the same per-app semaphore, so a check, download or upload for one game never overlaps
 * another for that game. A download rebuilds files from chunks in a staging folder, verifies them,
 * backs up the folder, copies them in and records a baseline from a fresh listing; an upload sends
 * chunks and then the manifest through write links, checks every MD5 in a new listing, then
 * records the baseline. Most failures are logged and become a result carrying a notice key instead
 * of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The cloud save sync for one Epic game: before the game starts, the cloud's newest manifest
/// decides overwrite-or-keep; after the game exits, a save this device changed is uploaded.
/// Every failure degrades to "launch with a notice" — the game always starts.
///
/// Download (the cloud wins): list → manifest read → chunks decoded and the files rebuilt in a
/// staging folder, each checked against the manifest's SHA1 and size → save folder backup →
/// copy-in → one <see cref="EpicSaveBaseline"/> file from a fresh listing. A failure before the
/// copy leaves the save folder untouched.
/// Upload (this device wins): write links → chunk PUTs → the manifest → list again, every MD5
/// must match what was sent → baseline.
///
/// All remote calls go through deps.Source; the copy-in is a delegate too.
/// </summary>
public static class EpicCloudSaveSync
{
    /// <summary>
    /// Prefix of every log line written through the request's Log callback.
    /// </summary>
    private const string Tag = "[EpicCloudSave]";

    /// <summary>
    /// One gate per appName, created on first use and kept for the life of the process; ordinal
    /// comparison means names that differ only in case get separate gates.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.Ordinal);

    /// <summary>
    /// GetOrAdd may run the factory more than once in a race, but only one semaphore is stored and
    /// returned to every caller.
    /// </summary>
    private static SemaphoreSlim GateOf(string app) => Gates.GetOrAdd(app, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Before the launch of a ZD+ copy with a cloud save declaration.
    /// </summary>
    public static async Task<EpicCloudSaveResult> BeforeLaunchAsync(
        EpicCloudSaveRequest req, EpicCloudSaveDeps deps, CancellationToken ct)
    {
        // AfterExitAsync takes this same gate, so a pre-launch check waits for an upload of the
        // same game that is still running.
        var gate = GateOf(req.AppName);
        // The wait is capped at CheckTimeout; a false result means the gate was not taken, so this
        // path must not Release it. Cancelling ct throws out of the wait instead.
        if (!await gate.WaitAsync(req.CheckTimeout, ct).ConfigureAwait(false)) // an upload that will not end
        {
            req.Log?.Invoke($"{Tag} {req.AppName}: an upload of this game is still running; cloud save not checked, launching with a notice");
            return EpicCloudSaveResult.GoWith("epic_cloud_save_not_checked");
        }
        // Release happens only on the path that actually holds the gate.
        try { return await BeforeLaunchCoreAsync(req, deps, ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private static async Task<EpicCloudSaveResult> BeforeLaunchCoreAsync(EpicCloudSaveRequest req, EpicCloudSaveDeps deps, CancellationToken ct)
    {
        // Local helper so every line carries the tag and the app name.
        void Log(string line) => req.Log?.Invoke($"{Tag} {req.AppName}: {line}");
        var app = req.AppName;
        // A copy launched through Epic's own launcher is left to that launcher, and no notice is
        // shown.
        if (!req.ObdaVelCopy)
        {
            Log("launched through Epic's launcher; Epic syncs its saves");
            return EpicCloudSaveResult.Go;
        }
        // Only a declared false skips silently; any other value goes on to the check.
        if (req.DeclaresCloudSaves == false)
            return EpicCloudSaveResult.Go;
        // The name goes into cloud listing calls and into the local store, so only a plain name is
        // used.
        if (!EpicCloudSaveRules.IsPlainName(app))
        {
            Log("appName is not a plain name; cloud save not checked");
            return EpicCloudSaveResult.Go;
        }
        // Both ids are needed for the catalog folder lookup below; without them, the launch goes
        // ahead with a notice.
        if (string.IsNullOrEmpty(req.Namespace) || string.IsNullOrEmpty(req.CatalogItemId))
        {
            Log("no catalog ids on the owned row; cloud save not checked");
            return EpicCloudSaveResult.GoWith("epic_cloud_save_not_checked");
        }
        // The store reads and writes this app's baseline, staging folder, backups and remembered
        // sent manifests under DataRoot.
        var store = new EpicSaveStore(req.DataRoot);
        // These three stay null unless the check below sets them; manifest is read only when the
        // decision needs the cloud's file list.
        EpicCloudObject? manifestObject = null;
        EpicManifest? manifest = null;
        string? effective = null;
        // Times the whole check; its elapsed time also shrinks the budget left for an upload
        // before the launch.
        var sw = Stopwatch.StartNew();
        // Declared outside the using block so their values outlive it; every path that leaves the
        // try without returning has assigned them all.
        string accountId;
        EpicCloudSaveFolder lists;
        string folder;
        IReadOnlyDictionary<string, EpicCloudObject> objects;
        string? newest;
        EpicSaveBaseline? baseline;
        List<EpicLocalSaveFile> local;
        // Linked token: it cancels when the caller cancels or when CheckTimeout runs out, so
        // account, folder, listing and manifest read share one budget.
        using (var check = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            check.CancelAfter(req.CheckTimeout);
            try
            {
                accountId = await deps.Source.AccountIdAsync(check.Token).ConfigureAwait(false);
                var found = await deps.Source.FolderAsync(req.Namespace, req.CatalogItemId, check.Token).ConfigureAwait(false);
                if (found == null)
                {
                    Log("the catalog names no cloud save folder");
                    return EpicCloudSaveResult.Go;
                }
                lists = found;
                // Resolve expands the catalog's raw path using the account id and the known roots;
                // when it fails because of an unknown variable, folderVariable names that variable
                // for the log.
                var resolved = EpicCloudSaveRules.Resolve(found.Raw, accountId, deps.Roots, out var folderVariable);
                if (resolved == null)
                {
                    Log(folderVariable != null
                        ? $"the save folder uses the variable {folderVariable}, which is not known; not synced"
                        : "the save folder does not resolve to a usable path; not synced");
                    return EpicCloudSaveResult.GoWith("epic_cloud_save_not_checked");
                }
                // A resolved path outside the user profile is never read or written.
                if (!EpicCloudSaveRules.IsInsideProfile(resolved, deps.Roots.UserProfile))
                {
                    Log("the save folder resolves outside the user's profile; not synced");
                    return EpicCloudSaveResult.GoWith("epic_cloud_save_not_checked");
                }
                folder = resolved;
                objects = await deps.Source.ListAsync(accountId, app, check.Token).ConfigureAwait(false);
                // Null when the listing holds no manifest.
                newest = EpicCloudSaveRules.NewestManifest(objects);
                // A baseline in the old format gets the catalog folder added here before it is
                // used for the decision.
                baseline = EpicCloudSaveSync.RecordFolderIfMissing(store, app, store.ReadBaseline(app), lists, Log);
                // Local files are filtered by the same include and exclude lists as the cloud
                // files, so the two sides compare like with like.
                local = EpicCloudSaveRules.ListLocal(folder, lists.Include, lists.Exclude);
                if (newest != null)
                {
                    // EffectiveCloud can read the newest name differently when that manifest is
                    // this device's own upload that was never verified. Null means the cloud is
                    // treated as empty; another name means the decision uses that name instead.
                    var seen = store.EffectiveCloud(app, EpicCloudSaveRules.FileName(newest), baseline);
                    if (!string.Equals(seen, EpicCloudSaveRules.FileName(newest), StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"the cloud's newest save {EpicCloudSaveRules.FileName(newest)} is this device's own unverified upload; read as {seen ?? "no save"}");
                        if (seen == null)
                            newest = null;
                        else
                            effective = seen;
                    }
                }
                if (newest != null)
                {
                    manifestObject = objects[newest];
                    // The manifest is fetched only when there is no baseline, or when the newest
                    // name differs from the baseline's manifest and no override applies. When the
                    // cloud still holds what was last synced, cloudFiles stays null and no read is
                    // made.
                    if (baseline == null || (effective == null && !string.Equals(
                            EpicCloudSaveRules.FileName(newest), baseline.Manifest, StringComparison.OrdinalIgnoreCase)))
                    {
                        var bytes = await deps.Source.ReadAsync(manifestObject, check.Token).ConfigureAwait(false);
                        manifest = EpicManifest.Parse(bytes);
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Log($"cloud save not checked (no answer within {req.CheckTimeout.TotalSeconds:0} s); launching with a notice");
                return EpicCloudSaveResult.GoWith("epic_cloud_save_not_checked");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log($"cloud save not checked ({Reason(ex)}); launching with a notice");
                return EpicCloudSaveResult.GoWith("epic_cloud_save_not_checked");
            }
        }
        // Covers a cloud with no manifest and a newest manifest that was read as "no save" above.
        if (newest == null)
        {
            Log($"the cloud holds no save ({objects.Count} object(s)); nothing to do");
            return EpicCloudSaveResult.Go;
        }
        // Example: the newest key ends in B.manifest, but EffectiveCloud reads it as A.manifest,
        // so the decision and any baseline use A.manifest.
        var cloudName = effective ?? EpicCloudSaveRules.FileName(newest);
        // Null when the manifest was not read. Keys use forward slashes and ignore case; values
        // are lowercase hex SHA1, the form used for the local hashes.
        var cloudFiles = manifest?.Files
            .Where(x => EpicCloudSaveRules.Included(x.Name, lists.Include, lists.Exclude))
            .ToDictionary(x => x.Name.Replace('\\', '/'), x => Convert.ToHexString(x.Sha1).ToLowerInvariant(), StringComparer.OrdinalIgnoreCase);
        var localHashes = EpicCloudSaveRules.Hashes(local);
        var action = EpicCloudSaveRules.Decide(cloudName, cloudFiles, baseline, localHashes);
        // Text only for the log line below.
        var baselineText = baseline == null
            ? "none"
            : baseline.Manifest + (baseline.LocalPending ? " (local kept)" : "");

        // One summary line per check, with the chosen action, to show why it was chosen.
        var detail = $"cloud {cloudName}{(manifest != null ? $" ({manifest.Files.Count} file(s), {manifest.InstalledSize:N0} B)" : "")}, " +
                     $"this device {local.Count} file(s) {local.Sum(x => x.Size):N0} B, baseline {baselineText}; checked in {sw.ElapsedMilliseconds} ms";
        Log($"{detail} -> {action}");

        switch (action)
        {
        case EpicCloudSaveAction.Nothing:
            return EpicCloudSaveResult.Go;

        // The upload runs inside what remains of the check budget, so the launch is not held up
        // longer than CheckTimeout.
        case EpicCloudSaveAction.LocalChanged:
            Log("this device's save changed since the last sync and the cloud did not; uploading it before the launch");
            await UploadBeforeLaunchAsync(req, deps, store, accountId, folder, lists, local, objects, sw.Elapsed, Log, ct).ConfigureAwait(false);
            return EpicCloudSaveResult.Go;

        // The baseline takes the current local hashes under the cloud's name, with nothing
        // pending.
        case EpicCloudSaveAction.RecordBaseline:
            Record(store, app, cloudName, local, pending: false, deps.Now(), lists, Log);
            return EpicCloudSaveResult.Go;

        case EpicCloudSaveAction.Ask:
            // The cloud size is 0 when the manifest was not read; the local date is null when this
            // device holds no save file.
            var question = new EpicCloudSaveQuestion(
                EpicCloudSaveRules.CloudDate(manifestObject),
                manifest?.InstalledSize ?? 0,
                local.Count == 0 ? null : local.Max(x => x.LastWriteUtc),
                local.Sum(x => x.Size));
            // Ask is invoked without a null check; it has to be set whenever the decision can ask.
            var choice = await req.Ask!(question, ct).ConfigureAwait(false);
            Log($"asked: {choice}");
            // The caller receives Cancelled rather than a Go result.
            if (choice == EpicCloudSaveChoice.Cancel)
                return EpicCloudSaveResult.Cancelled;
            if (choice == EpicCloudSaveChoice.KeepLocal)
            {
                // The declared answer counts as "this device changed"; the save is uploaded
                // before the launch when the baseline could be written.
                var pending = new EpicSaveBaseline
                {
                    Manifest = cloudName, SyncedAt = deps.Now(),
                    Files = new Dictionary<string, string>(baseline?.Files ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                    LocalPending = true
                };
                // With no baseline written, nothing is uploaded, and the next launch compares
                // again from the old record.
                if (TryWrite(store, app, pending, lists, Log, $"baseline recorded: {cloudName} seen, this device's save kept and counted as changed"))
                    await UploadBeforeLaunchAsync(req, deps, store, accountId, folder, lists, local, objects, sw.Elapsed, Log, ct).ConfigureAwait(false);
                return EpicCloudSaveResult.Go;
            }
            // Ask answered with anything other than Cancel or KeepLocal, and any action not
            // matched above, leads to the download below.
            break; // DownloadCloud
        }

        // The manifest is left unread when the cloud name matched the baseline or an override
        // applied; the download cannot rebuild files without it.
        if (manifest == null)
        {
            Log("the cloud manifest was not read; nothing copied");
            return EpicCloudSaveResult.GoWith("epic_cloud_save_not_downloaded");
        }
        // Working and WorkDone bracket the download for the caller, and WorkDone runs even when
        // DownloadAsync throws.
        req.Working?.Invoke();
        // newest is the full manifest key here; DownloadAsync derives the chunk prefix from it.
        try { return await DownloadAsync(req, deps, store, folder, lists, objects, newest, manifest, Log, ct).ConfigureAwait(false); }
        finally { req.WorkDone?.Invoke(); }
    }

    /// <summary>
    /// After the launch (and at startup, for what a previous run left behind): a save this
    /// device changed since the last sync is uploaded.
    /// </summary>
    public static async Task AfterExitAsync(
        EpicCloudSaveRequest req, EpicCloudSaveDeps deps, bool atStartup, CancellationToken ct)
    {
        void Log(string line) => req.Log?.Invoke($"{Tag} {req.AppName}: {line}");
        var app = req.AppName;
        // Only changes the wording of the log lines.
        var when = atStartup ? "at startup" : "after the game exited";
        if (!req.ObdaVelCopy)
        {
            Log("launched through Epic's launcher; Epic syncs its saves");
            return;
        }
        if (req.DeclaresCloudSaves == false)
            return;
        // Failed preconditions return quietly after one log line; nothing is retried until the
        // next trigger.
        if (!EpicCloudSaveRules.IsPlainName(app) || string.IsNullOrEmpty(req.Namespace) || string.IsNullOrEmpty(req.CatalogItemId))
        {
            Log($"no usable appName or catalog ids; nothing uploaded {when}");
            return;
        }

        var store = new EpicSaveStore(req.DataRoot);
        // Read before the gate so that a startup pass with no recorded baseline does not wait on
        // the gate or scan the folder.
        var baseline = store.ReadBaseline(app);
        if (atStartup && baseline == null)
            return; // no record of this game's save folder on this device, so no long scan either
        var gate = GateOf(app);
        // Unlike the pre-launch check, this wait has no timeout; a cancel while waiting returns
        // without holding the gate.
        try { await gate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            try
            {
                EpicCloudSaveQuestion? question = null;
                // Read again under the gate because a check or download that held it may have
                // rewritten the baseline in the meantime.
                baseline = store.ReadBaseline(app);
                string account;
                string folder;
                EpicCloudSaveFolder lists;
                List<EpicLocalSaveFile> local;
                IReadOnlyDictionary<string, EpicCloudObject> objects;
                EpicUploadAction action;
                using (var check = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The check uses CheckTimeout; the upload itself gets UploadTimeout further
                    // down.
                    check.CancelAfter(req.CheckTimeout);
                    try
                    {
                        account = await deps.Source.AccountIdAsync(check.Token).ConfigureAwait(false);
                        var found = await deps.Source.FolderAsync(req.Namespace, req.CatalogItemId, check.Token).ConfigureAwait(false);
                        if (found == null)
                        {
                            Log("the catalog names no cloud save folder");
                            return;
                        }
                        lists = found;
                        var resolved = EpicCloudSaveRules.Resolve(found.Raw, account, deps.Roots, out var folderVariable);
                        // An unresolved path and one outside the profile share one exit and one
                        // log line here.
                        if (resolved == null || !EpicCloudSaveRules.IsInsideProfile(resolved, deps.Roots.UserProfile))
                        {
                            Log(folderVariable != null
                                ? $"the save folder uses the variable {folderVariable}, which is not known; not synced"
                                : "the save folder resolves outside the user's profile or to no usable path; not synced");
                            return;
                        }
                        folder = resolved;
                        local = EpicCloudSaveRules.ListLocal(folder, lists.Include, lists.Exclude);
                        var hashes = EpicCloudSaveRules.Hashes(local);
                        // Same upgrade as before the launch; it is skipped when there is no
                        // baseline.
                        baseline = EpicCloudSaveSync.RecordFolderIfMissing(store, app, baseline, lists, Log);
                        // With no local file, nothing is uploaded, even if the cloud holds a save.
                        if (local.Count == 0)
                        {
                            Log($"no save on this device {when}; nothing to upload");
                            return;
                        }
                        // An unchanged save returns before any cloud listing, so a trigger that
                        // changed nothing costs no request. A missing baseline always goes on to
                        // the listing.
                        if (baseline != null && !EpicCloudSaveRules.LocalChanged(baseline, hashes))
                        {
                            Log($"this device's save is unchanged since {baseline.Manifest} {when}; nothing to upload");
                            return;
                        }
                        objects = await deps.Source.ListAsync(account, app, check.Token).ConfigureAwait(false);
                        var newest = EpicCloudSaveRules.NewestManifest(objects);
                        var cloudName = newest == null ? null : EpicCloudSaveRules.FileName(newest);
                        // cloudName may be null here when the cloud holds no manifest.
                        var effective = store.EffectiveCloud(app, cloudName, baseline);
                        action = EpicCloudSaveRules.DecideUpload(effective, baseline, hashes);
                        Log($"{when}: cloud {cloudName ?? "empty"}{(effective != cloudName ? " (this device's own unverified upload)" : "")}, " +
                            $"this device {local.Count} file(s) {local.Sum(x => x.Size):N0} B, " +
                            $"baseline {(baseline == null ? "none" : baseline.Manifest + (baseline.LocalPending ? " (local kept)" : ""))} -> {action}");
                        // A question is prepared only after the game exited and when AskUpload is
                        // set; the manifest read for its size still counts against the check
                        // budget.
                        if (action == EpicUploadAction.Ask && !atStartup && req.AskUpload != null)
                        {
                            var manifestObject = objects[newest!];
                            var manifest = EpicManifest.Parse(await deps.Source.ReadAsync(manifestObject, check.Token).ConfigureAwait(false));
                            question = new EpicCloudSaveQuestion(EpicCloudSaveRules.CloudDate(manifestObject), manifest.InstalledSize,
                                local.Max(x => x.LastWriteUtc), local.Sum(x => x.Size));
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Timeouts and request failures return without uploading; the baseline is
                        // unchanged, so a later trigger sees the same change.
                        Log($"cloud save not checked {when} (no answer within {req.CheckTimeout.TotalSeconds:0} s); the next trigger tries again");
                        return;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Log($"cloud save not checked {when} ({Reason(ex)}); the next trigger tries again");
                        return;
                    }
                }
                if (action == EpicUploadAction.Nothing)
                    return;
                if (action == EpicUploadAction.Ask)
                {
                    // At startup, or with no AskUpload callback, the conflict is left to the next
                    // launch's question.
                    if (question == null)
                    {
                        Log("another device uploaded since this device's last sync; nothing uploaded, the next launch asks");
                        return;
                    }
                    // The answer is awaited outside the check budget, so the user may take as long
                    // as they need.
                    var choice = await req.AskUpload!(question, ct).ConfigureAwait(false);
                    Log($"asked: {choice}");
                    if (choice == EpicUploadChoice.DontUpload)
                    {
                        Log("not uploaded; the baseline stays as it was, so the next launch asks");
                        return;
                    }
                }
                // cloudBytes is the size of every object currently listed; UploadAsync adds the
                // new set to it to check the folder limit. The bool result is not needed here,
                // since UploadAsync logs and reports its own failures.
                await UploadAsync(req, deps, store, account, folder, lists, local, objects.Values.Sum(o => o.Size), req.UploadTimeout, Log, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log($"upload {when} failed ({Reason(ex)}); the next trigger tries again");
            }
        }
        finally { gate.Release(); }
    }

    private static async Task UploadBeforeLaunchAsync(
        EpicCloudSaveRequest req, EpicCloudSaveDeps deps, EpicSaveStore store, string account, string folder, EpicCloudSaveFolder lists,
        List<EpicLocalSaveFile> local, IReadOnlyDictionary<string, EpicCloudObject> objects, TimeSpan elapsed, Action<string> Log, CancellationToken ct)
    {
        // Reached from LocalChanged and KeepLocal even when the folder is empty, so it checks
        // again.
        if (local.Count == 0)
        {
            Log("no save on this device; nothing to upload");
            return;
        }
        // Example: CheckTimeout 30 s with 12.4 s already spent leaves a 17.6 s budget. Under 1 s,
        // the upload waits for the after-exit trigger.
        var budget = req.CheckTimeout - elapsed;
        if (budget < TimeSpan.FromSeconds(1))
        {
            Log("no time left in the check's budget; the save is uploaded after the game exits");
            return;
        }
        // Uploading and WorkDone let the caller show progress; WorkDone runs on every path.
        req.Uploading?.Invoke();
        try
        {
            await UploadAsync(req, deps, store, account, folder, lists, local, objects.Values.Sum(o => o.Size), budget, Log, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log($"upload before the launch failed ({Reason(ex)}); the next trigger tries again");
        }
        finally
        {
            req.WorkDone?.Invoke();
        }
    }

    /// <summary>
    /// Build → write links → chunk PUTs → the manifest only once every chunk PUT went through →
    /// a fresh list whose MD5s must match what was sent → the baseline. True only when the
    /// whole set is uploaded and verified.
    /// </summary>
    private static async Task<bool> UploadAsync(
        EpicCloudSaveRequest req, EpicCloudSaveDeps deps, EpicSaveStore store, string account, string folderRoot, EpicCloudSaveFolder lists,
        IReadOnlyList<EpicLocalSaveFile> local, long cloudBytes, TimeSpan budget, Action<string> Log, CancellationToken ct)
    {
        var app = req.AppName;
        // Every file is read fully into memory before anything is built or sent.
        var inputs = new List<EpicSaveFileInput>();
        try
        {
            foreach (var f in local)
            {
                // Rel uses forward slashes and is turned into a Windows path. The share flags let
                // the read succeed while another process still holds the file open for writing or
                // deletion.
                using var stream = new FileStream(Path.Combine(folderRoot, f.Rel.Replace('/', '\\')),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The length is taken once. ReadExactly throws EndOfStreamException, an
                // IOException, if the file shrinks before it is read, and that ends as a LocalRead
                // failure.
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                inputs.Add(new EpicSaveFileInput(f.Rel, bytes));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Stop(EpicUploadFailure.LocalRead, $"a save file could not be read ({ex.GetType().Name})");
        }
        // Build turns the inputs into chunks and a manifest stamped with the current UTC time, the
        // raw folder paths and freshly generated GUIDs.
        var built = EpicSaveWriter.Build(inputs, EpicSaveWriter.AppNameField(req.Namespace!, req.CatalogItemId!, app, account),
            deps.Now().UtcDateTime, lists.Raw, lists.RawMac, deps.NewGuid);
        // The order is kept through links, PUTs and verification, so the manifest is always sent
        // last.
        var sent = built.InUploadOrder.ToList(); // chunks first, then the manifest
        Log($"upload {built.ManifestFileName}: {inputs.Count} file(s) {inputs.Sum(i => i.Bytes.Length):N0} B " +
            $"({string.Join(", ", inputs.Select(i => $"{i.Rel} {i.Bytes.Length:N0} B"))}), {built.Chunks.Count} chunk(s), {built.TotalBytes:N0} B to send");

        var sw = Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(budget);
        try
        {
            // One write link is requested for every object in the set.
            var links = await deps.Source.WriteLinksAsync(account, app,
                sent.Select(s => s.Name).ToList(), cts.Token).ConfigureAwait(false);
            Log($"write links: {links.Links.Count} of {sent.Count}, folder throttled {links.FolderThrottled}, " +
                $"max file {(links.MaxFileSizeBytes < 0 ? "none" : $"{links.MaxFileSizeBytes:N0} B")}, max folder {(links.MaxFolderSizeBytes < 0 ? "none" : $"{links.MaxFolderSizeBytes:N0} B")}, {sw.ElapsedMilliseconds} ms");
            // Throttling, the size limits and missing links are all checked before any PUT, so a
            // refusal here leaves nothing new in the cloud.
            if (links.FolderThrottled)
                return Stop(EpicUploadFailure.Throttled, "the cloud says this game's folder is throttled");
            // A negative limit means the cloud sets none. Otherwise this is the first object over
            // the per-file limit.
            var tooBig = links.MaxFileSizeBytes >= 0 ? sent.FindIndex(s => s.Bytes.Length > links.MaxFileSizeBytes) : -1;
            if (tooBig >= 0)
                return Stop(EpicUploadFailure.TooLarge, $"{EpicCloudSaveRules.FileName(sent[tooBig].Name)} is {sent[tooBig].Bytes.Length:N0} B, over the {links.MaxFileSizeBytes:N0} B file limit");
            // Example: 3,000,000 B already listed plus 500,000 B to send against a 3,200,000 B
            // folder limit stops the upload as TooLarge.
            if (links.MaxFolderSizeBytes >= 0 && cloudBytes + built.TotalBytes > links.MaxFolderSizeBytes)
                return Stop(EpicUploadFailure.TooLarge, $"the folder would hold {cloudBytes + built.TotalBytes:N0} B, over its {links.MaxFolderSizeBytes:N0} B limit");
            var missing = sent.FindIndex(s => !links.Links.ContainsKey(s.Name));
            if (missing >= 0)
                return Stop(EpicUploadFailure.Refused, $"no write link for {EpicCloudSaveRules.FileName(sent[missing].Name)}");

            foreach (var (name, bytes) in sent)
            {
                // ManifestName is the object key; ManifestFileName is the short name used in the
                // baseline and the logs.
                var isManifest = name == built.ManifestName; // every chunk PUT has gone through when this runs
                var t = Stopwatch.StartNew();
                // PUTs run one at a time in upload order on the shared budget token.
                try { await deps.Source.PutAsync(links.Links[name], bytes, cts.Token).ConfigureAwait(false); }
                catch (EpicUploadRefusedException refusal)
                {
                    return Stop(EpicUploadFailure.Refused,
                        $"PUT {EpicCloudSaveRules.FileName(name)} answered HTTP {refusal.Status}" +
                        (isManifest ? "" : "; the manifest is not sent (the chunks already sent stay, unseen by readers)"));
                }
                Log($"PUT {(isManifest ? "manifest" : "chunk")} {EpicCloudSaveRules.FileName(name)} {bytes.Length:N0} B md5 {EpicCloudSaveRules.Md5Hex(bytes)} in {t.ElapsedMilliseconds} ms");
                if (isManifest)
                {
                    // The manifest is remembered as sent before it is verified; failing to
                    // remember it is only logged.
                    try { store.AddSent(app, built.ManifestFileName); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { Log($"sent manifest not remembered ({ex.GetType().Name})"); }
                }
            }

            // A fresh listing is the only proof of the upload: every object sent must appear in it
            // with the MD5 of the bytes that were sent.
            var after = await deps.Source.ListAsync(account, app, cts.Token).ConfigureAwait(false);
            foreach (var (name, bytes) in sent)
            {
                var read = EpicCloudSaveRules.ObjectFor(after, name);
                var sentMd5 = EpicCloudSaveRules.Md5Hex(bytes);
                if (read == null)
                    return Stop(EpicUploadFailure.Mismatch, $"{EpicCloudSaveRules.FileName(name)} is not in the list after the upload");
                // Hex case does not matter; a missing hash counts as a mismatch.
                if (!string.Equals(read.Hash, sentMd5, StringComparison.OrdinalIgnoreCase))
                    return Stop(EpicUploadFailure.Mismatch,
                        $"{EpicCloudSaveRules.FileName(name)}: the list says md5 {read.Hash ?? "none"}, the bytes sent {sentMd5}");
            }
            Log($"verified: {sent.Count} object(s), every MD5 matches; {sw.ElapsedMilliseconds} ms in all");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Stop(EpicUploadFailure.TimedOut,
                $"no answer within {budget.TotalSeconds:0} s");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A rejected sign-in is its own failure; a non-transient request failure or unreadable
            // JSON counts as Refused; anything else, transient errors included, is reported as
            // TimedOut.
            var why = ex is IEpicRequestFailure { CredentialsRejected: true } ? EpicUploadFailure.CredentialsRejected
                      : ex is IEpicRequestFailure { IsTransient: false } || ex is JsonException
                                ? EpicUploadFailure.Refused
                                : EpicUploadFailure.TimedOut;
            return Stop(why, Reason(ex));
        }

        // File hashes come from what was built and sent, not from a new scan, so a file that
        // changes after the read shows up as a local change next time.
        var recorded = new EpicSaveBaseline
        {
            Manifest = built.ManifestFileName,
            SyncedAt = deps.Now(),
            Files = new Dictionary<string, string>(built.FileSha1, StringComparer.OrdinalIgnoreCase),
            LocalPending = false
        };
        // When the baseline cannot be written, Uploaded is not raised and the method reports
        // failure even though the cloud holds the set.
        if (!TryWrite(store, app, recorded, lists, Log,
                $"baseline recorded: {built.ManifestFileName}, {built.FileSha1.Count} file(s), local no longer pending"))
            return false;
        req.Uploaded?.Invoke();
        return true;

        // The one Log line an upload that did not finish leaves, and the reason key for the UI.
        bool Stop(EpicUploadFailure why, string detail)
        {
            Log($"upload stopped: {detail}; the baseline stays as it was and the next trigger tries again");
            var reason = EpicCloudSaveMessages.ReasonKey(why);
            if (reason != null)
                req.UploadFailed?.Invoke(reason);
            return false;
        }
    }

    /// <summary>Backup, copy into the folder, then baseline only from a fresh listing.</summary>
    private static async Task<EpicCloudSaveResult> DownloadAsync(
        EpicCloudSaveRequest req, EpicCloudSaveDeps deps, EpicSaveStore store, string folder, EpicCloudSaveFolder lists,
        IReadOnlyDictionary<string, EpicCloudObject> objects, string manifestKey, EpicManifest manifest, Action<string> Log, CancellationToken ct)
    {
        var app = req.AppName;
        var mName = EpicCloudSaveRules.FileName(manifestKey);
        // The staging folder holds the rebuilt files until they are copied, so the save folder
        // changes only after every file has been verified.
        var staging = store.StagingOf(app);
        // Rebuilt in the staging folder and SHA1-checked against the manifest before anything is copied.
        var synced = new List<(EpicFileEntry Entry, string Rel, string Tmp, string Dst)>();
        var clock = Stopwatch.StartNew();
        Dictionary<EpicGuid, byte[]> windows;
        var chunkBytes = 0L;
        try
        {
            // Any leftover staging is removed before use so that stale files cannot be copied in.
            if (Directory.Exists(staging))
                Directory.Delete(staging, true); // left over from a run that stopped at the copy step
            Directory.CreateDirectory(staging);
            // The chunk keys of this manifest are looked for under the part of the key before
            // "/manifests/". For example, a/b/manifests/m.manifest gives the prefix a/b.
            var prefix = manifestKey[..manifestKey.IndexOf("/manifests/", StringComparison.OrdinalIgnoreCase)];
            windows = new Dictionary<EpicGuid, byte[]>();
            using (var dl = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Downloading chunks has its own DownloadTimeout, separate from the check budget
                // already spent.
                dl.CancelAfter(req.DownloadTimeout);
                // Chunks come through the cloud list only; a missing one fails this attempt.
                var needed = manifest.Files
                    .Where(f => EpicCloudSaveRules.Included(f.Name, lists.Include, lists.Exclude))
                    .SelectMany(f => f.Parts).Select(p => p.Guid).ToHashSet();
                foreach (var c in manifest.Chunks.Where(c => needed.Contains(c.Guid)))
                {
                    // The first key under the prefix that ends in .chunk and contains the chunk's
                    // GUID hex is taken; no match throws, so this attempt fails.
                    var key = objects.Keys.FirstOrDefault(k => k.StartsWith(prefix + "/", StringComparison.Ordinal)
                        && k.EndsWith(".chunk", StringComparison.OrdinalIgnoreCase)
                        && k.Contains(c.Guid.Hex, StringComparison.OrdinalIgnoreCase))
                              ?? throw new InvalidDataException($"chunk {c.Guid.Hex} is not in the cloud list");
                    var stored = await deps.Source.ReadAsync(objects[key], dl.Token).ConfigureAwait(false);
                    chunkBytes += stored.Length;
                    // The window is at least one byte even for a zero window size. Decode returns
                    // the count of bytes written, and a shorter result is trimmed to that count.
                    var window = new byte[Math.Max(c.WindowSize, 1)];
                    var n = EpicChunk.Decode(stored, stored.Length, c, window);
                    windows[c.Guid] = n == window.Length ? window : window[..n];
                }
            }
            foreach (var f in manifest.Files)
            {
                // The slash-normalised name is used for filtering and logs; TryResolve below
                // receives the name as stored in the manifest.
                var rel = f.Name.Replace('\\', '/');
                if (!EpicCloudSaveRules.Included(rel, lists.Include, lists.Exclude))
                    continue;
                // A name that does not resolve inside both the staging folder and the save folder
                // fails the whole download before anything is copied.
                if (!EpicDownloadEngine.TryResolve(staging, f.Name, out var tmpPath) || !EpicDownloadEngine.TryResolve(folder, f.Name, out var dstPath))
                    throw new InvalidDataException(rel + ": not a safe relative path");
                Directory.CreateDirectory(Path.GetDirectoryName(tmpPath)!);
                using var stream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None);
                foreach (var part in f.Parts)
                {
                    // The sum is computed in long so that a large offset plus size cannot wrap
                    // past the window length.
                    if (!windows.TryGetValue(part.Guid, out var window) || (long)part.Offset + part.Size > window.Length)
                        throw new InvalidDataException(rel + ": a part is outside its chunk");
                    stream.Write(window, (int)part.Offset, (int)part.Size);
                }
                // Closed explicitly so the bytes are flushed before the file is reopened for
                // hashing; the using would close it only at the end of the loop body.
                stream.Close();
                using var asStored = File.OpenRead(tmpPath);
                var written = asStored.Length;
                var hash = SHA1.HashData(asStored);
                // Both the size and the SHA1 must match the manifest entry; one mismatch stops the
                // whole download.
                if (written != f.Size || !hash.AsSpan().SequenceEqual(f.Sha1))
                    throw new InvalidDataException(rel + ": SHA1 or size differs from the manifest");
                synced.Add((f, rel, tmpPath, dstPath));
            }
            Log($"downloaded {mName}: {windows.Count} chunk(s) {chunkBytes:N0} B in {clock.ElapsedMilliseconds} ms; {synced.Count} file(s) rebuilt and verified ({string.Join(", ", synced.Select(x => $"{x.Rel} {x.Entry.Size:N0} B"))})");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Every failure before the backup deletes staging and leaves the save folder as it
            // was.
            Log($"cloud save not downloaded (no answer within {req.DownloadTimeout.TotalSeconds:0} s); the save folder is untouched");
            Cleanup(staging);
            return EpicCloudSaveResult.GoWith("epic_cloud_save_not_downloaded");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"cloud save not downloaded ({Reason(ex)}); the save folder is untouched");
            Cleanup(staging);
            return EpicCloudSaveResult.GoWith("epic_cloud_save_not_downloaded");
        }
        catch (OperationCanceledException)
        {
            // On cancellation by the caller, staging is still deleted before the exception
            // continues upward.
            Cleanup(staging);
            throw;
        }

        try
        {
            // The backup runs only after every file has been verified; it reports how many files
            // it moved, how many older backups it pruned and the backup's name.
            var (movedFiles, movedOlder, backupName) = store.Backup(app, folder, deps.Now());
            Log(movedFiles == 0
                ? "nothing to back up (the save folder is missing or empty)"
                : $"backed up {movedFiles} file(s) to saves-backup\\{app}\\{backupName}" +
                  (movedOlder > 0 ? $"; {movedOlder} older backup(s) removed" : ""));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"backup failed ({ex.GetType().Name}); the save folder is untouched");
            Cleanup(staging);
            return EpicCloudSaveResult.GoWith("epic_cloud_save_not_downloaded");
        }

        var copied = 0;
        try
        {
            // The save folder may be absent.
            Directory.CreateDirectory(folder);
            foreach (var (entry, rel, tmpPath, dstPath) in synced)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dstPath)!);
                // CopyIn is supplied by the caller. A failure partway leaves some new files beside
                // old ones, and the backup holds the previous save.
                deps.CopyIn(tmpPath, dstPath);
                copied++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"copy stopped after {copied} of {synced.Count} file(s) ({ex.GetType().Name}); the previous save is in the backup; no baseline recorded");
            Cleanup(staging);
            return EpicCloudSaveResult.GoWith("epic_cloud_save_copy_failed");
        }
        Log($"copied {copied} file(s) into the save folder");
        // Staging is removed once the copy succeeds; Cleanup ignores errors, and the next download
        // deletes any leftovers first.
        Cleanup(staging);

        List<EpicLocalSaveFile> after;
        // The baseline comes from what is actually on disk after the copy, so files outside the
        // cloud set that are still in the folder are part of it.
        try { after = EpicCloudSaveRules.ListLocal(folder, lists.Include, lists.Exclude); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"save folder not re-read ({ex.GetType().Name}); no baseline recorded (the next launch compares again)");
            // The launch goes ahead; with no baseline written, the next launch compares again.
            return EpicCloudSaveResult.Go;
        }
        Record(store, app, mName, after, pending: false, deps.Now(), lists, Log);
        return EpicCloudSaveResult.Go;
    }

    /// <summary>
    /// Hashes come from the given listing, and TryWrite attaches the folder lists.
    /// </summary>
    private static bool Record(EpicSaveStore store, string app, string mName, List<EpicLocalSaveFile> local, bool pending,
        DateTimeOffset now, EpicCloudSaveFolder? lists, Action<string> log) =>
        TryWrite(store, app, new EpicSaveBaseline
        {
            Manifest = mName, SyncedAt = now, Files = EpicCloudSaveRules.Hashes(local), LocalPending = pending
        }, lists, log, $"baseline recorded: {mName}, {local.Count} file(s)");

    /// <summary>Records the folder this install found in the catalog if the old format left it out.</summary>
    private static EpicSaveBaseline? RecordFolderIfMissing(
        EpicSaveStore store, string app, EpicSaveBaseline? baseline, EpicCloudSaveFolder lists, Action<string> log)
    {
        // Returns the baseline unchanged when there is none or when it already records a folder.
        if (baseline == null || baseline.RecordedFolder() != null)
            return baseline;
        var updated = baseline.WithFolder(lists);
        try
        {
            // Sent manifest names are read before the baseline is rewritten and added back
            // afterwards, so the rewrite keeps them.
            var sent = store.ReadSent(app);
            store.WriteBaseline(app, updated);
            foreach (var name in sent)
                store.AddSent(app, name);
            log("baseline written before 0.1.20.40 now records its save folder");
            return updated;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"save folder not recorded in the baseline ({ex.GetType().Name}); the next sync tries again");
            // The old baseline is returned so the current sync can still use it.
            return baseline;
        }
    }

    /// <summary>
    /// Writes the baseline with the folder lists attached and logs done on success. An IO or access
    /// error is logged and returns false, and no exception escapes.
    /// </summary>
    private static bool TryWrite(EpicSaveStore store, string app, EpicSaveBaseline b, EpicCloudSaveFolder? lists, Action<string> log, string done)
    {
        try
        {
            store.WriteBaseline(app, b.WithFolder(lists));
            log(done);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"baseline not written ({ex.GetType().Name}); the next launch compares again");
            return false;
        }
    }

    /// <summary>
    /// Best effort: a staging folder that cannot be deleted stays behind and is cleared at the
    /// start of the next download.
    /// </summary>
    private static void Cleanup(string staging)
    {
        try
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Turns an exception into a short log phrase. Arms are tried in order, so a request failure is
    /// described by its flags before the plain exception types are checked.
    /// </summary>
    private static string Reason(Exception ex) => ex switch
    {
        IEpicRequestFailure { CredentialsRejected: true } => "the stored sign-in was rejected",
        IEpicRequestFailure { IsTransient: true } => "network",
        IEpicRequestFailure => "request refused",
        EpicManifestException m => $"manifest unreadable: {m.Reason}",
        EpicChunkException => "a chunk failed its check",
        EpicUploadRefusedException r => $"a write link answered HTTP {r.Status}",
        InvalidDataException id => id.Message,
        HttpRequestException => "network",
        JsonException => "the list answer is unreadable",
        _ => ex.GetType().Name
    };
}
