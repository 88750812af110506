/*
 * Drives a selector-valve turntable and its robot arm over TCP. Each command builds a short
 * request and sends it through SendAndRecvAsync, then reads fixed byte offsets of the reply. The
 * request is a station byte, a command byte (0x03 read, 0x06 or 0x10 write) and a sub-function
 * byte, plus any arguments. SendAndRecvAsync turns device error codes, echo mismatches and CRC
 * failures into a failed result, and HasLength guards each offset read. Every request reads the
 * shared Station, so SetStation must come before commands meant for another station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.Aicis;
using ObriRix.IoTDevice.Model.Result;

namespace ObriRix.IoTDevice.Client
{
    /// <summary>
    /// 艾斯尼特转盘控制协议
    /// </summary>

    public class AsiciSelectorValveTcpClient : IoTDeviceTcpClient
    {
        /// <summary>
        /// 主站号
        /// </summary>
        public int Station { get; protected set; } = 1;

        public AsiciSelectorValveTcpClient(string ip, int port, int timeoutMilliseconds = 10000) : base(ip, port,
            timeoutMilliseconds)
        {
        }

        /// <summary>
        /// 设置工位
        /// </summary>
        /// <param name="station"></param>
        /// <returns></returns>
        public AsiciSelectorValveTcpClient SetStation(int station)
        {
            // Returns this so calls chain. Requests cast Station to byte, so values outside 0–255
            // wrap: 257 goes out as 1.
            this.Station = station;
            return this;
        }

        /// <summary>
        /// 重写SendAsync
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public override async Task<IoTResult> SendAsync(byte[] data)
        {
            // The bytes actually sent are what ModbusCRC16.GetCRC16 returns for data, not data
            // itself.
            return await base.SendAsync(ModbusCRC16.GetCRC16(data));
        }

        /// <summary>
        /// 重写SendAndRecvAsync
        /// </summary>
        /// <param name="data"></param>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public override async Task<IoTResult<byte[]>> SendAndRecvAsync(byte[] data, int? recvTimeoutMilliseconds = null)
        {
            // The checks below run only when the base exchange succeeded and the reply has at
            // least three bytes; HasLength marks a shorter reply failed.
            IoTResult<byte[]> result = await base.SendAndRecvAsync(data, recvTimeoutMilliseconds);
            if (result.IsSucceed && HasLength(result, 3))
            {
                // Byte 2 of the reply decides: 131 and 134 are device-reported read and write
                // errors, and any other value goes on to the echo and CRC checks.
                switch (result.Value[2])
                {
                    case 131:
                        result.IsSucceed = false;
                        result.Message = "读取命令报文错误";
                        break;
                    case 134:
                        result.IsSucceed = false;
                        result.Message = "写入命令报文错误";
                        break;
                    default:
                        // The reply must echo the request's first three bytes. The check is
                        // skipped when data is null or shorter than three. The break leaves the
                        // switch, so a mismatched reply is not CRC-checked as well.
                        if (data != null && data.Length >= 3 &&
                            (result.Value[0] != data[0] || result.Value[1] != data[1] ||
                             result.Value[2] != data[2]))
                        {
                            result.IsSucceed = false;
                            result.Message = "请求和回复报文前三位不一致";
                            break;
                        }

                        // The CRC check is given the whole reply buffer.
                        if (!ModbusCRC16.CheckCRC16(result.Value))
                        {
                            result.IsSucceed = false;
                            result.Message = "响应结果CRC16验证失败";
                        }

                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Besides returning false, a short reply is itself marked failed with a length message, so
        /// callers only wrap and return it.
        /// </summary>
        private static bool HasLength(IoTResult<byte[]> response, int length)
        {
            if (response.Value != null && response.Value.Length >= length) return true;
            response.IsSucceed = false;
            response.Message = "响应报文长度不足";
            return false;
        }

        #region 只读命令

        /// <summary>
        /// 1.读状态功能
        /// 	读状态用于读转盘和机械手的目前的状态信息，包括运动状态等。
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<AsiciSelectorValveState>> ReadState()
        {
            byte funcCode = 0X00;
            List<byte> requestBuffer = new List<byte>()
            {
                (byte)this.Station, 0x03, funcCode,
            };
            IoTResult<byte[]> response = await this.SendAndRecvAsync(requestBuffer.ToArray());
            // The range end is exclusive, so 3..10 passes seven bytes (offsets 3–9) to
            // AsiciSelectorValveState and needs a 10-byte reply.
            if (response.IsSucceed && HasLength(response, 10))
            {
                return new IoTResult<AsiciSelectorValveState>(response,
                    new AsiciSelectorValveState(response.Value[3..10]));
            }

            return new IoTResult<AsiciSelectorValveState>(response);
        }

        /// <summary>
        /// 2.读当前通道
        /// 	读当前通道命令用于读转盘目前所在的通道
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<int?>> ReadCurChannel()
        {
            byte funcCode = 0X01;
            List<byte> requestBuffer = new List<byte>()
            {
                (byte)this.Station, 0x03, funcCode,
            };
            IoTResult<byte[]> response = await this.SendAndRecvAsync(requestBuffer.ToArray());
            if (response.IsSucceed && HasLength(response, 4))
            {
                // The channel is the single byte at offset 3, so a 4-byte reply suffices.
                return new IoTResult<int?>(response, (int?)response.Value[3]);
            }

            return new IoTResult<int?>(response);
        }

        /// <summary>
        /// 3.读机械手的电机位置
        /// 	用来读机械手的电机的位置
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<int>> ReadRoboPoint()
        {
            byte funcCode = 0X02;
            List<byte> requestBuffer = new List<byte>()
            {
                (byte)this.Station, 0x03, funcCode,
            };
            IoTResult<byte[]> response = await this.SendAndRecvAsync(requestBuffer.ToArray());
            if (response.IsSucceed && HasLength(response, 4))
            {
                // Only byte 3 is read, so the position ranges 0–255.
                return new IoTResult<int>(response, response.Value[3]);
            }

            return new IoTResult<int>(response);
        }

        /// <summary>
        /// 4.读机械手的电机通讯
        ///     用来读机械手电机的通讯序列号的ASCII码
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<string>> ReadRoboSerialNum()
        {
            byte funcCode = 0X08;
            List<byte> requestBuffer = new List<byte>()
            {
                (byte)this.Station, 0x03, funcCode,
            };
            IoTResult<byte[]> response = await this.SendAndRecvAsync(requestBuffer.ToArray());
            if (response.IsSucceed && HasLength(response, 8))
            {
                // Bytes 3–7 become two-digit uppercase hex joined by spaces, e.g. 41 42 0A FF 01,
                // not characters.
                return new IoTResult<string>(response,
                    string.Join(" ",
                        response.Value[3..8].Select(t => t.ToString("X2"))));
            }

            return new IoTResult<string>(response);
        }

        #endregion


        #region 写命令

        /// <summary>
        /// 5.最短路径切换
        /// 	用来通知转盘最短路径切换到指定通道上。
        /// </summary>
        /// <param name="channelId">请求的通道号 1-63</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public async Task<IoTResult<bool>> ShortestPathSwitchingChannel(int channelId)
        {
            // Enumerable.Range(1, 63) covers 1–63 inclusive; 0 or 64 throws before anything is
            // sent.
            if (!Enumerable.Range(1, 63).Contains(channelId))
                throw new ArgumentOutOfRangeException(nameof(channelId), "通道号必须在1-63之间");
            byte funcCode = 0X00;
            List<byte> requestBuffer = new List<byte>()
            {
                (byte)this.Station, 0x06, funcCode, (byte)channelId
            };
            IoTResult<byte[]> response = await this.SendAndRecvAsync(requestBuffer.ToArray());
            if (response.IsSucceed)
            {
                // Value is true only when the reply's Response equals its Requst.
                return new IoTResult<bool>(response, response.Response == response.Requst);
            }

            return new IoTResult<bool>(response);
        }

        /// <summary>
        /// 6.通道切换（顺时针，逆时针，最短路径）
        /// </summary>
        /// <param name="channelId">通道号</param>
        /// <param name="speed">转速</param>
        /// <param name="switchType">切换方式</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public async Task<IoTResult<bool>> SwitchingChannel(int channelId, int speed = 0,
            AicisSwitchType switchType = AicisSwitchType.Shortset)
        {
            if (!Enumerable.Range(1, 63).Contains(channelId))
                throw new ArgumentOutOfRangeException(nameof(channelId), "通道号必须在1-63之间");
            // Speed 0 skips the check and is sent as 0; otherwise Range(5, 36) means 5–40, so 4 or
            // 41 throws.
            if (speed != 0 && !Enumerable.Range(5, 36).Contains(speed))
                throw new ArgumentOutOfRangeException(nameof(speed), "速度必须在5-40之间");
            byte funcCode = 0X00;
            List<byte> requestBuffer = new List<byte>()
            {
                (byte)this.Station, 0x10, funcCode, (byte)channelId, (byte)speed
            };
            // Direction byte closes the frame [station, 0x10, 0x00, channel, speed, direction];
            // any undefined enum value sends 0xff like shortest path.
            requestBuffer.Add(switchType switch
            {
                AicisSwitchType.CW => 0x00,
                AicisSwitchType.CCW => 0x01,
                AicisSwitchType.Shortset => 0xff,
                _ => 0xff
            });
            IoTResult<byte[]> response = await this.SendAndRecvAsync(requestBuffer.ToArray());
            if (response.IsSucceed)
            {
                return new IoTResult<bool>(response, response.Response == response.Requst);
            }

            return new IoTResult<bool>(response);
        }


        /// <summary>
        /// 7.转盘复位
        ///     用来通知机械手手臂复位到原点，转盘会自动切换到1通道。
        ///     该命令用于急停解除后，需要重新初始化。放置手臂撞坏。
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<bool>> RoboReset()
        {
            // Same 0x06 command byte as shortest-path switching, but sub-function 0x06 with a
            // fixed 0x00 argument.
            byte funcCode = 0X06;
            List<byte> requestBuffer = new List<byte>()
            {
                (byte)this.Station, 0x06, funcCode, 0x00
            };
            IoTResult<byte[]> response = await this.SendAndRecvAsync(requestBuffer.ToArray());
            if (response.IsSucceed)
            {
                return new IoTResult<bool>(response, response.Requst == response.Response);
            }

            return new IoTResult<bool>(response);
        }

        #endregion
    }
}
