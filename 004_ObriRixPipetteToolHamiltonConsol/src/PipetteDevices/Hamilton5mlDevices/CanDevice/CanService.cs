/*
 * Drives a CAN adapter through the native calls wrapped by CanApi and turns pipette-channel
 * replies into one text reply per channel. Init picks the adapter type number and loads its
 * library. Open then opens, configures and starts one port, and Close releases it.
 * DecodeResultData sends the frames queued in SendCanFrameList in ordered steps and keeps polling
 * ReceiveCanData until every requested id has a finished frame or the time budget runs out. It
 * resends remote frames to channels that stay silent. CanResultList holds the collected frames
 * between calls, and ClearBuffer resets both lists before the next exchange.
 */
using System.Diagnostics;
using System.Text;
using ObriRix.IoTDevice.Model.CAN;
using ObriRix.Logger;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.CanDevice;

public partial class CanService
{
    private static readonly object LockThread = new Object();
    /// <summary>
    /// Adapter index used by Open, Close and ClearBuffer; it stays 100 unless the second
    /// constructor supplies one.
    /// </summary>
    private readonly uint _deviceIndex = 100;
    private readonly CanApi _canApi = new();
    private uint _canDeviceTypeNum;
    private int _baudRate;
    private uint _canPortIndex;
    private VCI_BOARD_INFO _deviceInfo;
    private VCI_CAN_OBJ[] _receivedDataBuff;
    private VCI_ERR_INFO[] _errInfo;
    public ILogger Logger { get; set; }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Reply frames collected for the current exchange; DecodeResultData reads them and may replace
    /// the collection, and ClearBuffer empties it.
    /// </summary>
    internal BlockingCollection<CanFrame> CanResultList = new();
    /// <summary>
    /// Outgoing frames grouped into steps by their Index; DecodeResultData only reads this list,
    /// and ClearBuffer empties it.
    /// </summary>
    internal BlockingCollection<CanFrame> SendCanFrameList = new();
    bool IsKicked = false;

    public CanService()
    {
        Init();
    }

    public CanService(uint deviceIndex)
    {
        _deviceIndex = deviceIndex;
        Init();
    }

    public void Init(string canType = "USBCAN2", int baudRate = 500)
    {
        // An unrecognised canType leaves _canDeviceTypeNum unchanged, which is 0 on the first
        // call, but LoadDll still receives that name.
        switch (canType)
        {
            case "MRH-U":
            case "USBCAN2":
                _canDeviceTypeNum = 4;
                break;
            case "MRH-E":
                _canDeviceTypeNum = 6;
                break;
            case "MRH-T":
                _canDeviceTypeNum = 8;
                break;
        }

        _baudRate = baudRate;

        _canApi.LoadDll(canType);
    }

    internal (bool successful, string message) Open(uint canPortIndex = 0)
    {
        // Releases any earlier open of this adapter index first, so calling Open twice does not
        // fail on an already-open device.
        Close();
        // 打开设备
        if (_canApi.VCI_OpenDevice(_canDeviceTypeNum, _deviceIndex, 0) != 1)
            return (false, $"打开Can Index{_deviceIndex} 失败");

        var stInitConfig = GetCanInitConfig(_baudRate);

        _canApi.VCI_ClearBuffer(_canDeviceTypeNum, _deviceIndex, canPortIndex);

        // 初始化的第二个参数 设备索引号，比如[VCI_USBCAN1],[VCI_USBCAN2]
        if (_canApi.VCI_InitCAN(_canDeviceTypeNum, _deviceIndex, canPortIndex, ref stInitConfig) != 1)
        {
            // The device is already open at this point, so it is closed before reporting failure.
            _canApi.VCI_CloseDevice(_canDeviceTypeNum, _deviceIndex);
            return (false, $"初始化Can Index{_deviceIndex} 失败");
        }

        // 启动CAN
        _canApi.VCI_StartCAN(_canDeviceTypeNum, _deviceIndex, canPortIndex);

        _canPortIndex = canPortIndex;

        // Receive and error buffers are created fresh on every successful open, discarding earlier
        // contents.
        _receivedDataBuff = new VCI_CAN_OBJ[500];
        _errInfo = new VCI_ERR_INFO[10];

        return (true, null);
    }

