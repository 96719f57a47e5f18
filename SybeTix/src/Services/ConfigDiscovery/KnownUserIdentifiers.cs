using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// The set of strings that identify the current user or Steam account, so a value that holds one of them can be
/// treated as per-account noise rather than an answer choice the player made. Built from the running session,
/// not from a fixed list.
/// </summary>
public static class KnownUserIdentifiers
{
	/// <summary>A SteamID64 is the 32-bit Steam account ID offset by this constant.</summary>
	private const long SteamId64Base = 76561197960265728L;

	/// <summary>
	/// The identifiers to exclude, sorted ordinally. An empty result means "discovered nothing".
	/// </summary>
	/// <param name="windowsUserName">Ignored below two characters.</param>
	/// <param name="sessionSteamId64">Only when Steam is running and exposes it.</param>
	/// <param name="steamUserDataFolders">One entry per <c>userdata\&lt;id&gt;\</c> folder name.</param>
	public static IReadOnlyList<string> Build(
		string windowsUserName,
		string sessionSteamId64,
		IEnumerable<string> steamUserDataFolders)
	{
		// Case-insensitive so a user name differing only in case is not added twice.
		HashSet<string> known = new(StringComparer.OrdinalIgnoreCase);

		string name = (windowsUserName ?? string.Empty).Trim();
		// A one-character name would match too many unrelated values to be useful as noise.
		if (name.Length >= 2) known.Add(name);

		AddSteamId64(known, sessionSteamId64);

		foreach (string folder in steamUserDataFolders ?? Enumerable.Empty<string>())
		{
			// Zero and negative folder names are skipped. For account 22, both "22" and
			// "76561197960265750" are added.
			if (long.TryParse((folder ?? string.Empty).Trim(), out long accountId) && accountId > 0)
			{
				known.Add(accountId.ToString());
				known.Add((SteamId64Base + accountId).ToString());
			}
		}

		// Sorted ordinally so the output is stable run to run regardless of hash-set order.
		return known.OrderBy(k => k, StringComparer.Ordinal).ToList();
	}

	private static void AddSteamId64(HashSet<string> known, string steamId64)
	{
		// Values at or below the base cannot be a SteamID64 and are dropped rather than producing
		// a zero or negative account ID.
		if (!long.TryParse((steamId64 ?? string.Empty).Trim(), out long id64) || id64 <= SteamId64Base) return;
		known.Add(id64.ToString());
		known.Add((id64 - SteamId64Base).ToString());
	}
}
