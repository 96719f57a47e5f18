using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace BRITEZA.PlatformControl.AutoPilot
{
    /// <summary>
    /// Reads the frame rate of the hooked game from RivaTuner Statistics Server's shared memory
    /// (RTSSSharedMemoryV2) and writes ObdaVel's OSD line there. The game is the hooked
    /// application, other than this process, that presented a frame last. Without RTSS running
    /// nothing is hooked, the readings are 0 and the OSD text goes nowhere.
    /// </summary>
    public sealed partial class RTSSController
    {
        public static RTSSController Instance { get; } = new RTSSController();

        private const string SharedMemoryName = "RTSSSharedMemoryV2";
        private const uint Signature = 0x52545353; // 'RTSS'

        private const string OsdOwnerName = "ObdaVel";

        // Offsets in the header, in one application entry and in one OSD entry
        private const int HeaderVersion = 4;
        private const int HeaderAppEntrySize = 8;
        private const int HeaderAppArrOffset = 12;
        private const int HeaderAppArrSize = 16;
        private const int HeaderOSDEntrySize = 20;
        private const int HeaderOSDArrOffset = 24;
        private const int HeaderOSDArrSize = 28;
        private const int HeaderOSDFrame = 32;
        private const int EntryName = 4;
        private const int EntryNameSize = 260;
        private const int EntryTime0 = 268;
        private const int EntryTime1 = 272;
        private const int EntryFrames = 276;
        private const int EntryFrameTime = 280;
        private const int OsdTextSize = 256;
        private const int OsdOwner = 256;
        private const int OsdEx = 512;
        private const int OsdExSize = 4096;

        private readonly object _lock = new object();
        private bool _hooked;
        private double _framerate;
        private double _frametime;

        private RTSSController() { }

        /// <summary>
        /// Reads the shared memory again on every call.
        /// </summary>
        public bool IsHooked
        {
            get { lock (_lock) { Refresh(); return _hooked; } }
        }

        /// <summary>
        /// Frames per second over RTSS's last sampling period; refresh false returns the value of
        /// the last read.
        /// </summary>
        public double GetFramerate(bool refresh)
        {
            lock (_lock)
            {
                if (refresh) Refresh();
                return _framerate;
            }
        }

        /// <summary>
        /// Time of the last frame in milliseconds; refresh false returns the value of the last read.
        /// </summary>
        public double GetFrametime(bool refresh)
        {
            lock (_lock)
            {
                if (refresh) Refresh();
                return _frametime;
            }
        }

        /// <summary>
        /// One hooked application as RTSS lists it; frame time in µs as a TimeSpan.
        /// </summary>
        public sealed class AppEntry
        {
            public int ProcessId { get; init; }
            public string Name { get; init; }
            public int InstantaneousFrames { get; init; }
            public TimeSpan InstantaneousFrameTime { get; init; }
            /// <summary>Frames per second over RTSS's last sampling period.</summary>
            public double StatFrameTimeBufFramerate { get; init; }
            internal uint Time1 { get; init; }
        }

        /// <summary>
        /// Every application RTSS has hooked; empty without RTSS.
        /// </summary>
        public List<AppEntry> GetHookableApps()
        {
            lock (_lock) return ReadApps();
        }

        /// <summary>
        /// Shows text on the OSD in a slot owned by ObdaVel; null gives the slot back.
        /// </summary>
        public void SetWizardOsd(string text)
        {
            lock (_lock)
            {
                try
                {
                    using var mmf = MemoryMappedFile.OpenExisting(SharedMemoryName, MemoryMappedFileRights.ReadWrite);
                    using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
                    if (view.ReadUInt32(0) != Signature)
                        return;

                    uint version = view.ReadUInt32(HeaderVersion);
                    long entrySize = view.ReadUInt32(HeaderOSDEntrySize);
                    long arrOffset = view.ReadUInt32(HeaderOSDArrOffset);
                    long arrSize = view.ReadUInt32(HeaderOSDArrSize);

                    // Entry 0 belongs to RTSS itself
                    long slot = -1, free = -1;
                    for (long i = 1; i < arrSize && slot < 0; i++)
                    {
                        long entry = arrOffset + i * entrySize;
                        string owner = ReadText(view, entry + OsdOwner, OsdTextSize);
                        if (owner == OsdOwnerName) slot = entry;
                        else if (free < 0 && owner.Length == 0) free = entry;
                    }

                    bool ex = version >= 0x00020007 && entrySize >= OsdEx + OsdExSize;
                    if (text == null)
                    {
                        if (slot < 0) return;
                        WriteText(view, slot, OsdTextSize, "");
                        WriteText(view, slot + OsdOwner, OsdTextSize, "");
                        if (ex) WriteText(view, slot + OsdEx, OsdExSize, "");
                    }
                    else
                    {
                        if (slot < 0) slot = free;
                        if (slot < 0) return;
                        WriteText(view, slot + OsdOwner, OsdTextSize, OsdOwnerName);
                        if (ex) WriteText(view, slot + OsdEx, OsdExSize, text);
                        else WriteText(view, slot, OsdTextSize, text);
                    }
                    // A new frame number makes RTSS redraw the OSD
                    view.Write(HeaderOSDFrame, view.ReadUInt32(HeaderOSDFrame) + 1);
                }
                catch (Exception)
                {
                    // RTSS is not running
                }
            }
        }

        private void Refresh()
        {
            _hooked = false;
            _framerate = 0;
            _frametime = 0;

            AppEntry best = null;
            foreach (var app in ReadApps())
            {
                if (app.ProcessId == Environment.ProcessId)
                    continue;
                if (best == null || app.Time1 > best.Time1)
                    best = app;
            }
            if (best == null)
                return;

            _hooked = true;
            _framerate = best.StatFrameTimeBufFramerate;
            _frametime = best.InstantaneousFrameTime.TotalMilliseconds;
        }

        private static List<AppEntry> ReadApps()
        {
            var apps = new List<AppEntry>();
            try
            {
                using var mmf = MemoryMappedFile.OpenExisting(SharedMemoryName, MemoryMappedFileRights.Read);
                using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                if (view.ReadUInt32(0) != Signature)
                    return apps;

                long entrySize = view.ReadUInt32(HeaderAppEntrySize);
                long arrOffset = view.ReadUInt32(HeaderAppArrOffset);
                long arrSize = view.ReadUInt32(HeaderAppArrSize);

                for (long i = 0; i < arrSize; i++)
                {
                    long entry = arrOffset + i * entrySize;
                    uint pid = view.ReadUInt32(entry);
                    if (pid == 0)
                        continue;
                    uint t0 = view.ReadUInt32(entry + EntryTime0);
                    uint t1 = view.ReadUInt32(entry + EntryTime1);
                    uint frames = view.ReadUInt32(entry + EntryFrames);
                    apps.Add(new AppEntry
                    {
                        ProcessId = (int)pid,
                        Name = ReadText(view, entry + EntryName, EntryNameSize),
                        InstantaneousFrames = (int)frames,
                        // Frame time is in µs; 10 ticks make one µs
                        InstantaneousFrameTime = TimeSpan.FromTicks(view.ReadUInt32(entry + EntryFrameTime) * 10L),
                        // Times are in ms, e.g. 60 frames over 1000 ms give 60 FPS
                        StatFrameTimeBufFramerate = t1 > t0 ? 1000.0 * frames / (t1 - t0) : 0,
                        Time1 = t1
                    });
                }
            }
            catch (Exception)
            {
                // RTSS is not running (no shared memory) or the platform has none.
            }
            return apps;
        }

        private static string ReadText(MemoryMappedViewAccessor view, long offset, int size)
        {
            var bytes = new byte[size];
            view.ReadArray(offset, bytes, 0, size);
            int n = Array.IndexOf(bytes, (byte)0);
            return Encoding.Latin1.GetString(bytes, 0, n < 0 ? size : n);
        }

        private static void WriteText(MemoryMappedViewAccessor view, long offset, int size, string text)
        {
            var bytes = new byte[size];
            Encoding.Latin1.GetBytes(text, 0, Math.Min(text.Length, size - 1), bytes, 0);
            view.WriteArray(offset, bytes, 0, size);
        }
    }
}
