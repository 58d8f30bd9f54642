/*
 * Forwards log calls to the shared Logging instance, passing on the caller member, file path and
 * line the compiler fills in.
 */
using System.Runtime.CompilerServices;
using NLog;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public class Logger : ILogger
    {
        /// <inheritdoc />
        public void Log(string message, LogLevel level, [CallerMemberName] string name = "", [CallerFilePath] string path = "", [CallerLineNumber] int line = 0)
        {
            Logging.Instance.Log(message, level, name, path, line);
        }
    }
}