    private VCI_INIT_CONFIG GetCanInitConfig(int baudRate = 500)
    {
        VCI_INIT_CONFIG stInitConfig;
        // Only 1000 and 125 get their own settings; any other value, such as 250, falls back to
        // the 500000 configuration. All three accept every frame id (AccCode 0, AccMask all ones).
        switch (baudRate)
        {
            case 1000:
                stInitConfig = new VCI_INIT_CONFIG
                {
                    AccCode = 0,
                    AccMask = uint.MaxValue,
                    Timing0 = 0,
                    Timing1 = 0x14,
                    Filter = 0,
                    Mode = 0,
                    Baud = 1000000,
                };
                break;
            case 125:
                stInitConfig = new VCI_INIT_CONFIG
                {
                    AccCode = 0,
                    AccMask = uint.MaxValue,
                    Timing0 = 0x03,
                    Timing1 = 0x1c,
                    Filter = 0,
                    Mode = 0,
                    Baud = 125000,
                };
                break;
            default:
                stInitConfig = new VCI_INIT_CONFIG
                {
                    AccCode = 0,
                    AccMask = uint.MaxValue, //0xFFFFFFFF 
                    Timing0 = 0,
                    Timing1 = 0x1c,
                    Filter = 0,
                    Mode = 0,
                    Baud = 500000,
                };
                break;
        }

        return stInitConfig;
    }

    /// 加载Can设备SN列表
    public IDictionary<uint, string> LoadSerialNumberList()
    {
        IDictionary<uint, string> serialNumberList = new Dictionary<uint, string>();
        // Probes adapter indices 0 to 9; indices that fail to open or read are skipped, so the
        // dictionary holds only the adapters that answered, keyed by index.
        for (uint index = 0; index < 10; index++)
        {
            var (successful, sn) = ReadSerialNumber(index);
            if (!successful)
                continue;
            serialNumberList.Add(index, sn);
            Console.WriteLine("SN:" + sn);
        }

        return serialNumberList;
    }

    private (bool successful, string value) ReadSerialNumber(uint deviceIndex)
    {
        // 打开设备
        if (_canApi.VCI_OpenDevice(_canDeviceTypeNum, deviceIndex, 0) != 1)
            return (false, $"打开Can Index{deviceIndex} 失败");

        try
        {
            _canApi.VCI_ReadBoardInfo(_canDeviceTypeNum, deviceIndex, ref _deviceInfo);
            // Each serial-number byte becomes one char, then NULs and surrounding whitespace are
            // trimmed.
            var value = string.Join("", _deviceInfo.str_Serial_Num.Select(x => (char) x));
            // The probe opens the device only to read its board info, so it closes that index
            // again before returning.
            Close((int) deviceIndex);
            return (true, value.Trim('\0').Trim());
        }
        catch (Exception ex)
        {
            return (false, "异常" + ex.Message);
        }
    }

    public void ClearBuffer()
    {
        IsKicked = false;
        // Fresh collections drop both queued and received frames, and the adapter's own receive
        // buffer for the port is cleared too.
        SendCanFrameList = new BlockingCollection<CanFrame>();
        CanResultList = new BlockingCollection<CanFrame>();
        _canApi.VCI_ClearBuffer(_canDeviceTypeNum, _deviceIndex, _canPortIndex);
        Thread.Sleep(1);
    }

