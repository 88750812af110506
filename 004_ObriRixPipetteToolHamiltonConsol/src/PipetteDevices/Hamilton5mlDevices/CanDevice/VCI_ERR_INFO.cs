/*
 * Error record; the MarshalAs attribute makes Passive_ErrData a fixed three-byte inline array when
 * marshaled.
 */
using System.Runtime.InteropServices;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice
{
    /// <summary>
    /// CAN错误信息
    /// </summary>
    public struct VCI_ERR_INFO
    {
        public uint ErrCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Passive_ErrData;
        public byte ArLost_ErrData;
    }
}
