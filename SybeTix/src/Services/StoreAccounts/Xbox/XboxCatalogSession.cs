using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// One scan page's counts from a <see cref="XboxCatalogSession.StartVisit"/> window: how many Product IDs
/// were asked of the <c>displaycatalog</c> service, in how many batches, and how many were served
/// without asking.
/// </summary>
public readonly record struct XboxCatalogVisit(
    int Asked,
    int Served,
    int Fresh,
    int Batches,
    int Known)
{
    /// <summary>True when the visit asked the catalog for nothing and was served nothing of its own.</summary>
    public bool IsEmpty => Asked == 0 && Served == 0 && Fresh == 0 && Batches == 0;

    /// <summary>The one audit line a page journals for its visit, named after the tab that opened it.</summary>
    public string Line(string tab) =>
        $"tab '{tab}': {Asked} product(s) asked of the catalog in {Batches} batch(es); {Served} already "
        + $"answered this session, {Fresh} still fresh in their own row ({Known} known in total)";
}

/// <summary>
/// The per-visit table <see cref="XboxCatalogService"/> both reads and writes: every <c>(storeProductId)</c>
/// the catalog has answered this session, what it has to say about each one, and how many asks were
/// counted since a scan page opened its counting window.
/// </summary>
/// <remarks>
/// <para>
/// Rows the pages already hold are checked against this table before anything is sent, and every
/// catalog answer is kept for the rows that ask next.
/// </para>
/// <para>
/// <see cref="Visit"/> narrows that to a scan <i>page</i>. Every page opens its own window at
/// its own point rather than owning the process, so the window is a plain counting interval, and
/// the other tabs' asks land in it too.
/// </para>
/// </remarks>
public sealed class XboxCatalogSession
{
    /// <summary>
    /// One lock guards the answer maps and the window counters. It is separate from the service's
    /// Gate.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, XboxCatalogEntry> _answers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _shells holds the parent's first-seen answer, captured once. Each MergeChild rebuilds from
    /// this shell rather than from an earlier merge result.
    /// </summary>
    private readonly Dictionary<string, XboxCatalogEntry> _shells = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, XboxCatalogEntry>> _childAnswers =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The Product IDs the current window asked the catalog about, counted once however many lines carry them.</summary>
    public int Asked { get; private set; }

    /// <summary>Asks answered out of this session without the catalog.</summary>
    public int Served { get; private set; }

    /// <summary>Asks skipped because their row was still fresh.</summary>
    public int Fresh { get; private set; }

    /// <summary>The batches the catalog was asked in the current window.</summary>
    public int Batches { get; private set; }

    /// <summary>How many Product IDs this session holds an answer for, whatever any window counts.</summary>
    public int Known
    {
        get
        {
            lock (_gate)
                return _answers.Count;
        }
    }

    /// <summary>Count one catalog request that reached the wire.</summary>
    public void CountBatch()
    {
        lock (_gate)
            Batches++;
    }

    /// <summary>
    /// The current window's counts, without closing it: for an audit taken while the window is still open.
    /// </summary>
    public XboxCatalogVisit Visit
    {
        get
        {
            lock (_gate)
                return new(Asked, Served, Fresh, Batches, _answers.Count);
        }
    }

    /// <summary>
    /// Close the current window and give the next one a zero start.
    /// </summary>
    /// <returns>What the finished window counted, with the running <see cref="Known"/> total.</returns>
    /// <remarks>
    /// Clears the per-visit counts only; the answers are kept.
    /// </remarks>
    public XboxCatalogVisit StartVisit()
    {
        lock (_gate)
        {
            // The IsEmpty check ignores Known, so a window that only carries the running total is
            // not logged.
            var finished = new XboxCatalogVisit(Asked, Served, Fresh, Batches, _answers.Count);
            Asked = 0;
            Served = 0;
            Fresh = 0;
            Batches = 0;
            return finished;
        }
    }

