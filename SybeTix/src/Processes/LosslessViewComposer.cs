using System.Reflection;
using System.Text.Json;
using BRITEZA.PlatformControl.Lossless;
using BRITEZA.PlatformControl.Managers;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Localization;
using SybeTix.Util;

namespace SybeTix.Processes;

/// <summary>
/// Schema + value + localized labels + derived availability/state + the resolved scope for the
/// running game, as one <see cref="LosslessView"/>. Localization and layered resolution are host
/// concerns; the widget renders the descriptor and owns nothing but its own presentation bits.
/// </summary>
internal static class LosslessViewComposer
{
	private const string _tag = "LosslessView";

	// Checked every composition and the answer rarely changes, so the panel query is cached for a while.
	private static readonly object _hdrGate = new();

	private static bool _hdrSupported;

	private static long _hdrCheckedAt;

	/// <summary>Which block the form edits and reports against.</summary>
	internal sealed record Scope(string Name, string Key, bool IsDeviation, LosslessScalingSettings Block, bool Inherited, bool Enabled);

	/// <summary>
	/// A running AutoPilot+ game first: the form shows the effective block and is marked as a
	/// deviation, inherited when the user's deviation layer sets no block of its own. Otherwise the
	/// per-game override when per-game settings are on and a game is known (falling back to the
	/// global block), else the global block.
	/// </summary>
	public static LosslessViewComposer.Scope ResolveScope() {
		IAppSettings? global = ProfileRuntime.Global;
		string? gameId = ProfileRuntime.ActiveGameId;
		SybeTix.Models.Game? game = GameMonitor.Instance.CurrentGame;
		// AutoPilot+ wins over per-game settings: a config id above zero on the running game
		// selects the effective block, even with per-game settings off.
		if (AppStatusManager.AppStatus == AppStatusManager.GameState.Running && game != null && game.AutoPilot_Plus_ConfigId > 0) {
			LosslessScalingSettings? apDeviation = ProfileRuntime.UserDeviationLayer?.LosslessScaling;
			EffectiveSettings? e = ProfileRuntime.Effective;
			// The key carries the AutoPilot+ config id, so each config of the same game is a
			// separate scope key from the plain per-game key.
			return new LosslessViewComposer.Scope("game", $"game:{gameId}:sp{game.AutoPilot_Plus_ConfigId}",
				IsDeviation: true, Block: e?.LosslessScaling ?? new LosslessScalingSettings(), Inherited: apDeviation is null, Enabled: e?.EnabledLossless ?? false);
		}
		if (global != null && global.PerGameEnabled && !string.IsNullOrEmpty(gameId)) {
			GameOverrides? ov = ProfileRuntime.CurrentOverride;
			LosslessScalingSettings? o = ov?.LosslessScaling;
			return new LosslessViewComposer.Scope("game", $"game:{gameId}", IsDeviation: false,
				Block: o ?? global.LosslessScaling ?? new LosslessScalingSettings(), Inherited: o is null, Enabled: ov?.EnabledLossless ?? global.EnabledLossless);
		}
		// With no global settings loaded the form edits a fresh default block, disabled.
		return new LosslessViewComposer.Scope("global", "global", IsDeviation: false, Block: global?.LosslessScaling ?? new LosslessScalingSettings(), Inherited: false, Enabled: global?.EnabledLossless ?? false);
	}

