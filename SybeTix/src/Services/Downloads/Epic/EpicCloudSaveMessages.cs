/*
 * Holds the localization keys for the texts shown around Epic cloud saves: progress and failure
 * notices, the questions about which save to keep or whether to upload, with their button labels,
 * and one reason text for each listed kind of upload failure. ReasonKey maps an upload failure to
 * its reason key, so a caller can explain why an upload did not go through.
 */
namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The localization keys of the cloud-save notices and questions.
/// </summary>
public static class EpicCloudSaveMessages
{
    public const string Working = "epic_cloud_save_working";
    public const string NotChecked = "epic_cloud_save_not_checked";
    public const string NotDownloaded = "epic_cloud_save_not_downloaded";
    public const string CopyFailed = "epic_cloud_save_copy_failed";

    public const string AskTitle = "epic_cloud_save_ask_title";
    public const string AskBody = "epic_cloud_save_ask_body";
    public const string UseCloud = "epic_cloud_save_use_cloud";
    public const string KeepLocal = "epic_cloud_save_keep_local";
    public const string NoLocalFiles = "epic_cloud_save_no_local";
    /// <summary>
    /// Cancel and Launching use keys without the epic_cloud_save prefix that every other key here
    /// carries.
    /// </summary>
    public const string Cancel = "cancel";

    public const string Launching = "launch_searching";

    public const string Uploading = "epic_cloud_save_uploading";
    public const string Uploaded = "epic_cloud_save_uploaded";
    public const string UploadFailed = "epic_cloud_save_upload_failed";
    public const string UploadAskBody = "epic_cloud_save_upload_ask_body";
    public const string UploadThis = "epic_cloud_save_upload_this";
    public const string DontUpload = "epic_cloud_save_dont_upload";
    public const string ReasonThrottled = "epic_cloud_save_reason_throttled";
    public const string ReasonTooLarge = "epic_cloud_save_reason_too_large";
    public const string ReasonRefused = "epic_cloud_save_reason_refused";
    public const string ReasonMismatch = "epic_cloud_save_reason_mismatch";
    public const string ReasonLocalRead = "epic_cloud_save_reason_local_read";

    /// <summary>
    /// Any failure value not listed below yields null, so the caller gets no reason key and has to
    /// handle that case.
    /// </summary>
    public static string? ReasonKey(EpicUploadFailure f) => f switch
    {
        EpicUploadFailure.Throttled => ReasonThrottled,
        EpicUploadFailure.TooLarge => ReasonTooLarge,
        EpicUploadFailure.Refused => ReasonRefused,
        EpicUploadFailure.Mismatch => ReasonMismatch,
        EpicUploadFailure.LocalRead => ReasonLocalRead,
        _ => null
    };
}
