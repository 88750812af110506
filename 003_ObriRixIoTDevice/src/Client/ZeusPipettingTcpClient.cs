/*
 * Drives a pipetting node over TCP by splitting ASCII command strings into small framed packets
 * and reassembling the node's multi-frame reply. Each public command range-checks its arguments
 * and writes them as zero-padded key/value pairs after a two-letter code, then hands the bytes to
 * SPSendAndRecvAsync. That method sends a kick frame, then sends the data frames one at a time and
 * checks each reply. It acknowledges the final reply, then reads reply frames, acknowledging each,
 * until one carries the finish flag. Frame ids pack a 5-bit receiver, the 5-bit NodeId as sender
 * and a kick bit, and a trailing byte holds length, sequence number and finish flag. Setting
 * commands then go through ZeusErrorResolver, which turns an error code in the reply text into a
 * failed result; query commands instead parse named fields out of the reply.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Common;
using ObriRix.IoTDevice.Enums.Hamilton;
using ObriRix.IoTDevice.Model.Paramter;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ObriRix.IoTDevice.Client
{
    /// <summary>
    /// Every frame id built here uses NodeId as its sender bits, so the value set through SetNodeId
    /// is shared by all exchanges on this client.
    /// </summary>
    public class ZeusPipettingTcpClient : IoTDeviceTcpClient
    {
        /// <summary>
        /// 数据块大小(固定值)
        /// </summary>
        private const int chunkSize = 7;
        /// <summary>
        /// 错误包前缀
        /// </summary>
        private const string errorPrefix = "er"; // 错误包前缀

        /// <summary>
        /// 设备ID
        /// </summary>
        public int NodeId { get; private set; }
        /// <summary>
        /// canId goes through SetNodeId, so a value outside 0..31 throws ArgumentException after
        /// the base constructor has already run.
        /// </summary>
        public ZeusPipettingTcpClient(string ip, int port, int canId, int timeoutMilliseconds = 10000) : base(ip, port, timeoutMilliseconds)
        {
            SetNodeId(canId);
        }

        #region SP协议相关
        /// <summary>
        /// 执行"全双工信号处理"模式的循环发送、接收操作，直至接受方回复完成帧校验帧为止。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="receiveId"></param>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<byte[]>> SPSendAndRecvAsync(byte[] data, int receiveId, int? recvTimeoutMilliseconds = null)
        {
            // RequestData starts as the raw command bytes; ZeusErrorResolver later appends the
            // response to it.
            IoTResult<byte[]> result = new IoTResult<byte[]>() { RequestData = data };
            try
            {
                // Splits the payload into 7-byte chunks; a 16-byte command gives ceil(16/7) = 3
                // chunks of 7, 7 and 2 bytes. An empty payload gives no chunks, so no data frames
                // are sent and the method goes straight to reading reply frames after the kick.
                List<byte[]> dataItems = Enumerable.Range(0, (int)Math.Ceiling(data.Length / (double)chunkSize)).Select(i => data.Skip(i * chunkSize).Take(chunkSize).ToArray()).ToList();
                using CancellationTokenSource cts = new CancellationTokenSource(recvTimeoutMilliseconds ?? TimeoutMilliseconds);
                // One token covers the kick, every data frame and the whole receive loop, so the
                // timeout bounds the full exchange rather than each step.
                CancellationToken ct = cts.Token;
                // Receiver 3 from node 1 gives id 3 | 1<<5 | 1<<10 = 0x423, sent as 00 00 04 23;
                // its reply must succeed before any data frame goes out.
                byte[] kickPack = KickPacker(receiveId);
                IoTResult<byte[]> kickResult = await base.SendAndRecvAsync(kickPack, ct);
                // A failed kick returns the kick's own result, whose RequestData is the kick frame
                // rather than the command bytes.
                if (!kickResult.IsSucceed)
                    return kickResult;
                /*
                 * 设置第二个参数是否为最后一个数据块的指示
                 */
                IEnumerable<(byte[] value, int index, bool IsLast)> dataItemsFlags = dataItems.Select((item, index) => (item, index + 1, index == dataItems.Count - 1));
                // Sequence numbers start at 1, but only their low four bits reach the security
                // byte, so a 16th chunk would carry 0.
                foreach (var item in dataItemsFlags)
                {
                    // Frame layout is id, chunk, security byte; the last 2-byte chunk of three
                    // gets 0x80 | 2<<4 | 3 = 0xA3, while a full middle chunk gets 7<<4 | 2 = 0x72.
                    byte[] dataPack = DataPacker(receiveId, item.value,item.index, item.IsLast);
                    // Each data frame waits for exactly one reply before the next is sent; a
                    // failed send or read aborts the exchange through the catch below.
                    IoTResult<byte[]> packResult = await SendAndRecvAsync(dataPack, ct);
                    if (!packResult.IsSucceed)
                    {
                        // Throwing lets the catch mark the result failed while RequestData still
                        // holds the command bytes.
                        throw packResult.Exception ?? new Exception(packResult.Message);
                    }
                    if (item.IsLast)//最后收到的回复帧需要多一次回写
                    {
                        // The reply to the last data frame must be kick-flagged, sent by the
                        // target (Sender == receiveId) to this node (Receiver == NodeId); with
                        // target 3 and node 1 its id is 0x461.
                        RemoteFrameResult frame = RemoteDataFrameResolver(packResult.Value);
                        if(!(frame.IsKick && frame.Sender == receiveId && frame.Receiver == NodeId))
                        {
                            throw new Exception("未收到远程帧或者远程帧校验异常 :" + packResult.Response);
                        }
                        // The acknowledgement echoes that reply's low 10 id bits without the kick
                        // bit, followed by one zero byte: for 0x461 it is 00 00 00 61 00.
                        // SendAsync waits for no reply; the device's answer frames are read by the
                        // receiver loop that follows.
                        byte[] remoteFramePacker = RemoteFramePacker(packResult.Value, 1);
                        await SendAsync(remoteFramePacker);
                    }
                    else
                    {
                        // Replies to intermediate frames are matched only on the low 10 id bits
                        // (sender and receiver swapped), not on the data.
                        if (!RemoteFrameCheck(packResult.Value, dataPack))
                        {
                            // A mismatch carries the raw reply text in the message; the catch
                            // turns it into a failed result.
                            throw new Exception("未收到远程帧或者远程帧校验异常 :" + packResult.Response);
                        }
                    }
                }
                //使用IReceiver<IReceiverResult>来循环接收
                using (var receiver = _tcpClient.CreateReceiver())
                {
                    // Content bytes of every reply frame, including the finishing one, accumulate
                    // here in arrival order.
                    List<byte> byteBuffer = new List<byte>();
                    // If the deadline passes between reads, the loop ends normally and whatever
                    // content was gathered becomes the result value with no failure set.
                    while (!ct.IsCancellationRequested)
                    {
                        // Each read is treated as exactly one frame: its first 4 bytes are the id
                        // and its last byte the security byte.
                        using var receiverResult = await receiver.ReadAsync(ct);
                        var byteBlock = receiverResult.ByteBlock;
                        var responseData = byteBlock.Span.ToArray();
                        RemoteFrameResult frame = RemoteDataFrameResolver(responseData);
                        // Only the first Length bytes of the data part are kept, as given by bits
                        // 4-6 of the frame's last byte.
                        byteBuffer.AddRange(frame.Content);
                        /*
                         * 判断IsFinish
                         */
                        if (frame.IsFinish)
                        {
                            // The finishing frame is not acknowledged; the loop stops as soon as
                            // it is read.
                            break;
                        }
                        /*
                          * 按照当前SeqNo组装远程帧后回写
                          */
                        byte[] remoteFramePacker = RemoteFramePacker(responseData, 3);
                        // Every non-final frame is acknowledged with its own id's low 10 bits plus
                        // three zero bytes before the next frame is read.
                        await SendAsync(remoteFramePacker);
                    }
                    // Value and ResponseData get separate arrays with the same reassembled
                    // content.
                    result.Value = byteBuffer.ToArray();
                    result.ResponseData = byteBuffer.ToArray();
                }
            }
            catch (Exception ex)
            {
                result.IsSucceed = false;
                result.Exception = ex;
                // Only a socket timeout closes the connection; other exceptions, such as a failed
                // frame check or an invalid node id, leave it open and get the generic
                // read-failure message.
                if (ex is SocketException sockExp && sockExp.SocketErrorCode == SocketError.TimedOut)
                {
                    result.Message = "读取超时";
                    _tcpClient?.SafeClose();
                }
                else
                {
                    result.Message = "读取失败，" + ex.Message;
                }
            }
            return result;
        }
        /// <summary>
        /// Id参数统一设置, 代表CanId
        /// </summary>
        /// <param name="id"></param>
        /// <exception cref="ArgumentException"></exception>
        public void SetNodeId(int id)
        {
            // The mask test rejects anything outside 0..31, negatives included: 32 & 31 = 0 and -1
            // & 31 = 31, neither equal to its input.
            if ((id & 0b11111) != id)
                throw new ArgumentException("Receiver ID must be 5 bit");
            NodeId = id;
        }
        #endregion

        #region 指令相关
        /// <summary>
        /// InitializePipetting 添加Id参数指定要初始化的节点
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public async Task<IoTResult> InitializePipetting(int recvNodeId, int id = 0)
        {
            // The id is written with four digits, so 0..9999 keeps it to four characters; id 12
            // becomes id0012.
            if (id < 0 || id > 9999)
            {
                throw new ArgumentOutOfRangeException(nameof(id), "ID must be between 0 and 9999.");
            }
            // For id 12 the command is DIid0012, eight bytes, sent as a 7-byte and a 1-byte frame.
            string code = "DI";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code);
            cmd.Append($"id{id.ToString("D4")}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            // recvNodeId must be 0..31; any other value makes GenerateZeusId throw inside
            // SPSendAndRecvAsync, which reports it as a failed result rather than an exception.
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
            {
                // The error-code check runs only after a transport success, and its return value
                // is discarded here.
                ZeusErrorResolver(result);
            }
            return new IoTResult(result);
        }
        /// <summary>
        /// InitializeZAxis
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<IoTResult> InitializeZAxis(int recvNodeId, int id = 0)
        {
            // ZIid0000 is 8 bytes, sent as two frames, like the DI command.
            ValidateParameterRange(id, 0, 9999, nameof(id));
            string code = "ZI";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
                ZeusErrorResolver(result);
            return new IoTResult(result);
        }
        /// <summary>
        /// ParameterSettings
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="go"></param>
        /// <param name="te"></param>
        /// <param name="tm"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public async Task<IoTResult> ParameterSettings(int recvNodeId, int id = 0, int go = 0, int te = 0, int tm = 0, int tr = 0)
        {

            // Each limit fits its field width below: go takes two digits; te, tm and tr take four.
            ValidateParameterRange(id, 0, 9999, nameof(id));
            ValidateParameterRange(go, 0, 99, nameof(go));
            ValidateParameterRange(te, 0, 2800, nameof(te));
            ValidateParameterRange(tm, 0, 1800, nameof(tm));
            ValidateParameterRange(tr, 0, 2800, nameof(tr));
            // The settings command is 30 ASCII bytes, sent as five frames with a 2-byte last
            // chunk.
            string code = "GO";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"go{go:D2}").Append($"te{te:D4}").Append($"tm{tm:D4}").Append($"tr{tr:D4}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
                ZeusErrorResolver(result);
            return new IoTResult(result);
        }
        /// <summary>
        /// ParameterQuery
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="go"></param>
        /// <returns></returns>
        public async Task<IoTResult<Dictionary<string, int?>>> ParameterQuery(int recvNodeId, int id, int go = 0)
        {
            ValidateParameterRange(id, 0, 9999, nameof(id));
            ValidateParameterRange(go, 0, 99, nameof(go));
            // The query reuses the GO code with only id and go, 12 bytes in two frames; the reply
            // text is then parsed for the five settings fields.
            string code = "GO";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"go{go:D2}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> respResult = await SPSendAndRecvAsync(data, recvNodeId);
            IoTResult<Dictionary<string, int?>> result = new(respResult);
            // Unlike the setting commands, this path does not call ZeusErrorResolver; each field
            // is looked up in the reply text and is null if its key is absent.
            if (result.IsSucceed)
            {
                string response = BitHelper.GetASCIIString(respResult.Value);
                result.Value ??= new Dictionary<string, int?>();
                // Each key is found by its first occurrence anywhere in the reply, and the fixed
                // digit count after it is parsed.
                result.Value.Add("id", SubstringAfterPrefixKey(response, "id", 4));
                result.Value.Add("go", SubstringAfterPrefixKey(response, "go", 2));
                result.Value.Add("te", SubstringAfterPrefixKey(response, "te", 4));
                result.Value.Add("tm", SubstringAfterPrefixKey(response, "tm", 4));
                result.Value.Add("tr", SubstringAfterPrefixKey(response, "tr", 4));
            }
            return result;
        }
        /// <summary>
        /// ContainerSettings
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="ge"></param>
        /// <param name="cb"></param>
        /// <param name="bg"></param>
        /// <param name="gx"></param>
        /// <param name="ce"></param>
        /// <param name="ie"></param>
        /// <param name="yq"></param>
        /// <param name="yr"></param>
        /// <param name="ch"></param>
        /// <param name="ci"></param>
        /// <returns></returns>
        public async Task<IoTResult> ContainerSettings(int recvNodeId, int id = 0, int ge = 0, int cb = 0, int bg = 0, int gx = 0, int ce = 0, int ie = 0, int yq = 0, int yr = 0, int ch = 0, int ci = 0)
        {
            // gx allows 10000 and is written with five digits; cb allows up to 999 and is written
            // with three.
            ValidateParameterRange(id, 0, 9999, nameof(id));
            ValidateParameterRange(ge, 0, 99, nameof(ge));
            ValidateParameterRange(cb, 0, 999, nameof(cb));
            ValidateParameterRange(bg, 0, 1800, nameof(bg));
            ValidateParameterRange(gx, 0, 10000, nameof(gx));
            ValidateParameterRange(ce, 0, 2800, nameof(ce));
            ValidateParameterRange(ie, 0, 1800, nameof(ie));
            ValidateParameterRange(yq, 0, 1800, nameof(yq));
            ValidateParameterRange(yr, 0, 1800, nameof(yr));
            ValidateParameterRange(ch, 0, 1800, nameof(ch));
            ValidateParameterRange(ci, 0, 1800, nameof(ci));
            // The container command comes to 66 ASCII bytes, sent as ten frames: nine full ones
            // and a 3-byte last chunk with seqNo 10.
            string code = "GC";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"ge{ge:D2}").Append($"cb{cb:D3}").Append($"bg{bg:D4}");
            cmd.Append($"gx{gx:D5}").Append($"ce{ce:D4}").Append($"ie{ie:D4}").Append($"yq{yq:D4}");
            cmd.Append($"yr{yr:D4}").Append($"ch{ch:D4}").Append($"ci{ci:D4}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
                ZeusErrorResolver(result);
            return new IoTResult(result);
        }
        /// <summary>
        /// ContainerQuery
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="ge"></param>
        /// <returns></returns>
        public async Task<IoTResult<Dictionary<string, int?>>> ContainerQuery(int recvNodeId, int id, int ge = 0)
        {
            ValidateParameterRange(id, 0, 9999, nameof(id));
            ValidateParameterRange(ge, 0, 99, nameof(ge));
            // GB looks up a container entry by id and ge; the digit counts parsed below mirror the
            // widths ContainerSettings writes.
            string code = "GB";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"ge{ge:D2}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> reqResult = await SPSendAndRecvAsync(data, recvNodeId);
            IoTResult<Dictionary<string, int?>> result = new(reqResult);
            // As in ParameterQuery, no error-code check is applied, and an absent key yields null.
            if (result.IsSucceed)
            {
                string response = BitHelper.GetASCIIString(reqResult.Value);
                result.Value ??= new Dictionary<string, int?>();
                result.Value.Add("id", SubstringAfterPrefixKey(response, "id", 4));
                result.Value.Add("ge", SubstringAfterPrefixKey(response, "ge", 2));
                result.Value.Add("cb", SubstringAfterPrefixKey(response, "cb", 3));
                result.Value.Add("bg", SubstringAfterPrefixKey(response, "bg", 4));
                result.Value.Add("gx", SubstringAfterPrefixKey(response, "gx", 5));
                result.Value.Add("ce", SubstringAfterPrefixKey(response, "ce", 4));
                result.Value.Add("ie", SubstringAfterPrefixKey(response, "ie", 4));
                result.Value.Add("yq", SubstringAfterPrefixKey(response, "yq", 4));
                result.Value.Add("yr", SubstringAfterPrefixKey(response, "yr", 4));
                result.Value.Add("ch", SubstringAfterPrefixKey(response, "ch", 4));
                result.Value.Add("ci", SubstringAfterPrefixKey(response, "ci", 4));
            }
            return result;
        }
        /// <summary>
        /// PickUpTip
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="tt"></param>
        /// <param name="go"></param>
        /// <returns></returns>
        public async Task<IoTResult> PickUpTip(int recvNodeId, int id, ZeusTipType tt, int go)
        {
            ValidateParameterRange(id, 0, 9999, nameof(id));
            // The enum's GetHashCode result is the value that is range-checked and sent as two
            // digits, so it must fall in 0..30.
            ValidateParameterRange(tt.GetHashCode(), 0, 30, nameof(tt));
            ValidateParameterRange(go, 0, 99, nameof(go));
            // GT with id, tt and go makes 16 bytes: frames of 7, 7 and 2 bytes.
            string code = "GT";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"tt{tt.GetHashCode():D2}").Append($"go{go:D2}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
                ZeusErrorResolver(result);
            return new IoTResult(result);
        }
        /// <summary>
        /// DiscardTip
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="go"></param>
        /// <returns></returns>
        public async Task<IoTResult> DiscardTip(int recvNodeId, int id, int go)
        {
            ValidateParameterRange(id, 0, 9999, nameof(id));
            ValidateParameterRange(go, 0, 99, nameof(go));
            // GU with id and go is 12 bytes, sent as a 7-byte and a 5-byte frame.
            string code = "GU";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"go{go:D2}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
                ZeusErrorResolver(result);
            return new IoTResult(result);
        }
        /// <summary>
        /// Aspiration
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="ai"></param>
        /// <param name="ge"></param>
        /// <param name="go"></param>
        /// <param name="lq"></param>
        /// <param name="gq"></param>
        /// <param name="lb"></param>
        /// <param name="zp"></param>
        /// <param name="cf"></param>
        /// <param name="ma"></param>
        /// <param name="mb"></param>
        /// <param name="dn"></param>
        /// <returns></returns>
        public async Task<IoTResult> Aspiration(int recvNodeId, int id, int ai, int ge, int go, int lq, int gq, int lb, int zp, int cf, int ma, int mb, int dn)
        {
            // gq and lb are one-digit flags limited to 0 or 1; ai, ma and mb take five digits, mb
            // up to 25000.
            ValidateParameterRange(id, 0, 9999, nameof(id));
            ValidateParameterRange(ai, 0, 10000, nameof(ai));
            ValidateParameterRange(ge, 0, 99, nameof(ge));
            ValidateParameterRange(go, 0, 99, nameof(go));
            ValidateParameterRange(lq, 0, 99, nameof(lq));
            ValidateParameterRange(gq, 0, 1, nameof(gq));
            ValidateParameterRange(lb, 0, 1, nameof(lb));
            ValidateParameterRange(zp, 0, 2800, nameof(zp));
            ValidateParameterRange(cf, 0, 2800, nameof(cf));
            ValidateParameterRange(ma, 0, 10000, nameof(ma));
            ValidateParameterRange(mb, 0, 25000, nameof(mb));
            ValidateParameterRange(dn, 0, 99, nameof(dn));

            // The aspiration command totals 63 bytes, exactly nine full frames, so the last
            // frame's security byte is 0x80 | 7<<4 | 9 = 0xF9.
            string code = "GA";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"ai{ai:D5}").Append($"ge{ge:D2}").Append($"go{go:D2}");
            cmd.Append($"lq{lq:D2}").Append($"gq{gq:D1}").Append($"lb{lb:D1}").Append($"zp{zp:D4}");
            cmd.Append($"cf{cf:D4}").Append($"ma{ma:D5}").Append($"mb{mb:D5}").Append($"dn{dn:D2}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
                ZeusErrorResolver(result);
            return new IoTResult(result);
        }
        /// <summary>
        /// Dispense
        /// </summary>
        /// <param name="recvNodeId"></param>
        /// <param name="id"></param>
        /// <param name="di"></param>
        /// <param name="ge"></param>
        /// <param name="go"></param>
        /// <param name="lq"></param>
        /// <param name="gq"></param>
        /// <param name="lb"></param>
        /// <param name="zp"></param>
        /// <param name="cf"></param>
        /// <param name="zm"></param>
        /// <param name="ma"></param>
        /// <param name="mb"></param>
        /// <param name="dn"></param>
        /// <returns></returns>
        public async Task<IoTResult> Dispense(int recvNodeId, int id, int di, int ge, int go, int lq, int gq, int lb, int zp, int cf, int zm, int ma, int mb, int dn)
        {
            ValidateParameterRange(id, 0, 9999, nameof(id));
            ValidateParameterRange(di, 0, 10000, nameof(di));
            ValidateParameterRange(ge, 0, 99, nameof(ge));
            ValidateParameterRange(go, 0, 99, nameof(go));
            ValidateParameterRange(lq, 0, 99, nameof(lq));
            ValidateParameterRange(gq, 0, 1, nameof(gq));
            ValidateParameterRange(lb, 0, 1, nameof(lb));
            ValidateParameterRange(zp, 0, 2800, nameof(zp));
            ValidateParameterRange(cf, 0, 2800, nameof(cf));
            ValidateParameterRange(zm, 0, 1, nameof(zm));
            ValidateParameterRange(ma, 0, 10000, nameof(ma));
            ValidateParameterRange(mb, 0, 25000, nameof(mb));
            ValidateParameterRange(dn, 0, 99, nameof(dn));
            // Dispense uses the aspiration layout with di in place of ai plus the one-digit zm
            // flag, giving 66 bytes: nine full frames and a 3-byte tenth.
            string code = "GD";
            StringBuilder cmd = new StringBuilder();
            cmd.Append(code).Append($"id{id:D4}").Append($"di{di:D5}").Append($"ge{ge:D2}").Append($"go{go:D2}");
            cmd.Append($"lq{lq:D2}").Append($"gq{gq:D1}").Append($"lb{lb:D1}").Append($"zp{zp:D4}");
            cmd.Append($"cf{cf:D4}").Append($"zm{zm:D1}").Append($"ma{ma:D5}").Append($"mb{mb:D5}").Append($"dn{dn:D2}");
            byte[] data = BitHelper.GetASCIIByteArray(cmd);
            IoTResult<byte[]> result = await SPSendAndRecvAsync(data, recvNodeId);
            if (result.IsSucceed)
                ZeusErrorResolver(result);
            return new IoTResult(result);
        }
        #endregion
        #region 反馈解析
        /// <summary>
        /// SubstringAfterPrefixKey
        /// </summary>
        /// <param name="input"></param>
        /// <param name="keyword"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        private int? SubstringAfterPrefixKey(string input, string keyword, int n)
        {
            // 找到第一个关键字的索引
            int startIndex = input.IndexOf(keyword);
            // 如果找不到关键字，返回null
            if (startIndex == -1)
                return null;
            // 计算取子字符串的起始位置
            string value = input.Substring(startIndex + keyword.Length, n);
            // Leading zeros are dropped by the parse (0012 gives 12). Fewer than n characters
            // after the key make Substring throw, non-digit text throws FormatException, and the
            // query methods catch neither.
            return Convert.ToInt32(value);
        }
        /// <summary>
        /// The reply bytes are appended to RequestData, which then holds request and response back
        /// to back. Any exception here, including a null Value or a malformed code, becomes a
        /// failed result with the exception attached.
        /// </summary>
        private IoTResult<byte[]> ZeusErrorResolver(IoTResult<byte[]> ioTResult)
        {
            try
            {
                List<byte> requestData = ioTResult.RequestData?.ToList() ?? new();
                requestData.AddRange(ioTResult.Value);
                ioTResult.RequestData = requestData.ToArray();
                string response = BitHelper.GetASCIIString(ioTResult.Value);
                // 找到第一个"er"的索引
                int startIndex = response.IndexOf(errorPrefix);
                // A reply with no er text keeps its success state; only RequestData changes.
                if (startIndex != -1)
                {
                    // A reply containing er32 sets StatusCode 32, marks the result failed and
                    // picks the out-of-range message; er00 gives 0 and leaves it successful.
                    string value = response.Substring(startIndex + errorPrefix.Length, 2);
                    ioTResult.StatusCode = Convert.ToInt32(value);
                    if (ioTResult.StatusCode != 0)
                    {
                        ioTResult.IsSucceed = false;
                        // Codes not listed map to the generic unknown-code message.
                        ioTResult.Message = ioTResult.StatusCode.ToString() switch
                        {
                            "00" => string.Empty,
                            "20" => "Hardware is not working. Please contact Hamilton",
                            "30" => "Hardware is not working. Please contact Hamilton",
                            "31" => "Unknown parameter. Refer to the command tables.",
                            "32" => "Parameter out of range",
                            "35" => "Voltage outside of the permitted  range,Make sure that the voltage is 48V+-5%",
                            "36" => "Emergency stop is active or was sent during action.",
                            "38" => "Empty liquid class",
                            "39" => "Liquid class write protected",
                            "40" => "Parallel processes not permited",
                            "50" => "Initialization failed",
                            "51" => "Pipetting drive not initialized",
                            "52" => "Movement error on pipetting drive",
                            "53" => "Maximum volume of the tip reached",
                            "54" => "Maximum volume in pipetting drive reached",
                            "55" => "Volume check failed",
                            "56" => "Conductivity check failed",
                            "57" => "Filter check failed",
                            "60" => "ZI Initialization failed",
                            "61" => "z-Drive is not initialized Z",
                            "62" => "Movement error on the z-drive",
                            "63" => "Container bottom search failed",
                            "64" => "The z-drive could not reach gy. Check parameters",
                            "65" => "The z-drive could not reach te. Check parameters",
                            "66" => "The z-drive could not reach ce. Check parameters.",
                            "67" => "The z-drive could not reach cf. Check parameters.",
                            "68" => "The z-drive could not reach zp. Check parameters.",
                            "69" => "The z-drive could not reach tr. Check parameters",
                            "70" => "The liquid level was not detected between zp andce (pLLD and cLLD). Check paramaters",
                            "71" => "ZEUS calculated that the desired volume ai isnot available between ce and the found LLD positionwith the defined container geometry. Check parameters.",
                            "72" => "Hardware is not working. Please contact Hamilton.",
                            "74" => "The liquid level was there before reaching zp.Check parameters.",
                            "75" => "There was no tip present at the x-y-position.Hardware not working",
                            "76" => "There is already a tip on the cone.Please discard tip first",
                            "80" => "The pressure curve reached the clot-threshold.Error handling to empty the tip may be defined",
                            "81" => "The tube was empty or has been emptied during aspiration",
                            "82" => "Foam has been detected. Centrifuge tubes priorpipetting to avoid foam formation.",
                            "83" => "The pressure curve reached the clot-threshold.Error handling to empty the tip may be defined.",
                            "84" => "Foam has been detected. Centrifuge tubes prior pipetting to avoid foam formation.",
                            "85" => "Hardware is not working. Please contact Hamilton",
                            _ => "Error code unknown",
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // A parsing problem turns even a transport success into a failure.
                ioTResult.IsSucceed = false;
                ioTResult.Exception = ex;
                ioTResult.Message = "ZeusErrorResolver解析失败:" + ex.Message;
            }
            return ioTResult;
        }
        /// <summary>
        /// Bounds are inclusive: with max 10000, 10000 passes and 10001 throws
        /// ArgumentOutOfRangeException naming the parameter.
        /// </summary>
        private void ValidateParameterRange(int? value, int min, int max, string paramName)
        {
            // A null value skips the check.
            if (value.HasValue && (value < min || value > max))
            {
                throw new ArgumentOutOfRangeException(paramName, $"Parameter {paramName} must be between {min} and {max}.");
            }
        }
        #endregion

        #region SP解析拼接
        /// <summary>
        /// DataPacker
        /// </summary>
        /// <param name="receiverID"></param>
        /// <param name="data"></param>
        /// <param name="seqNo"></param>
        /// <param name="finish"></param>
        /// <returns></returns>
        private byte[] DataPacker(int receiverID, byte[] data, int seqNo = 1, bool finish = true)
        {
            // Data frames always have the kick bit clear; the id is followed by up to 7 data bytes
            // and the security byte.
            uint id = GenerateZeusId(receiverID);
            byte security = GenerateSecurityCode(data, seqNo, finish);
            List<byte> datas = new List<byte>();
            // Reversing BitConverter's bytes gives big-endian order on a little-endian host, so id
            // 0x23 becomes 00 00 00 23.
            datas.AddRange(BitConverter.GetBytes(id).Reverse());
            datas.AddRange(data);
            datas.Add(security);
            return datas.ToArray();
        }
        /// <summary>
        /// GenerateZeusId
        /// 生成ZeusId后都是传Node2Node的流程，IsKick为false
        /// 若IsKick为true则是Node2Receiver的Kick流程
        /// </summary>
        /// <param name="receiverID"></param>
        /// <param name="isKick"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private uint GenerateZeusId(int receiverID, bool isKick = false)
        {
            // This is the same 5-bit rule as SetNodeId, applied to the target id.
            if ((receiverID & 0b11111) != receiverID)
                throw new ArgumentException("Receiver ID must be 5 bit");
            // Bits 0-4 hold the receiver, bits 5-9 the sender NodeId and bit 10 the kick flag;
            // receiver 3 from node 1 gives 0x23, or 0x423 as a kick.
            return (uint)(receiverID | (NodeId << 5) | (Convert.ToInt32(isKick) << 10));
        }
        /// <summary>
        /// GenerateSecurityCode
        /// </summary>
        /// <param name="data"></param>
        /// <param name="seqNo"></param>
        /// <param name="isFinish"></param>
        /// <returns></returns>
        private byte GenerateSecurityCode(byte[] data, int seqNo = 1, bool isFinish = true)
        {
            int code = 0;
            // Bits 4-6 carry the chunk length, bits 0-3 the sequence number and bit 7 the finish
            // flag; a full first chunk that is not last gives 7<<4 | 1 = 0x71.
            code |= (data.Length & 0b111) << 4;
            code |= seqNo & 0b1111;
            code |= Convert.ToInt32(isFinish) << 7;
            return (byte)code;
        }

        /// <summary>
        /// Builds an acknowledgement from a received frame: bits 0-9 of its id keep sender and
        /// receiver as received, the kick bit and any higher bits are cleared, and DLC zero bytes
        /// follow the 4 id bytes.
        /// </summary>
        private byte[] RemoteFramePacker(byte[] checkFrame, int DLC = 8)
        {
            ushort idMask = 0b1111111111;//获取最后ID
            // The frame starts with its 4-byte big-endian id.
            byte[] idFrame = checkFrame[..4];
            uint longValue = TouchSocketBitConverter.BigEndian.ToUInt32(idFrame, 0);
            // The masked value stays a uint, so the uint overload is used and the id is written as
            // 4 bytes.
            byte[] idByte = TouchSocketBitConverter.BigEndian.GetBytes(longValue & idMask);
            List<byte> byteArray = idByte.ToList();
            // The callers pass DLC 1 after the last data reply and DLC 3 for each reply frame in
            // the receive loop.
            byteArray.AddRange(new byte[DLC]);
            return byteArray.ToArray();
        }

        /// <summary>
        /// The kick bit and higher bits of both ids are ignored; a sent id of 0x23 (receiver 3,
        /// sender 1) expects a reply whose low bits are 0x61.
        /// </summary>
        private bool RemoteFrameCheck(byte[] remoteFrame,byte[] checkFrame)
        {
            ushort idMask = 0b1111111111;//获取最后ID
            byte[] idFrame = remoteFrame[..4];
            uint idlongValue = TouchSocketBitConverter.BigEndian.ToUInt32(idFrame, 0);
            byte[] checkIdFrame = checkFrame[..4];
            uint checkIdlongValue = TouchSocketBitConverter.BigEndian.ToUInt32(checkIdFrame, 0);
            // The reply comes from the frame's receiver to its sender: its 4-byte id, read
            // big-endian, holds the sent frame's receiver and sender swapped.
            return (idlongValue & idMask) == (((checkIdlongValue & 0b11111) << 5) | ((checkIdlongValue >> 5) & 0b11111));
        }

        /// <summary>
        /// Unlike DataPacker, no data or security byte follows the id.
        /// </summary>
        private byte[] KickPacker(int receiverID)
        {
            uint id = GenerateZeusId(receiverID, true);
            return BitConverter.GetBytes(id).Reverse().ToArray();
        }

        /// <summary>
        /// 数据帧解析
        /// 兼容ZASKS-I的设备(反馈1帧数据和1帧远程帧，其余反馈2帧)
        /// </summary>
        /// <param name="dataFrame"></param>
        /// <returns></returns>
        private RemoteFrameResult RemoteDataFrameResolver(byte[] dataFrame)
        {
            // The frame starts with its 4-byte big-endian id.
            byte[] idFrame = dataFrame[..4];
            uint longValue = TouchSocketBitConverter.BigEndian.ToUInt32(idFrame, 0);
            byte lastByte = dataFrame.LastOrDefault();
            // The last byte is read as the security byte, split the same way GenerateSecurityCode
            // builds it: bits 4-6 length, bits 0-3 SeqNo, bit 7 finish.
            int dt = (lastByte >> 4) & 0b111;
            // 实际上数据帧从后往前第二个开始都是data且 长度由DLC决定
            byte[] dataByte = dataFrame[4..^1];
            // The 9-byte frame 00 00 00 61, four data bytes, C1 gives Sender 3, Receiver 1, IsKick
            // false, Length 4, SeqNo 1, IsFinish true and all four data bytes as Content. A Length
            // larger than the data part makes the Content slice throw, and a frame under 4 bytes
            // throws at the id slice.
            return new RemoteFrameResult()
            {
                IsKick = (longValue & 0b10000000000) != 0,
                Sender = (int)(longValue >> 5) & 0b11111,
                Receiver = (int)longValue & 0b11111,
                Length = dt,
                Data = dataByte,
                Content = dataByte?[..dt],
                SeqNo = lastByte & 0b1111,
                IsFinish = (lastByte & 0b10000000) != 0,
            };
        }
        #endregion
    }
}