    public IDictionary<uint, string> DecodeResultData(IEnumerable<uint> idList,
        bool isAllResult = true, bool isKeepReceive = false, double millisecondsTimeout = -1, string cmdCode = "")
    {
        // A non-positive timeout means use the Timeout property, 45 s by default.
        if (millisecondsTimeout <= 0)
            millisecondsTimeout = Timeout.TotalMilliseconds;

        // 在跳和有些命令下(specifytip 与 checktip) 执行时间可能很长有时500ms有时2~5s,若固定 500ms可能会出现漏掉的情况,故这里规定若此命令不超过3000ms则延长为5s

        if (millisecondsTimeout <= 3000 && this.SendCanFrameList.Count > 0)
            millisecondsTimeout = 5 * 1000;

        var stopwatch = Stopwatch.StartNew();
        var sw = Stopwatch.StartNew();


        if (SendCanFrameList.Any())
        {
            var failCount = 0;
            // Distinct Index values in ascending order form the send steps, for example 0, 1, 2;
            // stepping ends when the timeout has passed.
            var sendIndexs = SendCanFrameList.Select(x => x.Index).Distinct().OrderBy(x => x).ToList();
            for (var i = 0; i < sendIndexs.Count && stopwatch.ElapsedMilliseconds < millisecondsTimeout;)
            {
                // A frame is chosen for step i only while the number of Remote replies already
                // collected for its Id equals its Index. A frame with Index 1 goes out once
                // exactly one remote reply for that Id has arrived. A step with no such frame is
                // passed over.
                var canFrames = SendCanFrameList
                    .Where(x => x.Index == sendIndexs[i] && CanResultList.Count(t => t.Id == x.Id && t.Mode == PackageType.Remote) == x.Index).ToList();

                //根据枪头mask方式选择CanId
                if (canFrames.Count == 0)
                {
                    i++;
                    continue;
                }
                foreach (var canFrame in canFrames)
                {
                    // Kick frames go out on Id + 0x400; every other mode uses the frame's own Id.
                    var canId = canFrame.Mode switch
                    {
                        PackageType.Kick => canFrame.Id + 0x400,
                        _ => canFrame.Id
                    };
                    SendData(canId, 0, canFrame.Data);
                }

                // On the last step the frames are sent again with their plain Id, and the send
                // phase ends without waiting for replies.
                if (i == sendIndexs.Count - 1)
                {
                    foreach (var canFrame in canFrames)
                        SendData(canFrame.Id, 0, canFrame.Data);
                    break;
                }

                sw.Restart();
                // Polls for 1000 ms if the step's first frame is a Kick, otherwise 200 ms. The
                // step succeeds once every frame has more Remote replies than its Index. If the
                // window ends first, i is unchanged and the outer loop reselects and resends the
                // same step.
                while (sw.ElapsedMilliseconds
                       <= (canFrames.FirstOrDefault()?.Mode == PackageType.Kick ? 1000 : 200))
                {
                    var flag = ReceiveCanData();
                    if (flag == false)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    var isSuccess =
                        canFrames.All(x => CanResultList.Count(t => t.Id == x.Id && t.Mode == PackageType.Remote) > x.Index);
                    if (isSuccess)
                    {
                        i++;
                        break;
                    }
                }

                // With exactly two steps, every fourth pass through this check also advances i and
                // resets the counter.
                if (sendIndexs.Count == 2 && failCount++ >= 3)
                {
                    failCount = 0;
                    i++;
                }
            }
        }
        else
        {
            var isAny = true;
            // With nothing queued, this makes at least 20 polls and keeps polling while the last
            // one returned data. It sleeps 1 ms when i is 0, 4, 8 and so on, and returns null
            // instead of a result.
            for (var i = 0; i < 20 || isAny; i++)
            {
                isAny = ReceiveCanData();
                if (i % 4 == 0)
                    Thread.Sleep(1);
            }

            return null;
        }

        sw = null;

        // Ids that already have a finished frame need no waiting; the budget from the first
        // stopwatch covers both the send phase and this wait.
        IList<uint> waitFinishIds = idList.ToList().Where(x => !CanResultList.Any(t => t.Id == x && t.IsFinish))
            .ToList();
        while (waitFinishIds.Any())
        {
            if (stopwatch.ElapsedMilliseconds >= millisecondsTimeout)
            {
                stopwatch.Stop();
                foreach (var waitFinishId in waitFinishIds)
                {
                    var receivedBytes = CanResultList.Where(x => x.Id == waitFinishId && x.Mode == PackageType.Data)
                        .SelectMany(x => x.Data).ToArray();
                    // The log shows the partial ASCII received for that channel. If nothing
                    // arrived, the message is only written when the budget exceeds 200 ms.
                    if (receivedBytes.Any())
                        Logger?.LogError($"移液枪#{waitFinishId}收取执行动作返回帧超时Timeout,已收取此枪数据:{Encoding.ASCII.GetString(receivedBytes)}",
                            EventIDs.PipetteComm);
                    else if (millisecondsTimeout > 200)
                        Logger?.LogError($"移液枪#{waitFinishId}收取执行动作返回帧超时Timeout,此枪未收取任何返回帧", EventIDs.PipetteComm);
                }

                // 2 超时时间内. 没匹配完成的帧,删掉已收取的返回帧
                var keptFrames = CanResultList.Where(x => !waitFinishIds.Contains(x.Id)).ToList();
                // The collection is rebuilt to drop every frame of a timed-out id, then one frame
                // carrying the ASCII bytes of "Timeout" is added per such id.
                CanResultList = new BlockingCollection<CanFrame>();
                foreach (var frame in keptFrames)
                {
                    CanResultList.TryAdd(frame);
                }

                waitFinishIds.ToList().ForEach(x =>
                    CanResultList.Add(new CanFrame {Id = x, Data = Encoding.ASCII.GetBytes("Timeout")}));
                break;
            }

            // sw is started on the first pass and measures quiet time since the last received
            // frame, because it restarts after each receipt that leaves ids waiting.
            sw ??= Stopwatch.StartNew();
            var hasResult = ReceiveCanData();
            if (hasResult == false)
            {
                // In the last 1000 ms of the budget, every empty poll sends remote frames to all
                // waiting ids; with a 5000 ms budget that starts at about 4000 ms.
                if ((millisecondsTimeout - stopwatch.ElapsedMilliseconds) <= 1000)
                {
                    SendRemoteFrame(waitFinishIds.ToArray());
                }
                else if (sw?.ElapsedMilliseconds > 100)
                {
                    // 曾经发生过这样的情况：第一次 获取到了远程帧 返回帧，但是数据没有收全导致 错误。

                    var considerCans = CanResultList.Where(x => x.Mode == PackageType.Kick).Select(x => x.Id).ToList();

                    var alreadyReceiverCompletedCans = CanResultList.Where(x => x.IsFinish).Select(x => x.Id).ToList();

                    var uncompletedCans = considerCans.Where(x => !alreadyReceiverCompletedCans.Contains(x)).ToArray();

                    if (uncompletedCans.Any())
                    {
                        Logger?.LogDebug($"补发远程帧:{sw.ElapsedMilliseconds}ms");
                        SendRemoteFrame(uncompletedCans);
                    }
                }

                Thread.Sleep(2);
                continue;
            }


            // Only a poll that returned data can shrink the waiting set, so this recomputation
            // happens here rather than on empty polls.
            waitFinishIds = waitFinishIds.Where(x => !CanResultList.Any(t => t.Id == x && t.IsFinish)).ToList();
            if (waitFinishIds.Any())
                sw.Restart();
        }


        // Keeps Data frames, either all of them or only finished ones when isAllResult is false.
        // It groups them by Id in ascending order and joins each group's bytes into one ASCII
        // string.
        return CanResultList
            .Where(x => x.Mode == PackageType.Data && (x.IsFinish || isAllResult))
            .GroupBy(x => x.Id)
            .OrderBy(x => x.Key)
            .ToDictionary(k => k.Key, v => Encoding.ASCII.GetString(v.SelectMany(x => x.Data).ToArray()));
    }

