using System;
using System.IO;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// Verify mode's comparison of the stored mapping with what this run found. Nothing is committed
/// from it; the result is only logged.
/// </summary>
public static class ConfigVerifyRule
{
	public static bool HasValue(string storedPath) => !string.IsNullOrWhiteSpace(storedPath);

	/// <summary>
	/// The stored path as it expands on this machine against the path this run resolved (the
	/// winner's raw path when it resolved to nothing).
	/// </summary>
	public static string Compare(string storedRaw, string storedExpanded, string resolved, string winnerPath)
	{
		var found = resolved ?? winnerPath;
		if (!HasValue(storedRaw))
			return found == null ? "nothing stored, nothing found" : "nothing stored, this run found a candidate";
		if (found == null) return "stored mapping, but this run found nothing";
		return SamePath(storedExpanded ?? storedRaw, found) ? "MATCH" : "MISMATCH";
	}

	private static bool SamePath(string a, string b)
	{
		static string Norm(string p) => p.Replace('/', '\\').TrimEnd('\\');
		return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
	}
}
