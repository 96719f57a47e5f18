/*
 * Raises a static game-profile event for subscribers, passing a null GPU power whenever configId
 * is zero.
 */
using System;
#nullable enable
namespace SybeTix.Util
{
    public static class ObdaVelEvents
    {
        public static event Action<int, int, int?>? GameProfileUpdated;
        public static void NotifyGameProfileUpdated(int whId, int configId, int? powerGpu) => 
            GameProfileUpdated?.Invoke(whId, configId, configId == 0 ? null : powerGpu);
    }
}
