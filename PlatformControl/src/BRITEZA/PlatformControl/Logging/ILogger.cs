namespace BRITEZA.PlatformControl.Logging
{
    /// <summary>
    /// Where PlatformLog writes; the app hands in its own logger with PlatformLog.SetLogger.
    /// </summary>
    public interface ILogger
    {
        void Log(string msg);
        void LogDebug(string msg);
        void LogError(string msg);
    }
}
