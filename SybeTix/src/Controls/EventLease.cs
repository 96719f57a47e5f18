using System;
using System.Collections.Generic;

namespace SybeTix.Controls
{
    /// <summary>
    /// Pairs of subscribe/unsubscribe actions a control attaches on Loaded and releases on
    /// Unloaded. Attach and Release each run only once per cycle, so a second Loaded does not
    /// subscribe twice.
    /// </summary>
    public sealed class EventLease
    {
        private readonly List<(Action Attach, Action Release)> _pairs = new List<(Action, Action)>();
        private bool _attached;

        public EventLease Add(Action attach, Action release)
        {
            _pairs.Add((attach, release));
            return this;
        }

        public void Attach()
        {
            if (_attached) return;
            _attached = true;
            foreach (var pair in _pairs) pair.Attach();
        }

        public void Release()
        {
            if (!_attached) return;
            _attached = false;
            foreach (var pair in _pairs) pair.Release();
        }
    }
}
