/*
 * Builds a Hamilton PSD command string: each call appends one letter code and, where it has one, a
 * number to the inherited CommandBuilder, then returns this so calls chain in the order they
 * should run. The volume overloads turn a volume into steps with VolumeStepRatio and then pass the
 * result to the matching step method. Loop builds its body in a separate builder with the same
 * ratio and wraps it in g…G before copying it in. Nothing is sent from here. ExecuteCommand only
 * appends the run letter, and the caller reads the finished text from CommandBuilder or
 * GetByteArray.
 */
using ObriRix.IoTDevice.Client.Hamilton.PSD;
using ObriRix.IoTDevice.Extensions;
using ObriRix.IoTDevice.Interface;
using System;
using System.Linq;

namespace ObriRix.IoTDevice.Builder
{
    /// <summary>
    /// HamiltonPSD指令生成
    /// </summary>
    public class HamiltonPSDCMDBuilder : CMDBuilder, IHamiltonPSDCMDBuilder
    {
        /// <summary>
        /// 所属硬件ID
        /// </summary>
        public char DeviceId { get; private set; }

        /// <summary>
        /// 体积步长系数,从外部参数传进来
        /// 0080-02 Rakete V      2000 µl
        /// 0080-10 Compact Elite 1000 µl
        /// 0080-21 Compact Elite   50 µl
        /// </summary>
        public double VolumeStepRatio { get; private set; }


        /// <summary>
        /// HamiltonPSD指令生成
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="volumeStepRatio"></param>
        public HamiltonPSDCMDBuilder(char deviceId = '1', double volumeStepRatio = 0.6)
        {
            // Both setters are private, so these values stay fixed for the builder's lifetime. The
            // ratio is read only by the three *Vol methods.
            DeviceId = deviceId;
            VolumeStepRatio = volumeStepRatio;
        }

        /// <summary>
        /// 初始化关键命令
        /// </summary>
        /// <param name="valvePos"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder InitCMD(InitValvePosition valvePos, uint? speed = null)
        {
            // Left maps to Y and Right to Z. Ignore, and any undefined enum value, fall through to
            // W instead of throwing. The optional speed goes after the letter through
            // AppendIfHasValue.
            char k = valvePos switch
            {
                InitValvePosition.Left => 'Y',
                InitValvePosition.Right => 'Z',
                _ => 'W',
            };

            CommandBuilder.Append(k)
                .AppendIfHasValue(speed);
            return this;
        }

        /// <summary>
        /// 强制柱塞校准初始化
        /// </summary>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder CalibSyr()
        {
            char k = 'z';
            CommandBuilder.Append(k);
            return this;
        }

        /// <summary>
        /// 以绝对步长移动柱塞
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="pumpReady"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder MoveSyrAbs(uint pos, bool pumpReady = false)
        {
            // pumpReady picks the lower-case letter. For example, MoveSyrAbs(100) appends A100 and
            // MoveSyrAbs(100, true) appends a100.
            char k = pumpReady ? 'a' : 'A';

            CommandBuilder.Append(k).Append(pos);
            return this;
        }

        public IHamiltonPSDCMDBuilder MoveSyrAbsVol(uint volume, bool pumpReady = false)
        {
            // The cast truncates the product. With the default ratio 0.6, volume 100 gives 60
            // steps, volume 101 gives 60.6 which is cut to 60, and volume 0 gives A0.
            uint pos = (uint)(volume * VolumeStepRatio);
            return this.MoveSyrAbs(pos, pumpReady);
        }

        /// <summary>
        /// 以相对步长吸取柱塞
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="pumpReady"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder SuckSyrRel(uint pos, bool pumpReady = false)
        {
            char k = pumpReady ? 'p' : 'P';

            CommandBuilder.Append(k).Append(pos);
            return this;
        }

        public IHamiltonPSDCMDBuilder SuckSyrRelVol(uint volume, bool pumpReady = false)
        {
            // This is the same truncating conversion as MoveSyrAbsVol. With ratio 0.6,
            // SuckSyrRelVol(250) works out 250 × 0.6 = 150 and appends P150.
            uint pos = (uint)(volume * VolumeStepRatio);
            return this.SuckSyrRel(pos, pumpReady);
        }

        /// <summary>
        /// 以相对步长排放柱塞
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="pumpReady"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder DispSyrRel(uint pos, bool pumpReady = false)
        {
            char k = pumpReady ? 'd' : 'D';

            CommandBuilder.Append(k).Append(pos);
            return this;
        }

