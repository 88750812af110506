/*
 * Decodes a shaker's status. Two 16-bit words are joined into one 32-bit code, and its bits set
 * the running, heating and warning flags, with warnings turned into messages through warningTable.
 * Temperature and speed pass through unchanged. The target and limit properties are not set by the
 * constructor and must be assigned separately.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Model.BLEntitys;
using System.Collections.Generic;
using TouchSocket.Core;

namespace ObriRix.IoTDevice.Model.Result
{
    public class ZhiChuShakerState
    {

        public ZhiChuShakerState(ushort[] state, double temp, ushort rpm)
        {
            // With fewer than two words the constructor returns at once. All flags then stay
            // false, temperature and speed stay zero, and WarningMsgs stays null.
            if (state.Length < 2) return;

            var devState = state[0];
            var alterState = state[1];
            // The second word is shifted into the upper 16 bits. For example, [0x0020, 0x0001]
            // gives 0x00010020, which sets IsRunning through bit 5 and adds the bit 16
            // hardware-error message.
            var code = (alterState << 16) + devState;

            IsRunning = BitHelper.CheckBitValue(code, 5);
            IsHeating = BitHelper.CheckBitValue(code, 1);
            // Bit 8 is tested on the second word by itself, which is bit 24 of the combined code.
            // It is not part of warningTable.
            IsStop = BitHelper.CheckBitValue(alterState, 8);
            WarningMsgs = new List<string>();
            // Each set bit whose position is a key in the table adds its message. Set bits that
            // are not keys add nothing.
            warningTable.ForEach(p =>
            {
                if (BitHelper.CheckBitValue(code, p.Key))
                    WarningMsgs.Add(p.Value);
            });

            IsWarning = WarningMsgs.Count > 0;

            CurrentTemp = temp;
            CurrentRPM = rpm;
        }

        /// <summary>
        /// The keys are bit positions in the combined code, so keys 16 and above come from the
        /// second word. The field initializer runs before the constructor body, so the table is
        /// ready when the constructor uses it.
        /// </summary>
        private readonly Dictionary<int, string> warningTable = new Dictionary<int, string>
        {
            {3, "超温报警！" },
            {4, "门未关,请关闭！" },
            {11, "温度过低或传感器短路！" },
            {12, "温度过高或传感器断开！" },
            {13, "温度测量错误，请更换控制板！" },
            {16, "硬件错误，请更换控制板！" },
            {17, "过载保护，请减少负载！" },
            {18, "编码器霍尔信号故障，请检查连接线或更换电机或控制板！" },
            {19, "过压，供电电压大于250VAC。请检查电源电压！" },
            {20, "欠压，供电电压低于80VAC，请检查电源电压！" },
            {21, "电流传感器故障，请更换控制板！" },
            {22, "电机堵转，请检查接线或负载！" },
            {25, "通讯故障，请检查连接线！" },
            {26, "温度参数自整定中，请稍候！" },
            {27, "电源关闭，停止运行！" },
            {28, "温度过低！" }
        };
        /// <summary>
        /// 是否处于运行
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// 是否处于加热中
        /// </summary>
        public bool IsHeating { get; private set; }
        /// <summary>
        /// 是否处于停止状态
        /// </summary>
        public bool IsStop { get; private set; }
        /// <summary>
        /// 设备是否有警报信号
        /// </summary>
        public bool IsWarning { get; private set; }
        /// <summary>
        /// 当前温度
        /// </summary>
        public double CurrentTemp { get; private set; }
        /// <summary>
        /// 当前转速
        /// </summary>
        public ushort CurrentRPM { get; private set; }
        /// <summary>
        /// 反应温度
        /// </summary>
        public double TargetTemp { get; set; }
        /// <summary>
        /// 反应速度
        /// </summary>
        public ushort TargetRPM { get; set; }
        /// <summary>
        /// 最小转速
        /// </summary>
        public ushort MinRPM { get; set; }
        /// <summary>
        /// 最大速度
        /// </summary>
        public ushort MaxRPM { get; set; }
        /// <summary>
        /// 最小温度
        /// </summary>
        public short MinTemp { get; set; }
        /// <summary>
        /// 最大温度
        /// </summary>
        public ushort MaxTemp { get; set; }

        /// <summary>
        /// 警报信息
        /// </summary>
        public List<string> WarningMsgs { get; private set; }

    }
}
