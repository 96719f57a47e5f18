/*
 * Turns successive button-state samples into press edges, reporting each index that goes from up
 * to down between polls. After Arm, the next poll reports buttons that are still held as releases
 * instead of as presses.
 */
using System.Collections.Generic;

namespace SybeTix.Input
{
    public sealed class HeldButtonGate
    {
        private readonly bool[] _previous;
        private volatile bool _armed;

        public HeldButtonGate(int buttonCount)
        {
            _previous = new bool[buttonCount];
        }

        public void Arm() => _armed = true;

        public (IReadOnlyList<int> Pressed, IReadOnlyList<int> Released) Poll(IReadOnlyList<bool> down)
        {
            var pressed = new List<int>();
            var released = new List<int>();
            // Arm is consumed by a single Poll. Because _previous is still updated, a button held
            // at that moment gives no press until it is let go and pressed again.
            bool swallowReleases = _armed;
            _armed = false;
            // Indices past either buttonCount or down.Count are ignored.
            for (int i = 0; i < _previous.Length && i < down.Count; i++)
            {
                if (swallowReleases)
                {
                    if (down[i])
                        released.Add(i);
                }
                else if (down[i] && !_previous[i])
                {
                    pressed.Add(i);
                }
                _previous[i] = down[i];
            }
            return (pressed, released);
        }
    }
}
