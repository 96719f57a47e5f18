/*
 * Controls the default multimedia playback endpoint's volume through NAudio and monitor brightness
 * through WMI's root\wmi namespace. The constructor resolves the endpoint once and probes
 * brightness support once. Later calls reuse those results and fall back to no-ops or sentinel
 * values when either one is missing.
 */
using System;
using System.Management;
using NAudio.CoreAudioApi;

namespace BRITEZA.PlatformControl.Hardware.Display
{
    /// <summary>
    /// Queries and controls system volume and screen brightness.
    /// Only works for Windows systems.
    /// </summary>
    public sealed class SystemMediaController
    {
        private readonly MMDeviceEnumerator _deviceEnumerator;
        /// <summary>
        /// This is null when no default endpoint could be obtained. It is only set in the
        /// constructor, so a later change of the default device is not followed.
        /// </summary>
        private MMDevice _audioDevice;
        private readonly bool _brightnessAvailable;

        public SystemMediaController()
        {
            _deviceEnumerator = new MMDeviceEnumerator();
            try
            {
                _audioDevice = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch
            {
                _audioDevice = null;
            }
            _brightnessAvailable = CheckBrightnessSupport();
        }

        #region Volume
        /// <summary>
        /// The 0..1 scalar is scaled to a percentage, so 0.35 gives 35. Without a device the result
        /// is 0.
        /// </summary>
        public float GetVolume() => (_audioDevice?.AudioEndpointVolume?.MasterVolumeLevelScalar ?? 0) * 100;

        public void SetVolume(float level)
        {
            if (_audioDevice?.AudioEndpointVolume != null)
            {
                // The percentage is converted to a clamped scalar, so 150 gives 1.0 and -5 gives
                // 0.
                _audioDevice.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(level / 100f, 0f, 1f);
            }
        }

        public void ToggleMute()
        {
            if (_audioDevice?.AudioEndpointVolume != null)
            {
                _audioDevice.AudioEndpointVolume.Mute = !_audioDevice.AudioEndpointVolume.Mute;
            }
        }

        /// <summary>
        /// Without a device, the controller reports the sound as muted.
        /// </summary>
        public bool IsMuted() => _audioDevice?.AudioEndpointVolume?.Mute ?? true;
        #endregion

        #region Brightness
        public bool SupportsBrightness() => _brightnessAvailable;

        public int GetBrightness()
        {
            // -1 is returned when brightness is unsupported, when no instance exists, or when the
            // query fails.
            if (!_brightnessAvailable) return -1;

            try
            {
                using var searcher = new ManagementClass("WmiMonitorBrightness")
                {
                    Scope = new ManagementScope(@"\\.\root\wmi")
                };

                foreach (ManagementObject obj in searcher.GetInstances())
                {
                    // Only the first instance is read. The cast needs the boxed value to be a
                    // byte; any other type throws and ends in the -1 catch.
                    return (byte)obj["CurrentBrightness"];
                }
            }
            catch
            {
                return -1;
            }

            return -1;
        }

        public void SetBrightness(int level)
        {
            if (!_brightnessAvailable) return;
            level = Math.Clamp(level, 0, 100);

            try
            {
                using var searcher = new ManagementClass("WmiMonitorBrightnessMethods")
                {
                    Scope = new ManagementScope(@"\\.\root\wmi")
                };

                foreach (ManagementObject obj in searcher.GetInstances())
                {
                    // The same arguments are sent to every instance the query returns.
                    object[] parameters = { 1, level };
                    obj.InvokeMethod("WmiSetBrightness", parameters);
                }
            }
            catch
            {
                // Don't throw, just do nothing
            }
        }

        private bool CheckBrightnessSupport()
        {
            try
            {
                using var searcher = new ManagementClass("WmiMonitorBrightness")
                {
                    Scope = new ManagementScope(@"\\.\root\wmi")
                };
                // Brightness counts as supported when at least one WmiMonitorBrightness instance
                // exists. Any query error counts as unsupported.
                return searcher.GetInstances().Count > 0;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
