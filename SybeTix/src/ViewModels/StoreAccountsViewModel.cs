/*
 * Drives the store accounts page as one list: the session row first, then one StoreAccountRow per
 * registered provider, seeded from the stored store-account records. The view's commands check the
 * row type and then run link, sync, unlink, or session sign-in and sign-out. Attach hooks the sync
 * service's static progress and status events and the session's PropertyChanged, and Detach
 * unhooks them; until then the static events keep a reference to this model. Each action updates
 * its row in place and raises ActionsInvalidated so the view can redraw its buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using BRITEZA.PlatformControl.Auth;
using SybeTix.Controls;
using SybeTix.Interface;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Util;

namespace SybeTix.ViewModels
{
    /// <summary>
    /// Backing model for the Store Accounts view. Presents the ObdaVel account's row (sign in or out),
    /// then one row per registered store provider,
    /// reflecting the persisted link state and live sync progress, and offering manual sync, unlink, and re-link actions.
    /// </summary>
    public class StoreAccountsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix on every log line written here, so this page's entries can be told apart.
        /// </summary>
        private const string Tag = "[StoreAccountsViewModel]";

        /// <summary>
        /// Makes Attach and Detach idempotent, so repeated calls neither subscribe twice nor
        /// unsubscribe what was never added.
        /// </summary>
        private bool _attached;

        /// <summary>The account row first, then the store rows.</summary>
        public ObservableCollection<INavigableItem> Accounts { get; } = new ObservableCollection<INavigableItem>();

        /// <summary>
        /// One session row, kept across reloads and re-added first by each LoadAccounts, so it
        /// stays at index 0.
        /// </summary>
        private readonly SessionAccountRow _account = new SessionAccountRow();

        /// <summary>
        /// Filters by type, which leaves out the session row; it re-enumerates Accounts on every
        /// use.
        /// </summary>
        private IEnumerable<StoreAccountRow> StoreRows => Accounts.OfType<StoreAccountRow>();

        /// <summary>
        /// Each command ignores parameters of the wrong row type; async work is started and its
        /// task discarded, so completion is reported through row properties and ActionsInvalidated.
        /// </summary>
        public StoreAccountsViewModel()
        {
            OnPrimaryActionCommand = new RelayCommand<object>(param =>
            {
                if (param is StoreAccountRow row) _ = RunPrimaryActionAsync(row);
            });
            OnUnlinkCommand = new RelayCommand<object>(param =>
            {
                if (param is StoreAccountRow row) ConfirmUnlink(row);
            });
            OnSessionActionCommand = new RelayCommand<object>(param =>
            {
                if (param is SessionAccountRow row) RunSessionAction(row);
            });
            OnDifferentAccountCommand = new RelayCommand<object>(param =>
            {
                // Same flow as a normal link, but forces the store's account picker so another
                // account can be chosen.
                if (param is StoreAccountRow row) _ = LinkAsync(row, new LinkOptions { ForceAccountPicker = true });
            });

            LoadAccounts();
        }

        public ICommand OnPrimaryActionCommand { get; }
        public ICommand OnUnlinkCommand { get; }
        public ICommand OnDifferentAccountCommand { get; }
        public ICommand OnSessionActionCommand { get; }

        /// <summary>
        /// Raised when any row's available actions may have changed, so the view can refresh its visible button and action bar.
        /// </summary>
        public event Action ActionsInvalidated;

        /// <summary>
        /// Counts store rows only, so the page is "empty" even though the session row is always
        /// present.
        /// </summary>
        public bool IsEmpty => !StoreRows.Any();

        /// <summary>
        /// The page subtitle - the merged description of what the registered store providers contribute,
        /// so it adapts to whichever providers are present.
        /// </summary>
        public string Subtitle => LocalizationManager.GetString(StoreCapabilityChips.SubtitleKey(StoreAccountManager.Providers.Select(p => p.Capabilities)));

        public void LoadAccounts()
        {
            // A full rebuild: the session row's status is refreshed from App.Session (SignedOut
            // when there is none) before it is re-added.
            Accounts.Clear();
            _account.Status = App.Session?.Status ?? SessionStatus.SignedOut;
            Accounts.Add(_account);
            // With no providers, the list holds only the session row and IsEmpty turns true.
            var providers = StoreAccountManager.Providers;
            if (providers.Count == 0)
            {
                Logger.Instance.Log(Tag + " No store provider registered; showing the empty state.");
                OnPropertyChanged(nameof(IsEmpty));
                return;
            }

            // Records are keyed by provider, which assumes at most one stored record each; a
            // duplicate key makes ToDictionary throw.
            var records = DatabaseHelper.GetStoreAccounts().ToDictionary(a => a.Provider);
            foreach (var provider in providers)
            {
                // A provider with no stored record leaves record null, and the row is built with
                // that null.
                records.TryGetValue(provider.Provider, out var record);
                Accounts.Add(new StoreAccountRow(provider, record));
            }

            // Runs after all rows exist; non-Steam rows return immediately inside
            // ApplySteamCardLines.
            foreach (var row in StoreRows)
                ApplySteamCardLines(row);
            // Count - 1 leaves out the session row.
            Logger.Instance.Log($"{Tag} LoadAccounts: {Accounts.Count - 1} provider row(s).");
            OnPropertyChanged(nameof(IsEmpty));
        }

        /// <summary>
        /// Subscribe to the sync service's shared progress and status events. Called when the view appears.
        /// </summary>
        public void Attach()
        {
            // Status is re-read at the end because the session may have changed while the page was
            // detached.
            if (_attached) return;
            _attached = true;
            StoreAccountSyncService.SyncProgressChanged += OnSyncProgress;
            StoreAccountSyncService.StatusChanged += OnStatusChanged;
            // Only hooked when a session exists; Detach unhooks from whatever App.Session is at
            // that moment.
            if (App.Session is { } session) session.PropertyChanged += OnSessionChanged;
            _account.Status = App.Session?.Status ?? SessionStatus.SignedOut;
        }

        public void Detach()
        {
            if (!_attached) return;
            _attached = false;
            StoreAccountSyncService.SyncProgressChanged -= OnSyncProgress;
            StoreAccountSyncService.StatusChanged -= OnStatusChanged;
            if (App.Session is { } session) session.PropertyChanged -= OnSessionChanged;
        }

        /// <summary>
        /// Signed in: ask, then end the session as LoggedOut (the Steam link, whose rows the sync
        /// service then clears, goes with it). Signed out: Steam's link is the sign-in.
        /// </summary>
        private void RunSessionAction(SessionAccountRow row)
        {
            // Signed out: linking Steam is the sign-in, so the Steam row's link flow starts; with
            // no Steam row nothing happens.
            if (!row.IsSignedIn)
            {
                if (StoreRows.FirstOrDefault(r => r.Provider == StoreProvider.Steam) is { } steam)
                    _ = LinkAsync(steam, LinkOptions.Default);
                return;
            }

            // Two choices; options[1] (cancel) is passed as the preselected one.
            var options = new ObservableCollection<ComboOption>
            {
                new ComboOption { Id = "confirm", Texto = LocalizationManager.GetString("account_sign_out") ?? "Sign out" },
                new ComboOption { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" }
            };
            // Cancel is the default, as for unlink.
            var overlay = new MessageBoxOverlay(
                options,
                options[1],
                LocalizationManager.GetString("account_sign_out_confirm_title") ?? "Sign out?",
                LocalizationManager.GetString("account_sign_out_confirm_body") ?? "");
            // Only "confirm" with a live session ends it; any other choice, or no session, does
            // nothing.
            overlay.OnSelected = item =>
            {
                if (item is ComboBoxItemX selected && selected.id == "confirm" && App.Session is { } session)
                {
                    Logger.Instance.Log($"{Tag} signing out of the ObdaVel account");
                    session.End(SessionStatus.LoggedOut);
                }
            };

            // The overlay is both shown on the main window and pushed onto the navigation stack,
            // the same pair used for unlink.
            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        // The session raises its changes on whichever thread refreshed or ended it.
        private void OnSessionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Status changes matter; BeginInvoke moves the update onto the UI thread, and it
            // is skipped if no Application exists.
            if (e.PropertyName != nameof(SessionManager.Status)) return;
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                _account.Status = App.Session?.Status ?? SessionStatus.SignedOut;
                ActionsInvalidated?.Invoke();
            });
        }

        private Task RunPrimaryActionAsync(StoreAccountRow row)
        {
            // A busy row ignores the press; NotLinked or TokenExpired starts a link, and every
            // other status starts a sync.
            if (row.IsBusy) return Task.CompletedTask;
            return row.Status == AccountStatus.NotLinked || row.Status == AccountStatus.TokenExpired
                ? LinkAsync(row, LinkOptions.Default)
                : SyncAsync(row);
        }

        private async Task LinkAsync(StoreAccountRow row, LinkOptions options)
        {
            // IsBusy is set before the first await so a second press during linking returns early,
            // and finally clears it even when the link throws.
            if (row.IsBusy) return;
            row.IsBusy = true;
            row.MessageText = null;
            ActionsInvalidated?.Invoke();

            try
            {
                // No cancellation is passed from this page; a cancel is only seen through
                // result.WasCancelled.
                var result = await StoreAccountSyncService.LinkAsync(row.Provider, options, CancellationToken.None);
                // Linked fills the row; a user cancel shows nothing; any other failure shows the
                // text keyed "store_link_failed_" plus the lowercased Reason name.
                if (result.Status == AccountStatus.Linked)
                {
                    row.DisplayName = result.Account?.DisplayName;
                    row.Status = AccountStatus.Linked;
                }
                else if (!result.WasCancelled)
                {
                    row.MessageText = LocalizationManager.GetString("store_link_failed_" + result.Reason.ToString().ToLowerInvariant());
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} Link {row.Provider} threw: {ex.Message}");
                row.MessageText = LocalizationManager.GetString("store_link_failed_unknown");
            }
            finally
            {
                row.IsBusy = false;
                ActionsInvalidated?.Invoke();
            }
        }

        /// <summary>
        /// Unlike LinkAsync this does not set IsBusy itself; the busy check in
        /// RunPrimaryActionAsync is its only guard, and progress text arrives through
        /// OnSyncProgress while it awaits.
        /// </summary>
        private async Task SyncAsync(StoreAccountRow row)
        {
            row.MessageText = null;

            // Re-check the Steam client at the moment the user asks, rather than trusting a pairing made earlier in the session.
            (StoreAccountManager.Get(row.Provider) as SteamAccountProvider)?.RequestRefresh();

            await StoreAccountSyncService.SyncAsync(row.Provider);

            // The sync itself can discover that the profile is private, even when the launch-time check said it was not.
            ApplySteamCardLines(row);
        }

        /// <summary>
        /// Steam only: ProfilePrivate shows the fix hint; Linked compares the Steam client's
        /// account with the session's SteamId64, where only an explicit false picks the
        /// other-account line. Other statuses keep the current message.
        /// </summary>
        private static void ApplySteamCardLines(StoreAccountRow row)
        {
            if (row.Provider != StoreProvider.Steam) return;
            if (row.Status == AccountStatus.ProfilePrivate)
            {
                row.MessageText = LocalizationManager.GetString("store_steam_profile_private_fix");
                return;
            }
            if (row.Status != AccountStatus.Linked) return;

            row.MessageText = SteamClientAccount.Matches(App.Session?.SteamId64) == false
                ? LocalizationManager.GetString("store_steam_client_other_account")
                : LocalizationManager.GetString("store_steam_linked_through_obdavel");
        }

        private void ConfirmUnlink(StoreAccountRow row)
        {
            // Checked again in UnlinkAsync, since the row can change while the dialog is open.
            if (row.IsBusy || !row.CanUnlink) return;

            var options = new ObservableCollection<ComboOption>
            {
                new ComboOption { Id = "confirm", Texto = LocalizationManager.GetString("store_account_unlink") ?? "Unlink" },
                new ComboOption { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" }
            };
            // Title and body put the provider name into {0}; built-in fallbacks are used when a
            // string is missing.
            var overlay = new MessageBoxOverlay(
                options,
                options[1],
                string.Format(LocalizationManager.GetString("store_account_unlink_confirm_title") ?? "Unlink {0}?", row.ProviderName),
                string.Format(LocalizationManager.GetString("store_account_unlink_confirm_body") ?? "{0}", row.ProviderName));
            overlay.OnSelected = item =>
            {
                if (item is ComboBoxItemX selected && selected.id == "confirm")
                    _ = UnlinkAsync(row);
            };

            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private async Task UnlinkAsync(StoreAccountRow row)
        {
            // Repeats the dialog's guard because the confirm callback can fire after the row
            // became busy or lost CanUnlink.
            if (row.IsBusy || !row.CanUnlink) return;
            row.IsBusy = true;
            ActionsInvalidated?.Invoke();
            try
            {
                // A store that does not offer unlink keeps its row as it is.
                if (!await StoreAccountSyncService.UnlinkAsync(row.Provider)) return;
                // Reached only when the service confirmed the unlink; the early return above still
                // runs finally, so IsBusy is always cleared.
                row.DisplayName = null;
                row.ProgressText = null;
                row.MessageText = null;
                row.Status = AccountStatus.NotLinked;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} Unlink {row.Provider} threw: {ex.Message}");
            }
            finally
            {
                row.IsBusy = false;
                ActionsInvalidated?.Invoke();
            }
        }

        private void OnSyncProgress(StoreSyncProgress progress)
        {
            // Progress for a provider without a row is dropped; Saving and Done put GameCount into
            // {0}, e.g. 42 games into the done text, and any other phase clears the line.
            var row = StoreRows.FirstOrDefault(r => r.Provider == progress.Provider);
            if (row == null) return;

            row.ProgressText = progress.Phase switch
            {
                StoreSyncPhase.Syncing => LocalizationManager.GetString("store_sync_running"),
                StoreSyncPhase.Saving => string.Format(LocalizationManager.GetString("store_sync_saving"), progress.GameCount),
                StoreSyncPhase.Done => string.Format(LocalizationManager.GetString("store_sync_done"), progress.GameCount),
                StoreSyncPhase.Failed => LocalizationManager.GetString("store_sync_failed"),
                _ => null
            };
        }

        private void OnStatusChanged(StoreProvider provider, AccountStatus status)
        {
            var row = StoreRows.FirstOrDefault(r => r.Provider == provider);
            if (row == null) return;

            // NotLinked wipes the account's lines; other statuses re-read the stored display name
            // and keep the current one when the store has none.
            row.Status = status;
            // Unlinked or signed out: the lines of the linked account go too.
            if (status == AccountStatus.NotLinked)
            {
                row.DisplayName = null;
                row.MessageText = null;
            }
            else
                row.DisplayName = DatabaseHelper.GetStoreAccount(provider)?.DisplayName ?? row.DisplayName;
            ActionsInvalidated?.Invoke();
        }

        // =============================
        // Property Changed Event Handling
        // =============================
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name; LoadAccounts passes
        /// nameof(IsEmpty) explicitly because it is not that property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
