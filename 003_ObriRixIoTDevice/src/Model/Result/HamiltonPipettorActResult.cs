/*
 * Reads a pipettor's reply text, which holds letters for the command, then "id" with four word
 * characters, then "er" with two characters. The constructor fills Command, Id, IsSuccess and
 * Message from that pattern. The static ResultResolver takes out the text that follows a given
 * key.
 */
using ObriRix.IoTDevice.Model.CAN.HamiltonHelpers;
using System;
using System.Text.RegularExpressions;

namespace ObriRix.IoTDevice.Model.Result
{
    public class HamiltonPipettorActResult
    {
        /// <summary>
        /// 解析设备执行命令后的返回消息
        /// </summary>
        /// <param name="data"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public HamiltonPipettorActResult(string data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var match = _parser.Match(data);
            // The regex is not anchored, so the first matching stretch anywhere in data is used.
            // If nothing matches, Command and Id stay null.
            if (!match.Success)
            {
                IsSuccess = false;
                Message = $"输入字符串“{data}”格式不正确，无法解析。";
            }
            else
            {
                Command = match.Groups[1].Value;
                Id = match.Groups[2].Value;
                string er = match.Groups[3].Success ? match.Groups[3].Value : "00";
                // Success requires the error code "00". For example, "MAid0001er00" gives Command
                // "MA", Id "0001" and IsSuccess true.
                IsSuccess = er == "00";
                HamiltonPipettorHelper.ErrorInfoTable.TryGetValue(er, out var info);
                // A code that is missing from ErrorInfoTable leaves info null, so Message becomes
                // "未定义".
                Message = info ?? "未定义";
            }
        }

        private static readonly Regex _parser = new Regex(@"([A-Za-z]+)id(\w{4})er(\w{2})", RegexOptions.Compiled);


        public bool IsSuccess { get; set; }
        public string Id { get; set; }
        public string Command { get; set; }
        public string Message { get; set; }


        /// <summary>
        /// 吸头状态(无吸头时会传回000000，安装吸头时会传回FFFFFF)
        /// </summary>
        public static string ResultResolver(string data, string key, int len)
        {
            Regex reg;
            // The key is escaped, so its characters match literally. A negative len takes
            // everything after the key up to the end of the line. Otherwise exactly len characters
            // are taken, so ResultResolver("abkeyXYZ12", "key", 3) gives "XYZ". If fewer than len
            // characters follow the key, the result is the empty string.
            if (len < 0)
            {
                reg = new Regex($"(?<={Regex.Escape(key)}).*");
            }
            else
            {
                reg = new Regex($"(?<={Regex.Escape(key)}).{{{len}}}");
            }
            var match = reg.Match(data);

            return match.Success ? match.Value : string.Empty;
        }
    }

}
