/*
 * Supplies the Windows folders that stand behind the save-path variables. LocalAppData and
 * UserProfile come from Environment.GetFolderPath. SavedGames asks the shell's known-folder call
 * and frees the string the shell returns.
 */
using System.Runtime.InteropServices;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// What <c>{AppData}</c> and <c>{UserSavedGames}</c> mean. <c>{AppData}</c> is the LOCAL
/// application-data folder, not the roaming one.
/// </summary>
public sealed class WindowsSaveFolderRoots : IEpicSaveFolderRoots
{
    public string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string UserProfile =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Looked up through the shell by a fixed known-folder GUID rather than through Environment.
    /// </summary>
    public string SavedGames =>
        Known(new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4"));

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    private static string Known(Guid id)
    {
        // A nonzero result gives an empty string, which Resolve reports as an unknown variable.
        if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var path) != 0) return "";
        try
        {
            return Marshal.PtrToStringUni(path) ?? "";
        }
        finally
        {
            // The shell allocates the string in COM task memory, so it is freed here once it has
            // been copied.
            Marshal.FreeCoTaskMem(path);
        }
    }
}
