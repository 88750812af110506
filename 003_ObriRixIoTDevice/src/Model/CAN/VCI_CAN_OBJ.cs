/*
 * A CAN frame record laid out field by field in declaration order. Its fixed inline byte buffers
 * need the unsafe modifier and let it pass to unmanaged code as a block. DataLen counts the used
 * payload bytes.
 */
using System.Runtime.InteropServices;

namespace ObriRix.IoTDevice.Model.CAN;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct VCI_CAN_OBJ
{
    public uint ID;              // 报文ID
    public uint TimeStamp;       // 设备接收到某一帧的时间标识
    public byte TimeFlag;        // 是否使用时间标识
    public byte SendType;        // 发送标志
    public byte RemoteFlag;      // 是否是远程帧
    public byte ExternFlag;      // 是否是扩展帧
    public byte DataLen;         // 数据长度
    public fixed byte Data[8];           // 报文数据
    public fixed byte Reserved[3];       // 保留

}
