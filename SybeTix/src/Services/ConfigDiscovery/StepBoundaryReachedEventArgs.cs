/*
 * Event payload with a step index and an event count, both set only at creation.
 */
using System;

namespace SybeTix.Services.ConfigDiscovery
{
    public sealed class StepBoundaryReachedEventArgs : EventArgs
    {
        public int StepIndex { get; init; }
        public int ObservedEventCount { get; init; }
    }
}
