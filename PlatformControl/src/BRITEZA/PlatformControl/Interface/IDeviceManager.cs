/*
 * Contract for device handling: detection is started and stopped, connection and button changes
 * arrive as string-carrying events, the detected device, controller and mode are read as strings,
 * and HID reports are read while raw bytes are written. Only the mode change is asynchronous.
 */
using System;
using System.Threading.Tasks;

namespace BRITEZA.PlatformControl.Interface
{
    /// <summary>
    /// Device detection and HID control behind the ZDDeviceManager facade.
    /// </summary>
    public interface IDeviceManager
    {
        event Action<string> DeviceConnected;
        event Action<string> DeviceDisconnected;
        event Action<string> ButtonPressed;
        event Action<string> ButtonReleased;

        void StartDetection();
        void StopDetection();
        string GetDetectedDevice();
        string GetDeviceUniqueId();
        string GetDetectedController();
        string GetCurrentMode();
        void SetDetectedController(string name);
        void RestartHIDGameController();
        void ReadHidReports();
        void SendHidControlWrite(byte[] data);
        Task ChangeDeviceMode(string mode);
        void StopDeviceServices();
        void StartDeviceService();
    }
}
