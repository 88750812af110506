/*
 * Hosts the Hamilton pipette console in a Telerik window that runs in one of two modes.
 * Standalone, it creates its own core service. Embedded, a host supplies one, and the window
 * cannot resize or dispose services on close. The constructor fills the shared MainService
 * singleton, installs a log filter, applies the Fluent theme, loads the view model and, when
 * embedded, gathers the pipette services of the chosen device type. OnInitialized then stamps the
 * version, subscribes to ShowViewMessage on the "Hamilton5mlConsole" token and shows the console
 * view for the device type. OnShowView either opens a dialog window tracked in the service
 * container or swaps a cached page view into the container.
 */
using ObriRix.Contract;
using ObriRix.Entities;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;
using ObriRix.PipetteTool.HamiltonConsole.Views;
using ObriRix.WpfComponents.MegaControls;
using ObriRix.WpfComponents.Servers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using Telerik.Windows.Controls;

namespace ObriRix.PipetteTool.HamiltonConsole
{
    /// <summary>
    ///     Main5mlWindow.xaml 的交互逻辑
    /// </summary>
    public partial class Main5mlWindow : RadWindow
    {
        private readonly ICoreService _coreService;
        /// <summary>
        /// Stays true only when no core service is passed in; it selects the non-blocking log path
        /// and lets closing dispose the pipette services.
        /// </summary>
        private bool CanClose = true;
        /// <summary>
        /// Page views keyed by view name, so each name is built at most once and later requests
        /// reuse the same control.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Controls.Control> dictView = new Dictionary<string, System.Windows.Controls.Control>();

        public Main5mlWindow(ICoreService coreService = null, DeviceType type = DeviceType.Type5ML)
        {
            // Standalone mode always replaces the singleton with one holding a fresh CoreService.
            if (coreService == null)
            {
                MainService.Instance = new MainService
                {
                    CoreService = new CoreService(),
                };
            }
            else
            {
                CanClose = false;
                this.ResizeMode = System.Windows.ResizeMode.NoResize;
                // An existing singleton is kept, so the core service passed in is used only when
                // none exists yet.
                if (MainService.Instance == null)
                    MainService.Instance = new MainService
                    {
                        CoreService = coreService,
                        Logger = coreService.Logger,
                    };
            }
            MainService.Instance.DeviceType = type;
            MainService.Instance.InitLogger();

            // Passes on only entries whose sender contains one of the listed names, then drops any
            // from MainWindowExtensions; for example a sender of DeviceItemView passes, while one
            // of CoreService does not.
            MainService.Instance.LoggerBroadcastAction = logEntity =>
            {
                var sender = logEntity.Sender;
                if (!sender.Contains("Pipette") && !sender.Contains("ConsoleView")
                      && !sender.Contains("DeviceView") && !sender.Contains("DeviceItem")&&!sender.Contains("Main5mlWindow")
                    && !sender.Contains("Console5mlView") && !sender.Contains("Device5mlView")) return;
                if (sender.Contains("MainWindowExtensions")) return;
                // The field is read when the action runs, not when it is built; it is assigned
                // just after this action.
                LoggerService loggerService = _coreService.GetServiceInstance<LoggerService>();

                // Standalone windows queue the entry without waiting, while embedded ones block
                // the logging thread until the UI thread has shown it.
                if (CanClose)
                    LoggerServiceOnBroadcastEvent(loggerService, logEntity);
                else
                    this.Dispatcher.Invoke(() => { txtLog.Show(logEntity); });
                txtLog.LoggerService = loggerService;
            };
            _coreService = MainService.Instance.CoreService;

            FluentPalette.LoadPreset(FluentPalette.ColorVariation.Light);
            FluentPalette.Palette.FocusThickness = new System.Windows.Thickness(0.2);
            FluentPalette.Palette.FontSize = 14;
            StyleManager.ApplicationTheme = new FluentTheme();

            // A failure while loading the XAML or the view model is logged and rethrown, so
            // construction stops there.
            try
            {
                InitializeComponent();
                DataContext = new ViewModelLocator().Main5mlWM;
            }
            catch (Exception ex)
            {
                _coreService.Logger.LogException(ex, "窗口初始化失败");
                throw;
            }
            if (coreService != null)
            {
                // The device type picks which service class is collected from the host's
                // container, sorted by name.
                if (MainService.Instance.DeviceType == DeviceType.Type1ML)
                {
                    var pipetteServiceList = coreService.ServiceContainer.AvailableServices
                        .Select(x => x.Value).OfType<PipetteService>().OrderBy(x => x.Name).ToList();

                    // Services without a pipette list get an empty one, so PipetteList is non-null
                    // for every collected service.
                    foreach (var pipetteItem in pipetteServiceList.Where(pipetteItem => pipetteItem.PipetteList == null))
                    {
                        pipetteItem.PipetteList = new List<PipetteDevices.HamiltonDevices.CanDevice.PipetteItem>();
                    }

                    MainService.Instance.PipetteServiceList = pipetteServiceList;
                }
                else
                {
                    var pipetteServiceList = coreService.ServiceContainer.AvailableServices
                        .Select(x => x.Value).OfType<Pipette5mlService>().OrderBy(x => x.Name).ToList();

                    foreach (var pipetteItem in pipetteServiceList.Where(pipetteItem => pipetteItem.PipetteList == null))
                    {
                        pipetteItem.PipetteList = new List<PipetteDevices.Hamilton5mlDevices.CanDevice.PipetteItem>();
                    }
                    _coreService.Logger.LogInformation($"获取到 pipetteServiceList 服务共{pipetteServiceList.Count}个");

                    MainService.Instance.Pipette5mlServiceList = pipetteServiceList;
                }
            }
            else
            {
                // The dialog service is bound to this window and registered in the window's own
                // container.
                var dialogService = new DialogService(this);
                MainService.Instance.CoreService.ServiceContainer.RegisterInstance(dialogService);
            }

            // Runs after _coreService and the singleton are set, because it logs and reads the
            // device type.
            OnInitialized();

            this.PreviewClosed += OwnerApp_PreviewClosed;
        }

