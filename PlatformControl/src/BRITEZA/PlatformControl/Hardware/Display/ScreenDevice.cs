using System.Windows.Forms;
using BRITEZA.PlatformControl.Logging;

namespace BRITEZA.PlatformControl.Hardware.Display
{
    /// <summary>
    /// Project-level wrapper around a single physical display. Combines the things
    /// WinForms.Screen gives us (identity, primary-ness) with the current mode
    /// into one self-contained record that
    /// services can pass around without juggling multiple objects.
    /// </summary>
    public class ScreenDevice
    {
        /// <summary>System device name as Windows reports it, e.g. \\.\DISPLAY1.</summary>
        public string SystemName { get; }

        /// <summary>The key used to identify this display across polls.</summary>
        public string DisplayPath { get; }

        /// <summary>True if Windows currently treats this as the primary display.</summary>
        public bool IsPrimary { get; }

        /// <summary>The mode the OS is currently rendering this display at.</summary>
        public VideoMode CurrentMode { get; }

        public ScreenDevice(Screen screen, NativeDisplayMode currentMode, string path)
        {
            // SystemName comes from the Screen and DisplayPath from the caller. They match only
            // because DisplayMonitorService passes DeviceName for both.
            SystemName = screen.DeviceName;
            DisplayPath = path;
            IsPrimary = screen.Primary;
            // The native mode is copied into an immutable VideoMode, so later changes to the
            // native struct do not reach this object.
            CurrentMode = new VideoMode(currentMode.Width, currentMode.Height, currentMode.BitsPerPixel, currentMode.RefreshRate);
        }

        public override string ToString()
        {
            return $"{SystemName} - {CurrentMode.Width}x{CurrentMode.Height} @ {CurrentMode.RefreshRate}Hz";
        }
    }
}
