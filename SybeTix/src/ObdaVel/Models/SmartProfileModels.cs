/*
 * Defines the smart profile data shapes. One is a publish result that adds a retry flag to the
 * platform's publish response. The other is a flat profile record that carries game identity,
 * settings enums with optional text forms, device metadata and frame statistics. Its
 * JsonPropertyOrder attribute makes ProfileContent serialize after every other property.
 */
using System.Text.Json.Serialization;
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Models;
using SybeTix.Interface;
namespace ObdaVel.Models
{
    public class PublishSmartProfileResult : PublishSmartProfileResponse
    {
        public bool Retryable { get; set; }
    }

    public class SmartProfile
    {
        public ulong igdbId { get; set; }
        public string? LocalId { get; set; }
        public string? ConfigPath { get; set; }

        public long Id { get; set; }
        public string? Title { get; set; }
        public string? InGameResolution { get; set; }
        public SP_UpscalingMethod_Enum UpscaleMethod { get; set; } 
        public SP_FrameGen_Enum FrameGeneration { get; set; }
        public SP_RayTrace_Enum RayTrace { get; set; }
        public SP_GraphicsIntent_Enum GraphicsIntent { get; set; }
        public SP_PowerGPU_Enum PowerGPU { get; set; }
        public SP_PowerTarget_Enum PowerTarget { get; set; }
        /// <summary>
        /// The text form sits beside the enum as a separate property, and nothing here keeps the
        /// two in step.
        /// </summary>
        public string? PowerTargetString { get; set; }
        public SP_WindowMode_Enum WindowMode { get; set; }
        /// <summary>
        /// As with PowerTargetString, this is independent of the WindowMode enum value.
        /// </summary>
        public string? WindowModeString { get; set; }
        public SP_DeviceCompat_Enum DeviceCompat { get; set; }

        // Profile content, stored as an opaque string and serialized last
        [JsonPropertyOrder(int.MaxValue)]
        public string? ProfileContent { get; set; }

        // device metadata
        public string? DeviceName { get; set; }       // ROG Ally, Steam Deck, etc.
        public string? DeviceId { get; set; }
        /// <summary>
        /// Nullable, so an absent value can be told apart from a measured zero.
        /// </summary>
        public int? TdpUsed { get; set; }               // TDP in watts
        public double? TdpNormalized { get; set; }
        public string? MeasurementMode { get; set; }
        /// <summary>
        /// These statistics are plain doubles, unlike the nullable metadata above, so a missing
        /// value reads as 0.
        /// </summary>
        public double AvgFps { get; set; }
        public double Fps1PercentLow { get; set; }
        public double AvgFrameTimeMs { get; set; }
        public double P99FrameTimeMs { get; set; }
        public double P999FrameTimeMs { get; set; }
        public double PctFramesOver33_33ms { get; set; }
        public double PctFramesOver50ms { get; set; }
        /// <summary>
        /// Nullable, unlike the raw frame statistics, so a profile can carry them without a score.
        /// </summary>
        public double? PerformanceScore { get; set; }
        public string? DeviceCpuString { get; set; }
        public string? ClassSource { get; set; }
        public string? DeviceClass { get; set; }

        // Opaque JSON snapshot of the device the profile was measured on.
        public string? DeviceSnapshot { get; set; }

        public string? LosslessSettings { get; set; }
        public int? LosslessMissing { get; set; }
    }
}
