/*
 * Logging abstraction that takes an NLog level; the compiler fills in the caller's member name,
 * source file path and source position.
 */
using NLog;
using System.Runtime.CompilerServices;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public interface ILogger
    {
        void Log(string message, LogLevel level, [CallerMemberName]string name = "", [CallerFilePath]string path = "", [CallerLineNumber]int line = 0);
    }
}
