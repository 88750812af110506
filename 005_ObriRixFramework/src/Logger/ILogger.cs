/*
 * Logging contract: information, debug and error messages, the last two with an optional event ID,
 * plus exception entries.
 */
using System.Runtime.CompilerServices;

namespace ObriRix.Logger
{
    /// <summary>
    /// 日志接口；sender 为调用方的源文件，由编译器填写
    /// </summary>
    public interface ILogger
    {
        void LogInformation(string message, [CallerFilePath] string sender = "");

        void LogDebug(string message, int eventId = 0, [CallerFilePath] string sender = "");

        void LogError(string message, int eventId = 0, [CallerFilePath] string sender = "");

        /// <summary>
        /// message and eventId are optional, and level sets the severity of the exception entry,
        /// defaulting to Error.
        /// </summary>
        void LogException(Exception exception, string message = null, int eventId = 0, LogLevel level = LogLevel.Error,
            [CallerFilePath] string sender = "");
    }
}
