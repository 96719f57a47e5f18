using System.Globalization;
using System.Text.RegularExpressions;

namespace SybeTix.Services.StoreAccounts.Xbox
{
	/// <summary>
	/// Where an Xbox title id came from, best source first: the account's own owned
	/// games list, then the Game Pass catalog cache, then the package's own
	/// MicrosoftGame.Config on disk.
	/// </summary>
	public enum XboxTitleIdOrigin
	{
		None,
		OwnedRow,
		GamePassCatalog,
		GameConfig,
	}

	/// <summary>The resolved id and the source that produced it.</summary>
	public readonly record struct XboxTitleIdAnswer(string? TitleId, XboxTitleIdOrigin Origin)
	{
		/// <summary>True when an id was found at all.</summary>
		public bool Known => !string.IsNullOrEmpty(TitleId);
	}

	/// <summary>
	/// The one decision point for every Xbox title id this codebase consumes.
	/// </summary>
	public static class XboxTitleIdRule
	{
		/// <summary>The GDK package config file that carries the title id.</summary>
		public const string ConfigFileName = "MicrosoftGame.Config";

		/// <summary>
		/// Owned-list id beats catalog beats package config.
		/// </summary>
		public static XboxTitleIdAnswer Resolve(string? ownedTitleId, string? catalogTitleId, string? configTitleId)
		{
			// The first source that normalizes to a non-zero id wins; an unusable value falls
			// through to the next source.
			string? owned = Normalize(ownedTitleId);
			if (owned != null)
				return new XboxTitleIdAnswer(owned, XboxTitleIdOrigin.OwnedRow);
			string? catalog = Normalize(catalogTitleId);
			if (catalog != null)
				return new XboxTitleIdAnswer(catalog, XboxTitleIdOrigin.GamePassCatalog);
			string? config = Normalize(configTitleId);
			if (config != null)
				return new XboxTitleIdAnswer(config, XboxTitleIdOrigin.GameConfig);
			return new XboxTitleIdAnswer(null, XboxTitleIdOrigin.None);
		}

		/// <summary>
		/// Canonical form, or null when the value is not usable as a title id.
		/// Canonical = the id's decimal value, no leading zeros; zero is not an id.
		/// </summary>
		public static string? Normalize(string? raw)
		{
			// Null, empty and whitespace give null.
			string value = (raw ?? string.Empty).Trim();
			if (value.Length == 0)
				return null;
			// Only a leading 0x is stripped; "0x" alone is left empty and rejected below.
			bool hexMarked = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
			if (hexMarked)
				value = value[2..];
			if (value.Length == 0 || !Regex.IsMatch(value, "^[0-9a-fA-F]+$"))
				return null;
			bool hasLetter = value.Any(c => !char.IsDigit(c));
			// Eight digits is read as hex even when all digits: "00001234" becomes 4660, while
			// "1234" stays 1234.
			bool eightDigits = value.Length == 8;
			// Anything carrying a letter, or the explicit 0x mark, or eight wide, is
			// hex; every other all-digit value is read as decimal.
			if (!(hexMarked || hasLetter || eightDigits))
			{
				// Decimal values beyond ulong range, or zero, give null.
				if (!ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ulong decimalValue) || decimalValue == 0)
					return null;
				return decimalValue.ToString(CultureInfo.InvariantCulture);
			}
			// Sixteen hex digits at most fit; longer values or zero give null. "0xFF" gives "255".
			if (!ulong.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong parsed) || parsed == 0)
				return null;
			return parsed.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The <c>&lt;TitleId&gt;</c> element's value from a MicrosoftGame.Config's
		/// text. One read path for every consumer; callers Normalize.
		/// </summary>
		public static string? TitleIdFromConfig(string? xml) => Element(xml, "TitleId");

		/// <summary>
		/// The <c>&lt;StoreId&gt;</c> element as written, every zero intact; null when
		/// the value is all zeros. It is never normalized.
		/// </summary>
		public static string? StoreIdFromConfig(string? xml)
		{
			string? value = Element(xml, "StoreId");
			// "0000" gives null; "00120" is returned as written with its zeros.
			return value != null && value.Trim('0').Length > 0 ? value : null;
		}

		private static string? Element(string? xml, string name)
		{
			if (string.IsNullOrWhiteSpace(xml))
				return null;
			try
			{
				// The one-second timeout bounds matching on large or hostile config text; a
				// timeout reads as absent.
				foreach (Match match in Regex.Matches(xml,
					$@"<{name}>\s*([^<\s]+)\s*</{name}>",
					RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)))
				{
					// The first match outside a comment wins, so a commented-out element is never
					// returned.
					if (!InsideComment(xml, match.Index))
						return match.Groups[1].Value;
				}
				return null;
			}
			catch (RegexMatchTimeoutException)
			{
				return null;
			}
		}

		/// <summary>
		/// True when the match sits inside an XML comment, so a commented-out block
		/// is not read as the manifest's value.
		/// </summary>
		private static bool InsideComment(string xml, int at)
		{
			// A comment opened before the match counts only if no "-->" closes it later than that
			// opening.
			int open = xml.LastIndexOf("<!--", at, StringComparison.Ordinal);
			if (open < 0)
				return false;
			int close = xml.LastIndexOf("-->", at, StringComparison.Ordinal);
			return open > close;
		}
	}
}
