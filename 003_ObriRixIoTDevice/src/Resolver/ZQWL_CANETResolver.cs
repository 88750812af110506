/*
 * Converts CAN frames to and from ZQWL-CANET records. Each record is one info byte (extended flag
 * in bit 7, remote flag in bit 6, DLC in the low four bits), then four ID bytes, then the data
 * bytes.
 */
using ObriRix.IoTDevice.Interface;
using ObriRix.IoTDevice.Model.CAN.CanNet;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using TouchSocket.Core;

namespace ObriRix.IoTDevice.Resolver
{
    public class ZQWL_CANETResolver : ICanetResolver
    {
        private const int ChunkSize = 7;

        /// <summary>
        /// Each read creates a new adapter that splits the stream into 13-byte packages: 1 info
        /// byte, 4 ID bytes and 8 data bytes.
        /// </summary>
        public SingleStreamDataHandlingAdapter DataAdapter => new FixedSizePackageAdapter(13);

        /// <summary>
        /// 针对ZQWL-CANET实现的打包方法
        /// </summary>
        public byte[] Pack(ICanFrame canFrame)
        {
            byte method = 0;

            // A bool's GetHashCode is 1 for true and 0 for false, so each shift sets its flag bit
            // only when the flag is true. FrameData is appended as given, with no padding.
            method = (byte)(canFrame.IsExtend.GetHashCode() << 7);
            method |= (byte)(canFrame.IsRemote.GetHashCode() << 6);
            method |= (byte)((byte)canFrame.DLC & 0x0F);

            var list = new List<byte>() { method };
            list.AddRange(canFrame.FrameId);
            list.AddRange(canFrame.FrameData);

            return list.ToArray();
        }

        /// <summary>
        /// 针对ZQWL-CANET实现的解包方法
        /// </summary>
        public ICanFrame UnPack(byte[] data)
        {
            // The data length is read from the low nibble of the info byte. For example, 0x88
            // marks an extended frame with DLC 8 and takes bytes 5 to 12. The array must hold at
            // least 5 + DLC bytes, or the range throws.
            byte method = data[0];
            var frame = new CanFrameBase
            {
                FrameId = data[1..5],
                FrameData = data[5..(5 + (method & 0x0F))],
                IsRemote = ((method >> 6) & 1) == 1,
                IsExtend = ((method >> 7) & 1) == 1,
            };
            return frame;
        }
    }
}
