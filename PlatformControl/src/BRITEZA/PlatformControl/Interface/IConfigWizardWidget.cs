namespace BRITEZA.PlatformControl.Interface
{
    /// <summary>
    /// The step context a config wizard publishes into the runtime profile (<c>configWizard</c>),
    /// so the hint bar can narrow its context per step.
    /// </summary>
    public interface IConfigWizardWidget
    {
        int Step { get; set; }
        int TotalSteps { get; set; }
        string Phase { get; set; }
        string PrevOutcome { get; set; }
        int Shareable { get; set; }
        int Retries { get; set; }
        bool Busy { get; set; }
    }
}
