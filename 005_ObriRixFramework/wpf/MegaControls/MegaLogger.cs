/*
 * Read-only scrolling text box that appends one line per log entry, with time of day only, and
 * keeps the newest line in view. Show touches the control, so it must run on the UI thread.
 */
using System.Windows.Controls;
using ObriRix.Logger;

namespace ObriRix.WpfComponents.MegaControls
{
    /// <summary>
    /// 日志面板：每条日志一行 "[时间][级别]: 内容"
    /// </summary>
    public class MegaLogger : TextBox
    {
        public MegaLogger()
        {
            IsReadOnly = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public LoggerService LoggerService { get; set; }

        public void Show(LogEntity logEntity)
        {
            AppendText($"[{logEntity.Crtime:HH:mm:ss.fff}][{logEntity.Level}]: {logEntity.Context}{Environment.NewLine}");
            ScrollToEnd();
        }
    }
}
