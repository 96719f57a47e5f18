/*
 * Answers whether a display supports HDR by walking the active display paths Windows reports.
 * QueryActivePaths fetches the paths, retrying while the topology shifts. For each path,
 * IsHdrSupported asks DisplayConfigGetDeviceInfo first for the source's GDI name, to match the
 * requested screen, and then for the target's advanced colour info. The structs mirror the Win32
 * display configuration records field for field, and each request's Header.Size must equal its
 * marshalled size. Every failed native call except a source-name lookup throws Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BRITEZA.PlatformControl.Hardware.Display
{
    /// <summary>
    /// Reads the panel's HDR (advanced colour) capability from the Windows display configuration.
    /// Throws when the configuration cannot be read, so callers can tell "unknown" from "no".
    /// </summary>
    public static class HdrService
    {
        private const uint QDC_ONLY_ACTIVE_PATHS = 0x2;
        private const uint DEVICE_INFO_GET_SOURCE_NAME = 1;
        private const uint DEVICE_INFO_GET_ADVANCED_COLOR_INFO = 9;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        [StructLayout(LayoutKind.Sequential)]
        private struct Luid { public uint Low; public int High; }

        [StructLayout(LayoutKind.Sequential)]
        private struct PathInfo
        {
            public Luid SourceAdapterId;
            public uint SourceId;
            public uint SourceModeIdx;
            public uint SourceStatus;
            public Luid TargetAdapterId;
            public uint TargetId;
            public uint TargetModeIdx, OutputTechnology, Rotation, Scaling, RefreshNum, RefreshDen, ScanLineOrdering;
            public int TargetAvailable;
            public uint TargetStatus;
            public uint Flags;
        }

        /// <summary>
        /// Only InfoType is named, but Size = 64 reserves the whole mode record, so the array's
        /// stride matches what QueryDisplayConfig writes even though the modes are never read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 64)]
        private struct ModeInfo { public uint InfoType; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Header
        {
            public uint Type;
            public uint Size;
            public Luid AdapterId;
            public uint Id;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SourceName
        {
            public Header Header;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string GdiDeviceName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AdvancedColorInfo
        {
            public Header Header;
            public uint Value;   // bit 0: advanced colour supported, bit 1: enabled
            public uint ColorEncoding;
            public uint BitsPerColorChannel;
        }

        [DllImport("user32.dll")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);

        [DllImport("user32.dll")]
        private static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] PathInfo[] paths, ref uint numModes, [Out] ModeInfo[] modes, IntPtr topology);

        [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
        private static extern int GetSourceName(ref SourceName request);

        [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
        private static extern int GetAdvancedColorInfo(ref AdvancedColorInfo request);

        /// <summary>
        /// True when an active output of the given GDI device (e.g. \\.\DISPLAY1) reports advanced
        /// colour support; null means the primary screen.
        /// </summary>
        public static bool IsHdrSupported(string? deviceName)
        {
            // If there is no primary screen, the name stays null and the name check below is
            // skipped, so the first path of any screen reporting support decides the answer.
            deviceName ??= System.Windows.Forms.Screen.PrimaryScreen?.DeviceName;
            PathInfo[] paths = QueryActivePaths();
            foreach (var p in paths)
            {
                var name = new SourceName { Header = new Header { Type = DEVICE_INFO_GET_SOURCE_NAME, Size = (uint)Marshal.SizeOf<SourceName>(), AdapterId = p.SourceAdapterId, Id = p.SourceId } };
                // A path whose source name cannot be read is skipped instead of thrown on, so one
                // odd output does not hide the others.
                if (GetSourceName(ref name) != 0) continue;
                if (deviceName != null && !string.Equals(name.GdiDeviceName, deviceName, StringComparison.OrdinalIgnoreCase)) continue;

                // Colour info belongs to the target side of the path, hence the target adapter and
                // id here, while the name came from the source side.
                var color = new AdvancedColorInfo { Header = new Header { Type = DEVICE_INFO_GET_ADVANCED_COLOR_INFO, Size = (uint)Marshal.SizeOf<AdvancedColorInfo>(), AdapterId = p.TargetAdapterId, Id = p.TargetId } };
                int rc = GetAdvancedColorInfo(ref color);
                if (rc != 0) throw new Win32Exception(rc);
                // Only bit 0 (supported) counts; bit 1 (enabled) is ignored, so a panel with HDR
                // switched off still yields true.
                if ((color.Value & 0x1) != 0) return true;
            }
            return false;
        }

        private static PathInfo[] QueryActivePaths()
        {
            // The topology can change between the size query and the query itself; retry then.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int rc = GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint numPaths, out uint numModes);
                if (rc != 0) throw new Win32Exception(rc);
                var paths = new PathInfo[numPaths];
                var modes = new ModeInfo[numModes];
                rc = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref numPaths, paths, ref numModes, modes, IntPtr.Zero);
                // A too-small buffer means the displays changed after the size query, so the loop
                // asks for the sizes again, up to three attempts in all.
                if (rc == ERROR_INSUFFICIENT_BUFFER) continue;
                if (rc != 0) throw new Win32Exception(rc);
                // QueryDisplayConfig writes back how many paths it filled, which can be fewer than
                // were allocated: sized for 4 but 2 filled leaves 2, so the empty trailing entries
                // are not looped over.
                Array.Resize(ref paths, (int)numPaths);
                return paths;
            }
            throw new Win32Exception(ERROR_INSUFFICIENT_BUFFER);
        }
    }
}
