using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.Steam;
using SybeTix.Settings;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam
{
    /// <summary>
    /// Installs a game from the user's own Steam account. The libraries are read, the branch is
    /// predicted (<see cref="SteamInstallDecision"/>), and one of two paths is taken. The headless
    /// path shuts Steam down, writes the manifest and starts Steam again. The protocol path hands
    /// the install to Steam.
    /// </summary>
    public static class SteamInstallLauncher
    {
        private const string Tag = "[SteamInstall]";

        /// <summary>The Steam close budget for the headless path's shutdown.</summary>
        public static readonly TimeSpan ShutdownBudget = TimeSpan.FromSeconds(15);

        /// <summary>How long the client is given to schedule the download of a headless install.</summary>
        public static readonly TimeSpan ScheduleGrace = TimeSpan.FromSeconds(60);

        /// <summary>The remembered "not scheduled" verdicts per appid.</summary>
        private static readonly ConcurrentDictionary<string, bool> NotScheduledAppIds = new(StringComparer.Ordinal);

        /// <summary>Raised (possibly off the UI thread) when a headless install is written but
        /// <b>not</b> scheduled within <see cref="ScheduleGrace"/>. <see cref="IsNotScheduled"/> then
        /// answers the "this install will not run" question. The watcher never deletes the manifest.
        /// </summary>
        public static event Action<string> NotScheduled;

        /// <summary>The session's SteamID64 source for tests; when it is not set, the app session's id
        /// is used.</summary>
        public static Func<string> SessionSteamIdProbe { get; set; }

        /// <summary>Whether the install of <paramref name="appId"/> was noticed <b>not</b> scheduled.</summary>
        public static bool IsNotScheduled(string appId)
            => !string.IsNullOrWhiteSpace(appId) && NotScheduledAppIds.ContainsKey(appId);

        public static void ClearNotScheduled(string appId)
        {
            if (!string.IsNullOrWhiteSpace(appId))
                NotScheduledAppIds.TryRemove(appId, out _);
        }

        /// <summary>The branch the install would take <b>now</b> and why. It chooses no library and
        /// writes nothing.</summary>
        public static async Task<(SteamInstallBranch Branch, string Reason)> PredictAsync()
        {
            var libraries = await SteamLibraryReader.ReadAsync().ConfigureAwait(false);
            return Predict(libraries.Select(l => l.SteamAppsPath).ToList());
        }

        /// <summary>The predicted path from already-gathered library paths.</summary>
        public static (SteamInstallBranch Branch, string Reason) Predict(IEnumerable<string> libraryPaths)
        {
            var list = libraryPaths as IList<string> ?? libraryPaths.ToList();
            bool inGame = SteamClientState.GameRunning(list);
            bool download = SteamClientState.DownloadInFlight(list);
            bool? account = SteamClientAccount.Matches(SessionSteamId());
            bool window = SteamAutoUpdateWindow.Blocks(SteamConfigReader.Read(), DateTime.Now);
            return SteamInstallDecision.Decide(inGame, download, account, window, SteamClientState.RunningUnderSteam());
        }

        private static string SessionSteamId() => SessionSteamIdProbe != null ? SessionSteamIdProbe() : App.Session?.SteamId64;

        /// <summary>
        /// Installs <paramref name="owned"/> on the library picked by <see cref="PickLibraryAsync"/>
        /// and returns how it went. Library and registration checks come first, for <b>both</b> branches.
        /// </summary>
        public static async Task<SteamInstallOutcome> InstallAsync(
            OwnedGame owned,
            Func<SteamLibraryChoice, Task<SteamLibraryTarget>> chooseLibrary = null,
            Action<SteamInstallNotice> notify = null)
        {
            string title = owned.Title ?? owned.ProviderGameId;
            string appId = owned.ProviderGameId;
            // A new attempt drops any earlier "not scheduled" verdict for this appid, so
            // IsNotScheduled reflects only the latest attempt; a blank appid is ignored here and
            // refused just below.
            ClearNotScheduled(appId);    // a new attempt forgets an earlier verdict for it
            if (owned.Provider != StoreProvider.Steam || string.IsNullOrWhiteSpace(appId))
            {
                Logger.Instance.Log(Tag + " '" + title + "' refused: not a Steam appid");
                return new SteamInstallOutcome(SteamInstallBranch.Refused, SteamInstallMessage.NotSteam, Cancelled: false);
            }

            var librariesRead = await SteamLibraryReader.ReadAsync().ConfigureAwait(false);
            var libraryPaths = librariesRead.Select(l => l.SteamAppsPath).ToList();

            // Checked before the branch is chosen, so an appid already present in any registered
            // library is refused on both the protocol and the headless path.
            string installedIn = InstalledIn(librariesRead, appId);   // both branches
            string refusal = SteamInstallDecision.RefusalReason(ownedByLinkedAccount: true, installedIn != null, SteamCatalogRules.IsNotAGame(title));
            if (refusal != null)
            {
                Logger.Instance.Log($"{Tag} '{title}' refused: {refusal}");
                return new SteamInstallOutcome(SteamInstallBranch.Refused, refusal, Cancelled: false);
            }

            bool inGame = SteamClientState.GameRunning(libraryPaths);
            bool download = SteamClientState.DownloadInFlight(libraryPaths);
            // LogMatch here, while Predict uses Matches. A null answer means the account could not
            // be decided, and it is passed on as such rather than treated as a mismatch.
            bool? account = SteamClientAccount.LogMatch(SessionSteamId());
            // Captured before any shutdown, so it later decides whether a shutdown is needed at
            // all and whether Steam must be started again.
            bool clientWasRunning = SteamClientState.ClientRunning();
            bool runningUnderSteam = SteamClientState.RunningUnderSteam();

            // Game, download, account and under-Steam conditions force the protocol path before
            // anything is stopped; Steam is still running here, so the handoff does not restart
            // it.
            string forced = SteamInstallDecision.ProtocolReasonBeforeShutdown(inGame, download, account, runningUnderSteam);
            if (forced != null)
            {
                Logger.Instance.Log($"{Tag} '{title}' branch=protocol reason={forced}");
                return new SteamInstallOutcome(SteamInstallBranch.Protocol, forced, Cancelled: false,
                    HandoffFailed: !await HandoffAsync(appId, librariesRead, restartClient: false).ConfigureAwait(false));
            }

            // The auto-update window is checked before the shutdown and once more after it.
            if (SteamAutoUpdateWindow.Blocks(SteamConfigReader.Read(), DateTime.Now))
            {
                Logger.Instance.Log($"{Tag} '{title}' branch=protocol reason=window-blocked");
                return new SteamInstallOutcome(SteamInstallBranch.Protocol, "window-blocked", Cancelled: false,
                    HandoffFailed: !await HandoffAsync(appId, librariesRead, restartClient: false).ConfigureAwait(false));
            }

            (SteamLibraryTarget target, bool cancelled) = await PickLibraryAsync(librariesRead, chooseLibrary).ConfigureAwait(false);
            // Backing out of the chooser is reported as Cancelled with nothing written or stopped;
            // KeyFor then shows no sentence for it.
            if (cancelled)
                return new SteamInstallOutcome(SteamInstallBranch.Refused, SteamInstallMessage.UserBackedOut, Cancelled: true);
            if (target == null)
            {
                Logger.Instance.Log(Tag + " '" + title + "' refused: no library is available to install into");
                return new SteamInstallOutcome(SteamInstallBranch.Refused, SteamInstallMessage.NoLibrary, Cancelled: false);
            }

            // The shutdown — only the headless path, only when Steam is running.
            bool clientStopped = false;
            if (clientWasRunning)
            {
                // A null result means Steam did not close within ShutdownBudget. Steam is treated
                // as still running, so the fallback handoff does not try to start it.
                var shutdown = await SteamClientState.ShutdownAsync(ShutdownBudget).ConfigureAwait(false);
                if (shutdown == null)
                {
                    Logger.Instance.Log($"{Tag} '{title}' branch=protocol reason=shutdown-timeout");
                    return new SteamInstallOutcome(SteamInstallBranch.Protocol, "shutdown-timeout", Cancelled: false,
                        HandoffFailed: !await HandoffAsync(appId, librariesRead, restartClient: false).ConfigureAwait(false));
                }
                // From here on, every early exit must start Steam again, because the user's client
                // has been stopped by this method.
                clientStopped = true;
                Logger.Instance.Log($"{Tag} shutdown took {(int)shutdown.Value.TotalMilliseconds} ms");
            }

            // The window may have blocked during the shutdown — re-decide on the fresh file.
            if (SteamAutoUpdateWindow.Blocks(SteamConfigReader.Read(), DateTime.Now))
            {
                Logger.Instance.Log($"{Tag} '{title}' branch=protocol reason=window-blocked");
                notify?.Invoke(SteamInstallNotice.WindowTurnedIntoProtocol);
                return new SteamInstallOutcome(SteamInstallBranch.Protocol, "window-blocked", Cancelled: false,
                    HandoffFailed: !await HandoffAsync(appId, librariesRead, clientStopped).ConfigureAwait(false));
            }

            // Headless: resolve the installdir and write the manifest.
            Logger.Instance.Log($"{Tag} '{title}' branch=headless reason=predicted");
            var dir = SteamInstallDirResolver.Resolve(appId, title, target.SteamAppsPath);
            if (dir == null)
            {
                // The client may already be stopped by now but there is no way to act headlessly — so
                // the install is refused outright, and the client is started again rather than left
                // down for the user's next manual launch.
                Logger.Instance.Log(Tag + " '" + title + "' refused: no installdir could be resolved");
                // Steam is started again only when this method stopped it; a client that was not
                // running before stays down.
                if (clientStopped && SteamClientState.StartSilent())
                    Logger.Instance.Log(Tag + " client started");
                return new SteamInstallOutcome(SteamInstallBranch.Refused, SteamInstallMessage.NoInstallDir, Cancelled: false);
            }

            // A missing Steam executable becomes an empty string rather than null for the manifest
            // fields.
            var fields = new SteamManifestFields(appId, title, dir.Value.Dir, SteamClientState.SteamExe() ?? string.Empty, SessionSteamId(), SteamClientState.Language());
            // A null result means the write failed. The client is restored the same way as in the
            // installdir failure above.
            if (SteamManifestFile.Write(target.SteamAppsPath, fields) == null)
            {
                if (clientStopped && SteamClientState.StartSilent())
                    Logger.Instance.Log(Tag + " client started");
                return new SteamInstallOutcome(SteamInstallBranch.Refused, SteamInstallMessage.ManifestNotWritten, Cancelled: false);
            }
            Logger.Instance.Log($"{Tag} manifest written library={target.Path} installdir={dir.Value.Dir} source={dir.Value.SourceText}");

            // The user's Steam is started again so it picks up the new manifest.
            if (SteamClientState.StartSilent())
                Logger.Instance.Log(Tag + " client started");
            // Fire-and-forget: the outcome returns at once, and the watcher reports later through
            // the NotScheduled event, never through this result.
            _ = WatchScheduleAsync(title, target.SteamAppsPath, appId);
            return new SteamInstallOutcome(SteamInstallBranch.Headless, "predicted", Cancelled: false);
        }

        /// <summary>Hands the install to Steam over the protocol: the pending manifest that would shadow
        /// it is removed first, the client comes back up when it was shut down, and the
        /// <see cref="ProtocolHandoffCandidates"/> chain runs. Returns whether it worked.</summary>
        private static async Task<bool> HandoffAsync(string appId, List<SteamLibraryTarget> libraries, bool restartClient)
        {
            // Runs before the restart, so the returning client never sees our pending manifest,
            // which would shadow the protocol install.
            RemoveOurPendingManifest(appId, libraries);
            if (restartClient)
            {
                if (SteamClientState.StartSilent())
                    Logger.Instance.Log(Tag + " client started");
                // Waits up to 40 × 250 ms = 10 s for the client process to appear, and goes on
                // with the handoff even if it does not.
                for (int i = 0; i < 40 && !SteamClientState.ClientRunning(); i++)
                    await Task.Delay(250).ConfigureAwait(false);
            }
            return await ProtocolHandoff.LaunchAsync(Tag, "handoff", ProtocolHandoffCandidates.Steam(appId), allowShellFallback: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes our own pending manifest for the appid from every library before the protocol goes
        /// out, so it cannot shadow the protocol's install. A real installation is never touched.
        /// </summary>
        private static void RemoveOurPendingManifest(string appId, List<SteamLibraryTarget> libraries)
        {
            foreach (var library in libraries)
            {
                string path = SteamManifest.PathIn(library.SteamAppsPath, appId);
                try
                {
                    if (!File.Exists(path)) continue;
                    // Only a manifest this code wrote that is still pending is deleted; any other
                    // file at that path is left alone.
                    if (!SteamManifest.IsOursAndPending(File.ReadAllText(path))) continue;   // never a real installation
                    File.Delete(path);
                    Logger.Instance.Log(Tag + " removed our pending manifest for " + appId + " before handoff");
                }
                catch (Exception ex)
                {
                    // A failure on one library is logged, and the loop goes on to the remaining
                    // libraries.
                    Logger.Instance.LogError(Tag + " could not remove a pending manifest: " + ex.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Waits <see cref="ScheduleGrace"/>, then checks the just-written manifest and raises
        /// <see cref="NotScheduled"/> when the client shows no download volume and the state flags are
        /// still the placeholder ones. <b>Detection only</b>: the watcher never deletes the manifest.
        /// </summary>
        private static async Task WatchScheduleAsync(string title, string steamAppsPath, string appId)
        {
            try
            {
                await Task.Delay(ScheduleGrace).ConfigureAwait(false);
                string path = SteamManifest.PathIn(steamAppsPath, appId);
                // A manifest that is gone by now is no verdict at all; nothing is raised.
                if (!File.Exists(path)) return;
                var state = Vdf.Parse(File.ReadAllText(path)).Node("AppState");
                string bytesToDownload = state?.String("BytesToDownload");
                // A nonzero BytesToDownload means the client took the install; empty or "0" goes
                // on to the StateFlags check.
                if (!string.IsNullOrEmpty(bytesToDownload) && bytesToDownload != "0")
                    return;                                        // the client scheduled the volume
                // A verdict is raised only when both checks agree: no download volume, and
                // StateFlags still holding the value this check looks for.
                if (state?.String("StateFlags") == 1026.ToString())
                {
                    Logger.Instance.Log(Tag + " '" + title + "' not scheduled after 60 s");
                    NotScheduledAppIds[appId] = true;
                    NotScheduled?.Invoke(appId);
                }
            }
            catch { /* watcher must never throw */ }
        }

        /// <summary>The registered library that already has the appid installed, if any — the
        /// duplicate-install guard.</summary>
        private static string InstalledIn(List<SteamLibraryTarget> libraries, string appId)
        {
            foreach (var library in libraries)
            {
                try
                {
                    if (File.Exists(SteamManifest.PathIn(library.SteamAppsPath, appId)))
                        return library.Path;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Picks the target library: with more than one eligible library the chooser asks (preselecting
        /// the last-chosen library); else the default choice among the eligible ones. <c>cancelled</c>
        /// is the user backing out. Each library not offered is logged with its reason, and so is the
        /// outcome. A choice made in the chooser is remembered for later installs.
        /// </summary>
        private static async Task<(SteamLibraryTarget Target, bool Cancelled)> PickLibraryAsync(
            List<SteamLibraryTarget> all,
            Func<SteamLibraryChoice, Task<SteamLibraryTarget>> chooseLibrary)
        {
            foreach (var library in all)
            {
                var reason = SteamLibraryRules.Ineligible(library);
                if (reason != null)
                    Logger.Instance.Log($"{Tag} library {library.Path} not offered: {reason} " +
                        $"(steamapps={library.SteamAppsPath}, drive={library.Mount})");
            }
            var offered = SteamLibraryRules.Eligible(all);
            string offeredText = offered.Count == 0 ? "none" : string.Join(",", offered.Select(l => l.Mount));
            string configured = SettingsManager.Settings?.LastSteamInstallLibrary;

            SteamLibraryTarget target;
            bool editorRan = false;
            // The chooser is asked only when two or more libraries are eligible and a chooser was
            // given. Otherwise the default choice is used without asking, and none is chosen when
            // no library qualifies.
            if (offered.Count > 1 && chooseLibrary != null)
            {
                target = await chooseLibrary(new SteamLibraryChoice(offered, configured)).ConfigureAwait(false);
                // A null from the chooser is the user backing out, and nothing is remembered.
                if (target == null)
                {
                    Logger.Instance.Log($"{Tag} library choice offered={offeredText} chosen=none reason=user (backed out; nothing written)");
                    return (null, Cancelled: true);
                }
                editorRan = true;
                var settings = SettingsManager.Settings;
                if (settings != null)
                {
                    // Saved only for an explicit choice; default picks never change the remembered
                    // library.
                    settings.LastSteamInstallLibrary = target.Path;   // remembered for later installs
                    SettingsManager.Save();
                }
            }
            else
            {
                target = offered.Count >= 1 ? SteamLibraryRules.DefaultChoice(offered, configured) : null;
            }
            Logger.Instance.Log($"{Tag} library choice offered={offeredText} chosen={target?.Mount ?? "none"} " +
                $"reason={SteamLibraryRules.Reason(offered.Count, editorRan)}");
            return (target, Cancelled: false);
        }
    }

    /// <summary>
    /// How an install from the user's own Steam account went — only the branch and a short
    /// machine-toned reason; the wording is the page's. <see cref="HandoffFailed"/> is <c>true</c>
    /// on a <see cref="SteamInstallBranch.Protocol"/> result whose hand-off ran and found no handler.
    /// </summary>
    /// <param name="Branch">Which path did it.</param>
    /// <param name="Reason">The machine-toned reason.</param>
    /// <param name="Cancelled"><c>true</c> when the library chooser was backed out — nothing happened.</param>
    /// <param name="HandoffFailed">The hand-off ran and found no handler.</param>
    public readonly record struct SteamInstallOutcome(SteamInstallBranch Branch, string Reason, bool Cancelled, bool HandoffFailed = false);

    /// <summary>
    /// The machine-toned reasons <see cref="SteamInstallLauncher"/> reports. The launcher stays
    /// culture-free, so each reason names the action rather than carrying user-facing wording.
    /// </summary>
    public static class SteamInstallMessage
    {
        public const string NoLibrary = "no library";
        public const string NotOwned = "not owned by the linked account";
        public const string AlreadyInstalled = "already installed in a registered library";
        public const string NotAGame = "not a game (redistributable)";
        public const string NotSteam = "not a steam appid";
        public const string NoInstallDir = "no installdir";
        public const string ManifestNotWritten = "manifest not written";
        public const string UserBackedOut = "user backed out";

        /// <summary>The resource key of the sentence explaining a refusal or a failed hand-off, or
        /// <c>null</c> when no sentence is needed (a non-refused branch, or the user backing out).</summary>
        /// <param name="outcome">The launcher's outcome.</param>
        public static string KeyFor(SteamInstallOutcome outcome)
        {
            // Checked first, because a failed handoff carries a Protocol branch, which the next
            // check would otherwise answer with null.
            if (outcome.HandoffFailed)
                return "steam_install_handoff_failed";
            if (outcome.Branch != SteamInstallBranch.Refused)
                return null;
            if (outcome.Cancelled)
                return null;    // the library picker was dismissed — no sentence needed there
            return outcome.Reason switch
            {
                NoLibrary => "steam_install_no_library",
                NotOwned => "steam_install_not_owned",
                AlreadyInstalled => "steam_install_already_installed",
                NotAGame => "steam_install_not_a_game",
                _ => "steam_install_failed",
            };
        }
    }
}
