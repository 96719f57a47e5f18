/*
 * View models for a store-accounts screen: one row per store provider, a row for the session
 * account, and an item for an in-progress Xbox download. The row classes raise PropertyChanged for
 * a changed property and for each derived property that reads it, which keeps bound texts current.
 * Setters return early on equal values, so no redundant notifications fire. Labels come from
 * LocalizationManager, using keys built from lowercased enum names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using BRITEZA.PlatformControl.Auth;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Models
{
    /// <summary>
    /// Icon is null when no resource matches the chip's icon key.
    /// </summary>
    public sealed record CapabilityChipView(Geometry? Icon, string Label);

    public class StoreAccountRow : INotifyPropertyChanged, INavigableItem
    {
        private string? _displayName;
        private AccountStatus _status;
        private bool _isBusy;
        private string? _progressText;
        private string? _messageText;
        private IReadOnlyList<CapabilityChipView>? _chips;
        private bool _isSelected;

        /// <summary>
        /// Provider traits are copied once here, and only the account-dependent fields change
        /// later. A null account gives no display name and a NotLinked status.
        /// </summary>
        public StoreAccountRow(IStoreAccountProvider provider, StoreAccount? account)
        {
            Provider = provider.Provider;
            Capabilities = provider.Capabilities;
            RequiresServerProxy = provider.RequiresServerProxy;
            OffersUnlink = provider.OffersUnlink;
            DisplayName = account?.DisplayName;
            Status = account?.Status ?? AccountStatus.NotLinked;
        }


        public StoreProvider Provider { get; }
        public StoreCapabilities Capabilities { get; }
        public bool RequiresServerProxy { get; }
        public bool OffersUnlink { get; }

        /// <summary>
        /// The key suffix is the lowercased enum name, so a value named Steam would look up
        /// store_provider_steam.
        /// </summary>
        public string ProviderName => LocalizationManager.GetString($"store_provider_{Provider.ToString().ToLowerInvariant()}");

        public string? DisplayName
        {
            get => _displayName;
            set { if (_displayName == value) return; _displayName = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasDisplayName)); }
        }
        public bool HasDisplayName => !string.IsNullOrWhiteSpace(DisplayName);

        public AccountStatus Status
        {
            get => _status;
            // One status change notifies five properties, because StatusText, ActionText, IsLinked
            // and CanUnlink all read Status. A new property derived from Status needs its own
            // notification added here.
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(ActionText));
                OnPropertyChanged(nameof(IsLinked));
                OnPropertyChanged(nameof(CanUnlink));
            }
        }

        /// <summary>
        /// StatusText and ActionText share the status name as their key suffix, so every
        /// AccountStatus value needs both keys localized.
        /// </summary>
        public string StatusText => LocalizationManager.GetString($"store_account_status_{Status.ToString().ToLowerInvariant()}");
        public string ActionText => LocalizationManager.GetString($"store_account_action_{Status.ToString().ToLowerInvariant()}");
        /// <summary>
        /// Every status except NotLinked counts as linked.
        /// </summary>
        public bool IsLinked => Status != AccountStatus.NotLinked;
        /// <summary>Unlink (X) is offered only where StoreUnlink allows it: never for Steam, whose link is the ObdaVel session.</summary>
        public bool CanUnlink => StoreUnlink.CanOffer(OffersUnlink, Status);

        public bool IsBusy
        {
            get => _isBusy;
            // IsIdle is notified alongside, so bindings can use either polarity.
            set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsIdle)); }
        }
        public bool IsIdle => !IsBusy;

        public string? ProgressText
        {
            get => _progressText;
            set { if (_progressText == value) return; _progressText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasProgressText)); }
        }
        /// <summary>
        /// Unlike HasDisplayName, whitespace-only text still counts as present here.
        /// </summary>
        public bool HasProgressText => !string.IsNullOrEmpty(ProgressText);

        public string? MessageText
        {
            get => _messageText;
            set { if (_messageText == value) return; _messageText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasMessage)); }
        }
        public bool HasMessage => !string.IsNullOrEmpty(MessageText);

        public bool ShowAccountPicker => Capabilities.HasFlag(StoreCapabilities.AccountPicker);

        /// <summary>
        /// Built on first read and cached, so the resource and label lookups run once per row and
        /// the labels stay as they were at that first read. A missing label falls back to its raw
        /// key.
        /// </summary>
        public IReadOnlyList<CapabilityChipView> Chips => _chips ??= StoreCapabilityChips.For(Capabilities).Select(chip =>
            new CapabilityChipView(Application.Current?.TryFindResource(chip.IconKey) as Geometry,
                                   LocalizationManager.GetString(chip.LabelKey) ?? chip.LabelKey)).ToList();

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// SetSelected goes through IsSelected so bindings are notified; FocusItem does nothing for
        /// these rows.
        /// </summary>
        public void SetSelected(bool selected) => IsSelected = selected;
        public void FocusItem() { }
    }

    /// <summary>
    /// The ObdaVel account's row above the stores. Its state is the session's Status (shown through
    /// SessionStatusToTextConverter); A signs in, which is Steam's link, or signs out.
    /// </summary>
    public class SessionAccountRow : INotifyPropertyChanged, INavigableItem
    {
        private SessionStatus _status;
        private bool _isSelected;

        public string ProviderName => LocalizationManager.GetString("store_provider_obdavel");

        public SessionStatus Status
        {
            get => _status;
            // ActionText depends on IsSignedIn, which depends on Status, so all three are notified
            // together.
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(ActionText));
            }
        }

        /// <summary>A stored session counts, even one the server has not confirmed yet.</summary>
        public bool IsSignedIn => Status is not (SessionStatus.SignedOut or SessionStatus.LoggedOut);
        public string ActionText => LocalizationManager.GetString(IsSignedIn ? "account_sign_out" : "account_sign_in");

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public void SetSelected(bool selected) => IsSelected = selected;
        public void FocusItem() { }
    }

    /// <summary>
    /// A provisional install entry for an Xbox package download, titled from the art set, that
    /// keeps the owned game so it can be turned into a library entry.
    /// </summary>
    public sealed class XboxDownloadItem : ProvisionalInstallItem
    {
        public XboxDownloadItem(OwnedGame owned, string packageName, XboxDownloadArtSet art, DateTime startedAtUtc)
            : base("Xbox", packageName, art.Title, startedAtUtc)
        {
            Owned = owned;
            // PackageFamilyId and Pfn both come from ProviderGameId.
            PackageFamilyId = owned.ProviderGameId;

            HasPoster = art.HasPoster;
            // Art paths replace the inherited image paths only when present; otherwise the
            // inherited values stay.
            if (art.PosterPath is not null)
                GridImagePath = art.PosterPath;
            if (art.HeroPath is not null)
                HeroImagePath = art.HeroPath;
            // With no separate blurred hero, the plain hero doubles as the blurred image; if
            // neither exists, the inherited value stays.
            if ((art.BlurredHeroPath ?? art.HeroPath) is { } blur)
                BlurredHeroImagePath = blur;
        }

        public bool HasPoster { get; }
        public string? Origin { get; init; }
        /// <summary>
        /// Origin can be set only through an initializer and may be null; InstallOrigin decides
        /// from it.
        /// </summary>
        public bool StampsInstalledAt => InstallOrigin.StampsInstalledAt(Origin);

        public OwnedGame Owned { get; }
        public OwnedLibraryEntry ToOwnedEntry() => new(Owned);

        public string? Pfn => Owned.ProviderGameId;

        public static string PackageNameOf(string packageFamilyName) => XboxPackageIdentity.PackageNameOf(packageFamilyName);
    }
}
