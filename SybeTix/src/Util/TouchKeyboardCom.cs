using System.Runtime.InteropServices;

namespace SybeTix.Util
{
    // The shell's touch keyboard COM classes TouchKeyboardHelper creates: the input pane (queried
    // through IFrameworkInputPane for the keyboard's on-screen rect) and the TabTip host (toggled
    // through ITipInvocation).

    [ComImport, Guid("D5120AA3-46BA-44C5-822D-CA8092C1FC72")]
    internal class FrameworkInputPane
    {
    }

    [ComImport, Guid("4CE576FA-83DC-4F88-951C-9D0782B4E376")]
    internal class UIHostNoLaunch
    {
    }
}
