/*
 * Tests exercise the store download and account code end to end with hand-built data.
 * EpicSaveWriter builds a real manifest and its chunks, which then serve as input for the manifest
 * reader, the chunk decoder, the update commit and a full install from an in-memory CDN. Other
 * tests pin decision tables for launch, prerequisites, cloud saves and token handling, mapping
 * each input combination to one enum outcome. Filesystem tests work in temp folders that a finally
 * block deletes, and network tests replace HTTP with fake handlers and delegates.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SybeTix.Services;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Epic;
using Xunit;

namespace SybeTix.Tests.Epic;

public class EpicManifestAndChunkTests
{
    /// <summary>
    /// Save payload whose bytes are compared after a round trip through manifest and chunk.
    /// </summary>
    private static readonly byte[] Save = Encoding.UTF8.GetBytes("slot 1: level 7");

    /// <summary>
    /// Builds a one-file save at a fixed UTC time so BuildVersion is predictable. The folder
    /// argument becomes the CloudSaveFolder custom field.
    /// </summary>
    private static EpicSaveBuilt Built() =>
        EpicSaveWriter.Build([new EpicSaveFileInput("Saves/slot1.sav", Save)], "ns:item:App:acc",
            new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), "{AppData}/Game", "");

    [Fact]
    public void A_written_save_reads_back_through_manifest_and_chunk()
    {
        var built = Built();
        var m = EpicManifest.Parse(built.Manifest);

        // BuildVersion is the build time formatted as year.month.day-hour.minute.second.
        Assert.Equal("2026.01.02-03.04.05", m.BuildVersion);
        Assert.Equal("{AppData}/Game", m.CustomFields["CloudSaveFolder"]);
        var file = Assert.Single(m.Files);
        var chunk = Assert.Single(m.Chunks);
        // The path the manifest computes for its chunk must equal the path the writer filed the
        // chunk under.
        Assert.Equal(built.Chunks[0].Cdn, m.ChunkPath(chunk));

        var window = new byte[chunk.WindowSize];
        // Decode returns the count of bytes written, here the writer's full Window. The file's
        // single part gives the offset and length of the save inside that buffer.
        var n = EpicChunk.Decode(built.Chunks[0].Bytes, built.Chunks[0].Bytes.Length, chunk, window);
        var part = Assert.Single(file.Parts);
        Assert.Equal(EpicSaveWriter.Window, n);
        Assert.Equal(Save, window.AsSpan((int)part.Offset, (int)part.Size).ToArray());
        // The file's hash is the SHA-1 of the save bytes.
        Assert.Equal(SHA1.HashData(Save), file.Sha1);
    }

    [Fact]
    public void A_chunk_for_another_guid_with_a_damaged_body_or_another_sha1_is_refused()
    {
        var built = Built();
        var chunk = Assert.Single(EpicManifest.Parse(built.Manifest).Chunks);
        var bytes = built.Chunks[0].Bytes;
        // A chunk info whose GUID differs only in part A, with the same window size, is refused. A
        // body with one byte near its end flipped is refused as well.
        var other = new EpicChunkInfo { Guid = chunk.Guid with { A = chunk.Guid.A + 1 }, WindowSize = chunk.WindowSize };
        Assert.Throws<EpicChunkException>(() => EpicChunk.Decode(bytes, bytes.Length, other, new byte[chunk.WindowSize]));

        var damaged = (byte[])bytes.Clone();
        damaged[^5] ^= 0xFF;
        Assert.Throws<EpicChunkException>(() => EpicChunk.Decode(damaged, damaged.Length, chunk, new byte[chunk.WindowSize]));

        // The body inflates cleanly, but the manifest lists another SHA1 for it.
        chunk.Sha1[0] ^= 0xFF;
        // Changing the SHA-1 held in the parsed manifest is enough to make the intact body fail,
        // with this exact message.
        var refused = Assert.Throws<EpicChunkException>(() => EpicChunk.Decode(bytes, bytes.Length, chunk, new byte[chunk.WindowSize]));
        Assert.Equal("SHA1 differs from the manifest", refused.Message);
    }

    [Fact]
    public void Manifest_reader_refuses_json_encrypted_and_corrupt_bodies()
    {
        var raw = Built().Manifest;
        // A JSON manifest is refused as an unsupported manifest version.
        Assert.Equal(EpicDownloadReason.UnsupportedManifestVersion,
            Assert.Throws<EpicManifestException>(() => EpicManifest.Parse(Encoding.ASCII.GetBytes("{\"ManifestFileVersion\":1}"))).Reason);

        var encrypted = (byte[])raw.Clone();
        // Setting this one header bit makes the reader treat the manifest as encrypted and refuse
        // it.
        encrypted[36] |= 0x02;
        Assert.Equal(EpicDownloadReason.EncryptedManifest, Assert.Throws<EpicManifestException>(() => EpicManifest.Parse(encrypted)).Reason);

        var corrupt = (byte[])raw.Clone();
        corrupt[20] ^= 0xFF; // inside the body SHA1
        Assert.Equal(EpicDownloadReason.ManifestUnreadable, Assert.Throws<EpicManifestException>(() => EpicManifest.Parse(corrupt)).Reason);
    }

    [Fact]
    public void Save_writer_crc_is_standard_crc32() =>
        Assert.Equal(0xCBF43926u, EpicSaveWriter.Crc32(Encoding.ASCII.GetBytes("123456789")));
}

public class EpicInstallFolderTests
{
    /// <summary>
    /// Only the plain relative path passes. Parent steps, a drive root, an empty segment, a
    /// reserved device name, a trailing dot and a wildcard character are each refused.
    /// </summary>
    [Theory]
    [InlineData("Bin/Game.exe", true)]
    [InlineData("../Game.exe", false)]
    [InlineData("C:/Game.exe", false)]
    [InlineData("Bin//Game.exe", false)]
    [InlineData("Bin/CON.txt", false)]
    [InlineData("Bin/Game.exe.", false)]
    [InlineData("Bin/Ga?me.exe", false)]
    public void Relative_path_rule(string path, bool safe) => Assert.Equal(safe, EpicDownloadEngine.IsSafeRelativePath(path));

    [Fact]
    public void Folder_names_are_cleaned_and_fall_back_to_the_app_name()
    {
        // Leading parent steps are dropped, the inner separator becomes an underscore and the
        // trailing dot is removed. A name with nothing usable left falls back to the app name, and
        // if that is unusable too, to EpicGame.
        Assert.Equal("Studio_My Game", EpicInstallFolderRule.FolderNameFor("../Studio/My Game.", "app"));
        Assert.Equal("app", EpicInstallFolderRule.FolderNameFor(" .. ", "app"));
        Assert.Equal("EpicGame", EpicInstallFolderRule.FolderNameFor(null, "/"));
        // A reserved device name gets a leading underscore.
        Assert.Equal("_NUL", EpicInstallFolderRule.FolderNameFor("NUL", "app"));
    }

    [Fact]
    public void A_folder_is_free_resumable_or_taken()
    {
        var dir = Directory.CreateTempSubdirectory("epic-folder").FullName;
        try
        {
            // A folder that does not exist is free, while one holding an unrelated file is taken.
            Assert.Equal(EpicFolderUse.Free, EpicInstallFolderRule.Classify(Path.Combine(dir, "none"), "App"));
            File.WriteAllText(Path.Combine(dir, "other.txt"), "x");
            Assert.Equal(EpicFolderUse.Taken, EpicInstallFolderRule.Classify(dir, "App"));
            // A state file for App plus a manifest mark the folder as a resumable install of the
            // same app. The same folder counts as taken for any other app.
            Directory.CreateDirectory(EpicInstallFiles.FolderOf(dir));
            new EpicDownloadStateFile { AppName = "App" }.Write(EpicInstallFiles.StateOf(dir));
            File.WriteAllBytes(EpicInstallFiles.ManifestOf(dir), [1]);
            Assert.Equal(EpicFolderUse.ResumesSameInstall, EpicInstallFolderRule.Classify(dir, "App"));
            Assert.Equal(EpicFolderUse.Taken, EpicInstallFolderRule.Classify(dir, "Other"));
        }
        finally { Directory.Delete(dir, true); }
    }
}

public class EpicUpdateCommitTests
{
    /// <summary>
    /// Builds a manifest for the given files at a time set by day, so the two builds get different
    /// build versions.
    /// </summary>
    private static byte[] Manifest(int day, params (string Rel, string Text)[] files) =>
        EpicSaveWriter.Build(files.Select(f => new EpicSaveFileInput(f.Rel, Encoding.UTF8.GetBytes(f.Text))).ToList(), "App",
            new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc), "", "").Manifest;

    /// <summary>An installed build (a.txt, gone.txt) with a staged update that changes a.txt, adds b.txt and drops gone.txt.</summary>
    private static string Staged()
    {
        var dir = Directory.CreateTempSubdirectory("epic-update").FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "old a");
        File.WriteAllText(Path.Combine(dir, "gone.txt"), "gone");
        Directory.CreateDirectory(EpicInstallFiles.StagingOf(dir));
        File.WriteAllBytes(EpicInstallFiles.ManifestOf(dir), Manifest(1, ("a.txt", "old a"), ("gone.txt", "gone")));
        var record = new EpicInstallRecord(1, "App", "ns", "item", "App", "old", "", "", 17, "a.txt", "", 9, 2, null, [], "", "", "",
                                           DateTimeOffset.UtcNow);
        File.WriteAllBytes(EpicInstallFiles.RecordOf(dir), JsonSerializer.SerializeToUtf8Bytes(record));
        var next = Manifest(2, ("a.txt", "new a"), ("b.txt", "new b"));
        File.WriteAllBytes(EpicInstallFiles.UpdateManifestOf(dir), next);
        File.WriteAllText(Path.Combine(EpicInstallFiles.StagingOf(dir), "a.txt"), "new a");
        File.WriteAllText(Path.Combine(EpicInstallFiles.StagingOf(dir), "b.txt"), "new b");
        new EpicDownloadStateFile
        {
            // The update state ties the staging to the next manifest through its SHA-1 hex. It
            // also records two files, one chunk and packed verification ticks for both files.
            AppName = "App", ManifestHash = Convert.ToHexString(SHA1.HashData(next)), FileCount = 2, ChunkCount = 1,
            FilesVerified = Convert.ToBase64String(EpicDownloadStateFile.PackTicks([1, 1])),
        }.Write(EpicInstallFiles.UpdateStateOf(dir));
        return dir;
    }

    [Fact]
    public void An_interrupted_commit_resumes_from_its_journal()
    {
        var dir = Staged();
        try
        {
            // The fourth argument is a callback the commit calls while placing files. Throwing
            // from it interrupts the commit after a.txt has been replaced.
            Assert.True(EpicUpdateCommit.HasUpdate(dir));
            Assert.Throws<InvalidOperationException>(() =>
                EpicUpdateCommit.Commit(dir, "App", null, _ => throw new InvalidOperationException("power lost"), null));
            // The interrupted commit leaves a journal listing the files to place and to remove,
            // and a.txt already holds the new content.
            Assert.True(EpicUpdateCommit.Pending(dir));
            var journal = EpicUpdateCommit.ReadJournal(dir)!;
            Assert.Equal(["a.txt", "b.txt"], journal.Place);
            Assert.Equal(["gone.txt"], journal.Remove);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(dir, "a.txt")));

            // A second Commit resumes from the journal: it places b.txt, removes gone.txt and
            // clears the staged update. The record and the installed manifest then carry the
            // journal's target build.
            var done = EpicUpdateCommit.Commit(dir, "App", null, null, null);

            Assert.Equal(EpicCommitOutcome.Done, done.Outcome);
            Assert.Equal("new b", File.ReadAllText(Path.Combine(dir, "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "gone.txt")));
            Assert.False(EpicUpdateCommit.HasUpdate(dir));
            Assert.Equal(journal.ToBuild, EpicInstalledGames.ReadRecord(dir).BuildVersion);
            Assert.Equal(journal.ToBuild, EpicManifest.Parse(File.ReadAllBytes(EpicInstallFiles.ManifestOf(dir))).BuildVersion);
            // With nothing staged any more, a further Commit does nothing and reports
            // NothingStaged.
            Assert.Equal(EpicCommitOutcome.NothingStaged, EpicUpdateCommit.Commit(dir, "App", null, null, null).Outcome);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void A_staging_with_a_file_still_owed_needs_the_download()
    {
        var dir = Staged();
        try
        {
            // With b.txt missing from staging, Commit stops before writing a journal, so the
            // installed a.txt keeps its old content.
            File.Delete(Path.Combine(EpicInstallFiles.StagingOf(dir), "b.txt"));
            Assert.Equal(EpicCommitOutcome.NeedsDownload, EpicUpdateCommit.Commit(dir, "App", null, null, null).Outcome);
            Assert.False(EpicUpdateCommit.Pending(dir));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// A commit may run when the game is not running, or while it runs only for that game's own
    /// launch.
    /// </summary>
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void Commit_waits_for_a_running_game_except_at_its_own_launch(bool running, bool forLaunch, bool may) =>
        Assert.Equal(may, EpicUpdateCommit.MayCommit(running, forLaunch));
}

public class EpicLaunchTests
{
    /// <summary>
    /// A linked account whose exchange succeeds launches with a ticket, while a missing link
    /// without a required token launches bare with LinkNeeded. A required token with the service
    /// unreachable, a rejected exchange or a rejected ownership check refuses. Rejected credentials
    /// refuse and ask for a new link.
    /// </summary>
    [Theory]
    [InlineData(false, EpicLinkState.Linked, EpicCallOutcome.Ok, EpicCallOutcome.NotTried, EpicLaunchMode.WithTicket, EpicLaunchReason.None)]
    [InlineData(false, EpicLinkState.Missing, EpicCallOutcome.NotTried, EpicCallOutcome.NotTried, EpicLaunchMode.Bare, EpicLaunchReason.LinkNeeded)]
    [InlineData(true, EpicLinkState.Unreachable, EpicCallOutcome.NotTried, EpicCallOutcome.NotTried, EpicLaunchMode.Refused, EpicLaunchReason.NoNetwork)]
    [InlineData(false, EpicLinkState.Linked, EpicCallOutcome.Rejected, EpicCallOutcome.NotTried, EpicLaunchMode.Refused, EpicLaunchReason.ExchangeRejected)]
    [InlineData(true, EpicLinkState.Linked, EpicCallOutcome.Ok, EpicCallOutcome.Rejected, EpicLaunchMode.Refused, EpicLaunchReason.OwnershipRejected)]
    [InlineData(true, EpicLinkState.Linked, EpicCallOutcome.Ok, EpicCallOutcome.CredentialsRejected, EpicLaunchMode.Refused, EpicLaunchReason.LinkNeeded)]
    public void Launch_decision(bool token, EpicLinkState link, EpicCallOutcome exchange, EpicCallOutcome ownership, EpicLaunchMode mode, EpicLaunchReason why) =>
        Assert.Equal(new EpicLaunchDecision(mode, why), EpicLaunchRules.Decide(token, link, exchange, ownership));

    [Fact]
    public void Token_requirement_prefers_the_refresh_then_the_record_then_yes()
    {
        // The first value decides when it is set and the second decides when only it is set. With
        // neither set, a token is required.
        Assert.False(EpicLaunchRules.TokenRequired(true, false));
        Assert.False(EpicLaunchRules.TokenRequired(false, null));
        Assert.True(EpicLaunchRules.TokenRequired(null, null));
    }
}

public class EpicPrerequisiteTests
{
    /// <summary>
    /// Builds an install record that needs the VCRedist.x64 prerequisite, run from path with
    /// /quiet. doneFor fills the record's last field, which the AlreadyDone case sets.
    /// </summary>
    private static EpicInstallRecord Record(string path, string doneFor = null) =>
        new(1, "App", "ns", "item", "App", "1", "", "", 17, "Game.exe", "", 1, 1, null, ["VCRedist.x64"], "VC", path, "/quiet",
            DateTimeOffset.UtcNow, doneFor);

    [Fact]
    public void Prerequisite_plan()
    {
        var vc = Record("Redist/VC_redist.x64.exe");
        VcRuntimeVersion? covered = new VcRuntimeVersion(true, 14, 40, 0, 0);
        // false as the first argument gives LauncherInstall and an empty installer path needs
        // nothing. A record marked done for the same ids is skipped, and otherwise the registry
        // version is compared with the installer's.
        Assert.Equal(EpicPrerequisiteStep.LauncherInstall, EpicPrerequisiteRules.Decide(false, vc, () => null, () => null));
        Assert.Equal(EpicPrerequisiteStep.None, EpicPrerequisiteRules.Decide(true, Record(""), () => null, () => null));
        Assert.Equal(EpicPrerequisiteStep.AlreadyDone, EpicPrerequisiteRules.Decide(true, Record("x.exe", "ids:VCRedist.x64"), () => null, () => null));
        // 14.40 present covers an installer of 14.38 but not one of 14.42, which must then run.
        Assert.Equal(EpicPrerequisiteStep.SatisfiedByRegistry, EpicPrerequisiteRules.Decide(true, vc, () => covered, () => new Version(14, 38)));
        Assert.Equal(EpicPrerequisiteStep.Run, EpicPrerequisiteRules.Decide(true, vc, () => covered, () => new Version(14, 42)));
    }

    /// <summary>
    /// Exit codes map to outcomes, except when the start itself failed. Then there is no exit code
    /// and the start error decides.
    /// </summary>
    [Theory]
    [InlineData(null, 0, EpicPrerequisiteOutcome.Succeeded)]
    [InlineData(null, 3010, EpicPrerequisiteOutcome.SucceededRestartNeeded)]
    [InlineData(null, 1618, EpicPrerequisiteOutcome.AnotherInstallInProgress)]
    [InlineData(null, 5100, EpicPrerequisiteOutcome.Failed)]
    [InlineData(1223, null, EpicPrerequisiteOutcome.Declined)]
    public void Installer_exit_mapping(int? startError, int? exit, EpicPrerequisiteOutcome outcome) =>
        Assert.Equal(outcome, EpicPrerequisiteRules.MapExit(new EpicPrerequisiteStart(exit, startError)));

    /// <summary>
    /// A relative path that climbs out of the install folder resolves to null instead of a path.
    /// </summary>
    [Fact]
    public void Installer_path_stays_inside_the_install() =>
        Assert.Null(EpicPrerequisiteRules.ResolveInstaller(Path.GetTempPath(), "../evil.exe"));
}

public class EpicCloudSaveRuleTests
{
    /// <summary>
    /// A and B hold the same save file with different hashes, so comparing the two sees a change.
    /// </summary>
    private static readonly Dictionary<string, string> A = new() { ["s.sav"] = "aa" };
    private static readonly Dictionary<string, string> B = new() { ["s.sav"] = "bb" };
    /// <summary>
    /// Baseline recorded for the named cloud manifest. Files is a case-insensitive copy of A, and
    /// pending sets LocalPending.
    /// </summary>
    private static EpicSaveBaseline Base(string manifest, bool pending = false) =>
        new() { Manifest = manifest, Files = new(A, StringComparer.OrdinalIgnoreCase), LocalPending = pending };

    [Fact]
    public void Download_decision_before_a_launch()
    {
        // The arguments are the cloud manifest, a cloud file map, the stored baseline and the
        // local files. Without a cloud save nothing happens. With no baseline, an empty local
        // folder downloads, identical files only record a baseline and differing files ask.
        Assert.Equal(EpicCloudSaveAction.Nothing, EpicCloudSaveRules.Decide(null, null, null, A));
        Assert.Equal(EpicCloudSaveAction.Download, EpicCloudSaveRules.Decide("m1", A, null, new Dictionary<string, string>()));
        Assert.Equal(EpicCloudSaveAction.RecordBaseline, EpicCloudSaveRules.Decide("m1", A, null, A));
        Assert.Equal(EpicCloudSaveAction.Ask, EpicCloudSaveRules.Decide("m1", B, null, A));
        // With a baseline, a newer cloud manifest over unchanged local files downloads. The same
        // manifest in other case with changed local files reports LocalChanged, and a pending
        // baseline asks.
        Assert.Equal(EpicCloudSaveAction.Download, EpicCloudSaveRules.Decide("m2", null, Base("m1"), A));
        Assert.Equal(EpicCloudSaveAction.LocalChanged, EpicCloudSaveRules.Decide("M1", null, Base("m1"), B));
        Assert.Equal(EpicCloudSaveAction.Ask, EpicCloudSaveRules.Decide("m2", null, Base("m1", pending: true), A));
    }

    [Fact]
    public void Upload_decision_after_a_session()
    {
        // The arguments are the cloud manifest, the baseline and the local files. No local files
        // means nothing to upload, no cloud save means upload, and a cloud save without a baseline
        // asks. Files equal to the baseline need nothing; changed files upload while the cloud
        // still matches the baseline, and ask once it has moved.
        Assert.Equal(EpicUploadAction.Nothing, EpicCloudSaveRules.DecideUpload("m1", null, new Dictionary<string, string>()));
        Assert.Equal(EpicUploadAction.Upload, EpicCloudSaveRules.DecideUpload(null, null, A));
        Assert.Equal(EpicUploadAction.Ask, EpicCloudSaveRules.DecideUpload("m1", null, A));
        Assert.Equal(EpicUploadAction.Nothing, EpicCloudSaveRules.DecideUpload("m1", Base("m1"), A));
        Assert.Equal(EpicUploadAction.Upload, EpicCloudSaveRules.DecideUpload("m1", Base("m1"), B));
        Assert.Equal(EpicUploadAction.Ask, EpicCloudSaveRules.DecideUpload("m2", Base("m1"), B));
    }
}

public class EpicSignInTests
{
    /// <summary>
    /// Access expires in an hour and refresh in 30 days. The refresh token is built from the access
    /// one, so a rotated pair is recognisable.
    /// </summary>
    private static EpicTokens Tokens(string access) => new()
    {
        AccessToken = access, RefreshToken = "r-" + access, AccountId = "acc",
        AccessExpiresAt = DateTimeOffset.UtcNow.AddHours(1), RefreshExpiresAt = DateTimeOffset.UtcNow.AddDays(30),
    };

    [Fact]
    public async Task A_401_gets_one_refresh_and_one_retry_and_the_rotated_pair_is_saved()
    {
        EpicTokens saved = null;
        var refreshes = 0;
        // The delegates supply the stored pair, receive the saved pair and count refreshes.
        var session = new EpicTokenSession(() => Tokens("old"), t => saved = t, () => { },
            (t, ct) => { refreshes++; return Task.FromResult(Tokens("new")); });
        var seen = new List<string>();

        // A factory builds the request so it can be sent again after the refresh, because an
        // HttpRequestMessage can be sent only once. The first send answers 401 and the second
        // answers 200 with one byte.
        var body = await session.SendAuthorizedAsync(() => new HttpRequestMessage(HttpMethod.Get, "https://example.invalid/"),
            (request, ct) =>
            {
                seen.Add(request.Headers.Authorization!.Parameter);
                return Task.FromResult(new HttpResponseMessage(seen.Count == 1 ? HttpStatusCode.Unauthorized : HttpStatusCode.OK)
                    { Content = new ByteArrayContent([42]) });
            }, "library", CancellationToken.None);

        // The body arrives after exactly one refresh, the header carried the old and then the new
        // token, and the new pair was saved.
        Assert.Equal([42], body);
        Assert.Equal(["old", "new"], seen);
        Assert.Equal(1, refreshes);
        Assert.Equal("new", saved.AccessToken);
    }

    [Fact]
    public async Task A_rejected_refresh_asks_for_a_new_sign_in_and_a_transient_one_does_not()
    {
        var expired = Tokens("old");
        expired.AccessExpiresAt = DateTimeOffset.UtcNow;
        // Fail produces a refresh that throws EpicAuthException with the given reason.
        Task<EpicTokens> Fail(LinkFailureReason reason) => Task.FromException<EpicTokens>(new EpicAuthException(reason, "refused"));

        // 400 classifies as a rejected refresh and 503 as a transient one, and StatusFor turns
        // them into TokenExpired and ProviderDown.
        var rejected = await Assert.ThrowsAsync<EpicAuthException>(() =>
            new EpicTokenSession(() => expired, _ => { }, () => { }, (t, ct) => Fail(EpicAuthClient.Classify(HttpStatusCode.BadRequest))).GetValidAsync());
        var transient = await Assert.ThrowsAsync<EpicAuthException>(() =>
            new EpicTokenSession(() => expired, _ => { }, () => { }, (t, ct) => Fail(EpicAuthClient.Classify(HttpStatusCode.ServiceUnavailable))).GetValidAsync());

        Assert.Equal(AccountStatus.TokenExpired, EpicTokenSession.StatusFor(true, rejected));
        Assert.Equal(AccountStatus.ProviderDown, EpicTokenSession.StatusFor(true, transient));
    }

    [Fact]
    public void The_final_page_gives_its_code_and_never_logs_it()
    {
        // The final page is JSON whose authorizationCode becomes Code. The page's ToString leaves
        // the code out.
        var page = EpicAuthPage.ParseFinalPage("{\"redirectUrl\":\"https://x\",\"authorizationCode\":\"c0de\",\"sid\":null}");
        Assert.Equal((EpicPageOutcome.Code, "c0de"), (page.Outcome, page.Code));
        Assert.DoesNotContain("c0de", page.ToString());
        // A null code gives NoCode, and non-JSON gives Unreadable.
        Assert.Equal(EpicPageOutcome.NoCode, EpicAuthPage.ParseFinalPage("{\"authorizationCode\":null}").Outcome);
        Assert.Equal(EpicPageOutcome.Unreadable, EpicAuthPage.ParseFinalPage("<html>sign in</html>").Outcome);
        Assert.True(EpicAuthPage.IsRedirectPage(new Uri("https://www.epicgames.com/id/api/redirect?clientId=x")));
        // Cookie domains match with a leading dot and in any case, while a name that merely ends
        // in the same letters is refused.
        Assert.True(EpicAuthPage.IsEpicCookieDomain(".store.EpicGames.com"));
        Assert.False(EpicAuthPage.IsEpicCookieDomain("notepicgames.com"));
    }
}

public class EpicLibraryTests
{
    /// <summary>
    /// Catalog answer with a game id1 and a DLC dlc1 whose main game is id1.
    /// </summary>
    private const string Catalog =
        "{\"id1\":{\"title\":\"Game\",\"categories\":[{\"path\":\"games\"}],\"customAttributes\":{\"FolderName\":{\"value\":\"G\"}}}," +
        "\"dlc1\":{\"categories\":[{\"path\":\"addons\"}],\"mainGameItem\":{\"id\":\"id1\"}}}";

    [Fact]
    public async Task Library_resolves_against_the_catalog_and_keeps_the_cache_of_an_unread_namespace()
    {
        // A cached entry, 30 days old, for the namespace whose fetch will fail.
        var stale = new EpicCatalogEntry("bad", "x", EpicItemKind.Game, "games", "Old", null, null, null, DateTimeOffset.UtcNow.AddDays(-30));
        var stored = new List<EpicCatalogEntry>();
        // The resolver reads the cache, stores fresh entries through stored.AddRange and fetches
        // per namespace; the "bad" namespace throws.
        var resolver = new EpicCatalogResolver(() => new() { [("bad", "x")] = stale }, stored.AddRange,
            (ns, ids, ct) => ns == "bad" ? Task.FromException<byte[]>(new FormatException()) : Task.FromResult(Encoding.UTF8.GetBytes(Catalog)));
        // Four owned records: a game, its DLC, one in the failing namespace and one with a blank
        // namespace.
        List<EpicLibraryRecord> records = [new("ns", "id1", "app1"), new("ns", "dlc1", "dlc"), new("bad", "x", "appx"), new("", "y", "appy")];

        var resolution = await resolver.ResolveAsync(EpicLibrary.KeysToResolve(records), CancellationToken.None);
        var owned = EpicLibrary.BuildOwned(records, resolution.Entries, new Dictionary<string, int> { ["app1"] = 5 }, DateTime.UtcNow, out var counts);

        // Two entries are fetched and stored, and one namespace fails. app1 and appx are owned,
        // with appx kept from the stale cache, and app1 takes its 5 playtime minutes. One DLC and
        // one incomplete record are counted, and neither dlc nor appy is listed.
        Assert.Equal((2, 1), (resolution.Fetched, resolution.FailedNamespaces));
        Assert.Equal(2, stored.Count);
        Assert.Equal(["app1", "appx"], owned.Select(g => g.ProviderGameId));
        Assert.Equal(5, owned[0].PlaytimeMinutes);
        Assert.Equal((1, 1), (counts.Dlc, counts.Incomplete));
    }
}

public class EpicInstallTests
{
    /// <summary>
    /// Answers every authorized request with the fixed body, which here is the build location JSON.
    /// </summary>
    private sealed class Location(byte[] body) : IEpicAuthorizedRequests
    {
        public Task<byte[]> SendAuthorizedAsync(Func<HttpRequestMessage> build,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send, string step, CancellationToken ct) => Task.FromResult(body);
    }

    /// <summary>
    /// In-memory CDN that serves a body by absolute URI and answers 404 for anything else.
    /// </summary>
    private sealed class Cdn(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task An_install_rebuilds_the_files_from_their_chunks_and_an_uninstall_removes_them()
    {
        var game = Encoding.UTF8.GetBytes("game data");
        var built = EpicSaveWriter.Build([new EpicSaveFileInput("Bin/data.pak", game)], "App", DateTime.UtcNow, "", "");
        // Lower-case hex SHA-1 of the manifest, the form the location JSON carries and the install
        // record later holds.
        var hash = Convert.ToHexString(SHA1.HashData(built.Manifest)).ToLowerInvariant();
        var cdn = new Dictionary<string, byte[]> { ["https://cdn.test/App/m.manifest"] = built.Manifest };
        // Chunks sit under the same base URI as the manifest, where the engine requests them.
        foreach (var (path, bytes) in built.Chunks) cdn["https://cdn.test/App/" + path] = bytes;
        // Location answer naming build b1, the manifest hash and the manifest's URI.
        var location = Encoding.UTF8.GetBytes($"{{\"elements\":[{{\"buildVersion\":\"b1\",\"hash\":\"{hash}\",\"manifests\":[{{\"uri\":\"https://cdn.test/App/m.manifest\"}}]}}]}}");
        var root = Directory.CreateTempSubdirectory("epic-install").FullName;
        var target = Path.Combine(root, "Game");
        try
        {
            // The options replace HTTP, report unlimited free space and forbid no roots, so the
            // install runs entirely against memory and the temp folder.
            var result = await EpicDownloadEngine.InstallAsync(new EpicInstallRequest
            {
                Namespace = "ns", CatalogItemId = "item", AppName = "App", TargetFolder = target, Requests = new Location(location),
            }, CancellationToken.None, new EpicDownloadOptions { Handler = new Cdn(cdn), FreeSpace = _ => long.MaxValue, ForbiddenRoots = () => [] });

            // Success rebuilds Bin/data.pak from its chunk, writes a record with the manifest hash
            // and removes the download state file.
            Assert.True(result.Succeeded, result.Detail);
            Assert.Equal(game, File.ReadAllBytes(Path.Combine(target, "Bin", "data.pak")));
            Assert.Equal(hash, EpicInstalledGames.ReadRecord(target).ManifestHash);
            Assert.False(File.Exists(EpicInstallFiles.StateOf(target)));

            // Uninstall removes the one file and the folder itself.
            var removed = EpicDownloadEngine.Uninstall(target, "App");
            Assert.Equal((1, true), (removed.FilesRemoved, removed.FolderRemoved));
        }
        finally { Directory.Delete(root, true); }
    }
}

public class EpicQueueTests
{
    // A host whose download never ends, so the first job stays running.
    private sealed class Host : IEpicQueueHost
    {
        /// <summary>
        /// The returned task never completes, so a started job stays running for the whole test.
        /// </summary>
        public Task<EpicDownloadResult> RunAsync(EpicJob job, Action<EpicDownloadProgress> progress, EpicDownloadStop stop) =>
            new TaskCompletionSource<EpicDownloadResult>().Task;
        /// <summary>
        /// Discard must not be reached in this test.
        /// </summary>
        public EpicDownloadResult Discard(EpicJob job) => throw new NotSupportedException();
        public void Publish(EpicRowReading reading) { }
        /// <summary>
        /// Delays complete at once, so the queue never waits on a timer.
        /// </summary>
        public Task DelayAsync(TimeSpan wait, CancellationToken ct) => Task.CompletedTask;
        public void Log(string line) { }
        public void ShowFailure(EpicJob job, string messageKey) { }
    }

    [Fact]
    public void A_running_job_reads_as_downloading_and_the_one_behind_it_as_starting()
    {
        var queue = new EpicDownloadQueue(new Host());
        // Enqueue accepts both jobs; the first starts and the second waits behind it.
        Assert.True(queue.Enqueue(new EpicJob("A", "A", "ns", "item", "C:/A", null)));
        Assert.True(queue.Enqueue(new EpicJob("B", "B", "ns", "item", "C:/B", null)));

        // EpicDownloads.QueueIsActive/CanCancel and HasOperation read these names.
        Assert.Equal(EpicJobState.Downloading, queue.StateOf("A"));
        Assert.Equal(EpicJobState.Starting, queue.StateOf("B"));
    }
}
