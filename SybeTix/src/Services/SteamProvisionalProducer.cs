using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.Steam;
using SybeTix.Util;

namespace SybeTix.Services
{
    /// <summary>
    /// Producer for instant install visibility.
    ///
    /// Subscribes to <see cref="SteamUpdateWatcher"/>'s state events and, the moment an appid is
    /// Installing, persists a <c>ProvisionalInstallItem</c> keyed by the Steam appid via
    /// <see cref="ProvisionalInstallStore"/> and hands it to
    /// <see cref="GameLibraryOrchestrator.EnrichProvisional"/>, so the tile appears right away.
    /// </summary>
    public sealed class SteamProvisionalProducer
    {
        private const string Store = "Steam";
        private const int F_FullyInstalled = 0x4; // StateFlags.FullyInstalled (Steam)

        // Cached probe result per appid; cleared when the app returns to UpToDate.
        private enum Probe { Provisional, RealGame }
        /// <summary>
        /// Remembers the first probe for an appid so repeated Installing broadcasts neither query
        /// the database again nor add the tile twice; only an UpToDate status clears the entry.
        /// </summary>
        private readonly Dictionary<string, Probe> _probed =
            new Dictionary<string, Probe>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// At most one fallback token per appid; each entry is cancelled and disposed when it is
        /// replaced or removed.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _timers =
            new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        private SteamProvisionalProducer() { }

        /// <summary>
        /// Subscribe a single producer instance and seed any state that was already broadcast
        /// before this attached.
        /// </summary>
        public static void Attach(SteamUpdateWatcher watcher)
        {
            var producer = new SteamProvisionalProducer();
            // Removing before adding keeps one subscription per producer instance, although each
            // Attach call builds a new producer.
            watcher.GameUpdateStateChanged -= producer.OnStatus;
            watcher.GameUpdateStateChanged += producer.OnStatus;
            // If a provisional tile is removed from the store, cancel the fallback timer for that appid.
            ProvisionalInstallStore.Instance.Removed -= producer.OnStoreRemoved;
            ProvisionalInstallStore.Instance.Removed += producer.OnStoreRemoved;
            // Replays states broadcast before this producer subscribed, so an install already in
            // progress still gets its tile.
            foreach (var status in watcher.Snapshot())
                producer.OnStatus(status);
        }

        private void OnStoreRemoved(string store, string nativeId)
        {
            if (string.Equals(store, Store, StringComparison.OrdinalIgnoreCase))
                CancelTimer(nativeId); // never leak a timer keyed to a removed reservation
        }

        private void CancelTimer(string appId)
        {
            lock (_lock)
            {
                // Remove, cancel and dispose happen inside one lock, so a token is never disposed
                // while another thread still finds it in the map.
                if (_timers.Remove(appId, out var cts)) { cts.Cancel(); cts.Dispose(); }
            }
        }

        private void OnStatus(SteamGameUpdateStatus s)
        {
            try
            {
                if (s.State == GameUpdateState.Installing)
                {
                    // An in-progress broadcast is proof of liveness — abort any fallback scheduled
                    // earlier for this appid.
                    CancelTimer(s.AppId);

                    // The probe runs inside the lock so two concurrent Installing events for the
                    // same appid cannot both reach Add.
                    Probe probe;
                    lock (_lock)
                    {
                        if (_probed.TryGetValue(s.AppId, out probe)) return; // true no-op once probed

                        probe = DatabaseHelper.RealGameExists(Store, s.AppId) ? Probe.RealGame : Probe.Provisional;
                        _probed[s.AppId] = probe;
                    }
                    // The probe result is stored even when the method returns early, so a real
                    // game is not probed again until UpToDate.
                    if (probe == Probe.RealGame) return; // never shadow an authoritative master row

                    // Non-game (tools/SDK/server) → no provisional.
                    if (SteamCatalogRules.IsNotAGame(s.Name))
                    {
                        Logger.Instance.Log($"[SteamProvisionalProducer] appid {s.AppId} is not a game; no provisional");
                        return;
                    }

                    // A blank Name still yields a usable title, e.g. appid 730 with no name
                    // becomes "Steam app 730".
                    var name = string.IsNullOrWhiteSpace(s.Name) ? $"Steam app {s.AppId}" : s.Name;
                    var item = new ProvisionalInstallItem(Store, s.AppId, name, s.ChangedAtUtc);
                    ProvisionalInstallStore.Instance.Add(item);
                    GameLibraryOrchestrator.Instance.EnrichProvisional(item);
                }
                else if (s.State == GameUpdateState.UpToDate)
                {
                    // Cleared first so a later Installing for this appid is probed fresh, even if
                    // the tile is removed below.
                    lock (_lock) { _probed.Remove(s.AppId); } // re-probe on next genuine install

                    // Bit 0x4 clear means the app ended UpToDate without being installed, so no
                    // real game will replace the reservation.
                    if ((s.StateFlags & F_FullyInstalled) == 0)
                    {
                        // Not installed → remove the reserved provisional now.
                        ProvisionalInstallStore.Instance.Remove(Store, s.AppId);
                    }
                    else
                    {
                        // UpToDate + FullyInstalled: arm a 2-min fallback (overwrite-on-repeat)
                        // instead of removing synchronously here.
                        ScheduleFallback(s.AppId);
                    }
                }
                // Other states: hold as-is.
            }
            catch (Exception ex) { Logger.Instance.LogError($"[SteamProvisionalProducer] OnStatus({s.AppId}): {ex.Message}"); }
        }

        private void ScheduleFallback(string appId)
        {
            // With no provisional left there is nothing to clean up, so no timer is armed.
            if (!ProvisionalInstallStore.Instance.Contains(Store, appId)) return; // nothing stranded to own

            var cts = new CancellationTokenSource();
            lock (_lock)
            {
                // A repeated UpToDate restarts the two-minute window rather than stacking a second
                // timer.
                if (_timers.Remove(appId, out var old)) { old.Cancel(); old.Dispose(); }
                _timers[appId] = cts;
            }

            var token = cts.Token;
            // The token is captured before the lock is released, so the delay can be cancelled
            // even after CancelTimer disposes the source.
            Task.Delay(TimeSpan.FromMinutes(2), token).ContinueWith(t =>
            {
                if (t.IsCanceled) return; // timer was cancelled
                // The entry is checked again after the delay; if the store no longer holds it, it
                // was enriched or removed and the fallback does nothing.
                if (!ProvisionalInstallStore.Instance.Contains(Store, appId)) return; // enriched/owned
                // Reached only when the real game was never enriched: log it, then remove the
                // stranded provisional.
                Logger.Instance.LogError($"[SteamProvisionalProducer] PROVISIONAL-STRANDED appid {appId} - install completed but the real " +
                                         $"game was never enriched within 2 min (offline / backend down / whId unresolved); removing the " +
                                         $"stranded provisional tile now.");
                ProvisionalInstallStore.Instance.Remove(Store, appId);
            }, TaskScheduler.Default);
        }
    }
}
