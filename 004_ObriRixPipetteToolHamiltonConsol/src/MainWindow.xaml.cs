/*
 * Main window of a pipette debugging console that runs either on its own or hosted inside another
 * process, depending on whether a core service is passed in. The constructor sets up the shared
 * MainService singleton and sends filtered log entries to the txtLog control. It then applies the
 * Fluent theme, and either gathers pipette services from the host's container or registers a
 * dialog service when running on its own. OnInitialized subscribes to ShowViewMessage on the
 * "HamiltonConsole" token, and OnShowView either opens a child window or swaps the main content,
 * caching embedded views by name in dictView. Closing disposes pipette services only when running
 * on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.Contract;
using LightInject;
using ObriRix.Entities;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;
using ObriRix.PipetteTool.HamiltonConsole.Views;
using ObriRix.WpfComponents.Servers;
using Telerik.Windows.Controls;

namespace ObriRix.PipetteTool.HamiltonConsole
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RadWindow
    {
        /// <summary>
        /// Taken from MainService.Instance.CoreService rather than the argument, so in hosted mode
        /// with an existing MainService this is the earlier instance's core service; the log lambda
        /// reads it only when an entry arrives, after it has been assigned.
        /// </summary>
        private readonly ICoreService _coreService;

        /// <param name="coreService">第二种情况下所用到的参数</param>
        /// <param name="type">当用作单进程运行的时候，此处默认值为1ml，用作二开的时候需要配置此参数</param>
        public MainWindow(ICoreService coreService = null, DeviceType type = DeviceType.Type1ML)
        {
            // Without a core service, a new MainService with a fresh CoreService replaces any
            // previous instance; with one, closing and resizing are disabled and an existing
            // MainService is reused as is.
            if (coreService == null)
            {
                MainService.Instance = new MainService() { CoreService = new CoreService() };
            }
            else
            {
                CanClose = false;
                ResizeMode = ResizeMode.NoResize;
                if (MainService.Instance == null)
                    MainService.Instance = new MainService() { CoreService = coreService, Logger = coreService.Logger };
            }
            // DeviceType lives on the shared singleton, so the most recently constructed window
            // decides the type that every reader of MainService.Instance sees.
            MainService.Instance.DeviceType = type;
            MainService.Instance.InitLogger();
            MainService.Instance.LoggerBroadcastAction = logEntity =>
            {
                var sender = logEntity.Sender;
                // Sender matching is by substring, so a sender such as "PipetteService" passes
                // through "Pipette"; entries from any other sender are dropped.
                if (sender.Contains("Pipette") == false && sender.Contains("ConsoleView") == false && sender.Contains("DeviceView") == false
                    && sender.Contains("DeviceItem") == false && sender.Contains("MainWindow") == false
                    && sender.Contains("Console5mlView") == false && sender.Contains("Device5mlView") == false)
                    return;
                // "MainWindowExtensions" would pass the "MainWindow" test above, so it is excluded
                // explicitly.
                if (sender.Contains("MainWindowExtensions")) return;
                var loggerService = _coreService.GetServiceInstance<LoggerService>();
                // On its own (CanClose true) the entry is posted asynchronously at Background
                // priority; hosted, Dispatcher.Invoke blocks the logging thread until the entry
                // has been shown.
                if (CanClose)
                    LoggerServiceOnBroadcastEvent(loggerService, logEntity);
                else
                    this.Dispatcher.Invoke(() =>
                    {
                        this.txtLog.Show(logEntity);
                    });
                // The log control's LoggerService is reassigned on every accepted entry.
                this.txtLog.LoggerService = loggerService;
            };
            this._coreService = MainService.Instance.CoreService;
            // Palette and theme are set before InitializeComponent, so the controls created from
            // XAML are built under them.
            FluentPalette.LoadPreset(FluentPalette.ColorVariation.Light);

            FluentPalette.Palette.FocusThickness = new Thickness(0.2);
            FluentPalette.Palette.FontSize = 14;
            StyleManager.ApplicationTheme = new FluentTheme();
            // A failure while loading XAML or the view model is logged and rethrown, so
            // construction fails.
            try
            {
                InitializeComponent();

                DataContext = new ViewModelLocator().MainWM;
            }
            catch (Exception ex)
            {
                _coreService.Logger.LogException(ex, "窗口初始化失败");
                throw;
            }

            if (coreService != null)
            {
                if (MainService.Instance.DeviceType == DeviceType.Type1ML)
                {
                    // Collects every PipetteService in the host's container, sorted by Name, and
                    // gives any with a null PipetteList an empty list, so later readers find an
                    // empty list rather than null.
                    var pipetteServiceList = coreService.ServiceContainer.AvailableServices.Select(x => x.Value).OfType<PipetteService>().OrderBy(x => x.Name).ToList();
                    foreach (var pipetteItem in pipetteServiceList.Where(pipetteItem => pipetteItem.PipetteList == null))
                        pipetteItem.PipetteList = new List<PipetteDevices.HamiltonDevices.CanDevice.PipetteItem>();
                    MainService.Instance.PipetteServiceList = pipetteServiceList;
                }
                else
                {
                    // Same collection for the 5ml services, whose list is stored separately and
                    // whose count is logged.
                    var pipetteServiceList = coreService.ServiceContainer.AvailableServices.Select(x => x.Value).OfType<Pipette5mlService>().OrderBy(x => x.Name).ToList();
                    foreach (var pipetteItem in pipetteServiceList.Where(pipetteItem => pipetteItem.PipetteList == null))
                        pipetteItem.PipetteList = new List<PipetteDevices.Hamilton5mlDevices.CanDevice.PipetteItem>();
                    _coreService.Logger.LogInformation($"获取到 pipetteServiceList 服务共{pipetteServiceList.Count}个");
                    MainService.Instance.Pipette5mlServiceList = pipetteServiceList;
                }
            }
            else
            {
                // When running on its own, a DialogService bound to this window is registered in
                // the container.
                var dialog = new DialogService(this);
                this._coreService.ServiceContainer.RegisterInstance(dialog);
            }
            // Runs last because it needs _coreService and DeviceType, both set above.
            OnInitialized();
            PreviewClosed += OwnerApp_PreviewClosed;
        }

        /// <summary>
        /// Appends the entry asynchronously at Background priority, so the logging caller does not
        /// wait for the UI.
        /// </summary>
        private void LoggerServiceOnBroadcastEvent(object sender, LogEntity entity)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                this.txtLog.Show(entity);
            }));
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the false set in hosted mode is
        /// kept; the flag also selects how log entries are delivered and whether services are
        /// disposed on close.
        /// </summary>
        private bool CanClose = true;

        private void OnInitialized()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Header += $" v{version.Major}.{version.Minor}.{version.Build}";
            this._coreService.Logger.LogInformation("此HamiltonTool移液枪调试工具由示例公司自主开发，仅供内部员工使用。Bug反馈：feedback@tools.example");
            // Registration is checked first to avoid registering this recipient twice for the same
            // token; the weak messenger does not keep the window alive.
            var registered = WeakReferenceMessenger.Default.IsRegistered<ShowViewMessage, string>(this, "HamiltonConsole");
            if (!registered)
                WeakReferenceMessenger.Default.Register<ShowViewMessage, string>(this, "HamiltonConsole", OnShowView);
            // The starting view is not stored in dictView, so a later ShowViewMessage for
            // "ConsoleView" builds a separate instance.
            if (MainService.Instance.DeviceType == DeviceType.Type1ML)
                viewContainer.Content = new ConsoleView();
            else
                viewContainer.Content = new Console5mlView();
        }
        private void OnShowView(object recipient, ShowViewMessage msg)
        {
            // Child windows are reused from the container by view name; otherwise only
            // DescSuckFluidWiondow can be created, with the message data as its DataContext, and
            // any other name shows nothing.
            if (msg.ViewType == ViewType.ChildWindow)
            {
                RadWindow content = null;
                if (_coreService.ServiceContainer.CanGetInstance(typeof(RadWindow), msg.ViewName))
                    content = _coreService.ServiceContainer.GetInstance(typeof(RadWindow), msg.ViewName) as RadWindow;
                else
                {
                    switch (msg.ViewName)
                    {
                        case nameof(DescSuckFluidWiondow):
                            content = new DescSuckFluidWiondow() { DataContext = msg.Data };
                            break;
                    }
                }
                content?.Show();
                // Registering under the view name lets the next message for the same name reuse
                // this window.
                if (content != null) this._coreService.ServiceContainer.RegisterInstance(content, msg.ViewName);
                // Child windows never replace the main content.
                return;
            }

            Control view = null;
            // Cached views are reused, so their state stays alive between switches.
            if (dictView.ContainsKey(msg.ViewName))
            {
                view = dictView[msg.ViewName];
            }
            else
            {
                // In 5ml mode the names ConsoleView and ErrorListView map to 5ml views, and
                // DeviceItemView has no match, so it yields null.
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

                // Only created views are cached, so an unknown name is retried on every message.
                if (view != null)
                    dictView[msg.ViewName] = view;
            }
            // An unknown name sets the content to null, which empties the view area.
            viewContainer.Content = view;
        }


        /// <summary>
        /// Keyed by the requested view name, not by the created type: in 5ml mode the "ConsoleView"
        /// key holds a Console5mlView.
        /// </summary>
        private Dictionary<string, Control> dictView = new Dictionary<string, Control>();


        /// <summary>
        /// Only when running on its own are the services in PipetteServiceList disposed; in hosted
        /// mode the services taken from the host's container are left alone.
        /// </summary>
        private void OwnerApp_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
            if (CanClose)
            {
                foreach (var pipetteServiceInfo in MainService.Instance.PipetteServiceList)
                {
                    pipetteServiceInfo.Dispose();
                }
            }

        }

        private void MainWindow_OnClosed(object sender, WindowClosedEventArgs e)
        {
        }
    }
}
