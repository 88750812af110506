/*
 * Binds the list box to the error entries of the PipetteDictionary from the HamiltonDevices
 * namespace, which this using directive selects.
 */
using System;
using System.Windows.Controls;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// ErrorListView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ErrorListView : UserControl
    {
        public ErrorListView()
        {
            InitializeComponent();
        }

        private void ErrorListView_OnInitialized(object sender, EventArgs e)
        {
            PipetteDictionary dictionary = new PipetteDictionary();
            // Runs once per instance from the Initialized event wired in the XAML, so the list is
            // loaded again for each new view.
            lbItems.ItemsSource = dictionary.LoadErrorInfoDictionary();
        }

    }
}
