using System;

namespace SybeTix.Controls
{
    /// <summary>
    /// The Id of the BumperButton a BumperPillNavigation moved to.
    /// </summary>
    public class TabChangedEventArgs : EventArgs
    {
        public TabChangedEventArgs(string tabId) => TabId = tabId;

        public string TabId { get; }
    }
}
