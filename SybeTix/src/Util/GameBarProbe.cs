using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Gaming.UI;

namespace SybeTix.Util;

/// <summary>
/// Reads the Game Bar state ZenPulse hands off through.
/// <para>
/// The probe reads both GameBar.Visible and GameBar.IsInputRedirected. Each
/// read is independent: one failing read must not take the other down.
/// </para>
/// </summary>
internal static class GameBarProbe
{
    public const string Tag = "[Pulse]";

    /// <summary>
    /// DWM attribute that reports whether a window is cloaked. The call fills a 4-byte int, and 0
    /// means not cloaked.
    /// </summary>
    private const int DWMWA_CLOAKED = 14;

    /// <param name="Visible">Null when the read threw.</param>
    /// <param name="InputRedirected">Null when the read threw.</param>
    /// <param name="Description">
    /// One line for the ZenPulse log: both values, each read's own result,
    /// the read time, and the foreground window.
    /// </param>
    public readonly record struct Reading(bool? Visible, bool? InputRedirected, string Description);

    /// <summary>
    /// Both reads run even when the first throws, so each field of the Reading reflects only its
    /// own read.
    /// </summary>
    public static Reading Read()
    {
        var sw = Stopwatch.StartNew();
        var v = TryRead(() => GameBar.Visible, out var visibleText);
        var r = TryRead(() => GameBar.IsInputRedirected, out var redirectedText);
        // Taken before DescribeForeground runs, so the time covers only the two Game Bar reads.
        long ms = sw.ElapsedMilliseconds;
        return new Reading { Visible = v, InputRedirected = r, Description = $"GameBar.Visible={visibleText} GameBar.IsInputRedirected={redirectedText} (read in {ms}ms) {DescribeForeground()}" };
    }

    /// <summary>
    /// A failed read gives null and error text with the exception type and HRESULT, never a guessed
    /// value.
    /// </summary>
    private static bool? TryRead(Func<bool> read, out string text)
    {
        try
        {
            bool v = read();
            text = v.ToString();
            return v;
        }
        catch (Exception ex)
        {
            text = $"error({ex.GetType().Name} 0x{ex.HResult:X8})";
            return null;
        }
    }

    private static string DescribeForeground()
    {
        try
        {
            IntPtr hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
            {
                return "fg=none";
            }

            string process = "?";
            // A zero return or a pid of 0 leaves the process name as "?".
            if (NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid) != 0 && pid != 0)
            {
                try
                {
                    // The process can exit between the window lookup and this call. The catch logs
                    // the pid and exception type instead.
                    using var p = Process.GetProcessById((int)pid);
                    process = p.ProcessName;
                }
                catch (Exception ex)
                {
                    process = $"pid {pid} ({ex.GetType().Name})";
                }
            }

            var cls = new StringBuilder(256);
            // A return of 0 means no characters were copied, so "?" is shown.
            string className = GetClassName(hwnd, cls, cls.Capacity) > 0 ? cls.ToString() : "?";
            // 0 is S_OK. Any failing HRESULT leaves the cloaked value as "?".
            string cloaked = DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int c, 4) == 0 ? c.ToString() : "?";
            return $"fg={process} class={className} visible={NativeMethods.IsWindowVisible(hwnd)} cloaked={cloaked}";
        }
        catch (Exception ex)
        {
            // The foreground description never throws, so it cannot cost the reading already
            // taken.
            return $"fg=error({ex.GetType().Name} 0x{ex.HResult:X8})";
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
}
