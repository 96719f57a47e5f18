using System;
using System.Reflection;
using System.Windows.Media;
using SybeTix.Util;

namespace SybeTix.Services
{
    /// <summary>
    /// Startup toggle for WPF's internal animation smoothing: flips the private static
    /// MediaSystem.s_animationSmoothing field in PresentationCore by reflection.
    /// </summary>
    internal static class WpfAnimationSmoothing
    {
        /// <summary>
        /// Value intended for the startup call that passes it to TrySetAnimationSmoothing.
        /// </summary>
        internal const bool Enabled = true;

        private const string Tag = "AnimationSmoothing";

        /// <summary>
        /// Set WPF animation smoothing. On success, detail holds the prior value for logging;
        /// on failure, the reason.
        /// </summary>
        public static bool TrySetAnimationSmoothing(bool enabled, out string detail)
        {
            // On success, detail holds the prior value; on failure, the reason. Callers log it
            // either way.
            bool ok = TryReflect(enabled, out detail);
            if (ok)
            {
                Logger.Instance?.Log($"[{Tag}] set smoothing={enabled} (was {detail})");
            }
            else
            {
                Logger.Instance?.LogError($"[{Tag}] disable failed: {detail} — continuing with default WPF pacing");
            }

            return ok;
        }

        private static bool TryReflect(bool enabled, out string detail)
        {
            try
            {
                // MediaSystem is internal static class in System.Windows.Media (PresentationCore).
                // Its static bool field is private, so it is reflected as non-public.
                Type msType = typeof(Brush).Assembly.GetType("System.Windows.Media.MediaSystem", throwOnError: false);

                if (msType == null)
                {
                    detail = "type System.Windows.Media.MediaSystem not found in PresentationCore";
                    return false;
                }

                FieldInfo? field = msType.GetField("s_animationSmoothing", BindingFlags.Static | BindingFlags.NonPublic);

                if (field == null)
                {
                    detail = "static field s_animationSmoothing not found on MediaSystem";
                    return false;
                }

                // The type check keeps SetValue from being attempted on a field that is not a
                // bool.
                if (field.FieldType != typeof(bool))
                {
                    detail = $"s_animationSmoothing is {field.FieldType.Name}, expected Boolean";
                    return false;
                }

                object? priorObj = field.GetValue(null);
                field.SetValue(null, enabled);
                // Reading the value back confirms the write took effect. Success is reported only
                // when it equals the requested value.
                object? readback = field.GetValue(null);

                if (!(readback is bool b && b == enabled))
                {
                    detail = $"value did not change (before={priorObj} after={readback} wanted={enabled})";
                    return false;
                }

                // On success, detail is the prior value, which the caller prints as "was ...".
                detail = $"{priorObj}";
                return true;
            }
            catch (Exception ex)
            {
                detail = $"{ex.GetType().Name}: {ex.Message}";
                return false;
            }
        }
    }
}
