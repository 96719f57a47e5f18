// Test helper: Data/DbOpenTiming and ProvisionalInstallStore ask WPF's Application.Current which
// thread they are on; the tests run without WPF, where that answer is "no application" (the
// background branch, run inline).
namespace System.Windows
{
    internal sealed class Application
    {
        public static Application Current => null;
        public Threading.Dispatcher Dispatcher => null;
    }
}

namespace System.Windows.Threading
{
    internal sealed class Dispatcher
    {
        public bool CheckAccess() => false;
        public void BeginInvoke(Action a) { }
    }
}