    /// <summary>
    /// Sort the rows one page handed over into what still needs the catalog and what already has
    /// an answer for it, counting both into the current window.
    /// </summary>
    /// <returns>The Product IDs still to be asked for, each once, in the order the rows brought them.</returns>
    public List<string> Filter(
        IEnumerable<OwnedGame>? rows,
        DateTime nowUtc,
        Func<string, bool>? busy = null)
    {
        var wanted = new List<string>();
        if (rows is null)
            return wanted;

        lock (_gate)
        {
            foreach (var row in rows)
            {
                if (row is null || row.Provider != StoreProvider.Xbox)
                    continue;
                var id = row.StoreProductId;
                if (string.IsNullOrWhiteSpace(id))
                    continue;

                // A session answer is checked before freshness, so a remembered miss also counts
                // as Served and is never asked again.
                if (_answers.ContainsKey(id))
                {
                    Served++;
                    continue;
                }

                // A row whose catalog data is still fresh is served without a `displaycatalog` ask.
                if (!XboxCatalog.NeedsRefresh(row.CatalogFetchedAt, nowUtc))
                {
                    Fresh++;
                    continue;
                }

                // An ID already queued or in flight is not asked again.
                if (busy is not null && busy(id))
                    continue;

                // Linear de-duplication that ignores case. The order of first appearance is kept,
                // and Asked counts each ID once.
                if (!wanted.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    wanted.Add(id);
                    Asked++;
                }
            }
        }

        return wanted;
    }

    /// <summary>Fold one catalog result in: every ID the batch asked for gets an answer, found or not.</summary>
    /// <remarks>
    /// <para>
    /// An ID the catalog does not know is remembered as an empty entry rather than left out, so it is
    /// not asked again on every visit; a remembered miss costs one map lookup.
    /// </para>
    /// </remarks>
    public void Record(IEnumerable<string> asked, IEnumerable<XboxCatalogEntry>? answers)
    {
        var byId = new Dictionary<string, XboxCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        if (answers is not null)
            foreach (var answer in answers)
            {
                // An answer without a Product ID cannot be matched to an ask, so it is dropped.
                if (string.IsNullOrWhiteSpace(answer.ProductId))
                    continue;

                byId[answer.ProductId] = answer;
            }

        lock (_gate)
            foreach (var id in asked)
            {
                if (string.IsNullOrWhiteSpace(id))
                    continue;

                // Recording overwrites any earlier answer, including a merged bundle answer stored
                // under the same ID.
                _answers[id] = byId.TryGetValue(id, out var answer)
                    ? answer
                    : new XboxCatalogEntry(id, null, null, null, null, null, InstallLauncher.None,
                        null, false, null);
            }
    }

    /// <summary>
    /// Fold a child Product's <c>displaycatalog</c> answer together with the parent Product that named
    /// it. The combined answer is stored under the parent.
    /// </summary>
    public void MergeChild(string parentProductId, XboxCatalogEntry child)
    {
        if (string.IsNullOrWhiteSpace(parentProductId) || string.IsNullOrWhiteSpace(child.ProductId))
            return;

        lock (_gate)
        {
            if (!_shells.TryGetValue(parentProductId, out var shell))
            {
                // The parent's own answer becomes the shell; when there is none, a minimal shell is
                // synthesized so the child answer is still combined.
                _answers.TryGetValue(parentProductId, out shell);
                // A default struct from a failed lookup has a null ProductId. The synthesised
                // shell names the first child that arrived.
                if (string.IsNullOrEmpty(shell.ProductId))
                    shell = new XboxCatalogEntry(parentProductId, null, null, null, child.ProductId,
                            null, InstallLauncher.None, null, false, null);
                _shells[parentProductId] = shell;
            }

            if (!_childAnswers.TryGetValue(parentProductId, out var siblings))
                _childAnswers[parentProductId] = siblings =
                    new Dictionary<string, XboxCatalogEntry>(StringComparer.OrdinalIgnoreCase);

            siblings[child.ProductId] = child;
            // The parent's answer is rebuilt from the fixed shell and all children seen so far, so
            // a repeated child replaces its earlier answer.
            _answers[parentProductId] = XboxCatalog.MergeShell(shell, siblings);
        }
    }

