using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Services.Downloads.Epic;

namespace SybeTix.Services
{
    /// <summary>The linked Epic account as the launch and the save sync use it (EpicAccountProvider).</summary>
    public interface IEpicLaunchAccount
    {
        bool HasStoredLink { get; }
        Task<EpicLaunchIdentity> IdentityAsync(CancellationToken ct);
        Task<bool?> OwnershipFlagAsync(string ns, string catalogItemId, CancellationToken ct);
        IEpicAuthorizedRequests Requests { get; }
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct);
    }

    /// <summary>Requests sent with the account's bearer token, refreshed once on a rejection (EpicTokenSession).</summary>
    public interface IEpicAuthorizedRequests
    {
        Task<byte[]> SendAuthorizedAsync(Func<HttpRequestMessage> build,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send, string step, CancellationToken ct);
    }

    /// <summary>Install folders a queued or running job holds (EpicDownloadQueue).</summary>
    public interface IEpicFolderOwners
    {
        bool Holds(string folder);
        bool RunIfFree(string folder, Action action);
    }

    /// <summary>Starts an installer elevated (ElevatedProcess).</summary>
    public interface IElevatedProcess
    {
        Task<EpicPrerequisiteStart> RunAsync(string file, string arguments, string workingDirectory, IDisposable held, CancellationToken ct);
    }

    /// <summary>The installed x64 VC++ runtime (WindowsVcRuntimeRegistry).</summary>
    public interface IVcRuntimeRegistry
    {
        VcRuntimeVersion? ReadX64();
    }

    /// <summary>Epic's cloud-save storage (EpicCloudSaveSource).</summary>
    public interface IEpicCloudSaveSource
    {
        Task<string> AccountIdAsync(CancellationToken ct);
        Task<EpicCloudSaveFolder> FolderAsync(string ns, string catalogItemId, CancellationToken ct);
        Task<IReadOnlyDictionary<string, EpicCloudObject>> ListAsync(string accountId, string appName, CancellationToken ct);
        Task<byte[]> ReadAsync(EpicCloudObject obj, CancellationToken ct);
        Task<EpicWriteLinks> WriteLinksAsync(string accountId, string appName, IReadOnlyList<string> names, CancellationToken ct);
        Task PutAsync(string writeLink, byte[] bytes, CancellationToken ct);
    }

    /// <summary>The folders a save path may start from (WindowsSaveFolderRoots).</summary>
    public interface IEpicSaveFolderRoots
    {
        string LocalAppData { get; }
        string SavedGames { get; }
        string UserProfile { get; }
    }
}
