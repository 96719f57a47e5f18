using System.Collections.Generic;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The keys of the lines an update contributes to a game's text, kept in one list
/// so every reader uses the same names.
/// </summary>
public static class EpicUpdateMessages
{
    /// <summary>The fixed sentence that opens the line.</summary>
    public const string Label = "epic_update_available";

    /// <summary>Names the builds.</summary>
    public const string Value = "epic_update_builds";

    /// <summary>Added only for an Epic launcher install.</summary>
    public const string ThroughLauncher = "epic_update_through_launcher";

    /// <summary>
    /// Button, Waiting and Ready are not returned by KeysFor, so they are not lines an update
    /// writes. Changing any value renames that key for every reader at once.
    /// </summary>
    public const string Button = "epic_update_button";

    public const string Waiting = "epic_update_waiting";

    public const string Ready = "epic_update_ready";

    /// <summary>
    /// The keys of the lines an update writes: the two always, plus the third for an
    /// Epic launcher install.
    /// </summary>
    public static IReadOnlyList<string> KeysFor(EpicUpdateInfo info) =>
        info.ByLauncher ? [Label, Value, ThroughLauncher] : [Label, Value];
}
