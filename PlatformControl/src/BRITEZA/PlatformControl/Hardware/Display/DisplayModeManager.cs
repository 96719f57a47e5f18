/*
 * Wraps the user32 display-settings calls to read a named display device's current mode, list its
 * modes and apply a new one. GetAvailableModes and GetFrequenciesForResolution both walk the mode
 * list by index from zero until EnumDisplaySettings fails, using a fresh struct each time with its
 * Size field set first. ApplyDisplayMode tests the change, then applies it, then reads the mode
 * back through GetCurrentMode to confirm the refresh rate. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BRITEZA.PlatformControl.Hardware.Display
{
    public static class DisplayModeManager
    {
        /// <summary>
        /// Passed as the mode index to EnumDisplaySettings to ask for the mode now in use instead
        /// of an entry of the mode list.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref NativeDisplayMode devMode);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int ChangeDisplaySettingsEx(string lpszDeviceName, ref NativeDisplayMode lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

        // Flags necessárias para definir refresh rate e cor
        private const int DM_BITSPERPEL = 0x00040000;  // 262144
        private const int DM_PELSWIDTH = 0x00080000;  // 524288
        private const int DM_PELSHEIGHT = 0x00100000;  // 1048576
        private const int DM_DISPLAYFREQUENCY = 0x00400000;  // 4194304

        /// <summary>
        /// CDS_TEST only asks whether the mode would work. The other three flags are combined for
        /// the real change in ApplyDisplayMode: they store the mode in the registry, apply it for
        /// all users, and force the change even when the settings already match.
        /// </summary>
        private const int CDS_TEST = 0x00000002;
        private const int CDS_UPDATEREGISTRY = 0x00000001;
        private const int CDS_GLOBAL = 0x00000008;
        private const int CDS_RESET = 0x40000000;
        private const int DISP_CHANGE_SUCCESSFUL = 0;

        public static NativeDisplayMode? GetCurrentMode(string deviceName)
        {
            // Size must hold the struct's marshalled size before the call, because the API reads
            // it to know which layout it was given.
            var mode = new NativeDisplayMode { Size = (short)Marshal.SizeOf<NativeDisplayMode>() };

            // Returns null when the call fails, so every caller checks for a missing value before
            // reading fields.
            if (!EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref mode))
                return null;

            return mode;
        }

        public static List<VideoMode> GetAvailableModes(string deviceName)
        {
            var modes = new List<VideoMode>();
            // Keys are (width, height) after the landscape swap below, so a 1080x1920 entry and a
            // 1920x1080 entry count as one resolution.
            var seenResolutions = new HashSet<(int, int)>();
            int modeIndex = 0;

            // Ends at the first index the call rejects; the loop treats that index as the end of
            // the list.
            while (true)
            {
                // Built fresh for each index, so no field from the previous mode carries over.
                var mode = new NativeDisplayMode { Size = (short)Marshal.SizeOf<NativeDisplayMode>() };

                if (!EnumDisplaySettings(deviceName, modeIndex, ref mode))
                    break;

                int w = mode.Width;
                int h = mode.Height;
                // Normalize to landscape
                if (w < h)
                {
                    var temp = h;
                    h = w;
                    w = temp;
                }
                var key = (w, h);

                // Apenas adiciona resoluções que ainda não foram incluídas
                if (seenResolutions.Add(key))
                {
                    // Keeps only the first mode met for each resolution. Its bit depth and refresh
                    // rate are whatever that entry had, not the highest offered, so callers that
                    // need every rate use GetFrequenciesForResolution.
                    modes.Add(new VideoMode(w, h, mode.BitsPerPixel, mode.RefreshRate));
                }

                modeIndex++;
            }

            // Sorted by largest width first, then height, then rate, for example 2560x1440,
            // 1920x1200, 1920x1080, 1280x720.
            return modes.OrderByDescending(m => m.Width).ThenByDescending(m => m.Height).ThenByDescending(m => m.RefreshRate).ToList();
        }

        /// <summary>
        /// Retorna a lista de frequências disponíveis para uma resolução específica
        /// </summary>
        public static List<int> GetFrequenciesForResolution(string deviceName, int width, int height, int bpp)
        {
            // A set, so a rate that the mode list repeats for the same size and depth appears only
            // once in the result.
            var freqs = new HashSet<int>();
            int modeIndex = 0;

            while (true)
            {
                var mode = new NativeDisplayMode { Size = (short)Marshal.SizeOf<NativeDisplayMode>() };
                if (!EnumDisplaySettings(deviceName, modeIndex, ref mode))
                    break;

                // Width, height and depth must match exactly. Unlike GetAvailableModes, no swap is
                // done here, so a 1080x1920 query does not match 1920x1080 entries.
                if (mode.Width == width && mode.Height == height && mode.BitsPerPixel == bpp)
                {
                    freqs.Add(mode.RefreshRate);
                }

                modeIndex++;
            }

            // Highest first, so {60, 144, 120} becomes [144, 120, 60]. The list is empty when
            // nothing matches.
            return freqs.OrderByDescending(f => f).ToList();
        }

        public static bool ApplyDisplayMode(string deviceName, VideoMode mode)
        {
            // Fields marks which members the driver should use; only size, depth and rate are
            // marked here.
            var devMode = new NativeDisplayMode
            {
                Size = (short)Marshal.SizeOf<NativeDisplayMode>(),
                Width = mode.Width,
                Height = mode.Height,
                BitsPerPixel = mode.BitsPerPixel,
                RefreshRate = mode.RefreshRate,
                Fields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY
            };

            // 1. Testa se o modo é suportado
            int testResult = ChangeDisplaySettingsEx(deviceName, ref devMode, IntPtr.Zero, CDS_TEST, IntPtr.Zero);
            // A failed test returns before anything on the device is changed.
            if (testResult != DISP_CHANGE_SUCCESSFUL)
                return false;

            // 2. Aplica se for suportado
            int applyResult = ChangeDisplaySettingsEx(deviceName, ref devMode, IntPtr.Zero, CDS_UPDATEREGISTRY | CDS_GLOBAL | CDS_RESET, IntPtr.Zero);
            if (applyResult != DISP_CHANGE_SUCCESSFUL)
                return false;

            // 3. Double-check the refresh rate actually applied
            var afterApply = GetCurrentMode(deviceName);
            // If the mode cannot be read back, the change counts as successful, since the apply
            // call itself reported success.
            if (afterApply == null)
                return true;

            // Regra especial: pedindo 60 e o Windows deixou em 59/60?
            if (mode.RefreshRate == 60)
            {
                // A read-back of 59 also counts, so a request for 60 does not fail when the
                // applied mode is reported as 59.
                if (afterApply.Value.RefreshRate == 59 || afterApply.Value.RefreshRate == 60)
                    return true;
            }

            // Regra geral: esperado deve bater com o atual
            return afterApply.Value.RefreshRate == mode.RefreshRate;
        }
    }
}
