/*
 * Turns presses of the two corner buttons on one HID device into button-name callbacks. Start
 * looks up each vendor collection by usage page and usage, and gives every collection it finds a
 * background thread running Run. Run repeatedly opens the device path and hands the handle to
 * ReadLoop, which waits on overlapped reads and passes each report through OnReport. OnReport
 * parses the report and asks one shared debounce whether to raise the callback. Stop cancels the
 * shared token and joins the threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using HidLibrary;
using Microsoft.Win32.SafeHandles;
using SybeTix.Util;

namespace SybeTix.Devices;

/// <summary>
/// Reads the sense dock's two top-corner buttons. Each button arrives as a short report on its own
/// vendor-defined HID collection, not as a keyboard scan-code.
///
///   ATLAS_TR — top-right, usage page 0x0088, usage 0x0001.
///   ATLAS_TL — top-left, usage page 0xFFF1, usage 0x00F5.
///
/// Each collection is opened directly with an overlapped read on its own background thread. The
/// thread waits for either a completed read or shutdown. After an open failure or a read error it
/// pauses briefly, enumerates the device again and reopens it.
/// </summary>
internal static class AcerAtlasButtons
{
    internal const string Tag = "[AcerAtlasButtons]";
    internal const string TopLeftButton = "ATLAS_TL";
    internal const string TopRightButton = "ATLAS_TR";

    private const int Vid = 0x0502;
    private const int Pid = 0xF901;

    /// <summary>One vendor-defined input collection inside the sense dock's HID interface.</summary>
    private sealed record Collection(
        string Name, ushort UsagePage, ushort Usage, string Button, ReportParser Parse);

    /// <summary>
    /// The device path and input report size that Find takes from the enumerated collection's
    /// capabilities; the size becomes ReadLoop's read buffer length.
    /// </summary>
    private sealed record Found(string Path, int InputLength);

    private delegate AtlasReport ReportParser(ReadOnlySpan<byte> report);

    private static readonly Collection[] Collections =
    [
        new("top-right", 0x0088, 0x0001, TopRightButton, AcerAtlasButtonParser.ParseTopRight),
        new("top-left", 0xFFF1, 0x00F5, TopLeftButton, AcerAtlasButtonParser.ParseTopLeft),
    ];

    private static readonly TimeSpan ReopenDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan JoinCap = TimeSpan.FromSeconds(1);

    private static readonly object _lock = new();
    private static CancellationTokenSource? _cts;
    private static readonly List<Thread> _threads = [];
    private static readonly AcerAtlasButtonDebounce _debounce = new();
    /// <summary>
    /// Remembers which collections were already logged as missing in Start, so repeated Start calls
    /// log each missing collection only once per process.
    /// </summary>
    private static readonly HashSet<string> _missingLogged = [];

    /// <summary>
    /// Returns at once while readers from an earlier Start are running. Only collections found at
    /// this moment get a thread, because Run only rediscovers its own collection. When neither is
    /// found, the token source is disposed and _cts stays null, so a later Start searches again.
    /// The raise callback runs on the reader threads.
    /// </summary>
    internal static void Start(Action<string> raise)
    {
        lock (_lock)
        {
            if (_cts is not null) return;
            var cts = new CancellationTokenSource();
            foreach (var col in Collections)
            {
                // The lambda captures the loop's col and found, so each thread keeps its own
                // collection and its first target.
                var found = Find(col);
                if (found is null)
                {
                    if (_missingLogged.Add(col.Name))
                        Logger.Instance.Log($"{Tag} {col.Name} collection (usage page 0x{col.UsagePage:X4} usage 0x{col.Usage:X4}) not found on " +
                            $"0x{Vid:X4}:0x{Pid:X4}; not read");
                    continue;
                }

                var thread = new Thread(() => Run(col, found, raise, cts.Token))
                {
                    IsBackground = true,
                    Name = "AcerAtlasButtons " + col.Name,
                };
                _threads.Add(thread);
                thread.Start();
            }

            if (_threads.Count == 0) { cts.Dispose(); return; }
            _cts = cts;
        }
    }

    /// <summary>
    /// Takes the token and the thread list under the lock and then cancels and joins outside it, so
    /// a slow Join never holds _lock. Clearing _cts lets Start run again at once.
    /// </summary>
    internal static void Stop()
    {
        CancellationTokenSource? cts;
        Thread[] threads;
        lock (_lock)
        {
            cts = _cts;
            _cts = null;
            threads = [.. _threads];
            _threads.Clear();
        }

        if (cts is null) return;

        cts.Cancel();
        bool clean = true;
        foreach (var t in threads)
            if (!t.Join(JoinCap))
            {
                clean = false;
                Logger.Instance.Log($"{Tag} {t.Name} did not stop within {JoinCap.TotalSeconds:0}s; left to finish");
            }

        // A reader that has not stopped may still use the token, so the source is only disposed
        // when every reader has finished.
        if (clean)
            cts.Dispose();
    }

    /// <summary>
    /// Returns the first enumerated interface whose usage page and usage both match. An enumeration
    /// exception is logged and treated the same as not found.
    /// </summary>
    private static Found? Find(Collection c)
    {
        try
        {
            foreach (var hid in HidDevices.Enumerate(Vid, Pid))
            {
                var caps = hid.Capabilities;
                if ((ushort)caps.UsagePage == c.UsagePage && (ushort)caps.Usage == c.Usage)
                    return new(hid.DevicePath, caps.InputReportByteLength);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Log($"{Tag} {c.Name} enumeration failed ({ex.GetType().Name}: {ex.Message})");
        }
        return null;
    }

    /// <summary>
    /// The missing flag keeps a run of failed opens or finds down to one log line, and is cleared
    /// by a successful open so that a later failure is logged again.
    /// </summary>
    private static void Run(Collection c, Found? target, Action<string> raise, CancellationToken ct)
    {
        bool missing = false;
        while (!ct.IsCancellationRequested)
        {
            target ??= Find(c);
            if (target is null || target.InputLength <= 0)
            {
                if (!missing)
                    Logger.Instance.Log($"{Tag} {c.Name} collection not available; retrying every {ReopenDelay.TotalSeconds:0}s");
                missing = true;
            }
            else
            {
                // Because the handle is declared with using inside this block, it is closed when
                // the block ends, before the reopen delay.
                using var handle = CreateFile(target.Path, GENERIC_READ,
                    FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
                    OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    int native = Marshal.GetLastWin32Error();
                    if (!missing)
                        Logger.Instance.Log($"{Tag} {c.Name} open failed (Win32 {native}) path={target.Path}; retrying every {ReopenDelay.TotalSeconds:0}s");
                    missing = true;
                }
                else
                {
                    Logger.Instance.Log($"{Tag} {c.Name} {(missing ? "reopened" : "opened")}: path={target.Path} " +
                        $"usage page=0x{c.UsagePage:X4} usage=0x{c.Usage:X4} input length={target.InputLength}");
                    missing = false;
                    try
                    {
                        ReadLoop(handle, target.InputLength, c, raise, ct);
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        Logger.Instance.Log($"{Tag} {c.Name} read error ({(ex is Win32Exception w ? w.NativeErrorCode.ToString() : ex.GetType().Name)}: {ex.Message}); " +
                            $"closed, reopening every {ReopenDelay.TotalSeconds:0}s");
                        missing = true;
                    }
                    catch
                    {
                        // Stop() was requested: the reader ends quietly.
                    }
                }
            }

            // Clearing the target forces a fresh Find on the next pass, so the device is looked up
            // again after it is reconnected.
            target = null;
            // WaitOne returns true as soon as cancellation is signalled, which ends the loop
            // without waiting out the full delay.
            if (ct.WaitHandle.WaitOne(ReopenDelay)) break;
        }
        Logger.Instance.Log($"{Tag} {c.Name} reader stopped");
    }

    /// <summary>
    /// The buffer and OVERLAPPED live in unmanaged memory because the kernel writes to them while a
    /// read is pending, and managed objects could move during that time. For example, with an input
    /// length of 3, each read asks for at most 3 bytes.
    /// </summary>
    private static void ReadLoop(SafeFileHandle handle, int length, Collection c, Action<string> raise, CancellationToken ct)
    {
        var buffer = Marshal.AllocHGlobal(length);
        var overlapped = Marshal.AllocHGlobal(Marshal.SizeOf<NativeOverlapped>());
        using var evt = new ManualResetEvent(false);
        // The order of this array matters: index 1 is the cancellation handle. If both handles are
        // signalled, WaitAny returns the lower index, so a finished read is taken before shutdown.
        var waits = new WaitHandle[] { evt, ct.WaitHandle };
        var report = new byte[length];
        try
        {
            while (true)
            {
                evt.Reset();
                // A fresh zeroed OVERLAPPED is written before every read and points at the event
                // that was just reset, so an old completion cannot signal the next read.
                Marshal.StructureToPtr(new NativeOverlapped { EventHandle = evt.SafeWaitHandle.DangerousGetHandle() }, overlapped, false);
                if (!ReadFile(handle, buffer, length, IntPtr.Zero, overlapped))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ERROR_IO_PENDING)
                        throw new Win32Exception(error);
                }

                // Wake for either the read completing or shutdown.
                if (WaitHandle.WaitAny(waits) == 1)
                {
                    CancelIoEx(handle, overlapped);
                    // Wait for the cancelled read to complete before the buffers are freed.
                    GetOverlappedResult(handle, overlapped, out _, true);
                    return;
                }

                // With wait set to false, this only collects the result of the read that the event
                // already reported as done.
                if (!GetOverlappedResult(handle, overlapped, out int read, false))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (read <= 0)
                    // An empty completion is treated as a device fault: fall back to the reopen
                    // cycle rather than spin.
                    throw new IOException("zero-length read");

                // The bytes are copied into a managed array so the parser gets a span over managed
                // memory. Only the bytes actually read are passed on.
                Marshal.Copy(buffer, report, 0, read);
                OnReport(c, report.AsSpan(0, read), raise);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(overlapped);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Called on the reader thread. One debounce instance is shared by both reader threads, and it
    /// is timed with the monotonic millisecond tick count. Decisions other than Fire and Repeat are
    /// dropped without a log entry.
    /// </summary>
    private static void OnReport(Collection c, ReadOnlySpan<byte> report, Action<string> raise)
    {
        var result = c.Parse(report);
        if (result is AtlasReport.Ignored) return;

        switch (_debounce.Accept(result, Environment.TickCount64))
        {
            case AtlasPressDecision.Fire:
                raise(c.Button);
                break;
            case AtlasPressDecision.Repeat:
                Logger.Instance.Log($"{Tag} {c.Name} press ignored: repeat within 300 ms");
                break;
        }
    }

    #region Win32

    /// <summary>
    /// Standard Windows SDK values for CreateFile access, sharing, disposition and overlapped mode,
    /// and the pending-I/O error code that ReadFile returns.
    /// </summary>
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    private const int ERROR_IO_PENDING = 997;

    /// <summary>
    /// SetLastError is set on each import so that Marshal.GetLastWin32Error reports the failure of
    /// that call.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess,
        uint shareMode, IntPtr securityAttributes, uint creationDisposition,
        uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle file, IntPtr buffer, int bytesToRead,
        IntPtr bytesRead, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetOverlappedResult(SafeFileHandle file, IntPtr overlapped,
        out int bytesTransferred, bool wait);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle file, IntPtr overlapped);

    #endregion
}
