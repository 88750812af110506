/*
 * Converts between Hamilton-style CAN fields and frame bytes. One constructor builds a frame from
 * sender, receiver and payload, and the other decodes an ICanFrame's big-endian ID and trailing
 * control byte. Both finish with Pack, which rewrites FrameId and FrameData from the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.CAN;
using TouchSocket.Core;

namespace ObriRix.IoTDevice.Model.CAN.CanNet
{
    /// <summary>
    /// Hamilton CAN帧
    /// </summary>
    public class HamiltonCanFrame : CanFrameBase
    {
        public HamiltonCanFrame(CanFrameType frameType, byte senderId, byte receiverId, byte[]? data = null, byte packetIndex = 0,
            bool eom = false)
        {
            data ??= Array.Empty<byte>();
            FrameType = frameType;
            SenderId = senderId;
            ReceiverId = receiverId;
            // Payload beyond seven bytes is dropped, since Pack puts the control byte eighth.
            ValidData = data.Length > 7 ? data[..7] : data;
            ValidLen = ValidData.Length;
            PacketIndex = packetIndex;
            EOM = eom;
            IsExtend = false;
            IsRemote = frameType == CanFrameType.Remote;
            Pack();
        }

        public HamiltonCanFrame(ICanFrame frame) : base(frame)
        {
            // Example: ID 0x443 has bit 10 set, so FrameType becomes Kick; sender is (0x443 >> 5)
            // & 0x1F = 2, receiver is 0x443 & 0x1F = 3.
            int canID = TouchSocketBitConverter.BigEndian.ToInt32(frame.FrameId, 0);
            FrameType = frame.IsRemote ? CanFrameType.Remote : CanFrameType.Data;
            if ((canID & 0x400) == 0x400) FrameType = CanFrameType.Kick;

            SenderId = (byte)((canID >> 5) & 0x1F);
            ReceiverId = (byte)(canID & 0x1F);

            if (FrameType == CanFrameType.Data)
            {
                byte[] rest = frame.FrameData ?? Array.Empty<byte>();
                if (rest.Length > 0)
                {
                    // Example: 0xB2 gives EOM true (bit 7), ValidLen 3 (bits 4–6), PacketIndex 2
                    // (bits 0–3).
                    byte controlByte = rest[^1];
                    ValidLen = (controlByte & 0x70) >> 4;
                    PacketIndex = (byte)(controlByte & 0x0F);
                    EOM = (controlByte & 0x80) == 0x80;
                    // The copy is capped at the bytes before the control byte, so a short frame
                    // cannot be overrun.
                    ValidData = rest[..Math.Min(ValidLen, rest.Length - 1)];
                }
                else
                {
                    ValidData = Array.Empty<byte>();
                }
            }

            // For a data frame with fewer than seven valid bytes, this repack sets EOM to true.
            Pack();
        }

        /// <summary>
        /// 发送者地址-发送者写上自己的地址即可
        /// </summary>
        public byte SenderId { get; set; }

        /// <summary>
        /// 接收者地址-接收者写上自己的地址即可
        /// </summary>
        public byte ReceiverId { get; set; }

        /// <summary>
        /// 有效数据
        /// </summary>
        public byte[] ValidData { get; set; }

        /// <summary>
        /// 帧结束标志
        /// </summary>
        public bool EOM { get; set; }

        /// <summary>
        /// 有效数据长度=最后一个字节除去帧类型和结束位
        /// </summary>
        public int ValidLen { get; set; }


        /// <summary>
        /// 计算CAN_ID
        /// </summary>
        /// <returns></returns>
        private byte[] CalculateCanIdByte()
        {
            uint idValue = 0;
            // Example: Kick, sender 2, receiver 3 gives 0x400 | 0x40 | 0x03 = 0x443, sent as 00 00
            // 04 43.
            idValue |= (uint)((FrameType == CanFrameType.Kick ? 1 : 0) << 10);
            idValue |= (uint)((SenderId & 0x1FU) << 5);
            idValue |= (uint)(ReceiverId & 0x1FU);
            return TouchSocketBitConverter.BigEndian.GetBytes((int)idValue);
        }

        /// <summary>
        /// 计算控制字节
        /// </summary>
        /// <returns></returns>
        private byte CalculateControlByte()
        {
            byte controlByte = 0;
            // bool.GetHashCode is 1 for true, 0 for false; ValidLen is masked to three bits, so
            // only 0–7 fit.
            controlByte |= (byte)(EOM.GetHashCode() << 7);
            controlByte |= (byte)((ValidLen & 0x07) << 4);
            controlByte |= (byte)(PacketIndex & 0x0F);
            return controlByte;
        }

        /// <summary>
        /// 打包
        /// </summary>
        public byte[] Pack()
        {
            // 帧ID字节
            List<byte> frameIdList = new List<byte>();
            frameIdList.AddRange(CalculateCanIdByte());
            FrameId = frameIdList.ToArray();
            // 数据域字节
            List<byte> frameData = new List<byte>();//新加字段，存储所有的数据
            switch (FrameType)
            {

                case CanFrameType.Data:
                    // 有效数据
                    frameData.AddRange(ValidData);
                    // The payload is zero-padded to seven bytes before the control byte, and
                    // padding forces EOM true.
                    if (7 > frameData.Count)//如果有效数据 不足7，则补齐7个0
                    {

                        frameData = ArrayHelper.PadRight(frameData, 7, 0).ToList();
                        EOM = true;
                    }
                    // 控制字节
                    frameData.Add(CalculateControlByte());
                    break;
                // Remote and error frames get eight zero bytes; Kick matches no case and leaves
                // FrameData empty.
                case CanFrameType.Remote:
                case CanFrameType.Error:
                    // 补齐8位
                    frameData = ArrayHelper.PadRight(frameData, 8, 0).ToList();
                    break;
            }
            FrameData = frameData.ToArray();
            List<byte> data = new List<byte>();
            data.AddRange(frameIdList);
            data.AddRange(frameData);
            // The result is the 4-byte ID followed by the data field, 12 bytes for a data frame.
            return data.ToArray();
        }

        public static HamiltonCanFrame UnPack(CanFrameBase canFrame)
        {
            return new HamiltonCanFrame(canFrame);
        }
    }
}
