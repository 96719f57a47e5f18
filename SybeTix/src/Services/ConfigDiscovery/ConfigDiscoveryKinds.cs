namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>What a candidate is: a byte range of a file, or one registry value.</summary>
    public enum ConfigCandidateKind
    {
        File,
        RegistryValue
    }

    /// <summary>Which registry view a value was read in; Both once two identical views are collapsed.</summary>
    public enum RegistryViewKind
    {
        View64,
        View32,
        Both
    }

    /// <summary>Whether the anchor check could grade a candidate.</summary>
    public enum AnchorEvaluation
    {
        Unknown,
        Evaluated,
        NotApplicable
    }

    /// <summary>The verdict of a discovery run.</summary>
    public enum ConfigDiscoveryClassification
    {
        NoCandidate,
        Verified,
        Probable,
        Ambiguous
    }

    /// <summary>How one wizard step ended; stored by name in the step rows.</summary>
    public enum ConfigDiscoveryStepOutcome
    {
        Ok,
        NoChangeDetected,
        ChangeInjected,
        PostExit
    }

    /// <summary>What <see cref="StepPressRule"/> makes of a step press.</summary>
    public enum StepPressVerdict
    {
        Accept,
        Closed,
        IgnoreBusy,
        IgnoreStale,
        IgnoreEarlyEmpty
    }

    /// <summary>The server's answer to a submitted finding (<see cref="WizardReportRules.OutcomeOf"/>).</summary>
    public enum SubmissionOutcome
    {
        Accepted,
        Rejected,
        Superseded,
        NotDelivered
    }
}
