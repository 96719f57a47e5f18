using System;

namespace SybeTix.Interface
{
    /// <summary>
    /// What a library row sorts on, for games and apps alike: the latest activity, then the time
    /// the item was added.
    /// </summary>
    public interface ILibraryItem
    {
        DateTime? LastActivity { get; }
        DateTime? DateAdded { get; }
    }
}
