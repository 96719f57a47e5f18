using System.Text.Json;
using SybeTix.Services.Integrations;
using SybeTix.Services.Installed.Epic;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>What reason goes with which message file. Only the reasons a user can act on are listed.</summary>
public static class EpicDownloadMessages
{
    /// <summary>
    /// Each value is a message key, not text. KeyFor hands back several of these same constants, so
    /// changing one changes what both direct callers and mapped failures show.
    /// </summary>
    public const string NotLinked = "epic_install_not_linked";
    public const string LinkExpired = "epic_install_link_expired";
    public const string Fortnite = "epic_install_fortnite";
    public const string FolderTaken = "epic_install_folder_taken";
    public const string FolderUnusable = "epic_install_folder_unusable";
    public const string NoRoom = "install_target_no_room";
    public const string NoConnection = "store_link_failed_networkerror";
    /// <summary>
    /// Also the catch-all in KeyFor: any reason the switch does not name, including one added to
    /// the enum later, shows this line.
    /// </summary>
    public const string CouldNotStart = "steam_install_failed";
    public const string DriveGone = "steam_install_drive_gone";

    /// <summary>The line for a failed download. <see cref="EpicDownloadReason.None"/>,
    /// <see cref="EpicDownloadReason.Paused"/> and <see cref="EpicDownloadReason.Cancelled"/> have no line,
    /// because none of them is a failure worth one.</summary>
    public static string? KeyFor(EpicDownloadReason reason) => reason switch
    {
        EpicDownloadReason.None                       => null,
        EpicDownloadReason.Paused                     => null,
        EpicDownloadReason.Cancelled                  => null,
        EpicDownloadReason.UnsupportedManifestVersion => "epic_install_unsupported",
        EpicDownloadReason.EncryptedManifest          => "epic_install_encrypted",
        EpicDownloadReason.ManifestUnreadable         => "epic_install_manifest_unreadable",
        EpicDownloadReason.NotEnoughDiskSpace         => NoRoom,
        EpicDownloadReason.Network                    => NoConnection,
        EpicDownloadReason.Authorization              => LinkExpired,
        EpicDownloadReason.VerificationFailed         => "epic_download_verify_failed",
        EpicDownloadReason.TargetFolderNotUsable      => FolderUnusable,
        EpicDownloadReason.BuildChanged               => "epic_download_build_changed",
        EpicDownloadReason.WriteFailed                => "epic_download_write_failed",
        _                                             => CouldNotStart,
    };
}
