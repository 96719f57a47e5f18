/*
 * Asks a remote prediction service what to do about power draw. It takes the caller's frame-rate
 * and hardware readings, derives frame-rate, frame-time and normalized TDP ratios, and replaces
 * any non-finite ratio with a fixed fallback. It then posts the ratios and the raw readings as
 * JSON and returns the reply's action string. A perceived rate above 400 returns "mantener"
 * without any request, and HTTP failures return "nointernet".
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Performance;

namespace BRITEZA.PlatformControl.AutoPilot
{
    public static class AutopilotClient
    {
        /// <summary>
        /// A single HttpClient is shared by every call instead of being created for each
        /// prediction.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();
        private static readonly string _apiUrl = "https://api.autopilot-service.example/autopilot/predict_action";

        // Buffers to store FPS values.
        static List<double> fpsBuffer = new List<double>();
        static List<double> perceivedFpsBuffer = new List<double>();
        static List<double> frametimeBuffer = new List<double>();

        static double? lastFpsRatio = null;
        static double? lastTdpNorm = null;

        static double epsilon = 0.001;

        public static bool gameCantReachFPS = false;

        private class TDPResponse
        {
            public string status { get; set; }
            public double tdp { get; set; }
        }

        private class ActionResponse
        {
            public string status { get; set; }
            public string action { get; set; }
        }

        public static async Task<string> GetAITDPAsync(int target_fps, double frametime_ms, double fps, double perceived_fps, int gpu_usage, int gpu_clock, int gpu_temp, double cpu_usage, double cpu_clock, double cpu_temp, int res_width, int res_height, int refresh_rate, double TDP_MIN, double TDP_MAX)
        {
            if (perceived_fps > 400)
                return "mantener"; // dont preemptively predict anything

            var currentTDP = PerformanceManager.currentTDP;
            // Compute metrics before calling the API.
            double fps_ratio = perceived_fps / target_fps; // below 1 if fps < target

            // Quadratic penalty centered at the target fps
            double fps_penalty = System.Math.Pow(1 - fps_ratio, 2);

            // Worked example: target 60 fps gives a 16.67 ms frame target, so a 22 ms frame time
            // gives a frametime_ratio of about 1.32. Perceived 45 fps gives an fps_ratio of 0.75
            // and an fps_penalty of 0.0625.
            double frame_time_target = 1000.0 / target_fps;
            // frame_time_ratio = current frame time / target frame time
            double frametime_ratio = frametime_ms / frame_time_target;

            // Maps currentTDP onto 0..1 within the caller's range, so 15 in a range of 5..25 gives
            // 0.5. Values outside the range land outside 0..1. If TDP_MIN equals TDP_MAX the
            // result is non-finite and becomes 0.001 below.
            double tdp_normalizado = (currentTDP - TDP_MIN) / (TDP_MAX - TDP_MIN);

            // Guard against divisions by zero
            if (double.IsNaN(fps_ratio) || double.IsInfinity(fps_ratio))
            {
                // A target_fps of 0 makes the ratio and the frame target infinite, or NaN when
                // perceived_fps is also 0. System.Text.Json refuses NaN and Infinity by default,
                // so each metric must be finite before it is serialized.
                PlatformLog.Log("AutopilotClient - GetAITDPAsync - fps_ratio Infinity");
                fps_ratio = 0;
            }
            if (double.IsNaN(fps_penalty) || double.IsInfinity(fps_penalty))
            {
                PlatformLog.Log("AutopilotClient - GetAITDPAsync - fps_penalty Infinity");
                fps_penalty = 0;
            }
            if (double.IsNaN(frametime_ratio) || double.IsInfinity(frametime_ratio))
            {
                PlatformLog.Log("AutopilotClient - GetAITDPAsync - frametime_ratio Infinity");
                // The frame-time ratio and the normalized TDP fall back to 0.001, while the other
                // metrics fall back to 0.
                frametime_ratio = 0.001;
            }
            if (double.IsNaN(tdp_normalizado) || double.IsInfinity(tdp_normalizado))
            {
                PlatformLog.Log("AutopilotClient - GetAITDPAsync - tdp_normalizado Infinity");
                tdp_normalizado = 0.001;
            }
            if (double.IsNaN(frame_time_target) || double.IsInfinity(frame_time_target))
            {
                PlatformLog.Log("AutopilotClient - GetAITDPAsync - frame_time_target Infinity");
                // This check runs after frametime_ratio was already derived from
                // frame_time_target. With a target of 0, that ratio became frametime_ms divided by
                // Infinity, which is 0 and passed its own check.
                frame_time_target = 0;
            }

            // No naming policy is set, so the anonymous property names become the JSON keys
            // exactly as written.
            var payload = new
            {
                target_fps,
                fps,
                perceived_fps,
                frame_time_target,
                frametime_ms,
                fps_ratio,
                frametime_ratio,
                tdp_normalizado,
                gpu_usage,
                gpu_clock,
                gpu_temp,
                cpu_usage,
                cpu_clock,
                cpu_temp,
                res_width,
                res_height,
                refresh_rate
            };

            string jsonPayload = JsonSerializer.Serialize(payload);
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            PlatformLog.Log($"AutopilotClient data: {jsonPayload}");

            try
            {
                HttpResponseMessage response = await _client.PostAsync(_apiUrl, content);
                // A non-success status code throws HttpRequestException here and ends in the
                // "nointernet" return.
                response.EnsureSuccessStatusCode();

                string jsonResponse = await response.Content.ReadAsStringAsync();
                // Property matching is case-sensitive by default, so the reply must use the
                // lowercase keys "status" and "action". Only action is returned.
                var result = JsonSerializer.Deserialize<ActionResponse>(jsonResponse);

                return result.action;
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException is caught. Timeouts, malformed JSON and other
                // exceptions propagate to the caller.
                PlatformLog.LogError($"Autopilot Request: {e.Message}");
                return "nointernet";
            }
        }

    }
}
