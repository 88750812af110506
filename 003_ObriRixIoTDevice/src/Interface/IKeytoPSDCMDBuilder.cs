using ObriRix.IoTDevice.Enums.KeyTo;
using ObriRix.IoTDevice.Extensions;
using System;

namespace ObriRix.IoTDevice.Interface
{
    /// <summary>
    /// KeytoPSD指令生成接口
    /// </summary>
    public interface IKeytoPSDCMDBuilder : ICMDBuilder
    {
        /// <summary>
        /// 延时指令（进入并执行延时后就将执行命令寄存器）
        /// </summary>
        /// <param name="delayMilliseconds"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder DelayCommand(int delayMilliseconds);

        /// <summary>
        /// 执行指令
        /// </summary>
        /// <returns></returns>
        IKeytoPSDCMDBuilder ExecuteCommand();

        /// <summary>
        /// 强制初始化活塞
        /// </summary>
        /// <param name="position">初始化结束活塞位置</param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder ForceInitPistonCommand(int? position = null);

        /// <summary>
        /// 返回字节数组
        /// </summary>
        /// <returns></returns>
        new byte[] GetByteArray();

        /// <summary>
        /// 初始化活塞
        /// </summary>
        /// <param name="speedCode">速度码,必需值(0-11)：0-最低速，11-最高速</param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder InitPistonCommand(int? speedCode = null);

        /// <summary>
        /// 初始化阀和活塞（CW CCW）
        /// </summary>
        /// <param name="keytoSwitchType">开关类型</param>
        /// <param name="speedCode">速度码,必需值(0-11)：0-最低速，11-最高速</param>
        /// <param name="inputNo">初始化结束后吸液端口</param>
        /// <param name="outPutNo">初始化结束后分液端口</param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder InitValveAndPistonCommand(KeytoSwitchType keytoSwitchType,
                     int? speedCode = null,
                     int? inputNo = null,
                     int? outPutNo = null);

        /// <summary>
        /// 初始化阀
        /// </summary>
        /// <param name="portNo">初始化结束阀端口</param>
        /// <param name="keytoSwitchType">阀开关类型</param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder InitValveCommand(int? portNo = null, KeytoSwitchType? keytoSwitchType = null);

        /// <summary>
        /// 中断指令
        /// </summary>
        /// <returns></returns>
        IKeytoPSDCMDBuilder InterruptCommand();

        /// <summary>
        /// 循环指令
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="loopTimes">循环次数，0为无限，范围为0-9</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        IKeytoPSDCMDBuilder Loop(Func<IKeytoPSDCMDBuilder, IKeytoPSDCMDBuilder> expression, int? loopTimes = null);

        /// <summary>
        /// 移动力塞到绝对位置
        /// </summary>
        /// <param name="range"></param>
        /// <param name="isIdle"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder MovePistonAbsPosCommand(int? range = null, bool isIdle = false);

        /// <summary>
        /// 通过相对步骤将活塞排出
        /// </summary>
        /// <param name="range"></param>
        /// <param name="isIdle"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder MovePistonReleaseRelPosCommand(int? range = null, bool isIdle = false);

        /// <summary>
        /// 通过相对步骤吸入活塞
        /// </summary>
        /// <param name="range"></param>
        /// <param name="isIdle"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder MovePistonSuckRelPosCommand(int? range = null, bool isIdle = false);

        /// <summary>
        /// 重做指令（执行当前命令寄存器）
        /// </summary>
        /// <returns></returns>
        IKeytoPSDCMDBuilder ReWorkCommand();

        /// <summary>
        /// 设置加速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SetSyringeAccelCommand(int? value = null);

        /// <summary>
        /// 设置给定注射器的最大速度（按“速度码”）
        /// </summary>
        /// <param name="speedCode"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SetSyringeMaxSpeedBySpeedCodeCommand(int? speedCode = null);

        /// <summary>
        /// 设置给定注射器的最大速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SetSyringeMaxSpeedCommand(int? value = null);

        /// <summary>
        /// 设置给定注射器的启动速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SetSyringeStartSpeedCommand(int? value = null);

        /// <summary>
        /// 设置给定注射器的停止速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SetSyringeStopSpeed(int? value = null);

        /// <summary>
        /// 切换旁路端口
        /// </summary>
        /// <param name="portNo"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SwitchValveBypassPortCommand(byte? portNo = null);

        /// <summary>
        /// 切换额外端口
        /// </summary>
        /// <param name="portNo"></param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SwitchValveExtraPortCommand(byte? portNo = null);

        /// <summary>
        /// 切换输入端口
        /// </summary>
        /// <param name="inputNo">输入端口号</param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SwitchValveInputPortCommand(int? inputNo = null);

        /// <summary>
        /// 切换输出端口
        /// </summary>
        /// <param name="outputNo">输出端口号</param>
        /// <returns></returns>
        IKeytoPSDCMDBuilder SwitchValveOutputPortCommand(byte? outputNo = null);
    }
}
