/*
 * Discovers pipettes on the CAN bus by serial number and keeps a list of services for them, one
 * list per device family. Each reload clears its list, builds one config per serial number found,
 * then initializes and validity-checks a service per config, keeping only devices that pass. It
 * raises ReloadEvent when the list is ready. InitLogger either hooks into a logger already
 * registered in CoreService or creates one and registers it there. CoreService wraps a LightInject
 * container that registers and looks up shared instances, and it must be assigned before
 * InitLogger or a reload runs.
 */
using LightInject;
using ObriRix.Contract;
using ObriRix.Logger;
using ObriRix.Logger.Loggers;
using LogLevel = ObriRix.Logger.LogLevel;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.CanDevice;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections;
using Telerik.Windows.Controls;
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;
using ObriRix.Utility.Files;
using System.Windows;
using System.Windows.Threading;
using ObriRix.Logger.Loggers.Database;
using System.Xml.XPath;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;


namespace ObriRix.PipetteTool.HamiltonConsole
{
    public class MainService
    {
        public string Name { get; set; } = "HamiltonConsoleApp";
        public IList<PipetteService> PipetteServiceList { get; set; } = new List<PipetteService>();
        public IList<Pipette5mlService> Pipette5mlServiceList { get; set; } = new List<Pipette5mlService>();
        internal static MainService Instance { get; set; }
        internal ICoreService CoreService { get; set; }
        /// <summary>
        /// Receives every LogEntity broadcast by the logger service that InitLogger hooks up; while
        /// it is null, broadcasts are dropped.
        /// </summary>
        public Action<LogEntity> LoggerBroadcastAction { get; set; }
        /// <summary>
        /// If this is set before InitLogger runs, InitLogger reuses the LoggerService already
        /// registered in CoreService instead of creating a new one.
        /// </summary>
        internal ILogger Logger { get; set; }


        internal List<DescrInfo> DescrInfoList { get; set; }
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Raised with a null sender and null args at the end of each reload.
        /// </summary>
        public event EventHandler ReloadEvent;

        // Add the logger start options.
        private readonly DatabaseLoggerOptions _databaseLoggerOptions = new DatabaseLoggerOptions()
        {
            LoggerDataService = new LoggerDataService()
        };

        public MainService()
        {
            // A missing or malformed DescrInfo.xml makes construction fail, because the parse
            // error is not caught.
            LoadDescrInfo();
        }


        public void InitLogger()
        {
            if (this.Logger != null)
            {
                // TryGetInstance returns null when no LoggerService is registered, so this branch
                // expects one to be registered already.
                var loggerService = this.CoreService.GetServiceInstance<LoggerService>();
                loggerService.BroadcastEvent += (sender, o) => { if (o is LogEntity logEntity) LoggerBroadcastAction?.Invoke(logEntity); };
            }
            else
            {
                // The Log folder is relative to the current directory, and CreateDirectory does
                // nothing if it already exists.
                Directory.CreateDirectory("Log");

                var loggerService = new LoggerService();
                loggerService.BroadcastEvent += (sender, o) => { if (o is LogEntity logEntity) LoggerBroadcastAction?.Invoke(logEntity); };
                Logger = loggerService.InitializeSample(LogLevel.Detail, _databaseLoggerOptions);
                // Registering both the service and the logger lets CoreService.Logger and later
                // GetServiceInstance calls resolve them.
                CoreService.RegisterInstance(loggerService);
                CoreService.RegisterInstance(Logger);
            }
        }

        private void Option_BroadcastEvent(object sender, LogEntity e)
        {
            LoggerBroadcastAction?.Invoke(e);
        }

