using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.Hamilton;
using System.Text;

namespace ObriRix.IoTDevice.Model.Result
{
    /// <summary>
    /// 汉密尔顿注射泵返回结果
    /// </summary>
    public class HamiltonPSDResult
    {
        public HamiltonPSDResult() { }
        public HamiltonPSDResult(byte status, byte deviceId, byte[] content)
        {
            Content = Encoding.ASCII.GetString(content);
            State = BitHelper.CheckBitValue(status, 5) ? HamiltonPSDState.Idle : HamiltonPSDState.Busy;
            DeviceId = deviceId;
            // 解析状态字节中的位，以确定设备的状态。
            ErrorCode = status & 0x0F;
            if (ErrorCode > 0) State = HamiltonPSDState.Error;
            ErrorMsg = ErrorCode switch
            {
                //00 = No error
                0x0 => string.Empty,
                //01 = Initialization error—occurs when the pump fails to initialize.
                0x1 => "Initialization error – occurs when the pump fails to initialize.",
                //02 = Invalid command—occurs when an unrecognized command is used.
                0x2 => "Invalid command – occurs when an unrecognized command is used.",
                //03 = Invalid operand—occurs when and invalid parameter is given with a command.
                0x3 => "Invalid operand – occurs when and invalid parameter is given with a command.",
                //04 = Invalid command sequence—occurs when the command communication protocol is incorrect.
                0x4 => "Invalid command sequence – occurs when the command communication protocol is incorrect.",
                //06 = EEPROM failure—occurs when the EEPROM is faulty.
                0x6 => "EEPROM failure – occurs when the EEPROM is faulty.",
                //07 = Device not initialized—occurs when a syringe problem occurs.
                //08 = Syringe not initialized. Syringe fails to initialize
                0x7 => "Device not initialized – occurs when the device is not initialized.",
                0x8 => "Syringe not initialized – occurs when the syringe fails to initialize",
                //09 = Syringe overload—occurs when the syringe encounters excessive back pressure.
                0x9 => "Syringe overload – occurs when the syringe encounters excessive back pressure.",
                //10 = Valve overload—occurs when the valve drive encounters excessive back pressure.
                0xa => "Valve overload – occurs when the valve drive encounters excessive back pressure.",
                //11 = Move not allowed—when the valve is in the bypass or throughput position, syringe move commands are not allowed. Thevalve must be in one of the three normal operating positions before syringe motion is allowed
                0xb => "Syringe move not allowed – when the valve is in the bypass or throughput position, syringe move commands are not allowed.",
                //15 = Command overflow—occurs when the command buffer is full.
                0xf => "Pump is busy – occurs when the command buffer is full.",
                _ => "未知错误"
            };
        }
        /// <summary>
        /// 注射泵状态
        /// </summary>
        public HamiltonPSDState State { get; set; }
        /// <summary>
        /// 注射泵ID
        /// </summary>
        public int DeviceId { get; set; }
        /// <summary>
        /// 指示是否发生了错误。
        /// </summary>
        public bool IsError => ErrorCode is not 0;
        /// <summary>
        /// 指示错误代码。
        /// </summary>
        public int ErrorCode { get; set; }
        /// <summary>
        /// 包含与错误相关的内容（ASCII编码）。
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 错误信息的描述
        /// </summary>
        public string ErrorMsg { get; set; }
    }
}
