/*
 * Talks to a weighing instrument over TCP using line-based ASCII commands and turns its text
 * replies into weight results. SendAsync appends CR LF to each outgoing command. SendAndRecvAsync
 * rejects any reply that does not end in CR LF, and WeightResolver splits the reply into a
 * stability flag, a weight and a unit. The two streaming reads open a cached receiver on the
 * shared _tcpClient, send a streaming command, and cut the incoming bytes into lines at CR LF.
 * They stop on stable readings or when a timeout token fires, and both then send "SI" through
 * StopContinuousReadAsync.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Enums.MettlerToledo;
using ObriRix.IoTDevice.Model.Result;
using System;
using System.Collections.Generic;
using System.Globalization;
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
    /// 梅特勒托利多称重仪表 SICS TCP客户端
    /// </summary>
    public class MTWeighingSICSTcpClient : IoTDeviceTcpClient
    {
        /// <param name="ip">ip</param>
        /// <param name="port">端口号</param>
        public MTWeighingSICSTcpClient(string ip, int port, int timeoutMilliseconds = 10000) : base(ip, port, timeoutMilliseconds)
        {
        }

        /// <summary>
        /// Callers can pass bare command text such as "SIR"; AddCRLF adds the terminator only when
        /// it is missing, so data that already ends in CR LF is not doubled.
        /// </summary>
        public override Task<IoTResult> SendAsync(byte[] data)
        {
            return base.SendAsync(AddCRLF(data));
        }

        #region BaseMethod

        /// <summary>
        /// A successful base result is checked once more: the ASCII-decoded reply must end in CR
        /// LF. For example "S S 12.3 g\r\n" passes, while "S S 12.3 g" makes IsSucceed false with a
        /// message, and Value still holds the raw bytes.
        /// </summary>
        public override async Task<IoTResult<byte[]>> SendAndRecvAsync(byte[] data, int? recvTimeoutMilliseconds = null)
        {
            IoTResult<byte[]> result = await base.SendAndRecvAsync(data, recvTimeoutMilliseconds);
            if (result.IsSucceed)
            {
                // 天平的返回以CR LF作为结束符
                string response = Encoding.ASCII.GetString(result.Value);

                if (!response.EndsWith("\r\n"))
                {
                    result.IsSucceed = false;
                    result.Message = "报文结尾符号CR,LF校验失败";
                }
            }
            return result;

        }
        #endregion

        /// <summary>
        /// 稳态重量
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> GetStableWeightAsync(int? recvTimeoutMilliseconds = null)
        {
            // cmdCheck is null, so WeightResolver does not compare the reply's first token with
            // the command that was sent.
            string code = "S";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            if (result.IsSucceed)
                return WeightResolver(result, null);
            // A failed transport result is passed to the typed result's constructor, so the caller
            // gets a failed IoTResult<MTWeightingResult> and WeightResolver is never run on bad
            // bytes.
            return new IoTResult<MTWeightingResult>(result);
        }

        /// <summary>
        /// 获取瞬时重量
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> GetImmedWeightAsync(int? recvTimeoutMilliseconds = null)
        {
            // Same flow as the stable read but with "SI"; this is also the command
            // StopContinuousReadAsync sends to end a stream.
            string code = "SI";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            if (result.IsSucceed)
                return WeightResolver(result, null);
            return new IoTResult<MTWeightingResult>(result);
        }

        /// <summary>
        /// 读取稳态重量
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> ReadUntilStableWeightAsync(int? recvTimeoutMilliseconds = null)
        {
            // Sends "SIR", then reads lines until one parses as steady and returns that reading.
            // Every complete line seen on the way is kept in MsgList, including lines that failed
            // to parse.
            IoTResult<MTWeightingResult> iotResult = new IoTResult<MTWeightingResult>();
            try
            {
                // The receiver is created before the command is sent. With CacheMode on, bytes
                // left unconsumed after Seek stay for the next ReadAsync, so a line split across
                // two reads is joined up. MaxCacheSize caps that buffer at 1,048,576 bytes.
                using (var receiver = _tcpClient.CreateReceiver())
                {
                    receiver.CacheMode = true;
                    receiver.MaxCacheSize = 1024 * 1024;

                    // If the send fails the method returns at once, but the finally block still
                    // runs StopContinuousReadAsync.
                    iotResult.Assignment(await SendAsync(BitHelper.GetASCIIByteArray("SIR")));

                    if (!iotResult.IsSucceed)
                    {
                        return iotResult;
                    }

                    // The token bounds the whole streaming loop, not each read. With a null
                    // argument and the default constructor value, the stream is cut off after
                    // 10000 ms in total.
                    using var cts = new CancellationTokenSource(recvTimeoutMilliseconds ?? TimeoutMilliseconds);
                    var ct = cts.Token;

                    iotResult.MsgList ??= new List<string>();
                    // The CR LF byte pair acts as the line separator when scanning raw bytes.
                    byte[] rn = Encoding.ASCII.GetBytes(CodeConstants.CRLF);
                    bool isSteady = false;

                    // A single ReadAsync can deliver no complete line, one line, or several, so
                    // the inner loop walks the block one line at a time.
                    while (!ct.IsCancellationRequested && !isSteady)
                    {
                        using (IReceiverResult receiverResult = await receiver.ReadAsync(ct))
                        {
                            var byteBlock = receiverResult.ByteBlock;

                            int index = 0; // 索引位置，用于跟踪已处理的数据位置
                            while (!ct.IsCancellationRequested && index < byteBlock.Span.Length)
                            {
                                // r is the offset of CR LF counted from index. For the block "S D
                                // 1.2 g\r\nS S 1.3 g\r\n", the first r is 9 and the dynamic line
                                // is skipped, leaving index at 11. The next r is again 9, and "S S
                                // 1.3 g" is steady, so the loop ends.
                                int r = byteBlock.Span.Slice(index).IndexOf(rn);

                                if (r < 0)
                                {
                                    // A trailing part-line with no CR LF yet is left unconsumed
                                    // and completed by a later read.
                                    break; // 如果没有\r\n，退出循环
                                }
                                byte[] byteSpan = byteBlock.Span.Slice(index, r).ToArray();
                                var respString = byteBlock.Span.Slice(index, r).ToString(Encoding.ASCII);
                                iotResult.MsgList.Add(respString);

                                // The line is parsed without its separator and without a command
                                // check. A line that fails to parse, such as one with status "I",
                                // is skipped rather than ending the read.
                                var weightResult = WeightResolver(respString, null);
                                if (weightResult.IsSucceed && weightResult.Value.IsSteady)
                                {
                                    iotResult.Value = weightResult.Value;
                                    // RequestData here holds the raw bytes of the steady reply
                                    // line, not the command that was sent.
                                    iotResult.RequestData = byteSpan;
                                    isSteady = true;
                                    break;
                                }
                                // Moves past the line body and the two separator bytes.
                                index += r + rn.Length; // 更新索引位置，跳过处理过的数据
                            }

                            byteBlock.Seek(index); // 移动到最新的未处理位置
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                iotResult.IsSucceed = false;
                iotResult.Exception = ex;
                // A cancelled token or a socket timeout is reported as a timeout and the
                // connection is closed with SafeClose. Any other exception leaves the connection
                // open and puts its message in Message.
                if (ex is OperationCanceledException || ex is SocketException socketEx && socketEx.SocketErrorCode == SocketError.TimedOut)
                {
                    iotResult.Message = "读取超时";
                    _tcpClient?.SafeClose();
                }
                else
                {
                    iotResult.Message = "读取失败，" + ex.Message;
                }
            }
            finally
            {
                // Runs on every exit path, including the early return and after SafeClose. It
                // sends "SI", and its own result is discarded.
                await StopContinuousReadAsync();
            }
            return iotResult.EndTime();
        }

        /// <summary>
        /// 根据重量指定命令信息读取称重仪表返回数据
        /// </summary>
        /// <param name="monitorWeight">命令数据</param>
        /// <param name="weightUnit">称重单位</param>
        /// <param name="recvTimeoutMilliseconds">接收超时时间</param>
        /// <returns></returns>
        public async Task<IoTResult<List<MTWeightingResult>>> ReadStableChangeWeightAsync(int monitorWeight,
            WeightUnit weightUnit = WeightUnit.Gram,
            int? recvTimeoutMilliseconds = null)
        {
            // Sends "SNR {monitorWeight} {unit}" and gathers steady readings until two have been
            // collected or the timeout fires. For example 5 with Gram gives "SNR 5 g", and any
            // other unit value gives "kg".
            IoTResult<List<MTWeightingResult>> result = new IoTResult<List<MTWeightingResult>>();

            try
            {
                string unit = weightUnit == WeightUnit.Gram ? "g" : "kg";
                string cmd = $"SNR {monitorWeight} {unit}";

                // Here the token is created before the receiver, and like the other streaming read
                // it bounds the whole operation.
                using var cts = new CancellationTokenSource(recvTimeoutMilliseconds ?? TimeoutMilliseconds);
                var ct = cts.Token;
                using (var receiver = _tcpClient.CreateReceiver())
                {
                    receiver.CacheMode = true;
                    receiver.MaxCacheSize = 1024 * 1024;

                    result.Assignment(await SendAsync(BitHelper.GetASCIIByteArray(cmd)));

                    if (!result.IsSucceed)
                    {
                        return result;
                    }


                    byte[] rn = Encoding.UTF8.GetBytes("\r\n");
                    result.Value ??= new List<MTWeightingResult>();

                    // Reading stops as soon as two steady readings are held. Dynamic lines and
                    // lines that fail to parse do not count toward the two.
                    while (!ct.IsCancellationRequested && result.Value.Count < 2)
                    {

                        using (IReceiverResult receiverResult = await receiver.ReadAsync(ct))
                        {
                            var byteBlock = receiverResult.ByteBlock;

                            int index = 0; // 索引位置，用于跟踪已处理的数据位置
                            // The inner loop checks only the count, so a block that has already
                            // arrived is processed in full even after the token fires.
                            while (index < byteBlock.Length && result.Value.Count < 2)
                            {
                                #region 处理\r\r\n字符带来的问题

                                int r = byteBlock.Span.Slice(index).IndexOf(rn);

                                if (r < 0)
                                {
                                    break; // 如果没有\r\n，退出循环
                                }
                                byte[] byteSpan = byteBlock.Span.Slice(index, r).ToArray();
                                var respString = byteBlock.Span.Slice(index, r).ToString(Encoding.UTF8);
                                if (IsEndingWithCRLF(byteBlock.Span.Slice(index, r + rn.Length).ToString(Encoding.UTF8)))
                                {
                                    // WeightResolver trims trailing CR and LF, so a line ending
                                    // "\r\r\n" leaves a stray CR in respString that is removed
                                    // before the tokens are parsed.
                                    var weightResult = WeightResolver(respString, null);
                                    if (weightResult.IsSucceed && weightResult.Value.IsSteady)
                                    {
                                        result.Value.Add(weightResult.Value);


                                        // RequestData grows by the raw bytes of each steady line,
                                        // joined with no separator; two 9-byte lines give 18
                                        // bytes.
                                        List<byte> requestData = result.RequestData?.ToList() ?? new List<byte>();
                                        requestData.AddRange(byteSpan); // 更新待解析数据
                                        result.RequestData = requestData.ToArray();

                                    }
                                }
                                #endregion
                                index += r + rn.Length; // 更新索引位置，跳过处理过的数据
                            }

                            byteBlock.Seek(index); // 移动到最新的未处理位置
                        }
                    }
                }

            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                // Timeouts close the connection and set only the message. The general catch below
                // keeps the exception and leaves the connection open.
                result.IsSucceed = false;
                result.Message = "读取超时";
                _tcpClient?.SafeClose();
            }
            catch (Exception ex)
            {
                result.IsSucceed = false;
                result.Message = "读取失败，" + ex.Message;
                result.Exception = ex;
            }
            finally
            {
                // As in the other streaming read, "SI" is sent on every exit, and its outcome does
                // not affect the returned result.
                await StopContinuousReadAsync();

            }

            return result.EndTime();
        }

        /// <summary>
        /// 发送需要停止动态重量的命令
        /// </summary>
        /// <returns></returns>
        public async Task<IoTResult> StopContinuousReadAsync()
        {
            // Uses the default timeout. Conversion to the untyped IoTResult drops the parsed
            // weight.
            IoTResult<MTWeightingResult> result = await GetImmedWeightAsync();
            return new IoTResult(result);
        }

        /// <summary>
        /// 稳住皮重
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> StableTareWeight(int? recvTimeoutMilliseconds = null)
        {
            // Replies to the tare commands are parsed the same way as weight replies, so their
            // status token decides success.
            string code = "T";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            if (result.IsSucceed)
                return WeightResolver(result, null);
            return new IoTResult<MTWeightingResult>(result);
        }

        /// <summary>
        /// 瞬时皮重
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> ImmedTareWeight(int? recvTimeoutMilliseconds = null)
        {
            string code = "TI";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            if (result.IsSucceed)
                return WeightResolver(result, null);
            return new IoTResult<MTWeightingResult>(result);
        }

        /// <summary>
        /// 持续皮重
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> TareWeight(int? recvTimeoutMilliseconds = null)
        {
            string code = "TA";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            if (result.IsSucceed)
                return WeightResolver(result, null);
            return new IoTResult<MTWeightingResult>(result);
        }

        /// <summary>
        /// 取消皮重
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult> CancelTareWeight(int? recvTimeoutMilliseconds = null)
        {
            // Only the transport status and the CR LF check matter here; the reply text is never
            // parsed.
            string code = "TAC";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            return new IoTResult(result);
        }

        /// <summary>
        /// 置零
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> ZeroOut(int? recvTimeoutMilliseconds = null)
        {
            // "Z" and "ZI" replies go through WeightResolver, so a reply with fewer than four
            // tokens succeeds with a null weight and unit.
            string code = "Z";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            if (result.IsSucceed)
                return WeightResolver(result, null);
            return new IoTResult<MTWeightingResult>(result);
        }

        /// <summary>
        /// 瞬时置零
        /// </summary>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<MTWeightingResult>> ImmedZeroOut(int? recvTimeoutMilliseconds = null)
        {
            string code = "ZI";
            IoTResult<byte[]> result = await SendAndRecvAsync(BitHelper.GetASCIIByteArray(code), recvTimeoutMilliseconds);
            if (result.IsSucceed)
                return WeightResolver(result, null);
            return new IoTResult<MTWeightingResult>(result);
        }

        private IoTResult<MTWeightingResult> WeightResolver(IoTResult<byte[]> ioTResult, string? cmdCheck = null)
        {
            // Decodes the reply as ASCII and passes it to the string overload together with
            // cmdCheck.
            string response = Encoding.ASCII.GetString(ioTResult.Value);

            return WeightResolver(response, cmdCheck);
        }

        private IoTResult<MTWeightingResult> WeightResolver(string response, string? cmdCheck = null, IoTResult<MTWeightingResult>? ioTResult = null)
        {
            // Callers may supply a result to fill, but every call in this class leaves it out, so
            // a new one is created.
            ioTResult ??= new IoTResult<MTWeightingResult>();

            try
            {
                // Trailing CR and LF are removed first. If the text holds several lines, only the
                // first non-empty one is used, so "S S 1 g\r\nS S 2 g" resolves to the first
                // reading.
                response = response.TrimEnd(CodeConstants.CR, CodeConstants.LF);

                string? respStr = response.Split(CodeConstants.CRLF, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (string.IsNullOrEmpty(respStr)) throw new ArgumentOutOfRangeException("返回数据解析失败: " + response);

                // Runs of spaces collapse because empty entries are dropped, so "S S    3.576 g"
                // gives the four tokens S, S, 3.576 and g.
                var respArray = respStr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (respArray.Length < 2) throw new ArgumentOutOfRangeException("返回数据解析失败: " + respStr);
                //正常是SI S 3.576 g,当发生动态、超载等特殊情况时是无法返回重量信息的,上行通道和下行通道的命令符必须要相符
                if (!string.IsNullOrEmpty(cmdCheck) && cmdCheck != respArray[0]) throw new ArgumentException("返回数据命令符不符合: " + respStr);

                // The second token decides stability. "S" means steady, while "D" and "A" mean not
                // steady. "+", "-", "I" and unknown tokens throw, and the catch below turns that
                // into a failed result.
                var isSteady = respArray[1] switch
                {
                    "S" => true,
                    "D" => false,
                    "A" => false,
                    "+" => throw new Exception("处理欠载"),
                    "-" => throw new Exception("处理超载"),
                    "I" => throw new Exception("失败"),
                    _ => throw new ArgumentException("返回数据稳态/动态值无法识别: " + respStr),
                };

                double? weight = null;
                WeightUnit? unit = null;
                // Weight and unit are read only when there are at least four tokens. Otherwise
                // they stay null and the result still succeeds.
                if (respArray.Length >= 4)
                {
                    // Parsing with the invariant culture reads "3.576" as 3.576 whatever the
                    // system locale, and NumberStyles.Float accepts a sign such as "-0.12".
                    if (!double.TryParse(respArray[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double tmp)) throw new ArgumentException("无法解析重量: " + respArray[2]);
                    weight = tmp;

                    // The unit is matched case-insensitively, so "g" becomes Gram and "kg" or "Kg"
                    // becomes Kilogram. Any other unit, such as "mg", fails the parse.
                    unit = respArray[3].ToUpper() switch
                    {
                        "G" => WeightUnit.Gram,
                        "KG" => WeightUnit.Kilogram,
                        _ => throw new ArgumentException("返回数据重量单位无法识别: " + respStr),
                    };
                }

                ioTResult.Value = new MTWeightingResult(isSteady, weight, unit);
            }
            catch (Exception ex)
            {
                // Every parse error becomes IsSucceed false with the exception and its message
                // stored, so WeightResolver does not throw to its callers.
                ioTResult.IsSucceed = false;
                ioTResult.Exception = ex;
                ioTResult.Message = ex.Message;
            }
            return ioTResult;
        }

        /// <summary>
        /// The data goes through an ASCII decode and re-encode, so bytes above 0x7F come back as
        /// '?' in the command that is sent.
        /// </summary>
        private static byte[] AddCRLF(byte[] data)
        {
            string response = Encoding.ASCII.GetString(data);
            if (!response.EndsWith("\r\n")) response += "\r\n";
            return Encoding.ASCII.GetBytes(response);
        }

        /// <summary>
        /// Decodes the bytes as ASCII and applies the same CR LF suffix test as the string
        /// overload.
        /// </summary>
        private bool IsEndingWithCRLF(byte[] data)
        {
            string response = Encoding.ASCII.GetString(data);

            return IsEndingWithCRLF(response);
        }
        private bool IsEndingWithCRLF(string command)
        {
            return command.EndsWith("\r\n");
        }
    }
}
