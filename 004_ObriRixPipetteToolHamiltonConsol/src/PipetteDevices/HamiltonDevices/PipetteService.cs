/*
 * Drives the 1ml pipettes on one CAN adapter. Initialize opens a single CanService and builds one
 * PipetteItem per configured ID around it, and Dispose closes that service. Commands go through
 * RunAsync, which clears the buffer, calls the given PipetteItem method for each selected pipette,
 * awaits the decoded replies and logs them. ReadPressureCurve chains RunAsync calls: one to start
 * recording on all ids, then one per 50-sample block for each pipette. Initialize must run before
 * any command.
 */
using System.Text;
using ObriRix.Contract;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices
{
    /// <summary>
    /// 1ml移液枪服务：一个CAN适配器及其总线上的移液枪。
    /// 每条指令：清缓存，各移液枪排入指令帧，解码这些ID的应答，返回 ID→应答
    /// </summary>
    public class PipetteService
    {
        private CanService _canService;
        private bool _isOpen;

        public string Name { get; set; }

        public PipetteServiceConfig Config { get; private set; }

        public IList<PipetteItem> PipetteList { get; set; }

        private ILogger Logger { get; set; }

        public Task Initialize(ICoreService coreService, PipetteServiceConfig config)
        {
            Config = config;
            Name = config.Name;
            Logger = coreService.Logger;
            _canService = new CanService(config.DeviceIndex) { Timeout = config.Timeout, Logger = Logger };
            // An open failure is only logged, and PipetteList is still built.
            ReConnection();
            PipetteList = config.IdList
                .Select(id => new PipetteItem(id, config.DeviceIndex, -1, _canService, Logger) { CanSerialNumber = config.SerialNumber })
                .ToList();
            // All the work above is synchronous, so the returned Task is already completed.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 向每把枪查询一次，无应答或超时的枪停用；适配器未打开时返回 null
        /// </summary>
        public async Task<IDictionary<uint, string>> CheckValidityAsync()
        {
            if (!_isOpen) return null;
            var result = await RunAsync(PipetteList.Select(x => x.Id).ToArray(), x => x.CheckExistsTip());
            foreach (var pipette in PipetteList)
                pipette.IsEnabled = result.TryGetValue(pipette.Id, out var reply) && reply != "Timeout";
            return result;
        }

        public void ReConnection()
        {
            var (isOpen, message) = _canService.Open();
            _isOpen = isOpen;
            if (!isOpen) Logger?.LogError(message, LogEvent.Error);
        }

        public void Dispose()
        {
            // The ?. covers a service on which Initialize never ran.
            _canService?.Close();
        }

        public Task<IDictionary<uint, string>> TipInstall(uint tipType, uint platformCode, uint[] ids) =>
            RunAsync(ids, x => x.TipInstall(tipType, platformCode));

        public Task<IDictionary<uint, string>> TipUninstall(uint platformCode, uint[] ids) =>
            RunAsync(ids, x => x.TipUninstall(platformCode));

        public Task<IDictionary<uint, string>> InitZaxis(uint[] ids) => RunAsync(ids, x => x.InitZaxis());

        public Task<IDictionary<uint, string>> InitPump(uint[] ids) => RunAsync(ids, x => x.InitPump());

        public Task<IDictionary<uint, string>> ReadZdistance(uint[] ids) => RunAsync(ids, x => x.ReadZdistance());

        public Task<IDictionary<uint, string>> MoveZaxis(uint distance, uint speedMode, uint[] ids) =>
            RunAsync(ids, x => x.MoveZaxis(distance, speedMode));

        /// <param name="fixedProbe">1 固定探针模式，作前置空气段(lb)</param>
        /// <param name="isWait">等待执行完成</param>
        public Task<IDictionary<uint, string>> SuckFluid(uint vol, uint fluidCode, uint pos, uint tankCode, uint platformCode,
            uint fixedProbe, bool isWait, uint[] ids) =>
            RunAsync(ids, x => x.SuckFluid(vol, fluidCode, pos, tankCode, platformCode, fixedProbe));

        public Task<IDictionary<uint, string>> DrainageFluid(uint vol, uint fluidCode, uint pos, uint tankCode, uint platformCode,
            uint fixedProbe, bool isWait, uint[] ids) =>
            RunAsync(ids, x => x.DrainageFluid(vol, fluidCode, pos, tankCode, platformCode, fixedProbe));

        public Task<IDictionary<uint, string>> ReadParameter(QueryParameter queryParameter, uint[] ids) =>
            RunAsync(ids, x => x.ReadParameter(queryParameter));

        /// <summary>
        /// 开启压力记录(QH，应答第二段为样本数)，再从 5000 - 样本数 起每次读取 50 个样本(QI)，每次一行
        /// </summary>
        public async Task<IDictionary<uint, string>> ReadPressureCurve(uint[] ids)
        {
            var curves = new Dictionary<uint, string>();
            // One OnPressureCurve call covers all ids; each reply is then handled pipette by
            // pipette.
            foreach (var (id, reply) in await RunAsync(ids, x => x.OnPressureCurve()))
            {
                var parts = reply.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The second space-separated token is the sample count; a reply without it, such
                // as "Timeout", is skipped and its ID is left out of the result.
                if (parts.Length < 2 || !uint.TryParse(parts[1], out var count)) continue;
                var sb = new StringBuilder();
                // Reads the last count samples before 5000: count 120 gives starts 4880, 4930 and
                // 4980, while count 0 reads nothing and stores an empty string.
                for (var start = 5000 - count; start < 5000; start += 50)
                {
                    // The lambda runs inside this RunAsync call before start advances, so it reads
                    // the current block start.
                    var data = await RunAsync(new[] { id }, x => x.ReadPressureCurve(start));
                    // A block with no reply for this ID is skipped, so the curve can have fewer
                    // lines than blocks.
                    if (data.TryGetValue(id, out var line)) sb.AppendLine(line);
                }
                curves[id] = sb.ToString();
            }
            return curves;
        }

        /// <summary>
        /// 排入所选移液枪的指令并解码应答(记入日志)；没有帧排入时(参数有误)返回各枪的提示
        /// </summary>
        private async Task<IDictionary<uint, string>> RunAsync(uint[] ids, Func<PipetteItem, string> command)
        {
            _canService.ClearBuffer();
            // Only pipettes whose ID is in ids are run, in PipetteList order; a duplicate Id in
            // PipetteList makes ToDictionary throw.
            var texts = PipetteList.Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id, command);
            // No frame queued means no command sent anything, so the commands' own texts come back
            // without waiting on the bus.
            if (_canService.SendCanFrameList.Count == 0)
                return texts;
            var result = await _canService.DecodeResultDataAsync(ids);
            // Joining KeyValuePair entries writes each one as "[id, reply]".
            Logger?.LogInformation(string.Join(",", result));
            return result;
        }
    }
}
