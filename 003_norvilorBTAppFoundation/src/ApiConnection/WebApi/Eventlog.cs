using NLog;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    /// <summary>
    /// Writes a message of the web client to the application log; level is the NLog ordinal
    /// (0 Trace, 1 Debug, 2 Info, ...).
    /// </summary>
    public static class Eventlog
    {
        public static void Log(string message, int level)
        {
            Logging.Instance.Log(message, LogLevel.FromOrdinal(level));
        }
    }
}
