using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.Downloads.Epic
{
    /// <summary>
    /// Durable record of an in-progress differential commit, so a torn state can be rolled
    /// back when the app next starts. It sits next to the install's manifest cache and is
    /// deleted only once the install record and manifest cache are both in place — which is
    /// why its presence at startup is the sign of a commit cut short.
    /// </summary>
    /// <param name="FormatVersion">Bumped on an incompatible layout change; a journal from an unknown version is a doomed commit.</param>
    /// <param name="AppName">The install the commit belongs to.</param>
    /// <param name="FromBuild">The installed version being replaced.</param>
    /// <param name="ToBuild">The version the commit is delivering.</param>
    /// <param name="NewManifestHash">The hash the new manifest caches under; named now so a retried update keeps hitting it.</param>
    /// <param name="Started">When the commit began, for the startup diagnostics.</param>
    /// <param name="Place">Keys already installed into the install directory. Removing each makes the step idempotent.</param>
    /// <param name="Remove">Keys the new manifest no longer lists, deleted last so an interrupted commit still holds every key either manifest names.</param>
    /// <param name="Record">The install record the commit intends to leave behind — the updated one when it renames the EXE.</param>
    public sealed record EpicCommitJournal(
        int FormatVersion,
        string AppName,
        string FromBuild,
        string ToBuild,
        string NewManifestHash,
        DateTimeOffset Started,
        IReadOnlyList<string> Place,
        IReadOnlyList<string> Remove,
        EpicInstallRecord Record);
}
