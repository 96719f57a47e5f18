namespace BRITEZA.PlatformControl.Interface;

/// <summary>
/// The step a config wizard shows, as published in the runtime layer for the widget's hint bar.
/// </summary>
public interface IConfigWizardWidget
{
    string Phase { get; set; }
    int Step { get; set; }
    int TotalSteps { get; set; }
    string PrevOutcome { get; set; }
    int Retries { get; set; }
    int Shareable { get; set; }
}
