using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// Install and uninstall state of Xbox packages, taken from the OS package catalog for the
/// current user rather than from a download queue.
/// </summary>
public static class XboxPackageWatcher
{
    private const string Tag = "[XboxPackageEvents]";
    private static readonly object Gate = new();
    private static readonly Dictionary<string, XboxPackageStatus> Operations =
        new(StringComparer.OrdinalIgnoreCase);

    private static PackageCatalog? _catalog;
    private static bool _started;

    /// <summary>Fired when anything changed; the page re-reads <see cref="StatusFor"/>.</summary>
    public static event Action? Changed;

    /// <summary>An install the OS has finished, with the family name of the package.</summary>
    public static event Action<string>? InstallCompleted;

    /// <summary>An uninstall the OS has finished, with the family name of what went.</summary>
    public static event Action<string>? UninstallCompleted;

    /// <summary>
    /// Watches the catalog for installs and uninstalls until the process ends. Idempotent - the
    /// catalog holds the handlers for the process and nothing needs to detach them.
    /// </summary>
    public static void Start()
    {
        lock (Gate)
        {
            // Only the first caller gets past this check; the flag is set before the catalog
            // opens, so a failed open is never retried.
            if (_started) return;
            _started = true;
        }
        try
        {
            // The catalog field holds the only reference to the catalog object, which keeps these
            // subscriptions alive for the process.
            _catalog = PackageCatalog.OpenForCurrentUser();
            _catalog.PackageInstalling += (_, e) =>
                OnEvent(Pfn(e.Package), XboxPackageOp.Installing, e.Progress, e.IsComplete,
                    e.ErrorCode?.HResult ?? 0);
            _catalog.PackageUninstalling += (_, e) =>
                OnEvent(Pfn(e.Package), XboxPackageOp.Uninstalling, e.Progress, e.IsComplete,
                    e.ErrorCode?.HResult ?? 0);
            Logger.Instance.Log($"{Tag} watching package installs and uninstalls for this user");
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not open the package catalog " +
                $"(install/uninstall state unavailable): {ex.Message}");
        }
    }

    private static string? Pfn(Package package)
    {
        // A package whose identity can no longer be read yields null, and the event is then
        // dropped.
        try { return package?.Id?.FamilyName; } catch { return null; }
    }

    private static void OnEvent(string? pfn, XboxPackageOp op,
        double percent, bool isComplete, int hr)
    {
        // Events without a family name have no key to file under, so they are ignored.
        if (pfn == null) return;
        bool changed, operationEnded;
        lock (Gate)
        {
            // Only the table update runs under the lock; logging, events and dispatcher calls run
            // outside it, so subscribers cannot block other catalog events.
            changed = XboxPackageOperations.Apply(Operations, pfn, op, percent, isComplete, hr,
                DateTime.UtcNow, out operationEnded);
        }

        var verb = op == XboxPackageOp.Installing ? "installing" : "uninstalling";
        // A finished event is always logged; progress is logged only when the stored state moved,
        // which keeps repeated identical percentages out of the log.
        if (isComplete)
            Logger.Instance.Log(hr == 0
                ? $"{Tag} {verb} '{pfn}' completed"
                : $"{Tag} {verb} '{pfn}' failed hr=0x{hr:X8}");
        else if (changed)
            Logger.Instance.Log($"{Tag} {verb} '{pfn}' {percent:F0}%");

        if (changed)
            RaiseChanged();

        // Subscriber exceptions are caught one by one, so one failing handler does not stop the
        // rescan or the failure prune.
        if (operationEnded && op == XboxPackageOp.Installing)
            try { InstallCompleted?.Invoke(pfn); }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} install-completed subscriber failed: {ex.Message}"); }

        if (operationEnded && op == XboxPackageOp.Uninstalling)
            try { UninstallCompleted?.Invoke(pfn); }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} uninstall-completed subscriber failed: {ex.Message}"); }

        if (operationEnded)
        {
            Logger.Instance.Log($"{Tag} rescanning after {verb} '{pfn}'");
            // The rescan is queued on the UI dispatcher; with no application running, no rescan
            // happens.
            Application.Current?.Dispatcher.InvokeAsync(
                () => GameLibraryOrchestrator.Instance.RefreshLibraryLightAsync());
        }

        if (hr != 0) ScheduleFailedPrune();
    }

    private static void ScheduleFailedPrune()
    {
        // A failure is held for a short while so the reason reads, then pruned.
        _ = PruneLaterAsync();
    }

    private static async Task PruneLaterAsync()
    {
        // The extra 250 ms puts the prune just past the linger, so the failed entry has aged out
        // when Prune checks it.
        await Task.Delay(XboxPackageOperations.FailedLinger + TimeSpan.FromMilliseconds(250));
        bool changed;
        lock (Gate) changed = XboxPackageOperations.Prune(Operations, DateTime.UtcNow);
        if (changed) RaiseChanged();
    }

    private static void RaiseChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without a WPF application there is no UI thread to notify, so the change is dropped.
        if (dispatcher is null) return;
        dispatcher.InvokeAsync(() => Changed?.Invoke());
    }

    /// <summary>What the catalog says this family is doing, or null if nothing.</summary>
    public static XboxPackageStatus? StatusFor(string pfn)
    {
        lock (Gate) return XboxPackageOperations.Status(Operations, pfn);
    }

    /// <summary>Whether an install or uninstall is under way for this family - the busy checks use it.</summary>
    public static bool IsBusy(string pfn)
    {
        var status = StatusFor(pfn);
        // Any other state, such as a lingering failure, does not count as busy.
        return status is { Op: XboxPackageOp.Installing or XboxPackageOp.Uninstalling };
    }

    /// <summary>
    /// Removes the package for the current user. Returns false when the package cannot be
    /// found or the OS refuses the removal.
    /// </summary>
    public static async Task<bool> UninstallAsync(string? pfn, string title)
    {
        if (string.IsNullOrWhiteSpace(pfn)) return false;
        string? packageFullName = null;
        var contentPath = default(string);
        try
        {
            // An empty full name together with the family name searches by family across all
            // versions; only the first match is removed.
            var package = new PackageManager().FindPackagesForUser(string.Empty, pfn).FirstOrDefault();
            packageFullName = package?.Id?.FullName;
            // The content path is captured now, while the package still resolves, because after
            // removal it can no longer be read.
            contentPath = ContentPathOf(package);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} uninstalling '{pfn}' failed: cannot read the package " +
                $"({ex.Message})");
        }
        if (packageFullName == null)
        {
            // Nothing installed under this family name, so the OS has nothing to remove and the
            // Remove call below would fail as a blank error - name the real reason instead.
            Logger.Instance.LogError($"{Tag} uninstalling '{pfn}' failed: no installed package for this family name");
            return false;
        }

        // Marked ours the instant the call goes out, ahead of the catalog's own Uninstalling event.
        lock (Gate)
            XboxPackageOperations.Apply(Operations, pfn, XboxPackageOp.Uninstalling, 0, false, 0,
                DateTime.UtcNow, out _);
        // Raised right away so the page shows the uninstall before the catalog reports its first
        // event.
        RaiseChanged();

        Logger.Instance.Log($"{Tag} uninstalling '{pfn}' ('{title}') started");
        try
        {
            var stopwatch = Environment.TickCount64;
            var result = await new PackageManager().RemovePackageAsync(packageFullName);
            var hr = result.ExtendedErrorCode?.HResult ?? 0;
            Logger.Instance.Log($"{Tag} removal of '{pfn}' returned hr=0x{hr:X8} after " +
                $"{Environment.TickCount64 - stopwatch} ms");
            if (hr != 0)
            {
                // Routed through OnEvent so a failed removal is recorded, logged and pruned like a
                // catalog-reported failure.
                OnEvent(pfn, XboxPackageOp.Uninstalling, 0, true, hr);
                Logger.Instance.LogError($"{Tag} uninstalling '{pfn}' failed hr=0x{hr:X8} " +
                    $"'{result.ErrorText}'");
                return false;
            }
            // Whatever the removal left on disk is only reported, off the caller's thread.
            _ = Task.Run(() => ReportLeftoverContent(pfn, contentPath));
            return true;
        }
        catch (Exception ex)
        {
            // A thrown removal counts as a failed uninstall with the exception's HResult, so the
            // pending state does not stay stuck.
            OnEvent(pfn, XboxPackageOp.Uninstalling, 0, true, ex.HResult);
            Logger.Instance.LogError($"{Tag} uninstalling '{pfn}' failed hr=0x{ex.HResult:X8} " +
                $"{ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static string? ContentPathOf(Package? package)
    {
        try
        {
            var path = package?.InstalledLocation?.Path;
            if (string.IsNullOrEmpty(path)) return null;
            // A linked install folder is followed to its final target, so the leftover report
            // counts the real files.
            return Directory.ResolveLinkTarget(path, true)?.FullName ?? path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// After an uninstall, logs what the package left at its content path once the OS no longer
    /// lists it. Nothing on disk is touched from here.
    /// </summary>
    private static void ReportLeftoverContent(string pfn, string? contentPath)
    {
        try
        {
            if (string.IsNullOrEmpty(contentPath) || !Directory.Exists(contentPath)) return;
            // If the family is still installed, whatever is in the folder belongs to it and is not
            // counted as left behind.
            if (new PackageManager().FindPackagesForUser(string.Empty, pfn).Any()) return;

            var files = 0;
            long bytes = 0;
            // Counting stops at 200,000 files to bound the time taken on a huge leftover tree, so
            // the totals are then a lower bound.
            const int cap = 200_000;
            foreach (var file in new DirectoryInfo(contentPath).EnumerateFiles("*",
                         new EnumerationOptions
                         {
                             RecurseSubdirectories = true,
                             IgnoreInaccessible = true,
                             AttributesToSkip = FileAttributes.ReparsePoint,
                         }))
            {
                files++;
                bytes += file.Length;
                if (files >= cap) break;
            }
            Logger.Instance.Log($"{Tag} " +
                XboxPackageOperations.OrphanLine(contentPath, files, bytes));
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not check the content path after " +
                $"uninstalling '{pfn}': {ex.Message}");
        }
    }
}
