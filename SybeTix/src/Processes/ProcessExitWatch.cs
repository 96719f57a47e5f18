/*
 * Tracks whether one process has exited, using the first of three strategies that works: the
 * managed Process.HasExited, a native handle with SYNCHRONIZE rights polled by a zero-timeout
 * wait, or a handle with limited query rights checked through its exit code. Open tries them in
 * that order and appends one message to the caller's failures list for each strategy that fails.
 * It returns null when every strategy fails or when the process has already exited, and
 * alreadyExited tells these two cases apart. A returned watch answers HasExited with the strategy
 * that succeeded until Dispose closes any native handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SybeTix.Processes;

internal sealed class ProcessExitWatch : IDisposable
{
    /// <summary>
    /// Stored as Method on a watch and used as the prefix of each failure message.
    /// </summary>
    public const string ViaProcess = "process";
    public const string ViaSync = "sync";
    public const string ViaLimited = "limited";

    private const uint SYNCHRONIZE = 0x00100000;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
    private const uint WAIT_OBJECT_0 = 0x00000000;
    private const uint WAIT_TIMEOUT = 0x00000102;
    private const uint STILL_ACTIVE = 0x103;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr handle, out uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    private readonly object _gate = new();
    private readonly Process? _process;
    /// <summary>
    /// Zero for the process strategy; otherwise owned by this watch and closed by Dispose.
    /// </summary>
    private IntPtr _handle;
    private bool _disposed;

    public int Pid { get; }
    public string Method { get; }

    private ProcessExitWatch(int pid, string method, Process? process, IntPtr handle)
    {
        Pid = pid;
        Method = method;
        _process = process;
        _handle = handle;
    }

    public static ProcessExitWatch? Open(Process process, int pid, List<string> failures, out bool alreadyExited)
    {
        alreadyExited = false;

        try
        {
            // When this throws, the exception is recorded and Open falls through to the native
            // strategies.
            if (process.HasExited)
            {
                alreadyExited = true;
                return null;
            }
            return new ProcessExitWatch(pid, ViaProcess, process, IntPtr.Zero);
        }
        catch (Exception exception)
        {
            failures.Add(exception is Win32Exception win32
                ? $"{ViaProcess}: Process.HasExited failed, Win32 error {win32.NativeErrorCode}"
                : $"{ViaProcess}: Process.HasExited failed, {exception.GetType().Name}: {exception.Message}");
        }

        var handle = OpenProcess(SYNCHRONIZE, false, pid);
        if (handle == IntPtr.Zero)
        {
            failures.Add($"{ViaSync}: OpenProcess(SYNCHRONIZE) failed, Win32 error {Marshal.GetLastWin32Error()}");
        }
        else
        {
            // With a zero timeout, WAIT_TIMEOUT means the process object is unsignaled, so the
            // process is still running; WAIT_OBJECT_0 means it has exited.
            var waitResult = WaitForSingleObject(handle, 0);
            if (waitResult == WAIT_TIMEOUT)
                return new ProcessExitWatch(pid, ViaSync, null, handle);
            // Read before CloseHandle so that call cannot overwrite the error from the wait.
            int waitError = Marshal.GetLastWin32Error();
            CloseHandle(handle);
            if (waitResult == WAIT_OBJECT_0)
            {
                alreadyExited = true;
                return null;
            }
            failures.Add($"{ViaSync}: WaitForSingleObject returned 0x{waitResult:X}, Win32 error {waitError}");
        }

        handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
        {
            failures.Add($"{ViaLimited}: OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION) failed, Win32 error {Marshal.GetLastWin32Error()}");
        }
        else if (GetExitCodeProcess(handle, out var exitCode))
        {
            // GetExitCodeProcess reports STILL_ACTIVE while the process runs; any other code means
            // it has ended.
            if (exitCode == STILL_ACTIVE)
                return new ProcessExitWatch(pid, ViaLimited, null, handle);
            CloseHandle(handle);
            alreadyExited = true;
            return null;
        }
        else
        {
            int error = Marshal.GetLastWin32Error();
            CloseHandle(handle);
            failures.Add($"{ViaLimited}: GetExitCodeProcess failed, Win32 error {error}");
        }
        // Reached only after every strategy failed; alreadyExited stays false, so the caller can
        // tell this from an exited process.
        return null;
    }

    public bool HasExited
    {
        get
        {
            lock (_gate)
            {
                // After Dispose the handle is closed, so a disposed watch reports exited instead
                // of querying.
                if (_disposed)
                    return true;
                if (_process is not null)
                    return _process.HasExited;
                if (Method == ViaSync)
                    return WaitForSingleObject(_handle, 0) != WAIT_TIMEOUT;
                // A failed exit-code query also counts as exited.
                return !GetExitCodeProcess(_handle, out var exitCode) || exitCode != STILL_ACTIVE;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_handle != IntPtr.Zero)
                CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
