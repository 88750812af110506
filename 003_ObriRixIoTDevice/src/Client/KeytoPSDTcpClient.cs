/*
 * Frames command bytes for a piston-and-valve device reached over TCP and turns its replies into
 * typed results. SendAsync wraps outgoing data as start code 0x02, the station character, a serial
 * byte, the data, end code 0x03 and an XOR checksum. The low three bits of the serial byte come
 * from a circular generator held by the instance, so each framed send advances it.
 * SendAndRecvAsync checks each successful reply's XOR checksum and its start and end codes before
 * any caller reads it. Each command method builds its bytes with KeytoPSDCMDBBuilder, sends them
 * through that check, and on success wraps byte 2 of the reply in a KeytoPSDResult.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Builder;
using ObriRix.IoTDevice.Enums.KeyTo;
using ObriRix.IoTDevice.Interface;
using ObriRix.IoTDevice.Model.Result;
using KeytoPSDState = ObriRix.IoTDevice.Enums.KeyTo.KeytoPSDState;
using System.Text;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ObriRix.IoTDevice.Client
{
    /// <summary>
    /// Besides the station, each instance holds the fixed start and end codes and its own circular
    /// number generator, so two clients keep separate serial sequences.
    /// </summary>
    public class KeytoPSDTcpClient : IoTDeviceTcpClient
    {
        /// <summary>
        /// 站号
        /// </summary>
        public char Station { get; protected set; } = '1';

        /// <summary>
        /// 起始码
        /// </summary>
        private readonly byte _startCode = 0x02;

        /// <summary>
        /// 结束码
        /// </summary>
        private readonly byte _endCode = 0x03;

        /// <summary>
        /// 坐标循环生成器
        /// </summary>
        private readonly CircularNumberGenerator _numGEN = new(7, 0);

        /// <summary>
        /// The address, port and timeout go straight to the base client; the default timeout is 10
        /// * 1000 = 10000 milliseconds.
        /// </summary>
        public KeytoPSDTcpClient(string ip, int port, int timeoutMilliseconds = 10 * 1000) : base(ip, port, timeoutMilliseconds)
        {
        }

        /// <summary>
        /// 设置站号
        /// </summary>
        /// <param name="station"></param>
        /// <returns></returns>
        public KeytoPSDTcpClient SetStation(char station)
        {
            // The station is stored as a char and converted with Convert.ToByte when a frame is
            // built, so '1' becomes 0x31; a char above 255 would make that conversion throw.
            Station = station;

            // Returning the client lets callers chain SetStation right after construction.
            return this;
        }

        public override async Task<IoTResult> SendAsync(byte[] data)
        {
            // Framing is done here, so callers of SendAsync never build header, serial byte, end
            // code or checksum themselves; a new serial byte is drawn on every call.
            return await base.SendAsync(GetDataHeadsAndTails(data));
        }

        public override async Task<IoTResult<byte[]>> SendAndRecvAsync(byte[] data, int? recvTimeoutMilliseconds = null)
        {
            // Transport and timeout handling stay in the base call; only a successful result is
            // checked further, so a failed one passes through with the base message.
            IoTResult<byte[]> result = await base.SendAndRecvAsync(data, recvTimeoutMilliseconds);

            if (result.IsSucceed)
            {
                // The checksum is verified first, so a corrupted reply is reported as a checksum
                // failure even when its framing bytes are also wrong.
                if (Checksum.ValidateXorChecksum(result.Value) == false)
                {
                    // The same result object is marked failed and returned, so its Value still
                    // holds the reply bytes.
                    result.IsSucceed = false;
                    result.Message = "响应结果异或校验失败";

                    return result;
                }

                // The end code is looked for at Length - 2 because the last byte of a frame is the
                // XOR checksum, the same layout that GetDataHeadsAndTails builds.
                if (result.Value[0] != _startCode || result.Value[result.Value.Length - 2] != _endCode)
                {
                    result.IsSucceed = false;
                    result.Message = "响应结果报文头/尾校验失败";

                    return result;
                }
            }

            return result;
        }

        public async Task<IoTResult<KeytoPSDResult>> SendAndRecvAsync(IKeytoPSDCMDBuilder builder, int? recvTimeoutMilliseconds = null) 
        {
            // Builder bytes go through the checking overload above, with the caller's receive
            // timeout.
            var response = await SendAndRecvAsync(builder.GetByteArray(), recvTimeoutMilliseconds);
            if (response.IsSucceed)
            {
                // Byte 2 of the checked reply is the one handed to KeytoPSDResult as the device
                // state.
                KeytoPSDResult state = new(response.Value[2]);
                // SetResultInfo receives both the wrapped result and KeytoPSDState.busy, the same
                // state the execute commands below pass when they do not ask for idle.
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            // On failure the base result is converted without a state, so callers must check
            // IsSucceed before reading Value.
            return new(response);
        }

        #region 状态命令
        //询问状态
        public async Task<IoTResult<byte[]>> ReadState(int funcCode, int? recvTimeoutMilliseconds = null) 
        {
            // The command is '?' followed by the decimal digits of funcCode, so funcCode 12
            // becomes the ASCII text "?12"; the checked reply bytes are returned as they are,
            // leaving parsing to the caller.
            StringBuilder cmd = new StringBuilder();
            cmd.Append('?');
            cmd.Append(funcCode);
            return await SendAndRecvAsync(BitHelper.GetASCIIByteArray(cmd), recvTimeoutMilliseconds);
        }

        //询问状态
        public async Task<IoTResult<KeytoPSDResult>> ReadState(int? recvTimeoutMilliseconds = null)
        {
            // The command is the single ASCII character 'Q'; unlike the builder overload, byte 2
            // is wrapped as a KeytoPSDResult without SetResultInfo.
            StringBuilder cmd = new StringBuilder();
            cmd.Append('Q');
            var response = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(cmd), recvTimeoutMilliseconds);
            if (response.IsSucceed) return new(response, new(response.Value[2]));
            return new(response);
        }
        #endregion

        #region 执行命令（无参数）
        //选阀柱初始化
        public async Task<IoTResult<KeytoPSDResult>> InitValveAndPiston(KeytoSwitchType keytoSwitchType, int? speedCode = null,
            int? inputNo = null, int? outPutNo = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .InitValveAndPistonCommand(keytoSwitchType, speedCode, inputNo, outPutNo).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // As in every method of this region, ExecuteCommand is appended to the builder chain,
            // and no receive timeout is passed, so it stays null.
            if (response.IsSucceed)
            {
                // Reply handling matches the builder overload of SendAndRecvAsync: byte 2 becomes
                // the state and SetResultInfo is given KeytoPSDState.busy.
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //柱塞初始化
        public async Task<IoTResult<KeytoPSDResult>> InitPiston(int? speedCode = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .InitPistonCommand(speedCode).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // A null speedCode is handed to the builder unchanged, as are the optional arguments
            // of the methods below.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //阀初始化
        public async Task<IoTResult<KeytoPSDResult>> InitValve(int? portNo = null, KeytoSwitchType? keytoSwitchType = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .InitValveCommand(portNo, keytoSwitchType).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //柱塞强制初始化
        public async Task<IoTResult<KeytoPSDResult>> ForceInitPiston(int? position = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .ForceInitPistonCommand(position).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // position is optional and reaches the builder as given.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //切换输入端口
        public async Task<IoTResult<KeytoPSDResult>> SwitchValveInputPort(byte? inputNo = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SwitchValveInputPortCommand(inputNo).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // Port numbers are byte? in the switch methods while InitValve takes int?; each is
            // passed to the builder as received.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //切换输出端口
        public async Task<IoTResult<KeytoPSDResult>> SwitchValveOutputPort(byte? outputNo = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SwitchValveOutputPortCommand(outputNo).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // Reply handling is the same as for the input port: byte 2 becomes the state and busy
            // is passed to SetResultInfo.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //切换到旁通端口
        public async Task<IoTResult<KeytoPSDResult>> SwitchValveBypassPort(byte? portNo = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SwitchValveBypassPortCommand(portNo).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //切换特殊端口
        public async Task<IoTResult<KeytoPSDResult>> SwitchValveExtraPort(byte? portNo = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SwitchValveExtraPortCommand(portNo).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // Like the other port switches, this returns a failed result without a state when the
            // reply check fails.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return state.SetResultInfo(new(response, state), KeytoPSDState.busy);
            }
            return new(response);
        }

        //柱塞马达移动（绝对位置）
        public async Task<IoTResult<KeytoPSDResult>> MovePistonAbsPos(int? range = null, bool isIdle = false)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .MovePistonAbsPosCommand(range, isIdle).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                // isIdle goes to both the builder and SetResultInfo: true passes
                // KeytoPSDState.idle, false passes busy, so the command bytes and the reply
                // handling both depend on the flag.
                return state.SetResultInfo(new(response, state), isIdle ? KeytoPSDState.idle : KeytoPSDState.busy);
            }
            return new(response);
        }

        //柱塞马达移动（相对位置--吸取方向）
        public async Task<IoTResult<KeytoPSDResult>> MovePistonSuckRelPos(int? range = null, bool isIdle = false)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .MovePistonSuckRelPosCommand(range, isIdle).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                // Same isIdle rule as the absolute move: idle when true, busy when false.
                return state.SetResultInfo(new(response, state), isIdle ? KeytoPSDState.idle : KeytoPSDState.busy);
            }
            return new(response);
        }

        //柱塞马达移动（相对位置--排出方向）
        public async Task<IoTResult<KeytoPSDResult>> MovePistonReleaseRelPos(int? range = null, bool isIdle = false)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .MovePistonReleaseRelPosCommand(range, isIdle).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                // Same isIdle rule as the other two piston moves.
                return state.SetResultInfo(new(response, state), isIdle ? KeytoPSDState.idle : KeytoPSDState.busy);
            }
            return new(response);
        }
        #endregion

        #region 执行命令（有参数）
        //设置马达加速度
        public async Task<IoTResult<KeytoPSDResult>> SetSyringeAccel(int? value)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SetSyringeAccelCommand(value).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // Parameter setters return the reply state as read, without SetResultInfo; here value
            // has no default, so callers must pass it, though null is still allowed.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }

        //设置启动速度
        public async Task<IoTResult<KeytoPSDResult>> SetSyringeStartSpeed(int? value = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SetSyringeStartSpeedCommand(value).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // Like the other setters, a null value reaches the builder unchanged.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }

        //设置马达最大速度
        public async Task<IoTResult<KeytoPSDResult>> SetSyringeMaxSpeed(int? value = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SetSyringeMaxSpeedCommand(value).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }

        //设置马达最大速度--通过速度码
        public async Task<IoTResult<KeytoPSDResult>> SetSyringeMaxSpeedBySpeedCode(int? speedCode = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SetSyringeMaxSpeedBySpeedCodeCommand(speedCode).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // This setter hands a speed code to the builder, not a raw speed as SetSyringeMaxSpeed
            // does.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }

        //设置马达停止速度
        /// <summary>
        /// 设置马达停止速度
        /// </summary>
        /// <param name="value">
        /// 若0，注射器以发送指令时的速度停止
        /// 若其他数值，则以指定的速度运行
        /// </param>
        /// <returns></returns>
        public async Task<IoTResult<KeytoPSDResult>> SetSyringeStopSpeed(int? value = null)
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .SetSyringeStopSpeed(value).ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // The builder method here is SetSyringeStopSpeed, with no Command suffix, but it is
            // still followed by ExecuteCommand like the other setters.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }
        #endregion

        #region 控制
        //中断，返回原位
        public async Task<IoTResult<KeytoPSDResult>> Interrupt()
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .InterruptCommand().ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // The builder chain still ends with ExecuteCommand, and the reply state is returned
            // without SetResultInfo.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }

        //执行
        public async Task<IoTResult<KeytoPSDResult>> ExecuteCommand()
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .ExecuteCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // The builder holds only the execute step, so this frame carries no other command of
            // its own.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }

        //重做
        public async Task<IoTResult<KeytoPSDResult>> ReWork()
        {
            //构造报文
            IKeytoPSDCMDBuilder builder = new KeytoPSDCMDBBuilder()
                .ReWorkCommand();
            //发送指令并接收返回
            var response = await SendAndRecvAsync(builder.GetByteArray());
            // Unlike the other command methods, ReWorkCommand is not followed by ExecuteCommand in
            // the builder chain.
            if (response.IsSucceed)
            {
                KeytoPSDResult state = new(response.Value[2]);
                return new(response, state);
            }
            return new(response);
        }
        #endregion

        /// <summary>
        /// 用于OEM重传
        /// </summary>
        /// <param name="isResend">是否是重传</param>
        /// <param name="lastSerialCode">上一次使用的序列码</param>
        /// <returns>生成的序列码</returns>
        private byte OEMSerialCodeCreate(bool isResend, byte? lastSerialCode)
        {
            //生成通信域
            byte serialTotal = 0b00110000;

            //值设置到通信域
            serialTotal |= (byte)(isResend ? 8 : 0);
            // Bit 3 marks a resend and the low three bits hold the sequence. Example: a first send
            // with the generator returning 5 gives 0x30 | 5 = 0x35; a resend with lastSerialCode
            // 0x35 gives 0x30 | 8 | (0x35 & 7) = 0x3D. When lastSerialCode is given, the ??
            // operator skips the generator, so a resend uses no new sequence number, and & 7 keeps
            // larger values out of the resend bit and the fixed upper bits.
            serialTotal |= (byte)((lastSerialCode ?? _numGEN.GetNextNumber()) & 7);

            // The result is always at least 0x30, since the fixed bits are never cleared.
            return serialTotal;
        }

        /// <summary>
        /// 指令转换为源格式
        /// </summary>
        /// <param name="data">指令</param>
        /// <param name="isResend">是否重传（注意：重传时，会导致指令重复执行）</param>
        /// <param name="lastSerialCode">上一次使用的序列码（重传时需要传此值）</param>
        /// <returns>指令报文</returns>
        private byte[] GetDataHeadsAndTails(byte[] data, bool isResend = false, byte? lastSerialCode = null)
        {
            //序列码
            var serialCode = OEMSerialCodeCreate(isResend, lastSerialCode);
            //最终报文
            List<byte> res = new()
            {
                _startCode, Convert.ToByte(Station), serialCode
            };
            // Command bytes follow the three-byte header unchanged; with station '1', serial 0x35
            // and data 'Q', the frame so far is 02 31 35 51.
            res.AddRange(data);
            // The end code is appended before the checksum is computed, so the checksum covers it
            // too.
            res.Add(_endCode);
            //生成校验码并接入
            byte checksum = Checksum.GenerateXorChecksum(res.ToArray());
            // The checksum is computed over the whole array built so far, start and end codes
            // included, and is appended as the final byte, which is why SendAndRecvAsync looks for
            // the end code one position before the end.
            res.Add(checksum);

            return res.ToArray();
        }

        /// <summary>
        /// 指令转换为源格式（非重传）
        /// </summary>
        /// <param name="data">指令</param>
        /// <returns>指令报文</returns>
        private byte[] GetDataHeadsAndTails(byte[] data)
        {
            // SendAsync uses this overload, so ordinary sends are never marked as resends and
            // always draw a fresh serial number from the generator.
            return GetDataHeadsAndTails(data, false, null);
        }
    }
}
