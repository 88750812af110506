/*
 * A request to show a view by name, with optional data and a choice of how the view opens.
 */
namespace ObriRix.Entities
{
    /// <summary>
    /// 显示视图的消息
    /// </summary>
    public class ShowViewMessage
    {
        public ShowViewMessage(string viewName)
        {
            ViewName = viewName;
        }

        /// <summary>
        /// Only ViewName is fixed at construction; Data and ViewType can be set later.
        /// </summary>
        public string ViewName { get; }

        public object Data { get; set; }

        public ViewType ViewType { get; set; }
    }

    /// <summary>
    /// 视图的打开方式；默认 View 在主窗口内显示
    /// </summary>
    public enum ViewType
    {
        View,
        Dialog,
        ChildWindow,
    }
}
