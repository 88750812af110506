/*
 * Declares async saving of one log entry and history deletion driven by dayOut and numberOut.
 */
namespace ObriRix.Logger.Loggers.Database
{
    /// <summary>
    /// 日志持久化服务
    /// </summary>
    public interface ILoggerDataService
    {
        Task<bool> AddLoggerAsync(LogEntity logEntity);

        Task<int> DeleteHistoryLoggerAsync(int dayOut, int numberOut);
    }
}
