/*
 * Builds a Keyto PSD command body: each call appends a letter code and an optional number to the
 * inherited CommandBuilder and returns this, so a chain reads in execution order. Most letters
 * come from the private constants below. The piston moves and the combined valve-and-piston init
 * instead use literal letters, chosen by a flag or a direction. Loop renders its body in a
 * separate builder, wraps it between g and G, then copies it in. ExecuteCommand appends R and
 * sends nothing, so the caller takes the text from CommandBuilder or GetByteArray.
 */
using ObriRix.IoTDevice.Enums.KeyTo;
using ObriRix.IoTDevice.Extensions;
using ObriRix.IoTDevice.Interface;
using System;
using System.Linq;

namespace ObriRix.IoTDevice.Builder
{
    /// <summary>
    /// KeytoPSD指令生成
    /// </summary>
    public class KeytoPSDCMDBBuilder : CMDBuilder, IKeytoPSDCMDBuilder
    {

        #region const
        //包格式: #|1C8|CR|Data|CRC|!   
        //# 帧头;!帧尾
        //1C8 主机地址
        //CR 目标控制器

        private const char CMD_INIT_VALVE = 'w';//初始化阀
        private const char CMD_INIT_PISTON = 'W';//初始化活塞
        private const char CMD_FORCE_INIT_PISTON = 'z';//强制初始化活塞
        private const char CMD_SWITCH_INPUT = 'I';//切换输入口(选择端口)
        private const char CMD_SWITCH_OUTPUT = 'O';//切换输出口(选择端口)
        private const char CMD_SWITCH_BYPASS = 'B';//切换到旁路口
        private const char CMD_SWITCH_EXTRA = 'E';//切换到附加口
        private const char CMD_SET_ACCEL = 'L';//设置活塞加速度
        private const char CMD_SET_START_SPEED = 'v';//设置活塞启动速度
        private const char CMD_SET_MAX_SPEED = 'V';//设置活塞最大速度
        private const char CMD_SET_MAX_SPEED_CODE = 'S';//设置活塞最大速度（指定速度码）
        private const char CMD_SET_STOP_SPEED = 'c';//设置活塞设停止速度


        /// <summary>
        /// Loop wraps its body between CMD_LOOP_START and CMD_LOOP_END.
        /// </summary>
        private const char CMD_LOOP_START = 'g';
        private const char CMD_LOOP_END = 'G';
        /// <summary>
        /// InterruptCommand appends this letter on its own.
        /// </summary>
        private const char CMD_INTERRUPT = 'T';

        private const char CMD_DELAY = 'M';//延迟执行指令（进入并执行延时后就将执行命令寄存器）
        private const char CMD_EXECUTE = 'R';
        private const char CMD_REWORK = 'X';//重做指令（执行当前命令寄存器）
        private const char CMD_STEPMODE = 'N';//设置步数操作模式
        private const char CMD_BACKLASH = 'K';//返回指定数量的步长，由活塞建立或之前的命令值
        private const char CMD_DEADVOL = 'k';//回溢指定数量的步长-消除机械阻力（适用于有不同吸管移液体命令）



        #endregion




        /// <summary>
        /// 初始化阀和活塞（CW CCW）
        /// </summary>
        /// <param name="keytoSwitchType">开关类型</param>
        /// <param name="speedCode">速度码,必需值(0-11)：0-最低速，11-最高速</param>
        /// <param name="inputNo">初始化结束后吸液端口</param>
        /// <param name="outPutNo">初始化结束后分液端口</param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder InitValveAndPistonCommand(KeytoSwitchType keytoSwitchType,
                             int? speedCode = null,
                             int? inputNo = null,
                             int? outPutNo = null)
        {
            // The direction is resolved before anything is appended. An undefined KeytoSwitchType
            // therefore throws ArgumentException and leaves the buffer unchanged. CW gives Z and
            // CCW gives Y.
            var switchChar = keytoSwitchType switch
            {
                KeytoSwitchType.CW => "Z",
                KeytoSwitchType.CCW => "Y",
                _ => throw new ArgumentException("无效的KeytoSwitchType")
            };

            // The chain fixes the positional order as speed code, then input port, then output
            // port. Each port value is passed to AppendIfHasValue with "," as its extra argument.
            CommandBuilder.Append(switchChar)
                          .AppendIfHasValue(speedCode)
                          .AppendIfHasValue(inputNo, ",")
                          .AppendIfHasValue(outPutNo, ",");

            return this;
        }

