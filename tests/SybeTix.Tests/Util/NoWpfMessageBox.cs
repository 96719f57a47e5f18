// Test helper: Util/PipeServer shows a WPF MessageBox for the "tdpmode" command, which the tests
// never send; net10.0 has no WPF, so only the name is given here.
namespace System.Windows
{
    internal static class MessageBox
    {
        public static void Show(string text) { }
    }
}
