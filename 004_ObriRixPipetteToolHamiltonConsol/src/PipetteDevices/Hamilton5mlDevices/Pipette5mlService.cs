/*
 * Drives the 5ml pipettes on one CAN adapter. Initialize creates a single CanService, opens it and
 * builds one PipetteItem per configured ID, all sharing that CanService. Every public command goes
 * through RunAsync, which clears the buffer, calls the given PipetteItem method on each selected
 * pipette and then awaits the decoded replies for the requested IDs. Initialize must be called
 * before any command, since _canService and PipetteList are set there.
 */
using ObriRix.Contract;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices
{
    /// <summary>
    /// 5ml移液枪服务：一个CAN适配器及其总线上的移液枪。
    /// 每条指令：清缓存，各移液枪排入指令帧，解码这些ID的应答，返回 ID→应答
    /// </summary>
    public class Pipette5mlService
    {
        /// <summary>
        /// Shared by every PipetteItem in PipetteList, so all pipettes on this adapter queue their
        /// frames into the same service.
        /// </summary>
        private CanService _canService;
        /// <summary>
        /// Result of the last open attempt; only CheckValidityAsync consults it, and the other
        /// commands run regardless.
        /// </summary>
        private bool _isOpen;

        public string Name { get; set; }

        public PipetteServiceConfig Config { get; private set; }

        public IList<PipetteItem> PipetteList { get; set; }

        private ILogger Logger { get; set; }

        public void Initialize(ICoreService coreService, PipetteServiceConfig config)
        {
            Config = config;
            Name = config.Name;
            Logger = coreService.Logger;
            // Timeout and Logger are handed to the CanService before Open, which runs next.
            _canService = new CanService(config.DeviceIndex) { Timeout = config.Timeout, Logger = Logger };
            // An open failure is only logged, so Initialize still completes and builds
            // PipetteList.
            ReConnection();
            PipetteList = config.IdList
                .Select(id => new PipetteItem(id, config.DeviceIndex, _canService, Logger) { CanSerialNumber = config.SerialNumber })
                .ToList();
        }

        /// <summary>
        /// 向每把枪查询一次，无应答或超时的枪停用；适配器未打开时返回 null
        /// </summary>
        public async Task<IDictionary<uint, string>> CheckValidityAsync()
        {
            if (!_isOpen) return null;
            // Queries every configured ID, not only the enabled ones.
            var result = await RunAsync(PipetteList.Select(x => x.Id).ToArray(), x => x.CheckExistsTip());
            foreach (var pipette in PipetteList)
                pipette.IsEnabled = result.TryGetValue(pipette.Id, out var reply) && reply != "Timeout";
            return result;
        }

        public void ReConnection()
        {
            var (isOpen, message) = _canService.Open();
            _isOpen = isOpen;
            // With no Logger nothing is recorded, and callers see the failure only through
            // CheckValidityAsync returning null.
            if (!isOpen) Logger?.LogError(message, LogEvent.Error);
        }

        public Task<IDictionary<uint, string>> InitZaxis(uint[] ids) => RunAsync(ids, x => x.InitZaxis());

        public Task<IDictionary<uint, string>> InitPump(uint[] ids) => RunAsync(ids, x => x.InitPump());

        public Task<IDictionary<uint, string>> InitSqueezer(uint[] ids) => RunAsync(ids, x => x.InitSqueezerDrive());

        public Task<IDictionary<uint, string>> MoveZaxis(uint distance, uint[] ids) => RunAsync(ids, x => x.MoveZaxis(distance));

        public Task<IDictionary<uint, string>> TipInstall(uint za, uint zb, uint zg, uint[] ids) =>
            RunAsync(ids, x => x.TipInstall(za, zb, zg));

        public Task<IDictionary<uint, string>> TipUninstall(uint za, uint zb, uint zg, uint[] ids) =>
            RunAsync(ids, x => x.TipUninstall(za, zb, zg));

        public Task<IDictionary<uint, string>> SuckFluidV2(int suckType, string json, uint[] ids) =>
            RunAsync(ids, x => x.SuckFluidV2(suckType, json));

        /// <param name="height">吸液位置(zc)</param>
        /// <param name="speed">吸液速度(zd)</param>
        public Task<IDictionary<uint, string>> SuckFluid(uint da, uint height, uint speed, uint[] ids) =>
            RunAsync(ids, x => x.SuckFluid(da, zd: speed, zc: height));

        public Task<IDictionary<uint, string>> DrainageFluidV2(int drainageType, string json, uint[] ids) =>
            RunAsync(ids, x => x.DrainageFluidV2(drainageType, json));

        /// <param name="height">分液位置，PipetteItem.DrainageFluid 的位置以其十分之一计</param>
        public Task<IDictionary<uint, string>> DrainageFluid(uint da, uint height, uint[] ids) =>
            RunAsync(ids, x => x.DrainageFluid(da, za: height / 10));

        public Task<IDictionary<uint, string>> ReadParameter(QueryParameter queryParameter, uint[] ids) =>
            RunAsync(ids, x => x.ReadParameter(queryParameter));

        /// <summary>
        /// 开启压力记录(QH)
        /// </summary>
        public Task<IDictionary<uint, string>> OnPressureCurve(uint[] ids) => RunAsync(ids, x => x.OnPressureCurve());

        /// <summary>
        /// 从 start 起读取 50 个压力样本(QI)
        /// </summary>
        public Task<IDictionary<uint, string>> ReadPressureCurve(uint start, uint[] ids) =>
            RunAsync(ids, x => x.ReadPressureCurve(start));

        /// <summary>
        /// 排入所选移液枪的指令并解码应答；没有帧排入时(参数有误)返回各枪的提示
        /// </summary>
        private async Task<IDictionary<uint, string>> RunAsync(uint[] ids, Func<PipetteItem, string> command)
        {
            _canService.ClearBuffer();
            // Calls command once per configured pipette whose ID is in ids, in PipetteList order;
            // IDs in ids that aren't configured are skipped here, and a duplicate Id in
            // PipetteList makes ToDictionary throw.
            var texts = PipetteList.Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id, command);
            // No frame queued means every command returned without sending anything, so their own
            // texts are returned instead of waiting on the bus.
            if (_canService.SendCanFrameList.Count == 0)
                return texts;
            // Passes the full ids array, not only the configured IDs.
            return await _canService.DecodeResultDataAsync(ids);
        }
    }
}
