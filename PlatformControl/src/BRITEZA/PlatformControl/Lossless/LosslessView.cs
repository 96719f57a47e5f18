/*
 * Plain mutable data classes with no logic of their own: a top-level descriptor that holds lists
 * of groups, rows and visibility entries, plus the small types a row is built from. Required
 * strings and lists start as "" or an empty list rather than null. Optional fields stay null until
 * set, including a row's Options, SpecialValues and VisibleWhen lists.
 */
namespace BRITEZA.PlatformControl.Lossless;

/// <summary>The descriptor the widget renders: schema rows with labels, values and the scope's state.</summary>
public sealed class LosslessView
{
    public int SchemaVersion { get; set; }
    public string Availability { get; set; } = "";
    public string? AvailabilityLabel { get; set; }
    public bool Active { get; set; }
    public string? Summary { get; set; }
    public string Scope { get; set; } = "";
    public string ScopeKey { get; set; } = "";
    public bool Inherited { get; set; }
    public bool Enabled { get; set; }
    public string? EnabledRecommended { get; set; }
    /// <summary>
    /// EnabledWhen uses the same entry type as a row's VisibleWhen, but it starts as an empty list
    /// where VisibleWhen starts as null.
    /// </summary>
    public List<LosslessViewVisibility> EnabledWhen { get; set; } = new();
    public List<LosslessViewGroup> Groups { get; set; } = new();
    public List<LosslessViewRow> Rows { get; set; } = new();
}

public sealed class LosslessViewGroup
{
    public string Id { get; set; } = "";
    public string? Label { get; set; }
    public int Order { get; set; }
}

public sealed class LosslessViewRow
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "";
    public int Order { get; set; }
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Help { get; set; }
    public List<LosslessViewOption>? Options { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public string? Unit { get; set; }
    public List<LosslessViewSpecialValue>? SpecialValues { get; set; }
    /// <summary>
    /// Value, Applied and Recommended are all strings whatever the row's Kind, so numeric rows
    /// carry their numbers as text here beside the double Min, Max and Step.
    /// </summary>
    public string Value { get; set; } = "";
    public string? Applied { get; set; }
    public string? Recommended { get; set; }
    public bool Shareable { get; set; }
    public List<LosslessViewVisibility>? VisibleWhen { get; set; }
}

public sealed class LosslessViewOption
{
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
}

public sealed class LosslessViewSpecialValue
{
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
}

public sealed class LosslessViewVisibility
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Values is a list, so one entry can name several values for its Id.
    /// </summary>
    public List<string> Values { get; set; } = new();
}
