using System;
using System.Collections.Generic;
using System.Windows;
using SybeTix.Deki;
using SybeTix.Interface;

namespace SybeTix.Controls.Onboarding
{
    /// <summary>
    /// One step of the first-run tutorial hosted by OnboardingHost. DecisionNumber 0 is the welcome
    /// page (no progress bar); 1..N are the decision steps.
    /// </summary>
    public interface IOnboardingPage : INavigationZone
    {
        int DecisionNumber { get; }
        IReadOnlyList<DekiClip> DekiClips { get; }
        /// <summary>Where the host's Deki player draws this page's clips, in the host canvas's coordinates.</summary>
        Rect DekiZone { get; }
        event Action RequestNext;
        event Action RequestBack;
    }
}
