/*
 * Holds one log record: sender, creation time set to local now, level, event number and message
 * text.
 */
namespace ObriRix.Logger
{
    /// <summary>
    /// 日志条目
    /// </summary>
    public class LogEntity
    {
        /// <summary>
        /// 记录日志的类(源文件名)
        /// </summary>
        public string Sender { get; set; }

        public DateTime Crtime { get; set; } = DateTime.Now;

        public LogLevel Level { get; set; }

        public int EventId { get; set; }

        public string Context { get; set; }
    }
}
