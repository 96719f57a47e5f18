using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// Pure decisions lifted out of the wizard client so they can be pinned by tests rather than by
/// reading.
/// </summary>
public static class WizardReportRules
{
	/// <summary>Event name for a step that needs review.</summary>
	public const string NeedsReviewEvent = "zd:cfgwizard:needs_review";

	/// <summary>Event name for a deliberately placed wildcard position.</summary>
	public const string WildcardPlacedEvent = "zd:cfgwizard:wildcard";

	/// <summary>The failure code used when a path points outside the wizard's roots.</summary>
	public const string OutsideRootsCode = "outside_roots";

	/// <summary>The failure code used when the value tokenizer could not decode bytes.</summary>
	public const string TokenizerErrorCode = "tokenizer_error";

	/// <summary>Maps an HTTP status of a submitted answer to its outcome: 2xx accepted, 400 rejected,
	/// 409 superseded, anything else not delivered.</summary>
	public static SubmissionOutcome OutcomeOf(int httpStatus)
	{
		// Every 2xx counts as accepted; other 4xx codes, 5xx and any status outside HTTP ranges
		// all fall to NotDelivered.
		if (httpStatus >= 200 && httpStatus <= 299) return SubmissionOutcome.Accepted;
		if (httpStatus == 400) return SubmissionOutcome.Rejected;
		if (httpStatus == 409) return SubmissionOutcome.Superseded;
		return SubmissionOutcome.NotDelivered;
	}

	/// <summary>Whether a proposal's committed rows must be undone: only on a rejection or supersession,
	/// never for a proposal that simply had not been delivered.</summary>
	public static bool UndoesCommit(SubmissionOutcome outcome)
		=> outcome == SubmissionOutcome.Rejected || outcome == SubmissionOutcome.Superseded;

	/// <summary>Describes a proposal's flagged segments.</summary>
	/// <remarks>
	/// With no flagged segments, <c>code</c> is <c>"outside_roots"</c> and <c>detail</c> is <c>count=0</c>.
	/// Otherwise <c>code</c> is the first segment's cleaned shape class and <c>detail</c> carries the positions,
	/// shape classes and count (<c>pos=3/14,7/14 shapes=a,b count=2</c>).
	/// </remarks>
	public static void DescribeSegments(
		IReadOnlyList<(int Position, string ShapeClass)> flagged,
		int segmentCount,
		out string code,
		out string detail)
	{
		// An empty flag list is reported with the outside-roots code rather than a shape class.
		if (flagged.Count == 0) { code = OutsideRootsCode; detail = "count=0"; return; }
		code = Clean(flagged[0].ShapeClass);
		string positions = string.Join(",", flagged.Select(f => $"{f.Position}/{segmentCount}"));
		string shapes = string.Join(",", flagged.Select(f => Clean(f.ShapeClass)));
		detail = $"pos={positions} shapes={shapes} count={flagged.Count}";
	}

	/// <summary>Shape class filtered to letters and digits, capped at 16 characters and lower-cased;
	/// <c>unknown</c> when nothing is left.</summary>
	private static string Clean(string shapeClass)
	{
		// Filtered before truncation, so the cap is 16 letters or digits, not 16 raw characters.
		string s = new string((shapeClass ?? string.Empty).Where(char.IsLetterOrDigit).Take(16).ToArray());
		return s.Length == 0 ? "unknown" : s.ToLowerInvariant();
	}
}
