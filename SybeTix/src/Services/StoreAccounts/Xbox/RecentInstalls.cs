using System;
using System.Collections.Generic;
using System.Linq;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox
{
    /// <summary>
    /// The one place a store install's installedAt is stamped. Three install paths reach
    /// it: the install queue (queue-completed), a package registration seen by the package
    /// watcher (package-event), and a reinstall found by the recent-installs scan (scan).
    /// One procedure stamping by PackageName, so a package installed through the
    /// queue is the same package the scan later finds — no double-stamp.
    /// </summary>
    public static class RecentInstalls
    {
        private const string Tag = "[RecentGames]";
        private static readonly object Gate = new();
        private static readonly InstallStampLedger Ledger = new();

        /// <summary>
        /// Installs whose DB write happened before the game had a Games row. Retried the
        /// moment the library grows or a game is enriched.
        /// </summary>
        private static readonly Dictionary<string, (string Provider, string Key, string Title)> Pending
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Installs observed this launch through the install queue. A package appearing
        /// without an entry here is left unlabelled.
        /// </summary>
        private static readonly Dictionary<string, (string Title, string Origin, DateTime Observed)> Tracked
            = new(StringComparer.OrdinalIgnoreCase);

        private static bool _started;

        /// <summary>
        /// Wires the three sources. Idempotent.
        /// </summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (_started)
                {
                    return;
                }

                _started = true;
            }

            // Handlers are attached outside the lock; the _started flag alone guarantees each one
            // is attached only once, even when Start races with itself.
            XboxInstallProgressService.Changed += RememberTracked;
            XboxInstallProgressService.Finished += OnFinished;
            XboxPackageWatcher.InstallCompleted += OnPackageInstalled;

            // Whichever of {stamp, game} lands second completes the install surface: the
            // orchestrator notifies when the library grows, and again when a game is enriched.
            GameLibraryOrchestrator.Instance.LibraryChanged += RetryPending;
            // The enriched game is ignored, and every pending install is retried.
            GameLibraryOrchestrator.Instance.GameEnriched += _ => RetryPending();
        }

        /// <summary>Records what the queue explains — interactive and silent alike.</summary>
        private static void RememberTracked()
        {
            foreach (var item in XboxInstallProgressService.Snapshot())
            {
                if (string.IsNullOrEmpty(item.PackageFamilyName))
                {
                    continue;
                }

                var packageName = XboxPackageIdentity.PackageNameOf(item.PackageFamilyName);
                lock (Gate)
                {
                    // The same FirstSeenUtc means the same install seen again, so only a changed
                    // origin is written and the first title and observed time are kept.
                    if (Tracked.TryGetValue(packageName, out var known) && known.Observed == item.FirstSeenUtc)
                    {
                        if (known.Origin != item.Origin)
                        {
                            Tracked[packageName] = (known.Title, item.Origin, known.Observed);
                        }

                        continue;
                    }

                    // A new FirstSeenUtc means a fresh install of the package, so its earlier
                    // ledger stamp is forgotten and the next completion stamps a new installedAt.
                    Tracked[packageName] = (item.Title ?? packageName, item.Origin, item.FirstSeenUtc);
                    Ledger.Forget(packageName);
                }
            }
        }

        private static void OnFinished(XboxInstallFinished finished)
        {
            // Only finishes whose origin stamps installedAt and that carry a package family name
            // are considered.
            if (!finished.StampsInstalledAt || string.IsNullOrEmpty(finished.Pfn))
            {
                return;
            }

            var packageName = XboxPackageIdentity.PackageNameOf(finished.Pfn);
            StampOnce(packageName, finished.Title, "queue-completed", rebuild: true);
        }

        /// <summary>
        /// Every appearance of the package. Stamps only a package the queue
        /// tracked this launch, that is no longer active in the queue and did not end
        /// in anything but Completed.
        /// </summary>
        private static void OnPackageInstalled(string pfn)
        {
            var packageName = XboxPackageIdentity.PackageNameOf(pfn);
            (string Title, string Origin, DateTime Observed) known;
            lock (Gate)
            {
                if (!Tracked.TryGetValue(packageName, out known))
                {
                    return;
                }
            }

            // The queue's current origin wins over the remembered one, because the origin can
            // change after the install was first tracked.
            if (!InstallOrigin.StampsInstalledAt(OriginNow(pfn, null, known.Origin)))
            {
                return;
            }

            // While the queue still holds the package, the queue's own Finished event does the
            // stamping.
            if (XboxInstallProgressService.QueueIsActive(pfn, productId: null))
            {
                return;
            }

            var ending = XboxInstallProgressService.EndingOf(pfn);
            // A null ending means the queue recorded no ending, and that is treated like
            // Completed.
            if (ending is { } e && e != XboxInstallEnding.Completed)
            {
                Logger.Instance.Log($"{Tag} '{known.Title}' package registered but the install ended {e.ToString().ToLowerInvariant()}; not stamped installed");
                return;
            }

            StampOnce(packageName, known.Title, "package-event", rebuild: true);
        }

        /// <summary>The queue's current origin for the package, else the remembered one.</summary>
        private static string OriginNow(string pfn, string? productId, string remembered)
            => XboxInstallProgressService.OriginOf(pfn, productId) ?? remembered;

        /// <summary>
        /// The handover site's stamp (scan trigger): stampedAt plus its trigger, or null
        /// when the origin does not stamp installedAt or the install belongs to the queue
        /// (which owns its stamp).
        /// </summary>
        public static (DateTime At, string Trigger)? StampAtHandover(XboxDownloadItem download)
        {
            string remembered;
            lock (Gate)
            {
                // download.gameId is used as the package-name key, both for this lookup and for
                // the stamp below.
                remembered = Tracked.TryGetValue(download.gameId, out var known) ? known.Origin : download.Origin;
            }

            var origin = OriginNow(download.Pfn, download.Owned.StoreProductId, remembered);
            if (!InstallOrigin.StampsInstalledAt(origin))
            {
                return null;
            }

            if (XboxInstallProgressService.QueueIsActive(download.Pfn, download.Owned.StoreProductId))
            {
                return null; // the queue stamps this one
            }

            // rebuild is false on the scan path, so stamping from the scan never raises a library
            // notification itself.
            return StampOnce(download.gameId, download.DisplayTitle, "scan", rebuild: false);
        }

        /// <summary>
        /// The stamp this launch recorded for the package, if any.
        /// </summary>
        public static (DateTime At, string Trigger)? StampFor(string packageName)
        {
            lock (Gate)
            {
                return Ledger.TryGet(packageName, out var stamp) ? stamp : null;
            }
        }

        /// <summary>
        /// The Steam install-complete pass stamp: completion time, never purchase.
        /// </summary>
        public static (DateTime At, string Trigger)? StampSteamCompleted(string appId, string? title)
        {
            // A blank appId is never stamped. Any other appId gets the Steam: prefix, so "440"
            // becomes "Steam:440", which keeps Steam ids apart from Xbox package names in the
            // shared ledger and in Pending.
            return !string.IsNullOrWhiteSpace(appId)
                ? StampOnce(SteamKey(appId), "Steam", appId, title, "steam-completed", rebuild: true)
                : null;
        }

        private static string SteamKey(string appId) => "Steam:" + appId;

        public static (DateTime At, string Trigger)? StampForSteam(string appId)
        {
            lock (Gate)
            {
                return Ledger.TryGet(SteamKey(appId), out var stamp) ? stamp : null;
            }
        }

        private static (DateTime At, string Trigger) StampOnce(
            string packageName, string? title, string trigger, bool rebuild)
            => StampOnce(packageName, "Xbox", packageName, title, trigger, rebuild);

        private static (DateTime At, string Trigger) StampOnce(
            string ledgerKey, string provider, string key, string? title, string trigger, bool rebuild)
        {
            (DateTime At, string Trigger, bool First) stamp;
            lock (Gate)
            {
                // The ledger decides who stamps: only the first caller for a key gets First, and
                // every later caller, from any of the three paths, gets back that earlier time and
                // trigger. This is what keeps one package from being stamped twice.
                stamp = Ledger.Stamp(ledgerKey, DateTime.UtcNow, trigger);
            }

            // Later callers skip the database write, because the first caller already wrote the
            // stamp or queued it in Pending.
            if (!stamp.First)
            {
                return (stamp.At, stamp.Trigger);
            }

            // SetInstalledAt returns the number of rows written. Zero means the game has no Games
            // row yet, so the key is parked in Pending and keeps the time stamped now.
            if (DatabaseHelper.SetInstalledAt(provider, key, stamp.At) > 0)
            {
                Logger.Instance.Log($"{Tag} '{title}' installedAt stamped {stamp.At:o} (trigger={trigger})");
                if (rebuild)
                {
                    // The stamp lands after any library rebuild the install caused — rebuild once more.
                    GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
                }
            }
            else
            {
                lock (Gate)
                {
                    Pending[ledgerKey] = (provider, key, title!);
                }

                Logger.Instance.Log($"{Tag} '{title}' has no Games row yet; installedAt waits for it (trigger={trigger})");
            }

            return (stamp.At, stamp.Trigger);
        }

        private static void RetryPending()
        {
            List<KeyValuePair<string, (string Provider, string Key, string Title)>> batch;
            lock (Gate)
            {
                // Pending is copied under the lock so the database writes below run without
                // holding Gate.
                batch = Pending.ToList();
            }

            if (batch.Count == 0)
            {
                return;
            }

            var wrote = false;
            foreach (var (packageName, (provider, key, title)) in batch)
            {
                DateTime at;
                string trigger;
                lock (Gate)
                {
                    // The retry writes the time held in the ledger, so a late row still gets the
                    // moment the install finished, not the moment the row appeared.
                    if (!Ledger.TryGet(packageName, out var stamp))
                    {
                        continue;
                    }

                    at = stamp.Item1;
                    trigger = stamp.Item2;
                }

                if (DatabaseHelper.SetInstalledAt(provider, key, at) == 0)
                {
                    continue; // the row is still missing; the next notification retries
                }

                lock (Gate)
                {
                    // An entry leaves Pending only after a row was written.
                    Pending.Remove(packageName);
                }

                Logger.Instance.Log($"{Tag} '{title}' installedAt stamped {at:o} (row arrived, trigger={trigger})");
                wrote = true;
            }

            // A single library notification covers every row written in this batch.
            if (wrote)
            {
                GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
            }
        }
    }
}
