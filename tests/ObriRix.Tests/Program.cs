using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using LightInject;
using ObriRix.Entities;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;
using ObriRix.WpfInfrastructure.Abstractions;

// The tests share the adapter stand-in and one MainService: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriRix.Tests;

/// <summary>
/// The program's MainService as a window without a host joins it: a CoreService and the logger.
/// </summary>
internal static class Program
{
    private static readonly Lazy<MainService> Shared = new(() =>
    {
        var coreService = new CoreService();
        // LightInject looks for composition roots in the assembly of a service it doesn't hold;
        // the program has none, and its WPF types can't load on Linux.
        ((ServiceContainer)coreService.ServiceContainer).AssemblyScanner = new NoCompositionRoots();
        MainService.Instance = new MainService { CoreService = coreService };
        MainService.Instance.InitLogger();
        return MainService.Instance;
    });

    internal static MainService Start(DeviceType type)
    {
        Shared.Value.DeviceType = type;
        return Shared.Value;
    }

    /// <summary>
    /// Loads the 1 ml pipettes once, as the device view shows them: DeviceViewModel loads while
    /// the main service has none.
    /// </summary>
    internal static IList<PipetteService> Load1ml()
    {
        var mainService = Start(DeviceType.Type1ML);
        if (mainService.PipetteServiceList.Count == 0)
            WaitLoaded(new ViewModelLocator().DeviceVM);
        return mainService.PipetteServiceList;
    }

    internal static IList<Pipette5mlService> Load5ml()
    {
        var mainService = Start(DeviceType.Type5ML);
        if (mainService.Pipette5mlServiceList.Count == 0)
            WaitLoaded(new ViewModelLocator().Device5MlVM);
        return mainService.Pipette5mlServiceList;
    }

    /// <summary>
    /// The texts the program logs while the action runs, as the log panel receives them.
    /// </summary>
    internal static async Task<string> Logged(Func<Task> action)
    {
        var lines = new List<string>();
        var loggerService = Shared.Value.CoreService.GetServiceInstance<LoggerService>();
        EventHandler<LogEntity> handler = (_, entity) => { lock (lines) lines.Add(entity.Context); };
        loggerService.BroadcastEvent += handler;
        try
        {
            await action();
        }
        finally
        {
            loggerService.BroadcastEvent -= handler;
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The desktop alerts the program sends while the action runs.
    /// </summary>
    internal static async Task<IList<DesktopAlertMessage>> Alerts(Func<Task> action)
    {
        var alerts = new List<DesktopAlertMessage>();
        var recipient = new object();
        WeakReferenceMessenger.Default.Register<DesktopAlertMessage>(recipient, (_, message) => alerts.Add(message));
        try
        {
            await action();
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
        }
        return alerts;
    }

    private static void WaitLoaded(ViewModelBaseEx deviceViewModel)
    {
        var deadline = DateTime.Now.AddMinutes(1);
        while (deviceViewModel.CallCounter > 0 && DateTime.Now < deadline)
            Thread.Sleep(50);
    }

    private sealed class NoCompositionRoots : IAssemblyScanner
    {
        public void Scan(Assembly assembly, IServiceRegistry serviceRegistry, Func<ILifetime> lifetime,
            Func<Type, Type, bool> shouldRegister, Func<Type, Type, string> serviceNameProvider)
        {
        }

        public void Scan(Assembly assembly, IServiceRegistry serviceRegistry)
        {
        }
    }
}
