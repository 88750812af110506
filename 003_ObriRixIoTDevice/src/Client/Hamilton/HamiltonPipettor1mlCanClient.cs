/*
 * Drives a 1 ml pipetting channel over a shared CAN service by turning each operation into an
 * ASCII command string and queuing it as CAN frames. Each public operation builds its string from
 * a fixed two-letter opcode and zero-padded parameters, then passes it to ExecuteCommand. It
 * returns a success result carrying the command text as soon as the frames are queued, not when
 * the device answers. ExecuteCommand queues a Kick frame and then data frames of seven characters
 * each into the service's PendingCanFrameList. QueryCommandAsync adds the reply side: it clears
 * the service buffer, sends, then awaits decoded results for this channel's Id.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.CAN;
using ObriRix.IoTDevice.Enums.Hamilton;
using ObriRix.IoTDevice.Interface;
using ObriRix.IoTDevice.Model.CAN;
using ObriRix.IoTDevice.Model.Paramter;
using ObriRix.IoTDevice.Model.Register;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ObriRix.IoTDevice.Client.Hamilton
{
    public class HamiltonPipettor1mlCanClient : IHamiltonPipettorCanClient
    {
        private readonly HamiltonCanClient _canService;

        private const double ZAxisStep = 0.01072765;
        private const double DAxisStep = 0.044711063;

        private readonly ILogger _logger;
        #region 配置
        /// <summary>
        /// 移液枪启用状态
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        public uint CanBoxPortId => _canService.CanPortId;
        public uint CanId => _canService.CanId;
        public string CanSerialNumber => _canService.CanSerialNumber;
        public HamiltonPipettorType PipettorType { get; }

        /// <summary>
        /// CAN frame Id stamped on every frame this client queues, and the only Id
        /// QueryCommandAsync asks the service to decode replies for.
        /// </summary>
        public uint Id { get; }
        public string RegisterKey { get; }

        public int SuckNumber { get; set; } = 0;
        public int DrainageNumber { get; set; } = 0;
        /// <summary>
        /// Counts dispenses since the last SuckFluid, which resets it to zero; InstallTip leaves it
        /// unchanged.
        /// </summary>
        public int DrainageNumberBySuck { get; set; } = 0;
        /// <summary>
        /// Volume aspirated minus volume dispensed, kept from going below zero by DrainageFluid;
        /// InstallTip resets it.
        /// </summary>
        public uint UsedVolume { get; set; } = 0;

        /// <summary>
        /// Set to null by InitializePump, InitializeSqueezerDrive and UninstallTip; nothing in this
        /// class gives it a value.
        /// </summary>
        public uint? CurrentTipType { get; set; } = null;

        private string Name => $"移液枪_SN:{CanSerialNumber}_Id:{Id}";

        #endregion

        #region 命令
        private readonly string _commandPattern = @"^\{.{1}CmdCode.{3}([A-Z]{2})";

        /// <summary>
        /// 额外数据
        /// </summary>
        public IDictionary<string, object> ValueDictionary { get; set; }
        #endregion

        public HamiltonPipettor1mlCanClient(uint id, string registerKey, HamiltonCanClient canService, ILogger? logger = null)
        {
            Id = id;
            RegisterKey = registerKey;
            _canService = canService;
            this._logger = logger;
        }
        public HamiltonPipettor1mlCanClient(PipettorConfig config, HamiltonCanClient canService, ILogger? logger = null)
            : this(config.Id, config.RegisterKey, canService, logger) { }

        #region 基础指令
        /// <summary>
        /// 初始化Z轴
        /// </summary>
        public IoTResult InitializeZAxis()
        {
            var command = $"ZI";
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

        /// <summary>
        /// 初始化泵
        /// </summary>
        public IoTResult InitializePump()
        {
            var command = $"DI";
            this.CurrentTipType = null;
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

        /// <summary>
        /// 初始化挤压杆
        /// </summary>
        public IoTResult InitializeSqueezerDrive()
        {
            var command = $"SI";
            this.CurrentTipType = null;
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }
        #endregion

        #region 
        /// <summary>
        /// 安装枪头（穿刺）
        /// </summary>
        public IoTResult InstallTip(uint za, uint zb, uint zg)
        {
            // Counters start over for each new tip; DrainageNumberBySuck and CurrentTipType are
            // left as they are.
            SuckNumber = 0;
            DrainageNumber = 0;
            UsedVolume = 0;

            StringBuilder command = new StringBuilder();
            // D5 pads each value to at least five digits without cutting longer ones, so za=120,
            // zb=300, zg=50 gives GTza00120zb00300zg00050, 23 characters, which ExecuteCommand
            // sends as four data frames.
            command.Append($"GT")
                    .AppendFormat("za{0:D5}", za).AppendFormat("zb{0:D5}", zb).AppendFormat("zg{0:D5}", zg);
            var cmd = command.ToString();
            ExecuteCommand(cmd);
            return IoTResult.Success(cmd);
        }

        /// <summary>
        /// 卸载Tip
        /// </summary>
        public IoTResult UninstallTip(uint za, uint zb, uint zg)
        {
            StringBuilder command = new StringBuilder();
            command.Append($"GU")
                    .AppendFormat("za{0:D5}", za).AppendFormat("zb{0:D5}", zb).AppendFormat("zg{0:D5}", zg);
            var cmd = command.ToString();
            // Cleared as soon as the command is built, whatever the device later reports.
            this.CurrentTipType = null;

            ExecuteCommand(cmd);
            return IoTResult.Success(cmd);

        }

        /// <summary>
        /// 移动Z轴
        /// </summary>
        public IoTResult MoveZAxis(uint distance, uint speedMode = 0)
        {
            StringBuilder command = new StringBuilder();
            // The distance follows gy directly, padded to four digits: distance 250 with speedMode
            // 0 gives GZgy0250gw0.
            command.Append($"GZ")
                    .Append($"gy")//时间
                    .AppendFormat("{0:D4}", distance)
                    .AppendFormat("gw{0}", speedMode);
            var cmd = command.ToString();
            ExecuteCommand(cmd);
            return IoTResult.Success(cmd);
        }

        /// <summary>
        /// 吸液L
        /// </summary>
        public IoTResult SuckFluid(uint vol, uint lq, uint pos,
            uint ge = 0, uint go = 0, uint lb = 1)
        {
            StringBuilder command = new StringBuilder();
            // pos is written twice, as zp and as cf, so the Z target and the speed switch point
            // are always equal here.
            command.Append($"GA")
                    .Append($"ai")//吸液过程中
                    .AppendFormat("{0:D5}", vol)//容量
                    .AppendFormat("ge{0:D2}", ge)//吸液时空气预吸量5
                    .AppendFormat("go{0:D2}", go)//空气间隙体积
                    .AppendFormat("lq{0:D2}", lq)//粘度等级
                    .Append($"gq1")//预分配后立即排放试剂
                    .AppendFormat("lb{0}", lb)//不附带空气
                    .AppendFormat("zp{0:D4}", pos)//Z轴移动位置
                    .AppendFormat("cf{0:D4}", pos)//Z轴切换速度点

                    .Append("ma00000mb00000dn00");//去污参数
            var cmd = command.ToString();
            ExecuteCommand(cmd);
            // Counters change right after queuing, so they count commands sent, not aspirations
            // the device confirmed.
            SuckNumber++;
            UsedVolume += vol;
            DrainageNumberBySuck = 0;
            return IoTResult.Success($"{Name}_吸液_T{SuckNumber}_cmd:{cmd}");
        }

        /// <summary>
        /// 排放L
        /// </summary>
        public IoTResult DrainageFluid(uint vol, uint lq, uint pos,
            uint ge = 0, uint go = 0, uint lb = 0)
        {
            StringBuilder command = new StringBuilder();
            command.Append($"GD")
                    .Append($"di")//分液过程中
                    .AppendFormat("{0:D5}", vol)//容量
                    .AppendFormat("ge{0:D2}", ge)//吸液时空气预吸量
                    .AppendFormat("go{0:D2}", go)//空气间隙体积
                    .AppendFormat("lq{0:D2}", lq)//粘度等级
                    .Append($"gq0")//预分配后立即排放试剂
                    .AppendFormat("lb{0}", lb)//不附带空气
                    .AppendFormat("zp{0:D4}", pos)//Z轴移动位置
                    .AppendFormat("cf{0:D4}", pos)//Z轴切换速度点
                    .Append($"zm0")
                    .Append("ma00000mb00000dn00");//去污参数

            var cmd = command.ToString();
            ExecuteCommand(cmd);
            DrainageNumber++;
            DrainageNumberBySuck++;
            // Subtracting at most the current total keeps the unsigned value from wrapping: with
            // UsedVolume 300 and vol 500 it becomes 0 rather than a huge number.
            UsedVolume -= Math.Min(vol, UsedVolume);
            // The tag uses SuckNumber, so each dispense is labelled with the aspiration it
            // follows.
            return IoTResult.Success($"{Name}_分液_T{SuckNumber}_cmd:{cmd}");
        }

        #endregion

        public IoTResult ReadFluidConfig(uint fluidCode)
        {
            // The 00 format gives at least two digits, so fluidCode 5 yields GMlq05.
            var command = $"GMlq{fluidCode:00}";
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

        public IoTResult ReadFluidSuckCurveAsync(uint fluidCode)
        {
            var command = $"GEgg{fluidCode:00}";
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

        public IoTResult ReadFluidDrainageCurveAsync(uint fluidCode)
        {
            var command = $"GIgh{fluidCode:00}";
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

        public IoTResult CheckExistsTip()
        {
            var command = $"RT";
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

        private void ExecuteCommand(string commandLine)
        {
            // Every command starts with a Kick frame of Index 0 and eight zero bytes, queued
            // before any data frame; an empty commandLine queues only this frame.
            var pendingCanFrameList = _canService.PendingCanFrameList;

            {
                CanFrame canFrame = new CanFrame();
                canFrame.Id = this.Id;
                canFrame.Mode = CanFrameType.Kick;
                canFrame.Data = new byte[8];
                canFrame.Index = 0;
                pendingCanFrameList.TryAdd(canFrame);
            }


            int i = 0;
            int frameCount = 0;
            while (i < commandLine.Length)//长度为8以下时为最后一帧
            {
                // A new array per frame, so a short last frame has zeros after its characters.
                var data = new byte[8];
                var remaining = commandLine.Skip(i).ToArray();
                // Convert.ToByte throws OverflowException on a character above 255, so commands
                // must use single-byte characters.
                var subArray = remaining.Take(7).Select(Convert.ToByte).ToArray();

                Array.Copy(subArray, data, subArray.Length);

                //标志位
                int indexArrayMod = frameCount >= 15 ? frameCount - 16 : frameCount;
                //分包总数量+此包编号
                //(7*(总包数-1)+8)转16进制相加
                if (remaining.Length > 7)
                {
                    // While more than seven characters remain, byte 7 is 113 plus the frame
                    // position: a 23-character command gets 113, 114 and 115 on its first three
                    // frames. From frameCount 15 the position term is frameCount minus 16.
                    data[7] = (byte)(113 + indexArrayMod);
                }
                else
                {
                    // The last frame also adds its character count shifted into the upper four
                    // bits: the fourth frame of that 23-character command holds 2 characters, so
                    // 129 + 3 + 32 = 164, and a lone ZI frame gives 129 + 0 + 32 = 161.
                    data[7] = (byte)(129 + indexArrayMod + (remaining.Length << 4));
                }

                // Index numbers data frames from 1, following the Kick frame's 0.
                _canService.PendingCanFrameList.TryAdd(
                    new CanFrame()
                    {
                        Id = this.Id,
                        Data = data,
                        Mode = CanFrameType.Data,
                        Index = frameCount + 1,
                    });
                i += 7;
                frameCount++;
            }
        }

        public async Task<IDictionary<uint, string>> QueryCommandAsync(
            string commandLine, bool isAllResult = true, bool isKeepReceive = false, double millisecondsTimeout = 8 * 1000)
        {
            // ClearBuffer runs before the frames are queued, and the one-millisecond delay yields
            // between clearing and sending.
            _canService.ClearBuffer();
            await Task.Delay(1);
            ExecuteCommand(commandLine);

            // The decode is limited to a one-element list holding this channel's Id; isAllResult,
            // isKeepReceive and the timeout, 8000 ms by default, pass through unchanged.
            var idArray = new uint[] { Id }.ToList();

            return await _canService.DecodeResultDataAsync(
                 idArray, isAllResult, isKeepReceive, millisecondsTimeout);


        }

        /// <summary>
        /// Explicit interface member forwarding to the private ExecuteCommand, so callers holding
        /// the interface can send a raw command line while the class surface keeps it hidden.
        /// </summary>
        void IHamiltonPipettorCanClient.ExecuteCommand(string commandLine)
        {
            this.ExecuteCommand(commandLine);
        }
    }
}
