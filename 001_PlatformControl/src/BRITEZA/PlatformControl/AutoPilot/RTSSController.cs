using System;
using System.IO.MemoryMappedFiles;

namespace BRITEZA.PlatformControl.AutoPilot
{
    /// <summary>
    /// Reads the frame rate of the hooked game from RivaTuner Statistics Server's shared memory
    /// (RTSSSharedMemoryV2). The game is the hooked application, other than this process, that
    /// presented a frame last. Without RTSS running nothing is hooked and the readings are 0.
    /// </summary>
    public sealed partial class RTSSController
    {
        public static RTSSController Instance { get; } = new RTSSController();

        private const string SharedMemoryName = "RTSSSharedMemoryV2";
        private const uint Signature = 0x52545353; // 'RTSS'

        // Offsets in the header and in one application entry
        private const int HeaderAppEntrySize = 8;
        private const int HeaderAppArrOffset = 12;
        private const int HeaderAppArrSize = 16;
        private const int EntryTime0 = 268;
        private const int EntryTime1 = 272;
        private const int EntryFrames = 276;
        private const int EntryFrameTime = 280;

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

        private void Refresh()
        {
            _hooked = false;
            _framerate = 0;
            _frametime = 0;
            try
            {
                using var mmf = MemoryMappedFile.OpenExisting(SharedMemoryName, MemoryMappedFileRights.Read);
                using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                if (view.ReadUInt32(0) != Signature)
                    return;

                long entrySize = view.ReadUInt32(HeaderAppEntrySize);
                long arrOffset = view.ReadUInt32(HeaderAppArrOffset);
                long arrSize = view.ReadUInt32(HeaderAppArrSize);

                long best = -1;
                uint bestTime = 0;
                for (long i = 0; i < arrSize; i++)
                {
                    long entry = arrOffset + i * entrySize;
                    uint pid = view.ReadUInt32(entry);
                    if (pid == 0 || pid == (uint)Environment.ProcessId)
                        continue;
                    uint time1 = view.ReadUInt32(entry + EntryTime1);
                    if (best < 0 || time1 > bestTime)
                    {
                        best = entry;
                        bestTime = time1;
                    }
                }
                if (best < 0)
                    return;

                uint t0 = view.ReadUInt32(best + EntryTime0);
                uint t1 = view.ReadUInt32(best + EntryTime1);
                uint frames = view.ReadUInt32(best + EntryFrames);
                _hooked = true;
                // Times are in ms, e.g. 60 frames over 1000 ms give 60 FPS; frame time is in µs.
                _framerate = t1 > t0 ? 1000.0 * frames / (t1 - t0) : 0;
                _frametime = view.ReadUInt32(best + EntryFrameTime) / 1000.0;
            }
            catch (Exception)
            {
                // RTSS is not running (no shared memory) or the platform has none.
            }
        }
    }
}
