/*
 * Looks up, runs, enables and disables Windows Task Scheduler tasks through late-bound COM calls
 * on the Schedule.Service object. Connect builds an instance that holds the service and its root
 * folder. Find resolves a bare task name to a full path by searching the whole folder tree, and
 * Run, SetEnabled and Disable then act on such a path. Two static, case-insensitive caches shared
 * by every instance remember resolved paths and recent misses, so repeated lookups can skip the
 * recursive search. Each COM object obtained inside a method is released in a finally block, and
 * Dispose releases the root folder and service.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SybeTix.Devices;

/// <summary>
/// 任务计划程序的最小 COM 访问器，用于按名称查找任务以及运行、启用和禁用任务。
/// </summary>
/// <remarks>
/// 使用 Schedule.Service 的 late-bound COM 动态调用。
/// COM 方法调用均发生在调用者线程，不得在 UI 调度线程上调用。
/// </remarks>
internal sealed class MsiTaskScheduler : IDisposable
{
    /// <summary>
    /// Passed to GetTasks so that hidden tasks are included in the name search.
    /// </summary>
    private const int TASK_ENUM_HIDDEN = 1;
    /// <summary>
    /// Task Scheduler state value for a running task, compared in TryGet and Disable.
    /// </summary>
    private const int TASK_STATE_RUNNING = 4;
    /// <summary>
    /// Windows file-not-found and path-not-found errors as HRESULTs; IsNotFound treats either as a
    /// missing task rather than a failure.
    /// </summary>
    private const int HRESULT_FILE_NOT_FOUND = unchecked((int)0x80070002);
    private const int HRESULT_PATH_NOT_FOUND = unchecked((int)0x80070003);

    /// <summary>
    /// Maps a name to its full path; Find fills it after a successful search and drops an entry
    /// whose path no longer resolves.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PathCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a name to the UTC time until which a miss is remembered; Find writes it on every miss
    /// but reads it only when the caller opts in.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> NotFoundUntilUtc =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A name missed at time T is reported as not found without a search until T plus 60 seconds,
    /// when useNotFoundCache is true.
    /// </summary>
    private static readonly TimeSpan NotFoundTtl = TimeSpan.FromSeconds(60);

    private object? _service;
    private object? _root;

    private MsiTaskScheduler()
    {
    }

    /// <summary>
    /// 连接到本机任务计划服务并打开根文件夹 "\".
    /// </summary>
    public static MsiTaskScheduler Connect()
    {
        // Refuses to run on the WPF dispatcher thread, because every later COM call runs
        // synchronously on the caller's thread; when there is no Application the check passes.
        if (Application.Current?.Dispatcher.CheckAccess() == true)
        {
            throw new InvalidOperationException(
                "Task Scheduler COM must not run on the UI dispatcher");
        }

        var scheduler = new MsiTaskScheduler();
        try
        {
            var serviceType = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!;
            scheduler._service = Activator.CreateInstance(serviceType)!;
            dynamic svc = scheduler._service;
            svc.Connect();
            // The root folder "\" is the base for every GetTask path lookup and the start of the
            // recursive search.
            scheduler._root = svc.GetFolder("\\");
            return scheduler;
        }
        catch
        {
            // Releases whatever was created before the failure, then rethrows the original
            // exception.
            scheduler.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 解析任务计划名称，并返回完整路径和状态。
    /// </summary>
    /// <returns>未找到时返回 <see langword="null"/>。</returns>
    public TaskInfo? Find(string name, bool useNotFoundCache = false)
    {
        // A cached path is re-checked with TryGet, because the task may have been deleted or moved
        // since it was cached.
        if (PathCache.TryGetValue(name, out var cachedPath))
        {
            var cached = TryGet(cachedPath);
            if (cached is not null)
            {
                return cached;
            }

            PathCache.TryRemove(name, out _);
        }

        // The miss cache is consulted only after the path cache, so a known path takes priority
        // over a remembered miss.
        if (useNotFoundCache &&
            NotFoundUntilUtc.TryGetValue(name, out var until) &&
            DateTime.UtcNow < until)
        {
            return null;
        }

        // Falls back to a full depth-first search of the folder tree, which is the costly step the
        // caches avoid.
        var path = FindPath(_root, name);
        if (path is null)
        {
            NotFoundUntilUtc[name] = DateTime.UtcNow + NotFoundTtl;
            return null;
        }

        // A successful search clears any earlier miss record before caching the new path.
        NotFoundUntilUtc.TryRemove(name, out _);
        PathCache[name] = path;
        return TryGet(path);
    }

    /// <summary>
    /// 按完整路径禁用任务，先停止仍在运行的实例。
    /// </summary>
    public void Disable(string path)
    {
        object? task = null;
        try
        {
            dynamic root = _root!;
            task = root.GetTask(path);
            dynamic dynamicTask = task!;
            // A running instance is stopped before the task is disabled; Stop is passed 0 as its
            // flags argument.
            if ((int)dynamicTask.State == TASK_STATE_RUNNING)
            {
                dynamicTask.Stop(0);
            }

            dynamicTask.Enabled = false;
        }
        finally
        {
            Release(task);
        }
    }

    /// <summary>按完整路径切换任务计划的启用状态。</summary>
    public void SetEnabled(string path, bool enabled)
    {
        object? task = null;
        try
        {
            dynamic root = _root!;
            task = root.GetTask(path);
            ((dynamic)task!).Enabled = enabled;
        }
        finally
        {
            Release(task);
        }
    }

    /// <summary>按完整路径立即运行任务计划。</summary>
    public void Run(string path)
    {
        object? task = null;
        object? runningTask = null;
        try
        {
            dynamic root = _root!;
            task = root.GetTask(path);
            // Run(null) starts the task with no parameters; the returned running-task object is
            // released rather than kept.
            runningTask = ((dynamic)task!).Run(null);
        }
        finally
        {
            Release(runningTask);
            Release(task);
        }
    }

    private TaskInfo? TryGet(string path)
    {
        object? task = null;
        try
        {
            dynamic root = _root!;
            task = root.GetTask(path);
            dynamic dynamicTask = task!;
            // Returns the task's own Path property rather than the requested string.
            string actualPath = (string)dynamicTask.Path;
            var enabled = (bool)dynamicTask.Enabled;
            var running = (int)dynamicTask.State == TASK_STATE_RUNNING;
            return new TaskInfo(actualPath, enabled, running);
        }
        catch (Exception ex)
        when (IsNotFound(ex))
        {
            // Only not-found errors become null; access-denied and other failures propagate to the
            // caller.
            return null;
        }
        finally
        {
            Release(task);
        }
    }
    /// <summary>
    /// Depth-first search: a folder's tasks are checked before its subfolders, so when two tasks
    /// share a name, the first one met in that order wins.
    /// </summary>
    private static string? FindPath(object? folder, string name)
    {
        dynamic dynamicFolder = folder!;

        object? tasks = null;
        object? subFolders = null;
        try
        {
            tasks = dynamicFolder.GetTasks(TASK_ENUM_HIDDEN);
            dynamic taskCollection = tasks!;
            int taskCount = (int)taskCollection.Count;
            // Task Scheduler collections are one-based, so indexes run from 1 to Count inclusive.
            for (int index = 1; index <= taskCount; index++)
            {
                object? task = null;
                try
                {
                    task = taskCollection[index];
                    dynamic dynamicTask = task!;
                    string taskName = (string)dynamicTask.Name;
                    if (string.Equals(taskName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return (string)dynamicTask.Path;
                    }
                }
                finally
                {
                    Release(task);
                }
            }

            subFolders = dynamicFolder.GetFolders(0);
            dynamic folderCollection = subFolders!;
            int folderCount = (int)folderCollection.Count;
            for (int index = 1; index <= folderCount; index++)
            {
                object? child = null;
                try
                {
                    child = folderCollection[index];
                    // A hit anywhere below this child ends the whole search at once.
                    string? path = FindPath(child, name);
                    if (path is not null)
                    {
                        return path;
                    }
                }
                catch (Exception ex)
                when (Unwrap(ex) is UnauthorizedAccessException or COMException)
                {
                    // Skip inaccessible subfolders and keep searching reachable ones.
                }
                finally
                {
                    Release(child);
                }
            }

            return null;
        }
        finally
        {
            Release(subFolders);
            Release(tasks);
        }
    }

    /// <summary>
    /// Unwraps a reflection wrapper first, since late-bound calls can surface the COM error as an
    /// inner exception.
    /// </summary>
    private static bool IsNotFound(Exception ex)
    {
        var inner = Unwrap(ex);
        return inner is FileNotFoundException or DirectoryNotFoundException ||
            inner is COMException { HResult: HRESULT_FILE_NOT_FOUND or HRESULT_PATH_NOT_FOUND };
    }

    /// <summary>
    /// Removes only one level of TargetInvocationException; any other exception is returned
    /// unchanged.
    /// </summary>
    private static Exception Unwrap(Exception ex) =>
        ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;

    private static void Release(object? com)
    {
        // Skips null and non-COM values, so callers can pass locals or fields that were never
        // assigned.
        if (com is not null && Marshal.IsComObject(com))
        {
            Marshal.ReleaseComObject(com);
        }
    }

    public void Dispose()
    {
        // Each field is set to null after release, so a second Dispose passes only nulls to
        // Release and does nothing.
        Release(_root);
        _root = null;
        Release(_service);
        _service = null;
    }

    /// <summary>任务计划程序中的任务计划详情。</summary>
    public sealed record TaskInfo(string Path, bool Enabled, bool Running);
}
