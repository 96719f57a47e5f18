/*
 * Asks the storage driver for a volume's device descriptor and returns its bus-type field as a raw
 * integer. Query opens the volume device path without requesting access rights, sends a zeroed
 * property query, and reads four bytes at a fixed offset of the reply. A handle that will not
 * open, a failed call, a short reply or any exception each yield null.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SybeTix.Util;

// The device's physical bus, as reported in the STORAGE_DEVICE_DESCRIPTOR
// returned for StorageDeviceProperty.
public static class StorageBus
{
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    private const uint FILE_SHARE_READ = 0x1, FILE_SHARE_WRITE = 0x2;
    private const uint OPEN_EXISTING = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code,
        ref StoragePropertyQuery input, int inputSize,
        byte[] output, int outputSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// Query leaves every field at zero, which selects the descriptor property named above.
    /// </summary>
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;
        public byte AdditionalParameters;
    }

    // Null when the drive cannot be asked.
    public static int? Query(string root)
    {
        try
        {
            // Turns "D:\" into "\\.\D:", the volume device path; read and write sharing keep other
            // open handles from blocking the open.
            var device = root.TrimEnd('\\', '/');
            using var handle = CreateFile("\\\\.\\" + device, 0, FILE_SHARE_READ | FILE_SHARE_WRITE,
                IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle.IsInvalid) return null;

            var query = new StoragePropertyQuery();
            var output = new byte[1024];
            if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, ref query,
                    Marshal.SizeOf<StoragePropertyQuery>(), output, output.Length, out var returned, IntPtr.Zero))
                return null;

            // BusType is the four bytes at offset 28 of the descriptor.
            if (returned < 32) return null;
            // Replies shorter than 32 bytes are rejected first, so the read never goes past what
            // the driver wrote.
            return BitConverter.ToInt32(output, 28);
        }
        catch
        {
            return null;
        }
    }
}
