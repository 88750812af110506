using ObriRix.IoTDevice.Client.Hamilton.PSD;
using ObriRix.IoTDevice.Extensions;
using System;

namespace ObriRix.IoTDevice.Interface
{
    /// <summary>
    /// HamiltonPSD指令生成接口
    /// </summary>
    public interface IHamiltonPSDCMDBuilder : ICMDBuilder
    {
        /// <summary>
        /// 所属硬件ID
        /// </summary>
        public char DeviceId { get; }

        /// <summary>
        /// 初始化关键命令
        /// </summary>
        /// <param name="valvePos"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder InitCMD(InitValvePosition valvePos, uint? speed = null);

        /// <summary>
        /// 强制柱塞校准初始化
        /// </summary>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder CalibSyr();

        /// <summary>
        /// 以绝对步长移动柱塞
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="pumpReady"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder MoveSyrAbs(uint pos, bool pumpReady = false);

        /// <summary>
        /// 以相对步长吸取柱塞
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="pumpReady"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder SuckSyrRel(uint pos, bool pumpReady = false);

        /// <summary>
        /// 以相对步长排放柱塞
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="pumpReady"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder DispSyrRel(uint pos, bool pumpReady = false);

        /// <summary>
        /// 切换输入口
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder SwitchValveInput(uint? pos);

        /// <summary>
        /// 切换输出口
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder SwitchValveOutput(uint? pos);

        /// <summary>
        /// 切换旁通口
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder SwitchValveBypass(uint pos);

        /// <summary>
        /// 切换额外口，
        /// 润洗后的回收口或其它
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder SwitchValveExtra(uint pos);


        /// <summary>
        /// 循环指令
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="loopTimes">循环次数，0为无限，范围为0-9</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        IHamiltonPSDCMDBuilder Loop(Func<IHamiltonPSDCMDBuilder, IHamiltonPSDCMDBuilder> expression, uint? loopTimes = null);

        /// <summary>
        /// 延时指令
        /// </summary>
        /// <param name="milliseconds"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder Delay(uint milliseconds);

        /// <summary>
        /// 执行当前缓存指令
        /// </summary>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder ExecuteCommand();

        /// <summary>
        /// 执行停止指令
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder StopCommand(int mode = 0);

        /// <summary>
        /// 返回指定数量的步长，由柱塞建立或之前的"返回步骤"或"回溢步骤"命令命令建立值
        /// </summary>
        /// <param name="Steps"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder ReturnSteps(uint Steps);

        /// <summary>
        /// 回溢指定数量的步长，以消除机械阻力，适用于不同吸管移液体命令
        /// </summary>
        /// <param name="Steps"></param>
        /// <returns></returns>
        IHamiltonPSDCMDBuilder BackoffSteps(uint Steps);

    }
}
