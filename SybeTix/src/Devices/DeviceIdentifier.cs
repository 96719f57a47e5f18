using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Devices
{
    /// <summary>
    /// Builds a stable per-machine id from a network adapter's MAC address.
    /// </summary>
    public class DeviceIdentifier
    {
        /// <summary>
        /// Generates a hardware-based unique identifier (MAC Address + SHA256 hash).
        /// </summary>
        public static string GenerateSecureId()
        {
            // Without a usable MAC address, a random GUID is returned, so the id differs on every
            // call.
            string macAddress = GetMacAddress();
            if (string.IsNullOrEmpty(macAddress))
                return Guid.NewGuid().ToString(); // Fallback ID if MAC is unavailable

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(macAddress));
                // First 16 hex characters of the SHA-256 digest, which is the first 8 bytes, in
                // uppercase.
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16); // 8-byte hex ID
            }
        }

        /// <summary>
        /// Retrieves the MAC address of the first active wireless, else ethernet, network interface.
        /// </summary>
        private static string GetMacAddress()
        {
            // Prefers the first Wi-Fi adapter that is up, then the first Ethernet adapter that is
            // up. If neither exists, the result is null.
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                       nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ??
                                   NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                       nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet);

            return networkInterface?.GetPhysicalAddress().ToString();
        }
    }
}