        /// <summary>
        /// 初始化活塞
        /// </summary>
        /// <param name="speedCode">速度码,必需值(0-11)：0-最低速，11-最高速</param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder InitPistonCommand(int? speedCode = null)
        {
            CommandBuilder.Append(CMD_INIT_PISTON)
                          .AppendIfHasValue(speedCode);

            return this;
        }

        /// <summary>
        /// 初始化阀
        /// </summary>
        /// <param name="portNo">初始化结束阀端口</param>
        /// <param name="keytoSwitchType">阀开关类型</param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder InitValveCommand(int? portNo = null, KeytoSwitchType? keytoSwitchType = null)
        {
            // The port is written first, and the direction digit follows it.
            CommandBuilder.Append(CMD_INIT_VALVE)
                          .AppendIfHasValue(portNo);

            // The direction is optional. When it is given, CW adds ,0 and CCW adds ,1 after the
            // port. Because w and the port are already in the buffer, an undefined direction value
            // throws only after that partial text has been appended.
            if (keytoSwitchType != null)
            {
                var type = keytoSwitchType switch
                {
                    KeytoSwitchType.CW => 0,
                    KeytoSwitchType.CCW => 1,
                    _ => throw new ArgumentException("无效的KeytoSwitchType")
                };

                // 添加转换方向信息到命令中
                CommandBuilder.Append($",{type}");
            }

            return this;
        }

        /// <summary>
        /// 强制初始化活塞
        /// </summary>
        /// <param name="position">初始化结束活塞位置</param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder ForceInitPistonCommand(int? position = null)
        {
            CommandBuilder.Append(CMD_FORCE_INIT_PISTON)
                          .AppendIfHasValue(position);

            return this;
        }

        /// <summary>
        /// 切换输入端口
        /// </summary>
        /// <param name="inputNo">输入端口号</param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SwitchValveInputPortCommand(int? inputNo = null)
        {
            CommandBuilder.Append(CMD_SWITCH_INPUT)
                          .AppendIfHasValue(inputNo);

            return this;
        }

        /// <summary>
        /// 切换输出端口
        /// </summary>
        /// <param name="outputNo">输出端口号</param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SwitchValveOutputPortCommand(byte? outputNo = null)
        {
            // The output, bypass and extra ports take byte?, while the input port takes int?. Only
            // the input command can therefore carry a port number above 255.
            CommandBuilder.Append(CMD_SWITCH_OUTPUT)
                .AppendIfHasValue(outputNo);

            return this;
        }

        /// <summary>
        /// 切换旁路端口
        /// </summary>
        /// <param name="portNo"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SwitchValveBypassPortCommand(byte? portNo = null)
        {
            CommandBuilder.Append(CMD_SWITCH_BYPASS)
                .AppendIfHasValue(portNo);

            return this;
        }

        /// <summary>
        /// 切换额外端口
        /// </summary>
        /// <param name="portNo"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SwitchValveExtraPortCommand(byte? portNo = null)
        {
            CommandBuilder.Append(CMD_SWITCH_EXTRA)
                .AppendIfHasValue(portNo);

            return this;
        }

        /// <summary>
        /// 移动力塞到绝对位置
        /// </summary>
        /// <param name="range"></param>
        /// <param name="isIdle"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder MovePistonAbsPosCommand(int? range = null, bool isIdle = false)
        {
            // isIdle picks lower-case a instead of A, and the optional step count follows through
            // AppendIfHasValue.
            char k = isIdle ? 'a' : 'A';
            CommandBuilder.Append(k).AppendIfHasValue(range);
            return this;
        }

        /// <summary>
        /// 通过相对步骤吸入活塞
        /// </summary>
        /// <param name="range"></param>
        /// <param name="isIdle"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder MovePistonSuckRelPosCommand(int? range = null, bool isIdle = false)
        {
            // This follows the same pattern, with P or p for the relative intake move.
            char k = isIdle ? 'p' : 'P';
            CommandBuilder.Append(k).AppendIfHasValue(range);
            return this;
        }

        /// <summary>
        /// 通过相对步骤将活塞排出
        /// </summary>
        /// <param name="range"></param>
        /// <param name="isIdle"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder MovePistonReleaseRelPosCommand(int? range = null, bool isIdle = false)
        {
            // This follows the same pattern, with D or d for the relative dispense move.
            char k = isIdle ? 'd' : 'D';
            CommandBuilder.Append(k).AppendIfHasValue(range);
            return this;
        }

        /// <summary>
        /// 设置加速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetSyringeAccelCommand(int? value = null)
        {
            // The L, v, V, S and c setters all work the same way: the letter, then the optional
            // value. V carries a raw speed value, while S carries a speed code.
            CommandBuilder.Append(CMD_SET_ACCEL)
                .AppendIfHasValue(value);

            return this;
        }

