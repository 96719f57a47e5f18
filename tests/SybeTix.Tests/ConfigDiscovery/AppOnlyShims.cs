// Test build only: Services/SybeTixebAPI.cs needs the device layer; ConfigSubmission only reads its
// base address, and no test posts a submission.
namespace SybeTix.Services
{
    internal static class SybeTixebAPI
    {
        internal const string ApiUrl = "http://localhost.invalid/";
    }
}
