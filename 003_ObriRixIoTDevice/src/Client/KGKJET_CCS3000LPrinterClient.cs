/*
 * Sends text commands to a KGKJET printer over TCP and reads back a typed result. Every command
 * builds a colon-separated text, and most start with a three-letter code, the command version and,
 * for some, the coding gun number. RequestPacker wraps that text in STX/ETX and encodes it as
 * Shift-JIS, then SendAndRecvAsync sends it. ResponseResolver decodes the reply, sets success from
 * the presence of ACK, and puts the text between STX and ETX into Message.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Model.Paramter;

namespace ObriRix.IoTDevice.Client
{
    /// <summary>
    /// 东京KGKJET CCS3000L打印机通讯客户端
    /// 文档路径：ObriRix_Server/IoTDevice/Files/Printer-KGKJET/东京理化CCP800C+打印机服务器_使用说明书_第五版.docx
    /// </summary>
    public class KGKJET_CCS3000LPrinterClient : IoTDeviceTcpClient
    {
        /// <summary>
        /// Both RequestPacker and ResponseResolver look up this encoding name, so requests and
        /// replies share one code page.
        /// </summary>
        private readonly string _encodingFormat = "Shift-JIS";
        /// <summary>
        /// Filled into the second field of every built command, for example "SMN:0:…".
        /// </summary>
        private readonly int _cmdVer = 0;
        /// <summary>
        /// Filled into the third field of the SMN, SRP, SRC and GRC commands.
        /// </summary>
        private readonly int _codingGunNo = 1;

        private readonly char _separator = ':';

        /// <summary>
        /// The provider registration must take effect before any command is sent, because
        /// GetEncoding("Shift-JIS") in the packer and resolver depends on it.
        /// </summary>
        public KGKJET_CCS3000LPrinterClient(string ip, int port, int timeoutMilliseconds = 10000)
            : base(ip, port, timeoutMilliseconds)
        {
            // Register the CodePages provider to enable encodings like Shift-JIS
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// 设置文字模块
        /// </summary>
        /// <param name="content"></param>
        /// <param name="moduleId"></param>
        /// <param name="printParams"></param>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<IoTResult<byte[]>> SetTextModule(string? content = null, string moduleId = "D", KGKJETPrintParams? printParams = null, int? recvTimeoutMilliseconds = null)
        {
            // Rejects the call with a plain Exception before anything is sent.
            if (printParams == null && content == null)
                throw new Exception("内容和配置不能都为NULL，这样命令没有意义");

            var cmd = "STM";
            var builder = new StringBuilder();
            // With content "AB" and no printParams, the finished text is "STM:0:D::3AB:", because
            // the parameter field between the separators stays empty.
            builder.Append($"{cmd}{_separator}");
            builder.Append($"{_cmdVer}{_separator}");
            builder.Append($"{moduleId}{_separator}");
            if (printParams != null)
            {
                // Dots and the first BaselineOffset are each appended as the single character
                // whose code is the value, not as digits.
                builder.Append($"{(char)printParams.Dots}");
                builder.Append($"{(char)printParams.BaselineOffset}");
                // D2 pads to two digits, so an offset of 5 becomes "05". LetterSpacing below is
                // padded the same way.
                builder.Append($"{printParams.BaselineOffset:D2}");
                builder.Append($"{printParams.ScaleAngle}");
                builder.Append($"{printParams.LetterSpacing:D2}");
                // The three flags each add one "1" or "0" character, in this fixed order.
                builder.Append($"{(printParams.EndLetterSpacing ? 1 : 0)}");
                builder.Append($"{(printParams.SpacingScaleFactor ? 1 : 0)}");
                builder.Append($"{(printParams.InvertColors ? 1 : 0)}");
            }
            builder.Append($"{_separator}");
            if (content != null)
                builder.Append($"{3}{content}");
            builder.Append($"{_separator}");

            var data = RequestPacker(builder.ToString());

            var result = await SendAndRecvAsync(data, recvTimeoutMilliseconds);

            // A transport failure is returned without decoding, so ResponseResolver only ever sees
            // a received reply.
            if (!result.IsSucceed)
                return result;

            return ResponseResolver(result);
        }

        public async Task<IoTResult<byte[]>> SetQRCode(string? qrCode = null, int? recvTimeoutMilliseconds = null)
        {
            // Every field here is fixed except qrCode, which goes after the literal "1" and is
            // closed by ':'. A null qrCode concatenates as an empty string.
            var context = $"S2M:2:1:::0::1::1" + qrCode + ":";

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var data = RequestPacker(context);
            var result = await SendAndRecvAsync(data, recvTimeoutMilliseconds);

            if (!result.IsSucceed)
                return result;

            return ResponseResolver(result);
        }

        /// <summary>
        /// 设置输出消息编号
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<byte[]>> SetMessageNumber(int moduleId, int? recvTimeoutMilliseconds = null)
        {
            var cmd = "SMN";
            var builder = new StringBuilder();
            builder.Append($"{cmd}{_separator}");
            builder.Append($"{_cmdVer}{_separator}");
            builder.Append($"{_codingGunNo}{_separator}");
            // A moduleId of 3 produces "SMN:0:1:3:".
            builder.Append($"{moduleId}{_separator}");

            var data = RequestPacker(builder.ToString());
            var result = await SendAndRecvAsync(data, recvTimeoutMilliseconds);

            if (!result.IsSucceed)
                return result;

            return ResponseResolver(result);
        }

        /// <summary>
        /// 设置生产开始
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult> SetRunningPrint(int moduleId, int? recvTimeoutMilliseconds = null)
        {
            var cmd = "SRP";
            var builder = new StringBuilder();
            builder.Append($"{cmd}{_separator}");
            builder.Append($"{_cmdVer}{_separator}");
            builder.Append($"{_codingGunNo}{_separator}");

            var data = RequestPacker(builder.ToString());
            var result = await SendAndRecvAsync(data, recvTimeoutMilliseconds);

            // WithOutVal drops the byte payload and keeps only the outcome for callers of this
            // non-generic result.
            if (!result.IsSucceed)
                return result.WithOutVal();

            return ResponseResolver(result).WithOutVal();
        }

        /// <summary>
        /// 激活打印机
        /// </summary>
        /// <param name="isRun"></param>
        /// <param name="recvTimeoutMilliseconds"></param>
        /// <returns></returns>
        public async Task<IoTResult<byte[]>> SetRunningControl(bool isRun, int? recvTimeoutMilliseconds = null)
        {
            var cmd = "SRC";
            var builder = new StringBuilder();
            builder.Append($"{cmd}{_separator}");
            builder.Append($"{_cmdVer}{_separator}");
            builder.Append($"{_codingGunNo}{_separator}");
            // A true isRun produces "SRC:0:1:1:".
            builder.Append($"{(isRun ? 1 : 0)}{_separator}");

            var data = RequestPacker(builder.ToString());
            var result = await SendAndRecvAsync(data, recvTimeoutMilliseconds);

            if (!result.IsSucceed)
                return result;

            return ResponseResolver(result);
        }

        public async Task<IoTResult<bool>> GetRunningControl(int? recvTimeoutMilliseconds = null)
        {
            var cmd = "GRC";
            var builder = new StringBuilder();
            builder.Append($"{cmd}{_separator}");
            builder.Append($"{_cmdVer}{_separator}");
            builder.Append($"{_codingGunNo}{_separator}");

            var data = RequestPacker(builder.ToString());
            var response = await SendAndRecvAsync(data, recvTimeoutMilliseconds);

            if (!response.IsSucceed)
                return new IoTResult<bool>(response);

            // The return value is discarded, and the checks below read IsSucceed and Message from
            // response as the resolver set them on that same object.
            ResponseResolver(response);
            if (!response.IsSucceed || response.Message == null)
            {
                response.IsSucceed = false;
                return new IoTResult<bool>(response);
            }

            // The reply body's third colon-separated field decides the result, so a body "A:B:1:"
            // gives true. A body with fewer than three fields throws IndexOutOfRangeException.
            var isRun = response.Message!.Split(_separator)[2] == "1";

            return new IoTResult<bool>(response, isRun);
        }

        private byte[] RequestPacker(string content)
        {
            // Each command passes through here, so the STX/ETX framing and the Shift-JIS encoding
            // are applied in this one place.
            return Encoding.GetEncoding(_encodingFormat).GetBytes($"{CodeConstants.STX}{content}{CodeConstants.ETX}");
        }

        private IoTResult<byte[]> ResponseResolver(IoTResult<byte[]> result)
        {
            // Assumes Value is set, which holds because every caller runs this only after a
            // successful send and receive.
            var ori = Encoding.GetEncoding(_encodingFormat).GetString(result.Value!);

            // Success depends only on ACK appearing anywhere in the decoded reply, whatever the
            // framing.
            result.IsSucceed = ori.Contains(CodeConstants.ACK, StringComparison.Ordinal);

            var start = ori.IndexOf(CodeConstants.STX, StringComparison.Ordinal);
            var end = ori.IndexOf(CodeConstants.ETX, StringComparison.Ordinal);

            // Message is replaced only when an ETX follows an STX with at least one character
            // between them. For example, STX at index 0 and ETX at index 3 give Substring(1, 2).
            // Otherwise Message keeps its previous value.
            if (start >= 0 && end > start + 1)
            {
                result.Message = ori.Substring(start + 1, end - start - 1);
            }

            return result;
        }
    }
}