        public IHamiltonPSDCMDBuilder DispSyrRelVol(uint volume, bool pumpReady = false)
        {
            // This is the same conversion again. With ratio 0.6, DispSyrRelVol(50) appends D30.
            uint pos = (uint)(volume * VolumeStepRatio);
            return this.DispSyrRel(pos, pumpReady);
        }


        /// <summary>
        /// 返回指定数量的步长，由柱塞建立或之前的"返回步骤"或"回溢步骤"命令命令建立值
        /// </summary>
        /// <param name="Steps"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder ReturnSteps(uint Steps)
        {
            char k = 'K';
            CommandBuilder.Append(k).Append(Steps);
            return this;
        }

        /// <summary>
        /// 回溢指定数量的步长，以消除机械阻力，适用于不同吸管移液体命令
        /// </summary>
        /// <param name="Steps"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder BackoffSteps(uint Steps)
        {
            char k = 'k';
            CommandBuilder.Append(k).Append(Steps);
            return this;
        }

        /// <summary>
        /// 切换输入口
        /// </summary>
        /// <param name="valveId"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder SwitchValveInput(uint? valveId)
        {
            char k = 'I';

            // Unlike Bypass and Extra, the input and output ports are optional here and are
            // written through AppendIfHasValue.
            CommandBuilder.Append(k).AppendIfHasValue(valveId);
            return this;
        }

        /// <summary>
        /// 切换输出口
        /// </summary>
        /// <param name="valveId"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder SwitchValveOutput(uint? valveId)
        {
            char k = 'O';

            CommandBuilder.Append(k).AppendIfHasValue(valveId);
            return this;
        }

        /// <summary>
        /// 切换旁通口
        /// </summary>
        /// <param name="valveId"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder SwitchValveBypass(uint valveId)
        {
            char k = 'B';

            CommandBuilder.Append(k).Append(valveId);
            return this;
        }

        /// <summary>
        /// 切换额外口，
        /// 润洗后的回收口或其它
        /// </summary>
        /// <param name="valveId"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder SwitchValveExtra(uint valveId)
        {
            char k = 'E';

            CommandBuilder.Append(k).Append(valveId);
            return this;
        }

        /// <summary>
        /// 循环指令
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="loopTimes">循环次数，0为无限，范围为0-9</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public IHamiltonPSDCMDBuilder Loop(Func<IHamiltonPSDCMDBuilder, IHamiltonPSDCMDBuilder> expression, uint? loopTimes = null)
        {
            // The body builder takes this instance's id and VolumeStepRatio, so *Vol calls inside
            // the loop body convert as they do outside it.
            var expCmd = expression(new HamiltonPSDCMDBuilder(DeviceId, VolumeStepRatio));
            var loopCmd = expCmd.CommandBuilder;
            // Inserting at index 0 puts g before the body, and G plus the optional loop count
            // close it. A body of A100 becomes gA100G followed by whatever AppendIfHasValue writes
            // for loopTimes.
            loopCmd.Insert(0, 'g')
                .Append("G").AppendIfHasValue(loopTimes);

            // The wrapped text is copied after whatever this builder already holds, so a loop can
            // sit between other commands. Loops nest when Loop is called inside the body
            // expression.
            CommandBuilder.Append(loopCmd);
            return this;
        }

        /// <summary>
        /// 延时指令
        /// </summary>
        /// <param name="milliseconds"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder Delay(uint milliseconds)
        {
            char k = 'M';

            CommandBuilder.Append(k).Append(milliseconds);
            return this;
        }

        /// <summary>
        /// 执行当前缓存指令
        /// </summary>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder ExecuteCommand()
        {
            // R is only appended to the buffer. Anything appended after it lands in the same text,
            // so start a new sequence only after clearing the builder.
            char k = 'R';

            CommandBuilder.Append(k);
            return this;
        }

        /// <summary>
        /// 执行停止指令
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public IHamiltonPSDCMDBuilder StopCommand(int mode = 0)
        {
            // T terminates the plunger moves in progress.
            char k = 'T';

            CommandBuilder.Append(k);
            return this;
        }

        /// <summary>
        /// This factory takes the same defaults as the constructor so a chain can start in one
        /// expression, for example New().InitCMD(InitValvePosition.Left).ExecuteCommand().
        /// </summary>
        public static HamiltonPSDCMDBuilder New(char deviceId = '1', double volumeStepRatio = 0.6)
            => new(deviceId, volumeStepRatio);
    }
}
