using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SybeTix.Services.CloudSaves;
using SybeTix.Util;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// Picks a single answer out of candidates that have already verified equally: when exactly one of them lies
/// outside an Xbox synced save container, that one wins.
/// </summary>
public static class VerifiedTiebreakRule
{
	/// <summary>Whether a file candidate lies in a Store package's synced save container
	/// (<c>...\AppData\Local\Packages\&lt;pkg&gt;\SystemAppData\xgs</c> or <c>wgs</c>).</summary>
	public static bool IsXboxSyncedContainer(ConfigCandidate candidate)
	{
		// The PATH shape, since the candidate carries no package name.
		if (candidate.Kind != ConfigCandidateKind.File) return false;
		string[] segments = candidate.Path.Split(
			new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar },
			StringSplitOptions.RemoveEmptyEntries);
		// Needs two segments before Packages and four after it, the package name at i+1 and xgs or
		// wgs at i+3; shorter paths never match.
		for (int i = 2; i + 4 < segments.Length; i++)
		{
			if (Is(segments[i - 2], "AppData") && Is(segments[i - 1], "Local") && Is(segments[i], "Packages")
				&& Is(segments[i + 2], "SystemAppData") && (Is(segments[i + 3], "xgs") || Is(segments[i + 3], "wgs")))
				return true;
		}
		return false;
	}

	private static bool Is(string segment, string expected) => string.Equals(segment, expected, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The tie-broken answer, when the rule decides one; null otherwise.
	/// </summary>
	/// <param name="verified">Candidates that verified equally. Needs at least two.</param>
	public static ConfigCandidate PreferOutsideSyncedContainer(
		IReadOnlyList<ConfigCandidate> verified)
	{
		// A single survivor is not a tie.
		if (verified.Count < 2) return null;

		// A write into the synced container can be rewritten from the cloud, so the one candidate outside it
		// is preferred.
		List<ConfigCandidate> notSynced = verified.Where(c => !IsXboxSyncedContainer(c)).ToList();
		// Zero or several candidates outside the container leave the tie unresolved.
		if (notSynced.Count != 1) return null;

		return notSynced[0];
	}
}
