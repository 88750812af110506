/*
 * Code-behind for the 1ml console view: it binds to ConsoleVM from a new ViewModelLocator and,
 * once initialized, places a new DeviceView inside panelDeviceView.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// ConsoleView.xaml 的交互逻辑
    /// </summary>
    public partial class ConsoleView
    {
        public ConsoleView()
        {
            InitializeComponent();
            DataContext = new ViewModelLocator().ConsoleVM;
        }

        private void ConsoleView_OnInitialized(object sender, EventArgs e)
        {
            panelDeviceView.Child = new DeviceView();
        }
    }
}