    public Task<IDictionary<uint, string>> DecodeResultDataAsync(IEnumerable<uint> idList,
        bool isAllResult = true, bool isKeepReceive = false, double millisecondsTimeout = -1, string cmdCode = "")
    {
        if (millisecondsTimeout <= 0)
            millisecondsTimeout = Timeout.TotalMilliseconds;

        // The timeout is resolved before the work moves to the thread pool, so the 5 s extension
        // rule sees the caller's effective value.
        return Task.Run(() => DecodeResultData(idList, isAllResult, isKeepReceive, millisecondsTimeout));
    }

    private void SendRemoteFrame(params uint[] pipetteIds)
    {
        foreach (var id in pipetteIds)
            SendData(id << 5, 1, new byte[8]);
    }

    public bool Close(int index = -1)
    {
        try
        {
            uint closeIndex = 0;
            // -1 selects this instance's adapter; any other value closes that index, as the
            // serial-number probe does.
            if (index == -1)
                closeIndex = _deviceIndex;
            else
                closeIndex = (uint) index;
            _canApi.VCI_CloseDevice(_canDeviceTypeNum, closeIndex);
        }
        catch (SEHException e)
        {
            Console.WriteLine(e.Message);
            return false;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// 发送一帧：canId 为帧ID，remoteFlag 1 为远程帧
    /// </summary>
    public void SendData(uint canId, int remoteFlag, byte[] data)
    {
        _canApi.Transmit(_canDeviceTypeNum, _deviceIndex, _canPortIndex, canId, remoteFlag, data);
    }

    /// <summary>
    /// 读取适配器收到的帧加入 CanResultList，有数据时返回 true
    /// </summary>
    public bool ReceiveCanData()
    {
        var frames = _canApi.Receive(_canDeviceTypeNum, _deviceIndex, _canPortIndex, _receivedDataBuff);
        foreach (var (id, mode, data, isFinish) in frames)
            CanResultList.Add(new CanFrame { Id = id, Mode = (PackageType)mode, Data = data, IsFinish = isFinish });
        return frames.Count > 0;
    }
}
