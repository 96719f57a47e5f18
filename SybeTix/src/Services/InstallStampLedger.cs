using System;
using System.Collections.Generic;

namespace SybeTix.Services;

/// <summary>
/// The Recent Games ordering clock's memory of when each installed title was
/// first seen. The first sighting of a key is kept; later sightings do not
/// change it.
/// </summary>
public sealed class InstallStampLedger
{
    /// <summary>
    /// Keys are compared case-insensitively, so a title seen under two casings keeps a single
    /// first-sighting stamp.
    /// </summary>
    private readonly Dictionary<string, (DateTime When, string Trigger)> _stamps =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the key's first-sighting stamp — the remembered one if there is
    /// one, otherwise <c>nowUtc</c> recorded with its <c>trigger</c> as the new
    /// first sighting. The first write wins: a repeat returns the remembered
    /// stamp unchanged. The flag tells whether this call recorded the stamp.
    /// </summary>
    public (DateTime When, string Trigger, bool IsNew) Stamp(
        string key, DateTime nowUtc, string trigger)
    {
        if (_stamps.TryGetValue(key, out var existing))
        {
            return (existing.When, existing.Trigger, false);
        }

        // Later calls for this key return these values even if they carry a different time or
        // trigger, until Forget clears it.
        _stamps[key] = (nowUtc, trigger);
        return (nowUtc, trigger, true);
    }

    /// <summary>
    /// Read-only access to a remembered stamp.
    /// </summary>
    public bool TryGet(string key, out (DateTime When, string Trigger) stamp)
        => _stamps.TryGetValue(key, out stamp);

    /// <summary>
    /// Releases a key's remembered stamp.
    /// </summary>
    public void Forget(string key) => _stamps.Remove(key);
}
