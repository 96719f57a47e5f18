/*
 * Keeps auto-repeat timing for a held navigation direction against a caller-supplied millisecond
 * clock. The first repeat comes 300 ms after Start, then one every 80 ms.
 */
namespace SybeTix.Input
{
    public sealed class NavRepeatState<TDirection> where TDirection : struct
    {
        internal const int InitialDelayMs = 300;
        internal const int RepeatDelayMs = 80;

        private long _nextFireMs;

        public TDirection? Held { get; private set; }

        public void Start(TDirection direction, long nowMs)
        {
            Held = direction;
            _nextFireMs = nowMs + InitialDelayMs;
        }

        public void Stop()
        {
            Held = null;
        }

        public bool TryTick(long nowMs, out TDirection direction)
        {
            direction = default;
            // Fires at most once per call. The next deadline counts from nowMs, so late ticks
            // don't catch up. Example: Start at 1000 fires at 1300, then at 1380.
            if (Held is not TDirection held || nowMs < _nextFireMs)
                return false;

            _nextFireMs = nowMs + RepeatDelayMs;
            direction = held;
            return true;
        }
    }
}
