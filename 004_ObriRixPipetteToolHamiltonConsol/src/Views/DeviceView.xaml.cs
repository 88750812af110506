/*
 * WPF user control code-behind that builds its XAML content and binds it to the device view model
 * taken from a view model locator.
 */
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;
using System.Windows.Controls;

namespace ObriRix.PipetteTool.HamiltonConsole.Views
{
    /// <summary>
    /// Interaction logic for DeviceView.xaml
    /// </summary>
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            InitializeComponent();

            // Bindings declared in the XAML resolve against DeviceVM, which is fetched through a
            // new locator instance each time a view is constructed.
            this.DataContext = new ViewModelLocator().DeviceVM;
        }
    }
}
