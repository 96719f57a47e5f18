/*
 * Labels how an Xbox install was picked up, and remembers product ids whose start is expected
 * within two minutes. Only the started-here and re-attached origins stamp an install time; a
 * checkpoint whose start was expected is labelled started-here.
 */
namespace SybeTix.Services.StoreAccounts.Xbox;

public static class InstallOrigin
{
    public const string StartedHere = "started-here";
    public const string ReAttached = "re-attached";
    public const string Checkpoint = "checkpoint";

    public static bool StampsInstalledAt(string? origin) =>
        origin == StartedHere || origin == ReAttached;

    public static string ForCheckpoint(bool startExpected) =>
        startExpected ? StartedHere : Checkpoint;
}

public sealed class StartExpectations
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    private readonly Dictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);

    public void Expect(string productId, DateTime nowUtc) => _pending[productId] = nowUtc;

    public void Forget(string? productId)
    {
        if (!string.IsNullOrEmpty(productId))
            _pending.Remove(productId);
    }

    public bool IsExpected(string? productId, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(productId) || !_pending.TryGetValue(productId, out var at))
            return false;
        // Exactly two minutes still counts; an older entry is removed on this read and stays
        // unexpected until Expect is called again.
        if (nowUtc - at <= Window)
            return true;
        _pending.Remove(productId);
        return false;
    }
}