	/// <summary>
	/// The schema + live value + the scope's own state. Null when the library's schema version is
	/// below 1, or when the feature is unavailable without a stated reason.
	/// </summary>
	public static LosslessView? Compose(LosslessScalingSettings? applied) {
		LosslessSchemaDocument doc = LosslessManager.GetSchema();
		// Schema >= 1 is the floor: an unreadable/absent document reads as v0, and stamping that as
		// a descriptor would hand the widget something it misreads as v1 - so it is logged and
		// nothing is emitted.
		int schemaVersion = doc.Version;
		if (schemaVersion < 1) {
			Logger.Instance.LogError($"[{_tag}] - Compose - library schema version {schemaVersion} < 1: not emitting a descriptor the widget would misread as v1");
			return null;
		}
		LosslessAvailability availability = LosslessManager.GetAvailability();
		// An unavailable feature with a stated reason still gets a descriptor, so the widget can
		// show why; without a reason there is nothing to render.
		if (!availability.IsAvailable && string.IsNullOrEmpty(availability.Reason)) return null;
		LosslessScalingState state = LosslessManager.GetState();
		bool engaged = state.IsScaling || state.IsSuspended;
		// Reason is non-empty here, since the unavailable-and-no-reason case has already returned.
		string availabilityKey = availability.IsAvailable ? "available" : availability.Reason!;
		LosslessViewComposer.Scope scope = ResolveScope();
		// Only a running AutoPilot+ scope whose user deviation sets its own block gets a profile
		// block to compare against; otherwise every row's Recommended stays null.
		LosslessScalingSettings? profileDeviation = scope.IsDeviation && (ProfileRuntime.UserDeviationLayer?.LosslessScaling is not null) ? ProfileRuntime.ProfileLayer?.LosslessScaling : null;
		// Applied values and the summary come only from a session that is scaling or suspended, so
		// a stale applied block is ignored while idle.
		LosslessScalingSettings? applications = engaged ? applied : null;
		LosslessView view = new LosslessView {
			SchemaVersion = schemaVersion,
			Availability = availabilityKey,
			AvailabilityLabel = availability.IsAvailable ? null : LosslessSessionController.ReasonText(availabilityKey),
			Active = engaged,
			Summary = Summary(applications),
			Scope = scope.Name,
			ScopeKey = scope.Key,
			Inherited = scope.Inherited,
			Enabled = scope.Enabled,
			EnabledWhen = EnabledWhen(doc.Rows),
			EnabledRecommended = EnabledRecommended(scope),
		};
		foreach (LosslessSchemaGroup g in doc.Groups) {
			view.Groups.Add(new LosslessViewGroup { Id = g.Id, Label = Loc(g.LabelResourceKey), Order = g.Order });
		}
		foreach (LosslessSchemaRow r in doc.Rows) {
			if (!Applicable(r.Field)) continue;
			string value = FieldString(scope.Block, r.Field);
			string? below = profileDeviation is null ? null : FieldString(profileDeviation, r.Field);
			view.Rows.Add(new LosslessViewRow {
				Id = r.Id, Group = r.GroupId, Order = r.Order, Kind = r.Kind.ToString().ToLowerInvariant(),
				Label = Loc(r.LabelResourceKey) ?? r.Field,
				Help = r.HelpResourceKey is null ? null : Loc(r.HelpResourceKey),
				Options = r.Options?.Select(o => new LosslessViewOption { Value = o.Value, Label = Loc(o.LabelResourceKey) ?? o.Value }).ToList(),
				Min = r.Min, Max = r.Max, Step = r.Step,
				Unit = r.UnitResourceKey is null ? null : Loc(r.UnitResourceKey),
				SpecialValues = r.SpecialValues?.Select(s => new LosslessViewSpecialValue { Value = s.Value, Label = Loc(s.ResourceKey) ?? s.Value }).ToList(),
				Value = value,
				Applied = applications is null ? null : FieldString(applications, r.Field),
				// The profile's own value while the user's deviation sets a block; null when there
				// is none or it equals this one.
				Recommended = below is not null && !string.Equals(below, value, StringComparison.Ordinal) ? below : null,
				Shareable = r.Shareable,
				VisibleWhen = r.VisibleWhen?.Select(v => new LosslessViewVisibility { Id = v.RowId, Values = [.. v.Values] }).ToList(),
			});
		}
		return view;
	}

	/// <summary>
	/// The ScalingType and FrameGeneration rows with every option but "Off": the feature counts as
	/// enabled while either row holds one of those values.
	/// </summary>
	private static List<LosslessViewVisibility> EnabledWhen(IEnumerable<LosslessSchemaRow> rows) {
		List<LosslessViewVisibility> gates = rows
			.Where(r => r.Options != null && (r.Field == "ScalingType" || r.Field == "FrameGeneration"))
			.Select(r => new LosslessViewVisibility {
				Id = r.Id,
				Values = r.Options!.Select(o => o.Value).Where(v => !string.Equals(v, "Off", StringComparison.Ordinal)).ToList(),
			})
			.ToList();
		// The gates are still returned when one row is missing, so the feature is then judged
		// enabled by the row that is left alone.
		if (gates.Count != 2) {
			Logger.Instance.LogError($"[{_tag}] - Compose - EnabledWhen found {gates.Count} of its 2 rows (ScalingType, FrameGeneration) in the schema");
		}
		return gates;
	}

	/// <summary>
	/// The enabled flag of the layers below the user's deviation (profile, then override, then
	/// global), as "true"/"false" when it differs from the deviation's own flag; null otherwise.
	/// </summary>
	private static string? EnabledRecommended(LosslessViewComposer.Scope scope) {
		if (!scope.IsDeviation) return null;
		bool? deviation = ProfileRuntime.UserDeviationLayer?.EnabledLossless;
		if (deviation is null) return null;
		// The first layer that sets a flag wins; with none set, the feature reads as disabled.
		bool below = ProfileRuntime.ProfileLayer?.EnabledLossless
			?? ProfileRuntime.CurrentOverride?.EnabledLossless
			?? ProfileRuntime.Global?.EnabledLossless
			?? false;
		// A recommendation is only offered where the deviation actually differs, e.g. deviation
		// true over a profile false yields "false".
		if (below == deviation.Value) return null;
		return below ? "true" : "false";
	}

	/// <summary>
	/// The HDR row only shows on a panel that reports HDR support; the G-Sync row is never shown.
	/// </summary>
	private static bool Applicable(string field) {
		if (field == "HdrSupport") return HdrPanel();
		if (field == "GsyncSupport") return false;
		return true;
	}

