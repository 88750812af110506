/*
 * Reads and writes a selected pipette's firmware settings as text commands: a platform config, a
 * fluid tank config, and per-liquid parameters made of a liquid class, aspirate (suck) and
 * dispense (drainage) calibration curves, and their threshold tables. LoadDatas builds two master
 * lists of calibration items keyed by point number and curve type. Liquid reads parse device
 * replies into those items, and RefreshShow republishes filtered views of them for the screen.
 * Liquid writes rebuild command strings from the same master lists, and are refused until a read
 * has set CurveVolume. Commands are chosen by a string argument, and a messenger token refreshes
 * the pipette list when the device selection changes.
 */
using ObriRix.Entities;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice;
using ObriRix.Utility.Extensions;
using ObriRix.WpfInfrastructure.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;

namespace ObriRix.PipetteTool.HamiltonConsole.ViewModels;

/// <summary>
/// 设备控制
/// </summary>
public sealed class DeviceItemViewModel : ViewModelBaseEx
{
    #region 属性

    /// <summary>
    /// Platform settings for the "GO" argument. Its Code, GetQueryLine, GetCommandLine and SetValue
    /// supply the text sent to the device and take in its reply.
    /// </summary>
    public PlatformConfig PlatformConfig { get; set; } = new PlatformConfig();

    /// <summary>
    /// Fluid tank settings for the "GE" argument, handled the same way as PlatformConfig.
    /// </summary>
    public FluidTankConfig FluidTankConfig { get; set; } = new FluidTankConfig();

    /// <summary>
    /// Liquid class for the "LQ" argument. Code is padded to two digits and appended to every
    /// liquid command, and DrainageMode decides which curve is written as the dispense curve.
    /// </summary>
    public LiquidConfig LiquidConfig { get; set; } = new LiquidConfig();

    private MainService mainService => MainService.Instance;

    /// <summary>
    /// Pipettes of every service in MainService, flattened into one list. It is rebuilt on load and
    /// on each "DeviceSelectedChanged" message.
    /// </summary>
    public IList<PipetteItem> PipetteList { get; set; }

    /// <summary>
    /// Target of every read, write and custom command. Each of those returns without sending
    /// anything while this is null.
    /// </summary>
    public PipetteItem SelectedPipette { get; set; }

    /// <summary>
    /// Reset to null at the start of each liquid read, and set only when the aspirate curve reply
    /// holds exactly eight points. Writing a liquid is refused while it has no value.
    /// </summary>
    public TipVolume? CurveVolume { get; set; }


    /// <summary>
    /// Master aspirate list with Volume, Clot, AirBubble, Vaccum and Other items for points 1–9, 45
    /// items in all. Reads fill it, and writes serialize from it, so it must be built by LoadDatas
    /// before either runs.
    /// </summary>
    private IList<CalibrationCurveItem> _suckCalibrationCurveItemList;
    /// <summary>
    /// Master dispense list with the same layout but no Vaccum items, 36 in all.
    /// </summary>
    private IList<CalibrationCurveItem> _drainageCalibrationCurveItemList { get; set; }
    /// <summary>
    /// Display views filtered from the master lists by RefreshShow. They are replaced, not updated
    /// in place, on every refresh.
    /// </summary>
    public IList<CalibrationCurveItem> SuckCalibrationCurveItemList { get; set; }
    public IList<CalibrationCurveItem> DrainageCalibrationCurveItemList { get; set; }

    #endregion

    #region 构造函数

    public DeviceItemViewModel()
    {
    }


    #endregion

    #region 刷新


    protected override void LoadDatas()
    {
        base.LoadDatas();

        // Refreshes the pipette list first, so a SelectedPipette exists before any command can
        // run.
        OnRefreshSelectedDeviceList();

        #region 刷新校准点数据

        _suckCalibrationCurveItemList = new List<CalibrationCurveItem>();//吸液固件校准点序列
        // Nine points are created, but the curves written back use only points with a volume above
        // zero. The ninth point mainly carries threshold values.
        for (var i = 0; i < 9; i++)
        {
            _suckCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                Name = "校准液量",
                CurveType = CurveType.Volume,
            });

