/*
 * Code-behind for the 5ml console view: it binds to Console5mlVM taken from a new ViewModelLocator
 * and, once initialized, places a Device5mlView inside panelDeviceView, giving the 5ml console its
 * device panel.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using MahApps.Metro.IconPacks;
using ObriRix.Contract;
using LightInject;
using ObriRix.Entities;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;
using Telerik.Windows.Controls;
using Console = System.Console;
using Label = Telerik.Windows.Controls.Label;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// Console5mlView.xaml 的交互逻辑
    /// </summary>
    public partial class Console5mlView
    {
        public Console5mlView()
        {
            InitializeComponent();
            DataContext = new ViewModelLocator().Console5mlVM;
        }

        /// <summary>
        /// Every Console5mlView gets its own new Device5mlView instance, created when the
        /// Initialized event fires.
        /// </summary>
        private void Console5mlView_OnInitialized(object sender, EventArgs e)
        {
            panelDeviceView.Child = new Device5mlView();
        }
    }
}
