namespace SybeTix.Services
{
    /// <summary>Why an Epic download stopped or could not start; None while nothing went wrong.</summary>
    public enum EpicDownloadReason
    {
        None,
        Paused,
        Cancelled,
        Network,
        Authorization,
        BuildChanged,
        ManifestUnreadable,
        UnsupportedManifestVersion,
        EncryptedManifest,
        NotEnoughDiskSpace,
        TargetFolderNotUsable,
        WriteFailed,
        VerificationFailed
    }

    /// <summary>The phase of a running Epic download.</summary>
    public enum EpicDownloadState
    {
        Preparing,
        Downloading,
        Verifying
    }

    /// <summary>How a running Epic download is asked to stop.</summary>
    public enum EpicStopIntent
    {
        Pause,
        Cancel
    }

    /// <summary>Whether an install folder may be used by a new install.</summary>
    public enum EpicFolderUse
    {
        Free,
        Taken,
        ResumesSameInstall,
        FinishedSameInstall
    }

    /// <summary>An installed game against the launcher's build list.</summary>
    public enum EpicUpdateStatus
    {
        UpToDate,
        UpdateAvailable,
        NotInList,
        Unreadable
    }

    /// <summary>What committing a staged update came to.</summary>
    public enum EpicCommitOutcome
    {
        Done,
        NothingStaged,
        NeedsDownload,
        InUse,
        Stopped,
        Unusable
    }

    public enum EpicPrerequisiteChoice
    {
        Retry,
        PlayAnyway,
        Cancel
    }

    public enum EpicPrerequisiteOutcome
    {
        Succeeded,
        SucceededRestartNeeded,
        Declined,
        Failed,
        InstallerMissing,
        Sha1Mismatch,
        UnsafePath,
        AnotherInstallInProgress
    }

    public enum EpicPrerequisiteStep
    {
        None,
        AlreadyDone,
        SatisfiedByRegistry,
        LauncherInstall,
        Run
    }

    /// <summary>The cloud-save line of an Epic game's details.</summary>
    public enum EpicCloudRowKind
    {
        None,
        Pending,
        Synced,
        ByLauncher,
        SyncsWhenPlayed
    }

    /// <summary>What the save sync does before a launch.</summary>
    public enum EpicCloudSaveAction
    {
        Nothing,
        Ask,
        Download,
        RecordBaseline,
        LocalChanged
    }

    public enum EpicCloudSaveChoice
    {
        Cancel,
        KeepLocal,
        UseCloud
    }

    /// <summary>What the save sync does after a session.</summary>
    public enum EpicUploadAction
    {
        Nothing,
        Ask,
        Upload
    }

    public enum EpicUploadChoice
    {
        DontUpload,
        Upload
    }

    public enum EpicUploadFailure
    {
        Refused,
        CredentialsRejected,
        Throttled,
        TimedOut,
        TooLarge,
        Mismatch,
        LocalRead
    }
}

namespace SybeTix.Services.DownloadQueue
{
    /// <summary>Where an Epic job stands in the download queue. A queued job is the one starting; a running job is the one downloading.</summary>
    public enum EpicJobState
    {
        Queued,
        Starting = Queued,
        Running,
        Downloading = Running,
        WaitingForExit,
        Paused,
        Failed
    }
}

namespace SybeTix.Services.Downloads.Epic
{
    /// <summary>How an enriched row folds into the launch route.</summary>
    public enum EnrichedFold
    {
        AsBefore,
        FoldAndMarkObdaVel,
        KeepApart
    }
}

namespace SybeTix.Services.StoreAccounts.Epic
{
    /// <summary>What a library record stands for.</summary>
    public enum EpicItemKind
    {
        Game,
        Dlc,
        Discarded
    }
}
