/*
 * Drives one pipette channel on a CAN bus by turning each operation into an ASCII command string,
 * splitting it into 8-byte frames and adding them to a shared CanService send collection. Action
 * methods also keep bookkeeping on the item (tip type, aspirate and dispense counts, net volume)
 * that later calls build on. QueryCommandAsync is the round trip: it clears the service buffer,
 * queues the command and awaits decoded replies for this item's id. CanFrame is the unit placed on
 * the queue, and CHGDESIPANDPORT is a fixed-layout interop struct.
 */
using ObriRix.Contract;
using ObriRix.Logger;
using ObriRix.Utility;
using ObriRix.WpfInfrastructure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice;

public class PipetteItem
{
    #region 依赖

    /// <summary>
    /// Shared with every other item on the same service; this class only adds frames to its
    /// SendCanFrameList and never sends them itself.
    /// </summary>
    private readonly CanService _canService;
    /// <summary>
    /// Used by QueryCommandAsync to log each command and the replies it gets back.
    /// </summary>
    internal ILogger Logger = null!;

    #region 移液枪调度信息

    //吸液计数
    //每次吸液可能为全量吸取也可能部分吸取，
    //由于模块硬件的逻辑需要对应的吸液和排液操作，
    //例如：第一次对枪头吸入 1ul 和 2ul 的动作，则分别需要进行两次排除的动作；
    //此值则是记录了吸入的此数量
    public int SuckNumber { get; set; } = 0;

    //排液计数
    //每次排液可能为全量吸取也可能部分吸取，
    //由于模块硬件的逻辑需要对应的吸液和排液操作，
    //例如：第一次对枪头吸入 1ul 和 2ul 的动作，则分别需要进行两次排除的动作；
    //此值则是记录了排除液体的次数，如果需要排出 1ul 和 2ul 则需要进行两次排除操作，
    //但是枪头里面的液体总量还是 3ul；
    public int DrainageNumber { get; set; } = 0;

    //自上一次吸液以来的排液次数
    public int DrainageNumberBySuck { get; set; } = 0;

    #endregion

    #endregion

    /// <summary>
    /// Label prefixed to the strings SuckFluid and DrainageFluid return; it reads CanSerialNumber,
    /// which holds no value until something assigns it.
    /// </summary>
    private string Name => $"移液枪SN:{CanSerialNumber}_Id:{Id}";

    /// <summary>
    ///     当前加载的枪头类型
    /// </summary>
    public uint? CurrentTipType { get; set; }

    /// <summary>
    ///     已使用的枪头体积 单位ul
    /// </summary>
    public uint UsedVolumn { get; set; }

    /// <summary>
    ///     硬件设备的唯一ID
    /// </summary>
    public uint DeviceId { get; }

    /// <summary>
    ///     CAN通信ID
    /// </summary>
    public uint Id { get; }

    /// <summary>
    ///     分组编号
    /// </summary>
    public int GroupCode { get; set; } = -1;

    /// <summary>
    ///     枪头是否可用
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    ///     SN 编号
    /// </summary>
    internal string CanSerialNumber { get; set; } = null!;

    /// <summary>
    ///     扩展属性
    /// </summary>
    public IDictionary<string, object> ValueDictionary { get; set; } = null!;

    /// <summary>
    /// Only identity, group and dependencies are set here; CanSerialNumber and ValueDictionary are
    /// left for the caller to assign.
    /// </summary>
    internal PipetteItem(uint id, uint deviceId, int groupCode, CanService canService, ILogger logger = null)
    {
        Id = id;
        DeviceId = deviceId;
        GroupCode = groupCode;
        _canService = canService;
        Logger = logger;
    }

    internal string InitZaxis()
    {
        var cmd = "ZI";
        ExecCommand(cmd);
        return cmd;
    }

    #region 移液枪动作执行指令

