namespace SybeTix.Util;

/// <summary>
/// ZenPulse's Win+F12 decision, sans the process plumbing.
/// <para>
/// Both readings are null when their read threw; a thrown read reports false,
/// so the result is the same pair of booleans as the reads themselves.
/// </para>
/// </summary>
public static class PulseToggleDecision
{
    /// <summary>
    /// Null counts like false. Only a true on either value closes Game Bar: (null, false) opens
    /// Pulse, and (false, true) sends Win+G.
    /// </summary>
    public static PulseToggleAction Decide(bool? gameBarVisible, bool? inputRedirected)
    {
        return gameBarVisible != true && inputRedirected != true ? PulseToggleAction.OpenPulse : PulseToggleAction.CloseGameBar;
    }

    public static string Describe(PulseToggleAction action)
    {
        return action switch
        {
            PulseToggleAction.CloseGameBar => "-> Win+G",
            _ => "-> open Pulse",
        };
    }
}

/// <summary>What Win+F12 does: open the Pulse widget, or close Game Bar with Win+G.</summary>
public enum PulseToggleAction
{
    OpenPulse,
    CloseGameBar,
}
