using System.Reflection;
using LightInject;
using ObriRix.PipetteTool.HamiltonConsole;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;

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
