namespace SybeTix.Models;

/// <summary>
/// A single field-granular smart profile override.
/// Each public field is an independent override row: non-null = this field has a remembered
/// value; apply must MERGE only the non-null ones over the live profile — never a full-profile
/// overwrite. WHId, ProfileId, CreatedAt and UpdatedAt are the only non-field values on an instance.
/// </summary>
public class SmartProfileOverride
{
    /// <summary>
    /// WHId and ProfileId together scope the override. They are not override fields and are never
    /// merged.
    /// </summary>
    public int WHId { get; set; }
    public int ProfileId { get; set; }

    // Performance Mode (CheckoutSession.TDPMode / TDPVal / TDPNormalized).
    public string? TDPMode { get; set; }
    public int? TDPVal { get; set; }
    /// <summary>
    /// TDPMode, TDPVal and TDPNormalized are stored separately. Any subset may be non-null, and
    /// only the non-null ones apply.
    /// </summary>
    public double? TDPNormalized { get; set; }

    // Display Settings.
    public int? SelectedFPSTarget { get; set; }
    public int? SelectedFPSLimit { get; set; }
    public int? SelectedRefreshRate { get; set; }
    public string? SelectedResolution { get; set; }
    public bool? FrameLimitEqRefreshRate { get; set; }

    // fsr_frame_generation leaf (CheckoutSession.EnabledAFMF).
    public bool? EnabledAFMF { get; set; }

    // amd_rsr leaf (kept stored/restored even though the Display Settings RSR entry is parentOnly).
    public bool? EnabledRSR { get; set; }

    // fsr_upscaling leaf.
    public bool? EnabledFsrUpscaling { get; set; }

    // Image Sharpening leaf — independent switch (NOT just fsr_upscaling sub-knob).
    public bool? EnabledImageSharpening { get; set; }

    // AMD Anti-Lag leaf.
    public bool? EnabledAntiLag { get; set; }

    // AMD Boost leaf.
    public bool? EnabledBoost { get; set; }

    // Lossless Scaling (parent enabled bool + full settings blob).
    public BRITEZA.PlatformControl.Models.LosslessScalingSettings? LosslessSettings { get; set; }
    public bool? EnabledLossless { get; set; }

    /// <summary>
    /// Bookkeeping timestamps, not overrides, so they are never merged onto the profile.
    /// </summary>
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}