    /// <summary>
    /// What this session knows about one product, shaped as the row its <c>PackageFamilyName</c> names.
    /// It does not itself fetch: a product the session does not know comes back null.
    /// </summary>
    /// <param name="productId">The Store Product ID to look up. Null or blank returns null.</param>
    /// <param name="packageFamilyName">Names the row. Null falls back to <paramref name="productId"/>.</param>
    /// <param name="title">Becomes <see cref="OwnedGame.Title"/>.</param>
    /// <param name="nowUtc">Propagated to <see cref="OwnedGame.CatalogFetchedAt"/>.</param>
    /// <returns>The folded row, or null when the session holds no answer for the product.</returns>
    public OwnedGame? RowFor(string? productId, string? packageFamilyName, string? title, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(productId) || !TryGet(productId, out _))
            return null;

        var seed = new OwnedGame
        {
            Provider = StoreProvider.Xbox,
            ProviderGameId = packageFamilyName ?? productId,
            StoreProductId = productId,
            Title = title
        };

        return Enrich(seed, nowUtc);
    }

    /// <summary>One catalog answer, if the session holds one: false when the ID was never asked.</summary>
    public bool TryGet(string? productId, out XboxCatalogEntry entry)
    {
        entry = default;
        if (string.IsNullOrWhiteSpace(productId))
            return false;

        lock (_gate)
            return _answers.TryGetValue(productId, out entry);
    }

    /// <summary>Return <paramref name="row"/> with the session's catalog answer folded in, without network: the page's later pass.</summary>
    public OwnedGame? Enrich(OwnedGame? row, DateTime nowUtc)
    {
        if (row is null || row.Provider != StoreProvider.Xbox)
            return row;

        if (!TryGet(row.StoreProductId, out var entry))
            return row;

        var heroUrl = row.HeroUrl ?? entry.HeroUrl;
        var posterUrl = row.PosterUrl ?? entry.PosterUrl;
        var download = row.DownloadSizeBytes ?? entry.DownloadSizeBytes;
        // Package facts prefer the catalog, because a non-null NoInstallablePackage marks a
        // package-aware answer. Artwork and download size prefer the row's own values.
        var noPackage = entry.NoInstallablePackage ?? row.NoInstallablePackage;
        var launcher = entry.NoInstallablePackage is not null ? entry.Launcher : row.Launcher;
        var stub = entry.NoInstallablePackage is not null ? entry.IsStub : row.IsStubPackage;
        var stubSize = entry.NoInstallablePackage is not null ? entry.StubInstallSizeBytes : row.StubInstallSizeBytes;

        // A stub package carries no download size of its own.
        if (stub)
            download = null;

        // Nothing this session adds, so hand the row back rather than a copy of it.
        if (posterUrl == row.PosterUrl
            && heroUrl == row.HeroUrl
            && download == row.DownloadSizeBytes
            && noPackage == row.NoInstallablePackage
            && launcher == row.Launcher
            && stub == row.IsStubPackage
            && stubSize == row.StubInstallSizeBytes
            && row.CatalogFetchedAt.HasValue)
            return row;

        // This copies field by field, so a property added to OwnedGame must be added here or it is
        // lost.
        return new OwnedGame
        {
            Provider = row.Provider,
            ProviderGameId = row.ProviderGameId,
            Title = row.Title,
            PlaytimeMinutes = row.PlaytimeMinutes,
            LastPlayed = row.LastPlayed,
            IconUrl = row.IconUrl,
            StoreProductId = row.StoreProductId,
            SupportsAchievements = row.SupportsAchievements,
            SupportsCloudSaves = row.SupportsCloudSaves,
            IgdbId = row.IgdbId,
            InstalledGameId = row.InstalledGameId,
            SyncedAt = row.SyncedAt,
            ProviderTitleId = row.ProviderTitleId,
            AchievementsFetchedAt = row.AchievementsFetchedAt,
            PlaytimeFetchedAt = row.PlaytimeFetchedAt,
            PosterUrl = posterUrl,
            HeroUrl = heroUrl,
            DownloadSizeBytes = download,
            NoInstallablePackage = noPackage,
            Launcher = launcher,
            IsStubPackage = stub,
            StubInstallSizeBytes = stubSize,
            CatalogFetchedAt = row.CatalogFetchedAt ?? nowUtc,
            IsEntitled = row.IsEntitled,
            EntitlementKind = row.EntitlementKind,
            EntitlementCheckedAt = row.EntitlementCheckedAt
        };
    }
}