        /// <summary>
        /// 设置给定注射器的启动速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetSyringeStartSpeedCommand(int? value = null)
        {
            CommandBuilder.Append(CMD_SET_START_SPEED)
                .AppendIfHasValue(value);

            return this;
        }

        /// <summary>
        /// 设置给定注射器的最大速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetSyringeMaxSpeedCommand(int? value = null)
        {
            CommandBuilder.Append(CMD_SET_MAX_SPEED)
                .AppendIfHasValue(value);

            return this;
        }

        /// <summary>
        /// 设置给定注射器的最大速度（按“速度码”）
        /// </summary>
        /// <param name="speedCode"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetSyringeMaxSpeedBySpeedCodeCommand(int? speedCode = null)
        {
            CommandBuilder.Append(CMD_SET_MAX_SPEED_CODE)
                .AppendIfHasValue(speedCode);

            return this;
        }

        /// <summary>
        /// 设置给定注射器的停止速度
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetSyringeStopSpeed(int? value = null)
        {
            CommandBuilder.Append(CMD_SET_STOP_SPEED)
                .AppendIfHasValue(value);

            return this;
        }

        /// <summary>
        /// 循环指令
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="loopTimes">循环次数，0为无限，范围为0-9</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public IKeytoPSDCMDBuilder Loop(Func<IKeytoPSDCMDBuilder, IKeytoPSDCMDBuilder> expression, int? loopTimes = null)
        {
            // The body is built in a new, empty builder so its text can be wrapped without
            // touching this instance's buffer.
            var expCmd = expression(new KeytoPSDCMDBBuilder());
            // The cast requires the expression to return a KeytoPSDCMDBBuilder. Any other
            // IKeytoPSDCMDBuilder implementation throws InvalidCastException here.
            var loopCmd = ((KeytoPSDCMDBBuilder)expCmd).CommandBuilder;
            // g goes in at index 0, and G plus the optional count close the body. A body made by
            // DelayCommand(100), which is M100, becomes gM100G followed by the count text.
            loopCmd.Insert(0, CMD_LOOP_START)
                   .Append(CMD_LOOP_END)
                   .AppendIfHasValue(loopTimes);

            // The wrapped text is appended after the existing commands, so a loop can sit between
            // other steps. Nested loops come from calling Loop inside the body expression.
            CommandBuilder.Append(loopCmd);
            return this;
        }

        /// <summary>
        /// 中断指令
        /// </summary>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder InterruptCommand()
        {
            CommandBuilder.Append(CMD_INTERRUPT);
            return this;
        }

        /// <summary>
        /// 延时指令（进入并执行延时后就将执行命令寄存器）
        /// </summary>
        /// <param name="delayMilliseconds"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder DelayCommand(int delayMilliseconds)
        {
            // The delay has no optional form and is always written. DelayCommand(250) appends
            // M250.
            CommandBuilder.Append(CMD_DELAY)
                .Append(delayMilliseconds);

            return this;
        }

        /// <summary>
        /// 执行指令
        /// </summary>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder ExecuteCommand()
        {
            // R is only appended. Sending the text, and clearing the builder afterwards, are left
            // to the caller.
            CommandBuilder.Append(CMD_EXECUTE);
            return this;
        }

        /// <summary>
        /// 重做指令（执行当前命令寄存器）
        /// </summary>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder ReWorkCommand()
        {
            CommandBuilder.Append(CMD_REWORK);
            return this;
        }

        /// <summary>
        /// 设置步数操作模式
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetStepMode(int mode)
        {
            // The mode is always written. SetStepMode(1) appends N1.
            CommandBuilder.Append(CMD_STEPMODE)
                .Append(mode);

            return this;
        }

        /// <summary>
        /// 返回指定数量的步长，由活塞建立或之前的命令值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetBacklash(int value)
        {
            // The value is always written. SetBacklash(20) appends K20, and SetDeadVolume(20)
            // appends the lower-case form k20.
            CommandBuilder.Append(CMD_BACKLASH)
                .Append(value);

            return this;
        }

        /// <summary>
        /// 回溢指定数量的步长-消除机械阻力（适用于有不同吸管移液体命令）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public IKeytoPSDCMDBuilder SetDeadVolume(int value)
        {
            CommandBuilder.Append(CMD_DEADVOL)
                .Append(value);

            return this;
        }

        /// <summary>
        /// This factory lets a chain start in one expression, for example
        /// New().InitPistonCommand().ExecuteCommand().
        /// </summary>
        public static KeytoPSDCMDBBuilder New() => new();
    }
}
