using System.Windows.Controls;

namespace ObriRix.WpfComponents.MegaControls
{
    /// <summary>
    /// 数据表格
    /// </summary>
    public class MegaGrid : DataGrid
    {
    }
}
