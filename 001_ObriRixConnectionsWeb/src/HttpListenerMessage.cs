/*
 * Wraps one HttpListener request and its response as a message. The constructor adds plain-text
 * and CORS headers, then sets Data to the URL for GET or the whole body for POST. Reply and
 * ReplyAsync encode a string with StringEncoder and write it out, and GetMessageString decodes a
 * POST body.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ObriRix.Connections.Web
{
    public class HttpListenerMessage : Response<HttpListenerRequestEventArgs, object>
    {
        public HttpListenerRequest Request { get; }
        public HttpListenerResponse Response { get; }

        public string HttpMethod { get; }

        public HttpListenerMessage(byte[] data, HttpListenerRequestEventArgs sender, Encoding? stringEncoder = null) : base(sender, data)
        {
            Request = sender.Request;
            Response = sender.Response;
            HttpMethod = Request.HttpMethod;

            StringEncoder = stringEncoder;
            // Headers go on the response here, before Reply writes to its output stream.
            Response.Headers.Add("Content-type", "text/plain");

            Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Response.Headers.Add("Access-Control-Allow-Credentials", "true");

            // A GET request carries its input in the URL, so Data holds the Uri itself rather than
            // bytes.
            if (Request.HttpMethod == System.Net.Http.HttpMethod.Get.Method)
            {
                Data = Request.Url;
            }
            else if (Request.HttpMethod == System.Net.Http.HttpMethod.Post.Method && Request.InputStream != null)
            {
                Data = ReadAllBytes(Request.InputStream);
            }
        }

        /// <summary>
        /// Copies byte by byte until ReadByte returns -1. It then rewinds the buffer and copies it
        /// into an array of exactly its length, so an empty body yields an empty array.
        /// </summary>
        private byte[] ReadAllBytes(Stream sourceStream)
        {
            MemoryStream buffer = new MemoryStream();
            int b;

            while (true)
            {
                b = sourceStream.ReadByte();
                if (b == -1)
                {
                    break;
                }
                buffer.WriteByte((byte)b);
            }
            buffer.Position = 0;
            var result = new byte[buffer.Length];
            buffer.Read(result, 0, result.Length);
            return result;
        }

        public void Reply(string data)
        {
            // Writes to the output stream without closing it, so the response is not ended here.
            Stream stream = Response.OutputStream;
            byte[] returnByteArr = StringEncoder.GetBytes(data);

            stream.Write(returnByteArr, 0, returnByteArr.Length);
        }

        public async Task ReplyAsync(string data)
        {
            Stream stream = Response.OutputStream;
            byte[] returnByteArr = StringEncoder.GetBytes(data);

            await stream.WriteAsync(returnByteArr, 0, returnByteArr.Length);
        }

        public string? GetMessageString(Encoding? encoder = null)
        {
            if (encoder == null)
                encoder = StringEncoder;
            // Only POST data stored as a byte array is decoded; a GET, whose Data is a Uri,
            // returns null.
            if (Request.HttpMethod == System.Net.Http.HttpMethod.Post.Method && Data is byte[] byteData)
            {
                return encoder.GetString(byteData);
            }
            return null;
        }
    }
}
