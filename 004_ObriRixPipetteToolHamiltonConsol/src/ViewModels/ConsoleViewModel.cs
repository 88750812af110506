/*
 * Runs console commands against the enabled pipettes of every pipette service held by the shared
 * MainService. LoadDatas fills PipetteList with the enabled pipettes, and a
 * "DeviceSelectedChanged" message refills it. Each command walks the service list, asks GetIdArray
 * for the ids at that service's device index, skips services with none, and awaits the service
 * call with values taken from ConsoleConfig. Services are awaited one after another, so an
 * exception from one service ends the loop before later services run. Pressure-curve reads are
 * written to dated text files under CurveData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice;
using ObriRix.Utility.Files;
using ObriRix.Utility.TextString;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.WpfInfrastructure.Abstractions;
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.Entities;
using System.Collections.Concurrent;

namespace ObriRix.PipetteTool.HamiltonConsole.ViewModels
{
    public sealed class ConsoleViewModel : ViewModelBaseEx
    {

        /// <summary>
        /// Holds the values every command reads; the tip commands throw if it is null, the other
        /// commands dereference it directly.
        /// </summary>
        public ConsoleConfig ConsoleConfig { get; set; } = new ConsoleConfig();

        /// <summary>
        /// Resolved on every access, so each command sees the singleton's current service list.
        /// </summary>
        private MainService mainService => MainService.Instance;

        /// <summary>
        /// 设备列表
        /// </summary>
        public IList<PipetteItem> PipetteList { get; set; }

        /// <summary>
        /// Filled once in LoadDatas; the device-selection message does not reload it.
        /// </summary>
        public IList<TipType> TipTypeList { get; set; }

        protected override void LoadDatas()
        {
            base.LoadDatas();

            PipetteDictionary pipetteDictionary = new PipetteDictionary();

            TipTypeList = pipetteDictionary.LoadTipTypeList();

            OnRefreshSelectedDeviceList();

            // An empty property name tells bindings that every property changed, so TipTypeList
            // and ConsoleConfig refresh along with PipetteList.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// 刷新已选中设备
        /// </summary>
        private void OnRefreshSelectedDeviceList()
        {
            // Flattens the pipettes of all services, keeps enabled ones, and sorts by device then
            // id; e.g. device 2 with ids 3 and 1 plus device 1 with id 5 becomes (1,5), (2,1),
            // (2,3), so each per-device id array reaches the service in ascending order.
            PipetteList = mainService.PipetteServiceList
                .SelectMany(x => x.PipetteList).Where(x => x.IsEnabled)
                .OrderBy(x => x.DeviceId).ThenBy(x => x.Id).ToList();
            OnPropertyChanged(nameof(PipetteList));
        }

        #region commands

        /// <summary>
        /// 装载Tip头
        /// </summary>
        public IAsyncRelayCommand TipInstallCommand { get; set; }

        /// <summary>
        /// 丢卸Tip头
        /// </summary>
        public IAsyncRelayCommand TipUninstallCommand { get; set; }

        /// <summary>
        /// Z轴初始化
        /// </summary>
        public IAsyncRelayCommand InitZaxisCommand { get; set; }
        /// <summary>
        /// 泵初始
        /// </summary>
        public IAsyncRelayCommand InitPumpCommand { get; set; }

        public IRelayCommand ReconnCommand { get; set; }

        public IAsyncRelayCommand<string> MoveZaxisCommand { get; set; }

        public IAsyncRelayCommand SuckFluidCommand { get; set; }
        public IAsyncRelayCommand DrainageFluidCommand { get; set; }

        /// <summary>
        /// 查找Z轴高度
        /// </summary>
        public IAsyncRelayCommand ReadZdistanceCommand { get; set; }

        /// <summary>
        /// 同类右方向传参配置项
        /// </summary>
        public IRelayCommand TransferRightCommand { get; set; }


        /// <summary>
        /// 查询硬件参数
        /// </summary>
        public IAsyncRelayCommand<string> ReadParameterCommand { get; set; }


        #endregion
        protected override void Register()
        {
            base.Register();

            TipInstallCommand = new AsyncRelayCommand(OnTipInstall);
            TipUninstallCommand = new AsyncRelayCommand(OnTipUninstall);
            InitZaxisCommand = new AsyncRelayCommand(OnInitZaxisAsync);
            InitPumpCommand = new AsyncRelayCommand(OnInitPumpAsync);
            ReconnCommand = new RelayCommand(OnReconn);
            MoveZaxisCommand = new AsyncRelayCommand<string>(OnMoveZaxisAsync);
            SuckFluidCommand = new AsyncRelayCommand(OnSuckFluid);
            DrainageFluidCommand = new AsyncRelayCommand(OnDrainageFluid);
            TransferRightCommand = new RelayCommand(OnTransferRight);
            ReadParameterCommand = new AsyncRelayCommand<string>(OnReadParameter);
            // The weak messenger holds this view model only weakly, and any token other than
            // "DeviceSelectedChanged" is ignored.
            WeakReferenceMessenger.Default.Register<NotifierMessage1ml>(this, (rep, msg) =>
            {
                if (msg.Token == "DeviceSelectedChanged")
                    OnRefreshSelectedDeviceList();
            });
        }

        private void OnReconn()
        {
            Logger.LogInformation("断开重连开始..");
            foreach (var mainServicePipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(mainServicePipetteService.Config.DeviceIndex, "断开重连");
                // Reconnects only services that currently have at least one enabled pipette; the
                // ids themselves are not passed on.
                if (idArray.Length == 0) { continue; }
                mainServicePipetteService.ReConnection();
            }
        }

        /// <summary>
        /// Returns the ids of enabled pipettes on one device index and the serial number of the
        /// first service with that index (null if none matches); an index with no enabled pipettes
        /// yields an empty array.
        /// </summary>
        private (string sn, uint[] idArray) GetIdArray(uint deviceId, string logTitle = "")
        {
            var idArray = this.PipetteList?.Where(x => x.DeviceId == deviceId).Select(x => x.Id).ToArray();
            var sn = mainService.PipetteServiceList?.FirstOrDefault(x => x.Config.DeviceIndex == deviceId)?.Config
                .SerialNumber;
            // The property pattern checks non-null and non-empty in one test, so nothing is logged
            // for devices without enabled pipettes.
            if (idArray is { Length: > 0 })
            {
                var idArrayStr = string.Join(",", idArray);
                Logger.LogInformation($"{logTitle}. DeviceIndex:{deviceId} SN:{sn} idArray:{idArrayStr}");
            }
            return (sn, idArray);
        }

        /// <summary>
        /// 装取Tip头
        /// </summary>
        private async Task OnTipInstall()
        {
            Logger.LogInformation($"装取Tip头开始..");

            // Checked before the loop so a missing config fails before any device is touched.
            if (ConsoleConfig == null) throw new NullReferenceException(nameof(ConsoleConfig));

            var config = ConsoleConfig;

            foreach (var pipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "装取Tip头");
                if (idArray.Length == 0) { continue; }

                // Tip type and install platform come from ConsoleConfig and are the same for every
                // service; string.Join on the result dictionary logs each pair as "[key, value]".
                var resultdict = await pipetteService.TipInstall(config.TipTypeCode, config.TipInstallPlatformCode, idArray);
                Logger.LogInformation("装取Tip头反馈:" + string.Join(",", resultdict));
            }
        }

        /// <summary>
        /// 丢卸Tip头
        /// </summary>
        private async Task OnTipUninstall()
        {
            Logger.LogInformation($"丢卸Tip头开始..");

            if (ConsoleConfig == null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            foreach (var pipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "丢卸Tip");
                if (idArray.Length == 0) { continue; }
                // Unlike install, uninstall needs only the uninstall platform code, not a tip
                // type.
                var resultdict = await pipetteService.TipUninstall(config.TipUninstallPlatformCode, idArray);
                Logger.LogInformation("丢卸Tip反馈:" + string.Join(",", resultdict));
            }
        }

        /// <summary>
        /// Z轴初始化
        /// </summary>
        private async Task OnInitZaxisAsync()
        {
            Logger.LogInformation($"Z轴初始化开始..");
            foreach (var pipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "Z轴初始化");
                if (idArray.Length == 0) { continue; }
                await pipetteService.InitZaxis(idArray);
            }
        }

        /// <summary>
        /// 泵初始化
        /// </summary>
        private async Task OnInitPumpAsync()
        {
            Logger.LogInformation($"泵初始化开始..");
            foreach (var pipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "泵初始化");
                if (idArray.Length == 0) { continue; }
                await pipetteService.InitPump(idArray);
            }
        }

        /// <summary>
        /// 查询Z轴高度
        /// </summary>
        [Obsolete("已过时，请使用 OnReadParameter")]
        public async Task OnReadZdistance()
        {
            Logger.LogInformation($"查询Z轴高度..");
            foreach (var pipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "查询Z轴高度");
                if (idArray.Length == 0) { continue; }
                // Kept for callers of this public method; nothing in this class binds it to
                // ReadZdistanceCommand.
                await pipetteService.ReadZdistance(idArray);
            }
        }

        private async Task OnMoveZaxisAsync(string arg)
        {
            // The argument is the speed mode as text, e.g. "2" gives speedMode 2; a non-numeric
            // argument makes the whole command do nothing, with no log entry.
            if (uint.TryParse(arg, out var speedMode))
                foreach (var pipetteService in mainService.PipetteServiceList)
                {
                    var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "");
                    if (idArray.Length == 0) { continue; }
                    // Every service moves to the same ZDistanceValue with the same speed mode.
                    var resultdict = await pipetteService.MoveZaxis(ConsoleConfig.ZDistanceValue, speedMode, idArray);
                    Logger.LogInformation("Z轴初始化反馈:" + string.Join(",", resultdict));
                }
        }

        /// <summary>
        /// 吸液等待
        /// </summary>
        private async Task OnSuckFluid()
        {
            var cfg = ConsoleConfig.SuckFluidConfig;
            foreach (var pipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "吸液开始");
                if (idArray.Length == 0) { continue; }

                // The IsFixedProbe flag is passed as 1 or 0 because the service takes it as a
                // uint.
                await pipetteService.SuckFluid(cfg.Volume, cfg.FluidCode, cfg.PositionValue, cfg.FluidTankCode, cfg.PlatformCode, cfg.IsFixedProbe ? 1U : 0U, true, idArray);
            }
        }

        /// <summary>
        /// 分液等待
        /// </summary>
        private async Task OnDrainageFluid()
        {
            var cfg = ConsoleConfig.DrainageFluidConfig;
            foreach (var pipetteService in mainService.PipetteServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "分液开始");
                if (idArray.Length == 0) { continue; }
                // Uses DrainageFluidConfig, which OnTransferRight can overwrite with the suction
                // values.
                await pipetteService.DrainageFluid(cfg.Volume, cfg.FluidCode, cfg.PositionValue, cfg.FluidTankCode, cfg.PlatformCode, cfg.IsFixedProbe ? 1U : 0U, true, idArray);
            }
        }

        /// <summary>
        /// Copies volume, fluid, position, platform and tank settings from the suction config into
        /// a new drainage config, keeping only the drainage IsFixedProbe.
        /// </summary>
        private void OnTransferRight()
        {
            var suckConfig = ConsoleConfig.SuckFluidConfig;
            var drain = new SuckDrainageFluidConfig
            {
                IsFixedProbe = ConsoleConfig.DrainageFluidConfig.IsFixedProbe,
                Volume = suckConfig.Volume,
                FluidCode = suckConfig.FluidCode,
                PositionValue = suckConfig.PositionValue,
                PlatformCode = suckConfig.PlatformCode,
                FluidTankCode = suckConfig.FluidTankCode
            };

            // The drainage config is replaced rather than edited, so the empty-name notification
            // below is what makes bindings reread the nested values.
            ConsoleConfig.DrainageFluidConfig = drain;
            OnPropertyChanged(string.Empty);
        }

        private async Task OnReadParameter(string arg)
        {
            // "PressureCurve" is matched case-sensitively, while every other argument is parsed as
            // a QueryParameter name ignoring case.
            if (arg == "PressureCurve")
            {
                WeakReferenceMessenger.Default.Send(new DesktopAlertMessage("读取移液枪压力曲线可能用时较长,期间请勿操作移液枪", AlertMessageLevel.Information, string.Empty));
                foreach (var pipetteService in mainService.PipetteServiceList)
                {
                    var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, "读取压力曲线");
                    if (idArray.Length == 0) { continue; }
                    var resultDict = await pipetteService.ReadPressureCurve(idArray);
                    foreach (var resultItem in resultDict)
                    {
                        // Relative to the working directory:
                        // CurveData/yyyyMMdd/{key}_{yyyyMMddHHmmss}.txt; the timestamp is taken at
                        // the moment each file is written, and a second read of the same key
                        // within one second appends to the same file.
                        var path = Path.Combine("CurveData", DateTime.Now.ToString("yyyyMMdd"), $"{resultItem.Key}_{DateTime.Now:yyyyMMddHHmmss}.txt");
                        var fileInfo = new FileInfo(path);
                        // Creates the dated folder on the first write of a day.
                        if (fileInfo.Directory?.Exists == false)
                            fileInfo.Directory.Create();
                        new FileDirectory().Write(fileInfo.FullName, resultItem.Value, FileMode.Append);
                        WeakReferenceMessenger.Default.Send(new DesktopAlertMessage($"读取移液枪{resultItem.Key}#压力曲线完成。已另存为:{path}", AlertMessageLevel.Information, string.Empty));
                    }
                }

                WeakReferenceMessenger.Default.Send(new DesktopAlertMessage("读取移液枪压力曲线完成", AlertMessageLevel.Information, string.Empty));
            }
            else
            {
                // Enum.Parse throws for a name that is not a QueryParameter member, and nothing
                // here catches it.
                var queryParameter = (QueryParameter)Enum.Parse(typeof(QueryParameter), arg, true);
                // The member's Description text serves both as the start log line and as the log
                // title for each device.
                var description = new AttributeHelper().GetAttributeOfType<DescriptionAttribute>(queryParameter)
                    .Description;
                Logger.LogInformation(description);
                foreach (var pipetteService in mainService.PipetteServiceList)
                {
                    var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, description);
                    if (idArray.Length == 0) { continue; }
                    await pipetteService.ReadParameter(queryParameter, idArray);
                }
            }
        }
    }
}
