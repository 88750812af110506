/*
 * Gives XAML bindings one shared instance of each view model. Every property calls
 * GetViewModelInstance, which looks the type up in the core service's container. On a miss it
 * constructs the view model, initializes it and registers it, so later reads return the same
 * object.
 */
using CommunityToolkit.Mvvm.Input;
using ObriRix.Contract;
using ObriRix.Logger;
using ObriRix.WpfInfrastructure;
using ObriRix.WpfInfrastructure.Abstractions;

namespace ObriRix.PipetteTool.HamiltonConsole.ViewModels
{
    public class ViewModelLocator
    {
        /// <summary>
        /// Read from the singleton on every access rather than stored in a field.
        /// </summary>
        private ICoreService coreService => MainService.Instance.CoreService;
        public MainWindowModel MainWM => GetViewModelInstance<MainWindowModel>();
        public Main5mlWindowModel Main5mlWM => GetViewModelInstance<Main5mlWindowModel>();
        public DeviceViewModel DeviceVM => GetViewModelInstance<DeviceViewModel>();

        public ConsoleViewModel ConsoleVM => GetViewModelInstance<ConsoleViewModel>();
        public DeviceItemViewModel DeviceItemVM => GetViewModelInstance<DeviceItemViewModel>();
        public Console5mlViewModel Console5mlVM => GetViewModelInstance<Console5mlViewModel>();
        public Device5mlViewModel Device5MlVM => GetViewModelInstance<Device5mlViewModel>();

        /// <summary>
        /// On an exception the method logs the error and returns what it has built so far. That is
        /// null if the lookup failed, or an instance that is not registered if Initialize or
        /// registration failed.
        /// </summary>
        private T GetViewModelInstance<T>(string title = "", string serviceName = null) where T : ViewModelBaseEx, new()
        {
            T viewModel = null;

            try
            {
                // The container key defaults to the full type name, so types with the same short
                // name do not collide. The log messages use only the short name.
                var serviceNameStr = serviceName ?? typeof(T).FullName;

                if (coreService.ServiceContainer.TryGetInstance(typeof(T), serviceNameStr) is T vm)
                {
                    return vm;
                }
                else
                {
                    coreService.Logger.LogDebug("正在往IOC中注册 " + (serviceName ?? typeof(T).Name), LogEvents.MealRobotCommonEvent);
                    viewModel = new T();
                    // Initialization happens before registration, so a later lookup cannot return
                    // an instance that was never initialized.
                    viewModel.Initialize(coreService, title);
                    coreService.ServiceContainer.RegisterInstance(viewModel, serviceNameStr);
                    coreService.Logger.LogDebug("往IOC中注册 " + (serviceName ?? typeof(T).Name) + "完成", LogEvents.MealRobotCommonEvent);
                }
            }
            catch (Exception ex)
            {
                coreService.Logger.LogException(ex, "往IOC中注册 " + (serviceName ?? typeof(T).Name) + "失败", LogEvents.MealRobotCommonException, LogLevel.Error);
            }

            return viewModel;
        }
    }
}
