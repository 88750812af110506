/*
 * Code-behind for the 5ml device panel, which loads its XAML and binds to Device5MlVM taken from a
 * new ViewModelLocator.
 */
using System.Windows;
using System.Windows.Controls;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;
using Telerik.Windows.Controls;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// Device5mlView.xaml 的交互逻辑
    /// </summary>
    public partial class Device5mlView
    {
        public Device5mlView()
        {
            InitializeComponent();
            DataContext = new ViewModelLocator().Device5MlVM;
       }
    }
}
