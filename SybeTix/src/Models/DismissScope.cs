namespace SybeTix.Models;

/// <summary>What an announcement card's dismissal applies to.</summary>
public enum DismissScope
{
    /// <summary>In memory only; the card shows again next launch.</summary>
    Session,
    /// <summary>Remembered across restarts.</summary>
    Persistent
}