        public async Task<IList<PipetteService>> OnReLoadSerialNumberList()
        {
            CanService canService = new CanService();
            // Keys are device indexes and values are serial numbers. The buffer is cleared before
            // any service starts talking to the bus.
            IDictionary<uint, string> serialNumberDict = canService.LoadSerialNumberList();
            //clear buffer
            canService.ClearBuffer();

            // Clearing first means only devices found in this scan remain. An empty dictionary
            // leaves the list empty.
            PipetteServiceList.Clear();

            // Configs are ordered by device index. For example, entries {2:"X", 0:"Y"} give
            // "debug_Y" at index 0 first, then "debug_X" at index 2. Each config probes ids 1 to
            // 32 with a 12-second timeout.
            IList<PipetteDevices.HamiltonDevices.PipetteServiceConfig> pipetteConfigList = serialNumberDict.OrderBy(x => x.Key).Select(x => new PipetteDevices.HamiltonDevices.PipetteServiceConfig()
            {
                Name = "debug_" + x.Value,
                DeviceIndex = x.Key,
                SerialNumber = x.Value,
                IdList = Enumerable.Range(1, 32).Select(n => (uint)n).ToList(),
                Timeout = TimeSpan.FromSeconds(12),
            }).ToList();
            foreach (PipetteDevices.HamiltonDevices.PipetteServiceConfig pipetteConfig in pipetteConfigList)
            {
                PipetteService pipetteService = new PipetteService();
                await pipetteService.Initialize(CoreService, pipetteConfig);
                IDictionary<uint, string> validityData = await pipetteService.CheckValidityAsync();
                // A null result means the device failed its validity check, so its service is
                // dropped.
                if (validityData != null)
                {
                    // Only the enabled pipettes are kept on each service.
                    pipetteService.PipetteList = pipetteService.PipetteList.Where(x => x.IsEnabled).ToList();
                    // If two indexes report the same serial number, only the first one, in index
                    // order, is kept.
                    if (PipetteServiceList.All(x => x.Config.SerialNumber != pipetteConfig.SerialNumber))
                        PipetteServiceList.Add(pipetteService);
                }
            }
            ReloadEvent?.Invoke(null, null);
            return PipetteServiceList;
        }
        /// <summary>
        /// Same flow as OnReLoadSerialNumberList, but it builds 5 ml services and fills
        /// Pipette5mlServiceList.
        /// </summary>
        public async Task<IList<Pipette5mlService>> OnReLoadSerialNumberList5ml()
        {
            CanService canService = new CanService();
            IDictionary<uint, string> serialNumberDict = canService.LoadSerialNumberList();
            //clear buffer
            canService.ClearBuffer();

            Pipette5mlServiceList.Clear();

            IList<PipetteDevices.Hamilton5mlDevices.PipetteServiceConfig> pipetteConfigList = serialNumberDict.OrderBy(x => x.Key).Select(x => new PipetteDevices.Hamilton5mlDevices.PipetteServiceConfig()
            {
                Name = "debug_" + x.Value,
                DeviceIndex = x.Key,
                SerialNumber = x.Value,
                IdList = Enumerable.Range(1, 32).Select(n => (uint)n).ToList(),
                Timeout = TimeSpan.FromSeconds(12),
            }).ToList();
            foreach (PipetteDevices.Hamilton5mlDevices.PipetteServiceConfig pipetteConfig in pipetteConfigList)
            {
                Pipette5mlService pipetteService = new Pipette5mlService();
                pipetteService.Initialize(CoreService, pipetteConfig);
                IDictionary<uint, string> validityData = await pipetteService.CheckValidityAsync();
                if (validityData != null)
                {
                    pipetteService.PipetteList = pipetteService.PipetteList.Where(x => x.IsEnabled).ToList();
                    if (Pipette5mlServiceList.All(x => x.Config.SerialNumber != pipetteConfig.SerialNumber))
                        Pipette5mlServiceList.Add(pipetteService);
                }
            }
            ReloadEvent?.Invoke(null, null);
            return Pipette5mlServiceList;
        }

        /// <summary>
        /// 加载消息描述信息
        /// </summary>
        public void LoadDescrInfo()
        {
            List<DescrInfo> descrInfoList = new List<DescrInfo>();
            string xmlStr = new FileDirectory().Read("DescrInfo.xml");
            XElement xElements = XElement.Parse(xmlStr);
            var descrInfos = xElements.Elements();
            foreach (var xEle in descrInfos)
            {
                var key = xEle.Attribute("key")?.Value;
                var tag = xEle.Attribute("tag")?.Value;
                var descr = xEle.Attribute("descr")?.Value;

                descrInfoList.Add(new DescrInfo { Key = key, Tag = tag, Descr = descr });
            }

            // The list is assigned only after every element is read, so a parse failure leaves the
            // previous list in place.
            DescrInfoList = descrInfoList;
        }
    }


    public class CoreService : ICoreService
    {
        public CoreService()
        {
            ServiceContainer = new LightInject.ServiceContainer();
        }

        private ILogger _logger;

        public bool IsShutdown { get; set; }
        /// <summary>
        /// Resolves ILogger from the container on first access and caches it. A null result is not
        /// cached, so the lookup runs again on the next access.
        /// </summary>
        public ILogger Logger => _logger ?? (_logger = this.GetServiceInstance<ILogger>());


        // Use IOC 's Toolkit import the services you need.
        public LightInject.IServiceContainer ServiceContainer { get; }

        public T GetServiceInstance<T>(string serviceName = null)
        {
            // A non-empty name selects a named registration. Otherwise the default registration
            // for T is used, and in both cases the lookup returns default when nothing is
            // registered.
            if (!string.IsNullOrEmpty(serviceName))
                return ServiceContainer.TryGetInstance<T>(serviceName);

            return ServiceContainer.TryGetInstance<T>();
        }

        public void RegisterDevice<T>(T service) where T : IDevice
        {
            // The device's Name is used as the registration name, so several devices of the same
            // type can be told apart.
            ServiceContainer?.RegisterInstance(service, service.Name);
        }

        public void RegisterInstance<T>(T service, string name = null)
        {
            if (name == null)
                ServiceContainer?.RegisterInstance(service);
            else
                ServiceContainer?.RegisterInstance(service, name);
        }
    }
}
