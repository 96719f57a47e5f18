/*
 * Routes every device call to one swappable IDeviceManager, which starts as a NullDeviceManager.
 * Its static events record each handler in a private delegate and also attach it to the current
 * manager. SetDeviceManager moves those recorded handlers from the old manager to the new one, so
 * subscriptions survive a swap. Swaps and subscription changes take the same lock, while the
 * forwarding methods read _current without it.
 */
using System;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Devices
{
    public static class ZDDeviceManager
    {
        private static readonly object _gate = new object();
        /// <summary>
        /// This is never null: it starts as a NullDeviceManager, and SetDeviceManager substitutes a
        /// new NullDeviceManager for null.
        /// </summary>
        private static IDeviceManager _current = new NullDeviceManager();

        /// <summary>
        /// These hold the combined handlers subscribed through the static events, so they can be
        /// moved across swaps.
        /// </summary>
        private static Action<string> _onDeviceConnected;
        private static Action<string> _onDeviceDisconnected;
        private static Action<string> _onButtonPressed;
        private static Action<string> _onButtonReleased;

        public static void SetDeviceManager(IDeviceManager impl)
        {
            lock (_gate)
            {
                if (_current != null)
                {
                    // Handlers are detached first so the outgoing manager can no longer call them.
                    if (_onDeviceConnected != null) _current.DeviceConnected -= _onDeviceConnected;
                    if (_onDeviceDisconnected != null) _current.DeviceDisconnected -= _onDeviceDisconnected;
                    if (_onButtonPressed != null) _current.ButtonPressed -= _onButtonPressed;
                    if (_onButtonReleased != null) _current.ButtonReleased -= _onButtonReleased;
                }

                _current = impl ?? new NullDeviceManager();

                // Example: a handler subscribed while the NullDeviceManager was current starts
                // receiving the new manager's DeviceConnected events here.
                if (_onDeviceConnected != null) _current.DeviceConnected += _onDeviceConnected;
                if (_onDeviceDisconnected != null) _current.DeviceDisconnected += _onDeviceDisconnected;
                if (_onButtonPressed != null) _current.ButtonPressed += _onButtonPressed;
                if (_onButtonReleased != null) _current.ButtonReleased += _onButtonReleased;
            }
        }

        // Forwarders with explicit delegate tracking so unsubscribing works too
        public static event Action<string> DeviceConnected
        {
            // Subscribing the same handler twice records it twice, and each removal takes out one
            // copy from both the record and the current manager. A null add changes nothing, and a
            // null remove is ignored.
            add { lock (_gate) { _onDeviceConnected += value; _current.DeviceConnected += value; } }
            remove { lock (_gate) { if (value != null) { _onDeviceConnected -= value; _current.DeviceConnected -= value; } } }
        }

        public static event Action<string> DeviceDisconnected
        {
            add { lock (_gate) { _onDeviceDisconnected += value; _current.DeviceDisconnected += value; } }
            remove { lock (_gate) { if (value != null) { _onDeviceDisconnected -= value; _current.DeviceDisconnected -= value; } } }
        }

        public static event Action<string> ButtonPressed
        {
            add { lock (_gate) { _onButtonPressed += value; _current.ButtonPressed += value; } }
            remove { lock (_gate) { if (value != null) { _onButtonPressed -= value; _current.ButtonPressed -= value; } } }
        }

        public static event Action<string> ButtonReleased
        {
            add { lock (_gate) { _onButtonReleased += value; _current.ButtonReleased += value; } }
            remove { lock (_gate) { if (value != null) { _onButtonReleased -= value; _current.ButtonReleased -= value; } } }
        }

        /// <summary>
        /// These read _current outside the lock, so a call racing SetDeviceManager may reach either
        /// the old or the new manager.
        /// </summary>
        public static void StartDetection() => _current.StartDetection();
        public static void StopDetection() => _current.StopDetection();
        public static string GetDetectedDevice() => _current.GetDetectedDevice();
        public static string GetDeviceUniqueId() => _current.GetDeviceUniqueId();
        public static string GetDetectedController() => _current.GetDetectedController();
        public static string GetCurrentMode() => _current.GetCurrentMode();
        public static void SetDetectedController(string n) => _current.SetDetectedController(n);
        public static void RestartHIDGameController() => _current.RestartHIDGameController();
        public static void ReadHidReports() => _current.ReadHidReports();
        public static void SendHidControlWrite(byte[] data) => _current.SendHidControlWrite(data);
        public static Task ChangeDeviceMode(string mode) => _current.ChangeDeviceMode(mode);
        public static void StopDeviceServices() => _current.StopDeviceServices();
        public static void StartDeviceService() => _current.StartDeviceService();
    }
}
