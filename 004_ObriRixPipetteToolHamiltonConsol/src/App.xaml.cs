/*
 * Starts the WPF application by opening the 5 ml console window at startup. The window builds its
 * own core service. ShowMainWindow only constructs a 1 ml main window and leaves showing it to the
 * caller. The list-taking constructor just stores the pipette services.
 */
using System.Collections.Generic;
using System.Windows;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;

namespace ObriRix.PipetteTool.HamiltonConsole;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    ///     获取CoreService实例
    /// </summary>
    public ObriRix.Contract.ICoreService CoreService => MainService.Instance?.CoreService;
    private IList<PipetteService> _pipetteServiceList;
    public App(IList<PipetteService> pipetteServiceList)
    {
        _pipetteServiceList = pipetteServiceList;
    }
    public App()
    {
    }
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // No core service is passed, so the window runs standalone and may close and dispose
        // services.
        var mainWindow = new Main5mlWindow(type: DeviceType.Type5ML);
        mainWindow.Show();
    }

    public MainWindow ShowMainWindow()
    {
        return new MainWindow(type: DeviceType.Type1ML);
    }
}
