using System.IO;

namespace SybeTix.Models;

/// <summary>
/// A title whose management service has already accepted an install request. Its presentation works
/// without trying the store's own files, but a current installer can still be using those files.
/// </summary>
public class ProvisionalInstallItem : Game
{
    public DateTime StartedAtUtc { get; }

    public ProvisionalInstallItem(string store, string nativeId, string name, DateTime startedAtUtc)
    {
        LibrarySource = store;
        gameId = nativeId;
        Title = name;
        StartedAtUtc = startedAtUtc;
        // Provisional items start with the bundled default art, since the store has none yet.
        GridImagePath = DefaultImagePath("default_grid.jpg");
        HeroImagePath = DefaultImagePath("default_hero.jpg");
        // Intentionally the same unblurred hero default.
        BlurredHeroImagePath = DefaultImagePath("default_hero.jpg");
    }

    /// <summary>
    /// CanPlay rejects provisional items, so Play falls through to the detail view.
    /// </summary>
    public override bool IsProvisional => true;

    internal static string DefaultImagePath(string fileName) =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "Images", fileName);
}
