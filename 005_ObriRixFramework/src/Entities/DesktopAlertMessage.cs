/*
 * A desktop alert: content, an optional header and a level ranging from Information to Error.
 */
namespace ObriRix.Entities
{
    /// <summary>
    /// 桌面提示消息
    /// </summary>
    public class DesktopAlertMessage
    {
        public DesktopAlertMessage()
        {
        }

        /// <summary>
        /// Header defaults to null, so an alert can be built from content and level alone.
        /// </summary>
        public DesktopAlertMessage(string content, AlertMessageLevel level, string header = null)
        {
            Content = content;
            Level = level;
            Header = header;
        }

        public string Header { get; set; }

        public string Content { get; set; }

        public AlertMessageLevel Level { get; set; }
    }

    public enum AlertMessageLevel
    {
        Information,
        Success,
        Notice,
        Warning,
        Error,
    }
}
