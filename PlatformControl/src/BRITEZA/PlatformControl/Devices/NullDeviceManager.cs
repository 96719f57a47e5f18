/*
 * An IDeviceManager that does no device work. Detection, HID and service calls do nothing, and its
 * events are never raised here. It only holds a fixed device name, an empty id, a settable
 * controller name and a mode.
 */
using System;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Devices
{
    public sealed class NullDeviceManager : IDeviceManager
    {
        // Just some defaults
        private string _device = "GenericPC";
        private string _id = string.Empty;
        private string _controller = string.Empty;
        private string _mode = "game";

        public event Action<string> DeviceConnected;
        public event Action<string> DeviceDisconnected;
        public event Action<string> ButtonPressed;
        public event Action<string> ButtonReleased;

        public void StartDetection() { }
        public void StopDetection() { }
        public string GetDetectedDevice() => _device;
        public string GetDeviceUniqueId() => _id;
        public string GetDetectedController() => _controller;
        public string GetCurrentMode() => _mode;
        /// <summary>
        /// A null name is stored as an empty string, so GetDetectedController never returns null.
        /// </summary>
        public void SetDetectedController(string name) => _controller = name ?? string.Empty;
        public void RestartHIDGameController() { }
        public void ReadHidReports() { }
        public void SendHidControlWrite(byte[] data) { }
        /// <summary>
        /// A null mode keeps the previous value. The returned task is already complete, so awaiting
        /// it never waits.
        /// </summary>
        public Task ChangeDeviceMode(string mode) { _mode = mode ?? _mode; return Task.CompletedTask; }
        public void StopDeviceServices() { }
        public void StartDeviceService() { }
    }
}
