using System;
using System.Collections.Generic;

namespace SybeTix.Controls
{
    /// <summary>
    /// The facts about the focused title that decide which library actions are offered.
    /// </summary>
    public readonly record struct LibraryFocusState(
        bool HasItem,
        bool IsOwnedNotInstalled,
        bool IsBusy,
        bool IsGamePassTab);

    /// <summary>
    /// Which actions the library offers, as pure functions of the focused title.
    /// </summary>
    public static class LibraryActions
    {
        /// <summary>
        /// Manage Groups is ALWAYS offered — for an install, a Game Pass card, an emulator and
        /// an empty slot alike. It manages the VIEW, not any one title.
        /// </summary>
        public static bool OffersManageGroups(LibraryFocusState state) => true;

        /// <summary>
        /// Kept beside OffersManageGroups as the stated reason it ignores every field of the state.
        /// </summary>
        public static string WhyManageGroupsIsAlwaysOffered =>
            "Manage Groups opens the tab management, which is about the view and not about a tile";

    }

    /// <summary>
    /// How the library's grid turns an item COUNT into rows the window can lay out, how focus
    /// moves through them, and how selection survives the grid being rebuilt.
    /// </summary>
    public static class LibraryGrid
    {
        /// <summary>How many tiles a row of <paramref name="availableWidth"/> holds, never fewer than one.</summary>
        public static int TilesPerRow(double availableWidth, double slotWidth)
        {
            // Zero or negative slot widths, NaN and non-positive widths fall back to one column
            // instead of dividing by zero or returning zero.
            if (slotWidth <= 0 || double.IsNaN(availableWidth) || availableWidth <= 0) return 1;
            // Every slot is the SAME width, so this is a plain division; the half pixel absorbs
            // a measured width that falls a fraction short of a slot boundary.
            return Math.Max(1, (int)Math.Floor((availableWidth + 0.5) / slotWidth));
        }

        /// <summary>How many rows <paramref name="count"/> items need at <paramref name="perRow"/> a row.</summary>
        public static int RowCount(int count, int perRow) =>
            count <= 0 ? 0 : (count + Math.Max(1, perRow) - 1) / Math.Max(1, perRow);

        /// <summary>The row an item sits in.</summary>
        public static int RowOf(int index, int perRow) => index / Math.Max(1, perRow);

        /// <summary>
        /// Cut a flat item list into the rows the grid displays. The last row is whatever is
        /// left over.
        /// </summary>
        public static List<List<T>> Group<T>(IReadOnlyList<T> items, int perRow)
        {
            // Clamped so a zero or negative width cannot stall the loop below.
            perRow = Math.Max(1, perRow);
            var rows = new List<List<T>>(RowCount(items.Count, perRow));
            for (int i = 0; i < items.Count; i += perRow)
            {
                // Only the last row can be short: 10 items at 4 a row yield rows of 4, 4 and 2.
                var row = new List<T>(Math.Min(perRow, items.Count - i));
                for (int j = i; j < Math.Min(items.Count, i + perRow); j++) row.Add(items[j]);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Where a keypress takes focus, and whether it should MOVE at all.
        ///
        /// Up and Down step by a row — `perRow` indices — and never wrap: Up from the first
        /// row returns false and leaves the index alone, Down clamps onto the last item. Left
        /// and Right wrap around the whole library.
        /// </summary>
        public static (bool Moved, int Index) Move(int index, int count, int perRow, LibraryMove move)
        {
            if (count <= 0) return (false, index);
            perRow = Math.Max(1, perRow);
            // An index left over from a larger list is pulled into range before moving.
            index = Math.Clamp(index, 0, count - 1);

            switch (move)
            {
                // Adding count before the modulo keeps the result non-negative: from 0 of 10, Left
                // gives 9.
                case LibraryMove.Left: return (true, (index - 1 + count) % count);
                case LibraryMove.Right: return (true, (index + 1) % count);
                // The whole first row is indices below perRow; with 4 a row, Up from 6 gives 2 and
                // from 3 stays put.
                case LibraryMove.Up: return index < perRow ? (false, index) : (true, index - perRow);
                // With 10 items and 4 a row, Down from 7 would reach 11, so it clamps to 9 and
                // still reports a move.
                case LibraryMove.Down: return (true, Math.Min(count - 1, index + perRow));
                default: return (false, index);
            }
        }

        /// <summary>
        /// Where focus should land once <paramref name="items"/> has been REBUILT.
        ///
        /// <paramref name="previous"/> is the item that was focused; <paramref name="sameGame"/>
        /// names another item for the same underlying title. The match nearest to
        /// <paramref name="previousIndex"/> wins; with no match, the previous index is clamped
        /// into the new list.
        ///
        /// -1 on an empty library.
        /// </summary>
        public static int IndexAfterRebuild<T>(
            IReadOnlyList<T> items,
            T previous,
            int previousIndex,
            Func<T, T, bool> sameGame = null) where T : class
        {
            // An empty list has no valid index, so -1 signals nothing to focus.
            if (items.Count == 0) return -1;

            if (previous is not null)
            {
                // The identical object first, then another item for the same title.
                int kept = Nearest(items, previousIndex, x => ReferenceEquals(x, previous));
                // The title match is tried only when the identical object is gone, so a surviving
                // object always wins over a sibling entry.
                if (kept < 0 && sameGame is not null)
                    kept = Nearest(items, previousIndex, x => sameGame(previous, x));
                if (kept >= 0) return kept;
            }

            // The fallback keeps focus near where it was: index 12 in a rebuilt list of 8 lands on
            // 7, and a negative index on 0.
            return Math.Clamp(previousIndex, 0, items.Count - 1);
        }

        private static int Nearest<T>(
            IReadOnlyList<T> items, int around, Func<T, bool> match)
        {
            int best = -1;
            for (int i = 0; i < items.Count; i++)
                if (match(items[i]) && (best < 0 || Math.Abs(i - around) < Math.Abs(best - around)))
                    best = i;
            return best;
        }
    }

}