	/// <summary>
	/// The primary output's HDR panel capability, cached for 30s. Unknown reads as "has HDR" -
	/// hiding a capable panel is the worse failure than offering the row on one that lacks it.
	/// </summary>
	private static bool HdrPanel() {
		lock (_hdrGate) {
			long now = Environment.TickCount64;
			// A zero timestamp marks "never checked", so the first call always queries.
			// TickCount64 is monotonic, so a wall-clock change cannot stretch the 30000 ms window.
			if (_hdrCheckedAt != 0 && now - _hdrCheckedAt < 30_000) return _hdrSupported;
			try {
				_hdrSupported = BRITEZA.PlatformControl.Hardware.Display.HdrService.IsHdrSupported(null);
			} catch {
				// Any failure counts as HDR support and is cached for the full window like a real
				// answer.
				_hdrSupported = true;
			}
			_hdrCheckedAt = now;
			return _hdrSupported;
		}
	}

	private static readonly Dictionary<string, PropertyInfo> _props = new(StringComparer.Ordinal);

	private static string FieldString(LosslessScalingSettings block, string field) {
		PropertyInfo? prop;
		// Property lookups are cached per field name, a null included, so a schema field with no
		// matching property reads as an empty string on every pass without repeating the
		// reflection. The lock guards the shared dictionary against concurrent compositions.
		lock (_props) if (!_props.TryGetValue(field, out prop)) _props[field] = prop = typeof(LosslessScalingSettings).GetProperty(field);
		object? v = prop?.GetValue(block);
		// Invariant culture, so the string never depends on the user's locale.
		return v switch { bool b => b ? "true" : "false", Enum e => e.ToString(), IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture), _ => v?.ToString() ?? "" };
	}

	/// <summary>
	/// The widget's one-line collapsed reading, from the block that is running. Null while nothing
	/// runs, and never throws.
	/// </summary>
	private static string? Summary(LosslessScalingSettings? applied) {
		if (applied is null) return null;
		// The frame generation reading (LSFG3: target FPS or multiplier; older versions: their mode
		// label), then the scaling type's label.
		try {
			string? half = applied.FrameGeneration switch {
				LosslessFrameGeneration.LSFG3 => applied.LSFG3Mode == LosslessLSFG3Mode.Adaptive
					? (applied.LSFG3TargetFPS == 0
						? Loc("ls.special.targetFpsRefresh")
						: applied.LSFG3TargetFPS.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Loc("ls.unit.fps"))
					: applied.LSFG3Multiplier.ToString(System.Globalization.CultureInfo.InvariantCulture) + Loc("ls.unit.multiplier"),
				LosslessFrameGeneration.LSFG2 or LosslessFrameGeneration.LSFG1 => Loc($"ls.opt.{nameof(LosslessLSFG2Mode)}.{applied.LSFG2Mode}"),
				_ => null,
			};

			string? sType = applied.ScalingType != LosslessScalingTypeValue.Off ? Loc($"ls.opt.{nameof(LosslessScalingTypeValue)}.{applied.ScalingType}") : null;
			// Either part may be missing: with both, e.g. "2x · <scaling label>"; with one, that
			// part alone; with neither, null.
			return half is not null && sType is not null ? $"{half} · {sType}" : half ?? sType;
		} catch { return null; }
	}

	/// <summary>
	/// A localization key lookup. Null on a miss: the caller falls back to its fixed text rather
	/// than hiding a control over a lookup failure.
	/// </summary>
	internal static string? Loc(string key) {
		try {
			string v = LocalizationManager.GetString(key);
			// An empty lookup result counts as a miss, so callers fall back to the field name or
			// the raw option value.
			return v.Length > 0 ? v : null;
		} catch {
			return null;
		}
	}

	// ── Scope block helpers ──────────────────────────────────
	// A detached deep copy (never alias a live settings object), and value compare in the
	// library's own JSON vocabulary.

	internal static LosslessScalingSettings CloneBlock(LosslessScalingSettings? s) {
		if (s is null) return new LosslessScalingSettings();
		JsonSerializerOptions options = BRITEZA.PlatformControl.Util.ZDJson.Options;
		// The round trip through the library's JSON options yields a copy sharing no references
		// with the source; a null result still becomes a default block.
		return JsonSerializer.Deserialize<LosslessScalingSettings>(JsonSerializer.Serialize(s, options), options) ?? new LosslessScalingSettings();
	}

	/// <summary>Value equality in the library's own JSON vocabulary; null === null.</summary>
	internal static bool SameBlock(LosslessScalingSettings? a, LosslessScalingSettings? b) {
		if (ReferenceEquals(a, b)) return true;
		if (a is null || b is null) return false;
		JsonSerializerOptions options = BRITEZA.PlatformControl.Util.ZDJson.Options;
		// Equality is by serialized text, so two blocks match exactly when the library's options
		// write them identically, property order included.
		return string.Equals(
			JsonSerializer.Serialize(a, options),
			JsonSerializer.Serialize(b, options),
			StringComparison.Ordinal);
	}
}
