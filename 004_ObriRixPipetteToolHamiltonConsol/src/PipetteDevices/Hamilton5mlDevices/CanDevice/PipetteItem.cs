/*
 * Drives one pipette channel, identified by Id, over a shared CAN service. Each operation builds a
 * short ASCII command made of a two-letter code and zero-padded fields. Some commands are built
 * from a JSON parameter object whose volume and height fields are first converted to step counts.
 * ExecCommand then cuts the text into 8-byte frames and queues them on the service. Most methods
 * only enqueue and return the command text; QueryCommandAsync alone clears the receive buffer,
 * sends and awaits decoded replies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ObriRix.Logger;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice;

public class PipetteItem
{
    /// <summary>
    /// Shared service: every command's frames go into its SendCanFrameList, and QueryCommandAsync
    /// clears and reads its receive side.
    /// </summary>
    private readonly CanService _canService;

    
    /// <summary>
    /// 名称
    /// </summary>
    private string Name => $"移液枪_SN:{CanSerialNumber}_Id:{Id}";
    /// <summary>
    /// can设备ID
    /// </summary>
    public uint DeviceId { get; }
    /// <summary>
    /// CAN设备 移液枪ID
    /// </summary>
    public uint Id { get; }
    /// <summary>
    /// Can设备序列号
    /// </summary>
    internal string CanSerialNumber { get; set; }

    /// <summary>
    /// 分吸类型 1:吸液，2：分液
    /// </summary>
    public int DrainageNumberBySuck { get; set; }

    /// <summary>
    /// 当前枪头类型
    /// </summary>
    public uint? CurrentTipType { get; set; }
    /// <summary>
    /// 使用液量
    /// </summary>
    public uint UsedVolumn { get; set; }

    public IDictionary<string, object> ValueDictionary { get; set; }

    /// <summary>
    /// 启用
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// 吸液次数
    /// </summary>
    public int SuckNumber { get; set; } = 0;

    /// <summary>
    /// 分液次数
    /// </summary>
    public int DrainageNumber { get; set; } = 0;

    /// <summary>
    /// Captures the two-letter code from JSON whose first key is CmdCode. In {"CmdCode":"MG",...}
    /// the one character after { is the quote, the three after CmdCode are ":", and MG is captured.
    /// A different key order or a lowercase code fails the match.
    /// </summary>
    private string pattern = "^\\{.{1}CmdCode.{3}([A-Z]{2})";

    /// <summary>
    /// Optional; every log call goes through ?. so a null logger just skips logging.
    /// </summary>
    internal ILogger? Logger;

    internal PipetteItem(uint id, uint deviceId, CanService canService, ILogger? logger = null)
    {
        Id = id;
        DeviceId = deviceId;
        _canService = canService;
        Logger = logger;
    }

    /// <summary>
    /// Like the other command builders, this only queues the frames and returns the command text;
    /// no reply is awaited here.
    /// </summary>
    internal string InitZaxis()
    {
        var commandLine = "ZI";
        Logger?.LogDebug($"{Name} Z轴初始化 cmd:{commandLine}");
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// Pump initialisation forgets the current tip type, as do squeezer initialisation and tip
    /// removal.
    /// </summary>
    internal string InitPump()
    {
        var commandLine = "DI";
        CurrentTipType = null;
        Logger?.LogDebug($"{Name} 泵初始化 cmd:{commandLine}");
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string InitSqueezerDrive()
    {
        var commandLine = "SI";
        CurrentTipType = null;
        Logger?.LogDebug($"{Name} 套筒初始化 cmd:{commandLine}");
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// Counters restart from zero at each tip pickup. Fields are padded to five digits, so za
    /// 30000, zb 33700, zg 33700 give "MCza30000zb33700zg33700".
    /// </summary>
    internal string TipInstall(uint za, uint zb, uint zg)
    {
        SuckNumber = 0;
        DrainageNumber = 0;
        UsedVolumn = 0;
        var commandLine = $"MCza{za:00000}zb{zb:00000}zg{zg:00000}";
        Logger?.LogDebug($"{Name} Tip头安装 cmd:{commandLine}");
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string TipUninstall(uint za, uint zb, uint zg)
    {

        var commandLine = $"MDza{za:00000}zb{zb:00000}zg{zg:00000}";
        CurrentTipType = null;
        Logger?.LogDebug($"{Name} Tip头卸载 cmd:{commandLine}");
        ExecCommand(commandLine);
        return commandLine;
    }

    internal string MoveZaxis(uint distance)
    {
        // Distance is padded to five digits, e.g. 2300 becomes "ZAza02300". The log line is
        // written after queuing.
        var commandLine = $"ZAza{distance:00000}";
        ExecCommand(commandLine);
        Logger?.LogDebug($"{Name} 移动Z轴 cmd:{commandLine}");
        return commandLine;
    }

    /// <summary>
    /// Divisors that turn Z heights (z_step) and volumes (d_step) into the integer step counts sent
    /// to the device; see CalcDaAndZiStepValue.
    /// </summary>
    private const double z_step = 0.01072765;
    private const double d_step = 0.044711063;

    /// <summary>
    /// Picks the suck variant by number (1 Mg, 2 Me, 3 Ma), deserialises its JSON and converts da
    /// to steps, plus zi for types 2 and 3. It sends only when CheckValues returns an empty or
    /// whitespace message; otherwise that message is returned and nothing is queued. SuckNumber is
    /// read for the log text but not changed.
    /// </summary>
    internal string SuckFluidV2(int suckType, string json)
    {
        var commandLine = "";
        var msg = "";
        switch (suckType)
        {
            case 1://M1吸液
                var mg = System.Text.JsonHelper.FromJson<SuckFluidByMg>(json);
                var mgSteps = CalcDaAndZiStepValue(mg.da, 0);
                mg.da = mgSteps.da;
                msg = mg.CheckValues();
                commandLine = mg.GetCommandLine();
                break;
            case 2://M2吸液
                var me = System.Text.JsonHelper.FromJson<SuckFluidByMe>(json);
                // A zi of 0 stays 0 because CalcDaAndZiStepValue skips the division for it.
                var meSteps = CalcDaAndZiStepValue(me.da, me.zi);
                me.da = meSteps.da;
                me.zi = meSteps.zi;
                msg = me.CheckValues();
                commandLine = me.GetCommandLine();
                break;
            case 3://M3吸液
                var ma = System.Text.JsonHelper.FromJson<SuckFluidByMa>(json);
                var maSteps = CalcDaAndZiStepValue(ma.da, ma.zi);
                ma.da = maSteps.da;
                ma.zi = maSteps.zi;
                msg = ma.CheckValues();
                commandLine = ma.GetCommandLine();
                break;
            default:
                msg = "不存在的吸液类型 " + suckType;
                break;
        }
        if (string.IsNullOrWhiteSpace(msg))
        {
            ExecCommand(commandLine);
            Logger?.LogDebug($"{Name}_吸液_T{SuckNumber}_cmd:{commandLine}");
            return $"{Name}_吸液_T{SuckNumber}_cmd:{commandLine}";
        }
        else
        {
            return msg;
        }

    }

    /// <summary>
    /// Same flow as the numbered overload, but the variant comes from the JSON's CmdCode via
    /// pattern. A non-zero volumn replaces da before conversion, so it must be in the same units as
    /// the JSON da. JSON without a matching CmdCode returns an error string and sends nothing.
    /// </summary>
    internal string SuckFluidV2(string json, uint volumn = 0)
    {
        string cmd = "";
        Regex regex = new Regex(pattern);
        Match match = regex.Match(json);
        if (!match.Success)
        {
            return "指令类型错误";
        }
        cmd = match.Groups[1].Value;
        string commandLine = "";
        string? msg = "";
        switch (cmd)
        {
            case "MG"://M1吸液
                var mg = System.Text.JsonHelper.FromJson<SuckFluidByMg>(json);
                if (volumn != 0)
                {
                    mg.da = volumn;
                }
                var mgSteps = CalcDaAndZiStepValue(mg.da, 0);
                mg.da = mgSteps.da;
                msg = mg.CheckValues();
                commandLine = mg.GetCommandLine();
                break;
            case "ME"://M2吸液
                var me = System.Text.JsonHelper.FromJson<SuckFluidByMe>(json);
                if (volumn != 0)
                {
                    me.da = volumn;
                }
                var meSteps = CalcDaAndZiStepValue(me.da, me.zi);
                me.da = meSteps.da;
                me.zi = meSteps.zi;
                msg = me.CheckValues();
                commandLine = me.GetCommandLine();
                break;
            case "MA"://M3吸液
                var ma = System.Text.JsonHelper.FromJson<SuckFluidByMa>(json);
                if (volumn != 0)
                {
                    ma.da = volumn;
                }
                var maSteps = CalcDaAndZiStepValue(ma.da, ma.zi);
                ma.da = maSteps.da;
                ma.zi = maSteps.zi;
                msg = ma.CheckValues();
                commandLine = ma.GetCommandLine();
                break;
            default:
                msg = "不存在的吸液类型 " + cmd;
                break;
        }
        if (string.IsNullOrWhiteSpace(msg))
        {
            ExecCommand(commandLine);
            Logger?.LogDebug($"{Name}_吸液_T{SuckNumber}_cmd:{commandLine}");
            return $"{Name}_吸液_T{SuckNumber}_cmd:{commandLine}";
        }
        else
        {
            return msg;
        }

    }

    /// <param name="da">设计吸液量 单位：ml  </param>
    /// <param name="zd">吸液速度 设置吸液速率   </param>
    /// <param name="zc">抽吸习惯位置 枪头空气缓冲量，</param>
    /// <param name="zh">液面检测终点位置  默认15200 /100um</param>
    /// <param name="zi">吸液结束高度  范围15200..33700 135.2mm时可吸入4mL /100um</param>
    /// <param name="df">工作电容调谐   </param>
    /// <param name="dv">dg 去风液容量</param>
    internal string SuckFluid(uint da, uint zd = 0, uint zc = 3300, uint zh = 15200, uint zi = 8, uint df = 8000, uint dv = 20000)
    {
        //计算十进制数
        uint dec_da = (uint)(da / d_step);
        // Both inputs are truncated to steps: the default zi 8 gives 8 / 0.01072765 ≈ 745.7, sent
        // as 745.
        uint dec_zi = (uint)(zi / z_step);

        var commandLine = "";

        commandLine = "MEda050000zd00000zk00000gx10000zh15200zc23000zi0080df002500dg0020to001bl1gq0ps1dm000000dn00dv06000";
        commandLine = "MEda223650dc0000zd00000zk00600gx06180zh15200zc33700zi7457zg23000df000300dg0020zq0280to001dj0bl1gq0ps1dm000000dn00zy00000do22350dv06000zu01000";
        // Assignments run in order, so dg set to 3000 here is later replaced by 100, and 100 is
        // what CheckValues and GetCommandLine see.
        SuckFluidByMe obj = new SuckFluidByMe(dec_da)
        {
            zd = zd,
            zh = zh,
            zc = zc,
            zi = dec_zi,
            df = df,
            dv = dv,
            zu = 5000,
            dg = 3000
        };
        obj.gq = 1;
        obj.bl = 1;
        obj.to = 10;

        obj.dg = 100;
        var msg = obj.CheckValues();//检查配置参数是否有效
        if (string.IsNullOrWhiteSpace(msg))
        {
            commandLine = obj.GetCommandLine();
            ExecCommand(commandLine);
            // Counters change only after a valid send: SuckNumber rises by one and
            // DrainageNumberBySuck is reset. UsedVolumn grows by the step count rather than da, so
            // da 1 adds 22.
            SuckNumber++;
            UsedVolumn += dec_da;
            DrainageNumberBySuck = 0;
            Logger?.LogDebug($"{Name}_吸液_T{SuckNumber}_cmd:{commandLine}");
            return $"{Name}_吸液_T{SuckNumber}_cmd:{commandLine}";
        }
        else
        {
            Logger?.LogDebug($"{Name} 吸液参数有误。err: {msg}");
            return $"{Name}_吸液参数有误.err:{msg}";
        }
    }

    /// <summary>
    /// Type 1 sends the ML object as deserialised. Type 2 converts db to steps through the da slot
    /// of CalcDaAndZiStepValue and writes back only db, so mh.za keeps its JSON value. Unknown
    /// types return a message without sending.
    /// </summary>
    internal string DrainageFluidV2(int drainageType, string json)
    {
        var commandLine = "";
        var msg = "";
        switch (drainageType)
        {
            case 1://MLdump
                var ml = System.Text.JsonHelper.FromJson<DrainageFluidByMl>(json);
                msg = ml.CheckValues();
                commandLine = ml.GetCommandLine();
                break;
            case 2://MHdump
                var mh = System.Text.JsonHelper.FromJson<DrainageFluidByMh>(json);
                var mhSteps = CalcDaAndZiStepValue(mh.db, mh.za);
                mh.db = mhSteps.da;
                msg = mh.CheckValues();
                commandLine = mh.GetCommandLine();
                break;
            default:
                msg = "不存在的分液类型 " + drainageType;
                break;
        }
        if (string.IsNullOrWhiteSpace(msg))
        {
            ExecCommand(commandLine);
            Logger?.LogDebug($"{Name}_分液_T{SuckNumber}_cmd:{commandLine}");
            return $"{Name}_分液_T{SuckNumber}_cmd:{commandLine}";
        }
        else
        {
            return msg;
        }
    }

    /// <summary>
    /// Dispatches on the JSON's CmdCode: ML is validated and sent as deserialised, and any other
    /// code returns a message with nothing queued.
    /// </summary>
    internal string DrainageFluidV2(string json, uint volumn = 0)
    {
        var commandLine = "";
        var msg = "";
        string cmd = "";
        Regex regex = new Regex(pattern);
        Match match = regex.Match(json);
        if (!match.Success)
        {
            return "指令类型错误";
        }
        cmd = match.Groups[1].Value;
        switch (cmd)
        {
            case "ML"://MLdump
                var ml = System.Text.JsonHelper.FromJson<DrainageFluidByMl>(json);
                msg = ml.CheckValues();
                commandLine = ml.GetCommandLine();
                break;
            case "MH":
                msg = "一吸多分暂未完成";
                break;
            default:
                msg = "不存在的分液类型 " + cmd;
                break;
        }
        if (string.IsNullOrWhiteSpace(msg))
        {
            ExecCommand(commandLine);
            Logger?.LogDebug($"{Name}_分液_T{SuckNumber}_cmd:{commandLine}");
            return $"{Name}_分液_T{SuckNumber}_cmd:{commandLine}";
        }
        else
        {
            return msg;
        }
    }

    /// <summary>
    /// The cast to uint truncates toward zero: da 1 gives 1 / 0.044711063 ≈ 22.37, so 22, and zi 8
    /// gives 745. A zi of 0 returns 0 without dividing, and any da below d_step also yields 0.
    /// </summary>
    internal static (uint da, uint zi) CalcDaAndZiStepValue(uint da, uint zi)
    {
        //计算十进制数
        uint dec_da = (uint)(da / d_step);
        if (zi != 0)
        {
            uint dec_zi = (uint)(zi / z_step);
            return new(dec_da, dec_zi);
        }
        return new(dec_da, 0);
    }

    /// <param name="db">分液量 实现分液量 单位：ml value(5) </param>
    /// <param name="mode">分液类型 单次，一份一吸</param>
    /// <param name="dd">排液时间 时间为 X*0.01=实际时间 单位秒 value(10)</param>
    /// <param name="za">拾取Tip起始位置 value(5)</param>
    /// <param name="zh">液位探针停止位置 value(15000)</param>
    /// <param name="zg">拾取Tip头停止位置 value(15000)</param>
    internal string DrainageFluid(uint db, string mode = "MH", uint dd = 100, uint za = 2300, uint zh = 1520, uint zg = 3370)
    {
        // Inputs are scaled by 10 before validation, and zb copies za. The defaults za 2300, zh
        // 1520 and zg 3370 go out as za and zb 23000, zh 15200 and zg 33700. Unlike SuckFluid, no
        // counter changes here.
        uint zb = za;
        var commandLine = "MHdb025000dd999za23000zb23000ze00000zk00000gx10000zh15200zg23000dg0020to000bl0dv35000du00000";
        DrainageFluidByMl obj = new DrainageFluidByMl()
        {
            za = za * 10,
            zb = zb * 10,
            zh = zh * 10,
            zg = zg * 10
        };
        obj.dr = 600;//去风液次数
        obj.zu = 10000;//模式5下间隙运动参数，包括间隙归零速率、吸液后排液速度
        obj.du = 40000;//工作电容
        obj.dg = 500;//吸液至排液最低语速的上升沿时间X*100=实际时间
        var msg = obj.CheckValues();//检查配置参数是否有效
        if (string.IsNullOrWhiteSpace(msg))
        {
            commandLine = obj.GetCommandLine();
            ExecCommand(commandLine);
            return $"{Name}_分液_T{SuckNumber}_cmd:{commandLine}";
        }
        else
        {
            Logger?.LogDebug($"{Name}_吸液参数有误。err: {msg}");
            return $"{Name}_吸液参数有误.err:{msg}";
        }
    }

    #region ReadCommandAsync
    internal string ReadFluidConfig(uint fluidCode)
    {
        // The fluid code is padded to two digits, e.g. 3 gives "GMlq03". This and the next two
        // builders run synchronously and only queue the request.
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

    internal string CheckExistsTip()
    {
        var commandLine = $"RT";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 切换压力反馈 - 单次吸排液过程中的压力反馈关闭
    /// </summary>
    internal string OnPressureCurve()
    {
        var commandLine = $"QH";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 清除错误
    /// </summary>
    internal string OnClearError()
    {
        var commandLine = $"DE";
        ExecCommand(commandLine);
        return commandLine;
    }

    /// <summary>
    /// 获取压力值
    /// </summary>
    /// <param name="li">启动偏移（po*50ms）</param>
    /// <param name="ln">样本请求大小（CD=1Sss）</param>
    internal string ReadPressureCurve(uint li, uint ln = 50)
    {
        // li takes four digits and ln two, so li 12 with the default ln 50 gives "QIli0012ln50".
        var commandLine = $"QIli{li:0000}ln{ln:00}";
        ExecCommand(commandLine);
        return commandLine;
    }
    /// <summary>
    /// 获取Tip头定位值
    /// </summary>
    internal string ReadZdistance()
    {
        var commandLine = $"RZ";
        ExecCommand(commandLine);
        return commandLine;
    }
    /// <summary>
    /// 读取枪是否完成初始化
    /// </summary>
    internal string ReadInitStatus()
    {
        var commandLine = $"QW";
        ExecCommand(commandLine);
        return commandLine;
    }
    /// <summary>
    /// 读取最近出现什么错误
    /// </summary>
    internal string ReadLastError()
    {
        var commandLine = $"VP";
        ExecCommand(commandLine);
        return commandLine;
    }
    /// <summary>
    /// 读取版本
    /// </summary>
    internal string ReadVersionAndSerialNumber()
    {
        var commandLine = $"QT";
        ExecCommand(commandLine);
        return commandLine;
    }
    internal string ReadParameter(QueryParameter queryParameter)
    {
        // The query object's own string form, trimmed, is the whole command line.
        var commandLine = queryParameter.ToString().Trim();
        ExecCommand(commandLine);
        return commandLine;
    }
    #endregion

    /// <summary>
    /// Queues a kick frame with eight zero bytes and Index 0, then one data frame per seven
    /// characters of commandLine. An empty command queues only the kick frame.
    /// </summary>
    internal void ExecCommand(string commandLine)
    {
        var kickFrame = new CanFrame
        {
            Id = Id,
            Mode = PackageType.Kick,
            Data = new byte[8],
            Index = 0,
        };
        _canService.SendCanFrameList.TryAdd(kickFrame);
        for (int i = 0, frameIndex = 0; i < commandLine.Length; i += 7, frameIndex++)
        {
            var frameData = new byte[8];
            var remaining = commandLine.Skip(i).ToArray();
            // Each character becomes one byte. The last chunk may be shorter, leaving the rest of
            // bytes 0 to 6 zero.
            var chunk = remaining.Take(7).Select(Convert.ToByte).ToArray();
            Array.Copy(chunk, frameData, chunk.Length);
            // From frameIndex 15 on, 16 is subtracted from the counter before it goes into the
            // control byte.
            var indexMod = frameIndex >= 15 ? frameIndex - 16 : frameIndex;
            // Byte 7 is 0x71 plus the counter while more than seven characters remain. Otherwise
            // it is 0x81 plus the counter plus the remaining length shifted left four bits. For
            // "ZI" the only frame gets 0x81 + 0x20 = 0xA1. The 23-character tip-install command
            // gets 0x71, 0x72, 0x73 and finally 0x81 + 3 + 0x20 = 0xA4.
            frameData[7] = remaining.Length > 7 ? (byte)(0x71 + indexMod) : (byte)(0x81 + indexMod + (remaining.Length << 4));
            _canService.SendCanFrameList.TryAdd(new CanFrame
            {
                Id = Id,
                Data = frameData,
                Mode = PackageType.Data,
                Index = frameIndex + 1,
            });
        }
    }

    /// <summary>
    /// The receive buffer is cleared first so earlier frames are not decoded as this reply, and a 1
    /// ms delay yields before the command is queued. DecodeResultDataAsync is then awaited for this
    /// Id alone, with the flags and timeout (8000 by default) passed through. The decoded
    /// dictionary is logged and returned unchanged.
    /// </summary>
    public async Task<IDictionary<uint, string>> QueryCommandAsync(string commandLine, bool isAllResult = true,
        bool isKeepReceive = false, double millisecondsTimeout = 8000)
    {
        Logger?.LogInformation($"id:{Id}_cmd:{commandLine}");
        _canService.ClearBuffer();
        await Task.Delay(1);
        ExecCommand(commandLine);

        var idArray = new List<uint>
        {
            Id
        };
        var resultData = await _canService.DecodeResultDataAsync(idArray, isAllResult, isKeepReceive, millisecondsTimeout);
        Logger?.LogInformation(string.Join(",", resultData));
        return resultData;
    }
}
