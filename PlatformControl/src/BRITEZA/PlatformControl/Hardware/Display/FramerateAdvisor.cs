using System;
using System.Collections.Generic;
using System.Linq;

namespace BRITEZA.PlatformControl.Hardware.Display
{
    public static class FramerateAdvisor
    {
        /// <summary>
        /// Returns a list of recommended FPS values for a given refresh rate.
        /// Includes divisors (for judder-free playback) and special framerates.
        /// </summary>
        public static List<int> RecommendTargetFramerates(int refreshRate)
        {
            // Target framerates under 30 fps are wrong.
            // Report only the refresh rate.
            if (refreshRate < 30)
            {
                // Also covers zero and negative rates, which are returned unchanged as the only
                // entry.
                return new List<int>() { refreshRate };
            }


            // Does not run if refresh rate is less than 30
            List<int> framerateList = new List<int>();

            // Divisor base framerates, no lower than 24 fps
            for (int divisor = 1; divisor <= 6; divisor++)
            {
                // Only divisors of 1 to 6 that split the refresh rate evenly and give at least 24
                // fps are kept. For 120 Hz that gives 120, 60, 40, 30 and 24; for 144 Hz it gives
                // 144, 72, 48 and 36.
                int fps = refreshRate / divisor;
                if (fps >= 24 && refreshRate % divisor == 0)
                {
                    framerateList.Add(fps);
                }
            }

            // Special framerates: 40 fps whenever the refresh rate is a multiple of 20.
            if (refreshRate % 20 == 0)
            {
                // 40 may already be present as a divisor of 120, so this check prevents a
                // duplicate.
                if (!framerateList.Contains(40))
                {
                    framerateList.Add(40);
                }
            }

            // Highest first, so callers can take index 0 as the native rate.
            return framerateList.OrderByDescending(f => f).ToList();
        }
        /// <summary>
        /// Returns the closest harmonious FPS for the current refresh rate.
        /// If the target is already exact, returns it.
        /// </summary>
        public static int ClosestMatch(int refreshRate, int targetFps)
        {
            var harmonious = RecommendTargetFramerates(refreshRate);
            if (harmonious.Contains(targetFps)) return targetFps;

            // On a tie the higher value wins, because OrderBy is stable and the list is already
            // sorted descending. For 144 Hz with a target of 60, the result is 48.
            return harmonious.OrderBy(f => Math.Abs(f - targetFps)).FirstOrDefault();
        } 
    }
}
