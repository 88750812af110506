/*
 * Drives a pipetting module over a CAN bus with a frame handshake. Each command string is
 * ASCII-encoded and cut into 7-byte data frames. The frames are numbered from 1, and the last one
 * is marked end-of-message (EOM). After an opening kick frame, one data frame goes out for each
 * remote frame the module returns. OnCanDataReceived fills the shared frame caches as frames
 * arrive and answers kick frames and non-final data frames with remote frames. SendAndRecvAsync
 * polls those caches until the reply's EOM frame arrives, then joins the payloads in packet order.
 * A semaphore lets only one exchange run at a time, and the caches are cleared before and after
 * each exchange.
 */
using ObriRix.IoTDevice.Enums.CAN;
using ObriRix.IoTDevice.Interface;
using ObriRix.IoTDevice.Model.CAN.CanNet;
using ObriRix.IoTDevice.Model.CAN.HamiltonHelpers;
using ObriRix.IoTDevice.Model.Result;
using ObriRix.IoTCore;
using Newtonsoft.Json;
using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace ObriRix.IoTDevice.Client.Hamilton.Pipettor
{
    public class HamiltonPipettor5mlCanClient : IoTDeviceCanClient
    {
        /// <summary>
        /// 步数1步的长度
        /// </summary>
        private const double Z_AXIS_STEP = 0.01072765;

        /// <summary>
        /// 马达1步的长度
        /// </summary>
        private const double D_AXIS_STEP = 0.044711063;

        /// <summary>
        /// 每个数据帧的有效数据长度
        /// </summary>
        private const int ChunkSize = 7;

        /// <summary>
        /// 总共移液器的容量（单位微升）
        /// </summary>
        public int Volume { get; set; }

        /// <summary>
        /// Matches text that starts with an opening brace, then any one character, then CmdCode,
        /// then any three characters, then two capital letters, which are captured. For
        /// {"CmdCode":"MG",... the group is MG. Whitespace after the brace, or lower-case letters
        /// in the code, make the match fail.
        /// </summary>
        private readonly string _commandPattern = @"^\{.{1}CmdCode.{3}([A-Z]{2})";

        /// <summary>
        /// 保证锁<see langword="await"/>同一时刻只有一个异步操作
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 这个字典专门存放数据帧，中转数据帧三次
        /// <br/>第一次，帧类型和数据拆分存放
        /// <br/>第二次，根据 数据序列号 对数据帧排序
        /// <br/>第三次，拼接
        /// </summary>
        protected readonly ConcurrentDictionary<int, HamiltonCanFrame> _dataFrameCache = new();

        /// <summary>
        /// Only passes the module id, the bus and the timeout (10000 ms by default) to the base.
        /// TimeoutMilliseconds limits exchanges started without a token and each remote-frame
        /// reply.
        /// </summary>
        public HamiltonPipettor5mlCanClient(byte moduleId, IIoTDeviceCanBus canBus, int timeoutMilliseconds = 10000)
            : base(moduleId, canBus, timeoutMilliseconds)
        {
        }

        public override async Task<IoTResult> SendAndRecvAsync(CanRequest canRequest, CancellationToken? token = null)
        {
            // The timeout source exists only when no token is given, so a caller's own token fully
            // replaces the default timeout. The using statement disposes the source when the
            // method returns.
            using var timeoutSource = token == null ? new CancellationTokenSource(TimeoutMilliseconds) : null;
            token ??= timeoutSource!.Token;
            var entered = false;

            try
            {
                // 声明显式等待，指定前面的命令执行完，才能开始执行这条命令
                await _semaphore.WaitAsync(token.Value);
                // Recorded so that the finally block clears the caches and releases the semaphore
                // only for a call that actually acquired it. A call cancelled while still waiting
                // must not release another call's slot.
                entered = true;

                var dataFrames = canRequest.Frames;

                // Drops frames left from an earlier exchange so that stale remote or data frames
                // are not counted for this one.
                ClearBuffer();

                // Number of cached remote frames required before the next data frame may go out.
                // The first data frame waits for one remote frame after the kick frame, the second
                // waits for two, and so on.
                int framePointer = 1;
                // 询问帧
                await SendKickFrame(token.Value);

                // 发送数据帧
                foreach (var can in dataFrames)
                {
                    // 等待收到数据帧 / 移液器请求帧
                    while (_frameCache.Count(p => p.IsRemote) < framePointer)
                    {
                        // Cancellation or timeout throws here or in Task.Delay. The catch below
                        // turns that into a failed result that carries the exception message.
                        token.Value.ThrowIfCancellationRequested();
                        await Task.Delay(50, token.Value);
                    }

                    var sendResult = await _canBus.SendCanFrameAsync(can, token.Value);
                    // The pointer advances only after a successful send, so each data frame uses
                    // up one more remote frame. A failed bus send aborts the whole exchange
                    // through the catch.
                    if (sendResult.IsSucceed)
                        framePointer++;
                    else
                        throw new Exception(sendResult.Message);
                }

                // 等待接收完全部数据帧
                while (!_dataFrameCache.Any(p => p.Value?.EOM == true))
                {
                    // The wait ends as soon as any cached data frame has EOM set.
                    // OnCanDataReceived sends no remote frame for that final frame.
                    token.Value.ThrowIfCancellationRequested();
                    await Task.Delay(100, token.Value);
                }

                // 拼接数据帧
                var recvDataFrame = _dataFrameCache
                    .OrderBy(p => p.Key)
                    .SelectMany(p => p.Value?.ValidData ?? Array.Empty<byte>())
                    .ToArray();

                // 转换正确数据
                var recvCode = Encoding.ASCII.GetString(recvDataFrame);

                var result = IoTResult.Success(recvCode);
                result.RequestData = canRequest.RequestData;
                // The raw joined bytes are kept next to the ASCII text that was decoded from them.
                result.ResponseData = recvDataFrame;
                return result;
            }
            catch (Exception e)
            {
                // 转换错误数据
                var result = IoTResult.Fail(e.Message);
                // A failed result carries the request data but no response bytes.
                result.RequestData = canRequest.RequestData;
                return result;
            }
            finally
            {
                // 只有拿到信号量的命令才清缓存并释放
                if (entered)
                {
                    // Clearing happens before Release, so the next caller never starts while this
                    // reply's frames are still cached.
                    ClearBuffer();
                    _semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Encodes the command as ASCII, which turns any non-ASCII character into '?'. The data
        /// frames are built with the bus id as sender and this module's id as receiver.
        /// </summary>
        public async Task<IoTResult> SendAndRecvAsync(string command, CancellationToken? token = null)
        {
            // 创建请求
            var canRequest = CreateCanRequest(Encoding.ASCII.GetBytes(command), (byte)_canBus.ModuleId,(byte)ModuleId);

            // 收发数据
            return await SendAndRecvAsync(canRequest, token);
        }

        /// <summary>
        /// A kick frame is answered at once with a remote frame and is not cached. Every other
        /// frame goes into _frameCache, where SendAndRecvAsync counts the remote frames.
        /// </summary>
        public override async Task OnCanDataReceived(ICanFrame frame)
        {
            try
            {
                var hFrame = new HamiltonCanFrame(frame);
                if (hFrame.FrameType == CanFrameType.Kick)
                {
                    // 收到询问帧，回复远程帧
                    using var kickTimeout = new CancellationTokenSource(TimeoutMilliseconds);
                    await SendRemoteFrame(kickTimeout.Token);
                    return;
                }

                _frameCache.TryAdd(hFrame);
                if (hFrame.FrameType == CanFrameType.Data)
                {
                    // Every data frame except the EOM frame is answered with one remote frame,
                    // each under its own timeout.
                    if (!hFrame.EOM)
                    {
                        using var dataTimeout = new CancellationTokenSource(TimeoutMilliseconds);
                        await SendRemoteFrame(dataTimeout.Token);
                    }

                    // TryAdd keeps the first frame stored for a packet index and ignores a
                    // repeated index.
                    _dataFrameCache.TryAdd(hFrame.PacketIndex, hFrame);
                }
            }
            catch (Exception e)
            {
                // Errors from parsing or sending are only written to the console. A lost frame
                // therefore reaches SendAndRecvAsync as a timeout.
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Adds the data frame dictionary to the base clearing, so both caches are emptied
        /// together.
        /// </summary>
        protected override void ClearBuffer()
        {
            base.ClearBuffer();
            _dataFrameCache.Clear();
        }

        //单步指令
        /// <summary>
        /// 初始化Z轴
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> InitializeZAxis()
        {
            //创建指令文本
            string command = "ZI";

            //发送指令
            var sendResult = await SendAndRecvAsync(command);
            // The typed result copies the send outcome. Value is parsed from the ASCII reply only
            // on success and otherwise stays at its default. The other command methods follow the
            // same pattern.
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;

        }

        /// <summary>
        /// 初始化泵
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> InitializePump()
        {
            //创建指令文本
            string command = "DI";

            //发送指令
            var sendResult = await SendAndRecvAsync(command);
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;
        }

        /// <summary>
        /// Resets tip squeezer drive(压枪复位)
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> InitializeSqueezerDrive()
        {
            //创建指令文本
            string command = "SI";

            //发送指令
            var sendResult = await SendAndRecvAsync(command);
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;
        }

        /// <summary>
        /// Moves Z-axis home(移动Z轴)(1 - 115 mm) (2675 - 29750 steps)
        /// </summary>
        /// <param name="distance">The absolute distance in “za” steps(绝对移动距离，单位步数)</param>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> MoveZAxis(uint distance)
        {
            //创建指令文本
            string command = "ZA";
            // A distance of 2675 gives ZAza02675. D5 pads to at least five digits but does not cut
            // off larger values.
            StringBuilder commandBuilder = new StringBuilder();
            commandBuilder.Append(command)
                          .AppendFormat("za{0:D5}", distance);
            //发送指令
            var sendResult = await SendAndRecvAsync(commandBuilder.ToString());
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;
        }

        /// <summary>
        /// 吸液
        /// </summary>
        /// <param name="json"></param>
        /// <param name="volume"></param>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> AspLiquid(string json, uint volume = 0)
        {
            //创建指令文本
            string command = "";
            string errorMsg = "";

            //解析文本
            Match match = Regex.Match(json, _commandPattern);

            if (!match.Success)
                return IoTResult.Fail<HamiltonPipettorActResult>("指令类型错误");


            var commandType = match.Groups[1].Value;

            //创建指令文本
            switch (commandType)
            {
                case "MG":
                    {
                        // For MG, da is replaced by a non-zero volume argument, then converted to
                        // steps. The converted zi is discarded.
                        var mg = JsonConvert.DeserializeObject<SuckFluidByMg>(json);
                        (mg.da, _) = HandleArgs(volume == 0 ? mg.da : volume);

                        errorMsg = mg.CheckValues();
                        command = mg.GetCommandLine();
                    }
                    break;
                case "ME":
                    {
                        // ME and MA also convert zi. A zi of 0 stays 0 instead of being divided.
                        var me = JsonConvert.DeserializeObject<SuckFluidByMe>(json);
                        (me.da, me.zi) = HandleArgs(volume == 0 ? me.da : volume, me.zi);

                        errorMsg = me.CheckValues();
                        command = me.GetCommandLine();
                    }
                    break;
                case "MA":
                    {
                        var ma = JsonConvert.DeserializeObject<SuckFluidByMa>(json);
                        (ma.da, ma.zi) = HandleArgs(volume == 0 ? ma.da : volume, ma.zi);

                        errorMsg = ma.CheckValues();
                        command = ma.GetCommandLine();
                    }
                    break;
                default:
                    // An unknown code becomes an error message, and no command is sent.
                    errorMsg = "不存在的吸液类型 " + commandType;
                    break;
            }

            // CheckValues reports problems as text. Any non-blank message stops the call before a
            // frame is sent.
            if (!string.IsNullOrWhiteSpace(errorMsg))
                return IoTResult.Fail<HamiltonPipettorActResult>(errorMsg);

            //发送指令
            var sendResult = await SendAndRecvAsync(command);
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;
        }

        /// <summary>
        /// 分液
        /// </summary>
        /// <param name="json"></param>
        /// <param name="volume"></param>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> DispLiquid(string json, uint volume = 0)
        {
            //创建指令文本
            string command = "";
            string errorMsg = "";

            //解析文本
            Match match = Regex.Match(json, _commandPattern);
            if (!match.Success)
                return IoTResult.Fail<HamiltonPipettorActResult>("指令类型错误");

            var commandType = match.Groups[1].Value;

            //创建指令文本
            switch (commandType)
            {
                case "ML":
                    {
                        // ML values go to CheckValues and GetCommandLine as deserialized, without
                        // step conversion.
                        var ml = JsonConvert.DeserializeObject<DrainageFluidByMl>(json);

                        errorMsg = ml.CheckValues();
                        command = ml.GetCommandLine();
                    }
                    break;
                case "MH":
                    {
                        // MH is rejected with an error message before any frame is sent.
                        errorMsg = "一吸多分暂未完成";
                    }
                    break;
                default:
                    errorMsg = "不存在的分液类型 " + commandType;
                    break;
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
                return IoTResult.Fail<HamiltonPipettorActResult>(errorMsg);

            //发送指令
            var sendResult = await SendAndRecvAsync(command);
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;
        }

        /// <summary>
        /// 移动Z轴吸头所在机构并拿枪头
        /// </summary>
        /// <param name="za">马达Z，枪垂直方向</param>
        /// <param name="zb">马达S，枪水平方向左右移动</param>
        /// <param name="zg">马达T，枪水平方向上下移动</param>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> GetTip(uint za, uint zb, uint zg)
        {
            //创建指令文本
            string command = "MC";
            // For example, za 100, zb 2 and zg 30 give MCza00100zb00002zg00030. That is 23 ASCII
            // bytes, sent as four data frames of 7, 7, 7 and 2 bytes.
            StringBuilder commandBuilder = new StringBuilder();
            commandBuilder.Append(command)
                                   .AppendFormat("za{0:D5}", za)
                                   .AppendFormat("zb{0:D5}", zb)
                                   .AppendFormat("zg{0:D5}", zg); ;

            //发送指令
            var sendResult = await SendAndRecvAsync(commandBuilder.ToString());
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;
        }

        /// <summary>
        /// 移动Z轴吸头所在机构并扔枪头
        /// </summary>
        /// <param name="za">马达Z，枪垂直方向</param>
        /// <param name="zb">马达S，枪水平方向左右移动</param>
        /// <param name="zg">马达T，枪水平方向上下移动</param>
        /// <returns></returns>
        public async Task<IoTResult<HamiltonPipettorActResult>> DropTip(uint za, uint zb, uint zg)
        {
            //创建指令文本
            string command = "MD";
            StringBuilder commandBuilder = new StringBuilder();
            // Same text layout as GetTip, under the MD code.
            commandBuilder.Append(command)
                                   .AppendFormat("za{0:D5}", za)
                                   .AppendFormat("zb{0:D5}", zb)
                                   .AppendFormat("zg{0:D5}", zg);
            //发送指令
            var sendResult = await SendAndRecvAsync(commandBuilder.ToString());
            var result = new IoTResult<HamiltonPipettorActResult>(sendResult);
            if (result.IsSucceed)
            {
                result.Value = new HamiltonPipettorActResult(result.ResponseAscii);
            }
            return result;
        }

        /// <summary>
        /// 检查吸头
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<bool>> CheckTip()
        {
            //创建指令文本,获取设备当前状态
            string command = "RT";

            //发送指令
            var sendResult = await SendAndRecvAsync(command);
            var result = new IoTResult<bool>(sendResult);
            if (sendResult.IsSucceed)
            {
                // The lower-case command name and 1 are passed to ResultResolver. Value becomes
                // true only when the resolved text is exactly "1". A failed send leaves it false.
                string checkValue = HamiltonPipettorActResult.ResultResolver(sendResult.ResponseAscii, command.ToLower(), 1);

                result.Value = checkValue == "1";
            }
            return result;
        }

        /// <summary>
        /// 获取固件    rf
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult<string>> Verion()
        {
            //创建指令文本
            string command = "RF";

            //发送指令
            var sendResult = await SendAndRecvAsync(command);
            var result = new IoTResult<string>(sendResult);
            if (sendResult.IsSucceed)
            {
                // The lower-case command name and -1 are passed to ResultResolver, and the
                // resolved text is returned as the firmware string.
                result.Value = HamiltonPipettorActResult.ResultResolver(sendResult.ResponseAscii, command.ToLower(), -1);
            }
            return result;
        }


        private async Task<IoTResult> SendRemoteFrame(CancellationToken token = default)
        {
            // The remote frame carries no data. It puts the module id first and the bus id second,
            // the opposite order to the kick frame and the data frames.
            var frame = new HamiltonCanFrame(CanFrameType.Remote, (byte)ModuleId, (byte)_canBus.ModuleId, null);
            return await _canBus.SendCanFrameAsync(frame, token);
        }

        private async Task<IoTResult> SendKickFrame(CancellationToken token = default)
        {
            // The kick frame opens an exchange and carries no data. SendAndRecvAsync then waits
            // for a cached remote frame before sending the first data frame.
            var frame = new HamiltonCanFrame(CanFrameType.Kick, (byte)_canBus.ModuleId, (byte)ModuleId, null);
            return await _canBus.SendCanFrameAsync(frame, token);
        }

        /// <summary>
        /// 创建请求
        /// </summary>
        /// <param name="data"></param>
        /// <param name="senderId"></param>
        /// <param name="receiverId"></param>
        /// <returns></returns>
        private CanRequest CreateCanRequest(byte[] data, byte senderId, byte receiverId)
        {
            // 拆分数据
            var chunks = SplitByteArray(data);
            // 创建数据帧
            var dataFrames = CreateCanFrames(chunks, senderId, receiverId);

            // Only Frames is set on the request.
            var canRequest = new CanRequest()
            {
                Frames = dataFrames
            };
            return canRequest;
        }

        /// <summary>
        /// 拆分数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private List<byte[]> SplitByteArray(byte[] data)
        {
            List<byte[]> chunks = new List<byte[]>();

            // Cuts data into 7-byte chunks, with a shorter last chunk if needed. For example, 9
            // bytes give chunks of 7 and 2, and empty data gives an empty list.
            for (int i = 0; i < data.Length; i += ChunkSize)
            {
                int currentChunkSize = Math.Min(ChunkSize, data.Length - i);
                byte[] chunk = new byte[currentChunkSize];

                Array.Copy(data, i, chunk, 0, currentChunkSize);

                chunks.Add(chunk);
            }

            return chunks;
        }

        /// <summary>
        /// 创建数据帧
        /// </summary>
        /// <param name="chunks"></param>
        /// <param name="senderId"></param>
        /// <param name="receiverId"></param>
        /// <returns></returns>
        private List<ICanFrame> CreateCanFrames(List<byte[]> chunks, byte senderId, byte receiverId)
        {
            List<ICanFrame> packets = new List<ICanFrame>();

            // Packet indices start at 1. Only the chunk whose index equals the chunk count is
            // flagged EOM, so with two chunks frame 1 has EOM false and frame 2 has it true.
            byte chunkIndex = 1;

            foreach (var chunk in chunks)
            {
                bool eom = chunkIndex == chunks.Count;
                packets.Add(new HamiltonCanFrame(CanFrameType.Data, senderId, receiverId, chunk, chunkIndex, eom));
                chunkIndex++;
            }

            return packets;
        }

        /// <summary>
        /// 处理da和zi
        /// </summary>
        private static (uint, uint) HandleArgs(uint da, uint zi = 0)
        {
            // Divides by the per-step length and truncates the result. For example, da 100 gives
            // 100 / 0.044711063 ≈ 2236.6, so 2236 steps.
            var daResult = (uint)(da / D_AXIS_STEP); // 求D轴所需值
            // For example, zi 10 gives 10 / 0.01072765 ≈ 932.2, so 932 steps. A zi of 0 is
            // returned as 0.
            var ziResult = zi == 0 ? 0 : (uint)(zi / Z_AXIS_STEP); // 求Z轴所需值

            return (daResult, ziResult);
        }


        /// <summary>
        /// Decides whether a frame belongs to this client. Remote frames are accepted when their
        /// receiver id is this ModuleId, and all other frames when their sender id is.
        /// </summary>
        public override bool CanIdResolver(ICanFrame frame)
        {
            try
            {
                var hFrame = new HamiltonCanFrame(frame);

                // 远程帧，判断接收模块端
                if (hFrame.IsRemote)
                    return hFrame.ReceiverId == ModuleId;

                // 非远程帧，判断发送模块端
                return hFrame.SenderId == ModuleId;
            }
            catch (Exception)
            {
                // Any exception while parsing or comparing rejects the frame instead of
                // propagating.
                return false;
            }
        }
    }
}
