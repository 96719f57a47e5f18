/*
 * Holds one profile as deserialized from JSON under System.Text.Json property names, and derives
 * display values from it for data binding. Per-device performance lives in the Performance
 * dictionary, keyed by DeviceClassResolver.Key. OwnPerformance looks up the row for the current
 * device class, and the FPS, band and deviation properties read from it. Localized text is fetched
 * from LocalizationManager with keys composed from field values. Only IsSelected raises
 * PropertyChanged; the derived properties are recomputed on every read but announce no change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Models;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Util;

namespace ObdaVel.Models
{
    /// <summary>
    /// Profile model that mirrors the server dto.
    /// </summary>
    public class SmartProfileItem : INotifyPropertyChanged, INavigableItem
    {
        /// <summary>
        /// Backing field for IsSelected, so PropertyChanged fires only when the value actually
        /// changes.
        /// </summary>
        private bool _isSelected;

        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("resolution")]
        public string Resolution { get; set; }

        [JsonPropertyName("upscaling")]
        public int Upscaling { get; set; }

        [JsonPropertyName("framegen")]
        public int FrameGen { get; set; }

        [JsonPropertyName("raytracing")]
        public int RayTracing { get; set; }

        [JsonPropertyName("resolution_badge")]
        public string ResolutionBadge { get; set; }

        [JsonPropertyName("upscaling_badge")]
        public string UpscalingBadge { get; set; }

        [JsonPropertyName("framegen_badge")]
        public string FrameGenBadge { get; set; }

        [JsonPropertyName("raytracing_badge")]
        public string RayTracingBadge { get; set; }

        [JsonPropertyName("intent")]
        public string Intent { get; set; }

        [JsonPropertyName("isrecommended")]
        public bool IsRecommended { get; set; }

        [JsonPropertyName("isactive")]
        public bool IsActive { get; set; }

        [JsonPropertyName("ismanual")]
        public bool IsManual { get; set; }

        [JsonPropertyName("user")]
        public string User { get; set; }

        [JsonPropertyName("settings_credit")]
        public string SettingsCredit { get; set; }

        [JsonPropertyName("settings_source_url")]
        public string SettingsSourceUrl { get; set; }

        public bool HasSettingsCredit => !string.IsNullOrWhiteSpace(SettingsCredit);

        [Obsolete("The server's band replaced the rating; read Performance instead.")]
        [JsonPropertyName("autopilot_rating")]
        public int AutoPilotRating { get; set; }

        [Obsolete("The server's band replaced the rating letter; read Performance instead.")]
        [JsonPropertyName("autopilot_rating_letter")]
        public string AutoPilotRatingLetter { get; set; }

        [Obsolete("Not per device class; read Performance instead.")]
        [JsonPropertyName("fps_p50")]
        public float AvgFps { get; set; }

        [Obsolete("Not per device class; read Performance instead.")]
        [JsonPropertyName("fps1percentlow_p50")]
        public float Fps1PercentLow { get; set; }

        [Obsolete("Not per device class; read Performance instead.")]
        [JsonPropertyName("reports_count")]
        public int ReportsCount { get; set; }

        [Obsolete("The server's band replaced the stability score; read Performance instead.")]
        [JsonPropertyName("stability_score")]
        public float StabilityScore { get; set; }

        [JsonPropertyName("power_label")]
        public string PowerLabel { get; set; }

        [JsonPropertyName("confidence")]
        public float Confidence { get; set; }

        [JsonPropertyName("measurement_mode")]
        public string MeasurementMode { get; set; }

        [JsonPropertyName("tdp_normalized")]
        public float TdpNormalized { get; set; }

        [JsonPropertyName("tdp_avg")]
        public float TdpAvg { get; set; }

        [JsonPropertyName("autopilot_target_fps")]
        public int AutoPilotTargetFps { get; set; }

        [JsonPropertyName("excluded_reports_count")]
        public int ExcludedReportsCount { get; set; }

        [JsonPropertyName("requires_lossless")]
        public bool RequiresLossless { get; set; }

        [JsonPropertyName("window_mode")]
        public string WindowMode { get; set; }

        [JsonPropertyName("gpu_model")]
        public string GpuModel { get; set; }

        [JsonPropertyName("class_source")]
        public string ClassSource { get; set; }

        [JsonPropertyName("power_target")]
        public string PowerTarget { get; set; }

        [JsonPropertyName("power_mode")]
        public string PowerMode { get; set; }

        [JsonPropertyName("device_class")]
        public string DeviceClass { get; set; }

        [JsonPropertyName("tdp_peak")]
        public float TdpPeak { get; set; }

        [JsonPropertyName("autopilot_target_sustained_pct")]
        public float AutoPilotTargetSustainedPct { get; set; }

        [JsonPropertyName("hdr_reports_count")]
        public int HdrReportsCount { get; set; }

        /// <summary>
        /// Class-keyed performance rows. Defaults to an empty dictionary, never null.
        /// </summary>
        [JsonPropertyName("performance")]
        public Dictionary<string, ProfilePerformance> Performance { get; set; } = new();

        /// <summary>
        /// Returns null in three cases: the resolver gives no key for the class, Performance was
        /// assigned null (which overrides the empty default), or no row exists under the key.
        /// </summary>
        public ProfilePerformance PerformanceFor(AutoPilotScoring.DeviceClass deviceClass)
        {
            var key = DeviceClassResolver.Key(deviceClass);
            if (key == null || Performance == null)
                return null;
            return Performance.TryGetValue(key, out var performance) ? performance : null;
        }

        public ProfilePerformance OwnPerformance => PerformanceFor(DeviceClassResolver.Current);
        public bool HasPerformance => OwnPerformance != null;
        /// <summary>
        /// A missing row counts as 0, and values round down, so 59.9 shows as 59.
        /// </summary>
        public double OwnAvgFps => Math.Floor(OwnPerformance?.AvgFps ?? 0);
        public double OwnFps1PercentLow => Math.Floor(OwnPerformance?.Fps1PercentLow ?? 0);

        /// <summary>
        /// Null when there is no row or no band; otherwise it is the band's enum name in lower
        /// case.
        /// </summary>
        public string BandKey => OwnPerformance?.PerfBand?.ToString().ToLowerInvariant();
        public bool HasBand => OwnPerformance?.PerfBand != null;

        /// <summary>
        /// The pattern match unwraps the nullable band, and an absent band yields an empty string
        /// rather than null.
        /// </summary>
        public string BandWord => OwnPerformance?.PerfBand is { } band ? LocBand(band) : string.Empty;

        /// <summary>
        /// One band's localized word; falls back to the enum name when no translation exists.
        /// </summary>
        public static string LocBand(PerfBand band) =>
            LocalizationManager.GetString($"applus_band_{band.ToString().ToLowerInvariant()}")
            ?? band.ToString();

        /// <summary>
        /// The match against autopilot ignores case. Any other label is shown as given, and a null
        /// label becomes an empty string.
        /// </summary>
        public string LocPowerLabel =>
            string.Equals(PowerLabel, "autopilot", StringComparison.OrdinalIgnoreCase)
                ? LocalizationManager.GetString("applus_powermode_autopilot")
                : PowerLabel ?? string.Empty;

        /// <summary>
        /// Manual profiles never show a power label, even when one is set.
        /// </summary>
        public bool HasPowerLabel =>
            !IsManual && !string.IsNullOrWhiteSpace(PowerLabel);

        /// <summary>
        /// Unlike LocPowerLabel, this comparison is exact and case-sensitive, so a PowerMode of
        /// "AutoPilot" does not show the target.
        /// </summary>
        public bool ShowAutoPilotTarget => AutoPilotTargetFps > 0 && PowerMode == "autopilot";

        public string DisplayName
        {
            get
            {
                if (IsManual)
                    return LocalizationManager.GetString("applus_list_manual_title");
                if (!string.IsNullOrEmpty(Title))
                    return Title;

                string intent = LocalizationManager.GetString($"applus_intent_{Intent}");
                return $"{Resolution} {intent}#{Id}";
            }
        }

        public string LocIntent => LocalizationManager.GetString($"applus_intent_{Intent}");

        /// <summary>
        /// The numeric codes go straight into the key, so Upscaling 2 looks up applus_upscale_2.
        /// Unlike the power target and window mode properties below, these three add no ??
        /// fallback.
        /// </summary>
        public string LocUpscale => LocalizationManager.GetString($"applus_upscale_{Upscaling}");
        public string LocFrameGen => LocalizationManager.GetString($"applus_framegen_{FrameGen}");
        public string LocRayTracing => LocalizationManager.GetString($"applus_raytracing_{RayTracing}");

        /// <summary>
        /// Only the two named modes are localized; any other value, including null, yields an empty
        /// string.
        /// </summary>
        public string LocPowerMode => PowerMode is "autopilot" or "creator"
            ? LocalizationManager.GetString($"applus_powermode_{PowerMode}")
            : string.Empty;
        public string LocPowerTarget => LocalizationManager.GetString($"applus_powertarget_{PowerTarget}")
            ?? string.Empty;
        public string LocWindowMode => LocalizationManager.GetString($"applus_windowmode_{WindowMode}")
            ?? string.Empty;

        /// <summary>
        /// True only when a performance row exists and MeasurementMode is non-empty, not "none",
        /// and differs from PowerMode, all compared ignoring case. For example, MeasurementMode
        /// "creator" with PowerMode "autopilot" gives true, while "Autopilot" with "autopilot"
        /// gives false.
        /// </summary>
        public bool MeasurementDeviates =>
            HasPerformance
            && !string.IsNullOrEmpty(MeasurementMode)
            && !string.Equals(MeasurementMode, "none", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(MeasurementMode, PowerMode, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True if any single measured detail would show: a visible target FPS, or a positive
        /// sustained percentage, average TDP or peak TDP.
        /// </summary>
        public bool HasMeasuredDetail =>
            ShowAutoPilotTarget
            || AutoPilotTargetSustainedPct > 0
            || TdpAvg > 0
            || TdpPeak > 0;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The guard keeps a repeated assignment of the same value from raising
                // PropertyChanged.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so the IsSelected setter reports
        /// "IsSelected".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Goes through the IsSelected setter, so selection made through INavigableItem also
        /// notifies bindings.
        /// </summary>
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
        }

        public void FocusItem()
        {
        }
    }
}
