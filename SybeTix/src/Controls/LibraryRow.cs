/*
 * Immutable holder for the tiles shown together in one library row.
 */
namespace SybeTix.Controls;

public sealed class LibraryRow
{
    public LibraryRow(IReadOnlyList<LibraryTileItem> items) { Items = items; }

    public IReadOnlyList<LibraryTileItem> Items { get; }
}
