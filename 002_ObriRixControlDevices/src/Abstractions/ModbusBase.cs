/*
 * Polls a Modbus slave in the background and turns raw blocks of coils, inputs or registers into
 * per-point values with change flags and callbacks. Initialize stores the config and calls
 * SetConnectionAsync, which builds a TCP or serial adapter from the config type, reconnects and
 * starts the scan loop. Points are added with Register. Each loop pass reads one 100-item block
 * for every distinct scan address and function code, keeps the blocks in ScannerPointValueList,
 * then runs ExecCallbackAction and raises ScannedEvent. ReadScannedValue pulls single values out
 * of those blocks and sets IsNewValue against PointRecordValueDict.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ObriRix.Connections;
using ObriRix.Connections.Adapters;
using ObriRix.Contract;
using Modbus.Device;
using Modbus.IO;

namespace ObriRix.ControlDevices.Abstractions;

public abstract class ModbusBase : ConnectorBase, IModbusClient
{
    /// <summary>
    /// Counts active scan passes; the loop's finally block wraps it back to 1 before it can reach
    /// int.MaxValue.
    /// </summary>
    protected int ScanIndex;
    protected internal readonly Dictionary<ushort, object> LastCacheValueDict = new();
    /// <summary>
    /// Holds one entry per registered point Key, created as null by Register. Later it holds the
    /// last value seen, either as a PlcPoint copy or as the raw value, and IsNewValue is measured
    /// against it. Indexing it with a Key that was never registered throws.
    /// </summary>
    protected internal IDictionary<string, object> PointRecordValueDict { get; } = new Dictionary<string, object>();
    public IList<PlcPoint> RegistedPoints { get; protected set; } = new List<PlcPoint>();

    /// <summary>
    /// 缓存扫描数据
    /// </summary>
    protected internal IList<PlcPoint> ScannerPointValueList;

    #region properties

    /// <summary>
    /// Falls back to slave id 0 and the default mode while Config is null, for example when
    /// Initialize received no ModbusConfig argument.
    /// </summary>
    protected byte SlaveStation => Config?.SlaveStation ?? 0;

    protected ModbusConnectorMode ConnectorMode => Config?.ConnectorMode ?? default;
    public ModbusConfig Config { get; protected set; }

    protected IAdapter Adapter { get; set; }

    public IModbusMaster Master { get; protected set; }
    /// <summary>
    /// Invoked once at the start of every active scan pass, before any read.
    /// </summary>
    public Action PulseTickAction { get; set; }

    public event EventHandler ScannedEvent;
    public event EventHandler<Exception> ExceptionEvent;

    /// <summary>
    /// Modbus通信扫描周期时间
    /// </summary>
    public TimeSpan ScannerInterval { get; set; }

    public IModbusCommand Command { get; protected set; }

    #endregion

    #region methods

    /// <summary>
    /// Returns an empty string on success and the exception message on failure instead of throwing.
    /// args[0] becomes the config only if it is a ModbusConfig; otherwise Config keeps its earlier
    /// value.
    /// </summary>
    public override async Task<string> Initialize(ICoreService coreService, params object[] args)
    {
        try
        {
            this.CoreService = coreService;
            this.Command = new ModbusCommand(this);

            if (0 < args.Length && args[0] is ModbusConfig modbusConfig)
            {
                this.Config = modbusConfig;
            }

            await SetConnectionAsync();
        }
        catch (Exception e)
        {
            Logger.LogException(e);
            return e.Message;
        }

        return String.Empty;
    }

    public override async Task<ConnectionState> CheckConnected()
    {
        // With no adapter the state is forced to Disconnected. An adapter of any other type leaves
        // the state as it was.
        if (Adapter is null)
        {
            ConnectionState = ConnectionState.Disconnected;
            return ConnectionState;
        }

        ConnectionState = Adapter switch
        {
            TcpClientAdapter tcpClientAdapter => await tcpClientAdapter.CheckConnectedAsync(),
            SerialPortAdapter serialPortAdapter => await serialPortAdapter.CheckConnectedAsync(),
            _ => ConnectionState
        };
        return ConnectionState;
    }

    /// <summary>
    /// Returns the adapter's result without storing it in ConnectionState, and returns Disconnected
    /// when Adapter is null or of another type.
    /// </summary>
    public override async Task<ConnectionState> ReconnectAsync()
    {
        ConnectionState result = ConnectionState.Disconnected;
        switch (Adapter)
        {
            case TcpClientAdapter adapter:

                result = await adapter.ReconnectAsync();
                // After a successful TCP reconnect the old master is disposed and cleared, so the
                // scan loop idles until Master is assigned again.
                if (result == ConnectionState.Connected)
                {
                    Master?.Dispose();
                    Master = null;
                }

                break;

            case SerialPortAdapter adapter:

                result = await adapter.ReconnectAsync();
                break;
        }

        return result;
    }

    /// <summary>
    /// Each call replaces Adapter and starts one more scan loop. A config of another type, such as
    /// ModbusUdpConfig or a null Config, creates no adapter and leaves Adapter as it was. The TCP
    /// adapter takes its timeout from this connector's Timeout, not from ModbusConfig.Timeout.
    /// </summary>
    protected virtual async Task SetConnectionAsync()
    {
        switch (Config)
        {
            case ModbusTcpConfig socketConfig:

                var tcpClientAdapter = new TcpClientAdapter
                {
                    Name = Name,
                    Logger = CoreService.Logger,
                    RemoteHost = socketConfig.RemoteHost,
                    LocalHost = socketConfig.LocalHost,
                    Timeout = this.Timeout
                };
                Adapter = tcpClientAdapter;
                break;

            case ModbusSerialPortConfig modbusSerialPortConfig:

                SerialPortAdapter serialPortAdapter = new SerialPortAdapter(modbusSerialPortConfig.SerialPort)
                {
                    Name = Name,
                    Logger = CoreService.Logger
                };
                Adapter = serialPortAdapter;
                break;
        }

        await ReconnectAsync();
        this.OnScannerLoopTask();
    }


    /// <summary>
    /// Picks a default read function from the value type when none is given: bool becomes
    /// ReadCoilStatus and ushort becomes ReadInputRegister, while other types keep the default.
    /// Registering a second point with the same Key throws from Dictionary.Add before the point
    /// reaches RegistedPoints.
    /// </summary>
    public void Register<TStruct>(ushort startAddress, string descr, FunType funType = default,
        Action<PlcPoint<TStruct>> callbackAction = null)
        where TStruct : struct
    {
        // 未指定功能码时按值类型取默认
        if (funType == default && typeof(TStruct) == typeof(bool))
        {
            funType = FunType.ReadCoilStatus;
        }
        else if (funType == default && typeof(TStruct) == typeof(ushort))
        {
            funType = FunType.ReadInputRegister;
        }

        var pointItem = new PlcPoint<TStruct>(startAddress, descr, funType, callbackAction);

        PointRecordValueDict.Add(pointItem.Key, null);
        this.RegistedPoints.Add(pointItem);
    }

    public PlcPoint<TStruct> ReadScannedValue<TStruct>(ushort address, byte? functionCode = default)
        where TStruct : struct
    {
        // Returns null until the first scan pass has filled the list. After that, a missing
        // address, or a point holding another value type, throws KeyNotFoundException.
        if (this.ScannerPointValueList is null) return null;
        var recordItem = ScannerPointValueList.FirstOrDefault(x => x.Address == address);
        if (recordItem is PlcPoint<TStruct> result)
        {
            if (result.IsNewValue) Logger.LogInformation($"扫描到{Header}点{address}[{recordItem.Descr}]新值:{result.Value}");
            return result;
        }

        throw new KeyNotFoundException($"{Header}点{address}可能未注册");
    }

    protected virtual void OnScannerLoopTask()
    {
        // Runs unawaited on the thread pool, so every error must be handled inside the loop.
        // Polling begins after 5 seconds and stops once CoreService reports shutdown.
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            Stopwatch stopwatch = new Stopwatch();
            while (!CoreService.IsShutdown)
            {
                try
                {
                    // continue still passes through finally, so an idle round waits ten intervals
                    // plus one: with a 200 ms ScannerInterval, about 2.2 s.
                    if (Master == null || !IsConnected)
                    {
                        await Task.Delay(this.ScannerInterval * 10);
                        continue;
                    }

                    stopwatch.Restart();
                    ScanIndex++;

                    this.PulseTickAction?.Invoke();

                    if (RegistedPoints.Any())
                    {
                        // The list is replaced with a new one on each pass rather than updated in
                        // place.
                        ScannerPointValueList = await OnScannerValueAsync();

                        ExecCallbackAction(ScannerPointValueList);
                        this.ScannedEvent?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        // With no points registered nothing is read, and the pass waits an extra
                        // second on top of the interval.
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                }
                catch (Exception ex)
                {
                    // A disposed object rebuilds the adapter and hands polling over to a fresh
                    // loop. Any other exception is reported through ExceptionEvent, and this loop
                    // carries on with its next pass.
                    if (ex is ObjectDisposedException)
                    {
                        this.Adapter.Dispose();
                        await SetConnectionAsync();
                        // SetConnectionAsync 已启动新的扫描循环，本循环结束
                        return;
                    }

                    ExceptionEvent?.Invoke(this, ex);
                }
                finally
                {
                    // Runs on every pass, including idle and failed ones, so the counter wraps
                    // before it overflows.
                    if (ScanIndex >= int.MaxValue - 1) ScanIndex = 1;

                    stopwatch.Stop();
                    Logger?.LogTrace($"{Name} OnScannerLoopTask used time is:{stopwatch.ElapsedMilliseconds}ms");
                    await Task.Delay(this.ScannerInterval);
                }
            }
        });
    }

    /// <summary>
    /// 提取扫描到的新值
    /// </summary>
    /// <returns></returns>
    protected virtual async Task<IList<PlcPoint>> OnScannerValueAsync()
    {
        IList<PlcPoint> resultList = new List<PlcPoint>();

        //扫描地址去重:功能码加扫描地址;
        var scanAddresses = RegistedPoints.Select(x => new PlcPoint()
        {
            Address = x.ScanAddress,
            FunType = x.FunType
        });

        // Distinct on the anonymous pair compares Address and FunType by value, so points sharing
        // a block cause only one read. For example, several points with ScanAddress 1200 under
        // ReadHoldingRegister produce a single 100-register read starting at 1200.
        var scanListAddress = scanAddresses.Select(x => new {x.Address, x.FunType}).Distinct();
        var scanList = scanListAddress.Select(item =>
            scanAddresses.FirstOrDefault(x => x.FunType == item.FunType && x.Address == item.Address));

        // Function codes other than the four read codes match no case and are not read.
        foreach (var scanItem in scanList)
        {
            switch (scanItem.FunType)
            {
                case FunType.ReadCoilStatus:
                case FunType.ReadDiscreteInput:
                    var boolResult = scanItem.FunType switch
                    {
                        FunType.ReadCoilStatus => await Master.ReadCoilsAsync(SlaveStation, scanItem.Address, 100),
                        FunType.ReadDiscreteInput => await Master.ReadInputsAsync(SlaveStation, scanItem.Address, 100),
                        _ => await Task.FromResult(new bool[100])
                    };
                    // The raw block is stored under its scan address with no description;
                    // ExecCallbackAction and ReadScannedValue later index into it.
                    resultList.Add(new PlcPoint<IList<bool>>(scanItem.Address, null, scanItem.FunType) { Value = boolResult });

                    foreach (var boolPoint in
                             RegistedPoints.Where(x => x.FunType == scanItem.FunType &&
                                                       x.ScanAddress == scanItem.Address))
                    {
                        // Bool points are resolved here only in ManualMode, and no callback is
                        // invoked for them.
                        if (this.ConnectorMode == ModbusConnectorMode.ManualMode
                            && boolPoint is PlcPoint<bool> boolPointItem)
                        {
                            var record = PointRecordValueDict[boolPointItem.Key] as PlcPoint<bool>;

                            // The offset inside the block is the address modulo 100. Address 1234
                            // reads element 34, which is register 1234 only when the block starts
                            // at 1200.
                            var index = boolPoint.Address % 100;
                            boolPointItem.Value = boolResult[index];

                            // A point without a stored PlcPoint record counts as new; otherwise it
                            // is new only when its value differs from the stored one.
                            if (record is not null)
                                boolPointItem.IsNewValue = record.Value != boolPointItem.Value;
                            else boolPointItem.IsNewValue = true;

                            // A separate copy is stored so the next pass compares against this
                            // value and not against the live point object.
                            PointRecordValueDict[boolPointItem.Key] = new PlcPoint<bool>(boolPointItem.Address, boolPointItem.Descr, boolPointItem.FunType) { Value = boolPointItem.Value };
                        }
                    }


                    break;

                case FunType.ReadInputRegister:
                case FunType.ReadHoldingRegister:
                    var ushortResult = scanItem.FunType switch
                    {
                        FunType.ReadInputRegister => await Master.ReadInputRegistersAsync(SlaveStation,
                            scanItem.Address, 100),
                        FunType.ReadHoldingRegister => await Master.ReadHoldingRegistersAsync(SlaveStation,
                            scanItem.Address, 100),
                        _ => await Task.FromResult(new ushort[100])
                    };
                    resultList.Add(new PlcPoint<IList<ushort>>(scanItem.Address, null, scanItem.FunType) { Value = ushortResult });

                    foreach (var ushortPoint in
                             RegistedPoints.Where(x => x.FunType == scanItem.FunType &&
                                                       x.ScanAddress == scanItem.Address))
                    {
                        //如果地址之间间隔过大，则直接依据PlcPoint的设置取值
                        if (this.ConnectorMode == ModbusConnectorMode.ManualMode
                            && ushortPoint is PlcPoint<ushort> ushortPointItem)
                        {
                            var index = ushortPoint.Address % 100;
                            ushortPointItem.Value = ushortResult[index];

                            var record = PointRecordValueDict[ushortPointItem.Key] as PlcPoint<ushort>;
                            if (record is not null)
                                ushortPointItem.IsNewValue = record.Value != ushortPointItem.Value;
                            else ushortPointItem.IsNewValue = true;
                            PointRecordValueDict[ushortPointItem.Key] = new PlcPoint<ushort>(ushortPointItem.Address, ushortPointItem.Descr, ushortPointItem.FunType) { Value = ushortPointItem.Value };

                            // Ushort points get their callback on every ManualMode pass, whether
                            // or not the value changed; IsNewValue tells the callback which case
                            // applies.
                            ushortPointItem.CallbackAction?.Invoke(ushortPointItem);
                        }
                    }

                    break;
            }
        }

        return resultList;
    }

    private bool CheckNewValue<T>(PlcPoint<T> plcPoint) where T : struct
    {
        bool result = false;
        var address = plcPoint.Address;
        if (this.LastCacheValueDict.TryGetValue(address, out var value))
        {
            if (int.TryParse(plcPoint.Value.ToString(), out var intValue) && intValue == 0)
            {
                result = false;
            }
            else if (!Equals(value, plcPoint.Value))
            {
                result = true;
            }

            LastCacheValueDict[address] = plcPoint.Value;
        }
        else if (this.LastCacheValueDict.TryAdd(address, plcPoint.Value))
            result = false;

        return result;
    }

    /// <summary>
    /// Runs after every scan pass with the blocks just read. Only ushort points matched to a ushort
    /// block are updated and called back here.
    /// </summary>
    protected virtual void ExecCallbackAction(IList<PlcPoint> recordList)
    {
        foreach (var registedItem in RegistedPoints ?? new List<PlcPoint>())
        {
            //注册地址与扫描地址不一致时，从扫描记录中找到值
            int index = registedItem.Address % 100;
            // The block is found by the registered address times 0.01, truncated to ushort, while
            // the element index is the address modulo 100. For 1234 that means the block at
            // address 12, element 34.
            var scanItem = recordList.FirstOrDefault(x => x.Address == (ushort) (registedItem.Address * 0.01)
                                                          && x.FunType == registedItem.FunType);
            // Bool points never receive a value or callback from this method.
            if (registedItem is PlcPoint<bool> && scanItem is PlcPoint<bool>)
            {
                continue;
            }

            if (registedItem is PlcPoint<ushort> ushortPointItem &&
                scanItem is PlcPoint<IList<ushort>> ushortScanPointItem)
            {
                ushortPointItem.Value = ushortScanPointItem.Value[index];

                var record = PointRecordValueDict[ushortPointItem.Key] as PlcPoint<ushort>;
                if (record is not null)
                    ushortPointItem.IsNewValue = record.Value != ushortPointItem.Value;
                else ushortPointItem.IsNewValue = true;
                PointRecordValueDict[ushortPointItem.Key] = new PlcPoint<ushort>(ushortPointItem.Address, ushortPointItem.Descr, ushortPointItem.FunType) { Value = ushortPointItem.Value };

                ushortPointItem.CallbackAction?.Invoke(ushortPointItem);
            }
        }
    }

    /// <summary>
    /// Returns a value-less point when nothing has been scanned yet, or when the address and
    /// function code match no registered point of type TStruct. CheckMatch decides both lookups.
    /// </summary>
    public PlcPoint<TStruct> ReadScannedValue<TStruct>(ushort address, FunType funType)
    {
        var resultEntity = new PlcPoint<TStruct>(address, null, funType);
        if (ScannerPointValueList is null) return resultEntity;

        var curPoint = RegistedPoints.FirstOrDefault(x => x.CheckMatch(resultEntity));
        if (curPoint is not PlcPoint<TStruct> valuedPoint) return resultEntity;

        var scanedPoint = ScannerPointValueList.FirstOrDefault(x => x.CheckMatch(valuedPoint));

        if (scanedPoint is PlcPoint<IList<TStruct>> existingPoint)
        {
            // Uses the same offset rule as the scan pass: address 305 reads element 5.
            var index = valuedPoint.Address % 100;
            valuedPoint.Value = existingPoint.Value[index];

            //如果寄存器点值主控未发生变化，执行新值状态赋值
            if (this.PointRecordValueDict[curPoint.Key] is null)
            {
                // The first read only stores the value and leaves IsNewValue unchanged. Later
                // reads set IsNewValue true only when the boxed values differ by Equals.
                PointRecordValueDict[curPoint.Key] = valuedPoint.Value;
            }
            else if (!Equals(this.PointRecordValueDict[curPoint.Key], valuedPoint.Value))
            {
                PointRecordValueDict[curPoint.Key] = valuedPoint.Value;
                valuedPoint.IsNewValue = true;
            }
            else valuedPoint.IsNewValue = false;
        }
        else
        {
            // Blocks of any other shape go to ParseScannedValue. Its base version returns null, so
            // without an override this path returns null.
            valuedPoint = this.ParseScannedValue<TStruct>(scanedPoint);
        }

        return valuedPoint;
    }


    protected virtual PlcPoint<TStruct> ParseScannedValue<TStruct>(PlcPoint recordItem)
    {
        return null;
    }

    /// <summary>
    /// Lets derived classes and code in the same assembly report errors through the same
    /// ExceptionEvent as the scan loop.
    /// </summary>
    protected internal void OnExceptionEvent(Exception ex)
    {
        this.ExceptionEvent?.Invoke(this, ex);
    }

    #endregion

    public override void Dispose()
    {
        // Only the master's transport is disposed and Master cleared; Adapter stays alive, and the
        // scan loop idles until Master is set again.
        this.Master?.Transport.Dispose();
        this.Master = null;
    }
}