    internal string InitPump()
    {
        const string commandLine = "DI";
        // Initialising the pump clears the recorded tip type, so CurrentTipType reads as no tip
        // until TipInstall runs again.
        CurrentTipType = null;
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 安装枪头
    /// </summary>
    /// <param name="tipType">枪头类型内存编码</param>
    /// <param name="go">0,移液头保持在当前Z轴位置 1,移液头自动回到Z轴初始位置0</param>
    /// <returns></returns>
    internal string TipInstall(uint tipType = 7, uint go = 0)
    {
        // A new tip restarts both counters and the used volume from zero; DrainageNumberBySuck is
        // not reset here but is cleared by the next SuckFluid.
        SuckNumber = 0;
        DrainageNumber = 0;
        CurrentTipType = tipType;
        UsedVolumn = 0;
        // Fields are zero-padded, so tipType 7 and go 0 give GTtt07go00; a value above 99 widens
        // the field instead of being cut.
        string commandLine = $"GTtt{tipType:00}go{go:00}";
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string TipUninstall(uint go = 0)
    {
        string commandLine = $"GUgo{go:00}";
        // Only the tip type is cleared; the counters and UsedVolumn keep their values until the
        // next TipInstall.
        CurrentTipType = null;
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 枪头z轴的绝对移动
    /// </summary>
    /// <returns></returns>
    internal string MoveZaxis(uint distance, uint speedMode = 0)
    {
        // distance is padded to four digits, so 150 with speed mode 0 gives GZgy0150gw0.
        var commandLine = $"GZgy{distance:0000}gw{speedMode}";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    ///     吸液程序
    /// </summary>
    /// <param name="vol">体积</param>
    /// <param name="lq">液体编码</param>
    /// <param name="pos">吸液高度</param>
    /// <param name="ge">0,不执行减速过程 1,执行减速过程</param>
    /// <param name="go">0,移液头保持在当前Z轴位置 1,移液头自动回到Z轴初始位置0</param>
    /// <param name="lb">0,没有前置空气段 1,有前置空气段</param>
    /// <returns></returns>
    internal string SuckFluid(uint vol, uint lq, uint pos, uint ge = 0, uint go = 0, uint lb = 1)
    {
        // The same pos value fills both the zp and cf fields. With vol 50, lq 3, pos 1200 and the
        // defaults the command begins GAai00050ge00go00lq03gq1lb1zp1200cf1200.
        var commandLine = $"GAai{vol:00000}ge{ge:00}go{go:00}lq{lq:00}gq1lb{lb}zp{pos:0000}cf{pos:0000}ma00000mb00000dn00";
        ExecCommand(commandLine);
        // Counters change only after the frames are queued, so an exception from ExecCommand
        // leaves them untouched; each aspirate adds vol to UsedVolumn and restarts the
        // per-aspirate dispense count.
        SuckNumber += 1;
        UsedVolumn += vol;
        DrainageNumberBySuck = 0;
        // The label carries the running aspirate count, e.g. T2 after the second aspirate since
        // TipInstall.
        return $"{Name}_吸液_T{SuckNumber}_cmd:{commandLine}";
    }

    /// <summary>
    /// 排液程序
    /// </summary>
    /// <param name="vol"></param>
    /// <param name="lq"></param>
    /// <param name="pos"></param>
    /// <param name="ge">0,不执行减速过程 1,执行减速过程</param>
    /// <param name="go">0,移液头保持在当前Z轴位置 1,移液头自动回到Z轴初始位置0</param>
    /// <param name="lb">0,没有后置空气段 1,有后置空气段</param>
    /// <returns></returns>
    internal string DrainageFluid(uint vol, uint lq, uint pos, uint ge = 0, uint go = 0, uint lb = 0)
    {
        var commandLine = $"GDdi{vol:00000}ge{ge:00}go{go:00}lq{lq:00}gq0lb{lb}zp{pos:0000}cf{pos:0000}zm0ma00000mb00000dn00";
        ExecCommand(commandLine);
        DrainageNumber += 1;
        DrainageNumberBySuck += 1;
        // Mirrors the addition in SuckFluid: after aspirating 1 and 2 and dispensing 1, UsedVolumn
        // is 2.
        UsedVolumn -= vol;
        // Tagged with SuckNumber rather than DrainageNumber, so a dispense is labelled with the
        // aspirate it follows.
        return $"{Name}_分液_T{SuckNumber}_cmd:{commandLine}";
    }

    /// <summary>
    /// 读取液体配置
    /// </summary>
    /// <param name="fluidCode"></param>
    /// <returns></returns>
    internal string ReadFluidConfig(uint fluidCode)
    {
        var commandLine = $"GMlq{fluidCode:00}";
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string ReadFluidSuckCurveAsync(uint fluidCode)
    {
        var commandLine = $"GEgg{fluidCode:00}";
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string ReadFluidDrainageCurveAsync(uint fluidCode)
    {
        var commandLine = $"GIgh{fluidCode:00}";
        ExecCommand(commandLine);
        return commandLine;
    }

    #endregion

    #region 移液枪状态查询Status

    /// <summary>
    /// 检测枪头是否可用
    /// </summary>
    /// <returns></returns>
    internal string CheckExistsTip()
    {
        var commandLine = "RT";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 查询模块Z轴位置
    /// </summary>
    /// <returns></returns>
    internal string ReadZdistance()
    {
        var commandLine = "RZ";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 查询初始化状态
    /// </summary>
    /// <returns></returns>
    internal string ReadInitStatus()
    {
        var commandLine = "QW";
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string ReadLastError()
    {
        var commandLine = "VP";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 查询版本号和SN
    /// </summary>
    /// <returns></returns>
    internal string ReadVersionAndSerialNumber()
    {
        var commandLine = "QT";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 开启压力检测
    /// </summary>
    /// <returns></returns>
    internal string OnPressureCurve()
    {
        var commandLine = "QH";
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string OnClearError()
    {
        var commandLine = "DE";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 查询压力曲线
    /// </summary>
    /// <param name="li">压力数据的起点</param>
    /// <param name="ln">压力数据的点数</param>
    /// <returns></returns>
    internal string ReadPressureCurve(uint li, uint ln = 50)
    {
        var commandLine = $"QIli{li:0000}ln{ln:00}";
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string ReadParameter(QueryParameter queryParameter)
    {
        // The command text is whatever QueryParameter's ToString yields, with leading and trailing
        // whitespace removed.
        var commandLine = queryParameter.ToString().Trim();
        ExecCommand(commandLine);
        return commandLine;
    }

    #endregion

    internal void ExecCommand(string commandLine)
    {
        // Every command starts with a Kick frame of eight zero bytes and Index 0, queued before
        // any data frame.
        var kickFrame = new CanFrame
        {
            Id = Id,
            Mode = PackageType.Kick,
            Data = new byte[8],
            Index = 0
        };
        _canService.SendCanFrameList.TryAdd(kickFrame);
        // The command is cut into 7-character chunks, leaving the eighth byte of each frame for a
        // control byte.
        for (int i = 0, frameIndex = 0; i < commandLine.Length; i += 7, frameIndex++)
        {
            var frameData = new byte[8];
            //剩余的分包可用的数据
            var remaining = commandLine.Skip(i).ToArray();
            //提取每次符合条件的连续元素构成元素序列
            var chunk = remaining.Take(7).Select(Convert.ToByte).ToArray();
            Array.Copy(chunk, frameData, chunk.Length);
            // A non-final frame ends in 0x71 plus its index; the final frame ends in 0x80 plus
            // index+1 plus the chunk length shifted into the high nibble. For GTtt07go00 (10
            // chars) the first frame ends in 0x71 and the second, holding 3 chars, in 0x80+2+0x30
            // = 0xB2; DI alone ends in 0xA1, and an exact 7-char command in 0xF1.
            var indexMod = frameIndex >= 15 ? frameIndex - 16 : frameIndex;
            //最后一个字节为包序号，末包的高4位为有效数据长度
            frameData[7] = remaining.Length > 7 ? (byte)(0x71 + indexMod) : (byte)(0x80 + (indexMod + 1) + (remaining.Length << 4));

            // Data frames are numbered from 1 in Index, following the kick frame's 0.
            var frame = new CanFrame { Id = Id, Data = frameData, Mode = PackageType.Data, Index = frameIndex + 1 };
            _canService.SendCanFrameList.TryAdd(frame);
        }
    }

    /// <summary>
    /// 异步查询特殊的指令
    /// </summary>
    /// <param name="commandLine">可以附带多个指令发送序列</param>
    /// <param name="isAllResult">是否全量返回结果</param>
    /// <param name="isKeepReceive"></param>
    /// <param name="millisecondsTimeout"></param>
    /// <returns>接受返回：id,数据</returns>
    public async Task<IDictionary<uint, string>> QueryCommandAsync(
        string commandLine,
        bool isAllResult = true,
        bool isKeepReceive = false,
        double millisecondsTimeout = 8000)
    {
        Logger.LogInformation($"id:{Id}_cmd:{commandLine}");
        // The buffer is cleared before the frames are queued, so the clear cannot discard anything
        // this command produces.
        _canService.ClearBuffer();
        await Task.Delay(1);
        ExecCommand(commandLine);
        var idArray = new List<uint> { Id };
        // Only this item's Id is requested; the flags and the 8000 ms default timeout are passed
        // through unchanged.
        var resultData = await _canService.DecodeResultDataAsync(idArray, isAllResult, isKeepReceive,
            millisecondsTimeout);
        Logger.LogInformation($"{string.Join(",", resultData)}");
        return resultData;
    }
}

/// <summary>
/// One CAN frame as queued by ExecCommand; Str decodes all eight bytes as ASCII, including the
/// control byte and any zero padding.
/// </summary>
public class CanFrame
{
    public uint Id { get; set; }
    public PackageType Mode { get; set; }
    public byte[] Data { get; set; } = null!;
    public bool IsFinish { get; set; }
    public int Index { get; set; }

    /// <summary>
    /// 数据的ASCII字符串
    /// </summary>
    public string Str => Data == null ? "" : Encoding.ASCII.GetString(Data);

    /// <summary>
    /// Stamped once, in local time, when the frame object is created.
    /// </summary>
    public DateTime CreateTime { get; } = DateTime.Now;
}

/// <summary>
/// Interop struct whose two arrays are marshalled inline at fixed sizes of 10 and 20 bytes.
/// </summary>
public struct CHGDESIPANDPORT
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
    public byte[] szpwd;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
    public byte[] szdesip;

    public int desport;

    /// <summary>
    /// A default instance leaves both arrays null, so this must run before the fields are filled;
    /// it allocates them at the sizes the MarshalAs attributes declare.
    /// </summary>
    public void Init()
    {
        szpwd = new byte[10];
        szdesip = new byte[20];
    }
}
