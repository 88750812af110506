/*
 * Calls the ControlCAN USB-CAN adapter library through unmanaged stdcall function pointers that
 * LoadDll binds at run time. Two helpers sit on top: Transmit sends one frame, and Receive decodes
 * received frames into pipette replies. LoadDll must run first, because every VCI_ wrapper calls
 * through a field that stays null until then. The wrappers pin managed structs or arrays only for
 * the length of the native call.
 */
using System.Runtime.InteropServices;
using ObriRix.IoTDevice.Model.CAN;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices
{
    /// <summary>
    /// USB-CAN 适配器动态库(ControlCAN)的调用封装，1ml 与 5ml 的 CanService 共用
    /// </summary>
    public unsafe class CanApi
    {
        /// <summary>
        /// One entry point per ControlCAN export used; all of them stay null until LoadDll runs.
        /// </summary>
        private delegate* unmanaged[Stdcall]<uint, uint, uint, uint> _openDevice;
        private delegate* unmanaged[Stdcall]<uint, uint, uint> _closeDevice;
        private delegate* unmanaged[Stdcall]<uint, uint, uint, void*, uint> _initCan;
        private delegate* unmanaged[Stdcall]<uint, uint, void*, uint> _readBoardInfo;
        private delegate* unmanaged[Stdcall]<uint, uint, uint, uint> _clearBuffer;
        private delegate* unmanaged[Stdcall]<uint, uint, uint, uint> _startCan;
        private delegate* unmanaged[Stdcall]<uint, uint, uint, VCI_CAN_OBJ*, uint, uint> _transmit;
        private delegate* unmanaged[Stdcall]<uint, uint, uint, VCI_CAN_OBJ*, uint, int, uint> _receive;

        /// <summary>
        /// 加载 ControlCAN 并绑定所用的函数
        /// </summary>
        /// <param name="canType">Can卡类型，各型号共用 ControlCAN</param>
        public void LoadDll(string canType)
        {
            // Load throws if the library can't be found, and GetExport throws for a missing
            // export, so LoadDll returns only after all eight pointers are set.
            var library = NativeLibrary.Load("ControlCAN", typeof(CanApi).Assembly, null);
            // Export names come from nameof, so renaming a VCI_ wrapper method changes the symbol
            // looked up in the library.
            _openDevice = (delegate* unmanaged[Stdcall]<uint, uint, uint, uint>)NativeLibrary.GetExport(library, nameof(VCI_OpenDevice));
            _closeDevice = (delegate* unmanaged[Stdcall]<uint, uint, uint>)NativeLibrary.GetExport(library, nameof(VCI_CloseDevice));
            _initCan = (delegate* unmanaged[Stdcall]<uint, uint, uint, void*, uint>)NativeLibrary.GetExport(library, nameof(VCI_InitCAN));
            _readBoardInfo = (delegate* unmanaged[Stdcall]<uint, uint, void*, uint>)NativeLibrary.GetExport(library, nameof(VCI_ReadBoardInfo));
            _clearBuffer = (delegate* unmanaged[Stdcall]<uint, uint, uint, uint>)NativeLibrary.GetExport(library, nameof(VCI_ClearBuffer));
            _startCan = (delegate* unmanaged[Stdcall]<uint, uint, uint, uint>)NativeLibrary.GetExport(library, nameof(VCI_StartCAN));
            _transmit = (delegate* unmanaged[Stdcall]<uint, uint, uint, VCI_CAN_OBJ*, uint, uint>)NativeLibrary.GetExport(library, nameof(VCI_Transmit));
            _receive = (delegate* unmanaged[Stdcall]<uint, uint, uint, VCI_CAN_OBJ*, uint, int, uint>)NativeLibrary.GetExport(library, nameof(VCI_Receive));
        }

        public uint VCI_OpenDevice(uint deviceType, uint deviceIndex, uint reserved) =>
            _openDevice(deviceType, deviceIndex, reserved);

        public uint VCI_CloseDevice(uint deviceType, uint deviceIndex) => _closeDevice(deviceType, deviceIndex);

        /// <summary>
        /// 两个 CanDevice 命名空间各有一个 VCI_INIT_CONFIG，布局相同
        /// </summary>
        public uint VCI_InitCAN<T>(uint deviceType, uint deviceIndex, uint canIndex, ref T initConfig) where T : unmanaged
        {
            // Pins initConfig so the native pointer stays valid while the library reads it; the
            // unmanaged constraint is what allows taking its address.
            fixed (T* config = &initConfig)
                return _initCan(deviceType, deviceIndex, canIndex, config);
        }

        public uint VCI_ReadBoardInfo(uint deviceType, uint deviceIndex, ref VCI_BOARD_INFO boardInfo)
        {
            // VCI_BOARD_INFO holds managed arrays and can't be pinned, so the library writes into
            // an unmanaged buffer of its marshalled size, and PtrToStructure copies that into
            // boardInfo.
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<VCI_BOARD_INFO>());
            try
            {
                var result = _readBoardInfo(deviceType, deviceIndex, (void*)buffer);
                boardInfo = Marshal.PtrToStructure<VCI_BOARD_INFO>(buffer);
                return result;
            }
            finally
            {
                // Runs even when the native call or the copy throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        public uint VCI_ClearBuffer(uint deviceType, uint deviceIndex, uint canIndex) =>
            _clearBuffer(deviceType, deviceIndex, canIndex);

        public uint VCI_StartCAN(uint deviceType, uint deviceIndex, uint canIndex) =>
            _startCan(deviceType, deviceIndex, canIndex);

        public uint VCI_Transmit(uint deviceType, uint deviceIndex, uint canIndex, ref VCI_CAN_OBJ send, uint length)
        {
            fixed (VCI_CAN_OBJ* frames = &send)
                return _transmit(deviceType, deviceIndex, canIndex, frames, length);
        }

        /// <summary>
        /// 发送一帧：canId 为帧ID，remoteFlag 1 为远程帧
        /// </summary>
        public void Transmit(uint deviceType, uint deviceIndex, uint canIndex, uint canId, int remoteFlag, byte[] data)
        {
            // A CAN data field holds at most 8 bytes, so longer input is cut: a 10-byte array
            // sends bytes 0 to 7 with DataLen 8.
            var frame = new VCI_CAN_OBJ { ID = canId, RemoteFlag = (byte)remoteFlag, DataLen = (byte)Math.Min(data.Length, 8) };
            for (var i = 0; i < frame.DataLen; i++)
                frame.Data[i] = data[i];
            VCI_Transmit(deviceType, deviceIndex, canIndex, ref frame, 1);
        }

        /// <summary>
        /// 读取收到的帧并解码为 (移液枪ID, 类型 0数据/1远程/2心跳, 有效数据, 是否末包)。
        /// 帧ID: bit10 心跳，bit5-9 发送方(移液枪ID)，bit0-4 接收方(主机为0)；
        /// 数据帧的最后一个字节: bit7 末包，bit4-6 有效数据长度，bit0-3 包序号
        /// </summary>
        public List<(uint id, int mode, byte[] data, bool isFinish)> Receive(uint deviceType, uint deviceIndex, uint canIndex,
            VCI_CAN_OBJ[] buffer)
        {
            var frames = new List<(uint id, int mode, byte[] data, bool isFinish)>();
            var count = VCI_Receive(deviceType, deviceIndex, canIndex, buffer, (uint)buffer.Length, 0);
            // The count <= buffer.Length guard skips the loop when the library reports more frames
            // than the buffer holds, such as an error value, so the list is then empty.
            for (var i = 0; i < count && count <= buffer.Length; i++)
            {
                var received = buffer[i];
                // Sender from bits 5-9: ID 0x0A0 gives (0x0A0 >> 5) & 0x1F = 5.
                var id = (received.ID >> 5) & 0x1F;
                // Remote is tested before the heartbeat bit, so a remote frame is reported as mode
                // 1 whatever bit 10 holds; neither mode carries data.
                if (received.RemoteFlag == 1)
                    frames.Add((id, 1, Array.Empty<byte>(), false));
                else if ((received.ID & 0x400) != 0)
                    frames.Add((id, 2, Array.Empty<byte>(), false));
                else
                {
                    var control = received.Data[7];
                    // Control byte 0xB2 gives length (0xB2 >> 4) & 0x07 = 3 with bit 7 set, so
                    // bytes 0-2 come back as a final packet; the sequence number in bits 0-3 is
                    // not used here.
                    var data = new byte[(control >> 4) & 0x07];
                    for (var j = 0; j < data.Length; j++)
                        data[j] = received.Data[j];
                    frames.Add((id, 0, data, (control & 0x80) != 0));
                }
            }
            return frames;
        }

        /// <summary>
        /// 读取接收缓冲区中的帧，返回帧数
        /// </summary>
        public uint VCI_Receive(uint deviceType, uint deviceIndex, uint canIndex, VCI_CAN_OBJ[] receive, uint length, int waitTime)
        {
            // Pins the whole array for the call; length is passed separately and must not exceed
            // receive.Length.
            fixed (VCI_CAN_OBJ* frames = receive)
                return _receive(deviceType, deviceIndex, canIndex, frames, length, waitTime);
        }
    }

    /// <summary>
    /// 适配器板卡信息
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_BOARD_INFO
    {
        /// <summary>
        /// Sequential layout: field order and types must match the native structure the library
        /// fills.
        /// </summary>
        public ushort hw_Version;
        public ushort fw_Version;
        public ushort dr_Version;
        public ushort in_Version;
        public ushort irq_Num;
        public byte can_Num;
        /// <summary>
        /// Inline fixed-size arrays of 20, 40 and 4 elements; PtrToStructure creates them with
        /// exactly these lengths.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] str_Serial_Num;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
        public byte[] str_hw_Type;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] Reserved;
    }
}
