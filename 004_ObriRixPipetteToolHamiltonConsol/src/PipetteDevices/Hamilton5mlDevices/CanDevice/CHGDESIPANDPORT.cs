/*
 * Sequential-layout interop struct for passing to native code, holding a 10-byte and a 20-byte
 * inline array and an int port.
 */
using System.Runtime.InteropServices;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CHGDESIPANDPORT
    {
        //要修改的密码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.U1)]
        public byte[] szpwd;

        //要修改的目的IP
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.U1)]
        public byte[] szdesip;//目的IP

        public int desport;//目的端口

        /// <summary>
        /// A default struct has null arrays. Call this first so both arrays have exactly their
        /// SizeConst lengths for ByValArray marshaling.
        /// </summary>
        public void Init()
        {
            szpwd = new byte[10];
            szdesip = new byte[20];
        }
    }
}
