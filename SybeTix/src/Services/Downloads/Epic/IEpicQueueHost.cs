using System;
using System.Threading.Tasks;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The wiring an Epic job's download queue needs from the process that hosts it.
/// </summary>
public interface IEpicQueueHost
{
    /// <summary>Runs one install, relaying progress and honouring the stop signal.</summary>
    Task<EpicDownloadResult> RunAsync(EpicJob job, Action<EpicDownloadProgress> progress, EpicDownloadStop stop);

    /// <summary>Drops what a job left behind.</summary>
    EpicDownloadResult Discard(EpicJob job);

    /// <summary>Publishes a queue row reading to the host.</summary>
    void Publish(EpicRowReading reading);

    /// <summary>Waits out a backoff, abandoning early on cancel.</summary>
    Task DelayAsync(TimeSpan wait, System.Threading.CancellationToken ct);

    /// <summary>Emits a diagnostic line to the current run's log.</summary>
    void Log(string line);

    /// <summary>Shows a failure notice for the job.</summary>
    void ShowFailure(EpicJob job, string messageKey);

    /// <summary>Promotes a staged install. The default for a host that commits no updates
    /// answers <c>unusable</c> for both a launch and a refresh. A host that installs updates
    /// overrides this.</summary>
    EpicCommitResult Commit(EpicJob job, bool forLaunch)
        => new(EpicCommitOutcome.Unusable, "this host commits no updates", null);
}
