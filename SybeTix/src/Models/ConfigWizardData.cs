using BRITEZA.PlatformControl.Interface;

namespace SybeTix.Models;

/// <summary>
/// The context a config wizard publishes for one step, so the hint bar can narrow its standard
/// Previous + Close context per step. This is the one widget the app contributes;
/// <see cref="ConfigWizardProjector"/> maps it onto the platform's narrowing model, which never
/// learns any of these fields or values, only what to narrow to.
/// </summary>
public class ConfigWizardData : IConfigWizardWidget
{
    /// <summary>1-based number of the step being shown.</summary>
    public int Step { get; set; }

    /// <summary>Count of steps in this wizard, including the sign-in preamble where it has one.</summary>
    public int TotalSteps { get; set; }

    /// <summary>The step's identity; the value catalogue maps these, nothing else does.</summary>
    public string Phase { get; set; } = "";

    /// <summary>How the previous step ended (guide / finish), scoping which Previous gesture is true.</summary>
    public string PrevOutcome { get; set; } = "";

    /// <summary>1 when the step can publish code, 0 when its buttons are disabled, -1 on a page with no code path.</summary>
    public int Shareable { get; set; } = -1;

    /// <summary>
    /// Send attempts left before the step is over, where the wizard has a count (-1 where
    /// its failures are immediate): the retried sends, or the unblock code-backs. Gates
    /// whether the handoff/download explainer is reachable at all.
    /// </summary>
    public int Retries { get; set; }

    /// <summary>
    /// Shareable defaults to -1 ("no code path") and Retries to 0. A step that sets neither
    /// therefore reads as having no code and no attempts left.
    /// </summary>
    public bool Busy { get; set; }
}
