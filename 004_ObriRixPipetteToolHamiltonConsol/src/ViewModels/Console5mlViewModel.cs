/*
 * A WPF console view model that sends manual commands to the selected channels of 5 ml pipette
 * devices and logs each device's reply. Every command handler follows one pattern: it walks
 * MainService.Instance.Pipette5mlServiceList, uses GetIdArray to pick the ids of selected pipettes
 * on that device, skips devices with none, awaits the service call, and logs the returned
 * dictionary. Aspirate and dispense parameters are shown as editable ParamEntity rows.
 * GetPropertiesByEntity fills these rows from a typed entity using its NumericAttribute metadata,
 * and GetEntityByProperties rebuilds the entity from the rows before the V2 commands send it as
 * JSON. Pressure curve capture is two-step: "start" stores per-pipette info, and a later "read"
 * uses it to fetch and save the curve samples.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MahApps.Metro.IconPacks;
using ObriRix.Entities;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.Utility.Files;
using ObriRix.Utility.TextString;
using ObriRix.WpfInfrastructure.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NumericAttribute = ObriRix.Entities.NumericAttribute;


namespace ObriRix.PipetteTool.HamiltonConsole.ViewModels
{
    public class Console5mlViewModel : ViewModelBaseEx
    {
        /// <summary>
        /// Holds every manual parameter the handlers read. Each command handler throws before
        /// talking to any device if this has been set to null.
        /// </summary>
        public Console5mlConfig ConsoleConfig { get; set; } = new Console5mlConfig();

        /// <summary>
        /// Resolves the singleton on every access rather than caching it, so handlers always see
        /// the current service list.
        /// </summary>
        private MainService mainService
        {
            get { return MainService.Instance; }
        }

        /// <summary>
        /// Result of the last pressure-curve "start", keyed by pipette id. A later "read" parses
        /// each value to decide how many samples to fetch, so "read" does nothing useful until
        /// "start" has run.
        /// </summary>
        private IDictionary<uint, string> _pressureCurveInfo = new Dictionary<uint, string>();

        /// <summary>
        /// Enabled pipettes across all 5 ml devices, sorted by device then id. GetIdArray filters
        /// this list per device, so it decides which channels every command reaches.
        /// </summary>
        public IList<PipetteDevices.Hamilton5mlDevices.CanDevice.PipetteItem> PipetteList { get; set; }

        public IList<TipType> TipTypeList { get; set; }

        public string DrainageJson { get; set; }

        public string SuckJson { get; set; }

        /// <summary>
        /// Builds a new list on every get. The Code values 1 to 3 must stay in step with the
        /// SuckType switches in OnChangeType and OnSuckFluidV2, and CmdCode is how OnImportJson
        /// maps a JSON payload back to a type.
        /// </summary>
        public IList<SuckTypeClass> SuckTypeList
        {
            get
            {
                return new List<SuckTypeClass> {
                    new SuckTypeClass { Code=1, Name = "固定位置", Description = "固定位置" ,CmdCode="MG" },
                    new SuckTypeClass { Code=2, Name = "压力探测", Description = "压力探测" ,CmdCode="ME" },
                    new SuckTypeClass { Code=3, Name = "电容探测", Description = "电容探测" ,CmdCode="MA" }
                };
            }
        }
        /// <summary>
        /// Dispense modes. Code 1 and 2 match the DrainageType switches, and CmdCode also picks the
        /// NumericAttribute for a property that carries more than one.
        /// </summary>
        public IList<SuckTypeClass> DrainageTypeList
        {
            get
            {
                return new List<SuckTypeClass> {
                    new SuckTypeClass { Code=1, Name = "分液", Description = "分液" ,CmdCode="ML" },
                    new SuckTypeClass { Code=2, Name = "一吸多分", Description = "一吸多分" ,CmdCode="MH" },
                };
            }
        }

        /// <summary>
        /// Editable rows for the current aspirate type. OnChangeType or OnDescSuckFluidWindow must
        /// fill them before OnSuckFluidV2 reads them back.
        /// </summary>
        public ObservableCollection<ParamEntity> SuckParamEntities { get; set; }

        public ObservableCollection<ParamEntity> DrainageParamEntities { get; set; }

        /// <summary>
        /// One aspirate or dispense mode: the numeric code stored in the config and the command
        /// code that appears in imported JSON.
        /// </summary>
        public class SuckTypeClass
        {
            public int Code { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string CmdCode { get; set; }
        }

        /// <summary>
        /// One editable parameter row. Name must equal a property name of the target entity so
        /// GetEntityByProperties can copy Value back, and the range and order come from that
        /// property's NumericAttribute.
        /// </summary>
        public class ParamEntity
        {
            public string Name { get; set; }
            public uint Value { get; set; }
            public string Description { get; set; }
            public double MinNumber { get; set; }
            public double MaxNumber { get; set; }
            public int Index { get; set; }
        }

        /// <summary>
        /// Loads tip types and the selected pipette list. The empty property name then tells WPF
        /// bindings that every property may have changed.
        /// </summary>
        protected override void LoadDatas()
        {
            base.LoadDatas();
            var pipetteDictionary = new PipetteDictionary();
            TipTypeList = pipetteDictionary.LoadTipTypeList();
            OnRefreshSelectedDeviceList();
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Flattens the pipettes of every service and keeps only enabled ones. For example, device
        /// 2 pipettes 1 and 3 plus device 1 pipette 2 come out ordered as (1,2), (2,1), (2,3).
        /// </summary>
        private void OnRefreshSelectedDeviceList()
        {
            PipetteList = mainService.Pipette5mlServiceList.SelectMany(x => x.PipetteList).Where(x => x.IsEnabled == true)
                .OrderBy(x => x.DeviceId).ThenBy(x => x.Id).ToList();
            OnPropertyChanged("PipetteList");
        }

        public IAsyncRelayCommand<string> InitializeCommand { get; set; }
        public IAsyncRelayCommand MoveDistanceCommand { get; set; }
        public IAsyncRelayCommand InstallTipCommand { get; set; }
        public IAsyncRelayCommand UninstallTipCommand { get; set; }
        public IAsyncRelayCommand SuckFluidCommand { get; set; }
        public IAsyncRelayCommand SuckFluidV2Command { get; set; }
        public IAsyncRelayCommand DrainageFluidCommand { get; set; }
        public IAsyncRelayCommand DrainageFluidV2Command { get; set; }
        public IAsyncRelayCommand<object> PressureCurveCommand { get; set; }

        public IAsyncRelayCommand<string> QueryCommand { get; set; }

        public IRelayCommand DescSuckFluidCommand { get; set; }
        public IRelayCommand<string> ChangeTypeCommand { get; set; }
        public IRelayCommand<string> ImportJsonCommand { get; set; }

        /// <summary>
        /// Wires each button command to its handler and subscribes to device-selection changes. The
        /// async commands let the UI await the sequential per-device calls.
        /// </summary>
        protected override void Register()
        {
            base.Register();

            InitializeCommand = new AsyncRelayCommand<string>(OnInitialize);

            MoveDistanceCommand = new AsyncRelayCommand(OnMoveDistance);

            SuckFluidCommand = new AsyncRelayCommand(OnSuckFluid);
            SuckFluidV2Command = new AsyncRelayCommand(OnSuckFluidV2);
            InstallTipCommand = new AsyncRelayCommand(OnInstallTip);
            UninstallTipCommand = new AsyncRelayCommand(OnUninstallTip);
            DrainageFluidCommand = new AsyncRelayCommand(OnDrainageFluid);
            DrainageFluidV2Command = new AsyncRelayCommand(OnDrainageFluidV2);
            PressureCurveCommand = new AsyncRelayCommand<object>(OnPressureCurve);
            QueryCommand = new AsyncRelayCommand<string>(OnQuery);


            DescSuckFluidCommand = new RelayCommand(OnDescSuckFluidWindow);
            ChangeTypeCommand = new RelayCommand<string>(OnChangeType);
            ImportJsonCommand = new RelayCommand<string>(OnImportJson);



            // Another view publishes this token when the pipette selection changes. Rebuilding
            // PipetteList here means the next command targets the new selection.
            WeakReferenceMessenger.Default.Register<NotifierMessage5ml>(this, (rep, msg) =>
            {
                if (msg.Token == "Device5mlSelectedChanged")
                {
                    OnRefreshSelectedDeviceList();
                }
            });
        }

        /// <summary>
        /// Builds a fresh T and copies row values into its properties by matching name. Properties
        /// with no row, properties not typed uint and CmdCode keep the values T's constructor gives
        /// them. A null row list throws at the FirstOrDefault call.
        /// </summary>
        T GetEntityByProperties<T>(IList<ParamEntity> objList)
        {
            T obj = Activator.CreateInstance<T>();
            Type type = typeof(T);
            var properties = type.GetProperties();
            foreach (var pi in properties)
            {
                // CmdCode identifies the mode and is never an editable row, so it is skipped in
                // both directions.
                if (pi.Name == "CmdCode") continue;
                var item = objList.FirstOrDefault(x => x.Name == pi.Name);
                if (item is null) continue;
                var value = item.Value;
                // Row values are always uint. Only uint properties are assigned, and a property of
                // any other numeric type is silently left at its default.
                if (value.GetType() == pi.PropertyType)
                {
                    pi.SetValue(obj, value, null);
                }
            }

            return obj;
        }

        /// <summary>
        /// Turns each public instance property of obj, except CmdCode, into a row whose limits and
        /// description come from its NumericAttribute. attributeName selects among several
        /// attributes on the same property.
        /// </summary>
        IList<ParamEntity> GetPropertiesByEntity<T>(T obj, string attributeName = "")
        {
            IList<ParamEntity> paramList = new List<ParamEntity>();
            Type type = typeof(T);
            System.Reflection.PropertyInfo[] properties = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var pi in properties)
            {
                var name = pi.Name;
                if (name == "CmdCode") continue;
                // Goes through ToString and uint.Parse, so every listed property must hold a
                // non-null, non-negative whole value that fits in uint, or this throws.
                uint val = uint.Parse(pi.GetValue(obj).ToString());
                var numericAttributes = pi.GetCustomAttributes(true).OfType<NumericAttribute>();
                // First throws when a property has no NumericAttribute, so every property of an
                // entity used here needs at least one.
                var numericAttribute = numericAttributes.First();
                // A property shared by several modes carries one attribute per mode. The mode's
                // CmdCode, uppercased, picks it: for example, passing "ml" selects the attribute
                // named "ML".
                if (numericAttributes.Count() > 1)
                    numericAttribute = numericAttributes.First(x => x.Name == attributeName.ToUpper());
                paramList.Add(new ParamEntity
                {
                    Name = name,
                    Value = val,
                    Description = numericAttribute.Descr,
                    Index = numericAttribute.Index,
                    MaxNumber = numericAttribute.Maximum,
                    MinNumber = numericAttribute.Minimum
                });
            }

            return paramList;
        }

        /// <summary>
        /// Imports pasted JSON for the aspirate or dispense section. The JSON's CmdCode chooses the
        /// mode, the matching entity is deserialized from the same text, and the rows are rebuilt.
        /// Any exception along the way produces only the failure alert.
        /// </summary>
        void OnImportJson(string type)
        {
            try
            {
                var json = "";
                switch (type)
                {
                    case "suck":
                        {
                            json = SuckJson;
                            // Parsed as dynamic first, only to read CmdCode. The typed parse below
                            // uses the same JSON, so its other fields must match the chosen
                            // entity's property names.
                            var suckObject = JsonHelper.FromJson<dynamic>(json);
                            // A CmdCode missing from SuckTypeList leaves suckTypeItem null, and
                            // the next line throws into the catch that shows the failure alert.
                            var suckTypeItem = SuckTypeList.FirstOrDefault(x => x.CmdCode == suckObject.CmdCode.ToString());
                            ConsoleConfig.SuckFluidConfig.SuckType = suckTypeItem.Code;
                            switch (suckTypeItem.CmdCode)
                            {
                                case "MG":
                                    ConsoleConfig.SuckFluidConfig.SuckFluidByMg = JsonHelper.FromJson<SuckFluidByMg>(json);
                                    break;
                                case "ME":
                                    ConsoleConfig.SuckFluidConfig.SuckFluidByMe = JsonHelper.FromJson<SuckFluidByMe>(json);
                                    break;
                                case "MA":
                                    ConsoleConfig.SuckFluidConfig.SuckFluidByMa = JsonHelper.FromJson<SuckFluidByMa>(json);
                                    break;
                            }
                            break;
                        }
                    case "drainage":
                        {
                            json = DrainageJson;
                            var drainageObject = JsonHelper.FromJson<dynamic>(json);
                            var drainageTypeItem = DrainageTypeList.FirstOrDefault(x => x.CmdCode == drainageObject.CmdCode.ToString());
                            ConsoleConfig.DrainageFluidConfig.DrainageType = drainageTypeItem.Code;
                            switch (drainageTypeItem.CmdCode)
                            {
                                case "ML":
                                    ConsoleConfig.DrainageFluidConfig.DrainageFluidByMl = JsonHelper.FromJson<DrainageFluidByMl>(json);
                                    break;
                                case "MH":
                                    ConsoleConfig.DrainageFluidConfig.DrainageFluidByMh = JsonHelper.FromJson<DrainageFluidByMh>(json);
                                    break;
                            }
                            break;
                        }
                }

                // Regenerates the rows from the imported entity so the grid shows the new values.
                // Without this the grid would still hold the old ones.
                OnChangeType(type);
                OnPropertyChanged("ConsoleConfig");
                WeakReferenceMessenger.Default.Send(new DesktopAlertMessage($"导入成功！", AlertMessageLevel.Success));
            }
            catch (System.Exception ex)
            {
                // The exception is not logged. The user sees only this generic format alert
                // whether parsing, mode lookup or row building failed.
                WeakReferenceMessenger.Default.Send(new DesktopAlertMessage($"导入失败,请检查格式！", AlertMessageLevel.Error));
            }

        }
        /// <summary>
        /// Rebuilds the row collection for "suck" or "drainage" from the entity of the currently
        /// selected mode. A mode code outside the cases gives an empty grid, and any other updType
        /// changes nothing.
        /// </summary>
        void OnChangeType(string updType)
        {
            IList<ParamEntity> objList = new List<ParamEntity>();
            switch (updType)
            {
                case "suck":
                    // The codes 1, 2 and 3 follow SuckTypeList order: MG, ME, MA.
                    switch (ConsoleConfig.SuckFluidConfig.SuckType)
                    {
                        case 1:
                            objList = GetPropertiesByEntity<SuckFluidByMg>(ConsoleConfig.SuckFluidConfig.SuckFluidByMg);
                            break;
                        case 2:
                            objList = GetPropertiesByEntity<SuckFluidByMe>(ConsoleConfig.SuckFluidConfig.SuckFluidByMe);
                            break;
                        case 3:
                            objList = GetPropertiesByEntity<SuckFluidByMa>(ConsoleConfig.SuckFluidConfig.SuckFluidByMa);
                            break;
                    }
                    SuckParamEntities = new ObservableCollection<ParamEntity>(objList);
                    OnPropertyChanged("SuckParamEntities");
                    break;
                case "drainage":
                    // May be null if DrainageType is not 1 or 2. It is only dereferenced inside
                    // the matching cases, so that case just yields an empty grid.
                    var drainageTypeItem = DrainageTypeList.FirstOrDefault(x => x.Code == ConsoleConfig.DrainageFluidConfig.DrainageType);
                    switch (ConsoleConfig.DrainageFluidConfig.DrainageType)
                    {
                        case 1:
                            objList = GetPropertiesByEntity<DrainageFluidByMl>(ConsoleConfig.DrainageFluidConfig.DrainageFluidByMl, drainageTypeItem.CmdCode);
                            break;
                        case 2:
                            objList = GetPropertiesByEntity<DrainageFluidByMh>(ConsoleConfig.DrainageFluidConfig.DrainageFluidByMh, drainageTypeItem.CmdCode);
                            break;
                    }
                    DrainageParamEntities = new ObservableCollection<ParamEntity>(objList);
                    OnPropertyChanged("DrainageParamEntities");
                    break;
            }

        }

        /// <summary>
        /// Fills both grids with fixed modes, MA for aspirate and ML for dispense, whatever types
        /// are selected, then asks the host to open the description dialog with this view model as
        /// its data.
        /// </summary>
        void OnDescSuckFluidWindow()
        {
            var objList = GetPropertiesByEntity<SuckFluidByMa>(ConsoleConfig.SuckFluidConfig.SuckFluidByMa);
            SuckParamEntities = new ObservableCollection<ParamEntity>(objList);

            // First, unlike FirstOrDefault, throws here when DrainageType is not a listed code.
            var drainageTypeItem = DrainageTypeList.First(x => x.Code == ConsoleConfig.DrainageFluidConfig.DrainageType);
            objList = GetPropertiesByEntity<DrainageFluidByMl>(ConsoleConfig.DrainageFluidConfig.DrainageFluidByMl, drainageTypeItem.CmdCode);
            DrainageParamEntities = new ObservableCollection<ParamEntity>(objList);
            // The window key and the "Hamilton5mlConsole" channel token must match what the
            // receiving shell registered, or no dialog opens.
            WeakReferenceMessenger.Default.Send(new ShowViewMessage("DescSuckFluidWiondow")
            {
                Data = this,
                ViewType = ViewType.Dialog
            }, "Hamilton5mlConsole");
        }

        /// <summary>
        /// arg selects which axis to initialize. Its name appears only in the logs. An unrecognized
        /// arg still logs the selection for each device but sends no command.
        /// </summary>
        private async Task OnInitialize(string arg)
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var cmdName = "";
            if (arg == "Zaxis") cmdName = "Z轴初始化";
            else if (arg == "Pump") cmdName = "泵初始化";
            else if (arg == "Squeezer") cmdName = "套筒";

            // Devices are handled one after another, so a slow or hanging device delays all later
            // ones.
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                // The serial number is returned for logging but is not used here. An empty id
                // array means no selected pipette is on this device.
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName);
                if (idArray.Length == 0) continue;
                IDictionary<uint, string> resultdict = null;
                if (arg == "Zaxis")
                {
                    resultdict = await pipetteService.InitZaxis(idArray);
                    Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
                }

                else if (arg == "Pump")
                {
                    resultdict = await pipetteService.InitPump(idArray);
                    Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
                }
                else if (arg == "Squeezer")
                {
                    resultdict = await pipetteService.InitSqueezer(idArray);
                    Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
                }
            }
        }
        /// <summary>
        /// Moves the Z axis of every selected pipette by the configured distance, one device at a
        /// time.
        /// </summary>
        private async Task OnMoveDistance()
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            var cmdName = "Z轴移动";
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName);
                if (idArray.Length == 0) continue;
                // Every selected pipette on a device gets the same ZDistanceValue in one call, and
                // the result dictionary is logged as key/value pairs.
                var resultdict = await pipetteService.MoveZaxis(config.ZDistanceValue, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }
        /// <summary>
        /// Picks up tips using the three values in PickTipEntity for all selected pipettes.
        /// </summary>
        private async Task OnInstallTip()
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            var cmdName = "装取tip头";
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName);
                if (idArray.Length == 0) continue;
                // The same za, zb and zg triple is used for every device and pipette. There is no
                // per-channel value.
                var resultdict = await pipetteService.TipInstall(config.PickTipEntity.za, config.PickTipEntity.zb, config.PickTipEntity.zg, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }
        /// <summary>
        /// Discards tips using the DiscardTipEntity triple, like OnInstallTip but with its own
        /// parameter set.
        /// </summary>
        private async Task OnUninstallTip()
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            var cmdName = "卸tip头";
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName);
                if (idArray.Length == 0) continue;
                var resultdict = await pipetteService.TipUninstall(config.DiscardTipEntity.za, config.DiscardTipEntity.zb, config.DiscardTipEntity.zg, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }

        /// <summary>
        /// Rebuilds the selected aspirate entity from the edited rows and stores it back in the
        /// config. It then publishes its JSON and sends the mode code with that JSON to each device
        /// that has selected pipettes.
        /// </summary>
        private async Task OnSuckFluidV2()
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            var json = "";
            // The rows must belong to this same mode. If the grid still holds another mode's rows,
            // only properties with matching names are copied and the rest stay at their defaults.
            switch (config.SuckFluidConfig.SuckType)
            {
                case 1:
                    config.SuckFluidConfig.SuckFluidByMg = GetEntityByProperties<SuckFluidByMg>(SuckParamEntities);
                    json = JsonHelper.ToJson(config.SuckFluidConfig.SuckFluidByMg);
                    break;
                case 2:
                    config.SuckFluidConfig.SuckFluidByMe = GetEntityByProperties<SuckFluidByMe>(SuckParamEntities);
                    json = JsonHelper.ToJson(config.SuckFluidConfig.SuckFluidByMe);
                    break;
                case 3:
                    config.SuckFluidConfig.SuckFluidByMa = GetEntityByProperties<SuckFluidByMa>(SuckParamEntities);
                    json = JsonHelper.ToJson(config.SuckFluidConfig.SuckFluidByMa);
                    break;
            }

            // Shown in the JSON box so the exact payload sent can be copied and later fed back
            // through OnImportJson.
            SuckJson = json;
            OnPropertyChanged("SuckJson");

            var cmdName = "吸液";
            // The JSON is built once and sent unchanged to every device.
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName + "开始");
                if (idArray.Length == 0) continue;
                var resultdict = await pipetteService.SuckFluidV2(config.SuckFluidConfig.SuckType, json, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }

        /// <summary>
        /// Older aspirate path: sends the fixed da, height and speed fields of SuckFluidConfig and
        /// ignores the mode-specific rows and SuckType.
        /// </summary>
        private async Task OnSuckFluid()
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            var cmdName = "吸液";
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName + "开始");
                if (idArray.Length == 0) continue;
                var resultdict = await pipetteService.SuckFluid(config.SuckFluidConfig.da, config.SuckFluidConfig.height, config.SuckFluidConfig.speed, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }

        /// <summary>
        /// Dispense counterpart of OnSuckFluidV2. Rows become a DrainageFluidByMl or
        /// DrainageFluidByMh entity, which is serialized, shown in DrainageJson and sent with
        /// DrainageType.
        /// </summary>
        private async Task OnDrainageFluidV2()
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            var json = "";
            // Code 1 is ML and code 2 is MH, the same order as DrainageTypeList.
            switch (config.DrainageFluidConfig.DrainageType)
            {
                case 1:
                    config.DrainageFluidConfig.DrainageFluidByMl = GetEntityByProperties<DrainageFluidByMl>(DrainageParamEntities);
                    json = JsonHelper.ToJson(config.DrainageFluidConfig.DrainageFluidByMl);
                    break;
                case 2:
                    config.DrainageFluidConfig.DrainageFluidByMh = GetEntityByProperties<DrainageFluidByMh>(DrainageParamEntities);
                    json = JsonHelper.ToJson(config.DrainageFluidConfig.DrainageFluidByMh);
                    break;
            }
            // Updates the bound JSON text before any device call, so it shows even if a device
            // call fails.
            DrainageJson = json;
            OnPropertyChanged("DrainageJson");

            var cmdName = "分液";
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName + "开始");
                if (idArray.Length == 0) continue;
                var resultdict = await pipetteService.DrainageFluidV2(config.DrainageFluidConfig.DrainageType, json, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }
        /// <summary>
        /// Older dispense path using only da and height from DrainageFluidConfig.
        /// </summary>
        private async Task OnDrainageFluid()
        {
            if (ConsoleConfig is null) throw new NullReferenceException(nameof(ConsoleConfig));
            var config = ConsoleConfig;
            var cmdName = "分液";
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName + "开始");
                if (idArray.Length == 0) continue;
                var resultdict = await pipetteService.DrainageFluid(config.DrainageFluidConfig.da, config.DrainageFluidConfig.height, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }

        /// <summary>
        /// args is "start" or "read", compared without regard to case. Both work on exactly one
        /// selected pipette: the loop finds it, and a second one anywhere triggers a warning and
        /// stops.
        /// </summary>
        private async Task OnPressureCurve(object args)
        {
            // args.ToString() throws if the command parameter is null. The result is used both as
            // a log title and as the action selector.
            var cmdName = args.ToString() ?? "";
            Pipette5mlService service = null;
            uint id = 0;
            int count = 0;

            // count sums the selected ids over all devices. When it ends at 1, service and id are
            // that single pipette's, and if it stays 0 the method returns below.
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName + "开始");
                if (idArray.Length > 0)
                {
                    service = pipetteService;
                    count += idArray.Length;
                    id = idArray.FirstOrDefault();
                }
            }

            // For example, one pipette on each of two devices gives count 2, so nothing is sent.
            if (count > 1)
            {
                WeakReferenceMessenger.Default.Send(new DesktopAlertMessage
                {
                    Content = "只支持一把枪读取。",
                    Level = AlertMessageLevel.Warning
                });
                return;
            }
            // No selected pipette on any device.
            if (service is null) return;
            // Replaces the stored info with the device's reply. Only the latest "start" is kept.
            if (string.Equals(args.ToString(), "start", StringComparison.CurrentCultureIgnoreCase))
            {
                _pressureCurveInfo = await service.OnPressureCurve(new uint[] { id });
            }
            else if (string.Equals(args.ToString(), "read", StringComparison.CurrentCultureIgnoreCase))
            {
                var sb = new StringBuilder();
                // Falls back to an empty dictionary, so a "read" before any "start" reads and
                // saves nothing.
                foreach (var item in _pressureCurveInfo ?? new Dictionary<uint, string>())
                {
                    // The reply is split on spaces, and its second token is taken as the number of
                    // stored samples. Entries without a numeric second token are skipped and get
                    // no file.
                    var parts = item.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (parts.Count > 1 && uint.TryParse(parts[1], out uint startPressureCurveIndex))
                    {
                        // Reads the last N positions of a 5000-entry buffer in blocks of 50. For
                        // example, N = 200 gives requests at 4800, 4850, 4900 and 4950, four reads
                        // in all.
                        for (var i = 5000 - startPressureCurveIndex; i < 5000; i += 50)
                        {
                            var curveData = await service.ReadPressureCurve(i, new uint[] { id });
                            mainService.CoreService.Logger.LogInformation($"读取压力曲线.枪:#{item.Key}>Data:" + string.Join(",", curveData));
                            if (curveData.TryGetValue(item.Key, out var data))
                                sb.AppendLine(data);
                        }
                        // The path is relative to the process working directory, and the timestamp
                        // to the second keeps successive reads apart.
                        var savePath = Path.Combine("CurveData", $"{item.Key}_{DateTime.Now:yyyyMMddHHmmss}.txt");
                        var saveInfo = new FileInfo(savePath);
                        if (saveInfo.Directory?.Exists == false)
                            saveInfo.Directory.Create();
                        // Append mode adds to the file if the same name already exists within one
                        // second.
                        new FileDirectory().Write(saveInfo.FullName, sb, FileMode.Append);
                        WeakReferenceMessenger.Default.Send(new DesktopAlertMessage
                        {
                            Content = $"读取枪#{item.Key}压力曲线完成。已存{savePath}",
                            Level = AlertMessageLevel.Information
                        });
                    }
                }
            }
        }

        /// <summary>
        /// args must name a QueryParameter member, in any case, or Enum.Parse throws before any
        /// device is queried. The member's Description text becomes the log title.
        /// </summary>
        private async Task OnQuery(string args)
        {
            var queryParameter = (QueryParameter)Enum.Parse(typeof(QueryParameter), args, true);
            // Requires every QueryParameter member to carry a DescriptionAttribute, because
            // .Description is read directly.
            var cmdName = new AttributeHelper().GetAttributeOfType<DescriptionAttribute>(queryParameter).Description;
            Logger.LogInformation(cmdName);
            foreach (var pipetteService in mainService.Pipette5mlServiceList)
            {
                var (sn, idArray) = GetIdArray(pipetteService.Config.DeviceIndex, cmdName);
                if (idArray.Length == 0) continue;
                var resultdict = await pipetteService.ReadParameter(queryParameter, idArray);
                Logger.LogInformation($"{cmdName}反馈:" + string.Join(",", resultdict));
            }
        }

        (string, uint[]) GetIdArray(uint deviceId, string logTitle = "")
        {
            // Matches pipettes by DeviceId against the service's DeviceIndex, so both must use the
            // same numbering. When PipetteList is null the array is null, and the callers' Length
            // check throws.
            var idArray = PipetteList?.Where(x => x.DeviceId == deviceId).Select(x => x.Id).ToArray();
            var sn = mainService.Pipette5mlServiceList?.FirstOrDefault(x => x.Config.DeviceIndex == deviceId)?.Config.SerialNumber;
            if (idArray is not null && idArray.Length > 0)
            {
                var idList = string.Join(",", idArray);
                Logger.LogInformation($"{logTitle}. DeviceIndex:{deviceId} SN:{sn} idArray:{idList}");
            }

            return (sn, idArray);
        }

    }

}
