// Test build only: two app types the linked config-discovery files name but cannot be linked here.

namespace SybeTix.Data
{
    // Data/DbOpenTiming.cs times the app's database opens for its log and reads WPF's Application.Current,
    // which plain net10.0 lacks; ConfigDiscoveryStore only calls Attach().
    internal static class DbOpenTiming
    {
        public static bool Attach() => true;
    }
}

namespace SybeTix.Services
{
    // Services/SybeTixebAPI.cs needs the device layer; ConfigSubmission only reads its base address,
    // and no test posts a submission.
    internal static class SybeTixebAPI
    {
        internal const string ApiUrl = "http://localhost.invalid/";
    }
}
