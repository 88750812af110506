/*
 * Code-behind that only loads the XAML; the main window sets DataContext from the message data
 * when opening it.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// DescSuckFluidWiondow.xaml 的交互逻辑
    /// </summary>
    public partial class DescSuckFluidWiondow
    {
        public DescSuckFluidWiondow()
        {
            InitializeComponent();
        }
    }
}