        private void LoggerServiceOnBroadcastEvent(object sender, LogEntity entity)
        {
            // BeginInvoke returns at once; the entry is shown when the UI thread reaches
            // background priority.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { txtLog.Show(entity); }));
        }

        private void OnInitialized()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            this.Header += $" v{version.Major}.{version.Minor}.{version.Build}";

            _coreService.Logger.LogInformation(
                        "此HamiltonTool移液枪调试工具由示例科技有限公司自主开发，仅供内部员工使用。Bug反馈：feedback@tools.example");

            // The check comes first because the toolkit messenger throws when the same recipient
            // and token are registered twice.
            if (!WeakReferenceMessenger.Default.IsRegistered<ShowViewMessage, string>(this, "Hamilton5mlConsole"))
                WeakReferenceMessenger.Default.Register<ShowViewMessage, string>(this,
                    "Hamilton5mlConsole", OnShowView);

            if (MainService.Instance.DeviceType == DeviceType.Type1ML)
                this.viewContainer.Content = new ConsoleView();
            else
                this.viewContainer.Content = new Console5mlView();
        }

        private void OnShowView(object recipient, ShowViewMessage msg)
        {
            // Dialogs are tracked by view name in the service container, and an earlier window
            // under the same name is closed before a new one is created.
            if (msg.ViewType == ViewType.Dialog)
            {
                RadWindow subwindow = null;
                if (_coreService.ServiceContainer.CanGetInstance(typeof(RadWindow), msg.ViewName))
                {
                    // ...而且此服务之前已经用过
                    subwindow = _coreService.ServiceContainer.GetInstance(typeof(RadWindow),
                        msg.ViewName) as RadWindow;

                    subwindow.Close();
                }


                // Only DescSuckFluidWiondow is built here, taking the message data as its data
                // context.
                switch (msg.ViewName)
                {
                    case nameof(DescSuckFluidWiondow):

                        subwindow = new DescSuckFluidWiondow();
                        subwindow.DataContext = msg.Data;
                        break;

                }
                subwindow?.Show();
                // Registering under the view name lets the next request for that name find and
                // close this window.
                if (subwindow != null)
                    _coreService.ServiceContainer.RegisterInstance(subwindow, msg.ViewName);

                return;
            }


            System.Windows.Controls.Control view = null;

            if (dictView.ContainsKey(msg.ViewName))
                view = dictView[msg.ViewName];
            else
            {
                // In 5 ml mode the ConsoleView and ErrorListView names yield the 5 ml variants,
                // and DeviceItemView has no match.
                if (MainService.Instance.DeviceType == DeviceType.Type1ML)
                {
                    if (msg.ViewName == nameof(ConsoleView))
                        view = new ConsoleView();
                    else if (msg.ViewName == nameof(DeviceItemView))
                        view = new DeviceItemView();
                    else if (msg.ViewName == nameof(ErrorListView))
                        view = new ErrorListView();
                }
                else
                {
                    if (msg.ViewName == nameof(ConsoleView))
                        view = new Console5mlView();
                    else if (msg.ViewName == nameof(ErrorListView))
                        view = new ErrorList5mlView();
                }

                // A null view is not cached, so an unmatched name is looked up again on every
                // request.
                if (view != null)
                    dictView[msg.ViewName] = view;
            }

            this.viewContainer.Content = view;
        }

        private void OwnerApp_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
            // Only a standalone window disposes the 1 ml pipette services on closing; an embedded
            // one leaves them undisposed.
            if (CanClose)
            {
                foreach (var pipetteService in MainService.Instance.PipetteServiceList)
                {
                    pipetteService.Dispose();
                }
            }
        }

        private void MainWindow_OnClosed(object sender, WindowClosedEventArgs e)
        {
        }
    }
}
