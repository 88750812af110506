/*
 * Binds the list box to the error entries of the PipetteDictionary from the Hamilton5mlDevices
 * namespace; only this using directive makes it list different codes from ErrorListView.
 */
using System;
using System.Windows.Controls;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// ErrorList5mlView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ErrorList5mlView : UserControl
    {
        public ErrorList5mlView()
        {
            InitializeComponent();
        }

        private void ErrorListView_OnInitialized(object sender, EventArgs e)
        {
            PipetteDictionary dictionary = new PipetteDictionary();
            // Each view builds a new dictionary and shows whatever LoadErrorInfoDictionary
            // returns; views share nothing.
            lbItems.ItemsSource = dictionary.LoadErrorInfoDictionary();
        }
    }
}
