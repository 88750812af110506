/*
 * Carries the optional persistence service that LoggerService.Write hands entries to.
 */
namespace ObriRix.Logger.Loggers.Database
{
    /// <summary>
    /// 日志启动参数
    /// </summary>
    public class DatabaseLoggerOptions
    {
        public ILoggerDataService LoggerDataService { get; set; }
    }
}
