/*
 * Queries the SystemWakeSource power information level once per call through
 * CallNtPowerInformation, and its only output is log lines. A zero-filled unmanaged buffer
 * receives the result. On a zero status, the first 64 bytes are logged as hex; otherwise the
 * status is mapped to a short meaning. Exceptions are logged, and the buffer is freed on every
 * path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Util.Power;

/// <summary>
/// Calls CallNtPowerInformation(SystemWakeSource=35, ...) directly and logs the
/// status and the first raw bytes of the result.
/// DIAGNOSTIC ONLY - zero side effects.
/// </summary>
public static class WakeSourceProbe
{
    private const int SystemWakeSource = 35;  // POWER_INFORMATION_LEVEL::SystemWakeSource
    private const uint BufferSize = 256u;
    private const int DumpBytes = 64;

    [DllImport("powrprof.dll", SetLastError = false)]
    private static extern uint CallNtPowerInformation(
        int InformationLevel,
        IntPtr InputBuffer,
        uint InputBufferLength,
        IntPtr OutputBuffer,
        uint OutputBufferLength);

    /// <summary>Calls the query and logs the status and raw bytes.</summary>
    public static void ProbeWakeSource()
    {
        IntPtr buf = IntPtr.Zero;
        try
        {
            buf = Marshal.AllocHGlobal((int)BufferSize);
            // Zeroes all 256 bytes so that bytes the call leaves unwritten dump as 00 rather than
            // leftover heap contents.
            for (int k = 0; k < (int)BufferSize; k++) Marshal.WriteByte(buf, k, 0);

            // No input is passed, so the input pointer and length are zero; the output length is
            // the full 256-byte buffer.
            uint ntStatus = CallNtPowerInformation(
                SystemWakeSource, IntPtr.Zero, 0u, buf, BufferSize);

            Logger.Instance.Log($"[WakeSourceProbe] CallNtPowerInformation(SystemWakeSource=35) NTSTATUS:0x{ntStatus:X8}");

            if (ntStatus == 0)
            {
                var sbHex = new StringBuilder(DumpBytes * 3);
                // Dumps 64 of the 256 bytes; with separators the text is 64*2+63 = 191 characters,
                // within the 192 reserved.
                for (int k = 0; k < DumpBytes; k++)
                {
                    if (k > 0) sbHex.Append(' ');
                    sbHex.Append(Marshal.ReadByte(buf, k).ToString("X2"));
                }
                Logger.Instance.Log($"[WakeSourceProbe] bytes[0..63]: {sbHex}");
            }
            else
            {
                const uint STATUS_INVALID_PARAMETER       = 0xC000000Du;
                const uint STATUS_BUFFER_TOO_SMALL        = 0xC0000023u;
                string meaning =
                    ntStatus == STATUS_INVALID_PARAMETER   ? "STATUS_INVALID_PARAMETER (level not supported by the wrapper)" :
                    ntStatus == STATUS_BUFFER_TOO_SMALL   ? "STATUS_BUFFER_TOO_SMALL (increase size and retry)" :
                    "unknown";
                Logger.Instance.Log($"[WakeSourceProbe] non-success status meaning: {meaning}");
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[WakeSourceProbe] ProbeWakeSource: {ex.Message}");
        }
        finally
        {
            // buf is still IntPtr.Zero if AllocHGlobal threw, so nothing is freed in that case.
            if (buf != IntPtr.Zero)
                Marshal.FreeHGlobal(buf);
        }
    }
}
