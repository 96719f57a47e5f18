using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SybeTix.Util
{
    /// <summary>
    /// An <see cref="ObservableCollection{T}"/> that can adopt a fully-built target state with two
    /// notifications (Reset) instead of one queued event per item.
    /// <para>
    /// Why: <c>LoadGamesAsync</c> used to call <c>Clear()</c> + <c>Add()</c> in a loop on the UI
    /// thread. Each <c>Add</c> posted its notification to the still-busy pump separately, so the
    /// queue ballooned to the catalog size and every backlogged event made the grid measure-and-
    /// realize afresh. One Reset collapses that to a single batch and a single pass over the
    /// visible frame's realized cells.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <see cref="Apply"/> mutates the inherited <see cref="Collection{T}.Items"/> list directly -
    /// deliberately not virtual <c>Clear()</c>/<c>Add()</c>, which would re-enter the per-item
    /// notifications. Callers (the caches) compute the diff themselves, so adopting a partially
    /// changed set moves only the changed entries instead of tearing the whole grid down.
    /// </remarks>
    public sealed class BatchObservableCollection<T> : ObservableCollection<T>
    {
        public BatchObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>
        /// Removes the <paramref name="remove"/> items and appends the <paramref name="add"/> items.
        /// No-op (no notifications at all) when both sets are empty; otherwise
        /// raises Count, the indexer, and one Reset so WPF re-enumerates exactly once.
        /// </summary>
        public void Apply(IReadOnlyCollection<T> remove, IReadOnlyCollection<T> add)
        {
            if (remove.Count == 0 && add.Count == 0)
                return;

            // Throws if a CollectionChanged handler is changing the collection while a
            // notification is being raised.
            CheckReentrancy();
            // Items.Remove removes only the first equal element, and a missing item is silently
            // skipped.
            foreach (T item in remove) Items.Remove(item);
            foreach (T item in add) Items.Add(item);

            // The property names must match ObservableCollection's own, or bindings to Count and
            // the indexer do not refresh.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // Reset carries no item details, so listeners re-read the whole collection once.
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
}
