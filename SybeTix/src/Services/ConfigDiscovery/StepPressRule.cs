using System;

namespace SybeTix.Services.ConfigDiscovery;

/// <summary>
/// Whether a Next press counts as an attempt for the current step, or is ignored because a step close is
/// already running, because it predates the current step, or because it came too early with nothing written.
///
/// <para>
/// Pure: every input is one the caller already holds, so the judgement is unit-testable without a window or a
/// process.
/// </para>
/// </summary>
public static class StepPressRule
{
	/// <summary>How long after a step is published a press with nothing written is still ignored.</summary>
	public static readonly TimeSpan EarlyEmptyWindow = TimeSpan.FromSeconds(12);

	/// <summary>
	/// What <paramref name="busy"/> and the step's state make of one press, plus - for an ignored press -
	/// the reason naming it.
	/// </summary>
	public static StepPressVerdict Judge(
		bool busy,
		DateTime receivedUtc,
		DateTime publishedUtc,
		int step,
		int eventsInOpenStep,
		out string reason)
	{
		reason = string.Empty;
		if (busy)
		{
			// Checked before staleness so a press that lost to an open close is never reported as stale.
			reason = "a step close is already in progress";
			return StepPressVerdict.IgnoreBusy;
		}

		// Negative means the press was received before the step it would answer existed.
		double sincePublished = (receivedUtc - publishedUtc).TotalSeconds;
		if (sincePublished < 0)
		{
			reason = $"it was pressed {-sincePublished:0.0} s before the current phase was published, "
				+ "so it answered an earlier screen";
			return StepPressVerdict.IgnoreStale;
		}

		// Not busy and not stale, but nothing was written in the open step and the press came within the
		// early window.
		if (step >= 1 && eventsInOpenStep == 0 && sincePublished < EarlyEmptyWindow.TotalSeconds)
		{
			reason = $"no writes were seen and the step was published only {sincePublished:0.0} s earlier "
				+ $"(under {EarlyEmptyWindow.TotalSeconds:0} s), so it is not counted as an attempt";
			return StepPressVerdict.IgnoreEarlyEmpty;
		}

		return StepPressVerdict.Accept;
	}
}
