/*
 * Declares three press decision outcomes.
 */
namespace SybeTix.Devices
{
    internal enum AtlasPressDecision
    {
        NotAPress,
        Fire,
        Repeat
    }
}
