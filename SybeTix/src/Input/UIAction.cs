/*
 * Logical controller actions; zones match ContextualAction entries against these values to pick
 * callbacks.
 */
using SDL2;
using static SDL2.SDL;
using StringBuilder = System.Text.StringBuilder;


namespace SybeTix.Input
{
    public enum UIAction
    {
        None,
        NavigateUp,
        NavigateDown,
        NavigateLeft,
        NavigateRight,
        A, B, X, Y,
        Back, Guide, Start,
        LeftStick, RightStick,
        LeftBumper, RightBumper
    }


}
