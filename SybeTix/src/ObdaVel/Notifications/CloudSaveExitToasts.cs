/*
 * When the monitored game exits, this starts a background poll of that game's cloud save status
 * and drives one updatable toast from it. OnGameExited builds a key for the game, cancels any
 * watch already running for that key and stores a new cancellation source in the shared Running
 * map under Gate. WatchAsync reads the status once a second, lets a CloudSaveExitFlow pick the
 * toast, and shows or updates it on the UI dispatcher. It stops when the flow finishes or the
 * watch is cancelled. Its finally block removes the map entry only if the entry still belongs to
 * that watch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Processes;
using SybeTix.Services.CloudSaves;
using SybeTix.Util;

namespace ObdaVel.Notifications
{
    /// <summary>After a tracked game exits, poll its cloud save status and replace the popup with what
    /// actually happened, "Syncing saves…" while the cloud upload is still going, then "Saves synced"
    /// (or "Waiting to upload" / the conflict note).</summary>
    public static class CloudSaveExitToasts
    {
        private const string Tag = "[CloudSave]";
        private const int PollMs = 1000;

        // How long each word stays up.
        private const int SyncingToastMs = 120000; // held until the window resolves; each re-show replaces it
        private const int SyncedToastMs = 4000;
        private const int PendingToastMs = 8000;
        private const int ConflictToastMs = 10000;

        private static readonly Dictionary<CloudSaveKey, CancellationTokenSource> Running = new();
        private static readonly object Gate = new();
        /// <summary>
        /// A plain field with no lock, checked so a second Start call does not subscribe the
        /// handler again.
        /// </summary>
        private static bool _started;

        /// <summary>Hook once at startup.</summary>
        public static void Start()
        {
            if (_started) return;
            _started = true;
            GameMonitor.Instance.GameExited += OnGameExited;
        }

        private static void OnGameExited(object? sender, EventArgs e)
        {
            var current = GameMonitor.Instance.CurrentGame;
            if (current == null) return;

            // A null key means the game has no cloud save identity here, so nothing is watched.
            var maybeKey = CloudSaveKey.For(current.LibrarySource, current.gameId, current.PackageFamilyId);
            if (maybeKey == null) return;
            var key = maybeKey.Value;

            var title = current.DisplayTitle ?? current.Title ?? string.Empty;
            // Captured once so every status read and the flow measure from the same exit time.
            var exitAt = DateTime.Now;

            CancellationTokenSource cts;
            lock (Gate)
            {
                // A repeat exit of the same game cancels the earlier watch; that watch's
                // Task.Delay then throws and ends it.
                if (Running.TryGetValue(key, out var previous))
                    previous.Cancel();

                cts = new CancellationTokenSource();
                Running[key] = cts;
            }

            Logger.Instance.Log($"{Tag} {key} exited at {exitAt:HH:mm:ss.fff}; watching its saves");
            // The watch runs on the thread pool with the same cts that was stored in the map.
            Task.Run(() => WatchAsync(key, title, exitAt, cts));
        }

        private static async Task WatchAsync(CloudSaveKey key, string title, DateTime exitAt, CancellationTokenSource cts)
        {
            var flow = new CloudSaveExitFlow(exitAt);
            // One toast per watch: the first action shows it and later actions update it in place.
            ToastManager.ToastHandle? toast = null;
            try
            {
                while (!flow.Finished && !cts.IsCancellationRequested)
                {
                    // A null status skips this pass and just waits for the next poll.
                    var status = CloudSaveStatusService.ReadSinceExit(key, exitAt);
                    if (status != null)
                    {
                        var action = flow.Next(status.Value, DateTime.Now);
                        if (action != CloudSaveToast.None)
                        {
                            Logger.Instance.Log($"{Tag} {key} after exit: toast {action} ({status.Value.Cause})");
                            CloudSaveStatusService.Read(key);
                            var (body, ms) = Words(action);
                            // Toast calls run on the UI thread, and awaiting here means toast is
                            // assigned before the next poll reads it.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                if (toast == null)
                                    toast = ToastManager.ShowUpdatable(title, body, ms);
                                else
                                    toast.Update(title, body, ms);
                            });
                        }

                        // Checked right after the action, so the final toast is not followed by
                        // another one-second wait.
                        if (flow.Finished)
                            break;
                    }

                    // Delaying with the token makes a cancel end the wait at once instead of after
                    // the full second.
                    await Task.Delay(PollMs, cts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                // A new exit of the same game took over.
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} {key} exit watch: {ex.GetType().Name} {ex.Message}");
            }
            finally
            {
                lock (Gate)
                {
                    // A newer exit may already have stored its own source under this key, so only
                    // an entry equal to cts is removed and the newer watch stays tracked.
                    if (Running.TryGetValue(key, out var current) && current == cts)
                        Running.Remove(key);
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// Maps an action to localized text and a display time, falling back to built-in English
        /// when the lookup gives null. Any action other than the three listed falls to the conflict
        /// text and 10 seconds.
        /// </summary>
        private static (string Text, int Ms) Words(CloudSaveToast action)
        {
            switch (action)
            {
                case CloudSaveToast.Syncing:
                    return ((LocalizationManager.GetString("cloudsave_toast_syncing") ?? "Syncing saves… don't sleep"), SyncingToastMs);
                case CloudSaveToast.Synced:
                    return (LocalizationManager.GetString("cloudsave_toast_synced") ?? "Saves synced", SyncedToastMs);
                case CloudSaveToast.Pending:
                    return (LocalizationManager.GetString("cloudsave_toast_pending") ?? "Waiting to upload, it will sync when you're back online", PendingToastMs);
                default:
                    return (LocalizationManager.GetString("cloudsave_conflict") ?? "Sync conflict · resolve in Steam", ConflictToastMs);
            }
        }
    }
}
