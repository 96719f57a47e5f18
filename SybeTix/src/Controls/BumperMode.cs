/*
 * Selects whether the shoulder inputs are treated as bumpers or as triggers.
 */
namespace SybeTix.Controls
{
    public enum BumperMode
    {
        Bumper,
        Trigger
    }
}
