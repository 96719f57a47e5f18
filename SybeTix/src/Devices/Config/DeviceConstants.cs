namespace SybeTix.Devices.Config
{
    /// <summary>
    /// USB vendor and product ids of the handhelds whose controller interface is looked up over
    /// HID, by device name.
    /// </summary>
    public static class DeviceConstants
    {
        public static readonly Dictionary<string, (int Vid, int Pid)[]> SupportedDevices = new(StringComparer.OrdinalIgnoreCase)
        {
            // MSI Claw controller (the A1M and the AI+ models).
            ["MSIClaw"] = new[] { (0x0DB0, 0x1901), (0x0DB0, 0x1902), (0x0DB0, 0x1903) },
        };
    }
}
