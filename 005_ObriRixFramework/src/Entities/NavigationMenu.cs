/*
 * A navigation menu entry: code, description, header, sort order, icon name and the name of the
 * view it opens.
 */
namespace ObriRix.Entities
{
    /// <summary>
    /// 导航菜单项
    /// </summary>
    public class NavigationMenu
    {
        public string Code { get; set; }
        public string Descr { get; set; }
        public string Header { get; set; }
        public int DisplaySort { get; set; }
        public string IconKind { get; set; }
        public string ViewName { get; set; }
    }
}
