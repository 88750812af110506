/*
 * Implements the logger data service contract without touching any store: adding an entry always
 * reports success, and deleting history always reports zero removed entries.
 */
using ObriRix.Logger.Loggers.Database;
using ObriRix.Logger;
using System.Threading.Tasks;

namespace ObriRix.PipetteTool.HamiltonConsole
{
    public class LoggerDataService : ILoggerDataService
    {
        // add.
        public async Task<bool> AddLoggerAsync(LogEntity logEntity)
        {
            return true;
        }

        // delete.
        public async Task<int> DeleteHistoryLoggerAsync(int dayOut, int numberOut)
        {
            return 0;
        }
    }
}
