using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox
{
	/// <summary>
	/// Drives the Xbox downloads overlay's home-screen Recent row.
	/// </summary>
	/// <remarks>
	/// A download that stops without installing retires its Recent entry right away.
	/// A finished row is held (<see cref="CompletingTiles"/>) until the game's own
	/// tile replaces it, or is retired after <see cref="HandoverFallback"/>.
	/// </remarks>
	public static class XboxProvisionalProducer
	{
		private const string Store = "Xbox";
		private const string Tag = "[XboxInstallProgress]";

		private static bool _started;

		private static readonly object Gate = new();

		/// <summary>
		/// Serialises <see cref="Sync"/>: plan from a fresh progress snapshot, then
		/// commit the plan under <see cref="Gate"/>.
		/// </summary>
		/// <remarks>
		/// Without this lock a sync that planned against an older progress snapshot
		/// could run its commit after a newer one and roll <see cref="Present"/> back
		/// to ids that are no longer downloading.
		/// </remarks>
		private static readonly object SyncGate = new();

		/// <summary>pfn → poster path for the rows this session has manufactured; null while the poster is still downloading.</summary>
		private static readonly Dictionary<string, string?> Present =
			new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Package family names whose skip has already been logged. Cleared when the
		/// row's download stops.
		/// </summary>
		private static readonly HashSet<string> SkipLogged = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>pfns whose poster download has been kicked (never retried for the row's lifetime).</summary>
		private static readonly HashSet<string> ArtRequested =
			new(StringComparer.OrdinalIgnoreCase);

		/// <summary>Poster cache for the Recent row's download tiles.</summary>
		private static readonly RemoteImageCache ArtCache =
			new("[XboxDownloadArt]", () => AppPaths.OwnedArtCacheDir,
				keepOnlyLatest: false, maxImageBytes: 2 * 1024 * 1024);

		/// <summary>Installed rows waiting for the game's own tile (see <see cref="CompletingTiles"/>).</summary>
		private static readonly CompletingTiles Completing = new();

		/// <summary>
		/// How long a finished install may sit waiting for the game's own Recent tile
		/// before it is retired with a log line.
		/// </summary>
		private static readonly TimeSpan HandoverFallback = TimeSpan.FromMinutes(2);

		/// <summary>
		/// Idempotent: only the first call hooks the events and runs the first sync; later calls
		/// return at once.
		/// </summary>
		public static void Start()
		{
			lock (Gate)
			{
				if (_started)
					return;
				_started = true;
			}
			// Handlers are attached outside Gate so a sync raised while subscribing cannot wait on
			// a lock this thread holds.
			XboxInstallProgressService.Changed += Sync;
			XboxInstallProgressService.Finished += OnFinished;
			ProvisionalInstallStore.Instance.Removed += OnStoreRemoved;
			// The first sync picks up downloads already running before the handlers were attached.
			Sync();
		}

		/// <summary>
		/// A finished install keeps its row, held out of every plan, until the game's
		/// own Recent tile has been seen to replace it (<see cref="OnStoreRemoved"/>)
		/// or the <see cref="HandoverFallback"/> runs out.
		/// </summary>
		private static void OnFinished(XboxInstallFinished finished)
		{
			/* Only a completed install with a package family name is handled here. */
			if (!finished.Completed || string.IsNullOrEmpty(finished.Pfn))
				return;

			string pfn = finished.Pfn!;
			bool completing = false;
			bool untracked = false;
			bool replaced = false;
			// SyncGate first, then Gate, the same order Sync uses, so a finish cannot land between
			// a sync's plan and its commit.
			lock (SyncGate)
			{
				lock (Gate)
				{
					/* The row was already gone (e.g. the game's own tile retired it). */
					if (!Present.Remove(pfn))
					{
						untracked = true;
						// Tells a tile the game already replaced apart from one that ended with
						// its download, only for the log line.
						replaced = Completing.ReplacedBeforeTheSync(pfn);
					}
					else
					{
						// Clearing ArtRequested lets a later download of the same pfn fetch its
						// poster again.
						ArtRequested.Remove(pfn);
						completing = Completing.Finished(pfn, XboxDownloadItem.PackageNameOf(pfn),
							pkg => ProvisionalInstallStore.Instance.Contains(Store, pkg));
					}
				}
			}

			Logger log = Logger.Instance;
			if (untracked)
			{
				log.Log(replaced
					? $"{Tag} '{finished.Title}' finished installing; the game had already replaced its Recent tile"
					: $"{Tag} '{finished.Title}' finished installing; its Recent tile had already been removed (download ended)");
				return;
			}
			if (!completing)
			{
				log.Log($"{Tag} '{finished.Title}' finished installing; the game had already replaced its Recent tile");
				return;
			}
			log.Log($"{Tag} '{finished.Title}' finished installing; its Recent tile stays until the game replaces it");
			// Runs off the caller's thread; the delay must not block the progress service's event.
			_ = Task.Run(async () =>
			{
				await Task.Delay(HandoverFallback).ConfigureAwait(false);
				string title;
				lock (Gate)
				{
					// TryRetire fails when the game's tile already took over, so the fallback only
					// retires rows still held.
					if (!Completing.TryRetire(pfn, out title))
						return;
				}
				log.Log($"{Tag} '{finished.Title}' never replaced its Recent tile in " +
				    $"{HandoverFallback.TotalMinutes:0} min; tile retired");
				// Removed outside Gate because the store raises Removed, whose handler takes Gate.
				ProvisionalInstallStore.Instance.Remove(Store, title);
			});
		}

		/// <summary>
		/// The game's own Recent tile has taken over (the store's Removed event): the
		/// held row stands down.
		/// </summary>
		private static void OnStoreRemoved(string store, string nativeId)
		{
			// The store is shared across providers; only Xbox removals concern the held rows.
			if (!string.Equals(store, Store, StringComparison.OrdinalIgnoreCase))
				return;
			lock (Gate)
				Completing.Replaced(nativeId);
		}

		private static void Sync()
		{
			lock (SyncGate)
			{
				try
				{
					// A failed sync is logged and swallowed so it cannot break the progress
					// service's event.
					SyncLocked();
				}
				catch (Exception ex)
				{
					Logger.Instance.LogError($"{Tag} could not sync the Recent row: {ex.Message}");
				}
			}
		}

		/// <summary>Plans (no lock — the method's whole purpose is heavy reads and work) and then commits the delta (under <see cref="Gate"/>).</summary>
		private static void SyncLocked()
		{
			// Read before any lock so the plan runs against one consistent snapshot.
			IReadOnlyList<XboxInstallProgressItem> downloads = XboxInstallProgressService.Snapshot();

			/* Cheap steady state: nothing changed since the last pass, and there is no
			 * pending poster work, so the plan would be all KEEPs — skip the gather. */
			bool dirty;
			lock (Gate)
			{
				HashSet<string> wantedPfns = downloads
					.Where(d => !string.IsNullOrEmpty(d.PackageFamilyName))
					.Select(d => d.PackageFamilyName!)
					.ToHashSet(StringComparer.OrdinalIgnoreCase);
				// Stopped downloads leave SkipLogged, so their skip is logged again if they
				// restart.
				SkipLogged.RemoveWhere(pfn => !wantedPfns.Contains(pfn));

				// Skipped pfns count as accounted for, so a download that is always skipped does
				// not force a full plan each pass.
				dirty = !Present.Keys.Concat(SkipLogged).ToHashSet(StringComparer.OrdinalIgnoreCase)
					.SetEquals(wantedPfns)
					|| Present.Any(kv => kv.Value == null && ArtRequested.Contains(kv.Key));
			}
			if (!dirty)
				return;

			Dictionary<string, string?> present;
			// The planner works on a copy so it can read without holding Gate while other threads
			// change Present.
			lock (Gate)
				present = new Dictionary<string, string?>(Present, StringComparer.OrdinalIgnoreCase);

			foreach (RecentAction action in XboxRecentPlan.Plan(
				downloads, present, OwnedRowFor, InstalledGameExists,
				owned => XboxDownloadArt.For(owned, ArtCache.GetCachedPath, System.IO.File.Exists)))
			{
				string installPackage = XboxDownloadItem.PackageNameOf(action.Pfn);
				switch (action.Step)
				{
					case RecentStep.Remove:
						lock (Gate)
						{
							// Only a row this session made is handed to Completing; the store
							// entry is removed either way.
							if (Present.Remove(action.Pfn))
							{
								Completing.DownloadEnded(action.Pfn, ProvisionalInstallStore.Instance.Contains(Store, installPackage));
							}
							ArtRequested.Remove(action.Pfn);
							SkipLogged.Remove(action.Pfn);
						}
						// Outside Gate for the same reason as the fallback: the store's Removed
						// event takes Gate.
						ProvisionalInstallStore.Instance.Remove(Store, installPackage);
						break;

					case RecentStep.Skip:
						bool first;
						lock (Gate)
							first = SkipLogged.Add(action.Pfn);
						if (first)
						{
							Logger.Instance.Log(
								$"{Tag} not added to the Recent row (pfn={action.Pfn}): {action.Reason}");
						}
						break;

					/* Replace: the old entry is removed and a fresh one added. */
					case RecentStep.Add:
					case RecentStep.Replace:
						XboxDownloadArtSet art = action.Art;

						// Removed first so the store never holds two entries for the same package.
						if (action.Step == RecentStep.Replace)
							ProvisionalInstallStore.Instance.Remove(Store, installPackage);
						lock (Gate)
							Present[action.Pfn] = art.PosterPath;

						ProvisionalInstallStore.Instance.Add(new XboxDownloadItem(action.Owned, installPackage, art, action.StartedUtc) { Origin = action.Origin });
						if (action.Step == RecentStep.Add)
						{
							Logger.Instance.Log($"{Tag} '{art.Title}' added to the Recent row (reason={action.Reason}) " +
								$"poster={(art.PosterPath != null ? "cached" : art.PosterUrl != null ? "downloading" : "none")} " +
								$"hero={(art.BlurredHeroPath != null ? "cached (blurred)" : art.HeroPath != null ? "cached" : "none")} (pfn={action.Pfn})");
						}
						else
						{
							Logger.Instance.Log($"{Tag} '{art.Title}' Recent entry now has its poster");
						}

						// A missing poster starts one fetch; its success calls Sync, which plans
						// the Replace.
						if (art.PosterPath == null)
						{
							RequestPoster(action.Pfn, art);
						}
						break;
				}
			}
		}

		private static bool InstalledGameExists(string packageName)
		{
			try
			{
				// Any database error counts as installed, so the row is kept.
				return DatabaseHelper.InstalledGameExists(Store, packageName);
			}
			catch
			{
				/* On failure, keep the entry rather than drop a possibly-finished install. */
				return true;
			}
		}

		/// <summary>The Xbox library row for a progress item, matched on package family name then product id.</summary>
		private static OwnedGame? OwnedRowFor(XboxInstallProgressItem download)
		{
			try
			{
				Dictionary<(StoreProvider Store, string CanonicalId), OwnedGame> index =
					DatabaseHelper.GetOwnedGamesIndexed(StoreProvider.Xbox);
				// Package family name first; product id only when no row matches on it.
				OwnedGame? owned = index.Values.FirstOrDefault(o =>
					download.PackageFamilyName != null &&
					string.Equals(o.ProviderGameId, download.PackageFamilyName, StringComparison.OrdinalIgnoreCase))
					?? index.Values.FirstOrDefault(o =>
					download.StoreProductId != null &&
					string.Equals(o.StoreProductId, download.StoreProductId, StringComparison.OrdinalIgnoreCase));
				/* Without a library row the catalog row is used, so a game that is still
				 * downloading keeps its real art and title. */
				return owned != null
					? XboxCatalogService.Session.Enrich(owned, DateTime.UtcNow)
					: CatalogRowFor(download);
			}
			catch
			{
				// A lookup failure gives no owned row, and the planner decides what to do with
				// that.
				return null;
			}
		}

		/// <summary>
		/// A download whose game has no library row: the catalog row for that game,
		/// with the download's own title where the update carries one.
		/// </summary>
		private static OwnedGame? CatalogRowFor(XboxInstallProgressItem download) =>
			XboxCatalogService.Session.RowFor(download.StoreProductId,
				download.PackageFamilyName, download.Title, DateTime.UtcNow);

		private static void RequestPoster(string pfn, XboxDownloadArtSet art)
		{
			if (art.PosterUrl == null)
				return;

			lock (Gate)
			{
				// One fetch per pfn for the row's lifetime, even if it fails.
				if (!ArtRequested.Add(pfn))
					return;
			}

			_ = Task.Run(async () =>
			{
				try
				{
					// Only a fetch that produced a cached file triggers a resync; a null result
					// leaves the row posterless.
					if (await ArtCache.EnsureCachedAsync(art.PosterUrl).ConfigureAwait(false) != null)
						Sync();
				}
				catch (Exception ex)
				{
					Logger.Instance.LogError($"{Tag} poster download failed for '{art.Title}': {ex.Message}");
				}
			});
		}
	}
}
