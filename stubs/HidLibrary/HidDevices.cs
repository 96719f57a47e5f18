// Stand-in for the HidLibrary package (not served by NuGet here): the members the OEM code calls
// (HidDevices.Enumerate(vid, pid), DevicePath, IsConnected, Capabilities.UsagePage/Usage/
// InputReportByteLength), handed on to HidSharp, which enumerates the system's HID interfaces.
using HidSharp;

namespace HidLibrary
{
    public static class HidDevices
    {
        /// <summary>Every HID interface (top-level collection) of the given vendor and product.</summary>
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
            => DeviceList.Local.GetHidDevices(vendorId, productId).Select(d => new HidDevice(d)).ToList();
    }

    public sealed class HidDevice
    {
        private readonly HidSharp.HidDevice _device;
        private HidDeviceCapabilities _capabilities;

        internal HidDevice(HidSharp.HidDevice device) => _device = device;

        public string DevicePath => _device.DevicePath;

        /// <summary>The interface is still present in the system's device list.</summary>
        public bool IsConnected
            => DeviceList.Local.GetHidDevices(_device.VendorID, _device.ProductID).Any(d => d.DevicePath == _device.DevicePath);

        public HidDeviceCapabilities Capabilities => _capabilities ??= ReadCapabilities();

        private HidDeviceCapabilities ReadCapabilities()
        {
            // The top-level collection's first usage carries the page in its high 16 bits.
            uint usage = 0;
            try { usage = _device.GetReportDescriptor().DeviceItems.FirstOrDefault()?.Usages.GetAllValues().FirstOrDefault() ?? 0; }
            catch (Exception) { }
            int input = 0;
            try { input = _device.GetMaxInputReportLength(); }
            catch (Exception) { }
            return new HidDeviceCapabilities((short)(usage >> 16), (short)(usage & 0xFFFF), (short)input);
        }
    }

    public sealed class HidDeviceCapabilities
    {
        internal HidDeviceCapabilities(short usagePage, short usage, short inputReportByteLength)
        {
            UsagePage = usagePage;
            Usage = usage;
            InputReportByteLength = inputReportByteLength;
        }

        public short UsagePage { get; }
        public short Usage { get; }
        /// <summary>Includes the report id byte, as Windows reports it.</summary>
        public short InputReportByteLength { get; }
    }
}
