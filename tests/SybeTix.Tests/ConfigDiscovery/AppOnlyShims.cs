// Test build only: Services/SybeTixWebAPI.cs needs the device layer; ConfigSubmission only reads its
// base address, and no test posts a submission.
namespace SybeTix.Services
{
    internal static class SybeTixWebAPI
    {
        internal const string ApiUrl = "http://localhost.invalid/";
    }
}
