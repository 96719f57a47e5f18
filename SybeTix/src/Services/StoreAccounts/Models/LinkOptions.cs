/*
 * Link options; Default is one shared instance with ForceAccountPicker false.
 */
namespace SybeTix.Services.StoreAccounts.Models
{
    public sealed class LinkOptions
    {
        public bool ForceAccountPicker { get; init; }

        public static LinkOptions Default { get; } = new();
    }
}
