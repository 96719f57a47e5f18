using Microsoft.Win32;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Collections.Generic;
using System;
using SybeTix.Util;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// Identifies one registry value: key path, value name and view. Path and name compare case-insensitively.
/// </summary>
public readonly struct RegistryValueId : IEquatable<RegistryValueId>
{
	public string KeyPath { get; }

	public string ValueName { get; }

	public RegistryViewKind View { get; }

	public RegistryValueId(string keyPath, string valueName, RegistryViewKind view)
	{
		KeyPath = keyPath;
		ValueName = valueName;
		View = view;
	}

	public bool Equals(RegistryValueId other)
		=> View == other.View
			&& string.Equals(KeyPath, other.KeyPath, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(ValueName, other.ValueName, StringComparison.OrdinalIgnoreCase);

	public override bool Equals(object obj) => obj is RegistryValueId other && Equals(other);

	/// <summary>
	/// Lower-casing matches the case-insensitive Equals, so equal ids hash alike. KeyPath and
	/// ValueName must not be null or this throws.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(KeyPath.ToLowerInvariant(), ValueName.ToLowerInvariant(), View);

	public override string ToString() => $"{KeyPath}::{ValueName} [{View}]";
}

/// <summary>
/// One <see cref="RegistryValueId"/>'s value, rendered. Every field defaults to an empty string.
/// </summary>
public sealed class RegistryValueSnapshot
{
	/// <summary>Canonical rendering; see <see cref="RegistrySnapshotter"/> for the per-kind rules.</summary>
	public string Data { get; init; } = string.Empty;

	/// <summary>The registry kind, rendered.</summary>
	public string Kind { get; init; } = string.Empty;
}

/// <summary>
/// Reads every value below <c>HKCU\Software</c> in BOTH registry views and renders it to a canonical string, so a
/// before/after pair can be compared the same way two file versions are.
///
/// <para><c>Software\Classes</c> and <c>Software\Microsoft</c> are skipped: they hold shell and Windows state
/// rather than a program's own configuration.</para>
/// </summary>
public static class RegistrySnapshotter
{
	private const string _tag = nameof(RegistrySnapshotter);

	private const string SoftwareRoot = "Software";

	/// <summary>Top-level <c>Software</c> subkeys that are not walked.</summary>
	private static readonly HashSet<string> SkippedTopLevel =
		new(new[] { "Classes", "Microsoft" }, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The whole of <c>HKCU\Software</c> as an indexed snapshot, in BOTH registry views. Read failures are added
	/// to <paramref name="errors"/>.
	/// </summary>
	public static Dictionary<RegistryValueId, RegistryValueSnapshot> Capture(List<string> errors)
	{
		Dictionary<RegistryValueId, RegistryValueSnapshot> into = new();
		// Both views go into one dictionary; the view is part of the key, so a value present in
		// both yields two entries.
		CaptureView(RegistryView.Registry64, RegistryViewKind.View64, into, errors);
		CaptureView(RegistryView.Registry32, RegistryViewKind.View32, into, errors);
		return into;
	}

	private static void CaptureView(
		RegistryView view,
		RegistryViewKind kind,
		Dictionary<RegistryValueId, RegistryValueSnapshot> into,
		List<string> errors)
	{
		try
		{
			using RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
			using RegistryKey software = hkcu.OpenSubKey(SoftwareRoot);
			if (software is null)
			{
				errors.Add($"HKCU\\{SoftwareRoot} not present in {kind}");
				return;
			}

			foreach (string vendor in SafeSubKeyNames(software, errors))
			{
				// Only top-level skips: a nested key named Microsoft under a vendor is still
				// walked.
				if (SkippedTopLevel.Contains(vendor)) continue;
				using RegistryKey sub = SafeOpen(software, vendor, errors);
				if (sub is null) continue;
				// The path is built as text with the HKCU prefix, since the key's own Name would
				// reflect the physical hive path.
				Walk(sub, $"HKCU\\{SoftwareRoot}\\{vendor}", kind, into, errors);
			}
		}
		catch (Exception ex)
		{
			errors.Add($"{kind} walk failed: {ex.Message}");
			Logger.Instance.LogError($"[{_tag}] {kind} walk failed: {ex.Message}");
		}
	}

	private static void Walk(
		RegistryKey key,
		string keyPath,
		RegistryViewKind kind,
		Dictionary<RegistryValueId, RegistryValueSnapshot> into,
		List<string> errors)
	{
		foreach (string valueName in SafeValueNames(key, errors, keyPath))
		{
			try
			{
				RegistryValueSnapshot snap = Render(key, valueName);
				if (snap is null) continue;
				// Indexer assignment, so a repeated id in one view keeps the last rendering rather
				// than throwing.
				into[new RegistryValueId(keyPath, valueName, kind)] = snap;
			}
			catch (Exception ex)
			{
				// A value that cannot be read must not abort the walk.
				errors.Add($"{keyPath}::{valueName} [{kind}]: {ex.Message}");
			}
		}

		foreach (string child in SafeSubKeyNames(key, errors))
		{
			using RegistryKey sub = SafeOpen(key, child, errors);
			if (sub is null) continue;
			Walk(sub, keyPath + "\\" + child, kind, into, errors);
		}
	}

	/// <summary>
	/// Renders one value's data. Returns <c>null</c> when the kind could not be read or the value holds no data.
	/// </summary>
	private static RegistryValueSnapshot Render(RegistryKey key, string valueName)
	{
		RegistryValueKind kind;
		try { kind = key.GetValueKind(valueName); }
		catch { return null; }

		// DoNotExpandEnvironmentNames: a path value's unexpanded form is what the program wrote, and is the
		// stable thing to compare - expanding it would make the rendering depend on the session's environment.
		object data = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
		// A value that vanished between enumeration and read is skipped rather than recorded as
		// empty.
		if (data is null) return null;

		string rendered = kind switch
		{
			// Hex, never decoded.
			RegistryValueKind.Binary => ToHex((byte[])data),
			// Joined with a unit-separator symbol.
			RegistryValueKind.MultiString => string.Join("␟", (string[])data),
			// Integers are printed in the invariant culture.
			RegistryValueKind.DWord => Convert.ToInt64(data, System.Globalization.CultureInfo.InvariantCulture)
				.ToString(System.Globalization.CultureInfo.InvariantCulture),
			RegistryValueKind.QWord => Convert.ToInt64(data, System.Globalization.CultureInfo.InvariantCulture)
				.ToString(System.Globalization.CultureInfo.InvariantCulture),
			_ => data as string ?? Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
		};

		return new RegistryValueSnapshot { Data = rendered, Kind = kind.ToString() };
	}

	private static string ToHex(byte[] bytes)
	{
		StringBuilder sb = new StringBuilder(bytes.Length * 2);
		// Two lower-case hex digits per byte: {0x0A, 0xFF} becomes "0aff".
		foreach (byte b in bytes) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
		return sb.ToString();
	}

	private static IEnumerable<string> SafeSubKeyNames(RegistryKey key, List<string> errors)
	{
		try { return key.GetSubKeyNames(); }
		catch (Exception ex) { errors.Add($"{key.Name}: subkeys unreadable: {ex.Message}"); return System.Array.Empty<string>(); }
	}

	private static IEnumerable<string> SafeValueNames(RegistryKey key, List<string> errors, string keyPath)
	{
		try { return key.GetValueNames(); }
		catch (Exception ex) { errors.Add($"{keyPath}: values unreadable: {ex.Message}"); return System.Array.Empty<string>(); }
	}

	private static RegistryKey SafeOpen(RegistryKey parent, string name, List<string> errors)
	{
		try { return parent.OpenSubKey(name); }
		catch (Exception ex) { errors.Add($"{parent.Name}\\{name}: {ex.Message}"); return null; }
	}

	/// <summary>
	/// Collapses candidates that name the same value in both registry views into one, tagged
	/// <see cref="RegistryViewKind.Both"/>.
	/// <para>Only when the observations match at every boundary; a value that differs between the two views
	/// stays as two entries.</para>
	/// </summary>
	public static List<ConfigCandidate> Deduplicate(IEnumerable<ConfigCandidate> registryCandidates)
	{
		IEnumerable<IGrouping<(string Path, string Value), ConfigCandidate>> groups = registryCandidates
			.GroupBy(c => (c.Path.ToLowerInvariant(), (c.ValueName ?? string.Empty).ToLowerInvariant()));

		List<ConfigCandidate> result = new();
		foreach (IGrouping<(string Path, string Value), ConfigCandidate> group in groups)
		{
			ConfigCandidate v64 = group.FirstOrDefault(c => c.View == RegistryViewKind.View64);
			ConfigCandidate v32 = group.FirstOrDefault(c => c.View == RegistryViewKind.View32);

			// Groups without both views, including those holding a Both entry already, pass
			// through unchanged.
			if (v64 is null || v32 is null) { result.AddRange(group); continue; }

			if (!SameAtEveryBoundary(v64, v32))
			{
				Logger.Instance.Log($"[{_tag}] {v64.Path}::{v64.ValueName} differs between views, keeping both");
				result.Add(v64);
				result.Add(v32);
				continue;
			}

			ConfigCandidate merged = new ConfigCandidate
			{
				Kind = ConfigCandidateKind.RegistryValue,
				Path = v64.Path,
				ValueName = v64.ValueName,
				View = RegistryViewKind.Both,
			};
			// Only the 64-bit observations are kept; they equal the 32-bit ones by the check
			// above.
			merged.Observations.AddRange(v64.Observations);
			result.Add(merged);
		}
		return result;
	}

	private static bool SameAtEveryBoundary(ConfigCandidate a, ConfigCandidate b)
	{
		// Observations are compared position by position, so both lists must be in the same
		// boundary order.
		if (a.Observations.Count != b.Observations.Count) return false;
		for (int i = 0; i < a.Observations.Count; i++)
		{
			if (!string.Equals(a.Observations[i].ComparisonKey, b.Observations[i].ComparisonKey, StringComparison.Ordinal))
				return false;
		}
		return true;
	}
}
