/*
 * Decodes one status byte from a KeyTo PSD device into a run state plus an error code and message,
 * which SetResultInfo then copies onto an IoTResult.
 */
using System.Diagnostics.CodeAnalysis;
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.KeyTo;
using ObriRix.IoTDevice.Common;

namespace ObriRix.IoTDevice.Model.Result
{
    public class KeytoPSDState
    {

        public KeytoPSDState()
        {

        }

        public KeytoPSDState(byte state)
        {
            // State is idle when BitHelper.CheckBitValue reports bit 5 set, otherwise busy.
            State = BitHelper.CheckBitValue(state, 5) ? Enums.KeyTo.KeytoPSDState.idle : Enums.KeyTo.KeytoPSDState.busy;
            // The low four bits form the error code, so 0x29 gives 9.
            ErrorCode = state & 0b00001111;
            // Codes 5, 8, 13 and 14 have no entry and take the default text.
            ErrorMsg = ErrorCode switch
            {
                0 => string.Empty,
                1 => "初始化错误",
                2 => "无效命令",
                3 => "无效操作数",
                4 => "无效命令序列",
                6 => "非易失存储器错误",
                7 => "设备未初始化",
                9 => "活塞过载",
                10 => "旋切阀过载",
                11 => "活塞不允许运动",
                12 => "内部错误",
                15 => "命令缓冲溢出",
                _ => "未知错误"
            };
        }

        public Enums.KeyTo.KeytoPSDState State { get; set; }
        /// <summary>
        /// 设备是否发生错误
        /// </summary>
        public bool IsError => ErrorCode != 0;

        public int ErrorCode { get; set; }

        public string? ErrorMsg { get; set; }

        public IoTResult<KeytoPSDState> SetResultInfo(IoTResult<KeytoPSDState> result, Enums.KeyTo.KeytoPSDState resultState = Enums.KeyTo.KeytoPSDState.busy)
        {
            // Succeeds only when State matches resultState, busy by default, and ErrorCode is 0.
            result.IsSucceed = State == resultState && !IsError;
            result.Message = ErrorMsg;
            result.StatusCode = ErrorCode;
            return result;
        }
    }
}
