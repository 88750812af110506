/*
 * Drives a 5 ml pipetting channel over a shared CAN service, sending ASCII command strings as
 * queued CAN frames in the same framing as the 1 ml client but with its own opcodes. Tip, axis and
 * init calls build fixed strings. Aspirate and dispense calls take a JSON body instead and pick a
 * parameter model by a type code. Aspirate calls also convert volume and Z values to motor steps
 * with HandleArgs. The model's CheckValues result decides whether its command line is queued:
 * blank means send, anything else comes back as a failed result with nothing queued.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.CAN;
using ObriRix.IoTDevice.Model.CAN;
using ObriRix.IoTDevice.Model.Paramter;
using ObriRix.IoTDevice.Model.Register;
using ObriRix.IoTDevice.Enums.Hamilton;
using Microsoft.Extensions.Logging;
using ObriRix.IoTDevice.Model.CAN.HamiltonHelpers;
using Newtonsoft.Json;
using ObriRix.IoTDevice.Interface;

namespace ObriRix.IoTDevice.Client.Hamilton
{
    public class HamiltonPipettor5mlCanClient : IHamiltonPipettorCanClient
    {
        private readonly HamiltonCanClient _canService;

        /// <summary>
        /// Length of one Z-axis step; HandleArgs divides by it, so a zi of 10 becomes 932 steps.
        /// </summary>
        private const double Z_AXIS_STEP = 0.01072765;
        /// <summary>
        /// Amount per D-axis step; HandleArgs turns a da of 100 into 2236 steps.
        /// </summary>
        private const double D_AXIS_STEP = 0.044711063;

        #region 配置
        /// <summary>
        /// 移液枪启用状态
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        public uint CanBoxPortId => _canService.CanPortId;
        public uint CanId => _canService.CanId;
        public string CanSerialNumber => _canService.CanSerialNumber;
        public HamiltonPipettorType PipettorType { get; }

        public uint Id { get; }
        public string RegisterKey { get; }

        public int SuckNumber { get; set; } = 0;
        public int DrainageNumber { get; set; } = 0;
        public int DrainageNumberBySuck { get; set; } = 0;
        public uint UsedVolume { get; set; } = 0;

        public uint? CurrentTipType { get; set; } = null;

        #endregion

        #region 命令
        /// <summary>
        /// Matches only JSON that begins with the CmdCode property and no whitespace: for
        /// {"CmdCode":"MG",...} the one character is the quote, the three are ":" and the group
        /// captures MG.
        /// </summary>
        private readonly string _commandPattern = @"^\{.{1}CmdCode.{3}([A-Z]{2})";

        /// <summary>
        /// 额外数据
        /// </summary>
        public IDictionary<string, object> ValueDictionary { get; set; }
        #endregion
        /// <summary>
        /// Optional; DispFluid calls it null-conditionally, so a client built without a logger logs
        /// nothing.
        /// </summary>
        internal Microsoft.Extensions.Logging.ILogger? Logger;
        public HamiltonPipettor5mlCanClient(uint id, string registerKey, HamiltonCanClient canService, ILogger? logger = null)
        {
            Id = id;
            RegisterKey = registerKey;
            _canService = canService;
            this.Logger = logger;
        }
        public HamiltonPipettor5mlCanClient(PipettorConfig config, HamiltonCanClient canService, ILogger? logger = null)
           : this(config.Id, config.RegisterKey, canService, logger) { }

        /// <summary>
        /// Used as a prefix in DispFluid's log line and result message.
        /// </summary>
        private string Name => $"移液枪_SN:{CanSerialNumber}_Id:{Id}";

        /// <summary>
        /// 检测枪头是否已经安装
        /// </summary>
        public IoTResult CheckExistsTip()
        {
            var command = $"RT";
            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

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

        /// <summary>
        /// 安装枪头（穿刺）
        /// </summary>
        public IoTResult InstallTip(uint za, uint zb, uint zg)
        {
            // Counters start over for a new tip; the JSON aspirate and dispense methods in this
            // class do not change them, so DispFluid's T number shows whatever SuckNumber was last
            // set to.
            SuckNumber = 0;
            DrainageNumber = 0;
            UsedVolume = 0;

            StringBuilder command = new StringBuilder();
            // Same layout as the 1 ml install but with opcode MC; za=120 gives za00120.
            command.Append($"MC")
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
            command.Append($"MD")
                    .AppendFormat("za{0:D5}", za).AppendFormat("zb{0:D5}", zb).AppendFormat("zg{0:D5}", zg);
            var cmd = command.ToString();
            // Cleared as soon as the command is built, whatever the device later reports.
            this.CurrentTipType = null;

            ExecuteCommand(cmd);
            return IoTResult.Success(cmd);
        }

        public IoTResult MoveZAxis(uint distance)
        {

            // The distance is sent as given, without HandleArgs; D5 makes 1200 into ZAza01200.
            var command = $"ZAza{distance:D5}";

            ExecuteCommand(command);
            return IoTResult.Success(command);
        }

        /// <summary>
        /// Type 1 uses SuckFluidByMg, 2 SuckFluidByMe, 3 SuckFluidByMa. Malformed JSON makes
        /// JsonConvert throw out of this method instead of returning a failed result.
        /// </summary>
        public IoTResult SuckFluid(int suckType, string json)
        {
            string command = "";
            string errorMessage = "";
            switch (suckType)
            {
                case 1:
                    // For this model only da goes through HandleArgs; zi is passed as 0 and the
                    // second result discarded, so its Z fields keep their JSON values.
                    var mg = JsonConvert.DeserializeObject<SuckFluidByMg>(json);

                    (mg.da, var _) = HandleArgs(mg.da, 0);

                    errorMessage = mg.CheckValues();

                    command = mg.GetCommandLine();

                    break;
                case 2:
                    // da and zi are converted in place, so the JSON holds raw values and the model
                    // sends steps: da 100 and zi 10 become 2236 and 932.
                    var me = JsonConvert.DeserializeObject<SuckFluidByMe>(json);
                    (me.da, me.zi) = HandleArgs(me.da, me.zi);

                    errorMessage = me.CheckValues();
                    command = me.GetCommandLine();
                    break;
                case 3:
                    var ma = JsonConvert.DeserializeObject<SuckFluidByMa>(json);
                    (ma.da, ma.zi) = HandleArgs(ma.da, ma.zi);
                    errorMessage = ma.CheckValues();

                    command = ma.GetCommandLine();

                    break;
                default:
                    // An unknown type leaves command empty and sets the message, so the check
                    // below fails and nothing is queued.
                    errorMessage = $"不存在的吸液类型 {suckType}";
                    break;
            }
            // IsNullOrWhiteSpace treats a null, empty or blank CheckValues result as a pass.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                ExecuteCommand(command);
                return IoTResult.Success(command);
            }
            return IoTResult.Fail(errorMessage);
        }

        /// <summary>
        /// Same flow as the numeric overload, but the model comes from the two letters
        /// _commandPattern captures, and a nonzero volume replaces the JSON da before conversion:
        /// volume 50 gives 50 / 0.044711063 ≈ 1118.3, truncated to 1118 steps.
        /// </summary>
        public IoTResult SuckFluid(string json, uint volume = 0)
        {
            string command = "";
            string errorMessage = "";
            // A body that does not start exactly with the CmdCode property fails here, before any
            // deserialization.
            var match = Regex.Match(json, _commandPattern);
            if (!match.Success)
            {
                return IoTResult.Fail("指令类型错误");
            }
            var cmdType = match.Groups[1].Value;
            switch (cmdType)
            {
                case "MG":
                    var mg = JsonConvert.DeserializeObject<SuckFluidByMg>(json);
                    (mg.da, var _) = HandleArgs(volume == 0 ? mg.da : volume, 0);

                    errorMessage = mg.CheckValues();

                    command = mg.GetCommandLine();


                    break;
                case "ME":
                    var me = JsonConvert.DeserializeObject<SuckFluidByMe>(json);
                    (me.da, me.zi) = HandleArgs(volume == 0 ? me.da : volume, me.zi);

                    errorMessage = me.CheckValues();
                    command = me.GetCommandLine();

                    break;
                case "MA":
                    var ma = JsonConvert.DeserializeObject<SuckFluidByMa>(json);
                    (ma.da, ma.zi) = HandleArgs(volume == 0 ? ma.da : volume, ma.zi);
                    errorMessage = ma.CheckValues();

                    command = ma.GetCommandLine();


                    break;
                default:
                    errorMessage = $"不存在的吸液类型 {cmdType}";
                    break;
            }
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                ExecuteCommand(command);

                return IoTResult.Success(command);
            }
            return IoTResult.Fail(errorMessage);
        }

        internal IoTResult DispFluid(string json, uint volumn = 0)
        {
            string command = "";
            string errorMessage = "";
            string? cmdType = "";
            var match = Regex.Match(json, _commandPattern);
            if (!match.Success)
                return IoTResult.Fail("指令类型错误");
            cmdType = match.Groups[1].Value;

            switch (cmdType)
            {
                case "ML":
                    // The ML model is validated and sent as deserialized, with no HandleArgs
                    // conversion.
                    var ml = JsonConvert.DeserializeObject<DrainageFluidByMl>(json);
                    errorMessage = ml.CheckValues();
                    command = ml.GetCommandLine();
                    break;
                case "MH":

                    errorMessage = $"一吸多分暂未完成";
                    break;
                default:
                    errorMessage = $"不存在的分液类型 {cmdType}";
                    break;

            }
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                ExecuteCommand(command);
                // Logged only after the frames are queued, with the same text the result returns.
                Logger?.LogDebug($"{Name}_分液_T{SuckNumber}_cmd:{command}");
                return IoTResult.Success($"{Name}_分液_T{SuckNumber}_cmd:{command}");
            }
            return IoTResult.Fail(errorMessage);
        }



        private void ExecuteCommand(string commandLine)
        {
            // Same framing as the 1 ml client: a Kick frame with Index 0 and eight zero bytes
            // comes first.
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
            // Each pass puts seven characters in bytes 0 to 6 and a flag in byte 7; ZAza01200, 9
            // characters, becomes one frame flagged 113 and a last frame of 2 characters flagged
            // 129 + 1 + 32 = 162.
            while (i < commandLine.Length)//长度为8以下时为最后一帧
            {
                var data = new byte[8];
                var remaining = commandLine.Skip(i).ToArray();
                // Convert.ToByte throws OverflowException on a character above 255.
                var subArray = remaining.Take(7).Select(Convert.ToByte).ToArray();

                Array.Copy(subArray, data, subArray.Length);

                //标志位
                int indexArrayMod = frameCount >= 15 ? frameCount - 16 : frameCount;
                //分包总数量+此包编号
                //(7*(总包数-1)+8)转16进制相加
                if (remaining.Length > 7)
                {
                    data[7] = (byte)(113 + indexArrayMod);
                }
                else
                {
                    // The last frame's character count sits in the upper four bits of the flag.
                    data[7] = (byte)(129 + indexArrayMod + (remaining.Length << 4));
                }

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

        /// <summary>
        /// Divides each value by its step size and truncates toward zero through the uint cast: da
        /// 100 gives 2236.58, sent as 2236, and zi 10 gives 932.17, sent as 932; a zi of 0 returns
        /// 0 without dividing.
        /// </summary>
        private static (uint da, uint zi) HandleArgs(uint da, uint zi)
        {
            var daResult = (uint)(da / D_AXIS_STEP);
            var ziResult = zi == 0 ? 0 : (uint)(zi / Z_AXIS_STEP);
            return (daResult, ziResult);
        }

        /// <summary>
        /// Explicit interface member forwarding to the private ExecuteCommand, giving interface
        /// callers raw command access.
        /// </summary>
        void IHamiltonPipettorCanClient.ExecuteCommand(string commandLine)
        {
            this.ExecuteCommand(commandLine);
        }
    }
}
