/*
 * Lets the user choose between an Epic cloud save and this device's save, and talks to Epic's
 * catalog and save-sync endpoints. Each prompt method moves onto the WPF dispatcher, shows a
 * MessageBoxOverlay, and completes a TaskCompletionSource from a selection or from the overlay
 * unloading, so callers on any thread can await the answer. EpicCloudSaveSource finds an item's
 * cloud folder, caching it for the whole process in a static dictionary. It also lists remote
 * objects and requests write links through the account's authorized request helper. Object bytes
 * are read and written through signed links with the account's plain send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Controls;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts.Epic;
using SybeTix.Util;

namespace SybeTix.Services;

#region the prompt

/// <summary>
/// Asks whether a game's cloud save or this device's own one should win.
/// <para>
/// Shown as an overlay pushed through navigation rather than a window of its own.
/// </para>
/// </summary>
public static class EpicCloudSavePrompt
{
    public static Task<EpicCloudSaveChoice> AskAsync(string title, EpicCloudSaveQuestion q, CancellationToken ct)
    {
        // RunContinuationsAsynchronously stops the caller's continuation from running inline on
        // the UI thread when an overlay callback completes the task.
        var tcs = new TaskCompletionSource<EpicCloudSaveChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Cancellation is checked only once, when the dispatcher runs this callback. After the
            // overlay is shown the token is not observed, so the task ends only through a
            // selection or the unload.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            var items = new System.Collections.ObjectModel.ObservableCollection<ComboOption>
            {
                new() { Id = "cloud", Texto = LocalizationManager.GetString("epic_cloud_save_use_cloud") ?? "Use the cloud save" },
                new() { Id = "local", Texto = LocalizationManager.GetString("epic_cloud_save_keep_local") ?? "Keep this device's save" },
                new() { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" },
            };
            var culture = LocalizationManager.FormatCulture;
            string none = LocalizationManager.GetString("epic_cloud_save_no_local") ?? "-";
            // The cloud date is converted as it stands. The local date is first marked as UTC, so
            // a value of Unspecified kind is read as UTC and not as local time. A missing cloud
            // date shows "-", while a missing local date shows the localized "no local save" text.
            string cd = q.CloudDate is { } c ? c.ToLocalTime().ToString("g", culture) : "-";
            string ld = q.LocalNewestUtc is { } l ? DateTime.SpecifyKind(l, DateTimeKind.Utc).ToLocalTime().ToString("g", culture) : none;
            // The fallback format lists the four values in order: cloud date, cloud size, local
            // date, local size.
            string body = string.Format(LocalizationManager.GetString("epic_cloud_save_ask_body") ?? "{0} {1} {2} {3}",
                cd, EpicCloudSaveRules.FormatBytes(q.CloudBytes, culture),
                ld, EpicCloudSaveRules.FormatBytes(q.LocalBytes, culture));
            var box = new MessageBoxOverlay(items, items[0],
                string.Format(LocalizationManager.GetString("epic_cloud_save_ask_title") ?? "{0}", title), body);
            // An id of "cloud" maps to UseCloud and "local" to KeepLocal. Anything else, including
            // the "cancel" option, maps to Cancel.
            box.OnSelected = item => tcs.TrySetResult(item is ComboBoxItemX { id: "cloud" } ? EpicCloudSaveChoice.UseCloud
                : item is ComboBoxItemX { id: "local" } ? EpicCloudSaveChoice.KeepLocal
                : EpicCloudSaveChoice.Cancel);
            // If Unloaded also fires after a selection, TrySetResult ignores the second
            // completion, so the first answer stands. Closing the overlay without choosing gives
            // Cancel.
            box.Unloaded += (_, _) => tcs.TrySetResult(EpicCloudSaveChoice.Cancel);

            MainWindow.Instance.ShowOverlay(box, previousVisible: false);
            NavigationManager.Instance.PushOverlay(box);
        });
        return tcs.Task;
    }

    /// <summary>
    /// Follows the same pattern as AskAsync with two options. Only the "upload" id gives Upload;
    /// any other choice, or closing the overlay, gives DontUpload.
    /// </summary>
    public static Task<EpicUploadChoice> AskUploadAsync(string title, EpicCloudSaveQuestion q, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<EpicUploadChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            var items = new System.Collections.ObjectModel.ObservableCollection<ComboOption>
            {
                new() { Id = "upload", Texto = LocalizationManager.GetString("epic_cloud_save_upload_this") ?? "Upload this device's save" },
                new() { Id = "skip", Texto = LocalizationManager.GetString("epic_cloud_save_dont_upload") ?? "Don't upload" },
            };
            var box = new MessageBoxOverlay(items, items[0],
                string.Format(LocalizationManager.GetString("epic_cloud_save_ask_title") ?? "{0}", title),
                Body("epic_cloud_save_upload_ask_body", q));
            box.OnSelected = item => tcs.TrySetResult(item is ComboBoxItemX { id: "upload" } ? EpicUploadChoice.Upload : EpicUploadChoice.DontUpload);
            box.Unloaded += (_, _) => tcs.TrySetResult(EpicUploadChoice.DontUpload);

            MainWindow.Instance.ShowOverlay(box, previousVisible: false);
            NavigationManager.Instance.PushOverlay(box);
        });
        return tcs.Task;
    }

    /// <summary>
    /// Builds the same four values as AskAsync, but looks the format string up by the given key.
    /// </summary>
    private static string Body(string key, EpicCloudSaveQuestion q)
    {
        var culture = LocalizationManager.FormatCulture;
        string none = LocalizationManager.GetString("epic_cloud_save_no_local") ?? "-";
        string cd = q.CloudDate is { } c ? c.ToLocalTime().ToString("g", culture) : "-";
        string ld = q.LocalNewestUtc is { } l ? DateTime.SpecifyKind(l, DateTimeKind.Utc).ToLocalTime().ToString("g", culture) : none;
        return string.Format(LocalizationManager.GetString(key) ?? "{0} {1} {2} {3}",
            cd, EpicCloudSaveRules.FormatBytes(q.CloudBytes, culture),
            ld, EpicCloudSaveRules.FormatBytes(q.LocalBytes, culture));
    }
}
#endregion

#region http

/// <summary>
/// Epic's save service. A catalog item without a CloudSaveFolder attribute
/// reports no cloud folder at all; a catalog that does not answer for the
/// item is an error.
/// </summary>
public sealed class EpicCloudSaveSource : IEpicCloudSaveSource
{
    private readonly IEpicLaunchAccount _account;

    public EpicCloudSaveSource(IEpicLaunchAccount account)
    {
        _account = account;
    }

    public async Task<string> AccountIdAsync(CancellationToken ct)
        => (await _account.IdentityAsync(ct).ConfigureAwait(false)).AccountId;

    public async Task<EpicCloudSaveFolder?> FolderAsync(string ns, string catalogItemId, CancellationToken ct)
    {
        // The cache key joins namespace and item, for example "ns1:item9". Both a found folder and
        // a null result are stored, so an item without a cloud folder is not queried again during
        // this run. A thrown error stores nothing, so the next call retries.
        string key = $"{ns}:{catalogItemId}";
        if (FolderThisRun.TryGetValue(key, out var memo))
        {
            return memo;
        }

        // Passing a factory lets the helper build a new message for each send, since an
        // HttpRequestMessage can be sent only once.
        using var document = JsonDocument.Parse(await _account.Requests.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, EpicLibrary.CatalogUrl(ns, new[] { catalogItemId })),
            _account.SendAsync, "catalog", ct).ConfigureAwait(false));

        // A missing or non-object entry for the item is an error, unlike a missing CloudSaveFolder
        // attribute, which yields null.
        if (!document.RootElement.TryGetProperty(catalogItemId, out var item) || item.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("the catalog did not answer for this item");
        }

        var folder = EpicLibrary.AttributeValue(item, "CloudSaveFolder") is { } path
            ? new EpicCloudSaveFolder(path,
                EpicCloudSaveFolder.SplitList(EpicLibrary.AttributeValue(item, "CloudIncludeList")),
                EpicCloudSaveFolder.SplitList(EpicLibrary.AttributeValue(item, "CloudExcludeList")),
                EpicLibrary.AttributeValue(item, "CloudSaveFolder_MAC"))
            : null;
        // Two concurrent calls for the same key can both fetch, and the later write wins.
        FolderThisRun[key] = folder;
        return folder;
    }

    public async Task<IReadOnlyDictionary<string, EpicCloudObject>> ListAsync(string accountId, string appName, CancellationToken ct)
    {
        return EpicCloudSaveRules.ParseList(await _account.Requests.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, EpicCloudSaveRules.ListUrl(accountId, appName)),
            _account.SendAsync, "savesync list", ct).ConfigureAwait(false));
    }

    public async Task<byte[]> ReadAsync(EpicCloudObject obj, CancellationToken ct)
    {
        // A signed, pre-authorized link: no Epic bearer.
        if (string.IsNullOrEmpty(obj.ReadLink))
        {
            throw new InvalidDataException("an object has no read link");
        }

        using var response = await _account.SendAsync(new HttpRequestMessage(HttpMethod.Get, obj.ReadLink!), ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A failure status carries its numeric code, for example "read link answered HTTP
            // 403".
            throw new HttpRequestException($"read link answered HTTP {(int)response.StatusCode}");
        }
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<EpicWriteLinks> WriteLinksAsync(string accountId, string appName, IReadOnlyList<string> names, CancellationToken ct)
    {
        // Names ["a.sav","b.sav"] serialize as {"files":["a.sav","b.sav"]}. This is POSTed to the
        // same URL the listing reads from.
        string json = JsonSerializer.Serialize(new { files = names });
        return EpicCloudSaveRules.ParseWriteLinks(await _account.Requests.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, EpicCloudSaveRules.ListUrl(accountId, appName))
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            },
            _account.SendAsync, "savesync write links", ct).ConfigureAwait(false));
    }

    public async Task PutAsync(string writeLink, byte[] bytes, CancellationToken ct)
    {
        // Signed link, like a read link: no Epic bearer.
        using var request = new HttpRequestMessage(HttpMethod.Put, writeLink) { Content = new ByteArrayContent(bytes) };
        using var response = await _account.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A refused upload raises EpicUploadRefusedException with the status code, not a plain
            // HttpRequestException.
            throw new EpicUploadRefusedException((int)response.StatusCode);
        }
    }

    /// <summary>
    /// Shared by every instance and kept for the life of the process; keys compare ordinally, so
    /// case matters.
    /// </summary>
    private static readonly ConcurrentDictionary<string, EpicCloudSaveFolder?> FolderThisRun = new(StringComparer.Ordinal);
}
#endregion
