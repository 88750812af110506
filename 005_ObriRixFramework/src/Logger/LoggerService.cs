/*
 * Formats each log entry as one text line, appends it to a per-day file under a Log folder
 * relative to the working directory, hands it to the optional data service and raises
 * BroadcastEvent. InitializeSample returns an ILogger bound to a minimum level and options. Every
 * one of its methods builds a LogEntity through Log and calls the private Write, so each entry
 * takes the same path: level filter, file, data service, then subscribers.
 */
using ObriRix.Logger.Loggers.Database;

namespace ObriRix.Logger
{
    /// <summary>
    /// 日志服务：每条日志写入 Log 目录下当天的文件，交给数据服务保存，再广播给订阅者
    /// </summary>
    public class LoggerService
    {
        public event EventHandler<LogEntity> BroadcastEvent;

        public ILogger InitializeSample(LogLevel logLevel, DatabaseLoggerOptions options)
        {
            return new SampleLogger(this, logLevel, options);
        }

        private void Write(LogEntity entity, DatabaseLoggerOptions options)
        {
            var line = $"[{entity.Crtime:yyyy-MM-dd HH:mm:ss.fff}][{entity.Level}][{entity.Sender}]: {entity.Context}{Environment.NewLine}";
            // Locking on the service serializes directory creation and appends, so lines from
            // loggers sharing this service don't interleave in one file.
            lock (this)
            {
                Directory.CreateDirectory("Log");
                File.AppendAllText(Path.Combine("Log", $"{entity.Crtime:yyyyMMdd}.log"), line);
            }
            // The save task is started but not awaited, and a null options or service skips it.
            options?.LoggerDataService?.AddLoggerAsync(entity);
            BroadcastEvent?.Invoke(this, entity);
        }

        private sealed class SampleLogger(LoggerService service, LogLevel logLevel, DatabaseLoggerOptions options) : ILogger
        {
            public void LogInformation(string message, string sender = "") =>
                Log(LogLevel.Information, message, 0, sender);

            public void LogDebug(string message, int eventId = 0, string sender = "") =>
                Log(LogLevel.Debug, message, eventId, sender);

            public void LogError(string message, int eventId = 0, string sender = "") =>
                Log(LogLevel.Error, message, eventId, sender);

            public void LogException(Exception exception, string message = null, int eventId = 0,
                LogLevel level = LogLevel.Error, string sender = "") =>
                Log(level, $"{message} {exception}".Trim(), eventId, sender);

            private void Log(LogLevel level, string message, int eventId, string sender)
            {
                // Levels compare by enum order, so a Debug minimum drops Detail and keeps Debug,
                // Information and Error.
                if (level < logLevel) return;
                service.Write(new LogEntity
                {
                    Sender = Path.GetFileNameWithoutExtension(sender),
                    Level = level,
                    EventId = eventId,
                    Context = message
                }, options);
            }
        }
    }
}
