namespace BRITEZA.PlatformControl.Logging
{
    /// <summary>
    /// Discards all messages, so logging before SetLogger is silent rather than a null dereference.
    /// </summary>
    internal sealed class NullLogger : ILogger          // default – no listeners
    {
        public void Log(string msg) { }
        public void LogDebug(string msg) { }
        public void LogError(string msg) { }
    }

    /// <summary>
    /// Tiny static shim.  Call <c>PlatformLog.SetLogger(myLogger)</c> once you have your service up;
    /// all PlatformControl code writes to it from that point on.
    /// </summary>
    public static class PlatformLog
    {
        private static ILogger _logger = new NullLogger();

        /// <summary>
        /// Passing null restores the silent logger instead of leaving a null that would throw on
        /// the next write.
        /// </summary>
        public static void SetLogger(ILogger logger) =>
            _logger = logger ?? new NullLogger();

        public static void Log(string msg) => _logger.Log(msg);
        public static void LogDebug(string msg) => _logger.LogDebug(msg);
        public static void LogError(string msg) => _logger.LogError(msg);
    }
}
