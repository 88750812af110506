/*
 * Decodes a Keyto syringe pump status byte. Bit 5, as tested by BitHelper.CheckBitValue, chooses
 * idle or busy, and the low four bits give an error code with a Chinese message. SetResultInfo
 * copies that outcome into an IoTResult.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.KeyTo;

namespace ObriRix.IoTDevice.Model.Result
{
    /// <summary>
    /// Keyto注射泵返回结果
    /// </summary>
    public class KeytoPSDResult
    {
        public KeytoPSDResult()
        {

        }

        public KeytoPSDResult(byte state)
        {
            State = BitHelper.CheckBitValue(state, 5) 
                ? Enums.KeyTo.KeytoPSDState.idle : Enums.KeyTo.KeytoPSDState.busy;
            // The mask keeps values 0 to 15. For example, 0x43 gives code 3, "无效操作数", and IsError
            // is true. Codes 5, 8, 0x0d and 0x0e fall to "未知错误".
            ErrorCode = state & 0x0F;
            ErrorMsg = ErrorCode switch
            {
                0x00 => string.Empty,
                0x01 => $"初始化错误",
                0x02 => $"无效命令",
                0x03 => $"无效操作数",
                0x04 => $"无效命令序列",
                0x06 => $"非易失存储器错误",
                0x07 => $"设备未初始化",
                0x09 => $"活塞过载",
                0x0a => $"旋切阀过载",
                0x0b => $"活塞不允许运动",
                0x0c => $"内部错误",
                0x0f => $"命令缓冲溢出",
                _ => $"未知错误"
            };
        }
        /// <summary>
        /// 当前执行状态
        /// </summary>
        public Enums.KeyTo.KeytoPSDState State { get; set; }
        /// <summary>
        /// 是否存在错误
        /// </summary>
        public bool IsError => ErrorCode is not 0;
        /// <summary>
        /// 错误码
        /// </summary>
        public int ErrorCode { get; set; }
        /// <summary>
        /// 错误描述
        /// </summary>
        public string ErrorMsg { get; set; }

        /// <summary>
        /// 设置返回结果的属性
        /// </summary>
        /// <param name="result">返回消息基体</param>
        /// <param name="resultState">设置整体结果的标志状态</param>
        /// <returns></returns>
        public IoTResult<KeytoPSDResult> SetResultInfo(IoTResult<KeytoPSDResult> result, Enums.KeyTo.KeytoPSDState resultState = Enums.KeyTo.KeytoPSDState.busy)
        {
            // Success needs both conditions: the decoded State equals resultState, which defaults
            // to busy, and the code shows no error. An error-free idle reply therefore fails under
            // the default. The passed object is changed and returned.
            result.IsSucceed = State == resultState && !IsError;
            result.Message = ErrorMsg;
            result.StatusCode = ErrorCode;
            return result;
        }
    }
}
