/*
 * Describes the Lossless Scaling settings form as data. A fixed document, built once, lists three
 * groups and seven rows, and each row names the LosslessScalingSettings property it edits, its
 * kind and its resource keys. A row may also carry options, a numeric range, special values and a
 * condition on another row's value. Rows point at groups by GroupId and at other rows by Id in
 * VisibleWhen, so these strings must agree.
 */
using BRITEZA.PlatformControl.Models;

namespace BRITEZA.PlatformControl.Lossless;

/// <summary>
/// In the shipped rows, Choice rows carry Options, Number rows carry Min, Max and Step, and the
/// Toggle row carries neither.
/// </summary>
public enum LosslessSchemaRowKind { Choice, Number, Toggle }

/// <summary>
/// What the Lossless form offers, in the library's terms: groups, and rows bound by Field to a
/// <see cref="LosslessScalingSettings"/> property, with resource keys for every text.
/// </summary>
public sealed class LosslessSchemaDocument
{
    public int Version { get; init; }
    public List<LosslessSchemaGroup> Groups { get; init; } = new();
    public List<LosslessSchemaRow> Rows { get; init; } = new();

    /// <summary>The schema this library build ships (version 1).</summary>
    public static LosslessSchemaDocument Current { get; } = Build();

    private static LosslessSchemaDocument Build()
    {
        // Turns every name of enum T into an option whose value is the name itself and whose label
        // key is ls.opt.<enum type name>.<name>, so renaming an enum member changes both the
        // stored value and the resource key.
        static List<LosslessSchemaOption> Options<T>() where T : struct, Enum
            => Enum.GetNames<T>().Select(n => new LosslessSchemaOption(n, $"ls.opt.{typeof(T).Name}.{n}")).ToList();
        // Wraps one condition, the id of the row it depends on and the values it names, in a list,
        // as VisibleWhen expects.
        static List<LosslessSchemaVisibility> When(string rowId, params string[] values)
            => new() { new LosslessSchemaVisibility(rowId, values) };

        // Field uses nameof, so it follows a property rename, but row ids are plain strings, and
        // the chain from frameGeneration to lsfg3Mode and then to lsfg3Multiplier and
        // lsfg3TargetFps depends on them matching. hdrSupport is the only row marked not
        // shareable.
        return new LosslessSchemaDocument
        {
            Version = 1,
            Groups =
            {
                new LosslessSchemaGroup("scaling", "ls.group.scaling", 0),
                new LosslessSchemaGroup("framegen", "ls.group.framegen", 1),
                new LosslessSchemaGroup("display", "ls.group.display", 2),
            },
            Rows =
            {
                new LosslessSchemaRow { Id = "scalingType", GroupId = "scaling", Order = 0, Field = nameof(LosslessScalingSettings.ScalingType), Kind = LosslessSchemaRowKind.Choice,
                    LabelResourceKey = "ls.row.scalingType", HelpResourceKey = "ls.help.scalingType", Options = Options<LosslessScalingTypeValue>(), Shareable = true },
                new LosslessSchemaRow { Id = "frameGeneration", GroupId = "framegen", Order = 0, Field = nameof(LosslessScalingSettings.FrameGeneration), Kind = LosslessSchemaRowKind.Choice,
                    LabelResourceKey = "ls.row.frameGeneration", HelpResourceKey = "ls.help.frameGeneration", Options = Options<LosslessFrameGeneration>(), Shareable = true },
                new LosslessSchemaRow { Id = "lsfg2Mode", GroupId = "framegen", Order = 1, Field = nameof(LosslessScalingSettings.LSFG2Mode), Kind = LosslessSchemaRowKind.Choice,
                    LabelResourceKey = "ls.row.lsfg2Mode", Options = Options<LosslessLSFG2Mode>(), Shareable = true, VisibleWhen = When("frameGeneration", "LSFG1", "LSFG2") },
                new LosslessSchemaRow { Id = "lsfg3Mode", GroupId = "framegen", Order = 2, Field = nameof(LosslessScalingSettings.LSFG3Mode), Kind = LosslessSchemaRowKind.Choice,
                    LabelResourceKey = "ls.row.lsfg3Mode", Options = Options<LosslessLSFG3Mode>(), Shareable = true, VisibleWhen = When("frameGeneration", "LSFG3") },
                new LosslessSchemaRow { Id = "lsfg3Multiplier", GroupId = "framegen", Order = 3, Field = nameof(LosslessScalingSettings.LSFG3Multiplier), Kind = LosslessSchemaRowKind.Number,
                    LabelResourceKey = "ls.row.lsfg3Multiplier", UnitResourceKey = "ls.unit.multiplier", Min = 2, Max = 20, Step = 1, Shareable = true, VisibleWhen = When("lsfg3Mode", "Fixed") },
                new LosslessSchemaRow { Id = "lsfg3TargetFps", GroupId = "framegen", Order = 4, Field = nameof(LosslessScalingSettings.LSFG3TargetFPS), Kind = LosslessSchemaRowKind.Number,
                    LabelResourceKey = "ls.row.lsfg3TargetFps", UnitResourceKey = "ls.unit.fps", Min = 0, Max = 360, Step = 1, Shareable = true, VisibleWhen = When("lsfg3Mode", "Adaptive"),
                    SpecialValues = new() { new LosslessSchemaSpecialValue("0", "ls.special.targetFpsRefresh") } },
                new LosslessSchemaRow { Id = "hdrSupport", GroupId = "display", Order = 0, Field = nameof(LosslessScalingSettings.HdrSupport), Kind = LosslessSchemaRowKind.Toggle,
                    LabelResourceKey = "ls.row.hdrSupport", Shareable = false },
            },
        };
    }
}

/// <summary>
/// Order sets a group's place; the shipped groups use 0, 1 and 2.
/// </summary>
public sealed record LosslessSchemaGroup(string Id, string LabelResourceKey, int Order);

public sealed record LosslessSchemaOption(string Value, string LabelResourceKey);

/// <summary>
/// A value given its own text, e.g. "0" on lsfg3TargetFps, which sits at that row's Min of 0 and is
/// labelled ls.special.targetFpsRefresh.
/// </summary>
public sealed record LosslessSchemaSpecialValue(string Value, string ResourceKey);

/// <summary>
/// Values holds strings to match option values, which are enum names.
/// </summary>
public sealed record LosslessSchemaVisibility(string RowId, IReadOnlyList<string> Values);

public sealed class LosslessSchemaRow
{
    public string Id { get; init; } = "";
    public string GroupId { get; init; } = "";
    public int Order { get; init; }
    public string Field { get; init; } = "";
    public LosslessSchemaRowKind Kind { get; init; }
    public string LabelResourceKey { get; init; } = "";
    public string? HelpResourceKey { get; init; }
    public string? UnitResourceKey { get; init; }
    public List<LosslessSchemaOption>? Options { get; init; }
    /// <summary>
    /// Among the shipped rows these are set only on Number rows, e.g. 2 to 20 in steps of 1 for
    /// lsfg3Multiplier; they stay null elsewhere.
    /// </summary>
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    public List<LosslessSchemaSpecialValue>? SpecialValues { get; init; }
    public bool Shareable { get; init; }
    public List<LosslessSchemaVisibility>? VisibleWhen { get; init; }
}
