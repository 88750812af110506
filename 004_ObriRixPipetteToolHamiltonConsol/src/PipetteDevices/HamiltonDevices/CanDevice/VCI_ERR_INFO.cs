/*
 * Error record whose Passive_ErrData marshals as exactly three inline bytes because of its
 * MarshalAs attribute.
 */
using System.Runtime.InteropServices;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice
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