            _suckCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                Name = "堵塞阈值",
                CurveType = CurveType.Clot,
            });

            _suckCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                Name = "气泡阈值",
                CurveType = CurveType.AirBubble
            });

            _suckCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                Name = "吸空阈值",
                CurveType = CurveType.Vaccum
            });

            // Other items carry the per-point 0/1 flag read from the threshold replies; they have
            // no Name and are never displayed.
            _suckCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                CurveType = CurveType.Other
            });
        }

        // Built like the aspirate list but without a vacuum threshold, matching the three-value
        // dispense threshold layout parsed in OnReadParameter.
        _drainageCalibrationCurveItemList = new List<CalibrationCurveItem>();//排液固件校准点序列
        for (var i = 0; i < 9; i++)
        {
            _drainageCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                Name = "校准液量",
                CurveType = CurveType.Volume,
            });

            _drainageCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                Name = "堵塞阈值",
                CurveType = CurveType.Clot,
            });

            _drainageCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                Name = "气泡阈值",
                CurveType = CurveType.AirBubble
            });


            _drainageCalibrationCurveItemList.Add(new CalibrationCurveItem()
            {
                PointNum = i + 1,
                CurveType = CurveType.Other
            });
        }
        #endregion


        // Publishes the freshly built, still empty items to the view.
        RefreshShow();
    }

    /// <summary>
    /// 刷新展示
    /// </summary>
    private void RefreshShow()
    {
        #region 读取校准曲线
        {
            #region 吸液校准数据

            // Shows only points 1–8 and drops Other items, sorted by curve type and then by point,
            // which gives 32 aspirate rows. Ninth-point thresholds and the flags stay in the
            // master list but are not shown.
            SuckCalibrationCurveItemList = _suckCalibrationCurveItemList.Where(x => x.PointNum <= 8 && x.CurveType != CurveType.Other).OrderBy(x => x.CurveType).ThenBy(x => x.PointNum).ToList();

            #endregion

            #region 排液校准数据

            // Same filter for dispense, giving 24 rows (8 points × Volume, Clot, AirBubble).
            DrainageCalibrationCurveItemList = _drainageCalibrationCurveItemList.Where(x => x.PointNum <= 8 && x.CurveType != CurveType.Other).OrderBy(x => x.CurveType).ThenBy(x => x.PointNum).ToList();

            #endregion

        }

        #endregion

        // An empty property name tells WPF bindings that every property of this object changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// 刷新局部展示
    /// </summary>
    private void OnRefreshSelectedDeviceList()
    {
        // Keeps an existing selection and only falls back to the first pipette (null when there is
        // none) when nothing is selected yet.
        PipetteList = mainService.PipetteServiceList.SelectMany(x => x.PipetteList).ToList();

        if (SelectedPipette == null)
            SelectedPipette = PipetteList.FirstOrDefault();

        OnPropertyChanged(string.Empty);
    }

    #endregion

    #region 指令行请求

    static string PadLeft(uint num, int width)
    {
        // Zero-pads the number, e.g. (7, 2) gives "07". Longer numbers are not cut, so (123, 2)
        // gives "123".
        return num.ToString().PadLeft(width, '0');
    }

    static string PadLeft(int num, int width)
    {
        return num.ToString().PadLeft(width, '0');
    }


    #endregion

    #region 命令

    /// <summary>
    /// 读取参数
    /// </summary>
    public IAsyncRelayCommand<string> ReadParameterCommand { get; set; }

    /// <summary>
    /// 写入
    /// </summary>
    public IAsyncRelayCommand<string> SetParameterCommand { get; set; }

    /// <summary>
    /// 自选操作
    /// </summary>
    public IAsyncRelayCommand<string> CustomParameterCommand { get; set; }


    protected override void Register()
    {
        base.Register();

        ReadParameterCommand = new AsyncRelayCommand<string>(OnReadParameter);
        SetParameterCommand = new AsyncRelayCommand<string>(OnSetParameter);
        CustomParameterCommand = new AsyncRelayCommand<string>(OnCustomParameter);



        // Only messages carrying the "DeviceSelectedChanged" token refresh the list.
        // WeakReferenceMessenger keeps a weak reference to this recipient.
        WeakReferenceMessenger.Default.Register<object, NotifierMessage1ml>(this, (rep, msg) =>
        {
            if (msg.Token == "DeviceSelectedChanged")
            {
                OnRefreshSelectedDeviceList();
            }
        });
    }

    private async Task OnReadParameter(string arg)
    {

        // Captures the selection once so every command of a multi-step read goes to the same
        // pipette, even if the selection changes during an await.
        var pipette = SelectedPipette;
        if (pipette == null)
        {
            return;
        }

        var pipetteId = pipette.Id;

        if (arg == "GO")
        {
            var cmd = "GRgo" + PadLeft(PlatformConfig.Code, 2);
            // The text sent is the one from GetQueryLine. The reply for this pipette is looked up
            // by its Id and handed to SetValue, and a null reply leaves the config unchanged.
            cmd = PlatformConfig.GetQueryLine();

            var resultData = await pipette.QueryCommandAsync(cmd);
            if (resultData != null)
                PlatformConfig.SetValue(resultData[pipetteId]);

        }
        else if (arg == "GE")
        {
            var cmd = "GBge" + PadLeft(FluidTankConfig.Code, 2);
            cmd = FluidTankConfig.GetQueryLine();

            var resultData = await pipette.QueryCommandAsync(cmd);
            if (resultData != null)
                FluidTankConfig.SetValue(resultData[pipetteId]);
        }
        else if (arg == "LQ")
        {
            var liquidCode = PadLeft(LiquidConfig.Code, 2);

            // Success flags. Slot 0 is the liquid class, slot 1 the eight-point aspirate curve,
            // slot 2 the dispense curve; only these three decide the final alert.
            int[] okNumList = new int[5];

            Logger.LogInformation($">> 读取液体参数信息。液体编号:{liquidCode}");

            //Query Liquid Class
            {
                var cmd = "GMlq" + liquidCode;
                cmd = LiquidConfig.GetQueryLine();

                var resultData = await pipette.QueryCommandAsync(cmd);
                // A single reply ending in "00000" is taken to mean the liquid number does not
                // exist. The user gets a notice, and no curve or threshold is read.
                if (resultData != null && resultData.Count == 1 && resultData[pipetteId].EndsWith("00000"))
                {
                    //液体编号没有
                    WeakReferenceMessenger.Default.Send(new DesktopAlertMessage($"液体编号: {liquidCode}  此液体参数可能不存在", AlertMessageLevel.Notice));
                    return;
                }

                if (resultData != null)
                {
                    okNumList[0] = 1;
                    LiquidConfig.SetValue(resultData[pipetteId]);

                }
            }


            // Short pauses separate consecutive commands to the device throughout this sequence.
            await Task.Delay(5);

            // Cleared so that a failed curve read leaves writing blocked until a later read
            // succeeds.
            CurveVolume = null;
            #region Query Liquid Curve

            {
                var cmd = "GEgg" + liquidCode;

                var resultData = await pipette.QueryCommandAsync(cmd);
                // Splitting on spaces and the "ck" marker turns a reply into its head followed by
                // alternating volume and value tokens.
                var resultList = resultData[pipetteId].Split(new string[] { " ", "ck" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Drops the first token, the command head that precedes the data, so index 0 is
                // the first volume.
                resultList.RemoveAt(0);
                var numberedList = resultList.Select((x, index) => $"{index}.{x}").ToList();

                Logger.LogInformation("吸液校准曲线读取:" + string.Join(",", numberedList));

                // Even indexes are volumes, and each must be a multiple of 5. A single bad volume
                // skips the whole curve and leaves the master list as it was.
                var errNumList = Enumerable.Range(0, resultList.Count).Where(x => x % 2 == 0 && int.Parse(resultList[x]) % 5 != 0).ToList();
                if (!errNumList.Any())
                {
                    // E.g. tokens "100 2345 200 4567" give points [100, 200] and values [2345,
                    // 4567], written to Volume items of points 1 and 2.
                    var points = Enumerable.Range(0, resultList.Count).Where(x => x % 2 == 0).Select(x => int.Parse(resultList[x])).ToList();
                    var values = Enumerable.Range(0, resultList.Count).Where(x => x % 2 == 1).Select(x => int.Parse(resultList[x])).ToList();

                    for (int i = 0; i < points.Count; i++)
                    {
                        // Point i+1 gets the i-th pair. Pairs beyond the ninth point find no item
                        // and are ignored.
                        var curveItem = _suckCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Volume);
                        if (curveItem != null)
                        {
                            curveItem.Volume = points[i];
                            curveItem.Value = values[i];
                        }
                    }

                    //换算量程
                    if (points.Count == 8)
                    {
                        try
                        {
                            var maxVolume = points[7];//最大量程
                            // The eighth (largest) volume scaled by 0.1 picks the tip size, e.g.
                            // 3000 gives 300, which is cast to TipVolume.
                            CurveVolume = (TipVolume)(int)(maxVolume * 0.1);

                            okNumList[1] = 1;
                        }
                        catch (Exception ex) { }
                    }

                    // Logged whenever the volumes pass the check, even when the count is not eight
                    // and CurveVolume stays null.
                    Logger.LogInformation("吸液校准曲线，成功");
                }
            }
            #endregion


            await Task.Delay(5);

            #region Query Liquid Trigger
            {
                var cmd = "GSgv" + liquidCode;

                var resultData = await pipette.QueryCommandAsync(cmd);
                // Same parsing with the "vv" marker. After the head, each point uses four tokens:
                // clot, vacuum, air bubble and a 0/1 flag.
                var resultList = resultData[pipetteId].Split(new string[] { " ", "vv" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                resultList.RemoveAt(0);
                var numberedList = resultList.Select((x, index) => $"{index}.{x}").ToList();

                Logger.LogInformation("吸液阈值读取:" + string.Join(",", numberedList));

                // Eight full points plus the ninth point's three thresholds make 35 tokens. Every
                // index of the form 4n+3 must be "0" or "1", which checks the layout is aligned.
                var isValid = resultList.Count >= 35 && resultList.Where((x, index) => index % 4 == 3).All(x => new[] { "0", "1" }.Contains(x));
                if (isValid)
                {
                    int i = 0;
                    var volume = 0;

                    CalibrationCurveItem curveVolumeItem;
                    CalibrationCurveItem curveClotItem;
                    CalibrationCurveItem curveVaccumItem;
                    CalibrationCurveItem curveAirBubbleItem;
                    CalibrationCurveItem curveOtherItem;

                    for (i = 0; i < 9; i++)
                    {
                        volume = 0;

                        #region 容量值
                        // Each threshold is paired with the volume currently held by the Volume
                        // item of the same point, or 0 if that item is missing.
                        curveVolumeItem = _suckCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Volume);
                        if (curveVolumeItem != null)
                            volume = curveVolumeItem.Volume;

                        #endregion

                        #region 堵塞阈值
                        curveClotItem = _suckCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Clot);
                        if (curveClotItem != null)
                        {
                            curveClotItem.Volume = volume;
                            curveClotItem.Value = int.Parse(resultList[i * 4]);
                        }
                        #endregion

                        #region 吸空阈值
                        curveVaccumItem = _suckCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Vaccum);
                        if (curveVaccumItem != null)
                        {
                            curveVaccumItem.Volume = volume;
                            curveVaccumItem.Value = int.Parse(resultList[i * 4 + 1]);
                        }
                        #endregion

                        #region 气泡阈值
                        curveAirBubbleItem = _suckCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.AirBubble);
                        if (curveAirBubbleItem != null)
                        {
                            curveAirBubbleItem.Volume = volume;
                            curveAirBubbleItem.Value = int.Parse(resultList[i * 4 + 2]);
                        }
                        #endregion

                        #region OTHER
                        curveOtherItem = _suckCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Other);
                        // The ninth point has no flag in the reply, so reading index 35 is skipped
                        // to stay in range.
                        if (i != 8)
                        {
                            if (curveOtherItem != null)
                            {
                                curveOtherItem.Volume = volume;
                                curveOtherItem.Value = int.Parse(resultList[i * 4 + 3]);
                            }
                        }

                        #endregion

                    }

                    Logger.LogInformation("吸液阈值，成功");
                }
            }

            #endregion


            #region Query Liquid Dispenser
            {
                await Task.Delay(5);

                // Dispense curve uses the same volume/value pair layout as the aspirate curve,
                // with "cl" as the marker.
                var cmd = "GIgh" + liquidCode;//GIgh00 cl 00000 99999

                var resultData = await pipette.QueryCommandAsync(cmd);
                var resultList = resultData[pipetteId].Split(new string[] { " ", "cl" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                resultList.RemoveAt(0);
                var numberedList = resultList.Select((x, index) => $"{index}.{x}").ToList();

                Logger.LogInformation("分液校准曲线读取:" + string.Join(",", numberedList));

                // Requires exactly eight pairs (16 tokens), all volumes multiples of 5. Unlike the
                // aspirate read, this curve never changes CurveVolume.
                if (numberedList.Count == 8 * 2 && !Enumerable.Range(0, resultList.Count).Any(x => x % 2 == 0 && int.Parse(resultList[x]) % 5 != 0))
                {
                    var points = Enumerable.Range(0, resultList.Count).Where(x => x % 2 == 0).Select(x => int.Parse(resultList[x])).ToList();
                    var values = Enumerable.Range(0, resultList.Count).Where(x => x % 2 == 1).Select(x => int.Parse(resultList[x])).ToList();

                    for (int i = 0; i < points.Count; i++)
                    {
                        var curveItem = _drainageCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Volume);
                        if (curveItem != null)
                        {
                            curveItem.Volume = points[i];
                            curveItem.Value = values[i];
                        }
                    }

                    okNumList[2] = 1;

                    Logger.LogInformation("分液校准曲线，成功");
                }

            }
            #endregion

            #region Query Liquid Protocol

            {
                await Task.Delay(5);

                var cmd = "GWgp" + liquidCode;//GWgp00 ww 0 99999 1 ww 0 99999 0 ww 0 99999 1 - ww 0 99999 1 ww 0 99999 0 - ww 0 99999 1 ww 0 99999 0 -

                var resultData = await pipette.QueryCommandAsync(cmd);
                // After the head, each point uses three tokens: clot, air bubble and a 0/1 flag.
                // The ninth point has only two, so a full reply is 8 × 3 + 2 = 26 tokens.
                var resultList = resultData[pipetteId].Split(new string[] { " ", "ww" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                resultList.RemoveAt(0);
                var numberedList = resultList.Select((x, index) => $"{index}.{x}").ToList();

                Logger.LogInformation("分液阈值读取:" + string.Join(",", numberedList));

                // Indexes of the form 3n+2 must be "0" or "1"; any other value skips the whole
                // table.
                var errNumList = Enumerable.Range(0, resultList.Count).Where(x => x % 3 == 2).Select(x => resultList[x]).Where(x => !new[] { "0", "1" }.Contains(x)).ToList();
                if (errNumList.Count == 0 && resultList.Count >= 26)
                {
                    int i = 0;
                    var volume = 0;

                    CalibrationCurveItem curveVolumeItem;
                    CalibrationCurveItem curveClotItem;
                    CalibrationCurveItem curveAirBubbleItem;
                    CalibrationCurveItem curveOtherItem;

                    for (i = 0; i < 9; i++)
                    {
                        volume = 0;

                        #region 容量值
                        curveVolumeItem = _drainageCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Volume);
                        if (curveVolumeItem != null)
                            volume = curveVolumeItem.Volume;

                        #endregion

                        #region 堵塞阈值
                        curveClotItem = _drainageCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Clot);
                        if (curveClotItem != null)
                        {
                            curveClotItem.Volume = volume;
                            curveClotItem.Value = int.Parse(resultList[i * 3]);
                        }
                        #endregion

                        #region 气泡阈值
                        curveAirBubbleItem = _drainageCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.AirBubble);
                        if (curveAirBubbleItem != null)
                        {
                            curveAirBubbleItem.Volume = volume;
                            curveAirBubbleItem.Value = int.Parse(resultList[i * 3 + 1]);
                        }
                        #endregion

                        #region OTHER
                        curveOtherItem = _drainageCalibrationCurveItemList.FirstOrDefault(x => x.PointNum == i + 1 && x.CurveType == CurveType.Other);
                        if (i != 8)
                        {
                            if (curveOtherItem != null)
                            {
                                curveOtherItem.Volume = volume;
                                curveOtherItem.Value = int.Parse(resultList[i * 3 + 2]);
                            }
                        }

                        #endregion
                    }

                    Logger.LogInformation("分液阈值，成功");
                }


            }
            #endregion

            // Republishes the views so the values parsed above appear on screen.
            RefreshShow();


            // The threshold tables are not counted, so a read can report success even if they were
            // skipped.
            var isOK = new[] { 0, 1, 2 }.All(x => okNumList[x] == 1);
            Logger.LogInformation($"读取液体参数，{(isOK ? "成功" : "失败")}");
            WeakReferenceMessenger.Default.Send(new DesktopAlertMessage($"读取液体参数，{(isOK ? "成功" : "失败")}", isOK ? AlertMessageLevel.Success : AlertMessageLevel.Error));


        }



        // Covers the "GO" and "GE" branches, whose config objects changed without a full refresh.
        OnPropertyChanged(string.Empty);
    }

    private async Task OnSetParameter(string arg)
    {

        var pipette = SelectedPipette;
        if (pipette == null)
        {
            return;
        }

        var pipetteId = pipette.Id;

        if (arg == "GO")
        {
            // The reply is not parsed. A null reply only waits 10 ms, with no retry or alert.
            var cmd = PlatformConfig.GetCommandLine();

            var resultData = await pipette.QueryCommandAsync(cmd);
            if (resultData == null)
                await Task.Delay(10);

        }
        else if (arg == "GE")
        {
            var cmd = FluidTankConfig.GetCommandLine();

            var resultData = await pipette.QueryCommandAsync(cmd);
            if (resultData == null)
                await Task.Delay(10);
        }
        else if (arg == "LQ")
        {
            // CurveVolume is set only by a successful eight-point aspirate read. This stops writes
            // built from the empty lists LoadDatas creates.
            if (!CurveVolume.HasValue)
            {
                Logger.LogInformation($"需要先成功读取一次参数.");
                WeakReferenceMessenger.Default.Send(new DesktopAlertMessage($"需要先成功读取一次参数.", AlertMessageLevel.Error));
                return;
            }


            await Task.Delay(5);

            var liquidCode = PadLeft(LiquidConfig.Code, 2);

            Logger.LogInformation($"设置液体参数开始..");

            #region Setting Liquid Class
            {
                // The liquid class is written before its curves and thresholds.
                var liquidCmd = LiquidConfig.GetCommandLine();

                await pipette.QueryCommandAsync(liquidCmd);
            }
            #endregion


            var tipVolList = new List<TipVolume>()
            {
                TipVolume.Vol_50μL, TipVolume.Vol_300μL, TipVolume.Vol_1000μL
            };
            var volIndex = tipVolList.IndexOf(CurveVolume.GetValueOrDefault()).PadLeft(2);

            await Task.Delay(5);

            #region SettingLiquidCurve 吸液---校准曲线


            Logger.LogInformation($"设置吸液校准点开始..");
            var cmd = "";
            // Takes Volume items with a volume above zero in point order. Each is formatted as
            // "volume value" with the PadLeft extension at width 5, and the pairs are joined by
            // spaces after the "ck" marker.
            var suckCurveList = _suckCalibrationCurveItemList.Where(x => x.CurveType == CurveType.Volume && x.Volume > 0).OrderBy(x => x.PointNum).Select(x => $"{x.Volume.PadLeft(5)} {x.Value.PadLeft(5)}").ToList();
            // The curve is sent only with at least eight points, matching the eight-point curve
            // the read requires.
            if (suckCurveList.Count >= 8)
            {
                cmd = "GGgg" + liquidCode + "ck" + string.Join(" ", suckCurveList);
                await pipette.QueryCommandAsync(cmd);
            }

            #endregion

            await Task.Delay(5);

            #region Setting Liquid Trigger  吸液---阈值

            Logger.LogInformation($"设置吸液阈值开始..");
            cmd = "";

            var suckTriggerList = new List<string>();

            // Rebuilds the 35-token layout parsed by the read: for points 1–9 clot, vacuum and air
            // bubble at width 4, plus the flag at width 1 for points 1–8. A missing item adds
            // null, which string.Join writes as empty.
            foreach (var group in _suckCalibrationCurveItemList.OrderBy(x => x.PointNum).GroupBy(x => x.PointNum))
            {
                suckTriggerList.Add(group.FirstOrDefault(x => x.CurveType == CurveType.Clot)?.Value.PadLeft(4));
                suckTriggerList.Add(group.FirstOrDefault(x => x.CurveType == CurveType.Vaccum)?.Value.PadLeft(4));
                suckTriggerList.Add(group.FirstOrDefault(x => x.CurveType == CurveType.AirBubble)?.Value.PadLeft(4));

                if (group.Key <= 8)
                    suckTriggerList.Add(group.FirstOrDefault(x => x.CurveType == CurveType.Other)?.Value.PadLeft(1));
            }
            if (suckTriggerList.Count >= 8)
            {
                cmd = "GQgv" + liquidCode + "vv" + string.Join(" ", suckTriggerList);
                await pipette.QueryCommandAsync(cmd);
            }

            #endregion


            await Task.Delay(10);

            #region SetLiquid Dispenser 分液---校准曲线
            Logger.LogInformation($"设置分液校准点开始..");
            cmd = "";
            var drainageCurveList = _drainageCalibrationCurveItemList.Where(x => x.CurveType == CurveType.Volume && x.Volume > 0).OrderBy(x => x.PointNum).Select(x => $"{x.Volume.PadLeft(5)} {x.Value.PadLeft(5)}").ToList();
            // With DrainageMode 0 or 2, the aspirate curve is sent as the dispense curve in place
            // of the dispense list.
            if (new[] { 0, 2 }.Contains(LiquidConfig.DrainageMode))
                drainageCurveList = _suckCalibrationCurveItemList.Where(x => x.CurveType == CurveType.Volume && x.Volume > 0).OrderBy(x => x.PointNum).Select(x => $"{x.Volume.PadLeft(5)} {x.Value.PadLeft(5)}").ToList();

            if (drainageCurveList.Count >= 8)
            {
                // Same "volume value" layout as the aspirate curve, sent with the "cl" marker.
                cmd = "GHgh" + liquidCode + "cl" + string.Join(" ", drainageCurveList);
                await pipette.QueryCommandAsync(cmd);
            }

            #endregion

            await Task.Delay(10);

            #region SetLiquid Protocol 分液---阈值
            Logger.LogInformation($"设置分液阈值开始..");
            cmd = "";


            var drainageTriggerList = new List<string>();
            // Rebuilds the 26-token dispense layout: clot and air bubble for points 1–9, plus the
            // flag for points 1–8.
            foreach (var group in _drainageCalibrationCurveItemList.OrderBy(x => x.PointNum).GroupBy(x => x.PointNum))
            {
                drainageTriggerList.Add(group.FirstOrDefault(x => x.CurveType == CurveType.Clot)?.Value.PadLeft(4));
                drainageTriggerList.Add(group.FirstOrDefault(x => x.CurveType == CurveType.AirBubble)?.Value.PadLeft(4));

                if (group.Key <= 8)
                    drainageTriggerList.Add(group.FirstOrDefault(x => x.CurveType == CurveType.Other)?.Value.PadLeft(1));
            }

            if (drainageTriggerList.Count >= 8)
            {
                cmd = "GVgp" + liquidCode + "ww" + string.Join(" ", drainageTriggerList);
                await pipette.QueryCommandAsync(cmd);
            }

            #endregion
        }
    }

    private Task OnCustomParameter(string arg)
    {
        if (arg == "CommandLine")
        {
            // The warning prompt is the only check before the raw command goes out. The method
            // itself finishes at once, and the prompt's close action does the sending later.
            WeakReferenceMessenger.Default.Send(new PromptMessage()
            {
                Header = "自定义指令",
                Content = "仅供专业人士，恶意指令可能导致移液枪损坏",
                ClosedAction = async (b, s) =>
                {
                    if (b == true)
                    {
                        // The selection is read when the prompt closes, not when the command was
                        // started.
                        var pipette = SelectedPipette;

                        if (pipette == null)
                            return;

                        // The user's text is sent unchanged, and the reply is ignored.
                        await pipette.QueryCommandAsync(s);
                    }
                },
            });
        }

        return Task.CompletedTask;
    }


    #endregion
}
