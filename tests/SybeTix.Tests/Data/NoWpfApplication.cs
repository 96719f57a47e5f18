// Test helper: Data/DbOpenTiming asks WPF's Application.Current which thread opens; the tests run
// without WPF, where that answer is "no application" (the background branch).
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
    }
}
